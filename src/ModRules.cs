/*
 * Turns a set of play modifiers into concrete rules: a score multiplier, a playback speed, life
 * lost per miss, life regained per hit, and a mirrored copy of a chart. The arrays below hold each
 * modifier's label, description and icon. From builds a flag set from the settings toggles.
 * Normalize and Toggle enforce the same two exclusive pairs: Nightcore with HalfTime, and NoFail
 * with Hardcore.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace HopSlash
{
    public static class ModRules
    {
        /// <summary>
        /// HELL is the eighth difficulty, added after the original seven without renumbering them.
        /// </summary>
        public const int HellDifficulty = ChartGenerator.MaxDifficulty;
        /// <summary>
        /// All, Names, Descriptions and Icons are parallel arrays, so entry i in each describes the
        /// same modifier. Adding or reordering a modifier means changing all four together.
        /// </summary>
        public static readonly PlayMods[] All =
        {
            PlayMods.NoFail, PlayMods.FreeCut, PlayMods.Nightcore, PlayMods.HalfTime,
            PlayMods.Hardcore, PlayMods.Mirror, PlayMods.AutoPlay, PlayMods.Hidden
        };
        public static readonly string[] Names = { "NO FAIL", "FREE CUT", "NIGHTCORE", "HALF TIME", "HARDCORE", "MIRROR", "AUTO PLAY", "HIDDEN" };
        public static readonly string[] Descriptions =
        {
            "ミスしてもリタイアしない", "方向指定を解除", "1.25倍速・音程も高く", "0.80倍速でゆっくり",
            "少ないミスでリタイア", "配置と矢印を左右反転", "自動でノーツを切断・スコアと記録は対象外",
            "接近40～50%で矢印・点が消える / コンボ加点2倍"
        };
        public static readonly UiSymbol[] Icons =
        {
            UiSymbol.NoFail, UiSymbol.FreeCut, UiSymbol.Nightcore, UiSymbol.HalfTime,
            UiSymbol.Hardcore, UiSymbol.Mirror, UiSymbol.AutoPlay, UiSymbol.Hidden
        };

        /// <summary>
        /// Each enabled setting ORs in one flag. If every setting is false, the result is the empty
        /// set, 0.
        /// </summary>
        public static PlayMods From(GameSettings s)
        {
            return (s.autoPlay ? PlayMods.AutoPlay : 0) | (s.noFail ? PlayMods.NoFail : 0) |
                   (s.freeDirection ? PlayMods.FreeCut : 0) | (s.nightcore ? PlayMods.Nightcore : 0) |
                   (s.halfTime ? PlayMods.HalfTime : 0) | (s.hardcore ? PlayMods.Hardcore : 0) |
                   (s.mirror ? PlayMods.Mirror : 0) | (s.hidden ? PlayMods.Hidden : 0);
        }

        public static bool Has(this PlayMods mods, PlayMods flag)
        {
            return (mods & flag) != 0;
        }

        /// <summary>
        /// Bits outside the eight known flags are dropped first. Then Nightcore wins over HalfTime
        /// and NoFail wins over Hardcore, so NoFail|Hardcore|HalfTime|Nightcore becomes
        /// NoFail|Nightcore.
        /// </summary>
        public static PlayMods Normalize(PlayMods mods)
        {
            mods &= PlayMods.NoFail | PlayMods.FreeCut | PlayMods.Nightcore |
                    PlayMods.HalfTime | PlayMods.Hardcore | PlayMods.Mirror |
                    PlayMods.AutoPlay | PlayMods.Hidden;
            if (Has(mods, PlayMods.Nightcore)) mods &= ~PlayMods.HalfTime;
            if (Has(mods, PlayMods.NoFail)) mods &= ~PlayMods.Hardcore;
            return mods;
        }

        /// <summary>
        /// AutoPlay forces 0. Otherwise the factors multiply together: FreeCut with Hidden gives
        /// 0.70 × 2 = 1.40, and NoFail with Nightcore gives 0.50 × 1.20 = 0.60.
        /// </summary>
        public static float Multiplier(PlayMods m)
        {
            if (Has(m, PlayMods.AutoPlay)) return 0;
            return (Has(m, PlayMods.NoFail) ? .50f : 1) * (Has(m, PlayMods.FreeCut) ? .70f : 1) *
                   (Has(m, PlayMods.Nightcore) ? 1.20f : 1) * (Has(m, PlayMods.HalfTime) ? .65f : 1) *
                   (Has(m, PlayMods.Hardcore) ? 1.15f : 1) * (Has(m, PlayMods.Hidden) ? 2 : 1);
        }

        public static float Speed(PlayMods m)
        {
            // Nightcore is tested first, so an un-normalized set holding both speed flags plays at
            // 1.25.
            return Has(m, PlayMods.Nightcore) ? 1.25f : Has(m, PlayMods.HalfTime) ? .80f : 1;
        }

        public static void Toggle(GameSettings s, PlayMods mod)
        {
            // Switching on one side of an exclusive pair clears its partner, but switching it off
            // leaves the partner alone. A value that matches no case changes nothing.
            switch (mod)
            {
                case PlayMods.NoFail:
                    s.noFail = !s.noFail; if (s.noFail) s.hardcore = false; break;
                case PlayMods.FreeCut: s.freeDirection = !s.freeDirection; break;
                case PlayMods.Nightcore:
                    s.nightcore = !s.nightcore; if (s.nightcore) s.halfTime = false; break;
                case PlayMods.HalfTime:
                    s.halfTime = !s.halfTime; if (s.halfTime) s.nightcore = false; break;
                case PlayMods.Hardcore:
                    s.hardcore = !s.hardcore; if (s.hardcore) s.noFail = false; break;
                case PlayMods.Mirror: s.mirror = !s.mirror; break;
                case PlayMods.AutoPlay: s.autoPlay = !s.autoPlay; break;
                case PlayMods.Hidden: s.hidden = !s.hidden; break;
            }
        }

        public static float Damage(int difficulty, PlayMods mods)
        {
            // Difficulties 0 to 6 interpolate from 0.085 to 0.180, so difficulty 3 gives 0.1325.
            // Negative values clamp to 0.085, values from 6 up to below HELL stay at 0.180, and
            // HELL uses 0.190. Hardcore multiplies by 1.65.
            float damage = difficulty >= HellDifficulty ? .190f : Mathf.Lerp(.085f, .180f, Mathf.Clamp01(difficulty / 6f));
            return damage * (Has(mods, PlayMods.Hardcore) ? 1.65f : 1);
        }

        public static float Recovery(int difficulty, PlayMods mods)
        {
            // Recovery shrinks as difficulty rises: 0.035 at 0, 0.018 at 6 and 0.015 at HELL.
            // Hardcore keeps 65%, so 0.035 becomes 0.02275.
            float recovery = difficulty >= HellDifficulty ? .015f : Mathf.Lerp(.035f, .018f, Mathf.Clamp01(difficulty / 6f));
            return recovery * (Has(mods, PlayMods.Hardcore) ? .65f : 1);
        }

        public static List<SlashNote> Chart(List<SlashNote> source, PlayMods mods)
        {
            // Without Mirror the caller gets the same list instance back, so edits to the result
            // also edit the source.
            if (!Has(mods, PlayMods.Mirror)) return source;
            List<SlashNote> result = new List<SlashNote>(source.Count);
            foreach (SlashNote n in source)
            {
                // A JSON round trip makes an independent copy of each note, so flipping the copy
                // leaves the source chart untouched.
                SlashNote copy = JsonUtility.FromJson<SlashNote>(JsonUtility.ToJson(n));
                copy.x = -copy.x;
                // Directions are reflected over eight steps with (4 − d + 8) % 8. This maps 0↔4,
                // 1↔3 and 5↔7, and leaves 2 and 6 unchanged.
                copy.swingDirection = (4 - copy.swingDirection + 8) % 8;
                // A negative direction is left as it is.
                if (copy.direction >= 0) copy.direction = (4 - copy.direction + 8) % 8;
                result.Add(copy);
            }
            return result;
        }
    }
}
