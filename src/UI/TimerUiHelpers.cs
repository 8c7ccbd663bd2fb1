/*
 * Shared rules for timer display: choosing a style the captured templates can actually draw, the
 * base size for that style, and whether a viewed player's timers should be shown.
 */
using EffectTimer.Core;
using UnityEngine;

namespace EffectTimer.UI;

internal static class TimerUiHelpers
{
    /// <summary>
    /// Bar and Countdown are granted only when their template is present and valid. Anything else,
    /// such as Bar with an uncaptured bar template, falls back to Wheel without checking the wheel
    /// template.
    /// </summary>
    public static TimerDisplayStyle ResolveEffectiveStyle(TimerDisplayStyle requested, TimerBarTemplate barTemplate, CountdownTemplate countdownTemplate)
    {
        if (requested == TimerDisplayStyle.Bar && barTemplate != null && barTemplate.IsValid)
        {
            return TimerDisplayStyle.Bar;
        }

        if (requested == TimerDisplayStyle.Countdown && countdownTemplate != null && countdownTemplate.IsValid)
        {
            return TimerDisplayStyle.Countdown;
        }

        return TimerDisplayStyle.Wheel;
    }

    /// <summary>
    /// The fallback sizes apply only when a template is null; the bar and wheel ones match the
    /// defaults those templates use themselves.
    /// </summary>
    public static Vector2 GetBaseSizeForStyle(TimerDisplayStyle style, RadialWheelTemplate wheelTemplate, TimerBarTemplate barTemplate, CountdownTemplate countdownTemplate, bool showIcons)
    {
        switch (style)
        {
            case TimerDisplayStyle.Bar:
                return barTemplate != null ? barTemplate.BaseSize : new Vector2(142f, 17f);
            case TimerDisplayStyle.Countdown:
                return countdownTemplate != null ? countdownTemplate.GetBaseSize(showIcons) : new Vector2(64f, 30f);
            default:
                return wheelTemplate != null ? wheelTemplate.BaseSize : new Vector2(48f, 48f);
        }
    }

    public static bool ShouldShowViewedPlayer(PlayerInfo viewedPlayer, PlayerInfo localPlayer)
    {
        if (viewedPlayer == null || viewedPlayer.AsEntity == null || viewedPlayer.AsEntity.IsDestroyed)
        {
            return false;
        }

        if (viewedPlayer.Movement == null || !viewedPlayer.Movement.IsVisible)
        {
            return false;
        }

        if (viewedPlayer.AsGolfer == null || viewedPlayer.AsGolfer.IsMatchResolved)
        {
            return false;
        }

        // The local player's aim state is read from its golfer directly and other players' from
        // the networked flag; timers are hidden while the player aims.
        bool aiming = viewedPlayer == localPlayer
            ? viewedPlayer.AsGolfer.IsAimingSwing
            : viewedPlayer.NetworkedIsAimingSwing;
        return !aiming;
    }
}
