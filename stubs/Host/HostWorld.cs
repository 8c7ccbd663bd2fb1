/*
 * Stand-in host run: does what BepInEx and the game do around the plug-in and no more. Start loads
 * the plug-in as BepInEx does (a manager object with Plugin added, Config on a .cfg in the given
 * folder), then builds the game's scene so the UI managers' Awake runs under the real patches,
 * creates and registers the local and remote players, and steps frames through BUpdate. The
 * effect methods start each effect through the game's own stand-in methods. Describe reads back
 * what a person would see.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using EffectTimer;
using UnityEngine;

namespace EffectTimer.Host
{
    public sealed class HostWorld : IDisposable
    {
        public const float FrameSeconds = 1f / 60f;

        private readonly List<GameObject> sceneObjects = new List<GameObject>();
        private int nextItemUseId = 1;
        private bool isServer;

        private HostWorld()
        {
        }

        public Plugin Plugin { get; private set; }
        public SpeedBoostWheelUi VanillaWheel { get; private set; }
        public PlayerInfo Local { get; private set; }
        public List<PlayerInfo> Remotes { get; } = new List<PlayerInfo>();
        public ConfigFile Config => Plugin.Config;

        public IEnumerable<PlayerInfo> Players => new[] { Local }.Concat(Remotes);

        /// <summary>
        /// With server true this machine runs the match: isServer is set on the players' network
        /// components.
        /// </summary>
        public static HostWorld Start(string configFolder, int remoteCount = 2, bool server = false)
        {
            var world = new HostWorld { isServer = server };
            ViewProbe.Install();

            // BepInEx: the chainloader's manager object with the plug-in added to it.
            Paths.ConfigPath = Path.GetFullPath(configFolder);
            GameObject manager = world.Track(new GameObject("BepInEx_Manager"));
            world.Plugin = manager.AddComponent<Plugin>();

            // The game's scene: a camera behind the local player and the HUD with its managers.
            GameObject cameraObject = world.Track(new GameObject("Main Camera"));
            cameraObject.transform.position = new Vector3(0f, 1.6f, -8f);
            GameManager.Camera = cameraObject.AddComponent<Camera>();

            GameObject hud = world.Track(new GameObject("Hud", typeof(RectTransform), typeof(Canvas)));
            ((RectTransform)hud.transform).sizeDelta = new Vector2(1920f, 1080f);
            hud.AddComponent<HudManager>();

            var wheel = new GameObject("SpeedBoostWheel", typeof(RectTransform));
            var wheelRect = (RectTransform)wheel.transform;
            wheelRect.SetParent(hud.transform, false);
            wheelRect.anchorMin = new Vector2(0.5f, 0f);
            wheelRect.anchorMax = new Vector2(0.5f, 0f);
            wheelRect.anchoredPosition = new Vector2(0f, 180f);
            wheelRect.sizeDelta = new Vector2(52f, 52f);
            world.VanillaWheel = wheel.AddComponent<SpeedBoostWheelUi>();

            AddChild(hud, "TimerBarUiManager").AddComponent<TimerBarUiManager>();
            AddChild(hud, "NameTagManager").AddComponent<NameTagManager>();

            world.Local = world.CreatePlayer("local", Vector3.zero);
            GameManager.RegisterLocalPlayer(world.Local);
            for (int i = 0; i < remoteCount; i++)
            {
                float x = (i % 2 == 0 ? -4f : 4f) * (1 + i / 2);
                PlayerInfo remote = world.CreatePlayer("remote" + (i + 1), new Vector3(x, 0f, 10f));
                world.Remotes.Add(remote);
                GameManager.RegisterRemotePlayer(remote);
            }

            return world;
        }

        public PlayerInfo FindPlayer(string name) => Players.FirstOrDefault(p => p.name == name);

        public void RunFrames(int count)
        {
            for (int i = 0; i < count; i++)
            {
                BUpdate.RunFrame(FrameSeconds);
            }
        }

        public void RunSeconds(float seconds) => RunFrames((int)Math.Round(seconds / FrameSeconds));

        public void DrinkCoffee(PlayerInfo player)
        {
            player.NetworkedEquippedItem = ItemType.Coffee;
            player.Movement.ApplySpeedBoost(GameManager.ItemSettings.CoffeeEffectDuration);
            player.NetworkedEquippedItem = ItemType.None;
        }

        public void PerfectTeeOff(PlayerInfo player)
        {
            CourseManager.MatchState = MatchState.TeeOff;
            player.Movement.ApplySpeedBoost(GameManager.GolfSettings.TeeOffPerfectShotSpeedBoostDuration);
            CourseManager.MatchState = MatchState.Ongoing;
        }

        public void KnockoutBoost(PlayerInfo player)
        {
            player.Movement.ApplySpeedBoost(GameManager.PlayerMovementSettings.KnockOutSpeedBoostDuration);
        }

        /// <summary>
        /// A Freezer hit from another player's inventory; it refreezes a victim already frozen.
        /// </summary>
        public void HitWithFreezer(PlayerInfo victim)
        {
            PlayerInfo user = victim == Local ? Remotes[0] : Local;
            victim.AsHittable.HitWithItem(ItemType.Freezer, user.Inventory);
        }

        public void ActivateShield(PlayerInfo player) => player.ActivateElectromagnetShield(new ItemUseId(nextItemUseId++));

        /// <summary>
        /// Puts the player on a team and turns on the match rule that boosts the smaller team.
        /// </summary>
        public void SetTeam(PlayerInfo player, Team team)
        {
            player.SetTeam(team);
            MatchSetupRules.SetValue(MatchSetupRules.Rule.TeamModeSmallerTeamSpeedBoost, 1f);
        }

        /// <summary>
        /// Sets a setting as a person editing it while the game runs; "2.DisplayStyle" names the
        /// DisplayStyle key of the section whose name starts with "2.". False when no such entry.
        /// </summary>
        public bool SetConfig(string sectionAndKey, string value)
        {
            int dot = sectionAndKey.IndexOf('.');
            if (dot <= 0)
            {
                return false;
            }

            string sectionPrefix = sectionAndKey.Substring(0, dot + 1);
            string key = sectionAndKey.Substring(dot + 1);
            ConfigDefinition definition = Config.Keys.FirstOrDefault(d => d.Section.StartsWith(sectionPrefix, StringComparison.Ordinal) && d.Key == key);
            if (definition == null)
            {
                return false;
            }

            Config[definition].SetSerializedValue(value);
            return true;
        }

        public IReadOnlyList<ViewProbe.TimerViewInfo> VisibleViews() => ViewProbe.VisibleViews();

        public bool IsVanillaSpeedWheelShown() => VanillaWheel.GetComponent<CanvasGroup>().alpha > 0.001f;

        public bool IsVanillaGiantBarShown(PlayerInfo player) => EffectTimer.Game.GameReflection.GetJumboBurgerTimerUi(player) != null;

        /// <summary>
        /// Deregisters the players and destroys the scene and the plug-in, leaving the game's
        /// static state as a new match finds it.
        /// </summary>
        public void Dispose()
        {
            PlayerSpectator.StopLocalPlayerSpectating();
            foreach (PlayerInfo remote in Remotes)
            {
                GameManager.DeregisterRemotePlayer(remote);
            }

            GameManager.DeregisterLocalPlayer();
            foreach (GameObject sceneObject in sceneObjects)
            {
                UnityEngine.Object.Destroy(sceneObject);
            }

            ViewProbe.Clear();
            GameManager.Camera = null;
            GameManager.HiddenUiGroups = GameUiGroup.None;
            GameManager.PlayerMovementSettings = new PlayerMovementSettings();
            GameManager.ItemSettings = new ItemSettings();
            GameManager.GolfSettings = new GolfSettings();
            GameManager.UiSettings = new UiSettings();
            CourseManager.MatchState = MatchState.None;
        }

        private PlayerInfo CreatePlayer(string playerName, Vector3 position)
        {
            GameObject player = Track(new GameObject(playerName));
            player.transform.position = position;
            player.AddComponent<Entity>();
            PlayerInfo info = player.AddComponent<PlayerInfo>();
            info.isServer = isServer;
            player.AddComponent<PlayerMovement>().isServer = isServer;
            player.AddComponent<Hittable>().isServer = isServer;
            player.AddComponent<PlayerGolfer>();
            player.AddComponent<PlayerInventory>();
            player.AddComponent<PlayerOcclusion>();
            return info;
        }

        private GameObject Track(GameObject sceneObject)
        {
            sceneObjects.Add(sceneObject);
            return sceneObject;
        }

        private static GameObject AddChild(GameObject parent, string childName)
        {
            var child = new GameObject(childName, typeof(RectTransform));
            child.transform.SetParent(parent.transform, false);
            return child;
        }
    }
}
