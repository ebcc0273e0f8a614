// Game stand-in (combat): the combat action lines (the player's hands in a fight: spawn, shoot, hit, kill, bosses...).
using System.Linq;
using System.Text;
using Atomicrops.Core.DamageSystem;
using Atomicrops.Core.GunSystem;
using Atomicrops.Core.ModelViewAgent2;
using Atomicrops.Game.Agents;
using Atomicrops.Game.Data;
using Atomicrops.Game.EnemySystem;
using Atomicrops.Game.NightWaves2;
using Atomicrops.Game.Player;
using Atomicrops.Game.Player.PlayerGun;
using UnityEngine;

namespace GameStub
{
    public static partial class CombatActions
    {
        internal static void Register()
        {
            var a = Stand.Actions;
            // spawn <enemy> [dx dy]: an enemy of the world (ambient collection) near the player.
            a["spawn"] = args =>
            {
                var def = CombatCatalog.FindEnemy(args.Length > 0 ? args[0] : "Bunny");
                if (def == null) { Stand.Say("inimigos: " + string.Join(", ", CombatCatalog.Enemies.Select(d => d.name))); return; }
                var w = Mvw.GetMva(MvwTypes.Ambient);
                var m = new MvaAgentModel3(def, PlayerPos() + new Vector2(Stand.ArgFloat(args, 1, 4f), Stand.ArgFloat(args, 2, 0f)));
                Stand.Say(w != null && w.GetCollection().AddSafe(m) ? $"inimigo {def.name} em {m.GetCollectionId()}/{m._GetIdx()}" : "sem vaga para " + def.name);
            };
            // hit [n]: the player's shot lands on the nearest enemy (n damage, else the gun's).
            a["hit"] = args =>
            {
                var e = Nearest();
                var r = e != null ? e.GetComponentInChildren<DamageReceiver>() : null;
                if (r == null) { Stand.Say("nenhum inimigo perto"); return; }
                Vector2 dir = ((Vector2)e.transform.position - PlayerPos()).normalized;
                r.Receive(new DamageEventArg
                {
                    DamageInfo = new DamageInfo { Amount = Stand.ArgInt(args, 0, GunDamage()), Knockback = 1f, Source = DamageSource.NormalProjectile },
                    ContactEventArg = new DamageContactEventArg { Receiver = r, Direction = dir, Position = r.GetCenter() }
                });
                Stand.Say($"{e.name} vida {e.Health}/{e.GetMaxHealth()}{(e.GetIsDead() ? " morto" : "")}");
            };
            // shoot [dx dy]: fires the gun in hand (at the nearest enemy unless a direction is given).
            a["shoot"] = args =>
            {
                var p = PlayerComp.I;
                var ctrl = p != null ? p.GetComponent<PlayerGunController>() : null;
                var gun = ctrl != null ? ctrl.GetCurrentGun() : null;
                if (gun == null) { Stand.Say("sem arma"); return; }
                var e = Nearest();
                Vector2 dir = args.Length >= 2 ? new Vector2(Stand.ArgFloat(args, 0, 1f), Stand.ArgFloat(args, 1, 0f))
                    : e != null ? (Vector2)e.transform.position - PlayerPos() : p.GunInputs.GetAimDir();
                var g = gun as Gun;
                gun.ForceFire(dir.normalized, g != null ? g.MuzzlePosition() : PlayerPos(), DamageLayer.PlayerProjectile, Vector2.zero);
                var beam = (gun as BeamGun)?.GetBeam();
                Stand.Say("tiro de " + (g != null ? g.name : "arma") + (beam != null && beam.Damager != null ? " (raio na camada " + beam.Damager.DamageLayer_ + ")" : ""));
            };
            // kill: the nearest enemy dies (as a killing blow would kill it).
            a["kill"] = args =>
            {
                var e = Nearest();
                if (e == null) { Stand.Say("nenhum inimigo perto"); return; }
                e.Kill(((Vector2)e.transform.position - PlayerPos()).normalized, 2f);
                Stand.Say($"{e.name} morto: {e.GetIsDead()}");
            };
            a["enemies"] = args => Stand.Say(Enemies());
            // boss [name]: starts a boss fight (the season's without a name).
            a["boss"] = args =>
            {
                var bm = BossesManager.I;
                if (bm == null) { Stand.Say("sem chefões aqui"); return; }
                var def = args.Length > 0 ? CombatCatalog.FindBoss(args[0]) : null;
                if (def != null) bm.StartBoss(def, def.Season);
                else bm.StartSeasonBoss();
                var go = bm.GetMainBossObj();
                Stand.Say(go != null ? $"chefão {go.name} começou" : "nenhum chefão começou");
            };
            a["bosses"] = args => Stand.Say(Bosses());
            // warp: the hole to the season's boss appears next to the player.
            a["warp"] = args => { MoleHoleBossWarp.Spawn(PlayerPos() + Vector2.right * 2f); Stand.Say("toca do chefão aberta"); };
            // waves: the night's enemy waves start now.
            a["waves"] = args =>
            {
                var nw = NightWaves2Manager.I;
                if (nw == null) { Stand.Say("sem noite aqui"); return; }
                nw.StartWaves();
                Stand.Say("ondas da noite começaram");
            };
            // bullet [dx dy]: an enemy (the nearest one with a gun, else one out of sight; at dx dy when given) fires at the player.
            a["bullet"] = args =>
            {
                var shooter = args.Length >= 2 ? null : Object.FindObjectsOfType<Enemy>().Where(x => !x.GetIsDead() && x.GetComponentInChildren<Gun>() != null)
                    .OrderBy(x => ((Vector2)x.transform.position - PlayerPos()).sqrMagnitude).FirstOrDefault();
                Vector2 from = shooter != null ? (Vector2)shooter.transform.position
                    : PlayerPos() + (args.Length >= 2 ? new Vector2(Stand.ArgFloat(args, 0, 6f), Stand.ArgFloat(args, 1, 0f)) : Vector2.right * 6f);
                var gun = shooter != null ? shooter.GetComponentInChildren<Gun>() : null;
                if (gun != null) gun.ForceFire(PlayerPos() - from, from, DamageLayer.Enemy, Vector2.zero);
                else
                {
                    var go = SimplePool.Spawn(CombatCatalog.EnemyBullet, from, Quaternion.identity);
                    go.GetComponent<Projectile>().Init(new ProjectileInitData { Position = from, Direction = PlayerPos() - from, Target = PlayerPos(), Layer = DamageLayer.Enemy }, null, null, null, "bullet");
                }
                Stand.Say("bala inimiga de " + (shooter != null ? shooter.name : "fora da tela"));
            };
            // friendshot: a friend of the player fires at the nearest enemy (a shot of the player's side, without a gun).
            a["friendshot"] = args =>
            {
                var fm = Object.FindObjectOfType<FriendsManager>();
                var f = fm != null ? fm.GetSpawnedFriends().Values.FirstOrDefault(x => x != null && x.activeInHierarchy) : null;
                if (f == null) { Stand.Say("nenhum amigo aqui"); return; }
                Vector2 from = f.transform.position;
                var e = Nearest();
                Vector2 to = e != null ? (Vector2)e.transform.position : from + Vector2.right;
                var go = SimplePool.Spawn(CombatCatalog.PlayerBullet, from, Quaternion.identity);
                go.GetComponent<Projectile>().Init(new ProjectileInitData { Position = from, Direction = to - from, Target = to, Layer = DamageLayer.Player }, null, null, null, "friend");
                Stand.Say("tiro de " + f.name);
            };
            // splat [type] [count]: splats on the ground next to the player.
            a["splat"] = args =>
            {
                var type = args.Length > 0 && System.Enum.TryParse(args[0], true, out GroundSplatsType t) ? t : GroundSplatsType.Blood;
                GroundSplats.I.EmiteSplatDrop(PlayerPos() + Vector2.right, Stand.ArgInt(args, 1, 4), type);
                Stand.Say("manchas: " + type);
            };
            // fire [n]: fire patches at the nearest enemy (or next to the player).
            a["fire"] = args =>
            {
                var e = Nearest();
                StatusEffects.I.EmiteFire(e != null ? (Vector2)e.transform.position : PlayerPos() + Vector2.right * 2f, Stand.ArgInt(args, 0, 3));
                Stand.Say("fogo aceso");
            };
            // slow: goo slows the nearest enemy.
            a["slow"] = args =>
            {
                var e = Nearest();
                if (e == null) { Stand.Say("nenhum inimigo perto"); return; }
                SharedLib.GameObjectExtensions.GetOrAddComponent<SlowEnemyStatus>(e.gameObject).StartSlow(3f, 0.5f, 0.8f);
                Stand.Say(e.name + " lento");
            };
            // gun [name]: takes a gun in hand (given if the player has none of that kind); without a name, lists them.
            a["gun"] = args =>
            {
                var d = GameData.I;
                if (args.Length == 0)
                {
                    Stand.Say("armas: " + string.Join(", ", d.Guns.GetCollection().Select(g => g.Def != null ? g.Def.name : "-")) +
                        $" | na mão {d.CurrentGunIdx.Get()} | jogo: " + string.Join(", ", CombatCatalog.Guns.Select(g => g.name)));
                    return;
                }
                var def = CombatCatalog.FindGun(args[0]);
                if (def == null) { Stand.Say("arma desconhecida"); return; }
                int idx = d.Guns.GetCollection().ToList().FindIndex(g => g.Def == def);
                if (idx >= 0) d.CurrentGunIdx.Set(idx);
                else d.Guns.Add(new PlayerGunModel(def));
                Stand.Say("arma na mão: " + def.name);
            };
            // dandelions: the player's dandelions (they break enemy bullets) come or go.
            a["dandelions"] = args =>
            {
                var p = PlayerComp.I;
                if (p == null) return;
                var dc = p.GetComponent<DandelionsController>();
                if (dc != null) Object.Destroy(dc);
                else p.gameObject.AddComponent<DandelionsController>();
                Stand.Say(dc != null ? "dentes-de-leão guardados" : "dentes-de-leão em volta");
            };
        }

        private static Vector2 PlayerPos() => PlayerComp.I != null ? (Vector2)PlayerComp.I.transform.position : Vector2.zero;

        private static int GunDamage()
        {
            var d = GameData.I;
            var m = d.Guns != null ? d.Guns.GetGunModel(d.CurrentGunIdx.Get()) : null;
            return m != null && m.Def != null && m.Def.GunDef != null ? m.Def.GunDef.Damage : 1;
        }

        // The nearest living enemy within 20 units.
        private static Enemy Nearest() => Object.FindObjectsOfType<Enemy>().Where(e => !e.GetIsDead())
            .Select(e => new { e, d = ((Vector2)e.transform.position - PlayerPos()).sqrMagnitude })
            .Where(x => x.d <= 400f).OrderBy(x => x.d).Select(x => x.e).FirstOrDefault();

        private static string Enemies()
        {
            var sb = new StringBuilder();
            var mvas = GameData.I.Mvas;
            foreach (var kv in mvas)
                foreach (var m in kv.Value.GetCollection().GetCollection())
                {
                    if (m == null) continue;
                    var e = m.HasOnscreenGo() ? m._GetOnscreenComp().GetComponent<Enemy>() : null;
                    Vector2 p = e != null ? (Vector2)e.transform.position : m.GetPosition();
                    sb.Append($"{kv.Key}/{m._GetIdx()} {(m.GetDef() != null ? m.GetDef().name : "?")} pos {p.x:0.#} {p.y:0.#} " +
                        (e != null ? $"vida {e.Health}/{e.GetMaxHealth()}{(e.GetIsDead() ? " morto" : "")}" : "fora da tela") + "; ");
                }
            foreach (var e in Object.FindObjectsOfType<Enemy>())
            {
                var view = e.GetComponent<MvaMonoBehaviour3>();
                if (view != null && view.GetModel() != null) continue;
                var dir = e.GetComponent<Atomicrops.Core.Agent2.AgentDirection>();
                sb.Append($"{e.name} pos {e.transform.position.x:0.#} {e.transform.position.y:0.#} vida {e.Health}/{e.GetMaxHealth()}{(e.GetIsDead() ? " morto" : "")}" +
                    (dir != null && dir.GroupToFlip != null ? (dir.GroupToFlip.localScale.x < 0 ? " virado à esquerda" : " virado à direita") : "") + "; ");
            }
            return sb.Length == 0 ? "nenhum inimigo" : sb.ToString();
        }

        private static string Bosses()
        {
            var bm = BossesManager.I;
            var sb = new StringBuilder("chefões: " + string.Join(", ", Resources.FindObjectsOfTypeAll<BossDef>().Select(d => $"{d.name}({d.Season})")));
            if (bm == null) return sb.ToString();
            var go = bm.GetMainBossObj();
            var e = go != null ? go.GetComponent<Enemy>() : null;
            sb.Append($" | luta {(bm.IsBossRunning() ? "sim" : "não")}, paredes {(bm.AreWallsUp() ? "de pé" : "abaixadas")}, principal " +
                (e != null ? $"{go.name} vida {e.Health}/{e.GetMaxHealth()}" : "nenhum"));
            return sb.ToString();
        }
    }
}
