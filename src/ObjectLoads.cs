/*
 * Times how long game objects take to spawn. A Harmony prefix on ZNetScene.CreateObject records a
 * Stopwatch timestamp, and a finalizer turns the elapsed ticks into milliseconds and adds them to
 * a Stat keyed by the ZDO prefab hash. Zone proxy location spawns are timed the same way into a
 * separate table keyed by location hash. Attach must run first, since it installs the patches and
 * stores the registry used to label prefabs with plugin names. A shared SpawnParts.SpawnDepth
 * counter makes only the outermost creation close a per-part record. Top and Csv read both tables,
 * Loaded counts live instances, and Reset clears the totals.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace ValPerfMonitor
{
    // Which ZDO-backed objects are loading: ZNetScene.CreateObject patched, time bucketed by ZDO prefab hash
    // (prefab name + which plugins have components in that prefab).
    internal static class ObjectLoads
    {
        /// <summary>
        /// Running totals for one prefab or location hash. The Split fields and Parts are not
        /// written in this class; Top uses them only when SplitSpawns is nonzero, and Parts may
        /// still be null.
        /// </summary>
        public sealed class Stat
        {
            public int Count, Over5Ms;
            public double TotalMs, MaxMs;
            public string Name = "", ModHint = "";
            public bool SplitQueued, SplitReady;
            public int SplitSpawns;
            public double SplitMs; // summed over all splits
            public Dictionary<int, double> Parts; // summed ms by part
        }
        /// <summary>
        /// One report line built by Top. Parts and OtherAvgMs are per split spawn, and OtherAvgMs
        /// is NaN when no spawn of this prefab was split.
        /// </summary>
        public sealed class Row
        {
            public string Prefab = "", ModHint = "";
            public List<(string Part, double MsPerSpawn)> Parts = new List<(string, double)>();
            public double OtherAvgMs;
            public int Count, Over5Ms, SplitSpawns;
            public double TotalMs, AvgMs, MaxMs;
        }

        /// <summary>
        /// An entry is created on the first finalized spawn of a hash and is removed only by Reset.
        /// </summary>
        private static readonly Dictionary<int, Stat> Stats = new Dictionary<int, Stat>();
        // Zone locations timed by location hash.
        private static readonly Dictionary<int, Stat> LocationStats = new Dictionary<int, Stat>();
        /// <summary>
        /// Converts Stopwatch ticks to milliseconds; at 10,000,000 ticks per second, one tick is
        /// 0.0001 ms.
        /// </summary>
        private static readonly double MsPerTick = 1000.0 / Stopwatch.Frequency;
        private static MethodInfo _getLocation;
        private static FieldInfo _locationName;
        private static ModRegistry _registry;
        /// <summary>
        /// Built lazily on the first call to Loaded, then reused.
        /// </summary>
        private static AccessTools.FieldRef<ZNetScene, Dictionary<ZDO, ZNetView>> _sceneInstances;

        public static int Objects { get; private set; } // CreateObject calls timed

        public const string Header = "prefab,mod_components,count,total_ms,avg_ms,max_ms,count_over_5ms," +
          "split_spawns,split_avg_ms,unity_and_other_avg_ms,parts_avg_ms\n";

        /// <summary>
        /// Installs two independent patch groups. A failed Harmony.Patch call is only logged, so
        /// the other group can still attach.
        /// </summary>
        public static void Attach(string harmonyId, ModRegistry registry, ManualLogSource log)
        {
            _registry = registry;
            var create = AccessTools.Method(typeof(ZNetScene), "CreateObject", new[] { typeof(ZDO) });
            // This early return also skips location timing, because the location patches come
            // after it.
            if (create == null || create.ReturnType != typeof(GameObject))
            {
                log.LogWarning("Object load timing: ZNetScene.CreateObject has changed; not timed.");
                return;
            }
            try
            {
                var h = new Harmony(harmonyId);
                // The prefix uses a high priority and the finalizer a low one, so the measured
                // span wraps most other patches on CreateObject. A finalizer runs even when the
                // original throws, which keeps SpawnDepth balanced.
                h.Patch(create,
                  prefix: new HarmonyMethod(typeof(ObjectLoads).GetMethod(nameof(Prefix),
                                      BindingFlags.Static | BindingFlags.NonPublic)) { priority = 900 },
                  finalizer: new HarmonyMethod(typeof(ObjectLoads).GetMethod(nameof(Finalizer),
                                      BindingFlags.Static | BindingFlags.NonPublic)) { priority = -100 });
            }
            catch (Exception e)
            {
                log.LogWarning("Object load timing not attached: " + e.Message);
            }

            var loc = AccessTools.Method(typeof(ZoneSystem), "SpawnProxyLocation", new[] { typeof(int), typeof(int), typeof(Vector3), typeof(Quaternion) });
            _getLocation = AccessTools.Method(typeof(ZoneSystem), "GetLocation", new[] { typeof(int) });
            _locationName = AccessTools.Field(typeof(ZoneSystem.ZoneLocation), "m_prefabName");
            // All three handles are needed, because LocationPostfix uses GetLocation and
            // m_prefabName to name its entries.
            if (loc == null || _getLocation == null || _locationName == null)
            {
                log.LogWarning("Object load timing: ZoneSystem.SpawnProxyLocation has changed; locations not timed by name.");
                return;
            }
            try
            {
                var h = new Harmony(harmonyId);
                h.Patch(loc,
                  prefix: new HarmonyMethod(typeof(ObjectLoads).GetMethod(nameof(LocationPrefix),
                                      BindingFlags.Static | BindingFlags.NonPublic)) { priority = 900 },
                  postfix: new HarmonyMethod(typeof(ObjectLoads).GetMethod(nameof(LocationPostfix),
                                      BindingFlags.Static | BindingFlags.NonPublic)) { priority = -100 });
            }
            catch (Exception e)
            {
                log.LogWarning("Location timing not attached: " + e.Message);
            }
        }

        // Timed around SpawnProxyLocation; bucketed by location name.
        private static void LocationPostfix(int hash, long __state)
        {
            // __state is the timestamp from LocationPrefix, handed over by Harmony. A postfix does
            // not run when SpawnProxyLocation throws, so a failed spawn adds nothing.
            var ms = (Stopwatch.GetTimestamp() - __state) * MsPerTick;
            Stat st;
            if (!LocationStats.TryGetValue(hash, out st))
            {
                // The name is resolved once, on first sighting. If the lookup returns null or
                // throws, the hash number is used instead.
                LocationStats[hash] = st = new Stat();
                try
                {
                    var loc = _getLocation.Invoke(ZoneSystem.instance, new object[] { hash });
                    st.Name = "Location: " + (loc == null ? hash.ToString() : _locationName.GetValue(loc) as string);
                }
                catch { st.Name = "Location: " + hash; }
            }
            st.Count++;
            st.TotalMs += ms;
            if (ms > st.MaxMs) st.MaxMs = ms;
            // The threshold is inclusive, so a spawn of exactly 5.0 ms counts.
            if (ms >= 5) st.Over5Ms++;
        }

        private static void LocationPrefix(out long __state)
        {
            __state = Stopwatch.GetTimestamp();
        }

        private static void Prefix(out long __state)
        {
            SpawnParts.SpawnDepth++; // nested spawns must not close the record
            __state = Stopwatch.GetTimestamp();
        }

        private static void Finalizer(ZDO zdo, GameObject __result, long __state)
        {
            // Example: an outer spawn raises the depth to 1 and a nested spawn raises it to 2. The
            // nested finalizer drops it to 1, which is not top. The outer finalizer drops it to 0,
            // which is top.
            var ms = (Stopwatch.GetTimestamp() - __state) * MsPerTick;
            var top = --SpawnParts.SpawnDepth <= 0;
            // Clamping to zero keeps an unbalanced decrement from leaving a negative depth that
            // would hide the next top-level spawn.
            if (top) SpawnParts.SpawnDepth = 0;
            // A null ZDO still closes an outermost record, with no Stat attached, but it is not
            // counted.
            if (zdo == null) { if (top) SpawnParts.EndSpawn(null, ms, null); return; }
            var hash = zdo.GetPrefab();
            Stat st;
            if (!Stats.TryGetValue(hash, out st))
            {
                Stats[hash] = st = new Stat();
                // Name and ModHint are taken only on first sighting. If that first spawn returned
                // null, Name stays empty and Top falls back to the hash.
                if (__result != null)
                {
                    // Strips the 7-character "(Clone)" suffix, so "Rock(Clone)" becomes "Rock".
                    st.Name = __result.name.EndsWith("(Clone)") ? __result.name.Substring(0, __result.name.Length - 7) : __result.name;
                    st.ModHint = ModHint(__result);
                }
            }
            st.Count++;
            st.TotalMs += ms;
            if (ms > st.MaxMs) st.MaxMs = ms;
            if (ms >= 5) st.Over5Ms++;
            // Counts every timed call with a non-null ZDO, nested calls included.
            Objects++;
            // Only the outermost spawn closes the record; nested spawns belong to the same operation.
            if (top) SpawnParts.EndSpawn(st, ms, __result);
        }

        public static void Reset()
        {
            Stats.Clear();
            LocationStats.Clear();
            Objects = 0;
        }

        // byMax: worst single spawn first; otherwise most time overall.
        public static List<Row> Top(int n, bool byMax = false)
        {
            // Concatenation keeps the two tables separate, so a location hash equal to a prefab
            // hash still gives two rows.
            IEnumerable<KeyValuePair<int, Stat>> all = Stats.Concat(LocationStats);
            // Count is at least 1 for any entry, because an entry is created and counted in the
            // same call. Example for OtherAvgMs: SplitMs 30 and Parts summing to 22 over 4 split
            // spawns gives (30 − 22) / 4 = 2 ms of unattributed time per spawn.
            return (byMax ? all.OrderByDescending(kv => kv.Value.MaxMs)
                          : all.OrderByDescending(kv => kv.Value.TotalMs)).Take(n).Select(kv => new Row
            {
                Prefab = kv.Value.Name.Length > 0 ? kv.Value.Name : kv.Key.ToString(),
                ModHint = kv.Value.ModHint,
                Count = kv.Value.Count,
                Over5Ms = kv.Value.Over5Ms,
                TotalMs = kv.Value.TotalMs,
                AvgMs = kv.Value.TotalMs / kv.Value.Count,
                MaxMs = kv.Value.MaxMs,
                SplitSpawns = kv.Value.SplitSpawns,
                Parts = kv.Value.Parts == null || kv.Value.SplitSpawns == 0 ? new List<(string, double)>()
                  : kv.Value.Parts.OrderByDescending(p => p.Value)
                    .Select(p => (SpawnParts.PartNames[p.Key], p.Value / kv.Value.SplitSpawns)).ToList(),
                OtherAvgMs = kv.Value.SplitSpawns == 0 ? double.NaN
                  : (kv.Value.SplitMs - (kv.Value.Parts == null ? 0 : kv.Value.Parts.Values.Sum())) / kv.Value.SplitSpawns,
            }).ToList();
        }

        public static string PartsText(Row r, int n)
        {
            // Parts below 0.0005 ms are dropped, since they would print as 0.000 at three
            // decimals.
            return string.Join("; ", r.Parts.Where(p => p.MsPerSpawn >= 0.0005)
              .Take(n).Select(p => string.Format("{0} {1:0.000}", p.Part, p.MsPerSpawn)));
        }

        // Most numerous prefabs among the loaded instances, with how many share a position (rounded to cm)
        // with another instance of the same prefab.
        public static List<(string Prefab, string ModHint, int Count, int Stacked)> Loaded(int n, out int total, out int stackedTotal)
        {
            // Both counts are zeroed first. The method returns null when there is no scene or the
            // instances field cannot be reached.
            total = stackedTotal = 0;
            var scene = ZNetScene.instance;
            if (scene == null) return null;
            try
            {
                if (_sceneInstances == null)
                    _sceneInstances = AccessTools.FieldRefAccess<ZNetScene, Dictionary<ZDO, ZNetView>>("m_instances");
            }
            catch { return null; }
            var byPrefab = new Dictionary<int, int>();
            var stacked = new Dictionary<int, int>();
            // The key is the prefab hash plus the position rounded to centimetres. The first
            // instance at a spot is not stacked; three at one spot count as 2 stacked.
            var seen = new HashSet<(int, int, int, int)>();
            foreach (var zdo in _sceneInstances(scene).Keys)
            {
                if (zdo == null) continue;
                var hash = zdo.GetPrefab();
                int c; byPrefab.TryGetValue(hash, out c);
                byPrefab[hash] = c + 1;
                total++;
                var p = zdo.GetPosition();
                if (!seen.Add((hash, Mathf.RoundToInt(p.x * 100), Mathf.RoundToInt(p.y * 100), Mathf.RoundToInt(p.z * 100))))
                {
                    int s; stacked.TryGetValue(hash, out s);
                    stacked[hash] = s + 1;
                    stackedTotal++;
                }
            }
            // GetPrefab may return null. The row then shows the hash number and an empty mod hint.
            return byPrefab.OrderByDescending(kv => kv.Value).Take(n).Select(kv =>
            {
                var prefab = scene.GetPrefab(kv.Key);
                int s; stacked.TryGetValue(kv.Key, out s);
                return (prefab == null ? kv.Key.ToString() : prefab.name, ModHint(prefab), kv.Value, s);
            }).ToList();
        }

        // Which loaded mods (plugins only) have components inside this prefab hierarchy, resolved by assembly.
        private static string ModHint(GameObject prefab)
        {
            // Returns the unique plugin names, sorted and joined with "; ". If enumeration throws
            // partway, the names gathered so far are still returned.
            if (prefab == null || _registry == null) return "";
            var set = new HashSet<string>();
            try
            {
                // Passing true includes inactive children, so disabled mod components are still
                // found.
                foreach (var c in prefab.GetComponentsInChildren<Component>(true))
                {
                    if (c == null) continue;
                    // Components are matched to mods by the assembly that defines their type;
                    // entries that are not plugins are ignored.
                    var m = _registry.Resolve(c.GetType().Assembly, null);
                    if (m != null && m.IsPlugin) set.Add(m.Name);
                }
            }
            catch { }
            return string.Join("; ", set.OrderBy(x => x));
        }

        public static string Csv(int n)
        {
            // The split_avg_ms column rebuilds SplitMs / SplitSpawns as OtherAvgMs plus the sum of
            // all part averages. The split columns stay empty when nothing was split, and the text
            // lists at most 8 parts.
            var sb = new StringBuilder(Header);
            foreach (var r in Top(n))
                sb.Append(ValPerfMonitor.Csv.Q(r.Prefab)).Append(',').Append(ValPerfMonitor.Csv.Q(r.ModHint)).Append(',').Append(r.Count).Append(',').Append(ValPerfMonitor.Csv.F(r.TotalMs, "0.0"))
                  .Append(',').Append(ValPerfMonitor.Csv.F(r.AvgMs, "0.000")).Append(',').Append(ValPerfMonitor.Csv.F(r.MaxMs, "0.00"))
                  .Append(',').Append(r.Over5Ms).Append(',').Append(r.SplitSpawns).Append(',')
                  .Append(r.SplitSpawns == 0 ? "" : ValPerfMonitor.Csv.F(r.OtherAvgMs + r.Parts.Sum(x => x.MsPerSpawn), "0.000")).Append(',')
                  .Append(r.SplitSpawns == 0 ? "" : ValPerfMonitor.Csv.F(r.OtherAvgMs, "0.000")).Append(',')
                  .Append(ValPerfMonitor.Csv.Q(PartsText(r, 8)))
                  .Append('\n');
            return sb.ToString();
        }
    }
}
