/*
 * Drives one cloned stamina ring as an effect timer: the remaining fraction goes into the ring's
 * fill and the tint into its color, with an optional countdown label and a dark backing pill at
 * its centre. Apply skips writes whose value has not meaningfully changed, using cached last
 * values that start at -1 so the first call always writes. The label and its scrim are built
 * lazily from the countdown template on the first frame that wants text. Their layout is rebuilt
 * only after a template change, after pooling, or when icon display toggles. Alpha from the
 * base-class fade is forwarded to the game's visibility controller.
 */
using EffectTimer.Core;
using UnityEngine;
using UnityEngine.UI;

namespace EffectTimer.UI;

public sealed class RadialWheelView : StateTimerViewBase
{
    private Image staminaWheel;
    private UiVisibilityController visibilityController;
    private CountdownTemplate countdownTemplate;
    private CountdownLabel countdownLabel;
    private Image countdownScrim;
    /// <summary>
    /// These sentinel values lie outside any real fill, opacity or color, so the first comparison
    /// always differs.
    /// </summary>
    private float lastFillAmount = -1f;
    private Color lastTint = new(-1f, -1f, -1f, -1f);
    private float lastScrimOpacity = -1f;
    private bool lastEffectiveIcons;
    /// <summary>
    /// False forces the next overlay update to reapply the label and scrim sizes and the label
    /// layout.
    /// </summary>
    private bool hasAppliedOverlayLayout;

    public void Initialize(Image wheelImage, UiVisibilityController visibility)
    {
        this.staminaWheel = wheelImage;
        this.visibilityController = visibility;
        InitializeBase();
    }

    /// <summary>
    /// Invalidates the cached layout and scrim opacity so the next Apply rebuilds them for the new
    /// template. An existing label also receives the new fonts immediately when the template is
    /// valid.
    /// </summary>
    public void SetCountdownTemplate(CountdownTemplate template)
    {
        this.countdownTemplate = template;
        this.hasAppliedOverlayLayout = false;
        this.lastScrimOpacity = -1f;
        this.countdownLabel?.ResetCache();
        if (this.countdownLabel != null && template != null && template.IsValid)
        {
            this.countdownLabel.SetFont(template.FontAsset);
            this.countdownLabel.SetIconFont(template.IconFontAsset);
        }
    }

    public override void Apply(EffectStateId stateId, TimerSnapshot snapshot, Color tint, CountdownRenderOptions countdown)
    {
        if (this.staminaWheel == null)
        {
            return;
        }

        // An inactive timer shows an empty ring. Changes of 0.0005 or less are not written; for
        // example, 0.5003 after 0.5 leaves the fill untouched.
        float fillAmount = snapshot.IsActive ? snapshot.NormalizedRemaining : 0f;
        if (Mathf.Abs(fillAmount - this.lastFillAmount) > 0.0005f)
        {
            this.lastFillAmount = fillAmount;
            this.staminaWheel.fillAmount = fillAmount;
        }

        if (tint != this.lastTint)
        {
            this.lastTint = tint;
            this.staminaWheel.color = tint;
        }

        UpdateCountdownOverlay(stateId, snapshot, tint, countdown);
    }

    /// <summary>
    /// Receives the fade alpha already multiplied by its ceiling and passes it to the visibility
    /// controller taken from the cloned wheel.
    /// </summary>
    protected override void ApplyAlpha(float combinedAlpha)
    {
        if (this.visibilityController != null)
        {
            this.visibilityController.SetDesiredAlpha(combinedAlpha);
        }
    }

    protected override void OnHidden()
    {
        this.countdownLabel?.SetActive(false);
    }

    /// <summary>
    /// Clears the fill, layout and scrim caches so a reused view rewrites them on its next Apply.
    /// </summary>
    protected override void OnResetForPool()
    {
        this.lastFillAmount = -1f;
        this.hasAppliedOverlayLayout = false;
        this.lastScrimOpacity = -1f;
        this.countdownLabel?.ResetCache();
    }

    private void UpdateCountdownOverlay(EffectStateId stateId, TimerSnapshot snapshot, Color tint, CountdownRenderOptions countdown)
    {
        // Text needs the option turned on, an active timer and a valid template. Otherwise the
        // label is hidden but kept for reuse.
        bool wantOverlay = countdown.ShowText && snapshot.IsActive && this.countdownTemplate != null && this.countdownTemplate.IsValid;
        if (!wantOverlay)
        {
            this.countdownLabel?.SetActive(false);
            return;
        }

        if (this.countdownLabel == null)
        {
            // Uses the visibility controller's transform as the label's parent, falling back to
            // this view's own RectTransform.
            Transform labelParent = this.visibilityController != null
                ? this.visibilityController.transform
                : this.RectTransform;

            this.countdownLabel = this.countdownTemplate.CreateCountdownLabel(
                labelParent,
                "EffectTimer_WheelCountdown",
                19f,
                TMPro.TextAlignmentOptions.Center);
            // If the template cannot produce a label, the overlay is skipped this frame and
            // creation is tried again on the next Apply.
            if (this.countdownLabel == null)
            {
                return;
            }
            RectTransform labelRt = this.countdownLabel.RectTransform;
            labelRt.anchorMin = new Vector2(0.5f, 0.5f);
            labelRt.anchorMax = new Vector2(0.5f, 0.5f);
            labelRt.pivot = new Vector2(0.5f, 0.5f);
            labelRt.anchoredPosition = Vector2.zero;
            labelRt.sizeDelta = new Vector2(64f, 30f);

            // The scrim shares the label's layer and is made the label's first child, so it draws
            // before the label's other children. It is centred in a 36×22 box.
            var scrimGo = new GameObject("Scrim", typeof(RectTransform), typeof(Image));
            scrimGo.layer = labelRt.gameObject.layer;
            RectTransform scrimRt = scrimGo.GetComponent<RectTransform>();
            scrimRt.SetParent(labelRt, false);
            scrimRt.SetAsFirstSibling();
            scrimRt.anchorMin = new Vector2(0.5f, 0.5f);
            scrimRt.anchorMax = new Vector2(0.5f, 0.5f);
            scrimRt.pivot = new Vector2(0.5f, 0.5f);
            scrimRt.anchoredPosition = Vector2.zero;
            scrimRt.sizeDelta = new Vector2(36f, 22f);
            this.countdownScrim = scrimGo.GetComponent<Image>();
            this.countdownScrim.sprite = this.countdownTemplate.PillSprite;
            // Without a pill sprite, the scrim is drawn as a plain rectangle.
            this.countdownScrim.type = this.countdownTemplate.PillSprite != null
                ? Image.Type.Sliced
                : Image.Type.Simple;
            this.countdownScrim.pixelsPerUnitMultiplier = 6f;
            this.countdownScrim.color = new Color(0f, 0f, 0f, 0.95f);
            this.countdownScrim.raycastTarget = false;
            this.lastScrimOpacity = -1f;
        }

        // Adopts a pill sprite that becomes available after the scrim was built, and switches the
        // scrim to sliced drawing.
        if (this.countdownScrim != null && this.countdownScrim.sprite == null && this.countdownTemplate.PillSprite != null)
        {
            this.countdownScrim.sprite = this.countdownTemplate.PillSprite;
            this.countdownScrim.type = Image.Type.Sliced;
        }

        if (this.countdownScrim != null)
        {
            // Opacity is clamped to 0..1 and reapplied only after a change larger than 0.001. At
            // 0.001 or below the scrim is deactivated rather than drawn transparent, so 1.4 gives
            // a fully opaque pill and 0 hides it.
            float opacity = Mathf.Clamp01(countdown.WheelScrimOpacity);
            if (Mathf.Abs(opacity - this.lastScrimOpacity) > 0.001f)
            {
                this.lastScrimOpacity = opacity;
                bool showScrim = opacity > 0.001f;
                if (this.countdownScrim.gameObject.activeSelf != showScrim)
                {
                    this.countdownScrim.gameObject.SetActive(showScrim);
                }

                if (showScrim)
                {
                    this.countdownScrim.color = new Color(0f, 0f, 0f, opacity);
                }
            }
        }

        // Icons count only when they are requested and the template has an icon font, so the
        // layout never reserves icon room that cannot be filled.
        bool effectiveIcons = countdown.ShowIcons && this.countdownTemplate.HasIconFont;
        if (!this.hasAppliedOverlayLayout || effectiveIcons != this.lastEffectiveIcons)
        {
            this.hasAppliedOverlayLayout = true;
            this.lastEffectiveIcons = effectiveIcons;
            // The icon layout uses a taller 56×44 label at size 15 instead of 19, and a taller
            // scrim with a lower pixelsPerUnitMultiplier, which draws its sliced corners larger.
            if (effectiveIcons)
            {
                this.countdownLabel.RectTransform.sizeDelta = new Vector2(56f, 44f);
                this.countdownLabel.SetLayout(CountdownLabelLayout.StackedCenter, 15f, 13.5f, TMPro.TextAlignmentOptions.Center, 8.2f, 0f);
                if (this.countdownScrim != null)
                {
                    this.countdownScrim.rectTransform.sizeDelta = new Vector2(40f, 38f);
                    this.countdownScrim.pixelsPerUnitMultiplier = 2.8f;
                }
            }
            else
            {
                this.countdownLabel.RectTransform.sizeDelta = new Vector2(64f, 30f);
                this.countdownLabel.SetLayout(CountdownLabelLayout.StackedCenter, 19f, 13.5f, TMPro.TextAlignmentOptions.Center, 8.2f, 0f);
                if (this.countdownScrim != null)
                {
                    this.countdownScrim.rectTransform.sizeDelta = new Vector2(36f, 22f);
                    this.countdownScrim.pixelsPerUnitMultiplier = 6f;
                }
            }
        }

        // Content is refreshed on every Apply; only the layout is cached.
        this.countdownLabel.SetActive(true);
        this.countdownLabel.UpdateContent(
            this.countdownTemplate,
            stateId,
            snapshot,
            tint,
            countdown,
            isWheel: true);
    }
}
