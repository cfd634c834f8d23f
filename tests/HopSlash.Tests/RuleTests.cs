/*
 * Checks the game's scoring, mod, chart, practice-range, lobby and match rules by calling their
 * classes directly, with no game or Player running. Each test builds plain objects, calls the
 * static rule methods (or one RunScoring instance), and asserts on what comes back or on the
 * objects the rules changed. The lobby tests share two helpers: a fresh two-member room owned by
 * "host", and a small map to queue.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HopSlash;
using Xunit;

namespace HopSlash.Tests
{
    // The rules that scoring, mods, practice and online rooms rest on, through the game's own classes.
    public class RuleTests
    {
        [Fact]
        public void FullComboScoreAddsStreakBonusAndInvalidMultiplierScoresNothing()
        {
            // 5 notes at difficulty 0: 5 * 500 plus bonus 500 * 1 * 1 * (1 + 2 + 3) / 25.
            Assert.Equal(2620, RunScoring.FullComboScore(5));
            Assert.Equal(0, RunScoring.FullComboScore(5, 0, float.NaN));
            var scoring = new RunScoring(2);
            scoring.Hit(100, 1); scoring.Hit(50, 2); scoring.Hit(100, 3);
            Assert.Equal(600, scoring.Score);
        }

        [Fact]
        public void ModsResolveConflictsAndAutoPlayScoresZero()
        {
            // Two conflicting pairs go in (Nightcore with HalfTime, NoFail with Hardcore). In each
            // pair Normalize keeps the first and drops the second.
            Assert.Equal(PlayMods.Nightcore | PlayMods.NoFail,
                ModRules.Normalize(PlayMods.Nightcore | PlayMods.HalfTime | PlayMods.NoFail | PlayMods.Hardcore));
            Assert.Equal(0f, ModRules.Multiplier(PlayMods.AutoPlay | PlayMods.Hidden));
            Assert.Equal(1f, ModRules.Multiplier(PlayMods.NoFail | PlayMods.Hidden), 3);
            // With the same conflicting pair, the speed is Nightcore's 1.25 alone, matching the
            // mod that Normalize keeps.
            Assert.Equal(1.25f, ModRules.Speed(PlayMods.Nightcore | PlayMods.HalfTime));
            var settings = new GameSettings { noFail = true };
            // Toggling Hardcore on clears noFail, the same conflict that Normalize resolves.
            ModRules.Toggle(settings, PlayMods.Hardcore);
            Assert.True(settings.hardcore);
            Assert.False(settings.noFail);
        }

        [Fact]
        public void MirrorCopiesTheChartAndFlipsDirections()
        {
            var source = new List<SlashNote> { new SlashNote { x = 1.5f, swingDirection = 1, direction = 0 } };
            var mirrored = ModRules.Chart(source, PlayMods.Mirror);
            // With no mods, the caller gets the very same list back. With Mirror, it gets a new
            // list, and the check on the source below shows the source is left unchanged.
            Assert.Same(source, ModRules.Chart(source, PlayMods.None));
            Assert.Equal(-1.5f, mirrored[0].x);
            // A swing direction of 1 becomes 3, and a direction of 0 becomes 4.
            Assert.Equal(3, mirrored[0].swingDirection);
            Assert.Equal(4, mirrored[0].direction);
            Assert.Equal(1.5f, source[0].x);
        }

        [Fact]
        public void PracticeRangeKeepsAtLeastOneSecondInsideTheClip()
        {
            // In a 10 s clip with start 9.8 and end 3, end is moved to the clip's end, 10, and
            // start is pulled back to 9 to keep one second between them.
            float start = 9.8f, end = 3;
            PracticeRange.Clamp(10, ref start, ref end);
            Assert.Equal(9f, start, 3);
            Assert.Equal(10f, end, 3);
            // With start 2 and end 0, end again lands on the clip's end, 10.
            start = 2; end = 0;
            PracticeRange.Clamp(10, ref start, ref end);
            Assert.Equal(10f, end);
        }

        /// <summary>
        /// The owner id matches the first member's id, so "host" is the room owner and "guest" is
        /// not.
        /// </summary>
        static LobbySnapshot Lobby(RoomStartMode mode = RoomStartMode.HostOnly) => new LobbySnapshot
        {
            roomId = "room", ownerId = "host", name = "部屋", startMode = mode,
            members = { new LobbyMember { id = "host", name = "Host" }, new LobbyMember { id = "guest", name = "Guest" } }
        };

        static RoomMap Map() => new RoomMap { title = "Song", difficulty = 1, difficultyMask = 3, packageBytes = 10, duration = 60 };

        [Fact]
        public void OnlyTheHostChangesRoomSettingsAndALimitBelowTheHeadCountIsRefused()
        {
            var lobby = Lobby();
            // Surrounding spaces in the name are trimmed. One accepted update raises the revision
            // from 0 to 1.
            var update = new LobbySettingsUpdate { name = " 新しい部屋 ", playerLimit = 4, startMode = RoomStartMode.ReadyCheck };
            Assert.Throws<InvalidOperationException>(() => LobbyRules.ApplySettings(lobby, "guest", update));
            LobbyRules.ApplySettings(lobby, "host", update);
            Assert.Equal("新しい部屋", lobby.name);
            Assert.Equal(1, lobby.revision);
            // A player limit of 1 is below the two members already in the room, so it is refused.
            var tooSmall = new LobbySettingsUpdate { name = "x", playerLimit = 1 };
            Assert.Throws<InvalidOperationException>(() => LobbyRules.ApplySettings(lobby, "host", tooSmall));
            // The host cannot kick itself.
            Assert.Throws<InvalidOperationException>(() => LobbyRules.ValidateKick(lobby, "host", "host"));
        }

        [Fact]
        public void QueueChatAndAllReadyStartFollowTheLobbyRules()
        {
            var lobby = Lobby(RoomStartMode.AllReady);
            LobbyRules.Apply(lobby, "guest", new LobbyAction { kind = "add", map = Map() });
            RoomMap queued = lobby.queue.Single();
            Assert.Equal("guest", queued.addedById);
            Assert.Throws<InvalidOperationException>(() => LobbyRules.Apply(lobby, "host", new LobbyAction { kind = "skip" }));
            // The guest who queued the map still cannot change its difficulty.
            Assert.Throws<InvalidOperationException>(() =>
                LobbyRules.Apply(lobby, "guest", new LobbyAction { kind = "edit", mapId = queued.id, difficulty = 2 }));
            // MaxChat + 5 messages are sent, but only the last MaxChat are kept, each trimmed of
            // surrounding spaces.
            for (int i = 0; i < LobbyRules.MaxChat + 5; i++)
                LobbyRules.Apply(lobby, "host", new LobbyAction { kind = "chat", text = "  hi " + i + " " });
            Assert.Equal(LobbyRules.MaxChat, lobby.chat.Count);
            Assert.Equal("hi " + (LobbyRules.MaxChat + 4), lobby.chat.Last().text);
            // A message of 281 characters is refused.
            Assert.Throws<InvalidOperationException>(() => LobbyRules.Apply(lobby, "host", new LobbyAction { kind = "chat", text = new string('a', 281) }));
            // In AllReady mode, the host being ready alone starts nothing. Once the guest is ready
            // too, a match begins on the queued map.
            LobbyRules.Apply(lobby, "host", new LobbyAction { kind = "status", ready = true });
            Assert.Null(lobby.match);
            LobbyRules.Apply(lobby, "guest", new LobbyAction { kind = "status", ready = true, spectating = false });
            Assert.NotNull(lobby.match);
            Assert.Equal(queued.id, lobby.match.mapId);
            Assert.True(MatchRules.ValidSnapshot(lobby));
        }

        [Fact]
        public void ScoresAreValidatedAndRelayedOnlyForTheCurrentRound()
        {
            // A failed score is invalid, and so is one whose combo exceeds its maxCombo.
            Assert.False(MatchRules.ValidScore(new MatchPlayerScore { memberId = "a", failed = true }));
            Assert.False(MatchRules.ValidScore(new MatchPlayerScore { memberId = "a", combo = 5, maxCombo = 4 }));
            var lobby = Lobby();
            lobby.queue.Add(new RoomMap { id = "map", title = "Song" });
            var match = MatchRules.BeginRound(lobby);
            var row = new MatchPlayerScore { memberId = "guest", score = 1000, combo = 2, maxCombo = 2, sequence = 1 };
            // A row relayed under any round id other than the current match's is rejected.
            Assert.False(MatchRules.TryApplyRelay(lobby, "other-round", row));
            Assert.True(MatchRules.TryApplyRelay(lobby, match.roundId, row));
            Assert.Equal("guest", MatchRules.RankedPlayers(lobby).First().memberId);
        }
    }
}
