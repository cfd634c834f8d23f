/*
 * Runs one Discord IPC session over a named pipe: it sends the handshake, waits for a READY
 * dispatch, then loops, sending SET_ACTIVITY each time the shared activity version moves past the
 * last one sent. One ReadFrame task is always pending. Receive consumes that task, starts the next
 * read, and deals with pings and close frames, so RunSession only ever sees command frames or
 * null. The activity fields are read under gate, and the stop and changed handles wake the idle
 * wait. A close ends the session with a plain return, while stop and timeouts surface as
 * exceptions.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Globalization;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using System.Threading.Tasks;

namespace HopSlash
{
    internal sealed partial class DiscordRpcTransport
    {
        /// <summary>
        /// One IPC session: the handshake with the application id, READY, then SET_ACTIVITY with the
        /// process id and a fresh nonce for each new activity version, counting Discord's replies.
        /// Pings are answered; a CLOSE from Discord ends the session and the caller reconnects.
        /// </summary>
        void RunSession(NamedPipeClientStream pipe, Action onReady)
        {
            SetStatus("Connecting to Discord");
            // The handshake is opcode 0 carrying protocol version 1 and the application id. It is
            // written before the first read starts.
            WriteFrame(pipe, 0, Utf8.GetBytes(new JObject { ["v"] = 1, ["client_id"] = applicationId }.ToString(Formatting.None)));
            Task<Frame> reading = ReadFrame(pipe);
            try
            {
                // A null here means Discord closed the pipe instead of answering.
                var hello = Receive(pipe, ref reading, ResponseTimeoutMs);
                if (hello == null) return;
                if (GetString(hello["cmd"]) != "DISPATCH" || GetString(hello["evt"]) != "READY")
                    throw new JsonSerializationException("Discord did not answer the handshake with READY.");
                ready = true;
                SetStatus("Connected to Discord");
                onReady();
                // Because this starts at 0, an activity already set with any other version is sent
                // right after READY.
                long sentVersion = 0;
                while (true)
                {
                    string json = null; long version; bool pendingActivity;
                    // Version and JSON are copied together under the lock, so the payload sent
                    // always belongs to the version recorded.
                    lock (gate) { version = activityVersion; pendingActivity = hasActivity && version != sentVersion; if (pendingActivity) json = activityJson; }
                    if (!pendingActivity)
                    {
                        // Idle until the activity changes, the transport stops or Discord sends a frame.
                        var woke = WaitHandle.WaitAny(new WaitHandle[] { stop, changed, ((IAsyncResult)reading).AsyncWaitHandle });
                        if (woke == 0) throw new OperationCanceledException();
                        // Index 2 means the pending read finished, so Receive is called without
                        // waiting. Index 1 (changed) only loops back to take a new snapshot.
                        if (woke == 2 && Receive(pipe, ref reading, 0) == null) return;
                        continue;
                    }
                    // Each SET_ACTIVITY gets the next counter value as its nonce, which is how its
                    // reply is recognised below.
                    string id = (++nonce).ToString(CultureInfo.InvariantCulture);
                    var args = new JObject { ["pid"] = processId, ["activity"] = json == null ? JValue.CreateNull() : ParseObject(json) };
                    WriteFrame(pipe, 1, Utf8.GetBytes(new JObject { ["cmd"] = "SET_ACTIVITY", ["args"] = args, ["nonce"] = id }.ToString(Formatting.None)));
                    // The version counts as sent even before a reply arrives, so a rejected
                    // activity is not retried until it changes again.
                    sentVersion = version;
                    // One deadline covers every frame read while waiting. If 300 ms go by on
                    // unrelated frames, the next Receive gets only what is left.
                    long deadline = Environment.TickCount64 + ResponseTimeoutMs;
                    while (true)
                    {
                        var reply = Receive(pipe, ref reading, (int)Math.Max(0, deadline - Environment.TickCount64));
                        if (reply == null) return;
                        // Replies to other nonces and events without a nonce are skipped.
                        if (GetString(reply["nonce"]) != id) continue;
                        if (GetString(reply["evt"]) == "ERROR") SetError(ErrorCode(reply["data"]) ?? "activity", "Discord activity rejected");
                        else { Interlocked.Increment(ref activityAcknowledgements); SetStatus("Connected to Discord"); }
                        break;
                    }
                }
            }
            finally { ObserveAndDispose(reading); }
        }

        /// <summary>
        /// The next command frame from Discord, answering pings on the way; null once Discord
        /// closes the session. Throws TimeoutException when nothing arrives in time.
        /// </summary>
        JObject Receive(NamedPipeClientStream pipe, ref Task<Frame> reading, int timeoutMs)
        {
            // The deadline is fixed once, so answering pings does not extend the total wait.
            long deadline = Environment.TickCount64 + timeoutMs;
            while (true)
            {
                // Clamping to 0 turns a passed deadline into a single poll rather than an infinite
                // wait.
                var woke = WaitHandle.WaitAny(new WaitHandle[] { stop, ((IAsyncResult)reading).AsyncWaitHandle }, (int)Math.Max(0, deadline - Environment.TickCount64));
                if (woke == 0) throw new OperationCanceledException();
                if (woke == WaitHandle.WaitTimeout) throw new TimeoutException();
                // The wait handle has already signalled, so this does not block; a failed read
                // rethrows its exception here.
                var frame = reading.GetAwaiter().GetResult();
                reading.Dispose();
                // The next read starts before the frame is handled, so a read is still pending,
                // and disposed in finally, even if handling throws.
                reading = ReadFrame(pipe);
                switch (frame.opcode)
                {
                    case 1: return ParseObject(Utf8.GetString(frame.payload));
                    case 2:
                        SetError(ErrorCode(ParseObject(Utf8.GetString(frame.payload))) ?? "ipc", "Discord IPC is unavailable");
                        return null;
                    // Opcode 3 is a ping; its payload is echoed back as opcode 4, and the loop
                    // keeps waiting for a command frame.
                    case 3: WriteFrame(pipe, 4, frame.payload); break;
                    case 4: break;
                    default: throw new IOException("Unknown Discord IPC opcode.");
                }
            }
        }

        /// <summary>
        /// Returns data.code as invariant digits only when it is an integer token. Missing data, a
        /// missing code or a non-integer code all give null.
        /// </summary>
        static string ErrorCode(JToken data)
        {
            var code = data?["code"];
            return code != null && code.Type == JTokenType.Integer ? ((long)code).ToString(CultureInfo.InvariantCulture) : null;
        }
    }
}
