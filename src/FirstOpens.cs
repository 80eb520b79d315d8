/*
 * Hooks three of the game's window methods with Harmony and times each call from its prefix to its
 * postfix. Each open is recorded with its kind and whether it is the first of that kind this
 * session and since the last login. An open waits in a pending list until Frame has run three
 * times, keeping the largest frame time it saw. Done then appends it to a CSV and keeps it for
 * Rows, which compares each kind's first open with the median of its later ones. All hooks share
 * one start timestamp and a depth counter, so nested calls are timed from the outermost prefix.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace ValPerfMonitor;

/// <summary>
/// Times the first time each window opens, which is often a hitch of its own and is otherwise only
/// visible as a tooltip in a frame graph ("frame 0.69 s, all of it unattributed").
/// </summary>
internal static class FirstOpens
{
    public sealed class Open
    {
        public string Kind;
        public double SessionSeconds;
        public double CallMs;  // the visible-flip method's own time
        public float FrameMs;  // the frame it happened in
        public bool FirstThisSession;  // nothing had opened this kind before, in this whole session
        public bool FirstSinceLogin;   // nothing had opened this kind since the last login
        /// <summary>
        /// The number of Frame calls since the open was recorded. At 3 the open is finished.
        /// </summary>
        public int FramesSeen;
    }

    public sealed class Row
    {
        public string Kind;
        public Open First;
        public List<Open> Later = new();

        /// <summary>
        /// The first open plus the later ones.
        /// </summary>
        public int Count => 1 + Later.Count;
        /// <summary>
        /// NaN when there are no later opens, because Median returns NaN for an empty set.
        /// </summary>
        public double LaterMedianFrameMs => Median(Later.Select(o => (double)o.FrameMs));
        public double LaterMedianCallMs => Median(Later.Select(o => o.CallMs));
    }

    private static readonly List<Open> _all = new();
    /// <summary>
    /// Opens still collecting frame times. They move to _all once FramesSeen reaches 3.
    /// </summary>
    private static readonly List<Open> _pending = new();
    private static readonly HashSet<string> _seen = new();
    /// <summary>
    /// Cleared by OnLogin, so the next open of each kind counts as first since login again.
    /// </summary>
    private static readonly HashSet<string> _seenSinceLogin = new();

    private static long _callStart;
    /// <summary>
    /// Only the outermost call, going from depth 0 to 1, sets _callStart.
    /// </summary>
    private static int _callDepth;

    private static ManualLogSource _log;
    /// <summary>
    /// Whether first_opens.csv already has its header line.
    /// </summary>
    private static bool _header;
    public static bool Active;

    public static void Attach(string harmonyId, ManualLogSource log)
    {
        _log = log;
        var harmony = new Harmony(harmonyId);
        var attached = 0;
        attached += Hook(harmony, AccessTools.Method(typeof(InventoryGui), nameof(InventoryGui.Show),
            new[] { typeof(Container), typeof(int) }), nameof(InventoryPost));
        // The map uses MapPre instead of Pre, so it also notes whether this call opens the large
        // map.
        attached += Hook(harmony, AccessTools.Method(typeof(Minimap), nameof(Minimap.SetMapMode)),
            nameof(MapPost), nameof(MapPre));
        attached += Hook(harmony, AccessTools.Method(typeof(BuildUi), nameof(BuildUi.OpenBuildMenu)), nameof(BuildPost));
        Active = attached > 0;
        if (attached < 3)
            log.LogInfo("First-open timing: " + (3 - attached) + " of the game's window methods are not as expected; those windows are not timed.");
    }

    /// <summary>
    /// Returns 1 for each hooked method and 0 for a null or failed one, so Attach can add the
    /// results and compare them with 3.
    /// </summary>
    private static int Hook(Harmony h, MethodInfo m, string post, string pre = nameof(Pre))
    {
        if (m == null) return 0;
        try
        {
            // The prefix at 800 runs before most others' and the postfix at 0 after most of them,
            // so the timed call spans their work too.
            h.Patch(m,
                prefix: new HarmonyMethod(typeof(FirstOpens), pre) { priority = Priority.First },
                postfix: new HarmonyMethod(typeof(FirstOpens), post) { priority = Priority.Last },
                finalizer: new HarmonyMethod(typeof(FirstOpens), nameof(Thrown)));
            return 1;
        }
        catch (Exception e)
        {
            _log.LogInfo("First-open timing: could not hook " + m.Name + ": " + e.Message);
            return 0;
        }
    }

    private static void Pre() { if (_callDepth++ == 0) _callStart = Stopwatch.GetTimestamp(); }

    /// <summary>
    /// A call that throws runs no postfix, so this ends it; otherwise no later open would start
    /// the clock again.
    /// </summary>
    private static void Thrown(Exception __exception) { if (__exception != null) EndCall(); }

    /// <summary>
    /// The depth never drops below zero. For example, 150,000 ticks at a frequency of 10,000,000
    /// gives 15.0 ms.
    /// </summary>
    private static double EndCall()
    {
        if (_callDepth > 0) _callDepth--;
        return (Stopwatch.GetTimestamp() - _callStart) * 1000.0 / Stopwatch.Frequency;
    }

    private static void InventoryPost(Container container)
    {
        var callMs = EndCall();
        // The game opens any of these three kinds through here; the crafting station or the
        // container's own name says which it was.
        var kind = "inventory";
        // If reading the station or the name throws, the kind stays "inventory".
        try
        {
            var cs = Player.m_localPlayer != null ? Player.m_localPlayer.GetCurrentCraftingStation() : null;
            // The crafting station is checked before the container.
            if (cs != null) kind = "crafting station " + Clean(cs.gameObject.name);
            else if (container != null) kind = "container " + Clean(container.gameObject.name);
        }
        catch { }
        Add(kind, callMs);
    }

    private static bool _mapOpening;

    /// <summary>
    /// Only a switch into Large from another mode, with the map enabled, counts. Closing the map or
    /// switching to the small map is timed but not recorded.
    /// </summary>
    private static void MapPre(Minimap __instance, Minimap.MapMode mode)
    {
        Pre();
        _mapOpening = __instance != null && mode == Minimap.MapMode.Large
                      && __instance.m_mode != Minimap.MapMode.Large && !Game.m_noMap;
    }

    private static void MapPost()
    {
        var callMs = EndCall();
        if (_mapOpening) Add("map", callMs);
        // The flag is reset, so the next SetMapMode call starts from false.
        _mapOpening = false;
    }

    private static void BuildPost() => Add("build menu", EndCall());

    /// <summary>
    /// For example, "Chest(Clone) " becomes "Chest".
    /// </summary>
    private static string Clean(string name) => (name ?? "").Replace("(Clone)", "").Trim();

    private static void Add(string kind, double callMs)
    {
        // Opens that happen while there is no local player are dropped and do not mark their kind
        // as seen.
        if (Player.m_localPlayer == null) return;
        var p = Plugin.Instance;
        // HashSet.Add returns true only the first time a kind is added, which makes each flag true
        // exactly once per set.
        var o = new Open
        {
            Kind = kind, CallMs = callMs,
            SessionSeconds = p != null ? p.SessionSeconds : 0,
            FirstThisSession = _seen.Add(kind),
            FirstSinceLogin = _seenSinceLogin.Add(kind),
        };
        _pending.Add(o);
    }

    public static void OnLogin() => _seenSinceLogin.Clear();

    /// <summary>
    /// The loop runs backwards so that RemoveAt does not skip the next item. Keeping the maximum
    /// means a hitch that lands in a following frame is still counted. For example, frames of 16,
    /// 690 and 17 ms give a FrameMs of 690.
    /// </summary>
    public static void Frame(float rawMs)
    {
        if (_pending.Count == 0) return;
        for (var i = _pending.Count - 1; i >= 0; i--)
        {
            var o = _pending[i];
            if (rawMs > o.FrameMs) o.FrameMs = rawMs;
            if (++o.FramesSeen >= 3)
            {
                _pending.RemoveAt(i);
                Done(o);
            }
        }
    }

    private static void Done(Open o)
    {
        _all.Add(o);
        var p = Plugin.Instance;
        // Without a writer the open stays in _all but is not written or logged, and the header
        // waits for the first written line.
        if (p?.Writer == null) return;
        p.Writer.Append(Path.Combine(p.SessionFolder, "first_opens.csv"),
            (_header ? "" : "time,session_s,window,frame_ms,call_ms,first_this_session,first_since_login\n")
            + $"{DateTime.Now.ToString("HH:mm:ss", Csv.Inv)},{Csv.F(o.SessionSeconds, "0.0")},{Csv.Q(o.Kind)},{Csv.F(o.FrameMs, "0.0")},{Csv.F(o.CallMs, "0.0")},{(o.FirstThisSession ? 1 : 0)},{(o.FirstSinceLogin ? 1 : 0)}\n");
        _header = true;

        // Only first-in-session opens whose frame took 50 ms or more are logged.
        if (o.FirstThisSession && o.FrameMs >= 50)
            p.Log.LogInfo($"First open of the {o.Kind}: {o.FrameMs:0} ms frame (the opening code itself {o.CallMs:0.0} ms). Later opens are compared in perf/first_opens.");
    }

    public static List<Row> Rows()
    {
        var rows = new List<Row>();
        foreach (var g in _all.GroupBy(o => o.Kind))
        {
            var list = g.ToList();
            // Falls back to the earliest open when none of the kind's opens is flagged first.
            var first = list.FirstOrDefault(o => o.FirstThisSession) ?? list[0];
            rows.Add(new Row { Kind = g.Key, First = first, Later = list.Where(o => !ReferenceEquals(o, first)).ToList() });
        }
        // Sorted by how far the first frame exceeds the later median, with 0 subtracted when there
        // are no later opens. For example, 690 against 20 gives 670.
        return rows.OrderByDescending(r => r.First.FrameMs - (double.IsNaN(r.LaterMedianFrameMs) ? 0 : r.LaterMedianFrameMs)).ToList();
    }

    /// <summary>
    /// Reopens after a relog, excluding each kind's very first open of the session.
    /// </summary>
    public static List<Open> FirstAfterRelog() =>
        _all.Where(o => o.FirstSinceLogin && !o.FirstThisSession).ToList();

    internal static double Median(IEnumerable<double> values)
    {
        var s = values.Where(v => !double.IsNaN(v)).OrderBy(v => v).ToArray();
        if (s.Length == 0) return double.NaN;
        // For example, {10, 20, 30, 40} gives (20 + 30) / 2 = 25.
        return s.Length % 2 == 1 ? s[s.Length / 2] : (s[s.Length / 2 - 1] + s[s.Length / 2]) / 2.0;
    }
}
