using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Epic.OnlineServices;
using UnityEngine.EventSystems;

namespace HopSlash
{
    public sealed partial class LobbyVerification : MonoBehaviour
    {
        /// <summary>
        /// Runs the late-join scenario once for each way the watched round can end: normal finish,
        /// all scores failed, or still preparing when the host returns. Each pass builds a fresh
        /// hub and room id so state cannot leak between endings.
        /// </summary>
        private IEnumerator ExerciseLateJoinObserverReset(string cover, RoomMap playable)
        {
            foreach (string ending in new[] { "normal", "failed", "cancelled" })
            {
                FixtureHub hub = new FixtureHub { state = Model(RoomStartMode.ReadyCheck) };
                hub.state.roomId = "late-join-" + ending;
                hub.state.queue = new List<RoomMap> { Clone(playable), Clone(playable) };
                hub.state.queue[0].id = "late-current";
                hub.state.queue[1].id = "late-next";
                foreach (RoomMap queueMap in hub.state.queue)
                {
                    queueMap.addedById = "host"; queueMap.addedByName = "Host";
                    queueMap.artworkPath = cover; queueMap.mods = PlayMods.None;
                }
                // "other" is set as a persistent observer before the round. The return check later
                // proves that this manual choice survives, while the late joiner's implicit
                // watching does not.
                hub.state.members.Single(m => m.id == "other").spectating = true;
                // The late joiner must be absent when BeginRound runs, so it gets no player score.
                // It is added back below through the roster path.
                hub.state.members.RemoveAll(m => m.id == "member");
                MatchRules.BeginRound(hub.state);
                // A prepared but uncommitted round, with a zero start time, is what a joiner
                // arriving mid-round sees.
                hub.state.match.preparing = true;
                hub.state.match.startUtcMs = 0;
                LobbyMember late = EosRoomService.MemberForRoster(hub.state, "member");
                late.name = "途中参加";
                late.avatarPath = cover;
                hub.state.members.Add(late);

                FixtureService host = new FixtureService(hub, "host");
                FixtureService guest = new FixtureService(hub, "member");
                // Holding the guest's start commit keeps its run from advancing past preparation
                // while the watch state is checked.
                guest.HoldStartCommit();
                app.Multi.UseVerificationService(guest);
                app.Multi.Page = MultiPage.Lobby;
                guest.Notify();

                string round = hub.state.match.roundId;
                float started = Time.realtimeSinceStartup;
                // Waits up to 45 real seconds for the guest to load this exact round id and enter
                // the run. The check below reports any timeout as a failure.
                while ((guest.loadedRound != round || app.Busy || !app.IsMultiplayerRun)
                    && Time.realtimeSinceStartup - started < 45f) yield return null;
                Check(guest.loadedRound == round && app.IsMultiplayerRun
                    && app.MultiplayerSpectating && !app.MultiplayerRunStarted
                    && !late.spectating && !late.ready
                    && !hub.state.match.players.Any(player => player.memberId == late.id)
                    && MatchRules.CanWatch(hub.state, late.id),
                    ending + " late join actually observes the in-flight round without selecting the persistent SPECTATE checkbox");

                // The "cancelled" pass leaves the round preparing with no finished scores, so the
                // return happens before anyone played.
                if (ending != "cancelled")
                {
                    hub.state.match.preparing = false;
                    // A start one second in the past, with every score finished at sequence 1,
                    // makes the round look complete before the host returns.
                    hub.state.match.startUtcMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - 1000;
                    foreach (MatchPlayerScore score in hub.state.match.players)
                    { score.finished = true; score.failed = ending == "failed"; score.sequence = 1; }
                }
                yield return Wait(host.Act(new LobbyAction { kind = "return", mapId = "late-current" }),
                    ending + " host publishes authoritative round return", true);
                // The screen may be results or something else depending on the ending. Both paths
                // must end on the multiplayer lobby before the controls are looked up.
                if (app.ScreenState == GameScreen.Results) app.Multi.ReturnToLobby();
                if (app.ScreenState != GameScreen.Multiplayer) app.GoMulti();
                // Two frames let the lobby rebuild its buttons after the return.
                yield return null; yield return null;
                Button spectateControl = Control("Lobby SPECTATE");
                Button startControl = Control("Lobby start");
                Check(app.ScreenState == GameScreen.Multiplayer && app.Multi.Page == MultiPage.Lobby
                    && !app.Multi.Spectating && !app.Multi.LocalReady
                    && spectateControl && !spectateControl.GetComponent<ButtonPressMotion>().selected
                    && spectateControl.GetComponentInChildren<Text>().text == "観戦"
                    && startControl && startControl.interactable
                    && startControl.GetComponentInChildren<Text>().text == "待機中",
                    ending + " return renders an unchecked observer button and a usable manual ready button for the late join");
                Check(hub.state.members.Single(m => m.id == "other").spectating
                    && hub.state.members.All(m => !m.ready) && hub.state.match == null
                    && !hub.state.startRequested,
                    ending + " return preserves a manually chosen observer and never starts another round automatically");
                yield return Click("Lobby start");
                Check(app.Multi.LocalReady && !app.Multi.Spectating && hub.state.match == null,
                    ending + " late join can choose ready for the next map without having to toggle off an inherited observer checkbox");
                yield return Shot("lobby-late-join-" + ending + "-ready");
                // The explicit ready is cleared so host-side cleanup below does not act on a ready
                // guest.
                yield return Wait(guest.Act(new LobbyAction { kind = "status", ready = false }),
                    ending + " late-join fixture clears its explicit ready choice", true);

                app.Multi.UseVerificationService(host);
                // The host service may have been removed from the hub's clients. It is added again
                // so Notify and Leave go through the hub.
                if (!hub.clients.Contains(host)) hub.clients.Add(host);
                host.Notify();
                app.Multi.Page = MultiPage.Lobby;
                app.GoMulti();
                yield return null;
                yield return Wait(app.Multi.Leave(), ending + " late-join fixture closes its disposable room", true);
                guest.Dispose();
            }
        }

        /// <summary>
        /// Checks the two-stage start: after an accepted start, the chart loads but gameplay, music
        /// and the countdown stay blocked until the host commits a start time. Returns early if no
        /// round id exists or preparation already ended, because later steps depend on both.
        /// </summary>
        private IEnumerator VerifyHeldLobbyStart(FixtureHub hub, FixtureService host, string mode)
        {
            string round = hub.state.match?.roundId;
            Check(!string.IsNullOrEmpty(round), mode + " accepted start creates an identifiable round before preparation");
            if (string.IsNullOrEmpty(round)) yield break;
            float watchdog = Time.realtimeSinceStartup + 45f;
            while ((host.loadedRound != round || app.Busy || !app.IsMultiplayerRun)
                && Time.realtimeSinceStartup < watchdog) yield return null;
            Check(!string.IsNullOrEmpty(round) && host.loadedRound == round && hub.state.startRequested
                && hub.state.match?.preparing == true && hub.state.match.startUtcMs == 0
                && MatchRules.ValidSnapshot(hub.state) && app.IsMultiplayerRun
                && !app.MultiplayerRunStarted && !app.GameplayAdvancing && !app.Running
                && !app.Music.isPlaying,
                mode + " loaded chart remains behind the explicit preparation barrier before a start deadline is committed");
            // A 0.15 s real-time gap gives cached audio and several frames a chance to slip past
            // the barrier.
            yield return new WaitForSecondsRealtime(0.15f);
            Check(hub.state.match?.roundId == round && hub.state.match.preparing
                && hub.state.match.startUtcMs == 0 && !app.MultiplayerRunStarted
                && !app.GameplayAdvancing && !app.Music.isPlaying,
                mode + " cached audio and intervening frames cannot bypass the uncommitted start barrier");
            if (host.loadedRound != round || hub.state.match?.preparing != true) yield break;
            long committed = host.CommitPreparedStart();
            watchdog = Time.realtimeSinceStartup + 45f;
            while (!app.MultiplayerRunStarted && app.IsMultiplayerRun
                && Time.realtimeSinceStartup < watchdog) yield return null;
            // Seconds still left until the committed deadline by the match clock. For example,
            // committed 10 000 ms ahead of now gives 10.0 s. The countdown must be within 0.15 s
            // of this.
            double expected = (committed - host.MatchNowMilliseconds) / 1000.0;
            Check(hub.state.match?.roundId == round && !hub.state.match.preparing
                && hub.state.match.startUtcMs == committed && MatchRules.ValidSnapshot(hub.state)
                && app.IsMultiplayerRun && app.MultiplayerRunStarted && app.Running
                && expected > 0 && app.Countdown > 0 && Math.Abs(app.Countdown - expected) < 0.15
                && app.SongTime < 0 && app.Judged == 0 && app.Score == 0,
                mode + " explicit clock commit starts the scheduled countdown with zero gameplay judgements before its deadline");
        }
#if false // Left out of the build: these two scenarios test the lobby redirect, advertisement renewal and shared
           // room cipher (SharedRoomCipher, LobbyCodec, LobbyRedirect, MultiplayerClockSync, ...), which the game does not have.
        /// <summary>
        /// Drives a hosted lobby through guest departures, host closure with a replacement
        /// advertisement, a redirect join and re-creation. Each stage relies on the hub state and
        /// advertise, join, find and destroy counters left by the one before, so stages cannot be
        /// reordered or run alone.
        /// </summary>
        private IEnumerator ExerciseGuestNavigation(string cover, RoomMap playable)
        {
            FixtureHub hub = new FixtureHub { state = Model(RoomStartMode.HostOnly) };
            foreach (LobbyMember lobbyMember in hub.state.members) lobbyMember.avatarPath = cover;
            hub.state.roomId = "leave-integration-room";
            hub.state.queue = new List<RoomMap> { Clone(playable) };
            FixtureService host = new FixtureService(hub, "host", leaveBeforeBroadcast: true);
            FixtureService other = new FixtureService(hub, "other", leaveBeforeBroadcast: true);
            FixtureService guest = new FixtureService(hub, "member", leaveBeforeBroadcast: true);

            // Each service was built to leave before broadcasting. This exercises removal from
            // the host snapshot before any rebroadcast.
            yield return Wait(guest.Leave(), "guest leaves before host broadcast response", true);
            Check(hub.state.members.All(member => member.id != "member") && hub.state.members.Any(member => member.id == "other"), "guest leave is removed from host snapshot before rebroadcast");
            Check(host.DiscoveredRoomId == hub.state.roomId, "original host advertising identity survives guest session changes");
            Check(app.Multi.Lobby == null && app.Multi.Page == MultiPage.Rooms, "leaving guest cannot retain the old LobbyScreen");
            yield return Wait(other.Leave(), "remaining guest leaves after host has replaced sessions", true);
            Check(hub.state.members.Count == 1 && hub.state.members[0].id == "host", "later remaining-guest leave cannot restore the previous session's departed roster");
            hub.state.members.Add(new LobbyMember { id = "member", name = "途中参加", kind = "remote", avatarPath = cover });
            hub.state.members[0].avatarPath = cover;
            // Starting a round with "member" added after the leaves makes it a late arrival. Only
            // the host is listed as loaded, so its READY must be refused.
            string roundId = MatchRules.BeginRound(hub.state);
            hub.state.addRequested = false;
            hub.state.loadingRoundId = roundId;
            hub.state.loadedMemberIds = new List<string> { "host" };
            FixtureService late = new FixtureService(hub, "member");
            // A missing observer list counts as zero, so a failed READY must leave the count
            // unchanged even when no list existed.
            int beforeLateObservers = MultiplayerClockSync.RoundObservers(roundId)?.Count ?? 0;
            yield return Wait(late.SetReady(true), "late guest clicks START instead of joining an active round", true);
            Check(late.Error.Contains("途中参加"), "controller exposes the late-join READY request failure");
            Check(app.Multi.Error.Contains("ホストが新しい譜面を載せた直後")
                && app.Multi.ErrorIsDiagnostic
                && hub.state.members.All(member => member.id != "member"), "UI surfaces the host-readiness race without promising blind automatic retry");
            Check((MultiplayerClockSync.RoundObservers(roundId)?.Count ?? 0) == beforeLateObservers,
                "a failed late-join READY request does not register an observer for the active round");
            Check(!LobbyRequestIsCurrent(hub.state, new LobbyAction { kind = "ready", ready = true }, LocalUserId(), false), "late READY replay cannot address ready actions to the new host session");
            Check((bool)Control("Lobby start"), "late guest can explicitly retry START from the lobby after the host finishes preparing the new round");
            RightClickParticipant("host");
            yield return Click("Lobby rematch");
            LobbyMember returned = EosRoomService.MemberForRoster(hub.state, "member");
            // Clearing readyAfterRoundId and broadcasting by hand mirrors what the rematch should
            // release for the returned guest. Two frames follow so the UI can update.
            returned.readyAfterRoundId = null;
            hub.Broadcast();
            yield return null;
            yield return null;
            Check(app.Multi.Error.Length == 0 && !app.Multi.PendingReady && (bool)Control("Lobby start"), "host REMATCH clears the late guest's stale request and restores its READY control");

            app.Multi.UseVerificationService(host);
            yield return Wait(host.Leave(), "guest cleanup closes isolated EOS host fixture", true);
            Check(hub.state.closed && host.LobbyId != hub.state.roomId && host.LobbyId.StartsWith("epic-match-"), "host closure starts a fresh advertising room");
            Check(hub.state.roomId != host.DiscoveredRoomId && host.DiscoveredRoomId == host.LobbyId, "closed host renews one ad while preserving its live lobby identity");
            // Just under one second. Destruction of the departed session must still be pending at
            // this point.
            yield return new WaitForSeconds(0.95f);
            Check(host.DestroyCount == 0, "closed host destroys its departed session only after guests remove the replacement");

            app.Multi.Page = MultiPage.Rooms;
            app.GoMulti();
            yield return null;
            // Two ciphers for one state: the template cipher encrypts the setup data and the
            // second-generation cipher encrypts the listing snapshot. This matches a redirect
            // whose listing and setup came from different generations.
            SharedRoomCipher templateCipher = new SharedRoomCipher(CipherFor(hub.state));
            SharedRoomCipher replacementCipher = new SharedRoomCipher(CipherFor(hub.state, 2));
            string sharedFakeId = FakeRoom("normal");
            SetRoom(sharedFakeId, "列表ホスト", 8, 1, Fake(replacementCipher.Encrypt(LobbyCodec.SnapshotJson(hub.state))), "renewal-room", replacementCipher.LobbyIdHash, "renewal-connection");
            SetupData(sharedFakeId, "replacement-setup", null, Fake(templateCipher.Encrypt(LobbyCodec.SetupJson(hub.state))));
            int originalAdvertiseCount = host.AdvertiseCount;
            bool resettingBeforeResponse = false;
            bool correctRenewalTimerCompleted = false;
            // Runs before each advertisement attempt. It records whether the room list was already
            // resetting and whether the attempt is exactly the first one after the baseline count,
            // which marks the renewal timer.
            host.beforeAdvertise = attempt =>
            {
                resettingBeforeResponse |= app.Multi.RoomsState.resetting;
                if (attempt == originalAdvertiseCount + 1) correctRenewalTimerCompleted = true;
            };
            Check(app.Multi.UiBusy && host.DiscoveredRoomId == hub.state.roomId, "SelectRoom targets the actual hosted lobby identity in its room-list busy state");
            yield return Wait(app.Multi.DestroyHostedRoom(), "host closure starts replacement lobby before response", true);
            Check(resettingBeforeResponse, "replacement advertising budget cannot have a live window while the close response is pending");
            Check(app.Multi.Phase == MatchPhase.Lobby && app.Multi.Page == MultiPage.Rooms
                && app.Multi.Lobby == null && hub.state.closed
                && host.AdvertiseCount == originalAdvertiseCount + 1, "host closure clears the host lobby and returns to room selection");
            Check(host.LobbyId != hub.state.roomId && host.LobbyId.StartsWith("epic-match-")
                && app.Multi.RoomsState.redirect.Replacement.Id == host.LobbyId
                && app.Multi.RoomsState.redirect.DepartedId == hub.state.roomId
                && app.Multi.Page == MultiPage.Rooms
                && app.Multi.RoomsState.Rooms.Count == 1
                && app.Multi.RoomsState.Rooms[0].Id == sharedFakeId,
                "closure shows only the stable descriptor-preserving replacement identity during the renewal grace window, not a second listing or departed tombstone");
            yield return null;
            LobbyRedirect storedRedirect = EosRoomService.ReadLobbyRedirect(hub.state.roomId, new SharedRoomCipher(CipherFor(hub.state)), hub.state.price);
            Check(storedRedirect?.Replacement.Id == host.LobbyId && storedRedirect.DepartedId == hub.state.roomId
                && JsonUtility.ToJson(storedRedirect.Descriptor) == JsonUtility.ToJson(hub.state.price),
                "the actual close path publishes a signed, unscoped redirect for its original AES room identity");
            host.Notify();
            yield return null;
            Check(app.Multi.RoomsState.redirect == null
                && app.Multi.RoomsState.Rooms.Count == 1
                && app.Multi.RoomsState.Rooms[0].Id == host.LobbyId,
                "listing notification verifies and consumes the local redirect without adding a tombstone row");
            // Renewal must stay held here. The count may only move after
            // OpenRenewalBudgetForSimulation, so the next wait must follow that call.
            Check(host.AdvertiseCount == originalAdvertiseCount + 1, "synthetic renewal cannot be released by pre-enterprise EOS adv_data round trips");
            host.OpenRenewalBudgetForSimulation();
            while (host.AdvertiseCount <= originalAdvertiseCount + 1) yield return null;
            Check(host.AdvertiseCount == originalAdvertiseCount + 2
                && correctRenewalTimerCompleted && hub.state.price.LastAddedAt > originalAdvertiseCount,
                "the correct selected-lobby renewal timer can later open its bounded window");
            host.beforeAdvertise = null;
            app.Multi.Page = MultiPage.Rooms;
            app.GoMulti();
            yield return null;
            Button joinReplacement = Control("Join " + app.Multi.RoomsState.Rooms[0].Name);
            Check(joinReplacement, "room-selection redirect renders an actionable join control for the replacement");
            replacedLobbyRosterResult = null;
            replacedLobbyRosterIds = new List<string> { "host", "other" };
            // Captures the roster decrypted from the replacement's encrypted snapshot during the
            // blind join, so the check after the join can compare member ids in order with host,
            // other.
            host.joinReplacementRosterOverride = (adData, conflicting) =>
                replacedLobbyRosterResult = LobbyCodec.ParseSnapshot(replacementCipher.Decrypt(
                    ((Utf8AdDataKeyValue)adData[AdvertisementKeys.Snapshot]).Value));
            float window = UnityEngine.Time.realtimeSinceStartup + 45;
            int beforeRedirectJoins = host.JoinCount;
            // Waits longer than a second before clicking. A join count that moved during this
            // pause would mean re-rendering or polling started a join on its own.
            yield return new WaitForSecondsRealtime(1.25f);
            Check(host.JoinCount == beforeRedirectJoins, "re-render and selected-row polling cannot duplicate one redirect join");
            if (joinReplacement) joinReplacement.onClick.Invoke();
            while ((host.JoinCount <= beforeRedirectJoins || app.Busy || app.Multi.Page != MultiPage.Lobby) && UnityEngine.Time.realtimeSinceStartup < window) yield return null;
            Check(host.JoinCount > beforeRedirectJoins && app.Multi.Page == MultiPage.Lobby
                && app.Multi.Lobby?.state.roomId == host.LobbyId,
                "actual room-selection CTA join reaches the replacement LobbyScreen");
            host.joinReplacementRosterOverride = null;
            Check(replacedLobbyRosterResult != null
                && replacedLobbyRosterResult.members.Select(member => member.id).SequenceEqual(replacedLobbyRosterIds),
                "REDIRECT encrypted advertisement preserves the host's replacement roster for the blind entry join");
            yield return Wait(app.Multi.Leave(), "redirect client closes replacement lobby", true);

            yield return Wait(app.Multi.Create(), "host recreates after latest close", true);
            string ownedIntermediaryId = app.Multi.Lobby.state.roomId;
            Check((app.Multi.RoomsState?.Rooms.Any(room => room.Id == ownedIntermediaryId) ?? false)
                && app.Multi.RoomsState.redirect == null,
                "re-creating the earlier closed host discovers and reclaims its owned intermediary tombstone");
            yield return Wait(app.Multi.Leave(), "intermediary-owner fixture closes again", true);

            // A third-generation cipher gives a room whose snapshot and setup share a key, for the
            // descriptor-addressed case.
            SharedRoomCipher noDescriptorCipher = new SharedRoomCipher(CipherFor(hub.state, 3));
            string unavailableId = FakeRoom("normal");
            SetRoom(unavailableId, "解決不能ホスト", 8, 1, Fake(noDescriptorCipher.Encrypt(LobbyCodec.SnapshotJson(hub.state))), "unavailable-renewal-room", noDescriptorCipher.LobbyIdHash, "unavailable-connection");
            SetupData(unavailableId, "unavailable-setup", null, Fake(noDescriptorCipher.Encrypt(LobbyCodec.SetupJson(hub.state))));
            yield return Wait(host.Create(), "host establishes completely descriptor-addressed redirect template", true);
            Check(host.DestroyCount == 2, "a valid one-member closed lobby clears the internal ten-second tombstone timer");
            app.Multi.Page = MultiPage.Rooms;
            app.GoMulti();
            yield return null;
            Button unavailableJoin = Control("Join " + app.Multi.RoomsState.Rooms.Single(room => room.Id == host.LobbyId).Name);
            Check(unavailableJoin, "fully descriptor-addressed intermediary renders a live actionable join control");
            int finalRoom = host.FindCount;
            while (host.FindCount <= finalRoom) yield return null;
            yield return null;
            yield return Wait(app.Multi.Leave(), "fixture cleans up active replacement", true);
            Check(!hostRedirectRoomIds.Contains(hub.state.roomId) && hostRedirectRoomIds.Contains(host.LobbyId), "disposable fixture and all advertised replacement lobbies are cleaned up");
        }
        /// <summary>
        /// The host leaves a lobby that still has another guest, so ownership should pass to the
        /// oldest remaining guest instead of the lobby closing. The sole member then leaving must
        /// close it.
        /// </summary>
        private IEnumerator ExerciseDissolvedLobby(string cover, RoomMap playable)
        {
            FixtureHub hub = new FixtureHub { state = Model(RoomStartMode.HostOnly) };
            foreach (LobbyMember lobbyMember in hub.state.members) lobbyMember.avatarPath = cover;
            hub.state.roomId = "host-only-dissolution-room";
            hub.state.queue = new List<RoomMap> { Clone(playable) };
            FixtureService otherGuest = new FixtureService(hub, "other");
            FixtureService guest = new FixtureService(hub, "member");
            // The fixture starts with three members, so one guest leaving must leave exactly two.
            yield return Wait(guest.Leave(), "persistent two-guest fixture removes one", true);
            Check(hub.state.members.Count == 2, "departure preserves another authoritative guest");
            FixtureService host = new FixtureService(hub, "host");
            app.Multi.UseVerificationService(host);
            app.Multi.Page = MultiPage.Lobby;
            app.GoMulti();
            SetRoom(host.LobbyId, "解散中ホスト", 8, 3, Fake(new SharedRoomCipher(CipherFor(hub.state)).Encrypt(LobbyCodec.SnapshotJson(hub.state))));
            Check(Control("Lobby leave/delete"), "host exposes EXIT/DELETE control for the two-guest lobby");
            yield return Click("Lobby leave/delete");
            Check(Rect("Leave/Delete choice popup"), "EXIT/DELETE opens an explicit two-way choice");
            yield return Click("Leave/Delete choice LEAVE");
            while (host.LobbyId == hub.state.roomId) yield return null;
            Check(!hub.state.closed, "host-only EXIT preserves the original lobby shell through natural migration");
            host.Notify();
            yield return null;
            Check(hub.state.members.Count == 1 && hub.state.members[0].id == "other", "next oldest authoritative guest becomes the sole remaining member");
            Check(host.LobbyId != hub.state.roomId && host.DiscoveredRoomId == host.LobbyId, "EXITing host publishes a fresh advertisement under its own live identity");
            Check(host.DestroyCount == 2, "host abandonment clears the owner's stale timer without closing the active tombstone");
            Check(!hub.state.closed && app.Multi.Lobby?.state.roomId == host.LobbyId && app.Multi.Page == MultiPage.Lobby, "EXITing host chooses LEAVE, advertises the new owner, and unmounts immediately");
            Check(Control("Lobby leave/delete"), "room selection exposes the original queue again while its successor is active");
            Check(Control("Join " + playable.displayTitle + "｜" + playable.displayArtist).interactable, "host-only queue remains buildable during the host-led grace period");
            yield return Wait(app.Multi.Leave(), "implicit sole-member replacement closes itself", true);
            host.Notify();
            yield return null;
            Check(host.LobbyId != hub.state.roomId, "self-EXIT advertises a fresh identity for the original queue service");
            Check(hub.state.roomId != host.DiscoveredRoomId && hub.state.roomId != host.LobbyId && host.DiscoveredRoomId == host.LobbyId, "room-list discovery identity follows each fresh lobby identity");
            Check(hub.state.closed, "the service allows the implicit sole participant to close itself");
        }
#endif
        /// <summary>
        /// Checks KICK from host, non-host, self and stale targets against one three-member lobby.
        /// Member count and ready flags must stay unchanged until the final real KICK.
        /// </summary>
        private IEnumerator ExerciseKick(string cover, RoomMap playable)
        {
            FixtureHub hub = new FixtureHub { state = Model(RoomStartMode.HostOnly) };
            hub.state.roomId = "kick-fixture-room";
            hub.state.queue = new List<RoomMap> { Clone(playable) };
            foreach (LobbyMember lobbyMember in hub.state.members)
            {
                lobbyMember.avatarPath = cover;
                // Everyone starts ready, so the last check can prove a KICK does not reset the
                // remaining members' readiness.
                lobbyMember.ready = true;
            }
            FixtureService host = new FixtureService(hub, "host");
            FixtureService target = new FixtureService(hub, "member");
            // A separate controller object stands in for the kicked guest so its return to the
            // room list can be seen apart from the host UI.
            GameObject guestObject = new GameObject("Isolated kicked participant controller");
            MultiplayerController guest = guestObject.AddComponent<MultiplayerController>();
            guest.UseVerificationService(target);
            guest.Navigate(MultiPage.Lobby);

            app.Multi.UseVerificationService(host);
            app.Multi.Page = MultiPage.Lobby;
            app.GoMulti();
            // Fixed 1600x900 so the banner height check and the screenshot are repeatable. Two
            // frames let the layout settle.
            UnityEngine.Screen.SetResolution(1600, 900, FullScreenMode.Windowed);
            yield return null;
            yield return null;
            RectTransform participant = Rect("Lobby participant member");
            LobbyParticipantBanner hoverTarget = participant.GetComponent<LobbyParticipantBanner>();
            PointerEventData hoverEvent = new PointerEventData(EventSystem.current);
            // Sends an exit first so the hover flag starts cleared no matter where the real
            // pointer is.
            ExecuteEvents.Execute(participant.gameObject, hoverEvent, ExecuteEvents.pointerExitHandler);
            Check(hoverTarget && !hoverTarget.Hovered
                && participant.rect.height == 46f
                && !participant.GetComponent<NeonSurface>(),
                "participant banner is slim and rectangular with no normal NeonSurface outline");
            ExecuteEvents.Execute(participant.gameObject, hoverEvent, ExecuteEvents.pointerEnterHandler);
            Check(hoverTarget.Hovered, "participant pointer enter enables its hover outline");
            ExecuteEvents.Execute(participant.gameObject, hoverEvent, ExecuteEvents.pointerExitHandler);
            Check(!hoverTarget.Hovered, "participant pointer exit removes its outline");
            EventSystem.current.SetSelectedGameObject(participant.gameObject);
            ExecuteEvents.Execute(participant.gameObject, new BaseEventData(EventSystem.current), ExecuteEvents.submitHandler);
            yield return null;
            Check(Control("Lobby KICK"), "keyboard submit can open the participant KICK menu");
            app.UI.ClosePopup();
            yield return null;
            Check(EventSystem.current && EventSystem.current.currentSelectedGameObject == participant.gameObject,
                "KICK dismissal restores keyboard focus to the participant");
            RightClickParticipant("host");
            yield return null;
            Check(!Control("Lobby KICK"), "host cannot open KICK context menu on self");
            RightClickParticipant("member");
            yield return null;
            Check(Control("Lobby KICK") && Rect("Lobby kick panel"), "host right-click on a guest opens a focused KICK context menu");
            yield return Shot("lobby-kick-context-1600x900");
            app.UI.ClosePopup(); yield return null;
            Check(!Control("Lobby KICK") && hub.state.members.Count == 3, "Escape dismisses KICK without removing anyone");
            RightClickParticipant("member"); yield return null;
            yield return Click("Lobby kick outside");
            Check(!Control("Lobby KICK") && hub.state.members.Count == 3, "clicking outside dismisses KICK without removing anyone");

            // Reopen as a non-host client and verify the host-only KICK permission.
            app.Multi.UseVerificationService(new FixtureService(hub, "other"));
            app.Multi.Page = MultiPage.Lobby; app.GoMulti(); yield return null;
            RightClickParticipant("member"); yield return null;
            Check(!Control("Lobby KICK"), "non-host right-click never exposes KICK");
            yield return Wait(app.Multi.KickLobbyMember("member"), "non-host KICK API returns a controlled permission error", true);
            Check(app.Multi.Error.Contains("ホストのみ") && hub.state.members.Count == 3, "direct non-host KICK request preserves all members");

            // A new host service replaces the non-host one that was used above, so the permission
            // errors below come from the host side.
            FixtureService host2 = new FixtureService(hub, "host");
            app.Multi.UseVerificationService(host2);
            app.Multi.Page = MultiPage.Lobby; app.GoMulti(); yield return null;
            yield return Wait(app.Multi.KickLobbyMember("host"), "self-KICK API returns a controlled error", true);
            Check(app.Multi.Error.Contains("自分をKICK") && hub.state.members.Count == 3, "host self-KICK is rejected without closing lobby");
            yield return Wait(app.Multi.KickLobbyMember("missing"), "stale KICK API returns a controlled error", true);
            Check(app.Multi.Error.Contains("退出しています") && hub.state.members.Count == 3, "stale KICK does not remove another member");

            RightClickParticipant("member"); yield return null;
            yield return Click("Lobby KICK");
            Check(!hub.state.closed && !hub.state.members.Any(m => m.id == "member")
                && hub.state.members.Any(m => m.id == "host") && hub.state.members.Any(m => m.id == "other"),
                "KICK removes only the chosen guest and preserves the lobby");
            Check(target.Current == null && guest.Lobby == null && guest.Page == MultiPage.Rooms,
                "kicked participant controller returns to the room list");
            Check(hub.state.members.All(m => m.ready) && !Control("Lobby KICK") && !Rect("Lobby participant member"),
                "successful KICK preserves remaining members' manual readiness and removes stale menu and row");
            UnityEngine.Object.Destroy(guestObject);
            yield return Wait(app.Multi.Leave(), "KICK verification host cleans up isolated lobby", true);
        }
        /// <summary>
        /// Writes a 1024x768 cover as the installed image and a 256x80 reduced copy as the network
        /// preview. It checks that the local package uses the full image and that a non-matching
        /// remote package falls back to the preview. The original paths and queue are restored at
        /// the end.
        /// </summary>
        private IEnumerator VerifyLobbyArtwork(FixtureHub hub)
        {
            RoomMap map = hub.state.queue[0];
            SongEntry source = LobbyMapTransfer.FindLocalSource(map, app.Songs, false);
            if (source == null)
            {
                Check(false, "lobby artwork fixture has an installed package source");
                yield break;
            }
            string originalImage = source.imagePath;
            string originalPreview = map.artworkPath;
            Texture2D detailed = new Texture2D(1024, 768, TextureFormat.RGB24, false);
            Color[] pixels = new Color[1024 * 768];
            for (int y = 0; y < 768; y++)
                for (int x = 0; x < 1024; x++)
                {
                    // A 12-pixel chequer with a horizontal colour ramp gives detail that a 256px
                    // preview visibly loses. Column 1023 gets mix 1.0.
                    bool chequer = ((x / 12) + (y / 12)) % 2 == 0;
                    float mix = x / 1023f;
                    pixels[y * 1024 + x] = Color.Lerp(
                        chequer ? new Color(.06f, .24f, .34f) : new Color(.035f, .10f, .19f),
                        chequer ? new Color(.62f, .57f, .35f) : new Color(.20f, .32f, .46f), mix);
                }
            detailed.SetPixels(pixels); detailed.Apply();
            string fullPath = Path.Combine(directory, "fixture-detailed-original-cover.png");
            File.WriteAllBytes(fullPath, detailed.EncodeToPNG());
            // The downscale goes through a temporary render target. The active target is saved and
            // restored so later rendering is not left drawing into it.
            RenderTexture render = RenderTexture.GetTemporary(256, 80);
            RenderTexture previous = RenderTexture.active;
            Graphics.Blit(detailed, render); RenderTexture.active = render;
            Texture2D reduced = new Texture2D(256, 80, TextureFormat.RGB24, false);
            reduced.ReadPixels(new Rect(0, 0, 256, 80), 0, 0); reduced.Apply();
            RenderTexture.active = previous; RenderTexture.ReleaseTemporary(render);
            string previewPath = Path.Combine(directory, "fixture-low-resolution-network-preview.png");
            File.WriteAllBytes(previewPath, reduced.EncodeToPNG());
            Destroy(reduced); Destroy(detailed);
            source.imagePath = fullPath; map.artworkPath = previewPath;
            hub.Broadcast();
            yield return null; yield return null;
            Texture2D full = CoverArt.Get(fullPath);
            CoverImage banner = Rect("Lobby header artwork")?.GetComponent<CoverImage>();
            CoverImage queue = Rect("Lobby map artwork background " + map.id)?.GetComponent<CoverImage>();
            LobbyRoundedGraphic thumbnail = Rect("Lobby map thumbnail " + map.id)?.GetComponent<LobbyRoundedGraphic>();
            Check(banner && banner.enabled && banner.artwork == full
                && full.width == 1024 && full.height == 768,
                "large lobby header uses the full 1024px installed artwork instead of stretching a 256px preview");
            Check(queue && queue.enabled && queue.artwork == full && thumbnail
                && thumbnail.artwork == full
                && queue.rectTransform.rect.width > thumbnail.rectTransform.rect.width * 3,
                "queue thumbnail and full banner behind title/Added by share the same original artwork");
            LobbyRoundedGraphic shade = Rect("Lobby map artwork shade " + map.id)?.GetComponent<LobbyRoundedGraphic>();
            Check(shade && queue && shade.color.a >= 0.65f && !shade.raycastTarget
                && Mathf.Abs(shade.radius - 6) < .1f && !queue.raycastTarget,
                "queue artwork is darkened behind text, shares the six-unit corners and does not block editing clicks");
            yield return Shot("lobby-original-artwork-sharp-header-and-queue");

            RoomMap remote = Clone(map);
            // New package, audio and chart hashes with the same song id make the remote map look
            // like the local song while not matching its package, so the local artwork must not be
            // used.
            remote.packageHash = new string('b', 64);
            remote.songId = source.id;
            remote.artworkPath = previewPath;
            remote.artist = "Different remote author";
            remote.audioHash = new string('c', 64);
            remote.chartHash = new string('d', 64);
            List<RoomMap> originalQueue = hub.state.queue;
            hub.state.queue = new List<RoomMap> { remote };
            hub.Broadcast();
            yield return null; yield return null;
            banner = Rect("Lobby header artwork")?.GetComponent<CoverImage>();
            queue = Rect("Lobby map artwork background " + map.id)?.GetComponent<CoverImage>();
            thumbnail = Rect("Lobby map thumbnail " + map.id)?.GetComponent<LobbyRoundedGraphic>();
            Texture2D preview = CoverArt.Get(previewPath);
            Check(banner && banner.artwork == preview && queue && queue.artwork == preview
                && thumbnail && thumbnail.artwork == preview && preview.width == 256,
                "unavailable remote package consistently falls back to its cover preview without using a colliding local song or avatar");
            yield return Shot("lobby-remote-preview-artwork-fallback");
            source.imagePath = originalImage; map.artworkPath = originalPreview;
            hub.state.queue = originalQueue; hub.Broadcast();
            yield return null;
        }
        /// <summary>
        /// Reports a failure instead of throwing when the start control is absent. The tooltip is
        /// checked through a real raycast and the hover handlers, then the pointer exit is sent so
        /// later checks start unhovered.
        /// </summary>
        private void VerifyStartHover(string expected, string description)
        {
            Button start = Control("Lobby start");
            if (!start)
            {
                Check(false, description + " / start control absent"); return;
            }
            RectTransform rect = (RectTransform)start.transform;
            // Exercise the same graphic-raycast path the EventSystem uses for a real pointer.
            PointerEventData probe = new PointerEventData(EventSystem.current)
            {
                position = RectTransformUtility.WorldToScreenPoint(null, rect.TransformPoint(rect.rect.center))
            };
            List<RaycastResult> results = new List<RaycastResult>();
            EventSystem.current.RaycastAll(probe, results);
            Check(results.Any(hit => hit.gameObject == start.gameObject),
                description + " / actual graphic raycast includes the start control");
            // Then drive the control's pointer hover handlers.
            ExecuteEvents.Execute(start.gameObject, probe, ExecuteEvents.pointerEnterHandler);
            RectTransform tooltip = Rect("MOD tooltip");
            Check(tooltip && tooltip.GetComponentsInChildren<Text>().Any(t => t.text == expected), description);
            ExecuteEvents.Execute(start.gameObject, probe, ExecuteEvents.pointerExitHandler);
        }

        /// <summary>
        /// Two frames pass because uGUI input fields report focus only after activation is
        /// processed.
        /// </summary>
        private IEnumerator FocusChat(InputField field)
        {
            EventSystem.current.SetSelectedGameObject(field.gameObject);
            field.ActivateInputField();
            yield return null;
            yield return null;
            Check(field.isFocused, "chat editor receives actual uGUI focus");
        }

        /// <summary>
        /// Stops at the first mode whose control is missing, so later modes are not checked in that
        /// run.
        /// </summary>
        private IEnumerator VerifyHostPublishHover()
        {
            // Host/guest labels use deliberately different lengths; the control must remain
            // one stable visual button rather than sizing itself to the currently displayed word.
            string[] modes = { "HostOnly", "ReadyCheck" };
            foreach (string mode in modes)
            {
                Button publicControl = Control(mode + " public/private");
                if (!publicControl)
                {
                    Check(false, mode + " host Public/Private control present");
                    yield break;
                }
                Text label = publicControl.GetComponentInChildren<Text>();
                Vector2 hostSize = ((RectTransform)publicControl.transform).rect.size;
                RuntimeLabelSuffixButton suffix = publicControl.GetComponent<RuntimeLabelSuffixButton>();
                // The hover label is the button's own prefix with the guest-publish word. On exit
                // it must return to the prefix with the plain public word.
                string joinLabel = suffix.prefix + "ゲスト公開";

                PointerEventData probe = new PointerEventData(EventSystem.current)
                { position = Input.mousePosition };
                ExecuteEvents.Execute(publicControl.gameObject, probe,
                    ExecuteEvents.pointerEnterHandler);
                Check(label.text == joinLabel
                    && Mathf.Abs(((RectTransform)publicControl.transform).rect.width - hostSize.x) < 0.1f
                    && Mathf.Abs(((RectTransform)publicControl.transform).rect.height - hostSize.y) < 0.1f,
                    mode + " host hover shows an action-readable target without resizing the control");

                ExecuteEvents.Execute(publicControl.gameObject, probe,
                    ExecuteEvents.pointerExitHandler);
                Check(label.text == suffix.prefix + "公開" && !suffix.hovered
                    && Mathf.Abs(((RectTransform)publicControl.transform).rect.width - hostSize.x) < 0.1f,
                    mode + " host pointer exit restores the same-width Public label");
            }
        }
    }
}
