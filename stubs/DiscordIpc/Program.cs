// Stand-in for the Discord desktop client's IPC endpoint: answers the handshake with READY and each
// SET_ACTIVITY with its acknowledgement, and prints each activity. Not Discord.
using System;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace DiscordIpc
{
    static class Program
    {
        const int Handshake = 0, Frame = 1, Close = 2, Ping = 3, Pong = 4;
        const int MaxPayloadBytes = 64 * 1024 - 8;
        static readonly JsonSerializerOptions Readable = new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

        /// <summary>Serves one game at a time on discord-ipc-0 (or the pipe named by the first argument) until stopped.</summary>
        static void Main(string[] args)
        {
            string name = args.Length > 0 ? args[0] : "discord-ipc-0";
            Console.WriteLine("listening on " + name);
            while (true)
            {
                using var pipe = new NamedPipeServerStream(name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte);
                pipe.WaitForConnection();
                try { Serve(pipe); }
                catch (Exception error) when (error is IOException || error is JsonException || error is InvalidOperationException)
                { Console.WriteLine("session ended: " + error.Message); }
            }
        }

        static void Serve(Stream pipe)
        {
            var (opcode, hello) = Read(pipe);
            string client = opcode == Handshake ? (string)hello?["client_id"] : null;
            if ((int?)hello?["v"] != 1 || string.IsNullOrEmpty(client) || !IsDigits(client))
            {
                Write(pipe, Close, new JsonObject { ["code"] = 4000, ["message"] = "Invalid Client ID" });
                Console.WriteLine("refused handshake");
                return;
            }
            Console.WriteLine("ready for client " + client);
            // The READY user here is always the fixed id "0", whereas the Discord client reports
            // the signed-in account.
            Write(pipe, Frame, new JsonObject
            {
                ["cmd"] = "DISPATCH", ["evt"] = "READY", ["nonce"] = null,
                ["data"] = new JsonObject { ["v"] = 1, ["user"] = new JsonObject { ["id"] = "0", ["username"] = "stand-in" } }
            });
            while (true)
            {
                (opcode, var message) = Read(pipe);
                if (opcode == Close) { Console.WriteLine("closed by client"); return; }
                if (opcode == Ping) { Write(pipe, Pong, message); continue; }
                if (opcode != Frame) throw new InvalidOperationException("unexpected opcode " + opcode);
                var nonce = (string)message?["nonce"];
                var command = (string)message?["cmd"];
                var arguments = message?["args"] as JsonObject;
                var activity = arguments?["activity"];
                // Only the payload's shape is checked: any object is taken as the activity
                // whatever its fields hold, whereas the Discord client validates those fields and
                // answers invalid ones with an ERROR event.
                if (command != "SET_ACTIVITY" || arguments?["pid"] is not JsonValue pid || !pid.TryGetValue<int>(out _)
                    || activity != null && activity is not JsonObject)
                {
                    Write(pipe, Frame, new JsonObject
                    {
                        ["cmd"] = command, ["evt"] = "ERROR", ["nonce"] = nonce,
                        ["data"] = new JsonObject { ["code"] = 4000, ["message"] = "Invalid payload" }
                    });
                    continue;
                }
                Console.WriteLine("activity: " + (activity?.ToJsonString(Readable) ?? "null"));
                Write(pipe, Frame, new JsonObject { ["cmd"] = "SET_ACTIVITY", ["evt"] = null, ["nonce"] = nonce, ["data"] = activity?.DeepClone() });
            }
        }

        static bool IsDigits(string value)
        {
            foreach (char c in value) if (c < '0' || c > '9') return false;
            return true;
        }

        /// <summary>A frame: little-endian opcode and length, then that many bytes of UTF-8 JSON.</summary>
        static (int opcode, JsonNode body) Read(Stream pipe)
        {
            var header = new byte[8];
            pipe.ReadExactly(header);
            int opcode = BitConverter.ToInt32(header, 0), length = BitConverter.ToInt32(header, 4);
            if (length < 0 || length > MaxPayloadBytes) throw new InvalidOperationException("frame too large");
            var payload = new byte[length];
            pipe.ReadExactly(payload);
            return (opcode, JsonNode.Parse(Encoding.UTF8.GetString(payload)));
        }

        static void Write(Stream pipe, int opcode, JsonNode body)
        {
            var payload = Encoding.UTF8.GetBytes(body?.ToJsonString() ?? "null");
            var frame = new byte[payload.Length + 8];
            BitConverter.GetBytes(opcode).CopyTo(frame, 0);
            BitConverter.GetBytes(payload.Length).CopyTo(frame, 4);
            payload.CopyTo(frame, 8);
            pipe.Write(frame);
            pipe.Flush();
        }
    }
}
