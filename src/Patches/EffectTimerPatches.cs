/*
 * Installs Harmony prefixes and postfixes on game methods and bridges them to EffectTimerRuntime
 * and Plugin.TrackerRegistry. Awake postfixes pass newly created UI managers to the runtime. Two
 * prefixes skip the game's own speed-boost wheel and giant-form bar updates whenever the runtime
 * reports that its timers own that display. The remaining postfixes forward speed-boost,
 * knockout-immunity and freeze signals into the tracker registry. Every patch goes through
 * TryPatch, so a target that is missing or fails to patch is logged and the other patches still
 * apply. The handlers use null-conditional access, so patches that fire before the runtime or
 * registry exist do nothing.
 */
using System;
using BepInEx.Logging;
using EffectTimer.Game;
using EffectTimer.UI;
using HarmonyLib;
using Mirror;
using UnityEngine;

namespace EffectTimer.Patches
{
    internal static class EffectTimerPatches
    {
        public static void ApplyAll(Harmony harmony, ManualLogSource logger)
        {
            // With no Harmony instance, nothing is patched and nothing is logged.
            if (harmony == null)
            {
                return;
            }

            TryPatch(harmony, logger,
                AccessTools.Method(typeof(SpeedBoostWheelUi), "Awake"),
                postfixName: nameof(SpeedBoostWheelUi_Awake_Postfix),
                description: "SpeedBoostWheelUi.Awake");

            TryPatch(harmony, logger,
                AccessTools.Method(typeof(TimerBarUiManager), "Awake"),
                postfixName: nameof(TimerBarUiManager_Awake_Postfix),
                description: "TimerBarUiManager.Awake");

            TryPatch(harmony, logger,
                AccessTools.Method(typeof(NameTagManager), "Awake"),
                postfixName: nameof(NameTagManager_Awake_Postfix),
                description: "NameTagManager.Awake");

            // Replaces vanilla's per-frame visibility maintenance of the
            // speed-boost wheel while our timer owns it.
            TryPatch(harmony, logger,
                AccessTools.Method(typeof(SpeedBoostWheelUi), "OnPostPostLateBUpdate"),
                prefixName: nameof(SpeedBoostWheelUi_OnPostPostLateBUpdate_Prefix),
                description: "SpeedBoostWheelUi.OnPostPostLateBUpdate");

            TryPatch(harmony, logger,
                AccessTools.Method(typeof(PlayerInfo), "UpdateJumboBurgerGiantFormTimerUiEnabled"),
                prefixName: nameof(PlayerInfo_UpdateJumboBurgerGiantFormTimerUiEnabled_Prefix),
                description: "PlayerInfo.UpdateJumboBurgerGiantFormTimerUiEnabled");

            // Speed-boost source detection: each time the boost effects play,
            // the tracker classifies where the boost came from.
            TryPatch(harmony, logger,
                AccessTools.Method(typeof(PlayerMovement), "PlaySpeedBoostEffectsInternal"),
                postfixName: nameof(PlayerMovement_PlaySpeedBoostEffectsInternal_Postfix),
                description: "PlayerMovement.PlaySpeedBoostEffectsInternal");

            // Knockout-immunity refresh detection: the private
            // `knockoutImmunityRoutine` field is read before and after the
            // call, and a refresh is signalled only when it changed to a new
            // routine.
            TryPatch(harmony, logger,
                AccessTools.Method(typeof(PlayerMovement), "StartKnockoutImmunity"),
                prefixName: nameof(PlayerMovement_StartKnockoutImmunity_Prefix),
                postfixName: nameof(PlayerMovement_StartKnockoutImmunity_Postfix),
                description: "PlayerMovement.StartKnockoutImmunity");

            // Freeze freshness bump whenever the frozen state changes to a
            // frozen state.
            TryPatch(harmony, logger,
                AccessTools.Method(typeof(Hittable), "OnFrozenStateChanged"),
                postfixName: nameof(Hittable_OnFrozenStateChanged_Postfix),
                description: "Hittable.OnFrozenStateChanged");

            // Second hook on the freeze delivery path: a Freezer hit on an
            // already frozen victim also bumps the refresh stamp.
            TryPatch(harmony, logger,
                AccessTools.Method(typeof(Hittable), "HitWithItemInternal"),
                postfixName: nameof(Hittable_HitWithItemInternal_Postfix),
                description: "Hittable.HitWithItemInternal");
        }

        /// <summary>
        /// AccessTools.Method returns null for a missing method, which is logged here. Exceptions
        /// from Harmony are caught so one bad target does not stop the patches after it. Handlers
        /// are looked up by name on this class, which is why callers pass nameof.
        /// </summary>
        private static void TryPatch(Harmony harmony, ManualLogSource logger,
                                     System.Reflection.MethodBase target,
                                     string prefixName = null,
                                     string postfixName = null,
                                     string description = null)
        {
            if (target == null)
            {
                logger?.LogError($"Harmony patch target not found: '{description}'. Related feature will degrade gracefully.");
                return;
            }

            try
            {
                HarmonyMethod prefix = prefixName != null ? new HarmonyMethod(typeof(EffectTimerPatches), prefixName) : null;
                HarmonyMethod postfix = postfixName != null ? new HarmonyMethod(typeof(EffectTimerPatches), postfixName) : null;
                harmony.Patch(target, prefix: prefix, postfix: postfix);
            }
            catch (Exception e)
            {
                logger?.LogError($"Failed to apply Harmony patch '{description}': {e.Message}");
            }
        }

        private static void SpeedBoostWheelUi_Awake_Postfix(SpeedBoostWheelUi __instance)
        {
            // Skips Awake calls that run while RadialWheelTemplate.IsCloning is set, so only
            // instances created outside that cloning are passed to the runtime as the template.
            if (!__instance || RadialWheelTemplate.IsCloning)
            {
                return;
            }

            EffectTimerRuntime.Instance?.OnTemplateCaptured(__instance);
        }

        private static void TimerBarUiManager_Awake_Postfix(TimerBarUiManager __instance)
        {
            // Same cloning guard as the wheel, using TimerBarTemplate.IsCloning.
            if (!__instance || TimerBarTemplate.IsCloning)
            {
                return;
            }

            EffectTimerRuntime.Instance?.OnTimerBarManagerCaptured(__instance);
        }

        private static void NameTagManager_Awake_Postfix(NameTagManager __instance)
        {
            if (!__instance)
            {
                return;
            }

            EffectTimerRuntime.Instance?.OnNameTagManagerCaptured(__instance);
        }

        /// <summary>
        /// While one of our timers owns the speed-boost wheel, hides the
        /// vanilla wheel and skips vanilla's per-frame visibility update.
        /// </summary>
        private static bool SpeedBoostWheelUi_OnPostPostLateBUpdate_Prefix(SpeedBoostWheelUi __instance)
        {
            EffectTimerRuntime runtime = EffectTimerRuntime.Instance;

            if (runtime == null || !runtime.ShouldSuppressVanillaSpeedBoost())
            {
                return true;
            }

            // The visibility coroutine is stopped before alpha is zeroed and the visible flag is
            // cleared, so it no longer runs alongside the forced hidden state.
            GameReflection.StopSpeedBoostVisibilityCoroutine(__instance);

            UiVisibilityController visibility = GameReflection.GetSpeedBoostVisibilityController(__instance);

            if (visibility != null)
            {
                visibility.SetDesiredAlpha(0f);
            }

            GameReflection.SetSpeedBoostIsVisible(__instance, false);

            // Returning false skips the vanilla method while suppressing.
            return false;
        }

        /// <summary>
        /// While suppressing, any existing giant-form bar is handed back to TimerBarUiManager and
        /// the player's reference to it is cleared. The vanilla method is then skipped even when no
        /// bar existed.
        /// </summary>
        private static bool PlayerInfo_UpdateJumboBurgerGiantFormTimerUiEnabled_Prefix(PlayerInfo __instance)
        {
            EffectTimerRuntime runtime = EffectTimerRuntime.Instance;

            if (runtime == null || !runtime.ShouldSuppressVanillaJumboBurgerBar(__instance))
            {
                return true;
            }

            TimerBarUi ui = GameReflection.GetJumboBurgerTimerUi(__instance);

            if (ui != null)
            {
                TimerBarUiManager.ReturnTimer(ui);
                // Cleared after the return, so the player does not keep a reference to a bar the
                // manager has taken back.
                GameReflection.ClearJumboBurgerTimerUi(__instance);
            }

            return false;
        }

        private static void PlayerMovement_PlaySpeedBoostEffectsInternal_Postfix(PlayerMovement __instance)
        {
            Plugin.TrackerRegistry?.NotifySpeedBoostEffectsPlayed(__instance);
        }

        /// <summary>
        /// Captures the pre-call value of the private `knockoutImmunityRoutine`
        /// Coroutine field so the postfix below can detect whether the call
        /// actually started a fresh immunity window.
        /// </summary>
        private static void PlayerMovement_StartKnockoutImmunity_Prefix(PlayerMovement __instance, out Coroutine __state)
        {
            // Harmony hands this __state value to the postfix for the same call.
            __state = GameReflection.GetKnockoutImmunityRoutine(__instance);
        }

        private static void PlayerMovement_StartKnockoutImmunity_Postfix(PlayerMovement __instance, Coroutine __state)
        {
            Coroutine afterRoutine = GameReflection.GetKnockoutImmunityRoutine(__instance);

            // A null routine after the call means none is running, and an unchanged reference
            // means the call did not start one; only a new, non-null routine counts as a refresh.
            if (afterRoutine == null || ReferenceEquals(afterRoutine, __state))
            {
                return;
            }

            Plugin.TrackerRegistry?.NotifyKnockoutImmunityRefreshed(__instance);
        }

        private static void Hittable_OnFrozenStateChanged_Postfix(Hittable __instance, FrozenState previousState, FrozenState currentState)
        {
            // A change back to NotFrozen is ignored; any change into a frozen or chilled state
            // sends a refresh.
            if (currentState == FrozenState.NotFrozen)
            {
                return;
            }

            Plugin.TrackerRegistry?.NotifyFrozenRefreshed(__instance);
        }

        private static void Hittable_HitWithItemInternal_Postfix(Hittable __instance, ItemType itemType, PlayerInventory itemUser, bool canHitWithNoUser)
        {
            // A hit without a using inventory is ignored unless the call allows hits with no user.
            if (!canHitWithNoUser && itemUser == null)
            {
                return;
            }

            // Only a Freezer hit on a victim that is still frozen counts as
            // a refresh.
            if (itemType != ItemType.Freezer || __instance == null || __instance.FrozenState == FrozenState.NotFrozen)
            {
                return;
            }

            Plugin.TrackerRegistry?.NotifyFrozenRefreshed(__instance);
        }
    }
}
