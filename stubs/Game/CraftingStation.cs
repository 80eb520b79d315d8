// Stand-in for Valheim's CraftingStation: a workbench.
using UnityEngine;

public partial class CraftingStation : MonoBehaviour
{
    public string m_name = "$piece_workbench";
    public float m_useDistance = 20f;
}
