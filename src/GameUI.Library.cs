/*
 * Builds and runs the library screen: a detail card and artwork on the left, a filtered and sorted
 * song list on the right, and action buttons along the bottom. Library() builds the whole page.
 * The search box, the star slider and the filters rebuild only the song list through BuildSongs
 * and the card through RefreshLibraryDetails. The fields search, minimumStars, maximumStars,
 * librarySort, sortDescending and collectionId all feed OrderedLibrarySongs, so the list and
 * MapAfterDeletion see the same order. Difficulty buttons for a row are made later by
 * EnsureLevels, and songScroll keeps the list offset across rebuilds.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace HopSlash
{
    public partial class GameUI : MonoBehaviour
    {
        public void Library()
        {
            // A pending "scroll this song to the top" request is kept only while a selection is
            // still loading; otherwise it is dropped.
            if (!app.SelectionLoading) sortSelectionAtTop = null;
            // A difficultyMask of 0 skips this check. Otherwise a difficulty the song lacks is
            // swapped for its first one before any UI reads app.Difficulty.
            if (app.Selected != null && app.Selected.difficultyMask != 0 && !app.Selected.HasDifficulty(app.Difficulty))
                app.Difficulty = app.Selected.FirstDifficulty;
            // Stores the current list offset in songScroll while songList still exists, so
            // BuildSongs can restore it below.
            RememberList();
            Page("Library", true);
            Footer(app.Multi.Page == MultiPage.MapPicker ? new System.Action(ReturnToMulti) : app.GoHome);
            RectTransform artBackground = Rect("Selected artwork background", root, 0, 0, W, H);
            // Index 1 puts the artwork behind the rest of the page; the song list is later put at
            // index 2, above it.
            artBackground.SetSiblingIndex(1);
            libraryArtwork = artBackground.gameObject.AddComponent<LibraryArtwork>();
            libraryArtwork.Show(app.LibrarySong?.imagePath);
            // The left pane is 43% of the width, held between 445 and 770. For example, W=1280
            // gives 550.4, W=900 gives 387 which rises to 445, and W=2000 gives 860 which drops to
            // 770.
            libraryLeft = Mathf.Clamp(W * 0.43f, 445, 770);
            libraryWidth = W - libraryLeft;
            InputField search = Input(root, "検索 — 曲名 / Artist", libraryLeft + 10, 80, libraryWidth - 20, 47);
            search.text = this.search;
            // Every keystroke rebuilds the whole song list. The detail card is not refreshed here.
            search.onValueChanged.AddListener(v => { this.search = v; BuildSongs(libraryLeft, libraryWidth); });
            RectTransform starRow = Box(root, libraryLeft + 10, 138, libraryWidth - 20, 43, Panel).rectTransform;
            Label(starRow, "難易度", 8, 0, 101, 43, 14, White, TextAnchor.MiddleCenter);
            RectTransform band = Rect("Star range", starRow, 115, 2, libraryWidth - 149, 39);
            StarRangeSlider range = band.gameObject.AddComponent<StarRangeSlider>();
            // DifficultyColors is indexed by star count minus one, so minimumStars and
            // maximumStars must lie between 1 and the array length.
            range.lower = Box(band, 0, 3, 46, 33, Color.Lerp(Panel, DifficultyColors[minimumStars - 1], 0.75f)).rectTransform;
            range.upper = Box(band, 0, 3, 46, 33, Color.Lerp(Panel, DifficultyColors[maximumStars - 1], 0.6f)).rectTransform;
            range.lower.GetComponent<Graphic>().raycastTarget = range.upper.GetComponent<Graphic>().raycastTarget = false;
            range.lowerText = Label(range.lower, "", 0, 0, 46, 33, 13, White, TextAnchor.MiddleCenter);
            range.upperText = Label(range.upper, "", 0, 0, 46, 33, 13, White, TextAnchor.MiddleCenter);
            range.SetRange(minimumStars, maximumStars, false);
            // Stores the new bounds, recolours both handles the same way as at setup, then
            // refilters through ApplyStarFilter.
            range.changed = (lo, hi) =>
            {
                minimumStars = lo; maximumStars = hi;
                range.lower.GetComponent<Graphic>().color = Color.Lerp(Panel, DifficultyColors[lo - 1], 0.75f);
                range.upper.GetComponent<Graphic>().color = Color.Lerp(Panel, DifficultyColors[hi - 1], 0.6f);
                ApplyStarFilter();
            };
            // The index order must match the librarySort cases in OrderedLibrarySongs: 0 title, 1
            // artist, 2 the reversed app.Songs order, 3 stars.
            string[] sorts = { "TITLE", "ARTIST", "DATE ADDED", "STARS" };
            Button(root, "SORT  " + sorts[librarySort] + (sortDescending ? " ↓" : " ↑"), libraryLeft + 10, 191, 185, 36, SortMenu, Panel, 12, false, false);
            // An id with no matching collection shows "ALL MAPS". OrderedLibrarySongs treats that
            // same case as no filter.
            string collection = app.Collections.items.Find(c => c.id == collectionId)?.name ?? "ALL MAPS";
            Button(root, collection, libraryLeft + 204, 191, libraryWidth - 282, 36, CollectionFilter, Panel, 13, false, false);
            Button(root, "+", W - 62, 191, 38, 36, () => CollectionManager(null), Panel, 21, false, false);
            RefreshLibraryDetails();
            BuildSongs(libraryLeft, libraryWidth);
            preloadStatus = Label(root, "", 30, H - 120, libraryLeft - 58, 25, 11, Muted, TextAnchor.MiddleLeft);
            Button(root, "MODS", 209, H - 68, 125, 50, Mods, Panel, 14, false, false);
            // A left click calls RandomMap(false) and a right click calls RandomMap(true).
            Button(root, "RANDOM", 346, H - 68, 125, 50, () => RandomMap(false), Panel, 14, false, false).gameObject.AddComponent<RightClickAction>().action = () => RandomMap(true);
            Button(root, app.PracticeLoop ? "PRACTICE / LOOP" : "PRACTICE", 483, H - 68, 142, 50, Practice, Panel, 14, false, false).GetComponent<ButtonPressMotion>().selected = app.PracticeLoop;
            // The badge strip takes the width left after the fixed buttons, with 150 as the
            // minimum. For example, W=1280 gives 381.
            ModBadges(root, ModRules.From(app.Settings), 643, H - 61, Mathf.Max(150, W - 899), 35, true, false);
            libraryPlay = Button(root, app.Multi.Page == MultiPage.MapPicker ? "マップを追加" : "PLAY  ›", W - 238, H - 68, 216, 50, LibraryPrimaryAction, Teal, 22, false, false);
            libraryPlay.GetComponent<NeonSurface>().rhythmPulse = app.Multi.Page != MultiPage.MapPicker;
            if (app.Multi.Page != MultiPage.MapPicker) libraryPlay.GetComponent<NeonSurface>().accent = Color.clear;
            // Play needs an idle app, an analysed selection and a song inside the star range.
            // SelectionChanged also blocks it while a selection is loading.
            libraryPlay.interactable = !app.Busy && app.Selected?.analysis != null && MatchesStars(app.Selected);
        }
        /// <summary>
        /// If the selected song is in range but its current difficulty is now hidden, it moves to
        /// the first visible level. A song outside the range keeps its difficulty, and the card
        /// shows OUTSIDE RANGE.
        /// </summary>
        private void ApplyStarFilter()
        {
            if (app.Selected != null && MatchesStars(app.Selected) && !VisibleDifficulty(app.Selected, app.Difficulty))
                app.Difficulty = FirstVisibleLevel(app.Selected);
            RefreshLibraryDetails();
            BuildSongs(libraryLeft, libraryWidth);
            if (libraryPlay) libraryPlay.interactable = !app.Busy && app.Selected?.analysis != null && MatchesStars(app.Selected);
        }
        /// <summary>
        /// Throws away and rebuilds the whole detail card. Title, artist and difficulty block stack
        /// down the card, each placed by the running height of the ones above.
        /// </summary>
        private void RefreshLibraryDetails()
        {
            Drop(libraryDetails);
            libraryDetails = Rect("Selected map details", root, 28, 88, libraryLeft - 60, H - 190);
            float wide = libraryLeft - 60f;
            SongEntry entry = app.LibrarySong;
            RectTransform card = Box(libraryDetails, 0, 0, wide, 240, new Color(0.10f, 0.17f, 0.22f)).rectTransform;
            card.name = "Selected map information";
            Label(card, "YOUR LIBRARY", 20, 15, wide - 40, 19, 11, Teal, TextAnchor.MiddleLeft);
            Text title = Label(card, entry?.title ?? "曲を選択", 20, 42, wide - 40, 96, 26, White, TextAnchor.UpperLeft);
            title.resizeTextForBestFit = false;
            while (title.fontSize > 20 && title.preferredHeight > 76f) --title.fontSize;
            title.verticalOverflow = VerticalWrapMode.Overflow;
            // Height is the measured text rounded up plus 8, at least 36. For example, a preferred
            // height of 61.3 gives 70.
            float titleHeight = Mathf.Max(36, Mathf.Ceil(title.preferredHeight) + 8);
            title.rectTransform.sizeDelta = new Vector2(wide - 40, titleHeight);
            Text artist = Label(card, entry?.artist ?? "", 22, 46 + titleHeight, wide - 44, 46, 14, Muted, TextAnchor.UpperLeft);
            artist.resizeTextForBestFit = false;
            artist.verticalOverflow = VerticalWrapMode.Overflow;
            // A missing artist takes no height, so the difficulty block moves up under the title.
            float artistHeight = string.IsNullOrEmpty(entry?.artist) ? 0 : Mathf.Max(22, Mathf.Ceil(artist.preferredHeight) + 4);
            artist.rectTransform.sizeDelta = new Vector2(wide - 44, artistHeight);
            // For example, titleHeight 70 and artistHeight 22 give y = 46+70+22+12 = 150, and the
            // card height becomes 249.
            float y = 46 + titleHeight + artistHeight + 12;
            // Stats are shown only when the song is analysed, its charts are current, a chart
            // exists for the chosen difficulty, and the song is inside the star range.
            bool ready = entry?.analysis != null && entry.HasCurrentCharts && entry.charts[app.Difficulty] != null && MatchesStars(entry);
            if (ready)
            {
                Color detailColor = DifficultyColors[app.Difficulty];
                int count = entry.GetChart(app.Difficulty).Count;
                Label(card, ChartGenerator.Names[app.Difficulty], 20, y, wide - 40, 32, 23, detailColor, TextAnchor.MiddleLeft);
                // NPS is the note count over the song length. For example, 1200 notes over 150
                // seconds shows "1,200 notes / 8.0 NPS".
                Label(card, string.Format("{0:N0} notes    /    {1:0.0} NPS", count, count / entry.analysis.duration), 22, y + 36, wide - 44, 24, 14, White, TextAnchor.MiddleLeft);
                // A positive bpmOverride replaces the analysed BPM.
                Label(card, string.Format("{0}     {1:0.##} BPM", FormatTime(entry.analysis.duration), entry.bpmOverride > 0 ? entry.bpmOverride : entry.analysis.bpm), 22, y + 63, wide - 44, 22, 12, Muted, TextAnchor.MiddleLeft);
            }
            else
            {
                // Three cases: out of range, the difficulty name while waiting for charts, or a
                // "select a song" prompt when nothing is chosen.
                Label(card, entry != null && !MatchesStars(entry) ? "OUTSIDE RANGE" : entry != null ? ChartGenerator.Names[app.Difficulty] : "曲を選択", 22, y, wide - 44, 32, 20, entry != null ? DifficultyColors[app.Difficulty] : White, TextAnchor.MiddleLeft);
                Label(card, entry != null && !MatchesStars(entry) ? "表示範囲の難易度を選択してください" : "音楽の再生準備中", 22, y + 38, wide - 44, 30, 14, Muted, TextAnchor.MiddleLeft);
            }
            // The extra 99 covers the lowest row in either branch (y+63+22 = y+85) plus padding.
            float cardHeight = y + 99;
            card.sizeDelta = new Vector2(wide, cardHeight);
            DrawHistory(wide, ready, cardHeight + 18);
            // Records which song the card now shows.
            detailSelection = entry?.id;
        }
        public void SelectionChanged()
        {
            // Does nothing unless the library page is the current root.
            if (!root || root.name != "Library") return;
            if (app.Selected != null && MatchesStars(app.Selected) && !VisibleDifficulty(app.Selected, app.Difficulty))
                app.Difficulty = FirstVisibleLevel(app.Selected);
            RefreshLibraryDetails();
            centerSelection = true;
            if (sortSelectionAtTop != null)
            {
                // A pending top-scroll request survives only while the song it names is still
                // loading. It scrolls each time that song is reported and is cleared once loading
                // ends or another song is chosen.
                bool target = app.LibrarySong == sortSelectionAtTop;
                if (!app.SelectionLoading || !target) sortSelectionAtTop = null;
                if (target) ScrollLibraryToTop();
            }
            if (libraryArtwork) libraryArtwork.Show(app.LibrarySong?.imagePath);
            if (libraryScroll != null) libraryScroll.StopMovement();
            // Unlike Library and ApplyStarFilter, this also blocks play while the selection is
            // still loading.
            if (libraryPlay) libraryPlay.interactable = !app.SelectionLoading && !app.Busy && app.Selected?.analysis != null && MatchesStars(app.Selected);
        }
        /// <summary>
        /// Builds a lazy query over app.Songs. Search matches title + " " + artist without regard
        /// to case, so one search can span the end of the title and the start of the artist. Blank
        /// or whitespace search applies no filter.
        /// </summary>
        private IEnumerable<SongEntry> OrderedLibrarySongs()
        {
            IEnumerable<SongEntry> ordered = app.Songs.Where(s => MatchesStars(s) &&
                (string.IsNullOrWhiteSpace(search) || (s.title + " " + s.artist).IndexOf(search, System.StringComparison.OrdinalIgnoreCase) >= 0));
            MapCollection filter = app.Collections.items.Find(c => c.id == collectionId);
            if (filter != null) ordered = ordered.Where(s => filter.songIds.Contains(s.id));
            // Case 3 sorts by the highest difficulty index the song has inside the current range.
            // For example, with a range of 3–7 (indices 2–6) and a song with indices 2, 4 and 5,
            // the key is 5. Title breaks ties.
            ordered = librarySort switch
            {
                1 => ordered.OrderBy(s => s.artist, System.StringComparer.CurrentCultureIgnoreCase).ThenBy(s => s.title),
                2 => ordered.Reverse(),
                3 => ordered.OrderBy(s => Enumerable.Range(minimumStars - 1, maximumStars - minimumStars + 1).Where(s.HasDifficulty).Max()).ThenBy(s => s.title),
                _ => ordered.OrderBy(s => s.title, System.StringComparer.CurrentCultureIgnoreCase)
            };
            // Descending reverses whichever order was chosen, including the already reversed case
            // 2.
            if (sortDescending) ordered = ordered.Reverse();
            return ordered;
        }
        /// <summary>
        /// Gives the next visible song, or the previous one if the entry is last, or null if it is
        /// alone or not in the filtered list. For example, in [A, B, C], deleting B gives C and
        /// deleting C gives B.
        /// </summary>
        public SongEntry MapAfterDeletion(SongEntry entry)
        {
            List<SongEntry> songs = OrderedLibrarySongs().ToList();
            int index = songs.IndexOf(entry);
            if (index < 0) return null;
            if (index + 1 < songs.Count) return songs[index + 1];
            return index > 0 ? songs[index - 1] : null;
        }
        /// <summary>
        /// Tears down the old scroll area and makes one card per filtered song. Each difficulty
        /// panel starts hidden and empty until EnsureLevels fills it. LayoutLibrary then positions
        /// everything.
        /// </summary>
        private void BuildSongs(float left, float width)
        {
            RememberList();
            RectTransform oldArea = songList ? songList.parent as RectTransform : null;
            Drop(oldArea);
            libraryRows.Clear();
            paintedFocus = -2;
            IEnumerable<SongEntry> ordered = OrderedLibrarySongs();
            songList = ScrollArea(root, left, 58, width, H - 136, H - 136);
            songList.parent.SetSiblingIndex(2);
            libraryScroll = songList.parent.GetComponent<SmoothScrollRect>();
            // Once the user scrolls by hand, the list stops centring on the selection.
            libraryScroll.onUserScroll = () => centerSelection = false;
            libraryScroll.gameObject.AddComponent<LibraryAutoScroll>().Initialize(libraryScroll, canvas);
            libraryScroll.elasticWheel = true;
            libraryScroll.movementType = ScrollRect.MovementType.Elastic;
            libraryScroll.elasticity = 0.13f;
            foreach (SongEntry song in ordered)
            {
                // A foreach variable is new in each pass, so each card's click chooses its own
                // song.
                Button card = Button(songList, "", 0, 0, width - 20, MapHeight, () => app.ChooseSong(song), Panel, 18, true, false);
                card.name = "Map " + song.id;
                SoftShadow(card.transform, 0, 2, width - 20, MapHeight, 14, 0.30f, 9);
                CoverImage cover = AddCover((RectTransform)card.transform, song.imagePath);
                Label(card.transform, song.title, 22, 13, width - 187, 34, 21, White, TextAnchor.MiddleLeft);
                Label(card.transform, song.artist, 24, 53, width - 190, 23, 13, Muted, TextAnchor.MiddleLeft);
                card.gameObject.AddComponent<RightClickAction>().action = () => MapContext(song);
                RectTransform levelPanel = Rect("Difficulties " + song.id, songList, 0, 0, width, 350);
                LibraryRow row = new LibraryRow { song = song, card = (RectTransform)card.transform, difficulties = levelPanel, group = levelPanel.gameObject.AddComponent<CanvasGroup>(), surface = (GlassSurface)card.targetGraphic, motion = card.GetComponent<ButtonPressMotion>(), cover = cover, x = 100 };
                RectTransform outlineTransform = Rect("Selected map outline", card.transform, 0, 0, width - 20, MapHeight);
                // Stretches the outline to fill the card exactly, whatever the card's size.
                outlineTransform.anchorMin = Vector2.zero; outlineTransform.anchorMax = Vector2.one; outlineTransform.sizeDelta = Vector2.zero; outlineTransform.anchoredPosition = Vector2.zero; outlineTransform.pivot = new Vector2(0.5f, 0.5f);
                NeonSurface ring = outlineTransform.gameObject.AddComponent<NeonSurface>();
                row.outline = ring;
                ring.outlineOnly = true; ring.rhythmPulse = true; ring.cornerRadius = 14;
                ring.raycastTarget = false; ring.hover = 1; ring.color = White;
                // Panels start invisible and inactive.
                row.group.alpha = 0;
                levelPanel.gameObject.SetActive(false);
                libraryRows.Add(row);
            }
            // With no rows, a centred message replaces the list and vertical scrolling is turned
            // off.
            if (libraryRows.Count == 0)
            {
                RectTransform empty = Rect("No matching maps", songList.parent, 0, 0, width, LevelHeight);
                empty.anchorMin = Vector2.zero; empty.anchorMax = Vector2.one;
                empty.offsetMin = Vector2.zero; empty.offsetMax = new Vector2(0, -191);
                Graphic message = Label(empty, "一致するマップがありません", 24, 0, width - 48, LevelHeight, 18, Muted, TextAnchor.MiddleCenter);
                message.rectTransform.anchorMin = Vector2.zero; message.rectTransform.anchorMax = Vector2.one;
                message.rectTransform.offsetMin = new Vector2(24, 0); message.rectTransform.offsetMax = new Vector2(-24, 0);
                libraryScroll.vertical = false;
            }
            // Restores the remembered offset, with negative values set to 0.
            songList.anchoredPosition = new Vector2(0, Mathf.Max(0, songScroll));
            centerSelection = true;
            scrollVelocity = 0;
            LayoutLibrary(true);
        }
        /// <summary>
        /// Builds a row's difficulty buttons once, for every index in the current star range that
        /// the song has. Because BuildSongs makes new rows whenever the range changes, the buttons
        /// are never out of date with the range. child stacks the buttons at LevelPitch apart.
        /// </summary>
        private void EnsureLevels(LibraryRow row)
        {
            if (row.levels.Count > 0) return;
            int child = 0;
            for (int d = minimumStars - 1; d < maximumStars; d++)
            {
                if (!row.song.HasDifficulty(d)) continue;
                // A copy for each pass, because lambdas capture the single shared for-loop
                // variable, which would end at maximumStars.
                int difficulty = d;
                float indent = 58;
                Button level = Button(row.difficulties, "", indent, child++ * LevelPitch, libraryWidth - indent + MapHeight, LevelHeight, () =>
                {
                    app.Difficulty = difficulty;
                    RefreshLibraryDetails();
                    centerSelection = true;
                    scrollVelocity = 0;
                }, DifficultyColors[d], 29, true, true);
                level.name = "Difficulty " + d;
                level.gameObject.AddComponent<DifficultyDoubleClick>().play = () =>
                {
                    // Since && binds tighter than ||, a double-click is ignored if the row's song
                    // is not the current one, or if the app is busy with something other than
                    // loading the selection.
                    if (app.LibrarySong != row.song || app.Busy && !app.SelectionLoading) return;
                    app.Difficulty = difficulty;
                    RequestLibraryAction(row.song, difficulty);
                };
                SoftShadow(level.transform, 21, 9, LevelHeight, 26, 13, 0.11f, 5);
                NeonSurface c = NeonPill(level.transform, "Star number", 21, 7, LevelHeight, 26, DifficultyColors[d], false);
                c.noGlow = true;
                StarMedallion medallion = Rect("Star medallion", c.transform, 6, 6, 14, 14).gameObject.AddComponent<StarMedallion>();
                medallion.color = new Color(0.018f, 0.014f, 0.028f);
                medallion.starColor = DifficultyColors[d];
                medallion.raycastTarget = false;
                // Turns the 0-based index into the 1-based star number shown.
                Label(c.transform, (d + 1).ToString(), 21, 0, 17, 26, 17, new Color(0.018f, 0.014f, 0.028f), TextAnchor.MiddleLeft);
                Text name = Label(level.transform, ChartGenerator.Names[d], 73, 0, libraryWidth - 105, LevelHeight, 20, White, TextAnchor.MiddleLeft);
                name.gameObject.AddComponent<SoftTextShadow>();
                row.levels.Add(level);
                // levels, levelDifficulties, levelSurfaces and levelMotions are parallel lists and
                // must be added to together.
                row.levelDifficulties.Add(d);
                row.levelSurfaces.Add((DifficultySurface)level.targetGraphic);
                row.levelMotions.Add(level.GetComponent<ButtonPressMotion>());
            }
        }
        private void RememberList() { if (songList) songScroll = songList.anchoredPosition.y; }
        private void TickLibrary()
        {
            // Runs only while the library page is the active root and a song list exists.
            if (!root || root.name != "Library" || !root.gameObject.activeInHierarchy || !songList) return;
            // Progress text shows only while preloading is still running and short of the full
            // song count.
            if (preloadStatus) preloadStatus.text = app.LibraryPreloading && app.LibraryReady < app.Songs.Count ? string.Format("ライブラリを準備中 {0} / {1}", app.LibraryReady, app.Songs.Count) : "";
            LayoutLibrary(false);
        }
    }
}
