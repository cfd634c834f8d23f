/*
 * Checks core game rules without the UI: chart generation from a synthesized drum track, hit
 * scoring and swing checks, relative pointer motion, settings migration and record keys. The drum
 * analysis is built once, lazily, and shared by the chart facts. It is fed to
 * ChartGenerator.Analyze through a callback that fills blocks of frames on request. Cell turns a
 * note's x/y back into a grid column and row so the layout rules can be asserted on cells instead
 * of raw coordinates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HopSlash;
using UnityEngine;
using Xunit;

namespace HopSlash.Tests
{
    public class CoreRulesTests
    {
        /// <summary>
        /// 40 s of mono 22.05 kHz drums at 120 BPM: kick on the beat, hats on the eighths, a quiet
        /// first half and a loud second half with a crash every bar.
        /// </summary>
        static readonly Lazy<SongAnalysis> Drums = new Lazy<SongAnalysis>(() =>
        {
            const int rate = 22050;
            // 22050 Hz for 40 s gives 882000 mono samples.
            var pcm = new float[rate * 40];
            // A fixed seed makes the hat and crash noise, and so the analysis, the same on every
            // run.
            var noise = new System.Random(7);
            // Adds a wave into pcm from sample at*rate for the given length, stopping at the
            // array's end; hits that overlap sum.
            void Hit(double at, double seconds, Func<double, double> wave)
            {
                for (int i = (int)(at * rate), n = 0; n < seconds * rate && i < pcm.Length; i++, n++) pcm[i] += (float)wave(n / (double)rate);
            }
            // Eighths are 0.25 s apart starting at 0.25 s, so 156 of them end at 39 s, inside the
            // 40 s buffer; a 0.25 s eighth is 120 BPM.
            for (int eighth = 0; eighth < 156; eighth++)
            {
                // Eighths before 20 s (indices 0–78) play at 0.35 of full level, the rest at full
                // level.
                double at = .25 + eighth * .25, loud = at < 20 ? .35 : 1;
                // Kick on even eighths, i.e. every beat, with pitch falling from 135 Hz towards 55
                // Hz.
                if (eighth % 2 == 0) Hit(at, .3, t => Math.Sin(2 * Math.PI * (55 + 80 * Math.Exp(-t * 30)) * t) * Math.Exp(-t * 10) * .6 * loud);
                // A hat on every eighth, louder on the beat (0.2) than off it (0.12).
                Hit(at, .05, t => (noise.NextDouble() * 2 - 1) * Math.Exp(-t * 80) * (eighth % 2 == 0 ? .2 : .12) * loud);
                // A crash every 8 eighths (2 s, one 4/4 bar at 120 BPM), only in the loud half.
                if (loud == 1 && eighth % 8 == 0) Hit(at, .8, t => (noise.NextDouble() * 2 - 1) * Math.Exp(-t * 5) * .3);
            }
            // Read the way BoundedAudioAnalysis reads its decoded file: blocks of frames on demand.
            return ChartGenerator.Analyze(pcm.Length, 1, rate, (frame, target) =>
            {
                // Clearing first means frames past the end read as silence.
                Array.Clear(target, 0, target.Length);
                if (frame < pcm.Length) Array.Copy(pcm, frame, target, 0, Math.Min(target.Length, pcm.Length - frame));
            });
        });

        /// <summary>
        /// Columns are 1.15 apart around x = 0 and rows 1.15 apart from y = 0.9; e.g. x = -1.725
        /// gives -1.5 + 1.5 = column 0, and y = 0.9 gives row 0.
        /// </summary>
        static (int column, int row) Cell(SlashNote n) => ((int)Math.Round(n.x / 1.15f + 1.5f), (int)Math.Round((n.y - .9f) / 1.15f));

        [Fact]
        public void AnalysisFindsTheTempoAndLevelsGrowDenserWithinTheirGrid()
        {
            SongAnalysis analysis = Drums.Value;
            Assert.InRange(analysis.bpm, 119.9f, 120.1f);
            int previous = 0;
            // Levels 0–6 in order, each chart must hold more notes than the one before.
            for (int d = 0; d < 7; d++)
            {
                List<SlashNote> chart = ChartGenerator.Generate(analysis, d, 0, true);
                Assert.True(chart.Count > previous, ChartGenerator.Names[d] + " is denser than the level below");
                previous = chart.Count;
                // Every note except pattern 2 notes must sit exactly on a detected event time.
                Assert.All(chart.Where(n => n.pattern != 2), n => Assert.Contains(analysis.events, e => e.time == n.time));
                // Consecutive notes are at least the level's window apart, with 0.0001 s of float
                // tolerance.
                Assert.All(chart.Zip(chart.Skip(1)), p => Assert.True(p.Second.time - p.First.time >= ChartGenerator.Windows[d] - .0001f));
                Assert.All(chart.Zip(chart.Skip(1)), p =>
                {
                    Assert.NotEqual(Cell(p.First), Cell(p.Second));
                    // Directions are steps of 45°; cos ≤ -0.7 allows a difference of 3, 4 or 5
                    // steps (cos 135° ≈ -0.707), i.e. the reverse or within 45° of it.
                    Assert.True(Math.Cos((p.Second.swingDirection - p.First.swingDirection) * Math.PI / 4) <= -.7, "every swing reverses the one before");
                });
                // Four columns by three rows without the two centre cells of the middle row.
                Assert.All(chart.Select(Cell), c => Assert.True(c.column is >= 0 and <= 3 && c.row is >= 0 and <= 2 && !(c.row == 1 && c.column is 1 or 2)));
            }
        }

        [Fact]
        public void HellTakesTheNovaZenithMidpointWithEightyPercentJumps()
        {
            SongAnalysis analysis = Drums.Value;
            // Pattern 2 notes count as one attack per pair; e.g. 10 notes with 4 of pattern 2 are
            // 8 attacks.
            static int Attacks(List<SlashNote> chart) => chart.Count - chart.Count(n => n.pattern == 2) / 2;
            List<SlashNote> nova = ChartGenerator.Generate(analysis, 5), zenith = ChartGenerator.Generate(analysis, 6);
            List<SlashNote> hell = ChartGenerator.Generate(analysis, 7, 0, false);
            // Hell's attacks equal the Nova/Zenith mean rounded half away from zero; e.g. 101 and
            // 120 give 110.5, so 111.
            Assert.Equal((int)Math.Round((Attacks(nova) + Attacks(zenith)) * .5, MidpointRounding.AwayFromZero), Attacks(hell));
            var moves = hell.Zip(hell.Skip(1), (a, b) => (dx: Math.Abs(Cell(b).column - Cell(a).column), dy: Math.Abs(Cell(b).row - Cell(a).row))).ToArray();
            // Adjacent means the next cell is one step away, diagonals included.
            int adjacent = moves.Count(m => Math.Max(m.dx, m.dy) == 1);
            Assert.Equal((int)Math.Round(moves.Length * .2, MidpointRounding.AwayFromZero), adjacent);
            // Every other move jumps two cells on each axis it moves, e.g. (2,0), (0,2) or (2,2),
            // so no other distance appears.
            Assert.Equal(moves.Length - adjacent, moves.Count(m => m.dx is 0 or 2 && m.dy is 0 or 2 && m.dx + m.dy > 0));
        }

        [Fact]
        public void SongChartsFollowTheBpmOverrideButDownloadedChartsStayAuthored()
        {
            var song = new SongEntry { id = "local", analysis = Drums.Value };
            List<SlashNote> auto = song.GetChart(2);
            // Asking twice for the same level returns the cached list.
            Assert.Same(auto, song.GetChart(2));
            // Changing the BPM override invalidates the cached charts, so the next request makes a
            // new list.
            song.bpmOverride = 90;
            Assert.False(song.HasCurrentCharts);
            Assert.NotSame(auto, song.GetChart(2));
            Assert.True(song.HasCurrentCharts);

            var authored = new List<SlashNote> { new SlashNote { time = 3, x = -1.725f, y = .9f } };
            // The lobby-package profile marks this entry as downloaded, and its authored chart is
            // returned as-is despite the override.
            var remote = new SongEntry
            {
                generationProfile = "lobby-package-v1:" + new string('b', 64), analysis = Drums.Value, bpmOverride = 90,
                charts = new List<SlashNote>[8], chartWideJumps = true
            };
            remote.charts[7] = authored;
            Assert.Same(authored, remote.GetChart(7));
        }

        [Fact]
        public void CentreCutsArePerfectAndArrowsRejectOtherSwings()
        {
            // Scoring is not plain 3D distance: the first offset is longer overall (about 0.65
            // against 0.57) yet scores higher.
            Assert.Equal(100, HitMath.Points(new Vector3(.36f, .36f, .4f)));
            Assert.Equal(80, HitMath.Points(new Vector3(.4f, .4f, 0)));
            Assert.True(HitMath.DirectionMatches(new Vector2(1, .3f), 0));
            Assert.False(HitMath.DirectionMatches(Vector2.up, 0));
            Assert.False(HitMath.DirectionMatches(Vector2.left, 0));
            Assert.True(HitMath.DirectionMatches(Vector2.left, -1));
            // The point (0,1) is 1 from the segment along y = 0, and its closest point is the
            // midpoint, so the fraction is 0.5.
            Assert.Equal(1f, HitMath.SegmentDistance(new Vector2(0, 1), new Vector2(-5, 0), new Vector2(5, 0), out float fraction), 4);
            Assert.Equal(.5f, fraction, 4);
        }

        [Fact]
        public void RelativePointerMovesByDeltaAndStaysOnScreen()
        {
            var pointer = new RelativePointer();
            // Reset centres the pointer (800, 450); moving 40 with factor 2 adds 80 to x.
            pointer.Reset(new Vector2(1600, 900));
            pointer.Move(new Vector2(40, 0), 2);
            Assert.Equal(new Vector2(880, 450), pointer.Position);
            // Resizing scales the position with the screen: halving both sides gives (440, 225).
            pointer.Resize(new Vector2(800, 450));
            Assert.Equal(440, pointer.Position.x, 3);
            Assert.Equal(225, pointer.Position.y, 3);
            pointer.Move(new Vector2(-5000, 5000), 1);
            // An overlarge move clamps x to 0 and y to one less than the 450 height.
            Assert.Equal(new Vector2(0, 449), pointer.Position);
        }

        [Fact]
        public void LegacySettingsMigrateBeforeClampAndResetKeepsOtherTabs()
        {
            var legacy = new GameSettings { revision = 8, hitSound = 5, noteSize = 1.15f, hitDistance = 5, cutDepth = 1, fov = 200, fps = 75, nightcore = true, halfTime = true };
            legacy.Migrate();
            // Migration runs before clamping; together they lower hitSound to 3, map noteSize,
            // hitDistance, cutDepth, fov and fps to new values, and drop halfTime while keeping
            // nightcore.
            legacy.Clamp();
            Assert.Equal(3, legacy.hitSound);
            Assert.Equal((1f, 3.45f, .8f, 90f, -1), (legacy.noteSize, legacy.hitDistance, legacy.cutDepth, legacy.fov, legacy.fps));
            Assert.True(legacy.nightcore && !legacy.halfTime);

            var settings = new GameSettings { master = .9f, music = .7f, sensitivity = 2.3f, mirror = true };
            // Resetting category 2 restores master and music but leaves sensitivity and mirror as
            // they were.
            settings.ResetCategory(2);
            Assert.Equal((.5f, .25f, 2.3f, true), (settings.master, settings.music, settings.sensitivity, settings.mirror));
        }

        [Fact]
        public void OldMapsGainHellOnceAndKeepTheirRecordKeys()
        {
            var settings = new GameSettings();
            // Mask 127 sets bits 0–6, the seven levels below Hell.
            var song = new SongEntry { id = "old", difficultyMask = 127, mapRevision = 1 };
            string[] before = Enumerable.Range(0, 7).Select(d => song.RecordKey(d, settings, 1)).ToArray();
            Assert.True(song.MigrateDifficulties());
            // Bit 7 (Hell) is added, giving 255.
            Assert.Equal(255, song.difficultyMask);
            song.difficultyMask = 127;
            // A second call reports no change even with the mask set back to 127.
            Assert.False(song.MigrateDifficulties());
            Assert.Equal(before, Enumerable.Range(0, 7).Select(d => song.RecordKey(d, settings, 1)));

            var shared = new SongEntry { difficultyMask = 127, mapRevision = 1, generationProfile = "lobby-package-v1:" + new string('a', 64) };
            Assert.True(shared.MigrateDifficulties());
            // A lobby-package map reports the migration but does not gain Hell.
            Assert.Equal(127, shared.difficultyMask);
        }

        [Fact]
        public void RecordKeysSeparateModsSpeedAndTheGeneratedHellMix()
        {
            var song = new SongEntry { id = "fixture" };
            var plain = new GameSettings { noFail = false };
            string key = song.RecordKey(0, plain, 1);
            Assert.StartsWith("HopSlash.Score.v14.", key);
            // Only noFail differs from defaults here, and that alone changes the key.
            Assert.NotEqual(key, song.RecordKey(0, new GameSettings(), 1));
            Assert.NotEqual(key, song.RecordKey(0, plain, 1.25f));
            Assert.EndsWith(".hell-midmix-v4", song.RecordKey(7, plain, 1));
            Assert.DoesNotContain(".hell-midmix-v4", song.RecordKey(5, plain, 1));
            var downloaded = new SongEntry { id = "fixture", generationProfile = "lobby-package-v1:" + new string('a', 64) };
            // The Hell mix suffix applies only to generated charts, not to a downloaded map's
            // Hell.
            Assert.DoesNotContain(".hell-midmix-v4", downloaded.RecordKey(7, plain, 1));
        }
    }
}
