/*
 * Scores a run of notes. The constructor clamps the note count, difficulty and mod multiplier and
 * precomputes a score ceiling. Hit then adds points per hit with a combo bonus scaled by both
 * multipliers, and Score caps the running total at that ceiling. FullComboScore replays a whole
 * run through the same Hit path.
 */
using System;

namespace HopSlash
{
    public sealed class RunScoring
    {
        public const int Version = 13, PerfectPoints = 500, GoodPoints = 100, MaximumDifficultyMultiplier = 8;
        public const double MaximumModMultiplier = 2.76;
        readonly int total;
        readonly decimal modMultiplier;
        readonly long maximum;
        int hits;
        long earned;
        public int DifficultyMultiplier { get; }
        public RunScoring(int notes, int difficulty = 0, float multiplier = 1f)
        {
            total = Math.Clamp(notes, 0, 30000);
            // Difficulty 0..7 maps to a multiplier of 1..8.
            DifficultyMultiplier = Math.Clamp(difficulty, 0, 7) + 1;
            // A NaN, infinite or non-positive multiplier becomes 0, which makes maximum 0; Hit
            // then counts hits but earns nothing.
            modMultiplier = float.IsNaN(multiplier) || float.IsInfinity(multiplier) || multiplier <= 0f
                ? 0m : (decimal)Math.Clamp(Math.Round(multiplier, 6), 0d, MaximumModMultiplier);
            // sum equals Σ max(0, combo − 2) over combos 1..n; for n = 5 that is 3·4/2 = 6 = 1 + 2
            // + 3.
            long sum = (long)Math.Max(0, total - 2) * Math.Max(0, total - 1) / 2;
            maximum = modMultiplier == 0m ? 0 : (long)decimal.Ceiling(PerfectPoints * (decimal)total +
                PerfectPoints * DifficultyMultiplier * modMultiplier * sum / 25);
        }
        public long Score => Math.Min(earned, maximum);
        public void Hit(int points, int combo)
        {
            // 90 or more scores perfect (500), 1..89 good (100), anything else nothing.
            int gain = points >= 90 ? PerfectPoints : points > 0 ? GoodPoints : 0;
            if (gain == 0 || hits >= total) return;
            hits++;
            if (modMultiplier == 0m) return;
            // Example: combo 10, difficulty multiplier 1 and mod 1 give a bonus of 8, so 500·(1 +
            // 8/25) = 660.
            int streakBonus = Math.Max(0, Math.Clamp(combo, 1, total) - 2);
            earned += (long)decimal.Floor(gain * (1m + streakBonus * DifficultyMultiplier * modMultiplier / 25m));
        }
        // Score of a run in which every note is a clean hit.
        public static long FullComboScore(int notes, int difficulty = 0, float multiplier = 1f, bool perfect = true)
        {
            RunScoring scoring = new(notes, difficulty, multiplier);
            // 80 falls in the good band, so perfect = false scores every note at 100 base points.
            for (int combo = 1; combo <= scoring.total; combo++) scoring.Hit(perfect ? PerfectPoints : 80, combo);
            return scoring.Score;
        }
    }
}
