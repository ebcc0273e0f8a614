// Stand-in for Steamworks.NET's SteamNetworking (P2P): each packet is a file in the receiver's box.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Steamworks
{
    public static class SteamNetworking
    {
        private const uint MaxPacket = 1024 * 1024;

        private struct Packet
        {
            public ulong From;
            public int Channel;
            public long Session;
            public byte[] Data;
        }

        private static readonly HashSet<ulong> _accepted = new HashSet<ulong>();
        private static readonly Dictionary<ulong, long> _asked = new Dictionary<ulong, long>();   // user -> their session we were asked about
        private static readonly Dictionary<ulong, long> _opened = new Dictionary<ulong, long>();  // user -> our session with them
        private static readonly HashSet<ulong> _failed = new HashSet<ulong>();
        private static readonly Dictionary<ulong, DateTime> _gone = new Dictionary<ulong, DateTime>();  // user -> since when sends find no one
        private const double TimeoutSeconds = 10;
        private static readonly List<Packet> _held = new List<Packet>();    // from users not accepted yet
        private static readonly List<Packet> _ready = new List<Packet>();   // readable, oldest first

        public static bool SendP2PPacket(CSteamID steamIDRemote, byte[] pubData, uint cubData, EP2PSend eP2PSendType, int nChannel)
        {
            ulong me = SteamAPI.Me.m_SteamID, to = steamIDRemote.m_SteamID;
            if (cubData > MaxPacket || cubData > pubData.Length) return false;
            if (!SteamAPI.Registered(to))
            {
                // As in Steam, what goes to a user who is gone is lost, and the session fails once it has timed out.
                if (!_gone.TryGetValue(to, out DateTime since)) _gone[to] = since = DateTime.UtcNow;
                if ((DateTime.UtcNow - since).TotalSeconds >= TimeoutSeconds && _failed.Add(to))
                    Dispatch.Post(new P2PSessionConnectFail_t { m_steamIDRemote = steamIDRemote, m_eP2PSessionError = (byte)EP2PSessionError.k_EP2PSessionErrorTimeout });
                return true;
            }
            _gone.Remove(to);
            _failed.Remove(to);
            // Sending to a user accepts their packets, as in Steam.
            Accept(to);
            byte[] data = new byte[cubData];
            Buffer.BlockCopy(pubData, 0, data, 0, (int)cubData);
            SteamAPI.Mail("p2p", to, $"_{me}_{nChannel}_{_opened[to]}.pkt", data);
            return true;
        }

        public static bool AcceptP2PSessionWithUser(CSteamID steamIDRemote)
        {
            _ = SteamAPI.Me;
            Accept(steamIDRemote.m_SteamID);
            return true;
        }

        public static bool CloseP2PSessionWithUser(CSteamID steamIDRemote)
        {
            ulong user = steamIDRemote.m_SteamID;
            _accepted.Remove(user);
            _asked.Remove(user);
            _failed.Remove(user);
            _held.RemoveAll(p => p.From == user);
            _ready.RemoveAll(p => p.From == user);
            return true;
        }

        public static bool IsP2PPacketAvailable(out uint pcubMsgSize, int nChannel = 0)
        {
            _ = SteamAPI.Me;
            int i = _ready.FindIndex(p => p.Channel == nChannel);
            if (i < 0)
            {
                Pull();
                i = _ready.FindIndex(p => p.Channel == nChannel);
            }
            pcubMsgSize = i < 0 ? 0 : (uint)_ready[i].Data.Length;
            return i >= 0;
        }

        public static bool ReadP2PPacket(byte[] pubDest, uint cubDest, out uint pcubMsgSize, out CSteamID psteamIDRemote, int nChannel = 0)
        {
            pcubMsgSize = 0;
            psteamIDRemote = CSteamID.Nil;
            int i = _ready.FindIndex(p => p.Channel == nChannel);
            if (i < 0 || _ready[i].Data.Length > cubDest) return false;
            Packet packet = _ready[i];
            _ready.RemoveAt(i);
            Buffer.BlockCopy(packet.Data, 0, pubDest, 0, packet.Data.Length);
            pcubMsgSize = (uint)packet.Data.Length;
            psteamIDRemote = new CSteamID(packet.From);
            return true;
        }

        // Moves arrived packets into memory; the first one from a user not accepted asks for a session.
        internal static void Pull()
        {
            foreach ((string name, byte[] data) in SteamAPI.Take("p2p", "*.pkt"))
            {
                string[] parts = name.Split('_');
                var packet = new Packet { From = ulong.Parse(parts[1]), Channel = int.Parse(parts[2]), Session = long.Parse(parts[3]), Data = data };
                if (_accepted.Contains(packet.From))
                {
                    _ready.Add(packet);
                    continue;
                }
                // Each new session of the sender (it closed and sent again) asks anew; what an unanswered one held is dropped.
                if (!_asked.TryGetValue(packet.From, out long asked) || asked != packet.Session)
                {
                    _held.RemoveAll(p => p.From == packet.From);
                    _asked[packet.From] = packet.Session;
                    Dispatch.Post(new P2PSessionRequest_t { m_steamIDRemote = new CSteamID(packet.From) });
                }
                _held.Add(packet);
            }
        }

        private static void Accept(ulong user)
        {
            if (!_accepted.Add(user)) return;
            _opened[user] = DateTime.UtcNow.Ticks;
            _asked.Remove(user);
            _ready.AddRange(_held.Where(p => p.From == user));
            _held.RemoveAll(p => p.From == user);
        }
    }
}
