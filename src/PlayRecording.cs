/*
 * Records normal play as a repeating cycle of capture blocks and keeps running totals across them.
 * Tick runs every frame and does three jobs: it starts the next block in the cycle, ends the
 * current block after its minutes or when the world is left, and starts a memory census between
 * blocks when one is due. BlockFinished, called with each finished capture, adds that capture's
 * frames, owner costs, places, causes and slowest frames into the shared dictionaries and lists.
 * It also appends a CSV row and rewrites both output files. CensusFinished stores census text, and
 * Summary turns all the totals plus plugin-wide memory, connection, log and spawn data into the
 * readable report.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;

namespace ValPerfMonitor
{
    /// <summary>
    /// "Recording play": captures normal play in a repeating cycle of blocks, with a plain-language
    /// summary (play_summary.txt) and one row per block (play_blocks.csv). It adds up frame time per
    /// place (a base is 50+ building pieces within 50 m), the heaviest mods and game systems, the
    /// worst frames and their likely causes, memory trends and the log errors during the blocks.
    /// </summary>
    internal sealed class PlayRecording
    {
        public readonly DateTime Started = DateTime.Now;
        /// <summary>
        /// Tick walks the cycle round-robin. The constructor only adds modes with more than 0
        /// minutes, and Allocations also needs AllocCounter.Available.
        /// </summary>
        public readonly List<(CaptureMode Mode, float Minutes)> Cycle;
        public readonly string Label;
        public readonly float CensusMinutes;

        /// <summary>
        /// Counts blocks that actually started. Tick raises it only after a capture exists, and
        /// BlockFinished uses it as the block number for rows and worst frames.
        /// </summary>
        public int Blocks;
        /// <summary>
        /// Tick sets this when it starts a census and clears it on the first Tick after
        /// MemoryCensus.Running becomes null.
        /// </summary>
        public bool OwnsCensus;           // the memory census running now isn't the player's own
        /// <summary>
        /// Keeps growing without wrapping; the modulo is applied where it is used.
        /// </summary>
        private int _next;
        private Capture _block;           // the block this recording started
        /// <summary>
        /// In Time.realtimeSinceStartup seconds, the same clock Tick compares against.
        /// </summary>
        private float _blockStart;
        private float _blockMinutes;
        /// <summary>
        /// Realtime second when the next census is due; float.MaxValue means censuses are off.
        /// </summary>
        private float _nextCensus;
        private string _summaryPath;
        private string _blocksPath;

        /// <summary>
        /// Per-mode totals over all blocks. AddOwners divides by the frames, and Summary turns the
        /// seconds into hours for the slow-frame rate.
        /// </summary>
        private readonly Dictionary<CaptureMode, long> _frames = new Dictionary<CaptureMode, long>();
        private readonly Dictionary<CaptureMode, double> _seconds = new Dictionary<CaptureMode, double>();
        /// <summary>
        /// Per mode, owner sums keyed by mod name.
        /// </summary>
        private readonly Dictionary<CaptureMode, Dictionary<string, OwnerSum>> _owners = new Dictionary<CaptureMode, Dictionary<string, OwnerSum>>();
        /// <summary>
        /// Keyed by the Place string and fed only by Timing blocks.
        /// </summary>
        private readonly Dictionary<string, PlaceSum> _places = new Dictionary<string, PlaceSum>();
        private readonly Dictionary<string, int> _causes = new Dictionary<string, int>();
        /// <summary>
        /// Holds the 20 slowest frames across all blocks, sorted slowest first.
        /// </summary>
        private readonly List<(DateTime When, int Block, CaptureMode Mode, SpikeRecord Spike, string Folder)> _worst =
            new List<(DateTime, int, CaptureMode, SpikeRecord, string)>();
        private readonly List<string> _censusLines = new List<string>();
        private int _slowFrames, _errors;
        /// <summary>
        /// Holds every row so far, because the CSV is rewritten whole with its header each time.
        /// </summary>
        private readonly StringBuilder _rows = new StringBuilder();
        private const string BlocksHeader = "block,capture,mode,start,minutes_counted,fps,fps_1pct_low,frame_ms_p99,mods_per_frame,game_per_frame,unit,gc_per_min,slow_frames,log_errors,places,top_mods,folder\n";
        private const int BasePieces = 50;   // building pieces within 50 m that mean "base"

        public PlayRecording(Plugin p)
        {
            Cycle = new List<(CaptureMode, float)>();
            if (p.CfgPlayTiming.Value > 0f) Cycle.Add((CaptureMode.Timing, p.CfgPlayTiming.Value));
            if (p.CfgPlayAlloc.Value > 0f && AllocCounter.Available) Cycle.Add((CaptureMode.Allocations, p.CfgPlayAlloc.Value));
            if (p.CfgPlayTrace.Value > 0f) Cycle.Add((CaptureMode.Trace, p.CfgPlayTrace.Value));
            if (Cycle.Count == 0) Cycle.Add((CaptureMode.Timing, 10f));   // all three set to 0 minutes: one normal block
            CensusMinutes = Mathf.Max(0f, p.CfgPlayCensus.Value);
            // Example: with CensusMinutes 30, the first census is due 1800 s from now, but Tick
            // also waits for at least one block.
            _nextCensus = CensusMinutes > 0f ? Time.realtimeSinceStartup + CensusMinutes * 60f : float.MaxValue;
            // Example: started at 14:05 gives "play 1405".
            Label = "play " + Started.ToString("HHmm", Csv.Inv);
            _summaryPath = Path.Combine(p.SessionFolder, "play_summary.txt");
            _blocksPath = Path.Combine(p.SessionFolder, "play_blocks.csv");
        }

        public string Describe()
        {
            // Example: "Timing 10 min -> Trace 2 min".
            string cycle = string.Join(" -> ", Cycle.Select(c => string.Format("{0} {1:0.#} min", c.Mode, c.Minutes)).ToArray());
            return cycle + (CensusMinutes > 0f ? string.Format(", memory census every {0:0} min", CensusMinutes) : "");
        }

        public string Status(Plugin p)
        {
            Capture c = p.Current;
            // The checks go in this order: census, own block, paused by a test, then waiting.
            if (OwnsCensus) return "Full play recording: memory census between blocks";
            if (c != null && c == _block) return string.Format("Full play recording: {0} block {1} · {2:0}/{3:0.#} min",
                                                               c.Mode, Blocks, (Time.realtimeSinceStartup - _blockStart) / 60f, _blockMinutes);
            if (p.TestRunning != null) return "Full play recording: paused while " + p.TestRunning + " runs";
            return "Full play recording: waiting for the world";
        }

        /// <summary>Called every frame while this recording is active; starts and ends blocks.</summary>
        public void Tick(Plugin p, bool inWorld)
        {
            if (OwnsCensus && MemoryCensus.Running == null) OwnsCensus = false;   // it ended
            if (p.TestRunning != null) return;            // never touch someone else's test

            Capture c = p.Current;
            if (c != null && !c.PlayBlock)
            {
                p.FinishCapture();                        // a capture that isn't a play block got in the way: bank it
                p.GoIdle();
                // Clearing c lets this same Tick go on to start a play block.
                c = null;
            }
            if (c != null)
            {
                // A play block that this recording didn't start is left running.
                if (c != _block) return;                  // not my block
                // Leaving the world ends the block early. Otherwise a 10-minute block ends once
                // 600 real seconds have passed.
                if (!inWorld || Time.realtimeSinceStartup - _blockStart >= _blockMinutes * 60f)
                {
                    p.FinishCapture();
                    p.GoIdle();
                    _block = null;
                }
                return;
            }
            if (!inWorld || !p.WorldReady) return;        // title screen: wait for the world

            float now = Time.realtimeSinceStartup;
            // Censuses run only between blocks and after the first block. The due time moves on
            // even if the start fails, so a failure is retried one interval later rather than
            // every frame.
            if (Blocks > 0 && now >= _nextCensus)
            {
                _nextCensus = now + CensusMinutes * 60f;
                var mc = p.StartMemoryCensus(100);
                if (mc.Error == null) { OwnsCensus = true; return; }   // the next block starts after the census finished
                p.Log.LogInfo("Full play recording: memory census skipped: " + mc.Error);
            }
            (CaptureMode mode, float minutes) = Cycle[_next % Cycle.Count];
            _next++;
            p.StartCapture(mode, Label);
            // No capture started. The cycle position has already advanced, so the next frame tries
            // the following mode.
            if (p.Current == null) return;
            // Marking the capture as a play block stops Tick from banking it as a foreign capture
            // on the next frame.
            p.Current.PlayBlock = true;
            _block = p.Current;
            _blockStart = now;
            _blockMinutes = minutes;
            Blocks++;
        }

        /// <summary>Called when a block has been finished.</summary>
        public void BlockFinished(Capture c, Plugin p)
        {
            // Aggregation below does not check ownership, so any finished capture passed in is
            // counted.
            if (c == _block) _block = null;
            var s = Report.Summarize(c.Stats);
            var mode = c.Mode;
            _frames[mode] = (_frames.TryGetValue(mode, out long f) ? f : 0L) + c.Stats.TotFrames;
            _seconds[mode] = (_seconds.TryGetValue(mode, out double q) ? q : 0d) + c.MeasuredSeconds;
            if (!_owners.TryGetValue(mode, out var sums)) _owners[mode] = sums = new Dictionary<string, OwnerSum>();
            var owners = c.OwnerRows();
            foreach (var o in owners)
            {
                // Owners with no positive cost stay out of the rankings.
                if (o.Total <= 0d) continue;
                // The Game flag comes from the first row seen for that name.
                if (!sums.TryGetValue(o.Mod.Name, out var t)) sums[o.Mod.Name] = t = new OwnerSum { Name = o.Mod.Name, Game = o.Mod.IsGame };
                t.Total += o.Total;
                t.Max = Math.Max(t.Max, o.Max);
            }
            var places = new List<string>();
            foreach (var ip in c.Points)
            {
                string place = Place(ip.Context);
                if (place == null) continue;
                // Every mode lists its places in the row, but only Timing points with frames feed
                // the place sums.
                if (!places.Contains(place)) places.Add(place);
                if (mode != CaptureMode.Timing || ip.Frames == 0) continue;
                if (!_places.TryGetValue(place, out var ps)) _places[place] = ps = new PlaceSum();
                ps.Frames += ip.Frames;
                // The sums are frame-weighted. Example: 600 frames averaging 16.7 ms add 10020 ms
                // to FrameMs and 10.02 s to Seconds.
                ps.FrameMs += ip.FrameAvg * ip.Frames;
                ps.Mods += ip.Mods * ip.Frames;
                ps.Seconds += ip.FrameAvg * ip.Frames / 1000d;
                ps.WorstP99 = Math.Max(ps.WorstP99, (float)ip.P99);
            }
            foreach (var kv in c.Stats.CauseCounts) _causes[kv.Key] = (_causes.TryGetValue(kv.Key, out int n) ? n : 0) + kv.Value;
            _slowFrames += c.Stats.SpikeCount;
            var now = DateTime.Now;
            string folder = Path.GetFileName(c.Folder);
            // Each block adds its 20 slowest frames, then the list is re-sorted and cut back to
            // 20, so it holds the overall worst.
            foreach (var spike in c.AllSpikes.OrderByDescending(x => x.CorrectedMs).Take(20))
                _worst.Add((now.AddSeconds(spike.SessionSeconds - p.SessionSeconds), Blocks, mode, spike, folder));
            _worst.Sort((a, b) => b.Spike.CorrectedMs.CompareTo(a.Spike.CorrectedMs));
            if (_worst.Count > 20) _worst.RemoveRange(20, _worst.Count - 20);
            var logErrors = LogWatch.ForCapture(c, p.Registry);
            _errors += logErrors.errors;

            string unit = c.Stats.Unit;
            // Trace rows leave this column empty. Other modes list up to three non-game owners
            // with Avg above 0, in OwnerRows order.
            string top = mode == CaptureMode.Trace ? "" : string.Join("; ",
                owners.Where(r => !r.Mod.IsGame && r.Avg > 0d).Take(3).Select(r => string.Format("{0} {1:0.000} {2}", r.Mod.Name, r.Avg, unit)).ToArray());
            // The columns follow BlocksHeader, and the text fields are quoted with Csv.Q.
            _rows.Append(Blocks).Append(',').Append(c.Number).Append(',').Append(mode).Append(',').Append(c.Started.ToString("HH:mm:ss", Csv.Inv)).Append(',')
                 .Append(Csv.F(c.MeasuredSeconds / 60d, "0.0")).Append(',')
                 .Append(Csv.F(s.Fps, "0.0")).Append(',').Append(Csv.F(s.Fps1Low, "0.0")).Append(',').Append(Csv.F(s.P99, "0.0")).Append(',')
                 .Append(Csv.F(s.Mods, "0.000")).Append(',').Append(Csv.F(s.Game, "0.000")).Append(',').Append(unit).Append(',')
                 .Append(Csv.F(s.GcPerMin, "0.0")).Append(',').Append(c.Stats.SpikeCount).Append(',').Append(logErrors.errors).Append(',')
                 .Append(Csv.Q(string.Join("; ", places.ToArray()))).Append(',').Append(Csv.Q(top)).Append(',').Append(Csv.Q(folder)).Append('\n');
            // Both files are rewritten after every block, so they stay current if play stops
            // abruptly.
            Write(p);
        }

        public void CensusFinished(MemoryCensus mc)
        {
            _censusLines.Add(string.Format("  {0:HH:mm} ({1}):", mc.FinishedAt, Path.GetFileName(mc.File)));
            foreach (string line in mc.Plain()) _censusLines.Add("    " + line);
        }

        /// <summary>
        /// Takes the text before the first comma as the place name. It adds " (at a base)" when the
        /// context reports 50 or more pieces. Example: "Meadows, 72 pieces within 50 m" gives
        /// "Meadows (at a base)". A context that is empty, has no comma or starts with one gives
        /// null.
        /// </summary>
        private static string Place(string context)
        {
            if (string.IsNullOrEmpty(context)) return null;
            int comma = context.IndexOf(',');
            if (comma <= 0) return null;
            string name = context.Substring(0, comma);
            var m = Pieces.Match(context);
            if (m.Success && int.TryParse(m.Groups[1].Value, out int n) && n >= BasePieces) return name + " (at a base)";
            return name;
        }

        public void Write(Plugin p)
        {
            // Replaces each file's whole contents with the current state.
            p.Writer.Write(_blocksPath, BlocksHeader + _rows.ToString());
            p.Writer.Write(_summaryPath, string.Join("\n", Summary(p).ToArray()) + "\n");
        }

        public List<string> Summary(Plugin p)
        {
            var l = new List<string>();
            // Wall-clock time since the start, including census and paused time, unlike the
            // counted seconds.
            double minutes = (DateTime.Now - Started).TotalMinutes;
            string counted = string.Join(", ", _seconds.Select(kv => string.Format("{0} {1:0} min", kv.Key, kv.Value / 60d)).ToArray());
            l.Add(string.Format("Full play recording, started {0:yyyy-MM-dd HH:mm}, {1} so far, {2} blocks{3}.", Started, Minutes(minutes), Blocks, counted.Length > 0 ? " (" + counted + " counted)" : ""));
            l.Add("Cycle: " + Describe() + ".");
            l.Add("Recorded during normal play, so the numbers follow what you were doing. Good for finding what goes wrong; prove a fix with an A/B test.");
            l.Add("");

            if (_places.Count > 0)
            {
                l.Add("Frame rate by place (Timing blocks; a base = 50+ building pieces within 50 m):");
                // Places are sorted by frame seconds. FPS is 1000 divided by the weighted average,
                // so 16.7 ms gives about 60 FPS.
                foreach (var kv in _places.OrderByDescending(kv => kv.Value.Seconds))
                {
                    var ps = kv.Value;
                    double ms = ps.FrameMs / ps.Frames;
                    l.Add(string.Format("  {0,-28} {1,8}  {2,5:0} FPS, mods {3:0.00} ms per frame, worst 10 s stretch: 1 frame in 100 over {4:0} ms", kv.Key, Minutes(ps.Seconds / 60d), 1000d / ms, ps.Mods / ps.Frames, ps.WorstP99));
                }
                l.Add("");
            }
            AddOwners(l, CaptureMode.Timing, false, "Heaviest mods (CPU ms per frame, Timing blocks; worst single frame in brackets):", "ms");
            AddOwners(l, CaptureMode.Timing, true, "Heaviest game systems (same):", "ms");
            AddOwners(l, CaptureMode.Allocations, false, "Most garbage per frame (KB, Allocations blocks; garbage leads to collection stutters):", "KB");

            // The one-minute floor avoids dividing by zero. Example: 30 counted minutes is 0.5 h,
            // so 12 slow frames read as 24 per hour.
            double hours = Math.Max(1d / 60d, _seconds.Values.Sum() / 3600d);
            l.Add(string.Format("Slow frames (over {0:0} ms): {1} in all, {2:0} per hour of play", p.CfgFrameSpikeMs.Value, _slowFrames, _slowFrames / hours)
                + (_causes.Count > 0 ? ". Likely causes: " + string.Join(", ", _causes.OrderByDescending(k => k.Value).Take(8).Select(k => string.Format("{0} {1}", k.Value, k.Key)).ToArray()) + "." : "."));
            if (_worst.Count > 0)
            {
                l.Add("  Worst frames (time, block, how long, likely cause, busiest owner, where; flame graph if a Trace block caught it):");
                // Only 12 of the up to 20 kept frames are shown.
                foreach (var w in _worst.Take(12))
                {
                    var s = w.Spike;
                    string detail = string.IsNullOrEmpty(s.Owner1) ? "" : string.Format(", {0} {1:0.0}", s.Owner1, s.Value1);
                    l.Add(string.Format("  {0:HH:mm:ss}  block {1} {2,-11} {3,6:0} ms  {4}{5}; {6}", w.When, w.Block, w.Mode, s.CorrectedMs, s.Cause, detail, s.Context)
                          + (string.IsNullOrEmpty(s.TraceFile) ? "" : "  [" + w.Folder + "/" + s.TraceFile + "]"));
                }
            }
            l.Add("");

            var mem = p.Memory;
            if (mem != null && mem.TrendWindow(out var early, out var late))
            {
                l.Add(string.Format("Memory from {0} to {1} into the session: managed heap {2:0} -> {3:0} MB, ", Minutes(early.SessionSeconds / 60d), Minutes(late.SessionSeconds / 60d), early.HeapMb, late.HeapMb)
                      + string.Format("total in use {0:0} -> {1:0} MB, game objects {2:N0} -> {3:N0}, ", early.TotalUsedMb, late.TotalUsedMb, early.GameObjects, late.GameObjects)
                      + string.Format("materials {0:N0} -> {1:N0} (memory.csv).", early.Materials, late.Materials));
                // The mods with growing object counts are taken from the same memory monitor as
                // the trend line above.
                var growing = mem.GrowingMods(5);
                if (growing.Count > 0)
                    l.Add("  Mods whose live objects grew most: " + string.Join(", ", growing.Select(g => string.Format("{0} {1:N0} -> {2:N0}", g.Item1, g.Item2, g.Item3)).ToArray()) + ".");
            }
            if (_censusLines.Count > 0)
            {
                l.Add("Memory censuses (what keeps memory, and what grew since the one before):");
                l.AddRange(_censusLines);
            }
            l.Add("");

            // The connection section appears only while a link is connected.
            if (p.Link != null && p.Link.Connected)
            {
                l.AddRange(p.Link.Summary(p.Link.MinutesConnected));
                l.Add("  Every second of the visit: connection.csv; hitches: server_hitches.csv.");
                l.Add("");
            }
            var lw = LogWatch.Instance;
            l.Add(string.Format("Log: {0} errors during the blocks{1} (log_errors.csv names the mods).",
                                _errors, lw != null ? string.Format("; {0} errors and {1} warnings this session", lw.Errors, lw.Warnings) : ""));
            // Shows up to five object kinds, keeping only those whose worst spawn took at least 10
            // ms.
            var kinds = ObjectLoads.Top(5, true).Where(r => r.MaxMs >= 10).ToList();
            if (kinds.Count > 0)
                l.Add("Slowest objects to spawn: " + string.Join(", ", kinds.Select(r => string.Format("{0} {1:0} ms (avg {2:0.0} ms x{3})", r.Prefab, r.MaxMs, r.AvgMs, r.Count)).ToArray()) + " (slow_objects.csv).");
            l.Add("");
            l.Add("Files in this folder: play_blocks.csv (one row per block); each block's own folder has report.html, frames.csv (every 10 s), timeline.csv (per mod every 10 s), spikes.csv and network.csv.");
            return l;
        }

        private void AddOwners(List<string> l, CaptureMode mode, bool game, string title, string unit)
        {
            // Writes nothing when the mode has no owner data or no frames, which also guards the
            // division below.
            if (!_owners.TryGetValue(mode, out var sums) || !_frames.TryGetValue(mode, out long frames) || frames == 0) return;
            // Lists up to six game systems or twelve mods. Each value is the per-frame average
            // over all blocks of that mode; example: 120 ms over 6000 frames gives 0.020.
            var rows = sums.Values.Where(o => o.Game == game).OrderByDescending(o => o.Total).Take(game ? 6 : 12).ToList();
            if (rows.Count == 0) return;
            l.Add(title);
            foreach (var o in rows)
                l.Add(string.Format("  {0,8:0.000} {1}  {2} ({3:0.0})", o.Total / frames, unit, o.Name, o.Max));
            l.Add("");
        }

        /// <summary>
        /// Example: 135 gives "2 h 15 min", and 42.4 gives "42 min".
        /// </summary>
        private static string Minutes(double minutes) => minutes >= 60d ? string.Format("{0} h {1:00} min", (int)(minutes / 60d), (int)(minutes % 60d)) : string.Format("{0:0} min", minutes);

        /// <summary>
        /// Group 1 captures the piece count that Place compares with BasePieces.
        /// </summary>
        private static readonly Regex Pieces = new Regex(@"(\d+) pieces within 50 m", RegexOptions.Compiled);

        /// <summary>
        /// Total is summed over blocks, while Max keeps the largest single-frame value seen.
        /// </summary>
        private sealed class OwnerSum { public string Name; public bool Game; public double Total, Max; }
        /// <summary>
        /// Frames, FrameMs and Mods are frame-weighted sums divided back out in Summary, and
        /// Seconds is total frame time.
        /// </summary>
        private sealed class PlaceSum { public double Frames, FrameMs, Mods, Seconds; public float WorstP99; }
    }
}
