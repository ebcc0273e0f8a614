using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using AtomicropsOnline.Net;
using Xunit;

namespace Tests
{
    /// <summary>Console helpers of the connect jobs: read the panel (gui) or an action line's answer until it shows.</summary>
    internal static class JobsConnect
    {
        public static readonly string[] None = new string[0];

        /// <summary>Sends the line once; true when an answer line matches.</summary>
        public static bool Shows(GameProcess p, string line, string pattern)
        {
            var mark = p.Mark;
            p.Send(line);
            p.Send("fim");
            p.WaitFor(@"^\[Jogo\] \? fim$", 10, mark);
            return Seen(p, pattern, mark);
        }

        /// <summary>True when a line from <paramref name="mark"/> on matches (no waiting).</summary>
        public static bool Seen(GameProcess p, string pattern, int mark)
        {
            try
            {
                p.WaitFor(pattern, 0, mark);
                return true;
            }
            catch (Xunit.Sdk.XunitException)
            {
                return false;
            }
        }

        /// <summary>Repeats the line until an answer matches (bounded), and returns that match.</summary>
        public static Match Until(GameProcess p, string line, string pattern, int seconds = 15)
        {
            var end = DateTime.UtcNow.AddSeconds(seconds);
            while (true)
            {
                var mark = p.Mark;
                if (Shows(p, line, pattern)) return p.WaitFor(pattern, 0, mark);
                if (DateTime.UtcNow > end) return p.WaitFor(pattern, 0, mark);
                Thread.Sleep(200);
            }
        }

        public static string SteamId(uint account) => (76561197960265728UL + account).ToString();
    }

    /// <summary>Host and guest joined by the flags --coop-host-ip local / --coop-join-ip, in the main menu.</summary>
    public sealed class JobsConnectMenuPair : IDisposable
    {
        public readonly CoopPair Pair = new CoopPair(JobsConnect.None, JobsConnect.None);
        public void Dispose() => Pair.Dispose();
    }

    public class JobsConnectMenuTests : IClassFixture<JobsConnectMenuPair>
    {
        private readonly CoopPair _pair;
        private GameProcess Host => _pair.Host;
        private GameProcess Guest => _pair.Guest;

        public JobsConnectMenuTests(JobsConnectMenuPair fixture)
        {
            _pair = fixture.Pair;
        }

        // J01–J04, J06, J20, J64, J65: loaded, patched, configured, session made, both joined by the flags.
        [Fact]
        public void LoadsConfiguresAndJoinsByTheFlags()
        {
            foreach (var p in new[] { Host, Guest })
            {
                p.WaitFor(@"\[Harmony\] \d+ patches aplicados, 0 falharam\.");
                p.WaitFor(@"Atomicrops Online v0\.8\.0 carregado\. Pressione F8 para o painel\.");
                p.WaitFor(@"Sessão de rede inicializada\.");
            }
            Host.WaitFor(@"\[Net\] WaitingForPlayer: Aguardando conexão direta na porta " + _pair.Port + @"\.\.\.");
            Guest.WaitFor(@"\[Net\] Connecting: Conectando a 127\.0\.0\.1:" + _pair.Port + @"\.\.\.");
            var cfg = File.ReadAllText(Path.Combine(Host.Folder, "BepInEx", "config", "galderio.atomicrops.online.cfg"));
            foreach (var entry in new[] { "[General]", "ToggleOverlay = F8", "[Debug]", "DumpPlayer = F9", "[Direct]",
                "Port = " + _pair.Port, "LastAddress = 127.0.0.1", "[Balance]", "MonsterHealthPerPlayer = 0.5" })
                Assert.Contains(entry, cfg);
            // Online, both keep running without focus.
            Host.Ask("screen", @"segundo plano True");
            Guest.Ask("screen", @"segundo plano True");
        }

        // J08, J09, J10, J11, J21: the panel per side, F8 hides it (the centre line stays), F9 without a player.
        [Fact]
        public void PanelShowsPartnerPingAndRolesAndHotkeysWork()
        {
            JobsConnect.Until(Host, "gui", @"^Label: Parceiro  Bia   Ping [1-9]\d* ms$");
            Assert.True(JobsConnect.Shows(Host, "gui", @"^Label: Você é o host\. Inicie ou continue uma partida\.$"));
            Assert.True(JobsConnect.Shows(Host, "gui", @"^Button: Desconectar$"));
            Assert.True(JobsConnect.Shows(Guest, "gui", @"^Label: Parceiro  Ana   Ping \d+ ms$"));
            Assert.True(JobsConnect.Shows(Guest, "gui", @"^Label: Convidado: aguardando o host entrar numa partida\.$"));

            Guest.Send("key F8");
            Assert.False(JobsConnect.Shows(Guest, "gui", @"^Label: ATOMICROPS ONLINE$"));
            Assert.True(JobsConnect.Shows(Guest, "gui", @"^Label: Aguardando o host iniciar ou continuar uma partida\.$"));
            Guest.Send("key F8");
            Assert.True(JobsConnect.Shows(Guest, "gui", @"^Label: ATOMICROPS ONLINE$"));

            Host.Ask("key F9", @"\[Dump\] Nenhum jogador ativo\.");
        }

        // J11, J12, J13: F11 and Alt+Enter toggle the screen (with a toast); the video menu's choices are applied.
        [Fact]
        public void FullScreenKeysAndVideoMenuApplyResolutions()
        {
            var before = Host.Ask("screen", @"tela \d+x\d+ (\w+)").Groups[1].Value;
            var full = before != "Windowed";
            Host.Ask("key F11", full ? @"\[Video\] Aplicando resolução: 1280x720 \(Windowed\)" : @"\[Video\] Aplicando resolução: 1920x1080 \(FullScreenWindow\)");
            Assert.True(JobsConnect.Shows(Host, "gui", full ? @"^Label: Resolução: 1280x720 \(Janela\)$" : @"^Label: Resolução: 1920x1080 \(Tela Cheia\)$"));
            Host.Ask("key LeftAlt+Return", @"\[Aviso\] Resolução: " + (full ? @"1920x1080 \(Tela Cheia\)" : @"1280x720 \(Janela\)"));
            Host.Ask("screen", "tela " + (full ? "1920x1080 FullScreenWindow" : "1280x720 Windowed"));

            Host.Ask("video window 0", @"\[Jogo\] window 0");
            Host.Ask("video res 1", @"\[Video\] Menu de opções aplicando 1600x900 \(Windowed\)");
            JobsConnect.Until(Host, "screen", "tela 1600x900 Windowed");
            Host.Send("video window 1");
            Host.Ask("video submit", @"\[Jogo\] Vídeo: 1600x900 FullScreenWindow");
            Host.Ask("key F11", @"\[Video\] Aplicando resolução: 1280x720 \(Windowed\)");
            Host.Ask("key F11", @"\[Video\] Aplicando resolução: 1920x1080 \(FullScreenWindow\)");
        }

        // J61, J62: game look loaded; the panel follows the game's language and comes back to Portuguese.
        [Fact]
        public void PanelFollowsTheGameLanguage()
        {
            Host.WaitFor(@"\[UI\] Visual do jogo carregado \(fonte Helvegica_White, títulos Atomitype_Gold\)\.");
            Host.Send("lang en");
            JobsConnect.Until(Host, "gui", @"^Label: You are the host\. Start or continue a run\.$");
            Assert.True(JobsConnect.Shows(Host, "gui", @"^Button: Disconnect$"));
            Assert.True(JobsConnect.Shows(Host, "gui", @"^Label: Partner  Bia   Ping \d+ ms$"));
            Host.Send("lang de");
            JobsConnect.Until(Host, "gui", @"^Button: Trennen$");
            Host.Send("lang pt");
            JobsConnect.Until(Host, "gui", @"^Button: Desconectar$");
        }

        // J06, J17, J18, J26: leave from either side by the panel, what the other side shows, and rejoin through the field.
        [Fact]
        public void PanelLeaveAndRejoinFromEitherSide()
        {
            var port = _pair.Port.ToString();
            var h = Host.Mark;
            Guest.Send("click Desconectar");
            Host.WaitFor(@"\[Net\] WaitingForPlayer: Bia desconectou\.", 15, h);
            Guest.WaitFor(@"\[Net\] Offline: Desconectado\.", 15);
            Assert.True(JobsConnect.Shows(Host, "gui", @"^Label: Bia desconectou\.$"));
            Assert.True(JobsConnect.Shows(Host, "gui", @"^Button: Parar de hospedar$"));
            Assert.False(JobsConnect.Shows(Host, "gui", @"^Button: Convidar amigo \(Steam\)$"));
            JobsConnect.Until(Guest, "screen", @"segundo plano False");

            // An empty field does nothing; an address with its port joins and is saved.
            var g = Guest.Mark;
            Guest.Send("type ");
            Guest.Send("click Entrar");
            Assert.True(JobsConnect.Shows(Guest, "gui", @"^Button: Hospedar por IP \(porta " + port + @"\)$"));
            Assert.False(JobsConnect.Seen(Guest, "Conectando", g));
            Guest.Send("type 127.0.0.1:" + port);
            Guest.Send("click Entrar");
            Guest.WaitFor(@"\[Net\] Connected: Conectado a Ana!", 15, g);
            Host.WaitFor(@"\[Net\] Connected: Bia entrou!", 15, h);
            Assert.Contains("LastAddress = 127.0.0.1:" + port, File.ReadAllText(Path.Combine(Guest.Folder, "BepInEx", "config", "galderio.atomicrops.online.cfg")));

            // The host leaves: the guest is told, the host hosts again by its button, and the guest joins on the default port.
            g = Guest.Mark;
            h = Host.Mark;
            Host.Send("click Desconectar");
            Guest.WaitFor(@"\[Net\] O host encerrou a sessão\.", 15, g);
            Host.WaitFor(@"\[Net\] Offline: Desconectado\.", 15, h);
            JobsConnect.Until(Host, "screen", @"segundo plano False");
            Host.Send("click Hospedar por IP (porta " + port + ")");
            Host.WaitFor(@"\[Net\] WaitingForPlayer: Aguardando conexão direta na porta " + port + @"\.\.\.", 15, h);
            JobsConnect.Until(Host, "screen", @"segundo plano True");
            Guest.Send("type 127.0.0.1");
            Guest.Send("click Entrar");
            Guest.WaitFor(@"\[Net\] Connecting: Conectando a 127\.0\.0\.1:" + port + @"\.\.\.", 15, g);
            Guest.WaitFor(@"\[Net\] Connected: Conectado a Ana!", 15, g);
            Host.WaitFor(@"\[Net\] Connected: Bia entrou!", 15, h);
            Assert.Matches(new Regex(@"^LastAddress = 127\.0\.0\.1\r?$", RegexOptions.Multiline), File.ReadAllText(Path.Combine(Guest.Folder, "BepInEx", "config", "galderio.atomicrops.online.cfg")));
        }
    }

    /// <summary>A joined pair in a run on the farm.</summary>
    public sealed class JobsConnectRunPair : IDisposable
    {
        public readonly CoopPair Pair = new CoopPair(JobsConnect.None, JobsConnect.None);

        public JobsConnectRunPair()
        {
            Pair.Host.Send("start");
            Pair.Host.WaitFor(@"\[RunSync\] Parceiro carregou Farm\. Mundo sincronizado\.");
        }

        public void Dispose() => Pair.Dispose();
    }

    public class JobsConnectRunTests : IClassFixture<JobsConnectRunPair>
    {
        private readonly CoopPair _pair;

        public JobsConnectRunTests(JobsConnectRunPair fixture)
        {
            _pair = fixture.Pair;
        }

        // J22: each side's position reaches the other's avatar of it.
        [Fact]
        public void PlayerStateStreamMovesThePartnerAvatar()
        {
            foreach (var (me, other, dx) in new[] { (_pair.Host, _pair.Guest, 3), (_pair.Guest, _pair.Host, -2) })
            {
                // The walk takes some frames: the avatar must stand where it ends.
                var (x, y) = JobsPartner.Walk(me, dx, 1);
                JobsConnect.Until(other, "look AtomicropsOnline_RemotePlayer",
                    FormattableString.Invariant($@"AtomicropsOnline_RemotePlayer em {x:0.##},{y:0.##},"));
            }
        }

        // J09, J10: role lines in a run; F9 writes the player's hierarchy.
        [Fact]
        public void PanelShowsRolesInTheRunAndF9DumpsThePlayer()
        {
            JobsConnect.Until(_pair.Host, "gui", @"^Label: Você é o host\. Parceiro no mesmo mundo\.$");
            JobsConnect.Until(_pair.Guest, "gui", @"^Label: Convidado no mundo do host\.$");
            var mark = _pair.Guest.Mark;
            _pair.Guest.Send("key F9");
            _pair.Guest.WaitFor(@"\[Dump\] Jogador 'Player' na cena Farm \(\d+\)", 10, mark);
            _pair.Guest.WaitFor(@"^ *\+ RigRoot  \[Animator, \]", 10, mark);
        }
    }

    /// <summary>Steam: lobby, invite, launch argument, foreign lobby, members only; each test makes its own processes.</summary>
    public class JobsConnectSteamTests
    {
        private static CoopPair Unjoined()
        {
            var pair = new CoopPair(JobsConnect.None, JobsConnect.None, connect: false);
            pair.Host.WaitFor(@"Sessão de rede inicializada\.");
            pair.Guest.WaitFor(@"Sessão de rede inicializada\.");
            return pair;
        }

        // J14, J15, J16, J23, J26: host a lobby, the invite is accepted, leave and invite again, the host closes.
        [Fact]
        public void LobbyInviteJoinLeaveAndInviteAgain()
        {
            using var pair = Unjoined();
            var (host, guest) = (pair.Host, pair.Guest);
            host.Send("click Hospedar partida (Steam)");
            host.WaitFor(@"\[Net\] CreatingLobby: Criando lobby\.\.\.");
            host.WaitFor(@"\[Net\] WaitingForPlayer: Lobby criado\. Convide seu amigo\.");
            var lobby = guest.WaitFor(@"\[Lobby\] Convite aceito para lobby (\d+)").Groups[1].Value;
            Assert.Contains("mod=galderio.atomicrops.online", File.ReadAllText(Path.Combine(pair.SteamDir, "lobbies", lobby + ".lobby")));
            guest.WaitFor(@"\[Net\] Connecting: Conectando a Ana\.\.\.");
            host.WaitFor(@"\[P2P\] Pedido de sessão de " + JobsConnect.SteamId(1002) + ": aceito");
            host.WaitFor(@"\[Net\] Connected: Bia entrou!");
            guest.WaitFor(@"\[Net\] Connected: Conectado a Ana!");

            var h = host.Mark;
            var g = guest.Mark;
            guest.Send("click Desconectar");
            host.WaitFor(@"\[Net\] WaitingForPlayer: Bia (saiu do lobby|desconectou)\.", 15, h);
            Assert.True(JobsConnect.Shows(host, "gui", @"^Button: Fechar lobby$"));
            host.Send("click Convidar amigo (Steam)");
            guest.WaitFor(@"\[Lobby\] Convite aceito para lobby " + lobby, 15, g);
            guest.WaitFor(@"\[Net\] Connected: Conectado a Ana!", 15, g);
            host.WaitFor(@"\[Net\] Connected: Bia entrou!", 15, h);

            // The host closes: the guest is told; the guest's last packet, from outside the lobby now, is refused.
            h = host.Mark;
            g = guest.Mark;
            host.Send("click Desconectar");
            guest.WaitFor(@"\[Net\] O host (fechou o lobby|encerrou a sessão)\.", 15, g);
            host.WaitFor(@"\[P2P\] Pedido de sessão de " + JobsConnect.SteamId(1002) + ": recusado", 15, h);
            guest.WaitFor(@"\[Net\] Offline: Desconectado\.", 15, g);
            Assert.Empty(Directory.GetFiles(Path.Combine(pair.SteamDir, "lobbies"), "*.lobby"));
        }

        // J07, J19, J16, J20: a guest that quits leaves; +connect_lobby joins the open lobby; a lobby without the tag, or a
        // full one, is refused.
        [Fact]
        public void QuitLeavesAndLaunchArgumentJoinsOnlyTheModsLobby()
        {
            using var pair = Unjoined();
            pair.Host.Send("click Hospedar partida (Steam)");
            pair.Guest.WaitFor(@"\[Net\] Connected: Conectado a Ana!");
            pair.Host.WaitFor(@"\[Net\] Connected: Bia entrou!");
            var h = pair.Host.Mark;
            var g = pair.Guest.Mark;
            pair.Guest.Send("quit");
            pair.Host.WaitFor(@"\[Net\] WaitingForPlayer: Bia (saiu do lobby|desconectou)\.", 15, h);
            // Steam is still up while the plug-in says goodbye.
            pair.Guest.WaitFor(@"\[Net\] Offline: Desconectado\.", 10, g);
            Assert.False(pair.Guest.Has("Steam não iniciada"));

            var lobby = Path.GetFileNameWithoutExtension(Directory.GetFiles(Path.Combine(pair.SteamDir, "lobbies"), "*.lobby").Single());
            const string foreign = "109775240917200001";
            File.WriteAllLines(Path.Combine(pair.SteamDir, "lobbies", foreign + ".lobby"),
                new[] { JobsConnect.SteamId(1001), "4", JobsConnect.SteamId(1001), "mod=outro.jogo" });
            using var cida = new GameProcess(pair.SteamDir, 1003, "Cida", null, "+connect_lobby", lobby, "+connect_lobby", "nenhum");
            using var duda = new GameProcess(pair.SteamDir, 1004, "Duda", null, "+connect_lobby", foreign);
            cida.WaitFor(@"\[Net\] JoiningLobby: Entrando no lobby\.\.\.");
            cida.WaitFor(@"\[Net\] Connected: Conectado a Ana!");
            pair.Host.WaitFor(@"\[Net\] Connected: Cida entrou!", 30, h);
            duda.WaitFor(@"\[Net\] Esse lobby não é do Atomicrops Online\.");
            duda.WaitFor(@"\[Net\] Offline: Desconectado\.");
            Assert.False(pair.Host.Has("Duda"));

            // The lobby is full now: a third player is turned away at the door.
            using var eli = new GameProcess(pair.SteamDir, 1005, "Eli", null, "+connect_lobby", lobby);
            eli.WaitFor(@"\[Net\] Não foi possível entrar no lobby\.");
            Assert.False(pair.Host.Has("Eli"));
        }
    }

    public class JobsConnectFrameTests
    {
        // J05: the guest's Steam mail box turns into a file: its net system throws every frame and is warned of once,
        // while the run system after it goes on (the guest goes down and its centre line says so).
        [Fact]
        public void AFailingSystemIsWarnedOnceAndTheOthersGoOn()
        {
            using var pair = new CoopPair(JobsConnect.None, JobsConnect.None, connect: false);
            pair.Host.WaitFor(@"Sessão de rede inicializada\.");
            pair.Guest.WaitFor(@"Sessão de rede inicializada\.");
            pair.Host.Send("click Hospedar partida (Steam)");
            pair.Guest.WaitFor(@"\[Net\] Connected: Conectado a Ana!");
            pair.Host.Send("start");
            pair.Guest.WaitFor(@"\[RunSync\] Cena Farm pronta, avisando o host\.");

            var box = Path.Combine(pair.SteamDir, "p2p", JobsConnect.SteamId(1002));
            for (var i = 0; !File.Exists(box); i++)
            {
                Assert.True(i < 50, "a caixa não virou arquivo");
                try
                {
                    Directory.Delete(box, true);
                    File.WriteAllText(box, "");
                }
                catch (Exception e) when (e is IOException || e is UnauthorizedAccessException) { }
            }
            pair.Guest.WaitFor(@"\[net\] Erro no loop: System\.IO\.\w+Exception");
            var h = pair.Host.Mark;
            pair.Guest.Ask("die", @"\[Aviso\] Você caiu!");
            pair.Host.WaitFor(@"\[Aviso\] Bia caiu!", 10, h);
            JobsConnect.Until(pair.Guest, "gui", @"^Label: Você caiu! Revive no próximo dia \(se o parceiro sobreviver\)\.$");
            Assert.Single(JobsRun.Log(pair.Guest), l => l.Contains("Erro no loop"));
        }
    }

    /// <summary>One process each: the simulated partner, the timeouts, the profile per window.</summary>
    public class JobsConnectAloneTests : IDisposable
    {
        private readonly string _steamDir = Directory.CreateTempSubdirectory("coop-steam-").FullName;

        public void Dispose()
        {
            try { Directory.Delete(_steamDir, true); } catch (Exception) { }
        }

        // J24: --coop-simulated connects to an echo: ~300 ms ping, the own world comes back whole, the avatar shadows the player.
        [Fact]
        public void SimulatedPartnerEchoesTheOwnPackets()
        {
            using var p = new GameProcess(_steamDir, 1001, "Ana", null, "--coop-simulated");
            p.WaitFor(@"\[Net\] Connected: Conectado ao parceiro simulado \(eco\)\.");
            var ping = JobsConnect.Until(p, "gui", @"^Label: Parceiro  Parceiro simulado   Ping ([1-9]\d+) ms$");
            Assert.InRange(int.Parse(ping.Groups[1].Value), 200, 600);
            p.Send("start");
            p.WaitFor(@"\[RunSync\] Mundo enviado \(Farm");
            JobsConnect.Until(p, "gui", @"^Label: Aguardando o parceiro carregar a fazenda\.\.\.$");
            p.Send("move 3 1");
            JobsConnect.Until(p, "look AtomicropsOnline_RemotePlayer", @"AtomicropsOnline_RemotePlayer em 3,1,");
            p.Send("click Desconectar");
            p.WaitFor(@"\[Net\] Offline: Desconectado\.");
        }

        // Reliable packets due at the same moment keep their send order (the blob's begin before its chunks).
        [Fact]
        public void LoopbackKeepsReliableOrderOnTies()
        {
            var t = new LoopbackTransport { LatencyMs = 0f, JitterMs = 0f, LossPercent = 0f };
            var got = new List<int>();
            t.OnPacket += (from, data, len) => got.Add(data[0]);
            for (var i = 0; i < 40; i++) t.Send(LoopbackTransport.FakePeer, new[] { (byte)i }, 1, true);
            t.Poll();
            Assert.Equal(Enumerable.Range(0, 40), got);
        }

        // J25: a host that never answers ends the guest's try; a guest gone silent is dropped by the host, which waits again.
        [Fact]
        public void SilentPartnersTimeOutAfter45Seconds()
        {
            var silent = new TcpListener(IPAddress.Loopback, 0);
            silent.Start();
            var hostPort = CoopPair.FreePort();
            using var guest = new GameProcess(_steamDir, 1002, "Bia", null, "--coop-join-ip", "127.0.0.1:" + ((IPEndPoint)silent.LocalEndpoint).Port);
            using var host = new GameProcess(_steamDir, 1001, "Ana", new[] { "[Direct]", "Port = " + hostPort }, "--coop-host-ip", "local");
            host.WaitFor(@"\[Net\] WaitingForPlayer: Aguardando conexão direta");
            using var mute = new TcpClient();
            mute.Connect(IPAddress.Loopback, hostPort);
            var w = PacketIO.Begin(PacketType.Hello, out var ms);
            w.Write(23);
            w.Write("0.8.0");
            w.Write("Mudo");
            mute.GetStream().Write(BitConverter.GetBytes((int)ms.Length).Concat(ms.ToArray()).ToArray());
            host.WaitFor(@"\[Net\] Connected: Mudo entrou!");
            guest.WaitFor(@"\[Net\] Connecting: Conectando a 127\.0\.0\.1");
            host.WaitFor(@"\[Net\] WaitingForPlayer: Conexão perdida \(timeout\)\.", 60);
            guest.WaitFor(@"\[Net\] Tempo esgotado esperando o host\.", 60);
            guest.WaitFor(@"\[Net\] Offline: Desconectado\.");
            silent.Stop();
        }

        // J27, J56: a world of two chunks from a host on a bare socket: between them the guest shows how much came, then
        // loads it; a world check that differs twice in a row shows on the guest's panel.
        [Fact]
        public void WorldInChunksShowsItsProgressAndADifferingCheckShows()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            using var guest = new GameProcess(_steamDir, 1002, "Bia", null, "--coop-join-ip", "127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port);
            var accept = listener.AcceptTcpClientAsync();
            Assert.True(accept.Wait(30000), "o convidado não conectou");
            using var socket = accept.Result;
            var stream = socket.GetStream();
            void Send(PacketType type, Action<BinaryWriter> body)
            {
                var w = PacketIO.Begin(type, out var ms);
                body(w);
                stream.Write(BitConverter.GetBytes((int)ms.Length).Concat(ms.ToArray()).ToArray());
            }
            Send(PacketType.Welcome, w => w.Write("Ana"));
            guest.WaitFor(@"\[Net\] Connected: Conectado a Ana!");

            // A day-3 world padded to one and a half chunks, sent without GZip as RunSync does when it can't compress.
            var world = System.Text.Encoding.UTF8.GetBytes("{\"Day\":3" + new string(' ', 307200 - 9) + "}");
            var meta = new MemoryStream();
            var mw = new BinaryWriter(meta);
            mw.Write(5);
            mw.Write((byte)1);
            mw.Write(3);
            mw.Write(false);
            mw.Write(false);
            mw.Write(world.Length);
            Send(PacketType.BlobBegin, w => { w.Write(1); w.Write((byte)1); w.Write(world.Length); w.Write((int)meta.Length); w.Write(meta.ToArray()); });
            Send(PacketType.BlobChunk, w => { w.Write(1); w.Write(0); w.Write(204800); w.Write(world, 0, 204800); });
            JobsConnect.Until(guest, "gui", @"^Label: Recebendo mundo do host\.\.\. 66%$");
            Assert.False(guest.Has(@"Mundo do host recebido"));
            Send(PacketType.BlobChunk, w => { w.Write(1); w.Write(204800); w.Write(102400); w.Write(world, 204800, 102400); });
            guest.WaitFor(@"\[RunSync\] Mundo do host recebido \(Farm, dia 3, 300 KB\)\.");
            guest.WaitFor(@"\[RunSync\] Cena Farm pronta, avisando o host\.");
            guest.Ask("state", @"cena Farm .* dia 3 ");
            Assert.False(JobsConnect.Shows(guest, "gui", @"Recebendo mundo"));

            for (var i = 0; i < 2; i++)
                Send(PacketType.WorldCheck, w => { w.Write((byte)1); w.Write("plantas"); w.Write(99); w.Write(1); });
            guest.WaitFor(@"\[Divergência\] plantas: host 99 \(código 1\), convidado 0 \(código -?\d+\)\.");
            JobsConnect.Until(guest, "gui", @"^Label: Diferente do host: plantas$");
            listener.Stop();
        }

        // J26: with nobody joined, "Parar de hospedar", "Fechar lobby" (its lobby gone) and "Cancelar" each go back offline.
        [Fact]
        public void StopCloseAndCancelGoBackOffline()
        {
            var silent = new TcpListener(IPAddress.Loopback, 0);
            silent.Start();
            var port = CoopPair.FreePort();
            using var p = new GameProcess(_steamDir, 1005, "Eva", new[] { "[Direct]", "Port = " + port });
            p.WaitFor(@"Sessão de rede inicializada\.");
            foreach (var (host, waiting, stop) in new[] { ("Hospedar por IP (porta " + port + ")", "Aguardando conexão direta", "Parar de hospedar"),
                ("Hospedar partida (Steam)", "Lobby criado", "Fechar lobby") })
            {
                var m = p.Mark;
                p.Send("click " + host);
                p.WaitFor(@"\[Net\] WaitingForPlayer: " + waiting, 15, m);
                JobsConnect.Until(p, "gui", "^Button: " + Regex.Escape(stop) + "$");
                p.Send("click " + stop);
                p.WaitFor(@"\[Net\] Offline: Desconectado\.", 15, m);
            }
            Assert.Empty(Directory.GetFiles(Path.Combine(_steamDir, "lobbies"), "*.lobby"));
            var mark = p.Mark;
            p.Send("type 127.0.0.1:" + ((IPEndPoint)silent.LocalEndpoint).Port);
            p.Send("click Entrar");
            p.WaitFor(@"\[Net\] Connecting: Conectando a 127\.0\.0\.1", 15, mark);
            JobsConnect.Until(p, "gui", @"^Button: Cancelar$");
            p.Send("click Cancelar");
            p.WaitFor(@"\[Net\] Offline: Desconectado\.", 15, mark);
            JobsConnect.Until(p, "gui", @"^Button: Entrar$");
            silent.Stop();
        }

        // J66: --coop-user n keeps this window's profile and save apart.
        [Fact]
        public void CoopUserUsesItsOwnSaveFolder()
        {
            using var p = new GameProcess(_steamDir, 1003, "Cida", null, "--coop-user", "3");
            p.WaitFor(@"\[Teste\] Usando perfil/save do usuário 3\.");
            p.Ask("save", @"\[Jogo\] salvo");
            Assert.NotEmpty(Directory.GetFiles(Path.Combine(p.Folder, "Saves", "User3")));
            Assert.False(Directory.Exists(Path.Combine(p.Folder, "Saves", "User0")));
        }
    }
}
