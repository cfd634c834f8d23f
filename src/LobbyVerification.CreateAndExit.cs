/*
 * Drives the real game UI through guest lobby exits, the HOST publish-button hint for an empty
 * queue, and the CREATE editor opened from a connected lobby, with each outcome asserted through
 * Check. Rooms come from FixtureHub state served by FixtureService, which is installed into
 * app.Multi, so test steps can change room state directly and watch the UI react. Each step yields
 * at least one frame so the UI can rebuild before it is inspected. The coroutines change shared
 * app state such as the service, page, screen and selected song, and restore parts of it before
 * they finish.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace HopSlash
{
    public sealed partial class LobbyVerification : MonoBehaviour
    {
        /// <summary>
        /// Runs the whole guest exit scenario twice, once leaving toward Home and once toward
        /// Library. Each pass builds its own hub and service, so the leave counters and ready flags
        /// of one pass never affect the other. The cover argument is used as every member's avatar
        /// path.
        /// </summary>
        IEnumerator Exit(RoomMap playable, string cover)
        {
            // true exercises the HOME navigation and false the PLAY navigation, as the label and
            // the destination check below show.
            foreach (bool home in new[] { true, false })
            {
                var hub = new FixtureHub { state = Model(RoomStartMode.HostOnly) };
                // Each pass uses its own room id, so the two lobbies never share an identity.
                hub.state.roomId = home ? "guest-home-exit" : "guest-library-exit";
                // The queue holds a clone, so changes made through the hub never touch the
                // playable argument that the caller passed in.
                hub.state.queue = new List<RoomMap> { Clone(playable) };
                foreach (LobbyMember member in hub.state.members)
                {
                    member.avatarPath = cover;
                    // Every member except "other" becomes ready, including the local guest
                    // "member". The later checks need LocalReady to be true and need "other" to
                    // stay not ready after the guest leaves.
                    member.ready = member.id != "other";
                }
                var service = new FixtureService(hub, "member");
                app.Multi.UseVerificationService(service);
                app.Multi.Page = MultiPage.Lobby;
                app.GoMulti();
                // Waits one frame so the lobby page exists before the exit navigation is
                // triggered.
                yield return null;
                string label = home ? "HOME" : "PLAY";
                ExitLobby(home);
                yield return null;
                // Opening the exit dialog alone must not leave the room. leaveCalls must still be
                // 0 while the confirm button shows the expected label.
                Check(Rect("Lobby exit panel") && Control("Lobby exit confirm")?.GetComponentInChildren<Text>().text == "退出する" && service.leaveCalls == 0,
                    "guest " + label + " navigation opens the single final confirmation without leaving");
                // Cancel must keep the guest in the same lobby with the same ready state and a
                // one-map queue.
                yield return Click("Lobby exit cancel");
                Check(app.ScreenState == GameScreen.Multiplayer && app.Multi.Page == MultiPage.Lobby && service.Current != null &&
                    app.Multi.LocalReady && hub.state.queue.Count == 1 && service.leaveCalls == 0,
                    "guest " + label + " cancellation keeps the same lobby and queue");
                // Opens the exit dialog a second time, now to confirm it.
                ExitLobby(home);
                yield return null;
                yield return Click("Lobby exit confirm");
                yield return null;
                // After confirming there must be exactly one Leave call, no current room and no
                // exit panel. The screen must be Home when home is true and Library when it is
                // false.
                Check(service.leaveCalls == 1 && service.Current == null && !Rect("Lobby exit panel") &&
                    app.ScreenState == (home ? GameScreen.Home : GameScreen.Library),
                    "guest " + label + " continuation reaches its destination after one Leave and never reopens confirmation");
                // The hub must stay open with two members left, the host still ready, "other"
                // still not ready, and the queued map untouched.
                Check(!hub.state.closed && hub.state.members.Count == 2 && hub.state.members.First(m => m.id == "host").ready &&
                    !hub.state.members.First(m => m.id == "other").ready && hub.state.queue.Count == 1,
                    "guest " + label + " departure preserves host room, other members' manual status and queued maps");
            }
        }

        /// <summary>
        /// Saves the current Host settings and page, then swaps in a new settings object. The
        /// checks treat its queue as empty. The saved values are put back at the end.
        /// </summary>
        IEnumerator EmptyHostQueueHover()
        {
            HostRoomSettings settings = app.Multi.Host;
            MultiPage page = app.Multi.Page;
            app.Multi.Host = new HostRoomSettings { name = "Hover fixture" };
            app.Multi.Page = MultiPage.Host;
            app.GoMulti();
            yield return null;
            var publish = Control("Host publish room");
            // When the queue is empty, the publish button must exist but must not be interactable.
            Check(publish && !publish.interactable, "empty HOST queue disables publication");
            if (publish)
            {
                var publishRect = (RectTransform)publish.transform;
                // Builds a pointer event at the button's centre. The rect centre is taken to world
                // space and then to screen space with a null camera, which fits a screen-space
                // overlay canvas.
                var data = new PointerEventData(EventSystem.current) { position = RectTransformUtility.WorldToScreenPoint(null, publishRect.TransformPoint(publishRect.rect.center)) };
                var raycast = new List<RaycastResult>(); EventSystem.current.RaycastAll(data, raycast);
                // The hit may land on a child graphic, so GetComponentInParent is used. A disabled
                // Selectable must still receive the raycast, or its hover tooltip could never
                // appear.
                Check(raycast.Any(result => result.gameObject.GetComponentInParent<Selectable>() == publish), "disabled HOST publication keeps its actual hover raycast");
                // Sends pointer-enter straight to the button instead of moving a real cursor.
                ExecuteEvents.Execute(publish.gameObject, data, ExecuteEvents.pointerEnterHandler);
                Check(Rect("MOD tooltip")?.GetComponentsInChildren<Text>().Any(text => text.text == "マップを1曲以上追加してください") ?? false,
                    "empty HOST queue hover explains that at least one map is required");
                app.Multi.Host.queue.Add(Map("test-map"));
                // UpdateHostValidation is non-public on GameUI. It is called through reflection so
                // that validation runs again after the map is added. The next check expects the
                // tooltip text to be cleared and the visible tooltip to be gone.
                typeof(GameUI).GetMethod("UpdateHostValidation", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(app.UI, null);
                Check(publish.interactable && publish.GetComponent<ModTooltip>().text == "" && !Rect("MOD tooltip"),
                    "adding a HOST map clears the stale visible missing-map hint");
                // Ends the simulated hover before the settings are restored.
                ExecuteEvents.Execute(publish.gameObject, data, ExecuteEvents.pointerExitHandler);
            }
            app.Multi.Host = settings;
            app.Multi.Page = page;
            app.GoHome();
            yield return null;
        }

        /// <summary>
        /// Takes snapshots of the room id, the ordered queue ids, the song count and the selected
        /// song. Later checks compare against them to prove that CREATE never changed the room, its
        /// queue or the library without a save.
        /// </summary>
        IEnumerator LobbyCreate(FixtureHub hub, FixtureService host)
        {
            string roomId = hub.state.roomId;
            string[] queueIds = hub.state.queue.Select(m => m.id).ToArray();
            int before = app.Songs.Count;
            SongEntry previous = app.Selected;
            // Switches to a 1920x1080 window and waits 0.4 seconds of real time, so the resolution
            // is applied before the clicks and the screenshot.
            Screen.SetResolution(1920, 1080, FullScreenMode.Windowed); yield return new WaitForSecondsRealtime(0.4f);
            yield return Click("Lobby CREATE");
            Check(app.ScreenState == GameScreen.Create && app.LobbyCreateConnected && app.Multi.Service == host &&
                app.Multi.Service.Current?.id == roomId && queueIds.SequenceEqual(hub.state.queue.Select(m => m.id)) && !Rect("Lobby exit panel"),
                "lobby CREATE opens the normal editor while preserving the connected room and its entire queue");
            Check(Rect("Lobby CREATE connection hint") && app.Multi.Page == MultiPage.MapPicker,
                "lobby editor explains its return destination and keeps the add-map navigation context");
            // Finds the editor's BACK button by a text match and invokes it.
            app.UI.GetComponentsInChildren<Button>().FirstOrDefault(b => b.GetComponentInChildren<Text>()?.text.Contains("BACK") ?? false)?.onClick.Invoke();
            yield return null;
            Check(app.ScreenState == GameScreen.Library && app.Multi.Page == MultiPage.MapPicker && !app.LobbyCreateActive &&
                app.Songs.Count == before && app.Multi.Service.Current?.id == roomId,
                "editor cancel returns to the lobby map picker without saving or leaving the room");
            // Returns from the map picker to the lobby, so the next CREATE click starts from the
            // same place as the first one.
            app.Multi.Back(); app.GoMulti();
            yield return null;
            yield return Click("Lobby CREATE");
            string draft = Path.Combine(directory, "LobbyCreateNewAudio.wav");
            WriteCreateWave(draft, 331);
            app.ImportPath(draft, true);
            yield return WaitForCreateAudio("brand-new WAV is imported and analysed through the real lobby CREATE workflow");
            SongEntry created = app.PendingMap;
            // The rest of the flow depends on this draft, so a missing draft or wrong screen fails
            // once and ends the coroutine.
            if (created == null || app.ScreenState != GameScreen.Create)
            {
                Check(false, "new audio created an editable draft");
                yield break;
            }
            Check(!app.Songs.Contains(created) && created.difficultyMask == 0 &&
                created.clip && created.analysis != null && app.Multi.Service.Current?.id == roomId,
                "new lobby audio remains an unsaved local draft with all difficulties unselected");
            Field("Input 曲名").text = "新しいロビー曲"; Field("Input Artist名").text = "Native CREATE QA";
            // Generating difficulty 2 sets bit 1<<2, so the mask checked after saving is 4. Later,
            // difficulty 1 gives mask 2.
            yield return Click("Generate difficulty 2");
            Button save = app.UI.GetComponentsInChildren<Button>().FirstOrDefault(b => b.GetComponentInChildren<Text>()?.text == "ADD TO PLAY");
            Check(save, "new lobby audio uses the real CREATE save action");
            if (!save) yield break;
            save.onClick.Invoke(); yield return null;
            Check(app.ScreenState == GameScreen.Library && app.Multi.Page == MultiPage.MapPicker && app.Selected == created &&
                app.Songs.Contains(created) && app.Songs.Count == before + 1 &&
                created.difficultyMask == 4 && app.Difficulty == 2 && !app.LobbyCreateActive,
                "saving a new lobby map selects it in the add-map picker with exactly the authored difficulty");
            Check(app.Multi.Service.Current?.id == roomId && queueIds.SequenceEqual(hub.state.queue.Select(m => m.id)) &&
                app.UI.GetComponentsInChildren<Button>().Any(b => b.GetComponentInChildren<Text>()?.text == "マップを追加"),
                "CREATE save keeps the room intact and asks for the ordinary explicit add-map action");
            yield return Shot("lobby-create-new-map-picker-1920x1080");
            app.UI.GetComponentsInChildren<Button>().FirstOrDefault(b => b.GetComponentInChildren<Text>()?.text == "マップを追加")?.onClick.Invoke();
            // Polls for up to 90 seconds of real time while the service is busy or the queue is
            // still its original length. A timeout fails nothing on its own; the check below
            // reports the failure.
            float deadline = Time.realtimeSinceStartup + 90;
            while ((app.Multi.Busy || hub.state.queue.Count == queueIds.Length) && Time.realtimeSinceStartup < deadline) yield return null;
            yield return null;
            // The shared map is found by its title, since the new queue id is not known in
            // advance.
            RoomMap added = hub.state.queue.FirstOrDefault(m => m.title.Contains("新しいロビー曲"));
            Check(added != null && hub.state.queue.Count == queueIds.Length + 1 &&
                added.addedById == "host" && added.difficulty == 2 && added.difficultyMask == 4 &&
                app.ScreenState == GameScreen.Multiplayer && app.Multi.Page == MultiPage.Lobby,
                "real add-map action shares the newly created song and returns to the connected lobby");
            if (added != null)
            {
                // The package path comes from the map's hash, so validation checks the exact files
                // that peers would download.
                string package = LobbyMapTransfer.PackagePath(added.packageHash);
                yield return Wait(LobbyMapTransfer.ValidatePackage(added, package), "new CREATE map's actual audio and chart package validates for peer download", true);
                Check(File.Exists(created.path) && created.path.StartsWith(Path.Combine(GameStorage.Root, "Songs"), StringComparison.OrdinalIgnoreCase) &&
                    LobbyMapTransfer.IsInstalled(added, app.Songs), "new source audio is stored locally and resolves as the exact installed lobby map");
                // Removing the new map returns the queue to its original ids, so the order check
                // that follows can compare against the snapshot.
                yield return Wait(app.Multi.SkipLobbyMap(added.id), "new CREATE fixture map is removed by its author after the native flow", true);
            }
            Check(queueIds.SequenceEqual(hub.state.queue.Select(m => m.id)), "CREATE does not alter any pre-existing queued map or its order");
            yield return Click("Lobby CREATE");
            string cancelled = Path.Combine(directory, "LobbyCreateCancelledAudio.wav");
            // Writes a second WAV. It is used for the cancel case here and imported again for the
            // disconnect case.
            WriteCreateWave(cancelled, 397);
            app.ImportPath(cancelled, true);
            yield return WaitForCreateAudio("second fresh audio draft loads for cancellation coverage");
            SongEntry cancelDraft = app.PendingMap;
            app.CancelMapCreation();
            deadline = Time.realtimeSinceStartup + 60;
            while ((app.Busy || app.ScreenState != GameScreen.Library) && Time.realtimeSinceStartup < deadline) yield return null;
            Check(cancelDraft != null && !app.Songs.Contains(cancelDraft) && app.PendingMap == null &&
                app.Selected != cancelDraft && app.Multi.Page == MultiPage.MapPicker && app.Multi.Service.Current?.id == roomId,
                "cancelling an imported draft restores a saved song without publishing or persisting the unfinished map");
            app.Multi.Back(); app.GoMulti();
            yield return null;
            yield return Click("Lobby CREATE");
            app.ImportPath(cancelled, true);
            yield return WaitForCreateAudio("draft is ready before a simulated room disconnect");
            SongEntry disconnectDraft = app.PendingMap;
            if (disconnectDraft != null)
            {
                Field("Input 曲名").text = "切断後にも保存できる曲"; Field("Input Artist名").text = "Native CREATE QA";
                yield return Click("Generate difficulty 1");
                // Closing the hub state and broadcasting it simulates the room disappearing while
                // the editor is open with unsaved fields.
                hub.state.closed = true; hub.Broadcast(); yield return null;
                Check(app.ScreenState == GameScreen.Multiplayer && app.Multi.Page == MultiPage.Rooms && !app.LobbyCreateActive &&
                    app.Multi.Service.Current == null && app.PendingMap == disconnectDraft &&
                    disconnectDraft.title == "切断後にも保存できる曲" && disconnectDraft.difficultyMask == 2,
                    "room closure forces CREATE back to JOIN while retaining the unsaved local draft and its entered fields");
                // Reopens the editor with the retained draft to prove it can still be saved
                // without a room.
                app.GoCreate(disconnectDraft); yield return null;
                Button saveDraft = app.UI.GetComponentsInChildren<Button>().FirstOrDefault(b => b.GetComponentInChildren<Text>()?.text == "ADD TO PLAY");
                saveDraft?.onClick.Invoke(); yield return null;
                Check(app.Songs.Contains(disconnectDraft) && app.Selected == disconnectDraft && app.ScreenState == GameScreen.Library &&
                    app.Multi.Page != MultiPage.MapPicker && !app.LobbyCreateActive && !Rect("Lobby exit panel"),
                    "saving after a disconnected room falls back to the regular library without an orphaned add-map mode");
            }
            else
            {
                Check(false, "disconnect fixture has an editable draft");
                // Even on failure the room is closed, so the steps below run in the same
                // disconnected state.
                hub.state.closed = true; hub.Broadcast();
            }
            // A null argument opens the ordinary editor, which must not show the lobby hint.
            app.GoCreate(null); yield return null;
            Check(app.ScreenState == GameScreen.Create && !app.LobbyCreateActive && !Rect("Lobby CREATE connection hint"),
                "ordinary CREATE outside a room retains its existing editor without a lobby hint");
            app.CancelMapCreation(); yield return null;
            Check(app.ScreenState == GameScreen.Library && app.Multi.Page != MultiPage.MapPicker, "ordinary CREATE cancel still returns to the regular map list");
            // Reopens the room, notifies the client and returns to the lobby, so later multiplayer
            // checks find it connected again.
            hub.state.closed = false; host.Notify(); app.Multi.Page = MultiPage.Lobby; app.GoMulti();
            yield return null;
            // Selects the song that was chosen before, if it still exists, and waits up to 60
            // seconds for its loading to finish.
            if (previous != null && app.Songs.Contains(previous))
            {
                app.ChooseSong(previous);
                deadline = Time.realtimeSinceStartup + 60;
                while (app.SelectionLoading && Time.realtimeSinceStartup < deadline) yield return null;
            }
            Check(app.Multi.Service.Current?.id == roomId && queueIds.SequenceEqual(hub.state.queue.Select(m => m.id)),
                "native CREATE fixture restores its original lobby and queue before further multiplayer checks");
        }
    }
}
