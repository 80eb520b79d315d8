// Stand-in only (no such class in the game), its networking half: the host's --server start and its
// `connect` command. Both go into scene "main" as the game does: a dedicated server with its world
// loaded and listening on 127.0.0.1 at the port; a client with no world of its own, which gets the
// world (name, seed, spawn point, objects) from the server it joins.
using UnityEngine;

public static partial class GameHost
{
    /// <summary>Runs as a dedicated server: the world loaded (or made), listening on 127.0.0.1:port.</summary>
    public static void StartServer(string world, int port)
    {
        if (ZNet.instance != null) { Debug.LogWarning("GameHost: already in a world; log out first"); return; }
        if (FejdStartup.instance == null) Boot();
        string name = string.IsNullOrWhiteSpace(world) ? "Dedicated" : world.Trim();
        Debug.Log("GameHost: starting the dedicated server, world " + name + ", port " + port);
        ZNet.m_world = new World(name, name);
        ZNet.ResetServerHost();
        ZNet.SetServer(true, port);
        LoadScene("main");
    }

    /// <summary>Joins the server at host:port (connecting, the join and the world's arrival go on over
    /// the next frames; the player spawns once the zone around the spawn point is there).</summary>
    public static void Connect(string host, int port)
    {
        if (ZNet.instance != null) { Debug.LogWarning("GameHost: already in a world; log out first"); return; }
        if (FejdStartup.instance == null) Boot();
        Debug.Log("GameHost: joining " + host + ":" + port);
        ZNet.m_world = null;               // the server's world comes with the join
        ZNet.SetServer(false, 0);
        ZNet.SetServerHost(host, port);
        LoadScene("main");
    }
}
