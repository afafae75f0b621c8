namespace ReConfig.UI.Fonts;

/// <summary>One input font (plus a mapped codepoint range) for a <see cref="Font"/>.</summary>
public sealed class FontSource {
    public TrueTypeFont Face;
    /// <summary>Vertical glyph offset as a fraction of 13px. Useful to vertically align mismatched fonts.</summary>
    public float GlyphOffsetY;
    public int First;
    /// <summary>
    /// With First at 0, the default range covers every Unicode codepoint.
    /// </summary>
    public int Last = 0x10FFFF;
    public bool PixelSnap = true;
}
