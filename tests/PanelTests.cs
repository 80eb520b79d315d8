using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace ValPerfMonitor.Tests
{
    /// <summary>The test panel (F11), its keys and the live overlay, played through the host.</summary>
    public class PanelTests
    {

        static string Presses(string key, int n) => string.Join("; ", Enumerable.Repeat("key " + key, n));

        /// <summary>
        /// J4 and J7: F11 opens the panel with its four tabs (Live view lists the sample mod while the
        /// launch recording runs) and holds the movement keys while open; a continuous Trace recording
        /// started from the panel ends the running one, Ctrl+F11 restarts it in the same mode, and
        /// "Stop & save" ends it; F11 closes the panel.
        /// </summary>
        [Fact]
        public void PanelOpensWithTabsBlocksInputAndRecordsUntilStop()
        {
            using var game = new Game();
            game.Cfg(Game.Quick);
            var log = game.Play("world; wait 10; key F11; screen; click Live view; screen; click Load times; screen; " +
                Presses("W", 30) + "; click Run a test; click Continuous recording; click Trace; click Start; " +
                Presses("W", 30) + "; key F11 LeftControl; wait 2; key F11; click Stop & save; screen; key F11; screen");
            var screens = Screens(log);

            Assert.Contains(screens, s => s.Contains("Run a test  Live view  Results (0)  Load times & memory") && s.Contains("1. What to run"));
            Assert.Contains(screens, s => s.Contains("capture 1 · Timing") && Regex.IsMatch(s, @"\n1  ▶ SampleMod  \d"));
            Assert.Contains(screens, s => s.Contains("World loads this session") && s.Contains("Memory (leak check)"));

            Assert.Contains("Capture 2 started: Trace.", log);
            Assert.Contains("Capture 3 started: Trace.", log);      // Ctrl+F11: same mode again
            Assert.Contains("Capture 3 (Trace) saved:", log);
            Assert.Contains(screens, s => s.Contains("Results (3)") && s.Contains("Recording stopped and saved."));
            Assert.DoesNotContain("Run a test", screens.Last());

            // The movement keys did nothing while the panel was open, and walked the player once it closed.
            var spawn = Regex.Match(log, @"spawned at \([-\d.]+, [-\d.]+, ([-\d.]+)\)");
            float z = float.Parse(spawn.Groups[1].Value, CultureInfo.InvariantCulture);
            Assert.InRange(LastZ(Capture(game, "01_Timing")), z - 0.51, z + 0.51);      // written in whole metres
            Assert.True(LastZ(Capture(game, "02_Trace")) >= z + 1, "the player walks once the panel is closed");
            Assert.True(File.Exists(Path.Combine(Capture(game, "03_Trace"), "report.html")));
        }

        /// <summary>
        /// J5 and J12: Shift+F11 runs Baseline, Timing, Allocations and Trace for "Seconds per mode"
        /// each, with the toast at the end; the Results tab lists each capture, and its buttons open the
        /// comparison page, the logs folder and a capture's report.
        /// </summary>
        [Fact]
        public void SuiteRunsEveryModeAndResultsTabListsAndOpensThem()
        {
            using var game = new Game();
            game.Cfg("[1 - General]\nRecord on launch = false\n" + Game.Quick + "\n[4 - Suite]\nSeconds per mode = 2");
            var log = game.Play("world; wait 8; key F11 LeftShift; wait 25; screen; key F11; click Results; screen; " +
                "click Open comparison; click Open logs folder; click report");

            Assert.Contains("Suite started: Baseline -> Timing -> Allocations -> Trace, 2 s each.", log);
            Assert.Contains("Suite finished. Compare runs: ", log);
            Assert.Contains(Screens(log), s => s.Contains("Suite finished. Press F11 and open Results."));
            string[] modes = { "Baseline", "Timing", "Allocations", "Trace" };
            for (int i = 0; i < 4; i++)
                Assert.True(File.Exists(Path.Combine(Capture(game, $"0{i + 1}_{modes[i]}_suite_"), "report.html")), modes[i]);

            var results = Screens(log).Single(s => s.Contains("Results (4)"));
            for (int i = 0; i < 4; i++)
                Assert.Matches(new Regex($@"\n{i + 1}  {modes[i]}  suite \d{{4}}  \d+  [\d.]+"), results);
            Assert.Contains("Open comparison page (all runs)  Open logs folder", results);

            var urls = Regex.Matches(log, @"OpenURL: file:///(.+)").Select(m => m.Groups[1].Value.Trim()).ToList();
            Assert.Equal(3, urls.Count);
            Assert.Equal(Path.Combine(game.Root, "compare.html"), Path.GetFullPath(urls[0]));
            Assert.True(File.Exists(urls[0]));
            Assert.Equal(game.Root, Path.GetFullPath(urls[1]).TrimEnd('/'));
            Assert.Equal(Path.Combine(Capture(game, "04_Trace_suite_"), "report.html"), Path.GetFullPath(urls[2]));   // newest first
        }

        /// <summary>J6: in the panel, Single test with a chosen mode runs that mode for "Single test seconds".</summary>
        [Fact]
        public void SingleTestRunsTheChosenModeForItsSeconds()
        {
            using var game = new Game();
            // 15 s is the panel's shortest step: its slider snaps the value to 15 s steps.
            game.Cfg("[1 - General]\nRecord on launch = false\n" + Game.Quick + "\n[4 - Suite]\nSingle test seconds = 15");
            var log = game.Play("world; wait 8; key F11; click Single test; click Allocations; screen; click Start; wait 2; screen; wait 25; screen");
            var screens = Screens(log);

            Assert.Contains(screens, s => s.Contains("◉  Single test One mode for 15 s") && s.Contains("▶  Start Allocations test"));
            Assert.Contains("Test started: Allocations, 15 s each.", log);
            Assert.Matches(@"Capture 1 started: Allocations \(test \d{4}\)\.", log);
            Assert.Contains(screens, s => s.Contains("Test: Allocations") && s.Contains("(F11: panel)"));   // the status line
            Assert.Contains("Test finished. Compare runs: ", log);
            Assert.Contains(screens, s => s.Contains("Test finished. Press F11 and open Results."));
            Assert.DoesNotContain("Capture 2 started", log);
            string folder = Capture(game, "01_Allocations_test_");
            Assert.True(File.Exists(Path.Combine(folder, "report.html")));
            // runs.csv: one row, this test, with the seconds it measured.
            var runs = File.ReadAllLines(Path.Combine(game.Root, "runs.csv"));
            Assert.Equal(2, runs.Length);
            int col = Array.IndexOf(runs[0].Split(','), "measured_s");
            Assert.InRange(double.Parse(runs[1].Split(',')[col], CultureInfo.InvariantCulture), 15, 20);
        }

        /// <summary>
        /// J8: Alt+F11 cycles the live overlay Off → Compact (starting a Timing recording) → Full → Off,
        /// each saved in the cfg; the HUD starts at the position from the cfg, and where the player drags
        /// it is saved once the mouse is let go and is where it is at the next start.
        /// </summary>
        [Fact]
        public void OverlayCyclesAndSavesItsSettings()
        {
            using var game = new Game();
            game.Cfg("[1 - General]\nRecord on launch = false\n" + Game.Quick + "\n[5 - Overlay]\nPosition X = 333\nPosition Y = 222");
            var log = game.Play("world; wait 8; key F11 LeftAlt; wait 3; screen; key F11 LeftAlt; screen; drag 40 25; key F11 LeftAlt; screen; key F11 LeftAlt");
            var screens = Screens(log);
            const string Footer = "F11 test panel · Alt+F11 overlay size/off";

            Assert.Contains("Capture 1 started: Timing.", log);
            int compact = screens.FindIndex(s => s.Contains(Footer) && Regex.IsMatch(s, @"\n1  SampleMod  \d") && !s.Contains("capture 1 · Timing"));
            int full = screens.FindIndex(s => s.Contains(Footer) && s.Contains("capture 1 · Timing") && s.Contains("Live overlay: Full"));
            int off = screens.FindIndex(s => s.Contains("Live overlay: Off") && !s.Contains(Footer));
            Assert.True(compact >= 0 && full > compact && off > full, string.Join("\n----\n", screens));

            string cfgPath = Path.Combine(game.Dir, "BepInEx", "config", "valheimmods.ValPerfMonitor.cfg");
            string cfg = File.ReadAllText(cfgPath);
            Assert.Matches(@"\nLive overlay = Compact\r?\n", cfg);     // the fourth press, saved
            Assert.Matches(@"\nPosition X = 373\r?\n", cfg);
            Assert.Matches(@"\nPosition Y = 247\r?\n", cfg);

            // The next start has it where it was left: dragged back as far, it is at 333, 222 again.
            game.Play("world; wait 8; key F11 LeftControl; wait 2; drag -40 -25");
            cfg = File.ReadAllText(cfgPath);
            Assert.Matches(@"\nPosition X = 333\r?\n", cfg);
            Assert.Matches(@"\nPosition Y = 222\r?\n", cfg);
        }

        static readonly Regex LogLine = new Regex(@"^\[(Message|Info|Warning|Error|Debug|Fatal) *:");

        /// <summary>What each `screen` printed: runs of lines that are not log lines, ended by a blank line.</summary>
        static List<string> Screens(string log)
        {
            var screens = new List<string>();
            var block = new List<string>();
            foreach (string line in log.Replace("\r", "").Split('\n'))
            {
                if (LogLine.IsMatch(line)) block.Clear();
                else if (line.Length > 0) block.Add(line);
                else
                {
                    if (block.Count > 0 && !block.Any(l => l.Contains("shared object"))) screens.Add("\n" + string.Join("\n", block) + "\n");
                    block.Clear();
                }
            }
            return screens;
        }

        /// <summary>The capture folder of this session whose name starts so.</summary>
        static string Capture(Game game, string start)
            => Directory.GetDirectories(game.Session).Single(d => Path.GetFileName(d).StartsWith(start));

        /// <summary>The player's z (whole metres) in the last row of a capture's frames.csv.</summary>
        static double LastZ(string capture)
        {
            var lines = File.ReadAllLines(Path.Combine(capture, "frames.csv"));
            int col = Array.IndexOf(lines[0].Split(','), "pos_z");
            return double.Parse(lines.Last(l => l.Length > 0).Split(',')[col], CultureInfo.InvariantCulture);
        }
    }
}
