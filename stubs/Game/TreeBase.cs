// Stand-in for Valheim's TreeBase: a tree. Reads its health from its ZDO when it wakes and sways
// in the wind each frame.
using UnityEngine;

public partial class TreeBase : MonoBehaviour
{
    public float m_health = 100f;
    private ZNetView m_nview;
    private float m_sway;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.IsValid()) m_health = m_nview.GetZDO().GetFloat("health", m_health);
    }

    private void Update()
    {
        m_sway = Mathf.Sin(Time.time * 0.7f + transform.position.x) * 0.5f;
    }
}
