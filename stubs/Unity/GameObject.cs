/*
 * Stand-in for UnityEngine.GameObject: a name, layer, active state, a Transform and a list of
 * components. AddComponent and SetActive run Awake, OnEnable and OnDisable as Unity does when an
 * object is added, activated or deactivated; destroying runs OnDisable and OnDestroy.
 */
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        private readonly List<Component> components = new List<Component>();
        private bool active = true;

        public int layer;

        public Transform transform { get; }

        public GameObject() : this("New Game Object")
        {
        }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            transform = Array.IndexOf(components, typeof(RectTransform)) >= 0 ? new RectTransform() : new Transform();
            AttachComponent(transform);
            foreach (Type type in components)
            {
                if (type != typeof(RectTransform) && type != typeof(Transform))
                {
                    AddComponent(type);
                }
            }
        }

        internal GameObject(string name, Transform copiedTransform)
        {
            this.name = name;
            transform = copiedTransform;
            AttachComponent(transform);
        }

        internal IReadOnlyList<Component> Components => components.ToArray();

        public bool activeSelf => active;

        public bool activeInHierarchy => active && !isDestroyed && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (active == value)
            {
                return;
            }

            bool wasActive = activeInHierarchy;
            active = value;
            if (wasActive != activeInHierarchy)
            {
                RunActivation(activeInHierarchy);
            }
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        /// <summary>
        /// RequireComponent and DisallowMultipleComponent attributes are not checked here. Unity
        /// adds the required components first and refuses a duplicate.
        /// </summary>
        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, nonPublic: true);
            AttachComponent(component);
            if (component is Behaviour behaviour && activeInHierarchy)
            {
                behaviour.RunAwake();
                if (behaviour.enabled && !behaviour.isDestroyed)
                {
                    behaviour.SendMessageToSelf("OnEnable");
                }
            }

            return component;
        }

        public T GetComponent<T>()
        {
            foreach (Component component in components)
            {
                if (component is T match)
                {
                    return match;
                }
            }

            return default;
        }

        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            if (includeInactive || activeInHierarchy)
            {
                T own = GetComponent<T>();
                if (own != null)
                {
                    return own;
                }
            }

            foreach (Transform child in transform.Children)
            {
                T found = child.gameObject.GetComponentInChildren<T>(includeInactive);
                if (found != null)
                {
                    return found;
                }
            }

            return default;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            CollectInChildren(found, includeInactive);
            return found.ToArray();
        }

        /// <summary>
        /// Inactive objects are searched too here. Unity's GetComponentInParent without
        /// includeInactive skips them.
        /// </summary>
        public T GetComponentInParent<T>()
        {
            for (Transform current = transform; current != null; current = current.parent)
            {
                T found = current.gameObject.GetComponent<T>();
                if (found != null)
                {
                    return found;
                }
            }

            return default;
        }

        internal void AttachComponent(Component component)
        {
            component.gameObject = this;
            components.Add(component);
        }

        internal void SetActiveSelfWithoutLifecycle(bool value)
        {
            active = value;
        }

        /// <summary>
        /// A Transform is removed like any other component here. Unity refuses to destroy a
        /// Transform.
        /// </summary>
        internal void RemoveComponent(Component component)
        {
            if (component is Behaviour behaviour && behaviour.awoken)
            {
                if (behaviour.enabled && activeInHierarchy)
                {
                    behaviour.SendMessageToSelf("OnDisable");
                }

                behaviour.SendMessageToSelf("OnDestroy");
            }

            components.Remove(component);
            component.isDestroyed = true;
        }

        /// <summary>
        /// Runs Awake and OnEnable (or OnDisable) on this object and on its children that are
        /// active themselves, parents first.
        /// </summary>
        internal void RunActivation(bool nowActive)
        {
            foreach (Component component in Components)
            {
                if (!(component is Behaviour behaviour) || behaviour.isDestroyed)
                {
                    continue;
                }

                if (nowActive)
                {
                    behaviour.RunAwake();
                    if (behaviour.enabled && !behaviour.isDestroyed)
                    {
                        behaviour.SendMessageToSelf("OnEnable");
                    }
                }
                else if (behaviour.awoken && behaviour.enabled)
                {
                    behaviour.SendMessageToSelf("OnDisable");
                }
            }

            foreach (Transform child in transform.Children)
            {
                if (child.gameObject.activeSelf)
                {
                    child.gameObject.RunActivation(nowActive);
                }
            }
        }

        internal void DestroyTree()
        {
            if (activeInHierarchy)
            {
                RunActivation(false);
            }

            MarkDestroyed();
            transform.SetParentWithoutLifecycle(null);
        }

        private void MarkDestroyed()
        {
            isDestroyed = true;
            foreach (Transform child in transform.Children)
            {
                child.gameObject.MarkDestroyed();
            }

            foreach (Component component in Components)
            {
                if (component.isDestroyed)
                {
                    continue;
                }

                if (component is Behaviour behaviour && behaviour.awoken)
                {
                    behaviour.SendMessageToSelf("OnDestroy");
                }

                component.isDestroyed = true;
            }
        }

        private void CollectInChildren<T>(List<T> found, bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy)
            {
                return;
            }

            foreach (Component component in components)
            {
                if (component is T match)
                {
                    found.Add(match);
                }
            }

            foreach (Transform child in transform.Children)
            {
                child.gameObject.CollectInChildren(found, includeInactive);
            }
        }
    }
}
