using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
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
    /// ZDO.Serialize(ZPackage) or a parameterless ZDO packer returning bytes (one object packed: its prefab
    /// and the bytes of its data; the few bytes of id, revisions and owner the sender adds around each object
    /// are not counted), the ZDO's Set, SetPosition and SetRotation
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

        private static readonly Type[] PackArgs = { typeof(ZPackage) };
        private static readonly string[] ChangeNames = { "Set", "SetPosition", "SetRotation", "IncreaseDataRevision" };
        /// <summary>The object's data revision (a field or property of the game's ZDO); null when this game has none, and every outermost setter call then counts.</summary>
        private static readonly Func<ZDO, long> Revision = RevisionReader();
        private static readonly AccessTools.FieldRef<ZNetScene, Dictionary<ZDO, ZNetView>> Instances =
            Safe(() => AccessTools.FieldRefAccess<ZNetScene, Dictionary<ZDO, ZNetView>>("m_instances"));
        /// <summary>
        /// Maps a patched method's stack frame back to the game method (HarmonyX has it; when this Harmony
        /// lacks it, the copy is matched to a patched method by its name).
        /// </summary>
        private static readonly MethodInfo OriginalFromFrame =
            Safe(() => AccessTools.Method(typeof(Harmony), "GetOriginalMethodFromStackframe", new[] { typeof(StackFrame) }));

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
        // Patched copies seen in call stacks, by name, and the method each is a copy of (null: not known).
        private readonly Dictionary<string, MethodBase> _copies = new Dictionary<string, MethodBase>();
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

            // The object's packer: Serialize(ZPackage) writes it into the package; a game build without it
            // packs it with a parameterless ...Serialize that returns its bytes.
            bool sends = w.Hook(Find(typeof(ZDOMan), "SendZDOs", null), nameof(SendEnter), null, nameof(SendLeave));
            var pack = Find(typeof(ZDO), "Serialize", PackArgs);
            if (pack != null) sends &= w.Hook(pack, nameof(PackEnter), nameof(PackDone), null);
            else sends &= BytePackers().Count(m => w.Hook(m, null, nameof(PackedBytes), null)) > 0;
            w.Hook(Find(typeof(ZDOMan), "RPC_ZDOData", null), nameof(ReceiveEnter), null, nameof(ReceiveLeave));

            var change = new List<MethodBase>();
            try
            {
                change.AddRange(AccessTools.GetDeclaredMethods(typeof(ZDO)).Where(m => ChangeNames.Contains(m.Name)
                    && !m.IsStatic && !m.IsAbstract && !m.ContainsGenericParameters));
            }
            catch { }
            int changes = change.Count(m => w.Hook(m, nameof(ChangeEnter), null, nameof(ChangeLeave)));

            if (!sends) log.LogWarning("Upload watch: ZDOMan.SendZDOs or the ZDO's packing (Serialize) has changed in this game version; what is sent is not counted.");
            if (changes == 0) log.LogWarning("Upload watch: no ZDO change method found in this game version; changes are not counted.");
            log.LogDebug("Upload watch on: " + w._patched.Count + " game methods patched.");
            return w;
        }

        private static List<MethodInfo> BytePackers()
        {
            try
            {
                return AccessTools.GetDeclaredMethods(typeof(ZDO)).Where(m => !m.IsStatic && !m.IsAbstract && m.ReturnType == typeof(byte[])
                    && m.GetParameters().Length == 0 && m.Name.EndsWith("Serialize", StringComparison.Ordinal)).ToList();
            }
            catch { return new List<MethodInfo>(); }
        }

        private static MethodBase Find(Type type, string name, Type[] args)
        {
            try { return AccessTools.Method(type, name, args); }
            catch { return null; }
        }

        private bool Hook(MethodBase method, string prefix, string postfix, string finalizer)
        {
            if (method == null) return false;
            try
            {
                _harmony.Patch(method,
                    prefix: prefix == null ? null : new HarmonyMethod(typeof(UploadWatch), prefix),
                    postfix: postfix == null ? null : new HarmonyMethod(typeof(UploadWatch), postfix),
                    finalizer: finalizer == null ? null : new HarmonyMethod(typeof(UploadWatch), finalizer));
                _patched.Add(method);
                return true;
            }
            catch (Exception e)
            {
                _log.LogWarning("Upload watch: could not patch " + Instrumenter.Describe(method) + ": " + e.Message);
                return false;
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
            var now = new Dictionary<int, int[]>();
            try
            {
                foreach (var kv in Instances(scene))
                {
                    ZDO z = kv.Key;
                    if (z == null) continue;
                    int hash = z.GetPrefab();
                    if (!now.TryGetValue(hash, out var c)) now[hash] = c = new int[2];
                    c[0]++;
                    if (z.IsOwner()) c[1]++;
                }
            }
            catch { return; }
            foreach (var kv in now)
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

        // The parameterless packer: the object's bytes are what it returns.
        private static void PackedBytes(ZDO __instance, byte[] __result)
        {
            var w = _current;
            if (w == null || _sending == 0 || !OnMain || __instance == null) return;
            try
            {
                var r = w.RowFor(__instance.GetPrefab());
                r.Sent++;
                r.SentBytes += __result?.Length ?? 0;
            }
            catch { }
        }

        // A change: the outermost change method, when the revision went up in it; never while the server's data
        // is read in. The revision before is kept in __state.
        private static void ChangeEnter(ZDO __instance, out long __state)
        {
            __state = 0;
            if (!OnMain) return;
            _changing++;
            if (_changing == 1 && Revision != null && __instance != null)
            {
                try { __state = Revision(__instance); } catch { }
            }
        }

        private static void ChangeLeave(ZDO __instance, long __state)
        {
            if (!OnMain || _changing == 0) return;
            _changing--;
            var w = _current;
            if (w == null || _changing != 0 || _receiving > 0 || __instance == null) return;
            try
            {
                if (Revision != null && Revision(__instance) == __state) return;
                var r = w.RowFor(__instance.GetPrefab());
                r.Changes++;
                if (r.Changes == 1 || r.Changes % SampleEvery == 0) w.Sample(r);
            }
            catch { }
        }

        /// <summary>Reads the data revision, whatever integer type the game keeps it in.</summary>
        private static Func<ZDO, long> RevisionReader()
        {
            try
            {
                FieldInfo field = null;
                MethodInfo getter = null;
                try { field = AccessTools.Field(typeof(ZDO), "m_dataRevision"); } catch { }
                if (field == null || field.IsStatic)
                {
                    field = null;
                    getter = AccessTools.Property(typeof(ZDO), "DataRevision")?.GetGetMethod(true);
                    if (getter == null || getter.IsStatic) return null;
                }
                Type type = field != null ? field.FieldType : getter.ReturnType;
                if (type == null || !type.IsPrimitive || type == typeof(bool) || type == typeof(float) || type == typeof(double)) return null;
                var dm = new DynamicMethod("ValPerfMonitor_ZdoRevision", typeof(long), new[] { typeof(ZDO) }, typeof(ZDO), true);
                var il = dm.GetILGenerator();
                il.Emit(OpCodes.Ldarg_0);
                if (getter != null) il.Emit(OpCodes.Callvirt, getter);
                else il.Emit(OpCodes.Ldfld, field);
                bool unsigned = type == typeof(uint) || type == typeof(ulong) || type == typeof(ushort) || type == typeof(byte) || type == typeof(char);
                il.Emit(unsigned ? OpCodes.Conv_U8 : OpCodes.Conv_I8);
                il.Emit(OpCodes.Ret);
                return (Func<ZDO, long>)dm.CreateDelegate(typeof(Func<ZDO, long>));
            }
            catch { return null; }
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

        private MethodBase Original(StackFrame frame)
        {
            MethodBase m = null;
            try { m = frame.GetMethod(); } catch { }
            if (m == null || m.DeclaringType != null) return m;
            // A Harmony-patched method runs as a generated copy with no declaring type; HarmonyX maps it back.
            if (OriginalFromFrame != null)
            {
                try { if (OriginalFromFrame.Invoke(null, new object[] { frame }) is MethodBase o && o.DeclaringType != null) return o; } catch { }
            }
            return FromCopyName(m.Name);
        }

        /// <summary>
        /// Without HarmonyX's mapping, the patched method whose copy this is, found by name: the copy's name
        /// holds the original's type and method name ("Type.Method_Patch1", "DMD&lt;Type::Method&gt;").
        /// Null when none matches.
        /// </summary>
        private MethodBase FromCopyName(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            if (_copies.TryGetValue(name, out var known)) return known;
            MethodBase found = null;
            int best = 0;
            try
            {
                foreach (var original in Harmony.GetAllPatchedMethods())
                {
                    var t = original?.DeclaringType;
                    if (t == null) continue;
                    foreach (var key in new[] { t.Name + "." + original.Name, t.Name + "::" + original.Name })
                    {
                        // The longest whole-name match wins: "Character.UpdateAI" over "Character.Update".
                        int at = name.IndexOf(key, StringComparison.Ordinal);
                        int end = at + key.Length;
                        if (at < 0 || key.Length <= best || (end < name.Length && char.IsLetterOrDigit(name[end]))) continue;
                        found = original;
                        best = key.Length;
                    }
                }
            }
            catch { }
            return _copies[name] = found;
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
