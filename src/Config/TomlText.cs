using System;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace ReConfig.Config
{
    /// <summary>Reading and writing the value of a setting the way BepInEx writes cfg files.</summary>
    public static class TomlText
    {
        /// <summary>
        /// A Windows path stored without escapes. Unescaping it would turn its backslashes into
        /// control characters, so it is read as it stands.
        /// </summary>
        private static readonly Regex UnescapedWindowsPath = new Regex(@"^""?\w:\\(?!\\)(?!.+\\\\)");

        /// <summary>Turns a string back into its cfg form without its quotes (like TomlTypeConverter.ConvertToString).</summary>
        public static string Escape(string txt)
        {
            // Null and empty both give "".
            if (string.IsNullOrEmpty(txt))
                return string.Empty;

            var sb = new StringBuilder(txt.Length + 2);
            foreach (char c in txt)
            {
                switch (c)
                {
                    case '\0': sb.Append("\\0"); break;
                    case '\a': sb.Append("\\a"); break;
                    case '\b': sb.Append("\\b"); break;
                    case '\t': sb.Append("\\t"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\v': sb.Append("\\v"); break;
                    case '\f': sb.Append("\\f"); break;
                    case '\r': sb.Append("\\r"); break;
                    // Single quotes are escaped too. Unescape maps them back.
                    case '\'': sb.Append("\\'"); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '"': sb.Append("\\\""); break;
                    default: sb.Append(c); break;
                }
            }
            return sb.ToString();
        }

        public static string Unescape(string txt)
        {
            if (string.IsNullOrEmpty(txt))
                return txt ?? "";
            // Such a path is returned untouched, even if it contains sequences like "\n".
            if (UnescapedWindowsPath.IsMatch(txt))
                return txt; // nothing to undo, and undoing it is how the damage happens

            // Same escape set as the inverse above: an unknown escape keeps its backslash.
            var sb = new StringBuilder(txt.Length);
            int i = 0;
            while (i < txt.Length)
            {
                int start = txt.IndexOf('\\', i);
                // A lone trailing backslash is kept as plain text.
                if (start < 0 || start == txt.Length - 1)
                    start = txt.Length;
                sb.Append(txt, i, start - i);
                if (start >= txt.Length)
                    break;

                char c = txt[start + 1];
                switch (c)
                {
                    case '0': sb.Append('\0'); break;
                    case 'a': sb.Append('\a'); break;
                    case 'b': sb.Append('\b'); break;
                    case 't': sb.Append('\t'); break;
                    case 'n': sb.Append('\n'); break;
                    case 'v': sb.Append('\v'); break;
                    case 'f': sb.Append('\f'); break;
                    case 'r': sb.Append('\r'); break;
                    case '\'': sb.Append('\''); break;
                    case '"': sb.Append('"'); break;
                    case '\\': sb.Append('\\'); break;
                    // "\q" stays "\q". With this, Unescape(Escape(x)) gives x back for text that
                    // isn't matched as a path.
                    default: sb.Append('\\').Append(c); break;
                }
                i = start + 2;
            }
            return sb.ToString();
        }

        public static string FormatNumber(double v, bool isInteger, int decimals)
        {
            if (isInteger)
                return Math.Round(v).ToString("0", CultureInfo.InvariantCulture);
            // Decimals are clamped to 0..10, the ten optional places in the format below.
            double r = Math.Round(v, Math.Max(0, Math.Min(10, decimals)));
            // "0.##########" drops trailing zeros instead of padding to a fixed width.
            return r.ToString("0.##########", CultureInfo.InvariantCulture);
        }

        public static bool TryParseBool(string s, out bool v)
        {
            // Case-insensitive and trimmed: " true " parses, "1" doesn't.
            return bool.TryParse((s ?? "").Trim(), out v);
        }
    }
}
