using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace ValPerfMonitor
{
    // Startup and world load times: how long the process took, how long a loaded mod cost at startup,
    // and how long loading a world takes.
    internal sealed class LoadTimes
    {
        /// <summary>
        /// Seconds is the span from this mod's load line to the next preloader event, minus what
        /// StartupDetail reports for its guid.
        /// </summary>
        public sealed class ModLoad
        {
            public string Name;
            public string Guid;
            public double Seconds;
        }

        /// <summary>
        /// NaN fields mean that milestone was not reached before the load ended.
        /// </summary>
        public sealed class WorldLoad
        {
            public string When;
            public double SceneSeconds = double.NaN;
            public double SpawnSeconds = double.NaN;
            public double ScreenSeconds = double.NaN;
            public double SmoothSeconds = double.NaN;
            public int Hitches;
            public bool GaveUp;
            public List<(string Label, int Count, double Seconds)> Steps = new List<(string, int, double)>();
            public List<(string Step, string Mod, int Calls, double Seconds)> StepMods = new List<(string, string, int, double)>();
        }

        /// <summary>
        /// True only when the preloader left at least one readable event. Without one, per-mod and
        /// pre-menu splits stay NaN.
        /// </summary>
        public bool HavePreloader;
        public bool StartupDone;

        // Durations between the launch milestones, in seconds.
        public double LaunchToBepInEx = double.NaN;
        public double BepInExToMods = double.NaN;
        public double ModLoading = double.NaN;
        public double ModsToMenu = double.NaN;
        public double MenuSettle = double.NaN;
        public double TotalToMenu = double.NaN;

        public readonly List<ModLoad> Mods = new List<ModLoad>();

        // Where the start-up time was spent, per game step and per mod patch.
        public List<(string Label, int Count, double Seconds)> StartupSteps = new List<(string, int, double)>();
        public List<(string Step, string Mod, int Calls, double Seconds)> StartupStepMods = new List<(string, string, int, double)>();

        public readonly List<WorldLoad> WorldLoads = new List<WorldLoad>();

        // A frame at least this long counts as a hitch.
        private const float HitchMs = 100f;
        /// <summary>
        /// Seconds without a hitch before the menu or a world counts as settled.
        /// </summary>
        private const double SmoothSeconds = 3.0;
        /// <summary>
        /// Longest wait for settling before the result is taken anyway and marked as gave-up for
        /// worlds.
        /// </summary>
        private const double GiveUpSeconds = 120.0;

        private readonly ManualLogSource _log;
        /// <summary>
        /// Starts as the plugin's own awake time and is replaced by the chainloader's completion
        /// when the preloader reports it.
        /// </summary>
        private long _modsDoneTicks;
        private long _menuTicks;
        private WorldLoad _load;
        private long _loadStart;
        private long _lastHitch;
        private long _settleFrom;
        private long _menuLastHitch;
        private bool _loadScreenSeen;
        private long _logoutStart;

        // When the current process started, which is the whole first part of a launch.
        private DateTime _processStart = DateTime.MinValue;
        private readonly double _msPerTick = 1000.0 / Stopwatch.Frequency;

        public LoadTimes(ManualLogSource log, long pluginAwakeTicks)
        {
            _log = log;
            _modsDoneTicks = pluginAwakeTicks;
            try
            {
                // Reading the start time can throw on some platforms. MinValue then leaves the
                // launch and total-to-menu figures as NaN.
                _processStart = Process.GetCurrentProcess().StartTime.ToUniversalTime();
            }
            catch
            {
            }
            ReadPreloader();
        }

        public bool WorldLoading
        {
            get { return _load != null; }
        }

        private void ReadPreloader()
        {
            // Left by the preloader in the shared AppDomain; a missing or differently typed entry
            // both count as absent.
            var data = AppDomain.CurrentDomain.GetData("ValPerfMonitor.LoadEvents") as List<string>;
            if (data == null)
            {
                _log.LogInfo("Startup times per mod need ValPerfMonitor.Preloader.dll in BepInEx\\patchers (not found); only total startup and world load times are recorded.");
                return;
            }

            // The preloader records tab-separated lines: timestamp ticks, UTC ticks and the event text.
            var events = new List<(long Ticks, long Utc, string Text)>();
            // The list is locked while it is enumerated, as it lives in shared state.
            lock (data)
            {
                foreach (var line in data)
                {
                    // Split into at most three parts, so tabs inside the event text stay in the
                    // text.
                    var parts = line.Split(new[] { '\t' }, 3);
                    long utc, ticks;
                    if (parts.Length == 3 && long.TryParse(parts[0], out ticks) && long.TryParse(parts[1], out utc))
                    {
                        events.Add((ticks, utc, parts[2]));
                    }
                }
            }
            if (events.Count == 0)
            {
                return;
            }
            HavePreloader = true;

            var first = events[0];
            if (_processStart != DateTime.MinValue)
            {
                // Wall-clock UTC is used here because the process start time is not a Stopwatch
                // timestamp.
                LaunchToBepInEx = (new DateTime(first.Utc, DateTimeKind.Utc) - _processStart).TotalSeconds;
            }
            long chainloaderStart = 0, chainloaderDone = 0;
            for (int i = 0; i < events.Count; i++)
            {
                var ev = events[i];
                if (ev.Text.StartsWith("Chainloader started"))
                {
                    chainloaderStart = ev.Ticks;
                }
                else if (ev.Text.StartsWith("Chainloader startup complete"))
                {
                    chainloaderDone = ev.Ticks;
                }
                else if (ev.Text.StartsWith("Loading ["))
                {
                    // The last event has no successor and gets a zero span.
                    long end = i + 1 < events.Count ? events[i + 1].Ticks : ev.Ticks;
                    var guid = ModGuid(ev.Text);
                    // Clamped at zero, so subtracting the hook time cannot give a negative load. A
                    // 1.5 s span with 0.4 s of hooks gives 1.1 s.
                    Mods.Add(new ModLoad
                    {
                        Name = ModName(ev.Text),
                        Guid = guid,
                        Seconds = Math.Max(0, (end - ev.Ticks) * _msPerTick / 1000.0 - StartupDetail.HookSeconds(guid)),
                    });
                }
            }
            if (chainloaderStart != 0)
            {
                BepInExToMods = (chainloaderStart - first.Ticks) * _msPerTick / 1000.0;
            }
            // From the first mod starting to load until the chainloader is done is mod loading.
            var firstMod = events.FirstOrDefault(e => e.Text.StartsWith("Loading [")).Ticks;
            // With no "Loading [" line the default tuple gives zero ticks, and mod loading stays
            // NaN.
            if (chainloaderDone != 0 && firstMod != 0)
            {
                ModLoading = (chainloaderDone - firstMod) * _msPerTick / 1000.0;
                _modsDoneTicks = chainloaderDone;
            }
        }

        private static string ModName(string text)
        {
            // The name is everything between the first '[' and the last ']'. Without both, the
            // whole line is kept.
            int open = text.IndexOf('['), close = text.LastIndexOf(']');
            return open >= 0 && close > open ? text.Substring(open + 1, close - open - 1) : text;
        }

        private static string ModGuid(string text)
        {
            // The guid is the last parenthesised part; an empty string means none.
            int open = text.LastIndexOf('('), close = text.LastIndexOf(')');
            return open >= 0 && close > open ? text.Substring(open + 1, close - open - 1) : "";
        }

        public void OnSceneChanged(string scene, long lastFrameBoundary)
        {
            // A world load starts when the game scene is entered, after the main menu or after a logout.
            if (scene == "main" && _load == null)
            {
                _load = new WorldLoad { When = DateTime.Now.ToString("HH:mm:ss", CultureInfo.InvariantCulture) };
                // The last frame boundary makes the load include the frame that switched scenes;
                // zero means none was known.
                _loadStart = lastFrameBoundary != 0 ? lastFrameBoundary : Stopwatch.GetTimestamp();
                _lastHitch = 0;
                _settleFrom = 0;
                _loadScreenSeen = false;
            }
        }

        // startupFinished: the main menu has stopped hitching, a world load has started, or this
        // took too long. worldLoadFinished: a world load is over and has been added to WorldLoads.
        public void Tick(long now, float frameMs, bool monitorBusy,
            Action<LoadTimes> startupFinished, Action<WorldLoad> worldLoadFinished, Action<double> logoutFinished)
        {
            // Frames where the monitor itself was busy are not counted as hitches.
            bool hitch = frameMs >= HitchMs && !monitorBusy;

            // --- Start-up: the menu setup and the item database the game builds behind it. ---
            if (!StartupDone)
            {
                if (_menuTicks == 0 && FejdStartup.instance != null)
                {
                    // Everything the mods register was in place before this and the menu is being built now.
                    _menuTicks = now;
                    // Measured on the first tick the menu exists, from the later of plugin awake
                    // and chainloader completion.
                    ModsToMenu = (now - _modsDoneTicks) * _msPerTick / 1000.0;
                    _menuLastHitch = now;
                }
                else if (_menuTicks != 0)
                {
                    // Finished once the menu has stopped hitching, a world starts loading, or too long
                    // has passed. Once a world is loading, its hitches belong to the world load, not to
                    // the menu.
                    bool loadStarted = _load != null;
                    // Once a world is loading, settling is measured up to its start, so world
                    // hitches cannot extend the menu phase.
                    long settleEnd = loadStarted ? _loadStart : now;
                    if (hitch && !loadStarted) _menuLastHitch = now;
                    double quiet = (settleEnd - _menuLastHitch) * _msPerTick / 1000.0;
                    double elapsed = (settleEnd - _menuTicks) * _msPerTick / 1000.0;
                    if (quiet >= SmoothSeconds || elapsed >= GiveUpSeconds || loadStarted)
                    {
                        // Zero when the menu never hitched after appearing.
                        MenuSettle = (_menuLastHitch - _menuTicks) * _msPerTick / 1000.0;
                        if (_processStart != DateTime.MinValue)
                        {
                            // Wall time since process start minus the quiet tail. Reached at 40 s
                            // with the last hitch 3 s ago, this gives 37 s.
                            TotalToMenu = (DateTime.UtcNow - _processStart).TotalSeconds -
                                          (now - _menuLastHitch) * _msPerTick / 1000.0;
                        }
                        StartupDone = true;
                        // From zero, so every step since launch up to settling counts as start-up.
                        StartupSteps = LoadSteps.Summarize(0, settleEnd);
                        StartupStepMods = LoadPatches.Summarize(0, settleEnd);
                        startupFinished(this);
                    }
                }
            }

            // --- World load: scene change to the loading screen going away and the world running. ---
            if (_load != null)
            {
                double sceneS = (now - _loadStart) * _msPerTick / 1000.0;
                // Set on the first tick after the scene change, roughly when the scene finished
                // loading.
                if (double.IsNaN(_load.SceneSeconds))
                {
                    _load.SceneSeconds = sceneS;
                }
                if (hitch)
                {
                    _load.Hitches++;
                    _lastHitch = now;
                }

                var player = Player.m_localPlayer;
                if (double.IsNaN(_load.SpawnSeconds) && player != null)
                {
                    _load.SpawnSeconds = sceneS;
                }
                if (!double.IsNaN(_load.SpawnSeconds) && double.IsNaN(_load.ScreenSeconds))
                {
                    // Once the player has spawned, wait for the loading screen to go away.
                    var hud = Hud.instance;
                    bool screenOn = hud != null && hud.m_loadingScreen != null && hud.m_loadingScreen.gameObject.activeSelf;
                    _loadScreenSeen |= screenOn;
                    // A missing Hud is treated as the screen being gone, so the load cannot wait
                    // on it forever.
                    if (!screenOn || hud == null)
                    {
                        _load.ScreenSeconds = sceneS;
                        _settleFrom = now;
                        // Hitches before the screen went away do not delay settling; the quiet
                        // time counts from here at the earliest.
                        if (_lastHitch < _settleFrom)
                        {
                            _lastHitch = _settleFrom;
                        }
                    }
                }
                if (!double.IsNaN(_load.ScreenSeconds))
                {
                    // Finished once frames have stayed under the hitch threshold for that long; giving
                    // up only bounds the wait if the world keeps stalling.
                    double quiet = (now - _lastHitch) * _msPerTick / 1000.0;
                    if (quiet >= SmoothSeconds || sceneS >= GiveUpSeconds)
                    {
                        // Gave up means the 120 s limit was hit while still hitching.
                        _load.GaveUp = quiet < SmoothSeconds;
                        // Equals the screen-gone time when nothing hitched after it.
                        _load.SmoothSeconds = (_lastHitch - _loadStart) * _msPerTick / 1000.0;
                        _load.Steps = LoadSteps.Summarize(_loadStart, now);
                        _load.StepMods = LoadPatches.Summarize(_loadStart, now);
                        WorldLoads.Add(_load);
                        var finished = _load;
                        _load = null;
                        worldLoadFinished(finished);
                    }
                }
                else if (sceneS >= 360.0)
                {
                    // The player never spawned or the loading screen never went away: drop this load
                    // rather than keep waiting for it.
                    _load = null;
                }
            }

            // --- Logout: from the game starting to shut down until the main menu is back. ---
            var game = Game.instance;
            // Checked after the world load block, so a load cut short by this logout is never
            // added to WorldLoads.
            if (_logoutStart == 0 && game != null && game.IsShuttingDown())
            {
                // A logout ends any world load still being timed.
                _logoutStart = now;
                _load = null;
            }
            else if (_logoutStart != 0 && game == null && FejdStartup.instance != null)
            {
                // The logout ends on the first tick where the game object is gone and the menu
                // exists again.
                double secondsOut = (now - _logoutStart) * _msPerTick / 1000.0;
                LastLogoutSteps = LoadSteps.Summarize(_logoutStart, now);
                LastLogoutStepMods = LoadPatches.Summarize(_logoutStart, now);
                _logoutStart = 0;
                Logouts.Add((DateTime.Now.ToString("HH:mm:ss", CultureInfo.InvariantCulture), secondsOut));
                logoutFinished(secondsOut);
            }
        }

        public string StartupLine(string session)
        {
            // The five slowest mods, joined into one quoted field.
            string top = string.Join("; ", Mods.OrderByDescending(m => m.Seconds).Take(5)
                .Select(m => string.Format("{0} {1:0.00}s", m.Name, m.Seconds)));
            return string.Join(",", new[]
            {
                session,
                DateTime.Now.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture),
                Csv.F(LaunchToBepInEx, "0.0"),
                Csv.F(BepInExToMods, "0.0"),
                Csv.F(ModLoading, "0.0"),
                Csv.F(ModsToMenu, "0.0"),
                Csv.F(MenuSettle, "0.0"),
                Csv.F(TotalToMenu, "0.0"),
                Mods.Count.ToString(CultureInfo.InvariantCulture),
                Csv.Q(top),
            }) + "\n";
        }

        public string ModsCsv()
        {
            var sb = new System.Text.StringBuilder("rank,mod,guid,load_s,pct_of_mod_loading\n");
            // A zero total gives every mod 0 percent instead of dividing by zero.
            double total = Mods.Sum(m => m.Seconds);
            int rank = 0;
            foreach (var m in Mods.OrderByDescending(m => m.Seconds))
            {
                sb.Append(++rank).Append(',').Append(Csv.Q(m.Name)).Append(',').Append(Csv.Q(m.Guid)).Append(',')
                  .Append(Csv.F(m.Seconds, "0.000")).Append(',')
                  .Append(Csv.F(total > 0 ? 100 * m.Seconds / total : 0, "0.0")).Append('\n');
            }
            return sb.ToString();
        }

        public static string WorldLine(string session, WorldLoad w, string world, int plugins)
        {
            return string.Join(",", new[]
            {
                session,
                w.When,
                Csv.Q(world),
                Csv.F(w.SceneSeconds, "0.0"),
                Csv.F(w.SpawnSeconds, "0.0"),
                Csv.F(w.ScreenSeconds, "0.0"),
                Csv.F(w.SmoothSeconds, "0.0"),
                w.Hitches.ToString(CultureInfo.InvariantCulture),
                w.GaveUp ? "1" : "0",
                plugins.ToString(CultureInfo.InvariantCulture),
            }) + "\n";
        }

        public List<(string Label, int Count, double Seconds)> LastLogoutSteps = new List<(string, int, double)>();
        public List<(string Step, string Mod, int Calls, double Seconds)> LastLogoutStepMods = new List<(string, string, int, double)>();
        public readonly List<(string When, double Seconds)> Logouts = new List<(string, double)>();

        public const string StartupHeader = "session,date,launch_to_bepinex_s,bepinex_setup_s,mod_loading_s,mods_to_main_menu_s,main_menu_settle_s,total_to_menu_s,mods,slowest_mods\n";
        public const string WorldHeader = "session,time,world,scene_load_s,player_spawned_s,loading_screen_gone_s,hitches_stopped_s,hitches_over_100ms,still_hitching_after_120s,plugins\n";
        public const string LogoutHeader = "session,time,logout_to_main_menu_s\n";
        public const string StepsHeader = "phase,time,step,calls,seconds\n";

        // Where a load's time went: the steps it could time directly. Whatever is left over went on
        // Unity's own loading and work spread over frames.
        public static string StepsCsv(string phase, string when, List<(string Label, int Count, double Seconds)> steps, double phaseSeconds)
        {
            var sb = new System.Text.StringBuilder();
            double sum = 0;
            foreach (var s in steps)
            {
                sum += s.Seconds;
                sb.Append(phase).Append(',').Append(when).Append(',').Append(Csv.Q(s.Label)).Append(',')
                  .Append(s.Count).Append(',').Append(Csv.F(s.Seconds, "0.000")).Append('\n');
            }
            // The remainder row appears only when the phase took longer than its timed steps. A 20
            // s phase with 12 s of steps adds an 8 s row with an empty calls column.
            if (!double.IsNaN(phaseSeconds) && phaseSeconds > sum)
            {
                sb.Append(phase).Append(',').Append(when).Append(",\"Everything else (Unity loading, work spread over frames)\",,")
                  .Append(Csv.F(phaseSeconds - sum, "0.000")).Append('\n');
            }
            return sb.ToString();
        }

        public static void AppendCsv(BackgroundWriter writer, string path, string header, string line)
        {
            // The header is added only when the file does not exist at the time of the call.
            bool exists = System.IO.File.Exists(path);
            writer.Append(path, (exists ? "" : header) + line);
        }
    }
}
