using UnityEngine;

namespace ValPerfMonitor
{
    /// <summary>
    /// What a finished capture's report is built from.
    /// </summary>
    internal sealed class CaptureResult
    {
        /// <summary>
        /// Number, Label, Unit and Top are only carried into the report. Mode decides what the
        /// per-method costs are: stopwatch ticks or bytes.
        /// </summary>
        public int Number;
        public CaptureMode Mode;
        public string Label;
        public string Unit;
        public string Top;
        public double Seconds;
        public double Fps;
        public double Fps1Low;
        public double ModsPerFrame;
        public string Report;
    }
}
