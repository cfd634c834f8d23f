/*
 * Declares the instance state that the other parts of this partial room service share: lookup
 * tables keyed by strings or request GUIDs, FIFO outgoing queues, packet buffers allocated once
 * per instance, and small nested holder types for admissions, partial incoming messages and map
 * downloads and uploads. Every field is per instance, so all parts of the class read and write the
 * same collections.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Epic.OnlineServices.P2P;
namespace HopSlash {
 public sealed partial class EosRoomService : ICancelableRoomConnection, IMultiplayerScoreService, ILobbySettingsService, IMultiplayerMatchTimingService, ILobbyRoomService, IRoomService, IDisposable, IMultiplayerSpectatorService, IMultiplayerMatchEndService, IMultiplayerFailureSpectatorService {
  readonly Dictionary<string, Admission> admissions = new();
  /// <summary>
  /// Not readonly, so the field can be replaced with a fresh TaskCompletionSource, because a
  /// completed one stays completed.
  /// </summary>
  TaskCompletionSource<bool> nativeConnectionCanceled = new();
  readonly HashSet<string> retiredDirectoryRooms = new(StringComparer.Ordinal);
  sealed class Admission { public DateTime expires; public bool joined; }
  /// <summary>
  /// Sized by ScorePacketBytes and allocated once with the instance, so each use reuses the same
  /// array.
  /// </summary>
  readonly byte[] scorePacket = new byte[ScorePacketBytes];
  readonly Dictionary<string, MatchPlayerScore> pendingScores = new(StringComparer.Ordinal);
  /// <summary>
  /// Only the outer dictionary is given the ordinal comparer here; each inner dictionary gets
  /// whatever comparer its creator passes.
  /// </summary>
  readonly Dictionary<string, Dictionary<string, MatchPlayerScore>> scoreRelays = new(StringComparer.Ordinal);
  readonly Dictionary<string, LobbyIncoming> lobbyIncoming = new();
  readonly Dictionary<string, TaskCompletionSource<bool>> lobbyPending = new();
  readonly Dictionary<string, long> lobbyAcknowledged = new();
  readonly Dictionary<string, Queue<DateTime>> actionRates = new();
  readonly HashSet<string> kickedAwaitingMembership = new();
  /// <summary>
  /// Separate from the outgoing queue further down; both hold (peer, Message) pairs in first-in,
  /// first-out order.
  /// </summary>
  readonly Queue<(string peer, Message message)> lobbyOutgoing = new();
  /// <summary>
  /// Starts at -1 until a revision is assigned.
  /// </summary>
  long advertisedRevision = -1;
  /// <summary>
  /// since is stamped with the UTC time when the holder is constructed, and received counts the
  /// filled entries of parts.
  /// </summary>
  sealed class LobbyIncoming { public string peer; public string kind; public string hash; public byte[][] parts; public int received; public DateTime since = DateTime.UtcNow; }
  readonly byte[] timingPacket = new byte[TimingPacketBytes];
  readonly Dictionary<string, double> clockRequests = new(StringComparer.Ordinal);
  readonly HashSet<string> loadedMatchMembers = new(StringComparer.Ordinal);
  [Serializable] sealed class TimingPacket { public string kind; public string room, round, request; public double sent, received, replied; public long start; }
  readonly Dictionary<string, byte[]> media = new();
  readonly Dictionary<string, string> mediaPaths = new();
  readonly Dictionary<string, string> memberMedia = new();
  readonly Dictionary<string, Incoming> incoming = new();
  readonly Dictionary<string, DateTime> mediaRequests = new();
  readonly Queue<(string peer, Message value)> outgoing = new();
  /// <summary>
  /// Both arrays start empty rather than null, so reading them before any listing arrives gives
  /// zero-length arrays.
  /// </summary>
  RoomListing[] discovered = Array.Empty<RoomListing>(), visibleRooms = Array.Empty<RoomListing>();
  sealed class Incoming { public string peer; public DateTime since; public byte[][] chunks; public int received; }
  [Serializable] sealed class Config { public string productId, sandboxId, deploymentId, clientId, clientSecret; }
  [Serializable] sealed class Message { public string kind, room, password, name, request, error, hash, data; public int index, count; }
  [Serializable] sealed class Gate { public string salt, hash; }
  public string ConnectionError { get; private set; } = "";
  readonly byte[] packet = new byte[1170];
  readonly Dictionary<string, DateTime> attempts = new();
  readonly Dictionary<string, (RoomListing listing, TaskCompletionSource<bool> task)> pending = new();
  /// <summary>
  /// One fixed socket name per instance.
  /// </summary>
  readonly SocketId socket = new SocketId { SocketName = "HopSlashRooms" };
  readonly byte[] spectatorPacket = new byte[SpectatorPacketBytes];
  readonly Dictionary<string, double> spectatorSubscribers = new(StringComparer.Ordinal);
  readonly Queue<SpectatorJudgement> spectatorEvents = new();
  readonly Dictionary<Guid, Download> mapDownloads = new();
  readonly Dictionary<Guid, Upload> mapUploads = new();
  readonly Dictionary<Guid, QueuedUpload> waitingUploads = new();
  readonly Dictionary<Guid, CompletedAck> completedMapAcks = new();
  readonly byte[] transferPacket = new byte[TransferPacket];
  /// <summary>
  /// The credit starts at 299520, and transferCreditAt is stamped at construction as its reference
  /// time.
  /// </summary>
  double transferCredit = 299520d;
  DateTime transferCreditAt = DateTime.UtcNow;
  sealed class Download {
   public Guid request; public RoomMap map; public string peer, path; public FileStream stream; public Action<float> progress;
   public long received, acknowledged; public bool started, verifying, metadata;
   /// <summary>
   /// Picks the size by the metadata flag: with metadata true it is map.metadataBytes, otherwise
   /// map.packageBytes.
   /// </summary>
   public long Bytes => metadata ? map.metadataBytes : map.packageBytes;
   public TaskCompletionSource<string> completion = new();
   /// <summary>
   /// progressAt and ackAt start at DateTime.MinValue, so the time elapsed since them is huge on
   /// first check, while the other stamps start at construction time.
   /// </summary>
   public DateTime activity = DateTime.UtcNow, created = DateTime.UtcNow, progressAt = DateTime.MinValue, ackAt = DateTime.MinValue, requestAt = DateTime.UtcNow;
  }
  sealed class Upload {
   public Guid request; public string peer, hash; public FileStream stream;
   /// <summary>
   /// pendingBytes counts the bytes held in this upload's own packet buffer.
   /// </summary>
   public long bytes, sent, acked; public bool beginSent, endSent; public byte[] packet; public int pendingBytes;
   public DateTime activity = DateTime.UtcNow, created = DateTime.UtcNow;
  }
  sealed class QueuedUpload {
   public Guid request; public string peer, hash; public long bytes; public bool awaitingOffer, metadata;
   public DateTime created = DateTime.UtcNow, pulse = DateTime.UtcNow;
  }
  sealed class CompletedAck {
   public string peer, hash; public Guid request; public long bytes;
   /// <summary>
   /// Each acknowledgement record expires 20 seconds after it is created.
   /// </summary>
   public DateTime expires = DateTime.UtcNow.AddSeconds(20);
  }
 }
}
