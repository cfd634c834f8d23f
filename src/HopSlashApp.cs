/*
 * Runs the whole game from one scene object: it builds the stage, audio sources, UI and
 * multiplayer components at startup, keeps the song library and its manifest, and turns each entry
 * into a playable song by hashing its audio, reusing or computing an analysis, generating charts
 * for eight difficulties and streaming the clip. Screens change by setting ScreenState and calling
 * the matching UI method, and long work runs in coroutines that poll background tasks once per
 * frame. StartRunCore begins a run and ties song time to the audio DSP clock through Schedule.
 * Update then spawns notes from Chart, judges swings or auto-cuts, records misses and ends the run
 * by failure or finish. Multiplayer matches, spectating, lobby map creation and installs, and
 * YouTube imports reuse the same load and run path. Coroutines compare lobbyDisconnectRevision and
 * librarySelectionRevision with the values captured when they started, and drop results that a
 * dissolved lobby or a newer selection has made stale.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.Networking;

namespace HopSlash
{
    /// <summary>
    /// A negative execution order makes Unity run this component's Awake and Update ahead of
    /// default-ordered scripts, so Instance, Settings and the created components already exist when
    /// other scripts read them in the same frame.
    /// </summary>
    [DefaultExecutionOrder(-100)]
    public class HopSlashApp : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake and cleared in OnDestroy only when it still refers to this instance.
        /// </summary>
        public static HopSlashApp Instance;
        public GameSettings Settings;
        /// <summary>
        /// Drives which branch of Update, Escape handling, SongTime and Preview applies. Playing,
        /// Paused and Failing are the run states; the rest are menu screens.
        /// </summary>
        public GameScreen ScreenState = GameScreen.Home;
        public List<SongEntry> Songs = new List<SongEntry>();
        /// <summary>
        /// Index into the song's charts (0 to 7). Callers fall back to the entry's FirstDifficulty
        /// whenever the selected song lacks this bit in its mask.
        /// </summary>
        public int Difficulty = 1;
        public MapCollections Collections;
        public PlayHistory History;
        /// <summary>
        /// Selected is the song the menus and runs use. PendingMap is the entry open on the map
        /// creation screen and may not be in Songs yet.
        /// </summary>
        public SongEntry Selected, PendingMap;
        /// <summary>
        /// Entry a library click is still loading. LibrarySong and RememberClip prefer it so the UI
        /// and clip cache follow the latest choice before the load finishes.
        /// </summary>
        public SongEntry PendingSelection;
        /// <summary>
        /// PracticeStart, PracticeEnd and PracticeLoop are menu choices. BeginPracticeLoop copies
        /// them into the run* fields at run start, so edits during a run do not move the active
        /// loop.
        /// </summary>
        public float PlaybackSpeed = 1f, PracticeStart;
        public bool PracticeLoop;
        public float PracticeEnd;
        private bool runPracticeLoop;
        private float runLoopStart;
        private float runLoopEnd;
        /// <summary>
        /// Notes with time in [runLoopStart, runLoopEnd). RunScoring is built from this count for
        /// each loop pass, so the full score of one pass is based on the loop's notes and not the
        /// whole chart.
        /// </summary>
        private int loopNoteCount;
        /// <summary>
        /// Multiplayer runs never loop. Paused still counts as active, so Resume can see that the
        /// loop end has passed and restart the pass.
        /// </summary>
        public bool PracticeLoopActive => (ScreenState == GameScreen.Playing || ScreenState == GameScreen.Paused) && runPracticeLoop && !IsMultiplayerRun;
        public int PracticeIteration { get; private set; }
        public float LoopStart => runLoopStart;
        public float LoopEnd => runLoopEnd;
        private GameSettings runSettings;
        /// <summary>
        /// Selects the full playable span with looping off. With no loaded clip PlaybackEnd is 0,
        /// so the range collapses to 0..0.
        /// </summary>
        public void ResetPracticeRange()
        {
            PracticeStart = 0;
            PracticeEnd = PlaybackEnd;
            PracticeLoop = false;
        }
        /// <summary>
        /// Clamps the requested range against the current PlaybackEnd through PracticeRange.Clamp
        /// before storing it. Looping is refused for songs shorter than one playable second.
        /// </summary>
        public void ConfigurePractice(float start, float end, bool loop)
        {
            PracticeRange.Clamp(PlaybackEnd, ref start, ref end);
            PracticeStart = start;
            PracticeEnd = end;
            PracticeLoop = loop && PlaybackEnd >= 1f;
        }
        /// <summary>
        /// Re-clamps the stored menu range against the song being started, because the range may
        /// have been set while another PlaybackEnd applied. The loop counter starts at 1 when
        /// looping and 0 otherwise. Example of the half-open count: for range 10..20, notes at 10.0
        /// and 19.99 are counted and a note at 20.0 is not.
        /// </summary>
        private void BeginPracticeLoop(bool multiplayer)
        {
            float start = PracticeStart, end = PracticeEnd;
            PracticeRange.Clamp(PlaybackEnd, ref start, ref end);
            runPracticeLoop = !multiplayer && PracticeLoop && PlaybackEnd >= 1f;
            runLoopStart = start;
            runLoopEnd = end;
            PracticeIteration = runPracticeLoop ? 1 : 0;
            loopNoteCount = 0;
            foreach (SlashNote note in Chart)
                if (note.time >= start && note.time < end) loopNoteCount++;
        }
        /// <summary>
        /// The restart waits past the loop end by the distance a note can still be judged, so the
        /// last notes of the pass are cut or missed first. For example, offsetMs 30 at speed 1
        /// gives 0.03 s, and cutDepth 0.6 at TravelSpeed 12 gives 0.05 s, so the pass restarts once
        /// SongTime reaches end + 0.08.
        /// </summary>
        private bool TryRepeatPracticeLoop()
        {
            float judgementReach = Mathf.Max(0, JudgementOffset) + Settings.cutDepth / Stage.TravelSpeed;
            if (!PracticeLoopActive || SongTime < runLoopEnd + judgementReach) return false;
            RestartPracticeLoop();
            return true;
        }
        /// <summary>
        /// Starts a new pass from the loop start without leaving the run. All counters and the
        /// health bar reset, and scoring is rebuilt for loopNoteCount notes. The music is
        /// rescheduled with a 1.25 s lead-in.
        /// </summary>
        private void RestartPracticeLoop()
        {
            ClearNotes();
            Music.Stop();
            RunStart = runLoopStart;
            PracticeIteration++;
            Score = Combo = MaxCombo = Hits = Misses = Perfects = Good = BadDirections = Judged = 0;
            sumPoints = 0;
            Accuracy = 100;
            Health = 1;
            Failed = NewBest = false;
            CutSamples.Clear();
            // FindIndex returns -1 when no note starts at or after the loop start; using
            // Chart.Count then leaves the spawn loop in Update with nothing to add.
            nextNote = Chart.FindIndex(n => n.time >= runLoopStart);
            if (nextNote < 0) nextNote = Chart.Count;
            runScoring = new RunScoring(loopNoteCount, Difficulty, RunMultiplier);
            // The pointer flags make the next gameplay frame start a new swing at the current
            // position and ignore the mouse delta that built up across the restart, so no swing
            // stretches across the jump.
            pointerReady = false;
            skipPointerDelta = true;
            resumed = false;
            Stage.Saber(Vector2.zero, false);
            Schedule(runLoopStart, 1.25f);
            // Read after Schedule so that the first swing window of the new pass begins at the new
            // song position, not at the old pass's end.
            prevFrameSongTime = SongTime;
            UI.RecoverDamage(Health);
            UI.ResetPracticeHud();
            ScoreChanged?.Invoke();
            UI.UpdateHud();
        }
        /// <summary>
        /// StageRenderer, GameUI and the audio sources are created in Awake. MultiplayerController
        /// and GameUpdater are added to this object there.
        /// </summary>
        public StageRenderer Stage;
        public GameUI UI;
        public MultiplayerController Multi;
        public GameUpdater Updater;
        public AudioSource Music, MenuMusic;
        /// <summary>
        /// One-shot source for cut, click, hover and confirm sounds. Its volume follows master ×
        /// effects × the focus fade in UpdateFocusAudio.
        /// </summary>
        AudioSource effects;
        private AudioClip hitSound, missSound, clickSound, confirmSound;
        private AudioClip[] hitSounds;
        /// <summary>
        /// Raised whenever score, combo, accuracy or health changes, including changes copied from
        /// remote spectator frames.
        /// </summary>
        public event Action ScoreChanged;
        public SongEntry LibrarySong
        {
            get { return PendingSelection ?? Selected; }
        }
        /// <summary>
        /// True from BeginMultiplayerMatch or BeginSoloSpectatorPreview until RestoreSoloRunState.
        /// It stays true while the match is still loading.
        /// </summary>
        public bool IsMultiplayerRun { get; private set; }
        /// <summary>
        /// Real-time deadline for retrying window activation after a match starts. A negative value
        /// means no focus attempt is pending.
        /// </summary>
        private float multiplayerFocusDeadline = -1;
        public bool MultiplayerSpectating { get; private set; }
        /// <summary>
        /// Snapshot of the local result taken when a multiplayer player fails. Finish restores it
        /// so the results screen shows the player's own run rather than the spectated numbers that
        /// replaced it.
        /// </summary>
        private FailedRunResult failedRunResult;
        internal double FailurePresentationStartedAt { get; private set; } = double.NegativeInfinity;
        internal bool MultiplayerRunStarted { get; private set; }
        public bool MultiplayerFailed { get; private set; }
        /// <summary>
        /// In a multiplayer run, Pause does not stop the music and SongTime keeps following the DSP
        /// clock, so the run still advances while paused and Update keeps spawning and missing
        /// notes.
        /// </summary>
        public bool GameplayAdvancing { get { return Running || (IsMultiplayerRun && MultiplayerRunStarted && ScreenState == GameScreen.Paused); } }
        /// <summary>
        /// Handle of the running match or preview preparation coroutine. It is stopped before a new
        /// one begins and set to null when the coroutine ends or bails.
        /// </summary>
        private Coroutine multiplayerPreparation;
        /// <summary>
        /// Match start time in milliseconds on the match clock used by Multi.MatchNowMilliseconds.
        /// The preparation coroutine overwrites it with the start time the match confirms.
        /// </summary>
        private long multiplayerStartUtc;
        /// <summary>
        /// Solo menu state saved when a match or preview begins, because the match forces its own
        /// speed, start and difficulty. RestoreSoloRunState puts these values back.
        /// </summary>
        private float soloPlaybackSpeed;
        private float soloPracticeStart;
        private float soloPracticeEnd;
        private bool soloPracticeLoop;
        private string soloPracticeSong;
        private int soloDifficulty;
        /// <summary>
        /// Saves solo settings, marks the run as multiplayer and starts loading the room's map. If
        /// a multiplayer run is already active, its solo values are restored first, so the snapshot
        /// below captures solo values and not the previous match's forced ones.
        /// </summary>
        public void BeginMultiplayerMatch(RoomMap map, string round, long startUtc, bool watching)
        {
            if (multiplayerPreparation != null) StopCoroutine(multiplayerPreparation);
            if (IsMultiplayerRun) RestoreSoloRunState();
            soloPlaybackSpeed = PlaybackSpeed;
            soloPracticeStart = PracticeStart;
            soloDifficulty = Difficulty;
            soloPracticeEnd = PracticeEnd;
            soloPracticeLoop = PracticeLoop;
            soloPracticeSong = Selected?.id;
            IsMultiplayerRun = true; MultiplayerSpectating = watching;
            MultiplayerFailed = false; MultiplayerRunStarted = false;
            multiplayerStartUtc = startUtc;
            PlaybackSpeed = 1; PracticeStart = 0;
            multiplayerPreparation = StartCoroutine(PrepareMultiplayerMatch(map, round, watching));
        }
        /// <summary>
        /// Loads the round's map in stages, each bounded by a deadline: download (180 s), wait for
        /// other loads (same deadline), LoadSong, then wait up to 300 s for the others to be ready.
        /// After every wait, a cancelled run or a changed round ends the coroutine quietly, because
        /// the code that cancelled has already switched screens. A real failure goes through
        /// MultiplayerLoadFailed instead.
        /// </summary>
        private IEnumerator PrepareMultiplayerMatch(RoomMap map, string round, bool watching)
        {
            // Real-time seconds, so the deadline is not affected by time scale.
            float until = Time.realtimeSinceStartup + 180;
            if (!Multi.HasMap(map))
            {
                ClearNotes(); Music.Stop(); ReleasePointer(true); ScreenState = GameScreen.Loading; UI.Loading();
                Multi.DownloadLobbyMap(map);
                while (!Multi.HasMap(map) && IsMultiplayerRun && Multi.Match?.roundId == round && Time.realtimeSinceStartup < until) yield return null;
                if (!IsMultiplayerRun || Multi.Match?.roundId != round) { multiplayerPreparation = null; yield break; }
                if (!Multi.HasMap(map)) { MultiplayerLoadFailed("マップのダウンロードを完了できませんでした"); yield break; }
            }
            // A song counts as this map only when LobbyMapTransfer.IsInstalled accepts it as a
            // one-element library, so a freshly downloaded map is found by its install, not by
            // title.
            SongEntry song = Songs.FirstOrDefault(s => LobbyMapTransfer.IsInstalled(map, new[] { s }));
            if (song == null) { MultiplayerLoadFailed("マップがダウンロードされていません"); yield break; }
            while ((Busy || SelectionLoading) && Time.realtimeSinceStartup < until) yield return null;
            if (Busy || SelectionLoading) { MultiplayerLoadFailed("音楽の読み込みに時間がかかっています"); yield break; }
            ClearNotes(); Music.Stop(); ReleasePointer(true); ScreenState = GameScreen.Loading; UI.Loading();
            yield return LoadSong(song, true);
            if (!IsMultiplayerRun || Multi.Match?.roundId != round) { multiplayerPreparation = null; yield break; }
            // LoadSong can fail or be superseded without throwing, so the outcome is checked on
            // Selected: it must be this song, with a clip, an analysis and the map's difficulty.
            if (Selected != song || !Selected.clip || Selected.analysis == null || !Selected.HasDifficulty(map.difficulty))
            { MultiplayerLoadFailed("マップを読み込めませんでした"); yield break; }
            Difficulty = map.difficulty;
            PlayMods mods = ModRules.Normalize(map.mods);
            // A spectator whose match view falls back to local play gets AutoPlay added, so the
            // local copy of the map plays itself.
            if (watching && Multi.SpectatorSoloFallback) mods |= PlayMods.AutoPlay;
            var ready = Multi.PrepareMatch(round);
            until = Time.realtimeSinceStartup + 300;
            while (!ready.IsCompleted && IsMultiplayerRun && Multi.Match?.roundId == round && Time.realtimeSinceStartup < until) yield return null;
            if (!IsMultiplayerRun || Multi.Match?.roundId != round) { multiplayerPreparation = null; yield break; }
            if (!ready.IsCompleted || ready.IsCanceled || ready.IsFaulted)
            { MultiplayerLoadFailed("参加者の開始準備を確認できませんでした"); yield break; }
            // The start time confirmed by the match replaces the one passed to
            // BeginMultiplayerMatch before the run is scheduled.
            multiplayerStartUtc = Multi.Match.startUtcMs;
            multiplayerPreparation = null;
            StartRunCore(multiplayerStartUtc, mods);
        }
        /// <summary>
        /// Publishes a zero result (accuracy 100) for the local player, restores solo state and
        /// returns to the lobby page with the message as a toast.
        /// </summary>
        private void MultiplayerLoadFailed(string text)
        {
            Multi.PublishFinishedScore(0, 0, 100, 0);
            multiplayerPreparation = null;
            RestoreSoloRunState(); Multi.Page = MultiPage.Lobby; GoMulti(); UI.Toast(text);
        }
        /// <summary>
        /// Practice end and loop were chosen for a particular song, so they are restored only when
        /// the same song id is selected again; otherwise the range is reset to the new song's full
        /// span. Every multiplayer and spectator flag is cleared, and the spectator view is reset.
        /// </summary>
        private void RestoreSoloRunState()
        {
            PlaybackSpeed = soloPlaybackSpeed;
            PracticeStart = soloPracticeStart;
            Difficulty = soloDifficulty;
            if (Selected?.id == soloPracticeSong)
            {
                PracticeEnd = soloPracticeEnd;
                PracticeLoop = soloPracticeLoop;
            }
            else ResetPracticeRange();
            // The saved difficulty may not exist on whatever song is selected now, so it falls
            // back to the song's first difficulty.
            if (Selected != null && !Selected.HasDifficulty(Difficulty)) Difficulty = Selected.FirstDifficulty;
            IsMultiplayerRun = false; MultiplayerSpectating = false; MultiplayerRunStarted = false;
            SoloSpectatorPreview = false;
            MultiplayerFailed = false;
            ResetSpectatorView();
        }
        /// <summary>
        /// Overwrites the mod flags of the run's settings copy with the match's mods. StartRunCore
        /// calls it only for multiplayer runs, so the record key reflects the match rules and not
        /// the player's saved preferences.
        /// </summary>
        private static void ApplyRunMods(GameSettings settings, PlayMods mods)
        {
            settings.noFail = ModRules.Has(mods, PlayMods.NoFail);
            settings.freeDirection = ModRules.Has(mods, PlayMods.FreeCut);
            settings.nightcore = ModRules.Has(mods, PlayMods.Nightcore);
            settings.halfTime = ModRules.Has(mods, PlayMods.HalfTime);
            settings.hardcore = ModRules.Has(mods, PlayMods.Hardcore);
            settings.mirror = ModRules.Has(mods, PlayMods.Mirror);
            settings.autoPlay = ModRules.Has(mods, PlayMods.AutoPlay);
            settings.hidden = ModRules.Has(mods, PlayMods.Hidden);
        }
        /// <summary>
        /// Leaves a match in any phase. A player publishes the current totals if the run started,
        /// or zeros otherwise; spectators publish nothing. A disconnect goes to the room list with
        /// a toast, and a normal cancel returns to the lobby page.
        /// </summary>
        public void CancelMultiplayerRun(bool disconnected)
        {
            if (!IsMultiplayerRun) return;
            if (multiplayerPreparation != null) { StopCoroutine(multiplayerPreparation); multiplayerPreparation = null; }
            if (!MultiplayerSpectating) Multi.PublishFinishedScore(MultiplayerRunStarted ? Score : 0L, MultiplayerRunStarted ? Combo : 0, MultiplayerRunStarted ? Accuracy : 100, MultiplayerRunStarted ? MaxCombo : 0);
            ClearNotes(); Music.Stop(); ReleasePointer(true);
            RestoreSoloRunState(); Busy = false;
            ScreenState = GameScreen.Multiplayer; SettingsOpen = TutorialOpen = false;
            Multi.Page = disconnected ? MultiPage.Rooms : MultiPage.Lobby;
            UI.Multiplayer(); Preview();
            if (disconnected) UI.Toast("ロビーが終了しました");
        }
        /// <summary>
        /// Called each multiplayer frame with the judged song time. It counts as missed every note
        /// more than one cut depth (in time, cutDepth / TravelSpeed with speed floored at 0.1)
        /// behind that time, both live notes not already missed and chart notes never spawned, and
        /// advances nextNote past them. This settles notes skipped when frames stall or when a late
        /// joiner starts with nextNote 0. Spectators only despawn, without scoring.
        /// </summary>
        private void CatchUpMultiplayerNotes(float judgedTime)
        {
            float reach = Settings.cutDepth / Mathf.Max(.1f, Stage.TravelSpeed); int missed = 0;
            for (int i = active.Count - 1; i >= 0; i--)
            {
                var live = active[i];
                if (live.data.time >= judgedTime - reach) continue;
                // Notes already marked missed were counted when they passed the hit plane, so they
                // are only despawned here.
                if (!live.missed) { missed++; if (!MultiplayerSpectating) { CutSamples.Add(new CutSample(live.data.time, 0, true)); CaptureSpectatorJudgement(live.data, true); } }
                Stage.Despawn(live.view); active.RemoveAt(i);
            }
            while (nextNote < Chart.Count && Chart[nextNote].time < judgedTime - reach)
            { if (!MultiplayerSpectating) { CutSamples.Add(new CutSample(Chart[nextNote].time, 0, true)); CaptureSpectatorJudgement(Chart[nextNote], true); } nextNote++; missed++; }
            if (missed == 0 || MultiplayerSpectating) return;
            Misses += missed; Judged += missed; Combo = 0;
            Accuracy = Judged == 0 ? 100 : sumPoints / Judged;
            // Damage is multiplied by the number of notes caught up, so three skipped notes cost
            // three misses of health at once. AutoPlay runs take no damage. The fail check happens
            // later in Update.
            if (!ModRules.Has(RunMods, PlayMods.AutoPlay)) Health = Mathf.Max(0, Health - missed * ModRules.Damage(Difficulty, RunMods));
            UI.TakeDamage(Health); ScoreChanged?.Invoke();
        }
        internal int MultiplayerFocusRequests { get; private set; }
        internal int MultiplayerFocusFallbacks { get; private set; }
        /// <summary>
        /// Tries to bring the game window to the front when a match run starts. It resets the retry
        /// timer and makes a first attempt right away; TickMultiplayerWindowFocus keeps retrying
        /// for 1.2 s.
        /// </summary>
        private void BeginMultiplayerWindowFocus()
        {
            // Window focusing is skipped in the editor and during verification, unless
            // verification explicitly enables it. WindowsGameFocus calls user32, so other systems skip it too.
            if (Application.isEditor || !OperatingSystem.IsWindows() || (VerificationRunner.Active && !WindowsGameFocus.VerificationEnabled)) return;
            MultiplayerFocusRequests++;
            multiplayerFocusDeadline = Time.realtimeSinceStartup + 1.2f;
            nextMultiplayerFocus = 0;
            TickMultiplayerWindowFocus();
        }
        private float nextMultiplayerFocus;
        /// <summary>
        /// Runs every frame while a focus attempt is pending. It stops once the window is active,
        /// an activation succeeds, or the run stops advancing. Activation is retried at most every
        /// 0.12 s. When the 1.2 s deadline passes, WindowsGameFocus.NotifyStart is called instead
        /// and the fallback is counted.
        /// </summary>
        private void TickMultiplayerWindowFocus()
        {
            if (multiplayerFocusDeadline < 0) return;
            if (!IsMultiplayerRun || !MultiplayerRunStarted || !GameplayAdvancing)
            {
                multiplayerFocusDeadline = -1;
                return;
            }
            if (WindowsGameFocus.IsActive) { multiplayerFocusDeadline = -1; return; }
            if (Time.realtimeSinceStartup > multiplayerFocusDeadline)
            {
                multiplayerFocusDeadline = -1;
                MultiplayerFocusFallbacks++;
                WindowsGameFocus.NotifyStart();
                return;
            }
            if (Time.realtimeSinceStartup >= nextMultiplayerFocus)
            {
                nextMultiplayerFocus = Time.realtimeSinceStartup + .12f;
                if (WindowsGameFocus.TryActivate()) multiplayerFocusDeadline = -1;
            }
        }
        /// <summary>
        /// True while SelectLibrarySong is loading library picks. Many entry points treat it like
        /// Busy, and ChooseSong queues new picks while it is set.
        /// </summary>
        public bool SelectionLoading { get; private set; }
        public bool LibraryArtworkPreloading { get; private set; }
        /// <summary>
        /// The run's chart after mods, sorted so that FindIndex and nextNote can walk it by time.
        /// Spectator judgements refer to notes by their index in this list.
        /// </summary>
        public List<SlashNote> Chart = new List<SlashNote>();
        /// <summary>
        /// Index of the next chart note to spawn. Notes before it have already been spawned or
        /// skipped as missed.
        /// </summary>
        int nextNote;
        public long Score; public int Combo, MaxCombo, Hits, Misses, Perfects, Good, BadDirections, Judged;
        /// <summary>
        /// Built at run start and at each loop pass for a fixed note total. Score is read back from
        /// it after each hit.
        /// </summary>
        private RunScoring runScoring;
        public float Accuracy = 100, Health = 1;
        public float RunStart, FinishTime;
        public bool IsPractice, Failed, NewBest;
        /// <summary>
        /// Busy is set during song loads and YouTube imports, and most navigation, import and run
        /// entry points refuse to act while it is set.
        /// </summary>
        public bool Busy, SettingsOpen, TutorialOpen;
        public bool AudioSyncGuideOpen { get; internal set; }
        public PlayMods RunMods { get; private set; }
        /// <summary>
        /// Key under which this run's best record is stored in GamePrefs. It is built from the
        /// song, difficulty, the run's settings copy and speed.
        /// </summary>
        public string RunRecordKey { get; private set; }
        public long? PreviousBest { get; private set; }
        public string Status = "準備しています…", ErrorMessage = "";
        /// <summary>
        /// dspAnchor is the DSP time at which song time equals anchorTime. pausedTime freezes
        /// SongTime during a solo pause and the failure presentation.
        /// </summary>
        double dspAnchor; float anchorTime, pausedTime;
        float sumPoints;
        /// <summary>
        /// Set by Resume. It holds SongTime at anchorTime during the resume lead-in and blocks
        /// swings until the countdown ends.
        /// </summary>
        bool resumed;
        /// <summary>
        /// virtualMouse is the relative pointer's position in screen pixels. lastMouse is its
        /// position at the end of the previous gameplay frame, and the two form the ends of each
        /// frame's swing.
        /// </summary>
        Vector2 lastMouse, virtualMouse;
        RelativePointer pointer = new RelativePointer();
        public Vector2 PointerPosition { get { return pointer.Position; } }
        /// <summary>
        /// Set when the cursor is captured or a loop pass restarts, so the first mouse delta
        /// afterwards is dropped and the pointer does not jump.
        /// </summary>
        bool skipPointerDelta;
        Vector2 pointerExtent;
        /// <summary>
        /// Song time at the end of the previous gameplay frame. It marks the start of the time
        /// window ProcessSwing checks.
        /// </summary>
        float prevFrameSongTime;
        bool pointerReady;
        /// <summary>
        /// Spawned notes in spawn order. They are removed when cut or when they pass the camera.
        /// </summary>
        readonly List<LiveNote> active = new List<LiveNote>();
        /// <summary>
        /// Most recently used entries that own a loaded clip, newest last, capped at three by
        /// RememberClip.
        /// </summary>
        readonly List<SongEntry> clipCache = new List<SongEntry>();
        string persistent;
        /// <summary>
        /// Ids removed from the library. They are kept in the manifest so bundled songs with these
        /// ids stay hidden after a restart.
        /// </summary>
        List<string> deletedMaps = new List<string>();
        /// <summary>
        /// Entries whose preparation is running. PrepareSong, PreloadAll and
        /// DeleteStoredAudioAfterRelease wait on it so that one entry is not prepared twice or
        /// deleted while it is being read.
        /// </summary>
        HashSet<SongEntry> preparing = new HashSet<SongEntry>();
        /// <summary>
        /// Failure message kept per entry. PrepareSong skips entries listed here until ChooseSong
        /// removes them for a retry.
        /// </summary>
        Dictionary<SongEntry, string> prepareErrors = new Dictionary<SongEntry, string>();
        /// <summary>
        /// Shared cancellation for background analysis and lobby map installs. It is cancelled and
        /// disposed in OnDestroy.
        /// </summary>
        readonly System.Threading.CancellationTokenSource audioLoads = new System.Threading.CancellationTokenSource();
        bool audioFocused = true;
        /// <summary>
        /// Focus fade value between 0 and 1. UpdateFocusAudio moves it toward 0 when muted while
        /// unfocused, and toward 1 otherwise.
        /// </summary>
        float focusGain = 1;
        /// <summary>
        /// True while BootSong's startup load runs, so library navigation and new selections are
        /// not blocked by the Busy flag that load sets.
        /// </summary>
        bool bootLoading;
        /// <summary>
        /// Incremented by each ChooseSong. LoadSong compares it with the value captured at its
        /// start to detect a newer selection.
        /// </summary>
        int librarySelectionRevision;
        public readonly List<CutSample> CutSamples = new List<CutSample>();

        /// <summary>
        /// Base speed times the mods' speed factor. It scales song time against DSP time, the music
        /// pitch and the judgement offset.
        /// </summary>
        public float EffectiveSpeed => PlaybackSpeed * ModRules.Speed(RunMods);
        public float RunMultiplier => ModRules.Multiplier(RunMods);
        /// <summary>
        /// Audio offset converted to song seconds at the current speed, for example 40 ms at 1.5×
        /// gives 0.06 s. Judged time is SongTime minus this.
        /// </summary>
        private float JudgementOffset => Settings.offsetMs * 0.001f * EffectiveSpeed;
        /// <summary>
        /// Verification and smoke-test runs keep input active without window focus.
        /// </summary>
        public bool GameplayInputActive => Running && (audioFocused || VerificationRunner.Active || ReleaseSmoke.Active);

        /// <summary>
        /// Song position in seconds. It is frozen during a solo pause and the failure presentation.
        /// Otherwise it is anchorTime plus the DSP time since the anchor, scaled by EffectiveSpeed,
        /// so it runs negative during a fresh start's lead-in: 2.5 s before an anchor at 0 it reads
        /// -2.5. After a resume it stays at anchorTime until the anchor is reached, so time does
        /// not step back before the pause point.
        /// </summary>
        public float SongTime
        {
            get
            {
                if ((ScreenState == GameScreen.Paused && !IsMultiplayerRun) || ScreenState == GameScreen.Failing)
                    return pausedTime;
                return anchorTime + (resumed && AudioSettings.dspTime < dspAnchor ? 0f : (float)(AudioSettings.dspTime - dspAnchor) * EffectiveSpeed);
            }
        }
        /// <summary>
        /// Seconds of real DSP time until the anchor. Positive during a lead-in, negative once
        /// playback has passed it.
        /// </summary>
        public float Countdown { get { return (float)(dspAnchor - AudioSettings.dspTime); } }
        /// <summary>
        /// Where a run ends. With analysis endingRevision 1 it is one second past the last audible
        /// point, capped at the clip length; for example clip 200 s and audibleEnd 185 s give 186
        /// s. Otherwise it is the clip length. It is 0 with no clip loaded.
        /// </summary>
        public float PlaybackEnd
        {
            get
            {
                if (!Selected?.clip) return 0;
                return Mathf.Min(Selected.clip.length, Selected.analysis?.endingRevision == 1 ? Selected.analysis.audibleEnd + 1f : Selected.clip.length);
            }
        }
        public bool Running { get { return ScreenState == GameScreen.Playing; } }

        /// <summary>
        /// Runs before the first scene loads and creates the app object if the scene does not
        /// already contain one, so the game starts from an empty scene.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Bootstrap()
        {
            if (FindAnyObjectByType<HopSlashApp>() == null)
                new GameObject("HopSlash").AddComponent<HopSlashApp>();
        }

        /// <summary>
        /// Builds everything in dependency order. Settings load first because the stage, volumes
        /// and UI read them. Sounds load before ApplySettings chooses the hit sound. UI exists
        /// before LoadLibrary and Home. A probe or verification launch picks the first song instead
        /// of a random one, so startup is repeatable. With an empty library it stops before artwork
        /// preload and the boot load.
        /// </summary>
        void Awake()
        {
            StartupProbe.Mark("app-awake");
            Instance = this;
            Settings = GameSettings.Load();
            persistent = GameStorage.Root;
            Directory.CreateDirectory(Path.Combine(persistent, "Songs"));
            Directory.CreateDirectory(Path.Combine(persistent, "Cache"));
            TransferCacheStorage.TrimAtStartup();
            Application.runInBackground = true;
            Stage = new GameObject("HopSlash Stage").AddComponent<StageRenderer>();
            Stage.Initialize(Settings);
            StartupProbe.Mark("stage-ready");
            Music = gameObject.AddComponent<AudioSource>();
            Music.playOnAwake = false; Music.spatialBlend = 0; Music.priority = 0;
            MenuMusic = gameObject.AddComponent<AudioSource>();
            MenuMusic.playOnAwake = false; MenuMusic.spatialBlend = 0; MenuMusic.loop = true;
            effects = gameObject.AddComponent<AudioSource>();
            effects.playOnAwake = false; effects.spatialBlend = 0;
            hitSound = Resources.Load<AudioClip>("Audio/Hit");
            missSound = Resources.Load<AudioClip>("Audio/Miss");
            clickSound = Resources.Load<AudioClip>("Audio/Click");
            confirmSound = Resources.Load<AudioClip>("Audio/Confirm");
            // Each configured cut sound name maps to a resource path with its first letter
            // upper-cased and the rest lower-cased, so a name "soft" loads "Audio/CutSoft".
            // ApplySettings indexes this array with Settings.hitSound.
            hitSounds = GameSettings.CutSoundNames.Select(n => Resources.Load<AudioClip>("Audio/Cut" + char.ToUpper(n[0]) + n.Substring(1).ToLowerInvariant())).ToArray();
            StartupProbe.Mark("sounds-ready");
            Multi = gameObject.AddComponent<MultiplayerController>();
            Updater = gameObject.AddComponent<GameUpdater>();
            UI = new GameObject("HopSlash UI").AddComponent<GameUI>();
            UI.Initialize(this);
            LoadLibrary();
            Collections = MapCollections.Load();
            History = PlayHistory.Load();
            History.ResetPreviousScoring();
            ApplySettings(false);
            UI.Home();
            StartupProbe.Mark("home-built");
            gameObject.AddComponent<DiscordPresence>();
            bool preload = StartupProbe.Active || Environment.GetCommandLineArgs().Contains("--verify-hopslash");
            if (Songs.Count == 0) return;
            Selected = Songs[preload ? 0 : UnityEngine.Random.Range(0, Songs.Count)];
            StartCoroutine(PreloadArtwork());
            StartCoroutine(BootSong());
        }

        /// <summary>
        /// Preloads cover art with the selected song's cover first and the rest sorted by title,
        /// case-insensitively in the current culture. The flag is cleared in a finally block, so
        /// coroutines waiting on it continue even if the preload throws.
        /// </summary>
        IEnumerator PreloadArtwork()
        {
            LibraryArtworkPreloading = true;
            StartupProbe.Mark("artwork-preload-started");
            string[] covers = new[] { Selected?.imagePath }.Concat(Songs.OrderBy(s => s.title, StringComparer.CurrentCultureIgnoreCase).Select(s => s.imagePath)).ToArray();
            try { yield return CoverArt.Preload(covers); }
            finally { LibraryArtworkPreloading = false; StartupProbe.Mark("artwork-preload-ready"); }
        }

        /// <summary>
        /// Waits for the first frame to render and for artwork to finish, then loads the startup
        /// song without a loading screen. It skips the load if the user has already started another
        /// load or removed that song. It then starts background preparation of the rest of the
        /// library.
        /// </summary>
        IEnumerator BootSong()
        {
            yield return new WaitForEndOfFrame();
            while (LibraryArtworkPreloading) yield return null;
            if (!Busy && !SelectionLoading && Selected != null && Songs.Contains(Selected))
            {
                bootLoading = true;
                try { yield return LoadSong(Selected, false); }
                finally { bootLoading = false; }
            }
            PreloadLibrary();
        }

        /// <summary>
        /// Registers the bundled songs, then applies the saved manifest. Deleted ids hide bundled
        /// entries. A saved entry whose id matches a bundled song only updates that song's
        /// metadata. Other saved entries are added when their audio file still exists. Any
        /// exception is logged, and the library keeps whatever was added before the failure.
        /// </summary>
        void LoadLibrary()
        {
            AddBundledSong("first-light", "First Light", "HopSlash", "FirstLight.wav", 255);
            AddBundledSong("solo", "Solo", "Clean Bandit feat. Demi Lovato", "Solo.mp3", 159);
            AddBundledSong("edamame", "edamame", "bbno$ & Rich Brian", "edamame.mp3", 159);
            string manifest = Path.Combine(persistent, "library.json");
            if (!File.Exists(manifest)) return;
            try
            {
                LibraryManifest saved = JsonUtility.FromJson<LibraryManifest>(File.ReadAllText(manifest));
                bool changed = false;
                deletedMaps.AddRange(saved.deletedIds ?? new List<string>());
                Songs.RemoveAll(s => deletedMaps.Contains(s.id));
                foreach (var song in saved.songs)
                {
                    changed |= song.MigrateDifficulties();
                    SongEntry existing = Songs.Find(s => s.id == song.id);
                    if (existing != null)
                    {
                        existing.title = song.title; existing.artist = song.artist; existing.bpmOverride = song.bpmOverride;
                        existing.imagePath = song.imagePath; existing.youtubeUrl = song.youtubeUrl; existing.difficultyMask = song.difficultyMask;
                        existing.mapRevision = 2;
                    }
                    else if (File.Exists(song.path))
                    {
                        // A second entry with the same audio path is added only when its installed
                        // hash passes LobbyMapTransfer.IsHash, so installed lobby maps may share
                        // audio with another entry.
                        if (!Songs.Any(s => s.path == song.path) || LobbyMapTransfer.IsHash(LobbyMapTransfer.InstalledHash(song))) Songs.Add(song);
                    }
                }
                // Entries whose difficulties were migrated are written back once, so the migration
                // does not run on every start.
                if (changed) SaveLibrary();
            }
            catch (Exception exception) { Debug.LogWarning("Library could not be restored: " + exception.Message); }
        }

        /// <summary>
        /// The difficulty value is a bitmask over the eight chart levels. 255 sets all eight bits.
        /// Bundled songs whose file is absent from StreamingAssets are left out.
        /// </summary>
        void AddBundledSong(string id, string title, string artist, string file, int difficulties)
        {
            string path = Path.Combine(Application.streamingAssetsPath, "Songs", file);
            if (File.Exists(path)) Songs.Add(new SongEntry { id = id, title = title, artist = artist, path = path, difficultyMask = difficulties });
        }

        /// <summary>
        /// Rewrites the whole manifest from the current list. The BPM override of the entry with id
        /// "solo" is also kept in GamePrefs, because LoadSong reloads that entry's override from
        /// there.
        /// </summary>
        void SaveLibrary()
        {
            LibraryManifest manifest = new LibraryManifest { songs = Songs.ToList(), deletedIds = deletedMaps.ToList() };
            File.WriteAllText(Path.Combine(persistent, "library.json"), JsonUtility.ToJson(manifest, true));
            if (Selected != null && Selected.id == "solo")
                GamePrefs.SetFloat("HopSlash.SoloBpm", Selected.bpmOverride);
        }

        /// <summary>
        /// Removes a song after choosing its successor, because UI.MapAfterDeletion needs the entry
        /// still in the list. The id is recorded as deleted and dropped from every collection, the
        /// manifest is saved, the preview is stopped if the song was playing, and its stored audio
        /// is deleted when no other entry uses it. The successor is then selected.
        /// </summary>
        public void DeleteMap(SongEntry entry)
        {
            if (Busy || SelectionLoading || !Songs.Contains(entry)) return;
            SongEntry nextSong = Selected == entry ? UI.MapAfterDeletion(entry) : null;
            Songs.Remove(entry);
            if (!deletedMaps.Contains(entry.id)) deletedMaps.Add(entry.id);
            foreach (var collection in Collections.items) collection.songIds.RemoveAll(id => id == entry.id);
            Collections.Save();
            SaveLibrary();
            if (Selected == entry) { MenuMusic.Stop(); MenuMusic.clip = null; Selected = null; }
            PendingSelection = null;
            PendingMap = null;
            DeleteStoredAudio(entry);
            UI.Library();
            if (nextSong != null) ChooseSong(nextSong);
        }

        /// <summary>
        /// Despawns every live note view and clears stage effects. Used before any screen or run
        /// change so no notes are left on the stage.
        /// </summary>
        void ClearNotes()
        {
            foreach (var note in active) Stage.Despawn(note.view);
            active.Clear();
            Stage.ClearEffects();
        }

        /// <summary>
        /// A running match goes back to the lobby, and an open lobby asks for confirmation before
        /// calling this again. A running YouTube import is cancelled without navigating. If the
        /// selected song is an unsaved import, a saved song is loaded first and this runs again
        /// once it is ready.
        /// </summary>
        public void GoHome()
        {
            if (IsMultiplayerRun) { Multi.ReturnToLobby(); return; }
            if (Multi.Service.Current != null)
            {
                UI.ConfirmLobbyExit(GoHome);
                return;
            }
            if (Multi.Page == MultiPage.MapPicker) Multi.Back();
            if (YouTubeBusy) { CancelYouTube(); return; }
            if (Selected != null && !Songs.Contains(Selected))
            {
                PendingMap = null;
                StartCoroutine(ReturnToSavedMap(library: false));
                return;
            }
            ClearNotes();
            Music.Stop();
            ScreenState = GameScreen.Home;
            SettingsOpen = false; TutorialOpen = false;
            ReleasePointer();
            UI.Home(); Preview();
        }

        /// <summary>
        /// Mirrors GoHome, but the map picker inside a lobby may open the library without
        /// confirmation, and the library cannot open while a song is being analysed unless that is
        /// the startup load. Opening it also resumes background preparation.
        /// </summary>
        public void GoLibrary()
        {
            if (IsMultiplayerRun) { Multi.ReturnToLobby(); return; }
            if (Multi.Service.Current != null && Multi.Page != MultiPage.MapPicker)
            {
                UI.ConfirmLobbyExit(GoLibrary);
                return;
            }
            if (Busy && !bootLoading) { UI.Toast("音楽の解析が終わるまで、少しお待ちください"); return; }
            if (Selected != null && !Songs.Contains(Selected))
            {
                PendingMap = null;
                StartCoroutine(ReturnToSavedMap(library: true));
                return;
            }
            ClearNotes();
            Music.Stop();
            SettingsOpen = TutorialOpen = false;
            ScreenState = GameScreen.Library;
            ReleasePointer();
            UI.Library(); Preview();
            PreloadLibrary();
        }

        /// <summary>
        /// Selects a library song. A choice made while loading is queued rather than refused.
        /// Incrementing the revision tells any load in progress that it is stale. A song that is
        /// already prepared is applied at once; otherwise its old error is cleared so it is
        /// retried, it becomes the pending selection, and the running SelectLibrarySong loop picks
        /// it up or a new one starts.
        /// </summary>
        public void ChooseSong(SongEntry entry)
        {
            if (Busy && !SelectionLoading && !bootLoading) return;
            librarySelectionRevision++;
            Selected = entry;
            if (!entry.HasDifficulty(Difficulty)) Difficulty = entry.FirstDifficulty;
            if (entry.clip != null && entry.analysis != null && entry.HasCurrentCharts && !SelectionLoading)
            {
                Selected = entry;
                PendingSelection = null;
                ResetPracticeRange();
                Settings.menuPlayback = true;
                if (!entry.HasDifficulty(Difficulty)) Difficulty = entry.FirstDifficulty;
                UI.SelectionChanged();
                Preview();
                return;
            }
            prepareErrors.Remove(entry);
            PendingSelection = entry;
            if (SelectionLoading) { UI.SelectionChanged(); return; }
            StartCoroutine(SelectLibrarySong());
        }

        /// <summary>
        /// Loads pending selections until the loaded entry is still the one pending, so rapid
        /// clicks end on the last choice. A choice made during a load makes the loop go round
        /// again. Busy and the practice range are reset once, at the end.
        /// </summary>
        IEnumerator SelectLibrarySong()
        {
            SelectionLoading = true;
            Settings.menuPlayback = true;
            MenuMusic.Stop();
            UI.SelectionChanged();
            while (PendingSelection != null)
            {
                SongEntry entry = PendingSelection;
                yield return LoadSong(entry, false, librarySelection: true);
                if (PendingSelection == entry) { PendingSelection = null; break; }
            }
            SelectionLoading = false;
            Busy = false;
            ResetPracticeRange();
            if (Selected != null && !Selected.HasDifficulty(Difficulty)) Difficulty = Selected.FirstDifficulty;
            UI.SelectionChanged();
            Preview();
        }

        /// <summary>
        /// Moves the entry to the newest slot and evicts from the oldest end past three entries.
        /// Evicted clips are destroyed unless they belong to the selected or pending song; such an
        /// entry leaves the list with its clip intact. Example: cache A, B, C and loading D evicts
        /// A.
        /// </summary>
        void RememberClip(SongEntry entry)
        {
            clipCache.Remove(entry);
            clipCache.Add(entry);
            while (clipCache.Count > 3)
            {
                SongEntry oldest = clipCache[0];
                clipCache.RemoveAt(0);
                if (oldest != Selected && oldest != PendingSelection && oldest.clip)
                {
                    Destroy(oldest.clip);
                    oldest.clip = null;
                }
            }
        }

        /// <summary>
        /// Prepares and selects one song, setting Busy for the duration. Both revisions are
        /// captured at the start. After preparation, a load superseded by a newer library pick
        /// stops without touching the selection, and a load that failed after the lobby dissolved
        /// shows only a toast instead of switching screens.
        /// </summary>
        public IEnumerator LoadSong(SongEntry entry, bool showLoading, bool librarySelection = false)
        {
            int revision = lobbyDisconnectRevision;
            int selectionRevision = librarySelectionRevision;
            Busy = true; ErrorMessage = "";
            Music.Stop(); MenuMusic.Stop();
            if (showLoading) ScreenState = GameScreen.Loading;
            Status = "音楽を読み込んでいます";
            if (showLoading) UI.Loading();
            else if (!librarySelection) UI.UpdateHomeStatus(Status);

            yield return PrepareSong(entry);
            // A startup load overtaken by a user's pick leaves Busy equal to SelectionLoading, so
            // the newer selection's busy state is kept.
            if (bootLoading && !librarySelection && selectionRevision != librarySelectionRevision) { Busy = SelectionLoading; yield break; }
            // A superseded library pick returns silently. SelectLibrarySong's loop then loads the
            // newer pending entry.
            if (librarySelection && (selectionRevision != librarySelectionRevision || PendingSelection != entry)) yield break;
            if (prepareErrors.ContainsKey(entry) || entry.clip == null || entry.analysis == null || !entry.HasCurrentCharts)
            {
                string message = prepareErrors.TryGetValue(entry, out var error) ? error : "音楽を読み込めませんでした";
                if (revision == lobbyDisconnectRevision) FailLoad(message);
                else { Busy = false; ErrorMessage = Status = message; UI.Toast(message); }
                yield break;
            }
            Selected = entry;
            if (entry.id == "solo")
                entry.bpmOverride = GamePrefs.GetFloat("HopSlash.SoloBpm", 0f);
            // Called after Selected is set, so RememberClip's eviction keeps this clip.
            RememberClip(entry);
            Busy = false; Status = "READY TO PLAY";
            ResetPracticeRange();
            if (showLoading && revision == lobbyDisconnectRevision) ScreenState = GameScreen.Library;
            else if (ScreenState == GameScreen.Home && !librarySelection && !SettingsOpen) UI.Home();
            if (!librarySelection) Preview();
            Debug.Log(string.Format("HopSlash loaded {0}: {1:F2}s, {2:F2} BPM, charts: {3}",
                entry.title, entry.analysis.duration, entry.analysis.bpm,
                string.Join(", ", Enumerable.Range(0, 8).Where(entry.HasDifficulty).Select(d => entry.GetChart(d).Count))));
        }

        /// <summary>
        /// Counts entries whose analysis and current charts exist; audio clips are not required.
        /// </summary>
        public int LibraryReady { get { return Songs.Count(s => s.analysis != null && s.HasCurrentCharts); } }
        public bool LibraryPreloading { get { return preloader != null; } }

        /// <summary>
        /// Records the error and removes the entry from the preparation set right away, so waiters
        /// stop waiting without depending on the caller's finally block.
        /// </summary>
        void PrepareFailure(SongEntry entry, string message)
        {
            prepareErrors[entry] = message;
            preparing.Remove(entry);
        }

        /// <summary>
        /// Waits while another coroutine prepares the same entry, then returns early if the entry
        /// is now ready or has failed before. Membership in preparing is removed in a finally
        /// block, so even an interrupted preparation does not block the entry forever.
        /// </summary>
        IEnumerator PrepareSong(SongEntry entry)
        {
            while (preparing.Contains(entry)) yield return null;
            if (entry.clip != null && entry.analysis != null && entry.HasCurrentCharts) yield break;
            if (prepareErrors.ContainsKey(entry)) yield break;
            preparing.Add(entry);
            try
            {
                yield return PrepareAudio(entry);
            }
            finally
            {
                preparing.Remove(entry);
            }
        }

        /// <summary>
        /// Inside a lobby, every multiplayer page except the map picker is reset to the lobby page,
        /// even when Busy then stops the switch.
        /// </summary>
        public void GoMulti()
        {
            if (Multi.Service.Current != null && Multi.Page != MultiPage.MapPicker) Multi.Page = MultiPage.Lobby;
            if (Busy) return;
            ClearNotes();
            Music.Stop(); ReleasePointer();
            SettingsOpen = TutorialOpen = false;
            ScreenState = GameScreen.Multiplayer;
            UI.Multiplayer(); Preview();
        }

        /// <summary>
        /// Full preparation of one entry: checks the file exists, reads or computes the analysis,
        /// generates charts and then streams the clip. Probe and analysis run as tasks polled each
        /// frame, and a fault or cancellation becomes a stored error. A fresh analysis is cached as
        /// &lt;content hash&gt;-v5.json, so later launches skip it.
        /// </summary>
        IEnumerator PrepareAudio(SongEntry entry)
        {
            while (LibraryArtworkPreloading) yield return null;
            if (!File.Exists(entry.path)) { PrepareFailure(entry, "音声ファイルが見つかりません。"); yield break; }
            // Outside the editor, the tools folder is next to the player's data folder.
            string tools = Application.isEditor ? Path.Combine(Directory.GetCurrentDirectory(), "Tools", "YouTube") : Path.GetFullPath(Path.Combine(Application.dataPath, "..", "Tools", "YouTube"));
            yield return ReadAnalysisCache(entry);
            if (prepareErrors.ContainsKey(entry)) yield break;
            if (entry.analysis == null)
            {
                var probe = BoundedAudioAnalysis.Probe(entry.path, tools, audioLoads.Token);
                while (!probe.IsCompleted) yield return null;
                if (probe.IsFaulted || probe.IsCanceled)
                { PrepareFailure(entry, probe.Exception?.GetBaseException().Message ?? "読み込みを中止しました。"); yield break; }

                Status = "音の立ち上がりとビートを解析しています";
                UI.UpdateLoadingStatus(Status);
                var analysis = BoundedAudioAnalysis.Analyze(entry.path, tools, Path.Combine(persistent, "AnalysisTemp"), probe.Result, audioLoads.Token);
                while (!analysis.IsCompleted) yield return null;
                if (analysis.IsFaulted || analysis.IsCanceled)
                { PrepareFailure(entry, analysis.Exception?.GetBaseException().Message ?? "解析を中止しました。"); yield break; }
                entry.analysis = analysis.Result;
                // Non-bundled entries take the first 16 hex digits of the content hash as their
                // id, the same form ImportPath gives new imports.
                if (entry.id != "solo" && entry.id != "edamame" && entry.id != "first-light") entry.id = entry.contentHash.Substring(0, 16);
                try { File.WriteAllText(Path.Combine(persistent, "Cache", entry.contentHash + "-v5.json"), JsonUtility.ToJson(entry.analysis)); }
                catch (Exception exception) { Debug.LogWarning("Could not save analysis cache: " + exception.Message); }
            }
            yield return PrepareCharts(entry);
            if (prepareErrors.ContainsKey(entry)) yield break;
            // The chart counts now exist, so a library panel showing this pending song can refresh
            // before the clip finishes loading.
            if (PendingSelection == entry) UI.SelectionChanged();

            if (entry.clip == null)
            {
                string extension = Path.GetExtension(entry.path).ToLowerInvariant();
                // Extensions other than .wav and .ogg are decoded as MPEG.
                AudioType type = extension == ".wav" ? AudioType.WAV : extension == ".ogg" ? AudioType.OGGVORBIS : AudioType.MPEG;
                using (UnityWebRequest request = UnityWebRequestMultimedia.GetAudioClip(new Uri(entry.path).AbsoluteUri, type))
                {
                    ((DownloadHandlerAudioClip)request.downloadHandler).streamAudio = true;
                    request.timeout = 120;
                    yield return request.SendWebRequest();
                    if (request.result != UnityWebRequest.Result.Success)
                    { PrepareFailure(entry, "音声を再生できませんでした: " + request.error); yield break; }
                    entry.clip = DownloadHandlerAudioClip.GetContent(request);
                    // Clips shorter than two seconds are destroyed and rejected with the duration
                    // message.
                    if (entry.clip == null || entry.clip.length < 2f)
                    {
                        if (entry.clip) Destroy(entry.clip);
                        entry.clip = null;
                        PrepareFailure(entry, "2秒から20分の音声を選んでください。");
                        yield break;
                    }
                }
            }
        }

        /// <summary>
        /// Tries the cheapest sources first: an installed lobby map, then the library preparation
        /// snapshot, then a SHA-256 of the whole file, computed on the thread pool, which names the
        /// analysis cache file. A cached analysis is accepted only at version 5 with events, more
        /// than two energy and onset samples, a positive BPM and endingRevision at least 1. A
        /// rejected or unreadable cache leaves analysis null, so PrepareAudio analyzes the file
        /// again.
        /// </summary>
        IEnumerator ReadAnalysisCache(SongEntry entry)
        {
            if (entry.analysis != null) yield break;
            if (TryRestoreLobbyMap(entry)) yield break;
            var fastSnapshot = LibraryPreparationCache.Read(entry);
            while (!fastSnapshot.IsCompleted) yield return null;
            if (fastSnapshot.IsCompletedSuccessfully && fastSnapshot.Result != null)
            {
                LibraryPreparationCache.Apply(entry, fastSnapshot.Result);
                yield break;
            }
            string audioPath = entry.path, cacheRoot = Path.Combine(persistent, "Cache");
            // Path values are copied into locals first, so the worker thread does not read the
            // entry.
            var task = System.Threading.Tasks.Task.Run(() =>
            {
                using (var hash = System.Security.Cryptography.SHA256.Create())
                using (var stream = File.OpenRead(audioPath))
                {
                    string contentHash = BitConverter.ToString(hash.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
                    string cachePath = Path.Combine(cacheRoot, contentHash + "-v5.json");
                    return (contentHash, File.Exists(cachePath) ? File.ReadAllText(cachePath) : null);
                }
            });
            while (!task.IsCompleted) yield return null;
            // Only records the error; the caller checks prepareErrors and its own finally block
            // removes the entry from preparing.
            if (task.IsFaulted) { prepareErrors[entry] = "音声ファイルを読み込めませんでした"; yield break; }
            entry.contentHash = task.Result.Item1;
            if (task.Result.Item2 != null)
            {
                try
                {
                    var cached = JsonUtility.FromJson<SongAnalysis>(task.Result.Item2);
                    if (cached.version == 5 && cached.events?.Length > 0 && cached.energy?.Length > 2 && cached.onset?.Length > 2 && cached.bpm > 0 && cached.endingRevision >= 1)
                        entry.analysis = cached;
                }
                catch { }
            }
        }

        /// <summary>
        /// Generates charts for all eight difficulties on a worker thread. The BPM override is
        /// captured first, so a change during generation does not affect this run. The BPM used is
        /// stored on the entry with the charts, and a failed snapshot save is only logged, because
        /// the charts are already usable.
        /// </summary>
        IEnumerator PrepareCharts(SongEntry entry)
        {
            if (entry.HasCurrentCharts) yield break;
            float bpm = entry.bpmOverride; var analysis = entry.analysis;
            var task = System.Threading.Tasks.Task.Run(() => Enumerable.Range(0, 8).Select(d => ChartGenerator.Generate(analysis, d, bpm, true)).ToArray());
            while (!task.IsCompleted) yield return null;
            if (task.IsFaulted)
            { PrepareFailure(entry, "譜面を準備できませんでした"); yield break; }
            entry.charts = task.Result;
            entry.chartBpm = bpm;
            entry.chartWideJumps = true;
            var saved = LibraryPreparationCache.Save(entry);
            while (!saved.IsCompleted) yield return null;
            if (saved.IsFaulted) Debug.LogWarning("Could not save library preparation cache: " + saved.Exception.GetBaseException().Message);
        }

        Coroutine preloader;

        /// <summary>
        /// Only one preload coroutine runs at a time. PreloadAll clears the field when it ends.
        /// </summary>
        void PreloadLibrary()
        {
            if (preloader == null) preloader = StartCoroutine(PreloadAll());
        }

        /// <summary>
        /// Walks a snapshot of the library so additions and deletions during the walk cannot break
        /// enumeration. It waits while a run is playing or paused and while the entry is being
        /// prepared elsewhere, and skips entries deleted meanwhile. It only reads caches and
        /// generates charts, leaving audio analysis and clip loading to PrepareAudio.
        /// </summary>
        IEnumerator PreloadAll()
        {
            yield return null;
            while (LibraryArtworkPreloading) yield return null;
            foreach (SongEntry entry in Songs.ToArray())
            {
                while (Running || ScreenState == GameScreen.Paused) yield return null;
                while (preparing.Contains(entry)) yield return null;
                if (!Songs.Contains(entry)) continue;
                preparing.Add(entry);
                yield return ReadAnalysisCache(entry);
                if (entry.analysis != null) yield return PrepareCharts(entry);
                preparing.Remove(entry);
                yield return null;
            }
            preloader = null;
        }

        /// <summary>
        /// During a library selection the screen is left alone, so a failed pick does not pull the
        /// user out of the list.
        /// </summary>
        void FailLoad(string message)
        {
            Busy = false; ErrorMessage = message; Status = message;
            if (!SelectionLoading)
            {
                ScreenState = GameScreen.Library;
                UI.Library();
            }
            UI.Toast(message);
        }

        /// <summary>
        /// Plays the selected song on the menu source when nothing else is using audio. A newly
        /// assigned clip starts at 20% of its length but no later than 45 s: a 180 s clip starts at
        /// 36 s, a 300 s clip at 45 s. Setting the clip also happens when menu playback is off, so
        /// turning it on later resumes at the right song.
        /// </summary>
        public void Preview()
        {
            if (AudioSyncGuideOpen || Busy || SelectionLoading || !Selected?.clip || Running || ScreenState == GameScreen.Paused || ScreenState == GameScreen.Failing) return;
            UpdateFocusAudio(0);
            if (MenuMusic.clip != Selected.clip)
            {
                MenuMusic.Stop();
                MenuMusic.clip = Selected.clip;
                MenuMusic.time = Mathf.Min(45, Selected.clip.length * .2f);
            }
            if (Settings.menuPlayback && !MenuMusic.isPlaying) MenuMusic.Play();
        }

        /// <summary>
        /// The preference is saved right away. Turning it off pauses rather than stops, so turning
        /// it back on continues from the same point.
        /// </summary>
        public void TogglePreview()
        {
            if (AudioSyncGuideOpen || ScreenState == GameScreen.Paused || ScreenState == GameScreen.Failing || Running) return;
            Settings.menuPlayback = !Settings.menuPlayback;
            if (!Settings.menuPlayback) MenuMusic.Pause(); else Preview();
            Settings.Save();
        }

        /// <summary>
        /// Inside a lobby, creation is handled by TryCreateWithinLobby. An entry without a clip or
        /// analysis is loaded first, and LoadForEdit calls this again once it is ready.
        /// </summary>
        public void GoCreate(SongEntry entry = null)
        {
            if (TryCreateWithinLobby(entry)) return;
            if (Busy) return;
            if (entry != null && (entry.clip == null || entry.analysis == null))
            {
                StartCoroutine(LoadForEdit(entry));
                return;
            }
            SettingsOpen = TutorialOpen = false;
            ClearNotes(); Music.Stop();
            ScreenState = GameScreen.Create; PendingMap = entry;
            ReleasePointer();
            UI.CreateMap(entry); Preview();
        }

        /// <summary>
        /// Reopens the editor only if no lobby dissolved during the load and the loaded song is
        /// still selected with an analysis.
        /// </summary>
        IEnumerator LoadForEdit(SongEntry entry)
        {
            int revision = lobbyDisconnectRevision;
            yield return LoadSong(entry, true);
            if (revision == lobbyDisconnectRevision && Selected == entry && entry.analysis != null) GoCreate(entry);
        }

        /// <summary>
        /// Loads the first saved song so that navigation can continue from a song that is in the
        /// library. The target screen is reopened only if no lobby dissolved during the load; an
        /// empty library clears the selection and navigates at once.
        /// </summary>
        IEnumerator ReturnToSavedMap(bool library)
        {
            int revision = lobbyDisconnectRevision;
            if (Songs.Count == 0)
            {
                Selected = null;
                if (library) GoLibrary();
                else GoHome();
                yield break;
            }
            yield return LoadSong(Songs[0], true);
            if (revision != lobbyDisconnectRevision) yield break;
            if (library) GoLibrary();
            else GoHome();
        }

        /// <summary>
        /// Requires at least one difficulty checked, non-empty trimmed title and artist, and an
        /// analysis. Both names are cut to 120 characters. Clearing the deleted id lets a
        /// previously removed song be saved again.
        /// </summary>
        public bool SaveMap(SongEntry entry, string title, string artist)
        {
            if (entry != null && entry.difficultyMask == 0)
            { UI.Toast("生成する難易度にチェックを入れてください"); return false; }
            title = title.Trim(); artist = artist.Trim();
            if (entry == null || entry.analysis == null || title.Length == 0 || artist.Length == 0)
            { UI.Toast("曲名とArtist名を入力し、音楽を読み込んでください"); return false; }
            entry.title = title.Substring(0, Math.Min(120, title.Length));
            entry.artist = artist.Substring(0, Math.Min(120, artist.Length));
            deletedMaps.Remove(entry.id);
            if (!Songs.Contains(entry)) Songs.Add(entry);
            Selected = entry; PendingMap = null;
            SaveLibrary();
            UI.FocusCreatedMap();
            CompleteMapCreation();
            return true;
        }

        public void ImportAudio()
        {
            if (Busy) return;
            UI.AudioBrowser();
        }

        /// <summary>
        /// Accepts only MP3, WAV or OGG up to 250,000,000 bytes. The copy is named by the first 16
        /// hex digits of the file's SHA-256, so importing the same audio twice opens the existing
        /// entry instead. A draft import starts with no difficulties, so the creation screen asks
        /// for them. Errors are shown as a toast.
        /// </summary>
        public void ImportPath(string path, bool asDraft = false)
        {
            if (Busy) return;
            try
            {
                string extension = Path.GetExtension(path).ToLowerInvariant();
                if (!new[] { ".mp3", ".wav", ".ogg" }.Contains(extension)) throw new ArgumentException("MP3 / WAV / OGG を選んでください。");
                if (new FileInfo(path).Length > 250000000) throw new ArgumentException("250 MB 以下のファイルを選んでください。");
                string hash;
                using (var sha = System.Security.Cryptography.SHA256.Create())
                using (var stream = File.OpenRead(path)) hash = BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant().Substring(0, 16);
                string target = Path.Combine(persistent, "Songs", hash + extension);
                SongEntry exact = Songs.Find(s => s.id == hash || s.path == target);
                if (exact != null)
                {
                    if (asDraft) { PendingMap = exact; GoCreate(exact); }
                    else ChooseSong(exact);
                    UI.Toast("ライブラリにある曲を開きました");
                    return;
                }
                if (!File.Exists(target)) File.Copy(path, target);
                SongEntry entry = new SongEntry { id = hash, title = Path.GetFileNameWithoutExtension(path), artist = "LOCAL IMPORT", path = target, difficultyMask = (asDraft ? 0 : 255) };
                StartCoroutine(ImportAndAdd(entry, asDraft));
            }
            catch (Exception exception) { UI.Toast(exception.Message); }
        }

        /// <summary>
        /// After loading, a draft opens the creation screen and a normal import joins the library.
        /// If the lobby dissolved during the load, the library change still happens, but screen
        /// changes and the toast are skipped.
        /// </summary>
        IEnumerator ImportAndAdd(SongEntry entry, bool asDraft)
        {
            int revision = lobbyDisconnectRevision;
            yield return LoadSong(entry, true);
            if (Selected == entry && entry.analysis != null)
            {
                if (asDraft)
                {
                    PendingMap = entry;
                    if (revision == lobbyDisconnectRevision)
                    {
                        ScreenState = GameScreen.Create;
                        UI.CreateMap(entry);
                    }
                }
                else
                {
                    deletedMaps.Remove(entry.id);
                    Songs.Add(entry); SaveLibrary();
                    if (revision == lobbyDisconnectRevision) UI.Library();
                }
                if (revision == lobbyDisconnectRevision) UI.Toast(asDraft ? "生成する難易度を選択してください" : "マップを追加しました");
            }
        }

        /// <summary>
        /// Zero or negative clears the override; other values are clamped to 50..240, so 300
        /// becomes 240.
        /// </summary>
        public void OverrideBpm(float bpm)
        {
            if (Selected == null) return;
            Selected.bpmOverride = bpm <= 0 ? 0 : Mathf.Clamp(bpm, 50, 240);
            SaveLibrary();
            if (ScreenState == GameScreen.Library) UI.Library();
        }

        public void StartRun()
        {
            // Solo restarts are refused while any match exists, even before this client has joined
            // its run.
            if (IsMultiplayerRun || Multi.Match != null) { UI.Toast("マルチプレイ中はリトライできません"); return; }
            StartRunCore();
        }
        /// <summary>
        /// Starts a run from the selected song. Settings are deep-copied through JSON so match mods
        /// can change the copy without touching the player's settings. The chart is the
        /// difficulty's chart passed through ModRules.Chart for the run's mods. Solo runs start 2.5
        /// s ahead, at the loop start or at PracticeStart, which is clamped to at least one second
        /// before the end. Multiplayer runs wait for the start time, or if it has passed start
        /// inside the song: joining 3000 ms late at speed 1 gives RunStart 3.0 with no delay.
        /// </summary>
        private void StartRunCore(long? multiplayerStart = null, PlayMods? multiplayerMods = null)
        {
            if (Busy || Selected?.clip == null || Selected.analysis == null) { UI.Toast("音楽の読み込みが完了してから開始できます"); return; }
            if (!Selected.HasDifficulty(Difficulty)) Difficulty = Selected.FirstDifficulty;
            Click(true);
            ClearNotes();
            Music.Stop();
            MenuMusic.Pause();
            RunMods = multiplayerMods ?? ModRules.From(Settings);
            runSettings = JsonUtility.FromJson<GameSettings>(JsonUtility.ToJson(Settings));
            if (multiplayerMods.HasValue) ApplyRunMods(runSettings, RunMods);
            RunRecordKey = Selected.RecordKey(Difficulty, runSettings, PlaybackSpeed);
            Chart = ModRules.Chart(Selected.GetChart(Difficulty), RunMods);
            Stage.BindNoteOutlineChart(Chart);
            BeginPracticeLoop(multiplayerStart != null);
            Score = Combo = MaxCombo = Hits = Misses = Perfects = Good = BadDirections = Judged = 0;
            sumPoints = 0; Accuracy = 100; Health = 1;
            Failed = NewBest = false;
            failedRunResult = null;
            double now = multiplayerStart != null ? Multi.MatchNowMilliseconds : 0;
            float delay = multiplayerStart != null ? Mathf.Max(0, (float)((multiplayerStart.Value - now) / 1000d)) : 2.5f;
            RunStart = multiplayerStart != null
                ? Mathf.Clamp((float)((now - multiplayerStart.Value) / 1000d * EffectiveSpeed), 0, Mathf.Max(0, PlaybackEnd - .01f))
                : runPracticeLoop ? runLoopStart : Mathf.Clamp(PracticeStart, 0, Mathf.Max(0, PlaybackEnd - 1));
            // A solo run counts as practice when it loops, starts past 0 or uses any speed other
            // than 1; a multiplayer run counts as practice only for spectators. Practice runs do
            // not save records.
            IsPractice = multiplayerStart != null ? MultiplayerSpectating : runPracticeLoop || RunStart > 0 || Math.Abs(PlaybackSpeed - 1f) > .001;
            // Multiplayer starts from note 0 even when joining late, and CatchUpMultiplayerNotes
            // then counts the skipped notes as misses.
            nextNote = multiplayerStart != null ? 0 : Chart.FindIndex(n => n.time >= RunStart);
            if (nextNote < 0) nextNote = Chart.Count;
            // The note total for scoring is the loop's notes, the whole chart in multiplayer, or
            // the notes from the start point onward in solo play.
            runScoring = new RunScoring(runPracticeLoop ? loopNoteCount : multiplayerStart != null ? Chart.Count : Chart.Count - nextNote, Difficulty, RunMultiplier);
            CutSamples.Clear(); PreviousBest = null;
            ScreenState = GameScreen.Playing;
            SettingsOpen = TutorialOpen = false;
            pointerReady = false; resumed = false;
            float width = Screen.width;
            float height = Screen.height;
            virtualMouse = new Vector2(width * .5f, height * .5f);
            pointerExtent = new Vector2(width, height);
            pointer.Reset(pointerExtent);
            Schedule(RunStart, delay);
            // Read after Schedule so the first swing window starts at the new song position.
            prevFrameSongTime = SongTime;
            InitializeSpectatorRun();
            UI.Hud();
            CapturePointer();
            if (IsMultiplayerRun)
            {
                MultiplayerRunStarted = true;
                BeginMultiplayerWindowFocus();
                ScoreChanged?.Invoke();
            }
        }

        /// <summary>
        /// Anchors song time: anchorTime is reached delay seconds from now on the DSP clock. The
        /// music is set to the song position at the current speed and scheduled to start at the
        /// anchor, later by -time / speed when time is negative. In a practice loop, playback is
        /// also scheduled to stop at the loop end; for example, time 10, end 20 at speed 1.25 stops
        /// 8 s after the anchor.
        /// </summary>
        void Schedule(float time, float delay)
        {
            anchorTime = time;
            dspAnchor = AudioSettings.dspTime + delay;
            Music.Stop();
            Music.clip = Selected.clip;
            Music.loop = false;
            Music.pitch = EffectiveSpeed;
            Music.time = Mathf.Clamp(time, 0, Selected.clip.length - .01f);
            UpdateFocusAudio(0);
            Music.PlayScheduled(dspAnchor + Mathf.Max(0, -time) / EffectiveSpeed);
            if (PracticeLoopActive) Music.SetScheduledEndTime(dspAnchor + (runLoopEnd - time) / EffectiveSpeed);
        }

        /// <summary>
        /// Solo pauses stop the music and freeze SongTime at pausedTime. Multiplayer pauses only
        /// show the pause menu, and the song keeps running.
        /// </summary>
        public void Pause()
        {
            if (!Running) return;
            CancelHoldRetry();
            pausedTime = SongTime;
            if (!IsMultiplayerRun) Music.Stop();
            MenuMusic.Pause();
            ScreenState = GameScreen.Paused;
            ReleasePointer();
            UI.Pause();
        }
        /// <summary>
        /// If a loop pass had already reached its end when paused, a new pass starts instead of
        /// resuming. Solo play resumes with a 1.5 s lead-in from the paused point; multiplayer did
        /// not stop, so it is not rescheduled.
        /// </summary>
        public void Resume()
        {
            if (ScreenState != GameScreen.Paused) return;
            SettingsOpen = false;
            ScreenState = GameScreen.Playing;
            resumed = true; pointerReady = false;
            MenuMusic.Pause();
            if (PracticeLoopActive && pausedTime >= runLoopEnd) { RestartPracticeLoop(); UI.Hud(); CapturePointer(); return; }
            if (!IsMultiplayerRun) Schedule(pausedTime, 1.5f);
            prevFrameSongTime = SongTime;
            UI.Hud();
            CapturePointer();
        }
        /// <summary>
        /// Spectators do not lock the cursor, because they click to cycle targets.
        /// </summary>
        void CapturePointer()
        {
            if (MultiplayerSpectating) { ReleasePointer(false); return; }
            skipPointerDelta = true; pointerReady = false;
            Cursor.visible = false; Cursor.lockState = CursorLockMode.Locked;
            UI.SetRelativePointer(true);
        }
        /// <summary>
        /// When the cursor was locked, the OS cursor is moved to the virtual pointer, so unlocking
        /// leaves it where the saber was. It is not moved when the window has lost focus.
        /// </summary>
        void ReleasePointer(bool restorePosition = true)
        {
            bool wasLocked = Cursor.lockState == CursorLockMode.Locked;
            Cursor.lockState = CursorLockMode.None; Cursor.visible = true;
            UI?.SetRelativePointer(false);
            if (wasLocked && restorePosition && audioFocused) Mouse.current?.WarpCursorPosition(pointer.Position);
        }

        /// <summary>
        /// Losing focus cancels a held retry, frees the cursor and pauses a run, except under
        /// verification or a smoke test. Regaining focus during a run captures the cursor again,
        /// and the player resumes from the pause menu.
        /// </summary>
        void OnApplicationFocus(bool focus)
        {
            audioFocused = focus;
            if (!focus)
            {
                CancelHoldRetry();
                ReleasePointer(false);
                if (Running && !VerificationRunner.Active && !ReleaseSmoke.Active) Pause();
            }
            else if (Running)
            {
                CapturePointer();
            }
            RefreshFramePacing(false);
        }

        /// <summary>
        /// Asks FramePacingPolicy for vSync and frame cap from focus, run state and settings, and
        /// writes them only when they differ. Verification and smoke tests keep their own pacing
        /// unless verifyPolicy is passed.
        /// </summary>
        void RefreshFramePacing(bool verifyPolicy = false)
        {
            if (!verifyPolicy && (VerificationRunner.Active || ReleaseSmoke.Active)) return;
            FramePacingPolicy policy = FramePacingPolicy.Evaluate(audioFocused, GameplayAdvancing, Settings.fps, Settings.vSync);
            if (QualitySettings.vSyncCount != policy.vSyncCount) QualitySettings.vSyncCount = policy.vSyncCount;
            if (Application.targetFrameRate != policy.fps) Application.targetFrameRate = policy.fps;
        }

        /// <summary>
        /// Moves focusGain linearly at full range per 0.35 s, then shapes it with smoothstep, so a
        /// fade eases in and out; at focusGain 0.5 the curve is 0.5. Called with dt 0, it only
        /// reapplies volumes after a settings change. Menu music plays at half the menu volume
        /// setting.
        /// </summary>
        void UpdateFocusAudio(float dt)
        {
            float target = Settings.muteWhenUnfocused && !audioFocused ? 0f : 1f;
            focusGain = Mathf.MoveTowards(focusGain, target, dt / .35f);
            float curve = focusGain * focusGain * (3f - 2f * focusGain);
            Music.volume = Settings.master * Settings.music * curve;
            MenuMusic.volume = Settings.master * Settings.menuVolume * .5f * curve;
            effects.volume = Settings.master * Settings.effects * curve;
        }

        /// <summary>
        /// Ends a run and shows results. A multiplayer failure always counts as failed, and
        /// reaching within 0.05 s of PlaybackEnd counts as played to the end. A failed player's
        /// captured result replaces the spectated numbers before the score is published. A best
        /// record is saved only for a finished, non-practice, non-spectated run without AutoPlay:
        /// the first record or a higher score becomes the new best.
        /// </summary>
        public void Finish(bool failed = false)
        {
            if (!GameplayAdvancing) return;
            failed |= IsMultiplayerRun && MultiplayerFailed;
            bool playedToEnd = SongTime >= PlaybackEnd - .05f;
            CompleteSoloSpectatorPreview(!failed && playedToEnd);
            Failed = failed; FinishTime = Mathf.Max(0, SongTime);
            ScreenState = GameScreen.Results; SettingsOpen = false;
            Music.Stop(); ClearNotes();
            RestoreFailedRunResult();
            if (IsMultiplayerRun && !MultiplayerSpectating)
            {
                if (failed) Multi.PublishFailedScore(Score, Combo, Accuracy, MaxCombo);
                else Multi.PublishFinishedScore(Score, Combo, Accuracy, MaxCombo);
            }
            ReleasePointer();
            if (!failed && !IsPractice && playedToEnd && !MultiplayerSpectating && !ModRules.Has(RunMods, PlayMods.AutoPlay))
            {
                try { History.Add(this); }
                catch (Exception exception) { UI.Toast("記録を保存できませんでした: " + exception.Message); }
                PlayRecord previousRecord = null;
                try
                {
                    string previousJson = GamePrefs.GetString(RunRecordKey);
                    if (previousJson.Length > 0) previousRecord = JsonUtility.FromJson<PlayRecord>(previousJson);
                }
                catch { }
                PreviousBest = previousRecord?.score;
                NewBest = previousRecord == null || Score > previousRecord.score;
                if (NewBest)
                {
                    var record = new PlayRecord { score = Score, accuracy = Accuracy, maxCombo = MaxCombo, rank = Rank, date = DateTime.Now.ToString("yyyy-MM-dd") };
                    GamePrefs.SetString(RunRecordKey, JsonUtility.ToJson(record));
                    GamePrefs.Save();
                }
            }
            UI.Results();
            if (!failed) Click(true);
            Preview();
        }

        /// <summary>
        /// Derived from the run's current fields. Failure ranks F; SS needs 99.5% accuracy and no
        /// misses, so 99.7% with one miss ranks S. Lower bounds: S 95, A 88, B 75, C 60, otherwise
        /// D.
        /// </summary>
        public string Rank
        {
            get
            {
                if (Failed) return "F";
                if (Accuracy >= 99.5f && Misses == 0) return "SS";
                if (Accuracy >= 95f) return "S";
                if (Accuracy >= 88f) return "A";
                if (Accuracy >= 75f) return "B";
                if (Accuracy >= 60f) return "C";
                return "D";
            }
        }

        /// <summary>
        /// Uses the player's current settings and speed, not a run copy, so the menu shows the best
        /// for what would be played next. A missing or unreadable record returns null.
        /// </summary>
        public PlayRecord ReadRecord()
        {
            if (Selected == null) return null;
            try
            {
                string json = GamePrefs.GetString(Selected.RecordKey(Difficulty, Settings, PlaybackSpeed));
                return json.Length > 0 ? JsonUtility.FromJson<PlayRecord>(json) : null;
            }
            catch { return null; }
        }

        /// <summary>
        /// Window size to return to when leaving fullscreen. It is taken from the screen just
        /// before entering fullscreen.
        /// </summary>
        int windowWidth = 1600, windowHeight = 900;
        bool? appliedFullscreen;

        /// <summary>
        /// Settings are clamped before use. Fullscreen is applied only when it differs from what
        /// was last applied; appliedFullscreen starts null, so the first call applies it. Outside
        /// the editor, fullscreen uses the display's native size, and leaving it restores the saved
        /// window size.
        /// </summary>
        public void ApplySettings(bool persist = true)
        {
            Settings.Clamp();
            QualitySettings.vSyncCount = Settings.vSync ? 1 : 0;
            Application.targetFrameRate = Settings.fps;
            RefreshFramePacing(false);
            if (!Application.isEditor)
            {
                if (appliedFullscreen != Settings.fullscreen)
                {
                    if (Settings.fullscreen)
                    {
                        if (!Screen.fullScreen) { windowWidth = Screen.width; windowHeight = Screen.height; }
                        Screen.SetResolution(Display.main.systemWidth, Display.main.systemHeight, FullScreenMode.FullScreenWindow);
                    }
                    else if (Screen.fullScreen) Screen.SetResolution(windowWidth, windowHeight, FullScreenMode.Windowed);
                    appliedFullscreen = Settings.fullscreen;
                }
            }
            Stage.ApplySettings(Settings);
            UpdateFocusAudio(0);
            if (hitSounds != null) hitSound = hitSounds[Settings.hitSound];
            if (persist) Settings.Save();
        }
        public void Click(bool confirm = false)
        {
            if (AudioSyncGuideOpen) return;
            effects.pitch = 1;
            // Either clip may fail to load from Resources, so a missing clip plays nothing.
            if (confirm ? confirmSound : clickSound) effects.PlayOneShot(confirm ? confirmSound : clickSound, .6f);
        }

        float lastHover = -1;
        AudioClip hoverSound;
        /// <summary>
        /// Plays at most once per 65 ms. The sound is built once on first use: 1323 samples at
        /// 22050 Hz is 0.06 s, the frequency term falls from 960 to 820 over that span, and a
        /// half-sine envelope with exponential decay and 0.25 gain keeps it short and soft.
        /// </summary>
        public void Hover()
        {
            if (!effects || Time.unscaledTime - lastHover < .065f) return;
            lastHover = Time.unscaledTime;
            if (!hoverSound)
            {
                const int rate = 22050;
                float[] data = new float[1323];
                for (int i = 0; i < data.Length; i++)
                {
                    float time = i / (float)rate;
                    data[i] = Mathf.Sin(time * 2 * Mathf.PI * (960 - 140 * time / .06f)) * Mathf.Sin(Mathf.PI * i / data.Length) * Mathf.Exp(-time * 48) * .25f;
                }
                hoverSound = AudioClip.Create("Menu hover", data.Length, 1, rate, false);
                hoverSound.SetData(data, 0);
            }
            effects.pitch = 1;
            effects.PlayOneShot(hoverSound, .16f);
        }

        /// <summary>
        /// A multiplayer player who fails switches to spectating instead. A solo failure freezes
        /// song time, stops audio and shows the failure effect for its duration. If nothing left
        /// the Failing state meanwhile, the state is set back to Playing, because Finish only acts
        /// while gameplay advances.
        /// </summary>
        IEnumerator FailSequence()
        {
            if (TryBeginMultiplayerFailure()) yield break;
            pausedTime = SongTime;
            ScreenState = GameScreen.Failing;
            Music.Stop();
            MenuMusic.Stop();
            ReleasePointer(true);
            FailurePresentationStartedAt = Time.realtimeSinceStartupAsDouble;
            UI.Failure();
            yield return new WaitForSecondsRealtime(StageFailedPresentation.Duration(Settings.reducedMotion));
            if (ScreenState != GameScreen.Failing) yield break;
            ScreenState = GameScreen.Playing;
            Finish(true);
        }
        private const float HoldRetryDuration = 1f;
        private float holdRetryElapsed;
        private bool holdRetryRequiresRelease;
        /// <summary>
        /// Fill fraction of the hold-to-retry bar, 0 to 1.
        /// </summary>
        internal float HoldRetryProgress => Mathf.Clamp01(holdRetryElapsed / HoldRetryDuration);
        internal bool HoldRetryRequiresRelease => holdRetryRequiresRelease;

        /// <summary>
        /// Reads the keyboard once. A press of Space, Escape or Ctrl+O this frame blocks retry, so
        /// those shortcuts cannot also trigger R. Focus requires both the app's own flag and
        /// Unity's.
        /// </summary>
        bool TickHoldRetry()
        {
            Keyboard keyboard = Keyboard.current;
            bool blockedShortcut = keyboard != null && (
                keyboard.spaceKey.wasPressedThisFrame || keyboard.escapeKey.wasPressedThisFrame ||
                (keyboard.ctrlKey.isPressed && keyboard.oKey.wasPressedThisFrame));
            bool windowFocused = audioFocused && Application.isFocused;
            if (TickResultsRetry(keyboard?.rKey.wasPressedThisFrame ?? false, windowFocused, blockedShortcut)) return true;
            return TickHoldRetry(keyboard?.rKey.isPressed ?? false, Time.unscaledDeltaTime, windowFocused, blockedShortcut);
        }

        /// <summary>
        /// A single R press on the results screen retries through the UI when no dialog, load,
        /// match or text input is in the way.
        /// </summary>
        internal bool TickResultsRetry(bool pressed, bool focused, bool blockedShortcut = false)
        {
            if (!pressed || holdRetryRequiresRelease || ScreenState != GameScreen.Results || !focused ||
                blockedShortcut || SettingsOpen || TutorialOpen || AudioSyncGuideOpen || Busy || SelectionLoading ||
                IsMultiplayerRun || Multi == null || Multi.Match != null || Selected?.clip == null ||
                Selected.analysis == null || HoldRetryInputBlocked()) return false;
            CancelHoldRetry();
            return UI != null && UI.TryRetryResults();
        }

        /// <summary>
        /// During play R must be held for one second. Each frame adds at most 0.1 s and NaN or
        /// infinite deltas add nothing, so a long hitch cannot finish the hold: it takes at least
        /// ten frames. After any cancel the key has to be released while focused before a new hold
        /// counts; a release while unfocused keeps that requirement.
        /// </summary>
        internal bool TickHoldRetry(bool pressed, float deltaTime, bool focused, bool blockedShortcut = false)
        {
            if (!pressed) { holdRetryRequiresRelease = !focused; SetHoldRetryElapsed(0f); return false; }
            if (!Running || !focused || blockedShortcut || SettingsOpen || TutorialOpen || AudioSyncGuideOpen ||
                Busy || SelectionLoading || IsMultiplayerRun || Multi == null || Multi.Match != null ||
                Selected?.clip == null || Selected.analysis == null || Countdown > 0 || HoldRetryInputBlocked())
            {
                CancelHoldRetry();
                return false;
            }
            if (holdRetryRequiresRelease) { SetHoldRetryElapsed(0f); return false; }
            if (float.IsNaN(deltaTime) || float.IsInfinity(deltaTime)) deltaTime = 0f;
            SetHoldRetryElapsed(Mathf.Min(HoldRetryDuration, holdRetryElapsed + Mathf.Clamp(deltaTime, 0f, .1f)));
            if (holdRetryElapsed < HoldRetryDuration) return false;
            CancelHoldRetry();
            StartRun();
            return true;
        }

        /// <summary>
        /// Blocks retry when the retry overlay is open, an IME key is held, or the selected UI
        /// object is inside a focused text field, so typing R into a field does not retry.
        /// </summary>
        private bool HoldRetryInputBlocked()
        {
            if (UI != null && UI.HoldRetryOverlayOpen) return true;
            if (Keyboard.current?.imeSelected.isPressed ?? false) return true;
            var selected = EventSystem.current ? EventSystem.current.currentSelectedGameObject : null;
            var input = selected ? selected.GetComponentInParent<UnityEngine.UI.InputField>() : null;
            return input && input.isFocused;
        }

        /// <summary>
        /// Every change also updates the UI bar, so the overlay matches the state.
        /// </summary>
        private void SetHoldRetryElapsed(float elapsed)
        {
            holdRetryElapsed = elapsed;
            UI?.SetHoldRetryProgress(HoldRetryProgress);
        }

        private void CancelHoldRetry()
        {
            holdRetryRequiresRelease = true;
            SetHoldRetryElapsed(0f);
        }

        /// <summary>
        /// lobbyCreateRoom is the room id while a map is created from a lobby, and
        /// lobbyCreatePreviousSong is the song to reselect if that creation is cancelled.
        /// </summary>
        private string lobbyCreateRoom;
        private SongEntry lobbyCreatePreviousSong;
        /// <summary>
        /// Incremented each time a lobby dissolves. Coroutines capture it and skip their screen
        /// changes if it moved.
        /// </summary>
        private int lobbyDisconnectRevision;
        /// <summary>ロビー作成中の明示的な接続状態だけを使い、未接続のマップ編集を壊さない。</summary>
        public bool LobbyCreateActive => !string.IsNullOrEmpty(lobbyCreateRoom);
        /// <summary>
        /// True only while that room is current, open, not starting and has no match.
        /// </summary>
        public bool LobbyCreateConnected => LobbyCreateActive && IdleCreateRoom(lobbyCreateRoom);
        /// <summary>
        /// Bumps the revision first, so every in-flight coroutine sees the dissolution. The unsaved
        /// draft is kept, the creation context and any YouTube import are cleared, and either the
        /// match is cancelled as a disconnect or the screen returns to the room list.
        /// </summary>
        internal void DissolvedLobby()
        {
            lobbyDisconnectRevision++;
            UI.PreserveDisconnectedDraft();
            ClearLobbyCreateContext();
            if (YouTubeBusy) CancelYouTube();
            if (IsMultiplayerRun) CancelMultiplayerRun(true);
            else
            {
                ClearNotes(); Music.Stop(); ReleasePointer();
                SettingsOpen = TutorialOpen = false;
                ScreenState = GameScreen.Multiplayer; Multi.Page = MultiPage.Rooms;
                UI.Multiplayer(); Preview();
                UI.Toast("ロビーが終了しました");
            }
        }
        /// <summary>
        /// A room is idle for map creation only when it is the current, open room with no start
        /// requested and no match.
        /// </summary>
        private bool IdleCreateRoom(string room)
        {
            return Multi.Lobby != null && !Multi.Lobby.closed && Multi.Lobby.roomId == room &&
                Multi.Service.Current?.id == room && !Multi.Lobby.startRequested && Multi.Lobby.match == null;
        }
        /// <summary>
        /// Returns false only when no room is current, and the caller then opens the normal editor.
        /// Otherwise it either refuses with a toast or opens the editor within the lobby's map
        /// picker, returning true. The song to return to is remembered once per room, when creation
        /// first starts there.
        /// </summary>
        private bool TryCreateWithinLobby(SongEntry entry)
        {
            RoomListing room = Multi.Service.Current;
            if (room == null) { if (ScreenState != GameScreen.Create && ScreenState != GameScreen.Loading) ClearLobbyCreateContext(); return false; }
            if (Busy || SelectionLoading || Multi.Busy) { UI.Toast("読み込みが終わるまで、少しお待ちください"); return true; }
            if (!IdleCreateRoom(room.id)) { UI.Toast(Multi.Lobby == null ? "ロビーの情報を読み込んでいます" : "プレイ中はマップを作成できません"); return true; }
            if (lobbyCreateRoom != room.id)
            {
                lobbyCreateRoom = room.id;
                lobbyCreatePreviousSong = Selected != null && Songs.Contains(Selected) ? Selected : Songs.Count > 0 ? Songs[0] : null;
            }
            if (entry != null && (entry.clip == null || entry.analysis == null))
            {
                StartCoroutine(LoadForEdit(entry));
                return true;
            }
            SettingsOpen = TutorialOpen = false;
            ClearNotes(); Music.Stop();
            ScreenState = GameScreen.Create; PendingMap = entry;
            if (entry != null) Selected = entry;
            ReleasePointer();
            if (Multi.Page != MultiPage.MapPicker) Multi.Navigate(MultiPage.MapPicker);
            UI.CreateMap(entry); Preview();
            return true;
        }
        /// <summary>
        /// Inside a lobby, the context is cleared before returning, so the next creation records a
        /// fresh previous song.
        /// </summary>
        public void CompleteMapCreation()
        {
            if (!LobbyCreateActive) { GoLibrary(); return; }
            string room = lobbyCreateRoom;
            ClearLobbyCreateContext();
            ReturnCreateTarget(room);
        }
        /// <summary>
        /// If the editor left an unsaved draft selected, the song selected before creation is
        /// loaded again before returning to the lobby. Without one, the selection is cleared.
        /// </summary>
        public void CancelMapCreation()
        {
            if (Busy) { UI.Toast("読み込みが終わるまで、少しお待ちください"); return; }
            if (YouTubeBusy) { CancelYouTube(); return; }
            if (!LobbyCreateActive) { GoLibrary(); return; }
            string room = lobbyCreateRoom;
            SongEntry previous = lobbyCreatePreviousSong;
            ClearLobbyCreateContext();
            PendingMap = null;
            if (Selected != null && !Songs.Contains(Selected))
            {
                if (previous != null && Songs.Contains(previous)) StartCoroutine(RestoreCreateSelection(previous, room));
                else { Selected = null; ReturnCreateTarget(room); }
                return;
            }
            ReturnCreateTarget(room);
        }
        /// <summary>
        /// Returns only if no lobby dissolved while the earlier song loaded.
        /// </summary>
        private IEnumerator RestoreCreateSelection(SongEntry previous, string room)
        {
            int revision = lobbyDisconnectRevision;
            yield return LoadSong(previous, true);
            if (revision == lobbyDisconnectRevision) ReturnCreateTarget(room);
        }
        private void ClearLobbyCreateContext()
        {
            lobbyCreateRoom = null;
            lobbyCreatePreviousSong = null;
        }
        /// <summary>
        /// Three outcomes: the room is still idle, so go back to the map picker in the library; the
        /// room exists but is busy, so go to the lobby and say the map is saved; the room is gone,
        /// so go to the normal library, first leaving the map picker for the profile page so Back
        /// does not return to the dead room.
        /// </summary>
        private void ReturnCreateTarget(string room)
        {
            if (IdleCreateRoom(room))
            {
                if (Multi.Page != MultiPage.MapPicker) Multi.Navigate(MultiPage.MapPicker);
                GoLibrary();
            }
            else if (Multi.Service.Current != null)
            {
                GoMulti();
                UI.Toast("マップは保存されています。ロビーのプレイが終わってから追加できます");
            }
            else
            {
                if (Multi.Page == MultiPage.MapPicker)
                {
                    Multi.BackStack.Clear(); Multi.Page = MultiPage.Profile;
                }
                GoLibrary();
                UI.Toast("ロビーは終了しました。マップは通常の一覧で使用できます");
            }
        }

        public bool TryRestoreLobbyMap(SongEntry song) => LobbyMapTransfer.TryRestore(song);

        /// <summary>
        /// Lets one install run at a time, so two downloads of the same package cannot move
        /// directories at once.
        /// </summary>
        private readonly SemaphoreSlim lobbyMapInstall = new SemaphoreSlim(1, 1);

        /// <summary>
        /// Returns an existing matching library entry when there is one. Otherwise it extracts the
        /// package, or only its metadata when existing audio is supplied, checks the audio duration
        /// against the manifest and moves the extracted files to InstalledMaps/&lt;package
        /// hash&gt;. An existing install is renamed aside first and put back if the move fails. The
        /// entry is added to the library and removed again if the manifest cannot be saved.
        /// </summary>
        public async System.Threading.Tasks.Task<SongEntry> InstallLobbyMap(RoomMap map, string packagePath, string existingAudio = null)
        {
            await lobbyMapInstall.WaitAsync(audioLoads.Token);
            LobbyMapTransfer.Extracted data = null;
            try
            {
                SongEntry local = await LobbyMapTransfer.ResolveLocal(map, Songs);
                if (local != null) return local;
                data = existingAudio == null ? await LobbyMapTransfer.Extract(map, packagePath)
                    : await LobbyMapTransfer.ExtractMetadata(map, packagePath, existingAudio);
                string tools = Application.isEditor ? Path.Combine(Directory.GetCurrentDirectory(), "Tools", "YouTube") : Path.GetFullPath(Path.Combine(Application.dataPath, "..", "Tools", "YouTube"));
                await LobbyMapTransfer.ValidateAudioDuration(data.audioPath, tools, data.manifest.analysis, audioLoads.Token);
                audioLoads.Token.ThrowIfCancellationRequested();
                string installedDirectory = Path.Combine(GameStorage.Root, "Online", "InstalledMaps", map.packageHash);
                if (Directory.Exists(installedDirectory))
                {
                    string old = installedDirectory + ".old-" + Guid.NewGuid().ToString("N");
                    Directory.Move(installedDirectory, old);
                    try { Directory.Move(data.directory, installedDirectory); }
                    catch { Directory.Move(old, installedDirectory); throw; }
                    Directory.Delete(old, true);
                }
                else Directory.Move(data.directory, installedDirectory);
                data.directory = installedDirectory;
                data.audioPath = existingAudio ?? Path.Combine(installedDirectory, data.manifest.audioName);
                data.coverPath = File.Exists(Path.Combine(installedDirectory, "cover.png")) ? Path.Combine(installedDirectory, "cover.png") : null;
                SongEntry entry = LobbyMapTransfer.ToSong(map.packageHash, data);
                deletedMaps.Remove(entry.id);
                Songs.Add(entry);
                try { SaveLibrary(); }
                catch { Songs.Remove(entry); throw; }
                return entry;
            }
            finally
            {
                // Only directories still marked as staging are deleted; after a successful move
                // data.directory points at the installed folder, which is kept.
                if (data?.directory?.Contains(".stage-") == true && Directory.Exists(data.directory)) Directory.Delete(data.directory, true);
                lobbyMapInstall.Release();
            }
        }

        /// <summary>
        /// Returns false for solo runs, runs not yet started, spectators and NoFail runs; the
        /// caller then runs the solo failure. Otherwise it captures the result, publishes the
        /// failed score and switches to spectating. The spectator reset clears the live counters,
        /// which is why the capture happens first.
        /// </summary>
        bool TryBeginMultiplayerFailure()
        {
            if (!IsMultiplayerRun || !MultiplayerRunStarted || MultiplayerSpectating || ModRules.Has(RunMods, PlayMods.NoFail)) return false;
            bool pausedFailure = ScreenState == GameScreen.Paused;
            CaptureFailedRunResult();
            MultiplayerFailed = true;
            Failed = true; FinishTime = Mathf.Max(0, SongTime);
            Multi.PublishFailedScore(Score, Combo, Accuracy, MaxCombo);
            MultiplayerSpectating = true; IsPractice = true;
            UI.ClearSpectatorDamage(); ResetSpectatorView(); Multi.InitializeSpectatorTarget();
            ReleasePointer(false);
            // The paused menu is shown again if the failure happened while paused, and the HUD
            // otherwise; an open settings panel is left alone.
            if (!SettingsOpen) { if (pausedFailure) UI.Pause(); else UI.Hud(); }
            UI.Toast("失敗しました。残っているプレイヤーを観戦します");
            return true;
        }
        private void CaptureFailedRunResult()
        {
            // Only the first capture is kept, so a second failure path cannot overwrite the
            // numbers at the moment of failure.
            if (failedRunResult != null) return;
            failedRunResult = new FailedRunResult(this);
        }
        private bool RestoreFailedRunResult()
        {
            if (!IsMultiplayerRun || !MultiplayerFailed || failedRunResult == null) return false;
            var captured = failedRunResult;
            Score = captured.score;
            Combo = captured.combo;
            MaxCombo = captured.maxCombo;
            Hits = captured.hits;
            Misses = captured.misses;
            Perfects = captured.perfects;
            Good = captured.good;
            BadDirections = captured.badDirections;
            Judged = captured.judged;
            Accuracy = captured.accuracy;
            Health = captured.health;
            FinishTime = captured.finishTime;
            sumPoints = captured.sumPoints;
            IsPractice = captured.practice;
            NewBest = false;
            CutSamples.Clear();
            CutSamples.AddRange(captured.cuts);
            return true;
        }
        /// <summary>
        /// Copies every counter a results screen reads, the health, the finish time and the cut
        /// samples as an array, so later changes to the live lists do not affect it.
        /// </summary>
        private sealed class FailedRunResult
        {
            internal readonly long score;
            internal readonly int combo, maxCombo, hits, misses, perfects, good, badDirections, judged;
            internal readonly float accuracy, health, finishTime, sumPoints;
            internal readonly bool practice;
            internal readonly CutSample[] cuts;
            internal FailedRunResult(HopSlashApp app)
            {
                score = app.Score;
                combo = app.Combo; maxCombo = app.MaxCombo; hits = app.Hits;
                misses = app.Misses; perfects = app.Perfects; good = app.Good;
                badDirections = app.BadDirections; judged = app.Judged;
                accuracy = app.Accuracy; health = app.Health; finishTime = Mathf.Max(0, app.SongTime);
                sumPoints = app.sumPoints; practice = app.IsPractice;
                cuts = app.CutSamples.ToArray();
            }
        }
        /// <summary>
        /// True when the match view follows another player's frames. A solo preview or a solo
        /// fallback plays locally instead.
        /// </summary>
        public bool SpectatorRemoteView { get { return IsMultiplayerRun && MultiplayerSpectating && !SoloSpectatorPreview && !Multi.SpectatorSoloFallback; } }
        public float SpectatorVisibleTime { get; private set; }
        /// <summary>
        /// Received frames kept so the blade can be blended between the two frames around the shown
        /// song time.
        /// </summary>
        readonly SpectatorTimeline spectatorTimeline = new SpectatorTimeline();
        /// <summary>
        /// Chart note to chart index. Outgoing judgements send the index, and incoming ones look
        /// the note up by it.
        /// </summary>
        readonly Dictionary<SlashNote, int> spectatorNoteIndices = new Dictionary<SlashNote, int>();
        readonly List<SpectatorJudgement> spectatorPendingJudgements = new List<SpectatorJudgement>();
        /// <summary>
        /// One flag per chart index, set when a remote judgement has been shown, so a note is not
        /// spawned or judged twice.
        /// </summary>
        bool[] spectatorResolved = Array.Empty<bool>();
        SpectatorFrame spectatorFrame;
        double spectatorReceivedAt;
        /// <summary>
        /// Song time to jump to when the followed player is far ahead. It is set on frame receipt
        /// and consumed in the next tick.
        /// </summary>
        float? spectatorForwardResync;
        bool spectatorInitialized;
        /// <summary>
        /// Highest judgement sequence taken so far. Judgements repeated in later frames are
        /// skipped.
        /// </summary>
        long spectatorLastEvent;

        public bool SoloSpectatorPreview { get; private set; }
        string soloSpectatorMap, soloSpectatorRoom, soloSpectatorOwner;
        IRoomService soloSpectatorService;
        /// <summary>
        /// Incremented for each preview and sent on completion, so a completion from an older
        /// preview can be told apart.
        /// </summary>
        long soloSpectatorGeneration;
        bool soloSpectatorCompletionSent;
        /// <summary>
        /// Starts a local AutoPlay preview of a queued map. This is only for the host while
        /// spectating in solo fallback with no match. Solo state is saved exactly as for a match,
        /// and the room, owner and service are recorded so completion is reported only to the same
        /// lobby.
        /// </summary>
        public void BeginSoloSpectatorPreview(RoomMap map)
        {
            if (!Multi.IsHost || !Multi.SpectatorSoloFallback || !Multi.Spectating || Multi.Match != null ||
                map == null || !Multi.Lobby.queue.Exists(entry => entry.id == map.id)) return;
            if (multiplayerPreparation != null) StopCoroutine(multiplayerPreparation);
            if (IsMultiplayerRun) RestoreSoloRunState();
            soloPlaybackSpeed = PlaybackSpeed; soloPracticeStart = PracticeStart; soloDifficulty = Difficulty;
            soloPracticeEnd = PracticeEnd; soloPracticeLoop = PracticeLoop; soloPracticeSong = Selected?.id;
            soloSpectatorMap = map.id; soloSpectatorRoom = Multi.Lobby.roomId; soloSpectatorOwner = Multi.Lobby.ownerId;
            soloSpectatorService = Multi.Service;
            soloSpectatorGeneration++;
            soloSpectatorCompletionSent = false;
            IsMultiplayerRun = MultiplayerSpectating = SoloSpectatorPreview = true;
            MultiplayerFailed = false; MultiplayerRunStarted = false;
            PlaybackSpeed = 1; PracticeStart = 0;
            multiplayerPreparation = StartCoroutine(PrepareSoloSpectatorPreview(map));
        }
        /// <summary>
        /// Waits up to 180 s for other loads, loads the installed map and starts it 2.5 s from now
        /// on the match clock with the map's mods plus AutoPlay. It ends quietly if the preview was
        /// cleared during the load.
        /// </summary>
        IEnumerator PrepareSoloSpectatorPreview(RoomMap map)
        {
            float until = Time.realtimeSinceStartup + 180;
            while ((Busy || SelectionLoading) && Time.realtimeSinceStartup < until) yield return null;
            SongEntry song = Songs.Find(source => LobbyMapTransfer.IsInstalled(map, new[] { source }));
            if (song == null) { MultiplayerLoadFailed("マップがダウンロードされていません"); yield break; }
            ClearNotes(); Music.Stop(); ReleasePointer(true); ScreenState = GameScreen.Loading; UI.Loading();
            yield return LoadSong(song, true);
            if (!SoloSpectatorPreview) { multiplayerPreparation = null; yield break; }
            if (Selected != song || !Selected.clip || Selected.analysis == null || !Selected.HasDifficulty(map.difficulty))
            { MultiplayerLoadFailed("マップを読み込めませんでした"); yield break; }
            Difficulty = map.difficulty;
            multiplayerPreparation = null;
            StartRunCore((long)Multi.MatchNowMilliseconds + 2500L, ModRules.Normalize(map.mods) | PlayMods.AutoPlay);
        }
        /// <summary>
        /// Reports a fully played preview once. Before sending, it checks that the service, room
        /// and owner are the same as when the preview began and that the owner is the local user.
        /// </summary>
        internal void CompleteSoloSpectatorPreview(bool completed)
        {
            if (!completed || !SoloSpectatorPreview || !IsMultiplayerRun || !MultiplayerRunStarted ||
                soloSpectatorCompletionSent || !ReferenceEquals(Multi.Service, soloSpectatorService) ||
                Multi.Lobby?.roomId != soloSpectatorRoom || Multi.Lobby.ownerId != soloSpectatorOwner ||
                soloSpectatorOwner != Multi.LocalUserId) return;
            soloSpectatorCompletionSent = true;
            Multi.CompleteSoloSpectatorMap(soloSpectatorRoom, soloSpectatorOwner, soloSpectatorMap, soloSpectatorGeneration);
        }
        /// <summary>
        /// Indexes the run's chart for judgements. A run that starts as a spectator also clears the
        /// view, chooses a target and frees the cursor.
        /// </summary>
        void InitializeSpectatorRun()
        {
            spectatorNoteIndices.Clear();
            for (int index = 0; index < Chart.Count; index++) spectatorNoteIndices[Chart[index]] = index;
            if (MultiplayerSpectating)
            {
                ResetSpectatorView();
                Multi.InitializeSpectatorTarget();
                ReleasePointer(false);
                UI.RefreshSpectatorHud();
            }
        }
        /// <summary>
        /// Drops all received frames and judgements and resizes the resolved flags to the current
        /// chart. For a spectator who is not on results it also clears notes and zeroes the shown
        /// counters, so the next target's numbers start clean; BadDirections is not touched.
        /// </summary>
        public void ResetSpectatorView()
        {
            spectatorFrame = null;
            spectatorReceivedAt = 0;
            spectatorTimeline.Clear();
            spectatorForwardResync = null;
            spectatorInitialized = false;
            spectatorLastEvent = 0;
            spectatorPendingJudgements.Clear();
            spectatorResolved = new bool[Chart.Count];
            if (Stage)
            {
                Stage.SpectatorView(null);
                Stage.SpectatorSaber(Vector3.zero, Vector3.zero, false);
            }
            if (MultiplayerSpectating && ScreenState != GameScreen.Results)
            {
                ClearNotes();
                Score = Combo = MaxCombo = Hits = Misses = Perfects = Good = Judged = 0;
                Accuracy = 100;
                Health = 1;
                UI.ClearSpectatorDamage();
                ScoreChanged?.Invoke();
            }
        }
        /// <summary>
        /// Only a started player's run produces frames. On the results screen the finish time
        /// stands in for the live song time, so the last frame reports where the run ended. The
        /// pointer is sent as a fraction of the screen size, floored at one pixel to avoid division
        /// by zero.
        /// </summary>
        internal SpectatorFrame CaptureSpectatorFrame()
        {
            if (!IsMultiplayerRun || MultiplayerSpectating || !MultiplayerRunStarted || Selected?.clip == null) return null;
            float songTime = ScreenState == GameScreen.Results ? FinishTime : SongTime;
            return new SpectatorFrame
            {
                songTime = songTime,
                judgedTime = songTime - JudgementOffset,
                pointer = new Vector2(
                    Mathf.Clamp01(virtualMouse.x / Mathf.Max(1, Screen.width)),
                    Mathf.Clamp01(virtualMouse.y / Mathf.Max(1, Screen.height))),
                bladeStart = Stage.BladeStart,
                bladeEnd = Stage.BladeEnd,
                bladeVisible = GameplayInputActive && !ModRules.Has(RunMods, PlayMods.AutoPlay),
                finished = ScreenState == GameScreen.Results,
                fov = Stage.Camera.fieldOfView,
                aspect = Stage.Camera.aspect,
                hitDistance = Settings.hitDistance,
                approach = Settings.approach,
                noteSize = Settings.noteSize,
                score = Score,
                combo = Combo,
                maxCombo = MaxCombo,
                hits = Hits,
                misses = Misses,
                perfects = Perfects,
                good = Good,
                accuracy = Accuracy,
                health = Health,
            };
        }
        /// <summary>
        /// Only a started player's run publishes judgements. A note missing from the index map is
        /// looked up in the chart and added to the map; notes not in the chart are dropped. Values
        /// are clamped to fixed ranges: points 0 to 100, contact ±4, movement ±100.
        /// </summary>
        internal void CaptureSpectatorJudgement(SlashNote data, bool miss, int points = 0, Vector3 contact = default, Vector3 normal = default, Vector3 movement = default)
        {
            if (!IsMultiplayerRun || MultiplayerSpectating || !MultiplayerRunStarted || data == null) return;
            if (!spectatorNoteIndices.TryGetValue(data, out int noteIndex))
            {
                noteIndex = Chart.IndexOf(data);
                if (noteIndex < 0) return;
                spectatorNoteIndices[data] = noteIndex;
            }
            Multi.PublishSpectatorJudgement(new SpectatorJudgement
            {
                noteIndex = noteIndex,
                songTime = SongTime,
                kind = miss ? SpectatorJudgementKind.Miss : SpectatorJudgementKind.Cut,
                points = (byte)Mathf.Clamp(points, 0, 100),
                contact = new Vector2(Mathf.Clamp(contact.x, -4, 4), Mathf.Clamp(contact.y, -4, 4)),
                normal = new Vector2(normal.x, normal.y),
                movement = new Vector2(Mathf.Clamp(movement.x, -100, 100), Mathf.Clamp(movement.y, -100, 100)),
            });
        }
        /// <summary>
        /// Accepts frames only from the current target while following remotely. If the remote time
        /// jumped ahead by more than the local elapsed time plus 0.75 s at current speed, a jump is
        /// scheduled. Example at speed 1: previous frame 40.0 received 0.2 s ago, new frame 42.0
        /// gives a 2.0 s jump, more than 0.95; the target 41.9 is more than 0.75 s ahead of a local
        /// 40.3, so the view jumps.
        /// </summary>
        internal void ReceiveSpectatorFrame(SpectatorFrame frame)
        {
            if (!SpectatorRemoteView || !MultiplayerRunStarted || !GameplayAdvancing || frame.memberId != Multi.SpectatorTargetId) return;
            double receivedAt = Time.realtimeSinceStartupAsDouble;
            if (spectatorInitialized && spectatorFrame != null && !frame.finished)
            {
                float locallyElapsed = (float)Math.Max(0, receivedAt - spectatorReceivedAt) * EffectiveSpeed;
                float presentableTarget = frame.songTime - .1f * EffectiveSpeed;
                if (frame.songTime - spectatorFrame.songTime > locallyElapsed + .75f * EffectiveSpeed &&
                    presentableTarget > SongTime + .75f * EffectiveSpeed)
                    spectatorForwardResync = Mathf.Clamp(presentableTarget, 0, Mathf.Max(0, PlaybackEnd - .01f));
            }
            spectatorFrame = frame;
            spectatorReceivedAt = receivedAt;
            spectatorTimeline.Add(frame);
            Score = frame.score; Combo = frame.combo; MaxCombo = frame.maxCombo;
            Hits = frame.hits; Misses = frame.misses; Perfects = frame.perfects; Good = frame.good;
            // Judged is rebuilt as hits plus misses, because frames do not carry it.
            Judged = Hits + Misses; Accuracy = frame.accuracy; Health = frame.health;
            foreach (var judgement in frame.judgements)
                if (judgement.sequence > spectatorLastEvent && judgement.noteIndex >= 0 && judgement.noteIndex < Chart.Count)
                {
                    spectatorPendingJudgements.Add(judgement);
                    spectatorLastEvent = judgement.sequence;
                }
            while (spectatorPendingJudgements.Count > 128) spectatorPendingJudgements.RemoveAt(0);
            ScoreChanged?.Invoke();
            UI.ClearSpectatorDamage();
        }
        /// <summary>
        /// Returns true when it has drawn the spectator frame, so Update skips local gameplay. Solo
        /// fallback or preview forces AutoPlay and returns false, so the local run plays itself.
        /// The remote view runs 0.1 s of song time behind the latest frame, so a judgement normally
        /// arrives before its note is shown. Cuts and misses are applied when the shown time
        /// reaches their recorded time.
        /// </summary>
        internal bool TickSpectatorView()
        {
            if (IsMultiplayerRun && MultiplayerSpectating && (SoloSpectatorPreview || Multi.SpectatorSoloFallback))
            {
                if (!ModRules.Has(RunMods, PlayMods.AutoPlay)) RunMods |= PlayMods.AutoPlay;
                return false;
            }
            if (!SpectatorRemoteView) return false;
            // Left and right clicks outside the UI cycle the followed player backward and forward.
            if (Running && audioFocused && !SettingsOpen && !TutorialOpen && Mouse.current != null)
            {
                if (Cursor.lockState != CursorLockMode.None) ReleasePointer(false);
                bool pointerOverUi = EventSystem.current && EventSystem.current.IsPointerOverGameObject(Mouse.current.deviceId);
                if (!pointerOverUi && Mouse.current.leftButton.wasPressedThisFrame)
                    Multi.CycleSpectator(-1);
                else if (!pointerOverUi && Mouse.current.rightButton.wasPressedThisFrame)
                    Multi.CycleSpectator(1);
            }
            if (spectatorFrame == null)
            {
                Stage.SpectatorSaber(Vector3.zero, Vector3.zero, false);
                UI.UpdateHud();
                // With no frame yet, the local song still ends the run at PlaybackEnd.
                if (SongTime >= PlaybackEnd) Finish(false);
                return true;
            }
            SpectatorFrame latest = spectatorFrame;
            double localGap = Math.Max(0, Time.realtimeSinceStartupAsDouble - spectatorReceivedAt);
            if (!spectatorInitialized)
            {
                // On the first frame, local time starts at the remote time, plus the time since
                // receipt, minus the 0.1 s lag, all at current speed. Notes older than the
                // approach window before the remote judged time are skipped, and the music is
                // scheduled from there.
                float initialTime = latest.songTime + (float)localGap * EffectiveSpeed - .1f * EffectiveSpeed;
                ClearNotes(); spectatorInitialized = true; nextNote = 0;
                while (nextNote < Chart.Count && Chart[nextNote].time < initialTime - (latest.songTime - latest.judgedTime) - latest.approach) nextNote++;
                Schedule(Mathf.Clamp(initialTime, 0, Mathf.Max(0, PlaybackEnd - .01f)), Mathf.Max(0, -initialTime) / EffectiveSpeed);
                prevFrameSongTime = SongTime;
            }
            else if (spectatorForwardResync is float resync)
            {
                spectatorForwardResync = null;
                // The jump is checked again against the current time, because local time may have
                // caught up since the frame arrived.
                if (resync > SongTime + .75f * EffectiveSpeed)
                {
                    Schedule(resync, 0);
                    prevFrameSongTime = SongTime;
                }
            }
            float visibleTime = SongTime;
            // Uses the followed player's own offset between song time and judged time, so notes
            // line up with what that player saw.
            float judgedTime = visibleTime - (latest.songTime - latest.judgedTime);
            SpectatorVisibleTime = visibleTime;
            Stage.SpectatorView(latest);
            while (nextNote < Chart.Count && Chart[nextNote].time - judgedTime <= latest.approach)
            {
                int index = nextNote++;
                if (spectatorResolved[index]) continue;
                SlashNote data = Chart[index];
                active.Add(new LiveNote { data = data, view = Stage.SpawnNote(data, ModRules.Has(RunMods, PlayMods.FreeCut)), appearedAt = judgedTime });
            }
            foreach (var live in active)
            {
                float age = Mathf.Max(0, judgedTime - live.appearedAt);
                Vector3 target = Stage.NotePosition(live.data, live.data.time - judgedTime);
                live.view.transform.position = target + Vector3.up * StageRenderer.EntryHeight(age);
                live.view.transform.localScale = Vector3.one * latest.noteSize * Stage.LayoutScale * Mathf.SmoothStep(.03f, 1, Mathf.Clamp01(age / .09f));
                Stage.UpdateDirectionVisibility(live.view, live.data.time - judgedTime, latest.approach, RunMods);
                if (!live.spawnFlashed && age > .18f) { live.spawnFlashed = true; Stage.EntryFlash(target); }
            }
            for (int pending = 0; pending < spectatorPendingJudgements.Count;)
            {
                SpectatorJudgement judgement = spectatorPendingJudgements[pending];
                // Judgements up to 0.01 s ahead of the shown time are applied now; later ones wait
                // for a later tick.
                if (judgement.songTime > visibleTime + .01f) { pending++; continue; }
                spectatorPendingJudgements.RemoveAt(pending);
                if (spectatorResolved[judgement.noteIndex]) continue;
                spectatorResolved[judgement.noteIndex] = true;
                SlashNote data = Chart[judgement.noteIndex];
                int liveIndex = active.FindIndex(live => ReferenceEquals(live.data, data));
                if (judgement.kind == SpectatorJudgementKind.Cut && liveIndex >= 0)
                {
                    var live = active[liveIndex];
                    Vector3 contactPoint = live.view.transform.TransformPoint(
                        new Vector3(judgement.contact.x, judgement.contact.y, 0));
                    Vector3 normal = new Vector3(judgement.normal.x, judgement.normal.y, 0);
                    Vector3 movement = new Vector3(judgement.movement.x, judgement.movement.y, 0);
                    Stage.Cut(live.view, contactPoint, normal, movement, judgement.points == 100);
                    Stage.Despawn(live.view); active.RemoveAt(liveIndex);
                    // Remote cuts of 90 points or more are labelled PERFECT here.
                    UI.Judgement(judgement.points >= 90 ? "PERFECT" : "GOOD");
                    effects.pitch = 1f;
                    if (hitSound) effects.PlayOneShot(hitSound);
                }
                else if (judgement.kind == SpectatorJudgementKind.Miss)
                {
                    // A remote miss only marks a live note; it keeps moving until it passes the
                    // camera.
                    if (liveIndex >= 0) active[liveIndex].missed = true;
                    UI.Judgement("MISS");
                }
            }
            for (int index = active.Count - 1; index >= 0; index--)
                if (active[index].view.transform.position.z < Stage.Camera.transform.position.z + .1f)
                {
                    Stage.Despawn(active[index].view); active.RemoveAt(index);
                }
            spectatorTimeline.Sample(visibleTime, out SpectatorFrame before, out SpectatorFrame after, out float blend);
            Stage.SpectatorSaber(
                Vector3.Lerp(before.bladeStart, after.bladeStart, blend),
                Vector3.Lerp(before.bladeEnd, after.bladeEnd, blend),
                visibleTime >= before.songTime - .001f && before.bladeVisible && after.bladeVisible && localGap < 1);
            UI.UpdateHud();
            if (SongTime >= PlaybackEnd) Finish(false);
            return true;
        }

        /// <summary>
        /// Earliest live note not yet missed, or null.
        /// </summary>
        public SlashNote NextVisibleNote()
        {
            return active.Where(n => !n.missed).OrderBy(n => n.data.time).FirstOrDefault()?.data;
        }

        /// <summary>
        /// Anonymous snapshot of run and audio state for diagnostics; the music time is 0 when no
        /// clip is set.
        /// </summary>
        public object DiagnosticState()
        {
            return new
            {
                Screen = ScreenState.ToString(),
                Song = Selected?.title,
                Busy,
                SongTime,
                Countdown,
                ActiveNotes = active.Count,
                Score,
                Combo,
                Hits,
                Misses,
                Judged,
                Accuracy,
                Health,
                MusicPlaying = Music.isPlaying,
                MusicTime = Music.clip ? Music.time : 0f,
                Bpm = Selected?.analysis?.bpm,
                ChartNotes = Chart.Count,
            };
        }

        /// <summary>
        /// Editor-only jump to any song time for verification. Live notes are cleared, spawning
        /// restarts from the first note at or after the target, and the swing restarts there.
        /// </summary>
        public void SeekForVerification(float time)
        {
            if (!Application.isEditor) return;
            ClearNotes();
            nextNote = Chart.FindIndex(n => n.time >= time);
            if (nextNote < 0) nextNote = Chart.Count;
            resumed = false;
            Schedule(time, 0);
            prevFrameSongTime = time;
            pointerReady = false;
        }

        /// <summary>
        /// Cancelling audioLoads stops background analysis and installs that use its token. The
        /// cursor is unlocked, so the OS is not left with a hidden pointer.
        /// </summary>
        void OnDestroy()
        {
            audioLoads.Cancel(); audioLoads.Dispose();
            CancelYouTube();
            CoverArt.Clear();
            if (Instance == this) Instance = null;
            Cursor.visible = true;
            Cursor.lockState = CursorLockMode.None;
        }
        /// <summary>
        /// Deletes a removed song's audio file only when it lies in storage this app owns and no
        /// remaining entry uses it. A clip still playing is detached from both sources, and
        /// destroyed unless another entry uses it. The file is deleted a frame later, after the
        /// clip is released.
        /// </summary>
        internal void DeleteStoredAudio(SongEntry removed)
        {
            clipCache.Remove(removed);
            string path = LibraryAudioStorage.OwnedAudioPath(removed?.path, persistent);
            if (path == null || LibraryAudioStorage.Referenced(path, Songs)) return;
            if (removed.clip)
            {
                if (MenuMusic.clip == removed.clip) { MenuMusic.Stop(); MenuMusic.clip = null; }
                if (Music.clip == removed.clip) { Music.Stop(); Music.clip = null; }
                if (!Songs.Any(song => song.clip == removed.clip)) Destroy(removed.clip);
                removed.clip = null;
            }
            StartCoroutine(DeleteStoredAudioAfterRelease(path));
        }

        /// <summary>
        /// Tries up to four deletions, 0.25 s apart, first waiting while any preparation reads the
        /// path. It stops without deleting if the file is referenced again by the library, the map
        /// being edited or a pending selection. After the last failed attempt a toast tells the
        /// player to delete the file after closing the game.
        /// </summary>
        private IEnumerator DeleteStoredAudioAfterRelease(string path)
        {
            yield return null;
            for (int attempt = 0; attempt < 4; attempt++)
            {
                while (LibraryAudioStorage.Referenced(path, preparing)) yield return null;
                if (LibraryAudioStorage.Referenced(path, Songs) ||
                    LibraryAudioStorage.SamePath(PendingMap?.path, path) ||
                    LibraryAudioStorage.SamePath(PendingSelection?.path, path)) yield break;
                if (LibraryAudioStorage.OwnedAudioPath(path, persistent) == null) yield break;
                bool retry = false;
                try { File.Delete(path); }
                catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException)
                {
                    retry = true;
                    if (attempt == 3) UI.Toast("マップを削除しましたが、保存済みの音声を削除できませんでした。ゲーム終了後に削除してください");
                }
                if (!retry) yield break;
                yield return new WaitForSecondsRealtime(.25f);
            }
        }

        CancellationTokenSource youtubeCancellation;
        string youtubeStatus;
        /// <summary>
        /// The cancellation source exists only while an import runs, so it doubles as the busy
        /// flag.
        /// </summary>
        public bool YouTubeBusy { get { return youtubeCancellation != null; } }
        public void CancelYouTube() { youtubeCancellation?.Cancel(); }

        public void BeginYouTube(string url)
        {
            if (Busy) return;
            try { url = YouTubeImport.Validate(url); }
            catch (Exception exception) { UI.Toast(exception.Message); return; }
            StartCoroutine(ImportYouTube(url));
        }

        /// <summary>
        /// Downloads through YouTubeImport on a task, shows its status each frame and marks the app
        /// Busy. A cancel or a dissolved lobby discards the download. Otherwise the audio is copied
        /// as Songs/&lt;16-hex hash&gt;.mp3, reusing an existing entry with that id, with title,
        /// artist or uploader and cover art, and the download folder is cleaned either way. The new
        /// entry then opens in the map editor with no difficulties chosen.
        /// </summary>
        IEnumerator ImportYouTube(string url)
        {
            int revision = lobbyDisconnectRevision;
            Busy = true;
            youtubeStatus = null;
            youtubeCancellation = new CancellationTokenSource();
            string tools = Application.isEditor ? Path.Combine(Directory.GetCurrentDirectory(), "Tools", "YouTube") : Path.Combine(Application.dataPath, "..", "Tools", "YouTube");
            string downloads = Path.Combine(persistent, "Downloads");
            var task = YouTubeImport.Fetch(url, downloads, tools, status => youtubeStatus = status, youtubeCancellation.Token);
            while (!task.IsCompleted)
            {
                if (revision == lobbyDisconnectRevision) UI.YouTubeProgress(youtubeStatus ?? "準備しています…", true);
                yield return null;
            }
            bool cancelled = youtubeCancellation.IsCancellationRequested;
            youtubeCancellation.Dispose();
            youtubeCancellation = null;
            Busy = false;
            // Cancellation is read before the source is disposed. A completed download is cleaned
            // even when cancelled, so no files are left behind.
            if (cancelled || revision != lobbyDisconnectRevision)
            {
                if (task.IsCompletedSuccessfully) YouTubeImport.Clean(task.Result.folder, downloads);
                if (revision == lobbyDisconnectRevision) UI.YouTubeProgress("キャンセルしました", false);
                yield break;
            }
            if (task.IsFaulted)
            {
                UI.YouTubeProgress(task.Exception.GetBaseException().Message, false);
                yield break;
            }
            var download = task.Result;
            SongEntry entry = null;
            try
            {
                var info = JsonUtility.FromJson<YouTubeImport.Metadata>(download.metadata);
                string hash;
                using (var sha = System.Security.Cryptography.SHA256.Create())
                using (var stream = File.OpenRead(download.audio)) hash = BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant().Substring(0, 16);
                string target = Path.Combine(persistent, "Songs", hash + ".mp3");
                if (!File.Exists(target)) File.Copy(download.audio, target);
                entry = Songs.Find(s => s.id == hash) ?? new SongEntry { id = hash, path = target, title = info.title, artist = string.IsNullOrWhiteSpace(info.artist) ? info.uploader : info.artist, difficultyMask = 0 };
                YouTubeImport.RememberSource(entry, download);
                if (string.IsNullOrEmpty(entry.imagePath) && download.image != null) entry.imagePath = CoverArt.Import(download.image);
            }
            catch (Exception exception)
            {
                UI.YouTubeProgress(exception.Message, false);
            }
            finally
            {
                YouTubeImport.Clean(download.folder, downloads);
            }
            if (entry == null) yield break;

            UI.ClosePopup();
            yield return LoadSong(entry, true);
            if (Selected == entry)
            {
                PendingMap = entry;
                if (revision == lobbyDisconnectRevision)
                {
                    ScreenState = GameScreen.Create;
                    UI.CreateMap(entry); UI.Toast("音声と画像を取得しました。難易度を選んで追加できます");
                }
            }
        }

        /// <summary>
        /// Rounds to hundredths before clamping, so 0.734 becomes 0.73. The value is saved and
        /// shown at once.
        /// </summary>
        public void SetGameplayVolume(float value)
        {
            Settings.master = Mathf.Clamp01(Mathf.Round(value * 100) / 100);
            UpdateFocusAudio(0);
            Settings.Save();
            UI.ShowGameVolume(Settings.master);
        }

        /// <summary>
        /// Judges one frame's blade sweep and returns the number of notes cut. Movements under
        /// 0.18% of screen height are ignored, about 1.9 px at 1080 px. A note is tested only if
        /// its depth from the hit plane over the frame's time window reaches within cutDepth. The
        /// blade's previous and current ends are projected onto the plane at hitDistance and swept
        /// against the note moved to its hit-plane position, then the note is put back. The hit
        /// must also be within cutDepth in depth at the sweep fraction of the collision and match
        /// the arrow direction unless FreeCut is on.
        /// </summary>
        public int ProcessSwing(Vector2 from, Vector2 to, float frameStart, float frameEnd)
        {
            // Maps a world point to the same screen point at the hit distance, so the sweep is
            // tested on the note plane as the player sees it.
            Vector3 onPlane(Vector3 point)
            {
                Vector3 screen = Stage.Camera.WorldToScreenPoint(point);
                return Stage.Camera.ScreenToWorldPoint(new Vector3(screen.x, screen.y, Settings.hitDistance));
            }
            if (MultiplayerSpectating || ModRules.Has(RunMods, PlayMods.AutoPlay)) return 0;
            Vector2 screenMovement = to - from;
            if (screenMovement.magnitude < Screen.height * .0018f) return 0;
            int points = 0;
            for (int i = active.Count - 1; i >= 0; i--)
            {
                LiveNote live = active[i];
                if (live.missed) continue;
                float previousDistance = (live.data.time - frameStart) * Stage.TravelSpeed;
                float currentDistance = (live.data.time - frameEnd) * Stage.TravelSpeed;
                if (Mathf.Min(previousDistance, currentDistance) > Settings.cutDepth || Mathf.Max(previousDistance, currentDistance) < -Settings.cutDepth) continue;

                Vector3 originalPosition = live.view.transform.position;
                live.view.transform.position = Stage.NotePosition(live.data, 0);
                Vector3 start0 = onPlane(Stage.PreviousBladeStart), end0 = onPlane(Stage.PreviousBladeEnd);
                Vector3 start1 = onPlane(Stage.BladeStart), end1 = onPlane(Stage.BladeEnd);
                bool collided = BladeCollision.SweepPlanar(live.view.transform, start0, end0, start1, end1, out Vector3 hit, out float fraction);
                Vector3 localHit = live.view.transform.InverseTransformPoint(hit);
                live.view.transform.position = originalPosition;
                if (!collided) continue;
                if (Mathf.Abs(Mathf.Lerp(previousDistance, currentDistance, fraction)) > Settings.cutDepth) continue;
                hit.z = originalPosition.z;

                // The blade's movement at the hit point is blended between its two ends' movements
                // by where the hit lies along the current blade; a zero-length blade uses the
                // midpoint.
                Vector3 edgeDelta = end1 - start1;
                float edgeFraction = edgeDelta.sqrMagnitude > 0.00001f ? Mathf.Clamp01(Vector3.Dot(hit - start1, edgeDelta) / edgeDelta.sqrMagnitude) : .5f;
                Vector3 movement = Vector3.Lerp(start1 - start0, end1 - end0, edgeFraction);
                if (movement.sqrMagnitude < .000001f) continue;
                // The cut normal is perpendicular to the movement in the screen plane, and the
                // arrow direction is checked in screen pixels.
                Vector3 normal = Vector3.Cross(movement, Vector3.forward).normalized;
                Vector2 direction = Stage.Camera.WorldToScreenPoint(hit + movement) - Stage.Camera.WorldToScreenPoint(hit);
                bool directionOk = ModRules.Has(RunMods, PlayMods.FreeCut) || HitMath.DirectionMatches(direction, live.data.direction);
                if (!directionOk) continue;

                int point = HitMath.Points(localHit);
                Hits++; Judged++; Combo++; MaxCombo = Mathf.Max(MaxCombo, Combo);
                sumPoints += point;
                runScoring.Hit(point, Combo);
                Score = runScoring.Score;
                // Offset from the note's centre scaled by 0.53, stored with the note's time for
                // the results' timing display.
                CutSamples.Add(new CutSample(live.data.time, new Vector2(localHit.x, localHit.y).magnitude / .53f, false));
                Accuracy = sumPoints / Judged;
                Health = Mathf.Min(1, Health + ModRules.Recovery(Difficulty, RunMods));
                UI.RecoverDamage(Health);
                if (point >= 90) Perfects++; else Good++;
                ScoreChanged?.Invoke();
                UI.Judgement(point == 100 ? "PERFECT" : "GOOD");
                effects.pitch = 1 + UnityEngine.Random.Range(-.045f, .045f);
                if (hitSound) effects.PlayOneShot(hitSound, 1);
                CaptureSpectatorJudgement(live.data, false, HitMath.Points(localHit), localHit, normal, movement);
                Stage.Cut(live.view, hit, normal, movement, HitMath.Points(localHit) == 100);
                Stage.Despawn(live.view); active.RemoveAt(i); points++;
            }
            return points;
        }

        /// <summary>
        /// AutoPlay cuts each live note at or past its time with full points and health. Score
        /// stays 0, so an AutoPlay run has no score. The cut direction is the note's direction
        /// index times 45°; a negative index cuts to the right.
        /// </summary>
        void AutoCut(float time)
        {
            for (int i = active.Count - 1; i >= 0; i--)
            {
                LiveNote live = active[i];
                if (live.missed || live.data.time > time) continue;
                Hits++; Judged++; Perfects++; Combo++; MaxCombo = Mathf.Max(MaxCombo, Combo); sumPoints += 100; Accuracy = 100; Health = 1;
                CutSamples.Add(new CutSample(live.data.time, 0, false));
                Score = 0;
                Vector3 direction = live.data.direction < 0 ? Vector3.right : new Vector3(Mathf.Cos(live.data.direction * Mathf.PI / 4), Mathf.Sin(live.data.direction * Mathf.PI / 4), 0);
                CaptureSpectatorJudgement(live.data, false, 100, Vector3.zero, Vector3.Cross(direction, Vector3.forward), direction);
                Stage.Cut(live.view, live.view.transform.position, Vector3.Cross(direction, Vector3.forward), direction, true);
                Stage.Despawn(live.view); active.RemoveAt(i);
                UI.Judgement("PERFECT");
                effects.pitch = 1f;
                if (hitSound) effects.PlayOneShot(hitSound, 1f);
                ScoreChanged?.Invoke();
            }
        }

        public void PreviewHitSound()
        {
            if (hitSound)
            {
                effects.pitch = 1;
                effects.PlayOneShot(hitSound, 1);
            }
        }

        /// <summary>
        /// Records one miss at the current song time. A wrong-direction miss also counts in
        /// BadDirections and shows its label. Damage comes from ModRules for the difficulty and
        /// mods, and health does not go below 0.
        /// </summary>
        void JudgeMiss(bool direction)
        {
            Misses++;
            Judged++;
            if (direction) BadDirections++;
            CutSamples.Add(new CutSample(SongTime, 0, true));
            Combo = 0;
            Health = Mathf.Max(0, Health - ModRules.Damage(Difficulty, RunMods));
            Accuracy = Judged == 0 ? 100 : sumPoints / Judged;
            UI.TakeDamage(Health);
            ScoreChanged?.Invoke();
            if (direction) UI.Judgement("DIRECTION");
        }

        /// <summary>
        /// Runs the frame in order: focus, pacing and audio fades, global keys, stage tick, Escape,
        /// retry, then gameplay when it advances. Gameplay runs pause, loop restart, scroll volume
        /// and the spectator view, then pointer movement, spawning, note motion, cuts, misses, and
        /// the fail and finish checks. An early return stops the rest of the frame after a retry, a
        /// loop restart or a drawn spectator view.
        /// </summary>
        void Update()
        {
            TickMultiplayerWindowFocus();
            // Frame time is capped at 0.1 s, so a stall does not push the stage animation forward
            // in one jump.
            float frameSeconds = Mathf.Min(Time.unscaledDeltaTime, .1f); RefreshFramePacing(false); MenuRhythm.Tick(this);
            UpdateFocusAudio(Time.unscaledDeltaTime);
            if ((Keyboard.current?.ctrlKey.isPressed ?? false) && Keyboard.current.oKey.wasPressedThisFrame)
                UI.OpenSettings();
            if (Keyboard.current != null && Keyboard.current.f11Key.wasPressedThisFrame)
            {
                Settings.fullscreen = !Settings.fullscreen;
                ApplySettings(true);
            }
            float stagePulseTime = Running || ScreenState == GameScreen.Paused ? SongTime : MenuMusic.isPlaying ? MenuMusic.time : Time.unscaledTime;
            // The stage animation is held still while a solo pause or the failure effect is
            // showing.
            Stage.Tick(ScreenState == GameScreen.Paused && !GameplayAdvancing || ScreenState == GameScreen.Failing ? 0 : frameSeconds, stagePulseTime, Selected?.analysis, GameplayAdvancing);
            // Escape first closes any popup, then the first matching case below, from settings out
            // to the top screen.
            if (Keyboard.current != null && Keyboard.current.escapeKey.wasPressedThisFrame && !UI.ClosePopup())
            {
                if (SettingsOpen) UI.CloseSettings();
                else if (TutorialOpen) { TutorialOpen = false; UI.Home(); }
                else if (Running) Pause();
                else if (ScreenState == GameScreen.Paused) Resume();
                else if (ScreenState == GameScreen.Multiplayer) { if (Multi.Page == MultiPage.Rooms || Multi.Page == MultiPage.Lobby) GoHome(); else Multi.Back(); }
                else if (ScreenState == GameScreen.Library && Multi.Page == MultiPage.MapPicker) { Multi.Back(); GoMulti(); }
                else if (ScreenState == GameScreen.Create) CancelMapCreation();
                else if (ScreenState == GameScreen.Library || ScreenState == GameScreen.Results) GoHome();
            }
            if (TickHoldRetry()) return;
            if (!GameplayAdvancing)
            {
                Stage.Saber(Vector2.zero, false);
                return;
            }

            if (Running && Keyboard.current != null && Keyboard.current.spaceKey.wasPressedThisFrame)
            {
                Pause();
                if (!GameplayAdvancing) return;
            }
            if (TryRepeatPracticeLoop()) return;

            bool gameplayInput = GameplayInputActive && Mouse.current != null;
            float scroll = gameplayInput ? Mouse.current.scroll.ReadValue().y : 0;
            if (Mathf.Abs(scroll) > .01f)
            {
                // Values above 10 are treated as 120 per wheel notch, so one notch of 120 raises
                // volume by 0.01, as does a scroll of 1.
                float normalized = Mathf.Abs(scroll) > 10 ? scroll / 120f : scroll;
                SetGameplayVolume(Settings.master + normalized * .01f);
            }
            if (TickSpectatorView()) return;
            if (gameplayInput)
            {
                Vector2 currentExtent = new Vector2(Screen.width, Screen.height);
                // A resolution change rescales the pointer and restarts the swing, so the resize
                // is not judged as a blade movement.
                if (currentExtent != pointerExtent)
                {
                    pointer.Resize(currentExtent);
                    pointerExtent = currentExtent;
                    pointerReady = false;
                    Stage.Saber(Vector2.zero, false);
                }
                if (!skipPointerDelta) pointer.Move(Mouse.current.delta.ReadValue(), Settings.sensitivity);
                skipPointerDelta = false;
                virtualMouse = pointer.Position;
                UI.PositionGameplayPointer(virtualMouse);
                if (!pointerReady)
                {
                    lastMouse = virtualMouse;
                    pointerReady = true;
                }
            }
            Stage.Saber(virtualMouse, gameplayInput);

            // Notes are positioned and judged at song time minus the audio offset, so they meet
            // the hit plane when the player hears them.
            float judged = SongTime - JudgementOffset;
            float approach = Settings.approach;
            if (IsMultiplayerRun) CatchUpMultiplayerNotes(judged);
            // Spawns each note once it is within the approach time. In a practice loop, notes at
            // or after the loop end are not spawned.
            while (nextNote < Chart.Count && (!PracticeLoopActive || Chart[nextNote].time < runLoopEnd) && Chart[nextNote].time - judged <= approach)
            {
                SlashNote data = Chart[nextNote++];
                active.Add(new LiveNote { data = data, view = Stage.SpawnNote(data, ModRules.Has(RunMods, PlayMods.FreeCut)), appearedAt = judged });
            }
            foreach (LiveNote live in active)
            {
                float age = Mathf.Max(0, judged - live.appearedAt);
                Vector3 target = Stage.NotePosition(live.data, live.data.time - judged);
                live.view.transform.position = target + Vector3.up * StageRenderer.EntryHeight(age);
                // A new note grows from 3% to full size over 0.09 s and drops in by EntryHeight;
                // after 0.18 s it flashes once.
                live.view.transform.localScale = Vector3.one * Settings.noteSize * Stage.LayoutScale * Mathf.SmoothStep(.03f, 1, Mathf.Clamp01(age / .09f));
                Stage.UpdateDirectionVisibility(live.view, live.data.time - judged, approach, RunMods);
                if (!live.spawnFlashed && age > .18f)
                {
                    live.spawnFlashed = true;
                    Stage.EntryFlash(target);
                }
            }

            if (ModRules.Has(RunMods, PlayMods.AutoPlay))
                AutoCut(judged);
            else if (gameplayInput && (Countdown <= 0 || !resumed))
                ProcessSwing(lastMouse, virtualMouse, prevFrameSongTime - JudgementOffset, judged);

            for (int i = active.Count - 1; i >= 0; i--)
            {
                // A note not cut by the time it is cutDepth past the hit plane is missed once and
                // then travels on until it passes the camera.
                if (!active[i].missed && active[i].view.transform.position.z < Stage.HitPlane - Settings.cutDepth)
                {
                    CaptureSpectatorJudgement(active[i].data, true);
                    JudgeMiss(false);
                    active[i].missed = true;
                }
                if (active[i].view.transform.position.z < Stage.Camera.transform.position.z + .1f) { Stage.Despawn(active[i].view); active.RemoveAt(i); }
            }
            lastMouse = virtualMouse;
            prevFrameSongTime = SongTime;
            UI.UpdateHud();
            // Loops end only by restarting, so failure and song end are not checked while a loop
            // is active. Health at or below 0 starts the failure sequence unless NoFail is on.
            if (!PracticeLoopActive && !ModRules.Has(RunMods, PlayMods.NoFail) && Health <= 0) { StartCoroutine(FailSequence()); return; }
            if (!PracticeLoopActive && SongTime >= PlaybackEnd) Finish(false);
        }

        /// <summary>
        /// One spawned note: its chart data, its view object, whether it has been missed, whether
        /// its entry flash has played, and the judged time at which it appeared.
        /// </summary>
        public class LiveNote
        {
            public SlashNote data;
            public GameObject view;
            public bool missed;
            public bool spawnFlashed;
            public float appearedAt;
        }
    }
}
