// Stand-in for BepInEx's chainloader: loads the plug-in DLLs under BepInEx/plugins (any depth), finds
// their BaseUnityPlugin classes with [BepInPlugin] and creates each, in GUID order, on a GameObject of
// its own kept across scenes (the engine runs its Awake at once).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        /// <summary>Every plug-in found, by GUID; filled for all before the first is created.</summary>
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        static bool _started;

        /// <summary>Loads and creates the plug-ins (once). LogOutput.log starts anew here.</summary>
        public static void Start()
        {
            if (_started) return;
            _started = true;
            LogStartup.StartDiskLog();
            AssemblyFolders.Install();
            var log = Logger.Core;
            log.LogMessage("Chainloader started");

            var found = new List<PluginInfo>();
            if (Directory.Exists(Paths.PluginPath))
            {
                foreach (string dll in Directory.GetFiles(Paths.PluginPath, "*.dll", SearchOption.AllDirectories)
                                                .OrderBy(p => p, StringComparer.Ordinal))
                {
                    Assembly asm = AssemblyFolders.Load(dll, log);
                    if (asm != null) found.AddRange(FindPlugins(asm, Path.GetFullPath(dll), log));
                }
            }

            // One plug-in per GUID, in GUID order.
            var plugins = new List<PluginInfo>();
            foreach (var info in found.OrderBy(i => i.Metadata.GUID, StringComparer.Ordinal))
            {
                if (plugins.Any(p => p.Metadata.GUID == info.Metadata.GUID))
                {
                    log.LogWarning("Skipping [" + info + "] because a plugin with the GUID " + info.Metadata.GUID + " was already found");
                    continue;
                }
                plugins.Add(info);
            }
            log.LogInfo(plugins.Count + " plugin" + (plugins.Count == 1 ? "" : "s") + " to load");
            foreach (var info in plugins) PluginInfos[info.Metadata.GUID] = info;

            foreach (var info in plugins)
            {
                log.LogInfo("Loading [" + info + "]");
                try
                {
                    var go = new GameObject(info.Metadata.Name);
                    UnityEngine.Object.DontDestroyOnLoad(go);
                    go.AddComponent(info.Type);
                }
                catch (Exception e)
                {
                    info.Instance = null;
                    PluginInfos.Remove(info.Metadata.GUID);
                    log.LogError("Error loading [" + info + "]: " + ((e as TargetInvocationException)?.InnerException ?? e));
                }
            }
            log.LogMessage("Chainloader startup complete");
        }

        // Non-abstract BaseUnityPlugin classes with [BepInPlugin] and a usable GUID.
        static IEnumerable<PluginInfo> FindPlugins(Assembly asm, string location, ManualLogSource log)
        {
            Type[] types;
            try { types = asm.GetTypes(); }
            catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
            catch (Exception e)
            {
                log.LogError("Could not read the types of " + location + ": " + e.Message);
                yield break;
            }
            foreach (Type t in types)
            {
                if (!t.IsClass || t.IsAbstract || !typeof(BaseUnityPlugin).IsAssignableFrom(t)) continue;
                BepInPlugin meta;
                try { meta = (BepInPlugin)Attribute.GetCustomAttribute(t, typeof(BepInPlugin), false); }
                catch { continue; }
                if (meta == null) continue;
                if (string.IsNullOrEmpty(meta.GUID) || string.IsNullOrEmpty(meta.Name) || meta.Version == null)
                {
                    log.LogWarning("Skipping type " + t.FullName + ": its [BepInPlugin] has no GUID, name or valid version");
                    continue;
                }
                yield return new PluginInfo { Metadata = meta, Location = location, Type = t };
            }
        }
    }
}
