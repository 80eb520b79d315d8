using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using UnityEngine;
using UnityEngine.Profiling;

namespace ValPerfMonitor
{
    // Things the game will not tell you on its own:
    // 1. Pathfinding links: when Unity's NavMeshLink pool runs out, it logs "Failed to allocate NavMeshLink"
    //    every single frame and stops creating links for NEW navmesh tiles. Creatures spawned in areas whose
    //    tiles have no links left stop finding paths at all.
    // 2. Log floods: masses of identical messages, typically a mod logging a failing call inside its Update
    //    loop. They cost frame time of their own and fill the disk.
    // 3. Game objects and materials piling up while the loaded world stays about the same.
    // 4. Live memory: how much memory really is reachable. A rate of arriving garbage having gone UP is
    //    not a clean culprit: it also rises when frames get slower, since more garbage is made per
    //    second; live memory that keeps climbing is quite another story. Only a value read right after
    //    a garbage collection is comparable between times.
    internal sealed class Alarms
    {
        readonly Plugin _p;
        float _nextSecond;
        long _lastLogTicks;
        public double LastSecondLogMs;

        /// <summary>
        /// -1 means not sampled yet.
        /// </summary>
        public int Tiles = -1, Links = -1, LinksQueued = -1, TilesQueued = -1;
        public const int LinkLimit = 65535;   // about the size of Unity's NavMeshLink pool
        float _nextPath;
        bool _pathBroken, _pathHeader;
        // Reflection targets (internal members of the game's Pathfinding class).
        static FieldInfo _tilesF, _linkQueueF, _tileQueueF, _links1F, _links2F;

        double _liveWarnedAt;
        int _gcWindow;
        long _minUsed;
        int _goWarnedAt, _matWarnedAt;
        /// <summary>
        /// Starting far in the past lets the first warning of each kind pass its cooldown.
        /// </summary>
        float _lastPathWarn = -1e9f, _lastGoWarn = -1e9f, _lastMatWarn = -1e9f, _lastMatWait = -1e9f,
            _lastLiveWarn = -1e9f, _lastLocNote = -1e9f;

        /// <summary>
        /// Starting from the current tick count keeps log time from before this object existed out
        /// of the first second's figure.
        /// </summary>
        public Alarms(Plugin p) { _p = p; _lastLogTicks = LogWatch.MainThreadTicks; }

        /// <summary>
        /// NaN until the first 60-frame window after a collection has completed.
        /// </summary>
        public double LiveAfterGcMb = double.NaN;

        public void Tick()
        {
            // Polled on every call. Everything below runs once a second.
            Events.Poll();

            // Every second: time spent writing the log.
            float now = Time.realtimeSinceStartup;
            if (now < _nextSecond) return;
            _nextSecond = now + 1f;
            long ticks = LogWatch.MainThreadTicks;
            LastSecondLogMs = LogWatch.TicksToMs(ticks - _lastLogTicks);
            _lastLogTicks = ticks;

            CheckFloods();
            // CheckFloods runs first, so when a NavMeshLink flood resets _nextPath, the pool is
            // sampled in this same second.
            if (now >= _nextPath) SamplePathfinding(now);
        }

        // ---- log floods ---------------------------------------------------------------

        void CheckFloods()
        {
            var lw = LogWatch.Instance;
            if (lw == null) return;
            foreach (var f in lw.TakeNewFloods())
            {
                double now = LogWatch.Now;
                // A flood that stops and later flares up again is one flood: warn at most every five minutes.
                if (now - f.LastWarned < 300) continue;
                f.LastWarned = now;
                string who = LogWatch.FloodOwner(f, _p.Registry);
                // FloodSeconds above 1 means the message has flooded in more than one second.
                string again = f.FloodSeconds > 1 ? $" (flooding again: {f.Total:N0} lines so far)" : "";
                string timed = LogWatch.Timed ? $" Writing the log took {LastSecondLogMs.ToString("0", Csv.Inv)} ms of game time in the last second." : "";
                _p.Log.LogWarning($"Log flood: {who} wrote the same {f.Level} {f.PeakPerSecond} times in one second{again}: \"{Short(f.Message, 140)}\".{timed} " +
                                  "A message repeated this often costs frame time and fills the log. Details: perf/log_errors.");
                // A NavMeshLink allocation storm means the link pool is also worth checking right away.
                if (f.Message.IndexOf("NavMeshLink", StringComparison.Ordinal) >= 0) _nextPath = 0;
                // The toast is shown only while a player is in the world. The log warning is
                // written either way.
                if (Player.m_localPlayer != null) _p.ShowToast($"Log flood: {who} repeats \"{Short(f.Message, 60)}\" {f.PeakPerSecond}x per second.", 12f);
            }
        }

        /// <summary>
        /// For example, a 200-character message with n = 140 becomes 140 characters plus "...".
        /// </summary>
        internal static string Short(string s, int n) => s.Length <= n ? s : s.Substring(0, n) + "...";

        // ---- pathfinding --------------------------------------------------------------

        void SamplePathfinding(float now)
        {
            // The next sample is scheduled before the early returns, so a skipped sample also
            // waits 10 s.
            _nextPath = now + 10f;
            var pf = Pathfinding.instance;
            // Once the members are missing or reading them has failed, pathfinding is never
            // sampled again.
            if (_pathBroken || pf == null || Player.m_localPlayer == null) return;
            try
            {
                if (_tilesF == null)
                {
                    _tilesF = AccessTools.Field(typeof(Pathfinding), "m_tiles");
                    _linkQueueF = AccessTools.Field(typeof(Pathfinding), "m_linkRemoveQueue");
                    _tileQueueF = AccessTools.Field(typeof(Pathfinding), "m_tileRemoveQueue");
                    var tileType = AccessTools.Inner(typeof(Pathfinding), "NavMeshTile");

                    _links1F = tileType == null ? null : AccessTools.Field(tileType, "m_links1");
                    _links2F = tileType == null ? null : AccessTools.Field(tileType, "m_links2");
                    // The tile remove queue is optional. Without it, TilesQueued is -1.
                    if (_tilesF == null || _linkQueueF == null || _links1F == null || _links2F == null)
                    {
                        _pathBroken = true; _p.Log.LogInfo("The game's pathfinding code is not as expected: pathfinding links are not counted."); return;
                    }
                }
                var tiles = (IDictionary)_tilesF.GetValue(pf);
                int links = 0;
                foreach (var tile in tiles.Values)
                {
                    if (tile == null) continue;
                    // A tile whose link list is null adds no links.
                    links += ((ICollection)_links1F.GetValue(tile))?.Count ?? 0;
                    links += ((ICollection)_links2F.GetValue(tile))?.Count ?? 0;
                }
                Tiles = tiles.Count;
                Links = links;
                LinksQueued = ((ICollection)_linkQueueF.GetValue(pf))?.Count ?? 0;
                TilesQueued = _tileQueueF == null ? -1 : ((ICollection)_tileQueueF.GetValue(pf))?.Count ?? 0;
            }
            catch (Exception e) { _pathBroken = true; _p.Log.LogInfo("Pathfinding links are not counted: " + e.Message); return; }
            _p.MarkHeavy();

            if (_p.Writer != null)
            {
                StringBuilder sb = new StringBuilder();
                // The header is written once. Later samples only append rows.
                if (!_pathHeader) sb.Append("time,session_s,tiles,links,links_waiting_removal,tiles_waiting_removal,links_in_use_pct_of_limit,where\n");
                sb.Append(DateTime.Now.ToString("HH:mm:ss", Csv.Inv)).Append(',').Append(Csv.F(_p.SessionSeconds, "0")).Append(',')
                  .Append(Tiles).Append(',').Append(Links).Append(',').Append(LinksQueued).Append(',').Append(TilesQueued).Append(',')
                  .Append(Csv.F(100.0 * (Links + LinksQueued) / LinkLimit, "0.0")).Append(',').Append(Csv.Q(_p.Context.Short)).Append('\n');
                _p.Writer.Append(Path.Combine(_p.SessionFolder, "pathfinding.csv"), sb.ToString());
                _pathHeader = true;
            }

            // The queue entries only disappear once their tiles are removed: both count towards the limit.
            int total = Links + LinksQueued;
            // 75 % of 65,535 is 49,151.25, so warnings start at 49,152 links and come at most
            // every five minutes.
            if (total >= LinkLimit * 0.75 && now - _lastPathWarn > 300)
            {
                _lastPathWarn = now;
                _p.Log.LogWarning($"Pathfinding links: {total:N0} in use ({Links:N0} in {Tiles:N0} tiles, {LinksQueued:N0} waiting to be removed), " +
                                  $"{100.0 * total / LinkLimit:0}% of Unity's limit of about {LinkLimit:N0}. At the limit the game logs \"Failed to allocate NavMeshLink\" " +
                                  "every frame and creatures stop finding paths. Usually caused by many navigation tiles staying loaded (sailing, big areas built up).");
                _p.ShowToast($"Pathfinding links at {100.0 * total / LinkLimit:0}% of Unity's limit ({total:N0}).", 12f);
            }
        }

        // ---- frame memory: live after a full garbage collection ------------------------

        public void FrameMemory(bool gc)
        {
            // A collection opens a window of 60 calls. The lowest reading in that window is taken
            // as live memory.
            if (gc) { _gcWindow = 60; _minUsed = long.MaxValue; }  // measure right after this collection
            if (_gcWindow <= 0) return;
            long used;
            // Zero readings are ignored.
            try { used = Profiler.GetMonoUsedSizeLong(); if (used > 0 && used < _minUsed) _minUsed = used; }  // shrinks only if something was freed during the window
            catch { _gcWindow = 0; return; }
            // 1,048,576 bytes per MB. If no reading above zero came in, the previous value stays.
            if (--_gcWindow == 0 && _minUsed != long.MaxValue) LiveAfterGcMb = _minUsed / 1048576.0;
        }

        // ---- possible leaks: objects up, live memory up, nothing else changed ---------

        // Compare with POSSIBLE CAUSES in mind, not with "a past sample looked alike":
        //  - the set of game objects: entering or leaving a location changes it by thousands and is NOT a leak;
        //  - materials and meshes: the game's own asset clean-up frees them; new locations bring their own,
        //    so a jump is only reported once it is clear that an asset clean-up ran in between.
        public void CheckLeak(MemoryTracker.Sample s, List<MemoryTracker.Sample> all)
        {
            if (!s.InWorld || s.Instances <= 0) return;
            // The reference is the first listed sample in the world with loaded world objects
            // within 15 % of this one. For 10,000 that means 8,500 to 11,500. It must also have
            // game objects and be in the same spot.
            var refSample = all.FirstOrDefault(x => x != s && x.InWorld && x.Instances > 0 && Math.Abs(x.Instances - s.Instances) <= 0.15 * s.Instances
                && x.GameObjects > 0 && SameSpot(x, s));   // only compare within one part of the world
            if (refSample == null) return;
            float now = Time.realtimeSinceStartup;
            string span = ((s.SessionSeconds - refSample.SessionSeconds) / 60).ToString("0", Csv.Inv);
            // A negative location count means unknown. Then all game objects are compared.
            bool hasLoc = s.LocationObjects >= 0 && refSample.LocationObjects >= 0;
            int locDelta = hasLoc ? s.LocationObjects - refSample.LocationObjects : 0;

            // 1) the set of game objects that is not in a location
            int refRest = refSample.GameObjects - (hasLoc ? refSample.LocationObjects : 0);
            int rest = s.GameObjects - (hasLoc ? s.LocationObjects : 0);
            int restDelta = rest - refRest;
            // Both thresholds must hold: with 60,000 other objects, more than 80,000 are needed. A
            // repeat warning needs 30 minutes, or 25 % more than at the last warning.
            if (restDelta > 20000 && restDelta > 0.25 * refRest && (now - _lastGoWarn > 1800 || rest > _goWarnedAt * 1.25))
            {
                _lastGoWarn = now; _goWarnedAt = rest;
                string locNote = hasLoc ? $" Not counting game objects in locations ({refSample.LocationObjects:N0} -> {s.LocationObjects:N0})." : "";
                Warn($"Game objects: {refRest:N0} -> {rest:N0} in {span} min, while loaded world objects stayed about the same ({refSample.Instances:N0} -> {s.Instances:N0}).{locNote}",
                     $"Hidden game objects piling up: {refRest:N0} -> {rest:N0}.");
            }
            else if (hasLoc && s.GameObjects - refSample.GameObjects > 20000 && s.GameObjects - refSample.GameObjects > 0.25 * refSample.GameObjects && now - _lastLocNote > 1800)
            {
                _lastLocNote = now;
                _p.Log.LogInfo($"Game objects: {refSample.GameObjects:N0} -> {s.GameObjects:N0} in {span} min. Not a leak: {locDelta:N0} of them are in locations " +
                               "loaded while exploring (the game loads a location when you first come near one, and Jotunn keeps a copy of modded ones).");
            }

            // 2) materials/meshes: asset clean-ups free them; only call it a leak once one is known to have run
            int matDelta = s.Materials - refSample.Materials;
            // Without location counts locDelta is 0, so this is never true.
            bool explored = locDelta > 20000;
            // The branches are tried in order: while exploring it is only noted, without a
            // clean-up in between it is only noted as waiting, and only otherwise is it called a
            // leak.
            if (matDelta > 1000 && matDelta > 0.30 * refSample.Materials && explored)
            {
                // New locations bring their own materials: not a leak.
                if (now - _lastMatWarn > 1800)
                {
                    _lastMatWarn = now;
                    _p.Log.LogInfo($"Materials: {refSample.Materials:N0} -> {s.Materials:N0} in {span} min while exploring ({locDelta:N0} more game objects in locations): " +
                                   "new locations bring their own materials. Not counted as a leak.");
                }
            }
            else if (matDelta > 1000 && matDelta > 0.30 * refSample.Materials && !AssetCleanup.DoneAtSession.Any(t => t > refSample.SessionSeconds && t < s.SessionSeconds))
            {
                // Materials and meshes are released by the game's own asset clean-up (after a respawn, sleep,
                // or every 20-60 minutes). Until one has run, a jump is the game not releasing them yet:
                // reporting that as a leak would be false, so only note that a check is waiting.
                if (now - _lastMatWait > 1800)
                {
                    _lastMatWait = now;
                    _p.Log.LogInfo($"Materials: {refSample.Materials:N0} -> {s.Materials:N0} in {span} min. Not called a leak yet: the game's asset clean-up " +
                                   "(every 20-60 min, after a respawn, sleep or a quiet moment) frees materials nothing uses any more. Checked again after the next one.");
                }
            }
            else if (matDelta > 1000 && matDelta > 0.30 * refSample.Materials && (now - _lastMatWarn > 1800 || s.Materials > _matWarnedAt * 1.25))
            {
                _lastMatWarn = now; _matWarnedAt = s.Materials;
                Warn($"Materials: {refSample.Materials:N0} -> {s.Materials:N0} in {span} min, while loaded world objects stayed about the same ({refSample.Instances:N0} -> {s.Instances:N0}).",
                     $"Materials piling up: {refSample.Materials:N0} -> {s.Materials:N0}.");
            }

            // 3) live memory: the lowest point measured after a garbage collection.
            // The reference sample passes the same gates as this one (in the world, at least 30 s in it,
            // similar world objects, same part of the world), so both were taken at a settled level.
            var refLive = all.FirstOrDefault(x => x != s && x.InWorld && x.Instances > 0 && Math.Abs(x.Instances - s.Instances) <= 0.15 * s.Instances
                && !double.IsNaN(x.LiveAfterGcMb) && x.WorldSeconds >= 30 && SameSpot(x, s));
            // This reference is chosen on its own and may differ from refSample. Both samples must
            // have spent at least 30 s in the world.
            if (refLive != null && !double.IsNaN(s.LiveAfterGcMb) && s.WorldSeconds >= 30)
            {
                double liveDelta = s.LiveAfterGcMb - refLive.LiveAfterGcMb;
                // Both thresholds must hold: from 1,000 MB, more than 1,500 MB is needed. A repeat
                // warning needs 30 minutes, or 20 % more than at the last warning.
                if (liveDelta > 500 && liveDelta > 0.4 * refLive.LiveAfterGcMb && (now - _lastLiveWarn > 1800 || s.LiveAfterGcMb > _liveWarnedAt * 1.2))
                {
                    _lastLiveWarn = now; _liveWarnedAt = s.LiveAfterGcMb;
                    string liveSpan = ((s.SessionSeconds - refLive.SessionSeconds) / 60).ToString("0", Csv.Inv);
                    Warn($"Mod and game memory (lowest point after garbage collection): {refLive.LiveAfterGcMb:0} -> {s.LiveAfterGcMb:0} MB in {liveSpan} min, " +
                         $"while loaded world objects stayed about the same ({refLive.Instances:N0} -> {s.Instances:N0}). More live memory also makes every garbage-collection stutter longer.",
                         $"Memory piling up: {refLive.LiveAfterGcMb:0} -> {s.LiveAfterGcMb:0} MB.");
                }
            }
        }

        static bool SameSpot(MemoryTracker.Sample a, MemoryTracker.Sample b)
        {
            // Samples without a position match only other samples without one.
            if (float.IsNaN(a.X) || float.IsNaN(b.X)) return float.IsNaN(a.X) && float.IsNaN(b.X);
            float dx = a.X - b.X, dz = a.Z - b.Z;
            // Within 100 units in X and Z. Comparing squared distances avoids a square root.
            return dx * dx + dz * dz <= 100 * 100;
        }

        void Warn(string what, string toast)
        {
            // Counts the last 200 events by kind, leaving out bridge commands.
            var recent = Events.Last(200).Where(e => e.Kind != "bridge")
                .GroupBy(e => e.Kind).Select(g => g.Count() + " " + g.Key).ToArray();
            _p.Log.LogWarning($"Possible leak: {what} Something keeps creating them without removing them" +
                              (recent.Length > 0 ? " (events so far this session: " + string.Join(", ", recent) + ")" : "") +
                              ". F11 -> Memory census (or perf/memory_census) lists them by name. Trend: memory.csv.");
            _p.ShowToast("Possible leak: " + toast + " Run a memory census (F11) to see what they are.", 15f);
        }
    }
}
