/*
 * Builds the game's uGUI screens in code: every widget helper places a top-left-anchored
 * RectTransform from pixel coordinates measured downward, then attaches a graphic, text or control
 * to it. Modal and Toast keep one popup and one toast alive at a time, by destroying the previous
 * popup and clearing the toast root before building anew. The help screen and the play-history
 * panel are composed from these helpers plus ScrollArea. The history rows, sort menu and
 * star-range filters read and write shared fields such as historySort, historyAscending,
 * minimumStars and maximumStars.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;
using Rect = UnityEngine.Rect;

namespace HopSlash
{
    public partial class GameUI : MonoBehaviour
    {
        void QuitDialog()
        {
            // While the multiplayer service has a current value, control passes to
            // ConfirmLobbyExit with QuitDialog as its callback, and no dialog is built here.
            if (app.Multi.Service.Current != null) { ConfirmLobbyExit(QuitDialog); return; }
            RectTransform p;
            Modal("Quit", out p);
            Label(p, "QUIT HOPSLASH?", 39, 91, 640, 84, 35, White, TextAnchor.MiddleLeft);
            // Dropping p.parent removes the whole modal frame, backdrop included, not just the
            // inner panel.
            Button(p, "CANCEL", 36, 410, 300, 64, () => Drop(p.parent as RectTransform), Panel, 21);
            Button(p, "QUIT", 374, 410, 312, 64, () => Application.Quit(), Teal, 21);
        }

        /// <summary>
        /// Destroys any existing popup first, so at most one modal frame exists through the popup
        /// field. The dark backdrop starts 58 px down and is made W wide, so Box gives it a plain
        /// Image. The toolbar and toast root are then raised above the new frame so they stay
        /// clickable and visible.
        /// </summary>
        void Modal(string name, out RectTransform panel)
        {
            Drop(popup);
            popup = Frame(name);
            Box(popup, 0, 58, W, H - 58, new Color(.012f, .028f, .041f, .90f));
            // Centres a 724×626 panel and shifts it 22 px down; with W=1920 and H=1080 it sits at
            // x=598, y=249.
            panel = Box(popup, (W - 724) / 2, (H - 626) / 2 + 22, 724, 626, Panel).rectTransform;
            if (toolbar) toolbar.SetAsLastSibling();
            toastRoot.SetAsLastSibling();
        }

        /// <summary>
        /// Returns silently before the toast root exists. Otherwise it replaces any earlier toast
        /// rather than stacking them.
        /// </summary>
        public void Toast(string message)
        {
            if (!toastRoot) return;
            ClearChildren(toastRoot);
            float width = Mathf.Min(750, W - 64);
            Image r = Box(toastRoot, (W - width) / 2, 72, width, 60, new Color(.080f, .190f, .240f));
            toastText = Label(r.transform, message, 18, 8, width - 36, 44, 16, White, TextAnchor.MiddleCenter);
            // Time.unscaledTime is unaffected by Time.timeScale, so the four-second deadline keeps
            // running while the game is paused.
            toastUntil = Time.unscaledTime + 4;
            toastRoot.SetAsLastSibling();
        }

        /// <summary>
        /// Destroy takes effect at the end of the frame, so deactivating first hides the object
        /// immediately. A null or already destroyed transform is ignored.
        /// </summary>
        void Drop(RectTransform rt) { if (rt) { rt.gameObject.SetActive(false); Destroy(rt.gameObject); } }
        /// <summary>
        /// Because Destroy is deferred, the children stay in place during this foreach and the
        /// enumeration is not disturbed.
        /// </summary>
        void ClearChildren(Transform tr) { foreach (Transform c in tr) { c.gameObject.SetActive(false); Destroy(c.gameObject); } }

        /// <summary>
        /// Anchors and pivot sit at the parent's top-left corner, so x and y are pixel offsets with
        /// y measured downward. For example, y=91 becomes anchoredPosition.y=-91.
        /// </summary>
        RectTransform Rect(string name, Transform parent, float x, float y, float w, float h)
        {
            var rt = new GameObject(name, typeof(RectTransform)).GetComponent<RectTransform>();
            rt.SetParent(parent, false);
            rt.anchorMin = rt.anchorMax = new Vector2(0, 1);
            rt.pivot = new Vector2(0, 1);
            rt.anchoredPosition = new Vector2(x, -y);
            rt.sizeDelta = new Vector2(w, h);
            return rt;
        }
        /// <summary>
        /// Full-screen W×H rectangle under this component's own transform, used as the root of
        /// popups.
        /// </summary>
        RectTransform Frame(string name) => Rect(name, transform, 0, 0, W, H);
        /// <summary>
        /// Tiny boxes (w≤16 or h≤12), near-full-width boxes (w≥W-1) and almost transparent ones
        /// (alpha≤0.08) get a plain Image; everything else gets a NeonSurface.
        /// </summary>
        Image Box(Transform p, float x, float y, float w, float h, Color c)
        {
            var r = Rect("Panel", p, x, y, w, h);
            bool smallUi = w <= 16 || h <= 12 || w >= W - 1 || c.a <= 0.08f;
            var image = smallUi ? r.gameObject.AddComponent<Image>() : (Image)r.gameObject.AddComponent<NeonSurface>();
            image.color = c;
            // Dark bluish fills with blue at least red make the surface passive and stop it
            // catching clicks. For example, (.070,.120,.160) qualifies, which is why Input turns
            // passive off and raycasting back on.
            if (image is NeonSurface surface && c.r < 0.19f && c.g < 0.26f && c.b < 0.32f && c.b >= c.r)
            {
                surface.passive = true;
                image.raycastTarget = false;
            }
            return image;
        }
        SkewGraphic Skew(Transform p, float x, float y, float w, float h, Color c)
        {
            var rt = Rect("Slanted panel", p, x, y, w, h);
            // Adds the CanvasRenderer explicitly before the custom graphic component is attached.
            rt.gameObject.AddComponent<CanvasRenderer>();
            var skew = rt.gameObject.AddComponent<SkewGraphic>();
            skew.color = c;
            return skew;
        }
        void Circle(Transform p, float x, float y, float size, Color c)
        {
            var r = Rect("Circle", p, x, y, size, size);
            r.gameObject.AddComponent<CanvasRenderer>();
            Graphic g = r.gameObject.AddComponent<CircleGraphic>(); g.color = c; g.raycastTarget = false;
        }
        RingGraphic Ring(Transform p, float x, float y, float size, Color c, float thickness)
        {
            var r = Rect("Ring", p, x, y, size, size);
            r.gameObject.AddComponent<CanvasRenderer>();
            var ring = r.gameObject.AddComponent<RingGraphic>();
            ring.color = c;
            ring.thickness = thickness;
            ring.raycastTarget = false;
            return ring;
        }
        /// <summary>
        /// With null text, the null-conditional slice is skipped, so the object is just named "Text
        /// ".
        /// </summary>
        Text Label(Transform p, string text, float x, float y, float w, float h, int size, Color? c = null, TextAnchor align = TextAnchor.MiddleLeft)
        {
            var t = Rect("Text " + text?[..Math.Min(text.Length, 25)], p, x, y, w, h).gameObject.AddComponent<Text>();
            // Any character above code 127, such as Japanese text, switches to bodyFont; pure
            // ASCII uses displayFont.
            t.font = (text != null && text.Any(ch => ch > 127)) ? bodyFont : displayFont;
            t.text = text; t.fontSize = size; t.color = c ?? White; t.alignment = align; t.raycastTarget = false; t.supportRichText = false;
            t.horizontalOverflow = HorizontalWrapMode.Wrap; t.verticalOverflow = VerticalWrapMode.Truncate;
            // Best fit applies only to single-line text and may shrink to two thirds of the size,
            // never below 8. Size 18 gives 12–18, and size 9 gives 8–9.
            if (text != null && !text.Contains("\n")) { t.resizeTextForBestFit = true; t.resizeTextMinSize = Mathf.Max(8, size * 2 / 3); t.resizeTextMaxSize = size; }
            return t;
        }
        /// <summary>
        /// Face type is chosen with difficulty first, then glass, else NeonSurface. The colour
        /// argument only fills glass or difficulty faces; neon faces stay Panel and use the colour
        /// as an accent.
        /// </summary>
        Button Button(Transform p, string text, float x, float y, float w, float h, Action action, Color? color = null, int size = 18, bool glass = false, bool difficulty = false)
        {
            var r = Rect("Button " + text, p, x, y, w, h);
            GlassSurface face = difficulty ? r.gameObject.AddComponent<DifficultySurface>() :
                glass ? r.gameObject.AddComponent<GlassSurface>() : (GlassSurface)r.gameObject.AddComponent<NeonSurface>();
            face.color = glass || difficulty ? (color ?? Panel) : Panel;
            var b = r.gameObject.AddComponent<Button>();
            b.targetGraphic = face;
            r.gameObject.AddComponent<ButtonPressMotion>().selected = false;
            // Accent rules run in order and later ones overwrite earlier ones: BACK/PLAY cyan,
            // then a non-Panel colour, then the navigation-word cyan, then the DELETE red.
            if (face is NeonSurface neonFace)
            {
                neonFace.rhythmHover = true;
                if ((text ?? "").Contains("BACK") || text == "PLAY" || (text ?? "").StartsWith("PLAY  "))
                    neonFace.accent = new Color(0.02f, 0.74f, 1).linear;
            }
            if (face is NeonSurface tintedSurface && color.HasValue && color.Value != Panel)
                tintedSurface.accent = color.Value.linear;
            // Words are matched whole via \b, so "PLAY  X" matches PLAY but "REPLAY" does not.
            // Buttons on the toolbar or on a parent named "Home" never become navigation actions.
            if (face is NeonSurface navigationSurface && p != toolbar && p.name != "Home" &&
                new[] { "BACK", "PLAY", "CANCEL", "CLOSE", "DONE", "RETRY", "RESUME", "RETURN",
                        "ADD TO PLAY", "SAVE CHANGES" }.Any(word =>
                    Regex.IsMatch(text ?? "", "\\b" + word + "\\b")))
            {
                navigationSurface.navigationAction = true;
                navigationSurface.accent = new Color(0.02f, 0.74f, 1).linear;
            }
            var cb = b.colors;
            cb.highlightedColor = Color.white; cb.pressedColor = Color.white; cb.selectedColor = Color.white;
            cb.fadeDuration = 0.09f;
            b.colors = cb; b.navigation = new Navigation { mode = Navigation.Mode.Automatic };
            // Narrow buttons under 65 px keep a 3 px text inset instead of 14, so a 300 px button
            // gets a 272 px label.
            int labelInset = w < 65 ? 3 : 14;
            var label = Label(r.transform, text, labelInset, 0, w - labelInset * 2, h, size, White, TextAnchor.MiddleCenter);
            if (text == "DELETE" && face is NeonSurface deleteSurface)
            {
                var red = new Color(1, .075f, .160f);
                deleteSurface.accent = red.linear;
                label.color = red;
            }
            // The click sound plays before the supplied action, which may be null.
            b.onClick.AddListener(() => { app.Click(false); action?.Invoke(); });
            return b;
        }
        /// <summary>
        /// Builds the field on a Box, whose dark fill would make it passive, then re-enables
        /// raycasting so the InputField can receive focus.
        /// </summary>
        InputField Input(Transform p, string hint, float x, float y, float w, float h)
        {
            var r = Box(p, x, y, w, h, new Color(.070f, .120f, .160f));
            r.name = "Input " + hint;
            if (r is NeonSurface field) field.passive = false;
            r.raycastTarget = true;
            var f = r.gameObject.AddComponent<InputField>();
            var t = Label(r.transform, "", 15, 0, w - 30, h, 18, White, TextAnchor.MiddleLeft);
            t.font = bodyFont;
            // Typed text keeps a fixed size; the helper label was created with best fit because
            // its initial empty text has no newline.
            t.resizeTextForBestFit = false;
            var ph = Label(r.transform, hint, 15, 0, w - 30, h, 16, Muted, TextAnchor.MiddleLeft);
            f.textComponent = t; f.placeholder = ph; f.targetGraphic = r;
            f.characterLimit = 120; f.lineType = InputField.LineType.SingleLine; f.selectionColor = new Color(.85f, .25f, .55f, .5f);
            return f;
        }
        /// <summary>
        /// Returns the content rectangle, not the viewport. Callers reach the SmoothScrollRect
        /// through content.parent.
        /// </summary>
        RectTransform ScrollArea(Transform p, float x, float y, float w, float h, float contentH)
        {
            var viewport = Rect("Scroll view", p, x, y, w, h);
            UiGlowBounds.AddScrollMask(viewport.gameObject);
            // The nearly invisible Image gives the viewport a raycast target, so wheel and drag
            // events land on empty space too.
            viewport.gameObject.AddComponent<Image>().color = new Color(0, 0, 0, .001f);
            // Content is never shorter than the viewport; with Clamped movement, a short list
            // therefore cannot scroll.
            var content = Rect("Content", viewport, 0, 0, w, Mathf.Max(h, contentH));
            var scroll = viewport.gameObject.AddComponent<SmoothScrollRect>();
            scroll.viewport = viewport;
            scroll.content = content;
            scroll.horizontal = false;
            scroll.vertical = true;
            scroll.scrollSensitivity = 28;
            scroll.movementType = ScrollRect.MovementType.Clamped;
            scroll.decelerationRate = 0.09f;
            return content;
        }
        void HelpContents()
        {
            RectTransform modal;
            Modal("How to play", out modal);
            // Child 0 of the modal frame is the backdrop, so clicking outside the panel also
            // closes the help screen.
            modal.parent.GetChild(0).gameObject.AddComponent<Button>().onClick.AddListener(() => Drop(popup));
            Label(modal, "HOW TO PLAY", 32, 25, 660, 52, 30, White);
            float y = 0;
            var rows = ScrollArea(modal, 32, 91, 628, 422, 1260);
            var overflow = rows.parent.GetComponent<SmoothScrollRect>();
            // The scrollbar is assembled by hand: a thin rail, a sliding area and a thumb
            // stretched across it by its anchors. The sizeDelta of (-4,0) narrows the thumb by 4
            // px.
            var bar = Rect("Help scrollbar", modal, 674, 91, 12, 422);
            NeonPill(bar, "Scroll rail", 4, 0, 4, 422, new Color(.22f, .28f, .35f), false);
            var track = Rect("Sliding area", bar, 0, 0, 12, 422);
            var thumb = NeonPill(track, "Scroll thumb", 0, 0, 8, 50, new Color(.78f, .87f, .92f), false);
            thumb.rectTransform.anchorMin = Vector2.zero; thumb.rectTransform.anchorMax = Vector2.one;
            thumb.rectTransform.pivot = new Vector2(.5f, .5f);
            thumb.rectTransform.sizeDelta = new Vector2(-4, 0); thumb.rectTransform.anchoredPosition = Vector2.zero;
            var scrollbar = bar.gameObject.AddComponent<Scrollbar>();
            scrollbar.direction = Scrollbar.Direction.BottomToTop;
            scrollbar.handleRect = thumb.rectTransform; scrollbar.targetGraphic = thumb;
            overflow.verticalScrollbar = scrollbar;
            overflow.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.Permanent;
            // Places a title and a body at the running y, then advances y by the body height plus
            // 55 px of title and gap.
            void Section(string title, string body, float height)
            {
                Label(rows, title, 4, y, 614, 33, 20, new Color(.25f, .88f, 1));
                Label(rows, body, 4, y + 44, 606, height, 16, Muted, TextAnchor.UpperLeft);
                y += height + 55;
            }
            Section("基本操作", "マウスを動かして剣を振ります。クリックは不要です。\n" +
                "矢印のノーツは指定方向へ、点のノーツは好きな方向へ切ります。\n\n" +
                "中央は PERFECT 500点、外側の角は GOOD 100点。\n" +
                "難易度とコンボに応じて、加点が大きく伸びます。", 150);
            Section("プレイ中", "一時停止・再開　Esc / Space / 右上の一時停止ボタン\n" +
                "音量　　　　　　ホイールで1%ずつ変更\n" +
                "全画面　　　　　F11 で切り替え\n\n" +
                "音量は画面下部のスライダーでも調整できます。\n感度とソードの色は OPTION で変更できます。", 170);
            Section("曲を追加する", "1. CREATE を開き、SELECT AUDIO で音楽を選びます。\n" +
                "   MP3 / WAV / OGG、または YouTube URL を使えます。\n" +
                "2. 曲名・アーティスト・生成する難易度を指定します。\n" +
                "3. SELECT IMAGE で画像を選び、ADD TO PLAY で登録します。\n\n" +
                "画像は省略できます。YouTube ではサムネイルも取り込みます。", 180);
            Section("マップ一覧", "曲 → 難易度 → PLAY の順で選択します。\n難易度のダブルクリックでも開始できます。\n\n" +
                "検索・難易度の範囲・ソート・コレクションで絞り込みます。\n" +
                "RANDOM：左クリックで次の選曲、右クリックで前の選曲へ。\n\n" +
                "右ボタンを押し続けて上下へ動かすと、自動スクロール。\n" +
                "曲を右クリックすると、編集・分類・削除ができます。\n" +
                "DELETE は長押しで確定。途中で離すとキャンセルします。", 250);
            Section("MODS", "NO FAIL　0.50×　ミスしてもリタイアしない\n" +
                "FREE CUT　0.70×　方向指定を解除\n" +
                "NIGHTCORE　1.20×　1.25倍速・音程も高く\n" +
                "HALF TIME　0.65×　0.8倍速でゆっくり\n" +
                "HARDCORE　1.15×　少ないミスでリタイア\n" +
                "MIRROR　1.00×　配置と矢印を左右反転\n" +
                "HIDDEN　2.00×　接近40～50%で矢印・点が消える\n" +
                "AUTO PLAY　自動で全ノーツを切断・スコアと記録は対象外\n\n" +
                "倍率は組み合わせてコンボ加点に適用します。\nAUTO PLAYも他のMODSと併用できます。\n" +
                "相反するMODSは同時に使えません。", 360);
            Section("記録と練習", "完走したスコアは、難易度ごとのプレイ履歴に保存します。\n" +
                "中断・リタイア・練習プレイは保存しません。\n\n" +
                "PRACTICE では開始位置と速度を調整できます。", 130);
            // This block ends at y+158, and y then advances by 184. The six sections total 1240
            // height plus 330 spacing, so content grows from the initial 1260 to 1754 px.
            Label(rows, "利用規約とプライバシー", 4, y, 614, 33, 20, new Color(.25f, .88f, 1));
            Label(rows, "利用条件と、保存データ・通信の扱いを確認できます。\n各ページはブラウザで開きます。", 4, y + 44, 606, 56, 16, Muted, TextAnchor.UpperLeft);
            // Both buttons hand their page to Application.OpenURL, which opens it outside the
            // game.
            Button(rows, "利用規約", 12, y + 112, 284, 46, () => Application.OpenURL("https://game.example/terms.html"), Panel, 16);
            Button(rows, "プライバシーポリシー", 312, y + 112, 300, 46, () => Application.OpenURL("https://game.example/privacy.html"), Panel, 16);
            y += 184;
            rows.sizeDelta = new Vector2(628, y);
            Button(modal, "CLOSE", 467, 548, 219, 48, () => Drop(popup), Panel);
        }

        /// <summary>
        /// Null is treated as an empty string, and any rank not listed falls back to grey.
        /// </summary>
        public static Color HistoryRankColor(string rank) => (rank ?? "") switch
        {
            "SS" => new Color(1f, .84f, .22f),
            "S" => new Color(.76f, .48f, 1f),
            "A" => new Color(1f, .30f, .64f),
            "B" => new Color(.22f, .79f, 1f),
            "C" => new Color(.30f, 1f, .61f),
            "D" => new Color(1f, .57f, .25f),
            "F" => new Color(1f, .29f, .34f),
            _ => new Color(.67f, .71f, .77f)
        };

        /// <summary>
        /// Unparseable dates give "—". Both times are converted to UTC before subtracting. A future
        /// date counts as "now". Otherwise: 90 s gives "1min", 5 h gives "1dys" through the Max, 45
        /// days gives "1mo", 400 days gives "1yr".
        /// </summary>
        public static string RelativePlayTime(string date, DateTime now)
        {
            if (!DateTime.TryParse(date, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out DateTime played)) return "—";
            TimeSpan elapsed = now.ToUniversalTime() - played.ToUniversalTime();
            if (elapsed.TotalMinutes < 1) return "now";
            if (elapsed.TotalHours < 1) return Math.Floor(elapsed.TotalMinutes) + "min";
            if (elapsed.TotalDays < 30) return Math.Max(1, Math.Floor(elapsed.TotalDays)) + "dys";
            if (elapsed.TotalDays < 365) return Math.Floor(elapsed.TotalDays / 30) + "mo";
            return Math.Floor(elapsed.TotalDays / 365) + "yr";
        }

        void DrawHistory(float width, bool ready, float top)
        {
            string[] sorts = { "スコア", "精度", "コンボ", "日付" };
            Label(libraryDetails, "プレイ履歴", 2, top, width - 178, 32, 15, White);
            // historySort indexes the four-entry sorts array, so it must stay between 0 and 3,
            // which HistorySortMenu keeps.
            Button(libraryDetails, sorts[historySort] + (historyAscending ? " ↑" : " ↓"),
                   width - 168, top, 168, 32, HistorySortMenu, Panel, 12);
            RunRecord[] records = ready
                ? app.History.Sorted(app.Selected.id, app.Difficulty, historySort, historyAscending).ToArray()
                : Array.Empty<RunRecord>();
            float rowsTop = top + 42;
            // Despite its name, this value is the list height. For example, H=1080 and top=300
            // give 1080-88-342-126=524, with 96 px as a floor.
            float rowsBottom = Mathf.Max(96, H - 88 - rowsTop - 126);
            // Each row takes 79 px: 70 for the row and 9 for the gap.
            RectTransform rows = ScrollArea(libraryDetails, 0, rowsTop, width, rowsBottom, Mathf.Max(rowsBottom, records.Length * 79));
            rows.name = "Play history rows";
            var scroll = rows.parent.GetComponent<SmoothScrollRect>();
            scroll.elasticWheel = true;
            scroll.movementType = ScrollRect.MovementType.Elastic;
            scroll.elasticity = .13f;
            var carousel = rows.gameObject.AddComponent<HistoryCarousel>();
            carousel.Initialize(scroll);
            if (records.Length == 0)
            {
                // With no stored runs, the panel shows either a hint or the previous best from
                // ReadRecord. Nothing is read when ready is false.
                var current = ready ? app.ReadRecord() : null;
                Label(rows, current == null ? "完走すると、ここに記録されます" : "以前のベスト  " + current.score.ToString("N0"), 14, 17, width - 28, 34, 15, Muted);
                return;
            }
            // Fonts are loaded on first use and then reused from their fields.
            rankFont = rankFont ? rankFont : Resources.Load<Font>("Fonts/Comfortaa-Bold");
            numberFont = numberFont ? numberFont : Resources.Load<Font>("Fonts/BalooBhai2-Medium");
            timeFont = timeFont ? timeFont : Resources.Load<Font>("Fonts/Comfortaa-SemiBold");
            for (int i = 0; i < records.Length; i++)
            {
                var record = records[i];
                var row = Rect("Play record " + record.id, rows, 0, i * 79, width - 10, 70);
                var surface = row.gameObject.AddComponent<HistorySurface>();
                surface.color = HistoryRankColor(record.rank);
                var button = row.gameObject.AddComponent<Button>();
                button.targetGraphic = surface;
                button.transition = Selectable.Transition.None;
                row.gameObject.AddComponent<ButtonPressMotion>();
                // Each loop pass declares its own index, so every row's click centres its own run.
                int index = i; button.onClick.AddListener(() => { app.Click(); carousel.Select(index); });
                float innerWidth = row.rect.width;
                // Font sizes scale with row width, capped at 0.4. A 600 px row gives 0.362, so the
                // rank text is 34 and the score 37.
                float unit = Mathf.Min(.4f, innerWidth / 1658);
                Text Text(string text, float x, float y, float w, float h, int size, Font font, Color color, TextAnchor alignment = TextAnchor.MiddleLeft)
                {
                    var component = Label(row, text, x, y, w, h, size, color, alignment);
                    component.font = font ?? displayFont;
                    component.supportRichText = false;
                    return component;
                }
                Text(record.rank, 0, 0, innerWidth * 0.083f, 70, Mathf.RoundToInt(94 * unit), rankFont, new Color(.015f, .015f, .020f), TextAnchor.MiddleCenter);
                Text(record.score.ToString("N0"), innerWidth * 0.109f, 0, innerWidth * 0.256f, 70, Mathf.RoundToInt(101 * unit), numberFont, White);
                // Records with scoreVersion 1 to 12 get a small tag under the score; version 0 and
                // 13 or higher do not.
                if (record.scoreVersion > 0 && record.scoreVersion < 13)
                    Label(row, "旧スコア", innerWidth * 0.109f, 52, innerWidth * 0.256f, 16, 9, Muted);
                Text(RelativePlayTime(record.date, DateTime.UtcNow), innerWidth * 0.382f, 0, innerWidth * 0.07f, 70,
                    Mathf.RoundToInt(LevelPitch * unit), timeFont, new Color(.70f, .70f, .72f)).gameObject.AddComponent<RelativeRecordTime>().date = record.date;
                var statFont = Resources.Load<Font>("Fonts/NotoSansJP");
                void Stat(string title, string value, float x, float w)
                {
                    Text(title, x, 8, w, 22, Mathf.RoundToInt(30 * unit), statFont, Muted, TextAnchor.MiddleCenter);
                    Text(value, x, 30, w, 34, Mathf.RoundToInt(62 * unit), numberFont, White, TextAnchor.MiddleCenter);
                }
                Stat("最大コンボ", record.maxCombo + "x", innerWidth * 0.625f, innerWidth * 0.155f);
                Stat("精度", record.accuracy.ToString("0.00") + "%", innerWidth * 0.78f, innerWidth * 0.174f);
                // A mods value of 0 is rebuilt from the noFail and freeDirection flags; any
                // non-zero value is used directly as PlayMods.
                var mods = record.mods == 0 ? (record.noFail ? PlayMods.NoFail : 0) | (record.freeDirection ? PlayMods.FreeCut : 0) : (PlayMods)record.mods;
                float badgeSize = 75 * unit;
                // Badges are 75·unit square and centred vertically within the 70 px row.
                ModBadges(button.transform, mods, innerWidth * 0.461f, (70 - badgeSize) * 0.5f, innerWidth * 0.12f, badgeSize, false, true);
                // Rows are added in loop order, so the index captured by each click handler
                // matches its position in carousel.rows.
                carousel.rows.Add(button.transform as RectTransform);
            }
        }

        void HistorySortMenu()
        {
            RectTransform modal; Modal("Sort play history", out modal);
            Label(modal, "履歴の並び順", 32, 30, 660, 48, 27, White);
            string[] labels = { "スコア", "精度", "最大コンボ", "プレイ日時" };
            // The four options share the index order of DrawHistory's sort labels. The button for
            // the current sort is flagged selected.
            for (int i = 0; i < 4; i++)
            {
                int sort = i;
                Button(modal, labels[i], 32, 104 + i * 72, 660, 55,
                       () => { historySort = sort; Drop(popup); RefreshLibraryDetails(); }, Panel, 18)
                    .GetComponent<ButtonPressMotion>().selected = i == historySort;
            }
            Button(modal, historyAscending ? "昇順 ↑" : "降順 ↓", 32, 416, 660, 53,
                   () => { historyAscending = !historyAscending; Drop(popup); RefreshLibraryDetails(); }, Panel, 17);
            Button(modal, "閉じる", 32, 503, 660, 55, () => Drop(popup), Panel, 18);
        }
        /// <summary>
        /// Clears search and collection, widens the star range to 1–8 and resets scrolling, with
        /// centring of the selection requested.
        /// </summary>
        public void FocusCreatedMap()
        {
            search = ""; collectionId = ""; minimumStars = 1; maximumStars = 8;
            songScroll = 0; centerSelection = true;
        }
        /// <summary>
        /// Stars are 1-based and levels 0-based. Stars 3 to 5 test levels 2, 3 and 4.
        /// Enumerable.Range throws when maximumStars is below minimumStars.
        /// </summary>
        bool MatchesStars(SongEntry song) => Enumerable.Range(minimumStars - 1, maximumStars - minimumStars + 1).Any(song.HasDifficulty);
        int VisibleLevels(SongEntry song) => Enumerable.Range(minimumStars - 1, maximumStars - minimumStars + 1).Count(song.HasDifficulty);
        /// <summary>
        /// Gives the same bounds as the Range helpers, written as a direct comparison.
        /// </summary>
        bool VisibleDifficulty(SongEntry song, int level) => level >= minimumStars - 1 && level < maximumStars && song.HasDifficulty(level);
        /// <summary>
        /// First throws InvalidOperationException when no level is in range, so a song should pass
        /// MatchesStars before this is called.
        /// </summary>
        int FirstVisibleLevel(SongEntry song) => Enumerable.Range(minimumStars - 1, maximumStars - minimumStars + 1).First(song.HasDifficulty);
    }
}
