using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Xunit;

namespace ValPerfMonitor.Tests
{
    /// <summary>
    /// A dedicated server host and a client host on this machine, played once for all four jobs (J21,
    /// J22, J23, J36): the server starts and listens; the client joins it, plays with the full HUD on,
    /// asks perf/connection and logs out; the server then saves and quits. Each test checks its job's
    /// files and log lines from that one session.
    /// </summary>
    public class NetworkTests : IClassFixture<NetworkTests.ServerAndClient>
    {
        readonly ServerAndClient _s;

        public NetworkTests(ServerAndClient s) => _s = s;

        /// <summary>
        /// J21: the network messages of a capture on the client, per name and per mod: the sample
        /// mod's routed RPC under SampleMod and the game's world data under Valheim, in network.csv
        /// (per interval), summary_network.csv (the capture's totals) and the report, each divided by
        /// the time they were counted over: from the capture's start, warm-up included.
        /// </summary>
        [Fact]
        public void CaptureCountsNetworkMessagesPerNameAndMod()
        {
            string capture = Directory.GetDirectories(_s.Client.Session, "01_Timing*").Single();
            var rows = Rows(Path.Combine(capture, "network.csv"));
            Assert.Contains(rows, r => r[2] == "routed" && r[3] == "SampleMod_Ping" && r[4] == "SampleMod" && Num(r[5]) > 0);
            Assert.Contains(rows, r => r[2] == "peer" && r[3] == "ZDOData" && r[4] == "Valheim" && Num(r[5]) > 0);
            Assert.Contains(rows, r => r[2] == "connection" && Num(r[6]) > 0);

            var summary = Rows(Path.Combine(capture, "summary_network.csv"));
            var ping = summary.Single(r => r[1] == "SampleMod_Ping");
            Assert.Equal(new[] { "routed", "SampleMod" }, new[] { ping[0], ping[2] });
            Assert.True(Num(ping[3]) > 0 && Num(ping[6]) > Num(ping[3]), "sent by this client, handled here and from the server");
            Assert.Contains(summary, r => r[1] == "ZDOData" && r[2] == "Valheim" && Num(r[3]) > 0);
            // The RPC goes once a second; the first 2 s interval is mostly warm-up, and the totals span more than the counted frames.
            Assert.InRange(Num(rows.First(r => r[3] == "SampleMod_Ping")[5]), 0.3, 1.6);
            Assert.InRange(Num(ping[4]), 0.6, 1.5);
            double measured = Num(Rows(Path.Combine(_s.Client.Root, "runs.csv")).Single()[5]);
            Assert.True(Num(ping[3]) / Num(ping[4]) > measured + 0.5, $"{ping[3]} sent at {ping[4]}/s over {measured} s counted");
            var report = Regex.Match(File.ReadAllText(Path.Combine(capture, "report.html")), "\"n\":\"SampleMod_Ping\",\"o\":\"SampleMod\",\"s\":([\\d.]+)");
            Assert.True(report.Success);
            Assert.InRange(Num(report.Groups[1].Value), Num(ping[4]) * 0.95, Num(ping[4]) * 1.05);
        }

        /// <summary>
        /// J22 (and issue 10's UploadWatch): the connection watch while joined: connection.csv rows
        /// with the network and the in-game ping; the full HUD's server line; perf/connection with the
        /// upload list; on logout upload.csv (prefabs with sent per second, KB/s, changes per second and
        /// changed-by), the "What filled the upload" log lines, Harmony's copies freed, and a server_visits.csv row.
        /// </summary>
        [Fact]
        public void ConnectionWatchWritesPingsUploadAndTheVisit()
        {
            var conn = Rows(Path.Combine(_s.Client.Session, "connection.csv"));
            Assert.True(conn.Count >= 8, "a row a second");
            Assert.Contains(conn, r => Num(r[3]) > 0 && Num(r[4]) > 0 && r[2] == "1");   // network and game ping, 1 player

            Assert.Matches(@"server: ping \d+ ms · server answers in \d+ ms · ↑[\d.]+ ↓[\d.]+ KB/s · 1 players · hitches \d+", _s.ClientLog);

            var upload = Rows(Path.Combine(_s.Client.Session, "upload.csv"));
            Assert.NotEmpty(upload);
            var top = upload[0];
            Assert.True(Num(top[2]) > 0 && Num(top[3]) > 0 && Num(top[5]) > 0, string.Join(",", top));
            Assert.Matches(@"^(game|[\w ]+): \S+ \d+%", top[9]);
            Assert.Contains(upload, r => r[0] == "SampleCrate" && r[9].StartsWith("SampleMod: SlowAwake.Update"));   // the sample mod's crates change
            Assert.Contains("  What filled the upload (", _s.ClientLog);
            Assert.Matches(@"KB/s  " + Regex.Escape(top[0]) + @".*: \d+ sent/s, \d+ changes/s; changed by ", _s.ClientLog);
            Assert.Contains("Full list: upload.csv in the session folder.", _s.ClientLog);
            Assert.Matches(@"Freed Harmony's copies of [1-9]\d* methods the upload watch was on", _s.ClientLog);
            Assert.DoesNotContain("Harmony is not as expected", _s.ClientLog);

            var tool = JsonDocument.Parse(_s.ClientLog.Split('\n').Single(l => l.StartsWith("{\"success\":true,\"connected\":true"))).RootElement;
            Assert.Equal("NetW @ 127.0.0.1", tool.GetProperty("server").GetString());
            Assert.True(tool.GetProperty("now").GetProperty("networkPingMs").GetDouble() > 0);
            var listed = tool.GetProperty("upload").EnumerateArray().ToList();
            Assert.NotEmpty(listed);
            Assert.All(listed, u => Assert.Contains(upload, r => r[0] == u.GetProperty("prefab").GetString()));
            Assert.True(listed[0].GetProperty("kbPerSec").GetDouble() > 0 && listed[0].GetProperty("changesPerSec").GetDouble() > 0);
            Assert.NotEqual("", listed[0].GetProperty("changedBy").GetString());

            var visit = Rows(Path.Combine(_s.Client.Root, "server_visits.csv")).Single();
            Assert.Equal("NetW @ 127.0.0.1", visit[2]);
            Assert.True(Num(visit[5]) > 0 && Num(visit[7]) > 0, "network and game ping averages");
            Assert.Contains("Server NetW @ 127.0.0.1: ", _s.ClientLog);
        }

        /// <summary>
        /// J23: joining the server is timed in its steps: the "Joining ...: joined after X s" log with
        /// the steps, join_steps_*.csv, join_traffic_*.csv (what the server sent meanwhile) and the
        /// join_times.csv row, whose total the visit's row carries too.
        /// </summary>
        [Fact]
        public void JoinIsTimedInItsSteps()
        {
            Assert.Matches(@"Joining NetW @ 127\.0\.0\.1: joined after [\d.]+ s; \d+ KB received from the server meanwhile\.", _s.ClientLog);
            Assert.Matches(@"s  server accepted you\r?\n(.*\n)*?.*s  first world data arrived", _s.ClientLog);

            var steps = Rows(Directory.GetFiles(_s.Client.Session, "join_steps_*.csv").Single());
            Assert.Equal(new[] { "network started (world scene loaded)", "connected to the server", "server answered (handshake)",
                "sent your details (after the password, if one was asked)", "server accepted you", "first world data arrived",
                "your player is in the world", "world settled (loading done)" }, steps.Select(r => r[1]));
            var at = steps.Select(r => Num(r[2])).ToList();
            Assert.Equal(at.OrderBy(x => x), at);

            var traffic = Rows(Directory.GetFiles(_s.Client.Session, "join_traffic_*.csv").Single());
            Assert.Contains(traffic, r => r[1] == "ZDOData" && r[2] == "Valheim" && Num(r[8]) > 0);
            Assert.Contains(traffic, r => r[1] == "PeerInfo" && Num(r[6]) == 1);

            var join = Rows(Path.Combine(_s.Client.Root, "join_times.csv")).Single();
            Assert.Equal("NetW @ 127.0.0.1", join[2]);
            Assert.Equal("joined", join[13]);
            Assert.InRange(Num(join[3]) - at.Last(), -0.06, 0.06);
            Assert.True(Num(join[10]) > 0, "KB received during the join");
            Assert.Equal(join[3], Rows(Path.Combine(_s.Client.Root, "server_visits.csv")).Single()[23]);
        }

        /// <summary>
        /// J36: the dedicated server's logging: server.csv, server_players.csv with the player,
        /// server_network.csv and server_network_summary.csv per message name and mod, the startup
        /// report ("Server startup: ready" and its files), the world-save line after `save`, and the
        /// summary in the log on quit; the monitor's patcher, missing, is installed from the embedded copy.
        /// </summary>
        [Fact]
        public void ServerLogsPlayersNetworkStartupSavesAndSummary()
        {
            string folder = Directory.GetDirectories(_s.Server.Root, "server_*").Single();
            var server = Rows(Path.Combine(folder, "server.csv"));
            Assert.Contains(server, r => r[2] == "1" && Num(r[3]) > 0 && Num(r[7]) > 0);   // a player, FPS, world objects
            Assert.Contains(Rows(Path.Combine(folder, "server_players.csv")), r => r[1] == "Viking" && Num(r[2]) > 0);

            var net = Rows(Path.Combine(folder, "server_network.csv"));
            Assert.Contains(net, r => r[2] == "routed" && r[3] == "SampleMod_Ping" && r[4] == "SampleMod" && Num(r[7]) > 0);
            Assert.Contains(net, r => r[2] == "peer" && r[3] == "ZDOData" && r[4] == "Valheim" && Num(r[7]) > 0);
            var summary = Rows(Path.Combine(folder, "server_network_summary.csv"));
            Assert.Contains(summary, r => r[0] == "routed" && r[1] == "SampleMod_Ping" && r[2] == "SampleMod" && Num(r[6]) > 0);
            Assert.Contains(summary, r => r[1] == "PeerInfo" && r[2] == "Valheim" && Num(r[3]) == 1 && Num(r[6]) == 1);
            // The first row divides by the time since the server started, so its rate matches the whole run's (counted
            // over the wrong time it is ~60 times higher; loose bounds, as a loaded machine delays the pings).
            double firstPing = Num(net.First(r => r[3] == "SampleMod_Ping")[7]), allPing = Num(summary.First(r => r[1] == "SampleMod_Ping")[7]);
            Assert.InRange(firstPing, allPing * 0.4, allPing * 2.5);

            Assert.Matches(@"Server startup: ready \d+ s after launch \(a player joined\)", _s.ServerLog);
            Assert.NotEmpty(Rows(Path.Combine(folder, "server_startup_steps.csv")));
            Assert.Contains(Rows(Path.Combine(folder, "server_startup_step_mods.csv")), r => r[2] == "Prefab registry (ZNetScene.Awake)" && r[3] == "SampleMod");
            Assert.Contains(Rows(Path.Combine(folder, "server_startup_frames.csv")), r => Num(r[1]) >= 30);

            Assert.Matches(@"World save: the server stood still for \d+ ms, then wrote the file in the background for [\d.]+ s\.", _s.ServerLog);
            var quit = _s.ServerLog.Substring(_s.ServerLog.IndexOf("ZNet: shutting down", StringComparison.Ordinal));
            Assert.Matches(@"Server, last \d+ (s|min): [\d.]+ players, \d+ FPS, worst frame \d+ ms, .* 1 world saves", quit);
            Assert.Matches(@"Busiest network messages: .*SampleMod_Ping \([\d.]+/s, SampleMod\)", quit);
            Assert.Contains("The monitor's patcher was missing, so it was installed at ", _s.ServerLog);
            Assert.True(File.Exists(Path.Combine(_s.Server.Dir, "BepInEx", "patchers", "ValPerfMonitor", "ValPerfMonitor.Preloader.dll")));
        }

        /// <summary>The rules the network jobs rest on, called directly (no hosts).</summary>
        public class Rules
        {
            /// <summary>
            /// J22, UploadWatch's rule for a change: a setter call that raises the object's data revision is one
            /// change however many change methods it runs through; writing the same value again is none; the
            /// first change's call stack names the code that made it; Stop takes the patches off and frees Harmony's copies.
            /// </summary>
            [Fact]
            public void UploadWatchCountsEachRealChangeOnceAndStopsCleanly()
            {
                var zdo = new ZDO(new ZDOID(7L, 1u), UnityEngine.Vector3.zero);
                zdo.SetPrefab(4242);
                var log = new BepInEx.Logging.ManualLogSource("uploadtest");
                var lines = new StringBuilder();
                log.LogEvent += (_, e) => lines.AppendLine(e.Data.ToString());
                var watch = UploadWatch.Start("test.uploadwatch", null, log);
                try
                {
                    zdo.Set("health", 5f);                                   // Set(string) > Set(int) > IncreaseDataRevision
                    zdo.Set("health", 5f);                                   // the same value: no change
                    zdo.SetPosition(new UnityEngine.Vector3(3f, 0f, 3f));
                    zdo.SetPosition(new UnityEngine.Vector3(3f, 0f, 3f));    // the same place: no change
                }
                finally { watch.Stop(); }
                zdo.Set("health", 6f);                                       // after Stop: not counted

                var row = Assert.Single(watch.Rows);
                Assert.Equal(("4242", 2L, 0L), (row.Name, row.Changes, row.Sent));
                Assert.Equal(1, row.Samples);
                Assert.Equal("ValPerfMonitor.Tests: Rules." + nameof(UploadWatchCountsEachRealChangeOnceAndStopsCleanly) + " 100%",
                    UploadWatch.ChangedByText(row, 3));
                Assert.StartsWith(UploadWatch.CsvHeader + "4242,0,0.0,0.00,2,", watch.Csv());
                Assert.DoesNotContain(HarmonyLib.Harmony.GetAllPatchedMethods(), m => HarmonyLib.Harmony.GetPatchInfo(m).Owners.Contains("test.uploadwatch"));
                Assert.Matches(@"Freed Harmony's copies of \d+ methods the upload watch was on", lines.ToString());
                Assert.DoesNotContain("Harmony is not as expected", lines.ToString());
            }
        }

        // ---- the session both hosts play ----

        /// <summary>The server host and the client host, played once for the class.</summary>
        public sealed class ServerAndClient : IDisposable
        {
            internal readonly Game Server = new Game(), Client = new Game();
            internal readonly string ServerLog, ClientLog;

            public ServerAndClient()
            {
                int port = Game.FreePort();
                // The summary only on quit; frames over 30 ms count as slow, so the world's first
                // loading frames are split up in the startup report.
                Server.WithoutPatcher().Cfg("[7 - Dedicated server]\nLog summary every (minutes) = 0\nSlow frame ms = 30");
                // Short settle and warm-up, network rows every 2 s, the full HUD (it has the server line).
                Client.Cfg("[1 - General]\nLive overlay = Full\n[2 - Measuring]\nWorld settle (seconds) = 1\n" +
                    "Warm-up after hooking (seconds) = 1\n[3 - Logging]\nInterval seconds = 2");
                try
                {
                    using var server = Server.Start("--server --world NetW --port " + port);
                    server.WaitFor("ZNet: server listening on 127.0.0.1:" + port, 120);
                    ClientLog = Client.Play($"connect 127.0.0.1:{port}; wait 6; spawn SampleCrate 2; wait 8; screen; tool perf/connection; logout; wait 2", timeoutSeconds: 180);
                    ServerLog = server.Finish("save; wait 2", 120);
                }
                catch
                {
                    Dispose();
                    throw;
                }
            }

            public void Dispose()
            {
                Server.Dispose();
                Client.Dispose();
            }
        }

        static double Num(string s) => double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out double v) ? v : double.NaN;

        /// <summary>A CSV file's rows without the header, split on commas outside quotes.</summary>
        static System.Collections.Generic.List<string[]> Rows(string path) =>
            File.ReadAllLines(path).Skip(1).Where(l => l.Length > 0).Select(Split).ToList();

        static string[] Split(string line)
        {
            var cells = new System.Collections.Generic.List<string>();
            var cell = new StringBuilder();
            bool quoted = false;
            for (int i = 0; i < line.Length; i++)
            {
                char c = line[i];
                if (c == '"') { if (quoted && i + 1 < line.Length && line[i + 1] == '"') { cell.Append('"'); i++; } else quoted = !quoted; }
                else if (c == ',' && !quoted) { cells.Add(cell.ToString()); cell.Clear(); }
                else cell.Append(c);
            }
            cells.Add(cell.ToString());
            return cells.ToArray();
        }
    }
}
