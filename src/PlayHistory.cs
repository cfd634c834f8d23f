/*
 * Stores finished runs as a JSON list under the game storage root. It rewrites the file through a
 * temporary file and keeps the prior version as a backup. It also answers per-song, per-difficulty
 * listings in several sort orders. Load falls back to an empty history when the file is missing or
 * cannot be parsed. ResetPreviousScoring is a one-time migration gated by a stored revision
 * number.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace HopSlash
{
    [Serializable]
    public sealed class RunRecord
    {
        public string id, songId, date, rank, recordKey;
        public long score;
        public int difficulty, maxCombo, hits, misses, scoreVersion;
        public float accuracy, bpm, noteSize, multiplier = 1f;
        public bool noFail, freeDirection;
        /// <summary>
        /// mods holds the PlayMods bits as an int. noFail and freeDirection repeat two of those
        /// bits as separate fields.
        /// </summary>
        public int mods;
    }

    [Serializable]
    public sealed class PlayHistory
    {
        public List<RunRecord> records = new List<RunRecord>();
        public static string FilePath => Path.Combine(GameStorage.Root, "play-history.json");

        public static PlayHistory Load()
        {
            try
            {
                if (File.Exists(FilePath))
                {
                    return JsonUtility.FromJson<PlayHistory>(File.ReadAllText(FilePath)) ?? new PlayHistory();
                }
            }
            catch (Exception e)
            {
                // After a failed read the history starts empty, and the next Save replaces the
                // unreadable file, leaving it as the .bak copy.
                Debug.LogWarning("Play history could not be read: " + e.Message);
            }
            return new PlayHistory();
        }

        public void Save()
        {
            // Writing to .tmp first means an interrupted write leaves the existing file intact.
            // File.Replace then swaps the files and keeps the previous contents as .bak.
            string tmp = FilePath + ".tmp";
            File.WriteAllText(tmp, JsonUtility.ToJson(this, true));
            if (File.Exists(FilePath)) File.Replace(tmp, FilePath, FilePath + ".bak");
            else File.Move(tmp, FilePath);
        }

        public void ResetPreviousScoring()
        {
            // Once the revision reaches 13 this returns immediately, so the stamping runs at most
            // once per stored revision.
            int revision = GamePrefs.GetInt("HopSlash.ScoreRevision", 0);
            if (revision >= 13)
            {
                return;
            }
            // This second read passes 12 as its fallback rather than 0, and the result is floored
            // at 1. Records saved with scoreVersion 0 are stamped with that value.
            int previousVersion = Math.Max(1, GamePrefs.GetInt("HopSlash.ScoreRevision", 12));
            foreach (RunRecord record in records)
            {
                if (record.scoreVersion == 0)
                {
                    record.scoreVersion = previousVersion;
                }
            }
            if (records.Count > 0) Save();
            GamePrefs.SetInt("HopSlash.ScoreRevision", 13);
            GamePrefs.Save();
        }

        public void Add(HopSlashApp app)
        {
            // Auto-play runs are never recorded. Every other run gets a fresh GUID and an ISO 8601
            // UTC timestamp, and is written to disk at once.
            if (ModRules.Has(app.RunMods, PlayMods.AutoPlay)) return;
            records.Add(new RunRecord
            {
                id = Guid.NewGuid().ToString("N"), songId = app.Selected.id,
                date = DateTime.UtcNow.ToString("O"), rank = app.Rank, recordKey = app.RunRecordKey,
                scoreVersion = 13, difficulty = app.Difficulty, score = app.Score, maxCombo = app.MaxCombo,
                hits = app.Hits, misses = app.Misses, accuracy = app.Accuracy,
                bpm = app.Selected.bpmOverride, noteSize = app.Settings.noteSize,
                noFail = ModRules.Has(app.RunMods, PlayMods.NoFail),
                freeDirection = ModRules.Has(app.RunMods, PlayMods.FreeCut),
                mods = (int)app.RunMods, multiplier = app.RunMultiplier
            });
            Save();
        }

        public IEnumerable<RunRecord> Sorted(string song, int difficulty, int sort, bool ascending)
        {
            // Sort 1 orders by accuracy, 2 by max combo and 3 by date. Any other value orders by
            // score, then accuracy, then date. Dates are round-trip strings of the same format, so
            // comparing them as strings follows time order.
            IEnumerable<RunRecord> result = records.Where(r => r.songId == song && r.difficulty == difficulty);
            IOrderedEnumerable<RunRecord> sorted;
            switch (sort)
            {
                case 1: sorted = result.OrderByDescending(r => r.accuracy).ThenByDescending(r => r.score); break;
                case 2: sorted = result.OrderByDescending(r => r.maxCombo).ThenByDescending(r => r.score); break;
                case 3: sorted = result.OrderByDescending(r => r.date); break;
                default: sorted = result.OrderByDescending(r => r.score).ThenByDescending(r => r.accuracy).ThenByDescending(r => r.date); break;
            }
            // Ascending reverses the whole ordering, tie-breakers included.
            return ascending ? sorted.Reverse() : sorted;
        }
    }
}
