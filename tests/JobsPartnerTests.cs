using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;
using Xunit.Sdk;

namespace Tests
{
    // Helpers for the partner's body: polled console lines, positions and the `look` lines.
    public static class JobsPartner
    {
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        // The answer to a console line: its first line and what follows within 100 ms.
        public static List<string> Answer(GameProcess p, string line)
        {
            var mark = p.Mark;
            p.Ask(line, @"^\[Jogo\] ", 10);
            Thread.Sleep(100);
            var found = new List<string>();
            for (int i = mark; i < p.Mark; i++) found.Add(p.WaitFor("^.*$", 0, i).Value);
            return found;
        }

        // Sends the line again until a line of its answer matches.
        public static Match Poll(GameProcess p, string line, string pattern, int seconds = 10)
        {
            var end = DateTime.UtcNow.AddSeconds(seconds);
            while (true)
            {
                var lines = Answer(p, line);
                foreach (var l in lines)
                {
                    var m = Regex.Match(l, pattern);
                    if (m.Success) return m;
                }
                if (DateTime.UtcNow > end) throw new XunitException($"{p.Name}: '{line}' não chegou a /{pattern}/ em {seconds} s:\n" + string.Join("\n", lines));
            }
        }

        // A `look` line of an object with that name, shown (not "(oculto)"); groups 1 x, 2 y.
        public static string Shown(string name) => $@"\[Jogo\] {name} em (-?[\d.]+),(-?[\d.]+),-?[\d.]+(?![\d.])(?! \(oculto\))";


        // Moves the player by (dx, dy) and waits until it is there.
        public static (float x, float y) Walk(GameProcess p, float dx, float dy)
        {
            var s = JobsCombat.Pos(p);
            float x = s.x + dx, y = s.y + dy;
            p.Send(string.Format(Inv, "move {0} {1}", dx, dy));
            var end = DateTime.UtcNow.AddSeconds(15);
            while (true)
            {
                var now = JobsCombat.Pos(p);
                if (Math.Abs(now.x - x) < 0.01f && Math.Abs(now.y - y) < 0.01f) return now;
                if (DateTime.UtcNow > end) throw new XunitException($"{p.Name} não chegou a {x} {y}");
                Thread.Sleep(200);
            }
        }

        public static (int now, int max) Health(GameProcess p)
        {
            var m = p.Ask("state", @"vida (-?\d+)/(\d+)");
            return (int.Parse(m.Groups[1].Value), int.Parse(m.Groups[2].Value));
        }

        // Throws if the pattern shows up after the mark.
        public static void Absent(GameProcess p, string pattern, int mark)
        {
            try { p.WaitFor(pattern, 0, mark); }
            catch (XunitException) { return; }
            throw new XunitException($"{p.Name}: /{pattern}/ não devia aparecer");
        }
    }

    public sealed class JobsPartnerPair : IDisposable
    {
        // The host is in godmode; the guest is not, so that hits on its avatar can hurt it.
        public readonly CoopPair P = CoopPair.OnFarm(new[] { "--coop-autostart", "--coop-godmode" }, new string[0]);
        public void Dispose() => P.Dispose();
    }

    // J48, J49, J51-J55, J59, J63, W18, W32-W34: the guest's body as the host sees it, started by the stand-in game's action lines.
    // In name order: the guest goes down, then the host goes to town.
    [TestCaseOrderer("Tests.JobsWorldOrder", "Tests")]
    public class JobsPartnerTests : IClassFixture<JobsPartnerPair>
    {
        private readonly GameProcess _host, _guest;

        public JobsPartnerTests(JobsPartnerPair f)
        {
            _host = f.P.Host;
            _guest = f.P.Guest;
        }

        [Fact] // J48, J59, J63: each side builds the other's avatar, which follows it; the effects context and the diagnostics
        public void T01_J48_J59_J63_AvatarBuiltAndFollowsPartner()
        {
            foreach (var p in new[] { _host, _guest })
            {
                p.WaitFor(@"\[RemotePlayer\] Avatar criado com [1-9]\d* partes animadas, \d+ de ferramenta, regador ok, jato ok");
                p.WaitFor(@"\[FxSync\] Atualizações do personagem marcadas para efeitos: [1-9]\d* métodos\.");
            }
            _guest.WaitFor(@"\[Diag\] convidado pronto: voando=False, invencível=\w+, efeitos ligados: .* \| upgrades:");
            _host.WaitFor(@"\[Diag\] host com parceiro: voando=False, invencível=\w+, efeitos ligados: .* \| upgrades:");
            var g = JobsPartner.Walk(_guest, 2, 1);
            var at = Regex.Escape(string.Format(CultureInfo.InvariantCulture, "{0:0.##},{1:0.##},", g.x, g.y));
            JobsPartner.Poll(_host, "look AtomicropsOnline_RemotePlayer", @"\[Jogo\] AtomicropsOnline_RemotePlayer em " + at);
            // The guest's steps sound on the guest, and the avatar's on the host (which has not moved).
            foreach (var p in new[] { _guest, _host }) JobsPartner.Poll(p, "fx", @"sons: .*event:/Player/Footstep");
        }

        [Fact] // W32, W33, W34: the partner's effects (an endless one started and stopped), sounds and texts play here
        public void T02_W32_W33_W34_EffectsSoundsAndTextsOfPartner()
        {
            // The host logs only its first three copies; the rest is read from its `fx` listing.
            int mark = _host.Mark;
            _guest.Ask("fx FxPoof", @"efeito FxPoof");
            _host.WaitFor(@"\[FxSync\] Efeito do parceiro tocado aqui: FxPoof\.", 10, mark);
            // The host picks up a rose: the pickup's sound plays on the guest (the well's has a sync of its own). The guest
            // keeps away, or it could take the rose first.
            JobsPartner.Walk(_guest, 0, -8);
            _host.Ask("drop Rose", "Rose caiu perto");
            JobsPartner.Poll(_host, "pickup", @"jogador foi até Rose");
            _guest.WaitFor(@"\[FxSync\] Som do parceiro tocado aqui: event:/Loot/Pickup\.", 10);
            JobsPartner.Walk(_guest, 0, 8);

            // Not the run dust: the avatar's own steps raise it on the host, and a copy in the same place within 1 s is dropped.
            _guest.Ask("fx FxWellSplash forever", @"efeito FxWellSplash sem fim");
            JobsPartner.Poll(_host, "fx", @"efeitos: .*FxWellSplash\*");
            _guest.Send("fx stop");
            JobsPartner.Poll(_host, "fx", @"efeitos: (?!.*FxWellSplash\*)");
            Thread.Sleep(300);
            JobsPartner.Absent(_host, @"Erro tratando pacote", mark);

            // The guest opens the chest, then finds it empty: "Vazio" floats up from the guest.
            _guest.Ask("interact Mvg_Chest", "usando Mvg_Chest");
            JobsPartner.Poll(_guest, "mvg 6 4", @"Chest \(6, 4\) .* estado Cleared");
            _guest.Ask("interact Mvg_Chest", "usando Mvg_Chest");
            JobsPartner.Poll(_host, "fx", @"textos: .*Vazio");
        }

        [Fact] // J52: the name over the partner's head, and its hearts following its health
        public void T03_J52_NameTagAndHearts()
        {
            JobsPartner.Poll(_host, "look NameTag", @"\[Jogo\] NameTag em .* texto ""Bia""");
            JobsPartner.Poll(_guest, "look NameTag", @"\[Jogo\] NameTag em .* texto ""Ana""");
            var (now, max) = JobsPartner.Health(_guest);
            _guest.Ask("hurt 1", $@"vida {now - 1}\b");
            JobsPartner.Poll(_host, "look HealthTag", $@"HealthTag em .* texto ""<color=#ff4848>{new string('♥', now - 1)}</color><color=#5a5a5a>{new string('♥', max - now + 1)}</color>""");
            _guest.Ask("heal 1", $@"vida {now}\b");
        }

        [Fact] // J53: the partner off screen gets an arrow with its name and face; back on screen, the arrow goes
        public void T04_J53_ArrowWhilePartnerOffScreen()
        {
            JobsPartner.Walk(_guest, 30, 0);
            JobsPartner.Poll(_host, "look AtomicropsOnline_PartnerArrow", JobsPartner.Shown("AtomicropsOnline_PartnerArrow"));
            JobsPartner.Poll(_host, "look Label", @"\[Jogo\] Label em .* texto ""Bia""");
            JobsPartner.Poll(_host, "look Face_HeadSprite", JobsPartner.Shown("Face_HeadSprite") + " sprite Colhedor_0_Head");
            JobsPartner.Walk(_guest, -30, 0);
            JobsPartner.Poll(_host, "look AtomicropsOnline_PartnerArrow", @"\[Jogo\] AtomicropsOnline_PartnerArrow em .* \(oculto\)");
        }

        [Fact] // J54, W18: the guest's shot flies on the host and flashes at its avatar's gun (the host never shoots)
        public void T05_J54_W18_PartnerShotAndMuzzleFlash()
        {
            var g = JobsCombat.Pos(_guest);
            _guest.Ask("shoot 1 0", @"tiro de Gun_Pistol");
            JobsPartner.Poll(_host, "look PlayerBullet", JobsPartner.Shown("PlayerBullet"), 3);
            var flash = JobsPartner.Poll(_host, "look MuzzleFlash", @"\[Jogo\] MuzzleFlash em (-?[\d.]+),(-?[\d.]+),", 3);
            Assert.InRange(JobsCombat.F(flash.Groups[1]), g.x - 1.5f, g.x + 1.5f);
            Assert.InRange(JobsCombat.F(flash.Groups[2]), g.y - 0.5f, g.y + 1.5f);
        }

        [Fact] // J51: the guest's tilling puts the dig square on its cell, its watering streams at the crop
        public void T06_J51_WorkAndWateringOnAvatar()
        {
            _guest.Ask("till 2 1", @"Arar em \(2, 1\): terra arada");
            // Shown while the work lasts, the square stays where it was put.
            JobsPartner.Poll(_host, "look AtomicropsOnline_PartnerDigSquare", @"AtomicropsOnline_PartnerDigSquare em 2,1,");
            // A weed cut that goes straight on to the next cell takes the avatar's cut loop along.
            _guest.Send("weed cut 5 1");
            Thread.Sleep(150);
            _guest.Ask("weed cut 7 1", @"Cortar erva em \(7, 1\)");
            JobsPartner.Poll(_host, "look WeedCutFx", @"WeedCutFx em 7,1,");
            _guest.Ask("plant Milho 2 1", @"Plantar Milho em \(2, 1\)");
            _guest.Ask("water 2 1", @"Regar em \(2, 1\): .* regada");
            JobsPartner.Poll(_host, "look WaterStream", JobsPartner.Shown("WaterStream"), 2);
            // Mining shows the avatar's pickaxe alone: the one hoe shown is the host's own.
            var end = DateTime.UtcNow.AddSeconds(10);
            List<string> look;
            do
            {
                if (DateTime.UtcNow > end) throw new XunitException("a picareta do avatar não apareceu");
                _guest.Send("crust break");
                look = JobsPartner.Answer(_host, "look eSprite");
            }
            while (!look.Exists(l => Regex.IsMatch(l, @"PickaxeSprite em [-\d.,]+ sprite \S+ alfa [\d.]+$")));
            Assert.Single(look, l => Regex.IsMatch(l, @"HoeSprite em [-\d.,]+ sprite \S+ alfa [\d.]+$"));
        }

        [Fact] // J55: the host's monster biting the guest's avatar hurts the guest
        public void T07_J55_HitOnAvatarHurtsGuest()
        {
            var h = JobsCombat.Pos(_host);
            var g0 = JobsCombat.Pos(_guest);
            var g = JobsPartner.Walk(_guest, h.x + 4 - g0.x, h.y - g0.y);
            var (now, _) = JobsPartner.Health(_guest);
            _host.Ask(string.Format(CultureInfo.InvariantCulture, "spawn Mole {0} {1}", g.x - h.x, g.y - h.y + 0.5f), @"inimigo Mole em");
            var end = DateTime.UtcNow.AddSeconds(10);
            while (JobsPartner.Health(_guest).now >= now)
            {
                if (DateTime.UtcNow > end) throw new XunitException("o convidado não perdeu vida");
                Thread.Sleep(200);
            }
            _host.Ask("kill", @"Mole morto: True");
            // The dead Mole bites no more.
            var (left, _) = JobsPartner.Health(_guest);
            Thread.Sleep(1800);
            Assert.Equal(left, JobsPartner.Health(_guest).now);
            _guest.Ask("heal 4", @"vida \d+");
        }

        [Fact] // J51: the guest takes wings; its avatar flies with them on the host
        public void T08_J51_FlyingAvatarShowsWings()
        {
            _guest.Ask("upgrade Asas", @"Melhoria Asas x1");
            _host.WaitFor(@"\[RemotePlayer\] Parceiro voando \([1-9]\d* partes de asa\)\.", 10);
            // The host itself doesn't fly: a wing shown is the avatar's.
            JobsPartner.Poll(_host, "look WingSprite", JobsPartner.Shown("WingSprite"));
        }

        [Fact] // J49: another character and skin rebuild the avatar in them; another gun goes into its hands
        public void T09_J49_CharacterSkinAndGunOfPartner()
        {
            int mark = _host.Mark;
            _guest.Ask("char Pastor 1", "personagem Pastor");
            _host.WaitFor(@"\[RemotePlayer\] Parceiro trocou de personagem: 'Colhedor' -> 'Pastor'\.", 10, mark);
            _host.WaitFor(@"\[RemotePlayer\] Skin do parceiro: 'Pastor' \(Skin 1\)", 10, mark);
            JobsPartner.Poll(_host, "look HeadSprite", @"HeadSprite em .* sprite Pastor_1_Head");
            _guest.Ask("gun Shotgun", "arma na mão: Shotgun");
            _host.WaitFor(@"\[RemotePlayer\] Arma do parceiro: Shotgun \(\w+\)\.", 10, mark);
        }

        [Fact] // J51, J52: the downed guest's avatar turns grey and says so over its head
        public void T10_J51_DownedAvatarGreyAndTagged()
        {
            _guest.Send("die");
            _guest.WaitFor(@"\[Aviso\] Você caiu!", 10);
            JobsPartner.Poll(_host, "look NameTag", @"\[Jogo\] NameTag em .* texto ""Bia \(caído\)""");
            JobsPartner.Poll(_host, "look ChestSprite", @"ChestSprite em .* alfa 0\.45");
        }

        [Fact] // J48: the avatar shows only while both are in the same scene (hidden on the host in town until the guest gets there)
        public void T11_J48_AvatarHiddenUntilPartnerInSameScene()
        {
            _host.Send("town");
            JobsPartner.Poll(_host, "look AtomicropsOnline_RemotePlayer", @"AtomicropsOnline_RemotePlayer em .* \(oculto\)", 20);
            _guest.WaitFor(@"\[RunSync\] Cena Town pronta", 30);
            JobsPartner.Poll(_host, "look AtomicropsOnline_RemotePlayer", JobsPartner.Shown("AtomicropsOnline_RemotePlayer"));
        }
    }

    public sealed class JobsPartnerFlagsPair : IDisposable
    {
        public readonly CoopPair P = CoopPair.OnFarm(new[] { "--coop-autostart", "--coop-testminimap", "--coop-testchar", "Lavradora" },
            new[] { "--coop-testeffects" });
        public void Dispose() => P.Dispose();
    }

    // --coop-testeffects (J80, through J51, J50 and J53), --coop-testchar (J79, J49), --coop-testminimap (J81, W47). The pair is
    // left alone; the first test watches the effects while they last.
    [TestCaseOrderer("Tests.JobsWorldOrder", "Tests")]
    public class JobsPartnerFlagTests : IClassFixture<JobsPartnerFlagsPair>
    {
        private readonly GameProcess _host, _guest;

        public JobsPartnerFlagTests(JobsPartnerFlagsPair f)
        {
            _host = f.P.Host;
            _guest = f.P.Guest;
        }

        [Fact]
        public void T1_J80_EffectsShownOnAvatar()
        {
            _guest.WaitFor(@"\[Teste\] Efeitos: energizado e piscando\.", 40);
            _host.WaitFor(@"\[RemotePlayer\] Parceiro energizado \([1-9]\d* partículas de aura\)\.", 5);
            _host.WaitFor(@"\[RemotePlayer\] Partícula do parceiro espelhada: #rig/BoostFx", 5);
            // Blinking: the avatar's sprites go clear every 0.1 s (the host's own never do).
            JobsPartner.Poll(_host, "look ChestSprite", @"ChestSprite em .* alfa 0(?![.\d])", 3);
            _guest.WaitFor(@"\[Teste\] Efeitos: invencível com gráfico\.", 10);
            JobsPartner.Poll(_host, "look PartnerInvincibility", JobsPartner.Shown("PartnerInvincibility"), 3);
            _guest.WaitFor(@"\[Teste\] Efeitos: montando no cavalo\.", 10);
            _host.WaitFor(@"\[RemotePlayer\] Parceiro montou no cavalo \([1-9]\d* peças de cavalo\)\.", 5);
            JobsPartner.Poll(_host, "look PartnerInvincibility", @"PartnerInvincibility em .* \(oculto\)", 3);
            _guest.WaitFor(@"\[Teste\] Efeitos: desmontou e foi para longe\.", 10);
            _host.WaitFor(@"\[RemotePlayer\] Parceiro desmontou \([1-9]\d* peças de cavalo\)\.", 5);
            JobsPartner.Poll(_host, "look AtomicropsOnline_PartnerArrow", JobsPartner.Shown("AtomicropsOnline_PartnerArrow"));
        }

        [Fact]
        public void T2_J79_HostCharacterSwapReachesGuest()
        {
            _host.WaitFor(@"\[Teste\] Trocando o personagem para Lavradora: ok\.", 40);
            _guest.WaitFor(@"\[RemotePlayer\] Parceiro trocou de personagem: 'Colhedor' -> 'Lavradora'\.", 10);
            _guest.WaitFor(@"\[RemotePlayer\] Skin do parceiro: 'Lavradora' \(Skin 0\)", 10);
        }

        [Fact]
        public void T3_J81_W47_MapShowsFarPartner()
        {
            _host.WaitFor(@"\[Teste\] Mapa: tela de informações aberta\.", 60);
            _host.WaitFor(@"\[Mapa\] Ícone do parceiro criado no mapa\.", 5);
            _host.WaitFor(@"\[Teste\] Mapa: tela fechada\.", 25);
            // The partner's icon sits off the host's own by three times their distance (one cell is 3 on the map).
            var h = JobsCombat.Pos(_host);
            var g = JobsCombat.Pos(_guest);
            var lines = string.Join("\n", JobsPartner.Answer(_host, "minimap"));
            _host.Send("minimap");
            var own = Regex.Match(lines, @"PlayerIcon (-?\d+),(-?\d+)");
            var partner = Regex.Match(lines, @"AtomicropsOnline_PartnerIcon (-?\d+),(-?\d+)$", RegexOptions.Multiline);
            Assert.True(own.Success && partner.Success, lines);
            Assert.Equal(int.Parse(own.Groups[1].Value) + (int)Math.Round(3 * (g.x - h.x)), int.Parse(partner.Groups[1].Value));
            Assert.Equal(int.Parse(own.Groups[2].Value) + (int)Math.Round(3 * (g.y - h.y)), int.Parse(partner.Groups[2].Value));
        }
    }
}
