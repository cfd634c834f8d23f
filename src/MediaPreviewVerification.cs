/*
 * Runs a self-contained regression of the room service's preview media codec. It drives private
 * members of EosRoomService through reflection: validation, storing source images, reassembling
 * chunked transfers, answering media requests, expiring pending transfers, cache eviction and a
 * packaged PNG header check. Start runs the groups one after another, and each test goes through
 * Case, which turns a thrown exception into a FAIL line. Every result is appended to one shared
 * list that is rewritten to a report file in the isolated storage root. The process then exits
 * with code 1 if any check failed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;

namespace HopSlash
{
    /// <summary>Verifies the production native preview codec in an isolated process without EOS networking.</summary>
    public sealed class MediaPreviewVerification : MonoBehaviour
    {
        /// <summary>
        /// Every PASS/FAIL line in order; Check writes the whole list out again after each
        /// addition.
        /// </summary>
        private readonly List<string> checks = new List<string>();
        private const BindingFlags InstanceFields = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;
        private static readonly Type ServiceType = typeof(EosRoomService);
        /// <summary>
        /// Nested private types of the service; Message and Register build instances of them with
        /// their nonpublic constructors.
        /// </summary>
        private static readonly Type MessageType = ServiceType.GetNestedType("Message", BindingFlags.NonPublic);
        private static readonly Type IncomingType = ServiceType.GetNestedType("Incoming", BindingFlags.NonPublic);
        /// <summary>
        /// Chunk size the fixtures use to split payloads. It must match the service's own split, or
        /// the chunk-count and length checks below would not line up.
        /// </summary>
        private const int ChunkBytes = 640;
        private string directory;
        private string report;
        private bool failed;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Begin()
        {
            // Only an isolated storage root together with the explicit --verify-media-preview
            // argument starts the run, so ordinary launches never create the verifier object.
            if (!GameStorage.Isolated || !Environment.GetCommandLineArgs().Contains("--verify-media-preview")) return;
            VerificationRunner.Active = true;
            new GameObject("Explicit isolated media preview verification").AddComponent<MediaPreviewVerification>();
        }

        private void Check(bool ok, string description)
        {
            // Sticky failure flag: once any check fails, later passes cannot clear it, and it
            // decides the exit code.
            failed |= !ok;
            checks.Add((ok ? "PASS " : "FAIL ") + description);
            // The full file is rewritten each time, so a crash partway through still leaves every
            // result recorded up to that point.
            File.WriteAllLines(report, checks);
        }

        private void Log(string text, string stack, LogType type)
        {
            // Hooked to Unity's log during the run, so any logged error or exception counts as a
            // failure even when no test threw.
            if (type == LogType.Error || type == LogType.Exception) Check(false, "runtime: " + text);
        }

        private void Case(string description, Action test)
        {
            // A test passes by returning normally; the failure text uses the innermost exception's
            // message.
            try { test(); Check(true, description); }
            catch (Exception error) { Check(false, description + " / " + error.GetBaseException().Message); }
        }

        private static void Require(bool ok, string message) { if (!ok) throw new InvalidOperationException(message); }
        private static object Field(object owner, string name) { return owner.GetType().GetField(name, InstanceFields).GetValue(owner); }
        private static void Set(object owner, string name, object value) { owner.GetType().GetField(name, InstanceFields).SetValue(owner, value); }
        private static IDictionary Media(EosRoomService service) { return (IDictionary)Field(service, "media"); }
        private static IDictionary Paths(EosRoomService service) { return (IDictionary)Field(service, "mediaPaths"); }
        private static IDictionary Transfers(EosRoomService service) { return (IDictionary)Field(service, "incoming"); }
        private static object Call(object owner, string method, params object[] arguments)
        {
            // Unwraps the reflection wrapper so callers and Case see the service's own exception
            // rather than TargetInvocationException.
            try { return owner.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(owner, arguments); }
            catch (TargetInvocationException error) { throw error.InnerException ?? error; }
        }
        /// <summary>
        /// Reads a private const of the service straight from metadata, so the tests follow its
        /// actual limits instead of copies.
        /// </summary>
        private static int Constant(string name) { return (int)ServiceType.GetField(name, BindingFlags.NonPublic | BindingFlags.Static).GetRawConstantValue(); }
        /// <summary>
        /// Lowercase hex SHA-256 with no separators, 64 characters, the form used as the media key
        /// throughout.
        /// </summary>
        private static string Hash(byte[] bytes) { using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant(); }
        /// <summary>
        /// Builds a raw preview: a 4-byte header with width then height as little-endian 16-bit
        /// values, followed by width*height RGB bytes. For 256x80 that is 4 + 61440 = 61444 bytes.
        /// The byte pattern repeats every 233 bytes from the seed, so different seeds give
        /// different hashes.
        /// </summary>
        private static byte[] Preview(int width, int height, byte seed = 13)
        {
            byte[] payload = new byte[4 + width * height * 3];
            payload[0] = (byte)width; payload[1] = (byte)(width >> 8); payload[2] = (byte)height; payload[3] = (byte)(height >> 8);
            for (int index = 4; index < payload.Length; index++) payload[index] = (byte)(seed + (index - 4) % 233);
            return payload;
        }
        internal static byte[] PngHeader(int width, int height)
        {
            byte[] h = new byte[24];
            Buffer.BlockCopy(new byte[]{137,80,78,71,13,10,26,10}, 0, h, 0, 8);
            Buffer.BlockCopy(Encoding.ASCII.GetBytes("IHDR"), 0, h, 12, 4);
            for (int i = 0; i < 4; i++) { h[16 + i] = (byte)(width >> (24 - i*8)); h[20 + i] = (byte)(height >> (24 - i*8)); }
            return h;
        }
        private static object Register(EosRoomService service, string hash, string peer = "fixture-peer", double age = 0)
        {
            object incoming = Activator.CreateInstance(IncomingType, true);
            // Back-dating since by age seconds lets the timeout test make a transfer look old
            // without waiting.
            Set(incoming, "peer", peer); Set(incoming, "since", DateTime.UtcNow.AddSeconds(-age));
            // Pre-registers a pending transfer under the hash, as if this side had requested it
            // from peer; chunks are only expected for registered hashes.
            Transfers(service).Add(hash, incoming);
            return incoming;
        }
        private static object Message(string hash, int index, int count, string data, string kind = "media-chunk")
        {
            object value = Activator.CreateInstance(MessageType, true);
            Set(value, "kind", kind); Set(value, "hash", hash); Set(value, "index", index);
            Set(value, "count", count); Set(value, "data", data); return value;
        }
        private static object Chunk(string hash, byte[] bytes, int index, int count = -1)
        {
            // Default count is the ceiling of length / 640. Example: 61444 bytes gives 97 chunks,
            // the last one carrying only 4 bytes.
            if (count < 0) count = (bytes.Length + ChunkBytes - 1) / ChunkBytes;
            // The last chunk is shortened to whatever remains, so offset + length never runs past
            // the array.
            int offset = index * ChunkBytes, length = Math.Min(ChunkBytes, bytes.Length - offset);
            return Message(hash, index, count, Convert.ToBase64String(bytes, offset, length));
        }
        private static void Receive(EosRoomService service, string peer, object message) { Call(service, "HandleMedia", peer, message); }
        private static void AllChunks(EosRoomService service, string hash, byte[] bytes, bool reverse = false)
        {
            int count = (bytes.Length + ChunkBytes - 1) / ChunkBytes;
            // With reverse set, chunks arrive from last to first, which checks that reassembly
            // places data by index rather than by arrival order.
            for (int step = 0; step < count; step++) Receive(service, "fixture-peer", Chunk(hash, bytes, reverse ? count - step - 1 : step));
        }
        private static void Cache(EosRoomService service, byte[] bytes) { Call(service, "CacheMedia", Hash(bytes), bytes); }
        /// <summary>
        /// The outgoing collection's type is not referenced here, so its Count is read by
        /// reflection.
        /// </summary>
        private static int Queued(EosRoomService service) { return (int)Field(service, "outgoing").GetType().GetProperty("Count").GetValue(Field(service, "outgoing")); }

        private IEnumerator Start()
        {
            // Fixtures and the report live under the isolated root, keeping them apart from real
            // player data.
            directory = GameStorage.Root;
            Directory.CreateDirectory(directory);
            report = Path.Combine(directory, "media-preview-checks.txt");
            Application.logMessageReceived += Log;
            // Waits one frame so the scene and graphics device are ready before StoreMedia renders
            // textures.
            yield return new WaitForEndOfFrame();

            FormatChecks();
            StoreChecks();
            ReassemblyChecks();
            QueueChecks();
            TimeoutChecks();
            PackagePngChecks();
            // Cache checks are a coroutine because they yield frames between fixtures; the other
            // groups run synchronously within one frame.
            yield return CacheChecks();

            // Unhooked before the summary line so errors logged after the run do not count against
            // it.
            Application.logMessageReceived -= Log;
            Check(!failed, "isolated native media codec regression complete; no EOS connection or peer-network claim");
            // The exit code reflects the sticky flag; in the editor the object is only removed so
            // the editor stays open.
            if (!Application.isEditor) Application.Quit(failed ? 1 : 0);
            Destroy(this);
        }

        private void FormatChecks()
        {
            Case("new 1024x320 cover, legacy 256x80 cover and 64x64 avatar payloads validate exactly", () =>
            {
                // These are the three layouts the tests treat as valid: 1024x320 and 256x80 covers
                // and 64x64 avatars.
                Require(EosRoomService.ValidPreview(Preview(1024, 320)) && EosRoomService.ValidPreview(Preview(256, 80)) && EosRoomService.ValidPreview(Preview(64, 64)), "known preview layout rejected");
                // 983044 is 4 + 1024*320*3, the largest cover. 1537 is the ceiling of 983044 /
                // 640: 1536 full chunks plus one 4-byte chunk.
                Require(Constant("MaxMediaBytes") == 983044 && Constant("MaxMediaChunks") == 1537, "preview/chunk bound does not match the production dimensions");
            });
            Case("null, truncated headers, arbitrary dimensions and excessive byte lengths are rejected", () =>
            {
                // Includes swapped dimensions (80x256) and sizes one pixel off in either axis, so
                // only exact layouts may pass, not any size that fits within the limit.
                foreach (byte[] invalid in new[] { null, Array.Empty<byte>(), new byte[3], Preview(1024, 319), Preview(1023, 320), Preview(80, 256), Preview(64, 63), new byte[Constant("MaxMediaBytes") + 1] })
                    Require(!EosRoomService.ValidPreview(invalid), "invalid preview accepted");
                byte[] exact = Preview(256, 80);
                // The header is correct but the body is one byte short or long, so the length must
                // equal 4 + w*h*3 exactly.
                Require(!EosRoomService.ValidPreview(exact.Take(exact.Length - 1).ToArray()) && !EosRoomService.ValidPreview(exact.Concat(new byte[1]).ToArray()), "off-by-one preview length accepted");
                // A bare header claiming 65535x65535 with no body must be rejected.
                Require(!EosRoomService.ValidPreview(new byte[] { 255, 255, 255, 255 }), "65535px dimensions accepted");
            });
        }

        private string SourceFixture()
        {
            // A 640x480 gradient: red rises from 32 to 223 across x, green from 64 to 192 down y,
            // blue stays 192. At the centre this gives about (127, 128, 192), which is what
            // StoreChecks compares the downscaled preview against.
            var texture = new Texture2D(ChunkBytes, 480, TextureFormat.RGB24, false);
            Color32[] pixels = new Color32[ChunkBytes * 480];
            for (int y = 0; y < 480; y++) for (int x = 0; x < ChunkBytes; x++) pixels[y * ChunkBytes + x] = new Color32((byte)(32 + 191 * x / 639), (byte)(64 + 128 * y / 479), 192, 255);
            texture.SetPixels32(pixels); texture.Apply();
            // The texture is destroyed at once; only the encoded PNG on disk is used by the tests.
            string path = Path.Combine(directory, "media-gradient-source.png"); File.WriteAllBytes(path, texture.EncodeToPNG()); Destroy(texture);
            return path;
        }

        private void StoreChecks()
        {
            string source = SourceFixture();
            // Four cases: cover or avatar, each with sRGBWrite starting off and on, to show
            // StoreMedia restores whatever state it found.
            foreach (bool avatar in new[] { false, true })
                foreach (bool srgb in new[] { false, true })
                    Case((avatar ? "64px avatar" : "1024px cover") + " production StoreMedia restores GPU state when sRGBWrite starts " + srgb, () =>
                    {
                        var service = new EosRoomService();
                        // A private 4x4 target is made active before the call, so a leaked or
                        // reset render target can be detected.
                        var renderTexture = new RenderTexture(4, 4, 0); renderTexture.Create();
                        var priorTarget = RenderTexture.active; bool priorSrgb = GL.sRGBWrite;
                        try
                        {
                            RenderTexture.active = renderTexture; GL.sRGBWrite = srgb;
                            string hash = (string)Call(service, "StoreMedia", source, avatar);
                            byte[] cached = (byte[])Media(service)[hash];
                            // Reads back the little-endian header that Preview also writes.
                            int width = cached[0] | cached[1] << 8, height = cached[2] | cached[3] << 8;
                            Require(width == (avatar ? 64 : 1024) && height == (avatar ? 64 : 320), "wrong preview dimensions");
                            Require(EosRoomService.ValidPreview(cached) && Hash(cached) == hash, "cached bytes/hash disagree");
                            Require(RenderTexture.active == renderTexture && GL.sRGBWrite == srgb, "active render target or sRGBWrite leaked");
                            // Byte offset of the centre pixel. For 1024x320: 4 + (160*1024 +
                            // 512)*3 = 493060.
                            int pixel = 4 + (height / 2 * width + width / 2) * 3;
                            // Each channel must stay within 3 of the linear gradient value. An
                            // sRGB/linear conversion would move mid-tones well past that
                            // tolerance.
                            Require(Math.Abs(cached[pixel] - 128) <= 3 && Math.Abs(cached[pixel + 1] - 128) <= 3 && Math.Abs(cached[pixel + 2] - 192) <= 3, "preview colors underwent an unintended gamma conversion");
                            string path = (string)Paths(service)[hash];
                            Require(File.Exists(path), "production preview PNG not cached");
                            var cachedTexture = CoverArt.Get(path);
                            // CoverArt decodes the cached PNG file, so this checks that the disk
                            // copy keeps the preview size.
                            Require(cachedTexture && cachedTexture.width == width && cachedTexture.height == height, "cached PNG dimensions changed");
                            // The service's platform and p2p fields must stay null, showing the
                            // test never touched EOS networking.
                            Require(!service.Connected && Field(service, "platform") == null && Field(service, "p2p") == null, "isolated service unexpectedly connected");
                            service.Dispose();
                        }
                        finally { RenderTexture.active = priorTarget; GL.sRGBWrite = priorSrgb; renderTexture.Release(); Destroy(renderTexture); }
                    });
            Case("missing source image does not change GPU state or create a preview", () =>
            {
                var service = new EosRoomService(); var priorTarget = RenderTexture.active; bool priorSrgb = GL.sRGBWrite;
                // An empty string with an empty media map is the expected result for a missing
                // file.
                Require((string)Call(service, "StoreMedia", Path.Combine(directory, "not-present.png"), false) == "" && Media(service).Count == 0, "missing image created media");
                Require(RenderTexture.active == priorTarget && GL.sRGBWrite == priorSrgb, "missing-image path changed GPU state");
                service.Dispose();
            });
        }

        private void ReassemblyChecks()
        {
            foreach (var dimensions in new[] { new Vector2Int(1024, 320), new Vector2Int(256, 80), new Vector2Int(64, 64) })
            {
                Case(dimensions.x + "x" + dimensions.y + " chunks reassemble out of order and preserve exact bytes/hash", () =>
                {
                    byte[] payload = Preview(dimensions.x, dimensions.y); string hash = Hash(payload);
                    // Each size is sent in reverse chunk order under a registered hash. Afterwards
                    // the transfer must be gone and the bytes cached exactly.
                    var service = new EosRoomService(); Register(service, hash, "fixture-peer"); AllChunks(service, hash, payload, true);
                    Require(!Transfers(service).Contains(hash) && Media(service).Contains(hash) && ((byte[])Media(service)[hash]).SequenceEqual(payload), "reassembled preview differs or remains pending");
                    Require(File.Exists((string)Paths(service)[hash]), "reassembled preview not written to isolated cache");
                    service.Dispose();
                });
            }
            Case("wrong peer and unsolicited valid hash cannot allocate or advance a transfer", () =>
            {
                byte[] payload = Preview(256, 80); string hash = Hash(payload);
                var service = new EosRoomService(); var incoming = Register(service, hash);
                // Right hash but wrong sender: a registered transfer belongs to its recorded peer.
                Receive(service, "wrong-peer", Chunk(hash, payload, 0));
                // A well-formed hash that was never registered, from the expected peer.
                Receive(service, "fixture-peer", Chunk(new string('a', 64), payload, 0));
                // A null chunks array shows nothing was allocated, not merely that nothing was
                // counted.
                Require((int)Field(incoming, "received") == 0 && Field(incoming, "chunks") == null && Media(service).Count == 0, "untrusted peer advanced the transfer");
                service.Dispose();
            });
            Case("duplicate and conflicting duplicate chunks never increment or replace an accepted chunk", () =>
            {
                byte[] payload = Preview(256, 80); string hash = Hash(payload);
                var service = new EosRoomService(); var incoming = Register(service, hash);
                Receive(service, "fixture-peer", Chunk(hash, payload, 0)); Receive(service, "fixture-peer", Chunk(hash, payload, 0));
                // Index 0 is sent three times, the last with one byte flipped inside the first 640
                // bytes. Only the first copy may count or be kept.
                byte[] altered = (byte[])payload.Clone(); altered[100] ^= 1; Receive(service, "fixture-peer", Chunk(hash, altered, 0));
                Require((int)Field(incoming, "received") == 1, "duplicate chunk changed received count");
                // Sending every chunk afterwards must still give the original payload, so the
                // altered duplicate did not overwrite chunk 0.
                AllChunks(service, hash, payload); Require(Media(service).Contains(hash) && ((byte[])Media(service)[hash]).SequenceEqual(payload), "conflicting duplicate replaced trusted bytes");
                service.Dispose();
            });
            Case("invalid indices, excessive chunk counts, malformed Base64 and oversized/short nonfinal chunks are rejected before allocation", () =>
            {
                byte[] payload = Preview(256, 80); string hash = Hash(payload);
                var service = new EosRoomService(); var incoming = Register(service, hash);
                string chunk = Convert.ToBase64String(payload, 0, ChunkBytes);
                // For a 61444-byte payload (97 chunks), each message breaks one rule: count 0,
                // count over the maximum, index -1, index equal to count, non-Base64 text, empty
                // data, 641 bytes, a 1-byte nonfinal chunk, and 860 'A' characters that decode to
                // 645 bytes.
                foreach (object invalid in new[] { Message(hash, 0, 0, chunk), Message(hash, 0, Constant("MaxMediaChunks") + 1, chunk), Message(hash, -1, 97, chunk), Message(hash, 97, 97, chunk), Message(hash, 0, 97, "invalid!"), Message(hash, 0, 97, ""), Message(hash, 0, 97, Convert.ToBase64String(new byte[641])), Message(hash, 0, 97, Convert.ToBase64String(new byte[1])), Message(hash, 0, 97, new string('A', 860)) })
                    Receive(service, "fixture-peer", invalid);
                Require((int)Field(incoming, "received") == 0 && Field(incoming, "chunks") == null, "invalid chunk allocated or advanced a transfer");
                // One valid chunk fixes the transfer's count at 97.
                Receive(service, "fixture-peer", Chunk(hash, payload, 0));
                // A later chunk claiming a total of 96 conflicts with that count and must not be
                // counted.
                Receive(service, "fixture-peer", Message(hash, 1, 96, chunk));
                Require((int)Field(incoming, "received") == 1, "inconsistent chunk count advanced the transfer");
                service.Dispose();
            });
            Case("valid-layout data with a mismatching SHA256 is discarded without a cache file", () =>
            {
                // Same length and a valid layout, so only the SHA-256 comparison can catch the
                // flipped byte.
                byte[] payload = Preview(256, 80), altered = (byte[])payload.Clone(); altered[100] ^= 1; string hash = Hash(payload);
                var service = new EosRoomService(); Register(service, hash); AllChunks(service, hash, altered);
                // A rejected transfer must also be removed from the pending map so it does not
                // linger until timeout.
                Require(!Transfers(service).Contains(hash) && !Media(service).Contains(hash) && !Paths(service).Contains(hash), "hash mismatch was cached or left pending");
                service.Dispose();
            });
            Case("fully assembled data with unsupported dimensions is rejected despite a correct hash", () =>
            {
                // The hash really matches 256x79 data, so rejection must come from layout
                // validation after assembly.
                byte[] payload = Preview(256, 79); string hash = Hash(payload);
                var service = new EosRoomService(); Register(service, hash); AllChunks(service, hash, payload);
                Require(!Transfers(service).Contains(hash) && Media(service).Count == 0, "invalid assembled layout cached");
                service.Dispose();
            });
            Case("maximum allowed chunk count still rejects an assembled payload exceeding the byte limit", () =>
            {
                // 1537 * 640 = 983680 bytes: within the chunk limit but above the 983044-byte
                // maximum, so the final size check must reject it.
                byte[] payload = new byte[Constant("MaxMediaChunks") * ChunkBytes]; string hash = Hash(payload);
                var service = new EosRoomService(); Register(service, hash); AllChunks(service, hash, payload);
                Require(!Transfers(service).Contains(hash) && Media(service).Count == 0, "oversized reassembly cached");
                service.Dispose();
            });
        }

        private void QueueChecks()
        {
            Case("media-get only queues currently shared cached media and rejects unshared previews", () =>
            {
                byte[] payload = Preview(1024, 320); string hash = Hash(payload);
                var service = new EosRoomService(); Cache(service, payload);
                // Cached but not referenced as this player's media, so a request must queue
                // nothing.
                Receive(service, "fixture-peer", Message(hash, 0, 0, null, "media-get")); Require(Queued(service) == 0, "unshared media disclosed");
                // Setting ownAvatar to the hash marks the cover as shared; one request should then
                // queue all 1537 chunks.
                Set(service, "ownAvatar", hash); Receive(service, "fixture-peer", Message(hash, 0, 0, null, "media-get"));
                Require(Queued(service) == Constant("MaxMediaChunks"), "shared cover not fully queued");
                Receive(service, "fixture-peer", Message(hash, 0, 0, null, "media-get"));
                // A repeat request from the same peer must not queue the cover again.
                Require(Queued(service) == Constant("MaxMediaChunks"), "same peer bypassed media request rate limit");
                service.Dispose();
            });
            Case("outgoing queue accepts four complete covers and rejects another cover before queuing partial data", () =>
            {
                byte[] payload = Preview(1024, 320); string hash = Hash(payload);
                var service = new EosRoomService(); Cache(service, payload); Set(service, "ownAvatar", hash);
                for (int index = 0; index < 4; index++) Receive(service, "fixture-peer-" + index, Message(hash, 0, 0, null, "media-get"));
                // Four different peers fill the queue to exactly 4 * 1537 = 6148 chunks, which
                // must equal MaxQueuedMediaChunks.
                int full = Queued(service); Require(full == Constant("MaxMediaChunks") * 4 && full == Constant("MaxQueuedMediaChunks"), "four-cover outgoing bound incorrect");
                // A fifth request is refused entirely, not queued partly up to the limit.
                Receive(service, "extra-peer", Message(hash, 0, 0, null, "media-get")); Require(Queued(service) == full, "outgoing queue exceeded bounded full-cover capacity");
                service.Dispose();
            });
        }

        private void TimeoutChecks()
        {
            Case("pending transfers survive at 55 seconds and expire after the 60-second transfer window", () =>
            {
                var service = new EosRoomService(); string expired = new string('a', 64), retained = new string('b', 64);
                // One transfer back-dated 61 seconds and one 55 seconds; a single TickMedia pass
                // must drop only the older.
                Register(service, expired, age: 61); Register(service, retained, age: 55); Call(service, "TickMedia");
                Require(!Transfers(service).Contains(expired) && Transfers(service).Contains(retained), "media expiry does not respect the extended window");
                Require(!service.Connected && Field(service, "platform") == null && Field(service, "p2p") == null, "timeout fixture connected to EOS");
                service.Dispose();
            });
        }

        private void PackagePngChecks()
        {
            Case("shared-map PNG header accepts 1024px but rejects 1025px and malformed headers", () =>
            {
                MethodInfo validate = typeof(LobbyMapTransfer).GetMethod("ValidatePngHeader", BindingFlags.NonPublic | BindingFlags.Static);
                // Both orientations at 1024x768 must pass; the call throws for a rejected header.
                validate.Invoke(null, new object[] { PngHeader(1024, 768), 24 }); validate.Invoke(null, new object[] { PngHeader(768, 1024), 24 });
                foreach (byte[] invalid in new[] { PngHeader(1025, 768), PngHeader(768, 1025), PngHeader(0, 1), new byte[24] })
                {
                    bool rejected = false;
                    try { validate.Invoke(null, new object[] { invalid, 24 }); }
                    catch (TargetInvocationException error) { rejected = error.InnerException is InvalidDataException; }
                    Require(rejected, "invalid packaged PNG header accepted");
                }
            });
        }

        private IEnumerator CacheChecks()
        {
            var service = new EosRoomService();
            // Caching first and then observing it in a room listing marks this cover as displayed,
            // and eviction must spare it.
            byte[] visible = Preview(1024, 320, 1); string visibleHash = Hash(visible); Cache(service, visible);
            service.ObserveRooms(new[] { new RoomListing { coverHash = visibleHash } });
            byte[] retiredPayload = Preview(1024, 320, 2); string retiredHash = Hash(retiredPayload); Cache(service, retiredPayload);
            // The retired cover is cached but in no listing, and its decoded texture is loaded so
            // its release can be checked after eviction.
            string retiredPath = (string)Paths(service)[retiredHash]; var retiredTexture = CoverArt.Get(retiredPath);
            // Enough fixtures to fill the byte budget; the two extra ones force eviction.
            int fixtures = Constant("MaxCachedMediaBytes") / visible.Length;
            for (int index = 0; index < fixtures + 2; index++)
            {
                // seed is declared inside the loop, so each closure captures its own value.
                byte seed = (byte)(index + 3); var local = service;
                Case("cache admits bounded cover fixture " + index, () => Cache(local, Preview(1024, 320, seed)));
                // Yielding every fourth fixture spreads the PNG work across frames.
                if (index % 4 == 0) yield return null;
            }
            // Extra frames let Unity's deferred Destroy complete before the texture release is
            // checked.
            yield return null;
            yield return null;
            Case("cache remains within its raw-byte and entry budgets while protecting a currently displayed room cover", () =>
            {
                // Raw bytes are summed as long so a large cache cannot overflow the total, and at
                // most 128 entries may remain.
                Require(Media(service).Values.Cast<byte[]>().Sum(value => (long)value.Length) <= Constant("MaxCachedMediaBytes") && Media(service).Count <= 128 && Media(service).Contains(visibleHash) && File.Exists((string)Paths(service)[visibleHash]), "cache budget or visible artwork protection broken");
            });
            Case("retired previews delete their PNG and release CoverArt's decoded texture", () =>
            {
                // A destroyed Unity object compares as false, so !retiredTexture shows CoverArt
                // destroyed the decoded texture.
                Require(!Media(service).Contains(retiredHash) && !Paths(service).Contains(retiredHash) && !File.Exists(retiredPath) && !retiredTexture && CoverArt.Cached(retiredPath) == null, "evicted preview retained disk/media/decoded texture data");
            });
            Case("a full cache of protected map covers declines new data without evicting active artwork", () =>
            {
                // Every remaining entry is put into the lobby map queue by writing the
                // auto-property's backing field, so each cached cover counts as active.
                string[] active = Media(service).Keys.Cast<string>().ToArray();
                LobbySnapshot snapshot = new LobbySnapshot { queue = active.Select(hash => new RoomMap { coverHash = hash }).ToList() };
                Set(service, "<Lobby>k__BackingField", snapshot);
                // With every entry protected, nothing can be evicted, so the new cover must be
                // turned away instead.
                byte[] refused = Preview(1024, 320, 250); string refusedHash = Hash(refused); Cache(service, refused);
                Require(!Media(service).Contains(refusedHash) && active.All(hash => Media(service).Contains(hash)), "active map artwork was evicted to admit new data");
            });
            service.Dispose();
            Case("small avatar previews also respect the independent 128-entry limit", () =>
            {
                var avatars = new EosRoomService(); string first = null;
                // 130 distinct 64x64 previews; the two past the limit should push out the oldest,
                // including the first.
                for (int index = 0; index < 130; index++) { byte[] avatar = Preview(64, 64, (byte)index); if (index == 0) first = Hash(avatar); Cache(avatars, avatar); }
                Require(Media(avatars).Count == 128 && !Media(avatars).Contains(first), "avatar cache exceeded entry limit or failed eviction");
                avatars.Dispose();
            });
        }
    }
}
