using System;

namespace HopSlash
{
    /// <summary>
    /// Personal best of one record key, stored as JSON in GamePrefs under SongEntry.RecordKey.
    /// </summary>
    [Serializable]
    public sealed class PlayRecord
    {
        public long score;
        public float accuracy;
        public int maxCombo;
        public string rank, date;
    }
}
