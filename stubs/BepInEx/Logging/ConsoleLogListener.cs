// Stand-in for BepInEx's console log listener: prints the events it is set to show to stdout, one
// "[Level  :Source] message" line each, flushed at once.
using System;

namespace BepInEx.Logging
{
    internal sealed class ConsoleLogListener : ILogListener
    {
        static readonly object Lock = new object();

        /// <summary>The levels printed.</summary>
        public LogLevel DisplayedLogLevel { get; set; } = LogLevel.Fatal | LogLevel.Error | LogLevel.Warning | LogLevel.Message | LogLevel.Info;

        public void LogEvent(object sender, LogEventArgs eventArgs)
        {
            if ((eventArgs.Level & DisplayedLogLevel) == 0) return;
            string line = eventArgs.ToString();
            lock (Lock)
            {
                Console.Out.WriteLine(line);
                Console.Out.Flush();
            }
        }

        public void Dispose() { }
    }
}
