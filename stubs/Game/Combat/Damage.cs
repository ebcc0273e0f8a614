// Game stand-in (combat): damage layers, damage info and events, receivers and dealers, agent movement and facing.
using System;
using System.Collections.Generic;
using Atomicrops.Game.EnemySystem;
using UnityEngine;

namespace Atomicrops.Core.DamageSystem
{
    // Who deals and who takes damage. Values fit in a byte.
    public enum DamageLayer : byte
    {
        None,
        Player,
        PlayerProjectile,
        Enemy,
        Entity
    }

    public enum DamageSource
    {
        None,
        NormalAttack,
        NormalProjectile,
        ProjectileHurtPlayer,
        LaserBeam,
        PlayerProjectile
    }

    // What hurt the player (kept on the hit, sent with it).
    public enum DamageSourceType : byte
    {
        None,
        Enemy,
        EnemyProjectile,
        Fire,
        Explosion,
        Fall
    }

    public partial class DamageInfo
    {
        public int Amount;
        public float Knockback;
        public DamageSource Source;
        public DamageSourceType SourceType;
        public bool IsCrit;
    }

    public partial class DamageContactEventArg
    {
        public DamageDealer Dealer;
        public DamageReceiver Receiver;
        public Vector2 Direction;
        public Vector2 Position;
    }

    public partial class DamageEventArg
    {
        public DamageInfo DamageInfo;
        public DamageContactEventArg ContactEventArg;
        public bool HasEnemy;
        public Enemy Enemy;
    }

    public static partial class DamageLayers
    {
        // Which dealer layers hurt which receiver layers.
        public static bool Hits(DamageLayer dealer, DamageLayer receiver)
        {
            switch (receiver)
            {
                case DamageLayer.Enemy:
                    return dealer == DamageLayer.Player || dealer == DamageLayer.PlayerProjectile || dealer == DamageLayer.Entity || dealer == DamageLayer.None;
                case DamageLayer.Player:
                    return dealer == DamageLayer.Enemy || dealer == DamageLayer.Entity;
                case DamageLayer.Entity:
                    return dealer <= DamageLayer.Entity;
                default:
                    return false;
            }
        }
    }

    // A hitbox: takes the hits of the dealers that touch it and raises OnDamageReceived.
    public partial class DamageReceiver : MonoBehaviour
    {
        internal static readonly List<DamageReceiver> Live = new List<DamageReceiver>();

        public DamageLayer DamageLayer_ = DamageLayer.Enemy;
        public bool IsPlayer;
        public float Radius = 0.5f;
        public bool IgnoreDamage { get; set; }

        public event Action<object, DamageEventArg> OnDamageReceived;

        public Collider2D GetCollider() => GetComponent<Collider2D>();

        public Vector2 GetCenter()
        {
            var c = GetCollider();
            return c != null ? (Vector2)c.bounds.center : (Vector2)transform.position;
        }

        // Size of the hitbox: the circle collider's radius, else the box's half size, else Radius.
        public float GetRadius()
        {
            var c = GetCollider();
            if (c is CircleCollider2D cc) return cc.radius * Mathf.Abs(transform.lossyScale.x);
            if (c != null) return Mathf.Max(c.bounds.extents.x, c.bounds.extents.y);
            return Radius;
        }

        public bool Receive(DamageEventArg arg)
        {
            if (IgnoreDamage || !isActiveAndEnabled) return false;
            OnDamageReceived?.Invoke(this, arg);
            return true;
        }

        private void OnEnable() => Live.Add(this);
        private void OnDisable() => Live.Remove(this);
    }

    // Deals its damage to the receivers of the layers it hurts that it overlaps (once per receiver per interval).
    public partial class DamageDealer : MonoBehaviour
    {
        public DamageLayer DamageLayer_ = DamageLayer.Enemy;
        public int Damage = 1;
        public float Knockback = 1f;
        public float Radius = 0.5f;
        public float HitInterval = 0.5f;
        public DamageSource Source;
        public DamageSourceType SourceType = DamageSourceType.Enemy;
        // A dealer that hurts along a segment (a beam) instead of around a point.
        public Vector2 SegmentDir;
        public float SegmentLength;
        private bool _disabled;
        private readonly Dictionary<DamageReceiver, float> _lastHit = new Dictionary<DamageReceiver, float>();

        // Raised after a receiver took this dealer's hit.
        public event Action<DamageDealer, DamageReceiver> OnDealtDamage;

        public bool IsDealingDamage() => !_disabled && isActiveAndEnabled;
        public void DisableDealingDamage() => _disabled = true;
        public void EnableDealingDamage() => _disabled = false;

        private void OnEnable() => _lastHit.Clear();

        private void Update()
        {
            if (_disabled) return;
            Vector2 pos = transform.position;
            foreach (var r in DamageReceiver.Live.ToArray())
            {
                if (r == null || r.IgnoreDamage || !DamageLayers.Hits(DamageLayer_, r.DamageLayer_)) continue;
                if (r.transform.root == transform.root) continue;
                Vector2 c = r.GetCenter();
                float reach = Radius + r.GetRadius();
                Vector2 near = SegmentLength > 0f ? pos + SegmentDir * Mathf.Clamp(Vector2.Dot(c - pos, SegmentDir), 0f, SegmentLength) : pos;
                if ((c - near).sqrMagnitude > reach * reach) continue;
                if (_lastHit.TryGetValue(r, out float t) && Time.time - t < HitInterval) continue;
                _lastHit[r] = Time.time;
                Hit(r, c - pos);
                if (_disabled || !isActiveAndEnabled) return;
            }
        }

        public void Hit(DamageReceiver r, Vector2 dir)
        {
            var arg = new DamageEventArg
            {
                DamageInfo = new DamageInfo { Amount = Damage, Knockback = Knockback, Source = Source, SourceType = SourceType },
                ContactEventArg = new DamageContactEventArg
                {
                    Dealer = this, Receiver = r, Position = r.GetCenter(),
                    Direction = dir.sqrMagnitude > 0.0001f ? dir.normalized : Vector2.right
                }
            };
            if (r.Receive(arg)) OnDealtDamage?.Invoke(this, r);
        }
    }
}

namespace Atomicrops.Core.Agent2
{
    // Moves an agent toward a point or along a velocity; paused agents stand still.
    public partial class MoveController : MonoBehaviour
    {
        public float Speed = 2f;
        private bool _paused;
        private Vector2 _velocity;
        private Vector2 _push;

        public Vector2 Velocity => _velocity;
        public bool IsPaused() => _paused;
        public void Pause() { _paused = true; _velocity = Vector2.zero; }
        public void Resume() => _paused = false;

        public void MoveToward(Vector2 target, float speedMult = 1f)
        {
            Vector2 d = target - (Vector2)transform.position;
            _velocity = d.sqrMagnitude > 0.01f ? d.normalized * Speed * speedMult : Vector2.zero;
        }

        public void Stop() => _velocity = Vector2.zero;
        public void Push(Vector2 impulse) => _push += impulse;

        private void Update()
        {
            if (_paused) { _push = Vector2.zero; return; }
            var slow = GetComponent<SlowEnemyStatus>();
            float mult = slow != null ? slow.GetSpeedMult() : 1f;
            Vector2 step = _velocity * mult * Time.deltaTime + _push;
            _push = Vector2.zero;
            if (step.sqrMagnitude <= 0f) return;
            var p = transform.position;
            transform.position = new Vector3(p.x + step.x, p.y + step.y, p.z);
        }
    }

    // Faces the agent's art left or right by its movement, unless controlled manually.
    public partial class AgentDirection : MonoBehaviour
    {
        public Transform GroupToFlip;
        public bool ControlledManually { get; set; }
        private Vector2 _last;

        private void LateUpdate()
        {
            Vector2 p = transform.position;
            float dx = p.x - _last.x;
            _last = p;
            if (ControlledManually || GroupToFlip == null || Mathf.Abs(dx) < 0.0001f) return;
            var s = GroupToFlip.localScale;
            GroupToFlip.localScale = new Vector3(dx < 0 ? -Mathf.Abs(s.x) : Mathf.Abs(s.x), s.y, s.z);
        }
    }
}

namespace Atomicrops.Core.Pool
{
    // Returns a pooled object (splat, corpse, hazard) to its pool after a while.
    public partial class PoolTimedDespawn : MonoBehaviour
    {
        public float Seconds = 5f;
        private float _at;

        private void OnEnable() => _at = Time.time + Seconds;

        private void Update()
        {
            if (Time.time >= _at) SimplePool.Despawn(gameObject, false);
        }
    }
}

// Slows an enemy's movement for a while (goo, frost...). The slow adds up to the cap.
public partial class SlowEnemyStatus : MonoBehaviour
{
    private float _until;
    private float _amount;

    public void StartSlow(float duration, float slowAmount, float cap)
    {
        if (Time.time >= _until) _amount = 0f;
        _amount = Mathf.Min(cap, _amount + slowAmount);
        _until = Mathf.Max(_until, Time.time + duration);
    }

    public bool IsSlowed() => Time.time < _until;
    public float GetSpeedMult() => IsSlowed() ? Mathf.Clamp01(1f - _amount) : 1f;
}
