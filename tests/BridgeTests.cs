using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Xunit;

namespace ValPerfMonitor.Tests
{
    /// <summary>The perf/* tools called through the agent bridge as the agent calls them (host's `tool`).</summary>
    public class BridgeTests
    {
        // No launch recording (tools that refuse while one runs), short settle and warm-ups, frames
        // counted even when the test machine is busy.
        const string Quick = "[1 - General]\nRecord on launch = false\n" + Game.Quick;

        /// <summary>
        /// J34: perf/status and perf/start_capture answer with the tool's own error outside a world; in one,
        /// a labelled capture runs until perf/stop_capture, which answers with its FPS and report, and the
        /// log names the bridge commands whose frames were left out; perf/start_suite starts, perf/stop ends
        /// it, perf/results lists the capture; an unknown tool is the bridge's error.
        /// </summary>
        [Fact]
        public void BridgeStartsAndStopsCapturesAndLeavesItsFramesOut()
        {
            using var game = new Game();
            game.Cfg(Quick);
            // The monitor starts watching the bridge at its first rescan, 15 s after it started.
            var log = game.Play("tool perf/status; tool perf/start_capture; world; wait 14; " +
                "tool perf/start_capture {\"label\":\"x\",\"mode\":\"Timing\"}; wait 4; tool perf/status; tool perf/stop_capture; " +
                "tool perf/start_suite; wait 1; tool perf/stop; tool perf/results; tool perf/nope");
            var a = Answers(log);

            Assert.False(a[0].GetProperty("recording").GetBoolean());
            Assert.False(a[0].GetProperty("worldReady").GetBoolean());
            Assert.Equal("not in a world yet (or the world is still loading)", a[1].GetProperty("error").GetString());

            Assert.True(a[2].GetProperty("success").GetBoolean(), a[2].ToString());
            Assert.Equal("x", a[3].GetProperty("label").GetString());
            Assert.Equal("Timing", a[3].GetProperty("mode").GetString());
            Assert.True(a[3].GetProperty("recording").GetBoolean());

            var stop = a[4];
            Assert.True(stop.GetProperty("saved").GetBoolean(), stop.ToString());
            Assert.True(stop.GetProperty("fps").GetDouble() > 0);
            Assert.True(File.Exists(stop.GetProperty("report").GetString()));
            Assert.Contains("Frames left out because ValAgentBridge ran a command in them: ", log);
            var leftOut = log.Split('\n').First(l => l.Contains("Frames left out because ValAgentBridge"));
            Assert.Contains("perf/status 1x", leftOut);        // the call made while it counted frames

            Assert.True(a[5].GetProperty("success").GetBoolean(), a[5].ToString());
            Assert.Contains("Suite started: Baseline -> Timing -> Allocations -> Trace, 60 s each.", log);
            Assert.True(a[6].GetProperty("success").GetBoolean());
            var captures = a[7].GetProperty("captures").EnumerateArray().ToList();
            Assert.Contains(captures, c => c.GetProperty("Label").GetString() == "x" && c.GetProperty("Report").GetString() == stop.GetProperty("report").GetString());
            Assert.Equal("unknown tool: perf/nope", a[8].GetProperty("error").GetString());
        }

        /// <summary>
        /// J32: perf/ab_test takes the sample mod's patches off and puts them back in turns, running a saved
        /// bridge script (test/run_file) over and over in each turn, to a verdict line, an ab_tests.csv row and
        /// perf/ab_result; the patches are on again afterwards; a script whose step fails stops the test; a
        /// crumb file left by a session that closed mid-test is reported at the next start. Frames run
        /// uncapped in the turns, so taking off a 5 ms patch saves about that much frame time.
        /// </summary>
        [Fact]
        public void AbTestRunsItsTurnsWithAScriptToAVerdict()
        {
            using var game = new Game();
            game.Cfg(Quick).SampleModCfg("Patch cost ms = 5");
            Directory.CreateDirectory(game.Root);
            File.WriteAllText(Path.Combine(game.Root, "ab-test-in-progress.txt"), "A/B test had these taken off (only for that session):\nPostfix X on Game.Update\n");
            var scripts = Path.Combine(game.Dir, "BepInEx", "ValAgentBridge", "scripts");
            Directory.CreateDirectory(scripts);
            File.WriteAllText(Path.Combine(scripts, "look.json"), "{\"steps\":[{\"tool\":\"perf/status\"}]}");
            var log = game.Play("world; wait 5; tool perf/ab_test {\"mod\":\"SampleMod\",\"seconds\":10,\"rounds\":1,\"script\":\"look\"}; wait 26; " +
                "tool perf/ab_result; tool perf/patches_on {\"type\":\"Game\",\"method\":\"Update\"}; " +
                "tool perf/ab_test {\"mod\":\"SampleMod\",\"seconds\":10,\"rounds\":1,\"script\":\"{\\\"steps\\\":[{\\\"tool\\\":\\\"perf/nope\\\"}]}\"}; wait 1; tool perf/ab_result");
            var a = Answers(log);

            Assert.Contains("The game closed during an A/B test last time.", log);
            Assert.Contains("Postfix X on Game.Update", log);

            Assert.True(a[0].GetProperty("success").GetBoolean(), a[0].ToString());
            Assert.Equal(3, a[0].GetProperty("patchesTakenOff").GetInt32());
            Assert.Matches(@"A/B test finished: SampleMod \(all its patches\) \(with the action script look, \d+/\d+ runs per turn\)", log);

            var result = a[1];
            Assert.True(result.GetProperty("done").GetBoolean(), result.ToString());
            var verdict = result.GetProperty("verdict").GetString();
            Assert.False(string.IsNullOrEmpty(verdict));
            Assert.Contains("  " + verdict, log);
            var turns = result.GetProperty("turns").EnumerateArray().ToList();
            Assert.Equal(new[] { "normal", "off" }, turns.Select(t => t.GetProperty("state").GetString()));
            Assert.All(turns, t => Assert.True(t.GetProperty("scriptRuns").GetInt32() > 0));
            Assert.Equal(0, result.GetProperty("script").GetProperty("failed").GetInt32());
            // Frames run uncapped in the turns, so taking the 5 ms patch off saves about that much frame time.
            Assert.InRange(turns[0].GetProperty("frameMs").GetDouble() - turns[1].GetProperty("frameMs").GetDouble(), 3.5, 7);

            var rows = File.ReadAllLines(Path.Combine(game.Root, "ab_tests.csv"));
            Assert.StartsWith("session,time,what,", rows[0]);
            Assert.Contains(",SampleMod (all its patches),10,2,", Assert.Single(rows.Skip(1)));
            Assert.False(File.Exists(Path.Combine(game.Root, "ab-test-in-progress.txt")));

            var postfixes = a[2].GetProperty("overloads")[0].GetProperty("postfixes").EnumerateArray();
            Assert.Contains(postfixes, p => p.GetProperty("patch").GetString() == "SampleMod.SampleModPlugin.GameUpdatePostfix");

            Assert.True(a[3].GetProperty("success").GetBoolean(), a[3].ToString());
            Assert.Contains("A/B test: the action script failed: unknown tool: perf/nope. Stopping the test.", log);
            Assert.Equal(1, a[4].GetProperty("script").GetProperty("failed").GetInt32());
            Assert.Empty(a[4].GetProperty("turns").EnumerateArray());
        }

        /// <summary>
        /// J33: perf/relog_test needs a world; in one it records cycle 0, then a cycle after each login
        /// (the host's logout and world, then the bridge's world/logout and world/enter), and perf/relog_result
        /// reports the finished test with its cycles.
        /// </summary>
        [Fact]
        public void RelogTestRecordsACycleAfterEachLogin()
        {
            using var game = new Game();
            game.Cfg(Quick);
            var log = game.Play("tool perf/relog_test; world; wait 5; tool perf/relog_test {\"census\":false,\"settleSeconds\":3,\"relogs\":2}; wait 1; " +
                "logout; wait 1; world; wait 7; tool world/logout; tool world/enter; wait 7; tool perf/relog_result");
            var a = Answers(log);

            Assert.Equal("not in a world yet (or the world is still loading)", a[0].GetProperty("error").GetString());
            Assert.True(a[1].GetProperty("success").GetBoolean(), a[1].ToString());
            var result = a[4];
            Assert.True(result.GetProperty("finished").GetBoolean(), result.ToString());
            Assert.Equal(2, result.GetProperty("logouts").GetInt32());
            var cycles = result.GetProperty("cycles").EnumerateArray().ToList();
            Assert.Equal(new[] { 0, 1, 2 }, cycles.Select(c => c.GetProperty("Number").GetInt32()));
            Assert.All(cycles, c => Assert.True(c.GetProperty("recorded").GetBoolean() && c.GetProperty("gameObjects").GetInt32() > 0));
        }

        /// <summary>
        /// J35 (and issue 11): perf/worldgen_cost times the sample mod's world-generator patch on and off
        /// (more per point with it), estimates the full check and gives the last world load's step, and the
        /// patch is on again afterwards (perf/patches_on); an unknown mod and a missing world are errors;
        /// perf/alloc_check calls a game method and reports its cost per call.
        /// </summary>
        [Fact]
        public void DiagnosticsTimeWorldGenAllocationsAndListPatches()
        {
            using var game = new Game();
            game.Cfg(Quick);
            var log = game.Play("tool perf/worldgen_cost {\"mod\":\"SampleMod\",\"points\":20000}; world; wait 5; " +
                "tool perf/worldgen_cost {\"mod\":\"SampleMod\",\"points\":20000}; tool perf/patches_on {\"type\":\"WorldGenerator\",\"method\":\"GetBiome\"}; " +
                "tool perf/worldgen_cost {\"mod\":\"NoSuchMod\"}; tool perf/alloc_check {\"type\":\"ZDOMan\",\"method\":\"ReleaseNearbyZDOS\",\"calls\":200}; " +
                "tool perf/patches_on {\"type\":\"Nope\",\"method\":\"X\"}");
            var a = Answers(log);

            Assert.Equal("no world generator yet: load a world first", a[0].GetProperty("error").GetString());
            var cost = a[1];
            Assert.True(cost.GetProperty("success").GetBoolean(), cost.ToString());
            Assert.Equal(1, cost.GetProperty("patchesTakenOff").GetInt32());
            Assert.Equal(20000, cost.GetProperty("pointsSampled").GetInt32());
            Assert.True(cost.GetProperty("microsPerPointWithMod").GetDouble() > cost.GetProperty("microsPerPointWithout").GetDouble(), cost.ToString());
            Assert.True(cost.GetProperty("estimatedSecondsWithMod").GetDouble() > 0);
            Assert.True(cost.GetProperty("pointsInFullCheck").GetInt32() >= 20000);
            Assert.True(cost.GetProperty("measuredAtLastWorldLoad").GetDouble() >= 0);

            var getBiome = a[2].GetProperty("overloads").EnumerateArray().Single(o => o.GetProperty("signature").GetString().Contains("Single, Single"));
            var postfix = Assert.Single(getBiome.GetProperty("postfixes").EnumerateArray());
            Assert.Equal("SampleMod", postfix.GetProperty("mod").GetString());
            Assert.Equal("SampleMod.SampleModPlugin.GetBiomePostfix", postfix.GetProperty("patch").GetString());

            Assert.Equal("no loaded mod called 'NoSuchMod'", a[3].GetProperty("error").GetString());
            var alloc = a[4];
            Assert.True(alloc.GetProperty("success").GetBoolean(), alloc.ToString());
            Assert.Equal(200, alloc.GetProperty("Calls").GetInt32());
            Assert.True(alloc.GetProperty("microsPerCall").GetDouble() > 0);
            Assert.Equal("type Nope not found", a[5].GetProperty("error").GetString());
        }

        /// <summary>The host's answers to `tool`, in order (each printed as one JSON line).</summary>
        static List<JsonElement> Answers(string log) =>
            log.Split('\n').Select(l => l.Trim()).Where(l => l.StartsWith("{\""))
                .Select(l => JsonDocument.Parse(l).RootElement).ToList();
    }
}
