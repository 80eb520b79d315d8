// Stand-in for BepInEx's preloader: the phase before the chainloader, as the game's executable starts
// it. Logging is set up (console now, BepInEx/LogOutput.log from the chainloader on), then every
// patcher DLL under BepInEx/patchers (any depth) is loaded and its patcher classes run: Initialize(),
// Patch(AssemblyDefinition) for each DLL named in TargetDLLs, Finish().
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using Mono.Cecil;

namespace BepInEx.Preloader
{
    public static class PreloaderRunner
    {
        static bool _ran;

        // One patcher class: its target DLLs and its entry points.
        sealed class Patcher
        {
            public Type Type;
            public string Name;
            public List<string> Targets;
            public MethodInfo Initialize, Patch, Finish;
        }

        /// <summary>Runs the preloader phase once: logging set up, then the patchers.</summary>
        public static void Run()
        {
            if (_ran) return;
            _ran = true;
            LogStartup.Begin();
            var log = Logger.Core;
            log.LogMessage("BepInEx (stand-in) - " + Path.GetFileName(Paths.GameRootPath));
            log.LogInfo("Preloader started");
            AssemblyFolders.Install();

            var patchers = new List<Patcher>();
            if (Directory.Exists(Paths.PatcherPluginPath))
            {
                foreach (string dll in Directory.GetFiles(Paths.PatcherPluginPath, "*.dll", SearchOption.AllDirectories)
                                                .OrderBy(p => p, StringComparer.Ordinal))
                {
                    Assembly asm = AssemblyFolders.Load(dll, log);
                    if (asm == null) continue;
                    var found = FindPatchers(asm, log);
                    if (found.Count > 0)
                        log.LogInfo("Loaded " + found.Count + " patcher method" + (found.Count == 1 ? "" : "s") + " from [" + asm.GetName().Name + " " + asm.GetName().Version + "]");
                    patchers.AddRange(found);
                }
            }
            log.LogInfo(patchers.Count + " patcher plugin" + (patchers.Count == 1 ? "" : "s") + " loaded");

            // As BepInEx does: every initializer, then the patches, then every finalizer.
            foreach (var p in patchers)
                Call(p, p.Initialize, null, log);
            PatchTargets(patchers, log);
            foreach (var p in patchers)
                Call(p, p.Finish, null, log);
            log.LogInfo("Preloader finished");
        }

        // Public types with a public static TargetDLLs property (IEnumerable<string>) are patchers.
        static List<Patcher> FindPatchers(Assembly asm, ManualLogSource log)
        {
            var result = new List<Patcher>();
            Type[] types;
            try { types = asm.GetExportedTypes(); }
            catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null && t.IsPublic).ToArray(); }
            catch (Exception e)
            {
                log.LogError("Could not read the types of " + asm.GetName().Name + ": " + e.Message);
                return result;
            }
            const BindingFlags statics = BindingFlags.Public | BindingFlags.Static;
            foreach (Type t in types)
            {
                if (!t.IsClass && !t.IsValueType) continue;
                var targetsProp = t.GetProperty("TargetDLLs", statics);
                if (targetsProp == null || !typeof(IEnumerable<string>).IsAssignableFrom(targetsProp.PropertyType) || targetsProp.GetGetMethod() == null)
                    continue;
                var patch = t.GetMethods(statics).FirstOrDefault(m => m.Name == "Patch" && m.GetParameters().Length == 1
                    && (m.GetParameters()[0].ParameterType == typeof(AssemblyDefinition)
                        || m.GetParameters()[0].ParameterType == typeof(AssemblyDefinition).MakeByRefType()));
                var p = new Patcher
                {
                    Type = t,
                    Name = t.FullName,
                    Initialize = t.GetMethod("Initialize", statics, null, Type.EmptyTypes, null),
                    Finish = t.GetMethod("Finish", statics, null, Type.EmptyTypes, null),
                    Patch = patch,
                };
                try
                {
                    var targets = (IEnumerable<string>)targetsProp.GetValue(null);
                    p.Targets = targets == null ? new List<string>() : targets.Where(s => !string.IsNullOrEmpty(s)).ToList();
                }
                catch (Exception e)
                {
                    log.LogError("Could not read TargetDLLs of " + t.FullName + ": " + (e.InnerException ?? e));
                    continue;
                }
                result.Add(p);
            }
            return result;
        }

        // Each target DLL (from the game's managed folder) is read once and handed to every patcher
        // that names it. The assemblies the host runs with are already built, so a patched copy is
        // kept in memory only: the stand-in cannot swap it for the loaded one.
        static void PatchTargets(List<Patcher> patchers, ManualLogSource log)
        {
            var names = patchers.Where(p => p.Patch != null).SelectMany(p => p.Targets).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            foreach (string target in names)
            {
                string path = Path.Combine(Paths.ManagedPath, target);
                if (!File.Exists(path))
                {
                    log.LogWarning("Patcher target " + target + " not found in " + Paths.ManagedPath);
                    continue;
                }
                AssemblyDefinition def;
                try { def = AssemblyDefinition.ReadAssembly(path); }
                catch (Exception e)
                {
                    log.LogError("Could not read " + target + ": " + e.Message);
                    continue;
                }
                try
                {
                    foreach (var p in patchers.Where(p => p.Patch != null && p.Targets.Contains(target, StringComparer.OrdinalIgnoreCase)))
                    {
                        var args = new object[] { def };
                        Call(p, p.Patch, args, log);
                        // A patcher taking "ref AssemblyDefinition" may hand back another definition.
                        if (args[0] is AssemblyDefinition replaced && replaced != def) { def.Dispose(); def = replaced; }
                    }
                    log.LogInfo("Patched " + target + " in memory (the stand-in keeps running the copy already built)");
                }
                finally { def.Dispose(); }
            }
        }

        static void Call(Patcher p, MethodInfo method, object[] args, ManualLogSource log)
        {
            if (method == null) return;
            try { method.Invoke(null, args); }
            catch (Exception e)
            {
                log.LogError("Patcher " + p.Name + "." + method.Name + " failed: " + ((e as TargetInvocationException)?.InnerException ?? e));
            }
        }
    }
}
