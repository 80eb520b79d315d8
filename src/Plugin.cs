/*
 * Performance monitor plugin for BepInEx. Awake binds the configuration, and Start builds the
 * measuring subsystems and starts FrameLoop, a coroutine that runs after every rendered frame and
 * decides whether that frame counts toward the current capture. Update and OnGUI run the keys,
 * probe hooking, timers, tests and overlay; each adds its own main-thread time to _monitorTicks
 * and may set _heavy, and FrameLoop reads both at the end of the frame and then resets them. A
 * capture lives in Current: StartCapture creates it, FinishCapture writes its files and report,
 * and GoIdle clears it. On a dedicated server every Unity callback hands off to ServerMode and
 * returns at once.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace ValPerfMonitor;

/// <summary>
/// Registers the plugin with BepInEx under the constants below.
/// </summary>
[BepInPlugin(Guid, Name, Version)]
public sealed class Plugin : BaseUnityPlugin
{
    /// <summary>
    /// Also the id of the main Harmony instance and of the load patches; the extra Harmony
    /// instances use ids that extend this prefix.
    /// </summary>
    public const string Guid = "valheimmods.ValPerfMonitor";
    public const string Name = "ValPerfMonitor";
    public const string Version = "1.6.1";

    /// <summary>
    /// Set in Awake, before anything else, so other code can reach the one running plugin.
    /// </summary>
    internal static Plugin Instance;
    internal ManualLogSource Log => Logger;

    internal ModRegistry Registry;
    internal Instrumenter Instrumenter;
    internal UnityCounters Counters;
    internal BackgroundWriter Writer;
    internal GameContext Context = new();
    /// <summary>
    /// The capture being recorded, or null while idle; GoIdle clears it together with
    /// Probe.Recording.
    /// </summary>
    internal Capture Current;
    /// <summary>
    /// FinishCapture appends one entry for each capture that had counted frames, except A/B turns,
    /// which return before this list is touched.
    /// </summary>
    internal readonly List<CaptureResult> Results = new();
    internal Suite Suite;
    internal PlayRecording Play;
    /// <summary>
    /// Ab is the A/B test that is running now and is nulled when it ends or is aborted; LastAb
    /// keeps the most recent one afterwards.
    /// </summary>
    internal AbTest Ab, LastAb;
    /// <summary>
    /// Toast is the one-line message set by ShowToast, paired with ToastUntil; each new toast
    /// replaces the previous one.
    /// </summary>
    internal string  SessionFolder, RootFolder, SessionName, Toast = "";

    internal LoadTimes Loads;
    internal NetworkStats Net;
    internal MemoryTracker Memory;    // per-type object counts and memory, for leak tracking
    internal ServerLink Link;

    /// <summary>
    /// One instance reused by every iteration of FrameLoop instead of allocating a new yield
    /// instruction each frame.
    /// </summary>
    private readonly WaitForEndOfFrame _endOfFrame = new();
    /// <summary>
    /// When non-null, Start, Update and OnDestroy delegate to it and skip everything else.
    /// </summary>
    private ServerMode _server;           // set on a dedicated server

    // Config
    internal ConfigEntry<CaptureMode> CfgStartMode;
    internal ConfigEntry<string> CfgLabel, CfgExclude;
    internal ConfigEntry<OverlayMode> CfgOverlay;
    internal ConfigEntry<bool> CfgCoroutines, CfgNetwork, CfgSplitSpawns;
    internal ConfigEntry<float> CfgSplitSpawnMs;
    internal ConfigEntry<string> CfgExtraMethods, CfgSplitStartupMods;
    internal ConfigEntry<int> CfgSplitStartupSlowest;
    internal ConfigEntry<bool> CfgUnityCallbacks, CfgGameSystems, CfgRecordOnLaunch;
    internal ConfigEntry<bool> CfgSuiteAlloc, CfgSuiteTrace, CfgSuiteHideOverlay;
    internal ConfigEntry<KeyboardShortcut> CfgToggleKey, CfgRestartKey, CfgSuiteKey;
    internal ConfigEntry<KeyboardShortcut> CfgOverlayKey;
    internal ConfigEntry<float> CfgInterval, CfgSummaryInterval, CfgFrameSpikeMs,
        CfgOwnerSpikeMs, CfgOwnerSpikeKb, CfgPatchBudgetMs, CfgTestPatchBudgetMs, CfgWarmup,
        CfgSwitchWarmup, CfgWorldSettle, CfgMonitorExcludeMs,
        CfgSuiteSeconds, CfgBenchmarkSeconds, CfgScale, CfgMemorySeconds,
        CfgLeakSeconds, CfgPlayTiming, CfgPlayAlloc, CfgPlayTrace, CfgPlayCensus;
    internal ConfigEntry<bool> CfgPlayOnLaunch;
    internal ConfigEntry<int> CfgFloodLines, CfgWindowFrames, CfgRows, CfgFontSize, CfgPosX, CfgPosY, CfgMaxTraces;

    // Runtime state
    private Overlay _overlay;
    private Harmony _harmony;
    private InputBlock _input;
    private SafetyGuard _guard;
    internal Alarms Alarms;
    private bool _bridgeWatched;
    private readonly List<string> _runLines = new();
    internal float ToastUntil;
    /// <summary>
    /// A zero value makes the first frame's raw time 0 and keeps it out of every capture.
    /// </summary>
    private long _lastBoundary;         // monotonic end of the previous frame (ZERO = first frame)
    /// <summary>
    /// FrameLoop resets this to its own cost at the end of each frame, and the next frame's Update
    /// and OnGUI add theirs on top.
    /// </summary>
    private long _monitorTicks;         // our own measurement-layer work since then
    private bool _heavy;                // this frame had heavy work of our own (hooking, saving, scanning, reports)
    private bool _lastFrameCounted;     // whether the last frame was counted
    internal long MonitorBytes;               // allocation bytes our own probe work made
    /// <summary>
    /// -1 means no earlier count exists yet, so the first frame reports no change in the number of
    /// objects.
    /// </summary>
    private int _lastObjects = -1;
    /// <summary>
    /// True until the warm-up deadline passes, and also for as long as the instrumenter still has
    /// probes waiting to be attached.
    /// </summary>
    internal bool WarmingUp => Time.realtimeSinceStartup < _warmupUntil ||
        (Instrumenter != null && Instrumenter.Pending > 0);
    /// <summary>
    /// Ready once the settle time has passed since the player appeared, unless the world is still
    /// loading; after 30 s in the world it counts as ready anyway. Example: player appears at 100 s
    /// with a 5 s settle: ready from 105 s, or from 130 s at the latest if loading never ends.
    /// </summary>
    internal bool WorldReady => _worldSince >= 0f &&
        Time.realtimeSinceStartup - _worldSince >= WorldSettleSeconds &&
        (Loads == null || !Loads.WorldLoading || Time.realtimeSinceStartup - _worldSince >= 30f);
    /// <summary>
    /// -1 outside a world; otherwise the seconds left of the settle wait, never below 0. The
    /// world-loading condition of WorldReady is not part of this figure.
    /// </summary>
    internal float WorldReadyIn => _worldSince < 0f ? -1f :
        Mathf.Max(0f, WorldSettleSeconds - (Time.realtimeSinceStartup - _worldSince));
    /// <summary>
    /// Negative settings become 0; before the config is bound it falls back to 5 s.
    /// </summary>
    private float WorldSettleSeconds =>
        Mathf.Max(0f, CfgWorldSettle?.Value ?? 5f);
    internal float WorldSeconds => _worldSince < 0f ? -1f :
        Time.realtimeSinceStartup - _worldSince;
    internal float WarmupLeft => Mathf.Max(0f, _warmupUntil - Time.realtimeSinceStartup);
    /// <summary>
    /// Measured from the moment Start finished setting up, not from game launch.
    /// </summary>
    internal double SessionSeconds => Time.realtimeSinceStartup - _sessionStart;

    private long _awakeTicks;
    /// <summary>
    /// _nextLiveScan starts at float.MaxValue so no live scan can fire before Start sets the real
    /// time; _worldSince is -1 while the player is not in a world.
    /// </summary>
    private float _sessionStart, _nextInterval, _nextSummary, _nextLiveScan = float.MaxValue,
        _nextRescanCheck, _warmupUntil, _worldSince = -1f, _nextMemory;
    /// <summary>
    /// _limiterLogged makes the frame limiter note appear once per session; _wasPending remembers
    /// that the last Drain did work, so warm-up starts on the frame it stops.
    /// </summary>
    private bool _limiterLogged, _wasPending;
    private int _captureNumber, _lastGcCount;
    private bool _autoStartPending;          // wait for a world before the launch recording

    /// <summary>
    /// Records the start time and main thread, switches to server mode if needed, binds every
    /// config entry, and creates the log watch, session check, Harmony instance, registry and
    /// overlay that Start relies on.
    /// </summary>
    private void Awake()
    {
        // Handed to LoadTimes in Start as the reference point for startup timing.
        _awakeTicks = Stopwatch.GetTimestamp();
        Instance = this;
        // Awake runs on Unity's main thread, so this records that thread's id for the probes.
        Probe.MainThreadId = Thread.CurrentThread.ManagedThreadId;

        // A dedicated server runs its own passive mode: no config, keys or overlay here.
        if (ServerMode.Detect())
        {
            // Returning here leaves every config entry and subsystem unset; the other callbacks
            // check _server first and never touch them.
            _server = new ServerMode(this, Config, Logger);
            return;
        }

        // The numbered section names group related entries together in the config file.
        CfgRecordOnLaunch = Config.Bind("1 - General", "Record on launch", true,
            "Start a continuous recording as soon as the game loads. Off = wait until a test is started from the panel.");
        CfgStartMode = Config.Bind("1 - General", "Capture mode on launch", CaptureMode.Timing,
            "Mode for the recording on launch and for Ctrl+F11. Baseline = no hooks, true game speed. " +
            "Timing = CPU time per mod and game system. Allocations = memory allocated per mod (GC " +
            "pressure). Trace = timing plus flame graphs of slow frames.");
        CfgLabel = Config.Bind("1 - General", "Run label", "",
            "Text stored with every capture, e.g. 'all mods' or 'without Seasons'. Shows up in the comparison page.");
        CfgOverlay = Config.Bind("1 - General", "Live overlay", OverlayMode.Off,
            "Live readout shown while you play (no mouse needed): Compact = top mods, Full = graph and full table. " +
            "Costs a little frame time; it is measured and removed.");
        CfgOverlayKey = Config.Bind("1 - General", "Live overlay key",
            new KeyboardShortcut(KeyCode.F11, KeyCode.LeftAlt),
            "Cycles the live overlay: Off -> Compact -> Full.");
        CfgToggleKey = Config.Bind("1 - General", "Test panel key",
            new KeyboardShortcut(KeyCode.F11),
            "Opens / closes the test panel. F11 is unused by Valheim and by the mods in this profile.");
        CfgRestartKey = Config.Bind("1 - General", "Restart capture key",
            new KeyboardShortcut(KeyCode.F11, KeyCode.LeftControl),
            "Ends the current capture (saving its report) and starts a fresh one in the same mode.");
        CfgSuiteKey = Config.Bind("1 - General", "Run full suite key",
            new KeyboardShortcut(KeyCode.F11, KeyCode.LeftShift),
            "Runs Baseline, Timing, Allocations and Trace one after another at the current spot.");
        CfgExclude = Config.Bind("1 - General", "Excluded mod GUIDs", "",
            "Comma-separated plugin GUIDs to leave unmeasured.");

        CfgUnityCallbacks = Config.Bind("2 - Measuring", "Measure mod Update/LateUpdate/FixedUpdate/OnGUI", true,
            "Also time each mod's own Unity callbacks, not only its Harmony patches.");
        CfgCoroutines = Config.Bind("2 - Measuring", "Measure mod coroutines", true,
            "Also time mods' coroutines (code that runs a step at a time across frames). Restart required.");
        CfgExtraMethods = Config.Bind("2 - Measuring", "Extra methods to measure", "",
            "Comma-separated Namespace.Type:Method entries (game or any mod) to time as well, " +
            "so a slow mod method can be split into its parts, e.g. " +
            "HearthBelow.VoxelMagic.VoxelZone:BuildChunkMesh. Read when probes are attached on entering a world.");
        CfgSplitSpawns = Config.Bind("2 - Measuring", "Split slow spawns into parts", true,
            "When an object takes long to spawn, time the startup code (Awake, OnEnable) of every " +
            "script on it and every mod patch on that code from then on, so the slow part is named " +
            "instead of guessed. Shown in slow_objects.csv and perf/slow_objects.");
        CfgSplitSpawnMs = Config.Bind("2 - Measuring", "Split spawns slower than ms", 2f,
            "Objects whose spawn took at least this long get split into parts.");
        CfgNetwork = Config.Bind("2 - Measuring", "Track network messages", true,
            "Count network messages (RPCs) per name and per mod, with their size. Not in Baseline.");
        CfgGameSystems = Config.Bind("2 - Measuring", "Measure game systems", true,
            "Also measure Valheim's own update loops (about 200 methods) so mods can be compared " +
            "against the base game. Restart required.");
        CfgPatchBudgetMs = Config.Bind("2 - Measuring", "Hooking budget ms per frame", 8f,
            "Time per frame spent attaching probes for small top-ups while playing (mods that patch late, " +
            "newly seen kinds of objects). Those frames are never counted.");
        CfgTestPatchBudgetMs = Config.Bind("2 - Measuring", "Fast hooking budget ms per frame", 40f,
            "Used when all probes go on at once (a few seconds after entering a world, and when a test puts " +
            "them back after Baseline) and during tests. Higher = done sooner; the game stutters until " +
            "hooking is done (usually under 10 s). Those frames are never counted.");
        CfgWarmup = Config.Bind("2 - Measuring", "Warm-up after hooking (seconds)", 5f,
            "After probes are attached, frames are not counted for this long: the game compiles each rebuilt " +
            "method the first time it runs, which shows up as short hitches for a few seconds.");
        CfgSwitchWarmup = Config.Bind("2 - Measuring", "Warm-up after mode switch (seconds)", 2f,
            "Switching between modes that keep the same probes needs no recompiling; this just lets the " +
            "switch frame and the first report write settle.");
        CfgWorldSettle = Config.Bind("2 - Measuring", "World settle (seconds)", 5f,
            "After spawning in a world, wait this long before attaching probes so the world finishes loading first.");
        CfgMonitorExcludeMs = Config.Bind("2 - Measuring", "Exclude frames where monitor used more than ms", 1f,
            "Frames where this monitor itself used more main-thread time than this are left out instead of corrected.");
        CfgSplitStartupMods = Config.Bind("6 - Startup split", "Split startup of these mods", "",
            "Comma-separated mod names or GUIDs (as in startup_mods.csv) whose startup is split into their " +
            "own methods on the next launch, e.g. 'RtDOcean, Bestiary'. Results: the log, startup_methods.csv " +
            "and perf/load_times. Adds a little to those mods' startup while on; the timers are removed once " +
            "the main menu has settled.");
        // AcceptableValueRange keeps the value between 0 and 20.
        CfgSplitStartupSlowest = Config.Bind("6 - Startup split", "Split startup of the slowest mods", 0,
            new ConfigDescription("Also split the startup of this many of the slowest mods from the last launch (0 = off).",
                new AcceptableValueRange<int>(0, 20)));
        // The registry reads this once, just below; each new Capture reads it again when it
        // starts.
        CfgWindowFrames = Config.Bind("2 - Measuring", "Overlay window frames", 300,
            new ConfigDescription("Recent frames the overlay averages over. Restart required.", new AcceptableValueRange<int>(60, 3600)));

        CfgInterval = Config.Bind("3 - Logging", "Interval seconds", 10f,
            "How often frames.csv and timeline.csv get a new row.");
        CfgSummaryInterval = Config.Bind("3 - Logging", "Summary rewrite seconds", 60f,
            "How often the summary CSVs are rewritten during a capture (always written when it ends).");
        CfgFrameSpikeMs = Config.Bind("3 - Logging", "Frame spike threshold ms", 50f,
            "Frames slower than this are logged in spikes.csv (and traced in Trace mode).");
        CfgOwnerSpikeMs = Config.Bind("3 - Logging", "Owner spike threshold ms", 2f,
            "A mod or game system over this in one frame counts as a spike for it (Timing/Trace).");
        CfgOwnerSpikeKb = Config.Bind("3 - Logging", "Owner spike threshold KB", 64f,
            "Same, for Allocations mode.");
        CfgMemorySeconds = Config.Bind("3 - Logging", "Memory check every (seconds)", 60f,
            "How often object counts and memory are recorded for leak tracking (memory.csv). Never during timed tests. 0 = off.");
        CfgLeakSeconds = Config.Bind("3 - Logging", "Leak check every (seconds) when not recording", 300f,
            "While nothing is recording, object counts and memory are still checked this often in a world " +
            "(a short stutter each time), so a leak during normal play is noticed: a warning appears when " +
            "game objects or materials keep growing while the world around you does not. 0 = only while recording.");
        CfgFloodLines = Config.Bind("3 - Logging", "Log flood: lines per second", 20,
            new ConfigDescription("Warn (log and on screen) when one message is written more often than this in one second. " +
                "A mod repeating an error every frame costs frame time and fills the log.", new AcceptableValueRange<int>(5, 1000)));
        // Copied now and again on every change, so LogWatch never has to read the config entry
        // itself.
        LogWatch.FloodThreshold = CfgFloodLines.Value;
        CfgFloodLines.SettingChanged += (_, _) => LogWatch.FloodThreshold = CfgFloodLines.Value;
        CfgMaxTraces = Config.Bind("3 - Logging", "Max flame graphs per capture", 40,
            "Trace mode saves at most this many slow frames.");
        // These two entries are bound only so they appear in the config file; the returned entries
        // are not kept, and nothing in this class reads them.
        Config.Bind("3 - Logging", "Keep past session logs", true,
            "On the next launch, save a copy of the previous session's BepInEx log (LogOutput.log) in " +
            "BepInEx\\ValPerfMonitor\\session_logs, named by when that session ended. Includes sessions " +
            "that crashed. Off = BepInEx's usual single log. Needs ValPerfMonitor.Preloader.dll.");
        Config.Bind("3 - Logging", "Days to keep past session logs", 14,
            new ConfigDescription("Saved session logs older than this are deleted. 0 = keep them all.",
                new AcceptableValueRange<int>(0, 365)));

        CfgSuiteSeconds = Config.Bind("4 - Suite", "Seconds per mode", 60f,
            "Measured time per mode in the full suite (warm-up not included).");
        CfgSuiteAlloc = Config.Bind("4 - Suite", "Include Allocations", true, "");
        CfgSuiteTrace = Config.Bind("4 - Suite", "Include Trace", true, "");
        CfgSuiteHideOverlay = Config.Bind("4 - Suite", "Hide live overlay during timed tests", true,
            "Only the one-line status shows while a timed test runs. The overlay itself costs frame time " +
            "and allocates memory; hiding it keeps it out of the measurement.");
        CfgBenchmarkSeconds = Config.Bind("4 - Suite", "Single test seconds", 60f,
            "Length of a single-mode timed test.");
        CfgPlayOnLaunch = Config.Bind("8 - Full play recording", "Full play recording on launch", false,
            "Instead of the usual one-mode recording, record everything while you play: Timing, " +
            "Allocations and Trace take turns in blocks, with a memory census now and then, and " +
            "one combined summary (play_summary.txt in the session folder). Heavier: more stutters " +
            "and lower FPS. Also started from F11 -> Run a test.");
        CfgPlayTiming = Config.Bind("8 - Full play recording", "Timing minutes", 5f,
            "Length of each Timing block (CPU time per mod and game system). 0 = left out.");
        CfgPlayAlloc = Config.Bind("8 - Full play recording", "Allocations minutes", 2f,
            "Length of each Allocations block (garbage per mod). 0 = left out.");
        CfgPlayTrace = Config.Bind("8 - Full play recording", "Trace minutes", 2f,
            "Length of each Trace block (flame graphs of slow frames). 0 = left out.");
        CfgPlayCensus = Config.Bind("8 - Full play recording", "Memory census every (minutes)", 30f,
            "Between blocks, count what keeps memory (a stutter of a few seconds). 0 = off.");

        // Overlay layout values; the overlay is given the plugin and reads them from there.
        CfgRows = Config.Bind("5 - Overlay", "Rows", 15, "");
        CfgFontSize = Config.Bind("5 - Overlay", "Font size", 13, "");
        CfgScale = Config.Bind("5 - Overlay", "Scale", 1f, "Overall overlay scale (for 1440p/4K).");
        CfgPosX = Config.Bind("5 - Overlay", "Position X", 20, "");
        CfgPosY = Config.Bind("5 - Overlay", "Position Y", 80, "");

        // Started once the flood threshold is set, so the threshold applies from the first watched
        // line.
        LogWatch.Start();
        SessionCheck.Running();                       // left at the end = the next launch can tell
        Application.quitting += SessionCheck.Closed;  // an ordinary In-game -> Quit closes it properly

        // Shared by the instrumenter and by network tracking; the other patch groups get their own
        // ids.
        _harmony = new Harmony(Guid);
        LoadSteps.Attach("valheimmods.ValPerfMonitor.loadsteps", Logger);

        // The registry is sized by the overlay window here, before Start loads the plugin list
        // into it.
        Registry = new ModRegistry(CfgWindowFrames.Value);
        _overlay = new Overlay(this);
    }

    /// <summary>
    /// Builds the session folder, writer, registry contents and every measuring subsystem,
    /// calibrates and scans the probes, sets the periodic timers, and starts FrameLoop last, once
    /// everything it reads exists.
    /// </summary>
    private void Start()
    {
        if (_server != null) { _server.Start(); return; }
        // The tool's own setup time is reported as a separate load step, so it is not confused
        // with game or mod startup.
        var setupBegan = Stopwatch.GetTimestamp();
        RootFolder = Path.Combine(Paths.BepInExRootPath, "ValPerfMonitor");
        // Year-month-day_hour-minute-second in the invariant culture, so session folder names sort
        // by time.
        SessionName = DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss", Csv.Inv);
        SessionFolder = Path.Combine(RootFolder, SessionName);
        SessionCheck.RememberFolder(SessionFolder);     // where to send a crash report, if this session doesn't end cleanly
        Writer = new BackgroundWriter(Logger);
        _input = new InputBlock(Logger);
        // Loads earlier runs before any capture, so the first compare page already includes them.
        LoadRunHistory();

        Loads = new LoadTimes(Logger, _awakeTicks);
        Registry.LoadPlugins(typeof(Plugin).Assembly);
        // A failure while reporting on the last session only logs a warning; setup goes on.
        try { SessionCheck.Report(Registry, Logger); }
        catch (Exception ex) { Logger.LogWarning("Could not report on the last session: " + ex.Message); }
        AllocCounter.Init(Logger);
        Counters = new UnityCounters(Logger);

        // Splits on commas, trims each part and drops the empty ones: " a , ,b" gives "a" and "b".
        var exclude = CfgExclude.Value.Split(',').Select(s => s.Trim()).Where(s => s.Length > 0);
        // One guard is created and primed before the instrumenter, spawn parts and load patches
        // receive it.
        var guard = _guard = new SafetyGuard(RootFolder, Logger);
        guard.Prime();
        Instrumenter = new Instrumenter(_harmony, Registry, Logger, typeof(Plugin).Assembly, exclude, guard)
        {
            IncludeCoroutines = CfgCoroutines.Value,
            ExtraMethods = CfgExtraMethods.Value
        };
        // Later edits reach the instrumenter; per the setting's description, the list is read when
        // probes are attached.
        CfgExtraMethods.SettingChanged += (_, _) => Instrumenter.ExtraMethods = CfgExtraMethods.Value;
        ObjectLoads.Attach("valheimmods.ValPerfMonitor.objectloads", Registry, Logger);
        SpawnParts.Init("valheimmods.ValPerfMonitor.spawnparts", Registry, guard, Logger);
        LoadPatches.Init("valheimmods.ValPerfMonitor.loadpatches", Guid, Registry, guard, Logger);
        // Disarmed for now; Tick arms it once the main menu is up.
        LoadPatches.Arm(false);
        SpawnParts.Enabled = CfgSplitSpawns.Value;
        SpawnParts.ThresholdMs = CfgSplitSpawnMs.Value;
        CfgSplitSpawns.SettingChanged += (_, _) => SpawnParts.Enabled = CfgSplitSpawns.Value;
        CfgSplitSpawnMs.SettingChanged += (_, _) => SpawnParts.ThresholdMs = CfgSplitSpawnMs.Value;
        AbTest.CheckLeftover(RootFolder, Logger);
        CpuClock.Init(Logger);
        Net = new NetworkStats(Registry, Logger, join: false);
        Link = new ServerLink(Logger);
        JoinWatch.Attach("valheimmods.ValPerfMonitor.join", Registry, Logger);
        Memory = new MemoryTracker(Registry);
        Alarms = new Alarms(this);
        FirstOpens.Attach("valheimmods.ValPerfMonitor.firstopens", Logger);
        AssetCleanup.CountUnityObjects = true;
        AssetCleanup.Attach("valheimmods.ValPerfMonitor.assetcleanup", Logger);

        // Measures the cost of a probe call for each mode; ChildOverhead is indexed by mode, and
        // StartCapture turns it into the correction the probes subtract.
        Instrumenter.Calibrate();
        var alloc = Instrumenter.ChildOverhead[(int)CaptureMode.Allocations];
        // Warns only when allocations can be counted exactly and one probe call allocates more
        // than 8 bytes.
        if (AllocCounter.Exact && alloc > 8)
        {
            Logger.LogWarning($"Each probe call allocates about {alloc:0} bytes on this runtime. " +
                "Per-mod numbers are corrected for it, " +
                "but it adds garbage collection: use Baseline captures for GC rates.");
        }

        // The first full scan; the two flags decide whether mods' Unity callbacks and the game's
        // own update loops are included.
        int methods = Instrumenter.Scan(CfgUnityCallbacks.Value, CfgGameSystems.Value);
        Logger.LogInfo($"Found {Registry.Visible.Count(m => m.IsPlugin)} plugins, {Instrumenter.PatchedTargets} game methods patched by mods; " +
            $"{methods} methods to measure ({Instrumenter.GameMethods} of them game systems). Logs: {SessionFolder}");
        LoadSteps.Add("ValPerfMonitor setup (this tool, not in normal play)", setupBegan, Stopwatch.GetTimestamp());
        // The periodic timers count from this moment: interval rows and summaries follow their
        // config, the rescan check comes after 15 s, the live scan after 60 s and the first memory
        // check after 30 s.
        _sessionStart = Time.realtimeSinceStartup;
        _nextInterval = _sessionStart + CfgInterval.Value;
        _nextSummary = _sessionStart + CfgSummaryInterval.Value;
        _nextRescanCheck = _sessionStart + 15f;
        _nextLiveScan = _sessionStart + 60f;
        // A scene change brings the next live scan forward to at most 10 s away and tells the load
        // timer which frame boundary the change came after.
        SceneManager.activeSceneChanged += (from, to) =>
        {
            _nextLiveScan = Mathf.Min(_nextLiveScan, Time.realtimeSinceStartup + 10f);
            Loads.OnSceneChanged(to.name, _lastBoundary);
        };
        _nextMemory = _sessionStart + 30f;
        // A baseline, so the first frame does not mistake earlier collections for its own.
        _lastGcCount = GC.CollectionCount(0);
        // Nothing is counted until a capture starts.
        Probe.Recording = false;

        // Only marks the wish; Tick starts the recording once WorldReady is true.
        _autoStartPending = CfgRecordOnLaunch.Value || CfgPlayOnLaunch.Value;
        StartCoroutine(FrameLoop());
    }

    // ---- Frame boundaries: runs after every rendered frame, whatever else the game has installed ----

    private IEnumerator FrameLoop()
    {
        // Converts Stopwatch ticks to milliseconds: at 10,000,000 ticks per second one tick is
        // 0.0001 ms.
        var msPerTick = 1000.0 / Stopwatch.Frequency;
        while (true)
        {
            // Resumes after the frame has been rendered, so the time between two resumes is one
            // whole frame.
            yield return _endOfFrame;
            long now = Stopwatch.GetTimestamp();
            // The loop's own allocations are measured from here and charged to MonitorBytes at the
            // end.
            long allocBefore = AllocCounter.Exact ? Probe.ReadAllocated() : 0;
            // The previous boundary is kept before being overwritten; it is 0 only on the first
            // pass.
            long prevBoundary = _lastBoundary;
            _lastBoundary = now;

            // GC burst tracking: a frame that triggers a collection is where we spent the time
            bool gcFrame = false;
            // A changed generation-0 count means at least one collection happened since the last
            // boundary.
            int gcCount = GC.CollectionCount(0);
            // The memory alarm is not fed while a memory census runs.
            if (MemoryCensus.Running == null)
                Alarms?.FrameMemory(gcCount != _lastGcCount);
            if (gcCount != _lastGcCount)
            {
                gcFrame = true;
            }
            _lastGcCount = gcCount;
            _lastFrameCounted = false;

            // Example: 166,667 ticks at 10,000,000 per second is 16.67 ms; the first pass has no
            // earlier boundary and gives 0.
            float rawMs = prevBoundary != 0 ? (float)((now - prevBoundary) * msPerTick) : 0f;
            // Update and OnGUI of this frame plus the end of the previous loop pass, all of the
            // monitor's own work.
            float monitorMs = (float)(_monitorTicks * msPerTick);

            // Given to the load timer so that frames with the monitor's own heavy work are known
            // to it.
            bool heavyTick = _heavy || WarmingUp || monitorMs > CfgMonitorExcludeMs.Value;
            // Frames in which the bridge ran a command are left out of the capture, and their time
            // is recorded under the command's name.
            bool bridge = Events.TakeBridgeFrame(out var bridgeWhat);
            if (Ab?.Script != null) bridge = false;     // the script is the recording's own doing
            // The bridge time is recorded only while a capture is recording and the frame has a
            // real length.
            if (bridge && Current != null && Probe.Recording && prevBoundary != 0)
                Current.LeftOutForBridge(bridgeWhat, rawMs);
            // A negative count from either frame gives 0; otherwise the absolute change, so 1200
            // then 1180 gives 20.
            int liveObjects = GameContext.LoadedObjects();
            int changeNow = liveObjects >= 0 && _lastObjects >= 0 ? Math.Abs(liveObjects - _lastObjects) : 0;
            _lastObjects = liveObjects;

            // Samples are made only while a capture is recording, and never for the first frame.
            if (prevBoundary != 0 && Current != null && Probe.Recording)
            {
                // A frame counts only if it has no warm-up, no heavy work of the monitor, no
                // bridge command and no open panel, and the monitor stayed under its time limit.
                bool counted = !WarmingUp && !_heavy && !bridge && !_overlay.PanelOpen
                    && monitorMs <= CfgMonitorExcludeMs.Value
                    // A GC that fell in the measurement layer's own work can't be told apart
                    // from the game's; don't count the frame then.
                    && (!gcFrame || (!_heavy && !Writer.Busy));
                // The sample carries the raw and monitor times, whether it counts, and what the
                // game was doing (saving, teleporting, objects changing).
                var sample = new FrameSample
                {
                    RawMs = rawMs, MonitorMs = monitorMs, Counted = counted,
                    Gc = gcFrame, SessionSeconds = SessionSeconds, Context = Context.Short,
                    ObjectsChanged = changeNow,
                    Saving = ZNet.instance != null && ZNet.instance.IsSaving(),
                    Teleporting = Player.m_localPlayer != null && Player.m_localPlayer.IsTeleporting()
                };
                // Also read below by the garbage, A/B and probe-source steps; it stays false when
                // no capture records.
                _lastFrameCounted = counted;
                // Unity counters are sampled only on frames that count.
                if (counted) Counters.Sample();
                var mode = Current.Mode;
                // Spike threshold per mode: KB of allocation in Allocations mode, ms otherwise;
                // the result is null when the frame is no CPU spike.
                var cpuSpike = Current.Stats.EndFrame(in sample, CfgFrameSpikeMs.Value,
                    mode == CaptureMode.Allocations ? CfgOwnerSpikeKb.Value : CfgOwnerSpikeMs.Value);

                // Only Trace mode writes flame graphs, and at most the configured number per
                // capture.
                if (cpuSpike != null && mode == CaptureMode.Trace && Current.TracesWritten < CfgMaxTraces.Value)
                {
                    // Source names are rebuilt only when the number of probe sources has changed.
                    RefreshSourceNames();
                    string trace = Current.QueueTrace(sample.SessionSeconds, prevBoundary, now,
                        cpuSpike.Value.CorrectedMs, _sourceNames);
                    // The trace file is added to the spike just recorded: the last element is
                    // copied out, changed and stored back, which is what makes the change stick if
                    // the element is a value type.
                    var spikes = Current.Stats.PendingSpikes;
                    var s = spikes[spikes.Count - 1];
                    s.TraceFile = trace;
                    spikes[spikes.Count - 1] = s;
                }
            }

            // Given every frame's raw time, counted or not.
            FirstOpens.Frame(rawMs);
            if (Current != null && Current.Mode == CaptureMode.Allocations)
                GarbageConfidence.Frame(_lastFrameCounted && !gcFrame, rawMs);
            Ab?.Frame(_lastFrameCounted && !gcFrame);
            // Per-source data is kept for counted frames; a collection frame is dropped only when
            // the capture drops collection frames.
            Probe.CommitSources(_lastFrameCounted &&
                (!gcFrame || Current == null || !Current.Stats.DropsGcFrames));
            // Per-frame probe data is cleared for every frame, kept or not.
            Probe.ClearFrame();

            // Reset once this frame's decision has been made; work from here on marks the next
            // frame.
            _heavy = false;

            // asset cleanup: a cleanup pause marks the frame, so it doesn't get counted.
            if (prevBoundary != 0 && AssetCleanup.Frame(rawMs, Time.frameCount))
                _heavy = true;

            // load times: menu, world spawn, logout.
            if (prevBoundary != 0)
            {
                // Errors are caught and logged at debug level; an unhandled exception would end
                // this coroutine and stop all frame measuring.
                try { Loads.Tick(now, rawMs, heavyTick, StartupTimed, WorldLoadTimed, LogoutTimed); }
                catch (Exception ex) { Logger.LogDebug("Load timing: " + ex.Message); }
            }

            // Starts the next frame's monitor total with this pass's own cost.
            _monitorTicks = Stopwatch.GetTimestamp() - now;
            if (AllocCounter.Exact) MonitorBytes += Probe.ReadAllocated() - allocBefore;
        }
    }

    // ---- Per-frame work outside the measured range (keys, hooking, timers, overlay) ----

    private void Update()
    {
        // On a dedicated server only the server mode ticks.
        if (_server != null) { _server.Tick(); return; }
        // Null until Start has built it, and nothing below can run without it.
        if (Instrumenter == null) return;
        long start = Stopwatch.GetTimestamp();
        long allocBefore = AllocCounter.Exact ? Probe.ReadAllocated() : 0;
        // An exception in Tick is logged; the time it took is still added to the monitor total.
        try { Tick(); }
        catch (Exception ex) { Logger.LogError(ex); }
        _monitorTicks += Stopwatch.GetTimestamp() - start;
        if (AllocCounter.Exact) MonitorBytes += Probe.ReadAllocated() - allocBefore;
    }

    /// <summary>
    /// Runs each frame in a fixed order: keys, world state, auto-start, load patches, probe
    /// hooking, periodic checks, tests, then file timers. Any step with heavy work sets _heavy so
    /// FrameLoop leaves the frame out.
    /// </summary>
    private void Tick()
    {
        // ---- Keys ----
        if (CfgSuiteKey.Value.IsDown()) { if (Suite != null) StopTest(); else StartTimed(true, CaptureMode.Timing); }
        else if (CfgRestartKey.Value.IsDown()) RestartCapture();
        else if (CfgOverlayKey.Value.IsDown()) SetOverlay((OverlayMode)(((int)CfgOverlay.Value + 1) % 3));
        else if (CfgToggleKey.Value.IsDown()) SetPanel(!_overlay.PanelOpen);

        // ---- World state: spawning into a world starts the settle wait; leaving one (logout or
        // death) stops a running test ----
        bool inWorld = Player.m_localPlayer != null && ZNetScene.instance != null;
        // Not in a world: if the player had been in one and a test runs, that test is stopped and
        // what was recorded is kept.
        if (!inWorld)
        {
            if (_worldSince >= 0 && TestRunning != null)
            {
                Logger.LogInfo($"Left the world (logout or death) during {TestRunning}: stopped.");
                StopTest(userStop: false);
                ShowToast("Left the world: the test was stopped; what was recorded is saved.", 8f);
            }
            // -1 restarts the settle wait the next time the player appears.
            _worldSince = -1f;
        }
        else if (_worldSince < 0) _worldSince = Time.realtimeSinceStartup;

        // Fires once: a full play recording if that setting is on, otherwise a capture in the
        // launch mode.
        if (_autoStartPending && WorldReady)
        {
            _autoStartPending = false;
            if (CfgPlayOnLaunch.Value) StartPlay();
            else
            {
                StartCapture(CfgStartMode.Value, CfgLabel.Value);
                ShowToast($"ValPerfMonitor: recording {Current?.Mode}. F11 opens the test panel.", 8f);
            }
        }

        // ---- Load patches are armed once the main menu is up ----
        if (!LoadPatches.Armed && FejdStartup.instance != null && ZNet.instance == null
            && LoadPatches.Arm(true)) _heavy = true;

        // ---- Probe attachment: big rounds use the fast budget; small top-ups use the playing budget ----
        float patchBudget = Instrumenter.FullRound || Suite != null || Ab != null
            ? Mathf.Max(CfgPatchBudgetMs.Value, CfgTestPatchBudgetMs.Value) : CfgPatchBudgetMs.Value;
        // True while probes were attached this frame; the first frame with nothing left starts the
        // full warm-up.
        if (Instrumenter.Drain(patchBudget))
        {
            _heavy = true;
            _wasPending = true;
        }
        else if (_wasPending)
        {
            _wasPending = false;
            BeginWarmup();
        }
        // Spawn splitting waits until all probes are on, no test runs and the capture is not
        // Baseline.
        if (Instrumenter.Pending == 0 && TestRunning == null && (Current == null || Current.Mode != CaptureMode.Baseline))
        {
            if (SpawnParts.Drain(patchBudget)) _heavy = true;
        }

        float clockNow = Time.realtimeSinceStartup;
        JoinWatch.Running?.Tick(this);
        Link.Frame(this);
        Alarms.Tick();
        RelogTest.Running?.Tick(this, inWorld);

        // Every 15 s: keep trying to watch the bridge until that succeeds, and rescan when the set
        // of mod patches has changed since probes went on.
        if (clockNow >= _nextRescanCheck)
        {
            if (!_bridgeWatched) _bridgeWatched = Events.WatchBridge(new Harmony("valheimmods.ValPerfMonitor.events"), Logger);   // another agent may already be in by now
            _nextRescanCheck = clockNow + 15f;
            if (Instrumenter.Hooked && Instrumenter.Pending == 0 && Instrumenter.PatchSetChanged())
            {
                _heavy = true;
                int found = Instrumenter.Scan(false, false);
                if (found > 0) Logger.LogInfo($"Rescan found {found} new mod methods to measure.");
            }
        }

        // New mod objects can appear in any scene
        bool scanning = clockNow >= _nextLiveScan && Instrumenter.Pending == 0 && Instrumenter.Hooked;
        bool recording = Current != null;
        // While recording, memory is checked at the memory interval; otherwise at the leak
        // interval, and only in a world that has finished loading. A zero interval turns that case
        // off.
        bool checkMemory = clockNow >= _nextMemory && (recording ? CfgMemorySeconds.Value > 0 : CfgLeakSeconds.Value > 0 && inWorld && !Loads.WorldLoading);

        // One pass over what is loaded serves the instrumenter and the memory tracker.
        if ((scanning && recording || checkMemory) && TestRunning == null)
        {
            _heavy = true;
            UnityEngine.Object[] loaded = null;
            // If listing fails, the list stays null and is passed on as such.
            try { loaded = Resources.FindObjectsOfTypeAll(typeof(MonoBehaviour)); }
            catch (Exception e) { Logger.LogDebug("Could not list live objects: " + e.Message); }

            if (scanning)
            {
                _nextLiveScan = clockNow + 60f;
                int found = Instrumenter.ScanLiveBehaviours(loaded);
                if (found > 0) Logger.LogInfo($"Found {found} more methods to measure on newly loaded objects.");
            }
            if (checkMemory)
            {
                // Never sooner than 10 s: a setting of 5 gives 10.
                _nextMemory = clockNow + Mathf.Max(10f, recording ? CfgMemorySeconds.Value : CfgLeakSeconds.Value);
                Context.Sample(full: false);
                var memSample = Memory.Take(loaded, SessionSeconds, Context, Counters);
                Memory.Write(Writer, SessionFolder, memSample);
                Alarms.CheckLeak(memSample, Memory.Samples);
            }
        }

        // Each running test or play recording advances by one step per frame.
        Suite?.Tick(this);
        Ab?.Tick(this);
        Play?.Tick(this, inWorld);

        // Object costs use the larger of the two hooking budgets and call back when done.
        var oc = ObjectCosts.Running;
        if (oc != null)
        {
            if (oc.Tick(Mathf.Max(CfgPatchBudgetMs.Value, CfgTestPatchBudgetMs.Value))) _heavy = true;
            if (oc.Done) ObjectCostsFinished(oc);
        }

        // Counting every live object is a multi-frame hitch.
        var mc = MemoryCensus.Running;
        if (mc != null)
        {
            mc.Tick();            // the counting is the hitch; this is just where it is triggered from
            _heavy = true;        // so a frame the game spends counting is left out of the measured range
            if (mc.Done) MemoryCensusFinished(mc);
        }

        // Interval rows are written only while recording; the timer advances either way, at least
        // 1 s.
        if (clockNow >= _nextInterval)
        {
            _nextInterval = clockNow + Mathf.Max(1f, CfgInterval.Value);
            if (Current != null)
            {
                _heavy = true;
                Context.Sample(full: true);
                Current.WriteInterval(SessionSeconds, Context);
            }
        }
        // Summaries are rewritten at least 5 s apart, and the frame is marked heavy even when
        // nothing is recording.
        if (clockNow >= _nextSummary)
        {
            _nextSummary = clockNow + Mathf.Max(5f, CfgSummaryInterval.Value);
            _heavy = true;
            Current?.WriteSummaries();
        }
    }

    /// <summary>
    /// Draws the overlay, hidden during a suite if configured, and charges its time and allocations
    /// to the monitor.
    /// </summary>
    private void OnGUI()
    {
        if (_overlay == null) return;
        long start = Stopwatch.GetTimestamp();
        long allocBefore = AllocCounter.Exact ? Probe.ReadAllocated() : 0;
        _overlay.OnGUI(Suite != null && CfgSuiteHideOverlay.Value);
        _monitorTicks += Stopwatch.GetTimestamp() - start;
        if (AllocCounter.Exact) MonitorBytes += Probe.ReadAllocated() - allocBefore;
    }

    // ---------------------------------------------------------------- Recording control

    /// <summary> Full settle time after attaching (and after Baseline detaches), for the slow rounds. </summary>
    internal void BeginWarmup() => _warmupUntil = Mathf.Max(_warmupUntil,
        Time.realtimeSinceStartup + Mathf.Max(0f, CfgWarmup.Value));

    /// <summary> Short settle after switches that keep the same probes (nothing is recompiled). </summary>
    internal void BeginShortWarmup() => _warmupUntil = Mathf.Max(_warmupUntil,
        Time.realtimeSinceStartup + Mathf.Max(0f, CfgSwitchWarmup.Value));

    /// <summary>
    /// Only Allocations needs anything extra: an allocation counter on this runtime.
    /// </summary>
    internal bool CanUse(CaptureMode mode) => mode != CaptureMode.Allocations || AllocCounter.Available;

    /// <summary>
    /// Falls back to Timing if Allocations is unavailable, refuses non-Baseline modes before the
    /// world is ready, finishes the previous capture, sets the probes to the new mode, and starts a
    /// fresh capture with a short settle.
    /// </summary>
    internal void StartCapture(CaptureMode mode, string label)
    {
        if (!CanUse(mode))
        {
            Logger.LogWarning("Allocations mode is not available on this runtime; staying in Timing.");
            mode = CaptureMode.Timing;
        }

        // Captures that measure mods never start before the world has settled: the hitches
        // and allocations from loading would look like mod cost.
        if (mode != CaptureMode.Baseline && !WorldReady)
        {
            // A suite that tries to start a mode too early is cancelled along with it.
            Suite = null;
            ShowToast(_worldSince < 0 ? "Load into a world first: tests that measure mods start once the world is loaded."
                                      : $"The world is still settling; try again in {WorldReadyIn:0} s.", 8f);
            return;
        }
        if (WorldReady) _autoStartPending = false;    // so the launch auto-start won't start over it
        // The old capture is saved before hooks change, so its numbers only cover its own mode.
        FinishCapture();
        _heavy = true;

        if (mode == CaptureMode.Baseline)
        {
            // Baseline takes all probes off and stops network tracking.
            Instrumenter.Unhook();          // unpatching is a cheap bulk operation, no long hitch
            Net.Attached = false;
        }
        else if (!Instrumenter.Hooked)
        {
            // Coming back from Baseline: probes go back on and what is live is adopted first.
            Instrumenter.Rehook();
            Instrumenter.ScanLiveBehaviours();     // adopts what's live, then the rest trickles in
            _nextLiveScan = Time.realtimeSinceStartup + 60f;
        }
        // "Live behaviours" even when everything is already attached, so newly loaded objects
        // are picked up before the next 60 s scan
        else if (Instrumenter.Pending == 0)
        {
            Instrumenter.ScanLiveBehaviours();
            _nextLiveScan = Time.realtimeSinceStartup + 60f;
        }
        // Network tracking is attached for every mode except Baseline when its setting is on.
        if (mode != CaptureMode.Baseline && CfgNetwork.Value) Net.Attach(_harmony);

        if (!_limiterLogged) { _limiterLogged = true; LogFrameLimiter(); }

        // The loop keeps running in Baseline mode and after hooking; counting only starts with a capture
        Probe.Mode = mode;
        // Per-call overhead in fixed point with a factor of 1024: an overhead of 0.5 becomes 512;
        // Baseline has no probes, so 0.
        Probe.ChildOverheadFx = mode == CaptureMode.Baseline
            ? 0
            : (long)(Instrumenter.ChildOverhead[(int)mode] * 1024);
        Probe.ClearFrame();
        GarbageConfidence.ResetRate();
        // Capture numbers rise by one for each capture started this session.
        Current = new Capture(++_captureNumber, mode, label, SessionFolder, Registry, Instrumenter,
            Counters, Writer, Net, CfgWindowFrames.Value);
        Current.LogBefore = LogWatch.Instance?.Snapshot();
        Probe.Recording = true;
        MonitorBytes = 0;
        Context.Sample(full: true);
        _warmupUntil = 0f;      // the first settle counts on what was just attached
        BeginShortWarmup();     // small settle for the avoidable part (display switch, first report write)
        // The first interval row comes one full interval after the start, at least 1 s.
        _nextInterval = Time.realtimeSinceStartup + Mathf.Max(1f, CfgInterval.Value);
        Logger.LogInfo($"Capture {Current.Number} started: {mode}" + (Current.Label.Length > 0 ? $" ({Current.Label})" : "") + ".");
    }

    /// <summary>
    /// Stores the new mode; turning the overlay on from Off also starts a Timing recording if
    /// nothing is recording or running and the world is ready.
    /// </summary>
    internal void SetOverlay(OverlayMode mode)
    {
        bool started = CfgOverlay.Value == OverlayMode.Off;
        CfgOverlay.Value = mode;    // the setter saves
        // Turning it on from off starts a continuous Timing capture unless something is already
        // running: the overlay reports a capture's current rates.
        if (mode != OverlayMode.Off && started && Current == null && Suite == null && Play == null && WorldReady)
        {
            StartContinuous(CaptureMode.Timing);
            if (Current != null) ShowToast($"Live overlay: {mode}. Started a Timing recording for it (F11 → Stop ends it).", 4f);
        }
        else ShowToast($"Live overlay: {mode}", 2f);
    }

    /// <summary>
    /// Stops any A/B test, suite or play recording, then starts again in the current mode, or in
    /// the launch mode when idle.
    /// </summary>
    internal void RestartCapture()
    {
        AbortAb();
        Suite = null;
        StopPlay("a new recording was started");
        StartCapture(Current?.Mode ?? CfgStartMode.Value, CfgLabel.Value);
    }

    /// <summary>Full play recording runs until you stop it: everything, in rotation.</summary>
    internal void StartPlay()
    {
        AbortAb();
        Suite = null;
        StopPlay("restarted");
        FinishCapture();
        GoIdle();
        _autoStartPending = false;
        Play = new PlayRecording(this);
        Logger.LogInfo($"Full play recording started: {Play.Describe()}. Summary: {Path.Combine(SessionFolder, "play_summary.txt")}");
        ShowToast($"Full play recording: Timing, Allocations and Trace take turns while you play. Expect some stutter. F11 -> Stop ends it.", 10f);
    }

    /// <summary>
    /// Play is cleared before the last block is finished, so FinishCapture skips its
    /// Play?.BlockFinished call for that block; the summary is then written and up to 40 non-empty
    /// lines are logged.
    /// </summary>
    internal void StopPlay(string why)
    {
        var p = Play;
        if (p == null) return;
        Play = null;
        // A block still recording is finished first.
        if (Current != null && Current.PlayBlock) { FinishCapture(); GoIdle(); }
        p.Write(this);
        Logger.LogInfo($"Full play recording ended ({why}):");
        foreach (var line in p.Summary(this).Where(x => x.Length > 0).Take(40)) Logger.LogInfo("  " + line);
        Logger.LogInfo("  Full summary: " + Path.Combine(SessionFolder, "play_summary.txt"));
    }

    /// <summary>A recording that runs until Stop.</summary>
    internal void StartContinuous(CaptureMode mode)
    {
        AbortAb();
        Suite = null;               // another mode named while a suite runs cancels that suite
        StopPlay("a continuous recording was started");
        StartCapture(mode, CfgLabel.Value);
        if (Current != null) ShowToast($"Recording {Current.Mode} until you stop it (F11 → Stop).", 8f);
    }

    /// <summary>A recording that runs until Stop, with the given label (its name in the
    /// comparison page and in runs.csv).</summary>
    internal void StartLabelled(CaptureMode mode, string label)
    {
        AbortAb();
        Suite = null;
        StopPlay("a labelled recording was started");
        StartCapture(mode, label);
        if (Current != null)
            ShowToast($"Recording {Current.Mode}" + (Current.Label.Length > 0 ? $" ({Current.Label})" : "") + " until it is stopped.", 4f);
    }


    /// <summary> One mode measured for the configured time, or the ordered full suite. </summary>
    internal void StartTimed(bool fullSuite, CaptureMode mode, string label = null, float seconds = 0)
    {
        if (!WorldReady)
        {
            ShowToast(_worldSince < 0 ? "Load into a world first: tests start once the world is loaded."
                                      : $"The world is still settling; try again in {WorldReadyIn:0} s.", 8f);
            return;
        }
        AbortAb();
        var modes = new List<CaptureMode>();
        // A single test in a mode this runtime can't use runs as Timing.
        if (!fullSuite) modes.Add(CanUse(mode) ? mode : CaptureMode.Timing);
        else
        {
            modes.Add(CaptureMode.Baseline);
            modes.Add(CaptureMode.Timing);
            if (CfgSuiteAlloc.Value && AllocCounter.Available) modes.Add(CaptureMode.Allocations);
            if (CfgSuiteTrace.Value) modes.Add(CaptureMode.Trace);
        }
        // Zero or negative seconds mean the configured length for a suite or a single test.
        if (seconds <= 0) seconds = fullSuite ? CfgSuiteSeconds.Value : CfgBenchmarkSeconds.Value;
        Suite = new Suite(modes, seconds, label ?? CfgLabel.Value, !fullSuite);
        Logger.LogInfo($"{(fullSuite ? "Suite" : "Test")} started: {string.Join(" -> ", modes)}, {Suite.Seconds:0} s each.");
        Suite.Begin(this);
    }

    /// <summary>Ends the running test or suite (and any A/B test) at the current frame.</summary>
    internal void StopTest(bool userStop = true)
    {
        bool playOwnsCensus = Play != null && Play.OwnsCensus;   // a census the full play recording started
        // Evaluated before AbortAb clears these. When playOwnsCensus is set, a running census does
        // not count as a test, so a user stop ends the play recording instead.
        bool testRunning = Suite != null || Ab != null || ObjectCosts.Running != null
            || (MemoryCensus.Running != null && !playOwnsCensus);
        AbortAb();
        Suite = null;
        FinishCapture();
        GoIdle();
        // With a test running, the stop ends only that test and any play recording carries on.
        if (Play != null && userStop && !testRunning)
        {
            StopPlay("stopped");
            ShowToast("Full play recording stopped and saved. Summary: play_summary.txt in the session folder.", 10f);
        }
        else ShowToast(testRunning
            ? "Test stopped early; what was recorded is saved." + (Play != null ? " The full play recording carries on." : "")
            : "Recording stopped and saved.", 8f);
    }

    /// <summary>Opens or closes the panel and releases the mouse for it.</summary>
    internal void SetPanel(bool open)
    {
        if (open == _overlay.PanelOpen) return;
        _overlay.PanelOpen = open;
        _input.Set(open);
        _heavy = true;
        if (open) _overlay.Refresh();
    }

    /// <summary>
    /// What limits the frame rate: with vsync on or a FPS cap, FPS stays put and all mod savings
    /// only appear as CPU ms per frame.
    /// </summary>
    internal static string FrameLimiter()
    {
        try
        {
            int vs = QualitySettings.vSyncCount, cap = Application.targetFrameRate;
            if (vs > 0) return $"vsync on ({vs})";
            if (cap > 0) return $"{cap} FPS cap";
            return "uncapped";
        }
        catch { return "unknown"; }
    }

    private void LogFrameLimiter()
    {
        var limiter = FrameLimiter();
        // Nothing is logged when the frame rate is uncapped.
        if (limiter == "uncapped") return;
        Logger.LogInfo($"Frame limiter: {limiter}. While the game runs at its cap, FPS can't show CPU savings; " +
            "compare CPU ms per frame instead (Valheim graphics settings: set FPS limit to unlimited and vsync off for the clearest results).");
    }

    /// <summary>
    /// Replaces any toast still showing.
    /// </summary>
    internal void ShowToast(string text, float seconds = 8f)
    {
        Toast = text;
        ToastUntil = Time.realtimeSinceStartup + seconds;
    }

    /// <summary>
    /// Backslashes become forward slashes for the file URL; a failure to open is ignored.
    /// </summary>
    internal static void OpenPath(string path)
    {
        try { Application.OpenURL("file:///" + path.Replace('\\', '/')); } catch { /* ignore */ }
    }

    // ---------------------------------------------------------------- Capture finish + automation

    internal void FinishCapture()
    {
        var c = Current;
        // Finished is set first, so a second call for the same capture returns at once.
        if (c == null || c.Finished) return;
        c.Finished = true;
        _heavy = true;
        Context.Sample(full: true);
        c.WriteInterval(SessionSeconds, Context);
        c.WriteSpikes();
        c.WriteSummaries();
        // The CSV files above are still written; only the report and everything after it are
        // skipped.
        if (c.Stats.TotFrames == 0)
        {
            Logger.LogInfo($"Capture {c.Number} ended with no counted frames; no report written.");
            return;
        }

        GarbageConfidence.TakeTiming(c);
        var json = Report.CaptureJson(c, SessionName, Registry, Instrumenter, Counters, Context);
        // Monitoring overhead for this capture (totals, excluded from all CPU/GC/FPS numbers)
        json = json.Insert(json.Length - 1,
            ",\"monitorKbPerMin\":" + Csv.JNum(MonitorBytes / 1024.0 / Math.Max(1.0, c.MeasuredSeconds) * 60.0, "0.0"));
        string title = $"{c.Mode} {c.Number}" + (c.Label.Length > 0 ? " " + c.Label : "");
        string html = Report.CaptureHtml(json, title);
        Writer.Write(Path.Combine(c.Folder, "report.html"), html);

        // A/B turns get a report only, with no run history, result entry or log summary.
        if (c.AbTurn)
        {
            Logger.LogInfo($"Capture {c.Number} (A/B turn) saved: {Path.Combine(c.Folder, "report.html")}");
            return;
        }

        // Play blocks stay out of runs.csv, runs.jsonl and the compare page.
        if (!c.PlayBlock)
        {
            string relFolder = Path.Combine(SessionName, Path.GetFileName(c.Folder)).Replace('\\', '/');
            string runsPath = Path.Combine(RootFolder, "runs.csv");
            RunStamp.UpgradeHeader(runsPath, Report.RunCsvHeader);
            // A header is written only when no history was loaded and the file is missing.
            bool needHeader = _runLines.Count == 0 && !File.Exists(runsPath);
            Writer.Append(runsPath, (needHeader ? Report.RunCsvHeader : "") + Report.RunCsvLine(c, SessionName, Registry, Context, relFolder));
            string runJson = Report.RunJson(c, SessionName, Registry, Context, relFolder);
            _runLines.Add(runJson);
            Writer.Append(Path.Combine(RootFolder, "runs.jsonl"), runJson + "\n");
            // The compare page is rewritten with every run line, old and new.
            Writer.Write(Path.Combine(RootFolder, "compare.html"), Report.CompareHtml(_runLines));
        }

        Report.Summary s = Report.Summarize(c.Stats);
        // The first non-game owner row is named as the top cost; Baseline has no per-owner
        // numbers.
        var worst = c.Mode == CaptureMode.Baseline ? null : c.OwnerRows().FirstOrDefault(r => !r.Mod.IsGame);
        Results.Add(new CaptureResult
        {
            Number = c.Number, Mode = c.Mode, Label = c.Label, Seconds = c.MeasuredSeconds,
            Fps = s.Fps, Fps1Low = s.Fps1Low, ModsPerFrame = c.Mode == CaptureMode.Baseline ? double.NaN : s.Mods,
            Unit = c.Stats.Unit,
            Top = worst == null ? "" : $"{worst.Mod.Name} ({worst.Avg:0.000} {c.Stats.Unit})",
            Report = Path.Combine(c.Folder, "report.html")
        });

        Logger.LogInfo($"Capture {c.Number} ({c.Mode}) saved: {s.Fps:0.0} FPS, 1% low {s.Fps1Low:0.0}, " +
            $"{c.Stats.TotFrames} frames, report: {Path.Combine(c.Folder, "report.html")}");
        // The first five non-game rows go to the log; in Allocations mode each gets its confidence
        // note.
        if (c.Mode != CaptureMode.Baseline)
        {
            bool alloc = c.Mode == CaptureMode.Allocations;
            foreach (var row in c.OwnerRows().Where(r => !r.Mod.IsGame).Take(5))
                Logger.LogInfo($"  {row.Avg,8:0.000} {c.Stats.Unit}/frame  {row.Mod.Name}" +
                    (alloc ? "  [" + GarbageConfidence.ForMod(c.Mode, Registry.Sources.Where(x => x != null && x.Mod == row.Mod), row.Avg) + "]" : ""));
            // The confidence statement above is per row; for a whole capture it is this one.
            if (alloc) Logger.LogInfo("  " + GarbageConfidence.Explain);
        }
        // Errors logged during the capture, with a rate and the source with the most.
        var logs = LogWatch.ForCapture(c, Registry);
        if (logs.errors > 0)
            Logger.LogInfo($"  Errors in the log during this capture: {logs.errors} ({logs.perMinute:0.0} per minute), " +
                $"most from {logs.worst}. Details: perf/log_errors or {Path.Combine(SessionFolder, "log_errors.csv")}");
        WriteLogErrors();
        // Play blocks save slow objects now and report to the play recording, if one is still set.
        if (c.PlayBlock)
        {
            WriteSlowObjects();     // sessions that crash in one block still lose nothing
            Play?.BlockFinished(c, this);
        }
        // Lines written during the capture per minute, with at least 1 s as the time: 300 lines in
        // 30 s is 600 per minute.
        var lines = (LogWatch.Instance?.Lines ?? 0) - c.LogLinesAtStart;
        var logMinutes = Math.Max(1.0 / 60, (DateTime.Now - c.Started).TotalMinutes);
        if (LogWatch.Timed && lines > 0)
            Logger.LogInfo($"  Log: {lines / logMinutes:0} lines per minute; writing them took " +
                $"{LogWatch.TicksToMs(LogWatch.MainThreadTicks - c.LogTicksAtStart) / logMinutes:0.0} ms " +
                "of main-thread time per minute (Unity's own cost for building errors comes on top).");
        // At most six bridge commands, slowest first.
        if (c.BridgeLeftOut.Count > 0)
            Logger.LogInfo("  Frames left out because ValAgentBridge ran a command in them: " +
                string.Join(", ", c.BridgeLeftOut.OrderByDescending(k => k.Value.MaxMs).Take(6)
                    .Select(k => $"{k.Key} {k.Value.Frames}x (slowest {k.Value.MaxMs:0} ms)")));
        if (c.Stats.SpikeCount > 0)
            Logger.LogInfo($"  Slow frames: {c.Stats.SpikeCount} ({string.Join(", ", c.Stats.CauseCounts.OrderByDescending(k => k.Value).Select(k => $"{k.Value} {k.Key}"))})");
        // The busiest network messages, by name and by the mod that sent them
        {
            // The three busiest messages, with calls per second over the network seconds, taken as
            // at least 1.
            var topNet = c.Net.Top(3).ToList();
            if (topNet.Count > 0)
                Logger.LogInfo("  Busiest network messages: " + string.Join(", ", topNet.Select(e =>
                    $"{e.Name} ({(e.SentCalls + e.RecvCalls) / Math.Max(1.0, c.NetSeconds):0.0}/s" +
                    (e.Owner.Length > 0 ? ", " + e.Owner : "") + ")")));
        }
    }

    /// <summary>What the world's new objects cost while they loaded, and which scripts were on it.</summary>
    internal void WriteSlowObjects()
    {
        if (ObjectLoads.Objects == 0) return;
        Writer.Write(Path.Combine(SessionFolder, "slow_objects.csv"), ObjectLoads.Csv(100));
        var slowest = ObjectLoads.Top(5, byMax: true).Where(r => r.MaxMs >= 10).ToList();
        if (slowest.Count == 0) return;
        Logger.LogInfo($"  Slowest objects to spawn ({ObjectLoads.Objects} spawned this session; worst single one, average):");
        foreach (var r in slowest)
        {
            Logger.LogInfo($"  {r.MaxMs,7:0.0} ms  {r.Prefab} (avg {r.AvgMs:0.00} ms x{r.Count})" +
                (r.ModHint.Length > 0 ? " [scripts from: " + r.ModHint + "]" : ""));
            if (r.SplitSpawns > 0)
                Logger.LogInfo($"           split over {r.SplitSpawns} spawns: Unity creating the object and unsplit game code " +
                    $"{r.OtherAvgMs:0.000} ms; {ObjectLoads.PartsText(r, 4)}");
        }
    }

    /// <summary>Rewrites log_errors.csv when the log has errors or warnings.</summary>
    internal void WriteLogErrors()
    {
        // Nothing is written when there is no watcher or writer, or no errors and warnings.
        var lw = LogWatch.Instance;
        if (lw == null || Writer == null || lw.Errors + lw.Warnings == 0) return;
        Writer.Write(Path.Combine(SessionFolder, "log_errors.csv"), lw.Csv(Registry));
    }

    /// <summary>The slowest steps of a group, with their mods' patch time, to the log.</summary>
    private void LogSteps(string title, List<(string Name, int Calls, double Seconds)> steps,
        List<(string Step, string Mod, int Calls, double Seconds)> mods = null)
        => LogSteps(Logger, title, steps, mods);

    /// <summary>
    /// Takes the first six steps of at least 0.05 s in the order given; steps of 0.5 s or more also
    /// get their mod patch time split out. Example: a 1.2 s step with patches of 0.3 s and 0.1 s
    /// shows 0.4 s for the patches and 0.8 s for the game's own code.
    /// </summary>
    internal static void LogSteps(ManualLogSource log, string title, List<(string Name, int Calls, double Seconds)> steps,
        List<(string Step, string Mod, int Calls, double Seconds)> mods = null)
    {
        // The ones worth looking at: enough time to be an actual cost
        var slowSteps = steps.Where(s => s.Seconds >= 0.05).Take(6).ToList();
        if (slowSteps.Count == 0) return;
        log.LogInfo($"  {title} (slowest; each includes the mod patches on it):");
        foreach (var s in slowSteps)
        {
            log.LogInfo($"  {s.Seconds,7:0.00} s  {s.Name}" + (s.Calls > 1 ? $" ({s.Calls} times)" : ""));
            // Inside the patches: who patched it, how long, and the game's own code after theirs.
            if (mods != null && s.Seconds >= 0.5)
            {
                var split = mods.Where(m => m.Step == s.Name).ToList();
                if (split.Count == 0) continue;
                double patchSeconds = split.Sum(m => m.Seconds);
                var parts = string.Join(", ", split.Where(m => m.Seconds >= 0.01).Take(6).Select(m => $"{m.Mod} {m.Seconds:0.00} s"));
                log.LogInfo($"             mods' patches {patchSeconds:0.00} s" +
                    (parts.Length > 0 ? $" ({parts}" + (split.Count(m => m.Seconds >= 0.01) > 6 ? ", ..." : "") + ")" : "") +
                    $"; the game's own code {Math.Max(0, s.Seconds - patchSeconds):0.00} s");
            }
        }
    }

    /// <summary>One step group as part of its phase, plus the mod patches inside it, in the files.</summary>
    private void WriteSteps(string phase, List<(string Name, int Calls, double Seconds)> steps, double phaseSeconds,
        List<(string Step, string Mod, int Calls, double Seconds)> mods = null)
    {
        var when = DateTime.Now.ToString("HH:mm:ss", Csv.Inv);
        string stepPath = Path.Combine(SessionFolder, "load_steps.csv");
        string stepRows = LoadTimes.StepsCsv(phase, when, steps, phaseSeconds);
        Writer.Append(stepPath, (_stepsHeader ? "" : LoadTimes.StepsHeader) + stepRows);
        _stepsHeader = true;
        if (mods == null || mods.Count == 0) return;
        Writer.Append(Path.Combine(SessionFolder, "load_step_mods.csv"),
            (_stepModsHeader ? "" : LoadPatches.CsvHeader) + LoadPatches.Csv(phase, when, mods));
        _stepModsHeader = true;
    }

    /// <summary>
    /// Set after the first append of each file.
    /// </summary>
    private bool _stepsHeader, _stepModsHeader;

    /// <summary>
    /// Called by the load timer once the main menu has settled: writes startup times, logs the
    /// slowest mods and steps, reports the startup split, warns about an unclean last session, and
    /// writes the step files.
    /// </summary>
    private void StartupTimed(LoadTimes l)
    {
        _heavy = true;
        LoadTimes.AppendCsv(Writer, Path.Combine(RootFolder, "startup_times.csv"),
            LoadTimes.StartupHeader,
            l.StartupLine(SessionName));
        // The per-mod file is written only when mods were timed.
        if (l.Mods.Count > 0) Writer.Write(Path.Combine(SessionFolder, "startup_mods.csv"), l.ModsCsv());
        Logger.LogInfo($"Startup: {Secs(l.TotalToMenu)} from launch to a settled main menu " +
            $"(mods loading {Secs(l.ModLoading)}, then {Secs(l.ModsToMenu)} to the menu, menu settled after {Secs(l.MenuSettle)}).");
        // The five slowest mods.
        foreach (var m in l.Mods.OrderByDescending(m => m.Seconds).Take(5))
            Logger.LogInfo($"  {m.Seconds,7:0.00} s  {m.Name}");
        LogSteps("Startup steps after the mods loaded", l.StartupSteps, l.StartupStepMods);

        // The startup split requested in the config: detail methods per chosen mod, now written
        // out. The timers go with them.
        if (StartupDetail.Active)
        {
            // Up to ten methods per chosen mod, each at least 0.02 s, after the detail timing is
            // finished.
            StartupDetail.Finish();
            Writer.Write(Path.Combine(SessionFolder, "startup_methods.csv"), StartupDetail.Csv());
            foreach (var mod in StartupDetail.Mods)
            {
                var ml = l.Mods.FirstOrDefault(m => string.Equals(m.Guid, mod.Guid, StringComparison.OrdinalIgnoreCase));
                Logger.LogInfo($"  Startup of {mod.Name}" + (ml != null ? $" ({ml.Seconds:0.00} s)" : "") + ", slowest of its own methods (total includes what they call; own = without the timed methods they call):");
                foreach (var r in StartupDetail.Results.Where(r => r.Mod == mod.Name && StartupDetail.Seconds(r.Total) >= 0.02).Take(10))
                    Logger.LogInfo($"     {StartupDetail.Seconds(r.Total),6:0.00} s  {r.Name}  (own {StartupDetail.Seconds(r.Self):0.00} s, {r.Calls}x)");
            }
            Logger.LogInfo($"  Full list: {Path.Combine(SessionFolder, "startup_methods.csv")}. Timers removed.");
        }

        // The last session didn't close normally
        if (SessionCheck.LastCrash != null)
            ShowToast("Last session didn't close normally" +
                (SessionCheck.LikelyMod != null ? " (likely involved: " + SessionCheck.LikelyMod + ")" : "") +
                ". Details: BepInEx\\ValPerfMonitor\\last_crash.txt", 25f);

        // The phase time is the time from mods to menu plus the menu settle; an unknown settle
        // counts as 0.
        WriteSteps("startup", l.StartupSteps, l.ModsToMenu + (double.IsNaN(l.MenuSettle) ? 0 : l.MenuSettle),
            l.StartupStepMods);
    }

    /// <summary>
    /// Called by the load timer when a world load has settled: appends the CSV row, logs the spawn,
    /// screen and smooth times, and writes the steps.
    /// </summary>
    private void WorldLoadTimed(LoadTimes.WorldLoad w)
    {
        _heavy = true;
        string world = "";
        // The world name is blank if it can't be read.
        try { world = ZNet.World?.m_name ?? ""; } catch { /* ignore */ }
        LoadTimes.AppendCsv(Writer, Path.Combine(RootFolder, "world_load_times.csv"),
            LoadTimes.WorldHeader,
            LoadTimes.WorldLine(SessionName, w, world, Registry.Visible.Count(m => m.IsPlugin)));
        Logger.LogInfo($"World load: player in the world after {Secs(w.SpawnSeconds)}, loading screen gone after " +
            $"{Secs(w.ScreenSeconds)}, {(w.GaveUp ? "still hitching after " + Secs(w.SmoothSeconds) : "hitches stopped after " + Secs(w.SmoothSeconds))}" +
            $" ({w.Hitches} frames over 100 ms).");
        LogSteps("World load steps", w.Steps, w.StepMods);
        WriteSteps("world load", w.Steps, w.SmoothSeconds, w.StepMods);
    }

    /// <summary>
    /// Called by the load timer after a logout: appends session name, time of day and seconds, then
    /// logs and writes the steps.
    /// </summary>
    private void LogoutTimed(double seconds)
    {
        _heavy = true;
        LoadTimes.AppendCsv(Writer, Path.Combine(RootFolder, "logout_times.csv"),
            LoadTimes.LogoutHeader,
            SessionName + "," + DateTime.Now.ToString("HH:mm:ss", Csv.Inv) + "," + Csv.F(seconds, "0.0") + "\n");
        Logger.LogInfo($"Logout: back at the main menu after {Secs(seconds)}.");
        LogSteps("Logout steps", Loads.LastLogoutSteps, Loads.LastLogoutStepMods);
        WriteSteps("logout", Loads.LastLogoutSteps, seconds, Loads.LastLogoutStepMods);
        WriteSlowObjects();     // sessions that crash after logout lose nothing
    }

    /// <summary>
    /// NaN prints "?", otherwise seconds to one decimal.
    /// </summary>
    private static string Secs(double s) => double.IsNaN(s) ? "?" : $"{s:0.0} s";

    /// <summary>
    /// Only lines that start with "{" are kept; a read failure logs a warning and leaves the
    /// history empty.
    /// </summary>
    private void LoadRunHistory()
    {
        try
        {
            string path = Path.Combine(RootFolder, "runs.jsonl");
            if (File.Exists(path)) _runLines.AddRange(File.ReadAllLines(path).Where(l => l.StartsWith("{")));
        }
        catch (Exception ex) { Logger.LogWarning("Could not read run history: " + ex.Message); }
    }

    // ---------------------------------------------------------------- A/B tests (mods on/off a few times)

    /// <param name="script">Action script to run a little every turn (&lt;name&gt; or inline JSON),
    /// so on/off differ only by the mod; needs ValAgentBridge, checked up front.</param>
    internal AbTest StartAb(string mod, string patchesOn, string skip, float seconds, int rounds,
        string label, int objectId = 0, string objectPath = "", string prefab = "", string script = "")
    {
        var t = new AbTest(mod, patchesOn, skip, objectId, objectPath, prefab, seconds, rounds, label,
            Registry, "valheimmods.ValPerfMonitor.abtest", RootFolder, Logger);
        if (t.Error != null) return t;
        if (!string.IsNullOrWhiteSpace(script))
        {
            string missing = BridgeScript.Check();
            if (missing != null) { t.Error = "can't run the action script: " + missing; return t; }
            t.Script = new BridgeScript(script);
        }
        if (!WorldReady)
        {
            t.Error = "not in a world yet (or the world is still loading)";
            return t;
        }
        AbortAb();
        Suite = null;
        Ab = LastAb = t;
        Logger.LogInfo($"A/B test started: {t.What}, {t.Plan.Count} turns of {t.Seconds:0} s " +
            $"({t.PatchCount} patches, {t.SkipCount} skipped methods, {t.ObjectCount} objects).");
        foreach (string l in t.Describe().Take(15)) Logger.LogInfo("  " + l);
        t.Begin(this);
        // If starting did not leave a capture running, the test is undone and returned with an
        // error.
        if (Current == null) { t.Abort(); Ab = null; t.Error = "could not start a capture"; }
        return t;
    }

    // ---------------------------------------------------------------- Object costs

    /// <summary>Per-prefab and per-object cost of each per-frame method, ranked per frame.</summary>
    internal ObjectCosts StartObjectCosts(float seconds)
    {
        if (!WorldReady) return new ObjectCosts(seconds, Instrumenter, Registry, _guard, "valheimmods.ValPerfMonitor.objectcosts", Logger)
            { Error = "not in a world yet (or the world is still loading)" };
        AbortAb();
        Suite = null;
        var oc = new ObjectCosts(seconds, Instrumenter, Registry, _guard, "valheimmods.ValPerfMonitor.objectcosts", Logger);
        if (oc.Error != null) return oc;
        // Object costs run under a Baseline capture: no other probes are attached meanwhile.
        StartCapture(CaptureMode.Baseline, ObjectCosts.CaptureLabel);
        ObjectCosts.Running = ObjectCosts.Last = oc;
        Logger.LogInfo($"Object costs started: timing each object's per-frame code for {oc.Seconds:0} s.");
        return oc;
    }

    /// <summary>
    /// Clears the running test, drops its Baseline capture without a report, writes the CSV, and
    /// logs eight prefabs and eight single objects.
    /// </summary>
    private void ObjectCostsFinished(ObjectCosts oc)
    {
        ObjectCosts.Running = null;
        DropObjectCostsCapture();
        Writer.Write(Path.Combine(SessionFolder, "object_costs.csv"), oc.Csv());
        Logger.LogInfo($"Object costs: {oc.Objects.Count} objects, {oc.TotalMs:0.00} ms per frame in {oc.MethodsTimed} timed per-frame methods over {oc.Frames} frames. " +
            $"Full list: {Path.Combine(SessionFolder, "object_costs.csv")}");
        Logger.LogInfo("  Most expensive prefabs (all loaded copies together):");
        foreach (var r in oc.Prefabs.Take(8))
            Logger.LogInfo($"  {r.Ms,8:0.000} ms/frame  {r.Prefab} x{r.Objects}{(r.Mods.Count > 0 ? "  [mod code: " + string.Join(", ", r.Mods) + "]" : "")}");
        Logger.LogInfo("  Most expensive single objects:");
        foreach (var r in oc.Objects.Take(8))
            Logger.LogInfo($"  {r.Ms,8:0.000} ms/frame  {r.Prefab} ({(double.IsNaN(r.DistanceM) ? "" : $"{r.DistanceM:0} m away, ")}instanceId {r.InstanceId}): " +
                string.Join(", ", r.Parts.Take(3).Select(x => $"{x.Item1} {x.Item2:0.000}").ToArray()));
        var worst = oc.Prefabs.FirstOrDefault();
        ShowToast(worst == null ? "Object costs finished: nothing measured."
            : $"Object costs finished. Most expensive: {worst.Prefab} x{worst.Objects} ({worst.Ms:0.00} ms/frame). Details in the log.", 20f);
    }

    // ---------------------------------------------------------------- Memory census

    /// <summary>One full count of every live object, grouped by type (and by owning mod), spread
    /// over the frames with a time budget. Writes its own report; a running capture is ended
    /// first (its files are saved as usual).</summary>
    internal MemoryCensus StartMemoryCensus(int budgetMs)
    {
        var mc = new MemoryCensus(budgetMs, Registry);
        if (MemoryCensus.Running != null) { mc.Error = "a memory census is already running"; return mc; }
        if (Suite != null || Ab != null || ObjectCosts.Running != null)
        { mc.Error = "a test is running; stop it first (perf/stop)"; return mc; }
        if (Current != null)
        {
            Logger.LogInfo($"Memory census: ending capture {Current.Number} ({Current.Mode}) first; it is saved.");
            FinishCapture();
            GoIdle();
        }
        MemoryCensus.Running = MemoryCensus.Last = mc;
        Logger.LogInfo($"Memory census started: counting live objects in slices of up to {mc.BudgetMs} ms per frame. " +
            "Stand still; the game stutters for a few seconds.");
        return mc;
    }

    /// <summary>
    /// Clears the running census first; a relog test hears of it even on error, and the file name
    /// carries the time of day.
    /// </summary>
    private void MemoryCensusFinished(MemoryCensus mc)
    {
        MemoryCensus.Running = null;
        RelogTest.Running?.CensusFinished(mc);
        if (mc.Error != null) { Logger.LogWarning("Memory census: " + mc.Error); return; }
        string file = Path.Combine(SessionFolder, "memory_census_" + DateTime.Now.ToString("HH-mm-ss", Csv.Inv) + ".txt");
        mc.File = file;
        Writer.Write(file, mc.Text());
        // A census the play recording asked for is handed back to it.
        if (Play != null && Play.OwnsCensus) { Play.OwnsCensus = false; Play.CensusFinished(mc); }
        Logger.LogInfo("Memory census finished:");
        foreach (string l in mc.Plain()) Logger.LogInfo("  " + l);
        if (mc.Errors > 0) Logger.LogInfo($"  {mc.Errors} objects could not be read (skipped).");
        Logger.LogInfo("  Full list: " + file);
        // Growth is reported only when an earlier census exists to compare with.
        string grew = mc.HasPrevious
            ? (mc.OwnerGrowth.Count > 0 ? " Grew most since the last census: " + mc.OwnerGrowth[0].owner + " (" + MemoryCensus.Signed(mc.OwnerGrowth[0].objects) + " objects)."
                                        : " Nothing grew since the last census.")
            : "";
        ShowToast($"Memory census finished: full garbage collection {mc.GcMedianMs.ToString("0", Csv.Inv)} ms, {MemoryCensus.Millions(mc.Objects)} objects." + grew + " Details in the log.", 15f);
    }

    /// <summary>Drops the Baseline capture that object costs ran under, without a report.</summary>
    private void DropObjectCostsCapture()
    {
        if (Current != null && Current.Mode == CaptureMode.Baseline && Current.Label == ObjectCosts.CaptureLabel)
        {
            Current.Finished = true;
            GoIdle();
        }
    }

    /// <summary>
    /// Stops object costs, a memory census and an A/B test, whichever are running.
    /// </summary>
    private void AbortAb()
    {
        if (ObjectCosts.Running != null)
        {
            ObjectCosts.Running.Abort();
            ObjectCosts.Running = null;
            DropObjectCostsCapture();
            Logger.LogInfo("Object costs stopped early; timers removed.");
        }
        if (MemoryCensus.Running != null)
        {
            MemoryCensus.Running.Abort();
            MemoryCensus.Running = null;
            Logger.LogInfo("Memory census stopped early.");
        }
        if (Ab == null) return;
        Ab.Abort();
        // A partial verdict is logged if any turn has finished.
        Logger.LogInfo("A/B test stopped early; everything put back." +
            (Ab.Phases.Count > 0 ? " So far: " + Ab.Verdict : ""));
        Ab = null;
    }

    /// <summary>
    /// Saves the last capture, logs each turn and the verdict, and appends a CSV row, with a header
    /// if the file is new.
    /// </summary>
    internal void AbFinished(AbTest t)
    {
        Ab = null;
        FinishCapture();
        GoIdle();
        Logger.LogInfo($"A/B test finished: {t.What}" + (t.Script != null ? $" (with the action script {(t.Script.Spec.StartsWith("{") ? "given inline" : t.Script.Spec)}, {string.Join("/", t.Phases.Select(ph => ph.ScriptRuns.ToString(Csv.Inv)).ToArray())} runs per turn)" : ""));
        foreach (var ph in t.Phases)
            Logger.LogInfo($"  turn {(ph.On ? "normal" : "off   ")}: main-thread CPU {ph.CpuMainMs:0.000} ms, frame {ph.FrameMs:0.00} ms, garbage {ph.GarbageKbPerFrame:0.0} KB/frame, 1% low {ph.Fps1Low:0.0} FPS, {ph.GcPerMin:0.0} GC/min, {ph.SlowPerMin:0.0} slow frames/min; weather {ph.WeatherText}, moved {ph.MovedM:0} m, {ph.ObjectsMin}-{ph.ObjectsMax} objects loaded");
        foreach (var line in t.VerdictLines) Logger.LogInfo("  " + line);
        string path = Path.Combine(RootFolder, "ab_tests.csv");
        RunStamp.UpgradeHeader(path, AbTest.CsvHeader);
        Writer.Append(path, (File.Exists(path) ? "" : AbTest.CsvHeader) + t.CsvLine(SessionName, Registry));
        ShowToast("A/B test finished: " + t.Verdict, 20f);
    }

    /// <summary>
    /// Saves the last capture and goes idle; Single picks the wording.
    /// </summary>
    internal void SuiteFinished(Suite suite)
    {
        Suite = null;
        FinishCapture();
        GoIdle();
        Logger.LogInfo((suite.Single ? "Test" : "Suite") + " finished. Compare runs: " + Path.Combine(RootFolder, "compare.html"));
        ShowToast((suite.Single ? "Test" : "Suite") + " finished. Press F11 and open Results.", 20f);
    }

    /// <summary>
    /// Does not save anything: callers finish the capture or mark it finished first.
    /// </summary>
    internal void GoIdle()
    {
        Current = null;
        Probe.Recording = false;
        if (Net != null) Net.Recording = false;
    }

    /// <summary>
    /// Checked in this order, so a suite wins over an A/B test, and so on; null when none runs. A
    /// play recording alone is not a test.
    /// </summary>
    internal string TestRunning => Suite != null ? (Suite.Single ? "a timed test" : "a suite") : Ab != null ? "an A/B test" : ObjectCosts.Running != null ? "object costs" : MemoryCensus.Running != null ? "a memory census" : null;

    /// <summary>Marks this frame as not counted.</summary>
    internal void MarkHeavy() { _heavy = true; }

    /// <summary>Adds to this frame's measurement-layer tick total (used by first-open recordings).</summary>
    internal void AddMonitorTicks(long ticks) { _monitorTicks += ticks; }

    /// <summary>
    /// Display names by probe source id, used for flame graphs.
    /// </summary>
    private string[] _sourceNames = Array.Empty<string>();

    private void RefreshSourceNames()
    {
        // Rebuilt only when the source count changed; ids outside the array are skipped and their
        // slots stay null. Each name is the mod name, a colon, the kind and the name, plus the
        // first target unless the kind is "Game".
        if (_sourceNames.Length == Probe.SourceCount) return;
        var names = new string[Probe.SourceCount];
        foreach (var s in Registry.Sources)
            if (s != null && s.Id >= 0 && s.Id < names.Length)
                names[s.Id] = s.Mod.Name + ": " + s.Kind + " " + s.Name + (s.Targets.Count > 0 && s.Kind != "Game" ? " → " + s.Targets[0] : "");
        _sourceNames = names;
    }

    /// <summary>
    /// Stops recording first, puts an A/B test back, aborts object costs and the census, and marks
    /// the session as closed; then saves the capture, play recording and log errors before the
    /// writer is disposed.
    /// </summary>
    private void OnDestroy()
    {
        if (_server != null) { _server.Stop(); return; }
        // Stop recording before anything is torn down.
        Probe.Recording = false;
        Ab?.PutBack();
        ObjectCosts.Running?.Abort();
        MemoryCensus.Running?.Abort();
        SessionCheck.Closed();
        _guard?.AllDone();          // a clean quit isn't a crash
        // Without a writer, Start did not get far enough to have anything to save.
        if (Writer == null) return;
        // Each step has its own try, so one failure does not skip the rest.
        try { FinishCapture(); }
        catch (Exception ex) { Logger.LogError(ex); }
        try { StopPlay("game closed"); }
        catch (Exception ex) { Logger.LogError(ex); }
        try { Link?.EndVisit(this, "game closed"); }
        catch (Exception ex) { Logger.LogError(ex); }
        try { WriteLogErrors(); }
        catch (Exception ex) { Logger.LogError(ex); }
        // Disposed last, because the steps above write through it.
        Writer.Dispose();
        Counters?.Dispose();
    }
}
