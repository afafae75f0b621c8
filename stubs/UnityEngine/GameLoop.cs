// Stand-in for the Unity engine's player loop (not Unity's code): it plays the game's part, running
// frames and delivering input events to the behaviours as Unity does. The example host and the tests
// drive the plug-in through it, the host with one text command a line.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;

namespace UnityEngine
{
    public sealed class GameLoop
    {
        public const float FrameTime = 1f / 60f;

        private readonly List<MonoBehaviour> _behaviours = new List<MonoBehaviour>();
        private Vector2 _mouse;

        public GameLoop(int width = 1920, int height = 1080)
        {
            Screen.width = width;
            Screen.height = height;
        }

        /// <summary>Awake for each behaviour, then Start for each, as for objects made together.</summary>
        public void Start(params MonoBehaviour[] behaviours)
        {
            _behaviours.AddRange(behaviours);
            foreach (MonoBehaviour b in behaviours) Send(b, "Awake");
            foreach (MonoBehaviour b in behaviours) Send(b, "Start");
        }

        /// <summary>
        /// One frame: the clock moves on, Update and LateUpdate run, then OnGUI for Layout, for the
        /// frame's input event if there is one, and for Repaint.
        /// </summary>
        public void Frame(Event input = null)
        {
            Time.frameCount++;
            Time.unscaledDeltaTime = FrameTime;
            Time.realtimeSinceStartup += FrameTime;
            Input.BeginFrame();
            if (input != null)
            {
                Input.Deliver(input);
                input.modifiers = Modifiers();
                // the pointer stays where a mouse event leaves it, for the frame's Repaint too
                if (input.type <= EventType.MouseDrag) _mouse = input.mousePosition;
            }
            Broadcast("Update");
            Broadcast("LateUpdate");
            Gui(NewEvent(EventType.Layout));
            if (input != null) Gui(input);
            Gui(NewEvent(EventType.Repaint));
        }

        /// <summary>The game quits: OnApplicationQuit, then OnDestroy.</summary>
        public void Quit()
        {
            Broadcast("OnApplicationQuit");
            Broadcast("OnDestroy");
        }

        /// <summary>
        /// Runs one command: key NAME, down NAME, up NAME, type TEXT, move X Y, click X Y, rclick X Y,
        /// drag X1 Y1 X2 Y2, wheel N, frames N, quit. Each event gets a frame of its own and one more frame
        /// follows. Returns false for quit.
        /// </summary>
        public bool Run(string line)
        {
            string[] w = line.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (w.Length == 0) return true;
            try
            {
                switch (w[0])
                {
                    case "quit": return false;
                    case "key": Key(w[1], true); Key(w[1], false); break;
                    case "down": Key(w[1], true); break;
                    case "up": Key(w[1], false); break;
                    case "type":
                        foreach (char c in line.Trim().Substring(4).TrimStart())
                            Frame(NewEvent(EventType.KeyDown, c));
                        break;
                    case "move": Mouse(EventType.MouseMove, 0, Num(w[1]), Num(w[2])); break;
                    case "click": Click(0, Num(w[1]), Num(w[2])); break;
                    case "rclick": Click(1, Num(w[1]), Num(w[2])); break;
                    case "drag":
                        Mouse(EventType.MouseMove, 0, Num(w[1]), Num(w[2]));
                        Mouse(EventType.MouseDown, 0, Num(w[1]), Num(w[2]));
                        Mouse(EventType.MouseDrag, 0, Num(w[3]), Num(w[4]));
                        Mouse(EventType.MouseUp, 0, Num(w[3]), Num(w[4]));
                        break;
                    case "wheel":
                        // Event.delta counts 3 a notch, positive down.
                        Event wheel = NewEvent(EventType.ScrollWheel);
                        wheel.delta = new Vector2(0f, -3f * Num(w[1]));
                        Frame(wheel);
                        break;
                    case "frames":
                        for (int i = 0; i < (int)Num(w[1]); i++) Frame();
                        break;
                    default:
                        Console.Error.WriteLine("Unknown command: " + line);
                        return true;
                }
            }
            catch (Exception e) when (e is IndexOutOfRangeException || e is FormatException || e is ArgumentException)
            {
                Console.Error.WriteLine("Can't read the command '" + line.Trim() + "': " + e.Message);
                return true;
            }
            Frame();
            return true;
        }

        private void Key(string name, bool down)
        {
            var key = (KeyCode)Enum.Parse(typeof(KeyCode), name, true);
            if (!down)
            {
                Frame(new Event { type = EventType.KeyUp, keyCode = key, mousePosition = _mouse });
                return;
            }
            // A printable key types its character, upper case while Shift is held, and none while
            // Control or Command is held, as in Unity.
            int k = (int)key;
            bool command = (Modifiers() & (EventModifiers.Control | EventModifiers.Command)) != 0;
            char c = k >= 32 && k <= 126 && !command ? (char)k : '\0';
            if (Input.IsHeld(KeyCode.LeftShift) || Input.IsHeld(KeyCode.RightShift)) c = char.ToUpperInvariant(c);
            Event e = NewEvent(EventType.KeyDown, c);
            e.keyCode = key;
            Frame(e);
        }

        private void Click(int button, float x, float y)
        {
            Mouse(EventType.MouseMove, 0, x, y);
            Mouse(EventType.MouseDown, button, x, y);
            Mouse(EventType.MouseUp, button, x, y);
        }

        private void Mouse(EventType type, int button, float x, float y)
        {
            var to = new Vector2(x, y);
            Event e = NewEvent(type);
            e.button = button;
            e.delta = new Vector2(to.x - _mouse.x, to.y - _mouse.y);
            e.mousePosition = _mouse = to;
            Frame(e);
        }

        private Event NewEvent(EventType type, char character = '\0')
        {
            return new Event { type = type, character = character, mousePosition = _mouse, modifiers = Modifiers() };
        }

        private static float Num(string s)
        {
            return float.Parse(s, CultureInfo.InvariantCulture);
        }

        // the modifier bits of the keys held now
        private static EventModifiers Modifiers()
        {
            EventModifiers m = EventModifiers.None;
            if (Input.IsHeld(KeyCode.LeftShift) || Input.IsHeld(KeyCode.RightShift)) m |= EventModifiers.Shift;
            if (Input.IsHeld(KeyCode.LeftControl) || Input.IsHeld(KeyCode.RightControl)) m |= EventModifiers.Control;
            if (Input.IsHeld(KeyCode.LeftAlt) || Input.IsHeld(KeyCode.RightAlt) || Input.IsHeld(KeyCode.AltGr))
                m |= EventModifiers.Alt;
            if (Input.IsHeld(KeyCode.LeftCommand) || Input.IsHeld(KeyCode.RightCommand)
                || Input.IsHeld(KeyCode.LeftWindows) || Input.IsHeld(KeyCode.RightWindows))
                m |= EventModifiers.Command;
            return m;
        }

        private void Gui(Event e)
        {
            Event.current = e;
            Broadcast("OnGUI");
        }

        private void Broadcast(string message)
        {
            foreach (MonoBehaviour b in _behaviours) Send(b, message);
        }

        // Unity calls a behaviour's message methods whatever their access, and logs what they throw.
        private static void Send(MonoBehaviour b, string message)
        {
            for (Type t = b.GetType(); t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                MethodInfo m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public
                    | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m == null) continue;
                try { m.Invoke(b, null); }
                catch (TargetInvocationException e) { Console.Error.WriteLine(e.InnerException); }
                return;
            }
        }
    }
}
