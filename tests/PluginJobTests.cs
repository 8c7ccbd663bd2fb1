/*
 * One test per job of the plug-in, each through Plugin as BepInEx starts it and the game's own
 * patched methods, as the start command drives them.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using EffectTimer.Config;
using EffectTimer.Core;
using EffectTimer.Host;
using EffectTimer.UI;
using HarmonyLib;
using TMPro;
using UnityEngine;
using Xunit;

namespace EffectTimer.Tests
{
    public sealed class PluginJobTests : WorldTest
    {
        /// <summary>
        /// Counts each log event at Warning or worse across every BepInEx source, so the first test
        /// can require that plug-in start-up logs none. In BepInEx's LogLevel, Fatal and Error have
        /// lower flag values than Warning, so the &lt;= test keeps those three and drops Message,
        /// Info and Debug.
        /// </summary>
        private sealed class WarningCollector : ILogListener
        {
            public List<string> Messages { get; } = new List<string>();

            public void LogEvent(object sender, LogEventArgs eventArgs)
            {
                if (eventArgs.Level <= LogLevel.Warning)
                {
                    Messages.Add(eventArgs.Data.ToString());
                }
            }

            /// <summary>
            /// The collector holds no resources, so there is nothing to release.
            /// </summary>
            public void Dispose()
            {
            }
        }

        [Fact]
        public void Start_BindsSettings_AppliesEveryPatch_JoinsBUpdate_AndUndoesItOnDestroy()
        {
            var warnings = new WarningCollector();
            BepInEx.Logging.Logger.Listeners.Add(warnings);
            // The listener list is static and shared by every test, so it is removed in finally; a
            // Start that throws would otherwise leave it collecting messages from later tests.
            try
            {
                Start();
            }
            finally
            {
                BepInEx.Logging.Logger.Listeners.Remove(warnings);
            }

            Assert.Empty(warnings.Messages);
            // No saved file was written first, so this checks that binding the settings writes the
            // defaults out, with Countdown as the display style.
            Assert.Contains("DisplayStyle = Countdown", File.ReadAllText(ConfigPath));
            // Nine is the number of game methods that patching on start should touch, counted only
            // among patches owned by this plug-in's id.
            Assert.Equal(9, Harmony.GetAllPatchedMethods().Count(m => Harmony.GetPatchInfo(m).Owners.Contains(Plugin.PluginGuid)));
            Assert.Contains(EffectTimerRuntime.Instance, BUpdate.RegisteredCallbacks);
            Assert.NotNull(Plugin.TrackerRegistry);

            // Disposing the world destroys the plug-in, and the three checks that follow expect
            // its patches, its runtime instance and its tracker registry all to be gone.
            World.Dispose();

            Assert.DoesNotContain(Harmony.GetAllPatchedMethods(), m => Harmony.GetPatchInfo(m).Owners.Contains(Plugin.PluginGuid));
            Assert.Null(EffectTimerRuntime.Instance);
            Assert.Null(Plugin.TrackerRegistry);
        }

        [Fact]
        public void Settings_UseTheSavedValue_AndAChangeRaisesConfigChangedAndRestylesTheTimers()
        {
            Start(2, false, "[2. Local Player]", "DisplayStyle = Wheel");
            // The settings object is a private field of the plug-in, read here by reflection so
            // the test can subscribe to its change event.
            var config = (EffectTimerConfig)typeof(Plugin).GetField("config", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(World.Plugin);
            int changes = 0;
            config.ConfigChanged += () => changes++;

            Step("coffee local");
            Assert.Equal(TimerDisplayStyle.Wheel, Single(Hud, EffectStateId.SpeedBoost).Style);

            // The step uses the same leading number as the saved section header, and it must raise
            // ConfigChanged exactly once, restyle the live timer and write the new value back to
            // the .cfg file.
            Step("set 2.DisplayStyle Bar");

            Assert.Equal(1, changes);
            Assert.Equal(TimerDisplayStyle.Bar, Single(Hud, EffectStateId.SpeedBoost).Style);
            Assert.Contains("DisplayStyle = Bar", File.ReadAllText(ConfigPath));
        }

        [Fact]
        public void SpeedBoost_ShowsTheLocalTime_AndEstimatesRemotesBySource()
        {
            Start(3);

            Step("coffee local");
            // The texts read after settle frames have passed, so a timer already shows a little
            // less than its full length.
            Assert.Equal("7.8", Single(Hud, EffectStateId.SpeedBoost).Text);

            // Remote players' timers are estimates keyed by what caused the boost, so the same
            // boost from three sources gives three different times.
            Step("coffee remote1");
            Assert.Equal("7.8", Single(Above("remote1"), EffectStateId.SpeedBoost).Text);
            Step("teeoff remote2");
            Assert.Equal("4.8", Single(Above("remote2"), EffectStateId.SpeedBoost).Text);
            Step("koboost remote3");
            Assert.Equal("2.8", Single(Above("remote3"), EffectStateId.SpeedBoost).Text);
        }

        [Fact]
        public void SpeedBoost_OfTheSmallerTeamLastsTheFactorLonger_LocallyAndAsARemoteEstimate()
        {
            // Two players are blue and three are orange, which makes blue the smaller team.
            Start(4);
            Step("team local blue");
            Step("team remote1 blue");
            Step("team remote2 orange");
            Step("team remote3 orange");
            Step("team remote4 orange");

            Step("coffee local");
            Step("coffee remote1");
            Step("coffee remote2");

            Step("seconds 3");
            // The orange remote reads 4.8, which is the unscaled 7.8 from a coffee minus the 3
            // seconds waited, while both blue players read higher because of the smaller-team
            // factor.
            Assert.Equal("8.5", Single(Hud, EffectStateId.SpeedBoost).Text);
            Assert.Equal("8.7", Single(Above("remote1"), EffectStateId.SpeedBoost).Text);
            Assert.Equal("4.8", Single(Above("remote2"), EffectStateId.SpeedBoost).Text);
        }

        [Fact]
        public void GiantForm_ShowsItsRemainingTime()
        {
            Start();

            Step("giant local");
            Step("giant remote1");
            Step("seconds 5");

            Assert.Equal("9.7", Single(Hud, EffectStateId.JumboBurger).Text);
            Assert.Equal("9.8", Single(Above("remote1"), EffectStateId.JumboBurger).Text);
        }

        [Fact]
        public void KnockoutImmunity_HoldsFullWhileRecovering_AndAFreshWindowRestartsTheRemoteEstimate()
        {
            Start();

            Step("knockout local");
            // After 5 more seconds the knockout has ended and the recovery immunity is timed; the
            // next second takes 0.7 off it, from 3.0 to 2.3.
            Assert.Equal("4.8", Single(Hud, EffectStateId.KnockedOut).Text);
            Step("seconds 5");
            Assert.Equal("3.0", Single(Hud, EffectStateId.KnockoutImmunityRecovery).Text);
            Step("seconds 1");
            Assert.Equal("2.3", Single(Hud, EffectStateId.KnockoutImmunityRecovery).Text);

            Step("immunity remote1 red");
            Step("seconds 1");
            Assert.Equal("4.8", Single(Above("remote1"), EffectStateId.KnockoutImmunityRepeat).Text);
            // A second immunity window while one is running resets the estimate, so it reads 5.8,
            // one second above the 4.8 of the older window.
            Step("immunity remote1 red");
            Assert.Equal("5.8", Single(Above("remote1"), EffectStateId.KnockoutImmunityRepeat).Text);
        }

        [Fact]
        public void Frozen_CountsDown_AndAFreezerHitOnTheFrozenPlayerRefreezes()
        {
            Start();

            Step("freeze remote1");
            Assert.Equal("3.8", Single(Above("remote1"), EffectStateId.Frozen).Text);
            Step("seconds 2");
            Assert.Equal("1.8", Single(Above("remote1"), EffectStateId.Frozen).Text);

            // A freezer hit on a player who is already frozen refreezes them, so the timer goes
            // back from 1.8 to its full 3.8.
            Step("freeze remote1");

            Assert.Equal("3.8", Single(Above("remote1"), EffectStateId.Frozen).Text);
        }

        [Fact]
        public void Frozen_OnTheServer_AFreezerHitOnTheFrozenPlayerRefreezesFromTheGamesTimestamp()
        {
            Start(2, true);
            // With the server flag the remote hittables report isServer, so refreezing here runs
            // on the server path.
            Assert.True(World.Remotes[0].AsHittable.isServer);

            Step("freeze remote1");
            Step("seconds 2");
            Step("freeze remote1");

            Assert.Equal("3.8", Single(Above("remote1"), EffectStateId.Frozen).Text);
        }

        [Fact]
        public void OtherStates_ShieldChilledBurningKnockedOutAndBurnProtection_AreTimed()
        {
            Start();

            Step("shield local");
            Step("chill local");
            Step("burn remote1");
            Step("knockout remote2");

            // The shield was applied before the chill but is listed second, so the HUD column's
            // order is not the order the effects arrived in.
            Assert.Equal(new[] { EffectStateId.Chilled, EffectStateId.ElectromagnetShield }, Hud.Select(v => v.State));
            Assert.Equal("5.3", Single(Hud, EffectStateId.ElectromagnetShield).Text);
            Assert.Equal("3.7", Single(Above("remote1"), EffectStateId.Burning).Text);
            Assert.Equal("4.8", Single(Above("remote2"), EffectStateId.KnockedOut).Text);

            Step("seconds 4");

            // After 4 seconds the 3.7 s burn has run out and only the burn protection that follows
            // it is left over that player.
            Assert.Equal(EffectStateId.BurnProtection, Assert.Single(Above("remote1")).State);
        }

        [Fact]
        public void HudColumn_DrawsEachStyle_WithTheCountdownTextAndIcon()
        {
            Start();
            // The boost length is set so that, once the step's settle frames have elapsed, exactly
            // 4.5 seconds remain and the Tenths format reads "4.5".
            GameManager.PlayerMovementSettings.KnockOutSpeedBoostDuration = 4.5f + Program.SettleFrames * HostWorld.FrameSeconds;
            Step("set 4.Format Tenths");

            Step("koboost local");

            ViewProbe.TimerViewInfo countdown = Single(Hud, EffectStateId.SpeedBoost);
            Assert.Equal(TimerDisplayStyle.Countdown, countdown.Style);
            Assert.Equal("4.5", countdown.Text);
            Assert.Equal(EffectStateDefaults.GetIconGlyph(EffectStateId.SpeedBoost), countdown.Icon);

            Step("set 4.Format WholeSeconds");
            Assert.Equal("5", Single(Hud, EffectStateId.SpeedBoost).Text);

            Step("set 2.DisplayStyle Wheel");
            ViewProbe.TimerViewInfo wheel = Single(Hud, EffectStateId.SpeedBoost);
            Assert.Equal((TimerDisplayStyle.Wheel, "5"), (wheel.Style, wheel.Text));
            // Fill is the share of the boost left, which should lie between 0.26 and 0.27 at this
            // point.
            Assert.InRange(wheel.Fill.Value, 0.26f, 0.27f);

            Step("set 2.DisplayStyle Bar");
            Step("set 4.TextStyle Neon");
            ViewProbe.TimerViewInfo bar = Single(Hud, EffectStateId.SpeedBoost);
            // Time passes during the two setting steps, so the bar now reads one whole second less
            // than the wheel did.
            Assert.Equal((TimerDisplayStyle.Bar, "4"), (bar.Style, bar.Text));
            TextMeshProUGUI[] texts = bar.View.GetComponentsInChildren<TextMeshProUGUI>();
            // The Neon text style adds a child text named Aura under both the number and the icon.
            Assert.Contains(texts, t => t.name == "Aura" && t.transform.parent.name == "Number");
            Assert.Contains(texts, t => t.name == "Aura" && t.transform.parent.name == "Icon");
        }

        [Fact]
        public void WorldSpace_PlacesTimersAboveOrBesideOtherPlayers_AndHidesThemWhenSwitchedOff()
        {
            Start();
            // The reference point is 2 units above the remote's position, projected to screen
            // pixels, so the two layouts can be compared with it.
            Vector3 head = GameManager.Camera.WorldToScreenPoint(World.Remotes[0].transform.position + new Vector3(0f, 2f, 0f));

            Step("freeze remote1");
            Vector2 above = Single(Above("remote1"), EffectStateId.Frozen).Position;
            // Above-player placement puts the timer higher on screen than the head point and
            // within 1 pixel of it horizontally.
            Assert.True(above.y > head.y && System.Math.Abs(above.x - head.x) < 1f);

            Step("set 3.Layout BesidePlayer");
            Vector2 beside = Single(Above("remote1"), EffectStateId.Frozen).Position;
            Assert.True(beside.x < head.x && beside.y < head.y);

            // With ShowOverhead on, the local player's own timers leave the HUD column and are
            // drawn over the local player like a remote's.
            Step("set 2.ShowOverhead true");
            Step("coffee local");
            Assert.Empty(Hud);
            Assert.Equal(EffectStateId.SpeedBoost, Assert.Single(Above("local")).State);

            Step("set 3.Enabled false");
            Assert.Empty(Above("remote1"));
        }

        [Fact]
        public void WorldSpace_AnOccludedPlayersTimersFadeOutAfterTheDelay_AndComeBackWhenItIsSeen()
        {
            Start();
            Step("freeze remote1");

            Step("occlude remote1 on");
            Assert.Single(Above("remote1"));
            // Timers of a hidden player stay visible at first and fade out only after a delay that
            // has passed within half a second.
            Step("seconds 0.5");
            Assert.Empty(Above("remote1"));

            Step("occlude remote1 off");
            // Once the player is seen again the timers return at once, with no delay.
            Assert.Single(Above("remote1"));
        }

        [Fact]
        public void VanillaWheelAndGiantBars_AreHidden_AndShownAgainWhenThePluginIsDisabled()
        {
            Start();

            Step("coffee local");
            Step("giant local");
            Step("giant remote1");
            Assert.False(World.IsVanillaSpeedWheelShown());
            Assert.False(World.IsVanillaGiantBarShown(World.Local));
            Assert.False(World.IsVanillaGiantBarShown(World.Remotes[0]));

            // Turning the whole plug-in off removes every timer view and gives the game's own
            // speed wheel and giant bars back.
            Step("set 1.Enabled false");

            Assert.Empty(World.VisibleViews());
            Assert.True(World.IsVanillaSpeedWheelShown());
            Assert.True(World.IsVanillaGiantBarShown(World.Local));
            Assert.True(World.IsVanillaGiantBarShown(World.Remotes[0]));
        }

        [Fact]
        public void Spectating_TheHudColumnFollowsTheSpectatedPlayer_AndReturnsWhenItStops()
        {
            Start();
            Step("coffee local");
            Step("freeze remote1");

            Step("spectate remote1");
            // While spectating, the HUD column shows the spectated player's effects, and that
            // player's overhead timers are hidden so they are not drawn twice.
            Assert.Equal(new[] { EffectStateId.Frozen }, Hud.Select(v => v.State));
            Assert.Empty(Above("remote1"));

            Step("stopspectate");
            Assert.Equal(new[] { EffectStateId.SpeedBoost }, Hud.Select(v => v.State));
            Assert.Equal(EffectStateId.Frozen, Assert.Single(Above("remote1")).State);
        }
    }
}
