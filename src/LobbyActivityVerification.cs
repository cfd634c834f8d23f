using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.UI;

namespace HopSlash;

public sealed class LobbyActivityVerification : MonoBehaviour
{
    /// <summary>
    /// Path assigned at the top of Run, before the log hook is attached. Check rewrites the whole
    /// file on every call, so the report is complete even if the process dies mid-run.
    /// </summary>
    string report;
    /// <summary>
    /// Sticky: once any check fails it stays true and selects exit code 1 in Finish.
    /// </summary>
    bool failed;
    HopSlashApp app;
    FixtureService service;
    /// <summary>
    /// Serialized by JsonUtility in Finish, which needs the attribute and public fields; scope is
    /// fixed text copied into every report.
    /// </summary>
    [System.Serializable]
    sealed class Summary { public bool passed; public int checks; public int width; public int height; public string scope = "Isolated local room service using production serialized actions, trusted-sender rules, controller and native uGUI. No live cross-PC EOS connectivity claim."; }
    /// <summary>
    /// Holds one snapshot for its lifetime; only Act changes it, and every other service operation
    /// is a no-op or an empty result.
    /// </summary>
    sealed class FixtureService : ILobbyRoomService
    {
        /// <summary>
        /// Built once per service by Model; the run also mutates it directly to simulate remote
        /// members, chat and rejoin.
        /// </summary>
        public LobbySnapshot Lobby { get; } = Model();
        public string LocalUserId => "local";
        public bool Connected => true;
        public RoomListing Current => new() { id = Lobby.roomId, ownerId = Lobby.ownerId, name = Lobby.name, members = 2 };
        public event Action Changed;
        /// <summary>
        /// sent records every action passed to Act, including ones that are later held or made to
        /// fail.
        /// </summary>
        public readonly List<LobbyAction> sent = new();
        /// <summary>
        /// failures counts down one per Act call, and each counted call throws. holdNext parks the
        /// next Act on pending until the run completes it.
        /// </summary>
        public int failures; public bool holdNext; public TaskCompletionSource<bool> pending;
        public void Broadcast() => Changed?.Invoke();
        public async Task Act(LobbyAction action)
        {
            // The JSON round trip stores a fresh object shaped like a network packet, so the
            // caller's instance and the recorded one are separate.
            action = JsonUtility.FromJson<LobbyAction>(JsonUtility.ToJson(action));
            sent.Add(action);
            // Recording happens before the hold and the failure, so held and failed sends still
            // count in sent; the rules are applied only after both pass.
            if (holdNext) { holdNext = false; pending = new(); await pending.Task; }
            if (failures > 0) { failures--; throw new InvalidOperationException("Isolated presence transport failure"); }
            LobbyRules.Apply(Lobby, LocalUserId, action);
            Broadcast();
        }
        public Task Connect(MultiplayerProfile profile) => Task.CompletedTask;
        public Task<IReadOnlyList<RoomListing>> Search() => Task.FromResult<IReadOnlyList<RoomListing>>(Array.Empty<RoomListing>());
        public Task Create(HostRoomSettings settings, MultiplayerProfile profile) => Task.CompletedTask;
        public Task Join(RoomListing room, string password, MultiplayerProfile profile) => Task.CompletedTask;
        public Task Leave() => Task.CompletedTask;
        public Task KickMember(string id) => Task.CompletedTask;
        public Task<string> DownloadMap(RoomMap map, Action<float> progress) => Task.FromResult("");
        public void Tick() { }
        public void Dispose() { }
    }
    /// <summary>
    /// Runs after the first scene loads and returns silently unless this is a player build with
    /// isolated storage and the command-line flag.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
    static void Begin()
    {
        if (Application.isEditor || !GameStorage.Isolated ||
            !Environment.GetCommandLineArgs().Contains("--verify-lobby-activity-chat")) return;
        VerificationRunner.Active = true;
        new GameObject("Isolated lobby activity and chat verification").AddComponent<LobbyActivityVerification>();
    }
    readonly List<string> checks = new();
    /// <summary>
    /// A failed check is also recorded with a FAIL prefix rather than stopping the run.
    /// </summary>
    void Check(bool ok, string text)
    {
        failed |= !ok;
        checks.Add((ok ? "PASS " : "FAIL ") + text);
        File.WriteAllLines(report, checks);
    }
    /// <summary>
    /// While hooked, any error, exception or assert logged by any code becomes a failed check;
    /// warnings and plain logs are ignored.
    /// </summary>
    void Log(string message, string stack, LogType type)
    {
        if (type is LogType.Error or LogType.Exception or LogType.Assert) Check(false, "runtime: " + message);
    }
    static void Require(bool condition, string message)
    {
        if (!condition) throw new InvalidOperationException(message);
    }
    /// <summary>
    /// Each case is independent: a thrown exception fails only that case, reporting the innermost
    /// message.
    /// </summary>
    void Case(string name, Action test)
    {
        try { test(); Check(true, name); }
        catch (Exception e) { Check(false, name + " / " + e.GetBaseException().Message); }
    }
    /// <summary>
    /// Passes only on InvalidOperationException. Other exception types escape to Case with their
    /// own message, and no exception fails with the accepted message.
    /// </summary>
    static void Reject(Action action)
    {
        bool rejected = false;
        try { action(); } catch (InvalidOperationException) { rejected = true; }
        Require(rejected, "invalid presence was accepted");
    }
    /// <summary>
    /// Fresh snapshot per call: host is members[0] and local is members[1], both ready, with
    /// 32-character tokens of 'a' and 'b'.
    /// </summary>
    static LobbySnapshot Model() => new()
    {
        roomId = "presence-room", ownerId = "host", name = "Activity QA",
        startMode = RoomStartMode.HostOnly,
        members = new() {
            new() { id = "host", name = "Host", ready = true, activityToken = new('a', 32) },
            new() { id = "local", name = "Player", ready = true, activityToken = new('b', 32) }
        }
    };
    /// <summary>
    /// The token is looked up from the named member (Single throws unless exactly one matches). The
    /// sender identity itself is passed separately to LobbyRules.Apply.
    /// </summary>
    static LobbyAction Activity(LobbySnapshot lobby, string sender, LobbyActivity activity, long seq) => new()
    {
        kind = "activity", roomId = lobby.roomId,
        activityToken = lobby.members.Single(m => m.id == sender).activityToken,
        activity = activity, activitySequence = seq
    };
    void Rules()
    {
        foreach (var activity in new[] { LobbyActivity.Idle, LobbyActivity.MapSelection, LobbyActivity.MapCreation, LobbyActivity.Away })
            Case("serialized authenticated activity " + activity + " leaves ready/spectating unchanged", () =>
            {
                // Spectating is switched on so the check can detect an activity update clearing a
                // manual flag.
                var lobby = Model(); lobby.members[1].spectating = true;
                var action = Activity(lobby, "local", activity, 1);
                // Both the action and the resulting snapshot go through JsonUtility so the check
                // covers the serialized shape, not just in-memory objects.
                LobbyRules.Apply(lobby, "local", JsonUtility.FromJson<LobbyAction>(JsonUtility.ToJson(action)));
                var after = JsonUtility.FromJson<LobbySnapshot>(JsonUtility.ToJson(lobby));
                Require(after.members[1].activity == activity && after.members[1].ready &&
                        after.members[1].spectating && after.members[0].activity == LobbyActivity.Idle,
                    "activity crossed identities or changed manual flags");
            });
        Case("unknown sender, enum, room and former membership token are rejected", () =>
        {
            // Each bad field is restored before the next is tried, so every Reject tests exactly
            // one wrong input.
            var lobby = Model(); var action = Activity(lobby, "local", LobbyActivity.Away, 1);
            Reject(() => LobbyRules.Apply(lobby, "outsider", action));
            action.activity = (LobbyActivity)99; Reject(() => LobbyRules.Apply(lobby, "local", action)); action.activity = LobbyActivity.Away;
            action.roomId = "previous-room"; Reject(() => LobbyRules.Apply(lobby, "local", action)); action.roomId = lobby.roomId;
            // A token of 'c' matches neither member's token, standing in for a token from an
            // earlier membership.
            action.activityToken = new('c', 32); Reject(() => LobbyRules.Apply(lobby, "local", action));
            Require(lobby.revision == 0 && lobby.members[1].activity == LobbyActivity.Idle, "rejected update mutated state");
        });
        Case("out-of-order/duplicate packets cannot restore stale AFK status", () =>
        {
            // Sequence 3 lands first; the older sequence 2 and a duplicate 3 must then change
            // neither activity nor revision.
            var lobby = Model(); LobbyRules.Apply(lobby, "local", Activity(lobby, "local", LobbyActivity.Idle, 3));
            var revision = lobby.revision;
            LobbyRules.Apply(lobby, "local", Activity(lobby, "local", LobbyActivity.Away, 2));
            LobbyRules.Apply(lobby, "local", Activity(lobby, "local", LobbyActivity.Away, 3));
            Require(lobby.members[1].activity == LobbyActivity.Idle && lobby.revision == revision,
                "stale packet changed latest activity");
        });
        Case("presence never auto-starts an AllReady room", () =>
        {
            // Both members are already ready in AllReady mode, so a presence update is the only
            // thing that could trip a start here.
            var lobby = Model(); lobby.startMode = RoomStartMode.AllReady;
            LobbyRules.Apply(lobby, "local", Activity(lobby, "local", LobbyActivity.Away, 1));
            Require(lobby.AllReady && !lobby.startRequested && lobby.match == null, "presence ran the match start barrier");
        });
        Case("AFK has priority and returning focus restores the current screen", () =>
        {
            // Unfocused must yield Away on every screen, whatever page is open.
            foreach (var screen in new[] { GameScreen.Create, GameScreen.Library, GameScreen.Multiplayer, GameScreen.Playing })
                Require(MultiplayerController.ResolveLobbyActivity(screen, MultiPage.MapPicker, false) == LobbyActivity.Away, "AFK priority lost");
            Require(MultiplayerController.ResolveLobbyActivity(GameScreen.Create, MultiPage.MapPicker, true) == LobbyActivity.MapCreation &&
                MultiplayerController.ResolveLobbyActivity(GameScreen.Library, MultiPage.MapPicker, true) == LobbyActivity.MapSelection &&
                MultiplayerController.ResolveLobbyActivity(GameScreen.Multiplayer, MultiPage.Lobby, true) == LobbyActivity.Idle, "focus restoration incorrect");
        });
        Case("manual ready and spectator text return after activity clears", () =>
        {
            // Captions are compared against exact literals, so any wording change in GameUI must
            // be mirrored here.
            var member = new LobbyMember { ready = true };
            Require(GameUI.LobbyActivityCaption(member) == "準備完了", "ready label missing");
            member.spectating = true; Require(GameUI.LobbyActivityCaption(member) == "観戦中", "spectator label missing");
            member.activity = LobbyActivity.MapSelection;
            Require(GameUI.LobbyActivityCaption(member) == "マップ選択中" && GameUI.LobbyActivityColor(member) == GameUI.Muted, "picker label/color incorrect");
            member.activity = LobbyActivity.MapCreation;
            Require(GameUI.LobbyActivityCaption(member) == "マップ作成画面" && GameUI.LobbyActivityColor(member) == GameUI.Muted, "create label/color incorrect");
            member.activity = LobbyActivity.Away; var orange = GameUI.LobbyActivityColor(member);
            // Orange is checked by channel order r > g > b, not by an exact colour value.
            Require(GameUI.LobbyActivityCaption(member) == "離席中" && orange.r > orange.g && orange.g > orange.b, "AFK not orange");
        });
        Case("chat brackets cannot inject markup and explicit newlines survive", () =>
        {
            // Markup is put in both name and message; newline handling is checked alongside.
            var full = LobbyChatText.Compose("<size=80>Name</size>", "<color=red>test</color>\nline 2", GameUI.Mint);
            Require(!full.Contains("<size") && !full.Contains("<color=red>") && full.Contains("\n"), "unsafe tags/newline handling");
            // Compose adds one opening and one closing colour tag, so exactly two '<' may remain;
            // any bracket from input must have been replaced.
            Require(full.Count(c => c == '<') == 2, "untrusted markup was retained");
        });
        // Samples mix CJK, Latin with accents, emoji pairs, a ZWJ sequence, flags and a skin-tone
        // modifier.
        foreach (var sample in new[] { "日本語とASCII", "éx", "🧸🤍", "👩\u200D💻のマップ", "🇯🇵🇺🇸", "👍🏽OK" })
            Case("soft wrapping preserves Unicode text elements: " + sample, () =>
            {
                var wrapped = LobbyChatText.Flow(sample);
                // Removing every U+200B must restore the input exactly, so Flow may only insert
                // zero-width spaces.
                Require(wrapped.Replace("\u200B", "") == sample, "characters changed");
                Require(!wrapped.Contains("\u200D\u200B") && !wrapped.Contains("\u200B\u200D") && !wrapped.Contains("e\u200B\u0301") && !wrapped.Contains("👍\u200B🏽"), "emoji or combining sequence split");
                // Walks the string so every high surrogate must be directly followed by a low one.
                for (int i = 0; i < wrapped.Length; i++) if (char.IsHighSurrogate(wrapped[i]))
                    { Require(i + 1 < wrapped.Length && char.IsLowSurrogate(wrapped[++i]), "surrogate split"); }
            });
        // A lone high surrogate U+D800 would make char.ConvertToUtf32 throw inside Flow if it were
        // not replaced first.
        Case("malformed network surrogate cannot throw while drawing chat", () =>
            Require(LobbyChatText.Flow("broken\uD800text").Contains("�"), "unpaired surrogate not sanitized"));
    }
    /// <summary>
    /// Run is stepped by hand because a yield cannot sit inside a try with a catch; an exception
    /// becomes a FAIL line and Finish still runs.
    /// </summary>
    IEnumerator Start()
    {
        var routine = Run();
        while (true)
        {
            bool next;
            try { next = routine.MoveNext(); }
            catch (Exception e) { Check(false, "verification exception: " + e.GetBaseException().Message); break; }
            if (!next) break;
            yield return routine.Current;
        }
        Finish();
    }
    IEnumerator Run()
    {
        Directory.CreateDirectory(GameStorage.Root);
        report = Path.Combine(GameStorage.Root, "lobby-activity-chat-checks.txt");
        Application.logMessageReceived += Log;
        // Waits up to 180 real seconds for the app to exist, stop loading and have a selected clip
        // with audio.
        float deadline = Time.realtimeSinceStartup + 180;
        while ((!HopSlashApp.Instance || HopSlashApp.Instance.Busy || HopSlashApp.Instance.SelectionLoading ||
                !HopSlashApp.Instance.Selected?.clip) && Time.realtimeSinceStartup < deadline) yield return null;
        app = HopSlashApp.Instance;
        // After the deadline with no app, the failure is recorded and yield break still reaches
        // Finish through Start.
        if (!app) { Check(false, "native app startup"); yield break; }
        // The controller is disabled before its service is swapped and the lobby page is set.
        app.Multi.enabled = false; service = new(); app.Multi.UseVerificationService(service); app.Multi.Page = MultiPage.Lobby;
        // Silent, windowed, 60 fps at 1920x1080 and not muted on focus loss, so layout literals
        // and the screenshot size stay consistent.
        app.Settings.master = 0; app.Settings.fullscreen = false; app.Settings.fps = 60;
        app.Settings.muteWhenUnfocused = false; app.ApplySettings(false);
        Screen.SetResolution(1920, 1080, FullScreenMode.Windowed);
        yield return new WaitForSecondsRealtime(.3f);
        // Rules runs before any UI work, and Broadcast lets the controller pick up the snapshot
        // before the multiplayer screen opens.
        Rules(); service.Broadcast(); app.GoMulti(); yield return null;
        // Tuples are (screen, page, focused, expected activity); Away then MapCreation checks that
        // returning focus restores the screen's activity.
        foreach (var state in new[] {
            (GameScreen.Library, MultiPage.MapPicker, true, LobbyActivity.MapSelection),
            (GameScreen.Create, MultiPage.MapPicker, true, LobbyActivity.MapCreation),
            (GameScreen.Create, MultiPage.MapPicker, false, LobbyActivity.Away),
            (GameScreen.Create, MultiPage.MapPicker, true, LobbyActivity.MapCreation),
            (GameScreen.Multiplayer, MultiPage.Lobby, true, LobbyActivity.Idle) })
        {
            app.Multi.Page = state.Item2; app.Multi.TickLobbyActivity(state.Item1, state.Item3);
            yield return new WaitForSecondsRealtime(.6f);
            // The 0.6 s wait lets the asynchronous publish reach the service before its effect on
            // the snapshot is read.
            Check(service.Lobby.members[1].activity == state.Item4 && !app.Multi.Busy && service.Lobby.members[1].ready,
                "controller publishes " + state.Item4 + " without locking UI or resetting ready");
            int count = service.sent.Count;
            // Twenty repeated ticks with an unchanged state must add nothing to sent.
            for (int i = 0; i < 20; i++) app.Multi.TickLobbyActivity(state.Item1, state.Item3);
            Check(service.sent.Count == count, "unchanged " + state.Item4 + " emits no repeated packets");
        }
        app.Multi.ResetLobbyActivity();
        // Four queued failures exceed the three attempts expected, so every attempt here fails.
        // The growing waits of 1.1, 2.1 and 3.1 s leave room for delayed retries.
        service.failures = 4; int failedStart = service.sent.Count; string priorError = app.Multi.Error;
        app.Multi.TickLobbyActivity(GameScreen.Multiplayer, false); yield return new WaitForSecondsRealtime(1.1f);
        app.Multi.TickLobbyActivity(GameScreen.Multiplayer, false); yield return new WaitForSecondsRealtime(2.1f);
        app.Multi.TickLobbyActivity(GameScreen.Multiplayer, false); yield return new WaitForSecondsRealtime(3.1f);
        app.Multi.TickLobbyActivity(GameScreen.Multiplayer, false);
        Check(service.sent.Count - failedStart == 3 && !app.Multi.Busy && app.Multi.Error == priorError && service.Lobby.members[1].ready,
            "presence retries stop after three attempts without affecting Busy, errors or readiness");
        // Failures are cleared and a different screen is ticked, which must publish again after
        // the retry limit was reached.
        service.failures = 0; app.Multi.TickLobbyActivity(GameScreen.Create, true); yield return new WaitForSecondsRealtime(.6f);
        Check(service.Lobby.members[1].activity == LobbyActivity.MapCreation, "a new screen transition re-arms presence after bounded retry failures");
        app.Multi.Page = MultiPage.MapPicker; app.Multi.ResetLobbyActivity();
        // The Library publish is recorded and then parked. The unfocused Create tick during the
        // hold must not send or set Busy.
        service.holdNext = true; app.Multi.TickLobbyActivity(GameScreen.Library, true); int heldCount = service.sent.Count;
        app.Multi.TickLobbyActivity(GameScreen.Create, false);
        Check(service.pending != null && service.sent.Count == heldCount && !app.Multi.Busy, "held presence acknowledgement coalesces changes and never holds the UI Busy flag");
        // After release, one more tick must produce exactly one extra packet carrying the latest
        // Away state.
        service.pending.TrySetResult(true); yield return new WaitForSecondsRealtime(.6f);
        app.Multi.TickLobbyActivity(GameScreen.Create, false); yield return null;
        Check(service.Lobby.members[1].activity == LobbyActivity.Away && service.sent.Count == heldCount + 1,
            "latest AFK state replaces an earlier in-flight map-selection state");
        app.Multi.Page = MultiPage.Lobby; app.GoMulti(); yield return null;
        foreach (var activity in new[] { LobbyActivity.MapSelection, LobbyActivity.MapCreation, LobbyActivity.Away, LobbyActivity.Idle })
        {
            // Host activity is applied directly with one past the host's current sequence so each
            // update passes the stale-packet rule.
            LobbyRules.Apply(service.Lobby, "host", Activity(service.Lobby, "host", activity, service.Lobby.members[0].activitySequence + 1));
            service.Broadcast(); yield return null;
            // The label is found by GameObject name, so renaming it in GameUI breaks this lookup.
            var remote = app.UI.GetComponentsInChildren<Text>().FirstOrDefault(t => t.name == "Lobby participant status host");
            Check(remote && remote.text == GameUI.LobbyActivityCaption(service.Lobby.members[0]) &&
                  remote.color == GameUI.LobbyActivityColor(service.Lobby.members[0]), "remote " + activity + " renders from shared snapshot");
        }
        // Messages cover a short line, a long CJK name, an unbroken Latin run and mixed emoji
        // sequences.
        service.Lobby.chat = new()
        {
            new() { id = "short", memberId = "host", name = "lili", text = "UwU" },
            new() { id = "long-name", memberId = "host", name = "これ寿かも！間に合え間に合えっっ", text = "OwO！！！！ 横幅いっぱいに文章を表示します。" },
            new() { id = "latin", memberId = "local", name = "LongPlayerName1234567", text = "ABCDEFGHIJKLMNOPQRSTUVWXYZABCDEFGHIJKLMNOPQRSTUVWXYZABCDEFGHIJKLMNOPQRSTUVWXYZ" },
            new() { id = "unicode", memberId = "host", name = "🧸🤍 Player", text = "👩\u200D💻 🇯🇵 é 日本語とemojiを混ぜても名前用の細い列に閉じ込めません。" }
        };
        // Two frames plus ForceUpdateCanvases settle layout and text generation before anything is
        // measured.
        service.Broadcast(); yield return null; yield return null;
        Canvas.ForceUpdateCanvases();
        var content = app.UI.GetComponentsInChildren<RectTransform>().FirstOrDefault(t => t.name == "Lobby chat content");
        foreach (var message in service.Lobby.chat)
        {
            var label = content ? content.GetComponentsInChildren<Text>().FirstOrDefault(t => t.name == "Lobby chat message " + message.id) : null;
            // Width of content minus 8 and x of 3 are layout literals that must match GameUI.
            Check(label && Mathf.Abs(label.rectTransform.rect.width - (content.rect.width - 8)) < .1f &&
                  label.rectTransform.anchoredPosition.x == 3, "single flowing full-width paragraph for " + message.id);
            // More than four vertices means more than a single quad was generated, and the row
            // height must cover the measured preferred height.
            Check(label && label.supportRichText && !label.resizeTextForBestFit &&
                  label.cachedTextGenerator.vertexCount > 4 &&
                  label.rectTransform.rect.height >= label.preferredHeight - .1f,
                "native wrapped glyphs fit measured row: " + message.id);
            if (message.id == "latin" && label)
            {
                // Visible characters are grouped by rounded y into lines, and each line's right
                // edge is its largest x plus width. Every line but the last must end within 30
                // units of the label's right edge.
                var rows = (from c in label.cachedTextGenerator.characters where c.charWidth > .1f group c by Mathf.Round(c.cursorPos.y) into row select row.Max(c => c.cursorPos.x + c.charWidth)).ToArray();
                Check(rows.Length > 1 && rows.Take(rows.Length - 1).All(end => end > label.rectTransform.rect.width - 30), "long ASCII wraps near the right edge on every complete rendered line");
            }
        }
        // Exactly one Text per message proves names and messages share one label.
        Check(content && content.GetComponentsInChildren<Text>().Length == service.Lobby.chat.Count, "no separate name column remains");
        // Capture must wait for end of frame so the finished frame is read; the texture is
        // destroyed after saving.
        yield return new WaitForEndOfFrame();
        var capture = ScreenCapture.CaptureScreenshotAsTexture();
        File.WriteAllBytes(Path.Combine(GameStorage.Root, "lobby-activity-chat-1920x1080.png"), capture.EncodeToPNG());
        Destroy(capture);
        var lastAction = service.sent.Last();
        // Simulates rejoining the same room: a new 'c' token and sequence reset to 0, so the next
        // packet must carry the new token and sequence 1.
        service.Lobby.members[1].activityToken = new('c', 32); service.Lobby.members[1].activitySequence = 0;
        app.Multi.TickLobbyActivity(GameScreen.Multiplayer, true);
        Check(service.sent.Last().activityToken != lastAction.activityToken && service.sent.Last().activitySequence == 1,
            "same-room rejoin uses a fresh membership token and sequence");
        // After closing, neither the unfocused nor the focused tick may add a packet.
        service.Lobby.closed = true; app.Multi.TickLobbyActivity(GameScreen.Multiplayer, false);
        int before = service.sent.Count; app.Multi.TickLobbyActivity(GameScreen.Create, true);
        Check(service.sent.Count == before, "closed room never receives delayed presence");
    }
    /// <summary>
    /// Unhooks the log first, adds the overall result line, writes the summary and quits with 1 on
    /// any failure.
    /// </summary>
    void Finish()
    {
        Application.logMessageReceived -= Log;
        Check(!failed, "isolated native lobby activity and chat verification complete");
        File.WriteAllText(Path.Combine(GameStorage.Root, "lobby-activity-chat-report.json"),
            JsonUtility.ToJson(new Summary { passed = !failed, checks = checks.Count, width = Screen.width, height = Screen.height }, true));
        Application.Quit(failed ? 1 : 0); Destroy(this);
    }
}

public static class LobbyChatText
{
    /// <summary>
    /// Name and message both pass through Flow, so brackets become ‹ › and only the colour wrapper
    /// remains as markup, e.g. "&lt;color=#RRGGBB&gt;name：&lt;/color&gt;message".
    /// </summary>
    public static string Compose(string name, string message, Color nameColor)
    {
        return "<color=#" + ColorUtility.ToHtmlStringRGB(nameColor) + ">" + Flow(name) + "：</color>" + Flow(message);
    }

    // uGUI wraps complete words. Interleave zero-width spaces between Unicode
    // text elements so long runs can wrap without splitting emoji sequences.
    public static string Flow(string value)
    {
        // Null and empty both return an empty string.
        if (string.IsNullOrEmpty(value)) return "";
        // At most one zero-width space is added per element, so doubling the length covers the
        // usual case.
        var output = new System.Text.StringBuilder(value.Length * 2);
        var enumerator = System.Globalization.StringInfo.GetTextElementEnumerator(value);
        string previous = null;
        int regionalRun = 0;
        while (enumerator.MoveNext())
        {
            string current = enumerator.GetTextElement();
            if (char.IsSurrogate(current[0]) &&
                (current.Length < 2 || !char.IsHighSurrogate(current[0]) || !char.IsLowSurrogate(current[1])))
                current = "�";
            // Code point of the element's first scalar, used to classify modifiers and regional
            // indicators.
            int rune = char.ConvertToUtf32(current, 0);
            bool regional = rune is >= 0x1F1E6 and <= 0x1F1FF;
            // No break when a ZWJ joins the two elements, the current one is a skin-tone modifier
            // or variation selector, or it is the second regional indicator of a pair. For 🇯🇵🇺🇸
            // the run counts 0,1,2,3, so breaks fall only between 🇵 and 🇺.
            bool previousBonds = previous != null &&
                (previous.EndsWith("\u200D") || current.StartsWith("\u200D") ||
                 rune is >= 0x1F3FB and <= 0x1F3FF or 0xFE0F or 0xFE0E ||
                 (regional && regionalRun % 2 == 1));
            // No zero-width space is placed next to CR, LF or CRLF, so explicit line breaks keep
            // their position.
            if (previous != null && !previousBonds && !IsLineBreak(previous) && !IsLineBreak(current))
                output.Append('\u200B');
            // Network text must never inject rich-text tags into the chat display.
            output.Append(current.Replace('<', '‹').Replace('>', '›'));
            previous = current;
            // Any non-regional element resets the run, so flag pairing restarts after other text.
            regionalRun = regional ? regionalRun + 1 : 0;
        }
        return output.ToString();
    }

    /// <summary>
    /// "\r\n" arrives as one text element, so it is matched whole.
    /// </summary>
    static bool IsLineBreak(string value) => value == "\r" || value == "\n" || value == "\r\n";
}
