// Stand-in for Valheim's World: a world's name, seed and where its save file lives.
using System.IO;
using UnityEngine;

public partial class World
{
    public string m_name;
    public string m_seedName;
    public int m_seed;

    public World(string name, string seedName)
    {
        m_name = name;
        m_seedName = seedName;
        m_seed = seedName.GetStableHashCode();
    }

    /// <summary>The world's save file: worlds_local/NAME.db under the game's data folder.</summary>
    public string GetDBPath() => Path.Combine(Application.persistentDataPath, "worlds_local", m_name + ".db");
}
