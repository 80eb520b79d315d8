// Stand-in for Valheim's CraftingStation: a workbench. All live ones are listed so the player can
// find the one in reach.
using System.Collections.Generic;
using UnityEngine;

public partial class CraftingStation : MonoBehaviour
{
    private static readonly List<CraftingStation> s_allStations = new List<CraftingStation>();

    public string m_name = "$piece_workbench";
    public float m_useDistance = 20f;

    private void Awake()
    {
        s_allStations.Add(this);
    }

    private void OnDestroy()
    {
        s_allStations.Remove(this);
    }

    /// <summary>The nearest station within use distance of a point, or null.</summary>
    public static CraftingStation FindClosestStationInRange(Vector3 point)
    {
        CraftingStation best = null;
        float bestD = float.MaxValue;
        foreach (CraftingStation s in s_allStations)
        {
            if (s == null) continue;
            float d = Vector3.Distance(s.transform.position, point);
            if (d <= s.m_useDistance && d < bestD) { best = s; bestD = d; }
        }
        return best;
    }
}
