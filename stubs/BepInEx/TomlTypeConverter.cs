// Stand-in for the BepInEx loader (not BepInEx's code), written from the plug-in's calls: a setting's
// value to and from its text in the .cfg file, in the forms BepInEx 5 writes.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using UnityEngine;

namespace BepInEx.Configuration
{
    /// <summary>
    /// Only six or eight hex digits, with or without '#', are read here. BepInEx reads the text
    /// with Unity's ColorUtility.TryParseHtmlString, which also takes three- or four-digit forms
    /// and colour names.
    /// </summary>
    public static class TomlTypeConverter
    {
        private static readonly HashSet<Type> Numbers = new HashSet<Type>
        {
            typeof(byte), typeof(sbyte), typeof(short), typeof(ushort), typeof(int), typeof(uint),
            typeof(long), typeof(ulong), typeof(float), typeof(double), typeof(decimal),
        };

        /// <summary>Throws for a type that has no text form.</summary>
        public static string ConvertToString(object value, Type type)
        {
            if (type == typeof(string)) return Escape((string)value);
            if (type == typeof(bool)) return (bool)value ? "true" : "false";
            if (type.IsEnum) return value.ToString();
            if (Numbers.Contains(type)) return Convert.ToString(value, CultureInfo.InvariantCulture);
            if (type == typeof(KeyboardShortcut)) return ((KeyboardShortcut)value).Serialize();
            if (type == typeof(Color))
            {
                var c = (Color)value;
                return Hex(c.r) + Hex(c.g) + Hex(c.b) + Hex(c.a);
            }
            if (type == typeof(Vector2)) { var v = (Vector2)value; return Json(("x", v.x), ("y", v.y)); }
            if (type == typeof(Vector3)) { var v = (Vector3)value; return Json(("x", v.x), ("y", v.y), ("z", v.z)); }
            if (type == typeof(Vector4)) { var v = (Vector4)value; return Json(("x", v.x), ("y", v.y), ("z", v.z), ("w", v.w)); }
            if (type == typeof(Quaternion)) { var q = (Quaternion)value; return Json(("x", q.x), ("y", q.y), ("z", q.z), ("w", q.w)); }
            // A type with no converter throws ArgumentException in this stub. BepInEx throws
            // InvalidOperationException instead.
            throw new ArgumentException("Type " + type.Name + " has no config text form", nameof(type));
        }

        /// <summary>Throws for text that isn't a value of the type, and for a type without a text form.</summary>
        public static object ConvertToValue(string value, Type type)
        {
            value = value ?? "";
            if (type == typeof(string)) return Unescape(value);
            if (type == typeof(bool)) return bool.Parse(value.Trim());
            if (type.IsEnum) return Enum.Parse(type, value, true);
            if (Numbers.Contains(type)) return Convert.ChangeType(value.Trim(), type, CultureInfo.InvariantCulture);
            if (type == typeof(KeyboardShortcut)) return KeyboardShortcut.Deserialize(value);
            if (type == typeof(Color))
            {
                string hex = value.Trim().TrimStart('#');
                if (hex.Length != 6 && hex.Length != 8) throw new FormatException("'" + value + "' isn't RRGGBB or RRGGBBAA hex");
                uint n = uint.Parse(hex, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture);
                if (hex.Length == 6) n = (n << 8) | 0xFF;
                return new Color((n >> 24) / 255f, ((n >> 16) & 0xFF) / 255f, ((n >> 8) & 0xFF) / 255f, (n & 0xFF) / 255f);
            }
            if (type == typeof(Vector2) || type == typeof(Vector3) || type == typeof(Vector4) || type == typeof(Quaternion))
            {
                var c = ReadJson(value);
                float Get(string name) => c.TryGetValue(name, out float f) ? f : 0f;
                if (type == typeof(Vector2)) return new Vector2(Get("x"), Get("y"));
                if (type == typeof(Vector3)) return new Vector3(Get("x"), Get("y"), Get("z"));
                if (type == typeof(Vector4)) return new Vector4(Get("x"), Get("y"), Get("z"), Get("w"));
                return new Quaternion(Get("x"), Get("y"), Get("z"), Get("w"));
            }
            throw new ArgumentException("Type " + type.Name + " has no config text form", nameof(type));
        }

        private static string Hex(float channel)
        {
            return ((int)Math.Round(Math.Clamp(channel, 0f, 1f) * 255f)).ToString("X2", CultureInfo.InvariantCulture);
        }

        // {"x":1.0,"y":2.0}: whole numbers keep a ".0".
        private static string Json(params (string Name, float Value)[] components)
        {
            return "{" + string.Join(",", components.Select(c =>
            {
                string n = c.Value.ToString("R", CultureInfo.InvariantCulture);
                if (n.All(ch => char.IsDigit(ch) || ch == '-')) n += ".0";
                return "\"" + c.Name + "\":" + n;
            })) + "}";
        }

        private static Dictionary<string, float> ReadJson(string text)
        {
            var result = new Dictionary<string, float>();
            string body = text.Trim();
            if (!body.StartsWith("{") || !body.EndsWith("}")) throw new FormatException("'" + text + "' isn't {\"x\":..}");
            foreach (string part in body.Substring(1, body.Length - 2).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int colon = part.IndexOf(':');
                if (colon < 0) throw new FormatException("'" + part + "' isn't \"name\":number");
                result[part.Substring(0, colon).Trim().Trim('"')] =
                    float.Parse(part.Substring(colon + 1).Trim(), NumberStyles.Float, CultureInfo.InvariantCulture);
            }
            return result;
        }

        private const string Plain = "\0\a\b\t\n\v\f\r'\\\"";
        private const string Escaped = "0abtnvfr'\\\"";

        private static string Escape(string text)
        {
            if (string.IsNullOrEmpty(text)) return "";
            var sb = new StringBuilder(text.Length);
            foreach (char c in text)
            {
                int i = Plain.IndexOf(c);
                if (i >= 0) sb.Append('\\').Append(Escaped[i]);
                else sb.Append(c);
            }
            return sb.ToString();
        }

        // An unknown escape, or a backslash at the end, stays as it is.
        private static string Unescape(string text)
        {
            var sb = new StringBuilder(text.Length);
            for (int i = 0; i < text.Length; i++)
            {
                int e = text[i] == '\\' && i + 1 < text.Length ? Escaped.IndexOf(text[i + 1]) : -1;
                if (e >= 0) { sb.Append(Plain[e]); i++; }
                else sb.Append(text[i]);
            }
            return sb.ToString();
        }
    }
}
