/*
 * Counts down a remote player's knockout from the first frame it is seen, using only Update calls.
 * The maximum duration is latched on entry, so later values passed in do not rescale a running
 * countdown. Synced star counts pull the estimate into the one-second band they imply. Leaving
 * knockout, or a non-positive maximum, clears all state through Reset.
 */
using System;

namespace EffectTimer.Core
{
    /// <summary>
    /// Remote knockout timer estimator for networked clients. Seeds from
    /// the max duration and decays against wall time while knocked out,
    /// clamping to the synced stars.
    /// </summary>
    public sealed class RemoteKnockoutEstimator
    {
        public const float ActiveFloorSeconds = 0.02f;

        private bool wasKnockedOut;
        private float remainingSeconds;
        private float latchedMaxDuration;
        private double lastUpdateTimestamp = double.MinValue;

        /// <param name="isPaused">Game global pause (e.g. ESC menu). When paused, decay is skipped
        /// so the row holds rather than draining against wall time the game isn't counting.</param>
        public TimerSnapshot Update(bool isKnockedOut, double now, float maxDuration, int syncedColoredStars, bool isPaused = false)
        {
            if (!isKnockedOut || maxDuration <= 0f)
            {
                Reset();
                return TimerSnapshot.Inactive;
            }

            // The first knocked-out frame starts full at maxDuration.
            if (!wasKnockedOut)
            {
                latchedMaxDuration = maxDuration;
                remainingSeconds = maxDuration;
                lastUpdateTimestamp = now;
                wasKnockedOut = true;
            }
            else
            {
                // While paused, elapsed wall time is dropped rather than banked, because the
                // timestamp still advances.
                double elapsed = lastUpdateTimestamp > double.MinValue / 2 ? Math.Max(0.0, now - lastUpdateTimestamp) : 0.0;
                if (!isPaused && elapsed > 0)
                {
                    remainingSeconds -= (float)elapsed;
                }
                lastUpdateTimestamp = now;
            }

            float effectiveMaxDuration = latchedMaxDuration > 0f ? latchedMaxDuration : maxDuration;
            if (syncedColoredStars > 0)
            {
                // The code treats n stars as remaining time within [n - 1, n], also capped at the
                // latched maximum. Example: an estimate of 4.6 s with 3 stars snaps down to 3 s;
                // with 6 stars it rises to 5 s.
                float minRemaining = Math.Max(0f, syncedColoredStars - 1f);
                float maxRemaining = Math.Min(effectiveMaxDuration, syncedColoredStars);

                if (remainingSeconds < minRemaining)
                {
                    remainingSeconds = minRemaining;
                }
                else if (remainingSeconds > maxRemaining)
                {
                    remainingSeconds = maxRemaining;
                }
            }

            // The final clamp to [floor, max] keeps an ongoing knockout visible and within the
            // bar.
            float activeFloor = Math.Min(ActiveFloorSeconds, effectiveMaxDuration);
            if (remainingSeconds < activeFloor)
            {
                remainingSeconds = activeFloor;
            }
            else if (remainingSeconds > effectiveMaxDuration)
            {
                remainingSeconds = effectiveMaxDuration;
            }

            return TimerSnapshot.Create(remainingSeconds, effectiveMaxDuration, true);
        }

        public void Reset()
        {
            wasKnockedOut = false;
            remainingSeconds = 0f;
            latchedMaxDuration = 0f;
            lastUpdateTimestamp = double.MinValue;
        }
    }
}
