/*
 * Builds the game's modal dialogs and small custom controls, and holds the damage overlay and
 * stage-failure presentation. In the audio sync guide, the slider, step buttons and reset button
 * all go through one offsetChanged delegate. That delegate writes the offset to the AudioSyncGuide
 * component, reads back the value it stored, and refreshes the readout, the explanation text and
 * the slider. TakeDamage and RecoverDamage turn remaining health into an overlay level, and both
 * clear the overlay while spectating. The remaining fields carry library, lobby, room-list and
 * leaderboard state that this class shares across its parts.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace HopSlash {
public partial class GameUI : MonoBehaviour {
    /// <summary>
    /// Rows are keyed by an ordinal string comparison, so keys that differ only in case or
    /// culture-specific form stay separate entries.
    /// </summary>
    readonly Dictionary<string, LeaderboardRow> matchLeaderboardRows = new Dictionary<string, LeaderboardRow>(StringComparer.Ordinal);
    readonly Dictionary<string, int> previousMatchRanks = new Dictionary<string, int>(StringComparer.Ordinal);
    public static readonly Color MatchLeaderTint = new Color(.46f, .87f, .59f, .8f), MatchSelfTint = new Color(.925f, .83f, .435f, .82f), MatchOtherTint = new Color(.09f, .19f, .25f, .75f);
    /// <summary>
    /// Holds the UI references for one leaderboard entry, plus the avatar path and full name shown
    /// in it.
    /// </summary>
    sealed class LeaderboardRow { public RectTransform rect, avatar; public LeaderboardGlassGraphic glass; public MatchLeaderboardRowState state; public Text rank, name, score, accuracy, combo; public string avatarPath, fullName; public bool featured; }
    public static readonly Color Gold = new Color(1, 0.76f, 0.43f), Mint = new Color(0.49f, 0.94f, 0.84f), White = new Color(0.97f, 0.97f, 1), Muted = new Color(0.65f, 0.75f, 0.8f), Teal = new Color(.25f, .68f, .74f), Panel = new Color(0.082f, 0.102f, 0.145f);
    /// <summary>
    /// Eight colours in a fixed order, indexed by position.
    /// </summary>
    public static readonly Color[] DifficultyColors = {
        new Color(0.37f, 1f, 0.59f),
        new Color(0.27f, 0.8f, 1f),
        new Color(1f, 0.8f, 0.25f),
        new Color(1f, 0.35f, 0.64f),
        new Color(0.78f, 0.48f, 1f),
        new Color(1f, 0.47f, 0.22f),
        new Color(0.47f, 0.61f, 1f),
        new Color(1f, 0.23f, 0.28f)
    };
    public static readonly Color GoodColor = new Color(0.675f, 1, 0.22f);
    /// <summary>
    /// Does nothing while a run is playing or the failure screen is showing. initial replaces the
    /// saved offset as the starting value, and preview sets both whether playback starts and the
    /// transport button's first label.
    /// </summary>
    public void OpenSyncGuide(float? initial = null, bool preview = true) {
        if (app.Running || app.ScreenState == GameScreen.Failing) return;
        RectTransform p; Modal("Audio sync guide", out p);
        Label(p, "音ズレ調整ガイド", 32, 23, 660, 52, 29, White, TextAnchor.MiddleLeft);
        Label(p, "音が鳴る瞬間と、中央の光が重なるように調整してください。", 32, 83, 660, 33, 16, White, TextAnchor.MiddleLeft);
        Label(p, "普段使うヘッドホンやスピーカーで、何回か確かめてください。", 32, 120, 660, 28, 13, Muted, TextAnchor.MiddleLeft);
        RectTransform stage = Box(p, 32, 170, 660, 142, new Color(.045f, .08f, .12f)).rectTransform;
        Box(stage, 28, 69, 604, 2, new Color(.2f, .4f, .5f, .5f)).raycastTarget = false;
        RingGraphic travel = Ring(stage, 299, 40, 62, Mint, .04f);
        // The flash and the travel ring share one centre: 307 + 46/2 = 330 and 299 + 62/2 = 330,
        // which is the middle of the 660-wide stage.
        CircleGraphic flash = Rect("Sync flash", stage, 307, 48, 46, 46).gameObject.AddComponent<CircleGraphic>();
        flash.color = Mint; flash.raycastTarget = false;
        CircleGraphic marker = Rect("Sync moving marker", stage, 0, 63, 16, 16).gameObject.AddComponent<CircleGraphic>();
        marker.color = White; marker.raycastTarget = false;
        Label(stage, "音 ＋ 中央の光", 32, 107, 596, 23, 11, Muted, TextAnchor.MiddleCenter);
        Text value = Label(p, "", 32, 329, 660, 37, 27, Mint, TextAnchor.MiddleCenter);
        Text explanation = Label(p, "", 32, 367, 660, 28, 13, Muted, TextAnchor.MiddleCenter);
        AudioSyncGuide guide = p.gameObject.AddComponent<AudioSyncGuide>();
        // Keeps a reference to the live guide in a field, outside this method.
        syncGuide = guide;
        guide.Initialize(app, initial ?? app.Settings.offsetMs, flash, marker, travel);
        SyncGuideControls controls = new SyncGuideControls { session = guide, ui = this };
        // Declared null before the lambda so the lambda can capture it. The `if (slider)` check
        // covers any call made before SliderControl returns.
        Slider slider = null;
        Action<float> offsetChanged = v => {
            // Reads OffsetMs back after setting it, so the labels and slider show what the guide
            // kept rather than the raw input.
            guide.OffsetMs = v; v = guide.OffsetMs;
            value.text = Mathf.RoundToInt(v) + " ms";
            // Uses a ±5 ms dead zone. For example, 7 gives the late message, −7 the early one, and
            // 3 the on-beat one.
            explanation.text = v > 5 ? "ノーツ音がビートより遅れています" : v < -5 ? "ノーツ音がビートより早まっています" : "ノーツ音がビートに重なっています";
            // SetValueWithoutNotify updates the slider without firing its callback, which would
            // otherwise call this delegate again.
            if (slider) slider.SetValueWithoutNotify(Mathf.RoundToInt(v));
        };
        slider = SliderControl(p, "Sync guide offset", 75, 407, 574, 29, -250, 250, guide.OffsetMs, offsetChanged);
        slider.wholeNumbers = true;
        // Each step is taken from the guide's current offset, not from the slider, so both input
        // paths stay consistent.
        Button(p, "−10", 32, 453, LevelStart, 39, () => offsetChanged(guide.OffsetMs - 10), Panel, 14);
        Button(p, "−1", 140, 453, LevelStart, 39, () => offsetChanged(guide.OffsetMs - 1), Panel, 14);
        Button(p, "0 ms", 248, 453, 108, 39, () => offsetChanged(0), Panel, 14);
        Button(p, "+1", 366, 453, LevelStart, 39, () => offsetChanged(guide.OffsetMs + 1), Panel, 14);
        Button(p, "+10", 474, 453, LevelStart, 39, () => offsetChanged(guide.OffsetMs + 10), Panel, 14);
        Button transport = Button(p, preview ? "停止" : "再生", 582, 453, 108, 39, null, Panel, 14);
        transport.name = "Sync guide preview";
        // The label is set from PreviewPlaying after the toggle, so it shows the real playback
        // state.
        transport.onClick.AddListener(() => {
            guide.SetPreview(!guide.PreviewPlaying);
            transport.GetComponentInChildren<Text>().text = guide.PreviewPlaying ? "停止" : "再生";
        });
        Label(p, "光が音より早い → ＋    /    光が音より遅い → −", 32, 507, 660, 26, 13, Muted, TextAnchor.MiddleCenter);
        Button main = Button(p, "CANCEL", 32, 551, 315, 48, controls.Cancel, Panel, 17);
        Button(p, "適用", 365, 551, 325, 48, controls.ApplyAndClose, Teal, 18);
        // Escape or outside dismissal through the focus trap behaves the same as pressing CANCEL.
        popup.gameObject.AddComponent<ModalFocusTrap>().close = controls.Cancel;
        guide.SetPreview(preview);
        // Runs the delegate once at startup to fill in the readout, explanation and slider.
        offsetChanged(guide.OffsetMs);
        ConfigureTrainingFocus(p);
        EventSystem.current?.SetSelectedGameObject(main.gameObject);
    }
    void YouTubeDialog() {
        RectTransform p; Modal("YouTube import", out p);
        Label(p, "YouTubeから取り込み", 32, 28, 660, 58, 28, White, TextAnchor.MiddleLeft);
        Label(p, "動画URLから音声とサムネイルを取得", 34, 98, 652, 44, 17, Muted, TextAnchor.MiddleLeft);
        // The character limit caps the pasted URL at 2048 characters.
        var url = Input(p, "https://youtu.be/…", 32, 168, 660, 55); url.characterLimit = 2048;
        youtubeMessage = Label(p, "公開動画・20分以内", 34, 251, 654, 206, 15, Muted, TextAnchor.MiddleLeft);
        youtubeMessage.alignment = TextAnchor.UpperLeft;
        youtubeMessage.resizeTextForBestFit = false;
        // Stored in a field so YouTubeProgress can disable it while an import is running.
        youtubeImport = Button(p, "取り込む", 382, 502, 310, 59, () => app.BeginYouTube(url.text), Teal, 19);
        // While an import is running this button cancels the import. Otherwise it closes the
        // dialog.
        Button(p, "キャンセル", 32, 502, 322, 59, () => {
            if (app.YouTubeBusy) app.CancelYouTube(); else Drop(popup);
        }, Panel, 18);
    }
    public void YouTubeProgress(string message, bool busy) {
        // While busy, trailing dots are trimmed and one to three '・' are added in a cycle three
        // times per second. For example, at unscaledTime 0.5, (int)1.5 % 3 = 1, which gives two
        // marks.
        if (youtubeMessage) youtubeMessage.text = busy ? message.TrimEnd('…', '.', '・') + new string('・', 1 + (int)(Time.unscaledTime * 3) % 3) : message;
        if (youtubeImport) youtubeImport.interactable = !busy;
    }
    /// <summary>
    /// Resets level, pulse and failed state, then marks the vertices dirty so the overlay redraws.
    /// </summary>
    public void ClearSpectatorDamage() { if (damage) { damage.level = damage.pulse = 0; damage.failed = false; damage.SetVerticesDirty(); } }
    public void TakeDamage(float health) {
        if (app.MultiplayerSpectating) { ClearSpectatorDamage(); return; }
        // The overlay level is 1 − health, so health 0.3 gives 0.7. With NoFail both the level and
        // the hit pulse stay 0.
        if (damage) { damage.level = ModRules.Has(app.RunMods, PlayMods.NoFail) ? 0 : 1 - health; damage.pulse = ModRules.Has(app.RunMods, PlayMods.NoFail) ? 0 : 1; }
    }
    public void RecoverDamage(float health) {
        if (app.MultiplayerSpectating) { ClearSpectatorDamage(); return; }
        // Recovery only lowers the level and does not pulse.
        if (damage) damage.level = ModRules.Has(app.RunMods, PlayMods.NoFail) ? 0 : 1 - health;
    }
    /// <summary>
    /// Clears the HUD text, disables pause, fills the damage overlay, and adds a dim full-screen
    /// layer that catches raycasts so input underneath is blocked.
    /// </summary>
    public void Failure() {
        if (countdown) countdown.text = "";
        if (judgement) judgement.text = "";
        if (hudPause) hudPause.GetComponent<Button>().interactable = false;
        if (damage) { damage.level = 1; damage.failed = true; damage.pulse = 1; }
        Box(root, 0, 0, W, H, new Color(.01f, .01f, .018f, .35f)).raycastTarget = true;
        Text failed = Label(root, "STAGE FAILED", 0, 0, W * 0.92f, 144, 76, new Color(1, .5f, .54f), TextAnchor.MiddleCenter);
        failed.name = "Stage failed title";
        failed.font = bodyFont; failed.fontStyle = FontStyle.Bold; failed.resizeTextMinSize = 48; failed.resizeTextMaxSize = 76;
        failed.horizontalOverflow = HorizontalWrapMode.Overflow;
        RectTransform rect = failed.rectTransform;
        // Centre pivot and anchors, with a zero anchoredPosition, place the title in the middle of
        // root.
        rect.pivot = rect.anchorMin = rect.anchorMax = new Vector2(.5f, .5f);
        rect.anchoredPosition = Vector2.zero;
        // If the app is already in the Failing state, its recorded start time is reused so the
        // presentation's timing follows that start. Otherwise the animation starts now.
        double start = app.ScreenState == GameScreen.Failing ? app.FailurePresentationStartedAt : Time.realtimeSinceStartupAsDouble;
        failed.gameObject.AddComponent<StageFailedPresentation>().Begin(start, app.Settings.reducedMotion);
    }

    /// <summary>
    /// Built on a Button with the press motion removed. Each click flips the value and then calls
    /// change with the new value.
    /// </summary>
    ToggleSwitch Switch(Transform parent, float x, float y, bool value, Action<bool> change) {
        Button b = Button(parent, "", x, y, 66, 38, null, Panel, 18);
        Destroy(b.GetComponent<ButtonPressMotion>());
        NeonSurface track = b.GetComponent<NeonSurface>();
        track.capsule = true;
        // Color.linear converts the accent from gamma to linear colour space.
        track.accent = new Color(.02f, .74f, 1f).linear;
        track.emphasis = value ? 1 : 0;
        // The thumb sits at x 32 when on and 4 when off. Because 32 + 30 = 62 inside a 66-wide
        // track, it keeps a 4-unit margin on either side.
        RectTransform thumb = Rect("Switch thumb", b.transform, value ? 32 : 4, 4, 30, 30);
        Graphic thumbGraphic = thumb.gameObject.AddComponent<CircleGraphic>();
        thumbGraphic.color = White;
        thumbGraphic.raycastTarget = false;
        ToggleSwitch control = b.gameObject.AddComponent<ToggleSwitch>();
        control.value = value;
        control.thumb = thumb;
        control.track = track;
        b.gameObject.AddComponent<HoverFeedback>();
        b.onClick.AddListener(() => { control.value = !control.value; change(control.value); });
        return control;
    }

    /// <summary>
    /// Draws a capsule in one tint with an optional glow. It ignores raycasts, so it never takes
    /// clicks.
    /// </summary>
    NeonSurface NeonPill(Transform parent, string name, float x, float y, float width, float height, Color tint, bool glow) {
        NeonSurface surface = Rect(name, parent, x, y, width, height).gameObject.AddComponent<NeonSurface>();
        surface.color = tint;
        surface.capsule = true;
        surface.accent = tint;
        surface.emphasis = glow ? 1 : 0;
        surface.raycastTarget = false;
        return surface;
    }
    string search = "";
    string optionSearch = "";
    readonly List<LibraryRow> libraryRows = new List<LibraryRow>();
    string collectionId = "";
    int paintedFocus = -2;

    /// <summary>
    /// Requests the glyphs first so GetCharacterInfo can find them. Because low starts at 0, the
    /// height always includes the baseline. Glyphs that are not found are skipped, and empty text
    /// returns 0.
    /// </summary>
    static float MeasureCapitalHeight(Text label) {
        label.font.RequestCharactersInTexture(label.text, label.fontSize);
        float low = 0, high = 0;
        foreach (char ch in label.text)
            if (label.font.GetCharacterInfo(ch, out CharacterInfo info, label.fontSize)) { low = Mathf.Min(low, info.minY); high = Mathf.Max(high, info.maxY); }
        return high - low;
    }

    /// <summary>
    /// Holds one library card's references, its expansion amount and its position.
    /// </summary>
    class LibraryRow {
        public SongEntry song;
        public RectTransform card, difficulties;
        public CanvasGroup group;
        public GlassSurface surface;
        public ButtonPressMotion motion;
        public CoverImage cover;
        public NeonSurface outline;
        public readonly List<Button> levels = new List<Button>();
        public readonly List<int> levelDifficulties = new List<int>();
        public readonly List<DifficultySurface> levelSurfaces = new List<DifficultySurface>();
        public readonly List<ButtonPressMotion> levelMotions = new List<ButtonPressMotion>();
        public float expansion, x, y;
    }

    int minimumStars = 1, maximumStars = 8;
    string lobbyHeaderKey = "", lobbyMembersKey = "", lobbyQueueKey = "", lobbyChatKey = "", lobbyChatDraft = "";
    readonly Dictionary<string, Text> lobbyDownloadLabels = new Dictionary<string, Text>();
    readonly List<string> randomHistory = new List<string>();
    int randomIndex = -1;
    string roomQuery = "";
    RoomListing[] filteredRooms = Array.Empty<RoomListing>();
    bool practiceGraphComplete = true, practiceGraphHasSelection = true;
    void ToggleAutoDownload() { app.Multi.SetAutoDownload(!app.Multi.AutoDownload); }
    void OpenMapPicker() { app.Multi.OpenLobbyMapPicker(); }
    void ChartEditor() { app.GoCreate(null); }
    void SkipLobbyMap() { app.Multi.SkipLobbyMap(); }
    void DraftChanged(string value) { lobbyChatDraft = value; }
    void ToggleSpectator() { app.Multi.SetLobbyStatus(false, !app.Multi.Spectating); }
    /// <summary>
    /// Checks are made in order. A spectator with solo fallback and a queued map previews the first
    /// queued map. Otherwise a host whose start mode is not AllReady starts the lobby. Otherwise
    /// the local ready flag is toggled and the spectator flag is kept.
    /// </summary>
    void ReadyOrStart() {
        if (app.Multi.Spectating && app.Multi.SpectatorSoloFallback && app.Multi.Lobby?.queue.Count > 0) app.BeginSoloSpectatorPreview(app.Multi.Lobby.queue[0]);
        else if (app.Multi.IsHost && app.Multi.Lobby?.startMode != RoomStartMode.AllReady) app.Multi.StartLobby();
        else app.Multi.SetLobbyStatus(!app.Multi.LocalReady, app.Multi.Spectating);
    }
    /// <summary>
    /// Joins the map's JSON, artwork path, whether the map is held locally, and whether it has a
    /// download entry. A change in any of these gives a different key.
    /// </summary>
    string LobbyMapKey(RoomMap m) { return JsonUtility.ToJson(m) + ":" + LobbyArtworkPath(m) + ":" + app.Multi.HasMap(m) + ":" + app.Multi.Downloads.ContainsKey(m.id); }

    static readonly string[] RoomPasswordFilters = { "全て", "パスワードなし", "パスワードあり" };

    /// <summary>
    /// Multiplayer runs go back to the lobby instead of restarting locally.
    /// </summary>
    void Replay() {
        if (app.IsMultiplayerRun) app.Multi.ReturnToLobby(); else app.StartRun();
    }
}
}
