/*
 * Tests NetSession's direct TCP mode inside this one test process. xUnit builds a new instance for
 * each test, so every test gets a free port, a fresh host and guest session, and a Dispose that
 * closes both. Nothing moves on its own: Pump steps the frame clock and ticks the given sessions
 * in a loop until a condition holds, and fails after 10 s with each session's status and last
 * message. Connect starts the host, then the guest, and pumps until both report connected.
 */
using System;
using System.IO;
using System.Linq;
using AtomicropsOnline;
using AtomicropsOnline.Net;
using BepInEx.Logging;
using UnityEngine.StandIn;
using Xunit;

namespace Tests
{
    /// <summary>Two sessions in one process over TCP on 127.0.0.1, as the panel's direct-IP buttons start them.</summary>
    public class NetSessionTests : IDisposable
    {
        private readonly int _port = CoopPair.FreePort();
        private readonly NetSession _host = NewSession();
        private readonly NetSession _guest = NewSession();

        private static NetSession NewSession()
        {
            // The game starts Steam before the plug-in makes its session.
            if (Plugin.Log == null) Steamworks.SteamAPI.Init();
            Plugin.Log ??= new ManualLogSource("Teste");
            return new NetSession();
        }

        /// <summary>Runs frames and ticks the sessions until the condition holds (at most 10 s).</summary>
        private static void Pump(Func<bool> until, params NetSession[] sessions)
        {
            var end = DateTime.UtcNow.AddSeconds(10);
            while (!until())
            {
                Assert.True(DateTime.UtcNow < end, "tempo esgotado: " + string.Join("; ", sessions.Select(s => s.Status + " " + s.LastMessage)));
                Frames.Step();
                foreach (var s in sessions) s.Tick();
                // The short sleep gives the sockets time between ticks, so the loop does not spin
                // while data is in flight.
                System.Threading.Thread.Sleep(5);
            }
        }

        private void Connect()
        {
            // The game starts a session inside a frame, so the clock it reads is this frame's. Without a frame first it
            // is the last test's frame, or none, perhaps over 45 s old, and a guest whose connect hasn't completed by
            // its first tick times out at once.
            Frames.Step();
            _host.HostDirect(_port, true);
            _guest.JoinDirect("127.0.0.1", _port);
            Pump(() => _host.IsConnected && _guest.IsConnected, _host, _guest);
        }

        public void Dispose()
        {
            _guest.Dispose();
            _host.Dispose();
        }

        [Fact]
        public void GuestReachesConnectedThroughHelloAndWelcome()
        {
            // A new session starts Offline and stays so until HostDirect or JoinDirect is called.
            Assert.Equal(NetStatus.Offline, _host.Status);
            Connect();
            Assert.True(_host.IsHost && _guest.IsClient);
            Assert.True(_host.IsDirect && _guest.IsDirect);
            // The Welcome carries the host's persona name.
            Assert.Equal(Steamworks.SteamFriends.GetPersonaName(), _guest.PeerName);
        }

        [Fact]
        public void WrongProtocolIsRejectedWithItsMessage()
        {
            _host.HostDirect(_port, true);
            // A bare TcpTransport acts as a client and sends a Hello built by hand with values
            // that the host must refuse, then reads the reply.
            var raw = new TcpTransport();
            string reject = null;
            raw.OnConnectedToHost += () =>
            {
                var w = PacketIO.Begin(PacketType.Hello, out var ms);
                w.Write(22);
                w.Write("0.7.0");
                w.Write("Velho");
                raw.Send(TcpTransport.DirectPeer, ms.GetBuffer(), (int)ms.Length, true);
            };
            raw.OnPacket += (from, data, len) =>
            {
                var r = new BinaryReader(new MemoryStream(data, 0, len));
                // A reply starts with its packet type byte, and a Reject carries its reason as a
                // string after that byte.
                if ((PacketType)r.ReadByte() == PacketType.Reject) reject = r.ReadString();
            };
            raw.Connect("127.0.0.1", _port);
            // The raw transport is not a session, so it is polled inside the condition while Pump
            // ticks only the host.
            Pump(() => { raw.Poll(); return reject != null; }, _host);
            raw.Stop();
            Assert.Contains("Versão diferente do mod", reject);
            // After the rejection the host must still be waiting for a player, not connected and
            // not offline.
            Assert.Equal(NetStatus.WaitingForPlayer, _host.Status);
        }

        [Fact]
        public void SecondClientIsTurnedAwayWhileOneIsConnected()
        {
            Connect();
            using var third = NewSession();
            third.JoinDirect("127.0.0.1", _port);
            // The third session must end Offline with the lost-connection message while the first
            // pair stays connected.
            Pump(() => third.Status == NetStatus.Offline, _host, _guest, third);
            Assert.StartsWith("Conexão direta perdida", third.LastMessage);
            Assert.True(_host.IsConnected && _guest.IsConnected);
        }

        [Fact]
        public void PingGivesARoundTripTime()
        {
            Connect();
            // Pump runs until the first ping reply is measured, and the time must then fall
            // between 0.001 and 2000 ms.
            Pump(() => _guest.PingMs > 0f, _host, _guest);
            Assert.InRange(_guest.PingMs, 0.001f, 2000f);
        }

        [Fact]
        public void DisconnectEndsGuestAndHostWaitsAgain()
        {
            Connect();
            var lost = 0;
            // The handler is added after connecting, so it counts only the loss caused by Leave.
            _host.OnPeerLost += () => lost++;
            _guest.Leave();
            Pump(() => _host.Status == NetStatus.WaitingForPlayer, _host);
            Assert.Equal(NetStatus.Offline, _guest.Status);
            Assert.Equal(1, lost);
            // " desconectou." is 13 characters, so this compares the exact end of the host's
            // message.
            Assert.Equal(" desconectou.", _host.LastMessage.Substring(_host.LastMessage.Length - 13));
        }

        [Fact]
        public void BlobOfSeveralChunksArrivesWhole()
        {
            Connect();
            // 500000 bytes from a fixed seed of 7 give the same data on every run and need several
            // chunks, and the kind 1 and the two metadata bytes must arrive unchanged beside them.
            var payload = new byte[500000];
            new Random(7).NextBytes(payload);
            byte[] got = null, meta = null;
            _guest.OnBlob += (kind, m, data) => { meta = m; got = data; };
            _host.SendBlob(1, new byte[] { 9, 8 }, payload);
            Pump(() => got != null, _host, _guest);
            Assert.Equal(new byte[] { 9, 8 }, meta);
            Assert.True(payload.SequenceEqual(got));
        }
    }
}
