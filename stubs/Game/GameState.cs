/*
 * Stand-ins for the game's match-wide state: GameManager (local and remote players with their
 * register and deregister events, settings assets, hidden UI groups, camera, viewed player),
 * CourseManager, MatchSetupRules, the settings assets with plain default values, and the enums and
 * ids the plug-in names.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public enum MatchState
{
    None,
    TeeOff,
    Ongoing,
    Finished
}

public enum Team
{
    Undecided,
    Blue,
    Orange
}

public static class TeamExtensions
{
    public static Team GetOpposingTeam(this Team team)
    {
        return team == Team.Blue ? Team.Orange : (team == Team.Orange ? Team.Blue : Team.Undecided);
    }
}

public enum ItemType
{
    None,
    Coffee,
    Freezer,
    Fireball,
    JumboBurger,
    Electromagnet,
    SmokeBomb
}

public enum ItemUseType
{
    NotBeingUsed,
    Regular
}

public readonly struct ItemUseId : IEquatable<ItemUseId>
{
    public static readonly ItemUseId Invalid = new ItemUseId(-1);

    public ItemUseId(int value)
    {
        Value = value;
    }

    public int Value { get; }

    public bool Equals(ItemUseId other) => Value == other.Value;
    public override bool Equals(object obj) => obj is ItemUseId other && Equals(other);
    public override int GetHashCode() => Value;
}

[Flags]
public enum GameUiGroup
{
    None = 0,
    SteroidsTimer = 1,
    NameTags = 2
}

public sealed class ItemSettings : UnityEngine.Object
{
    public float CoffeeEffectDuration { get; set; } = 8f;
    public float FreezeBombFreezeDuration { get; set; } = 4f;
    public float FireballBurnDuration { get; set; } = 4f;
    public float FireballBurnRecoveryProtectionDuration { get; set; } = 3f;
    public float JumboBurgerGiantFormDuration { get; set; } = 15f;
    public float JumboBurgerGiantKnockoutDuration { get; set; } = 2.5f;
    public float ElectromagnetShieldDuration { get; set; } = 6f;
}

public sealed class PlayerMovementSettings : UnityEngine.Object
{
    public float MaxSpeedBoostDuration { get; set; } = 16f;
    public float KnockOutSpeedBoostDuration { get; set; } = 3f;
    public float KnockoutDuration { get; set; } = 5f;
    public float PostKnockoutImmunityLongDuration { get; set; } = 6f;
    public float TeamModeSmallerTeamSpeedBoostFactor { get; set; } = 1.5f;
}

public sealed class GolfSettings : UnityEngine.Object
{
    public float TeeOffPerfectShotSpeedBoostDuration { get; set; } = 5f;
}

public sealed class UiSettings : UnityEngine.Object
{
    public Vector3 PlayerNameTagWorldOffset { get; set; } = new Vector3(0f, 2f, 0f);
    public Vector3 PlayerNameTagLocalOffset { get; set; } = Vector3.zero;
}

public sealed class TimerBarUiSettings : UnityEngine.Object
{
    public float MaxScaleDistance { get; set; } = 8f;
    public float MinScaleDistance { get; set; } = 45f;
    public float MinScale { get; set; } = 0.45f;
    public float FadeStartDistance { get; set; } = 40f;
    public float FadeEndDistance { get; set; } = 65f;
    public float PlayerOcclusionFadeoutDelay { get; set; } = 0.25f;
    public float PlayerOcclusionFadeoutDuration { get; set; } = 0.35f;
}

public sealed class NameTagUiSettings : UnityEngine.Object
{
    public float MaxTextSize { get; set; } = 28f;
    public float MaxTextSizeDistance { get; set; } = 7f;
    public float MinTextSizeDistance { get; set; } = 45f;
    public float MinScale { get; set; } = 0.5f;
}

public static class MatchSetupRules
{
    public enum Rule
    {
        TeamModeSmallerTeamSpeedBoost,
        KnockOutStarPeriodLength,
        RegularKnockOutDuration
    }

    private static readonly Dictionary<Rule, float> Values = new Dictionary<Rule, float>
    {
        [Rule.TeamModeSmallerTeamSpeedBoost] = 1f,
        [Rule.KnockOutStarPeriodLength] = 10f,
        [Rule.RegularKnockOutDuration] = 3f
    };

    public static float GetValue(Rule rule) => Values[rule];

    public static bool GetValueAsBool(Rule rule) => Values[rule] != 0f;

    public static void SetValue(Rule rule, float value) => Values[rule] = value;
}

public static class CourseManager
{
    public static MatchState MatchState { get; set; }

    public static int GetPlayerCountOnTeam(Team team, bool includeSpectators)
    {
        int count = GameManager.LocalPlayerInfo && GameManager.LocalPlayerInfo.GetEffectiveTeam() == team ? 1 : 0;
        foreach (PlayerInfo player in GameManager.RemotePlayers)
        {
            if (player && player.GetEffectiveTeam() == team)
            {
                count++;
            }
        }

        return count;
    }
}

public static class GameManager
{
    public static event Action LocalPlayerRegistered;
    public static event Action LocalPlayerDeregistered;
    public static event Action<PlayerInfo> RemotePlayerRegistered;
    public static event Action<PlayerInfo> RemotePlayerDeregistered;

    public static PlayerInfo LocalPlayerInfo { get; private set; }
    public static List<PlayerInfo> RemotePlayers { get; } = new List<PlayerInfo>();

    public static PlayerMovementSettings PlayerMovementSettings { get; set; } = new PlayerMovementSettings();
    public static ItemSettings ItemSettings { get; set; } = new ItemSettings();
    public static GolfSettings GolfSettings { get; set; } = new GolfSettings();
    public static UiSettings UiSettings { get; set; } = new UiSettings();

    public static GameUiGroup HiddenUiGroups { get; set; }
    public static Camera Camera { get; set; }

    /// <summary>
    /// The spectated player while the local player spectates, otherwise the local player.
    /// </summary>
    public static PlayerInfo GetViewedOrLocalPlayer()
    {
        PlayerInfo target = PlayerSpectator.LocalPlayerSpectatingTarget;
        return target ? target : LocalPlayerInfo;
    }

    public static void RegisterLocalPlayer(PlayerInfo player)
    {
        LocalPlayerInfo = player;
        LocalPlayerRegistered?.Invoke();
    }

    public static void DeregisterLocalPlayer()
    {
        LocalPlayerInfo = null;
        LocalPlayerDeregistered?.Invoke();
    }

    public static void RegisterRemotePlayer(PlayerInfo player)
    {
        RemotePlayers.Add(player);
        RemotePlayerRegistered?.Invoke(player);
    }

    public static void DeregisterRemotePlayer(PlayerInfo player)
    {
        RemotePlayers.Remove(player);
        RemotePlayerDeregistered?.Invoke(player);
    }
}
