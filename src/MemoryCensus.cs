/*
 * Counts the managed objects reachable from static reference fields and from every MonoBehaviour
 * and ScriptableObject, charges each object to the first root and owning assembly that reaches it,
 * and then times full garbage collections. A caller creates one census and calls Tick once per
 * frame until Done. Tick advances the Run iterator, which yields whenever the slice has used
 * BudgetMs, so the walk, the summary, the UnityCensus pass and the timed collections are spread
 * over many frames. The walk is depth-first over an explicit stack with a reference-identity seen
 * set, and a per-type Plan cached in _plans gives each object's size and its reference fields.
 * Count feeds root, owner, type and patch buckets; Summarize turns them into sorted rows, Release
 * drops the walk tables, and CompareWith subtracts the totals kept from the last census that
 * finished, before Plain and Text render the report.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using UnityEngine;
using UnityEngine.Profiling;

namespace ValPerfMonitor;

// What the game is holding, and where the pauses come from.
//
// A full garbage collection has to follow every reference from every static
// field and every component. The time that takes grows with the number of
// objects alive, not with how many megabytes they use. This says what that
// memory is: how many objects, what sort, and which part of the game holds them,
// one total per owner plus the largest single holders.
//
// The run is spread over several slices of at most BudgetMs each, so the game
// keeps running while it walks the heap.
//
// What it cannot see: memory the engine holds natively (textures, meshes, audio)
// is not walked; Unity objects count with a fixed size only.
//
// Sizes are approximate: a fixed cost plus the payload of strings and arrays.
internal sealed class MemoryCensus
{
    /// <summary>
    /// Running sums of approximate bytes and object count. One instance is shared by reference
    /// between a table entry and the _cur fields, so Count updates the table in place.
    /// </summary>
    public sealed class Bucket
    {
        public long Bytes;
        public long Count;
    }

    /// <summary>
    /// One report line. In ByOwner, Name repeats the owner; in ByRoot, Name is the root text after
    /// the owner prefix, and Types holds that root's five most common types.
    /// </summary>
    public sealed class Row
    {
        public string Owner, Name;
        public long Bytes, Count;
        public List<(string type, long bytes, long count)> Types = new();
    }

    /// <summary>
    /// OwnerOf gives this name to this assembly's types. Summarize moves this owner into Self
    /// instead of ByOwner and leaves its roots out of ByRoot and of the growth totals.
    /// </summary>
    public const string SelfName = "ValPerfMonitor (this monitor)";
    /// <summary>
    /// PatchOwners uses this name when a patch method is declared in this assembly, so Plain can
    /// report those objects apart from the other mods' patches.
    /// </summary>
    public const string SelfPatches = "ValPerfMonitor probes (this monitor)";
    /// <summary>
    /// Credited by PatchOwners when a method is in MonoMod's ILHook map but Harmony reports no
    /// patch owner for it.
    /// </summary>
    public const string NoPatches = "no patches left (rebuilt by this monitor, or patches removed)";

    public static MemoryCensus Running;
    public static MemoryCensus Last;
    /// <summary>
    /// Set only at the very end of Run, so a census that failed or was aborted never becomes the
    /// baseline for the next comparison.
    /// </summary>
    private static MemoryCensus _lastOk;

    // This run's per-owner and per-root totals, for the next run to subtract; see CompareWith.
    public Dictionary<string, (long objects, long bytes)> OwnerTotals, RootTotals;
    /// <summary>
    /// Taken as local time after the GC timing. CompareWith subtracts two of these to get the
    /// minutes between censuses.
    /// </summary>
    public DateTime FinishedAt;
    public bool HasPrevious;
    public double PrevMinutesAgo, PrevGcMs;
    public long PrevObjects, PrevUsedAfterGc;
    /// <summary>
    /// OwnerGrowth keeps at most 15 owners; RootGrowth keeps at most 30 roots, each capped by its
    /// owner's growth.
    /// </summary>
    public List<(string owner, long objects, long bytes)> OwnerGrowth = new();
    public List<(string owner, long objects, long bytes)> RootGrowth = new();
    /// <summary>
    /// PatchedMethods is the number of entries in the ILHook map; PatchObjects and PatchBytes are
    /// the sums over all patch buckets.
    /// </summary>
    public int PatchedMethods;
    public long PatchObjects, PatchBytes;
    public List<(string owner, long objects, long bytes, int methods)> HarmonyByMod = new();

    /// <summary>
    /// Clamped to 5–500 ms in the constructor and compared against the current slice by OutOfTime.
    /// </summary>
    public readonly int BudgetMs;

    /// <summary>
    /// Status is the stage text, updated before each yield. A non-null Error means the run failed
    /// or was aborted, and Plain then reports only that.
    /// </summary>
    public string Status = "starting", Error;
    public string File;
    public bool Done;

    public bool StaticsRead;
    public string StaticsNote;
    public long MonoUsedBefore, MonoHeapBefore;
    public long MonoUsedAfterGc, MonoHeapAfter;
    public long Objects, CountedBytes;
    /// <summary>
    /// Frames counts the Tick calls made while not Done. Errors counts Fail calls, Unreadable
    /// counts values Push rejected, and GcsDuringWalk is the change in the gen-0 collection count.
    /// </summary>
    public int Frames, Errors, Unreadable, GcsDuringWalk;
    public int StaticRoots, ComponentObjects, TypesNotSetUp, StructStaticsSkipped, ThreadStaticsSkipped;
    /// <summary>
    /// SliceMsTotal and MaxSliceMs measure time inside Tick only. MaxSliceAt names the status
    /// before and after the longest slice.
    /// </summary>
    public double WalkSeconds, SliceMsTotal, MaxSliceMs;
    public string MaxSliceAt;
    public readonly List<string> UnreadableSamples = new();
    public readonly List<double> GcMs = new();
    public readonly List<string> ErrorSamples = new();
    /// <summary>
    /// Both lists are sorted by object count, largest first; Summarize keeps at most 500 roots.
    /// </summary>
    public List<Row> ByOwner = new(), ByRoot = new();
    public Row Self;
    public List<(string type, long bytes, long count)> ByType = new();
    /// <summary>
    /// Count adds each single object of 4 MB or more to Big. Summarize then groups the entries by
    /// text and keeps the 50 largest totals.
    /// </summary>
    public List<(string what, long bytes)> Big = new();
    public UnityCensus Unity;

    private readonly ModRegistry _registry;
    /// <summary>
    /// Compared against assemblies in OrderOf, OwnerOf and PatchOwners to recognise this monitor's
    /// own code.
    /// </summary>
    private readonly Assembly _selfAsm = typeof(MemoryCensus).Assembly;
    /// <summary>
    /// _slice is restarted on every Tick and read by OutOfTime; _walk runs across frames for the
    /// whole object walk.
    /// </summary>
    private readonly Stopwatch _slice = new(), _walk = new();
    /// <summary>
    /// The Run iterator. The constructor creates it, but its body does not start until Tick's first
    /// MoveNext.
    /// </summary>
    private IEnumerator _steps;

    // Reference identity only: an object's own Equals/GetHashCode is never called.
    private sealed class RefEq : IEqualityComparer<object>
    {
        public bool Equals(object a, object b) => ReferenceEquals(a, b);
        public int GetHashCode(object o) => RuntimeHelpers.GetHashCode(o);
    }

    /// <summary>
    /// Holds every object already counted or queued, so an object is charged only to the first root
    /// that reaches it. Identity comparison means two equal but distinct strings or collections
    /// count as two objects.
    /// </summary>
    private HashSet<object> _seen = new(new RefEq());
    /// <summary>
    /// Objects queued but not yet visited. Popping from the top gives depth-first order; an array
    /// met there is handed to _arrayLeft by Visit.
    /// </summary>
    private Stack<object> _stack = new();

    // How big an instance of a type is and which of its fields lead on, worked out once per type.
    private sealed class Plan
    {
        public long Shallow;                 // memory the object holds itself: header + references + value fields
        public bool HasRefs;                 // anything to walk at all?
        /// <summary>
        /// StructFields and StructPlans are parallel arrays: StructPlans[i] is the plan used to
        /// walk the value read from StructFields[i].
        /// </summary>
        public FieldInfo[] RefFields = new FieldInfo[0];
        public FieldInfo[] StructFields = new FieldInfo[0];
        public Plan[] StructPlans = new Plan[0];
    }
    /// <summary>
    /// Plans are cached per type for the whole walk. An entry is stored before its fields are
    /// examined, so nested struct types cannot recurse forever.
    /// </summary>
    private Dictionary<Type, Plan> _plans = new();

    private Dictionary<string, Bucket> _owners = new();
    /// <summary>
    /// Keyed by "owner | root". Each entry holds the owner name, the root's bucket and that root's
    /// per-type buckets.
    /// </summary>
    private Dictionary<string, (string owner, Bucket bucket, Dictionary<Type, Bucket> types)> _roots = new();
    private Dictionary<Type, Bucket> _types = new();
    /// <summary>
    /// A cache of OwnerOf results per assembly. Release clears it, and Run builds a fresh one for
    /// the UnityCensus pass.
    /// </summary>
    private Dictionary<Assembly, string> _ownerNames = new();
    /// <summary>
    /// SetRoot sets these fields and Count reads them, so nothing may be counted before the first
    /// SetRoot.
    /// </summary>
    private Bucket _curRoot, _curOwner;
    private Dictionary<Type, Bucket> _curRootTypes;
    private string _curRootKey;

    // Harmony's copies of patched methods, one bucket per patched method, later
    // shared out among the mods that patched it.
    private List<(string[] keys, Bucket bucket)> _patchEntries = new();
    /// <summary>
    /// Non-null only while one ILHook map value is being walked; Count then also adds to it.
    /// </summary>
    private Bucket _curPatch;

    public MemoryCensus(int budgetMs, ModRegistry registry)
    {
        // For example, a budget of 0 becomes 5 ms and a budget of 1000 becomes 500 ms.
        BudgetMs = Math.Max(5, Math.Min(500, budgetMs));
        _registry = registry;
        _steps = Run();

        // The census's own tables are marked as seen, so the walk does not count them.
        _seen.Add(this);
        _seen.Add(_seen);
        _seen.Add(_stack);
        _seen.Add(_plans);
        _seen.Add(_owners);
        _seen.Add(_roots);
        _seen.Add(_types);
        _seen.Add(_ownerNames);
        _seen.Add(_steps);
        _seen.Add(_patchEntries);
    }

    public void Tick()
    {
        // A finished, failed or aborted census ignores further ticks, so Frames stops counting.
        if (Done) return;
        Frames++;
        _slice.Restart();
        // Saved before the step so the longest slice can be reported as the stage it started in
        // and the stage it reached.
        string was = Status;
        // MoveNext returns false once Run has set Status to "done". An exception from any step
        // records Error, frees the tables and stops the census.
        try { if (!_steps.MoveNext()) Done = true; }
        catch (Exception e) { Error = "census failed: " + e.Message; Release(); Done = true; }
        double ms = _slice.Elapsed.TotalMilliseconds;
        SliceMsTotal += ms;
        if (ms > MaxSliceMs) { MaxSliceMs = ms; MaxSliceAt = was + " -> " + Status; }
    }

    /// <summary>
    /// Sets Error so Plain reports the stop. CompareWith never runs, so the previous finished
    /// census stays the baseline.
    /// </summary>
    public void Abort()
    {
        if (Done) return;
        Error = "stopped early";
        Release();
        Done = true;
    }

    /// <summary>
    /// _slice is restarted at the start of each Tick, so every check within one Tick measures from
    /// the start of that slice.
    /// </summary>
    private bool OutOfTime => _slice.ElapsedMilliseconds >= BudgetMs;

    // Growth since the last census: the pause time follows live objects, not live
    // megabytes, so heap size alone can look flat while a leak keeps adding.
    private void CompareWith(MemoryCensus prev)
    {
        // prev.RootTotals is also null after prev has been compared once, because each comparison
        // clears the totals of the census it compared against.
        if (prev == null || prev.RootTotals == null) return;   // the first one
        HasPrevious = true;
        // FinishedAt values are local times, so a clock change between censuses shifts this
        // figure.
        PrevMinutesAgo = (FinishedAt - prev.FinishedAt).TotalMinutes;
        PrevObjects = prev.Objects;
        PrevGcMs = prev.GcMedianMs;
        PrevUsedAfterGc = prev.MonoUsedAfterGc;
        OwnerGrowth = Growth(OwnerTotals, prev.OwnerTotals, 15);

        // Growth by root, never more than its owner grew by, with its bytes scaled
        // down to match. An owner's objects can move between its own roots without
        // anything new being created.
        var ownerGrew = OwnerGrowth.Count == 0 ? new Dictionary<string, long>()
            : Growth(OwnerTotals, prev.OwnerTotals, int.MaxValue).ToDictionary(x => x.owner, x => x.objects);
        RootGrowth = Growth(RootTotals, prev.RootTotals, int.MaxValue)
            .Select(x =>
            {
                // Example: a root grew by 1,000 objects and 80,000 bytes while its owner grew by
                // only 250 objects; the row becomes 250 objects and 80,000 × 250 / 1,000 = 20,000
                // bytes.
                long inOwner = Math.Min(x.objects, ownerGrew.TryGetValue(SplitKey(x.owner).owner, out var g) ? g : 0);
                return (x.owner, objects: inOwner, bytes: x.objects > 0 ? x.bytes * inOwner / x.objects : 0);
            })
            .Where(x => x.objects > 0)
            .OrderByDescending(x => x.objects)
            .Take(30).ToList();
        // Frees the previous census's totals once used. Only the newest census, which becomes
        // _lastOk next, keeps its totals.
        prev.OwnerTotals = prev.RootTotals = null;
    }

    /// <summary>
    /// Collects the distinct names of everyone who has a prefix, postfix, transpiler, finalizer or
    /// IL manipulator on the method, in the order found. Any exception is swallowed and falls back
    /// to Harmony's owner id.
    /// </summary>
    private string[] PatchOwners(MethodBase m)
    {
        var owners = new List<string>();
        HarmonyLib.Patches info = null;
        try { if (m != null) info = HarmonyLib.Harmony.GetPatchInfo(m); } catch { }
        if (info != null)
            foreach (var list in new[] { info.Prefixes, info.Postfixes, info.Transpilers, info.Finalizers, info.ILManipulators })
            {
                if (list == null) continue;
                foreach (var p in list)
                {
                    string who;
                    try
                    {
                        Assembly a = p.PatchMethod?.DeclaringType?.Assembly;
                        // Priority: this assembly, then the registry's resolved mod name, then
                        // Harmony's owner id, then "(unknown)".
                        who = a == _selfAsm ? SelfPatches : _registry?.Resolve(a, p.owner)?.Name ?? p.owner ?? "(unknown)";
                    }
                    catch { who = p.owner ?? "(unknown)"; }
                    if (!owners.Contains(who)) owners.Add(who);
                }
            }
        // Never returns an empty array, so Summarize's division by keys.Length is always by at
        // least 1.
        if (owners.Count == 0) owners.Add(m == null ? "(unknown method)" : NoPatches);
        return owners.ToArray();
    }

    /// <summary>
    /// Returns only keys whose object count rose, largest rise first, taking at most n. A key
    /// missing from before counts from zero; bytes may be negative. Example: now 500 objects and
    /// 10,000 bytes, before 300 and 12,000, gives (200, -2,000).
    /// </summary>
    private static List<(string owner, long objects, long bytes)> Growth(
        Dictionary<string, (long objects, long bytes)> now, Dictionary<string, (long objects, long bytes)> before, int n)
    {
        var all = new List<(string owner, long objects, long bytes)>();
        foreach (var kv in now)
        {
            before.TryGetValue(kv.Key, out var was);
            long d = kv.Value.objects - was.objects;
            if (d > 0) all.Add((kv.Key, d, kv.Value.bytes - was.bytes));
        }
        return all.OrderByDescending(x => x.objects).Take(n).ToList();
    }

    // Drops the walk's tables once the totals are taken, or when the run stops early.
    private void Release()
    {
        _seen = null; _stack = null; _plans = null;
        _owners = null; _roots = null; _types = null; _ownerNames = null;
        _curRoot = _curOwner = _curPatch = null; _curRootTypes = null;
        _arrayLeft = null; _arrayPlan = null; _patchEntries = null;
    }

    // Walk order: runtime first, then engine, game, libraries, mods, and this monitor last.
    private int OrderOf(Assembly asm)
    {
        if (asm == _selfAsm) return 9;
        ModEntry mod = _registry?.ForPluginAssembly(asm);
        if (mod != null && mod.IsPlugin) return 5;
        string name = asm.GetName().Name;
        if (name == "mscorlib" || name == "System" || name.StartsWith("System.") || name == "netstandard") return 0;
        if (name.StartsWith("UnityEngine") || name.StartsWith("Unity.")) return 1;
        if (name.StartsWith("assembly_")) return 2;
        return 3;
    }

    /// <summary>
    /// The first matching rule wins, so a plugin's assembly is named after its mod even if its name
    /// starts with a library prefix. Unmatched assemblies become "&lt;name&gt; (library)".
    /// </summary>
    private string OwnerOf(Assembly asm)
    {
        if (_ownerNames.TryGetValue(asm, out var owner)) return owner;
        string name = asm.GetName().Name;
        ModEntry mod = _registry?.ForPluginAssembly(asm);
        if (asm == _selfAsm) owner = SelfName;
        else if (mod != null && mod.IsPlugin) owner = mod.Name;
        else if (name.StartsWith("assembly_")) owner = "Valheim (game)";
        else if (name.StartsWith("UnityEngine") || name.StartsWith("Unity.")) owner = "Unity engine";
        else if (name == "0Harmony" || name.StartsWith("MonoMod") || name.StartsWith("Mono.Cecil")) owner = "Harmony / MonoMod (mod patching)";
        else if (name.StartsWith("BepInEx")) owner = "BepInEx";
        else if (name == "mscorlib" || name == "System" || name.StartsWith("System.") || name.StartsWith("Mono.") || name.StartsWith("Microsoft.") || name == "netstandard") owner = ".NET runtime";
        else owner = name + " (library)";
        _ownerNames[asm] = owner;
        return owner;
    }

    private void SetRoot(string owner, string root)
    {
        // SplitKey and Summarize both depend on this " | " separator, which is three characters
        // long.
        _curRootKey = owner + " | " + root;
        if (!_roots.TryGetValue(_curRootKey, out var entry))
            _roots[_curRootKey] = entry = (owner, new Bucket(), new Dictionary<Type, Bucket>());
        _curRoot = entry.bucket;
        _curRootTypes = entry.types;
        // The owner bucket is shared by every root of that owner, so owner totals are the sum over
        // its roots.
        if (!_owners.TryGetValue(owner, out _curOwner)) _owners[owner] = _curOwner = new Bucket();
    }

    /// <summary>
    /// from is either the FieldInfo or the array type that held the value; it is used only to name
    /// unreadable samples.
    /// </summary>
    private void Push(object o, object from = null)
    {
        if (o == null) return;
        // GetType and its Name can throw for some objects; those are counted as
        // unreadable and skipped, noting the field or array that held them.
        bool ok;
        // Any of these calls may throw for such objects, and any exception marks the value
        // unreadable.
        try { Type t = o.GetType(); ok = t != null && t.Name != null && t.GetHashCode() != int.MinValue; }
        catch { ok = false; }
        if (!ok)
        {
            Unreadable++;
            // At most ten distinct sample locations are kept; later unreadable values only raise
            // the count.
            if (UnreadableSamples.Count < 10)
            {
                string who = from is FieldInfo fi ? fi.DeclaringType?.FullName + "." + fi.Name
                    : from is Type et ? "element of " + TypeName(et) : "?";
                if (!UnreadableSamples.Contains(who)) UnreadableSamples.Add(who);
            }
            return;
        }

        // Unity objects count with a fixed size and are not walked further from
        // here; components are walked as roots of their own.
        if (o is UnityEngine.Object)
        {
            // The fixed 24 bytes are charged to the current root, and the object's fields are not
            // read.
            if (_seen.Add(o)) Count(o, 24);
            return;
        }

        if (_seen.Add(o)) _stack.Push(o);
    }

    /// <summary>
    /// Adds one object to the current root, owner, patch (if any), global type and per-root type
    /// buckets, and records it in Big when it is large.
    /// </summary>
    private void Count(object o, long bytes)
    {
        Type t = o.GetType();
        _curRoot.Bytes += bytes; _curRoot.Count++;
        _curOwner.Bytes += bytes; _curOwner.Count++;
        if (_curPatch != null) { _curPatch.Bytes += bytes; _curPatch.Count++; }
        if (!_types.TryGetValue(t, out var ty)) _types[t] = ty = new Bucket();
        ty.Bytes += bytes; ty.Count++;
        if (!_curRootTypes.TryGetValue(t, out var rt)) _curRootTypes[t] = rt = new Bucket();
        rt.Bytes += bytes; rt.Count++;
        // 4L << 20 is 4,194,304 bytes. The entry names the type and the full "owner | root" key.
        if (bytes >= 4L << 20) Big.Add((TypeName(t) + " in " + _curRootKey, bytes));
    }

    // Visit one object: count it, queue its references.
    private void Visit(object o)
    {
        try
        {
            Type t = o.GetType();

            if (o is string s)
            {
                // Example: a 10-character string counts as 22 + 20 = 42 bytes, rounded up to 48.
                Count(o, Align(22 + 2L * s.Length));
                return;
            }

            if (o is Array a)
            {
                Type et = t.GetElementType();
                // Example: an int[100] counts as 32 + 4 × 100 = 432 bytes; an array of references
                // counts 8 bytes per element.
                Count(o, Align(32 + ElemSize(et) * a.LongLength));
                // Elements of these types hold no references, so the size already counted is all
                // there is.
                if (et == null || et.IsPointer || et.IsPrimitive || et.IsEnum || et == typeof(IntPtr) || et == typeof(UIntPtr)) return;

                // Only the elements' reference fields are of interest; the
                // array itself is already counted.
                Plan ep = null;
                if (et.IsValueType)
                {
                    // For a Nullable element the walk uses the plan of the underlying type,
                    // because boxing a Nullable yields that type or null.
                    ep = GetPlan(Nullable.GetUnderlyingType(et) ?? et);
                    if (!ep.HasRefs) return;
                }
                // The enumerator boxes struct elements, so WalkFields later reads their fields
                // from the boxed copy.
                _arrayLeft = a.GetEnumerator();   // resumed, maybe over several slices
                _arrayType = t;
                _arrayPlan = ep;
                return;
            }

            // Ordinary objects are counted at their plan's shallow size, and only their reference
            // and reference-holding struct fields are followed.
            Plan p = GetPlan(t);
            Count(o, p.Shallow);
            if (p.HasRefs) WalkFields(o, p);
        }
        catch (Exception e) { Fail(o, e); }
    }

    // Take the next object (or a batch of array elements, so one huge array cannot
    // blow through the slice) and queue what it points at.
    private IEnumerator _arrayLeft;
    private Type _arrayType;
    private Plan _arrayPlan;

    /// <summary>
    /// Does one unit of work: either continues a pending array or pops and visits one object.
    /// </summary>
    private void Step()
    {
        // A pending array goes before the stack. Callers loop only while the stack is non-empty or
        // an array is pending, so Pop never sees an empty stack.
        if (_arrayLeft == null) { Visit(_stack.Pop()); return; }
        try
        {
            // Up to 4,096 elements per step; the caller checks the time between steps,
            // so a huge array is spread over several slices.
            for (int n = 0; n < 4096; n++)
            {
                // When the array runs out, both fields are cleared and the next Step returns to
                // the stack.
                if (!_arrayLeft.MoveNext()) { _arrayLeft = null; _arrayPlan = null; return; }
                object e = _arrayLeft.Current;
                // A null plan means reference elements, each pushed to be counted on its own.
                // Struct elements are walked in place and not counted again, since the array size
                // already includes them.
                if (_arrayPlan == null) Push(e, _arrayType);
                else if (e != null) WalkFields(e, _arrayPlan);
            }
        }
        catch (Exception e) { Fail(_arrayType, e); _arrayLeft = null; _arrayPlan = null; }
    }

    /// <summary>
    /// Struct fields are not counted separately, because their size is part of the holder's
    /// Shallow; the walk only recurses into them to reach their references.
    /// </summary>
    private void WalkFields(object holder, Plan p)
    {
        if (!p.HasRefs) return;
        foreach (var f in p.RefFields)
        {
            object v;
            try { v = f.GetValue(holder); } catch (Exception e) { Fail(holder, e); continue; }
            Push(v, f);
        }
        foreach (var f in p.StructFields)
        {
            object v;
            try { v = f.GetValue(holder); } catch (Exception e) { Fail(holder, e); continue; }
            // StructPlans is parallel to StructFields, so the field's position finds its plan.
            if (v != null) WalkFields(v, p.StructPlans[Array.IndexOf(p.StructFields, f)]);
        }
    }

    /// <summary>
    /// Errors always increases, but only the first ten get a sample line with the current root, the
    /// type, the exception and the first stack frame.
    /// </summary>
    private void Fail(object o, Exception e)
    {
        Errors++;
        if (ErrorSamples.Count < 10)
        {
            string t = "?";
            try
            {
                Type ty = o?.GetType();
                t = ty == null ? "null" : ty.Namespace + "." + ty.Name + " (" + ty.Assembly.GetName().Name + ")";
            }
            catch (Exception ex) { t = "type unknown: " + ex.GetType().Name; }
            string where = (e.StackTrace ?? "").Split('\n').FirstOrDefault()?.Trim() ?? "";
            ErrorSamples.Add($"{_curRootKey}: {t}: {e.GetType().Name} {e.Message} at {where}");
        }
    }

    /// <summary>
    /// Rounds up to a multiple of 8: 42 becomes 48, and 48 stays 48.
    /// </summary>
    private static long Align(long n) => (n + 7) & ~7L;

    /// <summary>
    /// Sizes are 1, 2 or 4 bytes for the listed primitives; every other primitive, such as long,
    /// ulong or double, counts as 8.
    /// </summary>
    private static long PrimSize(Type t)
    {
        if (t == typeof(bool) || t == typeof(byte) || t == typeof(sbyte)) return 1;
        if (t == typeof(short) || t == typeof(ushort) || t == typeof(char)) return 2;
        if (t == typeof(int) || t == typeof(uint) || t == typeof(float)) return 4;
        return 8;
    }

    /// <summary>
    /// Reference elements count 8 bytes, enums use their underlying type, and other structs use
    /// their plan's shallow size.
    /// </summary>
    private long ElemSize(Type t)
    {
        if (t == null || !t.IsValueType) return 8;
        if (t.IsEnum) t = Enum.GetUnderlyingType(t);
        return t.IsPrimitive ? PrimSize(t) : GetPlan(t).Shallow;
    }

    // Size and reference fields of a type, from its instance fields. Runtime-internal
    // types get a flat guess and are not walked.
    private Plan GetPlan(Type t)
    {
        if (_plans.TryGetValue(t, out var plan)) return plan;
        plan = new Plan();
        // Inserting the plan first means a recursive request for the same type gets this
        // unfinished plan, with Shallow still 0, instead of looping.
        _plans[t] = plan;

        bool runtimeInternal;
        try { runtimeInternal = IsRuntimeInternal(t); }
        catch { runtimeInternal = true; }
        if (runtimeInternal)
        {
            // Runtime-internal types get a flat 8 or 64 bytes and no fields, so the walk stops at
            // them.
            plan.Shallow = t.IsValueType ? 8 : 64;
            return plan;
        }

        var refs = new List<FieldInfo>();
        var structs = new List<FieldInfo>();
        var structPlans = new List<Plan>();
        long size = 0;
        // DeclaredOnly on each class up the base chain lists each inherited field exactly once.
        // The loop stops before object or ValueType.
        for (Type c = t; c != null && c != typeof(object) && c != typeof(ValueType); c = c.BaseType)
        {
            FieldInfo[] fs;
            try { fs = c.GetFields(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic); }
            catch { continue; }
            foreach (var f in fs)
            {
                Type ft;
                try { ft = f.FieldType; } catch { continue; }
                // A field whose type cannot be resolved still adds 8 bytes but is not followed.
                if (ft == null) size += 8;
                else if (ft.IsPointer || ft == typeof(IntPtr) || ft == typeof(UIntPtr)) size += 8;
                else if (!ft.IsValueType) { size += 8; refs.Add(f); }
                else
                {
                    Type vt = ft.IsEnum ? Enum.GetUnderlyingType(ft) : ft;
                    if (vt.IsPrimitive) size += PrimSize(vt);
                    else if (vt == t) size += 8;
                    else
                    {
                        Plan inner = GetPlan(vt);
                        size += inner.Shallow;
                        Type underlying = Nullable.GetUnderlyingType(vt);
                        // The size comes from the Nullable plan, while the walk uses the
                        // underlying type's plan, matching what GetValue returns as a boxed value.
                        Plan walk = underlying != null ? GetPlan(underlying) : inner;
                        if (walk.HasRefs) { structs.Add(f); structPlans.Add(walk); }
                    }
                }
            }
        }
        plan.RefFields = refs.ToArray();
        plan.StructFields = structs.ToArray();
        plan.StructPlans = structPlans.ToArray();
        plan.HasRefs = refs.Count > 0 || structs.Count > 0;
        // Reference types add a 16-byte header. Example: a class with one int and one reference
        // gives 16 + 4 + 8 = 28, rounded up to 32. A struct with no fields counts 1.
        plan.Shallow = t.IsValueType ? Math.Max(1, Align(size)) : Align(16 + size);
        return plan;
    }

    private static bool IsRuntimeInternal(Type t)
    {
        // Reflection objects, assemblies, modules, threads and AppDomains are treated as internal
        // whatever assembly declares them.
        if (typeof(MemberInfo).IsAssignableFrom(t) || typeof(Assembly).IsAssignableFrom(t) || typeof(Module).IsAssignableFrom(t)) return true;
        if (typeof(System.Threading.Thread).IsAssignableFrom(t) || typeof(AppDomain).IsAssignableFrom(t)) return true;
        // All remaining checks apply only to types in the core library.
        if (t.Assembly != typeof(object).Assembly) return false;
        string ns = t.Namespace ?? "";
        return ns.StartsWith("System.Reflection") || ns.StartsWith("System.Runtime") || ns.StartsWith("Mono") || ns.StartsWith("System.Security")
            || (ns == "System.Threading" && !t.Name.Contains("Lazy"))
            || t.Name.StartsWith("Runtime") || t.Name.StartsWith("Mono");
    }

    private IEnumerator Run()
    {
        MonoUsedBefore = Profiler.GetMonoUsedSizeLong();
        MonoHeapBefore = Profiler.GetMonoHeapSizeLong();
        _walk.Start();
        // The gen-0 count covers every collection, so the difference at the end is the number of
        // collections during the walk.
        int collectionsBefore = GC.CollectionCount(0);

        // Static fields are read without running class constructors; when that
        // cannot be done safely, only components are counted.
        StaticsNote = MonoStatics.SelfTest();
        // A null note from SelfTest means static fields can be read; otherwise the note is the
        // reason shown in the report.
        StaticsRead = StaticsNote == null;
        if (StaticsRead)
        {
            Status = "listing static fields";
            var fields = new List<(int order, string key, Type type, FieldInfo f)>();
            var assemblies = AppDomain.CurrentDomain.GetAssemblies();
            for (int a = 0; a < assemblies.Length; a++)
            {
                var asm = assemblies[a];
                // Dynamic assemblies are skipped entirely.
                if (asm.IsDynamic) continue;
                Type[] types;
                try { types = asm.GetTypes(); }
                catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
                catch { continue; }
                int order = OrderOf(asm);
                string an = asm.GetName().Name;
                foreach (var t in types)
                {
                    // Open generic types have no static storage of their own to read.
                    if (t.ContainsGenericParameters) continue;
                    FieldInfo[] fs;
                    try { fs = t.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.DeclaredOnly); }
                    catch { continue; }
                    foreach (var f in fs)
                    {
                        // Constants are skipped because they are not stored fields.
                        if (f.IsLiteral) continue;
                        Type ft;
                        try { ft = f.FieldType; } catch { continue; }
                        // Fields that cannot hold a reference are not roots.
                        if (ft.IsPointer || ft.IsPrimitive || ft.IsEnum || ft == typeof(IntPtr) || ft == typeof(UIntPtr)) continue;
                        // Struct statics are counted as skipped but not walked, even if they hold
                        // references.
                        if (ft.IsValueType) { StructStaticsSkipped++; continue; }
                        bool thread;
                        try { thread = f.IsDefined(typeof(ThreadStaticAttribute), false) || f.IsDefined(typeof(ContextStaticAttribute), false); }
                        catch { continue; }
                        if (thread) { ThreadStaticsSkipped++; continue; }
                        // MonoMod's ILHook map goes first, so Harmony's copies of patched
                        // methods are credited to the mods that patched them.
                        fields.Add((f.Name == "_Map" && t.FullName == "MonoMod.RuntimeDetour.ILHook" ? -1 : order,
                            an + "|" + t.FullName + "|" + f.Name, t, f));
                    }
                }
                // The check runs once per assembly, so a single large assembly can run past the
                // budget.
                if (OutOfTime) yield return null;
            }
            // Sorting by order and then by ordinal key gives the same root order on every run over
            // the same fields, so objects shared by several roots keep going to the same root and
            // growth comparisons stay meaningful.
            fields.Sort((a, b) => a.order != b.order ? a.order.CompareTo(b.order) : string.CompareOrdinal(a.key, b.key));
            StaticRoots = fields.Count;

            var notSetUp = new HashSet<Type>();
            for (int n = 0; n < fields.Count; n++)
            {
                var (_, _, t, f) = fields[n];
                object o;
                MonoStatics.Result r = MonoStatics.Read(t, f, out o);
                // A type that is not set up yet is counted once and nothing is read from it.
                if (r == MonoStatics.Result.NotSetUp) { notSetUp.Add(t); continue; }
                if (o == null) continue;

                // Each non-null static field becomes its own root, named after its declaring type
                // and field.
                SetRoot(OwnerOf(t.Assembly), "static " + TypeName(t) + "." + f.Name);

                // One bucket per patched method, walked from that method's entry.
                if (o is IDictionary map && f.Name == "_Map" && t.FullName == "MonoMod.RuntimeDetour.ILHook")
                {
                    var snap = new List<(MethodBase key, object val)>();
                    // The entries are copied under the map's lock, so the walk and its yields run
                    // without holding that lock.
                    lock (map) { foreach (DictionaryEntry en in map) snap.Add((en.Key as MethodBase, en.Value)); }
                    PatchedMethods = snap.Count;
                    for (int i = 0; i < snap.Count; i++)
                    {
                        _curPatch = new Bucket();
                        _patchEntries.Add((PatchOwners(snap[i].key), _curPatch));
                        // Everything first reached from this method's entry goes to _curPatch as
                        // well as to the ILHook root.
                        Push(snap[i].val);
                        while (_stack.Count > 0 || _arrayLeft != null)
                        {
                            Step();
                            if (!OutOfTime) continue;
                            Status = $"Harmony patches {i + 1:N0}/{snap.Count:N0}, {_seen.Count:N0} objects";
                            yield return null;
                        }
                        // The same check after each root lets the walk yield before starting the
                        // next root once the slice is spent.
                        if (OutOfTime)
                        {
                            Status = $"Harmony patches {i + 1:N0}/{snap.Count:N0}, {_seen.Count:N0} objects";
                            yield return null;
                        }
                    }
                    _curPatch = null;
                    snap = null;
                }

                // For the ILHook map, the values are already in _seen, so this walk adds only the
                // map's own structure.
                Push(o);
                while (_stack.Count > 0 || _arrayLeft != null)
                {
                    Step();
                    if (!OutOfTime) continue;
                    Status = $"static fields {n + 1:N0}/{fields.Count:N0}, {_seen.Count:N0} objects";
                    yield return null;
                }
                if (OutOfTime)
                {
                    Status = $"static fields {n + 1:N0}/{fields.Count:N0}, {_seen.Count:N0} objects";
                    yield return null;
                }
            }
            TypesNotSetUp = notSetUp.Count;
        }

        // Every MonoBehaviour and ScriptableObject, each walked as a root of its own.
        Status = "listing components";
        // Yielding here gives the FindObjectsOfTypeAll calls a fresh slice.
        yield return null;
        var found = new List<UnityEngine.Object>();
        found.AddRange(Resources.FindObjectsOfTypeAll<MonoBehaviour>());
        found.AddRange(Resources.FindObjectsOfTypeAll<ScriptableObject>());
        yield return null;

        // Grouped by owner order, so the same walk order applies as for static fields.
        var byAsm = new Dictionary<Assembly, int>();
        // Ten slots cover every value OrderOf returns, from 0 to 9.
        var groups = new List<UnityEngine.Object>[10];
        foreach (var c in found)
        {
            Assembly a = c.GetType().Assembly;
            if (!byAsm.TryGetValue(a, out int order)) { byAsm[a] = order = OrderOf(a); }
            var g = groups[order]; if (g == null) groups[order] = g = new List<UnityEngine.Object>();
            g.Add(c);
        }
        found = null;
        var sorted = new List<UnityEngine.Object>();
        // Type names are looked up once per type, since the sort asks for them on
        // every comparison.
        var typeNames = new Dictionary<Type, string>();
        // The sort key is the type's full name, cached per type, with an empty string when
        // FullName is null.
        string key(UnityEngine.Object x)
        {
            Type t = x.GetType();
            if (!typeNames.TryGetValue(t, out var v)) typeNames[t] = v = t.FullName ?? "";
            return v;
        }
        foreach (var g in groups)
            if (g != null) sorted.AddRange(g.OrderBy(key, StringComparer.Ordinal));
        typeNames = null;
        groups = null; byAsm = null;

        ComponentObjects = sorted.Count;
        yield return null;

        for (int n = 0; n < sorted.Count; n++)
        {
            var c = sorted[n];
            // Unity's equality operator also treats destroyed objects as null, so they are
            // skipped.
            if (c == null) continue;
            Type t = c.GetType();
            // All components of one type share a single root.
            SetRoot(OwnerOf(t.Assembly), "component " + TypeName(t));
            var p = GetPlan(t);
            // A component found here is counted at its full plan size rather than the fixed 24
            // bytes; if a static field already reached it, it keeps that earlier count.
            if (_seen.Add(c)) Count(c, p.Shallow);
            // Fields are walked directly, because Push never walks into Unity objects.
            WalkFields(c, p);

            while (_stack.Count > 0 || _arrayLeft != null)
            {
                Step();
                if (!OutOfTime) continue;
                Status = $"components {n + 1:N0}/{sorted.Count:N0}, {_seen.Count:N0} objects";
                yield return null;
            }
            if (OutOfTime)
            {
                Status = $"components {n + 1:N0}/{sorted.Count:N0}, {_seen.Count:N0} objects";
                yield return null;
            }
        }

        sorted = null;

        _walk.Stop();
        GcsDuringWalk = GC.CollectionCount(0) - collectionsBefore;
        WalkSeconds = _walk.Elapsed.TotalSeconds;
        // This counts every entry in _seen: walked objects, Unity objects counted at 24 bytes, and
        // the tables marked as seen in the constructor.
        Objects = _seen.Count;

        Status = "adding up";
        yield return null;

        // Summarize reads the walk tables, so it must run before Release nulls them.
        Summarize();
        Release();

        Unity = new UnityCensus();
        // Release nulled the owner cache, so a fresh one is made for the UnityCensus pass. Each
        // value that pass yields is shown as the status and ends the slice.
        _ownerNames = new Dictionary<Assembly, string>();
        foreach (var root in Unity.Run(() => OutOfTime, OwnerOf))
        {
            Status = "Unity objects: " + root;
            yield return null;
        }
        _ownerNames = null;

        Status = "clearing the census's own memory";
        yield return null;
        // Collects the released tables before timing, so the timed collections start without that
        // garbage.
        GC.Collect();
        GC.WaitForPendingFinalizers();

        // Three timed full collections; the median is reported.
        for (int n = 0; n < 3; n++)
        {
            Status = $"timing full garbage collection {n + 1}/3";
            yield return null;
            // Each collection runs inside one Tick, so its full time falls in that frame.
            var gcTimer = Stopwatch.StartNew();
            GC.Collect();
            gcTimer.Stop();
            GcMs.Add(gcTimer.Elapsed.TotalMilliseconds);
        }
        MonoUsedAfterGc = Profiler.GetMonoUsedSizeLong();
        MonoHeapAfter = Profiler.GetMonoHeapSizeLong();
        FinishedAt = DateTime.Now;
        // Compares with the last finished census and then becomes the baseline for the next one.
        CompareWith(_lastOk);
        _lastOk = this;
        Status = "done";
    }

    /// <summary>
    /// Turns the walk tables into report rows, totals for the next comparison, type and big-object
    /// lists, and the Harmony shares per mod.
    /// </summary>
    private void Summarize()
    {
        OwnerTotals = new();
        RootTotals = new();
        foreach (var kv in _owners)
        {
            var row = new Row { Owner = kv.Key, Name = kv.Key, Bytes = kv.Value.Bytes, Count = kv.Value.Count };
            if (kv.Key == SelfName) { Self = row; continue; }
            ByOwner.Add(row);
            OwnerTotals[kv.Key] = (kv.Value.Count, kv.Value.Bytes);
        }
        ByOwner.Sort((a, b) => b.Count.CompareTo(a.Count));

        foreach (var kv in _roots)
        {
            if (kv.Value.owner == SelfName) continue;
            // Roots that reached no new object are left out of both the rows and the totals.
            if (kv.Value.bucket.Count == 0) continue;
            RootTotals[kv.Key] = (kv.Value.bucket.Count, kv.Value.bucket.Bytes);
            ByRoot.Add(new Row
            {
                Owner = kv.Value.owner,
                Name = kv.Key.Substring(kv.Value.owner.Length + 3),
                Bytes = kv.Value.bucket.Bytes,
                Count = kv.Value.bucket.Count,
                Types = kv.Value.types.OrderByDescending(x => x.Value.Count).Take(5)
                    .Select(x => (TypeName(x.Key), x.Value.Bytes, x.Value.Count)).ToList(),
            });
        }
        ByRoot.Sort((a, b) => b.Count.CompareTo(a.Count));
        if (ByRoot.Count > 500) ByRoot.RemoveRange(500, ByRoot.Count - 500);

        // The 200 most common types across all roots.
        ByType = _types.OrderByDescending(x => x.Value.Count).Take(200)
            .Select(x => (TypeName(x.Key), x.Value.Bytes, x.Value.Count)).ToList();

        // Several of one type under one root are one finding with its total, so
        // the useful part survives the limit of 50.
        Big = Big.GroupBy(x => x.what).Select(g => (g.Count() > 1 ? $"{g.Count()} x {g.Key}" : g.Key, g.Sum(x => x.bytes)))
            .OrderByDescending(x => x.Item2).Take(50).ToList();

        // Summed from ByOwner, so this monitor's own objects are not included.
        CountedBytes = ByOwner.Sum(r => r.Bytes);

        var per = new Dictionary<string, (double objects, double bytes, int methods)>();
        foreach (var (keys, bucket) in _patchEntries)
        {
            PatchObjects += bucket.Count;
            PatchBytes += bucket.Bytes;
            foreach (var who in keys)
            {
                per.TryGetValue(who, out var w);
                // Example: a bucket of 900 objects patched by three owners gives each owner 300
                // objects and adds 1 to each owner's method count.
                per[who] = (w.objects + (double)bucket.Count / keys.Length, w.bytes + (double)bucket.Bytes / keys.Length, w.methods + 1);
            }
        }
        // The shares are rounded to whole numbers and sorted by objects, largest first.
        HarmonyByMod = per.Select(kv => (kv.Key, (long)Math.Round(kv.Value.objects), (long)Math.Round(kv.Value.bytes), kv.Value.methods))
            .OrderByDescending(x => x.Item2).ToList();
    }

    /// <summary>
    /// For the three timed runs this is the middle value; for an even count it is the upper of the
    /// two middle values. It is NaN before any run is timed.
    /// </summary>
    public double GcMedianMs => GcMs.Count == 0 ? double.NaN : GcMs.OrderBy(x => x).ToList()[GcMs.Count / 2];

    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    /// <summary>
    /// Megabytes are 1,048,576 bytes, shown with one decimal in the invariant culture.
    /// </summary>
    internal static string Mb(long bytes) => (bytes / (1024.0 * 1024.0)).ToString("0.0", Inv);
    internal static double MbNum(long bytes) => Math.Round(bytes / (1024.0 * 1024.0), 1);
    internal static string N(long n) => n.ToString("N0", Inv);
    internal static string Signed(long n) => (n >= 0 ? "+" : "") + n.ToString("N0", Inv);
    internal static string SignedMb(long bytes) => (bytes >= 0 ? "+" : "") + Mb(bytes);
    /// <summary>
    /// Example: 2,345,678 becomes "2.3 million", while 999,999 is shown as "999,999".
    /// </summary>
    internal static string Millions(long n) => n < 1000000 ? N(n) : (n / 1e6).ToString("0.0", Inv) + " million";
    internal static string TypeName(Type t) => TypeName(t, true);

    /// <summary>
    /// Builds a readable C# style name: generic arity ticks are removed, arguments are listed
    /// without namespaces, and nested types are written after their declaring type. Example: the
    /// key collection of a Dictionary&lt;string, int&gt; becomes
    /// "System.Collections.Generic.Dictionary&lt;String, Int32&gt;.KeyCollection".
    /// </summary>
    private static string TypeName(Type t, bool withNamespace)
    {
        if (t == null) return "?";
        try
        {
            // A rank-1 array gives "[]" and a rank-2 array gives "[,]".
            if (t.IsArray) return TypeName(t.GetElementType(), withNamespace) + "[" + new string(',', t.GetArrayRank() - 1) + "]";
            if (t.IsGenericParameter) return t.Name;
            string name = t.Name;
            int tick = name.IndexOf('`');
            if (tick >= 0) name = name.Substring(0, tick);
            Type[] args = t.IsGenericType ? t.GetGenericArguments() : Type.EmptyTypes;

            string prefix;
            if (t.IsNested && t.DeclaringType != null)
            {
                var decl = t.DeclaringType;
                // A nested type's first generic arguments belong to its declaring
                // type, so they are written there: Dictionary<K, V>.KeyCollection.
                int nparams = decl.IsGenericTypeDefinition ? decl.GetGenericArguments().Length : 0;
                if (nparams > 0 && args.Length >= nparams && !args.Take(nparams).Any(a => a.IsGenericParameter))
                {
                    try { decl = decl.MakeGenericType(args.Take(nparams).ToArray()); } catch { }
                }
                args = args.Skip(Math.Min(nparams, args.Length)).ToArray();
                prefix = TypeName(decl, withNamespace) + ".";
            }
            else prefix = withNamespace && !string.IsNullOrEmpty(t.Namespace) ? t.Namespace + "." : "";

            if (args.Length > 0) name += "<" + string.Join(", ", args.Select(a => TypeName(a, false))) + ">";
            return prefix + name;
        }
        catch { return t.FullName ?? t.Name; }
    }

    /// <summary>
    /// Minutes are rounded to whole numbers, so 1.6 is shown as "2 min ago".
    /// </summary>
    internal static string Ago(double minutes) => minutes < 1 ? "less than a minute ago"
        : minutes.ToString("0", Inv) + " min ago";

    // "<owner> | <root>" -> both halves.
    internal static (string owner, string root) SplitKey(string key)
    {
        int at = key.IndexOf(" | ", StringComparison.Ordinal);
        return at < 0 ? ("", key) : (key.Substring(0, at), key.Substring(at + 3));
    }

    // The report as plain sentences, first. Same numbers as the details below, written out.
    public List<string> Plain()
    {
        var s = new List<string>();
        if (Error != null) { s.Add("The memory census did not finish: " + Error); return s; }
        // Mentions garbage only when used memory fell across the clean-up.
        string held = MonoUsedBefore > MonoUsedAfterGc ? "; the difference was garbage waiting to be collected" : "";
        s.Add("Live managed memory after a full clean-up: " + Mb(MonoUsedAfterGc) + " MB (before: " + Mb(MonoUsedBefore) + " MB" + held + "). The census reached "
            + Millions(Objects) + " objects, about " + Mb(CountedBytes) + " MB.");
        if (GcMs.Count > 0)
        {
            // Shown only from 100,000 objects up. Example: 300 ms with 6 million objects is about
            // 50 ms per million.
            string perMillion = Objects >= 100000 ? ", here about " + (GcMedianMs / (Objects / 1e6)).ToString("0", Inv) + " ms per million" : "";
            s.Add("A full garbage collection takes about " + GcMedianMs.ToString("0", Inv) + " ms right now (runs: "
                + string.Join(", ", GcMs.Select(x => x.ToString("0", Inv)).ToArray())
                + " ms). That time grows with the number of live objects" + perMillion + ", and hardly with megabytes.");
        }

        var top = ByOwner.Take(4).Select(r => r.Name + " (" + Millions(r.Count) + " objects, " + Mb(r.Bytes) + " MB)").ToArray();
        if (top.Length > 0) s.Add("Most live objects are kept by: " + string.Join("; ", top) + ".");
        // ByOwner is already sorted by count, so these are the three plugin owners that hold the
        // most objects.
        var mods = ByOwner.Where(r => IsMod(r.Name)).Take(3)
            .Select(r => r.Name + " (" + Millions(r.Count) + " objects, " + Mb(r.Bytes) + " MB)").ToArray();
        if (mods.Length > 0) s.Add("Mods keeping the most: " + string.Join("; ", mods) + ".");
        var big = ByRoot.Take(3).Select(r => r.Name + " [" + r.Owner + "] (" + Millions(r.Count) + " objects, " + Mb(r.Bytes) + " MB)").ToArray();
        if (big.Length > 0) s.Add("Biggest single holders: " + string.Join("; ", big) + ".");

        if (PatchedMethods > 0)
        {
            var harmony = HarmonyByMod.Take(4).Select(x => $"{x.owner} ({Millions(x.objects)} objects, {x.methods} methods)").ToArray();
            s.Add("Harmony's copies of " + N(PatchedMethods) + " patched methods keep " + Millions(PatchObjects) + " objects ("
                + Mb(PatchBytes) + " MB). Biggest shares: " + string.Join("; ", harmony) + ".");
            var own = HarmonyByMod.FirstOrDefault(x => x.owner == SelfPatches);
            // FirstOrDefault on the tuple list gives a default tuple with a null owner when
            // nothing matches.
            if (own.owner != null && own.objects > 0) s.Add("Of those, " + Millions(own.objects) + " objects come from this monitor's own probes; they go away when it takes its probes off (Baseline) or is removed.");
            var orphaned = HarmonyByMod.FirstOrDefault(x => x.owner == NoPatches);
            // Orphaned patch copies are mentioned only from 100,000 objects up.
            if (orphaned.owner != null && orphaned.objects >= 100000)
                s.Add($"{Millions(orphaned.objects)} objects are Harmony's copies of {orphaned.methods} methods with no patches left; they make every full garbage collection slower until the game restarts.");
        }
        if (HasPrevious)
        {
            s.Add("Compared with the census " + Ago(PrevMinutesAgo) + ": live objects " + Signed(Objects - PrevObjects)
                + ", live memory " + SignedMb(MonoUsedAfterGc - PrevUsedAfterGc) + " MB, full garbage collection " + PrevGcMs.ToString("0", Inv) + " -> " + GcMedianMs.ToString("0", Inv) + " ms.");
            var grew = OwnerGrowth.Take(3).Select(x => x.owner + " " + Signed(x.objects) + " objects").ToArray();
            if (grew.Length > 0) s.Add("Grew most: " + string.Join("; ", grew) + ". Something that grows in every census while you stay in one place is likely a leak; one-off changes are usually objects loading as you move.");
            else s.Add("Nothing grew since then.");
        }
        if (Unity != null) s.AddRange(Unity.Plain());
        if (Self != null) s.Add("This monitor itself keeps " + Millions(Self.Count) + " objects (" + Mb(Self.Bytes) + " MB), left out above.");
        if (!StaticsRead) s.Add("Static fields were NOT read (" + StaticsNote + "); only components were counted.");
        return s;
    }

    /// <summary>
    /// True only when the name matches a registered plugin's name exactly.
    /// </summary>
    private bool IsMod(string name)
    {
        var r = _registry;
        return r != null && r.Mods.Any(m => m.IsPlugin && m.Name == name);
    }

    /// <summary>
    /// Writes the summary sentences and then fixed-width sections: details, growth, the UnityCensus
    /// text, owners, Harmony shares, roots with their top types, types and big objects.
    /// </summary>
    public string Text()
    {
        var sb = new StringBuilder();
        void add(string s = "") => sb.AppendLine(s);
        // Count is right-aligned in 12 columns and MB in 9, matching the header lines written
        // before each list.
        static string row(long count, long bytes, string name) =>
            count.ToString("N0", Inv).PadLeft(12) + " " + Mb(bytes).PadLeft(9) + "  " + name;
        static string growRow(long count, long bytes, string name) =>
            string.Format("{0,12} {1,9}  {2}", Signed(count), SignedMb(bytes), name);

        // The heading uses the time the report is written, not FinishedAt.
        add("ValPerfMonitor memory census, " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", Inv));
        add();
        add("== Summary ==");
        foreach (string s in Plain()) add(s);
        add();
        add("== Details ==");
        add("Mono used memory (MB):  before " + Mb(MonoUsedBefore) + ", after full GC " + Mb(MonoUsedAfterGc));
        add("Mono heap size (MB):    before " + Mb(MonoHeapBefore) + ", after " + Mb(MonoHeapAfter));
        add("Full GC times (ms):     " + string.Join(", ", GcMs.Select(x => x.ToString("0.0", Inv)).ToArray()));
        add("Objects reached:        " + N(Objects) + " (" + Mb(CountedBytes) + " MB, approximate sizes)");
        add("Static fields read:     " + (StaticsRead ? "yes" : "no: " + StaticsNote));
        add("Static reference fields " + N(StaticRoots) + "; types not set up yet (read as empty, nothing run) " + N(TypesNotSetUp) + "; skipped struct statics " + N(StructStaticsSkipped) + ", thread statics " + N(ThreadStaticsSkipped));
        add("Components and ScriptableObjects: " + N(ComponentObjects));
        add("Harmony patched methods: " + N(PatchedMethods));
        add("Census work:            " + (SliceMsTotal / 1000.0).ToString("0.0", Inv) + " s over " + Frames + " frames (up to " + BudgetMs + " ms each), longest frame " + MaxSliceMs.ToString("0", Inv) + " ms (" + MaxSliceAt + "); " + GcsDuringWalk + " garbage collections during the walk");
        add("Read errors:            " + Errors + "; unreadable values skipped " + Unreadable + (UnreadableSamples.Count > 0 ? " (" + string.Join(", ", UnreadableSamples.ToArray()) + ")" : ""));
        foreach (string s in ErrorSamples) add("  " + s);
        add();
        add("Sizes are approximate. Each object counts once, under the first root that reaches it (game and engine first,");
        add("then libraries, then mods). Lists are sorted by object count: that, not MB, is what makes a full garbage collection slow.");

        if (HasPrevious)
        {
            add();
            add("== Growth since the census " + Ago(PrevMinutesAgo) + ", by owner (only what grew) ==");
            add("     Objects        MB  Name");
            foreach (var g in OwnerGrowth) add(growRow(g.objects, g.bytes, g.owner));
            add();
            add("== Growth by root (only what grew; never more than its owner grew, since objects can move between roots of one owner) ==");
            add("     Objects        MB  Name");
            foreach (var g in RootGrowth)
            {
                var r = SplitKey(g.owner);
                add(growRow(g.objects, g.bytes, "[" + r.owner + "] " + r.root));
            }
        }

        Unity?.Text(sb);

        add();
        add("== By owner (objects first reached from its static fields and components) ==");
        add("     Objects        MB  Name");
        foreach (var r in ByOwner) add(row(r.Count, r.Bytes, r.Name));
        if (Self != null) add(row(Self.Count, Self.Bytes, Self.Name + " (left out of the totals)"));

        if (PatchedMethods > 0)
        {
            add();
            add("== Harmony's copies of patched methods, by patching mod (" + N(PatchedMethods) + " methods; a method patched by several mods is shared out evenly) ==");
            add("     Objects        MB  Methods  Mod");
            foreach (var x in HarmonyByMod)
                add(string.Format("{0,12} {1,9}  {2,7}  {3}", N(x.objects), Mb(x.bytes), x.methods, x.owner));
        }

        add();
        add("== By root (one static field, or all components of one type), with its 5 most common object types ==");
        add("     Objects        MB  Name");
        foreach (var r in ByRoot)
        {
            add(row(r.Count, r.Bytes, "[" + r.Owner + "] " + r.Name));
            // Each root's five most common types are listed under it, indented by four spaces.
            foreach (var t in r.Types) add("    " + row(t.count, t.bytes, t.type));
        }

        add();
        add("== By object type ==");
        add("     Objects        MB  Name");
        foreach (var t in ByType) add(row(t.count, t.bytes, t.type));

        add();
        add("== Single objects of 4 MB or more (several of one type under one root on one line, with their total) ==");
        add("       MB  Object and where it was reached");
        foreach (var o in Big) add(Mb(o.bytes).PadLeft(9) + "  " + o.what);
        return sb.ToString();
    }
}
