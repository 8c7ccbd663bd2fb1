/*
 * Tests of the tracker registry's rules on the stand-in host: one shared tracker per player, and
 * a player that leaves is dropped with its timers.
 */
using EffectTimer.Core;
using EffectTimer.Tracking;
using UnityEngine;
using Xunit;

namespace EffectTimer.Tests
{
    public sealed class TrackingRuleTests : WorldTest
    {
        [Fact]
        public void RegistrySharesOneTrackerPerPlayer_AndDropsAPlayerThatLeft()
        {
            Start();
            EffectTrackerRegistry registry = Plugin.TrackerRegistry;
            PlayerInfo leaving = World.FindPlayer("remote1");
            Assert.Same(registry.GetOrCreate(leaving), registry.GetOrCreate(leaving));
            Assert.Null(registry.GetOrCreate(null));

            Step("freeze remote1");
            Step("freeze remote2");
            Single(Above("remote1"), EffectStateId.Frozen);

            GameManager.DeregisterRemotePlayer(leaving);
            World.Remotes.Remove(leaving);
            Object.Destroy(leaving.gameObject);
            World.RunFrames(2);

            Assert.Null(registry.GetOrCreate(leaving));
            Assert.DoesNotContain(World.VisibleViews(), v => !v.InHud && v.Player == leaving);
            Single(Above("remote2"), EffectStateId.Frozen);
        }
    }
}
