// Stand-in for the EOS SDK's Lobby interface: lobbies, attributes, members, searches, invites and notices.
using System;
using System.Collections.Generic;
using System.Linq;
using Epic.OnlineServices.Platform;

namespace Epic.OnlineServices.Lobby
{
    /// <summary>
    /// The SDK also has a Joinviapresence level, which this stub lacks, so only public and
    /// invite-only lobbies can exist here.
    /// </summary>
    public enum LobbyPermissionLevel { Publicadvertised, Inviteonly }
    /// <summary>
    /// Only Public exists here, whereas the SDK also offers Private visibility for attributes.
    /// </summary>
    public enum LobbyAttributeVisibility { Public }
    /// <summary>
    /// The SDK's Promoted status is absent, so when an owner leaves a lobby with host migration, no
    /// notice here tells the remaining members who the new owner is.
    /// </summary>
    public enum LobbyMemberStatus { Joined, Left, Disconnected, Kicked, Closed }

    public struct AttributeDataValue
    {
        public long? AsInt64;
        public double? AsDouble;
        public bool? AsBool;
        public Utf8String AsUtf8;
    }

    public struct AttributeData
    {
        public Utf8String Key;
        public AttributeDataValue Value;
    }

    public struct Attribute
    {
        public AttributeData? Data;
        public LobbyAttributeVisibility Visibility;
    }

    public struct CreateLobbyOptions
    {
        public ProductUserId LocalUserId;
        public uint MaxLobbyMembers;
        public LobbyPermissionLevel PermissionLevel;
        public Utf8String BucketId;
        public bool AllowInvites, DisableHostMigration, EnableJoinById, EnableRTCRoom;
    }
    /// <summary>
    /// None of the callback infos here carry a ClientData field. Every method drops the clientData
    /// argument it takes, whereas the SDK hands that value back in the callback info.
    /// </summary>
    public struct CreateLobbyCallbackInfo { public Result ResultCode; public Utf8String LobbyId; }

    public struct DestroyLobbyOptions { public ProductUserId LocalUserId; public Utf8String LobbyId; }
    public struct DestroyLobbyCallbackInfo { public Result ResultCode; public Utf8String LobbyId; }
    public delegate void OnDestroyLobbyCallback(ref DestroyLobbyCallbackInfo data);

    public struct LeaveLobbyOptions { public ProductUserId LocalUserId; public Utf8String LobbyId; }
    public struct LeaveLobbyCallbackInfo { public Result ResultCode; public Utf8String LobbyId; }
    public delegate void OnLeaveLobbyCallback(ref LeaveLobbyCallbackInfo data);

    public struct JoinLobbyOptions { public LobbyDetails LobbyDetailsHandle; public ProductUserId LocalUserId; public bool PresenceEnabled; }
    public struct JoinLobbyCallbackInfo { public Result ResultCode; public Utf8String LobbyId; }

    public struct KickMemberOptions { public Utf8String LobbyId; public ProductUserId LocalUserId, TargetUserId; }
    public struct KickMemberCallbackInfo { public Result ResultCode; public Utf8String LobbyId; }
    public delegate void OnKickMemberCallback(ref KickMemberCallbackInfo data);

    public struct SendInviteOptions { public Utf8String LobbyId; public ProductUserId LocalUserId, TargetUserId; }
    public struct SendInviteCallbackInfo { public Result ResultCode; public Utf8String LobbyId; }
    public delegate void OnSendInviteCallback(ref SendInviteCallbackInfo data);

    public struct UpdateLobbyModificationOptions { public ProductUserId LocalUserId; public Utf8String LobbyId; }
    public struct UpdateLobbyOptions { public LobbyModification LobbyModificationHandle; }
    public struct UpdateLobbyCallbackInfo { public Result ResultCode; public Utf8String LobbyId; }
    public delegate void OnUpdateLobbyCallback(ref UpdateLobbyCallbackInfo data);

    public struct LobbyModificationAddAttributeOptions { public AttributeData Attribute; public LobbyAttributeVisibility Visibility; }
    public struct LobbyModificationAddMemberAttributeOptions { public AttributeData Attribute; public LobbyAttributeVisibility Visibility; }
    public struct LobbyModificationSetMaxMembersOptions { public uint MaxMembers; }

    public struct CopyLobbyDetailsHandleOptions { public Utf8String LobbyId; public ProductUserId LocalUserId; }
    public struct CopyLobbyDetailsHandleByInviteIdOptions { public Utf8String InviteId; }
    public struct LobbyDetailsCopyInfoOptions { }
    /// <summary>
    /// This carries only the id and the owner. The SDK's info also gives fields such as the bucket,
    /// permission level, member limit and free slots.
    /// </summary>
    public struct LobbyDetailsInfo { public Utf8String LobbyId; public ProductUserId LobbyOwnerUserId; }
    public struct LobbyDetailsGetMemberCountOptions { }
    public struct LobbyDetailsGetMemberByIndexOptions { public uint MemberIndex; }
    public struct LobbyDetailsCopyAttributeByKeyOptions { public Utf8String AttrKey; }
    public struct LobbyDetailsCopyMemberAttributeByKeyOptions { public ProductUserId TargetUserId; public Utf8String AttrKey; }

    public struct CreateLobbySearchOptions { public uint MaxResults; }
    public struct LobbySearchSetParameterOptions { public AttributeData Parameter; public ComparisonOp ComparisonOp; }
    public struct LobbySearchFindOptions { public ProductUserId LocalUserId; }
    public struct LobbySearchFindCallbackInfo { public Result ResultCode; }
    public delegate void OnLobbySearchFindCallback(ref LobbySearchFindCallbackInfo data);
    public struct LobbySearchGetSearchResultCountOptions { }
    public struct LobbySearchCopySearchResultByIndexOptions { public uint LobbyIndex; }

    public struct AddNotifyLobbyInviteReceivedOptions { }
    public struct LobbyInviteReceivedCallbackInfo { public Utf8String InviteId; public ProductUserId LocalUserId, TargetUserId; }
    public delegate void OnLobbyInviteReceivedCallback(ref LobbyInviteReceivedCallbackInfo data);

    public struct AddNotifyLobbyMemberStatusReceivedOptions { }
    public struct LobbyMemberStatusReceivedCallbackInfo { public Utf8String LobbyId; public ProductUserId TargetUserId; public LobbyMemberStatus CurrentStatus; }
    public delegate void OnLobbyMemberStatusReceivedCallback(ref LobbyMemberStatusReceivedCallbackInfo data);

    public struct AddNotifyLobbyMemberUpdateReceivedOptions { }
    public struct LobbyMemberUpdateReceivedCallbackInfo { public Utf8String LobbyId; public ProductUserId TargetUserId; }
    public delegate void OnLobbyMemberUpdateReceivedCallback(ref LobbyMemberUpdateReceivedCallbackInfo data);

    public struct AddNotifyLobbyUpdateReceivedOptions { }
    public struct LobbyUpdateReceivedCallbackInfo { public Utf8String LobbyId; }
    public delegate void OnLobbyUpdateReceivedCallback(ref LobbyUpdateReceivedCallbackInfo data);

    public sealed class LobbyInterface
    {
        /// <summary>Search key for the number of free member slots.</summary>
        public const string SEARCH_MINSLOTSAVAILABLE = "minslotsavailable";
        /// <summary>The service's largest lobby and largest search page.</summary>
        internal const uint MaxMembers = 64, MaxResults = 200;
        readonly PlatformInterface platform;
        readonly Dictionary<string, string> invites = new Dictionary<string, string>();
        readonly Dictionary<ulong, OnLobbyInviteReceivedCallback> inviteNotices = new Dictionary<ulong, OnLobbyInviteReceivedCallback>();
        readonly Dictionary<ulong, OnLobbyMemberStatusReceivedCallback> statusNotices = new Dictionary<ulong, OnLobbyMemberStatusReceivedCallback>();
        readonly Dictionary<ulong, OnLobbyMemberUpdateReceivedCallback> memberNotices = new Dictionary<ulong, OnLobbyMemberUpdateReceivedCallback>();
        readonly Dictionary<ulong, OnLobbyUpdateReceivedCallback> lobbyNotices = new Dictionary<ulong, OnLobbyUpdateReceivedCallback>();
        ulong nextNotification;

        internal LobbyInterface(PlatformInterface platform) { this.platform = platform; }

        Store Store => platform.Store;

        /// <summary>Runs a change to one lobby under the folder's lock; the change gives the result code.</summary>
        Result Change(ProductUserId user, Utf8String lobbyId, Func<LobbyRecord, string, Result> change)
        {
            if (!platform.IsUser(user)) return Result.InvalidUser;
            return Store.Locked(() =>
            {
                var lobby = Store.ReadLobby(lobbyId?.ToString());
                return lobby == null ? Result.NotFound : change(lobby, user.ToString());
            });
        }

        public void CreateLobby(ref CreateLobbyOptions options, object clientData, Action<CreateLobbyCallbackInfo> completionDelegate)
        {
            var info = new CreateLobbyCallbackInfo { ResultCode = Result.Success };
            if (!platform.IsUser(options.LocalUserId)) info.ResultCode = Result.InvalidUser;
            else if (options.MaxLobbyMembers < 1 || options.MaxLobbyMembers > MaxMembers) info.ResultCode = Result.InvalidParameters;
            else
            {
                var lobby = new LobbyRecord
                {
                    Id = ProductUserId.NewId(), Owner = platform.User, Bucket = options.BucketId?.ToString(), Permission = options.PermissionLevel,
                    MaxMembers = options.MaxLobbyMembers, AllowInvites = options.AllowInvites, HostMigration = !options.DisableHostMigration
                };
                lobby.Members.Add(new MemberRecord { Id = platform.User });
                Store.Locked(() => { Store.WriteLobby(lobby); return true; });
                info.LobbyId = lobby.Id;
            }
            platform.Later(() => completionDelegate(info));
        }

        public void DestroyLobby(ref DestroyLobbyOptions options, object clientData, OnDestroyLobbyCallback completionDelegate)
        {
            var info = new DestroyLobbyCallbackInfo { LobbyId = options.LobbyId };
            info.ResultCode = Change(options.LocalUserId, options.LobbyId, (lobby, user) =>
            {
                if (lobby.Owner != user) return Result.NoPermission;
                Store.Close(lobby, user);
                return Result.Success;
            });
            platform.Later(() => completionDelegate(ref info));
        }

        public void LeaveLobby(ref LeaveLobbyOptions options, object clientData, OnLeaveLobbyCallback completionDelegate)
        {
            var info = new LeaveLobbyCallbackInfo { LobbyId = options.LobbyId };
            info.ResultCode = Change(options.LocalUserId, options.LobbyId, (lobby, user) =>
            {
                if (lobby.Member(user) == null) return Result.NotFound;
                // Without host migration the lobby ends with its owner.
                if (lobby.Owner == user && (!lobby.HostMigration || lobby.Members.Count == 1)) { Store.Close(lobby, user); return Result.Success; }
                lobby.Members.RemoveAll(m => m.Id == user);
                if (lobby.Owner == user) lobby.Owner = lobby.Members[0].Id;
                Store.WriteLobby(lobby);
                Store.PostMembers(lobby, user, new LobbyEvent { Kind = LobbyEvent.MemberStatus, LobbyId = lobby.Id, Target = user, Status = LobbyMemberStatus.Left });
                return Result.Success;
            });
            platform.Later(() => completionDelegate(ref info));
        }

        /// <summary>An invite-only lobby takes only users the members invited.</summary>
        public void JoinLobby(ref JoinLobbyOptions options, object clientData, Action<JoinLobbyCallbackInfo> completionDelegate)
        {
            var info = new JoinLobbyCallbackInfo { LobbyId = options.LobbyDetailsHandle?.Lobby.Id };
            info.ResultCode = options.LobbyDetailsHandle == null ? Result.InvalidParameters : Change(options.LocalUserId, info.LobbyId, (lobby, user) =>
            {
                if (lobby.Member(user) != null) return Result.Success;
                if (lobby.Permission == LobbyPermissionLevel.Inviteonly && !lobby.Invited.Contains(user)) return Result.NoPermission;
                if (lobby.Members.Count >= lobby.MaxMembers) return Result.LimitExceeded;
                lobby.Invited.Remove(user);
                lobby.Members.Add(new MemberRecord { Id = user });
                Store.WriteLobby(lobby);
                Store.PostMembers(lobby, user, new LobbyEvent { Kind = LobbyEvent.MemberStatus, LobbyId = lobby.Id, Target = user, Status = LobbyMemberStatus.Joined });
                return Result.Success;
            });
            platform.Later(() => completionDelegate(info));
        }

        public void KickMember(ref KickMemberOptions options, object clientData, OnKickMemberCallback completionDelegate)
        {
            var info = new KickMemberCallbackInfo { LobbyId = options.LobbyId };
            string target = options.TargetUserId?.ToString();
            info.ResultCode = Change(options.LocalUserId, options.LobbyId, (lobby, user) =>
            {
                if (lobby.Owner != user) return Result.NoPermission;
                if (target == user || lobby.Member(target) == null) return Result.NotFound;
                lobby.Members.RemoveAll(m => m.Id == target);
                Store.WriteLobby(lobby);
                var notice = new LobbyEvent { Kind = LobbyEvent.MemberStatus, LobbyId = lobby.Id, Target = target, Status = LobbyMemberStatus.Kicked };
                Store.PostMembers(lobby, user, notice);
                Store.Post(target, notice);
                return Result.Success;
            });
            platform.Later(() => completionDelegate(ref info));
        }

        public void SendInvite(ref SendInviteOptions options, object clientData, OnSendInviteCallback completionDelegate)
        {
            var info = new SendInviteCallbackInfo { LobbyId = options.LobbyId };
            string target = options.TargetUserId?.ToString();
            info.ResultCode = !ProductUserId.Valid(target) ? Result.InvalidUser : Change(options.LocalUserId, options.LobbyId, (lobby, user) =>
            {
                if (lobby.Member(user) == null || !lobby.AllowInvites) return Result.NoPermission;
                if (!lobby.Invited.Contains(target)) lobby.Invited.Add(target);
                Store.WriteLobby(lobby);
                Store.Post(target, new LobbyEvent { Kind = LobbyEvent.Invite, LobbyId = lobby.Id, Target = user, InviteId = ProductUserId.NewId() });
                return Result.Success;
            });
            platform.Later(() => completionDelegate(ref info));
        }

        public Result UpdateLobbyModification(ref UpdateLobbyModificationOptions options, out LobbyModification outLobbyModificationHandle)
        {
            outLobbyModificationHandle = null;
            if (!platform.IsUser(options.LocalUserId)) return Result.InvalidUser;
            var lobby = Store.ReadLobby(options.LobbyId?.ToString());
            if (lobby?.Member(platform.User) == null) return Result.NotFound;
            outLobbyModificationHandle = new LobbyModification(lobby.Id, platform.User);
            return Result.Success;
        }

        public void UpdateLobby(ref UpdateLobbyOptions options, object clientData, OnUpdateLobbyCallback completionDelegate)
        {
            var info = Update(options.LobbyModificationHandle);
            platform.Later(() => completionDelegate(ref info));
        }

        public void UpdateLobby(ref UpdateLobbyOptions options, object clientData, Action<UpdateLobbyCallbackInfo> completionDelegate)
        {
            var info = Update(options.LobbyModificationHandle);
            platform.Later(() => completionDelegate(info));
        }

        /// <summary>Only the owner changes the lobby itself; each member changes its own attributes.</summary>
        UpdateLobbyCallbackInfo Update(LobbyModification change)
        {
            var info = new UpdateLobbyCallbackInfo { LobbyId = change?.LobbyId };
            if (change == null || change.Released) { info.ResultCode = Result.InvalidParameters; return info; }
            info.ResultCode = Change(ProductUserId.FromString(change.User), change.LobbyId, (lobby, user) =>
            {
                var member = lobby.Member(user);
                if (member == null) return Result.NotFound;
                bool lobbyChanged = change.Attributes.Count > 0 || change.MaxMembers.HasValue;
                if (lobbyChanged && lobby.Owner != user) return Result.NoPermission;
                if (change.MaxMembers is uint limit && (limit < lobby.Members.Count || limit < 1 || limit > MaxMembers)) return Result.InvalidParameters;
                foreach (var pair in change.Attributes) lobby.Attributes[pair.Key] = pair.Value;
                foreach (var pair in change.MemberAttributes) member.Attributes[pair.Key] = pair.Value;
                if (change.MaxMembers is uint max) lobby.MaxMembers = max;
                Store.WriteLobby(lobby);
                if (lobbyChanged) Store.PostMembers(lobby, user, new LobbyEvent { Kind = LobbyEvent.LobbyUpdate, LobbyId = lobby.Id });
                if (change.MemberAttributes.Count > 0) Store.PostMembers(lobby, user, new LobbyEvent { Kind = LobbyEvent.MemberUpdate, LobbyId = lobby.Id, Target = user });
                return Result.Success;
            });
            return info;
        }

        /// <summary>Details of a lobby this user belongs to; NotFound once it ended or the user left.</summary>
        public Result CopyLobbyDetailsHandle(ref CopyLobbyDetailsHandleOptions options, out LobbyDetails outLobbyDetailsHandle)
        {
            outLobbyDetailsHandle = null;
            if (!platform.IsUser(options.LocalUserId)) return Result.InvalidUser;
            var lobby = Store.ReadLobby(options.LobbyId?.ToString());
            // Members whose clients went silent are disconnected (and an owner's lobby closes) first.
            var silent = lobby?.Members.Where(m => !Store.Online(m.Id)).ToList();
            // The SDK's copy reads only state the client already holds and changes nothing, unlike
            // this step, which can remove members or close the lobby before the handle is made.
            if (silent?.Count > 0) { foreach (var member in silent) Store.Drop(member.Id); lobby = Store.ReadLobby(lobby.Id); }
            if (lobby?.Member(platform.User) == null) return Result.NotFound;
            outLobbyDetailsHandle = new LobbyDetails(lobby);
            return Result.Success;
        }

        public Result CopyLobbyDetailsHandleByInviteId(ref CopyLobbyDetailsHandleByInviteIdOptions options, out LobbyDetails outLobbyDetailsHandle)
        {
            outLobbyDetailsHandle = null;
            if (!invites.TryGetValue(options.InviteId?.ToString() ?? "", out string id)) return Result.NotFound;
            var lobby = Store.ReadLobby(id);
            if (lobby == null) return Result.NotFound;
            outLobbyDetailsHandle = new LobbyDetails(lobby);
            return Result.Success;
        }

        public Result CreateLobbySearch(ref CreateLobbySearchOptions options, out LobbySearch outLobbySearchHandle)
        {
            outLobbySearchHandle = null;
            if (options.MaxResults < 1 || options.MaxResults > MaxResults) return Result.InvalidParameters;
            outLobbySearchHandle = new LobbySearch(platform, options.MaxResults);
            return Result.Success;
        }

        public ulong AddNotifyLobbyInviteReceived(ref AddNotifyLobbyInviteReceivedOptions options, object clientData, OnLobbyInviteReceivedCallback notificationFn)
        { inviteNotices[++nextNotification] = notificationFn; return nextNotification; }
        public ulong AddNotifyLobbyMemberStatusReceived(ref AddNotifyLobbyMemberStatusReceivedOptions options, object clientData, OnLobbyMemberStatusReceivedCallback notificationFn)
        { statusNotices[++nextNotification] = notificationFn; return nextNotification; }
        public ulong AddNotifyLobbyMemberUpdateReceived(ref AddNotifyLobbyMemberUpdateReceivedOptions options, object clientData, OnLobbyMemberUpdateReceivedCallback notificationFn)
        { memberNotices[++nextNotification] = notificationFn; return nextNotification; }
        public ulong AddNotifyLobbyUpdateReceived(ref AddNotifyLobbyUpdateReceivedOptions options, object clientData, OnLobbyUpdateReceivedCallback notificationFn)
        { lobbyNotices[++nextNotification] = notificationFn; return nextNotification; }
        public void RemoveNotifyLobbyInviteReceived(ulong inId) => inviteNotices.Remove(inId);
        public void RemoveNotifyLobbyMemberStatusReceived(ulong inId) => statusNotices.Remove(inId);
        public void RemoveNotifyLobbyMemberUpdateReceived(ulong inId) => memberNotices.Remove(inId);
        public void RemoveNotifyLobbyUpdateReceived(ulong inId) => lobbyNotices.Remove(inId);

        /// <summary>Delivers the notices that arrived for the signed-in user.</summary>
        internal void Tick()
        {
            if (platform.User == null) return;
            var local = ProductUserId.FromString(platform.User);
            foreach (var notice in Store.TakeNotices(platform.User))
            {
                var target = ProductUserId.FromString(notice.Target);
                switch (notice.Kind)
                {
                    case LobbyEvent.Invite:
                        invites[notice.InviteId] = notice.LobbyId;
                        foreach (var notify in inviteNotices.Values.ToArray())
                        { var info = new LobbyInviteReceivedCallbackInfo { InviteId = notice.InviteId, LocalUserId = local, TargetUserId = target }; notify(ref info); }
                        break;
                    case LobbyEvent.MemberStatus:
                        foreach (var notify in statusNotices.Values.ToArray())
                        { var info = new LobbyMemberStatusReceivedCallbackInfo { LobbyId = notice.LobbyId, TargetUserId = target, CurrentStatus = notice.Status }; notify(ref info); }
                        break;
                    case LobbyEvent.MemberUpdate:
                        foreach (var notify in memberNotices.Values.ToArray())
                        { var info = new LobbyMemberUpdateReceivedCallbackInfo { LobbyId = notice.LobbyId, TargetUserId = target }; notify(ref info); }
                        break;
                    case LobbyEvent.LobbyUpdate:
                        foreach (var notify in lobbyNotices.Values.ToArray())
                        { var info = new LobbyUpdateReceivedCallbackInfo { LobbyId = notice.LobbyId }; notify(ref info); }
                        break;
                }
            }
        }
    }

    /// <summary>Changes collected for one UpdateLobby call.</summary>
    public sealed class LobbyModification
    {
        internal readonly string LobbyId, User;
        internal readonly Dictionary<string, AttributeRecord> Attributes = new Dictionary<string, AttributeRecord>();
        internal readonly Dictionary<string, AttributeRecord> MemberAttributes = new Dictionary<string, AttributeRecord>();
        internal uint? MaxMembers;
        internal bool Released;

        internal LobbyModification(string lobbyId, string user) { LobbyId = lobbyId; User = user; }

        static bool Valid(AttributeData data) => !string.IsNullOrEmpty(data.Key?.ToString())
            && (data.Value.AsInt64.HasValue ? 1 : 0) + (data.Value.AsDouble.HasValue ? 1 : 0) + (data.Value.AsBool.HasValue ? 1 : 0) + (data.Value.AsUtf8 != null ? 1 : 0) == 1;

        public Result AddAttribute(ref LobbyModificationAddAttributeOptions options)
        {
            if (!Valid(options.Attribute)) return Result.InvalidParameters;
            Attributes[options.Attribute.Key.ToString()] = AttributeRecord.From(options.Attribute.Value);
            return Result.Success;
        }

        public Result AddMemberAttribute(ref LobbyModificationAddMemberAttributeOptions options)
        {
            if (!Valid(options.Attribute)) return Result.InvalidParameters;
            MemberAttributes[options.Attribute.Key.ToString()] = AttributeRecord.From(options.Attribute.Value);
            return Result.Success;
        }

        public Result SetMaxMembers(ref LobbyModificationSetMaxMembersOptions options)
        {
            MaxMembers = options.MaxMembers;
            return Result.Success;
        }

        public void Release() => Released = true;
    }

    /// <summary>A copy of a lobby's state as it was when the handle was made.</summary>
    public sealed class LobbyDetails
    {
        internal readonly LobbyRecord Lobby;

        internal LobbyDetails(LobbyRecord lobby) { Lobby = lobby; }

        public Result CopyInfo(ref LobbyDetailsCopyInfoOptions options, out LobbyDetailsInfo? outLobbyDetailsInfo)
        {
            outLobbyDetailsInfo = new LobbyDetailsInfo { LobbyId = Lobby.Id, LobbyOwnerUserId = ProductUserId.FromString(Lobby.Owner) };
            return Result.Success;
        }

        public uint GetMemberCount(ref LobbyDetailsGetMemberCountOptions options) => (uint)Lobby.Members.Count;

        public ProductUserId GetMemberByIndex(ref LobbyDetailsGetMemberByIndexOptions options) =>
            options.MemberIndex < Lobby.Members.Count ? ProductUserId.FromString(Lobby.Members[(int)options.MemberIndex].Id) : null;

        public Result CopyAttributeByKey(ref LobbyDetailsCopyAttributeByKeyOptions options, out Attribute? outAttribute)
        {
            string key = options.AttrKey?.ToString() ?? "";
            outAttribute = Lobby.Attributes.TryGetValue(key, out var value) ? value.ToAttribute(key) : null;
            return outAttribute.HasValue ? Result.Success : Result.NotFound;
        }

        public Result CopyMemberAttributeByKey(ref LobbyDetailsCopyMemberAttributeByKeyOptions options, out Attribute? outAttribute)
        {
            string key = options.AttrKey?.ToString() ?? "";
            var member = Lobby.Member(options.TargetUserId?.ToString());
            outAttribute = member != null && member.Attributes.TryGetValue(key, out var value) ? value.ToAttribute(key) : null;
            return outAttribute.HasValue ? Result.Success : Result.NotFound;
        }

        /// <summary>
        /// This does nothing in the stub. In the SDK, Release frees the handle, and the handle must
        /// not be used afterwards.
        /// </summary>
        public void Release() { }
    }

    /// <summary>Finds public lobbies whose attributes meet every parameter.</summary>
    public sealed class LobbySearch
    {
        readonly PlatformInterface platform;
        readonly uint maxResults;
        readonly List<LobbySearchSetParameterOptions> parameters = new List<LobbySearchSetParameterOptions>();
        List<LobbyRecord> results = new List<LobbyRecord>();

        internal LobbySearch(PlatformInterface platform, uint maxResults) { this.platform = platform; this.maxResults = maxResults; }

        public Result SetParameter(ref LobbySearchSetParameterOptions options)
        {
            if (string.IsNullOrEmpty(options.Parameter.Key?.ToString())) return Result.InvalidParameters;
            parameters.Add(options);
            return Result.Success;
        }

        public void Find(ref LobbySearchFindOptions options, object clientData, OnLobbySearchFindCallback completionDelegate)
        {
            var info = new LobbySearchFindCallbackInfo { ResultCode = Result.Success };
            if (!platform.IsUser(options.LocalUserId)) info.ResultCode = Result.InvalidUser;
            else
            {
                var found = new List<LobbyRecord>();
                foreach (var lobby in platform.Store.Lobbies().Where(l => l.Permission == LobbyPermissionLevel.Publicadvertised && parameters.All(p => Matches(l, p))))
                {
                    // A lobby whose owner's client went silent is closed rather than listed.
                    if (!platform.Store.Online(lobby.Owner)) { platform.Store.Drop(lobby.Owner); continue; }
                    if (found.Count < maxResults) found.Add(lobby);
                }
                results = found;
            }
            platform.Later(() => completionDelegate(ref info));
        }

        static bool Matches(LobbyRecord lobby, LobbySearchSetParameterOptions parameter)
        {
            string key = parameter.Parameter.Key.ToString();
            var wanted = parameter.Parameter.Value;
            int order;
            if (key == LobbyInterface.SEARCH_MINSLOTSAVAILABLE)
                order = ((long)lobby.MaxMembers - lobby.Members.Count).CompareTo(wanted.AsInt64 ?? 0);
            else if (!lobby.Attributes.TryGetValue(key, out var value)) return false;
            else if (wanted.AsUtf8 != null) { if (value.Text == null) return false; order = string.CompareOrdinal(value.Text, wanted.AsUtf8.ToString()); }
            else if (wanted.AsInt64.HasValue) { if (!value.Int64.HasValue) return false; order = value.Int64.Value.CompareTo(wanted.AsInt64.Value); }
            else if (wanted.AsDouble.HasValue) { if (!value.Double.HasValue) return false; order = value.Double.Value.CompareTo(wanted.AsDouble.Value); }
            else if (wanted.AsBool.HasValue) order = value.Bool == wanted.AsBool ? 0 : -1;
            else return false;
            // Every operator other than Equal is treated here as greater-or-equal. The SDK gives
            // each ComparisonOp its own meaning, such as NotEqual, LessThan and the set operators.
            return parameter.ComparisonOp == ComparisonOp.Equal ? order == 0 : order >= 0;
        }

        public uint GetSearchResultCount(ref LobbySearchGetSearchResultCountOptions options) => (uint)results.Count;

        public Result CopySearchResultByIndex(ref LobbySearchCopySearchResultByIndexOptions options, out LobbyDetails outLobbyDetailsHandle)
        {
            outLobbyDetailsHandle = options.LobbyIndex < results.Count ? new LobbyDetails(results[(int)options.LobbyIndex]) : null;
            return outLobbyDetailsHandle != null ? Result.Success : Result.NotFound;
        }

        /// <summary>
        /// This does nothing in the stub, whereas in the SDK it frees the search handle.
        /// </summary>
        public void Release() { }
    }
}
