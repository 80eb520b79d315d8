namespace ValPerfMonitor
{
    /// <summary>
    /// One slow frame, as written to spikes.csv and the report. A value type: to change one held
    /// in a list, read it, change it and store it back.
    /// </summary>
    internal struct SpikeRecord
    {
        public double SessionSeconds;
        public float RawMs;
        public float CorrectedMs;
        /// <summary>Measured mod and game totals in the capture's unit (ms or KB).</summary>
        public float ModsValue;
        public float GameValue;
        public bool Gc;
        public string Context;
        public string Cause;
        /// <summary>The three largest owners this frame, largest first ("" when none).</summary>
        public string Owner1, Owner2, Owner3;
        public float Value1, Value2, Value3;
        /// <summary>The flame graph written for this frame (Trace captures), else null.</summary>
        public string TraceFile;
    }
}
