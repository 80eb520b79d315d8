using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace ValPerfMonitor.Tests
{
    public class StartTests
    {
        /// <summary>J1: the plug-in starts in the host, binds its config and logs its start-up lines, counting the game
        /// methods other mods patch (the sample mod's three, not the monitor's own transpiler).</summary>
        [Fact]
        public void PluginStartsAndLogsItsStartUpLines()
        {
            using var game = new Game();
            var log = game.Play("wait 10");
            Assert.Contains("Chainloader startup complete", log);
            Assert.Contains("Allocation counter: ", log);
            Assert.Contains("Probe overhead per call: ", log);
            Assert.Matches(new Regex(@"Found 2 plugins, 3 game methods patched by mods; .* methods to measure"), log);
            Assert.True(File.Exists(Path.Combine(game.Dir, "BepInEx", "config", "valheimmods.ValPerfMonitor.cfg")));
            Assert.True(Directory.Exists(game.Session));
        }
    }
}
