// Stand-in for Valheim's ZNet, its networking half: the peers and their join. A dedicated server
// listens on 127.0.0.1 at its port (ZSocket2); a client connects to host:port. The join runs as in
// the game: the client sends "ServerHandshake", the server answers "ClientHandshake", the client sends
// its details ("PeerInfo": session id, version, position, player name), the server accepts
// it and sends its own ("PeerInfo": session id, world name and seed, time); both then add the peer to
// ZDOMan (world objects) and ZRoutedRpc (routed calls). Everything runs in the frame: ZNet.Update calls
// UpdateNetwork, which accepts connections, runs each peer's ZRpc (messages and pings), sends world
// objects and, on a server, saves the world on its timer.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class ZNet
{
    public enum ConnectionStatus
    {
        None,
        Connecting,
        Connected,
        ErrorVersion,
        ErrorDisconnected,
        ErrorConnectFailed,
        ErrorAlreadyConnected
    }

    /// <summary>The network version both sides must have.</summary>
    public const string NetVersion = "0.220.5";

    private static ConnectionStatus m_connectionStatus = ConnectionStatus.None;

    // Set before the scene "main" loads: where a client connects, or that a server listens and where.
    private static string m_serverHost = "";
    private static int m_serverHostPort;
    private static bool m_openServer;
    private static int m_hostPort = 2456;

    /// <summary>Seconds between the server's world saves on its timer.</summary>
    public static float m_saveInterval = 1800f;

    private readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    private ZSocket2 m_hostSocket;
    private ZSocket2 m_connectSocket;
    private bool m_networkStarted;
    private float m_saveTimer;
    private float m_periodicTimer;
    private int m_serverPlayerCount = -1;
    private ZDOID m_sentCharacterID = ZDOID.None;
    private readonly List<string> m_playerNames = new List<string>();

    // -------------------- Before the world: where to connect, where to listen --------------------

    /// <summary>The client's target: ZNet connects there when it starts instead of being the server.</summary>
    public static void SetServerHost(string host, int port)
    {
        m_serverHost = host ?? "";
        m_serverHostPort = port;
    }

    public static void ResetServerHost()
    {
        m_serverHost = "";
        m_serverHostPort = 0;
    }

    /// <summary>True when the ZNet about to start is a client joining a server.</summary>
    public static bool HasServerHost() => !string.IsNullOrEmpty(m_serverHost);

    /// <summary>Whether the next server listens for peers, and on which port.</summary>
    public static void SetServer(bool openServer, int port)
    {
        m_openServer = openServer;
        m_hostPort = port;
    }

    public static ConnectionStatus GetConnectionStatus()
    {
        if (instance != null && instance.IsServer()) return ConnectionStatus.Connected;
        return m_connectionStatus;
    }

    // -------------------- Start and stop (called from ZNet's Awake and OnDestroy) --------------------

    /// <summary>Opens the network once ZNet and ZDOMan exist: a listening server, a connecting client,
    /// or (single player) just the routed calls.</summary>
    internal void StartNetwork()
    {
        if (m_networkStarted) return;
        m_networkStarted = true;
        new ZRoutedRpc(IsServer());
        ZRoutedRpc.instance.SetUID(ZDOMan.GetSessionID());
        if (IsServer())
        {
            m_connectionStatus = ConnectionStatus.Connected;
            if (m_openServer)
            {
                m_hostSocket = new ZSocket2();
                if (m_hostSocket.StartHost(m_hostPort))
                    Debug.Log("ZNet: server listening on 127.0.0.1:" + m_hostSocket.GetHostPort());
                else
                {
                    Debug.LogError("ZNet: could not listen on port " + m_hostPort + " (in use?)");
                    m_hostSocket = null;
                }
            }
        }
        else
        {
            m_connectionStatus = ConnectionStatus.Connecting;
            Debug.Log("ZNet: connecting to " + m_serverHost + ":" + m_serverHostPort);
            m_connectSocket = ZSocket2.Connect(m_serverHost, m_serverHostPort);
        }
    }

    /// <summary>Says goodbye to every peer and closes the sockets.</summary>
    internal void StopNetwork()
    {
        if (!m_networkStarted) return;
        m_networkStarted = false;
        foreach (ZNetPeer peer in m_peers.ToArray())
        {
            try { if (peer.m_rpc.IsConnected()) peer.m_rpc.Invoke("Disconnect"); } catch { }
            RemovePeer(peer);
        }
        m_connectSocket?.Close();
        m_connectSocket = null;
        m_hostSocket?.Close();
        m_hostSocket = null;
        if (ZRoutedRpc.instance != null) ZRoutedRpc.instance = null;
        m_connectionStatus = ConnectionStatus.None;
        m_serverPlayerCount = -1;
        m_sentCharacterID = ZDOID.None;
        ResetServerHost();
    }

    // -------------------- Every frame (called from ZNet.Update) --------------------

    internal void UpdateNetwork(float dt)
    {
        if (!m_networkStarted) return;
        if (m_hostSocket != null)
            for (ISocket socket = m_hostSocket.Accept(); socket != null; socket = m_hostSocket.Accept())
            {
                Debug.Log("ZNet: new connection from " + socket.GetEndPointString());
                var peer = new ZNetPeer(socket, false);
                m_peers.Add(peer);
                OnNewConnection(peer);
            }
        if (m_connectSocket != null)
        {
            if (m_connectSocket.IsConnected())
            {
                var peer = new ZNetPeer(m_connectSocket, true);
                m_connectSocket = null;
                m_peers.Add(peer);
                OnNewConnection(peer);
            }
            else if (m_connectSocket.Failed)
            {
                Debug.LogWarning("ZNet: could not connect to " + m_serverHost + ":" + m_serverHostPort);
                m_connectSocket = null;
                m_connectionStatus = ConnectionStatus.ErrorConnectFailed;
            }
        }
        // A client that could not connect, was refused or lost the server goes back to the main menu.
        if (!IsServer() && m_connectionStatus >= ConnectionStatus.ErrorVersion && Game.instance != null && !Game.instance.IsShuttingDown())
        {
            Debug.LogWarning("ZNet: " + m_connectionStatus + "; back to the main menu");
            Game.instance.Logout();
        }
        foreach (ZNetPeer peer in m_peers.ToArray())
        {
            if (peer.m_rpc.Update(dt) == ZRpc.ErrorCode.Success || !m_peers.Contains(peer)) continue;
            Debug.Log("ZNet: lost the connection to " + (peer.m_playerName.Length > 0 ? peer.m_playerName : peer.m_socket.GetEndPointString()));
            if (peer.m_server) m_connectionStatus = ConnectionStatus.ErrorDisconnected;
            RemovePeer(peer);
        }
        m_periodicTimer += dt;
        if (m_periodicTimer >= 1f)
        {
            m_periodicTimer = 0f;
            SendPeriodicData();
        }
        ZDOMan.instance?.UpdateNetwork(dt);
        if (IsServer() && m_openServer) UpdateSaveTimer(dt);
    }

    /// <summary>The server's timed save (the `save` command saves at once).</summary>
    private void UpdateSaveTimer(float dt)
    {
        m_saveTimer += dt;
        if (m_saveTimer < m_saveInterval) return;
        m_saveTimer = 0f;
        if (!IsSaving()) SaveWorld(false);
    }

    /// <summary>Once a second: a client tells the server where its player is; the server tells the
    /// clients who is on.</summary>
    private void SendPeriodicData()
    {
        if (IsServer())
        {
            var names = GetPlayerNames();
            foreach (ZNetPeer peer in m_peers)
                if (peer.IsReady()) peer.m_rpc.Invoke("PlayerList", (object)names.ToArray());
        }
        else
        {
            ZNetPeer server = GetServerPeer();
            if (server == null) return;
            server.m_rpc.Invoke("RefPos", GetReferencePosition(), true);
            // The server learns which object is this client's player once it has spawned.
            Player player = Player.m_localPlayer;
            ZNetView view = player != null ? player.GetComponent<ZNetView>() : null;
            ZDOID characterID = view != null && view.GetZDO() != null ? view.GetZDO().m_uid : ZDOID.None;
            if (characterID != m_sentCharacterID)
            {
                m_sentCharacterID = characterID;
                server.m_rpc.Invoke("CharacterID", characterID);
            }
        }
    }

    private List<string> GetPlayerNames()
    {
        var names = new List<string>();
        if (Player.m_localPlayer != null) names.Add(LocalPlayerName());
        foreach (ZNetPeer peer in m_peers)
            if (peer.IsReady()) names.Add(peer.m_playerName);
        return names;
    }

    // -------------------- The join --------------------

    private void OnNewConnection(ZNetPeer peer)
    {
        peer.m_rpc.Register("Disconnect", RPC_Disconnect);
        peer.m_rpc.Register<ZPackage>("PeerInfo", RPC_PeerInfo);
        if (IsServer())
        {
            peer.m_rpc.Register("ServerHandshake", RPC_ServerHandshake);
            peer.m_rpc.Register<Vector3, bool>("RefPos", RPC_RefPos);
            peer.m_rpc.Register<ZDOID>("CharacterID", RPC_CharacterID);
        }
        else
        {
            peer.m_rpc.Register<bool, string>("ClientHandshake", RPC_ClientHandshake);
            peer.m_rpc.Register<int>("Error", RPC_Error);
            peer.m_rpc.Register<string[]>("PlayerList", RPC_PlayerList);
            peer.m_rpc.Invoke("ServerHandshake");
        }
    }

    private void RPC_ServerHandshake(ZRpc rpc)
    {
        ZNetPeer peer = GetPeer(rpc);
        if (peer == null) return;
        rpc.Invoke("ClientHandshake", false, "");
    }

    private void RPC_ClientHandshake(ZRpc rpc, bool needPassword, string serverPasswordSalt)
    {
        SendPeerInfo(rpc);
    }

    /// <summary>This side's details: a client's to the server, the server's answer.</summary>
    private void SendPeerInfo(ZRpc rpc)
    {
        var pkg = new ZPackage();
        pkg.Write(ZDOMan.GetSessionID());
        pkg.Write(NetVersion);
        if (IsServer())
        {
            pkg.Write(Game.m_spawnPoint);   // where a joining player starts
            pkg.Write("Server");
            pkg.Write(GetWorldName());
            pkg.Write(GetWorldSeedName());
            pkg.Write(GetWorldSeed());
        }
        else
        {
            pkg.Write(GetReferencePosition());
            pkg.Write(LocalPlayerName());
        }
        rpc.Invoke("PeerInfo", pkg);
    }

    private void RPC_PeerInfo(ZRpc rpc, ZPackage pkg)
    {
        ZNetPeer peer = GetPeer(rpc);
        if (peer == null) return;
        long uid = pkg.ReadLong();
        string version = pkg.ReadString();
        Vector3 refPos = pkg.ReadVector3();
        string name = pkg.ReadString();
        if (IsServer())
        {
            if (version != NetVersion) { RefusePeer(rpc, peer, ConnectionStatus.ErrorVersion, "version " + version); return; }
            foreach (ZNetPeer other in m_peers)
                if (other != peer && other.m_uid == uid) { RefusePeer(rpc, peer, ConnectionStatus.ErrorAlreadyConnected, "already connected"); return; }
            peer.m_refPos = refPos;
            peer.m_playerName = name;
            peer.m_uid = uid;
            Debug.Log("ZNet: " + name + " joined (" + peer.m_socket.GetEndPointString() + ")");
            SendPeerInfo(rpc);
            ZDOMan.instance?.AddPeer(peer);
            ZRoutedRpc.instance?.AddPeer(peer);
        }
        else
        {
            string worldName = pkg.ReadString();
            string seedName = pkg.ReadString();
            int seed = pkg.ReadInt();
            peer.m_refPos = refPos;
            peer.m_playerName = name;
            peer.m_uid = uid;
            m_connectionStatus = ConnectionStatus.Connected;
            Game.m_spawnPoint = refPos;
            SetReferencePosition(refPos);
            Debug.Log("ZNet: accepted by the server, world " + worldName);
            ZDOMan.instance?.AddPeer(peer);
            ZRoutedRpc.instance?.AddPeer(peer);
            OnServerWorld(worldName, seedName, seed);
        }
    }

    private void RefusePeer(ZRpc rpc, ZNetPeer peer, ConnectionStatus why, string text)
    {
        Debug.Log("ZNet: refused " + peer.m_socket.GetEndPointString() + ": " + text);
        rpc.Invoke("Error", (int)why);
        peer.m_socket.Close();
    }

    private void RPC_Error(ZRpc rpc, int error)
    {
        m_connectionStatus = (ConnectionStatus)error;
        Debug.LogWarning("ZNet: the server refused the connection: " + m_connectionStatus);
    }

    private void RPC_Disconnect(ZRpc rpc)
    {
        ZNetPeer peer = GetPeer(rpc);
        if (peer == null) return;
        Debug.Log("ZNet: " + (peer.m_playerName.Length > 0 ? peer.m_playerName : peer.m_socket.GetEndPointString()) + " disconnected");
        if (peer.m_server) m_connectionStatus = ConnectionStatus.ErrorDisconnected;
        RemovePeer(peer);
    }

    private void RPC_RefPos(ZRpc rpc, Vector3 pos, bool publicRefPos)
    {
        ZNetPeer peer = GetPeer(rpc);
        if (peer == null) return;
        peer.m_refPos = pos;
        peer.m_publicRefPos = publicRefPos;
    }

    private void RPC_CharacterID(ZRpc rpc, ZDOID characterID)
    {
        ZNetPeer peer = GetPeer(rpc);
        if (peer != null) peer.m_characterID = characterID;
    }

    private void RPC_PlayerList(ZRpc rpc, string[] names)
    {
        m_playerNames.Clear();
        m_playerNames.AddRange(names);
        m_serverPlayerCount = names.Length;
    }

    private void RemovePeer(ZNetPeer peer)
    {
        if (!m_peers.Remove(peer)) return;
        ZDOMan.instance?.RemovePeer(peer);
        ZRoutedRpc.instance?.RemovePeer(peer);
        peer.Dispose();
    }

    // -------------------- Peers and figures --------------------

    public List<ZNetPeer> GetPeers() => m_peers;

    public ZNetPeer GetPeer(long uid)
    {
        foreach (ZNetPeer peer in m_peers)
            if (peer.m_uid == uid) return peer;
        return null;
    }

    private ZNetPeer GetPeer(ZRpc rpc)
    {
        foreach (ZNetPeer peer in m_peers)
            if (peer.m_rpc == rpc) return peer;
        return null;
    }

    /// <summary>A client's connection to its server once the server has accepted it (its world is known
    /// then), or null (on the server, before connecting, or while the join is under way).</summary>
    public ZNetPeer GetServerPeer()
    {
        if (IsServer()) return null;
        foreach (ZNetPeer peer in m_peers)
            if (peer.m_server) return peer.IsReady() ? peer : null;
        return null;
    }

    /// <summary>Peers whose connection is up.</summary>
    public int GetPeerConnections()
    {
        int n = 0;
        foreach (ZNetPeer peer in m_peers)
            if (peer.m_socket.IsConnected()) n++;
        return n;
    }

    /// <summary>A client: its connection to the server. The server: its traffic summed over all peers,
    /// the worst peer's ping. Quality is not available over TCP (0).</summary>
    public void GetNetStats(out float localQuality, out float remoteQuality, out int ping, out float outByteSec, out float inByteSec)
    {
        localQuality = remoteQuality = outByteSec = inByteSec = 0f;
        ping = 0;
        if (!IsServer())
        {
            ZNetPeer server = GetServerPeer();
            server?.m_socket.GetConnectionQuality(out localQuality, out remoteQuality, out ping, out outByteSec, out inByteSec);
            return;
        }
        foreach (ZNetPeer peer in m_peers)
        {
            peer.m_socket.GetConnectionQuality(out _, out _, out int p, out float o, out float i);
            ping = Math.Max(ping, p);
            outByteSec += o;
            inByteSec += i;
        }
    }

    /// <summary>Players in the session as the network sees them: on a server its ready peers (and its own
    /// player, if it has one); on a client the server's last list. -1 with no network session.</summary>
    internal int GetNetPlayerCount()
    {
        if (!m_networkStarted) return -1;
        if (!IsServer()) return m_serverPlayerCount;
        int n = Player.m_localPlayer != null ? 1 : 0;
        foreach (ZNetPeer peer in m_peers)
            if (peer.IsReady()) n++;
        return n;
    }

    public bool IsDedicated() => IsServer() && m_openServer && Application.isBatchMode;
}
