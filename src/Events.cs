using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.Profiling;

namespace ValPerfMonitor
{
    // A timeline of things that happened during play: logins, logouts, teleports, season changes
    // and bridge commands. A performance change regularly turns out to be caused by something that
    // was NOT in the mod list (a login, a teleport, switching seasons), and without dates those alone
    // make nothing visible.
    internal static class Events
    {
        /// <summary>
        /// One timeline entry. SessionSeconds goes into the CSV. At is real time since startup,
        /// which Recent uses to measure how long ago the entry happened.
        /// </summary>
        public struct Ev
        {
            public double SessionSeconds;
            public float At;
            public string Kind;
            public string Detail;
        }

        /// <summary>
        /// When the list reaches this size, the oldest fifth (1000 entries) is dropped in one go
        /// rather than one entry per event.
        /// </summary>
        const int Max = 5000;
        static readonly List<Ev> _all = new List<Ev>();
        static bool _headerWritten;
        /// <summary>Entries trimmed so far; cursors count them too, so they stay valid after a trim.</summary>
        static int _dropped;

        public static int Count => _dropped + _all.Count;

        public static void Mark(string kind, string detail)
        {
            var p = Plugin.Instance;
            var ev = new Ev { SessionSeconds = p != null ? p.SessionSeconds : 0, At = Time.realtimeSinceStartup, Kind = kind, Detail = detail ?? "" };
            if (_all.Count >= Max) { _all.RemoveRange(0, Max / 5); _dropped += Max / 5; }    // keep the most recent 4000
            _all.Add(ev);
            if (p?.Writer != null && p.SessionFolder != null)
            {
                var path = Path.Combine(p.SessionFolder, "events.csv");
                var sb = new System.Text.StringBuilder();
                // The header is written only by the first event that reaches a writer. Later
                // events only append rows.
                if (!_headerWritten) sb.Append("time,session_s,kind,detail,recording\n");
                // Kind is written unquoted, so it must not contain a comma. The recording column
                // stays empty while no recording is running.
                sb.Append(DateTime.Now.ToString("HH:mm:ss", Csv.Inv)).Append(',').Append(Csv.F(ev.SessionSeconds, "0.0")).Append(',').Append(kind).Append(',').Append(Csv.Q(ev.Detail)).Append(',')
                  .Append(p.Current != null ? p.Current.Number.ToString(Csv.Inv) : "").Append('\n');
                p.Writer.Append(path, sb.ToString());
                _headerWritten = true;
            }
        }

        public static string Label(Ev e) => e.Detail.Length > 0 ? e.Kind + " " + e.Detail : e.Kind;

        // "something just changed" for the attribution in the statistics.
        public static string Since(ref int from)
        {
            // A cursor on entries trimmed since starts from the first kept entry.
            int i = Math.Max(0, from - _dropped);
            if (i == _all.Count) return "";
            // At most ten labels are listed and the rest are counted. With from = 3 and 18 events,
            // entries 3 to 12 are listed, then "+5 more", and from becomes 18.
            var text = string.Join("; ", _all.Skip(i).Take(10).Select(Label).ToArray());
            if (_all.Count - i > 10) text += $"; +{_all.Count - i - 10} more";
            from = Count;
            return text;
        }

        /// <summary>
        /// Looks only at the newest event. It returns null, and kind stays null, when there is none
        /// or it is older than the given number of seconds.
        /// </summary>
        public static string Recent(float now, float seconds, out string kind)
        {
            kind = null;
            if (_all.Count == 0) return null;
            var e = _all[_all.Count - 1];
            if (now - e.At > seconds) return null;
            kind = e.Kind;
            return $"after {Label(e)} ({(now - e.At).ToString("0.0", Csv.Inv)} s)";
        }

        /// <summary>
        /// Asking for more than are stored returns all of them.
        /// </summary>
        public static List<Ev> Last(int n) => _all.Skip(Math.Max(0, _all.Count - n)).ToList();

        // ---- reading the bridge ------------------------------------------------------------

        // Whether the bridge worked in a frame is read from its own bookkeeping (its LastWorkFrame
        // field) when it has one; otherwise from whether its execution queue held work when its
        // Update ran.
        static Func<bool> _queueEmpty;
        // Bridge commands taken into the timeline, with the bridge's own name for the call being made.
        static readonly ConcurrentQueue<string> _bridgeNames = new ConcurrentQueue<string>();
        static string _lastBridge = "";
        static bool _bridgeFrame;
        static AccessTools.FieldRef<int> _lastWorkFrame;
        /// <summary>
        /// Per thread, because the bridge call can run on any thread and the depth counts nesting
        /// on one thread.
        /// </summary>
        [ThreadStatic] static int _callDepth;

        // Only the outermost call on a thread is named; nested calls are not counted again.
        static void CallPrefix(string name) { if (_callDepth++ == 0 && name != null) _bridgeNames.Enqueue(name); }
        /// <summary>
        /// The finalizer runs even when the call throws, so the depth returns to zero. The check
        /// keeps it from going below zero.
        /// </summary>
        static void CallFinalizer() { if (_callDepth > 0) _callDepth--; }

        // Within MainThreadDispatcher.Update: was real work done this frame (a command ran or went out)?
        static void DispatchPrefix() { try { if (_queueEmpty != null && !_queueEmpty()) _bridgeFrame = true; } catch { _queueEmpty = null; } }

        // True when the bridge worked this frame; also moves the bridge's named calls into the timeline.
        public static bool TakeBridgeFrame(out string name)
        {
            // Names are collected on a concurrent queue and only turned into events here, so the
            // event list is touched only by the caller of this method. The last name is kept
            // across frames.
            while (_bridgeNames.TryDequeue(out var n)) { _lastBridge = n; Mark("bridge", n); }
            name = _lastBridge;
            if (_lastWorkFrame == null)
            {
                // The flag is cleared when read, so one frame's work is reported once.
                bool worked = _bridgeFrame;
                _bridgeFrame = false;
                return worked;
            }
            // If the field cannot be read, the field is dropped and later calls use the flag
            // instead.
            try { return _lastWorkFrame() == Time.frameCount; } catch { _lastWorkFrame = null; return false; }
        }

        /// <summary>
        /// Returns false only when the bridge or its dispatcher and registry are not loaded. Once
        /// they are found it returns true, even if nothing could be patched.
        /// </summary>
        public static bool WatchBridge(Harmony harmony, ManualLogSource log)
        {
            // Search the loaded assemblies for it instead of relying on a type name that is resolvable at once.
            var asm = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == "ValAgentBridge");
            if (asm == null) return false;

            var dispatcher = asm.GetType("ValAgentBridge.MainThreadDispatcher");
            // The bridge's own command registry (lib.gab).
            var toolRegistry = dispatcher == null ? null
                : AppDomain.CurrentDomain.GetAssemblies()
                    .Select(a => { try { return a.GetType("Lib.GAB.Tools.ToolRegistry"); } catch { return null; } })
                    .FirstOrDefault(t => t != null);
            if (toolRegistry == null || dispatcher == null) return false;

            try
            {
                // Only the (string, object) overload is patched.
                var call = AccessTools.Method(toolRegistry, "CallToolAsync", new[] { typeof(string), typeof(object) });
                var workField = AccessTools.Field(dispatcher, "LastWorkFrame");
                // A bridge that keeps the frame it last worked in as a static field; use it when present.
                if (call != null && workField != null && workField.IsStatic && workField.FieldType == typeof(int))
                {
                    _lastWorkFrame = AccessTools.StaticFieldRefAccess<int>(workField);
                    harmony.Patch(call,
                        prefix: new HarmonyMethod(typeof(Events), nameof(CallPrefix)),
                        finalizer: new HarmonyMethod(typeof(Events), nameof(CallFinalizer)));
                    return true;
                }

                var update = AccessTools.Method(dispatcher, "Update");
                var qField = AccessTools.Field(dispatcher, "ExecutionQueue");
                // The field must be static and of type ConcurrentQueue<Action>. Anything else
                // counts as missing.
                var queue = qField != null && qField.IsStatic ? qField.GetValue(null) as ConcurrentQueue<Action> : null;
                if (call == null || update == null || queue == null)
                {
                    log.LogInfo("ValAgentBridge is not as expected: its commands are not labelled or left out of captures.");
                    return true;
                }
                // The lambda keeps the queue object read here. It does not read the field again.
                _queueEmpty = () => queue.IsEmpty;
                harmony.Patch(call,
                    prefix: new HarmonyMethod(typeof(Events), nameof(CallPrefix)),
                    finalizer: new HarmonyMethod(typeof(Events), nameof(CallFinalizer)));
                harmony.Patch(update, prefix: new HarmonyMethod(typeof(Events), nameof(DispatchPrefix)));
            }
            catch (Exception e) { log.LogInfo("ValAgentBridge commands are not labelled: " + e.Message); }
            return true;
        }

        // ---- watching the world ------------------------------------------------------------

        static bool _inWorld, _teleporting;
        static float _nextSeasonPoll;
        // Seasonality is read by name over reflection; no hard dependency (it may not be installed).
        static ConfigEntryBase _season;
        static FieldInfo _seasonField;
        static bool _seasonLooked;
        static string _seasonValue;

        // Notes logins, logouts and teleports; season changes once a second.
        public static void Poll()
        {
            var player = Player.m_localPlayer;
            bool inWorld = player != null && ZNetScene.instance != null;
            if (inWorld != _inWorld)
            {
                _inWorld = inWorld;
                // The local player becoming null also covers death, so a logout event may be a
                // death.
                Mark(inWorld ? "login" : "logout", inWorld ? "entered the world" : "left the world (logout or death)");
                // Runs only on entering the world, not on leaving it.
                if (inWorld) FirstOpens.OnLogin();
            }

            bool teleporting = false;
            // If the call throws, the player counts as not teleporting.
            try { teleporting = inWorld && player.IsTeleporting(); } catch { }
            // The game goes through IsTeleporting during portals and plain far teleports alike.
            if (teleporting && !_teleporting) Mark("teleport", "teleport or portal");
            _teleporting = teleporting;

            float now = Time.realtimeSinceStartup;
            // Everything below runs at most once a second.
            if (now < _nextSeasonPoll) return;
            _nextSeasonPoll = now + 1f;
            string value;
            if (!_seasonLooked && inWorld)
            {
                // The lookup is tried only once, the first time the player is in the world. If
                // Seasonality is missing then, it is not looked for again.
                _seasonLooked = true;
                try
                {
                    // Look Seasonality up by its plugin GUID.
                    if (Chainloader.PluginInfos.TryGetValue("RustyMods.Seasonality", out var info) && info.Instance != null)
                    {
                        // The running season is a static field of the class; preferred over the configuration when present.
                        _seasonField = info.Instance.GetType().Assembly.GetType("Seasonality.SeasonTime", false)?.GetField("m_currentSeason", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                        // Find the entry through its config definition.
                        _season = info.Instance.Config.FirstOrDefault(kv => kv.Key.Section == "1 - Settings" && kv.Key.Key == "Season").Value;
                    }
                }
                catch { }
            }
            if (_season == null && _seasonField == null) return;
            // The static field wins over the configuration entry. A failed read drops both, and
            // seasons are no longer watched.
            try { value = (_seasonField != null ? _seasonField.GetValue(null) : _season.BoxedValue)?.ToString(); }
            catch { _season = null; _seasonField = null; return; }
            // The first reading only sets the baseline and makes no event.
            if (_seasonValue != null && value != _seasonValue) Mark("season", "change to " + value + " (Seasonality)");
            _seasonValue = value;
        }
    }
}
