// Stand-in for Valheim's Localization: the game's texts by $token for the chosen language, built
// when the language is set up (SetupLanguage).
using System.Collections.Generic;
using System.Globalization;

public partial class Localization
{
    private static Localization m_instance;

    public static Localization instance => m_instance ??= new Localization();

    private readonly Dictionary<string, string> m_translations = new Dictionary<string, string>();

    /// <summary>Loads the texts of a language. Only English is here.</summary>
    public bool SetupLanguage(string language)
    {
        // This stub makes each text from the token's word, title-cased, whatever language is
        // asked, unlike Valheim, which reads the texts from its translation data.
        m_translations.Clear();
        string[] groups = { "item", "piece", "enemy", "location", "biome", "menu", "msg", "hud" };
        string[] words =
        {
            "wood", "stone", "resin", "flint", "raspberry", "blueberries", "mushroom", "leatherscraps", "deerhide", "rawmeat",
            "coal", "copperore", "tinore", "copper", "tin", "bronze", "finewood", "coins", "axestone", "axeflint",
            "club", "torch", "hammer", "hoe", "bow", "arrowwood", "arrowflint", "shieldwood", "knifeflint", "spearflint",
            "wood_wall", "wood_floor", "wood_roof", "wood_beam", "stone_wall_2x1", "fire_pit", "sign", "piece_chest_wood", "piece_workbench",
            "boar", "deer", "neck", "greydwarf", "skeleton", "troll", "meadows", "blackforest", "swamp", "mountain", "plains",
            "start", "continue", "settings", "logout", "quit", "loading", "saving", "teleporting", "inventory", "map", "build",
        };
        TextInfo text = CultureInfo.InvariantCulture.TextInfo;
        foreach (string group in groups)
            foreach (string word in words)
                m_translations["$" + group + "_" + word] = text.ToTitleCase(word.Replace('_', ' '));
        return language == "English";
    }
}
