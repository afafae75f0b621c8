/*
 * Fills a Setting's display fields from a SettingMeta. Each nullable piece of metadata gets a
 * fallback, then a chain of type tests picks the control. Numeric types also get limits and a step
 * from ChooseStep, and a last test picks the ApplyHint. Describe turns a hint into text for the
 * player. Apply assigns only AfterRestart, SaysRestart or WhenRead, never Immediate.
 */
using System;
using System.Text.RegularExpressions;

namespace ReConfig.Config
{
    /// <summary>
    /// Turns whatever could be worked out about a setting into the one picker to show for it;
    /// anything not recognised gets a text box.
    /// </summary>
    public static class ControlMapper
    {
        /// <summary>
        /// Matches phrases such as "restart", "read at startup" or "on the next launch" anywhere in
        /// a description, ignoring case.
        /// </summary>
        private static readonly Regex RestartWords = new Regex(
            @"\b(restart|relaunch|read (at|on) start-?up|read when [^.]*starts?|(on|at) (the )?next (start|launch))\b",
            RegexOptions.IgnoreCase);

        public static void Apply(Setting s, SettingMeta m)
        {
            s.TypeName = m.TypeName ?? "";
            s.Description = m.Description ?? "";
            s.HasDefault = m.HasDefault;
            s.DefaultText = m.DefaultText ?? "";
            s.DisplayName = string.IsNullOrEmpty(m.DispName) ? s.Key : m.DispName;
            s.ReadOnly = m.ReadOnly ?? false;
            s.Advanced = m.IsAdvanced ?? false;
            // Only an explicit false hides a setting; a null Browsable leaves it shown.
            s.Hidden = (m.Browsable == false);
            s.Order = m.Order ?? 0;
            s.ShowAsPercent = m.ShowRangeAsPercent;

            string t = s.TypeName;

            // The order of these tests decides ties: a Boolean is a checkbox even with list
            // values, and an integer type that lists values becomes a combo, not a number field.
            if (t == "Boolean")
            {
                s.Control = ControlKind.Checkbox;
            }
            else if (m.ListValues != null && m.ListValues.Length > 0)
            {
                s.Options = m.ListValues;
                s.Control = m.IsFlags ? ControlKind.Flags : ControlKind.Combo;
            }
            else if (SettingMeta.IsIntegerType(t) || SettingMeta.IsFloatType(t))
            {
                s.IsInteger = SettingMeta.IsIntegerType(t);
                // A range whose max isn't above its min, such as 5 to 5, is ignored and the field
                // becomes a plain number box.
                if (m.HasRange && m.RangeMax > m.RangeMin)
                {
                    s.Control = ControlKind.Slider;
                    s.HasRange = true;
                    s.Min = m.RangeMin;
                    s.Max = m.RangeMax;
                }
                else
                {
                    s.Control = ControlKind.Number;
                    // No range given, so the type's own limits apply.
                    s.Min = s.IsInteger ? SettingMeta.IntegerMin(t) : double.MinValue;
                    s.Max = s.IsInteger ? SettingMeta.IntegerMax(t) : double.MaxValue;
                }
                // Must follow the range branch, since ChooseStep reads HasRange, Min and Max.
                ChooseStep(s);
            }
            else if (t == "KeyboardShortcut")
            {
                s.Control = ControlKind.Key;
            }
            else if (t == "Color")
            {
                s.Control = ControlKind.Color;
            }
            else if (t == "Vector2" || t == "Vector3" || t == "Vector4" || t == "Quaternion")
            {
                s.Control = ControlKind.Vector;
                s.VectorComponents = t == "Vector2" ? 2 : t == "Vector3" ? 3 : 4;
            }
            else
            {
                s.Control = ControlKind.Text;
            }

            // An unloaded source outranks the description: such a setting is AfterRestart whatever
            // its text says.
            if (s.Source != null && !s.Source.IsLoaded)
            {
                s.Hint = ApplyHint.AfterRestart;
            }
            else if (RestartWords.IsMatch(s.Description))
            {
                s.Hint = ApplyHint.SaysRestart;
            }
            else
            {
                s.Hint = ApplyHint.WhenRead;
            }
        }

        // Step is the size of one arrow press or wheel notch.
        private static void ChooseStep(Setting s)
        {
            if (s.IsInteger)
            {
                s.Step = 1;
                s.Decimals = 0;
                return;
            }

            double span = s.HasRange ? (s.Max - s.Min) : 0;
            // One hundredth of the span's power of ten: span 10 gives 0.1, span 1 gives 0.01, span
            // 0.5 gives 0.001; no range gives 0.01.
            double step = span > 0 ? Math.Pow(10, Math.Floor(Math.Log10(span)) - 2) : 0.01;
            if (step < 1e-6)
                step = 1e-6;
            s.Step = step;

            // Digits needed to show the step: 0.001 gives 3, 0.1 gives 1, 10 gives 0. The 1e-9
            // keeps a logarithm computed just under -3 from flooring to -4 and giving 4.
            int decimals = Math.Max(0, (int)(-Math.Floor(Math.Log10(step) + 1e-9)));
            // Never display fewer digits than the default declares.
            decimals = Math.Max(decimals, DecimalsOf(s.DefaultText));
            s.Decimals = Math.Min(decimals, 6);
        }

        /// <summary>
        /// Counts digits after the dot: "0.250" gives 3, "5" gives 0, and exponent forms such as
        /// "1e-3" give 0.
        /// </summary>
        private static int DecimalsOf(string s)
        {
            if (string.IsNullOrEmpty(s))
                return 0;
            s = s.Trim();
            if (s.IndexOfAny(new char[] { 'e', 'E' }) >= 0)
                return 0;
            int dot = s.IndexOf('.');
            return dot < 0 ? 0 : s.Length - dot - 1;
        }

        /// <summary>Plain words for what saving does, so the player knows what to expect.</summary>
        public static string Describe(ApplyHint h)
        {
            switch (h)
            {
                case ApplyHint.Immediate:
                    return "Applies right away: the mod listens for changes to this setting.";
                case ApplyHint.WhenRead:
                    return "Saved right away. The mod uses it the next time it reads it; settings it only reads "
                           + "at start-up need a game restart.";
                case ApplyHint.SaysRestart:
                    return "Saved right away. Its description says when it takes effect (a restart, or a moment "
                           + "such as hosting starting).";
                default:
                    return "Saved to the file. The mod isn't loaded, so it's used the next time the mod loads.";
            }
        }
    }
}
