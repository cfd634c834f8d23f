/*
 * Runs the client side of online play: connecting to a room service, browsing and entering rooms,
 * following lobby state, auto-downloading queued maps, running matches, publishing scores and
 * spectator frames, and reporting the local member's activity. Awake creates the service and
 * routes its Changed event to Notify. Notify runs LobbyChanged, which runs MatchLobbyChanged and
 * CaptureMatchResults, and then raises Changed for the UI. Update polls every frame: it ticks the
 * service, sends activity, lets the host close finished rounds, and refreshes the room directory.
 * User operations run one at a time through RunCore. Counters such as runRevision,
 * operationRevision, directoryRevision and activityGeneration let late async continuations find
 * out that they are stale and drop their results.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using UnityEngine;

namespace HopSlash
{
    public sealed class MultiplayerController : MonoBehaviour
    {
        /// <summary>
        /// Activity state for one lobby session: room, token and service identify the session;
        /// activityDesired is the latest computed state; activitySent is the last state the service
        /// accepted (null until the first success); activityGeneration is bumped on every reset so
        /// in-flight sends can tell they are outdated.
        /// </summary>
        string activityRoom, activityToken; ILobbyRoomService activityService; LobbyActivity activityDesired;
        LobbyActivity? activitySent; long activitySequence; int activityGeneration, activityFailures;
        float activityNext; bool activitySending;
        /// <summary>
        /// Losing focus always maps to Away. With focus, the Create screen gives MapCreation, the
        /// Library screen with the MapPicker page gives MapSelection, and anything else gives Idle;
        /// for example, focused on Library with Page = Lobby gives Idle.
        /// </summary>
        internal static LobbyActivity ResolveLobbyActivity(GameScreen screen, MultiPage page, bool focused) => focused ? screen == GameScreen.Create ? LobbyActivity.MapCreation : screen == GameScreen.Library && page == MultiPage.MapPicker ? LobbyActivity.MapSelection : LobbyActivity.Idle : LobbyActivity.Away;
        /// <summary>
        /// The generation is bumped before anything else is cleared, so a SendLobbyActivity still
        /// awaiting skips all its writes; this is also why activitySending is cleared here rather
        /// than left to that send's finally block.
        /// </summary>
        internal void ResetLobbyActivity() { activityGeneration++; activityRoom = activityToken = null; activityService = null; activitySent = null; activitySequence = 0; activityFailures = 0; activityNext = 0; activitySending = false; activityDesired = LobbyActivity.Idle; }
        internal void TickLobbyActivity(GameScreen screen, bool focused)
        {
            LobbySnapshot snapshot = Lobby; var service = Service as ILobbyRoomService; LobbyMember local = null;
            // Finds the local member by a linear scan on LocalUserId; local stays null when the
            // user is not listed.
            if (snapshot?.members != null) { var localId = LocalUserId; for (int i = 0; i < snapshot.members.Count; i++) if (snapshot.members[i].id == localId) { local = snapshot.members[i]; break; } }
            // Resets only when session state is held (activityRoom set), so an unusable lobby does
            // not bump the generation on every frame.
            if (destroyed || leavingLobby || service == null || snapshot == null || snapshot.closed || local == null) { if (activityRoom != null) ResetLobbyActivity(); return; }
            // A new room, token or service starts a fresh session and takes the member's stored
            // activitySequence, so the next send uses one more than the last number the lobby
            // recorded.
            if (activityRoom != snapshot.roomId || activityToken != local.activityToken || activityService != service) { ResetLobbyActivity(); activityRoom = snapshot.roomId; activityToken = local.activityToken; activityService = service; activitySequence = local.activitySequence; }
            var desired = ResolveLobbyActivity(screen, Page, focused);
            // A change of desired state clears the failure count, so a state that gave up after
            // three failures is tried again once the user moves elsewhere.
            if (activityDesired != desired) { activityDesired = desired; activityFailures = 0; }
            // Sends nothing while a send is in flight, when the accepted state already matches,
            // after three straight failures for this state, or before the throttle time.
            if (activitySending || activitySent == desired || activityFailures >= 3 || Time.unscaledTime < activityNext) return;
            // Every attempt, successful or not, waits at least half a second before the next one.
            activitySending = true; activityNext = Time.unscaledTime + .5f;
            // The sequence is pre-incremented, so a retry after a failure still carries a fresh,
            // higher number.
            var action = new LobbyAction { kind = "activity", roomId = activityRoom, activityToken = activityToken, activity = activityDesired, activitySequence = ++activitySequence };
            // Fire and forget; the captured generation lets the send ignore its own result if a
            // reset happens first.
            _ = SendLobbyActivity(service, activityGeneration, activityDesired, action);
        }
        async Task SendLobbyActivity(ILobbyRoomService service, int generation, LobbyActivity sent, LobbyAction action)
        {
            // On success the sent state is recorded and failures are cleared. On failure the delay
            // is min(4, failures) seconds: 1 s after the first and 2 s after the second; a third
            // failure stops TickLobbyActivity from sending until the desired state changes or a
            // reset occurs.
            try { await service.Act(action); if (generation != activityGeneration) return; activitySent = sent; activityFailures = 0; }
            catch { if (generation != activityGeneration) return; activityFailures++; activityNext = Time.unscaledTime + Mathf.Min(4, activityFailures); }
            finally { if (generation == activityGeneration) activitySending = false; }
        }
        /// <summary>
        /// The match is read from the current lobby snapshot, so it becomes null as soon as the
        /// lobby has no running match.
        /// </summary>
        public MatchSnapshot Match => Lobby?.match;
        /// <summary>
        /// True only while this client has adopted the round (activeRound is set in
        /// MatchLobbyChanged) and the lobby still reports that same round.
        /// </summary>
        public bool MatchActive => activeRound != null && Match?.roundId == activeRound;
        /// <summary>
        /// Uses the service's match clock when it has one; otherwise it falls back to local UTC in
        /// Unix milliseconds.
        /// </summary>
        internal double MatchNowMilliseconds => Service is IMultiplayerMatchTimingService timing ? timing.MatchNowMilliseconds
            : DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        /// <summary>
        /// Services without match timing have nothing to prepare, so an already completed task is
        /// returned.
        /// </summary>
        internal Task PrepareMatch(string roundId)
            => (Service as IMultiplayerMatchTimingService)?.PrepareMatch(roundId) ?? Task.CompletedTask;
        public event Action MatchChanged;
        /// <summary>
        /// activeRound is the round this client plays or watches. seenRound is the last round it
        /// started, so a repeated snapshot of the same round does not restart it;
        /// ReceiveAllPlayersFailed clears only activeRound, which keeps that round from being
        /// started again.
        /// </summary>
        string activeRound, seenRound;
        /// <summary>
        /// Reset to zero for each new round and pre-incremented for every published score, so later
        /// scores carry higher sequence numbers.
        /// </summary>
        long scoreSequence;
        IMultiplayerScoreService scoreService;
        /// <summary>
        /// Keeps CompleteRound and CompleteFailedRound from being scheduled again while one is
        /// awaiting.
        /// </summary>
        bool completingRound;
        /// <summary>
        /// Local spectating preference: it backs Spectating when the lobby has no entry for the
        /// local member, and it is re-sent after joining a new lobby.
        /// </summary>
        bool spectating;

        /// <summary>
        /// Called once from Awake; DisposeMatchEvents is its counterpart in OnDestroy.
        /// </summary>
        void InitializeMatchEvents()
        {
            HopSlashApp.Instance.ScoreChanged += PublishLocalScore;
            BindScoreService();
        }
        /// <summary>
        /// Subscribes to whichever score, spectator and match-end interfaces the current Service
        /// implements; it must be paired with UnbindScoreService before Service is replaced, as
        /// UseVerificationService does.
        /// </summary>
        void BindScoreService()
        {
            scoreService = Service as IMultiplayerScoreService;
            if (scoreService != null) scoreService.ScoresChanged += ScoresUpdated;
            BindSpectatorService();
        }
        /// <summary>
        /// Unbinds the spectator side first, which also tells the service to stop watching anyone.
        /// </summary>
        void UnbindScoreService()
        {
            UnbindSpectatorService();
            if (scoreService != null)
                scoreService.ScoresChanged -= ScoresUpdated;
            scoreService = null;
        }
        /// <summary>
        /// The Unity bool check guards against the app object already being destroyed during
        /// teardown.
        /// </summary>
        void DisposeMatchEvents() { UnbindScoreService(); if (HopSlashApp.Instance) HopSlashApp.Instance.ScoreChanged -= PublishLocalScore; }
        /// <summary>
        /// Refreshes the results table before listeners run, so MatchChanged handlers see current
        /// scores.
        /// </summary>
        void ScoresUpdated()
        {
            CaptureMatchResults();
            MatchChanged?.Invoke();
        }
        /// <summary>
        /// Handles three cases: the lobby is gone or closed, the lobby has no match, or a match
        /// whose round has not been seen yet.
        /// </summary>
        void MatchLobbyChanged()
        {
            CaptureMatchResults();
            if (Lobby == null || Lobby.closed)
            {
                // The run is cancelled only if a round was actually active, so closing an idle
                // lobby leaves the app alone.
                bool ended = activeRound != null;
                seenRound = activeRound = null; completeAt = -1;
                if (ended && HopSlashApp.Instance.IsMultiplayerRun) HopSlashApp.Instance.CancelMultiplayerRun(true);
                MatchChanged?.Invoke();
                return;
            }
            MatchSnapshot match = Match;
            if (match == null)
            {
                // If the lobby recorded a failed completion for the round this client was running,
                // the run is ended through Finish(true) rather than cancelled.
                if (Lobby.completedFailure?.roundId == activeRound && activeRound != null && HopSlashApp.Instance.IsMultiplayerRun)
                    HopSlashApp.Instance.Finish(true);
                SelectSpectatorTarget(null);
                activeRound = null;
                completeAt = -1;
                // Otherwise a run still going is cancelled, except during the solo spectator
                // preview or once the results screen is showing.
                if (HopSlashApp.Instance.IsMultiplayerRun && !HopSlashApp.Instance.SoloSpectatorPreview
                    && HopSlashApp.Instance.ScreenState != GameScreen.Results)
                    HopSlashApp.Instance.CancelMultiplayerRun(false);
                MatchChanged?.Invoke();
                return;
            }
            // A round id different from seenRound marks a new match; snapshots that repeat the
            // same round skip this block.
            if (seenRound != match.roundId)
            {
                SelectSpectatorTarget(null);
                // Restarts the score sequence and clears any pending completion timer for the new
                // round.
                seenRound = activeRound = match.roundId; scoreSequence = 0; completeAt = -1;
                // The match map is looked up by id in the lobby queue; a null result means it is
                // not in the queue.
                RoomMap map = Lobby.queue.FirstOrDefault(m => m.id == match.mapId);
                bool participating = match.players.Any(p => p.memberId == LocalUserId);
                // Without the map, a participant publishes a finished zero score with accuracy
                // 100, so the host's all-finished check in TickMatch can still complete the round.
                if (map == null)
                {
                    Error = "マップがダウンロードされていません";
                    HopSlashApp.Instance.UI.Toast(Error);
                    if (participating) PublishFinishedScore(0, 0, 100);
                }
                else HopSlashApp.Instance.BeginMultiplayerMatch(map, match.roundId, match.startUtcMs, !participating);
            }
            MatchChanged?.Invoke();
        }
        /// <summary>
        /// Handler for the app's ScoreChanged event; it publishes only while this client is
        /// actively playing a started multiplayer round, not while it is spectating.
        /// </summary>
        void PublishLocalScore()
        {
            var app = HopSlashApp.Instance;
            if (!MatchActive || !app.IsMultiplayerRun || !app.MultiplayerRunStarted || app.MultiplayerSpectating) return;
            try
            {
                if (scoreService == null) return;
                // maxCombo takes the larger of the current combo and the recorded maximum, so it
                // never reports less than the live combo.
                scoreService.PublishScore(new MatchPlayerScore
                {
                    memberId = LocalUserId, score = app.Score, combo = app.Combo,
                    sequence = ++scoreSequence, maxCombo = Mathf.Max(app.Combo, app.MaxCombo),
                    accuracy = app.Accuracy
                });
            }
            catch (Exception exception) { Error = exception.Message; }
        }
        /// <summary>
        /// Only members listed among the match players publish; with the default maxCombo of 0, a
        /// final combo of 57 is reported as maxCombo 57.
        /// </summary>
        public void PublishFinishedScore(long score, int combo, float accuracy, int maxCombo = 0)
        {
            if (!MatchActive || !Match.players.Any(p => p.memberId == LocalUserId)) return;
            try { if (scoreService != null) scoreService.PublishScore(new MatchPlayerScore
            {
                memberId = LocalUserId, score = score, combo = combo, sequence = ++scoreSequence,
                maxCombo = Mathf.Max(combo, maxCombo), accuracy = accuracy, finished = true
            }); }
            catch (Exception exception) { Error = exception.Message; }
            // Local results and listeners are updated even when publishing threw, since the error
            // is stored rather than rethrown.
            CaptureMatchResults();
            MatchChanged?.Invoke();
        }
        /// <summary>
        /// Returns unless the local player is listed and not yet finished, so a failure cannot
        /// overwrite a finished result.
        /// </summary>
        internal void PublishFailedScore(long score, int combo, float accuracy, int maxCombo = 0)
        {
            if (!MatchActive || !Match.players.Any(player => player.memberId == LocalUserId && !player.finished)) return;
            try { if (scoreService != null) scoreService.PublishScore(new MatchPlayerScore
            {
                memberId = LocalUserId, score = score, combo = combo, sequence = ++scoreSequence,
                maxCombo = Mathf.Max(combo, maxCombo), accuracy = accuracy, finished = true, failed = true
            }); }
            catch (Exception exception) { Error = exception.Message; }
            CaptureMatchResults();
            MatchChanged?.Invoke();
        }
        /// <summary>
        /// Handler for the service's AllPlayersFailed event, also called directly by the host; it
        /// acts only on the round this client is running.
        /// </summary>
        void ReceiveAllPlayersFailed(string round)
        {
            if (!MatchActive || Match?.roundId != round) return;
            CaptureMatchResults();
            var app = HopSlashApp.Instance;
            if (app && app.IsMultiplayerRun) app.Finish(true);
            SelectSpectatorTarget(null);
            activeRound = null; completeAt = -1;
            // Clearing activeRound makes MatchActive false, and the page returns to the lobby.
            Page = MultiPage.Lobby; MatchChanged?.Invoke();
        }
        /// <summary>
        /// spectatorPublishAt is the realtime clock value before which no new frame is published;
        /// watchedMember is the member currently followed, or null.
        /// </summary>
        IMultiplayerMatchEndService matchEndService; double spectatorPublishAt; string watchedMember;
        /// <summary>
        /// Runs every frame from Update. Only the host closes rounds: it closes at once when all
        /// players have failed, and two seconds after every player has finished.
        /// </summary>
        void TickMatch()
        {
            TickSpectatorFeed();
            // completeAt is -1 on the first all-failed tick, so the close starts at once; after a
            // failed attempt it waits the 3 s set in the catch block.
            if (IsHost && MatchRules.AllFailed(Match))
            {
                if (!completingRound && Time.unscaledTime >= completeAt) _ = CompleteFailedRound(Match.roundId);
                return;
            }
            // Any non-host, a missing match, or a player not yet finished clears the timer, so the
            // grace period restarts from zero.
            if (!IsHost || Match == null || !Match.players.All(p => p.finished)) { completeAt = -1; return; }
            // Example: all players finish at t = 10 s, completeAt becomes 12 s, and the first tick
            // at or after 12 s starts CompleteRound.
            if (completeAt < 0) completeAt = Time.unscaledTime + 2;
            if (Time.unscaledTime >= completeAt && !completingRound) _ = CompleteRound(Match.roundId);
        }
        /// <summary>
        /// Re-checks host, round and all-failed state against the current snapshot before acting,
        /// and captures results before the match is cleared.
        /// </summary>
        async Task CompleteFailedRound(string round)
        {
            completingRound = true;
            try
            {
                var current = Match;
                if (!IsHost || current?.roundId != round || !MatchRules.AllFailed(current)) return;
                CaptureMatchResults();
                // A failure from the match-end service is stored in Error but does not stop local
                // cleanup or the return action.
                try { matchEndService?.EndFailedMatch(round); }
                catch (Exception closeError) { Error = closeError.Message; }
                // Runs the same local teardown that other clients get from AllPlayersFailed; this
                // clears activeRound before the return action.
                ReceiveAllPlayersFailed(round);
                // The return action is sent only if the lobby still shows this round; mapId comes
                // from the snapshot taken before the awaits.
                if (Match?.roundId == round) await LobbyService.Act(new LobbyAction { kind = "return", mapId = current.mapId });
            }
            catch (Exception error) { Error = error.Message; completeAt = Time.unscaledTime + 3; }
            finally { completingRound = false; }
        }
        /// <summary>
        /// Normal end of a round: the host tells the lobby to return with the round's map, after
        /// checking it is still the host of the same round.
        /// </summary>
        async Task CompleteRound(string round)
        {
            completingRound = true;
            try { var match = Match; if (IsHost && match?.roundId == round) await LobbyService.Act(new LobbyAction { kind = "return", mapId = match.mapId }); }
            catch (Exception error) { Error = error.Message; completeAt = Time.unscaledTime + 3; }
            finally { completingRound = false; }
        }
        /// <summary>
        /// Cancels any run, clears the active round and shows the lobby page before switching
        /// screens.
        /// </summary>
        public void ReturnToLobby()
        {
            HopSlashApp.Instance.CancelMultiplayerRun(false);
            activeRound = null; MatchChanged?.Invoke(); Page = MultiPage.Lobby;
            HopSlashApp.Instance.GoMulti();
        }
        // Network state belongs to networking code; the UI only observes it.
        public LobbySnapshot Lobby => (Service as ILobbyRoomService)?.Lobby;
        /// <summary>
        /// An empty string when not connected, so comparisons with member ids fail instead of
        /// throwing.
        /// </summary>
        public string LocalUserId => (Service as ILobbyRoomService)?.LocalUserId ?? "";
        public bool IsHost => Lobby != null && Lobby.ownerId == LocalUserId;
        /// <summary>
        /// The server's member flag wins; the local preference is used only when the member is not
        /// listed.
        /// </summary>
        public bool Spectating => Lobby?.members.FirstOrDefault(m => m.id == LocalUserId)?.spectating ?? spectating;
        public bool LocalReady => Lobby?.members.FirstOrDefault(m => m.id == LocalUserId)?.ready ?? false;
        /// <summary>
        /// Lobby is non-null here because IsHost checks it first. A spectating host may start only
        /// if at least one member is not spectating.
        /// </summary>
        public bool CanPlay => IsHost && Lobby.CanHostStart
            && (!Spectating || Lobby.members.Any(m => !m.spectating));
        /// <summary>
        /// Checked in order: no lobby, empty queue, start already requested, then a ready check the
        /// host cannot yet pass; an empty string means there is no hint.
        /// </summary>
        public string StartHint => Lobby == null ? "ロビーに接続していません"
            : Lobby.queue.Count == 0 ? "マップを追加してください" : Lobby.startRequested ? "プレイ中です"
            : IsHost && Lobby.startMode == RoomStartMode.ReadyCheck && !Lobby.CanHostStart
                ? "参加者が全員準備完了になると開始可能" : "";

        /// <summary>
        /// Throws when the service has no lobby support; inside Run the exception becomes Error.
        /// </summary>
        ILobbyRoomService LobbyService => Service as ILobbyRoomService ??
            throw new InvalidOperationException("ロビーに接続していません");

        public bool HasMap(RoomMap map) => map != null
            && LobbyMapTransfer.IsInstalled(map, HopSlashApp.Instance.Songs);
        /// <summary>
        /// Replaces each draft queue entry with a prepared transfer map, and throws if a song is no
        /// longer in the library. If the Host draft was replaced while awaiting, an
        /// OperationCanceledException is thrown, which RunCore swallows quietly.
        /// </summary>
        async Task PrepareHostQueue()
        {
            var draft = Host;
            var prepared = new List<RoomMap>();
            foreach (RoomMap item in draft.queue.ToArray())
            {
                SongEntry song = HopSlashApp.Instance.Songs.FirstOrDefault(s => s.id == item.songId)
                    ?? throw new InvalidOperationException("選択したマップが見つかりません");
                prepared.Add(await LobbyMapTransfer.Prepare(song, item.difficulty, item.mods));
            }
            if (!ReferenceEquals(draft, Host)) throw new OperationCanceledException();
            draft.queue = prepared;
        }
        /// <summary>
        /// The mods are normalized before preparing, so the queued map and its transfer data agree.
        /// </summary>
        public Task AddLobbyMap(SongEntry song, int difficulty, PlayMods mods) => Run(async () =>
        {
            var prepared = await LobbyMapTransfer.Prepare(song, difficulty, ModRules.Normalize(mods));
            await LobbyService.Act(new LobbyAction { kind = "add", map = prepared });
        });
        public Task EditLobbyMap(string id, int difficulty, PlayMods mods) => Run(
            () => LobbyService.Act(new LobbyAction { kind = "edit", mapId = id, difficulty = difficulty, mods = ModRules.Normalize(mods) }));
        public Task SkipLobbyMap() => Run(() => LobbyService.Act(new LobbyAction { kind = "skip" }));
        public Task SendChat(string text) => Run(() => LobbyService.Act(new LobbyAction { kind = "chat", text = text }));
        public Task KickLobbyMember(string memberId) => Run(() => LobbyService.KickMember(memberId));
        /// <summary>
        /// Marking ready as a player requires the first queued map to be installed. The local
        /// spectating flag is updated only after the service accepted the status.
        /// </summary>
        public Task SetLobbyStatus(bool ready, bool watching) => Run(async () =>
        {
            if (ready && !watching && Lobby?.queue.Count > 0 && !HasMap(Lobby.queue[0]))
                throw new InvalidOperationException("マップがダウンロードされていません");
            await LobbyService.Act(new LobbyAction { kind = "status", ready = ready, spectating = watching });
            spectating = watching;
        });
        /// <summary>
        /// The installed-map check applies only to a host who will play; a spectating host may
        /// start without the map.
        /// </summary>
        public Task StartLobby() => Run(async () =>
        {
            if (Lobby?.queue.Count > 0 && !Spectating && !HasMap(Lobby.queue[0]))
                throw new InvalidOperationException("マップがダウンロードされていません");
            if (!CanPlay) throw new InvalidOperationException(string.IsNullOrEmpty(StartHint) ? "プレイする参加者がいません" : StartHint);
            await LobbyService.Act(new LobbyAction { kind = "start" });
        });
        /// <summary>
        /// Clears failure and retry records so maps that failed earlier are tried again, and starts
        /// the download loop if enabled and idle.
        /// </summary>
        public void SetAutoDownload(bool value)
        {
            AutoDownload = value; autoFailed.Clear(); autoRetries.Clear(); Notify();
            if (value && !autoWorking) _ = DownloadQueuedMaps();
        }
        public void OpenLobbyMapPicker() { Navigate(MultiPage.MapPicker); HopSlashApp.Instance.GoLibrary(); }
        public Task DownloadLobbyMap(RoomMap map) => DownloadLobbyMap(map, false);
        /// <summary>
        /// Downloads are deduplicated by package hash; a null hash maps to "", so maps without a
        /// hash share one job slot. Progress is keyed by map id, or by hash when the id is null.
        /// </summary>
        async Task DownloadLobbyMap(RoomMap map, bool automatic)
        {
            if (map == null || HasMap(map) || downloadJobs.Contains(map.packageHash ?? "")) return;
            var room = Lobby?.roomId; var hash = map.packageHash ?? "";
            downloadJobs.Add(hash); Downloads[map.id ?? hash] = 0; Error = ""; Notify();
            try
            {
                // A matching local song counts as installed; clearing its failure records lets it
                // drop out of later retries.
                var local = await LobbyMapTransfer.ResolveLocal(map, HopSlashApp.Instance.Songs);
                // After each await, a room change cancels silently through the
                // OperationCanceledException catch.
                if (Lobby?.roomId != room) throw new OperationCanceledException();
                if (local != null) { autoFailed.Remove(hash); autoRetries.Remove(hash); return; }
                SongEntry localAudio = null;
                // On EosRoomService with a valid metadata hash, local audio is looked up so that
                // only the map metadata needs downloading.
                if (LobbyService is EosRoomService && LobbyMapTransfer.IsHash(map.metadataHash))
                    localAudio = await LobbyMapTransfer.ResolveAudio(map, HopSlashApp.Instance.Songs);
                if (Lobby?.roomId != room) throw new OperationCanceledException();
                // Progress raises Changed directly rather than Notify, so progress ticks do not
                // rerun lobby handling.
                Action<float> progress = p => { Downloads[map.id ?? hash] = Mathf.Clamp01(p); Changed?.Invoke(); };
                var path = localAudio != null
                    ? await ((EosRoomService)LobbyService).DownloadMapMetadata(map, progress)
                    : await LobbyService.DownloadMap(map, progress);
                if (Lobby?.roomId != room) throw new OperationCanceledException();
                await HopSlashApp.Instance.InstallLobbyMap(map, path, localAudio?.path); autoFailed.Remove(hash); autoRetries.Remove(hash);
            }
            catch (OperationCanceledException) { }
            catch (Exception exception)
            {
                // Failures that arrive after the room changed are dropped.
                if (Lobby?.roomId != room) return;
                // Automatic downloads retry non-InvalidDataException errors three times, 2 s, 4 s
                // and 6 s after each failure; the fourth failure, any InvalidDataException, or any
                // manual failure marks the hash as failed and shows a toast.
                if (automatic && exception is not InvalidDataException)
                {
                    if (!autoRetries.TryGetValue(hash, out AutoRetry retry)) autoRetries[hash] = retry = new AutoRetry();
                    if (++retry.failures <= 3) { retry.next = DateTime.UtcNow.AddSeconds(retry.failures * 2); return; }
                }
                Error = exception.Message; autoFailed.Add(hash); HopSlashApp.Instance.UI.Toast(Error);
            }
            finally { downloadJobs.Remove(hash); Downloads.Remove(map.id ?? hash); Notify(); }
        }
        /// <summary>
        /// Runs on every Notify. A closed or missing lobby resets navigation; a newly joined room
        /// resets the auto-download state; then match state is updated and the download loop
        /// resumed.
        /// </summary>
        void LobbyChanged()
        {
            if (Lobby == null || Lobby.closed)
            {
                // DissolvedLobby is raised only when the navigation reset reports that the lobby
                // ended without the local user leaving.
                bool ended = ResetEndedLobbyNavigation();
                MatchLobbyChanged();
                if (ended) HopSlashApp.Instance?.DissolvedLobby();
                return;
            }
            // Joining a different room turns auto-download back on and forgets the failure records
            // of the previous room.
            if (joinedLobby != Lobby.roomId)
            {
                joinedLobby = Lobby.roomId; AutoDownload = true; autoFailed.Clear(); autoRetries.Clear();
                // Re-sends the local spectating preference to the new room; errors are ignored.
                if (spectating) _ = RestoreSpectating();
            }
            MatchLobbyChanged();
            if (AutoDownload && !autoWorking) _ = DownloadQueuedMaps();
        }
        /// <summary>
        /// Leave errors are ignored because the room has already ended.
        /// </summary>
        async Task LeaveEndedRoom(IRoomService service)
        {
            try { await service.Leave(); }
            catch { }
        }
        /// <summary>
        /// Returns true only when an ended lobby was reset and the local user did not leave it.
        /// </summary>
        internal bool ResetEndedLobbyNavigation()
        {
            // Nothing to reset while the lobby is open, or while no snapshot exists yet for a room
            // being joined that was never joined.
            if (Lobby != null && !Lobby.closed || Lobby == null && Service.Current != null && joinedLobby == null) return false;
            // Never joined and not on the lobby page: there is no lobby navigation to undo.
            if (joinedLobby == null && Page != MultiPage.Lobby) return false;
            joinedLobby = null; ResetLobbyActivity(); AutoDownload = false; autoFailed.Clear(); autoRetries.Clear();
            BackStack.Clear(); ResetHostDraft();
            // An operation still in flight is orphaned by bumping both revisions and resolving the
            // connection cancel, the same steps CancelConnection takes.
            if (!leavingLobby && Busy) { operationRevision++; runRevision++; connectionCanceled?.TrySetResult(true); connectionCanceled = null; Busy = false; ConnectionPending = false; }
            // refreshAt = 0 makes Update refresh the directory right away.
            Page = leavingLobby ? MultiPage.Profile : MultiPage.Rooms; refreshAt = 0;
            if (!leavingLobby) Error = "ロビーが終了しました";
            // The ended room is left in the background so the service drops its room.
            if (!leavingLobby && Service.Current != null) _ = LeaveEndedRoom(Service);
            return !leavingLobby;
        }
        async Task RestoreSpectating()
        {
            try { await LobbyService.Act(new LobbyAction { kind = "status", spectating = true }); }
            catch { }
        }
        /// <summary>
        /// One loop per room, guarded by autoWorking; it downloads the installable queue in order
        /// and stops when auto-download turns off or the room closes or changes.
        /// </summary>
        async Task DownloadQueuedMaps()
        {
            autoWorking = true; string room = Lobby?.roomId;
            try
            {
                while (AutoDownload && Lobby != null && !Lobby.closed && Lobby.roomId == room)
                {
                    // Candidates are queued maps that are not installed, not marked failed and not
                    // already downloading.
                    RoomMap[] queue = Lobby.queue.Where(m => !HasMap(m) && !autoFailed.Contains(m.packageHash ?? "")
                        && !downloadJobs.Contains(m.packageHash ?? "")).ToArray();
                    if (queue.Length == 0) break;
                    // Takes the first candidate with no retry record or whose retry time has
                    // passed; if all are waiting, it polls every 250 ms.
                    RoomMap next = queue.FirstOrDefault(m => !autoRetries.TryGetValue(m.packageHash ?? "", out AutoRetry retry) || DateTime.UtcNow >= retry.next);
                    if (next == null) { await Task.Delay(250); continue; }
                    await DownloadLobbyMap(next, true);
                }
            }
            finally { autoWorking = false;
                // If the room changed while the loop was running, a new loop starts for the new
                // room.
                if (AutoDownload && Lobby != null && !Lobby.closed && Lobby.roomId != room) _ = DownloadQueuedMaps(); }
        }
        public Task SkipLobbyMap(string mapId) => Run(() => LobbyService.Act(new LobbyAction { kind = "skip", mapId = mapId }));
        /// <summary>
        /// Settings are validated against the lobby first. After the service accepts them, the
        /// local Host draft copies them with a trimmed name and an empty password.
        /// </summary>
        public Task UpdateHostSettings(LobbySettingsUpdate settings) => Run(async () =>
        {
            LobbyRules.ValidateSettings(Lobby, LocalUserId, settings);
            var settingsService = Service as ILobbySettingsService
                ?? throw new InvalidOperationException("この接続ではロビー設定を変更できません");
            await settingsService.UpdateLobbySettings(settings);
            Host.name = settings.name.Trim(); Host.playerLimit = settings.playerLimit;
            Host.startMode = settings.startMode; Host.password = "";
        });

        public string ResultMapId { get; private set; }
        public IReadOnlyList<MultiplayerResult> ResultPlayers => resultPlayers;
        readonly List<MultiplayerResult> resultPlayers = new List<MultiplayerResult>();
        /// <summary>
        /// Builds the results table from the live match, or from the lobby's failed completion once
        /// the match is gone. A non-null source implies a non-null Lobby, since both come from it.
        /// </summary>
        void CaptureMatchResults()
        {
            MatchSnapshot source = Match ?? Lobby?.completedFailure;
            if (source == null || string.IsNullOrEmpty(source.roundId)) return;
            // Rows are cleared only for a new room or round, so the results stay after the match
            // ends.
            if (resultRoom != Lobby.roomId || resultRound != source.roundId)
            {
                resultRoom = Lobby.roomId; resultRound = source.roundId; ResultMapId = source.mapId;
                resultPlayers.Clear();
            }
            foreach (MatchPlayerScore score in source.players)
            {
                MultiplayerResult row = resultPlayers.FirstOrDefault(player => player.memberId == score.memberId);
                // A placeholder name is used until a member entry is found; a member who left
                // keeps the last name seen.
                if (row == null) resultPlayers.Add(row = new MultiplayerResult { memberId = score.memberId, name = "プレイヤー" });
                LobbyMember member = Lobby?.members.FirstOrDefault(value => value.id == score.memberId);
                if (member != null) { row.name = member.name; row.avatarPath = member.avatarPath; }
                row.score = score.score; row.combo = score.combo; row.maxCombo = score.maxCombo;
                row.accuracy = score.accuracy; row.finished = score.finished; row.failed = score.failed;
            }
            // Marks rows whose member is no longer in the lobby; all rows are marked when the
            // lobby is gone.
            foreach (MultiplayerResult row in resultPlayers) row.left = Lobby == null
                || !Lobby.members.Any(member => member.id == row.memberId);
        }
        public string SpectatorTargetId => watchedMember;
        /// <summary>
        /// True when the local user is the only member and the app has not recorded a multiplayer
        /// failure.
        /// </summary>
        public bool SpectatorSoloFallback => Lobby != null && Lobby.members.Count == 1
            && Lobby.members[0].id == LocalUserId && HopSlashApp.Instance?.MultiplayerFailed != true;
        public event Action SpectatorTargetChanged;
        /// <summary>
        /// Uses the watched member's name, then the auto-play label in solo cases, then the waiting
        /// text.
        /// </summary>
        public string SpectatorTargetName => watchedMember != null
            ? Lobby?.members.FirstOrDefault(member => member.id == watchedMember)?.name ?? "プレイヤー"
            : HopSlashApp.Instance?.SoloSpectatorPreview == true || SpectatorSoloFallback ? "AUTO PLAY"
            : "観戦対象を待っています";
        /// <summary>
        /// Both interfaces are optional; fields stay null when the service lacks them.
        /// </summary>
        void BindSpectatorService()
        {
            spectatorService = Service as IMultiplayerSpectatorService;
            if (spectatorService != null) spectatorService.SpectatorFrameReceived += ReceiveSpectatorFrame;
            matchEndService = Service as IMultiplayerMatchEndService;
            if (matchEndService != null) matchEndService.AllPlayersFailed += ReceiveAllPlayersFailed;
        }
        void UnbindSpectatorService()
        {
            if (spectatorService != null)
            {
                // Stops watching before unsubscribing; errors are ignored so unbinding always
                // finishes.
                try { spectatorService.WatchPlayer(null); }
                catch { }
                spectatorService.SpectatorFrameReceived -= ReceiveSpectatorFrame;
            }
            if (matchEndService != null) matchEndService.AllPlayersFailed -= ReceiveAllPlayersFailed;
            matchEndService = null; spectatorService = null; watchedMember = null;
        }
        /// <summary>
        /// Frames are passed on only while spectating a multiplayer run, and only from the member
        /// being watched.
        /// </summary>
        void ReceiveSpectatorFrame(SpectatorFrame frame)
        {
            var app = HopSlashApp.Instance;
            if (app && app.IsMultiplayerRun && app.MultiplayerSpectating && frame.memberId == watchedMember)
                app.ReceiveSpectatorFrame(frame);
        }
        /// <summary>
        /// Outside spectating the target is cleared. Otherwise the first other player who can be
        /// watched is picked, or null if there is none.
        /// </summary>
        internal void InitializeSpectatorTarget()
        {
            var app = HopSlashApp.Instance;
            if (!app || !app.MultiplayerSpectating) { SelectSpectatorTarget(null); return; }
            string id = Match?.players.FirstOrDefault(player => player.memberId != LocalUserId
                && MatchRules.CanBeWatched(Lobby, player.memberId))?.memberId;
            SelectSpectatorTarget(id);
        }
        /// <summary>
        /// A target is refused when the local user may not watch, unless a local failure is
        /// pending. An unchanged target does nothing; otherwise the view is reset before the
        /// service is told.
        /// </summary>
        void SelectSpectatorTarget(string id)
        {
            bool failurePending = (spectatorService as IMultiplayerFailureSpectatorService)?.HasPendingLocalFailure == true;
            if (id != null && !MatchRules.CanWatch(Lobby, LocalUserId) && !failurePending) id = null;
            if (id == watchedMember) return;
            watchedMember = id; HopSlashApp.Instance?.ResetSpectatorView();
            try { spectatorService?.WatchPlayer(id); }
            catch { }
            SpectatorTargetChanged?.Invoke();
        }
        /// <summary>
        /// Steps through the other watchable players with wrap-around. With three candidates, +1
        /// from index 2 gives (2+1+3)%3 = 0 and -1 from index 0 gives 2; an unknown current target
        /// starts at 0.
        /// </summary>
        public void CycleSpectator(int direction)
        {
            var app = HopSlashApp.Instance;
            if (!app || !app.MultiplayerSpectating || !MatchActive) return;
            string[] candidates = Match.players.Where(player => player.memberId != LocalUserId
                && MatchRules.CanBeWatched(Lobby, player.memberId)).Select(player => player.memberId).ToArray();
            if (candidates.Length == 0) { SelectSpectatorTarget(null); return; }
            int index = Array.IndexOf(candidates, watchedMember);
            int next = index < 0 ? 0 : (index + (direction < 0 ? -1 : 1) + candidates.Length) % candidates.Length;
            SelectSpectatorTarget(candidates[next]);
        }
        /// <summary>
        /// While spectating, it keeps a valid watch target. While playing, it publishes captured
        /// frames at most 30 times per second, and not after the local player failed.
        /// </summary>
        void TickSpectatorFeed()
        {
            var app = HopSlashApp.Instance;
            if (!app || !app.IsMultiplayerRun || !MatchActive)
            {
                if (watchedMember != null) SelectSpectatorTarget(null);
                return;
            }
            if (app.MultiplayerSpectating)
            {
                if (watchedMember == null || !MatchRules.CanBeWatched(Lobby, watchedMember))
                    InitializeSpectatorTarget();
                return;
            }
            if (!app.MultiplayerRunStarted || app.MultiplayerFailed || spectatorService == null || Time.realtimeSinceStartupAsDouble < spectatorPublishAt) return;
            // The interval is 1/30 s, measured on the realtime clock.
            spectatorPublishAt = Time.realtimeSinceStartupAsDouble + 1d / 30d;
            SpectatorFrame frame = app.CaptureSpectatorFrame();
            if (frame != null) try { spectatorService.PublishSpectatorFrame(frame); } catch { }
        }
        /// <summary>
        /// Only playing clients publish judgements; errors are ignored.
        /// </summary>
        internal void PublishSpectatorJudgement(SpectatorJudgement judgement)
        {
            if (MatchActive && !HopSlashApp.Instance.MultiplayerSpectating)
                try { spectatorService?.PublishSpectatorJudgement(judgement); } catch { }
        }

        /// <summary>
        /// The room and generation of the last completed preview, used to drop duplicate or older
        /// completion requests.
        /// </summary>
        string completedPreviewRoom;
        long completedPreviewGeneration;
        /// <summary>
        /// Acts only for the host of the given room, with no match running and no start requested,
        /// when the map is still queued and the generation is newer than the last one handled for
        /// this room.
        /// </summary>
        internal async Task CompleteSoloSpectatorMap(string room, string owner, string map, long generation)
        {
            if (completedPreviewRoom == room && generation <= completedPreviewGeneration || string.IsNullOrEmpty(map)
                || Lobby?.roomId != room || Lobby.ownerId != owner || owner != LocalUserId || Match != null
                || Lobby.startRequested || !Lobby.queue.Any(entry => entry.id == map)) return;
            // Recorded before awaiting, so a repeat call during the request does not send again.
            completedPreviewRoom = room; completedPreviewGeneration = generation;
            var service = LobbyService;
            try { await service.Act(new LobbyAction { kind = "complete-preview", mapId = map }); }
            catch (Exception error)
            {
                // Errors are ignored if the service was swapped or the room changed meanwhile.
                if (!ReferenceEquals(service, LobbyService) || Lobby?.roomId != room) return;
                Error = error.Message; HopSlashApp.Instance?.UI.Toast("再生済みマップをキューから削除できませんでした: " + Error);
            }
        }

        public MultiPage Page;
        public MultiplayerProfile Profile { get; private set; }
        public IRoomService Service { get; private set; }
        public bool Busy { get; private set; }
        public string Error { get; private set; } = "";
        public bool ConnectionPending { get; private set; }
        public event Action Changed;
        /// <summary>
        /// Creates the profile and service, and subscribes before anything can raise service
        /// events.
        /// </summary>
        void Awake() { Profile = MultiplayerProfile.Load(); Service = new EosRoomService(); Service.Changed += Notify; InitializeMatchEvents(); }
        /// <summary>
        /// Notify runs lobby handling, filters the room list, takes over any service connection
        /// error as a non-automatic error, then raises Changed.
        /// </summary>
        void Notify() { LobbyChanged(); Rooms = VisibleRooms(Rooms); if (Service is EosRoomService eos && !string.IsNullOrEmpty(eos.ConnectionError)) { Error = eos.ConnectionError; automaticError = false; } Changed?.Invoke(); }

        /// <summary>
        /// Bumping operationRevision makes any directory refresh in flight discard its results;
        /// entering Rooms clears the list so a fresh search runs.
        /// </summary>
        public void Navigate(MultiPage page)
        {
            operationRevision++; BackStack.Push(Page); Page = page; if (page == MultiPage.Rooms) ResetDirectoryView(); Error = ""; automaticError = false; Notify();
        }
        /// <summary>
        /// A pending connection is cancelled first. An empty back stack falls back to the Profile
        /// page.
        /// </summary>
        public void Back()
        {
            if (ConnectionPending) CancelConnection();
            operationRevision++;
            Page = BackStack.Count > 0 ? BackStack.Pop() : MultiPage.Profile;
            if (Page == MultiPage.Rooms) ResetDirectoryView();
            Error = ""; automaticError = false; Notify();
        }
        public void SaveProfile(string name) { Profile.name = name; Profile.Save(); }

        public Task Run(Func<Task> work) => RunCore(work, false);
        /// <summary>
        /// Only one operation at a time: a call made while Busy returns at once and its work never
        /// runs. runRevision identifies this run, so a later cancel or reset can orphan it.
        /// </summary>
        async Task RunCore(Func<Task> work, bool connection)
        {
            if (Busy) return;
            operationRevision++;
            int revision = ++runRevision;
            Busy = true;
            ConnectionPending = connection;
            TaskCompletionSource<bool> cancellation = connection ? connectionCanceled = new TaskCompletionSource<bool>() : null;
            Error = "";
            automaticError = false;
            Notify();
            try
            {
                // Notify above can reach ResetEndedLobbyNavigation, which bumps runRevision while
                // Busy; this check drops a connection whose run was already orphaned.
                if (connection && revision != runRevision) return;
                var operation = work();
                if (connection)
                {
                    var canceled = cancellation.Task;
                    // The connection races against user cancellation and a 70-second timeout.
                    Task completed = await Task.WhenAny(operation, canceled, Task.Delay(70000));
                    if (completed != operation)
                    {
                        // A late operation is still awaited in the background, so its exception is
                        // observed.
                        if (!operation.IsCompleted) _ = ObserveLateOperation(operation);
                        if (completed == canceled) return;
                        (Service as ICancelableRoomConnection)?.CancelPendingConnection();
                        throw new TimeoutException("接続がタイムアウトしました。通信状態を確認して再試行してください。");
                    }
                }
                await operation;
            }
            catch (OperationCanceledException) { }
            catch (Exception error) { if (!destroyed && revision == runRevision) Error = error.Message; }
            finally
            {
                // Only the current run clears Busy; an orphaned run must not overwrite the state
                // of a newer one.
                if (revision == runRevision)
                {
                    Busy = false;
                    ConnectionPending = false;
                    connectionCanceled = null;
                    Notify();
                }
            }
        }
        /// <summary>
        /// Awaits a task and discards its exception, so a dropped connection does not leave a
        /// failure unobserved.
        /// </summary>
        static async Task ObserveLateOperation(Task task)
        {
            try { await task; }
            catch { }
        }
        /// <summary>
        /// Called after each await in connection work; it stops the work once the run was replaced,
        /// cancelled, no longer pending, or the service was swapped.
        /// </summary>
        void RequireConnection(int revision, IRoomService service)
        {
            if (destroyed || revision != runRevision || !ConnectionPending || !ReferenceEquals(service, Service))
                throw new OperationCanceledException();
        }
        /// <summary>
        /// Orphans the running connection by bumping both revisions and resolving the cancel task
        /// that RunCore races against.
        /// </summary>
        public void CancelConnection()
        {
            if (!ConnectionPending) return;
            operationRevision++;
            runRevision++;
            connectionCanceled?.TrySetResult(true);
            connectionCanceled = null;
            (Service as ICancelableRoomConnection)?.CancelPendingConnection();
            Busy = false;
            ConnectionPending = false;
            Error = "";
            automaticError = false;
            Notify();
        }
        /// <summary>
        /// Connects, then searches the directory; it schedules the next automatic refresh only if
        /// the run is still current.
        /// </summary>
        public Task Refresh() => RunCore(async () => {
            var revision = runRevision; var service = Service; await service.Connect(Profile); RequireConnection(revision, service);
            var rooms = await SearchDirectory(service); RequireConnection(revision, service);
            Rooms = VisibleRooms(rooms); refreshAt = Time.unscaledTime + DirectoryRefreshSeconds;
        }, true);
        /// <summary>
        /// Validates and prepares the queue before connecting, so invalid drafts fail without
        /// network work; on success it opens the lobby page.
        /// </summary>
        public Task Publish() => RunCore(async () => { var revision = runRevision; var service = Service;
            var invalid = Host.Validate(); if (invalid.Length > 0) throw new InvalidOperationException(invalid);
            await PrepareHostQueue();
            RequireConnection(revision, service); await service.Connect(Profile); RequireConnection(revision, service);
            await service.Create(Host, Profile); RequireConnection(revision, service); Navigate(MultiPage.Lobby); }, true);
        /// <summary>
        /// Retirement is checked again after connecting, because the directory may have marked the
        /// room as ended meanwhile.
        /// </summary>
        public Task Enter(RoomListing room, string password) => RunCore(async () => { var revision = runRevision; var service = Service;
            if (room == null || RoomRetired(room.id)) throw new InvalidOperationException("この部屋は終了しました。別の部屋を選んでください。");
            await service.Connect(Profile); RequireConnection(revision, service);
            if (RoomRetired(room.id)) throw new InvalidOperationException("この部屋は終了しました。別の部屋を選んでください。");
            await service.Join(room, password, Profile); RequireConnection(revision, service); Navigate(MultiPage.Lobby); }, true);
        /// <summary>
        /// leavingLobby makes ResetEndedLobbyNavigation go to Profile without an error, and it is
        /// cleared in finally. A host first retires its own room so the directory hides it.
        /// </summary>
        public Task Leave() => Run(async () => { leavingLobby = true;
            try { if (IsHost) RetireRoom(Service.Current?.id ?? Lobby?.roomId); await Service.Leave(); ResetHostDraft(); BackStack.Clear();
                Page = MultiPage.Profile; Error = ""; Notify(); } finally { leavingLobby = false; } });
        void ResetHostDraft() => Host = new HostRoomSettings();

        /// <summary>
        /// A room is retired if it was retired locally or the EosRoomService directory reports it
        /// so.
        /// </summary>
        bool RoomRetired(string id)
            => !string.IsNullOrEmpty(id) && (retiredRooms.Contains(id) || (Service as EosRoomService)?.DirectoryRoomRetired(id) == true);
        IReadOnlyList<RoomListing> VisibleRooms(IEnumerable<RoomListing> rooms) => (rooms ?? Array.Empty<RoomListing>())
            .Where(room => room != null && !RoomRetired(room.id)).ToArray();
        /// <summary>
        /// Bumping directoryRevision makes searches already in flight throw cancellation instead of
        /// returning stale rooms.
        /// </summary>
        void ResetDirectoryView()
        {
            directoryRevision++; Rooms = Array.Empty<RoomListing>(); refreshAt = 0;
        }
        /// <summary>
        /// Hides the room at once and sets refreshAt to 0 so Update searches again right away.
        /// </summary>
        void RetireRoom(string id)
        {
            if (string.IsNullOrEmpty(id)) return;
            retiredRooms.Add(id); Rooms = VisibleRooms(Rooms); refreshAt = 0; Changed?.Invoke();
        }

        /// <summary>
        /// Only allowed under an isolated verification profile. It cancels, resets and unbinds
        /// against the old service before disposing it, then rebinds to the new one.
        /// </summary>
        public void UseVerificationService(IRoomService service)
        {
            if (!GameStorage.Isolated || !VerificationRunner.Active) throw new InvalidOperationException("Verification profile required");
            if (ConnectionPending) CancelConnection();
            ResetLobbyActivity(); operationRevision++; UnbindScoreService();
            Service.Changed -= Notify; Service.Dispose(); Service = service; Service.Changed += Notify; BindScoreService();
        }
        /// <summary>
        /// Automatic refresh waits 3 s after a success and 8 s after a failure.
        /// </summary>
        const float DirectoryRefreshSeconds = 3f, DirectoryRetrySeconds = 8f;
        /// <summary>
        /// The search in flight, with its service and revision, shared so concurrent callers do not
        /// start duplicate searches.
        /// </summary>
        Task<IReadOnlyList<RoomListing>> directorySearch;
        IRoomService directorySearchService;
        int directoryRevision, directorySearchRevision;
        /// <summary>
        /// A caller with the same service and revision shares the pending search. A search from an
        /// older revision is awaited and dropped, and a new one starts. Each result is checked
        /// against the revision before it is returned.
        /// </summary>
        async Task<IReadOnlyList<RoomListing>> SearchDirectory(IRoomService service)
        {
            int revision = directoryRevision;
            while (directorySearch != null && ReferenceEquals(directorySearchService, service))
            {
                var previous = directorySearch;
                // The shared result is still checked, since navigation may have happened during
                // the await.
                if (directorySearchRevision == revision) { var shared = await previous; RequireDirectoryRevision(revision, service); return shared; }
                try { await previous; }
                catch { /* The superseded refresh reports its own failure. */ }
                RequireDirectoryRevision(revision, service);
                if (ReferenceEquals(directorySearch, previous)) { directorySearch = null; directorySearchService = null; }
            }
            Task<IReadOnlyList<RoomListing>> pending = service.Search();
            directorySearch = pending; directorySearchService = service; directorySearchRevision = revision;
            try
            {
                var rooms = await pending;
                RequireDirectoryRevision(revision, service);
                return rooms;
            }
            finally
            {
                // Clears the shared slot only if it still holds this search and not a newer one.
                if (ReferenceEquals(directorySearch, pending)) { directorySearch = null; directorySearchService = null; }
            }
        }
        void RequireDirectoryRevision(int revision, IRoomService service)
        {
            if (destroyed || !ReferenceEquals(service, Service) || revision != directoryRevision)
                throw new OperationCanceledException();
        }
        /// <summary>
        /// Compares lists field by field, including avatar arrays with null treated as empty; a
        /// null list never counts as equal. Update uses this to skip Notify when nothing changed.
        /// </summary>
        static bool SameRooms(IReadOnlyList<RoomListing> a, IReadOnlyList<RoomListing> b)
        {
            if (a == null || b == null || a.Count != b.Count) return false;
            for (int i = 0; i < a.Count; i++)
            {
                RoomListing x = a[i], y = b[i];
                if (x == null || y == null) { if (!ReferenceEquals(x, y)) return false; continue; }
                if (x.id != y.id || x.ownerId != y.ownerId || x.name != y.name || x.hostName != y.hostName
                    || x.songTitle != y.songTitle || x.locked != y.locked || x.playing != y.playing
                    || x.members != y.members || x.limit != y.limit || x.averageDifficulty != y.averageDifficulty
                    || x.startMode != y.startMode || x.coverHash != y.coverHash || x.hostAvatarHash != y.hostAvatarHash
                    || x.artworkPath != y.artworkPath || x.hostAvatarPath != y.hostAvatarPath
                    || !(x.avatarHashes ?? Array.Empty<string>()).SequenceEqual(y.avatarHashes ?? Array.Empty<string>())
                    || !(x.avatarPaths ?? Array.Empty<string>()).SequenceEqual(y.avatarPaths ?? Array.Empty<string>()))
                    return false;
            }
            return true;
        }
        /// <summary>
        /// completeAt = -1 means no round-completion timer is pending; refreshAt = 0 means a
        /// directory refresh is due at once.
        /// </summary>
        float completeAt = -1, refreshAt;
        bool searching;
        /// <summary>
        /// Marks Error as coming from a background refresh, so the next success clears it and it
        /// never overwrites a user operation's error.
        /// </summary>
        bool automaticError;
        bool destroyed;
        /// <summary>
        /// operationRevision tracks navigation and other view changes; runRevision tracks RunCore
        /// runs.
        /// </summary>
        int operationRevision;
        int runRevision;
        TaskCompletionSource<bool> connectionCanceled;
        /// <summary>
        /// Per-frame polling. Because it is async void, the directory search continues across
        /// frames, and the searching flag keeps a second search from starting.
        /// </summary>
        async void Update()
        {
            var app = HopSlashApp.Instance;
            if (!app || Service == null) return;
            Service.Tick();
            TickLobbyActivity(app.ScreenState, Application.isFocused);
            // Automatic refresh only on the Rooms page of the multiplayer screen, while idle,
            // connected and past refreshAt.
            TickMatch(); if (app.ScreenState != GameScreen.Multiplayer || Page != MultiPage.Rooms
                || Busy || searching || !Service.Connected || Time.unscaledTime < refreshAt) return;
            searching = true;
            var service = Service;
            int revision = operationRevision;
            bool succeeded = false;
            try
            {
                var rooms = await SearchDirectory(service);
                succeeded = true;
                // Results are applied only if nothing changed during the await: same service, same
                // revision, still on Rooms and not busy.
                if (!destroyed && ReferenceEquals(service, Service) && revision == operationRevision
                    && app && app.ScreenState == GameScreen.Multiplayer && Page == MultiPage.Rooms && !Busy)
                {
                    var visible = VisibleRooms(rooms);
                    bool changed = !SameRooms(Rooms, visible) || automaticError;
                    Rooms = visible;
                    if (automaticError) { Error = ""; automaticError = false; }
                    if (changed) Notify();
                }
            }
            catch (Exception exception)
            {
                // A failure is shown only if no error is displayed or the current one is itself
                // automatic.
                if (!destroyed && ReferenceEquals(service, Service) && revision == operationRevision
                    && app && app.ScreenState == GameScreen.Multiplayer && Page == MultiPage.Rooms && !Busy
                    && (automaticError || string.IsNullOrEmpty(Error)))
                {
                    bool changed = Error != exception.Message;
                    Error = exception.Message; automaticError = true; if (changed) Notify();
                }
            }
            finally
            {
                searching = false;
                // After navigation the next refresh is not rescheduled, which keeps the refreshAt
                // = 0 that ResetDirectoryView set.
                if (revision == operationRevision)
                    refreshAt = Time.unscaledTime + (succeeded ? DirectoryRefreshSeconds : DirectoryRetrySeconds);
            }
        }
        /// <summary>
        /// Orphans all pending work before disposing, so continuations check destroyed and the
        /// revisions and drop their results.
        /// </summary>
        void OnDestroy()
        {
            destroyed = true; ResetLobbyActivity(); operationRevision++; runRevision++; connectionCanceled?.TrySetResult(true); DisposeMatchEvents(); Service.Changed -= Notify; Service.Dispose();
        }

        public bool AutoDownload { get; private set; } = true;
        /// <summary>
        /// Download progress from 0 to 1, keyed by map id or package hash while a download runs.
        /// </summary>
        public readonly Dictionary<string, float> Downloads = new Dictionary<string, float>();
        /// <summary>
        /// Both sets are keyed by package hash, with "" for maps without one.
        /// </summary>
        readonly HashSet<string> downloadJobs = new HashSet<string>(), autoFailed = new HashSet<string>();
        /// <summary>
        /// failures counts automatic attempts; next is the UTC time before which the map is
        /// skipped.
        /// </summary>
        sealed class AutoRetry { public int failures; public DateTime next; }
        readonly Dictionary<string, AutoRetry> autoRetries = new Dictionary<string, AutoRetry>();
        bool autoWorking, leavingLobby;
        /// <summary>
        /// The room id last handled in LobbyChanged; null means no lobby is joined.
        /// </summary>
        string joinedLobby;
        /// <summary>
        /// The room and round the results table belongs to.
        /// </summary>
        string resultRound, resultRoom;
        /// <summary>
        /// The draft for hosting a room; it is replaced by ResetHostDraft, which PrepareHostQueue
        /// detects by reference.
        /// </summary>
        public HostRoomSettings Host = new HostRoomSettings();
        public IReadOnlyList<RoomListing> Rooms { get; private set; } = Array.Empty<RoomListing>();
        public readonly Stack<MultiPage> BackStack = new Stack<MultiPage>();
        /// <summary>
        /// Rooms retired locally, compared by ordinal id, hidden from the list and refused by
        /// Enter.
        /// </summary>
        readonly HashSet<string> retiredRooms = new HashSet<string>(StringComparer.Ordinal);
        IMultiplayerSpectatorService spectatorService;
    }
}
