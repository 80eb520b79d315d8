/*
 * Exposes the performance monitor to the agent as tools marked with BridgeTool, each a static
 * method that returns an anonymous object with a success flag and either an error text or the data
 * asked for. Most tools first read the shared Plugin instance through P and return "monitor not
 * started" when it is absent; a few read static state (ObjectCosts, MemoryCensus, FirstOpens,
 * SessionCheck) and need no plugin. Starter tools hand the work to Plugin or a helper and return
 * at once, and a matching reader tool reports the running or last run, so an agent calls a start
 * tool, polls its reader, and stops with perf/stop or perf/stop_capture. Busy marks the plugin
 * before heavy work and can refuse while a test runs, and Round turns NaN into null so missing
 * numbers appear as null.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace ValPerfMonitor
{
    /// <summary>
    /// ValAgentBridge tools: the agent starts and stops recordings and tests
    /// and reads the results, so a whole measurement run can be scripted.
    /// </summary>
    internal static class BridgeCommands
    {
        /// <summary>
        /// Reads Plugin.Instance afresh on every access, so the value can be null until the plugin
        /// has set it; each tool copies it to a local once and checks that local, or uses
        /// null-conditional access, before touching any member.
        /// </summary>
        private static Plugin P { get { return Plugin.Instance; } }

        /// <summary>Marks the monitor busy and, when asked to, refuses if a recording is running.</summary>
        private static string Busy(Plugin p, bool refuse)
        {
            // MarkHeavy is called before the refusal check, so the plugin is marked even on calls
            // that end up refused, and also on every call that passes refuse as false.
            p.MarkHeavy();
            var running = p.TestRunning;
            // Returns null whenever refuse is false, so those callers can ignore the result; with
            // refuse true it returns the message only while TestRunning is set. Callers pass the
            // message back as the tool's error text unchanged.
            return refuse && running != null ? running + " is running; wait for it to finish, or stop it first (perf/stop)" : null;
        }

        // ---- status and control ----

        [BridgeTool("perf/status", "What ValPerfMonitor is doing: capture, mode, suite step, seconds counted, warm-up")]
        private static object Status()
        {
            // One read of the instance is used for the whole call, so every field in the answer
            // comes from the same plugin object.
            var p = P;
            if (p == null) return new { success = false, error = "monitor not started" };
            // Current is null when nothing records; each capture field below then falls back to
            // false, 0 or an empty string instead of failing.
            var c = p.Current;
            // The suite step is shown one-based: with Step at 0 and four entries in Steps the text
            // is "step 1/4". Rounding secondsCounted to one decimal turns 12.345 into 12.3.
            return new
            {
                success = true,
                recording = c != null,
                capture = c?.Number ?? 0,
                mode = c?.Mode.ToString() ?? "",
                label = c?.Label ?? "",
                secondsCounted = c == null ? 0 : Math.Round(c.MeasuredSeconds, 1),
                suite = p.Suite == null ? "" : $"step {p.Suite.Step + 1}/{p.Suite.Steps.Count}",
                abTest = p.Ab == null ? "" : p.Ab.Status,
                playRecording = p.Play == null ? "" : p.Play.Status(p),
                warmingUp = p.WarmingUp,
                worldReady = p.WorldReady,
                results = p.Results.Count
            };
        }

        [BridgeTool("perf/start_suite", "Run the full suite (Baseline, Timing, Allocations, Trace) at the current spot with this label")]
        private static object StartSuite(string label = "", float seconds = 60f)
        {
            var p = P;
            if (p == null) return new { success = false, error = "monitor not started" };
            // The world check comes before StartTimed, so nothing is started from the menu or
            // during loading.
            if (!p.WorldReady) return new { success = false, error = "not in a world yet (or the world is still loading)" };
            // A blank label is passed as null rather than as empty text. Seconds under 15 are
            // passed as 0, so 10 becomes 0 while 15 and 60 go through as given; the length
            // actually used is read back from Suite below.
            p.StartTimed(fullSuite: true, CaptureMode.Timing, string.IsNullOrWhiteSpace(label) ? null : label, seconds >= 15 ? seconds : 0);
            // Success is judged by whether StartTimed left a Suite on the plugin, not by a return
            // value; label and secondsPerMode echo what the suite actually holds.
            return new { success = p.Suite != null, label = p.Suite?.Label ?? "", secondsPerMode = p.Suite?.Seconds ?? 0f };
        }

        [BridgeTool("perf/start_play", "Start a full play recording: Timing, Allocations and Trace take turns in blocks while playing, with a memory census now and then and one combined summary (play_summary.txt). Block lengths come from the config section '8 - Full play recording'. Runs until perf/stop; perf/play_summary reads it")]
        private static object StartPlayTool()
        {
            var p = P;
            if (p == null) return new { success = false, error = "monitor not started" };
            // The Busy result is ignored because refuse is false: a full play recording starts
            // even if another test is running.
            Busy(p, refuse: false);
            p.StartPlay();
            // Play is read right after StartPlay and relied on being set by it; the summary path
            // is built under SessionFolder, which is where PlaySummaryTool says the same file
            // lives.
            return new { success = true, cycle = p.Play.Describe(), summary = Path.Combine(p.SessionFolder, "play_summary.txt"), note = "blocks start once in a world" };
        }

        [BridgeTool("perf/play_summary", "The full play recording's combined summary so far (also in play_summary.txt): FPS by place, heaviest mods, garbage, slow frames and their causes, memory, server connection, log errors")]
        private static object PlaySummaryTool()
        {
            var p = P;
            if (p == null) return new { success = false, error = "monitor not started" };
            var play = p.Play;
            // Only a running full play recording can be read here; once Play is cleared this
            // answers with an error rather than the last summary.
            if (play == null) return new { success = false, error = "no full play recording is running (perf/start_play)" };
            Busy(p, refuse: false);
            // Status and Summary both take the plugin, so they read the current state at the
            // moment of the call.
            return new { success = true, status = play.Status(p), blocks = play.Blocks, lines = play.Summary(p) };
        }

        [BridgeTool("perf/split_startup", "On the next launch, split these mods' startup into their own methods (comma-separated names or GUIDs) and/or the N slowest mods of this launch; empty and 0 = off. Results in perf/load_times after restart")]
        private static object SplitStartup(string mods = "", int slowest = 0)
        {
            var p = P;
            if (p == null) return new { success = false, error = "monitor not started" };
            // Writes straight into the config entries; a null list is stored as empty text, which
            // together with 0 below is the "off" setting the tool describes.
            p.CfgSplitStartupMods.Value = mods ?? "";
            // Clamps the count to 0..20, so -3 is stored as 0 and 50 as 20. The answer echoes the
            // stored values, so the agent sees the clamped number.
            p.CfgSplitStartupSlowest.Value = Math.Max(0, Math.Min(20, slowest));
            return new { success = true, mods = p.CfgSplitStartupMods.Value, slowest = p.CfgSplitStartupSlowest.Value, note = "takes effect on the next game launch" };
        }

        [BridgeTool("perf/stop", "Stop whatever is recording and save it")]
        private static object Stop()
        {
            var p = P;
            if (p == null) return new { success = false, error = "monitor not started" };
            // userStop is true here, as in StopCaptureTool; the call succeeds even when nothing
            // was recording.
            p.StopTest(userStop: true);
            return new { success = true };
        }

        // ---- one labelled recording, start to stop ----

        [BridgeTool("perf/start_capture", "Start a labelled recording in one call: mode = Timing (default), Baseline, Allocations or Trace; label = text stored with the run (shown in compare.html). It records until perf/stop_capture. Any running recording is saved first; a running test is stopped")]
        private static object StartCaptureTool(string label = "", string mode = "Timing")
        {
            var p = P;
            if (p == null) return new { success = false, error = "monitor not started" };
            Busy(p, refuse: false);
            // Enum.TryParse is case-insensitive and the text is trimmed, so " trace " matches
            // Trace; a null mode becomes empty text and fails. The mode is checked before the
            // world, so a bad mode is reported even from the menu. Numeric text such as "1" is
            // also accepted by Enum.TryParse.
            if (!Enum.TryParse(mode?.Trim() ?? "", ignoreCase: true, out CaptureMode m))
                return new { success = false, error = $"mode '{mode}' is not one of Timing, Baseline, Allocations, Trace" };
            if (!p.WorldReady) return new { success = false, error = "not in a world yet (or the world is still loading)" };
            // A null label is passed as empty text, unlike StartSuite, which passes null for a
            // blank label.
            p.StartLabelled(m, label ?? "");
            // StartLabelled gives no result, so Current is read afterwards: null means the
            // recording did not start.
            var c = p.Current;
            // The cast to object is needed because the two branches build different anonymous
            // types and the conditional operator needs one common type; the same pattern recurs in
            // later tools.
            return c == null ? (object)new { success = false, error = "could not start a recording (see the log)" } :
                new { success = true, capture = c.Number, mode = c.Mode.ToString(), label = c.Label, folder = c.Folder, warmingUp = p.WarmingUp,
                      note = "frames during warm-up are not counted; perf/status shows secondsCounted" };
        }

        [BridgeTool("perf/stop_capture", "Stop the recording started with perf/start_capture (or any running one), save it, and return its result: FPS, 1% low, the heaviest mod and the report")]
        private static object StopCaptureTool()
        {
            var p = P;
            if (p == null) return new { success = false, error = "monitor not started" };
            Busy(p, refuse: false);
            // Taken before StopTest so its Number can still be reported when stopping saves
            // nothing and Current is no longer available.
            var capture = p.Current;
            if (capture == null) return new { success = false, error = "nothing is recording" };
            // A result counts as saved only if StopTest appended one: with 3 results before and 4
            // after, Results[3] is this capture's; an unchanged count means nothing was written.
            int before = p.Results.Count;
            p.StopTest(userStop: true);
            // Reading the last entry relies on StopTest appending at the end of Results.
            var r = p.Results.Count > before ? p.Results[p.Results.Count - 1] : null;
            return r == null ? (object)new { success = true, capture = capture.Number, saved = false,
                                     note = "no frames were counted (still warming up?), so no report was written" }
                             : new { success = true, capture = r.Number, saved = true, mode = r.Mode.ToString(), label = r.Label,
                                     seconds = Math.Round(r.Seconds, 1), fps = Round(r.Fps), fps1Low = Round(r.Fps1Low),
                                     modsPerFrame = Round(r.ModsPerFrame), unit = r.Unit, heaviestMod = r.Top, report = r.Report };
        }

        [BridgeTool("perf/results", "Captures finished this session: mode, label, FPS, 1% low, heaviest mod, report path")]
        private static object Results()
        {
            var p = P;
            if (p == null) return new { success = false, error = "monitor not started" };
            // Reports every finished capture of the session in list order. Seconds round to whole
            // numbers, FPS to one decimal and mods per frame to three, with NaN as null. The
            // numbers field marks allocation captures as exact or estimates depending on
            // AllocCounter.Exact, and every other mode as measured. compare.html is located under
            // RootFolder, not under the session folder.
            return new
            {
                success = true,
                captures = p.Results.Select(r => new
                {
                    r.Number,
                    mode = r.Mode.ToString(),
                    r.Label,
                    seconds = Math.Round(r.Seconds, 0),
                    fps = Math.Round(r.Fps, 1),
                    fps1Low = Math.Round(r.Fps1Low, 1),
                    modsPerFrame = double.IsNaN(r.ModsPerFrame) ? (double?)null : Math.Round(r.ModsPerFrame, 3),
                    r.Unit,
                    heaviest = r.Top,
                    r.Report,
                    numbers = r.Mode == CaptureMode.Allocations ? (AllocCounter.Exact ? "exact" : "estimates: see 'How sure' in the report") : "measured"
                }).ToList(),
                compare = Path.Combine(p.RootFolder, "compare.html")
            };
        }

        [BridgeTool("perf/connection", "The connection to a dedicated server right now and this visit so far: network ping, ping through the game and how long the server took to answer, connection quality, upload/download KB/s, upload backlog, world objects sent/received, how many loaded objects and creatures you simulate, server hitches (no answer for over a second; server busy or connection trouble), and the last join's steps")]
        private static object Connection()
        {
            // A missing plugin and a plugin without Link both give the same "monitor not started"
            // answer.
            var l = P?.Link;
            if (l == null) return new { success = false, error = "monitor not started" };
            // A join still in progress is preferred over the last finished one; below, finished is
            // true only when the chosen join is not the running one.
            var join = JoinWatch.Running ?? JoinWatch.Last;
            // Upload rows take the top 15 entries of the last upload sample, drop those with no
            // sends and no changes, and divide by the sample's length: 51200 bytes over a 10
            // second sample give 5 KB/s. summary is only built while connected, and upload is null
            // when there is no sample.
            return new
            {
                success = true, connected = l.Connected, server = l.Server,
                minutes = Round(l.MinutesConnected),
                now = new { l.Players, networkPingMs = Round(l.NetPing), gamePingMs = Round(l.GamePing), serverDelayMs = Round(l.ServerDelay), qualityLocal = Round(l.QualityLocal), qualityRemote = Round(l.QualityRemote), uploadKbs = Round(l.UpKbs), downloadKbs = Round(l.DownKbs), uploadBacklogKb = Round(l.BacklogKb), worldObjectsSentPerSec = l.ZdosSent, worldObjectsReceivedPerSec = l.ZdosRecv, waitingForAnswerSeconds = Round(l.Waiting), objectsNearby = l.Nearby, objectsMine = l.Mine, objectsOtherPlayers = l.Others, creaturesNearby = l.Creatures, creaturesMine = l.CreaturesMine },
                summary = l.Connected ? l.Summary(l.MinutesConnected) : null,
                upload = l.LastUpload?.Top(15).Where(r => r.Sent + r.Changes > 0)
                               .Select(r => new { prefab = r.Name,
                                   sentPerSec = Round(r.Sent / l.LastUpload.Seconds),
                                   kbPerSec = Round(r.SentBytes / l.LastUpload.Seconds / 1024d),
                                   changesPerSec = Round(r.Changes / l.LastUpload.Seconds),
                                   changedBy = UploadWatch.ChangedByText(r, 4) })
                               .ToList(),
                hitches = new { total = l.Hitches, serverBusy = l.HitchesServer, connection = l.HitchesConnection, longestSeconds = Round(l.LongestHitch), recent = l.RecentHitches },
                join = join == null ? null : new
                {
                    join.Server, finished = join != JoinWatch.Running,
                    totalSeconds = Round(join.TotalSeconds),
                    steps = join.Steps.Select(s => new { s.step, atSeconds = Round(s.at) }).ToList()
                }
            };
        }

        [BridgeTool("perf/load_times", "Startup and world load times this session, with the slowest mods and steps")]
        private static object LoadTimes()
        {
            // Loads is reached through P with null-conditional access, so a missing plugin and
            // missing load data give the same error.
            var l = P?.Loads;
            if (l == null) return new { success = false, error = "monitor not started" };
            // Only the slowest mods are sorted here (by seconds, top 10); steps and step mods are
            // cut to their first 10 or 20 in stored order. startupSplit reads the static
            // StartupDetail, matching results to a mod by name, taking the first 15 and converting
            // Total and Self through StartupDetail.Seconds. startupSplitPending is true while that
            // split is active but not finished.
            return new
            {
                success = true,
                startupDone = l.StartupDone,
                totalToMenuSeconds = Round(l.TotalToMenu),
                modLoadingSeconds = Round(l.ModLoading),
                modsToMenuSeconds = Round(l.ModsToMenu),
                slowestMods = l.Mods.OrderByDescending(m => m.Seconds).Take(10).Select(m => new { m.Name, seconds = Round(m.Seconds) }).ToList(),
                startupSteps = l.StartupSteps.Take(10).Select(s => new { step = s.Label, calls = s.Count, seconds = Round(s.Seconds) }).ToList(),
                startupModsInSteps = l.StartupStepMods.Take(20).Select(s => new { step = s.Step, mod = s.Mod, calls = s.Calls, seconds = Round(s.Seconds) }).ToList(),
                startupSplit = StartupDetail.Mods.Select(m => new
                {
                    mod = m.Name, timedMethods = m.Methods,
                    slowest = StartupDetail.Results.Where(r => r.Mod == m.Name).Take(15)
                        .Select(r => new { method = r.Name, r.Calls, totalSeconds = Round(StartupDetail.Seconds(r.Total)), ownSeconds = Round(StartupDetail.Seconds(r.Self)) }).ToList()
                }).ToList(),
                startupSplitPending = StartupDetail.Active && !StartupDetail.Finished,
                worldLoads = l.WorldLoads.Select(w => new
                {
                    w.When,
                    spawnSeconds = Round(w.SpawnSeconds),
                    screenGoneSeconds = Round(w.ScreenSeconds),
                    hitchesStoppedSeconds = Round(w.SmoothSeconds),
                    w.Hitches,
                    steps = w.Steps.Take(10).Select(s => new { step = s.Label, calls = s.Count, seconds = Round(s.Seconds) }).ToList(),
                    modsInSteps = w.StepMods.Take(20).Select(s => new { step = s.Step, mod = s.Mod, calls = s.Calls, seconds = Round(s.Seconds) }).ToList()
                }).ToList()
            };
        }

        [BridgeTool("perf/patches_on", "Which mods patch a game method (type and method name, e.g. ZNetScene / Awake): prefixes, postfixes, transpilers, finalizers")]
        private static object PatchesOn(string type, string method)
        {
            // The type is looked up by name across loaded assemblies; an unknown name ends the
            // call before any method search.
            var t = AccessTools.TypeByName(type);
            if (t == null) return new { success = false, error = $"type {type} not found" };
            // Only methods declared on that type itself are searched, and every overload with the
            // exact name is kept, so each overload gets its own entry below.
            var methods = AccessTools.GetDeclaredMethods(t).Where(m => m.Name == method).ToList();
            if (methods.Count == 0) return new { success = false, error = $"{type}.{method} not found" };
            // Without a registry, AsText falls back to the Harmony owner id for the mod name.
            var reg = P?.Registry;
            return new
            {
                success = true,
                overloads = methods.Select(m =>
                {
                    // GetPatchInfo returns null for a method nobody patched, so all four lists
                    // come back null for it instead of empty.
                    var info = Harmony.GetPatchInfo(m);
                    return new
                    {
                        signature = m.ToString(),
                        prefixes = info?.Prefixes.Select(AsText).ToList(),
                        postfixes = info?.Postfixes.Select(AsText).ToList(),
                        transpilers = info?.Transpilers.Select(AsText).ToList(),
                        finalizers = info?.Finalizers.Select(AsText).ToList()
                    };
                }).ToList()
            };

            // Local function used by all four patch kinds: the mod is resolved from the patch
            // method's assembly and the Harmony owner id, falling back to the owner id when either
            // the registry or the resolve gives nothing; patch names the declaring type and
            // method.
            object AsText(Patch x) => new
            {
                mod = reg?.Resolve(x.PatchMethod?.DeclaringType?.Assembly, x.owner)?.Name ?? x.owner,
                patch = $"{x.PatchMethod?.DeclaringType?.FullName}.{x.PatchMethod?.Name}",
                priority = x.priority
            };
        }

        // ---- measuring specific things ----

        [BridgeTool("perf/alloc_check", "Confirm a suspected garbage source: call a method (type and method name, e.g. ZDOMan / ReleaseNearbyZDOS) many times right now and report bytes and microseconds per call. Arguments are filled from the live game; floats use timeArg: now, future or a number. The method really runs.")]
        private static object AllocCheckTool(string type, string method, int calls = 2000, string timeArg = "now")
        {
            var p = P;
            if (p == null) return new { success = false, error = "monitor not started" };
            // Refuses while a test runs, because the check really calls the game method many times
            // and that work would land in the running measurement.
            string busy = Busy(p, refuse: true);
            if (busy != null) return new { success = false, error = busy };
            // Argument filling, timing and the GC count all happen inside AllocCheck.Run; this
            // method only shapes the answer, with success meaning Run reported no error.
            var r = AllocCheck.Run(type, method, calls, timeArg);
            return new
            {
                success = r.Error == null,
                error = r.Error,
                r.Method,
                r.Instance,
                r.Calls,
                r.GcRuns,
                bytesPerCall = double.IsNaN(r.BytesPerCall) ? (double?)null : Math.Round(r.BytesPerCall, 1),
                microsPerCall = Math.Round(r.MicrosPerCall, 2)
            };
        }

        [BridgeTool("perf/worldgen_cost", "How much a world-generation mod (default Riverheim) adds to the game's alternative biome check during world load: times a sample of the same world-generator calls with the mod's world-generator patches on, then briefly off, and scales up to the full map. Patches are put back straight away")]
        private static object WorldGenCostTool(string mod = "Riverheim", int points = 100000)
        {
            var p = P;
            if (p == null) return new { success = false, error = "monitor not started" };
            // Refuses during a test for the same reason as alloc_check: patches are taken off and
            // the world generator is driven while measuring.
            string busy = Busy(p, refuse: true);
            if (busy != null) return new { success = false, error = busy };
            // The registry, this plugin's Guid and its Instrumenter are passed so Run can find the
            // mod's world-generator patches and handle the monitor's own; the patches are put back
            // inside Run.
            var r = WorldGenCost.Run(mod, points, p.Registry, Plugin.Guid, p.Instrumenter);
            // The alternative biome check step of the last world load.
            double modSpawnMs = double.NaN;
            // Loads may be null (the null-conditional then gives null) or hold no world loads;
            // either way wl is null and the measured value stays NaN.
            var wl = p.Loads?.WorldLoads.LastOrDefault();
            if (wl != null)
            {
                // FirstOrDefault on a tuple list returns a default tuple whose Label is null. A
                // null Label therefore means no step matched, and modSpawnMs stays NaN, which is
                // reported as null.
                var step = wl.Steps.FirstOrDefault(s => s.Label.StartsWith("Alternative biome check", StringComparison.Ordinal));
                if (step.Label != null) modSpawnMs = step.Seconds;
            }
            // r.Note is joined with a fixed sentence and trimmed; a null Note concatenates as
            // empty text, so Trim removes the leading space left in front of the sentence.
            return new
            {
                success = r.Error == null,
                error = r.Error,
                r.Mod,
                patchesTakenOff = r.PatchesTakenOff,
                patches = r.Patches,
                pointsSampled = r.Points,
                pointsInFullCheck = r.FullPoints,
                microsPerPointWithMod = Math.Round(r.MicrosWith, 3),
                microsPerPointWithout = double.IsNaN(r.MicrosWithout) ? (double?)null : Math.Round(r.MicrosWithout, 3),
                estimatedSecondsWithMod = Round(r.SecondsWith),
                estimatedSecondsWithout = Round(r.SecondsWithout),
                measuredAtLastWorldLoad = Round(modSpawnMs),
                note = (r.Note + " Estimates cover only the per-point world-generator calls; the check also groups the points into regions afterwards.").Trim()
            };
        }

        [BridgeTool("perf/objects", "Objects loaded right now, grouped by prefab, most common first, with mods whose components are on them and how many are stacked exactly on a copy of themselves. Shows what fills the scene")]
        private static object Objects(int count = 25)
        {
            // Works without the plugin; Busy runs only when it exists, and the scene is read
            // directly through ObjectLoads.
            if (P != null) Busy(P, refuse: false);
            // count is raised to at least 1, so 0 or -5 ask for one row. A null result from Loaded
            // means no world, and loaded and stacked come back through out parameters. The tuple
            // parts map as prefab, scripts, count and stacked copies.
            var rows = ObjectLoads.Loaded(Math.Max(1, count), out int loaded, out int stacked);
            return rows == null ? (object)new { success = false, error = "not in a world yet" } : new
            {
                success = true, loaded, stacked,
                objects = rows.Select(x => new { prefab = x.Item1, scriptsFrom = x.Item2, count = x.Item3, stacked = x.Item4 }).ToList(),
                note = "stacked: copies sitting exactly on another object of the same prefab (wasted)."
            };
        }

        [BridgeTool("perf/slow_objects", "Objects (prefabs) that took longest to spawn this session: count, total, average and worst ms, and mods whose components are on them. byMax=true sorts by the worst single spawn")]
        private static object SlowObjects(int count = 20, bool byMax = false)
        {
            var p = P;
            if (p == null) return new { success = false, error = "monitor not started" };
            Busy(p, refuse: false);
            // Called before ranking; the rows returned below come from ObjectLoads.Top, sorted by
            // worst single spawn when byMax is true.
            p.WriteSlowObjects();
            return new
            {
                success = true, spawned = ObjectLoads.Objects,
                objects = ObjectLoads.Top(Math.Max(1, count), byMax).Select(r => new
                {
                    r.Prefab, scriptsFrom = r.ModHint, r.Count, totalMs = Math.Round(r.TotalMs, 1),
                    avgMs = Math.Round(r.AvgMs, 3), maxMs = Math.Round(r.MaxMs, 2), r.Over5Ms,
                    splitSpawns = r.SplitSpawns,
                    unityAndOtherAvgMs = r.SplitSpawns == 0 ? (double?)null : Math.Round(r.OtherAvgMs, 3),
                    parts = r.Parts.Take(8).Select(x => new { part = x.Part, avgMs = Math.Round(x.MsPerSpawn, 3) }).ToList()
                }).ToList(),
                note = "parts: own time per spawn of each script's startup code and each mod patch on it, only for spawns after the object was first seen slow (splitSpawns). unityAndOtherAvgMs: the rest (Unity copying the object, game code not split out)."
            };
        }

        [BridgeTool("perf/ab_test", "Find out if a mod, one of its methods, or an object really costs frame time: take the mod's Harmony patches off (mod, optionally only those on patchesOn = Type:Method), skip one mod method (skip = Namespace.Type:Method), or switch off an object with its children (objectId from debug/find_objects, objectPath as debug/scene_tree shows it, or prefab = every loaded copy, names as in perf/objects), and put it back, in turns, measuring each turn with no probes. Stand still, or give script = a ValAgentBridge test script (a saved name as test/run_file takes it, or the script as JSON) that is run over and over in every turn (open the inventory, the map, place pieces...; it must leave things as it found them), so the cost is measured while doing something. Read the result with perf/ab_result")]
        private static object AbTestTool(string mod = "", string patchesOn = "", string skip = "", int objectId = 0, string objectPath = "", string prefab = "", float seconds = 20f, int rounds = 3, string label = "", string script = "")
        {
            var p = P;
            if (p == null) return new { success = false, error = "monitor not started" };
            // All target choices are passed on together to StartAb, which validates them and
            // builds the plan; an error text from it is returned as is and nothing runs.
            var t = p.StartAb(mod, patchesOn, skip, seconds, rounds, label, objectId, objectPath, prefab, script);
            if (t.Error != null) return new { success = false, error = t.Error };
            // expectedMinutes counts each turn as its seconds plus the configured switch warm-up
            // plus 3 seconds: 6 turns of 20 s with a 5 s warm-up give 6 × 28 / 60 = 2.8 minutes.
            // The description list is cut to 30 lines.
            return new
            {
                success = true, what = t.What, turns = t.Plan.Count, secondsPerTurn = t.Seconds,
                patchesTakenOff = t.PatchCount, methodsSkipped = t.SkipCount, objectsSwitchedOff = t.ObjectCount,
                list = t.Describe().Take(30).ToList(),
                expectedMinutes = Math.Round(t.Plan.Count * (t.Seconds + p.CfgSwitchWarmup.Value + 3f) / 60d, 1)
            };
        }

        [BridgeTool("perf/ab_result", "Result of the running or last A/B test: each turn and the verdict (real cost or not)")]
        private static object AbResult()
        {
            var p = P;
            if (p == null) return new { success = false, error = "monitor not started" };
            // A running test is shown first, otherwise the last finished one; running is true only
            // for the first case.
            var t = p.Ab ?? p.LastAb;
            return t == null ? (object)new { success = false, error = "no A/B test this session" } : new
            {
                success = true, what = t.What, done = t.Done, running = p.Ab != null, status = t.Status,
                turns = t.Phases.Select(x => new
                {
                    state = x.On ? "normal" : "off", x.Capture,
                    cpuMainMs = double.IsNaN(x.CpuMainMs) ? (double?)null : Math.Round(x.CpuMainMs, 3),
                    frameMs = Math.Round(x.FrameMs, 3),
                    garbageKbPerFrame = double.IsNaN(x.GarbageKbPerFrame) ? (double?)null : Math.Round(x.GarbageKbPerFrame, 2),
                    fps1Low = Math.Round(x.Fps1Low, 1),
                    gcPerMin = Math.Round(x.GcPerMin, 1),
                    slowFramesPerMin = Math.Round(x.SlowPerMin, 1),
                    scriptRuns = t.Script == null ? (int?)null : x.ScriptRuns
                }).ToList(),
                script = t.Script == null ? null : new
                {
                    spec = t.Script.Spec.Length > 200 ? t.Script.Spec.Substring(0, 200) + "..." : t.Script.Spec,
                    runs = t.Script.Runs, failed = t.Script.Failed, lastFailure = t.Script.LastFailure
                },
                verdict = t.Verdict, details = t.VerdictLines
            };
        }

        [BridgeTool("perf/object_costs", "Find the most expensive objects here: for a few seconds (default 20) time each object's per-frame code (game update loops and mods' Update, with the mod patches on them) per object, then rank objects and prefabs (all loaded copies together). Pauses the normal recording. Read with perf/object_costs_result; instanceIds work with debug/inspect_object and perf/ab_test objectId")]
        private static object ObjectCostsTool(float seconds = 20f)
        {
            var p = P;
            if (p == null) return new { success = false, error = "monitor not started" };
            // StartObjectCosts returns the run itself; its Error is checked here and its Seconds
            // holds the length actually used.
            var oc = p.StartObjectCosts(seconds);
            if (oc.Error != null) return new { success = false, error = oc.Error };
            // expectedSeconds adds 8 seconds to the recording time: 20 s becomes 28.
            return new { success = true, seconds = oc.Seconds, expectedSeconds = Math.Round(oc.Seconds + 8, 0), note = "read the result with perf/object_costs_result" };
        }

        [BridgeTool("perf/object_costs_result", "Result of the running or last perf/object_costs: most expensive prefabs (all copies together) and single objects, ms of main-thread time per frame, with their parts, distance and instanceId")]
        private static object ObjectCostsResult(int count = 20)
        {
            // Reads the static Running or Last run, so no plugin is needed to fetch a result.
            var oc = ObjectCosts.Running ?? ObjectCosts.Last;
            if (oc == null) return new { success = false, error = "no object costs recording this session" };
            // An unfinished run is still a successful call, with done false and the current
            // status, so the agent keeps polling.
            if (!oc.Done) return new { success = true, done = false, status = oc.Status };
            // count is raised to at least 1 and used for both the prefab and the single-object
            // lists.
            int n = Math.Max(1, count);
            // success follows the finished run's Error. Parts are printed as name and milliseconds
            // with four decimals, and a NaN distance becomes null.
            return new
            {
                success = oc.Error == null, error = oc.Error, done = true, methodsTimed = oc.MethodsTimed, frames = oc.Frames,
                totalMsPerFrame = Math.Round(oc.TotalMs, 3), objects = oc.Objects.Count,
                prefabs = oc.Prefabs.Take(n).Select(x => new { x.Prefab, copies = x.Objects, msPerFrame = Math.Round(x.Ms, 4), worstCopyMs = Math.Round(x.MaxMs, 4), modCode = x.Mods }).ToList(),
                single = oc.Objects.Take(n).Select(x => new { x.Prefab, x.InstanceId, msPerFrame = Math.Round(x.Ms, 4), callsPerFrame = Math.Round(x.CallsPerFrame, 1), distanceM = double.IsNaN(x.DistanceM) ? (double?)null : x.DistanceM, x.Path, parts = x.Parts.Select(t => $"{t.Item1} {t.Item2:0.0000}").ToList(), modCode = x.Mods }).ToList(),
                note = "Self time of per-frame methods per object, including the mod patches on them; the timers add a little to every call, so compare objects with each other. Mod patches on game methods are inside the game method's part (perf/ab_test with a mod shows those)."
            };
        }

        [BridgeTool("perf/log_errors", "Errors and warnings in the BepInEx log this session, per mod (a mod's own log name, or for game/Unity errors the first mod in the stack trace), and the most repeated messages with their stack. Errors repeated every frame cost CPU")]
        private static object LogErrors(int count = 15)
        {
            var p = P;
            var log = LogWatch.Instance;
            // Both the plugin and the LogWatch instance are needed; either missing gives the same
            // error.
            if (p == null || log == null) return new { success = false, error = "monitor not started" };
            // The log error file is written before the numbers are read; the file path is returned
            // at the end of the answer.
            p.WriteLogErrors();
            // LogWatch.Now is in seconds, and minutes has a floor of one second (1/60) to avoid
            // dividing by zero right after start: at 30 s, minutes is 0.5 and 10 errors give 20
            // per minute.
            double minutes = Math.Max(1 / 60.0, LogWatch.Now / 60.0);
            // Stacks are split on newlines and cut to 5 lines, empty ones become null;
            // logWriteMsPerMinute is null unless LogWatch is timing writes.
            return new
            {
                success = true,
                errors = log.Errors,
                warnings = log.Warnings,
                errorsPerMinute = Math.Round(log.Errors / minutes, 2),
                byMod = log.ByMod(p.Registry, null).Take(Math.Max(1, count)).Select(r => new
                {
                    r.Mod, r.Errors, r.Warnings, r.Exceptions,
                    lastSeenSecondsAgo = Math.Round(LogWatch.Now - r.LastSeen, 0), example = r.Top?.Message
                }).ToList(),
                messages = log.TopMessages(p.Registry, Math.Max(1, count), null).Select(x => new
                {
                    mod = x.owner, logName = x.entry.Source, x.entry.Level, count = x.inc,
                    message = x.entry.Message, perMinute = Math.Round(x.inc / minutes, 1),
                    stack = x.entry.Stack.Length == 0 ? null : x.entry.Stack.Split('\n').Take(5).ToList()
                }).ToList(),
                distinctMessagesNotKept = log.Dropped, logLines = log.Lines,
                logWriteMsPerMinute = LogWatch.Timed ? (double?)Math.Round(LogWatch.TicksToMs(LogWatch.MainThreadTicks) / minutes, 1) : null,
                floods = log.Floods().Take(Math.Max(1, count)).Select(f => new
                {
                    mod = LogWatch.FloodOwner(f, p.Registry), logName = f.Source, level = f.Level, message = f.Message,
                    peakPerSecond = f.PeakPerSecond, secondsFlooding = f.FloodSeconds, lines = f.Total,
                    firstSecondsAgo = Math.Round(LogWatch.Now - f.FirstFlood, 0), lastSecondsAgo = Math.Round(LogWatch.Now - f.LastFlood, 0)
                }).ToList(),
                floodNote = $"A flood = one message written more than {LogWatch.FloodThreshold} times in one second (levels BepInEx doesn't write to LogOutput.log, usually Debug, are left out). logWriteMsPerMinute = main-thread time BepInEx spent writing log lines (Unity's own cost of building errors comes on top).",
                file = Path.Combine(p.SessionFolder, "log_errors.csv")
            };
        }

        [BridgeTool("perf/relog_test", "Start a relog test here (in a world): this is cycle 0. Then log out and back in a few times (world/logout + world/enter, or examples/relog-test.json); after each login, once the world has settled (settleSeconds), a cycle is recorded: error counts, game objects, materials and (census = true) a memory census. Before logging out again, wait until perf/relog_result says busy = false. Read the result with perf/relog_result")]
        private static object RelogTestTool(bool census = true, int settleSeconds = 10, int relogs = 3)
        {
            var p = P;
            if (p == null) return new { success = false, error = "monitor not started" };
            // Busy never refuses here; the running-test check below gives its own message, and it
            // comes after the world check, so outside a world the world error is reported first.
            Busy(p, refuse: false);
            if (!p.WorldReady) return new { success = false, error = "not in a world yet (or the world is still loading)" };
            if (p.TestRunning != null) return new { success = false, error = $"{p.TestRunning} is running; stop it first (perf/stop)" };
            // A new test replaces any earlier RelogTest.Running, so only the latest relog test is
            // kept and read by perf/relog_result.
            RelogTest.Running = new RelogTest(census, settleSeconds, relogs);
            // settleSeconds and relogs are read back from the created test, so the answer shows
            // what it holds rather than the raw arguments.
            return new { success = true, census, settleSeconds = RelogTest.Running.SettleSeconds, relogs = RelogTest.Running.Relogs,
                         note = "cycle 0 is recorded now; wait for perf/relog_result busy = false, then log out and back in, wait again, and so on. Two relogs or more are needed to see what grows every cycle." };
        }

        [BridgeTool("perf/relog_result", "Result of the relog test: busy (true = a cycle is being recorded; don't log out yet), each cycle (game objects, materials, live memory, full GC ms), errors and warnings that first appeared after the first logout with their count per cycle, and static fields, component types and Unity objects that grew in every cycle (the signs of state a mod keeps across logouts)")]
        private static object RelogResult(int count = 15)
        {
            var p = P;
            var t = RelogTest.Running;
            // Without a plugin or a relog test there is nothing to read; the plugin is needed for
            // its registry below.
            if (p == null || t == null) return new { success = false, error = "no relog test this session (perf/relog_test)" };
            int n = Math.Max(1, count);
            // The false argument asks for growing static fields and true for growing component
            // types; the static list feeds both the answer and the summary.
            var statics = t.GrowingEveryCycle(false);
            var components = t.GrowingEveryCycle(true);
            // censusObjects below 0 stands for a cycle without a census and is shown as null; MB
            // and GC values go through Round. Static keys are split into owner and root by
            // MemoryCensus.SplitKey.
            return new
            {
                success = true,
                busy = t.Busy, finished = t.Finished, status = t.Status,
                logouts = t.Logouts,
                cycles = t.Cycles.Select(c => new
                {
                    c.Number,
                    sessionSeconds = Math.Round(c.SessionSeconds, 0),
                    objectsLoaded = c.ObjectsLoaded,
                    gameObjects = c.GameObjects,
                    materials = c.Materials,
                    liveMbAfterGc = Round(c.MonoUsedMb),
                    fullGcMs = Round(c.GcMs),
                    censusObjects = c.CensusObjects < 0 ? (long?)null : c.CensusObjects,
                    recorded = c.Done
                }).ToList(),
                newErrorsAfterRelog = t.NewErrors(p.Registry).Take(n).Select(x => new
                {
                    mod = x.owner, logName = x.entry.Source, x.entry.Level, message = x.entry.Message,
                    total = x.entry.Count, perCycle = x.per, x.whenFirst,
                    stack = x.entry.Stack.Length == 0 ? null : x.entry.Stack.Split('\n').Take(5).ToList()
                }).ToList(),
                staticsGrowingEveryCycle = statics.Take(n).Select(x => { var key = MemoryCensus.SplitKey(x.key); return new { key.owner, key.root, objectsPerCycle = x.values }; }).ToList(),
                unityGrowingEveryCycle = components.Take(n).Select(x => new { what = x.key, perCycle = x.values }).ToList(),
                summary = RelogSummary(t, statics),
                note = "perCycle: how many times each message was logged from that cycle's login to the next (the last one up to now). whenFirst 'while playing' is the interesting kind; 'during logout or loading' is often normal. Growth needs cycle 0 and at least two relogs with a census."
            };
        }

        /// <summary>Plain-English lines for perf/relog_result: what grow across relogs.</summary>
        private static List<string> RelogSummary(RelogTest t, List<(string, List<long>)> statics)
        {
            // Builds plain-text lines from cycles with a memory value and from the first five
            // growing statics; with fewer than two such cycles and no statics the list stays
            // empty.
            var lines = new List<string>();
            var memory = t.Cycles.Where(c => !double.IsNaN(c.MonoUsedMb)).ToList();
            // Growth needs two cycles with a memory figure; cycles with NaN were filtered out
            // above.
            if (memory.Count >= 2)
            {
                // Growth per relog is the change between the first and last kept cycle divided by
                // their cycle number gap: cycle 0 at 400 MB and cycle 3 at 460 MB give 20 MB per
                // relog.
                double growth = (memory[memory.Count - 1].MonoUsedMb - memory[0].MonoUsedMb) / (memory[memory.Count - 1].Number - memory[0].Number);
                // A plus sign is added for zero or positive growth; negative values carry their
                // own minus from formatting. Numbers are formatted with Csv.Inv and no decimals.
                lines.Add("Live memory after a full clean-up: " + string.Join(" -> ", memory.Select(c => c.MonoUsedMb.ToString("0", Csv.Inv)).ToArray()) +
                          $" MB ({(growth >= 0 ? "+" : "")}{growth.ToString("0", Csv.Inv)} MB per relog); full garbage collection " +
                          string.Join(" -> ", memory.Select(c => c.GcMs.ToString("0", Csv.Inv)).ToArray()) + " ms.");
            }
            // Only the first five statics are named; each list of counts is printed with thousands
            // separators, e.g. 1200 -> 2400 -> 3600 objects.
            foreach (var s in statics.Take(5))
            {
                var key = MemoryCensus.SplitKey(s.Item1);
                lines.Add($"{key.owner}: {key.root} grew every relog ({string.Join(" -> ", s.Item2.Select(x => x.ToString("N0", Csv.Inv)).ToArray())} objects).");
            }
            return lines;
        }

        [BridgeTool("perf/first_opens", "First-open stutter: for the inventory, the map, the build menu, crafting stations and containers, the frame time of the first open this session against later opens (median), and the time of the opening code itself (game plus mod patches). Also opens that were slow again as the first after a relog")]
        private static object FirstOpensTool()
        {
            // Reads only static FirstOpens state; when the timing is not active there is nothing
            // to report.
            if (!FirstOpens.Active) return new { success = false, error = "first-open timing is not active (see the log)" };
            // Later medians go through Round and can be null, while the first open's frame and
            // call times always round to one decimal.
            return new
            {
                success = true,
                windows = FirstOpens.Rows().Select(r => new
                {
                    window = r.Kind, opens = r.Count,
                    firstFrameMs = Math.Round(r.First.FrameMs, 1),
                    firstCallMs = Math.Round(r.First.CallMs, 1),
                    laterMedianFrameMs = Round(r.LaterMedianFrameMs),
                    laterMedianCallMs = Round(r.LaterMedianCallMs),
                    firstAtSessionSeconds = Math.Round(r.First.SessionSeconds, 0)
                }).ToList(),
                firstAfterRelog = FirstOpens.FirstAfterRelog().Select(o => new
                {
                    window = o.Kind, frameMs = Math.Round(o.FrameMs, 1), callMs = Math.Round(o.CallMs, 1),
                    sessionSeconds = Math.Round(o.SessionSeconds, 0)
                }).ToList(),
                note = "frameMs = the slowest of the frame the window opened in and the two after; callMs = the opening method itself, including mod patches on it. A first open far slower than later ones is a one-off load (icons, lists) that could be done earlier. Every open: first_opens.csv in the session folder."
            };
        }

        [BridgeTool("perf/alarms", "Live watch state: pathfinding tiles and links against Unity's limit, the latest memory sample (game objects, materials, loaded objects), log floods, and recent events (teleports, logins, season changes, ValAgentBridge commands) that slow frames are labelled with")]
        private static object AlarmsTool(int events = 30)
        {
            var p = P;
            // Both the plugin and its alarm watch are needed; the memory sample may be missing and
            // is then shown as null.
            if (p == null || p.Alarms == null) return new { success = false, error = "monitor not started" };
            var a = p.Alarms;
            var s = p.Memory.Samples.LastOrDefault();
            // Pathfinding is null while Tiles is negative. The percentage counts queued links
            // together with live ones: 900 links plus 100 queued against a limit of 2000 give
            // 50.0. Event ages use the Unity real-time clock, memory age uses session seconds.
            return new
            {
                success = true,
                pathfinding = a.Tiles < 0 ? null : new
                {
                    tiles = a.Tiles, links = a.Links, linksWaitingRemoval = a.LinksQueued, tilesWaitingRemoval = a.TilesQueued,
                    pctOfLimit = Math.Round(100.0 * (a.Links + a.LinksQueued) / Alarms.LinkLimit, 1), limit = Alarms.LinkLimit
                },
                memory = s == null ? null : new
                {
                    secondsAgo = Math.Round(p.SessionSeconds - s.SessionSeconds, 0), s.InWorld,
                    objectsLoaded = s.Instances, gameObjects = s.GameObjects, materials = s.Materials,
                    textures = s.Textures, meshes = s.Meshes, monoUsedMb = Round(s.MonoUsedMb)
                },
                logWriteMsLastSecond = Math.Round(a.LastSecondLogMs, 1),
                floods = LogWatch.Instance?.Floods().Take(10).Select(f => new { mod = LogWatch.FloodOwner(f, p.Registry), f.Message, f.PeakPerSecond, lines = f.Total }).ToList(),
                events = Events.Last(Math.Max(1, events)).Select(e => new { e.Kind, e.Detail, secondsAgo = Math.Round(Time.realtimeSinceStartup - e.At, 1) }).ToList(),
                files = new[] { "events.csv", "pathfinding.csv", "memory.csv" }.Select(f => Path.Combine(p.SessionFolder, f)).ToList()
            };
        }

        [BridgeTool("perf/session_logs", "Past game sessions from their saved logs (newest first): when each ended, whether it closed normally, did not (froze, Task Manager) or crashed, and its errors and warnings with the log names that had the most errors. search = text to find in those logs (matching lines). log = a file name (or 'latest') to read its last lines. Also the report of the last session that did not close normally")]
        private static object SessionLogsTool(int count = 10, string search = "", string log = "", int lines = 40)
        {
            // Works without the plugin; Busy runs only when it exists.
            if (P != null) Busy(P, refuse: false);
            var logs = SessionCheck.SavedLogs();
            // count is clamped to 1..50; these newest sessions are both summarized and searched,
            // while a named log below is looked up in all saved logs.
            var sessions = logs.Take(Math.Max(1, Math.Min(50, count))).ToList();
            object found = null;
            if (!string.IsNullOrWhiteSpace(search))
            {
                var hits = new List<object>();
                int matches = 0;
                // Line numbers start at 1 per file. Every match is counted, but only the first 60
                // are kept and each is cut to 300 characters, so total can be larger than shown.
                foreach (var f in sessions)
                {
                    int number = 0;
                    foreach (var line in SessionCheck.ReadLines(f.FullName))
                    {
                        number++;
                        if (line.IndexOf(search, StringComparison.OrdinalIgnoreCase) < 0) continue;
                        matches++;
                        if (hits.Count < 60) hits.Add(new { file = f.Name, line = number, text = line.Length > 300 ? line.Substring(0, 300) : line });
                    }
                }
                found = new { total = matches, shown = hits.Count, lines = hits };
            }
            object shown = null;
            if (!string.IsNullOrWhiteSpace(log))
            {
                // "latest" takes the first saved log, which is the newest; any other name matches
                // exactly or as a prefix, case-insensitively, and the first such log in list order
                // wins.
                var f = log.Trim().Equals("latest", StringComparison.OrdinalIgnoreCase)
                    ? logs.FirstOrDefault()
                    : logs.FirstOrDefault(x => x.Name.Equals(log.Trim(), StringComparison.OrdinalIgnoreCase) || x.Name.StartsWith(log.Trim(), StringComparison.OrdinalIgnoreCase));
                // An unknown log name fails the whole call, even if a search was also asked for.
                if (f == null) return new { success = false, error = $"no saved log '{log}'" };
                var all = SessionCheck.ReadLines(f.FullName).ToList();
                // The line count is clamped to 1..300; Skip keeps the last lines, or all of them
                // when the file is shorter.
                int take = Math.Max(1, Math.Min(300, lines));
                shown = new { file = f.Name, totalLines = all.Count, lastLines = all.Skip(Math.Max(0, all.Count - take)).ToList() };
            }
            string report = null;
            // A missing or unreadable crash report leaves report null; read errors are swallowed
            // so they never fail the call.
            try { if (File.Exists(SessionCheck.CrashReportPath)) report = File.ReadAllText(SessionCheck.CrashReportPath); } catch { }
            return new
            {
                success = true,
                folder = SessionCheck.LogFolder,
                savedLogs = logs.Count,
                sessions = sessions.Select(SessionCheck.Summarize).Select(s => new
                {
                    s.File,
                    ended = s.Ended.ToString("yyyy-MM-dd HH:mm:ss"),
                    s.Status,
                    s.SizeKb,
                    s.Errors,
                    s.Warnings,
                    mostErrors = s.ErrorSources.Select(e => $"{e.Source} ({e.Count})").ToList()
                }).ToList(),
                search = found,
                log = shown,
                lastCrashThisLaunch = SessionCheck.LastCrash != null,
                likelyMod = SessionCheck.LikelyMod,
                lastCrashReport = report,
                note = "Errors here are per log name: game and Unity errors show as 'Unity Log'; perf/log_errors splits the current session by mod. Logs saved before ValPerfMonitor 1.1.0 are not checked for crashes."
            };
        }

        [BridgeTool("perf/memory_census", "Count what keeps the managed heap full: every object reachable from static fields and from all components/ScriptableObjects, grouped by mod, by root (one static field or one component type) and by object type, plus Harmony's copies of patched methods split by patching mod, then time a full garbage collection. Each census is compared with the previous one this session (what grew: leak finder). Static fields are read without running any setup code. The game stutters for a few seconds (up to budgetMs per frame); stand still. Read with perf/memory_census_result")]
        private static object MemoryCensusTool(int budgetMs = 100)
        {
            var p = P;
            if (p == null) return new { success = false, error = "monitor not started" };
            // StartMemoryCensus returns the census even when it could not start; its Error decides
            // the answer and BudgetMs echoes the budget in use.
            var c = p.StartMemoryCensus(budgetMs);
            return c.Error != null ? (object)new { success = false, error = c.Error } : new { success = true, budgetMs = c.BudgetMs, note = "read the result with perf/memory_census_result" };
        }

        [BridgeTool("perf/memory_census_result", "Result of the running or last perf/memory_census. All sizes are MB (numbers), all counts are object counts. summary: plain-English lines. gc: full garbage collection ms. byOwner / byRoot / byType: what keeps the most live objects. harmonyByMod: Harmony's copies of patched methods per patching mod. growth: what grew since the previous census this session (null on the first)")]
        private static object MemoryCensusResult(int count = 15)
        {
            // Reads the static running or last census, so no plugin is needed to fetch a result.
            var c = MemoryCensus.Running ?? MemoryCensus.Last;
            if (c == null) return new { success = false, error = "no memory census this session" };
            // While running, the call succeeds with done false, the status and the frames used so
            // far.
            if (!c.Done) return new { success = true, done = false, status = c.Status, frames = c.Frames };
            // A finished census with an error reports it with done true, so the agent knows to
            // stop polling.
            if (c.Error != null) return new { success = false, done = true, error = c.Error };
            // count is raised to at least 1 and cuts every list below; harmonyByMod is null when
            // no patched methods were counted, and growth is null on the first census of the
            // session.
            int n = Math.Max(1, count);
            return new
            {
                success = true,
                done = true,
                summary = c.Plain(),
                file = c.File,
                gc = new { medianMs = Math.Round(c.GcMedianMs, 1), runsMs = c.GcMs.Select(x => Math.Round(x, 1)).ToList() },
                memory = new
                {
                    monoUsedMbBefore = MemoryCensus.MbNum(c.MonoUsedBefore),
                    monoUsedMbAfterGc = MemoryCensus.MbNum(c.MonoUsedAfterGc),
                    monoHeapMbBefore = MemoryCensus.MbNum(c.MonoHeapBefore),
                    monoHeapMbAfter = MemoryCensus.MbNum(c.MonoHeapAfter),
                    objectsReached = c.Objects,
                    objectsMb = MemoryCensus.MbNum(c.CountedBytes)
                },
                byOwner = c.ByOwner.Take(n).Select(r => new { owner = r.Name, objects = r.Count, mb = MemoryCensus.MbNum(r.Bytes) }).ToList(),
                monitorItself = c.Self == null ? null : new { objects = c.Self.Count, mb = MemoryCensus.MbNum(c.Self.Bytes) },
                byRoot = c.ByRoot.Take(n).Select(r => new
                {
                    owner = r.Owner, root = r.Name, objects = r.Count, mb = MemoryCensus.MbNum(r.Bytes),
                    topTypes = r.Types.Select(t => new { t.type, objects = t.count, mb = MemoryCensus.MbNum(t.bytes) }).ToList()
                }).ToList(),
                byType = c.ByType.Take(n).Select(t => new { t.type, objects = t.count, mb = MemoryCensus.MbNum(t.bytes) }).ToList(),
                harmonyByMod = c.PatchedMethods == 0 ? null : new { patchedMethods = c.PatchedMethods, objects = c.PatchObjects, mb = MemoryCensus.MbNum(c.PatchBytes), mods = c.HarmonyByMod.Take(n).Select(x => new { mod = x.owner, x.methods, x.objects, mb = MemoryCensus.MbNum(x.bytes) }).ToList(),
                    note = "A method patched by several mods is shared out evenly between them. 'ValPerfMonitor probes (this monitor)' is the monitor's own cost and goes away without it." },
                growth = !c.HasPrevious ? null : new
                {
                    minutesSincePrevious = Math.Round(c.PrevMinutesAgo, 1),
                    objectsChange = c.Objects - c.PrevObjects,
                    liveMbChange = MemoryCensus.MbNum(c.MonoUsedAfterGc - c.PrevUsedAfterGc),
                    gcMsBefore = Math.Round(c.PrevGcMs, 1),
                    gcMsNow = Math.Round(c.GcMedianMs, 1),
                    byOwner = c.OwnerGrowth.Take(n).Select(g => new { g.owner, objectsAdded = g.objects, mbAdded = MemoryCensus.MbNum(g.bytes) }).ToList(),
                    byRoot = c.RootGrowth.Take(n).Select(g => { var key = MemoryCensus.SplitKey(g.owner); return new { key.owner, key.root, objectsAdded = g.objects, mbAdded = MemoryCensus.MbNum(g.bytes) }; }).ToList(),
                    note = "Only what grew. A root never shows more than its owner grew (objects can move between roots of one owner between censuses). Growth in every census while standing in one place suggests a leak; one-off growth is usually objects loading as the player moves."
                },
                unity = c.Unity == null ? null : new
                {
                    gameObjects = c.Unity.GameObjects, switchedOff = c.Unity.Inactive, hidden = c.Unity.Hidden,
                    materials = c.Unity.Materials, materialCopies = c.Unity.MaterialCopies,
                    byScene = c.Unity.ByScene.Take(n).Select(x => new { scene = x.Item1, gameObjects = x.Item2 }).ToList(),
                    byRoot = c.Unity.ByRoot.Take(n).Select(x => new { root = x.Item1, gameObjects = x.Item2 }).ToList(),
                    byMaterial = c.Unity.ByMaterial.Take(n).Select(x => new { material = x.Item1, count = x.Item2 }).ToList(),
                    growth = !c.Unity.HasPrevious ? null : new
                    {
                        byScene = c.Unity.SceneGrowth.Take(n).Select(x => new { scene = x.Item1, added = x.Item2 }).ToList(),
                        byRoot = c.Unity.RootGrowth.Take(n).Select(x => new { root = x.Item1, added = x.Item2 }).ToList(),
                        byMaterial = c.Unity.MaterialGrowth.Take(n).Select(x => new { material = x.Item1, added = x.Item2 }).ToList()
                    },
                    note = "Unity's own objects (not in the managed counts above). Copies are grouped with their original ((Clone)/(Instance) left out). Growth while the world stays the same is a leak."
                },
                bigObjects = c.Big.Take(n).Select(b => new { totalMb = MemoryCensus.MbNum(b.bytes), b.what }).ToList(),
                census = new
                {
                    staticsRead = c.StaticsRead,
                    staticsNote = c.StaticsNote,
                    staticFields = c.StaticRoots,
                    typesNotSetUp = c.TypesNotSetUp,
                    components = c.ComponentObjects,
                    readErrors = c.Errors,
                    errorSamples = c.ErrorSamples,
                    unreadable = c.Unreadable,
                    unreadableSamples = c.UnreadableSamples,
                    workSeconds = Math.Round(c.SliceMsTotal / 1000d, 1),
                    frames = c.Frames,
                    longestFrameMs = Math.Round(c.MaxSliceMs, 0),
                    longestFrameAt = c.MaxSliceAt,
                    gcsDuringWalk = c.GcsDuringWalk
                },
                note = "Sizes are approximate. Each object counts once, under the first root that reaches it (game and engine first, then libraries, then mods). Lists are sorted by object count, which is what makes a full garbage collection slow."
            };
        }

        /// <summary>
        /// NaN becomes null; any other value rounds to two decimals with Math.Round's default
        /// rounding to even, so 12.3456 gives 12.35 and 0.125 gives 0.12.
        /// </summary>
        private static double? Round(double v) => double.IsNaN(v) ? (double?)null : Math.Round(v, 2);
    }
}
