/*
 * Times each asset clean-up the game runs in Game.CollectResources and records its effect on
 * memory. Attach patches that method with Prefix, which opens a Run, and with Transpiler, which
 * routes Unity's returned AsyncOperation into Track. Frame is then called for each finished frame;
 * it fills in the run's frame times and closes it through Finish. That happens when Unity reports
 * the operation done, after a fixed watch window when no operation was captured, or at the latest
 * after a minute. Only one run is open at a time, in Current; Finish moves it to Last, logs it and
 * raises Finished.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection.Emit;
using UnityEngine;
using Debug = UnityEngine.Debug;
using Object = UnityEngine.Object;

namespace ValPerfMonitor
{
    /// <summary>
    /// Times the game's own asset clean-up: <c>Game.CollectResources</c>, which calls
    /// <c>Resources.UnloadUnusedAssets</c>, from the frame that asked for it until
    /// Unity is done, with memory before and after.
    /// </summary>
    internal static class AssetCleanup
    {
        /// <summary>One clean-up the game asked for.</summary>
        public sealed class Run
        {
            public string Reason;
            public int AskFrame;
            public long AskTick;
            public float AskedAt;
            public float AskFrameMs;
            public float LongestMs;
            public float AfterMs;
            public int Frames;
            public bool Timed;
            public long HeapBefore, HeapAfter, UnityBefore, UnityAfter;
            public AsyncOperation Op;
            /// <summary>
            /// MaxValue means not yet done, so Label treats every later frame or tick as still
            /// inside an open run.
            /// </summary>
            public int DoneFrame = int.MaxValue;
            public long DoneTick = long.MaxValue;
            /// <summary>
            /// Set by Finish; -1 until then.
            /// </summary>
            public float DoneAt = -1f;
            public double DoneSession = -1;
            /// <summary>
            /// -1 means not counted; Describe shows the counts only when both sides are zero or
            /// more.
            /// </summary>
            public int MaterialsBefore = -1, MaterialsAfter = -1;
            public int TexturesBefore = -1, TexturesAfter = -1;
            public int MeshesBefore = -1, MeshesAfter = -1;
        }

        /// <summary>
        /// Current is the open run, if any; Last is the most recently finished one.
        /// </summary>
        public static Run Current, Last;
        /// <summary>
        /// When set, Prefix and Finish also count loaded materials, textures and meshes.
        /// </summary>
        public static bool CountUnityObjects;

        public static Action<Run> Finished;

        /// <summary>
        /// Session time of every finished run, in the order the runs finished.
        /// </summary>
        public static readonly List<double> DoneAtSession = new List<double>();

        /// <summary>
        /// Without a captured operation a run ends after WatchSeconds; any run ends after
        /// GiveUpSeconds, even if Unity never reports done.
        /// </summary>
        const float WatchSeconds = 5f;
        const float GiveUpSeconds = 60f;
        static ManualLogSource _log;
        /// <summary>
        /// Set by Transpiler only when it rewrote the method.
        /// </summary>
        static bool _transpiled;

        public static void Attach(string harmonyId, ManualLogSource log)
        {
            _log = log;
            var method = AccessTools.Method(typeof(Game), "CollectResources",
                new[] { typeof(bool) });
            if (method == null)
            {
                log.LogInfo("Game.CollectResources is not there: the game's asset " +
                            "clean-up is not timed.");
                return;
            }
            try
            {
                new Harmony(harmonyId).Patch(method,
                    prefix: new HarmonyMethod(typeof(AssetCleanup), "Prefix"),
                    transpiler: new HarmonyMethod(typeof(AssetCleanup), "Transpiler"));
                // Harmony runs the transpiler during Patch, so _transpiled is already known here.
                if (!_transpiled)
                    log.LogInfo("Game.CollectResources is not as expected: the asset " +
                                "clean-up is timed by the slowest frame in the 5 s after " +
                                "it instead of until Unity is done.");
            }
            catch (Exception e)
            {
                log.LogInfo("The game's asset clean-up is not timed: " + e.Message);
            }
        }

        /// <summary>
        /// Asks Unity itself when it has done the clean-up. The game ignores the
        /// return value of <c>Resources.UnloadUnusedAssets</c>, so nothing else can
        /// be told when Unity's part ends.
        /// </summary>
        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            var unload = AccessTools.Method(typeof(Resources), "UnloadUnusedAssets");
            var track = AccessTools.Method(typeof(AssetCleanup), "Track");
            var code = instructions.ToList();
            int calls = 0;
            // The rewrite is made only when there is exactly one call to UnloadUnusedAssets whose
            // result is popped; any other shape leaves the method unchanged and _transpiled false.
            for (int i = 0; i + 1 < code.Count; i++)
                if (code[i].Calls(unload) && code[i + 1].opcode == OpCodes.Pop) calls++;
            if (calls != 1 || unload == null) return code;
            for (int i = 0; i + 1 < code.Count; i++)
                if (code[i].Calls(unload) && code[i + 1].opcode == OpCodes.Pop)
                {
                    // The pop becomes a call to Track, which takes the AsyncOperation off the
                    // stack just as the pop did, so the stack stays balanced.
                    code[i + 1].opcode = OpCodes.Call;
                    code[i + 1].operand = track;
                    break;
                }
            _transpiled = true;
            return code;
        }

        static void Prefix()
        {
            try
            {
                // The "before" values are read here, ahead of the game's own method body.
                var run = new Run
                {
                    Reason = Reason(),
                    AskFrame = Time.frameCount,
                    AskTick = Stopwatch.GetTimestamp(),
                    AskedAt = Time.realtimeSinceStartup,
                    HeapBefore = GC.GetTotalMemory(false),
                    UnityBefore = UnityEngine.Profiling.Profiler.GetTotalAllocatedMemoryLong()
                };
                // Counting every loaded object of three types is slow, so it only happens when
                // CountUnityObjects is set.
                if (CountUnityObjects)
                {
                    run.MaterialsBefore = Count(typeof(Material));
                    run.TexturesBefore = Count(typeof(Texture));
                    run.MeshesBefore = Count(typeof(Mesh));
                    Plugin.Instance?.MarkHeavy();
                }
                // A run still open when a new one is asked for is closed first, with the current
                // frame and tick as its end.
                if (Current != null) Finish(Current);
                Current = run;
                Events.Mark("asset cleanup", run.Reason);
            }
            catch (Exception e)
            {
                _log?.LogDebug("Asset clean-up: " + e.Message);
            }
        }

        public static void Track(AsyncOperation op)
        {
            // Only an operation from the frame that opened Current is taken, which ties it to the
            // call made right after Prefix.
            if (Current != null && Current.AskFrame == Time.frameCount)
                Current.Op = op;
        }

        static string Reason()
        {
            try
            {
                // Skips two frames and looks at up to eight callers for a known name.
                var frames = new StackTrace(2, false).GetFrames() ?? new StackFrame[0];
                foreach (var frame in frames.Take(8))
                {
                    var method = frame.GetMethod();
                    string name = method?.Name ?? "";
                    string type = method?.DeclaringType?.Name ?? "";
                    // CollectResourcesCheckPeriodic is tested before CollectResourcesCheck,
                    // because the shorter name is contained in the longer one.
                    if (name.Contains("CollectResourcesCheckPeriodic")) return "hourly";
                    if (name.Contains("CollectResourcesCheck"))
                        return "20 min check (respawn, sleep or a quiet moment)";
                    if (name.Contains("LoadWorld") || name.Contains("LoadOldWorld"))
                        return "after loading the world";
                    if (type == "ZDOMan") return "leaving the world";
                    if (type == "Terminal") return "console command";
                    if (type.Contains("HourlyAssetUnload"))
                        return "hourly, held for an empty server (ValheimCommunityPatch)";
                }
            }
            catch
            {
            }
            // A caller that is not recognised, or a failing stack walk, gives this generic reason.
            return "asked by the game";
        }

        static int Count(Type t)
        {
            try
            {
                // FindObjectsOfTypeAll also counts loaded assets that are not in a scene. A
                // failure returns -1, which marks the count as unknown.
                return Resources.FindObjectsOfTypeAll(t).Length;
            }
            catch
            {
                return -1;
            }
        }

        /// <summary>
        /// Takes one finished frame, either by frame number or, when toTick is positive, by the
        /// tick span fromTick to toTick. Frames ending before the ask are ignored, and the frame
        /// containing the ask only records AskFrameMs. Example: asked in frame 100, frames 101 to
        /// 103 add to Frames, AfterMs and LongestMs; if the operation is done at 103, DoneFrame is
        /// 103 and Frames is 3. Returns true only when a run ends here while objects are being
        /// counted.
        /// </summary>
        public static bool Frame(float ms, int frame, long fromTick = 0, long toTick = 0)
        {
            var run = Current;
            if (run == null) return false;
            bool byTicks = toTick > 0;
            if (byTicks ? toTick < run.AskTick : frame < run.AskFrame) return false;
            if (byTicks ? run.AskTick > fromTick : frame == run.AskFrame)
            {
                run.AskFrameMs = ms;
                return false;
            }
            run.Frames++;
            run.AfterMs += ms;
            if (ms > run.LongestMs) run.LongestMs = ms;
            float now = Time.realtimeSinceStartup;
            bool done;
            try
            {
                // With a captured operation, done means Unity finished it; without one, it means
                // the watch window has passed. A failing read also counts as done.
                done = run.Op != null ? run.Op.isDone : now - run.AskedAt >= WatchSeconds;
            }
            catch
            {
                done = true;
            }
            if (!done && now - run.AskedAt < GiveUpSeconds) return false;
            // Timed is true only when Unity itself reported the operation done, not when the 60 s
            // limit ended the run.
            run.Timed = run.Op != null && done;
            run.DoneFrame = frame;
            if (byTicks) run.DoneTick = toTick;
            Finish(run);
            return CountUnityObjects;
        }

        static void Finish(Run r)
        {
            // Clears Current only if it is this run, so closing an older run cannot drop a newer
            // one.
            if (Current == r) Current = null;
            // Drops the operation, so the finished run keeps no Unity handle.
            r.Op = null;
            r.DoneAt = Time.realtimeSinceStartup;
            // DoneFrame and DoneTick set by Frame are kept; a run closed by Prefix gets the
            // current frame and tick.
            if (r.DoneFrame == int.MaxValue) r.DoneFrame = Time.frameCount;
            if (r.DoneTick == long.MaxValue) r.DoneTick = Stopwatch.GetTimestamp();
            // Falls back to realtime since startup when there is no plugin instance.
            r.DoneSession = Plugin.Instance != null ? Plugin.Instance.SessionSeconds : r.DoneAt;
            try
            {
                r.HeapAfter = GC.GetTotalMemory(false);
                r.UnityAfter = UnityEngine.Profiling.Profiler.GetTotalAllocatedMemoryLong();
                if (CountUnityObjects)
                {
                    r.MaterialsAfter = Count(typeof(Material));
                    r.TexturesAfter = Count(typeof(Texture));
                    r.MeshesAfter = Count(typeof(Mesh));
                }
            }
            catch
            {
            }
            Last = r;
            DoneAtSession.Add(r.DoneSession);
            _log?.LogInfo(Describe(r));
            try
            {
                // A failing listener is logged at debug level and does not stop the run from being
                // recorded.
                Finished?.Invoke(r);
            }
            catch (Exception e)
            {
                _log?.LogDebug("Asset clean-up: " + e.Message);
            }
        }

        public static string Label(int frame)
        {
            // Current is checked before Last. While Current is open its DoneFrame is int.MaxValue,
            // so every frame after the ask reads "yes".
            foreach (var run in new[] { Current, Last })
            {
                if (run == null) continue;
                if (frame == run.AskFrame) return "asked";
                if (frame > run.AskFrame && frame <= run.DoneFrame) return "yes";
            }
            return "";
        }

        public static string Label(long fromTick, long toTick)
        {
            foreach (var run in new[] { Current, Last })
            {
                if (run == null) continue;
                // Same rule as Frame uses with ticks: the span containing the ask tick is "asked",
                // and spans that start at or after it and before the done tick are "yes".
                if (run.AskTick > fromTick && run.AskTick <= toTick) return "asked";
                if (run.AskTick <= fromTick && fromTick < run.DoneTick) return "yes";
            }
            return "";
        }

        public static string Describe(Run r)
        {
            // Timed runs report the frames and time until Unity was done; others report only the
            // slowest frame in the watch window.
            string timing = r.Timed
                ? string.Format("Unity was done after {0} frame{1} ({2:0.0} s); the slowest froze the game for {3:0} ms",
                    r.Frames, r.Frames == 1 ? "" : "s", r.AfterMs / 1000f, r.LongestMs)
                : string.Format("slowest frame in the {0:0} s after it {1:0} ms", WatchSeconds, r.LongestMs);
            // Unity's memory is shown only when both readings are positive.
            string memory = "managed memory " + Mb(r.HeapBefore) + " -> " + Mb(r.HeapAfter) + " MB"
                + (r.UnityBefore > 0 && r.UnityAfter > 0
                    ? ", Unity's memory " + Mb(r.UnityBefore) + " -> " + Mb(r.UnityAfter) + " MB"
                    : "");
            if (r.MaterialsBefore >= 0 && r.MaterialsAfter >= 0)
                memory += string.Format("; materials {0:N0} -> {1:N0}, textures {2:N0} -> {3:N0}, meshes {4:N0} -> {5:N0}",
                    r.MaterialsBefore, r.MaterialsAfter, r.TexturesBefore, r.TexturesAfter,
                    r.MeshesBefore, r.MeshesAfter);
            return string.Format("Asset clean-up ({0}; the game's Resources.UnloadUnusedAssets): {1}; " +
                                 "the frame that asked for it took {2:0} ms. {3}.",
                r.Reason, timing, r.AskFrameMs, memory);
        }

        static string Mb(long bytes)
        {
            // Whole megabytes in the invariant culture; 157,286,400 bytes gives 150.
            return (bytes / 1048576.0).ToString("0", Csv.Inv);
        }
    }
}
