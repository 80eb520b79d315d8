// Stand-in for Valheim's ZNet, its core: the world session. In single player and on a server it is
// the server (IsServer) and loads and saves the world file; a client gets its world from the server.
// The network half (peers, the join, sockets) is in Net/ZNet.Net.cs.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using UnityEngine;

public partial class ZNet : MonoBehaviour
{
    public static ZNet instance;

    // Set before the scene "main" loads (FejdStartup / GameHost): which world. A client's comes from
    // the server (OnServerWorld).
    internal static World m_world;
    private static bool m_isServer = true;

    public static World World => m_world;

    private const int WorldFileVersion = 1;

    private ZDOMan m_zdoMan;
    private Task m_saveTask;
    private bool m_saving;
    private Vector3 m_referencePosition = Vector3.zero;

    private void Awake()
    {
        instance = this;
        // A client is whoever was given a server to join (Net/: SetServerHost); all else is the server.
        m_isServer = !HasServerHost();
        if (!m_isServer)
        {
            // A client has no world until the server names it: no generator, it comes in at the start.
            WorldGenerator.Deinitialize();
            Game.m_spawnPoint = Vector3.zero;
        }
        m_zdoMan = new ZDOMan();
        if (IsServer()) LoadWorld();
        // A dedicated server has no vsync: the game caps it at 30 FPS once its world is loaded.
        if (IsDedicated()) Application.targetFrameRate = 30;
        StartNetwork();
    }

    private void Start()
    {
        // Nothing more to start here: the network opened in Awake, once the world was there.
    }

    private void Update()
    {
        float dt = Time.deltaTime;
        if (m_saving && m_saveTask != null && m_saveTask.IsCompleted)
        {
            if (m_saveTask.Exception != null) Debug.LogError("World save failed: " + m_saveTask.Exception.GetBaseException().Message);
            m_saveTask = null;
            m_saving = false;
        }
        m_zdoMan.Update(dt);
        UpdateNetwork(dt);
    }

    private void OnDestroy()
    {
        StopNetwork();
        m_zdoMan?.ShutDown();
        if (instance == this) instance = null;
    }

    public bool IsServer() => m_isServer;

    /// <summary>Players in the world: over the network when there is a session, else this one.</summary>
    public int GetNrOfPlayers()
    {
        int net = GetNetPlayerCount();
        if (net >= 0) return net;
        return Player.m_localPlayer != null ? 1 : 0;
    }

    public string GetWorldName() => m_world != null ? m_world.m_name : "";

    public string GetWorldSeedName() => m_world != null ? m_world.m_seedName : "";

    public int GetWorldSeed() => m_world != null ? m_world.m_seed : 0;

    internal string LocalPlayerName() => Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerName() : Game.m_playerName;

    /// <summary>Where the world is loaded around on this peer: the local player, or the spawn point
    /// before there is one.</summary>
    public Vector3 GetReferencePosition()
    {
        if (Player.m_localPlayer != null) return Player.m_localPlayer.transform.position;
        return m_referencePosition;
    }

    public void SetReferencePosition(Vector3 pos) => m_referencePosition = pos;

    /// <summary>Every position the world is loaded around: this peer's (unless dedicated) and, on a
    /// server, each ready peer's.</summary>
    public void GetReferencePositions(List<Vector3> positions)
    {
        if (!IsDedicated()) positions.Add(GetReferencePosition());
        if (!IsServer()) return;
        foreach (ZNetPeer peer in GetPeers())
            if (peer.IsReady()) positions.Add(peer.m_refPos);
    }

    /// <summary>A client has been told the server's world: its generator starts.</summary>
    internal void OnServerWorld(string worldName, string seedName, int seed)
    {
        m_world = new World(worldName, seedName);
        m_world.m_seed = seed;
        WorldGenerator.Initialize(m_world);
    }

    // ---- the world file ----

    /// <summary>Reads the world file (a new world when there is none) and sets up its generator.</summary>
    public void LoadWorld()
    {
        if (m_world == null) m_world = new World("Dedicated", "Dedicated");
        string path = m_world.GetDBPath();
        byte[] data = File.Exists(path) ? File.ReadAllBytes(path) : null;
        if (data != null)
        {
            using (var reader = new BinaryReader(new MemoryStream(data)))
            {
                int version = reader.ReadInt32();
                m_world.m_seedName = reader.ReadString();
                m_world.m_seed = reader.ReadInt32();
                WorldGenerator.Initialize(m_world);
                AltBiomeWorldData.VerifyBiomeData();
                m_zdoMan.Load(reader, version);
                ZoneSystem.instance?.Load(reader, version);
                Game.m_spawnPoint = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
            }
            Debug.Log("ZNet: loaded world " + m_world.m_name + " (" + m_zdoMan.NrOfObjects() + " objects)");
        }
        else
        {
            WorldGenerator.Initialize(m_world);
            AltBiomeWorldData.VerifyBiomeData();
            Game.m_spawnPoint = Vector3.zero;
            Debug.Log("ZNet: new world " + m_world.m_name);
        }
        m_referencePosition = Game.m_spawnPoint;
    }

    /// <summary>Saves the world: the objects are gathered in this frame (the game stands still for
    /// that), then the file is written in the background; IsSaving stays true until it is written.
    /// With sync the write is waited for.</summary>
    public void SaveWorld(bool sync)
    {
        if (!IsServer() || m_world == null || m_saving) return;
        m_saving = true;
        var stream = new MemoryStream();
        using (var writer = new BinaryWriter(stream, System.Text.Encoding.UTF8, true))
        {
            writer.Write(WorldFileVersion);
            writer.Write(m_world.m_seedName);
            writer.Write(m_world.m_seed);
            m_zdoMan.Save(writer);
            if (ZoneSystem.instance != null) ZoneSystem.instance.Save(writer);
            else writer.Write(0);
            Vector3 spawn = Game.m_spawnPoint;
            writer.Write(spawn.x); writer.Write(spawn.y); writer.Write(spawn.z);
        }
        byte[] data = stream.ToArray();
        string path = m_world.GetDBPath();
        m_saveTask = Task.Run(() =>
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            string tmp = path + ".new";
            File.WriteAllBytes(tmp, data);
            if (File.Exists(path)) File.Delete(path);
            File.Move(tmp, path);
        });
        if (sync) { try { m_saveTask.Wait(); } catch { } }
        Debug.Log("ZNet: saving world " + m_world.m_name + " (" + m_zdoMan.NrOfObjects() + " objects, " + data.Length / 1024 + " KB)");
    }

    public bool IsSaving() => m_saving;

    /// <summary>Leaving the world: the server saves it (and waits for the file), then the session ends.</summary>
    public void Shutdown(bool save = true)
    {
        Debug.Log("ZNet: shutting down");
        if (save && IsServer() && m_world != null)
        {
            if (m_saving && m_saveTask != null) { try { m_saveTask.Wait(); } catch { } m_saving = false; }
            SaveWorld(true);
        }
        StopNetwork();
    }
}
