// Part of the BepInEx stand-in: loads plug-in and patcher DLLs (each once, Assembly.LoadFrom) and
// resolves the assemblies they reference from BepInEx/plugins and BepInEx/patchers, as BepInEx does.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;

namespace BepInEx
{
    internal static class AssemblyFolders
    {
        static bool _installed;
        static readonly Dictionary<string, Assembly> Loaded = new Dictionary<string, Assembly>(StringComparer.OrdinalIgnoreCase);

        public static void Install()
        {
            if (_installed) return;
            _installed = true;
            AppDomain.CurrentDomain.AssemblyResolve += Resolve;
        }

        /// <summary>The DLL's assembly, loaded once; null (with an error logged) when it cannot be loaded.</summary>
        public static Assembly Load(string path, ManualLogSource log)
        {
            path = Path.GetFullPath(path);
            lock (Loaded)
            {
                if (Loaded.TryGetValue(path, out var done)) return done;
            }
            Assembly asm = null;
            try
            {
                var name = AssemblyName.GetAssemblyName(path);
                // An assembly of that name already loaded (by the host, or from another folder) is
                // used as it is rather than loaded twice.
                asm = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => !a.IsDynamic && a.GetName().Name == name.Name);
                if (asm != null && !SamePath(asm, path))
                    log.LogInfo(path + ": an assembly named " + name.Name + " is already loaded" +
                                (string.IsNullOrEmpty(SafeLocation(asm)) ? "" : " (from " + SafeLocation(asm) + ")") + "; that one is used");
                if (asm == null) asm = Assembly.LoadFrom(path);
            }
            catch (Exception e)
            {
                log.LogError("Could not load " + path + ": " + e.Message);
                asm = null;
            }
            lock (Loaded) Loaded[path] = asm;
            return asm;
        }

        static bool SamePath(Assembly asm, string path)
        {
            string loc = SafeLocation(asm);
            return !string.IsNullOrEmpty(loc) && string.Equals(Path.GetFullPath(loc), path, StringComparison.OrdinalIgnoreCase);
        }

        static string SafeLocation(Assembly asm)
        {
            try { return asm.Location; } catch { return null; }
        }

        // A reference not found by the runtime is looked for by file name under plugins and patchers.
        static Assembly Resolve(object sender, ResolveEventArgs args)
        {
            string name = new AssemblyName(args.Name).Name;
            foreach (string root in new[] { Paths.PluginPath, Paths.PatcherPluginPath })
            {
                if (!Directory.Exists(root)) continue;
                string file = Directory.GetFiles(root, name + ".dll", SearchOption.AllDirectories).FirstOrDefault();
                if (file == null) continue;
                try { return Assembly.LoadFrom(file); }
                catch { }
            }
            return null;
        }
    }
}
