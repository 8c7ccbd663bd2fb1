/*
 * Renders one cloned timer bar as an effect timer. The remaining fraction drives the front fill
 * mask, the tint colors the inner fill, and a whitened version of the tint colors the outer rim.
 * Writes are skipped when fill or tint have not changed, using -1 sentinels so the first Apply
 * always writes. A countdown label is created lazily on the bar and laid out either just below the
 * bar's right end or beside its left end. That layout is reapplied only when position, icon use or
 * template changes. Fade alpha goes straight to the bar's canvas group.
 */
using EffectTimer.Core;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace EffectTimer.UI;

public sealed class TimerBarView : StateTimerViewBase
{
    public const float TuckedExtraHeightRefPx = 18f;
    public const float SideLabelExtraLeftRefPx = 62f;
    public const float SideLabelExtraLeftWithIconRefPx = 92f;

    /// <summary>Fraction of the tint blended toward white for the outer rim ring. 0 = pure tint, 1 = pure white.</summary>
    private const float OuterRimWhiteBlend = 0.35f;

    private CanvasGroup canvasGroup;
    private Image frontFillMask;
    private Image frontFillOuter;
    private Image frontFillInner;
    private float lastFillAmount = -1f;
    private Color lastTint = new(-1f, -1f, -1f, -1f);
    private CountdownTemplate countdownTemplate;
    private CountdownLabel countdownLabel;
    /// <summary>
    /// Cast from -1 so that it differs from any real position on the first comparison.
    /// </summary>
    private BarCountdownPosition lastBarPosition = (BarCountdownPosition)(-1);
    private bool lastEffectiveIcons;
    private bool hasAppliedOverlayLayout;

    public void Initialize(CanvasGroup group, Image fillMask, Image fillOuter, Image fillInner)
    {
        this.canvasGroup = group;
        this.frontFillMask = fillMask;
        this.frontFillOuter = fillOuter;
        this.frontFillInner = fillInner;
        InitializeBase();
    }

    public void SetCountdownTemplate(CountdownTemplate template)
    {
        this.countdownTemplate = template;
        this.hasAppliedOverlayLayout = false;
        this.countdownLabel?.ResetCache();
        if (this.countdownLabel != null && template != null && template.IsValid)
        {
            this.countdownLabel.SetFont(template.FontAsset);
            this.countdownLabel.SetIconFont(template.IconFontAsset);
        }
    }

    public override void Apply(EffectStateId stateId, TimerSnapshot snapshot, Color tint, CountdownRenderOptions countdown)
    {
        if (this.frontFillMask == null)
        {
            return;
        }

        // An inactive timer shows an empty bar; changes of 0.0005 or less are not written.
        float fillAmount = snapshot.IsActive ? snapshot.NormalizedRemaining : 0f;
        if (Mathf.Abs(fillAmount - this.lastFillAmount) > 0.0005f)
        {
            this.lastFillAmount = fillAmount;
            this.frontFillMask.fillAmount = fillAmount;
        }

        if (tint != this.lastTint)
        {
            this.lastTint = tint;
            if (this.frontFillInner != null)
            {
                this.frontFillInner.color = tint;
            }
            if (this.frontFillOuter != null)
            {
                // Blend a little white into the outer rim, keeping the tint's alpha,
                // so the ring stays visible as a subtle border.
                Color whiteToned = new(1f, 1f, 1f, tint.a);
                // For example, a tint of (1, 0, 0, 0.8) gives a rim of (1, 0.35, 0.35, 0.8).
                this.frontFillOuter.color = Color.Lerp(tint, whiteToned, OuterRimWhiteBlend);
            }
        }

        UpdateCountdownOverlay(stateId, snapshot, tint, countdown);
    }

    protected override void ApplyAlpha(float combinedAlpha)
    {
        if (this.canvasGroup != null)
        {
            this.canvasGroup.alpha = combinedAlpha;
        }
    }

    protected override void OnHidden()
    {
        this.countdownLabel?.SetActive(false);
    }

    /// <summary>
    /// Clears the fill and layout caches, including the bar position sentinel, so a reused view
    /// rewrites them on its next Apply.
    /// </summary>
    protected override void OnResetForPool()
    {
        this.lastFillAmount = -1f;
        this.lastBarPosition = (BarCountdownPosition)(-1);
        this.hasAppliedOverlayLayout = false;
        this.countdownLabel?.ResetCache();
    }

    private void UpdateCountdownOverlay(EffectStateId stateId, TimerSnapshot snapshot, Color tint, CountdownRenderOptions countdown)
    {
        // When no text is wanted, the label is hidden but kept for reuse.
        bool wantOverlay = countdown.ShowText && snapshot.IsActive && this.countdownTemplate != null && this.countdownTemplate.IsValid;
        if (!wantOverlay)
        {
            this.countdownLabel?.SetActive(false);
            return;
        }

        if (this.countdownLabel == null)
        {
            this.countdownLabel = this.countdownTemplate.CreateCountdownLabel(
                this.RectTransform,
                "EffectTimer_BarCountdown",
                TuckedExtraHeightRefPx,
                TextAlignmentOptions.MidlineRight);
            if (this.countdownLabel == null)
            {
                return;
            }

            // A new label has no layout yet, so the position cache is reset to force
            // ApplyLabelLayout below.
            this.lastBarPosition = (BarCountdownPosition)(-1);
        }

        this.countdownLabel.SetActive(true);

        bool effectiveIcons = countdown.ShowIcons && this.countdownTemplate.HasIconFont;
        // Layout is reapplied on first use, after a template change or pooling, or when the bar
        // position or icon availability changes.
        bool layoutChanged = !this.hasAppliedOverlayLayout
            || countdown.BarPosition != this.lastBarPosition
            || effectiveIcons != this.lastEffectiveIcons;
        if (layoutChanged)
        {
            this.hasAppliedOverlayLayout = true;
            this.lastBarPosition = countdown.BarPosition;
            this.lastEffectiveIcons = effectiveIcons;
            ApplyLabelLayout(countdown.BarPosition, effectiveIcons);
        }

        this.countdownLabel.UpdateContent(
            this.countdownTemplate,
            stateId,
            snapshot,
            tint,
            countdown,
            isWheel: false);
    }

    private void ApplyLabelLayout(BarCountdownPosition position, bool effectiveIcons)
    {
        if (this.countdownLabel == null)
        {
            return;
        }

        // The label is anchored at the bar's centre, so anchoredPosition is an offset from the
        // middle of the bar.
        RectTransform rt = this.countdownLabel.RectTransform;
        rt.anchorMin = new Vector2(0.5f, 0.5f);
        rt.anchorMax = new Vector2(0.5f, 0.5f);

        // On the 142×17 fallback bar, the top-right pivot at (67, -9.5) puts the label's right
        // edge 4 units inside the bar's right end and its top 1 unit below the bar's bottom edge.
        // With icons, the label widens from 60 to 88.
        if (position == BarCountdownPosition.Tucked)
        {
            rt.pivot = new Vector2(1.0f, 1.0f);
            rt.sizeDelta = new Vector2(effectiveIcons ? 88f : 60f, 24f);
            rt.anchoredPosition = new Vector2(67f, -9.5f);
            this.countdownLabel.SetLayout(
                CountdownLabelLayout.InlineRight,
                TuckedExtraHeightRefPx,
                15.5f,
                TextAlignmentOptions.TopRight,
                8.2f,
                -1.5f);
            return;
        }

        // The right-middle pivot at x = -77 puts the label's right edge 6 units left of a 142-wide
        // bar's left end, vertically centred. With icons, the label widens from 56 to 84.
        rt.pivot = new Vector2(1.0f, 0.5f);
        rt.sizeDelta = new Vector2(effectiveIcons ? 84f : 56, 26f);
        rt.anchoredPosition = new Vector2(-77f, 0f);
        this.countdownLabel.SetLayout(
            CountdownLabelLayout.InlineRight,
            TuckedExtraHeightRefPx,
            15.5f,
            TextAlignmentOptions.MidlineRight,
            8.2f,
            0f);
    }
}
