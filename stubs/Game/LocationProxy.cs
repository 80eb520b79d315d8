// Stand-in for Valheim's LocationProxy: the networked stand-in of a location. When it wakes it builds
// the location from the location's prefab (ZoneSystem.GetLocation of the hash its ZDO holds).
using UnityEngine;

public partial class LocationProxy : MonoBehaviour
{
    private GameObject m_instance;

    private void Awake()
    {
        ZNetView nview = GetComponent<ZNetView>();
        ZoneSystem zs = ZoneSystem.instance;
        if (nview == null || !nview.IsValid() || zs == null) return;
        ZoneSystem.ZoneLocation location = zs.GetLocation(nview.GetZDO().GetInt("location"));
        if (location == null || location.m_prefab == null) return;
        m_instance = Instantiate(location.m_prefab, transform.position, transform.rotation);
        m_instance.transform.SetParent(transform, true);
        m_instance.SetActive(true);
    }
}
