// Stand-in for Valheim's FejdStartup: the main menu (scene "start"). When it wakes it sets up the
// texts and the item database; its Start reads the saved worlds. Starting a world loads scene "main".
using System.Collections.Generic;
using System.IO;
using UnityEngine;

public partial class FejdStartup : MonoBehaviour
{
    public static FejdStartup instance;

    // The game's item database prefab, made once per session.
    private static ObjectDB m_objectDBPrefab;

    private readonly List<string> m_worlds = new List<string>();

    private void Awake()
    {
        instance = this;
        Localization.instance.SetupLanguage("English");
        SetupObjectDB();
    }

    private void Start()
    {
        // The saved worlds, for the world list.
        m_worlds.Clear();
        string folder = Path.Combine(Application.persistentDataPath, "worlds_local");
        if (Directory.Exists(folder))
            foreach (string file in Directory.GetFiles(folder, "*.db"))
                m_worlds.Add(Path.GetFileNameWithoutExtension(file));
        Debug.Log("Main menu: " + m_worlds.Count + " saved world(s)");
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    /// <summary>The menu's item database: a copy of the game's item database prefab.</summary>
    public void SetupObjectDB()
    {
        if (m_objectDBPrefab == null) m_objectDBPrefab = ObjectDB.CreatePrefab();
        ObjectDB db = gameObject.AddComponent<ObjectDB>();
        db.CopyOtherDB(m_objectDBPrefab);
    }

    internal static ObjectDB GetObjectDBPrefab()
    {
        if (m_objectDBPrefab == null) m_objectDBPrefab = ObjectDB.CreatePrefab();
        return m_objectDBPrefab;
    }

    /// <summary>Starts a local world (single player: this game is the server, nobody can join).</summary>
    public void OnWorldStart(string worldName)
    {
        ZNet.m_world = new World(worldName, worldName);
        ZNet.ResetServerHost();
        ZNet.SetServer(false, 0);
        LoadMainScene();
    }

    public void LoadMainScene()
    {
        GameHost.LoadScene("main");
    }
}
