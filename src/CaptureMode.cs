namespace ValPerfMonitor
{
    /// <summary>
    /// What a capture measures. The values run 0..3 because per-mode arrays of four (the call
    /// overheads in Instrumenter) are indexed by them.
    /// </summary>
    internal enum CaptureMode
    {
        Baseline = 0,
        Timing = 1,
        Allocations = 2,
        Trace = 3
    }
}
