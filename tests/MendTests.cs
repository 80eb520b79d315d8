using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace ValPerfMonitor.Tests
{
    /// <summary>
    /// Issue 13: values set under one name and read under another, and the slips that gave wrong results
    /// (startup split, live-object scans, the server's network rows, the play summary's flame-graph paths).
    /// </summary>
    public class MendTests
    {
        /// <summary>
        /// J18: the split named in the monitor's own config times the sample mod's methods (its slow start is in
        /// LoadTables); the slowest mods of the last launch are split too, but the monitor never is, neither by
        /// its GUID in the list nor as one of the slowest.
        /// </summary>
        [Fact]
        public void StartupSplitTimesTheNamedAndSlowestModsButNeverTheMonitor()
        {
            using var game = new Game();
            string sampleCfg = Path.Combine(game.Dir, "BepInEx", "config", "example.SampleMod.cfg");
            Directory.CreateDirectory(Path.GetDirectoryName(sampleCfg));
            // A first launch where the sample mod starts fast, so the monitor's two plug-ins are the slowest.
            File.WriteAllText(sampleCfg, "[Parts]\nSlow start ms = 0\n");
            game.Play("wait 3");
            var last = File.ReadAllLines(Path.Combine(game.Session, "startup_mods.csv")).Skip(1).Select(l => l.Split(',')[2]).ToList();
            Assert.Equal(new[] { "__valheimmods.ValPerfMonitor.Early", "valheimmods.ValPerfMonitor" }, last.Take(2).OrderBy(g => g, StringComparer.Ordinal));

            File.WriteAllText(sampleCfg, "[Parts]\nSlow start ms = 300\n");
            game.Cfg("[6 - Startup split]\nSplit startup of these mods = SampleMod, valheimmods.ValPerfMonitor\nSplit startup of the slowest mods = 2");
            var log = game.Play("wait 5");

            var split = Regex.Match(log, @"Splitting startup of: (.*)\.\r?\n");
            Assert.True(split.Success, log);
            Assert.Equal(new[] { "example.samplemod", "samplemod", "valagentbridge" }, split.Groups[1].Value.Split(", ").OrderBy(s => s, StringComparer.Ordinal));
            Assert.Contains("Startup split: timing ", log);
            Assert.DoesNotContain("was already loaded before the monitor started", log);
            var rows = File.ReadAllLines(Path.Combine(game.Session, "startup_methods.csv")).Skip(1).Select(l => l.Split(',')).ToList();
            Assert.DoesNotContain(rows, r => r[0].StartsWith("ValPerfMonitor"));
            var tables = Assert.Single(rows, r => r[0] == "SampleMod 1.0.0" && r[1] == "SampleModPlugin.LoadTables");
            Assert.InRange(double.Parse(tables[3], CultureInfo.InvariantCulture), 0.25, 5);
        }

        /// <summary>
        /// J3: after the 15 s rescan for new mod patches (Scan without callbacks or game systems), the live-object
        /// scan still adopts a mod object that appears later, with its Update.
        /// </summary>
        [Fact]
        public void LiveScanAfterThePatchRescanAdoptsANewModObjectsUpdate()
        {
            var log = new ManualLogSource("mendtest");
            var folder = Path.Combine(Path.GetTempPath(), "vpm-mend-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            var registry = new ModRegistry(8);
            var mod = registry.Resolve(typeof(LateModObject).Assembly, "test.mend.livescan");
            var instrumenter = new Instrumenter(new Harmony("valheimmods.ValPerfMonitor.mendtest"), registry, log,
                typeof(Plugin).Assembly, Array.Empty<string>(), new SafetyGuard(folder, log));
            GameObject go = null;
            try
            {
                instrumenter.Scan(true, false);     // at start-up: mod patches and Unity callbacks
                instrumenter.Scan(false, false);    // the rescan: new mod patches only
                go = new GameObject("late mod object");
                var late = go.AddComponent<LateModObject>();

                Assert.Equal(1, instrumenter.ScanLiveBehaviours(new UnityEngine.Object[] { late }));
                var source = Assert.Single(instrumenter.AllSources, s => s.Method.DeclaringType == typeof(LateModObject));
                Assert.Equal("Update", source.Kind);
                Assert.Same(mod, source.Mod);
            }
            finally
            {
                if (go != null) UnityEngine.Object.Destroy(go);
                try { Directory.Delete(folder, true); } catch (IOException) { }
            }
        }

        /// <summary>
        /// J36: the first row of server_network.csv divides its messages by the time since the server started, so
        /// its rates match the whole run's (the sample mod's ping once a second).
        /// </summary>
        [Fact]
        public void ServerNetworkFirstRowRatesMatchTheRun()
        {
            using var game = new Game();
            game.Play("wait 15", "--server --port " + Game.FreePort());
            string folder = Directory.GetDirectories(game.Root, "server_*").Single();
            var first = File.ReadAllLines(Path.Combine(folder, "server_network.csv")).Skip(1)
                            .Select(l => l.Split(',')).First(r => r[3] == "SampleMod_Ping");
            var total = File.ReadAllLines(Path.Combine(folder, "server_network_summary.csv")).Skip(1)
                            .Select(l => l.Split(',')).First(r => r[1] == "SampleMod_Ping");
            double Num(string s) => double.Parse(s, CultureInfo.InvariantCulture);
            // columns: time,uptime_s,kind,name,owner,sent_per_s,sent_kb_per_s,handled_per_s,...
            // Loose bounds, as a loaded machine delays the pings; counted over the wrong time the rate is ~60 times higher.
            Assert.InRange(Num(first[7]), Num(total[7]) * 0.4, Num(total[7]) * 2.5);
        }

        /// <summary>
        /// J13: the flame graphs the play summary names (slow spawns caught by a Trace block) exist at the path
        /// it prints, relative to the session folder.
        /// </summary>
        [Fact]
        public void PlaySummaryFlameGraphPathsExist()
        {
            using var game = new Game();
            game.Cfg("[2 - Measuring]\nWorld settle (seconds) = 1\nWarm-up after hooking (seconds) = 1\n" +
                     "[3 - Logging]\nFrame spike threshold ms = 100\n" +
                     "[8 - Full play recording]\nFull play recording on launch = true\nTiming minutes = 0\nAllocations minutes = 0\n" +
                     "Trace minutes = 0.3\nMemory census every (minutes) = 0");
            game.SampleModCfg("Slow Awake ms = 150");
            game.Play("world; wait 6; spawn SampleCrate; wait 2; spawn SampleCrate; wait 2; spawn SampleCrate; wait 8");

            string summary = File.ReadAllText(Path.Combine(game.Session, "play_summary.txt"));
            var paths = Regex.Matches(summary, @"\[([^\]\r\n]+\.speedscope\.json)\]").Select(m => m.Groups[1].Value).ToList();
            Assert.NotEmpty(paths);
            Assert.All(paths, p => Assert.True(File.Exists(Path.Combine(game.Session, p)), p + " does not exist"));
        }

        /// <summary>A mod's component that only appears once play is under way.</summary>
        private sealed class LateModObject : MonoBehaviour
        {
            private int _frames;
            private void Update() => _frames++;
        }
    }
}
