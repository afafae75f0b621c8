using System;
using System.Collections.Generic;

namespace ReConfig.UI.Fonts;

/// <summary>
/// A font made of one or more sources, backed by the shared <see cref="FontAtlas"/>. Glyphs are rasterized
/// on demand and cached per codepoint.
/// </summary>
public sealed class Font {
    public float Size { get; }
    public float Ascent { get; }
    public FontAtlas Atlas { get { return this._atlas; } }

    private readonly FontAtlas _atlas;
    private readonly List<FontSource> _sources;
    private readonly Dictionary<int, Glyph> _glyphs = new Dictionary<int, Glyph>();
    private readonly Rasterizer _raster = new Rasterizer();
    private int _generation;
    private Glyph _fallback;      // '?' (or empty) glyph
    private bool _hasFallback;

    public Font(FontAtlas atlas, List<FontSource> sources, float size) {
        this._atlas = atlas;
        this._sources = sources;
        this.Size = size;
        var head = sources[0].Face;
        // Fits the first source's Ascent - Descent into Size pixels, e.g. 1900 and -500 at size 16
        // give Ascent ceil(12.67) = 13.
        float s = size / (head.Ascent - head.Descent);
        this.Ascent = (float)Math.Ceiling(head.Ascent * s);
        _generation = atlas.Generation;
    }

    /// <summary>Returns the cached glyph for the codepoint, rasterizing it if needed.</summary>
    public Glyph GetGlyph(int cp) {
        // The atlas was cleared after these glyphs were built, so every cached atlas position is
        // stale.
        if (this._generation != this._atlas.Generation) {
            this._glyphs.Clear(); _hasFallback = false;
            this._generation = this._atlas.Generation;
        }
        if (this._glyphs.TryGetValue(cp, out Glyph g)) return g;

        if (TryBuild(cp, out g)){ 
            this._glyphs[cp] = g; return g; }
        // Built once per generation and stored under the missing codepoint, so later lookups skip
        // the search. If '?' also fails, the fallback is an invisible zero-width glyph.
        if (!_hasFallback) {
            TryBuild('?', out this._fallback); 
            _hasFallback = true;
        }
        this._glyphs[cp] = this._fallback;
        return this._fallback;
    }

    private bool TryBuild(int cp, out Glyph glyph) {
        glyph = default(Glyph);
        foreach (var s in this._sources) {
            if (cp < s.First || cp > s.Last) continue;
            var tt = s.Face;
            int gi = tt.FindGlyph(cp);
            // Index 0 means this face lacks the codepoint, so the next source is tried.
            if (gi == 0 && cp != 0) continue;

            float scale = this.Size / (tt.Ascent - tt.Descent);
            tt.GetHMetrics(gi, out int advW, out _);
            glyph.AdvanceX = advW * scale;
            if (s.PixelSnap) glyph.AdvanceX = (float)Math.Round(glyph.AdvanceX);
            // Relative to 13px so it scales with Size, e.g. 0.5 at size 26 gives 1 pixel.
            float lineOffsetY = (float)Math.Floor(s.GlyphOffsetY * this.Size / 13f);

            // Spaces, tabs and outline-less glyphs get only an advance and take no atlas space.
            if (cp == 32 || cp == 9 || !tt.GetGlyphBox(gi, out int igx0, out int igy0, out int igx1, out int igy1) || igx1 <= igx0 || igy1 <= igy0) {
                glyph.Visible = false;
                return true;
            }
            // Pixel box in screen coords (y down).
            int gx0 = (int)Math.Floor(igx0 * scale), gy0 = (int)Math.Floor(-igy1 * scale);
            int gx1 = (int)Math.Ceiling(igx1 * scale), gy1 = (int)Math.Ceiling(-igy0 * scale);
            int w = gx1 - gx0, h = gy1 - gy0;
            if (w <= 0 || h <= 0 || w > 512 || h > 512) {
                glyph.Visible = false;
                 return true;
            }

            int ox, oy;
            // Other fonts notice the new Generation on their next GetGlyph. A second failure falls
            // back to '?'.
            if (!this._atlas.Allocate(w, h, out ox, out oy)) {
                // Atlas full: start a new generation so other fonts also repack.
                this._atlas.Clear();
                this._glyphs.Clear(); _hasFallback = false;
                this._generation = this._atlas.Generation;
                if (!this._atlas.Allocate(w, h, out ox, out oy)) return false;
            }

            var polys = tt.GetFlattenedOutline(gi, scale);
            this._raster.Reset(w, h);
            this._raster.DrawPolygons(polys, scale, -gx0, -gy0);
            this._raster.Resolve(this._atlas.Pixels, ox, oy, this._atlas.Width);
            this._atlas.MarkDirty();

            glyph.Visible = true;
            glyph.X0 = gx0; glyph.Y0 = gy0 + this.Ascent + lineOffsetY; glyph.X1 = gx1; glyph.Y1 = gy1 + this.Ascent + lineOffsetY;
            glyph.AtlasX = ox; glyph.AtlasY = oy; glyph.AtlasW = w; glyph.AtlasH = h;
            return true;
        }
        return false;
    }

    /// <summary>Advance width of a single character (tabs = 4 spaces).</summary>
    public float CharAdvance(char c) {
        return c == '\t' ? GetGlyph(' ').AdvanceX * 4f : GetGlyph(c).AdvanceX;
    }

    /// <summary>Text width; '\r' are ignored, '\n' start a new line.</summary>
    public float CalcTextWidth(string text, int start = 0, int end = -1) {
        if (text == null) return 0f;
        if (end < 0) end = text.Length;
        float widest = 0f, line = 0f;
        for (int i = start; i < end; i++) {
            char c = text[i];
            if (c == '\n') { if (line > widest) widest = line; line = 0f; continue; }
            if (c == '\r') continue;
            line += CharAdvance(c);
        }
        return Math.Max(widest, line);
    }

    /// <summary>
    /// Wordwrap: returns the end index of as much text from <paramref name="start"/> as fits in
    /// <paramref name="wrapWidth"/>. Wraps at the last word boundary; always returns at least 1 character.
    /// </summary>
    public int WrapPosition(string text, int start, int end, float wrapWidth) {
        float line = 0f, word = 0f, space = 0f;
        int fit = start;      // end of text that fits (before the last word)
        int wordEnd = -1;     // end of the last word that fits
        bool atWordStart = true;
        int i = start;
        while (i < end) {
            char c = text[i];
            int next = i + 1;
            if (c == '\r') { i = next; continue; }
            float a = CharAdvance(c);
            bool blank = (c == ' ' || c == '\t' || c == 12288);
            if (blank) {
                if (atWordStart) { line += space; space = 0f; fit = i; }
                space += a; atWordStart = false;
            } else {
                word += a;
                if (atWordStart) fit = next; else { wordEnd = fit; line += word + space; word = space = 0f; }
                // After one of these marks, the next non-blank character is treated like one after
                // a blank, so a wrap can fall right after the mark.
                atWordStart = !(c == '.' || c == ',' || c == ';' || c == '!' || c == '?' || c == '"');
            }
            if (line + word > wrapWidth) {
                // A single word wider than wrapWidth is cut at the character that overflowed.
                if (word >= wrapWidth) break; // oversized word: split it
                else {
                    // Otherwise back up to the end of the last whole word that fit.
                    i = wordEnd >= 0 ? wordEnd : fit; break;
                }
            }
            i = next;
        }
        // Ensures progress even when the first character is wider than wrapWidth, so callers
        // looping over lines cannot stall.
        if (i == start && start < end) return start + 1;
        return i;
    }

    /// <summary>Skips leading spaces and tabs (used when word-wrapping).</summary>
    public static int SkipBlanks(string text, int i, int end) {
        while (i < end && (text[i] == ' ' || text[i] == '\t')) i++;
        return i;
    }
}
