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
    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
        public UnityWebRequest webRequest { get; internal set; }
        public override float progress => isDone ? 1f : webRequest == null ? 0f : webRequest.downloadProgress * .5f;
    }

    public class UploadHandler : IDisposable
    {
        internal byte[] m_Data;
        public byte[] data => m_Data;
        public string contentType { get; set; }
        public float progress { get; internal set; }
        public virtual void Dispose() { }
    }

    public sealed class UploadHandlerRaw : UploadHandler
    {
        public UploadHandlerRaw(byte[] data) { m_Data = data; }
    }

    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress = 0, Success = 1, ConnectionError = 2, ProtocolError = 3, DataProcessingError = 4 }

        public const string kHttpVerbGET = "GET", kHttpVerbHEAD = "HEAD", kHttpVerbPOST = "POST", kHttpVerbPUT = "PUT",
            kHttpVerbCREATE = "CREATE", kHttpVerbDELETE = "DELETE";

        string m_Url;
        readonly Dictionary<string, string> m_RequestHeaders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        Dictionary<string, string> m_ResponseHeaders;
        UnityWebRequestAsyncOperation m_Operation;
        CancellationTokenSource m_Cancel;
        readonly ConcurrentQueue<Action> m_Inbox = new ConcurrentQueue<Action>();
        bool m_Sent, m_Done, m_Disposed;
        ulong m_Expected;

        public UnityWebRequest() { method = kHttpVerbGET; }
        public UnityWebRequest(string url) : this() { this.url = url; }
        public UnityWebRequest(Uri uri) : this() { this.uri = uri; }
        public UnityWebRequest(string url, string method) : this(url) { this.method = method; }
        public UnityWebRequest(Uri uri, string method) : this(uri) { this.method = method; }
        public UnityWebRequest(string url, string method, DownloadHandler downloadHandler, UploadHandler uploadHandler) : this(url, method)
        { this.downloadHandler = downloadHandler; this.uploadHandler = uploadHandler; }
        public UnityWebRequest(Uri uri, string method, DownloadHandler downloadHandler, UploadHandler uploadHandler) : this(uri, method)
        { this.downloadHandler = downloadHandler; this.uploadHandler = uploadHandler; }

        public static UnityWebRequest Get(string uri) => new UnityWebRequest(uri, kHttpVerbGET, new DownloadHandlerBuffer(), null);
        public static UnityWebRequest Get(Uri uri) => new UnityWebRequest(uri, kHttpVerbGET, new DownloadHandlerBuffer(), null);
        public static UnityWebRequest Head(string uri) => new UnityWebRequest(uri, kHttpVerbHEAD);
        public static string EscapeURL(string s) => Uri.EscapeDataString(s ?? "");
        public static string UnEscapeURL(string s) => Uri.UnescapeDataString(s ?? "");

        public string url
        {
            get => m_Url;
            set { CheckNotSent(); m_Url = value; }
        }
        public Uri uri
        {
            get => new Uri(m_Url, UriKind.RelativeOrAbsolute);
            set { CheckNotSent(); m_Url = value.IsAbsoluteUri ? value.AbsoluteUri : value.OriginalString; }
        }
        public string method { get; set; }
        public DownloadHandler downloadHandler { get; set; }
        public UploadHandler uploadHandler { get; set; }
        public bool disposeDownloadHandlerOnDispose { get; set; } = true;
        public bool disposeUploadHandlerOnDispose { get; set; } = true;
        public bool disposeCertificateHandlerOnDispose { get; set; } = true;
        public int redirectLimit { get; set; } = 32;
        /// <summary>Seconds before the request fails; 0 = no limit.</summary>
        public int timeout { get; set; }
        public bool useHttpContinue { get; set; } = true;
        public bool chunkedTransfer { get; set; }

        public Result result { get; private set; } = Result.InProgress;
        public string error { get; private set; }
        public long responseCode { get; private set; }
        public bool isDone => m_Done;
        public ulong downloadedBytes { get; private set; }
        public ulong uploadedBytes { get; private set; }
        public float downloadProgress => m_Done ? 1f : !m_Sent ? -1f : m_Expected > 0 ? (float)downloadedBytes / m_Expected : 0f;
        public float uploadProgress => m_Done || m_Sent ? 1f : -1f;
        public bool isModifiable => !m_Sent;

        void CheckNotSent()
        {
            if (m_Sent) throw new InvalidOperationException("UnityWebRequest has already been sent and its URL cannot be altered");
        }

        public void SetRequestHeader(string name, string value)
        {
            CheckNotSent();
            m_RequestHeaders[name] = value;
        }
        public string GetRequestHeader(string name) => m_RequestHeaders.TryGetValue(name, out string v) ? v : null;
        public string GetResponseHeader(string name) => m_ResponseHeaders != null && m_ResponseHeaders.TryGetValue(name, out string v) ? v : null;
        public Dictionary<string, string> GetResponseHeaders() => m_ResponseHeaders == null ? null : new Dictionary<string, string>(m_ResponseHeaders);

        /// <summary>Starts the transfer on a worker. Handlers are called and the operation completes on the main thread,
        /// in the frame loop (or at once when no frame loop runs).</summary>
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            if (m_Disposed) throw new ObjectDisposedException(nameof(UnityWebRequest));
            if (m_Sent) throw new InvalidOperationException("UnityWebRequest has already been sent; a request can be sent only once");
            m_Sent = true;
            m_Operation = new UnityWebRequestAsyncOperation { webRequest = this };
            m_Cancel = new CancellationTokenSource();
            if (timeout > 0) m_Cancel.CancelAfter(TimeSpan.FromSeconds(timeout));
            bool loop = PlayerLoop.isInitialized;
            if (loop) WebRequestPump.Add(this);
            Task work = Task.Run(() => Transfer(m_Cancel.Token));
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
            if (disposeUploadHandlerOnDispose) uploadHandler?.Dispose();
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
            Post(() => Headers(200, new Dictionary<string, string> { ["Content-Length"] = length.ToString() }, (ulong)length));
            if (handler == null) { Post(() => Complete(200, null)); return; }
            if (handler is DownloadHandlerScript)
            {
                using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    Pump(stream, handler, token);
                Post(() => Complete(200, null));
                return;
            }
            // Engine handlers take the whole content on the worker (decoding included), then finish on the main thread.
            Exception failure = handler.PrepareFromFile(path, token);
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
                if (uploadHandler?.data != null)
                {
                    message.Content = new ByteArrayContent(uploadHandler.data);
                    if (uploadHandler.contentType != null) message.Content.Headers.TryAddWithoutValidation("Content-Type", uploadHandler.contentType);
                }
                foreach (var pair in m_RequestHeaders)
                    if (!message.Headers.TryAddWithoutValidation(pair.Key, pair.Value))
                        message.Content?.Headers.TryAddWithoutValidation(pair.Key, pair.Value);
                using (HttpResponseMessage response = await client.SendAsync(message, HttpCompletionOption.ResponseHeadersRead, token))
                {
                    int code = (int)response.StatusCode;
                    var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    foreach (var h in response.Headers) headers[h.Key] = string.Join(", ", h.Value);
                    foreach (var h in response.Content.Headers) headers[h.Key] = string.Join(", ", h.Value);
                    ulong expected = response.Content.Headers.ContentLength is long n && n >= 0 ? (ulong)n : 0;
                    Post(() => Headers(code, headers, expected));
                    if (code >= 300 && code < 400 && redirectLimit <= 0)
                    {
                        Post(() => Finish(Result.ConnectionError, "Redirect limit exceeded", code));
                        return;
                    }
                    Exception failure = null;
                    if (handler != null && method != kHttpVerbHEAD)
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
                                    ulong total = (ulong)all.Length;
                                    Post(() => downloadedBytes = total);
                                }
                                failure = handler.PrepareFromBytes(all.ToArray(), target, token);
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
                if (handler.Refused) return;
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

        void Headers(int code, Dictionary<string, string> headers, ulong expected)
        {
            if (m_Done) return;
            responseCode = code;
            m_ResponseHeaders = headers;
            m_Expected = expected;
            if (expected > 0) downloadHandler?.InvokeContentLength(expected);
        }

        void Data(byte[] chunk, int length)
        {
            if (m_Done) return;
            downloadedBytes += (ulong)length;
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
            downloadHandler?.MarkDone(outcome == Result.Success);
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

    public class DownloadHandler : IDisposable
    {
        internal byte[] m_Bytes;
        bool m_Done, m_Disposed;
        internal volatile bool m_Refused;

        public bool isDone => m_Done;
        public byte[] data => GetData();
        public string text => GetText();

        protected virtual byte[] GetData() => m_Bytes;
        protected virtual string GetText()
        {
            byte[] bytes = GetData();
            return bytes == null ? null : Encoding.UTF8.GetString(bytes);
        }
        protected virtual float GetProgress() => m_Done ? 1f : 0f;
        protected virtual bool ReceiveData(byte[] data, int dataLength) => true;
        protected virtual void ReceiveContentLengthHeader(ulong contentLength) { }
        protected virtual void CompleteContent() { }

        public virtual void Dispose() { m_Disposed = true; m_Bytes = null; }

        // ---- engine side ----
        internal virtual int ChunkSize => 65536;
        /// <summary>The array that ReceiveData gets for a chunk (a script handler's preallocated buffer, when it has one).</summary>
        internal virtual byte[] Stage(byte[] chunk, int length) => chunk;
        internal bool Refused => m_Refused;

        internal void InvokeContentLength(ulong length) => ReceiveContentLengthHeader(length);
        internal bool InvokeReceiveData(byte[] chunk, int length)
        {
            bool ok = ReceiveData(Stage(chunk, length), length);
            if (!ok) m_Refused = true;
            return ok;
        }

        /// <summary>Worker: takes a whole local file. Returns the failure, if any.</summary>
        internal virtual Exception PrepareFromFile(string path, CancellationToken token)
        {
            try { return PrepareFromBytes(File.ReadAllBytes(path), new Uri(path), token); }
            catch (Exception e) { return e; }
        }
        /// <summary>Worker: takes the whole body. Returns the failure, if any.</summary>
        internal virtual Exception PrepareFromBytes(byte[] bytes, Uri source, CancellationToken token) { m_Bytes = bytes; return null; }
        /// <summary>Main thread: builds engine objects from what the worker prepared, then CompleteContent.</summary>
        internal virtual void FinishOnMainThread() => CompleteContent();
        internal void MarkDone(bool success) { m_Done = true; }

        protected static T GetCheckedDownloader<T>(UnityWebRequest www) where T : DownloadHandler
        {
            if (www == null) throw new ArgumentNullException(nameof(www));
            if (!(www.downloadHandler is T handler)) throw new InvalidOperationException("Cannot get content from an unsupported handler");
            if (!www.isDone) throw new InvalidOperationException("Cannot get content from an unfinished UnityWebRequest object");
            return handler;
        }
    }

    public sealed class DownloadHandlerBuffer : DownloadHandler
    {
        public DownloadHandlerBuffer() { }
        public static string GetContent(UnityWebRequest www) => GetCheckedDownloader<DownloadHandlerBuffer>(www).text;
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

        protected override byte[] GetData() => null;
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
        ClipReader m_Reader;    // kept open for a streamed clip
        float[] m_Samples;      // the whole clip otherwise
        int m_Frames, m_Channels, m_Frequency;
        AudioClip m_Clip;
        string m_Name;

        public DownloadHandlerAudioClip(string url, AudioType audioType) { m_Type = audioType; m_Name = NameOf(url); }
        public DownloadHandlerAudioClip(Uri uri, AudioType audioType) : this(uri?.AbsoluteUri, audioType) { }

        /// <summary>A streamed clip decodes as it plays; otherwise the whole file is decoded when the request completes.</summary>
        public bool streamAudio { get; set; }
        public bool compressed { get; set; }
        public AudioClip audioClip => m_Clip;

        static string NameOf(string url)
        {
            if (string.IsNullOrEmpty(url)) return "";
            try { return Path.GetFileNameWithoutExtension(Uri.UnescapeDataString(new Uri(url, UriKind.RelativeOrAbsolute).IsAbsoluteUri ? new Uri(url).AbsolutePath : url)); }
            catch (Exception) { return ""; }
        }

        public static AudioClip GetContent(UnityWebRequest www) => GetCheckedDownloader<DownloadHandlerAudioClip>(www).audioClip;

        protected override byte[] GetData() => m_Bytes;

        internal override Exception PrepareFromFile(string path, CancellationToken token)
        {
            if (!streamAudio) return base.PrepareFromFile(path, token);
            return Open(() => new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite), false);
        }

        internal override Exception PrepareFromBytes(byte[] bytes, Uri source, CancellationToken token)
        {
            m_Bytes = bytes;
            return Open(() => new MemoryStream(bytes, false), !streamAudio);
        }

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
                m_Clip = new AudioClip(m_Name, m_Frames, m_Channels, m_Frequency, m_Reader != null, m_Samples, m_Reader);
                m_Samples = null;
            }
            base.FinishOnMainThread();
        }

        public override void Dispose()
        {
            // The clip outlives the handler; only an unclaimed decoder is closed here.
            if (m_Clip is null) m_Reader?.Dispose();
            m_Reader = null;
            base.Dispose();
        }
    }

    public sealed class DownloadHandlerTexture : DownloadHandler
    {
        readonly bool m_Readable;
        ImageConversion.DecodedImage m_Image;
        Texture2D m_Texture;

        public DownloadHandlerTexture() : this(true) { }
        public DownloadHandlerTexture(bool readable) { m_Readable = readable; }

        public Texture2D texture => m_Texture;
        public static Texture2D GetContent(UnityWebRequest www) => GetCheckedDownloader<DownloadHandlerTexture>(www).texture;

        internal override Exception PrepareFromBytes(byte[] bytes, Uri source, CancellationToken token)
        {
            m_Bytes = bytes;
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
        public static UnityWebRequest GetAudioClip(Uri uri, AudioType audioType) =>
            new UnityWebRequest(uri, UnityWebRequest.kHttpVerbGET, new DownloadHandlerAudioClip(uri, audioType), null);
    }

    public static class UnityWebRequestTexture
    {
        public static UnityWebRequest GetTexture(string uri) => GetTexture(uri, false);
        public static UnityWebRequest GetTexture(string uri, bool nonReadable) =>
            new UnityWebRequest(uri, UnityWebRequest.kHttpVerbGET, new DownloadHandlerTexture(!nonReadable), null);
        public static UnityWebRequest GetTexture(Uri uri) => GetTexture(uri, false);
        public static UnityWebRequest GetTexture(Uri uri, bool nonReadable) =>
            new UnityWebRequest(uri, UnityWebRequest.kHttpVerbGET, new DownloadHandlerTexture(!nonReadable), null);
    }
}
