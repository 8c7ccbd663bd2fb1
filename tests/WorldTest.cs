/*
 * Base of the job tests: each test starts the real Plugin on the stand-in host, as the start
 * command does, drives it with the start command's own script steps and reads back the visible
 * timers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using EffectTimer.Core;
using EffectTimer.Host;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EffectTimer.Tests
{
    public abstract class WorldTest : IDisposable
    {
        private readonly string configFolder = Path.Combine(Path.GetTempPath(), "effecttimer-tests", Guid.NewGuid().ToString("N"));

        protected HostWorld World { get; private set; }

        protected string ConfigPath => Path.Combine(configFolder, "effecttimer.cfg");

        /// <summary>
        /// Writes the given .cfg lines first, when there are any, as a person editing the file
        /// before the run.
        /// </summary>
        protected void Start(int remotes = 2, bool server = false, params string[] savedConfig)
        {
            if (savedConfig.Length > 0)
            {
                Directory.CreateDirectory(configFolder);
                File.WriteAllLines(ConfigPath, savedConfig);
            }

            World = HostWorld.Start(configFolder, remotes, server);
            World.RunFrames(1);
        }

        protected void Step(string line)
        {
            Assert.Null(Program.RunStep(World, line.Split(' ')));
        }

        protected List<ViewProbe.TimerViewInfo> Hud => World.VisibleViews().Where(v => v.InHud).ToList();

        protected List<ViewProbe.TimerViewInfo> Above(string player) => World.VisibleViews().Where(v => !v.InHud && v.Player.name == player).ToList();

        protected static ViewProbe.TimerViewInfo Single(List<ViewProbe.TimerViewInfo> views, EffectStateId state) => Assert.Single(views, v => v.State == state);

        public void Dispose()
        {
            World?.Dispose();
            if (Directory.Exists(configFolder))
            {
                Directory.Delete(configFolder, true);
            }
        }
    }
}
