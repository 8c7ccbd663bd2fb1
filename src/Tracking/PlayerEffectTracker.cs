/*
 * Turns one player's game state and patch-delivered signals into a fixed buffer of eleven
 * TimerSnapshot slots. EvaluateAll clears the buffer, refreshes edge-detection state once per
 * timestamp, and then runs each per-effect sampler. For the local player, remaining times are read
 * straight from the game. For remote players, speed boost and knockout go through estimators,
 * which rely on OnSpeedBoostEffectsPlayed and on the coffee, tee-off, burn-stop and freeze-refresh
 * timestamps recorded here. The On… methods only store timestamps or forward them to helper
 * timers. The values are used later by EvaluateAll or by TickAuxiliarySignals, which the registry
 * calls for every tracked player.
 */
using EffectTimer.Core;
using EffectTimer.Game;
using Mirror;
using UnityEngine;

namespace EffectTimer.Tracking
{
    public sealed class PlayerEffectTracker
    {
        /// <summary>
        /// Both windows are passed to SpeedBoostSourceClassifier together with the matching
        /// timestamps, and they bound how recent a Coffee use or tee-off transition must be for a
        /// boost to be attributed to it.
        /// </summary>
        private const double CoffeeRecentUseWindowSeconds = 1.5;
        private const double TeeOffWindowSeconds = 2d;

        private readonly RemoteSpeedBoostEstimator remoteSpeedBoost = new RemoteSpeedBoostEstimator();
        private readonly RemoteKnockoutEstimator remoteKnockout = new RemoteKnockoutEstimator();

        // Reconstructs the knockout-immunity countdown from refresh
        // notifications and the player's immunity status.
        private readonly KnockoutImmunityTimer immunityTimer = new KnockoutImmunityTimer();

        private readonly ElectromagnetShieldTimer electromagnetTimer = new ElectromagnetShieldTimer();

        // Last seen electromagnet `ItemUseId`, used to detect the onset of a
        // fresh shield activation.
        private ItemUseId lastElectromagnetUseId = ItemUseId.Invalid;

        /// <summary>
        /// double.MinValue marks a stamp that has never been set.
        /// </summary>
        private double lastCoffeeUseTimestamp = double.MinValue;
        private double teeOffStartTimestamp = double.MinValue;
        /// <summary>
        /// Holds the timestamp of the last auxiliary pass, so the registry's tick and EvaluateAll
        /// in the same frame process edges only once.
        /// </summary>
        private double lastAuxTickTime = double.MinValue;

        // Local time of the last freeze refresh reported by the patches;
        // cleared once the player is no longer frozen.
        private double clientFreezeRefreshTimestamp = double.MinValue;

        // Local stand-in for the last burn-stop time, recorded when
        // `Hittable.IsBurning` goes from true to false.
        private double fallbackLastStoppedBurningTimestamp = double.MinValue;
        private bool wasBurning;

        /// <summary>
        /// Starts at the enum's default value, so the first pass that sees any other state handles
        /// it as a change.
        /// </summary>
        private MatchState lastSeenMatchState;

        public PlayerInfo Player { get; }

        public PlayerEffectTracker(PlayerInfo player)
        {
            Player = player;
        }

        public void OnSpeedBoostEffectsPlayed()
        {
            // The local player's boost is sampled directly in EvaluateSpeedBoost, so only remote
            // players feed the estimator. The call is also dropped while any settings asset is
            // missing.
            if (!Player || Player == GameManager.LocalPlayerInfo)
            {
                return;
            }

            PlayerMovementSettings moveSettings = GameManager.PlayerMovementSettings;
            ItemSettings itemSettings = GameManager.ItemSettings;
            GolfSettings golfSettings = GameManager.GolfSettings;

            if (!moveSettings || !itemSettings || !golfSettings)
            {
                return;
            }

            // Taken from Time.timeAsDouble rather than from a caller, so it matches the clock the
            // stored coffee and tee-off stamps were taken with when callers pass the same clock.
            double now = Time.timeAsDouble;

            SpeedBoostSource source = SpeedBoostSourceClassifier.Classify(
                Player.NetworkedEquippedItem == ItemType.Coffee,
                lastCoffeeUseTimestamp,
                CoffeeRecentUseWindowSeconds,
                CourseManager.MatchState == MatchState.TeeOff,
                teeOffStartTimestamp,
                TeeOffWindowSeconds,
                now);

            // The smaller-team factor scales the boost durations the estimator will expect for
            // this activation.
            float multiplier = ComputeSmallTeamMultiplier();

            remoteSpeedBoost.OnBoostEffectsPlayed(
                source,
                itemSettings.CoffeeEffectDuration,
                golfSettings.TeeOffPerfectShotSpeedBoostDuration,
                moveSettings.KnockOutSpeedBoostDuration,
                moveSettings.MaxSpeedBoostDuration,
                multiplier,
                now);
        }

        public void OnFrozenRefreshed(double now)
        {
            clientFreezeRefreshTimestamp = now;
        }

        /// <summary>
        /// Tells the immunity timer that a fresh knockout-immunity window
        /// has started.
        /// </summary>
        public void OnKnockoutImmunityRefreshed(double now)
        {
            immunityTimer.NotifyRefreshed(now);
        }

        /// <summary>
        /// Light-weight per-frame refresh of auxiliary signals (Coffee cast
        /// detection, match-state edges, burn-stop edges, freeze-clear edges)
        /// for a tracked player.
        /// </summary>
        public void TickAuxiliarySignals(double now)
        {
            // Returns without changing edge state for a missing or destroyed player, which the
            // registry will prune.
            if (Player == null || Player.AsEntity == null || Player.AsEntity.IsDestroyed)
            {
                return;
            }

            Hittable auxHittable = Player.AsHittable;

            if (auxHittable != null)
            {
                TrackAuxiliarySignals(now, auxHittable);
            }
        }

        /// <summary>
        /// Writes one <see cref="TimerSnapshot"/> per timer slot into a
        /// caller-supplied buffer of at least 11 entries, so the per-frame
        /// path needs no allocation.
        /// </summary>
        public void EvaluateAll(double now, TimerSnapshot[] results)
        {
            // A null or short buffer is left untouched, so the caller keeps whatever it held
            // before.
            if (results == null || results.Length < EffectStateDefaults.StateCount)
            {
                return;
            }

            // Every slot starts inactive, so the slots a sampler does not write this frame read as
            // off. For example, the frozen slot stays off while chilled, and two of the three
            // knockout-immunity slots always stay off.
            for (int i = 0; i < EffectStateDefaults.StateCount; i++)
            {
                results[i] = TimerSnapshot.Inactive;
            }

            if (Player == null || Player.AsEntity == null || Player.AsEntity.IsDestroyed)
            {
                return;
            }

            PlayerMovement movement = Player.Movement;
            Hittable hittable = Player.AsHittable;
            PlayerGolfer golfer = Player.AsGolfer;

            PlayerMovementSettings moveSettings = GameManager.PlayerMovementSettings;
            ItemSettings itemSettings = GameManager.ItemSettings;

            if (movement == null || hittable == null || golfer == null || moveSettings == null || itemSettings == null)
            {
                return;
            }

            // Edge tracking runs before sampling, so a burn stop or thaw seen this frame is
            // already recorded when the samplers read those stamps.
            TrackAuxiliarySignals(now, hittable);

            bool isLocal = Player == GameManager.LocalPlayerInfo;

            results[(int)EffectStateId.SpeedBoost] = EvaluateSpeedBoost(isLocal, now, movement, moveSettings, itemSettings);
            results[(int)EffectStateId.KnockedOut] = EvaluateKnockedOut(isLocal, now, movement, hittable, moveSettings, itemSettings);

            EvaluateFrozenAndChilled(now, hittable, itemSettings, results);

            results[(int)EffectStateId.Burning] = EvaluateBurning(hittable, itemSettings);
            results[(int)EffectStateId.JumboBurger] = EvaluateJumboBurger(itemSettings);
            results[(int)EffectStateId.ElectromagnetShield] = EvaluateElectromagnetShield(isLocal, now, itemSettings);

            EvaluateKnockoutImmunity(now, movement, moveSettings, results);

            results[(int)EffectStateId.BurnProtection] = EvaluateBurnProtection(now, movement, hittable, golfer, itemSettings);
        }

        private void TrackAuxiliarySignals(double now, Hittable hittable)
        {
            // The same timestamp means this frame was already processed by the registry tick or by
            // EvaluateAll, and processing it again would add nothing.
            if (lastAuxTickTime == now)
            {
                return;
            }

            lastAuxTickTime = now;

            // Stamped on every frame of Coffee use, so lastCoffeeUseTimestamp ends up as the final
            // frame the cup was in use.
            if (Player.NetworkedEquippedItem == ItemType.Coffee
                && Player.NetworkedCurrentItemUse != ItemUseType.NotBeingUsed)
            {
                lastCoffeeUseTimestamp = now;
            }

            MatchState matchState = CourseManager.MatchState;

            if (matchState != lastSeenMatchState)
            {
                // Both entering TeeOff and going from TeeOff straight to Finished stamp the
                // tee-off time. A boost that plays shortly after either transition is then checked
                // against TeeOffWindowSeconds.
                if (matchState == MatchState.TeeOff
                    || (lastSeenMatchState == MatchState.TeeOff && matchState == MatchState.Finished))
                {
                    teeOffStartTimestamp = now;
                }

                lastSeenMatchState = matchState;
            }

            // Fallback for the burn-recovery window: stamp the local clock on
            // the frame `Hittable.IsBurning` turns off.
            bool burnNow = hittable.IsBurning;

            // Falling edge only: the stamp is set on the first frame burning is seen as off, and
            // holding steady at false leaves it alone.
            if (wasBurning && !burnNow)
            {
                fallbackLastStoppedBurningTimestamp = now;
            }

            wasBurning = burnNow;

            // The refresh bump only makes sense while the player is frozen;
            // once they are `NotFrozen`, drop it so a later freeze doesn't
            // read a stale bump.
            if (hittable.FrozenState == FrozenState.NotFrozen)
            {
                clientFreezeRefreshTimestamp = double.MinValue;
            }
        }

        // ---- Multiplier helpers -------------------------------------------

        private float ComputeSmallTeamMultiplier()
        {
            // Returns 1 when the player has no team or the smaller-team rule is off.
            Team team = Player.GetEffectiveTeam();

            if (team == Team.Undecided || !MatchSetupRules.GetValueAsBool(MatchSetupRules.Rule.TeamModeSmallerTeamSpeedBoost))
            {
                return 1.0f;
            }

            int teamCount = CourseManager.GetPlayerCountOnTeam(team, false);
            int opposingCount = CourseManager.GetPlayerCountOnTeam(team.GetOpposingTeam(), false);

            // For example, a team of 2 facing 3 gets TeamModeSmallerTeamSpeedBoostFactor, while 3
            // against 3 or 3 against 2 gets 1.
            return teamCount < opposingCount
                ? GameManager.PlayerMovementSettings.TeamModeSmallerTeamSpeedBoostFactor
                : 1.0f;
        }

        // ---- Per-timer samplers -------------------------------------------

        private TimerSnapshot EvaluateSpeedBoost(bool isLocal, double now, PlayerMovement movement, PlayerMovementSettings moveSettings, ItemSettings itemSettings)
        {
            bool statusActive = movement.StatusEffects.HasEffect(StatusEffect.SpeedBoost);

            if (isLocal)
            {
                // The local player's boost is read directly; the remote
                // estimator is not used and is kept reset.
                remoteSpeedBoost.Reset();

                if (!statusActive)
                {
                    return TimerSnapshot.Inactive;
                }

                // Remaining time comes straight from the game, and the bar's maximum is the cap
                // MaxSpeedBoostDuration.
                return TimerSnapshot.Create(movement.SpeedBoostRemainingTime, moveSettings.MaxSpeedBoostDuration, false);
            }

            // Uses the same Coffee-in-use test as TrackAuxiliarySignals, but it is passed live to
            // the estimator rather than as a timestamp.
            bool coffeeActive = Player.NetworkedEquippedItem == ItemType.Coffee
                                && Player.NetworkedCurrentItemUse != ItemUseType.NotBeingUsed;

            return remoteSpeedBoost.Update(
                now,
                statusActive,
                coffeeActive,
                itemSettings.CoffeeEffectDuration,
                moveSettings.MaxSpeedBoostDuration);
        }

        // Max duration captured at the start of the local player's current
        // knockout; reset to 0 when the knockout ends.
        private float localKnockoutMaxDuration;

        private TimerSnapshot EvaluateKnockedOut(bool isLocal, double now, PlayerMovement movement, Hittable hittable, PlayerMovementSettings moveSettings, ItemSettings itemSettings)
        {
            // The local player's own knockout is read directly; remote
            // knockouts go through the estimator.
            bool isKnockedOut = movement.IsKnockedOut;

            // The Jumbo Burger giant form has its own knockout duration.
            float defaultWindow = Player.IsInJumboBurgerGiantForm
                ? itemSettings.JumboBurgerGiantKnockoutDuration
                : moveSettings.KnockoutDuration;

            if (isLocal)
            {
                remoteKnockout.Reset();

                if (!isKnockedOut)
                {
                    localKnockoutMaxDuration = 0.0f;
                    return TimerSnapshot.Inactive;
                }

                // The maximum is latched on the first knocked-out frame, so the bar's scale stays
                // fixed even if giant form ends partway through and defaultWindow changes.
                if (localKnockoutMaxDuration <= 0.0f)
                {
                    localKnockoutMaxDuration = defaultWindow;
                }

                return TimerSnapshot.Create(
                    GameReflection.GetTimeUntilKnockoutRecovery(movement),
                    localKnockoutMaxDuration,
                    false);
            }

            // Keeps the latch clear while this player is treated as remote, so a later local
            // knockout latches a fresh maximum.
            localKnockoutMaxDuration = 0.0f;

            // Star count and the charged-swing flag are only read while knocked out; otherwise the
            // estimator receives 0 and false.
            int starCount = isKnockedOut
                ? GameReflection.GetKnockedOutColoredStarCount(movement)
                : 0;
            bool hitByChargedSwing = isKnockedOut && hittable.CurrentlySwungSwingType == SwingType.Charged;

            return remoteKnockout.Update(isKnockedOut, now, defaultWindow, starCount, hitByChargedSwing);
        }

        /// <summary>
        /// Frozen and Chilled share a `FrozenStateChangeTimestamp` but differ in
        /// which `FrozenState` they sit in, so each gets its own result slot with
        /// a "matches the current state?" check before producing a snapshot.
        /// </summary>
        private void EvaluateFrozenAndChilled(double now, Hittable hittable, ItemSettings itemSettings, TimerSnapshot[] results)
        {
            FrozenState state = hittable.FrozenState;

            if (state == FrozenState.NotFrozen)
            {
                return;
            }

            // The game's last-affected timestamp is only read on the server; on clients the value
            // stays at double.MinValue, so Max picks the patch-recorded bump.
            double serverLastAffected = hittable.isServer
                ? GameReflection.GetLastAffectedByFreezeTimestamp(hittable)
                : double.MinValue;

            // Use whichever is newer: the server's timestamp (when available)
            // or the locally recorded refresh bump.
            double lastAffectedForUse = System.Math.Max(serverLastAffected, clientFreezeRefreshTimestamp);

            bool localPlayerIsClient = !hittable.isServer;

            // One snapshot is computed and placed in slot 2 when Frozen or slot 3 when Chilled.
            // Any other non-NotFrozen state leaves both slots inactive.
            TimerSnapshot snapshot = FrozenTimerMath.Evaluate(
                true,
                hittable.FrozenStateChangeTimestamp,
                lastAffectedForUse,
                now,
                itemSettings.FreezeBombFreezeDuration,
                localPlayerIsClient);

            if (state == FrozenState.Frozen)
            {
                results[(int)EffectStateId.Frozen] = snapshot;
            }
            else if (state == FrozenState.Chilled)
            {
                results[(int)EffectStateId.Chilled] = snapshot;
            }
        }

        private static TimerSnapshot EvaluateBurning(Hittable hittable, ItemSettings itemSettings)
        {
            if (!hittable.IsBurning)
            {
                return TimerSnapshot.Inactive;
            }

            float maxDuration = itemSettings.FireballBurnDuration;
            // The game exposes only a normalized remainder, so it is scaled by the burn duration.
            // For example, 0.25 of a 4 s burn gives 1 s left on a 4 s bar.
            return TimerSnapshot.Create(hittable.NormalizedFireballBurnRemainingTime * maxDuration, maxDuration, false);
        }

        private TimerSnapshot EvaluateJumboBurger(ItemSettings itemSettings)
        {
            if (!Player.IsInJumboBurgerGiantForm)
            {
                return TimerSnapshot.Inactive;
            }

            return TimerSnapshot.Create(GameReflection.GetJumboBurgerRemainingTime(Player), itemSettings.JumboBurgerGiantFormDuration, false);
        }

        private TimerSnapshot EvaluateElectromagnetShield(bool isLocal, double now, ItemSettings itemSettings)
        {
            bool isActive = Player.IsElectromagnetShieldActive;
            ItemUseId currentUseId = Player.ElectromagnetShieldItemUseId;

            // An active frame whose ItemUseId differs from the last one seen
            // marks the onset of a fresh activation.
            bool onsetEdgeByIdentity = isActive && !currentUseId.Equals(lastElectromagnetUseId);
            // Storing Invalid while the shield is off means a later activation counts as an onset
            // even if it reports the same ItemUseId as before.
            lastElectromagnetUseId = isActive ? currentUseId : ItemUseId.Invalid;

            // For the local player, also pass the local activation timestamp.
            double activationTimestamp = (isLocal && isActive)
                ? GameReflection.GetLocalElectromagnetActivationTimestamp(Player)
                : double.MinValue;

            return electromagnetTimer.Update(isActive, isLocal, activationTimestamp, onsetEdgeByIdentity, now, itemSettings.ElectromagnetShieldDuration);
        }

        private void EvaluateKnockoutImmunity(double now, PlayerMovement movement, PlayerMovementSettings moveSettings, TimerSnapshot[] results)
        {
            // `PlayerMovement.KnockoutImmunityStatus` tells whether this
            // player has immunity and which colour it shows.
            PlayerMovement.KnockOutImmunity status = movement.KnockoutImmunityStatus;

            if (!status.hasImmunity)
            {
                // Clearing the immunity timer when immunity ends makes the next window start from
                // a fresh state, and all three immunity slots stay inactive.
                immunityTimer.Reset();
                return;
            }

            EffectStateId slot;
            float maxDuration;

            // The immunity colour selects both the output slot and the bar's maximum. Red uses the
            // long post-knockout duration, Star uses the match rule for the star period, and any
            // other colour uses the regular knockout-duration rule.
            switch (status.color)
            {
                case KnockOutVfxColor.Red:
                    slot = EffectStateId.KnockoutImmunityRepeat;
                    maxDuration = moveSettings.PostKnockoutImmunityLongDuration;
                    break;
                case KnockOutVfxColor.Star:
                    slot = EffectStateId.KnockoutImmunityStart;
                    maxDuration = MatchSetupRules.GetValue(MatchSetupRules.Rule.KnockOutStarPeriodLength);
                    break;
                default:
                    slot = EffectStateId.KnockoutImmunityRecovery;
                    maxDuration = MatchSetupRules.GetValue(MatchSetupRules.Rule.RegularKnockOutDuration);
                    break;
            }

            // Passed to the immunity timer as recovering while the knockout is still finishing.
            bool isRecovering = movement.KnockoutState == KnockoutState.Finishing;

            results[(int)slot] = immunityTimer.Update(true, slot, isRecovering, maxDuration, now);
        }

        private TimerSnapshot EvaluateBurnProtection(double now, PlayerMovement movement, Hittable hittable, PlayerGolfer golfer, ItemSettings itemSettings)
        {
            double lastStoppedBurning = GameReflection.GetLastStoppedBurningTimestamp(Player);

            // When no burn-stop time is available from the game, fall back to
            // the locally recorded burn-stop edge.
            if (lastStoppedBurning <= double.MinValue * 0.5)
            {
                lastStoppedBurning = fallbackLastStoppedBurningTimestamp;
            }

            return BurnProtectionMath.Evaluate(
                hittable.IsBurning,
                movement.IsRespawningOrDrowning,
                golfer.MatchResolution == PlayerMatchResolution.OutOfPlay,
                Player.ActiveGolfCartSeat.isDestroyed,
                lastStoppedBurning,
                now,
                itemSettings.FireballBurnRecoveryProtectionDuration);
        }
    }
}
