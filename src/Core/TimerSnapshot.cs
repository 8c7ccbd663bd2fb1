/*
 * Defines the TimerSnapshot value that every timer in the namespace returns to describe one row:
 * whether it is shown, seconds left, the bar's full length, the 0..1 fill, and whether the value
 * is estimated. Snapshots are made only through Create or the shared Inactive value, so an active
 * snapshot has positive, finite seconds and duration.
 */
namespace EffectTimer.Core
{
    /// <summary>
    /// State snapshot for a timer row.
    /// </summary>
    public readonly struct TimerSnapshot
    {
        public bool IsActive { get; }
        public float RemainingSeconds { get; }
        public float MaxDuration { get; }
        public float NormalizedRemaining { get; }
        public bool IsEstimated { get; }

        private TimerSnapshot(bool isActive, float remainingSeconds, float maxDuration, float normalizedRemaining, bool isEstimated)
        {
            IsActive = isActive;
            RemainingSeconds = remainingSeconds;
            MaxDuration = maxDuration;
            NormalizedRemaining = normalizedRemaining;
            IsEstimated = isEstimated;
        }

        public static readonly TimerSnapshot Inactive = new TimerSnapshot(false, 0f, 0f, 0f, false);

        /// <summary>
        /// Any non-finite input, or a non-positive remaining or maximum, collapses to Inactive.
        /// This is why the timers floor active values at 0.02 s instead of 0.
        /// </summary>
        public static TimerSnapshot Create(float remainingSeconds, float maxDuration, bool isEstimated)
        {
            if (float.IsNaN(remainingSeconds) || float.IsInfinity(remainingSeconds) ||
                float.IsNaN(maxDuration) || float.IsInfinity(maxDuration) ||
                maxDuration <= 0f || remainingSeconds <= 0f)
            {
                return Inactive;
            }

            // The fill is clamped to 0..1, so remaining time above the maximum shows a full bar
            // while RemainingSeconds keeps the larger value; e.g. 3 of 2 seconds fills 1.
            float normalized = remainingSeconds / maxDuration;
            if (normalized < 0f)
            {
                normalized = 0f;
            }
            else if (normalized > 1f)
            {
                normalized = 1f;
            }

            return new TimerSnapshot(true, remainingSeconds, maxDuration, normalized, isEstimated);
        }
    }
}
