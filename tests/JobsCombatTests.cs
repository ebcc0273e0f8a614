using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;
using Xunit.Sdk;

namespace Tests
{
    // Helpers for the combat jobs: positions, the nearest-enemy lines and the `enemies` listing.
    public static class JobsCombat
    {
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        public static float F(Group g) => float.Parse(g.Value, Inv);

        // Sends the line again until its answer matches the pattern and the check passes.
        public static Match Poll(GameProcess p, string line, string pattern, Func<Match, bool> ok = null, int seconds = 15)
        {
            var end = DateTime.UtcNow.AddSeconds(seconds);
            while (true)
            {
                Match m = null;
                try { m = p.Ask(line, pattern, 2); }
                catch (XunitException) when (DateTime.UtcNow < end) { }
                if (m != null && (ok == null || ok(m))) return m;
                if (DateTime.UtcNow > end) throw new XunitException($"{p.Name}: '{line}' não chegou a /{pattern}/ em {seconds} s (último: {m?.Value})");
                Thread.Sleep(250);
            }
        }

        public static (float x, float y) Pos(GameProcess p)
        {
            var m = p.Ask("pos", @"\[Jogo\] pos (-?[\d.]+) (-?[\d.]+) cena");
            return (F(m.Groups[1]), F(m.Groups[2]));
        }

        // The guest walks to the host's position plus (dx, dy).
        public static void Place(CoopPair p, float dx, float dy)
        {
            var h = Pos(p.Host);
            var g = Pos(p.Guest);
            float x = h.x + dx, y = h.y + dy;
            p.Guest.Send(string.Format(Inv, "move {0} {1}", x - g.x, y - g.y));
            Poll(p.Guest, "pos", @"\[Jogo\] pos (-?[\d.]+) (-?[\d.]+) cena",
                m => Math.Abs(F(m.Groups[1]) - x) < 0.2f && Math.Abs(F(m.Groups[2]) - y) < 0.2f);
        }

        // Kills what is near the host (as its hands do) until nothing is left within reach.
        public static void Clear(GameProcess host)
        {
            for (int i = 0; i < 12; i++)
                if (host.Ask("kill", @"\[Jogo\] (nenhum inimigo perto|.* morto: \w+)").Groups[1].Value == "nenhum inimigo perto") return;
        }

        public static string Spawn(GameProcess host, string name, float dx, float dy) =>
            host.Ask(string.Format(Inv, "spawn {0} {1} {2}", name, dx, dy), @"inimigo \w+ em (\w+/\d+)").Groups[1].Value;

        // One agent of the `enemies` listing: 1 name, 2 x, 3 y, 4 hp, 5 max (no 4/5 when off screen); Success false when absent.
        public static Match Agent(GameProcess p, string slot) =>
            Regex.Match(p.Ask("enemies", @"^\[Jogo\] (nenhum inimigo|.*; )$").Value,
                Regex.Escape(slot) + @" (\w+) pos (-?[\d.]+) (-?[\d.]+) (?:vida (-?\d+)/(\d+)|fora da tela)");

        public static Match Until(GameProcess p, string slot, Func<Match, bool> ok, int seconds = 10)
        {
            var end = DateTime.UtcNow.AddSeconds(seconds);
            while (true)
            {
                var m = Agent(p, slot);
                if (ok(m)) return m;
                if (DateTime.UtcNow > end) throw new XunitException($"{p.Name}: {slot} não chegou ao esperado ('{m.Value}' em {p.Ask("enemies", @"^\[Jogo\] (nenhum inimigo|.*; )$").Value})");
                Thread.Sleep(250);
            }
        }

        public static Match Onscreen(GameProcess p, string slot) => Until(p, slot, m => m.Groups[4].Success);

        // The lines that answer a console line: its first answer, and what follows within 150 ms.
        public static List<string> Lines(GameProcess p, string line, string first)
        {
            var mark = p.Mark;
            p.Ask(line, first, 10);
            Thread.Sleep(150);
            var found = new List<string>();
            for (int i = mark; i < p.Mark; i++) found.Add(p.WaitFor("^.*$", 0, i).Value);
            return found;
        }

        // A `look` line of an active object with that name (`look` marks pooled, inactive ones as hidden).
        public static string ActiveLine(string name) => @"^\[Jogo\] \S*" + name + @"\S* em [-\d.,]+($| [^(])";

        // The active objects with that name.
        public static List<string> Look(GameProcess p, string name) =>
            Lines(p, "look " + name, @"\[Jogo\] (nada com esse nome|\S*" + name + ")")
                .FindAll(l => Regex.IsMatch(l, ActiveLine(name)));

        public static bool Active(GameProcess p, string name) => Look(p, name).Count > 0;

        // The ground's loot, one line per item.
        public static List<string> Loot(GameProcess p) =>
            Lines(p, "loot", @"\[Jogo\] \d+ itens no chão").FindAll(l => l.StartsWith("[Jogo]   "));

        public static void UntilActive(GameProcess p, string name, bool active, int seconds = 10)
        {
            var end = DateTime.UtcNow.AddSeconds(seconds);
            while (Active(p, name) != active)
            {
                if (DateTime.UtcNow > end) throw new XunitException($"{p.Name}: {name} {(active ? "não apareceu" : "não sumiu")}");
                Thread.Sleep(200);
            }
        }

        // Throws if the pattern shows up (after the mark) within the given seconds.
        public static void Absent(GameProcess p, string pattern, int mark, int seconds)
        {
            try { p.WaitFor(pattern, seconds, mark); }
            catch (XunitException) { return; }
            throw new XunitException($"{p.Name}: /{pattern}/ não devia aparecer");
        }
    }

    // A host and a guest on the farm, both in godmode (the monsters bite).
    public sealed class JobsCombatPair : IDisposable
    {
        public readonly CoopPair P = CoopPair.OnFarm(new[] { "--coop-autostart", "--coop-godmode" }, new[] { "--coop-godmode" });
        public void Dispose() => P.Dispose();
    }

    // W01-W23, W35-W37, W52, J60, J68, started by the stand-in game's action lines. Each test first clears the monsters near
    // the host, then places its own next to the players (the lines aim at the nearest one).
    public class JobsCombatTests : IClassFixture<JobsCombatPair>
    {
        private readonly CoopPair _p;
        private GameProcess Host => _p.Host;
        private GameProcess Guest => _p.Guest;

        public JobsCombatTests(JobsCombatPair f)
        {
            _p = f.P;
            JobsCombat.Clear(Host);
        }

        private string Spawn(string name, float dx, float dy) => JobsCombat.Spawn(Host, name, dx, dy);

        [Fact] // W01, W08: the host's new monster sits in the same slot on the guest, its health scaled for two players
        public void MonsterRosterMirroredWithScaledHealth()
        {
            JobsCombat.Place(_p, 1, 0);
            var slot = Spawn("Mole", 3, 0);
            var h = JobsCombat.Onscreen(Host, slot);
            var g = JobsCombat.Onscreen(Guest, slot);
            Assert.Equal("Mole", g.Groups[1].Value);
            Assert.Equal("15", h.Groups[5].Value); // Mole 10 × 1.5
            Assert.Equal("15", g.Groups[5].Value);
            Guest.Ask("spawn Mole 2 0", @"\[Jogo\] sem vaga para Mole"); // the guest's own spawns are refused
        }

        [Fact] // W02, J60: the guest's lifeless copy follows the host's monster as it walks to the players
        public void MonsterMotionMirrored()
        {
            JobsCombat.Place(_p, 1, 0);
            var start = JobsCombat.Pos(Host);
            var slot = Spawn("Mole", 6, 0);
            var end = DateTime.UtcNow.AddSeconds(15);
            while (true)
            {
                var h = JobsCombat.Agent(Host, slot);
                var g = JobsCombat.Agent(Guest, slot);
                if (h.Success && g.Groups[4].Success)
                {
                    float hx = JobsCombat.F(h.Groups[2]), hy = JobsCombat.F(h.Groups[3]);
                    if (hx - start.x < 4f && Math.Abs(hx - JobsCombat.F(g.Groups[2])) < 0.5f && Math.Abs(hy - JobsCombat.F(g.Groups[3])) < 0.5f)
                        return;
                }
                if (DateTime.UtcNow > end) throw new XunitException($"cópia fora do lugar: host '{h.Value}', convidado '{g.Value}'");
                Thread.Sleep(300);
            }
        }

        [Fact] // W03: the host's hit lowers the copy's health on the guest and flashes it there
        public void HostHitShownOnGuest()
        {
            JobsCombat.Place(_p, 1, 0);
            var slot = Spawn("Mole", 3, 0);
            JobsCombat.Onscreen(Guest, slot);
            Host.Ask("hit 2", @"\[Jogo\] Mole vida 13/15");
            JobsCombat.Until(Guest, slot, m => m.Groups[4].Value == "13");
            Guest.WaitFor(@"\[AgentSync\] Golpe do host mostrado aqui: \w+ piscou \(-\d+\)\.", 5);
        }

        [Fact] // W04: the guest's hit lands on the host's monster
        public void GuestHitHurtsHostMonster()
        {
            JobsCombat.Place(_p, 1, 0);
            var slot = Spawn("Mole", 2, 0);
            JobsCombat.Onscreen(Guest, slot);
            Guest.Ask("hit 3", @"\[Jogo\] Mole vida 12/15");
            JobsCombat.Until(Host, slot, m => m.Groups[4].Value == "12");
        }

        [Fact] // W05, W52: the guest can't kill the copy; the host's kill kills it there, its loot comes once; the corpse diagnostic
        public void MonsterDiesOnHostsWordWithLootOnce()
        {
            JobsCombat.Place(_p, 1, 0);
            var slot = Spawn("LootGoblin", 3, 0);
            JobsCombat.Onscreen(Guest, slot);
            Guest.Ask("kill", @"\[Jogo\] LootGoblin morto: False");
            // The goblin flees first, so that its coin lands beyond both players' magnet.
            var hx = JobsCombat.Pos(Host).x;
            JobsCombat.Until(Host, slot, m => m.Success && JobsCombat.F(m.Groups[2]) - hx >= 7);
            var h0 = JobsCombat.Loot(Host);
            var g0 = JobsCombat.Loot(Guest);
            var mark = Guest.Mark;
            Host.Ask("kill", @"\[Jogo\] LootGoblin morto: True");
            JobsCombat.Poll(Guest, "enemies", @"^\[Jogo\] (nenhum inimigo|.*; )$",
                m => Regex.IsMatch(m.Value, @"LootGoblin pos -?[\d.]+ -?[\d.]+ vida -?\d+/\d+ morto"), 3);
            JobsCombat.Until(Guest, slot, m => !m.Success);
            JobsCombat.Absent(Guest, @"chegou sem boneco vivo", mark, 0);
            // The goblin always drops one coin: the host's, and the same one on the guest (none of the guest's own).
            var end = DateTime.UtcNow.AddSeconds(8);
            while (true)
            {
                var h = JobsCombat.Loot(Host).FindAll(l => !h0.Contains(l));
                var g = JobsCombat.Loot(Guest).FindAll(l => !g0.Contains(l));
                if (h.Count == 1 && g.Count == 1 && h[0] == g[0]) break;
                if (DateTime.UtcNow > end) throw new XunitException($"moedas novas: host [{string.Join("; ", h)}], convidado [{string.Join("; ", g)}]");
                Thread.Sleep(300);
            }
            foreach (var p in new[] { Host, Guest })
            {
                p.WaitFor(@"\[Diag\] Corpo criado: \w+ -> EnemyCorpse ativo=True", 5);
                p.WaitFor(@"\[Diag\] Perto da morte de \w+ \(\+1s\): .*EnemyCorpse", 5);
            }
        }

        [Fact] // W04/W05 rule: a slot's health record goes with its monster; the next one there starts whole (it died at once)
        public void NewMonsterInFreedSlotStartsWhole()
        {
            JobsCombat.Place(_p, 1, 0);
            var slot = Spawn("Mole", 3, 0);
            JobsCombat.Onscreen(Host, slot);
            Host.Ask("hit 20", @"\[Jogo\] Mole vida -5/15 morto");
            JobsCombat.Until(Host, slot, m => !m.Success);
            Assert.Equal(slot, Spawn("Mole", 3, 0));
            Thread.Sleep(500);
            Assert.Equal("15", JobsCombat.Onscreen(Host, slot).Groups[4].Value);
            Assert.Equal("15", JobsCombat.Onscreen(Guest, slot).Groups[4].Value);
        }

        [Fact] // W06: the host's monster's wind-up and attack play on the guest's copy
        public void AttackAnimationsMirrored()
        {
            JobsCombat.Place(_p, 1, 0);
            Spawn("Mole", 2, 0);
            Guest.WaitFor(@"\[EnemyAnimSync\] Mole: (WindUp|Attack) começou\.", 15);
        }

        [Fact] // W07: on the host, a monster nearer the guest goes after the guest's avatar
        public void MonstersTargetNearestPlayer()
        {
            JobsCombat.Place(_p, 0, 8);
            var h = JobsCombat.Pos(Host);
            var slot = Spawn("Bunny", 2, 6);
            JobsCombat.Until(Host, slot, m => m.Success && Math.Abs(JobsCombat.F(m.Groups[2]) - h.x) < 1.5f
                && Math.Abs(JobsCombat.F(m.Groups[3]) - (h.y + 8f)) < 1.5f);
        }

        [Fact] // W09-W12, W14: a boss fight of the host on the guest: start, walls, place and facing, bar, hits both ways, death and victory
        public void BossFightMirrored()
        {
            var mark = Guest.Mark;
            Host.Ask("boss Spring", @"\[Jogo\] chefão SpringBoss começou");
            Guest.WaitFor(@"\[Boss\] Chefão do host criado aqui: SpringBoss \(id \d+\)\.", 10, mark);
            Guest.Ask("bosses", @"luta sim, paredes de pé");
            var h = JobsCombat.Pos(Host);
            var g = JobsCombat.Pos(Guest);
            Assert.True(Math.Abs(g.x - h.x - 1f) < 0.5f && Math.Abs(g.y - h.y) < 0.5f, $"convidado em {g}, host em {h}");
            Guest.Ask("gui", @"Label: Coelho Rei 100%");
            Guest.WaitFor(@"Label: Minha primavera, minhas regras!", 5, mark);
            // W10: both step left; the guest's boss keeps to the host's boss's place and turns left with it.
            Host.Send("move -6 0");
            Guest.Send("move -6 0");
            var end = DateTime.UtcNow.AddSeconds(15);
            const string boss = @"SpringBoss pos (-?[\d.]+) (-?[\d.]+) vida \d+/\d+ virado à (\w+)";
            while (true)
            {
                var hb = Regex.Match(Host.Ask("enemies", @"^\[Jogo\] .*; $").Value, boss);
                var gb = Regex.Match(Guest.Ask("enemies", @"^\[Jogo\] .*; $").Value, boss);
                if (hb.Success && gb.Success && hb.Groups[3].Value == "esquerda" && gb.Groups[3].Value == "esquerda"
                    && Math.Abs(JobsCombat.F(hb.Groups[1]) - JobsCombat.F(gb.Groups[1])) < 0.5f
                    && Math.Abs(JobsCombat.F(hb.Groups[2]) - JobsCombat.F(gb.Groups[2])) < 0.5f)
                    break;
                if (DateTime.UtcNow > end) throw new XunitException($"chefão fora do passo: host '{hb.Value}', convidado '{gb.Value}'");
                Thread.Sleep(300);
            }
            Guest.Ask("hit 10", @"\[Jogo\] SpringBoss vida 110/120");
            JobsCombat.Poll(Host, "bosses", @"principal SpringBoss vida 110/120");
            Host.Ask("hit 20", @"\[Jogo\] SpringBoss vida 90/120");
            JobsCombat.Poll(Guest, "gui", @"Label: Coelho Rei 75%");
            Guest.Ask("enemies", @"SpringBoss pos -?[\d.]+ -?[\d.]+ vida 90/120");
            mark = Guest.Mark;
            Host.Ask("kill", @"\[Jogo\] SpringBoss morto: True");
            Host.WaitFor(@"\[Boss\] Chefão derrotado no host\.", 5);
            Guest.WaitFor(@"\[Boss\] Corpo \d+ do chefão morreu \(aviso do host\)\.", 5, mark);
            Guest.WaitFor(@"\[Boss\] Chefão derrotado \(aviso do host\)\.", 5, mark);
            Guest.Ask("bosses", @"luta não, paredes abaixadas");
        }

        [Fact] // W13: the summer boss's second phase comes in on the guest too
        public void SummerBossPhase2Mirrored()
        {
            var mark = Guest.Mark;
            Host.Ask("boss Summer", @"\[Jogo\] chefão SummerBoss começou");
            Guest.WaitFor(@"\[Boss\] Chefão do host criado aqui: SummerBoss", 10, mark);
            Host.Ask("kill", @"\[Jogo\] SummerBoss morto: True");
            Guest.WaitFor(@"\[Boss\] Fase 2 do chefão criada aqui \(id \d+\)\.", 5, mark);
            Guest.Ask("enemies", @"SummerBossPhase2 pos -?[\d.]+ -?[\d.]+ vida 105/105");
            Host.Ask("kill", @"\[Jogo\] SummerBossPhase2 morto: True");
            Guest.WaitFor(@"\[Boss\] Chefão derrotado \(aviso do host\)\.", 5, mark);
        }

        [Fact] // W15-W17: the fall boss's tires as mirrors on the guest; the guest's shots at a mirror make the host's tire bleed on both sides
        public void BossPartsMirroredHitAndBleed()
        {
            Host.Ask("boss Fall", @"\[Jogo\] chefão FallBoss começou");
            Guest.WaitFor(@"\[Boss\] Chefão do host criado aqui: FallBoss", 10);
            JobsCombat.Place(_p, 3, 0);
            Guest.Ask("gun Pistol", @"arma na mão: Pistol");
            JobsCombat.UntilActive(Guest, "MirrorHitbox", true);
            Assert.False(JobsCombat.Active(Guest, "FallBossTire"));
            var h = JobsCombat.Pos(Host);
            var end = DateTime.UtcNow.AddSeconds(20);
            while (true)
            {
                Guest.Ask("shoot -1 0", @"\[Jogo\] tiro de");
                Thread.Sleep(300);
                // A splat of the host's tire, on the tires' way down past the host, and the same splat on the guest.
                foreach (var l in JobsCombat.Look(Host, "BloodSplat"))
                {
                    var m = Regex.Match(l, @"BloodSplat em (-?[\d.]+),(-?[\d.]+),");
                    if (Math.Abs(JobsCombat.F(m.Groups[1]) - h.x) < 1.5f && Math.Abs(JobsCombat.F(m.Groups[2]) - h.y) < 3f)
                    {
                        JobsCombat.Poll(Guest, "look BloodSplat", Regex.Escape(m.Value));
                        Host.Ask("bosses", @"principal FallBoss vida 150/150"); // the tire bled, not the boss
                        JobsCombat.Clear(Host);
                        return;
                    }
                }
                if (DateTime.UtcNow > end) throw new XunitException("o pneu do host não sangrou com os tiros do convidado");
            }
        }

        [Fact] // W19, W22: the host's enemy bullet flies on the guest too, and both go on timeout
        public void EnemyBulletMirroredAndTimedOut()
        {
            JobsCombat.Place(_p, 1, 0);
            Host.Ask("bullet 0 20", @"\[Jogo\] bala inimiga de fora da tela"); // dies 12 units on, short of the players
            JobsCombat.UntilActive(Guest, "EnemyBullet", true, 3);
            JobsCombat.UntilActive(Guest, "EnemyBullet", false, 6);
            JobsCombat.UntilActive(Host, "EnemyBullet", false, 3);
        }

        [Fact] // W20: a friend's gunless shot shows on the partner's screen
        public void FriendShotMirrored()
        {
            int mark = Guest.Mark;
            Host.Ask("friendshot", @"\[Jogo\] tiro de Friend_");
            // The shot lives under a second: the guest is asked all through it, not once an answer is read.
            var shown = JobsCombat.ActiveLine("PlayerBullet");
            for (int i = 0; i < 30 && !JobsConnect.Seen(Guest, shown, mark); i++)
            {
                Guest.Send("look PlayerBullet");
                Thread.Sleep(100);
            }
            Guest.WaitFor(shown, 2, mark);
        }

        [Fact] // W21: the guest's dandelions break the host's enemy bullets near the guest
        public void GuestBreaksEnemyBullets()
        {
            // The bullet flies from 12 units out to the host, passing 2 units from the guest.
            JobsCombat.Place(_p, 9, 2);
            Host.Ask("bullet 12 0", @"\[Jogo\] bala inimiga");
            Thread.Sleep(900);
            Assert.True(JobsCombat.Active(Host, "EnemyBullet"), "sem dentes-de-leão a bala segue");
            Thread.Sleep(1500);
            Guest.Ask("dandelions", @"dentes-de-leão em volta");
            try
            {
                Host.Ask("bullet 12 0", @"\[Jogo\] bala inimiga");
                Thread.Sleep(900);
                Assert.False(JobsCombat.Active(Host, "EnemyBullet"), "a bala do host não quebrou");
            }
            finally { Guest.Ask("dandelions", @"dentes-de-leão guardados"); }
        }

        [Fact] // W23: a beam's damage layer is reset when its gun takes it
        public void BeamDamageLayerReset()
        {
            Guest.Ask("gun LaserGun", @"arma na mão: LaserGun");
            Guest.Ask("shoot 1 0", @"tiro de Gun_LaserGun\S* \(raio na camada None\)");
            Guest.Ask("gun Pistol", @"arma na mão: Pistol");
        }

        [Fact] // W35: splats on the ground show on the other side, both ways
        public void GroundSplatsMirrored()
        {
            JobsCombat.Place(_p, 1, 0);
            Host.Ask("splat goo 3", @"manchas: Goo");
            JobsCombat.UntilActive(Guest, "GroundSplat_Goo", true, 5);
            Guest.Ask("splat oil 2", @"manchas: Oil");
            JobsCombat.UntilActive(Host, "GroundSplat_Oil", true, 5);
        }

        [Fact] // W36, W37: the host's status fire and slowing goo on a monster show on the guest
        public void HostFireAndGooOnGuest()
        {
            JobsCombat.Place(_p, 1, 0);
            var slot = Spawn("Mole", 3, 0);
            JobsCombat.Onscreen(Guest, slot);
            Host.Ask("fire 4", @"fogo aceso");
            JobsCombat.UntilActive(Guest, "StatusFire", true, 5);
            Guest.WaitFor(@"\[FxSync\] Fogo de monstro do host mostrado aqui \(\d+ pontos x\d+\)\.", 5);
            Host.Ask("slow", @"Mole lento");
            Guest.WaitFor(@"\[FxSync\] Gosma do host mostrada aqui em \w+\.", 5);
            JobsCombat.UntilActive(Host, "StatusFire", false); // the fire burns the next test's monsters otherwise
        }

        [Fact] // J68: --coop-godmode: hits do nothing, on either side
        public void GodModeTakesNoHits()
        {
            Host.Ask("hurt 2", @"\[Jogo\] sem efeito");
            Guest.Ask("hurt 2", @"\[Jogo\] sem efeito");
        }
    }

    // The plug-in's own combat test flags, one pair: the host summons and kills the summer boss and drops test loot
    // with a kill every 8 s; the guest takes the first beam gun and shoots at what is near.
    public sealed class JobsCombatFlagsPair : IDisposable
    {
        public readonly CoopPair P = CoopPair.OnFarm(
            new[] { "--coop-autostart", "--coop-godmode", "--coop-testboss", "Summer", "--coop-testloot", "--coop-spawndiag" },
            new[] { "--coop-godmode", "--coop-testgun", "*Beam", "--coop-testshoot", "--coop-spawndiag" });
        public void Dispose() => P.Dispose();
    }

    public class JobsCombatFlagTests : IClassFixture<JobsCombatFlagsPair>
    {
        private readonly CoopPair _p;
        private GameProcess Host => _p.Host;
        private GameProcess Guest => _p.Guest;

        public JobsCombatFlagTests(JobsCombatFlagsPair f) { _p = f.P; }

        [Fact] // J84, J77, W11: the summoned boss reaches the guest, the guest's beam (fired by the test) hurts it on the host, then the test kills it
        public void TestBossHurtByTestShotsThenKilled()
        {
            Host.WaitFor(@"\[Teste\] Chefão: chamando SummerBoss \(Summer\)\.", 40);
            Guest.WaitFor(@"\[Boss\] Chefão do host criado aqui: SummerBoss", 10);
            Guest.WaitFor(@"\[Teste\] Atirando com LaserGun\.", 10);
            // The test fires from 6 units out: the guest steps back from the boss, which stays by the host.
            JobsCombat.Place(_p, -2, -4);
            Host.WaitFor(@"\[Teste\] Chefão: SummerBoss vida (?!135 )\d+ em", 40);
            Host.WaitFor(@"\[Teste\] Chefão: matando o chefão\.", 60);
            Guest.WaitFor(@"\[Boss\] Fase 2 do chefão criada aqui", 10);
        }

        [Fact] // J78: the guest gets the first beam gun; the host sees it in the partner's hands
        public void TestGunGivesBeam()
        {
            Guest.WaitFor(@"\[Teste\] Armas do jogo: .*LaserGun", 30);
            Guest.WaitFor(@"\[Teste\] Recebendo a arma \*Beam\.", 5);
            Host.WaitFor(@"\[RemotePlayer\] Arma do parceiro: LaserGun", 10);
        }

        [Fact] // J70: test loot every 8 s: drops, heart and text on the host, and the nearest monster killed on both sides
        public void TestLootKillsNearestMonster()
        {
            var slot = JobsCombat.Spawn(Host, "Mole", 2, 0);
            Host.WaitFor(@"\[Teste\] Matando Mole\.", 20, Host.Mark);
            Host.WaitFor(@"\[Teste\] Adubo solto aos pés do host, coração e texto tocados\.", 10);
            Guest.WaitFor(@"\[FxSync\] Texto do parceiro mostrado aqui: ""Teste""\.", 10);
            JobsCombat.Until(Guest, slot, m => !m.Success);
        }

        [Fact] // J87, W53: --coop-spawndiag names who spawned what near the player
        public void SpawnDiagnosticLogs()
        {
            Host.WaitFor(@"\[SpawnDiag\] \S+ <- \S+", 40);
            Guest.WaitFor(@"\[SpawnDiag\] \S+ <- \S+", 40);
        }
    }
}
