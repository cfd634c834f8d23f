/*
 * Defines the serializable lobby state exchanged as JSON and the rules that change it. LobbyRules
 * checks a sender's request against a LobbySnapshot and throws InvalidOperationException with a
 * user-facing message on any violation. Otherwise it mutates the snapshot in place and increments
 * its revision. Apply dispatches on the action's kind string for queue, chat, readiness, start,
 * return and activity changes. Queue changes cancel a pending start, and in AllReady mode a round
 * begins on its own once every player is ready.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace HopSlash
{
    [Serializable]
    public sealed class LobbyMember
    {
        public string id;
        public string name;
        public string avatarHash;
        /// <summary>
        /// NonSerialized leaves this field out of the serialized form, so it is not carried in
        /// exchanged snapshots.
        /// </summary>
        [NonSerialized]
        public string avatarPath;
        public bool ready;
        public bool spectating;
        public LobbyActivity activity;
        public string activityToken;
        /// <summary>
        /// Highest activity sequence accepted so far; the activity action ignores any sequence at
        /// or below it.
        /// </summary>
        public long activitySequence;
    }

    [Serializable]
    public sealed class LobbyChat
    {
        public string id;
        public string memberId;
        public string name;
        public string text;
        public long utc;
    }

    [Serializable]
    public sealed class LobbySnapshot
    {
        public string roomId;
        public string ownerId;
        public string name;
        public RoomStartMode startMode;
        /// <summary>
        /// Incremented by LobbyRules after successful changes, including activity updates.
        /// </summary>
        public long revision;
        public List<LobbyMember> members = new List<LobbyMember>();
        public List<RoomMap> queue = new List<RoomMap>();
        public List<LobbyChat> chat = new List<LobbyChat>();
        public bool startRequested;
        public bool closed;
        public bool locked;
        public int playerLimit;
        public MatchSnapshot match;
        public MatchSnapshot completedFailure;
        /// <summary>
        /// Orders the host first, then names by a case-sensitive Japanese culture comparison, then
        /// ids ordinally, so members with equal names still get a fixed order.
        /// </summary>
        public IEnumerable<LobbyMember> SortedMembers => members
            .OrderBy(m => m.id == ownerId ? 0 : 1)
            .ThenBy(m => m.name, StringComparer.Create(CultureInfo.GetCultureInfo("ja-JP"), false))
            .ThenBy(m => m.id, StringComparer.Ordinal);
        /// <summary>
        /// False when everyone is spectating, because at least one player is required.
        /// </summary>
        public bool AllReady => members.Any(m => !m.spectating) && members.Where(m => !m.spectating).All(m => m.ready);
        /// <summary>
        /// HostOnly needs only a queued map and a non-spectator. ReadyCheck also needs every
        /// non-host player to be ready, with the host exempt. Any other mode, including AllReady,
        /// never lets the host start; AllReady starts automatically in Apply instead.
        /// </summary>
        public bool CanHostStart => queue.Count > 0
            && !closed
            && !startRequested
            && match == null
            && members.Any(m => !m.spectating)
            && startMode switch
            {
                RoomStartMode.HostOnly => true,
                RoomStartMode.ReadyCheck => members.Where(m => !m.spectating && m.id != ownerId).All(m => m.ready),
                _ => false
            };
    }

    [Serializable]
    public sealed class LobbyAction
    {
        public string kind;
        public string mapId;
        public string text;
        public RoomMap map;
        public int difficulty;
        public PlayMods mods;
        public bool ready;
        public bool spectating;
        public string roomId;
        public string activityToken;
        public LobbyActivity activity;
        public long activitySequence;
    }

    public sealed class LobbySettingsUpdate
    {
        public string name;
        public int playerLimit;
        public RoomStartMode startMode;
        public string password = "";
        public bool changePassword;
        /// <summary>
        /// Zero means no explicit limit and is treated as 64 for the member-count check.
        /// </summary>
        public int Capacity => playerLimit == 0 ? 64 : playerLimit;
    }

    public static class LobbyRules
    {
        public const int MaxMaps = 32;
        public const int MaxChat = 100;
        public const int MaxChatLength = 280;

        /// <summary>
        /// Checks run in order and the first failure throws: membership, host, not in play, then
        /// name, limit, capacity, start mode and password.
        /// </summary>
        public static void ValidateSettings(LobbySnapshot lobby, string sender, LobbySettingsUpdate settings)
        {
            if (lobby == null || lobby.closed || lobby.members == null || !lobby.members.Any(m => m.id == sender))
                throw new InvalidOperationException("ロビーに参加していません");
            if (lobby.ownerId != sender)
                throw new InvalidOperationException("ロビー設定はホストのみ変更できます");
            if (lobby.startRequested || lobby.match != null)
                throw new InvalidOperationException("プレイ中はロビー設定を変更できません");
            // Name length is counted in text elements after trimming, so a combined character
            // sequence counts once. Control characters are rejected anywhere, even in the
            // untrimmed ends.
            if (settings == null || string.IsNullOrWhiteSpace(settings.name)
                || new StringInfo(settings.name.Trim()).LengthInTextElements > 64
                || settings.name.Any(char.IsControl))
                throw new InvalidOperationException("部屋の名前は1〜64文字で入力してください");
            // Accepts 0, or any value from 2 to 64.
            if (settings.playerLimit != 0 && (settings.playerLimit < 2 || settings.playerLimit > 64))
                throw new InvalidOperationException("プレイヤー数は2〜64人、無制限は空欄で指定してください");
            // For example, with 5 members a limit of 4 is rejected, while 0 passes because its
            // capacity is 64.
            if (settings.Capacity < lobby.members.Count)
                throw new InvalidOperationException("参加者の人数より小さい上限には変更できません");
            if (!Enum.IsDefined(typeof(RoomStartMode), settings.startMode))
                throw new InvalidOperationException("開始方法が不正です");
            // Checked only when the password is being changed. Null counts as empty, and an empty
            // password is accepted.
            if (settings.changePassword && !Regex.IsMatch(
                settings.password ?? "", "\\A[a-z0-9]{0,64}\\z"))
                throw new InvalidOperationException("パスワードは数字と小文字の英字で入力してください（64文字以内）");
        }

        /// <summary>
        /// Validation runs first, so a rejected update leaves the snapshot untouched. Only whether
        /// a password is set reaches the snapshot, not its text.
        /// </summary>
        public static void ApplySettings(LobbySnapshot lobby, string sender, LobbySettingsUpdate settings)
        {
            ValidateSettings(lobby, sender, settings);
            lobby.name = settings.name.Trim();
            lobby.playerLimit = settings.playerLimit;
            lobby.startMode = settings.startMode;
            // Without changePassword the lock state is kept; with it, an empty password unlocks
            // the room.
            if (settings.changePassword)
                lobby.locked = !string.IsNullOrEmpty(settings.password);
            lobby.revision++;
        }

        /// <summary>
        /// Accepts only a kick by the host of another current member. This method does not remove
        /// anyone.
        /// </summary>
        public static void ValidateKick(LobbySnapshot lobby, string sender, string memberId)
        {
            if (lobby == null || lobby.closed || string.IsNullOrEmpty(sender)
                || lobby.members == null || !lobby.members.Any(m => m != null && m.id == sender))
                throw new InvalidOperationException("ロビーに参加していません");
            if (lobby.ownerId != sender)
                throw new InvalidOperationException("KICKはホストのみ操作できます");
            if (string.IsNullOrWhiteSpace(memberId))
                throw new InvalidOperationException("退出させる参加者を選択してください");
            if (memberId == sender)
                throw new InvalidOperationException("自分をKICKすることはできません");
            if (!lobby.members.Any(m => m != null && m.id == memberId))
                throw new InvalidOperationException("参加者はすでにロビーから退出しています");
        }

        /// <summary>
        /// The sender must be a current member of an open lobby. Most kinds fall through to the
        /// shared tail, which clears startRequested after queue changes, may auto-start, and
        /// increments the revision. The return and activity kinds can exit early without that tail.
        /// </summary>
        public static void Apply(LobbySnapshot lobby, string sender, LobbyAction action)
        {
            var member = lobby.members.FirstOrDefault(m => m.id == sender);
            if (member == null || lobby.closed) throw new InvalidOperationException("ロビーに参加していません");
            if (action == null) throw new ArgumentException("操作が不正です");
            // Set by queue-changing actions so that a pending start confirmation is cancelled.
            bool reset = false;
            switch (action.kind)
            {
                case "add":
                    if (lobby.startRequested) throw new InvalidOperationException("開始確認中です");
                    if (lobby.queue.Count >= MaxMaps) throw new InvalidOperationException("マップキューは32曲までです");
                    ValidateMap(action.map);
                    // The JSON round trip gives the queue its own RoomMap, detached from the
                    // incoming action, before the id, adder fields and artwork path are
                    // overwritten.
                    var added = UnityEngine.JsonUtility.FromJson<RoomMap>(
                        UnityEngine.JsonUtility.ToJson(action.map));
                    added.mods = ModRules.Normalize(added.mods);
                    added.id = Guid.NewGuid().ToString("N");
                    added.addedById = sender;
                    added.addedByName = member.name;
                    added.artworkPath = null;
                    lobby.queue.Add(added);
                    reset = true;
                    break;
                case "skip":
                    if (lobby.startRequested) throw new InvalidOperationException("開始確認中です");
                    if (lobby.queue.Count == 0) throw new InvalidOperationException("マップキューが空です");
                    // Without a mapId, the head of the queue is skipped. Either way, only the
                    // member who added the map may remove it.
                    int skipIndex = !string.IsNullOrEmpty(action.mapId)
                        ? lobby.queue.FindIndex(m => m.id == action.mapId)
                        : 0;
                    if (skipIndex < 0) throw new InvalidOperationException("マップがありません");
                    if (lobby.queue[skipIndex].addedById != sender)
                        throw new InvalidOperationException("マップを追加した人のみスキップ可能");
                    lobby.queue.RemoveAt(skipIndex);
                    reset = true;
                    break;
                case "complete-preview":
                    if (sender != lobby.ownerId)
                        throw new InvalidOperationException("ホストのみ操作できます");
                    if (lobby.startRequested || lobby.match != null)
                        throw new InvalidOperationException("プレイ中です");
                    if (string.IsNullOrEmpty(action.mapId))
                        throw new InvalidOperationException("終了したマップを指定してください");
                    // Removing nothing is not an error: reset stays false, but the revision still
                    // advances.
                    reset = lobby.queue.RemoveAll(m => m.id == action.mapId) > 0;
                    break;
                case "edit":
                    if (lobby.startRequested) throw new InvalidOperationException("開始確認中です");
                    var edited = lobby.queue.FirstOrDefault(m => m.id == action.mapId);
                    if (edited == null) throw new InvalidOperationException("マップがありません");
                    if (edited.addedById != sender)
                        throw new InvalidOperationException("マップを追加した人のみ編集可能");
                    // The difficulty must be 0..7 and its bit must be set in the map's mask. For
                    // example, a mask of 0b10100 allows only 2 and 4.
                    if (action.difficulty < 0 || action.difficulty > 7
                        || (edited.difficultyMask & (1 << action.difficulty)) == 0)
                        throw new InvalidOperationException("この難易度はありません");
                    edited.difficulty = action.difficulty;
                    edited.mods = ModRules.Normalize(action.mods);
                    reset = true;
                    break;
                case "status":
                    if (lobby.match != null) throw new InvalidOperationException("プレイ中は準備状態を変更できません");
                    member.ready = action.ready;
                    member.spectating = action.spectating;
                    // Spectators are never ready, whatever the request says.
                    if (member.spectating) member.ready = false;
                    break;
                case "chat":
                    // Length is checked after trimming and counted in UTF-16 units, unlike the
                    // room name. The log is capped at MaxChat by dropping the oldest entries.
                    var text = (action.text ?? "").Trim();
                    if (text.Length < 1 || text.Length > MaxChatLength
                        || text.Any(c => char.IsControl(c)))
                        throw new InvalidOperationException("チャットは1〜280文字で入力してください");
                    lobby.chat.Add(new LobbyChat
                    {
                        id = Guid.NewGuid().ToString("N"),
                        memberId = sender,
                        name = member.name,
                        text = text,
                        utc = DateTimeOffset.UtcNow.ToUnixTimeSeconds()
                    });
                    while (lobby.chat.Count > MaxChat) lobby.chat.RemoveAt(0);
                    break;
                case "start":
                    // Only the host can start, and only while CanHostStart holds.
                    if (sender != lobby.ownerId || !lobby.CanHostStart)
                        throw new InvalidOperationException("参加者が全員準備完了になると開始可能");
                    MatchRules.BeginRound(lobby);
                    break;
                case "return":
                    if (sender != lobby.ownerId)
                        throw new InvalidOperationException("ホストのみ操作できます");
                    // A return naming a different map is ignored silently, without changing the
                    // revision.
                    if (!string.IsNullOrEmpty(action.mapId) && lobby.match?.mapId != action.mapId) return;
                    var completed = lobby.match;
                    // When MatchRules.AllFailed holds, a copy of the match is kept in
                    // completedFailure; otherwise that field is cleared.
                    lobby.completedFailure = MatchRules.AllFailed(completed)
                        ? MatchRules.CopySnapshot(completed) : null;
                    // The played map leaves the queue only if the match was past preparation and
                    // its start time has passed. A match still preparing leaves its map queued.
                    if (completed != null && !completed.preparing
                        && completed.startUtcMs <= DateTimeOffset.UtcNow.ToUnixTimeMilliseconds())
                    {
                        int completedIndex = lobby.queue.FindIndex(m => m.id == completed.mapId);
                        if (completedIndex >= 0) lobby.queue.RemoveAt(completedIndex);
                    }
                    lobby.startRequested = false;
                    lobby.match = null;
                    // Every member, the host included, must ready up again for the next round.
                    foreach (var p in lobby.members) p.ready = false;
                    break;
                case "activity":
                    // The action must name this room, carry the member's current activity token
                    // and a defined activity, and have a positive sequence.
                    if (action.roomId != lobby.roomId || action.activityToken != member.activityToken
                        || !Enum.IsDefined(typeof(LobbyActivity), action.activity)
                        || action.activitySequence < 1)
                        throw new InvalidOperationException("ロビーの行動情報が不正です");
                    // ネットワーク再送や遅延した古い通知で現在の行動を戻さない。
                    if (action.activitySequence <= member.activitySequence) return;
                    member.activitySequence = action.activitySequence;
                    member.activity = action.activity;
                    lobby.revision++;
                    // Returning here skips the shared tail, so an activity change never cancels a
                    // start or triggers an auto-start.
                    return;
                default: throw new InvalidOperationException("操作が不正です");
            }
            if (reset) lobby.startRequested = false;
            // In AllReady mode, a round begins once no match or start is pending, the queue is
            // non-empty and every non-spectator is ready. This check runs after every action that
            // reaches the tail, including chat.
            if (lobby.match == null && !lobby.startRequested
                && lobby.startMode == RoomStartMode.AllReady && lobby.queue.Count > 0 && lobby.AllReady)
                MatchRules.BeginRound(lobby);
            lobby.revision++;
        }

        public static void ValidateMap(RoomMap map)
        {
            // Rejects a shared map unless the title is non-blank and at most 200 characters, the
            // artist is absent or at most 200, and the difficulty is 0..7 and set in a mask of
            // 1..255. The package must be 1 byte to 128 MiB, and any hash must be 64 lowercase hex
            // digits.
            if (map == null || string.IsNullOrWhiteSpace(map.title) || map.title.Length > 200
                || map.artist?.Length > 200 || map.difficulty < 0 || map.difficulty > 7
                || map.difficultyMask < 1 || map.difficultyMask > 0xff
                || (map.difficultyMask & (1 << map.difficulty)) == 0
                || map.packageBytes < 1 || map.packageBytes > 128L * 1024 * 1024
                || (map.packageHash != null && (map.packageHash.Length != 64
                    || map.packageHash.Any(c => (c < '0' || c > '9') && (c < 'a' || c > 'f')))))
                throw new InvalidOperationException("共有するマップの情報が不正です");
            // After these field checks, the map must also pass LobbyMapTransfer.ValidateIdentity.
            LobbyMapTransfer.ValidateIdentity(map);
        }
    }
}
