using System;
using System.Globalization;
using System.IO;

namespace ValPerfMonitor.Preloader
{
    // The two "3 - Logging" settings the preloader needs, read from the plug-in's config file as
    // text: the plug-in binds its config only after the chainloader has started.
    internal sealed class Settings
    {
        public const string FileName = "valheimmods.ValPerfMonitor.cfg";
        private const string Section = "3 - Logging";
        private const string KeepKey = "Keep past session logs";
        private const string DaysKey = "Days to keep past session logs";

        // The plug-in's defaults, for a file or entry not written yet.
        public bool KeepLogs = true;
        public int DaysToKeep = 14;

        public static Settings Read(string path)
        {
            var s = new Settings();
            if (!File.Exists(path)) return s;
            string section = null;
            foreach (var raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }
                if (section != Section) continue;
                // "Key = value"; the key is everything before the first '='.
                int eq = line.IndexOf('=');
                if (eq <= 0) continue;
                string key = line.Substring(0, eq).Trim(), value = line.Substring(eq + 1).Trim();
                if (key == KeepKey)
                {
                    // An unreadable value keeps the default, as BepInEx does.
                    if (bool.TryParse(value, out bool keep)) s.KeepLogs = keep;
                }
                else if (key == DaysKey)
                {
                    // Clamped to the range the plug-in binds it with (0 to 365).
                    if (int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int days))
                        s.DaysToKeep = Math.Max(0, Math.Min(365, days));
                }
            }
            return s;
        }
    }
}
