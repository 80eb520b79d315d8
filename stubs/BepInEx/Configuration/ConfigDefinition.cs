// Stand-in for BepInEx's BepInEx.Configuration.ConfigDefinition: a setting's section and key, the
// identity of an entry in a ConfigFile.
using System;

namespace BepInEx.Configuration
{
    public class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public string Section { get; }
        public string Key { get; }

        public ConfigDefinition(string section, string key)
        {
            Check(section, nameof(section));
            Check(key, nameof(key));
            Section = section;
            Key = key;
        }

        // '=', '[', ']', newlines and outer spaces would not survive the .cfg text.
        static void Check(string text, string name)
        {
            if (text == null) throw new ArgumentNullException(name);
            if (text.Trim() != text) throw new ArgumentException("Cannot use whitespace characters at start or end of section and key names", name);
            if (text.IndexOfAny(new[] { '=', '\n', '\t', '\\', '"', '\'', '[', ']' }) >= 0)
                throw new ArgumentException("Cannot use any of the following characters in section and key names: = \\n \\t \\ \" ' [ ]", name);
        }

        public bool Equals(ConfigDefinition other)
        {
            return other != null && string.Equals(Section, other.Section) && string.Equals(Key, other.Key);
        }

        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);

        public override int GetHashCode()
        {
            unchecked { return (Section.GetHashCode() * 397) ^ Key.GetHashCode(); }
        }

        public static bool operator ==(ConfigDefinition left, ConfigDefinition right) => Equals(left, right);
        public static bool operator !=(ConfigDefinition left, ConfigDefinition right) => !Equals(left, right);

        public override string ToString() => Section + "." + Key;
    }
}
