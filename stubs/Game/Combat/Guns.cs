// Game stand-in (combat): projectiles, guns (standard, every-frame, beam, flamethrower), the player's guns and their models.
using System;
using System.Collections.Generic;
using Atomicrops.Core.DamageSystem;
using Atomicrops.Core.GunSystem;
using Atomicrops.Core.SoDb2;
using Atomicrops.Game.Data;
using Atomicrops.Game.EnemySystem;
using Atomicrops.Game.Player;
using UnityEngine;

namespace Atomicrops.Core.GunSystem
{
    public interface IGun
    {
    }

    public partial class ProjectileInitData
    {
        public Vector2 Position;
        public Vector2 Direction;
        public Vector2 Target;
        public Vector2 Inertia;
        public bool IsCrit;
        public int Idx;
        public DamageLayer Layer;
    }

    // How a projectile flies: speed, range and duration are min/max pairs.
    [Serializable]
    public partial class ProjectileCommonData
    {
        public bool IsInstantSpeed;
        public Vector2 Speed = new Vector2(14f, 14f);
        public Vector2 Range = new Vector2(14f, 14f);
        public Vector2 Duration;
        public int Piercing;
        public float Radius = 0.25f;
        public float HomingStrength;
        public bool DontDespawnOnHit;
        public bool EaseOutCubic;

        public ProjectileCommonData Clone() => (ProjectileCommonData)MemberwiseClone();
    }

    // A gun's numbers as its definition gives them.
    public partial class GunDef : ScriptableObject
    {
        public ProjectileCommonData ProjectileData = new ProjectileCommonData();
        public float Attr1;
        public int Damage = 2;
    }

    // A shot in flight: moves each frame, hurts what its dealer touches, despawns on timeout, hit or collision.
    public partial class Projectile : MonoBehaviour
    {
        public enum DespawnReasonTypes
        {
            None,
            Timeout,
            Hit,
            ProjOnProjCollision
        }

        public partial class ProjectileEventArgs : EventArgs
        {
            public DespawnReasonTypes DespawnReason;
        }

        internal static readonly List<Projectile> Live = new List<Projectile>();

        public ProjectileCommonData Data = new ProjectileCommonData();
        public event Action<object, ProjectileEventArgs> OnDespawn_eo;

        private ProjectileEventArgs _projEventArg = new ProjectileEventArgs();
        private ProjectileInitData _initData;
        private IGun _gun;
        private ProjectileCommonData _cd;
        private DamageDealer _dealer;
        private Transform _homingTarget;
        private Vector2 _dir;
        private float _speed, _life, _age;
        private int _pierceLeft;
        private bool _queued;

        public IGun GetGun() => _gun;
        public ProjectileInitData GetInitData() => _initData;
        public ProjectileCommonData GetModdedCommonData() => _cd;
        public bool HasDamageDealer() => GetDamageDealer() != null;

        public DamageDealer GetDamageDealer()
        {
            if (_dealer == null)
            {
                _dealer = GetComponentInChildren<DamageDealer>(true);
                if (_dealer != null) _dealer.OnDealtDamage += DealerOnDealtDamage;
            }
            return _dealer;
        }

        public void Init(ProjectileInitData initData, IGun gun, ProjectileCommonData cd, Transform homingTarget, string source)
        {
            _initData = initData;
            _gun = gun;
            _cd = (cd ?? Data).Clone();
            _homingTarget = homingTarget;
            _queued = false;
            _age = 0f;
            _pierceLeft = _cd.Piercing;
            transform.position = new Vector3(initData.Position.x, initData.Position.y, transform.position.z);
            Vector2 d = initData.Direction.sqrMagnitude > 0.0001f ? initData.Direction : initData.Target - initData.Position;
            _dir = d.sqrMagnitude > 0.0001f ? d.normalized : Vector2.right;
            _speed = _cd.IsInstantSpeed ? 200f : Mathf.Max(0.1f, UnityEngine.Random.Range(_cd.Speed.x, _cd.Speed.y));
            float range = UnityEngine.Random.Range(_cd.Range.x, _cd.Range.y);
            _life = _cd.Duration.y > 0f ? UnityEngine.Random.Range(_cd.Duration.x, _cd.Duration.y) : Mathf.Max(0.05f, range / _speed);
            var dealer = GetDamageDealer();
            if (dealer != null)
            {
                dealer.DamageLayer_ = initData.Layer;
                dealer.Radius = _cd.Radius;
                dealer.EnableDealingDamage();
            }
        }

        private void OnEnable() => Live.Add(this);
        private void OnDisable() => Live.Remove(this);

        private void Update()
        {
            if (_initData == null || _queued) return;
            float dt = Time.deltaTime;
            _age += dt;
            if (_cd.HomingStrength > 0f) Home(dt);
            float speed = _speed;
            if (_cd.EaseOutCubic) { float k = 1f - Mathf.Clamp01(_age / _life); speed *= k * k * 3f; }
            Vector2 step = (_dir * speed + _initData.Inertia) * dt;
            transform.position += new Vector3(step.x, step.y, 0f);
            if (_age >= _life) DespawnByTimeout();
        }

        private void LateUpdate()
        {
            if (!_queued) return;
            _queued = false;
            _initData = null;
            SimplePool.Despawn(gameObject, false);
        }

        // Bends toward its target (the given one, else the nearest enemy or, for enemy shots, the player).
        private void Home(float dt)
        {
            Vector2 pos = transform.position;
            Transform target = _homingTarget;
            if (target == null && _initData.Layer == DamageLayer.Enemy) target = PlayerComp.I != null ? PlayerComp.I.transform : null;
            else if (target == null)
            {
                float best = 64f;
                foreach (var e in FindObjectsOfType<Enemy>())
                {
                    float d2 = ((Vector2)e.transform.position - pos).sqrMagnitude;
                    if (!e.GetIsDead() && d2 < best) { best = d2; target = e.transform; }
                }
            }
            if (target == null) return;
            Vector2 to = ((Vector2)target.position - pos).normalized;
            _dir = Vector2.Lerp(_dir, to, Mathf.Clamp01(_cd.HomingStrength * dt)).normalized;
        }

        private void DealerOnDealtDamage(DamageDealer dealer, DamageReceiver receiver)
        {
            if (_queued || _cd == null || _cd.DontDespawnOnHit) return;
            if (_pierceLeft > 0) { _pierceLeft--; return; }
            Despawn(DespawnReasonTypes.Hit);
        }

        public void DespawnByTimeout()
        {
            _projEventArg.DespawnReason = DespawnReasonTypes.Timeout;
            OnDespawn_eo?.Invoke(this, _projEventArg);
            _queueForDespawn();
        }

        public void DespawnByProjOnProjCollision() => Despawn(DespawnReasonTypes.ProjOnProjCollision);

        private void Despawn(DespawnReasonTypes reason)
        {
            if (_queued) return;
            _projEventArg.DespawnReason = reason;
            OnDespawn_eo?.Invoke(this, _projEventArg);
            _queueForDespawn();
        }

        // Put away at the end of the frame; stops hurting at once.
        private void _queueForDespawn()
        {
            _queued = true;
            if (_dealer != null) _dealer.DisableDealingDamage();
        }
    }

    // A gun: fires projectiles from its muzzle; held triggers fire again at the gun's rate.
    public partial class Gun : MonoBehaviour, IGun, Atomicrops.Game.Player.PlayerGun.IPlayerGun
    {
        public GameObject ProjectilePrefab;
        public GunDef Def;
        public Transform Muzzle;
        public float FireInterval = 0.3f;
        public int ProjectilesPerShot = 1;
        public float Spread = 8f;
        public DamageSource Source = DamageSource.NormalProjectile;
        protected bool _triggerDown;
        protected Vector2 _aim = Vector2.right, _origin, _velocity;
        protected DamageLayer _layer = DamageLayer.PlayerProjectile;
        protected float _nextFire, _releaseAt = -1f;
        public int Shots;

        public DamageLayer CurrentLayer => _layer;
        public bool IsTriggerDown() => _triggerDown;

        public virtual void TriggerDown(Vector2 dir, Vector2 origin, DamageLayer layer, Vector2 velocity)
        {
            Hold(dir, origin, layer, velocity);
            if (Time.time >= _nextFire) ForceFire(dir, origin, layer, velocity);
        }

        public virtual void TriggerUp() => _triggerDown = false;

        protected void Hold(Vector2 dir, Vector2 origin, DamageLayer layer, Vector2 velocity)
        {
            _triggerDown = true;
            _releaseAt = -1f;
            if (dir.sqrMagnitude > 0.0001f) _aim = dir.normalized;
            _origin = origin;
            _layer = layer;
            _velocity = velocity;
        }

        public virtual void ForceFire(Vector2 dir, Vector2 origin, DamageLayer layer, Vector2 velocity)
        {
            _nextFire = Time.time + FireInterval;
            _layer = layer;
            if (dir.sqrMagnitude > 0.0001f) _aim = dir.normalized;
            if (ProjectilePrefab == null) return;
            for (int i = 0; i < ProjectilesPerShot; i++)
            {
                float a = ProjectilesPerShot > 1 ? Spread * (i - (ProjectilesPerShot - 1) * 0.5f) : 0f;
                Vector2 d = Quaternion.Euler(0f, 0f, a) * (Vector3)_aim;
                SpawnProjectile(ProjectilePrefab, new ProjectileInitData
                {
                    Position = origin, Direction = d, Target = origin + d * 10f, Inertia = velocity, Idx = i, Layer = layer
                });
            }
            Shots++;
            var art = GetComponentInChildren<GunStandardArtController>();
            if (art != null) art.Flash();
        }

        // One projectile of the gun, flying as the gun's definition says.
        public Projectile SpawnProjectile(GameObject projectilePrefab, ProjectileInitData initData)
        {
            var go = SimplePool.Spawn(projectilePrefab, initData.Position, Quaternion.identity);
            var p = go != null ? go.GetComponent<Projectile>() : null;
            if (p == null) return null;
            var dealer = p.GetDamageDealer();
            if (dealer != null)
            {
                dealer.Source = Source;
                if (Def != null) dealer.Damage = Def.Damage;
            }
            p.Init(initData, this, Def != null ? Def.ProjectileData : null, null, name);
            return p;
        }

        public Vector2 MuzzlePosition() => Muzzle != null ? (Vector2)Muzzle.position : (Vector2)transform.position;

        private void Update()
        {
            if (_releaseAt >= 0f && Time.time >= _releaseAt) { _releaseAt = -1f; TriggerUp(); }
            UpdateGun();
        }

        protected virtual void UpdateGun()
        {
            if (_triggerDown && Time.time >= _nextFire) ForceFire(_aim, _origin, _layer, _velocity);
        }

        protected void ReleaseLater() => _releaseAt = Time.time + Mathf.Max(0.1f, FireInterval);

        private void OnDisable() { if (_triggerDown) TriggerUp(); }
    }

    // A gun fired every frame the trigger is held (no shot at the press itself).
    public partial class GunEveryFrameFire : Gun
    {
        public override void TriggerDown(Vector2 dir, Vector2 origin, DamageLayer layer, Vector2 velocity) => Hold(dir, origin, layer, velocity);
    }

    // The gun's look: its muzzle and the flashes spawned there on each shot.
    public partial class GunStandardArtController : MonoBehaviour
    {
        public Transform Muzzle;
        public GameObject[] MuzzleFlash = new GameObject[0];

        public void Flash()
        {
            if (MuzzleFlash == null || MuzzleFlash.Length == 0 || MuzzleFlash[0] == null) return;
            var at = Muzzle != null ? Muzzle : transform;
            SimplePool.Spawn(MuzzleFlash[UnityEngine.Random.Range(0, MuzzleFlash.Length)], at.position, at.rotation);
        }
    }

    // A grenade that leaves fire where it lands.
    public partial class ByproductGrenadeLauncherFireSpawn : MonoBehaviour
    {
        public int FireCount = 5;
        private Projectile _projectile;

        private void Awake()
        {
            _projectile = GetComponent<Projectile>();
            if (_projectile != null) _projectile.OnDespawn_eo += ProjectileOnOnDespawnEo;
        }

        private void ProjectileOnOnDespawnEo(object sender, Projectile.ProjectileEventArgs e)
        {
            StatusEffects.I.EmiteFire(transform.position, FireCount);
        }
    }
}

namespace Atomicrops.Core.DamageSystem
{
    // A beam's shape: from its origin along a direction, as long as its max length.
    public partial class BeamRig : MonoBehaviour
    {
        public float Angle;
        public float MaxBeamLength = 8f;
        private Vector2 _dir = Vector2.right;
        private bool _fx;

        public Vector2 GetDirection() => _dir;
        public void SetDirection(Vector2 dir) { if (dir.sqrMagnitude > 0.0001f) _dir = dir.normalized; }
        public void Init(bool withFx) => _fx = withFx;
    }

    // A beam (laser): its damager hurts along the rig's segment.
    public partial class Beam : MonoBehaviour
    {
        public DamageDealer Damager;
        private BeamRig _rig;
        private Gun _gun;

        public BeamRig Rig => _rig != null ? _rig : (_rig = GetComponent<BeamRig>());
        public Gun GetGun() => _gun;

        public void SetGun(Gun gun)
        {
            _gun = gun;
            if (gun != null && Damager != null)
            {
                Damager.DamageLayer_ = gun.CurrentLayer;
                Damager.Source = DamageSource.LaserBeam;
            }
        }

        private void LateUpdate()
        {
            if (Damager == null || Rig == null) return;
            Damager.SegmentDir = Rig.GetDirection();
            Damager.SegmentLength = Rig.MaxBeamLength;
        }
    }

}

namespace Atomicrops.Game.Player.PlayerGun
{
    // What the player's gun controller drives.
    public interface IPlayerGun
    {
        void ForceFire(Vector2 dir, Vector2 origin, DamageLayer layer, Vector2 velocity);
        void TriggerDown(Vector2 dir, Vector2 origin, DamageLayer layer, Vector2 velocity);
        void TriggerUp();
        bool IsTriggerDown();
    }

    // A beam gun: while the trigger is held a beam comes out of the muzzle along the aim.
    public partial class BeamGun : GunEveryFrameFire
    {
        public GameObject BeamPrefab;
        public GameObject MuzzleFlash;
        private Beam _beam;

        public Beam GetBeam() => _beam;

        public override void TriggerDown(Vector2 dir, Vector2 origin, DamageLayer layer, Vector2 velocity)
        {
            Hold(dir, origin, layer, velocity);
            if (_beam == null && BeamPrefab != null)
            {
                var go = Instantiate(BeamPrefab);
                go.SetActive(true);
                _beam = go.GetComponent<Beam>();
                _beam.SetGun(this);
                _beam.Rig.MaxBeamLength = Def != null ? Def.ProjectileData.Range.x : 8f;
                _beam.Rig.Init(true);
                if (_beam.Damager != null && Def != null) _beam.Damager.Damage = Def.Damage;
                Shots++;
            }
            if (MuzzleFlash != null) MuzzleFlash.SetActive(true);
            UpdateGun();
        }

        public override void TriggerUp()
        {
            base.TriggerUp();
            if (_beam != null)
            {
                _beam.SetGun(null);
                Destroy(_beam.gameObject);
                _beam = null;
            }
            if (MuzzleFlash != null) MuzzleFlash.SetActive(false);
        }

        public override void ForceFire(Vector2 dir, Vector2 origin, DamageLayer layer, Vector2 velocity)
        {
            TriggerDown(dir, origin, layer, velocity);
            ReleaseLater();
        }

        protected override void UpdateGun()
        {
            if (_beam == null) return;
            _beam.transform.position = _origin;
            _beam.Rig.SetDirection(_aim);
        }
    }

    // A flamethrower: while the trigger is held its collision part burns in front of the muzzle and its particles
    // (playing all along) emit at their rate.
    public partial class FlameThrower : GunEveryFrameFire
    {
        public ParticleSystem ArtPart;
        public GameObject ColPart;
        public GameObject UnparentAndConstrain;
        public float Reach = 1.5f;
        private float _artRate;

        private void Awake()
        {
            if (ArtPart != null) _artRate = ArtPart.emission.rateOverTime.constant;
            Emit(false);
        }

        private void Emit(bool on)
        {
            if (ArtPart == null) return;
            var e = ArtPart.emission;
            e.rateOverTime = on ? _artRate : 0f;
        }

        public override void TriggerDown(Vector2 dir, Vector2 origin, DamageLayer layer, Vector2 velocity)
        {
            bool was = _triggerDown;
            Hold(dir, origin, layer, velocity);
            if (ColPart != null)
            {
                var d = ColPart.GetComponent<DamageDealer>();
                if (d != null) { d.DamageLayer_ = layer; d.Source = DamageSource.NormalAttack; if (Def != null) d.Damage = Def.Damage; }
                ColPart.SetActive(true);
            }
            if (!was) { Emit(true); Shots++; }
            UpdateGun();
        }

        public override void TriggerUp()
        {
            base.TriggerUp();
            if (ColPart != null) ColPart.SetActive(false);
            Emit(false);
        }

        public override void ForceFire(Vector2 dir, Vector2 origin, DamageLayer layer, Vector2 velocity)
        {
            TriggerDown(dir, origin, layer, velocity);
            ReleaseLater();
        }

        protected override void UpdateGun()
        {
            if (!_triggerDown || ColPart == null) return;
            ColPart.transform.position = _origin + _aim * Reach;
        }
    }

    public partial class PlayerGunDef : SoDb2Item
    {
        public enum HoldingType
        {
            ShortAim,
            LongAim
        }

        public GameObject GunPrefab;
        public HoldingType ArmsHoldingType;
        public GunDef GunDef;
        public int Cost = 10;
    }

    // One gun the player holds.
    public partial class PlayerGunModel
    {
        public PlayerGunDef Def { get; private set; }

        public PlayerGunModel() { }
        public PlayerGunModel(PlayerGunDef def) { Def = def; }
    }

    // The player's guns, in slot order (GameData.CurrentGunIdx picks the one in hand).
    public partial class PlayerGunModelCollection
    {
        private readonly List<PlayerGunModel> _guns = new List<PlayerGunModel>();
        public event Action OnChanged;

        public IEnumerable<PlayerGunModel> GetCollection() => _guns;
        public int Count => _guns.Count;
        public PlayerGunModel GetGunModel(int idx) => idx >= 0 && idx < _guns.Count ? _guns[idx] : null;

        // A new gun goes in the player's hand.
        public void Add(PlayerGunModel model)
        {
            if (model == null) return;
            _guns.Add(model);
            if (GameData.I.Guns == this) GameData.I.CurrentGunIdx.Set(_guns.Count - 1);
            OnChanged?.Invoke();
        }

        public void Remove(PlayerGunModel model)
        {
            if (_guns.Remove(model)) OnChanged?.Invoke();
        }

        public List<int> SaveIds() => _guns.ConvertAll(g => g.Def != null ? g.Def.GetId() : 0);

        public static PlayerGunModelCollection Load(List<int> ids)
        {
            var c = new PlayerGunModelCollection();
            if (ids != null)
                foreach (int id in ids)
                {
                    var def = SoDb2Utils.GetItem<PlayerGunDef>(id);
                    if (def != null) c._guns.Add(new PlayerGunModel(def));
                }
            return c;
        }
    }

    // Holds the player's gun objects (in GunGrp) and fires the one in hand while the player fires.
    public partial class PlayerGunController : MonoBehaviour
    {
        private Transform _gunGrp;
        private GameObject _current;

        // The group the gun objects sit in (found in the character art, which a character swap replaces).
        public Transform GunGrp => _gunGrp != null ? _gunGrp : (_gunGrp = FindGrp(transform));

        private static Transform FindGrp(Transform t)
        {
            if (t.name == "GunGrp") return t;
            foreach (Transform c in t)
            {
                var f = FindGrp(c);
                if (f != null) return f;
            }
            return null;
        }

        public IPlayerGun GetCurrentGun()
        {
            var data = GameData.I;
            var model = data.Guns != null ? data.Guns.GetGunModel(data.CurrentGunIdx.Get()) : null;
            var def = model != null ? model.Def : null;
            if (def == null || def.GunPrefab == null || GunGrp == null) { Show(null); return null; }
            Transform t = GunGrp.Find(def.GunPrefab.name + "(Clone)");
            if (t == null)
            {
                var go = Instantiate(def.GunPrefab, GunGrp, false);
                go.transform.localPosition = Vector3.zero;
                t = go.transform;
            }
            Show(t.gameObject);
            return t.GetComponent(typeof(IPlayerGun)) as IPlayerGun;
        }

        private void Show(GameObject gun)
        {
            if (gun == _current && (gun == null || gun.activeSelf)) return;
            if (_current != null)
            {
                var old = _current.GetComponent(typeof(IPlayerGun)) as IPlayerGun;
                if (old != null && old.IsTriggerDown()) old.TriggerUp();
                _current.SetActive(false);
            }
            _current = gun;
            if (gun != null) gun.SetActive(true);
        }

        // Fires while the player's gun input is firing; releases only a trigger it pressed itself.
        private void Update()
        {
            var player = GetComponentInParent<PlayerComp>();
            var gun = GetCurrentGun();
            if (gun == null || player == null) return;
            var inputs = player.GunInputs;
            bool fire = inputs.IsFiring && !inputs.IsPaused() && !player.IsDead();
            if (fire)
            {
                var g = gun as Gun;
                gun.TriggerDown(inputs.GetAimDir(), g != null ? g.MuzzlePosition() : (Vector2)transform.position,
                    DamageLayer.PlayerProjectile, player.GetMoveInputs().GetCurrentVelocity());
            }
            else if (_firing && gun.IsTriggerDown()) gun.TriggerUp();
            _firing = fire;
        }

        private bool _firing;
    }
}

namespace Atomicrops.Game.Agents
{
    // Dandelions around the player: break the enemy bullets that come close.
    public partial class DandelionsController : MonoBehaviour
    {
        public float Radius = 3f;
        public int Broken;

        private void Update() => BreakBullets();

        public void BreakBullets()
        {
            foreach (var p in AiSearches.GetProjectilesInRadius(transform.position, Radius))
            {
                var init = p.GetInitData();
                if (init == null || init.Layer != DamageLayer.Enemy) continue;
                p.DespawnByProjOnProjCollision();
                Broken++;
            }
        }
    }
}

// What the pool puts on the objects it spawns (the pool it belongs to).
public partial class PoolMember : MonoBehaviour
{
}

namespace Atomicrops.Game.Loot
{
    // Applies loot to the run (gold, health, guns...); its members live with the loot types.
    public static partial class LootApply
    {
    }
}
