using System;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace HopSlash
{
    public partial class GameUI : MonoBehaviour
    {
        private sealed partial class SettingsScope
        {
            public GameUI owner;
            public GameSettings s;
            public int[] rates;
        }

        private sealed partial class PracticeSetup
        {
            public GameUI ui;
            public Button loop;
            public Text speed;
        }

        /// <summary>
        /// Without a search only the open tab's categories are listed; a search lists every row
        /// whose label or terms contain the query, whatever its tab.
        /// </summary>
        static bool ShowSetting(string search, int category, int tab, string label, string terms)
        {
            string query = search.Trim();
            if (query.Length == 0) return category == tab;
            return (label + " " + terms).IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Groups the rows of one category with a thin divider. Search results are a flat list, so
        /// they get no dividers.
        /// </summary>
        void Heading(int category, string heading, ref float y)
        {
            if (optionSearch.Trim().Length > 0 || category != settingTab) return;
            float width = settingsContent.rect.width - 20;
            if (heading.Length > 0) { Label(settingsContent, heading, 0, y, width, 30, 13, Muted); y += 36; return; }
            Box(settingsContent, 0, y + 9, width, 1, new Color(.2f, .3f, .36f, .5f)).raycastTarget = false;
            y += 22;
        }

        /// <summary>
        /// One ON/OFF row. The label and the switch share a row object, so the switch is found
        /// from its label. A row that is not enabled keeps its value but cannot be switched.
        /// </summary>
        void SettingRow(string label, string terms, bool value, Action<bool> set, bool enabled, bool rebuild, float width, ref float y)
        {
            RectTransform row = Rect("Setting " + label, settingsContent, 0, y, width, 74);
            Label(row, label, 0, 0, width - 112, 34, 18, enabled ? White : Muted);
            if (terms.Length > 0) Label(row, terms, 0, 42, width - 115, 31, 12, Muted);
            var toggle = new ToggleScope { set = set, rebuild = rebuild, settings = new SettingsScope { owner = this, s = app.Settings } };
            ToggleSwitch control = Switch(row, width - 66, 7, value, toggle.OnToggled);
            control.GetComponent<Button>().interactable = enabled;
            y += 86;
        }

        /// <summary>
        /// A labelled row of option buttons, four to a line; selected marks the chosen option and
        /// -1 marks none. Swatches, when given, tint each option with its colour.
        /// </summary>
        void SettingChoice(string label, string[] options, int selected, Action<int> set, Color[] swatches, float width, ref float y)
        {
            Label(settingsContent, label, 0, y, width, 31, 18);
            int columns = Mathf.Min(4, options.Length);
            float gap = 8, buttonWidth = (width - gap * (columns - 1)) / columns;
            var group = new ChoiceScope { set = set, choices = new Button[options.Length], name = label, settings = new SettingsScope { owner = this, s = app.Settings } };
            for (int i = 0; i < options.Length; i++)
            {
                var option = new ChoiceOptionScope { index = i, group = group };
                Button b = Button(settingsContent, options[i], i % columns * (buttonWidth + gap), y + 40 + i / columns * 52, buttonWidth, 44, option.OnChosen, Panel, 14);
                b.GetComponent<ButtonPressMotion>().selected = i == selected;
                if (swatches != null && i < swatches.Length) b.GetComponent<NeonSurface>().accent = swatches[i].linear;
                group.choices[i] = b;
            }
            y += 40 + (options.Length + columns - 1) / columns * 52 + 16;
        }

        /// <summary>
        /// A slider row with its value on the right; without a format the value shows as a
        /// percentage. Every move is written and saved at once.
        /// </summary>
        void SettingFloatRow(string label, string terms, float min, float max, float value, Action<float> set, Func<float, string> format, float width, ref float y)
        {
            var slider = new SliderScope { format = format ?? (v => Mathf.RoundToInt(v * 100) + "%"), set = set, settings = new SettingsScope { owner = this, s = app.Settings } };
            Label(settingsContent, label, 0, y, width - 150, 31, 18);
            slider.number = Label(settingsContent, slider.format(value), width - 142, y, 142, 31, 17, Teal, TextAnchor.MiddleRight);
            if (terms.Length > 0) Label(settingsContent, terms, 0, y + 35, width, 26, 12, Muted);
            SliderControl(settingsContent, label, 0, y + 70, width, 23, min, max, value, slider.OnSliderChanged);
            y += 112;
        }

        /// <summary>
        /// Moving one RGB channel turns the preset into a custom colour that starts from the
        /// colour shown now.
        /// </summary>
        void ChangeSaberRgb(GameSettings s, int channel, float v)
        {
            Color c = s.SaberColor;
            s.saberR = channel == 0 ? v : c.r;
            s.saberG = channel == 1 ? v : c.g;
            s.saberB = channel == 2 ? v : c.b;
            s.customSaberColor = true;
        }

        /// <summary>
        /// DONE in MODS goes back to the play screen, whose badges show the new mods.
        /// </summary>
        void Play() { Library(); }

        /// <summary>
        /// Draws a one-unit contour around the target's graphic.
        /// </summary>
        void Outline(GameObject target, Color color)
        {
            var outline = target.AddComponent<UnityEngine.UI.Outline>();
            outline.effectColor = color;
            outline.effectDistance = new Vector2(1, -1);
        }

        string ModeText() { return new HostRoomScope { model = app.Multi.Host }.DescribeStartMode(); }

        void PublishRoom() { app.Multi.Publish(); }

        /// <summary>
        /// Focus goes back to the control that opened a lobby dialog while it still exists, else
        /// to the lobby's first control.
        /// </summary>
        void RestoreFocus(GameObject previous)
        {
            if (previous && EventSystem.current) { EventSystem.current.SetSelectedGameObject(previous); return; }
            FocusFirst(lobbyAdd);
        }

        /// <summary>
        /// The map adder's editor for a queued map: difficulty among the map's charts, mods, skip
        /// and save.
        /// </summary>
        void EditLobbyMapDialog(RoomMap map)
        {
            var edit = new LobbyMapEditScope { map = map, owner = this, difficulty = Mathf.Clamp(map.difficulty, 0, 7), mods = map.mods,
                previous = EventSystem.current ? EventSystem.current.currentSelectedGameObject : null };
            Modal("Lobby map editor", out RectTransform panel); panel.name = "Lobby map editor panel";
            Label(panel, "マップを編集", 32, 21, 660, 45, 28, White, TextAnchor.MiddleLeft);
            Label(panel, map.title, 32, 70, 660, 29, 16, Muted, TextAnchor.MiddleLeft);
            Label(panel, "難易度", 32, 112, 660, 26, 15, Muted, TextAnchor.MiddleLeft);
            edit.levels = new Button[8];
            for (int i = 0; i < 8; i++)
            {
                var level = new LevelOptionScope { index = i, edit = edit };
                Button b = Button(panel, ChartGenerator.Names[i], 32 + i % 4 * 167, 145 + i / 4 * 50, 158, 42, level.OnChosen, Panel, 13);
                b.GetComponent<NeonSurface>().accent = DifficultyColors[i].linear;
                b.GetComponent<ButtonPressMotion>().selected = i == edit.difficulty;
                // Only the charts the map carries can be chosen.
                b.interactable = (map.difficultyMask & 1 << i) != 0;
                b.name = "Lobby edit difficulty " + i;
                edit.levels[i] = b;
            }
            Label(panel, "MODS", 32, 252, 300, 26, 15, Muted, TextAnchor.MiddleLeft);
            edit.multiplier = Label(panel, ModRules.Multiplier(edit.mods).ToString("0.00") + "×", 392, 252, 300, 26, 15, White, TextAnchor.MiddleRight);
            edit.choices = new Button[ModRules.All.Length];
            for (int i = 0; i < ModRules.All.Length; i++)
            {
                var mod = new ModOptionScope { index = i, edit = edit };
                Button b = Button(panel, "", 32 + i % 4 * 167, 285 + i / 4 * 58, 158, 50, mod.OnToggled, Panel, 13);
                b.name = "Lobby edit mod " + ModRules.Names[i];
                b.GetComponent<ButtonPressMotion>().selected = ModRules.Has(edit.mods, ModRules.All[i]);
                Symbol(b.transform, ModRules.Icons[i], 12, 13, 24);
                Label(b.transform, ModRules.Names[i], 44, 0, 106, 50, 13, White, TextAnchor.MiddleLeft);
                edit.choices[i] = b;
            }
            Button cancel = Button(panel, "CANCEL", 32, 552, 200, 46, edit.Close, Panel, 16); cancel.name = "Lobby edit cancel";
            edit.skip = Button(panel, "キューから外す", 262, 552, 200, 46, edit.Skip, Panel, 15); edit.skip.name = "Lobby edit skip";
            edit.save = Button(panel, "SAVE", 492, 552, 200, 46, edit.Save, Teal, 16); edit.save.name = "Lobby edit save";
            popup.gameObject.AddComponent<ModalFocusTrap>().close = edit.Close;
            ConfigureTrainingFocus(panel); FocusFirst(cancel);
        }

        /// <summary>
        /// Builds the lobby page: the header, then the participants, the map queue and the chat in
        /// three columns over one shared background, and the spectate and start controls in the
        /// footer. The panels are filled by RefreshLobby.
        /// </summary>
        void DrawLobby()
        {
            LobbySnapshot lobby = app.Multi.Lobby;
            lobbyRenderedRoom = lobby?.roomId;
            lobbyHeaderKey = lobbyMembersKey = lobbyQueueKey = lobbyChatKey = "";
            lobbyDownloadLabels.Clear();
            if (lobby == null) { Label(root, "ロビーに接続しています", 44, 160, W - 88, 40, 18, Muted, TextAnchor.MiddleCenter); return; }
            float m = 36, width = W - m * 2, top = 68, columnsTop = top + 108, columnsHeight = H - 132 - columnsTop, gap = 14;
            lobbyHeader = Rect("Lobby header", root, m, top, width, 98);
            var shared = Rect("Lobby shared background", root, m, columnsTop, width, columnsHeight).gameObject.AddComponent<LobbyRoundedGraphic>();
            shared.radius = 12; shared.color = new Color(.02f, .04f, .06f, .72f); shared.raycastTarget = false;
            // The queue takes what the participants and the chat leave; at W = 1600 the columns
            // are 366, 561 and 611 wide.
            float memberWidth = Mathf.Clamp(width * .24f, 230, 340), chatWidth = Mathf.Clamp(width * .34f, 280, 480);
            float memberX = m + 12, queueX = m + memberWidth + gap, queueWidth = width - memberWidth - chatWidth - gap * 2, chatX = queueX + queueWidth + gap, chatWidthInner = chatWidth - 12;

            Label(root, "PLAYERS", memberX, columnsTop + 10, memberWidth - 90, 28, 13, Mint, TextAnchor.MiddleLeft);
            lobbyMemberCount = Label(root, "", memberX + memberWidth - 110, columnsTop + 10, 90, 28, 13, White, TextAnchor.MiddleRight);
            lobbyMemberCountIcon = Rect("Lobby member count icon", root, 0, columnsTop + 15, 16, 18);
            Graphic person = lobbyMemberCountIcon.gameObject.AddComponent<LobbyPersonGraphic>(); person.color = White; person.raycastTarget = false;
            lobbyMembersHeight = columnsHeight - 56;
            lobbyMembers = LobbyScroll(root, memberX, columnsTop + 44, memberWidth - 12, lobbyMembersHeight, "Lobby participants");

            float buttonWidth = (queueWidth - 18) / 4;
            lobbyAdd = Button(root, "ADD MAP", queueX, columnsTop + 10, buttonWidth, 36, OpenMapPicker, Teal, 14); lobbyAdd.name = "Lobby ADD MAP";
            lobbyCreate = Button(root, "CREATE", queueX + (buttonWidth + 6), columnsTop + 10, buttonWidth, 36, ChartEditor, Panel, 14); lobbyCreate.name = "Lobby CREATE";
            lobbySkip = Button(root, "SKIP", queueX + (buttonWidth + 6) * 2, columnsTop + 10, buttonWidth, 36, SkipLobbyMap, Panel, 14); lobbySkip.name = "Lobby SKIP";
            lobbySkip.gameObject.SetActive(app.Multi.IsHost);
            lobbyAuto = Button(root, "AUTO DL", queueX + (buttonWidth + 6) * 3, columnsTop + 10, buttonWidth, 36, ToggleAutoDownload, Panel, 13); lobbyAuto.name = "Lobby AUTO";
            lobbyAuto.gameObject.AddComponent<ModTooltip>().text = "キューのマップを自動でダウンロードします";
            lobbyQueueHeight = columnsHeight - 68;
            lobbyQueue = LobbyScroll(root, queueX, columnsTop + 56, queueWidth, lobbyQueueHeight, "Lobby map queue");

            var chatBackground = Rect("Lobby chat black background", root, chatX, columnsTop + 10, chatWidthInner, columnsHeight - 70).gameObject.AddComponent<LobbyRoundedGraphic>();
            chatBackground.radius = 10; chatBackground.color = new Color(.008f, .01f, .014f, .92f); chatBackground.raycastTarget = false;
            lobbyChatHeight = columnsHeight - 86;
            lobbyChat = LobbyScroll(root, chatX + 8, columnsTop + 18, chatWidthInner - 16, lobbyChatHeight, "Lobby chat");
            lobbyChatInput = Input(root, "メッセージを入力", chatX, columnsTop + columnsHeight - 50, chatWidthInner - 84, 40);
            lobbyChatInput.name = "Lobby chat input"; lobbyChatInput.characterLimit = LobbyRules.MaxChatLength;
            lobbyChatInput.text = lobbyChatDraft; lobbyChatInput.onValueChanged.AddListener(DraftChanged);
            var submit = lobbyChatInput.gameObject.AddComponent<LobbyChatSubmit>(); submit.submit = SendLobbyChat; submit.canSubmit = CanUseLobbyChat;
            lobbySend = Button(root, "送信", chatX + chatWidthInner - 76, columnsTop + columnsHeight - 50, 76, 40, SendLobbyChat, Teal, 14); lobbySend.name = "Lobby send chat";

            lobbyStartNotice = Label(root, "", W / 2, H - 116, W / 2 - 36, 30, 12, Muted, TextAnchor.MiddleRight);
            lobbySpectate = Button(root, "観戦", W - 420, H - 68, 138, 50, ToggleSpectator, Panel, 17); lobbySpectate.name = "Lobby SPECTATE";
            lobbyStart = Button(root, "待機中", W - 270, H - 68, 248, 50, ReadyOrStart, Teal, 20); lobbyStart.name = "Lobby start";
            lobbyStart.gameObject.AddComponent<ModTooltip>(); lobbyStart.gameObject.AddComponent<LobbyStartTooltipState>();
            RefreshLobby();
            FocusFirst(lobbyAdd);
        }

        /// <summary>
        /// Brings the drawn lobby up to date. A panel is refilled only when its part of the
        /// snapshot changed, so typing, focus and scroll survive unrelated updates; another room
        /// redraws the whole page.
        /// </summary>
        void RefreshLobby()
        {
            LobbySnapshot lobby = app.Multi.Lobby;
            if (lobby?.roomId != lobbyRenderedRoom) { Multiplayer(); return; }
            if (lobby == null || !lobbyHeader) return;
            RoomListing listing = app.Multi.Service.Current;
            string members = string.Join("\n", lobby.members.Select(m => JsonUtility.ToJson(m)));
            string queue = string.Join("\n", lobby.queue.Select(LobbyMapKey));
            string header = lobby.name + "|" + lobby.closed + "|" + lobby.locked + "|" + lobby.startRequested + "|" + (lobby.match != null) + "|" + app.Multi.IsHost + "|" + app.Multi.Busy + "|" +
                (listing != null ? JsonUtility.ToJson(listing) : "") + "|" + members + "|" + queue;
            if (header != lobbyHeaderKey) { lobbyHeaderKey = header; FillLobbyHeader(lobby); }
            string memberKey = lobby.ownerId + "|" + app.Multi.LocalUserId + "|" + members;
            if (memberKey != lobbyMembersKey) { lobbyMembersKey = memberKey; FillLobbyMembers(lobby); }
            string queueKey = app.Multi.LocalUserId + "|" + app.Multi.Busy + "|" + lobby.startRequested + "|" + queue;
            if (queueKey != lobbyQueueKey) { lobbyQueueKey = queueKey; FillLobbyQueue(lobby); }
            string chatKey = lobby.chat.Count + "|" + (lobby.chat.Count > 0 ? lobby.chat[lobby.chat.Count - 1].id : "");
            if (chatKey != lobbyChatKey) { lobbyChatKey = chatKey; FillLobbyChat(lobby); }
            // Download progress only relabels its button.
            foreach (var download in lobbyDownloadLabels)
                if (download.Value && app.Multi.Downloads.TryGetValue(download.Key, out float progress)) download.Value.text = Mathf.RoundToInt(progress * 100) + "%";

            lobbyMemberCount.text = lobby.playerLimit > 0 ? lobby.members.Count + " / " + lobby.playerLimit : lobby.members.Count.ToString();
            PositionLobbyCountIcon(lobbyMemberCount, lobbyMemberCountIcon, 16, 5);
            bool open = !lobby.closed && !app.Multi.Busy && !lobby.startRequested;
            lobbyAdd.interactable = open && lobby.queue.Count < LobbyRules.MaxMaps;
            lobbyCreate.interactable = open;
            lobbySkip.gameObject.SetActive(app.Multi.IsHost);
            lobbySkip.interactable = open && lobby.queue.Count > 0;
            SetLobbyButton(lobbyAuto, "AUTO DL", app.Multi.AutoDownload);
            SetLobbyButton(lobbySpectate, app.Multi.Spectating ? "観戦中" : "観戦", app.Multi.Spectating);
            lobbySpectate.interactable = open;
            bool hostPlay = app.Multi.IsHost && lobby.startMode != RoomStartMode.AllReady;
            SetLobbyButton(lobbyStart, hostPlay ? "START" : app.Multi.LocalReady ? "準備完了" : "待機中", !hostPlay && app.Multi.LocalReady);
            lobbyStart.interactable = LobbyStartEnabled(lobby, hostPlay);
            string hint = LobbyStartHint(lobby, hostPlay);
            lobbyStart.GetComponent<LobbyStartTooltipState>().SetText(hint);
            lobbyStartNotice.text = hint;
        }

        /// <summary>
        /// Follows LobbyStartHint step by step: the start control is usable exactly where its hint
        /// offers an action.
        /// </summary>
        bool LobbyStartEnabled(LobbySnapshot lobby, bool hostPlay)
        {
            if (lobby.closed || app.Multi.Busy || lobby.startRequested) return false;
            if (!hostPlay && !app.Multi.Spectating && app.Multi.LocalReady) return true;
            if (lobby.queue.Count == 0) return false;
            if (app.Multi.Spectating && app.Multi.SpectatorSoloFallback) return app.Multi.HasMap(lobby.queue[0]);
            if (!app.Multi.Spectating && !app.Multi.HasMap(lobby.queue[0])) return false;
            return hostPlay ? app.Multi.CanPlay : !app.Multi.Spectating;
        }
    }

    static class UiTransforms
    {
        /// <summary>
        /// A UI object's transform as the RectTransform it is.
        /// </summary>
        public static RectTransform RT(this Transform transform) { return (RectTransform)transform; }
    }
}
