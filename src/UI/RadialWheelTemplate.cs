/*
 * Captures a live game stamina wheel as a template and stamps out copies of it as timer rings.
 * Capture validates the source, then records its parent, anchoring and a usable size.
 * InstantiateWheel clones the source object, takes the fill image and visibility controller off
 * the clone, strips the game's own wheel component and returns a hidden RadialWheelView. Capture
 * must succeed before InstantiateWheel returns anything.
 */
using BepInEx.Logging;
using EffectTimer.Game;
using UnityEngine;
using UnityEngine.UI;

namespace EffectTimer.UI;

public sealed class RadialWheelTemplate
{
    private readonly ManualLogSource logger;

    public RadialWheelTemplate(ManualLogSource logger)
    {
        this.logger = logger;
    }

    /// <summary>
    /// Static and shared by every instance; it is true only while Object.Instantiate runs inside
    /// InstantiateWheel, so code that executes during the clone's construction can tell that a copy
    /// is being made.
    /// </summary>
    public static bool IsCloning { get; private set; }
    public SpeedBoostWheelUi SourceWheel { get; private set; }
    public UiVisibilityController SourceVisibilityController { get; private set; }
    public Transform LocalParent { get; private set; }
    public Vector2 AnchorAnchoredPosition { get; private set; }
    public Vector2 AnchorMin { get; private set; }
    public Vector2 AnchorMax { get; private set; }
    public Vector2 Pivot { get; private set; }
    public Vector2 BaseSize { get; private set; }

    /// <summary>
    /// True only after a successful Capture and until Clear; Clear drops the references but leaves
    /// the recorded layout values in place.
    /// </summary>
    public bool IsValid => SourceWheel != null && LocalParent != null;

    public bool Capture(SpeedBoostWheelUi source)
    {
        if (source == null)
        {
            return false;
        }

        RectTransform rectTransform = source.transform as RectTransform;
        if (rectTransform == null || source.transform.parent == null)
        {
            logger?.LogWarning("SpeedBoostWheelUi missing RectTransform or parent; cannot capture template.");
            return false;
        }

        // Both references are required so that later clones have a fill image and a fade
        // controller to hand to the view; nothing is stored when either is missing.
        Image stamina = GameReflection.GetSpeedBoostStaminaWheel(source);
        UiVisibilityController visibility = GameReflection.GetSpeedBoostVisibilityController(source);
        if (stamina == null || visibility == null)
        {
            logger?.LogWarning("SpeedBoostWheelUi missing staminaWheel or visibilityController references.");
            return false;
        }

        SourceWheel = source;
        SourceVisibilityController = visibility;
        LocalParent = source.transform.parent;
        AnchorAnchoredPosition = rectTransform.anchoredPosition;
        AnchorMin = rectTransform.anchorMin;
        AnchorMax = rectTransform.anchorMax;
        Pivot = rectTransform.pivot;

        // Prefers the laid-out rect size, then sizeDelta, then 48×48, and a dimension of 1 or less
        // rejects a candidate. For example, a 0×0 rect with a 52×52 sizeDelta gives 52×52, and if
        // both are 0×0 the default is used.
        Vector2 rectSize = rectTransform.rect.size;
        BaseSize = rectSize.x > 1f && rectSize.y > 1f
            ? rectSize
            : rectTransform.sizeDelta;

        if (BaseSize.x <= 1f || BaseSize.y <= 1f)
        {
            BaseSize = new Vector2(48f, 48f);
        }

        return true;
    }

    public void Clear()
    {
        SourceWheel = null;
        SourceVisibilityController = null;
        LocalParent = null;
    }

    public RadialWheelView InstantiateWheel(Transform parent, string objectName)
    {
        if (!IsValid || parent == null)
        {
            return null;
        }

        GameObject clone;
        // The flag is reset in finally, so an exception from Instantiate cannot leave it stuck at
        // true.
        IsCloning = true;
        try
        {
            clone = UnityEngine.Object.Instantiate(SourceWheel.gameObject, parent, false);
        }
        finally
        {
            IsCloning = false;
        }

        clone.name = objectName;

        // The references are read before the game component is destroyed, because the reflection
        // helpers reach them through that component.
        SpeedBoostWheelUi cloneWheelComponent = clone.GetComponent<SpeedBoostWheelUi>();
        Image stamina = GameReflection.GetSpeedBoostStaminaWheel(cloneWheelComponent);
        UiVisibilityController visibility = GameReflection.GetSpeedBoostVisibilityController(cloneWheelComponent);

        if (cloneWheelComponent != null)
        {
            UnityEngine.Object.DestroyImmediate(cloneWheelComponent);
        }

        // Raycasting is turned off on every graphic, including inactive ones, so the ring never
        // catches pointer input.
        Graphic[] graphics = clone.GetComponentsInChildren<Graphic>(true);
        for (int i = 0; i < graphics.Length; i++)
        {
            graphics[i].raycastTarget = false;
        }

        RadialWheelView view = clone.AddComponent<RadialWheelView>();
        view.Initialize(stamina, visibility);
        // The view starts fully hidden, with no fade.
        view.SetVisible(false, true);
        return view;
    }
}
