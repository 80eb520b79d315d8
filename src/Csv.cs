/*
 * Turns strings and numbers into CSV cells and JSON literals using the invariant culture, so the
 * output does not depend on the machine's locale.
 */
using System.Globalization;
using System.Text;

namespace ValPerfMonitor
{
    /// <summary>Formatting for the CSV and JSON output, always in the invariant culture.</summary>
    internal static class Csv
    {
        public static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        static readonly char[] Special = { ',', '"', '\n', '\r' };

        public static string Q(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            // A cell with a comma, quote or line break is wrapped in quotes with inner quotes
            // doubled, so a"b,c becomes "a""b,c".
            if (s.IndexOfAny(Special) >= 0) return "\"" + s.Replace("\"", "\"\"") + "\"";
            return s;
        }

        public static string F(double v, string fmt)
        {
            // NaN and infinities become an empty cell.
            if (!double.IsNaN(v) && !double.IsInfinity(v)) return v.ToString(fmt, Inv);
            return "";
        }

        public static string Json(string s)
        {
            if (s == null) return "null";
            var sb = new StringBuilder(s.Length + 2).Append('"');
            foreach (char ch in s)
            {
                switch (ch)
                {
                    // Carriage returns are dropped, so CRLF text ends up with plain \n escapes.
                    case '\r':
                        break;
                    case '"':
                        sb.Append("\\\"");
                        break;
                    case '\\':
                        sb.Append("\\\\");
                        break;
                    case '\n':
                        sb.Append("\\n");
                        break;
                    case '\t':
                        sb.Append("\\t");
                        break;
                    case '<':
                        sb.Append("\\u003c");
                        break;
                    default:
                        if (ch < ' ')
                            sb.Append("\\u").Append(((int)ch).ToString("x4"));
                        else
                            sb.Append(ch);
                        break;
                }
            }
            return sb.Append('"').ToString();
        }

        public static string JNum(double v, string fmt = "0.####")
        {
            if (!double.IsNaN(v) && !double.IsInfinity(v)) return v.ToString(fmt, Inv);
            // JSON has no literal for NaN or infinity, so they are written as null.
            return "null";
        }
    }
}
