using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;

namespace Tests
{
    /// <summary>
    /// A host and a guest of the example on this machine, each in its own folder, meeting through a
    /// Steam folder of their own and joined by direct IP on a free port of 127.0.0.1.
    /// </summary>
    public sealed class CoopPair : IDisposable
    {
        public readonly GameProcess Host;
        public readonly GameProcess Guest;
        public readonly int Port = FreePort();
        public readonly string SteamDir = Directory.CreateTempSubdirectory("coop-steam-").FullName;

        public CoopPair(string[] hostArgs, string[] guestArgs, bool connect = true)
        {
            var config = new[] { "[Direct]", "Port = " + Port };
            Host = new GameProcess(SteamDir, 1001, "Ana", config,
                (connect ? new[] { "--coop-host-ip", "local" } : new string[0]).Concat(hostArgs).ToArray());
            Guest = new GameProcess(SteamDir, 1002, "Bia", config,
                (connect ? new[] { "--coop-join-ip", "127.0.0.1:" + Port } : new string[0]).Concat(guestArgs).ToArray());
            if (!connect) return;
            Host.WaitFor(@"\[Net\] Connected: Bia entrou!");
            Guest.WaitFor(@"\[Net\] Connected: Conectado a Ana!");
        }

        /// <summary>A joined pair, once the guest has loaded the host's farm and the host knows it.</summary>
        public static CoopPair OnFarm(string[] hostArgs, string[] guestArgs)
        {
            var p = new CoopPair(hostArgs, guestArgs);
            p.Guest.WaitFor(@"\[RunSync\] Cena Farm pronta");
            p.Host.WaitFor(@"\[RunSync\] Parceiro carregou Farm");
            return p;
        }

        public static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            var port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        public void Dispose()
        {
            Guest.Dispose();
            Host.Dispose();
            try { Directory.Delete(SteamDir, true); } catch (Exception) { }
        }
    }
}
