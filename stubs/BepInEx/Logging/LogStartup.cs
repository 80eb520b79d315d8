// Part of the BepInEx stand-in: how logging is set up for a run. The console listener and the Unity
// log source come first (preloader phase); the preloader phase's events are kept in memory and written
// to BepInEx/LogOutput.log when the chainloader starts it anew.
using System.Collections.Generic;

namespace BepInEx.Logging
{
    internal static class LogStartup
    {
        static readonly object Lock = new object();
        static bool _started;
        static MemoryLogListener _early;
        static DiskLogListener _disk;

        /// <summary>Console listener, Unity log source and the in-memory log of the early phase (once).</summary>
        public static void Begin()
        {
            lock (Lock)
            {
                if (_started) return;
                _started = true;
                Logger.Listeners.Add(new ConsoleLogListener());
                Logger.AddSource(new UnityLogSource());
                _early = new MemoryLogListener();
                Logger.Listeners.Add(_early);
            }
        }

        /// <summary>LogOutput.log started anew, holding the early phase's lines first (once).</summary>
        public static void StartDiskLog()
        {
            Begin();
            lock (Lock)
            {
                if (_disk != null) return;
                _disk = new DiskLogListener("LogOutput.log");
                Logger.Listeners.Remove(_early);
                foreach (var e in _early.Take()) _disk.LogEvent(null, e);
                Logger.Listeners.Add(_disk);
                _early = null;
            }
        }

        // Keeps events until the log file is opened.
        sealed class MemoryLogListener : ILogListener
        {
            readonly List<LogEventArgs> _events = new List<LogEventArgs>();

            public void LogEvent(object sender, LogEventArgs eventArgs)
            {
                lock (_events) _events.Add(eventArgs);
            }

            public List<LogEventArgs> Take()
            {
                lock (_events)
                {
                    var all = new List<LogEventArgs>(_events);
                    _events.Clear();
                    return all;
                }
            }

            public void Dispose() { }
        }
    }
}
