/*
 * Builds one window's triangle geometry: vertices and indices go into growable arrays, grouped
 * into commands that each carry one clip rectangle. Reset must run first, because it binds the
 * font atlas and seeds the first command, which Reserve and SetClip then always read as the last
 * entry of Cmds. Shapes are either emitted directly as quads or gathered into the shared path list
 * and turned into an anti-aliased fill or stroke, which clears the path afterwards. Text is
 * emitted as one textured quad per glyph, culled against the current clip.
 */
using System;
using System.Collections.Generic;
using ReConfig.UI.Fonts;

namespace ReConfig.UI
{
    /// <summary>
    /// Per-window immediate draw list. Command/vertex recording modelled on
    /// Dear ImGui's ImDrawList (anti-aliased fringe, line joins).
    /// </summary>
    public sealed class DrawList
    {
        /// <summary>
        /// Vertex and index arrays grow on demand; only the first VtxCount and IdxCount entries are
        /// valid, and index values are local to this list.
        /// </summary>
        public DrawVert[] Vtx = new DrawVert[1024];
        public int[] Idx = new int[2048];
        public int VtxCount;
        public int IdxCount;
        /// <summary>
        /// Each command owns a contiguous run of Idx starting at IdxOffset; Reserve always adds new
        /// indices to the last command.
        /// </summary>
        public readonly List<DrawCmd> Cmds = new List<DrawCmd>();
        /// <summary>
        /// Saved clips; each PopClipRect must match an earlier PushClipRect, since popping an empty
        /// stack reads index -1.
        /// </summary>
        private readonly List<RectF> _clipStack = new List<RectF>();
        public RectF CurrentClip { get; private set; }
        private FontAtlas _atlas;
        /// <summary>
        /// Atlas UV that every untextured primitive uses, so shapes and text share one texture.
        /// </summary>
        private float _whiteU, _whiteV;
        /// <summary>
        /// Points of the shape being built; PathFillConvex and PathStroke consume and clear it.
        /// </summary>
        private readonly List<Vec2> _path = new List<Vec2>(64);
        /// <summary>
        /// Scratch buffers reused across calls; EnsureTemp replaces them with larger ones, so their
        /// contents never survive a call.
        /// </summary>
        private Vec2[] _tmpNormals = new Vec2[64];
        private Vec2[] _tmpPoints = new Vec2[256];
        private const float AaSize = 1.0f; // anti-aliasing fringe width

        public void Reset(FontAtlas atlas, RectF screen)
        {
            _atlas = atlas;
            _whiteU = atlas.WhiteU;
            _whiteV = atlas.WhiteV;
            VtxCount = 0;
            IdxCount = 0;
            Cmds.Clear();
            _clipStack.Clear();
            _path.Clear();
            CurrentClip = screen;
            // Seeding a zero-length command keeps Cmds non-empty, which Reserve and SetClip depend
            // on.
            Cmds.Add(new DrawCmd { Clip = screen, IdxOffset = 0, IdxCount = 0 });
        }

        public void PushClipRect(RectF r, bool intersect = true)
        {
            _clipStack.Add(CurrentClip);
            // With intersect, a child clip can only shrink the current one; without it, the given
            // rectangle replaces it outright.
            SetClip(intersect ? CurrentClip.Intersect(r) : r);
        }
        public void PopClipRect()
        {
            var prev = _clipStack[_clipStack.Count - 1];
            _clipStack.RemoveAt(_clipStack.Count - 1);
            SetClip(prev);
        }
        private void SetClip(RectF r)
        {
            CurrentClip = r;
            var last = Cmds[Cmds.Count - 1];
            // A command with no indices yet is retargeted instead of appended, so several clip
            // changes in a row without drawing leave no empty commands behind.
            if (last.IdxCount == 0)
            {
                last.Clip = r;
                Cmds[Cmds.Count - 1] = last;
            }
            else
            {
                // The new command starts where the index stream ends, so earlier indices keep
                // their old clip.
                Cmds.Add(new DrawCmd { Clip = r, IdxOffset = IdxCount, IdxCount = 0 });
            }
        }

        /// <summary>
        /// Grows the arrays by doubling, or to the exact need if that is larger, then credits idx
        /// indices to the current command in advance; callers must write exactly that many indices
        /// afterwards.
        /// </summary>
        private void Reserve(int vtx, int idx)
        {
            if (VtxCount + vtx > Vtx.Length) Array.Resize(ref Vtx, Math.Max(Vtx.Length * 2, VtxCount + vtx));
            if (IdxCount + idx > Idx.Length) Array.Resize(ref Idx, Math.Max(Idx.Length * 2, IdxCount + idx));
            // attach new indices to current cmd
            var c = Cmds[Cmds.Count - 1];
            c.IdxCount += idx;
            Cmds[Cmds.Count - 1] = c;
        }
        private void V(float x, float y, float u, float v, uint col)
        {
            // No bounds check here; callers rely on the earlier Reserve for room.
            ref DrawVert d = ref Vtx[VtxCount++];
            d.X = x; d.Y = y; d.U = u; d.V = v; d.Col = col;
        }
        private void I(int a, int b, int c)
        {
            Idx[IdxCount++] = a; Idx[IdxCount++] = b; Idx[IdxCount++] = c;
        }

        // ----- primitives -----
        public void PrimRect(float x0, float y0, float x1, float y1, uint col)
        {
            // The alpha sits in the top byte of col, so 0x80FF0000 has alpha 0x80. Fully
            // transparent, empty or inverted rectangles, and ones outside the clip, add nothing.
            if ((col >> 24) == 0 || x1 <= x0 || y1 <= y0) return;
            if (!CurrentClip.Overlaps(new RectF(x0, y0, x1, y1))) return;
            Reserve(4, 6);
            int i = VtxCount;
            V(x0, y0, _whiteU, _whiteV, col);
            V(x1, y0, _whiteU, _whiteV, col);
            V(x1, y1, _whiteU, _whiteV, col);
            V(x0, y1, _whiteU, _whiteV, col);
            I(i, i + 1, i + 2); I(i, i + 2, i + 3);
        }
        /// <summary>
        /// Unlike PrimRect, this does no culling or alpha check; AddText culls glyphs itself before
        /// calling it.
        /// </summary>
        public void PrimRectUV(float x0, float y0, float x1, float y1, float u0, float v0, float u1, float v1, uint col)
        {
            Reserve(4, 6);
            int i = VtxCount;
            V(x0, y0, u0, v0, col);
            V(x1, y0, u1, v0, col);
            V(x1, y1, u1, v1, col);
            V(x0, y1, u0, v1, col);
            I(i, i + 1, i + 2); I(i, i + 2, i + 3);
        }

        // ----- path API -----
        public void AddRectFilled(RectF r, uint col, float rounding = 0f, Corners corners = Corners.All)
        {
            if ((col >> 24) == 0) return;
            // An empty corner mask means no corner is rounded, so the cheaper plain quad path is
            // taken.
            if (rounding <= 0.5f || (corners == 0))
            {
                PrimRect(r.X0, r.Y0, r.X1, r.Y1, col);
                return;
            }
            PathRect(r.Min, r.Max, rounding, corners);
            PathFillConvex(col);
        }
        public void AddRect(RectF r, uint col, float rounding = 0f, float thickness = 1f, Corners corners = Corners.All)
        {
            if ((col >> 24) == 0) return;
            if (rounding <= 0.5f)
            {
                // Thickness is rounded to whole pixels with a minimum of 1: 1.4 gives 1 and 2.6
                // gives 3. The corner mask is ignored on this branch.
                float t = Math.Max(1f, (float)Math.Round(thickness));
                PrimRect(r.X0, r.Y0, r.X1, r.Y0 + t, col);
                PrimRect(r.X0, r.Y1 - t, r.X1, r.Y1, col);
                // The side strips run only between the top and bottom strips, so corners are
                // covered once and translucent colours are not blended twice there.
                PrimRect(r.X0, r.Y0 + t, r.X0 + t, r.Y1 - t, col);
                PrimRect(r.X1 - t, r.Y0 + t, r.X1, r.Y1 - t, col);
                return;
            }
            // inset by 0.5 so the feathered AA fringe lands on pixel centres
            PathRect(new Vec2(r.X0 + 0.5f, r.Y0 + 0.5f), new Vec2(r.X1 - 0.5f, r.Y1 - 0.5f), rounding, corners);
            PathStroke(col, true, thickness);
        }
        public void AddLine(Vec2 a, Vec2 b, uint col, float thickness = 1f)
        {
            if ((col >> 24) == 0) return;
            // The half-pixel offset centres a 1px stroke on the pixel row instead of splitting it
            // across two rows.
            _path.Add(a + new Vec2(0.5f, 0.5f));
            _path.Add(b + new Vec2(0.5f, 0.5f));
            PathStroke(col, false, thickness);
        }
        public void AddTriangleFilled(Vec2 a, Vec2 b, Vec2 c, uint col)
        {
            if ((col >> 24) == 0) return;
            _path.Add(a); _path.Add(b); _path.Add(c);
            PathFillConvex(col);
        }
        public void AddCircleFilled(Vec2 center, float radius, uint col, int segments = 0)
        {
            if ((col >> 24) == 0 || radius < 0.5f) return;
            // Segment count grows with radius and is clamped to 8..64: radius 10 gives (int)15 + 6
            // = 21.
            if (segments <= 0) segments = Math.Max(8, Math.Min(64, (int)(radius * 1.5f) + 6));
            // Stopping one step short of a full turn gives exactly segments points without
            // duplicating the start point; for 21 that is 21 points spaced 2π/21 apart.
            PathArcTo(center, radius, 0, (2f * (float)Math.PI) * (segments - 1f) / segments, segments - 1);
            PathFillConvex(col);
        }

        // ----- low-level path building -----
        public void PathLineTo(Vec2 p) => _path.Add(p);
        public void PathClear() => _path.Clear();
        public void PathArcTo(Vec2 c, float radius, float aMin, float aMax, int segments)
        {
            // Arcs too small to see collapse to their centre, which keeps the corner's position in
            // the path.
            if (radius < 0.5f) { _path.Add(c); return; }
            for (int i = 0; i <= segments; i++)
            {
                float a = aMin + (i / (float)segments) * (aMax - aMin);
                _path.Add(new Vec2(c.X + (float)Math.Cos(a) * radius, c.Y + (float)Math.Sin(a) * radius));
            }
        }
        // angles in [0..12] units of PI/6
        public void PathArcToFast(Vec2 c, float radius, int aMinOf12, int aMaxOf12)
        {
            if (radius < 0.5f) { _path.Add(c); return; }
            // Steps scale with radius, clamped to 2..12 per quarter turn, then with the span in
            // 30° units. For radius 10 over 6..9, (int)6 + 2 = 8 gives 8 * 3 / 3 = 8 segments.
            int segments = Math.Max(2, Math.Min(12, (int)(radius * 0.6f) + 2)) * Math.Max(1, aMaxOf12 - aMinOf12) / 3;
            PathArcTo(c, radius, aMinOf12 * (float)Math.PI / 6f, aMaxOf12 * (float)Math.PI / 6f, Math.Max(1, segments));
        }
        public void PathRect(Vec2 a, Vec2 b, float rounding, Corners corners)
        {
            float dx = b.X - a.X, dy = b.Y - a.Y;
            // clamp radius to fit (mirrors ImDrawList::PathRect)
            rounding = Math.Min(rounding, Math.Abs(dx) * (((corners & Corners.Top) == Corners.Top || (corners & Corners.Bottom) == Corners.Bottom) ? 0.5f : 1f) - 1f);
            rounding = Math.Min(rounding, Math.Abs(dy) * (((corners & (Corners.TopLeft | Corners.BottomLeft)) == (Corners.TopLeft | Corners.BottomLeft) || (corners & (Corners.TopRight | Corners.BottomRight)) == (Corners.TopRight | Corners.BottomRight)) ? 0.5f : 1f) - 1f);
            if (rounding <= 0.5f || corners == Corners.None)
            {
                _path.Add(a); _path.Add(new Vec2(b.X, a.Y)); _path.Add(b); _path.Add(new Vec2(a.X, b.Y));
                return;
            }
            // A corner left out of the mask gets radius 0, so PathArcToFast adds just the sharp
            // corner point there.
            float r0 = (corners & Corners.TopLeft) != 0 ? rounding : 0f;
            float r1 = (corners & Corners.TopRight) != 0 ? rounding : 0f;
            float r2 = (corners & Corners.BottomRight) != 0 ? rounding : 0f;
            float r3 = (corners & Corners.BottomLeft) != 0 ? rounding : 0f;
            // With y pointing down, the arcs run top-left (π to 3π/2), top-right, bottom-right,
            // then bottom-left, clockwise on screen.
            PathArcToFast(new Vec2(a.X + r0, a.Y + r0), r0, 6, 9);
            PathArcToFast(new Vec2(b.X - r1, a.Y + r1), r1, 9, 12);
            PathArcToFast(new Vec2(b.X - r2, b.Y - r2), r2, 0, 3);
            PathArcToFast(new Vec2(a.X + r3, b.Y - r3), r3, 3, 6);
        }
        public void PathFillConvex(uint col)
        {
            AddConvexPolyFilled(_path, col);
            _path.Clear();
        }
        public void PathStroke(uint col, bool closed, float thickness)
        {
            AddPolyline(_path, col, closed, thickness);
            _path.Clear();
        }

        private static void FixNormal(ref float x, ref float y)
        {
            // Scales the average of two unit normals by 1/length², which makes its length
            // 1/cos(half the turn angle). A 90° join gives (0.5,0.5) → (1,1), length √2. The cap
            // of 100 limits spikes at very sharp turns, and near-zero vectors are left unscaled.
            float d2 = x * x + y * y;
            if (d2 > 0.000001f)
            {
                float inv = 1f / d2;
                if (inv > 100f) inv = 100f;
                x *= inv; y *= inv;
            }
        }
        private void EnsureTemp(int normals, int points)
        {
            // Grows to twice the request so repeated slightly larger paths do not reallocate every
            // time.
            if (_tmpNormals.Length < normals) _tmpNormals = new Vec2[normals * 2];
            if (_tmpPoints.Length < points) _tmpPoints = new Vec2[points * 2];
        }

        // Convex polygon fill with 1px anti-aliased fringe (ImDrawList::AddConvexPolyFilled)
        public void AddConvexPolyFilled(List<Vec2> pts, uint col)
        {
            int pointCount = pts.Count;
            if (pointCount < 3 || (col >> 24) == 0) return;
            // Same RGB with alpha cleared; the fringe fades from col to this over its width.
            uint colTrans = col & 0x00ffffffu;
            EnsureTemp(pointCount, 0);

            // reserve: 2 verts per point (inner + outer fringe)
            Reserve(pointCount * 2, (pointCount - 2) * 3 + pointCount * 6);
            // Layout is two vertices per point: the inner one at idx + 2i and the outer one at idx
            // + 2i + 1. Indices are written before the vertices, which works because Reserve
            // already sized both arrays.
            int idx = VtxCount;
            int idxOuter = VtxCount + 1;
            // fill: fan over the inner vertices
            for (int i = 2; i < pointCount; i++) I(idx, idx + ((i - 1) << 1), idx + (i << 1));

            int i0 = pointCount - 1, i1 = 0;
            while (i1 < pointCount)
            {
                float dx = pts[i1].X - pts[i0].X, dy = pts[i1].Y - pts[i0].Y;
                float d2 = dx * dx + dy * dy;
                if (d2 > 0f) { float inv = 1f / (float)Math.Sqrt(d2); dx *= inv; dy *= inv; }
                // Normal of edge i0→i1; starting i0 at the last point makes the closing edge land
                // in slot n - 1.
                _tmpNormals[i0] = new Vec2(dy, -dx);
                i0 = i1++;
            }

            int i0b = pointCount - 1, i1b = 0;
            while (i1b < pointCount)
            {
                var n0 = _tmpNormals[i0b]; var n1 = _tmpNormals[i1b];
                // Averages the normals of the edges entering and leaving this point, then
                // miter-scales the result so the fringe keeps its width around the corner.
                float wx = (n0.X + n1.X) * 0.5f, wy = (n0.Y + n1.Y) * 0.5f;
                FixNormal(ref wx, ref wy);
                wx *= 0.5f; wy *= 0.5f; // AaSize*0.5 with AaSize==1
                // The point is split half a pixel each way along the normal: the solid colour goes
                // one side and the transparent colour the other, giving a 1px feathered edge.
                V(pts[i1b].X - wx, pts[i1b].Y - wy, _whiteU, _whiteV, col);
                V(pts[i1b].X + wx, pts[i1b].Y + wy, _whiteU, _whiteV, colTrans);
                // Two triangles join edge i0b→i1b between the inner and outer rings, adding 6
                // indices per point to match Reserve.
                I(idx + (i1b << 1), idx + (i0b << 1), idxOuter + (i0b << 1));
                I(idxOuter + (i0b << 1), idxOuter + (i1b << 1), idx + (i1b << 1));
                i0b = i1b++;
            }
        }

        // Anti-aliased polyline stroke (ImDrawList::AddPolyline)
        public void AddPolyline(List<Vec2> pts, uint col, bool closed, float thickness)
        {
            int n = pts.Count;
            if (n < 2 || (col >> 24) == 0) return;
            // A closed path has a segment from the last point back to the first, so it has n
            // segments instead of n - 1.
            int count = closed ? n : n - 1;
            // Strokes of 1px or less use a 3-vertex feathered core; thicker ones get a solid band
            // with a separate fringe on each side.
            bool aa = thickness > AaSize;
            uint colTrans = col & 0x00ffffffu;
            thickness = Math.Max(thickness, AaSize);
            EnsureTemp(n, n * 4);
            // Vertices are counted per point, indices per segment: 12 for 4 triangles, or 18 for
            // 6.
            Reserve(aa ? n * 4 : n * 3, aa ? count * 18 : count * 12);

            // per-segment normals
            for (int i = 0; i < count; i++)
            {
                int i2 = (i + 1 == n) ? 0 : i + 1;
                float dx = pts[i2].X - pts[i].X, dy = pts[i2].Y - pts[i].Y;
                float d2 = dx * dx + dy * dy;
                if (d2 > 0f) { float inv = 1f / (float)Math.Sqrt(d2); dx *= inv; dy *= inv; }
                _tmpNormals[i] = new Vec2(dy, -dx);
            }
            // Open paths have no segment leaving the last point, so it reuses the previous
            // segment's normal.
            if (!closed) _tmpNormals[n - 1] = _tmpNormals[n - 2];

            int idx1 = VtxCount;

            if (!aa)
            {
                // thin lines: 3 verts / 12 idx per point; join by mixing adjacent normals
                float hw = AaSize;
                if (!closed)
                {
                    _tmpPoints[0] = pts[0] + _tmpNormals[0] * hw;
                    _tmpPoints[1] = pts[0] - _tmpNormals[0] * hw;
                    _tmpPoints[(n - 1) * 2] = pts[n - 1] + _tmpNormals[n - 1] * hw;
                    _tmpPoints[(n - 1) * 2 + 1] = pts[n - 1] - _tmpNormals[n - 1] * hw;
                }
                for (int i = 0; i < count; i++)
                {
                    int i2 = (i + 1 == n) ? 0 : i + 1;
                    // On the closing segment, VtxCount still equals the first vertex of this
                    // stroke because vertices are emitted after the loop, so the strip wraps back
                    // to point 0.
                    int idx2 = (i + 1 == n) ? VtxCount : idx1 + 3;
                    float dmx = (_tmpNormals[i].X + _tmpNormals[i2].X) * 0.5f;
                    float dmy = (_tmpNormals[i].Y + _tmpNormals[i2].Y) * 0.5f;
                    FixNormal(ref dmx, ref dmy);
                    dmx *= hw; dmy *= hw;
                    _tmpPoints[i2 * 2] = new Vec2(pts[i2].X + dmx, pts[i2].Y + dmy);
                    _tmpPoints[i2 * 2 + 1] = new Vec2(pts[i2].X - dmx, pts[i2].Y - dmy);
                    I(idx2 + 0, idx1 + 0, idx1 + 2);
                    I(idx1 + 2, idx2 + 2, idx2 + 0);
                    I(idx2 + 1, idx1 + 1, idx1 + 0);
                    I(idx1 + 0, idx2 + 0, idx2 + 1);
                    idx1 = idx2;
                }
                // Per point: centre in full colour, then the + and − edge points, which are
                // transparent and 1px away, so the line fades on both sides.
                for (int i = 0; i < n; i++)
                {
                    V(pts[i].X, pts[i].Y, _whiteU, _whiteV, col);
                    V(_tmpPoints[i * 2].X, _tmpPoints[i * 2].Y, _whiteU, _whiteV, colTrans);
                    V(_tmpPoints[i * 2 + 1].X, _tmpPoints[i * 2 + 1].Y, _whiteU, _whiteV, colTrans);
                }
            }
            else
            {
                // anti-aliased lines: 4 verts / 18 idx per point
                float hw = 0.5f * thickness;
                // For thickness 3: hw = 1.5 and aaHw = 0.5, so the colour is solid up to 1.0 from
                // the centre and fades out by 2.0.
                float aaHw = 0.5f * AaSize;
                if (!closed)
                {
                    int last = n - 1;
                    _tmpPoints[0] = pts[0] + _tmpNormals[0] * (hw + aaHw);
                    _tmpPoints[1] = pts[0] + _tmpNormals[0] * (hw - aaHw);
                    _tmpPoints[2] = pts[0] - _tmpNormals[0] * (hw - aaHw);
                    _tmpPoints[3] = pts[0] - _tmpNormals[0] * (hw + aaHw);
                    _tmpPoints[last * 4 + 0] = pts[last] + _tmpNormals[last] * (hw + aaHw);
                    _tmpPoints[last * 4 + 1] = pts[last] + _tmpNormals[last] * (hw - aaHw);
                    _tmpPoints[last * 4 + 2] = pts[last] - _tmpNormals[last] * (hw - aaHw);
                    _tmpPoints[last * 4 + 3] = pts[last] - _tmpNormals[last] * (hw + aaHw);
                }
                for (int i = 0; i < count; i++)
                {
                    int i2 = (i + 1 == n) ? 0 : i + 1;
                    // Points have 4 vertices each; the closing segment reuses point 0's vertices,
                    // the same way as the thin branch.
                    int idx2 = (i + 1 == n) ? VtxCount : idx1 + 4;
                    float dmx = (_tmpNormals[i].X + _tmpNormals[i2].X) * 0.5f;
                    float dmy = (_tmpNormals[i].Y + _tmpNormals[i2].Y) * 0.5f;
                    FixNormal(ref dmx, ref dmy);
                    float dmxOuter = dmx * (hw + aaHw);
                    float dmyOuter = dmy * (hw + aaHw);
                    float dmxInner = dmx * (hw - aaHw);
                    float dmyInner = dmy * (hw - aaHw);
                    _tmpPoints[i2 * 4 + 0] = new Vec2(pts[i2].X + dmxOuter, pts[i2].Y + dmyOuter);
                    _tmpPoints[i2 * 4 + 1] = new Vec2(pts[i2].X + dmxInner, pts[i2].Y + dmyInner);
                    _tmpPoints[i2 * 4 + 2] = new Vec2(pts[i2].X - dmxInner, pts[i2].Y - dmyInner);
                    _tmpPoints[i2 * 4 + 3] = new Vec2(pts[i2].X - dmxOuter, pts[i2].Y - dmyOuter);
                    // The first pair of triangles fills the solid core between slots 1 and 2; the
                    // next two pairs are the fringes on the + and − sides.
                    I(idx2 + 1, idx1 + 1, idx1 + 2);
                    I(idx1 + 2, idx2 + 2, idx2 + 1);
                    I(idx2 + 1, idx1 + 1, idx1 + 0);
                    I(idx1 + 0, idx2 + 0, idx2 + 1);
                    I(idx2 + 2, idx1 + 2, idx1 + 3);
                    I(idx1 + 3, idx2 + 3, idx2 + 2);
                    idx1 = idx2;
                }
                // Per point, in order: outer+ (transparent), inner+ (solid), inner− (solid),
                // outer− (transparent), matching the slot offsets used above.
                for (int i = 0; i < n; i++)
                {
                    V(_tmpPoints[i * 4 + 0].X, _tmpPoints[i * 4 + 0].Y, _whiteU, _whiteV, colTrans);
                    V(_tmpPoints[i * 4 + 1].X, _tmpPoints[i * 4 + 1].Y, _whiteU, _whiteV, col);
                    V(_tmpPoints[i * 4 + 2].X, _tmpPoints[i * 4 + 2].Y, _whiteU, _whiteV, col);
                    V(_tmpPoints[i * 4 + 3].X, _tmpPoints[i * 4 + 3].Y, _whiteU, _whiteV, colTrans);
                }
            }
        }

        // ----- text -----
        // ImDrawList::AddText - returns nothing; clip-culls per line
        public void AddText(Font font, Vec2 pos, uint col, string text, int start = 0, int end = -1, float wrapWidth = 0f)
        {
            if (text == null || (col >> 24) == 0) return;
            // A negative end means the rest of the string; start and end bound which characters
            // are drawn.
            if (end < 0) end = text.Length;
            var clip = CurrentClip;
            var x0 = (float)Math.Floor(pos.X);
            var y = (float)Math.Floor(pos.Y);
            float size = font.Size;
            float atlasInvW = 1f / font.Atlas.Width;
            int p = start;
            // Using <= means a trailing newline still produces one last empty line that advances
            // nothing visible.
            while (p <= end)
            {
                // Each pass handles one hard line; the inner loop splits it into wrapped rows when
                // wrapWidth > 0.
                int eol = text.IndexOf('\n', p, end - p);
                if (eol < 0) eol = end;
                int ln = p;
                do
                {
                    int limit = eol;
                    if (wrapWidth > 0f) limit = font.WrapPosition(text, ln, eol, wrapWidth);
                    // Rows only move downward, so once a row starts below the clip, nothing later
                    // can show and the method returns.
                    if (y > clip.Y1) return;
                    // Rows above the clip are skipped but still advance y by the font size.
                    if (y + size >= clip.Y0)
                    {
                        float x = x0;
                        for (int i = ln; i < limit; i++)
                        {
                            char ch = text[i];
                            if (ch == '\r') continue;
                            // Tabs advance the pen but draw no quad; carriage returns are dropped
                            // entirely.
                            if (ch == '\t') { x += font.CharAdvance(ch); continue; }
                            var g = font.GetGlyph(ch);
                            if (g.Visible && x + g.X0 <= clip.X1 && x + g.X1 >= clip.X0)
                            {
                                float atlasInvH = 1f / font.Atlas.Height;
                                PrimRectUV(x + g.X0, y + g.Y0, x + g.X1, y + g.Y1,
                                    g.AtlasX * atlasInvW, g.AtlasY * atlasInvH,
                                    (g.AtlasX + g.AtlasW) * atlasInvW, (g.AtlasY + g.AtlasH) * atlasInvH, col);
                            }
                            x += g.AdvanceX;
                            // Without wrapping, the rest of the row is off to the right, so the
                            // scan stops early.
                            if (x > clip.X1 && wrapWidth <= 0f) break;
                        }
                    }
                    y += size;
                    // When wrapping, blanks at the break are skipped so the next row does not
                    // start with spaces; otherwise ln reaches eol and the row loop ends.
                    ln = wrapWidth > 0f ? Font.SkipBlanks(text, limit, eol) : eol;
                } while (ln < eol);
                p = eol + 1;
            }
        }
    }
}
