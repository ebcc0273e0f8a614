// Game stand-in (combat): the combat catalogue (enemies, guns, bosses, projectiles and their prefabs), what the combat part
// puts in the farm and town scenes, the run's agents and guns (new run, save, load) and the combat action lines.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Atomicrops.Core.Agent2;
using Atomicrops.Core.Art.AnimClipInterfaces;
using Atomicrops.Core.DamageSystem;
using Atomicrops.Core.GunSystem;
using Atomicrops.Core.Loot;
using Atomicrops.Core.ModelViewAgent2;
using Atomicrops.Core.Pool;
using Atomicrops.Game.Agents;
using Atomicrops.Game.Data;
using Atomicrops.Game.EnemySystem;
using Atomicrops.Game.Mvw4;
using Atomicrops.Game.NightWaves2;
using Atomicrops.Game.Player;
using Atomicrops.Game.Player.PlayerGun;
using Atomicrops.Global;
using BehaviorDesigner.Runtime;
using BehaviorDesigner.Runtime.Tasks;
using UnityEngine;

namespace GameStub
{
    public static partial class CombatCatalog
    {
        public static readonly ConfigBosses Bosses = new ConfigBosses();
        public static readonly List<MvaAgentDef3> Enemies = new List<MvaAgentDef3>();
        public static readonly List<MvaAgentDef3> AmbientEnemies = new List<MvaAgentDef3>();
        public static readonly List<MvaAgentDef3> NightEnemies = new List<MvaAgentDef3>();
        public static readonly List<PlayerGunDef> Guns = new List<PlayerGunDef>();
        public static MvaAgentDef3 Hunter, Goblin;
        public static GameObject BloodSplat, Corpse, MuzzleFlash, PlayerBullet, EnemyBullet, Grenade, LaserBeam;
        public static GameObject SunbeamPart, TirePart, HolePart, BunnyPart;
        private static GunDef _enemyGun;

        public static Sprite Blank => Sprite("Blank");

        // Blank art: one small empty sprite per name (the world catalogue's).
        public static Sprite Sprite(string name) => WorldCatalogue.BlankSprite(name);

        // What an enemy may drop when it dies (a boss: a heart too).
        public static List<ILootDef> LootFor(Enemy e)
        {
            var list = new List<ILootDef>();
            if (WorldCatalogue.Money != null) list.Add(WorldCatalogue.Money);
            if (e.IsBoss && WorldCatalogue.Heart != null) list.Add(WorldCatalogue.Heart);
            return list;
        }

        public static MvaAgentDef3 FindEnemy(string name) => Find(Enemies, name);
        public static PlayerGunDef FindGun(string name) => Find(Guns, name);
        public static BossDef FindBoss(string name) => Find(Resources.FindObjectsOfTypeAll<BossDef>().ToList(), name);

        private static T Find<T>(List<T> list, string name) where T : UnityEngine.Object =>
            string.IsNullOrEmpty(name) ? null
            : list.FirstOrDefault(d => d != null && d.name.Equals(name, StringComparison.OrdinalIgnoreCase))
              ?? list.FirstOrDefault(d => d != null && d.name.IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0);

        private static GameObject Prefab(string name, params Type[] components) => WorldCatalogue.Prefab(name, components);

        private static GameObject Child(GameObject parent, string name, Vector2 local, bool sprite = true)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent.transform, false);
            go.transform.localPosition = local;
            if (sprite) go.AddComponent<SpriteRenderer>().sprite = Sprite(parent.name + "_" + name);
            return go;
        }

        private static T Def<T>(string name) where T : ScriptableObject
        {
            var d = ScriptableObject.CreateInstance<T>();
            d.name = name;
            return d;
        }

        private static ProjectileCommonData Flight(float speed, float range) =>
            new ProjectileCommonData { Speed = new Vector2(speed, speed), Range = new Vector2(range, range) };

        internal static void Create()
        {
            BloodSplat = Prefab("BloodSplat", typeof(PoolTimedDespawn));
            BloodSplat.GetComponent<PoolTimedDespawn>().Seconds = 8f;
            Corpse = Prefab("EnemyCorpse", typeof(EnemyCorpseArtController), typeof(PoolTimedDespawn));
            Corpse.GetComponent<PoolTimedDespawn>().Seconds = 10f;
            MuzzleFlash = Prefab("MuzzleFlash", typeof(PoolTimedDespawn));
            MuzzleFlash.GetComponent<PoolTimedDespawn>().Seconds = 0.1f;
            PlayerBullet = Shot("PlayerBullet", DamageLayer.PlayerProjectile, 16f, 14f, DamageSource.NormalProjectile, DamageSourceType.None);
            EnemyBullet = Shot("EnemyBullet", DamageLayer.Enemy, 7f, 12f, DamageSource.ProjectileHurtPlayer, DamageSourceType.EnemyProjectile);
            Grenade = Shot("Grenade", DamageLayer.PlayerProjectile, 9f, 7f, DamageSource.NormalProjectile, DamageSourceType.Explosion);
            Grenade.GetComponent<Projectile>().Data.EaseOutCubic = true;
            Grenade.AddComponent<ByproductGrenadeLauncherFireSpawn>();
            LaserBeam = Prefab("LaserBeam", typeof(BeamRig), typeof(Beam), typeof(DamageDealer));
            var bd = LaserBeam.GetComponent<DamageDealer>();
            bd.Radius = 0.2f;
            bd.HitInterval = 0.25f;
            bd.Knockback = 0.2f;
            bd.Source = DamageSource.LaserBeam;
            LaserBeam.GetComponent<Beam>().Damager = bd;
            _enemyGun = Def<GunDef>("EnemyGunDef");
            _enemyGun.Damage = 1;
            _enemyGun.ProjectileData = Flight(7f, 12f);

            SunbeamPart = Part<Sunbeam>("Sunbeam", 1f, false, p => { p.ArmAfter = 0.6f; p.LifeSeconds = 1.6f; });
            TirePart = Part<FallBossTire>("FallBossTire", 0.5f, true, p => { p.LifeSeconds = 5f; p.Hp = 4; });
            HolePart = Part<FlowBunnyHole>("FlowBunnyHole", 0f, false, p => p.LifeSeconds = 6f);
            BunnyPart = Part<FlowBunnyAgent>("FlowBunny", 0.35f, true, p => { p.Chases = true; p.ChaseSpeed = 2.5f; p.LifeSeconds = 10f; p.Hp = 2; });
            RegisterPrograms();
            // The danger ray's and the warp hole's art exist from the start, as the game's sprites do.
            Sprite("DangerRect");
            Sprite("MoleHole");

            AddGun<Gun>("Pistol", PlayerGunDef.HoldingType.ShortAim, 2, 0.35f, PlayerBullet, Flight(16f, 14f));
            AddGun<Gun>("Shotgun", PlayerGunDef.HoldingType.LongAim, 2, 0.7f, PlayerBullet, Flight(14f, 9f), g => { g.ProjectilesPerShot = 3; g.Spread = 10f; });
            AddGun<GunEveryFrameFire>("MiniGun", PlayerGunDef.HoldingType.LongAim, 1, 0.08f, PlayerBullet, Flight(18f, 12f));
            AddGun<Gun>("GrenadeLauncher", PlayerGunDef.HoldingType.LongAim, 3, 1f, Grenade, Flight(9f, 7f));
            AddGun<BeamGun>("LaserGun", PlayerGunDef.HoldingType.LongAim, 1, 0.3f, null, Flight(0f, 8f), g =>
            {
                g.BeamPrefab = LaserBeam;
                g.MuzzleFlash = Child(g.transform.Find("Art").gameObject, "BeamFlash", new Vector2(0.7f, 0f));
                g.MuzzleFlash.SetActive(false);
            });
            AddGun<FlameThrower>("Flamethrower", PlayerGunDef.HoldingType.LongAim, 1, 0.3f, null, Flight(0f, 2.5f), g =>
            {
                var grp = Child(g.gameObject, "UnparentAndConstrain", Vector2.zero, false);
                g.UnparentAndConstrain = grp;
                g.ArtPart = Child(grp, "ArtPart", new Vector2(1f, 0f), false).AddComponent<ParticleSystem>();
                var col = Child(grp, "ColPart", new Vector2(1.5f, 0f), false);
                var d = col.AddComponent<DamageDealer>();
                d.Radius = 1f;
                d.HitInterval = 0.3f;
                d.Knockback = 0.3f;
                col.SetActive(false);
                g.ColPart = col;
            });

            var bunny = AgentDef("Bunny", 6, 2.5f, null);
            var mole = AgentDef("Mole", 10, 1.8f, "melee");
            var crow = AgentDef("Crow", 8, 2.2f, "shooter", gun: true);
            AmbientEnemies.AddRange(new[] { bunny, mole, crow });
            NightEnemies.AddRange(new[] { mole, crow, bunny });
            Hunter = AgentDef("Hunter", 14, 2f, "shooter", gun: true);
            Goblin = AgentDef("LootGoblin", 12, 3f, null, flee: true);
            Goblin.Prefab.GetComponent<Enemy>().LootChance = 1f;

            var phase2 = Boss<SummerBossPhase2>("SummerBossPhase2", 70, "boss", go =>
            {
                go.AddComponent<ShowBossHealthBar>().DisplayName = "Sol Furioso";
                go.AddComponent<SpiderBossBulletPattern>();
            });
            AddSeasonBoss("SpringBoss", Season.Spring, Boss<SeasonBoss>("SpringBoss", 80, "boss", go => go.AddComponent<AlienBossBulletRingPattern>()),
                "Coelho Rei", "Minha primavera, minhas regras!");
            AddSeasonBoss("SummerBoss", Season.Summer, Boss<SummerBoss>("SummerBoss", 90, "boss-summer", go => go.GetComponent<SummerBoss>().Phase2 = phase2),
                "Sol Furioso", "Vai secar tudo!");
            AddSeasonBoss("FallBoss", Season.Fall, Boss<SeasonBoss>("FallBoss", 100, "boss-fall", null),
                "Trator Fantasma", "Essa colheita é minha.");
            AddSeasonBoss("WinterBoss", Season.Winter, Boss<WinterBoss>("WinterBoss", 110, "boss", go =>
            {
                var w = go.GetComponent<WinterBoss>();
                w.HolePrefab = HolePart;
                w.BunnyPrefab = BunnyPart;
            }), "Rainha do Gelo", "O inverno não acaba.");
        }

        private static GameObject Shot(string name, DamageLayer layer, float speed, float range, DamageSource source, DamageSourceType type)
        {
            var go = Prefab(name, typeof(Projectile), typeof(DamageDealer));
            go.GetComponent<Projectile>().Data = Flight(speed, range);
            var d = go.GetComponent<DamageDealer>();
            d.DamageLayer_ = layer;
            d.Damage = 2;
            d.Radius = 0.25f;
            d.HitInterval = 0.2f;
            d.Source = source;
            d.SourceType = type;
            return go;
        }

        // A boss fight's part: hurts the player when it touches (once armed); some can be shot down.
        private static GameObject Part<T>(string name, float radius, bool shootable, Action<T> setup) where T : BossPart
        {
            var go = Prefab(name, typeof(T));
            if (radius > 0f)
            {
                var d = go.AddComponent<DamageDealer>();
                d.Radius = radius;
                d.HitInterval = 0.5f;
                d.SourceType = DamageSourceType.Enemy;
            }
            if (shootable)
            {
                go.AddComponent<CircleCollider2D>().radius = Mathf.Max(0.3f, radius);
                go.AddComponent<DamageReceiver>();
                go.AddComponent<BloodSplatter>().BloodSplatPrefab = BloodSplat;
            }
            setup(go.GetComponent<T>());
            return go;
        }

        private static PlayerGunDef AddGun<T>(string name, PlayerGunDef.HoldingType hold, int damage, float interval, GameObject shot,
            ProjectileCommonData flight, Action<T> setup = null) where T : Gun
        {
            var gd = Def<GunDef>(name + "Def");
            gd.Damage = damage;
            gd.ProjectileData = flight;
            var go = Prefab("Gun_" + name, typeof(T));
            var gun = go.GetComponent<T>();
            gun.Def = gd;
            gun.ProjectilePrefab = shot;
            gun.FireInterval = interval;
            var art = Child(go, "Art", Vector2.zero);
            var muzzle = Child(art, "Muzzle", new Vector2(0.6f, 0f), false);
            var ac = art.AddComponent<GunStandardArtController>();
            ac.Muzzle = muzzle.transform;
            ac.MuzzleFlash = new[] { MuzzleFlash };
            gun.Muzzle = muzzle.transform;
            setup?.Invoke(gun);
            var def = Def<PlayerGunDef>(name);
            def.GunPrefab = go;
            def.ArmsHoldingType = hold;
            def.GunDef = gd;
            def.Cost = 10 + damage * 5;
            Guns.Add(def);
            return def;
        }

        // The body every enemy and boss has: health, hitbox, contact damage, movement, facing, art, blood, corpse, anchors and a brain.
        private static void Body(GameObject go, int hp, float speed, string program, bool gun, bool boss, bool flee = false)
        {
            var art = Child(go, "Art", Vector2.zero);
            var e = go.AddComponent<Enemy>();
            e.MaxHealth = hp;
            e.SetHealth(hp);
            e.IsBoss = boss;
            go.AddComponent<MoveController>().Speed = speed;
            go.AddComponent<AgentDirection>().GroupToFlip = art.transform;
            go.AddComponent<EnemyArtController>();
            go.AddComponent<BlinkOnHit>();
            go.AddComponent<EnemyHitAndStunAnimController>();
            go.AddComponent<BloodSplatter>().BloodSplatPrefab = BloodSplat;
            go.AddComponent<CorpseSpawner>().CorpsePrefab = Corpse;
            BodyPartAnchors.Make(go, boss ? 2f : 1f);
            float r = boss ? 1f : 0.4f;
            go.AddComponent<CircleCollider2D>().radius = r;
            go.AddComponent<DamageReceiver>().DamageLayer_ = DamageLayer.Enemy;
            var d = go.AddComponent<DamageDealer>();
            d.Radius = r;
            d.HitInterval = 0.8f;
            d.Source = DamageSource.NormalAttack;
            // A simple brain is a tree too ("chase", or "flee" for a fleeing one).
            go.AddComponent<BehaviorTree>().Program = program ?? (flee ? "flee" : "chase");
            if (!gun) return;
            var g = Child(go, "Gun", new Vector2(0f, boss ? 1f : 0.5f), false).AddComponent<Gun>();
            g.ProjectilePrefab = EnemyBullet;
            g.Def = _enemyGun;
            g.FireInterval = 1f;
            g.Source = DamageSource.ProjectileHurtPlayer;
            if (boss) { g.ProjectilesPerShot = 5; g.Spread = 20f; g.FireInterval = 2f; }
        }

        private static MvaAgentDef3 AgentDef(string name, int hp, float speed, string program, bool gun = false, bool flee = false)
        {
            var go = Prefab(name, typeof(MvaMonoBehaviour3));
            Body(go, hp, speed, program, gun, false, flee);
            var def = Def<MvaAgentDef3>(name);
            def.Prefab = go;
            def.DisplayName = name;
            Enemies.Add(def);
            return def;
        }

        private static GameObject Boss<T>(string name, int hp, string program, Action<GameObject> setup) where T : BossSeq
        {
            var go = Prefab(name, typeof(T));
            Body(go, hp, 1.6f, program, true, true);
            go.GetComponent<Enemy>().DespawnAfterDeath = 3f;
            setup?.Invoke(go);
            return go;
        }

        private static void AddSeasonBoss(string name, Season season, GameObject prefab, string shown, string intro)
        {
            var def = Def<BossDef>(name);
            def.Name = shown;
            def.NameLocKey = "boss_name_" + name;
            def.DefaultIntro = intro;
            def.Portrait = Sprite(name + "_Portrait");
            def.Prefab = prefab;
            def.Season = season;
            Bosses.SeasonBosses.Add(def);
        }

        // The behaviour tree programs of the enemies and bosses.
        private static void RegisterPrograms()
        {
            Behavior.Programs["melee"] = () => Seq(
                new ChaseTarget { Seconds = 2f, StopDistance = 1.2f },
                new Atomicrops.Bt.ArtTasks.AnimEvent { AnimEventType = AnimEvents.WindUp, DefaultDuration = 0.4f },
                Wrap(AnimEvents.Attack, new Wait { WaitTime = 0.3f }),
                new Wait { WaitTime = 0.4f });
            Behavior.Programs["shooter"] = () => Seq(
                new ChaseTarget { Seconds = 1.5f, StopDistance = 6f },
                Wrap(AnimEvents.Shoot, new ShootAtTarget()),
                new Wait { WaitTime = 1.2f });
            Behavior.Programs["chase"] = () => Seq(new ChaseTarget { Seconds = 1f, StopDistance = 0f });
            Behavior.Programs["flee"] = () => Seq(new ChaseTarget { Seconds = 1f, StopDistance = 0f, Flee = true });
            Behavior.Programs["boss"] = () => BossProgram();
            Behavior.Programs["boss-summer"] = () => BossProgram(new SpawnBossPart { Prefab = SunbeamPart });
            Behavior.Programs["boss-fall"] = () => BossProgram(new SpawnBossPart { Prefab = TirePart, Speed = 4f });
        }

        private static Sequence BossProgram(params Task[] extra)
        {
            var s = Seq(
                new ChaseTarget { Seconds = 2f, StopDistance = 4f },
                new Atomicrops.Bt.ArtTasks.AnimEvent { AnimEventType = AnimEvents.WindUp, DefaultDuration = 0.5f },
                Wrap(AnimEvents.Shoot, new ShootAtTarget { Range = 14f }));
            s.Children.AddRange(extra);
            s.Children.Add(new Wait { WaitTime = 1.2f });
            return s;
        }

        private static Sequence Seq(params Task[] tasks)
        {
            var s = new Sequence();
            s.Children.AddRange(tasks);
            return s;
        }

        private static AnimEventWrapper Wrap(AnimEvents e, Task child)
        {
            var w = new AnimEventWrapper { AnimEventType = e, DefaultDuration = 0.3f };
            w.Children.Add(child);
            return w;
        }
    }

    // What the combat part puts in the scenes, and the run's agents and guns.
    public static partial class CombatScenes
    {
        internal static void OnSceneBuilt(string name)
        {
            bool farm = name == "Farm" || name == "TutorialFarm";
            if (farm) BuildFarm();
            if (farm || name == "Town") SetupPlayer(PlayerComp.I);
        }

        private static void BuildFarm()
        {
            var world = new GameObject("CombatWorld");
            world.AddComponent<MvwRunner>();
            world.AddComponent<AggroSysController>();
            world.AddComponent<NightWaves2Manager>();
            world.AddComponent<FarmZoneSpawner>();
            world.AddComponent<HunterSystem>();
            world.AddComponent<LootGoblinSpawner>();
            new GameObject("GroundSplats").AddComponent<GroundSplats>();
            new GameObject("StatusEffects").AddComponent<StatusEffects>();
            new GameObject("BossesManager").AddComponent<BossesManager>();
            new GameObject("UiHudBossHealthBar").AddComponent<UiHudBossHealthBar>();
        }

        // The player's anchors, hitbox, guns, one-use items and feet.
        private static void SetupPlayer(PlayerComp p)
        {
            if (p == null) return;
            var go = p.gameObject;
            if (p.Anchors == null)
            {
                var a = go.AddComponent<BodyPartAnchors>();
                a.CenterT = Find(go.transform, "Center");
                a.FeetT = Find(go.transform, "Feet");
                a.HeadT = Find(go.transform, "Head");
            }
            if (p.DamageReciever == null)
            {
                var h = Find(go.transform, "Hitbox")?.gameObject;
                if (h == null)
                {
                    h = new GameObject("Hitbox");
                    h.transform.SetParent(go.transform, false);
                    h.AddComponent<CircleCollider2D>().radius = 0.35f;
                    h.AddComponent<Rigidbody2D>().isKinematic = true;
                }
                var r = h.AddComponent<DamageReceiver>();
                r.DamageLayer_ = DamageLayer.Player;
                r.IsPlayer = true;
                r.OnDamageReceived += (s, a) => p.DealDamage(1, false, a?.DamageInfo != null ? a.DamageInfo.SourceType : DamageSourceType.Enemy, false);
            }
            if (go.GetComponent<PlayerGunController>() == null) go.AddComponent<PlayerGunController>();
            if (go.GetComponent<OneUseItemController>() == null) go.AddComponent<OneUseItemController>();
            if (go.GetComponent<WeedSproutCrusher>() == null) go.AddComponent<WeedSproutCrusher>();
            if (go.GetComponent<WeedStep>() == null) go.AddComponent<WeedStep>();
        }

        private static Transform Find(Transform t, string name)
        {
            if (t.name == name) return t;
            foreach (Transform c in t)
            {
                var f = Find(c, name);
                if (f != null) return f;
            }
            return null;
        }

        // A blast around the player: enemy bullets there break, enemies there are pushed away.
        internal static void BreakBulletsAndPush(Vector2 pos, float radius)
        {
            foreach (var p in AiSearches.GetProjectilesInRadius(pos, radius))
                if (p.GetInitData() != null && p.GetInitData().Layer == DamageLayer.Enemy) p.DespawnByProjOnProjCollision();
            foreach (var e in UnityEngine.Object.FindObjectsOfType<Enemy>())
            {
                Vector2 d = (Vector2)e.transform.position - pos;
                if (!e.GetIsDead() && d.sqrMagnitude <= radius * radius) e.DoKnockback(4f, d);
            }
        }

        internal static void OnNewGame(GameData d)
        {
            d.Mvas = GameData.NewMvas();
            d.Guns = new PlayerGunModelCollection();
            if (CombatCatalog.Guns.Count > 0) d.Guns.Add(new PlayerGunModel(CombatCatalog.Guns[0]));
            d.CurrentGunIdx.Set(0);
        }

        internal static void OnSaving(GameData d, GameDataModel m)
        {
            m.Agents = new List<MvaAgentModel3Save>();
            m.AgentCids = new List<int>();
            m.AgentSlots = new List<int>();
            foreach (var kv in d.Mvas)
            {
                var slots = new List<int>();
                foreach (var save in kv.Value.GetCollection().SaveAll(slots))
                {
                    m.Agents.Add(save);
                    m.AgentCids.Add((int)kv.Key);
                }
                m.AgentSlots.AddRange(slots);
            }
            m.GunIds = d.Guns != null ? d.Guns.SaveIds() : new List<int>();
        }

        internal static void OnLoading(GameDataModel m, GameData d)
        {
            var mvas = GameData.NewMvas();
            var loaded = new List<MvaAgentModel3>();
            for (int i = 0; m.Agents != null && i < m.Agents.Count && i < m.AgentCids.Count && i < m.AgentSlots.Count; i++)
            {
                var model = MvaAgentModel3.Load(m.Agents[i]);
                if (model.GetDef() == null || !mvas.TryGetValue((MvwTypes)m.AgentCids[i], out var w)) continue;
                w.GetCollection().LoadAt(model, m.AgentSlots[i]);
                loaded.Add(model);
            }
            foreach (var model in loaded) model.LoadGroupReference(mvas);
            d.Mvas = mvas;
            d.Guns = PlayerGunModelCollection.Load(m.GunIds);
        }
    }

    public static partial class Stand
    {
        static partial void RegisterCombat()
        {
            CombatCatalog.Create();
            SceneBuilt += CombatScenes.OnSceneBuilt;
            NewGame += CombatScenes.OnNewGame;
            Saving += CombatScenes.OnSaving;
            Loading += CombatScenes.OnLoading;
            PlayerUtils.OnBreakBulletsAndPushEnemies += CombatScenes.BreakBulletsAndPush;
            CombatActions.Register();
        }
    }
}
