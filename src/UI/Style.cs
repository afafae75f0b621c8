/*
 * Holds the UI theme: spacing, padding, rounding, tooltip timing and a per-slot color table that
 * is refilled from one accent color. The constructor sizes the table by StyleCol.Count and fills
 * it from DefaultAccent. SetColors can be called later to recolor everything from a new accent,
 * while the other fields are plain values read by the UI code.
 */
namespace ReConfig.UI;

/// <summary>
/// Theme: ReShade-like dark graphite theme with an accent color. All style values live here; the UI code
/// uses them instead of hardcoded numbers. The user can change the accent.
/// </summary>
public sealed class Style
{
    /// <summary>
    /// Only SetColors assigns this, so it matches the accent the current colors were derived from.
    /// </summary>
    public uint Accent { get; private set; }   // the accent-tinted colors are derived from it
    public float Alpha = 1f;
    public float DisabledAlpha = 0.6f;

    public Vec2 WindowPadding = new Vec2(8, 8);
    public Vec2 FramePadding = new Vec2(4, 3);
    public Vec2 ItemSpacing = new Vec2(8, 4);
    public Vec2 ItemInnerSpacing = new Vec2(4, 4);
    public float IndentSpacing = 21f;
    public float ScrollbarSize = 14f;
    public float ScrollbarPadding = 2f;
    public float GrabMinSize = 12f;

    public float WindowRounding, ChildRounding, PopupRounding, FrameRounding, ScrollbarRounding, GrabRounding;
    public float TabRounding = 5f;
    public float ChildBorderSize = 1f, PopupBorderSize = 1f, TabBarBorderSize = 1f, TabBarOverlineSize = 1f;

    // Tooltip timing.
    public float HoverDelayShort = 0.15f, HoverStationaryDelay = 0.15f;

    /// <summary>
    /// The array reference is readonly but SetColors rewrites its entries in place, so code holding
    /// the array sees new colors after a change.
    /// </summary>
    public readonly uint[] Colors; // ABGR, indexed by StyleCol

    public Style()
    {
        // One slot per StyleCol.
        Colors = new uint[(int)StyleCol.Count];
        // SetColors writes into Colors, so the array must be allocated before this call.
        SetColors(DefaultAccent);
    }

    /// <summary>Rounds all elements at once. 0 = sharp corners.</summary>
    public void SetRounding(float r)
    {
        FrameRounding = WindowRounding = ChildRounding = PopupRounding = ScrollbarRounding = GrabRounding = TabRounding = r;
        // For a zero or negative radius every element is sharp except tabs, which stay at 5.
        if (r <= 0f) TabRounding = 5f; // keep tabs slightly rounded
    }

    /// <summary>Fills colors from the accent color.</summary>
    public void SetColors(uint accent)
    {
        Accent = accent;
        int ar = Col.R(accent), ag = Col.G(accent), ab = Col.B(accent);
        // A(a) is the accent's RGB with alpha a; e.g. A(0.47f) gives 0.47 * 255 + 0.5 = 120.35,
        // truncated to 120.
        uint A(float a) => Col.Rgba(ar, ag, ab, (int)(a * 255f + 0.5f));
        // Gray(v, a) uses v for all three channels; e.g. Gray(40, 0f) for ChildBg is fully
        // transparent.
        uint Gray(int v, float a) => Col.Rgba(v, v, v, (int)(a * 255f + 0.5f));

        var c = Colors;
        c[(int)StyleCol.Text] = Gray(220, 1f);
        c[(int)StyleCol.TextDisabled] = Gray(220, 0.58f);
        c[(int)StyleCol.WindowBg] = Gray(30, 1f);
        c[(int)StyleCol.ChildBg] = Gray(40, 0f);
        c[(int)StyleCol.Border] = Gray(220, 0.30f);
        c[(int)StyleCol.FrameBg] = Gray(40, 1f);
        c[(int)StyleCol.FrameBgHovered] = A(0.47f);
        c[(int)StyleCol.FrameBgActive] = A(0.59f);
        c[(int)StyleCol.TitleBg] = A(0.45f);
        c[(int)StyleCol.TitleBgActive] = A(0.35f);
        c[(int)StyleCol.TitleBgCollapsed] = A(0.58f);
        c[(int)StyleCol.MenuBarBg] = Gray(40, 1f);
        c[(int)StyleCol.Tab] = A(0.31f);
        c[(int)StyleCol.TabHovered] = A(0.78f);
        c[(int)StyleCol.TabActive] = A(1.00f);
        c[(int)StyleCol.ScrollbarBg] = Gray(30, 0.92f);
        c[(int)StyleCol.ScrollbarGrab] = A(0.8f);
        c[(int)StyleCol.ScrollbarGrabHovered] = A(0.784f);
        c[(int)StyleCol.ScrollbarGrabActive] = A(1.00f);
        c[(int)StyleCol.Button] = A(0.44f);
        c[(int)StyleCol.ButtonHovered] = A(0.86f);
        c[(int)StyleCol.ButtonActive] = A(1.00f);
        c[(int)StyleCol.Header] = A(0.76f);
        c[(int)StyleCol.HeaderHovered] = A(0.86f);
        c[(int)StyleCol.HeaderActive] = A(1.00f);
        c[(int)StyleCol.Separator] = Gray(220, 0.32f);
        c[(int)StyleCol.SeparatorHovered] = Gray(220, 0.78f);
        c[(int)StyleCol.SeparatorActive] = Gray(220, 1f);
        // These slots copy values assigned above, so order matters: each source slot must be
        // filled before it is read here.
        c[(int)StyleCol.ResizeGrip] = c[(int)StyleCol.Button];
        c[(int)StyleCol.ResizeGripHovered] = c[(int)StyleCol.ButtonActive];
        c[(int)StyleCol.ResizeGripActive] = c[(int)StyleCol.ButtonActive];
        c[(int)StyleCol.SliderGrab] = c[(int)StyleCol.ButtonHovered];
        c[(int)StyleCol.SliderGrabActive] = c[(int)StyleCol.ButtonActive];
        c[(int)StyleCol.CheckMark] = c[(int)StyleCol.ButtonActive];
        c[(int)StyleCol.PlotHistogram] = c[(int)StyleCol.SliderGrab];
        c[(int)StyleCol.PopupBg] = c[(int)StyleCol.WindowBg];
        c[(int)StyleCol.TabSelected] = c[(int)StyleCol.TabActive];
        c[(int)StyleCol.TextSelectedBg] = c[(int)StyleCol.TitleBgActive];
        // Blends 80% of the way from ResizeGrip, which is the Button color, toward TitleBg.
        c[(int)StyleCol.TabHoveredOverline] = Col.Lerp(c[(int)StyleCol.ResizeGrip], c[(int)StyleCol.TitleBg], 0.8f);
        c[(int)StyleCol.TabDimmedOverline] = Col.Lerp(c[(int)StyleCol.ResizeGripHovered], c[(int)StyleCol.TitleBg], 0.4f);
        c[(int)StyleCol.TabSelectedOverline] = c[(int)StyleCol.TabHoveredOverline];
        c[(int)StyleCol.NavCursor] = Gray(220, 0.63f);
        c[(int)StyleCol.Spark] = A(0.43f);
    }

    public static readonly uint ReShadeBlue = Col.Rgba(0x64, 0x96, 0xF0, 255);
    /// <summary>
    /// Accent the constructor fills the color table from.
    /// </summary>
    public static readonly uint DefaultAccent = Col.Rgba(0xD5, 0x17, 0x17, 255);
    public static readonly uint SoftRed = Col.Rgba(0xF0, 0x64, 0x64, 255);
    /// <summary>
    /// ColorRed holds the same value as SoftRed.
    /// </summary>
    public static readonly uint ColorRed = Col.Rgba(0xF0, 0x64, 0x64, 255);
    public static readonly uint ColorYellow = Col.Rgba(0xCC, 0xCC, 0x00, 255);
    public static readonly uint ColorGreen = Col.Rgba(0x64, 0xC8, 0x64, 255);
}
