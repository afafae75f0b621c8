using System;
using System.Globalization;

namespace ReConfig.Config
{
    /// <summary>
    /// One setting of one mod, with whatever has been worked out about it. Most of these have been guessed at
    /// from a config file, so nothing here is relied on absolutely: anything may be missing or wrong.
    /// </summary>
    public sealed class Setting
    {
        /// <summary>
        /// Value reads through Source every time, so it reflects pending edits.
        /// </summary>
        public ConfigSource Source;
        public string Section;
        public string Key;
        public string DisplayName;
        public string Description = "";
        public string TypeName;

        public ControlKind Control;
        public bool IsInteger;
        public bool HasRange;
        public double Min;
        public double Max;
        /// <summary>
        /// ControlMapper.ChooseStep sets this for numbers. Other controls keep 1.
        /// </summary>
        public double Step = 1;
        public int Decimals;
        public bool ShowAsPercent;

        public string[] Options;          // combo / flags: values that can be selected
        public int VectorComponents;      // Vector2/3/4; 4 for Quaternion

        public bool HasDefault;
        public string DefaultText;

        public bool ReadOnly;
        public bool Advanced;
        public bool Hidden;
        public int Order;

        public bool Orphan;               // listed in the file, but nothing loaded declares it
        public ApplyHint Hint;            // informational: what saving it implies

        public string LastError;

        /// <summary>Current value, as the raw text stored for it.</summary>
        public string Value { get { return Source.GetValue(this); } }

        /// <summary>
        /// Whether the current value is the default the mod declared. Comparison is on meaning rather than
        /// spelling, so 50 and 50.000 count as the same, as do "SpaceShift" and " spaceshift ".
        /// </summary>
        public bool IsDefault
        {
            get
            {
                // Identical text needs no further parsing.
                if (!HasDefault)
                    return true; // nothing declared, so nothing to diverge from
                string cur = Value;
                if (cur == DefaultText)
                    return true;

                switch (Control)
                {
                    case ControlKind.Checkbox:
                        // "True" and "true" count as the same.
                        return string.Equals(cur, DefaultText, StringComparison.OrdinalIgnoreCase);
                    case ControlKind.Slider:
                    case ControlKind.Number:
                        double a, b;
                        if (TryNumber(cur, out a) && TryNumber(DefaultText, out b))
                        {
                            // Integers match within 0.5, so "50" equals "50.000". Floats match
                            // within 3/4 of a step: with step 0.01, 0.5 and 0.504 are equal. The
                            // 1e-9 floor applies when Step is 0.
                            double eps = IsInteger ? 0.5 : Math.Max(Step * 0.75, 1e-9);
                            return Math.Abs(a - b) < eps;
                        }
                        return false;
                    case ControlKind.Combo:
                    case ControlKind.Flags:
                    case ControlKind.Key:
                        // Order, case and spaces are ignored, so "Shift + Space" matches
                        // "space+shift".
                        return NormalizeList(cur) == NormalizeList(DefaultText);
                    case ControlKind.Color:
                        return string.Equals(cur, DefaultText, StringComparison.OrdinalIgnoreCase);
                    default:
                        // Text and Vector compare only as exact text, which was checked above.
                        return false;
                }
            }
        }

        private static string NormalizeList(string s)
        {
            if (s == null)
                return "";
            // Empty parts are dropped. "B, A" becomes "a,b".
            var parts = s.Split(new char[] { ',', '+' }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < parts.Length; i++)
                parts[i] = parts[i].Trim().ToLowerInvariant();
            Array.Sort(parts, System.StringComparer.Ordinal);
            return string.Join(",", parts);
        }

        public static bool TryNumber(string s, out double v)
        {
            // The invariant culture reads "0.5" the same in every locale. NaN and infinities are
            // refused because they can't be compared within an epsilon.
            return double.TryParse((s ?? "").Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out v)
                   && !double.IsNaN(v) && !double.IsInfinity(v);
        }

        /// <summary>Search box: matches section, name or description, case-insensitively.</summary>
        public bool Matches(string filter)
        {
            if (string.IsNullOrEmpty(filter))
                return true;
            return Contains(DisplayName, filter) || Contains(Key, filter)
                   || Contains(Section, filter) || Contains(Description, filter);
        }

        internal static bool Contains(string s, string f)
        {
            return s != null && s.IndexOf(f, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        public override string ToString() { return "[" + Section + "] " + Key; }
    }
}
