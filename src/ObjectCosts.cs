/*
 * Times the game's per-frame loop methods for one fixed window and reports the cost per in-world
 * object and per prefab. The constructor picks the methods to hook, and the caller then drives
 * Tick repeatedly through the phases: hooking, warmup, measuring, unhooking and done. The static
 * Enter prefix and Leave finalizer run on every hooked call and share static state: a call stack,
 * start times, child-time sums and one accumulator per (object, method). Because that state is
 * static, only the instance stored in _cur may own it between Begin and End. Summarize turns the
 * accumulators into ObjectRow and PrefabRow lists, and Csv writes those lists out.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace ValPerfMonitor
{
    /// <summary>
    /// One window of measurement that splits the game's per-frame loops by the object they run on.
    ///
    /// Every per-frame loop method (Update/FixedUpdate/LateUpdate/CustomUpdate/CustomFixedUpdate/
    /// CustomLateUpdate/UpdateAI) on a Component type that the instrumenter already hooked gets a prefix
    /// and a finalizer; the time is kept per (object, method), child time is subtracted, and the result
    /// is grouped by the owning network object (or root) and by prefab.
    /// </summary>
    internal sealed class ObjectCosts
    {
        public ObjectCosts(float seconds, Instrumenter instrumenter, ModRegistry registry, SafetyGuard guard, string harmonyId, ManualLogSource log)
        {
            // The window is forced into the 5 to 120 second range, so a request of 2 seconds
            // measures 5.
            Seconds = Mathf.Clamp(seconds, 5f, 120f);
            _registry = registry;
            _guard = guard;
            _log = log;
            _harmony = new Harmony(harmonyId);

            foreach (SourceInfo s in instrumenter.AllSources)
            {
                // Only sources the instrumenter has already hooked (FirstHookSeq at least 0) and
                // non-static MethodInfo targets qualify, because Enter attributes time to the
                // instance.
                if (s.FirstHookSeq < 0 || !(s.Method is MethodInfo m) || m.IsStatic)
                    continue;
                string name = m.Name;
                if (!LoopNames.Contains(name))
                    continue;
                // Sources of kind "Game" qualify, as do sources whose kind is itself one of the
                // loop names.
                if (s.Kind != "Game" && !LoopNames.Contains(s.Kind))
                    continue;
                Type dt = m.DeclaringType;
                // The declaring type must derive from Component so that Enter can cast the
                // instance, and methods the guard marks as skipped are never patched.
                if (dt == null || !typeof(Component).IsAssignableFrom(dt) || _guard.IsSkipped(m))
                    continue;
                _toHook.Enqueue(m);
            }
            // When nothing qualifies, Error is set here, but the phase stays Hooking, so Tick
            // still runs through to Done with zero methods timed.
            if (_toHook.Count == 0)
                Error = "no per-frame methods to time yet: the monitor attaches its probes a few seconds after entering a world; try again once a recording has run";
        }

        public static ObjectCosts Running;
        public static ObjectCosts Last;
        public const string CaptureLabel = "object costs";

        public readonly float Seconds;
        public readonly List<ObjectRow> Objects = new List<ObjectRow>();
        public readonly List<PrefabRow> Prefabs = new List<PrefabRow>();
        public string Error;
        public int MethodsTimed, Frames;
        public double TotalMs;
        public bool Done => _phase == Phase.Done;
        public string Status
        {
            get
            {
                switch (_phase)
                {
                    case Phase.Hooking: return "Object costs: attaching timers (" + _toHook.Count + " left)";
                    case Phase.Warmup: return "Object costs: warming up";
                    case Phase.Measuring:
                        // Clamped at zero: overshoot past the window beats reading negative.
                        return string.Format("Object costs: measuring, {0:0} s left", Math.Max(0f, _phaseUntil - Time.realtimeSinceStartup));
                    case Phase.Unhooking: return "Object costs: removing timers";
                    default: return "Object costs: done";
                }
            }
        }

        private readonly Harmony _harmony;
        private readonly SafetyGuard _guard;
        private readonly ManualLogSource _log;
        private readonly ModRegistry _registry;
        private readonly Queue<MethodInfo> _toHook = new Queue<MethodInfo>();
        private readonly List<MethodInfo> _hooked = new List<MethodInfo>();
        private readonly List<MethodInfo> _unhooked = new List<MethodInfo>();
        private Phase _phase;
        private float _phaseUntil;
        private long _measureStart;

        private static ObjectCosts _cur;
        private static bool _measuring;
        private static int _depth;

        private static readonly Dictionary<MethodBase, int> MethodIndex = new Dictionary<MethodBase, int>();
        private static readonly List<MethodBase> Methods = new List<MethodBase>();
        private static readonly Dictionary<long, Acc> Accs = new Dictionary<long, Acc>();
        private static Acc[] _stack = new Acc[64];
        private static long[] _start = new long[64];
        private static long[] _child = new long[64];

        private static readonly HashSet<string> LoopNames = new HashSet<string>
        {
            "Update", "LateUpdate", "FixedUpdate", "CustomUpdate", "CustomFixedUpdate", "CustomLateUpdate", "UpdateAI"
        };

        /// <summary>
        /// The prefix runs at priority 800 and the finalizer at 0, which puts the timer outside
        /// most other patches on the same method, so their cost counts toward the object.
        /// </summary>
        private static readonly HarmonyMethod Prefix = new HarmonyMethod(AccessTools.Method(typeof(ObjectCosts), "Enter")) { priority = 800 };
        private static readonly HarmonyMethod Finalizer = new HarmonyMethod(AccessTools.Method(typeof(ObjectCosts), "Leave")) { priority = 0 };

        private enum Phase { Hooking, Warmup, Measuring, Unhooking, Done }

        /// <summary>
        /// Accumulates the self time in Stopwatch ticks and the call count for one (component,
        /// method) pair across the whole window.
        /// </summary>
        private sealed class Acc
        {
            public Component Owner;
            public MethodBase Method;
            public long Ticks;
            public long Calls;
        }

        public sealed class ObjectRow
        {
            public string Name;
            public string Prefab;
            public string Path;
            public int InstanceId;
            public double Ms;
            public double CallsPerFrame;
            public double DistanceM;
            public Vector3 Position;
            public List<(string, double)> Parts = new List<(string, double)>();
            public List<string> Mods = new List<string>();
        }

        public sealed class PrefabRow
        {
            public string Prefab;
            public int Objects;
            public double Ms;
            public double MaxMs;
            public List<string> Mods = new List<string>();
        }

        /// <summary>Does up to budgetMs of hooking or unhooking work per call.</summary>
        public bool Tick(float budgetMs)
        {
            long due = Stopwatch.GetTimestamp() + (long)(budgetMs * Stopwatch.Frequency / 1000.0);
            switch (_phase)
            {
                case Phase.Hooking:
                    // Begin runs once, on the first hooking call, so this instance takes over the
                    // static tables before any probe can fire.
                    if (_cur == null)
                        Begin();
                    while (_toHook.Count > 0)
                    {
                        MethodInfo m = _toHook.Dequeue();
                        try
                        {
                            // The guard is told about each method before it is patched, and
                            // AllDone is called once the queue is empty.
                            _guard.Before('O', m);
                            _harmony.Patch(m, prefix: Prefix, finalizer: Finalizer);
                            _hooked.Add(m);
                        }
                        catch (Exception e)
                        {
                            _log.LogDebug("Object costs: could not time " + Instrumenter.Describe(m) + ": " + e.Message);
                        }
                        if (Stopwatch.GetTimestamp() > due)
                            return true;
                    }
                    _guard.AllDone();
                    MethodsTimed = _hooked.Count;
                    _phase = Phase.Warmup;
                    // Timing begins only after a 3-second gap following the last patch. Until
                    // then, _measuring is false and Enter records nothing.
                    _phaseUntil = Time.realtimeSinceStartup + 3f;
                    return true;
                case Phase.Warmup:
                    if (Time.realtimeSinceStartup < _phaseUntil)
                        return false;
                    // The accumulators and depth are reset at the moment measuring starts, so only
                    // calls inside the window are counted.
                    Accs.Clear();
                    _depth = 0;
                    Frames = 0;
                    _measureStart = Stopwatch.GetTimestamp();
                    _measuring = true;
                    _phase = Phase.Measuring;
                    _phaseUntil = Time.realtimeSinceStartup + Seconds;
                    return false;
                case Phase.Measuring:
                    // Each Tick call during measuring counts as one frame. The caller must call
                    // Tick once per rendered frame, or the per-frame averages in Summarize are off
                    // by that ratio.
                    Frames++;
                    if (Time.realtimeSinceStartup < _phaseUntil)
                        return false;
                    // _measuring is turned off before summarising so that no probe changes Accs
                    // while Summarize iterates it. Leave keys on _depth rather than _measuring, so
                    // frames already pushed can still pop.
                    _measuring = false;
                    Summarize();
                    _phase = Phase.Unhooking;
                    return true;
                case Phase.Unhooking:
                    while (_hooked.Count > 0)
                    {
                        // Patches come off in reverse order of attachment, under the same time
                        // budget as hooking. Only the methods that unpatched successfully go to
                        // HarmonyCopies.FreeAndReport.
                        MethodInfo m = _hooked[_hooked.Count - 1];
                        _hooked.RemoveAt(_hooked.Count - 1);
                        try
                        {
                            _harmony.Unpatch(m, HarmonyPatchType.All, _harmony.Id);
                            _unhooked.Add(m);
                        }
                        catch (Exception e)
                        {
                            _log.LogWarning("Object costs: could not remove the timer on " + Instrumenter.Describe(m) + ": " + e.Message);
                        }
                        if (Stopwatch.GetTimestamp() > due)
                            return true;
                    }
                    HarmonyCopies.FreeAndReport(_unhooked, _log, "object costs timed");
                    _unhooked.Clear();
                    End();
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>Force back to a clean state without summarising (game left mid-run).</summary>
        public void Abort()
        {
            _measuring = false;
            foreach (MethodInfo m in _hooked)
            {
                try { _harmony.Unpatch(m, HarmonyPatchType.All, _harmony.Id); }
                catch { }
            }
            _hooked.Clear();
            _guard.AllDone();
            End();
            if (Error == null)
                Error = "stopped early";
        }

        /// <summary>
        /// Clears the shared method index and accumulators left by any earlier run, and makes this
        /// instance the current owner.
        /// </summary>
        private void Begin()
        {
            _cur = this;
            MethodIndex.Clear();
            Methods.Clear();
            Accs.Clear();
            _depth = 0;
        }

        private void End()
        {
            _phase = Phase.Done;
            _measuring = false;
            // _cur is cleared only if this instance still owns it, so a stale instance finishing
            // cannot detach a newer one.
            if (ReferenceEquals(_cur, this))
                _cur = null;
            _depth = 0;
            Accs.Clear();
            MethodIndex.Clear();
            Methods.Clear();
        }

        /// <summary>
        /// The probes record only on the thread whose ID matches Probe.MainThreadId, because the
        /// stack and dictionaries are static and unsynchronised. Calls on other threads neither
        /// push nor pop.
        /// </summary>
        private static void Enter(object __instance, MethodBase __originalMethod)
        {
            if (!_measuring || Thread.CurrentThread.ManagedThreadId != Probe.MainThreadId)
                return;
            try
            {
                var c = __instance as Component;
                // ReferenceEquals tests the cast itself and not Unity's overloaded equality, so a
                // component Unity reports as destroyed is still timed while its code runs.
                if (ReferenceEquals(c, null))
                    return;
                if (!MethodIndex.TryGetValue(__originalMethod, out int mi))
                {
                    // Each distinct original method gets a small index in order of first sight,
                    // which keeps the accumulator key a single long.
                    mi = Methods.Count;
                    MethodIndex[__originalMethod] = mi;
                    Methods.Add(__originalMethod);
                }
                // The key is built as (instance ID shifted left 16) XOR index, because the shift
                // binds tighter than the XOR. Instance ID 5 with method index 3 gives 327680 ^ 3 =
                // 327683.
                long key = ((long)c.GetInstanceID()) << 16 ^ mi;        // object x method, the attribution unit
                if (!Accs.TryGetValue(key, out Acc acc))
                    Accs[key] = acc = new Acc { Owner = c, Method = __originalMethod };
                // The three parallel arrays grow together by doubling, from 64 to 128, so deep
                // nesting never overflows them.
                if (_depth == _stack.Length)
                {
                    Array.Resize(ref _stack, _depth * 2);
                    Array.Resize(ref _start, _depth * 2);
                    Array.Resize(ref _child, _depth * 2);
                }
                _stack[_depth] = acc;
                _child[_depth] = 0L;
                _start[_depth++] = Stopwatch.GetTimestamp();
            }
            catch { }
        }

        /// <summary>
        /// Pops the top frame only if it belongs to this same instance and method. The frame's self
        /// time is its total time minus the time of its children, and its total time is then added
        /// to the parent's child sum.
        /// </summary>
        private static void Leave(object __instance, MethodBase __originalMethod)
        {
            if (_depth == 0 || Thread.CurrentThread.ManagedThreadId != Probe.MainThreadId)
                return;
            try
            {
                Acc acc = _stack[_depth - 1];
                if (acc == null || (object)acc.Owner != __instance || acc.Method != __originalMethod)
                    return;             // an exception unwound past a deeper Leave; do not steal its frame's time
                int d = --_depth;
                long total = Stopwatch.GetTimestamp() - _start[d];
                // Example: an outer Update runs 10 ms and a nested hooked call runs 4 ms. The
                // inner call is credited 4 ms, and the outer call is credited 10 − 4 = 6 ms.
                acc.Ticks += total - _child[d];
                acc.Calls++;
                if (d > 0)
                    _child[d - 1] += total;
            }
            catch { }
        }

        /// <summary>
        /// Averages over at least one frame, so a zero frame count cannot divide by zero.
        /// </summary>
        private void Summarize()
        {
            int frames = Math.Max(1, Frames);
            double msPerTick = 1000.0 / Stopwatch.Frequency;
            Player player = Player.m_localPlayer;
            Vector3? playerPos = player != null ? player.transform.position : (Vector3?)null;
            var rows = new Dictionary<GameObject, ObjectRow>();
            var parts = new Dictionary<GameObject, Dictionary<string, double>>();

            foreach (Acc acc in Accs.Values)
            {
                // Empty accumulators are dropped, and so are owners that Unity's overloaded ==
                // reports as destroyed.
                if (acc.Ticks <= 0 || acc.Owner == null)
                    continue;
                ZNetView view = acc.Owner.GetComponentInParent<ZNetView>();
                // Time is grouped under the nearest ZNetView above the component, or under the
                // transform root when there is none.
                GameObject go = view != null ? view.gameObject : acc.Owner.transform.root.gameObject;
                if (!rows.TryGetValue(go, out ObjectRow row))
                {
                    // Objects carrying MonoUpdaters get a fixed prefab label. Otherwise "(Clone)"
                    // is removed from the name, so instances group under their prefab.
                    string prefab = go.GetComponent<MonoUpdaters>() != null
                        ? "Game update loop (MonoUpdaters, not split per object)"
                        : go.name.Replace("(Clone)", "").Trim();
                    row = new ObjectRow
                    {
                        Name = go.name,
                        Prefab = prefab,
                        Path = PathOf(go.transform),
                        InstanceId = go.GetInstanceID(),
                        Position = go.transform.position,
                    };
                    // Distance is filled in only when a local player exists and the object has a
                    // ZNetView. Otherwise it is NaN, which the CSV writes through Csv.F.
                    row.DistanceM = playerPos.HasValue && view != null
                        ? Math.Round(Vector3.Distance(playerPos.Value, go.transform.position), 0)
                        : double.NaN;
                    rows[go] = row;
                    parts[go] = new Dictionary<string, double>();
                }
                // Ticks are converted to milliseconds and divided by frames: 500,000 ticks at
                // 10,000,000 Hz is 50 ms, which over 100 frames gives 0.5 ms per frame.
                double ms = acc.Ticks * msPerTick / frames;
                row.Ms += ms;
                row.CallsPerFrame += (double)acc.Calls / frames;
                MethodBase method = acc.Method;
                string part = method.DeclaringType?.Name + "." + method.Name;
                // Parts are keyed by declaring type name plus method name, so the same method on
                // several components of one object is summed into one part.
                parts[go][part] = (parts[go].TryGetValue(part, out double prev) ? prev : 0.0) + ms;
                ModEntry mod = method.DeclaringType != null ? _registry.ForPluginAssembly(method.DeclaringType.Assembly) : null;
                // Only assemblies that the registry resolves to a plugin mod are listed, each name
                // once per object.
                if (mod != null && mod.IsPlugin && !row.Mods.Contains(mod.Name))
                    row.Mods.Add(mod.Name);
            }

            foreach (KeyValuePair<GameObject, ObjectRow> kv in rows)
                kv.Value.Parts = parts[kv.Key].OrderByDescending(x => x.Value).Take(5).Select(x => (x.Key, x.Value)).ToList();

            Objects.AddRange(rows.Values.OrderByDescending(r => r.Ms));
            TotalMs = Objects.Sum(r => r.Ms);
            // Prefab rows are built from the object rows after they are sorted. Each prefab row
            // sums and takes the maximum of its objects' per-frame ms, and merges their mod lists
            // without duplicates.
            Prefabs.AddRange(Objects.GroupBy(r => r.Prefab).Select(g => new PrefabRow
            {
                Prefab = g.Key,
                Objects = g.Count(),
                Ms = g.Sum(r => r.Ms),
                MaxMs = g.Max(r => r.Ms),
                Mods = g.SelectMany(r => r.Mods).Distinct().ToList(),
            }).OrderByDescending(r => r.Ms));
        }

        /// <summary>
        /// Walks from the transform up to the scene root, then reverses the names, so the path
        /// reads root first.
        /// </summary>
        private static string PathOf(Transform t)
        {
            var names = new List<string>();
            for (Transform cur = t; cur != null; cur = cur.parent)
                names.Add(cur.name);
            names.Reverse();
            return string.Join("/", names.ToArray());
        }

        /// <summary>
        /// Writes prefab rows first, then object rows, against one eleven-column header. Columns
        /// that do not apply to a kind stay empty: calls, distance, ID, path and parts for prefabs,
        /// and the single-object maximum for objects.
        /// </summary>
        public string Csv()
        {
            CultureInfo inv = CultureInfo.InvariantCulture;
            var sb = new StringBuilder("kind,name,objects,ms_per_frame,max_ms_one_object,calls_per_frame,distance_m,instance_id,path,parts,mods\n");
            foreach (PrefabRow p in Prefabs)
            {
                sb.Append("prefab,").Append(ValPerfMonitor.Csv.Q(p.Prefab))
                    .Append(',').Append(p.Objects.ToString(inv))
                    .Append(',').Append(ValPerfMonitor.Csv.F(p.Ms, "0.0000"))
                    .Append(',').Append(ValPerfMonitor.Csv.F(p.MaxMs, "0.0000"))
                    .Append(",,,,,,").Append(ValPerfMonitor.Csv.Q(string.Join("; ", p.Mods.ToArray())))
                    .Append('\n');
            }
            foreach (ObjectRow o in Objects)
            {
                // Each part is written as its name followed by its ms to four decimals, and the
                // parts are joined with "; " into a single field.
                string partText = string.Join("; ", o.Parts.Select(x => string.Format("{0} {1:0.0000}", x.Item1, x.Item2)).ToArray());
                sb.Append("object,").Append(ValPerfMonitor.Csv.Q(o.Name))
                    .Append(",1,").Append(ValPerfMonitor.Csv.F(o.Ms, "0.0000"))
                    .Append(",,").Append(ValPerfMonitor.Csv.F(o.CallsPerFrame, "0.0"))
                    .Append(',').Append(ValPerfMonitor.Csv.F(o.DistanceM, "0"))
                    .Append(',').Append(o.InstanceId.ToString(inv))
                    .Append(',').Append(ValPerfMonitor.Csv.Q(o.Path))
                    .Append(',').Append(ValPerfMonitor.Csv.Q(partText))
                    .Append(',').Append(ValPerfMonitor.Csv.Q(string.Join("; ", o.Mods.ToArray())))
                    .Append('\n');
            }
            return sb.ToString();
        }
    }
}
