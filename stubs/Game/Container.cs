// Stand-in for Valheim's Container: a chest. Its items are kept in its ZDO ("items", one name each,
// comma-separated) and read when it wakes.
using System.Collections.Generic;
using UnityEngine;

public partial class Container : MonoBehaviour
{
    public string m_name = "Chest";
    public int m_width = 5;
    public List<string> m_items = new List<string>();
    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_items = new List<string>();
        if (m_nview != null && m_nview.IsValid())
        {
            string items = m_nview.GetZDO().GetString("items");
            if (items.Length > 0) m_items.AddRange(items.Split(','));
        }
    }
}
