/*
 * Times a fixed list of game methods by patching each with a Harmony prefix that pushes the call
 * onto fixed-size stacks and a finalizer that pops it and records an Event. Only calls on the
 * thread that ran Attach are timed. Each finished call adds its time to its caller's child total,
 * so every event holds the time spent in the step itself. The per-frame update methods are patched
 * and unpatched separately under their own Harmony instance. Summarize groups the events that
 * started inside a timestamp window by label.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;
using BepInEx.Logging;
using HarmonyLib;

namespace ValPerfMonitor
{
    // Records how long Valheim's named start-up steps took, so the summary can say how long the main
    // menu and a world load took in total.
    internal static class LoadSteps
    {
        public struct Event
        {
            public string Label;
            /// <summary>
            /// Start and End are raw Stopwatch timestamps, not milliseconds.
            /// </summary>
            public long Start;
            public long End;
            public double SelfMs; // time in the step itself, not in the steps it started
        }

        /// <summary>
        /// Each entry is type name, method name and report label; types are looked up by name at
        /// run time, so a missing one is only logged and skipped.
        /// </summary>
        private static readonly (string, string, string)[] Targets = new[]
        {
            ("FejdStartup", "Awake", "Main menu setup (FejdStartup.Awake)"),
            ("FejdStartup", "Start", "Main menu start (FejdStartup.Start)"),
            ("FejdStartup", "SetupObjectDB", "Main menu item database (FejdStartup.SetupObjectDB)"),
            ("ObjectDB", "Awake", "Item database (ObjectDB.Awake)"),
            ("ObjectDB", "CopyOtherDB", "Item database copy (ObjectDB.CopyOtherDB)"),
            ("ZNetScene", "Awake", "Prefab registry (ZNetScene.Awake)"),
            ("ZNet", "Awake", "Network and world setup (ZNet.Awake)"),
            ("ZNet", "Start", "Network start (ZNet.Start)"),
            ("ZNet", "LoadWorld", "World file loading (ZNet.LoadWorld)"),
            ("WorldGenerator", "Initialize", "World generator setup (WorldGenerator.Initialize)"),
            ("WorldGenerator", "Pregenerate", "World generator precalculation (WorldGenerator.Pregenerate)"),
            ("AltBiomeWorldData", "VerifyBiomeData", "Alternative biome check (AltBiomeWorldData.VerifyBiomeData)"),
            ("ZDOMan", "Load", "World objects loading (ZDOMan.Load)"),
            ("ZoneSystem", "Awake", "Zone system setup (ZoneSystem.Awake)"),
            ("ZoneSystem", "Start", "Zone system start (ZoneSystem.Start)"),
            ("ZoneSystem", "SetupLocations", "Location list setup (ZoneSystem.SetupLocations)"),
            ("ZoneSystem", "GenerateLocationsIfNeeded", "Location generation (ZoneSystem.GenerateLocationsIfNeeded)"),
            ("DungeonDB", "Awake", "Dungeon database (DungeonDB.Awake)"),
            ("DungeonDB", "Start", "Dungeon database start (DungeonDB.Start)"),
            ("ClutterSystem", "Awake", "Grass and clutter setup (ClutterSystem.Awake)"),
            ("EnvMan", "Awake", "Weather setup (EnvMan.Awake)"),
            ("Game", "Awake", "Game setup (Game.Awake)"),
            ("Game", "Start", "Game start (Game.Start)"),
            ("Minimap", "Start", "Map setup (Minimap.Start)"),
            ("Minimap", "LoadMapData", "Map data loading (Minimap.LoadMapData)"),
            ("Game", "SpawnPlayer", "Player spawn (Game.SpawnPlayer)"),
            ("Player", "OnSpawned", "Player spawned (Player.OnSpawned)"),
            ("ZNet", "SaveWorld", "World save (ZNet.SaveWorld)"),
            ("ZNet", "Shutdown", "Network shutdown (ZNet.Shutdown)"),
            ("ZNetScene", "Shutdown", "Objects shutdown (ZNetScene.Shutdown)"),
            ("ObjectDB", "UpdateRegisters", "Item index rebuild (ObjectDB.UpdateRegisters)"),
            ("Localization", "SetupLanguage", "Translations load (Localization.SetupLanguage)"),
        };

        /// <summary>
        /// Shared by both attach paths and read by Finalizer and CurrentLabel to name a call.
        /// </summary>
        private static readonly Dictionary<MethodBase, string> Labels = new Dictionary<MethodBase, string>();
        /// <summary>
        /// Filled by Finalizer, which stops adding at 10000 events, and by Add.
        /// </summary>
        private static readonly List<Event> Events = new List<Event>();

        /// <summary>
        /// The three stacks are parallel and indexed by nesting depth; a slot means something only
        /// below _depth. Calls nested deeper than 64 are not timed.
        /// </summary>
        private static readonly long[] StackStart = new long[64];
        /// <summary>
        /// Total ticks of the timed calls that finished inside the call at this depth.
        /// </summary>
        private static readonly long[] StackChild = new long[64];
        private static readonly MethodBase[] StackMethod = new MethodBase[64];
        /// <summary>
        /// Total ticks of finished calls per nesting depth, where index 0 is outermost; nothing in
        /// this class resets it.
        /// </summary>
        internal static readonly long[] DoneAtDepth = new long[65];
        private static int _depth;
        private static int _mainThread;
        /// <summary>
        /// If Stopwatch.Frequency is 10,000,000, one tick is 0.0001 ms.
        /// </summary>
        private static readonly double MsPerTick = 1000.0 / Stopwatch.Frequency;

        public static void Attach(string harmonyId, ManualLogSource log)
        {
            // Attach must be called on the game's main thread, because Prefix only times calls on
            // the thread recorded here.
            _mainThread = Thread.CurrentThread.ManagedThreadId;
            var harmony = new Harmony(harmonyId);
            int attached = 0;
            foreach (var (typeName, methodName, label) in Targets)
            {
                var type = AccessTools.TypeByName(typeName);
                if (type == null)
                {
                    log.LogDebug("Load step type not found: " + typeName);
                    continue;
                }
                // Only methods declared on the type itself are searched, and only the first match
                // by name is timed when there are overloads.
                var method = AccessTools.GetDeclaredMethods(type)
                    .FirstOrDefault(m => m.Name == methodName && !m.IsGenericMethod && !m.IsAbstract);
                if (method == null)
                {
                    log.LogDebug("Load step not found: " + type.Name + "." + methodName);
                    continue;
                }
                try
                {
                    Labels[method] = label;
                    // The prefix runs before other prefixes and the finalizer after other
                    // finalizers, so time spent in other patches on the same method counts toward
                    // the step. A finalizer runs even when the method throws, so the stack is
                    // popped either way.
                    harmony.Patch(method,
                        prefix: new HarmonyMethod(typeof(LoadSteps), nameof(Prefix)) { priority = Priority.First },
                        finalizer: new HarmonyMethod(typeof(LoadSteps), nameof(Finalizer)) { priority = Priority.Last });
                    attached++;
                }
                catch (Exception ex)
                {
                    log.LogDebug("Load step " + type.Name + "." + methodName + " not timed: " + ex.Message);
                }
            }
            // Nothing is logged at info level when every target was found and patched.
            if (attached < Targets.Length)
            {
                log.LogInfo(string.Format("Timing {0} of {1} loading steps (the others have changed in this game version).",
                    attached, Targets.Length));
            }
        }

        // Worth timing when they run on the main thread in a frame, and cost next to nothing otherwise.
        private static readonly (string, string, string)[] FrameTargets = new[]
        {
            ("ZNet", "Update", "Network update (ZNet.Update)"),
            ("ZDOMan", "Update", "World objects update (ZDOMan.Update)"),
            ("ZoneSystem", "Update", "Zone update (ZoneSystem.Update)"),
            ("ZNetScene", "Update", "Objects update (ZNetScene.Update)"),
            ("Game", "Update", "Game update (Game.Update)"),
        };

        // Their patches are only applied while the world is loading, so that the rest of the game keeps
        // running them directly.
        private static Harmony _frameHarmony;
        private static readonly HashSet<MethodBase> FrameSteps = new HashSet<MethodBase>();

        internal static List<MethodBase> FrameStepMethods
        {
            get { return FrameSteps.ToList(); }
        }

        public static void AttachFrameSteps(string harmonyId, ManualLogSource log)
        {
            // Its own Harmony instance lets DetachFrameSteps remove the patches by this id.
            _frameHarmony = new Harmony(harmonyId);
            foreach (var (typeName, methodName, label) in FrameTargets)
            {
                var type = AccessTools.TypeByName(typeName);
                var method = type == null
                    ? null
                    : AccessTools.GetDeclaredMethods(type)
                        .FirstOrDefault(m => m.Name == methodName && !m.IsGenericMethod && !m.IsAbstract);
                if (method == null)
                {
                    log.LogDebug("Frame step not found: " + typeName + "." + methodName);
                    continue;
                }
                try
                {
                    Labels[method] = label;
                    // Added before patching so that a failed patch can be taken out of the set
                    // again.
                    FrameSteps.Add(method);
                    _frameHarmony.Patch(method,
                        prefix: new HarmonyMethod(typeof(LoadSteps), nameof(Prefix)) { priority = Priority.First },
                        finalizer: new HarmonyMethod(typeof(LoadSteps), nameof(Finalizer)) { priority = Priority.Last });
                }
                catch (Exception ex)
                {
                    FrameSteps.Remove(method);
                    log.LogDebug("Frame step " + typeName + "." + methodName + " not timed: " + ex.Message);
                }
            }
        }

        public static void DetachFrameSteps(ManualLogSource log)
        {
            if (_frameHarmony == null)
            {
                return;
            }
            foreach (var method in FrameSteps)
            {
                try
                {
                    // An exception here is ignored so the remaining methods are still unpatched.
                    _frameHarmony.Unpatch(method, HarmonyPatchType.All, _frameHarmony.Id);
                }
                catch
                {
                }
                // If one of these calls is still on the stack, CurrentLabel then reports its bare
                // method name.
                Labels.Remove(method);
            }
            HarmonyCopies.FreeUnused(FrameSteps, log);
            FrameSteps.Clear();
        }

        // True while the innermost timed call on the game's thread is one of the frame steps.
        internal static bool InFrameStep
        {
            // The Count check skips the set lookup whenever no frame steps are attached.
            get { return _depth > 0 && FrameSteps.Count > 0 && StackMethod[_depth - 1] != null && FrameSteps.Contains(StackMethod[_depth - 1]); }
        }

        internal static IEnumerable<KeyValuePair<MethodBase, string>> Steps
        {
            get { return Labels; }
        }

        internal static bool OnMainThread
        {
            get { return Thread.CurrentThread.ManagedThreadId == _mainThread; }
        }

        internal static int Depth
        {
            get { return _depth; }
        }

        // The step on top of the stack right now - what the game is doing this very moment.
        internal static string CurrentLabel
        {
            get
            {
                if (_depth <= 0)
                {
                    return null;
                }
                var method = StackMethod[_depth - 1];
                string label;
                // A call without a label is reported by its method name.
                return method != null && Labels.TryGetValue(method, out label) ? label : method?.Name;
            }
        }

        // Works out whether this call is worth timing, before it runs.
        private static void Prefix(MethodBase __originalMethod, out bool __state)
        {
            // __state tells the finalizer whether this call was pushed, which keeps pushes and
            // pops paired for calls from other threads or past the depth limit.
            __state = Thread.CurrentThread.ManagedThreadId == _mainThread && _depth < StackStart.Length;
            if (!__state)
            {
                return;
            }
            // The slot may hold a child total from an earlier call at this depth, so it is reset.
            StackChild[_depth] = 0;
            StackMethod[_depth] = __originalMethod;
            StackStart[_depth++] = Stopwatch.GetTimestamp();
        }

        // Times the step and its place in the steps around it.
        private static void Finalizer(MethodBase __originalMethod, bool __state)
        {
            if (!__state)
            {
                return;
            }
            long end = Stopwatch.GetTimestamp();
            // The pre-decrement pops the stack; _depth now indexes this call's own slot.
            long total = end - StackStart[--_depth];
            if (_depth > 0)
            {
                // Adding the whole span to the caller's child total is what later takes it out of
                // the caller's self time.
                StackChild[_depth - 1] += total;
            }
            // Indexed by the popped depth, so a call that had no timed caller adds to slot 0.
            DoneAtDepth[_depth] += total;
            StackMethod[_depth] = null;
            // A step running several times a second during the game, not during loading: timing each of
            // its calls would cost the world thread more than the step itself does.
            if (FrameSteps.Count > 0 && total * MsPerTick < 2 && FrameSteps.Contains(__originalMethod))
            {
                // A skipped short frame step has already been added to its caller's child total
                // and to DoneAtDepth, so its time leaves the caller's self time even though no
                // event shows it.
                return;
            }

            string label;
            Labels.TryGetValue(__originalMethod, out label);
            // Past 10000 events, calls are still popped and added to the totals, but no more
            // events are stored.
            if (Events.Count < 10000)
            {
                // StackStart[_depth] still holds this call's start, because nothing has been
                // pushed since the pop. For example, a 50 ms step that contained a 30 ms timed
                // step gets SelfMs 20.
                Events.Add(new Event
                {
                    Label = label ?? __originalMethod.Name,
                    Start = StackStart[_depth],
                    End = end,
                    SelfMs = (total - StackChild[_depth]) * MsPerTick,
                });
            }
        }

        // Records a step measured elsewhere.
        public static void Add(string label, long start, long end)
        {
            // These have no place on the stack, so the whole span counts as self time and no child
            // time is subtracted.
            Events.Add(new Event { Label = label, Start = start, End = end, SelfMs = (end - start) * MsPerTick });
        }

        public static List<(string Label, int Count, double Seconds)> Summarize(long from, long to)
        {
            // Events are selected by start time only, in the half-open window from..to. For
            // example, two events labelled X with 120 ms and 80 ms self time give (X, 2, 0.2). A
            // step that started before from is left out even if it ended inside the window.
            return Events.Where(e => e.Start >= from && e.Start < to).GroupBy(e => e.Label)
                .Select(g => (g.Key, g.Count(), g.Sum(e => e.SelfMs) / 1000.0))
                .OrderByDescending(x => x.Item3).ToList();
        }
    }
}
