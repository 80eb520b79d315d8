// Stand-in for Valheim's Minimap: the map. It keeps which parts of the world the player has seen
// (explored, one cell per 40 m, saved per world next to the world file) and draws the large map from
// the world generator's biome grid the first time it is opened.
using System.IO;
using UnityEngine;

public partial class Minimap : MonoBehaviour
{
    public enum MapMode { None, Small, Large }

    public static Minimap instance;

    public MapMode m_mode = MapMode.None;
    public int m_textureSize = 512;

    private bool[] m_explored;
    private Color32[] m_mapImage;
    private float m_exploreTimer;

    private void Awake()
    {
        instance = this;
    }

    private void Start()
    {
        m_explored = new bool[m_textureSize * m_textureSize];
        LoadMapData();
        SetMapMode(MapMode.Small);
    }

    private void OnDestroy()
    {
        SaveMapData();
        if (instance == this) instance = null;
    }

    private string MapPath()
        => ZNet.World == null ? null : Path.Combine(Application.persistentDataPath, "worlds_local", ZNet.World.m_name + ".map");

    /// <summary>Reads what the player has explored of this world.</summary>
    public void LoadMapData()
    {
        string path = MapPath();
        if (path == null || !File.Exists(path)) return;
        byte[] data = File.ReadAllBytes(path);
        for (int i = 0; i < m_explored.Length && i / 8 < data.Length; i++)
            m_explored[i] = (data[i / 8] & (1 << (i % 8))) != 0;
    }

    private void SaveMapData()
    {
        // This stub saves the explored cells as a bit file beside the world file, while Valheim
        // keeps them in the player's profile for each world.
        string path = MapPath();
        if (path == null || m_explored == null) return;
        var data = new byte[(m_explored.Length + 7) / 8];
        for (int i = 0; i < m_explored.Length; i++)
            if (m_explored[i]) data[i / 8] |= (byte)(1 << (i % 8));
        try { Directory.CreateDirectory(Path.GetDirectoryName(path)); File.WriteAllBytes(path, data); } catch { }
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void SetMapMode(MapMode mode)
    {
        if (Game.m_noMap) mode = MapMode.None;
        if (mode == m_mode) return;
        if (mode == MapMode.Large && m_mapImage == null) GenerateWorldMap();
        m_mode = mode;
    }

    // The large map's picture: a colour per cell from the biome grid, dark where not explored.
    private void GenerateWorldMap()
    {
        WorldGenerator gen = WorldGenerator.instance;
        var image = new Color32[m_textureSize * m_textureSize];
        for (int y = 0; y < m_textureSize; y++)
            for (int x = 0; x < m_textureSize; x++)
            {
                Heightmap.Biome b = Heightmap.Biome.Ocean;
                if (gen != null && gen.m_biomeGrid != null)
                {
                    int g = WorldGenerator.PregenerateSize;
                    b = gen.m_biomeGrid[(y * g / m_textureSize) * g + x * g / m_textureSize];
                }
                Color32 c = BiomeColor(b);
                if (!m_explored[y * m_textureSize + x]) c = new Color32((byte)(c.r / 4), (byte)(c.g / 4), (byte)(c.b / 4), 255);
                image[y * m_textureSize + x] = c;
            }
        m_mapImage = image;
    }

    private static Color32 BiomeColor(Heightmap.Biome b)
    {
        switch (b)
        {
            case Heightmap.Biome.Meadows: return new Color32(120, 160, 60, 255);
            case Heightmap.Biome.BlackForest: return new Color32(40, 80, 40, 255);
            case Heightmap.Biome.Swamp: return new Color32(90, 70, 50, 255);
            case Heightmap.Biome.Mountain: return new Color32(220, 220, 230, 255);
            case Heightmap.Biome.Plains: return new Color32(200, 180, 90, 255);
            case Heightmap.Biome.Mistlands: return new Color32(60, 60, 80, 255);
            case Heightmap.Biome.AshLands: return new Color32(150, 40, 20, 255);
            case Heightmap.Biome.DeepNorth: return new Color32(240, 250, 255, 255);
            default: return new Color32(20, 50, 120, 255);
        }
    }

    private void Update()
    {
        Player player = Player.m_localPlayer;
        if (player == null || m_explored == null) return;
        m_exploreTimer += Time.deltaTime;
        // The scan runs every 0.25 s with a fixed 100 m radius in this stub, while Valheim takes
        // the interval and radius from fields of the Minimap.
        if (m_exploreTimer < 0.25f) return;
        m_exploreTimer = 0f;
        Explore(player.transform.position, 100f);
    }

    private void Explore(Vector3 p, float radius)
    {
        float cell = WorldGenerator.worldSize * 2f / m_textureSize;
        int cx = (int)((p.x + WorldGenerator.worldSize) / cell), cy = (int)((p.z + WorldGenerator.worldSize) / cell);
        int r = Mathf.CeilToInt(radius / cell);
        for (int y = cy - r; y <= cy + r; y++)
            for (int x = cx - r; x <= cx + r; x++)
                if (x >= 0 && y >= 0 && x < m_textureSize && y < m_textureSize && (x - cx) * (x - cx) + (y - cy) * (y - cy) <= r * r)
                {
                    if (!m_explored[y * m_textureSize + x] && m_mapImage != null) m_mapImage = null;   // redrawn when next opened
                    m_explored[y * m_textureSize + x] = true;
                }
    }
}
