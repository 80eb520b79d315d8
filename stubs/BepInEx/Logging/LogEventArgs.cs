// Stand-in for BepInEx's BepInEx.Logging.LogEventArgs: one log event (data, level, source).
using System;

namespace BepInEx.Logging
{
    public class LogEventArgs : EventArgs
    {
        public object Data { get; protected set; }
        public LogLevel Level { get; protected set; }
        public ILogSource Source { get; protected set; }

        public LogEventArgs(object data, LogLevel level, ILogSource source)
        {
            Data = data;
            Level = level;
            Source = source;
        }

        // The line as the console and LogOutput.log show it: "[Info   :Source] message".
        public override string ToString()
        {
            return "[" + LevelText(Level).PadRight(7) + ":" + (Source?.SourceName ?? "") + "] " + Data;
        }

        // A combined level is shown by its most severe part.
        internal static string LevelText(LogLevel level)
        {
            foreach (LogLevel l in new[] { LogLevel.Fatal, LogLevel.Error, LogLevel.Warning, LogLevel.Message, LogLevel.Info, LogLevel.Debug })
                if ((level & l) != 0) return l.ToString();
            return level.ToString();
        }
    }
}
