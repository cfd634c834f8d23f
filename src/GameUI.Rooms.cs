/*
 * Builds the multiplayer room screens. The host setup page writes the lobby name, start mode,
 * player limit, password and map queue directly into app.Multi.Host as they are edited. The room
 * browser filters app.Multi.Rooms by search text and password state, and reuses unchanged row
 * objects across refreshes. The filter menu, a row's context menu and the join dialog all share
 * the single popup field, and each drops the previous popup before building its own. The map
 * picker's primary action either queues a map for the host or asks the service to add it to the
 * current lobby, then returns to the multiplayer page.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace HopSlash
{
    public partial class GameUI : MonoBehaviour
    {
        void DrawHostRoom()
        {
            // The left column takes 53% of the inner width and the map panel fills the rest after
            // a 30-unit gap. For W=1280: innerW=1192, left≈631.8, right≈705.8 and rightW≈530.2.
            // The map panel is never shorter than 380.
            float m = 44, innerW = W - 88, left = innerW * .53f, gap = 30, right = m + left + gap,
                rightW = innerW - left - gap, top = 170, modeY = top + 108, playersY = top + 277,
                mapH = Mathf.Max(380, H - top - 204);
            Label(root, "HOST", m, 88, innerW, 58, 37);
            Label(root, "ロビーの名前", m, top, left, 27, 16, Muted);
            // Each keystroke is stored in Host immediately, so there is no separate confirm step
            // for the name.
            InputField name = Input(root, "ロビーの名前", m, top + 35, left, 48); name.characterLimit = 128; name.text = app.Multi.Host.name; name.onValueChanged.AddListener(v => app.Multi.Host.name = v);
            Label(root, "開始方法", m, modeY, left, 28, 16, Muted);
            string[] modes = {"ホストのみ", "レディチェック", "オールチェック"};
            Button[] modeButtons = new Button[3];
            Text desc = Label(root, "", m + 2, modeY + 96, left - 4, 49, 14, Muted);
            for (int i = 0; i < 3; i++)
            {
                // Copies the loop index so each click handler captures its own mode rather than
                // the shared loop variable.
                int mode = i;
                // The three buttons split the left width with 12-unit gaps. The index is cast to
                // RoomStartMode, so the order of the modes array must follow that enum's values.
                Button b = Button(root, modes[i], m + i * (left + 12) / 3, modeY + 39, (left - 24) / 3, 45,
                    () => { modeButtons[mode].GetComponent<ButtonPressMotion>().selected = true; app.Multi.Host.startMode = (RoomStartMode)mode; desc.text = ModeText(); FocusFirst(modeButtons[mode]); }, Panel, 15);
                // Marks the button that matches the stored start mode when the page is built.
                b.GetComponent<ButtonPressMotion>().selected = (int)app.Multi.Host.startMode == i;
                modeButtons[i] = b;
            }
            desc.text = ModeText();
            Label(root, "プレイヤー数（ホストを含む）", m, playersY, left * .5f - 10, 31, 15, Muted);
            InputField limit = Input(root, "無制限", m, playersY + 42, left * .46f, 48); limit.contentType = InputField.ContentType.IntegerNumber;
            // Empty text, non-numbers and values below MinimumLimit all store 0, which is shown as
            // the empty "unlimited" field. Larger values are capped at MaxMembers. For example,
            // "1" below the minimum stores 0, and "99" stores Math.Min(99, MaxMembers).
            limit.characterLimit = 2; limit.text = app.Multi.Host.playerLimit == 0 ? "" : app.Multi.Host.playerLimit.ToString(); limit.onValueChanged.AddListener(v => app.Multi.Host.playerLimit = int.TryParse(v, out int n) && n >= RoomRecord.MinimumLimit ? Math.Min(n, RoomRecord.MaxMembers) : 0);
            Label(root, "空欄で無制限（最大64人）", m, playersY + 94, left, 26, 12, Muted);
            Label(root, "パスワード（任意）", m, top + 420, left, 28, 16, Muted);
            InputField pass = Input(root, "数字と小文字の英字", m, top + 457, left, 48); pass.characterLimit = 64; pass.contentType = InputField.ContentType.Standard; pass.text = app.Multi.Host.password; pass.onValueChanged.AddListener(v => app.Multi.Host.password = v);
            RectTransform map = Box(root, right, top, rightW, mapH, Panel).rectTransform; map.name = "Host map queue";
            Label(map, "マップキュー", 22, 17, rightW - 44, 38, 22);
            NeonSurface add = Button(map, "＋  マップを選択", 20, 71, rightW - 40, 59, OpenMapPicker, Teal, 19).GetComponent<NeonSurface>();
            add.navigationAction = true; add.accent = new Color(.14f, .86f, 1).linear; add.hover = .5f;
            // The list viewport is the panel height minus 154 units of header and add button. The
            // content grows 73 units per queued map: six maps need 438.
            float listH = map.rect.height - 154; RectTransform queue = ScrollArea(map, 19, 149, rightW - 38, listH, Mathf.Max(listH, app.Multi.Host.queue.Count * 73));
            if (app.Multi.Host.queue.Count == 0) Label(queue, "マップを選んでキューに追加してください", 12, 30, rightW - 62, 65, 16, Muted, TextAnchor.MiddleCenter);
            // Each entry is 73 units tall. The remove button captures queueIndex, so it removes
            // whichever entry sits at that position when clicked.
            for (int i = 0; i < app.Multi.Host.queue.Count; i++) { int queueIndex = i; var item = app.Multi.Host.queue[i]; float iw = rightW - 42; Label(queue, item.title, 5, i * 73, iw - 66, 31, 17); Label(queue, ChartGenerator.Names[item.difficulty] + "  /  " + item.mods, 5, i * 73 + 34, iw - 66, 23, 12, DifficultyColors[item.difficulty]); Button(queue, "×", iw - 50, i * 73 + 7, 39, 39, () => app.Multi.Host.queue.RemoveAt(queueIndex), Panel, 21); }
            // Kept in a field so UpdateHostValidation can enable or disable it later.
            publishRoom = Button(root, "ロビーを公開", W - 270, H - 68, 248, 50, PublishRoom, Teal, 20); publishRoom.name = "Host publish room";
            publishRoom.gameObject.AddComponent<ModTooltip>(); publishRoom.gameObject.AddComponent<LobbyStartTooltipState>();
            // Runs validation once so the publish button and status text match the loaded host
            // data from the start.
            UpdateHostValidation(); FocusFirst(name);
        }
        void UpdateHostValidation()
        {
            // Publishing requires an idle service and an empty validation string. The tooltip
            // message is chosen in order: an empty queue first, then busy, then the validation
            // text.
            if (publishRoom)
            {
                publishRoom.interactable = !app.Multi.Busy && app.Multi.Host.Validate().Length == 0;
                publishRoom.GetComponent<LobbyStartTooltipState>()?.SetText(app.Multi.Host.queue.Count == 0
                    ? "マップを1曲以上追加してください" : app.Multi.Busy ? "処理が完了するまでお待ちください" : app.Multi.Host.Validate());
            }
            // The status line is left alone while busy. Otherwise it shows the last error in
            // preference to the validation message.
            if (multiStatus && !app.Multi.Busy)
                multiStatus.text = app.Multi.Error.Length > 0 ? app.Multi.Error : app.Multi.Host.Validate();
        }
        void ReturnToMulti() { app.Multi.Back(); app.GoMulti(); }
        void LibraryPrimaryAction()
        {
            // Outside the map picker this button starts a normal run. Inside it, nothing happens
            // until a chart is selected and loading has finished.
            if (app.Multi.Page != MultiPage.MapPicker) { app.StartRun(); return; }
            if (app.Selected == null || app.Busy || app.SelectionLoading) return;
            // Inside a lobby the add is asynchronous and its task is not awaited here. The other
            // branch queues locally with the current difficulty and settings.
            if (app.Multi.Lobby != null) { _ = AddSelectedLobbyMap(); return; }
            app.Multi.Host.queue.Add(RoomMap.From(app.Selected, app.Difficulty, app.Settings));
            ReturnToMulti();
        }
        async Task AddSelectedLobbyMap()
        {
            if (app.Multi.Busy) return;
            await app.Multi.AddLobbyMap(app.Selected, app.Difficulty, ModRules.From(app.Settings));
            // Leaves the picker only when the add succeeded. On failure the error is toasted and
            // the picker stays open.
            if (app.Multi.Error.Length == 0) ReturnToMulti(); else Toast(app.Multi.Error);
        }
        void DrawRoomBrowser()
        {
            // The left margin is 10% of the width but at least 44, and the right margin is fixed
            // at 44. For W=1920, m=192 and innerW=1684.
            float m = Mathf.Max(44, W * .1f), innerW = W - m - 44;
            Label(root, "MULTIPLAY  /  JOIN", 44, 86, W - 88, 58, 33);
            InputField search = Input(root, "ロビー名を検索", m, 156, innerW - 258, 48);
            search.name = "Room browser search";
            search.text = roomQuery;
            // Every keystroke stores the query and re-filters the list.
            search.onValueChanged.AddListener(v => { roomQuery = v; FillRooms(); });
            roomFilterButton = Button(root, RoomPasswordFilters[roomPasswordFilter] + "  ▾", W - 288, 156, 244, 48,
                () => RoomFilterMenu(RoomPasswordFilters, W - 288, 209), Panel, 16);
            roomFilterButton.name = "Room password filter button";
            // Rows are 106 units apart, and the content is never shorter than the viewport height
            // of H-368.
            roomsBody = ScrollArea(root, m, 228, innerW, H - 368, Mathf.Max(H - 368, app.Multi.Rooms.Count * 106));
            roomsBody.name = "Online room list";
            FillRooms();
            // Scrolling re-runs the visibility check so rows newly in view are observed.
            roomsBody.GetComponentInParent<ScrollRect>().onValueChanged.AddListener(_ => ObserveVisibleRooms());
            Button(root, "更新", W - 170, H - 68, 148, 50, () => app.Multi.Refresh(), Panel, 18).name = "Room browser refresh";
            FocusFirst(search);
        }
        void RoomFilterMenu(string[] labels, float x, float y)
        {
            Drop(popup);
            popup = Frame("Room password filter");
            // A transparent scrim below the 58-unit top area closes the menu on any outside click.
            Image scrim = Box(popup, 0, 58, W, H - 58, Color.clear);
            scrim.raycastTarget = true;
            scrim.gameObject.AddComponent<Button>().onClick.AddListener(() => Drop(popup));
            RectTransform menu = Box(popup, x, y, 244, 151, Panel).rectTransform;
            // Always builds exactly three entries, so labels must hold at least three strings.
            for (int i = 0; i < 3; i++)
            {
                int value = i;
                Button item = Button(menu, labels[i], 6, 6 + i * 47, 232, 43, () => {
                    // Stores the filter index, relabels the dropdown button, re-filters and
                    // returns focus to the button.
                    roomPasswordFilter = value; Drop(popup);
                    if (roomFilterButton) roomFilterButton.GetComponentInChildren<Text>().text = RoomPasswordFilters[value] + "  ▾";
                    FillRooms(); FocusFirst(roomFilterButton);
                }, Panel, 15);
                item.name = "Room password filter " + value;
                if (i == roomPasswordFilter) item.GetComponent<ButtonPressMotion>().selected = true;
            }
            FocusFirst(menu.GetComponentInChildren<Button>());
        }
        void FillRooms()
        {
            if (!roomsBody) return;
            // Saves the scroll offset and the focused object's name so both survive the rebuild.
            float scroll = roomsBody.anchoredPosition.y;
            GameObject current = EventSystem.current ? EventSystem.current.currentSelectedGameObject : null;
            string focus = current ? current.name : null;
            // Focus is restored afterwards only if it was inside the list before.
            bool focused = current && current.transform.IsChildOf(roomsBody);
            // Filter 0 shows every room, 1 only unlocked rooms and 2 only locked rooms. Null names
            // count as empty, and an empty query matches every room.
            var matched = app.Multi.Rooms.Where(r => (r.name ?? "").IndexOf(roomQuery, StringComparison.OrdinalIgnoreCase) >= 0
                && (roomPasswordFilter == 0 || r.locked == (roomPasswordFilter == 2))).ToArray();
            filteredRooms = matched;
            ObserveVisibleRooms();
            // Existing rows are keyed by room id. ToDictionary throws on a repeated key, so row
            // ids must be unique.
            var oldRows = roomsBody.GetComponentsInChildren<RoomBannerInteraction>().ToDictionary(r => r.roomId);
            foreach (RoomBannerInteraction old in oldRows.Values)
                if (!matched.Any(r => r.id == old.roomId)) { old.gameObject.SetActive(false); Destroy(old.gameObject); }
            // Non-row children, such as the empty-list message, are removed on every refill.
            foreach (Transform child in roomsBody) if (!child.GetComponent<RoomBannerInteraction>()) Destroy(child.gameObject);
            float rowWidth = roomsBody.rect.width;
            roomsBody.sizeDelta = new Vector2(rowWidth, Mathf.Max(H - 368, matched.Length * 106));
            // The message is chosen in order: loading, then offline, then no match for the query,
            // then no public rooms.
            if (matched.Length == 0) Label(roomsBody,
                app.Multi.Busy ? "公開中のロビーを取得しています"
                : !app.Multi.Service.Connected ? "オンラインに接続するとロビーが表示されます"
                : roomQuery.Length > 0 ? "一致するロビーはありません"
                : "公開中のロビーはありません", 20, (H - 368) / 2f - 25, rowWidth - 40, 50, 20, Muted, TextAnchor.MiddleCenter);
            for (int i = 0; i < matched.Length; i++)
            {
                RoomListing room = matched[i];
                string signature = RoomVisualSignature(room);
                // A row is reused only when its signature is unchanged and its width is within 0.1
                // of the target. A reused row is just moved to slot i and has its selection
                // refreshed.
                if (oldRows.TryGetValue(room.id, out RoomBannerInteraction existing) && existing.VisualSignature == signature
                    && Mathf.Abs(existing.transform.RT().rect.width - (rowWidth - 8)) < .1f)
                {
                    existing.transform.RT().anchoredPosition = new Vector2(0, -i * 106);
                    existing.SetSelected(selectedRoom == room.id);
                    continue;
                }
                // Otherwise the stale row is hidden and destroyed, and a new one is drawn at
                // i*106.
                if (existing) { existing.gameObject.SetActive(false); Destroy(existing.gameObject); }
                DrawRoomRow(room, i * 106, rowWidth - 8);
            }
            if (focused)
            {
                var rows = roomsBody.GetComponentsInChildren<Button>();
                // Looks for the previously focused button by name ("Online room <id>") and falls
                // back to the first row if that room is gone.
                FocusFirst(rows.FirstOrDefault(b => b.name == focus) ?? rows.FirstOrDefault());
            }
            // Clamps the saved scroll to the new content. For example, content 1060 with a
            // viewport of 712 allows offsets 0 to 348.
            roomsBody.anchoredPosition = new Vector2(0, Mathf.Clamp(scroll, 0, Mathf.Max(0, roomsBody.rect.height - (H - 368))));
        }
        /// <summary>
        /// Combines the JsonUtility form with the artwork and avatar paths. A change in any of
        /// these forces the row to be redrawn instead of reused.
        /// </summary>
        static string RoomVisualSignature(RoomListing room) => JsonUtility.ToJson(room) + "|"
            + room.artworkPath + "|" + room.hostAvatarPath + "|" + string.Join("|", room.avatarPaths ?? Array.Empty<string>());
        /// <summary>
        /// Fetches the latest listing with the same id and falls back to the captured snapshot when
        /// the room is no longer listed.
        /// </summary>
        RoomListing CurrentRoom(RoomListing room) => app.Multi.Rooms.FirstOrDefault(r => r.id == room.id) ?? room;
        void DrawRoomRow(RoomListing room, float y, float width)
        {
            RoomBannerInteraction interaction = null;
            // The click handler reads interaction, which is only assigned further down. The
            // null-conditional call ignores a click before that assignment.
            Button b = Button(roomsBody, "", 0, y, width, 98, () => interaction?.Click());
            b.name = "Online room " + room.id;
            // Disabled before Destroy so the press motion stops acting during the current frame.
            ButtonPressMotion movement = b.GetComponent<ButtonPressMotion>(); movement.enabled = false; Destroy(movement);
            NeonSurface surface = b.GetComponent<NeonSurface>(); surface.noGlow = true; surface.rhythmHover = false; surface.cornerRadius = 14;
            if (!string.IsNullOrEmpty(room.artworkPath)) AddCover(b.transform.RT(), room.artworkPath);
            Rect("Room text shade", b.transform, 0, 0, width, 98).gameObject.AddComponent<RoomBannerShade>().raycastTarget = false;
            NeonSurface outline = Rect("Room selection", b.transform, 0, 0, width, 98).gameObject.AddComponent<NeonSurface>();
            outline.outlineOnly = true; outline.cornerRadius = 14; outline.rhythmHover = true; outline.raycastTarget = false; outline.color = Color.clear;
            // A limit of 0 means unlimited, which is capped at 64 for the full check.
            bool full = room.members >= (room.limit == 0 ? 64 : room.limit);
            // Full takes precedence over playing, and playing over locked, for both the label and
            // its color.
            string availability = full ? "満員" : room.playing ? room.locked ? "プレイ中（パスワード付き）" : "プレイ中・参加可能"
                : room.locked ? "参加可能（パスワード付き）" : "参加可能";
            Color state = full ? new Color(.97f, .43f, .41f) : room.playing ? new Color(.31f, .77f, 1)
                : room.locked ? new Color(.97f, .76f, .10f) : new Color(.62f, .9f, .24f);
            // The badge width follows the chosen label: 106 for full or plain, 189 for locked, and
            // 148 for playing and open.
            RectTransform badge = Box(b.transform, 18, 9, full ? 106 : room.locked ? 189 : room.playing ? 148 : 106, 20, state).rectTransform; badge.name = "Room availability";
            Label(badge, availability, 5, 0, badge.rect.width - 10, 20, 11, new Color(.02f, .06f, .07f), TextAnchor.MiddleCenter);
            float w = Mathf.Min(width * .51f, 650);
            Label(b.transform, room.name, 19, 30, w - 30, 31, 22);
            Label(b.transform, room.playing ? "現在プレイ中  " + room.songTitle : "待機中", 20, 62, w - 116, 27, 14, Muted);
            // Rounds the average and shifts it to a zero-based index clamped to 0–7. For example,
            // 3.6 rounds to 4, giving index 3.
            Label(b.transform, "Avg ✪" + room.averageDifficulty.ToString("0.0"), w - 70, 63, 110, 27, 13,
                DifficultyColors[Mathf.Clamp(Mathf.RoundToInt(room.averageDifficulty) - 1, 0, 7)]);
            // The host box starts at 57% of the row. For a width of 1000, box=570 and boxW=410.
            float box = width * .57f, boxW = width - box - 20;
            RectTransform host = Box(b.transform, box, 29, boxW, 45, new Color(.17f, .15f, .2f, .9f)).rectTransform;
            Avatar(host, room.hostAvatarPath, 7, 6, 33);
            // Avatars appear only for rooms of five or fewer members, at most five of them, each
            // taking 29 units.
            int avatars = room.members <= 5 ? Mathf.Min(5, room.avatarPaths?.Length ?? 0) : 0;
            float visible = avatars * 29;
            // Reserves a narrower count label when the room has no limit.
            float count = room.limit == 0 ? 39 : 64;
            Label(host, room.hostName + " がホスト中", 47, 0, Mathf.Max(55, boxW - 58 - visible - count), 45, 13);
            // The count sits just left of the avatar strip, and the host name takes whatever width
            // remains, at least 55.
            Label(host, room.CountLabel, boxW - visible - count - 7, 0, count, 45, 13, align: TextAnchor.MiddleCenter);
            for (int i = 0; i < avatars; i++) Avatar(host, room.avatarPaths[i], boxW - visible + i * 29 - 5, 9, 27);
            if (room.locked) Symbol(b.transform, UiSymbol.Lock, width - 29, 7, 19).color = White;
            // Moves the outline last so it draws above the cover, shade and text.
            outline.rectTransform.SetAsLastSibling();
            interaction = b.gameObject.AddComponent<RoomBannerInteraction>();
            interaction.roomId = room.id; interaction.outline = outline; interaction.VisualSignature = RoomVisualSignature(room);
            // Selecting one row updates the highlight on every row in the list.
            interaction.select = () => {
                selectedRoom = room.id;
                foreach (RoomBannerInteraction row in roomsBody.GetComponentsInChildren<RoomBannerInteraction>())
                    row.SetSelected(row.roomId == selectedRoom);
            };
            // Joining reads the current listing at click time rather than the data the row was
            // drawn with.
            interaction.join = () => JoinRoomDialog(CurrentRoom(room));
            interaction.context = point => RoomJoinContext(room, point, b);
            interaction.SetSelected(selectedRoom == room.id);
            b.gameObject.AddComponent<RoomSubmit>().submit = () => JoinRoomDialog(CurrentRoom(room));
        }
        void RoomJoinContext(RoomListing room, Vector2 screenPoint, Button row)
        {
            Drop(popup);
            popup = Frame("Room join context menu");
            // Closing also refocuses the row for this room, found by its button name, if it still
            // exists.
            Action dismiss = () => { Drop(popup); Button restore = roomsBody ? Array.Find(roomsBody.GetComponentsInChildren<Button>(), b => b.name == "Online room " + room.id) : null; if (restore) FocusFirst(restore); };
            Image scrim = Box(popup, 0, 58, W, H - 58, Color.clear); scrim.name = "Room join context outside";
            scrim.raycastTarget = true; scrim.gameObject.AddComponent<Button>().onClick.AddListener(() => dismiss());
            // Converts screen pixels to canvas units. The y axis is flipped because this layout
            // measures y downward from the top.
            Vector2 local = screenPoint / canvas.scaleFactor;
            float menuW = 210, menuH = 58;
            float x = Mathf.Clamp(local.x + 4, 12, W - menuW - 12);
            // Keeps the menu fully on screen, 12 units from the sides and below the 64-unit top.
            float y = Mathf.Clamp(H - local.y + 4, 64, H - 58 - MapHeight);
            RectTransform menu = Box(popup, x, y, menuW, menuH, Panel).rectTransform;
            menu.name = "Room join context panel";
            menu.GetComponent<Graphic>().raycastTarget = true;
            Button join = Button(menu, "参加する", 6, 6, menuW - 12, 46, () => JoinRoomDialog(CurrentRoom(room)), Panel, 18);
            // Join is disabled while the service is busy.
            join.name = "Room context join"; join.interactable = !app.Multi.Busy;
            menu.gameObject.AddComponent<ModalFocusTrap>().close = () => dismiss();
            FocusFirst(join);
        }
        void JoinRoomDialog(RoomListing room)
        {
            Drop(popup);
            popup = Frame("Join room dialog");
            // Remembers the current focus so closing the dialog can return to it.
            GameObject previous = EventSystem.current ? EventSystem.current.currentSelectedGameObject : null;
            Image scrim = Box(popup, 0, 58, W, H - 58, new Color(0, 0, 0, .48f)); scrim.raycastTarget = true;
            // A locked room gets a password field, which makes the dialog 48 units taller (329
            // instead of 281).
            float dialogW = 472, dialogH = room.locked ? 329 : 281;
            RectTransform panel = Box(popup, (W - dialogW) / 2, (H - dialogH) / 2, dialogW, dialogH, Panel).rectTransform; panel.name = "Join room panel";
            panel.GetComponent<Graphic>().raycastTarget = true;
            Action dismiss = () => {
                // Closing cancels any connection still pending before the popup is dropped.
                if (app.Multi.ConnectionPending) app.Multi.CancelConnection();
                Drop(popup); if (previous && EventSystem.current) EventSystem.current.SetSelectedGameObject(previous);
            };
            scrim.gameObject.AddComponent<Button>().onClick.AddListener(() => dismiss());
            RoomDialogMotion motion = panel.gameObject.AddComponent<RoomDialogMotion>();
            Label(panel, room.name, 25, 19, dialogW - 50, 48, 25);
            InputField pass = null;
            if (room.locked) { pass = Input(panel, "パスワード", 25, 85, dialogW - 50, 48); pass.contentType = InputField.ContentType.Password; pass.characterLimit = 64; }
            Text error = Label(panel, "", 25, room.locked ? 143 : 77, dialogW - 50, 43, 14, new Color(1, .34f, .40f), TextAnchor.MiddleCenter); error.name = "Join connection status";
            ConnectionLoading.Attach(error, app.Multi);
            Button join = Button(panel, "ロビーに参加", 25, dialogH - 130, dialogW - 50, 52, null, Teal, 21); join.name = "Join room confirm";
            join.onClick.AddListener(async () => {
                // Ignores clicks while busy, and disables the button for the duration of the
                // attempt.
                if (app.Multi.Busy) return; join.interactable = false; error.text = "接続しています";
                await app.Multi.Enter(room, pass ? pass.text : "");
                // The dialog may have been closed during the await. A destroyed panel compares as
                // null, so the handler stops there.
                if (!panel) return;
                join.interactable = true; error.text = app.Multi.Error;
                // The panel shakes only when the error text mentions the password.
                if (app.Multi.Error.Contains("パスワード")) motion.Reject();
            });
            Button back = Button(panel, "戻る", 25, dialogH - 67, dialogW - 50, 42, () => dismiss(), Panel, 17);
            back.name = "Join connection back";
            panel.gameObject.AddComponent<ModalFocusTrap>().close = () => dismiss();
            // Focus starts in the password field when there is one, otherwise on the join button.
            FocusFirst(pass ? (Selectable)pass : join);
        }
        void Avatar(Transform parent, string path, float x, float y, float size)
        {
            RectTransform r = Rect("Rounded player avatar", parent, x, y, size, size);
            // The path is stored on RuntimeAvatar whether or not the image is available yet.
            r.gameObject.AddComponent<RuntimeAvatar>().path = path;
            Texture2D image = CoverArt.Get(path);
            // Shows the cached texture if CoverArt already has it. Otherwise a passive placeholder
            // with a sword icon is drawn, inset 22% and 20% and sized at 58%.
            if (image)
            {
                CoverImage cover = r.gameObject.AddComponent<CoverImage>();
                cover.artwork = image; cover.color = White;
                return;
            }
            NeonSurface fallback = r.gameObject.AddComponent<NeonSurface>();
            fallback.passive = true; fallback.raycastTarget = false;
            Symbol(r, UiSymbol.Sword, size * .22f, size * .2f, size * .58f).color = Mint;
        }
        SymbolGraphic Symbol(Transform p, UiSymbol symbol, float x, float y, float size)
        {
            // Icons are white and ignore raycasts by default. Callers can recolor the returned
            // graphic.
            SymbolGraphic icon = Rect(symbol + " icon", p, x, y, size, size).gameObject.AddComponent<SymbolGraphic>();
            icon.symbol = symbol; icon.color = White; icon.raycastTarget = false; return icon;
        }
    }
}
