/*
 * Stand-ins for UnityEngine.UI's Graphic and Image: they hold the state the UI would draw (colour,
 * material, sprite, fill) and draw nothing.
 */
namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour
    {
        public Color color = Color.white;
        public bool raycastTarget = true;
        public Material material;

        public RectTransform rectTransform => transform as RectTransform;
    }

    public class Image : Graphic
    {
        public enum Type
        {
            Simple,
            Sliced,
            Tiled,
            Filled
        }

        public Sprite sprite;
        public Type type;
        public float fillAmount = 1f;
        public float pixelsPerUnitMultiplier = 1f;
    }
}
