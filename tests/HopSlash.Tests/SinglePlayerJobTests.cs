/*
 * Exercises the game's single-player flows end to end by sending typed command lines to the
 * Player, and separately launches the Player as a process of its own to check help links, quitting
 * and two JSON reports. The first class shares one GameSession through the "Game" collection, and
 * each test runs its body inside game.Run. Helpers turn intents into command strings: Map makes
 * and imports songs, Choose selects a map and difficulty, Search filters the library and Slash
 * aims the blade. State lives on in that shared session, so songs are imported once and found
 * again by title, and several tests that change saved settings restore them in finally blocks. The
 * second class starts a fresh Player with a throwaway data folder for each test, pipes commands to
 * its standard input, waits for it to exit, and reads back its exit code, its output and a report
 * file.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using HopSlashPlayer;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

namespace HopSlash.Tests
{
    // The single-player jobs as a user does them in the Player (its typed commands), on short songs
    // made with ffmpeg and imported the way the audio browser imports a picked file.
    [Collection("Game")]
    public class SinglePlayerJobTests
    {
        /// <summary>
        /// The session fixture shared by every test in the collection; its DataDirectory roots the
        /// media folder and is the prefix that the image paths are checked against.
        /// </summary>
        readonly GameSession game;
        public SinglePlayerJobTests(GameSession game) { this.game = game; }

        /// <summary>
        /// The running app instance that every helper drives and every assertion reads its state
        /// from.
        /// </summary>
        static HopSlashApp App => HopSlashApp.Instance;

        /// <summary>
        /// Sends the lines to the session's Player and returns its text output; after a "screen"
        /// command that output is the screen dump that Height and the Contains checks search.
        /// </summary>
        static string Player(params string[] lines) => GameSession.Player(lines);

        /// <summary>Typed into a field just focused (which selects all of its text), a backspace empties it.</summary>
        const string Erase = "type \b";

        /// <summary>Types into the library's search field, then scrolls the list (which keeps its offset from before) back
        /// to its top with the wheel, so the cards found are not left under the search bar.</summary>
        static string[] Search(string text) => new[] { "click 検索 — 曲名 / Artist", "type " + text, "mouse 0 -400", "wheel 20", "wait .5" };

        /// <summary>The height on screen of the first control or text that shows the label.</summary>
        static float Height(string screen, string label)
        {
            // First throws if no line of the dump contains the label, so a missing label fails the
            // test here rather than giving a height.
            string line = screen.Split('\n').First(l => l.Contains(label));
            // Takes the text after the last comma up to the first space and parses it with the
            // invariant culture, so the result does not depend on the machine's decimal separator;
            // a line ending in ",412.5 px" gives 412.5.
            return float.Parse(line.Substring(line.LastIndexOf(',') + 1).Split(' ')[0], CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Builds a relative pointer move with at most two decimals and a point as the separator on
        /// every locale; a delta of (12.345, -3) becomes "mouse 12.35 -3".
        /// </summary>
        static string Mouse(Vector2 delta) => string.Format(CultureInfo.InvariantCulture, "mouse {0:0.##} {1:0.##}", delta.x, delta.y);

        /// <summary>Moves the free pointer to a point across a control (0 left edge, 1 right edge) and clicks there.</summary>
        static void ClickAt(Component control, float across = .5f)
        {
            // Works in the control's local rect, so `across` is a fraction of its width: with xMin
            // -100 and xMax 100, 0.45 lands at local x -10, on the vertical centre.
            var rect = (RectTransform)control.transform;
            // A null camera maps the world point straight to screen pixels.
            Vector2 point = RectTransformUtility.WorldToScreenPoint(null, rect.TransformPoint(new Vector2(Mathf.Lerp(rect.rect.xMin, rect.rect.xMax, across), rect.rect.center.y)));
            // The mouse command moves relative to where the pointer is, so the move is the target
            // minus the pointer's current position, read from the input system.
            Player(Mouse(point - UnityEngine.InputSystem.Mouse.current.position.ReadValue()), "click");
        }

        /// <summary>A song with a beat every half second over a tone (its pitch makes the file unique), imported once.</summary>
        SongEntry Map(string title, int hertz, int seconds)
        {
            // Returns a song already in the library under this title, so repeated calls within the
            // shared session import each map only once.
            SongEntry map = App.Songs.Find(s => s.title == title);
            if (map != null) return map;
            // The file name comes from the title, so different titles get different files in the
            // media folder.
            string file = Path.Combine(Media, title + ".wav");
            // Synthesises a tone at `hertz` with amplitude 0.4 plus a 60 Hz thump whose envelope
            // exp(-30·mod(t, 0.5)) restarts every 0.5 s, at 22050 samples per second for
            // `seconds`. -y overwrites an earlier file, -nostdin keeps ffmpeg from waiting on
            // input, and -v error leaves only errors on standard error.
            var ffmpeg = new ProcessStartInfo("ffmpeg", $"-nostdin -v error -y -f lavfi -i \"aevalsrc='0.4*sin(2*PI*{hertz}*t)+0.8*sin(2*PI*60*t)*exp(-30*mod(t,0.5))':s=22050:d={seconds}\" \"{file}\"")
            { UseShellExecute = false, RedirectStandardError = true };
            using (Process process = Process.Start(ffmpeg))
            {
                // Standard error is read to its end before waiting, so a full pipe cannot leave
                // ffmpeg blocked while this thread waits for it to exit.
                string errors = process.StandardError.ReadToEnd();
                process.WaitForExit();
                // A failed render stops the test with ffmpeg's own error text as the message.
                Assert.True(process.ExitCode == 0, errors);
            }
            // The import starts from the home screen.
            GameSession.Home();
            App.ImportPath(file);
            // Polls for up to 30 s until the app is idle and the title appears; on timeout the
            // app's ErrorMessage is reported.
            Assert.True(GameSession.Until(() => !App.Busy && App.Songs.Any(s => s.title == title), 30), App.ErrorMessage);
            return App.Songs.Find(s => s.title == title);
        }

        /// <summary>The 4 s map most jobs play; each job takes its own difficulty, so their records do not mix.</summary>
        SongEntry Song => Map("job-song", 520, 4);

        /// <summary>
        /// Creates the folder on each access; CreateDirectory returns the existing folder when it
        /// is already there.
        /// </summary>
        string Media => Directory.CreateDirectory(Path.Combine(game.DataDirectory, "job media")).FullName;

        /// <summary>Home → PLAY → the map found with the search field → its card → a difficulty row. Practice settings left
        /// by other runs go back to the whole song at normal speed first, through the practice dialog.</summary>
        static void Choose(SongEntry map, int difficulty)
        {
            GameSession.Home();
            // Opens the library, filters it by the title, and clicks the card named after the
            // map's id.
            Player(new[] { "click PLAY" }.Concat(Search(map.title)).Append("click Map " + map.id).ToArray());
            // Waits up to 20 s until the click has made this map the selection and its loading has
            // finished.
            Assert.True(GameSession.Until(() => App.Selected == map && !App.SelectionLoading && !App.Busy, 20));
            // The difficulty rows slide into place after a selection; a click lands only once they stand still.
            Vector3 last = new Vector3(float.NaN, 0, 0);
            Assert.True(GameSession.Until(() =>
            {
                Button row = App.UI.GetComponentsInChildren<Button>().FirstOrDefault(b => b.name == "Difficulty " + difficulty);
                bool still = row && row.transform.position == last;
                if (row) last = row.transform.position;
                return still;
            }, 5), "the difficulty rows kept moving");
            // The search field is cleared after the difficulty click so later library views are
            // not left filtered by this title.
            Player("click Difficulty " + difficulty, "click 検索 — 曲名 / Artist", Erase);
            // Practice is reset only when the speed, the loop or the start differs from a whole
            // song at normal speed, so a clean state costs no dialog.
            if (App.PlaybackSpeed != 1 || App.PracticeLoop || App.PracticeStart > 0) Player("click PRACTICE", "click 全曲に戻す", "click 適用");
            Assert.Equal(difficulty, App.Difficulty);
        }

        /// <summary>Runs frames until the song time the notes are judged on (with the sync offset) reaches the time.</summary>
        static void UntilSongTime(float time, double seconds = 15) =>
            Assert.True(GameSession.Until(() => App.SongTime - App.Settings.offsetMs * .001f * App.EffectiveSpeed >= time, seconds), "the song clock stopped at " + App.SongTime);

        /// <summary>
        /// Slashes chart notes [from, to) as a user aims the blade: the game's pointer moves in front of
        /// each note before it arrives and sweeps 300 px through it, along its arrow or against it, as it
        /// reaches the hit plane.
        /// </summary>
        static void Slash(int from, int to, bool alongArrow = true)
        {
            // The upper bound is clamped to the chart length, so a `to` past the end just slashes
            // to the last note.
            for (int i = from; i < Math.Min(to, App.Chart.Count); i++)
            {
                // Each note is aimed at from its own screen point, so the loop needs no state
                // between notes.
                SlashNote note = App.Chart[i];
                Vector2 at = App.Stage.Camera.WorldToScreenPoint(App.Stage.NotePosition(note, 0));
                // Direction counts in 45° steps: direction 2 gives 90°, so `way` becomes (0, 300),
                // an upward sweep.
                float angle = note.direction * 45 * Mathf.Deg2Rad;
                // A negative direction (a note with no arrow) is swept to the right; alongArrow
                // false flips the sweep so it runs against the arrow.
                Vector2 way = (note.direction < 0 ? Vector2.right : new Vector2(Mathf.Cos(angle), Mathf.Sin(angle))) * (alongArrow ? 300 : -300);
                // 150 ms before the note, the pointer is placed half a sweep behind the note's
                // point.
                UntilSongTime(note.time - .15f);
                // Deltas are divided by the sensitivity because the game scales pointer moves by
                // it: a 150 px move at sensitivity 1.5 is sent as 100.
                Player(Mouse((at - way * .5f - App.PointerPosition) / App.Settings.sensitivity));
                // 20 ms before the note, the full 300 px sweep passes through it.
                UntilSongTime(note.time - .02f);
                Player(Mouse(way / App.Settings.sensitivity));
            }
        }

        [Fact]
        public void PlayJudgesSlashesAndSavesTheResult()
        {
            // Plays difficulty 1 of the job song, slashing the first half correctly and one arrow
            // note the wrong way, then checks the judgement, the results screen and the saved
            // record.
            game.Run(() =>
            {
                SongEntry map = Song;
                Choose(map, 1);
                Player("click PLAY  ›");
                // Right after PLAY the clock is still in its negative lead-in.
                Assert.True(App.Running && App.SongTime < 0);
                // `wrong` is the first arrow note (direction 0 or more) at or after the half-way
                // point; FindIndex gives -1 when there is none, which the next line rejects.
                int aimed = App.Chart.Count / 2, wrong = App.Chart.FindIndex(aimed, n => n.direction >= 0);
                Assert.True(wrong >= 0, "no arrow note to slash the wrong way");
                Slash(0, aimed);
                Assert.True(App.Hits > 0 && App.Score > 0 && App.MaxCombo > 0, $"hits {App.Hits}, score {App.Score}");
                // Right after the slashes, the music's playback time stays within 50 ms of the
                // judged song clock.
                Assert.InRange(Math.Abs(App.Music.time - App.SongTime), 0, .05);
                int hits = App.Hits;
                Slash(wrong, wrong + 1, alongArrow: false);
                UntilSongTime(App.Chart[wrong].time + .3f);
                // Hits stay unchanged when the arrow note is swept backwards.
                Assert.Equal(hits, App.Hits);
                // A miss breaks the combo, costs health, and lowers accuracy below 100 without
                // reaching 0.
                Assert.True(App.Misses > 0 && App.Combo == 0 && App.Health < 1 && App.Accuracy < 100 && App.Accuracy > 0);
                Assert.True(GameSession.Until(() => App.ScreenState == GameScreen.Results, 10));
                string results = Player("screen");
                Assert.Contains("STAGE COMPLETE", results);
                Assert.Contains("NEW PERSONAL BEST", results);
                // The first record History.Sorted gives for this map with these arguments must be
                // the run just played.
                RunRecord record = App.History.Sorted(map.id, 1, 3, false).First();
                Assert.Equal((App.Score, App.Hits), (record.score, record.hits));
                // The record is also written to the history file on disk, found there by its id.
                Assert.Contains(record.id, File.ReadAllText(PlayHistory.FilePath));
                // The best score is kept separately in the prefs under RunRecordKey, with the same
                // score and rank.
                var best = JsonUtility.FromJson<PlayRecord>(GamePrefs.GetString(App.RunRecordKey));
                Assert.Equal((App.Score, record.rank), (best.score, best.rank));
                Player("click ‹  BACK");
            });
        }

        [Fact]
        public void ZeroHealthFailsTheRunUnlessNoFailIsOn()
        {
            game.Run(() =>
            {
                SongEntry map = Song;
                try
                {
                    // Difficulty 7 is played without slashing, so health drains; No Fail is
                    // expected on at the start of this test.
                    Choose(map, 7);
                    Assert.True(App.Settings.noFail);
                    Player("click PLAY  ›");
                    Assert.True(GameSession.Until(() => App.Health <= 0, 12));
                    // Ten more frames at zero health must still leave the run playing while No
                    // Fail is on.
                    GameSession.Frames(10);
                    Assert.Equal(GameScreen.Playing, App.ScreenState);
                    // No Fail is turned off through the mods dialog, and the next line checks that
                    // the change was saved.
                    Player("key Escape", "click BACK TO MENU", "click MODS", "click Mod NO FAIL", "click DONE");
                    Assert.False(GameSettings.Load().noFail);
                    // Counts the records first, so the check after the failed run can show that
                    // nothing was added.
                    int records = App.History.records.Count;
                    Player("click PLAY  ›");
                    // A failed run passes through the Failing screen before reaching Results.
                    Assert.True(GameSession.Until(() => App.ScreenState == GameScreen.Failing, 12));
                    Assert.True(GameSession.Until(() => App.ScreenState == GameScreen.Results, 10));
                    Assert.True(App.Failed && App.Health <= 0);
                    Assert.Contains("STAGE FAILED", Player("screen"));
                    Assert.Equal(records, App.History.records.Count);
                    Player("click ‹  BACK");
                }
                finally { App.Settings.noFail = true; App.Settings.Save(); }
            });
        }

        [Fact]
        public void ModsDialogChangesTheRun()
        {
            game.Run(() =>
            {
                SongEntry map = Song;
                try
                {
                    Choose(map, 3);
                    // Turns on three mods in the dialog; the next lines check that they are saved
                    // and then applied to the run.
                    Player("click MODS", "click Mod AUTO PLAY", "click Mod NIGHTCORE", "click Mod MIRROR", "click DONE");
                    GameSettings saved = GameSettings.Load();
                    Assert.True(saved.autoPlay && saved.nightcore && saved.mirror);
                    int records = App.History.records.Count;
                    Player("click PLAY  ›");
                    // The run's mods are NoFail from the settings plus the three just chosen.
                    Assert.Equal(PlayMods.NoFail | PlayMods.AutoPlay | PlayMods.Nightcore | PlayMods.Mirror, App.RunMods);
                    // Nightcore plays at 1.25 times speed and raises the music's pitch by the same
                    // factor.
                    Assert.Equal((1.25f, 1.25f), (App.EffectiveSpeed, App.Music.pitch));
                    // Mirror negates every note's x compared with the chart of difficulty 3.
                    Assert.Equal(map.GetChart(3).Select(n => -n.x), App.Chart.Select(n => n.x));
                    Assert.True(GameSession.Until(() => App.ScreenState == GameScreen.Results, 12));
                    // Auto play hits every note as Perfect yet scores 0, and the next check shows
                    // that it leaves no record.
                    Assert.True(App.Hits > 0 && App.Perfects == App.Hits && App.Misses == 0 && App.Score == 0);
                    Assert.Contains("AUTO PLAY", Player("screen"));
                    Assert.Equal(records, App.History.records.Count);
                    Player("click ‹  BACK");
                }
                finally { App.Settings.autoPlay = App.Settings.nightcore = App.Settings.mirror = false; App.Settings.Save(); }
            });
        }

        [Fact]
        public void PauseResumeRetryAndVolumeDuringARun()
        {
            game.Run(() =>
            {
                SongEntry map = Song;
                Choose(map, 0);
                Player("click PLAY  ›");
                // Escape pauses a run already 0.3 s in.
                UntilSongTime(.3f);
                Player("key Escape");
                Assert.Equal(GameScreen.Paused, App.ScreenState);
                float paused = App.SongTime;
                Assert.Contains("PAUSED", Player("screen"));
                Player("click RESUME");
                // Resume starts a countdown with the clock held at its paused value.
                Assert.True(App.Running && App.Countdown > 1 && App.SongTime == paused);
                // The clock moves on within 3 s, once the countdown has run out.
                Assert.True(GameSession.Until(() => App.Countdown <= 0 && App.SongTime > paused, 3));
                // Space is a second pause key.
                Player("key Space");
                Assert.Equal(GameScreen.Paused, App.ScreenState);
                Player("click RESUME");
                // The HUD pause button is found by its glyph text and clicked by moving the game
                // pointer onto its centre.
                Button hud = App.UI.GetComponentsInChildren<Button>().First(b => b.GetComponentInChildren<Text>()?.text == "Ⅱ");
                var rect = (RectTransform)hud.transform;
                Vector2 button = RectTransformUtility.WorldToScreenPoint(null, rect.TransformPoint(rect.rect.center));
                Player(Mouse((button - App.PointerPosition) / App.Settings.sensitivity), "click");
                Assert.Equal(GameScreen.Paused, App.ScreenState);
                // Retry restarts with the clock back in its lead-in and no notes judged.
                Player("click RETRY");
                Assert.True(App.Running && App.SongTime < 0 && App.Judged == 0);
                float volume = App.Settings.master;
                Player("wheel -3");
                // Three wheel notches down lower the master volume by 0.03, one hundredth each,
                // and the change is saved at once; three notches up then restore it.
                Assert.Equal(volume - .03f, App.Settings.master, 3);
                Assert.Equal(App.Settings.master, GameSettings.Load().master, 3);
                Player("wheel 3");
                UntilSongTime(1);
                // Holding R for 1.2 s restarts the run without the pause menu.
                Player("hold R 1.2");
                Assert.True(App.Running && App.SongTime < 0);
                Player("key Escape", "click BACK TO MENU");
                Assert.Equal(GameScreen.Library, App.ScreenState);
            });
        }

        [Fact]
        public void PracticeRangeLoopSpeedAndBpmFromTheLibraryAndFromResults()
        {
            game.Run(() =>
            {
                SongEntry map = Song;
                Choose(map, 2);
                // Sets A at 1 s and B at 2.5 s, turns the loop on, sets the speed with a click on
                // its slider, types a BPM of 140, and applies.
                Player("click PRACTICE", "click Practice A time", "type 1", "key Enter", "click Practice B time", "type 2.5", "key Enter",
                       "click Practice loop toggle", "click Practice speed slider", "click Input BPM", "type 140", "click 適用");
                // The BPM typed is stored on the map itself as its bpmOverride.
                Assert.Equal((1f, 2.5f, true, 140f), (App.PracticeStart, App.PracticeEnd, App.PracticeLoop, map.bpmOverride));
                Assert.Equal(.9f, App.PlaybackSpeed, 2);
                Player("click PRACTICE / LOOP", "click 練習を開始");
                Assert.True(App.Running && App.IsPractice && App.PracticeLoopActive);
                Assert.Equal(1f, App.RunStart, 3);
                // The 1.5 s loop at 0.9 speed takes about 1.67 s per pass, so a second pass comes
                // well within 8 s.
                Assert.True(GameSession.Until(() => App.PracticeIteration == 2, 8), "the loop did not repeat");
                // Turns the loop off and moves B to 4 s before A moves to 2.5 s, so A's new value
                // is below B when it is typed; a BPM of 0 clears the map's override.
                Player("key Escape", "click BACK TO MENU", "click PRACTICE / LOOP", "click Practice loop toggle", "click Practice B time", "type 4", "key Enter",
                       "click Practice A time", "type 2.5", "key Enter",
                       "click Input BPM", "type 0", "click 練習を開始");
                Assert.True(App.IsPractice && !App.PracticeLoopActive && map.bpmOverride == 0);
                Assert.Equal(2.5f, App.RunStart, 3);
                // Without the loop the run plays from 2.5 s to the end of the 4 s song and reaches
                // Results.
                Assert.True(GameSession.Until(() => App.ScreenState == GameScreen.Results, 10));
                // From Results, the miss-practice button opens practice; a click on the miss graph
                // followed by a 150 px move and a second click sets the loop, whose start must
                // land between 1.8 and 2.2 s.
                Player("click ミス区間を練習", "click Practice miss graph", "mouse 150 0", "click", "click 練習を開始");
                Assert.True(App.Running && App.PracticeLoopActive);
                Assert.InRange(App.LoopStart, 1.8f, 2.2f);
                // Puts practice back to the whole song so Choose finds nothing to reset in later
                // tests.
                Player("key Escape", "click BACK TO MENU", "click PRACTICE / LOOP", "click 全曲に戻す", "click 適用");
                Assert.False(App.PracticeLoop);
            });
        }

        [Fact]
        public void LibrarySearchSortRandomStarsPreviewAndCoverArt()
        {
            game.Run(() =>
            {
                // Two 3 s maps with their own tones, so both titles match the search "job-short".
                SongEntry alpha = Map("job-short-a", 720, 3), beta = Map("job-short-b", 760, 3);
                string picture = Path.Combine(Media, "cover.png");
                var cover = new Texture2D(64, 32, TextureFormat.RGBA32, false);
                // Fills a 64×32 gradient, which is saved as the PNG picked later as cover art.
                for (int y = 0; y < 32; y++) for (int x = 0; x < 64; x++) cover.SetPixel(x, y, new Color(x / 63f, .3f, y / 31f));
                File.WriteAllBytes(picture, cover.EncodeToPNG());
                GameSession.Home();
                Player(new[] { "click PLAY" }.Concat(Search("job-short")).ToArray());
                string screen = Player("screen");
                Assert.Contains("job-short-a", screen);
                Assert.Contains("job-short-b", screen);
                // The search hides the bundled song that does not match.
                Assert.DoesNotContain("First Light", screen);
                Player("click SORT", "click TITLE", "click SORT", "click ASCENDING ↑");
                screen = Player("screen");
                // After the sort, the two cards' screen heights are compared, and the selection
                // moves to beta.
                Assert.True(Height(screen, "job-short-b LOCAL") > Height(screen, "job-short-a LOCAL"), screen);
                Assert.Equal(beta, App.Selected);
                Player("click SORT", "click DESCENDING ↓");
                // Switching to descending moves the selection to alpha.
                Assert.True(GameSession.Until(() => App.Selected == alpha && !App.SelectionLoading, 10));
                // RANDOM moves the selection to beta; a right-click on it brings alpha back.
                Player("click RANDOM");
                Assert.True(GameSession.Until(() => App.Selected == beta && !App.SelectionLoading, 10));
                Player("rclick RANDOM");
                Assert.True(GameSession.Until(() => App.Selected == alpha && !App.SelectionLoading, 10));
                StarRangeSlider stars = App.UI.GetComponentInChildren<StarRangeSlider>();
                // Clicks at 45% and 85% of the star range slider set the range shown as "4 7";
                // that range hides the difficulty 0 row and keeps difficulty 3.
                ClickAt(stars, .45f);
                ClickAt(stars, .85f);
                Assert.Contains("\"4 7\"", Player("screen"));
                Assert.False(App.UI.GetComponentsInChildren<Button>().Any(b => b.name == "Difficulty 0"));
                Assert.True(App.UI.GetComponentsInChildren<Button>().Any(b => b.name == "Difficulty 3"));
                // Clicks near both ends open the range back to "1 8".
                ClickAt(stars, .02f);
                ClickAt(stars, .98f);
                Assert.Contains("\"1 8\"", Player("screen"));
                // Menu playback starts on; the button turns it and the menu music off, and a
                // second click turns both back on.
                Assert.True(App.Settings.menuPlayback && App.MenuMusic.isPlaying);
                Player("click Button Menu playback");
                Assert.False(App.Settings.menuPlayback || App.MenuMusic.isPlaying);
                Player("click Button Menu playback");
                Assert.True(App.Settings.menuPlayback && App.MenuMusic.isPlaying);
                // Sets cover art through the card's edit menu by typing the PNG's path into the
                // file dialog.
                Player("rclick Map " + alpha.id, "click EDIT MAP", "click SELECT IMAGE", "click フォルダー / 画像ファイルのパス", "type " + picture,
                       "click 開く", "click この画像を設定", "click SAVE CHANGES");
                Assert.Equal(GameScreen.Library, App.ScreenState);
                // The chosen image is copied into the Images folder under the data directory.
                Assert.True(File.Exists(alpha.imagePath) && alpha.imagePath.StartsWith(Path.Combine(game.DataDirectory, "Images")));
                // Waits until the cover cache holds a texture for that path and a card's
                // CoverImage shows that very texture.
                Assert.True(GameSession.Until(() => CoverArt.Cached(alpha.imagePath) is Texture2D art &&
                    App.UI.GetComponentsInChildren<CoverImage>().Any(c => c.artwork == art), 10), "the card shows no cover art");
                // Clears the search so later library views are unfiltered.
                Player("click 検索 — 曲名 / Artist", Erase);
            });
        }

        [Fact]
        public void CollectionsAreMadeFilledRenamedDeletedAndKept()
        {
            game.Run(() =>
            {
                SongEntry map = Song;
                GameSession.Home();
                // Creates a collection from the card's right-click menu; clicking the new name
                // adds the map to it.
                Player(new[] { "click PLAY" }.Concat(Search(map.title)).Concat(new[] { "rclick Map " + map.id, "click COLLECTIONS",
                       "click 新しいコレクション名", "type zz Job Favs", "click CREATE", "click zz Job Favs" }).ToArray());
                MapCollection collection = App.Collections.items.Single(c => c.name == "zz Job Favs");
                Assert.Contains(map.id, collection.songIds);
                // Renames the collection, and the next lines check that the new name and its one
                // song were written to disk.
                Player("click EDIT", "click コレクション名", "type zz Job Picks", "click SAVE", "click DONE");
                MapCollection kept = MapCollections.Load().items.Single(c => c.id == collection.id);
                Assert.Equal(("zz Job Picks", map.id), (kept.name, kept.songIds.Single()));
                // Filters the library by the collection, whose button shows its name and a count
                // of 1; only its map is listed.
                Player("click 検索 — 曲名 / Artist", Erase, "click ALL MAPS", "click zz Job Picks   /   1");
                string screen = Player("screen");
                Assert.Contains(map.title + " LOCAL IMPORT", screen);
                Assert.DoesNotContain("First Light", screen);
                // Leaves the filter, then clicks the collection in the card's menu again, which
                // removes the map from it.
                Player(new[] { "click zz Job Picks", "click ALL MAPS" }.Concat(Search(map.title)).Concat(new[] { "rclick Map " + map.id,
                       "click COLLECTIONS", "click zz Job Picks" }).ToArray());
                Assert.Empty(MapCollections.Load().items.Single(c => c.id == collection.id).songIds);
                // DELETE is clicked twice, the second click confirming; the collection is then
                // gone both in memory and on disk.
                Player("click DELETE", "click DELETE", "click DONE", "click 検索 — 曲名 / Artist", Erase);
                Assert.DoesNotContain(App.Collections.items, c => c.id == collection.id);
                Assert.DoesNotContain(MapCollections.Load().items, c => c.id == collection.id);
            });
        }

        [Fact]
        public void HistoryListsRunsSortsThemAndOpensOne()
        {
            game.Run(() =>
            {
                SongEntry map = Map("job-short-a", 720, 3);
                // The first run is played without slashing, so it scores 0; the retry slashes
                // every note, so it scores above 0.
                Choose(map, 0);
                Player("click PLAY  ›");
                Assert.True(GameSession.Until(() => App.ScreenState == GameScreen.Results, 10));
                Player("click RETRY");
                Slash(0, App.Chart.Count);
                Assert.True(GameSession.Until(() => App.ScreenState == GameScreen.Results, 10));
                Player("click ‹  BACK");
                // Exactly these two runs exist for this map, and the first is the scoring one.
                RunRecord[] runs = App.History.Sorted(map.id, 0, 0, false).ToArray();
                Assert.Equal(2, runs.Length);
                Assert.True(App.Score > 0 && runs[0].score == App.Score && runs[1].score == 0);
                // A row is found by its opening text: a quote, the rank, then the score with group
                // separators in the current culture, such as 12,345.
                string Row(RunRecord run) => "\"" + run.rank + " " + run.score.ToString("N0") + " ";
                string screen = Player("screen");
                // In the default order the scoring run stands above the zero run; after the sort
                // menu change the order flips and the header reads the ascending label.
                Assert.True(Height(screen, Row(runs[0])) > Height(screen, Row(runs[1])), screen);
                Player("click スコア", "click 降順 ↓");
                screen = Player("screen");
                Assert.Contains("スコア ↑", screen);
                Assert.True(Height(screen, Row(runs[1])) > Height(screen, Row(runs[0])), screen);
                // With more runs than the list shows, a row's click brings that run to the middle of the list.
                for (int i = 0; i < 8; i++) App.History.records.Add(new RunRecord { id = "filler " + i, songId = map.id, date = runs[1].date, rank = runs[1].rank });
                Player("click スコア ↑", "click 昇順 ↑");
                // `list` is the row's grandparent; Offset is the row centre's height above the
                // list centre.
                RectTransform row = App.UI.GetComponentInChildren<HistoryCarousel>().rows[4], list = (RectTransform)row.parent.parent;
                float Offset() => row.TransformPoint(row.rect.center).y - list.TransformPoint(list.rect.center).y;
                // Row 4 starts more than 100 units below the middle, so the later check shows that
                // the click moved it.
                Assert.True(Offset() < -100, "row 4 starts below the middle: " + Offset());
                Player("click " + row.name, "wait 1");
                Assert.Equal(row.name, EventSystem.current.currentSelectedGameObject.name);
                // After one second the clicked row is selected and within 10 units of the middle.
                Assert.True(Mathf.Abs(Offset()) < 10, "the clicked run is not in the middle: " + Offset());
            });
        }

        [Fact]
        public void SettingsTabsChangeSaveApplyAndReset()
        {
            game.Run(() =>
            {
                SongEntry map = Song;
                // Finds the label's text and returns the ToggleSwitch that sits beside it under
                // the same parent.
                ToggleSwitch Switch(string label) => App.UI.GetComponentsInChildren<Text>().First(t => t.text == label).transform.parent.GetComponentInChildren<ToggleSwitch>();
                try
                {
                    GameSession.Home();
                    // Changes one or more settings on each tab: palette, note colour, a
                    // sensitivity of 1.5 typed in, the hit sound, the stage and 120 FPS.
                    Player("click OPTION", "click APPEARANCE", "click ROSE", "click ノーツの色", "wheel -5", "wait .5", "click Button CYAN",
                           "click INPUT", "click 感度を数値入力", "type 1.5", "key Enter",
                           "click AUDIO", "click ノーツの切断音", "wheel -5", "wait .5", "click GLASS", "click STAGE", "click OCEAN", "click DISPLAY", "click 120 FPS");
                    // Turns vertical sync on and fullscreen off with clicks on their switches.
                    ClickAt(Switch("垂直同期"));
                    ClickAt(Switch("フルスクリーン"));
                    GameSettings saved = GameSettings.Load();
                    // All these values are saved to disk at once.
                    Assert.Equal((2, 1, 1.5f, 2, 1, 120, true, false), (saved.palette, saved.noteColor, saved.sensitivity, saved.hitSound, saved.stage, saved.fps, saved.vSync, saved.fullscreen));
                    // Leaving fullscreen takes effect at once, in a 1600×900 window.
                    Assert.Equal((false, 1600, 900), (Screen.fullScreen, Screen.width, Screen.height));
                    // In the menus, vSync stays off and the frame rate stays at 60 despite the
                    // saved values; the run started below applies them.
                    Assert.Equal((0, 60), (QualitySettings.vSyncCount, Application.targetFrameRate));
                    Player("click ‹  CLOSE");
                    Choose(map, 0);
                    Player("click PLAY  ›");
                    Assert.Equal((1, 120), (QualitySettings.vSyncCount, Application.targetFrameRate));
                    // F11 switches back to fullscreen at 1920×1080.
                    Player("key Escape", "click BACK TO MENU", "key F11");
                    Assert.Equal((true, 1920, 1080), (Screen.fullScreen, Screen.width, Screen.height));
                    GameSession.Home();
                    Player("click OPTION");
                    foreach (string tab in new[] { "APPEARANCE", "INPUT", "AUDIO", "STAGE", "DISPLAY" })
                        Player("click " + tab, "click RESET DEFAULTS", "click RESET");
                    saved = GameSettings.Load();
                    Assert.Equal((0, 0, 1f, 0, 0, -1, false, true), (saved.palette, saved.noteColor, saved.sensitivity, saved.hitSound, saved.stage, saved.fps, saved.vSync, saved.fullscreen));
                    Player("click ‹  CLOSE");
                }
                finally
                {
                    // Resets all five categories and applies them, even after a failed assertion,
                    // so later tests start from defaults.
                    for (int tab = 0; tab < 5; tab++) App.Settings.ResetCategory(tab);
                    App.ApplySettings(true);
                }
            });
        }

        [Fact]
        public void SyncGuideSetsAndSavesTheOffset()
        {
            game.Run(() =>
            {
                GameSession.Home();
                // Opens the sync guide by searching the settings, and steps from 0 ms by +10, +10
                // and −1 to 19 ms.
                Player("click OPTION", "click AUDIO", "click 設定を検索", "type 同期", "click 音ズレ調整ガイド", "click 0 ms", "click +10", "click +10", "click −1", "click 適用");
                Assert.Equal(19f, App.Settings.offsetMs);
                Assert.Equal(19f, GameSettings.Load().offsetMs);
                // The saved offset of 19 is also shown on the settings screen.
                Assert.Contains("+19 ms", Player("screen"));
                // Sets the offset back to 0 and clears the settings search.
                Player("click 音ズレ調整ガイド", "click 0 ms", "click 適用", "click 設定を検索", Erase, "click ‹  CLOSE");
                Assert.Equal(0f, GameSettings.Load().offsetMs);
            });
        }

        [Fact]
        public void AvatarIsPickedCroppedAndKeptInTheProfile()
        {
            game.Run(() =>
            {
                string picture = Path.Combine(Media, "avatar.png");
                var face = new Texture2D(96, 64, TextureFormat.RGBA32, false);
                // Fills a 96×64 gradient, wider than tall, that is saved and picked as the avatar.
                for (int y = 0; y < 64; y++) for (int x = 0; x < 96; x++) face.SetPixel(x, y, new Color(x / 95f, y / 63f, .6f));
                File.WriteAllBytes(picture, face.EncodeToPNG());
                GameSession.Home();
                // The multiplay screen is set to open on its profile page.
                App.Multi.Page = MultiPage.Profile;
                // The file to pick is given before the button that opens the picker is clicked.
                Player("click MULTIPLAY", "pick " + picture, "click 画像を選ぶ");
                Assert.True(GameSession.Until(() => App.UI.GetComponentsInChildren<Slider>().Any(s => s.name == "Avatar crop zoom slider"), 10), "the crop dialog did not open");
                // The wheel over the preview zooms in, which the slider's value above 1 confirms.
                Player("click Avatar crop preview", "wheel 3", "key Right");
                Assert.True(App.UI.GetComponentsInChildren<Slider>().Single(s => s.name == "Avatar crop zoom slider").value > 1);
                string before = App.Multi.Profile.avatarPath;
                Player("click この範囲で保存");
                // Saving is confirmed by the profile's avatar path changing.
                Assert.True(GameSession.Until(() => App.Multi.Profile.avatarPath != before, 10), "the avatar was not saved");
                string avatar = App.Multi.Profile.avatarPath;
                Assert.True(File.Exists(avatar) && avatar.StartsWith(Path.Combine(game.DataDirectory, "Images")));
                var saved = new Texture2D(2, 2);
                Assert.True(saved.LoadImage(File.ReadAllBytes(avatar)));
                // The saved avatar is 512×512 whatever the source's size.
                Assert.Equal((512, 512), (saved.width, saved.height));
                // The profile stored in the prefs names the new file.
                Assert.Contains(Path.GetFileName(avatar), GamePrefs.GetString("HopSlash.Multi.Profile"));
                GameSession.Home();
            });
        }
    }

    // The jobs that end the Player or read its command line: help links, Quit and the two reports,
    // each in a Player process of its own.
    public class PlayerProcessJobTests
    {
        /// <summary>Starts the Player (DATA in the arguments is its data folder) with the commands and waits until it ends by
        /// itself; returns its exit code, its output and the DATA/report.json it wrote.</summary>
        static (int code, string output, string report) RunPlayer(string arguments, params string[] commands)
        {
            // A unique folder in the temp directory per run, so runs share no data.
            string data = Path.Combine(Path.GetTempPath(), "hopslash-process-" + Guid.NewGuid().ToString("N"));
            // Uses the host from DOTNET_HOST_PATH when it is set, else "dotnet", and runs
            // Player.dll from the test's output folder with the folder as its data directory; DATA
            // in the arguments becomes that folder's path.
            var start = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet",
                $"\"{Path.Combine(AppContext.BaseDirectory, "Player.dll")}\" \"--data-dir={data}\" {arguments.Replace("DATA", data)}")
            { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
            try
            {
                using Process player = Process.Start(start);
                // Both output pipes are read asynchronously before any command is written, so
                // neither fills up and stalls the Player.
                var output = player.StandardOutput.ReadToEndAsync();
                var errors = player.StandardError.ReadToEndAsync();
                // Commands go to standard input one per line, then the stream is flushed so the
                // Player receives them all.
                foreach (string command in commands) player.StandardInput.WriteLine(command);
                player.StandardInput.Flush();
                // Waits 60 s; if the Player has not ended, its whole process tree is killed.
                bool ended = player.WaitForExit(60000);
                if (!ended) player.Kill(true);
                // Waits again after a kill so the exit code can be read and both output reads
                // finish.
                player.WaitForExit();
                Assert.True(ended, "the Player did not end:\n" + output.Result + errors.Result);
                string report = Path.Combine(data, "report.json");
                // The report is null when the Player wrote none.
                return (player.ExitCode, output.Result, File.Exists(report) ? File.ReadAllText(report) : null);
            }
            finally { Directory.Delete(data, true); }
        }

        [Fact]
        public void HelpOpensItsLinksAndQuitEndsThePlayer()
        {
            // Opens help, scrolls its page, clicks the two policy links, closes help, then quits
            // with a confirming click.
            var (code, output, _) = RunPlayer("", "wait 2", "click ?", "click 基本操作", "wheel -30", "wait 1", "click 利用規約", "click プライバシーポリシー",
                                              "click CLOSE", "click Quit", "click QUIT");
            Assert.Equal(0, code);
            // Opening a link is written to the output as an OpenURL line, which these checks find.
            Assert.Contains("OpenURL https://game.example/terms.html", output);
            Assert.Contains("OpenURL https://game.example/privacy.html", output);
            // That text would show a click whose label matched no control.
            Assert.DoesNotContain("no control labelled", output);
        }

        [Fact]
        public void StartupReportStampsEachStageOfTheStart()
        {
            // With the startup report argument the Player writes its report and then ends by
            // itself, with exit code 0.
            var (code, _, report) = RunPlayer("--startup-report=DATA/report.json");
            Assert.Equal(0, code);
            var startup = JsonUtility.FromJson<StartupProbe.Report>(report);
            string[] stages = { "managed-start", "app-awake", "stage-ready", "sounds-ready", "home-built", "first-frame" };
            // Where keeps only the six named stages in their reported order, so other stages may
            // appear, but each of these must appear once in this order.
            Assert.Equal(stages, startup.stages.Select(s => s.name).Where(stages.Contains));
            // OrderBy is stable, so this holds when the stage times never decrease.
            Assert.Equal(startup.stages.OrderBy(s => s.milliseconds), startup.stages);
            Assert.True(startup.longestFrameMs > 0 && startup.memoryMB > 0);
        }

        [Fact]
        public void SelectionReportTimesEachSong()
        {
            // With the selection report argument the Player times selecting songs and then ends by
            // itself.
            var (code, _, report) = RunPlayer("--selection-report=DATA/report.json");
            Assert.Equal(0, code);
            var selection = JsonUtility.FromJson<SelectionProbe.Report>(report);
            Assert.Equal("first-light", selection.selections.Single().song);
            // A song is ready no earlier than its selection was dispatched, and opening the
            // library took measurable time.
            Assert.True(selection.selections[0].readyMs >= selection.selections[0].dispatchMs && selection.libraryOpenMs > 0);
        }
    }
}
