using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace ReConfig.Config
{
    /// <summary>
    /// One mod's settings: a config file read as text (FileConfigSource) or a loaded mod's live
    /// BepInEx ConfigFile (LiveConfigSource). Values pass through here as the text the file keeps.
    /// </summary>
    public abstract class ConfigSource
    {
        private string _displayName;

        /// <summary>
        /// Checks a KeyboardShortcut text: null when it is valid, else the reason. The plug-in sets
        /// it to ImguiInput.ValidateShortcut. Left null, any key text is accepted.
        /// </summary>
        public static Func<string, string> ValidateKeyboardShortcut;

        /// <summary>The full path of the .cfg file.</summary>
        public string FilePath { get; protected internal set; }

        /// <summary>The file name of FilePath, such as "com.example.somemod.cfg".</summary>
        public string FileName
        {
            get { return string.IsNullOrEmpty(FilePath) ? "" : Path.GetFileName(FilePath); }
        }

        /// <summary>
        /// The mod's name. Until one is set (a file that couldn't be read), the file name without
        /// its extension stands in.
        /// </summary>
        public string DisplayName
        {
            get
            {
                if (!string.IsNullOrEmpty(_displayName))
                    return _displayName;
                return string.IsNullOrEmpty(FilePath) ? "" : Path.GetFileNameWithoutExtension(FilePath);
            }
            protected internal set { _displayName = value; }
        }

        /// <summary>The mod's version, "" when unknown.</summary>
        public string Version { get; protected internal set; } = "";

        /// <summary>The mod's GUID, "" when unknown.</summary>
        public string Guid { get; protected internal set; } = "";

        /// <summary>Whether a running mod owns these settings, so changes reach it at once.</summary>
        public bool IsLoaded { get; protected internal set; }

        /// <summary>BepInEx's own settings (BepInEx.cfg), read when the game starts.</summary>
        public bool IsCore { get; protected internal set; }

        /// <summary>The overlay's own settings file. Set by Discovery.</summary>
        public bool IsSelf { get; internal set; }

        /// <summary>Why the settings couldn't be read; null when they could.</summary>
        public string Error { get; protected internal set; }

        /// <summary>Things worth knowing that didn't stop the settings from being read.</summary>
        public List<string> Warnings { get; } = new List<string>();

        /// <summary>The settings, grouped by section.</summary>
        public List<SettingSection> Sections { get; } = new List<SettingSection>();

        /// <summary>
        /// The last message for the player, set by Report. The overlay shows it and sets it back
        /// to null.
        /// </summary>
        public string LastMessage { get; set; }

        /// <summary>Whether LastMessage reports a failure.</summary>
        public bool LastMessageIsError { get; private set; }

        /// <summary>Every setting of every section, hidden ones included.</summary>
        public int SettingCount
        {
            get
            {
                int n = 0;
                foreach (SettingSection sec in Sections)
                    n += sec.Settings.Count;
                return n;
            }
        }

        /// <summary>Every setting, section by section. A copy, so the sections may change meanwhile.</summary>
        public IEnumerable<Setting> AllSettings()
        {
            var all = new List<Setting>();
            foreach (SettingSection sec in Sections)
                all.AddRange(sec.Settings);
            return all;
        }

        /// <summary>The current value of a setting, as the raw text stored for it.</summary>
        public abstract string GetValue(Setting s);

        /// <summary>
        /// Checks and stores a value. False when it is refused, with the reason in s.LastError.
        /// A transient value (a slider being dragged) waits for Commit; any other is saved at once.
        /// </summary>
        public abstract bool TrySetValue(Setting s, string value, bool transient);

        /// <summary>Writes whatever is pending.</summary>
        public abstract void Commit();

        /// <summary>Picks up changes made to the file outside the game. True when something changed.</summary>
        public abstract bool CheckForExternalChanges();

        /// <summary>Reads everything again from disk.</summary>
        public abstract void Reload();

        /// <summary>Whether there are values not yet written.</summary>
        public abstract bool HasPendingChanges { get; }

        /// <summary>Leaves a message for the overlay to show.</summary>
        protected internal void Report(string message, bool isError)
        {
            LastMessage = message;
            LastMessageIsError = isError;
        }

        /// <summary>
        /// Orders each section's settings as ConfigurationManager does: a higher Order first, and
        /// settings of equal Order in the order they were added.
        /// </summary>
        protected void SortSettings()
        {
            foreach (SettingSection sec in Sections)
            {
                List<Setting> list = sec.Settings;
                var index = new Dictionary<Setting, int>();
                for (int i = 0; i < list.Count; i++)
                    index[list[i]] = i;
                list.Sort(delegate(Setting a, Setting b)
                {
                    int c = b.Order.CompareTo(a.Order);
                    return c != 0 ? c : index[a].CompareTo(index[b]);
                });
            }
        }

        // ---- checking values -------------------------------------------------------------

        private static readonly char[] ShortcutSeparators = { ' ', '+', ',', ';', '|' };
        private static readonly string[] VectorNames = { "x", "y", "z", "w" };

        /// <summary>
        /// Checks a value for a setting by its Control and gives it in the form the file keeps,
        /// or null with the reason in why.
        /// </summary>
        public static string Normalize(Setting s, string value, out string why)
        {
            why = null;
            string v = value ?? "";
            string t = v.Trim();

            switch (s.Control)
            {
                case ControlKind.Checkbox:
                {
                    bool b;
                    if (TomlText.TryParseBool(t, out b))
                        return b ? "true" : "false";
                    why = "'" + t + "' isn't true or false";
                    return null;
                }

                case ControlKind.Slider:
                case ControlKind.Number:
                    return NormalizeNumber(s, t, out why);

                case ControlKind.Combo:
                {
                    string option = FindOption(s.Options, t);
                    if (option != null)
                        return option;
                    why = "'" + t + "' isn't one of " + ListOptions(s.Options);
                    return null;
                }

                case ControlKind.Flags:
                    return NormalizeFlags(s, t, out why);

                case ControlKind.Key:
                {
                    Func<string, string> validate = ValidateKeyboardShortcut;
                    string problem = validate != null ? validate(t) : null;
                    if (problem != null)
                    {
                        why = problem;
                        return null;
                    }
                    // BepInEx writes a shortcut as its key names joined by " + ".
                    return string.Join(" + ", t.Split(ShortcutSeparators, StringSplitOptions.RemoveEmptyEntries));
                }

                case ControlKind.Color:
                {
                    string hex = t.StartsWith("#", StringComparison.Ordinal) ? t.Substring(1).Trim() : t;
                    if ((hex.Length == 6 || hex.Length == 8) && IsHex(hex))
                    {
                        // The file keeps RRGGBBAA, so six digits get an opaque alpha.
                        hex = hex.ToUpperInvariant();
                        return hex.Length == 6 ? hex + "FF" : hex;
                    }
                    why = "'" + t + "' isn't a colour: use RRGGBB or RRGGBBAA hex, like FF8000 or FF8000FF";
                    return null;
                }

                case ControlKind.Vector:
                {
                    int n = s.VectorComponents > 0 ? s.VectorComponents : 3;
                    double[] parts;
                    if (TryParseVector(t, n, out parts))
                        return FormatVector(parts);
                    why = "'" + t + "' isn't " + n + " numbers, like " + FormatVector(new double[n]);
                    return null;
                }

                default:
                    return v;
            }
        }

        private static string NormalizeNumber(Setting s, string t, out string why)
        {
            why = null;
            if (s.IsInteger)
            {
                decimal d;
                if (!decimal.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out d))
                {
                    why = "'" + t + "' isn't a whole number";
                    return null;
                }
                if (d != decimal.Truncate(d))
                {
                    why = "'" + t + "' isn't a whole number";
                    return null;
                }
                // The type's own limits, exactly: a double can't tell 2^63 - 1 from 2^63.
                decimal lo, hi;
                IntegerLimits(s.TypeName, out lo, out hi);
                double dv = (double)d;
                if (d < lo || d > hi || (s.HasRange && (dv < s.Min || dv > s.Max)))
                {
                    why = OutOfRange(s, lo, hi);
                    return null;
                }
                return decimal.Truncate(d).ToString("0", CultureInfo.InvariantCulture);
            }

            double v;
            if (!Setting.TryNumber(t, out v))
            {
                why = "'" + t + "' isn't a number (use a point for decimals, like 0.5)";
                return null;
            }
            // A float beyond its type's range would be read back as infinity, or not at all.
            double limit = s.TypeName == "Single" ? float.MaxValue
                : s.TypeName == "Decimal" ? (double)decimal.MaxValue : double.MaxValue;
            if (Math.Abs(v) > limit)
            {
                why = "'" + t + "' is too large for a " + s.TypeName;
                return null;
            }
            if (v < s.Min || v > s.Max)
            {
                why = OutOfRange(s, 0, 0);
                return null;
            }
            // "R" gives the shortest text that reads back as the same number.
            return v.ToString("R", CultureInfo.InvariantCulture);
        }

        private static string OutOfRange(Setting s, decimal lo, decimal hi)
        {
            if (s.HasRange || !s.IsInteger)
                return "must be between " + Num(s.Min) + " and " + Num(s.Max);
            return "must be between " + lo.ToString(CultureInfo.InvariantCulture) + " and "
                   + hi.ToString(CultureInfo.InvariantCulture);
        }

        private static string Num(double d)
        {
            return d.ToString("R", CultureInfo.InvariantCulture);
        }

        private static void IntegerLimits(string typeName, out decimal lo, out decimal hi)
        {
            switch (typeName)
            {
                case "Byte": lo = byte.MinValue; hi = byte.MaxValue; break;
                case "SByte": lo = sbyte.MinValue; hi = sbyte.MaxValue; break;
                case "Int16": lo = short.MinValue; hi = short.MaxValue; break;
                case "UInt16": lo = ushort.MinValue; hi = ushort.MaxValue; break;
                case "Int32": lo = int.MinValue; hi = int.MaxValue; break;
                case "UInt32": lo = uint.MinValue; hi = uint.MaxValue; break;
                case "UInt64": lo = ulong.MinValue; hi = ulong.MaxValue; break;
                default: lo = long.MinValue; hi = long.MaxValue; break;
            }
        }

        private static string NormalizeFlags(Setting s, string t, out string why)
        {
            why = null;
            string[] options = s.Options ?? new string[0];
            var chosen = new HashSet<string>(StringComparer.Ordinal);
            foreach (string part in t.Split(','))
            {
                string p = part.Trim();
                if (p.Length == 0)
                    continue;
                string option = FindOption(options, p);
                if (option == null)
                {
                    why = "'" + p + "' isn't one of " + ListOptions(options);
                    return null;
                }
                chosen.Add(option);
            }

            if (chosen.Count == 0)
            {
                // No flag set is written as the enum's zero name, when it has one.
                string none = FindOption(options, "None");
                if (none != null)
                    return none;
                why = "choose at least one of " + ListOptions(options);
                return null;
            }

            // In the options' own order, the way an enum names its flags.
            var ordered = new List<string>();
            foreach (string option in options)
            {
                if (chosen.Remove(option))
                    ordered.Add(option);
            }
            return string.Join(", ", ordered.ToArray());
        }

        /// <summary>The option matching the text, in the option's spelling: exactly, else ignoring case.</summary>
        private static string FindOption(string[] options, string text)
        {
            if (options == null)
                return null;
            foreach (string o in options)
            {
                if (string.Equals(o, text, StringComparison.Ordinal))
                    return o;
            }
            foreach (string o in options)
            {
                if (o != null && string.Equals(o.Trim(), text, StringComparison.OrdinalIgnoreCase))
                    return o;
            }
            return null;
        }

        private static string ListOptions(string[] options)
        {
            if (options == null || options.Length == 0)
                return "the listed values (there are none)";
            return string.Join(", ", options);
        }

        private static bool IsHex(string s)
        {
            foreach (char c in s)
            {
                bool hex = (c >= '0' && c <= '9') || (c >= 'a' && c <= 'f') || (c >= 'A' && c <= 'F');
                if (!hex)
                    return false;
            }
            return true;
        }

        // ---- vectors ---------------------------------------------------------------------

        /// <summary>
        /// Reads a Vector2/3/4 or Quaternion value in the file's form {"x":1.0,"y":2.0,"z":3.0}
        /// (with "w" for four). Each of the first n of x, y, z, w must be there; other known names
        /// are ignored.
        /// </summary>
        public static bool TryParseVector(string text, int n, out double[] parts)
        {
            parts = null;
            if (text == null || n < 1 || n > 4)
                return false;
            string t = text.Trim();

            if (!t.StartsWith("{", StringComparison.Ordinal) || !t.EndsWith("}", StringComparison.Ordinal))
                return false;
            var found = new double[4];
            var seen = new bool[4];
            string body = t.Substring(1, t.Length - 2).Trim();
            if (body.Length > 0)
            {
                foreach (string pair in body.Split(','))
                {
                    int colon = pair.IndexOf(':');
                    if (colon < 0)
                        return false;
                    string name = pair.Substring(0, colon).Trim().Trim('"').Trim();
                    int i = Array.IndexOf(VectorNames, name.ToLowerInvariant());
                    double v;
                    if (i < 0 || seen[i] || !TryComponent(pair.Substring(colon + 1), out v))
                        return false;
                    found[i] = v;
                    seen[i] = true;
                }
            }
            for (int i = 0; i < n; i++)
            {
                if (!seen[i])
                    return false;
            }
            parts = new double[n];
            Array.Copy(found, parts, n);
            return true;
        }

        /// <summary>A component is a float in Unity, so a number beyond float's range is refused.</summary>
        private static bool TryComponent(string text, out double v)
        {
            return Setting.TryNumber(text, out v) && Math.Abs(v) <= float.MaxValue;
        }

        /// <summary>
        /// Writes components the way Unity's JsonUtility does for the file:
        /// {"x":1.0,"y":2.0,"z":3.0}, "w" being the fourth. Values are single precision there.
        /// </summary>
        public static string FormatVector(double[] parts)
        {
            var sb = new StringBuilder("{");
            int n = parts == null ? 0 : Math.Min(parts.Length, 4);
            for (int i = 0; i < n; i++)
            {
                if (i > 0)
                    sb.Append(',');
                string num = ((float)parts[i]).ToString("R", CultureInfo.InvariantCulture);
                if (num.IndexOf('.') < 0 && num.IndexOf('E') < 0 && num.IndexOf('e') < 0)
                    num += ".0";
                sb.Append('"').Append(VectorNames[i]).Append("\":").Append(num);
            }
            return sb.Append('}').ToString();
        }
    }
}
