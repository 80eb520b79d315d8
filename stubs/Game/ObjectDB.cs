// Stand-in for Valheim's ObjectDB: the item database (every item prefab, and an index of them by name
// hash). The game keeps one filled prefab of it and copies it into the one each scene uses.
using System.Collections.Generic;
using UnityEngine;

public partial class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;

    public List<GameObject> m_items = new List<GameObject>();
    private Dictionary<int, GameObject> m_itemByHash = new Dictionary<int, GameObject>();

    private static readonly string[] s_itemNames =
    {
        "Wood", "Stone", "Resin", "Flint", "Raspberry", "Blueberries", "Mushroom", "LeatherScraps", "DeerHide", "RawMeat",
        "Coal", "CopperOre", "TinOre", "Copper", "Tin", "Bronze", "FineWood", "Coins", "AxeStone", "AxeFlint",
        "Club", "Torch", "Hammer", "Hoe", "Bow", "ArrowWood", "ArrowFlint", "ShieldWood", "KnifeFlint", "SpearFlint",
    };

    private void Awake()
    {
        instance = this;
        m_itemByHash = new Dictionary<int, GameObject>();
        UpdateRegisters();
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    /// <summary>Takes over the item list of another database (the game's prefab of it).</summary>
    public void CopyOtherDB(ObjectDB other)
    {
        m_items = new List<GameObject>(other.m_items);
        UpdateRegisters();
    }

    /// <summary>Rebuilds the index of items by name hash.</summary>
    public void UpdateRegisters()
    {
        m_itemByHash.Clear();
        foreach (GameObject item in m_items)
            if (item != null) m_itemByHash[item.name.GetStableHashCode()] = item;
    }

    public GameObject GetItemPrefab(string name) => GetItemPrefab(name.GetStableHashCode());

    public GameObject GetItemPrefab(int hash) => m_itemByHash.TryGetValue(hash, out GameObject go) ? go : null;

    /// <summary>The game's filled database prefab: kept inactive for the whole session, items under it.</summary>
    internal static ObjectDB CreatePrefab()
    {
        var root = new GameObject("ObjectDB");
        root.SetActive(false);
        DontDestroyOnLoad(root);
        ObjectDB db = root.AddComponent<ObjectDB>();
        foreach (string name in s_itemNames)
        {
            var item = new GameObject(name);
            item.transform.SetParent(root.transform, false);
            item.AddComponent<ZNetView>();
            ItemDrop drop = item.AddComponent<ItemDrop>();
            drop.m_itemName = "$item_" + name.ToLowerInvariant();
            db.m_items.Add(item);
        }
        return db;
    }
}
