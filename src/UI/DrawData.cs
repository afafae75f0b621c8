using System;
using System.Collections.Generic;
using ReConfig.UI.Fonts;

namespace ReConfig.UI
{
    /// <summary>
    /// Whole-frame merged geometry: all window draw lists concatenated in window order with
    /// each command's vertex indices rebased and clip copied verbatim. One buffer + one atlas
    /// texture is what Renderer consumes (port of ImDrawData).
    /// </summary>
    public sealed class DrawData
    {
        public DrawVert[] Vtx = new DrawVert[4096];
        public int[] Idx = new int[8192];
        public int VtxCount, IdxCount;
        public readonly List<DrawCmd> Cmds = new List<DrawCmd>();
        public FontAtlas Atlas;

        internal void Clear()
        {
            VtxCount = 0;
            IdxCount = 0;
            Cmds.Clear();
        }

        internal void Append(DrawList dl)
        {
            // A list with no indices contributes nothing, not even commands.
            if (dl.IdxCount == 0) return;
            if (VtxCount + dl.VtxCount > Vtx.Length) Array.Resize(ref Vtx, Math.Max(Vtx.Length * 2, VtxCount + dl.VtxCount));
            if (IdxCount + dl.IdxCount > Idx.Length) Array.Resize(ref Idx, Math.Max(Idx.Length * 2, IdxCount + dl.IdxCount));
            Array.Copy(dl.Vtx, 0, Vtx, VtxCount, dl.VtxCount);
            int vtxBase = VtxCount;
            // Indices are rebased onto this list's first vertex in the merged buffer.
            for (int i = 0; i < dl.IdxCount; i++) Idx[IdxCount + i] = dl.Idx[i] + vtxBase;
            foreach (var c in dl.Cmds)
            {
                // Commands with no indices or an empty clip are dropped; their indices stay in Idx
                // but no command draws them.
                if (c.IdxCount == 0) continue;
                var cl = c.Clip;
                if (cl.IsEmpty) continue;
                // Offsets shift by the index total from earlier lists, so the counters must not
                // advance until after this loop.
                Cmds.Add(new DrawCmd { Clip = c.Clip, IdxOffset = c.IdxOffset + IdxCount, IdxCount = c.IdxCount });
            }
            VtxCount += dl.VtxCount;
            IdxCount += dl.IdxCount;
        }
    }
}
