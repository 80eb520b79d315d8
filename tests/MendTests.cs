using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace ValPerfMonitor.Tests
{
    /// <summary>
    /// Issue 13: values set under one name and read under another, and the slips that gave wrong results
    /// (startup split, live-object scans).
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
            // A first launch where the sample mod starts fast, so the monitor's two plug-ins are the slowest.
            game.SampleModCfg("Slow start ms = 0");
            game.Play("wait 3");
            var last = File.ReadAllLines(Path.Combine(game.Session, "startup_mods.csv")).Skip(1).Select(l => l.Split(',')[2]).ToList();
            Assert.Equal(new[] { "__valheimmods.ValPerfMonitor.Early", "valheimmods.ValPerfMonitor" }, last.Take(2).OrderBy(g => g, StringComparer.Ordinal));

            game.SampleModCfg("Slow start ms = 300");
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

        /// <summary>A mod's component that only appears once play is under way.</summary>
        private sealed class LateModObject : MonoBehaviour
        {
            private int _frames;
            private void Update() => _frames++;
        }
    }
}
