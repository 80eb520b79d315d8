/*
 * Records one timed measurement run into its own folder and writes every file for it through the
 * BackgroundWriter. The constructor builds the folder name, resets counters and network
 * statistics, and queues the CSV headers, so every later row is appended after its header.
 * WriteInterval is called once per interval. It turns the interval sums held in Stats into an
 * IntervalPoint, appends rows to frames.csv, timeline.csv and network.csv, flushes pending spikes,
 * then clears the interval state. WriteSummaries writes the whole-capture tables and ranks owners
 * with OwnerRows. QueueTrace snapshots the probe trace into shared static arrays and hands a
 * background job to BuildSpeedscope, which turns it into a flame-graph JSON.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;

namespace ValPerfMonitor
{
    /// <summary>One time bucket of a capture: an interval row in frames.csv / timeline.csv.</summary>
    internal sealed class IntervalPoint
    {
        /// <summary>
        /// Session-clock seconds passed to WriteInterval when the bucket was closed.
        /// </summary>
        public double T;
        /// <summary>
        /// Derived from FrameAvg as 1000 / average ms, so an average of 16.67 ms gives about 60. It
        /// is 0 when the average is not positive.
        /// </summary>
        public double Fps;
        public double FrameAvg;
        public double P99;
        /// <summary>
        /// Mods, Game, Monitor and Overhead are interval sums divided by the counted frames, in the
        /// Stats unit.
        /// </summary>
        public double Mods;
        public double Game;
        public double Monitor;
        public double Overhead;
        /// <summary>
        /// Managed heap from GC.GetTotalMemory(false), in MiB.
        /// </summary>
        public double HeapMb;
        /// <summary>
        /// Gc counts frames in the bucket that had a collection; Excluded counts frames left out of
        /// the averages.
        /// </summary>
        public int Gc;
        public int Excluded;
        public int Frames;
        /// <summary>
        /// Counter averages kept as the strings written to the CSV. A value is empty when no
        /// counter has that column.
        /// </summary>
        public string Draw, Tris, Gpu, CpuMain;
        public string Context;
    }

    /// <summary>
    /// One capture: state, folder, probe statistics, and everything that gets
    /// written to disk. Rows are queued to the background writer and appended in order
    /// (see BackgroundWriter).
    /// </summary>
    internal sealed class Capture
    {
        public readonly int Number;
        public readonly CaptureMode Mode;
        public readonly string Label;
        public readonly string Folder;
        public readonly Stats Stats;
        public readonly DateTime Started;
        /// <summary>
        /// One point per interval that counted at least one frame. Intervals with no frames add
        /// nothing here.
        /// </summary>
        public readonly List<IntervalPoint> Points = new List<IntervalPoint>();
        /// <summary>
        /// Incremented when a trace is queued, before its file is written.
        /// </summary>
        public int TracesWritten;
        public bool Finished;

        /// <summary>This capture has been given a fair turn by the round robin.</summary>
        public bool AbTurn;

        /// <summary>True while this capture's play script owns the player.</summary>
        public bool PlayBlock;

        /// <summary>Log message counts when this capture started.</summary>
        public Dictionary<string, int> LogBefore;

        readonly ModRegistry _registry;
        readonly Instrumenter _instr;
        readonly UnityCounters _counters;
        readonly BackgroundWriter _writer;
        public readonly NetworkStats Net;
        readonly string _modeName;
        /// <summary>
        /// -1 means no interval has been written yet. WriteInterval then measures the first network
        /// interval from the capture's creation time.
        /// </summary>
        double _lastIntervalAt = -1;
        /// <summary>
        /// Counts spike rows across the whole capture. It is checked against MaxSpikeRows.
        /// </summary>
        int _spikeRows;
        /// <summary>
        /// Position in Events up to which earlier rows have already listed events. Events.Since
        /// advances it.
        /// </summary>
        int _eventsFrom;
        /// <summary>
        /// Log totals as of the previous interval, so each frames.csv row reports only what
        /// happened since then.
        /// </summary>
        long _logTicks, _logLines;
        public long LogTicksAtStart, LogLinesAtStart;

        /// <summary>
        /// Per name: how many times it was left out for the bridge, and the largest cost seen.
        /// </summary>
        public readonly Dictionary<string, (int Frames, float MaxMs)> BridgeLeftOut = new Dictionary<string, (int, float)>();

        /// <summary>
        /// Once this many spike rows are written, later spikes are dropped from spikes.csv. They
        /// still pass through AllSpikes and the pending list is still cleared.
        /// </summary>
        const int MaxSpikeRows = 20000;
        const int MaxLabelInFolder = 60;

        /// <summary>
        /// Keeps at most the first 500 spikes of the capture, in the order they were flushed.
        /// </summary>
        public readonly List<SpikeRecord> AllSpikes = new List<SpikeRecord>();

        /// <summary>
        /// Static because the copy arrays it protects are static and shared by every capture.
        /// </summary>
        static volatile bool _traceBusy; // one speedscope trace at a time

        /// <summary>
        /// For a new name, TryGetValue yields (0, 0), so a first call with 2.5 ms stores (1, 2.5).
        /// A null or empty name is counted under "?".
        /// </summary>
        public void LeftOutForBridge(string name, float ms)
        {
            if (string.IsNullOrEmpty(name)) name = "?";
            BridgeLeftOut.TryGetValue(name, out var e);
            BridgeLeftOut[name] = (e.Frames + 1, Math.Max(e.MaxMs, ms));
        }

        public Capture(int number, CaptureMode mode, string label, string sessionFolder, ModRegistry registry,
                       Instrumenter instr, UnityCounters counters, BackgroundWriter writer, NetworkStats net, int ringSize)
        {
            Started = DateTime.Now;
            Number = number;
            Mode = mode;
            // A whitespace-only or null label becomes "", and the folder name then has no label
            // suffix.
            Label = string.IsNullOrWhiteSpace(label) ? "" : label.Trim();
            _registry = registry;
            _instr = instr;
            _counters = counters;
            _writer = writer;
            Net = net;
            _modeName = mode.ToString();

            // Folder names are sanitized so they stay safe on Windows: ':', quotes and other
            // punctuation would otherwise make the folder un-creatable or un-deletable.
            var safe = new string(Label.Select(c => char.IsLetterOrDigit(c) || c == '-' || c == '_' ? c : '_').ToArray());
            // For example, an 80-character label is cut to 60 characters. Trailing underscores are
            // trimmed, then "_" and the 8-hex-digit hash of the full, unsanitized label are added.
            if (safe.Length > MaxLabelInFolder)
                safe = safe.Substring(0, MaxLabelInFolder).TrimEnd('_') + "_" + ShortHash(Label);
            // Capture 3 in Baseline with the label "cold start" gives the folder
            // 03_Baseline_cold_start.
            Folder = Path.Combine(sessionFolder, string.Format("{0:00}_{1}{2}", number, _modeName, safe.Length > 0 ? "_" + safe : ""));

            // The per-call overhead is looked up in instr.CallOverheadTicks by the mode's numeric
            // value. Baseline passes 0 instead.
            Stats = new Stats(registry, mode, ringSize, mode == CaptureMode.Baseline ? 0 : instr.CallOverheadTicks[(int)mode]);
            // Counters and network statistics are shared objects. They are reset here so this
            // capture's numbers start from zero. Network recording stays off in Baseline.
            counters.ResetAll();
            net.ResetCapture();
            net.Recording = mode != CaptureMode.Baseline;

            // The unit is used in column names, such as mods_<unit>_per_frame.
            string unit = Stats.Unit.ToLowerInvariant();
            // The counter columns sit between heap_mb and cpu_main_ms in the order of
            // counters.Counters. WriteInterval appends values in that same order, so the two must
            // change together.
            writer.Write(Path.Combine(Folder, "frames.csv"),
                "time,session_s,frames_counted,frames_excluded,fps,frame_ms_avg,frame_ms_p50,frame_ms_p95,frame_ms_p99,frame_ms_max,raw_frame_ms_avg," +
                $"monitor_ms_per_frame,probe_overhead_ms_per_frame,mods_{unit}_per_frame,game_{unit}_per_frame,probe_calls_per_frame,gc_frames,heap_mb," +
                string.Join(",", counters.Counters.Select(c => c.Column)) +
                ",cpu_main_ms,cpu_render_ms,gpu_ms,present_wait_ms,scene,in_world,pos_x,pos_z,biome,weather,day_fraction,players,is_server,zdos,instances,characters,pieces_within_50m,building_pieces_loaded,log_lines,log_write_ms,events\n");
            // Taking the current count means the first row lists only events raised after the
            // capture began.
            _eventsFrom = Events.Count;
            _logTicks = LogTicksAtStart = LogWatch.MainThreadTicks;
            var watch = LogWatch.Instance;
            // With no LogWatch instance the line baseline is 0.
            _logLines = LogLinesAtStart = watch == null ? 0 : watch.Lines;

            // The same Baseline guard protects the timeline appends in WriteInterval, so no rows
            // go to a file that was never headed.
            if (mode != CaptureMode.Baseline)
                writer.Write(Path.Combine(Folder, "timeline.csv"),
                    "time,session_s,kind,owner,guid,avg_" + unit + "_per_frame,max_" + unit + "_in_a_frame,pct_of_frame,calls_per_frame,frames_over_owner_spike\n");

            writer.Write(Path.Combine(Folder, "network.csv"), NetworkStats.IntervalHeader);

            // The column order here must match the value order in WriteSpikes.
            writer.Write(Path.Combine(Folder, "spikes.csv"),
                "session_s,frame_ms,raw_frame_ms,gc_in_frame,likely_cause,mods_" + unit + ",game_" + unit + ",top_owner,top_" + unit +
                ",second_owner,second_" + unit + ",third_owner,third_" + unit + ",context,trace_file\n");
        }

        /// <summary>
        /// This is 32-bit FNV-1a over UTF-16 code units. unchecked lets the multiply wrap modulo
        /// 2^32.
        /// </summary>
        static string ShortHash(string s)
        {
            // FNV-1a, so the same label always maps to the same folder: the first 60
            // characters of two different labels can be alike.
            unchecked
            {
                // FNV offset basis; the multiplier below is the 32-bit FNV prime.
                uint hash = 2166136261;
                foreach (var c in s)
                {
                    hash ^= c;
                    hash *= 16777619;
                }
                // Always 8 lowercase hex digits, zero-padded.
                return hash.ToString("x8");
            }
        }

        /// <summary>
        /// TotRawSum is treated as milliseconds here.
        /// </summary>
        public double MeasuredSeconds => Stats.TotRawSum / 1000.0;

        // Network messages are counted from the moment the capture is made, warm-up and left-out
        // frames included, so their rates are divided by the time since then.
        public double NetSeconds => (DateTime.Now - Started).TotalSeconds;

        public void WriteInterval(double sessionSeconds, GameContext ctx)
        {
            var s = Stats;

            // The connection is sampled before the rows are built, so they include the latest
            // sample.
            Net.SampleConnection();
            // For the first interval, dt is the time since the capture was made. After that it is
            // the session-clock gap since the last interval.
            var dt = _lastIntervalAt < 0 ? NetSeconds : sessionSeconds - _lastIntervalAt;
            _lastIntervalAt = sessionSeconds;
            // The row prefix is the wall time and session seconds followed by a trailing comma.
            // IntervalRows supplies the remaining columns.
            var netRows = Net.IntervalRows(DateTime.Now.ToString("HH:mm:ss", Csv.Inv) + "," + Csv.F(sessionSeconds, "0.0") + ",", dt);
            if (netRows.Length > 0) _writer.Append(Path.Combine(Folder, "network.csv"), netRows);

            // Network rows are already written at this point. With no counted frames, the interval
            // is reset and no frames, timeline or spike rows are written. Pending spikes wait for
            // the next interval.
            if (s.IvFrames == 0) { s.ResetInterval(); _counters.ResetInterval(); return; }

            int n = s.IvFrames;
            // For example, 600 frames summing 10000 ms give 16.67 ms, which becomes an Fps of
            // 60.0.
            double corrAvg = s.IvCorrSum / n;
            var point = new IntervalPoint
            {
                T = sessionSeconds, Frames = n, Excluded = s.IvExcluded,
                Fps = corrAvg > 0 ? 1000.0 / corrAvg : 0,
                FrameAvg = corrAvg,
                P99 = Stats.Percentile(s.IvFrameTimes, 99),
                Mods = s.IvModsSum / n, Game = s.IvGameSum / n, Monitor = s.IvMonitorSum / n,
                Overhead = s.IvOverheadSum / n,
                Gc = s.IvGcFrames,
                HeapMb = GC.GetTotalMemory(false) / (1024.0 * 1024.0),
                Context = ctx.Short,
                Draw = Counter("draw_calls"), Tris = Counter("triangles_k"),
                Gpu = _counters.Timing(true, 2), CpuMain = _counters.Timing(true, 0),
            };
            Points.Add(point);

            var sb = new StringBuilder();
            // Values follow the header order. In Baseline the mods and game columns are left
            // empty.
            sb.Append(DateTime.Now.ToString("HH:mm:ss", Csv.Inv)).Append(',').Append(Csv.F(sessionSeconds, "0.0")).Append(',').Append(n).Append(',').Append(s.IvExcluded).Append(',')
              .Append(Csv.F(point.Fps, "0.0")).Append(',').Append(Csv.F(corrAvg, "0.00")).Append(',')
              .Append(Csv.F(Stats.Percentile(s.IvFrameTimes, 50), "0.00")).Append(',')
              .Append(Csv.F(Stats.Percentile(s.IvFrameTimes, 95), "0.00")).Append(',')
              .Append(Csv.F(point.P99, "0.00")).Append(',')
              .Append(Csv.F(Stats.Percentile(s.IvFrameTimes, 100), "0.00")).Append(',')
              .Append(Csv.F(s.IvRawSum / n, "0.00")).Append(',')
              .Append(Csv.F(point.Monitor, "0.000")).Append(',')
              .Append(Csv.F(point.Overhead, "0.000")).Append(',')
              .Append(Mode == CaptureMode.Baseline ? "" : Csv.F(point.Mods, "0.000")).Append(',')
              .Append(Mode == CaptureMode.Baseline ? "" : Csv.F(point.Game, "0.000")).Append(',')
              .Append(Csv.F(s.IvCalls / (double)n, "0")).Append(',')
              .Append(s.IvGcFrames).Append(',')
              .Append(Csv.F(point.HeapMb, "0"));

            // Counter averages in the same order as the header's counter columns.
            foreach (var c in _counters.Counters) sb.Append(',').Append(UnityCounters.Avg(c, true));
            // Timing indices 0 to 3 fill cpu_main, cpu_render, gpu and present_wait in header
            // order. The point's Gpu uses 2 and CpuMain uses 0 to match.
            sb.Append(',').Append(_counters.Timing(true, 0)).Append(',').Append(_counters.Timing(true, 1))
              .Append(',').Append(_counters.Timing(true, 2)).Append(',').Append(_counters.Timing(true, 3))
              .Append(',').Append(ctx.ToCsv());

            var lines = LogWatch.Instance?.Lines ?? 0;
            var logTicks = LogWatch.MainThreadTicks;
            // log_write_ms is left empty when LogWatch.Timed is false.
            sb.Append(',').Append(lines - _logLines)
              .Append(',').Append(LogWatch.Timed ? Csv.F(LogWatch.TicksToMs(logTicks - _logTicks), "0.0") : "")
              .Append(',').Append(Csv.Q(Events.Since(ref _eventsFrom)))
              .Append('\n');
            // The baselines are updated only after the row is built, so the next row gets a fresh
            // delta.
            _logLines = lines;
            _logTicks = logTicks;
            _writer.Append(Path.Combine(Folder, "frames.csv"), sb.ToString());

            // One row per visible owner called this interval, heaviest first. For example, 0.5 per
            // frame against a 16 ms average gives pct 3.13. The pct column is empty in
            // Allocations.
            if (Mode != CaptureMode.Baseline)
            {
                sb.Length = 0;
                var prefix = DateTime.Now.ToString("HH:mm:ss", Csv.Inv) + "," + Csv.F(sessionSeconds, "0.0") + ",";
                foreach (var m in _registry.Visible.Where(m => m.IvCalls > 0).OrderByDescending(m => m.IvSum))
                {
                    double avg = m.IvSum / n;
                    sb.Append(prefix).Append(m.Kind).Append(',').Append(Csv.Q(m.Name)).Append(',').Append(Csv.Q(m.Guid)).Append(',')
                      .Append(Csv.F(avg, "0.0000")).Append(',').Append(Csv.F(m.IvMax, "0.000")).Append(',')
                      .Append(Mode == CaptureMode.Allocations ? "" : Csv.F(corrAvg > 0 ? 100 * avg / corrAvg : 0, "0.00")).Append(',')
                      .Append(Csv.F(m.IvCalls / (double)n, "0.0")).Append(',')
                      .Append(m.IvSpikeFrames).Append('\n');
                }
                _writer.Append(Path.Combine(Folder, "timeline.csv"), sb.ToString());
            }

            // Spikes are flushed first. The interval sums are then cleared only after every row
            // above has read them.
            WriteSpikes();
            s.ResetInterval();
            _counters.ResetInterval();
        }

        string Counter(string column)
        {
            // Returns "" when no counter has that column.
            var c = _counters.Counters.FirstOrDefault(x => x.Column == column);
            return c == null ? "" : UnityCounters.Avg(c, true);
        }

        public void WriteSpikes()
        {
            var pending = Stats.PendingSpikes;
            if (pending.Count == 0) return;
            var sb = new StringBuilder();
            foreach (var sp in pending)
            {
                // The post-increment means _spikeRows also grows on the iteration that breaks.
                if (_spikeRows++ >= MaxSpikeRows) break;
                sb.Append(Csv.F(sp.SessionSeconds, "0.00")).Append(',').Append(Csv.F(sp.CorrectedMs, "0.0")).Append(',').Append(Csv.F(sp.RawMs, "0.0")).Append(',').Append(sp.Gc ? "1" : "0").Append(',')
                  .Append(Csv.Q(sp.Cause)).Append(',')
                  .Append(Csv.F(sp.ModsValue, "0.00")).Append(',').Append(Csv.F(sp.GameValue, "0.00")).Append(',')
                  .Append(Csv.Q(sp.Owner1)).Append(',').Append(Csv.F(sp.Value1, "0.00")).Append(',')
                  .Append(Csv.Q(sp.Owner2)).Append(',').Append(Csv.F(sp.Value2, "0.00")).Append(',')
                  .Append(Csv.Q(sp.Owner3)).Append(',').Append(Csv.F(sp.Value3, "0.00")).Append(',')
                  .Append(Csv.Q(sp.Context)).Append(',').Append(Csv.Q(sp.TraceFile)).Append('\n');
            }
            // The Take count never goes negative, so once 500 are kept nothing more is added.
            AllSpikes.AddRange(pending.Take(Math.Max(0, 500 - AllSpikes.Count)));
            // Pending spikes are cleared even when the cap stopped some of them from being
            // written.
            pending.Clear();
            _writer.Append(Path.Combine(Folder, "spikes.csv"), sb.ToString());
        }

        /// <summary>
        /// Pct is NaN in Allocations or when the frame average is not positive. Top is the owner's
        /// source with the most self cost.
        /// </summary>
        public sealed class OwnerRow
        {
            public ModEntry Mod;
            public double Avg, Pct, Max, CallsPerFrame, Total;
            public SourceInfo Top;
        }

        /// <summary>Mods, then non-mod plugins that had their own patches, then other third-party patchers, ranked by average cost per frame.</summary>
        public List<OwnerRow> OwnerRows()
        {
            // A floor of 1 frame avoids dividing by zero in an empty capture.
            long frames = Math.Max(1, Stats.TotFrames);
            double frameAvg = Stats.TotCorrSum / frames;
            // For each non-hidden mod, this picks the called source with the largest self value.
            // Mods without a called source get no entry, and their Top stays null.
            var bySource = _registry.Sources.Where(x => x != null && !x.Mod.Hidden && Probe.SourceCalls[x.Id] > 0)
                                            .GroupBy(x => x.Mod)
                                            .ToDictionary(g => g.Key, g => g.OrderByDescending(x => Probe.SourceSelf[x.Id]).First());
            // Owners appear if they are plugins, have patches or were called. Game entries need
            // calls. Ties in Avg are broken by name.
            return _registry.Visible
                .Where(m => m.IsPlugin || m.PatchCount > 0 || m.TotCalls > 0)
                .Where(m => !m.IsGame || m.TotCalls > 0)
                .Select(m =>
                {
                    bySource.TryGetValue(m, out var top);
                    double avg = m.TotSum / frames;
                    return new OwnerRow
                    {
                        Mod = m, Avg = avg, Pct = Mode == CaptureMode.Allocations || frameAvg <= 0 ? double.NaN : 100 * avg / frameAvg,
                        Max = m.TotMax, CallsPerFrame = m.TotCalls / (double)frames, Total = m.TotSum, Top = top,
                    };
                })
                .OrderByDescending(r => r.Avg).ThenBy(r => r.Mod.Name)
                .ToList();
        }

        public void WriteSummaries()
        {
            // Baseline writes no summary files at all.
            if (Mode == CaptureMode.Baseline) return;

            // Network summary rates are taken over the time since the capture was created.
            _writer.Write(Path.Combine(Folder, "summary_network.csv"), Net.SummaryCsv(NetSeconds));

            long frames = Math.Max(1, Stats.TotFrames);
            string unit = Stats.Unit.ToLowerInvariant();

            var owners = new StringBuilder();
            owners.Append("rank,kind,name,guid,version," +
                          "avg_" + unit + "_per_frame,pct_of_frame,max_" + unit + "_in_a_frame,calls_per_frame,total_" + unit + "," +
                          "prefixes,postfixes,finalizers,transpilers,unity_callbacks,coroutines,measured_methods,unmeasurable,heaviest_method\n");
            int rank = 0;
            foreach (var r in OwnerRows())
            {
                var m = r.Mod;
                owners.Append(++rank).Append(',').Append(m.Kind).Append(',').Append(Csv.Q(m.Name)).Append(',').Append(Csv.Q(m.Guid)).Append(',').Append(Csv.Q(m.Version)).Append(',')
                      .Append(Csv.F(r.Avg, "0.0000")).Append(',').Append(Csv.F(r.Pct, "0.00")).Append(',').Append(Csv.F(r.Max, "0.000")).Append(',')
                      .Append(Csv.F(r.CallsPerFrame, "0.0")).Append(',').Append(Csv.F(r.Total, "0.0")).Append(',')
                      .Append(m.Prefixes).Append(',').Append(m.Postfixes).Append(',').Append(m.Finalizers).Append(',').Append(m.Transpilers).Append(',')
                      .Append(m.UnityCallbacks).Append(',').Append(m.Coroutines).Append(',').Append(m.Instrumented).Append(',').Append(m.Failed).Append(',')
                      .Append(Csv.Q(r.Top == null ? "" : r.Top.Kind + " " + r.Top.Name)).Append('\n');
            }
            _writer.Write(Path.Combine(Folder, "summary_owners.csv"), owners.ToString());

            // summary_methods is a per-source table: an entry point patched by several
            // mods gets one row per owner there.
            var methods = new StringBuilder();
            bool allocs = Mode == CaptureMode.Allocations;
            methods.Append("owner,owner_kind,hook,method,attached_to,calls,calls_per_frame,total_" + unit + ",avg_" + unit + "_per_frame," +
                           (allocs ? "avg_bytes_per_call,max_bytes_single_call,how_sure\n" : "avg_us_per_call,max_us_single_call\n"));
            // valuePerRaw converts raw probe self values into the Stats unit.
            double valuePerRaw = Stats.ValuePerRaw;
            // In timing modes this converts Stopwatch ticks to microseconds; at 10,000,000 ticks
            // per second one tick is 0.1 µs. In Allocations it is 1, so raw values stay as bytes.
            double unitPerProbe = allocs ? 1 : 1e6 / Stopwatch.Frequency;
            foreach (var x in _registry.Sources.Where(x => x != null && !x.Mod.Hidden && Probe.SourceCalls[x.Id] > 0).OrderByDescending(x => Probe.SourceSelf[x.Id]))
            {
                long calls = Probe.SourceCalls[x.Id];
                // Negative self values are clamped to 0.
                long selfTicks = Math.Max(0, Probe.SourceSelf[x.Id]);
                double total = selfTicks * valuePerRaw;
                // With five targets this shows the first three followed by " | +2 more".
                string targets = x.Targets.Count <= 3 ? string.Join(" | ", x.Targets) : string.Join(" | ", x.Targets.Take(3)) + $" | +{x.Targets.Count - 3} more";
                methods.Append(Csv.Q(x.Mod.Name)).Append(',').Append(x.Mod.Kind).Append(',').Append(x.Kind).Append(',').Append(Csv.Q(x.Name)).Append(',').Append(Csv.Q(targets)).Append(',')
                       .Append(calls).Append(',').Append(Csv.F(calls / (double)frames, "0.00")).Append(',').Append(Csv.F(total, "0.000")).Append(',').Append(Csv.F(total / frames, "0.0000")).Append(',')
                       .Append(Csv.F(selfTicks * unitPerProbe / calls, "0.00")).Append(',').Append(Csv.F(Probe.SourceMax[x.Id] * unitPerProbe, "0.0"));
                if (allocs) methods.Append(',').Append(Csv.Q(GarbageConfidence.ForSource(Mode, x.Id, total / frames)));
                methods.Append('\n');
            }
            _writer.Write(Path.Combine(Folder, "summary_methods.csv"), methods.ToString());
        }

        /// <summary>Queues a speedscope trace of the frame Probe.TraceSource[] holds; a new one starts after the previous is written.</summary>
        public string QueueTrace(double sessionSeconds, long frameStartTicks, long frameEndTicks, float frameMs, string[] sourceNames)
        {
            // Returns "" when a trace is still being built or nothing was recorded, and that empty
            // name goes into the spike row.
            if (_traceBusy || Probe.TraceCount == 0) return "";
            int count = Probe.TraceCount;
            bool overflow = Probe.TraceOverflow;
            // Copies are taken now, on the calling thread, so the background job reads only this
            // frame's data.
            Array.Copy(Probe.TraceSource, TraceSourceCopy, count);
            Array.Copy(Probe.TraceTicks, TraceTicksCopy, count);
            // The flag is raised before the job is queued. The job's finally clears it even if
            // building the JSON throws.
            _traceBusy = true;
            TracesWritten++;

            // At 12.5 s and 33 ms this gives frame_000012.50s_33ms.speedscope.json. Replace turns
            // a culture decimal comma into a dot.
            string file = string.Format("frame_{0:000000.00}s_{1:0}ms.speedscope.json", sessionSeconds, frameMs).Replace(',', '.');
            string path = Path.Combine(Folder, "traces", file);
            string title = $"{_modeName} capture {Number}{(Label.Length > 0 ? " (" + Label + ")" : "")}: frame at {sessionSeconds:0.00}s, {frameMs:0.0} ms";

            _writer.Job(() =>
            {
                try
                {
                    // Built on the background thread, from this frame's copy of the trace.
                    var json = BuildSpeedscope(count, overflow, frameStartTicks, frameEndTicks, sourceNames, title);
                    return (path, json);
                }
                finally
                {
                    _traceBusy = false;
                }
            });
            // The path is relative to the capture folder, as stored in the spike row. It is
            // returned before the file exists.
            return "traces/" + file;
        }

        /// <summary>A speedscope "evented" profile of one frame: nested open/close events, one per
        /// probe call. Calls that never closed are closed at the frame's end, so the flame graph
        /// always covers the whole frame instead of stopping at the last clean return.</summary>
        internal static string BuildSpeedscope(int count, bool overflow, long start, long end, string[] names, string title)
        {
            // toMs converts Stopwatch ticks to milliseconds.
            double toMs = 1000.0 / Stopwatch.Frequency;
            var frameIndex = new Dictionary<int, int>();
            // Frame 0 is the root. It is opened at 0 and closed at the end, so any time outside
            // measured calls shows as this frame.
            var frames = new List<string>
            {
                overflow ? "Frame (unmeasured engine/render/vanilla time; TRACE BUFFER FULL, later calls missing)"
                         : "Frame (time not inside any measured method: engine, rendering, unhooked vanilla code)"
            };

            var events = new StringBuilder(count * 32);
            events.Append("{\"type\":\"O\",\"frame\":0,\"at\":0}");
            var open = new Stack<int>();
            double totalMs = (end - start) * toMs;
            for (int i = 0; i < count; i++)
            {
                int tag = TraceSourceCopy[i];
                // Timestamps are clamped to the range [0, totalMs].
                double at = Math.Min(totalMs, Math.Max(0, (TraceTicksCopy[i] - start) * toMs));
                // A non-negative tag opens that source. A negative tag is the bitwise complement
                // of the source it closes, so -6 closes source 5.
                if (tag >= 0)
                {
                    // Speedscope frame indices are assigned in order of first appearance.
                    if (!frameIndex.TryGetValue(tag, out int f))
                    {
                        f = frames.Count;
                        frameIndex[tag] = f;
                        frames.Add(tag < names.Length && names[tag] != null ? names[tag] : "source " + tag);
                    }
                    open.Push(tag);
                    events.Append(",{\"type\":\"O\",\"frame\":").Append(f).Append(",\"at\":").Append(Csv.JNum(at, "0.#####")).Append('}');
                }
                else
                {
                    int sid = ~tag;
                    // A close that does not match the innermost open call is skipped, which keeps
                    // the events properly nested.
                    if (open.Count > 0 && open.Peek() == sid)
                    {
                        open.Pop();
                        events.Append(",{\"type\":\"C\",\"frame\":").Append(frameIndex[sid]).Append(",\"at\":").Append(Csv.JNum(at, "0.#####")).Append('}');
                    }
                }
            }
            // Calls still open are closed at the frame's end, innermost first.
            while (open.Count > 0)
                events.Append(",{\"type\":\"C\",\"frame\":").Append(frameIndex[open.Pop()]).Append(",\"at\":").Append(Csv.JNum(totalMs, "0.#####")).Append('}');
            events.Append(",{\"type\":\"C\",\"frame\":0,\"at\":").Append(Csv.JNum(totalMs, "0.#####")).Append('}');

            var json = new StringBuilder(events.Length + frames.Count * 64 + 512);
            json.Append("{\"$schema\":\"https://www.speedscope.app/file-format-schema.json\",\"exporter\":\"ValPerfMonitor\",\"name\":")
                .Append(Csv.Json(title)).Append(",\"activeProfileIndex\":0,\"shared\":{\"frames\":[");
            for (int i = 0; i < frames.Count; i++)
            {
                if (i > 0) json.Append(',');
                json.Append("{\"name\":").Append(Csv.Json(frames[i])).Append('}');
            }
            json.Append("]},\"profiles\":[{\"type\":\"evented\",\"name\":").Append(Csv.Json(title))
                .Append(",\"unit\":\"milliseconds\",\"startValue\":0,\"endValue\":").Append(Csv.JNum(totalMs, "0.#####"))
                .Append(",\"events\":[").Append(events).Append("]}]}");
            return json.ToString();
        }

        /// <summary>
        /// Sized to TraceCapacity so any TraceCount fits. These arrays are shared by all captures
        /// and guarded by _traceBusy.
        /// </summary>
        internal static readonly int[] TraceSourceCopy = new int[Probe.TraceCapacity];
        internal static readonly long[] TraceTicksCopy = new long[Probe.TraceCapacity];
    }
}
