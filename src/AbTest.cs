using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace ValPerfMonitor
{
    // An A/B test: one mod's patches, one mod method, or one game object (or every loaded copy of a prefab) taken
    // off and put back in alternating turns, so the difference between the normal and the "off" turns is the cost
    // of what was taken off.
    //
    // Each round is a normal turn and an off turn, the order alternating between rounds. A round whose two turns
    // ran in different weather, with the player moved away, or with the loaded-object count changed a good deal is
    // left out of the verdict (and reported). While rounds are left out, or the rounds agree in direction but not
    // in size, another round is added, up to MaxRounds.
    //
    // What changes is the thing. Mod: that mod's own patches (all of them, or only those on the given method), the
    // monitor's own patches staying on. Method: that one mod method's body does not run. Object: switched off.
    //
    // While things are taken off, a crumb file says what, so a game that closes part way through leaves a note.
    sealed class AbTest
    {
        // One patch taken off a method, kept so it can be put back as it was.
        sealed class Removed
        {
            public MethodBase Original;
            public Patch Patch;
            public HarmonyPatchType Type;
        }

        /// <summary>
        /// The farthest the player may move within a round, in metres, before the round is left
        /// out.
        /// </summary>
        const float MaxMoveM = 10f;
        // How much the loaded-object count may change within a round (as a fraction of the largest count) before
        // the round is left out.
        const double MaxObjectChange = 0.15;
        // The most rounds a test runs, added rounds included.
        public const int MaxRounds = 6;

        public readonly string What;

        public readonly string Label;
        public readonly float Seconds;

        public string Error;
        public bool Done;
        public BridgeScript Script;
        // The script's run count when this turn began: a turn is over once its time is up AND the script has run
        // since it began.
        int _runsAtTurnStart;
        public int RoundsUsed;
        public int RoundsLeftOut;
        /// <summary>
        /// The rounds asked for after clamping; rounds beyond these are only added to settle the
        /// verdict.
        /// </summary>
        readonly int _requestedRounds;
        int _sampleCountdown;

        /// <summary>
        /// One entry per turn: true for a normal turn, false for an off turn. It grows when rounds
        /// are added.
        /// </summary>
        public readonly List<bool> Plan = new List<bool>();
        // One entry per finished turn, in order.
        public readonly List<Phase> Phases = new List<Phase>();
        public string Verdict = "";
        public readonly List<string> VerdictLines = new List<string>();
        /// <summary>
        /// -1 until Begin starts the first turn.
        /// </summary>
        public int Step = -1;
        Phase _turn = new Phase();

        readonly List<Removed> _removed = new List<Removed>();
        readonly List<MethodInfo> _skipped = new List<MethodInfo>();
        readonly List<GameObject> _objects = new List<GameObject>();
        // The Harmony instance that puts the skipping prefixes on the skipped methods.
        readonly Harmony _skipHarmony;
        readonly ManualLogSource _log;
        readonly string _crumbPath;
        // Whether everything is taken off right now.
        bool _off;

        public AbTest(string mod, string patchesOn, string skip, int objectId, string objectPath, string prefab,
                      float seconds, int rounds, string label, ModRegistry registry, string harmonyId,
                      string rootFolder, ManualLogSource log)
        {
            _log = log;
            // This instance runs under the monitor's own id. The skip prefixes therefore start
            // with the monitor prefix, and FindPatches never counts them as a mod's.
            _skipHarmony = new Harmony(harmonyId);
            _crumbPath = Path.Combine(rootFolder, "ab-test-in-progress.txt");

            Seconds = Math.Max(10f, seconds);
            // Clamped to 1…MaxRounds: 0 becomes 1, 10 becomes 6.
            rounds = Math.Max(1, Math.Min(MaxRounds, rounds));
            _requestedRounds = rounds;
            for (int i = 0; i < rounds; i++)
                AddRound();

            if (!string.IsNullOrWhiteSpace(skip))
            {
                What = "skip " + skip.Trim();
                FindSkip(skip.Trim(), registry);
            }
            else if (!string.IsNullOrWhiteSpace(mod))
            {
                // Only that mod's patches are taken off; the monitor's own stay on.
                var entry = FindMod(mod.Trim(), registry);
                // FindMod has already set Error.
                if (entry == null) return;
                What = entry.Name + (string.IsNullOrWhiteSpace(patchesOn) ? " (all its patches)" : " (its patches on " + patchesOn.Trim() + ")");
                FindPatches(entry, patchesOn, registry, harmonyId);
            }
            else if (objectId != 0 || !string.IsNullOrWhiteSpace(objectPath) || !string.IsNullOrWhiteSpace(prefab))
                What = FindObjects(objectId, objectPath, prefab);
            else
            {
                Error = "say which mod (mod), which mod method to skip (skip), or which object to switch off (objectId, objectPath or prefab)";
            }
            Label = string.IsNullOrWhiteSpace(label) ? "AB " + What : label.Trim();
            // Nothing found and no error either: say so rather than run a test that changes nothing.
            if (Error == null && _removed.Count == 0 && _skipped.Count == 0 && _objects.Count == 0)
                Error = "nothing to take off: no matching patches, methods or objects found";
        }

        // The mod to take the patches off, matched by guid or name, then by part of its name. The game itself is
        // not a candidate.
        ModEntry FindMod(string name, ModRegistry registry)
        {
            var candidates = registry.Visible.Where(m => !m.IsGame).ToList();
            var matches = candidates.Where(m => string.Equals(m.Guid, name, StringComparison.OrdinalIgnoreCase)
                || string.Equals(m.Name, name, StringComparison.OrdinalIgnoreCase)).ToList();
            if (matches.Count == 0) matches = candidates.Where(m => m.Name.IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0).ToList();
            if (matches.Count == 1) return matches[0];
            Error = matches.Count == 0 ? "no mod called '" + name + "'"
                : "'" + name + "' matches several mods: " + string.Join(", ", matches.Take(8).Select(m => m.Name).ToArray());
            return null;
        }

        // The mod's patches, all of them or only those on the methods patchesOn names.
        void FindPatches(ModEntry entry, string patchesOn, ModRegistry registry, string harmonyId)
        {
            HashSet<MethodBase> methods = null;
            if (!string.IsNullOrWhiteSpace(patchesOn))
            {
                methods = new HashSet<MethodBase>(ResolveMethods(patchesOn.Trim()));
                if (methods.Count == 0) { Error = "method '" + patchesOn + "' not found (use Type:Method)"; return; }
            }
            // Everything before the last '.' of harmonyId is the monitor's prefix. With "a.b.ab",
            // any owner starting with "a.b" stays on. harmonyId must contain a '.', or Substring
            // throws.
            string monitor = harmonyId.Substring(0, harmonyId.LastIndexOf('.'));

            List<MethodBase> patched;
            try { patched = Harmony.GetAllPatchedMethods().ToList(); } catch (Exception e) { Error = "could not list patches: " + e.Message; return; }
            foreach (var original in patched)
            {
                if (methods != null && !methods.Contains(original)) continue;
                Patches info;
                try { info = Harmony.GetPatchInfo(original); } catch { continue; }
                if (info == null) continue;
                // Takes the mod's patches of one kind off the method and remembers them in the order they ran.
                void Take(IEnumerable<Patch> list, HarmonyPatchType type)
                {
                    foreach (var p in list)
                    {
                        if (p.PatchMethod == null || p.owner.StartsWith(monitor, StringComparison.Ordinal)) continue;
                        // ReferenceEquals means only patches resolved to exactly this registry
                        // entry are taken.
                        if (ReferenceEquals(registry.Resolve(p.PatchMethod.DeclaringType?.Assembly, p.owner), entry))
                            _removed.Add(new Removed { Original = original, Patch = p, Type = type });
                    }
                }
                Take(info.Prefixes, HarmonyPatchType.Prefix);
                Take(info.Postfixes, HarmonyPatchType.Postfix);
                Take(info.Transpilers, HarmonyPatchType.Transpiler);
                Take(info.Finalizers, HarmonyPatchType.Finalizer);
                Take(info.ILManipulators, HarmonyPatchType.ILManipulator);
            }
        }

        // The methods matched by 'Type:Method', kept to mod methods: the game's own cannot be skipped. A method
        // returning nothing can be skipped, and a bool-returning one only when it is a registered Harmony prefix.
        void FindSkip(string spec, ModRegistry registry)
        {
            var game = typeof(ZNet).Assembly;
            foreach (var method in ResolveMethods(spec).OfType<MethodInfo>())
            {
                var owner = method.DeclaringType?.Assembly;
                // Assemblies named "assembly_…" or "UnityEngine…" count as the game's own, as does
                // the one holding ZNet.
                if (owner == null || owner == game || owner.GetName().Name.StartsWith("assembly_") || owner.GetName().Name.StartsWith("UnityEngine"))
                {
                    Error = "only mod methods can be skipped, not the game's own";
                    return;
                }
                // Abstract methods, open generics and methods without a body cannot take a prefix,
                // so they are passed over without an error.
                if (method.IsAbstract || method.ContainsGenericParameters || method.GetMethodBody() == null) continue;
                if (method.ReturnType == typeof(void))
                    _skipped.Add(method);
                else if (method.ReturnType == typeof(bool))
                {
                    // Other bool-returning methods are left out. Only for a prefix is true known
                    // to be a harmless answer.
                    if (IsHarmonyPrefix(method)) _skipped.Add(method);
                }
            }
            if (_skipped.Count == 0 && Error == null)
                Error = "'" + spec + "': no method that can be skipped safely (it must return nothing, or be a Harmony prefix)";
        }

        // The object(s) to switch off: every loaded copy of a prefab, or one object by instance id or by path.
        string FindObjects(int id, string path, string prefab)
        {
            if (!string.IsNullOrWhiteSpace(prefab))
            {
                // Every loaded copy of the prefab, switched off together.
                string name = prefab.Trim();
                var scene = ZNetScene.instance;
                if (scene == null) { Error = "not in a world"; return null; }
                if (scene.GetPrefab(name) == null) { Error = "no prefab called '" + name + "' (use the names perf/objects lists)"; return null; }
                var prefabId = name.GetStableHashCode();
                var loaded = GameContext.LoadedOfPrefab(prefabId);
                if (loaded.Count == 0) { Error = "no copies of " + name + " are loaded here"; return null; }
                foreach (var copy in loaded)
                {
                    // One refused copy refuses the whole prefab.
                    string refused = Refuse(copy);
                    if (refused != null) { Error = name + ": " + refused; return null; }
                }
                _objects.AddRange(loaded);
                return "prefab " + name + " (" + loaded.Count + " loaded copies switched off)";
            }

            GameObject go = null;
            if (id != 0)
            {
                var o = Resources.InstanceIDToObject(id);
                go = o as GameObject;
                // An instance id of a component stands for its GameObject. c != null uses Unity's
                // check for destroyed objects.
                if (go == null && o is Component c && c != null) go = c.gameObject;
                if (go == null) { Error = "no live object with instanceId " + id; return null; }
            }
            else
            {
                // Leading and trailing slashes are trimmed, so "/A/B/" and "A/B" name the same
                // path.
                string trimmedPath = path.Trim().Trim('/');
                go = FindPath(trimmedPath, out string why);
                if (go == null) { Error = why; return null; }
            }
            string refusal = Refuse(go);
            if (refusal != null) { Error = refusal; return null; }
            _objects.Add(go);
            return "object " + PathOf(go.transform);
        }

        static string Refuse(GameObject go)
        {
            // Switching off what holds the player character, a mod's own machinery or the game's core objects
            // stops the game itself
            var player = Player.m_localPlayer;
            if (player != null && (go == player.gameObject || player.transform.IsChildOf(go.transform)))
                return "that holds the player character";
            // Inactive children are searched too.
            foreach (var c in go.GetComponentsInChildren<Component>(true))
            {
                // Components whose script is missing come back null.
                if (c == null) continue;
                if (c is BepInEx.BaseUnityPlugin || c.GetType().Assembly == typeof(Plugin).Assembly || c.GetType().Assembly.GetName().Name.StartsWith("ValAgentBridge"))
                    return "that holds mods' plugins (or this monitor or the bridge), which would stop them";
                if (c is ZNet || c is ZNetScene || c is Game || c is ZoneSystem || c is EnvMan)
                    return "that is one of the game's core objects; switching it off stops the world";
            }
            return null;
        }

        // Finds objects by their transform path from any scene root, not only the active scene.
        static GameObject FindPath(string path, out string error)
        {
            error = null;
            string[] parts = path.Split('/');
            // Split never returns an empty array, so an empty path shows up as an empty first
            // part.
            if (parts.Length == 0 || parts[0].Length == 0) { error = "empty objectPath"; return null; }
            var roots = new List<GameObject>();
            for (int i = 0; i < SceneManager.sceneCount; i++)
            {
                var s = SceneManager.GetSceneAt(i);
                if (s.isLoaded) roots.AddRange(s.GetRootGameObjects());
            }
            // The monitor object's own scene is searched as well.
            var monitorScene = Plugin.Instance != null ? Plugin.Instance.gameObject.scene : new Scene();
            if (monitorScene.IsValid() && monitorScene.isLoaded) roots.AddRange(monitorScene.GetRootGameObjects());

            var current = roots.Where(r => r != null && r.name == parts[0]).Select(r => r.transform).ToList();
            for (int i = 1; i < parts.Length && current.Count > 0; i++)
            {
                var next = new List<Transform>();
                foreach (var t in current)
                    for (int j = 0; j < t.childCount; j++)
                        if (t.GetChild(j).name == parts[i]) next.Add(t.GetChild(j));
                current = next;
            }
            if (current.Count == 0) { error = "no object at '" + path + "' (paths as debug/scene_tree shows them)"; return null; }
            // An ambiguous path is refused rather than picking one object.
            if (current.Count > 1) { error = "'" + path + "' matches " + current.Count + " objects; use objectId (from debug/find_objects) to pick one, or prefab for all copies"; return null; }
            return current[0].gameObject;
        }

        static string PathOf(Transform t)
        {
            var parts = new List<string>();
            // The path includes the root's name, in the form FindPath takes.
            for (var c = t; c != null; c = c.parent) parts.Add(c.name);
            parts.Reverse();
            return string.Join("/", parts.ToArray());
        }

        // Whether this IS a registered prefix, not just a method that returns bool.
        static bool IsHarmonyPrefix(MethodInfo m)
        {
            try
            {
                // Scans every patched method, so each candidate's cost grows with the number of
                // patches in the game.
                return Harmony.GetAllPatchedMethods().Any(o =>
                {
                    var info = Harmony.GetPatchInfo(o);
                    return info != null && info.Prefixes.Any(p => p.PatchMethod == m);
                });
            }
            catch { return false; }
        }

        // The methods 'Type:Method' names: every method of that name declared on the type.
        static List<MethodBase> ResolveMethods(string spec)
        {
            int colon = spec.LastIndexOf(':');
            // The last colon splits type from method: "Player:Update" gives type "Player", method
            // "Update". Every overload of that name is returned.
            if (colon <= 0 || colon == spec.Length - 1) return new List<MethodBase>();
            Type type = null;
            try { type = AccessTools.TypeByName(spec.Substring(0, colon)); } catch { }
            if (type == null) return new List<MethodBase>();
            string name = spec.Substring(colon + 1);
            return type.GetMethods(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)
                .Where(m => m.Name == name).Cast<MethodBase>().ToList();
        }

        void AddRound()
        {
            // The two turns of a round, the normal one first on every other round.
            bool normalFirst = (Plan.Count / 2) % 2 == 0;
            Plan.Add(normalFirst);   // true: the normal turn comes first
            Plan.Add(!normalFirst);
        }

        public IEnumerable<string> Describe()
        {
            foreach (var r in _removed)
                yield return r.Type + " " + Instrumenter.Describe(r.Patch.PatchMethod) + " on " + Instrumenter.Describe(r.Original);
            foreach (var m in _skipped)
                yield return "skip " + Instrumenter.Describe(m);
            // At most 50 objects are listed.
            foreach (var o in _objects.Where(o => o != null).Take(50))
                yield return "switch off " + PathOf(o.transform) + " (instanceId " + o.GetInstanceID() + ")";
        }

        public int PatchCount => _removed.Count;
        public int SkipCount => _skipped.Count;
        public int ObjectCount => _objects.Count;

        // Prefix for a skipped method returning nothing: its body does not run.
        static bool SkipPrefix() { return false; }
        // Prefix for a skipped Harmony prefix: its body does not run and it answers true, so the method it
        // patches still runs.
        static bool SkipPrefixKeepGoing(ref bool __result) { __result = true; return false; }

        static readonly MethodInfo SkipVoid = AccessTools.Method(typeof(AbTest), "SkipPrefix");
        static readonly MethodInfo SkipBool = AccessTools.Method(typeof(AbTest), "SkipPrefixKeepGoing");

        // Takes everything off: the crumb file first, then the mod's patches off, the skipping prefixes on and the
        // objects switched off. Does nothing when everything is already off.
        void TakeOff()
        {
            if (_off) return;
            // Set before the work, so a call after a partial failure does not take things off
            // twice.
            _off = true;
            // The crumb file is written before anything is changed, so a crash part way through
            // taking off still leaves the note. A failed write is ignored and the test goes on
            // without one.
            try { File.WriteAllText(_crumbPath, "A/B test had these taken off (only for that session):\n" + string.Join("\n", Describe().ToArray()) + "\n"); } catch { }
            foreach (var r in _removed)
            {
                try { new Harmony(r.Patch.owner).Unpatch(r.Original, r.Patch.PatchMethod); }
                catch (Exception e) { _log.LogWarning("A/B test: could not take off " + Instrumenter.Describe(r.Patch.PatchMethod) + ": " + e.Message); }
            }
            foreach (var m in _skipped)
            {
                // Priority.First puts the skip prefix ahead of other prefixes on the method.
                try { _skipHarmony.Patch(m, prefix: new HarmonyMethod(m.ReturnType == typeof(bool) ? SkipBool : SkipVoid) { priority = Priority.First }); }
                catch (Exception e) { _log.LogWarning("A/B test: could not skip " + Instrumenter.Describe(m) + ": " + e.Message); }
            }
            foreach (var o in _objects)
            {
                // Objects already inactive are neither touched nor added to _switchedOff. PutBack
                // therefore never switches on something that was off before the test.
                if (o == null || !o.activeSelf) continue;
                try { o.SetActive(false); _switchedOff.Add(o); }
                catch (Exception e) { _log.LogWarning("A/B test: could not switch off " + o.name + ": " + e.Message); }
            }
        }

        // Frame rate caps lifted for the test (VSync off, no target frame rate); the game's settings are put back
        // when the test ends.
        int _savedTarget, _savedVsync;
        bool _uncapped;
        /// <summary>
        /// Column order must match what CsvLine writes.
        /// </summary>
        public const string CsvHeader = "session,time,what,seconds_per_turn,turns,cpu_ms_normal,cpu_ms_off,garbage_kb_per_frame_normal,garbage_kb_per_frame_off,frame_ms_normal,frame_ms_off,gc_per_min_normal,gc_per_min_off,verdict,rounds_used,rounds_left_out,game_version,mods_fingerprint\n";
        // How much the managed heap grew over the counted frames of this turn, and over how many frames.
        long _heapBytes;
        int _heapFrames;

        // Heap size at the last frame; -1 until the turn's first frame.
        long _prevHeap = -1;

        // The main thread's CPU cycles over the counted frames of this turn.
        ulong _prevCycles;
        ulong _cycles;
        int _cpuFrames;

        // Objects this test switched off, to switch back on.
        readonly List<GameObject> _switchedOff = new List<GameObject>();

        // Back to how the game was before: the skipping prefixes off, the mod's patches back on, the objects back
        // on. Does nothing when nothing is taken off.
        public void PutBack()
        {
            if (!_off) return;
            _off = false;
            int restoreFailures = 0;
            // Only patches under the skip instance's own id are removed.
            foreach (var m in _skipped)
            {
                try { _skipHarmony.Unpatch(m, HarmonyPatchType.All, _skipHarmony.Id); }
                catch (Exception e) { restoreFailures++; _log.LogError("A/B test: could not un-skip " + Instrumenter.Describe(m) + ": " + e.Message); }
            }
            foreach (var r in _removed)
            {
                var p = r.Patch;
                // If it's still on, it needs no putting back
                try { var info = Harmony.GetPatchInfo(r.Original); if (info != null && All(info).Any(x => x.PatchMethod == p.PatchMethod)) continue; }
                catch { }
                try { PatchBack(r.Original, r.Type, p); }
                catch (Exception e) { restoreFailures++; _log.LogError("A/B test: could not put back " + Instrumenter.Describe(p.PatchMethod) + " on " + Instrumenter.Describe(r.Original) + ": " + e.Message); }
            }
            // Only objects this test switched off are switched back on.
            foreach (var o in _switchedOff)
            {
                if (o == null) continue;
                try { o.SetActive(true); }
                catch (Exception e) { restoreFailures++; _log.LogError("A/B test: could not switch " + o.name + " back on: " + e.Message); }
            }
            _switchedOff.Clear();
            // The crumb file is kept when anything could not be put back, so the next start
            // reports it.
            if (restoreFailures > 0)
                _log.LogError("A/B test: " + restoreFailures + " patch(es) or object(s) could not be put back. Restart the game before playing on.");
            else
                { try { File.Delete(_crumbPath); } catch { } }
        }

        /// <summary>Puts a patch back as it was.</summary>
        internal static void PatchBack(MethodBase original, HarmonyPatchType type, Patch p)
        {
            // Priority, before and after are copied so the patch takes the same place among
            // the method's other patches as before.
            var method = new HarmonyMethod(p.PatchMethod) { priority = p.priority, before = p.before, after = p.after, debug = p.debug };
            // The patch goes back under its own owner id. It stays attributed to its mod,
            // and a later unpatch by owner finds it.
            var harmony = new Harmony(p.owner);
            switch (type)
            {
                case HarmonyPatchType.Prefix: harmony.Patch(original, prefix: method); break;
                case HarmonyPatchType.Postfix: harmony.Patch(original, postfix: method); break;
                case HarmonyPatchType.Transpiler: harmony.Patch(original, transpiler: method); break;
                case HarmonyPatchType.Finalizer: harmony.Patch(original, finalizer: method); break;
                case HarmonyPatchType.ILManipulator: harmony.Patch(original, ilmanipulator: method); break;
            }
        }

        internal static IEnumerable<Patch> All(Patches info)
        {
            return info.Prefixes.Concat(info.Postfixes).Concat(info.Transpilers).Concat(info.Finalizers).Concat(info.ILManipulators);
        }

        public string Status
        {
            get
            {
                if (Done) return "A/B test finished";
                // Math.Max keeps Plan readable while Step is still -1.
                return "A/B test " + What + ": turn " + (Step + 1) + "/" + Plan.Count + " (" + (Plan[Math.Max(0, Step)] ? "normal" : "taken off") + ")"
                    + (Script == null ? "" : ", action script run " + (Script.Runs - _runsAtTurnStart) + (Script.Running ? " running" : ""));
            }
        }

        public void Begin(Plugin p)
        {
            _savedTarget = Application.targetFrameRate;
            _savedVsync = QualitySettings.vSyncCount;
            // Caps are saved first. _uncapped gates Uncap and RestoreCap, so restore happens once
            // and only after Begin.
            _uncapped = true;
            StartPhase(p, 0);
        }

        void Uncap()
        {
            // Applied again at every turn start. Does nothing before Begin or after RestoreCap.
            if (!_uncapped) return;
            QualitySettings.vSyncCount = 0;
            Application.targetFrameRate = -1;
        }

        void RestoreCap()
        {
            if (!_uncapped) return;
            _uncapped = false;
            QualitySettings.vSyncCount = _savedVsync;
            Application.targetFrameRate = _savedTarget;
        }

        // Called once per frame; use says whether this frame counts for the turn's averages.
        public void Frame(bool use)
        {
            // The countdown is 0 at turn start, so the first frame samples the conditions and sets
            // the start position. After that they are sampled every 30 frames.
            if (--_sampleCountdown <= 0) { _sampleCountdown = 30; SampleConditions(); }
            if (CpuClock.Available)
            {
                ulong c = CpuClock.Read();
                // _prevCycles is reset to 0 at each turn start, so a turn's first frame only sets
                // the baseline. Frames not in use still move the baseline, so the next used frame
                // counts only its own interval. A counter that went backwards is dropped.
                if (use && _prevCycles != 0 && c >= _prevCycles)
                {
                    _cycles += c - _prevCycles;
                    _cpuFrames++;
                }
                _prevCycles = c;
            }

            long now;
            try { now = GC.GetTotalMemory(false); } catch { return; }
            // Frames where the heap shrank (a collection ran) are dropped, so only growth counts
            // as garbage. Heap 100.0 → 100.5 → 60.0 → 60.4 MB counts 0.5 + 0.4 MB over 2 frames.
            if (use && _prevHeap >= 0 && now >= _prevHeap)
            {
                _heapBytes += now - _prevHeap;
                _heapFrames++;
            }
            _prevHeap = now;
        }

        public void Tick(Plugin p)
        {
            var current = p.Current;
            if (Done || current == null) return;

            if (Script != null)
            {
                Script.Collect();
                // One failed or unstartable script run stops the whole test.
                if (Script.Failed > 0 || Script.Error != null)
                {
                    _log.LogWarning("A/B test: the action script " + (Script.Error != null ? "could not start: " + Script.Error : "failed: " + Script.LastFailure) + ". Stopping the test.");
                    p.StopTest(true);
                    return;
                }
                // Waits while the script runs.
                if (Script.Running) return;
                // The turn ends once its time is up and the script has run since it began; until then the script
                // is started again (not while warming up).
                if (current.MeasuredSeconds < Seconds || Script.Runs == _runsAtTurnStart)
                {
                    // While warming up the script is not started, so its runs fall in measured
                    // time.
                    if (!p.WarmingUp) Script.Start();
                    return;
                }
                _turn.ScriptRuns = Script.Runs - _runsAtTurnStart;
            }
            else if (current.MeasuredSeconds < Seconds)
                return;

            RecordPhase(p, current);
            // Rounds are added only once the last planned turn is recorded, below MaxRounds, and
            // only when at least two rounds were asked for.
            if (Step + 1 == Plan.Count && Plan.Count / 2 < MaxRounds && _requestedRounds >= 2)
            {
                // Another round when one was left out or the rounds disagree in size, up to MaxRounds.
                string why = WhyAnotherRound();
                if (why != null) { AddRound(); _log.LogInfo("A/B test: adding round " + (Plan.Count / 2) + " (" + why + ")."); }
            }
            if (Step + 1 < Plan.Count) StartPhase(p, Step + 1);
            else Finish(p);
        }

        // Weather, player position and loaded-object count, for telling whether a round's two turns ran under the
        // same conditions.
        void SampleConditions()
        {
            try
            {
                var env = EnvMan.instance;
                string w = env == null ? null : env.GetCurrentEnvironment()?.m_name;
                // Weather is stored only when it differs from the last entry, at most 6 entries
                // per turn.
                if (!string.IsNullOrEmpty(w) && (_turn.Weathers.Count == 0 || _turn.Weathers[_turn.Weathers.Count - 1] != w))
                    if (_turn.Weathers.Count < 6) _turn.Weathers.Add(w);
            }
            catch { }

            var player = Player.m_localPlayer;
            if (player != null)
            {
                Vector3 at = player.transform.position;
                if (!_turn.HasPos) { _turn.HasPos = true; _turn.StartPos = at; }
                else _turn.MovedM = Math.Max(_turn.MovedM, Vector3.Distance(_turn.StartPos, at));
            }

            int objects = GameContext.LoadedObjects();
            // A negative count means it could not be read.
            if (objects >= 0)
            {
                // ObjectsMin starts at -1, meaning no count seen yet.
                _turn.ObjectsMin = _turn.ObjectsMin < 0 ? objects : Math.Min(_turn.ObjectsMin, objects);
                _turn.ObjectsMax = Math.Max(_turn.ObjectsMax, objects);
            }
        }

        // Why a round's two turns cannot be compared (weather changed, player moved, loaded objects changed), or
        // null when they can.
        static string RoundProblem(Phase a, Phase b)
        {
            // Any two different weather names across the round's turns leave it out. A turn with
            // no weather read adds nothing.
            if (a.Weathers.Concat(b.Weathers).Distinct().Count() > 1)
                return "weather changed (" + a.WeatherText + " | " + b.WeatherText + ")";
            if (a.HasPos && b.HasPos)
            {
                // Distance moved is the farthest move within either turn, or the distance between
                // the two turns' start points, whichever is larger.
                float moved = Math.Max(Math.Max(a.MovedM, b.MovedM), Vector3.Distance(a.StartPos, b.StartPos));
                if (moved > MaxMoveM) return "player moved " + moved.ToString("0") + " m";
            }
            int lo = Math.Min(a.ObjectsMin, b.ObjectsMin), hi = Math.Max(a.ObjectsMax, b.ObjectsMax);
            // The allowed change is 15% of the largest count. Counts of 850 to 1000 differ by 150,
            // which is not more than 150, so the round is kept; 849 would leave it out. lo ≤ 0
            // means a count was missing or zero, and the check is skipped.
            if (lo > 0 && hi - lo > MaxObjectChange * hi)
                return "loaded objects changed (" + lo + " to " + hi + ")";
            return null;
        }

        // Why another round is worth running, or null.
        string WhyAnotherRound()
        {
            var t = Compare(MainMetric(out _));
            // Left-out rounds add a round only while the usable rounds are fewer than the rounds
            // asked for.
            if (t.LeftOut > 0 && t.Pairs < _requestedRounds)
                return t.LeftOut + " round(s) left out because conditions changed";
            if (t.Pairs >= 2 && !t.Real && t.SameWay)
                return "every round agrees but the sizes vary";
            return null;
        }

        // What decides what a test says: the main thread's per-frame CPU time when every turn has one, else the
        // frame time.
        Func<Phase, double> MainMetric(out string name)
        {
            // One turn without a CPU figure switches every turn to frame time, so the turns are
            // never compared across two kinds of measure.
            bool cpu = Phases.All(x => !double.IsNaN(x.CpuMainMs));
            name = cpu ? "main-thread CPU" : "frame time";
            return cpu ? (Func<Phase, double>)(x => x.CpuMainMs) : x => x.FrameMs;
        }

        void StartPhase(Plugin p, int step)
        {
            Step = step;
            bool on = Plan[step];
            // PutBack and TakeOff do nothing when already in that state. Two off turns in a row
            // (the end of one round and the start of the next) therefore leave the patches and
            // objects untouched between them.
            if (on) PutBack();
            else TakeOff();
            Uncap();
            _heapBytes = 0;
            _heapFrames = 0;
            _prevHeap = -1;
            _prevCycles = 0;
            _cycles = 0;
            _cpuFrames = 0;
            _turn = new Phase();
            _sampleCountdown = 0;
            _runsAtTurnStart = Script == null ? 0 : Script.Runs;
            p.StartCapture(CaptureMode.Baseline, Label + " " + (on ? "normal" : "off") + " " + (step + 1));
            if (p.Current != null) p.Current.AbTurn = true;
        }

        void RecordPhase(Plugin p, Capture c)
        {
            var s = Report.Summarize(c.Stats);
            // The main thread's CPU time per frame, from the cycle counter or else from the frame timing counters.
            double cpu = _cpuFrames > 0 ? CpuClock.ToMs(_cycles) / _cpuFrames : double.NaN;
            if (double.IsNaN(cpu) && p.Counters != null && p.Counters.FrameTimingSeen && p.Counters.TotTimingSamples > 0)
                cpu = p.Counters.TotCpuMain / p.Counters.TotTimingSamples;

            // At least 1 s, so the per-minute rates stay finite on very short captures.
            double seconds = Math.Max(1, c.MeasuredSeconds);
            // One last sample, so conditions up to the turn's end count.
            SampleConditions();
            var phase = _turn;
            phase.On = Plan[Step];
            phase.Capture = c.Number;
            // 50 fps gives 20 ms per frame. No fps gives NaN.
            phase.FrameMs = s.Fps > 0 ? 1000.0 / s.Fps : double.NaN;
            phase.CpuMainMs = cpu;
            phase.Fps1Low = s.Fps1Low;
            phase.GcPerMin = s.GcPerMin;
            phase.SlowPerMin = c.Stats.SpikeCount / seconds * 60;
            phase.Seconds = seconds;
            // 2,048,000 bytes over 1000 frames gives 2.0 KB per frame.
            phase.GarbageKbPerFrame = _heapFrames == 0 ? double.NaN : _heapBytes / 1024.0 / _heapFrames;
            Phases.Add(phase);
            _turn = new Phase();
        }

        public void Abort()
        {
            PutBack();
            RestoreCap();
            Done = true;
            // Judges only when at least one turn was recorded. Unlike Finish, it does not report
            // back to the plugin.
            if (Phases.Count > 0) Judge();
        }

        void Finish(Plugin p)
        {
            // Put back before judging, so the game is restored even if judging throws.
            PutBack();
            RestoreCap();
            Done = true;
            Judge();
            p.AbFinished(this);
        }

        void Judge()
        {
            VerdictLines.Clear();
            var on = Phases.Where(x => x.On).ToList();
            var off = Phases.Where(x => !x.On).ToList();
            if (on.Count == 0 || off.Count == 0) { Verdict = "not enough turns to compare"; return; }

            var metric = MainMetric(out string metricName);
            {
                // Each round's normal turn against its off turn; rounds whose conditions changed are left out.
                var t = Compare(metric);
                RoundsUsed = t.Pairs;
                RoundsLeftOut = t.LeftOut;
                // Nothing could be compared: every round was left out.
                if (t.Pairs == 0 && t.LeftOut > 0)
                {
                    Verdict = "NO RESULT: conditions changed in every round ("
                              + string.Join("; ", t.Problems.ToArray()) + "). Stand still in clear, pinned weather and run it again";
                    VerdictLines.Add(Verdict);
                    return;
                }
                double onAverage = on.Average(metric);
                // The percentage is relative to the normal average. A 0.4 ms difference on 8 ms
                // gives 5.0%.
                string pct = onAverage > 0 ? " (" + (100 * Math.Abs(t.Diff) / onAverage).ToString("0.0") + "%)" : "";
                string detail = "each normal turn vs the off turn next to it: "
                    + string.Join(", ", t.PairDiffs.Select(d => Signed(d)).ToArray()) + " ms";
                if (t.Pairs < 2)
                    Verdict = metricName + " " + Signed(t.Diff) + " ms per frame lower with it off" + pct + ", but only one round: can't tell real from normal variation";
                else if (t.Real && Math.Abs(t.Diff) >= 0.05)
                    Verdict = t.Diff > 0
                        ? "REAL COST: taking it off saved " + t.Diff.ToString("0.000") + " ms of " + metricName + " per frame" + pct + "; faster in every round (" + detail + ")"
                        : "REAL: the game used " + (-t.Diff).ToString("0.000") + " ms more " + metricName + " per frame with it off" + pct + "; slower in every round (" + detail + ")";
                else if (t.SameWay && t.Pairs >= 3 && Math.Abs(t.Diff) >= 0.05)
                    Verdict = "LEANS " + (t.Diff > 0 ? "COST" : "SLOWER WITHOUT IT")
                        + ": every round pointed the same way (" + Signed(t.Diff) + " ms per frame on average" + pct
                        + "), but the rounds vary too much in size to be sure; run more rounds (" + detail + ")";
                else
                    Verdict = "NO CLEAR DIFFERENCE in " + metricName + ": " + Signed(t.Diff) + " ms per frame on average"
                        + ", but the rounds disagree or the difference is smaller than their spread (" + detail + ")";
                VerdictLines.Add(Verdict);
                if (t.LeftOut > 0)
                    VerdictLines.Add("Left out " + t.LeftOut + " round(s) because conditions changed: " + string.Join("; ", t.Problems.ToArray()));
                if (Phases.All(x => !double.IsNaN(x.GarbageKbPerFrame)))
                {
                    var g = Compare(x => x.GarbageKbPerFrame);
                    VerdictLines.Add("Garbage per frame (whole game): " + on.Average(x => x.GarbageKbPerFrame).ToString("0.0")
                        + " KB normal, " + off.Average(x => x.GarbageKbPerFrame).ToString("0.0") + " KB off"
                        + (g.Pairs < 2 ? "" : g.Real ? " (real: " + g.Diff.ToString("0.0") + " KB less per frame with it off in every round)" : " (rounds disagree: within normal variation)"));
                }
                VerdictLines.Add("Garbage collections per minute: " + on.Average(x => x.GcPerMin).ToString("0.0")
                    + " normal, " + off.Average(x => x.GcPerMin).ToString("0.0") + " off"
                    + (Seconds < 45 ? " (short turns hold only a few collections: rough)" : ""));
                VerdictLines.Add("1% low FPS: " + on.Average(x => x.Fps1Low).ToString("0.0") + " normal, " + off.Average(x => x.Fps1Low).ToString("0.0") + " off; slow frames per minute: " + on.Average(x => x.SlowPerMin).ToString("0.0") + " normal, " + off.Average(x => x.SlowPerMin).ToString("0.0") + " off");
            }
        }

        // One turn's figures and the conditions it ran under.
        public sealed class Phase
        {
            public bool On;
            public int Capture;
            public double FrameMs;
            public double CpuMainMs;
            public double Fps1Low;
            public double GcPerMin;
            public double SlowPerMin;
            public double Seconds;
            public double GarbageKbPerFrame;
            public float MovedM;
            public bool HasPos;
            public int ScriptRuns;
            public Vector3 StartPos;
            public List<string> Weathers = new List<string>();
            public int ObjectsMin = -1;
            public int ObjectsMax = -1;

            public string WeatherText => Weathers.Count == 0 ? "?" : string.Join(" -> ", Weathers.ToArray());
        }

        // Pairs up the turns: turns 2n and 2n+1 form a round. For each round not left out, how much higher the
        // value is with the thing on; averaged over those rounds, with their spread.

        sealed class Comparison
        {
            public double Diff, Spread;
            public int Pairs;
            public int LeftOut;
            public bool Real, SameWay;
            public List<string> Problems = new List<string>();
            public List<double> PairDiffs = new List<double>();
        }

        Comparison Compare(Func<Phase, double> f)
        {
            var t = new Comparison();
            // Turns 2n and 2n+1 form round n+1. An odd last turn belongs to no round.
            for (int i = 0; i + 1 < Phases.Count; i += 2)
            {
                var first = Phases[i];
                var second = Phases[i + 1];
                // Only a normal turn against an off turn forms a round.
                if (first.On == second.On) continue;
                string problem = RoundProblem(first, second);
                if (problem != null) { t.LeftOut++; t.Problems.Add("round " + (i / 2 + 1) + ": " + problem); continue; }

                // How much more the game spends while the thing is NOT taken out: that is the cost of what is right there
                t.PairDiffs.Add(first.On ? f(first) - f(second) : f(second) - f(first));
            }
            t.Pairs = t.PairDiffs.Count;
            if (t.Pairs == 0) return t;
            t.Diff = t.PairDiffs.Average();
            t.Spread = t.PairDiffs.Max() - t.PairDiffs.Min();
            t.SameWay = t.PairDiffs.All(d => d > 0) || t.PairDiffs.All(d => d < 0);
            // "Real": at least two rounds, all pointing the same way, and a difference bigger than their spread.
            t.Real = t.Pairs >= 2 && t.SameWay && Math.Abs(t.Diff) > t.Spread;
            return t;
        }
        static string Signed(double v) { return (v >= 0 ? "+" : "") + v.ToString("0.000"); }

        // One line for the A/B history file: each figure averaged over the normal and the off turns, plus the
        // verdict and how many rounds it used.
        public string CsvLine(string session, ModRegistry registry)
        {
            var sb = new StringBuilder();
            sb.Append(Csv.Q(session)).Append(',')
              .Append(DateTime.Now.ToString("HH:mm:ss", Csv.Inv)).Append(',')
              .Append(Csv.Q(What)).Append(',')
              .Append(Seconds.ToString("0", Csv.Inv)).Append(',')
              .Append(Phases.Count).Append(',');
            Func<bool, Func<Phase, double>, string> avg = (on, f) =>
            {
                var xs = Phases.Where(x => x.On == on).ToList();
                // A side with no turns is left as an empty field.
                return xs.Count == 0 ? "" : Csv.F(xs.Average(f), "0.000");
            };
            sb.Append(avg(true, x => x.CpuMainMs)).Append(',')
              .Append(avg(false, x => x.CpuMainMs)).Append(',')
              .Append(avg(true, x => x.GarbageKbPerFrame)).Append(',')
              .Append(avg(false, x => x.GarbageKbPerFrame)).Append(',')
              .Append(avg(true, x => x.FrameMs)).Append(',')
              .Append(avg(false, x => x.FrameMs)).Append(',')
              .Append(avg(true, x => x.GcPerMin)).Append(',')
              .Append(avg(false, x => x.GcPerMin)).Append(',')
              .Append(Csv.Q(Verdict)).Append(',')
              .Append(RoundsUsed).Append(',')
              .Append(RoundsLeftOut).Append(',')
              .Append(Csv.Q(RunStamp.GameVersion)).Append(',')
              .Append(Csv.Q(RunStamp.ModsFingerprint(registry))).Append('\n');
            return sb.ToString();
        }

        // Run once when the monitor loads: a session that ended mid-test leaves the crumb file that says what
        // was taken off. Nothing to repair (patches are only taken off for that session); the file is logged so
        // it can be matched to whatever the game then crashed into, and deleted.
        public static void CheckLeftover(string rootFolder, ManualLogSource log)
        {
            // The same file name the constructor uses for the crumb.
            var path = Path.Combine(rootFolder, "ab-test-in-progress.txt");
            try
            {
                if (!File.Exists(path)) return;
                log.LogWarning("The game closed during an A/B test last time. Nothing needs repairing (patches are only taken off for that session); if it crashed, the cause may be what was taken off:\n" + File.ReadAllText(path));
                File.Delete(path);
            }
            catch { }
        }
    }
}
