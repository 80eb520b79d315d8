/*
 * Samples a fixed set of Unity profiler counters and the latest frame timing on each Sample call.
 * Every reading goes into two running sums: an interval sum, cleared by ResetInterval, and a
 * total, cleared by ResetAll. Avg and Timing turn those sums into averages formatted with the
 * invariant culture, and return an empty string when nothing usable was read. Last reads one
 * counter's current value. Recorders are started in the constructor and released by Dispose.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Logging;
using Unity.Profiling;
using UnityEngine;

namespace ValPerfMonitor
{
    /// <summary>
    /// Unity's own renderer counters, sampled by ProfilerRecorder. Only the low overhead ones:
    /// no profiler capture, no GC allocation per read, just cheap global counters that Unity
    /// updates each frame. A recorder that was not captured reads as invalid and is skipped.
    /// </summary>
    internal sealed class UnityCounters : IDisposable
    {
        /// <summary>
        /// One recorder with its output column name and the factor applied to each raw reading; the
        /// interval and total sums receive the same scaled value.
        /// </summary>
        internal sealed class Counter
        {
            public string Column;
            public ProfilerRecorder Recorder;
            public double Scale;
            public double IvSum;
            public long IvSamples;
            public double TotSum;
            public long TotSamples;
            public bool Seen;   // ever read a non-zero value
        }

        public readonly List<Counter> Counters = new List<Counter>();

        // Frame timing (CPU/GPU ms); readings of zero are skipped.
        private readonly FrameTiming[] _timings = new FrameTiming[1];
        /// <summary>
        /// Cleared for good the first time a frame timing call throws, so every later Sample skips
        /// frame timing.
        /// </summary>
        private bool _frameTimingOk = true;
        public bool FrameTimingSeen;
        public double IvCpuMain, IvCpuRender, IvGpu, IvPresentWait;
        public long IvTimingSamples;
        public double TotCpuMain, TotCpuRender, TotGpu, TotPresentWait;
        public long TotTimingSamples;

        public UnityCounters(ManualLogSource log)
        {
            // Each counter is added even when its recorder fails to start, so Counters always
            // holds these eleven entries in this order; the log line reports how many of them are
            // valid.
            Add("draw_calls", ProfilerCategory.Render, "Draw Calls Count", 1);
            Add("batches", ProfilerCategory.Render, "Batches Count", 1);
            Add("setpass_calls", ProfilerCategory.Render, "SetPass Calls Count", 1);
            // A scale of 1e-3 reports thousands: 2,500,000 triangles averages as 2500.
            Add("triangles_k", ProfilerCategory.Render, "Triangles Count", 1e-3);
            Add("vertices_k", ProfilerCategory.Render, "Vertices Count", 1e-3);
            Add("shadow_casters", ProfilerCategory.Render, "Shadow Casters Count", 1);
            // Bytes to megabytes: 268,435,456 bytes times 1/1048576 gives 256.
            Add("gc_used_mb", ProfilerCategory.Memory, "GC Used Memory", 1.0 / (1024 * 1024));
            Add("gc_reserved_mb", ProfilerCategory.Memory, "GC Reserved Memory", 1.0 / (1024 * 1024));
            Add("total_used_mb", ProfilerCategory.Memory, "Total Used Memory", 1.0 / (1024 * 1024));
            Add("gfx_used_mb", ProfilerCategory.Memory, "Gfx Used Memory", 1.0 / (1024 * 1024));
            Add("gc_alloc_kb_per_frame", ProfilerCategory.Memory, "GC Allocated In Frame", 1.0 / 1024);
            var n = Counters.FindAll(c => c.Recorder.Valid).Count;
            log.LogInfo("Unity counters available: " + n + "/" + Counters.Count);
        }

        private void Add(string column, ProfilerCategory category, string stat, double scale)
        {
            var c = new Counter { Column = column, Scale = scale };
            // Capacity 1 keeps only the latest sample. If StartNew throws, Recorder is left at its
            // default value.
            try { c.Recorder = ProfilerRecorder.StartNew(category, stat, 1, ProfilerRecorderOptions.Default); }
            catch { }
            Counters.Add(c);
        }

        public void Sample()
        {
            foreach (var c in Counters)
            {
                if (!c.Recorder.Valid) continue;
                long v;
                try { v = c.Recorder.LastValue; }
                catch { continue; }
                // Zero readings still count as samples in the average; Seen only lets Avg tell a
                // counter that never read non-zero from one that did.
                if (v != 0) c.Seen = true;
                var val = v * c.Scale;
                c.IvSum += val; c.IvSamples++;
                c.TotSum += val; c.TotSamples++;
            }
            if (!_frameTimingOk) return;
            // If any call in this block throws, frame timing is switched off for the rest of the
            // session instead of being retried every frame.
            try
            {
                FrameTimingManager.CaptureFrameTimings();
                var n = FrameTimingManager.GetLatestTimings(1, _timings);
                if (n == 0) return;
                var t = _timings[0];
                // A frame whose CPU and GPU times are both zero or below is dropped, so it neither
                // pulls the averages down nor sets FrameTimingSeen.
                if (t.cpuFrameTime <= 0 && t.gpuFrameTime <= 0) return;
                FrameTimingSeen = true;
                IvCpuMain += t.cpuMainThreadFrameTime;
                IvCpuRender += t.cpuRenderThreadFrameTime;
                IvGpu += t.gpuFrameTime;
                IvPresentWait += t.cpuMainThreadPresentWaitTime;
                IvTimingSamples++;
                TotCpuMain += t.cpuMainThreadFrameTime;
                TotCpuRender += t.cpuRenderThreadFrameTime;
                TotGpu += t.gpuFrameTime;
                TotPresentWait += t.cpuMainThreadPresentWaitTime;
                TotTimingSamples++;
            }
            catch { _frameTimingOk = false; }
        }

        public void ResetInterval()
        {
            // Seen and FrameTimingSeen are not reset here, so a counter seen once stays
            // reportable.
            foreach (var c in Counters) { c.IvSum = 0; c.IvSamples = 0; }
            IvCpuMain = IvCpuRender = IvGpu = IvPresentWait = 0;
            IvTimingSamples = 0;
        }

        public void ResetAll()
        {
            // Clears the interval sums first, then the totals; the Seen flags still persist.
            ResetInterval();
            foreach (var c in Counters) { c.TotSum = 0; c.TotSamples = 0; }
            TotCpuMain = TotCpuRender = TotGpu = TotPresentWait = 0;
            TotTimingSamples = 0;
        }

        /// <summary>
        /// Last sampled value of one recorder, scaled the same way as the averages; NaN if not
        /// available.
        /// </summary>
        public double Last(string column)
        {
            // An unknown column name gives NaN, the same as an invalid recorder.
            var c = Counters.Find(x => x.Column == column);
            if (c == null || !c.Recorder.Valid) return double.NaN;
            try { return c.Recorder.LastValue * c.Scale; }
            catch { return double.NaN; }
        }

        public static string Avg(Counter c, bool interval)
        {
            var n = interval ? c.IvSamples : c.TotSamples;
            // Example: IvSum 3000 over 4 samples gives "750"; "0.##" drops trailing zeros, so 12.5
            // prints as "12.5".
            if (!c.Recorder.Valid || !c.Seen || n == 0) return "";
            var sum = interval ? c.IvSum : c.TotSum;
            return (sum / n).ToString("0.##", CultureInfo.InvariantCulture);
        }

        /// <summary>which: 0 cpu_main_ms, 1 cpu_render_ms, 2 gpu_ms, 3 present_wait_ms.</summary>
        public string Timing(bool interval, int which)
        {
            var n = interval ? IvTimingSamples : TotTimingSamples;
            if (!FrameTimingSeen || n == 0) return "";
            double v;
            switch (which)
            {
                case 0: v = interval ? IvCpuMain : TotCpuMain; break;
                case 1: v = interval ? IvCpuRender : TotCpuRender; break;
                case 2: v = interval ? IvGpu : TotGpu; break;
                // Any value other than 0, 1 or 2 selects present wait.
                default: v = interval ? IvPresentWait : TotPresentWait; break;
            }
            // The sums are in milliseconds: 50 over 3 samples gives "16.67".
            return (v / n).ToString("0.00", CultureInfo.InvariantCulture);
        }

        public void Dispose()
        {
            // Each recorder is disposed in its own try, so one failure does not stop the rest from
            // being released.
            foreach (var c in Counters)
                try { c.Recorder.Dispose(); }
                catch { }
        }
    }
}
