// Game stand-in (combat): the enemy (health, damage, knockback, death), and what reacts to its hits and death (blink, blood, corpse).
using System;
using System.Collections;
using Atomicrops.Core.Agent2;
using Atomicrops.Core.DamageSystem;
using UnityEngine;

namespace Atomicrops.Game.EnemySystem
{
    public partial class Enemy : MonoBehaviour
    {
        public int MaxHealth = 10;
        public bool IsBoss;
        // Seconds the dead body stays before it is put away (when no agent model removes it first).
        public float DespawnAfterDeath = 2f;
        // Chance of each loot of its table dropping when it dies.
        public float LootChance = 0.3f;
        private bool _isDead;
        private bool _doScaledHealthUntilDisabled;
        private float _healthScaledMult = 1f;
        [SerializeField] private int _health = 10;

        public int Health => _health;

        // Raised for every hit taken (blink, blood, numbers listen here).
        public event Action<object, DamageEventArg> OnDamageTaken;
        // Raised once when the enemy dies (corpse, boss logic, agent model).
        public event Action<object, DamageEventArg> OnDeath;

        public int GetHealth() => _health;
        public bool GetIsDead() => _isDead;

        public int GetMaxHealth() => Mathf.Max(1, Mathf.RoundToInt(MaxHealth * (_doScaledHealthUntilDisabled ? _healthScaledMult : 1f)));

        public void SetHealth(int hp) => _health = hp;

        // Scales max and current health until the enemy is disabled (pooled away).
        public void ScaleHealthUntilDisable(float mult)
        {
            float old = _doScaledHealthUntilDisabled ? _healthScaledMult : 1f;
            _doScaledHealthUntilDisabled = true;
            _healthScaledMult = mult;
            SetHealth(Mathf.Max(1, Mathf.RoundToInt(_health * mult / (old > 0f ? old : 1f))));
        }

        private void Awake()
        {
            var r = GetComponentInChildren<DamageReceiver>(true);
            if (r != null) r.OnDamageReceived += (s, a) => DoDamage(a);
        }

        private void OnEnable()
        {
            _isDead = false;
            _health = GetMaxHealth();
            foreach (var d in GetComponentsInChildren<DamageDealer>(true)) d.EnableDealingDamage();
        }

        private void OnDisable()
        {
            _doScaledHealthUntilDisabled = false;
            _healthScaledMult = 1f;
        }

        public void DoDamage(int amount, float knockback, Vector2 dir)
        {
            DoDamage(new DamageEventArg
            {
                DamageInfo = new DamageInfo { Amount = amount, Knockback = knockback },
                ContactEventArg = new DamageContactEventArg { Direction = dir, Position = transform.position },
                HasEnemy = true,
                Enemy = this
            });
        }

        public void DoDamage(DamageEventArg arg)
        {
            if (_isDead || arg?.DamageInfo == null) return;
            arg.HasEnemy = true;
            arg.Enemy = this;
            int amount = arg.DamageInfo.IsCrit ? arg.DamageInfo.Amount * 2 : arg.DamageInfo.Amount;
            SetHealth(_health - amount);
            OnDamageTaken?.Invoke(this, arg);
            Vector2 dir = arg.ContactEventArg != null ? arg.ContactEventArg.Direction : Vector2.zero;
            if (arg.DamageInfo.Knockback > 0f) DoKnockback(arg.DamageInfo.Knockback, dir);
            if (_health <= 0) Kill(dir, arg.DamageInfo.Knockback, arg.DamageInfo);
        }

        public void DoKnockback(float amount, Vector2 dir)
        {
            if (_isDead || dir.sqrMagnitude < 0.0001f) return;
            Vector2 push = dir.normalized * amount * 0.25f;
            var move = GetComponent<MoveController>();
            if (move != null && !move.IsPaused()) move.Push(push);
            else if (move == null) transform.position += (Vector3)push;
        }

        public void Kill(Vector2 direction, float knockback, DamageInfo info = null)
        {
            if (_isDead) return;
            _isDead = true;
            if (_health > 0) _health = 0;
            OnDeath?.Invoke(this, new DamageEventArg
            {
                DamageInfo = info,
                ContactEventArg = new DamageContactEventArg { Direction = direction, Position = transform.position },
                HasEnemy = true,
                Enemy = this
            });
            // A dead monster stops where it is and deals no more damage (until the pool brings it back).
            foreach (var b in GetComponents<BehaviorDesigner.Runtime.Behavior>()) b.DisableBehavior();
            var move = GetComponent<MoveController>();
            if (move != null) move.Stop();
            foreach (var d in GetComponentsInChildren<DamageDealer>(true)) d.DisableDealingDamage();
            DropLoot();
            if (isActiveAndEnabled) StartCoroutine(PutAway());
        }

        // A fresh dropper each death, initialised with the enemy's loot table.
        private void DropLoot()
        {
            var table = GameStub.CombatCatalog.LootFor(this);
            if (table.Count == 0) return;
            var d = gameObject.AddComponent<LootTableDropper>();
            d.Init(table, LootChance);
            d.Drop();
            Destroy(d);
        }

        private IEnumerator PutAway()
        {
            yield return new WaitForSeconds(DespawnAfterDeath);
            if (_isDead && gameObject.activeSelf) SimplePool.Despawn(gameObject, false);
        }
    }
}

// Blinks the enemy's sprites when it is hit.
public partial class BlinkOnHit : MonoBehaviour
{
    public float BlinkSeconds = 0.1f;
    private float _until = -1f;
    private SpriteRenderer[] _renderers;
    public bool IsBlinking => Time.time < _until;

    private void Awake()
    {
        var e = GetComponentInParent<Atomicrops.Game.EnemySystem.Enemy>();
        if (e != null) e.OnDamageTaken += EnemyOnOnDamageTaken;
    }

    private void EnemyOnOnDamageTaken(object sender, DamageEventArg arg)
    {
        _until = Time.time + BlinkSeconds;
        _renderers = GetComponentsInChildren<SpriteRenderer>(true);
        foreach (var r in _renderers) r.color = Color.red;
    }

    private void Update()
    {
        if (_renderers == null || IsBlinking) return;
        foreach (var r in _renderers) if (r != null) r.color = Color.white;
        _renderers = null;
    }
}

// Stuns the enemy for a moment when it is hit: its movement stops.
public partial class EnemyHitAndStunAnimController : MonoBehaviour
{
    public float StunSeconds = 0.15f;
    private float _until = -1f;
    private MoveController _move;
    public bool IsStunned => Time.time < _until;

    private void Awake()
    {
        _move = GetComponentInParent<MoveController>();
        var e = GetComponentInParent<Atomicrops.Game.EnemySystem.Enemy>();
        if (e != null) e.OnDamageTaken += EnemyOnOnDamageTaken;
    }

    private void EnemyOnOnDamageTaken(object sender, DamageEventArg arg)
    {
        _until = Time.time + StunSeconds;
        if (_move != null) _move.Stop();
    }
}

// Spills blood on the ground where the enemy is hit.
public partial class BloodSplatter : MonoBehaviour
{
    public GameObject BloodSplatPrefab;
    public GroundSplatsType SplatType = GroundSplatsType.Blood;

    // On an enemy, its hits; on a part without one (a boss's part), its hitbox's hits.
    private void Awake()
    {
        var e = GetComponentInParent<Atomicrops.Game.EnemySystem.Enemy>();
        var r = GetComponentInParent<DamageReceiver>();
        if (e != null) e.OnDamageTaken += EnemyOnOnDamageTaken;
        else if (r != null) r.OnDamageReceived += EnemyOnOnDamageTaken;
    }

    private void EnemyOnOnDamageTaken(object sender, DamageEventArg arg) => _spawnBloodSplat();

    private void _spawnBloodSplat()
    {
        if (BloodSplatPrefab == null || !isActiveAndEnabled) return;
        Vector2 off = UnityEngine.Random.insideUnitCircle * 0.3f;
        SimplePool.Spawn(BloodSplatPrefab, transform.position + (Vector3)off, Quaternion.Euler(0f, 0f, UnityEngine.Random.Range(0f, 360f)));
    }
}

// Leaves the enemy's corpse (and its blood) on the ground when it dies.
public partial class CorpseSpawner : MonoBehaviour
{
    public GameObject CorpsePrefab;

    private void Awake()
    {
        var e = GetComponent<Atomicrops.Game.EnemySystem.Enemy>();
        if (e != null) e.OnDeath += EnemyOnOnDeath;
    }

    private void EnemyOnOnDeath(object sender, DamageEventArg arg)
    {
        GroundSplats.I.EmiteSplatDrop(transform.position, 3);
        if (CorpsePrefab == null) return;
        var go = SimplePool.Spawn(CorpsePrefab, transform.position, Quaternion.identity);
        var art = go != null ? go.GetComponent<EnemyCorpseArtController>() : null;
        if (art != null) art.Init(name, arg?.ContactEventArg != null ? arg.ContactEventArg.Direction : Vector2.zero);
    }
}

// The corpse's art: lies where the enemy died, slid a little along the killing blow.
public partial class EnemyCorpseArtController : MonoBehaviour
{
    public string Of;

    public void Init(string enemyName, Vector2 dir)
    {
        Of = enemyName;
        if (dir.sqrMagnitude > 0.0001f) transform.position += (Vector3)(dir.normalized * 0.3f);
    }
}

public enum GroundSplatsType : byte
{
    Blood,
    Goo,
    Oil,
    Slime
}

// Splats on the ground (blood, goo...). Goo slows the enemies that walk over it.
public partial class GroundSplats : MonoBehaviour
{
    public static GroundSplats I => SharedLib.SingletonSceneScopeAutoLoad<GroundSplats>.I;
    public float SplatSeconds = 20f;
    public int Emitted;

    public void EmiteSplatDrop(Vector2 pos, int count, GroundSplatsType splatType = GroundSplatsType.Blood)
    {
        for (int i = 0; i < count; i++)
        {
            var go = new GameObject("GroundSplat_" + splatType);
            go.transform.position = pos + UnityEngine.Random.insideUnitCircle * 0.6f;
            go.AddComponent<SpriteRenderer>().sprite = GameStub.CombatCatalog.Blank;
            var s = go.AddComponent<GroundSplat>();
            s.Type = splatType;
            Destroy(go, SplatSeconds);
            Emitted++;
        }
    }
}

// One splat on the ground.
public partial class GroundSplat : MonoBehaviour
{
    public GroundSplatsType Type;

    private void Update()
    {
        if (Type != GroundSplatsType.Goo) return;
        Vector2 p = transform.position;
        foreach (var e in FindObjectsOfType<Atomicrops.Game.EnemySystem.Enemy>())
            if (!e.GetIsDead() && ((Vector2)e.transform.position - p).sqrMagnitude < 0.5f)
                SharedLib.GameObjectExtensions.GetOrAddComponent<SlowEnemyStatus>(e.gameObject).StartSlow(1f, 0.5f, 0.7f);
    }
}

// Status effects in the world: fire patches that burn what stands on them.
public partial class StatusEffects : MonoBehaviour
{
    public static StatusEffects I => SharedLib.SingletonSceneScopeAutoLoad<StatusEffects>.I;
    public float FireSeconds = 3f;
    public int Emitted;

    public void EmiteFire(Vector2 pos, int count)
    {
        for (int i = 0; i < count; i++)
        {
            var go = new GameObject("StatusFire");
            go.transform.position = pos + UnityEngine.Random.insideUnitCircle * 0.8f;
            go.AddComponent<SpriteRenderer>().sprite = GameStub.CombatCatalog.Blank;
            var d = go.AddComponent<DamageDealer>();
            d.DamageLayer_ = DamageLayer.Entity;
            d.Radius = 0.4f;
            d.HitInterval = 1f;
            d.Knockback = 0f;
            d.SourceType = DamageSourceType.Fire;
            Destroy(go, FireSeconds);
            Emitted++;
        }
    }
}
