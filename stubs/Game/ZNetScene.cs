// Stand-in for Valheim's ZNetScene: the prefab registry (prefabs by name and by name hash) and the
// loaded world objects. Every frame it finds the ZDOs near the player(s), creates the missing ones'
// objects from their prefabs (CreateObject, nearest first, a few per frame) and removes the objects
// that went out of range. Prefabs are GameObjects kept under an inactive holder: a component a mod
// adds to one (ZNetScene.instance.GetPrefab("name").AddComponent<T>()) does not wake there, and
// comes with every copy made from it.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class ZNetScene : MonoBehaviour
{
    /// <summary>A kind of vegetation (or creature) zones get when they are generated.</summary>
    internal sealed partial class Vegetation
    {
        public string m_prefab;
        public Heightmap.Biome m_biome;
        public int m_min, m_max;
        public Vegetation(string prefab, Heightmap.Biome biome, int min, int max) { m_prefab = prefab; m_biome = biome; m_min = min; m_max = max; }
    }

    private const Heightmap.Biome Meadows = Heightmap.Biome.Meadows, Forest = Heightmap.Biome.BlackForest,
        Swamp = Heightmap.Biome.Swamp, Mountain = Heightmap.Biome.Mountain, Plains = Heightmap.Biome.Plains,
        Land = (Heightmap.Biome)0x27F;

    internal static readonly Vegetation[] s_vegetation =
    {
        new Vegetation("Beech1", Meadows, 8, 14), new Vegetation("Birch1", Meadows | Plains, 1, 4),
        new Vegetation("Oak1", Meadows, 0, 2), new Vegetation("FirTree", Forest | Mountain, 10, 18),
        new Vegetation("Pinetree_01", Forest, 3, 7), new Vegetation("SwampTree1", Swamp, 6, 10),
        new Vegetation("Rock_3", Land, 1, 3), new Vegetation("rock4_forest", Forest, 2, 4),
        new Vegetation("MineRock_Copper", Forest, 0, 1), new Vegetation("RaspberryBush", Meadows, 1, 3),
        new Vegetation("BlueberryBush", Forest, 1, 3), new Vegetation("Pickable_Flint", Meadows, 1, 2),
        new Vegetation("Pickable_Mushroom", Meadows | Forest, 0, 2),
        new Vegetation("Boar", Meadows, 0, 1), new Vegetation("Deer", Meadows, 0, 1), new Vegetation("Neck", Meadows, 0, 1),
        new Vegetation("Greydwarf", Forest, 0, 2), new Vegetation("Skeleton", Swamp, 0, 1), new Vegetation("Troll", Forest, 0, 1),
    };

    public static ZNetScene instance;

    public List<GameObject> m_prefabs = new List<GameObject>();
    public int m_maxCreatedPerFrame = 40;

    private Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
    private Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();
    private GameObject m_prefabRoot;
    private readonly List<ZDO> m_tempCurrentObjects = new List<ZDO>();
    private readonly List<ZDO> m_tempToCreate = new List<ZDO>();
    private readonly HashSet<ZDO> m_tempNear = new HashSet<ZDO>();
    private readonly List<ZDO> m_tempRemoved = new List<ZDO>();
    private readonly List<Vector3> m_tempRefPositions = new List<Vector3>();

    private void Awake()
    {
        instance = this;
        m_prefabs = new List<GameObject>();
        m_namedPrefabs = new Dictionary<int, GameObject>();
        m_instances = new Dictionary<ZDO, ZNetView>();
        m_prefabRoot = new GameObject("_NetScenePrefabs");
        m_prefabRoot.SetActive(false);
        m_prefabRoot.transform.SetParent(transform, false);
        BuildPrefabs();
        if (ObjectDB.instance != null)
            foreach (GameObject item in ObjectDB.instance.m_items)
                if (item != null) m_prefabs.Add(item);
        foreach (GameObject prefab in m_prefabs)
            m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    // The game's prefabs: every one has a ZNetView and the components of its kind.
    private void BuildPrefabs()
    {
        Prefab("Player", typeof(Player));
        foreach (string tree in new[] { "Beech1", "Birch1", "Oak1", "FirTree", "Pinetree_01", "SwampTree1" }) Prefab(tree, typeof(TreeBase));
        foreach (string rock in new[] { "Rock_3", "rock4_forest", "MineRock_Copper" }) Prefab(rock, typeof(Destructible));
        foreach (string bush in new[] { "RaspberryBush", "BlueberryBush", "Pickable_Flint", "Pickable_Mushroom" }) Prefab(bush, typeof(Pickable));
        foreach (string creature in new[] { "Boar", "Deer", "Neck", "Greydwarf", "Skeleton", "Troll" }) Prefab(creature, typeof(Character), typeof(MonsterAI));
        foreach (string piece in new[] { "wood_wall", "wood_floor", "wood_roof", "wood_beam", "stone_wall_2x1", "fire_pit", "sign" }) Prefab(piece, typeof(Piece), typeof(WearNTear));
        Prefab("piece_chest_wood", typeof(Piece), typeof(WearNTear), typeof(Container));
        Prefab("piece_workbench", typeof(Piece), typeof(WearNTear), typeof(CraftingStation));
        Prefab("LocationProxy", typeof(LocationProxy));
        // A plain breakable crate, placed only by `spawn`: the sample mod makes it slow to wake.
        Prefab("SampleCrate", typeof(Destructible));
    }

    private GameObject Prefab(string name, params Type[] components)
    {
        var go = new GameObject(name);
        go.transform.SetParent(m_prefabRoot.transform, false);   // under the inactive holder: nothing wakes
        go.AddComponent<ZNetView>();
        foreach (Type t in components) go.AddComponent(t);
        m_prefabs.Add(go);
        return go;
    }

    // ---- prefabs ----

    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());

    public GameObject GetPrefab(int hash) => m_namedPrefabs.TryGetValue(hash, out GameObject go) ? go : null;

    // ---- objects ----

    /// <summary>The object of a ZDO, made from its prefab at the ZDO's place.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public GameObject CreateObject(ZDO zdo)
    {
        GameObject prefab = GetPrefab(zdo.GetPrefab());
        if (prefab == null) return null;
        ZNetView.m_initZDO = zdo;
        try
        {
            return Instantiate(prefab, zdo.GetPosition(), zdo.GetRotation());
        }
        finally
        {
            ZNetView.m_initZDO = null;
        }
    }

    private void Update()
    {
        CreateDestroyObjects();
    }

    /// <summary>Brings the loaded objects in line with the ZDOs near the player(s).</summary>
    public void CreateDestroyObjects()
    {
        ZNet znet = ZNet.instance;
        ZDOMan zdoMan = ZDOMan.instance;
        if (znet == null || zdoMan == null) return;
        m_tempRefPositions.Clear();
        znet.GetReferencePositions(m_tempRefPositions);
        m_tempCurrentObjects.Clear();
        int area = ZoneSystem.instance != null ? ZoneSystem.instance.m_activeArea : 2;
        foreach (Vector3 pos in m_tempRefPositions)
            zdoMan.FindSectorObjects(ZoneSystem.GetZone(pos), area, m_tempCurrentObjects);
        CreateObjectsSorted(m_tempCurrentObjects, m_maxCreatedPerFrame);
        RemoveObjects(m_tempCurrentObjects);
    }

    /// <summary>Creates the objects not yet loaded, nearest first, at most maxCreatedPerFrame.</summary>
    public void CreateObjectsSorted(List<ZDO> currentNearObjects, int maxCreatedPerFrame)
    {
        m_tempToCreate.Clear();
        foreach (ZDO zdo in currentNearObjects)
            if (!m_instances.ContainsKey(zdo) && zdo.IsValid()) m_tempToCreate.Add(zdo);
        if (m_tempToCreate.Count == 0) return;
        Vector3 refPos = m_tempRefPositions.Count > 0 ? m_tempRefPositions[0] : Vector3.zero;
        m_tempToCreate.Sort((a, b) => (a.GetPosition() - refPos).sqrMagnitude.CompareTo((b.GetPosition() - refPos).sqrMagnitude));
        int created = 0;
        foreach (ZDO zdo in m_tempToCreate)
        {
            if (m_instances.ContainsKey(zdo)) continue;   // made while making another
            if (CreateObject(zdo) == null)
            {
                Debug.LogWarning("ZNetScene: no prefab for object " + zdo.m_uid + " (" + zdo.GetPrefab() + "); its ZDO is removed");
                ZDOMan.instance?.DestroyZDO(zdo);
            }
            if (++created >= maxCreatedPerFrame) break;
        }
    }

    /// <summary>Destroys the objects whose ZDOs are out of range or gone.</summary>
    public void RemoveObjects(List<ZDO> currentNearObjects)
    {
        m_tempNear.Clear();
        foreach (ZDO zdo in currentNearObjects) m_tempNear.Add(zdo);
        m_tempRemoved.Clear();
        foreach (var kv in m_instances)
            if (kv.Value == null || !kv.Key.IsValid() || !m_tempNear.Contains(kv.Key))
                m_tempRemoved.Add(kv.Key);
        foreach (ZDO zdo in m_tempRemoved)
        {
            ZNetView view = m_instances[zdo];
            m_instances.Remove(zdo);
            if (view != null) UnityEngine.Object.Destroy(view.gameObject);
        }
    }

    public ZNetView FindInstance(ZDO zdo) => zdo != null && m_instances.TryGetValue(zdo, out ZNetView view) ? view : null;

    public GameObject FindInstance(ZDOID id)
    {
        ZDO zdo = ZDOMan.instance?.GetZDO(id);
        ZNetView view = FindInstance(zdo);
        return view != null ? view.gameObject : null;
    }

    internal void AddInstance(ZDO zdo, ZNetView view) => m_instances[zdo] = view;

    internal void RemoveInstance(ZNetView view)
    {
        ZDO zdo = view.GetZDO();
        if (zdo != null && m_instances.TryGetValue(zdo, out ZNetView v) && ReferenceEquals(v, view)) m_instances.Remove(zdo);
    }

    /// <summary>Removes an object from the world: its ZDO too when this peer owns it.</summary>
    public void Destroy(GameObject go)
    {
        ZNetView view = go.GetComponent<ZNetView>();
        if (view != null && view.GetZDO() != null)
        {
            ZDO zdo = view.GetZDO();
            m_instances.Remove(zdo);
            if (zdo.IsOwner()) ZDOMan.instance?.DestroyZDO(zdo);
        }
        UnityEngine.Object.Destroy(go);
    }

    /// <summary>Leaving the world: every loaded object goes (their ZDOs stay for the save).</summary>
    public void Shutdown()
    {
        foreach (ZNetView view in new List<ZNetView>(m_instances.Values))
            if (view != null) UnityEngine.Object.Destroy(view.gameObject);
        m_instances.Clear();
    }
}
