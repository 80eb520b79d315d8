using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using HarmonyLib;

namespace ValPerfMonitor
{
    /// <summary>
    /// What a world-generation mod adds to the game's alternative biome check
    /// (AltBiomeWorldData.VerifyBiomeData), which asks WorldGenerator.GetBiome about every point of its
    /// CheckSize x CheckSize grid over the map on each world load.
    ///
    /// A sample of the grid's points goes through GetBiome with the mod's patches on, then with the mod's
    /// world-generator patches taken off, and each is put back as it was (AbTest.PatchBack) straight away.
    /// The monitor's own patches are never taken off; the probes on GetBiome and on the patches are lifted
    /// for both timings (Instrumenter.TakeProbesOff), so neither pays for them. The time per point is
    /// scaled up to the full grid.
    /// </summary>
    internal static class WorldGenCost
    {
        public sealed class Result
        {
            public string Error;
            public string Mod = "";
            public int PatchesTakenOff;
            public List<string> Patches = new List<string>();
            public int Points;
            public int FullPoints;
            public double MicrosWith;
            public double MicrosWithout = double.NaN;
            public double SecondsWith = double.NaN;
            public double SecondsWithout = double.NaN;
            public string Note = "";
        }

        // The fastest of this many passes counts, after one warm-up pass.
        private const int Passes = 3;

        /// <summary>
        /// Failures come back in Result.Error, not as exceptions. The mod's patches are always put back
        /// before this returns.
        /// </summary>
        public static Result Run(string mod, int points, ModRegistry registry, string monitorGuid, Instrumenter instrumenter)
        {
            var result = new Result();
            try
            {
                var entry = FindMod((mod ?? "").Trim(), registry, result);
                if (entry == null) return result;
                result.Mod = entry.Name;

                // The mod's patches on the world generator, in the order they were applied; the monitor's own
                // (its Harmony ids start with monitorGuid) are never among them.
                var removed = new List<(MethodBase Original, Patch Patch, HarmonyPatchType Type)>();
                foreach (var original in Harmony.GetAllPatchedMethods().Where(m => m.DeclaringType == typeof(WorldGenerator)).ToList())
                {
                    var info = Harmony.GetPatchInfo(original);
                    foreach (var (list, type) in new[] { (info.Prefixes, HarmonyPatchType.Prefix), (info.Postfixes, HarmonyPatchType.Postfix),
                        (info.Transpilers, HarmonyPatchType.Transpiler), (info.Finalizers, HarmonyPatchType.Finalizer), (info.ILManipulators, HarmonyPatchType.ILManipulator) })
                        removed.AddRange(list.Where(p => p.PatchMethod != null && !p.owner.StartsWith(monitorGuid, StringComparison.Ordinal)
                            && ReferenceEquals(registry.Resolve(p.PatchMethod.DeclaringType?.Assembly, p.owner), entry)).Select(p => (original, p, type)));
                }
                if (removed.Count == 0) { result.Error = entry.Name + " has no patches on the world generator (WorldGenerator)"; return result; }
                removed = removed.OrderBy(r => r.Patch.index).ToList();
                result.Patches = removed.Select(r => r.Type + " " + Instrumenter.Describe(r.Patch.PatchMethod) + " on " + Instrumenter.Describe(r.Original)
                    + " (owner " + r.Patch.owner + ", priority " + r.Patch.priority + ")").ToList();

                var generator = WorldGenerator.instance;
                if (generator == null) { result.Error = "no world generator yet: load a world first"; return result; }
                Func<float, float, Heightmap.Biome> getBiome = generator.GetBiome;

                // The check's grid: CheckSize points a side over the world's width, each in the middle of its cell.
                int side = AltBiomeWorldData.CheckSize;
                float step = WorldGenerator.worldSize * 2f / side;
                result.FullPoints = side * side;
                result.Points = Math.Max(1, Math.Min(result.FullPoints, Math.Max(100, points)));
                var xs = new float[result.Points];
                var zs = new float[result.Points];
                for (int n = 0; n < result.Points; n++)
                {
                    // Every (FullPoints / Points)th point of the grid, so the sample is spread over the map.
                    long index = (long)n * result.FullPoints / result.Points;
                    xs[n] = -WorldGenerator.worldSize + (index % side + 0.5f) * step;
                    zs[n] = -WorldGenerator.worldSize + (index / side + 0.5f) * step;
                }
                result.Note = "Timed " + result.Points + " of the check's " + result.FullPoints + " points (" + side + " x " + side + ", "
                    + step.ToString("0.#", Csv.Inv) + " m apart), spread over the map; per point: " + Instrumenter.Describe(getBiome.Method) + ".";

                var timed = removed.Select(r => r.Original).Append(getBiome.Method).Distinct().ToList();
                var probesOff = instrumenter?.TakeProbesOff(timed.Concat(timed.Select(Harmony.GetPatchInfo).Where(i => i != null)
                    .SelectMany(i => AbTest.All(i).Select(p => (MethodBase)p.PatchMethod))));
                try
                {
                    result.MicrosWith = Time(getBiome, xs, zs);
                    foreach (var r in removed)
                    {
                        new Harmony(r.Patch.owner).Unpatch(r.Original, r.Patch.PatchMethod);
                        result.PatchesTakenOff++;
                    }
                    result.MicrosWithout = Time(getBiome, xs, zs);
                }
                finally
                {
                    // Back as each was: under its own owner, with its priority, before and after.
                    string why = null;
                    int failed = 0;
                    foreach (var r in removed.Take(result.PatchesTakenOff))
                        try { AbTest.PatchBack(r.Original, r.Type, r.Patch); }
                        catch (Exception e) { failed++; why = why ?? Instrumenter.Describe(r.Patch.PatchMethod) + ": " + e.Message; }
                    if (failed > 0) result.Error = failed + " of the mod's patches could not be put back (" + why + "); restart the game before playing on";
                    if (probesOff != null) instrumenter.PutProbesBack(probesOff);
                }

                result.SecondsWith = result.MicrosWith * result.FullPoints / 1e6;
                result.SecondsWithout = result.MicrosWithout * result.FullPoints / 1e6;
            }
            catch (Exception e)
            {
                // A put-back failure, already in Error, is the one to tell.
                result.Error = result.Error ?? e.GetType().Name + ": " + e.Message;
            }
            return result;
        }

        // The mod, matched by GUID or name, then by part of its name. The game itself is not a candidate.
        private static ModEntry FindMod(string name, ModRegistry registry, Result result)
        {
            if (name.Length == 0) { result.Error = "say which mod (its name or GUID)"; return null; }
            if (registry == null) { result.Error = "the monitor has not listed the mods yet"; return null; }
            var mods = registry.Visible.Where(m => !m.IsGame).ToList();
            var matches = mods.Where(m => string.Equals(m.Guid, name, StringComparison.OrdinalIgnoreCase)
                || string.Equals(m.Name, name, StringComparison.OrdinalIgnoreCase)).ToList();
            if (matches.Count == 0) matches = mods.Where(m => m.Name.IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0).ToList();
            if (matches.Count == 1) return matches[0];
            result.Error = matches.Count == 0 ? "no loaded mod called '" + name + "'"
                : "'" + name + "' matches several mods: " + string.Join(", ", matches.Take(8).Select(m => m.Name).ToArray());
            return null;
        }

        /// <summary>
        /// Microseconds per point over all the points: the fastest of the passes after a warm-up pass, so a
        /// just-in-time compile or a collection in one pass does not count. The delegate calls GetBiome as it is
        /// patched right now.
        /// </summary>
        private static double Time(Func<float, float, Heightmap.Biome> getBiome, float[] xs, float[] zs)
        {
            double best = double.MaxValue;
            for (int pass = 0; pass <= Passes; pass++)
            {
                var watch = Stopwatch.StartNew();
                for (int i = 0; i < xs.Length; i++) getBiome(xs[i], zs[i]);
                if (pass > 0) best = Math.Min(best, watch.Elapsed.TotalMilliseconds * 1000.0 / xs.Length);
            }
            return best;
        }
    }
}
