// Stand-in for BepInEx's chainloader: reads the plug-in DLLs under BepInEx/plugins (any depth) with
// Mono.Cecil, without loading them, for their BaseUnityPlugin classes with [BepInPlugin]; then, in GUID
// order, loads each plug-in's assembly just before creating the plug-in on a GameObject of its own kept
// across scenes (the engine runs its Awake at once).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using Mono.Cecil;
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

            // Metadata only: no plug-in assembly is loaded before its plug-in is created.
            var found = new List<PluginInfo>();
            var typeNames = new Dictionary<PluginInfo, string>();
            if (Directory.Exists(Paths.PluginPath))
            {
                foreach (string dll in Directory.GetFiles(Paths.PluginPath, "*.dll", SearchOption.AllDirectories)
                                                .OrderBy(p => p, StringComparer.Ordinal))
                    found.AddRange(FindPlugins(Path.GetFullPath(dll), typeNames, log));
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
                    // The assembly is loaded (once) just before its first plug-in is created.
                    Assembly asm = AssemblyFolders.Load(info.Location, log);
                    if (asm == null) throw new FileLoadException("Could not load " + info.Location);
                    info.Type = asm.GetType(typeNames[info], true);
                    if (!typeof(BaseUnityPlugin).IsAssignableFrom(info.Type))
                        throw new InvalidOperationException(info.Type.FullName + " is not a BaseUnityPlugin");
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

        // Non-abstract BaseUnityPlugin classes with [BepInPlugin] and a usable GUID, read from the DLL's
        // metadata; each one's reflection type name goes to typeNames.
        static List<PluginInfo> FindPlugins(string location, Dictionary<PluginInfo, string> typeNames, ManualLogSource log)
        {
            var result = new List<PluginInfo>();
            var resolver = new DefaultAssemblyResolver();
            try
            {
                resolver.AddSearchDirectory(Path.GetDirectoryName(location));
                resolver.AddSearchDirectory(Paths.PluginPath);
                resolver.AddSearchDirectory(AppContext.BaseDirectory);
                using (var module = ModuleDefinition.ReadModule(location, new ReaderParameters { AssemblyResolver = resolver }))
                {
                    foreach (TypeDefinition t in module.GetTypes())
                    {
                        if (!t.IsClass || t.IsAbstract || t.HasGenericParameters || !IsPlugin(t)) continue;
                        var attr = t.CustomAttributes.FirstOrDefault(a => a.AttributeType.FullName == typeof(BepInPlugin).FullName);
                        if (attr == null) continue;
                        var args = attr.ConstructorArguments;
                        var meta = args.Count == 3 ? new BepInPlugin(args[0].Value as string, args[1].Value as string, args[2].Value as string) : null;
                        if (meta == null || string.IsNullOrEmpty(meta.GUID) || string.IsNullOrEmpty(meta.Name) || meta.Version == null)
                        {
                            log.LogWarning("Skipping type " + t.FullName + ": its [BepInPlugin] has no GUID, name or valid version");
                            continue;
                        }
                        var info = new PluginInfo { Metadata = meta, Location = location };
                        typeNames[info] = t.FullName.Replace('/', '+');
                        result.Add(info);
                    }
                }
            }
            catch (Exception e)
            {
                log.LogError("Could not read the types of " + location + ": " + e.Message);
            }
            finally
            {
                resolver.Dispose();
            }
            return result;
        }

        // Whether the type derives from BaseUnityPlugin; a base that can't be resolved ends the walk.
        static bool IsPlugin(TypeDefinition t)
        {
            string target = typeof(BaseUnityPlugin).FullName;
            for (TypeReference b = t.BaseType; b != null;)
            {
                if (b.FullName == target) return true;
                TypeDefinition d;
                try { d = b.Resolve(); } catch { return false; }
                b = d?.BaseType;
            }
            return false;
        }
    }
}
