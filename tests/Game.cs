using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;

namespace ValPerfMonitor.Tests
{
    /// <summary>A game folder in a temp dir, played through the example host as a player does.</summary>
    internal sealed class Game : IDisposable
    {
        static readonly string HostDll = typeof(Game).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().First(a => a.Key == "HostDll").Value;

        public readonly string Dir = Path.Combine(Path.GetTempPath(), "vpm-" + Guid.NewGuid().ToString("N").Substring(0, 8));
        public string Root => Path.Combine(Dir, "BepInEx", "ValPerfMonitor");

        /// <summary>Writes cfg values before a start: "section", "key = value" lines.</summary>
        public Game Cfg(string text)
        {
            Directory.CreateDirectory(Path.Combine(Dir, "BepInEx", "config"));
            File.AppendAllText(Path.Combine(Dir, "BepInEx", "config", "valheimmods.ValPerfMonitor.cfg"), text + "\n");
            return this;
        }

        /// <summary>Runs the host with these commands on stdin and returns what it printed.</summary>
        public string Play(string commands, string args = "", int timeoutSeconds = 300)
        {
            var psi = new ProcessStartInfo("dotnet", $"\"{HostDll}\" --game \"{Dir}\" {args}")
            {
                RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false,
                // The game's saves (Unity's user data folder) go into the game folder too, so tests don't share worlds.
                Environment = { ["XDG_CONFIG_HOME"] = Dir }
            };
            var output = new StringBuilder();
            using var p = Process.Start(psi);
            p.OutputDataReceived += (_, e) => { if (e.Data != null) lock (output) output.AppendLine(e.Data); };
            p.ErrorDataReceived += (_, e) => { if (e.Data != null) lock (output) output.AppendLine(e.Data); };
            p.BeginOutputReadLine();
            p.BeginErrorReadLine();
            p.StandardInput.Write(commands.Replace("; ", "\n") + "\nquit\n");
            p.StandardInput.Close();
            if (!p.WaitForExit(timeoutSeconds * 1000)) { p.Kill(true); throw new TimeoutException("host still running:\n" + output); }
            p.WaitForExit();
            lock (output) return output.ToString();
        }

        public string Session => Directory.GetDirectories(Root).Where(d => char.IsDigit(Path.GetFileName(d)[0])).OrderBy(d => d).Last();

        public void Dispose() { try { Directory.Delete(Dir, true); } catch (IOException) { } }
    }
}
