/*
 * Detects a session that did not close normally. Running writes a marker file and Closed deletes
 * it. Report reads a crash description stored in the AppDomain under CrashKey, names a likely mod
 * from its stack or its last errors, saves it to last_crash.txt and keeps it for the panel.
 * SavedLogs and Summarize list the saved session logs and count their warnings and errors by
 * source.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Logging;

namespace ValPerfMonitor
{
    // Noticing, on the next start, that the last session never closed normally.
    //
    // Running writes a marker. Closing removes it.
    internal static class SessionCheck
    {
        private const string CrashKey = "ValPerfMonitor.LastCrash";
        private const string MarkerFile = "session-running.txt";
        private const string CrashFile = "last_crash.txt";

        private static string Root { get { return Path.Combine(Paths.BepInExRootPath, "ValPerfMonitor"); } }
        public static string LastCrash { get; private set; }           // the detail, for the panel
        public static string LikelyMod { get; private set; }

        // The marker holds when the session started and which phase wrote it last.
        public static void Running()
        {
            // Every failure here is swallowed, so writing the marker never stops startup.
            try
            {
                string marker = Path.Combine(Root, MarkerFile);
                Directory.CreateDirectory(Root);
                string contents = File.Exists(marker) ? File.ReadAllText(marker) : "";
                if (!contents.StartsWith("started="))                    // keep what the preloader wrote, else start afresh
                    contents = "started=" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + "\n";
                // For example, "started=X\nphase=preloader\n" loses the phase text and its
                // trailing blank lines, which leaves "started=X", and then becomes
                // "started=X\nphase=plugin\n".
                File.WriteAllText(marker, contents.Replace("phase=preloader", "").TrimEnd() + "\nphase=plugin\n");
            }
            catch { }
        }

        // Where this session's log went, for whoever looks later.
        public static void RememberFolder(string folder)
        {
            try { Directory.CreateDirectory(Root); File.WriteAllText(Path.Combine(Root, "last-session-folder.txt"), folder); } catch { }
        }

        public static void Closed()
        {
            try { File.Delete(Path.Combine(Root, MarkerFile)); } catch { }
        }

        public static void Report(ModRegistry registry, ManualLogSource log)
        {
            var detail = AppDomain.CurrentDomain.GetData(CrashKey) as string;
            // With no stored detail, LastCrash and LikelyMod keep their current values and nothing
            // is written.
            if (string.IsNullOrEmpty(detail)) return;

            var lines = detail.Split('\n');

            // What was running when it died.
            var stack = Section(lines, "Code running when it crashed");
            var likely = stack.Count > 0 ? LogWatch.FirstMod(stack, registry) : null;
            // Records whether the name came from the stack, so the appended sentence can say which
            // section it was taken from.
            bool fromStack = likely != null;

            // Without a stack, the most recent error from a mod is taken as the likely one.
            if (likely == null && detail.Contains("It crashed:"))
            {
                var errs = Section(lines, "Last errors in the log");
                // Each error line's source is kept only if it exactly names a visible plugin, and
                // the last such line wins. If none matches, FirstMod scans the errors from the
                // end.
                likely = errs.Select(ErrorSource).Where(s => s != null)
                             .Select(s => registry.Visible.FirstOrDefault(m => m.IsPlugin && m.Name == s)?.Name)
                             .LastOrDefault(s => s != null)
                         ?? LogWatch.FirstMod(errs.AsEnumerable().Reverse(), registry);
            }

            if (likely != null)
            {
                detail += "\nMost likely involved: " + likely + " (the first mod in the "
                    + (fromStack ? "crash's code" : "last errors") + "). That is where it happened, not always the cause.\n";
            }
            // A failed write is ignored, and the detail is still kept in memory and logged.
            try { File.WriteAllText(Path.Combine(Root, CrashFile), detail); } catch { }

            LastCrash = detail;
            LikelyMod = likely;
            log.LogWarning("Last session did not close normally. Details are also in "
                + Path.Combine(Root, CrashFile) + "\n" + detail);
        }

        public static string LogFolder { get { return Path.Combine(Root, "session_logs"); } }
        public static string CrashReportPath { get { return Path.Combine(Root, CrashFile); } }

        public static List<FileInfo> SavedLogs()
        {
            // Names are sorted descending by ordinal comparison. A missing folder gives an empty
            // list.
            return Directory.Exists(LogFolder)
                ? new DirectoryInfo(LogFolder).GetFiles("*.log").OrderByDescending(f => f.Name, StringComparer.Ordinal).ToList()
                : new List<FileInfo>();
        }

        public sealed class PastSession
        {
            public string File;
            public string Status;            // crashed / closed / did not close normally (and why probably)
            public DateTime Ended;
            public double SizeKb;
            public int Errors, Warnings, Lines;
            public List<(string Source, int Count)> ErrorSources = new List<(string, int)>();
        }

        public static PastSession Summarize(FileInfo file)
        {
            // "_crashed" is checked before "_not-closed". Math.Round uses banker's rounding, so
            // 2560 bytes (2.5 KB) gives 2 and 1536 bytes (1.5 KB) gives 2.
            var s = new PastSession
            {
                File = file.Name,
                Ended = file.LastWriteTime,
                SizeKb = Math.Round(file.Length / 1024.0, 0),
                Status = file.Name.Contains("_crashed") ? "crashed"
                       : file.Name.Contains("_not-closed") ? "did not close normally (froze and was closed, Task Manager, or PC shut down)" : "closed normally"
            };
            var kinds = new Dictionary<string, int>();
            foreach (var l in ReadLines(file.FullName))
            {
                s.Lines++;
                // Only lines starting with "[Warning", "[Error" or "[Fatal" are counted. Errors
                // whose source cannot be parsed are tallied under "?".
                if (l.StartsWith("[Warning")) s.Warnings++;
                else if (l.StartsWith("[Error") || l.StartsWith("[Fatal"))
                {
                    s.Errors++;
                    string source = ErrorSource(l) ?? "?";
                    kinds[source] = kinds.TryGetValue(source, out var n) ? n + 1 : 1;
                }
            }
            // Keeps the five sources with the most errors. Ties follow the dictionary's
            // enumeration order.
            s.ErrorSources = kinds.OrderByDescending(k => k.Value).Take(5).Select(k => (k.Key, k.Value)).ToList();
            return s;
        }

        // Through a stream that shares with writers, so a log still open elsewhere can be read.
        public static IEnumerable<string> ReadLines(string path)
        {
            // As an iterator, the file is opened only when enumeration starts and is closed when
            // it ends or the enumerator is disposed.
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (var r = new StreamReader(fs))
            { string l; while ((l = r.ReadLine()) != null) yield return l; }
        }

        private static List<string> Section(string[] lines, string heading)
        {
            var rows = new List<string>();
            // Uses the first line starting with the heading, then takes trimmed rows up to the
            // first blank line. A missing heading gives an empty list.
            int at = Array.FindIndex(lines, l => l.StartsWith(heading));
            if (at < 0) return rows;
            for (int i = at + 1; i < lines.Length && lines[i].Trim().Length > 0; i++) rows.Add(lines[i].Trim());
            return rows;
        }

        // "[Error    :Windows Store Wrapper] ..." - the part between ':' and ']' names what raised it
        private static string ErrorSource(string line)
        {
            if (!line.StartsWith("[")) return null;
            int colon = line.IndexOf(':'), close = line.IndexOf(']');
            // "[Error    :Windows Store Wrapper] x" gives "Windows Store Wrapper". If ']' comes
            // before the first ':', or either character is absent, the result is null.
            return colon > 0 && close > colon ? line.Substring(colon + 1, close - colon - 1).Trim() : null;
        }
    }
}
