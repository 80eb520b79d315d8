using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx;
using BepInEx.Logging;

namespace ValPerfMonitor.Preloader
{
    // What the last session left behind, looked at before anything of this session is written:
    // the session marker (left = it did not close normally), BepInEx's log (still the last
    // session's: BepInEx starts it anew only when the chainloader starts) and Unity's crash traces.
    //
    // The marker <root>/session-running.txt is written here as "started=<time>\nphase=preloader\n";
    // the plug-in turns the phase to "plugin" (SessionCheck.Running) and deletes it on a normal
    // close (SessionCheck.Closed).
    internal static class PastSessions
    {
        private const string CrashKey = "ValPerfMonitor.LastCrash";
        private const string MarkerFile = "session-running.txt";
        private const string LogFolderName = "session_logs";
        private const string BepInExLog = "LogOutput.log";
        private const string TimeFormat = "yyyy-MM-dd HH:mm:ss";
        // Saved logs are named by when their session ended, so that names sort by time.
        private const string NameFormat = "yyyy-MM-dd_HH-mm-ss";
        // How much of the last session's errors goes into the detail.
        private const int MaxErrors = 8, MaxRowsPerError = 8, MaxRowLength = 300, MaxFrames = 40;
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        private static string Root { get { return Path.Combine(Paths.BepInExRootPath, "ValPerfMonitor"); } }
        private static string Marker { get { return Path.Combine(Root, MarkerFile); } }
        private static string LogFolder { get { return Path.Combine(Root, LogFolderName); } }

        public static void Run(ManualLogSource log)
        {
            Directory.CreateDirectory(Root);
            var settings = Settings.Read(Path.Combine(Paths.ConfigPath, Settings.FileName));

            // A marker left over means the last session did not close normally: the plug-in
            // deletes it when the game closes.
            string marker = Marker;
            string left = File.Exists(marker) ? ReadText(marker) : null;
            // When that session started; without a readable "started=" line, the marker's own
            // time (written at the start) stands in.
            DateTime since = left == null ? DateTime.MinValue : Started(left) ?? File.GetLastWriteTime(marker);

            // The log is the last session's if it was written after that session started. One
            // from an earlier session (the last ended before the chainloader started a new one)
            // has been saved already and says nothing about the last session.
            var bepinexLog = new FileInfo(Path.Combine(Paths.BepInExRootPath, BepInExLog));
            bool haveLog = bepinexLog.Exists && bepinexLog.Length > 0;
            bool logIsLast = haveLog && (left == null || bepinexLog.LastWriteTime >= since.AddSeconds(-2));

            Crash crash = left != null ? FindCrash(since) : null;

            // Old copies go first, so the one saved now stays even after a long break.
            int deleted = DeleteOld(settings.DaysToKeep);
            if (deleted > 0)
                log.LogInfo("Deleted " + deleted + " saved session log(s) older than " + settings.DaysToKeep + " days.");

            string saved = null;
            if (settings.KeepLogs && haveLog)
            {
                string suffix = left == null || !logIsLast ? "" : crash != null ? "_crashed" : "_not-closed";
                try
                {
                    saved = SaveLog(bepinexLog, suffix);
                    if (saved != null) log.LogInfo("Saved the last session's log as " + saved);
                }
                catch (Exception e)
                {
                    log.LogWarning("Could not save the last session's log: " + e.Message);
                }
            }

            if (left != null)
            {
                // Read by the plug-in (SessionCheck.Report), which warns and names the likely mod.
                AppDomain.CurrentDomain.SetData(CrashKey, Detail(left, since, crash, logIsLast ? bepinexLog : null, saved));
                log.LogInfo("The last session did not close normally" + (crash != null ? " (it crashed)" : "") +
                            "; the monitor's plug-in reports the details.");
            }

            // This session is running from now on.
            File.WriteAllText(marker, "started=" + DateTime.Now.ToString(TimeFormat, Inv) + "\nphase=preloader\n");
        }

        // Called once the chainloader has created every plug-in. The plug-in turns the marker's
        // phase to "plugin" as it starts; still "preloader" here means it did not start this
        // session (not installed, a dedicated server, or it failed), so nothing would remove the
        // marker at a normal close, and the next start would take this session for one that did
        // not close normally. It is removed.
        public static void ChainloaderDone()
        {
            try
            {
                string marker = Marker;
                if (File.Exists(marker) && ReadText(marker).Contains("phase=preloader")) File.Delete(marker);
            }
            catch
            {
            }
        }

        // ------------------------------ saved logs

        // Copies the log into session_logs, named by when it ended plus the suffix, and keeps its
        // time (perf/session_logs shows it as the end). Returns the copy's path, or null when
        // this log was saved already (a start that ended before BepInEx began a new log).
        private static string SaveLog(FileInfo source, string suffix)
        {
            string dir = LogFolder;
            Directory.CreateDirectory(dir);
            DateTime ended = source.LastWriteTime;
            string stamp = ended.ToString(NameFormat, Inv);
            // Same end time and size: the same log.
            if (new DirectoryInfo(dir).GetFiles(stamp + "*.log").Any(f => f.Length == source.Length)) return null;
            string name = stamp + suffix + ".log";
            for (int n = 2; File.Exists(Path.Combine(dir, name)); n++) name = stamp + "_" + n + suffix + ".log";
            string target = Path.Combine(dir, name);
            // Shared read, so a log another game instance still writes can be copied too.
            using (var from = new FileStream(source.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (var to = new FileStream(target, FileMode.CreateNew, FileAccess.Write))
            {
                from.CopyTo(to);
            }
            File.SetLastWriteTime(target, ended);
            return target;
        }

        // Deletes saved logs that ended more than the given days ago. 0 keeps them all.
        private static int DeleteOld(int days)
        {
            if (days <= 0 || !Directory.Exists(LogFolder)) return 0;
            DateTime cutoff = DateTime.Now.AddDays(-days);
            int n = 0;
            foreach (var f in new DirectoryInfo(LogFolder).GetFiles("*.log"))
            {
                if (f.LastWriteTime >= cutoff) continue;
                try { f.Delete(); n++; } catch { }
            }
            return n;
        }

        // ------------------------------ the crash detail

        private sealed class Crash
        {
            public string Where;                                  // what says it crashed
            public List<string> Stack = new List<string>();       // managed frames, innermost first
        }

        // The form SessionCheck.Report reads: a heading line, then sections (a heading, rows, a
        // blank line): "Code running when it crashed" where a crash stack was left, "Last errors
        // in the log" from the last session's log. "It crashed:" only where it crashed.
        private static string Detail(string marker, DateTime since, Crash crash, FileInfo lastLog, string saved)
        {
            var sb = new StringBuilder();
            DateTime? started = Started(marker);
            sb.Append("The last session (started ").Append(started.HasValue ? started.Value.ToString(TimeFormat, Inv) : "at an unknown time");
            if (lastLog != null) sb.Append(", last logged ").Append(lastLog.LastWriteTime.ToString(TimeFormat, Inv));
            sb.Append(") did not close normally");
            // The plug-in had not yet taken the marker over: it ended during the game's start-up.
            sb.Append(marker.Contains("phase=preloader") ? ": it ended during start-up, before the monitor's plug-in started.\n" : ".\n");
            if (crash != null) sb.Append("It crashed: ").Append(crash.Where).Append('\n');
            else sb.Append("No crash trace was found: the game probably froze and was closed, was ended (Task Manager), or the PC shut down.\n");
            if (saved != null) sb.Append("Its log was saved as ").Append(saved).Append('\n');
            string folder = SessionFolder();
            if (folder != null) sb.Append("The monitor's files of that session: ").Append(folder).Append('\n');

            if (crash != null && crash.Stack.Count > 0)
            {
                sb.Append("\nCode running when it crashed\n");
                foreach (var f in crash.Stack) sb.Append("  ").Append(f).Append('\n');
            }
            var errors = lastLog != null ? LastErrors(lastLog.FullName) : new List<string>();
            if (errors.Count > 0)
            {
                sb.Append("\nLast errors in the log\n");
                foreach (var e in errors) sb.Append("  ").Append(e).Append('\n');
            }
            return sb.ToString();
        }

        // The last error and fatal entries of a BepInEx log, each with the lines that follow it
        // (the rest of the message, its stack trace), oldest first, without blank lines.
        private static List<string> LastErrors(string path)
        {
            var entries = new Queue<List<string>>();
            List<string> current = null;
            try
            {
                foreach (var line in ReadLines(path))
                {
                    if (line.StartsWith("[Error", StringComparison.Ordinal) || line.StartsWith("[Fatal", StringComparison.Ordinal))
                    {
                        current = new List<string> { Cut(line.Trim()) };
                        entries.Enqueue(current);
                        if (entries.Count > MaxErrors) entries.Dequeue();
                    }
                    else if (line.StartsWith("[", StringComparison.Ordinal))
                    {
                        current = null;                           // the next log entry
                    }
                    else if (current != null && current.Count < MaxRowsPerError && line.Trim().Length > 0)
                    {
                        current.Add(Cut(line.Trim()));
                    }
                }
            }
            catch
            {
                // what was read so far still helps
            }
            return entries.SelectMany(e => e).ToList();
        }

        private static string Cut(string s)
        {
            return s.Length > MaxRowLength ? s.Substring(0, MaxRowLength) : s;
        }

        // Where the plug-in kept that session's files (SessionCheck.RememberFolder), if known.
        private static string SessionFolder()
        {
            try
            {
                string path = Path.Combine(Root, "last-session-folder.txt");
                string folder = File.Exists(path) ? File.ReadAllText(path).Trim() : "";
                return folder.Length > 0 ? folder : null;
            }
            catch
            {
                return null;
            }
        }

        // ------------------------------ Unity's crash traces

        // The game crashed if Unity's crash handler left a report after the session started, or
        // Unity's log of the last run (Player-prev.log, as this run has started a new one) says
        // so. Null when neither does.
        private static Crash FindCrash(DateTime since)
        {
            try
            {
                string reports = Path.Combine(Path.GetTempPath(), "IronGate", "Valheim", "Crashes");
                if (Directory.Exists(reports))
                {
                    var report = new DirectoryInfo(reports).GetDirectories()
                        .Where(d => d.CreationTime >= since)
                        .OrderByDescending(d => d.CreationTime)
                        .FirstOrDefault();
                    if (report != null)
                    {
                        var crash = new Crash { Where = "Unity's crash handler left a report in " + report.FullName };
                        // The report holds a copy of Unity's log, with the stack trace.
                        foreach (var f in report.GetFiles("*.log"))
                        {
                            crash.Stack = UnityStack(f.FullName);
                            if (crash.Stack.Count > 0) break;
                        }
                        if (crash.Stack.Count == 0)
                        {
                            string unityLog = PlayerLogs().FirstOrDefault(File.Exists);
                            if (unityLog != null && File.GetLastWriteTime(unityLog) >= since) crash.Stack = UnityStack(unityLog);
                        }
                        return crash;
                    }
                }
                foreach (var unityLog in PlayerLogs())
                {
                    if (!File.Exists(unityLog) || File.GetLastWriteTime(unityLog) < since) continue;
                    if (!ReadLines(unityLog).Any(IsCrashLine)) continue;
                    return new Crash { Where = "Unity's log says so (" + unityLog + ")", Stack = UnityStack(unityLog) };
                }
            }
            catch
            {
                // no trace that can be read is no crash known
            }
            return null;
        }

        // Unity's log of the last run of the game.
        private static IEnumerable<string> PlayerLogs()
        {
            // Windows: %USERPROFILE%\AppData\LocalLow\IronGate\Valheim
            string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            if (!string.IsNullOrEmpty(local))
                yield return Path.Combine(local + "Low", "IronGate", "Valheim", "Player-prev.log");
            // Linux: ~/.config/unity3d/IronGate/Valheim
            string config = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
            if (string.IsNullOrEmpty(config))
            {
                string home = Environment.GetEnvironmentVariable("HOME");
                if (string.IsNullOrEmpty(home)) yield break;
                config = Path.Combine(home, ".config");
            }
            yield return Path.Combine(config, "unity3d", "IronGate", "Valheim", "Player-prev.log");
        }

        private static bool IsCrashLine(string line)
        {
            return line.Contains("Crash!!!") || line.Contains("Caught fatal signal");
        }

        // The managed frames of the last crash in a Unity log, as "Type:Method (args)", innermost
        // first. Unity writes them as "0x... (Mono JIT Code) [File.cs:12] Type:Method (args)";
        // on Linux as "#3 0x... in Type:Method (args)".
        private static List<string> UnityStack(string path)
        {
            var lines = ReadLines(path).ToList();
            int from = lines.FindLastIndex(IsCrashLine);
            var frames = new List<string>();
            for (int i = Math.Max(0, from); i < lines.Count && frames.Count < MaxFrames; i++)
            {
                string l = lines[i];
                if (l.Contains("END OF STACKTRACE") && frames.Count > 0) break;
                string frame = null;
                int jit = l.IndexOf("(Mono JIT Code)", StringComparison.Ordinal);
                if (jit >= 0)
                {
                    frame = l.Substring(jit + "(Mono JIT Code)".Length).Trim();
                    // the source position, when Unity knows it
                    if (frame.StartsWith("[") && frame.IndexOf("] ", StringComparison.Ordinal) > 0)
                        frame = frame.Substring(frame.IndexOf("] ", StringComparison.Ordinal) + 2).Trim();
                }
                else if (l.StartsWith("#") && l.Contains(" in ") && l.Contains(":"))
                {
                    frame = l.Substring(l.IndexOf(" in ", StringComparison.Ordinal) + 4).Trim();
                }
                if (!string.IsNullOrEmpty(frame)) frames.Add(Cut(frame));
            }
            return frames;
        }

        // ------------------------------ files

        // "started=2024-05-01 20:15:03" from the marker, local time.
        private static DateTime? Started(string marker)
        {
            foreach (var line in marker.Split('\n'))
            {
                string l = line.Trim();
                if (!l.StartsWith("started=")) continue;
                if (DateTime.TryParseExact(l.Substring("started=".Length).Trim(), TimeFormat, Inv, DateTimeStyles.AssumeLocal, out var t))
                    return t;
            }
            return null;
        }

        private static string ReadText(string path)
        {
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (var r = new StreamReader(fs))
            {
                return r.ReadToEnd();
            }
        }

        // Line by line through a stream that shares with writers, as logs may be large or open.
        private static IEnumerable<string> ReadLines(string path)
        {
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (var r = new StreamReader(fs))
            {
                string l;
                while ((l = r.ReadLine()) != null) yield return l;
            }
        }
    }
}
