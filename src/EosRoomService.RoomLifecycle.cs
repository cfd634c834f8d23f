/*
 * Runs the room lifecycle on top of EOS lobbies and P2P messaging, and also holds the per-round
 * spectator state. A host creates a game lobby, stores a salted password hash, publishes the
 * room's attributes, and then creates a separate one-slot directory lobby that carries the public
 * listing. A joiner sends a P2P "join" request to the owner and waits on an entry in `pending`.
 * The host checks the request and invites the peer, and the invite callback then joins the lobby
 * and waits for a first snapshot. `connectionGeneration` is captured before each await and checked
 * again after it, so a stale continuation does not touch newer connection state. `Tick` drives the
 * SDK and the subsystems and feeds received packets to `HandleMessage`, while `Dispose` waits
 * until any running tick has finished before it releases the platform.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Epic.OnlineServices;
using Epic.OnlineServices.Lobby;
using Epic.OnlineServices.P2P;
using Epic.OnlineServices.Platform;

namespace HopSlash
{
    public sealed partial class EosRoomService : ICancelableRoomConnection, IMultiplayerScoreService, ILobbySettingsService, IMultiplayerMatchTimingService, ILobbyRoomService, IRoomService, IDisposable, IMultiplayerSpectatorService, IMultiplayerMatchEndService, IMultiplayerFailureSpectatorService
    {
        public event Action<SpectatorFrame> SpectatorFrameReceived;
        public event Action<string> AllPlayersFailed;
        /// <summary>
        /// Uses Unity's real time since startup, so spectator timing is not affected by
        /// `Time.timeScale`.
        /// </summary>
        private double SpectatorNow => UnityEngine.Time.realtimeSinceStartupAsDouble;
        private bool SpectatorTransportAvailable => p2p != null;
        /// <summary>
        /// Makes sure the gameplay round is current first, so `scoreRound`/`scoreRoom` are up to
        /// date. When either of them differs from the stored spectator pair, it clears every
        /// target, buffer, subscriber and event from the earlier round and restarts the sequence
        /// counters and timers at zero.
        /// </summary>
        private void EnsureSpectatorRound()
        {
            EnsureGameplayRound();
            if (spectatorRound == scoreRound && spectatorRoom == scoreRoom) return;
            spectatorRound = scoreRound;
            spectatorRoom = scoreRoom;
            spectatorTarget = failedEndRound = null;
            outgoingSpectatorFrame = null;
            failedEndRows = null;
            spectatorSubscribers.Clear();
            spectatorEvents.Clear();
            spectatorFrameSequence = spectatorEventSequence = lastSpectatorFrameSequence = 0;
            spectatorSendAt = spectatorSubscriptionAt = 0;
        }
        /// <summary>
        /// Refreshes the spectator round before checking, so a failure score left over from an
        /// earlier round or room is not reported as pending.
        /// </summary>
        public bool HasPendingLocalFailure
        {
            get
            {
                EnsureSpectatorRound();
                return ValidSubscriptionFailure(pendingLocalScore, LocalUserId);
            }
        }

        /// <summary>
        /// A lobby member may observe if the match rules allow it, and the local user may also
        /// observe while its own failure is still pending, even when `MatchRules.CanWatch` would
        /// refuse.
        /// </summary>
        private bool CanObserve(string id) =>
            IsLobbyMember(id) && (MatchRules.CanWatch(Lobby, id) || (id == LocalUserId && HasPendingLocalFailure));

        private bool CanStream(string id) => IsLobbyMember(id) && MatchRules.CanBeWatched(Lobby, id);

        /// <summary>
        /// Builds a listing from the lobby's `HS_ROOM` JSON, using "{}" when that attribute is
        /// missing. It rejects a listing with no id or with a member count outside 1..64. The owner
        /// comes from the lobby info and not from the JSON. The `HS_MEMBERS` value is split on
        /// commas and cut to five hashes, so a missing value gives one empty entry. Any exception
        /// gives null.
        /// </summary>
        private RoomListing ReadListing(LobbyDetails details)
        {
            try
            {
                var listing = UnityEngine.JsonUtility.FromJson<RoomListing>(Attribute(details, "HS_ROOM") ?? "{}");
                var copy = new LobbyDetailsCopyInfoOptions();
                if (details.CopyInfo(ref copy, out var info) != Result.Success || !info.HasValue || string.IsNullOrEmpty(listing.id) || listing.members < 1 || listing.members > 64)
                {
                    return null;
                }
                listing.ownerId = info.Value.LobbyOwnerUserId.ToString();
                listing.coverHash = Attribute(details, "HS_COVER");
                listing.hostAvatarHash = Attribute(details, "HS_AVATAR");
                listing.avatarHashes = (Attribute(details, "HS_MEMBERS") ?? "").Split(',').Take(5).ToArray();
                return listing;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Wraps the callback-based `CreateLobby` in a task. If the connection generation has
        /// changed by the time the callback runs, the task is cancelled, so a lobby made for an old
        /// connection is never returned as a result. The result code goes to `Require` before the
        /// lobby id is returned.
        /// </summary>
        private async Task<string> CreateLobby(uint capacity, bool directory, int generation)
        {
            var task = new TaskCompletionSource<CreateLobbyCallbackInfo>();
            var options = RoomOptions(capacity, directory);
            lobby.CreateLobby(ref options, null, i =>
            {
                if (generation != connectionGeneration) task.TrySetCanceled();
                else task.TrySetResult(i);
            });
            var result = await WaitConnection(task.Task, generation);
            Require(result.ResultCode, "部屋作成");
            return result.LobbyId.ToString();
        }
        /// <summary>
        /// Runs in a fixed order: main lobby, password gate, local listing and media, lobby
        /// attributes, member data, directory lobby, directory attributes. The generation is
        /// checked after every await. `creatingRoom` makes `RefreshMembershipCore` skip refreshes
        /// until creation ends. On any failure the half-built room is left, but only if the
        /// generation is unchanged, and then the exception is rethrown.
        /// </summary>
        public async Task Create(HostRoomSettings settings, MultiplayerProfile value)
        {
            if (Current != null) throw new InvalidOperationException("現在の部屋を退出してください。");
            string error = settings.Validate();
            if (error.Length > 0) throw new InvalidOperationException(error);
            var generation = connectionGeneration;
            RequireConnectionGeneration(generation);
            profile = value; creatingRoom = true;
            try
            {
                actualId = await CreateLobby((uint)settings.Capacity, false, generation);
                RequireConnectionGeneration(generation);
                // A fresh 16-byte random salt for each room means equal passwords in different
                // rooms give different stored hashes.
                var salt = new byte[16];
                using (var random = System.Security.Cryptography.RandomNumberGenerator.Create()) random.GetBytes(salt);
                gate = new Gate { salt = Convert.ToBase64String(salt), hash = PasswordHash(settings.password, salt) };
                Current = new RoomListing
                {
                    id = actualId, ownerId = user.ToString(), name = settings.name.Trim(),
                    hostName = value.name, members = 1, limit = settings.playerLimit, locked = !string.IsNullOrEmpty(settings.password),
                    startMode = settings.startMode, songTitle = settings.queue[0].title,
                    averageDifficulty = (float)settings.queue.Average(q => q.difficulty + 1),
                    artworkPath = settings.queue[0].artworkPath, hostAvatarPath = value.avatarPath,
                    avatarPaths = new[] { value.avatarPath }
                };
                Current.coverHash = StoreMedia(Current.artworkPath, false);
                Current.hostAvatarHash = StoreMedia(value.avatarPath, true);
                Current.avatarHashes = new[] { Current.hostAvatarHash };
                InitializeLobby(settings);
                await UpdateAttributes(actualId, RoomAttributes(true));
                RequireConnectionGeneration(generation);
                await PublishMember();
                RequireConnectionGeneration(generation);
                // The directory lobby is created only after the main lobby is fully published,
                // with a capacity of one.
                directoryId = await CreateLobby(1, true, generation);
                RequireConnectionGeneration(generation);
                await PublishDirectory();
                RequireConnectionGeneration(generation);
                Changed?.Invoke();
            }
            catch
            {
                // Leaves only if no newer connection has started, so a stale failure cannot tear
                // down the state of a later room.
                if (generation == connectionGeneration) await Leave();
                throw;
            }
            finally { if (generation == connectionGeneration) creatingRoom = false; }
        }

        /// <summary>
        /// Derives 32 bytes with PBKDF2 (SHA-256, 60000 iterations) and returns them as Base64. A
        /// null password is treated as an empty string, so an unlocked room still gets a hash.
        /// </summary>
        private static string PasswordHash(string password, byte[] salt)
        {
            using (var derive = new System.Security.Cryptography.Rfc2898DeriveBytes(password ?? "", salt, 60000, System.Security.Cryptography.HashAlgorithmName.SHA256))
            {
                return Convert.ToBase64String(derive.GetBytes(32));
            }
        }

        /// <summary>
        /// An unlocked room accepts any password. For a locked room it derives a hash from the
        /// stored salt and ORs together the XOR of every byte pair without stopping early, so the
        /// loop runs the same number of steps wherever a mismatch is. Both hashes are 32 bytes
        /// long.
        /// </summary>
        private bool PasswordMatches(string password)
        {
            if (!Current.locked) return true;
            var expected = Convert.FromBase64String(gate.hash);
            var actual = Convert.FromBase64String(PasswordHash(password, Convert.FromBase64String(gate.salt)));
            int diff = 0;
            for (int i = 0; i < expected.Length; i++) diff |= expected[i] ^ actual[i];
            return diff == 0;
        }

        /// <summary>
        /// Opens a modification handle for the lobby, adds each pair as a public UTF-8 attribute,
        /// submits the update and passes the result, waited for with a 60000 argument, to
        /// `Require`. The handle is released in `finally`, even when adding an attribute or the
        /// update fails.
        /// </summary>
        private async Task UpdateAttributes(string id, Dictionary<string, string> values)
        {
            var update = new UpdateLobbyModificationOptions { LobbyId = id, LocalUserId = user };
            LobbyModification modification;
            Require(lobby.UpdateLobbyModification(ref update, out modification), "部屋更新");
            try
            {
                foreach (var pair in values)
                {
                    var attribute = new LobbyModificationAddAttributeOptions
                    {
                        Attribute = new AttributeData { Key = pair.Key, Value = new AttributeDataValue { AsUtf8 = pair.Value } },
                        Visibility = LobbyAttributeVisibility.Public
                    };
                    Require(modification.AddAttribute(ref attribute), "部屋情報");
                }
                var task = new TaskCompletionSource<Result>();
                var options = new UpdateLobbyOptions { LobbyModificationHandle = modification };
                lobby.UpdateLobby(ref options, null, i => task.TrySetResult(i.ResultCode));
                Require(await Wait(task.Task, 60000), "部屋公開");
            }
            finally { modification.Release(); }
        }

        /// <summary>
        /// Returns early when there is no room or no directory lobby, or when this same directory
        /// id is already being published, so overlapping calls do not send duplicate updates.
        /// </summary>
        private async Task PublishDirectory()
        {
            var directory = directoryId;
            if (Current == null || string.IsNullOrEmpty(directory) || publishingDirectoryId == directory) return;
            publishingDirectoryId = directory;
            try
            {
                var values = RoomAttributes(false);
                values["HS_KIND"] = "directory-v1";
                using (var sha = System.Security.Cryptography.SHA256.Create())
                {
                    // Hashes the room id with SHA-256 into lowercase hex and stores every prefix
                    // of length 1 to 8 as `HS_P1`..`HS_P8`. For a hash that begins "ab12…",
                    // `HS_P1` is "a" and `HS_P4` is "ab12".
                    var hash = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(Current.id))).Replace("-", "").ToLowerInvariant();
                    for (int p = 1; p <= 8; p++) values["HS_P" + p] = hash.Substring(0, p);
                    await UpdateAttributes(directory, values);
                }
            }
            finally { if (publishingDirectoryId == directory) publishingDirectoryId = null; }
        }
        /// <summary>
        /// Registers a pending request under a new 32-hex-digit id and sends the "join" request to
        /// the room owner. It then waits until `AcceptInvite` completes the task or a "rejected"
        /// reply faults it. On failure it leaves only if this generation actually joined that room.
        /// In every case `finally` removes the entry and cancels the task if it is still open, so
        /// nothing is left waiting.
        /// </summary>
        public async Task Join(RoomListing room, string password, MultiplayerProfile value)
        {
            if (Current != null) throw new InvalidOperationException("現在の部屋を退出してください。");
            if (room == null || DirectoryRoomRetired(room.id))
                throw new InvalidOperationException("この部屋は終了しました。別の部屋を選んでください。");
            var generation = connectionGeneration;
            RequireConnectionGeneration(generation);
            string request = Guid.NewGuid().ToString("N");
            var task = new TaskCompletionSource<bool>();
            pending[request] = (room, task);
            try { Send(room.ownerId, new Message { kind = "join", room = room.id, password = password, name = value.name, request = request }); await WaitConnection(task.Task, generation); }
            catch
            {
                if (generation == connectionGeneration && actualId == room.id)
                {
                    try { await Leave(); } catch { }
                }
                throw;
            }
            finally { pending.Remove(request); if (!task.Task.IsCompleted) task.TrySetCanceled(); }
        }

        /// <summary>
        /// Serializes the message as UTF-8 JSON and refuses anything over 1170 bytes. It then sends
        /// it reliably and in order on channel 0 of the service socket.
        /// </summary>
        private void Send(string peer, Message message)
        {
            var bytes = Encoding.UTF8.GetBytes(UnityEngine.JsonUtility.ToJson(message));
            if (bytes.Length > 1170) throw new InvalidOperationException("送信する情報が長すぎます。");
            var options = new SendPacketOptions
            {
                LocalUserId = user, RemoteUserId = ProductUserId.FromString(peer), SocketId = socket,
                Channel = 0, Data = new ArraySegment<byte>(bytes), AllowDelayedDelivery = true,
                Reliability = PacketReliability.ReliableOrdered
            };
            Require(p2p.SendPacket(ref options), "部屋への接続");
        }

        /// <summary>
        /// This is `async void`, so every exception is caught inside it. Routing goes in this
        /// order: media messages, then messages starting with "lobby-", then rejections, and last
        /// join requests. Join requests are handled only when this user hosts the room named in the
        /// message.
        /// </summary>
        private async void HandleMessage(string peer, Message message)
        {
            try
            {
                if (message.kind == "media-get" || message.kind == "media-chunk") { HandleMedia(peer, message); return; }
                if (message.kind?.StartsWith("lobby-", StringComparison.Ordinal) == true) { HandleLobbyMessage(peer, message); return; }
                // A rejection completes a pending join only if it comes from that room's owner, so
                // no other peer can fail someone else's request.
                if (message.kind == "rejected" && pending.TryGetValue(message.request ?? "", out var rejected) && rejected.listing.ownerId == peer)
                { rejected.task.TrySetException(new InvalidOperationException(JoinRejection(message.error))); return; }
                if (message.kind != "join" || Current == null || Current.ownerId != LocalUserId || message.room != actualId) return;
                // Each peer may send one join attempt every two seconds. The time is recorded
                // before the password check, so wrong passwords are throttled too.
                if (attempts.TryGetValue(peer, out var attempted) && DateTime.UtcNow - attempted < TimeSpan.FromSeconds(2)) return;
                // When more than 1024 peers are tracked, entries older than a minute are pruned.
                // If the map is still over the limit afterwards, the request is dropped without a
                // reply.
                if (attempts.Count > 1024)
                {
                    foreach (var key in attempts.Where(p => DateTime.UtcNow - p.Value > TimeSpan.FromMinutes(1)).Select(p => p.Key).ToArray())
                        attempts.Remove(key);
                }
                if (attempts.Count > 1024) return;
                attempts[peer] = DateTime.UtcNow;
                if (!PasswordMatches(message.password))
                { Send(peer, new Message { kind = "rejected", request = message.request, error = "password" }); return; }
                if (!ReserveAdmission(peer))
                { Send(peer, new Message { kind = "rejected", request = message.request, error = "full" }); return; }
                var inviteResult = await InvitePeer(peer);
                // A failed invite gives back the seat that `ReserveAdmission` took, so the room's
                // capacity is not used up by a peer who never joined.
                if (inviteResult != Result.Success)
                { admissions.Remove(peer); Send(peer, new Message { kind = "rejected", request = message.request, error = "invite:" + inviteResult }); return; }
            }
            catch (Exception error)
            {
                // Only join handling sends a reply on error. Its reserved seat is released and a
                // generic "invite" rejection is sent, and a failure to send that reply is ignored.
                if (message.kind == "join")
                {
                    admissions.Remove(peer);
                    UnityEngine.Debug.LogWarning("[HopSlash Online] admission failed: " + error.GetType().Name);
                    try { Send(peer, new Message { kind = "rejected", request = message.request, error = "invite" }); } catch { }
                }
            }
        }

        /// <summary>
        /// SDK callbacks cannot await, so the accept runs as a fire-and-forget task that catches
        /// its own errors.
        /// </summary>
        private void OnInvite(ref LobbyInviteReceivedCallbackInfo info) => _ = AcceptInvite(info);
        /// <summary>
        /// Matches the invite's `TargetUserId` against the owner of a pending join request. When
        /// none matches, the default tuple has a null task and the invite is ignored. The invited
        /// lobby id must equal the requested listing's id. The lobby is joined with presence off.
        /// </summary>
        private async Task AcceptInvite(LobbyInviteReceivedCallbackInfo info)
        {
            string id = info.InviteId.ToString();
            string peer = info.TargetUserId.ToString();
            var request = pending.Values.FirstOrDefault(p => p.listing.ownerId == peer);
            if (request.task == null) return;
            int generation = connectionGeneration;
            LobbyDetails details = null;
            try
            {
                var copy = new CopyLobbyDetailsHandleByInviteIdOptions { InviteId = id };
                Require(lobby.CopyLobbyDetailsHandleByInviteId(ref copy, out details), "招待確認");
                var infoOptions = new LobbyDetailsCopyInfoOptions();
                Require(details.CopyInfo(ref infoOptions, out var lobbyInfo), "部屋確認");
                if (lobbyInfo?.LobbyId.ToString() != request.listing.id) throw new InvalidOperationException("部屋の招待情報が一致しません。");
                var joined = new TaskCompletionSource<Result>();
                var options = new JoinLobbyOptions { LocalUserId = user, LobbyDetailsHandle = details, PresenceEnabled = false };
                lobby.JoinLobby(ref options, null, result =>
                {
                    if (generation != connectionGeneration) joined.TrySetCanceled();
                    else joined.TrySetResult(result.ResultCode);
                });
                Require(await WaitConnection(joined.Task, generation), "部屋参加");
                RequireConnectionGeneration(generation);
                // The room becomes current only after a confirmed join. `Current` is the same
                // object the caller passed to `Join`, so the member increment also shows up there
                // until a refresh overwrites the count.
                actualId = request.listing.id;
                Current = request.listing; Current.members++;
                // The snapshot task is created before "lobby-get" is sent, so a fast reply still
                // has a task to complete. `Join` returns only once this snapshot has arrived.
                firstSnapshot = new TaskCompletionSource<bool>();
                await PublishMember();
                RequireConnectionGeneration(generation);
                await RefreshMembership();
                RequireConnectionGeneration(generation);
                Send(peer, new Message { kind = "lobby-get", room = actualId });
                await WaitConnection(firstSnapshot.Task, generation);
                request.task.TrySetResult(true);
                Changed?.Invoke();
            }
            catch (Exception error)
            {
                // On failure it leaves only if this generation got into the room, then faults the
                // caller's task so the waiting `Join` throws.
                if (generation == connectionGeneration && actualId == request.listing.id)
                {
                    try { await Leave(); } catch { }
                }
                request.task.TrySetException(error);
            }
            finally { details?.Release(); }
        }

        /// <summary>
        /// Ignores events for other lobbies. A member who joins stops waiting as a kicked member,
        /// and a member who leaves gives back its admission seat.
        /// </summary>
        private void OnMember(ref LobbyMemberStatusReceivedCallbackInfo info)
        {
            if (info.LobbyId?.ToString() != actualId) return;
            UnityEngine.Debug.Log("[HopSlash Online] membership: " + info.CurrentStatus);
            if (info.CurrentStatus == LobbyMemberStatus.Joined && info.TargetUserId != null) kickedAwaitingMembership.Remove(info.TargetUserId.ToString());
            bool left = info.CurrentStatus == LobbyMemberStatus.Closed || info.CurrentStatus == LobbyMemberStatus.Kicked
                || info.CurrentStatus == LobbyMemberStatus.Disconnected || info.CurrentStatus == LobbyMemberStatus.Left;
            if (left && info.TargetUserId != null) admissions.Remove(info.TargetUserId.ToString());
            // `&&` binds tighter than `||`, so a Closed status alone ends membership. Any other
            // leaving status ends it only when it concerns the local user or the owner. The
            // directory entry is retired when the room closed or its owner left.
            if (info.CurrentStatus == LobbyMemberStatus.Closed || left
                && (info.TargetUserId?.ToString() == LocalUserId || info.TargetUserId?.ToString() == Current?.ownerId))
            {
                if (info.CurrentStatus == LobbyMemberStatus.Closed || info.TargetUserId?.ToString() == Current?.ownerId)
                    RetireDirectoryRoom(actualId);
                if (info.CurrentStatus == LobbyMemberStatus.Disconnected) ConnectionError = "オンライン接続が切れました。JOINから再接続してください。";
                EndRoomMembership(actualId, false);
                return;
            }
            // Other changes, such as a guest joining or leaving, just trigger a membership
            // refresh.
            _ = RefreshMembership();
        }

        /// <summary>
        /// The refresh work runs synchronously, and the returned task is already complete.
        /// </summary>
        private Task RefreshMembership()
        {
            RefreshMembershipCore();
            return Task.CompletedTask;
        }

        /// <summary>
        /// Only one refresh runs at a time. A call made during a refresh, for example from a
        /// `Changed` handler, only sets `membershipDirty`, and `finally` then runs exactly one more
        /// refresh.
        /// </summary>
        private void RefreshMembershipCore()
        {
            if (Current == null || creatingRoom || lobby == null || user == null) return;
            if (refreshingMembership) { membershipDirty = true; return; }
            refreshingMembership = true;
            string refreshId = actualId;
            var copy = new CopyLobbyDetailsHandleOptions { LocalUserId = user, LobbyId = refreshId };
            var copyResult = lobby.CopyLobbyDetailsHandle(ref copy, out var details);
            // The `try` block is not entered on this path, so the busy flag is cleared here, and
            // no details handle exists to release.
            if (copyResult != Result.Success) { refreshingMembership = false; ObserveMembershipResult(refreshId, copyResult, null, true); return; }
            try
            {
                var info = new LobbyDetailsCopyInfoOptions();
                var infoResult = details.CopyInfo(ref info, out var lobbyInfo);
                if (infoResult != Result.Success || lobbyInfo == null)
                { ObserveMembershipResult(refreshId, infoResult, null, true); return; }
                // Stops if the user left or switched rooms while the details were copied, so one
                // room's data never updates another.
                if (Current == null || actualId != refreshId) return;
                var count = new LobbyDetailsGetMemberCountOptions();
                Current.members = (int)details.GetMemberCount(ref count);
                bool confirmedMembership = false;
                // Scans at most 64 members to confirm that the local user is still in the lobby.
                // `ObserveMembershipResult` gets that result with the owner id, and a true return
                // ends the refresh before any media or member data is read.
                for (uint i = 0; i < Math.Min(64, Current.members); i++)
                {
                    var memberInfo = new LobbyDetailsGetMemberByIndexOptions { MemberIndex = i };
                    if (details.GetMemberByIndex(ref memberInfo)?.ToString() == LocalUserId) { confirmedMembership = true; break; }
                }
                if (ObserveMembershipResult(refreshId, Result.Success, lobbyInfo.Value.LobbyOwnerUserId?.ToString(), confirmedMembership))
                    return;
                ReadMemberMedia(details);
                // Only the host reads the per-member lobby data.
                if (Current.ownerId == user.ToString()) ReadLobbyMembers(details);
                Changed?.Invoke();
            }
            catch { }
            finally
            {
                details.Release();
                refreshingMembership = false;
                if (membershipDirty) { membershipDirty = false; _ = RefreshMembership(); }
            }
        }

        /// <summary>
        /// The old ids and the host flag are read before state is cleared. A host sends its closure
        /// notice while still connected. Local state is cleared and `Changed` is raised before the
        /// native lobbies are removed, so listeners see the room gone at once. Both lobbies are
        /// removed in parallel, and `Changed` fires again once that finishes.
        /// </summary>
        public async Task Leave()
        {
            var oldDirectory = directoryId;
            var oldActual = actualId;
            bool hostLeft = Current?.ownerId == LocalUserId;
            if (hostLeft) NotifyRoomClosure();
            if (hostLeft || oldDirectory != null) RetireDirectoryRoom(oldActual);
            InvalidateRoomConnection(); directoryId = actualId = null; Current = null; gate = null;
            ClearLobbyState();
            Changed?.Invoke();
            if (lobby == null || user == null) return;
            try
            {
                await Task.WhenAll(oldActual != null ? RemoveNativeRoom(oldActual, hostLeft) : Task.CompletedTask,
                                   oldDirectory != null ? RemoveNativeRoom(oldDirectory, true) : Task.CompletedTask);
            }
            finally { Changed?.Invoke(); }
        }

        /// <summary>
        /// A reentrancy guard stops nested ticks. A gap of more than five seconds between ticks is
        /// logged. The SDK is ticked even when disconnected, but the subsystems and packet reading
        /// run only with a connection and P2P.
        /// </summary>
        public void Tick()
        {
            if (disposed || ticking || platform == null) return;
            ticking = true;
            var now = DateTime.UtcNow;
            if (lastNetworkTick != default(DateTime))
            {
                var gap = now - lastNetworkTick;
                if (gap.TotalSeconds > 5)
                    UnityEngine.Debug.LogWarning("[HopSlash Online] SDK tick gap: " + gap.TotalSeconds.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + "s");
            }
            lastNetworkTick = now;
            try
            {
                platform.Tick();
                if (!Connected || p2p == null) return;
                // Retries the login renewal once its scheduled retry time has passed and no
                // renewal is already running.
                if (!renewingLogin && renewRetryAt != default(DateTime) && DateTime.UtcNow >= renewRetryAt) RenewLogin();
                TickMedia();
                TickLobby();
                TickRoomMembership();
                TickMatchTiming();
                TickGameplayScores();
                TickMapTransfers();
                // Reads at most 48 packets per tick, which bounds the work per frame. Packets
                // still queued wait for the next tick.
                for (int i = 0; i < 48 && !disposed; i++)
                {
                    var receive = new ReceivePacketOptions { LocalUserId = user, MaxDataSizeBytes = (uint)packet.Length, RequestedChannel = 0 };
                    ProductUserId peer; SocketId received; byte channel; uint length;
                    // A non-success result, usually meaning no packet is queued, ends the loop for
                    // this tick.
                    if (p2p.ReceivePacket(ref receive, out peer, out received, out channel, new ArraySegment<byte>(packet), out length) != Result.Success) return;
                    // Skips packets from other sockets and packets whose reported length is larger
                    // than the buffer.
                    if (received.SocketName != socket.SocketName || length > (uint)packet.Length) continue;
                    try
                    {
                        var message = UnityEngine.JsonUtility.FromJson<Message>(Encoding.UTF8.GetString(packet, 0, (int)length));
                        if (message != null) HandleMessage(peer.ToString(), message);
                    }
                    catch (ArgumentException) { }
                }
            }
            finally
            {
                ticking = false;
                // A `Dispose` call made during this tick left the platform in place, so it is
                // released here once the tick has stopped using it.
                if (disposed) ReleasePlatform();
            }
        }

        /// <summary>
        /// Calling it more than once does nothing. If a tick is running, platform release is left
        /// to that tick's `finally` so the handles are not freed in the middle of use.
        /// </summary>
        public void Dispose()
        {
            if (disposed) return;
            disposed = true;
            CancelPendingConnection();
            ClearLobbyState();
            if (!ticking) ReleasePlatform();
        }
        /// <summary>
        /// Removes only the notifications that were registered, cancels every pending join so that
        /// awaiting `Join` calls end, and then releases the platform. The handles are set to null
        /// so that later ticks and calls return early.
        /// </summary>
        private void ReleasePlatform()
        {
            if (platform == null) return;
            if (lobby != null)
            {
                if (inviteNotification != 0) lobby.RemoveNotifyLobbyInviteReceived(inviteNotification);
                if (memberNotification != 0) lobby.RemoveNotifyLobbyMemberStatusReceived(memberNotification);
                if (memberUpdateNotification != 0) lobby.RemoveNotifyLobbyMemberUpdateReceived(memberUpdateNotification);
                if (lobbyUpdateNotification != 0) lobby.RemoveNotifyLobbyUpdateReceived(lobbyUpdateNotification);
            }
            if (platform != null && authNotification != 0) platform.GetConnectInterface().RemoveNotifyAuthExpiration(authNotification);
            if (p2p != null && peerNotification != 0) p2p.RemoveNotifyPeerConnectionRequest(peerNotification);
            var tasks = pending.Values.ToArray(); pending.Clear();
            foreach (var item in tasks) item.task.TrySetCanceled();
            platform.Release(); platform = null; user = null; lobby = null; p2p = null;
        }
    }
}
