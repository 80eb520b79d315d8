/*
 * Two helpers for a performance monitor. MonoStatics reads a static field's current value through
 * the Mono runtime's exported functions. SelfTest must run first: it picks the Windows or Linux
 * library and fetches the domain that Read uses. Read then goes from class to vtable to static
 * data block, reads the slot at the field's offset, and turns the raw pointer into a managed
 * object through a GC handle. MemoryTracker builds a Sample on each Take from Unity object counts,
 * GC and counter figures, game context and component counts per owning mod. It appends each sample
 * to two CSV files, and compares the first and last in-world samples to find owners whose
 * component counts grew.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using BepInEx;
using UnityEngine;

namespace ValPerfMonitor
{
    // Reads static fields straight from the Mono runtime, so a field can be looked at without running its type's
    // static constructor. The same exports live in differently named DLLs on Windows and Linux.
    internal static class MonoStatics
    {
        /// <summary>
        /// Ok can still give a null value when the field holds null. NotSetUp means the type has no
        /// vtable or static data block yet. Skipped means the class or the field offset could not
        /// be used.
        /// </summary>
        public enum Result { Ok, NotSetUp, Skipped }

        /// <summary>
        /// Both fields are set only in SelfTest. Until then, Read uses the Windows imports and a
        /// zero domain.
        /// </summary>
        private static bool _linux;
        private static IntPtr _domain;
        private static bool _neverTouchedRan;

        /// <summary>
        /// Each wrapper forwards to the import class that matches the platform flag, so only one
        /// library's functions are ever called.
        /// </summary>
        private static IntPtr mono_domain_get() { return _linux ? Linux.mono_domain_get() : Win.mono_domain_get(); }
        private static IntPtr mono_class_from_mono_type(IntPtr type) { return _linux ? Linux.mono_class_from_mono_type(type) : Win.mono_class_from_mono_type(type); }
        private static IntPtr mono_unity_class_try_get_vtable(IntPtr domain, IntPtr klass) { return _linux ? Linux.mono_unity_class_try_get_vtable(domain, klass) : Win.mono_unity_class_try_get_vtable(domain, klass); }
        private static IntPtr mono_vtable_get_static_field_data(IntPtr vtable) { return _linux ? Linux.mono_vtable_get_static_field_data(vtable) : Win.mono_vtable_get_static_field_data(vtable); }
        private static uint mono_field_get_offset(IntPtr field) { return _linux ? Linux.mono_field_get_offset(field) : Win.mono_field_get_offset(field); }
        private static IntPtr mono_gchandle_new_v2(IntPtr obj, int pinned) { return _linux ? Linux.mono_gchandle_new_v2(obj, pinned) : Win.mono_gchandle_new_v2(obj, pinned); }

        // Reads one static field by its declaring type and its FieldInfo.
        public static Result Read(Type t, FieldInfo f, out object value)
        {
            value = null;
            // Passes the runtime type handle's pointer to get the Mono class for the type.
            IntPtr klass = mono_class_from_mono_type(t.TypeHandle.Value);
            if (klass == IntPtr.Zero) return Result.Skipped;
            // A type without a vtable has not been set up yet; asking for one would initialise it.
            IntPtr vtable = mono_unity_class_try_get_vtable(_domain, klass);
            if (vtable == IntPtr.Zero) return Result.NotSetUp;
            IntPtr data = mono_vtable_get_static_field_data(vtable);
            if (data == IntPtr.Zero) return Result.NotSetUp;
            uint off = mono_field_get_offset(f.FieldHandle.Value);
            // An offset of uint.MaxValue, or above 16777216 bytes, is treated as unusable and
            // reported as Skipped rather than read.
            if (off == uint.MaxValue || off > 16777216u) return Result.Skipped;
            // Reads one pointer-sized slot at the field's offset in the static data block and
            // treats it as an object reference. A zero slot means the field is null, which is
            // still Ok.
            IntPtr obj = Marshal.ReadIntPtr(data, (int)off);
            if (obj == IntPtr.Zero) return Result.Ok;
            // A new GC handle turns the raw pointer into a managed reference through GCHandle. The
            // handle is freed straight away because value now holds the object.
            GCHandle h = GCHandle.FromIntPtr(mono_gchandle_new_v2(obj, 0));
            value = h.Target;
            h.Free();
            return Result.Ok;
        }

        /// <summary>
        /// Called only from NeverTouched's static initialiser, so the flag shows whether that
        /// initialiser ran.
        /// </summary>
        private static object Ran() { _neverTouchedRan = true; return new object(); }

        /// <summary>
        /// Returns null on success, or a message saying what failed. Exceptions, such as a missing
        /// native library or export, are turned into a message instead of thrown.
        /// </summary>
        public static string SelfTest()
        {
            try
            {
                _linux = Application.platform == RuntimePlatform.LinuxPlayer || Application.platform == RuntimePlatform.LinuxServer;
                _domain = mono_domain_get();
                if (_domain == IntPtr.Zero) return "no Mono domain";
                // A fresh object is assigned through ordinary code and then read back through
                // Read. Reference equality shows that both the offset lookup and the handle
                // conversion work.
                object value = new object();
                SetFromCode.Marker = value;
                object read;
                if (Read(typeof(SetFromCode), typeof(SetFromCode).GetField(nameof(SetFromCode.Marker)), out read) != Result.Ok || read != value)
                    return "self-test: a static field did not read back correctly";
                object neverRead;
                // The result is ignored; only the side effect on the flag matters.
                Read(typeof(NeverTouched), typeof(NeverTouched).GetField(nameof(NeverTouched.Value)), out neverRead);
                // NeverTouched's static constructor sets the flag, so this shows whether reading ran it.
                if (_neverTouchedRan) return "self-test: reading a static field ran its type's static constructor";
                return null;
            }
            catch (Exception ex) { return "self-test failed: " + ex.GetType().Name + " " + ex.Message; }
        }

        private static class SetFromCode { public static object Marker; }
        private static class NeverTouched { public static readonly object Value = Ran(); }

        private static class Win
        {
            /// <summary>
            /// Windows name of the Mono runtime library; the Linux class uses a different name for
            /// the same exports.
            /// </summary>
            private const string Mono = "mono-2.0-bdwgc";
            [DllImport(Mono, CallingConvention = CallingConvention.Cdecl)] public static extern IntPtr mono_domain_get();
            [DllImport(Mono, CallingConvention = CallingConvention.Cdecl)] public static extern IntPtr mono_class_from_mono_type(IntPtr type);
            [DllImport(Mono, CallingConvention = CallingConvention.Cdecl)] public static extern IntPtr mono_unity_class_try_get_vtable(IntPtr domain, IntPtr klass);
            [DllImport(Mono, CallingConvention = CallingConvention.Cdecl)] public static extern IntPtr mono_vtable_get_static_field_data(IntPtr vtable);
            [DllImport(Mono, CallingConvention = CallingConvention.Cdecl)] public static extern uint mono_field_get_offset(IntPtr field);
            [DllImport(Mono, CallingConvention = CallingConvention.Cdecl)] public static extern IntPtr mono_gchandle_new_v2(IntPtr obj, int pinned);
        }

        private static class Linux
        {
            private const string Mono = "monobdwgc-2.0";
            [DllImport(Mono, CallingConvention = CallingConvention.Cdecl)] public static extern IntPtr mono_domain_get();
            [DllImport(Mono, CallingConvention = CallingConvention.Cdecl)] public static extern IntPtr mono_class_from_mono_type(IntPtr type);
            [DllImport(Mono, CallingConvention = CallingConvention.Cdecl)] public static extern IntPtr mono_unity_class_try_get_vtable(IntPtr domain, IntPtr klass);
            [DllImport(Mono, CallingConvention = CallingConvention.Cdecl)] public static extern IntPtr mono_vtable_get_static_field_data(IntPtr vtable);
            [DllImport(Mono, CallingConvention = CallingConvention.Cdecl)] public static extern uint mono_field_get_offset(IntPtr field);
            [DllImport(Mono, CallingConvention = CallingConvention.Cdecl)] public static extern IntPtr mono_gchandle_new_v2(IntPtr obj, int pinned);
        }
    }

    // Samples loaded object counts and memory figures, and counts components by the mod whose assembly defines them.
    internal sealed class MemoryTracker
    {
        /// <summary>
        /// Take adds one sample per call. TrendWindow and GrowingMods read this list.
        /// </summary>
        public readonly List<Sample> Samples = new List<Sample>();

        private readonly ModRegistry _registry;
        private bool _headerWritten;
        private bool _locationsBroken;

        /// <summary>
        /// Components from the assembly that defines ZNet are counted under the owner name
        /// "Valheim".
        /// </summary>
        private readonly Assembly _game = typeof(ZNet).Assembly;
        /// <summary>
        /// Caches null as well, so assemblies with no owner are looked up only once.
        /// </summary>
        private readonly Dictionary<Assembly, string> _ownerByAssembly = new Dictionary<Assembly, string>();
        private readonly Dictionary<int, int> _objectsInLocation = new Dictionary<int, int>();
        private readonly HashSet<int> _seenLocations = new HashSet<int>();

        public MemoryTracker(ModRegistry registry) { _registry = registry; }

        /// <summary>
        /// A null behaviours array gives 0 components, -1 location objects and an empty ByMod map.
        /// Object counts that throw come back as -1.
        /// </summary>
        public Sample Take(UnityEngine.Object[] behaviours, double sessionSeconds, GameContext ctx, UnityCounters counters)
        {
            Sample sample = new Sample
            {
                SessionSeconds = sessionSeconds,
                Time = DateTime.Now.ToString("HH:mm:ss", CultureInfo.InvariantCulture),
                InWorld = ctx.InWorld,
                Where = ctx.InWorld ? ctx.Biome : (!string.IsNullOrEmpty(ctx.Scene) ? ctx.Scene : "loading"),
                Instances = ctx.Instances,
                Zdos = ctx.Zdos,
                GameObjects = Count(typeof(GameObject)),
                Textures = Count(typeof(Texture)),
                Meshes = Count(typeof(Mesh)),
                Materials = Count(typeof(Material)),
                Audio = Count(typeof(AudioClip)),
                Components = behaviours != null ? behaviours.Length : 0,
                HeapMb = GC.GetTotalMemory(false) / (1024.0 * 1024.0),
                TotalUsedMb = counters.Last("total_used_mb"),
                MonoUsedMb = counters.Last("gc_used_mb"),
                GfxUsedMb = counters.Last("gfx_used_mb"),
            };
            // When the plugin or its alarms are absent, this stays NaN and WorldSeconds stays -1.
            sample.LiveAfterGcMb = Plugin.Instance?.Alarms?.LiveAfterGcMb ?? double.NaN;
            sample.WorldSeconds = Plugin.Instance?.WorldSeconds ?? -1f;
            sample.LocationObjects = CountLocationObjects(behaviours);
            Player p = Player.m_localPlayer;
            // X and Z keep their NaN defaults when there is no local player.
            if (p != null) { Vector3 pos = p.transform.position; sample.X = pos.x; sample.Z = pos.z; }
            sample.ByMod = new Dictionary<string, int>();
            if (behaviours != null)
                foreach (UnityEngine.Object o in behaviours)
                {
                    // Destroyed Unity objects compare equal to null through Unity's == operator,
                    // so they are skipped here.
                    if (o == null) continue;
                    string owner = OwnerOf(o.GetType().Assembly);
                    // Components from assemblies with no registry entry, other than the game's,
                    // are not counted per owner.
                    if (owner == null) continue;
                    // TryGetValue leaves c at 0 for an owner not seen yet, so its first component
                    // stores 1.
                    int c; sample.ByMod.TryGetValue(owner, out c); sample.ByMod[owner] = c + 1;
                }
            Samples.Add(sample);
            return sample;
        }

        private static int Count(Type t)
        {
            // FindObjectsOfTypeAll also returns inactive objects and loaded assets. A failure
            // gives -1, which Write leaves blank.
            try { return Resources.FindObjectsOfTypeAll(t).Length; }
            catch { return -1; }
        }

        // Game objects under the outermost locations and rooms. Each one is counted once per location and cached by
        // instance id; the cache is pruned once it holds far more entries than are currently loaded.
        private int CountLocationObjects(UnityEngine.Object[] behaviours)
        {
            // Once counting has thrown, it stays off for the rest of the session and keeps
            // returning -1.
            if (_locationsBroken || behaviours == null) return -1;
            try
            {
                // Rebuilt on every call; it holds the roots found in this pass.
                _seenLocations.Clear();
                int total = 0;
                foreach (UnityEngine.Object o in behaviours)
                {
                    if (!(o is Location) && !(o is Room)) continue;
                    // The null check after the cast catches destroyed components.
                    Component c = (Component)o;
                    if (c == null) continue;
                    Transform root = c.transform;
                    // The check starts at the parent, so a location nested inside another is
                    // skipped, and its objects are counted only once under the outermost one.
                    if (InsideLocation(root.parent)) continue;
                    int id = root.GetInstanceID();
                    if (!_seenLocations.Add(id)) continue;
                    int n;
                    // The count includes the root itself and inactive children. It is cached per
                    // instance id and not refreshed while that id stays loaded.
                    if (!_objectsInLocation.TryGetValue(id, out n))
                        _objectsInLocation[id] = n = root.GetComponentsInChildren<Transform>(true).Length;
                    total += n;
                }
                // Example: with 300 roots seen and 1700 cached, 1700 is more than 1600, so every
                // id not seen in this pass is dropped.
                if (_objectsInLocation.Count > 2 * _seenLocations.Count + 1000)
                    foreach (int stale in _objectsInLocation.Keys.Where(key => !_seenLocations.Contains(key)).ToList())
                        _objectsInLocation.Remove(stale);
                return total;
            }
            catch (Exception ex)
            {
                // Logged once, since the flag stops later attempts.
                _locationsBroken = true;
                Plugin.Instance?.Log.LogInfo("Game objects in locations are not counted (the leak check counts them as possible leaks): " + ex.Message);
                return -1;
            }
        }

        private static bool InsideLocation(Transform t)
        {
            for (; t != null; t = t.parent)
                if (t.GetComponent<Location>() != null || t.GetComponent<Room>() != null) return true;
            return false;
        }

        private string OwnerOf(Assembly asm)
        {
            string owner;
            if (_ownerByAssembly.TryGetValue(asm, out owner)) return owner;
            // Anything other than the game's assembly goes through the registry, and assemblies
            // the registry has not mapped give null.
            owner = asm == _game ? "Valheim" : _registry.ForPluginAssembly(asm)?.Name;
            _ownerByAssembly[asm] = owner;
            return owner;
        }

        /// <summary>
        /// The first call prepends a header to each file. The column order of each row must match
        /// its header, and N leaves negative counts blank.
        /// </summary>
        public void Write(BackgroundWriter writer, string sessionFolder, Sample s)
        {
            StringBuilder sb = new StringBuilder();
            if (!_headerWritten)
                sb.Append("time,session_s,in_world,where,objects_loaded,zdos,game_objects,components,textures,meshes,materials,audio_clips,managed_heap_mb,mono_used_mb,unity_total_used_mb,gfx_used_mb,live_after_gc_mb,location_objects\n");
            sb.Append(s.Time).Append(',')
              .Append(Csv.F(s.SessionSeconds, "0")).Append(',')
              .Append(s.InWorld ? "1" : "0").Append(',')
              .Append(Csv.Q(s.Where)).Append(',')
              .Append(N(s.Instances)).Append(',')
              .Append(N(s.Zdos)).Append(',')
              .Append(N(s.GameObjects)).Append(',')
              .Append(N(s.Components)).Append(',')
              .Append(N(s.Textures)).Append(',')
              .Append(N(s.Meshes)).Append(',')
              .Append(N(s.Materials)).Append(',')
              .Append(N(s.Audio)).Append(',')
              .Append(Csv.F(s.HeapMb, "0")).Append(',')
              .Append(Csv.F(s.MonoUsedMb, "0")).Append(',')
              .Append(Csv.F(s.TotalUsedMb, "0")).Append(',')
              .Append(Csv.F(s.GfxUsedMb, "0")).Append(',')
              .Append(Csv.F(s.LiveAfterGcMb, "0")).Append(',')
              .Append(N(s.LocationObjects)).Append('\n');
            writer.Append(Path.Combine(sessionFolder, "memory.csv"), sb.ToString());

            // Reuses the builder for the second file's rows.
            sb.Length = 0;
            if (!_headerWritten)
                sb.Append("time,session_s,owner,components\n");
            // One row per owner, with the largest component count first.
            foreach (KeyValuePair<string, int> pair in s.ByMod.OrderByDescending(kv => kv.Value))
                sb.Append(s.Time).Append(',')
                  .Append(Csv.F(s.SessionSeconds, "0")).Append(',')
                  .Append(Csv.Q(pair.Key)).Append(',')
                  .Append(pair.Value).Append('\n');
            writer.Append(Path.Combine(sessionFolder, "memory_by_mod.csv"), sb.ToString());
            _headerWritten = true;
        }

        private static string N(int v)
        {
            return v >= 0 ? v.ToString(CultureInfo.InvariantCulture) : "";
        }

        // The first and last in-world samples, when they are at least five minutes apart.
        public bool TrendWindow(out Sample first, out Sample last)
        {
            List<Sample> inWorld = Samples.Where(x => x.InWorld).ToList();
            first = inWorld.FirstOrDefault();
            last = inWorld.LastOrDefault();
            // 300 seconds is the five-minute minimum. For example, in-world samples at 120 s and
            // 400 s are 280 s apart, so there is no window.
            return first != null && last != null && last.SessionSeconds - first.SessionSeconds >= 300d;
        }

        // Owners whose component count rose across the trend window, largest rise first: (owner, before, after).
        public List<(string, int, int)> GrowingMods(int n)
        {
            Sample first, last;
            if (!TrendWindow(out first, out last)) return new List<(string, int, int)>();
            // Owners missing from the first sample count as 0 before. Example: first {A:10} and
            // last {A:14, B:3} give (A,10,14) before (B,0,3), since 4 is larger than 3.
            return last.ByMod
                .Select(kv =>
                {
                    int before;
                    return (kv.Key, first.ByMod.TryGetValue(kv.Key, out before) ? before : 0, kv.Value);
                })
                .Where(x => x.Item3 > x.Item2)
                .OrderByDescending(x => x.Item3 - x.Item2)
                .Take(n)
                .ToList();
        }

        /// <summary>
        /// A value of -1 or NaN marks a figure that was not collected. Write leaves negative counts
        /// blank.
        /// </summary>
        public sealed class Sample
        {
            public double SessionSeconds;
            public string Time;
            public string Where;
            public bool InWorld;
            public int Instances;
            public int Zdos;
            public int GameObjects;
            public int Components;
            public int Textures;
            public int Meshes;
            public int Materials;
            public int Audio;
            public double HeapMb;
            public double MonoUsedMb;
            public double TotalUsedMb;
            public double GfxUsedMb;
            public Dictionary<string, int> ByMod;
            public int LocationObjects = -1;
            public double LiveAfterGcMb = double.NaN;
            public float WorldSeconds = -1f;
            public float X = float.NaN;
            public float Z = float.NaN;
        }
    }
}
