/*
 * Stand-in for the game's BUpdate loop: it keeps the registered callbacks, and RunFrame steps one
 * frame: game time moves on, Unity's Update runs on every behaviour, then each registered
 * post-post-late callback runs in registration order.
 */
using System.Collections.Generic;
using UnityEngine;

public enum BUpdateLoopType
{
    AnyStage
}

public interface IAnyBUpdateCallback
{
}

public interface IPostPostLateBUpdateCallback
{
    void OnPostPostLateBUpdate();
}

public static class BUpdate
{
    private static readonly List<IAnyBUpdateCallback> Callbacks = new List<IAnyBUpdateCallback>();

    public static IReadOnlyList<IAnyBUpdateCallback> RegisteredCallbacks => Callbacks;

    public static void RegisterCallback(IAnyBUpdateCallback callback, BUpdateLoopType loopType)
    {
        if (!Callbacks.Contains(callback))
        {
            Callbacks.Add(callback);
        }
    }

    public static void DeregisterCallback(IAnyBUpdateCallback callback, BUpdateLoopType loopType)
    {
        Callbacks.Remove(callback);
    }

    public static void RunFrame(float deltaTime)
    {
        Time.Advance(deltaTime);
        MonoBehaviour.RunUpdate();
        foreach (IAnyBUpdateCallback callback in Callbacks.ToArray())
        {
            if (Callbacks.Contains(callback) && callback is IPostPostLateBUpdateCallback postPostLate)
            {
                postPostLate.OnPostPostLateBUpdate();
            }
        }
    }
}
