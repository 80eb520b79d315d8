using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using Xunit;

namespace ValPerfMonitor.Tests
{
    /// <summary>Recording in a world, played through the host: the launch capture, probes, Trace and
    /// Allocations captures with their spikes, load times and memory checks.</summary>
    public class RecordingTests
    {

        // The world each test makes anew (saves stay in the test's own game folder).
        const string World = "RecordingTests";

        /// <summary>
        /// J2 and J3: once the world has settled the launch recording starts with the run label; the
        /// probes go on one a frame with a tiny hooking budget, "Extra methods to measure" adds
        /// a mod's and a game method (and names a bad entry), "Excluded mod GUIDs" leaves the bridge
        /// unmeasured; the capture's files fill, and at the end its report and the run history in the root; a
        /// Baseline then takes the probes off and frees Harmony's copies of the methods.
        /// </summary>
        [Fact]
        public void LaunchRecordingMeasuresTheConfiguredMethodsAndSavesItsFiles()
        {
            using var game = new Game();
            game.Cfg("[1 - General]\nRun label = launch\nExcluded mod GUIDs = valagentbridge\n" + Game.Quick +
                "\nHooking budget ms per frame = 0.01\nFast hooking budget ms per frame = 0.01" +   // the first round takes the larger
                "\nExtra methods to measure = SampleMod.SampleModPlugin:Spin, ZDOMan:FindSectorObjects, No.Such:Type" +
                "\n[3 - Logging]\nInterval seconds = 2");
            game.SampleModCfg("Slow start ms = 0");
            var log = game.Play($"world {World}; wait 9; tool perf/start_capture {{\"mode\":\"Baseline\"}}; wait 1");

            Assert.Contains("Capture 1 started: Timing (launch).", log);
            Assert.Contains("Extra method 'No.Such:Type': type not found", log);
            var hooking = Regex.Match(log, @"Hooking took [\d.]+ s over (\d+) frames: (\d+) probes attached");
            Assert.True(hooking.Success, "hooking line");
            // A budget smaller than any one attach: one probe per frame.
            Assert.True(int.Parse(hooking.Groups[1].Value) >= int.Parse(hooking.Groups[2].Value), "the hooking budget spreads the probes over frames");
            Assert.Matches(@"Measuring \d+ methods: 1 mods, \d+ game systems", log);   // the bridge is excluded
            Assert.Matches(@"Capture 1 \(Timing\) saved: [\d.]+ FPS, .* report: .*01_Timing_launch.report\.html", log);
            Assert.Matches(@"All probes removed\.\r?\n.*Freed Harmony's copies of [1-9]\d* methods the probes were on", log);
            Assert.DoesNotContain("Harmony is not as expected", log);

            string cap = Capture(game, "01_Timing_launch");
            Assert.True(Rows(cap, "frames.csv").Length >= 2);
            Assert.Contains(Rows(cap, "timeline.csv"), r => r.Contains(",mod,SampleMod,example.SampleMod,"));
            Assert.Contains(Rows(cap, "network.csv"), r => r.Contains(",routed,SampleMod_Ping,SampleMod,"));
            var owners = Rows(cap, "summary_owners.csv");
            Assert.Contains(owners, r => r.Contains(",mod,SampleMod,example.SampleMod,"));
            Assert.Contains(owners, r => r.Contains(",game,Game: ZNetScene,"));
            Assert.DoesNotContain(owners, r => r.Contains("[lib] ValPerfMonitor"));   // the monitor's own transpiler
            int measured = Col(owners[0].Split(','), "measured_methods");
            Assert.Equal("0", owners.Single(r => r.Contains(",mod,ValAgentBridge,")).Split(',')[measured]);   // listed, not measured
            var methods = Rows(cap, "summary_methods.csv");
            Assert.Contains(methods, r => r.StartsWith("SampleMod,mod,Extra,SampleModPlugin.Spin,"));
            Assert.Contains(methods, r => r.StartsWith("Game: ZDOMan,game,Game,ZDOMan.FindSectorObjects,"));
            Assert.DoesNotContain(methods, r => r.Contains("MainThreadDispatcher"));
            Assert.True(File.Exists(Path.Combine(cap, "summary_network.csv")));
            Assert.Contains("<html", File.ReadAllText(Path.Combine(cap, "report.html")));

            var runs = File.ReadAllLines(Path.Combine(game.Root, "runs.csv"));
            Assert.Equal(3, runs.Length);
            Assert.Contains(",1,Timing,launch,", runs[1]);
            using (var run = JsonDocument.Parse(File.ReadAllLines(Path.Combine(game.Root, "runs.jsonl"))[0]))
                Assert.Equal("launch", run.RootElement.GetProperty("label").GetString());
            Assert.True(File.Exists(Path.Combine(game.Root, "compare.html")));
        }

        /// <summary>
        /// J9, J11 and J10: a Trace capture started through the bridge turns the frame where a dozen
        /// slow-waking objects spawn into a spike in spikes.csv (cause, top owners) and a flame graph
        /// named in it; an Allocations capture then gives the sample mod's garbage per method, with how
        /// sure each figure is.
        /// </summary>
        [Fact]
        public void TraceNamesSpikeFlameGraphsAndAllocationsGivesGarbagePerMethod()
        {
            using var game = new Game();
            game.Cfg("[1 - General]\nRecord on launch = false\n" + Game.Quick + "\n[3 - Logging]\nFrame spike threshold ms = 40");
            game.SampleModCfg("Slow start ms = 0\nPatch garbage KB = 8\nSlow Awake ms = 8");
            var log = game.Play($"wait 1; world {World}; wait 6; tool perf/start_capture {{\"label\":\"t\",\"mode\":\"Trace\"}}; wait 3; " +
                "spawn SampleCrate 12; wait 1; tool perf/stop_capture; tool perf/start_capture {\"mode\":\"Allocations\"}; wait 4; tool perf/stop_capture");

            Assert.Contains("Capture 1 started: Trace (t).", log);
            Assert.Contains("Capture 2 started: Allocations.", log);
            Assert.Matches(@"Slow frames: [1-9]\d* \(", log);

            // The spawn frame: 12 objects of 8 ms each, in the game's object creation.
            string trace = Capture(game, "01_Trace_t");
            var spikes = Rows(trace, "spikes.csv");
            var header = spikes[0].Split(',');
            var spike = spikes.Skip(1).Select(r => Regex.Split(r, ",(?=(?:[^\"]*\"[^\"]*\")*[^\"]*$)"))
                .Where(c => c[Col(header, "likely_cause")].Contains("objects loaded/unloaded ("))
                .OrderByDescending(c => Num(c[Col(header, "frame_ms")])).FirstOrDefault();
            Assert.NotNull(spike);
            Assert.True(Num(spike[Col(header, "frame_ms")]) >= 90);
            Assert.Matches(@"\+ Game: ZNetScene \(\d+\.\d ms\)$", spike[Col(header, "likely_cause")]);
            Assert.Equal("Game: ZNetScene", spike[Col(header, "top_owner")]);
            Assert.True(Num(spike[Col(header, "top_ms")]) >= 80);
            Assert.Contains("SampleMod", new[] { spike[Col(header, "second_owner")], spike[Col(header, "third_owner")] });
            string file = spike[Col(header, "trace_file")];
            Assert.Matches(@"^traces/frame_[\d.]+s_\d+ms\.speedscope\.json$", file);
            using (var flame = JsonDocument.Parse(File.ReadAllText(Path.Combine(trace, file))))
            {
                var frames = flame.RootElement.GetProperty("shared").GetProperty("frames").EnumerateArray().Select(f => f.GetProperty("name").GetString()).ToList();
                Assert.Contains(frames, n => n.EndsWith("ZNetScene.CreateObject"));
                Assert.True(flame.RootElement.GetProperty("profiles")[0].GetProperty("events").GetArrayLength() > 10);
            }

            // Garbage: the patch's 8 KB array each frame, exact on this runtime.
            Assert.Matches(@"\d+\.\d+ KB/frame  SampleMod  \[exact\]", log);
            string alloc = Capture(game, "02_Allocations");
            var rows = Rows(alloc, "summary_methods.csv");
            var cols = rows[0].Split(',');
            var patch = rows.Single(r => r.StartsWith("SampleMod,mod,Postfix,SampleModPlugin.GameUpdatePostfix,Game.Update,")).Split(',');
            double perCall = Num(patch[Col(cols, "avg_bytes_per_call")]);
            Assert.InRange(perCall, 8192, 8192 + 512);
            Assert.Equal("exact", patch[Col(cols, "how_sure")]);
        }

        /// <summary>
        /// J17 and J16: start-up, world load and logout are timed into the root's CSVs and the log, their
        /// steps (and the mod patches on them) into load_steps.csv and load_step_mods.csv; a memory check
        /// in the world fills memory.csv and memory_by_mod.csv; the panel's "Load times &amp; memory" tab
        /// and perf/load_times show them.
        /// </summary>
        [Fact]
        public void LoadTimesAndMemoryChecksAreRecordedAndShown()
        {
            using var game = new Game();
            game.Cfg("[1 - General]\nRecord on launch = false\n[3 - Logging]\nLeak check every (seconds) when not recording = 10");
            game.SampleModCfg("Slow start ms = 0");
            // The first memory check comes 30 s into the session.
            var log = game.Play($"wait 1; world {World}; wait 31; key F11; click Load times; screen; key F11; logout; wait 1; tool perf/load_times");
            string session = Path.GetFileName(game.Session);

            Assert.Matches(@"Startup: [\d.]+ s from launch to a settled main menu", log);
            Assert.Matches(@"World load: player in the world after [\d.]+ s, loading screen gone after", log);
            Assert.Matches(@"Logout: back at the main menu after [\d.]+ s\.", log);
            Assert.StartsWith(session + ",", Rows(game.Root, "startup_times.csv")[1]);
            Assert.StartsWith(session + ",", Rows(game.Root, "logout_times.csv")[1]);
            var world = Rows(game.Root, "world_load_times.csv");
            Assert.StartsWith("session,time,world,", world[0]);
            Assert.Matches($@"^{session},[\d:]+,{World},[\d.]+,[\d.]+,[\d.]+,", world[1]);

            var steps = Rows(game.Session, "load_steps.csv");
            Assert.Contains(steps, r => r.StartsWith("startup,") && r.Contains("(FejdStartup.Awake)"));
            Assert.Contains(steps, r => r.StartsWith("world load,") && r.Contains("(ZNet.LoadWorld)"));
            Assert.Contains(steps, r => r.StartsWith("logout,") && r.Contains("(ZNetScene.Shutdown)"));
            Assert.Contains(Rows(game.Session, "load_step_mods.csv"), r => r.StartsWith("world load,") && r.Contains("(ZNetScene.Awake),SampleMod,1,"));

            var memory = Rows(game.Session, "memory.csv");
            Assert.StartsWith("time,session_s,in_world,where,objects_loaded,", memory[0]);
            Assert.Matches(@"^[\d:]+,\d+,1,[A-Za-z]+,\d+,", memory[1]);
            var byMod = Rows(game.Session, "memory_by_mod.csv");
            Assert.Contains(byMod, r => r.Contains(",Valheim,"));
            Assert.Contains(byMod, r => r.Contains(",SampleMod,"));

            string tab = log.Substring(log.IndexOf("Run a test  Live view"));
            Assert.Contains("Load times & memory", tab);
            Assert.Matches(@"World loads this session\n.*\n[\d:]+  [\d.]+ s  ", tab.Replace("\r", ""));
            Assert.Contains("Memory (leak check)", tab);
            Assert.Matches(@"Objects loaded around you  \d+", tab);

            var json = log.Split('\n').Last(l => l.StartsWith("{\"success\":true,\"startupDone\":true"));
            using var times = JsonDocument.Parse(json);
            Assert.Equal(1, times.RootElement.GetProperty("worldLoads").GetArrayLength());
            Assert.Contains(times.RootElement.GetProperty("slowestMods").EnumerateArray(), m => m.GetProperty("Name").GetString() == "SampleMod 1.0.0");
        }

        /// <summary>
        /// J16's leak rule: hidden game objects piling up while the loaded world stays about the same
        /// give the "Possible leak" warning and toast (once, until they grow a quarter more); the same
        /// growth inside locations, or at another spot, is no leak; a jump in materials is only called a
        /// leak once the game's asset clean-up has run in between, and never while exploring.
        /// </summary>
        [Fact]
        public void LeakRuleWarnsOfHiddenObjectsAndMaterialsOnlyWhenNothingElseExplainsThem()
        {
            var culture = System.Globalization.CultureInfo.CurrentCulture;
            System.Globalization.CultureInfo.CurrentCulture = System.Globalization.CultureInfo.InvariantCulture;   // "29,900"
            try { LeakRuleCases(); }
            finally { System.Globalization.CultureInfo.CurrentCulture = culture; }
        }

        static void LeakRuleCases()
        {
            var logs = new System.Collections.Generic.List<(BepInEx.Logging.LogLevel Level, string Text)>();
            var source = new BepInEx.Logging.ManualLogSource("ValPerfMonitor");
            source.LogEvent += (_, e) => logs.Add((e.Level, e.Data.ToString()));
            var plugin = (Plugin)System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(typeof(Plugin));
            typeof(BepInEx.BaseUnityPlugin).GetField("<Logger>k__BackingField", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
                .SetValue(plugin, source);
            MemoryTracker.Sample At(double s, int objects, int gameObjects, int inLocations = 100, int materials = 1000, float x = 0)
                => new MemoryTracker.Sample { SessionSeconds = s, InWorld = true, Instances = objects, GameObjects = gameObjects, LocationObjects = inLocations, Materials = materials, X = x, Z = 0 };
            string[] Warnings() => logs.Where(l => l.Level == BepInEx.Logging.LogLevel.Warning).Select(l => l.Text).ToArray();

            // Hidden game objects: 900 -> 29,900 outside locations, loaded world objects 600 -> 620.
            var alarms = new Alarms(plugin);
            var all = new System.Collections.Generic.List<MemoryTracker.Sample> { At(60, 600, 1000) };
            all.Add(At(660, 620, 30000)); alarms.CheckLeak(all[1], all);
            var warning = Assert.Single(Warnings());
            Assert.StartsWith("Possible leak: Game objects: 900 -> 29,900 in 10 min, while loaded world objects stayed about the same (600 -> 620).", warning);
            Assert.StartsWith("Possible leak: Hidden game objects piling up: 900 -> 29,900.", plugin.Toast);
            all.Add(At(720, 610, 33000)); alarms.CheckLeak(all[2], all);     // 10 % more: no repeat
            all.Add(At(780, 610, 40000)); alarms.CheckLeak(all[3], all);     // 33 % more: warned again
            Assert.Equal(2, Warnings().Length);

            // The same growth in locations, or in another part of the world, is no leak.
            logs.Clear();
            alarms = new Alarms(plugin);
            all = new System.Collections.Generic.List<MemoryTracker.Sample> { At(60, 600, 1000), At(660, 620, 30000, inLocations: 29100), At(700, 620, 30000, x: 500) };
            alarms.CheckLeak(all[1], all);
            alarms.CheckLeak(all[2], all);
            Assert.Empty(Warnings());
            Assert.Contains(logs, l => l.Text.StartsWith("Game objects: 1,000 -> 30,000 in 10 min. Not a leak: 29,000 of them are in locations"));

            // Materials 1,000 -> 3,000: waiting while no asset clean-up ran in between, a leak once one has.
            logs.Clear();
            alarms = new Alarms(plugin);
            all = new System.Collections.Generic.List<MemoryTracker.Sample> { At(60, 600, 1000), At(660, 600, 1000, materials: 3000) };
            alarms.CheckLeak(all[1], all);
            Assert.Empty(Warnings());
            Assert.Contains(logs, l => l.Text.StartsWith("Materials: 1,000 -> 3,000 in 10 min. Not called a leak yet"));
            AssetCleanup.DoneAtSession.Add(300);
            try
            {
                alarms.CheckLeak(all[1], all);
                Assert.StartsWith("Possible leak: Materials: 1,000 -> 3,000 in 10 min", Assert.Single(Warnings()));
                Assert.StartsWith("Possible leak: Materials piling up: 1,000 -> 3,000.", plugin.Toast);

                // While exploring, new locations' materials are only noted, at the next check too.
                logs.Clear();
                alarms = new Alarms(plugin);
                all = new System.Collections.Generic.List<MemoryTracker.Sample> { At(60, 600, 1000), At(660, 600, 30000, inLocations: 29100, materials: 3000) };
                alarms.CheckLeak(all[1], all);
                alarms.CheckLeak(all[1], all);
                Assert.Empty(Warnings());
                Assert.Single(logs, l => l.Text.StartsWith("Materials: 1,000 -> 3,000 in 10 min while exploring"));
            }
            finally { AssetCleanup.DoneAtSession.Remove(300); }
        }

        static string Capture(Game game, string name)
            => Directory.GetDirectories(game.Session).Single(d => Path.GetFileName(d) == name);

        static string[] Rows(string folder, string file) => File.ReadAllLines(Path.Combine(folder, file)).Where(l => l.Length > 0).ToArray();

        static double Num(string s) => double.Parse(s, System.Globalization.CultureInfo.InvariantCulture);

        static int Col(string[] header, string name)
        {
            int i = System.Array.IndexOf(header, name);
            Assert.True(i >= 0, "column " + name);
            return i;
        }
    }
}
