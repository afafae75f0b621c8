// Stand-in for the BepInEx loader (not BepInEx's code), written from the plug-in's calls: a key with
// its modifier keys, and its text form "MainKey + Modifier + Modifier".
using System;
using System.Linq;
using UnityEngine;

namespace BepInEx.Configuration
{
    public struct KeyboardShortcut : IEquatable<KeyboardShortcut>
    {
        // The separators the overlay's key check accepts between names.
        private static readonly char[] Separators = { ' ', '+', ',', ';', '|' };

        public static readonly KeyboardShortcut Empty = new KeyboardShortcut(KeyCode.None);

        private readonly KeyCode[] _modifiers;

        public KeyCode MainKey { get; }
        public KeyCode[] Modifiers => _modifiers ?? new KeyCode[0];

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            MainKey = mainKey;
            _modifiers = mainKey == KeyCode.None ? new KeyCode[0]
                : (modifiers ?? new KeyCode[0]).Where(k => k != KeyCode.None && k != mainKey).Distinct().ToArray();
        }

        /// <summary>Empty text for no key.</summary>
        public string Serialize()
        {
            if (MainKey == KeyCode.None) return "";
            return string.Join(" + ", new[] { MainKey }.Concat(Modifiers));
        }

        /// <summary>The first name is the main key. A name that isn't a KeyCode (names are case-sensitive) gives Empty.</summary>
        public static KeyboardShortcut Deserialize(string text)
        {
            var names = (text ?? "").Split(Separators, StringSplitOptions.RemoveEmptyEntries);
            if (names.Length == 0 || names.Any(n => !Enum.IsDefined(typeof(KeyCode), n))) return Empty;
            var keys = names.Select(n => (KeyCode)Enum.Parse(typeof(KeyCode), n)).ToArray();
            return new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
        }

        /// <summary>Equal with the same main key and the same modifiers in any order.</summary>
        public bool Equals(KeyboardShortcut other)
        {
            return MainKey == other.MainKey && Modifiers.Length == other.Modifiers.Length
                && !Modifiers.Except(other.Modifiers).Any();
        }

        public override bool Equals(object obj) { return obj is KeyboardShortcut k && Equals(k); }
        public override int GetHashCode() { return (int)MainKey ^ Modifiers.Aggregate(0, (h, k) => h ^ ((int)k << 9)); }
        public override string ToString() { return Serialize(); }
    }
}
