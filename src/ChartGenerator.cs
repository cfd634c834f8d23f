using System;
using System.Collections.Generic;
using System.Linq;

namespace HopSlash
{
    /// <summary>
    /// Turns decoded audio into a SongAnalysis (frame envelopes, attacks, tempo) and an analysis
    /// into the eight charts of a map. Everything here is plain managed code, so it runs on worker
    /// threads, and the same input always gives bit-identical notes.
    /// </summary>
    public static class ChartGenerator
    {
        public const int MaxDifficulty = 7;
        public static readonly string[] Names = { "BREEZE", "FLOW", "SURGE", "EXPERT", "ECLIPSE", "NOVA", "ZENITH", "HELL" };
        /// <summary>
        /// Shortest time in seconds between two consecutive notes of the single saber, per
        /// difficulty. HELL draws its attacks from NOVA and ZENITH and keeps ZENITH's window.
        /// </summary>
        public static readonly float[] Windows = { .11f, .11f, .11f, .11f, .11f, .094f, .078f, .078f };
        /// <summary>
        /// Notes per beat that a passage of full intensity earns for difficulties 0 to 6; quieter
        /// sections earn less, so density follows the song's sections. The values keep the note
        /// budgets that HellChartVerification pins for its 120 BPM fixture (65 ... 348 notes).
        /// </summary>
        static readonly double[] Rates = { .601, .853, 1.449, 1.821, 2.287, 2.557, 3.237 };
        const int Nova = 5, Zenith = 6;
        /// <summary>World distance between neighbouring cells of the 4 x 3 grid.</summary>
        const float Spacing = 1.15f;
        /// <summary>Consecutive notes closer than this never jump two cells on levels 0 to 6.</summary>
        const float RapidSeconds = .25f;
        /// <summary>HELL moves adjacently on this share of its moves and jumps two cells on the rest.</summary>
        const double HellOrdinaryShare = .2;

        // ----------------------------------------------------------------------------------------
        // Audio analysis

        public static SongAnalysis Analyze(float[] samples, int channels, int sampleRate)
        {
            return Analyze(samples.Length / channels, channels, sampleRate, (frame, target) =>
            {
                // Clearing first zero-fills whatever lies past the end of the samples.
                Array.Clear(target, 0, target.Length);
                int start = frame * channels;
                if (start < samples.Length) Array.Copy(samples, start, target, 0, Math.Min(target.Length, samples.Length - start));
            });
        }

        /// <summary>
        /// readFrames(frame, target) fills target with interleaved samples starting at that frame.
        /// Frame i of every envelope covers the window of samples [i * hop, i * hop + size), so it
        /// describes the audio that has just been heard at time i * frameStep + 2 * windowOffset.
        /// </summary>
        public static SongAnalysis Analyze(int frames, int channels, int sampleRate, Action<int, float[]> readFrames)
        {
            int hop = Math.Max(1, (int)Math.Round(sampleRate * .01));
            // About 40 ms of audio per window: 2048 samples at 44.1 or 48 kHz.
            int size = 256;
            while (size < sampleRate * .04) size *= 2;
            int count = frames / hop + 1;
            var energy = new float[count];
            var onset = new float[count];
            var lowOnset = new float[count];
            var midOnset = new float[count];
            var highOnset = new float[count];
            int bins = size / 2 + 1;
            int lowBin = Math.Max(1, (int)(200.0 * size / sampleRate)), highBin = Math.Max(lowBin + 1, (int)(2000.0 * size / sampleRate));
            var hann = new float[size];
            for (int n = 0; n < size; n++) hann[n] = (float)(.5 - .5 * Math.Cos(2 * Math.PI * n / size));
            var mono = new float[size];
            var power = new float[size];
            var magnitude = new float[bins];
            var previous = new float[bins];
            var fft = new RealFft(size);
            var block = new float[hop * channels];
            var spectrumInput = new float[size];

            // The first window starts with size - hop samples of the song; each frame then shifts
            // in one hop.
            void Push(int frame, int length)
            {
                Array.Copy(mono, length, mono, 0, size - length);
                Array.Copy(power, length, power, 0, size - length);
                if (block.Length != length * channels) block = new float[length * channels];
                readFrames(frame, block);
                for (int n = 0; n < length; n++)
                {
                    double sum = 0, squares = 0;
                    for (int c = 0; c < channels; c++) { float v = block[n * channels + c]; sum += v; squares += v * v; }
                    mono[size - length + n] = (float)(sum / channels);
                    // Loudness averages the channels' power, so stereo content in opposite phase
                    // still counts.
                    power[size - length + n] = (float)(squares / channels);
                }
            }
            int lead = size - hop;
            for (int start = 0; start < lead; start += hop) Push(Math.Min(start, frames), Math.Min(hop, lead - start));
            for (int i = 0; i < count; i++)
            {
                Push(lead + i * hop, hop);
                double squares = 0;
                for (int n = 0; n < size; n++) { squares += power[n]; spectrumInput[n] = mono[n] * hann[n]; }
                energy[i] = (float)Math.Sqrt(squares / size);
                fft.Magnitudes(spectrumInput, magnitude);
                double low = 0, mid = 0, high = 0;
                for (int k = 1; k < bins; k++)
                {
                    // Spectral flux: only rising magnitudes count, so decays and silence give 0.
                    double rise = Math.Max(0, magnitude[k] - previous[k]);
                    if (k < lowBin) low += rise; else if (k < highBin) mid += rise; else high += rise;
                }
                Array.Copy(magnitude, previous, bins);
                lowOnset[i] = (float)low; midOnset[i] = (float)mid; highOnset[i] = (float)high;
                onset[i] = (float)(low + mid + high);
            }
            float step = hop / (float)sampleRate, windowOffset = size * .5f / sampleRate;
            Normalize(onset); Normalize(lowOnset); Normalize(midOnset); Normalize(highOnset);
            float[] intensity = Intensity(energy, step);
            MusicalEvent[] events = Attacks(onset, lowOnset, highOnset, intensity, step, windowOffset);
            var (bpm, phase, confidence) = Tempo(onset, events, step);
            return new SongAnalysis
            {
                duration = frames / (float)sampleRate,
                bpm = bpm, phase = phase, confidence = confidence,
                frameStep = step, windowOffset = windowOffset,
                audibleEnd = AudioTail.FindAudibleEnd(frames, channels, sampleRate, readFrames),
                endingRevision = 1,
                energy = energy, onset = onset, lowOnset = lowOnset, midOnset = midOnset, highOnset = highOnset,
                intensity = intensity, events = events
            };
        }

        /// <summary>
        /// Scales a flux curve to 0..1 by its 99th percentile of non-zero values, so one freak
        /// transient does not flatten every other attack.
        /// </summary>
        static void Normalize(float[] values)
        {
            float[] positive = values.Where(v => v > 0).ToArray();
            if (positive.Length == 0) return;
            Array.Sort(positive);
            float reference = positive[Math.Min(positive.Length - 1, (int)(positive.Length * .99))];
            if (reference <= 0) return;
            for (int i = 0; i < values.Length; i++) values[i] = Math.Min(1f, values[i] / reference);
        }

        /// <summary>
        /// Section loudness: the RMS energy averaged over three seconds, scaled so the loud parts
        /// of the song reach 1.
        /// </summary>
        static float[] Intensity(float[] energy, float step)
        {
            int radius = Math.Max(1, (int)(1.5f / step));
            var prefix = new double[energy.Length + 1];
            for (int i = 0; i < energy.Length; i++) prefix[i + 1] = prefix[i] + energy[i];
            var smooth = new float[energy.Length];
            for (int i = 0; i < energy.Length; i++)
            {
                int a = Math.Max(0, i - radius), b = Math.Min(energy.Length, i + radius + 1);
                smooth[i] = (float)((prefix[b] - prefix[a]) / (b - a));
            }
            float[] sorted = (float[])smooth.Clone();
            Array.Sort(sorted);
            float loud = sorted.Length == 0 ? 0 : sorted[(int)((sorted.Length - 1) * .95)];
            if (loud > 0) for (int i = 0; i < smooth.Length; i++) smooth[i] = Math.Min(1f, smooth[i] / loud);
            return smooth;
        }

        /// <summary>
        /// Attacks are local maxima of the onset curve that stand out from the surrounding half
        /// second. Strength, low and high are relative to the song's typical attack, so a quiet
        /// recording is charted like a loud one.
        /// </summary>
        static MusicalEvent[] Attacks(float[] onset, float[] lowOnset, float[] highOnset, float[] intensity, float step, float windowOffset)
        {
            int peakRadius = Math.Max(1, (int)Math.Round(.03f / step));
            int localRadius = Math.Max(1, (int)Math.Round(.4f / step));
            int minimumGap = Math.Max(1, (int)Math.Round(.05f / step));
            var prefix = new double[onset.Length + 1];
            for (int i = 0; i < onset.Length; i++) prefix[i + 1] = prefix[i] + onset[i];
            var peaks = new List<int>();
            for (int i = 0; i < onset.Length; i++)
            {
                float value = onset[i];
                if (value < .02f) continue;
                bool peak = true;
                for (int j = Math.Max(0, i - peakRadius); j <= Math.Min(onset.Length - 1, i + peakRadius) && peak; j++)
                    peak = j < i ? onset[j] < value : onset[j] <= value;
                if (!peak) continue;
                int a = Math.Max(0, i - localRadius), b = Math.Min(onset.Length, i + localRadius + 1);
                double mean = (prefix[b] - prefix[a]) / (b - a);
                if (value < mean * 1.4 + .01) continue;
                if (peaks.Count > 0 && i - peaks[peaks.Count - 1] < minimumGap)
                {
                    // Two peaks closer than 50 ms are one attack; the stronger one is kept.
                    if (value > onset[peaks[peaks.Count - 1]]) peaks[peaks.Count - 1] = i;
                    continue;
                }
                peaks.Add(i);
            }
            if (peaks.Count == 0) return Array.Empty<MusicalEvent>();
            float Median(IEnumerable<float> values)
            {
                float[] sorted = values.OrderBy(v => v).ToArray();
                float middle = sorted[sorted.Length / 2];
                return middle > 0 ? middle : Math.Max(1e-6f, sorted.Max());
            }
            float typical = Median(peaks.Select(p => onset[p]));
            float typicalLow = Median(peaks.Select(p => lowOnset[p])), typicalHigh = Median(peaks.Select(p => highOnset[p]));
            var events = peaks.Select(p => new MusicalEvent
            {
                // The flux of a Hann window peaks when the attack reaches the window's centre.
                time = p * step + windowOffset,
                strength = onset[p] / typical,
                intensity = intensity[p],
                low = lowOnset[p] / typicalLow,
                high = highOnset[p] / typicalHigh
            }).ToArray();
            // An accent stands clearly above the attacks of the surrounding two seconds.
            for (int i = 0, a = 0, b = 0; i < events.Length; i++)
            {
                while (events[a].time < events[i].time - 2) a++;
                while (b < events.Length && events[b].time <= events[i].time + 2) b++;
                float local = Median(events.Skip(a).Take(b - a).Select(e => e.strength));
                events[i].accent = events[i].strength >= 1.25f && events[i].strength >= local * 1.45f;
            }
            return events;
        }

        /// <summary>
        /// The beat period comes from the autocorrelation of the onset curve between 70 and 180
        /// BPM, weighted toward moderate tempi; it is then refined to 0.01 BPM where the attacks
        /// of the whole song line up best, and that alignment also gives the phase.
        /// </summary>
        static (float bpm, float phase, float confidence) Tempo(float[] onset, MusicalEvent[] events, float step)
        {
            if (events.Length < 4) return (120, 0, 0);
            int shortest = (int)Math.Floor(60 / (180 * step)), longest = (int)Math.Ceiling(60 / (70 * step));
            var novelty = new double[onset.Length];
            double average = onset.Length == 0 ? 0 : onset.Average(v => (double)v);
            for (int i = 0; i < onset.Length; i++) novelty[i] = onset[i] - average;
            var correlation = new double[longest + 2];
            for (int lag = Math.Max(1, shortest - 1); lag <= longest + 1; lag++)
            {
                double sum = 0;
                for (int i = lag; i < novelty.Length; i++) sum += novelty[i] * novelty[i - lag];
                correlation[lag] = sum / Math.Max(1, novelty.Length - lag);
            }
            double bestScore = double.NegativeInfinity, bestLag = 0;
            for (int lag = Math.Max(2, shortest); lag <= longest; lag++)
            {
                if (correlation[lag] < correlation[lag - 1] || correlation[lag] < correlation[lag + 1]) continue;
                // Parabolic interpolation between neighbouring lags.
                double a = correlation[lag - 1], b = correlation[lag], c = correlation[lag + 1];
                double denominator = a - 2 * b + c, offset = denominator != 0 ? Math.Clamp(.5 * (a - c) / denominator, -.5, .5) : 0;
                double exact = lag + offset, bpm = 60 / (exact * step);
                if (bpm < 70 || bpm >= 180) continue;
                double prior = Math.Exp(-.5 * Math.Pow(Math.Log(bpm / 115, 2) / .9, 2));
                if (b * prior > bestScore) { bestScore = b * prior; bestLag = exact; }
            }
            double coarse = bestLag > 0 ? 60 / (bestLag * step) : 120;
            double Alignment(double bpm, out double angle)
            {
                double period = 60 / bpm, re = 0, im = 0;
                foreach (var e in events)
                {
                    double turn = 2 * Math.PI * e.time / period;
                    re += e.strength * Math.Cos(turn); im += e.strength * Math.Sin(turn);
                }
                angle = Math.Atan2(im, re);
                return Math.Sqrt(re * re + im * im);
            }
            double best = coarse, bestAlignment = -1;
            for (double bpm = coarse * .98; bpm <= coarse * 1.02; bpm += .01)
            {
                double alignment = Alignment(bpm, out _);
                if (alignment > bestAlignment) { bestAlignment = alignment; best = bpm; }
            }
            double left = Alignment(best - .01, out _), right = Alignment(best + .01, out _);
            double curve = left - 2 * bestAlignment + right;
            if (curve < 0) best += Math.Clamp(.5 * (left - right) / curve, -.5, .5) * .01;
            double total = Alignment(best, out double phaseAngle);
            double beat = 60 / best;
            double phase = (phaseAngle / (2 * Math.PI) * beat % beat + beat) % beat;
            return ((float)best, (float)phase, (float)(total / Math.Max(1e-9, events.Sum(e => (double)e.strength))));
        }

        /// <summary>Radix-2 FFT of a real window packed into a half-length complex transform.</summary>
        sealed class RealFft
        {
            readonly int half;
            readonly int[] reverse;
            readonly double[] cos, sin, re, im;

            public RealFft(int size)
            {
                half = size / 2;
                reverse = new int[half];
                int bits = (int)Math.Round(Math.Log(half, 2));
                for (int i = 0; i < half; i++)
                {
                    int r = 0;
                    for (int b = 0; b < bits; b++) r |= ((i >> b) & 1) << (bits - 1 - b);
                    reverse[i] = r;
                }
                cos = new double[half]; sin = new double[half];
                for (int k = 0; k < half; k++) { cos[k] = Math.Cos(-2 * Math.PI * k / size); sin[k] = Math.Sin(-2 * Math.PI * k / size); }
                re = new double[half]; im = new double[half];
            }

            public void Magnitudes(float[] input, float[] output)
            {
                for (int i = 0; i < half; i++) { re[reverse[i]] = input[2 * i]; im[reverse[i]] = input[2 * i + 1]; }
                for (int length = 2; length <= half; length *= 2)
                {
                    int stride = half * 2 / length;
                    for (int start = 0; start < half; start += length)
                        for (int k = 0; k < length / 2; k++)
                        {
                            double wr = cos[k * stride], wi = sin[k * stride];
                            int a = start + k, b = a + length / 2;
                            double tr = re[b] * wr - im[b] * wi, ti = re[b] * wi + im[b] * wr;
                            re[b] = re[a] - tr; im[b] = im[a] - ti;
                            re[a] += tr; im[a] += ti;
                        }
                }
                // Unpacking: X[k] = (Z[k] + conj Z[half - k]) / 2 - i e^(-2 pi i k / N) (Z[k] - conj Z[half - k]) / 2.
                for (int k = 0; k <= half; k++)
                {
                    int a = k % half, b = (half - k) % half;
                    double er = .5 * (re[a] + re[b]), ei = .5 * (im[a] - im[b]);
                    double or = .5 * (im[a] + im[b]), oi = -.5 * (re[a] - re[b]);
                    double wr = k < half ? cos[k] : -1, wi = k < half ? sin[k] : 0;
                    double xr = er + wr * or - wi * oi, xi = ei + wr * oi + wi * or;
                    output[k] = (float)Math.Sqrt(xr * xr + xi * xi);
                }
            }
        }

        // ----------------------------------------------------------------------------------------
        // Stage pulse

        /// <summary>Section loudness 0..1 at a song time, for the stage's light pulse.</summary>
        public static float EnergyAt(SongAnalysis analysis, float time)
        {
            float[] curve = analysis?.intensity?.Length > 0 ? analysis.intensity : analysis?.energy;
            if (curve == null || curve.Length == 0 || !(analysis.frameStep > 0)) return 0;
            // The same frame mapping as the menu pulse: frame i ends its window at i * step + 2 * offset.
            double position = (time - analysis.windowOffset * 2) / analysis.frameStep;
            if (double.IsNaN(position) || position < 0) return 0;
            int index = (int)position;
            if (index >= curve.Length - 1) return Math.Clamp(curve[curve.Length - 1], 0, 1);
            double t = position - index;
            return (float)Math.Clamp(curve[index] + (curve[index + 1] - curve[index]) * t, 0, 1);
        }

        // ----------------------------------------------------------------------------------------
        // Charts

        /// <summary>
        /// One chart. Levels 0 to 6 pick attacks by section intensity and strength; HELL takes the
        /// midpoint of NOVA's and ZENITH's attacks and moves with 80 % two-cell jumps. wideJumps
        /// false keeps levels 0 to 6 on adjacent cells; HELL ignores it.
        /// </summary>
        public static List<SlashNote> Generate(SongAnalysis analysis, int difficulty, float bpmOverride = 0, bool wideJumps = true)
        {
            if (analysis?.events == null || analysis.events.Length == 0) return new List<SlashNote>();
            difficulty = Math.Clamp(difficulty, 0, MaxDifficulty);
            MusicalEvent[] events = analysis.events
                .Where(e => e != null && !float.IsNaN(e.time) && e.time >= 0)
                .OrderBy(e => e.time).ToArray();
            if (events.Length == 0) return new List<SlashNote>();
            double bpm = bpmOverride > 0 ? bpmOverride : analysis.bpm > 0 ? analysis.bpm : 120;
            List<Slot> rhythm = difficulty == MaxDifficulty ? HellRhythm(events, bpm) : Rhythm(events, difficulty, bpm);
            return Place(rhythm, difficulty, wideJumps || difficulty == MaxDifficulty, Seed(rhythm, bpm));
        }

        /// <summary>A note's timing before it gets a cell.</summary>
        sealed class Slot
        {
            public float time;
            public MusicalEvent source;
            /// <summary>Pattern 2: an accent answered by a second note one window later.</summary>
            public bool pair, partner;
        }

        static int Attacks(List<Slot> rhythm) => rhythm.Count(s => !s.partner);
        static int Pairs(List<Slot> rhythm) => rhythm.Count(s => s.partner);

        static float Relative(MusicalEvent e, float typical) => typical > 0 ? e.strength / typical : 1;

        static float TypicalStrength(MusicalEvent[] events)
        {
            float[] sorted = events.Select(e => e.strength).OrderBy(v => v).ToArray();
            return sorted[sorted.Length / 2];
        }

        /// <summary>
        /// Walks the attacks in time order. Time earns credit at the level's rate, more in loud
        /// sections; an attack becomes a note once enough credit is saved, strong attacks and
        /// accents a little sooner. Credit is capped, so a long rest does not end in a burst.
        /// </summary>
        static List<Slot> Rhythm(MusicalEvent[] events, int difficulty, double bpm)
        {
            var slots = new List<Slot>();
            float window = Windows[difficulty], typical = TypicalStrength(events);
            double rate = Rates[difficulty] * bpm / 60, credit = 1, last = double.NegativeInfinity, previous = events[0].time;
            for (int i = 0; i < events.Length; i++)
            {
                MusicalEvent e = events[i];
                credit = Math.Min(2, credit + rate * (e.time - previous) * (.45 + .8 * Math.Clamp(e.intensity, 0, 1)));
                previous = e.time;
                if (e.time - last < window - 1e-6) continue;
                double need = 1 - .3 * Math.Clamp(Relative(e, typical) - 1, -1, 1) - (e.accent ? .25 : 0);
                if (credit < need) continue;
                credit -= 1;
                var slot = new Slot { time = e.time, source = e };
                slots.Add(slot);
                last = e.time;
                // From SURGE up an accent with room after it becomes a staggered pair.
                float answer = e.time + window;
                bool room = i + 1 >= events.Length || events[i + 1].time >= answer + window;
                if (difficulty >= 2 && e.accent && room)
                {
                    slot.pair = true;
                    slots.Add(new Slot { time = answer, source = e, pair = true, partner = true });
                    credit -= 1;
                    last = answer;
                }
            }
            return slots;
        }

        /// <summary>
        /// HELL plays the rounded mean of NOVA's and ZENITH's attack counts: all attacks of the
        /// sparser chart plus the strongest extra attacks of the denser one. Its pairs are the
        /// mean of theirs too, on accents that one of them answered and that leave room.
        /// </summary>
        static List<Slot> HellRhythm(MusicalEvent[] events, double bpm)
        {
            List<Slot> nova = Rhythm(events, Nova, bpm), zenith = Rhythm(events, Zenith, bpm);
            int target = (int)Math.Round((Attacks(nova) + Attacks(zenith)) * .5, MidpointRounding.AwayFromZero);
            int pairs = (int)Math.Round((Pairs(nova) + Pairs(zenith)) * .5, MidpointRounding.AwayFromZero);
            List<Slot> sparse = Attacks(nova) <= Attacks(zenith) ? nova : zenith, dense = sparse == nova ? zenith : nova;
            var chosen = new HashSet<MusicalEvent>(sparse.Where(s => !s.partner).Select(s => s.source));
            float typical = TypicalStrength(events);
            foreach (var extra in dense.Where(s => !s.partner && !chosen.Contains(s.source))
                         .OrderByDescending(s => s.source.accent).ThenByDescending(s => Relative(s.source, typical)).ThenBy(s => s.time))
            {
                if (chosen.Count >= target) break;
                chosen.Add(extra.source);
            }
            var answered = new HashSet<MusicalEvent>(nova.Concat(zenith).Where(s => s.partner).Select(s => s.source));
            MusicalEvent[] attacks = events.Where(chosen.Contains).ToArray();
            float window = Windows[MaxDifficulty];
            var paired = new HashSet<MusicalEvent>(Enumerable.Range(0, attacks.Length)
                .Where(i => answered.Contains(attacks[i]) && (i + 1 >= attacks.Length || attacks[i + 1].time >= attacks[i].time + 2 * window))
                .Select(i => attacks[i]).OrderByDescending(e => Relative(e, typical)).ThenBy(e => e.time).Take(pairs));
            var slots = new List<Slot>();
            foreach (var e in attacks)
            {
                bool pair = paired.Contains(e);
                slots.Add(new Slot { time = e.time, source = e, pair = pair });
                if (pair) slots.Add(new Slot { time = e.time + window, source = e, pair = true, partner = true });
            }
            return slots;
        }

        /// <summary>The ten cells: columns 0..3 of rows 0 and 2, and the outer columns of row 1.</summary>
        static readonly (int column, int row)[] Cells =
            { (0, 0), (1, 0), (2, 0), (3, 0), (0, 1), (3, 1), (0, 2), (1, 2), (2, 2), (3, 2) };

        /// <summary>
        /// Plans cells and swings for the whole chart at once (a shortest path over cell x swing
        /// states). Hard rules: no repeated cell; every swing reverses the previous one (3 to 5
        /// eighths of a turn; on levels 0 to 6 exactly 4 around a dot, so the arrows on both sides
        /// of it agree); on a move of two or more cells the earlier
        /// swing points away from the later note and the later swing along the move. Levels 0 to 6
        /// prefer rows that follow pitch (low sounds low) and small moves, and only jump on slower
        /// notes; HELL follows a fixed 80 / 20 schedule of jumps and adjacent moves.
        /// </summary>
        static List<SlashNote> Place(List<Slot> slots, int difficulty, bool wide, ulong seed)
        {
            int n = slots.Count;
            var notes = new List<SlashNote>(n);
            if (n == 0) return notes;
            bool hell = difficulty == MaxDifficulty;
            int[] targetRow = TargetRows(slots, seed);
            var bias = new double[3];
            int[] path = null;
            for (int attempt = 0; attempt < 32 && path == null; attempt++)
                path = Shortest(slots, wide, targetRow, hell ? HellSchedule(slots, seed + (ulong)attempt) : null, bias, seed + (ulong)attempt);
            if (path == null) return notes;
            // Levels 0 to 6 keep every row of a longer chart within 7.5 points of a third: a row
            // that fast passages crowd gets dearer and the plan is made again.
            double Spread(int[] plan) => Enumerable.Range(0, 3).Max(r => Math.Abs(plan.Count(p => Cells[p / 8].row == r) / (double)n - 1 / 3.0));
            int[] best = path;
            for (int round = 0; !hell && n > 60 && round < 12 && Spread(best) > .075; round++)
            {
                for (int r = 0; r < 3; r++) bias[r] += .4 * (path.Count(p => Cells[p / 8].row == r) / (double)n - 1 / 3.0);
                path = Shortest(slots, wide, targetRow, null, bias, seed);
                if (Spread(path) < Spread(best)) best = path;
            }
            path = best;
            for (int i = 0; i < n; i++)
            {
                var (column, row) = Cells[path[i] / 8];
                int swing = path[i] % 8;
                Slot slot = slots[i];
                notes.Add(new SlashNote
                {
                    time = slot.time,
                    x = (column - 1.5f) * Spacing,
                    y = .9f + row * Spacing,
                    strength = slot.source.strength,
                    // A pair's answer is a dot: any direction cuts it, while its latent swing
                    // keeps the reversal going.
                    direction = slot.partner ? -1 : swing,
                    swingDirection = swing,
                    pattern = slot.pair ? 2 : 0
                });
            }
            return notes;
        }

        /// <summary>
        /// Ranks the notes by brightness (high against low energy) and gives each third a row,
        /// so the three rows are used evenly and low sounds sit low. A pair's answer shares the
        /// row of its accent.
        /// </summary>
        static int[] TargetRows(List<Slot> slots, ulong seed)
        {
            int n = slots.Count;
            var rows = new int[n];
            int[] order = Enumerable.Range(0, n).Where(i => !slots[i].partner)
                .OrderBy(i => slots[i].source.high / (slots[i].source.low + slots[i].source.high + 1e-6f))
                .ThenBy(i => Hash(seed, (ulong)i, 11, 0)).ToArray();
            for (int rank = 0; rank < order.Length; rank++) rows[order[rank]] = rank * 3 / order.Length;
            for (int i = 1; i < n; i++) if (slots[i].partner) rows[i] = rows[i - 1];
            return rows;
        }

        /// <summary>
        /// Exactly the rounded 20 % of HELL's moves are adjacent. A pair's answer follows its
        /// accent adjacently where the quota allows; the other adjacent moves are spread by a hash
        /// of the music, so their spacing never settles into a loop.
        /// </summary>
        static bool[] HellSchedule(List<Slot> slots, ulong seed)
        {
            int moves = Math.Max(0, slots.Count - 1);
            int quota = (int)Math.Round(moves * HellOrdinaryShare, MidpointRounding.AwayFromZero);
            var ordinary = new bool[moves];
            foreach (int m in Enumerable.Range(0, moves).OrderByDescending(m => slots[m + 1].partner).ThenBy(m => Hash(seed, (ulong)m, 23, 0)).Take(quota))
                ordinary[m] = true;
            return ordinary;
        }

        static int[] Shortest(List<Slot> slots, bool wide, int[] targetRow, bool[] ordinary, double[] bias, ulong seed)
        {
            int n = slots.Count, states = Cells.Length * 8;
            bool hell = ordinary != null;
            var cost = new double[n, states];
            var from = new int[n, states];
            double rowWeight = hell ? .3 : 1, alignWeight = hell ? .3 : .5, noiseWeight = hell ? .8 : .3;
            for (int s = 0; s < states; s++)
                cost[0, s] = rowWeight * RowCost(Cells[s / 8].row, targetRow[0]) + bias[Cells[s / 8].row] + noiseWeight * Hash(seed, 0, (ulong)s, 1);
            float typical = TypicalStrength(slots.Select(x => x.source).ToArray());
            for (int i = 1; i < n; i++)
            {
                // Levels 0 to 6 answer an accent with a dot whose neighbours share one arrow direction.
                bool dotTurn = !hell && (slots[i].partner || slots[i - 1].partner);
                bool rapid = slots[i].time - slots[i - 1].time < RapidSeconds;
                MusicalEvent source = slots[i].source;
                // Accents and strong, unhurried notes are where the lower levels like to jump.
                double jumpCost = 1.1 - (source.accent ? .5 : 0) - (Relative(source, typical) > 1.3f ? .3 : 0)
                                  - (slots[i].time - slots[i - 1].time >= .5f ? .2 : 0);
                for (int q = 0; q < states; q++)
                {
                    var (qc, qr) = Cells[q / 8];
                    int qs = q % 8;
                    double best = double.PositiveInfinity;
                    int bestFrom = -1;
                    for (int p = 0; p < states; p++)
                    {
                        double previous = cost[i - 1, p];
                        if (double.IsPositiveInfinity(previous)) continue;
                        var (pc, pr) = Cells[p / 8];
                        if (pc == qc && pr == qr) continue;
                        int ps = p % 8, turn = (qs - ps + 8) % 8;
                        if (dotTurn ? turn != 4 : turn < 3 || turn > 5) continue;
                        int dx = qc - pc, dy = qr - pr, ax = Math.Abs(dx), ay = Math.Abs(dy);
                        bool jump = ax >= 2 || ay >= 2;
                        if (hell)
                        {
                            if (ordinary[i - 1] ? jump : !((ax == 0 || ax == 2) && (ay == 0 || ay == 2))) continue;
                        }
                        else if (jump && (!wide || rapid)) continue;
                        double length = Math.Sqrt(dx * dx + dy * dy);
                        double along = (Cos[qs] * dx + Sin[qs] * dy) / length;
                        if (jump && ((Cos[ps] * dx + Sin[ps] * dy) > -.3 * length || along < .3)) continue;
                        double step = previous + alignWeight * (1 - along) * .5;
                        if (!hell) step += jump ? jumpCost + (ax >= 3 ? 1 : 0) : ax + ay == 2 ? .05 : 0;
                        if (step < best) { best = step; bestFrom = p; }
                    }
                    if (bestFrom < 0) { cost[i, q] = double.PositiveInfinity; continue; }
                    cost[i, q] = best + rowWeight * RowCost(qr, targetRow[i]) + bias[qr] + noiseWeight * Hash(seed, (ulong)i, (ulong)q, 1);
                    from[i, q] = bestFrom;
                }
            }
            int end = -1;
            for (int s = 0; s < states; s++)
                if (!double.IsPositiveInfinity(cost[n - 1, s]) && (end < 0 || cost[n - 1, s] < cost[n - 1, end])) end = s;
            if (end < 0) return null;
            var path = new int[n];
            path[n - 1] = end;
            for (int i = n - 1; i > 0; i--) path[i - 1] = from[i, path[i]];
            return path;
        }

        /// <summary>
        /// Any row other than the wanted one costs the same, and the middle row a little more: it
        /// has only its two outer cells, and fast passages between the outer rows, which cannot
        /// jump, would otherwise crowd it.
        /// </summary>
        static double RowCost(int row, int target) => row == target ? 0 : row == 1 ? 1.3 : 1;

        static readonly double[] Cos = Enumerable.Range(0, 8).Select(s => Math.Round(Math.Cos(s * Math.PI / 4), 12)).ToArray();
        static readonly double[] Sin = Enumerable.Range(0, 8).Select(s => Math.Round(Math.Sin(s * Math.PI / 4), 12)).ToArray();

        /// <summary>The chart's own random source: the note times and the tempo.</summary>
        static ulong Seed(List<Slot> slots, double bpm)
        {
            ulong seed = 1469598103934665603UL ^ (ulong)BitConverter.SingleToInt32Bits((float)bpm);
            foreach (var slot in slots) seed = (seed ^ (uint)BitConverter.SingleToInt32Bits(slot.time)) * 1099511628211UL;
            return seed;
        }

        /// <summary>SplitMix64 of the arguments, as a number in [0, 1).</summary>
        static double Hash(ulong seed, ulong a, ulong b, ulong c)
        {
            ulong z = seed + a * 0x9E3779B97F4A7C15UL + b * 0xC2B2AE3D27D4EB4FUL + c * 0x165667B19E3779F9UL;
            z = (z ^ (z >> 30)) * 0xBF58476D1CE4E5B9UL;
            z = (z ^ (z >> 27)) * 0x94D049BB133111EBUL;
            z ^= z >> 31;
            return (z >> 11) / (double)(1UL << 53);
        }
    }
}
