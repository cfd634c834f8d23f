/*
 * Registers named lobby and chart rule checks: each Case body builds its own state, usually a
 * fresh snapshot from Model() and Map(), drives LobbyRules, MatchRules, ModRules or SongEntry
 * directly, and asserts with Require or Reject, which can also demand a message fragment. Many
 * cases check that a rejected action leaves revision, queue and readiness untouched, so a rule
 * must finish validating before it mutates anything. Several cases send the snapshot through
 * JsonUtility.ToJson and MatchRules.DecodeSnapshot to prove that the host's state and a peer's
 * decoded copy agree. The late-join cases are generated in a loop, once per ending and start mode.
 */
using System;
using System.Linq;
using UnityEngine;

namespace HopSlash
{
	public sealed partial class LobbyVerification : MonoBehaviour
	{
		private void Rules()
		{
			// Pins the difficulty table so HELL is appended at index 7 while indices 0 to 6 keep
			// their names, order and health tuning.
			Case("HELL is the eighth difficulty without renumbering the original seven", delegate
			{
				Require(ChartGenerator.MaxDifficulty == 7, "eighth difficulty contract incorrect");
				Require(ChartGenerator.Names.SequenceEqual(new[] {
					"BREEZE", "FLOW", "SURGE", "EXPERT", "ECLIPSE", "NOVA", "ZENITH", "HELL" }) &&
					ChartGenerator.Windows.Length == 8, "original difficulty order changed");
				Require(GameUI.DifficultyColors.Length == 8 &&
					GameUI.DifficultyColors[7] != GameUI.DifficultyColors[6],
					"HELL does not have a distinct UI colour");
				// The seven original tiers must still equal the linear curves within 1e-6. For
				// example, d = 3 gives damage Lerp(.085, .18, .5) = .1325 and recovery Lerp(.035,
				// .018, .5) = .0265. HELL only has to be strictly harsher than ZENITH, with more
				// damage and less recovery.
				Require(Enumerable.Range(0, 7).All(d =>
					Mathf.Abs(ModRules.Damage(d, PlayMods.None) - Mathf.Lerp(.085f, .18f, d / 6f)) < .000001f &&
					Mathf.Abs(ModRules.Recovery(d, PlayMods.None) - Mathf.Lerp(.035f, .018f, d / 6f)) < .000001f) &&
					ModRules.Damage(7, PlayMods.None) > ModRules.Damage(6, PlayMods.None) &&
					ModRules.Recovery(7, PlayMods.None) < ModRules.Recovery(6, PlayMods.None),
					"existing health tuning changed or HELL tuning not applied");
			});
			Case("old local difficulty selections migrate once and preserve old score keys", delegate
			{
				// Mask 127 sets bits 0 to 6, the seven original difficulties. After migration the
				// expected mask is 255, which adds bit 7 for HELL.
				SongEntry s = new SongEntry { id = "legacy-migration", difficultyMask = 127, mapRevision = 1 };
				GameSettings g = new GameSettings();
				// Score keys are captured before migrating so the comparison below proves that
				// adding HELL does not rename any stored record.
				string[] before = Enumerable.Range(0, 7)
					.Select(d => s.RecordKey(d, g, 1)).ToArray();
				Require(s.MigrateDifficulties() && s.difficultyMask == 255 && s.HasDifficulty(7),
					"old local map did not gain HELL");
				Require(before.SequenceEqual(Enumerable.Range(0, 7)
					.Select(d => s.RecordKey(d, g, 1))),
					"an existing score key changed");
				// Clearing bit 7 after a migration stands for the player deselecting HELL. The
				// second MigrateDifficulties call must return false and leave the bit clear.
				s.difficultyMask &= 127; // explicit individual deselection
				Require(!s.MigrateDifficulties() && !s.HasDifficulty(7),
					"manually deselected HELL was enabled again");
				// A map whose generationProfile carries the lobby package prefix and a
				// 64-character value still reports success from MigrateDifficulties, but its mask
				// must stay at 127.
				SongEntry managed = new SongEntry {
					difficultyMask = 127, mapRevision = 1,
					generationProfile = "lobby-package-v1:" + new string('a', 64)
				};
				Require(managed.MigrateDifficulties() &&
					managed.difficultyMask == 127 && !managed.HasDifficulty(7),
					"migration changed a shared author's difficulty set");
			});
			Case("lobby accepts and edits HELL only when its chart bit is enabled", delegate
			{
				// ValidateMap accepts HELL only when bit 7 is set. The same map is then rejected
				// with mask 127, and also with difficulty 8, which is past MaxDifficulty.
				RoomMap map = Map(); map.difficultyMask = 255; map.difficulty = ModRules.HellDifficulty;
				LobbyRules.ValidateMap(map);
				LobbySnapshot model = Model(); model.queue[0].difficultyMask = 255;
				LobbyRules.Apply(model, "host", new LobbyAction {
					kind = "edit", mapId = model.queue[0].id, difficulty = ModRules.HellDifficulty
				});
				Require(model.queue[0].difficulty == ModRules.HellDifficulty,
					"HELL edit did not select index seven");
				map.difficultyMask = 127; // HELL exists but was explicitly deselected
				Reject(() => { LobbyRules.ValidateMap(map); });
				map.difficultyMask = 255; map.difficulty = 8;
				Reject(() => { LobbyRules.ValidateMap(map); });
			});
			// The host stays at the front and the rest sort by kana. For example, あお comes before
			// あか because お precedes か, and the fixture's own members interleave with the added
			// ones.
			Case("host stays first and Japanese member names use あいうえお order", delegate
			{
				LobbySnapshot l = Model();
				l.members.Add(new LobbyMember { id = "aa", name = "あか" });
				l.members.Add(new LobbyMember { id = "u", name = "うた" });
				l.members.Add(new LobbyMember { id = "e", name = "えこ" });
				// The failure message includes the actual order, which makes a mismatch easy to
				// diagnose.
				Require(l.SortedMembers.Select(m => m.name).SequenceEqual(
					new[] { "ほすと", "あお", "あか", "いろ", "うた", "えこ" }),
					"wrong participant order: " + string.Join(", ",
					l.SortedMembers.Select(m => m.name).ToArray()));
			});
			// A sender who is not in the member list is rejected before any effect, so the chat
			// stays empty and the revision stays at 0.
			Case("unverified sender cannot mutate the lobby", delegate
			{
				LobbySnapshot l = Model();
				Reject(() => {
					LobbyRules.Apply(l, "outsider", new LobbyAction { kind = "chat", text = "hello" });
				});
				Require(l.chat.Count == 0 && l.revision == 0, "rejected action mutated lobby");
			});
			Case("closed lobby rejects all member actions", delegate
			{
				LobbySnapshot l = Model(); l.closed = true;
				Reject(() => {
					LobbyRules.Apply(l, "host", new LobbyAction { kind = "add", map = Map() });
				});
			});
			// Members are marked ready first to show that adding a map does not reset manual
			// readiness.
			Case("member adds map with server-assigned identity and preserves manual readiness", delegate
			{
				LobbySnapshot l = Model();
				foreach (LobbyMember m in l.members) m.ready = true;
				// The forged adder fields and a local artwork path stand for untrusted wire data
				// that the host must overwrite or drop.
				RoomMap incoming = Map(); incoming.addedById = "forged"; incoming.addedByName = "forged";
				incoming.artworkPath = "C:/private/avatar.png";
				LobbyRules.Apply(l, "member", new LobbyAction { kind = "add", map = incoming });
				// The title of the incoming object is changed after Apply. The queued row must
				// keep its own title and get a new id, which shows the queue stores a separate
				// copy.
				RoomMap added = l.queue.Last(); incoming.title = "changed";
				Require(added.addedById == "member" && added.addedByName == "あお" &&
					added.artworkPath == null && added.id != incoming.id && added.title != "changed",
					"untrusted identity or reference retained");
				// Exactly one accepted action gives revision 1.
				Require(l.members.All(m => m.ready) && l.revision == 1, "manual readiness or revision incorrect");
			});
			Case("map queue accepts 32 entries and rejects the 33rd", delegate
			{
				LobbySnapshot l = Model();
				// The fixture already holds one map, so this loop brings the queue to exactly
				// MaxMaps before the extra add is rejected.
				for (int i = 1; i < LobbyRules.MaxMaps; i++)
					LobbyRules.Apply(l, "host", new LobbyAction { kind = "add", map = Map() });
				// The extra add must throw, and the count then proves nothing was appended.
				Reject(() => { LobbyRules.Apply(l, "host", new LobbyAction { kind = "add", map = Map() }); });
				Require(l.queue.Count == LobbyRules.MaxMaps, "queue limit broken");
			});
			Case("adding a map normalizes wire flags on the host while preserving combined AUTO modifiers", delegate
			{
				LobbySnapshot l = Model();
				RoomMap add = Map();
				// Casting -1 sets every bit. The expected set shows what survives normalization:
				// Fixed, HalfTime, Hardcore and any unknown bits are absent, while AutoPlay keeps
				// NoFail, FreeCut, Nightcore, Mirror and Hidden.
				add.mods = (PlayMods)(-1); // FreeCut + Fixed + conflicting bits + AUTO combination
				LobbyRules.Apply(l, "member", new LobbyAction { kind = "add", map = add });
				// Decoding the host's JSON as a guest would, and normalizing again, must give the
				// same flags, so normalizing is stable on both sides.
				LobbySnapshot guest = MatchRules.DecodeSnapshot(JsonUtility.ToJson(l));
				PlayMods expected = PlayMods.NoFail | PlayMods.FreeCut |
					PlayMods.Nightcore | PlayMods.Mirror | PlayMods.AutoPlay | PlayMods.Hidden;
				Require(l.queue.Last().mods == expected && guest.queue.Last().mods == expected &&
					ModRules.Normalize(guest.queue.Last().mods) == expected,
					"host and peer disagree on AUTO combinations, exclusive flags or unknown bits");
				// Confirmation must replace only the queued wire state, not mutate the caller's
				// destroyable catalogue row or reorder unrelated maps.
				Require((int)add.mods == -1 && l.queue.Last().addedById == "member" &&
					l.queue[0].mods == PlayMods.None,
					"normalizing the queued clone changed the source, owner or existing map");
			});
			Case("only NEXT MAP adder can skip even when another member is host", delegate
			{
				// The queued map is reassigned to "member", so the host is refused even though it
				// hosts the lobby. Skip permission follows the map's adder.
				LobbySnapshot l = Model(); l.queue[0].addedById = "member";
				Reject(() => { LobbyRules.Apply(l, "host", new LobbyAction { kind = "skip" }); }, "マップを追加した人のみ");
				Require(l.queue.Count == 1, "unauthorized skip mutated queue");
				LobbyRules.Apply(l, "member", new LobbyAction { kind = "skip" });
				Require(l.queue.Count == 0, "adder cannot skip own map");
			});
			Case("skip without map identity removes the next map and preserves following order", delegate
			{
				LobbySnapshot l = Model();
				LobbyRules.Apply(l, "other", new LobbyAction { kind = "add", map = Map("second") });
				// `first` holds the id of queue[1], the map "other" added. A skip with no mapId
				// removes queue[0], so only that row may remain.
				string first = l.queue[1].id; LobbyRules.Apply(l, "host", new LobbyAction { kind = "skip" });
				Require(l.queue.Single().id == first, "wrong map was skipped");
			});
			Case("skip by identity removes the selected own map instead of UP NEXT", delegate
			{
				LobbySnapshot l = Model();
				LobbyRules.Apply(l, "other", new LobbyAction { kind = "add", map = Map("second") });
				// Despite the names, the skip targets `keep`, the map "other" added, and `remove`
				// is the row that must remain.
				string remove = l.queue[0].id, keep = l.queue[1].id;
				// Host may not impersonate the queue adder or skip UP NEXT instead.
				Reject(() => { LobbyRules.Apply(l, "host", new LobbyAction { kind = "skip", mapId = keep }); }, "マップを追加した人のみ");
				LobbyRules.Apply(l, "other", new LobbyAction { kind = "skip", mapId = keep });
				Require(l.queue.Single().id == remove, "selected-map skip removed the wrong row");
				// A second skip of the same id finds no row and reports a missing map instead of
				// removing something else.
				Reject(() => { LobbyRules.Apply(l, "other", new LobbyAction { kind = "skip", mapId = keep }); }, "マップがありません");
			});
			Case("host settings update changes public fields, preserves manual readiness and never carries the password", delegate
			{
				LobbySnapshot l = Model();
				foreach (LobbyMember m in l.members) m.ready = true;
				// The padded name checks trimming. Setting a password must set `locked` while the
				// readiness flags and a single revision step stay as expected.
				LobbyRules.ApplySettings(l, "host", new LobbySettingsUpdate {
					name = "  更新ロビー  ", playerLimit = 8, startMode = RoomStartMode.ReadyCheck,
					changePassword = true, password = "fixturesecret7"
				});
				Require(l.name == "更新ロビー" && l.playerLimit == 8 && l.locked &&
					l.startMode == RoomStartMode.ReadyCheck && l.members.All(m => m.ready) &&
					l.revision == 1, "public settings or manual readiness failed to update");
				// The serialized snapshot is searched for the password text, so the shared state
				// may carry only the `locked` flag.
				Require(JsonUtility.ToJson(l).IndexOf("fixturesecret7", StringComparison.Ordinal) < 0,
					"password entered the shared snapshot");

				// changePassword = false must leave the existing lock in place. A later
				// changePassword = true with an empty password clears it.
				LobbyRules.ApplySettings(l, "host", new LobbySettingsUpdate {
					name = l.name, playerLimit = 0, startMode = RoomStartMode.HostOnly,
					changePassword = false
				});
				Require(l.locked, "preserving password unlocked room");
				LobbyRules.ApplySettings(l, "host", new LobbySettingsUpdate {
					name = l.name, playerLimit = 0, startMode = RoomStartMode.HostOnly,
					changePassword = true, password = ""
				});
				Require(!l.locked, "password removal left room locked");
			});
			Case("settings reject nonhost, active play, invalid text and shrinking below participants", delegate
			{
				// One update object is reused, and each step fixes the previous failure so the
				// next check is the one that fires.
				LobbySnapshot l = Model(); LobbySettingsUpdate bad = new LobbySettingsUpdate { name = "settings", playerLimit = 8 };
				Reject(() => { LobbyRules.ApplySettings(l, "member", bad); }, "ホストのみ");
				// A limit of 2 is below the fixture's three current members.
				bad.playerLimit = 2;
				Reject(() => { LobbyRules.ApplySettings(l, "host", bad); }, "参加者の人数");
				// "ABC" is rejected for the password, while "abc" gets past that check and fails
				// only because a start is pending.
				bad.playerLimit = 8; bad.changePassword = true; bad.password = "ABC";
				Reject(() => { LobbyRules.ApplySettings(l, "host", bad); }, "パスワード");
				bad.password = "abc"; l.startRequested = true;
				Reject(() => { LobbyRules.ApplySettings(l, "host", bad); }, "プレイ中");
				// After four rejections the name and revision 0 show that nothing was partly
				// applied.
				Require(l.name != "settings" && l.revision == 0, "rejected settings changed the lobby");
			});
			Case("map adder can edit an available queued difficulty and normalized MODS", delegate
			{
				LobbySnapshot l = Model();
				// The host added the fixture's map, so it may edit it. Difficulty 4 is in its
				// mask, and NoFail with AUTO stays combined.
				LobbyRules.Apply(l, "host", new LobbyAction {
					kind = "edit", mapId = l.queue[0].id, difficulty = 4,
					mods = PlayMods.NoFail | PlayMods.Mirror | PlayMods.AutoPlay // NoFail + AUTO are combinable
				});
				Require(l.queue[0].difficulty == 4 &&
					l.queue[0].mods == (PlayMods.NoFail | PlayMods.Mirror | PlayMods.AutoPlay),
					"difficulty or combined AUTO MODS did not normalize");
			});
			Case("combined AUTO modifiers survive queue edit and network snapshot JSON without changing participation", delegate
			{
				// Both speed modifiers are tried so that each survives alongside AUTO and
				// Hardcore.
				foreach (PlayMods modifierSet in new[] {
					PlayMods.Nightcore, PlayMods.HalfTime
				})
				{
					// "member" is ready and "other" is spectating. These flags must pass through
					// the edit and the wire round trip unchanged.
					LobbySnapshot l = Model(); l.members[1].ready = true; l.members[2].spectating = true;
					PlayMods expected = PlayMods.FreeCut | PlayMods.Mirror | PlayMods.AutoPlay |
						PlayMods.Hidden | modifierSet | PlayMods.Hardcore;
					LobbyRules.Apply(l, "host", new LobbyAction {
						kind = "edit", mapId = l.queue[0].id, difficulty = 4, mods = expected
					});
					LobbySnapshot wire = MatchRules.DecodeSnapshot(JsonUtility.ToJson(l));
					// With AutoPlay in the set, Multiplier must be 0 after decoding, and
					// normalizing the decoded flags must change nothing.
					Require(wire.queue[0].mods == expected &&
						ModRules.Normalize(wire.queue[0].mods) == expected &&
						ModRules.Multiplier(wire.queue[0].mods) == 0,
						"wire normalization lost AUTO's selected modifiers");
					Require(wire.members[1].ready && !wire.members[1].spectating && wire.members[2].spectating,
						"AUTO queue edit changed readiness or observer status");
					// The round's players must be exactly host and member. Only the spectating
					// flag excludes someone; the host is not ready here and still plays.
					MatchRules.BeginRound(wire);
					Require(MatchRules.ValidSnapshot(wire) &&
						wire.match.players.Select(player => player.memberId).SequenceEqual(
							new[] { "host", "member" }),
						"AUTO modified the existing spectator eligibility rule");
				}
			});
			Case("add, chart or MODS edit and selected SKIP never override another member's status", delegate
			{
				LobbySnapshot l = Model();
				LobbyRules.Apply(l, "member", new LobbyAction { kind = "status", ready = true });
				LobbyRules.Apply(l, "other", new LobbyAction { kind = "status", spectating = true });
				// Status flags are captured after the manual status actions and compared after
				// each queue mutation below.
				bool[] ready = l.members.Select(m => m.ready).ToArray();
				bool[] spectating = l.members.Select(m => m.spectating).ToArray();
				LobbyRules.Apply(l, "host", new LobbyAction { kind = "add", map = Map("extra") });
				LobbyRules.Apply(l, "host", new LobbyAction {
					kind = "edit", mapId = l.queue[0].id, difficulty = 4, mods = PlayMods.Mirror
				});
				// This skip names the extra map, the last row, so the edited fixture map remains
				// at the head until the unnamed skip that follows.
				LobbyRules.Apply(l, "host", new LobbyAction { kind = "skip", mapId = l.queue.Last().id });
				Require(l.members.Select(m => m.ready).SequenceEqual(ready) &&
					l.members.Select(m => m.spectating).SequenceEqual(spectating),
					"queue edits changed manual status");
				LobbyRules.Apply(l, "host", new LobbyAction { kind = "skip" });
				// Emptying the queue keeps readiness, and the member must still be able to clear
				// it by hand afterwards.
				Require(l.queue.Count == 0 && l.members[1].ready,
					"empty queue cleared readiness");
				LobbyRules.Apply(l, "member", new LobbyAction { kind = "status", ready = false });
				Require(!l.members[1].ready,
					"member could not manually unready after the last map was removed");
			});
			Case("preserved readiness still uses an active round and map preparation barrier", delegate
			{
				// In AllReady mode with an empty queue, everyone marking ready must not start a
				// round.
				LobbySnapshot l = Model(RoomStartMode.AllReady);
				l.queue.Clear();
				foreach (LobbyMember m in l.members.ToArray())
					LobbyRules.Apply(l, m.id, new LobbyAction { kind = "status", ready = true });
				Require(l.AllReady && !l.startRequested && l.match == null,
					"ready empty queue started a round");
				// The first add then triggers the normal start: a match is created and
				// startRequested is set.
				LobbyRules.Apply(l, "host", new LobbyAction { kind = "add", map = Map() });
				Require(l.match != null && l.startRequested && l.AllReady,
					"new map bypassed the usual shared match start");
				// While that start is pending, skip is refused, so the queued map cannot change
				// under the preparing round.
				Reject(() => { LobbyRules.Apply(l, "host", new LobbyAction { kind = "skip" }); });
				Require(l.queue.Count == 1, "pending preparation permitted queue mutation");
			});
			Case("completed local preview consumes its exact identity once and retains the next map and manual status", delegate
			{
				LobbySnapshot l = Model();
				LobbyRules.Apply(l, "other", new LobbyAction {
					kind = "add", map = Map("after-preview")
				});
				// `played` is the head map and `next` is the map "other" added after it.
				string played = l.queue[0].id, next = l.queue[1].id;
				l.members[0].spectating = true; l.members[1].ready = true;
				// Completing a preview is host only and needs an explicit mapId; a missing id
				// fails with the "specify" message.
				Reject(() => LobbyRules.Apply(l, "member", new LobbyAction {
					kind = "complete-preview", mapId = played
				}), "ホストのみ");
				Reject(() => LobbyRules.Apply(l, "host", new LobbyAction {
					kind = "complete-preview"
				}), "指定");
				LobbyRules.Apply(l, "host", new LobbyAction {
					kind = "complete-preview", mapId = played
				});
				// The repeated completion names a map that is no longer queued, so nothing changes
				// and the next map and both statuses survive.
				LobbyRules.Apply(l, "host", new LobbyAction {
					kind = "complete-preview", mapId = played
				}); // stale or duplicate completion is deliberately a no-op
				Require(l.queue.Single().id == next && l.members[1].ready &&
					l.members[0].spectating, "duplicate preview completion removed next map or changed statuses");
				// Once a round is active, completing a preview is refused with the "in play"
				// message and the active map stays queued.
				LobbyRules.Apply(l, "host", new LobbyAction { kind = "start" });
				Reject(() => LobbyRules.Apply(l, "host", new LobbyAction {
					kind = "complete-preview", mapId = next
				}), "プレイ中");
				Require(l.queue.Single().id == next, "active round lost its map");
			});
			Case("host and guests cannot remotely edit someone else's queued map", delegate
			{
				// The host's ready flag is set so the check below can show that a refused edit
				// leaves readiness alone.
				LobbySnapshot l = Model(); l.queue[0].addedById = "member"; l.members[0].ready = true;
				foreach (string sender in new[] { "host", "other" })
					Reject(() => LobbyRules.Apply(l, sender, new LobbyAction {
						kind = "edit", mapId = l.queue[0].id, difficulty = 4, mods = PlayMods.Mirror
					}), "マップを追加した人のみ編集可能");
				// Difficulty 2 and no mods are the fixture's defaults, and revision 0 shows no
				// edit was recorded.
				Require(l.members[0].ready && l.queue[0].difficulty == 2 &&
					l.queue[0].mods == PlayMods.None && l.revision == 0,
					"unauthorized edit changed the queue or readiness");
			});
			Case("editing an unavailable difficulty is rejected without resetting readiness", delegate
			{
				LobbySnapshot l = Model(); l.members[0].ready = true;
				// Difficulty 6 is not enabled in the fixture map's mask, so the edit is refused
				// before readiness or the map change.
				Reject(() => LobbyRules.Apply(l, "host", new LobbyAction { kind = "edit", mapId = l.queue[0].id, difficulty = 6 }));
				Require(l.members[0].ready && l.queue[0].difficulty == 2 && l.revision == 0, "invalid edit mutated state");
			});
			Case("nonexistent queued map edit is rejected", delegate
			{
				Reject(() => LobbyRules.Apply(Model(), "member", new LobbyAction { kind = "edit", mapId = "missing", difficulty = 1 }));
			});
			Case("invalid package metadata cannot enter the queue", delegate
			{
				// Each of the five passes breaks a single field of an otherwise valid map: a
				// path-like hash, a size one byte over the limit, an empty mask, an empty title,
				// or difficulty 6 outside the mask.
				for (int i = 0; i < 5; i++) {
					RoomMap m = Map();
					if (i == 0) m.packageHash = "../bad"; else if (i == 1)
						m.packageBytes = LobbyMapTransfer.MaxPackageBytes + 1;
					else if (i == 2) m.difficultyMask = 0; else if (i == 3) m.title = "";
					else m.difficulty = 6;
					Reject(() => LobbyRules.ValidateMap(m));
				}
			});
			Case("host-only mode starts without participant readiness", delegate
			{
				// In host-only mode, a start succeeds while no member is ready.
				LobbySnapshot l = Model(RoomStartMode.HostOnly);
				LobbyRules.Apply(l, "host", new LobbyAction { kind = "start" });
				Require(l.startRequested, "host start not requested");
			});
			Case("members cannot force host-only start", delegate
			{
				LobbySnapshot l = Model();
				Reject(() => LobbyRules.Apply(l, "member", new LobbyAction { kind = "start" }));
				Require(!l.startRequested, "nonhost start accepted");
			});
			Case("pending start prevents add, skip and edit from racing the selected map", delegate
			{
				// Starting first makes each later add, skip or edit race a pending start. All
				// three must be refused, and the queue and difficulty stay unchanged.
				LobbySnapshot l = Model(); LobbyRules.Apply(l, "host", new LobbyAction { kind = "start" });
				LobbyAction[] actions = {
					new LobbyAction { kind = "add", map = Map() }, new LobbyAction { kind = "skip" },
					new LobbyAction { kind = "edit", mapId = l.queue[0].id, difficulty = 3 }
				};
				foreach (LobbyAction action in actions) Reject(() => LobbyRules.Apply(l, "host", action));
				Require(l.startRequested && l.queue.Count == 1 && l.queue[0].difficulty == 2, "pending map changed");
			});
			Case("ready check blocks host until all playing guests are ready", delegate
			{
				// In ReadyCheck mode the host is blocked until both non-spectating guests are
				// ready, and the host itself never has to be ready.
				LobbySnapshot l = Model(RoomStartMode.ReadyCheck);
				Reject(() => LobbyRules.Apply(l, "host", new LobbyAction { kind = "start" }));
				LobbyRules.Apply(l, "member", new LobbyAction { kind = "status", ready = true });
				Require(!l.CanHostStart, "unready guest ignored");
				LobbyRules.Apply(l, "other", new LobbyAction { kind = "status", ready = true });
				Require(l.CanHostStart && !l.members[0].ready, "host wrongly required ready");
				LobbyRules.Apply(l, "host", new LobbyAction { kind = "start" });
				Require(l.startRequested, "ready host could not start");
			});
			Case("spectators do not block the ready check and cannot be ready", delegate
			{
				LobbySnapshot l = Model(RoomStartMode.ReadyCheck);
				LobbyRules.Apply(l, "member", new LobbyAction { kind = "status", ready = true });
				// A status that asks for both ready and spectating leaves the member not ready,
				// and that spectator no longer blocks CanHostStart.
				LobbyRules.Apply(l, "other", new LobbyAction { kind = "status", ready = true, spectating = true });
				Require(!l.members[2].ready && l.CanHostStart, "spectator blocks start or remains ready");
			});
			Case("all-check auto-starts only when every playing member including host is ready", delegate
			{
				// In AllReady mode the start fires automatically on the last playing member's
				// ready, and here that is the host after "other" turned spectator.
				LobbySnapshot l = Model(RoomStartMode.AllReady);
				LobbyRules.Apply(l, "member", new LobbyAction { kind = "status", ready = true });
				LobbyRules.Apply(l, "other", new LobbyAction { kind = "status", spectating = true });
				Require(!l.startRequested, "started without host ready");
				LobbyRules.Apply(l, "host", new LobbyAction { kind = "status", ready = true });
				Require(l.startRequested, "last active readiness did not auto-start");
			});
			Case("all-check never starts when everyone is spectating", delegate
			{
				LobbySnapshot l = Model(RoomStartMode.AllReady);
				// When every member spectates, AllReady is false, so an all-observer lobby never
				// auto-starts.
				foreach (LobbyMember m in l.members.ToArray()) LobbyRules.Apply(l, m.id, new LobbyAction { kind = "status", spectating = true });
				Require(!l.startRequested && !l.AllReady, "spectator-only lobby started");
			});
			Case("empty queue cannot start in any mode", delegate
			{
				// Every RoomStartMode value is tried. With no queued map, neither a host start nor
				// an automatic start is allowed.
				foreach (RoomStartMode mode in Enum.GetValues(typeof(RoomStartMode))) {
					LobbySnapshot l = Model(mode); l.queue.Clear();
					Require(!l.CanHostStart, "empty queue can host start");
					foreach (LobbyMember m in l.members.ToArray()) LobbyRules.Apply(l, m.id, new LobbyAction { kind = "status", ready = true });
					Require(!l.startRequested, "empty queue auto-started");
				}
			});
			Case("only host can return from pending start and clear all readiness", delegate
			{
				// Return is host only and clears every member's ready flag along with the pending
				// start.
				LobbySnapshot l = Model(); LobbyRules.Apply(l, "host", new LobbyAction { kind = "start" });
				Reject(() => LobbyRules.Apply(l, "member", new LobbyAction { kind = "return" }));
				LobbyRules.Apply(l, "host", new LobbyAction { kind = "return" });
				Require(!l.startRequested && l.members.All(m => !m.ready), "return did not reset start");
			});
			// Three endings times two start modes give six generated cases, and each builds its
			// own lobby from the loop's values.
			string[] endings = { "normal completion", "all players failed", "cancelled preparation" };
			foreach (string ending in endings)
				foreach (RoomStartMode mode in new[] { RoomStartMode.ReadyCheck, RoomStartMode.AllReady })
				Case("late-join current-round observer remains a manual player after " + ending + " / " + mode, delegate
				{
					LobbySnapshot l = Model(mode);
					// A second owned map is queued so the test can tell whether cleanup consumed
					// zero maps or one.
					l.queue.Add(OwnedMap()); l.queue[1].id = "following-map";
					LobbyMember manual = l.members.Single(m => m.id == "other");
					manual.spectating = true;
					// "member" is removed before BeginRound so the round is created without them,
					// and they rejoin afterwards as a late join.
					l.members.RemoveAll(m => m.id == "member");
					MatchRules.BeginRound(l);
					MatchSnapshot match = l.match;
					// For an id not in the lobby, MemberForRoster builds a new member who is
					// neither spectating nor ready, who may watch but is not a round player.
					LobbyMember lateJoin = EosRoomService.MemberForRoster(l, "member");
					lateJoin.name = "途中参加";
					l.members.Add(lateJoin);
					Require(!lateJoin.spectating && !lateJoin.ready &&
						!match.players.Any(p => p.memberId == lateJoin.id) &&
						MatchRules.CanWatch(l, lateJoin.id),
						"late join changed the manual checkbox or entered an already-running round");
					// For ids already present, MemberForRoster must return the same instances, so
					// a roster refresh keeps the manual flags.
					Require(ReferenceEquals(EosRoomService.MemberForRoster(l, lateJoin.id), lateJoin) &&
						ReferenceEquals(EosRoomService.MemberForRoster(l, manual.id), manual),
						"roster refresh discarded an existing member's manual choice");
					// Cancelled preparation means preparing with no start time. The other endings
					// put the start one second in the past and mark every player finished, failed
					// only when every player failed.
					if (ending == "cancelled preparation") {
						match.preparing = true; match.startUtcMs = 0;
					} else {
						match.startUtcMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - 1000;
						foreach (MatchPlayerScore result in match.players) {
							result.finished = true;
							result.failed = ending == "all players failed"; result.sequence = 1;
						}
					}
					// `l` is replaced by the decoded copy, so the member references are fetched
					// again after the next round trip.
					l = MatchRules.DecodeSnapshot(JsonUtility.ToJson(l));
					Require(MatchRules.ValidSnapshot(l) && !l.members.Single(m => m.id == lateJoin.id).spectating &&
						l.members.Single(m => m.id == manual.id).spectating,
						"wire snapshot altered manual observer intent");
					LobbyRules.Apply(l, "host", new LobbyAction { kind = "return", mapId = match.mapId });
					l = MatchRules.DecodeSnapshot(JsonUtility.ToJson(l));
					Require(MatchRules.ValidSnapshot(l), "returned wire snapshot is invalid");
					lateJoin = l.members.Single(m => m.id == "member");
					manual = l.members.Single(m => m.id == "other");
					Require(l.match == null && !l.startRequested && !lateJoin.spectating &&
						!lateJoin.ready && manual.spectating && !manual.ready && l.members.All(
						m => !m.ready), "return retained temporary observation, cleared manual observation or restored readiness");
					// A cancelled preparation keeps both maps queued, while a played round removes
					// its map and leaves only "following-map".
					Require(l.queue.Count == (ending == "cancelled preparation" ? 2 : 1),
						"round cleanup consumed the wrong number of queued maps");
					// Delayed/duplicate confirmation must not restart or remove a newer start.
					LobbyRules.Apply(l, "host", new LobbyAction { kind = "return", mapId = match.mapId });
					Require(!lateJoin.spectating && manual.spectating && l.match == null &&
						!l.startRequested, "duplicate return changed a manual checkbox or started another round");
					LobbyRules.Apply(l, "member", new LobbyAction { kind = "status", ready = true });
					Require(lateJoin.ready && !lateJoin.spectating && l.match == null && !l.startRequested,
						"late join could not manually ready or a new round began before host readiness");
					// AllReady needs the host's own ready to auto-start, while ReadyCheck needs an
					// explicit start once the late join is ready.
					if (mode == RoomStartMode.AllReady) LobbyRules.Apply(l, "host", new LobbyAction { kind = "status", ready = true });
					else {
						Require(l.CanHostStart, "late join ready did not satisfy next ready-check");
						LobbyRules.Apply(l, "host", new LobbyAction { kind = "start" });
					}
					// The new round must include the former late join and leave out the member who
					// chose to watch.
					Require(l.match != null && l.match.players.Any(p => p.memberId == lateJoin.id) &&
						!l.match.players.Any(p => p.memberId == manual.id) && MatchRules.ValidSnapshot(l),
						"next round excluded the former late join or included the manual observer");
				});
			Case("idle return retains both manually selected and unselected observer checkboxes", delegate
			{
				LobbySnapshot l = Model();
				l.members[2].spectating = true;
				// A return with no round running must keep both the cleared and the set spectating
				// flags.
				LobbyRules.Apply(l, "host", new LobbyAction { kind = "return" });
				Require(!l.members[1].spectating && l.members[2].spectating && l.match == null &&
					!l.startRequested, "idle return changed observer intent");
			});
			Case("chat stores verified sender name and accepts the 280-character boundary", delegate
			{
				LobbySnapshot l = Model();
				// A multi-byte character repeated MaxChatLength times checks that the limit counts
				// characters, and the name stored is the verified member name.
				LobbyRules.Apply(l, "member", new LobbyAction { kind = "chat", text = new string('語', LobbyRules.MaxChatLength) });
				Require(l.chat.Single().name == "あお" && l.chat.Single().memberId == "member" && l.chat.Single().text.Length == LobbyRules.MaxChatLength, "chat sender or limit broken");
			});
			Case("blank, excessive and control-character chats are rejected", delegate
			{
				// Each rejected text (whitespace only, one character over the limit, an embedded
				// newline, a NUL) uses its own fresh lobby.
				string[] values = { " ", new string('x', LobbyRules.MaxChatLength + 1), "hello\nworld", "\0" };
				for (int i = 0; i < values.Length; i++) {
					string text = values[i];
					Reject(() => LobbyRules.Apply(Model(), "host", new LobbyAction { kind = "chat", text = text }));
				}
			});
			Case("chat history is bounded to the most recent 100 messages", delegate
			{
				LobbySnapshot l = Model();
				// MaxChat + 8 messages numbered 0 to 107 are posted, which presumes MaxChat is
				// 100. The oldest eight are dropped, leaving "message 8" through "message 107".
				for (int i = 0; i < LobbyRules.MaxChat + 8; i++)
					LobbyRules.Apply(l, "host", new LobbyAction { kind = "chat", text = "message " + i });
				Require(l.chat.Count == LobbyRules.MaxChat && l.chat[0].text == "message 8" && l.chat.Last().text == "message 107", "chat history is not bounded");
			});
			Case("rich-text-looking chat remains ordinary text in the model", delegate
			{
				LobbySnapshot l = Model();
				// Markup-like text is stored as sent, so any escaping is left to whatever displays
				// it.
				LobbyRules.Apply(l, "member", new LobbyAction { kind = "chat", text = "<size=200>hello</size>" });
				Require(l.chat.Single().text == "<size=200>hello</size>", "chat text altered");
			});
			Case("KICK permission accepts only the host targeting a present guest", delegate
			{
				LobbySnapshot l = Model();
				// ValidateKick only authorizes. The member count staying at 3 shows that it
				// removes no one.
				LobbyRules.ValidateKick(l, "host", "member");
				Require(l.members.Count == 3, "validation mutated membership");
			});
			Case("guests and unknown senders cannot KICK", delegate
			{
				LobbySnapshot l = Model();
				// A guest fails the host check and an outsider fails the membership check, each
				// with its own message.
				Reject(() => LobbyRules.ValidateKick(l, "member", "other"), "ホストのみ");
				Reject(() => LobbyRules.ValidateKick(l, "outsider", "member"), "ロビーに参加していません");
			});
			Case("host cannot KICK self, absent member or an empty target", delegate
			{
				LobbySnapshot l = Model();
				// Self-kick, an absent id and an empty target each produce a separate message.
				Reject(() => LobbyRules.ValidateKick(l, "host", "host"), "自分をKICK");
				Reject(() => LobbyRules.ValidateKick(l, "host", "absent"), "退出しています");
				Reject(() => LobbyRules.ValidateKick(l, "host", ""), "参加者を選択");
			});
			Case("closed or missing lobby cannot authorize KICK", delegate
			{
				// A closed lobby, and a null lobby, must both be refused even for the host
				// targeting a present guest.
				LobbySnapshot l = Model(); l.closed = true;
				Reject(() => LobbyRules.ValidateKick(l, "host", "member"));
				Reject(() => LobbyRules.ValidateKick(null, "host", "member"));
			});
		}
	}
}
