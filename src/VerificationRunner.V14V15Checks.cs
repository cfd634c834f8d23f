/*
 * Runs scripted checks against the live app, one coroutine per area, and reports each outcome
 * through Check and screenshots through Capture. Each pass drives the UI by calling handlers
 * directly, or through reflection for non-public members, and waits in real time so menu
 * animations can settle before it measures layout. The two revision passes save the difficulty,
 * and for the second also the settings, at the start and put them back before returning to the
 * library. The YouTube pass tests tool validation against an empty folder and then against the
 * bundled folder, fetches one URL and removes what it downloaded.
 */
using System.Collections;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace HopSlash {
    public partial class VerificationRunner : MonoBehaviour {
        IEnumerator RevisionV14Checks() {
            // Used to reach the non-public GameUI.MapContext method through reflection.
            var flags = BindingFlags.Instance | BindingFlags.NonPublic;
            // Saved so the difficulty changes made below can be undone at the end; the song is
            // reused for the delete popup and the retention check.
            int previousDifficulty = app.Difficulty;
            SongEntry song = app.Selected;
            Queue(Vector2.zero, 0);
            app.GoHome();
            // Realtime waits ignore Time.timeScale, so animation delays are measured even if
            // gameplay time is scaled or paused.
            yield return new WaitForSecondsRealtime(.35f);
            // A missing child path makes Find return null and the GetComponent call throw, which
            // ends the coroutine at this point.
            Check(app.UI.transform.Find("Home/Blurred stage background").GetComponent<Graphic>().material.shader.name == "HopSlash/FrostBackdrop", "Menus without artwork display the live blurred stage");
            Check(app.UI.GetComponentsInChildren<NavMorph>().All(n => n.label.fontStyle == FontStyle.Normal), "Navigation labels use their font weight without synthetic bold");
            var pulse = app.UI.GetComponentInChildren<IconPulse>();
            var pointer = new PointerEventData(EventSystem.current) { button = PointerEventData.InputButton.Left };
            // Calls the click handler directly, with no raycast, so the result does not depend on
            // what lies under the pointer.
            pulse.OnPointerClick(pointer);
            yield return new WaitForSecondsRealtime(.08f);
            Check(Mathf.Abs(pulse.icon.localScale.y - 1f) < .001f && pulse.icon.localRotation == Quaternion.identity, "Menu playback animation keeps its vertical size and orientation");
            app.GoLibrary();
            while (app.SelectionLoading || app.Busy) yield return null;
            yield return new WaitForSecondsRealtime(.7f);
            var allMaps = app.UI.GetComponentsInChildren<Button>().First(b => b.name == "Button ALL MAPS");
            var addMap = app.UI.GetComponentsInChildren<Button>().First(b => b.name == "Button +");
            var corners = new Vector3[4];
            var addCorners = new Vector3[4];
            ((RectTransform)allMaps.transform).GetWorldCorners(corners); ((RectTransform)addMap.transform).GetWorldCorners(addCorners);
            Check(corners[2].x + 4f < addCorners[0].x, "ALL MAPS and collection add button have a clear gap");
            var scroll = app.UI.GetComponentInChildren<LibraryAutoScroll>().GetComponent<SmoothScrollRect>();
            // scaleFactor converts reference-layout units into screen pixels; the corners array is
            // reused here for the viewport.
            scroll.viewport.GetWorldCorners(corners); float scale = app.UI.GetComponent<Canvas>().scaleFactor;
            // With scale 2, the viewport top must sit at Screen.height - 116 and its bottom at
            // 156, each within 1 px.
            Check(Mathf.Abs(corners[1].y - (Screen.height - 58f * scale)) < 1f && Mathf.Abs(corners[0].y - 78f * scale) < 1f, "Cards extend behind search controls and clip only at the top and bottom menus");
            var levels = app.UI.GetComponentsInChildren<Button>().Where(x => x.name.StartsWith("Difficulty ")).ToArray();
            bool visible = true;
            // The last row is selected first and then the first row, so each selection has to
            // scroll the list toward the opposite end.
            foreach (var level in new[] { levels.Last(), levels.First() }) {
                float before = scroll.content.anchoredPosition.y;
                level.onClick.Invoke();
                yield return new WaitForSecondsRealtime(.05f);
                // Checks only that the content moved more than 0.5 units within 50 ms; the 1.05 s
                // wait that follows lets the motion finish.
                Check(Mathf.Abs(scroll.content.anchoredPosition.y - before) > .5f, "Difficulty centering begins within 50 ms of selection");
                yield return new WaitForSecondsRealtime(1.05f);
                ((RectTransform)level.transform).GetWorldCorners(corners);
                // Both rows must end up between 78 and Screen.height - 238 scaled pixels, and one
                // failure keeps visible false.
                visible &= corners[0].y >= 78f * scale && corners[1].y <= Screen.height - 238f * scale;
                // For a 1080 px screen at scale 1, the target is (1080 - 249 + 78) / 2 = 454.5,
                // and the row midpoint must lie within 3 px of it.
                float center = (corners[0].y + corners[1].y) * .5f; float target = (Screen.height - 249f * scale + 78f * scale) * .5f;
                Check(Mathf.Abs(center - target) < 3f, "Selected difficulty settles at the centre of the usable list area");
            }
            Check(visible, "Selecting the first or last difficulty scrolls that entire row into the unobstructed area");
            // The StarMedallion test relies on Unity's implicit bool conversion, which is false
            // when the component is missing.
            Check(levels.All(x => x.GetComponentInChildren<StarMedallion>() && !x.GetComponentsInChildren<Text>().Any(t => t.text.Contains("★"))), "Difficulty badges contain a star and integer, with no repeated star column");
            var maps = app.UI.GetComponentsInChildren<Button>().Where(x => x.name.StartsWith("Map ")).ToArray();
            var selected = maps.First(x => x.name == "Map " + app.LibrarySong.id);
            // Find throws if any map lacks the outline child; the selected card must also have the
            // highest sibling index, because later siblings are drawn over earlier ones.
            Check(maps.Count(x => x.transform.Find("Selected map outline").GetComponent<NeonSurface>().enabled) == 1 && selected.transform.GetSiblingIndex() > maps.Where(x => x != selected).Max(x => x.transform.GetSiblingIndex()), "Only the selected map has the rainbow outline and draws above its neighbours");
            // Negated so that rows further down the list have larger positive offsets.
            float selectedY = -((RectTransform)selected.transform).anchoredPosition.y;
            // For example, a 90-unit map card over a 40-unit difficulty row gives exactly 2.25.
            Check(Mathf.Abs(((RectTransform)selected.transform).rect.height / ((RectTransform)levels[0].transform).rect.height - 2.25f) < .01f, "Map and slim difficulty heights match the reference ratio of 2.25 to 1");
            Check(maps.Where(x => x != selected).All(x => Mathf.Abs(-((RectTransform)x.transform).anchoredPosition.y - selectedY) >= 82f), "The selected map card does not overlap adjacent map cards");
            yield return Capture("v14-library.png");
            // SelectionChanged rebuilds the panel for difficulty 2, so the play record lookup
            // below sees that difficulty's records.
            app.Difficulty = 2; app.UI.SelectionChanged(); yield return new WaitForSecondsRealtime(.35f);
            var history = app.UI.GetComponentsInChildren<Button>().FirstOrDefault(x => x.name.StartsWith("Play record "));
            // The record check is skipped when the chart has no saved plays.
            if (history) {
                // Simulates release and exit after the click so the hover and pressed states have
                // to fade back on their own.
                history.onClick.Invoke(); history.GetComponent<ButtonPressMotion>().OnPointerUp(pointer);
                history.GetComponent<ButtonPressMotion>().OnPointerExit(pointer);
                yield return new WaitForSecondsRealtime(.4f);
                Check(history.GetComponent<HistorySurface>().hover < .02f && !history.GetComponent<ButtonPressMotion>().selected, "A clicked score record returns to its unpressed appearance");
            }
            // The two single-frame yields let the popup build and then lay out before its caption
            // and progress child are read.
            typeof(GameUI).GetMethod("MapContext", flags).Invoke(app.UI, new object[] { song });
            yield return null;
            var hold = app.UI.GetComponentInChildren<HoldToConfirm>();
            yield return null;
            Check(hold.GetComponentInChildren<Text>().text == "DELETE" && !hold.transform.Find("Hold progress").gameObject.activeSelf, "DELETE starts with a plain caption and no visible progress dot");
            hold.OnPointerDown(pointer);
            // Holds for 0.55 s, well short of a full confirm, so a partial fill can be measured.
            yield return new WaitForSecondsRealtime(.55f);
            var clip = (RectTransform)hold.transform.Find("Hold progress");
            var ghost = hold.GetComponentsInChildren<Text>().First(x => x.name == "Inverted DELETE");
            // A width between 90 and 180 means a partial fill, and the inverted label's red
            // channel below 0.05 shows it is drawn dark.
            Check(clip.rect.width > 90f && clip.rect.width < 180f && clip.rect.height == ((RectTransform)hold.transform).rect.height && ghost.color.r < .05f, "DELETE fills the full button height from the left and clips a dark copy of its label");
            yield return Capture("v14-delete-hold.png");
            hold.OnPointerUp(pointer); yield return null;
            // Releasing early must hide the fill and leave the song in app.Songs.
            Check(app.Songs.Contains(song) && !clip.gameObject.activeSelf, "Releasing the partial hold clears the entire fill and retains the map");
            app.UI.ClosePopup(); app.UI.Tutorial(); yield return new WaitForSecondsRealtime(.2f);
            var help = app.UI.GetComponentInChildren<Scrollbar>();
            Check(help && help.IsActive() && help.size < 1f, "Help always shows a scrollbar with a proportional thumb");
            // Sets the scrollbar value directly and waits one frame so the linked scroll rect can
            // follow.
            help.value = .05f; yield return null;
            Check(help.GetComponentInParent<RectTransform>().parent.GetComponentsInChildren<SmoothScrollRect>().Any(x => x.content.anchoredPosition.y > 300f), "Dragging the Help scrollbar navigates to lower sections");
            yield return Capture("v14-help-bottom.png");
            app.UI.ClosePopup(); app.Difficulty = 2; app.UI.SelectionChanged();
            yield return new WaitForSecondsRealtime(.9f);
            var easy = app.UI.GetComponentsInChildren<Button>().FirstOrDefault(x => x.name == "Difficulty 3");
            if (easy) {
                // rect.center is in local space, so TransformPoint turns it into the world point
                // that is clicked.
                Vector2 point = easy.transform.TransformPoint(((RectTransform)easy.transform).rect.center);
                // The two clicks 0.18 s apart hit the same screen point while the list is still
                // re-centering, so they may land on different rows.
                yield return ClickPoint(point); yield return new WaitForSecondsRealtime(.18f); yield return ClickPoint(point); yield return new WaitForSecondsRealtime(.2f);
                Check(!app.Running, "A different row moving under the original pointer does not launch a chart");
                yield return new WaitForSecondsRealtime(.6f);
                // The point is taken again once the list has settled, and again for the second
                // click, so both clicks land on the same row.
                point = easy.transform.TransformPoint(((RectTransform)easy.transform).rect.center);
                yield return ClickPoint(point); yield return ClickPoint(easy.transform.TransformPoint(((RectTransform)easy.transform).rect.center)); yield return new WaitForSecondsRealtime(.2f);
                Check(app.Running && app.Difficulty == 3, "Two clicks on the same difficulty start that chart");
                app.IsPractice = true;
            }
            // Restores the saved difficulty and returns to the library whether or not the
            // double-click branch ran.
            app.Difficulty = previousDifficulty; app.GoLibrary();
        }
        IEnumerator RevisionV15Checks() {
            // The settings are serialized to JSON so every field can be restored exactly with
            // FromJson at the end.
            string saved = JsonUtility.ToJson(app.Settings);
            var song = app.Selected;
            int difficulty = app.Difficulty;
            Queue(Vector2.zero, 0);
            app.GoLibrary();
            yield return new WaitForSecondsRealtime(.9f);
            // Sorting by name is a string sort, so it matches numeric order only while the
            // difficulty numbers have the same number of digits.
            var levels = app.UI.GetComponentsInChildren<Button>().Where(b => b.name.StartsWith("Difficulty ")).OrderBy(b => b.name).ToArray();
            bool spacing = true;
            // Each row must sit exactly 45 units below the one before it, e.g. y values 0, -45,
            // -90, within 0.1.
            for (int i = 1; i < levels.Length; i++) spacing &= Mathf.Abs(((RectTransform)levels[i].transform).anchoredPosition.y - ((RectTransform)levels[i - 1].transform).anchoredPosition.y + 45f) < .1f;
            Check(spacing, "Slim difficulty rows have five-pixel gaps");
            var selected = app.UI.GetComponentsInChildren<Button>().First(b => b.name == "Map " + app.LibrarySong.id);
            var outline = (RectTransform)selected.transform.Find("Selected map outline");
            selected.GetComponent<ButtonPressMotion>().OnPointerDown(new PointerEventData(EventSystem.current) { button = PointerEventData.InputButton.Left });
            // A 0.12 s press and release, then 0.4 s for the press motion to settle before the
            // outline is compared with the card.
            yield return new WaitForSecondsRealtime(.12f); selected.GetComponent<ButtonPressMotion>().OnPointerUp(new PointerEventData(EventSystem.current)); yield return new WaitForSecondsRealtime(.4f);
            var corners = new Vector3[4]; var outlineCorners = new Vector3[4];
            ((RectTransform)selected.transform).GetWorldCorners(corners); outline.GetWorldCorners(outlineCorners);
            // Each of the four outline corners must be within 0.1 world units of the matching card
            // corner.
            Check(Enumerable.Range(0, 4).All(i => Vector3.Distance(outlineCorners[i], corners[i]) < .1f) && outline.GetComponent<NeonSurface>().cornerRadius == 14f, "Selected map outline remains aligned after a click and uses the card corner radius");

            var scroll = app.UI.GetComponentInChildren<LibraryAutoScroll>().GetComponent<SmoothScrollRect>();
            // The x positions are recorded before scrolling so each row's own horizontal shift can
            // be compared afterwards.
            var before = levels.Select(b => ((RectTransform)b.transform).anchoredPosition.x).ToArray();
            // Raises the user-scroll event as a real drag would, then shifts the content up by 170
            // units.
            scroll.onUserScroll?.Invoke();
            scroll.content.anchoredPosition += new Vector2(0, 170f);
            yield return new WaitForSecondsRealtime(.5f);
            var horizontal = levels.Select((b, i) => ((RectTransform)b.transform).anchoredPosition.x - before[i]).ToArray();
            // A spread of more than 2 between the rows' shifts shows they do not all move by one
            // shared offset.
            Check(horizontal.Max() - horizontal.Min() > 2f && horizontal.Any(v => Mathf.Abs(v) > 1f), "Difficulty cards individually follow their own screen-height arc during scrolling");
            app.UI.OpenSettings(); yield return new WaitForSecondsRealtime(.2f);
            Check(!app.UI.GetComponentsInChildren<Button>().First(b => b.name == "Button DISPLAY").GetComponent<NeonSurface>().navigationAction, "DISPLAY is not mistaken for the PLAY navigation button");
            app.UI.CloseSettings(); app.UI.SelectionChanged(); yield return new WaitForSecondsRealtime(.8f);

            var pick = new GameSettings { noFail = true, freeDirection = true, nightcore = true, mirror = true };
            // AutoPlay is toggled on top of four mods and Clamp runs, after which all five flags
            // must remain set and the multiplier must be zero.
            ModRules.Toggle(pick, PlayMods.AutoPlay); pick.Clamp();
            Check(ModRules.From(pick) == (PlayMods.NoFail | PlayMods.FreeCut | PlayMods.Nightcore | PlayMods.Mirror | PlayMods.AutoPlay) && ModRules.Multiplier(ModRules.From(pick)) == 0f, "AUTO PLAY preserves every selected mod and has a zero score multiplier");
            foreach (var mod in ModRules.All.Where(m => m != PlayMods.AutoPlay)) {
                // Each pass starts from AutoPlay alone, with noFail set false explicitly, so only
                // the tested mod can add a flag.
                pick = new GameSettings { noFail = false, autoPlay = true };
                ModRules.Toggle(pick, mod);
                Check(pick.autoPlay && (int)ModRules.From(pick) == ((int)PlayMods.AutoPlay | (int)mod), "Selecting " + mod + " preserves active AUTO PLAY");
                ModRules.Toggle(pick, PlayMods.AutoPlay);
                Check(!pick.autoPlay && ModRules.From(pick) == mod, "Turning AUTO off preserves " + mod);
            }
            // Runs with AutoPlay as the only enabled mod; the saved settings are restored after
            // the run.
            app.Settings = new GameSettings { autoPlay = true }; app.Settings.Clamp(); app.ApplySettings(false);
            app.StartRun();
            // The history count and the stored record are captured so the check after Finish can
            // show that neither changed.
            int history = app.History.records.Count;
            string oldRecord = GamePrefs.GetString(app.RunRecordKey, "");
            var flags = BindingFlags.Instance | BindingFlags.NonPublic;
            // Three notes at 0.2, 0.4 and 0.6 s replace the chart, so the 0.95 s wait covers all
            // of them.
            app.Chart = new System.Collections.Generic.List<SlashNote> {
                new SlashNote { time=.2f, x=-1.725f, y=.9f, direction=0 },
                new SlashNote { time=.4f, x=1.725f, y=.9f, direction=4 },
                new SlashNote { time=.6f, x=-.575f, y=3.2f, direction=-1 }
            };
            // Resets the private note cursor to the first note of the replaced chart before
            // rescheduling.
            typeof(HopSlashApp).GetField("nextNote", flags).SetValue(app, 0);
            typeof(HopSlashApp).GetMethod("Schedule", flags).Invoke(app, new object[] { 0f, 0f });
            yield return new WaitForSecondsRealtime(.95f);
            Check(app.Hits == 3 && app.Perfects == 3 && app.Misses == 0 && app.Score == 0, "AUTO PLAY cuts every note automatically while retaining a zero score");
            var hudTitle = app.UI.GetComponentsInChildren<Text>().First(t => t.name == "Playing song title");
            Check(Mathf.Abs(hudTitle.rectTransform.anchoredPosition.y + 15f) < .1f, "Gameplay song title returns to its top margin");
            yield return Capture("v15-autoplay-hud.png");
            // Moves the private timing anchors to the playback end and to the current DSP clock
            // before Finish is called.
            typeof(HopSlashApp).GetField("anchorTime", flags).SetValue(app, app.PlaybackEnd);
            typeof(HopSlashApp).GetField("dspAnchor", flags).SetValue(app, AudioSettings.dspTime);
            app.Finish(false); yield return null;
            Check(app.History.records.Count == history && GamePrefs.GetString(app.RunRecordKey, "") == oldRecord && !app.NewBest, "Completed AUTO PLAY cannot save history or a personal best");
            // The result screen must show the 記録対象外 label.
            Check(app.UI.GetComponentsInChildren<Text>().Any(t => t.text == "記録対象外"), "AUTO PLAY result clearly marks the session as unranked");

            // Restores every saved setting from the JSON snapshot, then the difficulty.
            app.Settings = JsonUtility.FromJson<GameSettings>(saved); app.ApplySettings(false);
            app.Difficulty = difficulty; app.GoLibrary();
        }
        IEnumerator PortableYouTubeChecks() {
            // Resolves to the Tools/YouTube folder next to the project's data folder; GetFullPath
            // removes the ".." segment.
            string tools = System.IO.Path.GetFullPath(System.IO.Path.Combine(Application.dataPath, "..", "Tools", "YouTube"));
            // The "N" format gives 32 hex digits with no dashes, so each run gets a new, empty
            // folder.
            string empty = System.IO.Path.Combine(Application.temporaryCachePath, "MissingTools-" + System.Guid.NewGuid().ToString("N"));
            System.IO.Directory.CreateDirectory(empty);
            var missing = YouTubeImport.ValidateTools(empty, System.Threading.CancellationToken.None);
            while (!missing.IsCompleted) yield return null;
            // GetBaseException unwraps the task's AggregateException; if nothing was thrown the
            // message is empty and every name check fails.
            string error = missing.Exception?.GetBaseException().Message ?? "";
            Check(YouTubeImport.RequiredTools.All(n => error.Contains(n)), "Missing yt-dlp, FFmpeg, ffprobe and Node.js are each identified individually");
            // Non-recursive delete, which works only because validation left the folder empty.
            System.IO.Directory.Delete(empty);

            var validation = YouTubeImport.ValidateTools(tools, System.Threading.CancellationToken.None);
            while (!validation.IsCompleted) yield return null;
            Check(!validation.IsFaulted, "All four bundled executables start without machine PATH dependencies: " + validation.Exception?.GetBaseException().Message);
            // Stops the pass when the bundle is unusable, because the fetch below needs it.
            if (validation.IsFaulted) yield break;

            // The download folder name contains a space and non-ASCII characters.
            string downloads = System.IO.Path.Combine(Application.temporaryCachePath, "Portable YouTube 検証");
            var fetch = YouTubeImport.Fetch("https://youtu.be/woLeisVIs6A", downloads, tools, s => Debug.Log("Portable YouTube: " + s), System.Threading.CancellationToken.None);
            while (!fetch.IsCompleted) yield return null;
            Check(!fetch.IsFaulted, "Supplied YouTube URL downloads and converts using the relocated bundle: " + fetch.Exception?.GetBaseException().Message);
            if (!fetch.IsFaulted) {
                var download = fetch.Result;
                // The audio file must be larger than 1000 bytes, and the metadata must contain the
                // video id from the URL.
                Check(System.IO.File.Exists(download.audio) && new System.IO.FileInfo(download.audio).Length > 1000 && System.IO.File.Exists(download.image) && download.metadata.Contains("woLeisVIs6A"), "Portable import produces MP3, thumbnail and metadata");
                // Removes the downloaded folder, given with the downloads root it belongs under.
                YouTubeImport.Clean(download.folder, downloads);
            }
        }
    }
}
