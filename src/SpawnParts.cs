using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace ValPerfMonitor
{
    // What a slow spawn cost, divided between the things it ran.
    //
    // Once a spawn takes at least ThresholdMs, the Awake and OnEnable of its components, and the
    // patches other mods put on them, are given a timer. Later spawns of that object add up each
    // method's own time, with the time of timed calls nested inside it taken off.
    internal static class SpawnParts
    {
        public static bool Enabled = true;
        public static float ThresholdMs = 2;

        /// <summary>
        /// At a frequency of 10,000,000 ticks per second, one tick is 0.0001 ms.
        /// </summary>
        private static readonly double MsPerTick = 1000.0 / Stopwatch.Frequency;
        private static readonly Dictionary<MethodBase, int> Ids = new Dictionary<MethodBase, int>();
        internal static readonly List<string> PartNames = new List<string>();
        private static readonly HashSet<Type> SeenTypes = new HashSet<Type>();
        private static readonly HashSet<MethodBase> Queued = new HashSet<MethodBase>();

        // Methods waiting for their timer; Drain takes them within a per-frame budget.
        private static readonly Queue<(MethodBase M, bool IsPatch, string Name)> Pending = new Queue<(MethodBase, bool, string)>();

        // Ticks, and the calls belonging to them, since the last finished spawn.
        private static long[] _spawnTicks = new long[256];
        private static int[] _spawnCalls = new int[256];
        private static int[] _touched = new int[256];
        private static int _touchedCount;

        // Start of each timed call in progress, and the time its nested timed calls took.
        private static readonly long[] StackStart = new long[MaxDepth];
        private static readonly long[] StackChild = new long[MaxDepth];
        private const int MaxDepth = 64;
        private static int _depth;
        internal static int SpawnDepth;                 // above zero while a spawn runs
        private static int _mainThread;

        // Spawns waiting for their methods to be timed, and which startup methods are.
        private static readonly List<ObjectLoads.Stat> Waiting = new List<ObjectLoads.Stat>();
        private static readonly string[] StartupMethods = { "Awake", "OnEnable" };
        // Checks each method before it is patched; may be null
        private static SafetyGuard _guard;
        private static ModRegistry _registry;
        private static ManualLogSource _log;
        private static Harmony _harmony;

        public static void Init(string harmonyId, ModRegistry registry, SafetyGuard guard, ManualLogSource log)
        {
            _harmony = new Harmony(harmonyId);
            _registry = registry;
            _guard = guard;
            _log = log;
            _mainThread = Thread.CurrentThread.ManagedThreadId;
            _game = typeof(ZNet).Assembly;                 // the game's own code
            _self = typeof(SpawnParts).Assembly;
        }

        // Only on the main thread while a spawn runs, and only for methods given an id here.
        private static void Prefix(MethodBase __originalMethod, out int __state)
        {
            __state = -1;
            // A skipped call leaves __state at -1, so its Finalizer does nothing and _depth stays
            // balanced.
            if (SpawnDepth == 0 || _depth >= MaxDepth || Thread.CurrentThread.ManagedThreadId != _mainThread) return;
            if (!Ids.TryGetValue(__originalMethod, out int id)) return;        // not one timed here
            __state = id;
            int d = _depth++;
            StackChild[d] = 0;
            // The timestamp is taken last, so this prefix's own bookkeeping is not counted.
            StackStart[d] = Stopwatch.GetTimestamp();
        }

        private static void Finalizer(int __state)
        {
            if (__state < 0) return;
            long end = Stopwatch.GetTimestamp();
            int d = --_depth;
            long total = end - StackStart[d];
            // A nested call's full time is charged to its caller's child total. If the outer call
            // takes 5 ms and the inner one 2 ms, the outer gets 3 ms and the inner 2 ms.
            if (d > 0) StackChild[d - 1] += total;                   // reported under its own name, not this one's
            // The first call of an id in this spawn records it, so the reset loop visits only the
            // ids used.
            if (_spawnCalls[__state]++ == 0) _touched[_touchedCount++] = __state;
            _spawnTicks[__state] += total - StackChild[d];
        }

        // One spawn that just finished. A measured one adds what each timed method cost; a slow
        // unmeasured one is queued for splitting. The counts are then zeroed for the next one.
        internal static void EndSpawn(ObjectLoads.Stat s, double ms, GameObject result)
        {
            if (s != null)
            {
                if (s.SplitReady)
                {
                    // A spawn whose methods are timed
                    s.SplitSpawns++;
                    s.SplitMs += ms;
                    if (s.Parts == null) s.Parts = new Dictionary<int, double>();
                    for (int k = 0; k < _touchedCount; k++)
                    {
                        int id = _touched[k];
                        s.Parts.TryGetValue(id, out double acc);
                        // Ticks turn into ms and add up across every measured spawn of this
                        // object.
                        s.Parts[id] = acc + _spawnTicks[id] * MsPerTick;
                    }
                }
                else if (Enabled && !s.SplitQueued && ms >= ThresholdMs && result != null)
                    QueueObject(s, result);
            }
            // Only touched slots are zeroed, so the cost grows with the methods called, not with
            // all ids.
            for (int k = 0; k < _touchedCount; k++) { _spawnTicks[_touched[k]] = 0; _spawnCalls[_touched[k]] = 0; }
            _touchedCount = 0;
            // Reset so that an unbalanced stack cannot carry into the next spawn.
            _depth = 0;
        }

        // Marks a spawn for splitting and queues the startup methods of its components, and the
        // patches on them.
        private static void QueueObject(ObjectLoads.Stat s, GameObject go)
        {
            // Marked before the components are read. If reading fails, the object is still never
            // queued again, and it becomes ready with whatever got timed.
            s.SplitQueued = true;
            Waiting.Add(s);

            MonoBehaviour[] components;
            try { components = go.GetComponentsInChildren<MonoBehaviour>(true); }
            catch { return; }

            foreach (var c in components)
            {
                if (c == null) continue;
                // Walks base types up to MonoBehaviour so that Awake or OnEnable declared on a
                // base class is timed. DeclaredOnly finds each method only on its own type.
                for (Type t = c.GetType(); t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                {
                    // Each type is examined once across all spawns. Open generic types are
                    // skipped.
                    if (!SeenTypes.Add(t) || t.ContainsGenericParameters) continue;
                    var assembly = t.Assembly;
                    if (assembly == _self) continue;                                  // these patches are ours
                    var assemblyName = assembly.GetName().Name;
                    if (assemblyName.StartsWith("UnityEngine") || assemblyName.StartsWith("Unity.")) continue;   // engine code

                    foreach (var name in StartupMethods)
                    {
                        MethodInfo m;
                        // Only the parameterless overloads are looked up.
                        try { m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null); }
                        catch { continue; }
                        if (m == null || m.GetMethodBody() == null || !Queued.Add(m)) continue;          // abstract or runtime only, or queued already
                        string method = t.Name + "." + name;

                        // Patches that have already been added to it are timed too.
                        Patches pi = null;
                        try { pi = Harmony.GetPatchInfo(m); }
                        catch { }
                        if (pi != null)
                            foreach (var p in pi.Prefixes.Concat(pi.Postfixes).Concat(pi.Finalizers))
                                if (p.PatchMethod is MethodInfo pm && pm.DeclaringType?.Assembly != _self && Queued.Add(pm))
                                    Pending.Enqueue((pm, true, (_registry.Resolve(pm.DeclaringType?.Assembly, p.owner)?.Name ?? p.owner) + ": patch " + Instrumenter.Describe(pm) + " on " + method));

                        // The method's patches enter the queue ahead of the method itself.
                        Pending.Enqueue((m, false, OwnerName(t) + ": " + method));
                    }
                }
            }
        }

        private static string OwnerName(Type t)
        {
            var assembly = t.Assembly;
            // Assemblies named "assembly_*" are counted as the game's.
            if (assembly == _game || assembly.GetName().Name.StartsWith("assembly_")) return "Valheim";
            return (_registry.ForPluginAssembly(assembly) ?? _registry.Resolve(assembly, null))?.Name ?? assembly.GetName().Name;
        }

        // Called every frame while there is work: binds until the budget is spent. Returns whether
        // there was still something to do.
        public static bool Drain(double budgetMs)
        {
            if (Pending.Count == 0 && Waiting.Count == 0) return false;
            // A 2 ms budget at 10,000,000 ticks per second is a deadline 20,000 ticks away.
            long deadline = Stopwatch.GetTimestamp() + (long)(budgetMs * Stopwatch.Frequency / 1000.0);
            while (Pending.Count > 0)
            {
                var (m, isPatch, name) = Pending.Dequeue();
                Hook(m, isPatch, name);
                // At least one method is bound per call even when the budget is already spent.
                if (Stopwatch.GetTimestamp() > deadline) return true;
            }

            // The queue is done: the objects that waited for it are measured from their next spawn on.
            foreach (var s in Waiting) s.SplitReady = true;
            Waiting.Clear();
            _guard?.AllDone();
            _log.LogDebug($"Spawn splitting: {_hooked} startup methods timed ({_failed} could not be).");
            // True on the finishing call too. The next call returns false unless new work arrived.
            return true;
        }

        // Ids are handed out in order; the per-spawn arrays grow to fit them.
        private static int _hooked, _failed;
        private static Assembly _game, _self;

        private static void Hook(MethodBase m, bool isPatch, string name)
        {
            if (_guard != null)
            {
                // Skipped methods, and patch methods that do not pass validation, are not timed.
                if (_guard.IsSkipped(m) || (isPatch && !_guard.Validate(m, true))) return;
            }

            // The id and name are kept even if patching fails below. Its prefix never runs, so it
            // never collects time.
            if (!Ids.ContainsKey(m))
            {
                int id = PartNames.Count;
                PartNames.Add(name);
                // Ids grow by one, so doubling always fits. Id 256 against a length of 256 resizes
                // all three arrays to 512.
                if (id >= _spawnTicks.Length)
                {
                    Array.Resize(ref _spawnTicks, id * 2);
                    Array.Resize(ref _spawnCalls, id * 2);
                    Array.Resize(ref _touched, id * 2);
                }
                Ids[m] = id;
            }

            try
            {
                _guard?.Before('S', m);
                // The timer's prefix runs first and its finalizer last, around every other patch.
                _harmony.Patch(m,
                    prefix: new HarmonyMethod(typeof(SpawnParts), nameof(Prefix)) { priority = Priority.First },
                    finalizer: new HarmonyMethod(typeof(SpawnParts), nameof(Finalizer)) { priority = Priority.Last });
                _hooked++;
            }
            catch (Exception e)
            {
                _failed++;
                _log.LogDebug($"Spawn splitting: could not time {name}: {e.Message}");
            }
        }

    }

    // A plugin of its own, so that log watching and the startup split begin at its Awake.
    [BepInPlugin(Guid, "ValPerfMonitor early start", "1.6.1")]
    public sealed class EarlyStart : BaseUnityPlugin
    {
        public const string Guid = "__valheimmods.ValPerfMonitor.Early";   // an extra plugin

        private void Awake()
        {
            // Each start has its own try, so one failing does not stop the other.
            try { LogWatch.Start(); }
            catch (Exception e) { Logger.LogWarning("Error counting not started: " + e.Message); }

            try { StartupDetail.Begin(Logger); }
            catch (Exception e) { Logger.LogWarning("Startup split not started: " + e.Message); }
        }
    }
}
