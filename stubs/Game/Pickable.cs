// Stand-in for Valheim's Pickable: a bush or item that can be picked and grows back. Reads whether it
// has been picked from its ZDO when it wakes; each frame it checks whether it has grown back.
using UnityEngine;

public partial class Pickable : MonoBehaviour
{
    public float m_respawnSeconds = 300f;
    private ZNetView m_nview;
    private bool m_picked;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.IsValid()) m_picked = m_nview.GetZDO().GetBool("picked");
    }

    private void Update()
    {
        if (!m_picked || m_nview == null || !m_nview.IsOwner()) return;
        long pickedAt = m_nview.GetZDO().GetLong("picked_time");
        if (System.DateTime.UtcNow.Ticks - pickedAt > (long)(m_respawnSeconds * 1e7))
        {
            m_picked = false;
            m_nview.GetZDO().Set("picked", false);
        }
    }
}
