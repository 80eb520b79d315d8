using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using BepInEx.Bootstrap;
using BepInEx.Logging;

namespace ValPerfMonitor.Preloader
{
    // Collects the loader's own log events (source "BepInEx") from the preloader phase until the
    // chainloader has created all plug-ins, with the time each came, for the plug-in's per-mod
    // startup times (LoadTimes). A mod's load runs to the loader's next event, so what the mods
    // log themselves is left out: it would cut their load short.
    //
    // AppDomain data "ValPerfMonitor.LoadEvents" holds a List<string>, one line per event:
    // "Stopwatch ticks<TAB>UTC ticks<TAB>text". A "Loading [Name Version]" line gets the plug-in's
    // GUID appended as " (guid)". Readers lock the list.
    internal sealed class LoadEvents : ILogListener
    {
        public const string Key = "ValPerfMonitor.LoadEvents";
        private const string Done = "Chainloader startup complete";
        // A bound on memory, should the chainloader never say it is done.
        private const int MaxEvents = 100000;

        private readonly List<string> _lines;
        // BepInEx logs the preloader's events again when the chainloader starts (the same event
        // objects); each is kept once, with the time it first came.
        private readonly HashSet<object> _seen = new HashSet<object>(new SameObject());
        private bool _done;

        private LoadEvents(List<string> lines)
        {
            _lines = lines;
        }

        public static void Start()
        {
            // One listener per process, even if the patcher is loaded twice.
            if (AppDomain.CurrentDomain.GetData(Key) is List<string>) return;
            var lines = new List<string>();
            AppDomain.CurrentDomain.SetData(Key, lines);
            Logger.Listeners.Add(new LoadEvents(lines));
        }

        public void LogEvent(object sender, LogEventArgs eventArgs)
        {
            if (_done || eventArgs == null || eventArgs.Source?.SourceName != "BepInEx") return;
            // Taken first, so the time is when the event came, not when it was written down.
            long ticks = Stopwatch.GetTimestamp();
            long utc = DateTime.UtcNow.Ticks;
            try
            {
                string text = eventArgs.Data == null ? "" : eventArgs.Data.ToString();
                lock (_lines)
                {
                    if (_done || !_seen.Add(eventArgs)) return;
                    if (text.StartsWith("Loading [", StringComparison.Ordinal)) text += GuidOf(text);
                    _lines.Add(ticks + "\t" + utc + "\t" + text);
                    // Everything after this belongs to the game, not to its start-up.
                    if (text.StartsWith(Done, StringComparison.Ordinal) || _lines.Count >= MaxEvents)
                    {
                        _done = true;
                        _seen.Clear();
                    }
                }
                if (_done) PastSessions.ChainloaderDone();
            }
            catch
            {
                // a log listener must not throw into BepInEx's logging
            }
        }

        // " (guid)" for "Loading [Name Version]", from the chainloader's plug-in list, which it
        // fills before it creates any plug-in; "" when no plug-in matches.
        // Kept out of LogEvent so the chainloader type is only touched once the chainloader runs.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static string GuidOf(string text)
        {
            try
            {
                int a = text.IndexOf('['), b = text.LastIndexOf(']');
                if (a < 0 || b <= a) return "";
                string nameVersion = text.Substring(a + 1, b - a - 1);
                var infos = Chainloader.PluginInfos;
                if (infos == null) return "";
                foreach (var info in infos.Values)
                {
                    var meta = info?.Metadata;
                    if (meta != null && meta.Name + " " + meta.Version == nameVersion) return " (" + meta.GUID + ")";
                }
            }
            catch
            {
            }
            return "";
        }

        public void Dispose()
        {
            _done = true;
        }

        // Events are told apart by identity: two events with the same text are both kept.
        private sealed class SameObject : IEqualityComparer<object>
        {
            public new bool Equals(object a, object b) { return ReferenceEquals(a, b); }
            public int GetHashCode(object o) { return RuntimeHelpers.GetHashCode(o); }
        }
    }
}
