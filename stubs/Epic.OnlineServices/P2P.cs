// Stand-in for the EOS SDK's P2P interface: packets between product users, passed through the shared folder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Epic.OnlineServices.Platform;

namespace Epic.OnlineServices.P2P
{
    public enum PacketReliability { UnreliableUnordered, ReliableUnordered, ReliableOrdered }

    public struct SocketId
    {
        public string SocketName;
    }

    public struct SendPacketOptions
    {
        public ProductUserId LocalUserId, RemoteUserId;
        public SocketId SocketId;
        public byte Channel;
        public ArraySegment<byte> Data;
        public bool AllowDelayedDelivery;
        public PacketReliability Reliability;
    }

    public struct ReceivePacketOptions
    {
        public ProductUserId LocalUserId;
        public uint MaxDataSizeBytes;
        public byte? RequestedChannel;
    }

    public struct AddNotifyPeerConnectionRequestOptions
    {
        public ProductUserId LocalUserId;
        public SocketId? SocketId;
    }

    /// <summary>
    /// This has no ClientData field. The clientData given to AddNotifyPeerConnectionRequest is
    /// dropped, whereas the SDK returns it in this info.
    /// </summary>
    public struct OnIncomingConnectionRequestInfo
    {
        public ProductUserId LocalUserId, RemoteUserId;
        public SocketId? SocketId;
    }

    public delegate void OnIncomingConnectionRequestCallback(ref OnIncomingConnectionRequestInfo data);

    public struct AcceptConnectionOptions
    {
        public ProductUserId LocalUserId, RemoteUserId;
        public SocketId SocketId;
    }

    public sealed class P2PInterface
    {
        /// <summary>The largest packet the service carries.</summary>
        internal const int MaxPacketBytes = 1170;
        sealed class Packet { public string peer, socket; public byte channel; public byte[] data; public long order; }
        readonly PlatformInterface platform;
        /// <summary>Sends may come from any thread; receiving and notices run in Tick.</summary>
        readonly object gate = new object();
        readonly Dictionary<byte, Queue<Packet>> ready = new Dictionary<byte, Queue<Packet>>();
        readonly List<Packet> waiting = new List<Packet>();
        readonly HashSet<string> accepted = new HashSet<string>(), requested = new HashSet<string>();
        readonly Dictionary<ulong, (string socket, OnIncomingConnectionRequestCallback notify)> requests = new Dictionary<ulong, (string, OnIncomingConnectionRequestCallback)>();
        ulong nextNotification;
        long order;

        internal P2PInterface(PlatformInterface platform) { this.platform = platform; }

        static string Connection(string peer, string socket) => peer + "/" + socket;

        /// <summary>Sending to a peer also accepts that peer's connection on the socket.</summary>
        public Result SendPacket(ref SendPacketOptions options)
        {
            if (!platform.IsUser(options.LocalUserId)) return Result.InvalidUser;
            string remote = options.RemoteUserId?.ToString(), socket = options.SocketId.SocketName;
            if (!ProductUserId.Valid(remote) || string.IsNullOrEmpty(socket) || options.Data.Array == null) return Result.InvalidParameters;
            if (options.Data.Count > MaxPacketBytes) return Result.LimitExceeded;
            // Reliability and AllowDelayedDelivery are never read. Each packet is appended whole
            // to the peer's store, while the SDK applies the chosen reliability mode, under which
            // unreliable packets may be lost or reordered.
            if (!platform.Store.Online(remote)) return Result.NoConnection;
            lock (gate) Accept(remote, socket);
            var record = new MemoryStream();
            using (var writer = new BinaryWriter(record))
            {
                writer.Write(options.Channel); writer.Write(socket); writer.Write(options.Data.Count);
                writer.Write(options.Data.Array, options.Data.Offset, options.Data.Count);
            }
            return platform.Store.Append(remote, platform.User, record.ToArray()) ? Result.Success : Result.TimedOut;
        }

        /// <summary>The oldest packet on the channel asked for (or on any); NotFound when none is waiting.</summary>
        public Result ReceivePacket(ref ReceivePacketOptions options, out ProductUserId outPeerId, out SocketId outSocketId, out byte outChannel, ArraySegment<byte> outData, out uint outBytesWritten)
        {
            outPeerId = null; outSocketId = default; outChannel = 0; outBytesWritten = 0;
            if (!platform.IsUser(options.LocalUserId)) return Result.InvalidUser;
            Packet packet;
            lock (gate)
            {
                Queue<Packet> queue = null;
                if (options.RequestedChannel is byte channel) ready.TryGetValue(channel, out queue);
                else queue = ready.Values.Where(q => q.Count > 0).OrderBy(q => q.Peek().order).FirstOrDefault();
                if (queue == null || queue.Count == 0) return Result.NotFound;
                packet = queue.Dequeue();
            }
            int length = Math.Min(packet.data.Length, Math.Min(outData.Count, (int)options.MaxDataSizeBytes));
            Buffer.BlockCopy(packet.data, 0, outData.Array, outData.Offset, length);
            outPeerId = ProductUserId.FromString(packet.peer); outSocketId = new SocketId { SocketName = packet.socket };
            outChannel = packet.channel; outBytesWritten = (uint)packet.data.Length;
            return Result.Success;
        }

        public ulong AddNotifyPeerConnectionRequest(ref AddNotifyPeerConnectionRequestOptions options, object clientData, OnIncomingConnectionRequestCallback connectionRequestHandler)
        {
            if (!platform.IsUser(options.LocalUserId)) return 0;
            requests[++nextNotification] = (options.SocketId?.SocketName, connectionRequestHandler);
            return nextNotification;
        }

        public void RemoveNotifyPeerConnectionRequest(ulong notificationId) => requests.Remove(notificationId);

        public Result AcceptConnection(ref AcceptConnectionOptions options)
        {
            if (!platform.IsUser(options.LocalUserId)) return Result.InvalidUser;
            string remote = options.RemoteUserId?.ToString();
            if (!ProductUserId.Valid(remote) || string.IsNullOrEmpty(options.SocketId.SocketName)) return Result.InvalidParameters;
            lock (gate) Accept(remote, options.SocketId.SocketName);
            return Result.Success;
        }

        void Accept(string peer, string socket)
        {
            if (!accepted.Add(Connection(peer, socket))) return;
            foreach (var packet in waiting.Where(p => p.peer == peer && p.socket == socket).ToArray()) { waiting.Remove(packet); Ready(packet); }
        }

        void Ready(Packet packet)
        {
            if (!ready.TryGetValue(packet.channel, out var queue)) ready[packet.channel] = queue = new Queue<Packet>();
            queue.Enqueue(packet);
        }

        /// <summary>
        /// Takes the packets that arrived. A packet from a peer not yet accepted waits, and the
        /// first one raises a connection request.
        /// </summary>
        internal void Tick()
        {
            string user = platform.User;
            if (user == null) return;
            var raised = new List<(string peer, string socket)>();
            lock (gate)
            {
                foreach (var (sender, bytes) in platform.Store.TakePackets(user))
                {
                    using var reader = new BinaryReader(new MemoryStream(bytes));
                    while (reader.BaseStream.Position < bytes.Length)
                    {
                        var packet = new Packet { peer = sender, channel = reader.ReadByte(), socket = reader.ReadString(), order = ++order };
                        packet.data = reader.ReadBytes(reader.ReadInt32());
                        string connection = Connection(sender, packet.socket);
                        if (accepted.Contains(connection)) Ready(packet);
                        else { waiting.Add(packet); if (requested.Add(connection)) raised.Add((sender, packet.socket)); }
                    }
                }
            }
            foreach (var (peer, socketName) in raised)
                foreach (var (socket, notify) in requests.Values.ToArray())
                {
                    if (socket != null && socket != socketName) continue;
                    var info = new OnIncomingConnectionRequestInfo { LocalUserId = ProductUserId.FromString(user), RemoteUserId = ProductUserId.FromString(peer), SocketId = new SocketId { SocketName = socketName } };
                    notify(ref info);
                }
        }
    }
}
