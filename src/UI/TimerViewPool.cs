/*
 * Recycles timer views from one frame to the next. Each frame calls BeginFrame, then
 * AcquireOrReuse once for each view it needs, then TrimUnused. Views are handed out in list order
 * from the active list. When that list runs out, a view is taken from the spare stack, or else the
 * caller's factory creates one. Afterwards, views past the cursor move to the spare stack until it
 * holds maxPoolSize, and the rest are destroyed.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace EffectTimer.UI
{
    internal sealed class TimerViewPool<T> where T : MonoBehaviour, IStateTimerView
    {
        public const int DefaultMaxPoolSize = 48;

        private readonly List<T> active = new List<T>();
        private readonly Stack<T> pool = new Stack<T>();
        private readonly int maxPoolSize;
        /// <summary>
        /// Cursor into active: slots below this index have been handed out since the last
        /// BeginFrame or HideAll.
        /// </summary>
        private int usedCount;

        public TimerViewPool(int maxPoolSize = DefaultMaxPoolSize)
        {
            this.maxPoolSize = maxPoolSize;
        }

        public int ActiveCount => active.Count;

        public void BeginFrame()
        {
            usedCount = 0;
        }

        public T AcquireOrReuse(Func<int, T> createFunc)
        {
            if (usedCount < active.Count)
            {
                var reusable = active[usedCount];
                if (reusable != null)
                {
                    if (!reusable.gameObject.activeSelf)
                    {
                        reusable.gameObject.SetActive(true);
                    }

                    usedCount++;
                    return reusable;
                }

                // The slot at the cursor holds null, so it is refilled in place. If no view can be
                // found or made, the cursor stays put and the null is removed by the next
                // TrimUnused.
                var replacement = AcquireFromPool(createFunc);
                active[usedCount] = replacement;
                if (replacement != null)
                {
                    usedCount++;
                }

                return replacement;
            }

            var created = AcquireFromPool(createFunc);
            if (created != null)
            {
                active.Add(created);
                usedCount++;
            }

            return created;
        }

        public void TrimUnused()
        {
            // Walks backward so that RemoveAt never shifts an index not yet visited. For example,
            // with 5 active views and usedCount 3, indexes 4 and then 3 are removed, and 0 to 2
            // are kept.
            for (var i = active.Count - 1; i >= usedCount; i--)
            {
                var view = active[i];
                if (view != null)
                {
                    if (pool.Count < maxPoolSize)
                    {
                        view.ResetForPool();
                        pool.Push(view);
                    }
                    else
                    {
                        UnityEngine.Object.Destroy(view.gameObject);
                    }
                }

                active.RemoveAt(i);
            }
        }

        public void HideAll()
        {
            // With the cursor at zero, TrimUnused treats every active view as unused.
            usedCount = 0;
            TrimUnused();
        }

        public void ForEach(Action<T> action)
        {
            if (action == null)
            {
                return;
            }

            for (var i = 0; i < active.Count; i++)
            {
                if (active[i] != null)
                {
                    action(active[i]);
                }
            }

            // Parked spares are visited too, so the action reaches views that are not currently
            // handed out.
            foreach (var view in pool)
            {
                if (view != null)
                {
                    action(view);
                }
            }
        }

        public void DestroyAll()
        {
            for (var i = 0; i < active.Count; i++)
            {
                if (active[i] != null)
                {
                    UnityEngine.Object.Destroy(active[i].gameObject);
                }
            }

            active.Clear();
            while (pool.Count > 0)
            {
                var view = pool.Pop();
                if (view != null)
                {
                    UnityEngine.Object.Destroy(view.gameObject);
                }
            }

            usedCount = 0;
        }

        private T AcquireFromPool(Func<int, T> createFunc)
        {
            // Skips null entries until a usable spare is found, then makes it active again.
            while (pool.Count > 0)
            {
                var view = pool.Pop();
                if (view != null)
                {
                    if (!view.gameObject.activeSelf)
                    {
                        view.gameObject.SetActive(true);
                    }

                    return view;
                }
            }

            // Gets null when the stack has no usable spare and no factory was given.
            return createFunc != null ? createFunc(active.Count) : null;
        }
    }
}
