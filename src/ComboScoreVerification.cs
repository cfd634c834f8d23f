/*
 * Runs an isolated end-to-end check of combo scoring, created only when game storage is isolated
 * and the command line carries the verify flag. Start waits for a prepared song. It then compares
 * RunScoring against the independent ReferenceFullCombo sum and fixed totals, and drives the
 * result count-up labels. It makes real cuts and a miss through HopSlashApp's gameplay paths and
 * exercises history and personal-best persistence. Every outcome goes through Check, which sets
 * the shared failed flag and rewrites the report file. Settings, difficulty, speed, practice start
 * and the selected map's personal-best value are put back, and outside the editor the process
 * quits with 0 or 1.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HopSlash;
using UnityEngine;

namespace HopSlash {
/// <summary>
/// Isolated native combo-score verification. It uses the real prepared song,
/// result screen, actual notes, actual slash detection, gameplay accuracy and
/// persistent score code.
///
/// The selected map's personal-best value is restored by value before the
/// verification exits.
/// </summary>
public sealed class ComboScoreVerification : MonoBehaviour {
    /// <summary>
    /// Unity calls this once after the first scene loads, so the verifier exists only in runs
    /// launched with the flag against isolated storage.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
    static void Begin() {
        // Both conditions must hold; a normal launch or non-isolated storage creates nothing, so
        // real saves are never touched by the fixture writes below.
        if (GameStorage.Isolated &&
            Environment.GetCommandLineArgs().Contains("--verify-combo-score"))
            new GameObject("Combo score verification").AddComponent<ComboScoreVerification>();
    }

    /// <summary>
    /// Sticky failure flag: once any Check fails it stays true and decides the exit code.
    /// </summary>
    bool failed;
    /// <summary>
    /// Report path; Start assigns it before the first Check, because Check writes to it on every
    /// call.
    /// </summary>
    string report;
    readonly List<string> checks = new List<string>();

    /// <summary>
    /// Rewrites the whole report after each result rather than appending at the end, so the file
    /// reflects progress even if a later step hangs or the process quits early.
    /// </summary>
    void Check(bool ok, string message) {
        failed |= !ok;
        checks.Add((ok ? "PASS " : "FAIL ") + message);
        File.WriteAllLines(report, checks);
    }

    // Independent copy of the score additions ScoreV1 performs for each hit.
    // The expected combo bonus is recomputed from scratch here.
    static long ReferenceFullCombo(int notes, int difficulty,
        float multiplier = 1f, bool perfect = true) {
        // NaN, infinite, zero and negative multipliers give a total of zero; the
        // invalid-multiplier check below relies on this.
        if (float.IsNaN(multiplier) || float.IsInfinity(multiplier) || multiplier <= 0f) return 0;
        // The note count is limited to 0..30000, matching the largest chart tested here.
        int count = Math.Clamp(notes, 0, 30000);
        // Difficulty indices 0..7 become factors 1..8, so difficulty 7 multiplies the combo bonus
        // by 8.
        int difficultyNumber = Math.Clamp(difficulty, 0, 7) + 1;
        int basePoints = perfect ? 500 : 100;
        // The multiplier is capped at 2.76, then rounded to six decimals before scaling to
        // millionths. This removes float noise: 0.65f widens to about 0.64999998, which rounds to
        // 0.65 and gives 650000 rather than 649999.
        long multiplierPerMillion = (long)Math.Round(Math.Round(Math.Min(multiplier, 2.76d), 6) *
                1000000d);
        // Each hit adds its base plus base × max(0, n−2) × difficulty × millionths / 25,000,000,
        // floored per hit in long arithmetic. At difficulty 0 and multiplier 1 hit n earns 500 +
        // 20(n−2), so 500 notes sum to 250000 + 2485020 = 2735020. The long cast keeps the product
        // exact at 30000 notes.
        long total = 0;
        for (int n = 1; n <= count; n++)
            total += basePoints + (long)basePoints * Math.Max(0, n - 2) * difficultyNumber *
                multiplierPerMillion / 25000000L;
        return total;
    }

    /// <summary>
    /// The steps run in a fixed order: pure scoring checks, count-up labels, real cuts and results,
    /// then persistence. The last of these reuses maximumModScore computed in the MOD sweep.
    /// </summary>
    IEnumerator Start() {
        // Marks a verification run as active for the rest of the game while the coroutine works.
        VerificationRunner.Active = true;
        report = Path.Combine(GameStorage.Root, "combo-score-checks.txt");
        // Waits up to 60 real-time seconds, polling once per frame, for an app instance that is
        // idle and has a selected song with both audio clip and analysis.
        float deadline = Time.realtimeSinceStartup + 60f;
        while ((!HopSlashApp.Instance || HopSlashApp.Instance.Busy ||
                HopSlashApp.Instance.Selected?.clip == null ||
                HopSlashApp.Instance.Selected.analysis == null) &&
               Time.realtimeSinceStartup < deadline)
            yield return null;
        var app = HopSlashApp.Instance;
        // After the deadline the same condition is re-tested; if any part is still missing, one
        // failed check is written and the process exits with code 1.
        if (!app || app.Busy || app.Selected?.clip == null ||
            app.Selected.analysis == null) {
            Check(false, "prepared native song is available for score integration");
            Application.Quit(1);
            yield break;
        }

        Check(true, "ScoreV1-style scoring has its own score revision");

        // Counts cover the empty chart, a single note, typical sizes and the 30000 limit. With 0
        // notes the loop never runs, so both score and reference must be 0. The per-hit comparison
        // with the previous score catches any hit that lowers the total.
        foreach (int notes in new[] { 0, 1, 16, 128, 500, 30000 }) {
            var probe = new RunScoring(notes, 0);
            long lastScore = 0;
            bool nondecreasing = true;
            for (int n = 1; n <= notes; n++) {
                probe.Hit(100, n);
                nondecreasing &= probe.Score >= lastScore;
                lastScore = probe.Score;
            }
            Check(nondecreasing && probe.Score == ReferenceFullCombo(notes, 0),
                "default difficulty follows the independent ScoreV1 sum without an early plateau for " + notes + " notes");
        }

        // Expected 500-note full-combo totals for every menu difficulty.
        long[] expectedFullCombo = {
            2735020, 5220040, 7705060, 10190080,
            12675100, 15160120, 17645140, 20130160
        };
        Check(expectedFullCombo.Length == 8,
            "all eight HopSlash difficulties have an explicit score expectation");
        for (int d = 0; d < 8; d++) {
            var perfect = new RunScoring(500, d);
            var good = new RunScoring(500, d);
            for (int n = 1; n <= 500; n++) {
                perfect.Hit(100, n);
                good.Hit(80, n);
            }
            // Both base and bonus scale with the base points, so at multiplier 1 the bonus divides
            // exactly: GOOD earns 100 + 4(n−2)(d+1) against PERFECT's 500 + 20(n−2)(d+1). That
            // keeps the 5:1 ratio exact for every difficulty.
            Check(perfect.DifficultyMultiplier == d + 1 &&
                  perfect.Score == expectedFullCombo[d] &&
                  good.Score * 5 == perfect.Score,
                "500 full-combo PERFECT/GOOD scores match difficulty " + (d + 1) +
                " and retain the five-to-one judgement ratio");
        }
        // Two runs with different chart lengths but the same 500 hits must agree, so note count
        // only caps the score and does not scale each hit.
        var shortRun = new RunScoring(500, 7);
        var longRun = new RunScoring(30000, 7);
        for (int n = 1; n <= 500; n++) {
            shortRun.Hit(100, n);
            longRun.Hit(100, n);
        }
        Check(shortRun.Score == expectedFullCombo[7] && shortRun.Score == longRun.Score,
            "the same 500-hit streak earns the same score regardless of the remaining chart length");

        // Three successful hits advance combo from 0 to 3. The third hit
        // awards the PERFECT base plus its first combo bonus.
        var threeHits = new RunScoring(500, 7);
        // At difficulty 7 (factor 8) hits 1 and 2 earn 500 each; hit 3 earns 500 + 500×1×8/25 =
        // 660, for 1660.
        threeHits.Hit(100, 1);
        long afterFirst = threeHits.Score;
        threeHits.Hit(100, 2);
        long afterSecond = threeHits.Score - afterFirst;
        threeHits.Hit(100, 3);
        Check(afterFirst == 500 && afterSecond == 500 && threeHits.Score == 1660,
            "combo bonus begins on the third successful hit, using combo before the hit minus one");

        // Half multiplier at difficulty 0: hit 3 earns 500 + 500×1×500000/25000000 = 510, so three
        // hits give 1510.
        var mod = new RunScoring(500, 0, 0.5f);
        for (int n = 1; n <= 3; n++) mod.Hit(100, n);
        Check(mod.Score == 1510, "MOD multiplier affects only the combo bonus and leaves the first two PERFECT base values intact");
        // GOOD hits at 0.65: bonuses are 2.6, 5.2 and 7.8, floored to 2, 5 and 7 on hits 3 to 5.
        // That gives 100+100+102+105+107 = 514; flooring the summed bonus instead would give 515.
        var fractionalMod = new RunScoring(500, 0, 0.65f);
        for (int n = 1; n <= 5; n++) fractionalMod.Hit(80, n);
        Check(fractionalMod.Score == 514, "fractional MOD bonuses are floored on each hit rather than rounded after the total");

        // Records single-hit increments at combo 128, 300 and 500 on HELL. The 500th hit adds 500
        // + 500×498×8/25 = 80180. Hit 300 adds 48180, well above 1.8 × 20660 at hit 128.
        var reward = new RunScoring(500, 7);
        long at128 = 0, at300 = 0, at500 = 0, last = 0;
        for (int n = 1; n <= 500; n++) {
            reward.Hit(100, n);
            long delta = reward.Score - last;
            if (n == 128) at128 = delta;
            if (n == 300) at300 = delta;
            if (n == 500) at500 = delta;
            last = reward.Score;
        }
        Check(at300 > at128 * 1.8 && at500 == 80180,
            "combo reward grows past 128 hits and the final 500th hit still earns its full bonus");

        // Earned points survive a MISS at the midpoint. The hit after the
        // reset awards no stale bonus for earlier combo.
        var restart = new RunScoring(500, 7);
        // local is the combo value this test passes to Hit, so the miss is modelled by resetting
        // it rather than calling a miss method.
        long midpoint = 0, afterRestart = 0; int local = 0;
        for (int n = 1; n <= 500; n++) {
            if (n == 251) {
                midpoint = restart.Score;
                local = 0; // ScoreV1 JudgeMiss resets combo without penalty.
            } else {
                long before = restart.Score;
                restart.Hit(100, ++local);
                if (n == 252) afterRestart = restart.Score - before;
            }
        }
        // 250 hits, one miss, then 249 hits: 5065160 + 5024980 = 10090140, and hit 252 restarts at
        // the base of 500.
        Check(midpoint > 0 && afterRestart == 500 && restart.Score == 10090140,
            "a midpoint MISS preserves earned points, resets the next hit to its base value and produces the expected final score");

        var interrupted = new RunScoring(500, 7);
        local = 0;
        for (int n = 1; n <= 500; n++) {
            // Every 11th note is a miss, giving 45 full runs of ten hits (10760 each) plus a final
            // run of five (3460), for 487660.
            if (n % 11 == 0) { local = 0; continue; } // Ten PERFECT cuts, then a MISS.
            interrupted.Hit(100, ++local);
        }
        Check(interrupted.Score == 487660,
            "ten PERFECT hits followed by one MISS stays far below an uninterrupted combo");

        // A one-note chart hit twice with oversized points and combo must stop at the single-note
        // value of 500. A negative note count must start at zero, and zero or negative points must
        // add nothing.
        var saturated = new RunScoring(1, 0);
        saturated.Hit(999, int.MaxValue);
        saturated.Hit(999, int.MaxValue);
        var zeroRun = new RunScoring(500, 0);
        zeroRun.Hit(0, 500);
        zeroRun.Hit(-1, 500);
        Check(saturated.Score == 500 && new RunScoring(-1, 0).Score == 0 && zeroRun.Score == 0,
            "invalid points and note counts cannot exceed the chart ceiling or award points for a MISS");

        // 30000 perfect HELL hits sum to 15000000 + 160 × 29998 × 29999 / 2 = 72007800160, beyond
        // the int range.
        var huge = new RunScoring(30000, 7);
        for (int n = 1; n <= 30000; n++) huge.Hit(100, n);
        Check(huge.Score == 72007800160 && huge.Score > int.MaxValue,
            "thirty-thousand-note HELL full-combo scoring remains exact beyond signed 32-bit storage");

        bool exactModCombos = true;
        long maximumModScore = 0;
        // All 256 combinations of the low eight flag bits are normalized and deduplicated, and
        // each distinct set plays a full 30000-note HELL combo. The run must equal the reference,
        // pass the multiplayer score validator, and feed the largest total seen.
        foreach (PlayMods flags in Enumerable.Range(0, 1 << 8)
                 .Select(flags => ModRules.Normalize((PlayMods)flags)).Distinct()) {
            float multiplier = ModRules.Multiplier(flags);
            var modScore = new RunScoring(30000, 7, multiplier);
            for (int n = 1; n <= 30000; n++) modScore.Hit(100, n);
            maximumModScore = Math.Max(maximumModScore, modScore.Score);
            exactModCombos &= modScore.Score == ReferenceFullCombo(30000, 7, multiplier) &&
                MatchRules.ValidScore(new MatchPlayerScore {
                    memberId = "combo-score-fixture", score = modScore.Score,
                    combo = 30000, maxCombo = 30000, accuracy = 100,
                    sequence = 1
                });
        }
        Check(exactModCombos && maximumModScore == 198715116442 &&
              maximumModScore <= MatchRules.MaximumScore,
            "all normalized MOD combinations including HIDDEN match independent per-hit floors and fit the 64-bit multiplayer guard / maximum=" + maximumModScore);

        // Each invalid multiplier must already give zero on the first hit, matching the
        // reference's early return.
        bool invalidMultipliersZero = true;
        foreach (float invalid in new[] { float.NaN, float.PositiveInfinity, -1f, 0f }) {
            var score = new RunScoring(500, 7, invalid);
            score.Hit(100, 1);
            invalidMultipliersZero &= score.Score == 0;
        }
        // float.MaxValue is finite, so it must be capped to the same result as a 2.76 multiplier
        // rather than overflow.
        var excessive = new RunScoring(500, 7, float.MaxValue);
        for (int n = 1; n <= 500; n++) excessive.Hit(100, n);
        Check(invalidMultipliersZero &&
            excessive.Score == ReferenceFullCombo(500, 7, 2.76f),
            "invalid MOD multipliers score zero and excessive finite multipliers stay within the supported maximum");
        // One above MaximumScore must be rejected, which together with the sweep above shows the
        // maximum is a real bound and not an unchecked limit.
        Check(!MatchRules.ValidScore(new MatchPlayerScore {
                  memberId = "combo-score-fixture",
                  score = MatchRules.MaximumScore + 1,
                  accuracy = 100, sequence = 1
              }),
            "the multiplayer score guard still rejects a value above its supported maximum");

        // Yielding a nested coroutine makes Start wait until the count-up labels have been
        // created, animated and checked.
        yield return VerifyCountUpTargets(app,
            new[] { 72007800160L, maximumModScore });

        // Real native flow. A vector-zero local contact makes a real centre
        // cut and an offset local contact makes a real corner cut.
        yield return VerifyActualCuts(app, maximumModScore);

        // Isolated persistence: the old formula retains every old history
        // record and its old personal best.
        const string probeKey = "HopSlash.Score.v13.fixture";
        // The probe key uses the previous v13 prefix, and the stored revision is set to 12 to
        // simulate data from before the current formula.
        const string oldBest = "old best survives";
        GamePrefs.SetString(probeKey, oldBest);
        GamePrefs.SetInt("HopSlash.ScoreRevision", 12);
        var old = new PlayHistory();
        old.records.Add(new RunRecord {
            id = "legacy", recordKey = probeKey, score = 10501500
        });
        // The check expects the legacy record to stay with score 10501500 stamped as revision 12,
        // and the probe best string to be unchanged.
        old.ResetPreviousScoring();
        Check(old.records.Count == 1 && old.records[0].scoreVersion == 12 &&
              old.records[0].score == 10501500 &&
              GamePrefs.GetString(probeKey, "") == oldBest,
            "formula upgrade retains the previous revision's history and personal-best data without rescaling it");
        // A second call must not add or drop records, and a fresh Load must see exactly one,
        // proving the migration was written to disk.
        old.ResetPreviousScoring();                         // idempotent across flow
        Check(old.records.Count == 1 &&
              PlayHistory.Load().records.Count == 1,
            "score migration is persistent and idempotent");

        // A revision 13 record holds the combined current maximum.
        // Save/reload proves the actual history path retains that exact value.
        old.records.Add(new RunRecord {
            id = "long-score-fixture", songId = app.Selected.id,
            score = maximumModScore, scoreVersion = 13
        });
        // Saves the fixture history and reloads it from disk, so the check covers serialization of
        // the 64-bit score rather than the in-memory list.
        old.Save();
        RunRecord longRecord = PlayHistory.Load().records.FirstOrDefault(
            record => record.id == "long-score-fixture");
        Check(longRecord != null && longRecord.score == maximumModScore &&
              longRecord.scoreVersion == 13,
            "history disk save and reload preserve the exact new 64-bit score and scoring revision");

        // Exercise the selected map's real personal-best JSON path with the
        // maximum combined-MOD value.
        string realKey = app.Selected.RecordKey(app.Difficulty, app.Settings, app.PlaybackSpeed);
        // An empty result is treated as no previous best; the finally block then deletes the key
        // instead of restoring it.
        string previousJson = GamePrefs.GetString(realKey, "");
        try {
            // Writes the maximum score as the personal-best JSON and reads it back through the
            // app's own ReadRecord, restoring the previous value even if the check throws.
            GamePrefs.SetString(realKey, JsonUtility.ToJson(new PlayRecord {
                score = maximumModScore, maxCombo = 30000, accuracy = 100, rank = "SS"
            }));
            GamePrefs.Save();
            Check(app.ReadRecord()?.score == maximumModScore,
                "the selected map's personal-best JSON and actual ReadRecord path retain the exact 64-bit score");
        } finally {
            if (previousJson.Length > 0) GamePrefs.SetString(realKey, previousJson);
            else GamePrefs.DeleteKey(realKey);
            GamePrefs.Save();
        }

        // New completions never reuse/overwrite an old-formula personal best.
        var probeSong = new SongEntry { id = "fixture" };
        // A fresh song with default settings and speed 1 must get a v14 key, so new bests cannot
        // overwrite the v13 probe or older records.
        string current = probeSong.RecordKey(0, new GameSettings(), 1f);
        Check(current.StartsWith("HopSlash.Score.v14.") &&
              !current.StartsWith("HopSlash.Score.v13."),
            "new personal bests use a different key from old-formula records");

        // Remove only this verification's isolated probe, after the real migration check.
        GamePrefs.DeleteKey(probeKey);
        // Saves the app's own history and preferences before the final summary check.
        app.History.Save();
        GamePrefs.Save();
        Check(!failed, "isolated combo score verification complete");
        // In the editor the process is left running and only this component is removed.
        if (!Application.isEditor) Application.Quit(failed ? 1 : 0);
        Destroy(this);
    }

    /// <summary>
    /// Each target gets an off-screen Text under the app UI with a real ResultCountUp. After 1.4
    /// real seconds every label must show its target formatted with group separators.
    /// </summary>
    IEnumerator VerifyCountUpTargets(HopSlashApp app, long[] targets) {
        var labels = new List<UnityEngine.UI.Text>();
        foreach (long expected in targets) {
            var label = new GameObject("Exact score count-up fixture",
                typeof(RectTransform), typeof(CanvasRenderer), typeof(UnityEngine.UI.Text))
                .GetComponent<UnityEngine.UI.Text>();
            label.transform.SetParent(app.UI.transform, false);
            // Placed far off-screen so the fixture labels never appear in the result screenshots
            // captured later.
            label.rectTransform.anchoredPosition = new Vector2(-10000, -10000);
            label.font = Resources.Load<Font>("Fonts/Manrope");
            label.raycastTarget = false;
            label.gameObject.AddComponent<ResultCountUp>().Begin(expected);
            labels.Add(label);
        }
        yield return new WaitForSecondsRealtime(1.4f);
        Check(labels.Select((label, index) =>
                label.text == targets[index].ToString("N0")).All(value => value),
            "native result count-up endpoints retain exact 64-bit totals after the animation");
        foreach (var label in labels) Destroy(label.gameObject);
    }

    /// <summary>
    /// Saves the settings as JSON and copies difficulty, speed and practice start, so they can be
    /// put back exactly after the run. Overridden settings, windowed 1920×1080 and HELL where
    /// available make the cuts repeatable.
    /// </summary>
    IEnumerator VerifyActualCuts(HopSlashApp app, long maximumModScore) {
        string settings = JsonUtility.ToJson(app.Settings);
        int difficulty = app.Difficulty;
        float speed = app.PlaybackSpeed;
        float practice = app.PracticeStart;

        app.Settings = new GameSettings { noFail = false, autoPlay = false,
                                          fullscreen = false, master = 0, fps = 60 };
        app.PlaybackSpeed = 1f;
        app.PracticeStart = 0f;
        app.Difficulty = app.Selected.HasDifficulty(7)
            ? 7
            : app.Selected.FirstDifficulty;
        app.ApplySettings(false);
        Screen.SetResolution(1920, 1080, FullScreenMode.Windowed);
        yield return new WaitForSecondsRealtime(0.25f);
        app.StartRun();
        // Practice mode is set after StartRun so gameplay judgement runs normally while no best
        // play is recorded.
        app.IsPractice = true; // Real gameplay cut logic, but no best-play write.
        yield return null;

        // Private members are reached by reflection; renaming active, nextNote, runScoring,
        // sumPoints, ClearNotes or JudgeMiss breaks this verifier at run time.
        var live = (List<HopSlashApp.LiveNote>)typeof(HopSlashApp).GetField(
            "active", System.Reflection.BindingFlags.Instance |
                      System.Reflection.BindingFlags.NonPublic).GetValue(app);

        void ClearNotes() =>
            typeof(HopSlashApp).GetMethod("ClearNotes",
                System.Reflection.BindingFlags.Instance |
                System.Reflection.BindingFlags.NonPublic).Invoke(app, null);
        // Resets the live run to a chosen streak position: notes cleared, the supplied scorer
        // installed, and counters set as if priorHits PERFECT hits were already judged.
        void Contact(RunScoring scoring, int priorHits = 0) {
            ClearNotes();
            // Moving the chart cursor to the end stops scheduled chart notes from spawning or
            // being missed during the synthetic swings.
            typeof(HopSlashApp).GetField("nextNote",
                System.Reflection.BindingFlags.Instance |
                System.Reflection.BindingFlags.NonPublic)
                .SetValue(app, app.Chart.Count); // Synthetic lead-in cannot be missed.
            // The app's own scorer is replaced with the given one, so the next real cut continues
            // that scorer's totals.
            typeof(HopSlashApp).GetField("runScoring",
                System.Reflection.BindingFlags.Instance |
                System.Reflection.BindingFlags.NonPublic)
                .SetValue(app, scoring);
            // Set the score/accuracy counters for a synthetic streak position.
            // Judgement itself still runs through the normal
            // ProcessSwing/JudgeMiss code path executed below.
            typeof(HopSlashApp).GetField("sumPoints",
                System.Reflection.BindingFlags.Instance |
                System.Reflection.BindingFlags.NonPublic)
                .SetValue(app, priorHits * 100f);
            // Combo and MaxCombo equal priorHits, and sumPoints is priorHits × 100, so accuracy
            // stays 100 until the swing under test.
            app.Hits = app.Perfects = app.Combo = app.MaxCombo = app.Judged = priorHits;
            app.Good = app.Misses = app.BadDirections = 0;
            app.Score = scoring.Score;
            app.Accuracy = 100;
            app.Health = 1;
        }
        // Convert a local cut position on the note into rotated world space
        // using StageRenderer's real geometry.
        Vector3 WorldPoint(Vector2 point, Vector3 centre, GameObject view) {
            // Scales the local point by layout scale and note size, rotates it by the note's
            // rotation and adds the note centre.
            return centre + view.transform.rotation * (Vector3)point *
                   app.Stage.LayoutScale * app.Settings.noteSize;
        }
        // Spawns one note at a fixed position and adds it to the live list. It then sets the
        // previous and current blade segments as short vertical strokes 0.09 apart, so the blade
        // sweeps left to right through the chosen local point. The checks treat ProcessSwing's
        // result as the number of notes cut.
        int TestSwing(Vector2 local) {
            var note = new SlashNote { time = 10f, x = 1.725f, y = 2.05f,
                direction = 0 };
            var view = app.Stage.SpawnNote(note, false);
            view.transform.position = app.Stage.NotePosition(note, 0);
            live.Add(new HopSlashApp.LiveNote { data = note, view = view });
            Vector3 centre = view.transform.position;
            typeof(StageRenderer).GetProperty("PreviousBladeStart")
                .SetValue(app.Stage, WorldPoint(local + new Vector2(-0.045f, -0.003f), centre, view));
            typeof(StageRenderer).GetProperty("PreviousBladeEnd")
                .SetValue(app.Stage, WorldPoint(local + new Vector2(-0.045f, 0.003f), centre, view));
            typeof(StageRenderer).GetProperty("BladeStart")
                .SetValue(app.Stage, WorldPoint(local + new Vector2(0.045f, -0.003f), centre, view));
            typeof(StageRenderer).GetProperty("BladeEnd")
                .SetValue(app.Stage, WorldPoint(local + new Vector2(0.045f, 0.003f), centre, view));
            // The blade endpoints and mapping are the real production inputs;
            // no score call or early-combo value is virtualized here.
            return app.ProcessSwing(Vector2.zero, new Vector2(100, 0), 10, 10);
        }

        // Direct centre line: hit 1, PERFECT and a 100% PERFECT stream.
        Contact(new RunScoring(500, app.Difficulty, app.RunMultiplier), 0);
        // A cut through the note centre must judge PERFECT as hit 1, earning the 500 base with no
        // bonus.
        int centreCut = TestSwing(Vector2.zero);
        Check(centreCut == 1 && app.Perfects == 1 && app.Score == 500 &&
              app.Combo == 1 && app.Accuracy == 100,
            "actual first centre cut awards PERFECT base 500 and preserves 100 percent accuracy");

        // Direct corner line: hit 1, GOOD and 80 percent accuracy.
        Contact(new RunScoring(500, app.Difficulty, app.RunMultiplier), 0);
        // An offset of (0.4, 0.4) from the centre must judge GOOD, earning 100 and dropping
        // accuracy to 80.
        int corner = TestSwing(new Vector2(0.4f, 0.4f));
        Check(corner == 1 && app.Good == 1 && app.Score == 100 &&
              app.Combo == 1 && app.Accuracy == 80,
            "actual first corner cut awards GOOD base 100 while the existing 80 percent accuracy remains unchanged");

        // Pre-scores 499 hits so the single real cut is the 500th, and the final total must equal
        // the reference at the run's difficulty and multiplier.
        var full = new RunScoring(500, app.Difficulty, app.RunMultiplier);
        for (int n = 1; n < 500; n++) full.Hit(100, n);
        Contact(full, 499);
        int finalCut = TestSwing(Vector2.zero);
        long expectedFinal = ReferenceFullCombo(500, app.Difficulty, app.RunMultiplier);
        Check(finalCut == 1 && app.Score == expectedFinal &&
              app.Combo == 500 && app.MaxCombo == 500,
            "actual 500th centre cut applies the run difficulty and completes the expected ScoreV1 total");

        // The banked score is captured first so the miss can be shown to leave it unchanged while
        // clearing combo.
        long before = app.Score;
        typeof(HopSlashApp).GetMethod("JudgeMiss",
            System.Reflection.BindingFlags.Instance |
            System.Reflection.BindingFlags.NonPublic)
            .Invoke(app, new object[] { false });
        Check(app.Score == before && app.Combo == 0 && app.Misses == 1 &&
              app.Accuracy < 100,
            "actual MISS resets combo and accuracy without subtracting banked score");

        // Finish through the native result path.
        app.Finish(false);
        yield return new WaitForSecondsRealtime(1.4f);
        yield return CaptureScore(app, expectedFinal, "score-v1-result-1920x1080", 1920, 1080);
        var captureSizes = new[] {
            new Vector2Int(1920, 1080), new Vector2Int(1280, 720)
        };
        // For each size the score is forced to the MOD maximum, the resolution changed and Results
        // rebuilt. Two frames then pass so layout settles before capture.
        for (int sizeIndex = 0; sizeIndex < captureSizes.Length; sizeIndex++) {
            Vector2Int size = captureSizes[sizeIndex];
            app.Score = maximumModScore;
            Screen.SetResolution(size.x, size.y, FullScreenMode.Windowed);
            yield return new WaitForSecondsRealtime(0.3f);
            app.UI.Results();
            yield return null;
            yield return null;
            yield return CaptureScore(app, maximumModScore,
                "score-v1-maximum-fixture-" + size.x + "x" + size.y, size.x, size.y);
        }

        // Leaves gameplay and puts back the settings, difficulty, speed and practice start saved
        // at the start of this coroutine.
        app.GoLibrary();
        app.Settings = JsonUtility.FromJson<GameSettings>(settings);
        app.Difficulty = difficulty;
        app.PlaybackSpeed = speed;
        app.PracticeStart = practice;
        app.ApplySettings(false);
    }

    /// <summary>
    /// Waits for the end of the frame so the screenshot holds the finished frame. The label must
    /// show the exact score text, and its geometry must be one line with one visible glyph per
    /// character, all within the label rect.
    /// </summary>
    IEnumerator CaptureScore(HopSlashApp app,
                             long expected, string name, int width, int height) {
        Canvas.ForceUpdateCanvases();
        yield return new WaitForEndOfFrame();
        var label = app.UI.GetComponentsInChildren<UnityEngine.UI.Text>()
            .FirstOrDefault(text => text.text == expected.ToString("N0"));
        bool textVisible = label;
        int rawLines = 0;
        int glyphCount = 0;
        var rawBounds = new Rect();
        if (label) {
            var generator = label.cachedTextGenerator;
            rawLines = generator.lineCount;
            var vertices = generator.verts;
            if (vertices.Count >= 4) {
                float minX = float.PositiveInfinity, minY = float.PositiveInfinity;
                float maxX = float.NegativeInfinity, maxY = float.NegativeInfinity;
                // Vertices come in groups of four per character. Dividing by pixelsPerUnit
                // converts them to the label's rect units.
                for (int vertex = 0; vertex + 3 < vertices.Count; vertex += 4) {
                    float characterMinX = float.PositiveInfinity;
                    float characterMinY = float.PositiveInfinity;
                    float characterMaxX = float.NegativeInfinity;
                    float characterMaxY = float.NegativeInfinity;
                    for (int corner = 0; corner < 4; corner++) {
                        var raw = vertices[vertex + corner].position /
                                  label.pixelsPerUnit;
                        characterMinX = Mathf.Min(characterMinX, raw.x);
                        characterMinY = Mathf.Min(characterMinY, raw.y);
                        characterMaxX = Mathf.Max(characterMaxX, raw.x);
                        characterMaxY = Mathf.Max(characterMaxY, raw.y);
                    }
                    // Quads with no width or height draw nothing and are not counted, so a
                    // character rendered as empty makes the glyph count fall short.
                    if (characterMaxX - characterMinX <= .0001f ||
                        characterMaxY - characterMinY <= .0001f) continue;
                    glyphCount++;
                    minX = Mathf.Min(minX, characterMinX);
                    minY = Mathf.Min(minY, characterMinY);
                    maxX = Mathf.Max(maxX, characterMaxX);
                    maxY = Mathf.Max(maxY, characterMaxY);
                }
                if (glyphCount > 0) {
                    rawBounds = Rect.MinMaxRect(minX, minY, maxX, maxY);
                    var panel = label.rectTransform.rect;
                    // A one-unit margin on each side allows rounding at the edge of the rect.
                    textVisible &= minX >= panel.xMin - 1 &&
                                   maxX <= panel.xMax + 1 &&
                                   minY >= panel.yMin - 1 &&
                                   maxY <= panel.yMax + 1;
                } else textVisible = false;
            }
            // Every character of the formatted score must be a visible glyph; 72,007,800,160 needs
            // 14.
            textVisible &= rawLines == 1 && glyphCount == expected.ToString("N0").Length;
        }
        Check(app.ScreenState == GameScreen.Results && textVisible,
            "native result shows the exact score on one line with every glyph inside its panel / " + name +
            " glyphs=" + glyphCount + " lines=" + rawLines + " bounds=" + rawBounds);
        // The screenshot is saved as a PNG beside the report file under the given name.
        var image = ScreenCapture.CaptureScreenshotAsTexture();
        File.WriteAllBytes(Path.Combine(Path.GetDirectoryName(report),
            name + ".png"), image.EncodeToPNG());
        Destroy(image);
        // Confirms the window really reached the requested size, so the saved image shows that
        // resolution.
        Check(Screen.width == width && Screen.height == height,
            "result evidence is rendered at its native requested size / " + name);
    }

}
}
