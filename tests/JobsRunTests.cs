using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace Tests
{
    /// <summary>Console helpers of the shared-run jobs.</summary>
    internal static class JobsRun
    {
        /// <summary>Sends the line (an unknown "fim" after it marks the end of its answer); true when an answer line matches.</summary>
        public static bool Shows(GameProcess p, string line, string pattern) => JobsConnect.Shows(p, line, pattern);

        /// <summary>Repeats the line until an answer matches (bounded) and returns the match.</summary>
        public static Match Until(GameProcess p, string line, string pattern, int seconds = 20) => JobsConnect.Until(p, line, pattern, seconds);

        /// <summary>The guest joins by the panel (address typed, "Entrar") once the host listens.</summary>
        public static void Join(CoopPair pair)
        {
            pair.Host.WaitFor(@"\[Net\] WaitingForPlayer: ", 60);
            Until(pair.Guest, "gui", @"^Button: Entrar$", 60);
            var mark = pair.Host.Mark;
            pair.Guest.Send("type 127.0.0.1:" + pair.Port);
            pair.Guest.Send("click Entrar");
            pair.Host.WaitFor(@"\[Net\] Connected: Bia entrou!", 30, mark);
        }

        public static int Int(GameProcess p, string line, string pattern) => int.Parse(p.Ask(line, pattern).Groups[1].Value);

        public static string User0(GameProcess p, string file) => Path.Combine(p.Folder, "Saves", "User0", file);

        /// <summary>The process's BepInEx log so far (the plug-in's lines in order).</summary>
        public static string[] Log(GameProcess p)
        {
            using (var f = new FileStream(Path.Combine(p.Folder, "BepInEx", "LogOutput.log"), FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var r = new StreamReader(f))
                return r.ReadToEnd().Split('\n');
        }
    }

    /// <summary>A run started by the host's --coop-autostart; the guest adds a harvest (--coop-testharvest); nobody dies of hits.</summary>
    public sealed class JobsRunWorldPair : IDisposable
    {
        public readonly CoopPair Pair = new CoopPair(new[] { "--coop-host-ip", "local", "--coop-autostart", "--coop-godmode" },
            new[] { "--coop-godmode", "--coop-testharvest" }, false);

        public JobsRunWorldPair()
        {
            // The host is in its run before the guest comes.
            Pair.Host.WaitFor(@"\[Jogo\] Dia 1 começou na fazenda\.", 60);
            Thread.Sleep(1500);
            JobsRun.Join(Pair);
            Pair.Guest.WaitFor(@"\[RunSync\] Cena Farm pronta, avisando o host\.");
            Pair.Host.WaitFor(@"\[RunSync\] Parceiro carregou Farm\. Mundo sincronizado\.");
        }

        public void Dispose() => Pair.Dispose();
    }

    public class JobsRunWorldTests : IClassFixture<JobsRunWorldPair>
    {
        private readonly CoopPair _pair;
        private GameProcess Host => _pair.Host;
        private GameProcess Guest => _pair.Guest;

        public JobsRunWorldTests(JobsRunWorldPair fixture)
        {
            _pair = fixture.Pair;
        }

        // J67, J28, J29, J30: the host starts alone, sends its world only once the guest is there; the guest loads it
        // through its own save name (deleted afterwards) and answers SceneReady.
        [Fact]
        public void HostWorldReachesTheGuestThroughItsOwnSaveName()
        {
            Host.WaitFor(@"\[Teste\] Iniciando partida nova automaticamente\.");
            Guest.WaitFor(@"\[RunSync\] Mundo do host recebido \(Farm, dia 1, \d+ KB\)\.");
            Guest.WaitFor(@"\[RunSync\] Carregando Farm do host \(época \d+\)\.");
            var log = JobsRun.Log(Host).ToList();
            int joined = log.FindIndex(l => l.Contains("[Net] Connected: Bia entrou!"));
            var sent = Enumerable.Range(0, log.Count).Where(i => Regex.IsMatch(log[i], @"\[RunSync\] Mundo enviado \(Farm, dia 1, \d+ KB -> \d+ KB\)\.")).ToList();
            Assert.True(joined >= 0 && sent.Count == 1 && sent[0] > joined, "mundo mandado sem parceiro");
            Assert.False(File.Exists(JobsRun.User0(Guest, "coop_sync.json")));
            Guest.Ask("state", @"cena Farm estado LoadFarmScene emRun True dia \d+ ");
            JobsRun.Until(Guest, "gui", @"^Label: Convidado no mundo do host\.$");
            JobsRun.Until(Host, "gui", @"^Label: Você é o host\. Parceiro no mesmo mundo\.$");
            Assert.False(JobsRun.Shows(Host, "gui", @"Aguardando o parceiro carregar"));
        }

        // J32, J33: the guest can't start a run, lead to the final boss or walk off to town on its own.
        [Fact]
        public void GuestCannotStartARunOrChangeSceneAlone()
        {
            Guest.Ask("start", @"\[Aviso\] Você está conectado como convidado: o host é quem inicia a partida\.");
            Guest.Ask("finalboss", @"\[Aviso\] Só o host pode iniciar a batalha final\.");
            Guest.Send("town");
            Thread.Sleep(1000);
            Guest.Ask("state", @"cena Farm estado LoadFarmScene emRun True");
            Host.Ask("state", @"cena Farm estado LoadFarmScene emRun True");
        }

        // J39: the guest's own save file stays as it was; the same line saves on the host.
        [Fact]
        public void GuestOwnSaveFileIsNeverOverwritten()
        {
            var mine = JobsRun.User0(Guest, "run.json");
            Directory.CreateDirectory(Path.GetDirectoryName(mine));
            File.WriteAllText(mine, "{\"Day\":7}");
            Guest.Ask("save", @"\[Jogo\] salvo");
            Host.Ask("save", @"\[Jogo\] salvo");
            Assert.Equal("{\"Day\":7}", File.ReadAllText(mine));
            Assert.True(File.Exists(JobsRun.User0(Host, "run.json")));
        }

        // J44, J45, J46, J43: one clock; the guest's skip goes through the host; the host's night (with more
        // monsters for two) reaches the guest.
        [Fact]
        public void ClockPhasesAndTimeSkipsAreShared()
        {
            var clock = @"hora ([\d.]+)/";
            float h = float.Parse(Host.Ask("time", clock).Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture);
            float g = float.Parse(Guest.Ask("time", clock).Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture);
            Assert.InRange(g - h, -3f, 3f);
            var mark = Host.Mark;
            Guest.Ask("ff 10", @"\[Time\] Tempo do convidado enviado ao host: adiantar 10");
            Host.WaitFor(@"\[Time\] Tempo do parceiro aplicado: adiantar 10", 10, mark);
            Host.Send("night");
            JobsRun.Until(Guest, "time", @"fase Night");
            Host.WaitFor(@"\[Balance\] Primeiro monstro extra da noite \(2 jogadores, quantidade 1\.5x\)\.");
        }

        // J47: a reward screen leaves the shared clock running (the player turns untargetable); the pause menu pauses.
        [Fact]
        public void RewardScreensDoNotStopTheSharedClock()
        {
            Guest.Ask("reward", @"tela de recompensa aberta, escala do tempo 1");
            Guest.WaitFor(@"\[TimeSync\] Upgrade/recompensa aberto \(UiScreenReward\): tempo ativo, jogador inalvejável\.");
            var mark = Guest.Mark;
            Guest.Ask("reward", @"tela de recompensa fechada, escala do tempo 1");
            Guest.WaitFor(@"\[TimeSync\] Upgrade/recompensa fechado \(UiScreenReward\): inalvejabilidade removida\.", 10, mark);
            Guest.Ask("pause", @"tela de pausa aberta, escala do tempo 0");
            Guest.Ask("pause", @"tela de pausa fechada, escala do tempo 1");
        }

        // J58: money and roses changed on either side show on the other; an item the guest picks up reaches the host.
        [Fact]
        public void WalletAndInventoryAreShared()
        {
            int money = JobsRun.Int(Host, "money 0", @"dinheiro (\d+)");
            Guest.Ask("money 25", @"dinheiro \d+");
            JobsRun.Until(Host, "money 0", @"dinheiro " + (money + 25) + "$");
            int roses = JobsRun.Int(Guest, "roses 0", @"rosas (\d+)");
            Host.Ask("roses 2", @"rosas \d+");
            JobsRun.Until(Guest, "roses 0", @"rosas " + (roses + 2) + "$");
            Guest.Ask("drop WildSprout 2", @"WildSprout caiu perto do jogador\.");
            JobsRun.Until(Guest, "pickup", @"jogador foi até WildSprout");
            Host.WaitFor(@"\[ResourceSync\] Inventário: WildSprout = \d+ \(do parceiro\)\.", 15);
        }

        // J56: with the worlds alike, two checks in a row leave the guest's panel without a difference.
        [Fact]
        public void WorldCheckShowsNoDifferenceWhenTheWorldsMatch()
        {
            Thread.Sleep(11000);
            Assert.True(JobsRun.Shows(Guest, "gui", @"^Label: Convidado no mundo do host\.$"));
            Assert.False(JobsRun.Shows(Guest, "gui", @"Diferente do host"));
        }

        // J82, J57, J45, J34, J29, J32, J42, J40: the guest's harvest joins the host's receipt; the night's end takes both
        // to town, the downed guest revived with its own gun; the mayor's cutscene plays on both; the host leads back.
        [Fact]
        public void DayEndTakesBothToTownAndBack()
        {
            Guest.Ask("gun Shotgun", @"arma na mão: Shotgun");
            Guest.Ask("die", @"\[Aviso\] Você caiu! Se o parceiro sobreviver até o fim do dia, você volta\.");
            Host.WaitFor(@"\[Aviso\] Bia caiu!", 10);
            JobsRun.Until(Host, "gui", @"^Label: Seu parceiro caiu! Sobreviva até o amanhecer\.$");
            Host.WaitFor(@"\[Tally\] Colheita do convidado somada à do dia: Milho \(agora 3\)\.", 30);
            int g = Guest.Mark;
            Host.Ask("day", @"\[Tally\] Resumo do dia mandado ao convidado \(3 itens\)\.");
            Guest.WaitFor(@"\[Tally\] Resumo do dia mostrando a lista do host \(3 itens", 10, g);
            Guest.WaitFor(@"\[Jogo\] A noite terminou\.", 10, g);
            Guest.WaitFor(@"\[RunSync\] Cena Town pronta, avisando o host\.", 30, g);
            Assert.False(JobsRun.Shows(Guest, "gui", @"Revive no próximo dia"));
            Assert.False(JobsRun.Shows(Host, "gui", @"Seu parceiro caiu"));
            Guest.Ask("gun", @"armas: Pistol, Shotgun \|");
            Host.Ask("gun", @"armas: Pistol \|");
            g = Guest.Mark;
            Host.Ask("mayor", @"Prefeita: nível \d+ da estação\.");
            Guest.WaitFor(@"\[Jogo\] Prefeita: nível \d+ da estação\.", 10, g);
            Guest.Ask("farm", @"\[Aviso\] Só o host pode voltar para a fazenda; você vai junto quando ele for\.");
            Guest.Ask("state", @"cena Town");
            g = Guest.Mark;
            Host.Send("farm");
            Guest.WaitFor(@"\[RunSync\] Mundo do host recebido \(Farm, dia 2, ", 20, g);
            Guest.WaitFor(@"\[RunSync\] Cena Farm pronta, avisando o host\.", 30, g);
            // The same weeds and crust on both sides, once what changed while the guest loaded has crossed (the host's grid
            // digest, every 2 s, mends what a single change missed).
            string Weeds(GameProcess p) => string.Join("/", p.Ask("farminfo", @"ervas (\d+) .* crosta (\d+),").Groups.Values.Skip(1));
            var end = DateTime.UtcNow.AddSeconds(10);
            string h, c;
            while ((h = Weeds(Host)) != (c = Weeds(Guest)) && DateTime.UtcNow < end) Thread.Sleep(250);
            Assert.Equal(h, c);
        }
    }

    /// <summary>Runs that end: the host's --coop-autostart starts the first, --coop-autonext leads back from town.</summary>
    public sealed class JobsRunEndPair : IDisposable
    {
        public readonly CoopPair Pair = new CoopPair(new[] { "--coop-host-ip", "local", "--coop-autostart", "--coop-autonext",
            "--coop-godmode" }, new[] { "--coop-godmode" }, false);

        public JobsRunEndPair()
        {
            JobsRun.Join(Pair);
            Pair.Guest.WaitFor(@"\[RunSync\] Cena Farm pronta, avisando o host\.");
        }

        public void Dispose() => Pair.Dispose();
    }

    public class JobsRunEndTests : IClassFixture<JobsRunEndPair>
    {
        private readonly CoopPair _pair;
        private GameProcess Host => _pair.Host;
        private GameProcess Guest => _pair.Guest;

        public JobsRunEndTests(JobsRunEndPair fixture)
        {
            _pair = fixture.Pair;
        }

        /// <summary>
        /// Both connected and in the host's run on the farm (the host starts a new run when it has none), once the host
        /// knows the guest is there: before that, the host's own fall would end the run.
        /// </summary>
        private void InRun()
        {
            if (JobsRun.Shows(Guest, "gui", @"^Button: Entrar$")) JobsRun.Join(_pair);
            if (!JobsRun.Shows(Host, "state", @"emRun True"))
            {
                var g = Guest.Mark;
                Host.Send("start");
                Guest.WaitFor(@"\[RunSync\] Cena Farm pronta, avisando o host\.", 30, g);
            }
            JobsRun.Until(Host, "gui", @"^Label: Você é o host\. Parceiro no mesmo mundo\.$", 30);
        }

        // J34, J69: the downed host comes back at half health on the way to town; --coop-autonext leads both back.
        [Fact]
        public void DownedHostRevivesInTownAndAutonextLeadsBothBack()
        {
            InRun();
            int day = JobsRun.Int(Host, "state", @"dia (\d+)");
            var g = Guest.Mark;
            Host.Ask("die", @"\[Aviso\] Você caiu! Se o parceiro sobreviver até o fim do dia, você volta\.");
            Guest.WaitFor(@"\[Aviso\] Ana caiu!", 10, g);
            JobsRun.Until(Guest, "gui", @"^Label: Seu parceiro caiu! Sobreviva até o amanhecer\.$");
            g = Guest.Mark;
            var h = Host.Mark;
            Host.Send("day");
            Host.WaitFor(@"\[RunSync\] Parceiro carregou Town\. Mundo sincronizado\.", 30, h);
            Host.Ask("state", @"cena Town .* vida 2/4");
            Assert.False(JobsRun.Shows(Guest, "gui", @"Seu parceiro caiu"));
            Host.WaitFor(@"\[Teste\] Voltando para a fazenda automaticamente\.", 30, h);
            Guest.WaitFor(@"\[RunSync\] Mundo do host recebido \(Farm, dia " + (day + 1) + ", ", 20, g);
            Guest.WaitFor(@"\[RunSync\] Cena Farm pronta, avisando o host\.", 30, g);
        }

        // J36, J38, J31, J41: the host's victory sends the guest home with the victory in its own profile; back in the
        // lobby, the year the host picks shows on the guest's sign.
        [Fact]
        public void VictoryReachesTheGuestWithItsProgressAndTheLobbyYear()
        {
            InRun();
            var g = Guest.Mark;
            Host.Send("win");
            Guest.WaitFor(@"\[RunSync\] Progresso permanente: VictoryHandler\.OnVictory executado com sucesso para o convidado\.", 10, g);
            Guest.WaitFor(@"\[RunSync\] Saindo da partida co-op: Vitória! A partida terminou\.", 10, g);
            Guest.WaitFor(@"\[RunSync\] Fora da partida co-op; saves liberados de novo\.", 20, g);
            Assert.Matches(@"""Victories"":[1-9]", File.ReadAllText(JobsRun.User0(Guest, "profile.json")));
            Host.Ask("year 2", @"ano 2, placa Ano 2");
            JobsRun.Until(Guest, "year", @"ano 2, placa Ano 2");
            Host.Ask("year 1", @"ano 1, placa Ano 1");
            JobsRun.Until(Guest, "year", @"ano 1, placa Ano 1");
        }

        // J34, J35, J36: with the guest down, the host's death ends the run for both.
        [Fact]
        public void BothDownEndsTheRunForBoth()
        {
            InRun();
            var h = Host.Mark;
            Guest.Ask("die", @"\[Aviso\] Você caiu!");
            Host.WaitFor(@"\[Aviso\] Bia caiu!", 10, h);
            var g = Guest.Mark;
            Host.Send("die");
            Guest.WaitFor(@"\[RunSync\] Saindo da partida co-op: Fim de jogo: os dois caíram\.", 10, g);
            Guest.WaitFor(@"\[RunSync\] Fora da partida co-op; saves liberados de novo\.", 20, g);
            JobsRun.Until(Host, "state", @"cena MainMenu estado Lost emRun False");
            // Out of the run nobody is down any more, on the host as on the guest.
            Assert.False(JobsRun.Shows(Host, "gui", @"Revive no próximo dia|Sobreviva até o amanhecer"));
        }

        // J36, J37: the host leaving its run sends the guest home.
        [Fact]
        public void HostLeavingSendsTheGuestHome()
        {
            InRun();
            var g = Guest.Mark;
            Host.Send("farmhouse");
            Guest.WaitFor(@"\[RunSync\] Saindo da partida co-op: O host saiu da partida\.", 10, g);
            Guest.WaitFor(@"\[RunSync\] Fora da partida co-op; saves liberados de novo\.", 20, g);
            Guest.Ask("state", @"cena MainMenu estado MainMenu emRun False");
        }

        // J37, J28: the guest leaves for its farmhouse, the host plays on; joining again brings the host's world.
        [Fact]
        public void GuestLeavesAndRejoinsTheHostRun()
        {
            InRun();
            var h = Host.Mark;
            var g = Guest.Mark;
            Guest.Send("farmhouse");
            Guest.WaitFor(@"\[Net\] Offline: Desconectado\.", 10, g);
            Host.WaitFor(@"\[Net\] WaitingForPlayer: Bia desconectou\.", 10, h);
            JobsRun.Until(Guest, "state", @"cena MainMenu estado MainMenu emRun False");
            Host.Ask("state", @"emRun True");
            h = Host.Mark;
            g = Guest.Mark;
            InRun();
            Host.WaitFor(@"\[RunSync\] Mundo enviado \(Farm, ", 10, h);
            Guest.WaitFor(@"\[RunSync\] Cena Farm pronta, avisando o host\.", 30, g);
        }
    }
}
