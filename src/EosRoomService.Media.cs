/*
 * Shares small cover and avatar images between players of an EOS lobby-based room service, and
 * also renews the login and searches for rooms. A local image is scaled into a raw RGB buffer with
 * a 4-byte size header, keyed by its hash, cached in memory and saved as a PNG. Peers ask for
 * missing hashes with "media-get"; the holder queues "media-chunk" messages, and the receiver
 * reassembles them, checks the result against the hash and caches it. Each TickMedia call expires
 * stale transfers, sends up to 16 queued chunks and requests the hashes used by visible rooms, the
 * lobby and the current room. The media maps, transfer tables and the Current and Lobby state are
 * fields shared across the partial class.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Epic.OnlineServices;
using Epic.OnlineServices.Connect;
using UnityEngine;

namespace HopSlash
{
	public sealed partial class EosRoomService : ICancelableRoomConnection, IMultiplayerScoreService, ILobbySettingsService, IMultiplayerMatchTimingService,
		ILobbyRoomService, IRoomService, IDisposable, IMultiplayerSpectatorService, IMultiplayerMatchEndService, IMultiplayerFailureSpectatorService
	{
		/// <summary>
		/// True only while a logged-in user and a platform handle exist and the service is not
		/// disposed.
		/// </summary>
		public bool Connected => user != null && platform != null && !disposed;
		public RoomListing Current { get; private set; }
		public event Action Changed;

		/// <summary>
		/// Lets EOS calls be chained without separate checks: any result other than Success throws
		/// InvalidOperationException naming the action and the EOS result.
		/// </summary>
		static void Require(Result result, string action)
		{
			if (result != Result.Success) throw new InvalidOperationException($"{action}に失敗しました（EOS: {result}）");
		}

		/// <summary>
		/// Returns "" when CoverArt has no texture for path. Avatars are 64x64; covers use
		/// CoverWidth x CoverHeight.
		/// </summary>
		string StoreMedia(string path, bool avatar)
		{
			var source = CoverArt.Get(path); if (!source) return "";
			int w = avatar ? 64 : CoverWidth, h = avatar ? 64 : CoverHeight;
			var target = RenderTexture.GetTemporary(w, h, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
			var previous = RenderTexture.active; var prevSrgb = GL.sRGBWrite; Texture2D texture = null;
			try
			{
				float sourceAspect = (float)source.width / source.height, targetAspect = (float)w / h;
				// Center-crops to the target aspect. A 2:1 source into a 1:1 target gives
				// sourceAspect 2 > targetAspect 1, so scale is (0.5, 1) and offset (0.25, 0),
				// which samples the middle half of the width. Narrower sources are cropped top and
				// bottom instead.
				var scale = sourceAspect > targetAspect ? new Vector2(targetAspect / sourceAspect, 1) : new Vector2(1, sourceAspect / targetAspect);
				// Under linear color space, sRGB writes are turned on for the blit into the sRGB
				// render texture; finally restores the earlier value.
				GL.sRGBWrite = QualitySettings.activeColorSpace == ColorSpace.Linear;
				Graphics.Blit(source, target, scale, (Vector2.one - scale) * .5f);
				RenderTexture.active = target;
				texture = new Texture2D(w, h, TextureFormat.RGB24, false);
				texture.ReadPixels(new Rect(0, 0, w, h), 0, 0); texture.Apply();
				var raw = texture.GetRawTextureData();
				// Width and height are prefixed as little-endian 16-bit values, which CacheMedia
				// reads back to rebuild the texture. A width of 300 gives bytes 44 and 1.
				var bytes = new byte[raw.Length + 4]; bytes[0] = (byte)w; bytes[1] = (byte)(w >> 8); bytes[2] = (byte)h; bytes[3] = (byte)(h >> 8);
				Buffer.BlockCopy(raw, 0, bytes, 4, raw.Length);
				// The hash covers both the header and the pixels, so a receiver can check a
				// downloaded buffer against the hash it asked for.
				var hash = Hash(bytes);
				CacheMedia(hash, bytes);
				return hash;
			}
			finally
			{
				if (texture) UnityEngine.Object.Destroy(texture);
				// Runs even when reading fails: it restores the previous render target and sRGB
				// state and returns the temporary texture to Unity's pool.
				RenderTexture.active = previous; GL.sRGBWrite = prevSrgb; RenderTexture.ReleaseTemporary(target);
			}
		}

		/// <summary>
		/// Skips invalid buffers, invalid hashes and hashes that are already cached.
		/// </summary>
		void CacheMedia(string hash, byte[] bytes)
		{
			if (!ValidPreview(bytes) || !ValidHash(hash) || media.ContainsKey(hash)) return;
			int total = media.Values.Sum(value => value.Length);
			// Evicts entries until the cache holds fewer than 128 and the byte total plus the new
			// buffer fits within MaxCachedMediaBytes. It removes the first key the dictionary
			// enumerates that is not in use. If every cached hash is in use, the new buffer is not
			// stored.
			while (media.Count >= 128 || total + bytes.Length > MaxCachedMediaBytes)
			{
				var oldest = media.Keys.FirstOrDefault(k => !IsSharedMedia(k)); if (oldest == null) return;
				total -= media[oldest].Length; media.Remove(oldest);
				// An evicted hash also loses its PNG file and CoverArt's entry for that path; an
				// IOException from the delete is ignored.
				if (mediaPaths.TryGetValue(oldest, out var path)) { CoverArt.Forget(path); try { System.IO.File.Delete(path); } catch (System.IO.IOException) {} mediaPaths.Remove(oldest); }
			}
			// Reads back the little-endian size header written by StoreMedia.
			int width = bytes[0] | bytes[1] << 8, height = bytes[2] | bytes[3] << 8;
			var texture = new Texture2D(width, height, TextureFormat.RGB24, false);
			try
			{
				var raw = new byte[bytes.Length - 4]; Buffer.BlockCopy(bytes, 4, raw, 0, raw.Length);
				texture.LoadRawTextureData(raw); texture.Apply();
				var dir = System.IO.Path.Combine(GameStorage.Root, "Online", "Previews");
				System.IO.Directory.CreateDirectory(dir);
				var file = System.IO.Path.Combine(dir, hash + ".png");
				System.IO.File.WriteAllBytes(file, texture.EncodeToPNG());
				// Both maps are set only after the PNG is written, so an exception while encoding
				// or writing leaves no entry.
				media[hash] = bytes; mediaPaths[hash] = file;
			}
			finally { UnityEngine.Object.Destroy(texture); }
		}

		/// <summary>
		/// Returns null for an invalid hash or one not yet received, so path fields stay null until
		/// the image arrives.
		/// </summary>
		string MediaPath(string hash) => ValidHash(hash) && mediaPaths.TryGetValue(hash, out var path) ? path : null;
		/// <summary>
		/// Resolves a room's hashes to local PNG paths. It runs again after each completed download
		/// so rooms pick up new images.
		/// </summary>
		void ApplyMedia(RoomListing room)
		{
			room.artworkPath = MediaPath(room.coverHash); room.hostAvatarPath = MediaPath(room.hostAvatarHash);
			// A null avatarHashes gives an empty array; unresolved entries stay null at their
			// index, keeping the member order.
			room.avatarPaths = (room.avatarHashes ?? Array.Empty<string>()).Select(MediaPath).ToArray();
		}

		/// <summary>
		/// A hash is in use if it is our own avatar, belongs to the current room or the lobby, or,
		/// only while in neither, to a visible room. This protects entries from eviction and
		/// decides which hashes are served to peers.
		/// </summary>
		bool IsSharedMedia(string hash)
		{
			if (hash == ownAvatar) return true;
			if (Current != null && (hash == Current.coverHash || hash == Current.hostAvatarHash || Current.avatarHashes.Contains(hash))) return true;
			if (Lobby != null && (Lobby.members.Any(m => m.avatarHash == hash) || Lobby.queue.Any(m => m.coverHash == hash))) return true;
			return Current == null && Lobby == null && visibleRooms.Any(r => hash == r.coverHash || hash == r.hostAvatarHash || (r.avatarHashes ?? Array.Empty<string>()).Contains(hash));
		}

		void RequestMedia(string hash, string peer)
		{
			// Skips invalid hashes, empty peers, the local user, hashes that are cached or already
			// downloading, and all requests once MaxTransfers downloads are open.
			if (!ValidHash(hash) || string.IsNullOrEmpty(peer) || peer == user.ToString() || media.ContainsKey(hash) || incoming.ContainsKey(hash) || incoming.Count >= MaxTransfers) return;
			// The same peer and hash pair is asked at most once per 30 seconds, so repeated ticks
			// do not flood a peer that does not answer.
			var request = peer + hash; if (mediaRequests.TryGetValue(request, out var at) && DateTime.UtcNow - at < TimeSpan.FromSeconds(30)) return;
			incoming[hash] = new Incoming { peer = peer, since = DateTime.UtcNow };
			mediaRequests[request] = DateTime.UtcNow;
			// A failed send removes the in-flight entry so a later tick can retry once the
			// throttle allows.
			try { Send(peer, new Message { kind = "media-get", hash = hash }); }
			catch { incoming.Remove(hash); }
		}

		void HandleMedia(string peer, Message message)
		{
			if (!ValidHash(message.hash)) return;
			if (message.kind == "media-get")
			{
				// Only hashes that are cached and in use locally are served.
				if (!IsSharedMedia(message.hash) || !media.TryGetValue(message.hash, out var bytes)) return;
				// Ceiling division: a buffer of 2*ChunkBytes+1 bytes gives 3 chunks, and the last
				// chunk holds 1 byte.
				int count = (bytes.Length + ChunkBytes - 1) / ChunkBytes;
				// A request whose chunks would push the queue past MaxQueuedMediaChunks is refused
				// whole; nothing partial is queued.
				if (outgoing.Count + count > MaxQueuedMediaChunks) return;
				var sent = "send" + peer + message.hash;
				// The "send" prefix keeps these keys apart from request keys in the same map. Each
				// peer gets a given hash at most once per 15 seconds.
				if (mediaRequests.TryGetValue(sent, out var last) && DateTime.UtcNow - last < TimeSpan.FromSeconds(15)) return;
				mediaRequests[sent] = DateTime.UtcNow;
				for (int i = 0; i < count; i++)
					outgoing.Enqueue((peer, new Message { kind = "media-chunk", hash = message.hash, index = i, count = count, data = Convert.ToBase64String(bytes, i * ChunkBytes, Math.Min(ChunkBytes, bytes.Length - i * ChunkBytes)) }));
				return;
			}

			// Accepts a chunk only for a transfer opened with this same peer, with a count of
			// 1..MaxMediaChunks, an index within it and encoded data of at most 856 characters.
			if (!incoming.TryGetValue(message.hash, out var transfer) || transfer.peer != peer || message.count < 1 || message.count > MaxMediaChunks ||
				message.index < 0 || message.index >= message.count || message.data?.Length > 856) return;
			byte[] data;
			try { data = Convert.FromBase64String(message.data ?? ""); } catch (FormatException) { return; }
			// Every chunk except the last must be exactly ChunkBytes long, and the last must be
			// 1..ChunkBytes, so offsets match the sender's slicing.
			if (data.Length < 1 || data.Length > ChunkBytes || (message.index < message.count - 1 && data.Length != ChunkBytes)) return;
			if (transfer.chunks == null) transfer.chunks = new byte[message.count][];
			// The first chunk fixes the count. Chunks with a different count or a repeated index
			// are dropped, so received counts distinct slots.
			if (transfer.chunks.Length != message.count || transfer.chunks[message.index] != null) return;
			transfer.chunks[message.index] = data; transfer.received++;
			if (transfer.received != message.count) return;
			// The transfer is removed before validation, so a bad result is discarded and can be
			// requested again after the throttle.
			incoming.Remove(message.hash);
			int total = transfer.chunks.Sum(chunk => chunk.Length);
			if (total > MaxMediaBytes) return;
			var assembled = new byte[total]; int offset = 0;
			foreach (var chunk in transfer.chunks) { Buffer.BlockCopy(chunk, 0, assembled, offset, chunk.Length); offset += chunk.Length; }
			if (!ValidPreview(assembled) || Hash(assembled) != message.hash) return;
			CacheMedia(message.hash, assembled);
			foreach (var room in discovered) ApplyMedia(room);
			if (Current != null) ApplyMedia(Current);
			ApplyLobbyMedia();
			// Changed fires from TickMedia 0.15 s of unscaled time later; each new completion
			// pushes that time back, so images finishing together raise it once.
			mediaNotifyAt = Time.unscaledTime + .15f;
		}

		void TickMedia()
		{
			// Downloads still open after 60 seconds are dropped, which frees MaxTransfers slots.
			foreach (var stale in incoming.Where(p => DateTime.UtcNow - p.Value.since > TimeSpan.FromSeconds(60)).Select(p => p.Key).ToArray()) incoming.Remove(stale);
			// Throttle entries are pruned only after the map passes 2048 keys, and then only those
			// older than 2 minutes.
			if (mediaRequests.Count > 2048)
				foreach (var old in mediaRequests.Where(p => DateTime.UtcNow - p.Value > TimeSpan.FromMinutes(2)).Select(p => p.Key).ToArray()) mediaRequests.Remove(old);
			// A failed send drops that chunk; the receiver's transfer then expires after 60
			// seconds.
			for (int i = 0; i < 16 && outgoing.Count > 0; i++)
			{
				var item = outgoing.Dequeue();
				try { Send(item.peer, item.value); } catch {}
			}

			// Directory images are requested only outside a room or lobby. Member avatars are
			// requested only for rooms of at most five members, the same limit ReadMemberMedia
			// keeps.
			if (Current == null && Lobby == null)
			{
				foreach (var room in visibleRooms)
				{
					RequestMedia(room.coverHash, room.ownerId); RequestMedia(room.hostAvatarHash, room.ownerId);
					if (room.members <= 5) foreach (var hash in room.avatarHashes) RequestMedia(hash, room.ownerId);
				}
			}
			// memberMedia maps member id to avatar hash, so each avatar is requested from its
			// owner.
			foreach (var pair in memberMedia) RequestMedia(pair.Value, pair.Key);
			if (Lobby != null)
			{
				foreach (var member in Lobby.members) RequestMedia(member.avatarHash, member.id);
				foreach (var song in Lobby.queue) RequestMedia(song.coverHash, song.addedById);
			}
			if (Current != null) { RequestMedia(Current.coverHash, Current.ownerId); RequestMedia(Current.hostAvatarHash, Current.ownerId); }
			if (mediaNotifyAt > 0 && Time.unscaledTime >= mediaNotifyAt) { mediaNotifyAt = 0; Changed?.Invoke(); }
		}

		/// <summary>
		/// Describes Current for searchers: the room as JSON plus the cover, host avatar and
		/// comma-joined member avatar hashes. HS_GATE is added only for private rooms that have a
		/// gate. Current must be non-null.
		/// </summary>
		Dictionary<string, string> RoomAttributes(bool privateRoom)
		{
			var attrs = new Dictionary<string, string>
			{
				["HS_ROOM"] = JsonUtility.ToJson(Current), ["HS_COVER"] = Current.coverHash ?? "",
				["HS_AVATAR"] = Current.hostAvatarHash ?? "", ["HS_MEMBERS"] = string.Join(",", Current.avatarHashes ?? Array.Empty<string>())
			};
			if (privateRoom && gate != null) attrs["HS_GATE"] = JsonUtility.ToJson(gate);
			return attrs;
		}

		/// <summary>
		/// The waited-on task is not cancelled on timeout; its later result is ignored.
		/// </summary>
		static async Task<T> Wait<T>(Task<T> task, int milliseconds = 60000)
		{
			if (await Task.WhenAny(task, Task.Delay(milliseconds)) != task) throw new TimeoutException("接続がタイムアウトしました。通信状態を確認して再試行してください。");
			return await task;
		}

		/// <summary>
		/// Stores the profile even when already connected. Concurrent callers share one ConnectCore
		/// task, which is replaced on the next call once it has completed, including when it
		/// failed.
		/// </summary>
		public Task Connect(MultiplayerProfile value)
		{
			profile = value;
			if (Connected) return Task.CompletedTask;
			if (connecting == null || connecting.IsCompleted) connecting = ConnectCore(value);
			return connecting;
		}

		/// <summary>
		/// Stores the own avatar, then writes HS_AVATAR and HS_NAME as public member attributes in
		/// one modification. The handle is released whether or not a step throws.
		/// </summary>
		async Task PublishMember()
		{
			ownAvatar = StoreMedia(profile.avatarPath, true);
			var modificationOptions = new Epic.OnlineServices.Lobby.UpdateLobbyModificationOptions { LobbyId = actualId, LocalUserId = user };
			Require(lobby.UpdateLobbyModification(ref modificationOptions, out var modification), "プロフィール更新");
			try
			{
				var avatar = new Epic.OnlineServices.Lobby.LobbyModificationAddMemberAttributeOptions { Attribute = new Epic.OnlineServices.Lobby.AttributeData { Key = "HS_AVATAR", Value = new Epic.OnlineServices.Lobby.AttributeDataValue { AsUtf8 = ownAvatar ?? "" } }, Visibility = Epic.OnlineServices.Lobby.LobbyAttributeVisibility.Public };
				Require(modification.AddMemberAttribute(ref avatar), "アイコン更新");
				var name = new Epic.OnlineServices.Lobby.LobbyModificationAddMemberAttributeOptions { Attribute = new Epic.OnlineServices.Lobby.AttributeData { Key = "HS_NAME", Value = new Epic.OnlineServices.Lobby.AttributeDataValue { AsUtf8 = profile.name } }, Visibility = Epic.OnlineServices.Lobby.LobbyAttributeVisibility.Public };
				Require(modification.AddMemberAttribute(ref name), "名前更新");
				var complete = new TaskCompletionSource<Result>();
				var writeOptions = new Epic.OnlineServices.Lobby.UpdateLobbyOptions { LobbyModificationHandle = modification };
				lobby.UpdateLobby(ref writeOptions, null, (ref Epic.OnlineServices.Lobby.UpdateLobbyCallbackInfo i) => complete.TrySetResult(i.ResultCode));
				Require(await Wait(complete.Task), "プロフィール保存");
			}
			finally { modification.Release(); }
		}

		/// <summary>
		/// Rebuilds memberMedia and sets Current.avatarHashes to the first five members' hashes,
		/// using "" where a member has none so positions stay aligned. Current must be non-null.
		/// </summary>
		void ReadMemberMedia(Epic.OnlineServices.Lobby.LobbyDetails details)
		{
			memberMedia.Clear();
			var countOptions = new Epic.OnlineServices.Lobby.LobbyDetailsGetMemberCountOptions();
			uint count = details.GetMemberCount(ref countOptions);
			var orderedAvatars = new List<string>();
			for (uint i = 0; i < count; i++)
			{
				var memberOptions = new Epic.OnlineServices.Lobby.LobbyDetailsGetMemberByIndexOptions { MemberIndex = i };
				var member = details.GetMemberByIndex(ref memberOptions);
				var attributeOptions = new Epic.OnlineServices.Lobby.LobbyDetailsCopyMemberAttributeByKeyOptions { TargetUserId = member, AttrKey = "HS_AVATAR" };
				// A failed copy yields "", and a copy with no string value yields null, which is
				// stored as "" below.
				string hash = details.CopyMemberAttributeByKey(ref attributeOptions, out var attribute) == Result.Success ? attribute?.Data?.Value.AsUtf8?.ToString() : "";
				if (i < 5) orderedAvatars.Add(hash ?? "");
				if (ValidHash(hash)) memberMedia[member.ToString()] = hash;
			}
			Current.avatarHashes = orderedAvatars.ToArray();
			ApplyMedia(Current);
		}

		/// <summary>
		/// These results end the session instead of being retried.
		/// </summary>
		static bool TerminalLoginResult(Result result) =>
			result == Result.InvalidAuth || result == Result.InvalidUser || result == Result.AccessDenied;

		/// <summary>
		/// Makes up to three device-token login attempts, waiting 2 s before the second and 5 s
		/// before the third. renewingLogin stops runs from overlapping.
		/// </summary>
		async Task RenewLogin()
		{
			if (renewingLogin || disposed || platform == null) return;
			renewingLogin = true;
			// Cleared while this run is active. It is set to 15 seconds ahead when every attempt
			// fails without a terminal result, or when an exception escapes.
			renewRetryAt = default(DateTime);
			try
			{
				for (int attempt = 0; attempt < 3 && !disposed && platform != null; attempt++)
				{
					if (attempt > 0) await Task.Delay(attempt == 1 ? 2000 : 5000);
					if (disposed || platform == null) return;

					Result result;
					try
					{
						// Retain a wall-clock backstop so UI operations never remain blocked forever.
						var complete = new TaskCompletionSource<Result>();
						var credential = new Credentials { Type = ExternalCredentialType.DeviceidAccessToken, Token = null };
						var options = new LoginOptions { Credentials = credential, UserLoginInfo = new UserLoginInfo { DisplayName = profile.name } };
						platform.GetConnectInterface().Login(ref options, null, (ref LoginCallbackInfo info) => complete.TrySetResult(info.ResultCode));
						// A 60-second timeout counts as TimedOut, which is not terminal, so the
						// loop tries again.
						result = await Wait(complete.Task);
					}
					catch (TimeoutException) { result = Result.TimedOut; }
					Debug.Log("[HopSlash Online] authentication renewal: " + result);
					if (result == Result.Success) { ConnectionError = ""; return; }
					if (TerminalLoginResult(result))
					{
						ConnectionError = "オンライン認証を更新できませんでした（EOS: " + result + "）。JOINから再接続してください。";
						// Clears the user and all room and lobby state, which makes Connected
						// false, and fails every pending request with the same message.
						user = null; actualId = directoryId = null; Current = null; gate = null; ClearLobbyState();
						foreach (var waiting in pending.Values.ToArray()) waiting.Item2.TrySetException(new InvalidOperationException(ConnectionError));
						Changed?.Invoke();
						return;
					}
					// Retain the login for transient network, service, or refresh failures.
				}
				if (!disposed) renewRetryAt = DateTime.UtcNow.AddSeconds(15);
			}
			catch (Exception exception)
			{
				Debug.LogWarning("[HopSlash Online] authentication renewal failed: " + exception.GetType().Name);
				if (!disposed) renewRetryAt = DateTime.UtcNow.AddSeconds(15);
			}
			finally { renewingLogin = false; }
		}

		/// <summary>
		/// Collects the directory rooms, filters them, sorts them by name ignoring case, fills
		/// media paths and keeps the result in discovered.
		/// </summary>
		public async Task<IReadOnlyList<RoomListing>> Search()
		{
			if (!Connected) throw new InvalidOperationException("オンラインに接続してください。");
			var found = new Dictionary<string, RoomListing>();
			// A single EOS search can return at most 200 results and cannot use MaxResults above 200.
			// Recursively partition by lobby-id prefix when a search page reaches that cap.
			await SearchPartition("", found);
			// found is keyed by lobby id, so a room returned by both a search and its
			// sub-partitions appears once.
			discovered = FilterDirectoryRooms(found.Values)
				.OrderBy(r => r.name, StringComparer.OrdinalIgnoreCase).ToArray();
			foreach (var room in discovered) ApplyMedia(room);
			return discovered;
		}

		/// <summary>
		/// Searches "directory-v1" lobbies with any number of free slots. With a non-empty prefix,
		/// only lobbies whose HS_P&lt;length&gt; attribute equals it are matched.
		/// </summary>
		async Task SearchPartition(string prefix, Dictionary<string, RoomListing> found)
		{
			var searchOptions = new Epic.OnlineServices.Lobby.CreateLobbySearchOptions { MaxResults = 200 };
			Require(lobby.CreateLobbySearch(ref searchOptions, out var search), "部屋検索");
			try
			{
				var key = new Epic.OnlineServices.Lobby.LobbySearchSetParameterOptions { Parameter = new Epic.OnlineServices.Lobby.AttributeData { Key = "HS_KIND", Value = new Epic.OnlineServices.Lobby.AttributeDataValue { AsUtf8 = "directory-v1" } }, ComparisonOp = ComparisonOp.Equal };
				Require(search.SetParameter(ref key), "検索条件");
				var slots = new Epic.OnlineServices.Lobby.LobbySearchSetParameterOptions { Parameter = new Epic.OnlineServices.Lobby.AttributeData { Key = Epic.OnlineServices.Lobby.LobbyInterface.SEARCH_MINSLOTSAVAILABLE, Value = new Epic.OnlineServices.Lobby.AttributeDataValue { AsInt64 = 0 } }, ComparisonOp = ComparisonOp.GreaterThanOrEqual };
				Require(search.SetParameter(ref slots), "空席検索条件");
				if (prefix.Length > 0)
				{
					// For prefix "3a", the search requires HS_P2 == "3a".
					var shard = new Epic.OnlineServices.Lobby.LobbySearchSetParameterOptions { Parameter = new Epic.OnlineServices.Lobby.AttributeData { Key = "HS_P" + prefix.Length, Value = new Epic.OnlineServices.Lobby.AttributeDataValue { AsUtf8 = prefix } }, ComparisonOp = ComparisonOp.Equal };
					Require(search.SetParameter(ref shard), "検索分割");
				}

				var complete = new TaskCompletionSource<Result>();
				var find = new Epic.OnlineServices.Lobby.LobbySearchFindOptions { LocalUserId = user };
				search.Find(ref find, null, (ref Epic.OnlineServices.Lobby.LobbySearchFindCallbackInfo result) => complete.TrySetResult(result.ResultCode));
				Require(await Wait(complete.Task), "部屋一覧取得");

				var countOptions = new Epic.OnlineServices.Lobby.LobbySearchGetSearchResultCountOptions();
				uint total = search.GetSearchResultCount(ref countOptions);
				for (uint i = 0; i < total; i++)
				{
					var searchResult = new Epic.OnlineServices.Lobby.LobbySearchCopySearchResultByIndexOptions { LobbyIndex = i };
					if (search.CopySearchResultByIndex(ref searchResult, out var details) == Result.Success)
					{
						try
						{
							var listing = ReadListing(details);
							// Listings that fail to read or whose id is retired are skipped.
							if (listing != null && !DirectoryRoomRetired(listing.id)) found[listing.id] = listing;
						}
						finally { details.Release(); }
					}
				}
				// A page of 200 may hide more rooms, so the search splits into 16 hex-digit
				// children, with prefixes up to 8 characters long and a 1.1 s pause before each
				// child.
				if (total >= 200 && prefix.Length < 8)
					foreach (char c in "0123456789abcdef")
					{
						await Task.Delay(1100);
						await SearchPartition(prefix + c, found);
					}
			}
			finally { search.Release(); }
		}

		/// <summary>
		/// Returns null when the key is missing or the copy fails.
		/// </summary>
		static string Attribute(Epic.OnlineServices.Lobby.LobbyDetails details, string key)
		{
			var options = new Epic.OnlineServices.Lobby.LobbyDetailsCopyAttributeByKeyOptions { AttrKey = key };
			return details.CopyAttributeByKey(ref options, out var attribute) == Result.Success ? attribute?.Data?.Value.AsUtf8?.ToString() : null;
		}
	}
}
