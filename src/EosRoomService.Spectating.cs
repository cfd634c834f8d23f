/*
 * Carries live spectating and failed-player score relays between lobby members over peer-to-peer
 * channel 5. Every packet starts with a shared header: three fixed marker bytes, a protocol
 * version, a kind byte, the 32-byte room hash and the 16-byte round GUID; receivers drop anything
 * whose header does not match their own room and round. A watcher picks a target with WatchPlayer
 * and re-sends its subscription on a timer. The streamer keeps a subscriber map with expiry times
 * and, from TickSpectators, sends its latest frame to every live subscriber. The lobby owner can
 * also broadcast an all-failed match end, which each member reassembles from one or more packets
 * before applying it.
 */
using Epic.OnlineServices;
using Epic.OnlineServices.Auth;
using Epic.OnlineServices.Logging;
using Epic.OnlineServices.Lobby;
using Epic.OnlineServices.P2P;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Networking;
using Object = UnityEngine.Object;

namespace HopSlash
{
    public sealed partial class EosRoomService : ICancelableRoomConnection, IMultiplayerScoreService, ILobbySettingsService, IMultiplayerMatchTimingService, ILobbyRoomService, IRoomService, IDisposable, IMultiplayerSpectatorService, IMultiplayerMatchEndService, IMultiplayerFailureSpectatorService
    {
        /// <summary>
        /// Accepts a failed final score only if it is the peer's own finished, failed row for the
        /// running match, the peer is still playing, and the current map is in the queue without
        /// NoFail. If the lobby already holds a finished row for the peer, the row must match it
        /// exactly, so a resend is accepted without changing anything; otherwise it must be a valid
        /// forward update.
        /// </summary>
        bool ValidSubscriptionFailure(MatchPlayerScore row, string peer)
        {
            if (row == null || row.memberId != peer || !row.failed || !row.finished ||
                row.sequence < 1 || !ScoreIdentity(peer) || !MatchRules.ValidScore(row) ||
                Lobby == null || Lobby.closed || !Lobby.startRequested || Lobby.match == null ||
                Lobby.match.preparing || !IsPlayingMember(peer) ||
                !(Lobby.queue?.FirstOrDefault(map => map.id == Lobby.match.mapId) is RoomMap playing) ||
                ModRules.Has(playing.mods, PlayMods.NoFail))
                return false;
            MatchPlayerScore player = Lobby.match.players.First(player => player.memberId == peer);
            return player.finished
                ? SameFailedEndScore(row, player)
                : MatchRules.IsValidScoreUpdate(Lobby, peer, scoreRound, row);
        }

        /// <summary>
        /// Candidates are checked in order (pending, then published, then the lobby's copy), so the
        /// newest local row that passes validation wins. Null means there is no failure to attach
        /// and a plain subscription is sent.
        /// </summary>
        MatchPlayerScore SubscriptionFailure() => new[]
        {
            pendingLocalScore, publishedLocalScore,
            Lobby?.match?.players.FirstOrDefault(player => player.memberId == LocalUserId)
        }.FirstOrDefault(row => ValidSubscriptionFailure(row, LocalUserId));

        /// <summary>
        /// Choosing the current target again is a no-op and sends nothing. Any other value,
        /// including null, first unsubscribes from the old target as a best effort; send errors are
        /// ignored.
        /// </summary>
        public void WatchPlayer(string memberId)
        {
            EnsureSpectatorRound();
            if (memberId == spectatorTarget) return;
            if (!string.IsNullOrEmpty(spectatorTarget))
                try { SendSpectatorPacket(spectatorTarget, EncodeSpectatorControl(SpectatorUnsubscribe), true); }
                catch { }
            // The target becomes null when the local user may not observe or the member may not
            // stream, so callers cannot watch someone the rules forbid.
            spectatorTarget = CanObserve(LocalUserId) && CanStream(memberId) ? memberId : null;
            // Resetting the last sequence lets the new target's frames, which have their own
            // counter starting at 1, get past the ordering check in HandleSpectatorPacket.
            lastSpectatorFrameSequence = 0; spectatorSubscriptionAt = 0;
            if (spectatorTarget != null) SendSpectatorSubscription();
        }

        /// <summary>
        /// Only the latest valid frame is kept, and each call overwrites it. TickSpectators encodes
        /// it at most 30 times per second, so frames published faster than that are dropped.
        /// </summary>
        public void PublishSpectatorFrame(SpectatorFrame frame)
        {
            EnsureSpectatorRound();
            if (!CanStream(LocalUserId) || !ValidSpectatorFrame(frame)) return;
            outgoingSpectatorFrame = frame;
        }

        public void PublishSpectatorJudgement(SpectatorJudgement judgement)
        {
            EnsureSpectatorRound();
            if (!CanStream(LocalUserId) || !ValidSpectatorJudgement(judgement)) return;
            // Each judgement gets the next number from a counter that ClearSpectators resets.
            // Decoders require these numbers to rise strictly within a frame.
            judgement.sequence = ++spectatorEventSequence;
            // The queue is not drained on send. Each outgoing frame repeats every queued
            // judgement, so losing one unreliable frame loses no judgement as long as a later
            // frame arrives before the queue pushes it out.
            spectatorEvents.Enqueue(judgement);
            while (spectatorEvents.Count > MaxSpectatorEvents) spectatorEvents.Dequeue();
        }

        static bool SpectatorFinite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
        static bool SpectatorRange(float value, float minimum, float maximum) =>
            SpectatorFinite(value) && value >= minimum && value <= maximum;
        /// <summary>
        /// Range check used both before queuing and after decoding. Because points is written as a
        /// raw byte, it can never be negative, so only the upper bound of 100 is tested.
        /// </summary>
        static bool ValidSpectatorJudgement(SpectatorJudgement value)
        {
            return value != null && value.noteIndex >= 0 && value.noteIndex < 30000 &&
                SpectatorRange(value.songTime, -15f, 1800f) &&
                (value.kind == SpectatorJudgementKind.Cut || value.kind == SpectatorJudgementKind.Miss) &&
                value.points <= 100 && SpectatorRange(value.contact.x, -4, 4) &&
                SpectatorRange(value.contact.y, -4, 4) && SpectatorRange(value.normal.x, -1, 1) &&
                SpectatorRange(value.normal.y, -1, 1) && SpectatorRange(value.movement.x, -100, 100) &&
                SpectatorRange(value.movement.y, -100, 100);
        }
        /// <summary>
        /// Bounds shared by sender and receiver. judgedTime allows one second more on each side
        /// than songTime. The counts must stay consistent: maxCombo at least combo, perfects and
        /// good no more than hits.
        /// </summary>
        static bool ValidSpectatorFrame(SpectatorFrame value)
        {
            if (value == null || !SpectatorRange(value.songTime, -15f, 1800f) ||
                !SpectatorRange(value.judgedTime, -16f, 1801f) || !SpectatorRange(value.pointer.x, 0, 1) ||
                !SpectatorRange(value.pointer.y, 0, 1) || !SpectatorRange(value.bladeStart.x, -100, 100) ||
                !SpectatorRange(value.bladeStart.y, -100, 100) || !SpectatorRange(value.bladeStart.z, -50, 100) ||
                !SpectatorRange(value.bladeEnd.x, -100, 100) || !SpectatorRange(value.bladeEnd.y, -100, 100) ||
                !SpectatorRange(value.bladeEnd.z, -50, 100) || !SpectatorRange(value.fov, 30, 140) ||
                !SpectatorRange(value.aspect, 0.2f, 5) || !SpectatorRange(value.hitDistance, 1, 20) ||
                !SpectatorRange(value.approach, 0.2f, 6) || !SpectatorRange(value.noteSize, 0.1f, 4) ||
                !SpectatorRange(value.accuracy, 0, 100) || !SpectatorRange(value.health, 0, 1) ||
                value.score < 0 || value.score > MatchRules.MaximumScore ||
                value.combo < 0 || value.combo > 30000 ||
                value.maxCombo < value.combo || value.maxCombo > 30000 ||
                value.hits < 0 || value.hits > 30000 || value.misses < 0 || value.misses > 30000 ||
                value.perfects < 0 || value.perfects > value.hits ||
                value.good < 0 || value.good > value.hits) return false;
            return true;
        }
        /// <summary>
        /// Builds the header and allocates the whole packet at the given length; callers fill the
        /// bytes after it. Throws when there is no 32-byte room hash or when the round is not a
        /// 32-digit GUID in "N" form, so nothing can be sent before a round exists.
        /// </summary>
        byte[] SpectatorIdentity(byte kind, int length)
        {
            Guid round;
            if (scoreRoomHash?.Length != 32 || !Guid.TryParseExact(scoreRound, "N", out round))
                throw new InvalidOperationException("観戦ラウンドがありません");
            byte[] bytes = new byte[length];
            bytes[0] = 72; bytes[1] = 83; bytes[2] = 86; bytes[3] = SpectatorProtocolVersion; bytes[4] = kind;
            Buffer.BlockCopy(scoreRoomHash, 0, bytes, 5, 32);
            // The GUID is stored in Guid.ToByteArray order; HandleSpectatorPacket rebuilds it with
            // new Guid(bytes) and compares the "N" text.
            Buffer.BlockCopy(round.ToByteArray(), 0, bytes, 37, 16);
            return bytes;
        }
        byte[] EncodeSpectatorControl(byte kind) => SpectatorIdentity(kind, SpectatorHeader);
        byte[] EncodeSpectatorSubscription()
        {
            MatchPlayerScore failure = SubscriptionFailure();
            // A subscription with an attached failure is 98 bytes and has a different kind. That
            // lets a failed player's final score reach the streamer together with the request to
            // watch.
            return failure == null ? EncodeSpectatorControl(SpectatorSubscribe) :
                EncodeSpectatorFailure(SpectatorFailedSubscribe, failure);
        }
        /// <summary>
        /// The score row follows the header and fills the packet to 98 bytes. HandleSpectatorPacket
        /// rejects it unless its last byte is 3.
        /// </summary>
        byte[] EncodeSpectatorFailure(byte kind, MatchPlayerScore failure)
        {
            byte[] bytes = SpectatorIdentity(kind, 98);
            WriteScoreRow(bytes, SpectatorHeader, failure);
            return bytes;
        }
        /// <summary>
        /// Floats travel as their raw IEEE bit pattern through the same int writer as scores, so
        /// NaN and infinity survive the trip and are then rejected by range checks.
        /// </summary>
        static void SpectatorFloat(byte[] bytes, int at, float value) =>
            WriteScoreInt(bytes, at, BitConverter.SingleToInt32Bits(value));
        static float SpectatorFloat(byte[] bytes, int at) => BitConverter.Int32BitsToSingle(ReadScoreInt(bytes, at));
        /// <summary>
        /// Fixed part after the header: 8-byte sequence, 15 floats, 8-byte score, six ints, two
        /// floats, a flag byte and a judgement count, 163 bytes in all. Each judgement adds
        /// 8+4+4+1+1+24 = 42 bytes, so SpectatorEventBytes must equal that; with three queued
        /// judgements the packet is 163 + 3 × 42 = 289 bytes.
        /// </summary>
        byte[] EncodeSpectatorFrame(SpectatorFrame frame)
        {
            SpectatorJudgement[] judgements = spectatorEvents.ToArray();
            byte[] bytes = SpectatorIdentity(SpectatorState, 163 + judgements.Length * SpectatorEventBytes);
            int at = SpectatorHeader;
            void Float(float value)
            {
                SpectatorFloat(bytes, at, value);
                at += 4;
            }
            // One counter per stream, bumped on every encode. All subscribers receive the same
            // bytes and the same sequence.
            WriteInt64(bytes, at, ++spectatorFrameSequence); at += 8;
            Float(frame.songTime); Float(frame.judgedTime); Float(frame.pointer.x); Float(frame.pointer.y);
            Float(frame.bladeStart.x); Float(frame.bladeStart.y); Float(frame.bladeStart.z);
            Float(frame.bladeEnd.x); Float(frame.bladeEnd.y); Float(frame.bladeEnd.z);
            Float(frame.fov); Float(frame.aspect); Float(frame.hitDistance); Float(frame.approach); Float(frame.noteSize);
            WriteInt64(bytes, at, frame.score); at += 8;
            int[] counts = { frame.combo, frame.maxCombo, frame.hits, frame.misses, frame.perfects, frame.good };
            foreach (int count in counts) { WriteScoreInt(bytes, at, count); at += 4; }
            Float(frame.accuracy); Float(frame.health);
            bytes[at++] = (byte)((frame.bladeVisible ? 1 : 0) | (frame.finished ? 2 : 0));
            // The count is a single byte, and decoders reject counts above MaxSpectatorEvents, so
            // that limit must stay at or below 255.
            bytes[at++] = (byte)judgements.Length;
            foreach (SpectatorJudgement judgement in judgements)
            {
                WriteInt64(bytes, at, judgement.sequence); at += 8;
                WriteScoreInt(bytes, at, judgement.noteIndex); at += 4;
                Float(judgement.songTime); bytes[at++] = (byte)judgement.kind; bytes[at++] = judgement.points;
                Float(judgement.contact.x); Float(judgement.contact.y); Float(judgement.normal.x); Float(judgement.normal.y);
                Float(judgement.movement.x); Float(judgement.movement.y);
            }
            return bytes;
        }
        SpectatorFrame DecodeSpectatorFrame(string peer, byte[] bytes, int length)
        {
            // Checking the fixed length first keeps every read before the validation below inside
            // the buffer. The exact length check then guards the judgement loop.
            if (length < 163) return null;
            int at = SpectatorHeader;
            float Float() { float value = SpectatorFloat(bytes, at); at += 4; return value; }
            int Int() { int value = ReadScoreInt(bytes, at); at += 4; return value; }
            var frame = new SpectatorFrame { memberId = peer, sequence = ReadInt64(bytes, at) };
            at += 8;
            frame.songTime = Float(); frame.judgedTime = Float(); frame.pointer = new Vector2(Float(), Float());
            frame.bladeStart = new Vector3(Float(), Float(), Float()); frame.bladeEnd = new Vector3(Float(), Float(), Float());
            frame.fov = Float(); frame.aspect = Float(); frame.hitDistance = Float(); frame.approach = Float(); frame.noteSize = Float();
            frame.score = ReadInt64(bytes, at); at += 8;
            frame.combo = Int(); frame.maxCombo = Int(); frame.hits = Int(); frame.misses = Int(); frame.perfects = Int(); frame.good = Int();
            frame.accuracy = Float(); frame.health = Float();
            int flags = bytes[at++], count = bytes[at++];
            // Flags may only use bit 0 (blade visible) and bit 1 (finished). Sequences must lie
            // between 1 and 10^12, and the frame must pass the same bounds the sender checked.
            if (flags > 3 || count > MaxSpectatorEvents || length != 163 + count * SpectatorEventBytes ||
                frame.sequence < 1 || frame.sequence > 1000000000000 || !ValidSpectatorFrame(frame)) return null;
            frame.bladeVisible = (flags & 1) != 0; frame.finished = (flags & 2) != 0;
            frame.judgements = new SpectatorJudgement[count];
            long previous = 0;
            for (int i = 0; i < count; i++)
            {
                var value = new SpectatorJudgement { sequence = ReadInt64(bytes, at) };
                at += 8;
                // The kind is cast from any byte value, and ValidSpectatorJudgement then narrows
                // it to Cut or Miss.
                value.noteIndex = Int(); value.songTime = Float(); value.kind = (SpectatorJudgementKind)bytes[at++];
                value.points = bytes[at++]; value.contact = new Vector2(Float(), Float());
                value.normal = new Vector2(Float(), Float()); value.movement = new Vector2(Float(), Float());
                // Judgement sequences must rise strictly within a frame; a duplicate or
                // out-of-order entry rejects the whole frame.
                if (value.sequence <= previous || value.sequence > 1000000000000 || !ValidSpectatorJudgement(value)) return null;
                previous = value.sequence;
                frame.judgements[i] = value;
            }
            return frame;
        }
        /// <summary>
        /// Throws instead of returning a status. Callers either catch and retry later or ignore the
        /// error. Channel 5 must match the RequestedChannel in TickSpectators.
        /// </summary>
        void SendSpectatorPacket(string peer, byte[] bytes, bool reliable)
        {
            if (!Connected || !IsLobbyMember(peer) || !SpectatorTransportAvailable)
                throw new InvalidOperationException("観戦接続がありません");
            var options = new SendPacketOptions
            {
                LocalUserId = user, RemoteUserId = ProductUserId.FromString(peer),
                SocketId = socket,
                Channel = 5, Data = new ArraySegment<byte>(bytes),
                AllowDelayedDelivery = reliable,
                Reliability = reliable ? PacketReliability.ReliableUnordered : PacketReliability.UnreliableUnordered
            };
            Require(p2p.SendPacket(ref options), "観戦の同期");
        }
        void SendSpectatorSubscription()
        {
            if (spectatorTarget == null) return;
            try
            {
                SendSpectatorPacket(spectatorTarget, EncodeSpectatorSubscription(), true);
                var failure = SubscriptionFailure();
                // When neither we nor the target is the owner, the failure is also committed to
                // the owner, so the owner records it even though it is not being watched.
                if (failure != null && Lobby.ownerId != LocalUserId && spectatorTarget != Lobby.ownerId)
                    SendSpectatorPacket(Lobby.ownerId, EncodeSpectatorFailure(SpectatorFailureCommit, failure), true);
                // Subscribers expire after 6 seconds, so a resend every 2 seconds keeps the
                // subscription alive even if one packet is lost. A failed send retries after half
                // a second.
                spectatorSubscriptionAt = SpectatorNow + 2;
            }
            catch { spectatorSubscriptionAt = SpectatorNow + 0.5; }
        }

        public void EndFailedMatch(string roundId)
        {
            EnsureSpectatorRound();
            // Only the owner may end the match, and only for the current round, once preparation
            // is over and every player has failed.
            if (!Connected || Lobby?.ownerId != LocalUserId || roundId != scoreRound ||
                Lobby.match.preparing || !MatchRules.AllFailed(Lobby.match)) return;
            // Copies are taken so the encoded rows stay fixed while the packets are built. Each
            // chunk goes to every other member, and one member's send error does not stop the
            // rest.
            var rows = Lobby.match.players.Select(MatchRules.Copy).ToArray();
            for (int offset = 0; offset < rows.Length; offset += ScoreRowsPerPacket)
            {
                byte[] bytes = EncodeFailedEnd(rows, offset);
                foreach (LobbyMember member in Lobby.members) if (member.id != LocalUserId)
                        try { SendSpectatorPacket(member.id, bytes, true); }
                        catch { }
            }
            // Packets may be re-sent by repeated calls, but the event fires once per round.
            if (failedEndRound == roundId) return;
            failedEndRound = roundId;
            AllPlayersFailed?.Invoke(roundId);
        }
        /// <summary>
        /// Layout after the header: total row count, start offset, then the row count at byte 55,
        /// with rows from byte 56. For 10 rows and offset 8, count is min(ScoreRowsPerPacket, 2).
        /// The 64-row cap keeps the total inside one byte.
        /// </summary>
        byte[] EncodeFailedEnd(MatchPlayerScore[] rows, int offset)
        {
            if (rows == null || rows.Length < 1 || rows.Length > 64 || offset < 0 || offset >= rows.Length ||
                rows.Any(row => !MatchRules.ValidScore(row) || !ScoreIdentity(row.memberId) || !row.finished || !row.failed))
                throw new InvalidOperationException("失敗したプレイヤーの最終スコアが正しくありません");
            int count = Math.Min(ScoreRowsPerPacket, rows.Length - offset);
            byte[] bytes = SpectatorIdentity(SpectatorAllFailed, 56 + count * ScoreRowBytes);
            bytes[SpectatorHeader] = (byte)rows.Length;
            bytes[ScoreHeaderBytes] = (byte)offset;
            bytes[55] = (byte)count;
            for (int i = 0; i < count; i++) WriteScoreRow(bytes, 56 + i * ScoreRowBytes, rows[offset + i]);
            return bytes;
        }
        void ReceiveFailedEnd(string peer, byte[] buffer, int length)
        {
            // Accepted only from the owner, once per round, and never for a NoFail map.
            if (peer != Lobby.ownerId || Lobby.match.preparing || failedEndRound == scoreRound ||
                length < 56 || !(Lobby.queue.FirstOrDefault(map => map.id == Lobby.match.mapId) is RoomMap playing) ||
                ModRules.Has(playing.mods, PlayMods.NoFail)) return;
            int rowCount = buffer[SpectatorHeader], start = buffer[ScoreHeaderBytes], count = buffer[55];
            // The total cannot exceed the local player count, and the chunk must lie inside it and
            // fill the packet exactly.
            if (rowCount < 1 || rowCount > 64 || rowCount > Lobby.match.players.Count ||
                count < 1 || count > ScoreRowsPerPacket || start + count > rowCount || length != 56 + count * ScoreRowBytes) return;
            // The first chunk fixes the reassembly size. Chunks that claim a different total are
            // ignored until ClearSpectators resets the array.
            if (failedEndRows == null) failedEndRows = new MatchPlayerScore[rowCount];
            else if (failedEndRows.Length != rowCount) return;
            var pending = new MatchPlayerScore[count];
            for (int i = 0; i < count; i++)
            {
                int bytesAt = 56 + i * ScoreRowBytes;
                var row = ReadScoreRow(buffer, bytesAt);
                // Every row must carry 3 at its byte 44, name a playing member, and appear only
                // once in the chunk.
                if (buffer[bytesAt + 44] != 3 || !MatchRules.ValidScore(row) || !IsPlayingMember(row.memberId) ||
                    pending.Take(i).Any(previous => previous.memberId == row.memberId)) return;
                var player = Lobby.match.players.First(player => player.memberId == row.memberId);
                // A relayed row may never move backwards against the local copy. If the local
                // player is already finished, the row must be identical; otherwise its sequence
                // must advance.
                if (row.sequence < 1 || row.sequence < player.sequence || row.score < player.score ||
                    row.maxCombo < player.maxCombo) return;
                if (player.finished && !SameFailedEndScore(row, player)) return;
                if (!player.finished && row.sequence <= player.sequence) return;
                var previous = failedEndRows[start + i];
                // A slot that was already filled accepts only an identical row, so repeated chunks
                // are harmless and conflicting ones are dropped.
                if (previous != null && !SameFailedEndScore(row, previous)) return;
                pending[i] = row;
            }
            // Rows are staged in pending and written only after the whole chunk passes, so a bad
            // chunk leaves the earlier reassembly unchanged.
            for (int i = 0; i < count; i++) failedEndRows[start + i] = pending[i];
            // Nothing is applied until every slot is filled with distinct member ids.
            if (failedEndRows.Any(row => row == null) ||
                failedEndRows.Select(row => row.memberId).Distinct(StringComparer.Ordinal).Count() != rowCount) return;
            // Re-checks all rows against the current lobby before any change, because earlier
            // chunks were checked against older state.
            foreach (var row in failedEndRows)
            {
                var player = Lobby.match.players.FirstOrDefault(player => player.memberId == row.memberId);
                if (player == null || !(player.finished ? SameFailedEndScore(row, player) :
                    MatchRules.IsValidScoreUpdate(Lobby, row.memberId, scoreRound, row))) return;
            }
            // Already-finished players are skipped, because their rows were shown to be identical
            // above.
            foreach (var row in failedEndRows)
                if (!Lobby.match.players.First(player => player.memberId == row.memberId).finished &&
                    !MatchRules.TryApplyRelay(Lobby, scoreRound, row)) return;
            ScoresChanged?.Invoke();
            failedEndRound = scoreRound;
            AllPlayersFailed?.Invoke(scoreRound);
        }
        /// <summary>
        /// True only when the stored row is itself finished and failed, and every score field
        /// matches, with accuracy compared exactly.
        /// </summary>
        static bool SameFailedEndScore(MatchPlayerScore row, MatchPlayerScore previous) =>
            previous.finished && previous.failed && row.memberId == previous.memberId &&
            row.sequence == previous.sequence && row.score == previous.score &&
            row.combo == previous.combo && row.maxCombo == previous.maxCombo && row.accuracy == previous.accuracy;
        public void HandleSpectatorPacket(string peer, byte[] buffer, int length)
        {
            EnsureSpectatorRound();
            // The bounds checks keep every later header read inside both the declared length and
            // the buffer.
            if (Lobby?.match == null || Lobby.closed || !IsLobbyMember(peer) || buffer == null ||
                length < SpectatorHeader || length > SpectatorPacketBytes || length > buffer.Length ||
                scoreRoomHash == null || buffer[0] != 72 || buffer[1] != 83 || buffer[2] != 86 ||
                buffer[3] != SpectatorProtocolVersion) return;
            for (int i = 0; i < 32; i++) if (buffer[5 + i] != scoreRoomHash[i]) return;
            var roundBytes = new byte[16];
            Buffer.BlockCopy(buffer, 37, roundBytes, 0, 16);
            if (new Guid(roundBytes).ToString("N") != scoreRound) return;
            byte kind = buffer[4];
            if (kind == SpectatorAllFailed) { ReceiveFailedEnd(peer, buffer, length); return; }
            if (kind == SpectatorFailedSubscribe || kind == SpectatorFailureCommit)
            {
                // A failed subscribe goes to a streamer and needs the local user to be able to
                // stream. A failure commit is handled only by the owner.
                bool lastChance = kind == SpectatorFailedSubscribe;
                if (length != 98 || (lastChance ? !CanStream(LocalUserId) : Lobby.ownerId != LocalUserId) || buffer[97] != 3) return;
                var failure = ReadScoreRow(buffer, SpectatorHeader);
                // The row must belong to the sending peer, so one member cannot report a failure
                // for another.
                if (!ValidSubscriptionFailure(failure, peer)) return;
                bool applied = MatchRules.TryApplyScore(Lobby, peer, scoreRound, failure);
                if (lastChance)
                {
                    if (!CanObserve(peer)) return;
                    // Registering the subscriber is the same as a plain subscribe, and the peer
                    // must still be allowed to observe.
                    spectatorSubscribers[peer] = SpectatorNow + 6;
                }
                if (applied) ScoresChanged?.Invoke();
                return;
            }
            if (kind == SpectatorSubscribe || kind == SpectatorUnsubscribe)
            {
                // Plain control packets are exactly header length. A subscribe starts or extends a
                // 6-second lease.
                if (length != SpectatorHeader || !CanStream(LocalUserId) || !CanObserve(peer)) return;
                if (kind == SpectatorUnsubscribe) spectatorSubscribers.Remove(peer);
                else spectatorSubscribers[peer] = SpectatorNow + 6;
                return;
            }
            // Frames are taken only from the chosen target, and only while both sides still
            // satisfy the observe and stream rules.
            if (kind != SpectatorState || peer != spectatorTarget ||
                !CanObserve(LocalUserId) || !CanStream(peer)) return;
            var frame = DecodeSpectatorFrame(peer, buffer, length);
            // Drops duplicate and reordered unreliable frames by sequence.
            if (frame == null || frame.sequence <= lastSpectatorFrameSequence) return;
            lastSpectatorFrameSequence = frame.sequence;
            SpectatorFrameReceived?.Invoke(frame);
        }
        void TickSpectators()
        {
            EnsureSpectatorRound();
            if (!Connected || !SpectatorTransportAvailable || Lobby?.match == null) return;
            // Handles at most 64 packets per tick so one frame cannot stall on a flood. The shared
            // spectatorPacket buffer is reused on every pass.
            for (int i = 0; i < 64; i++)
            {
                var options = new ReceivePacketOptions { LocalUserId = user, MaxDataSizeBytes = SpectatorPacketBytes, RequestedChannel = 5 };
                ProductUserId remote = null;
                SocketId id = default;
                byte channel;
                uint length;
                var result = p2p.ReceivePacket(ref options, out remote, out id, out channel, new ArraySegment<byte>(spectatorPacket), out length);
                if (result != Result.Success) break;
                // Packets on other sockets are discarded.
                if (id.SocketName == socket.SocketName && remote != null)
                    HandleSpectatorPacket(remote.ToString(), spectatorPacket, (int)length);
            }
            double now = SpectatorNow;
            // Stops watching a target that may no longer stream.
            if (spectatorTarget != null && !CanStream(spectatorTarget))
            { spectatorTarget = null; lastSpectatorFrameSequence = 0; }
            if (spectatorTarget != null && now >= spectatorSubscriptionAt)
            {
                SendSpectatorSubscription();
            }
            // The keys are copied to an array before removal so the dictionary is not changed
            // while it is being enumerated. Expired leases and peers that may no longer observe
            // are dropped.
            foreach (string peer in spectatorSubscribers
                .Where(pair => pair.Value < now || !CanObserve(pair.Key))
                .Select(pair => pair.Key).ToArray()) spectatorSubscribers.Remove(peer);
            if (outgoingSpectatorFrame == null || spectatorSubscribers.Count == 0 || now < spectatorSendAt ||
                !CanStream(LocalUserId)) return;
            // Limits sending to about 30 frames per second. The frame is encoded once and the same
            // bytes go to every subscriber.
            spectatorSendAt = now + 1d / 30;
            byte[] bytes = EncodeSpectatorFrame(outgoingSpectatorFrame);
            foreach (string peer in spectatorSubscribers.Keys) try { SendSpectatorPacket(peer, bytes, false); }
                catch { }
        }
        void ClearSpectators()
        {
            // Resets all spectating state, including the reassembly buffer and the failed-end
            // marker, so the next round starts fresh.
            spectatorRound = spectatorRoom = spectatorTarget = failedEndRound = null;
            outgoingSpectatorFrame = null;
            failedEndRows = null;
            spectatorSubscribers.Clear();
            spectatorEvents.Clear();
            // The counters restart at zero, so the next frames and judgements are numbered from 1
            // again.
            spectatorFrameSequence = spectatorEventSequence = lastSpectatorFrameSequence = 0;
            spectatorSendAt = spectatorSubscriptionAt = 0;
        }
        /// <summary>
        /// Both download entry points call DownloadMapCore and differ only in the boolean they
        /// pass.
        /// </summary>
        public Task<string> DownloadMap(RoomMap map, Action<float> progress) => DownloadMapCore(map, progress, false);
        public Task<string> DownloadMapMetadata(RoomMap map, Action<float> progress) =>
            DownloadMapCore(map, progress, true);
    }
}
