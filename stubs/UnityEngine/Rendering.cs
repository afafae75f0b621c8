// Stand-in for the Unity engine (not Unity's code): what the plug-in's renderer calls. There is no GPU
// here, so these stay plain: Mesh, Texture2D and Material keep what they are given, GL and Graphics
// draw nothing, and ReadPixels reads nothing.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4 }
    public enum FilterMode { Point = 0, Bilinear = 1, Trilinear = 2 }
    public enum TextureWrapMode { Repeat = 0, Clamp = 1 }
    public enum MeshTopology { Triangles = 0, Quads = 2, Lines = 3 }

    public sealed class Shader : Object
    {
        // Unity's built-in shaders that the plug-in may ask for
        private static readonly string[] BuiltIn = { "UI/Default", "GUI/Text Shader", "Sprites/Default" };

        public static Shader Find(string name)
        {
            return System.Array.IndexOf(BuiltIn, name) >= 0 ? new Shader { name = name } : null;
        }
    }

    public sealed class Material : Object
    {
        private readonly Dictionary<string, float> _values = new Dictionary<string, float>();

        public Material(Shader shader) { this.shader = shader; }

        public Shader shader { get; }
        public Texture mainTexture { get; set; }

        public void SetInt(string name, int value) { _values[name] = value; }
        public void SetFloat(string name, float value) { _values[name] = value; }
        /// <summary>
        /// This is true only for names given to SetInt or SetFloat on this material. Unity answers
        /// from the shader's declared properties, whatever has been set.
        /// </summary>
        public bool HasProperty(string name) { return _values.ContainsKey(name); }
        public bool SetPass(int pass) { return true; }
    }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public FilterMode filterMode { get; set; }
        public TextureWrapMode wrapMode { get; set; }
    }

    public sealed class Texture2D : Texture
    {
        private byte[] _data;

        /// <summary>
        /// The format, mipChain and linear arguments are ignored here, so unlike Unity's texture
        /// this one keeps no pixel format.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            this.width = width;
            this.height = height;
        }

        public static Texture2D whiteTexture { get; } = new Texture2D(4, 4, TextureFormat.RGBA32, false, false);

        public void LoadRawTextureData(byte[] data) { _data = (byte[])data.Clone(); }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps) { }
        /// <summary>
        /// This always gives an all-zero array of width × height, whatever LoadRawTextureData
        /// stored. Unity returns the texture's pixels.
        /// </summary>
        public Color32[] GetPixels32() { return new Color32[width * height]; }
    }

    public sealed class Mesh : Object
    {
        public readonly List<Vector3> Vertices = new List<Vector3>();
        public readonly List<Color32> Colors = new List<Color32>();
        public readonly List<Vector2> Uvs = new List<Vector2>();
        private readonly List<int[]> _subMeshes = new List<int[]>();

        public Rendering.IndexFormat indexFormat { get; set; }
        public Bounds bounds { get; set; }

        public int subMeshCount
        {
            get { return _subMeshes.Count; }
            set
            {
                while (_subMeshes.Count < value) _subMeshes.Add(new int[0]);
                if (_subMeshes.Count > value) _subMeshes.RemoveRange(value, _subMeshes.Count - value);
            }
        }

        public void MarkDynamic() { }

        public void Clear(bool keepVertexLayout)
        {
            Vertices.Clear();
            Colors.Clear();
            Uvs.Clear();
            _subMeshes.Clear();
        }

        public void SetVertices(List<Vector3> inVertices) { Vertices.Clear(); Vertices.AddRange(inVertices); }
        public void SetColors(List<Color32> inColors) { Colors.Clear(); Colors.AddRange(inColors); }
        /// <summary>
        /// The channel is ignored, so every call replaces one shared list. Unity keeps separate UVs
        /// per channel.
        /// </summary>
        public void SetUVs(int channel, List<Vector2> uvs) { Uvs.Clear(); Uvs.AddRange(uvs); }

        public void SetTriangles(List<int> triangles, int submesh, bool calculateBounds, int baseVertex)
        {
            // calculateBounds and baseVertex are ignored. Unity recalculates bounds when asked and
            // offsets the indices by baseVertex.
            _subMeshes[submesh] = triangles.ToArray();
        }

        public void SetIndices(int[] indices, MeshTopology topology, int submesh)
        {
            if (submesh >= _subMeshes.Count) subMeshCount = submesh + 1;
            _subMeshes[submesh] = (int[])indices.Clone();
        }
    }

    public static class GL
    {
        public static void PushMatrix() { }
        public static void PopMatrix() { }
        public static void Viewport(Rect pixelRect) { }
        public static void LoadPixelMatrix(float left, float right, float bottom, float top) { }
    }

    public static class Graphics
    {
        public static void DrawMeshNow(Mesh mesh, Matrix4x4 matrix) { }
        public static void DrawMeshNow(Mesh mesh, Matrix4x4 matrix, int materialIndex) { }
    }
}

namespace UnityEngine.Rendering
{
    public enum CompareFunction
    {
        Disabled = 0, Never = 1, Less = 2, Equal = 3, LessEqual = 4, Greater = 5, NotEqual = 6, GreaterEqual = 7,
        Always = 8,
    }

    public enum IndexFormat { UInt16 = 0, UInt32 = 1 }
}
