using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace ValPerfMonitor
{
    /// <summary>
    /// What a world-generation mod adds to the game's alternative biome check
    /// (AltBiomeWorldData.VerifyBiomeData), which asks the world generator about every point of a grid over
    /// the whole map on each world load.
    ///
    /// The per-point world-generator calls are read from the check's own code (the WorldGenerator methods it
    /// and its helpers call), and its grid from the game where it says. A sample of the grid's points, spread
    /// over the map, goes through the same calls with the mod's patches on, then with the mod's
    /// world-generator patches taken off, and each is put back as it was (owner, priority, before, after)
    /// straight away. The monitor's own patches and probes are never taken off; the probes on the timed
    /// methods and on the patches are lifted for both timings (Instrumenter.TakeProbesOff), so neither pays
    /// for them. The time per point is scaled up to the full grid.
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

        // One patch taken off a method, kept so it can be put back as it was.
        private sealed class Removed
        {
            public MethodBase Original;
            public Patch Patch;
            public HarmonyPatchType Type;
            public bool Off;
        }

        private delegate void PointLoop(object generator, float[] xs, float[] zs, int count);

        /// <summary>
        /// The check's grid when the game does not say: 2048 × 2048 points 12 m apart around the map's
        /// centre, of which only those within 10 500 m (the map's edge) are asked about.
        /// </summary>
        private const int UsualSide = 2048;
        private const float UsualSpacing = 12f;
        private const float UsualRadius = 10500f;
        /// <summary>Where the check is, and the calls used when its code cannot be read.</summary>
        private const string CheckType = "AltBiomeWorldData";
        private const string CheckMethod = "VerifyBiomeData";
        private const string GeneratorType = "WorldGenerator";
        private static readonly string[] FallbackCalls = { "GetBiome", "GetBiomeHeight" };
        private const int WarmupPoints = 2000;
        private const int Passes = 3;

        // The check's grid: points per side, metres between them, and the radius beyond which points are
        // skipped (infinite: none are).
        private sealed class Grid
        {
            public int Side;
            public float Spacing;
            public float Radius;
            public string Source;

            public float ToWorld(int index) => (index - Side / 2) * Spacing + Spacing / 2f;
            public bool Inside(float x, float z) => float.IsPositiveInfinity(Radius) || x * x + z * z <= Radius * Radius;
        }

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

                var generatorType = AccessTools.TypeByName(GeneratorType);
                if (generatorType == null) { result.Error = "this game has no " + GeneratorType; return result; }

                var removed = FindPatches(entry, generatorType, registry, monitorGuid);
                if (removed.Count == 0) { result.Error = entry.Name + " has no patches on the world generator (" + GeneratorType + ")"; return result; }
                result.Patches = removed.Select(r => r.Type + " " + Instrumenter.Describe(r.Patch.PatchMethod) + " on " + Instrumenter.Describe(r.Original)
                    + " (owner " + r.Patch.owner + ", priority " + r.Patch.priority + ")").ToList();

                var calls = PerPointCalls(generatorType, out string found);
                if (calls.Count == 0) { result.Error = "no per-point world-generator calls found to time"; return result; }
                object generator = null;
                if (calls.Any(c => !c.IsStatic))
                {
                    generator = Instance(generatorType);
                    if (generator == null) { result.Error = "no world generator yet: load a world first"; return result; }
                }

                var grid = ReadGrid(generatorType);
                result.FullPoints = FullPoints(grid);
                result.Points = Math.Max(1, Math.Min(result.FullPoints, Math.Max(100, points)));
                SpreadPoints(grid, result.Points, out float[] xs, out float[] zs);
                result.Note = "Timed " + result.Points + " of the check's " + result.FullPoints + " points (" + grid.Side + " x " + grid.Side
                    + ", " + grid.Spacing.ToString("0.#", Csv.Inv) + " m apart" + (float.IsPositiveInfinity(grid.Radius) ? "" : ", within " + grid.Radius.ToString("0", Csv.Inv) + " m of the centre")
                    + ": " + grid.Source + "), spread over the map; per point: "
                    + string.Join(", ", calls.Select(c => Instrumenter.Describe(c)).ToArray()) + " (" + found + ").";

                // The probes on the timed methods and on the patches are lifted for both timings.
                List<MethodBase> probesOff = null;
                if (instrumenter != null)
                {
                    var probed = calls.Cast<MethodBase>().Concat(removed.Select(r => r.Original)).Concat(AllPatchMethods(calls, removed));
                    try { probesOff = instrumenter.TakeProbesOff(probed); } catch { }
                }
                try
                {
                    result.MicrosWith = TimePoints(calls, generator, xs, zs);
                    try
                    {
                        foreach (var r in removed)
                        {
                            try { new Harmony(r.Patch.owner).Unpatch(r.Original, r.Patch.PatchMethod); r.Off = true; }
                            catch (Exception e) { result.Note += " Could not take off " + Instrumenter.Describe(r.Patch.PatchMethod) + ": " + e.Message + "."; }
                        }
                        result.PatchesTakenOff = removed.Count(r => r.Off);
                        if (result.PatchesTakenOff > 0)
                            result.MicrosWithout = TimePoints(calls, generator, xs, zs);
                        else
                            result.Note += " No patch could be taken off, so there is no time without the mod.";
                    }
                    finally
                    {
                        int failed = PutBack(removed, out string why);
                        if (failed > 0)
                        {
                            result.Error = failed + " of the mod's patches could not be put back (" + why + "); restart the game before playing on";
                        }
                    }
                }
                finally
                {
                    if (probesOff != null && probesOff.Count > 0) instrumenter.PutProbesBack(probesOff);
                }

                result.SecondsWith = result.MicrosWith * result.FullPoints / 1e6;
                result.SecondsWithout = double.IsNaN(result.MicrosWithout) ? double.NaN : result.MicrosWithout * result.FullPoints / 1e6;
                if (result.PatchesTakenOff < removed.Count && result.PatchesTakenOff > 0)
                    result.Note += " Only " + result.PatchesTakenOff + " of " + removed.Count + " patches were taken off for the time without it.";
            }
            catch (Exception e)
            {
                // Reflection wraps the real error in another exception, so the inner one is reported.
                var inner = e.InnerException ?? e;
                result.Error = inner.GetType().Name + ": " + inner.Message;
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

        // The mod's patches on the world generator's methods, in the order they were applied. The monitor's own
        // patches (its Harmony ids start with monitorGuid, or the patch is in this assembly, as the probes
        // are) are never among them.
        private static List<Removed> FindPatches(ModEntry entry, Type generatorType, ModRegistry registry, string monitorGuid)
        {
            var found = new List<Removed>();
            var self = typeof(WorldGenCost).Assembly;
            foreach (var original in Harmony.GetAllPatchedMethods().ToList())
            {
                if (!OnGenerator(original, generatorType)) continue;
                Patches info;
                try { info = Harmony.GetPatchInfo(original); } catch { continue; }
                if (info == null) continue;
                void Take(IEnumerable<Patch> list, HarmonyPatchType type)
                {
                    foreach (var p in list)
                    {
                        if (p.PatchMethod == null || p.PatchMethod.DeclaringType?.Assembly == self) continue;
                        if (!string.IsNullOrEmpty(monitorGuid) && p.owner != null && p.owner.StartsWith(monitorGuid, StringComparison.Ordinal)) continue;
                        if (ReferenceEquals(registry.Resolve(p.PatchMethod.DeclaringType?.Assembly, p.owner), entry))
                            found.Add(new Removed { Original = original, Patch = p, Type = type });
                    }
                }
                Take(info.Prefixes, HarmonyPatchType.Prefix);
                Take(info.Postfixes, HarmonyPatchType.Postfix);
                Take(info.Transpilers, HarmonyPatchType.Transpiler);
                Take(info.Finalizers, HarmonyPatchType.Finalizer);
                Take(info.ILManipulators, HarmonyPatchType.ILManipulator);
            }
            // Put back in the order they were first applied, so patches of equal priority keep their order.
            return found.OrderBy(r => r.Patch.index).ToList();
        }

        private static bool OnGenerator(MethodBase m, Type generatorType)
        {
            for (var t = m?.DeclaringType; t != null; t = t.DeclaringType)
                if (t == generatorType) return true;
            return false;
        }

        // Every patch method on the timed methods and on the methods the mod patches, for lifting their probes.
        private static IEnumerable<MethodBase> AllPatchMethods(List<MethodInfo> calls, List<Removed> removed)
        {
            var list = new List<MethodBase>();
            foreach (var original in calls.Cast<MethodBase>().Concat(removed.Select(r => r.Original)).Distinct())
            {
                try
                {
                    var info = Harmony.GetPatchInfo(original);
                    if (info != null) list.AddRange(AbTest.All(info).Select(p => (MethodBase)p.PatchMethod).Where(m => m != null));
                }
                catch { }
            }
            return list;
        }

        // Back as each was: under its own owner, with its priority, before and after. Returns how many failed.
        private static int PutBack(List<Removed> removed, out string why)
        {
            why = "";
            int failed = 0;
            foreach (var r in removed.Where(x => x.Off))
            {
                var p = r.Patch;
                try
                {
                    // If it's still on, it needs no putting back.
                    var info = Harmony.GetPatchInfo(r.Original);
                    if (info != null && AbTest.All(info).Any(x => x.PatchMethod == p.PatchMethod && x.owner == p.owner)) { r.Off = false; continue; }
                }
                catch { }
                try
                {
                    AbTest.PatchBack(r.Original, r.Type, p);
                    r.Off = false;
                }
                catch (Exception e)
                {
                    failed++;
                    if (why.Length == 0) why = Instrumenter.Describe(p.PatchMethod) + ": " + e.Message;
                }
            }
            return failed;
        }

        private static object Instance(Type type)
        {
            foreach (string name in new[] { "instance", "m_instance", "Instance" })
            {
                try
                {
                    var field = AccessTools.Field(type, name);
                    if (field != null && field.IsStatic && type.IsAssignableFrom(field.FieldType))
                    {
                        var value = field.GetValue(null);
                        if (value != null) return value;
                    }
                    var property = AccessTools.Property(type, name);
                    if (property != null && (property.GetGetMethod(true)?.IsStatic ?? false) && type.IsAssignableFrom(property.PropertyType))
                    {
                        var value = property.GetValue(null, null);
                        if (value != null) return value;
                    }
                }
                catch { }
            }
            return null;
        }

        // ---- Which calls the check makes per point ----

        /// <summary>
        /// The world-generator methods the check calls, in the order its code calls them: read from the
        /// check's body and those of its own helpers (its class and the closures inside it), three calls deep.
        /// Only those asked about a map position (two floats or a Vector3) and whose other arguments can be
        /// filled count. Falls back to GetBiome and GetBiomeHeight when the code cannot be read.
        /// </summary>
        private static List<MethodInfo> PerPointCalls(Type generatorType, out string found)
        {
            var calls = new List<MethodInfo>();
            var checkType = AccessTools.TypeByName(CheckType);
            MethodBase check = null;
            try { check = checkType == null ? null : AccessTools.GetDeclaredMethods(checkType).FirstOrDefault(m => m.Name == CheckMethod); }
            catch { }
            if (check != null)
            {
                var seen = new HashSet<MethodBase>();
                Walk(check, checkType, generatorType, 0, seen, calls);
            }
            calls = calls.Distinct().ToList();
            found = "read from " + CheckType + "." + CheckMethod;
            if (calls.Count > 0 && Plan(calls) != null) return calls;

            calls.Clear();
            foreach (var name in FallbackCalls)
            {
                MethodInfo m = null;
                try { m = AccessTools.GetDeclaredMethods(generatorType).FirstOrDefault(x => x.Name == name && PerPoint(x)); } catch { }
                if (m != null) calls.Add(m);
            }
            found = check == null ? "the check was not found; the usual calls" : "the check's code could not be read; the usual calls";
            return Plan(calls) != null ? calls : new List<MethodInfo>();
        }

        private static void Walk(MethodBase method, Type checkType, Type generatorType, int depth, HashSet<MethodBase> seen, List<MethodInfo> calls)
        {
            if (!seen.Add(method)) return;
            foreach (var callee in Callees(method))
            {
                if (callee is MethodInfo mi && callee.DeclaringType == generatorType)
                {
                    if (PerPoint(mi)) calls.Add(mi);
                }
                else if (depth < 3 && Inside(callee.DeclaringType, checkType))
                    Walk(callee, checkType, generatorType, depth + 1, seen, calls);
            }
        }

        private static bool Inside(Type t, Type outer)
        {
            for (; t != null; t = t.DeclaringType)
                if (t == outer) return true;
            return false;
        }

        private static bool PerPoint(MethodInfo m)
        {
            if (m.IsAbstract || m.IsSpecialName || m.ContainsGenericParameters) return false;
            var ps = m.GetParameters();
            return ps.Count(p => p.ParameterType == typeof(float)) >= 2 || ps.Any(p => p.ParameterType == typeof(Vector3));
        }

        private static readonly Dictionary<short, OpCode> OpCodesByValue = typeof(OpCodes)
            .GetFields(BindingFlags.Public | BindingFlags.Static).Select(f => f.GetValue(null)).OfType<OpCode>()
            .GroupBy(o => o.Value).ToDictionary(g => g.Key, g => g.First());

        // The methods a body calls, creates or takes the address of (delegates), in the order of its IL.
        private static List<MethodBase> Callees(MethodBase method)
        {
            var list = new List<MethodBase>();
            byte[] il;
            try { il = method.GetMethodBody()?.GetILAsByteArray(); } catch { return list; }
            if (il == null) return list;
            Type[] typeArgs = null, methodArgs = null;
            try
            {
                if (method.DeclaringType != null && method.DeclaringType.IsGenericType) typeArgs = method.DeclaringType.GetGenericArguments();
                if (method.IsGenericMethod) methodArgs = method.GetGenericArguments();
            }
            catch { }
            int i = 0;
            while (i < il.Length)
            {
                short value = il[i++];
                if (value == 0xFE && i < il.Length) value = unchecked((short)(0xFE00 | il[i++]));
                if (!OpCodesByValue.TryGetValue(value, out var op)) break;
                int size;
                switch (op.OperandType)
                {
                    case OperandType.InlineNone: size = 0; break;
                    case OperandType.ShortInlineBrTarget:
                    case OperandType.ShortInlineI:
                    case OperandType.ShortInlineVar: size = 1; break;
                    case OperandType.InlineVar: size = 2; break;
                    case OperandType.InlineI8:
                    case OperandType.InlineR: size = 8; break;
                    case OperandType.InlineSwitch: size = i + 4 <= il.Length ? 4 + 4 * BitConverter.ToInt32(il, i) : 4; break;
                    default: size = 4; break;
                }
                if (op.OperandType == OperandType.InlineMethod && i + 4 <= il.Length)
                {
                    try
                    {
                        var callee = method.Module.ResolveMethod(BitConverter.ToInt32(il, i), typeArgs, methodArgs);
                        if (callee != null) list.Add(callee);
                    }
                    catch { }
                }
                i += size;
            }
            return list;
        }

        // ---- The points ----

        /// <summary>
        /// The check's grid as the game gives it: its points per side (a static CheckSize or Size of the
        /// check's class) over the generator's world (a static worldSize, the map's half width), every point
        /// asked about. Otherwise the usual grid.
        /// </summary>
        private static Grid ReadGrid(Type generatorType)
        {
            var checkType = AccessTools.TypeByName(CheckType);
            string sideName = "CheckSize";
            double side = StaticNumber(checkType, sideName);
            if (double.IsNaN(side)) side = StaticNumber(checkType, sideName = "Size");
            if (double.IsNaN(side) || side < 2 || side > 100000)
                return new Grid { Side = UsualSide, Spacing = UsualSpacing, Radius = UsualRadius, Source = "the game's usual grid" };
            double half = StaticNumber(generatorType, "worldSize");
            var grid = new Grid { Side = (int)side, Radius = float.PositiveInfinity, Source = CheckType + "." + sideName };
            grid.Spacing = double.IsNaN(half) || half <= 0 ? UsualSpacing : (float)(2 * half / grid.Side);
            return grid;
        }

        // A static number (constant, field or property) of a type, or NaN.
        private static double StaticNumber(Type type, string name)
        {
            if (type == null) return double.NaN;
            try
            {
                object value = null;
                var field = AccessTools.Field(type, name);
                if (field != null && field.IsStatic) value = field.IsLiteral ? field.GetRawConstantValue() : field.GetValue(null);
                else
                {
                    var property = AccessTools.Property(type, name);
                    if (property != null && (property.GetGetMethod(true)?.IsStatic ?? false)) value = property.GetValue(null, null);
                }
                return value is IConvertible c && !(value is string) && !(value is bool) ? c.ToDouble(Csv.Inv) : double.NaN;
            }
            catch { return double.NaN; }
        }

        /// <summary>The grid points the full check asks about.</summary>
        private static int FullPoints(Grid grid)
        {
            if (float.IsPositiveInfinity(grid.Radius)) return grid.Side * grid.Side;
            int n = 0;
            for (int i = 0; i < grid.Side; i++)
            for (int j = 0; j < grid.Side; j++)
                if (grid.Inside(grid.ToWorld(j), grid.ToWorld(i))) n++;
            return n;
        }

        /// <summary>
        /// Grid points the check asks about, spread evenly over the map (a fixed low-discrepancy sequence, so
        /// every run times the same points).
        /// </summary>
        private static void SpreadPoints(Grid grid, int count, out float[] xs, out float[] zs)
        {
            xs = new float[count];
            zs = new float[count];
            // The plastic number's two steps fill a square more evenly than random points do.
            const double a1 = 0.7548776662466927, a2 = 0.5698402909980532;
            int k = 0;
            for (long n = 1; k < count; n++)
            {
                int j = (int)((0.5 + a1 * n) % 1.0 * grid.Side), i = (int)((0.5 + a2 * n) % 1.0 * grid.Side);
                float x = grid.ToWorld(j), z = grid.ToWorld(i);
                if (!grid.Inside(x, z)) continue;
                xs[k] = x;
                zs[k] = z;
                k++;
            }
        }

        // ---- Timing ----

        /// <summary>
        /// Microseconds per point over all the points: the fastest of three passes after a short warm-up, so a
        /// just-in-time compile or a collection in one pass does not count. A new loop is built for each
        /// timing, so it calls the methods as they are patched right now.
        /// </summary>
        private static double TimePoints(List<MethodInfo> calls, object generator, float[] xs, float[] zs)
        {
            var loop = BuildLoop(calls);
            loop(generator, xs, zs, Math.Min(WarmupPoints, xs.Length));
            double best = double.MaxValue;
            for (int pass = 0; pass < Passes; pass++)
            {
                var watch = Stopwatch.StartNew();
                loop(generator, xs, zs, xs.Length);
                watch.Stop();
                best = Math.Min(best, watch.Elapsed.TotalMilliseconds * 1000.0 / xs.Length);
            }
            return best;
        }

        // How each argument of each call is filled, or null when some argument cannot be.
        private enum Arg { X, Z, Position, Earlier, OutLocal, Constant, Zero }

        private static List<Arg[]> Plan(List<MethodInfo> calls)
        {
            var plans = new List<Arg[]>();
            var results = new List<Type>();
            foreach (var m in calls)
            {
                var ps = m.GetParameters();
                var plan = new Arg[ps.Length];
                int floats = 0;
                for (int n = 0; n < ps.Length; n++)
                {
                    var p = ps[n];
                    var t = p.ParameterType;
                    if (t.IsByRef) plan[n] = Arg.OutLocal;
                    else if (t == typeof(float) && floats < 2 && !p.IsOptional) plan[n] = floats++ == 0 ? Arg.X : Arg.Z;
                    else if (t == typeof(Vector3)) plan[n] = Arg.Position;
                    else if (!t.IsPrimitive && results.Contains(t)) plan[n] = Arg.Earlier;
                    else if (p.IsOptional && p.DefaultValue != null && p.DefaultValue != DBNull.Value && p.DefaultValue != Missing.Value) plan[n] = Arg.Constant;
                    else if (p.IsOptional || t == typeof(bool) || t == typeof(int) || t == typeof(float) || t.IsEnum) plan[n] = Arg.Zero;
                    else return null;
                }
                plans.Add(plan);
                if (m.ReturnType != typeof(void)) results.Add(m.ReturnType);
            }
            return plans;
        }

        /// <summary>
        /// Builds a loop that makes the calls for each point in turn, each result kept for the later calls
        /// that take it (a biome for the height), so timing costs no allocation and no reflection.
        /// </summary>
        private static PointLoop BuildLoop(List<MethodInfo> calls)
        {
            var plans = Plan(calls);
            var owner = calls[0].DeclaringType;
            var dm = new DynamicMethod("ValPerfMonitor_WorldGenCost", typeof(void),
                new[] { typeof(object), typeof(float[]), typeof(float[]), typeof(int) }, owner, true);
            var il = dm.GetILGenerator();
            var generator = il.DeclareLocal(owner);
            il.Emit(OpCodes.Ldarg_0);
            il.Emit(OpCodes.Castclass, owner);
            il.Emit(OpCodes.Stloc, generator);
            var x = il.DeclareLocal(typeof(float));
            var z = il.DeclareLocal(typeof(float));
            var index = il.DeclareLocal(typeof(int));
            var results = new Dictionary<Type, LocalBuilder>();
            var vector = typeof(Vector3).GetConstructor(new[] { typeof(float), typeof(float), typeof(float) });

            var check = il.DefineLabel();
            var body = il.DefineLabel();
            il.Emit(OpCodes.Ldc_I4_0);
            il.Emit(OpCodes.Stloc, index);
            il.Emit(OpCodes.Br, check);

            il.MarkLabel(body);
            il.Emit(OpCodes.Ldarg_1); il.Emit(OpCodes.Ldloc, index); il.Emit(OpCodes.Ldelem_R4); il.Emit(OpCodes.Stloc, x);
            il.Emit(OpCodes.Ldarg_2); il.Emit(OpCodes.Ldloc, index); il.Emit(OpCodes.Ldelem_R4); il.Emit(OpCodes.Stloc, z);
            for (int c = 0; c < calls.Count; c++)
            {
                var m = calls[c];
                var ps = m.GetParameters();
                if (!m.IsStatic) il.Emit(OpCodes.Ldloc, generator);
                for (int n = 0; n < ps.Length; n++)
                {
                    var t = ps[n].ParameterType;
                    switch (plans[c][n])
                    {
                        case Arg.X: il.Emit(OpCodes.Ldloc, x); break;
                        case Arg.Z: il.Emit(OpCodes.Ldloc, z); break;
                        case Arg.Position:
                            il.Emit(OpCodes.Ldloc, x); il.Emit(OpCodes.Ldc_R4, 0f); il.Emit(OpCodes.Ldloc, z);
                            il.Emit(OpCodes.Newobj, vector);
                            break;
                        case Arg.Earlier: il.Emit(OpCodes.Ldloc, results[t]); break;
                        case Arg.OutLocal: il.Emit(OpCodes.Ldloca, il.DeclareLocal(t.GetElementType())); break;
                        case Arg.Constant: EmitConstant(il, t, ps[n].DefaultValue); break;
                        default: il.Emit(OpCodes.Ldloc, il.DeclareLocal(t)); break; // locals start zeroed
                    }
                }
                il.Emit(m.IsStatic || owner.IsValueType ? OpCodes.Call : OpCodes.Callvirt, m);
                if (m.ReturnType != typeof(void))
                {
                    if (!results.TryGetValue(m.ReturnType, out var keep)) results[m.ReturnType] = keep = il.DeclareLocal(m.ReturnType);
                    il.Emit(OpCodes.Stloc, keep);
                }
            }
            il.Emit(OpCodes.Ldloc, index); il.Emit(OpCodes.Ldc_I4_1); il.Emit(OpCodes.Add); il.Emit(OpCodes.Stloc, index);
            il.MarkLabel(check);
            il.Emit(OpCodes.Ldloc, index);
            il.Emit(OpCodes.Ldarg_3);
            il.Emit(OpCodes.Blt, body);
            il.Emit(OpCodes.Ret);
            return (PointLoop)dm.CreateDelegate(typeof(PointLoop));
        }

        private static void EmitConstant(ILGenerator il, Type t, object value)
        {
            var u = t.IsEnum ? Enum.GetUnderlyingType(t) : t;
            if (u == typeof(float)) il.Emit(OpCodes.Ldc_R4, Convert.ToSingle(value, Csv.Inv));
            else if (u == typeof(double)) il.Emit(OpCodes.Ldc_R8, Convert.ToDouble(value, Csv.Inv));
            else if (u == typeof(long) || u == typeof(ulong)) il.Emit(OpCodes.Ldc_I8, Convert.ToInt64(value, Csv.Inv));
            else if (u.IsPrimitive) il.Emit(OpCodes.Ldc_I4, Convert.ToInt32(value, Csv.Inv));
            else il.Emit(OpCodes.Ldloc, il.DeclareLocal(t));
        }
    }
}
