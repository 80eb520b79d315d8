// Stand-in for BepInEx's BepInEx.Logging.ILogSource and ILogListener: a source raises log events,
// a listener (console, file, a mod's own) receives every event of every registered source.
using System;

namespace BepInEx.Logging
{
    public interface ILogSource : IDisposable
    {
        string SourceName { get; }
        event EventHandler<LogEventArgs> LogEvent;
    }

    public interface ILogListener : IDisposable
    {
        void LogEvent(object sender, LogEventArgs eventArgs);
    }
}
