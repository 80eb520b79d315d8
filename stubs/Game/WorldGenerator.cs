// Stand-in for Valheim's WorldGenerator: turns a world's seed into terrain. The per-point calls
// (GetBiome, GetHeight) are plain noise sums that cost a little per call; Pregenerate fills a coarse
// biome grid the map and the biome check read.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class WorldGenerator
{
    public const float worldSize = 10000f;       // radius of the playable world, metres
    public const int PregenerateSize = 256;      // cells per side of the coarse biome grid

    public static WorldGenerator instance;

    private readonly World m_world;
    private readonly float m_offset0, m_offset1, m_offset2;
    internal Heightmap.Biome[] m_biomeGrid;

    private WorldGenerator(World world)
    {
        m_world = world;
        var rng = new System.Random(world.m_seed);
        m_offset0 = rng.Next(-10000, 10000);
        m_offset1 = rng.Next(-10000, 10000);
        m_offset2 = rng.Next(-10000, 10000);
    }

    /// <summary>Sets up the generator for a world and precalculates what the map needs.</summary>
    public static void Initialize(World world)
    {
        instance = new WorldGenerator(world);
        instance.Pregenerate();
    }


    /// <summary>No generator until the next world is set up (a client waits for the server's).</summary>
    public static void Deinitialize() => instance = null;

    /// <summary>The coarse biome grid over the whole world.</summary>
    public void Pregenerate()
    {
        var grid = new Heightmap.Biome[PregenerateSize * PregenerateSize];
        float cell = worldSize * 2f / PregenerateSize;
        for (int y = 0; y < PregenerateSize; y++)
            for (int x = 0; x < PregenerateSize; x++)
                grid[y * PregenerateSize + x] = BiomeAt(-worldSize + (x + 0.5f) * cell, -worldSize + (y + 0.5f) * cell);
        m_biomeGrid = grid;
    }

    public int GetSeed() => m_world.m_seed;

    /// <summary>The biome at a world point.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public Heightmap.Biome GetBiome(float wx, float wy) => BiomeAt(wx, wy);

    public Heightmap.Biome GetBiome(Vector3 point) => GetBiome(point.x, point.z);

    /// <summary>The terrain height at a world point (water level is 30).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetHeight(float wx, float wy)
    {
        float d = (float)Math.Sqrt(wx * wx + wy * wy);
        if (d > worldSize) return 0f;
        Heightmap.Biome biome = BiomeAt(wx, wy);
        float detail = 4f * Noise(wx * 0.01f + m_offset1, wy * 0.01f + m_offset1) + Noise(wx * 0.05f + m_offset2, wy * 0.05f + m_offset2);
        if (biome == Heightmap.Biome.Ocean) return 15f + detail;
        float h = 40f + 10f * Noise(wx * 0.002f + m_offset0, wy * 0.002f + m_offset0) + detail;
        if (biome == Heightmap.Biome.Mountain) h += 40f + 40f * Noise(wx * 0.004f + m_offset2, wy * 0.004f + m_offset1);
        if (biome == Heightmap.Biome.Swamp) h -= 6f;
        return h;
    }

    private Heightmap.Biome BiomeAt(float wx, float wy)
    {
        float d = (float)Math.Sqrt(wx * wx + wy * wy);
        if (d > worldSize * 0.98f) return Heightmap.Biome.Ocean;
        float n = Noise(wx * 0.001f + m_offset1, wy * 0.001f + m_offset0);
        if (n < -0.45f && d > 600f) return Heightmap.Biome.Ocean;
        if (d < 1000f) return Heightmap.Biome.Meadows;
        if (d > 9000f) return wy > 0 ? Heightmap.Biome.DeepNorth : Heightmap.Biome.AshLands;
        float m = Noise(wx * 0.003f + m_offset2, wy * 0.003f + m_offset2);
        if (m > 0.5f) return Heightmap.Biome.Mountain;
        if (m < -0.5f && d < 6000f) return Heightmap.Biome.Swamp;
        if (d < 3000f) return n > 0.1f ? Heightmap.Biome.BlackForest : Heightmap.Biome.Meadows;
        if (d < 6000f) return n > 0f ? Heightmap.Biome.Plains : Heightmap.Biome.BlackForest;
        return n > 0f ? Heightmap.Biome.Mistlands : Heightmap.Biome.Plains;
    }

    // Value noise in [-1, 1]: a smooth blend of hashed lattice values.
    private static float Noise(float x, float y)
    {
        int x0 = (int)Math.Floor(x), y0 = (int)Math.Floor(y);
        float fx = x - x0, fy = y - y0;
        fx = fx * fx * (3f - 2f * fx);
        fy = fy * fy * (3f - 2f * fy);
        float a = Lattice(x0, y0), b = Lattice(x0 + 1, y0), c = Lattice(x0, y0 + 1), e = Lattice(x0 + 1, y0 + 1);
        return (a + (b - a) * fx) + ((c + (e - c) * fx) - (a + (b - a) * fx)) * fy;
    }

    private static float Lattice(int x, int y)
    {
        unchecked
        {
            uint h = (uint)(x * 374761393 + y * 668265263);
            h = (h ^ (h >> 13)) * 1274126177u;
            h ^= h >> 16;
            return (h & 0xFFFF) / 32767.5f - 1f;
        }
    }
}
