/*
 * Times the startup methods of chosen mods. Begin reads the mod list from the monitor's config
 * and, optionally, the GUIDs in the newest startup_mods.csv, then watches assembly loads. Each
 * plugin assembly loaded later from the plugin folder whose BepInPlugin GUID or name matches gets
 * a Harmony prefix (Enter) and finalizer (Leave) on its eligible methods, with one MethodStat per
 * method in _byMethod. Enter and Leave share a main-thread stack of frames that splits each call
 * into total and own time. Finish snapshots the called methods into Results, unpatches them and
 * warns about names that matched nothing; Csv and HookSeconds read the results afterwards.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Mono.Cecil;
using UnityEngine;

namespace ValPerfMonitor
{
    // Splits the startup of selected mods into their own methods (Harmony prefix + postfix per
    // method) so the log and startup_methods.csv can say which methods of a mod its startup time is
    // spent in. Two sources: names from the config ("Split startup of these mods") and, optionally,
    // the slowest mods from the last launch. The timers are removed again in Finish.
    internal static class StartupDetail
    {
        public const string Section = "6 - Startup split";
        public const string ModsKey = "Split startup of these mods";
        public const string SlowestKey = "Split startup of the slowest mods";
        public const string ModsHelp = "Comma-separated mod names or GUIDs (as in startup_mods.csv) whose startup is split into their own methods on the next launch, e.g. 'RtDOcean, Bestiary'. Results: the log, startup_methods.csv and perf/load_times. Adds a little to those mods' startup while on; the timers are removed once the main menu has settled.";
        public const string SlowestHelp = "Also split the startup of this many of the slowest mods from the last launch (0 = off).";

        /// <summary>
        /// Root namespaces (the text before the first dot) whose types Hook leaves untimed, via
        /// IsLibrary.
        /// </summary>
        private static readonly string[] Libraries = { "ItemManager", "PieceManager", "ServerSync", "LocalizationManager", "CreatureManager", "StatusEffectManager", "SkillManager", "LocationManager", "AnimationReplaceManager", "Groups", "fastJSON", "YamlDotNet", "Newtonsoft", "Jotunn", "Microsoft", "System", "Mono", "JetBrains", "Costura", "MonoMod", "HarmonyLib", "BepInEx", "UnityEngine" };

        private static ManualLogSource _log;
        private static Harmony _harmony;
        private static SafetyGuard _guard;
        /// <summary>
        /// Normalized (Norm) names and GUIDs to split; Begin returns without activating when this
        /// ends up empty.
        /// </summary>
        private static HashSet<string> _wanted;
        /// <summary>
        /// Normalized GUIDs and names of matched plugins; Finish compares them with _wanted to
        /// report entries that matched nothing.
        /// </summary>
        private static readonly HashSet<string> _found = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Assemblies already considered, so one reported by both the initial scan and the load
        /// event is handled once.
        /// </summary>
        private static readonly HashSet<Assembly> _seen = new HashSet<Assembly>();
        /// <summary>
        /// Patched method to its stats. Enter and Leave look frames up here, so a method missing
        /// from the map is ignored by both.
        /// </summary>
        private static readonly Dictionary<MethodBase, MethodStat> _byMethod = new Dictionary<MethodBase, MethodStat>();
        public static readonly List<ModResult> Mods = new List<ModResult>();
        public static List<MethodStat> Results = new List<MethodStat>();
        /// <summary>
        /// Managed id of the thread that called Begin; only calls on that thread are timed.
        /// </summary>
        private static int _mainThread;
        private static bool _active;
        /// <summary>
        /// Set by Finish; Enter pushes no more frames once it is set.
        /// </summary>
        public static bool Finished;

        // One frame per in-flight timed method, so that total and own time come out.
        private static int _depth;
        /// <summary>
        /// Three parallel arrays indexed by depth: the method, its start timestamp and the time
        /// already charged to its timed callees. They start at 256 entries and Enter doubles all
        /// three when full.
        /// </summary>
        private static MethodStat[] _stack = new MethodStat[256];
        private static long[] _start = new long[256];
        private static long[] _child = new long[256];

        public static bool Active => _active;

        /// <summary>
        /// Total is added only when the outermost frame of a method closes, so recursion is not
        /// counted twice; Self is each call's time minus its timed callees; both are Stopwatch
        /// ticks. Depth is the number of this method's frames currently open.
        /// </summary>
        public sealed class MethodStat
        {
            public string Mod, Name;
            public int Calls;
            public long Total, Self;
            internal int Depth;
        }

        /// <summary>
        /// Per matched mod: methods patched, methods rejected or failed, and the wall time Hook
        /// took.
        /// </summary>
        public sealed class ModResult
        {
            public string Name, Guid;
            public int Methods, Skipped;
            public double HookSeconds;      // time spent attaching timers
        }

        // --- read the config and watch assembly loads ----------------------------------------

        public static void Begin(ManualLogSource log)
        {
            // The settings are bound on a ConfigFile opened directly on the monitor's .cfg path;
            // the slowest count is held to 0..20 by its acceptable range.
            _log = log;
            var cfg = new ConfigFile(Path.Combine(Paths.ConfigPath, Plugin.Guid + ".cfg"), true);
            string modsText = cfg.Bind<string>(Section, ModsKey, "", ModsHelp).Value;
            int slowest = cfg.Bind(Section, SlowestKey, 0, new ConfigDescription(SlowestHelp, new AcceptableValueRange<int>(0, 20))).Value;

            _wanted = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string piece in modsText.Split(','))
                if (piece.Trim().Length > 0) _wanted.Add(Norm(piece));
            if (slowest > 0)
                foreach (string g in SlowestLastTime(slowest)) _wanted.Add(Norm(g));
            // The monitor itself is never split.
            _wanted.Remove(Norm(Plugin.Guid));
            _wanted.Remove(Norm("ValPerfMonitor"));
            // With nothing to split, no hooks are set and Active stays false, so Consider and
            // Finish return at once.
            if (_wanted.Count == 0) return;

            _active = true;
            _mainThread = Thread.CurrentThread.ManagedThreadId;
            _harmony = new Harmony("braterix.ValPerfMonitor.startupsplit");
            _guard = new SafetyGuard(Path.Combine(Paths.BepInExRootPath, "ValPerfMonitor"), _log);
            _log.LogInfo("Splitting startup of: " + string.Join(", ", _wanted.ToArray()) + ".");

            // The load handler is attached before the scan of assemblies already loaded; those are
            // passed with early set and a match among them is only logged.
            AppDomain.CurrentDomain.AssemblyLoad += (_, e) => Consider(e.LoadedAssembly, false);
            foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
                Consider(a, true);
        }

        private static string Norm(string s)
        {
            s = s.Trim();
            // a name may carry its version: "RtDOcean 0.6.17.4"
            int sp = s.LastIndexOf(' ');
            if (sp > 0 && Version.TryParse(s.Substring(sp + 1), out _)) s = s.Substring(0, sp);
            var sb = new StringBuilder();
            foreach (char c in s)
                if (char.IsLetterOrDigit(c) || c == '.') sb.Append(char.ToLowerInvariant(c));
            return sb.ToString();
        }

        /// <summary>
        /// Takes the run folder whose name sorts last ordinally and that has a startup_mods.csv,
        /// and returns up to n non-empty third-column values in file order after the header,
        /// leaving out the two monitor GUIDs. Any exception gives a warning and an empty list.
        /// </summary>
        private static IEnumerable<string> SlowestLastTime(int n)
        {
            try
            {
                string dir = Path.Combine(Paths.BepInExRootPath, "ValPerfMonitor");
                if (!Directory.Exists(dir)) return Array.Empty<string>();
                string last = Directory.GetDirectories(dir).OrderByDescending(d => Path.GetFileName(d), StringComparer.Ordinal)
                                                           .Select(d => Path.Combine(d, "startup_mods.csv"))
                                                           .FirstOrDefault(File.Exists);
                if (last == null) return Array.Empty<string>();
                // the CSV also carries the monitor's own entries
                return File.ReadAllLines(last).Skip(1).Select(SplitCsv).Where(c => c.Count >= 3 && c[2].Length > 0)
                           .Select(c => c[2])
                           .Where(g => !string.Equals(g, Plugin.Guid, StringComparison.OrdinalIgnoreCase) && !string.Equals(g, EarlyStart.Guid, StringComparison.OrdinalIgnoreCase))
                           .Take(n).ToList();
            }
            catch (Exception ex)
            {
                _log.LogWarning("Could not read last launch's startup times: " + ex.Message);
                return Array.Empty<string>();
            }
        }

        /// <summary>
        /// Quote-aware field splitter: commas inside quotes stay in the field and a doubled quote
        /// inside quotes becomes one quote. Example: a,"b,""c""",d gives a / b,"c" / d; an empty
        /// line gives one empty field.
        /// </summary>
        private static List<string> SplitCsv(string line)
        {
            var fields = new List<string>();
            var sb = new StringBuilder();
            bool inQuotes = false;
            for (int i = 0; i < line.Length; i++)
            {
                char c = line[i];
                if (inQuotes) { if (c == '"' && i + 1 < line.Length && line[i + 1] == '"') { sb.Append('"'); i++; } else if (c == '"') inQuotes = false; else sb.Append(c); }
                else if (c == '"') inQuotes = true;
                else if (c == ',') { fields.Add(sb.ToString()); sb.Length = 0; }
                else sb.Append(c);
            }
            // The last field has no trailing comma, so it is added after the loop.
            fields.Add(sb.ToString());
            return fields;
        }

        /// <summary>
        /// Runs for each assembly already loaded and for each later load. Only non-dynamic
        /// assemblies whose file lies under the BepInEx plugin path are inspected; the first type
        /// with a BepInPlugin whose GUID or name normalizes into _wanted decides, and the assembly
        /// is hooked, or just reported when early.
        /// </summary>
        private static void Consider(Assembly asm, bool early)
        {
            if (!_active || asm == null || asm.IsDynamic || !_seen.Add(asm)) return;
            try
            {
                string loc;
                // Location can throw for some assemblies; those are passed over.
                try { loc = asm.Location; } catch { return; }
                if (string.IsNullOrEmpty(loc) || !loc.StartsWith(Paths.PluginPath, StringComparison.OrdinalIgnoreCase)) return;
                Type[] types = SafeTypes(asm);
                foreach (Type t in types)
                {
                    BepInPlugin info;
                    try { info = t.GetCustomAttributes(typeof(BepInPlugin), false).OfType<BepInPlugin>().FirstOrDefault(); } catch { continue; }
                    if (info == null) continue;
                    if (!_wanted.Contains(Norm(info.GUID)) && !_wanted.Contains(Norm(info.Name))) continue;
                    // Both spellings are marked found, so Finish does not report the form the user
                    // wrote as missing.
                    _found.Add(Norm(info.GUID)); _found.Add(Norm(info.Name));
                    if (early)
                        _log.LogWarning("Startup split: " + info.Name + " was already loaded before the monitor started, so it can't be split.");
                    else
                        Hook(asm, types, info.Name + " " + info.Version, info.GUID);
                    // Hook walks all types of the assembly, so one matching plugin type is enough.
                    return;
                }
            }
            catch (Exception ex) { _log.LogWarning("Startup split: could not check " + asm.GetName().Name + ": " + ex.Message); }
        }

        /// <summary>
        /// When some types fail to load, the ones that did load are still returned.
        /// </summary>
        private static Type[] SafeTypes(Assembly asm)
        {
            try { return asm.GetTypes(); }
            catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null).ToArray(); }
        }

        /// <summary>
        /// Compares only the root namespace, case-sensitively: 'ServerSync.Foo' and 'System' match,
        /// 'MyMod.ServerSyncHelpers' and a type without a namespace do not.
        /// </summary>
        private static bool IsLibrary(string ns)
        {
            if (string.IsNullOrEmpty(ns)) return false;
            int dot = ns.IndexOf('.');
            string root = dot < 0 ? ns : ns.Substring(0, dot);
            return Array.Exists(Libraries, l => string.Equals(l, root, StringComparison.Ordinal));
        }

        private static void Hook(Assembly asm, Type[] types, string modName, string guid)
        {
            // The whole patching pass is timed into HookSeconds, which HookSeconds(guid) later
            // sums per GUID.
            long t0 = Stopwatch.GetTimestamp();
            var res = new ModResult { Name = modName, Guid = guid };
            // Prefix first and finalizer last among all patches on the method, so other patches'
            // prefixes and postfixes fall inside the measured time. The finalizer also runs when
            // the method throws, so its frame leaves the stack.
            var pre = new HarmonyMethod(AccessTools.Method(typeof(StartupDetail), nameof(Enter))) { priority = Priority.First };
            var finalizer = new HarmonyMethod(AccessTools.Method(typeof(StartupDetail), nameof(Leave))) { priority = Priority.Last };
            foreach (Type t in types)
            {
                try
                {
                    // Interfaces, open generic types and types in library namespaces are not
                    // timed.
                    if (t.IsInterface || t.ContainsGenericParameters || IsLibrary(t.Namespace)) continue;
                    // Compiler-generated coroutine state machines nested directly in a mod type: only
                    // their MoveNext is timed, and only for enumerators (not enumerables). For other
                    // types, compiler-generated methods and property accessors are left out.
                    bool isState = t.Name.StartsWith("<", StringComparison.Ordinal);
                    if (isState)
                    {
                        // Example: '<Load>d__5' nested in a plugin class passes; one nested in
                        // another compiler-generated type, or a struct state machine, does not.
                        if (!t.IsNested || t.DeclaringType == null || t.DeclaringType.Name.StartsWith("<", StringComparison.Ordinal) || t.IsValueType) continue;
                        if (!typeof(System.Collections.IEnumerator).IsAssignableFrom(t) || typeof(System.Collections.IEnumerable).IsAssignableFrom(t)) continue;
                    }
                    bool nested = false;
                    // Walks every enclosing type, so anything nested at any level under a
                    // compiler-generated type is caught.
                    for (Type o = t.DeclaringType; o != null; o = o.DeclaringType) nested |= o.Name.StartsWith("<", StringComparison.Ordinal);
                    // Types under a compiler-generated type are skipped unless they are a state
                    // machine that passed the checks above.
                    if (nested && !isState) continue;
                    foreach (MethodInfo m in t.GetMethods(BindingFlags.DeclaredOnly | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static))
                    {
                        if ((isState ? m.Name != "MoveNext" : m.Name.Contains("<") || m.Name.StartsWith("get_", StringComparison.Ordinal) || m.Name.StartsWith("set_", StringComparison.Ordinal))) continue;
                        // Abstract methods, open generic methods and methods without an IL body
                        // are passed over without counting as skipped.
                        if (m.IsAbstract || m.IsGenericMethodDefinition || m.GetMethodBody() == null) continue;
                        // Methods the SafetyGuard lists as skipped or does not validate are
                        // counted as skipped and left alone.
                        if (_guard.IsSkipped(m) || !_guard.Validate(m, false)) { res.Skipped++; continue; }
                        string fn = isState ? CoroutineName(t) : t.Name + "." + m.Name;
                        // The stat is registered before patching so Enter finds it as soon as the
                        // patch is live; if patching throws it is removed again.
                        _byMethod[m] = new MethodStat { Mod = modName, Name = fn };
                        try { _guard.Before('S', m); _harmony.Patch(m, prefix: pre, finalizer: finalizer); res.Methods++; }
                        catch (Exception pex) { _byMethod.Remove(m); res.Skipped++; _log.LogDebug("Startup split: could not time " + fn + ": " + pex.Message); }
                    }
                }
                catch { } // types that can't be inspected
            }
            _guard.AllDone();
            _guard.Rejected.Clear();
            res.HookSeconds = (Stopwatch.GetTimestamp() - t0) / (double)Stopwatch.Frequency;
            Mods.Add(res);
            _log.LogInfo(string.Format("Startup split: timing {0} methods of {1} ({2:0.00} s to attach, left out of its load time; {3} skipped).", res.Methods, modName, res.HookSeconds, res.Skipped));
        }

        private static string CoroutineName(Type t)
        {
            // "<FnName>d__3" -> "Owner.FnName (coroutine)"
            string n = t.Name;
            int close = n.IndexOf('>');
            // With no '>' after the first character the whole type name is used, e.g. '<>c' gives
            // close = 1 and stays '<>c'.
            string fn = close > 1 ? n.Substring(1, close - 1) : n;
            return t.DeclaringType?.Name + "." + fn + " (coroutine)";
        }

        /// <summary>Enter / Leave woven into every timed method. Only the main thread is timed; other
        /// threads do nothing rather than corrupt the per-method stacks.</summary>
        private static void Enter(MethodBase __originalMethod)
        {
            if (Finished || Thread.CurrentThread.ManagedThreadId != _mainThread) return;
            // Methods not in the map (never registered, or cleared by Finish) are ignored.
            if (!_byMethod.TryGetValue(__originalMethod, out MethodStat s)) return;
            // Full stack: all three arrays grow together so they stay parallel, e.g. from 256 to
            // 512 on the 257th nested frame.
            if (_depth == _stack.Length) { Array.Resize(ref _stack, _depth * 2); Array.Resize(ref _start, _depth * 2); Array.Resize(ref _child, _depth * 2); }
            _stack[_depth] = s; _child[_depth] = 0; s.Depth++;
            // The timestamp is taken after the bookkeeping so the push is not in the measured
            // time.
            _start[_depth++] = Stopwatch.GetTimestamp();
        }

        private static void Leave(MethodBase __originalMethod)
        {
            if (Thread.CurrentThread.ManagedThreadId != _mainThread || _depth == 0) return;
            // Only the frame on top is popped, so a call whose Enter pushed nothing leaves the
            // stack as it is.
            if (!_byMethod.TryGetValue(__originalMethod, out MethodStat s) || _stack[_depth - 1] != s) return; // not the frame on top of the stack
            int i = --_depth;
            // Example: an outer call lasting 10 ms whose timed callee took 4 ms has 4 in its child
            // slot, so Self gains 6 ms and Total 10 ms.
            long dur = Stopwatch.GetTimestamp() - _start[i];
            s.Self += dur - _child[i]; s.Calls++;
            if (--s.Depth == 0) s.Total += dur;   // recursion: the outermost frame already counted the inner time
            // The whole duration is charged to the caller's frame as child time.
            if (i > 0) _child[i - 1] += dur;
        }

        public static void Finish()
        {
            if (!_active || Finished) return;
            Finished = true;
            // Snapshot taken before the map is cleared: only methods that ran at least once,
            // ordered by Total, largest first.
            Results = _byMethod.Values.Where(s => s.Calls > 0).OrderByDescending(s => s.Total).ToList();
            int failed = 0;
            foreach (MethodBase m in _byMethod.Keys.ToList())
                try { _harmony.Unpatch(m, HarmonyPatchType.All, _harmony.Id); } catch { failed++; }
            // With the map empty, Enter and Leave return early for any timer that could not be
            // removed.
            _byMethod.Clear();
            var missing = _wanted.Where(w => !_found.Contains(w)).ToList();
            if (missing.Count > 0) _log.LogWarning("Startup split: no loaded mod matched " + string.Join(", ", missing.ToArray()) + " (use the name or GUID as in startup_mods.csv).");
            if (failed > 0) _log.LogWarning(string.Format("Startup split: {0} timers could not be removed (they now do nothing).", failed));
        }

        public static double Seconds(long ticks) { return ticks / (double)Stopwatch.Frequency; }

        /// <summary>
        /// One row per method in Results, total and own time in seconds with three decimals.
        /// </summary>
        public static string Csv()
        {
            var sb = new StringBuilder("mod,method,calls,total_s,own_s\n");
            foreach (MethodStat s in Results)
                sb.Append(ValPerfMonitor.Csv.Q(s.Mod)).Append(',').Append(ValPerfMonitor.Csv.Q(s.Name)).Append(',').Append(s.Calls.ToString(System.Globalization.CultureInfo.InvariantCulture))
                  .Append(',').Append(ValPerfMonitor.Csv.F(Seconds(s.Total), "0.000")).Append(',').Append(ValPerfMonitor.Csv.F(Seconds(s.Self), "0.000")).Append('\n');
            return sb.ToString();
        }

        /// <summary>Time spent attaching timers to the mod with this GUID.</summary>
        public static double HookSeconds(string guid)
        {
            // Sums every ModResult with that GUID, ignoring case; 0 when none match.
            return Mods.Where(m => string.Equals(m.Guid, guid, StringComparison.OrdinalIgnoreCase)).Sum(m => m.HookSeconds);
        }
    }
}
