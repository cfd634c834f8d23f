/*
 * Lays out the library's song list and builds the popup menus around it (map context menu, sort
 * picker, collection filter, collection manager) and the lobby header and start hint.
 * LayoutLibrary stacks the rows top to bottom with a running offset and eases each row's
 * expansion, indent, tint and brightness toward its target, so it is meant to run again and again
 * until the values settle. The menus rebuild their panels from scratch on every change: collection
 * dialogs call CollectionManager again to refresh themselves, and Library() to re-filter the list
 * through collectionId. LobbyStartHint returns the first message whose condition matches, so the
 * order of its checks decides priority. FillLobbyHeader clears the header and rebuilds it, and
 * sets lobbySettings again only for the host.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Epic.OnlineServices;
using Epic.OnlineServices.Lobby;
using Epic.OnlineServices.RTC;
using Key = UnityEngine.InputSystem.Key;
using Keyboard = UnityEngine.InputSystem.Keyboard;
using Mouse = UnityEngine.InputSystem.Mouse;
using Scene = UnityEngine.SceneManagement.Scene;
using SceneManager = UnityEngine.SceneManagement.SceneManager;
using Touch = UnityEngine.InputSystem.EnhancedTouch.Touch;

namespace HopSlash
{
    public partial class GameUI : MonoBehaviour
    {
        /// <summary>
        /// With immediate set, ease is 1 and every value snaps to its target. Otherwise ease = 1 -
        /// exp(-dt*13) gives smoothing that does not depend on frame rate: at 60 fps (dt ≈ .0167)
        /// it is about .195, so each frame covers about a fifth of the remaining distance. The
        /// variable at starts at 191 and advances past each row, and it becomes both the row's y
        /// and the total content height.
        /// </summary>
        void LayoutLibrary(bool immediate)
        {
            float viewport = libraryScroll.viewport.rect.height; float at = 191f;
            // With no rows, the content is reset to one viewport, scroll state is zeroed and
            // centerSelection is cleared, so no later frame tries to center a row that does not
            // exist.
            if (libraryRows.Count == 0) { libraryScroll.StopMovement(); songList.sizeDelta = new Vector2(libraryWidth, viewport); songList.anchoredPosition = Vector2.zero; songScroll = scrollVelocity = 0; centerSelection = false; return; }
            // focus is -1 when the selected song is not in the list (for example, filtered out).
            // In that case no row expands, centering is skipped and the sibling reorder raises
            // every row.
            int focus = libraryRows.FindIndex(r => r.song == app.LibrarySong);
            float ease = immediate ? 1 : 1 - Mathf.Exp(-Time.unscaledDeltaTime * 13f);
            foreach (var row in libraryRows)
            {
                bool expanded = row.song == app.LibrarySong;
                bool hasLevels = expanded;
                // Level buttons are only ensured for the expanded row, so collapsed rows can have
                // fewer levels and get a shorter height in the advance at the end of the loop.
                if (hasLevels) EnsureLevels(row);
                float targetExpansion = hasLevels ? 1f : 0f;
                row.expansion = Mathf.Lerp(row.expansion, targetExpansion, ease);
                // Snapping within .001 ends the endless approach of Lerp, so the exact comparisons
                // below (expansion > .002, == 1) eventually hold.
                if (Mathf.Abs(row.expansion - targetExpansion) < .001f) row.expansion = targetExpansion;
                // screenY is the row's distance from a point 42% down the viewport, clamped to
                // ±0.8 viewport. bulge is the gap between a straight line and a circle of radius
                // 1.18 viewport, which pushes rows right as they move away from the center.
                // Example: viewport 1000, screenY 800 gives sqrt(1180² - 800²) ≈ 867, so bulge ≈
                // 313 and targetX = min(libraryWidth*.25, 88 + 131).
                float screenY = Mathf.Clamp(at - songList.anchoredPosition.y + LevelPitch - viewport * .42f, -viewport * .8f, viewport * .8f);
                float bulgeRadius = viewport * 1.18f; float bulge = bulgeRadius - Mathf.Sqrt(Mathf.Max(0, bulgeRadius * bulgeRadius - screenY * screenY));
                float targetX = expanded ? 12f : Mathf.Min(libraryWidth * .25f, 88f + bulge * .42f);
                row.x = Mathf.Lerp(row.x, targetX, ease);
                row.y = at; row.card.anchoredPosition = new Vector2(row.x, -at);
                // Width shrinks as x grows, so the card's right edge stays fixed at libraryWidth +
                // MapHeight whatever the indent.
                row.card.sizeDelta = new Vector2(libraryWidth - row.x + MapHeight, MapHeight);
                row.outline.enabled = expanded || row.motion.HoverAmount > .001f;
                float frameAlpha = expanded ? 1 : row.motion.HoverAmount;
                Color frame = White; frame.a *= frameAlpha; row.outline.color = frame;
                // The vertices are marked dirty only when a value changed, which avoids a mesh
                // rebuild on every frame for idle rows.
                if (row.outline.press != row.surface.press || row.outline.hover != frameAlpha) { row.outline.press = row.surface.press; row.outline.hover = frameAlpha; row.outline.SetVerticesDirty(); }
                if (row.surface.overlayRim != expanded) { row.surface.overlayRim = expanded; row.surface.SetVerticesDirty(); }
                if (row.cover) if (row.cover.overlayRim != expanded || row.cover.press != row.surface.press) { row.cover.overlayRim = expanded; row.cover.press = row.surface.press; row.cover.SetVerticesDirty(); }
                row.surface.color = expanded ? new Color(.29f, .38f, .47f) : new Color(.105f, .14f, .19f);
                bool rowHovered = row.motion.Hovered; float colorMix = expanded ? .78f : rowHovered ? .68f : .48f;
                if (Mathf.Abs(row.surface.tintStrength - colorMix) > .001f) { row.surface.tintStrength = colorMix; row.surface.SetVerticesDirty(); }
                if (row.cover) { float targetCoverBrightness = expanded ? 1f : rowHovered ? .86f : .64f; float coverBrightness = Mathf.Lerp(row.cover.brightness, targetCoverBrightness, ease); if (Mathf.Abs(coverBrightness - row.cover.brightness) > .001f) { row.cover.brightness = coverBrightness; row.cover.SetVerticesDirty(); } }
                row.difficulties.anchoredPosition = new Vector2(0, -at - LevelStart);
                // The alpha stays 0 until expansion reaches about .14 and is full from about .86.
                // At expansion .5 it is .5.
                row.group.alpha = Mathf.Clamp01(row.expansion * 1.4f - .2f);
                // Interactivity follows the target state rather than the animated expansion, so a
                // collapsing row stops taking clicks at once.
                row.group.interactable = row.group.blocksRaycasts = hasLevels;
                row.difficulties.gameObject.SetActive(row.expansion > .002f);
                for (int level = 0; level < row.levels.Count; level++)
                {
                    Button button = row.levels[level]; bool selectedLevel = row.levelDifficulties[level] == app.Difficulty;
                    // The highlight target is 1 for the level matching app.Difficulty, .42 while
                    // hovered and 0 otherwise.
                    var panel = row.levelSurfaces[level]; float target = selectedLevel ? 1f : row.levelMotions[level].Hovered ? .42f : 0f;
                    float mix = Mathf.Lerp(panel.selected, target, ease); if (Mathf.Abs(mix - target) < .0005f) mix = target;
                    if (panel.selected != mix) { panel.selected = mix; panel.SetVerticesDirty(); }
                    // Level spacing is scaled by expansion, so the levels fold onto the row's y as
                    // it collapses. Each level gets its own bulge from the same circle as the
                    // rows.
                    float levelY = Mathf.Clamp(at + LevelStart + level * LevelPitch * row.expansion - songList.anchoredPosition.y + 20f - viewport * .42f, -viewport * .8f, viewport * .8f);
                    float levelBulge = bulgeRadius - Mathf.Sqrt(Mathf.Max(0, bulgeRadius * bulgeRadius - levelY * levelY));
                    var button_rect = (RectTransform)button.transform; float levelX = (selectedLevel ? LevelHeight : Mathf.Min(124, libraryWidth * .24f)) + levelBulge * (selectedLevel ? .15f : .42f);
                    // Only x is eased, from the button's current position. y is set directly from
                    // the expansion, which is already eased.
                    button_rect.anchoredPosition = new Vector2(Mathf.Lerp(button_rect.anchoredPosition.x, levelX, ease), -level * LevelPitch * row.expansion);
                    button_rect.sizeDelta = new Vector2(libraryWidth - button_rect.anchoredPosition.x + MapHeight, LevelHeight);
                }
                // A collapsed row advances 82 units. A fully expanded row advances LevelStart +
                // levels*LevelPitch + 6. In between, the two are blended by expansion.
                at += Mathf.Lerp(82, LevelStart, row.expansion) + row.expansion * (row.levels.Count * LevelPitch + 6f);
                // This adds an extra 13-unit gap after the row just above the focused one.
                if (libraryRows.IndexOf(row) == focus - 1) at += 13f;
            }
            // The draw order is changed only when focus changes. Rows above the focus are raised
            // top-down and rows below are raised bottom-up, so rows nearer the focus draw over
            // farther ones. The focused card and its difficulties go last and so end on top.
            if (paintedFocus != focus)
            {
                for (int i = 0; i < focus; i++) libraryRows[i].card.SetAsLastSibling();
                for (int i = libraryRows.Count - 1; i > focus; i--) libraryRows[i].card.SetAsLastSibling();
                if (focus >= 0) { libraryRows[focus].card.SetAsLastSibling(); libraryRows[focus].difficulties.SetAsLastSibling(); }
                paintedFocus = focus;
            }
            // The content is at least one viewport tall, plus half a viewport of slack after the
            // last row, so the last rows can still scroll to the middle.
            songList.sizeDelta = new Vector2(libraryWidth, Mathf.Max(viewport, at + viewport * .5f));
            if (centerSelection && focus >= 0)
            {
                // The selected level is found by button name. With no match, FindIndex returns -1,
                // and the Max(0, …) below falls back to the first level.
                var row = libraryRows[focus]; int selected = row.levels.FindIndex(b => b.name == "Difficulty " + app.Difficulty);
                // At expansion 0 this aims at the row itself (row.y + LevelPitch). At full
                // expansion it aims at the selected level's line.
                float expandedTarget = row.y + Mathf.Lerp(LevelPitch, LevelStart + Mathf.Max(0, selected) * LevelPitch + 20f, row.expansion);
                float desiredViewportY = Mathf.Lerp(viewport * .47f, 191f + (viewport - 191f) * .5f, row.expansion);
                float target = Mathf.Clamp(expandedTarget - desiredViewportY, 0, songList.sizeDelta.y - viewport);
                // scrollVelocity persists across frames for SmoothDamp and is zeroed wherever
                // scrolling is reset. Unscaled time keeps the centering running when timeScale is
                // 0.
                float distance = immediate ? target : Mathf.SmoothDamp(songList.anchoredPosition.y, target, ref scrollVelocity, .19f, float.PositiveInfinity, Time.unscaledDeltaTime);
                // StopMovement discards the ScrollRect's inertia so it does not fight the scripted
                // position.
                songList.anchoredPosition = new Vector2(0, distance); libraryScroll.StopMovement();
                // Centering ends only when loading has finished, the list is within .3 units of
                // the target and the row is fully expanded. After that, the user can scroll
                // freely.
                if (!app.SelectionLoading && Mathf.Abs(distance - target) < .3f && Mathf.Abs(row.expansion - 1f) < .002f) centerSelection = false;
            }
        }
        void MapContext(SongEntry entry)
        {
            // A full-width clear button below the top 58 units catches clicks outside the menu and
            // closes it.
            Drop(popup); popup = Frame("Map context menu");
            Box(popup, 0, 58, W, H - 58, Color.clear).gameObject.AddComponent<Button>().onClick.AddListener(() => Drop(popup));
            // The cursor is divided by scaleFactor to get canvas units, and y is flipped (H -
            // cursor.y) because screen y grows upward while this layout grows downward.
            Vector2 cursor = Mouse.current.position.ReadValue() / canvas.scaleFactor;
            float menuWidth = 283, menuHeight = 210, x = Mathf.Clamp(cursor.x, 15, W - menuWidth - 15), y = Mathf.Clamp(H - cursor.y, 65, H - menuHeight - 16);
            Box(popup, x, y, menuWidth, menuHeight, Panel);
            Label(popup, entry.title, x + 18, y + 8, menuWidth - 36, 29, 13, Muted, TextAnchor.MiddleLeft);
            Button(popup, "EDIT MAP", x + 10, y + 43, menuWidth - 20, 43, () => { Drop(popup); app.GoCreate(entry); }, Panel, 15);
            Button(popup, "COLLECTIONS", x + 10, y + 94, menuWidth - 20, 43, () => CollectionManager(entry), Panel, 15);
            // The click action is null, so deletion happens only through HoldToConfirm.
            var deleteButton = Button(popup, "DELETE", x + 10, y + 145, menuWidth - 20, 48, null, Panel, 15);
            var surface = deleteButton.GetComponent<NeonSurface>();
            // The accent is converted to linear space with .linear, while the label on the next
            // line uses the same color unconverted.
            surface.accent = new Color(1, 0.15f * .5f, 0.16f).linear; surface.noGlow = true;
            surface.rhythmPulse = surface.rhythmHover = false; deleteButton.GetComponentInChildren<Text>().color = new Color(1, 0.15f * .5f, 0.16f);
            deleteButton.gameObject.AddComponent<ModTooltip>().text = "長押しでマップと保存済みの音声を削除します（他のマップが使っている音声は残ります）";
            deleteButton.interactable = !app.Busy && !app.SelectionLoading;
            // ready re-checks busy and loading when the hold happens, because interactable was
            // only evaluated when the menu opened.
            var hold = deleteButton.gameObject.AddComponent<HoldToConfirm>(); hold.ready = () => !app.Busy && !app.SelectionLoading;
            hold.confirmed = () => { Drop(popup); app.DeleteMap(entry); };
            // Raising the toolbar keeps it drawn above this popup. The click-catcher also leaves
            // the toolbar's top strip uncovered.
            toolbar.SetAsLastSibling();
        }
        void SortMenu()
        {
            Modal("Sort maps", out var panel);
            Label(panel, "SORT MAPS", 32, 27, 650, 54, 29, White, TextAnchor.MiddleLeft);
            string[] labels = { "TITLE", "ARTIST", "DATE ADDED", "STARS" };
            for (int index = 0; index < labels.Length; index++)
            {
                // The loop index is copied so each button's closure captures its own option (0 =
                // TITLE … 3 = STARS) instead of the final index.
                int option = index;
                Button(panel, labels[index], 32, 110 + index * 70, 660, 55, () => ApplyLibrarySort(option, sortDescending), Panel, 18)
                    .GetComponent<ButtonPressMotion>().selected = index == librarySort;
            }
            // This toggles only the direction and keeps the current sort key.
            Button(panel, sortDescending ? "DESCENDING ↓" : "ASCENDING ↑", 32, 414, 660, 55, () => ApplyLibrarySort(librarySort, !sortDescending), Panel, 17);
            Button(panel, "CLOSE", 478, 535, 214, 55, () => Drop(popup), Panel, 17);
        }
        void ApplyLibrarySort(int sort, bool descending)
        {
            librarySort = sort; sortDescending = descending;
            // The first song in the new order is taken and selected after the rebuild, then
            // scrolled to. With an empty library it is null and nothing is chosen.
            var selected = OrderedLibrarySongs().FirstOrDefault();
            Drop(popup); Library(); sortSelectionAtTop = selected;
            if (selected != null) app.ChooseSong(selected);
            ScrollLibraryToTop();
        }
        void ScrollLibraryToTop()
        {
            // The null checks let this run before the library view exists. Clearing
            // centerSelection stops the layout from scrolling back to the selection.
            libraryScroll?.StopMovement();
            if (songList) songList.anchoredPosition = Vector2.zero;
            songScroll = scrollVelocity = 0; centerSelection = false;
        }
        void CollectionFilter()
        {
            Modal("Filter collections", out var panel);
            Label(panel, "COLLECTIONS", 32, 27, 650, 54, 29, White, TextAnchor.MiddleLeft);
            // Content height counts the ALL MAPS row plus each collection at 59 units, with a
            // minimum of 410.
            var viewport = ScrollArea(panel, 32, 102, 660, 410, Mathf.Max(410, (app.Collections.items.Count + 1) * 59));
            // An empty collectionId means no filter.
            Button(viewport, "ALL MAPS", 0, 0, 642, 50, () => { collectionId = ""; Drop(popup); Library(); }, Panel, 17)
                .GetComponent<ButtonPressMotion>().selected = collectionId == "";
            int row = 1;
            foreach (var collection in app.Collections.items.OrderBy(c => c.name))
            {
                var c = collection;
                // The count includes only songs in app.Songs whose id the collection lists, so ids
                // with no loaded song are not counted.
                Button(viewport, c.name + "   /   " + app.Songs.Count(s => c.songIds.Contains(s.id)), 0, row++ * 59, 642, 50, () => { collectionId = c.id; Drop(popup); Library(); }, Panel, 17)
                    .GetComponent<ButtonPressMotion>().selected = collectionId == c.id;
            }
            Button(panel, "MANAGE", 32, 535, 218, 55, () => CollectionManager(), Teal, 17);
            Button(panel, "CLOSE", 478, 535, 214, 55, () => Drop(popup), Panel, 17);
        }

        /// <summary>
        /// With song null the dialog manages collections and clicking a name applies it as a
        /// filter. With a song it toggles that song's membership, and the highlights show
        /// membership instead of the filter.
        /// </summary>
        void CollectionManager(SongEntry song = null)
        {
            Modal("Manage collections", out var panel);
            Label(panel, song == null ? "YOUR COLLECTIONS" : "ADD TO COLLECTIONS", 32, 25, 660, 49, 27, White, TextAnchor.MiddleLeft);
            Label(panel, song == null ? "曲は複数のコレクションに登録できます" : song.title, 34, 79, 655, 32, 14, Muted, TextAnchor.MiddleLeft);
            var name = Input(panel, "新しいコレクション名", 32, 128, 478, 49);
            Button(panel, "CREATE", 522, 128, 170, 49, () =>
            {
                // Create returns null when the name is rejected, and the toast asks for a
                // non-duplicate name. On success the dialog rebuilds to show the new entry.
                if (app.Collections.Create(name.text) == null) { Toast("重複しないコレクション名を入力してください"); return; }
                CollectionManager(song);
            }, Teal, 16);
            var viewport = ScrollArea(panel, 32, 201, 660, 306, Mathf.Max(306, app.Collections.items.Count * 69));
            int row = 0;
            foreach (var collection in app.Collections.items.OrderBy(c => c.name))
            {
                var c = collection; float y = row++ * 69;
                bool inCollection = song != null && c.songIds.Contains(song.id);
                var button = Button(viewport, c.name, 0, y, 419, 57, () =>
                {
                    if (song == null) { collectionId = c.id; Drop(popup); Library(); return; }
                    // The membership is toggled, then the whole dialog is rebuilt so the highlight
                    // reflects the new state.
                    app.Collections.SetMembership(c, song.id, !c.songIds.Contains(song.id)); CollectionManager(song);
                }, Panel, 16);
                button.GetComponent<ButtonPressMotion>().selected = song == null ? collectionId == c.id : inCollection;
                button.name = "Collection membership " + c.id;
                Button(viewport, "EDIT", 429, y, 88, 57, () => EditCollection(c, song), Panel, 12);
                Button(viewport, "DELETE", 527, y, 115, 57, () => DeleteCollection(c, song), new Color(.37f, .13f, .18f), 12);
            }
            // row stays 0 only when there are no collections, so the empty message shows.
            if (row == 0) Label(viewport, "まだコレクションはありません", 8, 33, 620, 50, 17, Muted, TextAnchor.MiddleLeft);
            // The library is rebuilt only when the Library screen is the current root, so filter
            // or membership changes appear there.
            Button(panel, "DONE", 478, 542, 214, 49, () => { Drop(popup); if (root && root.name == "Library") Library(); }, Teal, 17);
        }

        void EditCollection(MapCollection collection, SongEntry song)
        {
            Modal("Rename collection", out var panel);
            Label(panel, "RENAME COLLECTION", 32, 40, 660, 65, 28, White, TextAnchor.MiddleLeft);
            var name = Input(panel, "コレクション名", 32, 151, 660, 57);
            name.text = collection.name;
            // Cancel returns to the manager in the same mode, with or without a song.
            Button(panel, "CANCEL", 32, 535, 214, 55, () => CollectionManager(song), Panel, 17);
            Button(panel, "SAVE", 478, 535, 214, 55, () =>
            {
                // Rename returns false when the name is rejected, and the dialog stays open with a
                // toast.
                if (!app.Collections.Rename(collection, name.text)) { Toast("重複しないコレクション名を入力してください"); return; }
                CollectionManager(song);
            }, Teal, 17);
        }

        void DeleteCollection(MapCollection collection, SongEntry song)
        {
            Modal("Delete collection", out var panel);
            Label(panel, "DELETE COLLECTION", 32, 40, 660, 60, 28, White, TextAnchor.MiddleLeft);
            Label(panel, collection.name, 32, 140, 660, 75, 26, White, TextAnchor.MiddleLeft);
            Label(panel, "コレクションを削除します。曲とマップは残ります。", 32, 260, 660, 70, 17, Muted, TextAnchor.MiddleLeft);
            Button(panel, "CANCEL", 32, 535, 214, 55, () => CollectionManager(song), Panel, 17);
            Button(panel, "DELETE", 478, 535, 214, 55, () =>
            {
                app.Collections.Remove(collection);
                // An active filter on the deleted collection is reset to all maps, so collectionId
                // never points at a missing collection.
                if (collectionId == collection.id) collectionId = "";
                CollectionManager(song);
            }, new Color(.48f, .15f, .22f), 17);
        }

        string LobbyStartHint(LobbySnapshot lobby, bool hostPlay)
        {
            // Order matters: closed, busy and started states win over everything. Next, a ready
            // non-host player is told how to cancel ready even if the queue is empty.
            if (lobby.closed) return "ロビーは終了しています";
            if (app.Multi.Busy) return "処理が完了するまでお待ちください";
            if (lobby.startRequested) return "プレイ中です";
            if (!hostPlay && !app.Multi.Spectating && app.Multi.LocalReady) return "クリックすると準備完了を解除します";
            if (lobby.queue.Count == 0) return "マップを追加してください";
            if (app.Multi.Spectating && app.Multi.SpectatorSoloFallback)
            {
                // Reading queue[0] is safe here because an empty queue returned above.
                if (!app.Multi.HasMap(lobby.queue[0])) return "マップのダウンロードが終わると観戦できます";
                return "自分だけのロビーではAUTOプレイを観戦します";
            }
            if (!app.Multi.Spectating && !app.Multi.HasMap(lobby.queue[0])) return "マップのダウンロードが終わると準備完了にできます";
            if (hostPlay)
            {
                // The host cannot start when every member is spectating.
                if (!lobby.members.Any(m => !m.spectating)) return "プレイする参加者がいません";
                if (lobby.startMode == RoomStartMode.ReadyCheck && !lobby.CanHostStart) return "参加者が全員準備完了になると開始可能";
                if (app.Multi.Spectating) return "観戦したままホストとして開始できます";
            }
            else
            {
                if (app.Multi.Spectating) return "観戦中です。観戦を解除すると準備完了にできます";
                // In modes other than AllReady the host starts after players are ready. In
                // AllReady the game starts once everyone is ready.
                if (!app.Multi.LocalReady) return lobby.startMode != RoomStartMode.AllReady
                    ? "クリックして準備完了にすると、ホストが開始できます"
                    : "クリックして準備完了にすると、全員の準備が揃い次第開始します";
                return "クリックすると準備完了を解除します";
            }
            // This is reached only by a host with no blocking condition, and the text comes from
            // the multiplayer state.
            return app.Multi.StartHint;
        }

        void FillLobbyHeader(LobbySnapshot lobby)
        {
            // lobbySettings is cleared because the old button is destroyed with the header's
            // children. It is reassigned below only for the host.
            lobbySettings = null; ClearChildren(lobbyHeader); float width = lobbyHeader.rect.width;
            var header = Box(lobbyHeader, 0, 0, width, 98, Panel).rectTransform;
            var listing = app.Multi.Service.Current;
            // The artwork is the first queued map's image, falling back to the listing's image.
            string art = LobbyArtworkPath(lobby.queue.FirstOrDefault()) ?? (listing != null ? listing.artworkPath : null);
            if (!string.IsNullOrEmpty(art)) { var cover = AddCover(header, art); if (cover) cover.name = "Lobby header artwork"; }
            Rect("Lobby header shade", header, 0, 0, width, 98).gameObject.AddComponent<RoomBannerShade>().raycastTarget = false;
            bool locked = listing != null && listing.locked;
            var passwordBadge = Box(header, 13, 7, locked ? 185 : 105, 18, locked ? new Color(.97f, .76f, .1f) : new Color(.62f, .9f, .24f)).rectTransform;
            Label(passwordBadge, locked ? "参加可能（パスワード付き）" : "参加可能", 5, 0, passwordBadge.rect.width - 10, 20, 11, new Color(.02f, .06f, .07f), TextAnchor.MiddleCenter);
            float textWidth = width * .54f;
            var title = Label(header, lobby.name, 14, 32, textWidth - 26, 36, 21, White, TextAnchor.MiddleLeft);
            title.name = "Lobby room name";
            title.verticalOverflow = VerticalWrapMode.Overflow;
            LobbySingleLine(title, lobby.name);
            var subtitle = Label(header, lobby.startRequested ? "開始確認済み  " + lobby.queue.FirstOrDefault()?.title : "待機中", 14, 70, textWidth - 133, 20, 12, Muted, TextAnchor.MiddleLeft);
            LobbySingleLine(subtitle, subtitle.text);
            // Difficulties are shown 1-based (+1). Example: queued difficulties 2 and 3 average
            // 3.5; Mathf.RoundToInt rounds to even, giving 4, so color index 3, clamped to 0–7.
            float averageDifficulty = lobby.queue.Count > 0 ? (float)lobby.queue.Average(m => m.difficulty + 1) : 0;
            Label(header, "Avg ✪" + averageDifficulty.ToString("0.0"), textWidth - 119, 70, 105, 20, 11,
                DifficultyColors[Mathf.Clamp(Mathf.RoundToInt(averageDifficulty) - 1, 0, 7)], TextAnchor.MiddleRight);
            var host = lobby.members.FirstOrDefault(m => m.id == lobby.ownerId);
            float metaX = textWidth + 8, metaWidth = width - metaX - 14;
            var hostPill = Rect("Lobby host information", header, metaX, 30, metaWidth, 38);
            var roundedHost = hostPill.gameObject.AddComponent<LobbyRoundedGraphic>(); roundedHost.radius = 10;
            roundedHost.color = new Color(.025f, .05f, .075f, .88f); roundedHost.raycastTarget = false;
            Avatar(hostPill, host?.avatarPath ?? listing?.hostAvatarPath, 6, 5, 28);
            hostPill.GetChild(hostPill.childCount - 1).name = "Lobby host avatar";
            // The width budget leaves room for the avatar (44), the count area (78) and a 31-unit
            // margin.
            var hostLabel = Label(hostPill, (host?.name ?? listing?.hostName ?? "") + " がホスト中", 44, 0, metaWidth - 44 - 78 - 31, 38, 12, White, TextAnchor.MiddleLeft);
            hostLabel.name = "Lobby hosting player name";
            // The label shrinks to its text width plus 4, capped at its budget, so the participant
            // avatars start right after the name.
            float hostLabelWidth = Mathf.Min(Mathf.Ceil(hostLabel.preferredWidth) + 4, hostLabel.rectTransform.rect.width);
            hostLabel.rectTransform.sizeDelta = new Vector2(hostLabelWidth, 38);
            LobbySingleLine(hostLabel, host?.name ?? listing?.hostName ?? "", " がホスト中");
            hostLabel.raycastTarget = true; var hostTip = hostLabel.gameObject.AddComponent<ModTooltip>();
            hostTip.text = (host?.name ?? listing?.hostName) + " がホスト中";
            float avatarX = 44 + hostLabelWidth + 5;
            float availableAvatarWidth = metaWidth - 78 - avatarX - 4, avatarSpacing = 27;
            // The other members are ordered by Japanese culture name, then by ordinal id, so equal
            // names keep a stable order.
            var others = lobby.members.Where(m => m.id != lobby.ownerId).OrderBy(m => m.name, StringComparer.Create(CultureInfo.GetCultureInfo("ja-JP"), false)).ThenBy(m => m.id, StringComparer.Ordinal).ToArray();
            // Each avatar takes a 27-unit step but is only 24 wide, so the +3 lets the last one
            // fit. Example: 100 available gives floor(103/27) = 3 avatars using 78 units; a fourth
            // would need 105.
            int avatarColumns = Mathf.Min(others.Length, Mathf.Max(0, Mathf.FloorToInt((availableAvatarWidth + 3) / avatarSpacing)));
            for (int i = 0; i < avatarColumns; i++)
            {
                Avatar(hostPill, others[i].avatarPath, avatarX + i * avatarSpacing, 7, 24);
                hostPill.GetChild(hostPill.childCount - 1).name = "Lobby header participant avatar " + others[i].id;
            }
            var hostPeople = Rect("Lobby members icon", hostPill, metaWidth - 78, 10, 16, 18);
            Graphic personIcon = hostPeople.gameObject.AddComponent<LobbyPersonGraphic>(); personIcon.color = White; personIcon.raycastTarget = false;
            // "members / limit" is shown only when the listing has a positive limit.
            var hostCount = Label(hostPill, listing != null && listing.limit > 0 ? lobby.members.Count + " / " + listing.limit : lobby.members.Count.ToString(), metaWidth - 58, 0, 54, 38, 12, White, TextAnchor.MiddleRight);
            hostCount.name = "Lobby header participant count";
            PositionLobbyCountIcon(hostCount, hostPeople, 16, 5);
            if (locked) Symbol(header, UiSymbol.Lock, width - 25, 7, 17).color = White;
            if (app.Multi.IsHost)
            {
                lobbySettings = Button(header, "設定", width - 82, 70, 68, 22, OpenLobbySettings, Panel, 11);
                lobbySettings.name = "Lobby settings";
                // Settings are usable only while idle, open, not started and without a running
                // match.
                lobbySettings.interactable = !app.Multi.Busy && !lobby.closed && !lobby.startRequested && lobby.match == null;
            }
        }
    }
}
