using System;
using System.Collections.Generic;
using System.IO;

namespace ReConfig.UI.Fonts;

/// <summary>
/// A TrueType font read from its file's bytes: vertical metrics (hhea), the codepoint map (cmap
/// formats 4 and 12), advances (hmtx) and the quadratic outlines (loca/glyf, simple and composite
/// glyphs). Hinting and kerning are not read.
/// </summary>
public sealed class TrueTypeFont {
    /// <summary>Distance from the baseline to the top of the line, in font units.</summary>
    public int Ascent { get; }
    /// <summary>Distance from the baseline to the bottom of the line, in font units (negative).</summary>
    public int Descent { get; }

    private readonly byte[] _data;
    private readonly int _numGlyphs, _numHMetrics, _hmtx, _loca, _glyf, _cmap;
    private readonly bool _longLoca, _cmap12;

    /// <summary>Reads the font from its file's bytes; throws for a file it can't read.</summary>
    public TrueTypeFont(byte[] data) {
        this._data = data;
        uint version = data.Length >= 12 ? U32(0) : 0;
        if (version != 0x00010000 && version != 0x74727565)   // 1.0 or 'true'; 'OTTO' has no glyf
            throw new InvalidDataException("not a TrueType font");
        int head = Table("head"), hhea = Table("hhea"), maxp = Table("maxp"), cmap = Table("cmap");
        this._hmtx = Table("hmtx"); this._loca = Table("loca"); this._glyf = Table("glyf");

        this._longLoca = I16(head + 50) != 0;
        this.Ascent = I16(hhea + 4);
        this.Descent = I16(hhea + 6);
        this._numHMetrics = U16(hhea + 34);
        this._numGlyphs = U16(maxp + 4);
        if (this._numHMetrics == 0 || this.Ascent - this.Descent <= 0)
            throw new InvalidDataException("bad hhea table");

        // A Unicode subtable: format 12 (every plane) over format 4 (the BMP).
        this._cmap = -1;
        int count = U16(cmap + 2);
        for (int i = 0; i < count; i++) {
            int rec = cmap + 4 + i * 8;
            int platform = U16(rec), encoding = U16(rec + 2);
            if (platform != 0 && !(platform == 3 && (encoding == 1 || encoding == 10))) continue;
            int sub = cmap + (int)U32(rec + 4);
            int format = U16(sub);
            if (format == 12) { this._cmap = sub; this._cmap12 = true; break; }
            if (format == 4 && this._cmap < 0) this._cmap = sub;
        }
        if (this._cmap < 0) throw new InvalidDataException("no Unicode cmap of format 4 or 12");
    }

    private int Table(string tag) {
        int n = U16(4);
        for (int i = 0; i < n; i++) {
            int rec = 12 + i * 16;
            if (this._data[rec] == tag[0] && this._data[rec + 1] == tag[1] && this._data[rec + 2] == tag[2] && this._data[rec + 3] == tag[3]) {
                long off = U32(rec + 8), len = U32(rec + 12);
                if (off + len > this._data.Length) throw new InvalidDataException("table " + tag + " past the end of the file");
                return (int)off;
            }
        }
        throw new InvalidDataException("no " + tag + " table");
    }

    private int U16(int o) { return (this._data[o] << 8) | this._data[o + 1]; }
    private int I16(int o) { return (short)U16(o); }
    private uint U32(int o) { return (uint)((this._data[o] << 24) | (this._data[o + 1] << 16) | (this._data[o + 2] << 8) | this._data[o + 3]); }

    /// <summary>The glyph index for the codepoint, or 0 where the font lacks it.</summary>
    public int FindGlyph(int cp) {
        int t = this._cmap, gi = 0;
        if (this._cmap12) {
            // Groups are sorted by start: startCharCode, endCharCode, startGlyphID.
            int lo = 0, hi = (int)U32(t + 12) - 1;
            while (lo <= hi) {
                int mid = (lo + hi) >> 1, g = t + 16 + mid * 12;
                if (cp < U32(g)) hi = mid - 1;
                else if (cp > U32(g + 4)) lo = mid + 1;
                else { gi = (int)(U32(g + 8) + (cp - U32(g))); break; }
            }
        } else if (cp <= 0xFFFF) {
            int segX2 = U16(t + 6);
            int ends = t + 14, starts = ends + segX2 + 2, deltas = starts + segX2, ranges = deltas + segX2;
            for (int s = 0; s < segX2; s += 2) {
                if (cp > U16(ends + s)) continue;
                int start = U16(starts + s);
                if (cp < start) break;
                int range = U16(ranges + s);
                if (range == 0) gi = (cp + U16(deltas + s)) & 0xFFFF;
                else {
                    // The offset counts from the idRangeOffset entry itself into glyphIdArray.
                    gi = U16(ranges + s + range + (cp - start) * 2);
                    if (gi != 0) gi = (gi + U16(deltas + s)) & 0xFFFF;
                }
                break;
            }
        }
        return gi < this._numGlyphs ? gi : 0;
    }

    /// <summary>Advance width and left side bearing, in font units.</summary>
    public void GetHMetrics(int glyph, out int advance, out int leftSideBearing) {
        if (glyph < this._numHMetrics) {
            advance = U16(this._hmtx + glyph * 4);
            leftSideBearing = I16(this._hmtx + glyph * 4 + 2);
        } else {
            // Past numberOfHMetrics the last advance repeats and only bearings follow.
            advance = U16(this._hmtx + (this._numHMetrics - 1) * 4);
            leftSideBearing = I16(this._hmtx + this._numHMetrics * 4 + (glyph - this._numHMetrics) * 2);
        }
    }

    /// <summary>The glyf offset of the glyph, or -1 when it has no outline.</summary>
    private int GlyphOffset(int glyph) {
        if (glyph < 0 || glyph >= this._numGlyphs) return -1;
        int a, b;
        if (this._longLoca) { a = (int)U32(this._loca + glyph * 4); b = (int)U32(this._loca + glyph * 4 + 4); }
        else { a = U16(this._loca + glyph * 2) * 2; b = U16(this._loca + glyph * 2 + 2) * 2; }
        return a == b ? -1 : this._glyf + a;
    }

    /// <summary>The glyph's bounding box in font units (y up); false for a glyph with no outline.</summary>
    public bool GetGlyphBox(int glyph, out int x0, out int y0, out int x1, out int y1) {
        int g = GlyphOffset(glyph);
        if (g < 0) { x0 = y0 = x1 = y1 = 0; return false; }
        x0 = I16(g + 2); y0 = I16(g + 4); x1 = I16(g + 6); y1 = I16(g + 8);
        return true;
    }

    /// <summary>
    /// The glyph's closed contours in font units (y up), with the quadratic curves split into lines
    /// no further than a quarter pixel from the curve at <paramref name="scale"/> pixels per unit.
    /// </summary>
    public List<List<Vec2>> GetFlattenedOutline(int glyph, float scale) {
        var polys = new List<List<Vec2>>();
        AddGlyph(polys, glyph, 1f, 0f, 0f, 1f, 0f, 0f, scale, 0);
        return polys;
    }

    // Adds the glyph's contours transformed by x' = a*x + c*y + dx, y' = b*x + d*y + dy.
    private void AddGlyph(List<List<Vec2>> polys, int glyph, float a, float b, float c, float d, float dx, float dy, float scale, int depth) {
        int g = GlyphOffset(glyph);
        // Components nest only a few levels deep; a deeper chain is a loop in a broken font.
        if (g < 0 || depth > 8) return;
        int contours = I16(g);
        if (contours >= 0) { AddSimple(polys, g, contours, a, b, c, d, dx, dy, scale); return; }

        int p = g + 10, flags;
        do {
            flags = U16(p); int child = U16(p + 2); p += 4;
            float ox, oy;
            if ((flags & 1) != 0) { ox = I16(p); oy = I16(p + 2); p += 4; }   // ARG_1_AND_2_ARE_WORDS
            else { ox = (sbyte)this._data[p]; oy = (sbyte)this._data[p + 1]; p += 2; }
            // Without ARGS_ARE_XY_VALUES the arguments are points to match; those are left unmoved.
            if ((flags & 2) == 0) ox = oy = 0;
            float ca = 1f, cb = 0f, cc = 0f, cd = 1f;
            if ((flags & 8) != 0) { ca = cd = F2Dot14(p); p += 2; }
            else if ((flags & 0x40) != 0) { ca = F2Dot14(p); cd = F2Dot14(p + 2); p += 4; }
            else if ((flags & 0x80) != 0) { ca = F2Dot14(p); cb = F2Dot14(p + 2); cc = F2Dot14(p + 4); cd = F2Dot14(p + 6); p += 8; }
            // SCALED_COMPONENT_OFFSET runs the offset through the component's own matrix first.
            if ((flags & 0x800) != 0) { float tx = ca * ox + cc * oy; oy = cb * ox + cd * oy; ox = tx; }
            // This component's transform followed by the parent's.
            AddGlyph(polys, child, a * ca + c * cb, b * ca + d * cb, a * cc + c * cd, b * cc + d * cd,
                a * ox + c * oy + dx, b * ox + d * oy + dy, scale, depth + 1);
        } while ((flags & 0x20) != 0);   // MORE_COMPONENTS
    }

    private float F2Dot14(int o) { return I16(o) / 16384f; }

    private void AddSimple(List<List<Vec2>> polys, int g, int contours, float a, float b, float c, float d, float dx, float dy, float scale) {
        if (contours == 0) return;
        int n = U16(g + 10 + (contours - 1) * 2) + 1;
        int p = g + 10 + contours * 2;
        p += 2 + U16(p);   // instructions

        var flags = new byte[n];
        for (int i = 0; i < n; ) {
            byte f = this._data[p++];
            flags[i++] = f;
            if ((f & 8) != 0) for (int r = this._data[p++]; r > 0 && i < n; r--) flags[i++] = f;   // REPEAT_FLAG
        }
        // Coordinates are deltas: short (bit 1/2 and its sign in bit 4/5) or word (unless same-as-previous).
        var xs = new float[n]; var ys = new float[n];
        int v = 0;
        for (int i = 0; i < n; i++) {
            int f = flags[i];
            if ((f & 2) != 0) v += (f & 16) != 0 ? this._data[p++] : -this._data[p++];
            else if ((f & 16) == 0) { v += I16(p); p += 2; }
            xs[i] = v;
        }
        v = 0;
        for (int i = 0; i < n; i++) {
            int f = flags[i];
            if ((f & 4) != 0) v += (f & 32) != 0 ? this._data[p++] : -this._data[p++];
            else if ((f & 32) == 0) { v += I16(p); p += 2; }
            ys[i] = v;
        }
        var pts = new Vec2[n];
        for (int i = 0; i < n; i++) pts[i] = new Vec2(a * xs[i] + c * ys[i] + dx, b * xs[i] + d * ys[i] + dy);

        int first = 0;
        for (int k = 0; k < contours; k++) {
            int last = U16(g + 10 + k * 2);
            polys.Add(FlattenContour(pts, flags, first, last, scale));
            first = last + 1;
        }
    }

    private static List<Vec2> FlattenContour(Vec2[] pts, byte[] flags, int first, int last, float scale) {
        int n = last - first + 1;
        var poly = new List<Vec2>();
        // Starts on an on-curve point, and the walk ends back on it; with none, the start is the
        // implied point between the last and the first, and a final curve returns to it.
        int s = 0;
        while (s < n && (flags[first + s] & 1) == 0) s++;
        Vec2 start = s < n ? pts[first + s] : (pts[last] + pts[first]) * 0.5f;
        int from = s < n ? s + 1 : 0;
        poly.Add(start);

        Vec2 cur = start, ctrl = default(Vec2);
        bool haveCtrl = false;
        for (int k = 0; k < n; k++) {
            int i = first + (from + k) % n;
            Vec2 pt = pts[i];
            if ((flags[i] & 1) != 0) {
                if (haveCtrl) Quad(poly, cur, ctrl, pt, scale); else poly.Add(pt);
                cur = pt; haveCtrl = false;
            } else {
                if (haveCtrl) {
                    // Two off-curve points in a row imply an on-curve point halfway between them.
                    var mid = (ctrl + pt) * 0.5f;
                    Quad(poly, cur, ctrl, mid, scale);
                    cur = mid;
                }
                ctrl = pt; haveCtrl = true;
            }
        }
        if (haveCtrl) Quad(poly, cur, ctrl, start, scale);
        // The last point repeats the start; the rasterizer closes each polygon itself.
        poly.RemoveAt(poly.Count - 1);
        return poly;
    }

    // Splits the curve into segments of equal parameter steps: with k steps a quadratic strays at
    // most |p0 - 2p1 + p2| / (4k^2) from its chords, kept under a quarter pixel.
    private static void Quad(List<Vec2> poly, Vec2 p0, Vec2 p1, Vec2 p2, float scale) {
        var dd = p0 - p1 * 2f + p2;
        float dev = (float)Math.Sqrt(dd.X * dd.X + dd.Y * dd.Y) * scale * 0.25f;
        int k = (int)Math.Ceiling(Math.Sqrt(dev / 0.25f));
        if (k < 1) k = 1; else if (k > 64) k = 64;
        for (int j = 1; j <= k; j++) {
            float t = j / (float)k, u = 1f - t;
            poly.Add(p0 * (u * u) + p1 * (2f * u * t) + p2 * (t * t));
        }
    }
}
