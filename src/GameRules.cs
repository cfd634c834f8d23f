/*
 * Shared enums and service contracts for the game: combinable play-mod flags, states for updates,
 * rooms, lobbies and screens, UI icon identifiers, and the interfaces a multiplayer backend
 * implements. ILobbyRoomService extends IRoomService, and lobby settings, connection cancelling,
 * scores, failure spectating, match end, match timing and spectating are separate interfaces that
 * an implementation can add alongside it.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace HopSlash
{
	/// <summary>
	/// Each member is a distinct bit, so mods combine with | and None (0) means no bit is set; for
	/// example NoFail | Mirror is 1 + 32 = 33, and (mods &amp; Mirror) != 0 tests for one mod.
	/// </summary>
	[Flags]
	public enum PlayMods
	{
		None = 0,
		NoFail = 1 << 0,
		FreeCut = 1 << 1,
		Nightcore = 1 << 2,
		HalfTime = 1 << 3,
		Hardcore = 1 << 4,
		Mirror = 1 << 5,
		AutoPlay = 1 << 6,
		Hidden = 1 << 7
	}
	public enum GameUpdateState
	{
		Idle,
		Checking,
		Current,
		Available,
		Downloading,
		Ready,
		Failed
	}
	public enum RoomStartMode
	{
		HostOnly,
		ReadyCheck,
		AllReady
	}
	public enum LobbyActivity
	{
		Idle,
		MapSelection,
		MapCreation,
		Away,
		Playing
	}
	public enum MultiPage
	{
		Profile,
		Host,
		Rooms,
		MapPicker,
		Lobby,
		/// <summary>
		/// Entered takes Lobby's value 4, so the two compare equal, print as the same value and
		/// cannot both be case labels in one switch.
		/// </summary>
		Entered = Lobby,
		/// <summary>
		/// Alias of Profile: the multiplayer menu a player returns to after leaving a room.
		/// </summary>
		Menu = Profile
	}
	/// <summary>
	/// Members count up from 0 in declaration order, so inserting one shifts the numeric value of
	/// every later member.
	/// </summary>
	public enum UiSymbol
	{
		Home,
		Play,
		Create,
		Options,
		Pause,
		NoFail,
		FreeCut,
		Nightcore,
		HalfTime,
		Hardcore,
		Mirror,
		Random,
		Retry,
		AutoPlay,
		Accuracy,
		Chain,
		Sword,
		Multi,
		Lock,
		Hidden,
		Room
	}
	/// <summary>
	/// Connected, Current and the Changed event expose state; apart from Dispose, Tick is the only
	/// synchronous operation, and every other call returns a Task.
	/// </summary>
	public interface IRoomService : IDisposable
	{
		bool Connected { get; }
		RoomListing Current { get; }
		event Action Changed;

		System.Threading.Tasks.Task Connect(MultiplayerProfile profile);
		System.Threading.Tasks.Task<IReadOnlyList<RoomListing>> Search();
		System.Threading.Tasks.Task Create(HostRoomSettings settings, MultiplayerProfile profile);
		System.Threading.Tasks.Task Join(RoomListing room, string password, MultiplayerProfile profile);
		System.Threading.Tasks.Task Leave();
		void Tick();
	}
	public interface ILobbyRoomService : IRoomService
	{
		string LocalUserId { get; }
		LobbySnapshot Lobby { get; }
		System.Threading.Tasks.Task Act(LobbyAction action);
		System.Threading.Tasks.Task KickMember(string memberId);
		/// <summary>
		/// Yields a string when the task completes and reports progress through the float callback
		/// while it runs.
		/// </summary>
		System.Threading.Tasks.Task<string> DownloadMap(RoomMap map, Action<float> progress);
	}
	public interface ILobbySettingsService
	{
		System.Threading.Tasks.Task UpdateLobbySettings(LobbySettingsUpdate settings);
	}
	public interface ICancelableRoomConnection
	{
		void CancelPendingConnection();
	}
	public interface IMultiplayerScoreService
	{
		event Action ScoresChanged;
		void PublishScore(MatchPlayerScore score);
	}
	public interface IMultiplayerFailureSpectatorService
	{
		bool HasPendingLocalFailure { get; }
	}
	public interface IMultiplayerMatchEndService
	{
		event Action<string> AllPlayersFailed;
		void EndFailedMatch(string roundId);
	}
	public interface IMultiplayerMatchTimingService
	{
		double MatchNowMilliseconds { get; }
		bool MatchClockReady { get; }
		System.Threading.Tasks.Task PrepareMatch(string roundId);
	}
	public interface IMultiplayerSpectatorService
	{
		event Action<SpectatorFrame> SpectatorFrameReceived;
		void WatchPlayer(string memberId);
		void PublishSpectatorFrame(SpectatorFrame frame);
		void PublishSpectatorJudgement(SpectatorJudgement judgement);
	}
	public enum GameScreen
	{
		Home,
		Library,
		Create,
		Loading,
		Playing,
		Paused,
		Results,
		Failing,
		Multiplayer
	}
	/// <summary>
	/// Values of GameSettings.stage, in the order of the settings choice GLACIER / OCEAN / SKY RUINS.
	/// </summary>
	public enum StageTheme
	{
		Glacier,
		Ocean,
		SkyRuins
	}
	/// <summary>
	/// Values of GameSettings.quality, in the order of the settings choice LOW / BALANCED / HIGH.
	/// </summary>
	public enum GraphicsTier
	{
		Low,
		Balanced,
		Premium
	}
	/// <summary>
	/// 0 is a result that needs no status line, so an unset value reads as settled.
	/// </summary>
	public enum ResultStanding
	{
		Settled,
		PendingConfirmation,
		Reconnecting
	}
	/// <summary>
	/// Stored in a byte and numbered from 1, so a default value of 0 matches no member.
	/// </summary>
	public enum SpectatorJudgementKind : byte
	{
		Cut = 1,
		Miss = 2
	}
}
