// Plays the game's executable for the stand-ins: lays out a game folder, runs BepInEx's preloader
// phase and chainloader, then the engine's frame loop, taking a player's commands from stdin.
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Preloader;
using Newtonsoft.Json;
using UnityEngine;

namespace Host
{
    /// <summary>
    /// Runs everything on the main thread: startup in a fixed order, then a loop that steps one
    /// engine frame per pass and runs at most one stdin command between frames.
    /// </summary>
    static class Program
    {
        static int Main(string[] args)
        {
            // Without --game the folder is the host's own directory. The world name and port only
            // matter with --server; the "world" command takes its own name.
            string game = AppContext.BaseDirectory, world = "Dedicated";
            bool server = false;
            int port = 2456;
            // Each value option consumes the next argument by advancing i. A value option given
            // last indexes past args and throws, and a non-numeric port throws FormatException;
            // neither is caught. An unknown argument returns exit code 2 before anything is laid
            // out.
            for (int i = 0; i < args.Length; i++)
            {
                switch (args[i])
                {
                    case "--game": game = Path.GetFullPath(args[++i]); break;
                    case "--server": server = true; break;
                    case "--world": world = args[++i]; break;
                    case "--port": port = int.Parse(args[++i], CultureInfo.InvariantCulture); break;
                    default: Console.Error.WriteLine("unknown argument " + args[i]); return 2;
                }
            }
            // The order is kept: the DLLs are copied before Paths is pointed at the folder, the
            // engine is initialised (with the server flag) before the preloader and chainloader
            // run, and GameHost.Boot comes only after the plug-ins are loaded.
            LayOut(game);
            Paths.SetGameRoot(game);
            EngineLoop.Init(server);
            PreloaderRunner.Run();
            Chainloader.Start();
            GameHost.Boot();
            // As in the game, the server's world loads after the first frame, when the plug-ins have started.
            if (server) { EngineLoop.Frame(); GameHost.StartServer(world, port); }

            // Stdin is read on its own thread so a blocking ReadLine never holds up frames.
            // CompleteAdding at end of input lets the loop notice and stop. IsBackground keeps
            // that thread from keeping the process alive after Main returns.
            var input = new BlockingCollection<string>();
            new Thread(() =>
            {
                string line;
                while ((line = Console.In.ReadLine()) != null) input.Add(line);
                input.CompleteAdding();
            }) { IsBackground = true }.Start();

            while (true)
            {
                // A frame runs on every pass, so the engine keeps ticking while no command is
                // waiting.
                EngineLoop.Frame();
                if (!input.TryTake(out var line))
                {
                    // IsCompleted is true only once adding is done and the queue is empty, so
                    // lines queued before end of input still run. With input still open and
                    // nothing queued, the loop just moves on to the next frame.
                    if (input.IsCompleted) break;
                    continue;
                }
                line = line.Trim();
                // Blank lines and lines starting with # are skipped, so command scripts can carry
                // comments.
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line == "quit") break;
                // A failing command is reported as "! line: message" and the loop goes on.
                // GetBaseException gives the innermost exception, so errors thrown through
                // reflection in Tool show their real message.
                try { Run(line); }
                catch (Exception e) { Console.WriteLine("! " + line + ": " + e.GetBaseException().Message); }
            }
            // Reached both on "quit" and at end of input. The flush pushes out buffered output
            // before the exit code 0.
            EngineLoop.Quit();
            Console.Out.Flush();
            return 0;
        }

        /// <summary>
        /// The game folder: BepInEx with the plug-ins and the monitor's patcher, copied from payload/ into a new
        /// folder; in one laid out before, only what is still installed is brought up to date.
        /// </summary>
        static void LayOut(string game)
        {
            var payload = Path.Combine(AppContext.BaseDirectory, "payload");
            // Whether the layout is new is judged from the plugins folder alone, before anything
            // is created. The config folder is created either way.
            bool fresh = !Directory.Exists(Path.Combine(game, "BepInEx", "plugins"));
            var plugins = Path.Combine(game, "BepInEx", "plugins");
            var patchers = Path.Combine(game, "BepInEx", "patchers", "ValPerfMonitor");
            Directory.CreateDirectory(Path.Combine(game, "BepInEx", "config"));
            foreach (var (from, to) in new[] { ("plugins", plugins), ("patchers", patchers) })
            {
                if (fresh) Directory.CreateDirectory(to);
                // In an existing layout only DLLs already present are overwritten. Example: the
                // folder holds A.dll and the payload holds A.dll and B.dll; only A.dll is
                // refreshed and B stays absent. A missing payload subfolder makes GetFiles throw.
                foreach (var dll in Directory.GetFiles(Path.Combine(payload, from), "*.dll"))
                    if (fresh || File.Exists(Path.Combine(to, Path.GetFileName(dll))))
                        File.Copy(dll, Path.Combine(to, Path.GetFileName(dll)), true);
            }
        }

        static void Run(string line)
        {
            // Main has already trimmed the line and skipped empty ones, so words[0] always exists.
            // Arg gives null past the end; Num throws on a missing word or a non-number.
            var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            string Arg(int i) => words.Length > i ? words[i] : null;
            float Num(int i) => float.Parse(words[i], CultureInfo.InvariantCulture);
            switch (words[0])
            {
                // Runs frames until that many seconds of wall time have passed, with int.MaxValue
                // as a frame count that is never reached. Example: "wait 2.5" runs frames for
                // about 2.5 s.
                case "wait": Frames(Stopwatch.StartNew(), Num(1), int.MaxValue); break;
                // The count is truncated: "frames 3.9" runs 3 frames.
                case "frames": Frames(null, 0, (int)Num(1)); break;
                case "key":
                    // Every word after "key" must name a KeyCode member; the first is the key and
                    // the rest go in the extra array. Two frames then run before the next command.
                    EngineLoop.PressKey(Enum.Parse<KeyCode>(words[1]), words.Skip(2).Select(Enum.Parse<KeyCode>).ToArray());
                    Frames(null, 0, 2);
                    break;
                case "click":
                    // Everything after "click " goes through whole, spaces included, so the target
                    // may contain spaces.
                    EngineLoop.Click(line.Substring(6));
                    Frames(null, 0, 2);
                    break;
                case "drag":
                    EngineLoop.Drag(Num(1), Num(2));
                    Frames(null, 0, 2);
                    break;
                case "screen": Console.WriteLine(EngineLoop.ScreenText); break;
                case "world": GameHost.StartWorld(Arg(1)); break;
                case "connect":
                    var at = words[1].LastIndexOf(':');
                    GameHost.Connect(words[1].Substring(0, at), int.Parse(words[1].Substring(at + 1), CultureInfo.InvariantCulture));
                    break;
                case "logout": GameHost.Logout(); break;
                // The count defaults to 1 and is truncated: "spawn Boar 2.7" asks for 2.
                case "spawn": GameHost.Spawn(words[1], words.Length > 2 ? (int)Num(2) : 1); break;
                case "open": GameHost.Open(words[1]); break;
                case "teleport": GameHost.Teleport(Num(1), Num(2)); break;
                case "save": GameHost.Save(); break;
                case "cleanup": GameHost.Cleanup(); break;
                // 5 is the length of "tool ", so the JSON is whatever follows the name, trimmed.
                // Example: "tool look {"r":5}" gives name look and JSON {"r":5}.
                case "tool": Tool(words[1], line.Substring(5 + words[1].Length).Trim()); break;
                default: Console.WriteLine("! unknown command: " + line); break;
            }
        }

        /// <summary>Lets the game run until the time is up or the frames are done.</summary>
        static void Frames(Stopwatch clock, float seconds, int frames)
        {
            // With no clock only the count limits the loop. The time is checked before each frame,
            // so "wait 0" runs none.
            for (int i = 0; i < frames && (clock == null || clock.Elapsed.TotalSeconds < seconds); i++) EngineLoop.Frame();
        }

        /// <summary>Calls a bridge tool as the agent does, through the bridge plug-in the chainloader loaded.</summary>
        static void Tool(string name, string json)
        {
            // The bridge is found by name among the loaded assemblies and reached only through
            // reflection. First throws if the bridge is not loaded.
            var plugin = AppDomain.CurrentDomain.GetAssemblies().First(a => a.GetName().Name == "ValAgentBridge")
                .GetType("ValAgentBridge.ValAgentBridgePlugin");
            // Tools is read as a static property; null means the bridge has not started.
            var tools = plugin.GetProperty("Tools").GetValue(null) ?? throw new InvalidOperationException("the bridge has not started");
            // The (string, object) overload is chosen explicitly. An empty argument becomes "{}",
            // and the result is cast to Task<object>.
            var task = (Task<object>)tools.GetType().GetMethod("CallToolAsync", new[] { typeof(string), typeof(object) })
                .Invoke(tools, new object[] { name, json.Length == 0 ? "{}" : json });
            // The main thread keeps stepping frames instead of blocking on the task, for at most
            // 600 s of wall time.
            var clock = Stopwatch.StartNew();
            while (!task.IsCompleted && clock.Elapsed.TotalSeconds < 600) EngineLoop.Frame();
            // On success the result is printed as JSON. A fault prints its innermost message. A
            // task that is cancelled or still running has no Exception, so it is reported as
            // "timed out".
            Console.WriteLine(task.IsCompletedSuccessfully ? JsonConvert.SerializeObject(task.Result)
                : JsonConvert.SerializeObject(new { error = task.Exception?.GetBaseException().Message ?? "timed out" }));
        }
    }
}
