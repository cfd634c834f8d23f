using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace HopSlash
{
    /// <summary>
    /// One map of the library. The public fields are saved in library.json; the audio, its
    /// analysis and the charts are prepared at runtime and restored from the caches instead.
    /// </summary>
    [Serializable]
    public sealed class SongEntry
    {
        /// <summary>Marker an older build put on its wide-jump demo map.</summary>
        const string WideJumpDemoProfile = "wide-jump-demo";
        /// <summary>
        /// The generated NOVA / ZENITH midpoint HELL replaced the earlier HELL charts, so its
        /// personal bests are kept apart from theirs.
        /// </summary>
        const string HellMixRecord = ".hell-midmix-v4";

        public string id, title, artist, mapper, path, imagePath, youtubeUrl, contentHash, generationProfile;
        /// <summary>0 is AUTO: the analysed tempo.</summary>
        public float bpmOverride;
        /// <summary>Bit d enables difficulty d; 255 is all eight levels.</summary>
        public int difficultyMask = 255;
        /// <summary>
        /// 2 is the eight-level library. Saves of revision 1 only knew the original seven
        /// difficulties.
        /// </summary>
        public int mapRevision = 2;
        [NonSerialized] public SongAnalysis analysis;
        [NonSerialized] public AudioClip clip;
        /// <summary>One list per difficulty; a null slot is generated on first use.</summary>
        [NonSerialized] public List<SlashNote>[] charts;
        /// <summary>The BPM override and jump placement the charts were generated with.</summary>
        [NonSerialized] public float chartBpm;
        [NonSerialized] public bool chartWideJumps;

        public static implicit operator bool(SongEntry entry) => entry != null;

        public bool HasDifficulty(int difficulty) =>
            difficulty >= 0 && difficulty <= ChartGenerator.MaxDifficulty && (difficultyMask & (1 << difficulty)) != 0;

        public int FirstDifficulty
        {
            get
            {
                for (int d = 0; d <= ChartGenerator.MaxDifficulty; d++)
                    if (HasDifficulty(d)) return d;
                return 0;
            }
        }

        /// <summary>
        /// Charts are current when all eight slots exist and were made with standard jumps at the
        /// present BPM override. A changed override or an old no-jump cache makes them stale.
        /// </summary>
        public bool HasCurrentCharts => charts != null && charts.Length == 8 && chartWideJumps && chartBpm == bpmOverride;

        public bool WideJumpDemo => generationProfile == WideJumpDemoProfile;

        /// <summary>
        /// Stale charts are replaced from the analysis. Maps installed from a lobby carry their
        /// author's charts, which are returned as they are and never regenerated.
        /// </summary>
        public List<SlashNote> GetChart(int difficulty)
        {
            bool authored = LobbyMapTransfer.InstalledHash(this) != null;
            if (!authored && analysis != null && !HasCurrentCharts)
            {
                charts = new List<SlashNote>[8];
                chartBpm = bpmOverride;
                chartWideJumps = true;
            }
            List<SlashNote> chart = charts != null && difficulty >= 0 && difficulty < charts.Length ? charts[difficulty] : null;
            if (chart == null && !authored && analysis != null && difficulty >= 0 && difficulty < 8)
                chart = charts[difficulty] = ChartGenerator.Generate(analysis, difficulty, bpmOverride, true);
            return chart ?? new List<SlashNote>();
        }

        /// <summary>
        /// Moves a revision 1 map to the eight-level library once: a local map gains HELL, while a
        /// map installed from a lobby keeps its author's difficulty set. Returns whether the entry
        /// changed and needs saving.
        /// </summary>
        public bool MigrateDifficulties()
        {
            if (mapRevision >= 2) return false;
            mapRevision = 2;
            if (LobbyMapTransfer.InstalledHash(this) == null) difficultyMask |= 1 << ChartGenerator.MaxDifficulty;
            return true;
        }

        /// <summary>
        /// GamePrefs key of the personal best for one chart played with these mods at this speed.
        /// v14 is the current scoring formula, so bests of older formulas are never overwritten.
        /// </summary>
        public string RecordKey(int difficulty, GameSettings settings, float speed)
        {
            string key = string.Format(CultureInfo.InvariantCulture, "HopSlash.Score.v14.{0}.{1}.{2}.{3:0.###}",
                id, difficulty, (int)ModRules.Normalize(ModRules.From(settings)), speed);
            if (bpmOverride > 0) key += string.Format(CultureInfo.InvariantCulture, ".bpm{0:0.##}", bpmOverride);
            return difficulty == ChartGenerator.MaxDifficulty && LobbyMapTransfer.InstalledHash(this) == null ? key + HellMixRecord : key;
        }
    }
}
