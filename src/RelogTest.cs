/*
 * Runs a relog test that records one Cycle per visit to the world and then compares the cycles.
 * Tick is fed the in-world state each frame. A logout is counted, marks the start of a time away
 * and starts a new waiting cycle. Once the player has been back in the world for SettleSeconds and
 * the plugin is ready and not warming up, Record snapshots log counts and object counts. With
 * Census set, a memory census is started and the cycle stays open until CensusFinished closes it,
 * after which NewErrors and GrowingEveryCycle read the recorded cycles.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ValPerfMonitor
{
    internal sealed class RelogTest
    {
        public static RelogTest Running;

        // One cycle per visit to the world: the first is the world the test started in,
        // the rest follow each logout.
        public readonly bool Census;
        public readonly int SettleSeconds;
        public int Logouts;
        /// <summary>
        /// The cycle being waited for or recorded; a logout replaces it even if it is unfinished.
        /// </summary>
        private Cycle _waiting;

        /// <summary>
        /// Clamped to 1..20. Finished needs Relogs + 1 cycles, cycle 0 plus one per relog, for
        /// example 4 for 3 relogs, with the last one done.
        /// </summary>
        public readonly int Relogs;
        public bool Finished => Cycles.Count > Relogs && Cycles[Cycles.Count - 1].Done;
        public readonly List<Cycle> Cycles = new List<Cycle>();
        /// <summary>
        /// Stays NaN until the first logout, and NewErrors returns nothing until then.
        /// </summary>
        public double FirstLogoutAt = double.NaN;
        /// <summary>
        /// Spans of LogWatch time spent out of the world; the end of a span stays infinite until
        /// the player is back.
        /// </summary>
        private readonly List<(double from, double to)> _away = new List<(double, double)>();

        /// <summary>
        /// Negative while the player is out of the world, which blocks recording.
        /// </summary>
        private float _inWorldSince = -1f;
        private bool _wasInWorld = true; // the test starts in the world
        public string Status = "";

        public RelogTest(bool census, int settleSeconds, int relogs)
        {
            Census = census;
            Relogs = Math.Max(1, Math.Min(20, relogs));
            SettleSeconds = Math.Max(3, settleSeconds);
            // Backdating _inWorldSince by SettleSeconds lets cycle 0 pass the settle check at
            // once.
            _waiting = new Cycle { Number = 0 };
            // cycle 0 needs no settling wait
            _inWorldSince = Time.realtimeSinceStartup - SettleSeconds;
        }

        public bool Busy => _waiting != null && !_waiting.Done;

        // Call once per frame, with whether the player is in the world as read that frame.
        public void Tick(Plugin p, bool inWorld)
        {
            if (Finished)
            {
                Status = string.Format("finished: cycle 0 and {0} relog(s) recorded", Relogs);
                return;
            }
            float now = Time.realtimeSinceStartup;
            if (inWorld != _wasInWorld)
            {
                _wasInWorld = inWorld;
                if (!inWorld)
                {
                    Logouts++;
                    if (double.IsNaN(FirstLogoutAt)) FirstLogoutAt = LogWatch.Now;
                    _away.Add((LogWatch.Now, double.PositiveInfinity));
                    if (_waiting != null && !_waiting.Done)
                        Status = string.Format("logged out before cycle {0} was recorded", _waiting.Number);
                    // The cycle is numbered by its future index, since Record appends it. A logout
                    // before recording reuses that number for the next cycle.
                    _waiting = new Cycle { Number = Cycles.Count };
                    _inWorldSince = -1f;
                }
                else
                {
                    _inWorldSince = now;
                    if (_away.Count > 0)
                        _away[_away.Count - 1] = (_away[_away.Count - 1].from, LogWatch.Now);
                }
            }
            if (!inWorld || _waiting == null || _waiting.Done || _inWorldSince < 0f) return;
            // A positive SessionSeconds marks a cycle as recorded while its census is still
            // running.
            if (_waiting.SessionSeconds > 0) return; // recorded, waiting for its census to finish
            // Example: back in the world at 100 s with SettleSeconds 5, recording waits until 105
            // s and also for the plugin to report the world ready.
            if (now - _inWorldSince < SettleSeconds || !p.WorldReady || p.WarmingUp)
            {
                Status = string.Format("cycle {0}: waiting for the world to settle", _waiting.Number);
                return;
            }
            Record(p, _waiting);
        }

        private void Record(Plugin p, Cycle c)
        {
            p.MarkHeavy();
            c.SessionSeconds = p.SessionSeconds;
            c.LogNow = LogWatch.Now;
            c.LogCounts = LogWatch.Instance?.Snapshot() ?? new Dictionary<string, int>();
            c.ObjectsLoaded = GameContext.LoadedObjects();
            // A failure here leaves GameObjects and Materials at -1.
            try
            {
                c.GameObjects = Resources.FindObjectsOfTypeAll<GameObject>().Length;
                c.Materials = Resources.FindObjectsOfTypeAll<Material>().Length;
            }
            catch { }
            // The cycle is added before the census runs, so Cycles.Count already includes it.
            Cycles.Add(c);
            if (!Census)
            {
                c.Done = true;
                Status = string.Format("cycle {0} recorded", c.Number);
                return;
            }
            MemoryCensus mc = p.StartMemoryCensus(100);
            // A census that fails to start closes the cycle without its memory data.
            if (mc.Error != null)
            {
                c.Done = true;
                Status = string.Format("cycle {0} recorded without a census: {1}", c.Number, mc.Error);
                return;
            }
            Status = string.Format("cycle {0}: memory census running", c.Number);
        }

        // Called when the census for the cycle being recorded finishes.
        public void CensusFinished(MemoryCensus mc)
        {
            Cycle c = _waiting;
            // Ignored when no cycle is waiting, when it is already done, or when it has not been
            // recorded yet.
            if (c == null || c.Done || c.SessionSeconds <= 0) return;
            c.Done = true;
            if (mc.Error != null)
            {
                Status = string.Format("cycle {0}: census failed ({1})", c.Number, mc.Error);
                return;
            }
            // Converts bytes to megabytes at 1048576 bytes each.
            c.MonoUsedMb = mc.MonoUsedAfterGc / 1048576.0;
            c.GcMs = mc.GcMedianMs;
            c.CensusObjects = mc.Objects;
            c.Roots = mc.RootTotals?.ToDictionary(kv => kv.Key, kv => kv.Value.objects);
            if (mc.Unity != null)
            {
                c.UnityRoots = new Dictionary<string, int>();
                // The prefixes keep game object and material counts apart within one dictionary.
                foreach (var kv in mc.Unity.RootCounts) c.UnityRoots["game objects under " + kv.Key] = kv.Value;
                foreach (var kv in mc.Unity.MaterialCounts) c.UnityRoots["material " + kv.Key] = kv.Value;
            }
            Status = string.Format("cycle {0} recorded", c.Number);
        }

        /// <summary>
        /// One per log entry first seen since the first logout, other than the monitor's own,
        /// with how often it happened in each cycle on its own. Those seen while playing come
        /// first, then errors, then by how often they happened.
        /// </summary>
        public List<(LogWatch.Entry entry, string owner, List<int> per, string whenFirst)> NewErrors(ModRegistry registry)
        {
            var result = new List<(LogWatch.Entry entry, string owner, List<int> per, string whenFirst)>();
            LogWatch log = LogWatch.Instance;
            if (log == null || double.IsNaN(FirstLogoutAt)) return result;
            Dictionary<string, int> last = log.Snapshot();
            List<LogWatch.Entry> held = log.Entries().Where(e => e.FirstSeen >= FirstLogoutAt &&
                                                                !e.Source.StartsWith("ValPerfMonitor", StringComparison.Ordinal)).ToList();
            foreach (LogWatch.Entry entry in held)
            {
                string key = LogWatch.Key(entry);
                var per = new List<int>();
                // per[i-1] is how much the entry's count rose from recording cycle i-1 to the next
                // cycle, or to now for the last one: counts of 2, 5 and now 9 give 3 and 4.
                for (int i = 1; i <= Cycles.Count; i++)
                {
                    Dictionary<string, int> before = Cycles[i - 1].LogCounts, after = i < Cycles.Count ? Cycles[i].LogCounts : last;
                    int countBefore = before != null && before.TryGetValue(key, out int n) ? n : 0;
                    int countAfter = after != null && after.TryGetValue(key, out int m) ? m : 0;
                    per.Add(countAfter - countBefore);
                }
                // Counts as a transition when first seen inside a time away or within
                // SettleSeconds after returning; a span that is still open matches anything after
                // its start.
                bool atTransition = _away.Any(a => entry.FirstSeen >= a.from && entry.FirstSeen <= a.to + SettleSeconds);
                result.Add((entry, log.Owner(entry, registry), per, atTransition ? "during logout or loading" : "while playing"));
            }
            // Sorting a bool in descending order puts true first.
            return result
                .OrderByDescending(x => x.whenFirst == "while playing")
                .ThenByDescending(x => x.entry.Level == "error")
                .ThenByDescending(x => x.entry.Count).ToList();
        }

        /// <summary>
        /// Totals that rose in every cycle, by how far they rose across the relogs. A total
        /// is only reported when it rose by at least 100 overall (20 for Unity object
        /// counts); at most 25 are returned.
        /// </summary>
        public List<(string key, List<long> values)> GrowingEveryCycle(bool unity)
        {
            // Only cycles carrying the chosen data are counted, and fewer than three of them give
            // an empty result.
            var cycles = Cycles.Where(c => unity ? c.UnityRoots != null : c.Roots != null).ToList();
            var result = new List<(string, List<long>)>();
            if (cycles.Count < 3) return result;
            // Keys come from the last cycle, and an earlier cycle that lacks a key counts 0 for
            // it.
            IEnumerable<string> keys = unity ? cycles.Last().UnityRoots.Keys : cycles.Last().Roots.Keys;
            foreach (string key in keys)
            {
                List<long> v = cycles.Select(c => unity ? (c.UnityRoots.TryGetValue(key, out int count) ? (long)count : 0L)
                                                        : (c.Roots.TryGetValue(key, out long objects) ? objects : 0L)).ToList();
                bool rising = true;
                // Each value must be strictly above the one before it; any equal or lower step
                // drops the key.
                for (int i = 1; i < v.Count && rising; i++)
                    rising = v[i] > v[i - 1];
                if (!rising) continue;
                // For example, object totals 1000, 1050, 1101 rise by 101 and are kept.
                if (v[v.Count - 1] - v[0] >= (unity ? 20 : 100))
                    result.Add((key, v));
            }
            return result.OrderByDescending(x => x.Item2[x.Item2.Count - 1] - x.Item2[0]).Take(25).ToList();
        }

        /// <summary>
        /// A value of -1 or NaN means that value was not measured.
        /// </summary>
        public sealed class Cycle
        {
            public int Number;
            public double SessionSeconds;
            public double LogNow;
            public Dictionary<string, int> LogCounts;
            public Dictionary<string, long> Roots;
            public Dictionary<string, int> UnityRoots;
            public bool Done;
            public int GameObjects = -1;
            public int Materials = -1;
            public int ObjectsLoaded = -1;
            public double MonoUsedMb = double.NaN;
            public double GcMs = double.NaN;
            public long CensusObjects = -1L;
        }
    }
}
