// Stand-in for UnityEngine's rendering types (Renderer, MeshRenderer, LineRenderer, Material, Shader, Texture2D,
// MaterialPropertyBlock, Mesh, MeshFilter) and Gizmos: plain state that a host can read back. Nothing is drawn.
using System.Collections.Generic;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On }
}

namespace UnityEngine
{
    public enum TextureFormat { RGBA32 }
    public enum FilterMode { Point, Bilinear }
    public enum TextureWrapMode { Repeat, Clamp }

    public class Shader : Object
    {
        /// <summary>
        /// Any name gives a new shader here; Unity's Shader.Find returns null when no shader of
        /// that name exists.
        /// </summary>
        public static Shader Find(string name) { return new Shader { name = name }; }
    }

    public class Texture : Object { }

    public class Texture2D : Texture
    {
        Color32[] m_pixels;
        public FilterMode filterMode;
        public TextureWrapMode wrapMode;

        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            // The format and mipChain arguments are ignored.
            m_pixels = new Color32[width * height];
        }

        public void SetPixels32(Color32[] colors) { m_pixels = (Color32[])colors.Clone(); }
        public Color32[] GetPixels32() { return (Color32[])m_pixels.Clone(); }
        /// <summary>
        /// Apply does nothing here; in Unity it uploads the pixel data to the GPU.
        /// </summary>
        public void Apply(bool updateMipmaps) { }
    }

    /// <summary>Every material has the two properties of the engine's default shader, _MainTex and _Color.</summary>
    public class Material : Object
    {
        public Shader shader;
        public Texture mainTexture;
        public Color color = Color.white;

        public Material(Shader shader) { this.shader = shader; name = shader != null ? shader.name : ""; }

        public Material(Material source)
        {
            shader = source.shader;
            mainTexture = source.mainTexture;
            color = source.color;
            name = source.name + " (Instance)";
        }

        public bool HasProperty(string propertyName) { return propertyName == "_MainTex" || propertyName == "_Color"; }
    }

    public class MaterialPropertyBlock
    {
        internal readonly Dictionary<string, float> m_floats = new Dictionary<string, float>();
        public void SetFloat(string name, float value) { m_floats[name] = value; }
        public float GetFloat(string name) { return m_floats.TryGetValue(name, out float v) ? v : 0f; }
    }

    public class Renderer : Component
    {
        public bool enabled = true;
        public Material sharedMaterial;
        public Rendering.ShadowCastingMode shadowCastingMode;
        public bool receiveShadows = true;
        bool m_ownMaterial;
        readonly MaterialPropertyBlock m_block = new MaterialPropertyBlock();

        /// <summary>This renderer's own instance of its material, made on first use.</summary>
        public Material material
        {
            get
            {
                if (!m_ownMaterial && sharedMaterial != null) { sharedMaterial = new Material(sharedMaterial); m_ownMaterial = true; }
                return sharedMaterial;
            }
            set
            {
                sharedMaterial = value != null ? new Material(value) : null;
                m_ownMaterial = value != null;
            }
        }

        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            // Values are merged into what the renderer already holds, whereas Unity's
            // SetPropertyBlock replaces the renderer's block, so keys left out of a later block
            // stay here but not in Unity.
            foreach (KeyValuePair<string, float> p in properties.m_floats) { m_block.m_floats[p.Key] = p.Value; }
        }

        public void GetPropertyBlock(MaterialPropertyBlock dest)
        {
            foreach (KeyValuePair<string, float> p in m_block.m_floats) { dest.m_floats[p.Key] = p.Value; }
        }
    }

    public class MeshRenderer : Renderer { }

    public class LineRenderer : Renderer
    {
        Vector3[] m_positions = new Vector3[2];
        public bool useWorldSpace = true;
        public float startWidth, endWidth;
        public Color startColor, endColor;

        public int positionCount
        {
            get { return m_positions.Length; }
            set { System.Array.Resize(ref m_positions, value); }
        }

        public void SetPosition(int index, Vector3 position) { m_positions[index] = position; }
        public Vector3 GetPosition(int index) { return m_positions[index]; }
    }

    public class Mesh : Object
    {
        public Bounds bounds;
    }

    public class MeshFilter : Component
    {
        public Mesh mesh;
    }

    /// <summary>Keeps every shape asked for, with the colour set at the time, for a host to read.</summary>
    public static class Gizmos
    {
        public record Shape(string Kind, Vector3 A, Vector3 B, float Radius, Color Color);

        public static readonly List<Shape> Drawn = new List<Shape>();
        public static Color color = Color.white;

        public static void DrawWireSphere(Vector3 center, float radius) { Drawn.Add(new Shape("WireSphere", center, center, radius, color)); }
        public static void DrawLine(Vector3 from, Vector3 to) { Drawn.Add(new Shape("Line", from, to, 0f, color)); }
        public static void DrawWireCube(Vector3 center, Vector3 size) { Drawn.Add(new Shape("WireCube", center, size, 0f, color)); }
    }
}
