/*
 * GameContext reads scene, position, biome, weather, player count and world object counts from
 * game singletons and from private fields reached through Harmony field references. Sample
 * refreshes these values and ToCsv writes them as a row matching CsvHeader. Every read is guarded,
 * so a missing singleton or field gives an empty string or -1 instead of an exception.
 * GarbageConfidence estimates the game's garbage rate from heap growth per frame. It combines that
 * rate with per-source times from the last Timing or Trace capture to judge whether the garbage
 * charged to a source is more than it could have picked up by chance.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace ValPerfMonitor;

/// <summary>
/// A snapshot of the player's situation and world size, shown in the panel and written to every
/// frame log so each measurement can be read next to what made it.
/// </summary>
internal sealed class GameContext
{
    public string Scene = "";
    public bool InWorld;

    public string Biome = "";
    public string Weather = "";
    public float X, Z;
    public float DayFraction;
    public int Players;
    public bool IsServer;

    /// <summary>
    /// A value of -1 means unknown and is written as an empty CSV cell by N.
    /// </summary>
    public int Zdos = -1;
    public int Instances = -1;       // ZNetViews loaded near the player
    public int Characters = -1;
    public int PiecesNearby = -1;    // build pieces within 50 m: the visible building's size
    public int WearNTear = -1;       // piece-tracking components in the whole world
    /// <summary>
    /// A one-line summary rebuilt at the end of every Sample.
    /// </summary>
    public string Short { get; private set; } = "";

    /// <summary>
    /// A buffer reused for each piece count and cleared before and after use.
    /// </summary>
    private readonly List<Piece> _pieces = new();

    /// <summary>
    /// Each reference is null when its field cannot be found, and every use checks for null first.
    /// </summary>
    private static readonly AccessTools.FieldRef<ZNetScene, Dictionary<ZDO, ZNetView>> SceneInstances =
        Safe(() => AccessTools.FieldRefAccess<ZNetScene, Dictionary<ZDO, ZNetView>>("m_instances"));
    private static readonly AccessTools.FieldRef<ZDOMan, Dictionary<ZDOID, ZDO>> ZdosById =
        Safe(() => AccessTools.FieldRefAccess<ZDOMan, Dictionary<ZDOID, ZDO>>("m_objectsByID"));
    private static readonly AccessTools.FieldRef<List<WearNTear>> AllWearNTear =
        Safe(() => AccessTools.StaticFieldRefAccess<List<WearNTear>>(AccessTools.Field(typeof(WearNTear), "s_allInstances")));

    /// <summary>
    /// Any exception during the field lookup gives null instead of stopping type initialization.
    /// </summary>
    private static T Safe<T>(Func<T> f) where T : class { try { return f(); } catch { return null; } }

    /// <summary>
    /// Objects loaded here, as the game's own scene instance dictionary counts them.
    /// </summary>
    public static int LoadedObjects()
    {
        var zns = ZNetScene.instance;
        if (zns == null || SceneInstances == null) return -1;
        try { return SceneInstances(zns).Count; } catch { return -1; }
    }

    /// <summary>
    /// The loaded instances of one prefab.
    /// </summary>
    public static List<GameObject> LoadedOfPrefab(int hash)
    {
        // Entries with a null ZDO or view are skipped, and the list is empty when the scene or the
        // field reference is missing.
        var list = new List<GameObject>();
        var zns = ZNetScene.instance;
        if (zns == null || SceneInstances == null) return list;
        foreach (var kv in SceneInstances(zns))
            if (kv.Key != null && kv.Value != null && kv.Key.GetPrefab() == hash)
                list.Add(kv.Value.gameObject);
        return list;
    }

    /// <summary>
    /// Only a full sample walks the pieces within 50 m. Without full, PiecesNearby keeps its last
    /// value while a player exists, and becomes -1 when there is none.
    /// </summary>
    public void Sample(bool full)
    {
        try { Scene = SceneManager.GetActiveScene().name; } catch { Scene = ""; }

        var p = Player.m_localPlayer;
        InWorld = p != null;

        try
        {
            var znet = ZNet.instance;
            IsServer = znet != null && znet.IsServer();
            // Players is 0 when there is no ZNet.
            Players = znet != null ? znet.GetNrOfPlayers() : 0;
        }
        catch { }

        if (p != null)
        {
            var pos = p.transform.position;
            X = pos.x;
            Z = pos.z;
            try { Biome = p.GetCurrentBiome().ToString(); } catch { Biome = ""; }
        }
        else
        {
            Biome = "";
            // Position and biome are cleared when there is no player.
            X = Z = 0;
        }

        // Wind and rain change cloth simulation and particles without anything else on the screen moving.
        try
        {
            var env = EnvMan.instance;
            // Weather is empty when there is no EnvMan or no current environment.
            Weather = env != null ? env.GetCurrentEnvironment()?.m_name ?? "" : "";
            DayFraction = env != null ? env.GetDayFraction() : 0;
        }
        catch { }

        // Loaded ZDOs: the world's size as the game sees it. Only Sample(true) walks the nearby pieces.
        try { Instances = ZNetScene.instance != null && SceneInstances != null ? SceneInstances(ZNetScene.instance).Count : -1; }
        catch { Instances = -1; }
        // The world's ZDO count comes from the ZDOMan dictionary keyed by ZDOID.
        try { Zdos = ZDOMan.instance != null && ZdosById != null ? ZdosById(ZDOMan.instance).Count : -1; }
        catch { Zdos = -1; }
        try { Characters = Character.GetAllCharacters().Count; } catch { Characters = -1; }
        try { WearNTear = AllWearNTear != null ? AllWearNTear().Count : -1; } catch { WearNTear = -1; }

        if (full && p != null)
        {
            try
            {
                _pieces.Clear();
                Piece.GetAllPiecesInRadius(p.transform.position, 50f, _pieces);
                PiecesNearby = _pieces.Count;
                _pieces.Clear();
            }
            catch { PiecesNearby = -1; }
        }
        else if (p == null)
            PiecesNearby = -1;

        // For example, "Meadows, 1200 objects loaded, 340 pieces within 50 m, 3 players". Outside
        // a world it shows the scene name, or "loading" when the name is empty.
        Short = InWorld
            ? $"{Biome}, {Instances} objects loaded{(PiecesNearby >= 0 ? $", {PiecesNearby} pieces within 50 m" : "")}"
              + (Players > 1 ? $", {Players} players" : "")
            : (Scene.Length > 0 ? Scene : "loading");
    }

    /// <summary>
    /// The column order must match ToCsv.
    /// </summary>
    public const string CsvHeader =
        "scene,in_world,pos_x,pos_z,biome,weather,day_fraction,players,is_server,zdos,instances,characters,pieces_within_50m,building_pieces_loaded";

    /// <summary>
    /// Position and day fraction are blank outside a world. The invariant culture keeps a decimal
    /// point, so decimals never add a comma to the row; for example, X = 123.6 is written as "124".
    /// </summary>
    public string ToCsv()
    {
        var inv = CultureInfo.InvariantCulture;
        return string.Join(",",
            Csv.Q(Scene), InWorld ? "1" : "0",
            InWorld ? X.ToString("0", inv) : "", InWorld ? Z.ToString("0", inv) : "",
            Csv.Q(Biome), Csv.Q(Weather),
            InWorld ? DayFraction.ToString("0.00", inv) : "",
            Players.ToString(inv), IsServer ? "1" : "0",
            N(Zdos), N(Instances), N(Characters), N(PiecesNearby), N(WearNTear));
    }

    /// <summary>
    /// Negative values, meaning unknown, become empty cells.
    /// </summary>
    private static string N(int v) => v >= 0 ? v.ToString(CultureInfo.InvariantCulture) : "";
}

internal static class GarbageConfidence
{
    public const string Exact = "exact";
    public const string Real = "likely real";
    public const string Noise = "could be noise";
    public const string Unchecked = "unchecked (no Timing capture yet)";
    public const string Measured = "measured";

    /// <summary>
    /// Charged garbage must be at least 3 times the chance estimate to count as likely real.
    /// </summary>
    private const double RealRatio = 3;

    /// <summary>
    /// 0 until a Timing or Trace capture has been taken.
    /// </summary>
    public static int TimingCapture { get; private set; }

    /// <summary>
    /// Milliseconds per frame for each source, indexed by source id. It is empty until TakeTiming
    /// runs, so NoiseKb returns NaN until then.
    /// </summary>
    private static double[] _msPerFrame = Array.Empty<double>();

    /// <summary>
    /// For example, 2,048,000 bytes over 1000 ms gives 2 KB/ms. The value is NaN until a frame that
    /// grew the heap has been recorded.
    /// </summary>
    public static double KbPerMs => _ms > 0 ? _bytes / 1024 / _ms : double.NaN;

    /// <summary>
    /// Captures in other modes and captures with no frames are ignored. Negative self times are
    /// clamped to 0, converted with ValuePerRaw, and divided by the frame count.
    /// </summary>
    public static void TakeTiming(Capture c)
    {
        if (c.Mode != CaptureMode.Timing && c.Mode != CaptureMode.Trace) return;
        var frames = c.Stats.TotFrames;
        if (frames == 0) return;
        var ms = new double[Probe.SourceCount];
        for (var i = 0; i < ms.Length; i++)
            ms[i] = Math.Max(0, Probe.SourceSelf[i]) * c.Stats.ValuePerRaw / frames;
        _msPerFrame = ms;
        TimingCapture = c.Number;
    }

    /// <summary>
    /// -1 means there is no baseline yet, so the first frame after a reset only sets one.
    /// </summary>
    private static long _prevHeap = -1;
    private static double _bytes, _ms;

    public static void ResetRate()
    {
        _prevHeap = -1;
        _bytes = _ms = 0;
    }

    /// <summary>
    /// One frame's garbage: the heap size change is negative when a collection freed more than the frame
    /// allocated, so only the frames that grew it count, with the time they took.
    /// </summary>
    public static void Frame(bool use, float rawMs)
    {
        // If GetTotalMemory throws, the frame is skipped and the baseline is kept. When use is
        // false the baseline still moves, so the next used frame covers only one frame of change.
        // For example, growing from 100 MB to 101 MB in a 16 ms frame adds 1 MB and 16 ms, while a
        // drop to 60 MB adds nothing.
        long heap;
        try { heap = GC.GetTotalMemory(false); } catch { return; }
        if (use && _prevHeap >= 0 && heap >= _prevHeap)
        {
            _bytes += heap - _prevHeap;
            _ms += rawMs;
        }
        _prevHeap = heap;
    }

    /// <summary>What that much garbage was likely to have picked up by chance while it ran.</summary>
    public static double NoiseKb(int sourceId) =>
        sourceId >= 0 && sourceId < _msPerFrame.Length && !double.IsNaN(KbPerMs)
            ? _msPerFrame[sourceId] * KbPerMs
            : double.NaN;

    /// <summary>
    /// The checks run in order: any mode other than Allocations, then an exact counter, then
    /// unknown noise, then the ratio. For example, 4 KB charged against 1 KB of noise is at least 3
    /// times, so likely real; 2 KB is could be noise.
    /// </summary>
    public static string Verdict(CaptureMode mode, double chargedKb, double noiseKb)
    {
        if (mode != CaptureMode.Allocations) return Measured;
        if (AllocCounter.Exact) return Exact;
        if (double.IsNaN(noiseKb)) return Unchecked;
        return chargedKb >= RealRatio * noiseKb ? Real : Noise;
    }

    public static string ForSource(CaptureMode mode, int id, double chargedKb) =>
        Verdict(mode, chargedKb, NoiseKb(id));

    public static string ForMod(CaptureMode mode, IEnumerable<SourceInfo> sources, double chargedKb)
    {
        // The noise value passed here is never used, because Verdict returns before reaching it.
        if (mode != CaptureMode.Allocations || AllocCounter.Exact) return Verdict(mode, chargedKb, 0);
        var noise = 0.0;
        var any = false;
        foreach (var s in sources)
        {
            var n = NoiseKb(s.Id);
            if (!double.IsNaN(n)) { noise += n; any = true; }
        }
        // Noise is summed over the sources that have an estimate. If no source has one, the result
        // is Unchecked.
        return Verdict(mode, chargedKb, any ? noise : double.NaN);
    }

    public static string Explain => AllocCounter.Exact
        ? "Garbage numbers are exact on this runtime."
        : $"Garbage numbers are estimates: the counter also sees other threads' garbage. '{Real}' = at least {RealRatio:0}x more than it could have picked up by " +
          "chance while running (its own time per frame from the last Timing capture x the game's total garbage rate); " +
          $"'{Noise}' = not clearly above that; confirm a game method with perf/alloc_check before fixing it.";
}
