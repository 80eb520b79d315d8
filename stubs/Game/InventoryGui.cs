// Stand-in for Valheim's InventoryGui: the inventory window, also showing a chest's contents
// (Show with a container) or the crafting list (when the player is at a crafting station). The first
// time it opens it builds its slot elements; every open fills them.
using System.Collections.Generic;
using UnityEngine;

public partial class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;

    public int m_playerSlots = 32;
    public int m_containerSlots = 40;

    private bool m_visible;
    private Container m_currentContainer;
    private List<GameObject> m_playerGrid;
    private List<GameObject> m_containerGrid;
    private List<string> m_recipeList = new List<string>();

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public static bool IsVisible() => instance != null && instance.m_visible;

    /// <summary>Opens the window (with a container's contents when one is given).</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void Show(Container container, int activeGroup = 1)
    {
        if (m_playerGrid == null) m_playerGrid = BuildGrid("PlayerGrid", m_playerSlots);
        if (container != null && m_containerGrid == null) m_containerGrid = BuildGrid("ContainerGrid", m_containerSlots);
        m_currentContainer = container;
        m_visible = true;
        if (container != null)
            for (int i = 0; i < m_containerGrid.Count; i++)
                m_containerGrid[i].name = i < container.m_items.Count ? container.m_items[i] : "Empty";
        Player player = Player.m_localPlayer;
        CraftingStation station = player != null ? player.GetCurrentCraftingStation() : null;
        if (station != null) UpdateRecipeList(station);
    }

    public void Hide()
    {
        m_visible = false;
        m_currentContainer = null;
    }

    private List<GameObject> BuildGrid(string name, int slots)
    {
        var grid = new GameObject(name);
        grid.transform.SetParent(transform, false);
        var list = new List<GameObject>(slots);
        for (int i = 0; i < slots; i++)
        {
            var slot = new GameObject("Empty");
            slot.transform.SetParent(grid.transform, false);
            slot.transform.localPosition = new Vector3(i % 8 * 70f, -(i / 8) * 70f, 0f);
            list.Add(slot);
        }
        return list;
    }

    // What can be made here: every item the item database knows.
    private void UpdateRecipeList(CraftingStation station)
    {
        m_recipeList.Clear();
        if (ObjectDB.instance == null) return;
        foreach (GameObject item in ObjectDB.instance.m_items)
            if (item != null) m_recipeList.Add(station.m_name + ": " + item.name);
        m_recipeList.Sort();
    }

    private void Update()
    {
        if (m_visible && Input.GetKeyDown(KeyCode.Escape)) Hide();
    }
}
