using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx.Logging;
using HarmonyLib;
using Xunit;

namespace ValPerfMonitor.Tests
{
    /// <summary>
    /// The monitor's own patching through the HarmonyX stand-in (real Lib.Harmony patching in this process): the probes,
    /// the A/B test's take-off and put-back, and the asset clean-up's transpiler.
    /// </summary>
    public class HarmonyTests
    {
        /// <summary>
        /// J3: a probe, attached as Instrumenter attaches it (Probe's prefix first, its finalizer last), charges a patched
        /// method with its own time and its mod's patch, leaves a nested probed call out of the caller's time, and still
        /// closes its level when the method throws.
        /// </summary>
        [Fact]
        public void ProbeTimesAPatchedMethodThroughItsPrefixAndFinalizer()
        {
            var outer = typeof(ProbeTargets).GetMethod(nameof(ProbeTargets.Outer), BindingFlags.Static | BindingFlags.NonPublic);
            var inner = typeof(ProbeTargets).GetMethod(nameof(ProbeTargets.Inner), BindingFlags.Static | BindingFlags.NonPublic);
            var throws = typeof(ProbeTargets).GetMethod(nameof(ProbeTargets.Throws), BindingFlags.Static | BindingFlags.NonPublic);
            var mod = new Harmony("test.probe.mod");
            var monitor = new Harmony("valheimmods.ValPerfMonitor.probetest");
            try
            {
                // Another mod's patch on Outer, then the probes the way Instrumenter.PatchProbe puts them on.
                mod.Patch(outer, postfix: new HarmonyMethod(typeof(ProbeTargets), nameof(ProbeTargets.ModPostfix)));
                foreach (var m in new[] { outer, inner, throws })
                    monitor.Patch(m,
                        prefix: new HarmonyMethod(Probe.PrefixMethod) { priority = Priority.First },
                        postfix: null, transpiler: null,
                        finalizer: new HarmonyMethod(Probe.FinalizerMethod) { priority = Priority.Last }, ilmanipulator: null);
                int outerId = Probe.Register(outer, 0), innerId = Probe.Register(inner, 0), throwsId = Probe.Register(throws, 0);

                Probe.MainThreadId = Environment.CurrentManagedThreadId;
                Probe.Mode = CaptureMode.Timing;
                Probe.ChildOverheadFx = 0;
                // Warm-up, as after hooking: the first calls compile the patched methods.
                ProbeTargets.Outer();
                Assert.Throws<InvalidOperationException>(() => ProbeTargets.Throws());
                Probe.CommitSources(false);
                Probe.Recording = true;
                for (int i = 0; i < 5; i++) ProbeTargets.Outer();
                Assert.Throws<InvalidOperationException>(() => ProbeTargets.Throws());
                Probe.Recording = false;
                Probe.CommitSources(true);

                Assert.True(Probe.Idle, "a level stayed open");
                Assert.Equal(5L, Probe.SourceCalls[outerId]);
                Assert.Equal(5L, Probe.SourceCalls[innerId]);
                Assert.Equal(1L, Probe.SourceCalls[throwsId]);
                double Ms(int id) => Probe.SourceSelf[id] * 1000.0 / Stopwatch.Frequency / Probe.SourceCalls[id];
                // Outer: its own 2 ms and the mod's 1 ms postfix, without Inner's 10 ms.
                Assert.InRange(Ms(outerId), 2.9, 8);
                Assert.InRange(Ms(innerId), 9.9, 100);
                Assert.InRange(Ms(throwsId), 0.9, 100);
            }
            finally
            {
                Probe.Recording = false;
                monitor.UnpatchSelf();
                mod.UnpatchSelf();
            }
        }

        /// <summary>
        /// J32: the A/B test takes another mod's prefix off a method and puts it back under its owner with its priority,
        /// so it runs before the monitor's own prefix again; the crumb file is there only while it is off.
        /// </summary>
        [Fact]
        public void AbTestPutsAnotherOwnersPatchBackWithItsPriority()
        {
            var run = typeof(AbTarget).GetMethod(nameof(AbTarget.Run), BindingFlags.Static | BindingFlags.NonPublic);
            var modPrefix = typeof(AbTarget).GetMethod(nameof(AbTarget.ModPrefix), BindingFlags.Static | BindingFlags.NonPublic);
            var mod = new Harmony("test.ab.othermod");
            var stay = new Harmony("valheimmods.ValPerfMonitor.abstay");
            var root = Path.Combine(Path.GetTempPath(), "vpm-ab-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(root);
            try
            {
                mod.Patch(run, prefix: new HarmonyMethod(modPrefix) { priority = Priority.High });
                stay.Patch(run, prefix: new HarmonyMethod(typeof(AbTarget), nameof(AbTarget.MonitorPrefix)));
                Assert.Equal("mod monitor body", AbTarget.Call());

                var registry = new ModRegistry(8);
                var entry = registry.Resolve(typeof(AbTarget).Assembly, mod.Id);
                var ab = new AbTest(entry.Name, typeof(AbTarget).FullName + ":" + nameof(AbTarget.Run), null, 0, null, null,
                    10f, 1, "t", registry, "valheimmods.ValPerfMonitor.ab", root, new ManualLogSource("test"));
                Assert.Null(ab.Error);
                var crumb = Path.Combine(root, "ab-test-in-progress.txt");

                typeof(AbTest).GetMethod("TakeOff", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(ab, null);
                Assert.Equal("monitor body", AbTarget.Call());
                Assert.DoesNotContain(Harmony.GetPatchInfo(run).Prefixes, p => p.PatchMethod == modPrefix);
                Assert.True(File.Exists(crumb));

                ab.PutBack();
                Assert.Equal("mod monitor body", AbTarget.Call());
                var back = Assert.Single(Harmony.GetPatchInfo(run).Prefixes, p => p.PatchMethod == modPrefix);
                Assert.Equal(mod.Id, back.owner);
                Assert.Equal(Priority.High, back.priority);
                Assert.False(File.Exists(crumb));
            }
            finally
            {
                mod.UnpatchSelf();
                stay.UnpatchSelf();
                try { Directory.Delete(root, true); } catch (IOException) { }
            }
        }

        /// <summary>
        /// J27: AssetCleanup's transpiler rewrites Game.CollectResources so that Unity's AsyncOperation of the clean-up is
        /// kept (the run is timed until Unity is done).
        /// </summary>
        [Fact]
        public void AssetCleanupTranspilerAppliesToCollectResources()
        {
            const string id = "valheimmods.ValPerfMonitor.assetcleanup.test";
            var collect = AccessTools.Method(typeof(global::Game), "CollectResources", new[] { typeof(bool) });
            var log = new ManualLogSource("test");
            var lines = new List<string>();
            log.LogEvent += (_, e) => lines.Add(e.Data?.ToString());
            var go = new UnityEngine.GameObject("test game");
            var before = global::Game.instance;
            try
            {
                AssetCleanup.Attach(id, log);
                Assert.Empty(lines);
                var transpiler = Assert.Single(Harmony.GetPatchInfo(collect).Transpilers, p => p.owner == id);
                Assert.Equal(typeof(AssetCleanup), transpiler.PatchMethod.DeclaringType);

                go.AddComponent<global::Game>().CollectResources(false);
                Assert.NotNull(AssetCleanup.Current);
                Assert.NotNull(AssetCleanup.Current.Op);
            }
            finally
            {
                new Harmony(id).UnpatchSelf();
                AssetCleanup.Current = null;
                UnityEngine.Object.DestroyImmediate(go);
                global::Game.instance = before;
            }
        }

        private static class ProbeTargets
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            internal static void Outer()
            {
                Spin(2);
                Inner();
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            internal static void Inner() => Spin(10);

            [MethodImpl(MethodImplOptions.NoInlining)]
            internal static void Throws()
            {
                Spin(1);
                throw new InvalidOperationException("on purpose");
            }

            internal static void ModPostfix() => Spin(1);

            private static void Spin(double ms)
            {
                long end = Stopwatch.GetTimestamp() + (long)(ms * Stopwatch.Frequency / 1000);
                while (Stopwatch.GetTimestamp() < end) { }
            }
        }

        private static class AbTarget
        {
            private static readonly List<string> Order = new List<string>();

            internal static string Call()
            {
                Order.Clear();
                Run();
                return string.Join(" ", Order);
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            internal static void Run() => Order.Add("body");

            internal static void ModPrefix() => Order.Add("mod");

            internal static void MonitorPrefix() => Order.Add("monitor");
        }
    }
}
