// Stand-in for BepInEx's BepInEx.Logging.Logger: the registry of log sources and listeners. Every
// event of a registered source is handed to every listener through LogListenerCollection.SendLogEvent.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace BepInEx.Logging
{
    public static class Logger
    {
        static readonly LogListenerCollection _listeners = new LogListenerCollection();
        static readonly List<ILogSource> _sources = new List<ILogSource>();
        static ManualLogSource _core;

        /// <summary>Everything that receives log events: the console, LogOutput.log, and any a mod adds.</summary>
        public static ICollection<ILogListener> Listeners => _listeners;

        /// <summary>A new source with that name whose events reach every listener.</summary>
        public static ManualLogSource CreateLogSource(string sourceName)
        {
            var source = new ManualLogSource(sourceName);
            AddSource(source);
            return source;
        }

        // BepInEx's own source ("BepInEx"), used by the preloader phase and the chainloader.
        internal static ManualLogSource Core
        {
            get
            {
                lock (_sources) return _core ?? (_core = CreateLogSource("BepInEx"));
            }
        }

        internal static void AddSource(ILogSource source)
        {
            lock (_sources)
            {
                if (_sources.Contains(source)) return;
                _sources.Add(source);
            }
            source.LogEvent += Forward;
        }

        internal static void RemoveSource(ILogSource source)
        {
            lock (_sources)
            {
                if (!_sources.Remove(source)) return;
            }
            source.LogEvent -= Forward;
        }

        static void Forward(object sender, LogEventArgs eventArgs)
        {
            _listeners.SendLogEvent(sender, eventArgs);
        }

        /// <summary>
        /// The listener list. Adding and removing copy the list, so an event being sent on another
        /// thread (or a listener that logs while it writes) never sees it change mid-way.
        /// </summary>
        internal sealed class LogListenerCollection : ICollection<ILogListener>
        {
            readonly object _lock = new object();
            ILogListener[] _items = new ILogListener[0];

            /// <summary>Hands one event to every listener, in the order they were added.</summary>
            [MethodImpl(MethodImplOptions.NoInlining)]
            public void SendLogEvent(object sender, LogEventArgs eventArgs)
            {
                var items = _items;
                for (int i = 0; i < items.Length; i++)
                {
                    // One failing listener must not keep the event from the others.
                    try { items[i].LogEvent(sender, eventArgs); }
                    catch { }
                }
            }

            public int Count => _items.Length;
            public bool IsReadOnly => false;

            public void Add(ILogListener item)
            {
                if (item == null) throw new ArgumentNullException(nameof(item));
                lock (_lock)
                {
                    var next = new ILogListener[_items.Length + 1];
                    Array.Copy(_items, next, _items.Length);
                    next[_items.Length] = item;
                    _items = next;
                }
            }

            public bool Remove(ILogListener item)
            {
                lock (_lock)
                {
                    int at = Array.IndexOf(_items, item);
                    if (at < 0) return false;
                    var next = new ILogListener[_items.Length - 1];
                    Array.Copy(_items, 0, next, 0, at);
                    Array.Copy(_items, at + 1, next, at, _items.Length - at - 1);
                    _items = next;
                    return true;
                }
            }

            public void Clear()
            {
                lock (_lock) _items = new ILogListener[0];
            }

            public bool Contains(ILogListener item) => Array.IndexOf(_items, item) >= 0;
            public void CopyTo(ILogListener[] array, int arrayIndex) => _items.CopyTo(array, arrayIndex);
            public IEnumerator<ILogListener> GetEnumerator() => ((IEnumerable<ILogListener>)_items).GetEnumerator();
            IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        }
    }
}
