/*
 * Turns per-frame samples into rolling, per-interval and whole-run figures for the frame and each
 * registered entry. EndFrame runs once per frame: it takes the monitor's own cost out of the frame
 * time, writes each entry's value and call count into the rings at RingPos, adds to interval and
 * run sums, and for frames over the spike limit builds a SpikeRecord with a cause text and the
 * three largest entries. RefreshWindow averages the filled part of the rings, ResetInterval clears
 * the interval fields after a row, and Percentile and WorstAverage summarize the saved frame-time
 * lists. The per-entry loops in EndFrame and RefreshWindow start at entry 1.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;

/* Aggregates per-entry samples: per-frame ring arrays plus an interval accumulator and run totals. */
namespace ValPerfMonitor
{
    internal sealed class Stats
    {
        private readonly ModRegistry _registry;
        public readonly CaptureMode Mode;
        public readonly string Unit;
        private readonly double _valuePerRaw;       // converts summed raw monitor ticks → Unit
        /// <summary>
        /// Cost of one timed call in ms, zero in Baseline; times the frame's call count it
        /// estimates what the probes added.
        /// </summary>
        private readonly double _callOverheadMs;

        // Raw per-frame arrays are handed out by reference; their length is never changed.
        public readonly int RingSize;
        /// <summary>
        /// Next ring slot to write; RingFilled counts slots written so far, up to RingSize.
        /// </summary>
        public int RingPos;
        public int RingFilled;
        public readonly float[] FrameRing;
        public readonly float[] ModsRing;
        public readonly float[] GameRing;

        // Whole-window aggregates
        public float WindowFrameAvg;
        public float WindowFrameMax;
        public float WindowModsAvg;
        public float WindowGameAvg;
        public float WindowCallsPerFrame;

        // Current reporting interval (reset after each row)
        public int IvFrames;
        public int IvExcluded;
        public int IvGcFrames;
        public double IvRawSum;
        public double IvCorrSum;
        public double IvMonitorSum;
        public double IvOverheadSum;
        public double IvModsSum;
        public double IvGameSum;
        public long IvCalls;
        /// <summary>
        /// Corrected frame times of the current interval, cleared by ResetInterval.
        /// </summary>
        public readonly List<float> IvFrameTimes = new List<float>();

        // Run totals
        public long TotFrames;
        public long TotExcluded;
        public long TotGcFrames;
        public double TotRawSum;
        public double TotCorrSum;
        public double TotMonitorSum;
        public double TotOverheadSum;
        public double TotModsSum;
        public double TotGameSum;
        public long TotCalls;
        public readonly List<float> FrameTimes = new List<float>();     // every counted frame, for end-of-run percentiles
        public int SpikeCount;

        // Spike records waiting to be written.
        public readonly List<SpikeRecord> PendingSpikes = new List<SpikeRecord>();
        /// <summary>
        /// Spike count per main factor, the first factor Cause returns.
        /// </summary>
        public readonly Dictionary<string, int> CauseCounts = new Dictionary<string, int>();

        public Stats(ModRegistry registry, CaptureMode mode, int ringSize, double callOverheadTicks)
        {
            _registry = registry;
            Mode = mode;
            RingSize = ringSize;
            FrameRing = new float[ringSize];
            ModsRing = new float[ringSize];
            GameRing = new float[ringSize];
            bool alloc = mode == CaptureMode.Allocations;
            Unit = alloc ? "KB" : "ms";
            // Allocations: raw units divided by 1024 give KB. Otherwise raw is Stopwatch ticks,
            // e.g. at a Frequency of 10,000,000 one tick is 0.0001 ms.
            _valuePerRaw = alloc ? 1 / 1024.0 : 1000.0 / Stopwatch.Frequency;
            _callOverheadMs = mode == CaptureMode.Baseline ? 0 : callOverheadTicks * 1000.0 / Stopwatch.Frequency;
            // Creating Stats resets every entry's values and Probe's sources, so each instance
            // starts a fresh run.
            foreach (ModEntry m in registry.Mods) m.ResetValues();
            Probe.ResetSources();
        }

        public double ValuePerRaw => _valuePerRaw;

        // When the allocation counter is approximate, GC frames are dropped instead of attributing
        // the allocation count to whatever entry happened to be counting.
        public bool DropsGcFrames => Mode == CaptureMode.Allocations && !AllocCounter.Exact;

        /// <summary>Returns the spike record for this frame, or null when the frame is not counted
        /// or is under the spike limit.</summary>
        public SpikeRecord? EndFrame(in FrameSample f, float spikeMs, float ownerSpikeValue)
        {
            // Uncounted frames only raise the excluded counters; rings and sums are left as they
            // are.
            if (!f.Counted) { IvExcluded++; TotExcluded++; return null; }
            List<ModEntry> mods = _registry.Mods;
            long[] raw = Probe.ModFrame;
            // With an approximate allocation counter, a GC frame gives every entry zero value and
            // zero calls, but the frame itself is still counted.
            bool gcExcluded = DropsGcFrames && f.Gc;

            // Frame-correction: back out exactly what the sampling itself cost here.
            int[] calls = Probe.ModFrameCalls;
            long frameCalls = 0;
            for (int i = 1; i < mods.Count; i++) frameCalls += calls[i];
            float monitorOverhead = (float)(frameCalls * _callOverheadMs);
            // Example: raw 20 ms, monitor 1.5 ms and 5000 calls at 0.0002 ms (1 ms) give 17.5 ms;
            // the 0.01 ms floor keeps the result above zero.
            float corrected = Math.Max(0.01f, f.RawMs - f.MonitorMs - monitorOverhead);

            float modsValue = 0, gameValue = 0;
            int ringIndex = RingPos;
            // Top three entries by value, kept in the same pass as the sums.
            string topName = null, secondName = null, thirdName = null;
            float topValue = 0f, secondValue = 0f, thirdValue = 0f;

            for (int i = 1; i < mods.Count; i++)
            {
                ModEntry m = mods[i];
                int c = gcExcluded ? 0 : calls[i];
                // A value counts only when the entry was called this frame; negative values are
                // clamped to zero.
                float v = c == 0 ? 0f : (float)(raw[i] * _valuePerRaw);
                if (v < 0f) v = 0f;
                // Every entry's slot is overwritten each frame, called or not, so no stale value
                // survives a lap of the ring.
                m.Ring[ringIndex] = v;
                m.CallRing[ringIndex] = c;
                if (c != 0)
                {
                    if (m.IsGame) gameValue += v; else modsValue += v;
                    m.IvSum += v; m.IvCalls += c;
                    if (v > m.IvMax) m.IvMax = v;
                    // ownerSpikeValue is the per-entry threshold for counting a spike frame.
                    if (v >= ownerSpikeValue) m.IvSpikeFrames++;
                    m.TotSum += v; m.TotCalls += c;
                    if (v > m.TotMax) m.TotMax = v;
                    // Example: values 3, 5, 4 in that order end as top 5, second 4, third 3; a
                    // value equal to one already ranked does not displace it.
                    if (v > topValue)
                    {
                        thirdName = secondName; thirdValue = secondValue;
                        secondName = topName; secondValue = topValue;
                        topName = m.Name; topValue = v;
                    }
                    else if (v > secondValue)
                    {
                        thirdName = secondName; thirdValue = secondValue;
                        secondName = m.Name; secondValue = v;
                    }
                    else if (v > thirdValue) { thirdName = m.Name; thirdValue = v; }
                }
            }

            FrameRing[ringIndex] = corrected;
            ModsRing[ringIndex] = modsValue;
            GameRing[ringIndex] = gameValue;
            RingPos = (ringIndex + 1) % RingSize;
            if (RingFilled < RingSize) RingFilled++;

            IvFrames++; IvRawSum += f.RawMs; IvCorrSum += corrected; IvMonitorSum += f.MonitorMs; IvOverheadSum += monitorOverhead;
            IvModsSum += modsValue; IvGameSum += gameValue; IvCalls += frameCalls; IvFrameTimes.Add(corrected);
            TotFrames++; TotRawSum += f.RawMs; TotCorrSum += corrected; TotMonitorSum += f.MonitorMs; TotOverheadSum += monitorOverhead;
            TotModsSum += modsValue; TotGameSum += gameValue; TotCalls += frameCalls; FrameTimes.Add(corrected);
            if (f.Gc) { IvGcFrames++; TotGcFrames++; }

            // The spike test uses the corrected time; only spikes are counted by cause and queued
            // in PendingSpikes.
            if (corrected < spikeMs) return null;
            SpikeCount++;

            string cause = Cause(in f, corrected, modsValue + gameValue, topName, topValue, out string causeKey);
            CauseCounts.TryGetValue(causeKey, out int seen);
            CauseCounts[causeKey] = seen + 1;

            var record = new SpikeRecord
            {
                SessionSeconds = f.SessionSeconds,
                RawMs = f.RawMs, CorrectedMs = corrected, ModsValue = modsValue, GameValue = gameValue,
                Gc = f.Gc, Context = f.Context, Cause = cause,
                Owner1 = topName ?? "", Owner2 = secondName ?? "", Owner3 = thirdName ?? "",
                Value1 = topValue, Value2 = secondValue, Value3 = thirdValue,
            };
            PendingSpikes.Add(record);
            return record;
        }

        /// <summary>
        /// Returns the reasons joined by ' + ' and, through main, the first factor found. The order
        /// of the checks sets its precedence: GC, save, teleport, asset clean-up, a recent event,
        /// object churn, then a dominant measured entry.
        /// </summary>
        private string Cause(in FrameSample f, float frameMs, float measured, string top, float topValue, out string main)
        {
            var reasons = new List<string>(3);
            var factors = new List<string>(3);
            if (f.Gc) { reasons.Add("garbage collection"); factors.Add("garbage collection"); }
            if (f.Saving) { reasons.Add("world save"); factors.Add("world save"); }
            if (f.Teleporting) { reasons.Add("teleport (new area loading)"); factors.Add("teleport"); }
            bool cleanup = AssetCleanup.Label(Time.frameCount) == "yes";
            if (cleanup) { reasons.Add("the game's asset clean-up (Resources.UnloadUnusedAssets)"); factors.Add("asset clean-up"); }
            string recent = Events.Recent(Time.realtimeSinceStartup, 3f, out string recentLabel);
            // A recent event is left out when labelled teleport, or labelled asset cleanup while
            // the clean-up is already named.
            if (recent != null && recentLabel != "teleport" && (!cleanup || recentLabel != "asset cleanup"))
            {
                reasons.Add(recent);
                factors.Add(recentLabel == "bridge" ? "after a ValAgentBridge command" : "after " + recentLabel);
            }
            if (f.ObjectsChanged >= 10)
            {
                reasons.Add(string.Format("objects loaded/unloaded ({0})", f.ObjectsChanged));
                factors.Add("objects loading/unloading");
            }

            bool measuring = Mode == CaptureMode.Timing || Mode == CaptureMode.Trace;
            // In Timing and Trace an entry is named when it alone took at least 40% of the frame,
            // e.g. 8 ms of a 20 ms frame. Otherwise, with no other reason and measured code under
            // 30% (under 6 ms there), the engine is named.
            if (measuring && top != null && topValue >= 0.4f * frameMs) { reasons.Add(string.Format("{0} ({1:0.0} ms)", top, topValue)); factors.Add(top); }
            else if (measuring && reasons.Count == 0 && measured < 0.3f * frameMs)
            {
                reasons.Add("engine / rendering (outside any measured code)"); factors.Add("engine / rendering");
            }
            // Fallback so factors always has a first entry for main.
            if (reasons.Count == 0)
            {
                string unmeasured = measuring
                    ? "spread over many mods and systems"
                    : Mode == CaptureMode.Baseline ? "not identified (Baseline has no per-mod data)" : "not identified (see Timing)";
                reasons.Add(unmeasured);
                factors.Add(measuring ? "spread out" : "not identified");
            }
            main = factors[0];
            return string.Join(" + ", reasons.ToArray());
        }

        public void RefreshWindow()
        {
            // Averages over the first RingFilled slots; as long as RingPos started at 0, these are
            // exactly the slots written. Empty rings leave the window values unchanged.
            int n = RingFilled;
            if (n == 0) return;
            double frameSum = 0, modsSum = 0, gameSum = 0;
            float frameMax = 0;
            for (int i = 0; i < n; i++) { frameSum += FrameRing[i]; modsSum += ModsRing[i]; gameSum += GameRing[i]; if (FrameRing[i] > frameMax) frameMax = FrameRing[i]; }
            WindowFrameAvg = (float)(frameSum / n);
            WindowFrameMax = frameMax;
            WindowModsAvg = (float)(modsSum / n);
            WindowGameAvg = (float)(gameSum / n);
            long calls = 0;
            List<ModEntry> mods = _registry.Mods;
            for (int i = 1; i < mods.Count; i++)
            {
                ModEntry m = mods[i];
                double sum = 0; float max = 0; long c = 0;
                for (int k = 0; k < n; k++) { float v = m.Ring[k]; sum += v; if (v > max) max = v; c += m.CallRing[k]; }
                m.WindowAvg = (float)(sum / n);
                m.WindowMax = max;
                m.WindowCalls = c;
                m.WindowCallsPerFrame = (float)c / n;
                calls += c;
            }
            WindowCallsPerFrame = (float)calls / n;
        }

        public void ResetInterval()
        {
            IvFrames = 0; IvExcluded = 0; IvGcFrames = 0;
            IvRawSum = IvCorrSum = IvMonitorSum = IvOverheadSum = IvModsSum = IvGameSum = 0; IvCalls = 0;
            IvFrameTimes.Clear();
            List<ModEntry> mods = _registry.Mods;
            // This loop starts at entry 0, so every entry's interval fields are cleared.
            for (int i = 0; i < mods.Count; i++)
            { ModEntry m = mods[i]; m.IvSum = 0; m.IvMax = 0; m.IvCalls = 0; m.IvSpikeFrames = 0; }
        }

        // Nearest-rank percentile on a sorted copy: p95 / p99 describe actual measured frames.
        public static float Percentile(List<float> values, double pct)
        {
            if (values.Count == 0) return float.NaN;
            float[] a = values.ToArray();
            Array.Sort(a);
            // Example: 10 values at pct 50 give rank ceil(5) - 1 = 4, the fifth smallest; the
            // clamp keeps pct 0 or above 100 inside the array. An empty list gives NaN.
            int rank = (int)Math.Ceiling(pct / 100.0 * a.Length) - 1;
            return a[Math.Max(0, Math.Min(a.Length - 1, rank))];
        }

        public static float WorstAverage(List<float> values, double pct)
        {
            if (values.Count == 0) return float.NaN;
            float[] a = values.ToArray();
            Array.Sort(a);
            // Mean of the largest pct percent, at least one value: 250 values at pct 1 give 2.5,
            // which Math.Round takes to 2 (to even), so the two largest are averaged. An empty
            // list gives NaN.
            int count = Math.Max(1, (int)Math.Round(a.Length * pct / 100.0));
            double sum = 0;
            for (int i = a.Length - count; i < a.Length; i++) sum += a[i];
            return (float)(sum / count);
        }
    }
}
