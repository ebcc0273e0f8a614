using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;
using Xunit.Abstractions;
using Xunit.Sdk;

namespace Tests
{
    // Runs a class's tests in name order (T1, T2...): the world jobs of one pair move the players and change scenes.
    public sealed class JobsWorldOrder : ITestCaseOrderer
    {
        public IEnumerable<T> OrderTestCases<T>(IEnumerable<T> cases) where T : ITestCase =>
            cases.OrderBy(c => c.TestMethod.Method.Name, StringComparer.Ordinal);
    }

    public static class JobsWorld
    {
        // Sends the line again each second until its answer matches.
        public static Match Poll(GameProcess p, string line, string pattern, int seconds = 20)
        {
            var end = DateTime.UtcNow.AddSeconds(seconds);
            while (true)
            {
                try { return p.Ask(line, pattern, 1); }
                catch (XunitException) when (DateTime.UtcNow < end) { }
            }
        }

        public static CoopPair Start(string[] hostArgs, string[] guestArgs) =>
            CoopPair.OnFarm(new[] { "--coop-autostart", "--coop-godmode" }.Concat(hostArgs).ToArray(),
                new[] { "--coop-godmode" }.Concat(guestArgs).ToArray());
    }

    public sealed class JobsWorldFarmPair : IDisposable
    {
        public readonly CoopPair P = JobsWorld.Start(new string[0], new string[0]);
        public void Dispose() => P.Dispose();
    }

    // W38-W49 on the farm, started by the stand-in game's action lines.
    [TestCaseOrderer("Tests.JobsWorldOrder", "Tests")]
    public class JobsWorldFarmTests : IClassFixture<JobsWorldFarmPair>
    {
        private readonly GameProcess _host, _guest;

        public JobsWorldFarmTests(JobsWorldFarmPair f)
        {
            _host = f.P.Host;
            _guest = f.P.Guest;
        }

        [Fact]
        public void T1_W38_SpouseAndTractorShowOnPartner()
        {
            _host.WaitFor(@"\[Friends\] Amigo do parceiro apareceu \(2 partes\)");
            _guest.WaitFor(@"\[Friends\] Amigo do parceiro apareceu \(2 partes\)");
            int mark = _host.Mark;
            _guest.Ask("useitem", @"Trator do jogador local no espelho: TractorTunneler");
            _host.WaitFor(@"\[Friends\] Amigo do parceiro apareceu \(1 partes\)", 10, mark);
        }

        [Fact]
        public void T2_W39_W40_DropShowsOnPartnerAndPickupTakesItsCopy()
        {
            _host.Ask("drop Rose", "Rose caiu perto");
            Thread.Sleep(600);
            var at = JobsWorld.Poll(_host, "loot", @"Rose x1 em (\S+) auto").Groups[1].Value;
            JobsWorld.Poll(_guest, "loot", $@"Rose x1 em {Regex.Escape(at)} auto");
            int mark = _guest.Mark;
            _host.Ask("pickup", @"\[LootSync\] Peguei o item (\w+); avisando");
            _guest.WaitFor(@"\[LootSync\] O parceiro pegou o item \w+; tirando a cópia", 10, mark);
            mark = _guest.Mark;
            _guest.Ask("loot", @"\d+ itens no chão");
            Assert.Throws<XunitException>(() => _guest.WaitFor(@"Rose x1 em \S+ auto", 1, mark));
        }

        [Fact]
        public void T3_W40_GuestPickupIsGrantedByHost()
        {
            // The host steps 6 units further from the guest: the guest's drop lands 2.5-3.5 units out, where the host
            // standing by could take it first.
            var h = JobsCombat.Pos(_host);
            var g = JobsCombat.Pos(_guest);
            float dx = h.x - g.x, dy = h.y - g.y, len = (float)Math.Sqrt(dx * dx + dy * dy);
            if (len < 0.1f) { dx = 1f; dy = 0f; len = 1f; }
            float tx = h.x + 6f * dx / len, ty = h.y + 6f * dy / len;
            _host.Send(string.Format(CultureInfo.InvariantCulture, "move {0} {1}", tx - h.x, ty - h.y));
            JobsCombat.Poll(_host, "pos", @"\[Jogo\] pos (-?[\d.]+) (-?[\d.]+) cena",
                m => Math.Abs(JobsCombat.F(m.Groups[1]) - tx) < 0.2f && Math.Abs(JobsCombat.F(m.Groups[2]) - ty) < 0.2f);
            int money = int.Parse(_guest.Ask("state", @"dinheiro (\d+)").Groups[1].Value);
            _guest.Ask("drop Money", "Money caiu perto");
            Thread.Sleep(600);
            var id = _guest.Ask("pickup", @"\[LootSync\] Pedindo o item (\w+) ao host").Groups[1].Value;
            _host.WaitFor($@"\[LootSync\] Parceiro pediu o item {id}: é dele");
            JobsWorld.Poll(_guest, "state", $@"dinheiro {money + 5}\b", 10);
        }

        [Fact]
        public void T4_W42_ObjectAddedByHostAndRemovedByGuest()
        {
            _host.Ask("mvg add Chest 0 -4", @"Chest \(0, -4\)");
            JobsWorld.Poll(_guest, "mvg 0 -4", @"Chest \(0, -4\) Center estado In_View");
            _guest.Ask("mvg del 0 -4", @"nada em \(0, -4\)");
            JobsWorld.Poll(_host, "mvg 0 -4", @"nada em \(0, -4\)", 10);
        }

        [Fact]
        public void T5_W46_CampChoiceTakenWhileCampOnlyInView()
        {
            JobsWorld.Poll(_guest, "mvg -12 5", @"ScrollCamp .* estado In_View .* visível");
            JobsWorld.Poll(_guest, "loot", @"Heart x1 em \S+ usável fica");
            _guest.Ask("interact Loot_Heart", "usando Loot_Heart");
            JobsWorld.Poll(_host, "mvg -12 5", @"ScrollCamp .* estado Cleared .* escolhidos 1");
        }

        [Fact]
        public void T7_W43_GuestAsksHostFirst()
        {
            // Both open the chest at once: the host's copy changed first, so the guest is refused. The chest must be
            // drawn on the guest first (it comes into view a moment after the guest's last move). Which press the host
            // takes first is up to the two processes: a host slow to read its own line takes the guest's request
            // first and rightly grants it. Then a new chest takes the opened one's place and both try again.
            for (int tries = 1; ; tries++)
            {
                JobsWorld.Poll(_guest, "mvg 6 4", @"Chest \(6, 4\) .* b0\d{3} .* visível", 5);
                int first = _host.Mark;
                _host.Send("interact Mvg_Chest");
                _guest.Ask("interact Mvg_Chest", "usando Mvg_Chest");
                if (_host.WaitFor(@"Convidado pediu para usar Chest em 6,4: (negado|liberado)", 60, first).Groups[1].Value == "negado") break;
                Assert.True(tries < 3, "o pedido do convidado chegou antes do toque do host três vezes");
                // The grant keeps the host out of the cell, and lets the guest in without asking, for 3 s.
                Thread.Sleep(3000);
                _host.Ask("mvg del 6 4", @"nada em \(6, 4\)");
                _host.Ask("mvg add Chest 6 4", @"Chest \(6, 4\)");
            }
            JobsWorld.Poll(_guest, "fx", @"textos: .*O parceiro foi mais rápido", 5);
            // The guest is granted the golden chest; the host is kept out while the guest opens it.
            int mark = _host.Mark;
            _guest.Send("interact Mvg_GoldenChest");
            _host.WaitFor(@"Convidado pediu para usar GoldenChest em 10,-6: liberado", 10, mark);
            _host.Send("interact Mvg_GoldenChest");
            JobsWorld.Poll(_host, "fx", @"textos: .*O parceiro está usando", 5);
            JobsWorld.Poll(_host, "mvg 10 -6", @"GoldenChest .* estado Cleared");
        }

        [Fact]
        public void T6_W48_WellPourPlaysOnPartner()
        {
            _guest.Ask("well", "jogador no poço");
            JobsWorld.Poll(_host, "fx", @"sons: .*event:/Farm/WellBucket \(-4, 2\)", 10);
            // Both pour at once, then each leaves and pours again: a pour restarted by the partner's still ends.
            JobsPartner.Walk(_guest, 3, 0);
            int h = _host.Mark, g = _guest.Mark;
            _host.Send("well");
            _guest.Send("well");
            foreach (var (p, mark) in new[] { (_host, h), (_guest, g) })
            {
                int pours = int.Parse(p.WaitFor(@"jogador no poço \(água \d+, usos (\d+)\)", 10, mark).Groups[1].Value);
                // A well rests while its pour plays: each leaves and comes back until it pours again.
                for (var end = DateTime.UtcNow.AddSeconds(15); ; )
                {
                    JobsPartner.Walk(p, 3, 0);
                    p.Ask("well", "jogador no poço");
                    if (p.Ask("well", @"usos (\d+)\)").Groups[1].Value == (pours + 2).ToString()) break;
                    Assert.True(DateTime.UtcNow < end, p.Name + ": o poço não despejou de novo");
                }
            }
        }

        [Fact]
        public void T8_W49_DangerAreasDrawnOnGuest()
        {
            Assert.Matches(@"áreas de perigo: 0", _guest.Ask("fx", @"áreas de perigo: \d+").Value);
            _host.Ask("boss SummerBoss", "chefão SummerBoss começou");
            JobsWorld.Poll(_guest, "fx", @"áreas de perigo: [1-9]", 20);
            // The guest's copy of the ray has its art.
            Assert.False(_guest.Has("Sprite não encontrado"));
        }
    }

    public sealed class JobsWorldMapPair : IDisposable
    {
        public readonly CoopPair P = JobsWorld.Start(new[] { "--coop-testmap", "--coop-listchars" }, new[] { "--coop-testmap", "--coop-listchars" });
        public void Dispose() => P.Dispose();
    }

    // --coop-testmap on the farm (J71-J74, through W41, W43 and W45) and --coop-listchars (J86); the pair is left alone.
    public class JobsWorldMapTests : IClassFixture<JobsWorldMapPair>
    {
        private readonly GameProcess _host, _guest;

        public JobsWorldMapTests(JobsWorldMapPair f)
        {
            _host = f.P.Host;
            _guest = f.P.Guest;
        }

        [Fact]
        public void J71_MapObjectFlagsFlipBothWays()
        {
            var g = _guest.WaitFor(@"\[Teste\] (\w+) em (-?\d+),(-?\d+): Bool3 = True", 60);
            JobsWorld.Poll(_host, $"mvg {g.Groups[2]} {g.Groups[3]}", $@"{g.Groups[1]} .* b\d\d1\d ");
            var h = _host.WaitFor(@"\[Teste\] (\w+) em (-?\d+),(-?\d+): Bool3 = \w+, Bool4 = True", 60);
            JobsWorld.Poll(_guest, $"mvg {h.Groups[2]} {h.Groups[3]}", $@"{h.Groups[1]} .* b\d\d\d1 ");
        }

        [Fact]
        public void J72_GuestForagesASproutOnHostFarm()
        {
            var g = _guest.WaitFor(@"\[Teste\] Pisando no broto de erva em (-?\d+),(-?\d+)\.", 60);
            _host.WaitFor($@"\[FarmSync\] Erva removida pelo parceiro em {g.Groups[1]},{g.Groups[2]}\.");
            _host.WaitFor(@"\[LootSync\] Item \w+ do parceiro criado aqui \(WildSprout\)");
            // The sprout lies anywhere on the farm: the guest walks back to the middle, so that the map objects there
            // are on its screen when the interaction test runs (J74, at 40 s).
            var at = JobsCombat.Pos(_guest);
            _guest.Send(string.Format(CultureInfo.InvariantCulture, "move {0} {1}", 2f - at.x, 2f - at.y));
        }

        [Fact]
        public void J73_HostWakesObjectsAroundFarGuest()
        {
            var g = _guest.WaitFor(@"\[Teste\] Indo até (\w+) em (-?\d+),(-?\d+) \(\d+ de distância do host", 90);
            // The host's own camera is far away: the object is drawn there for the guest.
            JobsWorld.Poll(_host, $"mvg {g.Groups[2]} {g.Groups[3]}", $@"{g.Groups[1]} .* estado In_View .* visível");
        }

        [Fact]
        public void J74_GuestInteractionIsArbitratedByHost()
        {
            _host.WaitFor(@"\[Teste\] Interagindo com \w+ em", 70);
            var g = _guest.WaitFor(@"\[Teste\] Interagindo com (\w+) em", 70);
            _host.WaitFor($@"\[MapSync\] Convidado pediu para usar {g.Groups[1]} em -?\d+,-?\d+: (liberado|negado)\.");
        }

        [Fact]
        public void J86_CharactersListedOnBothSides()
        {
            foreach (var p in new[] { _host, _guest })
                foreach (var name in new[] { "Colhedor", "Lavradora", "Pastor" })
                    p.WaitFor($@"\[Personagem\] {name}: objetos .* \| upgrades .* \| amigos .* \| itens .* \| torretas ");
        }
    }

    public sealed class JobsWorldTownPair : IDisposable
    {
        public readonly CoopPair P = JobsWorld.Start(new[] { "--coop-testmap", "--coop-testbuy" }, new[] { "--coop-testmap", "--coop-testbuy" });

        public JobsWorldTownPair()
        {
            P.Host.Send("town");
            P.Guest.WaitFor(@"\[RunSync\] Cena Town pronta");
        }

        public void Dispose() => P.Dispose();
    }

    // The town: --coop-testmap's shop part (J75), --coop-testbuy (J76), shop shelves (W44), the gun shop's reroll (W51).
    [TestCaseOrderer("Tests.JobsWorldOrder", "Tests")]
    public class JobsWorldTownTests : IClassFixture<JobsWorldTownPair>
    {
        private readonly GameProcess _host, _guest;

        public JobsWorldTownTests(JobsWorldTownPair f)
        {
            _host = f.P.Host;
            _guest = f.P.Guest;
        }

        [Fact]
        public void T1_J75_ShopStockRemovedOnBothSides()
        {
            _guest.WaitFor(@"\[Teste\] Primeiro item da loja SeedShop comprado\.", 30);
            _host.WaitFor(@"\[MapSync\] Loja SeedShop, vaga \d: comprada pelo parceiro\.");
            _host.WaitFor(@"\[Teste\] Primeiro item da loja SeedShop comprado\.", 30);
            _guest.WaitFor(@"\[MapSync\] Loja SeedShop, vaga \d: comprada pelo parceiro\.");
            Assert.Equal(_host.Ask("shop SeedShop", @"SeedShop: (.*)").Groups[1].Value, _guest.Ask("shop SeedShop", @"SeedShop: (.*)").Groups[1].Value);
        }

        [Fact]
        public void T2_J76_GuestBuysAGunAndHostSeesIt()
        {
            var gun = _guest.WaitFor(@"\[Teste\] Comprando (\w+) na vaga \d por \d+", 30).Groups[1].Value;
            _guest.WaitFor($@"\[Teste\] convidado depois da compra: .*armas \[Pistol, {gun}\], arma atual {gun}");
            _host.WaitFor($@"\[RemotePlayer\] Arma do parceiro: {gun} ");
            _host.WaitFor(@"\[Teste\] host depois da compra do convidado: dinheiro \d+", 30);
        }

        [Fact]
        public void T3_W44_ShelvesRestockedAndBoughtOnPartner()
        {
            var shelf = _host.Ask("restock SeedShop", @"SeedShop: (.*)").Groups[1].Value;
            JobsWorld.Poll(_guest, "shop SeedShop", "SeedShop: " + Regex.Escape(shelf) + "$", 10);
            // The guest's restocks fill its shelves too (the gun shop's is its reroll's, which stays local); the seeds reach the host.
            foreach (var key in new[] { "WeaponShop", "SeedShop" })
                Assert.DoesNotContain(": -", shelf = _guest.Ask("restock " + key, key + ": (.*)").Groups[1].Value);
            JobsWorld.Poll(_host, "shop SeedShop", "SeedShop: " + Regex.Escape(shelf) + "$", 10);
            _guest.Ask("money 100", "dinheiro");
            _guest.Ask("buy 2 SeedShop", @"dinheiro \d+ -> \d+");
            JobsWorld.Poll(_host, "shop SeedShop", @"SeedShop: .* \| 2: - \|", 10);
        }

        [Fact]
        public void T4_W51_RerollPedestalPricesAndRefusals()
        {
            _host.Ask("money 100", "dinheiro");
            _host.Ask("interact Reroll", "usando GunShopRerollPedestal");
            JobsWorld.Poll(_host, "fx", @"textos: .*Armas roletadas! \(-20\)", 5);
            _host.Ask("interact Reroll", "usando GunShopRerollPedestal");
            JobsWorld.Poll(_host, "fx", @"textos: .*Armas roletadas! \(-35\)", 5);
            int money = int.Parse(_host.Ask("state", @"dinheiro (\d+)").Groups[1].Value);
            _host.Ask("money " + (-money), "dinheiro 0");
            _host.Ask("interact Reroll", "usando GunShopRerollPedestal");
            JobsWorld.Poll(_host, "fx", @"textos: .*UI_NotEnoughMoney", 5);
            // The guest bought a gun today (J76): its shop is closed for rerolls.
            _guest.WaitFor(@"\[Teste\] convidado depois da compra", 30);
            _guest.Ask("interact Reroll", "usando GunShopRerollPedestal");
            JobsWorld.Poll(_guest, "fx", @"textos: .*Loja fechada hoje!", 5);
        }
    }
}
