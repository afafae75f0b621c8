using System;
using System.Collections.Generic;
using ReConfig.UI;
using UnityEngine;

namespace ReConfig.Platform
{
    // Turns Unity events into the shared UI's IO. Keyboard and mouse state are tracked from the raw Event stream, and typed
    // text is accumulated here and only released to the engine while something in the window can accept it.
    internal sealed class ImguiInput
    {
        readonly HashSet<KeyCode> _held = new HashSet<KeyCode>();
        // keys that went down this frame, so a press and release arriving in the same batch still counts as down once
        readonly HashSet<KeyCode> _tapped = new HashSet<KeyCode>();
        readonly bool[] _mouse = new bool[3];
        readonly bool[] _clicked = new bool[3];              // went down this frame, whatever happened since
        /// <summary>
        /// Starts far off-screen so nothing reads as hovered before the first event gives a real
        /// position.
        /// </summary>
        Vec2 _mousePos = new Vec2(-10000f, -10000f);
        float _wheel;
        EventModifiers _modifiers;
        readonly List<char> _chars = new List<char>();
        // The first non-modifier, non-mouse key that went down this frame, as a KeyCode name, for the rebind layer.
        string _pressedCode;
        readonly List<string> _pressedModifiers = new List<string>();
        static readonly char[] ShortcutSeparators = { ' ', '+', ',', ';', '|' };
        readonly Dictionary<string, KeyCode[]> _shortcuts = new Dictionary<string, KeyCode[]>();

        // Any key held or mouse button down
        public bool AnythingHeld { get { return _held.Count > 0 || _mouse[0] || _mouse[1] || _mouse[2]; } }

        // Returns null when the text is blank or every name is a KeyCode, otherwise a description of the first bad one.
        public static string ValidateShortcut(string text)
        {
            if (string.IsNullOrEmpty(text)) return null;
            // Empty pieces are dropped, so "LeftControl + A" splits into two names. Enum.IsDefined
            // on a string is case-sensitive, so "leftcontrol" is rejected.
            foreach (string key in text.Split(ShortcutSeparators, StringSplitOptions.RemoveEmptyEntries))
                if (!Enum.IsDefined(typeof(KeyCode), key))
                    return "'" + key + "' isn't a key name (use names like F1, Home, LeftControl, Alpha1)";
            return null;
        }

        // Keyboard, mouse button, drag and wheel events.
        public static bool IsInputEvent(EventType t)
        {
            return t == EventType.KeyDown || t == EventType.KeyUp
                || t == EventType.MouseDown || t == EventType.MouseUp || t == EventType.MouseDrag
                || t == EventType.ScrollWheel;
        }

        public void Handle(Event e)
        {
            // Every event carries the pointer position, key events included, so the last one
            // handled wins.
            _mousePos = new Vec2(e.mousePosition.x, e.mousePosition.y);
            _modifiers = e.modifiers;
            switch (e.type)
            {
                case EventType.MouseDown:
                    if (e.button >= 0 && e.button < 3) { _mouse[e.button] = true; _clicked[e.button] = true; }
                    break;
                case EventType.MouseUp:
                    if (e.button >= 0 && e.button < 3) _mouse[e.button] = false;
                    break;
                case EventType.ScrollWheel:
                    // Unity reports wheel down as positive delta.y while the UI expects positive
                    // for up. A delta.y of 3 becomes -1, and several events in a frame add up.
                    _wheel -= e.delta.y / 3f;
                    break;
                case EventType.KeyDown:
                    if (e.keyCode != KeyCode.None)
                    {
                        // HashSet.Add is false for an auto-repeat of a key already held, so a
                        // repeat never counts as a new tap.
                        if (_held.Add(e.keyCode)) _tapped.Add(e.keyCode);
                        // only a real key becomes the captured one: modifiers and mouse buttons would otherwise steal
                        // a bind that is waiting for the next press
                        if (_pressedCode == null && !IsModifier(e.keyCode) && !IsMouseKey(e.keyCode))
                        {
                            _pressedCode = e.keyCode.ToString();
                            CollectModifiers(_pressedModifiers);
                        }
                    }
                    char c = e.character;
                    // Read even when keyCode is None, since Unity can deliver a typed character on
                    // its own KeyDown. Control characters such as backspace and enter are left to
                    // KeysDown instead.
                    if (c != '\0' && !char.IsControl(c)) _chars.Add(c);
                    break;
                case EventType.KeyUp:
                    if (e.keyCode != KeyCode.None) _held.Remove(e.keyCode);
                    break;
            }
        }

        // A shortcut ("LeftControl-PageUp") whose first key went down with this very Event, not a repeat of a held key.
        public bool IsShortcutPress(Event e, string shortcut)
        {
            // Must be called before Handle for the same Event: Handle adds the key to _held, after
            // which this always returns false. A held key's OS auto-repeat is rejected the same
            // way.
            if (e.type != EventType.KeyDown || e.keyCode == KeyCode.None || _held.Contains(e.keyCode)) return false;
            KeyCode[] keys = Parse(shortcut);
            // Order matters: the first name is the trigger key and the rest are its companions, so
            // "C LeftControl" fires on C while ctrl is held, but "LeftControl C" needs LeftControl
            // to go down last.
            if (keys == null || keys.Length == 0 || keys[0] != e.keyCode) return false;

            // every other key must be held, or for a modifier its bit must be set in e.modifiers. The reverse stays
            // strict: a modifier Unity reports that the shortcut doesn't name is not a match, so "C-LeftControl"
            // doesn't fire on ctrl+shift+C.
            EventModifiers mods = e.modifiers;
            // AltGr counts as alt here, both for matching and for the strict reverse check.
            bool ctrl = false, shift = false, alt = false, cmd = false;
            for (int i = 1; i < keys.Length; i++)
            {
                KeyCode k = keys[i];
                if (!_held.Contains(k) && !FlagFor(k, mods)) return false;
                ctrl |= k == KeyCode.LeftControl || k == KeyCode.RightControl;
                shift |= k == KeyCode.LeftShift || k == KeyCode.RightShift;
                alt |= k == KeyCode.LeftAlt || k == KeyCode.RightAlt || k == KeyCode.AltGr;
                cmd |= IsCommand(k);
            }
            if (!ctrl && (mods & EventModifiers.Control) != 0) return false;
            if (!shift && (mods & EventModifiers.Shift) != 0) return false;
            if (!alt && (mods & EventModifiers.Alt) != 0) return false;
            if (!cmd && (mods & EventModifiers.Command) != 0) return false;
            return true;
        }

        public bool IsHeld(KeyCode key)
        {
            return _held.Contains(key);
        }

        public void Apply(GuiIO io, bool capture)
        {
            io.DisplaySize = new Vec2(Screen.width, Screen.height);
            // Clamped so the UI never gets a zero delta. Unscaled time keeps the menu running
            // while the game's time scale is zero.
            io.DeltaTime = Mathf.Max(0.0001f, Time.unscaledDeltaTime);
            io.GetClipboard = GetClipboard;
            io.SetClipboard = SetClipboard;

            io.MousePos = _mousePos;
            // A button that went down and up within one frame still reads as down for this frame,
            // so a fast click is not lost.
            for (int i = 0; i < 3; i++) io.MouseDown[i] = _mouse[i] || _clicked[i];
            io.MouseWheel = _wheel;
            io.KeyCtrl = (_modifiers & EventModifiers.Control) != 0 || _held.Contains(KeyCode.LeftControl) || _held.Contains(KeyCode.RightControl);
            io.KeyShift = (_modifiers & EventModifiers.Shift) != 0 || _held.Contains(KeyCode.LeftShift) || _held.Contains(KeyCode.RightShift);
            io.KeyAlt = (_modifiers & EventModifiers.Alt) != 0 || _held.Contains(KeyCode.LeftAlt) || _held.Contains(KeyCode.RightAlt);

            io.KeysDown.Clear();
            foreach (KeyCode k in _held) { GuiKey code; if (GuiKeys.TryGetValue(k, out code)) io.KeysDown.Add(code); }
            // a tap that went down and up within one frame still has to act this frame
            foreach (KeyCode k in _tapped) { GuiKey code; if (GuiKeys.TryGetValue(k, out code)) io.KeysDown.Add(code); }

            // the key captured for rebinding, with the modifiers held when it went down
            io.KeyCodePressed = _pressedCode;
            io.ModifierKeyCodes.Clear();
            if (_pressedCode != null) io.ModifierKeyCodes.AddRange(_pressedModifiers);

            // Characters typed while nothing can take text are not kept for later: EndFrame drops
            // them either way.
            if (capture) io.InputChars.AddRange(_chars);
            // Apply ends the frame, so call it exactly once per frame after all of that frame's
            // events. Calling it twice would lose taps, clicks and wheel from the second call.
            EndFrame();
        }

        // Drops the per-frame state: wheel, typed characters, taps, the captured key and clicks.
        public void EndFrame()
        {
            _wheel = 0;
            _chars.Clear();
            _tapped.Clear();
            _pressedCode = null;
            _pressedModifiers.Clear();
            for (int i = 0; i < 3; i++) _clicked[i] = false;
        }

        /// <summary>
        /// Unlike EndFrame, this also forgets held keys and buttons, which otherwise stay set until
        /// their up event arrives.
        /// </summary>
        public void Reset()
        {
            _held.Clear();
            for (int i = 0; i < 3; i++) _mouse[i] = false;
            _modifiers = EventModifiers.None;
            EndFrame();
        }

        // Cached parse of a shortcut; null when any name in it is not a KeyCode
        KeyCode[] Parse(string shortcut)
        {
            if (string.IsNullOrEmpty(shortcut)) return null;
            KeyCode[] cached;
            if (_shortcuts.TryGetValue(shortcut, out cached)) return cached;

            string[] parts = shortcut.Split(ShortcutSeparators, StringSplitOptions.RemoveEmptyEntries);
            cached = new KeyCode[parts.Length];
            for (int i = 0; i < parts.Length; i++)
            {
                // One bad name makes the whole shortcut null, rather than leaving a partly filled
                // array.
                if (!Enum.IsDefined(typeof(KeyCode), parts[i])) { cached = null; break; }
                cached[i] = (KeyCode)Enum.Parse(typeof(KeyCode), parts[i]);
            }
            // Cleared once it holds more than 32 entries, so at most 33 are ever kept. Invalid
            // shortcuts are cached as null and are not re-parsed.
            if (_shortcuts.Count > 32) _shortcuts.Clear();          // keep the cache small
            _shortcuts[shortcut] = cached;
            return cached;
        }

        // The modifiers held with the captured key. A held left or right key is named as such; when only the bit of
        // e.modifiers is set, the left key is named.
        void CollectModifiers(List<string> into)
        {
            into.Clear();
            AddModifier(into, KeyCode.LeftControl, KeyCode.RightControl, EventModifiers.Control);
            AddModifier(into, KeyCode.LeftShift, KeyCode.RightShift, EventModifiers.Shift);
            AddModifier(into, KeyCode.LeftAlt, KeyCode.RightAlt, EventModifiers.Alt);
        }
        void AddModifier(List<string> into, KeyCode left, KeyCode right, EventModifiers flag)
        {
            bool l = _held.Contains(left), r = _held.Contains(right);
            if (l) into.Add(left.ToString());
            if (r) into.Add(right.ToString());
            // the key went down in an earlier frame, only the modifier bit survived into this Event
            if (!l && !r && (_modifiers & flag) != EventModifiers.None) into.Add(left.ToString());
        }

        // the modifier bits of e.modifiers that a shortcut naming this key might be carrying instead
        static bool FlagFor(KeyCode k, EventModifiers mods)
        {
            switch (k)
            {
                case KeyCode.LeftControl: case KeyCode.RightControl: return (mods & EventModifiers.Control) != 0;
                case KeyCode.LeftShift: case KeyCode.RightShift: return (mods & EventModifiers.Shift) != 0;
                case KeyCode.LeftAlt: case KeyCode.RightAlt: case KeyCode.AltGr: return (mods & EventModifiers.Alt) != 0;
                default: return IsCommand(k) && (mods & EventModifiers.Command) != 0;
            }
        }
        static bool IsCommand(KeyCode k)
        {
            return k == KeyCode.LeftWindows || k == KeyCode.RightWindows || k == KeyCode.LeftCommand || k == KeyCode.RightCommand;
        }
        static bool IsModifier(KeyCode k)
        {
            return k == KeyCode.LeftControl || k == KeyCode.RightControl || k == KeyCode.LeftShift || k == KeyCode.RightShift
                || k == KeyCode.LeftAlt || k == KeyCode.RightAlt || k == KeyCode.AltGr || IsCommand(k);
        }
        // mouse buttons must not take a rebind that is waiting for the next keyboard press
        static bool IsMouseKey(KeyCode k)
        {
            // Relies on Mouse0 through Mouse6 being consecutive in KeyCode.
            return k >= KeyCode.Mouse0 && k <= KeyCode.Mouse6;
        }

        static readonly Dictionary<KeyCode, GuiKey> GuiKeys = new Dictionary<KeyCode, GuiKey>
        {
            { KeyCode.Tab, GuiKey.Tab }, { KeyCode.LeftArrow, GuiKey.Left }, { KeyCode.RightArrow, GuiKey.Right },
            { KeyCode.UpArrow, GuiKey.Up }, { KeyCode.DownArrow, GuiKey.Down }, { KeyCode.Home, GuiKey.Home },
            { KeyCode.End, GuiKey.End }, { KeyCode.PageUp, GuiKey.PageUp }, { KeyCode.PageDown, GuiKey.PageDown },
            { KeyCode.Insert, GuiKey.Insert }, { KeyCode.Delete, GuiKey.Delete }, { KeyCode.Backspace, GuiKey.Backspace },
            { KeyCode.Return, GuiKey.Enter }, { KeyCode.KeypadEnter, GuiKey.Enter }, { KeyCode.Escape, GuiKey.Escape },
            { KeyCode.A, GuiKey.A }, { KeyCode.C, GuiKey.C }, { KeyCode.V, GuiKey.V }, { KeyCode.X, GuiKey.X },
            { KeyCode.Z, GuiKey.Z }, { KeyCode.Y, GuiKey.Y }, { KeyCode.F, GuiKey.F },
        };
        /// <summary>
        /// Created once, so handing them to the IO each frame allocates nothing.
        /// </summary>
        static readonly System.Func<string> GetClipboard = () => GUIUtility.systemCopyBuffer;
        static readonly System.Action<string> SetClipboard = delegate(string s) { GUIUtility.systemCopyBuffer = s; };
    }
}
