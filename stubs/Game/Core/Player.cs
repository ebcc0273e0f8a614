// Game stand-in: the local player (PlayerComp) and its controllers: movement, aim, grid work, horse, invincibility, health.
using System.Collections.Generic;
using Atomicrops.Game.Data;
using Atomicrops.Scripts.Art.Player;
using Atomicrops.Game.GameState;
using Atomicrops.Game.ParamsSystem;
using UnityEngine;

namespace Atomicrops.Game.Player
{
    public partial class PlayerComp : SharedLib.SingletonSceneScope<PlayerComp>
    {
        private PlayerMoveInputs _moveInputs = new PlayerMoveInputs();
        private PlayerGunInputs _gunInputs = new PlayerGunInputs();
        private PlayerGridWorkController _gridWork;
        private readonly HashSet<object> _trackableInvincible = new HashSet<object>();
        private readonly HashSet<object> _trackableInvincibleGraphic = new HashSet<object>();
        private float _timedInvincibleUntil;
        private bool _isBlinking;
        private bool _isDead;
        private bool _harvestingEnabled = true;
        private Vector2 _moveTarget;
        private bool _hasMoveTarget;

        public GameObject InvincibilityGraphic { get; set; }
        public PlayerGunInputs GunInputs => _gunInputs;

        public event System.Action<int> OnDamaged;
        public event System.Action OnDied;

        public PlayerGridWorkController GetGridWorkController() => _gridWork ?? (_gridWork = new PlayerGridWorkController());
        public PlayerMoveInputs GetMoveInputs() => _moveInputs;

        public bool IsDead() => _isDead;
        public bool IsBlinking() => _isBlinking;

        // Invincible for a reason other than a recent hit (tracked owners: screens, abilities, cheats).
        public bool IfIsInNonDamageInvincible() => _trackableInvincible.Count > 0 || _trackableInvincibleGraphic.Count > 0;

        public bool IsInvincible() => IfIsInNonDamageInvincible() || _isBlinking;

        // Timed invincibility (after a hit): the player blinks meanwhile.
        public void StartTimedInvicibility(float seconds)
        {
            _timedInvincibleUntil = Mathf.Max(_timedInvincibleUntil, Time.time + seconds);
            _isBlinking = true;
        }
        public void StartTrackableInvincible(object tracker) => _trackableInvincible.Add(tracker);
        public void StopTrackableInvincible(object tracker) => _trackableInvincible.Remove(tracker);

        public void StartTrackableInvincibilityWithGraphic(object tracker)
        {
            _trackableInvincibleGraphic.Add(tracker);
            RefreshGraphic();
        }

        public void StopTrackableInvincibilityWithGraphic(object tracker)
        {
            _trackableInvincibleGraphic.Remove(tracker);
            RefreshGraphic();
        }

        private void RefreshGraphic()
        {
            if (InvincibilityGraphic != null) InvincibilityGraphic.SetActive(_trackableInvincibleGraphic.Count > 0);
        }

        public void ResetDriftMomentum() => _moveInputs.Velocity = Vector2.zero;

        public void SetHarvestingControlsEnabled(bool enabled, float delay) => _harvestingEnabled = enabled;
        public bool GetHarvestingControlsEnabled() => _harvestingEnabled;

        // Walks to a point (what the move keys do over a few frames).
        public void MoveBy(Vector2 delta)
        {
            _moveTarget = (Vector2)transform.position + delta;
            _hasMoveTarget = true;
        }

        // A hit: lowers the health in GameData, blinks for a moment; at 0 the player dies.
        public bool TakeDamage(int amount)
        {
            if (_isDead || amount <= 0 || IsInvincible()) return false;
            var hp = GameData.I.PlayerHealth;
            hp.Set(Mathf.Max(0, hp.Get() - amount));
            StartTimedInvicibility(1f);
            OnDamaged?.Invoke(amount);
            if (hp.Get() <= 0) Die();
            else PlayerUtils.BreakBulletsAndPushEnemies(transform.position, 3f);
            return true;
        }

        public void Die()
        {
            if (_isDead) return;
            _isDead = true;
            OnDied?.Invoke();
            GameStateManager.EndRunFailure();
        }

        public void Revive(int health)
        {
            _isDead = false;
            GameData.I.PlayerHealth.Set(Mathf.Max(1, health));
        }

        private PlayerArtSwappable Art() => GetComponent<PlayerArtSwapController>()?.GetSwappable();

        // The rig follows the state: facing the aim, Run/Idle, tools while working, boost FX while energized, horse.
        private void UpdateArt()
        {
            var art = Art();
            if (art == null) return;
            bool moving = _moveInputs.IsMoving();
            if (moving != _artMoving || !_artStarted)
            {
                _artMoving = moving;
                _artStarted = true;
                art.ArtController?.PlayAll(moving ? "Run" : "Idle", 1f);
                var legs = art.ArtController != null ? art.ArtController.Legs : null;
                if (legs != null) legs.PlayAtSpeed(LiveParams.Player.IsFlying ? "Flying" : moving ? "Run" : "Idle", 1f);
            }
            var dir = art.GetComponent<AgentDirectionParts>();
            if (dir != null)
            {
                if (_lookAt == null) { _lookAt = new GameObject("PlayerLookAt").transform; _lookAt.SetParent(transform, false); }
                _lookAt.position = transform.position + (Vector3)(_gunInputs.GetAimDir() * 3f);
                dir.LookingAt = _lookAt;
                dir.UpdateManual(_moveInputs.Velocity, false);
            }
            var grid = GetGridWorkController();
            bool working = grid.IsDoingWork();
            art.GetComponent<PlayerFrontArmToggler>()?.ShowTool(working);
            if (working != _artWorking)
            {
                _artWorking = working;
                var tool = art.ToolPart != null ? art.ToolPart.GetComponent<ParticleSystem>() : null;
                if (tool != null) { if (working) tool.Play(); else tool.Stop(); }
            }
            if (art.HoeSpriteRenderer != null) art.HoeSpriteRenderer.enabled = grid.GetWorkType() != PlayerGridWorkType.Mine;
            if (art.PickaxeSpriteRenderer != null) art.PickaxeSpriteRenderer.enabled = grid.GetWorkType() == PlayerGridWorkType.Mine;
            bool energized = grid.IsEnergized();
            if (energized != _artEnergized)
            {
                _artEnergized = energized;
                foreach (var fx in art.BoostFx)
                {
                    if (fx == null) continue;
                    fx.SetActive(energized);
                    var ps = fx.GetComponent<ParticleSystem>();
                    if (ps != null) { if (energized) ps.Play(); else ps.Stop(); }
                }
            }
            var horse = GetComponentInChildren<PlayerHorseController>();
            bool mounted = horse != null && horse.IsMounted();
            if (mounted != _artMounted)
            {
                _artMounted = mounted;
                art.GetComponent<PlayerArtSetupSwap>()?.Apply(mounted);
            }
        }

        private Transform _lookAt;
        private bool _artMoving, _artStarted, _artEnergized, _artMounted, _artWorking;

        private void Update()
        {
            if (_isBlinking && Time.time >= _timedInvincibleUntil) _isBlinking = false;
            UpdateArt();
            GetGridWorkController().Tick(Time.deltaTime);
            if (_isDead || !_hasMoveTarget) { _moveInputs.Velocity = Vector2.zero; return; }
            Vector2 pos = transform.position;
            Vector2 to = _moveTarget - pos;
            float speed = LiveParams.Player.MoveSpeed * (LiveParams.Player.IsFlying ? 1.5f : 1f);
            float step = speed * Time.deltaTime;
            if (to.magnitude <= step)
            {
                transform.position = new Vector3(_moveTarget.x, _moveTarget.y, transform.position.z);
                _hasMoveTarget = false;
                _moveInputs.Velocity = Vector2.zero;
            }
            else
            {
                _moveInputs.Velocity = to.normalized * speed;
                Vector2 np = pos + _moveInputs.Velocity * Time.deltaTime;
                transform.position = new Vector3(np.x, np.y, transform.position.z);
                _gunInputs.SetAim(_moveInputs.Velocity);
            }
        }
    }

    // The move stick: the current velocity of the player.
    public partial class PlayerMoveInputs
    {
        public Vector2 Velocity;
        public bool IsMoving() => Velocity.sqrMagnitude > 0.0001f;
        public Vector2 GetCurrentVelocity() => Velocity;
    }

    public partial class PlayerGunInputs
    {
        private Vector2 _aimDir = Vector2.right;
        private bool _paused;
        public bool IsFiring;

        public Vector2 GetAimDir() => _aimDir;
        public void SetAim(Vector2 dir) { if (dir.sqrMagnitude > 0.0001f) _aimDir = dir.normalized; }
        public void Pause() { _paused = true; IsFiring = false; }
        public void Unpause() => _paused = false;
        public bool IsPaused() => _paused;
    }

    // Scene singleton with what the HUD and aim-assist read about the player.
    public partial class PlayerInfo : SharedLib.SingletonSceneScope<PlayerInfo>
    {
        public Vector2 GetAimDirPotentiallyAutoAimed()
        {
            var p = PlayerComp.I;
            return p != null ? p.GunInputs.GetAimDir() : Vector2.right;
        }
    }

    public partial class PlayerHorseController : MonoBehaviour
    {
        private bool _mounted;

        public bool IsMounted() => _mounted || LiveParams.Player.DoHorseAlwaysOn;
        public void Mount() => _mounted = true;
        public void Dismount() => _mounted = false;
    }

    public static partial class PlayerUtils
    {
        public static event System.Action<int> OnHealthAdded;

        public static void AddHealth(int amount)
        {
            var d = GameData.I;
            d.PlayerHealth.Set(Mathf.Clamp(d.PlayerHealth.Get() + amount, 0, d.PlayerMaxHealth.Get()));
            OnHealthAdded?.Invoke(amount);
        }

        // Four pieces make one more heart of max health.
        public static void AddHealthPiece()
        {
            var d = GameData.I;
            d.PlayerHeartPieces.Add(1);
            if (d.PlayerHeartPieces.Get() >= 4)
            {
                d.PlayerHeartPieces.Set(0);
                d.PlayerMaxHealth.Add(1);
                AddHealth(1);
            }
            RunDelayedHealthPieceSound();
        }

        public static void RunDelayedHealthPieceSound() { }

        // Raised to clear the enemy bullets around a point and push the enemies away (the combat system does it).
        public static event System.Action<Vector2, float> OnBreakBulletsAndPushEnemies;

        public static void BreakBulletsAndPushEnemies(Vector2 pos, float radius) => OnBreakBulletsAndPushEnemies?.Invoke(pos, radius);
    }
}

// The kind of work the player does on the grid tile in front of it.
public enum PlayerGridWorkType : byte
{
    None,
    Till,
    Plant,
    Harvest,
    WeedCut,
    Mine,
    Gator,
    Turret,
    Water
}

// A piece of grid work (till, plant, harvest...) on one tile.
public interface IPlayerGridWorkItem
{
    Int2 GetCoord();
    PlayerGridWorkType GetWorkType();
    // Advances the work; true once done.
    bool Work(float dt);
}

// Runs the current grid work item of the player; energized = faster work for a while.
public partial class PlayerGridWorkController
{
    private IPlayerGridWorkItem _currentWorkItem;
    private float _energizedDuration;

    public event System.Action<IPlayerGridWorkItem> OnWorkDone;

    public bool IsDoingWork() => _currentWorkItem != null;
    public PlayerGridWorkType GetWorkType() => _currentWorkItem != null ? _currentWorkItem.GetWorkType() : PlayerGridWorkType.None;
    public bool IsEnergized() => _energizedDuration > 0f;
    public IPlayerGridWorkItem GetCurrentWorkItem() => _currentWorkItem;

    public void StartWork(IPlayerGridWorkItem item) => _currentWorkItem = item;
    public void StopWork() => _currentWorkItem = null;

    public void Tick(float dt)
    {
        if (_energizedDuration > 0f) _energizedDuration = Mathf.Max(0f, _energizedDuration - dt);
        if (_currentWorkItem != null) _updateHarvesting(dt);
    }

    private void _updateHarvesting(float dt)
    {
        var item = _currentWorkItem;
        if (item == null) return;
        if (item.Work(IsEnergized() ? dt * 2f : dt))
        {
            _currentWorkItem = null;
            OnWorkDone?.Invoke(item);
        }
    }
}
