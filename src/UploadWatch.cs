using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using BepInEx.Logging;
using HarmonyLib;

namespace ValPerfMonitor
{
    /// <summary>
    /// What this client uploads to the server, per kind of world object (prefab): how many objects the game
    /// packs for sending and how many bytes their data takes, how often objects change here, and which code
    /// changed them, found from a sample of call stacks.
    ///
    /// Patched under its own Harmony id: ZDOMan.SendZDOs (objects packed while it runs are what is sent),
    /// ZDO.Serialize(ZPackage) (one object packed: its prefab and the bytes of its data; the few bytes of id,
    /// revisions and owner the sender adds around each object are not counted), the ZDO's Set, SetPosition and SetRotation
    /// methods and IncreaseDataRevision (a change: the outermost of them, when the object's data revision went
    /// up, so writing the same value again is not one; the small IncreaseDataRevision may be inlined into the
    /// setters, and a setter into its caller, so each catches what the other misses), and ZDOMan.RPC_ZDOData
    /// (what the server sends in is written into objects there, and is not a change made here).
    ///
    /// Counts are kept on the main thread only, where the game sends and changes its objects.
    /// </summary>
    internal sealed class UploadWatch
    {
        /// <summary>One kind of world object (prefab) and what it added to the upload.</summary>
        public sealed class Row
        {
            public string Name;
            public long Sent;
            public long SentBytes;
            public long Changes;
            /// <summary>Call stacks of changes looked at; ChangedBy holds what they found.</summary>
            public int Samples;
            /// <summary>The most loaded at once, and the most of them run by this client, at CountLoaded.</summary>
            public int Loaded;
            public int LoadedMine;
            internal int Hash;
            internal bool Named;
            internal readonly Dictionary<string, int> ChangedBy = new Dictionary<string, int>();
        }

        public const string CsvHeader =
            "prefab,sent,sent_per_s,kb_per_s,changes,changes_per_s,loaded_max,loaded_mine_max,stack_samples,changed_by\n";

        /// <summary>
        /// A row's change stack is looked at on its first change and then on every 32nd. At most 40
        /// stacks are taken per second in all, so a flood of changes costs little.
        /// </summary>
        private const int SampleEvery = 32;
        private const double MaxSamplesPerSecond = 40;
        /// <summary>How far out from the changing code a mod's frame is looked for.</summary>
        private const int MaxFramesOut = 16;

        private static readonly string[] ChangeNames = { "Set", "SetPosition", "SetRotation", "IncreaseDataRevision" };
        private static readonly AccessTools.FieldRef<ZNetScene, Dictionary<ZDO, ZNetView>> Instances =
            Safe(() => AccessTools.FieldRefAccess<ZNetScene, Dictionary<ZDO, ZNetView>>("m_instances"));

        private static T Safe<T>(Func<T> f) where T : class { try { return f(); } catch { return null; } }

        // The watch the patches report to; null when none runs.
        private static UploadWatch _current;
        private static int _mainThread;
        // Nesting of SendZDOs, RPC_ZDOData and the change methods (a Set may call another Set).
        private static int _sending, _receiving, _changing;

        private readonly Harmony _harmony;
        private readonly ModRegistry _registry;
        private readonly ManualLogSource _log;
        private readonly Dictionary<int, Row> _rows = new Dictionary<int, Row>();
        private readonly List<MethodBase> _patched = new List<MethodBase>();
        private readonly Assembly _self = typeof(UploadWatch).Assembly;
        private readonly Assembly _game = typeof(ZNet).Assembly;
        private readonly long _startTicks;
        private long _stopTicks = -1;
        private bool _stopped;
        // Sampling budget: samples allowed so far, refilled with time (at most one second's worth banked).
        private double _sampleTokens = MaxSamplesPerSecond;
        private long _tokensAt;

        /// <summary>Stopwatch ticks spent taking and reading call stacks; left out of the results.</summary>
        public long SampleTicks { get; private set; }

        private UploadWatch(string harmonyId, ModRegistry registry, ManualLogSource log)
        {
            _harmony = new Harmony(harmonyId);
            _registry = registry;
            _log = log;
            _startTicks = _tokensAt = Stopwatch.GetTimestamp();
        }

        /// <summary>
        /// Starts watching: patches the game where objects are sent and changed. Must run on the main thread.
        /// A part that cannot be patched is logged and left out; the watch still runs.
        /// </summary>
        public static UploadWatch Start(string harmonyId, ModRegistry registry, ManualLogSource log)
        {
            // Only one watch reports at a time; a previous one still on is stopped first, so the
            // patches are never doubled.
            _current?.Stop();
            var w = new UploadWatch(harmonyId, registry, log);
            _mainThread = Thread.CurrentThread.ManagedThreadId;
            _sending = _receiving = _changing = 0;
            _current = w;

            w.Hook(AccessTools.Method(typeof(ZDOMan), "SendZDOs"), nameof(SendEnter), null, nameof(SendLeave));
            w.Hook(AccessTools.Method(typeof(ZDO), "Serialize", new[] { typeof(ZPackage) }), nameof(PackEnter), nameof(PackDone), null);
            w.Hook(AccessTools.Method(typeof(ZDOMan), "RPC_ZDOData"), nameof(ReceiveEnter), null, nameof(ReceiveLeave));
            foreach (var m in AccessTools.GetDeclaredMethods(typeof(ZDO)).Where(m => ChangeNames.Contains(m.Name) && !m.IsStatic))
                w.Hook(m, nameof(ChangeEnter), null, nameof(ChangeLeave));
            log.LogDebug("Upload watch on: " + w._patched.Count + " game methods patched.");
            return w;
        }

        private void Hook(MethodBase method, string prefix, string postfix, string finalizer)
        {
            try
            {
                _harmony.Patch(method,
                    prefix: prefix == null ? null : new HarmonyMethod(typeof(UploadWatch), prefix),
                    postfix: postfix == null ? null : new HarmonyMethod(typeof(UploadWatch), postfix),
                    finalizer: finalizer == null ? null : new HarmonyMethod(typeof(UploadWatch), finalizer));
                _patched.Add(method);
            }
            catch (Exception e)
            {
                _log.LogWarning("Upload watch: could not patch " + Instrumenter.Describe(method) + ": " + e.Message);
            }
        }

        /// <summary>Takes the patches off; the figures stay readable. Seconds stops growing.</summary>
        public void Stop()
        {
            if (_stopped) return;
            _stopped = true;
            _stopTicks = Stopwatch.GetTimestamp();
            if (_current == this) _current = null;
            foreach (var m in _patched)
            {
                // Only this watch's own patches are removed; other mods' stay on the method.
                try { _harmony.Unpatch(m, HarmonyPatchType.All, _harmony.Id); }
                catch (Exception e) { _log.LogWarning("Upload watch: could not take the patch off " + Instrumenter.Describe(m) + ": " + e.Message); }
            }
            HarmonyCopies.FreeAndReport(_patched, _log, "the upload watch was on");
            _patched.Clear();
        }

        /// <summary>How long it watched (until Stop, or until now while it runs), at least one second.</summary>
        public double Seconds =>
            Math.Max(1.0, ((_stopTicks >= 0 ? _stopTicks : Stopwatch.GetTimestamp()) - _startTicks) / (double)Stopwatch.Frequency);

        /// <summary>Every prefab seen, biggest sender first (then most changed).</summary>
        public IEnumerable<Row> Rows
        {
            get
            {
                NameRows();
                return _rows.Values.OrderByDescending(r => r.SentBytes).ThenByDescending(r => r.Changes).ToList();
            }
        }

        public IEnumerable<Row> Top(int n) => Rows.Take(Math.Max(0, n));

        /// <summary>
        /// The loaded objects per prefab right now, and how many of them this client runs (owns); each row
        /// keeps the most seen. Main thread only.
        /// </summary>
        public void CountLoaded()
        {
            var scene = ZNetScene.instance;
            if (scene == null || Instances == null) return;
            var counts = new Dictionary<int, int[]>();
            try
            {
                foreach (var kv in Instances(scene))
                {
                    ZDO z = kv.Key;
                    if (z == null) continue;
                    int hash = z.GetPrefab();
                    if (!counts.TryGetValue(hash, out var c)) counts[hash] = c = new int[2];
                    c[0]++;
                    if (z.IsOwner()) c[1]++;
                }
            }
            catch { return; }
            foreach (var kv in counts)
            {
                var r = RowFor(kv.Key);
                r.Loaded = Math.Max(r.Loaded, kv.Value[0]);
                r.LoadedMine = Math.Max(r.LoadedMine, kv.Value[1]);
            }
        }

        /// <summary>The whole upload.csv, header included: prefabs that were sent or changed, biggest sender first.</summary>
        public string Csv()
        {
            double s = Seconds;
            var sb = new StringBuilder(CsvHeader);
            foreach (var r in Rows.Where(r => r.Sent + r.Changes > 0))
            {
                sb.Append(ValPerfMonitor.Csv.Q(r.Name)).Append(',')
                  .Append(r.Sent).Append(',')
                  .Append(ValPerfMonitor.Csv.F(r.Sent / s, "0.0")).Append(',')
                  .Append(ValPerfMonitor.Csv.F(r.SentBytes / s / 1024.0, "0.00")).Append(',')
                  .Append(r.Changes).Append(',')
                  .Append(ValPerfMonitor.Csv.F(r.Changes / s, "0.0")).Append(',')
                  .Append(r.Loaded).Append(',')
                  .Append(r.LoadedMine).Append(',')
                  .Append(r.Samples).Append(',')
                  .Append(ValPerfMonitor.Csv.Q(ChangedByText(r, 5))).Append('\n');
            }
            return sb.ToString();
        }

        /// <summary>
        /// The n most frequent changers of a row, with their share of its stack samples, e.g.
        /// "SampleMod: Wobble.Update 75%, game: Character.CustomFixedUpdate 25%". Empty without samples.
        /// </summary>
        public static string ChangedByText(Row r, int n)
        {
            if (r == null || r.Samples == 0) return "";
            return string.Join(", ", r.ChangedBy.OrderByDescending(kv => kv.Value).Take(Math.Max(0, n))
                .Select(kv => kv.Key + " " + (100.0 * kv.Value / r.Samples).ToString("0", ValPerfMonitor.Csv.Inv) + "%").ToArray());
        }

        private Row RowFor(int hash)
        {
            if (!_rows.TryGetValue(hash, out var r))
            {
                _rows[hash] = r = new Row { Hash = hash, Name = hash.ToString(ValPerfMonitor.Csv.Inv) };
                NameRow(r);
            }
            return r;
        }

        // Prefab names come from the scene's prefab list; a row whose prefab was not known yet is named later.
        private void NameRows()
        {
            foreach (var r in _rows.Values)
                if (!r.Named) NameRow(r);
        }

        private static void NameRow(Row r)
        {
            if (r.Hash == 0) { r.Name = "(no prefab)"; r.Named = true; return; }
            try
            {
                var scene = ZNetScene.instance;
                var prefab = scene != null ? scene.GetPrefab(r.Hash) : null;
                if (prefab != null) { r.Name = prefab.name; r.Named = true; }
            }
            catch { }
        }

        private static bool OnMain => Thread.CurrentThread.ManagedThreadId == _mainThread;

        // ZDOMan.SendZDOs: objects packed while it runs are what goes to the server.
        private static void SendEnter() { if (OnMain) _sending++; }
        private static void SendLeave() { if (OnMain && _sending > 0) _sending--; }

        // ZDOMan.RPC_ZDOData: objects written while it runs come from the server.
        private static void ReceiveEnter() { if (OnMain) _receiving++; }
        private static void ReceiveLeave() { if (OnMain && _receiving > 0) _receiving--; }

        // ZDO.Serialize(ZPackage): the package's size before, so the postfix has the object's bytes.
        private static void PackEnter(ZPackage __0, out int __state)
        {
            __state = -1;
            if (_current == null || _sending == 0 || __0 == null || !OnMain) return;
            try { __state = __0.Size(); } catch { }
        }

        private static void PackDone(ZDO __instance, ZPackage __0, int __state)
        {
            var w = _current;
            if (w == null || __state < 0 || __instance == null) return;
            try
            {
                var r = w.RowFor(__instance.GetPrefab());
                r.Sent++;
                r.SentBytes += Math.Max(0, __0.Size() - __state);
            }
            catch { }
        }

        // A change: the outermost change method, when the revision went up in it; never while the server's data
        // is read in. The revision before is kept in __state.
        private static void ChangeEnter(ZDO __instance, out uint __state)
        {
            __state = 0;
            if (!OnMain) return;
            _changing++;
            if (_changing == 1 && __instance != null) __state = __instance.m_dataRevision;
        }

        private static void ChangeLeave(ZDO __instance, uint __state)
        {
            if (!OnMain || _changing == 0) return;
            _changing--;
            var w = _current;
            if (w == null || _changing != 0 || _receiving > 0 || __instance == null) return;
            try
            {
                if (__instance.m_dataRevision == __state) return;
                var r = w.RowFor(__instance.GetPrefab());
                r.Changes++;
                if (r.Changes == 1 || r.Changes % SampleEvery == 0) w.Sample(r);
            }
            catch { }
        }

        /// <summary>
        /// Looks at the call stack of a change: the first frame outside the ZDO itself is the code that changed
        /// it; when that is the game's, a plug-in frame further out (a mod calling the game code) names the mod.
        /// </summary>
        private void Sample(Row r)
        {
            long t0 = Stopwatch.GetTimestamp();
            _sampleTokens = Math.Min(MaxSamplesPerSecond, _sampleTokens + (t0 - _tokensAt) * MaxSamplesPerSecond / Stopwatch.Frequency);
            _tokensAt = t0;
            if (_sampleTokens < 1) return;
            _sampleTokens -= 1;
            try
            {
                string key = Changer(new StackTrace(2, false));
                if (key == null) return;
                r.Samples++;
                r.ChangedBy.TryGetValue(key, out int n);
                r.ChangedBy[key] = n + 1;
            }
            catch { }
            finally { SampleTicks += Stopwatch.GetTimestamp() - t0; }
        }

        private string Changer(StackTrace trace)
        {
            MethodBase first = null;
            int firstAt = -1;
            for (int i = 0; i < trace.FrameCount; i++)
            {
                if (firstAt >= 0 && i - firstAt > MaxFramesOut) break;
                var m = Original(trace.GetFrame(i));
                var type = m?.DeclaringType;
                if (type == null) continue;
                var asm = type.Assembly;
                // The ZDO's own setters, this monitor, Harmony and the runtime are passed over.
                if (type == typeof(ZDO) || type.DeclaringType == typeof(ZDO) || asm == _self || Plumbing(asm)) continue;
                if (first == null)
                {
                    // The engine only calls into the code that changed it; it changes no objects itself.
                    if (IsEngine(asm)) continue;
                    first = m;
                    firstAt = i;
                    // Mod or library code that changed the object itself.
                    if (!IsGame(asm)) return ModName(asm) + ": " + Instrumenter.Describe(m);
                    continue;
                }
                // Further out only a plug-in counts (a mod calling the game code that changed it); other code
                // out there, such as what drives the engine's loop, is not the cause.
                var plugin = IsGame(asm) ? null : _registry?.ForPluginAssembly(asm);
                if (plugin != null) return plugin.Name + ": " + Instrumenter.Describe(m) + " > " + Instrumenter.Describe(first);
            }
            return first == null ? null : "game: " + Instrumenter.Describe(first);
        }

        // A Harmony-patched method runs as a generated copy; Harmony maps its frame back to the method.
        private static MethodBase Original(StackFrame frame)
        {
            try { return Harmony.GetOriginalMethodFromStackframe(frame); } catch { return null; }
        }

        private bool IsGame(Assembly asm)
        {
            return asm == _game || asm.GetName().Name.StartsWith("assembly_", StringComparison.Ordinal) || IsEngine(asm);
        }

        private static bool IsEngine(Assembly asm)
        {
            string name = asm.GetName().Name;
            return name.StartsWith("UnityEngine", StringComparison.Ordinal) || name.StartsWith("Unity.", StringComparison.Ordinal);
        }

        private static bool Plumbing(Assembly asm)
        {
            if (asm == typeof(object).Assembly || asm == typeof(Harmony).Assembly) return true;
            string name = asm.GetName().Name;
            return name == "0Harmony" || name == "netstandard" || name == "mscorlib" || name.StartsWith("System", StringComparison.Ordinal)
                || name.StartsWith("MonoMod", StringComparison.Ordinal) || name.StartsWith("Mono.", StringComparison.Ordinal);
        }

        private string ModName(Assembly asm)
        {
            try
            {
                var entry = _registry?.ForPluginAssembly(asm) ?? _registry?.Resolve(asm, null);
                if (entry != null) return entry.Name;
            }
            catch { }
            return asm.GetName().Name;
        }
    }
}
