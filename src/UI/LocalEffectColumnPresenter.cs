/*
 * Lays out the viewed player's effect timers as a vertical HUD column in one of three styles:
 * radial wheels, bars or countdowns. It keeps one view per effect state for each style, and
 * creates a style's set lazily from its template the first time that style becomes active.
 * Switching style deactivates the other two sets. Every UpdateView walks the states in their
 * configured order and stacks the enabled, active ones from slot 0 with no gaps, while hiding the
 * rest. Initialize must succeed with a valid wheel template before anything is shown. Dispose, and
 * any template change, destroy the affected views so they are rebuilt from the new source.
 */
using EffectTimer.Config;
using EffectTimer.Core;
using EffectTimer.Game;
using EffectTimer.Tracking;
using UnityEngine;

namespace EffectTimer.UI;

/// <summary>
/// Per-frame countdown display settings that UpdateView copies from config and hands to each view's
/// Apply.
/// </summary>
public readonly struct CountdownRenderOptions
{
    public bool ShowText { get; }
    public CountdownFormat Format { get; }
    public CountdownTextStyle TextStyle { get; }
    public bool ShowIcons { get; }
    public bool ShowBackground { get; }
    public float WheelScrimOpacity { get; }
    public BarCountdownPosition BarPosition { get; }

    public CountdownRenderOptions(
        bool showText,
        CountdownFormat format,
        CountdownTextStyle textStyle,
        bool showIcons,
        bool showBackground,
        float wheelScrimOpacity,
        BarCountdownPosition barPosition)
    {
        ShowText = showText;
        Format = format;
        TextStyle = textStyle;
        ShowIcons = showIcons;
        ShowBackground = showBackground;
        WheelScrimOpacity = wheelScrimOpacity;
        BarPosition = barPosition;
    }
}

public sealed class LocalEffectColumnPresenter
{
    /// <summary>
    /// Each array has one slot per EffectStateId, indexed by (int)state. A slot stays null before
    /// its set is created, or when instantiation returned null.
    /// </summary>
    private readonly RadialWheelView?[] wheelViews = new RadialWheelView?[EffectStateDefaults.StateCount];
    private readonly TimerBarView?[] barViews = new TimerBarView?[EffectStateDefaults.StateCount];
    private readonly CountdownTimerView?[] countdownViews = new CountdownTimerView?[EffectStateDefaults.StateCount];

    private RadialWheelTemplate? template;
    private TimerBarTemplate? barTemplate;
    private CountdownTemplate? countdownTemplate;
    private EffectTimerConfig? config;

    private bool wheelViewsCreated;
    private bool barViewsCreated;
    private bool countdownViewsCreated;
    private bool initialized;
    /// <summary>
    /// A value of -1 means no bar template. A different CaptureVersion on the same template object
    /// still forces a rebuild.
    /// </summary>
    private int lastBarCaptureVersion = -1;

    /// <summary>
    /// A "no style yet" marker that makes the next UpdateView redo the activation switch. Template
    /// changes reset it for the same reason.
    /// </summary>
    private TimerDisplayStyle lastActiveStyle = (TimerDisplayStyle)(-1);

    /// <summary>
    /// Disposes first, so reinitializing destroys the old views. initialized stays false, and
    /// UpdateView and the Ensure methods do nothing, if the wheel template is invalid or config is
    /// null.
    /// </summary>
    public void Initialize(RadialWheelTemplate wheelTemplate, TimerBarTemplate? timerBarTemplate, CountdownTemplate? timerCountdownTemplate, EffectTimerConfig timerConfig)
    {
        Dispose();

        this.template = wheelTemplate;
        this.barTemplate = timerBarTemplate;
        this.countdownTemplate = timerCountdownTemplate;
        this.config = timerConfig;
        this.lastBarCaptureVersion = barTemplate?.CaptureVersion ?? -1;

        if (template is null || !template.IsValid || config is null)
        {
            return;
        }

        initialized = true;
    }

    /// <summary>
    /// Returns early only when the same object, the same capture version and existing bar views all
    /// match. Otherwise the bar views are destroyed and rebuilt on the next Bar activation. For
    /// example, recapturing the same template object bumps CaptureVersion from 1 to 2, which
    /// triggers a rebuild.
    /// </summary>
    public void SetBarTemplate(TimerBarTemplate? timerBarTemplate)
    {
        int incomingVersion = timerBarTemplate?.CaptureVersion ?? -1;

        if (ReferenceEquals(barTemplate, timerBarTemplate) && incomingVersion == lastBarCaptureVersion && barViewsCreated)
        {
            return;
        }

        DestroyBarViews();
        barTemplate = timerBarTemplate;
        lastBarCaptureVersion = incomingVersion;
        lastActiveStyle = (TimerDisplayStyle)(-1);
    }

    /// <summary>
    /// Countdown views are always destroyed, with no version check. Existing wheel and bar views
    /// are kept but pointed at the new template for their countdown overlays.
    /// </summary>
    public void SetCountdownTemplate(CountdownTemplate? timerCountdownTemplate)
    {
        countdownTemplate = timerCountdownTemplate;
        DestroyCountdownViews();

        lastActiveStyle = (TimerDisplayStyle)(-1);

        for (int index = 0; index < wheelViews.Length; index++)
        {
            if (wheelViews[index] != null)
            {
                wheelViews[index]!.SetCountdownTemplate(countdownTemplate);
            }
        }

        for (int index = 0; index < barViews.Length; index++)
        {
            if (barViews[index] != null)
            {
                barViews[index]!.SetCountdownTemplate(countdownTemplate);
            }
        }
    }

    public void UpdateView(PlayerInfo? viewedPlayer, PlayerEffectTracker? tracker, TimerSnapshot[]? snapshots)
    {
        if (!initialized || template is null || !template.IsValid || config is null)
        {
            return;
        }

        // These cases fade the column out instead of drawing: add-on disabled, viewed player not
        // to be shown, or no tracker or snapshots.
        if (!config.Enabled || !TimerUiHelpers.ShouldShowViewedPlayer(viewedPlayer, GameManager.LocalPlayerInfo) || tracker is null || snapshots is null)
        {
            ForceHideAll(instant: false);
            return;
        }

        TimerDisplayStyle style = TimerUiHelpers.ResolveEffectiveStyle(config.LocalTimerStyle, barTemplate, countdownTemplate);

        // Runs only when the style changes. If an Ensure call cannot build views, because its
        // template is invalid, the slots stay null and the loop below skips every state.
        if (style != lastActiveStyle)
        {
            if (style == TimerDisplayStyle.Bar)
            {
                EnsureBarViews();
                DeactivateViews(wheelViews);
                DeactivateViews(countdownViews);
                ActivateViews(barViews);
            }
            else if (style == TimerDisplayStyle.Countdown)
            {
                EnsureCountdownViews();
                DeactivateViews(wheelViews);
                DeactivateViews(barViews);
                ActivateViews(countdownViews);
            }
            else
            {
                EnsureWheelViews();
                DeactivateViews(barViews);
                DeactivateViews(countdownViews);
                ActivateViews(wheelViews);
            }

            lastActiveStyle = style;
        }

        // Countdown text appears in Countdown style, or in any style when the overlay option is
        // on.
        bool renderCountdown = style == TimerDisplayStyle.Countdown || config.ShowLocalCountdownOverlay;
        var renderOptions = new CountdownRenderOptions(
            renderCountdown,
            config.CountdownFormat,
            config.CountdownTextStyle,
            config.CountdownShowIcons,
            config.CountdownShowBackground,
            config.WheelScrimOpacity,
            config.BarCountdownPosition);

        // An offset of 1 reserves a slot for the game's own speed boost wheel while it is visible
        // and the add-on does not time SpeedBoost. Wheel style shifts the column by that slot. The
        // other styles instead move their base below the game's wheel and drop the offset to 0.
        int vanillaTimerOffset = !config.IsStateEnabled(EffectStateId.SpeedBoost) && GameReflection.GetSpeedBoostIsVisible(template.SourceWheel) ? 1 : 0;
        float localScaleValue = config.LocalScale;
        float localSpacingValue = config.LocalSpacing;
        float localAnchorX = template.AnchorAnchoredPosition.x + config.LocalOffsetX;
        if (style == TimerDisplayStyle.Bar)
        {
            localAnchorX = LayoutMath.ComputeLocalBarAnchorX(localAnchorX, template.BaseSize.x, barTemplate!.BaseSize.x, localScaleValue);
        }
        float localAnchorY = template.AnchorAnchoredPosition.y + config.LocalOffsetY;

        var styleBaseSize = TimerUiHelpers.GetBaseSizeForStyle(
            style,
            template,
            barTemplate,
            countdownTemplate,
            config.CountdownShowIcons);

        float styleItemHeight = styleBaseSize.y;
        // A countdown tucked under a bar adds 18 units to each slot's height, so stacked bars do
        // not overlap.
        if (style == TimerDisplayStyle.Bar && renderCountdown && config.BarCountdownPosition == BarCountdownPosition.Tucked)
        {
            styleItemHeight += TimerBarView.TuckedExtraHeightRefPx;
        }

        float resolvedBaseY = localAnchorY;
        int resolvedVanillaOffset = vanillaTimerOffset;

        if (style != TimerDisplayStyle.Wheel && vanillaTimerOffset == 1)
        {
            resolvedBaseY = LayoutMath.ComputeLocalColumnBelowFallbackY(localAnchorY, template.BaseSize.y, styleItemHeight, localScaleValue, localSpacingValue);
            resolvedVanillaOffset = 0;
        }

        Vector3 localScale = Vector3.one * localScaleValue;
        int activeSlotIndex = 0;

        // activeSlotIndex advances only for shown states, which keeps the column free of gaps. For
        // example, if the first ordered state is inactive and the next two are active, those two
        // take slots 0 and 1.
        for (int orderedIndex = 0; orderedIndex < EffectStateDefaults.OrderedStates.Length; orderedIndex++)
        {
            EffectStateId state = EffectStateDefaults.OrderedStates[orderedIndex];
            IStateTimerView? view = GetViewForStyle(style, state);

            if (view is null || view.RectTransform == null)
            {
                continue;
            }

            var snapshot = snapshots[(int)state];
            bool isEnabledInConfig = config.IsStateEnabled(state);

            if (isEnabledInConfig && snapshot.IsActive)
            {
                float localY = LayoutMath.ComputeLocalColumnY(resolvedBaseY, activeSlotIndex, resolvedVanillaOffset, styleItemHeight, localScaleValue, localSpacingValue);
                Vector2 targetPos = new Vector2(localAnchorX, localY);

                // Position writes are skipped unless the view moved by more than 0.01 units, and
                // scale writes unless scale changed by more than 0.001. Both thresholds are
                // squared magnitudes, so redundant writes are avoided.
                if ((view.RectTransform.anchoredPosition - targetPos).sqrMagnitude > 0.0001f)
                {
                    view.RectTransform.anchoredPosition = targetPos;
                }

                if ((view.RectTransform.localScale - localScale).sqrMagnitude > 0.000001f)
                {
                    view.RectTransform.localScale = localScale;
                }

                // The multiplier is reset to 1 each frame, so the local column is always drawn at
                // full alpha.
                view.SetAlphaMultiplier(1f);
                view.Apply(state, snapshot, config.GetStateColor(state), renderOptions);
                view.SetVisible(true, false);
                activeSlotIndex++;
            }
            else
            {
                view.SetVisible(false, false);
            }
        }
    }

    /// <summary>
    /// With instant set the views hide immediately, otherwise they fade. Slots that were never
    /// created are skipped.
    /// </summary>
    public void ForceHideAll(bool instant)
    {
        ForceHideViews(wheelViews, instant);
        ForceHideViews(barViews, instant);
        ForceHideViews(countdownViews, instant);
    }

    /// <summary>
    /// Leaves the presenter reusable: Initialize calls this first, and only Initialize sets
    /// initialized again.
    /// </summary>
    public void Dispose()
    {
        DestroyWheelViews();
        DestroyBarViews();
        DestroyCountdownViews();

        initialized = false;
        lastBarCaptureVersion = -1;
        lastActiveStyle = (TimerDisplayStyle)(-1);
        template = null;
        barTemplate = null;
        countdownTemplate = null;
        config = null;
    }

    /// <summary>
    /// The "!= null ? x : null" form uses Unity's overloaded null check, so a destroyed view comes
    /// back as a real null that the caller's "is null" test catches.
    /// </summary>
    private IStateTimerView? GetViewForStyle(TimerDisplayStyle style, EffectStateId id)
    {
        int index = (int)id;
        return style switch
        {
            TimerDisplayStyle.Bar => barViews[index] != null ? barViews[index] : null,
            TimerDisplayStyle.Countdown => countdownViews[index] != null ? countdownViews[index] : null,
            _ => wheelViews[index] != null ? wheelViews[index] : null
        };
    }

    /// <summary>
    /// Creates one wheel per ordered state under the template's local parent. The flag is set even if
    /// some instantiations returned null, so those slots are not retried until the views are
    /// destroyed.
    /// </summary>
    private void EnsureWheelViews()
    {
        if (wheelViewsCreated || !initialized || template is null || !template.IsValid)
        {
            return;
        }

        for (int index = 0; index < EffectStateDefaults.OrderedStates.Length; index++)
        {
            EffectStateId state = EffectStateDefaults.OrderedStates[index];
            RadialWheelView? view = template.InstantiateWheel(template.LocalParent, $"EffectTimer_Local_{state}");

            if (view != null)
            {
                ConfigureLocalRect(view.RectTransform);
                view.SetCountdownTemplate(countdownTemplate);
            }

            wheelViews[(int)state] = view;
        }

        wheelViewsCreated = true;
    }

    private void EnsureBarViews()
    {
        if (barViewsCreated || !initialized || template is null || !template.IsValid || barTemplate is null || !barTemplate.IsValid)
        {
            return;
        }

        for (int index = 0; index < EffectStateDefaults.OrderedStates.Length; index++)
        {
            EffectStateId state = EffectStateDefaults.OrderedStates[index];
            TimerBarView? view = barTemplate.InstantiateBar(template.LocalParent, $"EffectTimer_LocalBar_{state}");

            if (view != null)
            {
                ConfigureLocalRect(view.RectTransform);
                view.SetCountdownTemplate(countdownTemplate);
            }

            barViews[(int)state] = view;
        }

        barViewsCreated = true;
    }

    /// <summary>
    /// Unlike the wheel and bar sets, countdown views receive no countdown template, since they are
    /// built from it.
    /// </summary>
    private void EnsureCountdownViews()
    {
        if (countdownViewsCreated || !initialized || template is null || !template.IsValid || countdownTemplate is null || !countdownTemplate.IsValid)
        {
            return;
        }

        for (int index = 0; index < EffectStateDefaults.OrderedStates.Length; index++)
        {
            EffectStateId state = EffectStateDefaults.OrderedStates[index];
            CountdownTimerView? view = countdownTemplate.InstantiateCountdown(template.LocalParent, $"EffectTimer_LocalCountdown_{state}");

            if (view != null)
            {
                ConfigureLocalRect(view.RectTransform);
            }

            countdownViews[(int)state] = view;
        }

        countdownViewsCreated = true;
    }

    /// <summary>
    /// Gives every local view the wheel's anchors, pivot and starting position, so UpdateView only
    /// needs to change anchoredPosition and scale.
    /// </summary>
    private void ConfigureLocalRect(RectTransform? rect)
    {
        if (rect == null || template is null)
        {
            return;
        }

        rect.anchorMin = template.AnchorMin;
        rect.anchorMax = template.AnchorMax;
        rect.pivot = template.Pivot;
        rect.anchoredPosition = template.AnchorAnchoredPosition;
    }

    private void DestroyWheelViews()
    {
        DestroyViewArray(wheelViews);
        wheelViewsCreated = false;
    }

    private void DestroyBarViews()
    {
        DestroyViewArray(barViews);
        barViewsCreated = false;
    }

    private void DestroyCountdownViews()
    {
        DestroyViewArray(countdownViews);
        countdownViewsCreated = false;
    }

    /// <summary>
    /// Destroys each view's whole GameObject, not just the component, and nulls the slot so the
    /// Ensure methods rebuild it.
    /// </summary>
    private static void DestroyViewArray<T>(T?[] views) where T : MonoBehaviour, IStateTimerView
    {
        for (int index = 0; index < views.Length; index++)
        {
            if (views[index] != null)
            {
                UnityEngine.Object.Destroy(views[index]!.gameObject);
                views[index] = null;
            }
        }
    }

    private static void ForceHideViews<T>(T?[] views, bool instant) where T : MonoBehaviour, IStateTimerView
    {
        for (int index = 0; index < views.Length; index++)
        {
            if (views[index] != null)
            {
                views[index]!.SetVisible(false, instant);
            }
        }
    }

    private static void ActivateViews<T>(T?[] views) where T : MonoBehaviour, IStateTimerView
    {
        for (int index = 0; index < views.Length; index++)
        {
            T? view = views[index];

            if (view != null && !view.gameObject.activeSelf)
            {
                view.gameObject.SetActive(true);
            }
        }
    }

    /// <summary>
    /// Each view is hidden instantly before its object is deactivated, so it is already in the hidden
    /// state when its style becomes active again.
    /// </summary>
    private static void DeactivateViews<T>(T?[] views) where T : MonoBehaviour, IStateTimerView
    {
        for (int index = 0; index < views.Length; index++)
        {
            T? view = views[index];

            if (view != null)
            {
                view.SetVisible(false, instant: true);

                if (view.gameObject.activeSelf)
                {
                    view.gameObject.SetActive(false);
                }
            }
        }
    }
}
