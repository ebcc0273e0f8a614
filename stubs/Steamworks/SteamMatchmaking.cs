// Stand-in for Steamworks.NET's SteamMatchmaking: each lobby is a file (owner, size, members, data) in the shared folder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Steamworks
{
    public static class SteamMatchmaking
    {
        private const ulong LobbyInstance = 0x20000UL << 32;
        private static readonly Random _random = new Random();

        private sealed class Lobby
        {
            public ulong Owner;
            public int Max;
            public List<ulong> Members = new List<ulong>();
            public Dictionary<string, string> Data = new Dictionary<string, string>();
        }

        /// <summary>
        /// eLobbyType is ignored, so every lobby is stored and reachable alike, whereas in Steam
        /// the type decides who can find or join the lobby.
        /// </summary>
        public static SteamAPICall_t CreateLobby(ELobbyType eLobbyType, int cMaxMembers)
        {
            ulong me = SteamAPI.Me.m_SteamID, id;
            using (SteamAPI.Lock())
            {
                do id = new CSteamID(new AccountID_t((uint)_random.Next(1, int.MaxValue)), EUniverse.k_EUniversePublic, EAccountType.k_EAccountTypeChat).m_SteamID | LobbyInstance;
                while (File.Exists(PathOf(id)));
                Write(id, new Lobby { Owner = me, Max = cMaxMembers, Members = { me } });
            }
            SteamAPI.Lobbies.Add(id);
            return Dispatch.PostResult(new LobbyCreated_t { m_eResult = EResult.k_EResultOK, m_ulSteamIDLobby = id });
        }

        public static SteamAPICall_t JoinLobby(CSteamID steamIDLobby)
        {
            ulong me = SteamAPI.Me.m_SteamID, id = steamIDLobby.m_SteamID;
            var response = EChatRoomEnterResponse.k_EChatRoomEnterResponseDoesntExist;
            Lobby lobby = Edit(id, l =>
            {
                if (!l.Members.Contains(me) && l.Members.Count >= l.Max)
                {
                    response = EChatRoomEnterResponse.k_EChatRoomEnterResponseFull;
                    return;
                }
                if (!l.Members.Contains(me)) l.Members.Add(me);
                response = EChatRoomEnterResponse.k_EChatRoomEnterResponseSuccess;
            });
            if (response == EChatRoomEnterResponse.k_EChatRoomEnterResponseSuccess)
            {
                SteamAPI.Lobbies.Add(id);
                Notify(id, lobby.Members, me, EChatMemberStateChange.k_EChatMemberStateChangeEntered);
            }
            return Dispatch.PostResult(new LobbyEnter_t { m_ulSteamIDLobby = id, m_EChatRoomEnterResponse = (uint)response });
        }

        public static void LeaveLobby(CSteamID steamIDLobby)
        {
            SteamAPI.Lobbies.Remove(steamIDLobby.m_SteamID);
            Drop(steamIDLobby.m_SteamID, SteamAPI.Me.m_SteamID, EChatMemberStateChange.k_EChatMemberStateChangeLeft);
        }

        public static string GetLobbyData(CSteamID steamIDLobby, string pchKey)
        {
            Lobby lobby = Read(steamIDLobby.m_SteamID);
            return lobby != null && lobby.Data.TryGetValue(pchKey, out string value) ? value : "";
        }

        // Only the owner may set data.
        public static bool SetLobbyData(CSteamID steamIDLobby, string pchKey, string pchValue)
        {
            ulong me = SteamAPI.Me.m_SteamID;
            bool set = false;
            Edit(steamIDLobby.m_SteamID, l =>
            {
                if (l.Owner != me) return;
                l.Data[pchKey] = pchValue;
                set = true;
            });
            return set;
        }

        /// <summary>
        /// Member counts, members and owner are read from the lobby file whether or not the local
        /// user is in the lobby, whereas Steam gives them only to members.
        /// </summary>
        public static int GetNumLobbyMembers(CSteamID steamIDLobby) => Read(steamIDLobby.m_SteamID)?.Members.Count ?? 0;

        public static CSteamID GetLobbyMemberByIndex(CSteamID steamIDLobby, int iMember)
        {
            List<ulong> members = Read(steamIDLobby.m_SteamID)?.Members;
            return members != null && iMember >= 0 && iMember < members.Count ? new CSteamID(members[iMember]) : CSteamID.Nil;
        }

        public static CSteamID GetLobbyOwner(CSteamID steamIDLobby)
        {
            Lobby lobby = Read(steamIDLobby.m_SteamID);
            return lobby != null ? new CSteamID(lobby.Owner) : CSteamID.Nil;
        }

        // Members whose process stopped without leaving are dropped as disconnected (run from RunCallbacks).
        internal static void DropStale()
        {
            foreach (ulong id in SteamAPI.Lobbies.ToArray())
            {
                foreach (ulong user in Read(id)?.Members.Where(u => !SteamAPI.Registered(u)).ToArray() ?? new ulong[0])
                    Drop(id, user, EChatMemberStateChange.k_EChatMemberStateChangeDisconnected);
            }
        }

        // Takes a member out (the next one becomes owner, the last one out deletes the lobby) and tells the others.
        private static void Drop(ulong id, ulong user, EChatMemberStateChange change)
        {
            bool removed = false;
            Lobby lobby = Edit(id, l =>
            {
                removed = l.Members.Remove(user);
                if (l.Owner == user && l.Members.Count > 0) l.Owner = l.Members[0];
            });
            if (removed) Notify(id, lobby.Members, user, change);
        }

        // Every member but the one who changed hears of it.
        private static void Notify(ulong id, List<ulong> members, ulong user, EChatMemberStateChange change)
        {
            foreach (ulong member in members.Where(m => m != user))
                SteamAPI.Mail(member, $"chat {id} {user} {(uint)change}");
        }

        private static string PathOf(ulong id) => Path.Combine(SteamAPI.Dir, "lobbies", id + ".lobby");

        // Read-modify-write under the folder lock; null when the lobby is gone.
        private static Lobby Edit(ulong id, Action<Lobby> change)
        {
            using (SteamAPI.Lock())
            {
                Lobby lobby = Read(id);
                if (lobby == null) return null;
                change(lobby);
                Write(id, lobby);
                return lobby;
            }
        }

        // Lines: owner, size, members, then escaped key=value pairs.
        private static Lobby Read(ulong id)
        {
            string[] lines;
            try
            {
                lines = File.ReadAllLines(PathOf(id));
            }
            catch (IOException)
            {
                return null;
            }
            var lobby = new Lobby { Owner = ulong.Parse(lines[0]), Max = int.Parse(lines[1]) };
            lobby.Members.AddRange(lines[2].Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Select(ulong.Parse));
            foreach (string[] pair in lines.Skip(3).Select(l => l.Split('=')))
                lobby.Data[Uri.UnescapeDataString(pair[0])] = Uri.UnescapeDataString(pair[1]);
            return lobby;
        }

        private static void Write(ulong id, Lobby lobby)
        {
            if (lobby.Members.Count == 0)
            {
                File.Delete(PathOf(id));
                return;
            }
            var text = new StringBuilder();
            text.AppendLine(lobby.Owner.ToString()).AppendLine(lobby.Max.ToString()).AppendLine(string.Join(" ", lobby.Members));
            foreach (KeyValuePair<string, string> pair in lobby.Data)
                text.AppendLine(Uri.EscapeDataString(pair.Key) + "=" + Uri.EscapeDataString(pair.Value));
            SteamAPI.WriteAtomic(PathOf(id), Encoding.UTF8.GetBytes(text.ToString()));
        }
    }
}
