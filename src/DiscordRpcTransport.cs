/*
 * Keeps a Discord local IPC connection on a background thread and hands it the latest activity
 * JSON. The constructor validates its arguments and starts the worker; SetActivity validates the
 * JSON, then stores it under the gate, bumps a version and signals the worker. The worker tries
 * the numbered pipes, runs a session on the first one that connects, and after any failure records
 * an error and retries with doubling backoff. Dispose sets the stop event and closes the active
 * pipe so blocked I/O ends. Frames use an 8-byte little-endian header (opcode, length) followed by
 * the payload.
 */
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace HopSlash
{
    internal sealed partial class DiscordRpcTransport : IDisposable
    {
        internal static bool IsSupported { get { return true; } }
        internal bool IsReady { get { return ready; } }
        internal string Status { get { return status; } }
        internal int ActivityAcknowledgements { get { return System.Threading.Volatile.Read(ref activityAcknowledgements); } }
        internal string LastErrorCode { get { return lastErrorCode; } }
        /// <summary>
        /// MaxPayloadBytes leaves room for the 8-byte header, so a whole frame never exceeds 64
        /// KiB.
        /// </summary>
        const int MaxPayloadBytes = 64 * 1024 - 8, MaxActivityBytes = 8 * 1024, ConnectTimeoutMs = 150, WriteTimeoutMs = 2000, ResponseTimeoutMs = 10000;
        /// <summary>
        /// Passing true makes invalid UTF-16 throw EncoderFallbackException when encoding and makes
        /// invalid bytes throw DecoderFallbackException when decoding; SetActivity and Run catch
        /// these instead of letting replacement characters through.
        /// </summary>
        static readonly UTF8Encoding Utf8 = new UTF8Encoding(false, true);
        readonly object gate = new object();
        readonly ManualResetEvent stop = new ManualResetEvent(false);
        readonly AutoResetEvent changed = new AutoResetEvent(false);
        readonly string applicationId;
        readonly int processId;
        readonly Thread worker;
        NamedPipeClientStream activePipe;
        string activityJson;
        long activityVersion, nonce;
        bool hasActivity, disposed;
        /// <summary>
        /// ready and status are read without the lock, so volatile keeps those reads current.
        /// </summary>
        volatile bool ready;
        volatile string status = "Waiting for Discord", lastErrorCode;
        int activityAcknowledgements;
        internal DiscordRpcTransport(string applicationId, int processId)
        {
            // The ID must be 1 to 32 ASCII digits; anything else is rejected before the worker
            // thread exists.
            if (string.IsNullOrEmpty(applicationId) || applicationId.Length > 32)
            {
                throw new ArgumentException("A Discord application ID is required.", "applicationId");
            }
            foreach (var value in applicationId)
            {
                if (value < '0' || value > '9')
                {
                    throw new ArgumentException("The Discord application ID must contain digits only.", "applicationId");
                }
            }
            if (processId <= 0)
            {
                throw new ArgumentOutOfRangeException("processId");
            }
            this.applicationId = applicationId;
            this.processId = processId;
            worker = new Thread(Run) { IsBackground = true, Name = "HopSlash Discord RPC" };
            worker.Start();
        }
        internal bool SetActivity(string serializedActivity)
        {
            // A null activity skips validation and is stored as a real change, which can be used
            // to clear the activity.
            if (serializedActivity != null)
            {
                // Every UTF-16 char encodes to at least one UTF-8 byte, so a string over the limit
                // in chars is surely over it in bytes; this cheap check runs before the full byte
                // count.
                if (serializedActivity.Length > MaxActivityBytes) return false;
                try
                {
                    if (Utf8.GetByteCount(serializedActivity) > MaxActivityBytes) return false;
                    ParseObject(serializedActivity);
                }
                catch (Newtonsoft.Json.JsonException) { return false; }
                catch (EncoderFallbackException) { return false; }
            }
            lock (gate)
            {
                if (disposed) return false;
                // An identical activity returns true without bumping the version or waking the
                // worker, so repeated calls send nothing new.
                if (hasActivity && string.Equals(activityJson, serializedActivity, StringComparison.Ordinal)) return true;
                activityJson = serializedActivity;
                hasActivity = true;
                activityVersion++;
                changed.Set();
                return true;
            }
        }
        public void Dispose()
        {
            NamedPipeClientStream pipe;
            lock (gate)
            {
                // Dispose is idempotent, and it also returns here once the worker's finally has
                // set disposed, so it never calls Set on an already disposed event.
                if (disposed) return;
                disposed = true;
                ready = false;
                status = "Stopped";
                stop.Set();
                pipe = activePipe;
                activePipe = null;
            }
            // The pipe is closed outside the lock; closing it makes pending reads or writes on the
            // worker fail, and Run catches those failures.
            ClosePipe(pipe);
        }
        void Run()
        {
            var retryDelayMs = 1000;
            try
            {
                while (!stop.WaitOne(0))
                {
                    NamedPipeClientStream pipe = null;
                    try
                    {
                        pipe = Connect();
                        // The callback lets the session reset the backoff to one second.
                        if (pipe != null) RunSession(pipe, () => retryDelayMs = 1000);
                    }
                    catch (OperationCanceledException) { }
                    catch (TimeoutException) { SetError("timeout", "Discord connection timed out"); }
                    catch (IOException) { SetError("ipc", "Waiting for Discord"); }
                    catch (UnauthorizedAccessException) { SetError("access", "Discord IPC is unavailable"); }
                    catch (ObjectDisposedException) { }
                    catch (Newtonsoft.Json.JsonException) { SetError("json", "Invalid Discord IPC response"); }
                    catch (DecoderFallbackException) { SetError("encoding", "Invalid Discord IPC response"); }
                    finally
                    {
                        ready = false;
                        ReleasePipe(pipe);
                    }
                    // Waiting on stop doubles as the retry delay and exits at once on Dispose;
                    // delays run 1000, 2000, 4000, 8000, 16000, then stay at 30000 ms.
                    if (stop.WaitOne(retryDelayMs)) break;
                    retryDelayMs = Math.Min(30000, retryDelayMs * 2);
                }
            }
            catch (PlatformNotSupportedException)
            {
                SetError("unsupported", "Discord IPC is unsupported");
            }
            finally
            {
                // Marking disposed here makes later SetActivity calls return false. The status
                // becomes "Stopped" only on a requested stop, so an "unsupported" error stays
                // visible. The events are disposed under the lock, after disposed is set, so no
                // caller signals them afterwards.
                lock (gate)
                {
                    disposed = true;
                    ready = false;
                    if (stop.WaitOne(0)) status = "Stopped";
                    stop.Dispose();
                    changed.Dispose();
                }
            }
        }
        NamedPipeClientStream Connect()
        {
            SetStatus("Waiting for Discord");
            // Pipes discord-ipc-0 through discord-ipc-9 are tried in order with a 150 ms timeout
            // each; the first that connects is returned, and null means none did.
            for (var index = 0; index < 10 && !stop.WaitOne(0); index++)
            {
                var pipe = new NamedPipeClientStream(
                    ".",
                    "discord-ipc-" + index,
                    PipeDirection.InOut,
                    PipeOptions.Asynchronous
                );
                lock (gate)
                {
                    if (disposed)
                    {
                        ClosePipe(pipe);
                        return null;
                    }
                    // Publishing the pipe before connecting lets Dispose close it while Connect is
                    // blocked.
                    activePipe = pipe;
                }
                try
                {
                    pipe.Connect(ConnectTimeoutMs);
                    // A stop that arrives during the connect abandons the new pipe instead of
                    // starting a session on it.
                    if (stop.WaitOne(0)) throw new OperationCanceledException();
                    return pipe;
                }
                catch (TimeoutException)
                {
                    ReleasePipe(pipe);
                }
                catch (IOException)
                {
                    ReleasePipe(pipe);
                }
                catch (UnauthorizedAccessException)
                {
                    ReleasePipe(pipe);
                }
                catch (ObjectDisposedException)
                {
                    ReleasePipe(pipe);
                    // Dispose closed this pipe; if stopping, give up, otherwise go on to the next
                    // index.
                    if (stop.WaitOne(0)) return null;
                }
            }
            return null;
        }
        private struct Frame { internal int opcode; internal byte[] payload; }
        async static Task<Frame> ReadFrame(NamedPipeClientStream pipe)
        {
            var header = new byte[8];
            await ReadExactly(pipe, header).ConfigureAwait(false);
            int opcode = ReadInt32(header, 0), length = ReadInt32(header, 4);
            // The length is checked before allocating, so a hostile or corrupt header cannot force
            // a large buffer; for example, header bytes 01 00 00 00 10 00 00 00 give opcode 1 and
            // length 16.
            if (length < 0 || length > MaxPayloadBytes) throw new IOException("Discord IPC frame is too large.");
            var payload = new byte[length];
            await ReadExactly(pipe, payload).ConfigureAwait(false);
            return new Frame { opcode = opcode, payload = payload };
        }
        async static Task ReadExactly(NamedPipeClientStream pipe, byte[] bytes)
        {
            var offset = 0;
            while (offset < bytes.Length)
            {
                // ReadAsync may return fewer bytes than requested, so the loop continues; 0 means
                // the other end closed the pipe.
                var read = await pipe.ReadAsync(bytes, offset, bytes.Length - offset).ConfigureAwait(false);
                if (read == 0) throw new IOException("Discord IPC ended.");
                offset += read;
            }
        }
        void WriteFrame(NamedPipeClientStream pipe, int opcode, byte[] payload)
        {
            if (stop.WaitOne(0)) throw new OperationCanceledException();
            if (payload.Length > MaxPayloadBytes) throw new IOException("Discord IPC frame is too large.");
            var frame = new byte[payload.Length + 8];
            WriteInt32(frame, 0, opcode);
            WriteInt32(frame, 4, payload.Length);
            Buffer.BlockCopy(payload, 0, frame, 8, payload.Length);
            var task = pipe.WriteAsync(frame, 0, frame.Length);
            // WaitAny returns 0 for stop, 1 for write completion, or WaitHandle.WaitTimeout after
            // 2000 ms.
            var completed = WaitHandle.WaitAny(new WaitHandle[] { stop, ((IAsyncResult)task).AsyncWaitHandle }, WriteTimeoutMs);
            if (completed != 1)
            {
                // Closing the pipe aborts the pending write, and the task is still observed so its
                // fault is not reported as unobserved.
                ClosePipe(pipe);
                ObserveAndDispose(task);
                if (completed == 0) throw new OperationCanceledException();
                throw new TimeoutException();
            }
            // GetResult rethrows any exception from the completed write.
            try { task.GetAwaiter().GetResult(); }
            finally { task.Dispose(); }
        }
        static Newtonsoft.Json.Linq.JObject ParseObject(string json)
        {
            using (var textReader = new System.IO.StringReader(json))
            using (var reader = new Newtonsoft.Json.JsonTextReader(textReader) { MaxDepth = 32, DateParseHandling = Newtonsoft.Json.DateParseHandling.None })
            {
                // Load throws unless the JSON is an object; depth is capped at 32, and date-like
                // strings stay strings.
                var value = Newtonsoft.Json.Linq.JObject.Load(reader);
                // Any token after the object, such as a second object, is rejected.
                if (reader.Read()) throw new Newtonsoft.Json.JsonReaderException("Unexpected data after RPC JSON.");
                return value;
            }
        }
        static string GetString(JToken token)
        {
            // Only string tokens are returned; numbers or other types give null instead of being
            // converted.
            return token != null && token.Type == JTokenType.String ? (string)token : null;
        }
        static int ReadInt32(byte[] bytes, int offset)
        {
            // Little-endian: bytes F8 FF 00 00 give 65528.
            return bytes[offset] | bytes[offset + 1] << 8 | bytes[offset + 2] << 16 | bytes[offset + 3] << 24;
        }
        static void WriteInt32(byte[] bytes, int offset, int value)
        {
            // The shifts are 0, 8, 16 and 24, and each cast keeps the low byte, so 65528 is
            // written as F8 FF 00 00.
            for (var index = 0; index < 4; index++) bytes[offset + index] = unchecked((byte)(value >> 8 * index));
        }
        static void ObserveAndDispose(Task task)
        {
            if (task == null) return;
            task.ContinueWith(completed =>
            {
                // Reading Exception marks the fault as observed, so it does not raise
                // TaskScheduler.UnobservedTaskException.
                if (completed.IsFaulted) { var ignored = completed.Exception; }
                completed.Dispose();
            }, CancellationToken.None,
            TaskContinuationOptions.ExecuteSynchronously,
            TaskScheduler.Default);
        }
        void ReleasePipe(NamedPipeClientStream pipe)
        {
            // activePipe is cleared only if it still refers to this pipe, so a newer pipe stays
            // reachable by Dispose.
            lock (gate) { if (ReferenceEquals(activePipe, pipe)) activePipe = null; }
            ClosePipe(pipe);
        }
        static void ClosePipe(NamedPipeClientStream pipe)
        {
            if (pipe == null) return;
            // Disposing a broken pipe can throw IOException, which is ignored because the pipe is
            // being discarded.
            try { pipe.Dispose(); } catch (IOException) { }
        }
        void SetStatus(string value) { lock (gate) { if (!disposed) status = value; } }
        /// <summary>
        /// Errors are ignored after disposal so the final status is not overwritten.
        /// </summary>
        void SetError(string code, string value) { lock (gate) { if (disposed) return; lastErrorCode = code; status = value; } }
    }
}
