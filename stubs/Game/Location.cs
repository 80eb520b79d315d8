// Stand-in for Valheim's Location: the root of a placed location (a temple, a crypt...), the parts
// under it belong to it.
using UnityEngine;

public partial class Location : MonoBehaviour
{
    public bool m_hasInterior;

    private void Awake()
    {
        m_hasInterior = GetComponentInChildren<Room>(true) != null;
    }
}
