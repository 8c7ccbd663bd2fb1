/*
 * Three independent countdowns, each reducing to remaining = duration - elapsed, for the
 * electromagnet shield, freeze, and burn protection. The shield timer is the only stateful one,
 * keeping a remote start time across Update calls. The freeze and burn helpers are pure functions
 * of timestamps the caller tracks. The shield and freeze timers floor an active value at 0.02 s so
 * it stays visible until the caller reports it gone, while burn protection turns inactive once its
 * duration has passed.
 */
using System;

namespace EffectTimer.Core
{
    /// <summary>
    /// Circular-shield countdown for the electro-magnet bubble. Uses the local activation
    /// time when known, otherwise starts when the remote shield is first seen or re-activated.
    /// </summary>
    public sealed class ElectromagnetShieldTimer
    {
        public const float ActiveFloorSeconds = 0.02f;

        private bool wasActive;
        /// <summary>
        /// Start time guessed for a remote shield; double.MinValue means none yet.
        /// </summary>
        private double remoteStartTimestamp = double.MinValue;

        /// <summary>
        /// Advances toward normalized remaining shield duration.
        /// </summary>
        /// <param name="isActive">Synced effect and bubble item both present.</param>
        /// <param name="isLocal">True when this is the local player's shield.</param>
        /// <param name="localActivationTimestamp">Local activation timestamp, if known.</param>
        /// <param name="itemUseIdChanged">True when a new activation was observed.</param>
        /// <param name="now">Current wall-clock seconds.</param>
        /// <param name="duration">Circular shield duration in seconds.</param>
        public TimerSnapshot Update(bool isActive, bool isLocal, double localActivationTimestamp, bool itemUseIdChanged, double now, float duration)
        {
            if (!isActive || duration <= 0f)
            {
                Reset();
                return TimerSnapshot.Inactive;
            }

            double effectiveStart;
            bool isEstimated;

            // A known local activation time wins and is reported as exact. Any other shield is
            // timed from when this code first saw it.
            if (isLocal && localActivationTimestamp > double.MinValue / 2)
            {
                effectiveStart = localActivationTimestamp;
                isEstimated = false;
            }
            else
            {
                // The remote guess restarts on a fresh activation, a new item use, or a missing
                // start. Example: a 6 s shield first seen at t = 20 shows 4 s at t = 22, even if
                // it was raised earlier.
                if (!wasActive || itemUseIdChanged || remoteStartTimestamp <= double.MinValue / 2)
                {
                    remoteStartTimestamp = now;
                }

                effectiveStart = remoteStartTimestamp;
                isEstimated = true;
            }

            wasActive = true;

            float elapsed = (float)Math.Max(0.0, now - effectiveStart);
            float activeFloor = Math.Min(ActiveFloorSeconds, duration);
            // Floored so that a shield still present keeps showing a sliver after the estimate
            // expires.
            float remainingSeconds = Math.Max(activeFloor, duration - elapsed);

            return TimerSnapshot.Create(remainingSeconds, duration, isEstimated);
        }

        /// <summary>
        /// Clears tracked state.
        /// </summary>
        public void Reset()
        {
            wasActive = false;
            remoteStartTimestamp = double.MinValue;
        }
    }

    /// <summary>
    /// Freeze countdown: remaining = freezeDuration - elapsed since the latest state change
    /// or refresh, floored at a small active minimum.
    /// </summary>
    public static class FrozenTimerMath
    {
        /// <summary>
        /// Builds a snapshot from a frozen pair (last state change or refresh + freeze length).
        /// </summary>
        public static TimerSnapshot Evaluate(
            bool isActive,
            double stateChangeTimestamp,
            double refreshTimestamp,
            double now,
            float freezeDuration,
            bool isEstimated)
        {
            if (!isActive || freezeDuration <= 0f)
            {
                return TimerSnapshot.Inactive;
            }

            // The later of the two timestamps wins, so a refresh after the state change restarts
            // the countdown. Example: a change at 5, a refresh at 7 and duration 4 give 1.5 s at t
            // = 9.5.
            double baseTimestamp = Math.Max(stateChangeTimestamp, refreshTimestamp);
            if (baseTimestamp <= double.MinValue / 2)
            {
                // With neither timestamp set, the full duration is reported.
                return TimerSnapshot.Create(freezeDuration, freezeDuration, isEstimated);
            }

            float elapsed = (float)Math.Max(0.0, now - baseTimestamp);
            float remainingSeconds = freezeDuration - elapsed;
            float activeFloor = Math.Min(0.02f, freezeDuration);

            if (remainingSeconds < activeFloor)
            {
                remainingSeconds = activeFloor;
            }

            return TimerSnapshot.Create(remainingSeconds, freezeDuration, isEstimated);
        }
    }

    /// <summary>
    /// Protection countdown after burning stops.
    /// </summary>
    public static class BurnProtectionMath
    {
        /// <summary>
        /// Evaluates remaining protection using the given duration and eligibility gates.
        /// </summary>
        /// <param name="isBurning">True while the player or cart is still burning.</param>
        /// <param name="isRespawningOrDrowning">Respawn prep or drown/death path active.</param>
        /// <param name="isEliminated">Player recorded as eliminated.</param>
        /// <param name="isGolfCartDestroyed">Cart marked destroyed.</param>
        /// <param name="lastStoppedBurningTimestamp">Wall-clock time fire extinguished.</param>
        /// <param name="now">Current wall-clock seconds.</param>
        /// <param name="protectionDuration">Protection length in seconds.</param>
        public static TimerSnapshot Evaluate(
            bool isBurning,
            bool isRespawningOrDrowning,
            bool isEliminated,
            bool isGolfCartDestroyed,
            double lastStoppedBurningTimestamp,
            double now,
            float protectionDuration)
        {
            // Protection shows only after a recorded extinguish time and while none of the
            // blocking states apply.
            if (isBurning ||
                isRespawningOrDrowning ||
                isEliminated ||
                isGolfCartDestroyed ||
                protectionDuration <= 0f ||
                lastStoppedBurningTimestamp <= double.MinValue / 2)
            {
                return TimerSnapshot.Inactive;
            }

            // A negative elapsed time (a timestamp later than now) or an expired window hides the
            // row; unlike the other timers, there is no floor. Example: stopped at 100 with 3 s of
            // protection shows 1 s at 102.
            float elapsed = (float)(now - lastStoppedBurningTimestamp);
            if (elapsed < 0f || elapsed >= protectionDuration)
            {
                return TimerSnapshot.Inactive;
            }

            return TimerSnapshot.Create(protectionDuration - elapsed, protectionDuration, false);
        }
    }
}
