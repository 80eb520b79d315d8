/*
 * Keeps one ModEntry per mod, library bucket or game type, and maps assemblies, Harmony owner ids
 * and game types onto those entries. Every entry is created through Add, which sets Index to the
 * entry's position in Mods, sizes both of its rings to the ring size given to the constructor, and
 * indexes it by GUID when it has one. The constructor creates the hidden calibration entry before
 * anything else, so it sits at index 0. LoadPlugins registers BepInEx plugin assemblies. Resolve,
 * ForPluginAssembly and ForGameType then find entries later, and Resolve and ForGameType create
 * them on demand. SourceInfo records are kept in Sources at the position given by their Id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;

namespace ValPerfMonitor
{
    /// <summary>
    /// ResetValues zeroes only the Iv, Tot and Window figures and the two rings. Name, kind flags,
    /// patch counts, Instrumented and Failed are kept.
    /// </summary>
    internal sealed class ModEntry
    {
        public int Index;
        public string Name;
        public string Guid;
        public string Version;
        public bool Hidden;
        public bool IsPlugin;
        public bool IsGame;
        public int Prefixes;
        public int Postfixes;
        public int Finalizers;
        public int Transpilers;
        public int UnityCallbacks;
        public int Coroutines;
        public int Instrumented;
        public int Failed;
        /// <summary>
        /// Ring and CallRing are both allocated in Add with the registry's ring size.
        /// </summary>
        public float[] Ring;
        public int[] CallRing;
        public float WindowAvg;
        public float WindowMax;
        public float WindowCallsPerFrame;
        public long WindowCalls;
        public double IvSum;
        public float IvMax;
        public long IvCalls;
        public int IvSpikeFrames;
        public double TotSum;
        public float TotMax;
        public long TotCalls;

        /// <summary>
        /// Counts Harmony patches only. UnityCallbacks and Coroutines are left out.
        /// </summary>
        public int PatchCount { get { return Prefixes + Postfixes + Finalizers + Transpilers; } }

        public string Kind
        {
            get
            {
                // IsGame is checked first, so a game entry reads "game" even if IsPlugin were also
                // set.
                if (IsGame) return "game";
                return IsPlugin ? "mod" : "library";
            }
        }

        public void ResetValues()
        {
            IvSum = 0d;
            IvMax = 0f;
            IvCalls = 0L;
            IvSpikeFrames = 0;
            TotSum = 0d;
            TotMax = 0f;
            TotCalls = 0L;
            WindowAvg = 0f;
            WindowMax = 0f;
            WindowCalls = 0L;
            WindowCallsPerFrame = 0f;
            Array.Clear(Ring, 0, Ring.Length);
            Array.Clear(CallRing, 0, CallRing.Length);
        }
    }

    internal sealed class SourceInfo
    {
        public ModEntry Mod;
        public MethodBase Method;
        public string Kind;
        public string Name;
        public bool Attached;
        public bool LiveClass;
        /// <summary>
        /// Store uses Id as a list index, so it must be set to zero or more before Store is called.
        /// </summary>
        public int Id = -1;
        public long FirstHookSeq = -1L;
        public readonly List<string> Targets = new List<string>();
        public readonly List<MethodBase> TargetMethods = new List<MethodBase>();
    }

    internal sealed class ModRegistry
    {
        private readonly int _ringSize;
        public readonly List<ModEntry> Mods = new List<ModEntry>();
        public readonly List<SourceInfo> Sources = new List<SourceInfo>();
        public readonly List<Assembly> PluginAssemblies = new List<Assembly>();
        private readonly Dictionary<Assembly, ModEntry> _byAssembly = new Dictionary<Assembly, ModEntry>();
        /// <summary>
        /// GUID lookups ignore case, so "Foo.Bar" and "foo.bar" resolve to the same entry.
        /// </summary>
        private readonly Dictionary<string, ModEntry> _byGuid = new Dictionary<string, ModEntry>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Keyed by the bucket name Resolve builds, so every unmatched assembly with the same name
        /// shares one entry.
        /// </summary>
        private readonly Dictionary<string, ModEntry> _byLooseName = new Dictionary<string, ModEntry>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<Type, ModEntry> _gameByType = new Dictionary<Type, ModEntry>();

        public ModRegistry(int ringSize)
        {
            _ringSize = ringSize;
            Add("(calibration)", "", "", true, false, false);
        }

        public ModEntry Calibration { get { return Mods[0]; } }

        /// <summary>
        /// Filtered lazily on each enumeration. Hidden entries, such as the calibration entry,
        /// never appear.
        /// </summary>
        public IEnumerable<ModEntry> Visible { get { return Mods.Where(m => !m.Hidden); } }

        public void LoadPlugins(Assembly self)
        {
            Assembly[] loaded = AppDomain.CurrentDomain.GetAssemblies();
            foreach (PluginInfo info in Chainloader.PluginInfos.Values)
            {
                // Uses the plugin instance's assembly if there is one. Otherwise it matches the
                // plugin's file path against the loaded non-dynamic assemblies.
                Assembly asm = info.Instance != null ? info.Instance.GetType().Assembly : null;
                if (asm == null && !string.IsNullOrEmpty(info.Location))
                    asm = loaded.FirstOrDefault(a => !a.IsDynamic && SafeLocation(a) == info.Location);
                // The monitor's own assembly is never registered, so its own work is not charged
                // to a mod.
                if (asm == null || asm == self) continue;
                ModEntry existing;
                // Several plugins in one assembly share the first plugin's entry, and each later
                // GUID is pointed at that entry.
                if (_byAssembly.TryGetValue(asm, out existing))
                {
                    _byGuid[info.Metadata.GUID] = existing;
                    continue;
                }
                // A missing version becomes an empty string rather than null.
                ModEntry entry = Add(info.Metadata.Name, info.Metadata.GUID, info.Metadata.Version?.ToString() ?? "", false, true, false);
                _byAssembly[asm] = entry;
                PluginAssemblies.Add(asm);
            }
        }

        /// <summary>
        /// Tries the assembly, then the Harmony owner as a GUID, then a name bucket. For example,
        /// an unmatched "MonoMod.Utils" assembly lands in "BepInEx / Harmony (core)", while
        /// "Newtonsoft.Json" gets "[lib] Newtonsoft.Json". With no assembly and owner "abc", the
        /// key is "[lib] abc". The new entry also stores the owner as its GUID, so the next lookup
        /// by that owner hits _byGuid.
        /// </summary>
        public ModEntry Resolve(Assembly asm, string harmonyOwner)
        {
            ModEntry entry;
            if (asm != null && _byAssembly.TryGetValue(asm, out entry)) return entry;
            if (!string.IsNullOrEmpty(harmonyOwner) && _byGuid.TryGetValue(harmonyOwner, out entry)) return entry;

            string name = asm != null ? asm.GetName().Name : null;
            if (name == null) name = harmonyOwner ?? "(unknown)";
            string key;
            if (asm != null && (name == "BepInEx" || name.StartsWith("BepInEx.") || name == "0Harmony" || name.StartsWith("MonoMod")))
                key = "BepInEx / Harmony (core)";
            else
                key = "[lib] " + name;

            if (!_byLooseName.TryGetValue(key, out entry))
            {
                entry = Add(key, harmonyOwner ?? "", "", false, false, false);
                _byLooseName[key] = entry;
            }
            // Caches the assembly so later calls return at the first lookup.
            if (asm != null) _byAssembly[asm] = entry;
            return entry;
        }

        /// <summary>
        /// Never creates an entry. It returns null for assemblies that have not been mapped yet.
        /// </summary>
        public ModEntry ForPluginAssembly(Assembly asm)
        {
            ModEntry entry;
            return _byAssembly.TryGetValue(asm, out entry) ? entry : null;
        }

        /// <summary>
        /// Creates one entry per type the first time it is asked for, and returns that same entry
        /// afterwards.
        /// </summary>
        public ModEntry ForGameType(Type t)
        {
            ModEntry entry;
            if (!_gameByType.TryGetValue(t, out entry))
            {
                entry = Add("Game: " + t.Name, "", "", false, false, true);
                _gameByType[t] = entry;
            }
            return entry;
        }

        public void Store(SourceInfo s)
        {
            while (Sources.Count <= s.Id) Sources.Add(null);
            Sources[s.Id] = s;
        }

        private ModEntry Add(string name, string guid, string version, bool hidden, bool isPlugin, bool isGame)
        {
            ModEntry entry = new ModEntry
            {
                Index = Mods.Count,
                Name = name,
                Guid = guid,
                Version = version,
                Hidden = hidden,
                IsPlugin = isPlugin,
                IsGame = isGame,
                Ring = new float[_ringSize],
                CallRing = new int[_ringSize],
            };
            Mods.Add(entry);
            // Entries with an empty GUID are not indexed, and a repeated GUID points at the newest
            // entry.
            if (!string.IsNullOrEmpty(guid)) _byGuid[guid] = entry;
            // Called with the new entry count after every addition.
            Probe.EnsureModCapacity(Mods.Count);
            return entry;
        }

        private static string SafeLocation(Assembly a)
        {
            // Reading Location can throw for some assemblies. Returning null just makes the path
            // comparison in LoadPlugins fail.
            try { return a.Location; }
            catch { return null; }
        }
    }
}
