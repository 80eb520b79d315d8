/*
 * Finds methods to measure and attaches a timing probe to each: other mods' Harmony prefixes,
 * postfixes and finalizers, chosen game methods, plugin coroutines and the loop callbacks of live
 * behaviours. Scan and ScanLiveBehaviours record each method once as a SourceInfo in _all and
 * _known. Entries reach _pending only while Hooked is set, and Rehook enqueues everything at once,
 * so scanning before hooking only records. Drain runs each frame: it attaches queued probes first,
 * then rebuilds patched targets into which a small probed method may have been inlined. A null
 * value in _known marks a method that was turned down, so later scans never queue it again.
 * Calibrate probes a few private methods of its own to measure what a probe costs per call in each
 * capture mode.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace ValPerfMonitor
{
    /// <summary>
    /// Places the probes. Methods found by the scans are queued and probed a few at a time, within a short budget per frame; Unhook takes
    /// every probe off again and Rehook queues them all once more. Before each method is probed or rebuilt the safety guard is told about it,
    /// and a method it has marked as skipped is left unmeasured.
    /// </summary>
    internal sealed class Instrumenter
    {
        /// <summary>
        /// Set by Rehook and cleared by Unhook; while false, Queue records new sources without
        /// enqueuing them.
        /// </summary>
        public bool Hooked { get; private set; }
        /// <summary>
        /// Counted live from the attached entries, so it drops as soon as Unhook or a failed
        /// PutProbesBack clears Attached.
        /// </summary>
        public int Instrumented => _all.Count(s => s.Attached);
        /// <summary>
        /// Failed, Unsafe and MenuOnly are never reset or lowered; each rejected method also leaves
        /// _all and is nulled in _known.
        /// </summary>
        public int Failed { get; private set; }
        public int Unsafe { get; private set; }
        public int MenuOnly { get; private set; }
        /// <summary>
        /// Includes rebuilds still waiting, so Drain keeps going until both queues are empty.
        /// </summary>
        public int Pending => _pending.Count + _rebuild.Count;
        /// <summary>
        /// Targets carrying at least one foreign prefix, postfix, finalizer or transpiler, gathered
        /// across every Scan.
        /// </summary>
        public int PatchedTargets => _seenTargets.Count;
        /// <summary>
        /// Counts game entries whether or not their probe is on.
        /// </summary>
        public int GameMethods => _all.Count(s => s.Mod.IsGame);
        /// <summary>
        /// Stays -1 until the first Scan that manages to list the patches; PatchSetChanged compares
        /// the current total against it.
        /// </summary>
        public int LastPatchedMethodCount { get; private set; } = -1;
        /// <summary>
        /// Indexed by (int)CaptureMode; Calibrate fills the Timing, Allocations and Trace slots
        /// with ticks per call, and an Allocations slot it skips keeps its earlier value.
        /// </summary>
        public readonly double[] CallOverheadTicks = new double[4];
        /// <summary>
        /// Same indexing; the Allocations slot holds bytes rather than ticks, as the calibration
        /// log shows.
        /// </summary>
        public readonly double[] ChildOverhead = new double[4];
        private int _calParentProbedId = -1, _calParentPlainId = -1; // the two parents compared to read the child overhead

        /// <summary>
        /// Exposes the live list, from which Attach removes entries it rejects.
        /// </summary>
        public IEnumerable<SourceInfo> AllSources => _all;

        /// <summary>
        /// Sources waiting for Drain to attach their probe; filled only while Hooked.
        /// </summary>
        private readonly Queue<SourceInfo> _pending = new Queue<SourceInfo>();
        /// <summary>
        /// Every method ever considered, keyed by the method itself; a null value means it was
        /// turned down (excluded, unpatchable, failed, unsafe or menu-only) and is not looked at
        /// again.
        /// </summary>
        private readonly Dictionary<MethodBase, SourceInfo> _known = new Dictionary<MethodBase, SourceInfo>();
        /// <summary>
        /// Every accepted source in the order found; Rehook enqueues them all.
        /// </summary>
        private readonly List<SourceInfo> _all = new List<SourceInfo>();
        /// <summary>
        /// Keeps each (transpiler, target) pair from being counted more than once across repeated
        /// scans.
        /// </summary>
        private readonly HashSet<(MethodBase Handler, MethodBase Target)> _seenTranspilers = new HashSet<(MethodBase, MethodBase)>();
        private readonly HashSet<MethodBase> _seenTargets = new HashSet<MethodBase>();
        /// <summary>
        /// Targets to recompile so an inlined copy of a probed method picks up its probe;
        /// _rebuildQueued keeps each target in it at most once.
        /// </summary>
        private readonly Queue<MethodBase> _rebuild = new Queue<MethodBase>();
        /// <summary>
        /// Coroutines are looked up only when this and the Unity-callback option of a Scan are both
        /// on.
        /// </summary>
        public bool IncludeCoroutines;
        /// <summary>
        /// Comma-separated Type:Method entries, read on the first Scan only.
        /// </summary>
        public string ExtraMethods = "";
        private readonly HashSet<MethodBase> _rebuildQueued = new HashSet<MethodBase>();
        /// <summary>
        /// The _seq value at each target's last successful rebuild, compared against a source's
        /// FirstHookSeq to skip rebuilds already done.
        /// </summary>
        private readonly Dictionary<MethodBase, long> _rebuiltAt = new Dictionary<MethodBase, long>();
        /// <summary>
        /// _seq is one counter shared by attaches and rebuilds, so its values order the two kinds
        /// of event. _hookStart is zero while no setup round is being timed.
        /// </summary>
        private long _seq; private long _hookStart; private long _attachTicks, _rebuildTicks;
        private int _hookFrames, _attachCount, _rebuildCount, _rebuildsNotNeeded;
        /// <summary>
        /// True from Rehook until the round is reported or Unhook runs.
        /// </summary>
        public bool FullRound { get; private set; }
        /// <summary>
        /// Sticky: once a Scan asks for Unity callbacks or game methods, later scans and
        /// live-object scans keep including them.
        /// </summary>
        private bool _includeUnity, _includeGame;
        /// <summary>
        /// Each of these one-time scans runs at most once per instance.
        /// </summary>
        private bool _scannedGameExtras;
        private bool _scannedCoroutines, _scannedExtraMethods;
        /// <summary>
        /// Every behaviour type ever walked, so each new live scan looks only at types it hasn't
        /// seen.
        /// </summary>
        private readonly HashSet<Type> _seenBehaviourTypes = new HashSet<Type>();
        /// <summary>
        /// Messages for methods that failed to patch this round; HookingDone logs up to ten and
        /// clears it.
        /// </summary>
        private readonly List<string> _failedNames = new List<string>();
        /// <summary>
        /// Cleared by Unhook so the next Rehook probes the calibration methods again.
        /// </summary>
        private bool _calibrationHooked;
        private readonly Harmony _harmony;
        private readonly ModRegistry _registry;
        private readonly ManualLogSource _log;
        private readonly Assembly _self;
        private readonly HashSet<string> _excludedGuids;
        private readonly SafetyGuard _guard;

        /// <summary>
        /// Only declared instance methods with these names and no parameters are probed on plugin
        /// behaviours.
        /// </summary>
        private static readonly string[] UnityCallbacks = { "Update", "LateUpdate", "FixedUpdate", "OnGUI" };
        // The game's own methods that are worth a row. A class that isn't found or a method that can't be patched is skipped.
        private static readonly string[] GameExtras =
        {
            "WearNTear:UpdateSupport", "ZNetScene:CreateDestroyObjects", "ZDOMan:Update", "ZDOMan:SendZDOs",
            "ZRoutedRpc:HandleRoutedRPC", "ZRpc:HandlePackage", "ZSteamSocket:Update", "ZoneSystem:CreateLocalZones",
            "ZoneSystem:CreateGhostZones", "Heightmap:Regenerate", "ZoneSystem:SpawnZone", "ZoneSystem:PlaceLocations",
            "ZoneSystem:PlaceVegetation", "ZNetScene:CreateObjectsSorted", "ZNetScene:CreateObject", "ZNetScene:RemoveObjects",
            "ZDOMan:ReleaseNearbyZDOS", "ClutterSystem:GenerateVegPatch",
        };

        // Loop methods probed on the game's own live behaviours.
        private static readonly string[] GameLoopNames =
            { "Update", "LateUpdate", "FixedUpdate", "OnGUI", "CustomUpdate", "CustomFixedUpdate", "CustomLateUpdate", "UpdateAI" };

        public Instrumenter(Harmony harmony, ModRegistry registry, ManualLogSource log, Assembly self,
            IEnumerable<string> excludedGuids, SafetyGuard guard)
        {
            _guard = guard;
            _harmony = harmony;
            _registry = registry;
            _log = log;
            _self = self;
            // Guid lookups ignore case, so config entries needn't match the registry's casing.
            _excludedGuids = new HashSet<string>(excludedGuids, StringComparer.OrdinalIgnoreCase);
        }

        // Gathers the patches other mods have placed, then the game methods, coroutines, extra methods and live callbacks that are asked for.
        // Returns how many methods were newly queued.
        public int Scan(bool includeUnityCallbacks, bool includeGame)
        {
            // Newly queued methods are counted by how much _all grows, since every Queue call
            // appends to it.
            var before = _all.Count;
            List<MethodBase> patched;
            try { patched = Harmony.GetAllPatchedMethods().ToList(); }
            catch (Exception e) { _log.LogError("Could not list Harmony patches: " + e.Message); return 0; }

            foreach(var target in patched)
            {
                Patches info;
                // A target whose patch info can't be read is skipped without failing the scan.
                try { info = Harmony.GetPatchInfo(target); }
                catch { continue; }
                if(info == null) continue;

                // Set when the target carries any patch not of our own, including ones from
                // excluded mods.
                var has = false;
                foreach(var p in info.Prefixes) has |= Consider(p, "Prefix", target);
                foreach(var p in info.Postfixes) has |= Consider(p, "Postfix", target);
                foreach(var p in info.Finalizers) has |= Consider(p, "Finalizer", target);
                // Transpilers are counted per mod but never probed, since they rewrite the
                // target's code instead of running with each call.
                foreach(var p in info.Transpilers)
                {
                    if(p.owner == _harmony.Id || p.PatchMethod == null || p.PatchMethod.DeclaringType?.Assembly == _self) continue;
                    has = true;
                    // Adding the pair succeeds only the first time it is seen, so repeated scans
                    // leave the count unchanged.
                    if(_seenTranspilers.Add((p.PatchMethod, target)))
                        _registry.Resolve(p.PatchMethod.DeclaringType?.Assembly, p.owner).Transpilers++;
                }
                if(has) _seenTargets.Add(target);
            }

            // Stores the total, our own probed methods included, for PatchSetChanged.
            LastPatchedMethodCount = patched.Count;
            _includeUnity |= includeUnityCallbacks;
            _includeGame |= includeGame;
            // Game methods, coroutines and extra methods are each looked up once per instance;
            // only live behaviours are scanned again on every call.
            if(includeGame && !_scannedGameExtras) { _scannedGameExtras = true; ScanGameExtras(); }
            if(includeUnityCallbacks && IncludeCoroutines && !_scannedCoroutines) { _scannedCoroutines = true; ScanCoroutines(); }
            if(!_scannedExtraMethods) { _scannedExtraMethods = true; ScanExtraMethods(); }
            ScanLiveBehaviours();
            return _all.Count - before;
        }

        public bool PatchSetChanged()
        {
            // Only the number of patched methods is compared; a listing that throws reads as no
            // change.
            try { return Harmony.GetAllPatchedMethods().Count() != LastPatchedMethodCount; }
            catch { return false; }
        }

        private bool Consider(Patch p, string kind, MethodBase target)
        {
            // Our own probes are not sources, so they don't count toward the target's foreign
            // patches.
            if(p.owner == _harmony.Id) return false;

            var method = p.PatchMethod;
            if(method == null || method.DeclaringType?.Assembly == _self) return false;

            // One patch method can serve several targets; later targets are only added to the
            // existing source. A null entry passes through AddTarget unchanged but still counts
            // the target as patched.
            if(_known.TryGetValue(method, out var existing))
            {
                AddTarget(existing, target);
                return true;
            }

            // The mod's prefix, postfix or finalizer count grows only the first time this patch
            // method is met, since later meetings return above.
            var mod = _registry.Resolve(method.DeclaringType?.Assembly, p.owner);
            switch(kind)
            {
                case "Prefix": mod.Prefixes++; break;
                case "Postfix": mod.Postfixes++; break;
                default: mod.Finalizers++; break;
            }

            // Marking the method null keeps it from being counted or checked again, while the
            // target still counts as patched by another mod.
            if(_excludedGuids.Contains(mod.Guid) || !CanPatch(method))
            {
                _known[method] = null;
                return true;
            }

            var source = new SourceInfo { Mod = mod, Method = method, Kind = kind, Name = Describe(method) };
            AddTarget(source, target);
            Queue(source);
            return true;
        }

        // Queues the callbacks of the behaviours that exist right now. Returns the number of methods newly queued.
        public int ScanLiveBehaviours()
        {
            // Nothing to look for unless some Scan has asked for Unity callbacks or game methods.
            if(!_includeUnity && !_includeGame) return 0;
            UnityEngine.Object[] objects;
            // Includes objects that aren't active in the scene as well as active ones.
            try { objects = Resources.FindObjectsOfTypeAll(typeof(MonoBehaviour)); }
            catch(Exception e) { _log.LogWarning("Could not list live objects: " + e.Message); return 0; }
            return ScanLiveBehaviours(objects);
        }

        public int ScanLiveBehaviours(UnityEngine.Object[] objects)
        {
            // Callers may pass their own object list; the same switches apply.
            if((!_includeUnity && !_includeGame) || objects == null) return 0;
            var before = _all.Count;
            var gameAssembly = typeof(ZNet).Assembly;
            var gameNames = new HashSet<string>(GameLoopNames);

            var live = new HashSet<Type>();
            foreach(var obj in objects)
            {
                if(obj == null) continue;
                var type = obj.GetType();
                // Only types first seen in this call are walked, so a repeat scan over the same
                // objects queues nothing.
                if(_seenBehaviourTypes.Add(type)) live.Add(type);
            }

            // Per-call set so a base class shared by several behaviours is walked once; bases
            // walked in earlier calls are caught by the _known checks instead.
            var seen = new HashSet<Type>();
            foreach(var behaviour in live)
            {
                // Walks from the concrete type up through its bases, stopping before MonoBehaviour
                // itself, so callbacks declared on a base class are found too. Example: a plugin's
                // Boss : Enemy : MonoBehaviour is visited as Boss, then Enemy.
                for(var type = behaviour; type != null && type != typeof(MonoBehaviour); type = type.BaseType)
                {
                    // Open generic types can't be patched as they stand and are passed over.
                    if(!seen.Add(type) || type.ContainsGenericParameters) continue;
                    var asm = type.Assembly;
                    if(asm == _self) continue;

                    // Game types are handled here and never reach the plugin branch, even when
                    // game methods are turned off.
                    if(asm == gameAssembly)
                    {
                        if(_includeGame)
                        {
                            MethodInfo[] methods;
                            try { methods = type.GetMethods(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic); }
                            catch { continue; }
                            // Every declared method with a loop name is queued, overloads
                            // included, static or instance.
                            foreach(var m in methods)
                                if(gameNames.Contains(m.Name)) QueueGame(type, m);
                        }
                        continue;
                    }

                    // Types from assemblies the registry doesn't know as plugins are left alone.
                    var mod = _registry.ForPluginAssembly(asm);
                    if(mod == null || !_includeUnity || _excludedGuids.Contains(mod.Guid)) continue;
                    foreach(var name in UnityCallbacks)
                    {
                        // Only a parameterless instance method declared on this exact type
                        // matches, so an override and the method it overrides are separate
                        // entries.
                        var m = DeclaredNoArgs(type, name);
                        // The mod's callback count grows only for a method newly queued.
                        if(m == null || _known.ContainsKey(m) || !CanPatch(m)) continue;
                        mod.UnityCallbacks++;
                        var entry = new SourceInfo { Mod = mod, Method = m, Kind = name, Name = Describe(m), LiveClass = true };
                        entry.Targets.Add("(Unity callback)");
                        Queue(entry);
                    }
                }
            }
            return _all.Count - before;
        }

        // An iterator method compiles to a nested generated class whose MoveNext the game advances; the class scan never sees it,
        // so those classes are looked up here.
        private void ScanCoroutines()
        {
            // Only assemblies the registry lists as plugins are searched, and each must map to a
            // mod that isn't excluded.
            foreach (var asm in _registry.PluginAssemblies)
            {
                if (asm == _self) continue;
                var mod = _registry.ForPluginAssembly(asm);
                if (mod == null || _excludedGuids.Contains(mod.Guid)) continue;
                foreach (var type in SafeTypes(asm))
                {
                    try
                    {
                        // Generated iterator classes are nested, named with a leading '<', and are
                        // reference types; open generic ones are skipped.
                        if (!type.IsNested || !type.Name.StartsWith("<") || type.ContainsGenericParameters || type.IsValueType) continue;
                        // The owner must be a real class, not another generated one, so
                        // CoroutineName has a readable class to show.
                        if (type.DeclaringType == null || type.DeclaringType.Name.StartsWith("<")) continue;
                        if (!typeof(System.Collections.IEnumerator).IsAssignableFrom(type)) continue;
                        // Iterators declared to return IEnumerable implement both interfaces and
                        // are skipped; only those returning IEnumerator, the kind a coroutine
                        // uses, are kept.
                        if (typeof(System.Collections.IEnumerable).IsAssignableFrom(type)) continue;
                        var moveNext = DeclaredNoArgs(type, "MoveNext");
                        // MoveNext is the method each step of the iterator runs through, so it is
                        // the one probed.
                        if (moveNext == null || moveNext.ReturnType != typeof(bool) || _known.ContainsKey(moveNext) || !CanPatch(moveNext)) continue;
                        mod.Coroutines++;
                        var source = new SourceInfo { Mod = mod, Method = moveNext, Kind = "Coroutine", Name = CoroutineName(type) };
                        source.Targets.Add("(coroutine)");
                        Queue(source);
                    }
                    catch { }
                }
            }
        }

        private static string CoroutineName(Type t)
        {
            // Turns a generated class name into Owner.Method. Example: '<Fade>d__4' nested in Menu
            // gives 'Menu.Fade'.
            var generated = t.Name;
            string name;
            if (generated.StartsWith("<<"))
            {
                // A local function's name starts with two '<'. Example: '<<Start>g__Loop|3_0>d'
                // has close 7, so outer is 'Start', and the text between 'g__' and '|' is 'Loop',
                // giving 'Start/Loop'.
                int close = generated.IndexOf('>'), local = generated.IndexOf("g__", StringComparison.Ordinal), bar = generated.IndexOf('|');
                string outer = close > 2 ? generated.Substring(2, close - 2) : generated;
                name = local > 0 && bar > local ? outer + "/" + generated.Substring(local + 3, bar - local - 3) : outer; // a local function's own code
            }
            else
            {
                int end = generated.IndexOf('>');
                // '<Fade>d__4' has its first '>' at 5, so Substring(1, 4) is 'Fade'; a name with
                // no '>' past index 1 is kept whole.
                name = end > 1 ? generated.Substring(1, end - 1) : generated;
            }
            return t.DeclaringType?.Name + "." + name;
        }

        // A handful of the game's own methods, listed as 'Type:Method'; every overload of that name is queued.
        private void ScanGameExtras()
        {
            // All listed classes are looked up in the assembly that holds the ZNet type.
            var asm = typeof(ZNet).Assembly;
            foreach (var item in GameExtras)
            {
                var parts = item.Split(':');
                var type = asm.GetType(parts[0], false);
                if (type == null) continue;
                // Static and instance, public and private methods declared on the class itself are
                // searched; QueueGame drops any already known or unpatchable.
                foreach (var m in type.GetMethods(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    if (m.Name != parts[1]) continue;
                    QueueGame(type, m);
                }
            }
        }

        // The config list: comma-separated 'Type:Method' entries naming any type. A plugin's method is filed under its mod (excluded ones
        // are skipped), a game method under the game; every overload of the name is queued.
        private void ScanExtraMethods()
        {
            // An empty or blank setting queues nothing and logs nothing.
            if (string.IsNullOrWhiteSpace(ExtraMethods)) return;
            var gameAsm = typeof(ZNet).Assembly;
            foreach (var raw in ExtraMethods.Split(','))
            {
                var entry = raw.Trim();
                // Example: 'Player:Update' splits at 6 into 'Player' and 'Update'; ':Update'
                // (colon at 0) and 'Player:' (colon last) are both rejected with a warning.
                int colon = entry.LastIndexOf(':');
                if (colon <= 0 || colon == entry.Length - 1) { _log.LogWarning("Extra method '" + entry + "': expected Type:Method"); continue; }
                Type type = null;
                // AccessTools.TypeByName searches the loaded assemblies by name; a throw is
                // treated like not found.
                try { type = AccessTools.TypeByName(entry.Substring(0, colon)); } catch { }
                if (type == null) { _log.LogWarning("Extra method '" + entry + "': type not found"); continue; }
                var isGame = type.Assembly == gameAsm;
                // A plugin type unknown to the registry is resolved with no owner id rather than
                // dropped.
                var mod = isGame ? _registry.ForGameType(type)
                    : (_registry.ForPluginAssembly(type.Assembly) ?? _registry.Resolve(type.Assembly, null));
                // Exclusion applies only to non-game types.
                if (mod == null || !isGame && _excludedGuids.Contains(mod.Guid)) continue;
                var name = entry.Substring(colon + 1);
                int queued = 0;
                foreach (var m in type.GetMethods(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    // Abstract, open generic, already known or unpatchable overloads are passed
                    // over; each remaining overload becomes its own entry.
                    if (m.Name != name || m.IsAbstract || m.ContainsGenericParameters || _known.ContainsKey(m) || !CanPatch(m)) continue;
                    // Game entries are marked LiveClass, which spares them the guard's validation
                    // in Attach.
                    Queue(new SourceInfo { Mod = mod, Method = m, Kind = isGame ? "Game" : "Extra", Name = Describe(m), LiveClass = isGame });
                    queued++;
                }
                // The warning covers a name that matched nothing as well as one whose every
                // overload was known or unpatchable.
                if (queued == 0) _log.LogWarning("Extra method '" + entry + "': no measurable method by that name");
            }
        }

        // A game method is filed under the game system the registry assigns to its type.
        private void QueueGame(Type type, MethodInfo m)
        {
            // Known methods are skipped, so a loop method found on a live behaviour and again in
            // GameExtras is queued once.
            if (_known.ContainsKey(m) || !CanPatch(m)) return;
            var entry = new SourceInfo { Mod = _registry.ForGameType(type), Method = m, Kind = "Game", Name = Describe(m), LiveClass = true };
            Queue(entry);
        }

        private void Queue(SourceInfo source)
        {
            // Registering in _known first makes every scan's duplicate check see this method.
            _known[source.Method] = source;
            _all.Add(source);
            // Outside a hooked round the source waits in _all; Rehook later enqueues it.
            if (Hooked) _pending.Enqueue(source);
        }

        /// <summary>Sets up what's queued, spending at most ~budgetMs per call on the game's frame. Returns true while there's more to do.</summary>
        public bool Drain(double budgetMs)
        {
            // With nothing queued the round ends: the guard is told, the report runs only if a
            // round was being timed (_hookStart set), and false tells the caller to stop.
            if (Pending == 0) { _guard?.AllDone(); if (_hookStart != 0) HookingDone(); return false; }
            var now = Stopwatch.GetTimestamp();
            if (_hookStart == 0) _hookStart = now;
            _hookFrames++;
            // Example: a 2 ms budget with a 10,000,000 Hz Stopwatch gives a deadline 20,000 ticks
            // ahead.
            var deadline = now + (long)(budgetMs * Stopwatch.Frequency / 1000.0);

            // The deadline is checked after each step, so at least one method is handled per call
            // and the last one may overrun the budget.
            while (_pending.Count > 0)
            {
                var t0 = Stopwatch.GetTimestamp();
                Attach(_pending.Dequeue());
                var t1 = Stopwatch.GetTimestamp();
                _attachTicks += t1 - t0; _attachCount++;
                if (t1 > deadline) return true;
            }
            // Rebuilds run only once every attach is done, since attaching is what queues them.
            while (_rebuild.Count > 0)
            {
                var t0 = Stopwatch.GetTimestamp();
                Rebuild(_rebuild.Dequeue());
                var t1 = Stopwatch.GetTimestamp();
                _rebuildTicks += t1 - t0; _rebuildCount++;
                if (t1 > deadline) return true;
            }
            // Finishing within budget reports the round and still returns true; the next call
            // finds Pending at zero and returns false without reporting again, as _hookStart was
            // reset.
            _guard?.AllDone();
            HookingDone();
            return true;
        }

        /// <summary>
        /// Reports what a setup round did, once it has no more to do: how long it took, how many methods are measured, and which could not be.
        /// </summary>
        private void HookingDone()
        {
            FullRound = false;
            var freq = (double)Stopwatch.Frequency;
            _log.LogInfo($"Hooking took {(Stopwatch.GetTimestamp() - _hookStart) / freq:0.0} s over {_hookFrames} frames: " +
                $"{_attachCount} probes attached in {_attachTicks / freq:0.0} s, " +
                $"{_rebuildCount} patched game methods rebuilt in {_rebuildTicks / freq:0.0} s" +
                (_rebuildsNotNeeded > 0 ? $" ({_rebuildsNotNeeded} rebuilds skipped, already done earlier)." : "."));
            // Counters are reset so the next round's report starts from zero; _hookStart back at
            // zero also keeps Drain from reporting twice.
            _hookStart = _attachTicks = _rebuildTicks = 0; _hookFrames = _attachCount = _rebuildCount = _rebuildsNotNeeded = 0;

            // A mod or game system counts only if at least one of its methods has a probe on.
            _log.LogInfo($"Measuring {Instrumented} methods: {_registry.Visible.Count(m => !m.IsGame && m.Instrumented > 0)} mods, " +
                $"{_registry.Visible.Count(m => m.IsGame && m.Instrumented > 0)} game systems " +
                $"({Failed} could not be patched, {Unsafe} skipped as unsafe, {MenuOnly} main-menu-only patches left out).");
            if (_failedNames.Count > 0)
            {
                // At most ten names are logged per round; clearing the list makes the next round
                // list only its own failures.
                foreach (var f in _failedNames.Take(10)) _log.LogInfo("  could not be measured: " + f);
                if (_failedNames.Count > 10) _log.LogInfo($"  ...and {_failedNames.Count - 10} more.");
                _failedNames.Clear();
            }
            if (_guard != null && _guard.Rejected.Count > 0)
            {
                foreach (var r in _guard.Rejected.Take(10)) _log.LogInfo("  skipped (would not compile safely): " + r);
                if (_guard.Rejected.Count > 10) _log.LogInfo($"  ...and {_guard.Rejected.Count - 10} more.");
                _guard.Rejected.Clear();
            }
        }

        private void Attach(SourceInfo source)
        {
            // A method whose probe stayed on through Unhook is still Attached when Rehook
            // re-enqueues it, and is left as it is.
            if (source.Attached) return;

            // A source with no patch targets, such as a callback, coroutine, game or extra method,
            // never counts as menu-only.
            if (source.TargetMethods.Count > 0 && source.TargetMethods.All(t => t.DeclaringType == typeof(FejdStartup)))
            { MenuOnly++; _known[source.Method] = null; _all.Remove(source); return; } // patches that only touch the main menu are left out

            // LiveClass sources, which include live callbacks and game entries, only go through
            // the skip check; all other sources must also pass Validate.
            if (_guard != null && (_guard.IsSkipped(source.Method) || (!source.LiveClass && !_guard.Validate(source.Method, true))))
            {
                // Skipped by the guard, or not a game method and failing its validation.
                Unsafe++; _known[source.Method] = null; _all.Remove(source); return;
            }

            source.Id = Probe.Register(source.Method, source.Mod.Index);
            _registry.Store(source);
            try
            {
                // The guard hears of the method before Harmony patches it, with 'P' here and 'R'
                // in Rebuild.
                _guard?.Before('P', source.Method);
                PatchProbe(source.Method);
                source.Attached = true;
                source.Mod.Instrumented++;
                // Only the first attach stamps FirstHookSeq; later rounds keep it, so a target
                // rebuilt after that first attach is not rebuilt again.
                if (source.FirstHookSeq < 0) source.FirstHookSeq = ++_seq;

                // A small method may have been inlined into the methods it patches, so those are rebuilt to pick up the probe.
                if (MayBeInlined(source.Method))
                    foreach (var t in source.TargetMethods) QueueRebuild(source, t);
            }
            catch (Exception e)
            {
                // A failed method is dropped for good: it leaves _all and is nulled in _known, so
                // neither scans nor Rehook try it again.
                Failed++;
                source.Mod.Failed++;
                _known[source.Method] = null;
                _all.Remove(source);
                _failedNames.Add(source.Mod.Name + ": " + source.Kind + " " + source.Name + " (" + e.Message + ")");
            }
        }

        // One probe per method: a prefix that runs first and a finalizer that runs last.
        private void PatchProbe(MethodBase method)
        {
            // Priority.First and Priority.Last put the prefix ahead of and the finalizer after
            // other patches on the method, so the probe spans them.
            _harmony.Patch(method,
                prefix: new HarmonyMethod(Probe.PrefixMethod) { priority = Priority.First },
                postfix: null, transpiler: null,
                finalizer: new HarmonyMethod(Probe.FinalizerMethod) { priority = Priority.Last }, ilmanipulator: null);
        }

        /// <summary>Unpatches our prefixes and finalizers so the game runs at full speed again.</summary>
        public void Unhook()
        {
            // Every queue and round counter is cleared before unpatching, so Pending reads zero
            // afterwards and Drain has nothing left to do.
            if (!Hooked) return;
            _pending.Clear();
            _rebuild.Clear();
            _rebuildQueued.Clear();
            FullRound = false;
            _hookStart = _attachTicks = _rebuildTicks = 0;
            _hookFrames = _attachCount = _rebuildCount = _rebuildsNotNeeded = 0;
            // A method whose probe can't be removed stays attached and is left out of the rest of the unhooking.
            var stuck = new HashSet<MethodBase>();
            List<MethodBase> detached;
            // Lists the methods patched by this Harmony instance, the calibration methods
            // included.
            try { detached = _harmony.GetPatchedMethods().ToList(); }
            catch(Exception e) { _log.LogError("Could not list the probes to remove: " + e.Message); detached = new List<MethodBase>(); }
            // Only patches owned by our Harmony id are removed; other mods' patches on the same
            // methods stay.
            foreach(var method in detached)
                try { _harmony.Unpatch(method, HarmonyPatchType.All, _harmony.Id); }
                catch(Exception e)
                {
                    stuck.Add(method);
                    // Only the first five stuck methods are named in the log.
                    if(stuck.Count <= 5) _log.LogWarning($"Could not remove the probe from {Describe(method)} ({e.Message}); it stays attached for this Baseline.");
                }
            _calibrationHooked = false;
            // A stuck method keeps Attached and its mod's count, so the counts still match the
            // probes that remain.
            foreach (var s in _all) if (s.Attached && !stuck.Contains(s.Method)) { s.Mod.Instrumented--; s.Attached = false; }
            Hooked = false;
            _log.LogInfo(stuck.Count == 0 ? "All probes removed." : $"Probes removed, except on {stuck.Count} method(s) listed above.");
            // Only methods that really lost their probe are handed on.
            HarmonyCopies.FreeAndReport(detached.Where(m => !stuck.Contains(m)), _log, "the probes were on");
        }

        /// <summary>Starts a full round: queues every known method to be probed again.</summary>
        public void Rehook()
        {
            // Does nothing while already hooked, so a full round can't be stacked on a running
            // one.
            if (Hooked) return;
            Hooked = true;
            FullRound = true;
            // Calibration probes go back on first, since Unhook took them off too.
            RehookCalibration();
            // Every known source is enqueued, including ones still attached after a stuck unhook;
            // Attach passes over those.
            foreach (var s in _all) _pending.Enqueue(s);
        }

        // Takes the probes off the given methods for a moment; returns the ones taken off so PutProbesBack can restore them.
        public List<MethodBase> TakeProbesOff(IEnumerable<MethodBase> methods)
        {
            var off = new List<MethodBase>();
            // Duplicates are removed so a method isn't unpatched twice.
            foreach (var method in methods.Distinct())
            {
                // Only methods with an attached source of ours are touched; unknown or rejected
                // ones are skipped.
                if (method == null || !_known.TryGetValue(method, out var source) || source == null || !source.Attached) continue;
                // A method joins the returned list only if unpatching succeeded, so PutProbesBack
                // re-probes exactly those. Attached stays true meanwhile, so counts don't change
                // for the pause.
                try { _harmony.Unpatch(method, HarmonyPatchType.All, _harmony.Id); off.Add(method); }
                catch (Exception e) { _log.LogWarning($"Could not take the probe off {Describe(method)} for a moment: {e.Message}"); }
            }
            return off;
        }

        public void PutProbesBack(List<MethodBase> off)
        {
            foreach (var method in off)
                try { PatchProbe(method); }
                catch (Exception e)
                {
                    _log.LogWarning($"Could not put the probe back on {Describe(method)}: {e.Message}");
                    // A probe that can't be restored is recorded as off, lowering its mod's
                    // measured count.
                    if (_known.TryGetValue(method, out var source) && source != null && source.Attached)
                    { source.Attached = false; source.Mod.Instrumented--; }
                }
        }

        // Records a method that the source's patch targets; if the probe is already on and may be inlined there, the target is rebuilt.
        private void AddTarget(SourceInfo source, MethodBase target)
        {
            // A null source, meaning a rejected method, just returns; each target is recorded
            // once.
            if (source == null || source.TargetMethods.Contains(target)) return;
            source.TargetMethods.Add(target);
            source.Targets.Add(Describe(target));
            // Covers a target found by a later scan after the probe is already on; targets known
            // at attach time are queued in Attach.
            if (source.Attached && MayBeInlined(source.Method)) QueueRebuild(source, target);
        }

        // A small body without exception handlers is one the JIT may inline.
        private static bool MayBeInlined(MethodBase m)
        {
            try
            {
                // A method without a body reads as not inlinable; one whose body can't be read is
                // treated as inlinable, so its targets get rebuilt.
                var body = m.GetMethodBody();
                // Example: a 20-byte body with no try blocks qualifies; a 40-byte body, or any
                // exception handler, does not.
                return body != null
                    && body.ExceptionHandlingClauses.Count == 0 && body.GetILAsByteArray().Length <= ChildrenPerParent;
            }
            catch { return true; }
        }

        private void QueueRebuild(SourceInfo source, MethodBase target)
        {
            // Skipped when the target was rebuilt after this probe first went on. Example: probe
            // attached at seq 5 and target rebuilt at seq 7 gives 7 > 5, so no rebuild; a rebuild
            // at seq 4 would not count.
            if (_rebuiltAt.TryGetValue(target, out var at) && at > source.FirstHookSeq) { _rebuildsNotNeeded++; return; }
            // A target already waiting in the queue isn't added twice.
            if (_rebuildQueued.Add(target)) _rebuild.Enqueue(target);
        }

        private void Rebuild(MethodBase target)
        {
            // Removed first so the target can be queued again later, even if this rebuild fails.
            _rebuildQueued.Remove(target);
            if (_guard != null && _guard.IsSkipped(target)) return;
            _guard?.Before('R', target);
            try
            {
                // Patching with nothing makes Harmony recompile the method with its existing patches.
                _harmony.Patch(target);
                // Stamped only on success; a failed rebuild leaves no stamp, so a later
                // QueueRebuild tries it again.
                _rebuiltAt[target] = ++_seq;
            }
            catch (Exception e) { _log.LogDebug("Could not rebuild " + Describe(target) + ": " + e.Message); }
        }

        private static IEnumerable<Type> SafeTypes(Assembly asm)
        {
            // When some types fail to load, the ones that did load are still returned.
            try { return asm.GetTypes(); }
            catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null); }
            catch { return Array.Empty<Type>(); }
        }

        private static MethodInfo DeclaredNoArgs(Type type, string name)
        {
            // Static methods and methods with parameters don't match.
            try { return type.GetMethod(name, BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null); }
            catch { return null; }
        }

        private static bool CanPatch(MethodBase m)
        {
            try
            {
                // Abstract and open generic methods, and methods of open generic types, have no
                // single body to patch.
                if (m.IsAbstract || m.ContainsGenericParameters || m.IsGenericMethodDefinition) return false;
                var t = m.DeclaringType;
                if (t == null || t.ContainsGenericParameters) return false;
                // A method without an IL body, such as an extern one, is refused.
                return m.GetMethodBody() != null;
            }
            catch { return false; }
        }
        internal static string Describe(MethodBase m)
        {
            // Example: ZDOMan's Update gives 'ZDOMan.Update'; a method with no declaring type
            // shows only its own name.
            if (m == null) return "?";
            var type = m.DeclaringType;
            return type != null ? type.Name + "." + m.Name : m.Name;
        }

        // Calls each calibration parent makes to its children; also the largest IL body treated as inlinable.
        private const int ChildrenPerParent = 32;

        // Calibration targets: a probed leaf, a plain leaf, and a parent calling each of them.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static int CalLeafProbed(int x) => x + 1;
        /// <summary>
        /// The plain leaf has the same body as the probed one but no probe, so timed loops over the
        /// two differ only by the probe.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static int CalLeafPlain(int x) => x + 1;
        /// <summary>
        /// Each parent calls its leaf ChildrenPerParent times, so the gap in their recorded own
        /// time, divided by 32, is the cost per probed child.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static int CalParentProbedKids(int x)
        {
            for(int i = 0; i < ChildrenPerParent; i++) x = CalLeafProbed(x);
            return x;
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static int CalParentPlainKids(int x)
        {
            for(int i = 0; i < ChildrenPerParent; i++) x = CalLeafPlain(x);
            return x;
        }

        /// <summary>
        /// Measures, for each capture mode, what a probe costs per call on a leaf method, and how much of a parent's own time its probed
        /// children add, then logs the results.
        /// </summary>
        public void Calibrate()
        {
            try
            {
                var leafProbedM = typeof(Instrumenter).GetMethod(nameof(CalLeafProbed), BindingFlags.NonPublic | BindingFlags.Static);
                var parentProbedM = typeof(Instrumenter).GetMethod(nameof(CalParentProbedKids), BindingFlags.NonPublic | BindingFlags.Static);
                var parentPlainM = typeof(Instrumenter).GetMethod(nameof(CalParentPlainKids), BindingFlags.NonPublic | BindingFlags.Static);
                // The leaf's id isn't kept; only the parents' ids are read back by
                // MeasureChildOverhead.
                Probe.Register(leafProbedM, _registry.Calibration.Index);
                _calParentProbedId = Probe.Register(parentProbedM, _registry.Calibration.Index);
                _calParentPlainId = Probe.Register(parentPlainM, _registry.Calibration.Index);
                RehookCalibration();

                // Recording is switched on for the measurement, and it and the mode are put back the way they were found.
                bool wasRecording = Probe.Recording; CaptureMode mode = Probe.Mode;
                Probe.Recording = true; Probe.ChildOverheadFx = 0;
                // The mode is switched for each pass so each slot holds what a probe costs in that
                // mode.
                foreach (var m in new[] { CaptureMode.Timing, CaptureMode.Allocations, CaptureMode.Trace })
                {
                    // Without the allocation counter the Allocations slots are left as they were.
                    if (m == CaptureMode.Allocations && !AllocCounter.Available) continue;
                    Probe.Mode = m;
                    CallOverheadTicks[(int)m] = MeasureCallOverhead();
                    ChildOverhead[(int)m] = MeasureChildOverhead();
                }
                Probe.Mode = mode; Probe.Recording = wasRecording;
                // Clears what the calibration recorded.
                Probe.CommitSources(false); Probe.ResetSources(); Probe.ClearFrame();

                // Converts ticks to microseconds. Example: at 10,000,000 Hz one tick is 0.1 µs, so
                // 3 ticks print as 0.300 µs. The Allocations caller share is printed in bytes
                // without this factor.
                var us = 1e6 / Stopwatch.Frequency;
                _log.LogInfo($"Probe overhead per call: timing {CallOverheadTicks[(int)CaptureMode.Timing] * us:0.000} µs (caller share {ChildOverhead[(int)CaptureMode.Timing] * us:0.000} µs), " +
                    $"allocations {CallOverheadTicks[(int)CaptureMode.Allocations] * us:0.000} µs (caller share {ChildOverhead[(int)CaptureMode.Allocations]:0.0} bytes), " +
                    $"trace {CallOverheadTicks[(int)CaptureMode.Trace] * us:0.000} µs (caller share {ChildOverhead[(int)CaptureMode.Trace] * us:0.000} µs).");
            }
            catch (Exception e)
            {
                // Slots not filled before the failure keep what they held.
                _log.LogWarning("Overhead calibration failed, results will not be overhead-corrected: " + e.Message);
            }
        }

        // Median extra ticks per probed call, against an identical plain loop (loop cost cancels).
        private static double MeasureCallOverhead()
        {
            // The sink and GC.KeepAlive keep the leaves' results in use, so the calls are not
            // dropped as unused work.
            int sink = 0;
            // A warm-up run so both leaves are compiled before any pass is timed.
            for (int i = 0; i < 2000; i++) { sink += CalLeafProbed(i); sink += CalLeafPlain(i); }
            var extraTicks = new List<long>();
            for (int spin = 0; spin < 7; spin++)
            {
                // TraceCount is zeroed before each pass and after the last one.
                Probe.TraceCount = 0;
                long t0 = Stopwatch.GetTimestamp();
                for (int i = 0; i < 20000; i++) sink += CalLeafProbed(i);
                long t1 = Stopwatch.GetTimestamp();
                for (int i = 0; i < 20000; i++) sink += CalLeafPlain(i);
                long t2 = Stopwatch.GetTimestamp();
                // The plain loop's time is subtracted, leaving only what the 20,000 probes added.
                extraTicks.Add((t1 - t0) - (t2 - t1));
            }
            Probe.TraceCount = 0;
            GC.KeepAlive(sink);
            extraTicks.Sort();
            // The fourth of seven sorted passes is the median; it is divided per call and floored
            // at zero. Example: 60,000 extra ticks over 20,000 calls gives 3 ticks.
            return Math.Max(0, extraTicks[extraTicks.Count / 2] / 20000.0);
        }

        // Per child, how much more own time a parent with probed children records than one with plain children. Median of several passes.
        private double MeasureChildOverhead()
        {
            // Reads _calParentProbedId and _calParentPlainId, so it must run after Calibrate has
            // registered the parents.
            var reps = new List<double>();
            for (int spin = 0; spin < 7; spin++)
            {
                // Source totals are reset each pass so the committed figures cover this pass only.
                Probe.ResetSources(); Probe.TraceCount = 0;
                int sink = 0;
                // Each parent runs 1,000 times, making 32,000 leaf calls apiece.
                for (int i = 0; i < 1000; i++) { sink += CalParentProbedKids(i); sink += CalParentPlainKids(i); }
                GC.KeepAlive(sink);
                Probe.CommitSources(true);
                // Average own time per call; Math.Max avoids dividing by zero calls.
                double probedSelf = (double)Probe.SourceSelf[_calParentProbedId] / Math.Max(1, Probe.SourceCalls[_calParentProbedId]);
                double plainSelf = (double)Probe.SourceSelf[_calParentPlainId] / Math.Max(1, Probe.SourceCalls[_calParentPlainId]);
                // Example: probed parent 5,000 ticks, plain parent 4,040 ticks, gives 960 / 32 =
                // 30 ticks per child.
                reps.Add((probedSelf - plainSelf) / ChildrenPerParent);
            }
            Probe.TraceCount = 0;
            reps.Sort();
            // Median of the seven passes, never below zero.
            return Math.Max(0, reps[reps.Count / 2]);
        }

        /// <summary>The calibration methods are probed once per hooked round.</summary>
        private void RehookCalibration()
        {
            // The flag keeps a second call within one hooked round from patching the calibration
            // methods again.
            if (_calibrationHooked) return;
            _calibrationHooked = true;
            try
            {
                PatchProbe(typeof(Instrumenter).GetMethod(nameof(CalLeafProbed), BindingFlags.NonPublic | BindingFlags.Static)); // the leaf
                PatchProbe(typeof(Instrumenter).GetMethod(nameof(CalParentProbedKids), BindingFlags.NonPublic | BindingFlags.Static)); // and the two
                PatchProbe(typeof(Instrumenter).GetMethod(nameof(CalParentPlainKids), BindingFlags.NonPublic | BindingFlags.Static));  // parents
            }
            catch (Exception e) { _log.LogDebug("Calibration probes not attached: " + e.Message); }
        }
   }
}
