// Stand-in for Valheim's AltBiomeWorldData: the check, run while a world loads, that the biomes the
// world generator gives agree with the world's precalculated biome grid. It asks the generator for
// the biome at every cell of a grid over the world (CheckSize x CheckSize points).
using UnityEngine;

public static partial class AltBiomeWorldData
{
    public const int CheckSize = 200;   // points per side of the check: 40,000 GetBiome calls

    /// <summary>True when the generator's biomes match the precalculated grid.</summary>
    public static bool VerifyBiomeData()
    {
        WorldGenerator gen = WorldGenerator.instance;
        if (gen == null || gen.m_biomeGrid == null) return false;
        int mismatches = 0;
        float step = WorldGenerator.worldSize * 2f / CheckSize;
        int size = WorldGenerator.PregenerateSize;
        for (int y = 0; y < CheckSize; y++)
            for (int x = 0; x < CheckSize; x++)
            {
                float wx = -WorldGenerator.worldSize + (x + 0.5f) * step;
                float wy = -WorldGenerator.worldSize + (y + 0.5f) * step;
                Heightmap.Biome biome = gen.GetBiome(wx, wy);
                int gx = Mathf.Clamp((int)((wx + WorldGenerator.worldSize) / (WorldGenerator.worldSize * 2f) * size), 0, size - 1);
                int gy = Mathf.Clamp((int)((wy + WorldGenerator.worldSize) / (WorldGenerator.worldSize * 2f) * size), 0, size - 1);
                if (gen.m_biomeGrid[gy * size + gx] != biome) mismatches++;
            }
        // Cell centres differ between the two grids, so edges disagree a little; a large share means
        // the generator has been changed.
        bool ok = mismatches < CheckSize * CheckSize / 4;
        if (!ok) Debug.LogWarning("AltBiomeWorldData: " + mismatches + " of " + CheckSize * CheckSize + " points differ from the world's biome data");
        return ok;
    }
}
