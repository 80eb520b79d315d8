using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Logging;

namespace ValPerfMonitor
{
    /// <summary>
    /// Makes sure the monitor's preloader patcher is present in the patchers folder,
    /// installing it from the embedded resource when it is missing and replacing it when
    /// the loaded one differs from the embedded copy.
    /// </summary>
    internal static class PreloaderInstall
    {
        private const string FileName = "ValPerfMonitor.Preloader.dll";

        public static void EnsureOnServer(ManualLogSource log)
        {
            try
            {
                // Matched by simple name only, so any version of the patcher counts as loaded.
                Assembly loaded = AppDomain.CurrentDomain.GetAssemblies()
                    .FirstOrDefault(a => a.GetName().Name == "ValPerfMonitor.Preloader");
                if (loaded != null)
                {
                    // Already loaded: only bring its file up to date for the next restart.
                    UpdateIfOld(loaded, log);
                    return;
                }
                // Any file under the patchers folder whose name starts with the patcher's name
                // counts, including one with something appended. Nothing is written then, so no
                // second copy appears.
                string existing = Directory.Exists(Paths.PatcherPluginPath)
                    ? Directory.GetFiles(Paths.PatcherPluginPath, FileName + "*", SearchOption.AllDirectories).FirstOrDefault()
                    : null;
                if (existing != null)
                {
                    log.LogWarning("The monitor's patcher is at " + existing +
                                   " but didn't load, so past session logs and per-mod startup times are off.");
                    return;
                }
                using (Stream bundled = typeof(PreloaderInstall).Assembly.GetManifestResourceStream(FileName))
                {
                    if (bundled == null) return; // built without the resource (shouldn't happen)
                    // Installed into its own subfolder of the patchers folder.
                    string dir = Path.Combine(Paths.PatcherPluginPath, "ValPerfMonitor");
                    Directory.CreateDirectory(dir);
                    string target = Path.Combine(dir, FileName);
                    // File.Create overwrites anything there. The copy takes effect only from the
                    // next restart, as the log line says.
                    using (FileStream f = File.Create(target)) bundled.CopyTo(f);
                    log.LogInfo("The monitor's patcher was missing, so it was installed at " + target +
                                ". From the next restart the server keeps copies of past logs in BepInEx/ValPerfMonitor/session_logs.");
                }
            }
            catch (Exception e)
            {
                log.LogWarning("The monitor's patcher is missing or old and could not be installed (" + e.Message +
                               "). Upload " + FileName + " to BepInEx/patchers/ValPerfMonitor to keep past session logs.");
            }
        }

        /// <summary>
        /// Replaces the loaded patcher's file with the embedded one when their contents differ.
        /// Compared by content, not date or size.
        /// </summary>
        private static void UpdateIfOld(Assembly loaded, ManualLogSource log)
        {
            string path;
            try { path = loaded.Location; } catch { return; } // loaded from memory: nothing to update in place
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return;
            using (Stream bundled = typeof(PreloaderInstall).Assembly.GetManifestResourceStream(FileName))
            {
                if (bundled == null) return;
                // Read in a loop because Stream.Read may return fewer bytes than asked. A stream
                // that ends early leaves the tail zero.
                byte[] embedded = new byte[bundled.Length];
                for (int at = 0; at < embedded.Length;)
                {
                    int n = bundled.Read(embedded, at, embedded.Length - at);
                    if (n <= 0) break;
                    at += n;
                }
                // Equal bytes mean nothing is written, so an up-to-date file is never touched.
                if (File.ReadAllBytes(path).SequenceEqual(embedded)) return;
                // This overwrites the file of an assembly that is already loaded. If the file is
                // locked, the exception reaches the caller's catch and is logged as a warning.
                File.WriteAllBytes(path, embedded);
                log.LogInfo("The monitor's patcher at " + path +
                            " was from another version, so it was replaced with this one's (used from the next restart).");
            }
        }
    }
}
