// Stand-in for Unity's ImageConversion, Graphics, GL and ScreenCapture (not the real engine): PNG/JPEG decoded through StbImageSharp, PNG written here with .NET's zlib, JPEG through StbImageWriteSharp, a small EXR writer, and blits done on the CPU.
using System;
using System.Buffers.Binary;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using StbImageSharp;
using StbImageWriteSharp;

namespace UnityEngine
{
    public static class ImageConversion
    {
        public static bool LoadImage(this Texture2D tex, byte[] data) => LoadImage(tex, data, false);

        /// <summary>Decodes PNG or JPEG data into the texture, which takes the image's size; PNG becomes ARGB32, JPEG RGB24.</summary>
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable)
        {
            if (tex is null) throw new ArgumentNullException(nameof(tex));
            if (data == null || data.Length == 0) return false;
            DecodedImage image = Decode(data);
            if (image == null) return false;
            tex.Replace(image.width, image.height, image.format, image.pixels);
            if (markNonReadable) tex.Apply(false, true);
            return true;
        }

        /// <summary>A decoded image with rows bottom-up, ready for a Texture2D (decoding may run off the main thread).</summary>
        internal sealed class DecodedImage
        {
            public int width, height;
            public TextureFormat format;
            public Color[] pixels;
        }

        internal static DecodedImage Decode(byte[] data)
        {
            bool png = data.Length > 8 && data[0] == 0x89 && data[1] == (byte)'P' && data[2] == (byte)'N' && data[3] == (byte)'G';
            bool jpeg = data.Length > 3 && data[0] == 0xFF && data[1] == 0xD8 && data[2] == 0xFF;
            if (!png && !jpeg) return null;
            ImageResult result;
            try { result = ImageResult.FromMemory(data, StbImageSharp.ColorComponents.RedGreenBlueAlpha); }
            catch (Exception) { return null; }
            if (result == null || result.Width <= 0 || result.Height <= 0) return null;
            int w = result.Width, h = result.Height;
            var pixels = new Color[w * h];
            byte[] d = result.Data;
            for (int y = 0; y < h; y++)
            {
                int row = (h - 1 - y) * w * 4;
                for (int x = 0; x < w; x++)
                {
                    int p = row + x * 4;
                    pixels[y * w + x] = new Color(d[p] / 255f, d[p + 1] / 255f, d[p + 2] / 255f, d[p + 3] / 255f);
                }
            }
            return new DecodedImage { width = w, height = h, format = png ? TextureFormat.ARGB32 : TextureFormat.RGB24, pixels = pixels };
        }

        static bool HasAlpha(TextureFormat f) => f != TextureFormat.RGB24;

        /// <summary>8-bit interleaved rows, top row first, as the encoders take them. A row whose pixels repeat the row above
        /// (every row of a blank screenshot) is copied rather than converted again.</summary>
        static byte[] TopDownBytes(Texture2D tex, int components)
        {
            tex.CheckReadable();
            Color[] src = tex.Pixels.data;
            int w = tex.width, h = tex.height, stride = w * components;
            var bytes = new byte[stride * h];
            for (int y = 0; y < h; y++)
            {
                int row = (h - 1 - y) * w, p = y * stride;
                if (y > 0 && MemoryMarshal.AsBytes(src.AsSpan(row, w)).SequenceEqual(MemoryMarshal.AsBytes(src.AsSpan(row + w, w))))
                    Array.Copy(bytes, p - stride, bytes, p, stride);
                else
                    for (int i = row; i < row + w; i++, p += components)
                    {
                        Color32 c = src[i];
                        bytes[p] = c.r; bytes[p + 1] = c.g; bytes[p + 2] = c.b;
                        if (components == 4) bytes[p + 3] = c.a;
                    }
            }
            return bytes;
        }

        /// <summary>PNG written as the spec lays it out: signature, IHDR, one IDAT of unfiltered rows through zlib, IEND.</summary>
        public static byte[] EncodeToPNG(this Texture2D tex)
        {
            if (tex is null) throw new ArgumentNullException(nameof(tex));
            int components = HasAlpha(tex.format) ? 4 : 3, stride = tex.width * components;
            byte[] bytes = TopDownBytes(tex, components);
            using (var png = new MemoryStream())
            {
                png.Write(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G', 13, 10, 26, 10 });
                var header = new byte[13];
                BinaryPrimitives.WriteInt32BigEndian(header, tex.width);
                BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(4), tex.height);
                header[8] = 8; header[9] = (byte)(components == 4 ? 6 : 2); // 8 bits a channel, RGBA or RGB; deflate, no interlace
                Chunk(png, "IHDR", header);
                using (var data = new MemoryStream())
                {
                    using (var zlib = new ZLibStream(data, CompressionLevel.Fastest))
                        for (int y = 0; y < tex.height; y++) { zlib.WriteByte(0); zlib.Write(bytes, y * stride, stride); } // filter 0 (none) before each row
                    Chunk(png, "IDAT", data.ToArray());
                }
                Chunk(png, "IEND", Array.Empty<byte>());
                return png.ToArray();
            }
        }

        static readonly uint[] s_Crc = Enumerable.Range(0, 256).Select(n =>
        {
            uint c = (uint)n;
            for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
            return c;
        }).ToArray();

        /// <summary>One PNG chunk: big-endian length, type, data, and the CRC-32 of type and data.</summary>
        static void Chunk(Stream png, string type, byte[] data)
        {
            var chunk = new byte[data.Length + 12];
            BinaryPrimitives.WriteInt32BigEndian(chunk, data.Length);
            Encoding.ASCII.GetBytes(type, 0, 4, chunk, 4);
            data.CopyTo(chunk, 8);
            uint crc = uint.MaxValue;
            for (int i = 4; i < chunk.Length - 4; i++) crc = s_Crc[(crc ^ chunk[i]) & 0xFF] ^ (crc >> 8);
            BinaryPrimitives.WriteUInt32BigEndian(chunk.AsSpan(chunk.Length - 4), ~crc);
            png.Write(chunk);
        }

        public static byte[] EncodeToJPG(this Texture2D tex, int quality)
        {
            if (tex is null) throw new ArgumentNullException(nameof(tex));
            byte[] bytes = TopDownBytes(tex, 3);
            using (var stream = new MemoryStream())
            {
                new ImageWriter().WriteJpg(bytes, tex.width, tex.height, StbImageWriteSharp.ColorComponents.RedGreenBlue, stream, Math.Clamp(quality, 1, 100));
                return stream.ToArray();
            }
        }

        /// <summary>OpenEXR, scanline, uncompressed (the compression flags are not applied); half floats unless OutputAsFloat.</summary>
        public static byte[] EncodeToEXR(this Texture2D tex, Texture2D.EXRFlags flags)
        {
            if (tex is null) throw new ArgumentNullException(nameof(tex));
            bool asFloat = (flags & Texture2D.EXRFlags.OutputAsFloat) != 0;
            bool alpha = HasAlpha(tex.format);
            int w = tex.width, h = tex.height, size = asFloat ? 4 : 2;
            string[] channels = alpha ? new[] { "A", "B", "G", "R" } : new[] { "B", "G", "R" };
            Color[] src = tex.GetPixels();
            using (var stream = new MemoryStream())
            using (var o = new BinaryWriter(stream, Encoding.ASCII))
            {
                o.Write(20000630); // magic 76 2f 31 01
                o.Write(2);        // version 2, single-part scanline
                void Attribute(string name, string type, int length) { o.Write(Encoding.ASCII.GetBytes(name)); o.Write((byte)0); o.Write(Encoding.ASCII.GetBytes(type)); o.Write((byte)0); o.Write(length); }
                Attribute("channels", "chlist", channels.Length * 18 + 1);
                foreach (string c in channels)
                {
                    o.Write(Encoding.ASCII.GetBytes(c)); o.Write((byte)0);
                    o.Write(asFloat ? 2 : 1); // pixel type FLOAT / HALF
                    o.Write(0);               // pLinear + reserved
                    o.Write(1); o.Write(1);   // x/y sampling
                }
                o.Write((byte)0);
                Attribute("compression", "compression", 1); o.Write((byte)0);
                Attribute("dataWindow", "box2i", 16); o.Write(0); o.Write(0); o.Write(w - 1); o.Write(h - 1);
                Attribute("displayWindow", "box2i", 16); o.Write(0); o.Write(0); o.Write(w - 1); o.Write(h - 1);
                Attribute("lineOrder", "lineOrder", 1); o.Write((byte)0);
                Attribute("pixelAspectRatio", "float", 4); o.Write(1f);
                Attribute("screenWindowCenter", "v2f", 8); o.Write(0f); o.Write(0f);
                Attribute("screenWindowWidth", "float", 4); o.Write(1f);
                o.Write((byte)0);
                int lineBytes = w * channels.Length * size;
                long table = stream.Position, first = table + 8L * h;
                for (int y = 0; y < h; y++) o.Write(first + (long)y * (8 + lineBytes));
                for (int y = 0; y < h; y++)
                {
                    o.Write(y); o.Write(lineBytes);
                    int row = (h - 1 - y) * w; // EXR lines run top to bottom
                    foreach (string c in channels)
                        for (int x = 0; x < w; x++)
                        {
                            Color p = src[row + x];
                            float v = c == "R" ? p.r : c == "G" ? p.g : c == "B" ? p.b : p.a;
                            if (asFloat) o.Write(v); else o.Write((Half)v);
                        }
                }
                o.Flush();
                return stream.ToArray();
            }
        }
    }

    public static class Graphics
    {
        public static void Blit(Texture source, RenderTexture dest) => Blit(source, dest, Vector2.one, Vector2.zero);

        /// <summary>Bilinear copy of source into dest; each dest pixel samples source at uv * scale + offset.</summary>
        public static void Blit(Texture source, RenderTexture dest, Vector2 scale, Vector2 offset)
        {
            if (dest is null || !dest) { return; } // the screen: nothing is drawn
            if (source is null || !source) return;
            PixelStore to = dest.Storage;
            int w = to.width, h = to.height;
            var result = new Color[w * h];
            for (int y = 0; y < h; y++)
            {
                float v = (y + .5f) / h * scale.y + offset.y;
                for (int x = 0; x < w; x++)
                    result[y * w + x] = source.Sample((x + .5f) / w * scale.x + offset.x, v);
            }
            for (int i = 0; i < result.Length; i++) to.data[i] = to.Store(result[i]);
        }

        /// <summary>A shader pass cannot run here: the material blit is a plain copy.</summary>
        public static void Blit(Texture source, RenderTexture dest, Material mat) => Blit(source, dest);
    }

    public static class GL
    {
        public static bool sRGBWrite { get; set; }
        public static bool invertCulling { get; set; }

        /// <summary>The projection as the GPU takes it (Direct3D conventions): clip depth reversed to [1, 0], and y flipped when
        /// rendering into a texture.</summary>
        public static Matrix4x4 GetGPUProjectionMatrix(Matrix4x4 proj, bool renderIntoTexture)
        {
            Matrix4x4 m = proj;
            for (int c = 0; c < 4; c++)
            {
                // z' = (w - z) / 2 maps OpenGL's [-1, 1] (near to far) to [1, 0]
                m[2, c] = .5f * (proj[3, c] - proj[2, c]);
                if (renderIntoTexture) m[1, c] = -proj[1, c];
            }
            return m;
        }
    }

    /// <summary>Nothing is drawn to a screen here, so screenshots are blank (opaque black) images of the screen's size.</summary>
    public static class ScreenCapture
    {
        public static Texture2D CaptureScreenshotAsTexture()
        {
            var image = new Texture2D(Screen.width, Screen.height, TextureFormat.RGBA32, false);
            Array.Fill(image.Pixels.data, Color.black);
            return image;
        }

        /// <summary>Writes the blank screenshot as a PNG file.</summary>
        public static void CaptureScreenshot(string filename)
        {
            Texture2D image = CaptureScreenshotAsTexture();
            try { File.WriteAllBytes(filename, image.EncodeToPNG()); }
            catch (Exception e) { Debug.LogError("Failed to store screen shot (" + filename + "): " + e.Message); }
            finally { Object.DestroyImmediate(image); }
        }
    }
}
