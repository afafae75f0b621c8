/*
 * Vertices, and draw commands each clipping one index range.
 */
using ReConfig.UI.Fonts;

namespace ReConfig.UI
{
    public struct DrawVert { public float X, Y, U, V; public uint Col; }
    public struct DrawCmd { public RectF Clip; public int IdxOffset, IdxCount; }
}
