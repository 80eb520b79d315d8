// Stand-in for Valheim's EnvMan: the time of day and the weather. A day lasts m_dayLengthSec; the
// weather changes every m_environmentDuration seconds, picked from the current biome's list by the
// world seed and the period.
using System.Collections.Generic;
using UnityEngine;

public partial class EnvMan : MonoBehaviour
{
    /// <summary>One kind of weather.</summary>
    public partial class EnvSetup
    {
        public string m_name;
        public float m_windMin, m_windMax;
        public EnvSetup(string name, float windMin, float windMax) { m_name = name; m_windMin = windMin; m_windMax = windMax; }
    }

    public static EnvMan instance;

    public long m_dayLengthSec = 1800;
    public long m_environmentDuration = 666;
    public List<EnvSetup> m_environments = new List<EnvSetup>();

    private EnvSetup m_currentEnv;
    private long m_environmentPeriod = -1;
    private float m_startTime;

    private void Awake()
    {
        instance = this;
        m_environments = new List<EnvSetup>
        {
            new EnvSetup("Clear", 0.1f, 0.4f), new EnvSetup("Twilight_Clear", 0.1f, 0.3f), new EnvSetup("Misty", 0.1f, 0.3f),
            new EnvSetup("Rain", 0.5f, 0.8f), new EnvSetup("ThunderStorm", 0.8f, 1f), new EnvSetup("DeepForest Mist", 0.1f, 0.3f),
            new EnvSetup("SwampRain", 0.4f, 0.7f), new EnvSetup("Snow", 0.4f, 0.8f),
        };
        m_currentEnv = m_environments[0];
        // The day starts in the morning.
        m_startTime = Time.time - m_dayLengthSec * 0.25f;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    private void Update()
    {
        // This stub counts from the local Time.time, unlike Valheim, which takes the time from the
        // server's network clock so every client sees the same weather period and time of day.
        double t = Time.time - m_startTime;
        long period = (long)(t / m_environmentDuration);
        if (period == m_environmentPeriod) return;
        m_environmentPeriod = period;
        Player player = Player.m_localPlayer;
        Heightmap.Biome biome = player != null ? player.GetCurrentBiome() : Heightmap.Biome.Meadows;
        int seed = (ZNet.World != null ? ZNet.World.m_seed : 0) + (int)period * 7919;
        var rng = new System.Random(seed);
        List<EnvSetup> choices = EnvironmentsFor(biome);
        m_currentEnv = choices[rng.Next(choices.Count)];
    }

    private List<EnvSetup> EnvironmentsFor(Heightmap.Biome biome)
    {
        var list = new List<EnvSetup>();
        foreach (EnvSetup env in m_environments)
        {
            // This stub uses fixed name lists per biome, with each fitting weather equally likely,
            // unlike Valheim, which picks from weighted weather entries set for each biome.
            bool fits = biome switch
            {
                Heightmap.Biome.Swamp => env.m_name == "SwampRain" || env.m_name == "Misty",
                Heightmap.Biome.Mountain or Heightmap.Biome.DeepNorth => env.m_name == "Snow" || env.m_name == "Clear",
                Heightmap.Biome.BlackForest => env.m_name == "DeepForest Mist" || env.m_name == "Rain" || env.m_name == "Clear",
                _ => env.m_name == "Clear" || env.m_name == "Twilight_Clear" || env.m_name == "Misty" || env.m_name == "Rain" || env.m_name == "ThunderStorm",
            };
            if (fits) list.Add(env);
        }
        return list.Count > 0 ? list : m_environments;
    }

    public EnvSetup GetCurrentEnvironment() => m_currentEnv;

    /// <summary>0 at midnight, 0.5 at noon.</summary>
    public float GetDayFraction()
    {
        double t = Time.time - m_startTime;
        return (float)(t % m_dayLengthSec / m_dayLengthSec);
    }
}
