/*
 * Builds the multiplayer lobby's member list, map queue and chat panels from a LobbySnapshot. Each
 * panel's children are rebuilt on every fill while its scroll offset is kept, and keyboard focus
 * inside the panel moves to the rebuilt control with the same name. Rows sit at fixed pitches: 52
 * units for members, and 62 for queue maps after a 27-unit header. Content height never drops
 * below the viewport height, so the saved offset can always be clamped into range. The host gets a
 * kick menu for each non-host member, and it stores target, room, prior selection and member
 * scroll in fields that CloseLobbyKickMenu restores and then clears.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Epic.OnlineServices;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace HopSlash {
    public partial class GameUI {
        /// <summary>
        /// Scroll offset, width and the selected object's name are read before ClearChildren, so
        /// they describe the old rows. Focus is matched by name afterwards, and because each row
        /// name embeds the member id, a member's row regains focus after the rebuild.
        /// </summary>
        void FillLobbyMembers(LobbySnapshot lobby) {
            float panelY = lobbyMembers.anchoredPosition.y;
            float panelWidth = lobbyMembers.rect.width;
            var selected = EventSystem.current ? EventSystem.current.currentSelectedGameObject : null;
            string selectedName = selected ? selected.name : null;
            bool participantFocused = selected && selected.transform.IsChildOf(lobbyMembers);
            ClearChildren(lobbyMembers);
            LobbyMember[] members = lobby.SortedMembers.ToArray();
            // Content is at least one viewport tall. For example, 3 members need 156 units, and if
            // lobbyMembersHeight is larger the panel keeps that height.
            lobbyMembers.sizeDelta = new Vector2(panelWidth, Mathf.Max(lobbyMembersHeight, members.Length * 52f));
            for (int n = 0; n < members.Length; n++) {
                LobbyMember m = members[n];
                // Rows are 46 tall on a 52 pitch, leaving a 6-unit gap, so the third row (n = 2)
                // starts at y 104.
                float y = n * 52f;
                bool host = m.id == lobby.ownerId;
                var rowRect = Rect("Lobby participant " + m.id, lobbyMembers, 1f, y, panelWidth - 2f, 46f);
                var row = rowRect.gameObject.AddComponent<LobbyParticipantBanner>();
                row.color = new Color(.030f, .075f, .105f, .4f);
                if (host) {
                    var crownRect = Rect("Host crown", rowRect, 5f, 14f, 19f, 19f);
                    var crown = crownRect.gameObject.AddComponent<LobbyCrownGraphic>();
                    crown.color = Gold;
                    crown.raycastTarget = false;
                }
                Avatar(rowRect, m.avatarPath, 30, 6f, 34f);
                // The local user's own name is tinted Mint and every other name White.
                var name = Label(rowRect, m.name, 74, 2, panelWidth - 84, 24, 16, m.id == app.Multi.LocalUserId ? Mint : White, TextAnchor.MiddleLeft);
                name.name = "Lobby participant name " + m.id;
                LobbySingleLine(name, m.name);
                rowRect.gameObject.AddComponent<ModTooltip>().text = m.name;
                var status = Label(rowRect, LobbyActivityCaption(m), 75, 26, panelWidth - 85, 17,
                    10, LobbyActivityColor(m), TextAnchor.MiddleLeft);
                status.name = "Lobby participant status " + m.id;
                // The context menu is attached only when the local user hosts and the row is not
                // the owner. memberId is copied so the lambda opens the menu for this row's
                // member.
                if (app.Multi.IsHost && !host) {
                    var focusRect = Rect("Lobby participant keyboard focus", rowRect, 0f, 13f, 2f, 20f);
                    var focusMark = focusRect.gameObject.AddComponent<Image>();
                    focusMark.color = Gold;
                    focusMark.raycastTarget = false;
                    // The gold marker starts hidden and is handed to the context component
                    // together with the row graphic.
                    focusMark.enabled = false;
                    var context = rowRect.gameObject.AddComponent<LobbyParticipantContext>();
                    context.focusMarker = focusMark;
                    context.targetGraphic = row;
                    context.transition = Selectable.Transition.None;
                    string memberId = m.id;
                    context.open = point => ShowLobbyKickMenu(memberId, point);
                }
            }
            // Clamps the old offset into [0, content height − viewport]. For example, 10 members
            // give 520 units; with a 300-unit viewport, an old offset of 400 becomes 220.
            lobbyMembers.anchoredPosition = new Vector2(0,
                Mathf.Clamp(panelY, 0f, lobbyMembers.rect.height - lobbyMembersHeight));
            if (participantFocused) {
                var replacement = lobbyMembers.GetComponentsInChildren<Selectable>()
                    .FirstOrDefault(c => c.name == selectedName);
                // If no rebuilt selectable has the old name, for example because the member left,
                // focus falls back to lobbyAdd.
                FocusFirst(replacement ? replacement : lobbyAdd);
            }
        }

        /// <summary>
        /// Away, MapSelection and MapCreation each have their own caption. Any other activity
        /// checks spectating before ready, so a member who is both spectating and ready shows the
        /// spectating caption.
        /// </summary>
        internal static string LobbyActivityCaption(LobbyMember member) {
            switch (member.activity) {
                case LobbyActivity.Away: return "離席中";
                case LobbyActivity.MapSelection: return "マップ選択中";
                case LobbyActivity.MapCreation: return "マップ作成画面";
                default:
                    return member.spectating ? "観戦中" : member.ready ? "準備完了" : "待機中";
            }
        }

        /// <summary>
        /// Away is orange. Gold and GoodColor apply only while the activity is Playing, so a ready
        /// member in any other activity is shown Muted.
        /// </summary>
        internal static Color LobbyActivityColor(LobbyMember member) {
            if (member.activity == LobbyActivity.Away) return new Color(1f, .57f, .2f);
            return member.activity == LobbyActivity.Playing && member.spectating ? Gold
                : member.activity == LobbyActivity.Playing && member.ready ? GoodColor : Muted;
        }

        /// <summary>
        /// Follows the same rebuild, clamp and refocus steps as the member list.
        /// lobbyDownloadLabels is emptied here because DrawLobbyMap registers labels again only for
        /// rows that are still downloading.
        /// </summary>
        void FillLobbyQueue(LobbySnapshot lobby) {
            float panelY = lobbyQueue.anchoredPosition.y;
            float panelWidth = lobbyQueue.rect.width;
            var selected = EventSystem.current ? EventSystem.current.currentSelectedGameObject : null;
            string focused = selected ? selected.name : null;
            bool queueFocused = selected && selected.transform.IsChildOf(lobbyQueue);
            ClearChildren(lobbyQueue);
            lobbyDownloadLabels.Clear();
            // An empty queue uses one viewport height. Otherwise the height is the 27-unit header
            // plus 62 per map, so 4 maps need 275 units.
            float contentHeight = lobby.queue.Count == 0 ? lobbyQueueHeight : 27 + lobby.queue.Count * 62;
            lobbyQueue.sizeDelta = new Vector2(panelWidth,
                Mathf.Max(lobbyQueueHeight, contentHeight));
            Label(lobbyQueue, "UP NEXT", 5, 0, panelWidth - 10, 20, 12, Mint, TextAnchor.MiddleLeft);
            if (lobby.queue.Count == 0) {
                Label(lobbyQueue, "ADD MAP からマップを追加してください", 10, 42,
                    panelWidth - 20, 67, 15, Muted, TextAnchor.MiddleCenter);
            }
            for (int n = 0; n < lobby.queue.Count; n++) {
                // Only the first queue entry is drawn as up next.
                DrawLobbyMap(lobby.queue[n], 27 + n * 62, panelWidth, n == 0);
            }
            lobbyQueue.anchoredPosition = new Vector2(0,
                Mathf.Clamp(panelY, 0f, lobbyQueue.rect.height - lobbyQueueHeight));
            if (queueFocused) {
                var buttons = lobbyQueue.GetComponentsInChildren<Button>();
                // If no rebuilt button carries the previously focused name, focus falls back to
                // lobbyAdd.
                FocusFirst(buttons.FirstOrDefault(b => b.name == focused) ?? lobbyAdd);
            }
        }

        /// <summary>
        /// Each row pairs a 28-wide download button at x 0 with a content card starting at x 35 and
        /// filling the remaining width.
        /// </summary>
        void DrawLobbyMap(RoomMap map, float y, float width, bool upNext) {
            bool have = app.Multi.HasMap(map);
            bool downloading = app.Multi.Downloads.TryGetValue(map.id, out float progress);
            // The caption is a check mark when the map is owned and the rounded percentage while
            // it downloads (progress 0.437 shows "44%"). Otherwise it is empty and a glyph is
            // drawn instead.
            var action = Button(lobbyQueue, have ? "✓" :
                    downloading ? Mathf.RoundToInt(progress * 100) + "%" : "",
                0, y + 10, 28, 36, () => app.Multi.DownloadLobbyMap(map),
                Panel, have ? 15 : 11);
            action.name = "Lobby download map " + map.id;
            if (downloading) {
                // The live progress Text is kept under the map id. The dictionary is emptied on
                // every queue fill, so it only refers to current rows.
                lobbyDownloadLabels[map.id] = action.GetComponentInChildren<Text>();
            }
            // Downloaded and active-download states use plain text only.
            if (!have && !downloading) {
                var iconRect = Rect("Lobby map download glyph " + map.id,
                    action.transform, 5f, 7f, 18f, 22f);
                var icon = iconRect.gameObject.AddComponent<LobbyDownloadGraphic>();
                icon.color = White;
                icon.raycastTarget = false;
            }
            // The button can be pressed only when the map is neither owned nor already
            // downloading.
            action.interactable = !have && !downloading;
            action.gameObject.AddComponent<ModTooltip>().text = have ? "ダウンロード済み" :
                downloading ? "ダウンロード中" : "マップをダウンロード";
            var content = Rect("Lobby map " + map.id, lobbyQueue, 35f, y, width - 35f, 56f);
            float itemWidth = width - 35f;
            var contentBackdrop = content.gameObject.AddComponent<LobbyRoundedGraphic>();
            contentBackdrop.radius = 6f;
            contentBackdrop.color = new Color(.055f, .095f, .14f);
            contentBackdrop.raycastTarget = true;
            string artworkPath = LobbyArtworkPath(map);
            if (!string.IsNullOrEmpty(artworkPath)) {
                var cover = Rect("Lobby map artwork background " + map.id,
                    content, 0f, 0f, itemWidth, 56f);
                // Moving the cover to the first sibling draws it beneath the card's other
                // children. The 0.7-alpha shade is added after it and darkens it so the text stays
                // readable.
                cover.SetAsFirstSibling();
                var coverImage = cover.gameObject.AddComponent<LobbyMapCoverImage>();
                coverImage.artwork = CoverArt.Get(artworkPath);
                coverImage.color = White;
                // The cover image renders only when CoverArt returned a texture; the Unity object
                // converts to false when it is missing.
                coverImage.enabled = coverImage.artwork;
                var shade = Rect("Lobby map artwork shade " + map.id,
                    content, 0f, 0f, itemWidth, 56f).gameObject.AddComponent<LobbyRoundedGraphic>();
                shade.radius = 6f;
                shade.color = new Color(.018f, .028f, .044f, .7f);
                shade.raycastTarget = false;
            }
            var thumb = Rect("Lobby map thumbnail " + map.id, content, 0f, 0f,
                56f * 4f / 3f, 56f);
            var coverArt = CoverArt.Get(artworkPath);
            var thumbImage = thumb.gameObject.AddComponent<LobbyRoundedGraphic>();
            thumbImage.radius = 6f;
            thumbImage.leftOnly = true;
            thumbImage.artwork = coverArt;
            // Without artwork, the thumbnail gets a dark fill and a muted sword symbol as a
            // placeholder.
            thumbImage.color = coverArt ? White : new Color(.075f, .13f, .18f);
            thumbImage.raycastTarget = false;
            if (!coverArt) Symbol(thumb, UiSymbol.Sword, 25, 16, 25).color = Muted;
            bool addedByMe = map.addedById == app.Multi.LocalUserId;
            // Difficulty is clamped to 0..7 so it can index DifficultyColors, and it is displayed
            // 1-based: a stored 9 shows as "8".
            int level = Mathf.Clamp(map.difficulty, 0, 7);
            float difficultyX = 56f * 4f / 3f + 3f;
            float difficultyWidth = 32f;
            // The difficulty column starts about 77.67 across, and text starts about 112.67. When
            // the map is the local user's, 40 units are reserved on the right for the edit button
            // instead of 10.
            float textX = difficultyX + difficultyWidth + 3f;
            float actionSpace = addedByMe ? 40f : 10f;
            float textWidth = Mathf.Max(30f, itemWidth - textX - actionSpace);
            var difficulty = Label(content, (level + 1).ToString(), difficultyX, 0f,
                difficultyWidth, 56f, 29, DifficultyColors[level], TextAnchor.MiddleCenter);
            difficulty.font = Resources.Load<Font>("Fonts/BalooBhai2-Medium") ?? displayFont;
            int mods = ModRules.All.Count(flag => ModRules.Has(map.mods, flag));
            float badgeWidth = 0f;
            float durationWidth = map.duration > 0 ? 40 : 0;
            float durationGap = durationWidth > 0 ? 8 : 0;
            float columnRight = textX + textWidth - durationWidth - durationGap;
            if (mods > 0) {
                // The native width is 18 per badge plus 5 between badges, so 3 mods give 64. The
                // scale only ever shrinks: with textWidth 100 and a 48-unit duration slot,
                // 100−48−38 = 14 rises to the floor of 18, giving a scale of 18/64 ≈ 0.28.
                float nativeWidth = mods * 18 + (mods - 1) * 5;
                float badgeScale = Mathf.Min(1f,
                    Mathf.Max(18f, textWidth - durationWidth - durationGap - 38f) / nativeWidth);
                badgeWidth = nativeWidth * badgeScale;
                var badges = Rect("Lobby map MODS " + map.id, content,
                    columnRight - badgeWidth,
                    (56f - 18 * badgeScale) * .5f, nativeWidth, 18f);
                badges.localScale = Vector3.one * badgeScale;
                ModBadges(badges, map.mods, 0f, 0f, nativeWidth, 18f, false, false);
            }
            // The title takes what remains after the duration, the badges and an 8-unit gap before
            // the badges, but never less than 25.
            float titleWidth = Mathf.Max(25, textWidth - durationWidth - durationGap
                - badgeWidth - (mods > 0 ? 8 : 0));
            var title = Label(content, map.title, textX, 4, titleWidth,
                27, 16, White, TextAnchor.MiddleLeft);
            title.name = "Lobby map title " + map.id;
            LobbySingleLine(title, map.title);
            if (durationWidth > 0) {
                Label(content, FormatTime(map.duration), textX + textWidth - durationWidth, 0,
                    durationWidth, 56f, 11, Muted, TextAnchor.MiddleRight).name =
                    "Lobby map duration " + map.id;
            }
            var author = Label(content, "Added by " + map.addedByName,
                textX, 32, titleWidth, 19, 11, Muted, TextAnchor.MiddleLeft);
            author.name = "Lobby map adder " + map.id;
            LobbySingleLine(author, "Added by " + map.addedByName);
            content.gameObject.AddComponent<ModTooltip>().text = map.title + " / Added by " + map.addedByName;
            // The edit button appears only on maps the local user added. It is disabled while the
            // lobby is busy or a start has been requested.
            if (addedByMe) {
                var edit = Button(content, "", itemWidth - 35, 12, 29, 32,
                    () => EditLobbyMapDialog(map), Panel, 12);
                edit.name = "Lobby edit map " + map.id;
                Symbol(edit.transform, UiSymbol.Create, 7, 8, 16).color = White;
                edit.interactable = !app.Multi.Busy
                    && !(app.Multi.Lobby?.startRequested ?? false);
            }
            // Every card gets an outline. The up-next card's outline is fully visible and pulses;
            // the others start hidden and get a hover component that holds their outline.
            var contentOutline = Rect(upNext ? "Lobby up next rainbow outline"
                : "Lobby queue rainbow outline " + map.id, content, 0f, 0f, itemWidth, 56f)
                .gameObject.AddComponent<LobbyNextOutlineGraphic>();
            contentOutline.radius = 6f;
            // Outline animation is turned off when reduced motion is enabled in settings.
            contentOutline.animate = !app.Settings.reducedMotion;
            contentOutline.rhythmPulse = upNext;
            contentOutline.Visibility = upNext ? 1f : 0f;
            contentOutline.raycastTarget = false;
            if (!upNext) {
                content.gameObject.AddComponent<LobbyQueueOutlineHover>().outline = contentOutline;
            }
        }

        /// <summary>
        /// Prefers the image of a matching local song when CoverArt can load it, then the map's own
        /// artwork path. Otherwise it returns null, which callers test with IsNullOrEmpty.
        /// </summary>
        string LobbyArtworkPath(RoomMap map) {
            if (map == null) return null;
            var local = LobbyMapTransfer.FindLocalSource(map, app.Songs, false);
            if (local != null && CoverArt.Get(local.imagePath)) return local.imagePath;
            return CoverArt.Get(map.artworkPath) ? map.artworkPath : null;
        }

        /// <summary>
        /// Places the icon a gap to the left of text that ends at the count rect's right edge.
        /// Drawn width is capped at the rect width. For example, count x 100, width 40, text 24,
        /// gap 4 and icon 16 give 100+40−24−4−16 = 96.
        /// </summary>
        static void PositionLobbyCountIcon(Text count, RectTransform icon,
            float iconWidth, float gap) {
            float drawnCountWidth = Mathf.Min(count.preferredWidth,
                count.rectTransform.rect.width);
            var position = icon.anchoredPosition;
            position.x = count.rectTransform.anchoredPosition.x
                + count.rectTransform.rect.width - drawnCountWidth - gap - iconWidth;
            icon.anchoredPosition = position;
        }

        /// <summary>
        /// Overflow mode makes preferredWidth measure one unwrapped line. If text plus suffix is
        /// too wide, a binary search finds the longest prefix, counted in text elements, that fits
        /// with an ellipsis and the suffix. Counting whole elements keeps surrogate pairs and
        /// combining marks from being split.
        /// </summary>
        void LobbySingleLine(Text label, string text, string suffix = "") {
            if (text == null) text = "";
            label.resizeTextForBestFit = false;
            label.horizontalOverflow = HorizontalWrapMode.Overflow;
            label.text = text + suffix;
            float width = label.rectTransform.rect.width;
            if (label.preferredWidth <= width) return;
            var elements = StringInfo.ParseCombiningCharacters(text);
            int low = 0, high = elements.Length;
            while (low < high) {
                // The upper midpoint guarantees progress when low = count. For example, low 0 and
                // high 5 try a count of 3, and a lower midpoint could repeat the same count
                // forever.
                int count = (low + high + 1) / 2;
                // elements[count] is the start index of element number count, which is the end of
                // a prefix holding count elements.
                int end = count == elements.Length ? text.Length : elements[count];
                label.text = text.Substring(0, end) + "…" + suffix;
                if (label.preferredWidth <= width) low = count;
                else high = count - 1;
            }
            // When even one element does not fit, low stays 0 and only the ellipsis and suffix
            // remain.
            int finalEnd = low == elements.Length ? text.Length : elements[low];
            label.text = text.Substring(0, finalEnd) + "…" + suffix;
        }

        /// <summary>
        /// A kick is allowed only in an open lobby with the expected room id, by the host, against
        /// a non-owner who is still listed. It is checked both when the menu opens and again at
        /// click time.
        /// </summary>
        bool CanKickLobbyMember(string memberId, string roomId) {
            var lobby = app.Multi.Lobby;
            return lobby != null && !lobby.closed && lobby.roomId == roomId
                && app.Multi.IsHost && memberId != lobby.ownerId
                && lobby.members.Any(m => m.id == memberId);
        }

        void ShowLobbyKickMenu(string memberId, Vector2 screenPoint) {
            var lobby = app.Multi.Lobby;
            if (lobby == null || !CanKickLobbyMember(memberId, lobby.roomId)) return;
            // Any earlier kick menu is closed first so its saved focus and scroll are restored
            // before the new menu records its own.
            CloseLobbyKickMenu();
            Drop(popup);
            lobbyKickTarget = memberId;
            lobbyKickRoom = lobby.roomId;
            lobbyKickPrevious = EventSystem.current ? EventSystem.current.currentSelectedGameObject : null;
            lobbyKickFocusName = lobbyKickPrevious ? lobbyKickPrevious.name : null;
            lobbyKickScroll = lobbyMembers ? lobbyMembers.anchoredPosition.y : 0f;
            popup = Frame("Lobby kick menu");
            popup.gameObject.AddComponent<LobbyContextLifetime>().closed = CloseLobbyKickMenu;
            // A clear, raycast-receiving box behind the panel closes the menu when a click lands
            // outside it.
            var outside = Box(popup, 0, 58, W, H - 58, Color.clear);
            outside.name = "Lobby kick outside";
            outside.raycastTarget = true;
            outside.gameObject.AddComponent<Button>().onClick.AddListener(CloseLobbyKickMenu);
            // Screen points are converted to canvas units, so (900, 300) at scale factor 1.5
            // becomes (600, 200).
            Vector2 point = screenPoint / canvas.scaleFactor;
            float panelWidth = 180f;
            float panelHeight = 54;
            float panelX = Mathf.Clamp(point.x + 4f, 12f, W - panelWidth - 12f);
            // Screen y counts up from the bottom, so it is flipped into this layout's top-down
            // offset, nudged by 4 units, then clamped to keep the panel on screen.
            float panelY = Mathf.Clamp(H - point.y + 4f, 64f, H - 54f - MapHeight);
            var box = Box(popup, panelX, panelY, panelWidth, panelHeight, Panel);
            box.name = "Lobby kick panel";
            lobbyKickPanel = box.rectTransform;
            box.GetComponent<Graphic>().raycastTarget = true;
            var kick = Button(lobbyKickPanel, "KICK", 5f, 5f,
                panelWidth - 10f, panelHeight - 10f, null, Panel, 14);
            kick.name = "Lobby KICK";
            kick.GetComponent<NeonSurface>().accent = new Color(1f, .075f, .16f).linear;
            kick.GetComponentInChildren<Text>().color = new Color(1f, .32f, .37f);
            kick.interactable = !app.Multi.Busy;
            kick.onClick.AddListener(async () => {
                // The lobby can change while the menu is open, so busy state and eligibility are
                // checked again. The check uses the room recorded when the menu opened, so a kick
                // in a different room is refused.
                if (app.Multi.Busy) return;
                if (!CanKickLobbyMember(memberId, lobbyKickRoom)) {
                    CloseLobbyKickMenu();
                    Toast("この参加者はロビーにいません");
                    return;
                }
                // The button is disabled before awaiting so a second click cannot send a duplicate
                // kick.
                kick.interactable = false;
                await app.Multi.KickLobbyMember(memberId);
                if (app.Multi.Error.Length > 0) Toast(app.Multi.Error);
                CloseLobbyKickMenu();
            });
            box.gameObject.AddComponent<ModalFocusTrap>().close = CloseLobbyKickMenu;
            FocusFirst(kick);
            // The toast layer is raised to the last sibling so toasts draw above the new menu.
            if (toastRoot) toastRoot.SetAsLastSibling();
        }

        /// <summary>
        /// The guard returns early when no menu is open, so repeated close requests do nothing.
        /// Fields are cleared before Drop, so any call back into this method during Drop also stops
        /// at the guard.
        /// </summary>
        void CloseLobbyKickMenu() {
            if (!lobbyKickPanel && lobbyKickTarget == null) return;
            lobbyKickPanel = null;
            lobbyKickTarget = lobbyKickRoom = null;
            // The popup is dropped only if it is still the kick menu, so a different popup opened
            // since then stays.
            if (popup && popup.name == "Lobby kick menu") Drop(popup);
            // Focus and scroll are restored only while the lobby page is actually shown.
            if (app.ScreenState == GameScreen.Multiplayer
                && app.Multi.Page == MultiPage.Lobby && lobbyMembers
                && lobbyMembers.gameObject.activeInHierarchy) {
                if (lobbyKickPrevious && EventSystem.current) {
                    EventSystem.current.SetSelectedGameObject(lobbyKickPrevious);
                } else {
                    var focus = lobbyMembers.GetComponentsInChildren<Selectable>()
                        .FirstOrDefault(c => c.name == lobbyKickFocusName);
                    FocusFirst(focus ? focus : lobbyAdd);
                }
                // The Max(0, …) keeps the clamp range valid when content is shorter than the
                // viewport, pinning the offset to 0.
                lobbyMembers.anchoredPosition = new Vector2(0,
                    Mathf.Clamp(lobbyKickScroll, 0f,
                    Mathf.Max(0f, lobbyMembers.rect.height - lobbyMembersHeight)));
            }
            lobbyKickPrevious = null;
            lobbyKickFocusName = null;
        }

        void FillLobbyChat(LobbySnapshot lobby) {
            float panelY = lobbyChat.anchoredPosition.y;
            float panelWidth = lobbyChat.rect.width;
            // Chat keeps following the newest message if the view was within 32 units of the
            // bottom. For example, content 500, viewport 200 and offset 280 leave 20 units, so the
            // view follows.
            bool followLatest = lobbyChat.rect.height - lobbyChatHeight - panelY < 32f;
            ClearChildren(lobbyChat);
            float cursor = 1f;
            foreach (var entry in lobby.chat) {
                Color nameColor = entry.memberId == app.Multi.LocalUserId ? Gold : Mint;
                var message = Label(lobbyChat, LobbyChatText.Compose(entry.name, entry.text, nameColor),
                    3, cursor, panelWidth - 8, 400, 14, White, TextAnchor.UpperLeft);
                message.name = "Lobby chat message " + entry.id;
                message.font = bodyFont;
                message.resizeTextForBestFit = false;
                message.supportRichText = true;
                message.horizontalOverflow = HorizontalWrapMode.Wrap;
                float messageHeight = Mathf.Max(20f, Mathf.Ceil(message.preferredHeight));
                message.rectTransform.sizeDelta = new Vector2(panelWidth - 8, messageHeight);
                cursor += messageHeight + 3;
            }
            lobbyChat.sizeDelta = new Vector2(panelWidth, Mathf.Max(lobbyChatHeight, cursor));
            // When following, the offset jumps to the new bottom; otherwise the old offset is
            // clamped into the new range.
            lobbyChat.anchoredPosition = new Vector2(0, followLatest
                ? lobbyChat.rect.height - lobbyChatHeight
                : Mathf.Clamp(panelY, 0f, lobbyChat.rect.height - lobbyChatHeight));
        }

        /// <summary>
        /// Chat is also blocked while any popup, such as the kick menu, is active.
        /// </summary>
        bool CanUseLobbyChat() {
            return app.ScreenState == GameScreen.Multiplayer
                && app.Multi.Page == MultiPage.Lobby && app.Multi.Lobby != null
                && !app.Multi.Lobby.closed && !app.SettingsOpen
                && (!popup || !popup.gameObject.activeInHierarchy);
        }

        /// <summary>
        /// sendingLobbyChat blocks a second send while one is awaited. Field, button, room and text
        /// are captured first, and after the await the method stops if the field was replaced, the
        /// room changed, or chat became unusable.
        /// </summary>
        async void SendLobbyChat() {
            if (sendingLobbyChat || !CanUseLobbyChat() || !lobbyChatInput
                || string.IsNullOrWhiteSpace(lobbyChatInput.text)) return;
            if (app.Multi.Busy) return;
            var field = lobbyChatInput;
            var sendButton = lobbySend;
            string room = app.Multi.Lobby.roomId;
            string sent = field.text;
            sendingLobbyChat = true;
            if (sendButton) sendButton.interactable = false;
            await app.Multi.SendChat(sent);
            sendingLobbyChat = false;
            if (!field || lobbyChatInput != field || app.Multi.Lobby?.roomId != room
                || !CanUseLobbyChat()) return;
            // The draft is cleared only on success and only if lobbyChatDraft still equals the
            // sent text, so nothing typed since is lost.
            if (app.Multi.Error.Length == 0 && lobbyChatDraft == sent) {
                lobbyChatDraft = "";
                field.SetTextWithoutNotify("");
            }
            if (app.Multi.Error.Length > 0) Toast(app.Multi.Error);
            if (sendButton) sendButton.interactable = !app.Multi.Busy;
            var current = EventSystem.current ? EventSystem.current.currentSelectedGameObject : null;
            // Focus is restored a frame later, and only when it was on the field or the send
            // button.
            if (current == field.gameObject || (sendButton && current == sendButton.gameObject)) {
                StartCoroutine(RestoreLobbyChatFocus(field));
            }
        }

        /// <summary>
        /// Waiting one frame lets other selection changes in this frame finish. Everything is
        /// checked again before the input field is reactivated.
        /// </summary>
        IEnumerator RestoreLobbyChatFocus(InputField field) {
            yield return null;
            if (!field || lobbyChatInput != field || !CanUseLobbyChat()
                || !EventSystem.current) yield break;
            var current = EventSystem.current.currentSelectedGameObject;
            if (current != field.gameObject && (!lobbySend || current != lobbySend.gameObject)) yield break;
            FocusFirst(field);
            field.ActivateInputField();
        }

        public void ConfirmLobbyExit(Action after = null) {
            LobbyExitDialog(false, after);
        }
    }
}
