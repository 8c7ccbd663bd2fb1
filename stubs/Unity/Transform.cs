/*
 * Stand-ins for UnityEngine.Transform and RectTransform: parent, children in sibling order, a
 * stored world position and a local scale (no rotation; right is always +x). RectTransform keeps
 * anchors, pivot, anchoredPosition and sizeDelta, and derives offsetMin, offsetMax and rect from
 * them the way Unity does.
 */
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component
    {
        private Transform parentTransform;
        private List<Transform> children = new List<Transform>();

        public Vector3 position { get; set; }

        public Vector3 localScale { get; set; } = Vector3.one;

        public Vector3 lossyScale => parentTransform == null ? localScale : Vector3.Scale(parentTransform.lossyScale, localScale);

        /// <summary>
        /// Always +x in this stub because no rotation is kept; Unity's right follows the
        /// transform's rotation.
        /// </summary>
        public Vector3 right => Vector3.right;

        public Transform parent
        {
            get => parentTransform;
            set => SetParent(value);
        }

        public int childCount => children.Count;

        internal IReadOnlyList<Transform> Children => children.ToArray();

        public Transform GetChild(int index) => children[index];

        public void SetParent(Transform newParent)
        {
            SetParent(newParent, true);
        }

        /// <summary>
        /// worldPositionStays is ignored and position never changes here, whereas Unity with false
        /// keeps the local position, so the world position moves with the new parent.
        /// </summary>
        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            bool wasActive = gameObject.activeInHierarchy;
            SetParentWithoutLifecycle(newParent);
            if (wasActive != gameObject.activeInHierarchy)
            {
                gameObject.RunActivation(gameObject.activeInHierarchy);
            }
        }

        public void SetAsFirstSibling()
        {
            if (parentTransform != null)
            {
                parentTransform.children.Remove(this);
                parentTransform.children.Insert(0, this);
            }
        }

        /// <summary>
        /// A root reports 0 here; Unity gives a root its index among the scene's root objects.
        /// </summary>
        public int GetSiblingIndex() => parentTransform != null ? parentTransform.children.IndexOf(this) : 0;

        /// <summary>
        /// Looks among the direct children by name; a path such as "a/b" descends one level per
        /// part.
        /// </summary>
        public Transform Find(string path)
        {
            Transform current = this;
            foreach (string part in path.Split('/'))
            {
                Transform next = null;
                foreach (Transform child in current.children)
                {
                    if (child.gameObject.name == part)
                    {
                        next = child;
                        break;
                    }
                }

                if (next == null)
                {
                    return null;
                }

                current = next;
            }

            return current;
        }

        /// <summary>
        /// Applies scale only; Unity's TransformVector also rotates the vector.
        /// </summary>
        public Vector3 TransformVector(Vector3 vector) => Vector3.Scale(vector, lossyScale);

        internal void SetParentWithoutLifecycle(Transform newParent)
        {
            parentTransform?.children.Remove(this);
            parentTransform = newParent;
            newParent?.children.Add(this);
        }

        internal Transform CopyFor()
        {
            var copy = (Transform)MemberwiseClone();
            copy.children = new List<Transform>();
            copy.parentTransform = null;
            copy.gameObject = null;
            copy.isDestroyed = false;
            return copy;
        }
    }

    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);

        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);

        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);

        public Vector2 anchoredPosition { get; set; }

        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);

        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
            set
            {
                Vector2 offset = value - offsetMin;
                sizeDelta -= offset;
                anchoredPosition += Vector2.Scale(offset, Vector2.one - pivot);
            }
        }

        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
            set
            {
                Vector2 offset = value - offsetMax;
                sizeDelta += offset;
                anchoredPosition += Vector2.Scale(offset, pivot);
            }
        }

        /// <summary>
        /// The parent's rect size spread over the anchors, plus sizeDelta, placed around the pivot.
        /// </summary>
        public Rect rect
        {
            get
            {
                Vector2 parentSize = parent is RectTransform parentRect ? parentRect.rect.size : Vector2.zero;
                Vector2 size = Vector2.Scale(parentSize, anchorMax - anchorMin) + sizeDelta;
                return new Rect(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y);
            }
        }
    }
}
