// Stand-in for the Unity engine (UnityEngine): renderers, materials, shaders, meshes, textures, sprites, camera, audio; nothing renders.
using System;
using System.Collections.Generic;
using System.Linq;
using StbImageSharp;

namespace UnityEngine
{
    public enum TextureFormat { RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }
    public enum RenderTextureFormat { ARGB32 = 0, Default = 7 }
    public enum RenderTextureReadWrite { Default, Linear, sRGB }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }

    public sealed class Shader : Object
    {
        static readonly Dictionary<string, Shader> shaders = new Dictionary<string, Shader>();
        internal readonly HashSet<string> properties;
        public int renderQueue { get; private set; }

        Shader(string name, int queue, string[] properties)
        {
            this.name = name;
            renderQueue = queue;
            this.properties = new HashSet<string>(properties);
        }

        static Shader()
        {
            Define("Standard", 2000, "_Color", "_MainTex", "_Cutoff", "_Glossiness", "_Metallic", "_BumpMap", "_EmissionColor");
            Define("Legacy Shaders/Transparent/Diffuse", 3000, "_Color", "_MainTex");
            Define("Unlit/Transparent", 3000, "_MainTex");
            Define("Sprites/Default", 3000, "_MainTex", "_Color");
        }

        /// <summary>The engine's built-in shaders: Find answers only these.</summary>
        static void Define(string name, int queue, params string[] properties) => shaders[name] = new Shader(name, queue, properties);
        public static Shader Find(string name) => shaders.TryGetValue(name, out Shader s) ? s : null;
    }

    public class Material : Object
    {
        Dictionary<string, object> values = new Dictionary<string, object>();
        int queue = -1;
        public Shader shader { get; set; }

        public Material(Shader shader)
        {
            this.shader = shader;
            name = "";
        }
        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            Copy(source);
        }

        public int renderQueue { get => queue >= 0 || shader == null ? queue : shader.renderQueue; set => queue = value; }
        /// <summary>
        /// Until _Color is set, this stub gives default(Color), which is all zeros. Unity instead
        /// gives the shader's default value, such as white for Standard.
        /// </summary>
        public Color color { get => Get<Color>("_Color"); set => values["_Color"] = value; }
        public Texture mainTexture { get => Get<Texture>("_MainTex"); set => values["_MainTex"] = value; }
        public bool HasProperty(string name) => shader != null && shader.properties.Contains(name);
        T Get<T>(string name) => values.TryGetValue(name, out object v) && v is T t ? t : default;

        void Copy(Material mat)
        {
            values = new Dictionary<string, object>(mat.values);
            queue = mat.queue;
        }

        internal override Object CloneAsset()
        {
            var copy = (Material)base.CloneAsset();
            copy.Copy(this);
            return copy;
        }
    }

    public class Mesh : Object
    {
        internal Vector3[] verts = new Vector3[0];
        internal int[] tris = new int[0];
        public Bounds bounds { get; private set; }
        /// <summary>
        /// Unity refuses triangle indices that point outside the vertex array and logs an error.
        /// This stub stores any indices, so a bad index only fails later, in MeshCollider's ray
        /// cast.
        /// </summary>
        public int[] triangles { get => (int[])tris.Clone(); set => tris = (int[])value.Clone(); }

        /// <summary>Setting the vertices recalculates the bounds.</summary>
        public Vector3[] vertices
        {
            get => (Vector3[])verts.Clone();
            set
            {
                verts = (Vector3[])value.Clone();
                var b = new Bounds(verts.Length > 0 ? verts[0] : Vector3.zero, Vector3.zero);
                foreach (Vector3 v in verts)
                    b.Encapsulate(v);
                bounds = b;
            }
        }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }

    public class Renderer : Component
    {
        Material[] shared = new Material[0];
        bool on = true;
        public bool enabled { get => on; set => on = value; }
        public Material sharedMaterial { get => shared.FirstOrDefault(); set => sharedMaterials = new[] { value }; }
        public Material[] sharedMaterials { get => (Material[])shared.Clone(); set => shared = (Material[])value.Clone(); }
    }

    public class MeshRenderer : Renderer { }
    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh;
    }
    public class ParticleSystemRenderer : Renderer { }
    public class TrailRenderer : Renderer { }

    public class LineRenderer : Renderer
    {
        Vector3[] points = new Vector3[0];
        public bool useWorldSpace = true, loop;
        public float widthMultiplier = 1f;
        public int positionCount { get => points.Length; set => Array.Resize(ref points, value); }
        public void SetPosition(int index, Vector3 position) => points[index] = position;
        public Vector3 GetPosition(int index) => points[index];
    }

    public class Texture : Object
    {
        internal Color32[] gpu = new Color32[0];
        public int width { get; protected set; }
        public int height { get; protected set; }
        public FilterMode filterMode = FilterMode.Bilinear;
        public TextureWrapMode wrapMode;
        public int anisoLevel = 1;

        /// <summary>The GPU copy sampled at the centre of pixel (x, y) of a w x h target (point sampling).</summary>
        internal Color32 Sample(int x, int y, int w, int h) =>
            gpu.Length == 0 ? default : gpu[Math.Min(height - 1, (int)((y + 0.5f) * height / h)) * width + Math.Min(width - 1, (int)((x + 0.5f) * width / w))];
    }

    /// <summary>A texture with a CPU copy (pixels, while readable) and the uploaded copy (Apply) that Blit reads.</summary>
    public class Texture2D : Texture
    {
        internal Color32[] cpu;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }
        /// <summary>
        /// The format, mipChain and linear arguments are ignored here: every texture holds one
        /// Color32 per pixel, with no mip levels, and starts as all zeros.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            this.width = width;
            this.height = height;
            cpu = new Color32[width * height];
            gpu = new Color32[width * height];
        }

        Color32[] Readable => cpu ?? throw new UnityException($"Texture '{name}' is not readable, the texture memory can not be accessed from scripts.");
        public Color32[] GetPixels32() => (Color32[])Readable.Clone();
        public void SetPixels32(Color32[] colors)
        {
            if (colors.Length != Readable.Length)
                throw new UnityException("SetPixels32 called with invalid number of pixels in the array");
            cpu = (Color32[])colors.Clone();
        }

        public void Apply() => Apply(true, false);
        /// <summary>
        /// updateMipmaps is ignored because this stub keeps no mip levels. Only
        /// makeNoLongerReadable has an effect.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
        {
            gpu = (Color32[])Readable.Clone();
            if (makeNoLongerReadable)
                cpu = null;
        }

        /// <summary>Copies a rect of the active render texture into the CPU pixels at (destX, destY).</summary>
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps = true)
        {
            // When no render texture is active, Unity reads from the screen. Here every copied
            // pixel becomes default(Color32) instead.
            RenderTexture from = RenderTexture.active;
            Color32[] to = Readable;
            for (int y = 0; y < (int)source.height; y++)
                for (int x = 0; x < (int)source.width; x++)
                {
                    int sx = (int)source.x + x, sy = (int)source.y + y, dx = destX + x, dy = destY + y;
                    if (dx < 0 || dy < 0 || dx >= width || dy >= height)
                        continue;
                    to[dy * width + dx] = from != null && sx >= 0 && sy >= 0 && sx < from.width && sy < from.height ? from.gpu[sy * from.width + sx] : default;
                }
        }

        internal void Load(int w, int h, Color32[] pixels, bool markNonReadable)
        {
            width = w;
            height = h;
            gpu = pixels;
            cpu = markNonReadable ? null : (Color32[])pixels.Clone();
        }
    }

    public class RenderTexture : Texture
    {
        public static RenderTexture active { get; set; }

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format = RenderTextureFormat.Default)
        {
            this.width = width;
            this.height = height;
            gpu = new Color32[width * height];
        }

        /// <summary>
        /// Unlike Unity's pool, each call allocates a new texture, and depthBuffer, format and
        /// readWrite have no effect.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer = 0, RenderTextureFormat format = RenderTextureFormat.Default, RenderTextureReadWrite readWrite = RenderTextureReadWrite.Default) =>
            new RenderTexture(width, height, depthBuffer, format);
        public static void ReleaseTemporary(RenderTexture temp) => temp.destroyed = true;
    }

    public static class Graphics
    {
        /// <summary>Draws the source's uploaded pixels over the whole destination (stretched, point sampled).</summary>
        public static void Blit(Texture source, RenderTexture dest)
        {
            // The source's filterMode and wrapMode are ignored here, whereas Unity samples with
            // the texture's own filter settings.
            for (int y = 0; y < dest.height; y++)
                for (int x = 0; x < dest.width; x++)
                    dest.gpu[y * dest.width + x] = source.Sample(x, y, dest.width, dest.height);
        }
    }

    public static class ImageConversion
    {
        /// <summary>Decodes an image (StbImageSharp) into the texture, resizing it.</summary>
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable = false)
        {
            try
            {
                ImageResult image = ImageResult.FromMemory(data, ColorComponents.RedGreenBlueAlpha);
                int w = image.Width, h = image.Height;
                var pixels = new Color32[w * h];
                for (int y = 0; y < h; y++)
                    for (int x = 0; x < w; x++)
                    {
                        int s = (y * w + x) * 4;
                        pixels[(h - 1 - y) * w + x] = new Color32(image.Data[s], image.Data[s + 1], image.Data[s + 2], image.Data[s + 3]);
                    }
                tex.Load(w, h, pixels, markNonReadable);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Rect textureRect => rect;
        public Vector2 textureRectOffset => Vector2.zero;
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f) =>
            new Sprite { texture = texture, rect = rect, pivot = Vector2.Scale(pivot, rect.size), pixelsPerUnit = pixelsPerUnit, name = texture.name };
    }

    public class Camera : Behaviour { }

    public sealed class AudioClip : Object
    {
        /// <summary>
        /// Only the name is kept: lengthSamples, channels, frequency and stream are ignored,
        /// whereas a Unity clip reports its samples, channels and frequency.
        /// </summary>
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) => new AudioClip { name = name };
    }

    /// <summary>Plays nothing: remembers that its clip was played.</summary>
    public class AudioSource : Behaviour
    {
        public AudioClip clip;
        public bool playOnAwake = true;
        public bool isPlaying { get; private set; }
        public void Play() => isPlaying = clip != null;
    }
}
