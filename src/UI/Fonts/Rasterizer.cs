using System;
using System.Collections.Generic;

namespace ReConfig.UI.Fonts;

/// <summary>
/// Scan-line rasterizer for filled anti-aliased vector shapes, via exact area coverage accumulation.
/// For each polygon edge, the area under the edge (per vertical pixel row) is accumulated into a buffer; then
/// Resolve() converts that signed area into alpha (winding = handles holes automatically).
/// </summary>
internal sealed class Rasterizer
{
    private float[] _acc = new float[256];
    private int _w, _h, _stride;

    public void Reset(int w, int h)
    {
        // Two extra columns, because writes land at sx + 1 and ex, which reach _w + 1 when an edge
        // sits on the right border.
        _w = w; _h = h; _stride = w + 2;
        int need = _stride * h + 4;
        // The buffer only grows. Just the first need entries are cleared for reuse.
        if (_acc.Length < need) _acc = new float[need];
        else Array.Clear(_acc, 0, need);
    }

    /// <summary>Adds the directed segment (x0,y0)-(x1,y1) to the accumulator. Coordinates in pixels, y down.</summary>
    public void DrawLine(float x0, float y0, float x1, float y1)
    {
        if (Math.Abs(y0 - y1) <= float.Epsilon) return;      // horizontal edges cancel out
        float dir;                                            // +1 if y increases (x0,y0) -> (x1,y1)
        // Edges are flipped to run downward, and dir keeps the original direction as the winding
        // sign.
        if (y0 < y1) dir = 1f;
        else { dir = -1f; float tx = x0; x0 = x1; x1 = tx; float ty = y0; y0 = y1; y1 = ty; }

        float ix = (x1 - x0) / (y1 - y0); // increase of x per pixel increase in y
        float stx = x0;
        int sy = y0 < 0 ? 0 : (int)y0;    // first row crossed
        // A start above the cell is clipped by moving x to where the edge crosses y = 0.
        if (y0 < 0f) stx -= y0 * ix;
        int ey = Math.Min(_h, (int)Math.Ceiling(y1));

        for (int y = sy; y < ey; y++)
        {
            int rowOff = y * _stride;
            float ddx = Math.Min(y + 1f, y1) - Math.Max(y, y0);
            float nstx = stx + ix * ddx;
            float w = ddx * dir;

            float a, b;
            if (stx < nstx) { a = stx; b = nstx; } else { a = nstx; b = stx; }
            // Clamping keeps coverage from outside the cell in the border columns, so row sums
            // stay correct.
            if (a < 0f) a = 0f;
            if (b < 0f) b = 0f;
            if (a > _w) a = _w;
            if (b > _w) b = _w;

            float fx = (float)Math.Floor(a);
            int sx = (int)fx;
            float cx = (float)Math.Ceiling(b);
            int ex = (int)cx;

            // Splits w at the midpoint, e.g. a = 2.25, b = 2.75 puts half in pixel 2 and half in
            // pixel 3.
            if (ex <= sx + 1)
            {
                // Falls within one pixel.
                float mid = 0.5f * (a + b) - fx;
                _acc[rowOff + sx] += w - w * mid;
                _acc[rowOff + sx + 1] += w * mid;
            }
            else
            {
                // Two or more pixels.
                float rds = 1f / (b - a);
                float fdx = a - fx;
                float y1st = 0.5f * rds * (1 - fdx) * (1 - fdx);
                float exx = b - cx + 1f;
                float yn = 0.5f * rds * exx * exx;

                _acc[rowOff + sx] += w * y1st;      // first pixel
                if (ex == sx + 2) _acc[rowOff + sx + 1] += w * (1 - y1st - yn); // second pixel if 2 pixels
                else
                {
                    float x2 = rds * (1.5f - fdx);  // second pixel if more than 2 pixels
                    _acc[rowOff + sx + 1] += w * (x2 - y1st);
                    for (int xi = sx + 2; xi < ex - 1; xi++) _acc[rowOff + xi] += w * rds; // middle pixels
                    float yx2 = x2 + (ex - sx - 3) * rds;
                    _acc[rowOff + ex - 1] += w * (1 - yx2 - yn);
                }
                _acc[rowOff + ex] += w * yn;        // last pixel
            }
            stx = nstx;

        }
    }

    /// <summary>Converts the accumulator to alpha (0..255) and copies it into the destination buffer at (dx, dy) (pitch in bytes per row).</summary>
    public void Resolve(byte[] dest, int dx, int dy, int pitch)
    {
        // tally carries between rows. Closed contours net to zero per row, so each row starts from
        // zero.
        float tally = 0f;
        for (int y = 0; y < _h; y++)
        {
            int rowOff = y * _stride;
            for (int x = 0; x < _stride; x++)
            {
                tally += _acc[rowOff + x];
                if (x < _w)
                {
                    // Abs lets either winding fill, and overlapping contours are capped at full
                    // coverage.
                    float a = Math.Abs(tally);
                    if (a > 1f) a = 1f;
                    dest[(dy + y) * pitch + (dx + x)] = (byte)(a * 255f + 0.5f);
                }

            }
        }
    }

    /// <summary>Draws the polygon outlines (Y up) scaled by <paramref name="scale"/> and offset by <paramref name="offX"/>/<paramref name="offY"/> inside a cell.</summary>
    public void DrawPolygons(List<List<Vec2>> polys, float scale, float offX, float offY)
    {
        foreach (var contour in polys)
        {
            int n = contour.Count;
            for (int i = 0; i < n; i++)
            {
                var p0 = contour[i];
                var p1 = contour[(i + 1) % n];
                // Outlines are y up and the cell is y down, so Y is negated.
                DrawLine(p0.X * scale + offX, -p0.Y * scale + offY, p1.X * scale + offX, -p1.Y * scale + offY);
            }
        }
    }
}
