/*
 * Turns one finished capture's statistics into several outputs: a detailed JSON object, a
 * standalone HTML page that renders that object in the browser, a CSV row and a compact cross-run
 * JSON record. A comparison page is assembled from many of those records. Summarize is the shared
 * first step, and CaptureJson, RunCsvLine and RunJson all take their headline numbers from it, so
 * a change there moves every output at once. Both HTML pages embed their JSON in a script element
 * and do all rendering in inline JavaScript, so the key names and array positions written here
 * form a contract with that script. Nothing is stored between calls; each result is built fresh
 * from its arguments and the static counters it reads.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Diagnostics;
using System.Text;
using UnityEngine;

namespace ValPerfMonitor
{
    // Per-capture report (html + json + csv row), a comparison page over all captures (compare.html),
    // and machine-readable run logs.
    internal static class Report
    {
        #region Numbers and text

        /// <summary>
        /// Headline figures for one capture. Mods and Game are in the capture's Stats.Unit, and the
        /// other per-frame values follow the frame-time sums they are divided from.
        /// </summary>
        public sealed class Summary
        {
            /// <summary>
            /// Fps and Fps1Low are frames per second; P50 through Max are percentiles of the
            /// recorded frame times, with Max taken as the 100th percentile.
            /// </summary>
            public double Fps, Fps1Low, P50, P95, P99, Max;
            /// <summary>
            /// Per-frame averages of the matching Stats totals, except GcPerMin, which is a rate
            /// over raw elapsed time.
            /// </summary>
            public double RawAvg, Monitor, Overhead, Mods, Game, GcPerMin;
        }

        /// <summary>
        /// Divides each running total by the frame count. The frame count is floored at 1 and the
        /// seconds at 0.001, so an empty capture never divides by zero, and Fps is 0 when the
        /// average is not positive. Example: a TotCorrSum of 20000 over 1000 frames gives a 20 ms
        /// average and 50 FPS. Six GC frames over a TotRawSum of 120000 ms (120 s) give 3 GCs per
        /// minute.
        /// </summary>
        public static Summary Summarize(Stats s)
        {
            long frames = Math.Max(1, s.TotFrames);
            double avg = s.TotCorrSum / frames;
            // TotRawSum is treated as milliseconds, hence the division by 1000 to get the seconds
            // that the GC rate is based on.
            double sec = Math.Max(0.001, s.TotRawSum / 1000.0);
            // WorstAverage's result goes through the same 1000/x conversion as Fps; the 0.01 floor
            // caps Fps1Low at 100000 when that result is zero or negative.
            return new Summary
            {
                Fps = avg > 0 ? 1000.0 / avg : 0,
                Fps1Low = 1000.0 / Math.Max(0.01, Stats.WorstAverage(s.FrameTimes, 1.0)),
                P50 = Stats.Percentile(s.FrameTimes, 50), P95 = Stats.Percentile(s.FrameTimes, 95),
                P99 = Stats.Percentile(s.FrameTimes, 99), Max = Stats.Percentile(s.FrameTimes, 100),
                RawAvg = s.TotRawSum / frames,
                Monitor = s.TotMonitorSum / frames, Overhead = s.TotOverheadSum / frames,
                Mods = s.TotModsSum / frames, Game = s.TotGameSum / frames,
                GcPerMin = s.TotGcFrames / sec * 60.0,
            };
        }

        #endregion

        #region Per-capture JSON (embedded into the html)

        /// <summary>
        /// Builds the JSON object that CaptureHtml embeds; the page script reads these keys and the
        /// positions inside each compact array. Scalar fields go through P, which always leaves a
        /// trailing comma. Every raw block after them must therefore start a new key and end with
        /// "],", and only the final plugins array closes the object with "]}". Baseline captures
        /// still get the owners and methods keys, as empty arrays.
        /// </summary>
        public static string CaptureJson(Capture c, string sessionName, ModRegistry reg, Instrumenter ins,
            UnityCounters counters, GameContext ctx)
        {
            var s = c.Stats;
            // The same Summary feeds the scalar fields here, the CSV row and the cross-run record,
            // so all three agree.
            var sum = Summarize(s);
            var j = new StringBuilder(64 * 1024);
            j.Append('{');
            P(j, "session", sessionName);
            P(j, "capture", c.Number);
            P(j, "mode", c.Mode.ToString());
            P(j, "unit", s.Unit);
            P(j, "label", c.Label);
            // Invariant culture keeps the text independent of the player's locale; because the
            // layout is year first, sorting this text as a string on the compare page also sorts
            // chronologically.
            P(j, "started", c.Started.ToString("yyyy-MM-dd HH:mm:ss", Csv.Inv));
            P(j, "measuredSeconds", c.MeasuredSeconds);
            P(j, "frames", s.TotFrames);
            P(j, "excluded", s.TotExcluded);
            P(j, "fps", sum.Fps);
            P(j, "fps1low", sum.Fps1Low);
            P(j, "p50", sum.P50);
            P(j, "p95", sum.P95);
            P(j, "p99", sum.P99);
            P(j, "max", sum.Max);
            P(j, "rawAvg", sum.RawAvg);
            P(j, "monitorMs", sum.Monitor);
            P(j, "overheadMs", sum.Overhead);
            // NaN marks mods and game as not measured in Baseline; the page's formatter prints a
            // dash for null or NaN.
            P(j, "mods", c.Mode == CaptureMode.Baseline ? double.NaN : sum.Mods);
            P(j, "game", c.Mode == CaptureMode.Baseline ? double.NaN : sum.Game);
            P(j, "gcPerMin", sum.GcPerMin);
            // spikeCount is the full count, while the spikes array below may hold fewer; the page
            // says "first n listed" when the two differ.
            P(j, "spikeCount", s.SpikeCount);
            P(j, "traces", c.TracesWritten);
            P(j, "allocMethod", AllocCounter.Method);
            P(j, "allocExact", AllocCounter.Exact ? 1 : 0);
            P(j, "garbageNote", GarbageConfidence.Explain);
            // CallOverheadTicks is indexed by the mode's integer value and converted from
            // Stopwatch ticks to microseconds. With a 10 MHz Stopwatch, 5 ticks become 0.5 µs.
            // Baseline writes 0 because it attaches no hooks.
            P(j, "overheadUs", c.Mode == CaptureMode.Baseline ? 0 : ins.CallOverheadTicks[(int)c.Mode] * 1e6 / Stopwatch.Frequency);
            P(j, "measuredMethods", c.Mode == CaptureMode.Baseline ? 0 : ins.Instrumented);
            // Filled only when allocation counting is exact and hooks are active, otherwise NaN;
            // the page prints its allocation note only when this value exceeds 8.
            P(j, "probeBytesPerCall", AllocCounter.Exact && c.Mode != CaptureMode.Baseline ? ins.ChildOverhead[2] : double.NaN);
            P(j, "context", ctx.Short);
            // The page adds its frame-limiter paragraph whenever this text is present and differs
            // from "uncapped".
            P(j, "limiter", Plugin.FrameLimiter());
            // One LogWatch result supplies all three log fields below.
            var log = LogWatch.ForCapture(c, reg);
            P(j, "logErrors", log.errors);
            P(j, "logWarnings", log.warnings);
            P(j, "logTop", log.worst);
            // Unity rendering counters and frame timings; empty values are skipped.
            j.Append("\"counters\":{");
            // Comma tracker shared by both loops, so counters and frame timings land in one
            // "counters" object.
            bool firstC = true;
            foreach (var cc in counters.Counters)
            {
                // The value is appended unquoted, so Avg and Timing must return JSON number text;
                // an empty string means no value, and the key is left out.
                string v = UnityCounters.Avg(cc, false);
                if (v.Length > 0)
                {
                    if (!firstC) j.Append(',');
                    firstC = false;
                    j.Append(Csv.Json(cc.Column)).Append(':').Append(v);
                }
            }
            // Each pair maps an output key to the timing index passed to Timing.
            foreach (var t in new[] { ("cpu_main_ms", 0), ("cpu_render_ms", 1), ("gpu_ms", 2), ("present_wait_ms", 3) })
            {
                string v = counters.Timing(false, t.Item2);
                if (v.Length > 0)
                {
                    if (!firstC) j.Append(',');
                    firstC = false;
                    j.Append(Csv.Json(t.Item1)).Append(':').Append(v);
                }
            }
            j.Append("},");
            // Time series (compact arrays: [t, fps, frameAvg, p99, mods, game, gc, heapMb, draw, gpu, context])
            j.Append("\"points\":[");
            // Each point is a positional array. The page reads index 0 as time, 1 as FPS, 3 as
            // p99, 4 as mods and 5 as game, so reordering or inserting fields breaks the charts;
            // with fewer than two points the page shows a note instead.
            for (int i = 0; i < c.Points.Count; i++)
            {
                var p = c.Points[i];
                if (i > 0) j.Append(',');
                j.Append('[').Append(Csv.JNum(p.T, "0.0")).Append(',').Append(Csv.JNum(p.Fps, "0.0")).Append(',').Append(Csv.JNum(p.FrameAvg, "0.00"))
                 .Append(',').Append(Csv.JNum(p.P99, "0.00")).Append(',').Append(Csv.JNum(p.Mods, "0.000")).Append(',').Append(Csv.JNum(p.Game, "0.000"))
                 .Append(',').Append(p.Gc).Append(',').Append(Csv.JNum(p.HeapMb, "0")).Append(',').Append(Csv.Json(p.Draw)).Append(',').Append(Csv.Json(p.Gpu)).Append(',').Append(Csv.Json(p.Context)).Append(']');
            }
            j.Append("],");
            // Owners
            j.Append("\"owners\":[");
            // The same flag is reset and reused for each of the following arrays.
            bool first = true;
            // Owners and methods stay empty in Baseline, since no hooks collected per-owner data.
            if (c.Mode != CaptureMode.Baseline)
            {
                foreach (var r in c.OwnerRows())
                {
                    if (!first) j.Append(',');
                    first = false;
                    // "top" is empty when the owner has no heaviest method. "sure" is rated from
                    // every registry source belonging to this owner, together with the owner's
                    // average.
                    j.Append("{\"n\":").Append(Csv.Json(r.Mod.Name)).Append(",\"k\":").Append(Csv.Json(r.Mod.Kind))
                     .Append(",\"avg\":").Append(Csv.JNum(r.Avg, "0.####")).Append(",\"pct\":").Append(Csv.JNum(r.Pct, "0.00"))
                     .Append(",\"max\":").Append(Csv.JNum(r.Max, "0.####")).Append(",\"calls\":").Append(Csv.JNum(r.CallsPerFrame, "0.0"))
                     .Append(",\"patches\":").Append(r.Mod.PatchCount).Append(",\"transpilers\":").Append(r.Mod.Transpilers)
                     .Append(",\"top\":").Append(Csv.Json(r.Top == null ? "" : r.Top.Kind + " " + r.Top.Name))
                     .Append(",\"sure\":").Append(Csv.Json(GarbageConfidence.ForMod(c.Mode, reg.Sources.Where(x => x != null && x.Mod == r.Mod), r.Avg))).Append('}');
                }
            }
            j.Append("],");
            // Methods (top N by self time)
            j.Append("\"methods\":[");
            first = true;
            if (c.Mode != CaptureMode.Baseline)
            {
                // Uses the same one-frame floor as Summarize, so the per-frame divisions stay
                // finite.
                long frames = Math.Max(1, s.TotFrames);
                // In Allocations mode the probe counters are already bytes; in the other modes
                // they are Stopwatch ticks, and this factor turns them into microseconds.
                double scale = c.Mode == CaptureMode.Allocations ? 1.0 : 1e6 / Stopwatch.Frequency; // bytes : us
                // Keeping only sources with at least one call makes the per-call division below
                // safe. Hidden mods are dropped, and the list is cut to the 400 sources with the
                // largest self value.
                foreach (var src in reg.Sources.Where(x => x != null && !x.Mod.Hidden && Probe.SourceCalls[x.Id] > 0)
                                               .OrderByDescending(x => Probe.SourceSelf[x.Id]).Take(400))
                {
                    long calls = Probe.SourceCalls[src.Id];
                    // A negative self value is clamped to zero before any rate is derived from it.
                    long self = Math.Max(0, Probe.SourceSelf[src.Id]);
                    if (!first) j.Append(',');
                    first = false;
                    // The target column shows the first target plus a count of the rest, so three
                    // targets become "First (+2)". avg uses ValuePerRaw to express self in the
                    // capture's unit per frame, while per and max use scale. Example: 2,000,000
                    // ticks over 1000 calls at 10 MHz give 200 µs per call.
                    j.Append("{\"o\":").Append(Csv.Json(src.Mod.Name)).Append(",\"k\":").Append(Csv.Json(src.Mod.Kind))
                     .Append(",\"h\":").Append(Csv.Json(src.Kind)).Append(",\"m\":").Append(Csv.Json(src.Name))
                     .Append(",\"t\":").Append(Csv.Json(src.Targets.Count == 0 ? "" : src.Targets[0] + (src.Targets.Count > 1 ? $" (+{src.Targets.Count - 1})" : "")))
                     .Append(",\"calls\":").Append(Csv.JNum(calls / (double)frames, "0.00"))
                     .Append(",\"avg\":").Append(Csv.JNum(self * s.ValuePerRaw / frames, "0.####"))
                     .Append(",\"per\":").Append(Csv.JNum(self * scale / calls, "0.00"))
                     .Append(",\"max\":").Append(Csv.JNum(Probe.SourceMax[src.Id] * scale, "0.0"))
                     .Append(",\"sure\":").Append(Csv.Json(GarbageConfidence.ForSource(c.Mode, src.Id, self * s.ValuePerRaw / frames))).Append('}');
                }
            }
            j.Append("],");
            // Spikes
            j.Append("\"spikes\":[");
            // Each spike is a 12-element array that the page maps, by position, to time, frame ms,
            // GC flag, three owner and value pairs, context, trace file and cause. A null trace or
            // cause becomes an empty string, so the page's truthiness checks treat it as absent.
            for (int i = 0; i < c.AllSpikes.Count; i++)
            {
                var spike = c.AllSpikes[i];
                if (i > 0) j.Append(',');
                j.Append('[').Append(Csv.JNum(spike.SessionSeconds, "0.00")).Append(',').Append(Csv.JNum(spike.CorrectedMs, "0.0")).Append(',').Append(spike.Gc ? 1 : 0)
                 .Append(',').Append(Csv.Json(spike.Owner1)).Append(',').Append(Csv.JNum(spike.Value1, "0.00"))
                 .Append(',').Append(Csv.Json(spike.Owner2)).Append(',').Append(Csv.JNum(spike.Value2, "0.00"))
                 .Append(',').Append(Csv.Json(spike.Owner3)).Append(',').Append(Csv.JNum(spike.Value3, "0.00"))
                 .Append(',').Append(Csv.Json(spike.Context))
                 .Append(',').Append(Csv.Json(spike.TraceFile ?? "")).Append(',').Append(Csv.Json(spike.Cause ?? "")).Append(']');
            }
            j.Append("],");
            // Spike causes (whole capture)
            j.Append("\"causes\":[");
            first = true;
            // Sorted by count, highest first; the page lists them in that order as "count ×
            // cause".
            foreach (var kv in s.CauseCounts.OrderByDescending(kv => kv.Value))
            {
                if (!first) j.Append(',');
                first = false;
                j.Append('[').Append(Csv.Json(kv.Key)).Append(',').Append(kv.Value).Append(']');
            }
            j.Append("],");
            // Network (per second, per message)
            var net = c.Net; double netSec = Math.Max(0.001, c.NetSeconds);
            // Average of the per-second byte samples, shown in KB. NaN marks a capture with no
            // samples.
            P(j, "netOutKbs", net.TotSamples > 0 ? net.TotOutBytesSec / net.TotSamples / 1024.0 : double.NaN);
            P(j, "netInKbs", net.TotSamples > 0 ? net.TotInBytesSec / net.TotSamples / 1024.0 : double.NaN);
            // The page treats zero peers as a capture without any connection and words its note
            // accordingly.
            P(j, "netPeers", net.Peers);
            j.Append("\"network\":[");
            first = true;
            // Per-message counts become rates over the network seconds, so 300 sent calls over 60
            // s give 5.00 per second; bytes are further divided by 1024 for KB/s. Top(200) bounds
            // the list.
            foreach (var e in net.Top(200))
            {
                if (!first) j.Append(',');
                first = false;
                j.Append("{\"k\":").Append(Csv.Json(e.Kind)).Append(",\"n\":").Append(Csv.Json(e.Name)).Append(",\"o\":").Append(Csv.Json(e.Owner))
                 .Append(",\"s\":").Append(Csv.JNum(e.SentCalls / netSec, "0.00")).Append(",\"sb\":").Append(Csv.JNum(e.SentBytes / netSec / 1024.0, "0.000"))
                 .Append(",\"r\":").Append(Csv.JNum(e.RecvCalls / netSec, "0.00")).Append(",\"rb\":").Append(Csv.JNum(e.RecvBytes / netSec / 1024.0, "0.000")).Append('}');
            }
            j.Append("],");
            // Plugins in this run
            j.Append("\"plugins\":[");
            first = true;
            // Each entry is "Name Version". The compare page diffs runs on these exact strings, so
            // a version change shows up as one removal and one addition.
            foreach (var m in reg.Visible.Where(m => m.IsPlugin).OrderBy(m => m.Name))
            {
                if (!first) j.Append(',');
                first = false;
                j.Append(Csv.Json(m.Name + " " + m.Version));
            }
            // Plugins is the last member, so its array closes the whole object instead of leaving
            // a comma.
            j.Append("]}");
            return j.ToString();
        }

        /// <summary>
        /// Each P overload writes "key":value followed by a comma that the caller relies on.
        /// Strings are quoted via Csv.Json, doubles go through Csv.JNum with up to four decimals,
        /// and longs use invariant culture.
        /// </summary>
        private static void P(StringBuilder j, string k, string v) { j.Append(Csv.Json(k)).Append(':').Append(Csv.Json(v)).Append(','); }
        private static void P(StringBuilder j, string k, double v) { j.Append(Csv.Json(k)).Append(':').Append(Csv.JNum(v, "0.####")).Append(','); }
        private static void P(StringBuilder j, string k, long v) { j.Append(Csv.Json(k)).Append(':').Append(v.ToString(CultureInfo.InvariantCulture)).Append(','); }

        /// <summary>
        /// The column order must match the array in RunCsvLine one to one; both list 27 columns.
        /// </summary>
        public static string RunCsvHeader => "started,session,capture,mode,label,measured_s,frames,excluded_frames,fps,fps_1pct_low,frame_ms_p50,frame_ms_p95,frame_ms_p99,frame_ms_max,mods_per_frame,game_per_frame,unit,monitor_ms_per_frame,probe_overhead_ms_per_frame,gc_per_min,spikes,context,plugin_count,top_owners,folder,game_version,mods_fingerprint\n";

        /// <summary>
        /// Builds one CSV row for the run log. Text fields go through Csv.Q, numbers use fixed
        /// Csv.F formats, and the mods and game columns stay empty in Baseline.
        /// </summary>
        public static string RunCsvLine(Capture c, string sessionName, ModRegistry reg, GameContext ctx, string folderRel)
        {
            var sum = Summarize(c.Stats);
            bool baseline = c.Mode == CaptureMode.Baseline;
            // Takes the first five owners in OwnerRows order, formats each as "Name 0.123" and
            // joins them with semicolons into one field, which is quoted below.
            string top = baseline ? "" : string.Join("; ", c.OwnerRows().Take(5).Select(r => $"{r.Mod.Name} {r.Avg:0.000}"));
            return string.Join(",", new[] {
                c.Started.ToString("yyyy-MM-dd HH:mm:ss", Csv.Inv), Csv.Q(sessionName), c.Number.ToString(Csv.Inv), c.Mode.ToString(), Csv.Q(c.Label),
                Csv.F(c.MeasuredSeconds, "0"), c.Stats.TotFrames.ToString(Csv.Inv), c.Stats.TotExcluded.ToString(Csv.Inv),
                Csv.F(sum.Fps, "0.0"), Csv.F(sum.Fps1Low, "0.0"), Csv.F(sum.P50, "0.00"), Csv.F(sum.P95, "0.00"), Csv.F(sum.P99, "0.00"), Csv.F(sum.Max, "0.0"),
                baseline ? "" : Csv.F(sum.Mods, "0.000"), baseline ? "" : Csv.F(sum.Game, "0.000"), c.Stats.Unit,
                Csv.F(sum.Monitor, "0.000"), Csv.F(sum.Overhead, "0.000"), Csv.F(sum.GcPerMin, "0.0"), c.Stats.SpikeCount.ToString(Csv.Inv),
                Csv.Q(ctx.Short), reg.Visible.Count(m => m.IsPlugin).ToString(Csv.Inv), Csv.Q(top), Csv.Q(folderRel), Csv.Q(RunStamp.GameVersion), Csv.Q(RunStamp.ModsFingerprint(reg)),
            }) + "\n";
        }

        #endregion

        #region HTML

        /// <summary>
        /// Shared stylesheet for both pages, with colours held in custom properties. The dark
        /// palette applies under a dark system preference unless the root has data-theme=light, and
        /// always when the root has data-theme=dark.
        /// </summary>
        private const string Css = @"
:root{--bg:#f6f7f9;--card:#fff;--ink:#1d2330;--muted:#677084;--line:#e3e6ec;--accent:#e8731a;--game:#3b82c4;--good:#2f9e5b;--bad:#d64545;--warn:#c99a00}
@media (prefers-color-scheme:dark){:root:not([data-theme=light]){--bg:#121419;--card:#1b1e25;--ink:#e6e8ee;--muted:#9aa2b3;--line:#2c313c;--accent:#ff8c3a;--game:#5aa7ea;--good:#4cc27c;--bad:#ff6b6b;--warn:#e6c14d}}
:root[data-theme=dark]{--bg:#121419;--card:#1b1e25;--ink:#e6e8ee;--muted:#9aa2b3;--line:#2c313c;--accent:#ff8c3a;--game:#5aa7ea;--good:#4cc27c;--bad:#ff6b6b;--warn:#e6c14d}
*{box-sizing:border-box}body{margin:0;background:var(--bg);color:var(--ink);font:14px/1.45 system-ui,Segoe UI,sans-serif}
main{max-width:1180px;margin:0 auto;padding:20px 16px 60px}h1{font-size:22px;margin:0 0 4px}h2{font-size:16px;margin:28px 0 10px}
.sub{color:var(--muted);margin-bottom:16px}.cards{display:grid;grid-template-columns:repeat(auto-fill,minmax(150px,1fr));gap:10px}
.card{background:var(--card);border:1px solid var(--line);border-radius:10px;padding:10px 12px}.card b{display:block;font-size:20px}.card span{color:var(--muted);font-size:12px}
.panel{background:var(--card);border:1px solid var(--line);border-radius:10px;padding:12px;overflow-x:auto}
table{border-collapse:collapse;width:100%;font-size:13px}th,td{padding:5px 8px;border-bottom:1px solid var(--line);text-align:right;white-space:nowrap}
th{cursor:pointer;color:var(--muted);font-weight:600;position:sticky;top:0;background:var(--card)}td.l,th.l{text-align:left}td.wrap{white-space:normal;text-align:left}
.bar{height:8px;border-radius:4px;background:var(--accent);display:inline-block;vertical-align:middle}.game .bar{background:var(--game)}
.tag{font-size:11px;padding:1px 6px;border-radius:8px;border:1px solid var(--line);color:var(--muted)}
.note{color:var(--muted);font-size:12.5px}.tabs button{background:var(--card);color:var(--ink);border:1px solid var(--line);border-radius:6px;padding:4px 10px;margin-right:6px;cursor:pointer}
.tabs button.on{border-color:var(--accent);color:var(--accent)}svg text{fill:var(--muted);font-size:11px}input[type=search]{background:var(--card);color:var(--ink);border:1px solid var(--line);border-radius:6px;padding:4px 8px}
.pos{color:var(--good)}.neg{color:var(--bad)}a{color:var(--accent)}";

        /// <summary>
        /// Shared browser script. It parses the embedded data into D; f prints a dash for null or
        /// NaN; esc escapes HTML. table renders sortable tables where clicking a header re-sorts,
        /// and nulls sort last in descending order. chart draws SVG lines from D.points with 10%
        /// headroom above the largest value. In this verbatim string, doubled quotes come out as
        /// single quote characters.
        /// </summary>
        private const string Js = @"
const D=JSON.parse(document.getElementById('data').textContent);
const $=s=>document.querySelector(s);const f=(v,d=2)=>v==null||isNaN(v)?'–':(+v).toFixed(d);
function esc(s){return String(s??'').replace(/[&<>\""]/g,c=>({'&':'&amp;','<':'&lt;','>':'&gt;','\""':'&quot;'}[c]))}
function table(el,cols,rows,sortKey){let key=sortKey,asc=false;const draw=()=>{const r=[...rows].sort((a,b)=>{const x=a[key],y=b[key];return (typeof x==='string'?x.localeCompare(y):(x??-1e99)-(y??-1e99))*(asc?1:-1)});
el.innerHTML='<table><thead><tr>'+cols.map(c=>`<th class=""${c.l?'l':''}"" data-k=""${c.k}"">${c.t}${c.k===key?(asc?' ▴':' ▾'):''}</th>`).join('')+'</tr></thead><tbody>'+
r.map(x=>'<tr class=""'+(x.k==='game'?'game':'')+'"">'+cols.map(c=>`<td class=""${c.l?'l':''} ${c.w?'wrap':''}"">${c.f?c.f(x):esc(x[c.k])}</td>`).join('')+'</tr>').join('')+'</tbody></table>';
el.querySelectorAll('th').forEach(th=>th.onclick=()=>{const k=th.dataset.k;if(k===key)asc=!asc;else{key=k;asc=false}draw()})};draw()}
function chart(el,series,opts){const W=el.clientWidth||900,H=opts.h||200,pl=44,pr=10,pt=10,pb=24;const pts=D.points;if(pts.length<2){el.innerHTML='<p class=note>Not enough intervals yet.</p>';return}
const xs=pts.map(p=>p[0]),x0=Math.min(...xs),x1=Math.max(...xs);let ymax=0;series.forEach(s=>pts.forEach(p=>{const v=+s.get(p);if(!isNaN(v))ymax=Math.max(ymax,v)}));ymax=ymax*1.1||1;
const X=x=>pl+(x-x0)/(x1-x0||1)*(W-pl-pr),Y=y=>pt+(1-y/ymax)*(H-pt-pb);let g=`<svg width=""${W}"" height=""${H}"">`;
for(let i=0;i<=4;i++){const v=ymax*i/4;g+=`<line x1=""${pl}"" x2=""${W-pr}"" y1=""${Y(v)}"" y2=""${Y(v)}"" stroke=""var(--line)""/><text x=""4"" y=""${Y(v)+4}"">${v.toFixed(v<10?1:0)}</text>`}
(opts.guides||[]).forEach(gd=>{if(gd.v<ymax)g+=`<line x1=""${pl}"" x2=""${W-pr}"" y1=""${Y(gd.v)}"" y2=""${Y(gd.v)}"" stroke=""${gd.c}"" stroke-dasharray=""4 4""/><text x=""${W-pr-60}"" y=""${Y(gd.v)-3}"">${gd.t}</text>`});
series.forEach(s=>{const d=pts.map((p,i)=>{const v=+s.get(p);return isNaN(v)?'':(i?'L':'M')+X(p[0]).toFixed(1)+' '+Y(v).toFixed(1)}).join(' ');g+=`<path d=""${d}"" fill=""none"" stroke=""${s.c}"" stroke-width=""2""/>`});
g+=`<text x=""${pl}"" y=""${H-6}"">${x0.toFixed(0)}s</text><text x=""${W-pr-40}"" y=""${H-6}"">${x1.toFixed(0)}s</text>`;
g+=series.map((s,i)=>`<rect x=""${pl+8+i*130}"" y=""${pt}"" width=""10"" height=""10"" fill=""${s.c}""/><text x=""${pl+22+i*130}"" y=""${pt+9}"">${s.n}</text>`).join('');el.innerHTML=g+'</svg>'}
";

        /// <summary>
        /// Wraps a CaptureJson string in a standalone page. The title is HTML-encoded, and the JSON
        /// goes into a script element of type application/json that the shared script parses. The
        /// remaining script fills every section from D, switching labels and columns on whether
        /// D.mode is Allocations or Baseline. The element ids written here are the ones that script
        /// looks up.
        /// </summary>
        public static string CaptureHtml(string json, string title)
        {
            var h = new StringBuilder(json.Length + 16000);
            h.Append("<!doctype html><html lang=en><head><meta charset=utf-8><meta name=viewport content='width=device-width,initial-scale=1'><title>")
             .Append(System.Net.WebUtility.HtmlEncode(title)).Append("</title><style>").Append(Css).Append("</style></head><body><main>")
             .Append("<h1 id=title></h1><div class=sub id=sub></div><div class=cards id=cards></div>")
             .Append("<h2>Over time</h2><div class=panel><div id=c1></div><div id=c2></div></div>")
             .Append("<h2 id=ownersH>Mods and game systems</h2><div class=tabs id=tabs></div><p class=note id=ownersNote></p><div class=panel id=owners></div>")
             .Append("<h2>Heaviest methods</h2><p><input type=search id=q placeholder='filter by mod or method'></p><div class=panel id=methods style='max-height:520px'></div>")
             .Append("<h2>Slow frames</h2><p class=note id=spikesNote></p><div class=panel id=spikes style='max-height:420px'></div>")
             .Append("<h2>Network messages</h2><p class=note id=netNote></p><div class=panel id=net style='max-height:420px'></div>")
             .Append("<h2>How to read this</h2><div class='panel note' id=notes></div>")
             .Append("<script id=data type=application/json>").Append(json).Append("</script><script>").Append(Js).Append(@"
const U=D.unit, alloc=D.mode==='Allocations', base=D.mode==='Baseline';
$('#title').textContent=`${D.mode} capture ${D.capture}${D.label?' – '+D.label:''}`;
$('#sub').textContent=`${D.started} · ${f(D.measuredSeconds,0)} s measured · ${D.frames} frames counted, ${D.excluded} excluded · ${D.context}`;
const cards=[[f(D.fps,1),'FPS (monitor removed)'],[f(D.fps1low,1),'1% low FPS'],[f(D.p99,1)+' ms','99th pct frame'],[f(D.max,0)+' ms','worst frame']];
if(!base){cards.push([f(D.mods,alloc?1:2)+' '+U,(alloc?'mods alloc / frame':'mods / frame')]);cards.push([f(D.game,alloc?1:2)+' '+U,(alloc?'game alloc / frame':'game systems / frame')])}
cards.push([f(D.gcPerMin,1),'GCs per minute']);cards.push([f(D.monitorMs+D.overheadMs,3)+' ms','monitor cost / frame (removed)']);
for(const k in D.counters)cards.push([D.counters[k],k.replace(/_/g,' ')]);
if(D.logErrors!=null)cards.push([D.logErrors+(D.logWarnings?' <small>+'+D.logWarnings+' warn.</small>':''),'log errors'+(D.logTop?' (most: '+esc(D.logTop)+')':'')]);
$('#cards').innerHTML=cards.map(c=>`<div class=card><b>${c[0]}</b><span>${c[1]}</span></div>`).join('');
chart($('#c1'),[{n:'FPS',c:'var(--good)',get:p=>p[1]},{n:'99th pct ms',c:'var(--bad)',get:p=>p[3]}],{h:200,guides:[{v:60,c:'var(--good)',t:'60'},{v:30,c:'var(--warn)',t:'30'}]});
if(!base)chart($('#c2'),[{n:'mods '+U,c:'var(--accent)',get:p=>p[4]},{n:'game '+U,c:'var(--game)',get:p=>p[5]}],{h:180});
let view='mod';const tabs=[['mod','Mods'],['game','Game systems'],['all','All']];
function drawOwners(){$('#tabs').innerHTML=tabs.map(t=>`<button class=""${t[0]===view?'on':''}"" data-v=""${t[0]}"">${t[1]}</button>`).join('');
$('#tabs').querySelectorAll('button').forEach(b=>b.onclick=()=>{view=b.dataset.v;drawOwners()});
const rows=D.owners.filter(o=>view==='all'||(view==='mod'?o.k!=='game':o.k==='game'));const mx=Math.max(...rows.map(r=>r.avg),1e-9);
table($('#owners'),[{t:'',k:'avg',f:x=>`<span class=bar style=""width:${Math.max(2,x.avg/mx*120)}px""></span>`},{t:'Name',k:'n',l:1},{t:'Kind',k:'k',f:x=>`<span class=tag>${x.k}</span>`},
{t:`Avg ${U}/frame`,k:'avg',f:x=>f(x.avg,alloc?2:3)},...(alloc?[]:[{t:'% frame',k:'pct',f:x=>f(x.pct,1)}]),{t:`Worst frame ${U}`,k:'max',f:x=>f(x.max,2)},
{t:'Calls/frame',k:'calls',f:x=>f(x.calls,0)},{t:'Patches',k:'patches'},{t:'Heaviest method',k:'top',l:1},...(alloc?[{t:'How sure',k:'sure',l:1}]:[])],rows,'avg')}
if(base){$('#ownersH').textContent='No per-mod data in Baseline';$('#ownersNote').textContent='Baseline has no hooks attached on purpose: it is the reference for how fast the game runs with nothing measured. Compare it with Timing captures in compare.html.';}
else{$('#ownersNote').textContent=alloc?'Managed memory each one allocates per frame. Allocation drives garbage collection, the usual cause of periodic stutter. Counter: '+D.allocMethod+'. '+D.garbageNote:'Self time: time inside a mod method or game system, excluding anything it called that is measured separately, and excluding this monitor\'s overhead.';drawOwners()}
const mrows=D.methods;function drawMethods(){const q=$('#q').value.toLowerCase();const r=mrows.filter(m=>!q||(m.o+' '+m.m+' '+m.t).toLowerCase().includes(q));
table($('#methods'),[{t:'Owner',k:'o',l:1},{t:'Hook',k:'h',l:1},{t:'Method',k:'m',l:1},{t:'Attached to',k:'t',l:1},{t:`Avg ${U}/frame`,k:'avg',f:x=>f(x.avg,alloc?2:4)},
{t:'Calls/frame',k:'calls',f:x=>f(x.calls,1)},{t:alloc?'Bytes/call':'µs/call',k:'per',f:x=>f(x.per,alloc?0:2)},{t:alloc?'Max bytes':'Max µs',k:'max',f:x=>f(x.max,0)},...(alloc?[{t:'How sure',k:'sure',l:1}]:[])],r,'avg')}
if(!base){$('#q').oninput=drawMethods;drawMethods()}else $('#q').parentElement.style.display='none';
const sp=D.spikes.map(s=>({t:s[0],ms:s[1],gc:s[2],o1:s[3]?`${s[3]} (${f(s[4],2)})`:'',o2:s[5]?`${s[5]} (${f(s[6],2)})`:'',o3:s[7]?`${s[7]} (${f(s[8],2)})`:'',ctx:s[9],tr:s[10],cause:s[11]||''}));
$('#spikesNote').textContent=`${D.spikeCount} frames over the spike threshold${sp.length<D.spikeCount?' (first '+sp.length+' listed)':''}. GC = a garbage collection finished in that frame, which usually explains the spike by itself.`+(D.causes&&D.causes.length?' Main causes: '+D.causes.map(c=>c[1]+' × '+c[0]).join(', ')+'.':'')+(D.traces?` ${D.traces} flame graphs saved: open them at speedscope.app (drag the file in).`:'');
table($('#spikes'),[{t:'Time s',k:'t',f:x=>f(x.t,1)},{t:'Frame ms',k:'ms',f:x=>f(x.ms,1)},{t:'GC',k:'gc',f:x=>x.gc?'GC':''},{t:'Likely cause',k:'cause',l:1,w:1},{t:'Top owner',k:'o1',l:1},{t:'2nd',k:'o2',l:1},{t:'3rd',k:'o3',l:1},
{t:'Where',k:'ctx',l:1},{t:'Trace',k:'tr',l:1,f:x=>x.tr?`<a href=""${esc(x.tr)}"">flame graph</a>`:''}],sp,'ms');
const nt=(D.network||[]).map(e=>Object.assign({tot:e.s+e.r},e));
$('#netNote').textContent=(base?'Baseline has no hooks, so messages are not counted; only the connection totals are. ':'')+(D.netPeers===0||D.netOutKbs===null?'No connection to other players or a server in this capture (single player): all messages below stay on this computer, but they still cost CPU. ':`Connection: ${f(D.netOutKbs,2)} KB/s out, ${f(D.netInKbs,2)} KB/s in. `)+'Routed = RPCs mods and the game send between players (including to themselves); peer = what actually crosses the connection (ZDOData = world object sync). Owner = the mod whose code handles the message.';
if(nt.length)table($('#net'),[{t:'Kind',k:'k',l:1},{t:'Message',k:'n',l:1},{t:'Owner',k:'o',l:1},{t:'Sent /s',k:'s',f:x=>f(x.s,2)},{t:'Sent KB/s',k:'sb',f:x=>f(x.sb,3)},{t:'Handled /s',k:'r',f:x=>f(x.r,2)},{t:'Received KB/s',k:'rb',f:x=>f(x.rb,3)}],nt,'tot');
else $('#net').innerHTML='<p class=note>No messages counted.</p>';
$('#notes').innerHTML=(D.limiter&&D.limiter!=='uncapped'?`<p><b>Frame limiter: ${esc(D.limiter)}.</b> While the game sits at its cap, frames finish early and wait, so FPS can't show CPU savings. Compare the mods/game ms per frame between runs instead, or set the FPS limit to unlimited and vsync off for testing.</p>`:'')+`<p><b>FPS and frame times exclude this monitor.</b> Its own work (${f(D.monitorMs,3)} ms/frame) and the measured cost of its probes (${f(D.overheadMs,3)} ms/frame, ${f(D.overheadUs,3)} µs per call) are subtracted. Frames where it attached hooks, wrote reports, or was warming up are left out (${D.excluded} frames).</p>
<p><b>Per-owner numbers are self cost</b> with the probe overhead of nested calls removed, so one mod is never charged for another mod's or the monitor's work. Harmony's own call plumbing (a few ns per patched call) counts toward the method that made the call.</p>
${D.probeBytesPerCall>8?`<p><b>Note:</b> on this runtime each probe call allocates about ${f(D.probeBytesPerCall,0)} bytes. That is removed from the numbers above, but it adds garbage-collection work, so take GC rates and GC spikes from a Baseline capture.</p>`:''}
<p>This monitor allocated ${f(D.monitorKbPerMin,1)} KB per minute for its own bookkeeping (overlay, logs).</p>
<p><b>Not measured:</b> transpiler edits (counted, not timed), background threads, coroutines, and GPU cost. Render counters above (draw calls, triangles, GPU time when available) cover the graphics side.</p>
<p>Mods in this run: ${D.plugins.length}. ${esc(D.plugins.join(', '))}</p>`;
</script></main></body></html>");
            return h.ToString();
        }

        /// <summary>
        /// Builds the comparison page from RunJson records joined into one JSON array. The shared
        /// script's first statement is replaced by one that loads RUNS and sets D to an object with
        /// no points; the Replace must match that statement exactly or the swap does not happen. On
        /// load, A defaults to the first Baseline run (or the first run) and B to the last. Owner
        /// rows are matched by name, and only when both runs share a non-Baseline mode.
        /// </summary>
        public static string CompareHtml(IEnumerable<string> runJsonLines)
        {
            var h = new StringBuilder();
            h.Append("<!doctype html><html lang=en><head><meta charset=utf-8><meta name=viewport content='width=device-width,initial-scale=1'><title>Run Comparison</title><style>")
             .Append(Css).Append("</style></head><body><main><h1>Run comparison</h1><div class=sub>Every capture you have recorded. Pick a reference run (A) and a run to compare (B).</div>")
             .Append("<div class=panel id=runs style='max-height:460px'></div><h2 id=cmpH>Comparison</h2><div class=cards id=cmpCards></div>")
             .Append("<h2>Mods added or removed</h2><div class='panel note' id=diff></div><h2>Per mod / game system</h2><p class=note id=ownNote></p><div class=panel id=own></div>")
             .Append("<script id=data type=application/json>[").Append(string.Join(",", runJsonLines)).Append("]</script><script>")
             .Append(Js.Replace("const D=JSON.parse(document.getElementById('data').textContent);", "const RUNS=JSON.parse(document.getElementById('data').textContent);const D={points:[]};")).Append(@"
RUNS.forEach((r,i)=>{r.i=i;r.n=r.plugins.length});let A=RUNS.findIndex(r=>r.mode==='Baseline');if(A<0)A=0;let B=RUNS.length-1;
function draw(){table($('#runs'),[{t:'A',k:'i',f:x=>`<input type=radio name=a ${x.i===A?'checked':''} data-i=${x.i}>`},{t:'B',k:'i',f:x=>`<input type=radio name=b ${x.i===B?'checked':''} data-i=${x.i}>`},
{t:'Started',k:'started',l:1},{t:'Mode',k:'mode',l:1},{t:'Label',k:'label',l:1},{t:'Secs',k:'measuredSeconds',f:x=>f(x.measuredSeconds,0)},{t:'FPS',k:'fps',f:x=>f(x.fps,1)},{t:'1% low',k:'fps1low',f:x=>f(x.fps1low,1)},
{t:'p99 ms',k:'p99',f:x=>f(x.p99,1)},{t:'Mods',k:'mods',f:x=>x.mods==null?'–':f(x.mods,3)+' '+x.unit},{t:'Game',k:'game',f:x=>x.game==null?'–':f(x.game,3)+' '+x.unit},{t:'GC/min',k:'gcPerMin',f:x=>f(x.gcPerMin,1)},
{t:'Errors/min',k:'logErrorsPerMin',f:x=>x.logErrorsPerMin==null?'–':`<span title=""${esc(x.logTop?'most: '+x.logTop:'')}"">${f(x.logErrorsPerMin,1)}</span>`},{t:'Plugins',k:'n',f:x=>x.plugins.length},{t:'Valheim',k:'gameVersion',l:1,f:x=>esc(x.gameVersion||'?')},{t:'Where',k:'context',l:1},{t:'',k:'folder',f:x=>`<a href=""${esc(x.folder)}/report.html"">report</a>`}],RUNS,'started');
document.querySelectorAll('input[name=a]').forEach(e=>e.onchange=()=>{A=+e.dataset.i;draw()});document.querySelectorAll('input[name=b]').forEach(e=>e.onchange=()=>{B=+e.dataset.i;draw()});cmp()}
function d(a,b,dec,higherBetter){if(a==null||b==null||isNaN(a)||isNaN(b))return '–';const x=b-a;const good=higherBetter?x>0:x<0;return `<span class=""${Math.abs(x)<1e-9?'':good?'pos':'neg'}"">${x>0?'+':''}${x.toFixed(dec)}</span>`}
function cmp(){const a=RUNS[A],b=RUNS[B];if(!a||!b)return;$('#cmpH').textContent=`A: ${a.mode} ${a.label||''} (${a.started})  →  B: ${b.mode} ${b.label||''} (${b.started})`;
$('#cmpCards').innerHTML=[['FPS',a.fps,b.fps,1,1],['1% low FPS',a.fps1low,b.fps1low,1,1],['p99 frame ms',a.p99,b.p99,1,0],['GC / min',a.gcPerMin,b.gcPerMin,1,0],['Log errors / min',a.logErrorsPerMin,b.logErrorsPerMin,1,0]]
.map(c=>`<div class=card><b>${f(c[2],c[3])} <small>${d(c[1],c[2],c[3],c[4])}</small></b><span>${c[0]} (A ${f(c[1],c[3])})</span></div>`).join('');
const pa=new Set(a.plugins),pb=new Set(b.plugins);const rem=[...pa].filter(x=>!pb.has(x)),add=[...pb].filter(x=>!pa.has(x));
$('#diff').innerHTML=((a.gameVersion||'?')!==(b.gameVersion||'?')?`<p><b>Different game version:</b> A ${esc(a.gameVersion||'unknown')}, B ${esc(b.gameVersion||'unknown')}. Differences may come from the game update.</p>`:'')+(rem.length?`<p><b>Only in A:</b> ${esc(rem.join(', '))}</p>`:'')+(add.length?`<p><b>Only in B:</b> ${esc(add.join(', '))}</p>`:'')+(!rem.length&&!add.length?'<p>Same mod list in both runs.</p>':'');
if(a.mode!==b.mode||a.mode==='Baseline'){$('#ownNote').textContent='Per-mod comparison needs two runs of the same measuring mode (e.g. Timing vs Timing).';$('#own').innerHTML='';return}
$('#ownNote').textContent=`Avg ${a.unit} per frame. Negative = cheaper in B.`;const m=new Map();a.owners.forEach(o=>m.set(o.n,{n:o.n,k:o.k,a:o.avg,b:null}));b.owners.forEach(o=>{const e=m.get(o.n)||{n:o.n,k:o.k,a:null};e.b=o.avg;m.set(o.n,e)});
const rows=[...m.values()].map(r=>({...r,dl:(r.b??0)-(r.a??0)}));table($('#own'),[{t:'Name',k:'n',l:1},{t:'Kind',k:'k',f:x=>`<span class=tag>${x.k}</span>`},{t:'A',k:'a',f:x=>f(x.a,3)},{t:'B',k:'b',f:x=>f(x.b,3)},
{t:'Change',k:'dl',f:x=>d(x.a??0,x.b??0,3,0)}],rows,'a')}
draw();</script></main></body></html>");
            return h.ToString();
        }

        /// <summary>Cross-run record for one capture.</summary>
        public static string RunJson(Capture c, string sessionName, ModRegistry reg, GameContext ctx, string folderRel)
        {
            // Builds the compact cross-run record the comparison page reads, containing headline
            // numbers, log rate, folder, plugin list and owners. The compare script reads fields
            // such as mode, started, plugins, owners and folder by name, so those keys must stay
            // as they are.
            var sum = Summarize(c.Stats);
            bool baseline = c.Mode == CaptureMode.Baseline;
            var j = new StringBuilder();
            j.Append('{');
            P(j, "started", c.Started.ToString("yyyy-MM-dd HH:mm:ss", Csv.Inv));
            P(j, "session", sessionName);
            P(j, "capture", c.Number);
            P(j, "mode", c.Mode.ToString());
            P(j, "label", c.Label);
            P(j, "unit", c.Stats.Unit);
            P(j, "measuredSeconds", c.MeasuredSeconds);
            P(j, "fps", sum.Fps);
            P(j, "fps1low", sum.Fps1Low);
            P(j, "p99", sum.P99);
            P(j, "gcPerMin", sum.GcPerMin);
            var log = LogWatch.ForCapture(c, reg);
            // This is written as the per-minute error rate the compare page shows, while
            // CaptureJson writes the error and warning counts.
            P(j, "logErrorsPerMin", log.perMinute);
            P(j, "logTop", log.worst);
            P(j, "mods", baseline ? double.NaN : sum.Mods);
            P(j, "game", baseline ? double.NaN : sum.Game);
            P(j, "context", ctx.Short);
            // Backslashes become forward slashes because the compare page builds its report link
            // as this folder followed by "/report.html".
            P(j, "folder", folderRel.Replace('\\', '/'));
            P(j, "gameVersion", RunStamp.GameVersion);
            P(j, "modsFingerprint", RunStamp.ModsFingerprint(reg));
            // The plugin list, sorted by name, is written as a ready-made JSON array plus a comma,
            // so the owners array can follow it.
            j.Append("\"plugins\":[").Append(string.Join(",", reg.Visible.Where(m => m.IsPlugin).OrderBy(m => m.Name).Select(m => Csv.Json(m.Name + " " + m.Version)))).Append(']').Append(',');
            j.Append("\"owners\":[");
            if (!baseline)
            {
                // Keeps only owners with a positive average, at most 150 in OwnerRows order, each
                // reduced to name, kind and average.
                j.Append(string.Join(",", c.OwnerRows().Where(r => r.Avg > 0).Take(150).Select(r => "{\"n\":" + Csv.Json(r.Mod.Name) + ",\"k\":" + Csv.Json(r.Mod.Kind) + ",\"avg\":" + Csv.JNum(r.Avg, "0.####") + "}")));
            }
            j.Append("]}");
            return j.ToString();
        }

        #endregion
    }
}
