// Stand-in for the Steam client (SteamAPI, SteamUser, SteamFriends): one user per process, a folder shared by the processes of this machine.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace Steamworks
{
    public static class SteamAPI
    {
        private const double StaleSeconds = 10;
        private static CSteamID _me;
        private static string _name;
        private static bool _ready;
        private static DateTime _beat;
        private static long _seq;
        internal static string Dir;
        internal static readonly HashSet<ulong> Lobbies = new HashSet<ulong>();   // lobbies this user is in

        internal static CSteamID Me => _ready ? _me : throw new InvalidOperationException("Steam não iniciada.");

        internal static string Name => _ready ? _name : throw new InvalidOperationException("Steam não iniciada.");

        public static bool Init()
        {
            if (_ready) return true;
            // A bare account number becomes an individual account id.
            ulong id = ulong.TryParse(Setting("--steam-id", "STEAM_STANDIN_ID"), out ulong v) ? v : (ulong)System.Diagnostics.Process.GetCurrentProcess().Id;
            _me = id <= uint.MaxValue ? new CSteamID(new AccountID_t((uint)id), EUniverse.k_EUniversePublic, EAccountType.k_EAccountTypeIndividual) : new CSteamID(id);
            _name = Setting("--steam-name", "STEAM_STANDIN_NAME") ?? "Jogador " + (uint)_me.m_SteamID;
            Dir = Setting("--steam-dir", "STEAM_STANDIN_DIR") ?? Path.Combine(Path.GetTempPath(), "steam-standin");
            // Mail left for this id by an earlier run is dropped.
            foreach (string kind in new[] { "events", "p2p" })
            {
                string box = Box(kind, _me.m_SteamID);
                if (Directory.Exists(box)) Directory.Delete(box, true);
                Directory.CreateDirectory(box);
            }
            Directory.CreateDirectory(Path.Combine(Dir, "users"));
            Directory.CreateDirectory(Path.Combine(Dir, "lobbies"));
            _ready = true;
            Beat();
            // Always reports success, unlike Steamworks.NET's SteamAPI.Init, which returns false
            // when the Steam client is not running or cannot be reached, so a caller's failure
            // branch is never taken against this stub.
            return true;
        }

        public static void RunCallbacks()
        {
            if (!_ready) return;
            if ((DateTime.UtcNow - _beat).TotalSeconds >= 2)
            {
                Beat();
                SteamMatchmaking.DropStale();
            }
            foreach ((string _, byte[] mail) in Take("events", "*.evt"))
            {
                ulong[] w = Encoding.UTF8.GetString(mail).Split(' ').Skip(1).Select(ulong.Parse).ToArray();
                if (w.Length == 2)
                    Dispatch.Post(new GameLobbyJoinRequested_t { m_steamIDLobby = new CSteamID(w[0]), m_steamIDFriend = new CSteamID(w[1]) });
                else
                    Dispatch.Post(new LobbyChatUpdate_t { m_ulSteamIDLobby = w[0], m_ulSteamIDUserChanged = w[1], m_ulSteamIDMakingChange = w[1], m_rgfChatMemberStateChange = (uint)w[2] });
            }
            SteamNetworking.Pull();
            Dispatch.Run();
        }

        public static void Shutdown()
        {
            if (!_ready) return;
            foreach (ulong lobby in Lobbies.ToArray())
                SteamMatchmaking.LeaveLobby(new CSteamID(lobby));
            File.Delete(UserFile(_me.m_SteamID));
            _ready = false;
        }

        private static string Setting(string flag, string env)
        {
            string[] args = Environment.GetCommandLineArgs();
            int i = Array.IndexOf(args, flag);
            return i >= 0 && i + 1 < args.Length ? args[i + 1] : Environment.GetEnvironmentVariable(env);
        }

        private static void Beat()
        {
            WriteAtomic(UserFile(_me.m_SteamID), Encoding.UTF8.GetBytes(_name));
            _beat = DateTime.UtcNow;
        }

        private static string UserFile(ulong id) => Path.Combine(Dir, "users", id + ".user");

        private static string Box(string kind, ulong id) => Path.Combine(Dir, kind, id.ToString());

        // Users whose heartbeat is older than StaleSeconds count as gone.
        internal static IEnumerable<ulong> Users()
        {
            foreach (string file in Directory.GetFiles(Path.Combine(Dir, "users"), "*.user"))
            {
                ulong id = ulong.Parse(Path.GetFileNameWithoutExtension(file));
                if (Registered(id)) yield return id;
            }
        }

        internal static bool Registered(ulong id)
        {
            var file = new FileInfo(UserFile(id));
            return file.Exists && (DateTime.UtcNow - file.LastWriteTimeUtc).TotalSeconds < StaleSeconds;
        }

        internal static string UserName(ulong id)
        {
            try
            {
                return File.ReadAllText(UserFile(id));
            }
            catch (IOException)
            {
                return "[unknown]";
            }
        }

        // Written under a temp name, then renamed, so readers never see half a file.
        internal static void WriteAtomic(string path, byte[] data)
        {
            string tmp = Path.Combine(Path.GetDirectoryName(path), "." + Guid.NewGuid().ToString("N") + ".tmp");
            File.WriteAllBytes(tmp, data);
            if (File.Exists(path)) File.Replace(tmp, path, null);
            else File.Move(tmp, path);
        }

        // One file per message in the receiver's box, named by a rising sequence number.
        internal static void Mail(string kind, ulong to, string tail, byte[] data)
        {
            _seq = Math.Max(_seq + 1, DateTime.UtcNow.Ticks);
            string box = Box(kind, to);
            Directory.CreateDirectory(box);
            WriteAtomic(Path.Combine(box, _seq.ToString("D19") + tail), data);
        }

        internal static void Mail(ulong to, string text) => Mail("events", to, ".evt", Encoding.UTF8.GetBytes(text));

        // Reads and removes this user's mail of one kind, oldest first.
        internal static IEnumerable<(string Name, byte[] Data)> Take(string kind, string pattern)
        {
            string[] files = Directory.GetFiles(Box(kind, _me.m_SteamID), pattern);
            Array.Sort(files, StringComparer.Ordinal);
            foreach (string file in files)
            {
                byte[] data = File.ReadAllBytes(file);
                File.Delete(file);
                yield return (Path.GetFileNameWithoutExtension(file), data);
            }
        }

        // Folder-wide lock for read-modify-write of shared files.
        internal static IDisposable Lock()
        {
            while (true)
            {
                try
                {
                    return new FileStream(Path.Combine(Dir, "lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
                }
                catch (IOException)
                {
                    Thread.Sleep(1);
                }
            }
        }
    }

    public static class SteamUser
    {
        public static CSteamID GetSteamID() => SteamAPI.Me;
    }

    public static class SteamFriends
    {
        public static string GetPersonaName() => SteamAPI.Name;

        public static string GetFriendPersonaName(CSteamID steamIDFriend) => SteamAPI.UserName(steamIDFriend.m_SteamID);

        // The stand-in overlay invites every other user running with the same folder.
        public static void ActivateGameOverlayInviteDialog(CSteamID steamIDLobby)
        {
            // Steam's overlay only opens a dialog where the user picks friends, and a friend must
            // accept before their game sees GameLobbyJoinRequested_t. Here no dialog opens: each
            // invite is mailed at once and arrives as that callback on the receiver's next
            // RunCallbacks, with no choice and no acceptance.
            ulong me = SteamAPI.Me.m_SteamID;
            foreach (ulong user in SteamAPI.Users().Where(u => u != me))
                SteamAPI.Mail(user, $"invite {steamIDLobby.m_SteamID} {me}");
        }
    }
}
