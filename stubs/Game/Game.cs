// Stand-in for Valheim's Game: the running game in scene "main". It spawns the player once the zone
// of the spawn point has loaded, runs the logout (IsShuttingDown for a frame, then the world is saved,
// the objects go and the main menu comes back), and runs the asset clean-up (CollectResources).
using System.IO;
using UnityEngine;

public partial class Game : MonoBehaviour
{
    public static Game instance;

    public static bool m_noMap;

    // Where the player comes into the world: saved in the world file (where the player last left it).
    internal static Vector3 m_spawnPoint = Vector3.zero;
    internal static string m_playerName = "Viking";

    private bool m_shuttingDown;
    private int m_shutdownFrames;
    private bool m_playerSpawned;

    private void Awake()
    {
        instance = this;
        m_playerSpawned = false;
    }

    private void Start()
    {
        // The first time in a world the player comes in beside the start temple.
        if (m_spawnPoint == Vector3.zero) m_spawnPoint = new Vector3(4f, 0f, 4f);
        ZNet.instance?.SetReferencePosition(m_spawnPoint);
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    // Closing the game from the world saves it, as a logout does.
    private void OnApplicationQuit()
    {
        if (m_shuttingDown) return;
        m_shuttingDown = true;
        if (Player.m_localPlayer != null) m_spawnPoint = Player.m_localPlayer.transform.position;
        SavePlayerProfile();
        ZNet.instance?.Shutdown();
    }

    private void Update()
    {
        if (m_shuttingDown) { UpdateShutdown(); return; }
        UpdateRespawn();
    }

    private void UpdateRespawn()
    {
        if (m_playerSpawned || ZNet.instance == null || ZNet.instance.IsDedicated()) return;
        if (!ZNet.instance.IsServer() && (ZDOMan.instance == null || !ZDOMan.instance.m_gotData)) return;
        ZoneSystem zs = ZoneSystem.instance;
        if (zs == null || WorldGenerator.instance == null || !zs.IsZoneLoaded(m_spawnPoint)) return;
        Vector3 p = m_spawnPoint;
        p.y = zs.GetGroundHeight(p);
        SpawnPlayer(p);
    }

    /// <summary>Makes the local player at a point and tells it it has arrived.</summary>
    public Player SpawnPlayer(Vector3 spawnPoint)
    {
        GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("Player") : null;
        if (prefab == null) return null;
        GameObject go = Instantiate(prefab, spawnPoint, Quaternion.identity);
        Player player = go.GetComponent<Player>();
        player.m_playerName = m_playerName;
        player.SetLocalPlayer();
        m_playerSpawned = true;
        player.OnSpawned();
        return player;
    }

    /// <summary>Leaves the world for the main menu (over the next frames).</summary>
    public void Logout()
    {
        if (m_shuttingDown) return;
        m_shuttingDown = true;
        m_shutdownFrames = 0;
        Debug.Log("Game: logging out");
    }

    public bool IsShuttingDown() => m_shuttingDown;

    private void UpdateShutdown()
    {
        m_shutdownFrames++;
        if (m_shutdownFrames == 1)
        {
            // The player's place is kept for next time; the world is saved.
            if (Player.m_localPlayer != null) m_spawnPoint = Player.m_localPlayer.transform.position;
            SavePlayerProfile();
            ZNet.instance?.Shutdown();
        }
        else if (m_shutdownFrames >= 2)
        {
            ZNetScene.instance?.Shutdown();
            GameHost.LoadScene("start");
        }
    }

    /// <summary>Writes the player's profile (name, world, place).</summary>
    public void SavePlayerProfile()
    {
        Player player = Player.m_localPlayer;
        if (player == null) return;
        string folder = Path.Combine(Application.persistentDataPath, "characters_local");
        Directory.CreateDirectory(folder);
        Vector3 p = player.transform.position;
        File.WriteAllText(Path.Combine(folder, m_playerName + ".fch"),
            m_playerName + "\n" + (ZNet.World?.m_name ?? "") + "\n" + p.x.ToString(System.Globalization.CultureInfo.InvariantCulture) + " " +
            p.y.ToString(System.Globalization.CultureInfo.InvariantCulture) + " " + p.z.ToString(System.Globalization.CultureInfo.InvariantCulture) + "\n");
    }

    /// <summary>The asset clean-up: asks Unity to unload what nothing uses any more.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void CollectResources(bool displayMessage)
    {
        Resources.UnloadUnusedAssets();
        if (displayMessage) Debug.Log("Game: unused assets unloaded");
    }
}
