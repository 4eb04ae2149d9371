// Stand-in for Unity's textures, sprites, shaders and materials. A Texture2D keeps its pixels as raw
// bytes in its format (4 bytes a pixel for RGBA32, 16 for RGBAFloat), bottom row first like Unity;
// nothing is uploaded anywhere. Shader.Find knows a fixed set of the game's shaders, and a Material
// keeps its property values and keywords in dictionaries.
using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    /// <summary>
    /// Texture2D keeps its pixels in a byte buffer laid out by format, and GetPixel, SetPixel and
    /// the bulk calls go through Get and Set, which pick the byte layout for that format. Index
    /// wraps or clamps coordinates by wrapMode. Each pixel read or write first checks readability,
    /// and once Apply turns readability off nothing turns it back on. Shader.Find caches one Shader
    /// per known name. A Material chooses its main colour and texture property names from the
    /// properties its shader declares.
    /// </summary>
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, BGRA32 = 14, RFloat = 18, RGBAFloat = 20 }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum FilterMode { Point, Bilinear, Trilinear }
    [Flags] public enum MaterialGlobalIlluminationFlags { None = 0, RealtimeEmissive = 1, BakedEmissive = 2, EmissiveIsBlack = 4, AnyEmissive = 3 }

    public class Texture : Object
    {
        public int width { get; internal set; }
        public int height { get; internal set; }
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public int anisoLevel { get; set; } = 1;
    }

    public sealed class Texture2D : Texture
    {
        byte[] _raw;
        bool _readable = true;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            if (width <= 0 || height <= 0) throw new ArgumentException("Texture dimensions must be positive.");
            this.width = width;
            this.height = height;
            format = textureFormat;
            mipmapCount = mipChain ? 1 + (int)Math.Floor(Math.Log2(Math.Max(width, height))) : 1;
            _raw = new byte[width * height * BytesPerPixel(textureFormat)];
        }

        public TextureFormat format { get; }
        public int mipmapCount { get; }
        public bool isReadable => _readable;

        internal static int BytesPerPixel(TextureFormat f) => f switch
        {
            TextureFormat.Alpha8 => 1, TextureFormat.RGB24 => 3, TextureFormat.RFloat => 4, TextureFormat.RGBAFloat => 16,
            _ => 4,
        };

        void Readable()
        {
            if (!_readable) throw new InvalidOperationException("Texture '" + name + "' is not readable, the texture memory can not be accessed from scripts.");
        }

        int Index(int x, int y)
        {
            x = Wrap(x, width); y = Wrap(y, height);
            return y * width + x;
        }

        int Wrap(int v, int n) => wrapMode == TextureWrapMode.Clamp ? Math.Clamp(v, 0, n - 1) : ((v % n) + n) % n;

        static byte B(float f) => (byte)Math.Round(Math.Clamp(f, 0f, 1f) * 255f);

        Color Get(int i)
        {
            int o = i * BytesPerPixel(format);
            byte[] r = _raw;
            switch (format)
            {
                case TextureFormat.Alpha8: return new Color(1f, 1f, 1f, r[o] / 255f);
                case TextureFormat.RGB24: return new Color(r[o] / 255f, r[o + 1] / 255f, r[o + 2] / 255f, 1f);
                case TextureFormat.ARGB32: return new Color(r[o + 1] / 255f, r[o + 2] / 255f, r[o + 3] / 255f, r[o] / 255f);
                case TextureFormat.BGRA32: return new Color(r[o + 2] / 255f, r[o + 1] / 255f, r[o] / 255f, r[o + 3] / 255f);
                case TextureFormat.RFloat: return new Color(BitConverter.ToSingle(r, o), 0f, 0f, 1f);
                case TextureFormat.RGBAFloat:
                    return new Color(BitConverter.ToSingle(r, o), BitConverter.ToSingle(r, o + 4), BitConverter.ToSingle(r, o + 8), BitConverter.ToSingle(r, o + 12));
                default: return new Color(r[o] / 255f, r[o + 1] / 255f, r[o + 2] / 255f, r[o + 3] / 255f);
            }
        }

        void Set(int i, Color c)
        {
            int o = i * BytesPerPixel(format);
            byte[] r = _raw;
            switch (format)
            {
                case TextureFormat.Alpha8: r[o] = B(c.a); break;
                case TextureFormat.RGB24: r[o] = B(c.r); r[o + 1] = B(c.g); r[o + 2] = B(c.b); break;
                case TextureFormat.ARGB32: r[o] = B(c.a); r[o + 1] = B(c.r); r[o + 2] = B(c.g); r[o + 3] = B(c.b); break;
                case TextureFormat.BGRA32: r[o] = B(c.b); r[o + 1] = B(c.g); r[o + 2] = B(c.r); r[o + 3] = B(c.a); break;
                case TextureFormat.RFloat: BitConverter.TryWriteBytes(r.AsSpan(o), c.r); break;
                case TextureFormat.RGBAFloat:
                    BitConverter.TryWriteBytes(r.AsSpan(o), c.r); BitConverter.TryWriteBytes(r.AsSpan(o + 4), c.g);
                    BitConverter.TryWriteBytes(r.AsSpan(o + 8), c.b); BitConverter.TryWriteBytes(r.AsSpan(o + 12), c.a); break;
                default: r[o] = B(c.r); r[o + 1] = B(c.g); r[o + 2] = B(c.b); r[o + 3] = B(c.a); break;
            }
        }

        static Color ToColor(Color32 c) => new Color(c.r / 255f, c.g / 255f, c.b / 255f, c.a / 255f);
        static Color32 To32(Color c) => new Color32(B(c.r), B(c.g), B(c.b), B(c.a));

        public Color GetPixel(int x, int y) { Readable(); return Get(Index(x, y)); }
        public void SetPixel(int x, int y, Color color) { Readable(); Set(Index(x, y), color); }

        /// <summary>Every pixel, bottom row first.</summary>
        public Il2CppStructArray<Color32> GetPixels32()
        {
            Readable();
            var px = new Color32[width * height];
            if (format == TextureFormat.RGBA32)
                for (int i = 0, o = 0; i < px.Length; i++, o += 4) px[i] = new Color32(_raw[o], _raw[o + 1], _raw[o + 2], _raw[o + 3]);
            else
                for (int i = 0; i < px.Length; i++) px[i] = To32(Get(i));
            return px;
        }

        /// <summary>Sets every pixel from an array of width*height colours, bottom row first.</summary>
        public void SetPixels32(Il2CppStructArray<Color32> colors)
        {
            Readable();
            if (colors == null) throw new ArgumentNullException(nameof(colors));
            if (colors.Length < width * height) throw new ArgumentException("Array size must be at least width*height");
            int n = width * height;
            if (format == TextureFormat.RGBA32)
                for (int i = 0, o = 0; i < n; i++, o += 4) { Color32 c = colors[i]; _raw[o] = c.r; _raw[o + 1] = c.g; _raw[o + 2] = c.b; _raw[o + 3] = c.a; }
            else
                for (int i = 0; i < n; i++) Set(i, ToColor(colors[i]));
        }

        /// <summary>A copy of the pixel bytes as the format lays them out (the top mip level).</summary>
        public Il2CppStructArray<byte> GetRawTextureData() { Readable(); return (byte[])_raw.Clone(); }

        public void LoadRawTextureData(Il2CppStructArray<byte> data)
        {
            Readable();
            if (data == null || data.Length < _raw.Length) throw new InvalidOperationException("LoadRawTextureData: not enough data provided (will result in overread).");
            for (int i = 0; i < _raw.Length; i++) _raw[i] = data[i];
        }

        /// <summary>Reads pixels from the active render target into this texture; nothing is ever drawn there, so they are clear.</summary>
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps = true)
        {
            Readable();
            for (int y = 0; y < (int)source.height; y++)
                for (int x = 0; x < (int)source.width; x++)
                    if (destX + x < width && destY + y < height) Set((destY + y) * width + destX + x, new Color(0f, 0f, 0f, 0f));
        }

        public void Apply() => Apply(true, false);
        public void Apply(bool updateMipmaps) => Apply(updateMipmaps, false);
        /// <summary>
        /// Unity uploads the pixels to the GPU here and rebuilds mip levels when updateMipmaps is
        /// set. This stub ignores updateMipmaps and does nothing with the pixels; it only makes the
        /// texture unreadable when makeNoLongerReadable is true.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
        {
            Readable();
            if (makeNoLongerReadable) _readable = false;
        }
    }

    public sealed class RenderTexture : Texture
    {
        public RenderTexture(int width, int height, int depth) { this.width = width; this.height = height; this.depth = depth; }
        public int depth { get; set; }
        public int antiAliasing { get; set; } = 1;
        public bool IsCreated() => _created;
        bool _created;
        /// <summary>
        /// Only a flag is set and nothing is allocated, unlike Unity, which creates the texture on
        /// the GPU.
        /// </summary>
        public bool Create() { _created = true; return true; }
        public void Release() => _created = false;
        /// <summary>The render target that ReadPixels reads; null is the screen.</summary>
        public static RenderTexture active { get; set; }
    }

    public sealed class Sprite : Object
    {
        Sprite() { }
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        /// <summary>The pivot in pixels from the rect's bottom-left corner.</summary>
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => Create(texture, rect, pivot, 100f);

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
        {
            if (texture == null) throw new ArgumentNullException(nameof(texture));
            if (rect.x < 0 || rect.y < 0 || rect.xMax > texture.width || rect.yMax > texture.height)
                throw new ArgumentException("Could not create sprite: the rect lies outside the texture.");
            return new Sprite { texture = texture, rect = rect, pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height), pixelsPerUnit = pixelsPerUnit };
        }
    }

    public sealed class Shader : Object
    {
        /// <summary>The game's shaders that a mod can find by name, with the properties each declares and its queue.</summary>
        static readonly Dictionary<string, (int queue, string[] props)> s_Known = new Dictionary<string, (int, string[])>
        {
            ["Universal Render Pipeline/Lit"] = (2000, new[] { "_BaseMap", "_BaseColor", "_Cutoff", "_Smoothness", "_Metallic", "_MetallicGlossMap", "_SpecColor", "_BumpMap", "_OcclusionMap", "_EmissionColor", "_EmissionMap", "_Surface", "_Blend", "_AlphaClip", "_Cull", "_ZWrite", "_MainTex", "_Color", "_Glossiness", "_GlossMapScale" }),
            ["Universal Render Pipeline/Simple Lit"] = (2000, new[] { "_BaseMap", "_BaseColor", "_Cutoff", "_Smoothness", "_SpecColor", "_BumpMap", "_EmissionColor", "_EmissionMap", "_Surface", "_Blend", "_AlphaClip", "_Cull", "_ZWrite", "_MainTex", "_Color", "_Shininess" }),
            ["Universal Render Pipeline/Unlit"] = (2000, new[] { "_BaseMap", "_BaseColor", "_Cutoff", "_Surface", "_Blend", "_AlphaClip", "_Cull", "_ZWrite", "_MainTex", "_Color" }),
            ["Universal Render Pipeline/Particles/Unlit"] = (3000, new[] { "_BaseMap", "_BaseColor", "_Cutoff", "_EmissionColor", "_EmissionMap", "_Surface", "_Blend", "_AlphaClip", "_MainTex", "_Color" }),
            ["Standard"] = (2000, new[] { "_Color", "_MainTex", "_Cutoff", "_Glossiness", "_GlossMapScale", "_Metallic", "_MetallicGlossMap", "_BumpMap", "_OcclusionMap", "_EmissionColor", "_EmissionMap", "_Mode" }),
            ["Sprites/Default"] = (3000, new[] { "_MainTex", "_Color" }),
            ["UI/Default"] = (3000, new[] { "_MainTex", "_Color" }),
            ["Unlit/Texture"] = (2000, new[] { "_MainTex" }),
            ["Unlit/Color"] = (2000, new[] { "_Color" }),
            ["Hidden/InternalErrorShader"] = (2000, new string[0]),
        };
        static readonly Dictionary<string, Shader> s_Loaded = new Dictionary<string, Shader>();

        HashSet<string> _props;
        Shader() { }

        public int renderQueue { get; private set; }
        internal bool Has(string property) => _props.Contains(property);

        /// <summary>The loaded shader of that name, or null when the game has none.</summary>
        public static Shader Find(string name)
        {
            if (name == null || !s_Known.TryGetValue(name, out var info)) return null;
            if (s_Loaded.TryGetValue(name, out Shader s) && s != null) return s;
            s = new Shader { name = name, renderQueue = info.queue, _props = new HashSet<string>(info.props), hideFlags = HideFlags.DontUnloadUnusedAsset };
            return s_Loaded[name] = s;
        }

        internal static void Reset() => s_Loaded.Clear();
    }

    public class Material : Object
    {
        Dictionary<string, Color> _colors = new Dictionary<string, Color>();
        Dictionary<string, float> _floats = new Dictionary<string, float>();
        Dictionary<string, Texture> _textures = new Dictionary<string, Texture>();
        HashSet<string> _keywords = new HashSet<string>();
        int _queue = -1;

        public Material(Shader shader)
        {
            if (shader == null) throw new ArgumentNullException(nameof(shader), "Creating a material requires a non-null shader.");
            this.shader = shader;
        }

        public Material(Material source)
        {
            if (source == null) throw new ArgumentNullException(nameof(source));
            name = source.name;
            shader = source.shader;
            _colors = new Dictionary<string, Color>(source._colors);
            _floats = new Dictionary<string, float>(source._floats);
            _textures = new Dictionary<string, Texture>(source._textures);
            _keywords = new HashSet<string>(source._keywords);
            _queue = source._queue;
            globalIlluminationFlags = source.globalIlluminationFlags;
        }

        public Shader shader { get; set; }
        public int renderQueue { get => _queue >= 0 ? _queue : shader != null ? shader.renderQueue : 2000; set => _queue = value; }
        public MaterialGlobalIlluminationFlags globalIlluminationFlags { get; set; } = MaterialGlobalIlluminationFlags.EmissiveIsBlack;
        public string[] shaderKeywords => new List<string>(_keywords).ToArray();

        string MainColor => shader != null && shader.Has("_BaseColor") ? "_BaseColor" : "_Color";
        string MainTex => shader != null && shader.Has("_BaseMap") ? "_BaseMap" : "_MainTex";

        public Color color { get => GetColor(MainColor); set => SetColor(MainColor, value); }
        public Texture mainTexture { get => GetTexture(MainTex); set => SetTexture(MainTex, value); }

        public bool HasProperty(string name) => shader != null && shader.Has(name);

        public void SetColor(string name, Color value) => _colors[name] = value;
        /// <summary>
        /// A property that was never set gets a fixed default chosen by its name: white for
        /// _BaseColor and _Color, opaque black for _EmissionColor, and clear black for any other.
        /// Unity instead starts a material from the default values its shader declares.
        /// </summary>
        public Color GetColor(string name) => _colors.TryGetValue(name, out Color c) ? c
            : name == "_BaseColor" || name == "_Color" ? Color.white : new Color(0f, 0f, 0f, name == "_EmissionColor" ? 1f : 0f);
        public void SetFloat(string name, float value) => _floats[name] = value;
        /// <summary>
        /// An unset float is 0.5 for _Smoothness, _Glossiness and _Cutoff and 0 for any other.
        /// Unity takes these defaults from the shader instead.
        /// </summary>
        public float GetFloat(string name) => _floats.TryGetValue(name, out float f) ? f
            : name == "_Smoothness" || name == "_Glossiness" || name == "_Cutoff" ? 0.5f : 0f;
        public void SetTexture(string name, Texture value) => _textures[name] = value;
        public Texture GetTexture(string name) => _textures.TryGetValue(name, out Texture t) && t != null ? t : null;

        public void EnableKeyword(string keyword) => _keywords.Add(keyword);
        public void DisableKeyword(string keyword) => _keywords.Remove(keyword);
        public bool IsKeywordEnabled(string keyword) => _keywords.Contains(keyword);
    }
}
