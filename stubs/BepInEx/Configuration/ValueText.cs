// Part of the BepInEx stand-in's config files: how each supported setting type is written as text
// in a .cfg and read back (bool, whole and decimal numbers, string, enum, KeyboardShortcut).
using System;
using System.Globalization;
using System.Text;

namespace BepInEx.Configuration
{
    internal static class ValueText
    {
        /// <summary>
        /// Only this fixed list of types is accepted here. BepInEx's TomlTypeConverter also handles
        /// any type registered with TomlTypeConverter.AddConverter.
        /// </summary>
        public static bool Supported(Type type)
        {
            return type == typeof(string) || type == typeof(bool) || type.IsEnum || type == typeof(KeyboardShortcut)
                   || type == typeof(int) || type == typeof(long) || type == typeof(short) || type == typeof(byte)
                   || type == typeof(sbyte) || type == typeof(uint) || type == typeof(ulong) || type == typeof(ushort)
                   || type == typeof(float) || type == typeof(double) || type == typeof(decimal);
        }

        public static string Write(object value, Type type)
        {
            if (type == typeof(string)) return Escape((string)value ?? "");
            if (type == typeof(bool)) return (bool)value ? "true" : "false";
            if (type == typeof(KeyboardShortcut)) return ((KeyboardShortcut)value).Serialize();
            if (type.IsEnum) return value.ToString();
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        /// <summary>The text as a value of the type; throws FormatException when it is not one.</summary>
        public static object Read(string text, Type type)
        {
            text = text ?? "";
            if (type == typeof(string)) return Unescape(text);
            if (type == typeof(bool)) return bool.Parse(text.Trim());
            if (type == typeof(KeyboardShortcut)) return KeyboardShortcut.Deserialize(text);
            if (type.IsEnum)
            {
                try { return Enum.Parse(type, text.Trim(), true); }
                catch (ArgumentException) { throw new FormatException("'" + text + "' is not one of " + string.Join(", ", Enum.GetNames(type))); }
            }
            if (type == typeof(float) || type == typeof(double) || type == typeof(decimal))
            {
                // A decimal comma (as some locales write) is read as a point.
                string t = text.Trim().Replace(',', '.');
                if (type == typeof(float)) return float.Parse(t, NumberStyles.Float, CultureInfo.InvariantCulture);
                if (type == typeof(double)) return double.Parse(t, NumberStyles.Float, CultureInfo.InvariantCulture);
                return decimal.Parse(t, NumberStyles.Float, CultureInfo.InvariantCulture);
            }
            if (type == typeof(ulong)) return ulong.Parse(text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture);
            return Convert.ChangeType(long.Parse(text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture), type, CultureInfo.InvariantCulture);
        }

        /// <summary>The "# Acceptable values" line for an enum type, or null.</summary>
        public static string EnumValuesLine(Type type)
        {
            if (!type.IsEnum) return null;
            string line = "# Acceptable values: " + string.Join(", ", Enum.GetNames(type));
            if (type.IsDefined(typeof(FlagsAttribute), false))
                line += "\n# Multiple values can be set at the same time by separating them with , (e.g. Debug, Warning)";
            return line;
        }

        // A string setting stays on one line: backslash, newline, carriage return and tab are escaped.
        static string Escape(string s)
        {
            var sb = new StringBuilder(s.Length);
            foreach (char c in s)
            {
                switch (c)
                {
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default: sb.Append(c); break;
                }
            }
            return sb.ToString();
        }

        static string Unescape(string s)
        {
            if (s.IndexOf('\\') < 0) return s;
            var sb = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (c != '\\' || i + 1 >= s.Length) { sb.Append(c); continue; }
                char n = s[++i];
                switch (n)
                {
                    case 'n': sb.Append('\n'); break;
                    case 'r': sb.Append('\r'); break;
                    case 't': sb.Append('\t'); break;
                    case '\\': sb.Append('\\'); break;
                    default: sb.Append('\\').Append(n); break;
                }
            }
            return sb.ToString();
        }
    }
}
