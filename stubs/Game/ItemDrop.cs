// Stand-in for Valheim's ItemDrop: an item lying in the world (and the item prefabs ObjectDB lists).
using UnityEngine;

public partial class ItemDrop : MonoBehaviour
{
    public string m_itemName = "";
    public int m_stack = 1;
    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.IsValid()) m_stack = m_nview.GetZDO().GetInt("stack", m_stack);
    }

    private void Update()
    {
        // Items fall to the ground.
        ZoneSystem zs = ZoneSystem.instance;
        if (zs == null || m_nview == null || !m_nview.IsOwner()) return;
        Vector3 p = transform.position;
        float ground = zs.GetGroundHeight(p);
        if (p.y > ground + 0.05f)
        {
            p.y = Mathf.Max(ground, p.y - 9.8f * Time.deltaTime);
            transform.position = p;
            m_nview.GetZDO().SetPosition(p);
        }
    }
}
