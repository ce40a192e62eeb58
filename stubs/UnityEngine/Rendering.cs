// Stand-in for UnityEngine so the plug-in can run here: textures, sprites, shaders, materials, renderers, lights, cameras (data only, nothing is drawn).
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum TextureFormat
    {
        Alpha8 = 1,
        RGB24 = 3,
        RGBA32 = 4,
        ARGB32 = 5,
        DXT1 = 10,
        DXT5 = 12
    }

    public enum TextureWrapMode
    {
        Repeat,
        Clamp,
        Mirror,
        MirrorOnce
    }

    public enum RenderTextureFormat
    {
        ARGB32 = 0,
        Default = 7
    }

    public class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public TextureWrapMode wrapMode { get; set; }
    }

    public class Texture2D : Texture
    {
        internal Color[] pixels;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true)
        {
        }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            format = textureFormat;
            Resize(width, height);
        }

        public TextureFormat format { get; private set; }

        internal void Resize(int w, int h)
        {
            width = Math.Max(1, w);
            height = Math.Max(1, h);
            pixels = new Color[width * height];
        }

        public void SetPixel(int x, int y, Color color)
        {
            if (x >= 0 && y >= 0 && x < width && y < height)
            {
                pixels[y * width + x] = color;
            }
        }

        /// <summary>
        /// Out-of-range coordinates are always clamped here, while Unity clamps or repeats them
        /// according to wrapMode.
        /// </summary>
        public Color GetPixel(int x, int y)
        {
            return pixels[Math.Clamp(y, 0, height - 1) * width + Math.Clamp(x, 0, width - 1)];
        }

        public void SetPixels(Color[] colors)
        {
            Array.Copy(colors, pixels, Math.Min(colors.Length, pixels.Length));
        }

        public Color[] GetPixels()
        {
            return (Color[])pixels.Clone();
        }

        /// <summary>
        /// Both Apply overloads do nothing here, because pixels are read straight from the array;
        /// Unity uploads the changes to the GPU.
        /// </summary>
        public void Apply()
        {
        }

        public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
        {
        }

        public void ReadPixels(Rect source, int destX, int destY)
        {
            RenderTexture rt = RenderTexture.active;
            for (int y = 0; y < (int)source.height; y++)
            {
                for (int x = 0; x < (int)source.width; x++)
                {
                    Color c = rt != null && rt.pixels != null && x + (int)source.x < rt.width && y + (int)source.y < rt.height ? rt.pixels[(y + (int)source.y) * rt.width + x + (int)source.x] : Color.clear;
                    SetPixel(destX + x, destY + y, c);
                }
            }
        }

        internal override void OnCloned()
        {
            pixels = (Color[])pixels.Clone();
        }
    }

    public class RenderTexture : Texture
    {
        internal Color[] pixels;

        public RenderTexture(int width, int height, int depth)
        {
            this.width = width;
            this.height = height;
        }

        public static RenderTexture active { get; set; }

        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format)
        {
            return new RenderTexture(width, height, depthBuffer);
        }

        public static void ReleaseTemporary(RenderTexture temp)
        {
            temp.destroyed = true;
        }
    }

    public static class Graphics
    {
        /// <summary>
        /// Each destination pixel copies the nearest source pixel on the CPU. A source that is not
        /// a Texture2D gives transparent black everywhere, whereas Unity copies any texture on the
        /// GPU.
        /// </summary>
        public static void Blit(Texture source, RenderTexture dest)
        {
            Texture2D t = source as Texture2D;
            dest.pixels = new Color[dest.width * dest.height];
            for (int y = 0; y < dest.height; y++)
            {
                for (int x = 0; x < dest.width; x++)
                {
                    dest.pixels[y * dest.width + x] = t == null ? Color.clear : t.GetPixel(x * t.width / dest.width, y * t.height / dest.height);
                }
            }
        }
    }

    public static class ImageConversion
    {
        public static bool LoadImage(this Texture2D tex, byte[] data)
        {
            return LoadImage(tex, data, false);
        }

        /// <summary>
        /// Nothing is decoded here. A PNG takes its width and height from its header, a JPEG gets a
        /// fixed 8 by 8, and every pixel is set to white; Unity decodes the actual image.
        /// </summary>
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable)
        {
            if (data == null || data.Length < 24)
            {
                return false;
            }
            if (data[0] == 0x89 && data[1] == (byte)'P' && data[2] == (byte)'N' && data[3] == (byte)'G')
            {
                int w = (data[16] << 24) | (data[17] << 16) | (data[18] << 8) | data[19];
                int h = (data[20] << 24) | (data[21] << 16) | (data[22] << 8) | data[23];
                tex.Resize(w, h);
            }
            else if (data[0] == 0xFF && data[1] == 0xD8)
            {
                tex.Resize(8, 8);
            }
            else
            {
                return false;
            }
            Array.Fill(tex.pixels, Color.white);
            return true;
        }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Vector2 pivot { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot)
        {
            return Create(texture, rect, pivot, 100f);
        }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
        {
            return new Sprite { texture = texture, pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height), name = texture?.name ?? "" };
        }
    }

    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, Shader> shaders = new Dictionary<string, Shader>();
        private static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
        internal readonly List<(string name, ShaderPropertyType type)> properties = new List<(string, ShaderPropertyType)>
        {
            ("_Color", ShaderPropertyType.Color),
            ("_MainTex", ShaderPropertyType.Texture),
            ("_EmissionColor", ShaderPropertyType.Color)
        };

        /// <summary>
        /// An unknown name makes a new shader instead of giving null as Unity does, and every
        /// shader here lists the same three properties.
        /// </summary>
        public static Shader Find(string name)
        {
            if (!shaders.TryGetValue(name, out Shader s) || !s)
            {
                s = shaders[name] = new Shader { name = name };
            }
            return s;
        }

        public static int PropertyToID(string name)
        {
            if (!ids.TryGetValue(name, out int id))
            {
                id = ids[name] = ids.Count + 1;
            }
            return id;
        }

        internal static string NameOf(int id)
        {
            return ids.FirstOrDefault(kv => kv.Value == id).Key ?? "";
        }

        public int GetPropertyCount() => properties.Count;
        public string GetPropertyName(int propertyIndex) => properties[propertyIndex].name;
        public ShaderPropertyType GetPropertyType(int propertyIndex) => properties[propertyIndex].type;
    }

    [Flags]
    public enum MaterialGlobalIlluminationFlags
    {
        None = 0,
        RealtimeEmissive = 1,
        BakedEmissive = 2,
        EmissiveIsBlack = 4
    }

    public class Material : Object
    {
        private Dictionary<string, object> props = new Dictionary<string, object>();

        public Material(Shader shader)
        {
            this.shader = shader;
            name = shader != null ? shader.name : "";
        }

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            props = new Dictionary<string, object>(source.props);
            shaderKeywords = (string[])source.shaderKeywords.Clone();
            renderQueue = source.renderQueue;
        }

        public Shader shader { get; set; }
        public int renderQueue { get; set; } = 2000;
        public string[] shaderKeywords { get; set; } = new string[0];
        public bool enableInstancing { get; set; }
        public bool doubleSidedGI { get; set; }
        public MaterialGlobalIlluminationFlags globalIlluminationFlags { get; set; } = MaterialGlobalIlluminationFlags.EmissiveIsBlack;

        public Color color
        {
            get { return GetColor("_Color"); }
            set { SetColor("_Color", value); }
        }

        public Texture mainTexture
        {
            get { return GetTexture("_MainTex"); }
            set { SetTexture("_MainTex", value); }
        }

        private T Get<T>(string key, T fallback) => props.TryGetValue(key, out object v) && v is T t ? t : fallback;

        /// <summary>
        /// This is also true for any name already set on this material, even if its shader lacks
        /// it; Unity checks the shader only.
        /// </summary>
        public bool HasProperty(string name) => props.ContainsKey(name) || (shader != null && shader.properties.Any(p => p.name == name));
        public bool HasProperty(int nameID) => HasProperty(Shader.NameOf(nameID));
        public Color GetColor(string name) => Get(name, name == "_Color" ? Color.white : Color.clear);
        public Color GetColor(int nameID) => GetColor(Shader.NameOf(nameID));
        public void SetColor(string name, Color value) => props[name] = value;
        public void SetColor(int nameID, Color value) => SetColor(Shader.NameOf(nameID), value);
        public float GetFloat(string name) => Get(name, 0f);
        public float GetFloat(int nameID) => GetFloat(Shader.NameOf(nameID));
        public void SetFloat(string name, float value) => props[name] = value;
        public void SetFloat(int nameID, float value) => SetFloat(Shader.NameOf(nameID), value);
        public Vector4 GetVector(string name) => Get(name, Vector4.zero);
        public Texture GetTexture(string name) => Get<Texture>(name, null);
        public Texture GetTexture(int nameID) => GetTexture(Shader.NameOf(nameID));
        public void SetTexture(string name, Texture value) => props[name] = value;
        public void SetTexture(int nameID, Texture value) => SetTexture(Shader.NameOf(nameID), value);
        /// <summary>
        /// No setter here stores a Vector2, so scale is always one and offset always zero; Unity
        /// returns the values stored for the texture.
        /// </summary>
        public Vector2 GetTextureScale(string name) => Get(name + "_ST.scale", Vector2.one);
        public Vector2 GetTextureOffset(string name) => Get(name + "_ST.offset", Vector2.zero);

        public string[] GetTexturePropertyNames()
        {
            IEnumerable<string> fromShader = shader == null ? Enumerable.Empty<string>() : shader.properties.Where(p => p.type == ShaderPropertyType.Texture).Select(p => p.name);
            return fromShader.Concat(props.Where(kv => kv.Value is Texture).Select(kv => kv.Key)).Distinct().ToArray();
        }

        internal override void OnCloned()
        {
            props = new Dictionary<string, object>(props);
            shaderKeywords = (string[])shaderKeywords.Clone();
        }
    }

    public class Mesh : Object
    {
        public int subMeshCount { get; set; } = 1;
        public Bounds bounds { get; set; } = new Bounds(Vector3.zero, Vector3.one);
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }

        public Mesh mesh
        {
            get { return sharedMesh; }
            set { sharedMesh = value; }
        }
    }

    public class Renderer : Component
    {
        private Material[] mats = new Material[0];
        private bool instanced;

        public bool enabled { get; set; } = true;
        /// <summary>
        /// This is true whenever the renderer is enabled and active, while Unity reports whether
        /// any camera sees the renderer.
        /// </summary>
        public bool isVisible => enabled && gameObject.activeInHierarchy;
        /// <summary>
        /// These bounds come only from the transform's position and lossy scale, with no mesh
        /// involved; Unity gives the world bounds of what is drawn.
        /// </summary>
        public Bounds bounds => new Bounds(transform.position, transform.lossyScale);

        public Material[] sharedMaterials
        {
            get { return (Material[])mats.Clone(); }
            set { mats = value == null ? new Material[0] : (Material[])value.Clone(); instanced = false; }
        }

        public Material sharedMaterial
        {
            get { return mats.Length > 0 ? mats[0] : null; }
            set { if (mats.Length == 0) { mats = new Material[1]; } mats[0] = value; }
        }

        public Material[] materials
        {
            get
            {
                if (!instanced)
                {
                    mats = mats.Select(m => m ? new Material(m) { name = m.name + " (Instance)" } : m).ToArray();
                    instanced = true;
                }
                return (Material[])mats.Clone();
            }
            set
            {
                sharedMaterials = value;
                instanced = true;
            }
        }

        public Material material
        {
            get { return materials.FirstOrDefault(); }
            set { sharedMaterial = value; instanced = true; }
        }

        internal override void OnCloned()
        {
            mats = (Material[])mats.Clone();
            instanced = false;
        }
    }

    public class MeshRenderer : Renderer
    {
    }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        public Transform rootBone { get; set; }
        public Transform[] bones { get; set; } = new Transform[0];
    }

    public class SpriteRenderer : Renderer
    {
        public Sprite sprite { get; set; }
        public Color color { get; set; } = Color.white;
    }

    public class LineRenderer : Renderer
    {
        public bool useWorldSpace { get; set; } = true;
    }

    public class TrailRenderer : Renderer
    {
        public float time { get; set; } = 5f;
        public bool emitting { get; set; } = true;
    }

    public enum LightType
    {
        Spot,
        Directional,
        Point,
        Area
    }

    public enum LightShadows
    {
        None,
        Hard,
        Soft
    }

    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public LightShadows shadows { get; set; }
    }

    public class Camera : Behaviour
    {
        public static Camera main => Object.FindObjectsOfType<Camera>().FirstOrDefault(c => c.tag == "MainCamera");
    }

    public static class RenderSettings
    {
        public static Light sun { get; set; }
        public static Material skybox { get; set; }
        public static float reflectionIntensity { get; set; } = 1f;
        public static bool fog { get; set; }
        public static Color fogColor { get; set; } = Color.gray;
        public static AmbientMode ambientMode { get; set; } = AmbientMode.Skybox;
        public static Color ambientLight { get; set; } = Color.gray;
        public static Color ambientSkyColor { get; set; } = Color.gray;
        public static Color ambientEquatorColor { get; set; } = Color.gray;
        public static Color ambientGroundColor { get; set; } = Color.gray;
        public static float ambientIntensity { get; set; } = 1f;
    }

    public struct GradientColorKey
    {
        public Color color;
        public float time;

        public GradientColorKey(Color col, float time)
        {
            color = col;
            this.time = time;
        }
    }

    public struct GradientAlphaKey
    {
        public float alpha;
        public float time;

        public GradientAlphaKey(float alpha, float time)
        {
            this.alpha = alpha;
            this.time = time;
        }
    }

    public class Gradient
    {
        public GradientColorKey[] colorKeys { get; set; } = { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
        public GradientAlphaKey[] alphaKeys { get; set; } = { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };

        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            this.colorKeys = colorKeys;
            this.alphaKeys = alphaKeys;
        }
    }

    public class AnimationCurve
    {
    }
}

namespace UnityEngine.Rendering
{
    public enum ShaderPropertyType
    {
        Color,
        Vector,
        Float,
        Range,
        Texture
    }

    public enum AmbientMode
    {
        Skybox = 0,
        Trilight = 1,
        Flat = 3,
        Custom = 4
    }
}
