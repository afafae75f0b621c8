using System;

namespace ReConfig.UI.Fonts;

/// <summary>
/// R8 coverage atlas shared by all fonts. Allocation is shelf-based; when full the atlas grows vertically.
/// <see cref="Clear"/> increments <see cref="Generation"/> so that every <see cref="Font"/> re-rasterizes its glyphs.
/// </summary>
public sealed class FontAtlas {
    private const int Pad = 1;
    private const int MaxSize = 4096;
    public byte[] Pixels { get; private set; }
    public int Width { get; private set; }  = 512;
    public int Height { get; private set; } = 256;
    public int Version { get; private set; } = 1;     // incremented whenever Pixels content changes
    public int Generation { get; private set; } = 1;  // incremented when the atlas is cleared (glyph UVs change)

    private int _penX, _penY, _rowH;

    public FontAtlas() {
        this.Pixels = new byte[Width * Height];
        ResetPacking();
    }

    /// <summary>UV coordinate of the solid-white pixel block (for drawing solid shapes via the font renderer).</summary>
    public float WhiteU { get { return 1.5f / Width; } }
    public float WhiteV { get { return 1.5f / Height; } }

    private void ResetPacking() {
        // 3x3 block of solid coverage in the corner for solid rectangles/shapes.
        Array.Clear(Pixels, 0, Pixels.Length);
        for (int y = 0; y < 3; y++)
            for (int x = 0; x < 3; x++)
                Pixels[y * Width + x] = 255;
        // The pen starts right of the block plus a gap. Row height 3 keeps the first new shelf
        // below the block.
        _penX = 4; _penY = 0; _rowH = 3;
    }

    public void Clear() {
        ResetPacking();
        Generation++;
        Version++;
    }

    /// <summary>
    /// Reserves a w x h rectangle in the atlas (incl. 1px padding). Returns its top-left (x, y) or false if it
    /// doesn't fit even after growing.
    /// </summary>
    public bool Allocate(int w, int h, out int x, out int y) {
        x = y = 0;
        // The atlas only grows downward, so a rectangle wider than this can never fit.
        if (w > this.Width - Pad) return false;
        while (true) {
            if (this._penX + w + Pad > this.Width) {
                this._penX = 0;
                this._penY += this._rowH + Pad;
                this._rowH = 0;
            }
            // Height doubles from 256 until the rectangle fits or the height reaches 4096.
            if (this._penY + h + Pad <= this.Height) break;
            if (this.Height >= MaxSize) return false;
            Grow();
        }
        x = this._penX; y = this._penY;
        this._penX += w + Pad;
        if (h > this._rowH) this._rowH = h;
        return true;
    }

    private void Grow() {
        int newH = this.Height * 2;
        byte[] np = new byte[this.Width * newH];
        // Width is unchanged, so rows copy straight across and every allocated pixel position
        // stays valid.
        Buffer.BlockCopy(this.Pixels, 0, np, 0, this.Pixels.Length);
        this.Pixels = np;
        this.Height = newH;
        this.Version++;

    }

    /// <summary>Marks contents as changed without clearing (after pixels were written directly, e.g. by Rasterizer.Resolve).</summary>
    public void MarkDirty() => Version++;
}
