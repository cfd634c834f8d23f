/*
 * Exercises the settings screen, the practice-range dialog and the sync guide through xUnit facts
 * that share one GameSession through the "Game" collection. Each fact runs its steps inside
 * game.Run and starts from the home screen. Helpers find controls by searching the app's UI
 * hierarchy for components of a given type. They click a button by invoking its onClick and then
 * advancing two frames so the screen can react, and they find a switch through the text label
 * beside it. Most facts check both the live App.Settings value and what GameSettings.Load reads
 * back, so a change must be saved as well as applied.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace HopSlash.Tests
{
    // The UI rules the jobs rest on: settings rows and search, the practice selection and the sync
    // guide's cancel, driven through the game's own screens.
    [Collection("Game")]
    public class UiRulesTests
    {
        readonly GameSession game;
        public UiRulesTests(GameSession game) { this.game = game; }

        static HopSlashApp App => HopSlashApp.Instance;
        static T[] Controls<T>() => App.UI.GetComponentsInChildren<T>();
        /// <summary>
        /// Matches only active controls, so a button in a hidden tab or a closed dialog counts as
        /// absent and the result is null.
        /// </summary>
        static Button Control(string name) => Controls<Button>().FirstOrDefault(b => b.name == name && b.gameObject.activeInHierarchy);
        /// <summary>
        /// The assert relies on Unity's bool conversion, which is false for a null or destroyed
        /// object, so a missing control fails with its name.
        /// </summary>
        static void Click(string name) { Button b = Control(name); Assert.True(b, "no control " + name); b.onClick.Invoke(); GameSession.Frames(2); }
        /// <summary>
        /// Takes the first Text with exactly this label and the ToggleSwitch under that label's
        /// parent, so a label and its switch must share a row parent; First throws when no label
        /// matches.
        /// </summary>
        static ToggleSwitch Switch(string label) => Controls<Text>().First(t => t.text == label).transform.parent.GetComponentInChildren<ToggleSwitch>();

        [Fact]
        public void SettingsSliderWritesAndSavesTheSettingItShows()
        {
            game.Run(() =>
            {
                GameSession.Home(); App.UI.OpenSettings(); Click("Button AUDIO");
                // Setting value directly raises the slider's change event, which is what the
                // asserts below depend on; they compare to three decimal places because the value
                // is a float.
                Controls<Slider>().First(s => s.name == "効果音 slider").value = .3f;
                Assert.Equal(.3f, App.Settings.effects, 3);
                Assert.Equal(.3f, GameSettings.Load().effects, 3);
                App.UI.CloseSettings();
            });
        }

        [Fact]
        public void SettingsSwitchSavesItsValueAndADisabledRowStaysLocked()
        {
            game.Run(() =>
            {
                // Forces the outline off first, so the click below always turns it on whatever
                // earlier facts in the shared session left behind.
                App.Settings.noteOutline = false; App.ApplySettings(true);
                GameSession.Home(); App.UI.OpenSettings(); Click("Button APPEARANCE");
                // The RAINBOW row is locked while the outline is off and must unlock once it is
                // switched on.
                Assert.False(Switch("RAINBOW").GetComponent<Button>().interactable);
                Switch("ノーツの輪郭を光らせる").GetComponent<Button>().onClick.Invoke();
                GameSession.Frames(2);
                Assert.True(App.Settings.noteOutline);
                Assert.True(GameSettings.Load().noteOutline);
                Assert.True(Switch("RAINBOW").GetComponent<Button>().interactable);
                App.UI.CloseSettings();
            });
        }

        [Fact]
        public void SettingsSearchListsMatchingRowsFromEveryTab()
        {
            game.Run(() =>
            {
                GameSession.Home(); App.UI.OpenSettings(); Click("Button APPEARANCE");
                // Assigning text raises the field's change event; the two frames that follow let
                // the list rebuild before the checks.
                Controls<InputField>().First(f => f.name == "Input 設定を検索").text = "消音";
                GameSession.Frames(2);
                // The matching switch row must be listed while a slider whose label does not match
                // is absent.
                Assert.NotNull(Switch("別ウィンドウでは消音"));
                Assert.DoesNotContain(Controls<Slider>(), s => s.name == "ソード RED slider");
                App.UI.CloseSettings();
            });
        }

        /// <summary>A 24 s silent song whose charts are ready, so practice needs no decoding.</summary>
        static SongEntry PracticeSong()
        {
            // Reuses the song if an earlier fact in the shared session already added it, so
            // App.Songs never gets a second entry with this id.
            SongEntry song = App.Songs.FirstOrDefault(s => s.id == "ui-rules-practice");
            if (song != null) return song;
            // 48000 × 24 mono samples at 48000 Hz make a 24 s clip, and the 240 analysis frames at
            // 0.1 s each also cover 24 s.
            song = new SongEntry
            {
                id = "ui-rules-practice", title = "UI rules practice", artist = "Tests",
                clip = AudioClip.Create("UI rules practice", 48000 * 24, 1, 48000, false),
                analysis = new SongAnalysis { duration = 24f, bpm = 120f, energy = new float[240], intensity = new float[240], frameStep = .1f },
                chartWideJumps = true, charts = new List<SlashNote>[8]
            };
            // Fills all eight chart slots with the same two notes, at 4 s and 5 s.
            for (int d = 0; d < 8; d++) song.charts[d] = new List<SlashNote> { new SlashNote { time = 4, x = 1, y = 1, direction = 2 }, new SlashNote { time = 5, x = -1, y = 1, direction = 2 } };
            App.Songs.Add(song);
            return song;
        }

        [Fact]
        public void PracticeApplyRefusesAnUnfinishedSelection()
        {
            game.Run(() =>
            {
                GameSession.Home();
                // The stored practice range of 2 to 9 s is what Apply must leave untouched.
                App.Selected = PracticeSong(); App.ConfigurePractice(2, 9, false);
                App.GoLibrary(); GameSession.Frames(2);
                // Opens the selection at 0 to 24 s; per the asserts below, Apply keeps
                // PracticeStart at 2, PracticeEnd at 9, and the dialog open.
                App.UI.OpenPracticeSelection(0, 24, false, false); GameSession.Frames(1);
                Click("Button 適用");
                Assert.Equal(2f, App.PracticeStart, 3);
                Assert.Equal(9f, App.PracticeEnd, 3);
                Assert.True(Control("Button 練習を開始"), "the dialog stays open");
                Click("Button CANCEL");
                // Once CANCEL closes the dialog, Control finds no active start button and returns
                // null.
                Assert.False(Control("Button 練習を開始"));
            });
        }

        [Fact]
        public void SyncGuideCancelKeepsTheSavedOffset()
        {
            game.Run(() =>
            {
                GameSession.Home();
                // Captured before the guide opens, so it can be compared after cancelling.
                float saved = App.Settings.offsetMs;
                App.UI.OpenSyncGuide(); GameSession.Frames(1);
                Click("Button +10");
                // The +10 button changes only the guide's own OffsetMs; for example, a saved 0
                // becomes 10 there.
                Assert.Equal(saved + 10, App.UI.GetComponentInChildren<AudioSyncGuide>().OffsetMs);
                Click("Button CANCEL");
                // CANCEL removes the guide, and both the live setting and the saved file must
                // still hold the original offset.
                Assert.False(App.UI.GetComponentInChildren<AudioSyncGuide>());
                Assert.Equal(saved, App.Settings.offsetMs);
                Assert.Equal(saved, GameSettings.Load().offsetMs);
            });
        }
    }
}
