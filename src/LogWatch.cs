using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using HarmonyLib;
using BepInEx.Logging;

namespace ValPerfMonitor
{
    // Everything that is written to the log — ours and every other mod's — arrives through one
    // BepInEx listener event. We count it, take the stack trace of the warnings and errors, and
    // map each one to the mod that most likely owns it, so people can see where their log
    // entries come from rather than guessing.
    internal sealed class LogWatch : ILogListener, IDisposable
    {
        public static LogWatch Instance;
        static readonly Stopwatch Clock = Stopwatch.StartNew();
        public static double Now { get { return Clock.Elapsed.TotalSeconds; } }

        public sealed class Entry
        {
            public string Source, Level, Message, Stack;
            public bool Exception;
            public int Count;
            public double FirstSeen, LastSeen; // seconds since the plugin was loaded
        }

        public static void Start()
        {
            // Start is idempotent, and it must run on the main thread, because TimeLogWrites
            // records the calling thread as the one whose log writes are timed.
            if (Instance != null) return;
            Instance = new LogWatch();
            Logger.Listeners.Add(Instance);
            TimeLogWrites();
        }

        /// <summary>
        /// The cap counts distinct messages, not occurrences, so messages already seen keep being
        /// counted after it is reached.
        /// </summary>
        const int MaxMessages = 400;           // cap, so a runaway log cannot exhaust memory
        readonly object _lock = new object();
        readonly Dictionary<string, Entry> _messages = new Dictionary<string, Entry>();
        int _errors, _warnings, _dropped;
        long _lines;
        /// <summary>
        /// _depth, _startTicks, MainThreadTicks and MainThreadLines are only touched from the main
        /// thread, through the Harmony prefix and finalizer.
        /// </summary>
        static int _depth;
        static long _startTicks;
        public static long MainThreadTicks;    // time spent inside BepInEx's writers on the main thread
        public static long MainThreadLines;    // lines written from the main thread
        public static bool Timed;

        public int Errors { get { lock (_lock) return _errors; } }
        public int Warnings { get { lock (_lock) return _warnings; } }

        public void LogEvent(object sender, LogEventArgs e)
        {
            // LogLevel is a flags enum, so a combined level such as Error|Warning still counts as
            // an error.
            bool error = (e.Level & (LogLevel.Error | LogLevel.Fatal)) != 0;
            bool warning = (e.Level & LogLevel.Warning) != 0;
            try
            {
                string source = e.Source?.SourceName ?? "?";
                // Null data becomes an empty string, so the code below never sees null text.
                string text = e.Data as string ?? e.Data?.ToString() ?? "";
                // Strip a leading timestamp, so that re-logged lines aggregate with the
                // original rather than becoming new ones.
                if (text.Length > 21 && text[0] >= '0' && text[0] <= '9')
                {
                    var m = Stamp.Match(text);
                    if (m.Success) text = text.Substring(m.Length);
                }
                int nl = text.IndexOf('\n');
                // Lines below warning are counted only at levels the disk log actually writes,
                // since only those can flood the file.
                if (error || warning || Written(e.Level)) CountFlood(source, text, nl, error ? "error" : warning ? "warning" : e.Level.ToString().ToLowerInvariant());

                // Only warnings and errors are grouped into entries; other lines only feed flood
                // detection.
                if (!error && !warning) return;
                // Messages are grouped by their first line: a stack trace carries line numbers
                // that differ on every throw and would defeat the aggregation.
                string first = (nl < 0 ? text : text.Substring(0, nl)).Trim();
                // This caps the key length, so one enormous first line cannot bloat the
                // dictionary.
                if (first.Length > 240) first = first.Substring(0, 240);
                string level = error ? "error" : "warning";
                string key = source + "|" + level + "|" + first;
                double t = Now;
                lock (_lock)
                {
                    // Totals are bumped before the cap check, so Errors and Warnings stay exact
                    // even when the entry is dropped.
                    if (error) _errors++; else _warnings++;
                    Entry entry;
                    if (!_messages.TryGetValue(key, out entry))
                    {
                        // _dropped counts every occurrence of a refused message, not each distinct
                        // one.
                        if (_messages.Count >= MaxMessages) { _dropped++; return; }
                        entry = new Entry
                        {
                            Source = source, Level = level, Message = first,
                            FirstSeen = t,
                            Exception = text.IndexOf("Exception", StringComparison.Ordinal) >= 0,
                            Stack = nl < 0 ? "" : StackOf(text.Substring(nl + 1)),
                        };
                        _messages[key] = entry;
                    }
                    entry.Count++;
                    entry.LastSeen = t;
                }
            }
            // A log listener must never fail: an exception escaping here would silence BepInEx.
            catch {}
        }

        public void Dispose() {}

        static LogLevel _written = LogLevel.None;
        static bool Written(LogLevel level)
        {
            // None means "not yet worked out". The answer is cached, so disk listeners added
            // afterwards are not reflected.
            if (_written == LogLevel.None)
            {
                LogLevel wanted = LogLevel.None;
                try
                {
                    foreach (var disk in Logger.Listeners.OfType<DiskLogListener>())
                        wanted |= disk.DisplayedLogLevel;
                }
                catch {}
                // If we can't find how deep the file log goes, count everything.
                _written = wanted == LogLevel.None ? LogLevel.All : wanted;
            }
            return (level & _written) != 0;
        }

        public long Lines { get { lock (_lock) return _lines; } }

        // ---------------------------------------------------------------- flood detection
        // A flood is a message printed many times per second. It hurts in two ways: writing it
        // stalls the main thread while the log file is locked, and the log file itself grows at
        // megabytes per minute until the disk is full. Seconds are counted with the Stopwatch
        // rather than wall-clock time, so that a clock change cannot split one second in two.

        public sealed class Flood
        {
            public string Source, Level, Message;
            public int PeakPerSecond;  // busiest second
            public int FloodSeconds;   // how many seconds were flooded
            public long Total;
            public double FirstFlood, LastFlood;
            public double LastWarned = double.NegativeInfinity;
        }

        long _second = -1;
        readonly Dictionary<string, int> _thisSecond = new Dictionary<string, int>();
        readonly Dictionary<string, Flood> _floods = new Dictionary<string, Flood>();
        readonly Queue<Flood> _newFloods = new Queue<Flood>();
        public static int FloodThreshold = 20; // per second; configurable

        void CountFlood(string source, string text, int nl, string level)
        {
            lock (_lock)
            {
                _lines++;
                // Our own lines still count towards Lines, but they can never be reported as a
                // flood.
                if (source.StartsWith("ValPerfMonitor", StringComparison.Ordinal)) return;
                long sec = (long)Now;
                // Buckets are whole Stopwatch seconds. A burst that straddles a boundary is split:
                // 30 lines spread 15 and 15 over two seconds is no flood at a threshold of 20.
                if (sec != _second) { _second = sec; _thisSecond.Clear(); }

                // Flood keys use at most the first 160 characters of the first line, which is
                // shorter than the 240 used for entries.
                int len = Math.Min(nl < 0 ? text.Length : nl, 160);
                string key = source + "|" + level + "|" + text.Substring(0, len);
                int n;
                _thisSecond.TryGetValue(key, out n);
                _thisSecond[key] = ++n;
                Flood f;
                if (_floods.TryGetValue(key, out f))
                {
                    f.Total++;
                    if (n > f.PeakPerSecond) f.PeakPerSecond = n;
                    // Testing for equality rather than greater-than makes each flooded second
                    // count once. With a threshold of 20, that is the 21st line in that second.
                    if (n == FloodThreshold + 1)
                    {
                        // one second crossing the threshold, however long the line keeps firing
                        f.FloodSeconds++; f.LastFlood = Now;
                        // Hand it to the main thread to warn about.
                        _newFloods.Enqueue(f);
                    }
                } else if (n > FloodThreshold && _floods.Count < 200)
                {
                    f = new Flood { Source = source, Level = level, Message = text.Substring(0, len).Trim(),
                                    PeakPerSecond = n, FloodSeconds = 1, Total = n,
                                    FirstFlood = Now, LastFlood = Now };
                    _floods[key] = f;
                    _newFloods.Enqueue(f);
                }
            }
        }

        // Flood entries that crossed the per-second threshold since the last call, each
        // listed once, for the main thread to warn about.
        public List<Flood> TakeNewFloods()
        {
            lock (_lock)
            {
                var taken = new List<Flood>();
                while (_newFloods.Count > 0)
                {
                    var f = _newFloods.Dequeue();
                    // A flood may be queued once per flooded second. Contains compares references,
                    // so each appears only once per call.
                    if (!taken.Contains(f)) taken.Add(f);
                }
                return taken;
            }
        }

        public List<Flood> Floods()
        {
            lock (_lock) return _floods.Values.OrderByDescending(f => f.Total).ToList();
        }

        // The mod most likely to account for a flood, by the plugin that wrote it, or
        // failing that the owner of a matching warning or error. A flood is hard to tie
        // to any one mod when it is Valheim's own or many loggers'.
        public static string FloodOwner(Flood f, ModRegistry registry)
        {
            var own = registry.Visible.FirstOrDefault(m => m.IsPlugin && m.Name == f.Source);
            if (own != null) return own.Name;
            if (Instance != null)
            {
                Entry match;
                lock (Instance._lock)
                    match = Instance._messages.Values.FirstOrDefault(e =>
                        e.Source == f.Source && e.Message.StartsWith(f.Message, StringComparison.Ordinal));
                if (match != null) return Instance.Owner(match, registry);
            }
            return f.Source == "Unity Log" ? "Valheim / Unity" : f.Source;
        }

        // ---------------------------------------------------------------- time spent writing
        static int _mainThread = -1;
        // BepInEx writes a line through its listeners on whichever thread logged it, so a mod
        // logging on the main thread stalls the game for as long as the listeners take.
        //
        // Patching the listener collection's broadcast method covers every listener at
        // once — the console, the file, and anything a server adds — without naming any of
        // them, and measures from the first listener rather than from LogEvent.
        static void TimeLogWrites()
        {
            if (Timed) return;
            try
            {
                _mainThread = Thread.CurrentThread.ManagedThreadId;
                var collection = AccessTools.Inner(typeof(Logger), "LogListenerCollection");
                // The internal type and method are looked up by name. If they are missing, timing
                // is skipped and a note is logged.
                var send = collection == null ? null : AccessTools.Method(collection, "SendLogEvent", new[] { typeof(object), typeof(LogEventArgs) });
                if (send == null)
                {
                    Logger.CreateLogSource("ValPerfMonitor").LogInfo("BepInEx's log code is not as expected: time spent writing log lines is not measured.");
                    return;
                }
                new Harmony("braterix.ValPerfMonitor.logtime")
                    .Patch(send, prefix: new HarmonyMethod(typeof(LogWatch), "SendPrefix"),
                                 finalizer: new HarmonyMethod(typeof(LogWatch), "SendFinalizer"));
                // Timed is set only after the patch succeeds.
                Timed = true;
            }
            catch (Exception ex)
            {
                Logger.CreateLogSource("ValPerfMonitor").LogInfo("Time spent writing log lines is not measured: " + ex.Message);
            }
        }

        static void SendPrefix()
        {
            // Only the main thread's writes are timed; nested sends count once.
            if (Thread.CurrentThread.ManagedThreadId != _mainThread) return;
            // When a listener logs while writing, the inner send does not restart the clock; only
            // the outermost send is timed.
            if (_depth++ == 0) _startTicks = Stopwatch.GetTimestamp();
        }

        static void SendFinalizer()
        {
            // The finalizer runs even when a listener throws, so _depth always unwinds. The zero
            // check ignores a finalizer whose prefix never ran.
            if (Thread.CurrentThread.ManagedThreadId != _mainThread || _depth == 0) return;
            if (--_depth == 0) { MainThreadTicks += Stopwatch.GetTimestamp() - _startTicks; MainThreadLines++; }
        }

        /// <summary>
        /// For example, at a frequency of 10,000,000 per second, 25,000 ticks is 2.5 ms.
        /// </summary>
        public static double TicksToMs(long ticks) { return ticks * 1000.0 / Stopwatch.Frequency; }

        static string StackOf(string rest)
        {
            // Blank lines, the "Stack trace:" header and "---" separator lines are dropped, and at
            // most 8 frames are kept.
            var lines = rest.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0 && l != "Stack trace:" && !l.StartsWith("---")).Take(8);
            return string.Join("\n", lines.ToArray());
        }

        static readonly Regex Stamp = new Regex(@"^\d{1,2}/\d{1,2}/\d{4} \d{1,2}:\d{2}:\d{2}: ", RegexOptions.Compiled);

        // ---------------------------------------------------------------- snapshots & blame

        public sealed class ModRow
        {
            public string Mod;
            public int Errors, Warnings, Exceptions;
            public double LastSeen; // seconds since the plugin was loaded
            public Entry Top; // its worst single message, for display
        }

        // "Problems appeared since our last sample" is the only blame signal that is robust
        // to mods logging before ValPerfMonitor, or at all at startup.
        public Dictionary<string, int> Snapshot()
        {
            // Counts per key, to be passed back as the baseline for ByMod or TopMessages.
            lock (_lock) return _messages.ToDictionary(k => k.Key, k => k.Value.Count);
        }

        List<(Entry e, int inc)> Since(Dictionary<string, int> before)
        {
            lock (_lock)
                return _messages.Select(k => { int b; return (k.Value, k.Value.Count - (before != null && before.TryGetValue(k.Key, out b) ? b : 0)); })
                                .Where(x => x.Item2 > 0).ToList();
        }

        public int Dropped { get { lock (_lock) return _dropped; } }

        public List<Entry> Entries() { lock (_lock) return _messages.Values.ToList(); }
        public static string Key(Entry e) { return e.Source + "|" + e.Level + "|" + e.Message; }

        public List<ModRow> ByMod(ModRegistry registry, Dictionary<string, int> since = null)
        {
            var rows = new Dictionary<string, ModRow>();
            foreach (var x in Since(since))
            {
                var e = x.e; int inc = x.inc;
                string owner = Owner(e, registry);
                ModRow r;
                if (!rows.TryGetValue(owner, out r)) rows[owner] = r = new ModRow { Mod = owner };
                if (e.Level == "error") r.Errors += inc; else r.Warnings += inc;
                if (e.Exception) r.Exceptions += inc;
                // This is the entry's latest sighting, which may fall before the window if it grew
                // earlier in it.
                r.LastSeen = Math.Max(r.LastSeen, e.LastSeen);
                // An error always beats a warning; within the same level, the higher lifetime
                // Count wins, not the increment.
                if (r.Top == null || (e.Level == "error" && r.Top.Level != "error") || (e.Level == r.Top.Level && e.Count > r.Top.Count)) r.Top = e;
            }
            return rows.Values.OrderByDescending(r => r.Errors).ThenByDescending(r => r.Warnings).ToList();
        }

        public List<(Entry entry, int inc, string owner)> TopMessages(ModRegistry registry, int n, Dictionary<string, int> since = null)
        {
            // Ordering descending on a bool puts errors (true) first, then larger increments.
            return Since(since).OrderByDescending(x => x.e.Level == "error").ThenByDescending(x => x.inc)
                               .Take(n).Select(x => (x.e, x.inc, Owner(x.e, registry))).ToList();
        }

        // The plugin whose log source wrote the message; otherwise the first frame in its
        // stack that lies in a mod's code.
        public string Owner(Entry e, ModRegistry registry)
        {
            var own = registry.Visible.FirstOrDefault(m => m.IsPlugin && m.Name == e.Source);
            if (own != null) return own.Name;
            // Our own log source is blamed on us directly, without walking the stack.
            if (e.Source.StartsWith("ValPerfMonitor", StringComparison.Ordinal)) return "ValPerfMonitor";
            foreach (var frame in e.Stack.Split('\n'))
            {
                // With includeSelf false, frames in our own code yield null and are passed over,
                // so blame falls on the next frame.
                string o = FrameOwner(frame, registry, false);
                if (o != null) return o;
            }
            return e.Source == "Unity Log" ? "Valheim / Unity" : e.Source;
        }

        // The first plugin whose code one of the stack frames lands in, by looking the type
        // up in the loaded assemblies, caching the answer per type.
        static readonly Dictionary<string, string> _typeOwner = new Dictionary<string, string>();
        public static string FirstMod(IEnumerable<string> frames, ModRegistry registry)
        {
            // Here our own frames are named, unlike in Owner.
            foreach (var f in frames) { string o = FrameOwner(f, registry, true); if (o != null) return o; }
            return null;
        }

        static string FrameOwner(string frame, ModRegistry registry, bool includeSelf)
        {
            string tn = FrameType(frame);
            if (tn == null) return null;
            if (includeSelf)
            {
                Type self = null;
                // This check comes before the cache, because Owner caches null for our own types,
                // and that null must not hide them here.
                try { self = typeof(Plugin).Assembly.GetType(tn, false); } catch {}
                if (self != null) return "ValPerfMonitor";
            }
            string owner;
            if (_typeOwner.TryGetValue(tn, out owner)) return owner;
            owner = null;
            try
            {
                var asm = FindType(tn)?.Assembly;
                // Frames in the game's assembly or in ours are never blamed.
                if (asm != null && asm != typeof(ZNet).Assembly && asm != typeof(Plugin).Assembly)
                {
                    var m = registry.ForPluginAssembly(asm);
                    string an = asm.GetName().Name;
                    if (m != null) owner = m.Name;
                    // Not an installed mod and not a framework either: still worth naming, so a mod
                    // that ships its dependency in the plugins folder shows which dependency it was.
                    else if (!(an.StartsWith("UnityEngine") || an.StartsWith("Unity.") || an.StartsWith("System")
                               || an == "mscorlib" || an.StartsWith("assembly_") || an == "BepInEx" || an.StartsWith("BepInEx.")
                               || an == "0Harmony" || an.StartsWith("MonoMod") || an.StartsWith("Mono."))) owner = "[lib] " + an;
                }
            }
            catch {}
            // Null results are cached too, so failed lookups and frameworks are not searched
            // again.
            _typeOwner[tn] = owner;
            return owner;
        }

        // Does not load anything: an assembly not yet loaded has no types in it to be
        // blamed for.
        static Type FindType(string name)
        {
            foreach (var a in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (a.IsDynamic) continue;
                try { var t = a.GetType(name, false); if (t != null) return t; } catch {}
            }
            return null;
        }

        // The namespace-qualified type in a stack trace frame, or null for the
        // internal-call pseudo-frames ("(wrapper managed-to-native)", "(wrapper dynamic-method)")
        // which name no method of anyone's.
        static string FrameType(string frame)
        {
            string f = frame.Trim();
            // This handles both the "at Type.Method (args)" form and the "Type:Method (args)"
            // form.
            if (f.StartsWith("at ")) f = f.Substring(3);
            if (f.StartsWith("(wrapper")) return null;
            int p = f.IndexOf(" (", StringComparison.Ordinal);
            if (p < 0) p = f.IndexOf('(');
            // An opening parenthesis at the start, or none at all, means this is not a frame.
            if (p <= 0) return null;
            f = f.Substring(0, p);
            // Any character outside this set means the line is message text, not a frame.
            foreach (char c in f)
                if (!(char.IsLetterOrDigit(c) || c == '_' || c == '.' || c == ':' || c == '+' || c == '/' || c == '<' || c == '>' || c == '`' || c == '$'
                      || c == '|' || c == '[' || c == ']' || c == ',')) return null;
            // e.g. "My.Mod.Thing+<Update>d__3:MoveNext" -> "My.Mod.Thing"
            int colon = f.IndexOf(':');
            // A colon separates type from method when present; otherwise the last dot does.
            int dot = colon >= 0 ? colon : f.LastIndexOf('.');
            if (dot <= 0) return null;
            string tn = f.Substring(0, dot).TrimEnd('.');   // "Thing..ctor" -> "Thing"
            int lt = tn.IndexOfAny(new[] { '<', '/' });
            // A nested type without '<' or '/', such as "A.B+C", is kept whole.
            if (lt > 0) tn = tn.Substring(0, lt).TrimEnd('+', '.');
            return tn.Length > 0 ? tn : null;
        }

        // ------------------------------ per-capture blame

        // For one finished capture: how many errors the loaded mods logged in that window,
        // the rate per minute, and the mod with the most errors if there is one.
        public static (int errors, int warnings, double perMinute, string worst) ForCapture(Capture c, ModRegistry registry)
        {
            // NaN marks a rate that cannot be computed without a baseline.
            if (Instance == null || c.LogBefore == null) return (0, 0, double.NaN, "");
            var rows = Instance.ByMod(registry, c.LogBefore);
            int e = rows.Sum(r => r.Errors), w = rows.Sum(r => r.Warnings);
            // The window is at least one second: 3 errors in a half-second capture give 180 per
            // minute, and in 30 seconds they give 6.
            double minutes = Math.Max(1.0 / 60, (DateTime.Now - c.Started).TotalMinutes);
            // Rows are sorted by errors descending, so the first with any errors is the worst.
            var worst = rows.FirstOrDefault(r => r.Errors > 0);
            return (e, w, e / minutes, worst == null ? "" : string.Format("{0} ({1})", worst.Mod, worst.Errors));
        }

        public string Csv(ModRegistry registry)
        {
            var sb = new StringBuilder("mod,log_name,level,count,exception,first_seen_s,last_seen_s,message,stack\n");
            List<Entry> all;
            lock (_lock) all = _messages.Values.ToList();
            foreach (var e in all.OrderByDescending(x => x.Level == "error").ThenByDescending(x => x.Count))
                sb.Append(ValPerfMonitor.Csv.Q(Owner(e, registry))).Append(',')
                  .Append(ValPerfMonitor.Csv.Q(e.Source)).Append(',').Append(e.Level).Append(',')
                  .Append(e.Count.ToString(ValPerfMonitor.Csv.Inv)).Append(',').Append(e.Exception ? "yes" : "").Append(',')
                  .Append(ValPerfMonitor.Csv.F(e.FirstSeen, "0")).Append(',').Append(ValPerfMonitor.Csv.F(e.LastSeen, "0")).Append(',')
                  .Append(ValPerfMonitor.Csv.Q(e.Message)).Append(',').Append(ValPerfMonitor.Csv.Q(e.Stack.Replace('\n', '|'))).Append('\n');
            return sb.ToString();
        }
    }
}
