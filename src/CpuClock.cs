/*
 * Converts a thread's CPU cycle count from the Windows kernel into milliseconds. Init calibrates
 * once by spinning about 10 ms against the Stopwatch, three times, and keeps the highest
 * cycles-per-millisecond rate. ToMs divides by that rate. Read counts only the calling thread's
 * cycles, so it has to run on the thread being measured.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using BepInEx.Logging;

namespace ValPerfMonitor;

internal static class CpuClock
{
    public static bool Available { get; private set; }

    [DllImport("kernel32.dll")]
    private static extern IntPtr GetCurrentThread();

    [DllImport("kernel32.dll")]
    private static extern bool QueryThreadCycleTime(IntPtr thread, out ulong cycles);

    private static double _cyclesPerMs;

    public static void Init(ManualLogSource log)
    {
        try
        {
            // A 10 ms window against the Stopwatch gives the cycle rate. Best of three.
            double best = 0;
            for (var attempt = 0; attempt < 3; attempt++)
            {
                var c1 = Read();
                var t1 = Stopwatch.GetTimestamp();
                // Stopwatch.Frequency / 100 ticks is 10 ms.
                var end = t1 + Stopwatch.Frequency / 100;
                long t2;
                // The loop spins rather than sleeps, so the thread keeps running and its cycle
                // count keeps rising.
                do { t2 = Stopwatch.GetTimestamp(); } while (t2 < end);
                var c2 = Read();
                var ms = (t2 - t1) * 1000.0 / Stopwatch.Frequency;
                // A window in which the thread was preempted gives a lower rate, so the highest
                // rate is kept. For example, 30,000,000 cycles in 10.0 ms gives 3,000,000
                // cycles/ms, which is logged as 3000 MHz.
                best = Math.Max(best, (c2 - c1) / ms);
            }
            _cyclesPerMs = best;
            Available = best > 1000; // at least 1 MHz: a real cycle counter, not some stub
            log.LogInfo(Available
                ? $"Main-thread CPU clock: {best / 1000.0:0} MHz cycle counter."
                : "Main-thread CPU clock unavailable.");
        }
        catch (Exception e)
        {
            // Available stays false, so ToMs returns NaN.
            log.LogInfo("Main-thread CPU clock unavailable: " + e.Message);
        }
    }

    public static ulong Read()
    {
        // Query the calling thread's own cycles.
        QueryThreadCycleTime(GetCurrentThread(), out var c);
        return c;
    }

    public static double ToMs(ulong cycles) =>
        Available ? cycles / _cyclesPerMs : double.NaN;
}
