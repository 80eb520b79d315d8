using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using BepInEx.Logging;
using Xunit;

namespace ValPerfMonitor.Tests
{
    public class LoaderTests
    {
        /// <summary>J2's switch: with "Record on launch" off nothing records on entering a world; "Live overlay" = Full shows the HUD from the start.</summary>
        [Fact]
        public void RecordOnLaunchOffRecordsNothingAndTheOverlaySettingShowsTheHud()
        {
            using var game = new Game();
            game.Cfg("[1 - General]\nRecord on launch = false\nLive overlay = Full\n[2 - Measuring]\nWorld settle (seconds) = 1");
            game.SampleModCfg("Slow start ms = 0");
            // With recording on, "Capture 1 started" comes about 2 s after entering the world.
            var log = game.Play("screen; world; wait 6; screen");

            Assert.Contains("Loading [SampleMod 1.0.0]", log);
            Assert.Contains("Player Viking spawned", log);
            Assert.DoesNotContain("Capture 1 started", log);
            Assert.Contains("Live overlay: nothing is recording", log);
            Assert.Empty(Directory.GetDirectories(game.Session).Where(d => Regex.IsMatch(Path.GetFileName(d), @"^\d\d_")));
            Assert.False(File.Exists(Path.Combine(game.Root, "runs.csv")));
        }

        /// <summary>J24: a mod's log errors are counted under its name in log_errors.csv; a burst over "Log flood: lines per second" gives the warning and toast.</summary>
        [Fact]
        public void LogWatchNamesTheModsErrorsAndWarnsOfALogFlood()
        {
            using var game = new Game();
            game.Cfg("[1 - General]\nRecord on launch = false\n[3 - Logging]\nLog flood: lines per second = 100");
            game.SampleModCfg("Slow start ms = 0\nLog burst lines = 450");
            var log = game.Play("world; wait 2; key F9; wait 2; screen; tool perf/log_errors");

            // A burst may straddle two seconds, so the count per second is not fixed; one side is over 100 either way.
            Assert.Matches("Log flood: SampleMod wrote the same warning \\d+ times in one second: \"SampleMod burst line\"", log);
            Assert.Matches("Log flood: SampleMod repeats \"SampleMod burst line\" \\d+x per second\\.", log);   // the toast
            Assert.Contains("more than 100 times in one second", log);   // the configured threshold is the one in use
            var rows = File.ReadAllLines(Path.Combine(game.Session, "log_errors.csv"));
            Assert.Equal("mod,log_name,level,count,exception,first_seen_s,last_seen_s,message,stack", rows[0]);
            Assert.Contains(rows, r => r.StartsWith("SampleMod,SampleMod,error,") && r.Contains("SampleMod: something went wrong (on purpose)"));
            Assert.Contains(rows, r => r.StartsWith("SampleMod,SampleMod,warning,450,") && r.Contains("SampleMod burst line"));
        }

        /// <summary>J24's rule: a flood is one message (per log source and level) written more than the threshold within one second; each is handed on once; the monitor's own lines never flood.</summary>
        [Fact]
        public void FloodIsOneMessageOverTheThresholdWithinOneSecond()
        {
            int saved = LogWatch.FloodThreshold;
            try
            {
                LogWatch.FloodThreshold = 30;
                var watch = new LogWatch();
                var mod = new ManualLogSource("SomeMod");
                var own = new ManualLogSource("ValPerfMonitor");
                // Start early in a second, so the lines below all fall into the same one.
                while (LogWatch.Now % 1 > 0.5) Thread.Sleep(20);
                for (int i = 0; i < 30; i++) watch.LogEvent(null, new LogEventArgs("same line", LogLevel.Warning, mod));
                for (int i = 0; i < 31; i++) watch.LogEvent(null, new LogEventArgs("other line " + i, LogLevel.Warning, mod));
                for (int i = 0; i < 30; i++) watch.LogEvent(null, new LogEventArgs("same line", LogLevel.Error, mod));
                for (int i = 0; i < 100; i++) watch.LogEvent(null, new LogEventArgs("own line", LogLevel.Warning, own));
                Assert.Empty(watch.TakeNewFloods());

                for (int i = 0; i < 20; i++) watch.LogEvent(null, new LogEventArgs("same line\nat SomeMod.Update ()", LogLevel.Warning, mod));
                var flood = Assert.Single(watch.TakeNewFloods());
                Assert.Equal(("SomeMod", "warning", "same line", 50), (flood.Source, flood.Level, flood.Message, flood.PeakPerSecond));
                Assert.Empty(watch.TakeNewFloods());
                Assert.Equal(181, watch.Warnings);
                Assert.Equal(30, watch.Errors);
            }
            finally { LogWatch.FloodThreshold = saved; }
        }
    }
}
