/*
 * Stand-ins for the game's player components. They do the game's part plainly: each effect is
 * started by a method the host calls, times itself down in Update, and sets the fields and
 * properties the plug-in reads (by name where they are private). The methods the plug-in patches
 * (PlaySpeedBoostEffectsInternal, StartKnockoutImmunity, OnFrozenStateChanged,
 * HitWithItemInternal, UpdateJumboBurgerGiantFormTimerUiEnabled) are called on the same paths as in
 * the game and are kept from inlining so the patches fire.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Mirror;
using UnityEngine;

public enum FrozenState
{
    NotFrozen,
    Frozen,
    Chilled
}

public enum SwingType
{
    Normal,
    Charged
}

public enum KnockOutVfxColor
{
    Blue,
    Red,
    Star
}

public enum KnockoutState
{
    None,
    KnockedOut,
    Finishing
}

public enum PlayerMatchResolution
{
    None,
    Finished,
    OutOfPlay
}

public enum StatusEffect
{
    SpeedBoost
}

public sealed class StatusEffects
{
    private readonly HashSet<StatusEffect> effects = new HashSet<StatusEffect>();

    public bool HasEffect(StatusEffect effect) => effects.Contains(effect);

    internal void Add(StatusEffect effect) => effects.Add(effect);

    internal void Remove(StatusEffect effect) => effects.Remove(effect);
}

public struct GolfCartSeat
{
    public GameObject cart;
    public bool isDestroyed;

    public bool IsValid() => cart != null;
}

public sealed class Entity : MonoBehaviour
{
    public bool IsDestroyed { get; private set; }
    public bool IsPlayer => PlayerInfo != null;
    public PlayerInfo PlayerInfo => GetComponent<PlayerInfo>();

    private void OnDestroy()
    {
        IsDestroyed = true;
    }
}

public sealed class PlayerInventory : MonoBehaviour
{
}

public sealed class PlayerGolfer : MonoBehaviour
{
    public PlayerMatchResolution MatchResolution { get; set; }
    public bool IsMatchResolved => MatchResolution != PlayerMatchResolution.None;
    public bool IsAimingSwing { get; set; }
}

public sealed class PlayerOcclusion : MonoBehaviour
{
    private bool occluded;
    private double lastVisibleTimestamp;

    public bool IsOccluded() => occluded;

    public float TimeSinceVisible() => occluded ? (float)(Time.timeAsDouble - lastVisibleTimestamp) : 0f;

    public void SetOccluded(bool value)
    {
        if (value && !occluded)
        {
            lastVisibleTimestamp = Time.timeAsDouble;
        }

        occluded = value;
    }
}

public sealed class PlayerSpectator : MonoBehaviour
{
    public static event Action<bool> LocalPlayerSetSpectatingTarget;
    public static event Action LocalPlayerStoppedSpectating;
    public static event Action LocalPlayerIsSpectatingChanged;

    public static PlayerInfo LocalPlayerSpectatingTarget { get; private set; }

    /// <summary>
    /// The event's flag tells whether the new target has a speed boost.
    /// </summary>
    public static void SetLocalPlayerSpectatingTarget(PlayerInfo target)
    {
        bool wasSpectating = LocalPlayerSpectatingTarget;
        LocalPlayerSpectatingTarget = target;
        if (!wasSpectating)
        {
            LocalPlayerIsSpectatingChanged?.Invoke();
        }

        LocalPlayerSetSpectatingTarget?.Invoke(target.Movement.StatusEffects.HasEffect(StatusEffect.SpeedBoost));
    }

    public static void StopLocalPlayerSpectating()
    {
        if (!LocalPlayerSpectatingTarget)
        {
            return;
        }

        LocalPlayerSpectatingTarget = null;
        LocalPlayerStoppedSpectating?.Invoke();
        LocalPlayerIsSpectatingChanged?.Invoke();
    }
}

public sealed class PlayerInfo : NetworkBehaviour
{
    private float jumboBurgerGiantFormRemainingTime;
    private double localPlayerElectromagnetShieldActivationTimestamp = double.MinValue;
    private double lastStoppedBurningTimestamp = double.MinValue;
    private TimerBarUi jumboBurgerGiantFormTimerUi;
    private float electromagnetShieldRemainingTime;
    private Team team;

    public Entity AsEntity => GetComponent<Entity>();
    public Hittable AsHittable => GetComponent<Hittable>();
    public PlayerGolfer AsGolfer => GetComponent<PlayerGolfer>();
    public PlayerMovement Movement => GetComponent<PlayerMovement>();
    public PlayerInventory Inventory => GetComponent<PlayerInventory>();
    public PlayerOcclusion Occlusion => GetComponent<PlayerOcclusion>();

    public Transform HeadBone { get; set; }
    public GolfCartSeat ActiveGolfCartSeat { get; set; }
    public ItemType NetworkedEquippedItem { get; set; }
    public ItemUseType NetworkedCurrentItemUse { get; set; }
    public bool NetworkedIsAimingSwing { get; set; }
    public bool IsSmokeBombInvisible { get; set; }

    public bool IsInJumboBurgerGiantForm { get; private set; }
    public bool IsElectromagnetShieldActive { get; private set; }
    public ItemUseId ElectromagnetShieldItemUseId { get; private set; } = ItemUseId.Invalid;

    public Team GetEffectiveTeam() => team;

    public void SetTeam(Team value) => team = value;

    public bool CanDetectSmokeBombInvisiblePlayer(PlayerInfo other)
    {
        return other == this || !other.IsSmokeBombInvisible || (team != Team.Undecided && other.team == team);
    }

    public void StartJumboBurgerGiantForm()
    {
        IsInJumboBurgerGiantForm = true;
        jumboBurgerGiantFormRemainingTime = GameManager.ItemSettings.JumboBurgerGiantFormDuration;
        transform.localScale = Vector3.one * 2f;
        UpdateJumboBurgerGiantFormTimerUiEnabled();
    }

    /// <summary>
    /// Only the local player's activation time is known on this machine.
    /// </summary>
    public void ActivateElectromagnetShield(ItemUseId useId)
    {
        IsElectromagnetShieldActive = true;
        ElectromagnetShieldItemUseId = useId;
        electromagnetShieldRemainingTime = GameManager.ItemSettings.ElectromagnetShieldDuration;
        if (this == GameManager.LocalPlayerInfo)
        {
            localPlayerElectromagnetShieldActivationTimestamp = Time.timeAsDouble;
        }
    }

    internal void OnStoppedBurning()
    {
        lastStoppedBurningTimestamp = Time.timeAsDouble;
    }

    /// <summary>
    /// Shows a giant-form bar from the TimerBarUiManager while in giant form and hands it back
    /// afterwards.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateJumboBurgerGiantFormTimerUiEnabled()
    {
        if (IsInJumboBurgerGiantForm && jumboBurgerGiantFormTimerUi == null && TimerBarUiManager.HasInstance)
        {
            jumboBurgerGiantFormTimerUi = TimerBarUiManager.GetTimer();
        }
        else if (!IsInJumboBurgerGiantForm && jumboBurgerGiantFormTimerUi != null)
        {
            TimerBarUiManager.ReturnTimer(jumboBurgerGiantFormTimerUi);
            jumboBurgerGiantFormTimerUi = null;
        }
    }

    private void Update()
    {
        float deltaTime = Time.deltaTime;
        if (IsInJumboBurgerGiantForm)
        {
            jumboBurgerGiantFormRemainingTime = Math.Max(0f, jumboBurgerGiantFormRemainingTime - deltaTime);
            if (jumboBurgerGiantFormRemainingTime <= 0f)
            {
                IsInJumboBurgerGiantForm = false;
                transform.localScale = Vector3.one;
                UpdateJumboBurgerGiantFormTimerUiEnabled();
            }
            else if (jumboBurgerGiantFormTimerUi != null)
            {
                jumboBurgerGiantFormTimerUi.SetNormalizedValue(jumboBurgerGiantFormRemainingTime / GameManager.ItemSettings.JumboBurgerGiantFormDuration);
            }
        }

        if (IsElectromagnetShieldActive)
        {
            electromagnetShieldRemainingTime -= deltaTime;
            if (electromagnetShieldRemainingTime <= 0f)
            {
                IsElectromagnetShieldActive = false;
                ElectromagnetShieldItemUseId = ItemUseId.Invalid;
                localPlayerElectromagnetShieldActivationTimestamp = double.MinValue;
            }
        }
    }
}

public sealed class PlayerMovement : NetworkBehaviour
{
    /// <summary>
    /// Seconds a recovered player stays in the Finishing state before the knockout is over.
    /// </summary>
    private const float KnockoutFinishingSeconds = 0.5f;

    private float timeUntilKnockoutRecovery;
    private Coroutine knockoutImmunityRoutine;
    private KnockedOutVfxData knockedOutVfxData;
    private float knockoutFinishingRemainingTime;
    private float knockoutImmunityRemainingTime;

    public struct KnockOutImmunity
    {
        public bool hasImmunity;
        public KnockOutVfxColor color;
    }

    private sealed class KnockedOutVfxData
    {
        public int coloredStarCount;
    }

    public StatusEffects StatusEffects { get; } = new StatusEffects();
    public float SpeedBoostRemainingTime { get; private set; }
    public KnockoutState KnockoutState { get; private set; }
    public bool IsKnockedOut => KnockoutState == KnockoutState.KnockedOut;
    public KnockOutImmunity KnockoutImmunityStatus { get; private set; }
    public bool IsVisible { get; set; } = true;
    public bool IsRespawningOrDrowning { get; set; }
    public PlayerInfo PlayerInfo => GetComponent<PlayerInfo>();

    public float GetEffectiveCharacterScale() => transform.localScale.y;

    /// <summary>
    /// Adds to the remaining boost up to the maximum and plays the boost effects. Under the match
    /// rule, a player on the smaller team gets TeamModeSmallerTeamSpeedBoostFactor times the boost.
    /// </summary>
    public void ApplySpeedBoost(float duration)
    {
        Team team = PlayerInfo.GetEffectiveTeam();
        if (team != Team.Undecided && MatchSetupRules.GetValueAsBool(MatchSetupRules.Rule.TeamModeSmallerTeamSpeedBoost)
            && CourseManager.GetPlayerCountOnTeam(team, false) < CourseManager.GetPlayerCountOnTeam(team.GetOpposingTeam(), false))
        {
            duration *= GameManager.PlayerMovementSettings.TeamModeSmallerTeamSpeedBoostFactor;
        }

        SpeedBoostRemainingTime = Math.Min(SpeedBoostRemainingTime + duration, GameManager.PlayerMovementSettings.MaxSpeedBoostDuration);
        StatusEffects.Add(StatusEffect.SpeedBoost);
        PlaySpeedBoostEffectsInternal();
    }

    /// <summary>
    /// The effects are visual only, so nothing is drawn here.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void PlaySpeedBoostEffectsInternal()
    {
    }

    /// <summary>
    /// Ignored while the player is immune or already knocked out.
    /// </summary>
    public void KnockOut(SwingType swingType)
    {
        if (KnockoutImmunityStatus.hasImmunity || IsKnockedOut)
        {
            return;
        }

        timeUntilKnockoutRecovery = PlayerInfo.IsInJumboBurgerGiantForm
            ? GameManager.ItemSettings.JumboBurgerGiantKnockoutDuration
            : GameManager.PlayerMovementSettings.KnockoutDuration;
        knockedOutVfxData = new KnockedOutVfxData { coloredStarCount = (int)Math.Ceiling(timeUntilKnockoutRecovery) };
        KnockoutState = KnockoutState.KnockedOut;
        PlayerInfo.AsHittable.CurrentlySwungSwingType = swingType;
    }

    /// <summary>
    /// Starts a fresh immunity window, whose length depends on its colour.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StartKnockoutImmunity(KnockOutVfxColor color)
    {
        if (knockoutImmunityRoutine != null)
        {
            StopCoroutine(knockoutImmunityRoutine);
        }

        knockoutImmunityRemainingTime = color switch
        {
            KnockOutVfxColor.Red => GameManager.PlayerMovementSettings.PostKnockoutImmunityLongDuration,
            KnockOutVfxColor.Star => MatchSetupRules.GetValue(MatchSetupRules.Rule.KnockOutStarPeriodLength),
            _ => MatchSetupRules.GetValue(MatchSetupRules.Rule.RegularKnockOutDuration)
        };
        KnockoutImmunityStatus = new KnockOutImmunity { hasImmunity = true, color = color };
        knockoutImmunityRoutine = StartCoroutine(KnockoutImmunityRoutine());
    }

    private IEnumerator KnockoutImmunityRoutine()
    {
        yield break;
    }

    private void Update()
    {
        float deltaTime = Time.deltaTime;
        if (StatusEffects.HasEffect(StatusEffect.SpeedBoost))
        {
            SpeedBoostRemainingTime = Math.Max(0f, SpeedBoostRemainingTime - deltaTime);
            if (SpeedBoostRemainingTime <= 0f)
            {
                StatusEffects.Remove(StatusEffect.SpeedBoost);
            }
        }

        if (KnockoutState == KnockoutState.KnockedOut)
        {
            timeUntilKnockoutRecovery = Math.Max(0f, timeUntilKnockoutRecovery - deltaTime);
            knockedOutVfxData.coloredStarCount = (int)Math.Ceiling(timeUntilKnockoutRecovery);
            if (timeUntilKnockoutRecovery <= 0f)
            {
                knockedOutVfxData = null;
                KnockoutState = KnockoutState.Finishing;
                knockoutFinishingRemainingTime = KnockoutFinishingSeconds;
                StartKnockoutImmunity(KnockOutVfxColor.Blue);
            }
        }
        else if (KnockoutState == KnockoutState.Finishing)
        {
            knockoutFinishingRemainingTime -= deltaTime;
            if (knockoutFinishingRemainingTime <= 0f)
            {
                KnockoutState = KnockoutState.None;
            }
        }
        else if (KnockoutImmunityStatus.hasImmunity)
        {
            knockoutImmunityRemainingTime -= deltaTime;
            if (knockoutImmunityRemainingTime <= 0f)
            {
                KnockoutImmunityStatus = default;
                StopCoroutine(knockoutImmunityRoutine);
                knockoutImmunityRoutine = null;
            }
        }
    }
}

public sealed class Hittable : NetworkBehaviour
{
    private double lastAffectedByFreezeTimestamp = double.MinValue;
    private float fireballBurnRemainingTime;

    public FrozenState FrozenState { get; private set; }
    public double FrozenStateChangeTimestamp { get; private set; } = double.MinValue;
    public bool IsBurning => fireballBurnRemainingTime > 0f;
    public float NormalizedFireballBurnRemainingTime => fireballBurnRemainingTime / GameManager.ItemSettings.FireballBurnDuration;
    public SwingType CurrentlySwungSwingType { get; set; }
    public Entity AsEntity => GetComponent<Entity>();

    public void HitWithItem(ItemType itemType, PlayerInventory itemUser)
    {
        HitWithItemInternal(itemType, itemUser, false);
    }

    /// <summary>
    /// A Freezer hit freezes the victim, or refreshes the freeze of one already frozen; a
    /// Fireball sets it on fire.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void HitWithItemInternal(ItemType itemType, PlayerInventory itemUser, bool canHitWithNoUser)
    {
        if (!canHitWithNoUser && itemUser == null)
        {
            return;
        }

        if (itemType == ItemType.Freezer)
        {
            lastAffectedByFreezeTimestamp = Time.timeAsDouble;
            if (FrozenState != FrozenState.Frozen)
            {
                SetFrozenState(FrozenState.Frozen);
            }
        }
        else if (itemType == ItemType.Fireball)
        {
            SetOnFire();
        }
    }

    public void SetFrozenState(FrozenState state)
    {
        FrozenState previousState = FrozenState;
        FrozenState = state;
        OnFrozenStateChanged(previousState, state);
    }

    public void SetOnFire()
    {
        fireballBurnRemainingTime = GameManager.ItemSettings.FireballBurnDuration;
    }

    /// <summary>
    /// The synced state's change hook: it stamps the time of the change.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnFrozenStateChanged(FrozenState previousState, FrozenState currentState)
    {
        FrozenStateChangeTimestamp = Time.timeAsDouble;
    }

    private void Update()
    {
        if (fireballBurnRemainingTime > 0f)
        {
            fireballBurnRemainingTime = Math.Max(0f, fireballBurnRemainingTime - Time.deltaTime);
            if (fireballBurnRemainingTime <= 0f && AsEntity && AsEntity.IsPlayer)
            {
                AsEntity.PlayerInfo.OnStoppedBurning();
            }
        }

        if (FrozenState != FrozenState.NotFrozen
            && Time.timeAsDouble - Math.Max(FrozenStateChangeTimestamp, lastAffectedByFreezeTimestamp) >= GameManager.ItemSettings.FreezeBombFreezeDuration)
        {
            SetFrozenState(FrozenState.NotFrozen);
        }
    }
}
