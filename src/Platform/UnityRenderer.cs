using System;
using System.Collections.Generic;
using BepInEx.Logging;
using ReConfig.Overlay;
using ReConfig.UI;
using ReConfig.UI.Fonts;
using UnityEngine;
using UnityEngine.Rendering;

namespace ReConfig.Platform
{
    /// <summary>
    /// Draws a draw list with GL and Graphics.DrawMeshNow. The font atlas is the only texture
    /// of its own, and there is no dependency on UGUI or TextMeshPro. The vertex colour is the
    /// theme colour and the atlas's alpha modulates it.
    /// <para>
    /// Each command gets its own submesh and is clipped by its own viewport.
    /// </para>
    /// <para>
    /// Colours are sent either as plain encoded bytes or converted to linear. A gamma project
    /// always gets plain bytes. A linear project follows the setting (Gamma or Linear), and
    /// under Auto a readback probe decides, measured once per screen size. Where the shader
    /// has the vertex-colour-gamma flag, the shader converts. Otherwise the colours are
    /// converted on the CPU.
    /// </para>
    /// </summary>
    internal sealed class UnityRenderer : IDisposable
    {
        /// <summary>
        /// Tried in this order and the first one found is used. Init fails only when none of them
        /// exists.
        /// </summary>
        private static readonly string[] ShaderNames = { "UI/Default", "GUI/Text Shader", "Sprites/Default" };

        /// <summary>Shader property that, where present, makes the shader convert the vertex
        /// colour to linear (1) or use it as written (0).</summary>
        private const string GammaFlag = "_UIVertexColorAlwaysGammaSpace";

        /// <summary>
        /// Mid-grey sent to the probe. Taken as linear and encoded to sRGB it reads about 188:
        /// 128/255 = 0.502 linear encodes to about 0.735, which is 188.
        /// </summary>
        private const byte ProbeValue = 128;
        /// <summary>
        /// Side of each probe square in pixels. The readback texture holds both squares side by
        /// side, 8 by 4.
        /// </summary>
        private const int ProbeSize = 4;

        private readonly ManualLogSource _log;
        /// <summary>QualitySettings.activeColorSpace was Linear when Init ran.</summary>
        private bool _projectLinear;
        /// <summary>The shader has the vertex-colour-gamma flag.</summary>
        private bool _hasGammaFlag;
        /// <summary>Whether the colours being drawn are converted to linear. Drives the
        /// shader's flag and the CPU conversion. Resolved in Render.</summary>
        private bool? _linearOutput;

        public string ColorSpaceStatus { get; private set; } = "Not drawn yet.";

        public OverlayColorSpace Requested { get; set; }

        public string ShaderName { get; private set; }

        private Material _probeMaterial;
        private Mesh _probeMesh;
        private Texture2D _readback;

        // Auto mode's measurement. It is kept for the current screen size until Retest.
        private bool? _probeEncodes;
        private int _probeWidth;
        private int _probeHeight;
        private string _probeNote;

        private Material _material;
        private Texture2D _texture;
        private Mesh _mesh;
        /// <summary>
        /// Starts at -1 so the first Render uploads. A missing texture also forces an upload.
        /// </summary>
        private int _uploadedVersion = -1;

        private readonly List<Vector3> _positions = new List<Vector3>();
        private readonly List<Color32> _colors = new List<Color32>();
        private readonly List<Vector2> _uvs = new List<Vector2>();
        private readonly List<List<int>> _indexLists = new List<List<int>>();
        /// <summary>
        /// Reused between uploads and reallocated only when the atlas pixel count changes.
        /// </summary>
        private byte[] _rgba = new byte[0];
        /// <summary>
        /// Maps each encoded byte to its linear byte, for the CPU conversion.
        /// </summary>
        private readonly byte[] _toLinear = new byte[256];
        /// <summary>Convert vertex colours to linear on the CPU. This is false in gamma, where
        /// colours are drawn as written.</summary>
        private bool _convertToLinear;

        public UnityRenderer(ManualLogSource log)
        {
            _log = log;
        }

        public bool Init(out string error)
        {
            error = null;
            Shader shader = null;
            foreach (string name in ShaderNames)
            {
                shader = Shader.Find(name);
                if (shader != null)
                {
                    ShaderName = name;
                    break;
                }
            }
            if (shader == null)
            {
                error = "none of the shaders " + string.Join(", ", ShaderNames) + " is in the game";
                return false;
            }

            _material = new Material(shader)
            {
                name = "ReConfig Overlay",
                hideFlags = HideFlags.HideAndDontSave
            };
            // Always pass the depth test, so the overlay is drawn on top of everything else.
            _material.SetInt("unity_GUIZTestMode", (int)CompareFunction.Always);
            // Read once here. A colour-space change after Init isn't seen.
            _projectLinear = QualitySettings.activeColorSpace == ColorSpace.Linear;
            _hasGammaFlag = _material.HasProperty(GammaFlag);
            for (int v = 0; v < 256; v++)
            {
                // Worked example: 128 gives 0.502, which decodes to 0.216 linear and is stored as
                // 55. 0 stays 0 and 255 stays 255.
                _toLinear[v] = (byte)Math.Round(SrgbToLinear(v / 255.0) * 255.0);
            }
            _mesh = new Mesh { name = "ReConfig Overlay", hideFlags = HideFlags.HideAndDontSave };
            // The mesh is rebuilt every frame.
            _mesh.MarkDynamic();
            return true;
        }

        private void Upload(FontAtlas atlas)
        {
            // The texture is recreated only when the atlas size changes. Otherwise its pixels are
            // overwritten in place.
            if (_texture == null || _texture.width != atlas.Width || _texture.height != atlas.Height)
            {
                if (_texture != null)
                    UnityEngine.Object.Destroy(_texture);
                // The last argument marks the data as linear, so the coverage bytes are sampled
                // without an sRGB decode.
                _texture = new Texture2D(atlas.Width, atlas.Height, TextureFormat.RGBA32, false, true)
                {
                    name = "ReConfig Font Atlas",
                    filterMode = FilterMode.Point, // the glyphs are rasterized to the pixel
                    wrapMode = TextureWrapMode.Clamp,
                    hideFlags = HideFlags.HideAndDontSave
                };
                _material.mainTexture = _texture;
            }
            int pixels = atlas.Width * atlas.Height;
            if (_rgba.Length != pixels * 4)
                _rgba = new byte[pixels * 4];
            byte[] src = atlas.Pixels;
            for (int y = 0; y < atlas.Height; y++)
            {
                int srcRow = y * atlas.Width;
                // Unity's textures read bottom-up.
                int dstRow = (atlas.Height - 1 - y) * atlas.Width * 4;
                for (int x = 0; x < atlas.Width; x++)
                {
                    // RGB is white so the vertex colour passes through unchanged, and only alpha
                    // carries the atlas coverage.
                    _rgba[dstRow++] = 255;
                    _rgba[dstRow++] = 255;
                    _rgba[dstRow++] = 255;
                    _rgba[dstRow++] = src[srcRow + x];
                }
            }
            // The array must be exactly Width * Height * 4 bytes for RGBA32, which the size check
            // above keeps.
            _texture.LoadRawTextureData(_rgba);
            _texture.Apply(false, false);
            _uploadedVersion = atlas.Version;
        }

        private static double SrgbToLinear(double c)
        {
            // sRGB decode: a linear segment up to 0.04045, and a 2.4 power curve above it.
            return c <= 0.04045 ? c / 12.92 : Math.Pow((c + 0.055) / 1.055, 2.4);
        }

        public void Render(DrawData dd)
        {
            // With no commands nothing is uploaded or resolved, so ColorSpaceStatus keeps its
            // initial text until something is drawn.
            if (_material == null || dd.Cmds.Count == 0)
                return;
            if (dd.Atlas.Version != _uploadedVersion || _texture == null)
                Upload(dd.Atlas);

            // Must run before the vertex loop, which reads _convertToLinear.
            ResolveColorSpace();

            _positions.Clear();
            _colors.Clear();
            _uvs.Clear();
            for (int i = 0; i < dd.VtxCount; i++)
            {
                DrawVert v = dd.Vtx[i];
                _positions.Add(new Vector3(v.X, v.Y, 0f));
                // V is flipped to match the bottom-up rows written by Upload.
                _uvs.Add(new Vector2(v.U, 1f - v.V));
                // RGB is the theme colour, and alpha is the glyph coverage or the per-vertex
                // opacity. RGB is converted to linear here only when the shader can't do it.
                uint col = v.Col;
                // Col packs R in the lowest byte, then G and B, with alpha in the top byte.
                byte r = (byte)(col & 0xFF), g = (byte)((col >> 8) & 0xFF), b = (byte)((col >> 16) & 0xFF);
                if (_convertToLinear)
                {
                    r = _toLinear[r];
                    g = _toLinear[g];
                    b = _toLinear[b];
                }
                _colors.Add(new Color32(r, g, b, (byte)(col >> 24)));
            }

            _mesh.Clear(true);
            // 16-bit indices reach only 65535 vertices. The switch to 32-bit comes a little
            // earlier, above 65000.
            _mesh.indexFormat = dd.VtxCount > 65000 ? IndexFormat.UInt32 : IndexFormat.UInt16;
            _mesh.SetVertices(_positions);
            _mesh.SetColors(_colors);
            _mesh.SetUVs(0, _uvs);
            // Must be set before SetTriangles addresses submesh c.
            _mesh.subMeshCount = dd.Cmds.Count;
            // Index lists only grow. They are reused across frames to avoid allocations.
            while (_indexLists.Count < dd.Cmds.Count)
                _indexLists.Add(new List<int>());
            for (int c = 0; c < dd.Cmds.Count; c++)
            {
                DrawCmd cmd = dd.Cmds[c];
                List<int> indices = _indexLists[c];
                indices.Clear();
                for (int i = cmd.IdxOffset; i < cmd.IdxOffset + cmd.IdxCount; i++)
                    indices.Add(dd.Idx[i]);
                // Bounds are not calculated because they are set right below. Base vertex 0 means
                // the indices refer to the whole vertex list.
                _mesh.SetTriangles(indices, c, false, 0);
            }
            // The vertices are in pixel space, so the bounds are kept wide.
            _mesh.bounds = new Bounds(Vector3.zero, new Vector3(100000f, 100000f, 1f));

            // Pixel space with y down. Each command is clipped by its own viewport and pixel
            // matrix. The full viewport and the matrices are restored afterwards.
            int sw = Screen.width, sh = Screen.height;
            GL.PushMatrix();
            try
            {
                for (int c = 0; c < dd.Cmds.Count; c++)
                {
                    RectF clip = dd.Cmds[c].Clip;
                    // The clip is rounded and clamped to the screen. A command whose clip ends up
                    // empty or off-screen is skipped.
                    float x0 = Mathf.Clamp(Mathf.Round(clip.X0), 0, sw);
                    float y0 = Mathf.Clamp(Mathf.Round(clip.Y0), 0, sh);
                    float x1 = Mathf.Clamp(Mathf.Round(clip.X1), 0, sw);
                    float y1 = Mathf.Clamp(Mathf.Round(clip.Y1), 0, sh);
                    if (x1 <= x0 || y1 <= y0)
                        continue;
                    // The GL viewport origin is bottom-left, so y is flipped. Example: sh = 1080
                    // and a clip from y 100 to 300 give viewport y 780 and height 200.
                    GL.Viewport(new Rect(x0, sh - y1, x1 - x0, y1 - y0));
                    // Bottom = y1 and top = y0 give y-down pixels covering exactly the clip, so
                    // the vertices keep their full-screen pixel positions.
                    GL.LoadPixelMatrix(x0, x1, y1, y0);
                    _material.SetPass(0);
                    Graphics.DrawMeshNow(_mesh, Matrix4x4.identity, c);
                }
            }
            finally
            {
                // Runs even if a draw throws, so later drawing sees the full screen again.
                GL.Viewport(new Rect(0, 0, sw, sh));
                GL.PopMatrix();
            }
        }

        /// <summary>Forget the measured answer (the test button in the settings), so the next
        /// frame measures again.</summary>
        public void Retest()
        {
            // Clearing both values makes the Auto check in ResolveColorSpace probe again.
            _probeEncodes = null;
            _probeNote = null;
        }

        private void ResolveColorSpace()
        {
            bool linear;
            string note;
            if (!_projectLinear)
            {
                // In a gamma project the colours are drawn as written.
                linear = false;
                note = "Gamma: the game renders in gamma space, so colours are drawn unchanged.";
            }
            else if (Requested == OverlayColorSpace.Gamma)
            {
                linear = false;
                note = "Gamma (chosen in the settings): colours are drawn unchanged.";
            }
            else if (Requested == OverlayColorSpace.Linear)
            {
                linear = true;
                note = "Linear (chosen in the settings): colours are converted to linear.";
            }
            else
            {
                // Automatic: measure once per screen size, and again when asked.
                if ((!_probeEncodes.HasValue && _probeNote == null)
                    || _probeWidth != Screen.width || _probeHeight != Screen.height)
                    Probe();
                // An inconclusive probe falls back to gamma.
                linear = _probeEncodes ?? false;
                note = (linear
                           ? "Linear (automatic): colours are converted to linear. "
                           : "Gamma (automatic): colours are drawn unchanged. ")
                       + _probeNote;
            }
            ColorSpaceStatus = note;
            // The status text is refreshed every call, but the material and the log are touched
            // only when the answer changes.
            if (_linearOutput == linear)
                return;

            _linearOutput = linear;
            if (_hasGammaFlag)
                _material.SetFloat(GammaFlag, linear ? 1f : 0f);
            // The shader flag and the CPU conversion never both apply, so colours are never
            // converted twice.
            _convertToLinear = linear && !_hasGammaFlag;
            _log?.LogInfo("Overlay colours: " + note);
        }

        /// <summary>Measure what the screen does with the bytes that are sent, using a readback.
        /// <para>
        /// Two mid-grey squares, one at the top and one at the bottom of the screen, are drawn
        /// with the overlay's shader and plain bytes. They are then read back into one small
        /// texture. A pixel of about 128 means the screen stores colours as written. A pixel of
        /// about 188 means the screen converts them as it stores them. The top square decides,
        /// and the bottom one is used when the top one is inconclusive.
        /// </para>
        /// </summary>
        private void Probe()
        {
            int width = Screen.width, height = Screen.height;
            _probeWidth = width;
            _probeHeight = height;
            // Cleared before the try, so a throw leaves no stale answer. The catch still sets the
            // note, which stops the retry.
            _probeEncodes = null;
            try
            {
                if (_probeMaterial == null)
                {
                    _probeMaterial = new Material(_material.shader)
                    {
                        name = "ReConfig Colour Test",
                        hideFlags = HideFlags.HideAndDontSave
                    };
                    _probeMaterial.SetInt("unity_GUIZTestMode", (int)CompareFunction.Always);
                    // Sampling the white texture gives an alpha of 255, so only the vertex
                    // colour reaches the screen.
                    _probeMaterial.mainTexture = Texture2D.whiteTexture;
                    // The probe always sends the plain bytes.
                    if (_hasGammaFlag)
                        _probeMaterial.SetFloat(GammaFlag, 0f);
                }
                // Rebuilt each probe because the second square's position depends on the screen
                // height.
                if (_probeMesh != null)
                    UnityEngine.Object.Destroy(_probeMesh);
                _probeMesh = MakeProbeMesh(height);
                if (_readback == null)
                    _readback = new Texture2D(ProbeSize * 2, ProbeSize, TextureFormat.RGBA32, false, true)
                    {
                        name = "ReConfig Colour Test",
                        hideFlags = HideFlags.HideAndDontSave
                    };

                GL.PushMatrix();
                try
                {
                    GL.Viewport(new Rect(0, 0, width, height));
                    // The same y-down pixel space that Render uses.
                    GL.LoadPixelMatrix(0f, width, height, 0f);
                    _probeMaterial.SetPass(0);
                    Graphics.DrawMeshNow(_probeMesh, Matrix4x4.identity);
                }
                finally
                {
                    GL.PopMatrix();
                }

                // ReadPixels reads from the active render target. The first rect fills readback
                // columns 0–3 and the second fills columns 4–7.
                _readback.ReadPixels(new Rect(0f, 0f, ProbeSize, ProbeSize), 0, 0, false);
                _readback.ReadPixels(new Rect(0f, height - ProbeSize, ProbeSize, ProbeSize), ProbeSize, 0, false);
                Color32[] p = _readback.GetPixels32();
                // Index 10 is row 1, column 2, and index 14 is row 1, column 6. Both are inside a
                // block, away from its edges.
                Color32 top = p[2 * ProbeSize + 2], bottom = p[2 * ProbeSize + 6];
                // The first sample decides. The second is used only when the first is
                // inconclusive.
                bool? encodes = Classify(top) ?? Classify(bottom);
                string note = "(test read " + Describe(top) + " / " + Describe(bottom) + " for "
                              + ProbeValue + ")";
                if (encodes.HasValue)
                {
                    _probeEncodes = encodes.Value;
                    _probeNote = (encodes.Value ? "The screen converts colours to sRGB as it stores them " : "The screen stores colours as written ") + note + ".";
                }
                else
                {
                    _probeNote = "The screen test was inconclusive " + note + ". If the overlay looks washed out, set ColorSpace to Linear.";
                    _log?.LogWarning("Overlay colours: " + _probeNote);
                }
            }
            catch (Exception ex)
            {
                _probeNote = "The screen couldn't be tested (" + ex.Message + "). If the overlay looks washed out, set ColorSpace to Linear.";
                _log?.LogWarning("Overlay colours: " + _probeNote);
            }
        }

        /// <summary>Compare a read-back probe pixel against the two values that 128 can produce.
        /// These are 128 as written, or about 188 when the screen converts it. Anything else,
        /// including a tinted pixel, is inconclusive.</summary>
        internal static bool? Classify(Color32 c)
        {
            // A channel spread above 12 means the pixel is tinted, so it is inconclusive.
            int hi = Math.Max(c.r, Math.Max(c.g, c.b)), lo = Math.Min(c.r, Math.Min(c.g, c.b));
            if (hi - lo > 12)
                return null;
            // Each band is ±20 around its expected value. The gap from 149 to 167 returns null.
            if (c.r >= 108 && c.r <= 148)
                return false; // ProbeValue, plus some headroom for rounding
            if (c.r >= 168 && c.r <= 208)
                return true; // about 188, ProbeValue taken as linear and encoded to sRGB
            return null;
        }

        private static string Describe(Color32 c)
        {
            if (c.r == c.g && c.g == c.b)
                return c.r.ToString();
            return c.r + "," + c.g + "," + c.b;
        }

        /// <summary>Two ProbeSize squares in pixel space (0,0 top-left), one at the top and one
        /// at the bottom of the screen. Their vertex colour is ProbeValue grey at full alpha,
        /// and they sample the middle of the texture.</summary>
        private static Mesh MakeProbeMesh(float height)
        {
            Mesh mesh = new Mesh { name = "ReConfig Colour Test", hideFlags = HideFlags.HideAndDontSave };
            mesh.SetVertices(new List<Vector3>
            {
                new Vector3(0, 0, 0), new Vector3(ProbeSize, 0, 0),
                new Vector3(ProbeSize, ProbeSize, 0), new Vector3(0, ProbeSize, 0),
                new Vector3(0, height - ProbeSize, 0), new Vector3(ProbeSize, height - ProbeSize, 0),
                new Vector3(ProbeSize, height, 0), new Vector3(0, height, 0)
            });
            Color32 grey = new Color32(ProbeValue, ProbeValue, ProbeValue, 255);
            mesh.SetColors(new List<Color32> { grey, grey, grey, grey, grey, grey, grey, grey });
            // UV in the middle of the texture, so the sample avoids the edges.
            Vector2 white = new Vector2(0.5f, 0.5f);
            mesh.SetUVs(0, new List<Vector2> { white, white, white, white, white, white, white, white });
            mesh.SetIndices(new[] { 0, 1, 2, 0, 2, 3, 4, 5, 6, 4, 6, 7 }, MeshTopology.Triangles, 0);
            mesh.bounds = new Bounds(Vector3.zero, new Vector3(100000f, 100000f, 1f));
            return mesh;
        }

        /// <summary>
        /// After this, _material is null and Render returns at once.
        /// </summary>
        public void Dispose()
        {
            if (_probeMesh != null)
                UnityEngine.Object.Destroy(_probeMesh);
            if (_probeMaterial != null)
                UnityEngine.Object.Destroy(_probeMaterial);
            if (_readback != null)
                UnityEngine.Object.Destroy(_readback);
            _probeMesh = null;
            _probeMaterial = null;
            _readback = null;
            if (_mesh != null)
                UnityEngine.Object.Destroy(_mesh);
            if (_texture != null)
                UnityEngine.Object.Destroy(_texture);
            if (_material != null)
                UnityEngine.Object.Destroy(_material);
            _mesh = null;
            _texture = null;
            _material = null;
        }
    }
}
