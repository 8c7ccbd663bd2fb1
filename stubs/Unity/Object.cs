/*
 * Stand-in for UnityEngine.Object (the engine cannot be had here). It keeps a name and Unity's rule
 * that a destroyed object compares equal to null and converts to false. Destroy and DestroyImmediate
 * both act at once. Instantiate copies a GameObject tree with its components and points every
 * reference inside the copied tree at the copy, then runs Awake and OnEnable on the active copies.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        internal bool isDestroyed;
        private string objectName = string.Empty;

        public virtual string name
        {
            get => objectName;
            set => objectName = value;
        }

        public static implicit operator bool(Object obj) => obj is not null && !obj.isDestroyed;

        public static bool operator ==(Object left, Object right)
        {
            bool leftAlive = left;
            bool rightAlive = right;
            if (!leftAlive || !rightAlive)
            {
                return leftAlive == rightAlive;
            }

            return ReferenceEquals(left, right);
        }

        public static bool operator !=(Object left, Object right) => !(left == right);

        /// <summary>
        /// A destroyed object is not Equal to null here. Unity's Equals applies the same
        /// destroyed-is-null rule as ==.
        /// </summary>
        public override bool Equals(object other) => ReferenceEquals(this, other);

        public override int GetHashCode() => base.GetHashCode();

        /// <summary>
        /// Only the name is returned here. Unity appends the type in parentheses.
        /// </summary>
        public override string ToString() => name;

        public static void Destroy(Object obj)
        {
            DestroyImmediate(obj);
        }

        public static void DestroyImmediate(Object obj)
        {
            if (!obj)
            {
                return;
            }

            switch (obj)
            {
                case GameObject gameObject:
                    gameObject.DestroyTree();
                    break;
                case Component component:
                    component.gameObject.RemoveComponent(component);
                    break;
                default:
                    obj.isDestroyed = true;
                    break;
            }
        }

        /// <summary>
        /// instantiateInWorldSpace is ignored here, while Unity keeps the world position when it is
        /// true. Below, only fields that hold an Object directly are remapped, while Unity also
        /// remaps references inside arrays and lists.
        /// </summary>
        public static GameObject Instantiate(GameObject original, Transform parent, bool instantiateInWorldSpace)
        {
            var map = new Dictionary<Object, Object>();
            GameObject copy = CopyTree(original, map);
            foreach (KeyValuePair<Object, Object> pair in map)
            {
                if (pair.Value is Component component && !(component is Transform))
                {
                    RemapFields(component, map);
                }
            }

            copy.name = original.name + "(Clone)";
            copy.transform.SetParentWithoutLifecycle(parent);
            copy.RunActivation(copy.activeInHierarchy);
            return copy;
        }

        private static GameObject CopyTree(GameObject original, Dictionary<Object, Object> map)
        {
            var copy = new GameObject(original.name, original.transform.CopyFor());
            copy.layer = original.layer;
            copy.SetActiveSelfWithoutLifecycle(original.activeSelf);
            map[original] = copy;
            map[original.transform] = copy.transform;

            foreach (Component component in original.Components)
            {
                if (component is Transform)
                {
                    continue;
                }

                Component clone = component.CloneForCopy();
                copy.AttachComponent(clone);
                map[component] = clone;
            }

            foreach (Transform child in original.transform.Children)
            {
                GameObject childCopy = CopyTree(child.gameObject, map);
                childCopy.transform.SetParentWithoutLifecycle(copy.transform);
            }

            return copy;
        }

        private static void RemapFields(Component component, Dictionary<Object, Object> map)
        {
            for (Type type = component.GetType(); type != typeof(Component) && type != null; type = type.BaseType)
            {
                foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (typeof(Object).IsAssignableFrom(field.FieldType)
                        && field.GetValue(component) is Object value
                        && map.TryGetValue(value, out Object mapped))
                    {
                        field.SetValue(component, mapped);
                    }
                }
            }
        }
    }
}
