/*
 * Packs, unpacks, blends and converts colors held as 32-bit integers with red in the low byte and
 * alpha in the high byte, and converts them to and from RRGGBB[AA] hex text.
 */
using System.Globalization;

namespace ReConfig.UI;

/// <summary>ABGR packed colors (0xAABBGGRR, matching ImU32 on little-endian).</summary>
public static class Col
{
    public static uint Rgba(int r, int g, int b, int a = 255)
        => (uint)(Clamp8(r) | (Clamp8(g) << 8) | (Clamp8(b) << 16) | (Clamp8(a) << 24));

    /// <summary>
    /// Each channel is clamped to 0..1, scaled and rounded to nearest, e.g. 0.5 gives 127.5 + 0.5 =
    /// 128.
    /// </summary>
    public static uint Float(float r, float g, float b, float a)
        => Rgba((int)(Sat(r) * 255 + 0.5f), (int)(Sat(g) * 255 + 0.5f), (int)(Sat(b) * 255 + 0.5f), (int)(Sat(a) * 255 + 0.5f));

    public static int R(uint c) => (int)(c & 0xFF);
    public static int G(uint c) => (int)((c >> 8) & 0xFF);
    public static int B(uint c) => (int)((c >> 16) & 0xFF);
    public static int A(uint c) => (int)(c >> 24);

    public static uint WithAlpha(uint c, int a) => (c & 0x00FFFFFFu) | ((uint)Clamp8(a) << 24);
    public static uint Transparent(uint c) => c & 0x00FFFFFFu;
    public static uint MulAlpha(uint c, float f) => f >= 1f ? c : WithAlpha(c, (int)(A(c) * Sat(f) + 0.5f));

    /// <summary>
    /// t is not clamped; any channel that lands outside 0..255 is clamped by Rgba.
    /// </summary>
    public static uint Lerp(uint a, uint b, float t)
        => Rgba((int)(R(a) + (R(b) - R(a)) * t + 0.5f), (int)(G(a) + (G(b) - G(a)) * t + 0.5f),
                (int)(B(a) + (B(b) - B(a)) * t + 0.5f), (int)(A(a) + (A(b) - A(a)) * t + 0.5f));

    /// <summary>Parses 6 or 8 hex digits (RRGGBB[AA], "#" optional). Returns 0xAABBGGRR.</summary>
    public static bool TryParseHex(string s, out uint col)
    {
        col = 0;
        if (s == null) return false;
        s = s.Trim();
        if (s.StartsWith("#")) s = s.Substring(1);
        if (s.Length != 6 && s.Length != 8) return false;
        if (!uint.TryParse(s, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out uint v)) return false;
        // Six digits get an opaque alpha appended, so FF8000 becomes 0xFF8000FF before repacking.
        if (s.Length == 6) v = (v << 8) | 0xFF;
        // v is in RRGGBBAA order here; its bytes are moved into the packed layout with red lowest.
        col = Rgba((int)(v >> 24), (int)(v >> 16) & 0xFF, (int)(v >> 8) & 0xFF, (int)(v & 0xFF));
        return true;
    }

    public static string ToHex(uint c, bool withAlpha = true)
    {
        // Emits the same RRGGBB[AA] order that TryParseHex reads.
        string s = R(c).ToString("X2") + G(c).ToString("X2") + B(c).ToString("X2");
        return withAlpha ? s + A(c).ToString("X2") : s;
    }

    private static int Clamp8(int v) => v < 0 ? 0 : (v > 255 ? 255 : v);
    private static float Sat(float v) => v < 0f ? 0f : (v > 1f ? 1f : v);
}
