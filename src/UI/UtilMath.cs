/*
 * Defines the per-frame input/output block for the UI and two small geometry value types, a float
 * vector and a half-open rectangle. GuiIO carries mouse, keyboard, text and clipboard state in,
 * plus capture flags out. EndOfFrameReset clears only one-frame values, leaving MouseDown,
 * KeysDown and the Ctrl/Shift/Alt flags for the input side to update.
 */
using System;

namespace ReConfig.UI;

/// <summary>I/O the UI reads each frame. Filled by ImguiInput (from Unity events), used by Gui.</summary>
public sealed class GuiIO
{
    public float DeltaTime = 1f / 60f;
    public Vec2 DisplaySize;
    /// <summary>
    /// Starts far off-screen so it lies outside any on-screen rectangle until a real position is
    /// written.
    /// </summary>
    public Vec2 MousePos = new Vec2(-10000f, -10000f);
    public readonly bool[] MouseDown = new bool[3]; // LMB, RMB, MMB
    public float MouseWheel;                          // in lines, positive = up
    public readonly System.Collections.Generic.HashSet<GuiKey> KeysDown = new();
    public readonly System.Collections.Generic.List<char> InputChars = new();
    public bool KeyCtrl, KeyShift, KeyAlt;
    public string KeyCodePressed;                     // last pressed key name (for hotkey editor)
    public readonly System.Collections.Generic.List<string> ModifierKeyCodes = new(); // currently held modifiers
    public float KeyRepeatDelay = 0.275f, KeyRepeatRate = 0.05f;
    public float MouseDoubleClickTime = 0.3f, MouseDoubleClickMaxDist = 6f;

    public bool WantTextInput, WantCaptureMouse; // out flags for the game
    /// <summary>
    /// The defaults return an empty string and discard writes, so clipboard calls work without a
    /// platform hook.
    /// </summary>
    public Func<string> GetClipboard = () => "";
    public Action<string> SetClipboard = _ => { };

    /// <summary>
    /// Clears values that describe events of the frame just ended, so they are not seen a second
    /// time.
    /// </summary>
    public void EndOfFrameReset()
    {
        MouseWheel = 0f;
        InputChars.Clear();
        KeyCodePressed = null;
        ModifierKeyCodes.Clear();
    }
}

/// <summary>2D float vector with operators.</summary>
public struct Vec2
{
    public float X, Y;
    public Vec2(float x, float y) { X = x; Y = y; }
    public static readonly Vec2 Zero = new Vec2(0, 0);
    public static Vec2 operator +(Vec2 a, Vec2 b) => new Vec2(a.X + b.X, a.Y + b.Y);
    public static Vec2 operator -(Vec2 a, Vec2 b) => new Vec2(a.X - b.X, a.Y - b.Y);
    public static Vec2 operator *(Vec2 a, float s) => new Vec2(a.X * s, a.Y * s);
    public override string ToString() => $"({X}, {Y})";
}

/// <summary>2D rectangle, [x0..x1) x [y0..y1).</summary>
public struct RectF
{
    public float X0, Y0, X1, Y1;
    public RectF(float x0, float y0, float x1, float y1) { X0 = x0; Y0 = y0; X1 = x1; Y1 = y1; }
    public RectF(Vec2 min, Vec2 max) : this(min.X, min.Y, max.X, max.Y) { }
    public static RectF FromSize(float x, float y, float w, float h) => new RectF(x, y, x + w, y + h);
    public float Width => X1 - X0;
    public float Height => Y1 - Y0;
    public Vec2 Min => new Vec2(X0, Y0);
    public Vec2 Max => new Vec2(X1, Y1);
    public Vec2 Size => new Vec2(X1 - X0, Y1 - Y0);
    public Vec2 Center => new Vec2((X0 + X1) * 0.5f, (Y0 + Y1) * 0.5f);
    /// <summary>
    /// True for zero or negative width or height, e.g. a rectangle whose X1 equals X0.
    /// </summary>
    public bool IsEmpty => X1 <= X0 || Y1 <= Y0;

    /// <summary>
    /// Half-open test: points on X1 or Y1 are outside, so two adjacent rectangles never both
    /// contain a shared edge point.
    /// </summary>
    public bool Contains(Vec2 p) => p.X >= X0 && p.Y >= Y0 && p.X < X1 && p.Y < Y1;
    public bool Overlaps(RectF r) => r.Y0 < Y1 && r.Y1 > Y0 && r.X0 < X1 && r.X1 > X0;

    public RectF Intersect(RectF r)
    {
        float a = Math.Max(X0, r.X0), b = Math.Max(Y0, r.Y0);
        float c = Math.Min(X1, r.X1), d = Math.Min(Y1, r.Y1);
        // A disjoint pair yields a zero-size rectangle instead of inverted edges; e.g. [0,0-2,2]
        // and [5,5-6,6] give [5,5-5,5], which IsEmpty reports.
        if (c < a) c = a;
        if (d < b) d = b;
        return new RectF(a, b, c, d);
    }

    public RectF Expand(float a) => new RectF(X0 - a, Y0 - a, X1 + a, Y1 + a);
    public RectF Translate(float dx, float dy) => new RectF(X0 + dx, Y0 + dy, X1 + dx, Y1 + dy);

    public override string ToString() => $"[{X0},{Y0} - {X1},{Y1}]";
}
