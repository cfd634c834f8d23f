/*
 * Starts the Epic Online Services platform for the room service and logs the local player in.
 * CreatePlatform loads the product ids, initializes the SDK, and creates the platform with a
 * per-profile cache folder. It then registers invite, member, lobby-update and auth-expiration
 * notifications, which feed OnInvite, OnMember, RefreshMembership and RenewLogin. ConnectCore
 * creates the platform on first use, makes a device-id credential and logs in with it, creating
 * the product user when the login hands back a continuance token. The resulting id is stored in
 * user, and the first successful connect uses it to register the incoming P2P request handler.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Epic.OnlineServices;
using Epic.OnlineServices.Connect;
using Epic.OnlineServices.Lobby;
using Epic.OnlineServices.P2P;
using Epic.OnlineServices.Platform;
using UnityEngine;

namespace HopSlash
{
    public sealed partial class EosRoomService : ICancelableRoomConnection, IMultiplayerScoreService, ILobbySettingsService, IMultiplayerMatchTimingService,
        ILobbyRoomService, IRoomService, IDisposable, IMultiplayerSpectatorService, IMultiplayerMatchEndService, IMultiplayerFailureSpectatorService
    {
        /// <summary>
        /// The product's EOS ids ship beside the game as StreamingAssets/EosConfig.json, read with
        /// JsonUtility into Config.
        /// </summary>
        static Config LoadConfig()
        {
            var path = Path.Combine(Application.streamingAssetsPath, "EosConfig.json");
            var config = File.Exists(path) ? JsonUtility.FromJson<Config>(File.ReadAllText(path)) : null;
            // All five ids must be non-empty. A missing file gives a null config and ends in the
            // same exception.
            if (config == null || string.IsNullOrEmpty(config.productId) || string.IsNullOrEmpty(config.sandboxId) || string.IsNullOrEmpty(config.deploymentId)
                || string.IsNullOrEmpty(config.clientId) || string.IsNullOrEmpty(config.clientSecret))
                throw new InvalidOperationException("オンラインの製品設定（EosConfig.json）が見つかりません。ゲーム一式を確認してください。");
            return config;
        }

        void CreatePlatform()
        {
            var config = LoadConfig();
            var initialize = new InitializeOptions { ProductName = "HopSlash", ProductVersion = Application.version };
            var initialized = PlatformInterface.Initialize(ref initialize);
            // Another service in this process may have initialized the SDK already.
            if (initialized != Result.AlreadyConfigured) Require(initialized, "オンライン初期化");
            // The device id credential is kept in the profile's data folder, so each profile is its own user.
            var cache = Path.Combine(GameStorage.Root, "Online", "EOS");
            Directory.CreateDirectory(cache);
            var options = new Options
            {
                ProductId = config.productId, SandboxId = config.sandboxId, DeploymentId = config.deploymentId,
                ClientCredentials = new ClientCredentials { ClientId = config.clientId, ClientSecret = config.clientSecret },
                CacheDirectory = cache
            };
            // If Create returns null, the throw happens before assignment, so platform stays null.
            // The next ConnectCore then calls CreatePlatform again, and Initialize answers
            // AlreadyConfigured.
            platform = PlatformInterface.Create(ref options) ?? throw new InvalidOperationException("オンラインサービスを開始できませんでした。");
            // These interfaces are fetched once here and used later by the notification handlers
            // and the P2P code.
            lobby = platform.GetLobbyInterface(); p2p = platform.GetP2PInterface();
            var invite = new AddNotifyLobbyInviteReceivedOptions();
            inviteNotification = lobby.AddNotifyLobbyInviteReceived(ref invite, null, OnInvite);
            var member = new AddNotifyLobbyMemberStatusReceivedOptions();
            memberNotification = lobby.AddNotifyLobbyMemberStatusReceived(ref member, null, OnMember);
            var memberUpdate = new AddNotifyLobbyMemberUpdateReceivedOptions();
            // Member updates and lobby updates both go through OnLobbyChanged, which filters by
            // lobby id.
            memberUpdateNotification = lobby.AddNotifyLobbyMemberUpdateReceived(ref memberUpdate, null, (ref LobbyMemberUpdateReceivedCallbackInfo info) => OnLobbyChanged(info.LobbyId));
            var lobbyUpdate = new AddNotifyLobbyUpdateReceivedOptions();
            lobbyUpdateNotification = lobby.AddNotifyLobbyUpdateReceived(ref lobbyUpdate, null, (ref LobbyUpdateReceivedCallbackInfo info) => OnLobbyChanged(info.LobbyId));
            var expiration = new AddNotifyAuthExpirationOptions();
            // Expiry starts RenewLogin without awaiting it; the returned task is discarded.
            authNotification = platform.GetConnectInterface().AddNotifyAuthExpiration(ref expiration, null, (ref AuthExpirationCallbackInfo info) => _ = RenewLogin());
        }

        void OnLobbyChanged(Utf8String id)
        {
            // Notifications about any lobby other than the one currently held in actualId are
            // ignored.
            if (id?.ToString() == actualId) _ = RefreshMembership();
        }

        /// <summary>Peers ask to connect before sending; who may join is decided by the admissions, not here.</summary>
        void OnPeerConnection(ref OnIncomingConnectionRequestInfo info)
        {
            // Requests on other sockets are left unanswered. So are requests that come while no
            // P2P interface exists.
            if (info.SocketId?.SocketName != socket.SocketName || p2p == null) return;
            var accept = new AcceptConnectionOptions { LocalUserId = user, RemoteUserId = info.RemoteUserId, SocketId = socket };
            p2p.AcceptConnection(ref accept);
        }

        async Task ConnectCore(MultiplayerProfile value)
        {
            if (disposed) throw new OperationCanceledException();
            if (platform == null) CreatePlatform();
            var connect = platform.GetConnectInterface();
            // An anonymous device-id login: the device credential is made once, and its first login
            // creates the product user.
            var created = new TaskCompletionSource<Result>();
            var device = new CreateDeviceIdOptions { DeviceModel = Environment.MachineName };
            // Each SDK callback completes a TaskCompletionSource, which turns the callback API
            // into something ConnectCore can await.
            connect.CreateDeviceId(ref device, null, (ref CreateDeviceIdCallbackInfo info) => created.TrySetResult(info.ResultCode));
            var deviceResult = await Wait(created.Task);
            // DuplicateNotAllowed means this cache folder already holds a device credential, which
            // is accepted as it stands.
            if (deviceResult != Result.DuplicateNotAllowed) Require(deviceResult, "端末IDの作成");
            var login = new TaskCompletionSource<LoginCallbackInfo>();
            // For a device-id access token the SDK takes the credential from its own store, so no
            // token is passed.
            var credential = new Credentials { Type = ExternalCredentialType.DeviceidAccessToken, Token = null };
            var options = new LoginOptions { Credentials = credential, UserLoginInfo = new UserLoginInfo { DisplayName = value.name } };
            connect.Login(ref options, null, (ref LoginCallbackInfo info) => login.TrySetResult(info));
            var result = await Wait(login.Task);
            var id = result.LocalUserId;
            // InvalidUser with a continuance token means the device credential has no product user
            // yet. CreateUser makes one from the token and supplies the id instead.
            if (result.ResultCode == Result.InvalidUser && result.ContinuanceToken != null)
            {
                var made = new TaskCompletionSource<CreateUserCallbackInfo>();
                var create = new CreateUserOptions { ContinuanceToken = result.ContinuanceToken };
                connect.CreateUser(ref create, null, (ref CreateUserCallbackInfo info) => made.TrySetResult(info));
                var newUser = await Wait(made.Task);
                Require(newUser.ResultCode, "オンラインユーザーの作成");
                id = newUser.LocalUserId;
            }
            else Require(result.ResultCode, "オンライン認証");
            // Checked again after the awaits, since the service may have been disposed or its
            // platform cleared while the login ran.
            if (disposed || platform == null) throw new OperationCanceledException();
            user = id; ConnectionError = "";
            // A value of 0 means no handler is registered yet. The handler is added only once and
            // is bound to the first logged-in user.
            if (peerNotification == 0)
            {
                var request = new AddNotifyPeerConnectionRequestOptions { LocalUserId = user, SocketId = socket };
                peerNotification = p2p.AddNotifyPeerConnectionRequest(ref request, null, OnPeerConnection);
            }
            Debug.Log("[HopSlash Online] connected: " + user);
            // Listeners are told only after user is set and the P2P handler exists.
            Changed?.Invoke();
        }
    }
}
