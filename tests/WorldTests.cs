using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace ValPerfMonitor.Tests
{
    /// <summary>The game world played through the host: spawns, first opens, the events timeline, alarms,
    /// the asset clean-up, leaving the world during a test, the crash guard, full play recording, object
    /// costs and the memory census.</summary>
    public class WorldTests
    {
        const string NoLaunchRecording = "[1 - General]\nRecord on launch = false";

        /// <summary>
        /// J19 and J20: the sample mod's slow prefab, spawned twice, is in slow_objects.csv with its parts
        /// (split once it was seen slow) and in perf/slow_objects and perf/objects; the first opens of the
        /// map (during the crates' hitch), inventory, a container, a crafting station and the build menu
        /// fill first_opens.csv, the slow one is logged, and perf/first_opens lists them.
        /// </summary>
        [Fact]
        public void SpawnsAndFirstOpensAreTimed()
        {
            using var game = new Game();
            game.Cfg(NoLaunchRecording + "\n[2 - Measuring]\nSplit slow spawns into parts = true\nSplit spawns slower than ms = 2");
            var log = game.Play("world; wait 5; open map; spawn SampleCrate 3; wait 3; spawn SampleCrate 2; wait 2; " +
                                "open inventory; open container; open crafting; open build; frames 5; open inventory; frames 5; " +
                                "tool perf/slow_objects; tool perf/objects; tool perf/first_opens");

            // prefab,mod_components,count,...,split_spawns (7),...,parts_avg_ms (10)
            var crate = File.ReadAllLines(Path.Combine(game.Session, "slow_objects.csv")).Single(l => l.StartsWith("SampleCrate,SampleMod,5,")).Split(',');
            Assert.True(int.Parse(crate[7]) > 0, string.Join(",", crate));
            Assert.StartsWith("SampleMod: SlowAwake.Awake ", crate[10]);
            Assert.Matches(@"\{""Prefab"":""SampleCrate"",""scriptsFrom"":""SampleMod"",""Count"":5,.*""part"":""SampleMod: SlowAwake\.Awake""", log);
            Assert.Contains(@"{""prefab"":""SampleCrate"",""scriptsFrom"":""SampleMod"",""count"":5,", log);

            var opens = File.ReadAllLines(Path.Combine(game.Session, "first_opens.csv")).Skip(1).Select(l => l.Split(',')).ToList();
            foreach (var window in new[] { "map", "inventory", "container piece_chest_wood", "crafting station piece_workbench", "build menu" })
                Assert.Contains(opens, o => o[2] == window && o[5] == "1" && o[6] == "1");
            Assert.Contains(opens, o => o[2] == "inventory" && o[5] == "0");   // the second open is not a first one
            Assert.Matches(@"First open of the map: \d+ ms frame \(the opening code itself [\d.]+ ms\)", log);
            Assert.Matches(@"\{""window"":""inventory"",""opens"":2,", log);
        }

        /// <summary>
        /// J25, J27 and J31: login, a teleport, the asset clean-up and the logout are rows of events.csv
        /// (the two in the launch capture with its number); the clean-up is logged with Unity's time and
        /// named as the cause of its slow frames in the capture's spikes.csv; logging out during the
        /// suite (Shift+F11) stops it with a toast.
        /// </summary>
        [Fact]
        public void TimelineCleanupAndLeavingTheWorldDuringATest()
        {
            using var game = new Game();
            // Every frame is over 10 ms (60 FPS), so every counted frame is in spikes.csv with its cause.
            game.Cfg(Game.Quick + "\n[3 - Logging]\nFrame spike threshold ms = 10\n[4 - Suite]\nSeconds per mode = 5");
            var log = game.Play("world; wait 4; teleport 300 -200; wait 2; cleanup; wait 2; key F11 LeftShift; wait 2; logout; frames 3; screen");

            var events = File.ReadAllLines(Path.Combine(game.Session, "events.csv")).Skip(1).Select(l => l.Split(',')).ToList();
            Assert.Equal(new[] { "login", "teleport", "asset cleanup", "logout" }, events.Select(e => e[2]).Where(k => k != "bridge"));
            Assert.Equal("1", events.Single(e => e[2] == "teleport")[4]);
            Assert.Equal("1", events.Single(e => e[2] == "asset cleanup")[4]);

            Assert.Matches(@"Asset clean-up \(asked by the game; the game's Resources\.UnloadUnusedAssets\): Unity was done after \d+ frames? \([\d.]+ s\); " +
                           @"the slowest froze the game for \d+ ms; the frame that asked for it took \d+ ms\. managed memory \d+ -> \d+ MB", log);
            var spikes = File.ReadAllLines(Path.Combine(game.Session, "01_Timing", "spikes.csv"));
            Assert.Contains(spikes, l => l.Contains("the game's asset clean-up (Resources.UnloadUnusedAssets)"));

            Assert.Contains("Suite started: Baseline", log);
            Assert.Contains("Left the world (logout or death) during a suite: stopped.", log);
            Assert.Matches(@"Capture 2 \(Baseline\) saved: ", log);
            Assert.Contains("Left the world: the test was stopped; what was recorded is saved.", log.Substring(log.LastIndexOf("Logout: back at the main menu", StringComparison.Ordinal)));
        }

        /// <summary>
        /// J26: 25,000 walls built in one place fill its navigation tiles' links once the player comes
        /// back to it: pathfinding.csv counts them and the log warns near Unity's limit; the first memory
        /// check has live memory after a garbage collection; perf/alarms shows both.
        /// </summary>
        [Fact]
        public void PathfindingLinksNearTheLimitWarnAndLiveMemoryIsRead()
        {
            using var game = new Game();
            game.Cfg(NoLaunchRecording + "\n[3 - Logging]\nLeak check every (seconds) when not recording = 10");
            // The tiles around the player are built when it arrives; walls placed later count once they are built again.
            var log = game.Play("world; wait 2; teleport 1000 1000; wait 3; spawn wood_wall 25000; wait 1; " +
                                "teleport 3000 3000; wait 2; teleport 1000 1000; wait 25; tool perf/alarms");

            var rows = File.ReadAllLines(Path.Combine(game.Session, "pathfinding.csv")).Skip(1).Select(l => l.Split(',')).ToList();
            Assert.Contains(rows, r => int.Parse(r[3]) >= 50000 && double.Parse(r[6]) >= 75);
            Assert.Matches(@"Pathfinding links: [\d,]+ in use \([\d,]+ in \d+ tiles, \d+ waiting to be removed\), 7\d% of Unity's limit", log);
            Assert.Matches(@"""pathfinding"":\{""tiles"":\d+,""links"":5\d{4},", log);

            var memory = File.ReadAllLines(Path.Combine(game.Session, "memory.csv"));
            int live = Array.IndexOf(memory[0].Split(','), "live_after_gc_mb");
            Assert.True(double.Parse(memory[1].Split(',')[live]) > 0, memory[1]);
            Assert.Matches(@"""memory"":\{""secondsAgo"":[\d.]+,""InWorld"":true,""objectsLoaded"":\d+", log);
        }

        /// <summary>
        /// J28: the host killed while the launch capture hooks its probes (a small hooking budget spreads
        /// them over frames) leaves the crumb; the next launch puts the method it names into
        /// skip-methods.txt, warns, and hooks everything else.
        /// </summary>
        [Fact]
        public void CrashWhileHookingSkipsThatMethodNextLaunch()
        {
            using var game = new Game();
            game.Cfg("[2 - Measuring]\nWorld settle (seconds) = 1\nHooking budget ms per frame = 0.01\nFast hooking budget ms per frame = 0.01");
            string crumb = Path.Combine(game.Root, "hooking-in-progress.txt");
            string killer = KillWhileHooking(game, "world\nwait 30\nquit\n", crumb);
            Assert.StartsWith("P ", killer);
            string key = killer.Substring(2);

            var log = game.Play("world; wait 5");
            Assert.Contains("The game closed unexpectedly last time while hooking: " + key + ". That method will be skipped from now on", log);
            Assert.Contains(key, File.ReadAllLines(Path.Combine(game.Root, "skip-methods.txt")));
            Assert.Matches(@"Measuring \d+ methods: .*, 1 skipped as unsafe", log);
            Assert.False(File.Exists(crumb));   // this launch hooked to the end
        }

        /// <summary>
        /// J13: perf/start_play with blocks of a few seconds runs Timing, Allocations and Trace in turn
        /// with a memory census between them; play_blocks.csv has a row per block, play_summary.txt (with the
        /// flame graphs of slow spawns the Trace block caught, at the paths it prints) and perf/play_summary the summary.
        /// </summary>
        [Fact]
        public void FullPlayRecordingRunsItsBlocks()
        {
            using var game = new Game();
            game.Cfg(NoLaunchRecording + "\n" + Game.Quick + "\n[3 - Logging]\nFrame spike threshold ms = 100\n[8 - Full play recording]\n" +
                     "Timing minutes = 0.06\nAllocations minutes = 0.06\nTrace minutes = 0.06\nMemory census every (minutes) = 0.05");
            game.SampleModCfg("Slow Awake ms = 150");
            var log = game.Play("world; wait 3; tool perf/start_play; " + string.Concat(Enumerable.Repeat("wait 2; spawn SampleCrate; ", 11)) +
                                "tool perf/play_summary; tool perf/stop");

            Assert.Matches(@"Full play recording started: Timing [\d.]+ min -> Allocations [\d.]+ min -> Trace [\d.]+ min, memory census every", log);
            var blocks = File.ReadAllLines(Path.Combine(game.Session, "play_blocks.csv")).Skip(1).Select(l => l.Split(',')).ToList();
            Assert.Equal(new[] { "Timing", "Allocations", "Trace" }, blocks.Take(3).Select(b => b[2]));
            Assert.NotEmpty(Directory.GetFiles(game.Session, "memory_census_*.txt"));
            var summary = File.ReadAllText(Path.Combine(game.Session, "play_summary.txt"));
            Assert.Contains("Heaviest mods", summary);
            Assert.Contains("SampleMod", summary);
            var paths = Regex.Matches(summary, @"\[([^\]\r\n]+\.speedscope\.json)\]").Select(m => m.Groups[1].Value).ToList();
            Assert.NotEmpty(paths);
            Assert.All(paths, p => Assert.True(File.Exists(Path.Combine(game.Session, p)), p + " does not exist"));
            Assert.Matches(@"""success"":true,""status"":""Full play recording: .*""blocks"":(?:[3-9]|\d\d)", log);
            Assert.Contains("Full play recording ended (stopped):", log);
        }

        /// <summary>
        /// J14 and J15: after the launch capture has put its probes on, perf/object_costs times each
        /// object's per-frame code (object_costs.csv, log lines, toast, perf/object_costs_result); then
        /// perf/memory_census counts what keeps memory (memory_census_HH-mm-ss.txt, log lines, toast,
        /// perf/memory_census_result).
        /// </summary>
        [Fact]
        public void ObjectCostsAndMemoryCensus()
        {
            using var game = new Game();
            game.Cfg(Game.Quick);
            var log = game.Play("world; wait 6; tool perf/object_costs {\"seconds\":5}; wait 13; tool perf/object_costs_result; screen; " +
                                "tool perf/memory_census; wait 4; tool perf/memory_census_result; screen");

            var costs = File.ReadAllLines(Path.Combine(game.Session, "object_costs.csv"));
            Assert.Contains(costs, l => l.StartsWith("prefab,Beech1,"));
            Assert.Contains(costs, l => l.StartsWith("object,") && l.Contains("TreeBase.Update"));
            Assert.Matches(@"Object costs: \d+ objects, [\d.]+ ms per frame in \d+ timed per-frame methods over \d+ frames", log);
            Assert.Contains("Most expensive prefabs (all loaded copies together):", log);
            Assert.Matches(@"""done"":true,""methodsTimed"":\d+", log);
            Assert.Contains("Object costs finished. Most expensive: ", log);

            var census = Directory.GetFiles(game.Session, "memory_census_*.txt").Single();
            Assert.Matches(@"memory_census_\d\d-\d\d-\d\d\.txt$", census);
            Assert.Matches(@"Live managed memory after a full clean-up: [\d.]+ MB", log);
            Assert.Contains("Most live objects are kept by: Valheim (game)", log);
            Assert.Matches(@"""success"":true,""done"":true,""summary"":", log);
            Assert.Matches(@"Memory census finished: full garbage collection \d+ ms, [\d,]+ objects", log);
        }

        // ---- helpers ----

        /// <summary>Runs the host until the crumb names a few methods, kills it there, and returns the crumb's last line.</summary>
        static string KillWhileHooking(Game game, string commands, string crumb)
        {
            using (var host = game.Start())
            {
                host.Send(commands);
                var clock = Stopwatch.StartNew();
                while (clock.Elapsed.TotalSeconds < 60 && !host.Exited && Lines(crumb).Length < 3) Thread.Sleep(2);
                if (!host.Exited) host.Kill();
            }
            var lines = Lines(crumb);
            Assert.True(lines.Length >= 3, "the host was not caught while hooking");
            return lines.Last(l => l.Length > 2);
        }

        static string[] Lines(string path)
        {
            // The running game still has the file open for writing.
            try
            {
                using var reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete));
                return reader.ReadToEnd().Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(l => l.TrimEnd('\r')).ToArray();
            }
            catch (IOException) { return Array.Empty<string>(); }
        }
    }
}
