// Stand-in for the Unity engine (not Unity's code): the legacy Input Manager, answering from the keys and
// buttons that the events GameLoop delivers hold. The virtual buttons and axes are a few of Unity's
// default input settings. The methods are patched with Harmony, so the JIT must not inline them.
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    public static class Input
    {
        private static readonly HashSet<KeyCode> s_held = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> s_down = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> s_up = new HashSet<KeyCode>();
        private static string s_typed = "";
        private static Vector2 s_scroll;

        private static readonly Dictionary<string, KeyCode[]> Buttons = new Dictionary<string, KeyCode[]>
        {
            { "Fire1", new[] { KeyCode.LeftControl, KeyCode.Mouse0 } },
            { "Fire2", new[] { KeyCode.LeftAlt, KeyCode.Mouse1 } },
            { "Fire3", new[] { KeyCode.LeftShift, KeyCode.Mouse2 } },
            { "Jump", new[] { KeyCode.Space } },
            { "Submit", new[] { KeyCode.Return, KeyCode.KeypadEnter } },
            { "Cancel", new[] { KeyCode.Escape } },
        };

        // negative keys, then positive keys
        private static readonly Dictionary<string, KeyCode[][]> Axes = new Dictionary<string, KeyCode[][]>
        {
            { "Horizontal", new[] { new[] { KeyCode.LeftArrow, KeyCode.A }, new[] { KeyCode.RightArrow, KeyCode.D } } },
            { "Vertical", new[] { new[] { KeyCode.DownArrow, KeyCode.S }, new[] { KeyCode.UpArrow, KeyCode.W } } },
        };

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool GetKey(KeyCode key) { return s_held.Contains(key); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool GetKeyDown(KeyCode key) { return s_down.Contains(key); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool GetKeyUp(KeyCode key) { return s_up.Contains(key); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool GetButton(string buttonName) { return AnyOf(s_held, buttonName); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool GetButtonDown(string buttonName) { return AnyOf(s_down, buttonName); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool GetButtonUp(string buttonName) { return AnyOf(s_up, buttonName); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool GetMouseButton(int button) { return s_held.Contains(KeyCode.Mouse0 + button); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool GetMouseButtonDown(int button) { return s_down.Contains(KeyCode.Mouse0 + button); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool GetMouseButtonUp(int button) { return s_up.Contains(KeyCode.Mouse0 + button); }

        /// <summary>Without smoothing, so the same as GetAxisRaw.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static float GetAxis(string axisName) { return Axis(axisName); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static float GetAxisRaw(string axisName) { return Axis(axisName); }

        public static bool anyKey
        {
            [MethodImpl(MethodImplOptions.NoInlining)] get { return s_held.Count > 0; }
        }

        public static bool anyKeyDown
        {
            [MethodImpl(MethodImplOptions.NoInlining)] get { return s_down.Count > 0; }
        }

        public static string inputString
        {
            [MethodImpl(MethodImplOptions.NoInlining)] get { return s_typed; }
        }

        public static Vector2 mouseScrollDelta
        {
            [MethodImpl(MethodImplOptions.NoInlining)] get { return s_scroll; }
        }

        private static bool AnyOf(HashSet<KeyCode> keys, string buttonName)
        {
            // An unknown button name gives false here. Unity throws an ArgumentException for a
            // button that isn't set up in the Input Manager.
            if (!Buttons.TryGetValue(buttonName, out KeyCode[] mapped)) return false;
            foreach (KeyCode k in mapped)
                if (keys.Contains(k)) return true;
            return false;
        }

        private static float Axis(string axisName)
        {
            // An unknown axis name gives 0 here. Unity throws an ArgumentException for an axis
            // that isn't set up.
            if (!Axes.TryGetValue(axisName, out KeyCode[][] sides)) return 0f;
            float v = 0f;
            foreach (KeyCode k in sides[0]) if (s_held.Contains(k)) { v -= 1f; break; }
            foreach (KeyCode k in sides[1]) if (s_held.Contains(k)) { v += 1f; break; }
            return v;
        }

        /// <summary>What went down, up or was typed only counts in the frame it happened in.</summary>
        internal static void BeginFrame()
        {
            s_down.Clear();
            s_up.Clear();
            s_typed = "";
            s_scroll = Vector2.zero;
        }

        internal static void Deliver(Event e)
        {
            KeyCode key = e.type == EventType.MouseDown || e.type == EventType.MouseUp
                ? KeyCode.Mouse0 + e.button : e.keyCode;
            switch (e.type)
            {
                case EventType.KeyDown:
                case EventType.MouseDown:
                    if (key != KeyCode.None && s_held.Add(key)) s_down.Add(key);
                    if (e.character != '\0') s_typed += e.character;
                    break;
                case EventType.KeyUp:
                case EventType.MouseUp:
                    if (s_held.Remove(key)) s_up.Add(key);
                    break;
                case EventType.ScrollWheel:
                    // Event.delta counts 3 a notch, positive down; this counts notches, positive up.
                    s_scroll = new Vector2(0f, s_scroll.y - e.delta.y / 3f);
                    break;
            }
        }

        internal static bool IsHeld(KeyCode key) { return s_held.Contains(key); }
    }
}
