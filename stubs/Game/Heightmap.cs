// Stand-in for Valheim's Heightmap: one zone's terrain, a grid of heights read from the world
// generator (Regenerate), and the Biome enum.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class Heightmap : MonoBehaviour
{
    [Flags]
    public enum Biome
    {
        None = 0,
        Meadows = 1,
        Swamp = 2,
        Mountain = 4,
        BlackForest = 8,
        Plains = 16,
        AshLands = 32,
        DeepNorth = 64,
        Ocean = 256,
        Mistlands = 512
    }

    public const int m_width = 32;      // cells per side
    public const float m_scale = 2f;    // metres per cell

    private static readonly List<Heightmap> s_heightmaps = new List<Heightmap>();

    private float[] m_heights;
    private Biome m_biome;

    private void Awake()
    {
        s_heightmaps.Add(this);
    }

    private void OnDestroy()
    {
        s_heightmaps.Remove(this);
    }

    /// <summary>Reads the zone's heights from the world generator.</summary>
    public void Regenerate()
    {
        WorldGenerator gen = WorldGenerator.instance;
        if (gen == null) return;
        Vector3 c = transform.position;
        int n = m_width + 1;
        var heights = new float[n * n];
        float half = m_width * m_scale / 2f;
        for (int y = 0; y < n; y++)
            for (int x = 0; x < n; x++)
                heights[y * n + x] = gen.GetHeight(c.x - half + x * m_scale, c.z - half + y * m_scale);
        m_heights = heights;
        m_biome = gen.GetBiome(c.x, c.z);
    }

    public Biome GetBiome() => m_biome;

    /// <summary>The height at a point of this zone (nearest grid point).</summary>
    public bool GetHeight(Vector3 worldPos, out float height)
    {
        height = 0f;
        if (m_heights == null) return false;
        Vector3 c = transform.position;
        float half = m_width * m_scale / 2f;
        int x = Mathf.RoundToInt((worldPos.x - c.x + half) / m_scale);
        int y = Mathf.RoundToInt((worldPos.z - c.z + half) / m_scale);
        if (x < 0 || y < 0 || x > m_width || y > m_width) return false;
        height = m_heights[y * (m_width + 1) + x];
        return true;
    }

    /// <summary>The loaded heightmap that covers a point, or null.</summary>
    public static Heightmap FindHeightmap(Vector3 point)
    {
        foreach (Heightmap h in s_heightmaps)
            if (h != null && h.GetHeight(point, out _)) return h;
        return null;
    }
}
