/*
 * Watches a client's connection to a multiplayer server once per frame and turns it into CSV files
 * and log summaries. Frame notices connecting, disconnecting or switching servers and calls
 * BeginVisit and EndVisit, which reset and close the per-visit totals. In between, Frame times
 * game-level pings by watching two private timers on the server's ZRpc. Once a second, Second
 * samples the socket, object counts and frame times into a buffered row. A ping left unanswered
 * for over a second opens a hitch, which EndHitch classifies when the answer arrives; rows go to
 * connection.csv every ten seconds, and a visit of at least ten sampled seconds adds one line to
 * server_visits.csv.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace ValPerfMonitor
{
    /// <summary>How the connection to a multiplayer server is doing: pings, how long the server takes to
    /// answer, the quality of the connection, what is being sent and received, and how much time is lost to
    /// stalls. Everything sent to the server is limited by Valheim's own backlog (10 240 bytes by
    /// default, more with the Network Tweaks mod).</summary>
    internal sealed class ServerLink
    {
        /// <summary>
        /// Used whenever the other plugin's settings are absent, switched off, unreadable or not a
        /// positive number.
        /// </summary>
        private const int VanillaBacklogLimit = 10240;
        /// <summary>
        /// Compared with the socket's send queue size each second; it is reread on every new visit,
        /// so a change in the other plugin's settings takes effect at the next connection.
        /// </summary>
        public int BacklogLimit { get; private set; } = VanillaBacklogLimit;

        /// <summary>
        /// Set by the constructor, so it refers to the most recently created instance.
        /// </summary>
        public static ServerLink Instance;

        /// <summary>
        /// Column names for connection.csv, one row per sampled second; the values appended in
        /// Second must stay in this order.
        /// </summary>
        public const string RowHeader =
            "time,session_s,players,network_ping_ms,game_ping_ms,server_delay_ms,quality_local,quality_remote,upload_kb_s,download_kb_s,upload_backlog_kb,world_objects_sent_s,world_objects_received_s,objects_nearby,objects_mine,objects_other_players,creatures_nearby,creatures_mine,fps,worst_frame_ms,context\n";

        /// <summary>
        /// Column names for server_hitches.csv, one row per finished hitch, in the order EndHitch
        /// writes them.
        /// </summary>
        public const string HitchHeader =
            "time,session_s,seconds_without_answer,likely_cause,network_ping_ms,worst_quality_local,worst_quality_remote,download_kb_s,players,context\n";

        /// <summary>
        /// Column names for server_visits.csv, one row per visit, matching the order of the values
        /// joined in EndVisit.
        /// </summary>
        public const string VisitHeader =
            "session,joined,server,minutes,players_avg,network_ping_avg_ms,network_ping_p95_ms,game_ping_avg_ms,game_ping_p95_ms,server_delay_avg_ms,server_delay_p95_ms,hitches,hitches_server,hitches_connection,longest_hitch_s,quality_local_avg,quality_remote_avg,upload_kb_s_avg,download_kb_s_avg,upload_backed_up_pct,world_objects_received_s_avg,objects_mine_pct,creatures_mine_pct,join_s\n";

        /// <summary>
        /// Buffers connection.csv rows between flushes; Flush empties it after each write.
        /// </summary>
        private readonly StringBuilder _rows = new StringBuilder();
        private readonly ManualLogSource _log;

        /// <summary>
        /// Whether each CSV header has been written. These are never reset, so each header goes out
        /// once for the life of this object, not once per visit.
        /// </summary>
        private bool _rowHeader, _hitchHeader;
        private float _nextFlush;

        /// <summary>
        /// True between BeginVisit and EndVisit.
        /// </summary>
        public bool Connected;
        public string Server = "";
        public DateTime Joined;

        /// <summary>
        /// The server peer's RPC object seen at the start of the visit; a different one in a later
        /// frame counts as a new visit.
        /// </summary>
        private ZRpc _rpc;
        private ISocket _socket;
        /// <summary>
        /// Read access to private ZRpc timers; null if the field lookup fails, in which case game
        /// pings and hitches are simply not measured.
        /// </summary>
        private static readonly AccessTools.FieldRef<ZRpc, float> PingTimer =
            Safe(() => AccessTools.FieldRefAccess<ZRpc, float>("m_pingTimer"));
        private static readonly AccessTools.FieldRef<ZRpc, float> SinceAnswer =
            Safe(() => AccessTools.FieldRefAccess<ZRpc, float>("m_timeSinceLastPing"));
        /// <summary>
        /// The scene's table of loaded objects, read by CountOwners; null if not found, which
        /// leaves the object counts unset.
        /// </summary>
        private static readonly AccessTools.FieldRef<ZNetScene, Dictionary<ZDO, ZNetView>> Instances =
            Safe(() => AccessTools.FieldRefAccess<ZNetScene, Dictionary<ZDO, ZNetView>>("m_instances"));
        /// <summary>
        /// Turns any exception thrown while binding a field into null, so a missing field never
        /// stops the static initialiser.
        /// </summary>
        private static AccessTools.FieldRef<TO, TF> Safe<TO, TF>(Func<AccessTools.FieldRef<TO, TF>> f)
        { try { return f(); } catch { return null; } }
        /// <summary>
        /// Timer values from the previous frame; a drop from one frame to the next is what marks a
        /// ping being sent or answered.
        /// </summary>
        private float _lastTimer, _lastSince;
        /// <summary>
        /// -1 means no ping is pending; _gamePing holds the slowest ping answered in the current
        /// second, or NaN if none was.
        /// </summary>
        private float _pingSentAt = -1f, _gamePing = float.NaN;
        /// <summary>
        /// Start of the current one-second sampling window, with the frame counts and times
        /// gathered in it.
        /// </summary>
        private float _secondStart;
        private int _frames;
        private float _worstFrame, _frameSum;

        /// <summary>
        /// Upload is the watch for the current visit and is null when none is running; LastUpload
        /// keeps the latest one after the visit ends.
        /// </summary>
        public UploadWatch Upload, LastUpload;
        /// <summary>
        /// Times of the next upload.csv rewrite and the next loaded-object count.
        /// </summary>
        private float _nextUploadCsv, _nextUploadCount;

        /// <summary>
        /// Finds the send backlog limit in the other plugin's config. Both switches must read
        /// exactly "On" and the batch size must parse to a positive integer: "20480" gives 20 KB,
        /// while "0" or "abc" falls back to 10 240. Any exception also returns the default.
        /// </summary>
        private static int ReadBacklogLimit()
        {
            try
            {
                if (!Chainloader.PluginInfos.TryGetValue("org.bepinex.plugins.network", out var info) || info.Instance == null)
                    return VanillaBacklogLimit;
                var cfg = info.Instance.Config;
                // Returns the setting's value as text, or null if the key is not bound, so a
                // missing key fails the "On" checks.
                string Get(string section, string key)
                {
                    var def = new ConfigDefinition(section, key);
                    return cfg.ContainsKey(def) ? cfg[def].BoxedValue?.ToString() : null;
                }
                if (Get("1 - General", "Enable Networking Improvements") != "On" ||
                    Get("2 - ZDO Sending", "Increase Batch Size") != "On")
                    return VanillaBacklogLimit;
                return int.TryParse(Get("2 - ZDO Sending", "Batch Size"), out int v) && v > 0 ? v : VanillaBacklogLimit;
            }
            catch { return VanillaBacklogLimit; }
        }

        /// <summary>
        /// Only stores the logger; nothing is measured until Frame sees a connected server peer.
        /// </summary>
        public ServerLink(ManualLogSource log) { _log = log; Instance = this; }

        /// <summary>
        /// Called every frame. It does nothing while this is not a connected client; otherwise it
        /// keeps the visit state current, adds the frame to the second's statistics, times game
        /// pings and runs the periodic jobs when they come due.
        /// </summary>
        public void Frame(Plugin p)
        {
            ZNet znet = ZNet.instance;
            ZNetPeer peer = null;
            try
            {
                // Only a fully connected client has a server peer to watch; on a host or while
                // connecting, the peer stays null. Exceptions are swallowed, so a half-torn-down
                // network object only ends the visit.
                if (znet != null && !znet.IsServer() && ZNet.GetConnectionStatus() == ZNet.ConnectionStatus.Connected)
                    peer = znet.GetServerPeer();
            }
            catch { }

            // Losing the peer is how a disconnection is noticed; EndVisit then writes the visit's
            // results.
            if (peer == null || peer.m_rpc == null)
            {
                if (Connected) EndVisit(p, "disconnected");
                return;
            }

            float now = Time.realtimeSinceStartup;
            // A new RPC object while already connected means a reconnect or another server;
            // BeginVisit closes the old visit first.
            if (!Connected || peer.m_rpc != _rpc)
                BeginVisit(p, znet, peer, now);

            // Frame time in milliseconds, using unscaled time so time scaling does not distort it.
            _frames++;
            float frame = Time.unscaledDeltaTime * 1000f;
            _frameSum += frame;
            if (frame > _worstFrame) _worstFrame = frame;

            // Without both private timers there is no game ping and so no hitch detection; the
            // rest of the statistics still run.
            if (PingTimer != null && SinceAnswer != null)
            {
                float timer = PingTimer(_rpc);
                float since = SinceAnswer(_rpc);

                // A drop in the ping timer marks a ping being sent. Only the first drop counts
                // while a ping is still unanswered, so a later send does not shorten the measured
                // wait.
                if (timer < _lastTimer && _pingSentAt < 0) _pingSentAt = now;
                // A drop in the time-since-answer counter means an answer came in. For example, a
                // ping marked sent at 100.00 s and answered at 100.25 s gives 250 ms.
                if (since < _lastSince && _pingSentAt >= 0)
                {
                    float ping = (now - _pingSentAt) * 1000f;
                    // Keeps the slowest ping of the second, so the CSV row reports the worst case.
                    _gamePing = float.IsNaN(_gamePing) ? ping : Math.Max(_gamePing, ping);
                    // The answer ends the hitch, and the hitch's length is the whole wait: a 1.8 s
                    // wait is logged as a 1.8 s hitch.
                    if (_inHitch) EndHitch(p, ping / 1000f);
                    _pingSentAt = -1f;
                }
                _lastTimer = timer;
                _lastSince = since;
                // A wait of over one second opens a hitch. Second then gathers its worst readings
                // once a second until the answer arrives or the visit ends.
                if (!_inHitch && Waiting > 1f) _inHitch = true;
            }

            // All schedules use realtimeSinceStartup, so they keep running while game time is
            // paused or scaled.
            if (now - _secondStart >= 1f) Second(p, znet, now);
            if (now >= _nextFlush) Flush(p);
            // Loaded objects are counted every 30 seconds and upload.csv is rewritten every 60
            // seconds, first due 20 and 60 seconds into the visit.
            if (Upload != null && now >= _nextUploadCount) { _nextUploadCount = now + 30f; Upload.CountLoaded(); }
            if (Upload != null && now >= _nextUploadCsv)
            {
                _nextUploadCsv = now + 60f;
                p.Writer.Write(Path.Combine(p.SessionFolder, "upload.csv"), Upload.Csv());
            }
        }

        /// <summary>
        /// Starts a visit. It stores the peer's RPC and socket and takes the current timer values
        /// as the baseline, so a leftover value is not read as a ping. It then schedules the
        /// periodic jobs and clears every per-visit total.
        /// </summary>
        private void BeginVisit(Plugin p, ZNet znet, ZNetPeer peer, float now)
        {
            if (Connected) EndVisit(p, "server changed");
            Connected = true;
            _rpc = peer.m_rpc;
            _socket = peer.m_socket;
            _pingSentAt = -1f;
            _lastTimer = PingTimer != null ? PingTimer(_rpc) : 0f;
            _lastSince = SinceAnswer != null ? SinceAnswer(_rpc) : 0f;
            _secondStart = now;
            BacklogLimit = ReadBacklogLimit();
            // The upload watch only starts when the network option is enabled; otherwise Upload
            // stays null and all upload work is skipped.
            if (p.CfgNetwork.Value) Upload = LastUpload = UploadWatch.Start("braterix.ValPerfMonitor.upload", p.Registry, _log);
            _nextUploadCsv = now + 60f;
            _nextUploadCount = now + 20f;
            _nextOwners = now + OwnersEvery;
            _nextFlush = now + 10f;
            Joined = DateTime.Now;
            Server = JoinWatch.ServerName(peer);
            // Clearing these keeps one visit's numbers out of the next visit's averages and
            // counts.
            _netPings.Clear(); _gamePings.Clear(); _delays.Clear(); RecentHitches.Clear();
            _sumUp = _sumDown = _sumPlayers = _sumQl = _sumQr = _sumZdoRecv = _sumMinePct = _sumCreaturesMinePct = 0;
            _seconds = _qualitySeconds = _backedUp = _ownerSamples = _creatureSamples = 0;
            Hitches = HitchesServer = HitchesConnection = 0; LongestHitch = 0;
            _inHitch = false;
            _log.LogInfo("Connected to " + (Server.Length > 0 ? Server : "a server") + ": watching the connection (connection.csv in the session folder).");
        }

        /// <summary>
        /// Seconds since the pending ping was sent, or 0 when none is pending.
        /// </summary>
        public float Waiting =>
            _pingSentAt >= 0f ? Time.realtimeSinceStartup - _pingSentAt : 0f;

        /// <summary>
        /// Runs about once a second. It reads the socket, player and object counts, works out the
        /// server delay, updates the open hitch's worst readings, adds to the visit totals and
        /// appends one CSV row, then resets the per-second frame and ping figures.
        /// </summary>
        private void Second(Plugin p, ZNet znet, float now)
        {
            _secondStart = now;

            float ql = float.NaN, qr = float.NaN, up = 0f, down = 0f;
            int rtt = 0;
            // Exceptions leave the defaults: NaN quality, zero rtt and zero traffic.
            try { _socket.GetConnectionQuality(out ql, out qr, out rtt, out up, out down); } catch { }
            int backlog = 0;
            try { backlog = _socket != null ? _socket.GetSendQueueSize() : 0; } catch { }

            // Zero or negative readings become NaN, so they are treated as unknown and left out of
            // the averages.
            NetPing = rtt > 0 ? rtt : float.NaN;
            QualityLocal = ql > 0 ? ql : float.NaN;
            QualityRemote = qr > 0 ? qr : float.NaN;
            // Bytes per second become KB per second by dividing by 1024, so 51 200 B/s shows as
            // 50.0.
            UpKbs = up / 1024f;
            DownKbs = down / 1024f;
            BacklogKb = backlog / 1024f;

            try { Players = znet.GetNrOfPlayers(); } catch { }
            ZDOMan zdoman = ZDOMan.instance;
            if (zdoman != null) { ZdosSent = zdoman.GetSentZDOs(); ZdosRecv = zdoman.GetRecvZDOs(); }

            if (!float.IsNaN(_gamePing)) GamePing = _gamePing;
            // Server delay is the game ping minus the network ping, floored at 0: a 180 ms game
            // ping over a 60 ms network ping gives 120 ms. If either is unknown, the delay is NaN.
            ServerDelay = !float.IsNaN(_gamePing) && !float.IsNaN(NetPing) ? Math.Max(0, _gamePing - NetPing) : float.NaN;

            // Objects are counted every five seconds. On other seconds, -1 marks the counts as not
            // taken, and the row leaves those columns empty.
            if (now >= _nextOwners) { _nextOwners = now + OwnersEvery; CountOwners(); }
            else { Nearby = Creatures = -1; }

            // While a hitch is open, this keeps the lowest quality on each side and the highest
            // network ping, which EndHitch uses for its verdict.
            if (_inHitch)
            {
                if (!float.IsNaN(QualityLocal)) _hitchWorstLocal = float.IsNaN(_hitchWorstLocal) ? QualityLocal : Math.Min(_hitchWorstLocal, QualityLocal);
                if (!float.IsNaN(QualityRemote)) _hitchWorstRemote = float.IsNaN(_hitchWorstRemote) ? QualityRemote : Math.Min(_hitchWorstRemote, QualityRemote);
                if (!float.IsNaN(NetPing)) _hitchNetPing = Math.Max(_hitchNetPing, NetPing);
            }

            // Totals are per sampled second, so EndVisit and Summary divide by _seconds to get
            // averages. Quality sums only count seconds where both sides were known.
            _seconds++;
            if (!float.IsNaN(NetPing)) _netPings.Add(NetPing);
            if (!float.IsNaN(_gamePing)) _gamePings.Add(_gamePing);
            if (!float.IsNaN(ServerDelay)) _delays.Add(ServerDelay);
            _sumUp += UpKbs; _sumDown += DownKbs; _sumPlayers += Players; _sumZdoRecv += ZdosRecv;
            if (!float.IsNaN(QualityLocal) && !float.IsNaN(QualityRemote)) { _qualitySeconds++; _sumQl += QualityLocal; _sumQr += QualityRemote; }
            // At the default limit, a second counts as backed up when 9 216 bytes or more are
            // waiting to be sent.
            if (backlog >= BacklogLimit * 0.9) _backedUp++;

            if (!_rowHeader) { _rows.Append(RowHeader); _rowHeader = true; }
            // fps is frames over total frame time: 60 frames taking 1000 ms in all give 60. A
            // total under 1 ms is raised to 1 ms so the division never uses zero.
            _rows.Append(DateTime.Now.ToString("HH:mm:ss", Csv.Inv)).Append(',')
                 .Append(Csv.F(p.SessionSeconds, "0.0")).Append(',')
                 .Append(Players).Append(',')
                 .Append(Csv.F(NetPing, "0")).Append(',')
                 .Append(Csv.F(_gamePing, "0")).Append(',')
                 .Append(Csv.F(ServerDelay, "0")).Append(',')
                 .Append(Csv.F(QualityLocal, "0.00")).Append(',')
                 .Append(Csv.F(QualityRemote, "0.00")).Append(',')
                 .Append(Csv.F(UpKbs, "0.0")).Append(',')
                 .Append(Csv.F(DownKbs, "0.0")).Append(',')
                 .Append(Csv.F(BacklogKb, "0.0")).Append(',')
                 .Append(ZdosSent).Append(',').Append(ZdosRecv).Append(',')
                 .Append(Nearby >= 0 ? Nearby.ToString(Csv.Inv) : "").Append(',')
                 .Append(Nearby >= 0 ? Mine.ToString(Csv.Inv) : "").Append(',')
                 .Append(Nearby >= 0 ? Others.ToString(Csv.Inv) : "").Append(',')
                 .Append(Creatures >= 0 ? Creatures.ToString(Csv.Inv) : "").Append(',')
                 .Append(Creatures >= 0 ? CreaturesMine.ToString(Csv.Inv) : "").Append(',')
                 .Append(Csv.F(_frames > 0 ? 1000.0 * _frames / Math.Max(1f, _frameSum) : double.NaN, "0")).Append(',')
                 .Append(Csv.F(_worstFrame, "0")).Append(',')
                 .Append(Csv.Q(p.Context.Short)).Append('\n');

            // Resetting _gamePing here makes each row show only pings answered in that second;
            // GamePing keeps the last known value.
            _frames = 0; _frameSum = 0; _worstFrame = 0; _gamePing = float.NaN;
        }

        /// <summary>
        /// Latest object counts. A -1 in Nearby or Creatures means the last count failed or was not
        /// taken that second.
        /// </summary>
        public int Mine, Others, Nearby = -1, Creatures = -1, CreaturesMine;
        private float _nextOwners;
        /// <summary>
        /// Seconds between object counts.
        /// </summary>
        private const int OwnersEvery = 5;

        /// <summary>Counts the loaded objects by who simulates them: you, or someone else (another player, or
        /// nobody — free-floating objects nobody has picked up). Objects you own are the ones your upload has
        /// to carry.</summary>
        private void CountOwners()
        {
            // Marks the counts as unknown until they are filled in, so an exception partway
            // through leaves -1, not stale numbers.
            Nearby = Creatures = -1;
            try
            {
                ZNetScene scene = ZNetScene.instance;
                if (scene != null && Instances != null)
                {
                    int total = 0, mine = 0, others = 0;
                    foreach (var inst in Instances(scene))
                    {
                        ZDO z = inst.Key;
                        if (z == null) continue;
                        total++;
                        // Objects with no owner count toward the total but toward neither mine nor
                        // others.
                        if (z.IsOwner()) mine++;
                        else if (z.HasOwner()) others++;
                    }
                    Nearby = total; Mine = mine; Others = others;
                    // The visit's ownership share is a mean of per-sample percentages, each sample
                    // weighted equally however many objects were loaded; 30 of 120 adds 25%.
                    if (total > 0) { _ownerSamples++; _sumMinePct += 100.0 * mine / total; }
                }
                int creatures = 0, creaturesMine = 0;
                // Players are skipped, so only creatures are counted.
                foreach (Character c in Character.GetAllCharacters())
                {
                    if (c == null || c.IsPlayer()) continue;
                    creatures++;
                    if (c.IsOwner()) creaturesMine++;
                }
                Creatures = creatures;
                CreaturesMine = creaturesMine;
                if (creatures > 0) { _creatureSamples++; _sumCreaturesMinePct += 100.0 * creaturesMine / creatures; }
            }
            catch { }
        }

        /// <summary>No answer for a second or more. Who is to blame: either side's quality dropping below 90%,
        /// or the network ping climbing well above its usual level, means connection trouble; otherwise the
        /// server was busy.</summary>
        private void EndHitch(Plugin p, float seconds)
        {
            _inHitch = false;
            // The server is blamed only when both qualities are unknown or at least 0.9 and the
            // network ping stays under twice the visit's median plus 100 ms. With a 50 ms median,
            // the threshold is 200 ms, so a hitch peak of 250 ms counts as connection trouble.
            bool serverBusy = (float.IsNaN(_hitchWorstLocal) || _hitchWorstLocal >= 0.9f)
                && (float.IsNaN(_hitchWorstRemote) || _hitchWorstRemote >= 0.9f)
                && (_hitchNetPing <= 0 || _netPings.Count == 0 || _hitchNetPing < Median(_netPings) * 2 + 100f);
            // If neither a local quality nor a network ping was seen during the hitch, the verdict
            // is unknown; such hitches add to Hitches but to neither subcount.
            bool knew = !float.IsNaN(_hitchWorstLocal) || _hitchNetPing > 0;
            string verdict = !knew ? "unknown (no network readings)" : serverBusy ? "server busy (connection fine)" : "connection trouble";

            Hitches++;
            if (knew) { if (serverBusy) HitchesServer++; else HitchesConnection++; }
            LongestHitch = Math.Max(LongestHitch, seconds);

            string time = DateTime.Now.ToString("HH:mm:ss", Csv.Inv);
            RecentHitches.Add($"{time} {seconds:0.0} s, {verdict}");
            // Keeps the 20 most recent, dropping the oldest.
            if (RecentHitches.Count > 20) RecentHitches.RemoveAt(0);

            string csv = Path.Combine(p.SessionFolder, "server_hitches.csv");
            // The header goes in front of the first hitch only; later hitches append plain rows.
            p.Writer.Append(csv, (_hitchHeader ? "" : HitchHeader)
                + time + ',' + Csv.F(p.SessionSeconds, "0.0") + ',' + Csv.F(seconds, "0.00") + ',' + Csv.Q(verdict) + ','
                + Csv.F(_hitchNetPing > 0 ? _hitchNetPing : double.NaN, "0") + ',' + Csv.F(_hitchWorstLocal, "0.00") + ','
                + Csv.F(_hitchWorstRemote, "0.00") + ',' + Csv.F(DownKbs, "0.0") + ',' + Players + ','
                + Csv.Q(p.Context.Short) + '\n');
            _hitchHeader = true;
            // Hitches of two seconds or more are also written to the log.
            Events.Mark("server hitch", $"{seconds:0.0} s, {verdict}");
            if (seconds >= 2f) _log.LogInfo($"Server did not answer for {seconds:0.0} s: {verdict}.");
            // Clears the worst readings so the next hitch starts fresh.
            _hitchWorstLocal = _hitchWorstRemote = float.NaN;
            _hitchNetPing = 0;
        }

        private void Flush(Plugin p)
        {
            // The next flush is scheduled even when there is nothing to write.
            _nextFlush = Time.realtimeSinceStartup + 10f;
            if (_rows.Length == 0 || p.Writer == null) return;
            p.Writer.Append(Path.Combine(p.SessionFolder, "connection.csv"), _rows.ToString());
            _rows.Length = 0;
        }

        public void EndVisit(Plugin p, string why)
        {
            // Returns at once if no visit is open, so repeated calls do nothing.
            if (!Connected) return;
            Connected = false;
            // A hitch still open is closed with the wait so far and counted.
            if (_inHitch) EndHitch(p, Waiting);
            _pingSentAt = -1f; _rpc = null; _socket = null;
            Flush(p);
            // Upload is cleared before the watch is stopped, so later frames skip the upload jobs.
            UploadWatch up = Upload;
            Upload = null;
            if (up != null) { up.Stop(); p.Writer.Write(Path.Combine(p.SessionFolder, "upload.csv"), up.Csv()); }

            double minutes = (DateTime.Now - Joined).TotalMinutes;
            // Visits with fewer than ten sampled seconds write no visits row and no summary,
            // although their connection rows and upload.csv have already been written.
            if (_seconds < 10) return;

            double n = _seconds;
            // Join time is used only when the last recorded join was to this same server;
            // otherwise the value is NaN.
            double joinS = JoinWatch.Last != null && JoinWatch.Last.Server == Server ? JoinWatch.Last.TotalSeconds : double.NaN;
            string row = string.Join(",",
                p.SessionName, Joined.ToString("HH:mm:ss", Csv.Inv), Csv.Q(Server), Csv.F(minutes, "0.0"),
                Csv.F(_sumPlayers / n, "0.0"),
                Csv.F(Avg(_netPings), "0"), Csv.F(Pct(_netPings, 95), "0"),
                Csv.F(Avg(_gamePings), "0"), Csv.F(Pct(_gamePings, 95), "0"),
                Csv.F(Avg(_delays), "0"), Csv.F(Pct(_delays, 95), "0"),
                Hitches.ToString(Csv.Inv), HitchesServer.ToString(Csv.Inv), HitchesConnection.ToString(Csv.Inv),
                Csv.F(LongestHitch, "0.0"),
                Csv.F(_qualitySeconds > 0 ? _sumQl / _qualitySeconds : double.NaN, "0.00"),
                Csv.F(_qualitySeconds > 0 ? _sumQr / _qualitySeconds : double.NaN, "0.00"),
                Csv.F(_sumUp / n, "0.0"), Csv.F(_sumDown / n, "0.0"),
                Csv.F(100.0 * _backedUp / n, "0.0"),
                Csv.F(_sumZdoRecv / n, "0"),
                Csv.F(_ownerSamples > 0 ? _sumMinePct / _ownerSamples : double.NaN, "0"),
                Csv.F(_creatureSamples > 0 ? _sumCreaturesMinePct / _creatureSamples : double.NaN, "0"),
                Csv.F(joinS, "0.0")) + "\n";
            string csv = Path.Combine(p.RootFolder, "server_visits.csv");
            // The header is added only when the file does not exist yet.
            RunStamp.UpgradeHeader(csv, VisitHeader);
            p.Writer.Append(csv, (File.Exists(csv) ? "" : VisitHeader) + row);

            foreach (string line in Summary(minutes)) _log.LogInfo(line);
            // Up to eight top upload senders follow the summary in the log.
            if (up != null) foreach (string line in UploadLines(up, 8)) _log.LogInfo(line);
        }

        /// <summary>The biggest senders of the upload: what each is, how much it sends, how often it changes,
        /// and what code changed it while the watch ran. Empty until something has been sent.</summary>
        public static List<string> UploadLines(UploadWatch u, int n)
        {
            // Rates divide the watch's totals by its running time in seconds.
            double s = u.Seconds;
            var lines = new List<string>();
            // Types that neither sent nor changed anything are dropped; if none are left, the list
            // stays empty.
            var top = u.Top(n).Where(r => r.Sent + r.Changes > 0).ToList();
            if (top.Count == 0) return lines;
            // The total covers all rows, not just the top n.
            double all = u.Rows.Sum(r => r.SentBytes) / s / 1024.0;
            lines.Add($"  What filled the upload ({all:0.0} KB/s of world objects; per type of object: sent per second, KB/s, changes per second, and the code that changed them):");
            foreach (var r in top)
                lines.Add($"  {r.SentBytes / s / 1024.0,7:0.0} KB/s  {r.Name}" + (r.Loaded > 0 ? $" (up to {r.Loaded} loaded, {r.LoadedMine} run by you)" : "")
                    + $": {r.Sent / s:0} sent/s, {r.Changes / s:0} changes/s"
                    + (r.Samples > 0 ? "; changed by " + UploadWatch.ChangedByText(r, 3) : ""));
            // The sampling cost is the total ticks turned into milliseconds and spread over the
            // minutes watched, with any run under a minute counted as one minute: 120 ms over 4
            // minutes shows 30.0.
            lines.Add($"  Full list: upload.csv in the session folder. (Finding the code took {u.SampleTicks * 1000.0 / Stopwatch.Frequency / Math.Max(1.0, s / 60.0):0.0} ms per minute; it is left out of the results.)");
            return lines;
        }

        public List<string> Summary(double minutes)
        {
            var lines = new List<string>();
            // At least one second, so an empty visit divides by 1 instead of 0.
            double n = Math.Max(1, _seconds);
            lines.Add($"Server {Server}: {minutes:0} min, {(_sumPlayers / n):0.0} players on average.");
            lines.Add($"  Ping: network {Avg(_netPings):0} ms (95% under {Pct(_netPings, 95):0}), through the game {Avg(_gamePings):0} ms (95% under {Pct(_gamePings, 95):0}); "
                + $"the server took {Avg(_delays):0} ms on average to answer (95% under {Pct(_delays, 95):0}).");
            lines.Add(Hitches == 0
                ? "  Server hitches (no answer for over a second): none."
                : $"  Server hitches (no answer for over a second): {Hitches} ({HitchesServer} server busy, {HitchesConnection} connection trouble), longest {LongestHitch:0.0} s. Times: server_hitches.csv.");
            if (_qualitySeconds > 0)
                lines.Add($"  Connection quality (share of packets that arrive): yours {(_sumQl / _qualitySeconds):P0}, the server's {(_sumQr / _qualitySeconds):P0}.");
            lines.Add($"  Traffic: upload {(_sumUp / n):0.0} KB/s, download {(_sumDown / n):0.0} KB/s; upload backed up (at least 90% of the {BacklogLimit / 1024} KB limit, world updates held back) {(100.0 * _backedUp / n):0}% of the time; "
                + $"{(_sumZdoRecv / n):0} world objects received per second.");
            if (_ownerSamples > 0)
                lines.Add($"  You ran {(_sumMinePct / _ownerSamples):0}% of the objects loaded around you"
                    + (_creatureSamples > 0 ? $" and {(_sumCreaturesMinePct / _creatureSamples):0}% of the creatures" : "")
                    + " (the rest ran on other players' PCs or nobody's).");
            return lines;
        }

        /// <summary>
        /// Zero when not connected.
        /// </summary>
        public double MinutesConnected => Connected ? (DateTime.Now - Joined).TotalMinutes : 0;

        /// <summary>The most recent server hitches, up to 20.</summary>
        public readonly List<string> RecentHitches = new List<string>();

        /// <summary>
        /// Per-second samples for the visit's averages and percentiles; each grows by at most one
        /// entry per sampled second.
        /// </summary>
        private readonly List<float> _netPings = new List<float>(), _gamePings = new List<float>(), _delays = new List<float>();
        private double _sumUp, _sumDown, _sumPlayers, _sumQl, _sumQr, _sumZdoRecv, _sumMinePct, _sumCreaturesMinePct;
        private int _seconds, _qualitySeconds, _backedUp, _ownerSamples, _creatureSamples;

        /// <summary>
        /// Hitches counts every hitch, including those with an unknown verdict, so it can exceed
        /// the sum of the two subcounts.
        /// </summary>
        public int Hitches, HitchesServer, HitchesConnection;
        public float LongestHitch;

        /// <summary>
        /// Latest values from Second; NaN means not known.
        /// </summary>
        public float NetPing = float.NaN, GamePing = float.NaN, ServerDelay = float.NaN;
        public float QualityLocal = float.NaN, QualityRemote = float.NaN;
        public float UpKbs, DownKbs, BacklogKb;
        public int Players, ZdosSent, ZdosRecv;

        /// <summary>
        /// State of the open hitch; the worst readings are reset after each hitch.
        /// </summary>
        private bool _inHitch;
        private float _hitchNetPing;
        private float _hitchWorstLocal = float.NaN, _hitchWorstRemote = float.NaN;

        /// <summary>
        /// NaN for an empty list, so values that were never measured stay unknown.
        /// </summary>
        private static float Avg(List<float> v) => v.Count == 0 ? float.NaN : v.Average();

        private static float Median(List<float> v) => Pct(v, 50);

        /// <summary>
        /// Nearest-rank percentile: sorts a copy and takes the ceil(pct% of count)-th smallest
        /// value. With 20 values, 95 picks the 19th; with 4 values, the median is the 2nd.
        /// </summary>
        private static float Pct(List<float> v, double pct)
        {
            if (v.Count == 0) return float.NaN;
            float[] a = v.ToArray();
            Array.Sort(a);
            // Math.Min keeps the index inside the array when pct is 100.
            return a[Math.Min(a.Length - 1, (int)Math.Ceiling(pct / 100.0 * a.Length) - 1)];
        }
    }
}
