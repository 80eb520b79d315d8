// Stand-in only (no such class in the game): the player's actions the example host's commands
// trigger, done the way the game does them, and the contents of the game's two scenes ("start": the
// main menu; "main": the world). Actions that take frames (loading a world, logging out, a teleport)
// go on in the frames the host runs after the call. The networking half (StartServer, Connect) is in
// Net/GameHost.Net.cs: it sets ZNet up (World, SetServer / SetServerHost) and calls LoadScene("main").
using System;
using UnityEngine;
using UnityEngine.SceneManagement;

public static partial class GameHost
{
    /// <summary>The main menu: scene "start" with FejdStartup (its Awake sets up texts and items).</summary>
    public static void Boot()
    {
        LoadScene("start");
    }

    /// <summary>Starts a local world (loaded over the next frames; the player spawns once the zone is there).</summary>
    public static void StartWorld(string name)
    {
        if (ZNet.instance != null) { Debug.LogWarning("GameHost: already in a world; log out first"); return; }
        if (FejdStartup.instance == null) Boot();
        FejdStartup.instance.OnWorldStart(string.IsNullOrWhiteSpace(name) ? "Dedicated" : name.Trim());
    }

    /// <summary>Back to the main menu (over the next frames).</summary>
    public static void Logout()
    {
        if (Game.instance == null) { Debug.LogWarning("GameHost: not in a world"); return; }
        Game.instance.Logout();
    }

    /// <summary>`count` objects of a prefab near the player: their ZDOs now, their objects in the next
    /// frames (ZNetScene.CreateObject).</summary>
    public static void Spawn(string prefab, int count)
    {
        Player player = Player.m_localPlayer;
        ZNetScene scene = ZNetScene.instance;
        if (player == null || scene == null || ZDOMan.instance == null) { Debug.LogWarning("GameHost: spawn needs a player in a world"); return; }
        if (scene.GetPrefab(prefab) == null) { Debug.LogWarning("GameHost: no prefab called '" + prefab + "'"); return; }
        int hash = prefab.GetStableHashCode();
        Vector3 at = player.transform.position;
        for (int i = 0; i < Math.Max(1, count); i++)
        {
            // In a ring 3-8 m around the player.
            float angle = i * 2.39996f;
            float dist = 3f + i % 6;
            Vector3 p = at + new Vector3(Mathf.Cos(angle) * dist, 0f, Mathf.Sin(angle) * dist);
            p.y = ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(p) : at.y;
            ZDO zdo = ZDOMan.instance.CreateNewZDO(p, hash);
            zdo.SetRotation(Quaternion.Euler(0f, angle * Mathf.Rad2Deg, 0f));
        }
        Debug.Log("GameHost: spawning " + Math.Max(1, count) + " x " + prefab);
    }

    /// <summary>Opens a window: inventory, container, crafting (station), map or build (menu).</summary>
    public static void Open(string what)
    {
        Player player = Player.m_localPlayer;
        if (player == null) { Debug.LogWarning("GameHost: open needs a player in a world"); return; }
        switch ((what ?? "").Trim().ToLowerInvariant())
        {
            case "inventory":
                player.SetCraftingStation(null);
                InventoryGui.instance?.Hide();
                InventoryGui.instance?.Show(null, 1);
                break;
            case "container":
            case "chest":
                player.SetCraftingStation(null);
                Container chest = Nearest<Container>(player, "piece_chest_wood");
                InventoryGui.instance?.Hide();
                if (chest != null) InventoryGui.instance?.Show(chest, 1);
                break;
            case "crafting":
            case "crafting station":
            case "workbench":
                CraftingStation station = Nearest<CraftingStation>(player, "piece_workbench");
                player.SetCraftingStation(station);
                InventoryGui.instance?.Hide();
                InventoryGui.instance?.Show(null, 1);
                break;
            case "map":
                Minimap.instance?.SetMapMode(Minimap.MapMode.Small);
                Minimap.instance?.SetMapMode(Minimap.MapMode.Large);
                break;
            case "build":
                BuildUi.instance?.OpenBuildMenu();
                break;
            default:
                Debug.LogWarning("GameHost: open what? inventory, container, crafting, map or build");
                break;
        }
    }

    // The nearest loaded one within 10 m, else one placed beside the player now (its ZDO, then its
    // object through ZNetScene.CreateObject).
    private static T Nearest<T>(Player player, string prefab) where T : Component
    {
        T best = null;
        float bestD = 10f;
        foreach (T c in UnityEngine.Object.FindObjectsByType<T>(FindObjectsSortMode.None))
        {
            float d = Vector3.Distance(c.transform.position, player.transform.position);
            if (d < bestD) { best = c; bestD = d; }
        }
        if (best != null) return best;
        Vector3 p = player.transform.position + player.transform.forward * 2f;
        if (ZoneSystem.instance != null) p.y = ZoneSystem.instance.GetGroundHeight(p);
        ZDO zdo = ZDOMan.instance.CreateNewZDO(p, prefab.GetStableHashCode());
        GameObject go = ZNetScene.instance.CreateObject(zdo);
        return go != null ? go.GetComponent<T>() : null;
    }

    /// <summary>The player teleports to (x, z): a moment later it is moved, then waits for the zone.</summary>
    public static void Teleport(float x, float z)
    {
        Player player = Player.m_localPlayer;
        if (player == null) { Debug.LogWarning("GameHost: teleport needs a player in a world"); return; }
        float y = WorldGenerator.instance != null ? WorldGenerator.instance.GetHeight(x, z) : player.transform.position.y;
        player.TeleportTo(new Vector3(x, y, z), player.transform.rotation, true);
    }

    /// <summary>Saves: the world on the server (single player too), the player's profile.</summary>
    public static void Save()
    {
        if (ZNet.instance == null) { Debug.LogWarning("GameHost: nothing to save outside a world"); return; }
        Game.instance?.SavePlayerProfile();
        if (ZNet.instance.IsServer()) ZNet.instance.SaveWorld(false);
    }

    /// <summary>The game's asset clean-up.</summary>
    public static void Cleanup()
    {
        if (Game.instance == null) { Debug.LogWarning("GameHost: the asset clean-up runs in a world"); return; }
        Game.instance.CollectResources(true);
    }

    // ---- the scenes ----

    /// <summary>Loads a scene and makes its objects: "start" (the main menu) or "main" (the world).</summary>
    internal static void LoadScene(string name)
    {
        SceneManager.LoadScene(name);
        if (name == "main") BuildMain();
        else BuildStart();
    }

    private static void BuildStart()
    {
        var menu = new GameObject("_Menu");
        menu.AddComponent<FejdStartup>();
    }

    // The world's systems, in the order they wake: prefabs first, then the zones (so the world file's
    // zone part has somewhere to go), the session (which loads the world file), the rest, the screen.
    private static void BuildMain()
    {
        var main = new GameObject("_GameMain");
        main.AddComponent<ZNetScene>();
        main.AddComponent<ZoneSystem>();
        main.AddComponent<ZNet>();
        main.AddComponent<ObjectDB>().CopyOtherDB(FejdStartup.GetObjectDBPrefab());
        main.AddComponent<DungeonDB>();
        main.AddComponent<ClutterSystem>();
        main.AddComponent<EnvMan>();
        main.AddComponent<Pathfinding>();
        main.AddComponent<MonoUpdaters>();
        main.AddComponent<Game>();
        if (Application.isBatchMode) return;   // a dedicated server has no screen
        var gui = new GameObject("_GUI");
        gui.AddComponent<Hud>();
        gui.AddComponent<Minimap>();
        gui.AddComponent<InventoryGui>();
        gui.AddComponent<BuildUi>();
        gui.AddComponent<TextInput>();
    }
}
