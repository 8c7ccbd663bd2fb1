/*
 * Captures the game's timer bar prefab from its manager and clones it into presentation-only bars
 * for effect timers. Capture checks that the prefab exposes its canvas group and fill images,
 * works out a base size and bumps CaptureVersion. InstantiateBar clones the prefab and reads the
 * fill references through the game component. It then removes that component and its shaker, hides
 * the back fill, re-centres the layout, optionally swaps in a higher-resolution capsule sprite,
 * disables input and wraps the result in a hidden TimerBarView.
 */
using System;
using BepInEx.Logging;
using EffectTimer.Game;
using UnityEngine;
using UnityEngine.UI;

namespace EffectTimer.UI;

public sealed class TimerBarTemplate
{
    /// <summary>
    /// Used when neither the prefab's Pivot child nor its root gives a size above 1×1, and restored
    /// by Clear.
    /// </summary>
    private static readonly Vector2 FallbackBarSize = new(142f, 17f);

    private readonly ManualLogSource logger;
    private Sprite highResCapsuleSprite;

    /// <summary>
    /// Static and shared across instances; it is true only while Object.Instantiate runs in
    /// InstantiateBar, and it is reset in finally even if cloning throws.
    /// </summary>
    public static bool IsCloning { get; private set; }
    public TimerBarUiManager SourceManager { get; private set; }
    public TimerBarUi SourcePrefab { get; private set; }
    /// <summary>
    /// Increments once per successful Capture and is left unchanged by Clear, so each new capture
    /// yields a different value.
    /// </summary>
    public int CaptureVersion { get; private set; }

    public bool IsValid => SourcePrefab != null;

    public Vector2 BaseSize { get; private set; } = FallbackBarSize;

    public TimerBarTemplate(ManualLogSource logger)
    {
        this.logger = logger;
    }

    public bool Capture(TimerBarUiManager manager)
    {
        if (manager == null)
        {
            return false;
        }

        TimerBarUi prefab = GameReflection.GetTimerBarPrefab(manager);
        if (prefab == null)
        {
            logger?.LogWarning("TimerBarUiManager missing timerPrefab reference; Bar display style unavailable.");
            return false;
        }

        CanvasGroup canvasGroup = GameReflection.GetTimerBarCanvasGroup(prefab);
        Image fillMask = GameReflection.GetTimerBarFrontFillMask(prefab);
        Image frontFillOuter = GameReflection.GetTimerBarFrontFillOuter(prefab);
        Image frontFillInner = GameReflection.GetTimerBarFrontFillInner(prefab);
        // All four references must resolve; otherwise nothing is stored and any previous capture
        // stays in effect.
        if (canvasGroup == null || fillMask == null || frontFillOuter == null || frontFillInner == null)
        {
            logger?.LogWarning("TimerBarUi prefab missing expected UI references; Bar display style unavailable.");
            return false;
        }

        // The size comes from the Pivot child's sizeDelta, then the root's, then the 142×17
        // fallback. A dimension of 1 or less rejects a candidate, so a Pivot of 0×17 falls through
        // to the root.
        Vector2 pivotSize = Vector2.zero;
        RectTransform pivotRect = prefab.transform.Find("Pivot") as RectTransform;
        if (pivotRect != null)
        {
            pivotSize = pivotRect.sizeDelta;
        }

        if (pivotSize.x <= 1f || pivotSize.y <= 1f)
        {
            RectTransform rootRect = prefab.transform as RectTransform;
            if (rootRect != null)
            {
                pivotSize = rootRect.sizeDelta;
            }
        }

        if (pivotSize.x <= 1f || pivotSize.y <= 1f)
        {
            pivotSize = FallbackBarSize;
        }

        SourceManager = manager;
        SourcePrefab = prefab;
        BaseSize = pivotSize;
        CaptureVersion++;
        return true;
    }

    /// <summary>
    /// The sprite is kept across Clear and Capture and applies only to bars instantiated
    /// afterwards.
    /// </summary>
    public void SetHighResCapsuleSprite(Sprite sprite)
    {
        highResCapsuleSprite = sprite;
    }

    /// <summary>Drop source references so the template is invalid until a new manager is captured.</summary>
    public void Clear()
    {
        SourceManager = null;
        SourcePrefab = null;
        BaseSize = FallbackBarSize;
    }

    public TimerBarView InstantiateBar(Transform parent, string objectName)
    {
        if (!IsValid || parent == null)
        {
            return null;
        }

        GameObject clone;
        IsCloning = true;
        try
        {
            clone = UnityEngine.Object.Instantiate(SourcePrefab.gameObject, parent, false);
        }
        finally
        {
            IsCloning = false;
        }

        clone.name = objectName;
        // Activated in case the prefab is stored inactive, so the clone can render.
        if (!clone.activeSelf)
        {
            clone.SetActive(true);
        }

        // Every reference is read before the game component is destroyed, because the reflection
        // helpers read them through that component.
        TimerBarUi cloneBarComponent = clone.GetComponent<TimerBarUi>();
        CanvasGroup canvasGroup = GameReflection.GetTimerBarCanvasGroup(cloneBarComponent);
        Image fillMask = GameReflection.GetTimerBarFrontFillMask(cloneBarComponent);
        Image backFillMask = GameReflection.GetTimerBarBackFillMask(cloneBarComponent);
        Image frontFillOuter = GameReflection.GetTimerBarFrontFillOuter(cloneBarComponent);
        Image frontFillInner = GameReflection.GetTimerBarFrontFillInner(cloneBarComponent);
        // The shaker and then the bar component are removed with DestroyImmediate, so neither
        // remains on the returned clone.
        Shake shake = GameReflection.GetTimerBarHitFlashShaker(cloneBarComponent);
        if (shake != null)
        {
            UnityEngine.Object.DestroyImmediate(shake);
        }

        if (cloneBarComponent != null)
        {
            UnityEngine.Object.DestroyImmediate(cloneBarComponent);
        }

        // The back fill is emptied and hidden, leaving only the front fill to show the remaining
        // time.
        if (backFillMask != null)
        {
            backFillMask.fillAmount = 0f;
            backFillMask.gameObject.SetActive(false);
        }

        // Re-center the visible pivot within the root.
        RectTransform pivot = clone.transform.Find("Pivot") as RectTransform;
        if (pivot != null)
        {
            pivot.pivot = new Vector2(0.5f, 0.5f);
            pivot.anchoredPosition = Vector2.zero;
        }

        // Swap the sliced capsule sprites for the shared high-resolution capsule.
        if (highResCapsuleSprite != null)
        {
            // Replaces only sliced images whose sprite matches the Pivot image's sprite or is
            // named UI_Gen_Circle_32_Sliced; other images keep their art.
            Image pivotCapsule = pivot != null ? pivot.GetComponent<Image>() : null;
            Sprite vanillaCapsule = pivotCapsule != null ? pivotCapsule.sprite : null;
            Image[] images = clone.GetComponentsInChildren<Image>(true);
            for (int i = 0; i < images.Length; i++)
            {
                Image image = images[i];
                if (image == null || image.type != Image.Type.Sliced || image.sprite == null)
                {
                    continue;
                }

                if (image.sprite == vanillaCapsule
                    || string.Equals(image.sprite.name, "UI_Gen_Circle_32_Sliced", StringComparison.Ordinal))
                {
                    image.sprite = highResCapsuleSprite;
                }
            }
        }

        // The root takes the captured base size with a centred pivot, matching the Pivot child
        // centred above.
        RectTransform rootRect = clone.transform as RectTransform;
        if (rootRect != null)
        {
            rootRect.sizeDelta = BaseSize;
            rootRect.pivot = new Vector2(0.5f, 0.5f);
        }

        // Disable raycasts on everything — bar is presentation-only.
        Graphic[] graphics = clone.GetComponentsInChildren<Graphic>(true);
        for (int i = 0; i < graphics.Length; i++)
        {
            graphics[i].raycastTarget = false;
        }

        // The canvas group also stops blocking raycasts; its alpha is what the view later fades.
        if (canvasGroup != null)
        {
            canvasGroup.interactable = false;
            canvasGroup.blocksRaycasts = false;
        }

        TimerBarView view = clone.AddComponent<TimerBarView>();
        view.Initialize(canvasGroup, fillMask, frontFillOuter, frontFillInner);
        // The bar is returned hidden, with no fade.
        view.SetVisible(false, true);
        return view;
    }
}
