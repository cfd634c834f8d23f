// Stand-in for Unity's UnityWebRequest family (not the real engine): file:// is read from disk and http(s) goes through HttpClient on a worker;
// what the worker finds is handed to the main thread in the frame loop, where handlers are called and isDone flips.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    /// <summary>
    /// Unity's UnityWebRequestAsyncOperation also has a webRequest property that leads back to its
    /// request. This stub has no such property, so a caller that awaits only the operation has to
    /// keep its own reference to the request.
    /// </summary>
    public class UnityWebRequestAsyncOperation : AsyncOperation { }

    /// <summary>A request body; the game sends none (its requests are GETs).</summary>
    public class UploadHandler : IDisposable
    {
        public virtual void Dispose() { }
    }

    /// <summary>
    /// Unity's UnityWebRequest also exposes url, downloadProgress, SetRequestHeader and
    /// GetResponseHeader. This stub keeps the URL private and has none of these members.
    /// </summary>
    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress = 0, Success = 1, ConnectionError = 2, ProtocolError = 3, DataProcessingError = 4 }

        public const string kHttpVerbGET = "GET";

        string m_Url;
        UnityWebRequestAsyncOperation m_Operation;
        CancellationTokenSource m_Cancel;
        readonly ConcurrentQueue<Action> m_Inbox = new ConcurrentQueue<Action>();
        bool m_Sent, m_Done, m_Disposed;

        public UnityWebRequest(string url, string method, DownloadHandler downloadHandler, UploadHandler uploadHandler)
        {
            m_Url = url; this.method = method; this.downloadHandler = downloadHandler; this.uploadHandler = uploadHandler;
        }
        public UnityWebRequest(Uri uri, string method, DownloadHandler downloadHandler, UploadHandler uploadHandler)
            : this(uri.IsAbsoluteUri ? uri.AbsoluteUri : uri.OriginalString, method, downloadHandler, uploadHandler) { }

        /// <summary>
        /// In Unity, method, downloadHandler and uploadHandler can be set before the request is
        /// sent. In this stub they are get-only, so only the constructor fixes them.
        /// </summary>
        public string method { get; }
        public DownloadHandler downloadHandler { get; }
        public UploadHandler uploadHandler { get; }
        public bool disposeDownloadHandlerOnDispose { get; set; } = true;
        public int redirectLimit { get; set; } = 32;
        /// <summary>Seconds before the request fails; 0 = no limit.</summary>
        public int timeout { get; set; }

        public Result result { get; private set; } = Result.InProgress;
        public string error { get; private set; }
        public long responseCode { get; private set; }
        public bool isDone => m_Done;

        /// <summary>Starts the transfer on a worker. Handlers are called and the operation completes on the main thread,
        /// in the frame loop (or at once when no frame loop runs).</summary>
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            if (m_Disposed) throw new ObjectDisposedException(nameof(UnityWebRequest));
            if (m_Sent) throw new InvalidOperationException("UnityWebRequest has already been sent; a request can be sent only once");
            m_Sent = true;
            m_Operation = new UnityWebRequestAsyncOperation();
            m_Cancel = new CancellationTokenSource();
            if (timeout > 0) m_Cancel.CancelAfter(TimeSpan.FromSeconds(timeout));
            bool loop = PlayerLoop.isInitialized;
            if (loop) WebRequestPump.Add(this);
            Task work = Task.Run(() => Transfer(m_Cancel.Token));
            // When no frame loop is initialized, this stub blocks the calling thread until the
            // whole transfer ends and then runs the handlers at once, so the operation is already
            // done on return. Unity never blocks in SendWebRequest and completes the request in
            // later frames.
            if (!loop) { work.Wait(); Deliver(); }
            return m_Operation;
        }

        public void Abort()
        {
            if (!m_Sent || m_Done) return;
            m_Cancel?.Cancel();
            Finish(Result.ConnectionError, "Request aborted", responseCode);
        }

        public void Dispose()
        {
            if (m_Disposed) return;
            m_Disposed = true;
            if (m_Sent && !m_Done) Abort();
            WebRequestPump.Remove(this);
            if (disposeDownloadHandlerOnDispose) downloadHandler?.Dispose();
            uploadHandler?.Dispose();
        }

        // ---- worker side: only queues actions for the main thread ----

        void Post(Action action) => m_Inbox.Enqueue(action);

        async Task Transfer(CancellationToken token)
        {
            try
            {
                Uri target;
                if (!Uri.TryCreate(m_Url, UriKind.Absolute, out target))
                {
                    string path = Path.GetFullPath(m_Url ?? "");
                    target = new Uri(path);
                }
                if (target.IsFile) TransferFile(target.LocalPath, token);
                else if (target.Scheme == Uri.UriSchemeHttp || target.Scheme == Uri.UriSchemeHttps) await TransferHttp(target, token);
                else Post(() => Finish(Result.ConnectionError, "Unsupported Protocol", 0));
            }
            catch (OperationCanceledException)
            {
                Post(() => Finish(Result.ConnectionError, timeout > 0 && !m_Done ? "Request timeout" : "Request aborted", responseCode));
            }
            catch (Exception e)
            {
                string message = e.Message;
                Post(() => Finish(Result.ConnectionError, message, responseCode));
            }
        }

        void TransferFile(string path, CancellationToken token)
        {
            DownloadHandler handler = downloadHandler;
            if (!File.Exists(path)) { Post(() => Finish(Result.ConnectionError, "Cannot connect to destination host", 0)); return; }
            long length = new FileInfo(path).Length;
            Post(() => Headers(200, (ulong)length));
            if (handler == null) { Post(() => Complete(200, null)); return; }
            if (handler is DownloadHandlerScript)
            {
                using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    Pump(stream, handler, token);
                Post(() => Complete(200, null));
                return;
            }
            // Engine handlers take the whole content on the worker (decoding included), then finish on the main thread.
            Exception failure = handler.PrepareFromFile(path);
            Post(() => Complete(200, failure));
        }

        async Task TransferHttp(Uri target, CancellationToken token)
        {
            DownloadHandler handler = downloadHandler;
            var settings = new HttpClientHandler { AllowAutoRedirect = redirectLimit > 0 };
            if (redirectLimit > 0) settings.MaxAutomaticRedirections = redirectLimit;
            using (var client = new HttpClient(settings) { Timeout = System.Threading.Timeout.InfiniteTimeSpan })
            using (var message = new HttpRequestMessage(new HttpMethod(method ?? kHttpVerbGET), target))
            {
                using (HttpResponseMessage response = await client.SendAsync(message, HttpCompletionOption.ResponseHeadersRead, token))
                {
                    int code = (int)response.StatusCode;
                    ulong expected = response.Content.Headers.ContentLength is long n && n >= 0 ? (ulong)n : 0;
                    Post(() => Headers(code, expected));
                    if (code >= 300 && code < 400 && redirectLimit <= 0)
                    {
                        Post(() => Finish(Result.ConnectionError, "Redirect limit exceeded", code));
                        return;
                    }
                    Exception failure = null;
                    if (handler != null)
                    {
                        using (Stream body = await response.Content.ReadAsStreamAsync(token))
                        {
                            if (handler is DownloadHandlerScript) Pump(body, handler, token);
                            else
                            {
                                var all = new MemoryStream();
                                var chunk = new byte[65536];
                                int read;
                                while ((read = await body.ReadAsync(chunk, 0, chunk.Length, token)) > 0)
                                {
                                    all.Write(chunk, 0, read);
                                }
                                failure = handler.PrepareFromBytes(all.ToArray());
                            }
                        }
                    }
                    Post(() => Complete(code, failure));
                }
            }
        }

        /// <summary>Reads the body in chunks of the script handler's buffer size and queues each for ReceiveData.</summary>
        void Pump(Stream body, DownloadHandler handler, CancellationToken token)
        {
            int size = handler.ChunkSize;
            while (true)
            {
                token.ThrowIfCancellationRequested();
                if (handler.m_Refused) return;
                var chunk = new byte[size];
                int read = body.Read(chunk, 0, size);
                if (read <= 0) return;
                Post(() => Data(chunk, read));
            }
        }

        // ---- main thread ----

        /// <summary>Runs what the worker queued; called from the frame loop.</summary>
        internal void Deliver()
        {
            while (!m_Done && m_Inbox.TryDequeue(out Action action)) action();
            if (m_Done) WebRequestPump.Remove(this);
        }

        void Headers(int code, ulong expected)
        {
            if (m_Done) return;
            responseCode = code;
            if (expected > 0) downloadHandler?.InvokeContentLength(expected);
        }

        void Data(byte[] chunk, int length)
        {
            if (m_Done) return;
            if (downloadHandler != null && !downloadHandler.InvokeReceiveData(chunk, length))
            {
                m_Cancel?.Cancel();
                Finish(Result.DataProcessingError, "Failed to receive data", responseCode);
            }
        }

        void Complete(int code, Exception failure)
        {
            if (m_Done) return;
            responseCode = code;
            if (code >= 400)
            {
                Finish(Result.ProtocolError, "HTTP/1.1 " + code + " " + ReasonPhrase(code), code);
                return;
            }
            if (failure != null)
            {
                Finish(Result.DataProcessingError, failure.Message, code);
                return;
            }
            try { downloadHandler?.FinishOnMainThread(); }
            catch (Exception e) { Finish(Result.DataProcessingError, e.Message, code); return; }
            Finish(Result.Success, null, code);
        }

        static string ReasonPhrase(int code)
        {
            string name = ((HttpStatusCode)code).ToString();
            var text = new StringBuilder();
            foreach (char c in name) { if (char.IsUpper(c) && text.Length > 0) text.Append(' '); text.Append(c); }
            return text.ToString();
        }

        void Finish(Result outcome, string message, long code)
        {
            if (m_Done) return;
            m_Done = true;
            result = outcome;
            error = message;
            responseCode = code;
            WebRequestPump.Remove(this);
            m_Operation?.SetDone();
        }
    }

    /// <summary>Hands each running request's queued work to the main thread once per frame.</summary>
    internal static class WebRequestPump
    {
        static readonly List<UnityWebRequest> s_Running = new List<UnityWebRequest>();
        static bool s_Hooked;

        public static void Add(UnityWebRequest request)
        {
            if (!s_Hooked) { PlayerLoop.EarlyUpdate += Tick; s_Hooked = true; }
            s_Running.Add(request);
        }

        public static void Remove(UnityWebRequest request) => s_Running.Remove(request);

        static void Tick()
        {
            foreach (UnityWebRequest request in s_Running.ToArray())
            {
                try { request.Deliver(); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }
    }

    /// <summary>
    /// Unity's DownloadHandler also offers data and text, which give the received bytes and their
    /// decoded string. This stub has neither, so received bytes reach script code only through a
    /// DownloadHandlerScript or through the typed GetContent methods.
    /// </summary>
    public class DownloadHandler : IDisposable
    {
        protected virtual bool ReceiveData(byte[] data, int dataLength) => true;
        protected virtual void ReceiveContentLengthHeader(ulong contentLength) { }
        protected virtual void CompleteContent() { }
        public virtual void Dispose() { }

        // ---- engine side ----
        internal virtual int ChunkSize => 65536;
        internal volatile bool m_Refused;

        internal void InvokeContentLength(ulong length) => ReceiveContentLengthHeader(length);
        internal bool InvokeReceiveData(byte[] chunk, int length)
        {
            bool ok = ReceiveData(Stage(chunk, length), length);
            if (!ok) m_Refused = true;
            return ok;
        }
        /// <summary>The array that ReceiveData gets for a chunk (a script handler's preallocated buffer, when it has one).</summary>
        internal virtual byte[] Stage(byte[] chunk, int length) => chunk;

        /// <summary>Worker: takes a whole local file. Returns the failure, if any.</summary>
        internal virtual Exception PrepareFromFile(string path)
        {
            try { return PrepareFromBytes(File.ReadAllBytes(path)); }
            catch (Exception e) { return e; }
        }
        /// <summary>Worker: takes the whole body. Returns the failure, if any.</summary>
        internal virtual Exception PrepareFromBytes(byte[] bytes) => null;
        /// <summary>Main thread: builds engine objects from what the worker prepared, then CompleteContent.</summary>
        internal virtual void FinishOnMainThread() => CompleteContent();

        protected static T GetCheckedDownloader<T>(UnityWebRequest www) where T : DownloadHandler
        {
            if (www == null) throw new ArgumentNullException(nameof(www));
            if (!(www.downloadHandler is T handler)) throw new InvalidOperationException("Cannot get content from an unsupported handler");
            if (!www.isDone) throw new InvalidOperationException("Cannot get content from an unfinished UnityWebRequest object");
            return handler;
        }
    }

    /// <summary>Hands the body to script code chunk by chunk, on the main thread.</summary>
    public class DownloadHandlerScript : DownloadHandler
    {
        readonly byte[] m_Buffer;

        public DownloadHandlerScript() { }
        public DownloadHandlerScript(byte[] preallocatedBuffer)
        {
            if (preallocatedBuffer == null || preallocatedBuffer.Length < 1) throw new ArgumentException("Cannot create a preallocated-buffer DownloadHandlerScript backed by a null or zero-length array");
            m_Buffer = preallocatedBuffer;
        }

        internal override int ChunkSize => m_Buffer?.Length ?? 65536;
        internal override byte[] Stage(byte[] chunk, int length)
        {
            if (m_Buffer == null) return chunk;
            Buffer.BlockCopy(chunk, 0, m_Buffer, 0, length);
            return m_Buffer;
        }
    }

    public sealed class DownloadHandlerAudioClip : DownloadHandler
    {
        readonly AudioType m_Type;
        readonly string m_Name;
        ClipReader m_Reader;    // kept open for a streamed clip
        float[] m_Samples;      // the whole clip otherwise
        int m_Frames, m_Channels, m_Frequency;
        AudioClip m_Clip;

        public DownloadHandlerAudioClip(string url, AudioType audioType)
        {
            m_Type = audioType;
            try { m_Name = Path.GetFileNameWithoutExtension(Uri.UnescapeDataString(new Uri(url).AbsolutePath)); }
            catch (Exception) { m_Name = ""; }
        }

        /// <summary>A streamed clip decodes as it plays; otherwise the whole file is decoded when the request completes.</summary>
        public bool streamAudio { get; set; }

        public static AudioClip GetContent(UnityWebRequest www) => GetCheckedDownloader<DownloadHandlerAudioClip>(www).m_Clip;

        internal override Exception PrepareFromFile(string path)
        {
            if (!streamAudio) return base.PrepareFromFile(path);
            return Open(() => new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite), false);
        }

        internal override Exception PrepareFromBytes(byte[] bytes) => Open(() => new MemoryStream(bytes, false), !streamAudio);

        Exception Open(Func<Stream> open, bool decodeAll)
        {
            try
            {
                ClipReader reader = ClipReader.Open(open, m_Type);
                m_Frames = (int)reader.Frames; m_Channels = reader.Channels; m_Frequency = reader.Frequency;
                if (decodeAll) using (reader) m_Samples = reader.ReadAll();
                else m_Reader = reader;
                return null;
            }
            catch (Exception e)
            {
                return new InvalidDataException("Cannot decode audio clip \"" + m_Name + "\": " + e.Message);
            }
        }

        internal override void FinishOnMainThread()
        {
            if (m_Reader != null || m_Samples != null)
            {
                m_Clip = new AudioClip(m_Name, m_Frames, m_Channels, m_Frequency, m_Samples, m_Reader);
                m_Samples = null;
            }
            base.FinishOnMainThread();
        }

        public override void Dispose()
        {
            // The clip outlives the handler; only an unclaimed decoder is closed here.
            if (m_Clip is null) m_Reader?.Dispose();
            m_Reader = null;
        }
    }

    public sealed class DownloadHandlerTexture : DownloadHandler
    {
        readonly bool m_Readable;
        ImageConversion.DecodedImage m_Image;
        Texture2D m_Texture;

        public DownloadHandlerTexture(bool readable) { m_Readable = readable; }

        public static Texture2D GetContent(UnityWebRequest www) => GetCheckedDownloader<DownloadHandlerTexture>(www).m_Texture;

        internal override Exception PrepareFromBytes(byte[] bytes)
        {
            m_Image = ImageConversion.Decode(bytes);
            return m_Image == null ? new InvalidDataException("Failed to decode the downloaded image") : null;
        }

        internal override void FinishOnMainThread()
        {
            if (m_Image != null)
            {
                m_Texture = new Texture2D(m_Image.width, m_Image.height, m_Image.format, true);
                m_Texture.Replace(m_Image.width, m_Image.height, m_Image.format, m_Image.pixels);
                if (!m_Readable) m_Texture.Apply(false, true);
                m_Image = null;
            }
            base.FinishOnMainThread();
        }
    }

    public static class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType) =>
            new UnityWebRequest(uri, UnityWebRequest.kHttpVerbGET, new DownloadHandlerAudioClip(uri, audioType), null);
    }

    public static class UnityWebRequestTexture
    {
        public static UnityWebRequest GetTexture(string uri, bool nonReadable) =>
            new UnityWebRequest(uri, UnityWebRequest.kHttpVerbGET, new DownloadHandlerTexture(!nonReadable), null);
    }
}
