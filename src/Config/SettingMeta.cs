using System;
using System.Collections.Generic;

namespace ReConfig.Config
{
    /// <summary>
    /// What we have been told about one setting, as found in its cfg file.
    /// Every field can be absent.
    /// </summary>
    public sealed class SettingMeta
    {
        public string TypeName; // "Boolean", "String", "Int32", "Single", "Vector3", "KeyboardShortcut", ... null if unknown
        public bool IsEnum;
        public bool IsFlags;
        public string[] ListValues; // "[A, B, C]" -> { A, B, C }, whether it is an enum or a plain choice list
        /// <summary>
        /// ControlMapper uses the range only when RangeMax is greater than RangeMin.
        /// </summary>
        public bool HasRange;
        public double RangeMin;
        public double RangeMax;
        public string DefaultText;
        public bool HasDefault;
        public string Description = "";

        /// <summary>
        /// Null means the file didn't say. Apply then falls back to shown, editable, not advanced,
        /// order 0.
        /// </summary>
        public bool? Browsable;
        public bool? ReadOnly;
        public bool? IsAdvanced;
        public int? Order;
        public string DispName;
        public bool ShowRangeAsPercent;

        private static readonly HashSet<string> IntegerTypes = new HashSet<string>
        {
            "Byte", "SByte", "Int16", "UInt16", "Int32", "UInt32", "Int64", "UInt64",
        };

        private static readonly HashSet<string> FloatTypes = new HashSet<string>
        {
            "Single", "Double", "Decimal",
        };

        public static bool IsIntegerType(string t) { return t != null && IntegerTypes.Contains(t); }
        public static bool IsFloatType(string t) { return t != null && FloatTypes.Contains(t); }

        /// <summary>
        /// These type names have a control of their own. Any other type name gets a text box.
        /// </summary>
        public static bool IsKnownTypeName(string t)
        {
            return t == "Boolean" || t == "String" || t == "KeyboardShortcut" || t == "Color"
                   || t == "Vector2" || t == "Vector3" || t == "Vector4" || t == "Quaternion"
                   || IsIntegerType(t) || IsFloatType(t);
        }

        /// <summary>
        /// Unknown type names fall through to the Int64 limits.
        /// </summary>
        public static double IntegerMin(string t)
        {
            switch (t)
            {
                case "Byte": case "UInt16": case "UInt32": case "UInt64": return 0;
                case "SByte": return -128;
                case "Int16": return -32768;
                case "Int32": return -2147483648.0;
                default: return -9223372036854775808.0;
            }
        }

        public static double IntegerMax(string t)
        {
            switch (t)
            {
                case "Byte": return 255;
                case "SByte": return 127;
                case "Int16": return 32767;
                case "UInt16": return 65535;
                case "Int32": return 2147483647.0;
                case "UInt32": return 4294967295.0;
                case "UInt64": return 18446744073709551615.0;
                default: return 9223372036854775807.0; // Int64 needs double for display, exactness isn't needed here
            }
        }
    }
}
