/*
 * Runs a command-line-gated regression of multiplayer match gameplay and records each result as a
 * PASS or FAIL line in a report under GameStorage.Root. Rules first runs pure MatchRules and
 * LobbyRules cases on in-memory snapshots. The Start coroutine then waits for the app, installs an
 * in-process FixtureService through UseVerificationService and drives the app through several
 * stages: lobby start, the 64-member gameplay HUD, animated rank swaps, pause and settings,
 * results, host completion, guest synchronization, cancellation, spectator and solo runs. Any
 * logged error or exception also counts as a failure. Finish quits with exit code 1 if any check
 * failed.
 */
using System;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace HopSlash
{
    public sealed class MatchGameplayVerification : MonoBehaviour
    {
        /// <summary>
        /// Local member id. Model places it first as member 0 and makes it the room owner. Every
        /// FixtureService built with the default local user therefore acts as host.
        /// </summary>
        private const string Self = "11111111111111111111111111111111";
        /// <summary>
        /// Second member in every Model. It serves as the main remote competitor, and later as the
        /// local user of the guest FixtureService, which is not the owner.
        /// </summary>
        private const string Leader = "22222222222222222222222222222222";
        /// <summary>
        /// Private instance fields of HopSlashApp are reached through these flags by Read, Set and
        /// the CatchUpMultiplayerNotes invoke.
        /// </summary>
        private static readonly BindingFlags Hidden = BindingFlags.Instance | BindingFlags.NonPublic;
        /// <summary>
        /// Start assigns both before the first Check, and Check rewrites the file at report on
        /// every call. So no check may run before Start has set them.
        /// </summary>
        private string directory, report;
        /// <summary>
        /// Once set, this stays true: Check only ORs failures in. Finish uses it for the final
        /// summary line and the process exit code.
        /// </summary>
        private bool failed;
        private HopSlashApp app;
        /// <summary>
        /// Every result line in call order. The whole list is rewritten to disk on each Check, so
        /// an abort still leaves the results gathered so far.
        /// </summary>
        private readonly System.Collections.Generic.List<string> checks =
            new System.Collections.Generic.List<string>();

        /// <summary>
        /// Runs once after the first scene loads. It creates the runner object only when storage is
        /// isolated and the process was given --verify-match-gameplay; otherwise it does nothing.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Begin()
        {
            if (!GameStorage.Isolated || !Environment.GetCommandLineArgs().Contains("--verify-match-gameplay"))
                return;
            // VerificationRunner.Active is set before the component exists, so it is already true
            // when the component's Start coroutine begins.
            VerificationRunner.Active = true;
            new GameObject("Explicit isolated multiplayer gameplay verification")
                .AddComponent<MatchGameplayVerification>();
        }

        /// <summary>
        /// Records one result and flushes the full report immediately. A false ok marks the whole
        /// run failed, and the entry keeps its text after the PASS or FAIL prefix.
        /// </summary>
        private void Check(bool ok, string text)
        {
            failed |= !ok;
            checks.Add((ok ? "PASS " : "FAIL ") + text);
            File.WriteAllLines(report, checks);
        }

        /// <summary>
        /// Subscribed in Start and removed in Finish. Only Error and Exception log entries fail the
        /// run; warnings and ordinary logs pass through without a report line.
        /// </summary>
        private void Log(string text, string stack, LogType type)
        {
            if (type is LogType.Error or LogType.Exception)
                Check(false, "runtime: " + text);
        }

        /// <summary>
        /// Used inside Case bodies. The thrown message becomes the FAIL detail that Case records,
        /// and the rest of that case's steps are skipped.
        /// </summary>
        private static void Require(bool condition, string text)
        {
            if (!condition)
                throw new InvalidOperationException(text);
        }

        /// <summary>
        /// The field name must match a private instance field of HopSlashApp exactly. Otherwise
        /// GetField returns null and the call throws. Values come back boxed, so callers cast them,
        /// as in (double)Read("dspAnchor").
        /// </summary>
        private object Read(string field) => typeof(HopSlashApp).GetField(field, Hidden).GetValue(app);

        private void Set(string field, object value) =>
            typeof(HopSlashApp).GetField(field, Hidden).SetValue(app, value);

        /// <summary>
        /// Isolates one scenario. A normal return records PASS. Any exception records FAIL with the
        /// innermost exception's message appended after " / ". A failing case never stops the
        /// following ones.
        /// </summary>
        private void Case(string text, Action action)
        {
            try
            {
                action();
                Check(true, text);
            }
            catch (Exception e)
            {
                Check(false, text + " / " + e.GetBaseException().Message);
            }
        }

        /// <summary>
        /// Builds a score row with defaults of 100 points, combo 10, accuracy 90 and sequence 1.
        /// maxCombo is raised to at least combo. For example, Score(id, combo: 10) gives maxCombo
        /// 10, while Score(id, x, 0, a, s, maxCombo: 451) keeps combo 0 with maxCombo 451.
        /// </summary>
        private static MatchPlayerScore Score(string id, long value = 100, int combo = 10,
            float accuracy = 90, long sequence = 1, bool finished = false, int maxCombo = 0) =>
            new MatchPlayerScore
            {
                memberId = id, score = value, combo = combo,
                maxCombo = Math.Max(combo, maxCombo), accuracy = accuracy,
                sequence = sequence, finished = finished
            };

        /// <summary>
        /// Builds a host-owned lobby with one queued map and count members. Member 0 is Self and
        /// member 1 is Leader. Others get (i + 300) as 32 hex digits; for example, i = 2 gives 302
        /// = 0x12e, padded with zeros. Only the last member spectates, and only when count &gt; 3:
        /// Model(3) has three competitors, Model(64) has 63.
        /// </summary>
        private static LobbySnapshot Model(int count = 3) => new LobbySnapshot
        {
            roomId = new string('a', 64), ownerId = Self, name = "Isolated match verification",
            startMode = RoomStartMode.HostOnly,
            queue = new System.Collections.Generic.List<RoomMap>
            {
                new RoomMap
                {
                    id = "match-fixture-map", songId = "first-light", title = "First Light",
                    difficulty = 2, difficultyMask = 255, packageHash = new string('b', 64),
                    packageBytes = 1024, mods = PlayMods.NoFail
                }
            },
            members = Enumerable.Range(0, count).Select(i => new LobbyMember
            {
                id = i == 0 ? Self : i == 1 ? Leader : (i + 300).ToString("x32"),
                name = i == 1 ? "長い日本語のプレイヤー名前見本です" : i == 0 ? new string('あ', 20) : "検証参加者" + i.ToString("D2"),
                spectating = i == count - 1 && count > 3
            }).ToList()
        };

        /// <summary>
        /// Pure rule cases with no UI involved. Each case builds its own Model, so results cannot
        /// leak between cases. Every JsonUtility round trip here mirrors how snapshots travel
        /// between host and guests.
        /// </summary>
        private void Rules()
        {
            // Covers three snapshot states. An idle lobby must decode with a null match and
            // validate. A match holding only a mapId, or an empty match with startRequested, must
            // fail validation. A real BeginRound round must survive serialization with its roundId
            // intact.
            Case("idle serialized snapshots restore null match while malformed or active empty rounds remain invalid", () =>
            {
                var lobby = Model();
                var restored = MatchRules.DecodeSnapshot(JsonUtility.ToJson(lobby));
                Require(restored.match == null && MatchRules.ValidSnapshot(restored),
                    "idle sentinel was not restored");
                // JsonUtility serializes a non-null MatchSnapshot, so this partially filled round
                // reaches DecodeSnapshot and must be refused rather than cleared into an idle
                // lobby.
                lobby.match = new MatchSnapshot { mapId = "partial" };
                Require(!MatchRules.ValidSnapshot(MatchRules.DecodeSnapshot(JsonUtility.ToJson(lobby))),
                    "partial round was cleared");
                lobby.match = new MatchSnapshot();
                lobby.startRequested = true;
                Require(!MatchRules.ValidSnapshot(MatchRules.DecodeSnapshot(JsonUtility.ToJson(lobby))),
                    "active empty round was cleared");
                var realRound = MatchRules.BeginRound(Model());
                var activeWithRound = Model();
                activeWithRound.match = realRound; activeWithRound.startRequested = true;
                var decodedRound = MatchRules.DecodeSnapshot(JsonUtility.ToJson(activeWithRound));
                Require(decodedRound.match != null && decodedRound.match.roundId == realRound.roundId &&
                    MatchRules.ValidSnapshot(decodedRound),
                    "real round changed in transit");
            });
            // With 64 members, the last one spectates, so exactly 63 distinct player rows are
            // expected. The returned match must be the same object BeginRound stored in
            // lobby.match, and the spectator must not appear among the players.
            Case("round roster excludes spectators and preserves unique member identities", () =>
            {
                var lobby = Model(64);
                var match = MatchRules.BeginRound(lobby);
                Require(match == lobby.match && match.players.Count == 63 &&
                    match.players.Select(p => p.memberId).Distinct().Count() == 63 &&
                    !match.players.Any(p => p.memberId == lobby.members.Last().id) &&
                    MatchRules.ValidSnapshot(lobby),
                    "invalid round roster");
            });
            // Model(5) gives four competitors, since member 4 spectates, and all start with
            // identical values. Ordinal id order then decides: ids beginning with '0' sort before
            // Self's '1…' and Leader's '2…', so ordered.First() is member 2 and ordered.Last() is
            // Leader. Next, a higher score lifts last. An equal score with higher accuracy lifts
            // first. An equal score and accuracy with combo 11 lifts last again.
            Case("rank order uses score, accuracy, combo and stable ordinal identity", () =>
            {
                var lobby = Model(5);
                var match = MatchRules.BeginRound(lobby);
                var players = lobby.members.Where(m => !m.spectating).ToArray();
                foreach (var player in players)
                    Require(MatchRules.TryApplyScore(lobby, player.id, match.roundId,
                        Score(player.id, 100, 10, 90, 1)), "valid score rejected");
                var ordered = MatchRules.RankedPlayers(lobby).Select(p => p.memberId).ToArray();
                Require(ordered.SequenceEqual(players.Select(m => m.id).OrderBy(m => m, StringComparer.Ordinal)),
                    "equal values reorder unpredictably");
                var last = ordered.Last();
                // Each player's sequence rises on every accepted update: last uses 1, 2, 3 and
                // first uses 1, 2. An unchanged or lower sequence would be rejected as a replay.
                Require(MatchRules.TryApplyScore(lobby, last, match.roundId,
                    Score(last, 101, 10, 90, 2)), "valid higher score rejected");
                Require(MatchRules.RankedPlayers(lobby).First().memberId == last,
                    "score did not lead order");
                var first = ordered.First();
                Require(MatchRules.TryApplyScore(lobby, first, match.roundId,
                    Score(first, 101, 10, 91, 2)), "valid accuracy rejected");
                Require(MatchRules.RankedPlayers(lobby).First().memberId == first,
                    "accuracy did not break tie");
                Require(MatchRules.TryApplyScore(lobby, last, match.roundId,
                    Score(last, 101, 11, 91, 3)), "valid combo rejected");
                Require(MatchRules.RankedPlayers(lobby).First().memberId == last,
                    "combo did not break tie");
            });
            // Four submissions must all be refused. The first comes from a non-member sender. The
            // second is Leader submitting a row that names Self. The third comes from the
            // spectator, the last member of Model(4). The fourth uses a random round id. Comparing
            // JSON of the match before and after proves that the refused attempts changed nothing.
            Case("untrusted, spectator, stale-round and replay score submissions cannot mutate state", () =>
            {
                var lobby = Model(4);
                var match = MatchRules.BeginRound(lobby);
                var before = JsonUtility.ToJson(match);
                Require(!MatchRules.TryApplyScore(lobby, "outsider", match.roundId,
                    Score(Self, 100, 10, 90, 1)) &&
                    !MatchRules.TryApplyScore(lobby, Leader, match.roundId,
                    Score(Self, 100, 10, 90, 1)) &&
                    !MatchRules.TryApplyScore(lobby, lobby.members.Last().id, match.roundId,
                    Score(lobby.members.Last().id, 100, 10, 90, 1)) &&
                    !MatchRules.TryApplyScore(lobby, Self, Guid.NewGuid().ToString("N"),
                    Score(Self, 100, 10, 90, 1)), "untrusted score accepted");
                Require(before == JsonUtility.ToJson(match), "rejected score mutated round");
                Require(MatchRules.TryApplyScore(lobby, Self, match.roundId,
                    Score(Self, 100, 10, 90, 1)), "first sequence rejected");
                before = JsonUtility.ToJson(match);
                // After sequence 1 is accepted, a better score with the same sequence 1, or with
                // sequence 0, must be refused. Sequences must strictly increase per player.
                Require(!MatchRules.TryApplyScore(lobby, Self, match.roundId,
                    Score(Self, 200, 20, 100, 1)) &&
                    !MatchRules.TryApplyScore(lobby, Self, match.roundId,
                    Score(Self, 200, 20, 100, 0)) &&
                    before == JsonUtility.ToJson(match), "replayed score replaced a newer update");
            });
            // Each row differs from a valid one in a single value: negative score, negative combo,
            // NaN or infinite accuracy, or accuracy above 100 or below 0. Each is submitted with
            // sequence 1 to a fresh round, so only the bad value can cause the rejection.
            Case("non-finite accuracy and invalid score bounds are rejected", () =>
            {
                var lobby = Model(3);
                var match = MatchRules.BeginRound(lobby);
                var invalid = new[]
                {
                    Score(Self, -1, 10, 90, 1), Score(Self, 100, -1, 90, 1),
                    Score(Self, 100, 10, float.NaN, 1),
                    Score(Self, 100, 10, float.PositiveInfinity, 1),
                    Score(Self, 100, 10, 101, 1), Score(Self, 100, 10, -1, 1)
                };
                foreach (var score in invalid)
                    Require(!MatchRules.TryApplyScore(lobby, Self, match.roundId, score),
                        "invalid numeric score accepted");
            });
            Case("departed members cannot remain ranked and spectators never gain a score row", () =>
            {
                var lobby = Model(4);
                MatchRules.BeginRound(lobby);
                // Removing a member does not by itself touch the match. ReconcilePlayers must then
                // drop the departed row from both the ranking and match.players.
                lobby.members.RemoveAll(m => m.id == Leader);
                MatchRules.ReconcilePlayers(lobby);
                Require(!MatchRules.RankedPlayers(lobby).Any(p => p.memberId == Leader) &&
                    !lobby.match.players.Any(p => p.memberId == Leader), "departed player retained");
                Require(!MatchRules.RankedPlayers(lobby).Any(p => p.memberId == lobby.members.Last().id),
                    "spectator ranked");
            });
            // Builds a three-map queue from JSON clones of the played map, marks everyone ready
            // and dates the round start one second in the past, so it counts as played. The host's
            // "return" must clear the match, reset readiness and remove only the played map. The
            // two following entries must remain the same objects with their own mods and
            // difficulty.
            Case("completed round consumes only its played map and preserves following queue order", () =>
            {
                var lobby = Model(3); var played = lobby.queue[0];
                var next = JsonUtility.FromJson<RoomMap>(JsonUtility.ToJson(played));
                next.id = "next-map"; next.title = "Next map"; next.mods = PlayMods.Mirror;
                var third = JsonUtility.FromJson<RoomMap>(JsonUtility.ToJson(played));
                third.id = "third-map"; third.title = "Third map"; third.difficulty = 1;
                lobby.queue.Add(next); lobby.queue.Add(third);
                foreach (var member in lobby.members) member.ready = true;
                var match = MatchRules.BeginRound(lobby);
                match.startUtcMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - 1000;
                foreach (var player in match.players) player.finished = true;
                Require(MatchRules.ValidSnapshot(lobby), "playing snapshot stopped accepting its current map");
                LobbyRules.Apply(lobby, Self, new LobbyAction { kind = "return" });
                Require(lobby.match == null && !lobby.startRequested &&
                    lobby.members.All(m => !m.ready) && MatchRules.ValidSnapshot(lobby),
                    "completion did not reset the round/readiness into a valid lobby snapshot");
                Require(lobby.queue.Count == 2 && lobby.queue[0] == next &&
                    lobby.queue[1] == third && lobby.queue[0].mods == PlayMods.Mirror &&
                    lobby.queue[1].difficulty == 1,
                    "played map was not consumed alone or following maps changed");
                // A second "return" while no match is active must leave the queue untouched
                // instead of consuming next-map.
                LobbyRules.Apply(lobby, Self, new LobbyAction { kind = "return" });
                Require(lobby.queue.Select(m => m.id).SequenceEqual(new[] { "next-map", "third-map" }),
                    "duplicate return consumed the next map");
            });
            // Same return, but the start time lies 60 s ahead, so the round is still in its
            // countdown. Even with every player marked finished, the unplayed map must stay queued
            // with identical JSON.
            Case("countdown cancellation retains its map even when every player already finished", () =>
            {
                var lobby = Model(3);
                var unplayed = JsonUtility.ToJson(lobby.queue[0]);
                var match = MatchRules.BeginRound(lobby);
                match.startUtcMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + 60000;
                foreach (var player in match.players) player.finished = true;
                LobbyRules.Apply(lobby, Self, new LobbyAction { kind = "return" });
                Require(lobby.match == null && !lobby.startRequested &&
                    lobby.members.All(m => !m.ready) && lobby.queue.Count == 1 &&
                    JsonUtility.ToJson(lobby.queue[0]) == unplayed,
                    "cancelled pre-start countdown consumed or changed its unplayed map");
            });
            // Leader is not the owner, so LobbyRules.Apply must throw InvalidOperationException.
            // The whole lobby JSON must be unchanged, proving the refusal happens before any
            // mutation.
            Case("only the host can consume a completed round's queued map", () =>
            {
                var lobby = Model(3);
                MatchRules.BeginRound(lobby).startUtcMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - 1;
                var before = JsonUtility.ToJson(lobby);
                bool refused = false;
                try { LobbyRules.Apply(lobby, Leader, new LobbyAction { kind = "return" }); }
                catch (InvalidOperationException) { refused = true; }
                Require(refused && JsonUtility.ToJson(lobby) == before,
                    "guest return changed the authoritative map queue");
            });
            // The round's mapId no longer matches any queue entry. Return must then remove
            // nothing, because removal is matched by map id rather than by queue position.
            Case("return of a missing played identity cannot accidentally consume another queued map", () =>
            {
                var lobby = Model(3);
                var match = MatchRules.BeginRound(lobby);
                match.startUtcMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - 1;
                match.mapId = "absent-played-map";
                var before = JsonUtility.ToJson(lobby.queue[0]);
                LobbyRules.Apply(lobby, Self, new LobbyAction { kind = "return" });
                Require(lobby.queue.Count == 1 && JsonUtility.ToJson(lobby.queue[0]) == before,
                    "return used queue position instead of the played map identity");
            });
            // In AllReady mode, completing the only queued map must leave an empty queue, a
            // cleared match and readiness all reset. CanHostStart must be false, so the map does
            // not repeat automatically.
            Case("last played map leaves an empty reusable lobby without an automatic repeat", () =>
            {
                var lobby = Model(3); lobby.startMode = RoomStartMode.AllReady;
                MatchRules.BeginRound(lobby).startUtcMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - 1;
                foreach (var member in lobby.members) member.ready = true;
                LobbyRules.Apply(lobby, Self, new LobbyAction { kind = "return" });
                Require(lobby.queue.Count == 0 && lobby.match == null && !lobby.startRequested &&
                    !lobby.CanHostStart && lobby.members.All(m => !m.ready) &&
                    MatchRules.ValidSnapshot(lobby),
                    "last completed map repeated or left an invalid empty lobby");
            });
            // The first return consumes the played map and a second round starts on next-map. A
            // later return still naming the old map id must leave the lobby JSON, the live round
            // object and the remaining queue entry exactly as they were.
            Case("delayed completion from an older map cannot cancel or consume the next round", () =>
            {
                var lobby = Model(3); var played = lobby.queue[0].id;
                var next = JsonUtility.FromJson<RoomMap>(JsonUtility.ToJson(lobby.queue[0]));
                next.id = "next-map"; lobby.queue.Add(next);
                MatchRules.BeginRound(lobby).startUtcMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - 1;
                LobbyRules.Apply(lobby, Self, new LobbyAction { kind = "return", mapId = played });
                var second = MatchRules.BeginRound(lobby);
                second.startUtcMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - 1;
                var before = JsonUtility.ToJson(lobby);
                LobbyRules.Apply(lobby, Self, new LobbyAction { kind = "return", mapId = played });
                Require(JsonUtility.ToJson(lobby) == before && lobby.match == second &&
                    lobby.queue.Single() == next, "old completion affected the next playing map");
            });
        }

        /// <summary>
        /// Polls the task once per frame for up to 90 s of real time. A task still running at the
        /// deadline fails because IsCompleted is false. A faulted task appends its innermost
        /// message. One extra frame is yielded before returning.
        /// </summary>
        private IEnumerator Wait(Task task, string name)
        {
            var deadline = Time.realtimeSinceStartup + 90;
            while (!task.IsCompleted && Time.realtimeSinceStartup < deadline) yield return null;
            Check(task.IsCompleted && !task.IsFaulted && !task.IsCanceled,
                name + (task.IsFaulted ? " / " + task.Exception.GetBaseException().Message : ""));
            yield return null;
        }

        /// <summary>
        /// Returns the first Transform under app.UI that has this exact name and is active in the
        /// hierarchy. Inactive objects count as absent, and null means not shown.
        /// </summary>
        private Transform Visible(string name) =>
            app.UI.GetComponentsInChildren<Transform>().FirstOrDefault(t => t.gameObject.activeInHierarchy && t.name == name);

        /// <summary>
        /// Writes a 96×96 checkerboard PNG with 12-pixel squares. (x / 12 + y / 12) % 2 picks the
        /// color: pixel (13, 0) gives 1 + 0 = 1, the dark color, and (13, 12) gives 2, the light
        /// one. The texture is destroyed once encoded, and the returned file path becomes members'
        /// avatarPath.
        /// </summary>
        private string Avatar()
        {
            var texture = new Texture2D(96, 96, TextureFormat.RGB24, false);
            var colors = new Color[96 * 96];
            for (int y = 0; y < 96; y++)
                for (int x = 0; x < 96; x++)
                    colors[y * 96 + x] = ((x / 12 + y / 12) % 2 == 0)
                        ? new Color(0.13f, 0.67f, 0.7f) : new Color(0.04f, 0.13f, 0.24f);
            texture.SetPixels(colors); texture.Apply();
            var file = Path.Combine(directory, "match-fixture-avatar.png");
            File.WriteAllBytes(file, texture.EncodeToPNG()); Destroy(texture);
            return file;
        }

        /// <summary>
        /// Sets the app's score fields and invokes the private ScoreChanged delegate, so the app's
        /// own subscribers publish the score as they would during play. MaxCombo only grows. A null
        /// delegate fails the check and the invoke is skipped.
        /// </summary>
        private void EmitLocalScore(long score, int combo, float accuracy)
        {
            app.Score = score; app.Combo = combo; app.MaxCombo = Math.Max(app.MaxCombo, combo);
            app.Accuracy = accuracy;
            var field = typeof(HopSlashApp).GetField("ScoreChanged", BindingFlags.NonPublic | BindingFlags.Instance);
            var action = field?.GetValue(app) as Action;
            Check(action != null, "actual application ScoreChanged subscribers are connected");
            action?.Invoke();
        }

        /// <summary>
        /// Waits 0.75 s of unscaled real time, which Time.timeScale does not affect, then grabs a
        /// frame. Callers use it after resolution changes.
        /// </summary>
        private IEnumerator Capture(string name)
        {
            yield return new WaitForSecondsRealtime(.75f);
            yield return CaptureFrame(name);
        }

        /// <summary>
        /// ScreenCapture.CaptureScreenshotAsTexture must run after rendering, hence the
        /// end-of-frame wait. Every 977th pixel is sampled; a 1600×900 frame gives about 1,474
        /// samples. The frame passes if any sample has a channel above 35 out of 255.
        /// </summary>
        private IEnumerator CaptureFrame(string name)
        {
            yield return new WaitForEndOfFrame();
            var image = ScreenCapture.CaptureScreenshotAsTexture();
            File.WriteAllBytes(Path.Combine(directory, name + ".png"), image.EncodeToPNG());
            Check(image.GetPixels32().Where((p, i) => i % 977 == 0).Any(p => p.r > 35 || p.g > 35 || p.b > 35),
                name + " renders actual game pixels");
            Destroy(image);
        }

        /// <summary>
        /// Returns an empty array when the leaderboard is not visible, so callers can run LINQ
        /// without null checks.
        /// </summary>
        private MatchLeaderboardRowState[] RankRows() =>
            Visible("Match leaderboard")?.GetComponentsInChildren<MatchLeaderboardRowState>() ??
            Array.Empty<MatchLeaderboardRowState>();

        /// <summary>
        /// Null when the member has no visible row. The board shows a bounded number of rows, so
        /// lower-ranked members may be absent.
        /// </summary>
        private MatchLeaderboardRowState RankRow(string id) =>
            RankRows().FirstOrDefault(row => row.MemberId == id);

        private static Vector2 RankPosition(MatchLeaderboardRowState row) =>
            row.GetComponent<RectTransform>().anchoredPosition;

        /// <summary>
        /// Snapshot of each visible row's anchored position keyed by member id. ToDictionary throws
        /// if two rows share an id.
        /// </summary>
        private System.Collections.Generic.Dictionary<string, Vector2> RankPositions() =>
            RankRows().ToDictionary(
                row => row.MemberId, RankPosition, StringComparer.Ordinal);

        /// <summary>
        /// One-based ranks in MatchRules order: the top ranked player maps to 1, the next to 2.
        /// VerifyRankSwap compares displayed rows against this to find rows that moved down.
        /// </summary>
        private System.Collections.Generic.Dictionary<string, int> LogicalRanks() =>
            MatchRules.RankedPlayers(app.Multi.Lobby).Select((score, index) =>
                (score.memberId, index + 1)).ToDictionary(
                    entry => entry.Item1, entry => entry.Item2, StringComparer.Ordinal);

        /// <summary>
        /// Per-channel tolerance of 0.004 is roughly one step of an 8-bit channel (1/255 ≈ 0.0039).
        /// It lets an eased tint count as its end color after quantization.
        /// </summary>
        private static bool TintNear(Color a, Color b) =>
            Mathf.Abs(a.r - b.r) < .004f && Mathf.Abs(a.g - b.g) < .004f &&
            Mathf.Abs(a.b - b.b) < .004f && Mathf.Abs(a.a - b.a) < .004f;

        /// <summary>
        /// A row has arrived when its displayed anchored position is within 0.1 units of its
        /// animation target.
        /// </summary>
        private static bool RankArrived(MatchLeaderboardRowState row) =>
            Vector2.Distance(RankPosition(row), row.TargetPosition) < .1f;

        /// <summary>
        /// Unity's GetWorldCorners fills corners as bottom-left, top-left, top-right, bottom-right.
        /// The test is a strict axis-aligned intersection, so rows that only touch edges do not
        /// overlap.
        /// </summary>
        private static bool RankOverlaps(MatchLeaderboardRowState first, MatchLeaderboardRowState second)
        {
            Vector3[] a = new Vector3[4], b = new Vector3[4];
            first.GetComponent<RectTransform>().GetWorldCorners(a);
            second.GetComponent<RectTransform>().GetWorldCorners(b);
            return a[0].y < b[1].y && b[0].y < a[1].y && a[0].x < b[2].x && b[0].x < a[2].x;
        }

        /// <summary>
        /// CSV header. RecordRankFrame appends one line per visible row per sampled frame, and
        /// SaveRankFrames rewrites the whole list.
        /// </summary>
        private readonly System.Collections.Generic.List<string> rankMotionFrames = new System.Collections.Generic.List<string>
        {
            "scenario,realtime,frame,member,rank,x,y,targetX,targetY,scale,moving,overtaking,settledLeader,tintTransitioning,red,green,blue,alpha,sibling"
        };

        /// <summary>
        /// Formats with the invariant culture, so decimals always use '.' and never add commas that
        /// would shift CSV columns.
        /// </summary>
        private void RecordRankFrame(string scenario)
        {
            foreach (var row in RankRows())
            {
                var position = RankPosition(row);
                var tint = row.GetComponent<LeaderboardGlassGraphic>().color;
                rankMotionFrames.Add(string.Create(CultureInfo.InvariantCulture,
                    $"{scenario},{Time.realtimeSinceStartup:F6},{Time.frameCount},{row.MemberId},{row.Rank}," +
                    $"{position.x:F5},{position.y:F5},{row.TargetPosition.x:F5},{row.TargetPosition.y:F5}," +
                    $"{row.transform.localScale.x:F5},{row.IsMoving},{row.IsOvertaking}," +
                    $"{row.IsSettledLeader},{row.TintTransitioning},{tint.r:F5},{tint.g:F5},{tint.b:F5},{tint.a:F5}," +
                    $"{row.transform.GetSiblingIndex()}"));
            }
        }

        private void SaveRankFrames() =>
            File.WriteAllLines(Path.Combine(directory, "match-rank-motion-frames.csv"), rankMotionFrames);

        /// <summary>
        /// Called right after a score update that moves risingId up. For up to 2 s it samples every
        /// frame and collects flags: upward motion with an outward arc, purely vertical falls,
        /// front draw order while overtaking, one yellow local row, and a green tint only after a
        /// remote leader arrives. Optionally it fires score bursts mid-flight. It captures
        /// screenshots at the first crossing or turnaround, at arrival and at the tint blend, then
        /// records the final checks and the settled frame.
        /// </summary>
        private IEnumerator VerifyRankSwap(string name, string risingId,
            System.Collections.Generic.Dictionary<string, Vector2> beforePositions,
            System.Collections.Generic.Dictionary<string, int> beforeRanks,
            bool becomesRemoteLeader, FixtureService scoreBurst = null,
            bool requirePhysicalCrossing = true)
        {
            // Check converts the Unity object implicitly to bool, so a destroyed or missing row
            // fails and the coroutine stops.
            var rising = RankRow(risingId);
            Check(rising, name + " rising row exists");
            if (!rising) yield break;
            // Falls back to the current position when the row was not visible before, so the next
            // check still compares against something.
            Vector2 originalPosition = beforePositions.TryGetValue(risingId, out var before)
                ? before : RankPosition(rising);
            // A score dispatch must not teleport the rising row: it has to start from where it was
            // displayed.
            Check(Vector2.Distance(RankPosition(rising), originalPosition) < .1f,
                name + " score dispatch preserves the rising row's current position");
            // Falling rows are those whose logical rank number grew since beforeRanks and that
            // were visible before. A row new to the board is excluded, because it has no previous
            // position to compare.
            var falling = RankRows().Where(row => beforeRanks.TryGetValue(row.MemberId, out var old) &&
                row.Rank > old && beforePositions.ContainsKey(row.MemberId)).ToArray();
            var previousFall = falling.ToDictionary(row => row.MemberId, RankPosition, StringComparer.Ordinal);
            float began = Time.realtimeSinceStartup, lastY = originalPosition.y;
            float arrivalTime = -1;
            bool sawMotion = false, sawArc = false, sawCrossing = false, foreground = true;
            bool verticalFall = true, upward = true, localYellow = true;
            bool greenDelayed = true, sawTintBlend = false;
            bool burstContinuity = true;
            bool capturedMiddle = false, capturedArrival = false, capturedTint = false;
            int burstCount = 0, samples = 0;
            RecordRankFrame(name + "-dispatch");
            // Hard cap of 2 s real time. The loop normally ends earlier at the settled break
            // below.
            while (Time.realtimeSinceStartup - began < 2f)
            {
                yield return null;
                samples++;
                var elapsed = Time.realtimeSinceStartup - began;
                var position = RankPosition(rising);
                sawMotion |= rising.IsMoving;
                // The arc counts only while the row is overtaking with an outward x offset above 1
                // unit.
                sawArc |= rising.IsOvertaking && position.x > 1f;
                // y may not drop more than 0.1 between frames, so anchored y must rise
                // monotonically up to that tolerance.
                upward &= position.y >= lastY - .1f;
                lastY = position.y;
                foreach (var row in falling)
                {
                    var next = RankPosition(row); var old = previousFall[row.MemberId];
                    // A displaced row must never start its own overtake. It may only move down,
                    // and its horizontal offset may not grow by more than 0.1.
                    verticalFall &= !row.IsOvertaking && next.y <= old.y + .1f &&
                        Mathf.Abs(next.x) <= Mathf.Abs(old.x) + .1f;
                    previousFall[row.MemberId] = next;
                    // Unity UI draws later siblings on top. A higher sibling index than every
                    // falling row therefore means the rising banner is drawn in front during the
                    // overtake.
                    if (rising.IsOvertaking)
                    {
                        foreground &= rising.transform.GetSiblingIndex() >
                            row.transform.GetSiblingIndex();
                        sawCrossing |= RankOverlaps(rising, row);
                    }
                }
                var rows = RankRows();
                // Exactly one local row must exist, and its tint must equal MatchSelfTint exactly
                // on every sampled frame.
                localYellow &= rows.Count(row => row.IsLocal) == 1 && rows.Where(row => row.IsLocal)
                    .All(row => row.GetComponent<LeaderboardGlassGraphic>().color == GameUI.MatchSelfTint);
                var tint = rising.GetComponent<LeaderboardGlassGraphic>().color;
                // While a row that will become the remote leader is still moving, it must keep the
                // ordinary tint and report neither settled leadership nor a tint transition.
                if (becomesRemoteLeader && rising.IsMoving)
                    greenDelayed &= !rising.IsSettledLeader && !rising.TintTransitioning &&
                        TintNear(tint, GameUI.MatchOtherTint);
                // After arrival, the first arrival time is recorded. A tint near neither the
                // ordinary nor the leader color proves that an intermediate blend frame was shown.
                if (becomesRemoteLeader && !rising.IsMoving && RankArrived(rising))
                {
                    if (arrivalTime < 0) arrivalTime = elapsed;
                    sawTintBlend |= rising.TintTransitioning &&
                        !TintNear(tint, GameUI.MatchOtherTint) &&
                        !TintNear(tint, GameUI.MatchLeaderTint);
                }
                if (!becomesRemoteLeader && !rising.IsMoving && RankArrived(rising) && arrivalTime < 0)
                    arrivalTime = elapsed;
                // During the first 0.9 s of motion, each frame sends a same-rank update of +1
                // point with the next sequence. PeerScore raises ScoresChanged synchronously, so
                // the position read just before and after the call must match. The check at the
                // end also requires arrival before 0.9 s, showing the move was not restarted.
                if (scoreBurst != null && rising.IsMoving && elapsed < .9f)
                {
                    var score = app.Multi.Lobby.match.players.Single(p => p.memberId == risingId);
                    var heldPosition = RankPosition(rising);
                    burstContinuity &= scoreBurst.PeerScore(risingId,
                        Score(risingId, score.score + 1, score.combo, score.accuracy,
                            score.sequence + 1), null) &&
                        Vector2.Distance(heldPosition, RankPosition(rising)) < .1f;
                    burstCount++;
                }
                RecordRankFrame(name);
                // At most one mid-move screenshot is taken. It is a crossing shot when the banners
                // overlap, or, when crossing is not required, a turnaround shot once the outward
                // offset reaches 12 units.
                if (!capturedMiddle && rising.IsOvertaking && falling.Any(row => RankOverlaps(rising, row)))
                {
                    capturedMiddle = true;
                    yield return CaptureFrame(name + "-crossing");
                }
                else if (!capturedMiddle && !requirePhysicalCrossing && rising.IsOvertaking && position.x >= 12f)
                {
                    capturedMiddle = true;
                    yield return CaptureFrame(name + "-turnaround");
                }
                if (!capturedArrival && !rising.IsMoving && RankArrived(rising))
                {
                    capturedArrival = true;
                    yield return CaptureFrame(name + "-arrival");
                }
                if (!capturedTint && sawTintBlend)
                {
                    capturedTint = true;
                    yield return CaptureFrame(name + "-green-blend");
                }
                // Stops early once the rising row and every other row have arrived with no motion
                // or tint transition. A remote leader must also have reached the leader tint.
                if (!rising.IsMoving && !rising.TintTransitioning && RankArrived(rising) &&
                    RankRows().All(row => !row.IsMoving && !row.TintTransitioning) &&
                    (!becomesRemoteLeader || TintNear(
                        rising.GetComponent<LeaderboardGlassGraphic>().color,
                        GameUI.MatchLeaderTint)))
                    break;
            }
            // At least three sampled frames are required, so a single-frame snap cannot satisfy
            // the motion checks.
            Check(samples >= 3 && sawMotion && sawArc && upward,
                name + " rising row moves upward through a short outward arc over real frames");
            Check(falling.Length > 0 && verticalFall,
                name + " pushed-down rows slide vertically without a new overtaking arc");
            Check(sawArc && foreground,
                name + " rising banner remains in front of every displaced row throughout overtaking");
            if (requirePhysicalCrossing) Check(sawCrossing,
                name + " completed rank swap visibly crosses the displaced banners");
            Check(localYellow,
                name + " local banner remains yellow on every sampled frame");
            // After settling, every row must sit on its target with x near 0 and a scale within
            // 0.001 of 1.
            Check(RankRows().All(row => !row.IsMoving && !row.TintTransitioning && RankArrived(row) &&
                    Mathf.Abs(RankPosition(row).x) < .1f && Mathf.Abs(row.transform.localScale.x - 1) < .001f),
                name + " all actual banner positions and scale settle at the current targets");
            if (becomesRemoteLeader)
                Check(greenDelayed && sawTintBlend && rising.IsSettledLeader && TintNear(
                        rising.GetComponent<LeaderboardGlassGraphic>().color,
                        GameUI.MatchLeaderTint),
                    name + " remote leader begins its smooth green transition only after arriving at the top");
            if (scoreBurst != null)
                Check(burstCount >= 3 && burstContinuity && arrivalTime >= 0 && arrivalTime < .9f,
                    name + " repeated same-rank score updates preserve position and do not restart the in-flight move");
            RecordRankFrame(name + "-settled");
            SaveRankFrames();
            yield return CaptureFrame(name + "-settled");
        }

        /// <summary>
        /// Runs on the live HUD with Self at 6000 points, Leader at 7000 and the others at 1000.
        /// Member 2 jumps to 8000 while bursts are sent. Leader's 9000 is interrupted mid-overtake
        /// by member 2's 10000. Member 3 then rises in several steps. Finally, reduced motion is
        /// switched on during a Leader move, and one more update is applied under reduced motion.
        /// </summary>
        private IEnumerator VerifyRankMotion(FixtureService service, LobbySnapshot model)
        {
            var challenger = model.members[2].id;
            var positions = RankPositions();
            var ranks = LogicalRanks();
            RecordRankFrame("match-remote-cross-before");
            yield return CaptureFrame("match-remote-cross-before");
            var low = model.match.players.Single(p => p.memberId == challenger);
            // Each submission uses the stored row's sequence plus one, because TryApplyScore
            // refuses sequences that do not increase.
            Check(service.PeerScore(challenger, Score(challenger, 8000, 46, 99, low.sequence + 1), null),
                "rank motion challenger score is accepted by the real fixture service");
            yield return VerifyRankSwap("match-remote-cross", challenger, positions, ranks,
                becomesRemoteLeader: true, scoreBurst: service, requirePhysicalCrossing: true);
            VerifyHUD("match-remote-cross");

            var leader = model.match.players.Single(p => p.memberId == Leader);
            Check(service.PeerScore(Leader, Score(Leader, 9000, 47, 99, leader.sequence + 1), null),
                "rapid reversal begins a remote overtake");
            // Waits at most 0.24 s for Leader's row to swing outward past x = 1, logging frames.
            // This guarantees the next update lands during a visible overtake.
            float until = Time.realtimeSinceStartup + .24f;
            while (RankRow(Leader) && RankPosition(RankRow(Leader)).x <= 1 &&
                Time.realtimeSinceStartup < until)
            {
                RecordRankFrame("match-reversal-first-rise");
                yield return null;
            }
            var reversing = RankRow(Leader);
            Check(reversing && reversing.IsMoving && reversing.IsOvertaking && RankPosition(reversing).x > 1,
                "rapid reversal interrupts a visible outward overtake");
            positions = RankPositions();
            ranks = LogicalRanks();
            RecordRankFrame("match-reversal-before");
            var challengerState = model.match.players.Single(p => p.memberId == challenger);
            // Member 2 reaches 10000 while Leader is mid-flight at 9000, so Leader loses the top
            // place it was moving toward.
            Check(service.PeerScore(challenger, Score(challenger, 10000, 48, 99,
                challengerState.sequence + 1), null), "rapid reversal challenger regains first place");
            // Checked in the same frame as the PeerScore call: the interrupted row must drop its
            // overtake at once and keep its displayed vertical position.
            Check(reversing && !reversing.IsOvertaking && Mathf.Abs(RankPosition(reversing).y - positions[Leader].y) < .1f,
                "rapid reversal starts the descending path from the displayed vertical position");
            // Physical crossing is not required for this reversal. The turnaround screenshot at an
            // outward offset of 12 units is taken instead.
            yield return VerifyRankSwap("match-rapid-reversal", challenger, positions, ranks,
                becomesRemoteLeader: true, requirePhysicalCrossing: false);
            Check(reversing && !reversing.IsSettledLeader && !reversing.TintTransitioning &&
                TintNear(reversing.GetComponent<LeaderboardGlassGraphic>().color, GameUI.MatchOtherTint),
                "cancelled incoming leader never turns green after losing first place");
            yield return VerifySuccessiveRankRises(service, model);

            positions = RankPositions();
            ranks = LogicalRanks();
            leader = model.match.players.Single(p => p.memberId == Leader);
            // Leader at 11000 starts a real move. Reduced motion is then switched on once the row
            // is visibly outward, to test settling an animation already in flight.
            Check(service.PeerScore(Leader, Score(Leader, 11000, 49, 99, leader.sequence + 1), null),
                "reduced-motion toggle begins an actual rank move");
            until = Time.realtimeSinceStartup + .24f;
            while (RankRow(Leader) && RankPosition(RankRow(Leader)).x <= 1 &&
                Time.realtimeSinceStartup < until)
            {
                RecordRankFrame("match-reduced-before-toggle");
                yield return null;
            }
            Check(RankRow(Leader) && RankRow(Leader).IsMoving && RankPosition(RankRow(Leader)).x > 1,
                "reduced-motion toggle interrupts a visibly moving banner");
            // Only the settings field is changed, with no ApplySettings or HUD rebuild. Existing
            // rows must settle within the next two frames.
            app.Settings.reducedMotion = true;
            yield return null;
            yield return null;
            Check(RankRows().All(row => !row.IsMoving && !row.IsOvertaking && !row.TintTransitioning &&
                    RankArrived(row) && Mathf.Abs(RankPosition(row).x) < .1f &&
                    Mathf.Abs(row.transform.localScale.x - 1) < .001f),
                "reduced-motion toggle settles existing rows within two frames without rebuilding the HUD");
            // With motion off, each row's tint must already equal its final color: yellow for
            // local, green for the leader, the ordinary tint for others.
            Check(RankRows().All(row => row.GetComponent<LeaderboardGlassGraphic>().color ==
                (row.IsLocal ? GameUI.MatchSelfTint : row.IsLeader ? GameUI.MatchLeaderTint : GameUI.MatchOtherTint)),
                "reduced-motion toggle resolves remote green and local yellow immediately");
            RecordRankFrame("match-reduced-toggle-settled");
            SaveRankFrames();
            yield return CaptureFrame("match-reduced-toggle-settled");
            VerifyHUD("match-reduced-toggle-settled");

            positions = RankPositions();
            ranks = LogicalRanks();
            challengerState = model.match.players.Single(p => p.memberId == challenger);
            // Member 2 at 12000 retakes first place. The following check runs in the same frame
            // without yielding, so the reduced-motion ranking must apply synchronously with no
            // tween.
            Check(service.PeerScore(challenger, Score(challenger, 12000, 50, 99,
                challengerState.sequence + 1), null), "reduced-motion rank update is accepted");
            Check(RankRows().All(row => !row.IsMoving && !row.IsOvertaking && !row.TintTransitioning &&
                    RankArrived(row) && Mathf.Abs(RankPosition(row).x) < .1f),
                "reduced-motion score event applies its new ranking without a move or color tween");
            RecordRankFrame("match-reduced-new-rank");
            SaveRankFrames();
            VerifyHUD("match-reduced-new-rank");
        }

        /// <summary>
        /// Member 3 starts at 1000 and receives 6500, 9500 and 10500. Against Self at 6000, Leader
        /// at 9000 and member 2 at 10000, it passes one of them each time, and the last step takes
        /// first place. The first two phases last only 0.2 s, so each next update arrives
        /// mid-overtake. The last phase runs up to 2 s, until motion and tint settle.
        /// </summary>
        private IEnumerator VerifySuccessiveRankRises(FixtureService service, LobbySnapshot model)
        {
            var id = model.members[3].id;
            var rising = RankRow(id);
            Check(rising, "successive-rise fixture starts with a visible lower-ranked remote row");
            if (!rising) yield break;
            RecordRankFrame("match-successive-rise-before");
            yield return CaptureFrame("match-successive-rise-before");
            bool continuity = true, bounded = true, upward = true;
            bool foreground = true, localYellow = true, greenDelayed = true;
            bool interruptedMoves = true, allImproved = true, captured = false;
            float previousY = RankPosition(rising).y;
            int samples = 0;
            var scores = new[] { 6500, 9500, 10500 };
            for (int phase = 0; phase < scores.Length; phase++)
            {
                var held = RankPosition(rising);
                var beforeRank = rising.Rank;
                // From the second phase on, the row must still be moving and overtaking when the
                // next score arrives; this proves the update interrupts an active move.
                if (phase > 0) interruptedMoves &= rising.IsMoving && rising.IsOvertaking;
                var score = model.match.players.Single(p => p.memberId == id);
                bool accepted = service.PeerScore(id, Score(id, scores[phase], 51 + phase, 99,
                    score.sequence + 1), null);
                Check(accepted, "successive-rise score phase " + (phase + 1) + " is accepted through the real fixture service");
                continuity &= Vector2.Distance(held, RankPosition(rising)) < .1f;
                // Checked immediately after dispatch: each phase must lower the rank number and
                // start an overtake in the same frame.
                allImproved &= rising.Rank < beforeRank && rising.IsOvertaking;
                RecordRankFrame("match-successive-rise-" + (phase + 1) + "-dispatch");
                // Phases 0 and 1 stop after 0.2 s. Phase 2 stops after 2 s, or earlier once the
                // row is no longer moving or changing tint.
                float until = Time.realtimeSinceStartup + (phase < 2 ? .2f : 2f);
                do
                {
                    yield return null;
                    samples++;
                    var p = RankPosition(rising);
                    float scale = rising.transform.localScale.x;
                    // The outward offset must stay between −0.1 and 18.1 units, and the scale no
                    // larger than 1.0251, even across chained overtakes.
                    bounded &= p.x >= -.1f && p.x <= 18.1f && scale <= 1.0251f;
                    upward &= p.y >= previousY - .1f;
                    previousY = p.y;
                    var rows = RankRows();
                    localYellow &= rows.Count(row => row.IsLocal) == 1 &&
                        rows.Where(row => row.IsLocal).All(row =>
                            row.GetComponent<LeaderboardGlassGraphic>().color == GameUI.MatchSelfTint);
                    if (rising.IsOvertaking)
                        foreground &= rows.Where(row => row != rising)
                            .All(row => rising.transform.GetSiblingIndex() > row.transform.GetSiblingIndex());
                    if (rising.IsLeader && rising.IsMoving)
                        greenDelayed &= !rising.IsSettledLeader && !rising.TintTransitioning &&
                            TintNear(rising.GetComponent<LeaderboardGlassGraphic>().color, GameUI.MatchOtherTint);
                    RecordRankFrame("match-successive-rise-" + (phase + 1));
                    if (phase == 2 && !captured && rising.IsOvertaking &&
                        rows.Any(row => row != rising && RankOverlaps(rising, row)))
                    {
                        captured = true;
                        yield return CaptureFrame("match-successive-rise-crossing");
                    }
                } while (Time.realtimeSinceStartup < until &&
                    (phase < 2 || rising.IsMoving || rising.TintTransitioning));
            }
            Check(samples >= 6 && allImproved && interruptedMoves,
                "same remote player improves its rank three times, with two changes interrupting an active overtake");
            Check(continuity && upward,
                "successive rank improvements preserve the current displayed position and continue upward");
            Check(bounded, "successive rank improvements keep the actual outward offset within 18.1 pixels and scale within 1.0251");
            Check(foreground && localYellow,
                "successive overtakes retain foreground draw order and preserve the local yellow banner in every sampled frame");
            Check(greenDelayed && !rising.IsMoving && !rising.TintTransitioning && rising.IsSettledLeader &&
                RankArrived(rising) &&
                TintNear(rising.GetComponent<LeaderboardGlassGraphic>().color, GameUI.MatchLeaderTint),
                "successive rising remote player becomes green only after its final arrival at first place");
            RecordRankFrame("match-successive-rise-settled");
            SaveRankFrames();
            yield return CaptureFrame("match-successive-rise-settled");
            VerifyHUD("match-successive-rise-settled");
        }

        /// <summary>
        /// Checks the visible leaderboard at one moment. It must ignore pointer input and show 2–8
        /// rows, including the local row, in rank order matching MatchRules. Featured sizes, tints,
        /// the glass material, screen bounds, readable names, avatars and the formatted score,
        /// accuracy and combo text are also verified.
        /// </summary>
        private void VerifyHUD(string name)
        {
            var board = Visible("Match leaderboard");
            Check(board, name + " multiplayer rank HUD is present");
            if (!board) return;
            var group = board.GetComponent<CanvasGroup>();
            Check(group && !group.blocksRaycasts && !group.interactable &&
                    board.GetComponentsInChildren<Graphic>().All(g => !g.raycastTarget),
                name + " leaderboard cannot intercept gameplay pointer input");
            // Raycasts from the board's center with the real EventSystem when one exists. No hit
            // may belong to the board.
            if (EventSystem.current)
            {
                var point = board.TransformPoint(((RectTransform)board).rect.center);
                var hits = new System.Collections.Generic.List<RaycastResult>();
                EventSystem.current.RaycastAll(
                    new PointerEventData(EventSystem.current) { position = point }, hits);
                Check(hits.All(hit => !hit.gameObject.transform.IsChildOf(board)),
                    name + " real UI raycast passes through the rank banners");
            }
            var ranked = MatchRules.RankedPlayers(app.Multi.Lobby).ToArray();
            // Sorts rows top to bottom by descending anchored y, so rows[0] is the top banner.
            var rows = board.GetComponentsInChildren<MatchLeaderboardRowState>()
                .OrderBy(r => -r.GetComponent<RectTransform>().anchoredPosition.y).ToArray();
            // Each row's Rank must equal its member's one-based index in the ranked list, found by
            // GameObject name. A missing name yields FindIndex −1, giving 0, which never matches a
            // real rank.
            Check(rows.Length > 1 && rows.Length <= 8 && rows.Any(r => r.IsLocal) &&
                    rows[0].IsLeader && rows.Select(r => r.Rank).SequenceEqual(
                        rows.Select(r => Array.FindIndex(ranked, p => r.name == "Match leaderboard row " + p.memberId) + 1)),
                name + " bounded top ranks retain the local player with its actual rank");
            // Featured rows, those for the local player or the leader, must be 44 units tall; all
            // others 38, within 0.1.
            Check(rows.All(r => r.Featured == (r.IsLocal || r.IsLeader) &&
                    Mathf.Abs(r.GetComponent<RectTransform>().rect.height - (r.Featured ? 44 : 38)) < .1f),
                name + " leader and local rows use the larger featured banner size");
            Check(rows.All(r =>
            {
                var glass = r.GetComponent<LeaderboardGlassGraphic>();
                return glass && glass.color == (r.IsLocal ? GameUI.MatchSelfTint :
                    r.IsLeader ? GameUI.MatchLeaderTint : GameUI.MatchOtherTint) && glass.radius >= 6 &&
                        glass.material.shader.name == "HopSlash/LeaderboardGlass";
            }),
                name + " leader is green and self is yellow with a translucent rounded glass material");
            Check(rows.Where(r => !r.IsLocal && !r.IsLeader).All(r => !r.GetComponent<NeonSurface>()) &&
                    board.GetComponentsInChildren<Button>().Length == 0,
                name + " passive rank banners have no buttons or animated neon outline");
            Check(rows.Select(r => r.Rank).SequenceEqual(rows.Select(r => r.Rank).OrderBy(rank => rank)),
                name + " visible ranks remain in score order");
            var corners = new Vector3[4];
            bool inside = true;
            foreach (var row in rows)
            {
                row.GetComponent<RectTransform>().GetWorldCorners(corners);
                // All four world corners must lie within the screen size, with a tolerance of 1
                // unit on each edge.
                inside &= corners.All(p => p.x >= -1 && p.y >= -1 && p.x <= Screen.width + 1 && p.y <= Screen.height + 1);
            }
            Check(inside, name + " all left rank banners fit inside screen bounds");
            var localRow = rows.FirstOrDefault(r => r.IsLocal);
            // The local row must report its true overall rank, even when that rank is below the
            // top rows shown.
            Check(localRow && localRow.Rank == Array.FindIndex(ranked,
                p => p.memberId == Self) + 1, name + " self rank is preserved even outside the top visible players");
            var labels = board.GetComponentsInChildren<Text>();
            Check(labels.Where(t => t.name.StartsWith("Match leaderboard name ")).All(t =>
                !t.supportRichText && !t.resizeTextForBestFit && t.fontSize >= 11 &&
                    t.preferredWidth <= t.rectTransform.rect.width + 1),
                name + " long Japanese participant names remain readable ordinary text within their rows");
            Check(board.GetComponentsInChildren<Transform>().Any(t => t.name == "Match leaderboard avatar " + Self) &&
                    board.GetComponentsInChildren<Transform>().Any(t =>
                        t.name == "Match leaderboard avatar " + ranked.First().memberId),
                name + " featured player avatars are rendered");
            // Labels must use invariant formatting. A score of 6000 shows as "6,000", accuracy
            // 98.25 as "98.25%" and combo 42 as "42x" with a plain letter x.
            Check(rows.All(r =>
            {
                var p = ranked.Single(candidate => candidate.memberId == r.MemberId);
                return labels.Single(t => t.name == "Match leaderboard score " + r.MemberId).text ==
                        p.score.ToString("N0", CultureInfo.InvariantCulture) &&
                    labels.Single(t => t.name == "Match leaderboard accuracy " + r.MemberId).text ==
                        p.accuracy.ToString("F2", CultureInfo.InvariantCulture) + "%" &&
                    labels.Single(t => t.name == "Match leaderboard combo " + r.MemberId).text ==
                        p.combo.ToString("N0", CultureInfo.InvariantCulture) + "x";
            }),
                name + " score, accuracy and combo labels display current event values");
        }

        /// <summary>
        /// The log handler is removed before the summary check, so errors logged during shutdown
        /// are not recorded. Outside the editor, the app quits with exit code 1 on any failure and
        /// 0 otherwise.
        /// </summary>
        private void Finish()
        {
            Application.logMessageReceived -= Log;
            Check(!failed, "isolated match gameplay regression complete");
            if (!Application.isEditor) Application.Quit(failed ? 1 : 0);
            Destroy(this);
        }

        /// <summary>
        /// In-memory room service. Its Lobby is the same object the test edits, so direct edits
        /// become visible to the app after Notify. local decides authority in LobbyRules.Apply and
        /// becomes the sender for PublishScore. published counts every PublishScore call, accepted
        /// or not. lastPublished keeps a JSON copy, so later changes to the caller's object do not
        /// alter it.
        /// </summary>
        private sealed class FixtureService : ILobbyRoomService, IRoomService, IDisposable, IMultiplayerScoreService
        {
            private readonly string local;
            public LobbySnapshot Lobby { get; private set; }
            public string LocalUserId => local;
            public bool Connected => true;
            public int published;
            public MatchPlayerScore lastPublished;
            /// <summary>
            /// Null once the lobby is closed. The host name is looked up from Self's member entry,
            /// and the listing advertises a limit of 64 members.
            /// </summary>
            public RoomListing Current => Lobby == null || Lobby.closed ? null : new RoomListing
            {
                id = Lobby.roomId, ownerId = Lobby.ownerId, name = Lobby.name,
                hostName = Lobby.members.FirstOrDefault(m => m.id == Self)?.name,
                members = Lobby.members.Count, limit = 64, startMode = Lobby.startMode,
                songTitle = Lobby.queue.FirstOrDefault()?.title, playing = Lobby.match != null
            };
            public event Action Changed, ScoresChanged;
            public FixtureService(LobbySnapshot model, string localUser = Self) { Lobby = model; local = localUser; }
            public void Notify() => Changed?.Invoke();
            /// <summary>
            /// Accepts a serialized snapshot only if it validates, has the same room and owner, and
            /// has a revision not older than the current one. An equal revision is accepted. The
            /// Lobby reference is replaced, not merged.
            /// </summary>
            public void ReceiveSnapshot(string json)
            {
                LobbySnapshot received = MatchRules.DecodeSnapshot(json);
                if (!MatchRules.ValidSnapshot(received) || received.roomId != Lobby.roomId ||
                    received.ownerId != Lobby.ownerId || received.revision < Lobby.revision)
                    throw new InvalidOperationException("Invalid fixture snapshot");
                Lobby = received; Changed?.Invoke();
            }

            /// <summary>
            /// Applies the score as the local member in the current round. ScoresChanged fires only
            /// when the rules accept the row.
            /// </summary>
            public void PublishScore(MatchPlayerScore value)
            {
                published++;
                lastPublished = JsonUtility.FromJson<MatchPlayerScore>(JsonUtility.ToJson(value));
                if (Lobby?.match != null && MatchRules.TryApplyScore(Lobby, local, Lobby.match.roundId, value))
                    ScoresChanged?.Invoke();
            }
            /// <summary>
            /// round defaults to the live round's id. The result is false when no match is active
            /// or the rules refuse the row, and the event fires only on acceptance.
            /// </summary>
            public bool PeerScore(string peer, MatchPlayerScore value, string round = null)
            {
                bool accepted = Lobby?.match != null && MatchRules.TryApplyScore(
                    Lobby, peer, round ?? Lobby.match.roundId, value);
                if (accepted) ScoresChanged?.Invoke();
                return accepted;
            }
            /// <summary>
            /// LobbyRules.Apply runs first, and its exceptions propagate synchronously from this
            /// non-async method. For "start", a round is begun if none exists and its start is set
            /// 1 s ahead. Changed then fires for every action kind.
            /// </summary>
            public Task Act(LobbyAction action)
            {
                LobbyRules.Apply(Lobby, local, action);
                if (action.kind == "start" && Lobby.match == null) MatchRules.BeginRound(Lobby);
                if (action.kind == "start" && Lobby.match != null)
                    Lobby.match.startUtcMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + 1000;
                Changed?.Invoke();
                return Task.CompletedTask;
            }
            /// <summary>
            /// Validation runs before removal, so a refused kick throws and leaves the member list
            /// unchanged. ReconcilePlayers then drops the kicked player's score row.
            /// </summary>
            public Task KickMember(string id)
            {
                LobbyRules.ValidateKick(Lobby, local, id);
                Lobby.members.RemoveAll(m => m.id == id);
                MatchRules.ReconcilePlayers(Lobby);
                Notify(); return Task.CompletedTask;
            }
            /// <summary>
            /// Always returns a faulted task, so any download path reports a controlled failure.
            /// </summary>
            public Task<string> DownloadMap(RoomMap map, Action<float> progress) =>
                Task.FromException<string>(new InvalidOperationException("Fixture does not download remote audio"));
            public Task Connect(MultiplayerProfile profile) => Task.CompletedTask;
            public Task<System.Collections.Generic.IReadOnlyList<RoomListing>> Search() =>
                Task.FromResult<System.Collections.Generic.IReadOnlyList<RoomListing>>(Current == null
                    ? Array.Empty<RoomListing>() : new[] { Current });
            public Task Create(HostRoomSettings settings, MultiplayerProfile profile) => Task.CompletedTask;
            public Task Join(RoomListing room, string password, MultiplayerProfile profile) => Task.CompletedTask;
            /// <summary>
            /// Marks the lobby closed and clears its match, which makes Current null and Search
            /// return no rooms.
            /// </summary>
            public Task Leave() { Lobby.closed = true; Lobby.match = null; Changed?.Invoke(); return Task.CompletedTask; }
            public void Tick() { }
            public void Dispose() { }
        }

        /// <summary>
        /// Unity runs Start as a coroutine. After the synchronous Rules cases, it waits up to 180 s
        /// for the app to finish loading a selected song with audio, analysis and current charts.
        /// Each later stage follows, and any missing precondition jumps straight to Finish.
        /// </summary>
        private IEnumerator Start()
        {
            directory = GameStorage.Root; Directory.CreateDirectory(directory);
            report = Path.Combine(directory, "match-gameplay-checks.txt");
            Application.logMessageReceived += Log;
            // The rule cases run before any gameplay, so their results come first in the report.
            Rules();
            float deadline = Time.realtimeSinceStartup + 180;
            while ((!HopSlashApp.Instance || HopSlashApp.Instance.Busy || HopSlashApp.Instance.SelectionLoading ||
                    HopSlashApp.Instance.LibraryPreloading || !HopSlashApp.Instance.Selected?.clip ||
                    HopSlashApp.Instance.Selected.analysis == null ||
                    !HopSlashApp.Instance.Selected.HasCurrentCharts) && Time.realtimeSinceStartup < deadline)
                yield return null;
            app = HopSlashApp.Instance;
            if (!app || !app.UI || app.Busy || !app.Selected?.clip || app.Selected.analysis == null)
            {
                Check(false, "isolated demo startup"); Finish(); yield break;
            }
            // Every match below plays the bundled First Light song; without its clip and analysis,
            // the run cannot proceed.
            var first = app.Songs.FirstOrDefault(s =>
                s.id == "first-light" && s.clip && s.analysis != null);
            if (first == null)
            {
                Check(false, "bundled redistributable First Light supplies all gameplay audio");
                Finish(); yield break;
            }
            // The app is muted, windowed at 60 fps and set to no-fail with mirror. Speed 1.1 and
            // practice start 5 are set so the later lobby return can be checked to restore these
            // exact solo values.
            app.Settings.master = 0; app.Settings.fullscreen = false; app.Settings.fps = 60;
            app.Settings.muteWhenUnfocused = false;
            app.Settings.noFail = true; app.Settings.autoPlay = false; app.Settings.mirror = true;
            app.Settings.reducedMotion = false; app.ApplySettings(false);
            app.PlaybackSpeed = 1.1f; app.PracticeStart = 5;
            Screen.SetResolution(1600, 900, FullScreenMode.Windowed);
            yield return new WaitForSecondsRealtime(1);
            // Prepares the real song at difficulty 2 with NoFail as a queue entry. Every later
            // match model reuses this result.
            var preparation = LobbyMapTransfer.Prepare(first, 2, PlayMods.NoFail);
            yield return Wait(preparation, "demo and exact charts prepare for the isolated match");
            if (!preparation.IsCompletedSuccessfully) { Finish(); yield break; }
            // Builds 64 members, 63 of them competing, plus three queue entries cloned by JSON.
            // Only the copies change id, title and mods, so the first entry keeps the prepared
            // package data.
            var model = Model(64);
            model.queue = new System.Collections.Generic.List<RoomMap> { preparation.Result };
            model.queue[0].id = "match-fixture-map";
            model.queue[0].addedById = Self; model.queue[0].addedByName = model.members[0].name;
            var queuedNext = JsonUtility.FromJson<RoomMap>(JsonUtility.ToJson(model.queue[0]));
            queuedNext.id = "match-next-map"; queuedNext.title = "Next queued First Light";
            queuedNext.mods = PlayMods.Mirror;
            var thirdQueued = JsonUtility.FromJson<RoomMap>(JsonUtility.ToJson(model.queue[0]));
            thirdQueued.id = "match-third-map"; thirdQueued.title = "Third queued First Light";
            model.queue.Add(queuedNext); model.queue.Add(thirdQueued);
            string cover = Avatar();
            // Even-indexed members and Leader get the checkerboard avatar, so both avatar and
            // no-avatar rows appear.
            foreach (var member in model.members.Where((m, i) => i % 2 == 0 || m.id == Leader))
                member.avatarPath = cover;
            var service = new FixtureService(model, Self);
            app.Multi.UseVerificationService(service);
            app.Multi.Profile.name = model.members[0].name;
            app.Multi.Page = MultiPage.Lobby; app.GoMulti(); yield return null;
            Check(!Visible("Match leaderboard"), "lobby screen does not display the gameplay rank HUD");
            // With auto-download off, the first map's hashes and source identity are overwritten,
            // so starting must fail with the expected Japanese error. FromJsonOverwrite then
            // restores the saved JSON into the same queued object.
            app.Multi.SetAutoDownload(false);
            string readyMap = JsonUtility.ToJson(model.queue[0]);
            model.queue[0].packageHash = new string('0', 64);
            model.queue[0].audioHash = new string('0', 64); model.queue[0].chartHash = new string('0', 64);
            model.queue[0].songId = "missing-source"; model.queue[0].title = "Missing source"; model.queue[0].artist = "Missing artist";
            yield return Wait(app.Multi.StartLobby(), "missing-map start returns a controlled error");
            Check(!app.Running && !app.Multi.MatchActive && app.Multi.Error.Contains("マップがダウンロードされていません"),
                "missing local map cannot start a multiplayer run");
            JsonUtility.FromJsonOverwrite(readyMap, model.queue[0]);
            app.Multi.SetAutoDownload(true);
            // ReadyCheck with nobody ready must refuse to start and show the readiness error.
            model.startMode = RoomStartMode.ReadyCheck; service.Notify();
            yield return Wait(app.Multi.StartLobby(), "unready start returns a controlled error");
            Check(!app.Running && !app.Multi.MatchActive && app.Multi.Error.Contains("参加者が全員準備完了"),
                "ready check blocks gameplay before all playing guests are ready");
            // Host-only mode with everyone ready must start. matchEvents counts MatchChanged
            // raises for the later reorder check.
            model.startMode = RoomStartMode.HostOnly;
            foreach (var member in model.members) member.ready = true; service.Notify();
            int matchEvents = 0;
            app.Multi.MatchChanged += () => matchEvents++;
            yield return Wait(app.Multi.StartLobby(), "host-only start creates an active round");
            // Waits up to 90 s for gameplay to run. If it never does, the room is left and the run
            // ends before the HUD checks.
            deadline = Time.realtimeSinceStartup + 90;
            while (!app.Running && Time.realtimeSinceStartup < deadline) yield return null;
            Check(app.Running && app.IsMultiplayerRun && app.Multi.MatchActive && app.Selected == first &&
                app.RunMods == PlayMods.NoFail, "actual demo gameplay starts with the queued chart and per-map MODS");
            if (!app.Running)
            {
                Check(false, "gameplay ready before HUD fixtures");
                yield return Wait(app.Multi.Leave(), "failed fixture room cleanup");
                Finish(); yield break;
            }
            Check(model.match.players.Count == 63,
                "64 lobby members produce 63 competing rows and exclude the spectator");
            Check(model.queue.Count == 3 && model.queue[0].id == model.match.mapId &&
                    MatchRules.ValidSnapshot(model), "playing map remains queued while score snapshots reference its identity");
            // Every peer except Self gets 1000 points, and Leader gets 5000, so Leader starts
            // first and Self has not yet scored.
            foreach (var player in model.match.players.Where(p => p.memberId != Self)
                .ToArray())
                service.PeerScore(player.memberId,
                    Score(player.memberId, player.memberId == Leader ? 5000 : 1000, 10, 95,
                        player.sequence + 1), null);
            // Four window sizes, including 1280×1024 and 2560×1080, check that the 64-member HUD
            // fits each shape.
            var sizes = new[] { new Vector2Int(1280, 720), new Vector2Int(1600, 900),
                new Vector2Int(1280, 1024), new Vector2Int(2560, 1080) };
            foreach (var size in sizes)
            {
                Screen.SetResolution(size.x, size.y, FullScreenMode.Windowed);
                yield return Capture("match-64-" + size.x + "x" + size.y);
                VerifyHUD("match-64-" + size.x + "x" + size.y);
            }
            var firstRankPositions = RankPositions();
            var firstRankLogicalRanks = LogicalRanks();
            RecordRankFrame("match-self-rise-before");
            yield return CaptureFrame("match-self-rise-before");
            // Self's 6000 points beat Leader's 5000. The event must publish through the service,
            // reorder the ranking and raise MatchChanged.
            int publishedBeforeScore = service.published;
            EmitLocalScore(6000, 42, 98.25f);
            Check(service.published > publishedBeforeScore && model.match.players.First(p => p.memberId == Self).score == 6000 &&
                service.lastPublished.combo == 42 &&
                Mathf.Abs(service.lastPublished.accuracy - 98.25f) < .001f,
                "actual app score event publishes local score, combo and accuracy through the score service");
            Check(MatchRules.RankedPlayers(model).First().memberId == Self && matchEvents > 0,
                "local score event reorders the self player to first via MatchChanged");
            yield return VerifyRankSwap("match-self-rise", Self, firstRankPositions,
                firstRankLogicalRanks, becomesRemoteLeader: false, requirePhysicalCrossing: true);
            yield return Capture("match-self-first");
            VerifyHUD("match-self-first");

            var rankPositionsBeforeRemote = RankPositions();
            var ranksBeforeRemote = LogicalRanks();
            RecordRankFrame("match-remote-rise-before");
            yield return CaptureFrame("match-remote-rise-before");
            // Leader's 7000 retakes first place from Self's 6000, a remote player becoming leader.
            var leader = model.match.players.First(p => p.memberId == Leader);
            service.PeerScore(Leader, Score(Leader, 7000, 45, 99, leader.sequence + 1), null);
            yield return VerifyRankSwap("match-remote-rise", Leader, rankPositionsBeforeRemote,
                ranksBeforeRemote, becomesRemoteLeader: true, requirePhysicalCrossing: true);
            Check(MatchRules.RankedPlayers(model).First().memberId == Leader &&
                Visible("Match leaderboard row " + Leader),
                "remote synthetic score update reorders the actual HUD");
            // Three refusals are expected: a replay reusing Leader's current sequence, Leader
            // sending a row that names Self, and a row for a random round. The match JSON must
            // stay byte-identical.
            string roundBeforeInvalid = JsonUtility.ToJson(model.match);
            Check(!service.PeerScore(Leader, Score(Leader, 9000, 50, 100, leader.sequence), null) &&
                !service.PeerScore(Leader, Score(Self, 9000, 50, 100, 999), null) &&
                !service.PeerScore(Leader, Score(Leader, 9000, 50, 100, 999),
                    Guid.NewGuid().ToString("N")) &&
                roundBeforeInvalid == JsonUtility.ToJson(model.match),
                "replay, impersonation and stale-round scores do not change live rankings");
            yield return VerifyRankMotion(service, model);
            // After the reduced-motion snapshot, the coroutine waits until the countdown has ended
            // before pausing.
            app.Settings.reducedMotion = true; app.UI.Hud(); yield return Capture("match-reduced-motion");
            VerifyHUD("match-reduced-motion");
            while (app.Countdown > 0) yield return null;
            // Multiplayer pause keeps the music and chart clock running while input is off.
            // dspAnchor is read before and after to prove the audio schedule is not rebuilt.
            app.Pause();
            float frozen = app.SongTime, musicFrozen = app.Music.time;
            double dspFrozen = (double)Read("dspAnchor");
            int judgedFrozen = app.Judged, publishedFrozen = service.published;
            yield return new WaitForSecondsRealtime(1.2f);
            Check(app.ScreenState == GameScreen.Paused && app.GameplayAdvancing && !app.GameplayInputActive &&
                    app.SongTime >= frozen + 1.1f && app.Music.isPlaying &&
                    app.Music.time >= musicFrozen + 1.1f,
                "multiplayer pause menu advances actual audio and chart DSP time while disabling gameplay input");
            // Three more paused seconds let notes pass unhit. They must be judged and their scores
            // published while the menu stays open.
            yield return new WaitForSecondsRealtime(3f);
            Check(app.Judged > judgedFrozen && service.published > publishedFrozen,
                "notes missed behind the multiplayer pause menu update live judgements and publish scores");
            app.Resume();
            Check(app.Running && (double)Read("dspAnchor") == dspFrozen &&
                    app.SongTime >= frozen + 4,
                "resume preserves the ongoing multiplayer audio schedule without replay or another countdown");
            string roundBeforeSettings = model.match.roundId;
            float songBeforeSettings = app.SongTime;
            app.UI.OpenSettings(); yield return new WaitForSecondsRealtime(.5f);
            Check(app.SettingsOpen && app.ScreenState == GameScreen.Paused && app.IsMultiplayerRun &&
                    app.SongTime > songBeforeSettings + .4f,
                "settings opened from multiplayer gameplay preserve the round and continuing audio");
            app.UI.CloseSettings(); yield return null;
            Check(!app.SettingsOpen && app.Running && app.IsMultiplayerRun &&
                    model.match.roundId == roundBeforeSettings && (double)Read("dspAnchor") == dspFrozen,
                "closing gameplay settings resumes the same multiplayer round instead of returning to the lobby");
            // Opening and closing settings from an existing pause must return to the pause screen,
            // not resume play.
            app.Pause(); app.UI.OpenSettings(); app.UI.CloseSettings();
            Check(app.ScreenState == GameScreen.Paused && app.IsMultiplayerRun,
                "settings opened from a pause menu return to that menu without leaving multiplayer");
            app.Resume();
            // Shifts the private anchorTime by 20 before the case below calls
            // CatchUpMultiplayerNotes directly with the current chart time.
            Set("anchorTime", (float)Read("anchorTime") + 20);
            Case("expired notes are aggregate misses without instantiating a resumed backlog", () =>
            {
                // The expected count is the active notes not yet missed plus the pending chart
                // notes from nextNote, all timed before the cutoff. After the call, misses and
                // judgements rise by exactly that count and combo is 0. No new "Slash node"
                // objects may appear, and no remaining note may be older than the cutoff.
                float now = app.SongTime - app.Settings.offsetMs / 1000f;
                float cutoff = now - app.Settings.cutDepth / Mathf.Max(.1f, app.Stage.TravelSpeed);
                var active = (System.Collections.Generic.List<HopSlashApp.LiveNote>)Read("active");
                int next = (int)Read("nextNote");
                int expected = active.Count(n => !n.missed && n.data.time < cutoff) +
                    app.Chart.Skip(next).TakeWhile(n => n.time < cutoff).Count();
                int missed = app.Misses, judged = app.Judged;
                int activeNotes = app.Stage.GetComponentsInChildren<Transform>(true).Count(t => t.name == "Slash node");
                typeof(HopSlashApp).GetMethod("CatchUpMultiplayerNotes", Hidden).Invoke(app, new object[] { now });
                Require(expected > 0 && app.Misses == missed + expected && app.Judged == judged + expected &&
                    app.Combo == 0, "expired note judgement did not aggregate");
                Require(app.Stage.GetComponentsInChildren<Transform>(true).Count(t => t.name == "Slash node") == activeNotes &&
                    active.All(n => n.data.time >= cutoff) && ((int)Read("nextNote") >= app.Chart.Count ||
                    app.Chart[(int)Read("nextNote")].time >= cutoff), "expired notes created objects or remained pending");
            });
            // Leader's current combo drops to 0 while its maximum of 451 is sent, with the score
            // unchanged and the sequence advanced. Results must show 451, not 0.
            var peerMaximum = model.match.players.First(p => p.memberId == Leader);
            Check(service.PeerScore(Leader, Score(Leader, peerMaximum.score, 0,
                peerMaximum.accuracy, peerMaximum.sequence + 1, maxCombo: 451), null),
                "peer maximum combo survives a current-combo reset before results");
            // The local maximum combo is set to 1234 just before finishing, so the published final
            // row and archived results can be checked against it.
            app.MaxCombo = 1234;
            var finishedRound = model.match; int published = service.published;
            app.Finish(false); yield return null;
            Check(app.ScreenState == GameScreen.Results && !app.Running &&
                service.published > published && finishedRound.players.First(p => p.memberId == Self).finished,
                "game finish publishes the local final score and finished flag");
            Check(!Visible("Match leaderboard") && app.History.records.Count == 0,
                "results remove gameplay banners and early fixture finish creates no scored record");
            Check(Visible("Multiplayer result standings") && !Visible("Cut position distribution") &&
                app.Multi.ResultPlayers.Count == 63,
                "multiplayer results replace the miss graph with all competing participant scores");
            Check(service.lastPublished.maxCombo == 1234 &&
                app.Multi.ResultPlayers.Single(p => p.memberId == Self).maxCombo == 1234 &&
                app.Multi.ResultPlayers.Single(p => p.memberId == Leader).maxCombo == 451,
                "local and peer archived results preserve actual maximum combo rather than the last combo");
            // The results column uses the "×" sign, unlike the plain "x" in the HUD combo label.
            Check(Visible("Participant maximum combo heading") &&
                    app.Multi.ResultPlayers.All(p => Visible("Participant result " + p.memberId)?
                        .GetComponentsInChildren<Text>().Any(t =>
                            t.name == "Participant maximum combo" &&
                            t.text == p.maxCombo.ToString("N0") + "×") == true),
                "every participant result row displays its archived maximum combo in a dedicated column");
            Screen.SetResolution(1920, 1080, FullScreenMode.Windowed);
            yield return new WaitForSecondsRealtime(.4f);
            yield return Capture("multiplayer-results-participants");
            foreach (var size in new[] { new Vector2Int(1280, 720), new Vector2Int(1120, 900),
                new Vector2Int(1920, 1080) })
            {
                Screen.SetResolution(size.x, size.y, FullScreenMode.Windowed);
                yield return new WaitForSecondsRealtime(.25f);
                Case("maximum combo results column remains readable and separated at " +
                    size.x + "x" + size.y, () =>
                {
                    var row = Visible("Participant result " + Self);
                    Require(row, "self result row missing after resizing");
                    var texts = row.GetComponentsInChildren<Text>();
                    var maxCombo = texts.Single(t => t.name == "Participant maximum combo");
                    Require(maxCombo.preferredWidth <= maxCombo.rectTransform.rect.width,
                        "maximum combo is clipped");
                    // Finds Self's three metric texts by value and orders them left to right. Each
                    // left edge plus width may not pass the next left edge.
                    var metrics = texts.Where(t => t.text == "1,234×" ||
                            t.text == app.Multi.ResultPlayers.Single(p => p.memberId == Self).score.ToString("N0") ||
                            t.text == app.Multi.ResultPlayers.Single(p => p.memberId == Self).accuracy.ToString("F2") + "%")
                        .OrderBy(t => t.rectTransform.anchoredPosition.x).ToArray();
                    Require(metrics.Length == 3, "three distinct metrics missing");
                    for (int i = 1; i < metrics.Length; i++)
                        Require(metrics[i - 1].rectTransform.anchoredPosition.x +
                            metrics[i - 1].rectTransform.rect.width <= metrics[i].rectTransform.anchoredPosition.x,
                            "result metric columns overlap");
                });
            }
            // Deep copy taken while the round is still active. It later serves as the guest's
            // older state before the host snapshot arrives.
            var guestModel = JsonUtility.FromJson<LobbySnapshot>(JsonUtility.ToJson(model));
            // Marking every peer finished, keeping their values and maxCombo, lets the host app
            // complete the round itself. The loop waits up to 6 s for the match to clear.
            foreach (var player in finishedRound.players.Where(p => p.memberId != Self).ToArray())
                service.PeerScore(player.memberId,
                    Score(player.memberId, player.score, player.combo, player.accuracy,
                        player.sequence + 1, finished: true, maxCombo: player.maxCombo), null);
            deadline = Time.realtimeSinceStartup + 6;
            while (model.match != null && Time.realtimeSinceStartup < deadline) yield return null;
            Check(model.match == null && !model.startRequested && model.members.All(m => !m.ready) &&
                    model.queue.Select(m => m.id).SequenceEqual(new[] { queuedNext.id, thirdQueued.id }) &&
                    model.queue[0].mods == PlayMods.Mirror,
                "host's actual all-finished completion removes only the played map and resets readiness");
            Check(MatchRules.ValidSnapshot(model) && model.CanHostStart,
                "host completion leaves a valid lobby with the next map ready for a fresh start");
            Check(app.ScreenState == GameScreen.Results && app.Multi.ResultPlayers.Count == 63 &&
                    app.Multi.ResultPlayers.All(p => p.finished) &&
                    Visible("Multiplayer result standings"),
                "all participant final scores remain visible after the live match and played queue map are cleared");
            Check(app.Multi.ResultPlayers.Single(p => p.memberId == Self).maxCombo == 1234 &&
                    app.Multi.ResultPlayers.Single(p => p.memberId == Leader).maxCombo == 451,
                "completed-round maximum combos remain archived after the live match is cleared");
            // A repeated "return" for the already removed map must leave the serialized lobby
            // identical, revision included.
            string returnedSnapshot = JsonUtility.ToJson(model);
            yield return Wait(service.Act(new LobbyAction { kind = "return", mapId = finishedRound.mapId }),
                "repeated native completion is harmless");
            Check(JsonUtility.ToJson(model) == returnedSnapshot,
                "duplicate native completion preserves the next two maps and current revision");
            app.Multi.ReturnToLobby(); yield return null; yield return new WaitForSecondsRealtime(.2f);
            Check(!app.IsMultiplayerRun && !app.Multi.MatchActive && app.ScreenState == GameScreen.Multiplayer &&
                app.Settings.mirror && Mathf.Abs(app.PlaybackSpeed - 1.1f) < .001f && app.PracticeStart == 5,
                "return to lobby clears local gameplay state and restores solo playback speed, practice start and MODS");
            Check(Visible("Lobby map " + queuedNext.id) && !Visible("Lobby map " + finishedRound.mapId),
                "host's actual lobby UI displays the next map after removing the completed banner");
            // The guest uses Leader as its local id, so it is not host. ReceiveSnapshot accepts
            // the host's JSON because its revision is not older than the guest's copy.
            var guestService = new FixtureService(
                guestModel, Leader);
            app.Multi.UseVerificationService(guestService);
            app.Multi.Page = MultiPage.Lobby; app.GoMulti(); yield return null;
            guestService.ReceiveSnapshot(returnedSnapshot); yield return null; yield return null;
            Check(!app.Multi.IsHost && app.Multi.LocalUserId == Leader &&
                    !ReferenceEquals(app.Multi.Lobby, model) &&
                    app.Multi.Lobby.match == null && !app.Multi.Lobby.startRequested &&
                    app.Multi.Lobby.members.All(m => !m.ready) &&
                    app.Multi.Lobby.queue.Select(m => m.id).SequenceEqual(model.queue.Select(m => m.id)),
                "independent guest snapshot receives the same advanced queue and reset readiness");
            Check(Visible("Lobby map " + queuedNext.id) && !Visible("Lobby map " + finishedRound.mapId) &&
                    MatchRules.ValidSnapshot(app.Multi.Lobby),
                "guest's actual lobby UI removes the played map after serialized host synchronization");
            // The host service is reinstalled and notified before leaving, so Leave closes the
            // main lobby.
            app.Multi.UseVerificationService(service); service.Notify();
            app.GoMulti(); yield return null;
            yield return Wait(app.Multi.Leave(), "isolated fixture leaves its lobby");

            var loadingModel = Model(3);
            loadingModel.queue = new System.Collections.Generic.List<RoomMap> { preparation.Result };
            loadingModel.queue[0].id = "loading-cancel-map";
            var loadingService = new FixtureService(loadingModel, Self);
            app.Multi.UseVerificationService(loadingService);
            app.Multi.Page = MultiPage.Lobby; app.GoMulti();
            // Old solo score values and Busy are set before the start, so the match stays in
            // preparation. Nothing from the solo run may be published while waiting.
            app.Score = 123456; app.Combo = 77; app.Accuracy = 52; app.Busy = true;
            yield return Wait(app.Multi.StartLobby(), "new match enters controlled preparation wait");
            Check(app.IsMultiplayerRun && !app.MultiplayerRunStarted && loadingService.published == 0,
                "preparation waiting does not publish score values from a previous solo run");
            var pendingLoadingRound = loadingModel.match;
            // Moving the start 60 s ahead keeps the round in its countdown. Returning then
            // publishes only a finished zero row with accuracy 100, and the host's return keeps
            // the unplayed map.
            pendingLoadingRound.startUtcMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + 60000;
            app.Multi.ReturnToLobby(); yield return null;
            Check(loadingService.lastPublished != null && loadingService.lastPublished.finished &&
                loadingService.lastPublished.score == 0 && loadingService.lastPublished.combo == 0 &&
                loadingService.lastPublished.accuracy == 100 && !app.IsMultiplayerRun &&
                !app.MultiplayerRunStarted,
                "cancelling preparation publishes only a zero-score finished row and clears loading");
            yield return Wait(loadingService.Act(new LobbyAction { kind = "return",
                    mapId = pendingLoadingRound.mapId }),
                "native host cancels the unstarted countdown");
            Check(loadingModel.match == null && !loadingModel.startRequested &&
                loadingModel.queue.Count == 1 &&
                loadingModel.queue[0].id == pendingLoadingRound.mapId &&
                loadingModel.members.All(m => !m.ready),
                "native pre-start cancellation retains the unplayed map for the next attempt");
            yield return Wait(app.Multi.Leave(), "preparation fixture lobby cleanup");

            // Model(2) has no automatic spectator, so Self is set to spectate and Leader is the
            // only competitor. Removing Leader leaves zero player rows, and the app must return to
            // the lobby within 6 s without publishing.
            var spectatorModel = Model(2);
            spectatorModel.members[0].spectating = true;
            spectatorModel.queue = new System.Collections.Generic.List<RoomMap> { preparation.Result };
            spectatorModel.queue[0].id = "spectator-exit-map";
            var spectatorService = new FixtureService(spectatorModel, Self);
            app.Multi.UseVerificationService(spectatorService);
            app.Multi.Page = MultiPage.Lobby; app.GoMulti();
            yield return Wait(app.Multi.StartLobby(), "spectator host starts a round for the one competitor");
            spectatorModel.members.RemoveAll(m => m.id == Leader);
            MatchRules.ReconcilePlayers(spectatorModel); spectatorService.Notify();
            Check(spectatorModel.match != null && spectatorModel.match.players.Count == 0,
                "leaving final competitor removes the only ranked row");
            deadline = Time.realtimeSinceStartup + 6;
            while (spectatorModel.match != null && Time.realtimeSinceStartup < deadline) yield return null;
            Check(spectatorModel.match == null && !spectatorModel.startRequested && !app.IsMultiplayerRun &&
                spectatorService.published == 0,
                "spectator host returns an empty competitor round to the lobby without publishing a playing score");
            yield return Wait(app.Multi.Leave(), "spectator fixture lobby cleanup");

            // Solo play must show no rank HUD, and its pause must stop music and freeze SongTime,
            // unlike the multiplayer pause.
            app.GoLibrary(); yield return null; app.StartRun();
            yield return new WaitForSecondsRealtime(.4f);
            Check(app.Running && !app.IsMultiplayerRun && !Visible("Match leaderboard"),
                "ordinary solo gameplay never displays multiplayer rank banners");
            app.Pause(); float soloFrozen = app.SongTime; yield return new WaitForSecondsRealtime(.35f);
            Check(app.ScreenState == GameScreen.Paused && !app.GameplayAdvancing && !app.Music.isPlaying &&
                Mathf.Abs(app.SongTime - soloFrozen) < .001f,
                "solo pause still freezes its audio and chart timeline");
            // A fresh three-member match starts, pauses, then moves anchorTime to 2 s past
            // PlaybackEnd and dspAnchor to now. The song end is thereby reached while paused.
            // Results and a finished publish must follow within 3 s with no new note objects.
            app.Resume(); app.Finish(false);
            var pausedEndModel = Model(3);
            pausedEndModel.queue = new System.Collections.Generic.List<RoomMap> { preparation.Result };
            pausedEndModel.queue[0].id = "paused-end-map";
            var pausedEndService = new FixtureService(pausedEndModel, Self);
            app.Multi.UseVerificationService(pausedEndService);
            app.Multi.Page = MultiPage.Lobby; app.GoMulti();
            yield return Wait(app.Multi.StartLobby(), "end-of-song pause fixture starts the actual demo");
            deadline = Time.realtimeSinceStartup + 90;
            while (!app.Running && Time.realtimeSinceStartup < deadline) yield return null;
            Check(app.Running && app.IsMultiplayerRun && !app.MultiplayerSpectating,
                "paused end fixture enters non-spectator multiplayer gameplay");
            if (app.Running)
            {
                app.Pause();
                int activeNotesWhilePaused = app.Stage.GetComponentsInChildren<Transform>(true)
                    .Count(t => t.name == "Slash node");
                Set("anchorTime", app.PlaybackEnd + 2); Set("dspAnchor", AudioSettings.dspTime);
                deadline = Time.realtimeSinceStartup + 3;
                while (app.ScreenState == GameScreen.Paused && Time.realtimeSinceStartup < deadline)
                    yield return null;
                Check(app.ScreenState == GameScreen.Results && !app.Running &&
                    pausedEndModel.match.players.Single(p => p.memberId == Self).finished &&
                    pausedEndService.lastPublished != null && pausedEndService.lastPublished.finished,
                    "a multiplayer client reaches the continuing DSP song end while its menu is open and publishes its final score without Resume");
                Check(app.Stage.GetComponentsInChildren<Transform>(true)
                        .Count(t => t.name == "Slash node") == activeNotesWhilePaused &&
                    ((System.Collections.Generic.List<HopSlashApp.LiveNote>)Read("active")).Count == 0 &&
                    !Visible("Match leaderboard"),
                    "end-of-song pause cleanup does not instantiate an expired note backlog");
                app.Multi.ReturnToLobby();
            }
            yield return Wait(app.Multi.Leave(), "end-of-song pause fixture lobby cleanup");
            // Added directly without a PASS or FAIL prefix, so it is written on the next report
            // flush but never marks the run failed.
            checks.Add("SCOPE Real First Light rendering and game/controller events; synthetic peer identities and injected QA scores; an independent guest fixture receives the serialized host queue snapshot. No real EOS connection or independent second-PC delivery is claimed.");
            Finish();
        }
    }
}
