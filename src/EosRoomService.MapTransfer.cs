/*
 * Moves lobby map packages and their metadata between players over EOS P2P: the player who added a
 * map serves it, and others download it into local files. DownloadMapCore registers a Download
 * under a new request GUID and sends a request. HandleTransferPacket then routes incoming
 * messages: it writes chunks to a part file, acknowledges progress, and hands the finished file to
 * FinishMap, which validates it and moves it into place. On the serving side, requests wait in
 * waitingUploads, PromoteUploads moves them into mapUploads under per-peer and total limits, and
 * TickMapTransfers streams them in chunks under a byte-rate credit and an unacknowledged-byte
 * window. TickMapTransfers must run regularly; it drains packets, retries requests, acks and
 * BeginMap notices, and expires stalled transfers.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using UnityEngine;
using Epic.OnlineServices;
using Epic.OnlineServices.Auth;
using Epic.OnlineServices.Connect;
using Epic.OnlineServices.Lobby;
using Epic.OnlineServices.P2P;
using Newtonsoft.Json;

namespace HopSlash
{
    public sealed partial class EosRoomService : ICancelableRoomConnection, IMultiplayerScoreService,
        ILobbySettingsService, IMultiplayerMatchTimingService, ILobbyRoomService, IRoomService,
        IDisposable, IMultiplayerSpectatorService, IMultiplayerMatchEndService,
        IMultiplayerFailureSpectatorService
    {
        /// <summary>
        /// Returns the local path of a verified map package, or of its metadata when metadata is
        /// true. If no valid copy is on disk, it downloads one from the player who added the map.
        /// The task finishes when the Download's completion source is set by FinishMap, an error
        /// packet, a timeout in TickMapTransfers or ClearMapTransfers.
        /// </summary>
        private async Task<string> DownloadMapCore(RoomMap map,
            Action<float> progress, bool metadata)
        {
            LobbyRules.ValidateMap(map);
            // The map must still be in the open lobby's queue with the same id and package hash,
            // so a map that was removed or replaced cannot be fetched.
            if (Lobby == null || Lobby.closed || !Lobby.queue.Any(m => m.id == map.id &&
                    m.packageHash == map.packageHash))
                throw new InvalidOperationException("ロビーのマップキューにありません");
            if (metadata && !LobbyMapTransfer.IsHash(map.metadataHash))
                throw new InvalidOperationException("マップ情報の識別子がありません");
            var bytes = metadata ? map.metadataBytes : map.packageBytes;
            var local = metadata ? LobbyMapTransfer.MetadataPath(map.packageHash) :
                LobbyMapTransfer.PackagePath(map.packageHash);
            // A cached file of the expected size is checked by hash before it is reused. An
            // InvalidDataException from validation deletes the file and falls through to a fresh
            // download; other exceptions propagate to the caller.
            if (File.Exists(local) && new FileInfo(local).Length == bytes) {
                try {
                    if (metadata) await LobbyMapTransfer.ValidateMetadata(map, local);
                    else await LobbyMapTransfer.ValidatePackage(map, local);
                    progress?.Invoke(1);
                    return local;
                } catch (InvalidDataException) {
                    try { File.Delete(local); } catch (IOException) { }
                }
            }
            // Past this point no usable local copy exists, and the adder's own machine has nowhere
            // else to fetch it from.
            if (map.addedById == LocalUserId)
                throw new InvalidOperationException("共有用マップが見つかりません。マップを追加し直してください");
            if (!IsLobbyMember(map.addedById))
                throw new InvalidOperationException("マップを追加した人が退出したためダウンロードできません");
            // A second call for the same hash and kind joins the running download and waits for
            // its result instead of opening another request.
            var existing = mapDownloads.Values.FirstOrDefault(d =>
                d.map.packageHash == map.packageHash && d.metadata == metadata);
            if (existing != null) return await existing.completion.Task;
            // At most four downloads run at once; a fifth distinct request fails immediately
            // rather than queuing.
            if (mapDownloads.Count >= 4)
                throw new InvalidOperationException("ダウンロード中のマップが終わってから再試行してください");
            // The map is cloned so later edits to the caller's object cannot change the hashes and
            // sizes that the packet handlers check against.
            var transfer = new Download {
                request = Guid.NewGuid(), map = JsonCloneMap(map), peer = map.addedById,
                progress = progress, metadata = metadata
            };
            var directory = Path.GetDirectoryName(local);
            Directory.CreateDirectory(directory);
            // The request GUID in the part-file name keeps concurrent downloads of one hash apart
            // (hash, then 32 hex digits, then .part) and lets BeginMap open the file with
            // CreateNew.
            transfer.path = Path.Combine(directory, map.packageHash + "." +
                transfer.request.ToString("N") + ".part");
            // Registering before sending lets HandleTransferPacket find the download for any reply
            // to this request.
            mapDownloads.Add(transfer.request, transfer);
            try {
                // The send result is ignored. If the send is deferred by LimitExceeded or
                // NoConnection, TickMapTransfers resends the request until BeginMap arrives.
                SendTransfer(transfer.peer, metadata ? RequestMetadata : RequestMap, transfer.request,
                    map.packageHash, bytes);
                // RemoveDownload in the finally block runs after completion however it ends, and
                // sends CancelMap to the peer if the download failed or was canceled.
                return await transfer.completion.Task;
            } finally { RemoveDownload(transfer); }
        }

        /// <summary>
        /// Round-trips the map through JsonUtility to get a separate RoomMap instance with the same
        /// serialized fields.
        /// </summary>
        private static RoomMap JsonCloneMap(RoomMap map) {
            return JsonUtility.FromJson<RoomMap>(JsonUtility.ToJson(map));
        }
        /// <summary>
        /// Builds a packet of TransferHeader plus count bytes. Bytes 0-3 hold 'H','S','M' and
        /// format version 1, byte 4 the message kind, bytes 5-20 the request GUID, bytes 21-52 the
        /// hash as 32 raw bytes, and the 64-bit value sits at SpectatorHeader. Payload bytes are
        /// left zero for the caller to fill, as uploads do with their reused chunk packet.
        /// </summary>
        private byte[] TransferMessage(byte kind, Guid request, string hash, long value,
            int count = 0)
        {
            if (!LobbyMapTransfer.IsHash(hash) || count < 0 || count > TransferChunk)
                throw new InvalidOperationException("マップの転送情報が正しくありません");
            var bytes = new byte[TransferHeader + count];
            bytes[0] = (byte)'H'; bytes[1] = (byte)'S'; bytes[2] = (byte)'M'; bytes[3] = 1;
            bytes[4] = kind; Buffer.BlockCopy(request.ToByteArray(), 0, bytes, 5, 16);
            // Each pair of hex digits becomes one byte, so the hash string must be 64 hex
            // characters; HandleTransferPacket turns these bytes back into lowercase hex.
            for (var i = 0; i < 32; i++)
                bytes[21 + i] = Convert.ToByte(hash.Substring(i * 2, 2), 16);
            WriteInt64(bytes, SpectatorHeader, value);
            return bytes;
        }
        /// <summary>
        /// Sends the first length bytes of the buffer reliably and in order on P2P channel 2, the
        /// channel TickMapTransfers reads. It throws if the service is disconnected or the peer has
        /// left the lobby. LimitExceeded and NoConnection return false so callers can retry the
        /// same packet on a later tick; any other result is passed to Require.
        /// </summary>
        private bool TrySendTransfer(string peer, byte[] bytes, int length)
        {
            if (!Connected || p2p == null || !IsLobbyMember(peer))
                throw new InvalidOperationException("ロビーから切断されました");
            var options = new SendPacketOptions {
                LocalUserId = user, RemoteUserId = ProductUserId.FromString(peer),
                SocketId = socket, Channel = 2,
                Data = new ArraySegment<byte>(bytes, 0, length),
                AllowDelayedDelivery = true, Reliability = PacketReliability.ReliableOrdered
            };
            var result = p2p.SendPacket(ref options);
            if (result == Result.LimitExceeded || result == Result.NoConnection) return false;
            Require(result, "マップの転送");
            return true;
        }
        /// <summary>
        /// Builds and sends a header-only message, returning false when the send should be retried
        /// later.
        /// </summary>
        private bool SendTransfer(string peer, byte kind, Guid request,
            string hash, long value)
        {
            var message = TransferMessage(kind, request, hash, value);
            return TrySendTransfer(peer, message, message.Length);
        }
        /// <summary>
        /// Writes little-endian, so 258 (0x0102) becomes bytes 02 01 followed by six zeros.
        /// ReadInt64 reverses this, and the unsigned casts let negative values round-trip bit for
        /// bit.
        /// </summary>
        private static void WriteInt64(byte[] bytes, int offset, long value) {
            for (var i = 0; i < 8; i++)
                bytes[offset + i] = (byte)((ulong)value >> (i * 8));
        }
        private static long ReadInt64(byte[] bytes, int offset) {
            var value = 0UL;
            for (var i = 0; i < 8; i++) value |= (ulong)bytes[offset + i] << (i * 8);
            return (long)value;
        }
        /// <summary>
        /// Sends a best-effort MapError notice. Code 2 tells the downloader the uploader is busy
        /// and it may retry later; other codes mean the download cannot be served. Send failures
        /// are ignored because the transfer is already being abandoned.
        /// </summary>
        private void RejectTransfer(string peer, Guid request, string hash, long code) {
            try { SendTransfer(peer, MapError, request, hash, code); } catch { }
        }

        /// <summary>
        /// Dispatches one received transfer packet. Malformed packets, packets from non-members and
        /// packets arriving while no open lobby exists are dropped silently. Request, cancel and
        /// ack kinds drive this side's uploads, and the rest drive the matching download. Any
        /// exception while handling a packet fails that peer's transfer with this request id and
        /// answers with MapError code 1.
        /// </summary>
        public void HandleTransferPacket(string peer, byte[] buffer, int length)
        {
            if (Lobby == null || Lobby.closed || !IsLobbyMember(peer) ||
                    length < TransferHeader || length > TransferPacket ||
                    buffer == null || buffer.Length < length ||
                    buffer[0] != 'H' || buffer[1] != 'S' || buffer[2] != 'M' || buffer[3] != 1)
                return;
            var kind = buffer[4];
            var requestBytes = new byte[16]; Buffer.BlockCopy(buffer, 5, requestBytes, 0, 16);
            var request = new Guid(requestBytes);
            // The hash is rebuilt in the same lowercase hex form used to compare against
            // packageHash fields.
            var hash = BitConverter.ToString(buffer, 21, 32).Replace("-", "").ToLowerInvariant();
            var value = ReadInt64(buffer, SpectatorHeader);
            try {
                var offerRequest = kind == RequestMap || kind == RequestMetadata;
                if (offerRequest) {
                    // A request carries no payload and must ask for between 1 byte and 128 MiB;
                    // anything else is ignored without reply.
                    if (length != TransferHeader || value < 1 ||
                            value > 134217728L) return;
                    var metadata = kind == RequestMetadata;
                    // The map is served only if the local player queued it with the requested hash
                    // and exact size and, for metadata, it has a metadata hash.
                    var offered = Lobby.queue.FirstOrDefault(m => m.packageHash == hash &&
                        (metadata ? m.metadataBytes : m.packageBytes) == value &&
                        (!metadata || LobbyMapTransfer.IsHash(m.metadataHash)) &&
                        m.addedById == LocalUserId);
                    Upload existingUpload;
                    // A repeated request id is a retry from the downloader, so BeginMap is sent
                    // again in case the first was lost, but only to the same peer for the same
                    // hash.
                    if (mapUploads.TryGetValue(request, out existingUpload)) {
                        if (existingUpload.peer == peer && existingUpload.hash == hash)
                            SendTransfer(peer, BeginMap, request, hash, existingUpload.bytes);
                        return;
                    }
                    QueuedUpload existingWaiting;
                    // A waiting upload whose offer is still unconfirmed gets no BeginMap yet,
                    // because the map may never appear in the queue.
                    if (waitingUploads.TryGetValue(request, out existingWaiting)) {
                        if (existingWaiting.peer == peer && existingWaiting.hash == hash &&
                            !existingWaiting.awaitingOffer)
                            SendTransfer(peer, BeginMap, request, hash, existingWaiting.bytes);
                        return;
                    }
                    // Code 2 (busy) answers three cases: a duplicate request for the same hash
                    // from one peer, a full waiting list of 64, or a peer that already has four
                    // uploads waiting or active.
                    if (waitingUploads.Values.Any(w => w.peer == peer && w.hash == hash) ||
                        mapUploads.Values.Any(u => u.peer == peer && u.hash == hash) ||
                        waitingUploads.Count >= 64 ||
                        mapUploads.Values.Count(u => u.peer == peer) +
                            waitingUploads.Values.Count(w => w.peer == peer) >= 4) {
                        RejectTransfer(peer, request, hash, 2);
                        return;
                    }
                    // A request that arrives before the map shows up in the local lobby queue is
                    // kept with awaitingOffer set. PromoteUploads gives it eight seconds to appear
                    // before rejecting it.
                    waitingUploads[request] = new QueuedUpload {
                        request = request, peer = peer, hash = hash, bytes = value,
                        awaitingOffer = offered == null, metadata = metadata
                    };
                    // When the map is offered, BeginMap goes out at once even if the upload must
                    // wait for a slot, so the downloader opens its file and stops re-requesting.
                    if (offered != null) SendTransfer(peer, BeginMap, request, hash, value);
                    PromoteUploads(); return;
                } else if (kind == CancelMap) {
                    // Cancel removes only entries matching both the sending peer and the hash, so
                    // one peer cannot cancel another's transfer by reusing a request id.
                    if (length != TransferHeader || value != 0) return;
                    QueuedUpload waiting;
                    if (waitingUploads.TryGetValue(request, out waiting) && waiting.peer == peer &&
                        waiting.hash == hash) waitingUploads.Remove(request);
                    Upload upload;
                    if (mapUploads.TryGetValue(request, out upload) && upload.peer == peer &&
                            upload.hash == hash) RemoveUpload(upload);
                    return;
                } else if (kind == MapAck) {
                    Upload upload;
                    if (length != TransferHeader || !mapUploads.TryGetValue(request, out upload) ||
                        upload.peer != peer || upload.hash != hash) return;
                    // Acks may not move backwards or past what was sent; stale or out-of-range
                    // values are ignored. Each advance frees room in the TransferWindow that
                    // TickMapTransfers checks.
                    if (value < upload.acked || value > upload.sent) return;
                    upload.acked = value; upload.activity = DateTime.UtcNow;
                    // The upload ends only once EndMap has been sent and every byte is
                    // acknowledged.
                    if (upload.acked == upload.bytes && upload.endSent) RemoveUpload(upload);
                    return;
                }
                Download download;
                // The remaining kinds belong to a download. After EndMap, the verifying flag makes
                // further packets for it ignored while FinishMap runs.
                if (!mapDownloads.TryGetValue(request, out download) || download.peer != peer ||
                        download.map.packageHash != hash || download.verifying) return;
                // Every packet matching the download, including the periodic BeginMap for a
                // waiting upload, refreshes the 45-second inactivity timeout checked in
                // TickMapTransfers.
                download.activity = DateTime.UtcNow;
                if (kind == BeginMap) {
                    if (length != TransferHeader || value != download.Bytes)
                        throw new InvalidDataException("マップの容量が一致しません");
                    // BeginMap can arrive several times (on request, on promotion and as a
                    // keepalive), so the part file is created only once; CreateNew fails if the
                    // file already exists.
                    if (!download.started) {
                        download.stream = new FileStream(download.path, FileMode.CreateNew,
                        FileAccess.Write, FileShare.None, 65536, FileOptions.SequentialScan);
                        download.started = true;
                    }
                } else if (kind == MapError) {
                    if (length != TransferHeader) return;
                    // Code 2 is the busy reply from RejectTransfer; any other code becomes a
                    // generic cannot-download error.
                    download.completion.TrySetException(new InvalidOperationException(
                        value == 2 ? "相手がマップを転送中です。しばらくして再試行してください" :
                            "マップを追加した人からダウンロードできません"));
                } else if (kind == MapChunk) {
                    var count = length - TransferHeader;
                    // The test value > Bytes - count is the overflow-safe form of value + count >
                    // Bytes.
                    if (!download.started || count < 1 || value < 0 ||
                            value > download.Bytes - count)
                        throw new InvalidDataException("マップの転送範囲が正しくありません");
                    // A chunk lying entirely below what was already written is a retransmission.
                    // It is dropped and an ack is forced so the uploader learns the real position.
                    // A chunk that only partly overlaps is an error.
                    if (value < download.received) {
                        if (value + count <= download.received) {
                            Acknowledge(download, true); return;
                        }
                        throw new InvalidDataException("マップのデータが重複しています");
                    }
                    // Chunks must arrive exactly in order and at full size, except the last. If
                    // TransferChunk were 1000 and Bytes 2500, the accepted chunks would start at
                    // 0, 1000 and 2000 with 1000, 1000 and 500 bytes.
                    if (value != download.received ||
                            count != Math.Min(TransferChunk, download.Bytes - download.received))
                        throw new InvalidDataException("マップの転送順序が正しくありません");
                    download.stream.Write(buffer, TransferHeader, count);
                    download.received += count;
                    // The ack is forced on the last chunk so the uploader can finish without
                    // waiting for a tick.
                    Acknowledge(download, download.received == download.Bytes);
                    // Progress is reported at most every 100 ms, plus once at the end. It is
                    // scaled to 98% so the last 2% covers verification; half the bytes reports
                    // 0.49.
                    if (DateTime.UtcNow - download.progressAt >= TimeSpan.FromMilliseconds(100) ||
                        download.received == download.Bytes) {
                        download.progressAt = DateTime.UtcNow;
                        download.progress?.Invoke((float)((double)download.received /
                            download.Bytes) * .98f);
                    }
                } else if (kind == EndMap) {
                    // EndMap is accepted only once every announced byte has been written.
                    if (length != TransferHeader || value != download.Bytes ||
                        download.received != value || !download.started)
                        throw new InvalidDataException("マップが最後までダウンロードされていません");
                    Acknowledge(download, true);
                    // Setting verifying before closing the stream keeps late chunks out, and the
                    // file must be closed before FinishMap reads it for hashing. FinishMap is
                    // started without awaiting and reports through the completion source itself.
                    download.verifying = true; download.stream.Dispose(); download.stream = null;
                    FinishMap(download);
                }
            } catch (Exception error) {
                Download failed;
                // Only the sending peer's own transfer is failed, so a packet from someone else
                // cannot abort it.
                if (mapDownloads.TryGetValue(request, out failed) && failed.peer == peer)
                    failed.completion.TrySetException(error);
                Upload failedUpload;
                if (mapUploads.TryGetValue(request, out failedUpload) &&
                    failedUpload.peer == peer) RemoveUpload(failedUpload);
                RejectTransfer(peer, request, hash, 1);
            }
        }
        /// <summary>
        /// Sends the received byte count as a MapAck when there is something new and one of these
        /// holds: force is set, at least TransferAckBytes arrived since the last ack, or 100 ms
        /// have passed. The acknowledged count advances only when the send succeeds, so a deferred
        /// ack is retried from TickMapTransfers.
        /// </summary>
        private void Acknowledge(Download incoming, bool force = false)
        {
            if (incoming.received <= incoming.acknowledged ||
                (!force && (incoming.received - incoming.acknowledged <
                    TransferAckBytes && DateTime.UtcNow - incoming.ackAt <
                    TimeSpan.FromMilliseconds(100)))) return;
            if (SendTransfer(incoming.peer, MapAck, incoming.request,
                    incoming.map.packageHash, incoming.received)) {
                incoming.acknowledged = incoming.received;
                incoming.ackAt = DateTime.UtcNow;
            }
        }
        /// <summary>
        /// Verifies the finished part file, moves it to its shared location and completes the
        /// download with that path; any failure faults the completion instead. The download, lobby
        /// and peer are checked again after each await, since awaits may span lobby changes; a
        /// failed check raises a cancellation that becomes the task's error.
        /// </summary>
        private async Task FinishMap(Download transfer)
        {
            try {
                if (transfer.metadata)
                    await LobbyMapTransfer.ValidateMetadata(transfer.map, transfer.path);
                else await LobbyMapTransfer.ValidatePackage(transfer.map, transfer.path);
                if (!mapDownloads.ContainsKey(transfer.request) || Lobby == null ||
                    Lobby.closed || !IsLobbyMember(transfer.peer))
                    throw new OperationCanceledException();
                var target = transfer.metadata ?
                    LobbyMapTransfer.MetadataPath(transfer.map.packageHash) :
                    LobbyMapTransfer.PackagePath(transfer.map.packageHash);
                // Another download may already have placed an identical file at the target. If its
                // size and hash match, the new part file is discarded instead of replacing it.
                var existing = File.Exists(target) && new FileInfo(target).Length == transfer.Bytes &&
                    await LobbyMapTransfer.FileHash(target) ==
                        (transfer.metadata ? transfer.map.metadataHash :
                            transfer.map.packageHash);
                if (!mapDownloads.ContainsKey(transfer.request) || Lobby == null ||
                    Lobby.closed || !IsLobbyMember(transfer.peer))
                    throw new OperationCanceledException();
                if (existing) File.Delete(transfer.path);
                else {
                    // File.Move with two arguments does not overwrite, so a mismatched target is
                    // deleted first.
                    if (File.Exists(target)) File.Delete(target);
                    File.Move(transfer.path, target);
                }
                // Clearing path stops RemoveDownload from deleting the file that was just moved.
                transfer.path = null; Acknowledge(transfer, true);
                // The uploader only finishes early on a full ack, and the download record is about
                // to be removed. So if the final ack could not be sent, up to 64 such acks are
                // kept for TickMapTransfers to resend.
                if (transfer.acknowledged < transfer.received &&
                    completedMapAcks.Count < 64)
                    completedMapAcks[transfer.request] = new CompletedAck {
                    peer = transfer.peer, hash = transfer.map.packageHash,
                    request = transfer.request, bytes = transfer.received
                };
                transfer.progress?.Invoke(1f);
                transfer.completion.TrySetResult(target);
            } catch (Exception error) { transfer.completion.TrySetException(error); }
            finally { RemoveDownload(transfer); }
        }
        /// <summary>
        /// Unregisters a download, closes its stream and deletes its part file if a path is still
        /// set. A failed or canceled download first sends CancelMap so the uploader frees its slot,
        /// ignoring send errors. It can run more than once per download, since DownloadMapCore,
        /// FinishMap and TickMapTransfers all call it.
        /// </summary>
        private void RemoveDownload(Download download) {
            if (download.completion.Task.IsFaulted || download.completion.Task.IsCanceled) {
                try {
                    SendTransfer(download.peer, CancelMap, download.request,
                        download.map.packageHash, 0);
                } catch { }
            }
            mapDownloads.Remove(download.request);
            download.stream?.Dispose(); download.stream = null;
            if (download.path != null) try { File.Delete(download.path); }
                catch (IOException) { }
        }
        /// <summary>
        /// Each Upload gets an open read stream in PromoteUploads, which is closed here.
        /// </summary>
        private void RemoveUpload(Upload upload) {
            mapUploads.Remove(upload.request); upload.stream.Dispose();
        }
        /// <summary>
        /// Moves waiting uploads into active ones, oldest first, with at most four active in total
        /// and two per peer. Entries whose peer left are dropped without reply. Entries for a map
        /// the local player no longer offers are rejected, except that an unconfirmed request gets
        /// eight seconds for the map to appear. An entry that passes the checks but finds no slot
        /// stays waiting, while later entries for other peers may still be promoted.
        /// </summary>
        private void PromoteUploads() {
            var queued = waitingUploads.Values.OrderBy(w => w.created).ToArray();
            for (var i = 0; i < queued.Length; i++) {
                var waiting = queued[i];
                if (Lobby == null || Lobby.closed || !IsLobbyMember(waiting.peer)) {
                    waitingUploads.Remove(waiting.request); continue;
                }
                if (!Lobby.queue.Any(m => m.packageHash == waiting.hash && (waiting.metadata ? m.metadataBytes : m.packageBytes) == waiting.bytes &&
                        (!waiting.metadata || LobbyMapTransfer.IsHash(m.metadataHash)) &&
                        m.addedById == LocalUserId)) {
                    if (!waiting.awaitingOffer || DateTime.UtcNow - waiting.created >=
                            TimeSpan.FromSeconds(8)) {
                        waitingUploads.Remove(waiting.request);
                        RejectTransfer(waiting.peer, waiting.request, waiting.hash, 1);
                    }
                    continue;
                }
                // Once the map has been seen in the queue, its later disappearance rejects the
                // request immediately.
                waiting.awaitingOffer = false;
                if (mapUploads.Count >= 4 ||
                        mapUploads.Values.Count(u => u.peer == waiting.peer) >= 2) continue;
                waitingUploads.Remove(waiting.request);
                var path = waiting.metadata ?
                    LobbyMapTransfer.MetadataPath(waiting.hash) :
                    LobbyMapTransfer.PackagePath(waiting.hash);
                try {
                    // The shared file must exist with exactly the requested size; otherwise the
                    // catch below rejects the request.
                    if (!File.Exists(path) || new FileInfo(path).Length != waiting.bytes)
                        throw new FileNotFoundException();
                    // The chunk packet is built once with a full TransferChunk payload area and
                    // then reused; each chunk overwrites the payload and the offset value.
                    var upload = new Upload {
                        request = waiting.request, peer = waiting.peer, hash = waiting.hash,
                        bytes = waiting.bytes, created = waiting.created,
                        stream = new FileStream(path, FileMode.Open, FileAccess.Read,
                        FileShare.Read, 65536, FileOptions.SequentialScan),
                        packet = TransferMessage(MapChunk, waiting.request, waiting.hash, 0, TransferChunk)
                    };
                    mapUploads.Add(upload.request, upload);
                    // A false result leaves beginSent unset, so TickMapTransfers resends BeginMap
                    // before sending any chunk.
                    upload.beginSent = SendTransfer(upload.peer, BeginMap, upload.request,
                        upload.hash, upload.bytes);
                } catch {
                    Upload failed; if (mapUploads.TryGetValue(waiting.request, out failed))
                        RemoveUpload(failed);
                    RejectTransfer(waiting.peer, waiting.request, waiting.hash, 1);
                }
            }
        }
        /// <summary>
        /// Runs one frame of transfer work in this order: receive packets, resend pending final
        /// acks, maintain waiting uploads, promote them, supervise downloads, then send upload
        /// chunks. Receiving and sending are each limited to about 2 ms of wall time.
        /// </summary>
        public void TickMapTransfers()
        {
            var overbudget = false;
            if (!Connected || p2p == null && !overbudget) return;
            var budget = Stopwatch.StartNew();
            var packets = 0;
            // At most LobbyChunkSize packets are read per call; the rest stay queued in the P2P
            // layer for the next tick.
            while (!overbudget && packets < LobbyChunkSize && budget.Elapsed.TotalMilliseconds < 2) {
                var options = new ReceivePacketOptions {
                LocalUserId = user, MaxDataSizeBytes = TransferPacket,
                RequestedChannel = 2
                    };
                ProductUserId peer; SocketId received = default(SocketId);
                byte channel; uint length;
                if (p2p.ReceivePacket(ref options, out peer, out received,
                       out channel, new ArraySegment<byte>(transferPacket), out length) != Result.Success) break;
                // Packets on channel 2 for another socket are consumed but not handled.
                if (received.SocketName == socket.SocketName)
                    HandleTransferPacket(peer.ToString(), transferPacket, (int)length);
                packets++;
            }
            var now = DateTime.UtcNow;
            // Pending final acks are resent until one goes through, the lobby or peer goes away,
            // the entry expires or sending throws.
            foreach (var pending in completedMapAcks.Values.ToArray()) {
                if (Lobby == null || Lobby.closed || !IsLobbyMember(pending.peer) ||
                        now >= pending.expires) {
                    completedMapAcks.Remove(pending.request); continue;
                }
                try {
                    if (SendTransfer(pending.peer, MapAck, pending.request, pending.hash,
                            pending.bytes)) completedMapAcks.Remove(pending.request);
                } catch { completedMapAcks.Remove(pending.request); }
            }
            foreach (var pending in waitingUploads.Values.ToArray()) {
                if (Lobby == null || Lobby.closed || !IsLobbyMember(pending.peer) ||
                        now - pending.created > TimeSpan.FromMinutes(30)) {
                    waitingUploads.Remove(pending.request);
                    RejectTransfer(pending.peer, pending.request, pending.hash, 1); continue;
                }
                // A confirmed waiting upload repeats BeginMap every 10 seconds, so the
                // downloader's 45-second inactivity timeout does not fire while it waits for a
                // slot.
                if (!pending.awaitingOffer && now - pending.pulse > TimeSpan.FromSeconds(10)) {
                    try {
                        SendTransfer(pending.peer, BeginMap, pending.request, pending.hash,
                            pending.bytes); pending.pulse = now;
                    } catch { waitingUploads.Remove(pending.request); }
                }
            }
            PromoteUploads();
            foreach (var transfer in mapDownloads.Values.ToArray()) {
                // Finished downloads are also unregistered here, which covers ones completed by an
                // error packet.
                if (transfer.completion.Task.IsCompleted) { RemoveDownload(transfer); continue; }
                // A download fails after 45 seconds without a matching packet, after 30 minutes in
                // total, or when the lobby or uploader goes away.
                if (Lobby == null || Lobby.closed || !IsLobbyMember(transfer.peer) ||
                        now - transfer.activity > TimeSpan.FromSeconds(45) ||
                        now - transfer.created > TimeSpan.FromMinutes(30)) {
                    transfer.completion.TrySetException(new TimeoutException(
                        "マップのダウンロードが中断されました。通信状態を確認して再試行してください"));
                    continue;
                }
                // Until BeginMap arrives, the request is resent once more than a second has passed
                // since requestAt, covering a request that was deferred or lost.
                if (!transfer.started && now - transfer.requestAt > TimeSpan.FromSeconds(1)) {
                    try {
                        SendTransfer(transfer.peer, transfer.metadata ? RequestMetadata : RequestMap,
                            transfer.request, transfer.map.packageHash,
                            transfer.Bytes); transfer.requestAt = now;
                    } catch (Exception error) {
                        transfer.completion.TrySetException(error);
                    }
                } else if (transfer.started) {
                    try { Acknowledge(transfer); }
                    catch (Exception error) { transfer.completion.TrySetException(error); }
                }
            }
            // Token bucket: credit grows by TransferBytesPerSecond for each elapsed second and is
            // capped at one tick's worth of full packets, so idle time cannot build up a burst.
            transferCredit = Math.Min(TransferPacketsPerTick *
                    TransferPacket, transferCredit +
                    Math.Max(0, (now - transferCreditAt).TotalSeconds) * TransferBytesPerSecond);
            transferCreditAt = now;
            var uploads = mapUploads.Values.ToArray();
            // Credit is converted to whole packets; for example, 3.5 packets of credit allows 3
            // this tick.
            var remaining = Math.Min(TransferPacketsPerTick,
                (int)(transferCredit / TransferPacket));
            budget.Restart();
            // Packets are split evenly, rounding up: 5 packets over 2 uploads allows each up to 3.
            // With 0 remaining, the loop below does not run.
            var perUpload = uploads.Length == 0 ? 0 :
                Math.Max(1, (remaining + uploads.Length - 1) / uploads.Length);
            for (var offset = 0; offset < uploads.Length && remaining > 0 &&
                    budget.Elapsed.TotalMilliseconds < 2; offset++) {
                // Starting at transferCursor, which advances every tick, rotates which upload goes
                // first. The unsigned cast keeps the index non-negative even if the sum is
                // negative.
                var upload = uploads[(int)((uint)(transferCursor + offset) % (uint)uploads.Length)];
                // Uploads are dropped without notice 45 seconds after their last recorded activity
                // (acks refresh it), after 30 minutes in total, or when the lobby or peer is gone.
                if (Lobby == null || Lobby.closed || !IsLobbyMember(upload.peer) ||
                        now - upload.activity > TimeSpan.FromSeconds(45) ||
                        now - upload.created > TimeSpan.FromMinutes(30)) {
                    RemoveUpload(upload); continue;
                }
                try {
                    if (!upload.beginSent) {
                        upload.beginSent = SendTransfer(upload.peer, BeginMap, upload.request,
                            upload.hash, upload.bytes); if (!upload.beginSent) continue;
                    }
                    // At most TransferWindow bytes may be sent but unacknowledged, which bounds
                    // how far the sender runs ahead of the receiver.
                    for (var packetCount = 0; packetCount < perUpload && remaining > 0 &&
                            upload.sent < upload.bytes &&
                            upload.sent - upload.acked < TransferWindow &&
                            budget.Elapsed.TotalMilliseconds < 2;) {
                        // A new chunk is read only after the previous one went out. A chunk whose
                        // send was deferred stays in the packet and is resent as-is, because the
                        // stream has already moved past it.
                        if (upload.pendingBytes == 0) {
                            var count = (int)Math.Min(TransferChunk, upload.bytes - upload.sent);
                            // Read may return fewer bytes than asked, so it loops until the chunk
                            // is full; a zero-byte read means the file is shorter than announced.
                            for (var copied = 0; copied < count;) {
                                var read = upload.stream.Read(upload.packet,
                                    TransferHeader + copied, count - copied);
                                if (read == 0) throw new EndOfStreamException();
                                copied += read;
                            }
                            WriteInt64(upload.packet, SpectatorHeader, upload.sent);
                            upload.pendingBytes = count;
                        }
                        if (!TrySendTransfer(upload.peer, upload.packet,
                                TransferHeader + upload.pendingBytes)) break;
                        upload.sent += upload.pendingBytes;
                        // Credit is charged the actual packet size, header included.
                        transferCredit -= TransferHeader + upload.pendingBytes;
                        upload.pendingBytes = 0; remaining--; packetCount++;
                    }
                    // EndMap follows the last chunk and is retried on later ticks until sent. If
                    // every byte is already acked the upload ends now; otherwise the final MapAck
                    // ends it.
                    if (upload.sent == upload.bytes && !upload.endSent) {
                        upload.endSent = SendTransfer(upload.peer, EndMap, upload.request,
                            upload.hash, upload.bytes);
                        if (upload.endSent && upload.acked == upload.bytes)
                            RemoveUpload(upload);
                    }
                } catch {
                    // Any read or send error aborts the upload and tells the downloader with code
                    // 1.
                    RejectTransfer(upload.peer, upload.request, upload.hash, 1);
                    RemoveUpload(upload);
                }
            }
            transferCursor++;
        }
        /// <summary>
        /// Drops all transfer state. Waiting uploads and pending acks are discarded without notice.
        /// Downloads are canceled, which makes RemoveDownload send CancelMap, and active uploads
        /// simply close their files.
        /// </summary>
        public void ClearMapTransfers() {
            waitingUploads.Clear(); completedMapAcks.Clear();
            foreach (var download in mapDownloads.Values.ToArray()) {
                download.completion.TrySetCanceled(); RemoveDownload(download);
            }
            foreach (var upload in mapUploads.Values.ToArray()) RemoveUpload(upload);
        }
    }
}
