/*
 * Keeps a lobby's state in sync between its owner and members, and sets a shared start time for
 * each match round. The owner sends the whole lobby as hashed, chunked JSON snapshots. Members
 * send chunked actions back and wait for acknowledgements that carry the owner's revision. A
 * second path on P2P channel 4 syncs a match clock with probe and reply packets, gathers "loaded"
 * reports from players and sends out a committed start time. Both paths depend on periodic calls
 * to TickLobby and TickMatchTiming, which retry sends, drain packets and time out old state.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Epic.OnlineServices;
using Epic.OnlineServices.Auth;
using Epic.OnlineServices.Connect;
using Epic.OnlineServices.Lobby;
using Epic.OnlineServices.P2P;
using Epic.OnlineServices.Sessions;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;

namespace HopSlash
{
    public sealed partial class EosRoomService : ICancelableRoomConnection, IMultiplayerScoreService, ILobbySettingsService,
    IMultiplayerMatchTimingService, ILobbyRoomService, IRoomService, IDisposable, IMultiplayerSpectatorService,
    IMultiplayerMatchEndService, IMultiplayerFailureSpectatorService
    {
        private void BroadcastLobby()
        {
            // Only the current owner sends snapshots, so members call this harmlessly and it does
            // nothing for them.
            if (Lobby == null || Lobby.ownerId != LocalUserId) return;
            // Supersede only content-bearing snapshots; transient gameplay
            // commands must survive action-triggered lobby broadcasts.
            var retained = lobbyOutgoing.Where(p => p.Item2.kind != "lobby-snapshot").ToArray();
            // A Queue has no way to remove items from the middle, so it is rebuilt; retained items
            // keep their original order ahead of the new snapshots.
            lobbyOutgoing.Clear();
            foreach (var item in retained) lobbyOutgoing.Enqueue(item);
            string json = JsonUtility.ToJson(Lobby);
            // All members' copies share one request id; receivers key their buffers by sender plus
            // request, so the shared id cannot collide on their side.
            string request = Guid.NewGuid().ToString("N");
            foreach (var member in Lobby.members.Where(m => m.id != LocalUserId))
                QueueLobbyBlob(member.id, "lobby-snapshot", request, json);
        }

        /// <summary>
        /// Rolling per-peer limit of 12 accepted events in any 2-second window. It is shared by
        /// lobby-get replies and new action buffers from the same peer.
        /// </summary>
        private bool RateAllowed(string peer)
        {
            if (!actionRates.TryGetValue(peer, out var stamps))
                actionRates[peer] = stamps = new Queue<DateTime>();
            while (stamps.Count > 0 && DateTime.UtcNow - stamps.Peek() > TimeSpan.FromSeconds(2)) stamps.Dequeue();
            if (stamps.Count >= 12) return false;
            stamps.Enqueue(DateTime.UtcNow);
            return true;
        }

        /// <summary>Every joining client pulls the exact state, instead of
        /// trusting that it arrived while the advertisement was still alive.</summary>
        private void HandleLobbyMessage(string peer, Message message)
        {
            // Messages for another room, or arriving after leaving, are dropped before any other
            // check.
            if (Current == null || message.room != actualId) return;
            if (message.kind == "lobby-closed")
            {
                // A close notice only counts when it comes from the owner and not from this user,
                // so a member cannot close the room for others.
                if (peer == Current.ownerId && peer != LocalUserId) EndRoomMembership(actualId, true);
                return;
            }
            if (message.kind == "lobby-get")
            {
                // The owner answers only known members and rate-limits them, because each answer
                // queues a full snapshot.
                if (Lobby?.ownerId == LocalUserId && IsLobbyMember(peer) && RateAllowed(peer))
                    QueueLobbyBlob(peer, "lobby-snapshot", Guid.NewGuid().ToString("N"), JsonUtility.ToJson(Lobby));
                return;
            }
            if (message.kind == "lobby-ack")
            {
                // An ack settles the matching pending request only when it comes from the owner.
                // An empty request id becomes "" so the lookup cannot be given a null key.
                if (peer == Current.ownerId && lobbyPending.TryGetValue(message.request ?? "", out var waiting))
                {
                    // Once the local snapshot has reached the acked revision, the wait ends at
                    // once. Otherwise the revision is kept in lobbyAcknowledged until a snapshot
                    // catches up.
                    if (!string.IsNullOrEmpty(message.error)) waiting.TrySetException(new InvalidOperationException(message.error));
                    else if (Lobby != null && Lobby.revision >= message.count) waiting.TrySetResult(true);
                    else lobbyAcknowledged[message.request] = message.count;
                }
                return;
            }
            bool snapshot = message.kind == "lobby-snapshot";
            // Snapshots must come from the owner and never from this user. Actions are accepted
            // only by the owner, and only from lobby members.
            if (snapshot ? peer != Current.ownerId || peer == LocalUserId
                : message.kind != "lobby-action" || Lobby?.ownerId != LocalUserId || !IsLobbyMember(peer))
                return;
            int maxChunks = snapshot ? LobbyChunkSize : 16;
            // Checks the envelope before any buffering: a 32-char request id, a 64-hex-digit hash,
            // a chunk count of 1 to maxChunks with the index inside it, and at most 684 base64
            // characters (513 bytes at most).
            if (message.request?.Length != 32 || !ValidHash(message.hash)
                || message.count < 1 || message.count > maxChunks
                || message.index < 0 || message.index >= message.count
                || message.data?.Length > 684) return;
            // The request id always has 32 characters, so sender plus request is a unique key per
            // peer.
            string key = peer + message.request;
            if (!lobbyIncoming.TryGetValue(key, out LobbyIncoming buffer))
            {
                // Caps open reassembly buffers at 128 in total; any further new transfer is
                // dropped.
                if (lobbyIncoming.Count >= 128) return;
                // A new snapshot from the owner replaces any partial one still being reassembled
                // from that peer. New action transfers instead use up the peer's rate budget.
                if (snapshot)
                    foreach (var stale in lobbyIncoming.Where(p => p.Value.peer == peer).Select(p => p.Key).ToArray())
                        lobbyIncoming.Remove(stale);
                else if (!RateAllowed(peer)) return;
                buffer = new LobbyIncoming { peer = peer, kind = message.kind, hash = message.hash, parts = new byte[message.count][] };
                lobbyIncoming[key] = buffer;
            }
            // Later chunks must agree with the first chunk's kind, hash and count. A duplicate
            // index is ignored, so retransmits cannot overwrite data.
            if (buffer.kind != message.kind || buffer.hash != message.hash || buffer.parts.Length != message.count
                || buffer.parts[message.index] != null) return;
            byte[] chunk;
            try { chunk = Convert.FromBase64String(message.data ?? ""); }
            catch (FormatException) { return; }
            // Every chunk except the last must be exactly LobbyChunkSize bytes; the last may be
            // shorter but not empty. This makes the total length predictable.
            if (chunk.Length < 1 || chunk.Length > LobbyChunkSize
                || (message.index < message.count - 1 && chunk.Length != LobbyChunkSize)) return;
            buffer.parts[message.index] = chunk;
            // The buffer is removed only when every index has arrived. Incomplete ones are left
            // for TickLobby to expire after 60 seconds.
            if (++buffer.received != message.count) return;
            lobbyIncoming.Remove(key);
            int length = buffer.parts.Sum(p => p.Length);
            // Actions are limited to 8192 bytes on top of the general MaxLobbyBytes limit.
            if (length > MaxLobbyBytes || (!snapshot && length > 8192)) return;
            var bytes = new byte[length]; int offset = 0;
            foreach (var part in buffer.parts) { Buffer.BlockCopy(part, 0, bytes, offset, part.Length); offset += part.Length; }
            // The SHA-256 check covers the reassembled bytes, so reordering or mixing chunks from
            // different transfers is caught here.
            if (Hash(bytes) != message.hash) return;
            try
            {
                string json = Encoding.UTF8.GetString(bytes);
                if (snapshot)
                {
                    var state = MatchRules.DecodeSnapshot(json);
                    // A snapshot with the same revision is still applied; only older ones are
                    // rejected.
                    if (!ValidSnapshot(state) || Lobby != null && state.revision < Lobby.revision) return;
                    // Local gameplay scores are copied into the new state before it replaces
                    // Lobby, so they are not lost when a snapshot arrives.
                    PreserveGameplayScores(state);
                    Lobby = state; GameplayLobbyUpdated(); ApplyLobbyMedia(); SyncListing(); firstSnapshot?.TrySetResult(true); Changed?.Invoke();
                    // Resolves acknowledgements that arrived before the snapshot carrying their
                    // revision. For example, an ack for revision 7 that was stored earlier is
                    // released when snapshot 7 or later lands.
                    foreach (var acknowledged in lobbyAcknowledged.Where(p => p.Value <= state.revision).ToArray())
                    {
                        lobbyAcknowledged.Remove(acknowledged.Key);
                        if (lobbyPending.TryGetValue(acknowledged.Key, out var waiting)) waiting.TrySetResult(true);
                    }
                }
                else
                {
                    // ApplyAction is expected to raise the revision. The ack reports it, clamped
                    // to the int range of Message.count, so the sender can wait for that snapshot.
                    ApplyAction(peer, JsonUtility.FromJson<LobbyAction>(json));
                    Send(peer, new Message { kind = "lobby-ack", room = actualId, request = message.request, count = (int)Math.Min(int.MaxValue, Lobby.revision) });
                }
            }
            catch (Exception ex)
            {
                // Failed actions are always acked with an error so the sender's wait ends. Only
                // InvalidOperationException text is passed on; any other failure gets a fixed
                // message.
                if (!snapshot)
                    Send(peer, new Message { kind = "lobby-ack", room = actualId, request = message.request, error = ex is InvalidOperationException ? ex.Message : "ロビーの操作が不正です" });
            }
        }

        /// <summary>
        /// Rejects any snapshot that does not name this room and its current owner, or that does
        /// not list this user as a member. It also enforces the member, queue and chat limits.
        /// </summary>
        private bool ValidSnapshot(LobbySnapshot state)
        {
            // A playerLimit of 0 skips the range check. Otherwise it must be between 2 and 64 and
            // at least the current member count.
            if (state == null || state.roomId != actualId || state.ownerId != Current.ownerId
                || state.members == null || state.members.Count < 1 || state.queue == null
                || state.queue.Count > 32 || state.chat == null || state.chat.Count > 100
                || state.members.Any(m => m == null || string.IsNullOrEmpty(m.id) || !string.IsNullOrEmpty(MultiplayerProfile.NameError(m.name))) // ModKit-ignore(public-enum-validation) ローカル参加者名の検証。公開Enum再定義ではない
                || state.members.Count > 64
                || state.members.Select(m => m.id).Distinct().Count() != state.members.Count
                || !state.members.Any(m => m.id == LocalUserId) || !state.members.Any(m => m.id == state.ownerId)
                || state.members.Any(m => !System.Enum.IsDefined(typeof(LobbyActivity), m.activity) || m.activitySequence < 0
                    || m.activityToken != null && m.activityToken.Length != 32)
                || state.playerLimit != 0 && (state.playerLimit < 2 || state.playerLimit > 64 || state.playerLimit < state.members.Count)
                || !System.Enum.IsDefined(typeof(RoomStartMode), state.startMode))
                return false;
            // This loop also changes the snapshot: each map's mods are replaced with their
            // normalized form while the snapshot is checked.
            foreach (var map in state.queue)
            {
                try { LobbyRules.ValidateMap(map); map.mods = ModRules.Normalize(map.mods); }
                catch { return false; }
                if (map.id?.Length != 32 || string.IsNullOrEmpty(map.addedById) || map.addedByName?.Length > 100)
                    return false;
            }
            // Map ids must be unique within the queue, as member ids are within the member list.
            if (state.queue.Select(m => m.id).Distinct().Count() != state.queue.Count) return false;
            if (!MatchRules.ValidSnapshot(state)) return false;
            // Chat entries need a sender, a positive timestamp and a valid name. Text must be at
            // most 240 characters and contain at least one letter or digit.
            return !state.chat.Any(m => m == null || string.IsNullOrEmpty(m.memberId) || m.utc < 1
                || !string.IsNullOrEmpty(MultiplayerProfile.NameError(m.name)) // ModKit-ignore(public-enum-validation) ローカル参加者名の検証。公開Enum再定義ではない
                || m.text == null || m.text.Length > 240 || !m.text.Any(char.IsLetterOrDigit));
        }

        /// <summary>Expires stale reassembly buffers, retries queued outgoing
        /// packets and re-advertises the host's lobby when it is due.</summary>
        private void TickLobby()
        {
            // Keys are copied to an array first so the dictionary is not changed while it is being
            // enumerated.
            foreach (string stale in lobbyIncoming.Where(p => DateTime.UtcNow - p.Value.since > TimeSpan.FromSeconds(60))
                .Select(p => p.Key).ToArray()) lobbyIncoming.Remove(stale);
            // Sends at most 64 queued packets per tick, always from the head, so order is kept.
            for (int i = 0; i < 64 && lobbyOutgoing.Count > 0 && !disposed; i++)
            {
                var (peer, message) = lobbyOutgoing.Peek();
                // Peek, then dequeue only after a successful send, so a failed packet stays at the
                // front for the next tick.
                try { Send(peer, message); lobbyOutgoing.Dequeue(); outgoingFailureSince = default; }
                catch
                {
                    // The failure clock starts at the first error and resets on any success. A
                    // head packet that has kept failing for over 60 seconds is dropped so the rest
                    // of the queue can move.
                    if (outgoingFailureSince == default) outgoingFailureSince = DateTime.UtcNow;
                    if (DateTime.UtcNow - outgoingFailureSince > TimeSpan.FromSeconds(60))
                    { lobbyOutgoing.Dequeue(); outgoingFailureSince = default; Debug.LogWarning("[HopSlash Online] queued packet expired after retry"); }
                    break;
                }
            }
            // Only the owner advertises, and the advertisingRoom guard stops a second publish
            // while one is in flight.
            if (Lobby != null && Lobby.ownerId == LocalUserId && advertisingRoom != Lobby.roomId)
            {
                // Needs a scheduled, due time and a revision not yet published. Clearing
                // advertiseAt first means each schedule leads to one attempt.
                if (advertiseAt != default && DateTime.UtcNow >= advertiseAt && advertisedRevision != Lobby.revision)
                {
                    advertiseAt = default;
                    _ = AdvertiseLobby();
                }
            }
        }

        /// <summary>
        /// Fire-and-forget from TickLobby, so every outcome is handled here rather than by a
        /// caller.
        /// </summary>
        private async Task AdvertiseLobby()
        {
            // Captures the state so a lobby swapped in during the await does not get this
            // publish's revision or retry.
            var state = Lobby;
            if (state == null) return;
            advertisingRoom = state.roomId;
            long revision = state.revision;
            // On failure, a retry is scheduled 3 seconds later; TickLobby picks it up.
            try { await PublishDirectory(); if (Lobby == state) advertisedRevision = revision; }
            catch { if (Lobby == state) advertiseAt = DateTime.UtcNow.AddSeconds(3); }
            finally { if (advertisingRoom == state.roomId) advertisingRoom = null; }
        }

        /// <summary>
        /// Resets everything tied to the current room so a later room starts clean.
        /// </summary>
        private void ClearLobbyState()
        {
            Lobby = null;
            firstSnapshot?.TrySetCanceled();
            firstSnapshot = null;
            lobbyIncoming.Clear(); lobbyOutgoing.Clear(); actionRates.Clear();
            kickedAwaitingMembership.Clear();
            admissions.Clear();
            outgoingFailureSince = default;
            // Pending waits are copied and the dictionary is cleared before they are cancelled, so
            // continuations that run inside TrySetCanceled cannot change the dictionary mid-loop.
            var pending = lobbyPending.Values.ToArray(); lobbyPending.Clear();
            lobbyAcknowledged.Clear();
            foreach (var waiting in pending) waiting.TrySetCanceled();
            ClearMapTransfers();
            ClearGameplayScores();
            ClearMatchTiming();
            memberMedia.Clear(); advertiseAt = default;
        }

        public double MatchNowMilliseconds
        {
            // Falls back to the local Unix time in milliseconds if no clock object exists.
            get { EnsureMatchClock(); return matchClock?.NowMilliseconds ?? DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(); }
        }

        public bool MatchClockReady { get { EnsureMatchClock(); return matchClock?.Ready == true; } }

        /// <summary>Recreates the match clock whenever the room or its owner changes.</summary>
        private void EnsureMatchClock()
        {
            // The clock is keyed on room and owner. A host handoff rebuilds it and drops
            // outstanding probes.
            string room = Lobby?.roomId, owner = Lobby?.ownerId;
            if (room == clockRoom && owner == clockOwner && matchClock != null) return;
            clockRoom = room; clockOwner = owner; clockRequests.Clear(); nextClockProbe = 0;
            matchClock = new MatchNetworkClock();
            // The owner's clock is its own time; members stay not ready until their probe replies
            // are observed.
            if (room != null && owner == LocalUserId) matchClock.Host(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        }

        private void TimingLobbyUpdated()
        {
            EnsureMatchClock();
            string round = Lobby?.match?.roundId;
            // A new round id cancels any pending prepare wait and clears load reports and the
            // committed start, so nothing carries over between rounds.
            if (round != timingRound)
            {
                matchPrepared?.TrySetCanceled(); matchPrepared = null;
                timingRound = round; localMatchLoaded = false; loadedMatchMembers.Clear(); nextLoadedAnnouncement = 0;
                committedTimingRound = null; committedTimingStart = 0; repeatCommitUntil = nextCommitAnnouncement = 0;
            }
            // Preparation finishes only when the round is no longer preparing and the clock is
            // synced.
            if (Lobby?.match != null && !Lobby.match.preparing && matchClock.Ready)
                matchPrepared?.TrySetResult(true);
        }

        private void PreserveMatchDeadline(LobbySnapshot incoming)
        {
            // Keeps a start time the owner has already committed when a snapshot for the same
            // round still says preparing, so the round does not drop back into preparation.
            if (incoming?.match?.roundId == committedTimingRound && committedTimingStart > 0)
            {
                incoming.match.startUtcMs = committedTimingStart; incoming.match.preparing = false;
            }
        }

        public Task PrepareMatch(string roundId)
        {
            TimingLobbyUpdated();
            // Fails at once if the lobby has moved to another round or has no match.
            if (Lobby?.match?.roundId != roundId) return Task.FromException(new InvalidOperationException("開始するラウンドが変更されました"));
            localMatchLoaded = true;
            // Repeated calls share one completion source until the round changes.
            matchPrepared ??= new TaskCompletionSource<bool>();
            if (!Lobby.match.preparing && MatchClockReady) matchPrepared.TrySetResult(true);
            // Ticks right away so the loaded report and probes go out without waiting for the next
            // frame.
            TickMatchTiming(); return matchPrepared.Task;
        }

        private void SendTiming(string peer, TimingPacket value)
        {
            // Every failure here throws; callers that must not stop catch and ignore the
            // exception.
            if (!Connected || !IsLobbyMember(peer)) throw new InvalidOperationException("ロビーから切断されました");
            byte[] bytes = Encoding.UTF8.GetBytes(JsonUtility.ToJson(value));
            if (bytes.Length > TimingPacketBytes) throw new InvalidOperationException("開始同期データが不正です");
            if (p2p == null) throw new InvalidOperationException("開始同期の接続がありません");
            // Reliable but unordered, with no delayed delivery: each packet stands alone, matched
            // by request id or round, so order does not matter.
            var options = new SendPacketOptions { LocalUserId = user, RemoteUserId = ProductUserId.FromString(peer), SocketId = socket, Channel = 4, Data = new ArraySegment<byte>(bytes), AllowDelayedDelivery = false, Reliability = PacketReliability.ReliableUnordered };
            Require(p2p.SendPacket(ref options), "開始時刻の同期");
        }

        public void HandleTimingPacket(string peer, byte[] buffer, int length)
        {
            // The length is checked against both the limit and the buffer, so a bad length cannot
            // read past the data.
            if (Lobby == null || Lobby.closed || !IsLobbyMember(peer) || buffer == null || length < 1 || length > TimingPacketBytes || length > buffer.Length) return;
            TimingPacket value;
            try { value = JsonUtility.FromJson<TimingPacket>(Encoding.UTF8.GetString(buffer, 0, length)); }
            catch { return; }
            if (value == null || value.room != Lobby.roomId) return;
            // Brings round and clock state up to date first, so a packet for a new round is not
            // handled with the old round's state.
            TimingLobbyUpdated(); EnsureMatchClock();
            bool host = Lobby.ownerId == LocalUserId;
            // Only the owner answers probes. It stamps both receive and reply times from its own
            // clock.
            if (value.kind == "probe" && host && value.request?.Length == 32)
            {
                double received = matchClock.NowMilliseconds;
                try { SendTiming(peer, new TimingPacket { kind = "reply", room = Lobby.roomId, request = value.request, sent = value.sent, received = received, replied = matchClock.NowMilliseconds }); } catch { }
            }
            else if (value.kind == "reply" && !host && peer == Lobby.ownerId
                && clockRequests.TryGetValue(value.request ?? "", out double sent) && value.sent == sent)
            {
                clockRequests.Remove(value.request);
                // Observe takes the client send time, host receive and reply times, and the local
                // arrival time. Preparation resolves only once the clock is ready and the round is
                // committed.
                if (!matchClock.Observe(sent, value.received, value.replied, matchClock.LocalMilliseconds) || !MatchClockReady || Lobby.match == null || Lobby.match.preparing) return;
                matchPrepared?.TrySetResult(true);
            }
            else if (value.kind == "loaded" && host && Lobby.match != null && value.round == Lobby.match.roundId
                && Lobby.match.preparing && Lobby.match.players.Any(p => p.memberId == peer))
                loadedMatchMembers.Add(peer);
            else if (value.kind == "commit" && !host && peer == Lobby.ownerId && Lobby.match != null && value.round == Lobby.match.roundId
                && value.start > 0 && value.start <= 253402300799999)
            {
                // The owner repeats each commit for several seconds; repeats after the first are
                // ignored.
                if (committedTimingRound == value.round) return;
                bool changed = Lobby.match.preparing || Lobby.match.startUtcMs != value.start;
                committedTimingRound = value.round; committedTimingStart = value.start;
                Lobby.match.startUtcMs = value.start; Lobby.match.preparing = false;
                if (MatchClockReady) matchPrepared?.TrySetResult(true);
                if (changed) Changed?.Invoke();
            }
        }

        public void TickMatchTiming()
        {
            if (!Connected || Lobby == null || Lobby.closed) return;
            EnsureMatchClock();
            // Drains up to 16 timing packets per tick into the shared buffer and skips packets for
            // other sockets.
            for (int i = 0; p2p != null && i < 16; i++)
            {
                var options = new ReceivePacketOptions { LocalUserId = user, MaxDataSizeBytes = TimingPacketBytes, RequestedChannel = 4 };
                if (p2p.ReceivePacket(ref options, out ProductUserId sender, out SocketId receivedSocket, out _, new ArraySegment<byte>(timingPacket), out uint length) != Result.Success) break;
                if (receivedSocket.SocketName == socket.SocketName && sender != null) HandleTimingPacket(sender.ToString(), timingPacket, (int)length);
            }
            double now = matchClock.LocalMilliseconds;
            bool host = Lobby.ownerId == LocalUserId;
            // Members probe every 250 ms until the clock is ready, then every 5 seconds. Probes
            // older than 5 seconds are discarded first.
            if (!host && now >= nextClockProbe)
            {
                foreach (string stale in clockRequests.Where(pair => now - pair.Value > 5000).Select(pair => pair.Key).ToArray()) clockRequests.Remove(stale);
                string request = Guid.NewGuid().ToString("N"); clockRequests[request] = now;
                try { SendTiming(Lobby.ownerId, new TimingPacket { kind = "probe", room = Lobby.roomId, request = request, sent = now }); }
                catch { clockRequests.Remove(request); }
                nextClockProbe = now + (MatchClockReady ? 5000 : 250);
            }
            if (Lobby.match == null) return;
            // Repeats the loaded report every 500 ms until committed, because the owner may not
            // have it yet. The owner records itself directly.
            if (localMatchLoaded && MatchClockReady && now >= nextLoadedAnnouncement)
            {
                if (host) loadedMatchMembers.Add(LocalUserId);
                else if (Lobby.match.preparing) try { SendTiming(Lobby.ownerId, new TimingPacket { kind = "loaded", room = Lobby.roomId, round = Lobby.match.roundId }); } catch { }
                nextLoadedAnnouncement = now + 500;
            }
            // Players marked finished do not block the start. When everyone else has loaded, the
            // owner picks a start 5 seconds ahead on the shared clock.
            if (host && Lobby.match.preparing && Lobby.match.players.All(p => p.finished || loadedMatchMembers.Contains(p.memberId)))
            {
                Lobby.match.startUtcMs = (long)Math.Ceiling(matchClock.NowMilliseconds) + 5000L;
                Lobby.match.preparing = false; committedTimingRound = Lobby.match.roundId; committedTimingStart = Lobby.match.startUtcMs;
                // Commit packets repeat for 5000 + 2000 ms, so until 2 seconds after the start, in
                // case a snapshot arrives late.
                repeatCommitUntil = now + 5000 + 2000;
                nextCommitAnnouncement = 0;
                // The revision bump makes the new snapshot win over older ones on members.
                Lobby.revision++; SyncListing(); BroadcastLobby(); Changed?.Invoke();
            }
            // Checked again because the calls above can raise Changed and run other code that may
            // replace Lobby or its match.
            if (Lobby?.match == null) return;
            if (host && committedTimingRound == Lobby.match.roundId && now <= repeatCommitUntil && now >= nextCommitAnnouncement)
            {
                foreach (var member in Lobby.members.Where(m => m.id != LocalUserId))
                    try { SendTiming(member.id, new TimingPacket { kind = "commit", room = Lobby.roomId, round = committedTimingRound, start = committedTimingStart }); } catch { }
                nextCommitAnnouncement = now + 250;
            }
            if (!Lobby.match.preparing && MatchClockReady) matchPrepared?.TrySetResult(true);
        }

        private void ClearMatchTiming()
        {
            matchPrepared?.TrySetCanceled(); matchPrepared = null; matchClock = null; timingRound = clockRoom = clockOwner = null;
            clockRequests.Clear(); loadedMatchMembers.Clear(); localMatchLoaded = false;
            nextClockProbe = nextLoadedAnnouncement = 0; committedTimingRound = null; committedTimingStart = 0; repeatCommitUntil = nextCommitAnnouncement = 0;
        }

        public void ObserveRooms(IEnumerable<RoomListing> rooms)
        {
            // Keeps at most the first 16 rooms that pass the directory filter.
            visibleRooms = FilterDirectoryRooms(rooms).Take(16).ToArray();
        }
        /// <summary>
        /// Accepts 64 characters that are hex digits in either case. Hash always gives lowercase,
        /// so a mixed-case hash passes here and is rejected later at the exact comparison.
        /// </summary>
        private static bool ValidHash(string hash) => hash?.Length == 64 && hash.All(c => c >= '0' && c <= 'f' && (c < ':' || c > '@') && (c < 'G' || c > '`'));
        /// <summary>
        /// Lowercase hex SHA-256 with no separators, 64 characters.
        /// </summary>
        private static string Hash(byte[] bytes) { using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant(); }
        public static bool ValidPreview(byte[] bytes)
        {
            if (bytes == null || bytes.Length < 4 || bytes.Length > MaxMediaBytes) return false;
            // The header holds width and height as little-endian 16-bit values in bytes 0–3.
            int width = bytes[0] | bytes[1] << 8, height = bytes[2] | bytes[3] << 8;
            bool expectedRatio = width == CoverWidth && height == CoverHeight
                || width == 256 && height == 80 || width == 64 && height == 64;
            // The body must be exactly 3 bytes per pixel. For example, 64x64 needs 4 + 64*64*3 =
            // 12292 bytes in total.
            return expectedRatio && bytes.Length == 4 + width * height * 3;
        }
    }
}
