// Stand-in for Valheim's ZoneSystem: the world in 64 m zones. Zones near the player are loaded
// (a Heightmap each); zones are generated once, on the server (their locations and vegetation
// become ZDOs), and remembered in the world file. Locations (ZoneLocation) are placed over the world
// when it is new and spawned, as LocationProxy objects, when their zone is generated.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class ZoneSystem : MonoBehaviour
{
    public const float m_zoneSize = 64f;
    public const float m_waterLevel = 30f;

    /// <summary>A kind of location: its prefab and how many the world gets.</summary>
    public partial class ZoneLocation
    {
        public string m_prefabName;
        public int m_hash;
        public GameObject m_prefab;
        public Heightmap.Biome m_biome;
        public int m_quantity;
        public bool m_dungeon;
    }

    /// <summary>One placed location: which, where, and whether its zone has spawned it.</summary>
    public partial class LocationInstance
    {
        public ZoneLocation m_location;
        public Vector3 m_position;
        public bool m_placed;
    }

    private partial class ZoneData
    {
        public GameObject m_root;
        public float m_ttl;
    }

    public static ZoneSystem instance;

    public int m_activeArea = 2;        // zones loaded around a player: 5 x 5
    public int m_activeDistantArea = 3; // zones generated ahead (ghost zones): 7 x 7

    public List<ZoneLocation> m_locations = new List<ZoneLocation>();
    private readonly Dictionary<Vector2s, LocationInstance> m_locationInstances = new Dictionary<Vector2s, LocationInstance>();
    private readonly Dictionary<Vector2s, ZoneData> m_zones = new Dictionary<Vector2s, ZoneData>();
    private readonly HashSet<Vector2s> m_generatedZones = new HashSet<Vector2s>();
    private readonly List<Vector3> m_tempRefPositions = new List<Vector3>();
    private readonly List<Vector2s> m_tempZones = new List<Vector2s>();
    private GameObject m_locationPrefabRoot;
    private float m_updateTimer;

    private void Awake()
    {
        instance = this;
        m_locations = new List<ZoneLocation>();
    }

    private void Start()
    {
        SetupLocations();
        foreach (var (zone, name, pos, placed) in m_pendingLocations)
        {
            ZoneLocation loc = GetLocation(name);
            if (loc != null) m_locationInstances[zone] = new LocationInstance { m_location = loc, m_position = pos, m_placed = placed };
        }
        m_pendingLocations.Clear();
        if (ZNet.instance != null && ZNet.instance.IsServer()) GenerateLocationsIfNeeded();
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    // ---- zones ----

    public static Vector2s GetZone(Vector3 point)
        => new Vector2s(Mathf.FloorToInt((point.x + m_zoneSize / 2f) / m_zoneSize), Mathf.FloorToInt((point.z + m_zoneSize / 2f) / m_zoneSize));

    public static Vector3 GetZonePos(Vector2s id) => new Vector3(id.x * m_zoneSize, 0f, id.y * m_zoneSize);

    public bool IsZoneLoaded(Vector3 point) => IsZoneLoaded(GetZone(point));

    /// <summary>Loaded: its terrain is up (a dedicated server has none: generated is enough).</summary>
    public bool IsZoneLoaded(Vector2s zone)
    {
        if (ZNet.instance != null && ZNet.instance.IsDedicated()) return m_generatedZones.Contains(zone);
        return m_zones.ContainsKey(zone) && (m_generatedZones.Contains(zone) || !ZNet.instance.IsServer());
    }

    /// <summary>The ground height at a point: the loaded terrain's, else the generator's.</summary>
    public float GetGroundHeight(Vector3 p)
    {
        Heightmap hm = Heightmap.FindHeightmap(p);
        if (hm != null && hm.GetHeight(p, out float h)) return h;
        return WorldGenerator.instance != null ? WorldGenerator.instance.GetHeight(p.x, p.z) : 0f;
    }

    private void Update()
    {
        if (ZNet.instance == null || WorldGenerator.instance == null) return;
        m_updateTimer += Time.deltaTime;
        if (m_updateTimer < 0.05f) return;
        m_updateTimer = 0f;
        m_tempRefPositions.Clear();
        ZNet.instance.GetReferencePositions(m_tempRefPositions);
        bool server = ZNet.instance.IsServer();
        bool dedicated = ZNet.instance.IsDedicated();
        foreach (Vector3 refPoint in m_tempRefPositions)
        {
            // One zone per update each: loading the world spreads over frames, as in the game.
            if (!dedicated && CreateLocalZones(refPoint)) break;
            if (server && CreateGhostZones(refPoint)) break;
        }
        UpdateTTL(m_updateTimer + 0.05f);
    }

    /// <summary>Loads the nearest not yet loaded zone around a point; true when it loaded one.</summary>
    public bool CreateLocalZones(Vector3 refPoint)
    {
        Vector2s center = GetZone(refPoint);
        foreach (Vector2s zone in ZonesByDistance(center, m_activeArea))
        {
            if (m_zones.TryGetValue(zone, out ZoneData data)) { data.m_ttl = 0f; continue; }
            // A client waits for the server to generate the zone; its objects come as ZDOs.
            if (SpawnZone(zone, false, out GameObject root))
            {
                m_zones[zone] = new ZoneData { m_root = root };
                return true;
            }
        }
        return false;
    }

    /// <summary>Generates (without loading) the nearest zone of the outer ring not yet generated.</summary>
    public bool CreateGhostZones(Vector3 refPoint)
    {
        Vector2s center = GetZone(refPoint);
        foreach (Vector2s zone in ZonesByDistance(center, m_activeDistantArea))
        {
            if (m_generatedZones.Contains(zone)) continue;
            SpawnZone(zone, true, out _);
            return true;
        }
        return false;
    }

    private List<Vector2s> ZonesByDistance(Vector2s center, int area)
    {
        m_tempZones.Clear();
        for (int r = 0; r <= area; r++)
            for (int y = center.y - r; y <= center.y + r; y++)
                for (int x = center.x - r; x <= center.x + r; x++)
                    if (Math.Max(Math.Abs(x - center.x), Math.Abs(y - center.y)) == r)
                        m_tempZones.Add(new Vector2s(x, y));
        return m_tempZones;
    }

    /// <summary>Loads a zone (its terrain) and, on the server, generates it the first time: its
    /// locations and vegetation. A ghost zone is only generated.</summary>
    public bool SpawnZone(Vector2s zoneID, bool ghost, out GameObject root)
    {
        root = null;
        Vector3 pos = GetZonePos(zoneID);
        if (!ghost)
        {
            root = new GameObject("Zone " + zoneID);
            root.transform.position = pos;
            Heightmap hm = root.AddComponent<Heightmap>();
            hm.Regenerate();
        }
        if (ZNet.instance.IsServer() && !m_generatedZones.Contains(zoneID))
        {
            PlaceLocations(zoneID);
            PlaceVegetation(zoneID);
            m_generatedZones.Add(zoneID);
        }
        return true;
    }

    private void UpdateTTL(float dt)
    {
        List<Vector2s> old = null;
        foreach (var kv in m_zones)
        {
            kv.Value.m_ttl += dt;
            if (kv.Value.m_ttl > 4f) (old ??= new List<Vector2s>()).Add(kv.Key);
        }
        if (old == null) return;
        foreach (Vector2s zone in old)
        {
            if (m_zones[zone].m_root != null) Destroy(m_zones[zone].m_root);
            m_zones.Remove(zone);
        }
    }

    // ---- what a zone gets when it is generated ----

    /// <summary>Spawns the location placed in this zone, if any.</summary>
    public void PlaceLocations(Vector2s zoneID)
    {
        if (!m_locationInstances.TryGetValue(zoneID, out LocationInstance li) || li.m_placed) return;
        li.m_placed = true;
        int seed = WorldGenerator.instance.GetSeed() + zoneID.x * 4271 + zoneID.y * 9187;
        SpawnProxyLocation(li.m_location.m_hash, seed, li.m_position, Quaternion.Euler(0f, (seed & 0xFF) * 1.4f, 0f));
    }

    /// <summary>Trees, rocks, bushes and the first creatures of a zone, by its biome, as ZDOs.</summary>
    public void PlaceVegetation(Vector2s zoneID)
    {
        WorldGenerator gen = WorldGenerator.instance;
        ZNetScene scene = ZNetScene.instance;
        if (gen == null || scene == null) return;
        var rng = new System.Random(gen.GetSeed() ^ (zoneID.x * 73856093) ^ (zoneID.y * 19349663));
        Vector3 center = GetZonePos(zoneID);
        foreach (ZNetScene.Vegetation veg in ZNetScene.s_vegetation)
        {
            int count = rng.Next(veg.m_min, veg.m_max + 1);
            for (int i = 0; i < count; i++)
            {
                float x = center.x + (float)(rng.NextDouble() - 0.5) * m_zoneSize;
                float z = center.z + (float)(rng.NextDouble() - 0.5) * m_zoneSize;
                if ((gen.GetBiome(x, z) & veg.m_biome) == 0) continue;
                float y = gen.GetHeight(x, z);
                if (y < m_waterLevel + 0.5f) continue;
                ZDO zdo = ZDOMan.instance.CreateNewZDO(new Vector3(x, y, z), veg.m_prefab.GetStableHashCode());
                zdo.SetRotation(Quaternion.Euler(0f, (float)rng.NextDouble() * 360f, 0f));
            }
        }
    }

    // ---- locations ----

    /// <summary>The kinds of location, each with its prefab (kept inactive under this object).</summary>
    public void SetupLocations()
    {
        m_locations.Clear();
        if (m_locationPrefabRoot == null)
        {
            m_locationPrefabRoot = new GameObject("_Locations");
            m_locationPrefabRoot.SetActive(false);
            m_locationPrefabRoot.transform.SetParent(transform, false);
        }
        AddLocation("StartTemple", Heightmap.Biome.Meadows, 1, 6, false);
        AddLocation("Runestone_Meadows", Heightmap.Biome.Meadows, 20, 2, false);
        AddLocation("AbandonedLogCabin02", Heightmap.Biome.Meadows | Heightmap.Biome.BlackForest, 20, 8, false);
        AddLocation("Crypt2", Heightmap.Biome.BlackForest, 30, 4, true);
        AddLocation("TrollCave02", Heightmap.Biome.BlackForest, 15, 6, true);
        AddLocation("Eikthyrnir", Heightmap.Biome.Meadows, 1, 4, false);
    }

    private void AddLocation(string name, Heightmap.Biome biome, int quantity, int parts, bool dungeon)
    {
        var prefab = new GameObject(name);
        prefab.transform.SetParent(m_locationPrefabRoot.transform, false);
        prefab.AddComponent<Location>();
        for (int i = 0; i < parts; i++)
        {
            var part = new GameObject(dungeon ? "Room" + i : "Part" + i);
            part.transform.SetParent(prefab.transform, false);
            part.transform.localPosition = new Vector3((i % 3) * 6f - 6f, 0f, (i / 3) * 6f);
            if (dungeon) part.AddComponent<Room>();
        }
        m_locations.Add(new ZoneLocation { m_prefabName = name, m_hash = name.GetStableHashCode(), m_prefab = prefab, m_biome = biome, m_quantity = quantity, m_dungeon = dungeon });
    }

    public ZoneLocation GetLocation(int hash)
    {
        foreach (ZoneLocation loc in m_locations)
            if (loc.m_hash == hash) return loc;
        return null;
    }

    public ZoneLocation GetLocation(string name) => GetLocation(name.GetStableHashCode());

    /// <summary>A new world gets its locations: each kind in zones of its biome, the start temple at
    /// the centre. An existing world keeps those of its file.</summary>
    public void GenerateLocationsIfNeeded()
    {
        if (m_locationInstances.Count > 0 || WorldGenerator.instance == null) return;
        WorldGenerator gen = WorldGenerator.instance;
        var rng = new System.Random(gen.GetSeed());
        foreach (ZoneLocation loc in m_locations)
        {
            if (loc.m_prefabName == "StartTemple") { Place(loc, new Vector2s(0, 0)); continue; }
            int placed = 0;
            for (int attempt = 0; attempt < loc.m_quantity * 200 && placed < loc.m_quantity; attempt++)
            {
                int range = loc.m_prefabName == "Eikthyrnir" ? 8 : 60;
                var zone = new Vector2s(rng.Next(-range, range + 1), rng.Next(-range, range + 1));
                if (m_locationInstances.ContainsKey(zone)) continue;
                Vector3 p = GetZonePos(zone);
                if ((gen.GetBiome(p.x, p.z) & loc.m_biome) == 0 || gen.GetHeight(p.x, p.z) < m_waterLevel + 1f) continue;
                Place(loc, zone);
                placed++;
            }
        }
        Debug.Log("ZoneSystem: " + m_locationInstances.Count + " locations placed");
    }

    private void Place(ZoneLocation loc, Vector2s zone)
    {
        Vector3 p = GetZonePos(zone);
        p.y = WorldGenerator.instance.GetHeight(p.x, p.z);
        m_locationInstances[zone] = new LocationInstance { m_location = loc, m_position = p };
    }

    /// <summary>Spawns a location: its LocationProxy object, which builds the location from its prefab.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public GameObject SpawnProxyLocation(int hash, int seed, Vector3 position, Quaternion rotation)
    {
        ZNetScene scene = ZNetScene.instance;
        if (scene == null) return null;
        ZDO zdo = ZDOMan.instance.CreateNewZDO(position, "LocationProxy".GetStableHashCode());
        zdo.SetRotation(rotation);
        zdo.Set("location", hash);
        zdo.Set("seed", seed);
        return scene.CreateObject(zdo);
    }

    // ---- the world file ----

    internal void Save(BinaryWriter w)
    {
        w.Write(m_generatedZones.Count);
        foreach (Vector2s z in m_generatedZones) { w.Write(z.x); w.Write(z.y); }
        w.Write(m_locationInstances.Count);
        foreach (var kv in m_locationInstances)
        {
            w.Write(kv.Key.x); w.Write(kv.Key.y);
            w.Write(kv.Value.m_location.m_prefabName);
            w.Write(kv.Value.m_position.x); w.Write(kv.Value.m_position.y); w.Write(kv.Value.m_position.z);
            w.Write(kv.Value.m_placed);
        }
    }

    internal void Load(BinaryReader r, int version)
    {
        m_generatedZones.Clear();
        int n = r.ReadInt32();
        for (int i = 0; i < n; i++) m_generatedZones.Add(new Vector2s(r.ReadInt16(), r.ReadInt16()));
        m_pendingLocations.Clear();
        int l = r.ReadInt32();
        for (int i = 0; i < l; i++)
        {
            var zone = new Vector2s(r.ReadInt16(), r.ReadInt16());
            string name = r.ReadString();
            var pos = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
            bool placed = r.ReadBoolean();
            m_pendingLocations.Add((zone, name, pos, placed));
        }
    }

    // Locations read from the file before SetupLocations has made their kinds (bound in Start).
    private readonly List<(Vector2s zone, string name, Vector3 pos, bool placed)> m_pendingLocations = new List<(Vector2s, string, Vector3, bool)>();
}
