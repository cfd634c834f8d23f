/*
 * Loads, scales, caches and imports cover artwork textures keyed by file path, ignoring case.
 * Request and Preload put a shared Pending entry per path into an urgent or a background queue.
 * Pump starts at most three Load coroutines on the app instance, and each finished load stores its
 * texture, answers every waiter through Complete and pumps again. Forget and Clear cancel work in
 * flight. Clear also bumps a generation counter, so loads started earlier discard their results.
 * Get is a synchronous, cache-filling alternative, and Import copies a chosen image into storage
 * under a content-hash name. CoverImage and DifficultySurface are GlassSurface meshes that feed
 * per-vertex values to their own shaders.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;

namespace HopSlash
{
    public static class CoverArt
    {
        /// <summary>
        /// One in-flight or queued load for a path. It is shared by every caller that asks for that
        /// path before it finishes.
        /// </summary>
        sealed class Pending
        {
            public string path;
            public int generation;
            /// <summary>
            /// started stops a second launch when the same item sits in both queues. priority
            /// records that it has already been queued as urgent. invalidated marks a cancelled
            /// item.
            /// </summary>
            public bool started, priority, invalidated;
            public UnityWebRequest request;
            public readonly List<Action<Texture2D>> callbacks = new List<Action<Texture2D>>();
        }

        const int MaxConcurrentLoads = 3;
        static readonly Dictionary<string, Texture2D> textures = new Dictionary<string, Texture2D>(StringComparer.OrdinalIgnoreCase);
        static readonly Dictionary<string, Pending> pending = new Dictionary<string, Pending>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// An item can appear here and in the background queue at once; Pump skips whichever copy
        /// is dequeued second.
        /// </summary>
        static readonly Queue<Pending> urgentRequests = new Queue<Pending>();
        static readonly Queue<Pending> backgroundRequests = new Queue<Pending>();
        /// <summary>
        /// clearGeneration counts Clear calls. Items remember the value they were created under and
        /// are stale once it moves on.
        /// </summary>
        static int activeLoads, clearGeneration;
        /// <summary>
        /// Re-entrancy guard: a Load that finishes without yielding calls Pump from inside Pump's
        /// own StartCoroutine call.
        /// </summary>
        static bool pumping;

        public static Texture2D Cached(string path) => path != null && textures.TryGetValue(path, out var texture) ? texture : null;

        public static void Request(string path, Action<Texture2D> ready) => Enqueue(path, ready, true);

        /// <summary>
        /// Yields until every distinct non-blank path has answered once, whether with a texture or
        /// null. Cached paths answer at once during Enqueue.
        /// </summary>
        public static IEnumerator Preload(IEnumerable<string> paths)
        {
            var unique = new HashSet<string>(StringComparer.OrdinalIgnoreCase); var queue = new List<string>();
            foreach (string path in paths) if (!string.IsNullOrWhiteSpace(path) && unique.Add(path)) queue.Add(path);
            int remaining = queue.Count;
            foreach (string path in queue) Enqueue(path, _ => remaining--, false);
            while (remaining > 0) yield return null;
        }

        static void Enqueue(string path, Action<Texture2D> ready, bool priority)
        {
            if (string.IsNullOrWhiteSpace(path)) { Invoke(ready, null); return; }
            var cached = Cached(path);
            if (cached) { Invoke(ready, cached); return; }
            if (!HopSlashApp.Instance) { Invoke(ready, null); return; }
            // A path already pending gains only another callback, so one file is never loaded
            // twice at the same time.
            if (!pending.TryGetValue(path, out var item))
            {
                item = new Pending { path = path, generation = clearGeneration, priority = priority };
                pending.Add(path, item);
                (priority ? urgentRequests : backgroundRequests).Enqueue(item);
            }
            else if (priority && !item.started && !item.priority)
            {
                // A background item that has not started yet is promoted by queuing it again as
                // urgent.
                item.priority = true; urgentRequests.Enqueue(item);
            }
            if (ready != null) item.callbacks.Add(ready);
            Pump();
        }

        /// <summary>
        /// An item is live only if it was not cancelled, belongs to the current generation and is
        /// still the registered entry for its path.
        /// </summary>
        static bool Current(Pending item) => !item.invalidated && item.generation == clearGeneration &&
            pending.TryGetValue(item.path, out var active) && ReferenceEquals(active, item);

        static void Pump()
        {
            if (pumping || !HopSlashApp.Instance) return;
            pumping = true;
            try
            {
                // Urgent items drain first, and stale or already started ones are dropped without
                // using a slot.
                while (activeLoads < MaxConcurrentLoads && (urgentRequests.Count > 0 || backgroundRequests.Count > 0))
                {
                    var item = urgentRequests.Count > 0 ? urgentRequests.Dequeue() : backgroundRequests.Dequeue();
                    if (item.started || !Current(item)) continue;
                    item.started = true; activeLoads++;
                    // Slots are freed in Load's finally block, which pumps again to fill them.
                    HopSlashApp.Instance.StartCoroutine(Load(item));
                }
            }
            finally { pumping = false; }
        }

        static IEnumerator Load(Pending item)
        {
            Texture2D texture = null;
            UnityWebRequest request = null;
            try
            {
                try
                {
                    // A missing file leaves request null. The load then completes straight away,
                    // and its waiters receive null.
                    if (File.Exists(item.path)) request = UnityWebRequestTexture.GetTexture(new Uri(Path.GetFullPath(item.path)).AbsoluteUri, true);
                    item.request = request;
                }
                catch (Exception exception) { Debug.LogWarning("Artwork could not be opened: " + exception.Message); }
                if (request != null)
                {
                    yield return request.SendWebRequest();
                    if (Current(item) && request.result == UnityWebRequest.Result.Success)
                    {
                        // The second argument of GetTexture asks for a non-readable texture.
                        // Resize keeps it non-readable too.
                        try { texture = DownloadHandlerTexture.GetContent(request); texture = Resize(texture, true); }
                        catch (Exception exception) { if (texture) UnityEngine.Object.Destroy(texture); texture = null; Debug.LogWarning("Artwork could not be decoded: " + exception.Message); }
                    }
                }
                if (Current(item) && texture)
                {
                    // Get may have cached this path during the wait. The existing texture wins, so
                    // nothing that already holds it is left with a destroyed object.
                    if (Cached(item.path)) { UnityEngine.Object.Destroy(texture); texture = null; }
                    else { Configure(texture); textures[item.path] = texture; texture = null; }
                }
            }
            finally
            {
                // Any texture not handed to the cache, whether stale, rejected or duplicate, is
                // destroyed here.
                if (texture) UnityEngine.Object.Destroy(texture);
                item.request = null;
                request?.Dispose();
                activeLoads--;
                // Only the live entry removes itself. After Forget or Clear a newer item may own
                // the key.
                if (Current(item)) pending.Remove(item.path);
                Complete(item);
                Pump();
            }
        }

        /// <summary>
        /// Shrinks anything larger than 1024 on its long side, keeping the aspect ratio. For
        /// example, 4096×2048 gives scale 0.25 and 1024×512, and 3000×1000 gives 1024×341. On
        /// success the input is destroyed. On failure the input is left to the caller and only the
        /// partial result is freed.
        /// </summary>
        static Texture2D Resize(Texture2D texture, bool nonReadable)
        {
            if (!texture || (texture.width <= 1024 && texture.height <= 1024)) return texture;
            float scale = 1024f / Mathf.Max(texture.width, texture.height);
            int width = Mathf.Max(1, Mathf.RoundToInt(texture.width * scale)), height = Mathf.Max(1, Mathf.RoundToInt(texture.height * scale));
            // The active render target is restored in finally, so rendering that was in progress
            // is not redirected.
            RenderTexture previous = RenderTexture.active;
            RenderTexture temporary = RenderTexture.GetTemporary(width, height, 0, RenderTextureFormat.ARGB32);
            Texture2D result = null;
            try
            {
                Graphics.Blit(texture, temporary);
                RenderTexture.active = temporary;
                result = new Texture2D(width, height, TextureFormat.RGBA32, false);
                result.ReadPixels(new Rect(0, 0, width, height), 0, 0);
                result.Apply(false, nonReadable);
                UnityEngine.Object.Destroy(texture);
                return result;
            }
            catch
            {
                if (result) UnityEngine.Object.Destroy(result);
                throw;
            }
            finally
            {
                RenderTexture.active = previous;
                RenderTexture.ReleaseTemporary(temporary);
            }
        }

        static void Configure(Texture2D texture)
        {
            texture.wrapMode = TextureWrapMode.Clamp;
            texture.filterMode = FilterMode.Bilinear;
            texture.name = "Map artwork";
        }

        static void Invoke(Action<Texture2D> ready, Texture2D texture)
        {
            try { ready?.Invoke(texture); }
            catch (Exception exception) { Debug.LogException(exception); }
        }

        /// <summary>
        /// The list is copied and cleared before any callback runs. When Cancel answers first, the
        /// later Complete in Load's finally finds nothing left, so each waiter hears exactly once.
        /// </summary>
        static void Complete(Pending item)
        {
            Action<Texture2D>[] callbacks = item.callbacks.ToArray();
            item.callbacks.Clear();
            // A cancelled or stale item answers null even if the cache holds a texture for the
            // path.
            foreach (Action<Texture2D> callback in callbacks) Invoke(callback, !item.invalidated && item.generation == clearGeneration ? Cached(item.path) : null);
        }

        static void Cancel(Pending item)
        {
            item.invalidated = true;
            try { item.request?.Abort(); }
            catch (Exception exception) { Debug.LogWarning("Artwork cancellation: " + exception.Message); }
            // Waiters always see an answer. Import readiness therefore cannot outlive a failed,
            // unmounted, cancelled or corrupted preview forever.
            Complete(item);
        }

        /// <summary>
        /// Returns a path under GameStorage.Root/Images named by the SHA-256 of the source bytes in
        /// lowercase hex, with the image re-encoded as PNG. Picking the same file twice reuses the
        /// stored copy. Files over 32,000,000 bytes or over 8192 pixels on either side raise
        /// ArgumentException.
        /// </summary>
        public static string Import(string source)
        {
            // A length check is also an allocation cap: never read a selected file wholesale before proving it is modest.
            if (!File.Exists(source) || new FileInfo(source).Length > 32_000_000) throw new ArgumentException("32 MB以下のPNG / JPEGを選んでください");
            byte[] data = File.ReadAllBytes(source);
            var probe = new Texture2D(2, 2);
            try
            {
                if (!probe.LoadImage(data) || probe.width > 8192 || probe.height > 8192) throw new ArgumentException("8192px以下のPNG / JPEGを選んでください");
                using var sha = SHA256.Create();
                string digest = BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "").ToLowerInvariant();
                string directory = Path.Combine(GameStorage.Root, "Images"); Directory.CreateDirectory(directory);
                string file = Path.Combine(directory, digest + ".png");
                if (!File.Exists(file)) File.WriteAllBytes(file, probe.EncodeToPNG());
                return file;
            }
            finally { UnityEngine.Object.Destroy(probe); }
        }

        /// <summary>
        /// Synchronous load that skips the queue. Its result stays CPU-readable and shares the
        /// cache with Request.
        /// </summary>
        public static Texture2D Get(string path)
        {
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return null;
            // The truthiness test also rejects cached textures that Unity has already destroyed.
            if (textures.TryGetValue(path, out var cached) && cached) return cached;
            var texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            try
            {
                if (!texture.LoadImage(File.ReadAllBytes(path))) throw new ArgumentException("Invalid cover image");
                texture = Resize(texture, false);
                Configure(texture);
                textures[path] = texture;
                return texture;
            }
            catch { UnityEngine.Object.Destroy(texture); return null; }
        }

        public static void Forget(string path)
        {
            if (path == null) return;
            if (textures.Remove(path, out var texture) && texture) UnityEngine.Object.Destroy(texture);
            // The entry is removed before Cancel, so the coroutine still running sees its item as
            // stale and throws its texture away.
            if (pending.TryGetValue(path, out var item)) { pending.Remove(path); Cancel(item); }
            Pump(); // Cancelling one old image must not strand unrelated artwork drained by this generation.
        }

        public static void Clear()
        {
            // Raising the generation makes every load already running non-current before their
            // entries are cancelled.
            clearGeneration++;
            var cancelled = new List<Pending>(pending.Values); pending.Clear();
            urgentRequests.Clear(); backgroundRequests.Clear();
            foreach (var texture in textures.Values) if (texture) UnityEngine.Object.Destroy(texture);
            textures.Clear();
            foreach (var item in cancelled) Cancel(item);
            Pump();
        }
    }

    public class CoverImage : GlassSurface
    {
        static Material cover;
        public Texture artwork;
        public float brightness = 1f;
        /// <summary>
        /// With no artwork, the plain white texture stands in for the sampler.
        /// </summary>
        public override Texture mainTexture => artwork ? artwork : Texture2D.whiteTexture;

        protected override void OnEnable()
        {
            base.OnEnable();
            // Every CoverImage uses one static material built from the CoverCard shader.
            if (!cover) cover = new Material(Resources.Load<Shader>("CoverCard"));
            material = cover;
            raycastTarget = false;
        }

        protected override void OnPopulateMesh(VertexHelper vh)
        {
            base.OnPopulateMesh(vh);
            var vertex = new UIVertex();
            for (int i = 0; i < vh.currentVertCount; i++)
            {
                vh.PopulateUIVertex(ref vertex, i);
                // The second UV set carries brightness and the overlayRim flag as 1 or 0 into the
                // shader.
                vertex.uv2 = new Vector4(brightness, overlayRim ? 1 : 0, 0, 0);
                vh.SetUIVertex(vertex, i);
            }
        }
    }

    /// <summary>One small shader-owned card per difficulty.</summary>
    public sealed class DifficultySurface : GlassSurface
    {
        static Material shared;
        public float selected;

        protected override void OnEnable()
        {
            base.OnEnable();
            if (!shared)
                shared = new Material(Resources.Load<Shader>("DifficultyCard")) { hideFlags = HideFlags.HideAndDontSave };
            material = shared;
        }

        /// <summary>
        /// Builds a single quad that reaches 18 units past the rect on every side. Vertices go 0
        /// bottom-left, 1 bottom-right, 2 top-right and 3 top-left.
        /// </summary>
        protected override void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            Rect r = rectTransform.rect;
            for (int i = 0; i < 4; i++)
            {
                float u = i == 1 || i == 2 ? 1 : 0, v = i >= 2 ? 1 : 0;
                var vertex = UIVertex.simpleVert;
                vertex.position = new Vector2(Mathf.Lerp(r.xMin - 18, r.xMax + 18, u), Mathf.Lerp(r.yMin - 18, r.yMax + 18, v));
                vertex.color = color;
                vertex.uv0 = new Vector2(u, v);
                // uv1 passes the real rect size and a value proportional to height: 20/68 of it,
                // so a height of 68 gives 20.
                vertex.uv1 = new Vector4(r.width, r.height, r.height * 20f / 68f, 0);
                // uv2 passes the selected amount and the inherited press amount to the shader.
                vertex.uv2 = new Vector4(selected, press, 0, 0);
                vh.AddVert(vertex);
            }
            vh.AddTriangle(0, 1, 2); vh.AddTriangle(0, 2, 3);
        }
    }
}
