/*
 * Keeps the local player in step with an EOS lobby: it exchanges match scores over P2P, keeps the
 * roster and settings current, and tears the room down when it is lost. On each gameplay tick,
 * score packets are drained first. Every 0.2 s pending scores are then flushed: a guest sends its
 * row to the owner, and the owner applies all rows and relays them to each other member through a
 * per-member queue. The host rebuilds the roster from native lobby details and drops kicked or
 * unapproved entries. Settings, actions and kicks change the snapshot, bump its revision, then
 * re-sync the listing and broadcast it; guest actions travel to the owner as chunked blobs.
 */
using Epic.OnlineServices;
using Epic.OnlineServices.Ecom;
using Epic.OnlineServices.Lobby;
using Epic.OnlineServices.P2P;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using UnityEngine;

namespace HopSlash {
    public sealed partial class EosRoomService : ICancelableRoomConnection, IMultiplayerScoreService, ILobbySettingsService, IMultiplayerMatchTimingService, ILobbyRoomService, IRoomService, IDisposable, IMultiplayerSpectatorService, IMultiplayerMatchEndService, IMultiplayerFailureSpectatorService {
        /// <summary>
        /// Runs on every gameplay tick, but only the packet drain happens each time. The score
        /// flush and relay below are throttled to one pass per 0.2 s.
        /// </summary>
        public void TickGameplayScores() {
            TickSpectators();
            bool repair=false;
            // Nothing is received or flushed without a connection and a P2P interface. The
            // gameplay round is ensured before any packet is handled.
            if(!Connected||p2p==null&&!repair)return;EnsureGameplayRound();
            // Drains at most 128 packets from channel 3 per tick, so a flood of packets cannot
            // stall a single frame.
            for(int i=0;!repair&&i<128;i++){
                var where=new ReceivePacketOptions{LocalUserId=user,MaxDataSizeBytes=ScorePacketBytes,RequestedChannel=3};
                ProductUserId peerId=null;SocketId socketId=default;byte socketChannel;uint packetLength;
                var result=p2p.ReceivePacket(ref where,out peerId,out socketId,out socketChannel,new ArraySegment<byte>(scorePacket),out packetLength);
                // A non-success result ends the drain for this tick; it also covers the case where
                // no packet is queued.
                if(result!=Result.Success)break;
                // Only packets from this room's socket name that carry a sender ID are handled;
                // all others are read and discarded.
                if(socketId.SocketName==socket.SocketName&&peerId!=null)HandleScorePacket(peerId.ToString(),scorePacket,(int)packetLength);
            }
            // Flushing needs an open lobby with a running match and waits until nextScoreFlush has
            // passed.
            if(Lobby?.match==null||Lobby.closed||DateTime.UtcNow<nextScoreFlush)return;
            var now=DateTime.UtcNow;nextScoreFlush=now.AddSeconds(0.2);
            bool host=Lobby.ownerId==LocalUserId,changed=false;
            var fanouts=new Dictionary<string,MatchPlayerScore>(StringComparer.Ordinal);
            // A guest also resends its last published row once per second (nextLocalRepair) even
            // when nothing is pending, so a lost packet is eventually replaced.
            if(pendingLocalScore!=null||(!host&&publishedLocalScore!=null&&now>=nextLocalRepair)){
                var local=pendingLocalScore??publishedLocalScore;
                // The host queues its own row with the guest rows. A guest clears
                // pendingLocalScore only after SendScorePacket returns; if it throws, the row
                // stays pending and is sent again on the next flush.
                if(host){pendingScores[LocalUserId]=local;pendingLocalScore=null;}
                else{try{SendScorePacket(Lobby.ownerId,SubmitScore,new[]{local});changed|=MatchRules.TryApplyScore(Lobby,LocalUserId,scoreRound,local);publishedLocalScore=MatchRules.Copy(local);pendingLocalScore=null;nextLocalRepair=now.AddSeconds(1);}catch(Exception){}}
            }
            if(host){
                // Only rows that TryApplyScore accepts are fanned out. Rejected rows are discarded
                // when pendingScores is cleared.
                foreach(var row in pendingScores.Values)if(MatchRules.TryApplyScore(Lobby,row.memberId,scoreRound,row)){fanouts[row.memberId]=MatchRules.Copy(row);changed=true;}
                pendingScores.Clear();
                // Once per second the full score table is queued again for every member.
                if(now>=nextScoreRepair){
                    foreach(var row in Lobby.match.players)fanouts[row.memberId]=MatchRules.Copy(row);
                    nextScoreRepair=now.AddSeconds(1);
                }
                foreach(var member in Lobby.members.Where(m=>m.id!=LocalUserId)){
                    // Each member's queue is keyed by player ID, so a newer unsent row for the
                    // same player replaces the older one instead of piling up.
                    if(!scoreRelays.TryGetValue(member.id,out var queue))scoreRelays[member.id]=queue=new Dictionary<string,MatchPlayerScore>(StringComparer.Ordinal);
                    foreach(var row in fanouts.Values)queue[row.memberId]=row;
                    // Rows of players who are not playing stay in the queue but are not sent.
                    // Ordinal ordering gives the same batch layout on every tick.
                    var relay=queue.Values.Where(r=>IsPlayingMember(r.memberId)).OrderBy(r=>r.memberId,StringComparer.Ordinal).ToArray();
                    // Rows that fail to send stay queued and are retried on a later tick.
                    for(int offset=0;offset<relay.Length;offset+=ScoreRowsPerPacket){
                        // Splits the rows into packets of ScoreRowsPerPacket. For example, with 4
                        // rows per packet, 10 rows go out as batches of 4, 4 and 2 at offsets 0, 4
                        // and 8.
                        var batch=relay.Skip(offset).Take(ScoreRowsPerPacket).ToArray();
                        // The first failed batch stops sending to this member for the tick, so
                        // later batches are not tried against a failing peer.
                        try{SendScorePacket(member.id,RelayScores,batch);foreach(var row in batch)queue.Remove(row.memberId);}catch(Exception){break;}
                    }
                }
            }
            // Listeners hear only about scores that were actually applied to the lobby, whether
            // local or relayed.
            if(changed)ScoresChanged?.Invoke();
        }
        /// <summary>
        /// Resetting the three timers to default makes the next tick flush and repair immediately,
        /// since UtcNow is never earlier than default.
        /// </summary>
        private void ClearGameplayScores() { ClearSpectators();pendingScores.Clear();scoreRelays.Clear();pendingLocalScore=publishedLocalScore=null;scoreRound=scoreRoom=null;scoreRoomHash=null;nextScoreFlush=nextScoreRepair=nextLocalRepair=default;ScoresChanged?.Invoke(); }
        /// <summary>
        /// Polls native membership at most every 3 s. Polling is skipped while a room is being
        /// created or a refresh is still running.
        /// </summary>
        private void TickRoomMembership() {
            if(Current==null||Lobby==null||creatingRoom||refreshingMembership||DateTime.UtcNow<membershipCheckAt)return;
            membershipCheckAt=DateTime.UtcNow.AddSeconds(3);
            RefreshMembership();
        }
        /// <summary>
        /// Returns true only when the result ended the current room. Results for any other room, or
        /// results that arrive during creation, are ignored.
        /// </summary>
        private bool ObserveMembershipResult(string room,Result result,string owner,bool localPresent){
            if(Current==null||actualId!=room||creatingRoom)return false;
            // A NotFound lobby, a changed owner, or a local user missing from the member list ends
            // membership. The room is retired only in the first two cases, so a removed member
            // does not retire a room that still exists.
            if(result==Result.NotFound&&Lobby!=null||result==Result.Success&&(owner!=Current.ownerId||!localPresent)){
                EndRoomMembership(room,result==Result.NotFound||owner!=Current.ownerId);
                return true;
            }
            return false;
        }
        /// <summary>
        /// Only the owner announces the closure. Each send is wrapped separately, so one
        /// unreachable member does not stop the others from being told.
        /// </summary>
        private void NotifyRoomClosure() {
            if(Current==null||Lobby==null||Current.ownerId!=LocalUserId)return;
            var m=new Message{kind="lobby-closed",room=actualId};
            foreach(var member in Lobby.members.Where(member=>member.id!=LocalUserId).ToArray())
                try{Send(member.id,m);}catch(Exception){}
        }
        /// <summary>
        /// Cuts off the connection attempt in progress. The old cancel source is completed before
        /// it is replaced, so anything awaiting it wakes; later attempts then see a fresh, unset
        /// source.
        /// </summary>
        private void InvalidateRoomConnection() {
            connectionGeneration++;
            nativeConnectionCanceled.TrySetResult(true);
            nativeConnectionCanceled=new TaskCompletionSource<bool>();
            connecting=null;creatingRoom=false;
            // The waiters are copied and the dictionary cleared before any is canceled, so
            // continuations that run inline find it empty.
            var pending=this.pending.Values.ToArray();this.pending.Clear();
            foreach(var waiter in pending)waiter.Item2.TrySetCanceled();
        }
        private void EndRoomMembership(string room,bool retired) {
            // Only the exact local room still held can be retracted; a newer room is never cleared.
            if(string.IsNullOrEmpty(room)||actualId!=room)return;
            // Directory retirement uses the room ID before any state is cleared.
            if(retired)RetireDirectoryRoom(room);
            // directoryId is captured before it is nulled so its native room can still be cleaned
            // up at the end.
            string directoryRoom=directoryId;directoryId=null;
            InvalidateRoomConnection();
            actualId=null;Current=null;gate=null;membershipCheckAt=default;membershipDirty=false;
            ClearLobbyState();
            Changed?.Invoke();
            // Native cleanup runs last, after listeners have seen the cleared state. The directory
            // room is passed with the second flag set to true.
            CleanupCanceledNativeRoom(room,false);
            if(directoryRoom!=null)CleanupCanceledNativeRoom(directoryRoom,true);
        }
        /// <summary>
        /// Empty when no EOS user is signed in, so comparisons against owner or member IDs simply
        /// fail.
        /// </summary>
        public string LocalUserId=>user?.ToString()??"";
        public LobbySnapshot Lobby{get;private set;}
        /// <summary>
        /// A closed lobby reports no members.
        /// </summary>
        public bool IsLobbyMember(string id)=>Lobby!=null&&!Lobby.closed&&Lobby.members.Any(m=>m.id==id);
        /// <summary>
        /// Builds the host's snapshot at revision 1, with the local player as its only member. Each
        /// queued map is deep-copied through a JSON round trip, then given a fresh ID and the host
        /// as adder; its artwork is stored as a media hash, its path cleared and its mods
        /// normalized. advertisedRevision is set to the starting revision.
        /// </summary>
        private void InitializeLobby(HostRoomSettings settings){Lobby=new LobbySnapshot{roomId=actualId,ownerId=LocalUserId,name=Current.name,startMode=settings.startMode,playerLimit=settings.playerLimit,locked=Current.locked,revision=1,members=new List<LobbyMember>{new LobbyMember{id=LocalUserId,name=profile.name,avatarHash=Current.hostAvatarHash,avatarPath=profile.avatarPath,activityToken=Guid.NewGuid().ToString("N")}}};foreach(var source in settings.queue){var map=JsonUtility.FromJson<RoomMap>(JsonUtility.ToJson(source));map.id=Guid.NewGuid().ToString("N");map.addedById=LocalUserId;map.addedByName=profile.name;map.coverHash=StoreMedia(source.artworkPath,false);map.artworkPath=null;map.mods=ModRules.Normalize(map.mods);Lobby.queue.Add(map);}ApplyLobbyMedia();GameplayLobbyUpdated();advertisedRevision=Lobby.revision;}
        /// <summary>
        /// Returns an empty string when the copy fails, and null when the attribute holds no value;
        /// both then fail the name check and get a fallback name.
        /// </summary>
        private static string MemberAttribute(LobbyDetails details,ProductUserId id,string key){var options=new LobbyDetailsCopyMemberAttributeByKeyOptions{TargetUserId=id,AttrKey=key};if(details.CopyMemberAttributeByKey(ref options,out var attribute)!=Result.Success)return"";return attribute.HasValue?attribute.Value.Data?.Value.AsUtf8?.ToString():null;}
        // Keeps an existing member's activity token when the roster is rebuilt; only new members
        // receive a fresh token.
        internal static LobbyMember MemberForRoster(LobbySnapshot state,string id){
            return state.members.FirstOrDefault(member=>member.id==id)??new LobbyMember{id=id,activityToken=Guid.NewGuid().ToString("N")};
        }
        /// <summary>
        /// Only the owner rebuilds the roster from native details. At most 64 native members are
        /// read.
        /// </summary>
        private void ReadLobbyMembers(LobbyDetails details) {
            if(Lobby==null||Lobby.ownerId!=LocalUserId)return;
            var memberOptions=new LobbyDetailsGetMemberCountOptions();var memberCount=Math.Min(64u,details.GetMemberCount(ref memberOptions));
            var members=new List<LobbyMember>();var nativeIds=new HashSet<string>();
            for(uint i=0;i<memberCount;i++){
                var indexOptions=new LobbyDetailsGetMemberByIndexOptions{MemberIndex=i};var id=details.GetMemberByIndex(ref indexOptions);if(id==null)continue;
                var memberId=id.ToString();nativeIds.Add(memberId);
                // A kicked member may still be listed in the native details; it is not shown again.
                if(kickedAwaitingMembership.Contains(memberId))continue;
                // Members who fail admission are removed natively and left off the roster.
                if(!AdmissionAllowed(memberId)){
                    RemoveUnapprovedMember(memberId,id);continue;
                }
                // Marking the admission as joined means it no longer counts as a pending seat and
                // is cleared once the member leaves.
                if(admissions.TryGetValue(memberId,out var joinedAdmission))joinedAdmission.joined=true;
                // An invalid name is replaced: the local player gets the profile name, and anyone
                // else gets a generic fallback.
                var name=MemberAttribute(details,id,"HS_NAME");if(!string.IsNullOrEmpty(MultiplayerProfile.NameError(name)))name=memberId==LocalUserId?profile.name:"プレイヤー";
                // An existing member object is reused, so the name and avatar set next also change
                // it in the previous roster list.
                var member=MemberForRoster(Lobby,memberId);
                member.name=name;member.avatarHash=MemberAttribute(details,id,"HS_AVATAR");members.Add(member);
            }
            // Native membership is authoritative once a removal invalidates LobbyDetails.
            kickedAwaitingMembership.RemoveWhere(id=>!nativeIds.Contains(id));
            // Admissions whose member has joined and then left are forgotten. Admissions that have
            // not joined yet stay as pending seats.
            foreach(var id in admissions.Where(a=>a.Value.joined&&!nativeIds.Contains(a.Key)).Select(a=>a.Key).ToArray())admissions.Remove(id);
            // The roster counts as changed when its size differs or a new ID appears. For example,
            // replacing member B with C at the same size counts as a change; a rename does not.
            bool rosterChanged=members.Count!=Lobby.members.Count||members.Any(m=>!Lobby.members.Any(old=>old.id==m.id));
            Lobby.members=members;
            // A competition cannot start from a person who has left the lobby.
            if(rosterChanged&&Lobby.match==null)Lobby.startRequested=false;
            MatchRules.ReconcilePlayers(Lobby);GameplayLobbyUpdated();
            // Rate-limit entries for departed members are pruned.
            foreach(var id in actionRates.Keys.Where(k=>!members.Any(m=>m.id==k)).ToArray())actionRates.Remove(id);
            // The revision is bumped on every rebuild, even when nothing changed, and then the
            // roster is published.
            Lobby.revision++;ApplyLobbyMedia();SyncListing();BroadcastLobby();
        }
        /// <summary>
        /// Turns the stored media hashes into local paths for member avatars and map covers.
        /// </summary>
        private void ApplyLobbyMedia() {
            if(Lobby==null)return;
            foreach(var m in Lobby.members)m.avatarPath=MediaPath(m.avatarHash);
            foreach(var map in Lobby.queue)map.artworkPath=MediaPath(map.coverHash);
        }
        /// <summary>
        /// Copies the snapshot into the advertised room listing and schedules the next
        /// advertisement 0.8 s later.
        /// </summary>
        private void SyncListing() {
            if(Current==null||Lobby==null)return;
            Current.members=Lobby.members.Count;
            Current.playing=Lobby.match!=null;
            Current.name=Lobby.name;
            Current.limit=Lobby.playerLimit;
            Current.locked=Lobby.locked;
            Current.startMode=Lobby.startMode;
            Current.songTitle=Lobby.queue.FirstOrDefault()?.title??"";
            // Difficulty is shifted by one before averaging. Maps with difficulties 0 and 2 give
            // (1+3)/2 = 2, and an empty queue gives 0.
            Current.averageDifficulty=Lobby.queue.Count==0?0:(float)Lobby.queue.Average(m=>m.difficulty+1);
            Current.coverHash=Lobby.queue.FirstOrDefault()?.coverHash??"";
            // The listing carries at most five avatar hashes, in roster order.
            Current.avatarHashes=Lobby.members.Take(5).Select(m=>m.avatarHash??"").ToArray();
            ApplyMedia(Current);
            advertiseAt=DateTime.UtcNow.AddSeconds(0.8);
        }

        public async Task UpdateLobbySettings(LobbySettingsUpdate settings){
            // After validation the settings are copied, so later changes by the caller cannot
            // affect the update in progress.
            LobbyRules.ValidateSettings(Lobby,LocalUserId,settings);settings=new LobbySettingsUpdate{name=settings.name,playerLimit=settings.playerLimit,startMode=settings.startMode,changePassword=settings.changePassword,password=settings.password};
            // Only one settings update runs at a time; a concurrent call throws instead of
            // waiting.
            if(lobbySettingsUpdating)throw new InvalidOperationException("ロビー設定を更新しています");
            if(!Connected||lobby==null||user==null||Current==null||string.IsNullOrEmpty(actualId)||Lobby.roomId!=actualId)throw new InvalidOperationException("ロビーへの接続が終了しました");
            int pendingCount=admissions.Count(a=>!a.Value.joined&&a.Value.expires>DateTime.UtcNow);
            // Seats already promised count as taken. With 3 members and 2 unexpired, unjoined
            // admissions, a capacity of 4 is rejected and 5 is accepted.
            if(settings.Capacity<Lobby.members.Count+pendingCount)throw new InvalidOperationException("参加中または参加待ちの人数より小さい上限には変更できません");
            string room=actualId;lobbySettingsUpdating=true;
            try{
                // Without a password change, the current gate is kept as is.
                var nextGate=gate;
                if(settings.changePassword){
                    // The new password gate is applied only after native storage accepts the player limit.
                    var salt=new byte[16];using(var rng=RandomNumberGenerator.Create())rng.GetBytes(salt);
                    // A fresh 16-byte random salt is generated for each new password, and only the
                    // salt and hash are kept.
                    nextGate=new Gate{salt=Convert.ToBase64String(salt),hash=PasswordHash(settings.password,salt)};
                }
                var options=new UpdateLobbyModificationOptions{LobbyId=room,LocalUserId=user};
                Require(lobby.UpdateLobbyModification(ref options,out var modification),"ロビー設定更新");
                try{
                    var maximum=new LobbyModificationSetMaxMembersOptions{MaxMembers=(uint)settings.Capacity};
                    // Of the new settings, only the member limit is written to native lobby
                    // storage.
                    Require(modification.SetMaxMembers(ref maximum),"参加人数の変更");
                    var completion=new TaskCompletionSource<Result>();
                    var update=new UpdateLobbyOptions{LobbyModificationHandle=modification};
                    lobby.UpdateLobby(ref update,null,new OnUpdateLobbyCallback((ref UpdateLobbyCallbackInfo info)=>completion.TrySetResult(info.ResultCode)));
                    // Waits up to 60 s for the native update callback and throws unless it reports
                    // success.
                    Require(await Wait(completion.Task,60000),"ロビー設定更新");
                }finally{modification.Release();modification=null;}
                // The room may have been left or replaced during the await, so nothing is applied
                // to a different room.
                if(disposed||Lobby==null||Current==null||actualId!=room||Lobby.closed){throw new InvalidOperationException("ロビーへの接続が終了しました");}
                // The settings and the new gate take effect locally only after native storage has
                // accepted the limit.
                LobbyRules.ApplySettings(Lobby,LocalUserId,settings);gate=nextGate;
                SyncListing();BroadcastLobby();Changed?.Invoke();
                // Native lobby storage is already correct. A failed attribute/directory publication
                // does not fail the settings operation; it is retried shortly.
                try{await UpdateAttributes(actualId,RoomAttributes(true));await PublishDirectory();advertisedRevision=Lobby.revision;}
                catch{advertiseAt=DateTime.UtcNow.AddSeconds(1);UnityEngine.Debug.LogWarning("[HopSlash Online] lobby settings publication will retry");}
            }finally{lobbySettingsUpdating=false;}
        }

        /// <summary>
        /// Fails unless the local player is in an open lobby.
        /// </summary>
        public async Task Act(LobbyAction action) {
            if(Lobby==null||Current==null||Lobby.closed)throw new InvalidOperationException("ロビーに参加していません");
            if(action.kind=="add"){
                LobbyRules.ValidateMap(action.map);
                // An added map's artwork is stored locally and sent only as a hash.
                action.map.coverHash=StoreMedia(action.map.artworkPath,false);
                action.map.artworkPath=null;
            }
            // The owner applies its own actions at once; a guest has to ask the owner.
            if(Lobby.ownerId==LocalUserId){ApplyAction(LocalUserId,action);return;}
            // A fresh request ID matches the owner's acknowledgement to this call. The waiter and
            // any acknowledgement are removed in finally, even after a timeout or throw.
            string request=Guid.NewGuid().ToString("N");var waiter=new TaskCompletionSource<bool>();lobbyPending[request]=waiter;
            try{QueueLobbyBlob(Lobby.ownerId,"lobby-action",request,JsonUtility.ToJson(action));await Wait(waiter.Task,60000);}finally{lobbyPending.Remove(request);lobbyAcknowledged.Remove(request);}
        }
        public async Task KickMember(string memberId) {
            // The app-level check runs first; host rights are then confirmed natively.
            LobbyRules.ValidateKick(Lobby,LocalUserId,memberId);
            if(!Connected||lobby==null||user==null||Current==null||string.IsNullOrEmpty(actualId)||Lobby.roomId!=actualId||Current.id!=actualId)
                throw new InvalidOperationException("ロビーへの接続が終了しました");
            string room=actualId;ProductUserId target=null;
            // Resolve host rights and the exact target handle from EOS details, never only from
            // the app-level state.
            var options=new Epic.OnlineServices.Lobby.CopyLobbyDetailsHandleOptions{LocalUserId=user,LobbyId=room};
            Require(lobby.CopyLobbyDetailsHandle(ref options,out var details),"ロビーの参加者確認");
            try {
                var infoOptions=new Epic.OnlineServices.Lobby.LobbyDetailsCopyInfoOptions();
                Require(details.CopyInfo(ref infoOptions,out var info),"ロビーのホスト確認");
                if(!info.HasValue||info.Value.LobbyOwnerUserId?.ToString()!=LocalUserId)throw new InvalidOperationException("KICKはホストのみ操作できます");
                var memberOptions=new Epic.OnlineServices.Lobby.LobbyDetailsGetMemberCountOptions();
                var members=details.GetMemberCount(ref memberOptions);
                // A lobby reporting more than 64 members is treated as unreadable, and no kick is
                // attempted.
                if(members>64)throw new InvalidOperationException("ロビーの参加者情報を確認できません");
                for(uint i=0;i<members;i++){
                    var indexed=new Epic.OnlineServices.Lobby.LobbyDetailsGetMemberByIndexOptions{MemberIndex=i};
                    var candidate=details.GetMemberByIndex(ref indexed);
                    if(candidate?.ToString()==memberId){target=candidate;break;}
                }
                // The kick needs the native handle of a member still present.
                if(target==null)throw new InvalidOperationException("参加者はすでにロビーから退出しています");
            } finally { details.Release(); }
            var done=new TaskCompletionSource<Result>();
            var kickOptions=new Epic.OnlineServices.Lobby.KickMemberOptions{LobbyId=room,LocalUserId=user,TargetUserId=target};
            lobby.KickMember(ref kickOptions,null,new Epic.OnlineServices.Lobby.OnKickMemberCallback((ref Epic.OnlineServices.Lobby.KickMemberCallbackInfo info)=>done.TrySetResult(info.ResultCode)));
            Require(await Wait(done.Task,60000),"参加者のKICK");
            // If the room changed while the kick was in flight, the local snapshot is left alone.
            if(disposed||Lobby==null||Lobby.closed||actualId!=room||Lobby.roomId!=room)return;
            // Keeps the kicked member from reappearing in ReadLobbyMembers until native details
            // stop listing them.
            kickedAwaitingMembership.Add(memberId);
            Lobby.members.RemoveAll(m=>m.id==memberId);
            if(Lobby.match==null)Lobby.startRequested=false;
            MatchRules.ReconcilePlayers(Lobby);GameplayLobbyUpdated();
            Lobby.revision++;actionRates.Remove(memberId);memberMedia.Remove(memberId);
            // Queued messages and reassembly buffers of the removed member are dropped.
            var keep=lobbyOutgoing.Where(item=>item.Item1!=memberId).ToArray();lobbyOutgoing.Clear();foreach(var item in keep)lobbyOutgoing.Enqueue(item);
            foreach(var entry in lobbyIncoming.Where(p=>p.Value.peer==memberId).Select(p=>p.Key).ToArray())lobbyIncoming.Remove(entry);
            // The awaited refresh confirms the removal against native membership.
            ApplyLobbyMedia();SyncListing();BroadcastLobby();Changed?.Invoke();await RefreshMembership();
        }
        private void ApplyAction(string peer,LobbyAction action) {
            // Start and status changes are refused while a settings update is in flight.
            if(lobbySettingsUpdating&&(action.kind=="start"||action.kind=="status"))throw new InvalidOperationException("ロビー設定を更新しています");
            // A player cannot mark ready to play while the map queue is empty; spectating or
            // un-readying is still allowed.
            if(action.kind=="status"&&action.ready&&!action.spectating&&Lobby.queue.Count==0)throw new InvalidOperationException("マップを追加してください");
            // The round ID is captured before applying, so a round started by this action can be
            // detected.
            string before=Lobby.match?.roundId;LobbyRules.Apply(Lobby,peer,action);
            // Activity updates only broadcast; they skip gameplay, media and listing updates.
            if(action.kind=="activity") { BroadcastLobby();Changed?.Invoke();return; }
            // A newly started round begins in the preparing state with no start time yet.
            if(Lobby.match!=null&&Lobby.match.roundId!=before){Lobby.match.preparing=true;Lobby.match.startUtcMs=0;}
            GameplayLobbyUpdated();
            ApplyLobbyMedia();SyncListing();BroadcastLobby();Changed?.Invoke();
        }
        private void QueueLobbyBlob(string peer,string kind,string request,string json) {
            byte[] bytes=Encoding.UTF8.GetBytes(json);
            // Lobby actions are limited to 8192 bytes; other kinds are limited only by
            // MaxLobbyBytes.
            if(bytes.Length>MaxLobbyBytes||(kind=="lobby-action"&&bytes.Length>8192))throw new InvalidOperationException("ロビーの送信データが長すぎます");
            // The chunk count rounds up. For example, 2500 bytes with a chunk size of 1000 give 3
            // chunks of 1000, 1000 and 500. Every chunk carries the same payload hash, plus its
            // index and the count for reassembly.
            string hash=Hash(bytes);int count=(bytes.Length+LobbyChunkSize-1)/LobbyChunkSize;
            // Reject the new request rather than evicting lobby control data already queued.
            if(lobbyOutgoing.Count+count>40000)throw new InvalidOperationException("ロビーの通信が混み合っています。少し待って再試行してください");
            // All chunks are queued for one peer at once, each as a Base64 slice of its byte
            // range.
            for(int i=0;i<count;i++)lobbyOutgoing.Enqueue((peer,new Message{kind=kind,room=actualId,request=request,hash=hash,index=i,count=count,data=Convert.ToBase64String(bytes,i*LobbyChunkSize,Math.Min(LobbyChunkSize,bytes.Length-i*LobbyChunkSize))}));
        }
    }
}
