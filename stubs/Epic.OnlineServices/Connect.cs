// Stand-in for the EOS SDK's Connect interface: device-id login, one product user per client folder.
using System;
using System.Collections.Generic;
using System.IO;
using Epic.OnlineServices.Platform;

namespace Epic.OnlineServices.Connect
{
    public struct Credentials
    {
        public ExternalCredentialType Type;
        public Utf8String Token;
    }

    public struct UserLoginInfo
    {
        public Utf8String DisplayName;
    }

    public struct LoginOptions
    {
        public Credentials Credentials;
        public UserLoginInfo UserLoginInfo;
    }

    /// <summary>
    /// None of these callback infos has a ClientData field, so the clientData each call takes is
    /// dropped, whereas the SDK hands it back in every callback info.
    /// </summary>
    public struct LoginCallbackInfo
    {
        public Result ResultCode;
        public ProductUserId LocalUserId;
        public ContinuanceToken ContinuanceToken;
    }

    /// <summary>Given by a login whose device id has no product user yet; CreateUser redeems it.</summary>
    public sealed class ContinuanceToken : Handle
    {
        internal readonly string Device;
        internal ContinuanceToken(string device) { Device = device; }
    }

    public struct CreateDeviceIdOptions
    {
        public Utf8String DeviceModel;
    }

    public struct CreateDeviceIdCallbackInfo
    {
        public Result ResultCode;
    }

    public struct CreateUserOptions
    {
        public ContinuanceToken ContinuanceToken;
    }

    public struct CreateUserCallbackInfo
    {
        public Result ResultCode;
        public ProductUserId LocalUserId;
    }

    public struct AddNotifyAuthExpirationOptions { }

    public struct AuthExpirationCallbackInfo
    {
        public ProductUserId LocalUserId;
    }

    public delegate void OnLoginCallback(ref LoginCallbackInfo data);
    public delegate void OnCreateDeviceIdCallback(ref CreateDeviceIdCallbackInfo data);
    public delegate void OnCreateUserCallback(ref CreateUserCallbackInfo data);
    public delegate void OnAuthExpirationCallback(ref AuthExpirationCallbackInfo data);

    public sealed class ConnectInterface
    {
        /// <summary>A login lasts an hour; the expiration notice comes ten minutes before the end.</summary>
        static readonly TimeSpan ExpirationNotice = TimeSpan.FromMinutes(50);
        static readonly TimeSpan Heartbeat = TimeSpan.FromSeconds(5);
        readonly PlatformInterface platform;
        readonly Dictionary<ulong, OnAuthExpirationCallback> expiration = new Dictionary<ulong, OnAuthExpirationCallback>();
        ulong nextNotification;
        DateTime loginAt, seenAt;
        bool expirationSent;
        internal string User { get; private set; }

        internal ConnectInterface(PlatformInterface platform) { this.platform = platform; }

        string DevicePath => string.IsNullOrEmpty(platform.CacheDirectory) ? null : Path.Combine(platform.CacheDirectory, "eos-device-id");

        string Device => DevicePath is string path && File.Exists(path) ? File.ReadAllText(path).Trim() : null;

        /// <summary>Creates this client's device credential, kept in the platform's cache folder.</summary>
        public void CreateDeviceId(ref CreateDeviceIdOptions options, object clientData, OnCreateDeviceIdCallback completionDelegate)
        {
            var info = new CreateDeviceIdCallbackInfo { ResultCode = Result.Success };
            if (DevicePath == null || string.IsNullOrEmpty(options.DeviceModel?.ToString())) info.ResultCode = Result.InvalidParameters;
            else if (Device != null) info.ResultCode = Result.DuplicateNotAllowed;
            else
            {
                Directory.CreateDirectory(platform.CacheDirectory);
                File.WriteAllText(DevicePath, ProductUserId.NewId());
            }
            platform.Later(() => completionDelegate(ref info));
        }

        public void Login(ref LoginOptions options, object clientData, OnLoginCallback completionDelegate)
        {
            var info = new LoginCallbackInfo();
            string device = Device;
            if (options.Credentials.Type != ExternalCredentialType.DeviceidAccessToken) info.ResultCode = Result.InvalidParameters;
            else if (device == null) info.ResultCode = Result.NotFound;
            else if (platform.Store.DeviceUser(device) is string user) { SignIn(user); info.LocalUserId = ProductUserId.FromString(user); }
            else { info.ResultCode = Result.InvalidUser; info.ContinuanceToken = new ContinuanceToken(device); }
            platform.Later(() => completionDelegate(ref info));
        }

        public void CreateUser(ref CreateUserOptions options, object clientData, OnCreateUserCallback completionDelegate)
        {
            var info = new CreateUserCallbackInfo();
            string device = options.ContinuanceToken?.Device;
            if (device == null) info.ResultCode = Result.InvalidParameters;
            else
            {
                string user = platform.Store.DeviceUser(device);
                if (user == null) platform.Store.SetDeviceUser(device, user = ProductUserId.NewId());
                SignIn(user);
                info.LocalUserId = ProductUserId.FromString(user);
            }
            platform.Later(() => completionDelegate(ref info));
        }

        void SignIn(string user)
        {
            // Only the first login of this client starts a session; a renewal keeps it.
            if (User == null) platform.Store.Begin(user);
            User = user; loginAt = seenAt = DateTime.UtcNow; expirationSent = false;
        }

        internal void SignOut()
        {
            if (User != null) platform.Store.End(User);
            User = null;
        }

        public ulong AddNotifyAuthExpiration(ref AddNotifyAuthExpirationOptions options, object clientData, OnAuthExpirationCallback notificationFn)
        {
            expiration[++nextNotification] = notificationFn;
            return nextNotification;
        }

        public void RemoveNotifyAuthExpiration(ulong inId) => expiration.Remove(inId);

        internal void Tick()
        {
            if (User == null) return;
            var now = DateTime.UtcNow;
            if (now - seenAt >= Heartbeat) { platform.Store.Seen(User); seenAt = now; }
            if (expirationSent || now - loginAt < ExpirationNotice) return;
            expirationSent = true;
            foreach (var notify in new List<OnAuthExpirationCallback>(expiration.Values))
            {
                var info = new AuthExpirationCallbackInfo { LocalUserId = ProductUserId.FromString(User) };
                notify(ref info);
            }
        }
    }
}
