using System;
using System.Linq;
using System.IO;
using System.Collections.Generic;
using BepInEx;

namespace ValPerfMonitor {
    // header lines that say which game build (and which mods) the numbers belong to.
    internal static class RunStamp {
        /// <summary>
        /// null means not read yet; a failed read caches "" so it is not retried on every access.
        /// </summary>
        private static string _gameVersion;
        // the build this game client is running. "" if it cannot be read.
        public static string GameVersion {
            get { if (_gameVersion == null) { try { _gameVersion = Version.CurrentVersion.ToString(); } catch { _gameVersion = ""; } } return _gameVersion; }
        }
        // identifies the set of mods that were loaded. Names + versions only, sorted, so the
        // loading order cannot change it. FNV1a so it gives the same value on every machine.
        public static string ModsFingerprint(ModRegistry reg) {
            // FNV-1a 32-bit offset basis and prime. With no plugin mods the loop never runs and
            // the result is "811c9dc5".
            uint h = 2166136261u;
            foreach (var s in reg.Visible.Where(m => m.IsPlugin)
                     .Select(m => m.Name + " " + m.Version).OrderBy(x => x, StringComparer.Ordinal)) {
                // Each UTF-16 char is XORed in whole, not byte by byte, so non-ASCII names hash
                // differently from FNV over UTF-8 bytes.
                for (int i = 0; i < s.Length; i++) { h ^= s[i]; h *= 16777619u; }
                // A newline after each entry keeps "ab"+"c" and "a"+"bc" from hashing alike.
                h ^= 10u; h *= 16777619u;
            }
            // Always 8 lowercase hex digits, zero-padded.
            return h.ToString("x8");
        }
        // Replaces the first line of an existing file with the current header, once per path,
        // at the point we are about to append to it.
        private static readonly HashSet<string> Checked = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        public static void UpgradeHeader(string path, string header) {
            // Marked before the try, so a path that failed is not retried this session. Paths
            // match case-insensitively.
            if (!Checked.Add(path)) return;
            try {
                if (!File.Exists(path)) return;
                var lines = File.ReadAllLines(path);
                // Lines from ReadAllLines carry no terminator, so the header is compared without
                // its trailing '\n'.
                var want = header.TrimEnd('\n');
                if (lines.Length == 0 || lines[0] == want) return;          // already stamped (or empty)
                lines[0] = want;
                // Rewrites the whole file; every line after the first is kept as read.
                File.WriteAllLines(path, lines);
            } catch {
                // leaving the file unstamped is harmless
            }
        }
    }
}
