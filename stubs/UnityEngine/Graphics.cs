// Stand-in for Unity's materials, textures, meshes, sprites, renderers, lights, cameras and scene
// lighting settings (UnityEngine.dll cannot be had here). Textures keep their pixels in memory;
// nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum TextureFormat
    {
        Alpha8, RGBA32, R16, DXT5, RHalf, RGHalf, RGBAHalf, RFloat, RGFloat, BC6H, BC4, BC5, R8, RG16, EAC_R
    }

    public enum TextureWrapMode { Repeat, Clamp }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum RenderTextureFormat { ARGB32 }
    public enum RenderTextureReadWrite { Default }
    public enum SpriteMeshType { FullRect }
    public enum LightType { Spot, Directional, Point }

    public class UnityException : Exception
    {
        public UnityException(string message) : base(message) { }
    }

    public class Shader : Object
    {
        internal static readonly Dictionary<string, Texture> Globals = new Dictionary<string, Texture>();

        /// <summary>
        /// Unlike Unity, where an unknown name gives null, this stub always returns a new shader
        /// under that name.
        /// </summary>
        public static Shader Find(string name) { return new Shader { name = name }; }

        public static Texture GetGlobalTexture(string name)
        {
            Texture t;
            Globals.TryGetValue(name, out t);
            return t;
        }

        public static void SetGlobalTexture(string name, Texture value) { Globals[name] = value; }
    }

    public class Material : Object
    {
        private readonly Dictionary<string, Color> _colors;
        private readonly Dictionary<string, Texture> _textures;

        public Material(Shader shader)
        {
            this.shader = shader;
            _colors = new Dictionary<string, Color>();
            _textures = new Dictionary<string, Texture>();
        }

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            _colors = new Dictionary<string, Color>(source._colors);
            _textures = new Dictionary<string, Texture>(source._textures);
        }

        public Shader shader { get; set; }
        /// <summary>
        /// Here a property exists only once it has been set, whereas Unity asks the shader, which
        /// lists its properties even when unset; GetTexturePropertyNames differs from Unity in the
        /// same way.
        /// </summary>
        public bool HasProperty(string name) { return _colors.ContainsKey(name) || _textures.ContainsKey(name); }

        public Color GetColor(string name)
        {
            Color c;
            _colors.TryGetValue(name, out c);
            return c;
        }

        public void SetColor(string name, Color value) { _colors[name] = value; }

        public Texture GetTexture(string name)
        {
            Texture t;
            _textures.TryGetValue(name, out t);
            return t;
        }

        public void SetTexture(string name, Texture value) { _textures[name] = value; }
        public string[] GetTexturePropertyNames() { return _textures.Keys.ToArray(); }
    }

    public class Texture : Object
    {
        internal Color32[] Pixels;

        public int width { get; protected set; }
        public int height { get; protected set; }
        public TextureWrapMode wrapModeU { get; set; }
        public TextureWrapMode wrapModeV { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public int anisoLevel { get; set; } = 1;
        public float mipMapBias { get; set; }

        internal void Allocate(int w, int h)
        {
            width = w;
            height = h;
            Pixels = new Color32[w * h];
        }
    }

    public class Texture2D : Texture
    {
        private bool _readable = true;

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            Allocate(width, height);
            format = textureFormat;
            mipmapCount = mipChain ? (int)Math.Log(Math.Max(Math.Max(width, height), 1), 2) + 1 : 1;
        }

        public TextureFormat format { get; private set; }
        public int mipmapCount { get; private set; }

        public Color32[] GetPixels32()
        {
            if (!_readable) throw new UnityException("Texture '" + name + "' is not readable");
            return (Color32[])Pixels.Clone();
        }

        public void SetPixels32(Color32[] colors)
        {
            if (!_readable) throw new UnityException("Texture '" + name + "' is not readable");
            // An array whose length does not match the texture is copied as far as it fits in this
            // stub, whereas Unity rejects it with an error.
            Array.Copy(colors, Pixels, Math.Min(colors.Length, Pixels.Length));
        }

        public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
        {
            if (makeNoLongerReadable) _readable = false;
        }

        /// <summary>
        /// Always DXT5 in this stub, whereas Unity picks DXT1 for a texture without alpha.
        /// </summary>
        public void Compress(bool highQuality) { format = TextureFormat.DXT5; }

        // Copies pixels out of RenderTexture.active.
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps)
        {
            // With no active render texture this stub fails on null, whereas Unity reads from the
            // screen.
            RenderTexture rt = RenderTexture.active;
            for (int y = 0; y < (int)source.height; y++)
                for (int x = 0; x < (int)source.width; x++)
                    Pixels[(destY + y) * width + destX + x] = rt.Pixels[((int)source.y + y) * rt.width + (int)source.x + x];
        }
    }

    public class RenderTexture : Texture
    {
        public static RenderTexture active { get; set; }

        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite)
        {
            RenderTexture rt = new RenderTexture();
            rt.Allocate(width, height);
            return rt;
        }

        public static void ReleaseTemporary(RenderTexture temp) { Destroy(temp); }
    }

    public static class Graphics
    {
        // Copies the source's pixels, readable or not.
        public static void Blit(Texture source, RenderTexture dest)
        {
            // Pixels are copied in array order without scaling, so a destination of another size
            // gets misaligned rows, whereas Unity scales the source to fill the destination.
            Array.Copy(source.Pixels, dest.Pixels, Math.Min(source.Pixels.Length, dest.Pixels.Length));
        }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Rect textureRect { get { return rect; } }
        public bool packed { get { return false; } }
        // In pixels, from the rect's corner.
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }
        public Vector4 border { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType, Vector4 border)
        {
            return new Sprite
            {
                texture = texture, rect = rect, pixelsPerUnit = pixelsPerUnit, border = border,
                pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height)
            };
        }
    }

    public class Mesh : Object
    {
        private Color32[] _colors = new Color32[0];

        public bool isReadable { get { return true; } }

        // Both ways the array is copied, as in Unity.
        public Color32[] colors32
        {
            get { return (Color32[])_colors.Clone(); }
            set { _colors = (Color32[])value.Clone(); }
        }
    }

    public class Renderer : Component
    {
        private Material[] _materials = new Material[0];

        public Material[] sharedMaterials
        {
            get { return (Material[])_materials.Clone(); }
            set { _materials = (Material[])value.Clone(); }
        }
    }

    public class MeshRenderer : Renderer { }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
    }

    public class SpriteRenderer : Renderer
    {
        public Color color { get; set; } = new Color(1f, 1f, 1f, 1f);
        public Sprite sprite { get; set; }
    }

    public class ParticleSystemRenderer : Renderer
    {
        public Material trailMaterial { get; set; }
    }

    public class Light : Behaviour
    {
        public Color color { get; set; } = new Color(1f, 1f, 1f, 1f);
        public LightType type { get; set; } = LightType.Point;
        public float intensity { get; set; } = 1f;
    }

    public class Camera : Behaviour
    {
        public Color backgroundColor { get; set; }

        // Enabled cameras of active GameObjects.
        public static Camera[] allCameras { get { return FindObjectsOfType<Camera>().Where(c => c.enabled).ToArray(); } }
    }

    public static class RenderSettings
    {
        public static Color ambientLight { get; set; }
        public static Color ambientSkyColor { get; set; }
        public static Color ambientEquatorColor { get; set; }
        public static Color ambientGroundColor { get; set; }
        public static bool fog { get; set; }
        public static Color fogColor { get; set; }
        public static Material skybox { get; set; }

        internal static void Reset()
        {
            ambientLight = ambientSkyColor = ambientEquatorColor = ambientGroundColor = fogColor = new Color();
            fog = false;
            skybox = null;
        }
    }

    public class LightmapData
    {
        public Texture2D lightmapColor { get; set; }
    }

    public static class LightmapSettings
    {
        private static LightmapData[] _lightmaps = new LightmapData[0];

        // The getter hands out a copy of the array, as Unity does.
        public static LightmapData[] lightmaps
        {
            get { return (LightmapData[])_lightmaps.Clone(); }
            set { _lightmaps = (LightmapData[])value.Clone(); }
        }
    }
}
