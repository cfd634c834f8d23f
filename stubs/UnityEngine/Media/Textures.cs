// Stand-in for Unity's textures (not the real engine): CPU pixel stores for Texture2D, RenderTexture and Texture3D, with Unity's bottom-up rows and per-format precision.
using System;
using System.Collections.Generic;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum TextureFormat
    {
        Alpha8 = 1, ARGB4444 = 2, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, RGB565 = 7, R16 = 9, DXT1 = 10, DXT5 = 12,
        RGBA4444 = 13, BGRA32 = 14, RHalf = 15, RGHalf = 16, RGBAHalf = 17, RFloat = 18, RGFloat = 19, RGBAFloat = 20,
        YUY2 = 21, RGB9e5Float = 22, BC6H = 24, BC7 = 25, BC4 = 26, BC5 = 27, RG16 = 62, R8 = 63, RG32 = 72, RGB48 = 73, RGBA64 = 74
    }

    public enum RenderTextureFormat
    {
        ARGB32 = 0, Depth = 1, ARGBHalf = 2, Shadowmap = 3, RGB565 = 4, ARGB4444 = 5, ARGB1555 = 6, Default = 7, ARGB2101010 = 8,
        DefaultHDR = 9, ARGB64 = 10, ARGBFloat = 11, RGFloat = 12, RGHalf = 13, RFloat = 14, RHalf = 15, R8 = 16, ARGBInt = 17,
        RGInt = 18, RInt = 19, BGRA32 = 20, RGB111110Float = 22, RG32 = 23, RGBAUShort = 24, RG16 = 25, R16 = 28
    }

    public enum RenderTextureReadWrite { Default = 0, Linear = 1, sRGB = 2 }
    public enum TextureWrapMode { Repeat = 0, Clamp = 1, Mirror = 2, MirrorOnce = 3 }
    public enum FilterMode { Point = 0, Bilinear = 1, Trilinear = 2 }
    public enum CubemapFace { Unknown = -1, PositiveX = 0, NegativeX = 1, PositiveY = 2, NegativeY = 3, PositiveZ = 4, NegativeZ = 5 }
    public enum RenderTextureMemoryless { None = 0, Color = 1, Depth = 2, MSAA = 4 }

    /// <summary>The precision of a pixel format: how many channels it keeps and how finely.</summary>
    internal enum PixelPrecision { Byte, Half, Float }

    /// <summary>Pixels of one surface, row 0 at the bottom as in Unity. Values are rounded to the format's precision when stored.</summary>
    internal sealed class PixelStore
    {
        public int width, height;
        public Color[] data;
        public PixelPrecision precision;
        public int channels; // 1 = R (or A for alpha-only), 2 = RG, 3 = RGB, 4 = RGBA
        public bool alphaOnly;

        public PixelStore(int width, int height, PixelPrecision precision, int channels, bool alphaOnly)
        {
            this.width = Math.Max(1, width); this.height = Math.Max(1, height);
            this.precision = precision; this.channels = channels; this.alphaOnly = alphaOnly;
            data = new Color[this.width * this.height];
            Color empty = Store(new Color(0f, 0f, 0f, 0f));
            for (int i = 0; i < data.Length; i++) data[i] = empty;
        }

        static float Round(float v, PixelPrecision p)
        {
            switch (p)
            {
                case PixelPrecision.Byte: return (float)Math.Round(Mathf.Clamp01(v) * 255f) / 255f;
                case PixelPrecision.Half: return (float)(Half)v;
                default: return v;
            }
        }

        /// <summary>The colour as this surface keeps it: missing channels read back as 0 (colour) and 1 (alpha).</summary>
        public Color Store(Color c)
        {
            if (alphaOnly) return new Color(0f, 0f, 0f, Round(c.a, precision));
            return new Color(Round(c.r, precision),
                channels >= 2 ? Round(c.g, precision) : 0f,
                channels >= 3 ? Round(c.b, precision) : 0f,
                channels >= 4 ? Round(c.a, precision) : 1f);
        }

        public void Set(int x, int y, Color c) => data[y * width + x] = Store(c);

        static int Wrap(int i, int size, TextureWrapMode mode)
        {
            switch (mode)
            {
                case TextureWrapMode.Repeat: i %= size; return i < 0 ? i + size : i;
                case TextureWrapMode.Mirror:
                {
                    int period = size * 2; i %= period; if (i < 0) i += period;
                    return i < size ? i : period - 1 - i;
                }
                case TextureWrapMode.MirrorOnce: i = i < 0 ? -i - 1 : i; return Math.Min(i, size - 1);
                default: return i < 0 ? 0 : i >= size ? size - 1 : i;
            }
        }

        public Color Get(int x, int y, TextureWrapMode wrapU, TextureWrapMode wrapV) =>
            data[Wrap(y, height, wrapV) * width + Wrap(x, width, wrapU)];

        /// <summary>Bilinear sample at normalised coordinates (texel centres at (i + 0.5) / size).</summary>
        public Color Bilinear(float u, float v, TextureWrapMode wrapU, TextureWrapMode wrapV)
        {
            float x = u * width - .5f, y = v * height - .5f;
            int x0 = (int)Math.Floor(x), y0 = (int)Math.Floor(y);
            float fx = x - x0, fy = y - y0;
            Color a = Get(x0, y0, wrapU, wrapV), b = Get(x0 + 1, y0, wrapU, wrapV);
            Color c = Get(x0, y0 + 1, wrapU, wrapV), d = Get(x0 + 1, y0 + 1, wrapU, wrapV);
            return Color.LerpUnclamped(Color.LerpUnclamped(a, b, fx), Color.LerpUnclamped(c, d, fx), fy);
        }

        public Color Point(float u, float v, TextureWrapMode wrapU, TextureWrapMode wrapV) =>
            Get((int)Math.Floor(u * width), (int)Math.Floor(v * height), wrapU, wrapV);

        public void Resize(int w, int h)
        {
            width = Math.Max(1, w); height = Math.Max(1, h);
            data = new Color[width * height];
            Color empty = Store(new Color(0f, 0f, 0f, 0f));
            for (int i = 0; i < data.Length; i++) data[i] = empty;
        }
    }

    public class Texture : Object
    {
        internal int m_Width, m_Height;
        TextureWrapMode m_WrapU = TextureWrapMode.Repeat, m_WrapV = TextureWrapMode.Repeat, m_WrapW = TextureWrapMode.Repeat;

        public static bool allowThreadedTextureCreation => false;
        public static AnisotropicFiltering anisotropicFiltering { get; set; } = AnisotropicFiltering.Enable;
        public static int masterTextureLimit { get; set; }

        public virtual int width { get => m_Width; set => throw new NotSupportedException("Texture.width can not be set on this texture type"); }
        public virtual int height { get => m_Height; set => throw new NotSupportedException("Texture.height can not be set on this texture type"); }
        public virtual TextureDimension dimension { get => TextureDimension.Tex2D; set { } }
        public virtual bool isReadable => true;
        public virtual GraphicsFormat graphicsFormat => GraphicsFormat.R8G8B8A8_UNorm;
        public TextureWrapMode wrapMode { get => m_WrapU; set { m_WrapU = m_WrapV = m_WrapW = value; } }
        public TextureWrapMode wrapModeU { get => m_WrapU; set => m_WrapU = value; }
        public TextureWrapMode wrapModeV { get => m_WrapV; set => m_WrapV = value; }
        public TextureWrapMode wrapModeW { get => m_WrapW; set => m_WrapW = value; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public int anisoLevel { get; set; } = 1;
        public float mipMapBias { get; set; }
        public virtual int mipmapCount => 1;
        public Vector2 texelSize => new Vector2(1f / Math.Max(1, width), 1f / Math.Max(1, height));
        public uint updateCount { get; internal set; }
        public void IncrementUpdateCount() => updateCount++;

        /// <summary>The CPU pixels behind a 2D surface (null for surfaces without them).</summary>
        internal virtual PixelStore Pixels => null;

        /// <summary>Samples the texture as a shader would: bilinear unless filterMode is Point.</summary>
        internal Color Sample(float u, float v)
        {
            PixelStore p = Pixels;
            if (p == null) return new Color(0f, 0f, 0f, 0f);
            return filterMode == FilterMode.Point ? p.Point(u, v, m_WrapU, m_WrapV) : p.Bilinear(u, v, m_WrapU, m_WrapV);
        }

        internal static int MipCount(int w, int h) => 1 + (int)Math.Floor(Math.Log(Math.Max(1, Math.Max(w, h)), 2));

        internal static (PixelPrecision, int, bool) Describe(TextureFormat format)
        {
            switch (format)
            {
                case TextureFormat.Alpha8: return (PixelPrecision.Byte, 1, true);
                case TextureFormat.R8: case TextureFormat.R16: case TextureFormat.BC4: return (PixelPrecision.Byte, 1, false);
                case TextureFormat.RG16: case TextureFormat.RG32: case TextureFormat.BC5: return (PixelPrecision.Byte, 2, false);
                case TextureFormat.RGB24: case TextureFormat.RGB565: case TextureFormat.DXT1: case TextureFormat.RGB48: return (PixelPrecision.Byte, 3, false);
                case TextureFormat.RHalf: return (PixelPrecision.Half, 1, false);
                case TextureFormat.RGHalf: return (PixelPrecision.Half, 2, false);
                case TextureFormat.RGBAHalf: case TextureFormat.BC6H: return (PixelPrecision.Half, 4, false);
                case TextureFormat.RFloat: return (PixelPrecision.Float, 1, false);
                case TextureFormat.RGFloat: return (PixelPrecision.Float, 2, false);
                case TextureFormat.RGBAFloat: return (PixelPrecision.Float, 4, false);
                case TextureFormat.RGB9e5Float: return (PixelPrecision.Half, 3, false);
                default: return (PixelPrecision.Byte, 4, false);
            }
        }

        internal static (PixelPrecision, int, bool) Describe(GraphicsFormat format)
        {
            string n = format.ToString();
            PixelPrecision p = n.Contains("SFloat") ? (n.Contains("32") ? PixelPrecision.Float : PixelPrecision.Half) : PixelPrecision.Byte;
            int channels = n.StartsWith("R8G8B8A8") || n.StartsWith("B8G8R8A8") || n.StartsWith("R16G16B16A16") || n.StartsWith("R32G32B32A32") || n.StartsWith("A") ? 4
                : n.StartsWith("R8G8B8") || n.StartsWith("B8G8R8") || n.StartsWith("R16G16B16") || n.StartsWith("R32G32B32") || n.StartsWith("B10G11R11") ? 3
                : n.StartsWith("R8G8") || n.StartsWith("R16G16") || n.StartsWith("R32G32") ? 2 : 1;
            return (p, channels, false);
        }
    }

    public enum AnisotropicFiltering { Disable = 0, Enable = 1, ForceEnable = 2 }

    public class Texture2D : Texture
    {
        [Flags]
        public enum EXRFlags { None = 0, OutputAsFloat = 1, CompressZIP = 2, CompressRLE = 4, CompressPIZ = 8 }

        internal PixelStore m_Pixels;
        TextureFormat m_Format;
        int m_MipCount;
        bool m_Readable = true;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear) : this(width, height, textureFormat, mipChain ? -1 : 1, linear) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, int mipCount, bool linear)
        {
            if (width <= 0 || height <= 0) throw new ArgumentException("Texture has out of range width / height");
            Init(width, height, textureFormat, mipCount);
        }
        public Texture2D(int width, int height, GraphicsFormat format, TextureCreationFlags flags)
            : this(width, height, FormatFor(format), (flags & TextureCreationFlags.MipChain) != 0, false) { }

        static TextureFormat FormatFor(GraphicsFormat format)
        {
            switch (format)
            {
                case GraphicsFormat.R16G16B16A16_SFloat: return TextureFormat.RGBAHalf;
                case GraphicsFormat.R32G32B32A32_SFloat: return TextureFormat.RGBAFloat;
                case GraphicsFormat.R8G8B8_SRGB: case GraphicsFormat.R8G8B8_UNorm: return TextureFormat.RGB24;
                default: return TextureFormat.RGBA32;
            }
        }

        void Init(int width, int height, TextureFormat format, int mipCount)
        {
            m_Width = width; m_Height = height; m_Format = format;
            m_MipCount = mipCount < 0 ? MipCount(width, height) : Math.Max(1, mipCount);
            var (precision, channels, alphaOnly) = Describe(format);
            m_Pixels = new PixelStore(width, height, precision, channels, alphaOnly);
        }

        internal override PixelStore Pixels => m_Pixels;
        public TextureFormat format => m_Format;
        public override int mipmapCount => m_MipCount;
        public override bool isReadable => m_Readable;
        public override GraphicsFormat graphicsFormat => m_Format == TextureFormat.RGBAFloat ? GraphicsFormat.R32G32B32A32_SFloat
            : m_Format == TextureFormat.RGBAHalf ? GraphicsFormat.R16G16B16A16_SFloat
            : m_Format == TextureFormat.RGB24 ? GraphicsFormat.R8G8B8_SRGB : GraphicsFormat.R8G8B8A8_SRGB;
        public bool alphaIsTransparency { get; set; }

        static Texture2D s_White, s_Black, s_Gray, s_Normal, s_Red;
        static Texture2D Solid(ref Texture2D cache, string name, Color c)
        {
            if (!cache)
            {
                cache = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = name, hideFlags = HideFlags.HideAndDontSave };
                for (int i = 0; i < 16; i++) cache.m_Pixels.data[i] = cache.m_Pixels.Store(c);
            }
            return cache;
        }
        public static Texture2D whiteTexture => Solid(ref s_White, "UnityWhite", Color.white);
        public static Texture2D blackTexture => Solid(ref s_Black, "UnityBlack", new Color(0f, 0f, 0f, 0f));
        public static Texture2D grayTexture => Solid(ref s_Gray, "UnityGrey", new Color(.5f, .5f, .5f, .5f));
        public static Texture2D normalTexture => Solid(ref s_Normal, "UnityNormalMap", new Color(.5f, .5f, 1f, .5f));
        public static Texture2D redTexture => Solid(ref s_Red, "UnityRed", Color.red);

        void CheckReadable()
        {
            if (!m_Readable) throw new UnityException("Texture '" + name + "' is not readable, the texture memory can not be accessed from scripts.");
        }

        // ---- pixels ----
        public Color GetPixel(int x, int y) { CheckReadable(); return m_Pixels.Get(x, y, wrapModeU, wrapModeV); }
        public Color GetPixel(int x, int y, int mipLevel) => GetPixel(x, y);
        public Color GetPixelBilinear(float u, float v) { CheckReadable(); return m_Pixels.Bilinear(u, v, wrapModeU, wrapModeV); }
        public Color GetPixelBilinear(float u, float v, int mipLevel) => GetPixelBilinear(u, v);

        public void SetPixel(int x, int y, Color color)
        {
            CheckReadable();
            if (x < 0 || y < 0 || x >= m_Width || y >= m_Height) return;
            m_Pixels.Set(x, y, color);
        }
        public void SetPixel(int x, int y, Color color, int mipLevel) => SetPixel(x, y, color);

        public Color[] GetPixels() => GetPixels(0, 0, m_Width, m_Height);
        public Color[] GetPixels(int miplevel) => GetPixels();
        public Color[] GetPixels(int x, int y, int blockWidth, int blockHeight)
        {
            CheckReadable();
            CheckBlock(x, y, blockWidth, blockHeight);
            var result = new Color[blockWidth * blockHeight];
            for (int j = 0; j < blockHeight; j++)
                Array.Copy(m_Pixels.data, (y + j) * m_Width + x, result, j * blockWidth, blockWidth);
            return result;
        }
        public Color[] GetPixels(int x, int y, int blockWidth, int blockHeight, int miplevel) => GetPixels(x, y, blockWidth, blockHeight);

        public Color32[] GetPixels32()
        {
            CheckReadable();
            var result = new Color32[m_Pixels.data.Length];
            for (int i = 0; i < result.Length; i++) result[i] = m_Pixels.data[i];
            return result;
        }
        public Color32[] GetPixels32(int miplevel) => GetPixels32();

        public void SetPixels(Color[] colors) => SetPixels(0, 0, m_Width, m_Height, colors);
        public void SetPixels(Color[] colors, int miplevel) => SetPixels(colors);
        public void SetPixels(int x, int y, int blockWidth, int blockHeight, Color[] colors)
        {
            CheckReadable();
            if (colors == null) throw new ArgumentNullException(nameof(colors));
            CheckBlock(x, y, blockWidth, blockHeight);
            if (colors.Length < blockWidth * blockHeight) throw new ArgumentException("Array size must be at least width*height");
            for (int j = 0; j < blockHeight; j++)
                for (int i = 0; i < blockWidth; i++)
                    m_Pixels.Set(x + i, y + j, colors[j * blockWidth + i]);
        }
        public void SetPixels(int x, int y, int blockWidth, int blockHeight, Color[] colors, int miplevel) => SetPixels(x, y, blockWidth, blockHeight, colors);

        public void SetPixels32(Color32[] colors) => SetPixels32(0, 0, m_Width, m_Height, colors);
        public void SetPixels32(Color32[] colors, int miplevel) => SetPixels32(colors);
        public void SetPixels32(int x, int y, int blockWidth, int blockHeight, Color32[] colors)
        {
            CheckReadable();
            if (colors == null) throw new ArgumentNullException(nameof(colors));
            CheckBlock(x, y, blockWidth, blockHeight);
            if (colors.Length < blockWidth * blockHeight) throw new ArgumentException("Array size must be at least width*height");
            for (int j = 0; j < blockHeight; j++)
                for (int i = 0; i < blockWidth; i++)
                    m_Pixels.Set(x + i, y + j, colors[j * blockWidth + i]);
        }

        void CheckBlock(int x, int y, int w, int h)
        {
            if (x < 0 || y < 0 || w < 0 || h < 0 || x + w > m_Width || y + h > m_Height)
                throw new ArgumentException("Texture rectangle is out of bounds (" + x + "," + y + "," + w + "," + h + ") for a " + m_Width + "x" + m_Height + " texture");
        }

        public void Apply() => Apply(true, false);
        public void Apply(bool updateMipmaps) => Apply(updateMipmaps, false);
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
        {
            CheckReadable();
            updateCount++;
            if (makeNoLongerReadable) m_Readable = false;
        }

        public bool Reinitialize(int width, int height) => Reinitialize(width, height, m_Format, m_MipCount > 1);
        public bool Reinitialize(int width, int height, TextureFormat format, bool hasMipMap)
        {
            if (width <= 0 || height <= 0) return false;
            Init(width, height, format, hasMipMap ? -1 : 1);
            return true;
        }
        public bool Resize(int width, int height) => Reinitialize(width, height);
        public bool Resize(int width, int height, TextureFormat format, bool hasMipMap) => Reinitialize(width, height, format, hasMipMap);

        /// <summary>Copies a rectangle of the active RenderTexture (or the blank screen when none) to (destX, destY).</summary>
        public void ReadPixels(Rect source, int destX, int destY) => ReadPixels(source, destX, destY, true);
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps)
        {
            CheckReadable();
            RenderTexture target = RenderTexture.active;
            PixelStore from = target ? target.Storage : null;
            int sw = from?.width ?? Screen.width, sh = from?.height ?? Screen.height;
            int sx = (int)source.x, sy = (int)source.y, w = (int)source.width, h = (int)source.height;
            if (sx < 0 || sy < 0 || sx + w > sw || sy + h > sh)
                Debug.LogError("Trying to read pixel out of bounds");
            for (int j = 0; j < h; j++)
                for (int i = 0; i < w; i++)
                {
                    int x = sx + i, y = sy + j, dx = destX + i, dy = destY + j;
                    if (x < 0 || y < 0 || x >= sw || y >= sh || dx < 0 || dy < 0 || dx >= m_Width || dy >= m_Height) continue;
                    m_Pixels.Set(dx, dy, from != null ? from.data[y * from.width + x] : Color.black);
                }
        }

        // ---- raw data in the texture format's byte layout ----
        public byte[] GetRawTextureData()
        {
            CheckReadable();
            return RawPixels.Encode(m_Pixels.data, m_Format);
        }

        public void LoadRawTextureData(byte[] data)
        {
            if (data == null) throw new ArgumentNullException(nameof(data));
            CheckReadable();
            int stride = RawPixels.BytesPerPixel(m_Format);
            if (data.Length < m_Pixels.data.Length * stride) throw new UnityException("LoadRawTextureData: not enough data provided (will result in overread).");
            Color[] colors = RawPixels.Decode(data, m_Format, m_Pixels.data.Length);
            for (int i = 0; i < colors.Length; i++) m_Pixels.data[i] = m_Pixels.Store(colors[i]);
        }

        /// <summary>Replaces the size, format and pixels (ImageConversion.LoadImage).</summary>
        internal void Replace(int width, int height, TextureFormat format, Color[] bottomUp)
        {
            Init(width, height, format, m_MipCount > 1 ? -1 : 1);
            for (int i = 0; i < bottomUp.Length; i++) m_Pixels.data[i] = m_Pixels.Store(bottomUp[i]);
        }

        internal override Object CloneObject()
        {
            var copy = new Texture2D(m_Width, m_Height, m_Format, m_MipCount, false)
            {
                wrapModeU = wrapModeU, wrapModeV = wrapModeV, filterMode = filterMode, anisoLevel = anisoLevel
            };
            Array.Copy(m_Pixels.data, copy.m_Pixels.data, m_Pixels.data.Length);
            return copy;
        }

        internal override void OnEngineDestroy()
        {
            m_Pixels = new PixelStore(1, 1, PixelPrecision.Byte, 4, false);
            base.OnEngineDestroy();
        }
    }

    [Flags]
    public enum TextureCreationFlags { None = 0, MipChain = 1, DontInitializePixels = 4, Crunch = 64, DontUploadUponCreate = 1024, IgnoreMipmapLimit = 2048 }

    /// <summary>Byte layouts of the texture formats used with Get/LoadRawTextureData.</summary>
    internal static class RawPixels
    {
        public static int BytesPerPixel(TextureFormat f)
        {
            switch (f)
            {
                case TextureFormat.Alpha8: case TextureFormat.R8: return 1;
                case TextureFormat.R16: case TextureFormat.RHalf: case TextureFormat.RG16: case TextureFormat.RGB565: case TextureFormat.ARGB4444: case TextureFormat.RGBA4444: return 2;
                case TextureFormat.RGB24: return 3;
                case TextureFormat.RFloat: case TextureFormat.RGHalf: case TextureFormat.RG32: return 4;
                case TextureFormat.RGFloat: case TextureFormat.RGBAHalf: case TextureFormat.RGBA64: return 8;
                case TextureFormat.RGB48: return 6;
                case TextureFormat.RGBAFloat: return 16;
                default: return 4;
            }
        }

        static byte B(float v) => (byte)Math.Round(Mathf.Clamp01(v) * 255f);
        static ushort U16(float v) => (ushort)Math.Round(Mathf.Clamp01(v) * 65535f);

        public static byte[] Encode(Color[] pixels, TextureFormat f)
        {
            int stride = BytesPerPixel(f);
            var bytes = new byte[pixels.Length * stride];
            for (int i = 0; i < pixels.Length; i++)
            {
                Color c = pixels[i];
                int p = i * stride;
                switch (f)
                {
                    case TextureFormat.Alpha8: bytes[p] = B(c.a); break;
                    case TextureFormat.R8: bytes[p] = B(c.r); break;
                    case TextureFormat.R16: BitConverter.TryWriteBytes(new Span<byte>(bytes, p, 2), U16(c.r)); break;
                    case TextureFormat.RG16: bytes[p] = B(c.r); bytes[p + 1] = B(c.g); break;
                    case TextureFormat.RGB24: bytes[p] = B(c.r); bytes[p + 1] = B(c.g); bytes[p + 2] = B(c.b); break;
                    case TextureFormat.ARGB32: bytes[p] = B(c.a); bytes[p + 1] = B(c.r); bytes[p + 2] = B(c.g); bytes[p + 3] = B(c.b); break;
                    case TextureFormat.BGRA32: bytes[p] = B(c.b); bytes[p + 1] = B(c.g); bytes[p + 2] = B(c.r); bytes[p + 3] = B(c.a); break;
                    case TextureFormat.RHalf: BitConverter.TryWriteBytes(new Span<byte>(bytes, p, 2), (Half)c.r); break;
                    case TextureFormat.RGHalf: WriteHalves(bytes, p, c.r, c.g); break;
                    case TextureFormat.RGBAHalf: WriteHalves(bytes, p, c.r, c.g, c.b, c.a); break;
                    case TextureFormat.RFloat: WriteFloats(bytes, p, c.r); break;
                    case TextureFormat.RGFloat: WriteFloats(bytes, p, c.r, c.g); break;
                    case TextureFormat.RGBAFloat: WriteFloats(bytes, p, c.r, c.g, c.b, c.a); break;
                    case TextureFormat.RGB565:
                    {
                        int v = (int)Math.Round(Mathf.Clamp01(c.r) * 31) << 11 | (int)Math.Round(Mathf.Clamp01(c.g) * 63) << 5 | (int)Math.Round(Mathf.Clamp01(c.b) * 31);
                        bytes[p] = (byte)v; bytes[p + 1] = (byte)(v >> 8); break;
                    }
                    default: bytes[p] = B(c.r); bytes[p + 1] = B(c.g); bytes[p + 2] = B(c.b); bytes[p + 3] = B(c.a); break;
                }
            }
            return bytes;
        }

        static void WriteHalves(byte[] b, int p, params float[] v) { for (int i = 0; i < v.Length; i++) BitConverter.TryWriteBytes(new Span<byte>(b, p + i * 2, 2), (Half)v[i]); }
        static void WriteFloats(byte[] b, int p, params float[] v) { for (int i = 0; i < v.Length; i++) BitConverter.TryWriteBytes(new Span<byte>(b, p + i * 4, 4), v[i]); }
        static float H(byte[] b, int p) => (float)BitConverter.ToHalf(b, p);
        static float F(byte[] b, int p) => BitConverter.ToSingle(b, p);

        public static Color[] Decode(byte[] bytes, TextureFormat f, int count)
        {
            int stride = BytesPerPixel(f);
            var pixels = new Color[count];
            for (int i = 0; i < count; i++)
            {
                int p = i * stride;
                Color c;
                switch (f)
                {
                    case TextureFormat.Alpha8: c = new Color(0f, 0f, 0f, bytes[p] / 255f); break;
                    case TextureFormat.R8: c = new Color(bytes[p] / 255f, 0f, 0f, 1f); break;
                    case TextureFormat.R16: c = new Color(BitConverter.ToUInt16(bytes, p) / 65535f, 0f, 0f, 1f); break;
                    case TextureFormat.RG16: c = new Color(bytes[p] / 255f, bytes[p + 1] / 255f, 0f, 1f); break;
                    case TextureFormat.RGB24: c = new Color(bytes[p] / 255f, bytes[p + 1] / 255f, bytes[p + 2] / 255f, 1f); break;
                    case TextureFormat.ARGB32: c = new Color(bytes[p + 1] / 255f, bytes[p + 2] / 255f, bytes[p + 3] / 255f, bytes[p] / 255f); break;
                    case TextureFormat.BGRA32: c = new Color(bytes[p + 2] / 255f, bytes[p + 1] / 255f, bytes[p] / 255f, bytes[p + 3] / 255f); break;
                    case TextureFormat.RHalf: c = new Color(H(bytes, p), 0f, 0f, 1f); break;
                    case TextureFormat.RGHalf: c = new Color(H(bytes, p), H(bytes, p + 2), 0f, 1f); break;
                    case TextureFormat.RGBAHalf: c = new Color(H(bytes, p), H(bytes, p + 2), H(bytes, p + 4), H(bytes, p + 6)); break;
                    case TextureFormat.RFloat: c = new Color(F(bytes, p), 0f, 0f, 1f); break;
                    case TextureFormat.RGFloat: c = new Color(F(bytes, p), F(bytes, p + 4), 0f, 1f); break;
                    case TextureFormat.RGBAFloat: c = new Color(F(bytes, p), F(bytes, p + 4), F(bytes, p + 8), F(bytes, p + 12)); break;
                    case TextureFormat.RGB565:
                    {
                        int v = bytes[p] | bytes[p + 1] << 8;
                        c = new Color((v >> 11 & 31) / 31f, (v >> 5 & 63) / 63f, (v & 31) / 31f, 1f); break;
                    }
                    default: c = new Color(bytes[p] / 255f, bytes[p + 1] / 255f, bytes[p + 2] / 255f, bytes[p + 3] / 255f); break;
                }
                pixels[i] = c;
            }
            return pixels;
        }
    }

    public sealed class Texture3D : Texture
    {
        readonly int m_Depth;
        readonly TextureFormat m_Format;
        Color[] m_Voxels;
        readonly int m_MipCount;

        public Texture3D(int width, int height, int depth, TextureFormat textureFormat, bool mipChain)
        {
            if (width <= 0 || height <= 0 || depth <= 0) throw new ArgumentException("Texture3D has out of range width / height / depth");
            m_Width = width; m_Height = height; m_Depth = depth; m_Format = textureFormat;
            m_MipCount = mipChain ? MipCount(Math.Max(width, depth), height) : 1;
            m_Voxels = new Color[width * height * depth];
        }
        public Texture3D(int width, int height, int depth, GraphicsFormat format, TextureCreationFlags flags)
            : this(width, height, depth, format == GraphicsFormat.R16G16B16A16_SFloat ? TextureFormat.RGBAHalf : format == GraphicsFormat.R32G32B32A32_SFloat ? TextureFormat.RGBAFloat : TextureFormat.RGBA32,
                (flags & TextureCreationFlags.MipChain) != 0) { }

        public int depth => m_Depth;
        public TextureFormat format => m_Format;
        public override int mipmapCount => m_MipCount;
        public override TextureDimension dimension { get => TextureDimension.Tex3D; set { } }

        public Color[] GetPixels() => (Color[])m_Voxels.Clone();
        public Color[] GetPixels(int miplevel) => GetPixels();
        public void SetPixels(Color[] colors) => SetPixels(colors, 0);
        public void SetPixels(Color[] colors, int miplevel)
        {
            if (colors == null) throw new ArgumentNullException(nameof(colors));
            if (colors.Length != m_Voxels.Length) throw new ArgumentException("Texture3D.SetPixels: size of data does not match the texture size");
            var (precision, channels, alphaOnly) = Describe(m_Format);
            var store = new PixelStore(1, 1, precision, channels, alphaOnly);
            for (int i = 0; i < colors.Length; i++) m_Voxels[i] = store.Store(colors[i]);
        }
        public Color GetPixel(int x, int y, int z) => m_Voxels[(Math.Clamp(z, 0, m_Depth - 1) * m_Height + Math.Clamp(y, 0, m_Height - 1)) * m_Width + Math.Clamp(x, 0, m_Width - 1)];
        public void SetPixel(int x, int y, int z, Color color) { if (x >= 0 && y >= 0 && z >= 0 && x < m_Width && y < m_Height && z < m_Depth) m_Voxels[(z * m_Height + y) * m_Width + x] = color; }
        public void Apply() => Apply(true, false);
        public void Apply(bool updateMipmaps) => Apply(updateMipmaps, false);
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { updateCount++; }
    }

    public sealed class Cubemap : Texture
    {
        readonly TextureFormat m_Format;
        readonly PixelStore[] m_Faces = new PixelStore[6];

        public Cubemap(int width, TextureFormat textureFormat, bool mipChain)
        {
            m_Width = m_Height = width; m_Format = textureFormat;
            var (precision, channels, alphaOnly) = Describe(textureFormat);
            for (int i = 0; i < 6; i++) m_Faces[i] = new PixelStore(width, width, precision, channels, alphaOnly);
        }
        public TextureFormat format => m_Format;
        public override TextureDimension dimension { get => TextureDimension.Cube; set { } }
        public Color GetPixel(CubemapFace face, int x, int y) => m_Faces[(int)face].Get(x, y, TextureWrapMode.Clamp, TextureWrapMode.Clamp);
        public void SetPixel(CubemapFace face, int x, int y, Color color) { if (x >= 0 && y >= 0 && x < m_Width && y < m_Height) m_Faces[(int)face].Set(x, y, color); }
        public Color[] GetPixels(CubemapFace face) => (Color[])m_Faces[(int)face].data.Clone();
        public void SetPixels(Color[] colors, CubemapFace face) { for (int i = 0; i < colors.Length && i < m_Faces[(int)face].data.Length; i++) m_Faces[(int)face].data[i] = m_Faces[(int)face].Store(colors[i]); }
        public void Apply() { updateCount++; }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { updateCount++; }
    }

    public struct RenderTextureDescriptor
    {
        public int width { get; set; }
        public int height { get; set; }
        public int msaaSamples { get; set; }
        public int volumeDepth { get; set; }
        public int mipCount { get; set; }
        public GraphicsFormat graphicsFormat { get; set; }
        public GraphicsFormat depthStencilFormat { get; set; }
        public int depthBufferBits
        {
            get => depthStencilFormat == GraphicsFormat.None ? 0 : depthStencilFormat == GraphicsFormat.D16_UNorm ? 16 : depthStencilFormat == GraphicsFormat.D24_UNorm ? 24 : 32;
            set => depthStencilFormat = value <= 0 ? GraphicsFormat.None : value <= 16 ? GraphicsFormat.D16_UNorm : value <= 24 ? GraphicsFormat.D24_UNorm_S8_UInt : GraphicsFormat.D32_SFloat_S8_UInt;
        }
        public TextureDimension dimension { get; set; }
        public ShadowSamplingMode shadowSamplingMode { get; set; }
        public VRTextureUsage vrUsage { get; set; }
        public RenderTextureMemoryless memoryless { get; set; }
        public bool sRGB { get; set; }
        public bool useMipMap { get; set; }
        public bool autoGenerateMips { get; set; }
        public bool enableRandomWrite { get; set; }
        public bool bindMS { get; set; }
        public bool useDynamicScale { get; set; }
        public RenderTextureFormat colorFormat
        {
            get => RenderTexture.ToRenderTextureFormat(graphicsFormat);
            set { graphicsFormat = RenderTexture.ToGraphicsFormat(value, sRGB); }
        }

        public RenderTextureDescriptor(int width, int height) : this(width, height, RenderTextureFormat.Default, 0) { }
        public RenderTextureDescriptor(int width, int height, RenderTextureFormat colorFormat) : this(width, height, colorFormat, 0) { }
        public RenderTextureDescriptor(int width, int height, RenderTextureFormat colorFormat, int depthBufferBits) : this(width, height, colorFormat, depthBufferBits, 1) { }
        public RenderTextureDescriptor(int width, int height, RenderTextureFormat colorFormat, int depthBufferBits, int mipCount)
            : this(width, height, RenderTexture.ToGraphicsFormat(colorFormat, false), GraphicsFormat.None, mipCount)
        {
            this.depthBufferBits = depthBufferBits;
        }
        public RenderTextureDescriptor(int width, int height, GraphicsFormat colorFormat, int depthBufferBits) : this(width, height, colorFormat, GraphicsFormat.None, 1)
        {
            this.depthBufferBits = depthBufferBits;
        }
        public RenderTextureDescriptor(int width, int height, GraphicsFormat colorFormat, GraphicsFormat depthStencilFormat) : this(width, height, colorFormat, depthStencilFormat, 1) { }
        public RenderTextureDescriptor(int width, int height, GraphicsFormat colorFormat, GraphicsFormat depthStencilFormat, int mipCount) : this()
        {
            this.width = width; this.height = height; graphicsFormat = colorFormat; this.depthStencilFormat = depthStencilFormat;
            this.mipCount = mipCount; msaaSamples = 1; volumeDepth = 1; dimension = TextureDimension.Tex2D;
            sRGB = colorFormat.ToString().EndsWith("SRGB"); autoGenerateMips = true;
        }
    }

    public enum ShadowSamplingMode { CompareDepths = 0, RawDepth = 1, None = 2 }
    public enum VRTextureUsage { None = 0, OneEye = 1, TwoEyes = 2, DeviceSpecific = 3 }

    public class RenderTexture : Texture
    {
        static RenderTexture s_Active;
        static readonly List<RenderTexture> s_Temporary = new List<RenderTexture>();

        RenderTextureDescriptor m_Desc;
        PixelStore m_Pixels;
        bool m_Created;

        /// <summary>The target that ReadPixels reads and that drawing goes to (null: the screen).</summary>
        public static RenderTexture active { get => s_Active ? s_Active : null; set => s_Active = value; }

        public RenderTexture(int width, int height, int depth) : this(width, height, depth, RenderTextureFormat.Default, RenderTextureReadWrite.Default) { }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) : this(width, height, depth, format, RenderTextureReadWrite.Default) { }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite)
            : this(new RenderTextureDescriptor(width, height, ToGraphicsFormat(format, readWrite == RenderTextureReadWrite.sRGB || (readWrite == RenderTextureReadWrite.Default && QualitySettings.activeColorSpace == ColorSpace.Linear && format != RenderTextureFormat.ARGBHalf && format != RenderTextureFormat.ARGBFloat)), GraphicsFormat.None) { depthBufferBits = depth }) { }
        public RenderTexture(int width, int height, int depth, GraphicsFormat format) : this(new RenderTextureDescriptor(width, height, format, depth)) { }
        public RenderTexture(int width, int height, GraphicsFormat colorFormat, GraphicsFormat depthStencilFormat) : this(new RenderTextureDescriptor(width, height, colorFormat, depthStencilFormat)) { }
        public RenderTexture(RenderTexture textureToCopy) : this(textureToCopy.m_Desc) { }
        public RenderTexture(RenderTextureDescriptor desc)
        {
            if (desc.width <= 0 || desc.height <= 0) throw new ArgumentException("RenderTexture has out of range width / height");
            if (desc.msaaSamples <= 0) desc.msaaSamples = 1;
            if (desc.volumeDepth <= 0) desc.volumeDepth = 1;
            if (desc.dimension == TextureDimension.None || desc.dimension == TextureDimension.Unknown) desc.dimension = TextureDimension.Tex2D;
            m_Desc = desc;
            m_Width = desc.width; m_Height = desc.height;
        }

        internal static GraphicsFormat ToGraphicsFormat(RenderTextureFormat format, bool sRGB)
        {
            switch (format)
            {
                case RenderTextureFormat.ARGBHalf: case RenderTextureFormat.DefaultHDR: return GraphicsFormat.R16G16B16A16_SFloat;
                case RenderTextureFormat.ARGBFloat: return GraphicsFormat.R32G32B32A32_SFloat;
                case RenderTextureFormat.RGFloat: return GraphicsFormat.R32G32_SFloat;
                case RenderTextureFormat.RGHalf: return GraphicsFormat.R16G16_SFloat;
                case RenderTextureFormat.RFloat: return GraphicsFormat.R32_SFloat;
                case RenderTextureFormat.RHalf: return GraphicsFormat.R16_SFloat;
                case RenderTextureFormat.R8: return GraphicsFormat.R8_UNorm;
                case RenderTextureFormat.RG16: return GraphicsFormat.R8G8_UNorm;
                case RenderTextureFormat.RGB111110Float: return GraphicsFormat.B10G11R11_UFloatPack32;
                case RenderTextureFormat.BGRA32: return sRGB ? GraphicsFormat.B8G8R8A8_SRGB : GraphicsFormat.B8G8R8A8_UNorm;
                case RenderTextureFormat.Depth: case RenderTextureFormat.Shadowmap: return GraphicsFormat.None;
                default: return sRGB ? GraphicsFormat.R8G8B8A8_SRGB : GraphicsFormat.R8G8B8A8_UNorm;
            }
        }

        internal static RenderTextureFormat ToRenderTextureFormat(GraphicsFormat format)
        {
            switch (format)
            {
                case GraphicsFormat.R16G16B16A16_SFloat: return RenderTextureFormat.ARGBHalf;
                case GraphicsFormat.R32G32B32A32_SFloat: return RenderTextureFormat.ARGBFloat;
                case GraphicsFormat.R32G32_SFloat: return RenderTextureFormat.RGFloat;
                case GraphicsFormat.R16G16_SFloat: return RenderTextureFormat.RGHalf;
                case GraphicsFormat.R32_SFloat: return RenderTextureFormat.RFloat;
                case GraphicsFormat.R16_SFloat: return RenderTextureFormat.RHalf;
                case GraphicsFormat.R8_UNorm: return RenderTextureFormat.R8;
                case GraphicsFormat.R8G8_UNorm: return RenderTextureFormat.RG16;
                case GraphicsFormat.B10G11R11_UFloatPack32: return RenderTextureFormat.RGB111110Float;
                case GraphicsFormat.B8G8R8A8_SRGB: case GraphicsFormat.B8G8R8A8_UNorm: return RenderTextureFormat.BGRA32;
                case GraphicsFormat.None: return RenderTextureFormat.Depth;
                default: return RenderTextureFormat.ARGB32;
            }
        }

        internal PixelStore Storage
        {
            get
            {
                if (m_Pixels == null)
                {
                    var (precision, channels, alphaOnly) = Describe(m_Desc.graphicsFormat);
                    m_Pixels = new PixelStore(m_Width, m_Height, precision, channels, alphaOnly);
                    m_Created = true;
                }
                return m_Pixels;
            }
        }
        internal override PixelStore Pixels => Storage;

        public override int width
        {
            get => m_Width;
            set { if (m_Created) throw new InvalidOperationException("Setting width of already created render texture is not supported!"); m_Width = value; m_Desc.width = value; }
        }
        public override int height
        {
            get => m_Height;
            set { if (m_Created) throw new InvalidOperationException("Setting height of already created render texture is not supported!"); m_Height = value; m_Desc.height = value; }
        }
        public override TextureDimension dimension { get => m_Desc.dimension; set => m_Desc.dimension = value; }
        public override GraphicsFormat graphicsFormat => m_Desc.graphicsFormat;
        public override int mipmapCount => m_Desc.useMipMap ? MipCount(m_Width, m_Height) : 1;
        public RenderTextureDescriptor descriptor
        {
            get => m_Desc;
            set
            {
                if (m_Created) throw new InvalidOperationException("Setting the descriptor of an already created render texture is not supported!");
                m_Desc = value; m_Width = value.width; m_Height = value.height;
            }
        }
        public RenderTextureFormat format { get => m_Desc.colorFormat; set => m_Desc.colorFormat = value; }
        public int depth { get => m_Desc.depthBufferBits; set => m_Desc.depthBufferBits = value; }
        public GraphicsFormat depthStencilFormat { get => m_Desc.depthStencilFormat; set => m_Desc.depthStencilFormat = value; }
        public int volumeDepth { get => m_Desc.volumeDepth; set => m_Desc.volumeDepth = value; }
        public int antiAliasing { get => m_Desc.msaaSamples; set => m_Desc.msaaSamples = Math.Max(1, value); }
        public bool bindTextureMS { get => m_Desc.bindMS; set => m_Desc.bindMS = value; }
        public bool useMipMap { get => m_Desc.useMipMap; set => m_Desc.useMipMap = value; }
        public bool autoGenerateMips { get => m_Desc.autoGenerateMips; set => m_Desc.autoGenerateMips = value; }
        public bool enableRandomWrite { get => m_Desc.enableRandomWrite; set => m_Desc.enableRandomWrite = value; }
        public bool useDynamicScale { get => m_Desc.useDynamicScale; set => m_Desc.useDynamicScale = value; }
        public bool sRGB => m_Desc.sRGB;
        public RenderTextureMemoryless memorylessMode { get => m_Desc.memoryless; set => m_Desc.memoryless = value; }

        public bool Create() { _ = Storage; return true; }
        public bool IsCreated() => m_Created;
        public void Release() { m_Pixels = null; m_Created = false; }
        public void DiscardContents() { }
        public void DiscardContents(bool discardColor, bool discardDepth) { }
        public void GenerateMips() { }
        public void MarkRestoreExpected() { }

        public static RenderTexture GetTemporary(int width, int height) => GetTemporary(width, height, 0, RenderTextureFormat.Default, RenderTextureReadWrite.Default, 1);
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer) => GetTemporary(width, height, depthBuffer, RenderTextureFormat.Default, RenderTextureReadWrite.Default, 1);
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format) => GetTemporary(width, height, depthBuffer, format, RenderTextureReadWrite.Default, 1);
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite) => GetTemporary(width, height, depthBuffer, format, readWrite, 1);
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite, int antiAliasing)
        {
            var rt = new RenderTexture(width, height, depthBuffer, format, readWrite) { antiAliasing = antiAliasing, name = "TempBuffer" };
            return Track(rt);
        }
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, GraphicsFormat format) => Track(new RenderTexture(width, height, depthBuffer, format) { name = "TempBuffer" });
        public static RenderTexture GetTemporary(RenderTextureDescriptor desc) => Track(new RenderTexture(desc) { name = "TempBuffer" });

        static RenderTexture Track(RenderTexture rt)
        {
            rt.Create();
            s_Temporary.Add(rt);
            return rt;
        }

        public static void ReleaseTemporary(RenderTexture temp)
        {
            if (temp is null) return;
            if (s_Temporary.Remove(temp))
            {
                temp.Release();
                DestroyImmediate(temp);
            }
        }

        internal override void OnEngineDestroy()
        {
            if (ReferenceEquals(s_Active, this)) s_Active = null;
            Release();
            base.OnEngineDestroy();
        }
    }
}
