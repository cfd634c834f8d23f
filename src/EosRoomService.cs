/*
 * Runs online rooms over Epic Online Services lobbies and P2P, and syncs match scores between
 * members. A connection generation counter lets the UI stop waiting on a room create or join; a
 * native callback that arrives afterwards is refused, and its lobby is destroyed or left.
 * Admission reservations decide which peers may join before the lobby shows them as members. For
 * scores, each client keeps its newest local score, and the owner accepts one-row submissions from
 * players and relays rows back. Non-owners accept relayed rows only from the owner. Each packet
 * carries a room hash and round GUID, and both must match the current round.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Epic.OnlineServices;
using Epic.OnlineServices.Lobby;
using Epic.OnlineServices.Metrics;
using Epic.OnlineServices.P2P;
using Epic.OnlineServices.Platform;
using Epic.OnlineServices.Presence;
using Epic.OnlineServices.Connect;
using UnityEngine;

namespace HopSlash {
public sealed partial class EosRoomService : ICancelableRoomConnection, IMultiplayerScoreService, ILobbySettingsService, IMultiplayerMatchTimingService, ILobbyRoomService, IRoomService, IDisposable, IMultiplayerSpectatorService, IMultiplayerMatchEndService, IMultiplayerFailureSpectatorService {
DateTime lastNetworkTick;
DateTime outgoingFailureSince;
/// <summary>
/// Bumped by CancelPendingConnection; work started under an older value is treated as canceled.
/// </summary>
int connectionGeneration;
const int ScorePacketBytes = 1170;
/// <summary>
/// Header layout: bytes 0-2 magic, 3 version, 4 kind, 5-36 room hash, 37-52 round GUID, 53 row
/// count.
/// </summary>
const int ScoreHeaderBytes = 54;
/// <summary>
/// Row layout: 16-byte id, 8-byte score, 4-byte combo, 4-byte max combo, 4-byte accuracy bits,
/// 8-byte sequence, 1 flag byte.
/// </summary>
const int ScoreRowBytes = 45;
/// <summary>
/// At the row limit a packet is 54 + 24 * 45 = 1134 bytes, within the ScorePacketBytes bound that
/// HandleScorePacket checks.
/// </summary>
const int ScoreRowsPerPacket = 24;
const byte ScoreProtocolVersion = 3;
const byte SubmitScore = 1;
const byte RelayScores = 2;
MatchPlayerScore pendingLocalScore, publishedLocalScore;
string scoreRound, scoreRoom;
byte[] scoreRoomHash;
DateTime nextScoreFlush, nextScoreRepair, nextLocalRepair, membershipCheckAt;
const int LobbyChunkSize = 512;
const int MaxLobbyBytes = 256 * 1024;
TaskCompletionSource<bool> firstSnapshot;
DateTime advertiseAt;
bool lobbySettingsUpdating;
string advertisingRoom;
const int TimingPacketBytes = 1024;
MatchNetworkClock matchClock;
string clockRoom, clockOwner, timingRound;
TaskCompletionSource<bool> matchPrepared;
bool localMatchLoaded;
double nextClockProbe, nextLoadedAnnouncement;
string committedTimingRound;
long committedTimingStart;
double repeatCommitUntil, nextCommitAnnouncement;
const int CoverWidth = 1024, CoverHeight = 320, ChunkBytes = 640, MaxMediaBytes = 983044, MaxTransfers = 8;
const int MaxMediaChunks = 1537, MaxQueuedMediaChunks = 6148;
const int MaxCachedMediaBytes = 64 * 1024 * 1024;
string ownAvatar;
float mediaNotifyAt;
PlatformInterface platform;
LobbyInterface lobby;
P2PInterface p2p;
ProductUserId user;
string actualId, directoryId, publishingDirectoryId;
Gate gate;
MultiplayerProfile profile;
bool disposed, ticking, creatingRoom, refreshingMembership, membershipDirty, renewingLogin; DateTime renewRetryAt; ulong inviteNotification, peerNotification, memberNotification, memberUpdateNotification, lobbyUpdateNotification, authNotification;
Task connecting;
const int SpectatorPacketBytes = 1170;
const int SpectatorHeader = 53, SpectatorFrameBytes = 110, SpectatorEventBytes = 42;
const int MaxSpectatorEvents = 20;
const byte SpectatorProtocolVersion = 3, SpectatorSubscribe = 1, SpectatorUnsubscribe = 2,
SpectatorState = 3, SpectatorAllFailed = 4, SpectatorFailedSubscribe = 5,
SpectatorFailureCommit = 6;
string spectatorRound, spectatorRoom, spectatorTarget, failedEndRound;
SpectatorFrame outgoingSpectatorFrame; MatchPlayerScore[] failedEndRows;
long spectatorFrameSequence, spectatorEventSequence, lastSpectatorFrameSequence;
double spectatorSendAt, spectatorSubscriptionAt;
const int TransferHeader = 61, TransferPacket = 1170, TransferChunk = 1109;
const int TransferWindow = 567808;
const int TransferAckBytes = 35488;
const int TransferPacketsPerTick = 256;
const double TransferBytesPerSecond = 4194304.0;
const byte RequestMap = 1, BeginMap = 2, MapChunk = 3, MapAck = 4, EndMap = 5,
MapError = 6, CancelMap = 7, RequestMetadata = 8;
int transferCursor;
/// <summary>
/// Directory lobbies are publicly advertised with invites off; room lobbies are invite-only with
/// invites on. Host migration is disabled for both.
/// </summary>
CreateLobbyOptions RoomOptions(uint capacity, bool directory) => new CreateLobbyOptions {
LocalUserId = user, MaxLobbyMembers = capacity,
PermissionLevel = directory ? LobbyPermissionLevel.Publicadvertised : LobbyPermissionLevel.Inviteonly,
BucketId = directory ? "HopSlash-directory-v1" : "HopSlash-room-v1",
AllowInvites = !directory, DisableHostMigration = true,
EnableJoinById = false, EnableRTCRoom = false
};
/// <summary>
/// Maps a join error code to a user message; a null or unknown code falls through to the generic
/// retry message.
/// </summary>
static string JoinRejection(string error) {
switch (error) {
case "password": return "パスワードが違います";
case "full": return "この部屋は満員です";
}
// Substring(7) skips the "invite:" prefix and parses the rest as a Result name, so
// "invite:TimedOut" names that code; an unparseable name gets the generic message.
if (error?.StartsWith("invite:", StringComparison.Ordinal) == true && Enum.TryParse(error.Substring(7), out Result failed))
return "部屋への招待に失敗しました（EOS: " + failed + "）。再試行してください。";
return "部屋への招待を確認できませんでした。再試行してください。";
}
/// <summary>
/// The local user always passes; another peer needs an entry that has joined or whose reservation
/// has not yet expired.
/// </summary>
bool AdmissionAllowed(string peer) =>
peer == LocalUserId || (admissions.TryGetValue(peer, out var a) && (a.joined || a.expires > DateTime.UtcNow));
// P2Pの受信可否はEOS Lobby上の参加状態ではなく、この一時的な招待許可で決める。
bool ReserveAdmission(string peer) {
// Expired unjoined reservations are dropped first so they no longer count against capacity below.
foreach (var stale in admissions.Where(p => !p.Value.joined && p.Value.expires <= DateTime.UtcNow)
.Select(p => p.Key).ToArray()) admissions.Remove(stale);
if (AdmissionAllowed(peer)) return true;
// 参加済み者と他の招待予約が接続中・招待中で消える競合を避ける。
var pending = admissions.Count(p => !p.Value.joined);
// Capacity counts current members plus open reservations, and a limit of 0 means 64. Example:
// limit 8, 6 members and 2 reservations gives 8 >= 8, so the request is refused.
if (Current == null || Current.members + pending >= (Current.limit == 0 ? 64u : Current.limit)) return false;
// A reservation holds a slot for 90 seconds unless it is marked joined.
admissions[peer] = new Admission { expires = DateTime.UtcNow.AddSeconds(90) };
return true;
}
/// <summary>
/// Returns the SendInvite result code, or the outcome of Wait after 60 seconds, and leaves the
/// decision to the caller.
/// </summary>
async Task<Result> InvitePeer(string peer) {
var sent = new TaskCompletionSource<Result>();
var options = new SendInviteOptions { LocalUserId = user, LobbyId = actualId,
TargetUserId = ProductUserId.FromString(peer) };
lobby.SendInvite(ref options, null, (ref SendInviteCallbackInfo d) => sent.TrySetResult(d.ResultCode));
var r = await Wait(sent.Task, 60000);
Debug.Log("[HopSlash Online] SendInvite: " + r);
return r;
}
async Task RemoveUnapprovedMember(string peer, ProductUserId target) {
// 不正入室と後追いのDisconnected通知は繰り返し生じ得る。
// 同じ部屋・同じ相手のKick開始を一つに限定し、重複による
// KickMemberのAlreadyPending失敗と状態の巻き戻りを防ぐ。
if (!kickedAwaitingMembership.Add(peer)) return;
// The room id is captured so the guard is released only if we are still in the same lobby when the
// kick finishes.
var room = actualId;
try {
var left = new TaskCompletionSource<Result>();
var options = new KickMemberOptions { LobbyId = room, LocalUserId = user,
TargetUserId = target };
lobby.KickMember(ref options, null, (ref KickMemberCallbackInfo d) => left.TrySetResult(d.ResultCode));
var r = await Wait(left.Task, 60000);
Debug.LogWarning("[HopSlash Online] unapproved membership removed: " + r);
// Kickに失敗した場合は、同じ相手の次の通知で再度KickMemberを発行できるようにする。
if (r != Result.Success && actualId == room) kickedAwaitingMembership.Remove(peer);
} catch {
// If the wait throws, the guard is released the same way, so a later notification can retry.
if (actualId == room) kickedAwaitingMembership.Remove(peer);
}
}
void RequireConnectionGeneration(int generation) {
// Called after each await so a disposed service or a newer connection attempt stops stale work.
if (disposed || generation != connectionGeneration) throw new OperationCanceledException();
}
async Task<T> WaitConnection<T>(Task<T> task, int generation) {
// EOSにCreateLobbyを中断する操作はないため、UI側では待機だけを中断可能にする。
// タイムアウト時は後から成功したネイティブ作成を即時に解放する。
var canceled = nativeConnectionCanceled.Task;
// Whichever finishes first wins: the operation, a cancellation signal, or a 60-second timer.
var completed = await Task.WhenAny(task, canceled, Task.Delay(60000));
// The generation is checked before the timeout branch, so a user cancel surfaces as
// OperationCanceledException, not a timeout.
RequireConnectionGeneration(generation);
if (completed != task) {
// On timeout the generation is bumped, so a later native success is refused and cleaned up by
// AcceptNativeConnectionCallback.
CancelPendingConnection();
throw new TimeoutException("接続がタイムアウトしました。通信状態を確認して再試行してください。");
}
// Awaiting the finished task passes its result or rethrows its exception.
return await task;
}
public void CancelPendingConnection() {
// Order matters: bump the generation, wake current waiters through the old completion source, then
// install a fresh one for the next attempt.
connectionGeneration++;
nativeConnectionCanceled.TrySetResult(true);
nativeConnectionCanceled = new TaskCompletionSource<bool>();
connecting = null; creatingRoom = false;
// The pending retrievals are copied and cleared before each is canceled, so the loop runs over a
// fixed array.
var retrievals = pending.Values.ToArray(); pending.Clear();
foreach (var retrieval in retrievals) retrieval.Item2.TrySetCanceled();
// Leaving runs in the background only when some room state is still held.
if (!disposed && (Current != null || actualId != null || directoryId != null)) LeaveAfterCancellation();
}
/// <summary>
/// Fire-and-forget leave; any failure is swallowed because the user already moved on.
/// </summary>
async Task LeaveAfterCancellation() { try { await Leave(); } catch { } }
/// <summary>
/// Returns true only for the live, current, not-yet-completed attempt. Example: an attempt started
/// at generation 3, and a cancel moved it to 4. A Success callback for 3 is refused, and the lobby
/// it created is destroyed or left.
/// </summary>
bool AcceptNativeConnectionCallback(int generation, Result result, string id, bool owned,
bool completed = false) {
if (!disposed && generation == connectionGeneration && !completed) return true;
if (result == Result.Success) CleanupCanceledNativeRoom(id, owned);
return false;
}
/// <summary>
/// Callbacks here only log; the caller does not wait for the cleanup.
/// </summary>
void CleanupCanceledNativeRoom(string id, bool owned) {
if (string.IsNullOrEmpty(id) || disposed) return;
// An owned room is hidden from local directory listings even if the native objects are already
// gone.
if (owned) RetireDirectoryRoom(id);
if (lobby == null || user == null) return;
if (owned) {
var destroy = new DestroyLobbyOptions { LocalUserId = user, LobbyId = id };
lobby.DestroyLobby(ref destroy, null,
(ref DestroyLobbyCallbackInfo d) => Debug.Log("[HopSlash Online] 中断済みの部屋を削除: " + d.ResultCode));
} else {
var leave = new LeaveLobbyOptions { LocalUserId = user, LobbyId = id };
lobby.LeaveLobby(ref leave, null,
(ref LeaveLobbyCallbackInfo d) => Debug.Log("[HopSlash Online] 中断済みの入室を取消: " + d.ResultCode));
}
}
// 一覧取得と入室が交差した際、閉じた部屋を一覧から取り除くアプリ内の抑止機構。
internal bool DirectoryRoomRetired(string id) =>
!string.IsNullOrEmpty(id) && retiredDirectoryRooms.Contains(id);
/// <summary>
/// A null input gives an empty array; null entries and retired ids are dropped.
/// </summary>
internal RoomListing[] FilterDirectoryRooms(IEnumerable<RoomListing> rooms) =>
(rooms ?? Array.Empty<RoomListing>()).Where(room => room != null && !DirectoryRoomRetired(room.id)).ToArray();
/// <summary>
/// Re-filters both cached listings at once so a closed room disappears from every view.
/// </summary>
internal void RetireDirectoryRoom(string id) {
if (string.IsNullOrEmpty(id)) return;
retiredDirectoryRooms.Add(id);
discovered = FilterDirectoryRooms(discovered);
visibleRooms = FilterDirectoryRooms(visibleRooms);
}
async Task RemoveNativeRoom(string id, bool owned) {
var left = new TaskCompletionSource<Result>();
if (owned) {
var destroy = new DestroyLobbyOptions { LocalUserId = user, LobbyId = id };
lobby.DestroyLobby(ref destroy, null, (ref DestroyLobbyCallbackInfo d) => left.TrySetResult(d.ResultCode));
} else {
var leave = new LeaveLobbyOptions { LocalUserId = user, LobbyId = id };
lobby.LeaveLobby(ref leave, null, (ref LeaveLobbyCallbackInfo d) => left.TrySetResult(d.ResultCode));
}
var result = await Wait(left.Task, 60000);
// NotFound counts as already removed; any other failure goes to Require with a destroy or leave
// label.
if (result != Result.NotFound) Require(result, owned ? "部屋削除" : "部屋退出");
}
public event Action ScoresChanged;
/// <summary>
/// Only stores the newest local score; sending happens elsewhere.
/// </summary>
public void PublishScore(MatchPlayerScore score)
{
EnsureGameplayRound();
// Scores may not go backwards: sequence must rise, score and max combo must not drop, and nothing
// is accepted after finished. Example: pending sequence 5 with score 1000; an update with sequence
// 6 and score 900 is dropped.
if (!Connected || !MatchRules.IsValidScoreUpdate(Lobby, LocalUserId, scoreRound, score) ||
(pendingLocalScore != null && (score.sequence <= pendingLocalScore.sequence ||
score.score < pendingLocalScore.score || score.maxCombo < pendingLocalScore.maxCombo ||
pendingLocalScore.finished))) return;
// Stored as a copy so later changes to the caller's object do not alter the pending score.
pendingLocalScore = MatchRules.Copy(score);
}
/// <summary>
/// Returns true when the round or room changed, after clearing all score state so rows from an
/// earlier round never carry over.
/// </summary>
bool EnsureGameplayRound() {
var round = Lobby?.match?.roundId;
var roomId = Lobby?.roomId;
if (round == scoreRound && roomId == scoreRoom) return false;
pendingLocalScore = publishedLocalScore = null; pendingScores.Clear(); scoreRelays.Clear();
nextScoreFlush = nextScoreRepair = nextLocalRepair = default;
scoreRound = round; scoreRoom = roomId;
// The hex string from Hash becomes raw bytes. Encoding and decoding need exactly 32 of them, and
// with no room the hash is null.
scoreRoomHash = string.IsNullOrEmpty(roomId) ? null : ConvertHash(Hash(Encoding.UTF8.GetBytes(roomId)));
return true;
}
void GameplayLobbyUpdated()
{
// The round reset runs before pruning, so pruning works on the current round's tables.
TimingLobbyUpdated();
EnsureSpectatorRound(); EnsureGameplayRound();
// Drops owner-side submissions from members who left or are no longer playing.
foreach (var id in pendingScores.Keys.Where(id => !IsPlayingMember(id)).ToArray()) pendingScores.Remove(id);
// Relay tables are pruned by sender first, then by the rows each table holds.
foreach (var peer in scoreRelays.Keys.Where(peer => !IsLobbyMember(peer)).ToArray()) scoreRelays.Remove(peer);
foreach (var rows in scoreRelays.Values)
foreach (var id in rows.Keys.Where(id => !IsPlayingMember(id)).ToArray()) rows.Remove(id);
if (pendingLocalScore != null && !IsPlayingMember(LocalUserId)) pendingLocalScore = null;
ScoresChanged?.Invoke();
}
// プレイヤー群は確定名簿に含まれる待機Peerを除く。
bool IsPlayingMember(string id) => Lobby?.match != null && IsLobbyMember(id) &&
Lobby.members.Any(m => m.id == id && !m.spectating) &&
Lobby.match.players.Any(p => p.memberId == id);
/// <summary>
/// Within the same round, a local player entry that is finished or ahead in sequence or max combo
/// replaces the incoming one, so an older snapshot cannot roll scores back. A different round is
/// taken as is.
/// </summary>
void PreserveGameplayScores(LobbySnapshot incoming) {
PreserveMatchDeadline(incoming);
if (incoming?.match == null || Lobby?.match == null ||
incoming.match.roundId != Lobby.match.roundId) return;
for (var i = 0; i < incoming.match.players.Count; i++) {
var local = Lobby.match.players.FirstOrDefault(
p => p.memberId == incoming.match.players[i].memberId);
var remote = incoming.match.players[i];
if (local != null && (local.finished || local.sequence > remote.sequence ||
local.maxCombo > remote.maxCombo))
incoming.match.players[i] = MatchRules.Copy(local);
}
}
/// <summary>
/// Parses hex pairs: "ab12" becomes {0xAB, 0x12}. Integer division drops a trailing odd character.
/// </summary>
static byte[] ConvertHash(string hash) {
var result = new byte[hash.Length / 2];
for (var i = 0; i < result.Length; i++) result[i] = Convert.ToByte(hash.Substring(i * 2, 2), 16);
return result;
}
/// <summary>
/// Requires 32 lowercase hex characters, so the id packs into 16 bytes and ReadScoreRow rebuilds
/// the same string.
/// </summary>
static bool ScoreIdentity(string id) => id?.Length == 32 && id.All(c => c is (>= '0' and <= '9') or (>= 'a' and <= 'f'));
static void WriteScoreInt(byte[] bytes, int offset, int value) {
// Little-endian; ReadScoreInt reverses it.
for (var i = 0; i < 4; i++) bytes[offset + i] = (byte)((uint)value >> (8 * i));
}
static int ReadScoreInt(byte[] bytes, int offset) => bytes[offset] | (bytes[offset + 1] << 8) |
(bytes[offset + 2] << 16) | (bytes[offset + 3] << 24);
static void WriteScoreRow(byte[] bytes, int at, MatchPlayerScore row) {
Buffer.BlockCopy(ConvertHash(row.memberId), 0, bytes, at, 16);
WriteInt64(bytes, at + 16, row.score);
WriteScoreInt(bytes, at + 24, row.combo);
WriteScoreInt(bytes, at + 28, row.maxCombo);
WriteScoreInt(bytes, at + 32, BitConverter.SingleToInt32Bits(row.accuracy));
WriteInt64(bytes, at + 36, row.sequence);
// Bit 0 is finished and bit 1 is failed, so a valid flag byte is 0 to 3.
bytes[at + 44] = (byte)((row.finished ? 1 : 0) | (row.failed ? 2 : 0));
}
static MatchPlayerScore ReadScoreRow(byte[] bytes, int at) => new MatchPlayerScore {
memberId = BitConverter.ToString(bytes, at, 16).Replace("-", "").ToLowerInvariant(),
score = ReadInt64(bytes, at + 16), combo = ReadScoreInt(bytes, at + 24),
maxCombo = ReadScoreInt(bytes, at + 28), accuracy = BitConverter.Int32BitsToSingle(ReadScoreInt(bytes, at + 32)),
sequence = ReadInt64(bytes, at + 36), finished = (bytes[at + 44] & 1) != 0,
failed = (bytes[at + 44] & 2) != 0
};
byte[] EncodeScores(byte kind, MatchPlayerScore[] rows) {
// Throws rather than send a packet without a valid room hash, round GUID, 1 to 24 rows, or valid
// rows.
if (scoreRoomHash?.Length != 32 || !Guid.TryParseExact(scoreRound, "N", out var round) ||
rows.Length < 1 || rows.Length > ScoreRowsPerPacket || rows.Any(r => !MatchRules.ValidScore(r) ||
!ScoreIdentity(r.memberId))) throw new InvalidOperationException("スコアの送信情報が正しくありません");
// Example: one row gives 54 + 45 = 99 bytes.
var bytes = new byte[ScoreHeaderBytes + rows.Length * ScoreRowBytes];
bytes[0] = 0x48; bytes[1] = 0x53; bytes[2] = 0x53; bytes[3] = ScoreProtocolVersion; bytes[4] = kind;
Buffer.BlockCopy(scoreRoomHash, 0, bytes, 5, 32);
Buffer.BlockCopy(round.ToByteArray(), 0, bytes, 37, 16);
bytes[53] = (byte)rows.Length;
for (var i = 0; i < rows.Length; i++) WriteScoreRow(bytes, ScoreHeaderBytes + i * ScoreRowBytes, rows[i]);
return bytes;
}
void SendScorePacket(string peer, byte kind, MatchPlayerScore[] rows) {
if (!Connected || !IsLobbyMember(peer) || p2p == null) throw new InvalidOperationException("ロビーから切断されました");
var bytes = EncodeScores(kind, rows);
// Scores go unreliable and unordered on channel 3 with no delayed delivery; a newer sequence
// replaces any lost packet.
var options = new SendPacketOptions { LocalUserId = user,
RemoteUserId = ProductUserId.FromString(peer), SocketId = socket, Channel = 3,
Data = new ArraySegment<byte>(bytes), AllowDelayedDelivery = false,
Reliability = PacketReliability.UnreliableUnordered };
Require(p2p.SendPacket(ref options), "スコアの同期");
}
/// <summary>
/// The packet is checked in order: header and size, room hash, round, sender role, then each row.
/// Any failure drops the whole packet without error.
/// </summary>
public void HandleScorePacket(string peer, byte[] buffer, int length) {
EnsureGameplayRound();
if (Lobby?.match == null || Lobby.closed || !IsLobbyMember(peer) || buffer == null || length < ScoreHeaderBytes ||
length > ScorePacketBytes || length > buffer.Length || buffer[0] != 0x48 || buffer[1] != 0x53 ||
buffer[2] != 0x53 || buffer[3] != ScoreProtocolVersion || scoreRoomHash == null) return;
var kind = buffer[4]; var rowCount = buffer[53];
// The length must equal the header plus exactly rowCount rows, so trailing or missing bytes are
// refused.
if (rowCount < 1 || rowCount > ScoreRowsPerPacket || length != ScoreHeaderBytes + rowCount * ScoreRowBytes ||
!Enumerable.Range(0, 32).All(i => buffer[5 + i] == scoreRoomHash[i])) return;
var roundBytes = new byte[16]; Buffer.BlockCopy(buffer, 37, roundBytes, 0, 16);
var round = new Guid(roundBytes).ToString("N");
if (round != scoreRound) return;
var owner = Lobby.ownerId == LocalUserId;
// The owner accepts only one-row SubmitScore packets; others accept only RelayScores, and only
// from the current owner.
if (kind == SubmitScore ? !owner || rowCount != 1 :
kind != RelayScores || owner || peer != Lobby.ownerId)
return;
var rows = new MatchPlayerScore[rowCount]; var seen = new HashSet<string>(StringComparer.Ordinal);
for (var i = 0; i < rowCount; i++) {
var at = ScoreHeaderBytes + i * ScoreRowBytes;
var row = ReadScoreRow(buffer, at);
// A packet is dropped if any row has unknown flag bits, repeats an id, names a non-player, or, for
// a submission, names someone other than the sender.
if (buffer[at + 44] > 3 || !MatchRules.ValidScore(row) || !seen.Add(row.memberId) ||
!IsPlayingMember(row.memberId) || (kind == SubmitScore && row.memberId != peer)) return;
rows[i] = row;
}
if (owner) {
var row = rows[0];
if (!MatchRules.IsValidScoreUpdate(Lobby, peer, round, row)) return;
// The same forward-only rule as PublishScore applies to each peer's pending row.
if (pendingScores.TryGetValue(peer, out var pending) &&
(row.sequence <= pending.sequence || row.score < pending.score || row.maxCombo < pending.maxCombo ||
pending.finished)) return;
pendingScores[peer] = row;
} else {
// Each row is applied on its own, and ScoresChanged fires only if at least one changed.
var changed = false; foreach (var row in rows) changed |= MatchRules.TryApplyRelay(Lobby, round, row);
if (changed) ScoresChanged?.Invoke();
}
}
}
}
