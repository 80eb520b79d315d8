using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using Xunit;

namespace ValPerfMonitor.Tests
{
    public class SessionTests
    {
        /// <summary>
        /// J29: a host killed mid-session leaves the marker; the next start's preloader saves the log
        /// with "_not-closed" and hands the detail on; the plug-in warns with the last errors in
        /// last_crash.txt and the toast, naming no mod, as it did not crash; a normal close removes the
        /// marker. One killed again that Unity's log says crashed names the mod of the last errors.
        /// </summary>
        [Fact]
        public void SessionKilledMidwayIsReportedAtTheNextStart()
        {
            using var game = new Game();
            // Killed once the monitor has started and the sample mod has logged an error.
            PlayUntilKilled(game, "Found ", "[Error  :SampleMod]");
            string marker = Path.Combine(game.Root, "session-running.txt");
            Assert.Contains("phase=plugin", File.ReadAllText(marker));

            var log = game.Play("wait 4; screen");
            Assert.Contains("The last session did not close normally", log);            // the preloader
            Assert.Contains("Last session did not close normally", log);                // the plug-in's warning
            Assert.Contains("No crash trace was found", log);
            Assert.Matches(@"Last errors in the log\r?\n\s+\[Error\s+:SampleMod\]", log);
            Assert.Contains("Last session didn't close normally. Details: ", log);   // the toast (screen)
            string crashFile = Path.Combine(game.Root, "last_crash.txt");
            Assert.Matches(@"Last errors in the log\r?\n\s+\[Error\s+:SampleMod\]", File.ReadAllText(crashFile));
            Assert.DoesNotContain("Most likely involved", File.ReadAllText(crashFile));
            var saved = Directory.GetFiles(Path.Combine(game.Root, "session_logs"), "*_not-closed.log");
            Assert.Single(saved);
            Assert.Contains("[Error  :SampleMod]", File.ReadAllText(saved[0]));
            Assert.False(File.Exists(marker), "a normal close removes the session marker");

            // Unity's log of that run (no managed frames) says it crashed.
            PlayUntilKilled(game, "Found ", "[Error  :SampleMod]");
            string unity = Path.Combine(game.Dir, "unity3d", "IronGate", "Valheim", "Player-prev.log");
            Directory.CreateDirectory(Path.GetDirectoryName(unity));
            File.WriteAllText(unity, "Crash!!!\n");
            log = game.Play("wait 4; screen");
            Assert.Contains("The last session did not close normally (it crashed)", log);
            Assert.Contains("Last session didn't close normally (likely involved: SampleMod)", log);
            Assert.Contains("Most likely involved: SampleMod (the first mod in the last errors)", File.ReadAllText(crashFile));
        }

        /// <summary>
        /// J30: the second start saves the first session's log in session_logs (named by when it
        /// ended; old copies deleted), times startup per mod from the preloader's load events
        /// (startup_mods.csv with GUIDs, the panel's list), and perf/session_logs lists and
        /// searches the saved logs.
        /// </summary>
        [Fact]
        public void PastSessionLogsAndStartupPerModFromThePreloader()
        {
            using var game = new Game();
            game.Cfg("[3 - Logging]\nDays to keep past session logs = 14");
            game.SampleModCfg("Slow start ms = 2500");
            string folder = Path.Combine(game.Root, "session_logs");
            Directory.CreateDirectory(folder);
            string old = Path.Combine(folder, "2020-01-01_00-00-00.log");
            File.WriteAllText(old, "[Info   :BepInEx] an old session\n");
            File.SetLastWriteTime(old, DateTime.Now.AddDays(-30));

            game.Play("wait 1");
            string first = Path.Combine(game.Dir, "BepInEx", "LogOutput.log");
            string name = File.GetLastWriteTime(first).ToString("yyyy-MM-dd_HH-mm-ss") + ".log";
            string firstText = File.ReadAllText(first);

            var log = game.Play("wait 4; key F11; click Load times; screen; tool perf/session_logs {\"search\":\"SampleMod\"}");
            Assert.Contains("Saved the last session's log as ", log);
            Assert.Equal(firstText, File.ReadAllText(Path.Combine(folder, name)));
            Assert.False(File.Exists(old), "saved logs older than the days to keep are deleted");

            // One row per plug-in, with the GUID the load events carry, the slow start first.
            var rows = File.ReadAllLines(Path.Combine(game.Session, "startup_mods.csv")).Skip(1).Select(l => l.Split(',')).ToList();
            Assert.Equal(new[] { "__valheimmods.ValPerfMonitor.Early", "example.SampleMod", "valagentbridge", "valheimmods.ValPerfMonitor" },
                         rows.Select(r => r[2]).OrderBy(g => g, StringComparer.Ordinal));
            Assert.Equal("example.SampleMod", rows[0][2]);
            Assert.InRange(double.Parse(rows[0][3], System.Globalization.CultureInfo.InvariantCulture), 2.5, 10);
            Assert.Matches(@"Slowest mods to load\r?\nSampleMod 1\.0\.0  \d+\.\d\d s", log);

            var json = JsonDocument.Parse(log.Split('\n').Last(l => l.StartsWith("{\"success\""))).RootElement;
            Assert.True(json.GetProperty("success").GetBoolean());
            var files = json.GetProperty("sessions").EnumerateArray().Select(s => s.GetProperty("File").GetString()).ToList();
            Assert.Equal(name, files.Last());
            Assert.Contains(json.GetProperty("search").GetProperty("lines").EnumerateArray(),
                l => l.GetProperty("file").GetString() == name && l.GetProperty("text").GetString().Contains("Loading [SampleMod 1.0.0]"));
        }

        // Starts the host on the game folder and kills it once every marker has appeared in its
        // output (stdin stays open, so it would otherwise run on).
        private static void PlayUntilKilled(Game game, params string[] markers)
        {
            using var host = game.Start();
            foreach (var marker in markers) host.WaitFor(marker);
            host.Kill();
        }
    }
}
