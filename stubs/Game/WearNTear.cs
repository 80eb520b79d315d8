// Stand-in for Valheim's WearNTear: a built piece's support and wear. All live ones are listed
// (s_allInstances); MonoUpdaters updates the support of a batch of them each frame: a piece is held by
// the ground or by pieces next to it, losing some support with each step away from the ground.
using System.Collections.Generic;
using UnityEngine;

public partial class WearNTear : MonoBehaviour
{
    private static List<WearNTear> s_allInstances = new List<WearNTear>();
    private static int s_updateIndex;

    public float m_health = 400f;
    public float m_support;
    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.IsValid()) m_health = m_nview.GetZDO().GetFloat("health", m_health);
        s_allInstances.Add(this);
    }

    private void OnDestroy()
    {
        s_allInstances.Remove(this);
    }

    /// <summary>Updates the support of the next `count` pieces in turn.</summary>
    internal static void UpdateBatch(int count)
    {
        int n = s_allInstances.Count;
        for (int i = 0; i < count && i < n; i++)
        {
            if (s_updateIndex >= n) s_updateIndex = 0;
            s_allInstances[s_updateIndex++].UpdateSupport();
        }
    }

    /// <summary>This piece's support: full on the ground, else the best neighbour's less a step.</summary>
    public void UpdateSupport()
    {
        Vector3 p = transform.position;
        ZoneSystem zs = ZoneSystem.instance;
        if (zs != null && p.y - zs.GetGroundHeight(p) < 0.5f) { m_support = 100f; return; }
        float best = 0f;
        foreach (WearNTear other in s_allInstances)
        {
            if (other == this || other == null) continue;
            Vector3 d = other.transform.position - p;
            if (d.sqrMagnitude < 4f * 4f && other.m_support > best) best = other.m_support;
        }
        m_support = Mathf.Max(0f, best - 20f);
    }
}
