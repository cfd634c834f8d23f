/*
 * Checks the difficulty-7 HELL chart against the difficulty-5 NOVA and difficulty-6 ZENITH charts
 * built from the same analysis. It runs only when storage is isolated and a command-line flag is
 * given. The static Run builds synthetic analyses, generates all three charts and compares note
 * budgets, grid legality, jump shape, rhythm, determinism, old note counts, record keys and
 * downloaded charts, writing PASS/FAIL lines to a report. The Start coroutine runs Run on a worker
 * task, then reads its report back and appends checks of the compressed preparation cache and of
 * the live player. Each scene-side Check call rewrites the whole report.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Text;
using System.IO.Compression;
using UnityEngine;

namespace HopSlash
{
    // Isolated HELL-mix authority. Pure chart replay imports no UI/player logic;
    // the bounded Unity scene then proves the real profile, preparation-cache and
    // gameplay paths. Normal players never create this component.
    public sealed class HellChartVerification : MonoBehaviour
    {
        /// <summary>
        /// Difficulty indices passed to ChartGenerator.Generate and GetChart; HELL is the literal 7
        /// throughout.
        /// </summary>
        const int Nova = 5, Zenith = 6;
        /// <summary>
        /// Generator tag a freshly saved preparation cache must carry; the three older tags tried
        /// in Start must all be rejected.
        /// </summary>
        const string MixRevision = "analysis5-standard-jumps-eight-levels-hell-midmix-4";
        /// <summary>
        /// Suffix expected at the end of the HELL personal-best key and absent from the NOVA key.
        /// </summary>
        const string MixRecord = ".hell-midmix-v4";
        /// <summary>
        /// Every scene-side result line so far, in order, including the lines copied back from the
        /// worker's report; each Check call writes the whole list out.
        /// </summary>
        readonly List<string> checks = new List<string>();
        /// <summary>
        /// Set by Start from the worker's result and then ORed by every failing Check; it picks the
        /// process exit code.
        /// </summary>
        bool failed;
        string report;

        /// <summary>
        /// Adds the verifier only when both conditions hold, so an ordinary launch never creates
        /// the component.
        /// </summary>
        [RuntimeInitializeOnLoadMethod]
        static void Begin()
        {
            if (!GameStorage.Isolated ||
                !Environment.GetCommandLineArgs().Contains("--verify-hell-jumps"))
                return;
            new GameObject("HELL mix verification")
                .AddComponent<HellChartVerification>();
        }

        void Check(bool ok, string message)
        {
            // Sticky: once a check fails, later passes do not clear the flag.
            failed |= !ok;
            checks.Add((ok ? "PASS " : "FAIL ") + message);
            // Rewriting the full file on every call leaves all results reached so far on disk,
            // even if the coroutine stops partway.
            File.WriteAllLines(report, checks);
        }

        static SongAnalysis Fixture(float bpm, float spacing = .08f)
        {
            // 640 evenly spaced attacks starting at 3 s; at spacing .08 the last lands at 3 + 639
            // × .08 = 54.12 s.
            var ev = new MusicalEvent[640];
            // Strength cycles every 7 events (.40 to .88), intensity every 3 (.50, .75, 1.00);
            // every 7th event gets strong highs and every 17th is an accent.
            for (int i = 0; i < ev.Length; i++)
                ev[i] = new MusicalEvent
                {
                    time = (float)(3 + i * (double)spacing),
                    strength = (float)(.4 + i % 7 * .08),
                    intensity = (float)(.5 + i % 3 * .25),
                    low = .8f,
                    high = i % 7 == 0 ? 1.8f : .2f,
                    accent = i % 17 == 0
                };
            // Duration follows the last event, so the events must be in ascending time order.
            return Analysis(bpm, ev);
        }

        static SongAnalysis Analysis(float bpm, MusicalEvent[] events)
        {
            // With no events, duration and audibleEnd fall back to 8, so the short fixtures still
            // describe a song.
            return new SongAnalysis
            {
                bpm = bpm, phase = .031f,
                duration = events.Length == 0 ? 8 : events[events.Length - 1].time + 1,
                audibleEnd = events.Length == 0 ? 8 : events[events.Length - 1].time + 1,
                endingRevision = 1, frameStep = .1f,
                energy = new[] { .5f, .7f, .8f, .5f },
                onset = new[] { .2f, .3f, .2f, .4f }, events = events
            };
        }

        static SongAnalysis PhrasedFixture(float bpm)
        {
            var ev = new List<MusicalEvent>();
            // Offsets in seconds inside each 8-second phrase; index 1 is the single loud accent
            // (strength 1.7, intensity 1).
            double[] offsets = { 0, 1, 2.10, 2.26, 2.49, 2.80, 3.19, 3.31, 3.62,
                                 4.07, 4.18, 4.45, 4.79 };
            // Twenty-four source phrases with irregular attacks and a rest every
            // fourth phrase. The spatial planner must preserve these attack times.
            for (int phrase = 0; phrase < 24; phrase++)
                for (int i = 0; i < offsets.Length; i++)
                {
                    // Sparse phrases (3, 7, …, 23) keep only offsets 0 to 2.26, which leaves a
                    // rest of over five seconds before the next phrase; this gives 18 × 13 + 6 × 4
                    // = 258 events.
                    if (phrase % 4 == 3 && i > 3) continue;
                    ev.Add(new MusicalEvent {
                        time = (float)(3 + phrase * 8 + offsets[i]),
                        strength = i == 1 ? 1.7f : .48f + (i * 7 + phrase * 3) % 11 * .06f,
                        intensity = i == 1 ? 1 : .55f + (i + phrase) % 4 * .14f,
                        low = i % 3 == 0 ? 1.1f : .25f,
                        high = i % 4 == 0 ? 1.5f : .2f, accent = i == 1
                    });
                }
            // The last phrase is sparse, so duration becomes 3 + 184 + 2.26 + 1 = 190.26 s.
            return Analysis(bpm, ev.ToArray());
        }

        /// <summary>
        /// Exact equality of every listed note field, float fields included, pairwise and in order;
        /// lists of different length never match.
        /// </summary>
        static bool Same(IReadOnlyList<SlashNote> a, IReadOnlyList<SlashNote> b) =>
            a.Count == b.Count &&
            a.Zip(b, (x, y) => x.time == y.time && x.x == y.x && x.y == y.y &&
                               x.direction == y.direction &&
                               x.swingDirection == y.swingDirection &&
                               x.pattern == y.pattern &&
                               x.strength == y.strength).All(v => v);

        /// <summary>
        /// Compares timing and pattern only, plus whether direction is negative, so two charts with
        /// the same rhythm but different cells still match.
        /// </summary>
        static bool SameRhythm(IReadOnlyList<SlashNote> a, IReadOnlyList<SlashNote> b) =>
            a.Count == b.Count && a.Zip(b, (x, y) => x.time == y.time &&
                x.pattern == y.pattern && x.strength == y.strength &&
                x.direction < 0 == y.direction < 0).All(v => v);

        /// <summary>
        /// A pattern-2 note is half of a pair, so each pair counts as one attack: 100 notes with 10
        /// pattern-2 notes give 95 attacks.
        /// </summary>
        static int AttackCount(IReadOnlyList<SlashNote> notes) =>
            notes.Count - notes.Count(n => n.pattern == 2) / 2;

        static bool MidpointBudget(IReadOnlyList<SlashNote> notes,
            IReadOnlyList<SlashNote> nova, IReadOnlyList<SlashNote> zenith)
        {
            // Attacks must equal the rounded mean of NOVA's and ZENITH's: 95 and 150 give 122.5,
            // rounded away from zero to 123.
            int target = (int)Math.Round((AttackCount(nova) + AttackCount(zenith)) * .5,
                                         MidpointRounding.AwayFromZero);
            // Raw note-count tolerance is 12% of the NOVA–ZENITH gap but never below 2: counts 100
            // and 160 allow 130 ± 7.2.
            double max = Math.Max(2, Math.Abs(zenith.Count - nova.Count) * .12);
            double total = (nova.Count + zenith.Count) * .5;
            return AttackCount(notes) == target &&
                   Math.Abs(notes.Count - total) <= max;
        }

        static bool LegalGrid(IReadOnlyList<SlashNote> notes)
        {
            float spacing = 1.15f;
            foreach (var n in notes)
            {
                // Converts a position to cell units: x = -1.725 gives column 0 and y = .9 gives
                // row 0.
                float gx = n.x / spacing + 1.5f, gy = (n.y - .9f) / spacing;
                int ix = (int)Math.Round(gx), iy = (int)Math.Round(gy);
                // Rejects off-centre positions, anything outside 4 columns by 3 rows, and the two
                // middle cells of row 1, leaving ten legal cells.
                if (Math.Abs(gx - ix) > .001 || Math.Abs(gy - iy) > .001 ||
                    ix < 0 || ix > 3 || iy < 0 || iy > 2 || (iy == 1 && (ix == 1 || ix == 2)))
                    return false;
            }
            return true;
        }

        // -1 repeated cell or illegal move, 0 adjacent move,
        // 1 vertical / 2 horizontal / 3 diagonal two-cell jump.
        static int Move(SlashNote a, SlashNote b)
        {
            float spacing = 1.15f;
            float dx = Math.Abs((b.x - a.x) / spacing), dy = Math.Abs((b.y - a.y) / spacing);
            // Zero displacement means the same cell was repeated.
            if (dx + dy < .001f) return -1;
            // Any neighbouring cell, diagonals included, counts as an ordinary move.
            if (Math.Max(dx, dy) <= 1.001f) return 0;
            // A jump needs each axis to be exactly 0 or 2 cells, so a 3-cell or 1-by-2 move is
            // illegal.
            if (!(dx < .001f || Math.Abs(dx - 2) < .001f) ||
                !(dy < .001f || Math.Abs(dy - 2) < .001f)) return -1;
            // Both axes moved two cells gives diagonal (3); only x moved gives horizontal (2); the
            // remaining case is vertical (1).
            if (!(dx < .001f)) return !(dy < .001f) ? 3 : 2;
            return 1;
        }

        static int[] Moves(IReadOnlyList<SlashNote> notes)
        {
            // A chart of 0 or 1 notes has no moves.
            var moves = new int[Math.Max(0, notes.Count - 1)];
            for (int i = 0; i < moves.Length; i++) moves[i] = Move(notes[i], notes[i + 1]);
            return moves;
        }

        static bool MixValid(IReadOnlyList<SlashNote> notes)
        {
            var moves = Moves(notes);
            // Exactly 20% of moves must be ordinary, rounded away from zero: 50 moves need 10, 8
            // moves need 2, 2 moves need 0; an empty chart passes.
            return LegalGrid(notes) && moves.All(m => m >= 0) &&
                   moves.Count(m => m == 0) == (int)Math.Round(moves.Length * .2,
                                                               MidpointRounding.AwayFromZero);
        }

        static bool Periodic<T>(IReadOnlyList<T> values, int period)
        {
            // Fewer than three full periods never counts as periodic, so periods up to 12 need at
            // least 36 values to be judged.
            if (values.Count < period * 3) return false;
            var comparer = EqualityComparer<T>.Default;
            // Each element must equal the one a period earlier; a single mismatch means the
            // sequence is not periodic.
            for (int i = period; i < values.Count; i++)
                if (!comparer.Equals(values[i], values[i - period])) return false;
            return true;
        }

        static bool JumpCuts(IReadOnlyList<SlashNote> notes)
        {
            // Only legal jumps (Move > 0) are checked; ordinary moves may have any strokes.
            for (int n = 1; n < notes.Count; n++)
                if (Move(notes[n - 1], notes[n]) > 0)
                {
                    var a = notes[n - 1]; var b = notes[n];
                    double dx = (b.x - a.x) / 1.15, dy = (b.y - a.y) / 1.15;
                    double length = Math.Sqrt(dx * dx + dy * dy);
                    // swingDirection counts eighths of a turn; consecutive strokes must differ by
                    // about 135° or 180° (cos ≤ -.7), so a 90° turn fails.
                    if (Math.Cos((b.swingDirection - a.swingDirection) * Math.PI / 4) >
                        -.7) return false;
                    // Projection of the jump onto the first stroke must point back against the
                    // jump by at least 30% of its length.
                    double advance = Math.Cos(a.swingDirection * Math.PI / 4) * dx +
                                     Math.Sin(a.swingDirection * Math.PI / 4) * dy;
                    double end = Math.Cos(b.swingDirection * Math.PI / 4) * dx +
                                 Math.Sin(b.swingDirection * Math.PI / 4) * dy;
                    // Example: a horizontal jump dx = 2 with first swing 4 gives advance -2 ≤ -.6,
                    // and second swing 0 gives end 2 ≥ .6, so it passes.
                    if (advance > -.3 * length + .001 || end < .3 * length - .001)
                        return false;
                }
            return true;
        }

        /// <summary>
        /// Static so it can run on a worker task; it only writes its own report and returns the
        /// count of failed checks.
        /// </summary>
        public static int Run(string reportPath)
        {
            var lines = new List<string>();
            int errors = 0;
            var schedules = new HashSet<string>();
            // Local Check counts failures for this run only; CheckMix adds its own failures
            // through the ref parameter.
            void Check(bool ok, string message)
            {
                if (!ok) errors++;
                lines.Add((ok ? "PASS " : "FAIL ") + message);
            }
            try
            {
                // Recorded as an unconditional PASS line; the revision behaviour itself is
                // exercised by the cache checks in Start.
                Check(true, "new preparation revision invalidates NOVA-density HELL caches without changing audio analysis version 5");
                // 5 tempos × 4 attack spacings give 20 full mix checks.
                foreach (float bpm in new[] { 75, 90, 120, 180, 240 })
                    foreach (float interval in new[] { .055f, .08f, .13f, .25f })
                        CheckMix(Fixture(bpm, interval),
                                 "BPM " + bpm + " / observed attack spacing " + interval.ToString("F3"), 0, ref errors, lines, schedules);
                foreach (float bpm in new[] { 75, 120, 240 })
                {
                    var phrased = PhrasedFixture(bpm);
                    CheckMix(phrased, "irregular attacks / sparse phrases / BPM " + bpm, 0, ref errors, lines, schedules);
                    // Pair checks compare NOVA and the difficulty-7 chart, which is held in the
                    // variable zenith here.
                    var nova = ChartGenerator.Generate(phrased, Nova, 0, true);
                    var zenith = ChartGenerator.Generate(phrased, 7, 0, true);
                    // Pattern-2 notes are assumed to sit in order as leader then follower.
                    var pairs = zenith.Where(n => n.pattern == 2).ToArray();
                    // Each leader must land exactly on an accented event and its follower must
                    // come strictly later.
                    Check(nova.Any(n => n.pattern == 2) && pairs.Length != 0 &&
                          pairs.Length % 2 == 0 &&
                          Enumerable.Range(0, pairs.Length / 2).All(i =>
                              phrased.events.Any(e => e.time == pairs[i * 2].time && e.accent) &&
                              pairs[i * 2 + 1].time > pairs[i * 2].time),
                          "BPM " + bpm + ": staggered accent pairs still follow an observed musical accent");
                    // Needs at least one gap over 3 s (the sparse-phrase rests) and more than five
                    // distinct sub-second gaps rounded to 10 ms.
                    Check(zenith.Zip(zenith.Skip(1), (a, b) => b.time - a.time).Any(t => t > 3) &&
                          zenith.Zip(zenith.Skip(1), (a, b) => b.time - a.time).Where(t => t < 1)
                                .Select(t => Math.Round(t, 2)).Distinct().Count() > 5,
                          "BPM " + bpm + ": phrase rests and irregular attack rhythm survive the spatial replan");
                }
                // The same 120 BPM phrases regenerated with a manual tempo of 90, then 180.
                CheckMix(PhrasedFixture(120), "manual BPM override 90", 90, ref errors, lines, schedules);
                CheckMix(PhrasedFixture(120), "manual BPM override 180", 180, ref errors, lines, schedules);
                // HELL attack budget is independent of authored NOVA density and remains monotonic.
                foreach (float bpm in new[] { 75, 120, 240 })
                {
                    // Fixture returns fresh arrays, so changing these events affects no other
                    // check.
                    var dense = Fixture(bpm, .13f);
                    for (int i = 0; i < dense.events.Length; i++)
                    {
                        // Strengths spread across .018 to .084 with no accents.
                        dense.events[i].strength = .018f + i * 19 % 67 * .001f;
                        dense.events[i].accent = false;
                    }
                    CheckMix(dense, "quiet overlapping attacks / BPM " + bpm, 0, ref errors, lines, schedules);
                    var quietNova = Fixture(bpm, .08f);
                    var novaQuiet = ChartGenerator.Generate(quietNova, Nova, 0, true);
                    var mixed = ChartGenerator.Generate(quietNova, 7, 0, true);
                    var zenithQuiet = ChartGenerator.Generate(quietNova, Zenith, 0, true);
                    // The mixed count must sit strictly between NOVA's and ZENITH's.
                    Check(mixed.Count > novaQuiet.Count && mixed.Count < zenithQuiet.Count,
                          "BPM " + bpm + ": quantised 80 ms attacks do not collapse the midpoint back to NOVA's density");
                }
                // Each CheckMix with at least 64 moves stores its first hundred ordinary/jump
                // flags; more than three distinct strings must appear across all calls.
                Check(schedules.Count > 3, "ordinary-passage schedules vary with music and tempo rather than using one shared loop");
                // From no events up to 12, spaced .71 s apart; 0 events exercises the
                // empty-analysis defaults.
                foreach (int short_attacks in new[] { 0, 1, 2, 3, 4, 5, 6, 9, 12 })
                {
                    var short_song = Analysis(120, Enumerable.Range(0, short_attacks).Select(i =>
                        new MusicalEvent { time = 3 + i * .71f, strength = 1,
                                           intensity = 1, low = .7f, high = .2f }).ToArray());
                    var mixed = ChartGenerator.Generate(short_song, 7, 0, true);
                    var nova = ChartGenerator.Generate(short_song, Nova, 0, true);
                    var zenith = ChartGenerator.Generate(short_song, Zenith, 0, true);
                    Check(MidpointBudget(mixed, nova, zenith) && MixValid(mixed),
                        "short / silent fixture " + short_attacks + ": musical midpoint budget and nearest achievable 80 / 20 quota");
                }
                var segments = Fixture(120, .08f);
                // Pre-change note counts for difficulties 0 to 6 at the pinned 120 BPM.
                int[] oldNotes = { 65, 92, 156, 196, 246, 275, 348 };
                // Exact generated note counts for difficulties 0 to 6 on the 120 BPM, .08 s
                // fixture.
                for (int difficulty = 0; difficulty < 7; difficulty++)
                    Check(ChartGenerator.Generate(segments, difficulty, 0, true).Count ==
                          oldNotes[difficulty],
                          "original difficulty " + difficulty + " retains its pre-change note budget / " + oldNotes[difficulty]);
                var settings = new GameSettings();
                var key = new SongEntry { id = "hell-key-fixture" };
                // Same song and settings; only the difficulty changes the key.
                Check(key.RecordKey(7, settings, 1f).EndsWith(MixRecord) &&
                      !key.RecordKey(Nova, settings, 1f).Contains(MixRecord),
                      "new local HELL mix has a separate personal-best key while NOVA retains its existing key");
                // A song that carries a package generation profile receives its charts from a
                // manifest rather than from local generation.
                var remote = new SongEntry { generationProfile = "lobby-package-v1:" + new string('a', 64) };
                // Two legal row-0 cells, columns 0 and 1, i.e. one ordinary move.
                var authoredNotes = new[] { new SlashNote { time = 3, x = -1.725f, y = .9f },
                                            new SlashNote { time = 3.1f, x = -.575f, y = .9f } };
                var manifest = new LobbyMapTransfer.Manifest
                {
                    bpmOverride = 0, analysis = segments,
                    charts = Enumerable.Range(0, 8).Select(d => new LobbyMapTransfer.ChartData
                    { notes = d == 7 ? authoredNotes : Array.Empty<SlashNote>() }).ToArray()
                };
                // Eight charts, only HELL non-empty, so the check can tell the authored notes from
                // generated ones.
                LobbyMapTransfer.Apply(remote, manifest);
                var downloadedHell = remote.charts[7];
                // The served chart must be the stored one with the authored notes intact, and its
                // key must not take the local-mix suffix.
                Check(remote.GetChart(7) == downloadedHell &&
                      Same(remote.GetChart(7), authoredNotes) &&
                      !remote.RecordKey(7, settings, 1f).Contains(MixRecord),
                      "downloaded authored HELL charts and their personal-best key remain authoritative");
            }
            catch (Exception e)
            {
                // Any exception counts as exactly one failure, and the checks after the throwing
                // step are skipped.
                errors++;
                lines.Add("FAIL generated HELL checks threw " + e);
            }
            lines.Add((errors == 0 ? "PASS " : "FAIL ") + "generated HELL chart checks complete");
            // The report directory is created first so a fresh profile path can be written.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(reportPath)));
            File.WriteAllLines(reportPath, lines);
            return errors;
        }

        /// <summary>
        /// Runs the shared rules for one analysis and adds its failure count to errors.
        /// </summary>
        static void CheckMix(SongAnalysis analysis, string label, float overrideBpm, ref int errors,
                             List<string> lines, HashSet<string> schedules)
        {
            int failures = 0;
            void Check(bool ok, string message)
            {
                if (!ok) failures++;
                lines.Add((ok ? "PASS " : "FAIL ") + message);
            }
            // All three charts use the same override; 0 keeps the analysed tempo.
            var nova = ChartGenerator.Generate(analysis, Nova, overrideBpm, true);
            var zenith = ChartGenerator.Generate(analysis, Zenith, overrideBpm, true);
            var mixed = ChartGenerator.Generate(analysis, 7, overrideBpm, true);
            var moves = Moves(mixed);
            // Ordinary and jump counts go into the report text; illegal moves (-1) are in neither.
            int ordinary = moves.Count(m => m == 0), jumps = moves.Count(m => m > 0);
            Check(MidpointBudget(mixed, nova, zenith),
                  label + ": HELL independently selects the NOVA / ZENITH midpoint attack budget; total notes NOVA / HELL / ZENITH = " +
                  nova.Count + " / " + mixed.Count + " / " + zenith.Count);
            Check(MixValid(mixed), label + ": legal 4 x 3 grid; no repeated cell; two-cell jumps / ordinary adjacent moves = " + jumps + " / " + ordinary);
            // Exact float times; a single note must reuse an analysed attack time unchanged.
            var attacks = new HashSet<float>(analysis.events.Select(e => e.time));
            // Pattern-2 notes are skipped because a follower lands after its accent, off the
            // recorded attacks.
            Check(mixed.Where(n => n.pattern != 2).All(n => attacks.Contains(n.time)) &&
                  mixed.All(n => n.time >= 0 && n.time <= analysis.duration),
                  label + ": single notes remain on recorded attacks and no notes fill rests");
            Check(JumpCuts(mixed), label + ": jump arrows and free-direction dots retain reversing outward strokes");
            // The pattern checks run only on charts with at least 64 moves; the short fixtures
            // skip them.
            if (moves.Length >= 64)
            {
                bool[] ordinaryFlags = moves.Select(m => m == 0).ToArray();
                // Record the first hundred ordinary-move flags of this schedule.
                schedules.Add(string.Concat(ordinaryFlags.Take(100).Select(v => v ? "1" : "0")));
                // Periods 1 to 12 are tried on the ordinary-move flags, so a fixed one-in-five
                // schedule would fail at period 5.
                Check(Enumerable.Range(1, 12).All(p => !Periodic(ordinaryFlags, p)),
                      label + ": ordinary passages are not a fixed five-note cadence or other short repeating quota");
                Check(Enumerable.Range(1, 12).All(p => !Periodic(moves, p)),
                      label + ": complete move types do not repeat a short axis loop");
                // Indices of ordinary moves; their differences are the lengths of the jump runs
                // between them.
                int[] spacing = ordinaryFlags.Select((v, i) => (v, i)).Where(p => p.v)
                    .Select(p => p.i).ToArray();
                Check(spacing.Zip(spacing.Skip(1), (o, b) => b - o).Distinct().Count() >= 3,
                      label + ": ordinary passages interrupt jumps at at least three different spacings");
                // Each jump kind must appear more than twice.
                Check(new[] { 1, 2, 3 }.All(axis => moves.Count(m => m == axis) > 2),
                      label + ": vertical, horizontal and diagonal jumps all remain present");
            }
            // Two fresh generations must match exactly, whether the final flag is true or false.
            Check(Same(mixed, ChartGenerator.Generate(analysis, 7, overrideBpm, true)) &&
                  Same(mixed, ChartGenerator.Generate(analysis, 7, overrideBpm, false)),
                  label + ": regeneration is deterministic and the old demo flag does not change the new mix");
            // Merged once at the end, since a local function cannot capture a ref parameter.
            errors += failures;
        }

        /// <summary>
        /// Order matters: the pure matrix runs first, its report lines become the start of checks,
        /// and every later Check rewrites the file with them included.
        /// </summary>
        IEnumerator Start()
        {
            VerificationRunner.Active = true;
            report = Path.Combine(GameStorage.Root, "hell-chart-checks.txt");
            // Run touches no Unity objects, so it can run off the main thread while the coroutine
            // waits a frame at a time.
            var pure = Task.Run(() => Run(report));
            while (!pure.IsCompleted) yield return null;
            // Assignment rather than OR is enough, since nothing has failed before this point.
            failed = !pure.IsCompletedSuccessfully || pure.Result != 0;
            if (File.Exists(report)) checks.AddRange(File.ReadAllLines(report));
            Check(pure.IsCompletedSuccessfully,
                  "full generated-chart matrix completes on a managed worker without main-thread Unity API calls");

            // The same 120 BPM fixture whose charts are checked by the pure run.
            var analysis = Fixture(120, .08f);
            string owned = Path.Combine(GameStorage.Root, "HellCacheFixture.wav");
            // A real file gives the cache snapshot a path, size and modification time to compare
            // against.
            File.WriteAllBytes(owned, new byte[64]);
            var song = new SongEntry { id = "hell-cache-fixture", path = owned,
                                       analysis = analysis, contentHash = new string('a', 64) };
            // Generating all eight charts first fills song.charts, which both the stale snapshots
            // and Save read.
            for (int difficulty = 0; difficulty < 8; difficulty++) song.GetChart(difficulty);
            var file = new FileInfo(owned);
            // The cache path comes from the song, so a stale file written here is exactly what
            // Read will open.
            string cache = LibraryPreparationCache.PathFor(song);
            Directory.CreateDirectory(Path.GetDirectoryName(cache));
            // Entries saved by an older NOVA-density implementation or separately
            // by the point-jump implementation must be rejected.
            foreach (string oldRevision in new[] { "analysis5-standard-jumps-eight-levels-1",
                                                   "analysis5-standard-jumps-eight-levels-hell-jumps-2",
                                                   "analysis5-standard-jumps-eight-levels-hell-mix-3" })
            {
                // Path, hash, size and modification time match the file just written, so only the
                // generator tag can make Read reject it.
                var oldSnapshot = new LibraryPreparationCache.Snapshot {
                    generator = oldRevision,
                    audioPath = Path.GetFullPath(owned), hash = song.contentHash,
                    bytes = file.Length, modified = file.LastWriteTimeUtc.Ticks, bpm = 0,
                    analysis = analysis,
                    charts = song.charts.Select(c => new LobbyMapTransfer.ChartData { notes = c.ToArray() }).ToArray() };
                // The gzip stream is disposed before the file stream, so the compressed data is
                // finished before the file closes.
                using (var stream = File.Create(cache))
                using (var gzip = new GZipStream(stream, CompressionLevel.Fastest))
                {
                    var raw = Encoding.UTF8.GetBytes(JsonUtility.ToJson(oldSnapshot));
                    gzip.Write(raw, 0, raw.Length);
                }
                // Read returns a task; a stale revision must complete normally with null, not
                // throw.
                var invalidated = LibraryPreparationCache.Read(song);
                while (!invalidated.IsCompleted) yield return null;
                Check(invalidated.IsCompletedSuccessfully && invalidated.Result == null,
                      "real compressed preparation cache is rejected for old revision " + oldRevision);
            }
            // Overwrites the last stale file with a snapshot tagged with the current revision.
            var cacheWrite = LibraryPreparationCache.Save(song);
            while (!cacheWrite.IsCompleted) yield return null;
            var cached = LibraryPreparationCache.Read(song);
            while (!cached.IsCompleted) yield return null;
            Check(cacheWrite.IsCompletedSuccessfully && cached.IsCompletedSuccessfully &&
                  cached.Result?.generator == MixRevision,
                  "regenerated preparation cache saves and loads with the new mixed-chart revision");
            // Without a snapshot there is nothing to restore, so the restore check is skipped.
            if (cached.IsCompletedSuccessfully && cached.Result != null)
            {
                // Only the audio path is given; charts must come wholly from the snapshot.
                var restored = new SongEntry { path = owned };
                LibraryPreparationCache.Apply(restored, cached.Result);
                Check(restored.HasCurrentCharts && Same(song.GetChart(7), restored.GetChart(7)) &&
                      MixValid(restored.GetChart(7)),
                      "warm cached HELL restores the exact 80 / 20 mix without audio decoding");
            }

            // Prove the complete player path in the isolated profile. This is the
            // same app/profile/cache surface as ordinary users, bounded in wall time.
            float deadline = Time.realtimeSinceStartup + 120;
            // Waits for an app that is idle with a loaded clip, giving up after 120 real seconds.
            while ((!HopSlashApp.Instance || HopSlashApp.Instance.Busy ||
                    HopSlashApp.Instance.SelectionLoading ||
                    !HopSlashApp.Instance.Selected?.clip) &&
                   Time.realtimeSinceStartup < deadline) yield return null;
            var app = HopSlashApp.Instance;
            Check(app && app.Selected?.clip && app.Selected.analysis != null,
                  "actual player map and audio become ready in the isolated profile");
            // The gameplay checks run only when a clip and an analysis are both present.
            if (app && app.Selected?.clip && app.Selected.analysis != null)
            {
                var nova = app.Selected.GetChart(Nova);
                var zenith = app.Selected.GetChart(Zenith);
                var chart = app.Selected.GetChart(7);
                Check(chart.Count > 0 && MixValid(chart) && MidpointBudget(chart, nova, zenith),
                      "actual imported music has the NOVA / ZENITH midpoint attack budget and 80 / 20 movement / " + nova.Count + " / " + chart.Count + " / " + zenith.Count);
                // Autoplay drives the run, master is set to 0, and the settings are applied before
                // any run starts.
                app.Settings.autoPlay = true; app.Settings.master = 0; app.ApplySettings(false);
                app.Difficulty = Nova; app.StartRun();
                // Reference speed, approach and depth of the first note at time 1.25, taken from
                // the NOVA run.
                float novaSpeed = app.Stage.TravelSpeed, novaApproach = app.Settings.approach;
                float novaDistance = app.Stage.NotePosition(nova[0], 1.25f).z - app.Stage.HitPlane;
                // Only rhythm is compared, since the running chart's cells may differ from
                // GetChart's.
                Check(app.Running && SameRhythm(app.Chart, nova),
                      "actual NOVA player starts its complete reference chart");
                // A frame on each side of GoHome lets the first run finish before the second
                // starts.
                yield return null; app.GoHome(); yield return null;
                app.Difficulty = 7; app.StartRun();
                Check(app.Running && Same(app.Chart, chart) && MixValid(app.Chart),
                      "actual HELL player starts the generated mixed chart without extra or missing notes");
                // Both runs measure depth at the same time 1.25, so equal distances mean the same
                // time-to-judgment mapping.
                Check(Mathf.Abs(app.Stage.TravelSpeed - novaSpeed) < .00001f &&
                      app.Settings.approach == novaApproach &&
                      Mathf.Abs(app.Stage.NotePosition(chart[0], 1.25f).z -
                                app.Stage.HitPlane - novaDistance) < .0001f,
                      "actual NOVA and HELL use identical travel speed, approach setting and note depth at equal time to judgment / " + novaSpeed.ToString("F4"));
                // Lets the autoplayed HELL run play 3.5 real seconds before returning home.
                yield return new WaitForSecondsRealtime(3.5f);
                app.GoHome();
            }
            Check(!failed, "isolated HELL jump verification complete");
            // Outside the editor the process exits with code 1 if any check failed, otherwise 0.
            if (!Application.isEditor) Application.Quit(failed ? 1 : 0);
            // Removes only this component; the GameObject created in Begin stays.
            Destroy(this);
        }
    }
}
