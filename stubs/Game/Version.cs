// Stand-in for Valheim's Version: the game's own version number (CurrentVersion) and the parser the
// game uses for version strings such as "0.220.5".
using System;

public static partial class Version
{
    /// <summary>The version of this stand-in of the game.</summary>
    public static GameVersion CurrentVersion { get; } = new GameVersion(0, 220, 5);

    /// <summary>Reads "major.minor.patch" (the patch may be left out); false for anything else.</summary>
    public static bool TryParse(string versionString, out GameVersion version)
    {
        version = default;
        if (string.IsNullOrEmpty(versionString)) return false;
        string[] parts = versionString.Trim().Split('.');
        if (parts.Length < 2 || parts.Length > 3) return false;
        int[] n = new int[3];
        for (int i = 0; i < parts.Length; i++)
            if (!int.TryParse(parts[i], System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out n[i]))
                return false;
        version = new GameVersion(n[0], n[1], n[2]);
        return true;
    }
}

/// <summary>A game version: major.minor.patch.</summary>
public partial struct GameVersion
{
    public int m_major;
    public int m_minor;
    public int m_patch;

    public GameVersion(int major, int minor, int patch)
    {
        m_major = major;
        m_minor = minor;
        m_patch = patch;
    }

    public override string ToString() => m_major + "." + m_minor + "." + m_patch;
}
