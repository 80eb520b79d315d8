/*
 * Two tests drive the monitor's internals directly in this process. The first patches a private
 * target with two prefixes under two owners, then has an AbTest take the other owner's prefix off
 * and put it back, checking call order, owner, priority and the crumb file each way. The second
 * fills StartupDetail's private static fields by reflection, hooks a helper class, and checks that
 * a throwing method and the caller that catches its exception are both recorded. The nested helper
 * classes write what ran into a shared list, which Call returns as one string.
 */
using System;
using System.Collections.Generic;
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
    /// The monitor's own patching through the HarmonyX stand-in (real Lib.Harmony patching in this process): the A/B
    /// test's take-off and put-back.
    /// </summary>
    public class HarmonyTests
    {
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
                // Priority.High puts this prefix ahead of the default-priority prefix below, so
                // one call records "mod monitor body".
                mod.Patch(run, prefix: new HarmonyMethod(modPrefix) { priority = Priority.High });
                stay.Patch(run, prefix: new HarmonyMethod(typeof(AbTarget), nameof(AbTarget.MonitorPrefix)));
                Assert.Equal("mod monitor body", AbTarget.Call());

                var registry = new ModRegistry(8);
                var entry = registry.Resolve(typeof(AbTarget).Assembly, mod.Id);
                var ab = new AbTest(entry.Name, typeof(AbTarget).FullName + ":" + nameof(AbTarget.Run), null, 0, null, null,
                    10f, 1, "t", registry, "valheimmods.ValPerfMonitor.ab", root, new ManualLogSource("test"));
                // A null Error means the constructor resolved the "Type:Method" target it was
                // given.
                Assert.Null(ab.Error);
                var crumb = Path.Combine(root, "ab-test-in-progress.txt");

                // TakeOff is private, so it is called by reflection; only the other owner's prefix
                // goes, and the prefix under the second Harmony id keeps running.
                typeof(AbTest).GetMethod("TakeOff", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(ab, null);
                Assert.Equal("monitor body", AbTarget.Call());
                Assert.DoesNotContain(Harmony.GetPatchInfo(run).Prefixes, p => p.PatchMethod == modPrefix);
                Assert.True(File.Exists(crumb));

                ab.PutBack();
                Assert.Equal("mod monitor body", AbTarget.Call());
                // The prefix must return under its first owner's id and with its first priority,
                // so that it again runs before the other prefix, as the call result above shows.
                var back = Assert.Single(Harmony.GetPatchInfo(run).Prefixes, p => p.PatchMethod == modPrefix);
                Assert.Equal(mod.Id, back.owner);
                Assert.Equal(Priority.High, back.priority);
                Assert.False(File.Exists(crumb));
            }
            finally
            {
                // Each owner removes its own patches, so the static Run is left unpatched for
                // later code in the same process.
                mod.UnpatchSelf();
                stay.UnpatchSelf();
                try { Directory.Delete(root, true); } catch (IOException) { }
            }
        }

        /// <summary>
        /// J18: a split startup method that throws still leaves the timers' stack, so it and the mod method
        /// that caught its exception are both recorded.
        /// </summary>
        [Fact]
        public void StartupSplitRecordsAMethodThatThrowsAndItsCaller()
        {
            var root = Path.Combine(Path.GetTempPath(), "vpm-split-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            var log = new ManualLogSource("test");
            // Hook and Finish read these private static fields, so all of them are set before Hook
            // is called.
            void Set(string field, object value) => typeof(StartupDetail).GetField(field, BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, value);
            Set("_log", log);
            Set("_harmony", new Harmony("test.startupsplit"));
            Set("_guard", new SafetyGuard(root, log));
            Set("_wanted", new HashSet<string>());
            Set("_mainThread", Environment.CurrentManagedThreadId);
            Set("_active", true);
            try
            {
                typeof(StartupDetail).GetMethod("Hook", BindingFlags.Static | BindingFlags.NonPublic)
                    .Invoke(null, new object[] { typeof(SplitTarget).Assembly, new[] { typeof(SplitTarget) }, "TestMod 1.0", "test.mod" });
                // Parse throws and Load catches, so Parse's timer must still close on the
                // exception for both methods to be recorded once.
                SplitTarget.Load();
                StartupDetail.Finish();
                // Ordinal sorting makes the check independent of the order in which Results lists
                // the two methods.
                Assert.Equal(new[] { "SplitTarget.Load", "SplitTarget.Parse" }, StartupDetail.Results.Select(m => m.Name).OrderBy(n => n, StringComparer.Ordinal));
                Assert.All(StartupDetail.Results, m => Assert.Equal(1, m.Calls));
            }
            finally { try { Directory.Delete(root, true); } catch (IOException) { } }
        }

        private static class SplitTarget
        {
            /// <summary>
            /// NoInlining keeps each of these methods a real call, so the JIT cannot fold it into
            /// its caller and bypass the patch on it.
            /// </summary>
            [MethodImpl(MethodImplOptions.NoInlining)]
            internal static void Load() { try { Parse(); } catch (FormatException) { } }

            [MethodImpl(MethodImplOptions.NoInlining)]
            internal static void Parse() => throw new FormatException("bad table");
        }

        private static class AbTarget
        {
            /// <summary>
            /// The prefixes and the body all append here, and Call clears the list first, so each
            /// result holds one call's order only.
            /// </summary>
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
