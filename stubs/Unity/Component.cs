/*
 * Stand-ins for UnityEngine.Component, Behaviour and MonoBehaviour. Unity's messages (Awake,
 * OnEnable, OnDisable, OnDestroy, Update) are found by name and invoked as the engine would; Update
 * runs once per frame on every awake, active and enabled behaviour when the host steps a frame.
 * Coroutines are handed out as handles but not stepped; the game's stand-ins time themselves in
 * Update.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.ExceptionServices;

namespace UnityEngine
{
    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform => gameObject.transform;

        public override string name
        {
            get => gameObject != null ? gameObject.name : base.name;
            set => gameObject.name = value;
        }

        public T GetComponent<T>() => gameObject.GetComponent<T>();

        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);

        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);

        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();

        internal virtual Component CloneForCopy()
        {
            var clone = (Component)MemberwiseClone();
            clone.gameObject = null;
            clone.isDestroyed = false;
            return clone;
        }
    }

    public class Behaviour : Component
    {
        private static readonly Dictionary<(Type, string), MethodInfo> MessageCache = new Dictionary<(Type, string), MethodInfo>();

        private bool behaviourEnabled = true;
        internal bool awoken;

        public bool enabled
        {
            get => behaviourEnabled;
            set
            {
                if (behaviourEnabled == value)
                {
                    return;
                }

                behaviourEnabled = value;
                if (awoken && gameObject.activeInHierarchy)
                {
                    SendMessageToSelf(value ? "OnEnable" : "OnDisable");
                }
            }
        }

        public bool isActiveAndEnabled => enabled && gameObject != null && gameObject.activeInHierarchy;

        internal override Component CloneForCopy()
        {
            var clone = (Behaviour)base.CloneForCopy();
            clone.awoken = false;
            return clone;
        }

        internal void RunAwake()
        {
            if (awoken)
            {
                return;
            }

            awoken = true;
            if (this is MonoBehaviour behaviour)
            {
                MonoBehaviour.Live.Add(behaviour);
            }

            SendMessageToSelf("Awake");
        }

        internal void SendMessageToSelf(string message)
        {
            MethodInfo method = FindMessage(GetType(), message);
            if (method == null)
            {
                return;
            }

            try
            {
                method.Invoke(this, null);
            }
            catch (TargetInvocationException e) when (e.InnerException != null)
            {
                ExceptionDispatchInfo.Capture(e.InnerException).Throw();
            }
        }

        private static MethodInfo FindMessage(Type type, string message)
        {
            if (MessageCache.TryGetValue((type, message), out MethodInfo cached))
            {
                return cached;
            }

            MethodInfo found = null;
            for (Type current = type; current != null && found == null; current = current.BaseType)
            {
                found = current.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            }

            MessageCache[(type, message)] = found;
            return found;
        }
    }

    public class MonoBehaviour : Behaviour
    {
        internal static readonly List<MonoBehaviour> Live = new List<MonoBehaviour>();

        private readonly HashSet<Coroutine> runningCoroutines = new HashSet<Coroutine>();

        /// <summary>
        /// The routine is only stored and never advanced, not even to its first yield. Unity runs
        /// it at once up to that yield and resumes it each frame.
        /// </summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var coroutine = new Coroutine(routine);
            runningCoroutines.Add(coroutine);
            return coroutine;
        }

        public void StopCoroutine(Coroutine routine)
        {
            runningCoroutines.Remove(routine);
        }

        /// <summary>
        /// One frame of Unity's Update message over every live behaviour; destroyed ones are
        /// dropped.
        /// </summary>
        internal static void RunUpdate()
        {
            Live.RemoveAll(behaviour => behaviour.isDestroyed);
            foreach (MonoBehaviour behaviour in Live.ToArray())
            {
                if (!behaviour.isDestroyed && behaviour.isActiveAndEnabled)
                {
                    behaviour.SendMessageToSelf("Update");
                }
            }
        }
    }

    public sealed class Coroutine
    {
        internal Coroutine(IEnumerator routine)
        {
            Routine = routine;
        }

        internal IEnumerator Routine { get; }
    }
}
