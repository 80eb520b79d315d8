/*
 * Runs the monitor's dedicated-server side, once per frame. Tick times and guards Frame. Frame
 * measures the gap between ticks with Stopwatch, notes world saves, joins and leaves and slow
 * frames, and then triggers jobs on timers: Second builds a server.csv row every second, Players
 * every 5 s, Flush every 10 s, Network every 60 s and Summary at the configured interval.
 * Per-connection ping and traffic readings sit in the shared _watch map, which WatchPings,
 * CountTraffic, Second and Players all use. Until StartupCheck calls EndStartup, slow frames are
 * kept for the startup report; after that, CensusCheck may start a MemoryCensus, which CensusFrame
 * advances frame by frame. The constructor binds settings, Start must run before Tick does
 * anything, and Stop writes out what is pending and disposes the writer.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace ValPerfMonitor
{
    /// <summary>
    /// What the monitor does on a dedicated server. Nothing on screen and no per-object timers:
    /// findings go to CSV files and to the server's log instead.
    /// - once a second: frame rate, slow frames, world objects and their traffic, the worst ping and
    ///   send queue, garbage collections, memory and world saves (server.csv);
    /// - every 5 seconds: each connected player's ping, their traffic in and out, and the server's
    ///   own send queue to them (server_players.csv);
    /// - every slow frame, with what was going on in it (server_hitches.csv);
    /// - optionally, every minute: each network message the server handled, per name and per mod
    ///   (server_network.csv);
    /// - every 10 minutes by default: a short summary line in the server log (LogOutput.log), and
    ///   the logged errors and warnings per mod (log_errors.csv);
    /// - the startup timing (server_startup_*.csv): the server's loading steps and its slow first
    ///   frames, split by every mod's patch on them. The timers come off once startup is done;
    /// - optionally, once, after the server has been empty for 2 minutes: what keeps the server's
    ///   memory, per mod (memory_census_*.txt).
    /// </summary>
    internal sealed class ServerMode
    {
        /// <summary>
        /// Eighteen columns, in the same order as the appends in Second; a change to one must be
        /// made in the other.
        /// </summary>
        public const string RowHeader =
            "time,uptime_s,players,fps,frame_ms_avg,worst_frame_ms,slow_frames,world_objects,objects_sent_s,objects_received_s,upload_kb_s,download_kb_s,worst_ping_ms,worst_ping_player,worst_backlog_kb,gc,heap_mb,saving\n";

        /// <summary>
        /// Ten columns, matching the appends made per peer in Players.
        /// </summary>
        public const string PlayerHeader =
            "time,player,game_ping_ms,joining,to_player_kb_s,from_player_kb_s,backlog_kb,seconds_since_answer,pos_x,pos_z\n";

        /// <summary>
        /// Nine columns, matching the {0}..{8} format in Frame's hitch row; it goes in front of the
        /// first hitch row only, tracked by _hitchHeader.
        /// </summary>
        public const string HitchHeader = "time,uptime_s,frame_ms,players,world_save,world_objects,garbage_collection,asset_cleanup,player_joined_left\n";

        // Hitches this close after a player joined or left are labelled with it.
        const float JoinLeaveSeconds = 3f;
        /// <summary>
        /// Joining treats a peer as still joining for this many seconds after its PeerWatch was
        /// created, so a peer that is still loading is not reported as the worst ping.
        /// </summary>
        private const float JoinGraceSeconds = 30f;   // players still receiving the world, first ping not in yet

        /// <summary>
        /// Startup ends only after both the world being ready and the last slow frame are at least
        /// this many seconds in the past.
        /// </summary>
        private const float StartupQuietSeconds = 10f;
        /// <summary>
        /// Upper bound on startup, counted from _started, in case the world never settles.
        /// </summary>
        private const float StartupMaxSeconds = 600f;
        /// <summary>
        /// How long the server must stay empty, judged by CensusCheck, before a memory census
        /// starts.
        /// </summary>
        private const float CensusEmptySeconds = 120f;
        /// <summary>
        /// Handed to MemoryCensus as its time slice per frame; the log message calls it ms per
        /// frame.
        /// </summary>
        private const int CensusSliceMs = 30;

        /// <summary>True for a server: a batch-mode executable, or no graphics device.</summary>
        public static bool Detect()
        {
            // Any exception while reading Unity's state makes this return false, so the machine is
            // then treated as a client.
            try
            {
                return Application.isBatchMode || SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// _on is "Server logging"; when it is off, Start returns before creating _writer and the
        /// whole class stays idle.
        /// </summary>
        private readonly Plugin _plugin;
        private readonly ManualLogSource _log;
        private readonly ConfigEntry<bool> _on;
        private readonly ConfigEntry<bool> _network;
        private readonly ConfigEntry<bool> _startupSplit;
        private readonly ConfigEntry<bool> _census;
        private readonly ConfigEntry<float> _hitchMs;
        private readonly ConfigEntry<float> _summaryMinutes;
        /// <summary>
        /// Created in Start only; Tick and Stop check it for null, which makes Start the gate for
        /// all per-frame work.
        /// </summary>
        private BackgroundWriter _writer;
        private ModRegistry _registry;
        /// <summary>
        /// Created on demand in Frame once ZNet and ZRoutedRpc exist and network counting is on;
        /// while it is null, the network rows and summaries are skipped.
        /// </summary>
        private NetworkStats _net;
        private string _folder;
        private float _started;
        /// <summary>
        /// False until the first Frame; the first frame is never counted as a hitch.
        /// </summary>
        private bool _seenFrame;
        /// <summary>
        /// Times, all from Time.realtimeSinceStartup: the start of the current one-second window
        /// and the due times of the periodic jobs.
        /// </summary>
        private float _secondStart, _nextPlayers, _nextFlush, _nextNetwork, _nextSummary;
        /// <summary>
        /// The per-second window, reset by Second. _gcAt is the gen-0 collection count at the last
        /// row and _gcFrame the count at the last frame.
        /// </summary>
        private int _frames, _slow, _gcAt, _gcFrame;
        private float _frameSum, _worst;
        private float _lastNetworkAt;
        private bool _hitchHeader, _networkHeader;
        /// <summary>
        /// Per-connection ping and traffic state, keyed by the peer's ZRpc; CountTraffic removes
        /// entries whose peer has left.
        /// </summary>
        private readonly Dictionary<ZRpc, PeerWatch> _watch = new Dictionary<ZRpc, PeerWatch>();
        /// <summary>
        /// Scratch list: entries to remove are collected here first, because the dictionary cannot
        /// change while its keys are being enumerated.
        /// </summary>
        private readonly List<ZRpc> _gone = new List<ZRpc>();
        /// <summary>
        /// LastTimer and LastSince hold the previous frame's ping-field readings, so WatchPings can
        /// spot them dropping. SentAt is -1 while no ping is pending. Ping stays NaN until the
        /// first answer. FirstSeen is set when Watch creates the entry.
        /// </summary>
        private sealed class PeerWatch
        {
            public float LastTimer, LastSince, CountedAt;
            public int LastSent, LastRecv;
            public float ToKbs, FromKbs;
            public bool Counted;
            public float SentAt = -1f, Ping = float.NaN;
            public float FirstSeen = Time.realtimeSinceStartup;
        }
        private readonly StringBuilder _rows = new StringBuilder();
        private readonly StringBuilder _players = new StringBuilder();
        private readonly List<ZNetPeer> _peers = new List<ZNetPeer>();
        /// <summary>
        /// -1 means "no reading yet", so the first frame's counts set a baseline instead of
        /// counting as a join.
        /// </summary>
        private int _peerCount = -1, _playerCount = -1;
        /// <summary>
        /// Starts far in the past, so early hitches are not labelled with a join or leave.
        /// </summary>
        private float _joinLeaveAt = -100f;
        private string _joinLeave = "";
        /// <summary>
        /// The summary window: totals from every Second call since the last ResetSummary, reported
        /// by Summary.
        /// </summary>
        private int _sFrames, _sSlow, _sHitches, _sSaves, _sSeconds;
        private int _sHitchSave, _sHitchGc, _sHitchCleanup, _sHitchJoin;
        private float _sFrameSum, _sWorst, _sWorstPing;
        private string _sWorstPingPlayer = "";
        private double _sPlayers;
        private long _selfTicks;                        // Stopwatch ticks the monitor's own work took
        private float _lastSummaryAt;                    // network rates in the summary are per second since then
        private readonly Dictionary<NetworkStats.Entry, long> _netAtSummary = new Dictionary<NetworkStats.Entry, long>();  // counts at the last summary
        private bool _saving;
        /// <summary>
        /// _saveStartedAt starts at -100, so the "within 2 s of a save" test in Frame is false
        /// until a real save begins; _saveFreezeMs is the frame time of the frame in which saving
        /// was first seen.
        /// </summary>
        private float _saveStartedAt = -100f, _saveFreezeMs;

        /// <summary>
        /// True until EndStartup; while it is true, slow frames are collected for the report and
        /// CensusCheck does not run.
        /// </summary>
        private bool _inStartup = true;
        private bool _splitting;
        /// <summary>
        /// Set once, by StartupCheck, when the world, ZDOMan and ZoneSystem all exist; -1 before
        /// that.
        /// </summary>
        private float _worldReadyAt = -1f;
        private float _lastSlowAt;
        /// <summary>
        /// The Stopwatch timestamp of the previous Tick; 0 before the first, which Frame uses to
        /// spot the very first frame.
        /// </summary>
        private long _lastTick;
        /// <summary>
        /// Slow startup frames: the realtime at the end, the length in ms, and the start and end
        /// Stopwatch ticks that StartupReport later uses to split the frame into steps, plus the
        /// asset clean-up label.
        /// </summary>
        private readonly List<(float time, float ms, long start, long end, string cleanup)> _startupFrames =
            new List<(float time, float ms, long start, long end, string cleanup)>();

        /// <summary>
        /// Non-null only while a census is in progress; Frame leaves its frames out of the
        /// statistics.
        /// </summary>
        private MemoryCensus _runningCensus;
        private bool _censusDone;
        /// <summary>
        /// When the server was first seen empty, or -1 when the current empty spell has not begun
        /// or was broken.
        /// </summary>
        private float _emptySince = -1f;
        /// <summary>
        /// The Time.frameCount at which a census ended or was stopped; the next frame is still left
        /// out, because its measured gap contains the census's last slice.
        /// </summary>
        private int _censusEndedFrame = -1;

        /// <summary>
        /// Accessors for private ZRpc fields, built by Harmony's AccessTools. Safe turns a failure
        /// into null, and every user checks for null before reading.
        /// </summary>
        private static readonly AccessTools.FieldRef<ZRpc, float> SinceAnswer =
            Safe<ZRpc, float>(() => AccessTools.FieldRefAccess<ZRpc, float>("m_timeSinceLastPing"));
        private static readonly AccessTools.FieldRef<ZRpc, float> PingTimer =
            Safe<ZRpc, float>(() => AccessTools.FieldRefAccess<ZRpc, float>("m_pingTimer"));
        private static readonly AccessTools.FieldRef<ZRpc, int> SentData =
            Safe<ZRpc, int>(() => AccessTools.FieldRefAccess<ZRpc, int>("m_sentData"));
        private static readonly AccessTools.FieldRef<ZRpc, int> RecvData =
            Safe<ZRpc, int>(() => AccessTools.FieldRefAccess<ZRpc, int>("m_recvData"));
        /// <summary>
        /// The Steam connection handle on ZSteamSocket; Quality takes the Steam path only when this
        /// is non-null.
        /// </summary>
        private static readonly FieldInfo SteamCon =
            AccessTools.Field(typeof(ZSteamSocket), "m_con");

        /// <summary>
        /// Makes SteamUnavailable log once per run, however many reads fail.
        /// </summary>
        private bool _steamReported;

        /// <summary>The watch for a peer's connection, created on first sight with its current ping counters.</summary>
        private PeerWatch Watch(ZRpc rpc)
        {
            // The first sighting stores the current readings of both ping fields, so WatchPings'
            // first comparison is made against real values and not against zero.
            PeerWatch w;
            if (!_watch.TryGetValue(rpc, out w))
            {
                _watch[rpc] = w = new PeerWatch();
                if (PingTimer != null) w.LastTimer = PingTimer(rpc);
                if (SinceAnswer != null) w.LastSince = SinceAnswer(rpc);
            }
            return w;
        }

        /// <summary>
        /// Times the game's own pings: a ping goes out when the peer's ping timer drops, and it is
        /// answered when the time since the last answer drops.
        /// </summary>
        private void WatchPings(ZNet znet, float now)
        {
            // Without both fields there is no way to time pings, and every PeerWatch.Ping stays
            // NaN.
            if (PingTimer == null || SinceAnswer == null) return;
            foreach (ZNetPeer peer in znet.GetPeers())
            {
                ZRpc rpc = peer?.m_rpc;
                if (rpc == null) continue;
                PeerWatch w = Watch(rpc);
                float timer = PingTimer(rpc), since = SinceAnswer(rpc);
                // A falling ping timer starts the clock, but only while no ping is pending, so a
                // second drop before the answer does not restart it.
                if (timer < w.LastTimer && w.SentAt < 0f) w.SentAt = now;   // a ping just went out
                // An answer counts only against a pending send. For example, SentAt 100.00 and a
                // fall in the time since the answer seen at 100.08 give Ping = 80 ms; the
                // precision is limited to one frame.
                if (since < w.LastSince && w.SentAt >= 0f)
                {
                    w.Ping = (now - w.SentAt) * 1000f;                      // it was answered
                    w.SentAt = -1f;
                }
                w.LastTimer = timer;
                w.LastSince = since;
            }
        }

        /// <summary>Reads both traffic counters for every peer, once per second, and forgets peers that are gone.</summary>
        private void CountTraffic(ZNet znet, float now)
        {
            // Without both counters, ToKbs and FromKbs stay 0 and Counted stays false, so Players
            // writes NaN for traffic.
            if (SentData == null || RecvData == null) return;
            foreach (ZNetPeer peer in znet.GetPeers())
            {
                ZRpc rpc = peer?.m_rpc;
                if (rpc == null) continue;
                PeerWatch w = Watch(rpc);
                int sent = SentData(rpc), recv = RecvData(rpc);
                float dt = now - w.CountedAt;
                // The first reading only sets the baseline. Gaps of 0.1 s or less are not turned
                // into a rate, which keeps a tiny dt from inflating it.
                if (w.Counted && dt > 0.1f)
                {
                    // Rate in KB/s; for example, the sent counter going from 10240 to 61440 over 1
                    // s gives 50.0. A counter that goes down is clamped to a rate of 0.
                    w.ToKbs = Math.Max(0, sent - w.LastSent) / 1024f / dt;
                    w.FromKbs = Math.Max(0, recv - w.LastRecv) / 1024f / dt;
                }
                w.LastSent = sent;
                w.LastRecv = recv;
                w.CountedAt = now;
                w.Counted = true;
            }
            // Removal: every watched connection that no longer appears in znet.GetPeers() is
            // collected in _gone and then dropped from _watch.
            _gone.Clear();
            foreach (ZRpc rpc in _watch.Keys)
            {
                bool alive = false;
                foreach (ZNetPeer peer in znet.GetPeers()) if (peer?.m_rpc == rpc) { alive = true; break; }
                if (!alive) _gone.Add(rpc);
            }
            foreach (ZRpc rpc in _gone) _watch.Remove(rpc);
        }

        /// <summary>
        /// Connection details: for a Steam peer straight from Steam's networking sockets, otherwise
        /// from the socket itself. A failed read is noted once in the log.
        /// </summary>
        private bool Quality(ISocket socket, out float ql, out float qr, out int ping, out float outB, out float inB)
        {
            // The out values are zeroed first, so every path that returns false leaves 0 in them.
            ql = qr = outB = inB = 0f;
            ping = 0;
            try
            {
                // Steam peers are read through SteamQuality when the handle field exists; all
                // others use the socket's own GetConnectionQuality.
                if (socket is ZSteamSocket && SteamCon != null)
                    return SteamQuality(socket, out ql, out qr, out ping, out outB, out inB);
                socket.GetConnectionQuality(out ql, out qr, out ping, out outB, out inB);
                return true;
            }
            catch (Exception e)
            {
                // Any exception is reported once through SteamUnavailable and turned into false;
                // Second then ignores the ping.
                SteamUnavailable(e.GetType().Name + ": " + e.Message);
                return false;
            }
        }

        /// <summary>Says once that the Steam read is out, and the reason.</summary>
        private void SteamUnavailable(string why)
        {
            if (_steamReported) return;
            _steamReported = true;
            _log.LogInfo("Steam's connection details are not available on this server (" + why +
                "); the game's own ping and traffic per player are recorded instead.");
        }

        /// <summary>Connection details straight from Steam's networking sockets, for a dedicated server's Steam peers only.</summary>
        private bool SteamQuality(ISocket socket, out float ql, out float qr, out int ping, out float outB, out float inB)
        {
            ql = qr = outB = inB = 0f;
            ping = 0;
            // The handle is read by reflection; SteamGameServerNetworkingSockets is the
            // game-server API, and the lane count passed is 0.
            Steamworks.HSteamNetConnection con = (Steamworks.HSteamNetConnection)SteamCon.GetValue(socket);
            Steamworks.SteamNetConnectionRealTimeStatus_t status = new Steamworks.SteamNetConnectionRealTimeStatus_t();
            Steamworks.SteamNetConnectionRealTimeLaneStatus_t lanes = new Steamworks.SteamNetConnectionRealTimeLaneStatus_t();
            Steamworks.EResult r = Steamworks.SteamGameServerNetworkingSockets.GetConnectionRealTimeStatus(con, ref status, 0, ref lanes);
            // A result other than OK is noted once in the log and makes the caller ignore this
            // reading.
            if (r != Steamworks.EResult.k_EResultOK) { SteamUnavailable("Steam answered " + r); return false; }
            ql = status.m_flConnectionQualityLocal;
            qr = status.m_flConnectionQualityRemote;
            // Second uses only the ping from these outputs; the quality and byte rates are filled
            // in but not used there.
            ping = status.m_nPing;
            outB = status.m_flOutBytesPerSec;
            inB = status.m_flInBytesPerSec;
            return true;
        }

        /// <summary>A peer seen only recently, or one without a position yet, is still joining.</summary>
        private static bool Joining(ZNetPeer peer, PeerWatch w, float now)
        {
            // For example, a peer first seen at 100 s is still joining at 125 s and no longer at
            // 131 s, unless both x and z of its reference position are exactly 0.
            return now - w.FirstSeen < JoinGraceSeconds || (peer.m_refPos.x == 0f && peer.m_refPos.z == 0f);
        }

        private static int Backlog(ISocket socket)
        {
            // Any exception from the socket counts as an empty queue.
            try { return socket.GetSendQueueSize(); } catch { return 0; }
        }

        private static AccessTools.FieldRef<T, TF> Safe<T, TF>(Func<AccessTools.FieldRef<T, TF>> f)
        {
            // Any exception while building the field accessor gives null instead of stopping the
            // type's static setup.
            try { return f(); } catch { return null; }
        }

        public ServerMode(Plugin p, ConfigFile cfg, ManualLogSource log)
        {
            // Only settings are bound here; files, timers and patches wait for Start, apart from
            // the preloader copy and the load-step timers.
            _plugin = p;
            _log = log;
            _on = cfg.Bind("7 - Dedicated server", "Server logging", true,
                "On a dedicated server, write down frame rate, players' pings and traffic, slow frames and world saves once a second. Nothing else of this monitor runs on a server, apart from the startup timing below.");
            _network = cfg.Bind("7 - Dedicated server", "Count network messages per mod", true,
                "Also count every network message the server handles, per name and per mod (server_network.csv). Costs well under a millisecond per second.");
            _hitchMs = cfg.Bind("7 - Dedicated server", "Slow frame ms", 100f,
                "Server frames slower than this are listed in server_hitches.csv. Players feel a freeze when the server stops for a few hundred ms.");
            _summaryMinutes = cfg.Bind("7 - Dedicated server", "Log summary every (minutes)", 10f,
                "How often a short summary goes to the server log (LogOutput.log). 0 = only when the server shuts down.");
            _startupSplit = cfg.Bind("7 - Dedicated server", "Split startup by mod", true,
                "Time the server's loading steps and its first frames after the world loads, with every mod's patch on them, so a slow startup is explained (server_startup_*.csv and the log). The timers come off once startup is done.");

            _census = cfg.Bind("7 - Dedicated server", "Memory census when empty", false, "Once per server run, when nobody has been on for 2 minutes after startup, count what keeps the server's memory, per mod (memory_census_*.txt and the log). Off by default: it is the one heavy job here. It takes a minute or two in small slices, then times three full garbage collections (each a short freeze, with nobody on); it stops at once if a player joins and tries again later.");

            // This runs whether or not server logging is on.
            if (cfg.Bind("7 - Dedicated server", "Install the patcher if missing", true,
                "When BepInEx/patchers has no ValPerfMonitor.Preloader.dll, write the copy this plugin carries there (it works from the next restart). It keeps past session logs and times startup per mod.").Value)
                PreloaderInstall.EnsureOnServer(log);

            // LoadSteps.Attach runs only when both logging and the startup split are on; the
            // frame-step timers are added later, in Start.
            if (_on.Value && _startupSplit.Value)
                LoadSteps.Attach("valheimmods.ValPerfMonitor.loadsteps", log);
        }

        /// <summary>Sets up the server's files and the startup timing; one-off setup and logging only.</summary>
        public void Start()
        {
            // Returning here leaves _writer null, so Tick and Stop do nothing for the whole run.
            if (!_on.Value) { _log.LogInfo("Dedicated server: server logging is off (setting \"Server logging\")."); return; }
            // One folder per server run, named from the local start time; the CSV files are all
            // written into it.
            _folder = Path.Combine(Paths.BepInExRootPath, "ValPerfMonitor",
                "server_" + DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss", Csv.Inv));
            SessionCheck.RememberFolder(_folder);
            _writer = new BackgroundWriter(_log);
            _registry = new ModRegistry(60);
            _registry.LoadPlugins(typeof(Plugin).Assembly);
            float now = Time.realtimeSinceStartup;
            _started = _secondStart = now;
            // The first players' row is due 5 s after start, the first flush after 10 s, the first
            // network row after 60 s and the first summary after SummarySeconds().
            _nextPlayers = now + 5f;
            _nextFlush = now + 10f;
            _nextNetwork = (_lastNetworkAt = now) + 60f;
            _nextSummary = now + SummarySeconds();
            _lastSummaryAt = now;
            // Both GC baselines start at the current gen-0 count, so the first row's gc column
            // counts only collections made after Start.
            _gcFrame = _gcAt = GC.CollectionCount(0);
            AssetCleanup.Attach("valheimmods.ValPerfMonitor.assetcleanup", _log);
            if (_startupSplit.Value)
            {
                try
                {
                    // The guard is primed before LoadPatches gets it. Any failure in this block
                    // leaves _splitting false, so EndStartup later skips the report and the
                    // detach.
                    SafetyGuard guard = new SafetyGuard(Path.Combine(Paths.BepInExRootPath, "ValPerfMonitor"), _log);
                    guard.Prime();
                    LoadSteps.AttachFrameSteps("valheimmods.ValPerfMonitor.serverframes", _log);
                    LoadPatches.Init("valheimmods.ValPerfMonitor.loadpatches", "valheimmods.ValPerfMonitor", _registry, guard, _log);
                    LoadPatches.Arm(false);
                    _splitting = true;
                }
                catch (Exception ex) { _log.LogWarning("Startup timing could not be set up: " + ex.Message); }
            }
            // Write is used here for the headers; Flush later adds rows with Append.
            _writer.Write(Path.Combine(_folder, "server.csv"), RowHeader);
            _writer.Write(Path.Combine(_folder, "server_players.csv"), PlayerHeader);
            _log.LogInfo("Dedicated server: logging frame rate, players' connections and slow frames once a second (no mod timing on a server" + (_splitting ? " after startup" : "") +
                "). Files: " + _folder);
            _log.LogInfo("  The server runs at most " + (Application.targetFrameRate <= 0 ?
                "as fast as it can (no cap set yet; the game sets 30 FPS once loaded)" : Application.targetFrameRate + " FPS") +
                ": at that cap it is keeping up; slow frames are what players feel.");
        }

        /// <summary>Seconds between summary lines in the server log, "Log summary every (minutes)"; 0 makes it "only when the server shuts down".</summary>
        private float SummarySeconds()
        {
            // 0 or less gives float.MaxValue, which Frame's time never reaches, so a summary then
            // comes only from Stop.
            if (_summaryMinutes.Value <= 0f) return float.MaxValue;
            // Values under 1 minute become 1 minute: 0.5 gives 60 s, and the default 10 gives 600
            // s.
            return Mathf.Max(1f, _summaryMinutes.Value) * 60f;
        }

        /// <summary>Runs once per frame on a dedicated server; the time it takes is counted as the monitor's own.</summary>
        public void Tick()
        {
            // Null until Start has run with logging on.
            if (_writer == null) return;
            long start = Stopwatch.GetTimestamp();
            // An exception in Frame is logged at debug level only; the next frame tries again.
            try { Frame(start); }
            catch (Exception e) { _log.LogDebug("Server logging: " + e.Message); }
            // Adds up the monitor's own time for the next summary line; ResetSummary sets it back
            // to 0.
            _selfTicks += Stopwatch.GetTimestamp() - start;
        }

        private void Frame(long tick)
        {
            // The frame time is the gap between the starts of consecutive Ticks: timestamps
            // Stopwatch.Frequency / 20 apart give 50 ms.
            long prev = _lastTick;
            _lastTick = tick;
            float now = Time.realtimeSinceStartup;
            ZNet znet = ZNet.instance;
            // NetworkStats is set up on the first frame on which the game's networking objects
            // exist, and once only, since _net stays set.
            if (_net == null && _network.Value && znet != null && ZRoutedRpc.instance != null)
            {
                _net = new NetworkStats(_registry, _log, false);
                _net.Recording = true;
                _net.Attach(new Harmony("valheimmods.ValPerfMonitor.servernet"));
            }
            if (znet != null) WatchPings(znet, now);
            float msFrame = prev > 0 ? (float)((tick - prev) * 1000d / Stopwatch.Frequency)
                                     : Time.unscaledDeltaTime * 1000f; // very first one: 0 would skew the fps average
            // Time.frameCount minus one, compared against _censusEndedFrame. For example, a census
            // ending at frameCount 500 also leaves out the next frame, whose gap still holds the
            // last slice.
            int frame = Time.frameCount - 1;
            int gc = GC.CollectionCount(0);
            // A gen-0 count that changed since the previous frame means a collection ran within
            // this frame's gap.
            bool gcHitch = gc != _gcFrame;
            _gcFrame = gc;
            bool censusFrame = _runningCensus != null || frame <= _censusEndedFrame;   // the census's own frames are left out

            if (!censusFrame)
            {
                _frames++;
                _frameSum += msFrame;
                if (msFrame > _worst) _worst = msFrame;
            }

            bool saving = znet != null && znet.IsSaving();
            // On the change to saving, the start time and that frame's time are noted as the
            // freeze, and the save is counted; the change back logs both.
            if (saving && !_saving) { _saveStartedAt = now; _saveFreezeMs = msFrame; _sSaves++; }
            else if (!saving && _saving)
            {
                _log.LogInfo($"World save: the server stood still for {_saveFreezeMs:0} ms, then wrote the file in the background for {now - _saveStartedAt:0.0} s.");
            }
            _saving = saving;

            int peers = znet != null ? znet.GetPeers().Count : 0;
            int players = znet != null ? znet.GetNrOfPlayers() : 0;
            // Any change in the peer or player count is a join or leave; "joined" wins if either
            // count grew.
            if (_peerCount >= 0 && (peers != _peerCount || players != _playerCount))
            {
                _joinLeaveAt = now;
                _joinLeave = peers > _peerCount || players > _playerCount ? "joined" : "left";
            }
            _peerCount = peers;
            _playerCount = players;

            bool first = !_seenFrame;
            _seenFrame = true;
            // A slow frame needs a previous frame to measure from, so the first frame is skipped,
            // and census frames are skipped too.
            if (msFrame >= _hitchMs.Value && !first && !censusFrame)
            {
                _slow++;
                _sHitches++;
                bool duringSave = saving || now - _saveStartedAt < 2f; // saving may already read false after a long stall
                // With a previous tick, the clean-up label is looked up over that tick range; on
                // the first frame only, by frame number.
                string cleanup = prev > 0 ? AssetCleanup.Label(prev, tick) : AssetCleanup.Label(frame);
                string joinLeave = now - _joinLeaveAt <= JoinLeaveSeconds ? _joinLeave : "";
                if (duringSave) _sHitchSave++;
                if (gcHitch) _sHitchGc++;
                if (cleanup.Length > 0) _sHitchCleanup++;
                if (joinLeave.Length > 0) _sHitchJoin++;
                int objects = ZDOMan.instance != null ? ZDOMan.instance.NrOfObjects() : -1;
                // The header is attached to the first hitch row only, so the file is created only
                // when a slow frame happens.
                _writer.Append(Path.Combine(_folder, "server_hitches.csv"), (_hitchHeader ? "" : HitchHeader) +
                    string.Format("{0},{1},{2},{3},{4},{5},{6},{7},{8}\n", DateTime.Now.ToString("HH:mm:ss", Csv.Inv), Csv.F(now - _started, "0.0"), Csv.F(msFrame, "0"), players,
                        duringSave ? "yes" : "", objects, gcHitch ? "yes" : "", cleanup, joinLeave));
                _hitchHeader = true;

                // During startup a freeze of 1 s or more gets a short line only; the breakdown
                // comes from StartupReport when startup ends.
                if (msFrame >= 1000 && _inStartup)
                    _log.LogInfo($"Server froze for {msFrame / 1000:0.0} s while starting up (split into its loading steps once startup is done).");
                else if (msFrame >= 1000)
                {
                    List<string> causes = new List<string>(3);
                    if (duringSave) causes.Add("world save");
                    if (cleanup.Length > 0) causes.Add("the game's asset clean-up");
                    if (gcHitch) causes.Add("a garbage collection ran in it");
                    if (joinLeave.Length > 0) causes.Add("a player " + joinLeave);
                    _log.LogInfo($"Server froze for {msFrame / 1000:0.0} s" + (causes.Count > 0 ? " (" + string.Join(", ", causes.ToArray()) + ")" : "") + $" with {players} players on.");
                }
                // Slow startup frames are kept with their tick range for StartupReport, and each
                // one restarts the quiet period that StartupCheck waits for.
                if (_inStartup)
                {
                    _lastSlowAt = now;
                    if (prev > 0) _startupFrames.Add((now, msFrame, prev, tick, cleanup));
                }
            }
            AssetCleanup.Frame(msFrame, frame, prev, tick);
            // Both checks, like Second, run once a second. They must come before Second, because
            // Second moves _secondStart to now.
            if (_inStartup && now - _secondStart >= 1f) StartupCheck(znet, now);
            if (!_inStartup && now - _secondStart >= 1f) CensusCheck(znet, now);
            // Advances an active census every frame, so its slices run at frame rate.
            if (_runningCensus != null) CensusFrame();

            // Each job checks its own due time, so several can run in the same frame.
            if (now - _secondStart >= 1f) Second(znet, now);
            if (now >= _nextPlayers) { _nextPlayers = now + 5f; Players(znet); }
            if (now >= _nextFlush) Flush(now);
            if (_net != null && now >= _nextNetwork) Network(now);
            if (now >= _nextSummary) Summary(now);
        }

        /// <summary>Per-second work: server frame stats, peer traffic and pings, then one row for server.csv.</summary>
        private void Second(ZNet znet, float now)
        {
            _secondStart = now;
            int players = 0, objects = -1, sentZdos = 0, recvZdos = 0;
            float up = 0f, down = 0f, worstPing = 0f, worstBacklog = 0f;
            string worstPlayer = "";
            if (znet != null)
            {
                players = znet.GetNrOfPlayers();
                // Traffic counters are read once a second, here, and the rates are computed from
                // them; the same call removes the watches of peers that have left.
                CountTraffic(znet, now);
                _peers.Clear();
                _peers.AddRange(znet.GetPeers());
                foreach (ZNetPeer peer in _peers)
                {
                    // Peers that are not ready, or have no socket or connection, add nothing to
                    // any column.
                    if (peer == null || !peer.IsReady() || peer.m_socket == null || peer.m_rpc == null) continue;
                    PeerWatch w = Watch(peer.m_rpc);
                    // Bytes per second, summed over peers and turned back into KB/s when the row
                    // is written.
                    up += w.ToKbs * 1024f;
                    down += w.FromKbs * 1024f;
                    float ping = w.Ping;        // the game's own number
                    int serverPing; float ql, qr, outB, inB;
                    // The socket's ping is used only while the game's own is still NaN, and only
                    // if it is positive.
                    if (float.IsNaN(ping) && Quality(peer.m_socket, out ql, out qr, out serverPing, out outB, out inB) && serverPing > 0)
                        ping = serverPing;      // no game reading yet: the socket's
                    // Joining peers are left out of the worst ping, though their traffic and send
                    // queue still count.
                    if (!float.IsNaN(ping) && ping > worstPing && !Joining(peer, w, now)) { worstPing = ping; worstPlayer = peer.m_playerName ?? ""; }
                    worstBacklog = Math.Max(worstBacklog, Backlog(peer.m_socket));
                }
            }
            ZDOMan zdoMan = ZDOMan.instance;
            if (zdoMan != null)
            {
                objects = zdoMan.NrOfObjects();
                sentZdos = zdoMan.GetSentZDOs();
                recvZdos = zdoMan.GetRecvZDOs();
            }
            int gc = GC.CollectionCount(0);

            _rows.Append(DateTime.Now.ToString("HH:mm:ss", Csv.Inv)); _rows.Append(',');
            _rows.Append(Csv.F(now - _started, "0")); _rows.Append(',');
            _rows.Append(players); _rows.Append(',');
            // Frame rate from the window's frames: 30 frames adding up to 1000 ms give 30.0 FPS
            // and 33.3 ms on average. If every frame was left out, both columns get NaN.
            _rows.Append(Csv.F(_frameSum > 0 ? 1000.0 * _frames / _frameSum : double.NaN, "0.0")); _rows.Append(',');
            _rows.Append(Csv.F(_frames > 0 ? _frameSum / _frames : double.NaN, "0.0")); _rows.Append(',');
            _rows.Append(Csv.F(_worst, "0")); _rows.Append(',');
            _rows.Append(_slow); _rows.Append(',');
            _rows.Append(objects); _rows.Append(',');
            _rows.Append(sentZdos); _rows.Append(',');
            _rows.Append(recvZdos); _rows.Append(',');
            _rows.Append(Csv.F(up / 1024f, "0.0")); _rows.Append(',');
            _rows.Append(Csv.F(down / 1024f, "0.0")); _rows.Append(',');
            _rows.Append(Csv.F(worstPing, "0")); _rows.Append(',');
            _rows.Append(Csv.Q(worstPlayer)); _rows.Append(',');
            _rows.Append(Csv.F(worstBacklog / 1024f, "0.0")); _rows.Append(',');
            // Gen-0 collections since the previous row; _gcAt moves on just below.
            _rows.Append(gc - _gcAt); _rows.Append(',');
            // The managed heap from GC.GetTotalMemory without forcing a collection, in MB.
            _rows.Append(Csv.F(GC.GetTotalMemory(false) / 1048576.0, "0"));
            _rows.Append(',');
            _rows.Append(_saving ? "yes" : "");
            _rows.Append('\n');
            _gcAt = gc;

            // Adds this second's window to the summary totals before clearing it; _sPlayers sums
            // the player counts, so Summary can divide by _sSeconds to get an average.
            _sSeconds++;
            _sFrames += _frames;
            _sFrameSum += _frameSum;
            _sSlow += _slow;
            _sPlayers += players;
            if (_worst > _sWorst) _sWorst = _worst;
            if (worstPing > _sWorstPing) { _sWorstPing = worstPing; _sWorstPingPlayer = worstPlayer; }
            _frames = 0;
            _frameSum = 0f;
            _worst = 0f;
            _slow = 0;
        }

        /// <summary>One row per connected peer for server_players.csv.</summary>
        private void Players(ZNet znet)
        {
            // Without ZNet no rows are written.
            if (znet == null) return;
            string time = DateTime.Now.ToString("HH:mm:ss", Csv.Inv);
            foreach (ZNetPeer peer in znet.GetPeers())
            {
                if (peer == null || !peer.IsReady() || peer.m_socket == null) continue;
                // Errors are swallowed per peer, so the other peers still get their rows.
                try
                {
                    float since = SinceAnswer != null && peer.m_rpc != null ? SinceAnswer(peer.m_rpc) : float.NaN;
                    PeerWatch w = peer.m_rpc != null ? Watch(peer.m_rpc) : null;
                    Vector3 pos = peer.m_refPos;
                    _players.Append(time); _players.Append(',');
                    _players.Append(Csv.Q(peer.m_playerName ?? "")); _players.Append(',');
                    // Only the game's own ping is written here, NaN until the first answer; the
                    // socket's ping is not used in this file.
                    _players.Append(Csv.F(w != null ? w.Ping : double.NaN, "0")); _players.Append(',');
                    _players.Append(w != null && Joining(peer, w, Time.realtimeSinceStartup) ? "yes" : ""); _players.Append(',');
                    // Traffic is NaN until CountTraffic has read this connection once.
                    _players.Append(Csv.F(w != null && w.Counted ? w.ToKbs : double.NaN, "0.0")); _players.Append(',');
                    _players.Append(Csv.F(w != null && w.Counted ? w.FromKbs : double.NaN, "0.0")); _players.Append(',');
                    _players.Append(Csv.F(Backlog(peer.m_socket) / 1024.0, "0.0")); _players.Append(',');
                    _players.Append(Csv.F(since, "0.0")); _players.Append(',');
                    _players.Append(Csv.F(pos.x, "0")); _players.Append(',');
                    _players.Append(Csv.F(pos.z, "0"));
                    _players.Append('\n');
                }
                catch { }
            }
        }

        /// <summary>Writes accumulated rows to the server folder; no-op when both buffers are empty.</summary>
        private void Flush(float now)
        {
            // Scheduled before the writes, so an empty flush still waits another 10 s.
            _nextFlush = now + 10f;
            // Each buffer goes to the writer as a string and is then cleared by setting its Length
            // to 0.
            if (_rows.Length > 0) { _writer.Append(Path.Combine(_folder, "server.csv"), _rows.ToString()); _rows.Length = 0; }
            if (_players.Length > 0) { _writer.Append(Path.Combine(_folder, "server_players.csv"), _players.ToString()); _players.Length = 0; }
        }

        /// <summary>Every network message handled since the last row, per name and per mod; server_network_summary.csv holds the totals.</summary>
        private void Network(float now)
        {
            // Summary also calls this, which moves the next row 60 s on from that moment.
            _nextNetwork = now + 60f;
            _net.NameFromCode(now);
            string rows = _net.IntervalRows(DateTime.Now.ToString("HH:mm:ss", Csv.Inv) + "," + Csv.F(now - _started, "0") + ",",
                Math.Max(1f, now - _lastNetworkAt));
            _lastNetworkAt = now;
            if (rows.Length > 0)
            {
                // The interval header is renamed to uptime_s, because the second column written
                // here is time since Start.
                _writer.Append(Path.Combine(_folder, "server_network.csv"), (_networkHeader ? "" :
                    NetworkStats.IntervalHeader.Replace("session_s", "uptime_s")) + rows);
                _networkHeader = true;
            }
            // Rewritten whole: its columns mirror the mod registry, which on a server only fills as
            // mods land after startup, so an earlier header would lack them.
            _writer.Write(Path.Combine(_folder, "server_network_summary.csv"), _net.SummaryCsv(now - _started));
        }

        /// <summary>Short summary line in the server log (at the summary interval, or on shutdown).</summary>
        private void Summary(float now)
        {
            // Rescheduled first, so an empty window is skipped without being logged.
            _nextSummary = now + SummarySeconds();
            if (_sSeconds == 0) return;  // nothing happened
            // Writes the network files first, so they match the moment of the summary.
            if (_net != null) Network(now);
            double minutes = _sSeconds / 60.0;
            double self = _selfTicks * 1000.0 / Stopwatch.Frequency;
            string since = _sSeconds < 60 ? _sSeconds + " s" : minutes.ToString("0") + " min";
            // For example, 600 counted seconds give "last 10 min"; the average players is the sum
            // of the per-second counts divided by the number of seconds.
            _log.LogInfo("Server, last " + since + ": " +
                (_sPlayers / _sSeconds).ToString("0.0") + " players, " +
                (_sFrameSum > 0 ? (1000.0 * _sFrames / _sFrameSum).ToString("0") : "0") + " FPS, worst frame " + _sWorst.ToString("0") + " ms, " +
                _sHitches + " frames over " + _hitchMs.Value.ToString("0") + " ms" + HitchCauses() +
                ", " + _sSaves + " world saves" +
                (_sWorstPing > 0 ? ", worst ping " + _sWorstPing.ToString("0") + " ms (" + _sWorstPingPlayer + ")" : "") + ".");
            if (_net != null)
            {
                // This window's doers, by how many of their calls happened in it.
                double seconds = Math.Max(1f, now - _lastSummaryAt);
                // Calls made in this window: the current totals minus the snapshot taken by
                // ResetSummary, with entries that are new since then counted from 0. The top three
                // come by count, with ties broken by name, and rates are per second since
                // _lastSummaryAt.
                var doers = _net.Entries.Select(e => new
                {
                    Entry = e,
                    Calls = e.SentCalls + e.RecvCalls - (_netAtSummary.TryGetValue(e, out long at) ? at : 0)
                }).Where(x => x.Calls > 0).OrderByDescending(x => x.Calls).ThenBy(x => x.Entry.Name).Take(3).ToList();
                if (doers.Count > 0)
                    _log.LogInfo("  Busiest network messages: " + string.Join(", ", doers.Select(x =>
                        x.Entry.Name + " (" + (x.Calls / seconds).ToString("0.0") + "/s" +
                        (x.Entry.Owner.Length > 0 ? ", " + x.Entry.Owner : "") + ")").ToArray()));
            }
            // Self time as ms per minute and as a percentage: 1200 ms over 600 s gives 2.0 ms per
            // minute and 0.200%.
            _log.LogInfo("  This monitor used " + (self / minutes).ToString("0.0") + " ms per minute of the server's time (" +
                (self / (_sSeconds * 10.0)).ToString("0.000") + "% of it). Files: " + _folder);
            LogWatch watch = LogWatch.Instance;
            // log_errors.csv is rewritten whole from LogWatch's counts, and only once there is at
            // least one error or warning.
            if (watch != null && watch.Errors + watch.Warnings > 0)
                _writer.Write(Path.Combine(_folder, "log_errors.csv"), watch.Csv(_registry));
            ResetSummary(now);
        }

        /// <summary>What the summary window's slow frames had in them, " (...)" or "".</summary>
        private string HitchCauses()
        {
            // A hitch can have several causes, so these counts can add up to more than _sHitches.
            if (_sHitches == 0) return "";
            List<string> causes = new List<string>(3);
            if (_sHitchSave > 0) causes.Add(_sHitchSave + " in world saves");
            if (_sHitchCleanup > 0) causes.Add(_sHitchCleanup + " in the game's asset clean-up");
            if (_sHitchGc > 0) causes.Add(_sHitchGc + " with a garbage collection");
            if (_sHitchJoin > 0) causes.Add(_sHitchJoin + " as a player joined or left");
            return causes.Count > 0 ? " (" + string.Join(", ", causes.ToArray()) + ")" : "";
        }

        void StartupCheck(ZNet znet, float now)
        {
            // The world counts as "open" when the world, the object manager and the zone system are
            // all there; a quiet spell after that, or the first player, or 10 minutes, ends startup.
            if (_worldReadyAt < 0f && znet != null && ZNet.World != null && ZDOMan.instance != null && ZoneSystem.instance != null)
                _worldReadyAt = now;

            string why = null;
            // The tests are in order: a player ends startup at once; otherwise the quiet spell;
            // otherwise the 10-minute cap. For example, ready at 40 s with the last slow frame at
            // 45 s ends at the first check at or after 55 s.
            if (znet != null && znet.GetNrOfPlayers() > 0) why = "a player joined";
            else if (_worldReadyAt >= 0f && now - _worldReadyAt >= StartupQuietSeconds && now - _lastSlowAt >= StartupQuietSeconds)
                why = "world loaded and running smoothly";
            else if (now - _started >= StartupMaxSeconds) why = "still not settled after " + (StartupMaxSeconds / 60f).ToString("0") + " min";
            if (why != null) EndStartup(now, why);
        }

        /// <summary>Starts once, when nobody has been on for a while after startup; the census runs in small time slices.</summary>
        void CensusCheck(ZNet znet, float now)
        {
            // Only one census at a time, and none after one has finished.
            if (!_census.Value || _censusDone || _runningCensus != null || znet == null) return;
            // "Empty" also needs no world save and no asset clean-up running, so the census does
            // not overlap either.
            bool empty = znet.GetPeers().Count == 0 && !znet.IsSaving() && AssetCleanup.Current == null;
            if (!empty) { _emptySince = -1f; return; }             // busy world: start the wait over
            // The first empty check only starts the clock; the census begins at the first check
            // 120 s or more later.
            if (_emptySince < 0f) { _emptySince = now; return; }
            if (now - _emptySince < CensusEmptySeconds) return;
            _runningCensus = new MemoryCensus(CensusSliceMs, _registry);
            _log.LogInfo("Memory census started (nobody on): counting what keeps the server's memory, " + CensusSliceMs + " ms per frame; it stops if a player joins.");
        }

        /// <summary>Counts _runningCensus's next time slice, writes the folder's memory_census_*.txt once it finishes.</summary>
        void CensusFrame()
        {
            MemoryCensus c = _runningCensus;
            ZNet znet = ZNet.instance;
            // Any peer, even one still joining, stops the census at once.
            if (znet != null && znet.GetPeers().Count > 0)        // someone woke the world up
            {
                c.Abort();
                _runningCensus = null;
                _censusEndedFrame = Time.frameCount;
                // _censusDone stays false, so a stopped census can start again after another full
                // empty spell.
                _emptySince = -1f;                                // a later empty spell may ask again
                _log.LogInfo("Memory census stopped: a player is connecting. It tries again once the server has been empty for " + (CensusEmptySeconds / 60f).ToString("0") + " minutes.");
                return;
            }
            c.Tick();
            if (!c.Done) return;
            _runningCensus = null;
            _censusEndedFrame = Time.frameCount;
            // A finished census, even one that ended with an error, is not run again this server
            // run.
            _censusDone = true;
            if (c.Error != null) { _log.LogInfo("Memory census: " + c.Error); return; }
            string file = Path.Combine(_folder, "memory_census_" + DateTime.Now.ToString("HH-mm-ss", Csv.Inv) + ".txt");
            _writer.Write(file, c.Text());
            _log.LogInfo("Server memory census (nobody on):");
            // The log gets the first six lines; the file holds the full text.
            foreach (string line in c.Plain().Take(6)) _log.LogInfo("  " + line);
            _log.LogInfo("  Full list: " + file);
        }

        /// <summary>Finishes the startup timing - writes the loading steps and the slow frames, then takes the timers off.</summary>
        void EndStartup(float now, string why)
        {
            // Cleared first, so Frame stops collecting slow startup frames and CensusCheck may run
            // from the next second.
            _inStartup = false;
            long end = Stopwatch.GetTimestamp();
            int hitched = _startupFrames.Count;
            float worst = hitched > 0 ? _startupFrames.Max(f => f.ms) : 0f;
            _log.LogInfo($"Server startup: ready {now:0} s after launch ({why}); {hitched} frames over {_hitchMs.Value:0} ms" +
                (hitched > 0 ? $", longest {worst / 1000f:0.0} s" : "") + ". Startup is left out of the summaries below.");
            // The report and the detach happen only if Start set up the startup timing.
            if (_splitting)
            {
                try { StartupReport(end, now); }
                catch (Exception e) { _log.LogWarning("Startup timing report failed: " + e.Message); }
                // The patches are disarmed before the frame steps are detached, so nothing
                // triggers them in between.
                LoadPatches.Disarm(LoadSteps.FrameStepMethods); // the steps detach below; their patches must stop triggering
                LoadSteps.DetachFrameSteps(_log);
                _splitting = false;
            }
            _startupFrames.Clear();
            // Summary counters and the summary timer restart here, so the first summary covers
            // only time after startup.
            ResetSummary(now);                      // the first summary counts from after startup only
            _nextSummary = now + SummarySeconds();
        }

        void StartupReport(long end, float now)
        {
            string time = DateTime.Now.ToString("HH:mm:ss", Csv.Inv);
            // From tick 0 to now: the whole startup, per step and per mod's patch.
            var steps = LoadSteps.Summarize(0, end);
            var mods = LoadPatches.Summarize(0, end);
            Plugin.LogSteps(_log, "Startup steps", steps, mods);
            _writer.Write(Path.Combine(_folder, "server_startup_steps.csv"),
                "phase,time,step,calls,seconds\n" + LoadTimes.StepsCsv("server startup", time, steps, now));
            if (mods.Count > 0)
                _writer.Write(Path.Combine(_folder, "server_startup_step_mods.csv"),
                    "phase,time,step,mod,calls,seconds\n" + LoadPatches.Csv("server startup", time, mods));
            // The per-frame CSV exists only if a slow startup frame had a previous tick to measure
            // from.
            if (_startupFrames.Count == 0) return;

            var csv = new StringBuilder("uptime_s,frame_ms,step,mod,seconds\n");
            foreach (var f in _startupFrames)
            {
                double inSteps = 0;
                // Only the step and patch time that fell inside this frame's tick range.
                var ownSteps = LoadSteps.Summarize(f.start, f.end);
                var ownMods = LoadPatches.Summarize(f.start, f.end);
                foreach (var s in ownSteps) inSteps += s.Seconds;
                // For example, a 2500 ms frame with 1.8 s in timed steps leaves 0.7 s outside;
                // this is clamped at 0 if the steps add up to more than the frame.
                double outside = Math.Max(0, f.ms / 1000.0 - inSteps);   // between the timed steps: Unity, mods' own Update, coroutines
                string t = Csv.F(f.time - _started, "0.0"), ms = Csv.F(f.ms, "0");
                foreach (var s in ownSteps) csv.Append(t).Append(',').Append(ms).Append(',')
                    .Append(Csv.Q(s.Label)).Append(",,").Append(Csv.F(s.Seconds, "0.000")).Append('\n');
                foreach (var m in ownMods) csv.Append(t).Append(',').Append(ms).Append(',')
                    .Append(Csv.Q(m.step)).Append(',').Append(Csv.Q(m.mod)).Append(',').Append(Csv.F(m.selfSeconds, "0.000")).Append('\n');
                // The frame's time outside the timed steps: the asset clean-up, or Unity, mods'
                // own Update and coroutines.
                string phase = f.cleanup == "yes" ? "Outside the timed steps (the game's asset clean-up ran in this frame)" : "Outside the timed steps (Unity, mods' own Update and coroutines)";
                csv.Append(t).Append(',').Append(ms).Append(',').Append(Csv.Q(phase)).Append(",,").Append(Csv.F(outside, "0.000")).Append('\n');
                // Frames of 1 s or more also go to the log, with the first four steps of at least
                // 0.05 s and the first five mods' patches of at least 0.05 s, in the order
                // Summarize gives them.
                if (f.ms >= 1000)
                {
                    var top = ownSteps.Where(s => s.Seconds >= 0.05).Take(4);
                    string named = string.Join(", ", top.Select(s => s.Label + " " + s.Seconds.ToString("0.0") + " s").ToArray());
                    string outsideWhat = f.cleanup == "yes" ? "the game's asset clean-up ran in this frame (Resources.UnloadUnusedAssets)" : "Unity, mods' own Update and coroutines";
                    _log.LogInfo($"  Frame of {f.ms / 1000f:0.0} s, {f.time:0} s after launch: " + (named.Length > 0 ? named + "; " : "") +
                        $"outside the timed steps {outside:0.0} s ({outsideWhat}).");
                    var slow = ownMods.Where(m => m.selfSeconds >= 0.05).Take(5).ToList();
                    if (slow.Count > 0)
                        _log.LogInfo("     mods' patches in it: " + string.Join(", ", slow.Select(m => m.mod + " " + m.selfSeconds.ToString("0.00") + " s (" + m.step + ")").ToArray()));
                }
            }
            _writer.Write(Path.Combine(_folder, "server_startup_frames.csv"), csv.ToString());
            _log.LogInfo("  Slow startup frames split up: " + Path.Combine(_folder, "server_startup_frames.csv"));
        }

        /// <summary>Clears the summary counters for the window just reported.</summary>
        void ResetSummary(float now)
        {
            // Snapshots every network entry's call total, so the next summary can take
            // differences.
            _lastSummaryAt = now;
            if (_net != null) foreach (NetworkStats.Entry e in _net.Entries) _netAtSummary[e] = e.SentCalls + e.RecvCalls;
            _sFrames = _sSlow = _sHitches = _sSaves = _sSeconds = 0;
            _sHitchSave = _sHitchGc = _sHitchCleanup = _sHitchJoin = 0;
            _sFrameSum = _sWorst = _sWorstPing = 0f;
            _sPlayers = 0;
            _sWorstPingPlayer = "";
            // The monitor's own time is also counted per window.
            _selfTicks = 0;
        }

        /// <summary>On shutdown: stops the census, ends startup if still running, writes pending rows and a last summary.</summary>
        public void Stop()
        {
            // With no writer, Start never ran with logging on, and there is nothing to close.
            if (_writer == null) return;
            try
            {
                float now = Time.realtimeSinceStartup;
                // The census is stopped before EndStartup, Flush and Summary run, so none of them
                // sees it running.
                if (_runningCensus != null) { _runningCensus.Abort(); _runningCensus = null; }
                // A startup cut short by shutdown still gets its report and its timers removed.
                if (_inStartup) EndStartup(now, "the server shut down before startup was done");
                Flush(now);
                // Summary runs directly, whatever its schedule, and returns early if no second was
                // counted since the last one.
                Summary(now);
            }
            catch (Exception e) { _log.LogDebug("Server logging: " + e.Message); }
            // Runs even if the steps above threw.
            _writer.Dispose();
        }
    }
}
