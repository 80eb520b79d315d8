// Stand-in for BepInEx's BepInEx.Paths: the folders BepInEx works in, all under the game folder the
// host names with SetGameRoot (until then: the folder the process runs from).
using System;
using System.IO;

namespace BepInEx
{
    public static class Paths
    {
        static Paths()
        {
            SetGameRoot(AppDomain.CurrentDomain.BaseDirectory);
        }

        /// <summary>The game folder (where the executable is).</summary>
        public static string GameRootPath { get; private set; }
        /// <summary>GameRootPath/BepInEx.</summary>
        public static string BepInExRootPath { get; private set; }
        /// <summary>BepInEx/config: one .cfg per plug-in GUID.</summary>
        public static string ConfigPath { get; private set; }
        /// <summary>BepInEx/plugins: the plug-in DLLs the chainloader loads (any depth).</summary>
        public static string PluginPath { get; private set; }
        /// <summary>BepInEx/patchers: the patcher DLLs the preloader phase runs (any depth).</summary>
        public static string PatcherPluginPath { get; private set; }
        /// <summary>Where the game's own assemblies lie (the ones patchers can name in TargetDLLs).</summary>
        public static string ManagedPath { get; private set; }

        /// <summary>Sets the game folder and every path under it.</summary>
        public static void SetGameRoot(string gameRootPath)
        {
            if (string.IsNullOrEmpty(gameRootPath)) throw new ArgumentException("no game folder given", nameof(gameRootPath));
            GameRootPath = Path.GetFullPath(gameRootPath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            BepInExRootPath = Path.Combine(GameRootPath, "BepInEx");
            ConfigPath = Path.Combine(BepInExRootPath, "config");
            PluginPath = Path.Combine(BepInExRootPath, "plugins");
            PatcherPluginPath = Path.Combine(BepInExRootPath, "patchers");
            // The game's assemblies are the ones the engine was loaded with.
            string engine = null;
            try { engine = Path.GetDirectoryName(typeof(UnityEngine.Object).Assembly.Location); } catch { }
            ManagedPath = string.IsNullOrEmpty(engine) ? AppDomain.CurrentDomain.BaseDirectory : engine;
        }
    }
}
