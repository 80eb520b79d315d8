using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx.Logging;
using HarmonyLib;

namespace ValPerfMonitor {
    // Adds a timer to every mod patch on the methods of the loading steps, so
    // the loading tables can say which mod the time went to.
    internal static class LoadPatches {
        public struct Event { public string Step; public string Mod; public long Start; public double SelfMs; }
        /// <summary>
        /// The patch method mapped to its mod. Holding a key is what makes a patch count as timed.
        /// </summary>
        private static readonly Dictionary<MethodBase, string> ModOf = new Dictionary<MethodBase, string>();
        /// <summary>
        /// Never cleared, so a patch that was skipped, failed or disarmed is not tried again by a
        /// later Arm.
        /// </summary>
        private static readonly HashSet<MethodBase> Seen = new HashSet<MethodBase>();
        // One per timed patch execution, appended on the main thread only.
        private static readonly List<Event> Events = new List<Event>();
        private static Harmony _harmony;
        private static ModRegistry _registry;
        private static SafetyGuard _guard;
        private static ManualLogSource _log;
        private static string _monitorPrefix;
        /// <summary>
        /// Index into the three parallel arrays below; at most 64 timed calls can be nested.
        /// </summary>
        private static int _depth;
        private static readonly long[] PStart = new long[64];
        private static readonly long[] PNested = new long[64];
        private static readonly int[] PStepDepth = new int[64];
        /// <summary>
        /// With a Frequency of 10,000,000 this is 0.0001 ms per tick.
        /// </summary>
        private static readonly double MsPerTick = 1000.0 / Stopwatch.Frequency;

        public const string CsvHeader = "phase,time,step,mod,calls,seconds\n";
        public static bool Armed { get; private set; }
        public static int Timed => ModOf.Count;

        public static void Init(string harmonyId, string monitorGuid, ModRegistry registry, SafetyGuard guard, ManualLogSource log) {
            _harmony = new Harmony(harmonyId);
            _monitorPrefix = monitorGuid;
            _registry = registry;
            _guard = guard;
            _log = log;
        }

        // Puts a timer on every mod patch of every step method that is not
        // timed yet.  At the main menu this also marks the set as armed.
        public static bool Arm(bool atMainMenu) {
            if (_harmony == null || Armed) return false;
            // Set before patching, so after a main-menu arm every later call returns false at
            // once.
            if (atMainMenu) Armed = true;
            long t = Stopwatch.GetTimestamp();
            int before = ModOf.Count, skipped = 0, failed = 0;
            // Patches on the main menu's own methods are not timed.
            var menuPatches = MainMenuPatches();
            // A copy, so the step list can change while patching.
            foreach (var step in LoadSteps.Steps.ToList()) {
                var original = step.Key;
                // The main menu's own step methods are left alone.
                if (original.DeclaringType == typeof(FejdStartup)) continue;
                Patches info;
                try { info = Harmony.GetPatchInfo(original); } catch { continue; }
                if (info == null) continue;
                foreach (var patch in info.Prefixes.Concat(info.Postfixes).Concat(info.Finalizers)) {
                    var method = patch.PatchMethod;
                    // The monitor's own patches are recognised by their owner prefix and are never
                    // timed.
                    if (method == null || patch.owner.StartsWith(_monitorPrefix, StringComparison.Ordinal)) continue;
                    // Added before the checks, so a skipped patch is counted only once.
                    if (!Seen.Add(method)) continue;
                    if (menuPatches.Contains(method) || method.IsAbstract || method.ContainsGenericParameters || _guard.IsSkipped(method) || !_guard.Validate(method, atMainMenu)) { skipped++; continue; }
                    // Falls back to the Harmony owner id when no mod matches.
                    string mod = _registry.Resolve(method.DeclaringType?.Assembly, patch.owner)?.Name ?? patch.owner;
                    try {
                        _guard.Before('P', method);
                        // High priority so the timer wraps the mod's own
                        // prefixes; the finalizer's priority is low, so it
                        // runs last.
                        _harmony.Patch(method,
                            prefix: new HarmonyMethod(typeof(LoadPatches), nameof(Prefix)) { priority = Priority.First },
                            finalizer: new HarmonyMethod(typeof(LoadPatches), nameof(Finalizer)) { priority = Priority.Last });
                        // Recorded only after the timer attached.
                        ModOf[method] = mod;
                    } catch (Exception e) { failed++; _log.LogDebug($"Loading patch {Instrumenter.Describe(method)} not timed: {e.Message}"); }
                }
            }
            _guard.AllDone();
            int added = ModOf.Count - before;
            if (added > 0 || skipped + failed > 0)
                _log.LogInfo($"Timing {added} {(atMainMenu ? "more " : "")}mod patches on the loading steps, " +
                             $"so loading can be split by mod ({(Stopwatch.GetTimestamp() - t) * MsPerTick:0} ms" +
                             $"{(skipped + failed > 0 ? $"; {skipped} skipped as unsafe or main-menu patches, {failed} could not be timed" : "")}).");
            return true;
        }

        // Removes the timers from the timed mod patches on these methods.
        public static void Disarm(IEnumerable<MethodBase> originals) {
            if (_harmony == null) return;
            var removed = new List<MethodBase>();
            foreach (var original in originals) {
                Patches info;
                try { info = Harmony.GetPatchInfo(original); } catch { continue; }
                if (info == null) continue;
                foreach (var patch in info.Prefixes.Concat(info.Postfixes).Concat(info.Finalizers)) {
                    var method = patch.PatchMethod;
                    // Only patches this class timed are touched.
                    if (method == null || !ModOf.ContainsKey(method)) continue;
                    try { _harmony.Unpatch(method, HarmonyPatchType.All, _harmony.Id); removed.Add(method); } catch { }
                    // Removed even if the unpatch threw, so the patch stops counting as timed.
                    // Seen keeps it, so it is not re-armed.
                    ModOf.Remove(method);
                }
            }
            // Only the patches that were actually unpatched are passed on.
            HarmonyCopies.FreeUnused(removed, _log);
        }

        // Every patch method on the main menu's methods, transpilers included.
        private static HashSet<MethodBase> MainMenuPatches() {
            var menu = new HashSet<MethodBase>();
            try {
                foreach (var method in Harmony.GetAllPatchedMethods().Where(m => m.DeclaringType == typeof(FejdStartup))) {
                    var info = Harmony.GetPatchInfo(method);
                    if (info == null) continue;
                    foreach (var patch in info.Prefixes.Concat(info.Postfixes).Concat(info.Finalizers).Concat(info.Transpilers))
                        if (patch.PatchMethod != null) menu.Add(patch.PatchMethod);
                }
            } catch (Exception e) { _log.LogDebug("Could not list main menu patches: " + e.Message); }
            return menu;
        }

        // The state says whether this call is timed: only calls on the main
        // thread, and no deeper than the timing stack.
        private static void Prefix(out bool __state) {
            // The out state must be set on every path; the finalizer relies on it to know whether
            // to pop.
            __state = LoadSteps.OnMainThread && _depth < PStart.Length;
            if (!__state) return;
            // Clamped so a step depth past the end of DoneAtDepth still indexes it.
            int d = Math.Min(LoadSteps.Depth, LoadSteps.DoneAtDepth.Length - 1);
            // The nested-step counter at entry, so the finalizer can subtract what finished inside
            // this call.
            PStepDepth[_depth] = d; PNested[_depth] = LoadSteps.DoneAtDepth[d];
            PStart[_depth++] = Stopwatch.GetTimestamp();
        }

        private static void Finalizer(MethodBase __originalMethod, bool __state) {
            if (!__state) return;
            // A Harmony finalizer runs even when the patched method throws, so the depth is always
            // restored.
            int i = --_depth;
            long end = Stopwatch.GetTimestamp();
            // Time in timed steps that finished inside this call is not this
            // patch's own.
            long nestedStepTicks = LoadSteps.DoneAtDepth[PStepDepth[i]] - PNested[i];
            // This can come out slightly negative, so it is clamped to zero when stored.
            double selfMs = (end - PStart[i] - nestedStepTicks) * MsPerTick;
            if (selfMs < 0.5 && LoadSteps.InFrameStep) return;   // the per-frame steps run thousands of patches
            // After 20,000 events, further ones are dropped, but the depth has already been
            // restored.
            if (Events.Count >= 20000) return;                   // cap
            // The timer sits on the mod's patch, so __originalMethod here is that patch method,
            // which is the ModOf key.
            if (ModOf.TryGetValue(__originalMethod, out string mod))
                Events.Add(new Event { Step = LoadSteps.CurrentLabel ?? "outside the timed steps", Mod = mod,
                                       Start = PStart[i], SelfMs = Math.Max(0, selfMs) });
        }

        // Per step and mod over one run's recorded execution range.
        public static List<(string step, string mod, int calls, double selfSeconds)> Summarize(long from, long to) =>
            Events.Where(e => e.Start >= from && e.Start < to)
                  .GroupBy(e => (e.Step, e.Mod))
                  .Select(g => (g.Key.Step, g.Key.Mod, g.Count(), g.Sum(e => e.SelfMs) / 1000))
                  .OrderByDescending(x => x.Item4).ToList();

        /// <summary>
        /// Rows only; CsvHeader is written separately.
        /// </summary>
        public static string Csv(string phase, string when, List<(string step, string mod, int calls, double selfSeconds)> rows) {
            var sb = new StringBuilder();
            foreach (var (step, mod, calls, seconds) in rows)
                sb.Append(phase).Append(',').Append(when).Append(',')
                  .Append(ValPerfMonitor.Csv.Q(step)).Append(',')
                  .Append(ValPerfMonitor.Csv.Q(mod)).Append(',').Append(calls).Append(',')
                  .Append(ValPerfMonitor.Csv.F(seconds, "0.000")).Append('\n');
            return sb.ToString();
        }
    }
}
