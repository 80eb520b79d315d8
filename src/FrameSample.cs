namespace ValPerfMonitor
{
    /// <summary>
    /// One frame as Plugin hands it to Stats.EndFrame. A value type, passed by reference (in).
    /// </summary>
    internal struct FrameSample
    {
        /// <summary>
        /// RawMs is the whole frame; MonitorMs is this monitor's own main-thread time in it.
        /// Counted is false for frames left out (warm-up, heavy work, bridge commands, open panel).
        /// </summary>
        public float RawMs;
        public float MonitorMs;
        public bool Counted;
        public bool Gc;
        public double SessionSeconds;
        public string Context;
        /// <summary>How many loaded objects came or went since the previous frame.</summary>
        public int ObjectsChanged;
        public bool Saving;
        public bool Teleporting;
    }
}
