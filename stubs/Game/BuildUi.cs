// Stand-in for the game's build menu: the list of pieces the player can build, by category. The
// first time it opens it builds an element per piece.
using System.Collections.Generic;
using UnityEngine;

public partial class BuildUi : MonoBehaviour
{
    public static BuildUi instance;

    private bool m_visible;
    private List<GameObject> m_elements;

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public bool IsVisible() => m_visible;

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void OpenBuildMenu()
    {
        if (m_elements == null)
        {
            m_elements = new List<GameObject>();
            ZNetScene scene = ZNetScene.instance;
            if (scene != null)
                foreach (GameObject prefab in scene.m_prefabs)
                {
                    Piece piece = prefab.GetComponent<Piece>();
                    if (piece == null) continue;
                    var element = new GameObject(prefab.name);
                    element.transform.SetParent(transform, false);
                    element.transform.localPosition = new Vector3(m_elements.Count % 10 * 64f, -(m_elements.Count / 10) * 64f, 0f);
                    m_elements.Add(element);
                }
        }
        m_visible = true;
    }

    private void Update()
    {
        if (m_visible && Input.GetKeyDown(KeyCode.Escape)) m_visible = false;
    }
}
