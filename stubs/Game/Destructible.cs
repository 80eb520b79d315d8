// Stand-in for Valheim's Destructible: a rock or other thing that can be broken. Reads its health
// from its ZDO when it wakes; each frame it checks whether it has been broken.
using UnityEngine;

public partial class Destructible : MonoBehaviour
{
    public float m_health = 50f;
    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.IsValid()) m_health = m_nview.GetZDO().GetFloat("health", m_health);
    }

    private void Update()
    {
        if (m_health <= 0f && m_nview != null && m_nview.IsOwner()) ZNetScene.instance?.Destroy(gameObject);
    }
}
