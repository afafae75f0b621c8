using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace ReConfig.Config
{
    /// <summary>One "Key = Value" line of a .cfg file, with the comment lines right above it.</summary>
    public sealed class CfgEntry
    {
        /// <summary>The section it sits in; "" before the first [Section] line.</summary>
        public string Section = "";
        public string Key = "";
        /// <summary>The value as the file has it, trimmed the way BepInEx trims it, unescaped never.</summary>
        public string RawValue = "";
        /// <summary>
        /// The comment lines right above the entry, trimmed, '#' marks included: "## text" lines
        /// are its description, "# Setting type: T" and the like its metadata.
        /// </summary>
        public readonly List<string> Metadata = new List<string>();
        /// <summary>The entry's line in the file, counted from 1; 0 when it isn't from a file.</summary>
        public int Line;

        // Where the value sits in its line's text, so SetValue replaces exactly that.
        internal int LineIndex = -1;
        internal int ValueStart;
        internal int ValueLength;

        public override string ToString() { return "[" + Section + "] " + Key + " = " + RawValue; }
    }

    /// <summary>
    /// The text of a BepInEx .cfg file, read the way BepInEx reads it and kept line by line, so
    /// that changing one value leaves every other byte of the file as it was.
    /// </summary>
    public sealed class CfgDocument
    {
        private sealed class CfgLine
        {
            public string Text;
            /// <summary>The line's bytes as read, without its ending; null once the text changed.</summary>
            public byte[] Bytes;
            public string Ending;
        }

        private const string HeaderName = "## Settings file was created by plugin ";
        private const string HeaderGuid = "## Plugin GUID: ";

        private static readonly UTF8Encoding StrictUtf8 = new UTF8Encoding(false, true);
        private static readonly UTF8Encoding LooseUtf8 = new UTF8Encoding(false, false);
        private static readonly byte[] Bom = { 0xEF, 0xBB, 0xBF };

        private static readonly Regex RangeText = new Regex(@"^From\s+(.+?)\s+to\s+(.+)$",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        private readonly List<CfgLine> _lines = new List<CfgLine>();
        private bool _bom;

        /// <summary>From the header line "## Settings file was created by plugin NAME vVERSION"; null without it.</summary>
        public string PluginName { get; private set; }
        public string PluginVersion { get; private set; }
        /// <summary>From the header line "## Plugin GUID: GUID"; null without it.</summary>
        public string PluginGuid { get; private set; }

        /// <summary>Every entry in file order.</summary>
        public List<CfgEntry> Entries { get; } = new List<CfgEntry>();

        /// <summary>Lines that couldn't be read, and other oddities, one sentence each.</summary>
        public List<string> Problems { get; } = new List<string>();

        private CfgDocument()
        {
        }

        /// <summary>
        /// Reads a file's bytes: UTF-8 with or without a BOM, lines ending in CRLF, LF or CR, in
        /// any mix. Lines it can't make sense of are kept as they are and listed in Problems.
        /// </summary>
        public static CfgDocument Parse(byte[] bytes)
        {
            var doc = new CfgDocument();
            if (bytes == null)
                bytes = new byte[0];

            int pos = 0;
            if (bytes.Length >= 3 && bytes[0] == Bom[0] && bytes[1] == Bom[1] && bytes[2] == Bom[2])
            {
                doc._bom = true;
                pos = 3;
            }

            // CR and LF never occur inside a multi-byte UTF-8 sequence, so lines can be cut on
            // bytes, and each line keeps its own bytes for writing back.
            while (pos < bytes.Length)
            {
                int end = pos;
                while (end < bytes.Length && bytes[end] != '\r' && bytes[end] != '\n')
                    end++;
                string ending = "";
                int next = end;
                if (end < bytes.Length)
                {
                    if (bytes[end] == '\r' && end + 1 < bytes.Length && bytes[end + 1] == '\n')
                    {
                        ending = "\r\n";
                        next = end + 2;
                    }
                    else
                    {
                        ending = bytes[end] == '\r' ? "\r" : "\n";
                        next = end + 1;
                    }
                }

                var line = new CfgLine { Bytes = new byte[end - pos], Ending = ending };
                Array.Copy(bytes, pos, line.Bytes, 0, line.Bytes.Length);
                try
                {
                    line.Text = StrictUtf8.GetString(line.Bytes);
                }
                catch (ArgumentException)
                {
                    line.Text = LooseUtf8.GetString(line.Bytes);
                    doc.Problems.Add("Line " + (doc._lines.Count + 1) + " isn't valid UTF-8 text.");
                }
                doc._lines.Add(line);
                pos = next;
            }

            doc.Read();
            return doc;
        }

        /// <summary>Finds the entries the way BepInEx's ConfigFile.Reload does.</summary>
        private void Read()
        {
            string section = "";
            bool headerDone = false;
            var comments = new List<string>();
            var seen = new HashSet<string>(StringComparer.Ordinal);

            for (int i = 0; i < _lines.Count; i++)
            {
                string text = _lines[i].Text;
                string line = text.Trim();

                if (line.Length == 0)
                {
                    // A blank line ends a comment block, so the header doesn't attach to an entry.
                    comments.Clear();
                    continue;
                }

                if (line.StartsWith("#", StringComparison.Ordinal))
                {
                    if (!headerDone && ReadHeader(line))
                        continue;
                    comments.Add(line);
                    continue;
                }

                headerDone = true;

                if (line.StartsWith("[", StringComparison.Ordinal) && line.EndsWith("]", StringComparison.Ordinal))
                {
                    section = line.Substring(1, line.Length - 2);
                    comments.Clear();
                    continue;
                }

                int eq = text.IndexOf('=');
                string key = eq < 0 ? "" : text.Substring(0, eq).Trim();
                if (eq < 0 || key.Length == 0)
                {
                    Problems.Add("Line " + (i + 1) + " isn't a setting, a section or a comment: " + Shorten(line));
                    comments.Clear();
                    continue;
                }

                string after = text.Substring(eq + 1);
                var entry = new CfgEntry
                {
                    Section = section,
                    Key = key,
                    RawValue = after.Trim(),
                    Line = i + 1,
                    LineIndex = i,
                    ValueStart = eq + 1 + (after.Length - after.TrimStart().Length),
                };
                entry.ValueLength = entry.RawValue.Length;
                entry.Metadata.AddRange(comments);
                comments.Clear();

                if (!seen.Add(section + "\x01" + key))
                    Problems.Add("[" + section + "] " + key + " is in the file more than once (line " + (i + 1)
                                 + "); the last one counts.");
                Entries.Add(entry);
            }
        }

        private bool ReadHeader(string line)
        {
            if (line.StartsWith(HeaderName, StringComparison.Ordinal))
            {
                string rest = line.Substring(HeaderName.Length).Trim();
                // The version has no spaces, so the last " v" splits it from the name.
                int v = rest.LastIndexOf(" v", StringComparison.Ordinal);
                if (v > 0 && v + 2 < rest.Length && rest.IndexOf(' ', v + 2) < 0)
                {
                    PluginName = rest.Substring(0, v).Trim();
                    PluginVersion = rest.Substring(v + 2);
                }
                else
                {
                    PluginName = rest;
                }
                return true;
            }
            if (line.StartsWith(HeaderGuid, StringComparison.Ordinal))
            {
                PluginGuid = line.Substring(HeaderGuid.Length).Trim();
                return true;
            }
            return false;
        }

        private static string Shorten(string s)
        {
            return s.Length <= 60 ? s : s.Substring(0, 57) + "...";
        }

        /// <summary>The entry for a section and key (the last one, should the file hold it twice), or null.</summary>
        public CfgEntry Find(string section, string key)
        {
            for (int i = Entries.Count - 1; i >= 0; i--)
            {
                CfgEntry e = Entries[i];
                if (string.Equals(e.Section, section, StringComparison.Ordinal)
                    && string.Equals(e.Key, key, StringComparison.Ordinal))
                    return e;
            }
            return null;
        }

        /// <summary>
        /// Replaces the value of an entry with raw, as it is to stand in the file. Only the value's
        /// characters change: its line keeps its spacing and ending, and every other line its
        /// bytes. False when the entry isn't there.
        /// </summary>
        public bool SetValue(string section, string key, string raw)
        {
            if (raw == null)
                raw = "";
            if (raw.IndexOf('\n') >= 0 || raw.IndexOf('\r') >= 0)
                throw new ArgumentException("a value in a .cfg file can't contain a line break", "raw");

            CfgEntry e = Find(section, key);
            if (e == null || e.LineIndex < 0 || e.LineIndex >= _lines.Count)
                return false;
            if (e.RawValue == raw)
                return true;

            CfgLine line = _lines[e.LineIndex];
            string prefix = line.Text.Substring(0, e.ValueStart);
            string suffix = line.Text.Substring(e.ValueStart + e.ValueLength);
            // "Key =" with nothing after it gets the space BepInEx would have written.
            if (e.ValueLength == 0 && raw.Length > 0 && prefix.EndsWith("=", StringComparison.Ordinal))
                prefix += " ";

            line.Text = prefix + raw + suffix;
            line.Bytes = null;
            e.ValueStart = prefix.Length;
            e.ValueLength = raw.Length;
            e.RawValue = raw;
            return true;
        }

        /// <summary>The whole text, without the BOM.</summary>
        public string GetText()
        {
            var sb = new StringBuilder();
            foreach (CfgLine line in _lines)
                sb.Append(line.Text).Append(line.Ending);
            return sb.ToString();
        }

        /// <summary>The file's bytes: as read, but for the values changed since.</summary>
        public byte[] GetBytes()
        {
            var ms = new System.IO.MemoryStream();
            if (_bom)
                ms.Write(Bom, 0, Bom.Length);
            foreach (CfgLine line in _lines)
            {
                byte[] b = line.Bytes ?? LooseUtf8.GetBytes(line.Text);
                ms.Write(b, 0, b.Length);
                if (line.Ending.Length > 0)
                {
                    byte[] end = Encoding.ASCII.GetBytes(line.Ending);
                    ms.Write(end, 0, end.Length);
                }
            }
            return ms.ToArray();
        }

        // ---- metadata ----------------------------------------------------------------------

        /// <summary>
        /// What an entry's comment lines say about it: "## " lines are the description; then
        /// "# Setting type:", "# Default value:", "# Acceptable value range: From A to B",
        /// "# Acceptable values: A, B, C" and the flags line. The leading '#' marks may be
        /// missing from a metadata line.
        /// </summary>
        public static SettingMeta ReadMeta(CfgEntry entry)
        {
            var m = new SettingMeta();
            if (entry == null)
                return m;

            var description = new List<string>();
            bool multiple = false;
            foreach (string raw in entry.Metadata)
            {
                if (raw == null)
                    continue;
                string line = raw.Trim();

                if (line.StartsWith("##", StringComparison.Ordinal))
                {
                    string d = line.Substring(2);
                    description.Add(d.StartsWith(" ", StringComparison.Ordinal) ? d.Substring(1) : d);
                    continue;
                }

                string body = line.TrimStart('#').Trim();
                string rest;
                if (After(body, "Setting type:", out rest))
                {
                    m.TypeName = rest.Length > 0 ? rest : null;
                }
                else if (After(body, "Default value:", out rest))
                {
                    m.DefaultText = rest;
                    m.HasDefault = true;
                }
                else if (After(body, "Acceptable value range:", out rest))
                {
                    Match r = RangeText.Match(rest);
                    double min, max;
                    if (r.Success && TryRangeNumber(r.Groups[1].Value, out min)
                        && TryRangeNumber(r.Groups[2].Value, out max))
                    {
                        m.HasRange = true;
                        m.RangeMin = min;
                        m.RangeMax = max;
                    }
                }
                else if (After(body, "Acceptable values:", out rest))
                {
                    if (rest.StartsWith("[", StringComparison.Ordinal) && rest.EndsWith("]", StringComparison.Ordinal))
                        rest = rest.Substring(1, rest.Length - 2);
                    var values = new List<string>();
                    foreach (string part in rest.Split(','))
                    {
                        if (part.Trim().Length > 0)
                            values.Add(part.Trim());
                    }
                    if (values.Count > 0)
                        m.ListValues = values.ToArray();
                }
                else if (body.StartsWith("Multiple values can be set at the same time", StringComparison.OrdinalIgnoreCase))
                {
                    multiple = true;
                }
            }

            m.Description = string.Join("\n", description.ToArray());
            // A list of values for a type with no control of its own is an enum's names.
            m.IsFlags = multiple;
            m.IsEnum = multiple || (m.ListValues != null && m.TypeName != null
                                    && !SettingMeta.IsKnownTypeName(m.TypeName));
            // Strings are escaped in the file, default included; the value is compared unescaped.
            if (m.HasDefault && m.TypeName == "String")
                m.DefaultText = TomlText.Unescape(m.DefaultText);
            return m;
        }

        private static bool After(string body, string label, out string rest)
        {
            if (body.StartsWith(label, StringComparison.OrdinalIgnoreCase))
            {
                rest = body.Substring(label.Length).Trim();
                return true;
            }
            rest = null;
            return false;
        }

        /// <summary>
        /// BepInEx writes a range's bounds in the game's culture, so "0,5" is read as 0.5 too.
        /// </summary>
        private static bool TryRangeNumber(string s, out double v)
        {
            s = s.Trim();
            if (Setting.TryNumber(s, out v))
                return true;
            return s.IndexOf('.') < 0 && s.Split(',').Length == 2 && Setting.TryNumber(s.Replace(',', '.'), out v);
        }
    }
}
