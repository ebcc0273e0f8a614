// Game stand-in (combat): bosses: definitions, the bosses manager (fights, arena walls, positions, dialog, victory),
// the health bar, the seasonal bosses, their parts and hazards, the boss warp hole and the danger rays.
using System;
using System.Collections;
using System.Collections.Generic;
using Atomicrops.Core.DamageSystem;
using Atomicrops.Game.EnemySystem;
using Atomicrops.Game.Player;
using Atomicrops.Game.Scenes.Farm;
using Atomicrops.Global;
using BehaviorDesigner.Runtime;
using UnityEngine;

namespace Atomicrops.Global
{
    // A boss's start: with its intro sequence (a season's fight) or straight away.
    public interface IBoss
    {
        void PlayStartSeq();
        void StartWithoutSeq();
    }

    // Put on a boss that shows its own health bar when it comes in.
    public partial class ShowBossHealthBar : MonoBehaviour
    {
        public string DisplayName;

        private void Start()
        {
            var e = GetComponentInParent<Enemy>();
            if (e != null) SharedLib.SingletonSceneScopeAutoLoad<UiHudBossHealthBar>.I.ShowHealthBar(e, DisplayName);
        }
    }
}

namespace Atomicrops.Game.EnemySystem
{
    public partial class BossDef : ScriptableObject
    {
        public string Name;
        public string NameLocKey;
        public string DefaultIntro;
        public List<string> IntroKeys = new List<string>();
        public Sprite Portrait;
        public GameObject Prefab;
        public Season Season;
    }

    // The game config's bosses: one per season and the final one.
    public partial class ConfigBosses
    {
        public List<BossDef> SeasonBosses = new List<BossDef>();
        public BossDef FinalBoss;

        public BossDef ForSeason(Season s) => SeasonBosses.Find(d => d != null && d.Season == s);
    }

    // Where a season's fight takes place: the player's and the boss's spots.
    public partial class BossArenaPosition
    {
        public Season Season;
        public Transform Player;
        public Transform Boss;
    }

    public partial class BossesManager : SharedLib.SingletonSceneScope<BossesManager>
    {
        public GameObject MainBossObj;
        public List<GameObject> BossGameObject = new List<GameObject>();
        public List<GameObject> Walls = new List<GameObject>();
        public Vector2 ArenaCenter = new Vector2(0f, 30f);
        public float ArenaRadius = 9f;
        public string LastDialog;
        public event Action OnBossKilled;
        private BossDef _startedBossDef;
        private bool _isBossRunning;
        private float _dialogUntil;
        private readonly List<BossArenaPosition> _positions = new List<BossArenaPosition>();
        private readonly HashSet<Enemy> _watched = new HashSet<Enemy>();

        public BossDef GetStartedBossDef() => _startedBossDef;
        public bool IsBossRunning() => _isBossRunning;

        private void Awake()
        {
            foreach (Season s in Enum.GetValues(typeof(Season)))
                _positions.Add(new BossArenaPosition { Season = s, Player = Spot("Player_" + s, ArenaCenter + Vector2.down * 5f), Boss = Spot("Boss_" + s, ArenaCenter + Vector2.up * 3f) });
            for (int i = 0; i < 4; i++)
            {
                Vector2 side = Quaternion.Euler(0f, 0f, 90f * i) * Vector3.right;
                var w = Spot("Wall" + i, ArenaCenter + side * ArenaRadius).gameObject;
                var box = w.AddComponent<BoxCollider2D>();
                box.size = i % 2 == 0 ? new Vector2(1f, ArenaRadius * 2f) : new Vector2(ArenaRadius * 2f, 1f);
                w.SetActive(false);
                Walls.Add(w);
            }
        }

        private Transform Spot(string name, Vector2 pos)
        {
            var t = new GameObject(name).transform;
            t.SetParent(transform, false);
            t.position = pos;
            return t;
        }

        private void OnEnable() => FarmSceneManager.WarpToBoss += StartSeasonBoss;
        private void OnDisable() => FarmSceneManager.WarpToBoss -= StartSeasonBoss;

        public BossArenaPosition GetPosition(Season season) => _positions.Find(p => p.Season == season);

        // The season's boss (the final one on the final boss's night).
        public void StartSeasonBoss()
        {
            var cfg = GameStub.CombatCatalog.Bosses;
            var def = Atomicrops.Game.Data.GameData.I.IsFinalBoss.Get() && cfg.FinalBoss != null ? cfg.FinalBoss : cfg.ForSeason(GameDate.GetSeason());
            if (def != null) StartBoss(def, def.Season);
        }

        // A season's fight: the player goes to the arena, the walls go up, the boss says its intro and plays its start.
        public GameObject StartBoss(BossDef def, Season season)
        {
            if (def == null || def.Prefab == null || (_isBossRunning && IsBossAlive())) return null;
            _startedBossDef = def;
            _isBossRunning = true;
            var at = GetPosition(season);
            var player = PlayerComp.I;
            if (player != null && at != null)
            {
                player.transform.position = new Vector3(at.Player.position.x, at.Player.position.y, player.transform.position.z);
                player.ResetDriftMomentum();
            }
            EnableWalls();
            var go = SpawnBoss(def, at != null ? (Vector2)at.Boss.position : ArenaCenter, true);
            string key = def.IntroKeys.Count > 0 ? def.IntroKeys[UnityEngine.Random.Range(0, def.IntroKeys.Count)] : null;
            Dialog(FurySmarterLocalization.FuryLanguageManager.GetTextValueWithDefault(key, def.DefaultIntro), def.Portrait);
            go.GetComponent<IBoss>()?.PlayStartSeq();
            return go;
        }

        // A boss without the season's ceremony (no arena, no intro).
        public GameObject StartBossSimple(BossDef def, Vector2 pos)
        {
            if (def == null || def.Prefab == null) return null;
            _startedBossDef = def;
            var go = SpawnBoss(def, pos, true);
            go.GetComponent<IBoss>()?.StartWithoutSeq();
            return go;
        }

        private GameObject SpawnBoss(BossDef def, Vector2 pos, bool main)
        {
            var go = SimplePool.Spawn(def.Prefab, pos, Quaternion.identity);
            AddBoss(go, main, FurySmarterLocalization.FuryLanguageManager.GetTextValueWithDefault(def.NameLocKey, def.Name));
            return go;
        }

        // A boss object joins the fight (a phase 2 becomes the main one and takes the bar).
        public void AddBoss(GameObject go, bool main, string displayName = null)
        {
            if (go == null) return;
            if (!BossGameObject.Contains(go)) BossGameObject.Add(go);
            if (main) MainBossObj = go;
            var e = go.GetComponent<Enemy>();
            if (e == null) return;
            if (_watched.Add(e)) e.OnDeath += BossOnDeath;
            if (main && go.GetComponentInChildren<ShowBossHealthBar>() == null)
                SharedLib.SingletonSceneScopeAutoLoad<UiHudBossHealthBar>.I.ShowHealthBar(e, displayName ?? (_startedBossDef != null ? _startedBossDef.Name : go.name));
        }

        private void BossOnDeath(object sender, DamageEventArg arg)
        {
            if (isActiveAndEnabled) StartCoroutine(CheckKilled());
        }

        // A frame later (a phase 2 may have come in): no boss left alive is a victory.
        private IEnumerator CheckKilled()
        {
            yield return null;
            if (_isBossRunning && !IsBossAlive()) _emitBossKilled();
        }

        public void _emitBossKilled()
        {
            _isBossRunning = false;
            DisableWalls();
            SharedLib.SingletonSceneScopeAutoLoad<UiHudBossHealthBar>.I.HideHealthBar();
            OnBossKilled?.Invoke();
        }

        public bool IsBossAlive()
        {
            if (Alive(MainBossObj)) return true;
            foreach (var b in BossGameObject) if (Alive(b)) return true;
            return false;
        }

        private static bool Alive(GameObject go)
        {
            if (go == null || !go.activeInHierarchy) return false;
            var e = go.GetComponent<Enemy>();
            return e == null || !e.GetIsDead();
        }

        public GameObject GetMainBossObj() => MainBossObj != null && MainBossObj.activeInHierarchy ? MainBossObj : null;

        public void EnableWalls() { foreach (var w in Walls) if (w != null) w.SetActive(true); }
        public void DisableWalls() { foreach (var w in Walls) if (w != null) w.SetActive(false); }
        public bool AreWallsUp() => Walls.Exists(w => w != null && w.activeSelf);

        // The boss's line on screen for a few seconds.
        public void Dialog(string text, Sprite portrait)
        {
            LastDialog = text;
            _dialogUntil = Time.unscaledTime + 4f;
        }

        private void Update() => BossGameObject.RemoveAll(b => b == null);

        private void OnGUI()
        {
            if (Time.unscaledTime < _dialogUntil && !string.IsNullOrEmpty(LastDialog))
                GUI.Label(new Rect(Screen.width * 0.3f, Screen.height * 0.75f, Screen.width * 0.4f, 60f), LastDialog);
        }
    }

    // The boss's health bar on the HUD (one boss, or several added up).
    public partial class UiHudBossHealthBar : MonoBehaviour
    {
        public GameObject Grp;
        public Transform ProgressBar;
        public string DisplayName;
        private Enemy _enemyComp;
        private readonly List<Enemy> _multi = new List<Enemy>();

        private void Awake()
        {
            if (Grp == null)
            {
                Grp = new GameObject("Grp");
                Grp.transform.SetParent(transform, false);
                Grp.SetActive(false);
            }
            if (ProgressBar == null)
            {
                ProgressBar = new GameObject("ProgressBar").transform;
                ProgressBar.SetParent(Grp.transform, false);
            }
        }

        public void ShowHealthBar(Enemy enemy, string displayName)
        {
            _multi.Clear();
            _enemyComp = enemy;
            DisplayName = displayName;
            Grp.SetActive(true);
            RefreshManual();
        }

        public void ShowHealthBarMulti(List<Enemy> enemies, string displayName)
        {
            _enemyComp = null;
            _multi.Clear();
            _multi.AddRange(enemies);
            DisplayName = displayName;
            Grp.SetActive(true);
            _refreshMulti();
        }

        public void HideHealthBar()
        {
            _enemyComp = null;
            _multi.Clear();
            if (Grp != null) Grp.SetActive(false);
        }

        public void RefreshManual() => _refresh();

        private void _refresh()
        {
            if (_enemyComp == null) return;
            SetFill(Mathf.Max(0, _enemyComp.Health), _enemyComp.GetMaxHealth());
        }

        private void _refreshMulti()
        {
            int hp = 0, max = 0;
            foreach (var e in _multi)
            {
                if (e == null) continue;
                hp += Mathf.Max(0, e.Health);
                max += e.GetMaxHealth();
            }
            SetFill(hp, max);
        }

        private void SetFill(int hp, int max) => ProgressBar.localScale = new Vector3(max > 0 ? Mathf.Clamp01((float)hp / max) : 0f, 1f, 1f);

        private void Update()
        {
            if (Grp == null || !Grp.activeSelf) return;
            if (_multi.Count > 0) _refreshMulti();
            else _refresh();
        }

        private void OnGUI()
        {
            if (Grp != null && Grp.activeSelf)
                GUI.Label(new Rect(Screen.width * 0.3f, 20f, Screen.width * 0.4f, 30f), DisplayName + " " + Mathf.RoundToInt(ProgressBar.localScale.x * 100f) + "%");
        }
    }

    // A boss's start: the intro sequence holds its tree still for a moment; then the fight runs.
    public partial class BossSeq : MonoBehaviour, IBoss
    {
        public float SeqSeconds = 1.5f;
        public bool InSeq { get; private set; }

        public void PlayStartSeq()
        {
            if (isActiveAndEnabled) StartCoroutine(Seq());
        }

        public void StartWithoutSeq() => OnFightStart();

        private IEnumerator Seq()
        {
            InSeq = true;
            var b = GetComponent<Behavior>();
            if (b != null) b.DisableBehavior();
            yield return new WaitForSeconds(SeqSeconds);
            InSeq = false;
            if (b != null) b.EnableBehavior();
            OnFightStart();
        }

        protected virtual void OnFightStart() { }
    }

    // A season's boss with nothing of its own beyond its tree (its parts come from its tree and patterns).
    public partial class SeasonBoss : BossSeq
    {
    }

    // The summer boss: on its death its second phase comes in.
    public partial class SummerBoss : BossSeq
    {
        public GameObject Phase2;

        private void Awake()
        {
            var e = GetComponent<Enemy>();
            if (e != null) e.OnDeath += EnemyOnOnDeath;
        }

        private void EnemyOnOnDeath(object sender, DamageEventArg arg)
        {
            if (Phase2 == null) return;
            var go = SimplePool.Spawn(Phase2, transform.position, Quaternion.identity);
            var bm = BossesManager.I;
            if (bm != null) bm.AddBoss(go, true);
            go.GetComponent<SummerBossPhase2>()?.PlayStartSeq();
        }
    }

    public partial class SummerBossPhase2 : BossSeq
    {
    }

    // The winter boss: every few seconds a hole opens near the player and flow bunnies come out of it.
    public partial class WinterBoss : BossSeq
    {
        public GameObject HolePrefab;
        public GameObject BunnyPrefab;
        public float HoleEvery = 4f;
        private Atomicrops.Assets.Bosses.WinterBoss.FlowBunnyManager _bunnyManager = new Atomicrops.Assets.Bosses.WinterBoss.FlowBunnyManager();
        private bool _holes;

        private void Awake()
        {
            var e = GetComponent<Enemy>();
            if (e != null) e.OnDeath += EnemyOnOnDeath;
        }

        protected override void OnFightStart()
        {
            if (_holes || !isActiveAndEnabled) return;
            _holes = true;
            StartCoroutine(_periodicSpawnHole());
        }

        private IEnumerator _periodicSpawnHole()
        {
            var e = GetComponent<Enemy>();
            while (e == null || !e.GetIsDead())
            {
                yield return new WaitForSeconds(HoleEvery);
                if (e != null && e.GetIsDead()) break;
                Vector2 at = Atomicrops.Core.ModelViewAgent2.AiWorldQuery.GetPlayerOrCameraPosition() + UnityEngine.Random.insideUnitCircle * 3f;
                _bunnyManager.SpawnHole(HolePrefab, BunnyPrefab, at);
            }
        }

        private void EnemyOnOnDeath(object sender, DamageEventArg arg)
        {
            _holes = false;
            _bunnyManager.KillAll();
        }

        private void OnDisable() => _holes = false;
    }

    // The hole that warps the player to the season's boss fight when stepped in.
    public partial class MoleHoleBossWarp : MonoBehaviour
    {
        public float Radius = 1f;

        public static MoleHoleBossWarp Spawn(Vector2 pos)
        {
            var go = new GameObject("MoleHoleBossWarp");
            go.transform.position = pos;
            go.AddComponent<SpriteRenderer>().sprite = GameStub.CombatCatalog.Sprite("MoleHole");
            return go.AddComponent<MoleHoleBossWarp>();
        }

        private void Update()
        {
            var p = PlayerComp.I;
            if (p == null || ((Vector2)p.transform.position - (Vector2)transform.position).sqrMagnitude > Radius * Radius) return;
            BossesManager.I?.StartSeasonBoss();
            Destroy(gameObject);
        }
    }
}

namespace Atomicrops.Assets.Bosses.WinterBoss
{
    // The winter boss's holes and the bunnies that came out of them.
    public partial class FlowBunnyManager
    {
        public readonly List<GameObject> Holes = new List<GameObject>();
        public readonly List<GameObject> Bunnies = new List<GameObject>();
        public int BunniesPerHole = 2;

        public void SpawnHole(GameObject holePrefab, GameObject bunnyPrefab, Vector2 at)
        {
            if (holePrefab != null) Holes.Add(SimplePool.Spawn(holePrefab, at, Quaternion.identity));
            if (bunnyPrefab == null) return;
            for (int i = 0; i < BunniesPerHole; i++)
                Bunnies.Add(SimplePool.Spawn(bunnyPrefab, at + UnityEngine.Random.insideUnitCircle * 0.5f, Quaternion.identity));
        }

        public void KillAll()
        {
            foreach (var g in Holes) if (g != null && g.activeSelf) SimplePool.Despawn(g, false);
            foreach (var g in Bunnies) if (g != null && g.activeSelf) SimplePool.Despawn(g, false);
            Holes.Clear();
            Bunnies.Clear();
        }
    }
}

namespace Atomicrops.Core.InGameWidget
{
    // A warning on the ground where an attack is about to land.
    public partial class InGameDangerRect : MonoBehaviour
    {
        public static int Shown;

        public static void DisplayDangerRay(Vector2 pos, float width, float length, Vector2 dir, float dur)
        {
            var go = new GameObject("InGameDangerRect");
            go.transform.position = pos;
            float a = Mathf.Atan2(dir.y, dir.x) * Mathf.Rad2Deg;
            go.transform.rotation = Quaternion.Euler(0f, 0f, a);
            go.transform.localScale = new Vector3(length, width, 1f);
            go.AddComponent<SpriteRenderer>().sprite = GameStub.CombatCatalog.Sprite("DangerRect");
            go.AddComponent<InGameDangerRect>();
            Destroy(go, dur);
            Shown++;
        }
    }
}

// A part of a boss fight (bullet, hazard, segment...): moves, hurts once armed, can be shot down, goes after a while.
public partial class BossPart : MonoBehaviour
{
    public Vector2 Velocity;
    public float LifeSeconds = 5f;
    public float ArmAfter;
    public int Hp;
    public bool Chases;
    public float ChaseSpeed = 2f;
    private float _born;
    private int _hp;
    private DamageDealer _dealer;

    private void Awake()
    {
        _dealer = GetComponentInChildren<DamageDealer>(true);
        var r = GetComponentInChildren<DamageReceiver>(true);
        if (r != null) r.OnDamageReceived += (s, a) => { if (Hp > 0 && (_hp -= a.DamageInfo != null ? a.DamageInfo.Amount : 1) <= 0) SimplePool.Despawn(gameObject, false); };
    }

    private void OnEnable()
    {
        _born = Time.time;
        _hp = Hp;
        if (_dealer != null && ArmAfter > 0f) _dealer.DisableDealingDamage();
    }

    private void Update()
    {
        float age = Time.time - _born;
        if (_dealer != null && ArmAfter > 0f && age >= ArmAfter && age - Time.deltaTime < ArmAfter) _dealer.EnableDealingDamage();
        Vector2 v = Velocity;
        if (Chases) v = (Atomicrops.Core.ModelViewAgent2.AiWorldQuery.GetPlayerOrCameraPosition() - (Vector2)transform.position).normalized * ChaseSpeed;
        if (v.sqrMagnitude > 0f) transform.position += (Vector3)(v * Time.deltaTime);
        if (age >= LifeSeconds) SimplePool.Despawn(gameObject, false);
    }
}

public partial class FallBossTire : BossPart { }
public partial class SmogCloudBullet : BossPart { }
public partial class Sunbeam : BossPart { }
public partial class FlowBunnyAgent : BossPart { }
public partial class FlowBunnyHole : BossPart { }
public partial class MushBossMush : BossPart { }
public partial class MushBossSporeMovement : BossPart { }
public partial class MushBossReproSpore : BossPart { }
public partial class MushBossBullet : BossPart { }
public partial class WormBossSegment : BossPart { }
public partial class VegBalrogHand : BossPart { }
public partial class VegBalObst : BossPart { }
public partial class DeervilIntroArch : BossPart { }

// Bullets that sit on the points of patterns around a boss and turn with it.
public partial class BossBulletPattern : MonoBehaviour
{
    [Serializable]
    public partial class Pnt
    {
        public Transform Trans;
    }

    [Serializable]
    public partial class Pattern
    {
        public List<Pnt> _pnts = new List<Pnt>();
        public float Radius;
    }

    public int Points = 6;
    public float Radius = 2.5f;
    public float TurnSpeed = 60f;
    private List<Pattern> _patterns = new List<Pattern>();
    private float _angle;

    private void Awake()
    {
        var pattern = new Pattern { Radius = Radius };
        for (int i = 0; i < Points; i++)
        {
            var go = new GameObject("PatternBullet" + i);
            go.transform.SetParent(transform, false);
            go.AddComponent<SpriteRenderer>().sprite = GameStub.CombatCatalog.Sprite("EnemyBullet");
            var d = go.AddComponent<DamageDealer>();
            d.DamageLayer_ = DamageLayer.Enemy;
            d.Radius = 0.3f;
            d.SourceType = DamageSourceType.EnemyProjectile;
            pattern._pnts.Add(new Pnt { Trans = go.transform });
        }
        _patterns.Add(pattern);
    }

    private void Update()
    {
        _angle += TurnSpeed * Time.deltaTime;
        foreach (var p in _patterns)
            for (int i = 0; i < p._pnts.Count; i++)
            {
                float a = (_angle + 360f * i / p._pnts.Count) * Mathf.Deg2Rad;
                p._pnts[i].Trans.localPosition = new Vector3(Mathf.Cos(a) * p.Radius, Mathf.Sin(a) * p.Radius, 0f);
            }
    }
}

public partial class AlienBossBulletRingPattern : BossBulletPattern { }
public partial class SpiderBossBulletPattern : BossBulletPattern { }
