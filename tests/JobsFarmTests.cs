/*
 * Farm-sync tests that share one host and guest pair of game processes: xUnit builds JobsFarmPair
 * once for the whole class, and every test takes new tiles from its counter, so tests never work
 * on the same ground. Each test drives one side with console commands and then reads the other
 * side's tile through farminfo, polling with Until because the partner's change arrives after a
 * delay. Log lines tagged [FarmSync], [LootSync], [Upgrades], [Time] or [Tally] are matched from a
 * mark taken before the action, so older lines cannot satisfy a check.
 */
using System;
using System.Text.RegularExpressions;
using Xunit;
using Xunit.Sdk;

namespace Tests
{
    /// <summary>A host and a guest on the farm (godmode, so the night kills nobody), with the farm's test flags on.</summary>
    public sealed class JobsFarmPair : IDisposable
    {
        /// <summary>
        /// Both sides get godmode and the power-sow flag, only the host gets --coop-autostart, and
        /// only the guest gets the ability and harvest test flags that the J85 and J82 tests watch.
        /// </summary>
        public readonly CoopPair Pair = new CoopPair(
            new[] { "--coop-autostart", "--coop-godmode", "--coop-testpowersow" },
            new[] { "--coop-godmode", "--coop-testpowersow", "--coop-testability", "--coop-testharvest" });
        private int _next;

        public JobsFarmPair()
        {
            // The fixture is ready only after the guest logs that the Farm scene is ready, so no
            // test starts on a scene that has not loaded yet.
            Pair.Guest.WaitFor(@"\[RunSync\] Cena Farm pronta");
        }

        // The next empty tile of the host's farm, away from the test flags' rows; even x and y, so no
        // four crops make a large one.
        public string Tile()
        {
            while (true)
            {
                // Each index maps to a grid of 14 columns, two tiles apart: i = 0 gives "10 10", i
                // = 13 gives "36 10" and i = 14 gives "10 12". _next never goes back, so a tile is
                // offered at most once for the fixture, and tiles the host does not report as
                // "vazio" are skipped.
                int i = _next++;
                string t = $"{10 + 2 * (i % 14)} {10 + 2 * (i / 14)}";
                if (Info(Pair.Host, t).Groups[1].Value == "vazio") return t;
            }
        }

        public static Match Info(GameProcess p, string tile) =>
            p.Ask("farminfo " + tile, $@"Fazenda: .*; em \({tile.Replace(" ", ", ")}\): (.*)$");

        // Asks for the tile until its description matches (the partner's change may still be on its way).
        public static Match Until(GameProcess p, string tile, string pattern, int seconds = 15)
        {
            var end = DateTime.UtcNow.AddSeconds(seconds);
            while (true)
            {
                var m = Info(p, tile);
                // The returned match is the one against the description, so a caller's groups
                // refer to its own pattern.
                var d = Regex.Match(m.Groups[1].Value, pattern);
                if (d.Success) return d;
                if (DateTime.UtcNow > end)
                    throw new XunitException($"{p.Name}: em {tile} '{m.Groups[1].Value}', esperado /{pattern}/");
                // The tile is asked for again every 300 ms, and on timeout the error quotes the
                // last description seen.
                System.Threading.Thread.Sleep(300);
            }
        }

        // One piece of grid work (it reports when done).
        public static Match Work(GameProcess p, string line, string done) => p.Ask(line, @"\[Jogo\] " + done + @".* em \(");

        public void Dispose() => Pair.Dispose();
    }

    public class JobsFarmTests : IClassFixture<JobsFarmPair>
    {
        private readonly JobsFarmPair _f;
        private GameProcess Host => _f.Pair.Host;
        private GameProcess Guest => _f.Pair.Guest;

        public JobsFarmTests(JobsFarmPair f) { _f = f; }

        private static Match Until(GameProcess p, string tile, string pattern) => JobsFarmPair.Until(p, tile, pattern);
        private static void Work(GameProcess p, string line, string done) => JobsFarmPair.Work(p, line, done);

        // A watered crop of the host, grown ripe there.
        private void RipeOnHost(string t, string crop)
        {
            // Till, plant, water and then grow 45, which is enough for the callers' next check to
            // find the crop with 2 fruits.
            Work(Host, "till " + t, "Arar");
            Work(Host, $"plant {crop} {t}", "Plantar");
            Host.Ask("water " + t, "Regar em");
            Host.Ask("grow 45", "Plantas cresceram");
        }

        [Fact] // W24
        public void CropsPlantedAndRemovedBothWays()
        {
            // Each side works one tile and the other must see the crop, then each uproots the crop
            // that the other one planted, and both tiles must fall back to tilled soil with 0
            // uses.
            string a = _f.Tile(), b = _f.Tile();
            Work(Guest, "till " + a, "Arar");
            Work(Guest, "plant Milho " + a, "Plantar");
            Work(Host, "till " + b, "Arar");
            Work(Host, "plant Batata " + b, "Plantar");
            Until(Host, a, "planta Milho idade");
            Until(Guest, b, "planta Batata idade");
            Work(Host, "unplant " + a, "Arrancar");
            Work(Guest, "unplant " + b, "Arrancar");
            Until(Guest, a, @"^terra arada \(usos 0\)$");
            Until(Host, b, @"^terra arada \(usos 0\)$");
        }

        [Fact] // W25, W31
        public void HarvestReplayedOnHostWithoutSecondDropAndHostHarvestResetsGuestFruits()
        {
            string a = _f.Tile(), b = _f.Tile();
            RipeOnHost(a, "Milho");
            Until(Guest, a, "Milho .*frutos 2");
            // Both marks are taken before the harvest, so only drop lines caused by it count
            // below.
            int hostMark = Host.Mark, guestMark = Guest.Mark;
            Work(Guest, "harvest " + a, "Colher");
            // The guest's drop reaches the host as the partner's; the host's replay drops nothing of its own.
            Host.WaitFor(@"\[LootSync\] Item \d+ do parceiro criado aqui \(Milho\)", 10, hostMark);
            Until(Host, a, @"^terra arada \(usos 1");
            // Throws only when the 2-s wait times out, so the test passes only if the guest logs
            // no partner Milho item, meaning the host's replay sent no drop back.
            Assert.Throws<XunitException>(() => Guest.WaitFor(@"do parceiro criado aqui \(Milho\)", 2, guestMark));

            RipeOnHost(b, "Morango");
            Until(Guest, b, "Morango .*frutos 2");
            Work(Host, "harvest " + b, "Colher");
            // The digest never makes a crop younger: only the host's FruitsReset starts it over.
            Until(Guest, b, @"Morango idade \d(\.\d)?/30 frutos 0");
        }

        [Fact] // W26
        public void TilledSoilAddedUsedMoistenedAndRemoved()
        {
            string t = _f.Tile();
            Work(Guest, "till " + t, "Arar");
            Until(Host, t, @"^terra arada \(usos 0\)$");
            // Three plant, water, grow and harvest rounds on the same soil: uses goes to 1 and
            // then 2 on the guest, moisture is checked only in the first round, and after the
            // third harvest the tile is empty on both sides.
            for (int i = 1; i <= 3; i++)
            {
                Work(Host, "plant Batata " + t, "Plantar");
                Host.Ask("water " + t, "Regar em");
                if (i == 1) Until(Guest, t, @"usos 0, úmida");
                Host.Ask("grow 45", "Plantas cresceram");
                Work(Host, "harvest " + t, "Colher");
                if (i < 3) Until(Guest, t, $@"^terra arada \(usos {i}");
            }
            Until(Host, t, "^vazio$");
            Until(Guest, t, "^vazio$");
        }

        [Fact] // W27
        public void WateringAndFertilizingBothWays()
        {
            string t = _f.Tile();
            Work(Host, "till " + t, "Arar");
            Work(Host, "plant Milho " + t, "Plantar");
            // The guest must see the host's new crop as thirsty before it waters it.
            Until(Guest, t, "planta Milho .*com sede");
            Guest.Ask("water " + t, "Regar em");
            Guest.Ask("fertilize " + t, "Adubar em");
            // The guest's watering and first fertilizer show on the host as adubo 1 and watered,
            // and the host's own fertilizer then brings the guest to adubo 2.
            Until(Host, t, "adubo 1 .* regada");
            Host.Ask("fertilize " + t, "Adubar em");
            Until(Guest, t, "adubo 2 ");
        }

        [Fact] // W28
        public void WeedsAndCrustFromHostRemovedByGuest()
        {
            string w = _f.Tile(), c = _f.Tile(), g = _f.Tile();
            Host.Ask("weed add " + w, "Erva em");
            Host.Ask("crust add " + c, "Crosta em");
            Until(Guest, w, "^erva Normal");
            Until(Guest, c, "^crosta$");
            // The guest adds no weed of its own.
            Assert.Equal("vazio", Guest.Ask("weed add " + g, $@"Erva em \({g.Replace(" ", ", ")}\): (.*)$").Groups[1].Value);
            int mark = Host.Mark;
            Work(Guest, "weed cut " + w, "Cortar erva");
            Work(Guest, "crust break " + c, "Quebrar crosta");
            Until(Host, w, "^vazio$");
            Until(Host, c, "^vazio$");
            // The host's log gives the coordinates as "x,y" without a space, hence the second
            // Replace.
            Host.WaitFor($@"\[FarmSync\] Erva removida pelo parceiro em {w.Replace(" ", ",")}\.", 5, mark);
        }

        [Fact] // W29
        public void TurretsAndBedsOfTheGuestOnHostAndUprootBack()
        {
            string t = _f.Tile(), b = _f.Tile();
            Work(Guest, "turret place " + t, "Pôr torreta");
            Work(Guest, "bed place " + b, "Pôr canteiro");
            Until(Host, t, "^torreta Torreta$");
            Until(Host, b, "^canteiro$");
            // Only the turret is uprooted by the host and checked back on the guest, while the bed
            // is only checked on the host.
            Work(Host, "turret uproot " + t, "Arrancar torreta");
            Until(Guest, t, "^vazio$");
        }

        [Fact] // W30
        public void DigestRepairsWhatTheGuestGotAhead()
        {
            string t = _f.Tile();
            Work(Guest, "till " + t, "Arar");
            Work(Guest, "plant Milho " + t, "Plantar");
            Until(Host, t, "planta Milho");
            // The guest's crop grows ahead of the host's; its harvest does nothing there.
            Guest.Ask("water " + t, "Regar em");
            Guest.Ask("grow 45", "Plantas cresceram");
            int mark = Guest.Mark;
            Work(Guest, "harvest " + t, "Colher");
            // The mark limits the search to lines after the harvest, and the host's digest must
            // correct exactly one tilled tile. The guest then shows uses 0 and the Milho still
            // planted again.
            Guest.WaitFor(@"\[FarmSync\] Resumo do host corrigiu 1 terra\(s\) arada\(s\)", 15, mark);
            Until(Guest, t, @"^terra arada \(usos 0.*planta Milho");
        }

        [Fact] // W50
        public void GuestWorldUpgradeAppliedOnHost()
        {
            Guest.Ask("upgrade AduboMagico", "Melhoria AduboMagico x1");
            Guest.WaitFor(@"\[Upgrades\] Melhorias de mundo enviadas ao host: 1\.");
            Host.WaitFor(@"\[Upgrades\] Melhorias de mundo do convidado: AduboMagicox1\.");
            // After one AduboMagico from the guest, the host's upgrade list must show a growth
            // bonus of 0.5.
            Assert.Equal("0.5", Host.Ask("upgrade", @"Melhorias: .*crescimento \+([\d.]+),").Groups[1].Value);
        }

        [Fact] // J83
        public void PowerSowFlagPlantsEveryPlotOnBothSides()
        {
            foreach (var p in new[] { Host, Guest })
                p.WaitFor(@"\[Teste\] Fileira: ([1-9]\d*) de \1 canteiros com planta no convidado\.", 60);
        }

        [Fact] // J85
        public void AbilityFlagTillsFlyingAndSkipsTimeOnHost()
        {
            var step = Guest.WaitFor(@"\[Teste\] Habilidade: passo 1 voando e arando em \((\d+), (\d+)\)", 60);
            // The same backreference requires every step to have tilled soil, and the coordinates
            // of step 1, taken from the guest's log, are then checked on the host.
            Guest.WaitFor(@"\[Teste\] Habilidade: terra arada agora em ([1-9]\d*) de \1 passos\.", 30);
            Until(Host, step.Groups[1].Value + " " + step.Groups[2].Value, "^terra arada");
            Host.WaitFor(@"\[Time\] Tempo do parceiro aplicado: adiantar 10");
            Host.WaitFor(@"\[Time\] Tempo do parceiro aplicado: somar 5");
        }

        [Fact] // J82
        public void HarvestFlagAddsToHostsDayHarvest()
        {
            // The crop name is read from the guest's log, and the host's tally for that crop must
            // then reach 3.
            var crop = Guest.WaitFor(@"\[Teste\] Colheita: 3x (\w+) na colheita do dia do convidado\.", 60).Groups[1].Value;
            Host.WaitFor($@"\[Tally\] Colheita do convidado somada à do dia: {crop} \(agora 3\)", 20);
        }
    }
}
