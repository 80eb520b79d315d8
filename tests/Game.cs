using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;

namespace ValPerfMonitor.Tests
{
    /// <summary>A game folder in a temp dir, played through the example host as a player does.</summary>
    internal sealed class Game : IDisposable
    {
        static readonly string HostDll = typeof(Game).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().First(a => a.Key == "HostDll").Value;

        /// <summary>Short settle and warm-ups, and frames counted even when the test machine is busy.</summary>
        public const string Quick = "[2 - Measuring]\nWorld settle (seconds) = 1\nWarm-up after hooking (seconds) = 1\n" +
            "Warm-up after mode switch (seconds) = 0.5\nExclude frames where monitor used more than ms = 50";

        public readonly string Dir = Path.Combine(Path.GetTempPath(), "vpm-" + Guid.NewGuid().ToString("N").Substring(0, 8));
        public string Root => Path.Combine(Dir, "BepInEx", "ValPerfMonitor");

        /// <summary>Writes cfg values before a start: "section", "key = value" lines.</summary>
        public Game Cfg(string text)
        {
            Directory.CreateDirectory(Path.Combine(Dir, "BepInEx", "config"));
            File.AppendAllText(Path.Combine(Dir, "BepInEx", "config", "valheimmods.ValPerfMonitor.cfg"), text + "\n");
            return this;
        }

        /// <summary>Writes the sample mod's settings (section [Parts]) before a start.</summary>
        public Game SampleModCfg(string lines)
        {
            Directory.CreateDirectory(Path.Combine(Dir, "BepInEx", "config"));
            File.AppendAllText(Path.Combine(Dir, "BepInEx", "config", "example.SampleMod.cfg"), "[Parts]\n" + lines + "\n");
            return this;
        }

        /// <summary>Lays the plug-ins out without the monitor's patcher; the host then adds none.</summary>
        public Game WithoutPatcher()
        {
            string to = Path.Combine(Dir, "BepInEx", "plugins");
            Directory.CreateDirectory(to);
            foreach (var dll in Directory.GetFiles(Path.Combine(Path.GetDirectoryName(HostDll), "payload", "plugins")))
                File.Copy(dll, Path.Combine(to, Path.GetFileName(dll)));
            return this;
        }

        /// <summary>Runs the host with these commands on stdin and returns what it printed.</summary>
        public string Play(string commands, string args = "", int timeoutSeconds = 300)
        {
            using var host = Start(args);
            return host.Finish(commands, timeoutSeconds);
        }

        /// <summary>Starts the host; it runs until its input ends or it is killed.</summary>
        public Host Start(string args = "") => new Host(this, args);

        public string Session => Directory.GetDirectories(Root).Where(d => char.IsDigit(Path.GetFileName(d)[0])).OrderBy(d => d).Last();

        public static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        public void Dispose() { try { Directory.Delete(Dir, true); } catch (IOException) { } }

        /// <summary>A running host: what it printed so far, commands sent while it runs.</summary>
        internal sealed class Host : IDisposable
        {
            readonly Process _p;
            readonly StringBuilder _out = new StringBuilder();

            public Host(Game game, string args)
            {
                var psi = new ProcessStartInfo("dotnet", $"\"{HostDll}\" --game \"{game.Dir}\" {args}")
                {
                    RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false,
                    // The game's saves (Unity's user data folder) go into the game folder too, so tests don't share worlds.
                    Environment = { ["XDG_CONFIG_HOME"] = game.Dir }
                };
                _p = Process.Start(psi);
                _p.OutputDataReceived += (_, e) => { if (e.Data != null) lock (_out) _out.AppendLine(e.Data); };
                _p.ErrorDataReceived += (_, e) => { if (e.Data != null) lock (_out) _out.AppendLine(e.Data); };
                _p.BeginOutputReadLine();
                _p.BeginErrorReadLine();
            }

            public string Output { get { lock (_out) return _out.ToString(); } }
            public bool Exited => _p.HasExited;

            /// <summary>Commands separated by "; ", sent at once.</summary>
            public void Send(string commands)
            {
                _p.StandardInput.Write(commands.Replace("; ", "\n") + "\n");
                _p.StandardInput.Flush();
            }

            public void WaitFor(string text, int seconds = 120)
            {
                var clock = Stopwatch.StartNew();
                while (!Output.Contains(text))
                {
                    if (_p.HasExited || clock.Elapsed.TotalSeconds > seconds) throw new TimeoutException("the host never printed '" + text + "':\n" + Output);
                    Thread.Sleep(100);
                }
            }

            /// <summary>Ends the host as a crash does.</summary>
            public void Kill()
            {
                _p.Kill(true);
                _p.WaitForExit();
            }

            /// <summary>Sends the last commands and quit, and returns all the host printed.</summary>
            public string Finish(string commands, int seconds = 300)
            {
                Send(commands + "\nquit");
                _p.StandardInput.Close();
                if (!_p.WaitForExit(seconds * 1000)) throw new TimeoutException("host still running:\n" + Output);
                _p.WaitForExit();
                return Output;
            }

            public void Dispose()
            {
                try { if (!_p.HasExited) _p.Kill(true); } catch (InvalidOperationException) { }
                _p.Dispose();
            }
        }
    }
}
