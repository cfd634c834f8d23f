// Stand-in for Unity's textures (not the real engine): CPU pixel stores for Texture2D, RenderTexture and Texture3D, with Unity's bottom-up rows and per-format precision.
using System;
using System.Collections.Generic;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum TextureFormat { RGB24 = 3, RGBA32 = 4, ARGB32 = 5, RGBAHalf = 17, RGBAFloat = 20 }
    public enum RenderTextureFormat { ARGB32 = 0, ARGBHalf = 2, Default = 7, ARGBFloat = 11 }
    public enum RenderTextureReadWrite { Default = 0, Linear = 1, sRGB = 2 }
    public enum TextureWrapMode { Repeat = 0, Clamp = 1 }
    public enum FilterMode { Point = 0, Bilinear = 1, Trilinear = 2 }

    internal enum PixelPrecision { Byte, Half, Float }

    /// <summary>Pixels of one surface, row 0 at the bottom as in Unity. Values are rounded to the format's precision when stored.</summary>
    internal sealed class PixelStore
    {
        public readonly int width, height;
        public readonly Color[] data;
        readonly PixelPrecision m_Precision;
        readonly bool m_Alpha;

        public PixelStore(int width, int height, PixelPrecision precision, bool alpha)
        {
            this.width = Math.Max(1, width); this.height = Math.Max(1, height);
            m_Precision = precision; m_Alpha = alpha;
            data = new Color[this.width * this.height];
            if (!alpha) Array.Fill(data, new Color(0f, 0f, 0f, 1f));
        }

        float Round(float v) => m_Precision == PixelPrecision.Byte ? (float)Math.Round(Mathf.Clamp01(v) * 255f) / 255f
            : m_Precision == PixelPrecision.Half ? (float)(Half)v : v;

        /// <summary>The colour as this surface keeps it (a format without alpha reads back alpha 1).</summary>
        public Color Store(Color c) => new Color(Round(c.r), Round(c.g), Round(c.b), m_Alpha ? Round(c.a) : 1f);

        public void Set(int x, int y, Color c) => data[y * width + x] = Store(c);

        static int Wrap(int i, int size, TextureWrapMode mode)
        {
            if (mode == TextureWrapMode.Repeat) { i %= size; return i < 0 ? i + size : i; }
            return i < 0 ? 0 : i >= size ? size - 1 : i;
        }

        public Color Get(int x, int y, TextureWrapMode wrap) => data[Wrap(y, height, wrap) * width + Wrap(x, width, wrap)];

        /// <summary>Bilinear sample at normalised coordinates (texel centres at (i + 0.5) / size).</summary>
        public Color Bilinear(float u, float v, TextureWrapMode wrap)
        {
            float x = u * width - .5f, y = v * height - .5f;
            int x0 = (int)Math.Floor(x), y0 = (int)Math.Floor(y);
            float fx = x - x0, fy = y - y0;
            Color a = Get(x0, y0, wrap), b = Get(x0 + 1, y0, wrap), c = Get(x0, y0 + 1, wrap), d = Get(x0 + 1, y0 + 1, wrap);
            return Color.LerpUnclamped(Color.LerpUnclamped(a, b, fx), Color.LerpUnclamped(c, d, fx), fy);
        }

        public Color Point(float u, float v, TextureWrapMode wrap) => Get((int)Math.Floor(u * width), (int)Math.Floor(v * height), wrap);
    }

    public class Texture : Object
    {
        internal int m_Width, m_Height;

        public virtual int width { get => m_Width; set => throw new NotSupportedException("Texture.width can not be set on this texture type"); }
        public virtual int height { get => m_Height; set => throw new NotSupportedException("Texture.height can not be set on this texture type"); }
        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public int anisoLevel { get; set; } = 1;
        public virtual int mipmapCount => 1;

        /// <summary>The CPU pixels behind a 2D surface (null for surfaces without them).</summary>
        internal virtual PixelStore Pixels => null;

        /// <summary>Samples the texture as a shader would: bilinear unless filterMode is Point.</summary>
        internal Color Sample(float u, float v)
        {
            PixelStore p = Pixels;
            if (p == null) return new Color(0f, 0f, 0f, 0f);
            return filterMode == FilterMode.Point ? p.Point(u, v, wrapMode) : p.Bilinear(u, v, wrapMode);
        }

        internal static int MipCount(int w, int h) => 1 + (int)Math.Floor(Math.Log(Math.Max(1, Math.Max(w, h)), 2));

        internal static PixelPrecision PrecisionOf(TextureFormat format) =>
            format == TextureFormat.RGBAFloat ? PixelPrecision.Float : format == TextureFormat.RGBAHalf ? PixelPrecision.Half : PixelPrecision.Byte;
    }

    public class Texture2D : Texture
    {
        [Flags]
        public enum EXRFlags { None = 0, OutputAsFloat = 1, CompressZIP = 2, CompressRLE = 4, CompressPIZ = 8 }

        PixelStore m_Pixels;
        TextureFormat m_Format;
        int m_MipCount;
        bool m_Readable = true;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }
        /// <summary>
        /// linear is ignored here, and pixels are stored as given. In Unity it decides whether the
        /// texture's colours are read as sRGB or linear.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            if (width <= 0 || height <= 0) throw new ArgumentException("Texture has out of range width / height");
            Init(width, height, textureFormat, mipChain);
        }

        void Init(int width, int height, TextureFormat format, bool mipChain)
        {
            m_Width = width; m_Height = height; m_Format = format;
            m_MipCount = mipChain ? MipCount(width, height) : 1;
            m_Pixels = new PixelStore(width, height, PrecisionOf(format), format != TextureFormat.RGB24);
        }

        internal override PixelStore Pixels => m_Pixels;
        public TextureFormat format => m_Format;
        public override int mipmapCount => m_MipCount;

        static Texture2D s_White, s_Black;
        static Texture2D Solid(ref Texture2D cache, string name, Color c)
        {
            if (!cache)
            {
                cache = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = name, hideFlags = HideFlags.HideAndDontSave };
                Array.Fill(cache.m_Pixels.data, c);
            }
            return cache;
        }
        public static Texture2D whiteTexture => Solid(ref s_White, "UnityWhite", Color.white);
        public static Texture2D blackTexture => Solid(ref s_Black, "UnityBlack", new Color(0f, 0f, 0f, 0f));

        internal void CheckReadable()
        {
            if (!m_Readable) throw new UnityException("Texture '" + name + "' is not readable, the texture memory can not be accessed from scripts.");
        }

        // ---- pixels ----
        public Color GetPixel(int x, int y) { CheckReadable(); return m_Pixels.Get(x, y, wrapMode); }
        public Color GetPixelBilinear(float u, float v) { CheckReadable(); return m_Pixels.Bilinear(u, v, wrapMode); }

        public void SetPixel(int x, int y, Color color)
        {
            CheckReadable();
            if (x < 0 || y < 0 || x >= m_Width || y >= m_Height) return;
            m_Pixels.Set(x, y, color);
        }

        public Color[] GetPixels() { CheckReadable(); return (Color[])m_Pixels.data.Clone(); }

        public Color32[] GetPixels32()
        {
            CheckReadable();
            return Array.ConvertAll(m_Pixels.data, c => (Color32)c);
        }

        public void SetPixels(Color[] colors)
        {
            CheckReadable();
            if (colors == null) throw new ArgumentNullException(nameof(colors));
            if (colors.Length < m_Pixels.data.Length) throw new ArgumentException("Array size must be at least width*height");
            for (int i = 0; i < m_Pixels.data.Length; i++) m_Pixels.data[i] = m_Pixels.Store(colors[i]);
        }

        public void SetPixels32(Color32[] colors)
        {
            if (colors == null) throw new ArgumentNullException(nameof(colors));
            SetPixels(Array.ConvertAll(colors, c => (Color)c));
        }

        public void Apply() => Apply(true, false);
        /// <summary>
        /// Apply uploads nothing and ignores updateMipmaps here, since only the top level's pixels
        /// are kept and no smaller mip levels exist. makeNoLongerReadable still takes effect: every
        /// later pixel read or write, and Apply itself, throws through CheckReadable.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
        {
            CheckReadable();
            if (makeNoLongerReadable) m_Readable = false;
        }

        /// <summary>Copies a rectangle of the active RenderTexture (or of the blank screen when none) to (destX, destY).</summary>
        public void ReadPixels(Rect source, int destX, int destY) => ReadPixels(source, destX, destY, true);
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps)
        {
            CheckReadable();
            RenderTexture target = RenderTexture.active;
            PixelStore from = target ? target.Storage : null;
            int sw = from?.width ?? Screen.width, sh = from?.height ?? Screen.height;
            int sx = (int)source.x, sy = (int)source.y, w = (int)source.width, h = (int)source.height;
            if (sx < 0 || sy < 0 || sx + w > sw || sy + h > sh) Debug.LogError("Trying to read pixel out of bounds");
            for (int j = 0; j < h; j++)
                for (int i = 0; i < w; i++)
                {
                    int x = sx + i, y = sy + j, dx = destX + i, dy = destY + j;
                    if (x < 0 || y < 0 || x >= sw || y >= sh || dx < 0 || dy < 0 || dx >= m_Width || dy >= m_Height) continue;
                    m_Pixels.Set(dx, dy, from != null ? from.data[y * from.width + x] : Color.black);
                }
        }

        // ---- raw data in the format's byte layout ----
        int BytesPerPixel => m_Format == TextureFormat.RGB24 ? 3 : m_Format == TextureFormat.RGBAHalf ? 8 : m_Format == TextureFormat.RGBAFloat ? 16 : 4;

        /// <summary>
        /// Only the top mip level is written, so the array length is always width × height × bytes
        /// per pixel, even when mipmapCount is above 1. Unity's array also holds the smaller mip
        /// levels after the top one.
        /// </summary>
        public byte[] GetRawTextureData()
        {
            CheckReadable();
            int stride = BytesPerPixel;
            var bytes = new byte[m_Pixels.data.Length * stride];
            for (int i = 0; i < m_Pixels.data.Length; i++)
            {
                Color c = m_Pixels.data[i];
                var span = new Span<byte>(bytes, i * stride, stride);
                float[] v = { c.r, c.g, c.b, c.a };
                switch (m_Format)
                {
                    case TextureFormat.RGBAFloat: for (int k = 0; k < 4; k++) BitConverter.TryWriteBytes(span.Slice(k * 4), v[k]); break;
                    case TextureFormat.RGBAHalf: for (int k = 0; k < 4; k++) BitConverter.TryWriteBytes(span.Slice(k * 2), (Half)v[k]); break;
                    default:
                        Color32 b = c;
                        if (m_Format == TextureFormat.ARGB32) { span[0] = b.a; span[1] = b.r; span[2] = b.g; span[3] = b.b; }
                        else { span[0] = b.r; span[1] = b.g; span[2] = b.b; if (stride == 4) span[3] = b.a; }
                        break;
                }
            }
            return bytes;
        }

        /// <summary>
        /// Only the top level's size is required and read here, even with a mip chain, and any
        /// extra bytes are ignored. In Unity the expected size includes every mip level of the
        /// texture.
        /// </summary>
        public void LoadRawTextureData(byte[] data)
        {
            if (data == null) throw new ArgumentNullException(nameof(data));
            CheckReadable();
            int stride = BytesPerPixel;
            if (data.Length < m_Pixels.data.Length * stride) throw new UnityException("LoadRawTextureData: not enough data provided (will result in overread).");
            for (int i = 0; i < m_Pixels.data.Length; i++)
            {
                int p = i * stride;
                Color c;
                switch (m_Format)
                {
                    case TextureFormat.RGBAFloat: c = new Color(BitConverter.ToSingle(data, p), BitConverter.ToSingle(data, p + 4), BitConverter.ToSingle(data, p + 8), BitConverter.ToSingle(data, p + 12)); break;
                    case TextureFormat.RGBAHalf: c = new Color((float)BitConverter.ToHalf(data, p), (float)BitConverter.ToHalf(data, p + 2), (float)BitConverter.ToHalf(data, p + 4), (float)BitConverter.ToHalf(data, p + 6)); break;
                    case TextureFormat.ARGB32: c = new Color32(data[p + 1], data[p + 2], data[p + 3], data[p]); break;
                    case TextureFormat.RGB24: c = new Color32(data[p], data[p + 1], data[p + 2], 255); break;
                    default: c = new Color32(data[p], data[p + 1], data[p + 2], data[p + 3]); break;
                }
                m_Pixels.data[i] = m_Pixels.Store(c);
            }
        }

        /// <summary>Replaces the size, format and pixels (ImageConversion.LoadImage).</summary>
        internal void Replace(int width, int height, TextureFormat format, Color[] bottomUp)
        {
            Init(width, height, format, m_MipCount > 1);
            for (int i = 0; i < bottomUp.Length; i++) m_Pixels.data[i] = m_Pixels.Store(bottomUp[i]);
        }

        internal override Object CloneObject()
        {
            var copy = new Texture2D(m_Width, m_Height, m_Format, m_MipCount > 1) { wrapMode = wrapMode, filterMode = filterMode, anisoLevel = anisoLevel };
            Array.Copy(m_Pixels.data, copy.m_Pixels.data, m_Pixels.data.Length);
            return copy;
        }
    }

    /// <summary>Volume texture: its voxels are kept as set.</summary>
    public sealed class Texture3D : Texture
    {
        readonly Color[] m_Voxels;
        readonly PixelStore m_Rounding;

        public Texture3D(int width, int height, int depth, TextureFormat textureFormat, bool mipChain)
        {
            if (width <= 0 || height <= 0 || depth <= 0) throw new ArgumentException("Texture3D has out of range width / height / depth");
            m_Width = width; m_Height = height;
            m_Voxels = new Color[width * height * depth];
            m_Rounding = new PixelStore(1, 1, PrecisionOf(textureFormat), textureFormat != TextureFormat.RGB24);
        }

        public void SetPixels(Color[] colors)
        {
            if (colors == null) throw new ArgumentNullException(nameof(colors));
            if (colors.Length != m_Voxels.Length) throw new ArgumentException("Texture3D.SetPixels: size of data does not match the texture size");
            for (int i = 0; i < colors.Length; i++) m_Voxels[i] = m_Rounding.Store(colors[i]);
        }
        /// <summary>
        /// Apply has an empty body here, so makeNoLongerReadable is ignored and SetPixels keeps
        /// working afterwards. In Unity the texture is uploaded, and scripts may no longer touch
        /// its pixels once it is made unreadable.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
    }

    /// <summary>Only loaded from assets (Resources); the stand-in has none to build one from.</summary>
    public sealed class Cubemap : Texture
    {
        Cubemap() { }
    }

    public struct RenderTextureDescriptor
    {
        public int width { get; set; }
        public int height { get; set; }
        public int msaaSamples { get; set; }
        public GraphicsFormat graphicsFormat { get; set; }
        public GraphicsFormat depthStencilFormat { get; set; }
        public int depthBufferBits
        {
            get => depthStencilFormat == GraphicsFormat.None ? 0 : depthStencilFormat == GraphicsFormat.D16_UNorm ? 16 : depthStencilFormat == GraphicsFormat.D24_UNorm_S8_UInt ? 24 : 32;
            set => depthStencilFormat = value <= 0 ? GraphicsFormat.None : value <= 16 ? GraphicsFormat.D16_UNorm : value <= 24 ? GraphicsFormat.D24_UNorm_S8_UInt : GraphicsFormat.D32_SFloat_S8_UInt;
        }
        public TextureDimension dimension { get; set; }
        public bool useMipMap { get; set; }
        public bool autoGenerateMips { get; set; }
        public bool enableRandomWrite { get; set; }
        public bool bindMS { get; set; }
        public bool useDynamicScale { get; set; }

        public RenderTextureDescriptor(int width, int height, GraphicsFormat colorFormat, int depthBufferBits) : this()
        {
            this.width = width; this.height = height; graphicsFormat = colorFormat; this.depthBufferBits = depthBufferBits;
            msaaSamples = 1; dimension = TextureDimension.Tex2D; autoGenerateMips = true;
        }
    }

    public class RenderTexture : Texture
    {
        static RenderTexture s_Active;
        static readonly List<RenderTexture> s_Temporary = new List<RenderTexture>();

        RenderTextureDescriptor m_Desc;
        PixelStore m_Pixels;

        /// <summary>The target that ReadPixels reads (null: the screen).</summary>
        public static RenderTexture active { get => s_Active ? s_Active : null; set => s_Active = value; }

        public RenderTexture(int width, int height, int depth) : this(width, height, depth, RenderTextureFormat.Default, RenderTextureReadWrite.Default) { }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) : this(width, height, depth, format, RenderTextureReadWrite.Default) { }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite)
            : this(new RenderTextureDescriptor(width, height, ToGraphicsFormat(format, readWrite), depth)) { }
        public RenderTexture(RenderTextureDescriptor desc)
        {
            if (desc.width <= 0 || desc.height <= 0) throw new ArgumentException("RenderTexture has out of range width / height");
            if (desc.msaaSamples <= 0) desc.msaaSamples = 1;
            m_Desc = desc;
            m_Width = desc.width; m_Height = desc.height;
        }

        /// <summary>8-bit formats are sRGB unless Linear is asked for (the project renders in linear colour space).</summary>
        static GraphicsFormat ToGraphicsFormat(RenderTextureFormat format, RenderTextureReadWrite readWrite)
        {
            switch (format)
            {
                case RenderTextureFormat.ARGBHalf: return GraphicsFormat.R16G16B16A16_SFloat;
                case RenderTextureFormat.ARGBFloat: return GraphicsFormat.R32G32B32A32_SFloat;
                default: return readWrite == RenderTextureReadWrite.Linear ? GraphicsFormat.R8G8B8A8_UNorm : GraphicsFormat.R8G8B8A8_SRGB;
            }
        }

        internal PixelStore Storage
        {
            get
            {
                if (m_Pixels == null)
                {
                    GraphicsFormat f = m_Desc.graphicsFormat;
                    PixelPrecision precision = f == GraphicsFormat.R32G32B32A32_SFloat ? PixelPrecision.Float
                        : f == GraphicsFormat.R16G16B16A16_SFloat ? PixelPrecision.Half : PixelPrecision.Byte;
                    m_Pixels = new PixelStore(m_Width, m_Height, precision, true);
                }
                return m_Pixels;
            }
        }
        internal override PixelStore Pixels => Storage;

        public override int mipmapCount => m_Desc.useMipMap ? MipCount(m_Width, m_Height) : 1;
        public RenderTextureDescriptor descriptor => m_Desc;
        public int antiAliasing { get => m_Desc.msaaSamples; set => m_Desc.msaaSamples = Math.Max(1, value); }
        public bool useMipMap { get => m_Desc.useMipMap; set => m_Desc.useMipMap = value; }
        public bool autoGenerateMips { get => m_Desc.autoGenerateMips; set => m_Desc.autoGenerateMips = value; }
        public bool enableRandomWrite { get => m_Desc.enableRandomWrite; set => m_Desc.enableRandomWrite = value; }

        public bool Create() { _ = Storage; return true; }
        public bool IsCreated() => m_Pixels != null;
        public void Release() { m_Pixels = null; }
        /// <summary>
        /// Nothing happens here because no smaller mip levels are kept; in Unity it fills the
        /// smaller mip levels from the top one.
        /// </summary>
        public void GenerateMips() { }

        public static RenderTexture GetTemporary(int width, int height) => GetTemporary(width, height, 0, RenderTextureFormat.Default, RenderTextureReadWrite.Default);
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer) => GetTemporary(width, height, depthBuffer, RenderTextureFormat.Default, RenderTextureReadWrite.Default);
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format) => GetTemporary(width, height, depthBuffer, format, RenderTextureReadWrite.Default);
        /// <summary>
        /// A new texture is made on every call here, and nothing is reused. Unity hands back a
        /// released temporary texture of matching size and format from its pool when one is free.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite)
        {
            var rt = new RenderTexture(width, height, depthBuffer, format, readWrite) { name = "TempBuffer" };
            rt.Create();
            s_Temporary.Add(rt);
            return rt;
        }

        /// <summary>
        /// The texture is destroyed at once here. Unity returns it to its pool, so a later
        /// GetTemporary can reuse it.
        /// </summary>
        public static void ReleaseTemporary(RenderTexture temp)
        {
            if (temp is null || !s_Temporary.Remove(temp)) return;
            DestroyImmediate(temp);
        }

        internal override void OnEngineDestroy()
        {
            if (ReferenceEquals(s_Active, this)) s_Active = null;
            Release();
            base.OnEngineDestroy();
        }
    }
}
