using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace ValPerfMonitor {
    // Where the seconds go between the network starting on a client and seeing
    // your player stand on the server's terrain.  The steps are timed at the
    // five methods between the connection opening and the world arriving.
    internal sealed class JoinWatch {
        public const string StepsHeader = "time,step,seconds_from_start,seconds_for_step\n";
        public const string TimesHeader = "session,time,server,total_s,connect_s,handshake_s,password_s,accepted_s,first_world_data_s,in_world_s,received_kb,config_sync_kb,biggest_message,outcome\n";

        // Steps hold seconds from the moment the watch started, not times of day.
        public readonly List<(string step, double at)> Steps = new List<(string, double)>();
        public string Server = "";
        public double TotalSeconds = double.NaN;

        public static JoinWatch Running;
        public static JoinWatch Last;

        private readonly long _t0 = Stopwatch.GetTimestamp();
        private readonly DateTime _when = DateTime.Now;
        private readonly Harmony _harmony;
        private readonly NetworkStats _traffic;
        private bool _gotWorldData;
        private bool _spawned;

        private static Harmony _start;
        private static string _harmonyId;
        private static ManualLogSource _log;
        private static ModRegistry _registry;

        // The one patch that exists before there is anything to watch.  Each
        // attempt starts a fresh watch; a second start while one is running
        // replaces it rather than adding to it.
        public static void Attach(string harmonyId, ModRegistry registry, ManualLogSource log) {
            _log = log; _registry = registry; _harmonyId = harmonyId;
            // A separate id from the step patches, so UnpatchSelf in Finish removes the step hooks
            // but leaves this postfix to catch the next attempt.
            _start = new Harmony(harmonyId + ".start");
            try {
                _start.Patch(AccessTools.Method(typeof(ZNet), "Awake"),
                    postfix: new HarmonyMethod(typeof(JoinWatch), nameof(ZNetAwakePostfix)));
            } catch (Exception e) { log.LogWarning("Join timing off: " + e.Message); }
        }

        // Only when the client did not host that server itself.
        private static void ZNetAwakePostfix(ZNet __instance) {
            try {
                // A client hosting the world runs as the server and is never timed.
                if (__instance == null || __instance.IsServer()) return;
                // This must run before Running is replaced, because Finish does nothing unless
                // Running is still this watch.
                Running?.Finish("left before it finished");
                Running = new JoinWatch();
            } catch (Exception e) { _log.LogDebug("Join timing: " + e.Message); }
        }

        private JoinWatch() {
            _harmony = new Harmony(_harmonyId + ".steps");
            // The start is marked first, so it sits at about zero and every later step counts from
            // it.
            Mark("network started (world scene loaded)");
            int hooked = 0;
            hooked += Hook(typeof(ZNet), "OnNewConnection", nameof(Connected));
            hooked += Hook(typeof(ZNet), "RPC_ClientHandshake", nameof(Handshake));
            // This is the password step; Accepted next is the server's decision on it.
            hooked += Hook(typeof(ZNet), "SendPeerInfo", nameof(PeerInfoSent));
            hooked += Hook(typeof(ZNet), "RPC_PeerInfo", nameof(Accepted));
            hooked += Hook(typeof(ZDOMan), "RPC_ZDOData", nameof(WorldData));
            // The steps that did attach still produce the timeline.
            if (hooked < 5) _log.LogDebug($"Join timing: {hooked} of 5 step hooks attached.");
            // The same per-message accounting that records a selected session
            // runs here for the whole join.
            _traffic = new NetworkStats(_registry, _log, join: true);
            // The traffic patches go on the same Harmony id, so Finish's UnpatchSelf removes them
            // together with the step hooks.
            _traffic.AttachJoin(_harmony);
        }

        private int Hook(Type type, string method, string prefix) {
            try {
                var target = AccessTools.Method(type, method);
                // A method that cannot be found counts as not attached.
                if (target == null) return 0;
                _harmony.Patch(target,
                    prefix: new HarmonyMethod(typeof(JoinWatch), prefix));
                return 1;
            } catch (Exception e) { _log.LogDebug("Join timing hook on " + method + ": " + e.Message); return 0; }
        }

        /// <summary>
        /// Ticks since the watch started, turned into seconds. With a Frequency of 10,000,000,
        /// 25,000,000 ticks is 2.5 s.
        /// </summary>
        private double Now => (double)(Stopwatch.GetTimestamp() - _t0) / Stopwatch.Frequency;
        private void Mark(string step) {
            // A step can arrive more than once; keep the first.
            if (Steps.Any(s => s.step == step)) return;
            Steps.Add((step, Now));
        }

        private static void Connected() => Running?.Mark("connected to the server");
        private static void Handshake() => Running?.Mark("server answered (handshake)");
        private static void PeerInfoSent() => Running?.Mark("sent your details (after the password, if one was asked)");
        private static void Accepted() => Running?.Mark("server accepted you");
        private static void WorldData() {
            var r = Running;
            // The flag is checked before Mark, so hundreds of RPCs do not each scan the step list.
            if (r == null || r._gotWorldData) return;   // this arrives in hundreds of RPCs
            r._gotWorldData = true;
            r.Mark("first world data arrived");
        }

        // Called each frame while the watch is running.
        public void Tick(Plugin p) {
            if (!_spawned && Player.m_localPlayer != null) {
                _spawned = true;
                Mark("your player is in the world");
            }
            if (Server.Length == 0) {
                // Name and address, because two friends' worlds may both be
                // called "world".
                try {
                    var peer = ZNet.instance?.GetServerPeer();
                    if (peer != null) Server = ServerName(peer);
                } catch { }
            }
            // Both conditions are needed: the local player may exist before the plugin reports the
            // world ready.
            if (_spawned && p.WorldReady) { Finish("joined"); return; }
            // The connection can die behind a loading screen without anything
            // telling the client; five minutes is far longer than any join.
            if (Now > 300) { Finish("still not in the world after 5 minutes"); return; }
            // ZNet has gone away, so the client left or dropped back to the menu.
            if (ZNet.instance == null) Finish("left before it finished");
        }

        internal static string ServerName(ZNetPeer peer) {
            string world = "";
            try { world = ZNet.instance.GetWorldName() ?? ""; } catch { }
            try {
                string host = peer.m_socket.GetHostName();
                if (!string.IsNullOrEmpty(host)) world = (world.Length > 0 ? world + " @ " : "") + host;
            } catch { }
            return world;
        }

        public void Finish(string outcome) {
            // Only the running watch writes; a replaced or already finished one returns here.
            if (Running != this) return;   // a failed attempt and its retry cannot both write
            Running = null; Last = this;
            try { _harmony.UnpatchSelf(); } catch (Exception e) { _log.LogDebug("Join timing: " + e.Message); }
            var plugin = Plugin.Instance;
            // The settle mark goes in before the total, so a successful join's total includes it.
            if (outcome == "joined") Mark("world settled (loading done)");
            // The total is the time of the last recorded step, not the moment Finish ran. It stays
            // NaN when there are no steps.
            TotalSeconds = Steps.Count > 0 ? Steps[Steps.Count - 1].at : double.NaN;
            // Without a writer or session folder, no files are written and nothing is logged, but
            // Last and TotalSeconds are still set.
            if (plugin == null || plugin.Writer == null || plugin.SessionFolder == null) return;

            var when = _when.ToString("HH:mm:ss", Csv.Inv);
            var sb = new StringBuilder(StepsHeader);
            // seconds_for_step is the gap from the previous step. Steps at 1.20 and 3.50 give 3.50
            // and 2.30.
            double prev = 0;
            foreach (var (step, at) in Steps) {
                sb.Append(when).Append(',').Append(Csv.Q(step)).Append(',')
                  .Append(Csv.F(at, "0.00")).Append(',').Append(Csv.F(at - prev, "0.00")).Append('\n');
                prev = at;
            }
            var stamp = _when.ToString("HH-mm-ss", Csv.Inv);
            plugin.Writer.Write(Path.Combine(plugin.SessionFolder, "join_steps_" + stamp + ".csv"), sb.ToString());
            // At least one second is passed, so a watch that finished almost at once does not give
            // the summary a near-zero duration.
            plugin.Writer.Write(Path.Combine(plugin.SessionFolder, "join_traffic_" + stamp + ".csv"), _traffic.SummaryCsv(Math.Max(1, Now)));

            // The biggest message is the most likely explanation; a bare "ZDOData"
            // or "RoutedRPC" is the transport, not something the server computed.
            var biggest = _traffic.Entries.Where(e => e.Kind == "peer" && e.RecvBytes > 0)
                .OrderByDescending(e => e.RecvBytes).ToList();
            double received = _traffic.PeerReceivedKb;
            var config = _traffic.Entries.Where(e => e.RecvBytes > 0
                && e.Name.IndexOf("ConfigSync", StringComparison.OrdinalIgnoreCase) >= 0).ToList();
            double configKb = config.Sum(e => e.RecvBytes) / 1024.0;
            // Falls back to the biggest transport message when nothing else was received.
            var top = biggest.FirstOrDefault(e => e.Name != "ZDOData" && e.Name != "RoutedRPC")
                      ?? biggest.FirstOrDefault();
            string line = string.Join(",", new[] { plugin.SessionName, when,
                Csv.Q(Server), Csv.F(TotalSeconds, "0.0"), Csv.F(At("connected to the server"), "0.0"),
                Csv.F(At("server answered (handshake)"), "0.0"),
                Csv.F(At("sent your details (after the password, if one was asked)") - At("server answered (handshake)"), "0.0"),
                Csv.F(At("server accepted you"), "0.0"),
                Csv.F(At("first world data arrived"), "0.0"), Csv.F(At("your player is in the world"), "0.0"),
                Csv.F(received, "0"), Csv.F(configKb, "0"),
                Csv.Q(top == null ? "" : $"{Label(top)} {top.RecvBytes / 1024.0:0} KB"),
                Csv.Q(outcome) }) + "\n";
            var path = Path.Combine(plugin.RootFolder, "join_times.csv");
            RunStamp.UpgradeHeader(path, TimesHeader);
            // The header is written only when the file is new.
            plugin.Writer.Append(path, (File.Exists(path) ? "" : TimesHeader) + line);

            _log.LogInfo($"Joining {(Server.Length > 0 ? Server : "the server")}: {outcome} after {TotalSeconds:0.0} s; {received:0} KB received from the server meanwhile.");
            // The log lists each step's own duration, counted from zero again.
            prev = 0;
            foreach (var (step, at) in Steps) {
                _log.LogInfo($"  {at - prev,6:0.00} s  {step}");
                prev = at;
            }
            foreach (var e in biggest.Take(5))
                _log.LogInfo($"  received {e.RecvBytes / 1024.0,7:0.0} KB  {Label(e)} ({e.RecvCalls}x)");
            if (config.Count > 0)
                _log.LogInfo($"  Config sync from the server: {configKb:0.0} KB over {config.Count} mods (largest: {string.Join(", ", config.OrderByDescending(e => e.RecvBytes).Take(3).Select(e => $"{Label(e)} {e.RecvBytes / 1024.0:0.0} KB").ToArray())}).");
        }

        /// <summary>
        /// The owner is added only when it is not the game and not already part of the name. Name
        /// "ConfigSync" with owner "X" gives "ConfigSync [X]".
        /// </summary>
        private static string Label(NetworkStats.Entry e) =>
            e.Owner.Length > 0 && e.Owner != "Valheim" && !e.Name.Contains(e.Owner)
            ? e.Name + " [" + e.Owner + "]" : e.Name;
        /// <summary>
        /// NaN for a step that never happened.
        /// </summary>
        private double At(string step) { foreach (var (s, at) in Steps) if (s == step) return at; return double.NaN; }
    }
}
