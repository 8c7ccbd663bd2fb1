/*
 * Resolves private fields and one method of game classes by name, once, and exposes them through
 * static getters and setters that tolerate nulls. A field is bound to a Harmony FieldRef delegate
 * only when a field with that exact name and type exists; otherwise its handle stays null. Each
 * accessor checks its argument and its handle first. If either is missing, it returns a neutral
 * default (0, null, false or double.MinValue) instead of throwing. ValidateAndLogWarnings writes
 * one warning per unresolved handle, and it can be called at any time because C# runs the static
 * constructor before the first member access.
 */
#nullable disable

using System;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using Mirror;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace EffectTimer.Game;

public static class GameReflection
{
    /// <summary>
    /// FieldRef delegates return a ref to the field, so one handle serves both reads and writes,
    /// such as the assignments in ClearJumboBurgerTimerUi and SetSpeedBoostIsVisible.
    /// </summary>
    private static readonly AccessTools.FieldRef<PlayerMovement, float> TimeUntilKnockoutRecoveryRef;
    private static readonly AccessTools.FieldRef<PlayerMovement, Coroutine> KnockoutImmunityRoutineRef;
    /// <summary>
    /// Plain FieldInfo read with GetValue as a boxed object, so its value can be handed to
    /// KnockedOutVfxColoredStarCountField without naming its type.
    /// </summary>
    private static readonly FieldInfo KnockedOutVfxDataField;
    private static readonly FieldInfo KnockedOutVfxColoredStarCountField;
    private static readonly AccessTools.FieldRef<PlayerInfo, float> JumboBurgerRemainingTimeRef;
    private static readonly AccessTools.FieldRef<PlayerInfo, double> LocalElectromagnetActivationTimestampRef;
    private static readonly AccessTools.FieldRef<PlayerInfo, double> LastStoppedBurningTimestampRef;
    private static readonly AccessTools.FieldRef<PlayerInfo, TimerBarUi> JumboBurgerTimerUiRef;
    /// <summary>
    /// Kept only when the method takes no parameters, so InvokeUpdateJumboBurgerTimerUiEnabled can
    /// pass a null argument array.
    /// </summary>
    private static readonly MethodInfo UpdateJumboBurgerTimerUiEnabledMethod;
    private static readonly AccessTools.FieldRef<Hittable, double> LastAffectedByFreezeTimestampRef;
    private static readonly AccessTools.FieldRef<SpeedBoostWheelUi, Image> SpeedBoostBackgroundRef;
    private static readonly AccessTools.FieldRef<SpeedBoostWheelUi, Image> SpeedBoostStaminaWheelRef;
    private static readonly AccessTools.FieldRef<SpeedBoostWheelUi, UiVisibilityController> SpeedBoostVisibilityControllerRef;
    private static readonly AccessTools.FieldRef<SpeedBoostWheelUi, bool> SpeedBoostIsVisibleRef;
    private static readonly AccessTools.FieldRef<SpeedBoostWheelUi, Coroutine> SpeedBoostVisibilityCoroutineRef;
    private static readonly AccessTools.FieldRef<TimerBarUiManager, TimerBarUi> TimerBarManagerPrefabRef;
    private static readonly AccessTools.FieldRef<TimerBarUi, CanvasGroup> TimerBarCanvasGroupRef;
    private static readonly AccessTools.FieldRef<TimerBarUi, Image> TimerBarFrontFillMaskRef;
    private static readonly AccessTools.FieldRef<TimerBarUi, Image> TimerBarBackFillMaskRef;
    private static readonly AccessTools.FieldRef<TimerBarUi, Image> TimerBarFrontFillOuterRef;
    private static readonly AccessTools.FieldRef<TimerBarUi, Image> TimerBarFrontFillInnerRef;
    private static readonly AccessTools.FieldRef<TimerBarUi, Shake> TimerBarHitFlashShakerRef;
    private static readonly AccessTools.FieldRef<NameTagManager, NameTagUi> NameTagManagerPrefabRef;
    private static readonly AccessTools.FieldRef<NameTagUi, TextMeshProUGUI> NameTagUiTagRef;
    private static readonly AccessTools.FieldRef<UiVisibilityController, bool> UiVisibilityIsHiddenRef;

    /// <summary>
    /// Each lookup is independent, so a renamed or retyped member nulls only its own handle and
    /// leaves the rest working.
    /// </summary>
    static GameReflection()
    {
        TimeUntilKnockoutRecoveryRef = TryCreateFieldRef<PlayerMovement, float>("timeUntilKnockoutRecovery");
        KnockoutImmunityRoutineRef = TryCreateFieldRef<PlayerMovement, Coroutine>("knockoutImmunityRoutine");
        // Resolved without a type check; AccessTools.Field gives null when no such field exists.
        KnockedOutVfxDataField = AccessTools.Field(typeof(PlayerMovement), "knockedOutVfxData");

        JumboBurgerRemainingTimeRef = TryCreateFieldRef<PlayerInfo, float>("jumboBurgerGiantFormRemainingTime");
        LocalElectromagnetActivationTimestampRef = TryCreateFieldRef<PlayerInfo, double>("localPlayerElectromagnetShieldActivationTimestamp");
        LastStoppedBurningTimestampRef = TryCreateFieldRef<PlayerInfo, double>("lastStoppedBurningTimestamp");
        JumboBurgerTimerUiRef = TryCreateFieldRef<PlayerInfo, TimerBarUi>("jumboBurgerGiantFormTimerUi");
        // A missing method comes back from AccessTools.Method as null, and
        // ValidateParameterlessMethod passes that null through.
        UpdateJumboBurgerTimerUiEnabledMethod = ValidateParameterlessMethod(
            AccessTools.Method(typeof(PlayerInfo), "UpdateJumboBurgerGiantFormTimerUiEnabled"));

        LastAffectedByFreezeTimestampRef = TryCreateFieldRef<Hittable, double>("lastAffectedByFreezeTimestamp");

        SpeedBoostBackgroundRef = TryCreateFieldRef<SpeedBoostWheelUi, Image>("background");
        SpeedBoostStaminaWheelRef = TryCreateFieldRef<SpeedBoostWheelUi, Image>("staminaWheel");
        SpeedBoostVisibilityControllerRef = TryCreateFieldRef<SpeedBoostWheelUi, UiVisibilityController>("visibilityController");
        SpeedBoostIsVisibleRef = TryCreateFieldRef<SpeedBoostWheelUi, bool>("isVisible");
        SpeedBoostVisibilityCoroutineRef = TryCreateFieldRef<SpeedBoostWheelUi, Coroutine>("visibilityCoroutine");

        TimerBarManagerPrefabRef = TryCreateFieldRef<TimerBarUiManager, TimerBarUi>("timerPrefab");
        TimerBarCanvasGroupRef = TryCreateFieldRef<TimerBarUi, CanvasGroup>("canvasGroup");
        TimerBarFrontFillMaskRef = TryCreateFieldRef<TimerBarUi, Image>("frontFillMask");
        TimerBarBackFillMaskRef = TryCreateFieldRef<TimerBarUi, Image>("backFillMask");
        TimerBarFrontFillOuterRef = TryCreateFieldRef<TimerBarUi, Image>("frontFillOuter");
        TimerBarFrontFillInnerRef = TryCreateFieldRef<TimerBarUi, Image>("frontFillInner");
        TimerBarHitFlashShakerRef = TryCreateFieldRef<TimerBarUi, Shake>("hitFlashShaker");

        NameTagManagerPrefabRef = TryCreateFieldRef<NameTagManager, NameTagUi>("nameTagPrefab");
        NameTagUiTagRef = TryCreateFieldRef<NameTagUi, TextMeshProUGUI>("tag");

        UiVisibilityIsHiddenRef = TryCreateFieldRef<UiVisibilityController, bool>("isHidden");

        // Nested types need only visibility flags, not Instance or Static; searching Public and
        // NonPublic finds the type however it is declared.
        Type vfxDataType = typeof(PlayerMovement).GetNestedType("KnockedOutVfxData", BindingFlags.NonPublic | BindingFlags.Public);
        if (vfxDataType != null)
        {
            FieldInfo coloredStarField = AccessTools.Field(vfxDataType, "coloredStarCount");
            // The int check is what makes the unboxing cast in GetKnockedOutColoredStarCount
            // valid; a field of any other type leaves this handle null.
            if (coloredStarField != null && coloredStarField.FieldType == typeof(int))
            {
                KnockedOutVfxColoredStarCountField = coloredStarField;
            }
        }
    }

    /// <summary>
    /// Returns null instead of throwing when the field is missing, its type differs from TField, or
    /// delegate creation throws; for example, asking for a float field declared as double yields
    /// null.
    /// </summary>
    private static AccessTools.FieldRef<TOwner, TField> TryCreateFieldRef<TOwner, TField>(string fieldName)
    {
        try
        {
            FieldInfo field = AccessTools.Field(typeof(TOwner), fieldName);
            // The match must be exact, so a field declared as a base or derived type of TField is
            // rejected as well.
            if (field == null || field.FieldType != typeof(TField))
            {
                return null;
            }

            return AccessTools.FieldRefAccess<TOwner, TField>(field);
        }
        catch
        {
            return null;
        }
    }

    private static MethodInfo ValidateParameterlessMethod(MethodInfo method)
    {
        if (method == null || method.GetParameters().Length != 0)
        {
            return null;
        }

        return method;
    }

    /// <summary>
    /// A null logger skips all checks. Names are written as Type.field, with + marking the nested
    /// type, so each warning points at the member to look for.
    /// </summary>
    public static void ValidateAndLogWarnings(ManualLogSource logger)
    {
        if (logger == null)
        {
            return;
        }

        WarnIfNull(logger, TimeUntilKnockoutRecoveryRef, "PlayerMovement.timeUntilKnockoutRecovery");
        WarnIfNull(logger, KnockoutImmunityRoutineRef, "PlayerMovement.knockoutImmunityRoutine");
        WarnIfNull(logger, KnockedOutVfxDataField, "PlayerMovement.knockedOutVfxData");
        WarnIfNull(logger, KnockedOutVfxColoredStarCountField, "PlayerMovement+KnockedOutVfxData.coloredStarCount");

        WarnIfNull(logger, JumboBurgerRemainingTimeRef, "PlayerInfo.jumboBurgerGiantFormRemainingTime");
        WarnIfNull(logger, LocalElectromagnetActivationTimestampRef, "PlayerInfo.localPlayerElectromagnetShieldActivationTimestamp");
        WarnIfNull(logger, LastStoppedBurningTimestampRef, "PlayerInfo.lastStoppedBurningTimestamp");
        WarnIfNull(logger, JumboBurgerTimerUiRef, "PlayerInfo.jumboBurgerGiantFormTimerUi");
        WarnIfNull(logger, UpdateJumboBurgerTimerUiEnabledMethod, "PlayerInfo.UpdateJumboBurgerGiantFormTimerUiEnabled");

        WarnIfNull(logger, LastAffectedByFreezeTimestampRef, "Hittable.lastAffectedByFreezeTimestamp");

        WarnIfNull(logger, SpeedBoostBackgroundRef, "SpeedBoostWheelUi.background");
        WarnIfNull(logger, SpeedBoostStaminaWheelRef, "SpeedBoostWheelUi.staminaWheel");
        WarnIfNull(logger, SpeedBoostVisibilityControllerRef, "SpeedBoostWheelUi.visibilityController");
        WarnIfNull(logger, SpeedBoostIsVisibleRef, "SpeedBoostWheelUi.isVisible");
        WarnIfNull(logger, SpeedBoostVisibilityCoroutineRef, "SpeedBoostWheelUi.visibilityCoroutine");

        WarnIfNull(logger, TimerBarManagerPrefabRef, "TimerBarUiManager.timerPrefab");
        WarnIfNull(logger, TimerBarCanvasGroupRef, "TimerBarUi.canvasGroup");
        WarnIfNull(logger, TimerBarFrontFillMaskRef, "TimerBarUi.frontFillMask");
        WarnIfNull(logger, TimerBarBackFillMaskRef, "TimerBarUi.backFillMask");
        WarnIfNull(logger, TimerBarFrontFillOuterRef, "TimerBarUi.frontFillOuter");
        WarnIfNull(logger, TimerBarFrontFillInnerRef, "TimerBarUi.frontFillInner");
        WarnIfNull(logger, TimerBarHitFlashShakerRef, "TimerBarUi.hitFlashShaker");

        WarnIfNull(logger, NameTagManagerPrefabRef, "NameTagManager.nameTagPrefab");
        WarnIfNull(logger, NameTagUiTagRef, "NameTagUi.tag");

        WarnIfNull(logger, UiVisibilityIsHiddenRef, "UiVisibilityController.isHidden");
    }

    /// <summary>
    /// Takes object so FieldRef delegates and reflection Info handles share one helper.
    /// </summary>
    private static void WarnIfNull(ManualLogSource logger, object handle, string name)
    {
        if (handle == null)
        {
            logger.LogWarning($"Reflection handle missing or mismatched for '{name}'. Related feature may degrade gracefully.");
        }
    }

    /// <summary>
    /// Gives 0 when unavailable, which reads the same as a recovery time that has already run out.
    /// </summary>
    public static float GetTimeUntilKnockoutRecovery(PlayerMovement movement)
    {
        if (movement == null || TimeUntilKnockoutRecoveryRef == null)
        {
            return 0f;
        }

        return TimeUntilKnockoutRecoveryRef(movement);
    }

    public static Coroutine GetKnockoutImmunityRoutine(PlayerMovement movement)
    {
        if (movement == null || KnockoutImmunityRoutineRef == null)
        {
            return null;
        }

        return KnockoutImmunityRoutineRef(movement);
    }

    /// <summary>
    /// Two hops: first the knockedOutVfxData value from the movement component, then its
    /// coloredStarCount. A null at either step, or an unresolved handle, gives 0.
    /// </summary>
    public static int GetKnockedOutColoredStarCount(PlayerMovement movement)
    {
        if (movement == null || KnockedOutVfxDataField == null || KnockedOutVfxColoredStarCountField == null)
        {
            return 0;
        }

        object vfxData = KnockedOutVfxDataField.GetValue(movement);
        if (vfxData == null)
        {
            return 0;
        }

        return (int)KnockedOutVfxColoredStarCountField.GetValue(vfxData);
    }

    public static float GetJumboBurgerRemainingTime(PlayerInfo player)
    {
        if (player == null || JumboBurgerRemainingTimeRef == null)
        {
            return 0f;
        }

        return JumboBurgerRemainingTimeRef(player);
    }

    /// <summary>
    /// The timestamp getters fall back to double.MinValue, so a missing value sits below any finite
    /// timestamp instead of at 0.
    /// </summary>
    public static double GetLocalElectromagnetActivationTimestamp(PlayerInfo player)
    {
        if (player == null || LocalElectromagnetActivationTimestampRef == null)
        {
            return double.MinValue;
        }

        return LocalElectromagnetActivationTimestampRef(player);
    }

    public static double GetLastStoppedBurningTimestamp(PlayerInfo player)
    {
        if (player == null || LastStoppedBurningTimestampRef == null)
        {
            return double.MinValue;
        }

        return LastStoppedBurningTimestampRef(player);
    }

    public static double GetLastAffectedByFreezeTimestamp(Hittable hittable)
    {
        if (hittable == null || LastAffectedByFreezeTimestampRef == null)
        {
            return double.MinValue;
        }

        return LastAffectedByFreezeTimestampRef(hittable);
    }

    public static TimerBarUi GetJumboBurgerTimerUi(PlayerInfo player)
    {
        if (player == null || JumboBurgerTimerUiRef == null)
        {
            return null;
        }

        return JumboBurgerTimerUiRef(player);
    }

    /// <summary>
    /// Writes null into the player's stored timer bar reference through the ref delegate; the
    /// TimerBarUi object itself is not touched here.
    /// </summary>
    public static void ClearJumboBurgerTimerUi(PlayerInfo player)
    {
        if (player == null || JumboBurgerTimerUiRef == null)
        {
            return;
        }

        JumboBurgerTimerUiRef(player) = null;
    }

    /// <summary>
    /// Runs the game's own method by reflection; any exception it throws arrives wrapped in a
    /// TargetInvocationException, as with every MethodInfo.Invoke.
    /// </summary>
    public static void InvokeUpdateJumboBurgerTimerUiEnabled(PlayerInfo player)
    {
        if (player == null || UpdateJumboBurgerTimerUiEnabledMethod == null)
        {
            return;
        }

        UpdateJumboBurgerTimerUiEnabledMethod.Invoke(player, null);
    }

    public static Image GetSpeedBoostBackground(SpeedBoostWheelUi ui)
    {
        if (ui == null || SpeedBoostBackgroundRef == null)
        {
            return null;
        }

        return SpeedBoostBackgroundRef(ui);
    }

    public static Image GetSpeedBoostStaminaWheel(SpeedBoostWheelUi ui)
    {
        if (ui == null || SpeedBoostStaminaWheelRef == null)
        {
            return null;
        }

        return SpeedBoostStaminaWheelRef(ui);
    }

    public static UiVisibilityController GetSpeedBoostVisibilityController(SpeedBoostWheelUi ui)
    {
        if (ui == null || SpeedBoostVisibilityControllerRef == null)
        {
            return null;
        }

        return SpeedBoostVisibilityControllerRef(ui);
    }

    /// <summary>
    /// Short-circuit order means the delegate is called only after ui and the handle are known to
    /// be non-null; if either is null the result is false.
    /// </summary>
    public static bool GetSpeedBoostIsVisible(SpeedBoostWheelUi ui)
    {
        return ui != null && SpeedBoostIsVisibleRef != null && SpeedBoostIsVisibleRef(ui);
    }

    public static void SetSpeedBoostIsVisible(SpeedBoostWheelUi ui, bool visible)
    {
        if (ui == null || SpeedBoostIsVisibleRef == null)
        {
            return;
        }

        SpeedBoostIsVisibleRef(ui) = visible;
    }

    /// <summary>
    /// Stops the stored coroutine on the component that owns it and then clears the field, so a
    /// second call finds null and does nothing.
    /// </summary>
    public static void StopSpeedBoostVisibilityCoroutine(SpeedBoostWheelUi ui)
    {
        if (ui == null || SpeedBoostVisibilityCoroutineRef == null)
        {
            return;
        }

        Coroutine routine = SpeedBoostVisibilityCoroutineRef(ui);
        if (routine != null)
        {
            ui.StopCoroutine(routine);
            SpeedBoostVisibilityCoroutineRef(ui) = null;
        }
    }

    /// <summary>
    /// Returns the prefab reference held by the manager, not a new instance.
    /// </summary>
    public static TimerBarUi GetTimerBarPrefab(TimerBarUiManager manager)
    {
        if (manager == null || TimerBarManagerPrefabRef == null)
        {
            return null;
        }

        return TimerBarManagerPrefabRef(manager);
    }

    /// <summary>
    /// The timer bar and name tag getters below follow the same pattern: a null argument or an
    /// unresolved handle gives null.
    /// </summary>
    public static CanvasGroup GetTimerBarCanvasGroup(TimerBarUi ui)
    {
        if (ui == null || TimerBarCanvasGroupRef == null)
        {
            return null;
        }

        return TimerBarCanvasGroupRef(ui);
    }

    public static Image GetTimerBarFrontFillMask(TimerBarUi ui)
    {
        if (ui == null || TimerBarFrontFillMaskRef == null)
        {
            return null;
        }

        return TimerBarFrontFillMaskRef(ui);
    }

    public static Image GetTimerBarBackFillMask(TimerBarUi ui)
    {
        if (ui == null || TimerBarBackFillMaskRef == null)
        {
            return null;
        }

        return TimerBarBackFillMaskRef(ui);
    }

    public static Image GetTimerBarFrontFillOuter(TimerBarUi ui)
    {
        if (ui == null || TimerBarFrontFillOuterRef == null)
        {
            return null;
        }

        return TimerBarFrontFillOuterRef(ui);
    }

    public static Image GetTimerBarFrontFillInner(TimerBarUi ui)
    {
        if (ui == null || TimerBarFrontFillInnerRef == null)
        {
            return null;
        }

        return TimerBarFrontFillInnerRef(ui);
    }

    public static Shake GetTimerBarHitFlashShaker(TimerBarUi ui)
    {
        if (ui == null || TimerBarHitFlashShakerRef == null)
        {
            return null;
        }

        return TimerBarHitFlashShakerRef(ui);
    }

    public static NameTagUi GetNameTagPrefab(NameTagManager manager)
    {
        if (manager == null || NameTagManagerPrefabRef == null)
        {
            return null;
        }

        return NameTagManagerPrefabRef(manager);
    }

    public static TextMeshProUGUI GetNameTagText(NameTagUi ui)
    {
        if (ui == null || NameTagUiTagRef == null)
        {
            return null;
        }

        return NameTagUiTagRef(ui);
    }

    /// <summary>
    /// False when the controller or handle is missing, so an unknown state counts as not hidden.
    /// </summary>
    public static bool IsUiVisibilityControllerHidden(UiVisibilityController controller)
    {
        return controller != null && UiVisibilityIsHiddenRef != null && UiVisibilityIsHiddenRef(controller);
    }
}
