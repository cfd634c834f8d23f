/*
 * Automated lobby UI checks drive the real lobby interface against an in-memory room, plus a few
 * colour and JSON helpers. A shared FixtureHub holds one LobbySnapshot, and every FixtureService
 * client built on it exposes that same snapshot through the room, settings and timing interfaces.
 * Each verification coroutine follows the same pattern: change hub.state, call Broadcast so every
 * client raises Changed, yield frames for the UI to rebuild, assert with Check, then put the saved
 * state back. The queue check covers outline hover and reordering. The chat checks cover submit,
 * focus, IME composition, modal blocking, and row spacing and scrolling.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.UI;

namespace HopSlash
{
    public sealed partial class LobbyVerification : MonoBehaviour
    {
        readonly Dictionary<string, int> headerPreviewCounts = new Dictionary<string, int>();

        private IEnumerator VerifyQueueHover(FixtureHub hub)
        {
            // The live input module is disabled so the real pointer cannot send its own enter or
            // exit events while synthetic ones are executed. Every exit path of this coroutine
            // restores the module's previous enabled flag.
            BaseInputModule previousModule = EventSystem.current.currentInputModule;
            bool previousModuleEnabled = previousModule && previousModule.enabled;
            if (previousModule)
                previousModule.enabled = false;
            // The queue is copied first because it is rotated and restored later. Rows are found
            // by the name "Lobby map " plus the map id: index 0 is the UP NEXT row and index 1 is
            // the hover target. A queue with fewer than two maps throws on the indexer.
            List<RoomMap> original = hub.state.queue.ToList();
            LobbyNextOutlineGraphic initial = Rect("Lobby map " + original[0].id)?.GetComponentInChildren<LobbyNextOutlineGraphic>();
            RectTransform firstHoverRow = Rect("Lobby map " + original[1].id);
            LobbyNextOutlineGraphic lower = firstHoverRow
                ? firstHoverRow.GetComponentInChildren<LobbyNextOutlineGraphic>() : null;
            LobbyQueueOutlineHover hover = firstHoverRow
                ? firstHoverRow.GetComponent<LobbyQueueOutlineHover>() : null;
            Check(initial && lower && hover, "queue hover fixture has a pulsing first map and a lower banner hover handler");
            // The early exit still restores the input module before stopping.
            if (!initial || !lower || !hover)
            {
                if (previousModule)
                    previousModule.enabled = previousModuleEnabled;
                yield break;
            }

            // An exit is sent to every row's hover handler to clear any leftover hover, so the
            // idle state is measured from a known baseline.
            foreach (LobbyQueueOutlineHover rowHover in app.UI.GetComponentsInChildren<LobbyQueueOutlineHover>())
                rowHover.OnPointerExit(new PointerEventData(EventSystem.current));
            yield return new WaitForSecondsRealtime(0.18f);
            Canvas.ForceUpdateCanvases();
            // rhythmPulse marks the first row's pulsing outline. Every outline without it must be
            // at Visibility 0.
            Check(initial.rhythmPulse && initial.Visibility == 1f
                && app.UI.GetComponentsInChildren<LobbyNextOutlineGraphic>().Where(outline => !outline.rhythmPulse)
                    .All(outline => outline.Visibility == 0f),
                "only UP NEXT has an outline or glow while all lower queue rows are idle");
            // MeshBuilds is sampled before and after a wait. An unchanged count means the idle
            // outline did not rebuild its mesh in between.
            int idleBuilds = lower.MeshBuilds;
            yield return new WaitForSecondsRealtime(0.18f);
            Check(lower.MeshBuilds == idleBuilds,
                "settled invisible queue outlines do not rebuild their meshes for the music clock");

            // The pointer sits at the row's rect centre, converted to screen space with a null
            // camera.
            PointerEventData data = new PointerEventData(EventSystem.current)
            {
                position = RectTransformUtility.WorldToScreenPoint(null, firstHoverRow.TransformPoint(firstHoverRow.rect.center))
            };
            var hits = new List<RaycastResult>();
            // RaycastAll goes through the scene's real raycasters, proving that the row or one of
            // its children is actually hit rather than only trusting the synthetic Execute call.
            EventSystem.current.RaycastAll(data, hits);
            Check(hits.Any(hit => hit.gameObject.transform == firstHoverRow
                || hit.gameObject.transform.IsChildOf(firstHoverRow)),
                "lower banner's body receives the real hover raycast");
            ExecuteEvents.Execute(firstHoverRow.gameObject, data, ExecuteEvents.pointerEnterHandler);
            yield return new WaitForSecondsRealtime(0.18f);
            Canvas.ForceUpdateCanvases();
            // UV channel 2 of the renderer's mesh must hold exactly four entries, each with x 0
            // and y 1. If there is no mesh, contour stays empty and the count check fails.
            Mesh hoverMesh = lower.canvasRenderer.GetMesh();
            var contour = new List<Vector4>();
            if (hoverMesh)
                hoverMesh.GetUVs(2, contour);
            Check(hover.Hovered && lower.Visibility == 1f && !lower.rhythmPulse
                && contour.Count == 4 && contour.All(flag => flag.x == 0f && flag.y == 1f),
                "hover shows a lower row's ordinary rainbow contour with no music pulse or external halo");
            int hoverBuilds = lower.MeshBuilds;
            yield return new WaitForSecondsRealtime(0.18f);
            Check(lower.MeshBuilds == hoverBuilds,
                "settled hovered rainbow moves on the GPU without continuous mesh rebuilds");
            // This takes the first raycast-target graphic below the row. Entering and then exiting
            // it must not clear the row's hover. If no such child exists, the check only
            // re-asserts the current state.
            Graphic child = firstHoverRow.GetComponentsInChildren<Graphic>()
                .FirstOrDefault(graphic => graphic.raycastTarget && graphic.transform != firstHoverRow);
            if (child)
            {
                ExecuteEvents.Execute(child.gameObject, data, ExecuteEvents.pointerEnterHandler);
                ExecuteEvents.Execute(child.gameObject, data, ExecuteEvents.pointerExitHandler);
            }
            Check(hover.Hovered && lower.Visibility == 1f,
                "hover stays on the full banner while crossing its child MODS or edit controls");
            ExecuteEvents.Execute(firstHoverRow.gameObject, data, ExecuteEvents.pointerExitHandler);
            yield return new WaitForSecondsRealtime(0.18f);
            Canvas.ForceUpdateCanvases();
            Check(!hover.Hovered && lower.Visibility == 0f && initial.Visibility == 1f,
                "leaving the lower row removes its contour while UP NEXT stays visible");

            // The queue is rotated by one. For example, [A, B, C] becomes [B, C, A], so the
            // pulsing outline must now sit under the row named "Lobby map B".
            hub.state.queue = original.Skip(1).Concat(original.Take(1)).ToList();
            hub.Broadcast();
            // Two frames pass so the broadcast's UI update can apply before the canvases are
            // forced.
            yield return null;
            yield return null;
            Canvas.ForceUpdateCanvases();
            LobbyNextOutlineGraphic[] outlines = app.UI.GetComponentsInChildren<LobbyNextOutlineGraphic>();
            // The Count == 1 test short-circuits the && chain, so Single is only evaluated when
            // exactly one outline pulses and cannot throw.
            bool newNextRhythm = outlines.Count(outline => outline.rhythmPulse) == 1
                && outlines.Single(outline => outline.rhythmPulse).transform.parent.name
                    == "Lobby map " + original[1].id
                && outlines.Where(outline => !outline.rhythmPulse).All(outline => outline.Visibility == 0f);
            Check(newNextRhythm,
                "changing queue order transfers persistent music glow only to the new first map");
            // The original list object is restored and broadcast, then the input module flag is
            // restored.
            hub.state.queue = original;
            hub.Broadcast();
            yield return null;
            yield return null;
            if (previousModule)
                previousModule.enabled = previousModuleEnabled;
        }

        private IEnumerator VerifyChatInput(FixtureHub hub)
        {
            InputField field = Field("Lobby chat input");
            if (!field)
            {
                Check(false, "chat submit fixture has an input field");
                yield break;
            }
            // A missing LobbyChatSubmit component fails this check, but the remaining steps still
            // run.
            Check(field.GetComponent<LobbyChatSubmit>(),
                "chat is bound to the IME-aware uGUI submit handler");
            yield return FocusChat(field);

            // The same text is submitted twice back to back. Only one message may be added, which
            // means the duplicate submit must be dropped. Three frames after deactivation, the
            // field must be empty and focused again.
            int before = hub.state.chat.Count;
            field.text = "Enterで送信";
            field.onSubmit.Invoke(field.text);
            field.onSubmit.Invoke(field.text);
            field.DeactivateInputField();
            yield return null;
            yield return null;
            yield return null;
            Check(hub.state.chat.Count == before + 1
                && hub.state.chat.Last().text == "Enterで送信"
                && field.text == "" && field.isFocused,
                "Return/keypad Enter submit event sends once, clears the draft and restores editing focus");

            // A full second keyboard isolates navigation from the real player's keyboard.
            Keyboard previousKeyboard = Keyboard.current;
            var simulatedKeyboard = InputSystem.AddDevice<Keyboard>("Lobby chat navigation fixture");
            simulatedKeyboard.MakeCurrent();
            // The original navigation is saved. Explicit links are then pointed at SPECTATE and
            // start, so any leaked down or right navigation would land on buttons whose effects
            // are observable.
            Navigation navigation = field.navigation;
            field.navigation = new Navigation
            {
                mode = Navigation.Mode.Explicit,
                selectOnDown = Control("Lobby SPECTATE"),
                selectOnRight = Control("Lobby start")
            };
            // These flags and the chat count are snapshotted so the check can prove that nothing
            // other than one chat message changed.
            bool wasSpectating = app.Multi.Spectating;
            bool wasReady = app.Multi.LocalReady;
            bool wasStarted = hub.state.startRequested;
            before = hub.state.chat.Count;
            field.text = "操作を漏らさない";
            field.onSubmit.Invoke(field.text);
            field.DeactivateInputField();
            BaseEventData updateSelected = new BaseEventData(EventSystem.current);
            // The selected-update event is executed directly, and its used flag must be set even
            // though the editor was just deactivated.
            ExecuteEvents.Execute(field.gameObject, updateSelected, ExecuteEvents.updateSelectedHandler);
            Check(updateSelected.used,
                "chat consumes the selected-update event even while Return has deactivated its editor");
            // S and Enter are held on the simulated keyboard for two frames, then every key is
            // released for two more frames before the check.
            InputSystem.QueueStateEvent(simulatedKeyboard, new KeyboardState(Key.S, Key.Enter));
            yield return null;
            yield return null;
            InputSystem.QueueStateEvent(simulatedKeyboard, new KeyboardState());
            yield return null;
            yield return null;
            Check(EventSystem.current.currentSelectedGameObject == field.gameObject
                && field.isFocused && app.Multi.Spectating == wasSpectating
                && app.Multi.LocalReady == wasReady && hub.state.startRequested == wasStarted
                && hub.state.chat.Count == before + 1,
                "real queued Enter and held S remain inside chat without moving focus or activating spectator/start");
            // Navigation is restored and the simulated device removed. The previous keyboard is
            // made current again; the null-conditional covers a session that started without a
            // keyboard.
            field.navigation = navigation;
            InputSystem.RemoveDevice(simulatedKeyboard);
            previousKeyboard?.MakeCurrent();
            yield return null;

            before = hub.state.chat.Count;
            // A whitespace-only draft must not add a message, and the field must stay focused.
            field.text = "   ";
            field.onSubmit.Invoke(field.text);
            field.DeactivateInputField();
            yield return null;
            yield return null;
            yield return null;
            Check(hub.state.chat.Count == before && field.isFocused,
                "blank Enter never sends a message and leaves the chat ready for typing");

            field.text = "クリックやTabで送らない";
            // Selection moves to another control before onEndEdit and onSubmit fire. Because the
            // chat is not selected, neither event may send, and the draft must be kept as typed.
            EventSystem.current.SetSelectedGameObject(Control("Lobby ADD MAP").gameObject);
            field.onEndEdit.Invoke(field.text);
            field.onSubmit.Invoke(field.text);
            yield return null;
            Check(hub.state.chat.Count == before && field.text == "クリックやTabで送らない",
                "deselection, Tab-equivalent focus change and unfocused submit do not send the draft");

            yield return FocusChat(field);
            // Keyboard.current is re-read after the simulated device was removed, so it may be
            // null; the IME steps are skipped in that case.
            Keyboard keyboard = Keyboard.current;
            Check(keyboard != null, "isolated chat fixture has a Keyboard for composition notifications");
            if (keyboard != null)
            {
                field.text = "確定前";
                // A non-empty composition string marks an IME composition as active, so the submit
                // that follows must be ignored.
                keyboard.OnIMECompositionChanged(new IMECompositionString("にほん"));
                field.onSubmit.Invoke(field.text);
                Check(hub.state.chat.Count == before && field.text == "確定前",
                    "Enter while an IME composition is active does not send the unfinished draft");
                // The composition ends with a text input and an empty composition string. The
                // first submit after that is still swallowed, and only the second submit sends the
                // message.
                keyboard.OnTextInput('日');
                keyboard.OnIMECompositionChanged(new IMECompositionString(""));
                field.text = "日本";
                field.onSubmit.Invoke(field.text);
                field.DeactivateInputField();
                yield return null;
                yield return null;
                yield return null;
                Check(hub.state.chat.Count == before && field.text == "日本" && field.isFocused,
                    "IME confirmation frame preserves the committed Japanese draft and editing focus");
                field.onSubmit.Invoke(field.text);
                field.DeactivateInputField();
                yield return null;
                yield return null;
                yield return null;
                Check(hub.state.chat.Count == before + 1 && hub.state.chat.Last().text == "日本" && field.text == "",
                    "a subsequent Enter sends the fully committed Japanese message exactly once");
                // The baseline is reset because the committed message raised the chat count by
                // one.
                before = hub.state.chat.Count;
            }

            field.text = "ダイアログ中は送らない";
            // Clicking the map edit control opens the modal editor. Focus is then forced onto the
            // chat field, and a submit must still be rejected.
            yield return Click("Lobby edit map next-map");
            EventSystem.current.SetSelectedGameObject(field.gameObject);
            field.ActivateInputField();
            yield return null;
            yield return null;
            field.onSubmit.Invoke(field.text);
            yield return null;
            Check(hub.state.chat.Count == before && field.text == "ダイアログ中は送らない",
                "modal map editor prevents background chat submission even if focus is forced");
            // The editor is cancelled, the draft cleared and selection moved off the chat, so the
            // chat is left unfocused.
            yield return Click("Lobby edit cancel");
            field.text = "";
            EventSystem.current.SetSelectedGameObject(Control("Lobby ADD MAP").gameObject);
        }

        private IEnumerator VerifyChatSpacing(FixtureHub hub)
        {
            // saved keeps the original list object. The three fixture rows and the 30 scroll rows
            // go into a new list, so the saved list is untouched when it is restored.
            List<LobbyChat> saved = hub.state.chat;
            hub.state.chat = new List<LobbyChat>
            {
                new LobbyChat { id = "short-a", memberId = "host", name = "Stray", text = "Hi" },
                new LobbyChat { id = "short-b", memberId = "member", name = "あお", text = "あ" },
                new LobbyChat { id = "long-c", memberId = "host", name = "Stray", text = new string('語', 180) }
            };
            hub.Broadcast();
            yield return null;
            yield return null;

            RectTransform shortLatin = Rect("Lobby chat message short-a");
            RectTransform shortJapanese = Rect("Lobby chat message short-b");
            RectTransform longWrapped = Rect("Lobby chat message long-c");
            // The gap is the vertical distance between the two rows minus the first row's height,
            // and it must be 3 within 0.1. For example, a 24-unit row needs the next row 27 units
            // away, which is inside the 30-unit pitch limit.
            Check(shortLatin && shortJapanese
                && Mathf.Abs(shortJapanese.anchoredPosition.y - shortLatin.anchoredPosition.y) <= 30f
                && Mathf.Abs(Mathf.Abs(shortJapanese.anchoredPosition.y - shortLatin.anchoredPosition.y)
                    - shortLatin.rect.height - 3f) < 0.1f,
                "short Latin and Japanese chat messages have a compact 3-unit gap and at most 30-unit pitch");
            // The 180-character row must keep the same 3-unit gap after the short Japanese row.
            // Its height must reach the Text's preferredHeight (with 0.1 tolerance) and exceed the
            // short row's height.
            bool wrapped = shortJapanese && longWrapped
                && Mathf.Abs(Mathf.Abs(longWrapped.anchoredPosition.y - shortJapanese.anchoredPosition.y)
                    - shortJapanese.rect.height - 3f) < 0.1f
                && longWrapped.rect.height >= longWrapped.GetComponent<Text>().preferredHeight - 0.1f
                && longWrapped.rect.height > shortJapanese.rect.height;
            Check(wrapped, "long wrapped chat expands only its own row and does not overlap the preceding message");
            yield return Shot("lobby-chat-compact-and-wrapped");

            // Thirty extra rows make the content taller than the viewport, so scrolling applies.
            for (int i = 0; i < 30; i++)
                hub.state.chat.Add(new LobbyChat { id = "scroll-" + i, memberId = "member", name = "あお", text = "message " + i });
            hub.Broadcast();
            yield return null;
            yield return null;
            RectTransform content = Rect("Lobby chat content");
            ScrollRect scroll = content.GetComponentInParent<ScrollRect>();
            // Being pinned to the bottom means the anchored y equals content height minus viewport
            // height within 1. For example, 900 and 300 give 600.
            Check(content.rect.height > scroll.viewport.rect.height
                && Mathf.Abs(content.anchoredPosition.y - (content.rect.height - scroll.viewport.rect.height)) < 1f,
                "compact chat remains pinned to the newest message when already at the bottom");

            // A normalized position of 1 is the top of the scroll range. After a new message
            // arrives, the recorded anchored y must move by less than 1.
            scroll.verticalNormalizedPosition = 1f;
            yield return null;
            float position = content.anchoredPosition.y;
            hub.state.chat.Add(new LobbyChat { id = "scroll-new", memberId = "host", name = "Stray", text = "new" });
            hub.Broadcast();
            yield return null;
            yield return null;
            Check(Mathf.Abs(content.anchoredPosition.y - position) < 1f,
                "incoming message preserves the reader's scroll position above the chat bottom");
            // Reassigning the saved list and broadcasting brings the real chat back.
            hub.state.chat = saved;
            hub.Broadcast();
            yield return null;
        }

        /// <summary>
        /// This is the piecewise sRGB-to-linear transfer for a channel in 0..1. For example, 0.04
        /// gives 0.04 / 12.92 ≈ 0.0031, and 0.5 gives ((0.5 + 0.055) / 1.055)^2.4 ≈ 0.214.
        /// </summary>
        internal static float SrgbToLinear(float value)
        {
            if (value <= 0.04045f)
                return value / 12.92f;
            return Mathf.Pow((value + 0.055f) / 1.055f, 2.4f);
        }

        /// <summary>
        /// The weights sum to 1 over linearised channels, and alpha is ignored. White gives 1.0,
        /// and pure green gives 0.7152.
        /// </summary>
        internal static float RelativeLuminance(Color value) =>
            0.2126f * SrgbToLinear(value.r) + 0.7152f * SrgbToLinear(value.g) + 0.0722f * SrgbToLinear(value.b);

        /// <summary>
        /// A click with the given button and clickCount goes straight to the component's object. No
        /// position is set and no raycast is done.
        /// </summary>
        private static void ClickLevel(PointerEventData.InputButton button, int count, Component level)
        {
            ExecuteEvents.Execute(level.gameObject,
                new PointerEventData(EventSystem.current) { button = button, clickCount = count },
                ExecuteEvents.pointerClickHandler);
        }

        private void ExitLobby(bool home)
        {
            if (home)
                app.GoHome();
            else
                app.GoLibrary();
        }

        /// <summary>
        /// The map is deep-copied by a JSON round trip, so only fields JsonUtility serializes are
        /// carried over; the rest come back at their defaults.
        /// </summary>
        static RoomMap Clone(RoomMap map) => JsonUtility.FromJson<RoomMap>(JsonUtility.ToJson(map));

        /// <summary>
        /// Two note sequences count as equal only when their serialized ChartData JSON matches
        /// exactly, so note order and every serialized field matter.
        /// </summary>
        static bool SameChart(IEnumerable<SlashNote> a, IEnumerable<SlashNote> b) =>
            JsonUtility.ToJson(new LobbyMapTransfer.ChartData { notes = a.ToArray() }) ==
            JsonUtility.ToJson(new LobbyMapTransfer.ChartData { notes = b.ToArray() });

        /// <summary>
        /// Every client reads and writes this one state object. Broadcast iterates over a copy of
        /// clients, so a handler that adds a client during notification cannot break the loop.
        /// </summary>
        private sealed class FixtureHub
        {
            public LobbySnapshot state;
            public readonly List<FixtureService> clients = new List<FixtureService>();

            public void Broadcast()
            {
                foreach (FixtureService client in clients.ToArray())
                    client.Notify();
            }
        }

        private void RightClickParticipant(string id)
        {
            // The pointer position is the midpoint of the bottom-left and top-right world corners,
            // which is the row's centre. A right-button click is then executed directly on the
            // row.
            RectTransform row = Rect("Lobby participant " + id);
            Require(row, "participant row missing: " + id);
            var corners = new Vector3[4];
            row.GetWorldCorners(corners);
            var point = new PointerEventData(EventSystem.current)
            {
                button = PointerEventData.InputButton.Right,
                position = (corners[0] + corners[2]) * 0.5f
            };
            ExecuteEvents.Execute(row.gameObject, point, ExecuteEvents.pointerClickHandler);
        }

        private sealed partial class FixtureService : ILobbyRoomService, IRoomService, IDisposable,
            ILobbySettingsService, IMultiplayerMatchTimingService
        {
            private readonly FixtureHub hub;
            /// <summary>
            /// While left is true, Lobby and Current report null. Join clears it.
            /// </summary>
            private bool left;
            public string packagePath;
            public int downloadCalls;
            /// <summary>
            /// This is the number of upcoming DownloadMap calls that fault. For example, with 2,
            /// the first two calls throw and the third succeeds, while downloadCalls counts all
            /// three.
            /// </summary>
            public int transientFailures;
            public int leaveCalls;
            /// <summary>
            /// When this is set, DownloadMap reports 0.4 progress and then waits on this task
            /// instead of completing.
            /// </summary>
            public TaskCompletionSource<string> heldDownload;
            public Action<float> downloadProgress;
            /// <summary>
            /// The held preparation task and its flag are set together by HoldStartCommit and
            /// cleared by CommitPreparedStart.
            /// </summary>
            private TaskCompletionSource<bool> heldPreparation;
            private bool holdStartCommit;
            public string loadedRound;

            /// <summary>
            /// The constructor registers the client with the hub, so every later Broadcast reaches
            /// its Changed event.
            /// </summary>
            public FixtureService(FixtureHub shared, string id)
            {
                hub = shared;
                LocalUserId = id;
                hub.clients.Add(this);
                Connected = true;
            }

            public string LocalUserId { get; }
            /// <summary>
            /// This returns the hub's shared object itself, so a change made through any client is
            /// visible to all of them.
            /// </summary>
            public LobbySnapshot Lobby => left ? null : hub.state;
            public bool Connected { get; private set; }
            public event Action Changed;
            public double MatchNowMilliseconds =>
                DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            public bool MatchClockReady => true;

            /// <summary>
            /// A new listing is built on each read. averageDifficulty averages difficulty + 1:
            /// difficulties 0 and 2 give 2.0, and an empty queue gives 0.
            /// </summary>
            public RoomListing Current => left || hub.state.closed ? null : new RoomListing
            {
                id = hub.state.roomId,
                ownerId = hub.state.ownerId,
                name = hub.state.name,
                hostName = hub.state.members.FirstOrDefault(m => m.id == hub.state.ownerId)?.name ?? "",
                members = hub.state.members.Count,
                limit = hub.state.playerLimit,
                locked = hub.state.locked,
                startMode = hub.state.startMode,
                songTitle = hub.state.queue.FirstOrDefault()?.title ?? "",
                averageDifficulty = hub.state.queue.Count == 0
                    ? 0 : (float)hub.state.queue.Average(m => m.difficulty + 1),
                artworkPath = hub.state.queue.FirstOrDefault()?.artworkPath
            };

            public void Notify() => Changed?.Invoke();

            public Task Act(LobbyAction action)
            {
                // The round id is recorded first so a round started by this action can be
                // detected. While a hold is active, that new round is marked preparing with
                // startUtcMs 0. If the match is gone after broadcasting, the held preparation is
                // cancelled, so waiting PrepareMatch callers see a cancelled task.
                string oldRound = hub.state.match?.roundId;
                LobbyRules.Apply(hub.state, LocalUserId, action);
                if (holdStartCommit && hub.state.match != null && hub.state.match.roundId != oldRound)
                {
                    hub.state.match.preparing = true;
                    hub.state.match.startUtcMs = 0;
                }
                hub.Broadcast();
                if (hub.state.match == null)
                    heldPreparation?.TrySetCanceled();
                return Task.CompletedTask;
            }

            public void HoldStartCommit()
            {
                // This must be called before the action that starts a round. Otherwise Act does
                // not mark the round as preparing and PrepareMatch completes immediately.
                holdStartCommit = true;
                loadedRound = null;
                heldPreparation = new TaskCompletionSource<bool>();
            }

            public Task PrepareMatch(string round)
            {
                // A round that is empty or no longer current faults the returned task instead of
                // throwing. Otherwise the round is recorded for CommitPreparedStart.
                if (string.IsNullOrEmpty(round) || Lobby?.match?.roundId != round)
                    return Task.FromException(new InvalidOperationException("開始するラウンドが変更されました"));
                loadedRound = round;
                return holdStartCommit ? heldPreparation.Task : Task.CompletedTask;
            }

            public long CommitPreparedStart()
            {
                // The start is set 5000 ms after the current wall clock; for example, 1,000,000
                // gives 1,005,000. Clients are notified of the committed start before the held
                // preparation completes.
                Require(holdStartCommit && !string.IsNullOrEmpty(loadedRound) && Lobby?.match?.roundId == loadedRound
                        && Lobby.match.preparing, "fixture commit needs a loaded, held round");
                long moment = (long)MatchNowMilliseconds + 5000;
                Lobby.match.startUtcMs = moment;
                Lobby.match.preparing = false;
                holdStartCommit = false;
                hub.Broadcast();
                heldPreparation.TrySetResult(true);
                return moment;
            }

            public Task UpdateLobbySettings(LobbySettingsUpdate settings)
            {
                // Settings go through LobbyRules with this client's user id, and the result is
                // broadcast to every client.
                LobbyRules.ApplySettings(hub.state, LocalUserId, settings);
                hub.Broadcast();
                return Task.CompletedTask;
            }

            /// <summary>
            /// Every call is counted and its progress callback stored. Scheduled failures fault
            /// before any progress is reported. Otherwise the call reports 0.4, then either waits
            /// on heldDownload or reports 1 and returns packagePath.
            /// </summary>
            public Task<string> DownloadMap(RoomMap map, Action<float> progress)
            {
                downloadCalls++;
                downloadProgress = progress;
                if (transientFailures > 0)
                {
                    transientFailures--;
                    return Task.FromException<string>(new InvalidOperationException("マップを追加した人からダウンロードできません"));
                }
                progress?.Invoke(0.4f);
                if (heldDownload != null)
                    return heldDownload.Task;
                progress?.Invoke(1f);
                return Task.FromResult(packagePath);
            }
            public Task Connect(MultiplayerProfile p) { Connected = true; return Task.CompletedTask; }
            /// <summary>
            /// Search returns either no listing or this room's single listing.
            /// </summary>
            public Task<IReadOnlyList<RoomListing>> Search() => Task.FromResult<IReadOnlyList<RoomListing>>(Current == null ? Array.Empty<RoomListing>() : new[] { Current });
            /// <summary>
            /// Create overwrites the name, start mode and queue of the shared state. The queue list
            /// is assigned by reference, not copied.
            /// </summary>
            public Task Create(HostRoomSettings settings, MultiplayerProfile p)
            {
                hub.state.name = settings.name;
                hub.state.startMode = settings.startMode;
                hub.state.queue = settings.queue;
                hub.Broadcast();
                return Task.CompletedTask;
            }
            /// <summary>
            /// Join ignores the room and password, clears left and notifies every client.
            /// </summary>
            public Task Join(RoomListing room, string password, MultiplayerProfile p) { left = false; hub.Broadcast(); return Task.CompletedTask; }
        }
    }
}
