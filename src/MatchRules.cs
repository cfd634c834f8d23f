/*
 * Keeps a lobby's round state consistent: it starts a round, checks decoded snapshots, accepts or
 * rejects per-player score updates, ranks results and validates a round in which every player
 * failed. BeginRound builds the match from the first queued map and the non-spectating members,
 * and sets startRequested. Score updates must pass IsValidScoreUpdate before TryApplyScore writes
 * them onto the player's existing row. MatchNetworkClock estimates the host's clock from timestamp
 * exchanges. SpectatorTimeline buffers recent frames of a watched player and finds the pair that
 * brackets a playback time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace HopSlash
{
    /// <summary>
    /// One player's progress in a round, keyed by memberId. An update is only accepted when its
    /// sequence is strictly greater than the stored one. accuracy starts at 100 so a fresh row
    /// passes ValidScore's 0–100 range.
    /// </summary>
    [Serializable]
    public sealed class MatchPlayerScore
    {
        public string memberId;
        public long score;
        public int combo;
        public int maxCombo;
        public float accuracy = 100f;
        public long sequence;
        public bool finished;
        public bool failed;
        // Local display state of a results row; not part of the wire format.
        [NonSerialized] public ResultStanding standing;
    }

    /// <summary>
    /// Round state. While preparing is true, ValidSnapshot requires startUtcMs to be 0; once
    /// started it must be positive.
    /// </summary>
    [Serializable]
    public sealed class MatchSnapshot
    {
        public string roundId;
        public string mapId;
        public long startUtcMs;
        public bool preparing;
        public List<MatchPlayerScore> players = new List<MatchPlayerScore>();
    }

    public static class MatchRules
    {
        /// <summary>
        /// Field-by-field copy that leaves standing at its default. A null row throws rather than
        /// returning null.
        /// </summary>
        public static MatchPlayerScore Copy(MatchPlayerScore row) =>
            new MatchPlayerScore
            {
                memberId = row.memberId,
                score = row.score,
                combo = row.combo,
                maxCombo = row.maxCombo,
                accuracy = row.accuracy,
                sequence = row.sequence,
                finished = row.finished,
                failed = row.failed
            };

        /// <summary>
        /// A null snapshot passes through as null. Player rows are copied individually, so editing
        /// the copy leaves the original rows untouched.
        /// </summary>
        public static MatchSnapshot CopySnapshot(MatchSnapshot match) =>
            match == null
                ? null
                : new MatchSnapshot
                {
                    roundId = match.roundId,
                    mapId = match.mapId,
                    startUtcMs = match.startUtcMs,
                    preparing = match.preparing,
                    players = match.players.Select(Copy).ToList()
                };

        /// <summary>
        /// Accepts only a started round with a 32-hex-digit "N" round id and at least one player.
        /// Every player must be both finished and failed, with sequence above 0, and member ids
        /// must be unique under ordinal comparison.
        /// </summary>
        public static bool ValidCompletedFailure(MatchSnapshot match)
        {
            return match != null &&
                   !match.preparing &&
                   Guid.TryParseExact(match.roundId, "N", out _) &&
                   !string.IsNullOrEmpty(match.mapId) &&
                   match.mapId.Length <= MaximumPlayers &&
                   match.startUtcMs > 0 &&
                   match.startUtcMs <= 253402300799999L &&
                   match.players != null &&
                   match.players.Count <= MaximumPlayers &&
                   AllFailed(match) &&
                   match.players.All(player => ValidScore(player) && player.sequence > 0) &&
                   match.players.Select(player => player.memberId).Distinct(StringComparer.Ordinal).Count() == match.players.Count;
        }

        /// <summary>
        /// A null or empty player list gives false, so a round with no players never counts as all
        /// failed.
        /// </summary>
        public static bool AllFailed(MatchSnapshot match)
        {
            return match?.players != null && match.players.Count > 0 && match.players.All(player => player.failed && player.finished);
        }

        /// <summary>
        /// A lobby member may watch if they have no row in the match, or if their row has failed.
        /// </summary>
        public static bool CanWatch(LobbySnapshot lobby, string id)
        {
            return lobby?.match != null &&
                   lobby.members.Any(member => member.id == id) &&
                   (!lobby.match.players.Any(player => player.memberId == id) ||
                    lobby.match.players.Any(player => player.memberId == id && player.failed));
        }

        /// <summary>
        /// The target must be a non-spectating member whose row is still in play, meaning neither
        /// failed nor finished.
        /// </summary>
        public static bool CanBeWatched(LobbySnapshot lobby, string id)
        {
            return lobby?.match != null &&
                   lobby.members.Any(member => member.id == id && !member.spectating) &&
                   lobby.match.players.Any(player => player.memberId == id && !player.failed && !player.finished);
        }

        /// <summary>
        /// Rows that have not failed always pass. A failed row passes only when a queued map with
        /// the match's mapId lacks the NoFail mod. With a null queue, every failed row is rejected.
        /// </summary>
        private static bool FailureAllowed(LobbySnapshot lobby, MatchPlayerScore row)
        {
            return !row.failed || (lobby.queue?.Any(map => map.id == lobby.match.mapId &&
                                                          !ModRules.Has(map.mods, PlayMods.NoFail)) ?? false);
        }

        public const int MaximumPlayers = 64;
        public static readonly long MaximumScore = (long)decimal.Ceiling(198715128441.60m);
        public const int MaximumCombo = 30_000;
        public const long MaximumSequence = 1_000_000_000_000L;
        /// <summary>
        /// BeginRound sets startUtcMs this far past the current UTC time.
        /// </summary>
        public const int StartDelayMilliseconds = 5_000;

        /// <summary>
        /// JsonUtility fills a serializable field of class type with a default instance instead of
        /// null. Snapshots whose match or completedFailure are entirely default are therefore
        /// turned back into null here.
        /// </summary>
        public static LobbySnapshot DecodeSnapshot(string json)
        {
            var lobby = JsonUtility.FromJson<LobbySnapshot>(json);
            var match = lobby?.match;
            // An all-default match is only dropped when no start was requested. With
            // startRequested set, it stays, and ValidSnapshot rejects it because its round id is
            // empty.
            if (lobby != null && !lobby.startRequested && match != null && !match.preparing &&
                string.IsNullOrEmpty(match.roundId) && string.IsNullOrEmpty(match.mapId) &&
                match.startUtcMs == 0 && (match.players == null || match.players.Count == 0))
                lobby.match = null;
            var completedFailure = lobby?.completedFailure;
            if (completedFailure != null && !completedFailure.preparing &&
                string.IsNullOrEmpty(completedFailure.roundId) &&
                string.IsNullOrEmpty(completedFailure.mapId) &&
                completedFailure.startUtcMs == 0 &&
                (completedFailure.players == null || completedFailure.players.Count == 0))
                lobby.completedFailure = null;
            return lobby;
        }

        /// <summary>
        /// Range checks for one row. combo may not exceed maxCombo, accuracy must be a finite value
        /// from 0 to 100, and a failed row must also be finished.
        /// </summary>
        public static bool ValidScore(MatchPlayerScore row)
        {
            return row != null &&
                   !string.IsNullOrEmpty(row.memberId) &&
                   row.memberId.Length <= MaximumPlayers &&
                   row.score >= 0 &&
                   row.score <= MaximumScore &&
                   row.combo >= 0 &&
                   row.combo <= MaximumCombo &&
                   row.maxCombo >= row.combo &&
                   row.maxCombo <= MaximumCombo &&
                   !float.IsNaN(row.accuracy) &&
                   !float.IsInfinity(row.accuracy) &&
                   row.accuracy >= 0 &&
                   row.accuracy <= 100 &&
                   row.sequence >= 0 &&
                   row.sequence <= MaximumSequence &&
                   (!row.failed || row.finished);
        }

        /// <summary>
        /// Throws InvalidOperationException when the lobby is closed, a match already exists, the
        /// queue is empty or its first id is empty or too long, or members exceed 64 or contain
        /// null, empty or duplicate ids.
        /// </summary>
        public static MatchSnapshot BeginRound(LobbySnapshot lobby)
        {
            if (lobby == null || lobby.closed || lobby.match != null ||
                lobby.queue == null || lobby.queue.Count == 0 ||
                string.IsNullOrEmpty(lobby.queue[0]?.id) ||
                lobby.queue[0].id.Length > MaximumPlayers ||
                lobby.members == null || lobby.members.Count > MaximumPlayers ||
                lobby.members.Any(m => m == null || string.IsNullOrEmpty(m.id) || m.id.Length > MaximumPlayers) ||
                lobby.members.Select(m => m.id).Distinct(StringComparer.Ordinal).Count() != lobby.members.Count)
                throw new InvalidOperationException("プレイを開始できません");
            var playable = lobby.members.Where(m => m != null && !m.spectating).ToArray();
            // A lobby where everyone is spectating cannot start.
            if (playable.Length == 0)
                throw new InvalidOperationException("プレイする参加者がいません");
            // Clearing the previous failed round keeps ValidSnapshot's rule that completedFailure
            // and match never coexist.
            lobby.completedFailure = null;
            lobby.match = new MatchSnapshot
            {
                roundId = Guid.NewGuid().ToString("N"),
                mapId = lobby.queue[0].id,
                startUtcMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + StartDelayMilliseconds,
                players = playable.Select(m => new MatchPlayerScore { memberId = m.id }).ToList()
            };
            // ValidSnapshot requires startRequested whenever a match exists, and DecodeSnapshot
            // keeps an empty match while it is set.
            lobby.startRequested = true;
            return lobby.match;
        }

        /// <summary>
        /// A completedFailure is only valid on its own, without a current match. Without a match,
        /// the snapshot is valid only if no start was requested.
        /// </summary>
        public static bool ValidSnapshot(LobbySnapshot lobby)
        {
            if (lobby?.completedFailure != null &&
                (!ValidCompletedFailure(lobby.completedFailure) || lobby.match != null))
                return false;
            var match = lobby?.match;
            if (match == null) return lobby != null && !lobby.startRequested;
            if (!lobby.startRequested || lobby.closed || !Guid.TryParseExact(match.roundId, "N", out _) ||
                string.IsNullOrEmpty(match.mapId) || match.mapId.Length > MaximumPlayers ||
                lobby.queue == null || lobby.queue.Count == 0 || match.mapId != lobby.queue[0]?.id ||
                (match.preparing ? match.startUtcMs != 0 : match.startUtcMs < 1) ||
                match.startUtcMs > 253402300799999L ||
                match.players == null || match.players.Count > MaximumPlayers ||
                lobby.members == null || lobby.members.Count > MaximumPlayers ||
                lobby.members.Any(m => m == null)) return false;
            // Every row must be a valid score, be allowed to fail, and belong to a non-spectating
            // member. Member ids in the rows must also be unique.
            return match.players.All(p => ValidScore(p) && FailureAllowed(lobby, p) &&
                                          lobby.members.Any(m => m.id == p.memberId && !m.spectating)) &&
                   match.players.Select(p => p.memberId).Distinct(StringComparer.Ordinal).Count() == match.players.Count;
        }

        /// <summary>
        /// Drops rows that are null or whose member has left or is now spectating. Returns true
        /// only when at least one row was removed.
        /// </summary>
        public static bool ReconcilePlayers(LobbySnapshot lobby)
        {
            if (lobby?.match?.players == null) return false;
            return lobby.match.players.RemoveAll(p =>
                p == null || !lobby.members.Any(m =>
                    m != null && m.id == p.memberId && !m.spectating)) > 0;
        }

        /// <summary>
        /// For example, with a stored row at sequence 5 and score 1200, an update with sequence 6
        /// and score 1300 passes. Sequence 5 is rejected as a repeat, and sequence 7 with score
        /// 1100 is rejected because score dropped. combo and accuracy may go down.
        /// </summary>
        public static bool IsValidScoreUpdate(LobbySnapshot lobby, string peer,
                                              string roundId, MatchPlayerScore row)
        {
            if (lobby == null || lobby.closed || !lobby.startRequested ||
                lobby.match == null || roundId != lobby.match.roundId ||
                peer != row?.memberId || !ValidScore(row) ||
                lobby.members == null || lobby.match.players == null ||
                !FailureAllowed(lobby, row) ||
                !lobby.members.Any(m => m != null && m.id == peer && !m.spectating)) return false;
            // A peer with no row in the match cannot create one here, and a finished row accepts
            // no more updates.
            var existing = lobby.match.players.FirstOrDefault(p => p.memberId == peer);
            return existing != null && !existing.finished && row.sequence > existing.sequence &&
                row.score >= existing.score &&
                row.maxCombo >= existing.maxCombo;
        }

        /// <summary>
        /// Overwrites the stored row in place, keeping its memberId and standing. Any other
        /// reference to that row object sees the new values.
        /// </summary>
        public static bool TryApplyScore(LobbySnapshot lobby, string peer,
                                         string roundId, MatchPlayerScore row)
        {
            if (!IsValidScoreUpdate(lobby, peer, roundId, row)) return false;
            var existing = lobby.match.players.First(p => p.memberId == peer);
            existing.score = row.score;
            existing.combo = row.combo;
            existing.maxCombo = row.maxCombo;
            existing.accuracy = row.accuracy;
            existing.sequence = row.sequence;
            existing.finished = row.finished;
            existing.failed = row.failed;
            return true;
        }

        public static bool TryApplyRelay(LobbySnapshot lobby, string roundId, MatchPlayerScore row)
        {
            // The row's own memberId is used as the peer, so the sender check always matches.
            // Round, ordering and range checks still apply.
            return TryApplyScore(lobby, row?.memberId, roundId, row);
        }

        /// <summary>
        /// Lazily filters to valid rows of non-spectating members. It sorts by score, then
        /// accuracy, then current combo, all descending, and breaks remaining ties by ordinal
        /// memberId ascending. Results reflect the state at the time of enumeration.
        /// </summary>
        public static IEnumerable<MatchPlayerScore> RankedPlayers(LobbySnapshot lobby)
        {
            return (lobby?.match?.players ?? new List<MatchPlayerScore>())
                .Where(p => ValidScore(p) && lobby.members != null &&
                            lobby.members.Any(m => m != null && m.id == p.memberId && !m.spectating))
                .OrderByDescending(p => p.score)
                .ThenByDescending(p => p.accuracy)
                .ThenByDescending(p => p.combo)
                .ThenBy(p => p.memberId, StringComparer.Ordinal);
        }
    }

    public sealed class MatchNetworkClock
    {
        /// <summary>
        /// The default clock converts Stopwatch ticks to milliseconds.
        /// </summary>
        private readonly Func<double> monotonic;
        private double offset;
        /// <summary>
        /// Counts accepted observations. Ready needs two.
        /// </summary>
        private int samples;
        private double bestRoundTrip = double.PositiveInfinity;

        public MatchNetworkClock(Func<double> monotonicMilliseconds = null)
        {
            monotonic = monotonicMilliseconds ??
                        (() => System.Diagnostics.Stopwatch.GetTimestamp() * 1000.0 /
                               System.Diagnostics.Stopwatch.Frequency);
        }

        public double LocalMilliseconds => monotonic();
        public double NowMilliseconds => LocalMilliseconds + offset;
        public bool Ready => samples >= 2;
        public double BestRoundTripMilliseconds => bestRoundTrip;

        /// <summary>
        /// Used on the host: sets offset so NowMilliseconds equals the given epoch time now and
        /// marks the clock ready. With bestRoundTrip at 0, later Observe calls only replace offset
        /// for samples whose round trip is at most 10 ms.
        /// </summary>
        public void Host(double epochMilliseconds)
        {
            offset = epochMilliseconds - LocalMilliseconds;
            samples = 2;
            bestRoundTrip = 0;
        }

        private static bool Finite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);

        /// <summary>
        /// Four-timestamp exchange. For example, with localSent 1000, hostReceived 5050, hostSent
        /// 5060 and localReceived 1100, the round trip is 100 − 10 = 90. The offset is ((5050 −
        /// 1000) + (5060 − 1100)) / 2 = 4005.
        /// </summary>
        public bool Observe(double localSent, double hostReceived, double hostSent, double localReceived)
        {
            if (!Finite(localSent) || !Finite(hostReceived) || !Finite(hostSent) || !Finite(localReceived) ||
                hostReceived < 1 || hostSent < hostReceived || localReceived < localSent) return false;
            var roundTrip = localReceived - localSent - (hostSent - hostReceived);
            // Samples with a negative round trip or one above 3000 ms are rejected and do not
            // count toward Ready.
            if (roundTrip < 0 || roundTrip > 3000) return false;
            var sampleOffset = ((hostReceived - localSent) + (hostSent - localReceived)) * 0.5;
            // offset follows only samples whose round trip is within 10 ms of the best so far, and
            // bestRoundTrip only falls. Slower samples still increase the count.
            if (roundTrip <= bestRoundTrip + 10)
            {
                offset = sampleOffset;
                bestRoundTrip = Math.Min(bestRoundTrip, roundTrip);
            }
            samples++;
            return true;
        }
    }

    public sealed class SpectatorJudgement
    {
        public long sequence;
        public int noteIndex;
        public float songTime;
        public SpectatorJudgementKind kind;
        /// <summary>
        /// A byte, so points per judgement range from 0 to 255.
        /// </summary>
        public byte points;
        public Vector2 contact;
        public Vector2 normal;
        public Vector2 movement;
    }

    public sealed class SpectatorFrame
    {
        public string memberId;
        public long sequence;
        public float songTime;
        public float judgedTime;
        public float fov;
        public float aspect;
        public float hitDistance;
        public float approach;
        public float noteSize;
        public Vector2 pointer;
        public Vector3 bladeStart;
        public Vector3 bladeEnd;
        public bool bladeVisible;
        public bool finished;
        public long score;
        public int combo;
        public int maxCombo;
        public int hits;
        public int misses;
        public int perfects;
        public int good;
        public float accuracy = 100f;
        public float health = 1f;
        public SpectatorJudgement[] judgements = Array.Empty<SpectatorJudgement>();
    }

    public sealed class SpectatorTimeline
    {
        public const float DelaySeconds = 0.1f;
        /// <summary>
        /// Only the newest 32 frames are kept; Add drops the oldest when one more arrives.
        /// </summary>
        private const int Capacity = 32;
        private readonly List<SpectatorFrame> frames = new List<SpectatorFrame>(Capacity);
        public int Count => frames.Count;

        public void Clear() => frames.Clear();
        /// <summary>
        /// Stores the frame reference itself, in arrival order. Null frames are ignored.
        /// </summary>
        public void Add(SpectatorFrame frame)
        {
            if (frame == null) return;
            frames.Add(frame);
            if (frames.Count > Capacity) frames.RemoveAt(0);
        }

        // SongTime is the spectated audio clock. Holding at either end avoids
        // extrapolating past authoritative score frames during transient starvation.
        public bool Sample(float time, out SpectatorFrame before, out SpectatorFrame after, out float blend)
        {
            before = after = null;
            blend = 0;
            if (frames.Count == 0) return false;
            // If time is before the first frame, both outputs stay on the first frame with blend
            // 0.
            before = after = frames[0];
            for (int i = 1; i < frames.Count; i++)
            {
                var frame = frames[i];
                // A frame whose songTime does not advance past the current before frame cannot end
                // an interpolation. It replaces before only when it is not later than time.
                if (frame.songTime <= before.songTime)
                {
                    if (frame.songTime <= time) before = after = frame;
                    continue;
                }
                if (time < frame.songTime)
                {
                    // For example, with before at 2.0 s, this frame at 2.5 s and a time of 2.1 s,
                    // blend is 0.2.
                    after = frame;
                    blend = Mathf.Clamp01((time - before.songTime) / (frame.songTime - before.songTime));
                    return true;
                }
                before = after = frame;
            }
            // A time past the last frame leaves both outputs on it with blend 0, which holds the
            // pose instead of extrapolating.
            return true;
        }
    }
}
