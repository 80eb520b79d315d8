// Stand-in for Valheim's ClutterSystem: grass and small clutter around the player, in 16 m patches.
// A missing patch is generated per frame (GenerateVegPatch: the blades' places and heights from the
// loaded terrain); patches out of range are dropped. Not run on a dedicated server (nothing to draw).
using System.Collections.Generic;
using UnityEngine;

public partial class ClutterSystem : MonoBehaviour
{
    public static ClutterSystem instance;

    public float m_grassPatchSize = 16f;
    public float m_distance = 48f;
    public int m_bladesPerPatch = 256;

    private Dictionary<Vector2s, Vector3[]> m_patches = new Dictionary<Vector2s, Vector3[]>();
    private readonly List<Vector2s> m_tempRemove = new List<Vector2s>();

    private void Awake()
    {
        instance = this;
        m_patches = new Dictionary<Vector2s, Vector3[]>();
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    private void Update()
    {
        Player player = Player.m_localPlayer;
        if (player == null || (ZNet.instance != null && ZNet.instance.IsDedicated())) return;
        Vector3 p = player.transform.position;
        int r = Mathf.CeilToInt(m_distance / m_grassPatchSize);
        int cx = Mathf.FloorToInt(p.x / m_grassPatchSize), cz = Mathf.FloorToInt(p.z / m_grassPatchSize);
        bool generated = false;
        for (int z = cz - r; z <= cz + r && !generated; z++)
            for (int x = cx - r; x <= cx + r && !generated; x++)
            {
                var id = new Vector2s(x, z);
                if (m_patches.ContainsKey(id)) continue;
                m_patches[id] = GenerateVegPatch(new Vector2(x * m_grassPatchSize, z * m_grassPatchSize));
                generated = true;
            }
        m_tempRemove.Clear();
        foreach (Vector2s id in m_patches.Keys)
            if (System.Math.Abs(id.x - cx) > r + 1 || System.Math.Abs(id.y - cz) > r + 1) m_tempRemove.Add(id);
        foreach (Vector2s id in m_tempRemove) m_patches.Remove(id);
    }

    /// <summary>The grass blades of one patch whose corner is at `corner` (x, z).</summary>
    public Vector3[] GenerateVegPatch(Vector2 corner)
    {
        var blades = new Vector3[m_bladesPerPatch];
        var rng = new System.Random((int)corner.x * 7349 ^ (int)corner.y * 4513);
        Heightmap hm = null;
        for (int i = 0; i < blades.Length; i++)
        {
            var b = new Vector3(corner.x + (float)rng.NextDouble() * m_grassPatchSize, 0f, corner.y + (float)rng.NextDouble() * m_grassPatchSize);
            if (hm == null || !hm.GetHeight(b, out float h)) { hm = Heightmap.FindHeightmap(b); h = 0f; if (hm != null) hm.GetHeight(b, out h); }
            b.y = h;
            blades[i] = b;
        }
        return blades;
    }
}
