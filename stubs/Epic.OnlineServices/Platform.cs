// Stand-in for the EOS SDK's Platform interface: creation, Tick (delivers callbacks and notices), Release.
using System;
using System.Collections.Generic;
using Epic.OnlineServices.Connect;
using Epic.OnlineServices.Lobby;
using Epic.OnlineServices.P2P;

namespace Epic.OnlineServices.Platform
{
    public struct InitializeOptions
    {
        public Utf8String ProductName, ProductVersion;
    }

    public struct ClientCredentials
    {
        public Utf8String ClientId, ClientSecret;
    }

    public struct Options
    {
        public Utf8String ProductId, SandboxId, DeploymentId;
        public ClientCredentials ClientCredentials;
        /// <summary>The client's own folder; the device id credential is kept here.</summary>
        public Utf8String CacheDirectory;
    }

    public sealed class PlatformInterface
    {
        static bool initialized;
        readonly Queue<Action> callbacks = new Queue<Action>();
        readonly ConnectInterface connect;
        readonly LobbyInterface lobby;
        readonly P2PInterface p2p;
        bool released;
        internal readonly Store Store;
        internal readonly string CacheDirectory;

        PlatformInterface(Options options)
        {
            Store = new Store(options.DeploymentId.ToString());
            CacheDirectory = options.CacheDirectory?.ToString();
            connect = new ConnectInterface(this);
            lobby = new LobbyInterface(this);
            p2p = new P2PInterface(this);
        }

        public static Result Initialize(ref InitializeOptions options)
        {
            if (string.IsNullOrEmpty(options.ProductName?.ToString())) return Result.InvalidParameters;
            if (initialized) return Result.AlreadyConfigured;
            initialized = true;
            return Result.Success;
        }

        /// <summary>Null, as the SDK gives, when the SDK is not initialized or an id is missing.</summary>
        public static PlatformInterface Create(ref Options options)
        {
            if (!initialized || string.IsNullOrEmpty(options.ProductId?.ToString()) || string.IsNullOrEmpty(options.SandboxId?.ToString())
                || string.IsNullOrEmpty(options.DeploymentId?.ToString()) || string.IsNullOrEmpty(options.ClientCredentials.ClientId?.ToString())
                || string.IsNullOrEmpty(options.ClientCredentials.ClientSecret?.ToString())) return null;
            return new PlatformInterface(options);
        }

        public ConnectInterface GetConnectInterface() => connect;
        public LobbyInterface GetLobbyInterface() => lobby;
        public P2PInterface GetP2PInterface() => p2p;

        /// <summary>
        /// Runs, on the caller's thread, the completions of the calls made before this tick, then
        /// the notices and packets that arrived for the signed-in user.
        /// </summary>
        public void Tick()
        {
            if (released) return;
            Action[] due;
            lock (callbacks) { due = callbacks.ToArray(); callbacks.Clear(); }
            foreach (var callback in due) callback();
            connect.Tick();
            lobby.Tick();
            p2p.Tick();
        }

        /// <summary>The service sees the client go: its lobbies close and it leaves the others.</summary>
        public void Release()
        {
            if (released) return;
            released = true;
            connect.SignOut();
            lock (callbacks) callbacks.Clear();
        }

        internal void Later(Action callback) { lock (callbacks) callbacks.Enqueue(callback); }

        internal string User => connect.User;

        /// <summary>The operation's user must be the one signed in on this platform.</summary>
        internal bool IsUser(ProductUserId id) => !released && User != null && id?.ToString() == User;
    }
}
