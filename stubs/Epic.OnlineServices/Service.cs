// Stand-in for the EOS back end: lobbies, notices and P2P packets kept as files in one shared folder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using Epic.OnlineServices.Lobby;

namespace Epic.OnlineServices
{
    /// <summary>
    /// The folder is HOPSLASH_EOS_DIR, or hopslash-eos under the system temp folder; each deployment
    /// id gets its own subfolder, so every process with the same config and folder meets the others.
    /// Layout: lobbies/ID.json, inbox/USER/*.evt (notices), p2p/USER/SENDER.q (packets, appended),
    /// users/USER (last sign of life), devices/DEVICE (the product user of a device id).
    /// </summary>
    internal sealed class Store
    {
        internal const string FolderVariable = "HOPSLASH_EOS_DIR";
        /// <summary>A user whose client stopped ticking this long ago counts as disconnected.</summary>
        static readonly TimeSpan OnlineWindow = TimeSpan.FromSeconds(60);
        static readonly JsonSerializerOptions Json = new JsonSerializerOptions { IncludeFields = true };
        static readonly object gate = new object();
        static int depth;
        static FileStream held;
        static long counter;
        readonly string root;

        internal Store(string deployment)
        {
            string folder = Environment.GetEnvironmentVariable(FolderVariable);
            if (string.IsNullOrEmpty(folder)) folder = Path.Combine(Path.GetTempPath(), "hopslash-eos");
            string name = new string(deployment.Where(c => char.IsLetterOrDigit(c) || c == '-' || c == '_').ToArray());
            root = Path.Combine(folder, name.Length > 0 ? name : "default");
            foreach (string part in new[] { "lobbies", "inbox", "p2p", "users", "devices" })
                Directory.CreateDirectory(Path.Combine(root, part));
        }

        string Dir(string part, string user = null)
        {
            string path = user == null ? Path.Combine(root, part) : Path.Combine(root, part, user);
            Directory.CreateDirectory(path);
            return path;
        }

        /// <summary>Runs a read-modify-write under the folder's lock (re-entrant within a process).</summary>
        internal T Locked<T>(Func<T> work)
        {
            lock (gate)
            {
                if (depth == 0)
                {
                    string path = Path.Combine(root, ".lock");
                    for (int attempt = 0; held == null; attempt++)
                    {
                        try { held = new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
                        catch (IOException) when (attempt < 5000) { Thread.Sleep(1); }
                    }
                }
                depth++;
                try { return work(); }
                finally { if (--depth == 0) { held.Dispose(); held = null; } }
            }
        }

        static void WriteAtomic(string path, byte[] bytes)
        {
            string temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            File.WriteAllBytes(temporary, bytes);
            File.Move(temporary, path, true);
        }

        string LobbyPath(string id) => Path.Combine(Dir("lobbies"), id + ".json");

        internal LobbyRecord ReadLobby(string id)
        {
            if (!ProductUserId.Valid(id)) return null;
            try { return JsonSerializer.Deserialize<LobbyRecord>(File.ReadAllBytes(LobbyPath(id)), Json); }
            catch (IOException) { return null; }
        }

        internal void WriteLobby(LobbyRecord lobby) => WriteAtomic(LobbyPath(lobby.Id), JsonSerializer.SerializeToUtf8Bytes(lobby, Json));

        internal void DeleteLobby(string id) => File.Delete(LobbyPath(id));

        internal List<LobbyRecord> Lobbies() => Directory.EnumerateFiles(Dir("lobbies"), "*.json")
            .Select(path => ReadLobby(Path.GetFileNameWithoutExtension(path))).Where(lobby => lobby != null).ToList();

        /// <summary>Queues a notice for a user; Tick on that user's platform delivers it.</summary>
        internal void Post(string user, LobbyEvent notice)
        {
            string name = DateTime.UtcNow.Ticks.ToString("D19") + "-" + Interlocked.Increment(ref counter).ToString("D9") + "-" + Guid.NewGuid().ToString("N") + ".evt";
            WriteAtomic(Path.Combine(Dir("inbox", user), name), JsonSerializer.SerializeToUtf8Bytes(notice, Json));
        }

        /// <summary>Posts a notice to every member of the lobby except one.</summary>
        internal void PostMembers(LobbyRecord lobby, string except, LobbyEvent notice)
        {
            foreach (var member in lobby.Members) if (member.Id != except) Post(member.Id, notice);
        }

        internal List<LobbyEvent> TakeNotices(string user)
        {
            var notices = new List<LobbyEvent>();
            foreach (string path in Directory.EnumerateFiles(Dir("inbox", user), "*.evt").OrderBy(p => p, StringComparer.Ordinal))
            {
                try { notices.Add(JsonSerializer.Deserialize<LobbyEvent>(File.ReadAllBytes(path), Json)); File.Delete(path); }
                catch (IOException) { }
            }
            return notices;
        }

        /// <summary>Appends one packet record to the receiver's queue file for this sender.</summary>
        internal bool Append(string to, string from, byte[] record)
        {
            string path = Path.Combine(Dir("p2p", to), from + ".q");
            for (int attempt = 0; attempt < 2000; attempt++)
            {
                try
                {
                    using var file = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.None);
                    file.Write(record, 0, record.Length);
                    return true;
                }
                catch (IOException) { Thread.Sleep(1); }
            }
            return false;
        }

        /// <summary>Takes every packet queued for the user, grouped by sender, in the order sent.</summary>
        internal List<(string sender, byte[] bytes)> TakePackets(string user)
        {
            var taken = new List<(string, byte[])>();
            foreach (string path in Directory.EnumerateFiles(Dir("p2p", user), "*.q"))
            {
                if (new FileInfo(path).Length == 0) continue;
                try
                {
                    using var file = new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
                    var bytes = new byte[file.Length];
                    file.ReadExactly(bytes);
                    file.SetLength(0);
                    taken.Add((Path.GetFileNameWithoutExtension(path), bytes));
                }
                catch (IOException) { }
            }
            return taken;
        }

        internal void Seen(string user) => File.WriteAllText(Path.Combine(Dir("users"), user), DateTime.UtcNow.ToString("O"));

        internal bool Online(string user)
        {
            var seen = new FileInfo(Path.Combine(Dir("users"), user));
            return seen.Exists && DateTime.UtcNow - seen.LastWriteTimeUtc < OnlineWindow;
        }

        internal string DeviceUser(string device)
        {
            string path = Path.Combine(Dir("devices"), device);
            return File.Exists(path) ? File.ReadAllText(path).Trim() : null;
        }

        internal void SetDeviceUser(string device, string user) => WriteAtomic(Path.Combine(Dir("devices"), device), System.Text.Encoding.UTF8.GetBytes(user));

        /// <summary>
        /// A new session: notices and packets left from an earlier one are dropped, and so are the
        /// earlier session's lobbies, as when the service notices a client went away.
        /// </summary>
        internal void Begin(string user)
        {
            Drop(user);
            foreach (string path in Directory.EnumerateFiles(Dir("inbox", user))) File.Delete(path);
            foreach (string path in Directory.EnumerateFiles(Dir("p2p", user))) File.Delete(path);
            Seen(user);
        }

        internal void End(string user)
        {
            Drop(user);
            File.Delete(Path.Combine(Dir("users"), user));
        }

        /// <summary>The user's lobbies close, and the user disconnects from the others.</summary>
        internal void Drop(string user) => Locked(() =>
        {
            foreach (var lobby in Lobbies().Where(l => l.Member(user) != null))
            {
                // Here the owner's going always closes the lobby, even when HostMigration is set,
                // unlike EOS, where a lobby with host migration on passes ownership to a member
                // who is still in it.
                if (lobby.Owner == user) Close(lobby, user);
                else
                {
                    lobby.Members.RemoveAll(m => m.Id == user);
                    WriteLobby(lobby);
                    PostMembers(lobby, user, new LobbyEvent { Kind = LobbyEvent.MemberStatus, LobbyId = lobby.Id, Target = user, Status = LobbyMemberStatus.Disconnected });
                }
            }
            return true;
        });

        internal void Close(LobbyRecord lobby, string by)
        {
            DeleteLobby(lobby.Id);
            foreach (var member in lobby.Members.Where(m => m.Id != by))
                Post(member.Id, new LobbyEvent { Kind = LobbyEvent.MemberStatus, LobbyId = lobby.Id, Target = member.Id, Status = LobbyMemberStatus.Closed });
        }
    }

    internal sealed class LobbyRecord
    {
        public string Id, Owner, Bucket;
        public LobbyPermissionLevel Permission;
        public uint MaxMembers;
        public bool AllowInvites, HostMigration;
        public Dictionary<string, AttributeRecord> Attributes = new Dictionary<string, AttributeRecord>();
        public List<MemberRecord> Members = new List<MemberRecord>();
        public List<string> Invited = new List<string>();
        internal MemberRecord Member(string id) => Members.FirstOrDefault(m => m.Id == id);
    }

    internal sealed class MemberRecord
    {
        public string Id;
        public Dictionary<string, AttributeRecord> Attributes = new Dictionary<string, AttributeRecord>();
    }

    internal sealed class AttributeRecord
    {
        public long? Int64;
        public double? Double;
        public bool? Bool;
        public string Text;
        internal static AttributeRecord From(AttributeDataValue value) => new AttributeRecord
            { Int64 = value.AsInt64, Double = value.AsDouble, Bool = value.AsBool, Text = value.AsUtf8?.ToString() };
        /// <summary>
        /// Visibility always comes back Public in this stub, because From stores no visibility,
        /// unlike EOS, where an attribute keeps the Public or Private visibility it was set with.
        /// </summary>
        internal Lobby.Attribute ToAttribute(string key) => new Lobby.Attribute
        {
            Data = new AttributeData { Key = key, Value = new AttributeDataValue { AsInt64 = Int64, AsDouble = Double, AsBool = Bool, AsUtf8 = Text } },
            Visibility = LobbyAttributeVisibility.Public
        };
    }

    internal sealed class LobbyEvent
    {
        internal const string Invite = "invite", MemberStatus = "status", MemberUpdate = "member-update", LobbyUpdate = "lobby-update";
        public string Kind, LobbyId, Target, InviteId;
        public LobbyMemberStatus Status;
    }
}
