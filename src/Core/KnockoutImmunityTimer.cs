/*
 * Times knockout immunity from a duration the caller supplies. The countdown restarts whenever the
 * effect begins, its state id or duration changes, a refresh is notified, or recovery ends. While
 * recovering, it reports the full duration as not estimated and keeps moving the start forward, so
 * decay only begins after recovery.
 */
using System;

namespace EffectTimer.Core
{
    /// <summary>
    /// Deterministic immunity timer that restarts on each immunity refresh.
    /// Decays continuously client-side while the effect is active and holds
    /// full while recovering.
    /// </summary>
    public sealed class KnockoutImmunityTimer
    {
        public const float ActiveFloorSeconds = 0.02f;

        private bool wasActive;
        /// <summary>
        /// The cast of -1 marks no tracked state; the first active Update rebaselines anyway
        /// because wasActive is false.
        /// </summary>
        private EffectStateId trackedStateId = (EffectStateId)(-1);
        private double countdownStartTimestamp = double.MinValue;
        private float trackedDuration;
        private bool wasRecovering;

        /// <summary>
        /// A fresh apply re-baselines the countdown while the timer is active.
        /// </summary>
        public void NotifyRefreshed(double now)
        {
            // Ignored when inactive, since the next active Update starts a fresh countdown anyway.
            if (wasActive)
            {
                countdownStartTimestamp = now;
            }
        }

        /// <summary>
        /// Advances the timer using a single clock. Active time is measured
        /// against <paramref name="now"/>; when the state or duration changes,
        /// the countdown rebaselines from "now".
        /// </summary>
        public TimerSnapshot Update(bool hasImmunity, EffectStateId stateId, bool isRecovering, float duration, double now)
        {
            if (!hasImmunity || duration <= 0f)
            {
                Reset();
                return TimerSnapshot.Inactive;
            }

            // Duration differences up to 0.001 s are tolerated so that float noise does not
            // restart the countdown.
            if (!wasActive || trackedStateId != stateId || Math.Abs(duration - trackedDuration) > 0.001f)
            {
                wasActive = true;
                trackedStateId = stateId;
                trackedDuration = duration;
                countdownStartTimestamp = now;
            }

            // Recovery holds the row full and pins the start to now, so decay counts only from the
            // first frame out of recovery.
            if (isRecovering)
            {
                wasRecovering = true;
                countdownStartTimestamp = now;
                return TimerSnapshot.Create(duration, duration, false);
            }

            // Rebaselines again on leaving recovery, so the gap since the last recovering frame is
            // not counted.
            if (wasRecovering)
            {
                wasRecovering = false;
                countdownStartTimestamp = now;
            }

            float elapsed = (float)Math.Max(0.0, now - countdownStartTimestamp);
            float remainingSeconds = duration - elapsed;
            float activeFloor = Math.Min(ActiveFloorSeconds, duration);

            // Only a floor is needed here: elapsed is never negative, so remaining cannot exceed
            // duration.
            if (remainingSeconds < activeFloor)
            {
                remainingSeconds = activeFloor;
            }

            return TimerSnapshot.Create(remainingSeconds, duration, true);
        }

        /// <summary>
        /// Clears tracked state.
        /// </summary>
        public void Reset()
        {
            wasActive = false;
            wasRecovering = false;
            trackedStateId = (EffectStateId)(-1);
            countdownStartTimestamp = double.MinValue;
            trackedDuration = 0f;
        }
    }
}
