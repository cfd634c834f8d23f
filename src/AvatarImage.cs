/*
 * Turns a user-chosen image file into a square avatar PNG on disk. Load reads the file, sends WebP
 * through an external ffmpeg process to get PNG bytes, and parses PNG or JPEG headers for size and
 * EXIF orientation. It then decodes the bytes with Unity, shrinks the image to at most WorkingSize
 * and rotates it into a readable Texture2D. Save takes a normalized square crop of that texture,
 * renders it to OutputSize pixels on the GPU, and stores it under a SHA-256 file name, so
 * identical icons share one file. Textures returned from these methods belong to the caller, while
 * intermediate textures are destroyed on both success and failure paths.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;

namespace HopSlash
{
    public static class AvatarImage
    {
        /// <summary>
        /// Longest side, in pixels, of the texture Load returns. ConvertWebP uses the same limit
        /// when it asks ffmpeg to scale.
        /// </summary>
        public const int WorkingSize = 2048;
        public const int OutputSize = 512;
        /// <summary>
        /// Byte limit applied by ReadBytes before any parsing; a file of 32,000,001 bytes is
        /// rejected.
        /// </summary>
        const int MaxFileBytes = 32000000;
        /// <summary>
        /// Per-side pixel limit checked by ValidateDimensions against the headers, before Unity or
        /// ffmpeg decodes anything.
        /// </summary>
        const int MaxDimension = 8192;
        const string ImageError = "32 MB以下、8192px以下のPNG / JPEG / WebPを選んでください";

        /// <summary>
        /// Synchronous entry point that blocks on PrepareBytes without cancellation and then
        /// decodes. Any validation failure surfaces as the exception thrown inside.
        /// </summary>
        public static Texture2D Load(string path)
        {
            return Load(PrepareBytes(
                path, ToolsDirectory(), CancellationToken.None).GetAwaiter().GetResult());
        }

        /// <summary>
        /// In a built player the tools folder is resolved next to the data folder's parent; in the
        /// editor it is resolved against the process's current directory.
        /// </summary>
        internal static string ToolsDirectory()
        {
            if (!Application.isEditor)
                return Path.GetFullPath(Path.Combine(Application.dataPath, "..", "Tools", "YouTube"));
            return Path.Combine(Directory.GetCurrentDirectory(), "Tools", "YouTube");
        }

        /// <summary>
        /// Reads the file on the thread pool. Non-WebP bytes pass through unchanged for Load to
        /// validate; WebP bytes have their dimensions checked from the RIFF chunks before ffmpeg is
        /// started, so oversized images never reach the converter.
        /// </summary>
        internal static async Task<byte[]> PrepareBytes(
            string path, string tools, CancellationToken token)
        {
            var bytes = await Task.Run(() => ReadBytes(path), token).ConfigureAwait(false);
            if (!IsWebP(bytes)) return bytes;
            ReadWebPHeader(bytes, out var width, out var height);
            ValidateDimensions(width, height);
            return await ConvertWebP(bytes, width, height, tools, token).ConfigureAwait(false);
        }

        /// <summary>
        /// Expects PNG or JPEG bytes; WebP must already have been converted by PrepareBytes. The
        /// header dimensions must equal what Unity actually decoded, so a header that disagrees
        /// with the pixel data is rejected. The texture stays CPU-readable because LoadImage is
        /// called with markNonReadable false, which Orient needs for GetPixels32.
        /// </summary>
        internal static Texture2D Load(byte[] bytes)
        {
            ReadHeader(bytes, out var w, out var h, out var orientation);
            ValidateDimensions(w, h);
            Texture2D tex = null;
            try
            {
                tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                if (!ImageConversion.LoadImage(tex, bytes, false) ||
                    tex.width != w || tex.height != h)
                    throw new ArgumentException("画像を読み込めませんでした。PNG / JPEG / WebPを選び直してください");
                tex.wrapMode = TextureWrapMode.Clamp;
                tex.filterMode = FilterMode.Bilinear;

                // Keep the working copy at a bounded size.
                if (Mathf.Max(w, h) > WorkingSize)
                {
                    // For example, a 4000×3000 image gives scale 0.512 and a 2048×1536 working
                    // copy; an image already at or below 2048 skips this step.
                    var scale = WorkingSize / (float)Mathf.Max(w, h);
                    var width = Mathf.Max(1, Mathf.RoundToInt(w * scale));
                    var height = Mathf.Max(1, Mathf.RoundToInt(h * scale));
                    // A rect of (0,0,1,1) makes CopyRegion sample the whole texture, so this is a
                    // GPU resize rather than a crop.
                    var smaller = CopyRegion(tex, new Rect(0, 0, 1, 1), width, height);
                    UnityEngine.Object.Destroy(tex);
                    tex = smaller;
                }
                // Orientation is applied after the downscale, so Orient's CPU pixel loop handles
                // at most 2048×2048 pixels.
                if (orientation != 1)
                {
                    var oriented = Orient(tex, orientation);
                    UnityEngine.Object.Destroy(tex);
                    tex = oriented;
                }
                tex.name = "Avatar crop source";
                // Ownership moves to the caller: clearing tex stops the finally block from
                // destroying the returned texture.
                var loaded = tex;
                tex = null;
                return loaded;
            }
            finally
            {
                if (tex) UnityEngine.Object.Destroy(tex);
            }
        }

        /// <summary>
        /// Matches the RIFF container signature with the WEBP form type at bytes 8–11; the 4-byte
        /// RIFF size in bytes 4–7 is checked later by ReadWebPHeader.
        /// </summary>
        static bool IsWebP(byte[] bytes)
        {
            return bytes.Length >= 12 &&
                   bytes[0] == (byte)'R' && bytes[1] == (byte)'I' &&
                   bytes[2] == (byte)'F' && bytes[3] == (byte)'F' &&
                   bytes[8] == (byte)'W' && bytes[9] == (byte)'E' &&
                   bytes[10] == (byte)'B' && bytes[11] == (byte)'P';
        }

        /// <summary>
        /// Little-endian 24-bit read used for VP8X canvas fields; bytes FF 01 00 give 511, which
        /// becomes a width of 512 after the +1 stored-minus-one convention.
        /// </summary>
        static int Little24(byte[] bytes, int offset)
        {
            return bytes[offset] | (bytes[offset + 1] << 8) | (bytes[offset + 2] << 16);
        }

        static uint Little32(byte[] bytes, int offset)
        {
            return (uint)(
                bytes[offset] | (bytes[offset + 1] << 8) |
                (bytes[offset + 2] << 16) | (bytes[offset + 3] << 24));
        }

        /// <summary>
        /// Walks RIFF chunks until the first VP8 or VP8L bitstream chunk and takes its dimensions.
        /// If neither is found, width stays 0 and the final ValidateDimensions throws. When a VP8X
        /// header appears first, its canvas size must match the bitstream size.
        /// </summary>
        static void ReadWebPHeader(byte[] bytes, out int width, out int height)
        {
            width = height = 0;
            // The RIFF size counts everything after the first 8 bytes, so a file truncated or
            // padded by even one byte fails here.
            if (Little32(bytes, 4) + 8ul != (ulong)bytes.Length)
                throw new ArgumentException("WebPの画像データが途中で切れています");
            var offset = 12;
            var canvasWidth = 0;
            var canvasHeight = 0;
            while (offset + 8 <= bytes.Length)
            {
                var size = Little32(bytes, offset + 4);
                var data = offset + 8;
                // The chunk's declared size must fit in the remaining bytes; this check also keeps
                // the fixed-offset reads below inside the array, since each branch also requires a
                // minimum size.
                if (size > (uint)(bytes.Length - data))
                    throw new ArgumentException("WebPの画像データが途中で切れています");
                var isChunk = bytes[offset] == (byte)'V' &&
                              bytes[offset + 1] == (byte)'P' &&
                              bytes[offset + 2] == (byte)'8';
                if (isChunk && bytes[offset + 3] == (byte)'X' && size >= 10)
                {
                    // Bit 0x02 of the VP8X flags byte marks an animated WebP, which is refused
                    // because only one frame would be converted.
                    if ((bytes[data] & 0x02) != 0)
                        throw new ArgumentException("アニメーションではないWebP画像を選んでください");
                    canvasWidth = Little24(bytes, data + 4) + 1;
                    canvasHeight = Little24(bytes, data + 7) + 1;
                    ValidateDimensions(canvasWidth, canvasHeight);
                }
                else if (isChunk && bytes[offset + 3] == (byte)' ' && size >= 10 &&
                    bytes[data + 3] == 0x9D && bytes[data + 4] == 0x01 && bytes[data + 5] == 0x2A)
                {
                    width = (bytes[data + 6] | (bytes[data + 7] << 8)) & 0x3FFF;
                    height = (bytes[data + 8] | (bytes[data + 9] << 8)) & 0x3FFF;
                    break;
                }
                else if (isChunk && bytes[offset + 3] == (byte)'L' && size >= 5 &&
                    bytes[data] == 0x2F)
                {
                    var bits = Little32(bytes, data + 1);
                    width = (int)(bits & 0x3FFF) + 1;
                    height = (int)(bits >> 14 & 0x3FFF) + 1;
                    break;
                }
                // RIFF chunks are padded to an even length, so an odd size skips one extra byte;
                // checked makes an offset overflow throw instead of wrapping.
                offset = checked(data + (int)size + (int)(size & 1));
            }
            ValidateDimensions(width, height);
            if (canvasWidth != 0 && (width != canvasWidth || height != canvasHeight))
                throw new ArgumentException("WebPの画像サイズが一致しません");
        }

        /// <summary>
        /// Starts ffmpeg to decode the first frame to PNG at no more than WorkingSize, feeding the
        /// image through stdin and reading PNG from stdout. A 15-second linked timeout kills the
        /// process. The caller's cancellation surfaces as OperationCanceledException, while a
        /// timeout alone becomes TimeoutException.
        /// </summary>
        static async Task<byte[]> ConvertWebP(byte[] bytes, int width, int height,
            string tools, CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            var ffmpeg = YouTubeImport.FindTool("ffmpeg.exe", tools);
            if (ffmpeg == null)
                throw new InvalidOperationException(
                    "WebPの読み込みに必要なffmpeg.exeが見つかりません。ゲーム一式のTools\\YouTubeを確認してください");
            // Math.Min with 1 prevents upscaling: 4096×1024 becomes 2048×512, while 800×600 stays
            // 800×600.
            var scale = Math.Min(1, WorkingSize / (double)Math.Max(width, height));
            var outputWidth = Math.Max(1, (int)Math.Round(width * scale));
            var outputHeight = Math.Max(1, (int)Math.Round(height * scale));
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
            timeout.CancelAfter(15000);
            var args = new[] {
                "-nostdin", "-v", "error", "-threads", "1", "-f", "webp_pipe",
                "-i", "pipe:0", "-frames:v", "1",
                "-vf", "scale=" + outputWidth + ":" + outputHeight + ":flags=lanczos",
                "-threads", "1", "-c:v", "png", "-f", "image2pipe", "pipe:1"
            };
            var start = new ProcessStartInfo(ffmpeg,
                string.Join(" ", args.Select(YouTubeImport.Quote)))
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                WorkingDirectory = tools
            };
            // PATH is limited to the tools folder and the system folder, so libraries resolve from
            // those locations rather than from the user's PATH.
            start.EnvironmentVariables["PATH"] = tools + Path.PathSeparator +
                Environment.GetFolderPath(Environment.SpecialFolder.System);
            using var process = new System.Diagnostics.Process { StartInfo = start };
            // Until Start succeeds, dispose/cancel must not signal an unrelated reused PID.
            process.Start();
            // Registered only after Start so the kill callback always refers to a started process;
            // the two caught exceptions cover a process that has already exited or can no longer
            // be killed.
            using var registration = timeout.Token.Register(() =>
            {
                try
                {
                    if (!process.HasExited) process.Kill();
                }
                catch (InvalidOperationException) { }
                catch (System.ComponentModel.Win32Exception) { }
            });
            // Both output pipes are drained concurrently, before stdin is written, so neither side
            // blocks on a full pipe buffer.
            var output = ReadConvertedBytes(process.StandardOutput.BaseStream, timeout.Token);
            var errors = ReadErrors(process.StandardError);
            // Decode and exit concurrently, even when a small PNG exceeds the pipe buffer.
            var input = WriteImage(process.StandardInput.BaseStream, bytes, timeout.Token);
            // WaitForExit runs on the thread pool so the async caller is not blocked; the
            // timeout's Kill is what ends a hung process.
            await Task.Run(process.WaitForExit).ConfigureAwait(false);
            try { await Task.WhenAll(output, errors, input).ConfigureAwait(false); }
            catch when (timeout.IsCancellationRequested)
            {
                // If the caller's own token was cancelled, its OperationCanceledException takes
                // priority over reporting a timeout.
                token.ThrowIfCancellationRequested();
                throw new TimeoutException("画像の読み込みに時間がかかりすぎました。別の画像を選んでください");
            }
            token.ThrowIfCancellationRequested();
            if (timeout.IsCancellationRequested)
                throw new TimeoutException("画像の読み込みに時間がかかりすぎました。別の画像を選んでください");
            // 33 bytes is the smallest output that can hold a PNG signature and IHDR chunk, which
            // is the same minimum ReadHeader demands.
            if (process.ExitCode != 0 || output.Result.Length < 33)
                throw new ArgumentException("WebP画像を読み込めませんでした。画像を保存し直してください");
            return output.Result;
        }

        /// <summary>
        /// Closing stdin in finally signals end of input to ffmpeg even when the write fails or is
        /// cancelled.
        /// </summary>
        static async Task WriteImage(Stream stream, byte[] bytes, CancellationToken token)
        {
            try { await stream.WriteAsync(bytes, 0, bytes.Length, token).ConfigureAwait(false); }
            finally { stream.Close(); }
        }

        /// <summary>
        /// Collects stdout in 64 KB reads and throws once more than 20 MB accumulate. The throw
        /// faults the Task.WhenAll in ConvertWebP.
        /// </summary>
        static async Task<byte[]> ReadConvertedBytes(Stream stream, CancellationToken token)
        {
            using var result = new MemoryStream();
            var buffer = new byte[65536];
            int read;
            while ((read = await stream.ReadAsync(buffer, 0, buffer.Length, token)
                .ConfigureAwait(false)) > 0)
            {
                if (result.Length + read > 20 * 1024 * 1024)
                    throw new ArgumentException("画像の展開サイズが大きすぎます");
                result.Write(buffer, 0, read);
            }
            return result.ToArray();
        }

        /// <summary>
        /// Discards stderr text; it is read only so that ffmpeg cannot stall on a full error pipe.
        /// </summary>
        static async Task ReadErrors(StreamReader reader)
        {
            var buffer = new char[WorkingSize];
            while (await reader.ReadAsync(buffer, 0, buffer.Length).ConfigureAwait(false) > 0) { }
        }

        /// <summary>Saves the selected rectangle as a 512 px PNG and reuses a byte-identical image.</summary>
        public static string Save(Texture2D source, Rect normalizedCrop)
        {
            // Uses Unity's null check, so a texture that has already been destroyed is also
            // rejected.
            if (!source) throw new ArgumentException("画像が読み込まれていません");
            var crop = ValidateCrop(source, normalizedCrop);
            Texture2D output = null;
            string temporary = null;
            try
            {
                // Renders the crop straight to 512×512; because ValidateCrop demands a square in
                // pixel terms, the result is not stretched.
                output = CopyRegion(source, crop, OutputSize, OutputSize);
                var bytes = output.EncodeToPNG();
                if (bytes == null || bytes.Length == 0)
                    throw new IOException("アイコンを保存できませんでした");
                string hash;
                using (var sha = SHA256.Create())
                    hash = BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
                var directory = Path.Combine(GameStorage.Root, "Images");
                Directory.CreateDirectory(directory);
                var final = Path.Combine(directory, hash + ".png");
                if (File.Exists(final)) return final;

                // Writing to a uniquely named temporary file and then moving it means the final
                // name never refers to a partly written file.
                temporary = Path.Combine(directory, ".avatar-" + Guid.NewGuid().ToString("N") + ".tmp");
                File.WriteAllBytes(temporary, bytes);
                try
                {
                    File.Move(temporary, final);
                    temporary = null;
                }
                catch (IOException)
                {
                    // A move that fails because another save created the same hash meanwhile is
                    // treated as success; any other IOException is rethrown.
                    if (!File.Exists(final)) throw;
                }
                return final;
            }
            finally
            {
                if (output) UnityEngine.Object.Destroy(output);
                // Still set only when the move did not happen, so the leftover temporary file is
                // deleted; delete failures are ignored so they cannot hide the original exception.
                if (temporary != null)
                {
                    try { File.Delete(temporary); }
                    catch (IOException) { }
                    catch (UnauthorizedAccessException) { }
                }
            }
        }

        /// <summary>
        /// Accepts a normalized rect that lies inside 0..1 within a 0.00001 tolerance, then clamps
        /// it. The rect must be square in pixels: width and height may differ by at most max(0.5,
        /// 0.1% of the larger side). For a 1000×500 source, width 0.5 and height 1.0 give 500×500
        /// and pass.
        /// </summary>
        static Rect ValidateCrop(Texture2D source, Rect crop)
        {
            if (!Finite(crop.x) || !Finite(crop.y) ||
                !Finite(crop.width) || !Finite(crop.height) ||
                crop.width <= 0 || crop.height <= 0 ||
                crop.x < -0.00001f || crop.y < -0.00001f ||
                crop.xMax > 1.00001f || crop.yMax > 1.00001f)
                throw new ArgumentException("画像の内側から正方形の範囲を選んでください");
            var left = Mathf.Clamp01(crop.x);
            var bottom = Mathf.Clamp01(crop.y);
            crop = Rect.MinMaxRect(left, bottom, Mathf.Clamp01(crop.xMax), Mathf.Clamp01(crop.yMax));
            var pixelWidth = crop.width * source.width;
            var pixelHeight = crop.height * source.height;
            if (pixelWidth <= 0 || pixelHeight <= 0 ||
                Mathf.Abs(pixelWidth - pixelHeight) > Mathf.Max(0.5f, Mathf.Max(pixelWidth, pixelHeight) * 0.001f))
                throw new ArgumentException("正方形の範囲を選んでください");
            return crop;
        }

        static bool Finite(float value) { return !float.IsNaN(value) && !float.IsInfinity(value); }

        /// <summary>
        /// Samples the normalized crop of source into a width×height target with Graphics.Blit,
        /// using the crop size as scale and its corner as offset, then reads the pixels back into a
        /// new RGBA32 texture. The active render target and GL.sRGBWrite are saved and restored in
        /// finally, so the caller's render state is unchanged. The temporary render texture is
        /// always released.
        /// </summary>
        static Texture2D CopyRegion(Texture source, Rect crop, int width, int height)
        {
            RenderTexture target = null;
            Texture2D output = null;
            var previous = RenderTexture.active;
            var previousSRGBWrite = GL.sRGBWrite;
            try
            {
                target = RenderTexture.GetTemporary(width, height, 0,
                    RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
                // sRGB writes are enabled only in linear color space, matching the sRGB read/write
                // mode of the temporary target.
                GL.sRGBWrite = QualitySettings.activeColorSpace == ColorSpace.Linear;
                Graphics.Blit(source, target,
                    new Vector2(crop.width, crop.height), new Vector2(crop.x, crop.y));
                RenderTexture.active = target;
                output = new Texture2D(width, height, TextureFormat.RGBA32, false);
                output.ReadPixels(new Rect(0, 0, width, height), 0, 0, false);
                output.Apply(false, false);
                output.wrapMode = TextureWrapMode.Clamp;
                output.filterMode = FilterMode.Bilinear;
                var result = output;
                output = null;
                return result;
            }
            finally
            {
                RenderTexture.active = previous;
                GL.sRGBWrite = previousSRGBWrite;
                if (target) RenderTexture.ReleaseTemporary(target);
                if (output) UnityEngine.Object.Destroy(output);
            }
        }

        /// <summary>
        /// Builds a new texture by remapping every pixel for EXIF orientations 2–8; orientations
        /// 5–8 swap width and height. For example, orientation 6 on a 4×2 source yields a 2×4
        /// result, and output pixel (0,0) reads source pixel (3,0). Any other value leaves
        /// coordinates unchanged.
        /// </summary>
        static Texture2D Orient(Texture2D source, int orientation)
        {
            var sourceWidth = source.width;
            var sourceHeight = source.height;
            var width = orientation >= 5 ? sourceHeight : sourceWidth;
            var height = orientation >= 5 ? sourceWidth : sourceHeight;
            var pixels = source.GetPixels32();
            var oriented = new Color32[width * height];
            for (var y = 0; y < height; y++)
                for (var x = 0; x < width; x++)
                {
                    int sx = x, sy = y;
                    switch (orientation)
                    {
                        case 2: sx = sourceWidth - 1 - x; break;
                        case 3: sx = sourceWidth - 1 - x; sy = sourceHeight - 1 - y; break;
                        case 4: sy = sourceHeight - 1 - y; break;
                        case 5: sx = sourceWidth - 1 - y; sy = sourceHeight - 1 - x; break;
                        case 6: sx = sourceWidth - 1 - y; sy = x; break;
                        case 7: sx = y; sy = x; break;
                        case 8: sx = y; sy = sourceHeight - 1 - x; break;
                    }
                    oriented[y * width + x] = pixels[sy * sourceWidth + sx];
                }
            Texture2D result = null;
            try
            {
                result = new Texture2D(width, height, TextureFormat.RGBA32, false);
                result.SetPixels32(oriented);
                result.Apply(false, false);
                result.wrapMode = TextureWrapMode.Clamp;
                result.filterMode = FilterMode.Bilinear;
                var loaded = result;
                result = null;
                return loaded;
            }
            finally { if (result) UnityEngine.Object.Destroy(result); }
        }

        /// <summary>
        /// Opens with FileShare.Read so other processes can still read the file, but not write to
        /// it, while it is loaded. Files shorter than 8 bytes are rejected. The loop handles short
        /// reads and throws if the stream ends early. The trailing ReadByte check rejects a stream
        /// that yields more bytes than its reported length.
        /// </summary>
        static byte[] ReadBytes(string path)
        {
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
                throw new ArgumentException(ImageError);
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                if (stream.Length < 8 || stream.Length > MaxFileBytes)
                    throw new ArgumentException(ImageError);
                var bytes = new byte[(int)stream.Length];
                var total = 0;
                while (total < bytes.Length)
                {
                    var read = stream.Read(bytes, total, bytes.Length - total);
                    if (read == 0) throw new ArgumentException("画像ファイルが途中で切れています");
                    total += read;
                }
                if (stream.ReadByte() != -1) throw new ArgumentException(ImageError);
                return bytes;
            }
        }

        static void ValidateDimensions(int width, int height)
        {
            if (width < 1 || height < 1 || width > MaxDimension || height > MaxDimension)
                throw new ArgumentException(ImageError);
        }

        /// <summary>
        /// Accepts a PNG when the signature and a 13-byte IHDR chunk are present, taking width and
        /// height from IHDR. Otherwise the data must start with the JPEG SOI marker, and segments
        /// are walked until EOI or SOS. Orientation defaults to 1 and changes only through an Exif
        /// APP1 segment.
        /// </summary>
        static void ReadHeader(byte[] data, out int width, out int height, out int orientation)
        {
            width = height = 0; orientation = 1;
            if (data.Length >= 33 && data[0] == 137 && data[1] == 80 && data[2] == 78 && data[3] == 71 &&
                data[4] == 13 && data[5] == 10 && data[6] == 26 && data[7] == 10 && Big32(data, 8) == 13 &&
                data[12] == 73 && data[13] == 72 && data[14] == 68 && data[15] == 82)
            {
                var pngWidth = Big32(data, 16);
                var pngHeight = Big32(data, 20);
                // Zero sizes pass this check but are rejected later by ValidateDimensions in Load.
                if (pngWidth > MaxDimension || pngHeight > MaxDimension) throw new ArgumentException(ImageError);
                width = (int)pngWidth; height = (int)pngHeight; return;
            }
            if (data[0] != 0xFF || data[1] != 0xD8) throw new ArgumentException(ImageError);
            for (var offset = 2; offset < data.Length;)
            {
                if (data[offset++] != 0xFF) throw new ArgumentException("JPEGのヘッダーを読み込めませんでした");
                while (offset < data.Length && data[offset] == 0xFF) offset++;
                if (offset >= data.Length) break;
                var marker = (int)data[offset++];
                if (marker == 0xD9 || marker == 0xDA) break;
                // TEM and RST0–RST7 are standalone markers with no length field, so scanning
                // continues right after them.
                if (marker == 0x01 || (marker >= 0xD0 && marker <= 0xD7)) continue;
                if (marker == 0x00 || marker == 0xD8 ||
                    offset + 2 > data.Length) throw new ArgumentException("JPEGのヘッダーを読み込めませんでした");
                var length = (data[offset] << 8) | data[offset + 1];
                // The segment length includes its own two bytes, so lengths below 2 or past the
                // end of the data are malformed.
                if (length < 2 || length > data.Length - offset) throw new ArgumentException("JPEGのヘッダーを読み込めませんでした");
                var payload = offset + 2;
                var end = offset + length;
                if (IsJpegFrame(marker))
                {
                    if (length < 8) throw new ArgumentException("JPEGのヘッダーを読み込めませんでした");
                    // The frame header stores precision first, then height, then width, each
                    // big-endian.
                    var frameHeight = (data[payload + 1] << 8) | data[payload + 2];
                    var frameWidth = (data[payload + 3] << 8) | data[payload + 4];
                    ValidateDimensions(frameWidth, frameHeight);
                    // Every frame header in the file must report the same size as the first.
                    if (width != 0 && (frameWidth != width || frameHeight != height))
                        throw new ArgumentException("JPEGの画像サイズが一致しません");
                    width = frameWidth; height = frameHeight;
                }
                else if (marker == 0xE1 && end - payload >= 14 &&
                    data[payload] == (byte)'E' && data[payload + 1] == (byte)'x' &&
                    data[payload + 2] == (byte)'i' && data[payload + 3] == (byte)'f' &&
                    data[payload + 4] == 0 && data[payload + 5] == 0)
                    orientation = ExifOrientation(data, payload + 6, end);
                offset = end;
            }
            if (width == 0 || height == 0) throw new ArgumentException("JPEGの画像サイズを読み込めませんでした");
        }

        /// <summary>
        /// SOF markers are C0–CF except C4, C8 and CC, which share that range but are not frame
        /// headers.
        /// </summary>
        static bool IsJpegFrame(int marker)
        {
            return marker >= 0xC0 && marker <= 0xCF && marker != 0xC4 &&
                   marker != 0xC8 && marker != 0xCC;
        }

        static uint Big32(byte[] data, int offset)
        {
            return ((uint)data[offset] << 24) | ((uint)data[offset + 1] << 16) |
                   ((uint)data[offset + 2] << 8) | data[offset + 3];
        }

        static ushort Tiff16(byte[] data, int offset, bool little)
        {
            return (ushort)(little ? data[offset] | (data[offset + 1] << 8)
                : (data[offset] << 8) | data[offset + 1]);
        }

        static uint Tiff32(byte[] data, int offset, bool little)
        {
            if (!little) return Big32(data, offset);
            return (uint)data[offset] | ((uint)data[offset + 1] << 8) |
                   ((uint)data[offset + 2] << 16) | ((uint)data[offset + 3] << 24);
        }

        /// <summary>
        /// Reads the first TIFF directory of an Exif block, with byte order chosen by the II or MM
        /// prefix. It returns that directory's orientation tag (274) only when the tag is a single
        /// SHORT holding 1–8. Any structural problem falls back to 1, which means no rotation.
        /// </summary>
        static int ExifOrientation(byte[] data, int start, int end)
        {
            if (end - start < 8) return 1;
            var little = data[start] == (byte)'I' && data[start + 1] == (byte)'I';
            if (!little && (data[start] != (byte)'M' || data[start + 1] != (byte)'M')) return 1;
            if (Tiff16(data, start + 2, little) != 42) return 1;
            var first = Tiff32(data, start + 4, little);
            if (first < 8 || first > end - start - 2) return 1;
            var table = start + (int)first;
            var count = Tiff16(data, table, little);
            // Each directory entry takes 12 bytes after the 2-byte count, so a count that would
            // read past the segment end is refused.
            if (count > (end - table - 2) / 12) return 1;
            for (var index = 0; index < count; index++)
            {
                var entry = table + 2 + index * 12;
                if (Tiff16(data, entry, little) != 274) continue;
                if (Tiff16(data, entry + 2, little) != 3 ||
                    Tiff32(data, entry + 4, little) != 1) return 1;
                // For a single SHORT the value sits in the first two bytes of the 4-byte value
                // field, read in the block's byte order.
                var value = Tiff16(data, entry + 8, little);
                return value >= 1 && value <= 8 ? value : 1;
            }
            return 1;
        }
    }
}
