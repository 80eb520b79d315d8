/*
 * Runs a list of capture modes one after another, each for the same measured length and under one
 * label. Begin starts the first step. Tick, called every frame while a capture runs, starts the
 * next step once the current capture has measured Seconds, and after the last step hands the suite
 * back to the plugin. Status builds the progress line.
 */
using System;
using System.Collections.Generic;

namespace ValPerfMonitor
{
    /// <summary>
    /// One capture at a time across <see cref="Steps"/>; a single test is a suite of one step.
    /// </summary>
    internal sealed class Suite
    {
        public readonly List<CaptureMode> Steps;
        public readonly float Seconds;
        public readonly string Label;
        public readonly bool Single;
        /// <summary>
        /// Index into Steps of the running capture; it reaches Steps.Count once the suite has
        /// finished.
        /// </summary>
        public int Step;

        public Suite(List<CaptureMode> steps, float seconds, string label, bool single)
        {
            Steps = steps;
            Seconds = seconds;
            Single = single;
            string time = DateTime.Now.ToString("HHmm", Csv.Inv);
            // The label is the user's text, trimmed and followed by a space if present, then
            // "test" or "suite", then the hour and minute.
            Label = (string.IsNullOrWhiteSpace(label) ? "" : label.Trim() + " ") +
                    (single ? "test " : "suite ") + time;
        }

        public string Status(Plugin p)
        {
            Capture c = p.Current;
            if (c == null) return "";
            string progress = p.WarmingUp
                ? string.Format("warming up {0:0}s", p.WarmupLeft)
                : string.Format("{0:0}/{1:0}s", c.MeasuredSeconds, Seconds);
            return Single
                ? string.Format("Test: {0} – {1}", Steps[Step], progress)
                : string.Format("Suite step {0}/{1}: {2} – {3}", Step + 1, Steps.Count, Steps[Step], progress);
        }

        /// <summary>
        /// Steps must not be empty.
        /// </summary>
        public void Begin(Plugin p) => p.StartCapture(Steps[0], Label);

        /// <summary>Call every frame while Current != null; handles step advance and suite end.</summary>
        public void Tick(Plugin p)
        {
            if (p.Current == null || p.Current.MeasuredSeconds < Seconds) return;
            Step++;
            if (Step >= Steps.Count) p.SuiteFinished(this);
            else p.StartCapture(Steps[Step], Label);
        }
    }
}
