/*
 * Chooses how allocated bytes are read and publishes the choice through Probe.ReadAllocated. Init
 * tries three sources in order: the per-thread GC counter found by reflection, Unity's per-frame
 * allocation recorder, and finally the total managed heap size. It installs the first one that
 * Verify accepts by calling Use. Exact is true for the first two; if none passes, Available stays
 * false and Method keeps "unavailable".
 */
using BepInEx.Logging;
using System;
using System.Reflection;
using Unity.Profiling;

namespace ValPerfMonitor
{
    /// <summary>
    /// Picks the most exact allocation counter this runtime offers and checks that
    /// it really counts before it is used.
    /// </summary>
    internal static class AllocCounter
    {
        static ProfilerRecorder _recorder;
        /// <summary>
        /// Holds the test arrays from Verify, so they are still referenced after the counter is
        /// read.
        /// </summary>
        static object _sink;

        public static bool Exact { get; private set; }
        public static bool Available { get; private set; }
        public static string Method { get; private set; } = "unavailable";

        public static void Init(ManualLogSource log)
        {
            try
            {
                // Looked up by reflection, so a runtime without the method simply falls through to
                // the next source.
                var method = typeof(GC).GetMethod("GetAllocatedBytesForCurrentThread",
                    BindingFlags.Static | BindingFlags.Public);
                if (method != null)
                {
                    var read = (Func<long>)Delegate.CreateDelegate(typeof(Func<long>), method);
                    if (Verify(read, true))
                    {
                        Use(read, "GC.GetAllocatedBytesForCurrentThread (exact)", true, log);
                        return;
                    }
                }
            }
            catch (Exception e)
            {
                log.LogDebug("Per-thread allocation counter unusable: " + e.Message);
            }

            try
            {
                // Holds one sample, with all samples in a frame summed, so CurrentValue reads the
                // frame's total so far.
                _recorder = ProfilerRecorder.StartNew(ProfilerCategory.Memory, "GC Allocated In Frame", 1,
                    ProfilerRecorderOptions.WrapAroundWhenCapacityReached | ProfilerRecorderOptions.SumAllSamplesInFrame);
                if (_recorder.Valid)
                {
                    Func<long> read = () => _recorder.CurrentValue;
                    if (Verify(read, true))
                    {
                        Use(read, "Unity 'GC Allocated In Frame' counter (exact, main thread + jobs)", true, log);
                        return;
                    }
                }
                // Reached when the recorder is invalid or fails verification, so it is released
                // before the next source is tried.
                _recorder.Dispose();
            }
            catch (Exception e)
            {
                log.LogDebug("Unity allocation counter unusable: " + e.Message);
            }

            try
            {
                Func<long> read = () => GC.GetTotalMemory(false);
                if (Verify(read, false))
                {
                    Use(read, "GC.GetTotalMemory (approximate: heap-block granularity)", false, log);
                    return;
                }
            }
            catch
            {
            }

            log.LogWarning("No working allocation counter found; Allocations mode is unavailable on this runtime.");
        }

        static void Use(Func<long> read, string method, bool exact, ManualLogSource log)
        {
            Probe.ReadAllocated = read;
            Method = method;
            Exact = exact;
            Available = true;
            log.LogInfo("Allocation counter: " + method);
        }

        /// <summary>
        /// Whether the counter sees a large allocation and, when asked, also many
        /// small ones.
        /// </summary>
        static bool Verify(Func<long> read, bool requireSmall)
        {
            // The 262,144-byte array must move the counter by at least 204,800 bytes, about 78
            // percent of its size.
            long before = read();
            var big = new byte[262144];
            long after = read();
            _sink = big;
            if (after - before < 204800) return false;
            if (!requireSmall) return true;

            // The object array is allocated before smallBefore, so only the 2,000 small objects
            // are measured; they must add at least 16,000 bytes, 8 bytes each on average. The
            // heap-total source skips this step, because it is not required to see small
            // allocations.
            var small = new object[2000];
            long smallBefore = read();
            for (int i = 0; i < small.Length; i++)
                small[i] = new object();
            long smallAfter = read();
            _sink = small;
            // Releases the test objects once verification is done.
            _sink = null;
            return smallAfter - smallBefore >= 16000;
        }
    }
}
