/*
 * Estimates how long another player's speed boost has left, since only the boost-visual call and
 * the presence of the Boost effect are observed. SpeedBoostSourceClassifier decides which
 * configured duration applies from coffee and tee-off state. RemoteSpeedBoostEstimator receives
 * that source in OnBoostEffectsPlayed on each visual call, while Update runs with the effect flag.
 * The estimator seeds, refreshes and decays a single remainingSeconds value, bridging the gap when
 * either signal arrives before the other with a half-second grace in both directions. Timestamps
 * use double.MinValue to mean unset, checked against double.MinValue / 2.
 */
using System;

namespace EffectTimer.Core
{
    /// <summary>
    /// Classifies the active speed-boost source for remote sync visibility.
    /// </summary>
    public static class SpeedBoostSourceClassifier
    {
        /// <summary>
        /// Coffee wins over tee-off, and anything else is treated as a knockout boost. A timestamp
        /// counts only if it is set and at most its window old; for example, a coffee use 1.5 s ago
        /// with a 2 s window still reports Coffee.
        /// </summary>
        public static SpeedBoostSource Classify(
            bool isCoffeeEquipped,
            double lastCoffeeUseTimestamp,
            double coffeeWindowSeconds,
            bool isTeeOff,
            double teeOffStartTimestamp,
            double teeOffWindowSeconds,
            double now)
        {
            if (isCoffeeEquipped || (lastCoffeeUseTimestamp > double.MinValue / 2 && (now - lastCoffeeUseTimestamp) <= coffeeWindowSeconds))
            {
                return SpeedBoostSource.Coffee;
            }

            if (isTeeOff || (teeOffStartTimestamp > double.MinValue / 2 && (now - teeOffStartTimestamp) <= teeOffWindowSeconds))
            {
                return SpeedBoostSource.PerfectTeeOff;
            }

            return SpeedBoostSource.KnockoutBoost;
        }
    }

    /// <summary>
    /// Remote speed-boost timer: seeded from the boost-visual RPC's duration,
    /// refreshed on repeated RPCs, decayed locally, and stopped when the
    /// authoritative Boost effect is gone.
    /// </summary>
    public sealed class RemoteSpeedBoostEstimator
    {
        /// <summary>
        /// Lower bound for an active remaining time. It keeps a live effect from producing a zero,
        /// which TimerSnapshot.Create would turn into Inactive.
        /// </summary>
        public const float ActiveFloorSeconds = 0.02f;

        /// <summary>
        /// How long an RPC-seeded estimate may run before the effect-presence flag is trusted.
        /// Within this grace window the estimator keeps honoring its own RPC-seeded
        /// countdown instead of the possibly-not-yet-replicated effect-presence flag.
        /// </summary>
        public const float SyncSkewGraceSeconds = 0.5f;

        private float remainingSeconds;
        private bool hasSeededEstimate;
        /// <summary>
        /// True while remainingSeconds holds Update's guess and no visual call has arrived yet;
        /// fallbackSeedTimestamp records when that guess was made.
        /// </summary>
        private bool seededFromFallback;
        private double fallbackSeedTimestamp = double.MinValue;
        /// <summary>
        /// Arrival time of a first-trigger visual call made before the effect flag was seen. It
        /// drives the grace window in Update.
        /// </summary>
        private double pendingRpcStartTimestamp = double.MinValue;
        private double lastUpdateTimestamp = double.MinValue;
        /// <summary>
        /// Set once Update has seen the effect present, and cleared only by Reset.
        /// </summary>
        private bool wasEffectActive;

        /// <summary>
        /// Registers one observed boost-visual call and seeds from the source's
        /// duration (teamMultiplier applied if positive).
        /// </summary>
        public void OnBoostEffectsPlayed(SpeedBoostSource source, float coffeeDur, float teeOffDur, float koDur, float maxDur, float teamMultiplier, double now)
        {
            // A non-positive cap disables the row, so the call is ignored.
            if (maxDur <= 0f)
            {
                return;
            }

            // Picks the duration for the source. The team multiplier only applies when positive,
            // so 0 or a negative value leaves the base duration; e.g. a 3 s knockout boost with
            // multiplier 1.5 seeds 4.5 s.
            float baseDuration = source == SpeedBoostSource.Coffee
                ? coffeeDur
                : (source == SpeedBoostSource.PerfectTeeOff ? teeOffDur : koDur);

            float seedSeconds = baseDuration;
            if (teamMultiplier > 0f)
            {
                seedSeconds *= teamMultiplier;
            }

            if (seedSeconds <= 0f)
            {
                return;
            }

            // Upgrade a tick-path estimate that predates the RPC. Apply the RPC duration
            // relative to the already-elapsed estimate time rather than the full duration: when the
            // effect replicates shortly before this overlay RPC lands, the full reset would add
            // extra time to the row. Genuine repeated triggers (an RPC arriving long after
            // seeding) are NOT upgrades and keep the refresh behavior.
            if (seededFromFallback && fallbackSeedTimestamp > double.MinValue / 2)
            {
                double elapsedSinceFallbackSeed = Math.Max(0.0, now - fallbackSeedTimestamp);
                if (elapsedSinceFallbackSeed <= SyncSkewGraceSeconds)
                {
                    // Replaces the guess with the call's duration minus the time already run,
                    // floored and capped. Example: Update guessed at t = 10 and the call lands at
                    // t = 10.3 with a 5 s seed, so remaining becomes 4.7 s rather than 5.
                    remainingSeconds = Math.Min(Math.Max(ActiveFloorSeconds, seedSeconds - (float)elapsedSinceFallbackSeed), maxDur);
                    seededFromFallback = false;
                    fallbackSeedTimestamp = double.MinValue;
                    hasSeededEstimate = true;
                    lastUpdateTimestamp = now;
                    return;
                }
            }

            // Genuine refresh: carry the decayed remainder forward and add the new duration, capped.
            float carriedDown = 0f;
            // Example of the carry: 2 s left at an update 0.5 s ago plus a new 3 s seed gives 1.5
            // + 3 = 4.5, which is then capped at maxDur.
            if (hasSeededEstimate)
            {
                double elapsed = lastUpdateTimestamp > double.MinValue / 2 ? Math.Max(0.0, now - lastUpdateTimestamp) : 0.0;
                carriedDown = Math.Max(0f, remainingSeconds - (float)elapsed);
            }

            remainingSeconds = Math.Min(carriedDown + seedSeconds, maxDur);
            seededFromFallback = false;
            fallbackSeedTimestamp = double.MinValue;
            hasSeededEstimate = true;
            lastUpdateTimestamp = now;
            
            // Mark exact arrival time when this is the first boost trigger (not an active refresh)
            if (!wasEffectActive)
            {
                // Only a trigger that arrives before the effect has been seen opens the grace
                // window in Update. Refreshes of an already active effect leave it unset.
                pendingRpcStartTimestamp = now;
            }
        }

        /// <summary>
        /// Advances the estimator and returns the displayed remote timer state.
        /// </summary>
        /// <param name="now">Current wall-clock seconds.</param>
        /// <param name="hasSpeedBoostEffect">Authoritative Boost effect presence.</param>
        /// <param name="isDrinkingCoffee">True while local coffee drinking pauses decay.</param>
        /// <param name="coffeeDur">Coffee visual duration fallback.</param>
        /// <param name="maxDur">Maximum replenish cap used for the bar.</param>
        public TimerSnapshot Update(double now, bool hasSpeedBoostEffect, bool isDrinkingCoffee, float coffeeDur, float maxDur)
        {
            // A non-positive cap clears everything.
            if (maxDur <= 0f)
            {
                Reset();
                return TimerSnapshot.Inactive;
            }

            if (!hasSpeedBoostEffect)
            {
                // During the first half-second after a Speed-Boost RPC has seeded the estimator,
                // the effect usually has not synced yet and must NOT clear the estimate.
                // Decay client-side through that seeding window instead.
                if (!wasEffectActive && hasSeededEstimate && pendingRpcStartTimestamp > double.MinValue / 2 && (now - pendingRpcStartTimestamp) < SyncSkewGraceSeconds)
                {
                    // The snapshot stays Inactive meanwhile, with remaining time kept at or above
                    // the floor. If the window passes without the effect appearing, the next
                    // Update falls through to Reset.
                    double elapsed = lastUpdateTimestamp > double.MinValue / 2 ? Math.Max(0.0, now - lastUpdateTimestamp) : 0.0;
                    if (elapsed > 0)
                    {
                        remainingSeconds = Math.Max(ActiveFloorSeconds, remainingSeconds - (float)elapsed);
                    }
                    lastUpdateTimestamp = now;
                    return TimerSnapshot.Inactive;
                }

                // Outside the grace window, a missing effect clears all state.
                Reset();
                return TimerSnapshot.Inactive;
            }

            // The effect is confirmed, so the grace window is no longer needed.
            pendingRpcStartTimestamp = double.MinValue;

            if (!hasSeededEstimate && !wasEffectActive)
            {
                // No visual call has seeded this effect, so the estimate guesses the coffee
                // duration capped at maxDur, or maxDur when that duration is not positive. It is
                // marked so that a call landing within 0.5 s can correct it.
                remainingSeconds = coffeeDur > 0f ? Math.Min(coffeeDur, maxDur) : maxDur;
                hasSeededEstimate = true;
                seededFromFallback = true;
                fallbackSeedTimestamp = now;
                lastUpdateTimestamp = now;
            }
            else
            {
                double elapsed = lastUpdateTimestamp > double.MinValue / 2 ? Math.Max(0.0, now - lastUpdateTimestamp) : 0.0;
                // Decay pauses while isDrinkingCoffee. The timestamp still advances, so paused
                // time is never subtracted later.
                if (!isDrinkingCoffee && elapsed > 0)
                {
                    remainingSeconds -= (float)elapsed;
                }
                lastUpdateTimestamp = now;
            }

            // Clamps into [floor, maxDur]. The floor keeps a present effect visible even after the
            // estimate has run out.
            float floor = Math.Min(ActiveFloorSeconds, maxDur);
            if (remainingSeconds < floor)
            {
                remainingSeconds = floor;
            }
            else if (remainingSeconds > maxDur)
            {
                remainingSeconds = maxDur;
            }

            wasEffectActive = true;

            return TimerSnapshot.Create(remainingSeconds, maxDur, true);
        }

        /// <summary>
        /// Clears all remote speed estimation state.
        /// </summary>
        public void Reset()
        {
            remainingSeconds = 0f;
            hasSeededEstimate = false;
            seededFromFallback = false;
            fallbackSeedTimestamp = double.MinValue;
            pendingRpcStartTimestamp = double.MinValue;
            lastUpdateTimestamp = double.MinValue;
            wasEffectActive = false;
        }
    }
}
