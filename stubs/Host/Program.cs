/*
 * Stand-in host run's console program. It starts the plug-in and the game's scene (HostWorld), then
 * reads a script, one step per line, from the file given or from standard input, and after each
 * step prints what a person would see: the timers in the HUD column and above each other player,
 * and whether the game's own speed-boost wheel and giant-form bars show. An unknown line is
 * reported and skipped.
 *
 *   dotnet run --project stubs/Host -- [script] [--config <folder>] [--remotes <count>] [--server]
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using EffectTimer.Core;

namespace EffectTimer.Host
{
    public static class Program
    {
        private const string Usage = @"Script lines (one step each; # starts a comment):
  frames <n> | seconds <s>              let the game run
  coffee|teeoff|koboost <player>        speed boost by coffee, perfect tee-off or knockout boost
  knockout <player> [charged]           knock out (immunity follows on recovery)
  immunity <player> blue|red|star       start knockout immunity
  freeze <player>                       Freezer hit (refreezes a frozen player)
  chill|giant|shield|burn <player>      chilled, giant form, electromagnet shield, on fire
  spectate <player> | stopspectate      spectating
  team <player> blue|orange             join a team (turns on the smaller team's speed boost rule)
  occlude <player> on|off               the player goes out of sight or is seen again
  set <n>.<Key> <value>                 change a setting of section n, e.g. set 2.DisplayStyle Bar
  print                                 show the current view";

        public static int Main(string[] args)
        {
            string scriptPath = null;
            string configFolder = Path.Combine("run", "config");
            int remotes = 2;
            bool server = false;
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--config" && i + 1 < args.Length)
                {
                    configFolder = args[++i];
                }
                else if (args[i] == "--remotes" && i + 1 < args.Length)
                {
                    remotes = int.Parse(args[++i], CultureInfo.InvariantCulture);
                }
                else if (args[i] == "--server")
                {
                    server = true;
                }
                else if (args[i] == "--help")
                {
                    Console.WriteLine(Usage);
                    return 0;
                }
                else
                {
                    scriptPath = args[i];
                }
            }

            TextReader script = scriptPath != null ? new StreamReader(scriptPath) : Console.In;
            using (HostWorld world = HostWorld.Start(configFolder, remotes, server))
            {
                Console.WriteLine($"Settings file: {world.Config.ConfigFilePath}");
                world.RunFrames(1);
                int lineNumber = 0;
                string line;
                while ((line = script.ReadLine()) != null)
                {
                    lineNumber++;
                    string step = line.Trim();
                    if (step.Length == 0 || step.StartsWith("#", StringComparison.Ordinal))
                    {
                        continue;
                    }

                    string error = RunStep(world, step.Split((char[])null, StringSplitOptions.RemoveEmptyEntries));
                    if (error != null)
                    {
                        Console.WriteLine($"line {lineNumber}: {error}; skipped: {step}");
                        continue;
                    }

                    Print(world, step);
                }
            }

            return 0;
        }

        /// <summary>
        /// Frames that follow every step other than frames, seconds and print: a sixth of a second,
        /// enough for the timers' fade-in to end.
        /// </summary>
        public const int SettleFrames = 10;

        /// <summary>
        /// Runs one step and returns null, or says why the line cannot run.
        /// </summary>
        public static string RunStep(HostWorld world, string[] words)
        {
            string verb = words[0].ToLowerInvariant();
            if (verb == "frames" || verb == "seconds")
            {
                if (words.Length < 2 || !float.TryParse(words[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float amount) || amount < 0f)
                {
                    return "expected a number";
                }

                if (verb == "frames")
                {
                    world.RunFrames((int)amount);
                }
                else
                {
                    world.RunSeconds(amount);
                }

                return null;
            }

            if (verb == "print")
            {
                return null;
            }

            if (verb == "stopspectate")
            {
                PlayerSpectator.StopLocalPlayerSpectating();
                world.RunFrames(SettleFrames);
                return null;
            }

            if (verb == "set")
            {
                if (words.Length < 3)
                {
                    return "expected set <n>.<Key> <value>";
                }

                try
                {
                    if (!world.SetConfig(words[1], string.Join(" ", words.Skip(2))))
                    {
                        return "no such setting";
                    }
                }
                catch (Exception e) when (e is FormatException || e is ArgumentException || e is InvalidCastException)
                {
                    return "the value does not fit the setting";
                }

                world.RunFrames(SettleFrames);
                return null;
            }

            PlayerInfo player = words.Length > 1 ? world.FindPlayer(words[1]) : null;
            if (player == null)
            {
                return words.Length > 1 ? "unknown player" : "unknown line";
            }

            switch (verb)
            {
                case "coffee": world.DrinkCoffee(player); break;
                case "teeoff": world.PerfectTeeOff(player); break;
                case "koboost": world.KnockoutBoost(player); break;
                case "knockout": player.Movement.KnockOut(words.Length > 2 && words[2] == "charged" ? SwingType.Charged : SwingType.Normal); break;
                case "immunity":
                    if (words.Length < 3 || !Enum.TryParse(words[2], true, out KnockOutVfxColor color))
                    {
                        return "expected blue, red or star";
                    }

                    player.Movement.StartKnockoutImmunity(color);
                    break;
                case "freeze": world.HitWithFreezer(player); break;
                case "chill": player.AsHittable.SetFrozenState(FrozenState.Chilled); break;
                case "giant": player.StartJumboBurgerGiantForm(); break;
                case "shield": world.ActivateShield(player); break;
                case "burn": player.AsHittable.SetOnFire(); break;
                case "spectate": PlayerSpectator.SetLocalPlayerSpectatingTarget(player); break;
                case "team":
                    if (words.Length < 3 || !Enum.TryParse(words[2], true, out Team team) || team == Team.Undecided)
                    {
                        return "expected blue or orange";
                    }

                    world.SetTeam(player, team);
                    break;
                case "occlude":
                    if (words.Length < 3 || (words[2] != "on" && words[2] != "off"))
                    {
                        return "expected on or off";
                    }

                    player.Occlusion.SetOccluded(words[2] == "on");
                    break;
                default: return "unknown line";
            }

            world.RunFrames(SettleFrames);
            return null;
        }

        public static void Print(HostWorld world, string step)
        {
            Console.WriteLine($"[t={UnityEngine.Time.timeAsDouble,7:0.00}s] {step}");
            IReadOnlyList<ViewProbe.TimerViewInfo> views = world.VisibleViews();
            PlayerInfo viewed = GameManager.GetViewedOrLocalPlayer();
            PrintGroup($"HUD column (viewing {(viewed != null ? viewed.name : "nobody")})", views.Where(v => v.InHud));
            foreach (PlayerInfo player in world.Players)
            {
                PrintGroup($"above {player.name}", views.Where(v => !v.InHud && v.Player == player));
            }

            Console.WriteLine($"  game's speed-boost wheel: {(world.IsVanillaSpeedWheelShown() ? "shown" : "hidden")}");
            foreach (PlayerInfo player in world.Players.Where(p => p.IsInJumboBurgerGiantForm))
            {
                Console.WriteLine($"  game's giant-form bar for {player.name}: {(world.IsVanillaGiantBarShown(player) ? "shown" : "hidden")}");
            }
        }

        private static void PrintGroup(string title, IEnumerable<ViewProbe.TimerViewInfo> views)
        {
            List<ViewProbe.TimerViewInfo> list = views.ToList();
            if (list.Count == 0)
            {
                return;
            }

            Console.WriteLine($"  {title}:");
            foreach (ViewProbe.TimerViewInfo view in list)
            {
                string fill = view.Fill.HasValue ? $"fill {view.Fill.Value:0.00}" : string.Empty;
                string icon = view.Icon.Length > 0 ? $"icon U+{(int)view.Icon[0]:X4}" : string.Empty;
                Console.WriteLine($"    {EffectStateDefaults.GetDisplayName(view.State),-46} {view.Style,-9} {fill,-9} {Quote(view.Text),-7} {icon}");
            }
        }

        private static string Quote(string text) => text.Length > 0 ? "\"" + text + "\"" : string.Empty;
    }
}
