// Game stand-in: the player's art rig components (swappable character art, arms, puppets, sprite animators, facing, sorting).
using System;
using System.Collections.Generic;
using System.Linq;
using Atomicrops.Game.ParamsSystem;
using Atomicrops.Scripts.Art.Player;
using UnityEngine;

// One named sprite animation (blank frames in the stand-in).
[Serializable]
public partial class SpriteAnimClip
{
    public string Name;
    public List<Sprite> Frames = new List<Sprite>();
    public float Fps = 10f;
    public bool Loop = true;
}

// The set of clips of one animated body part for one skin.
[Serializable]
public partial class SpriteAnimClips
{
    public List<SpriteAnimClip> Clips = new List<SpriteAnimClip>();
    public SpriteAnimClip Get(string name) => Clips.FirstOrDefault(c => c != null && c.Name == name);
}

// Plays sprite clips on the SpriteRenderer of its object.
public partial class AnimatorLite2 : MonoBehaviour
{
    public SpriteAnimClips Clips = new SpriteAnimClips();
    private SpriteAnimClip _clip;
    private Action _onComplete;
    private float _t;
    private float _speed = 1f;

    public SpriteAnimClip Current => _clip;

    public void SetClips(SpriteAnimClips clips)
    {
        Clips = clips ?? new SpriteAnimClips();
        if (_clip != null) Play(_clip.Name, _speed);
    }

    public void Play(SpriteAnimClip clip, Action onComplete)
    {
        _clip = clip;
        _onComplete = onComplete;
        _t = 0f;
        Show();
    }

    public bool HasClip(string name) => Clips.Get(name) != null;

    public void Play(string name, float speed = 1f)
    {
        _speed = speed;
        var c = Clips.Get(name);
        if (c != null) Play(c, null);
    }

    private void Update()
    {
        if (_clip == null || _clip.Frames.Count == 0) return;
        _t += Time.deltaTime * _speed;
        if (!_clip.Loop && _t * _clip.Fps >= _clip.Frames.Count)
        {
            var done = _onComplete;
            _onComplete = null;
            done?.Invoke();
        }
        Show();
    }

    private void Show()
    {
        if (_clip == null || _clip.Frames.Count == 0) return;
        int n = _clip.Frames.Count;
        int i = (int)(_t * _clip.Fps);
        i = _clip.Loop ? i % n : Mathf.Min(i, n - 1);
        var sr = GetComponent<SpriteRenderer>();
        if (sr != null) sr.sprite = _clip.Frames[i];
    }
}

// A body part that plays named states (Idle, Run, Flying...).
public interface IPuppet
{
    MonoBehaviour GetComp();
    void PlayAtSpeed(string stateName, float speed);
}

public partial class Puppet : MonoBehaviour, IPuppet
{
    public List<string> States = new List<string> { "Idle", "Run" };
    private string _current;

    public string CurrentState => _current;
    public MonoBehaviour GetComp() => this;
    public bool HasClip(int stateHash) => States.Any(s => Animator.StringToHash(s) == stateHash);

    public void Play(int stateHash)
    {
        var s = States.FirstOrDefault(n => Animator.StringToHash(n) == stateHash);
        if (s != null) PlayAtSpeed(s, 1f);
    }

    public void PlayAtSpeed(string stateName, float speed)
    {
        _current = stateName;
        GetComponent<AnimatorLite2>()?.Play(stateName, speed);
    }
}

public partial class PuppetAnimatorLite : Puppet { }

public partial class PuppetMecanim : Puppet { }

// Faces the body toward what it looks at (or where it moves) by flipping a group.
public partial class AgentDirectionParts : MonoBehaviour
{
    public Transform AgentPosition;
    public Transform LookingAt;
    public Transform GroupToFlip;
    public bool LockMoveDirToLook;
    private bool _flipped;

    public bool IsLookAtMoveFlipped() => _flipped;

    public void UpdateManual(Vector2 velocity, bool force)
    {
        Vector3 from = AgentPosition != null ? AgentPosition.position : transform.position;
        float dx = LookingAt != null ? LookingAt.position.x - from.x : velocity.x;
        if (Mathf.Abs(dx) < 0.001f && !force) return;
        _flipped = dx < 0f;
        var g = GroupToFlip != null ? GroupToFlip : transform;
        var s = g.localScale;
        g.localScale = new Vector3(_flipped ? -Mathf.Abs(s.x) : Mathf.Abs(s.x), s.y, s.z);
    }
}

namespace Atomicrops.Scripts.Art.Player
{
    public partial class PlayerFaceArtController : MonoBehaviour
    {
        public SpriteRenderer EyeSpriteRenderer;
    }

    // The character's art instance: every renderer, animator and group that skins and tools touch.
    public partial class PlayerArtSwappable : MonoBehaviour
    {
        public PlayerArtController ArtController;
        public PlayerFaceArtController FaceArtController;
        public Transform GunRotGrp;
        public Transform WaterCanMuzzle;
        public GameObject[] BoostFx = new GameObject[0];
        public GameObject ToolPart;
        public GameObject ParticleInitBurster;
        public PlayerHorseDirFlipper HorseFlipper;
        public Animator RigRootSpriteAnim;
        public AnimatorLite2 ArmBackSpriteAnim, ArmFrontSpriteAnim, ArmGunSpriteAnim, HeadSpriteAnim, EyeSpriteAnim, MouthSpriteAnim,
            LegsSpriteAnim, PlayerHorseBackSpriteAnim, PlayerHorseFrontSpriteAnim, PlayerHorseFrontArmSpriteAnim;
        public SpriteRenderer AbsSprite, ArmSprite, ChestSprite, ForearmSprite, FrontHandRifleSprite, HoeSprite, PickaxeSprite,
            ToolArmGeneric, WatercanSprite, HoeSpriteRenderer, PickaxeSpriteRenderer;
    }

    public partial class PlayerArtController : MonoBehaviour
    {
        public Puppet Legs;
        public List<AnimatorLite2> AnimatorsStandardTags = new List<AnimatorLite2>();
        public List<Puppet> PuppetsStandardTags = new List<Puppet>();

        // Idle or Run on every tagged puppet.
        public void PlayAll(string state, float speed)
        {
            foreach (var p in PuppetsStandardTags) if (p != null) p.PlayAtSpeed(state, speed);
        }
    }
}

// Front arm: tools (hoe, pickaxe, gator) or the gun.
public partial class PlayerFrontArmToggler : MonoBehaviour
{
    public GameObject[] ToolGameObjects = new GameObject[0];
    public GameObject[] GunGameObjects = new GameObject[0];
    public SpriteRenderer[] ToolSpriteRenderers = new SpriteRenderer[0];
    public SpriteRenderer[] GunSpriteRenderers = new SpriteRenderer[0];
    public GameObject GatorToolObject;

    public void ShowTool(bool tool)
    {
        foreach (var g in ToolGameObjects) if (g != null) g.SetActive(tool);
        foreach (var g in GunGameObjects) if (g != null) g.SetActive(!tool);
    }
}

// Back arm: watering can, rifle or the pixel-animated pistol arm.
public partial class PlayerBackArmToggler : MonoBehaviour
{
    public GameObject[] WatercanGameObjects = new GameObject[0];
    public GameObject[] RifleGameObjects = new GameObject[0];
    public GameObject[] PixelAnimatedGameObjects = new GameObject[0];
    public SpriteRenderer[] WatercanSpriteRenderers = new SpriteRenderer[0];
    public SpriteRenderer[] RifleSpriteRenderers = new SpriteRenderer[0];
    public SpriteRenderer[] PixelAnimatedSpriteRenderers = new SpriteRenderer[0];

    public void ShowWatercan(bool can)
    {
        foreach (var g in WatercanGameObjects) if (g != null) g.SetActive(can);
        foreach (var g in RifleGameObjects) if (g != null) g.SetActive(!can);
    }
}

// Points the watering can at its target.
public partial class WatercanRotator : MonoBehaviour
{
    public Transform OptionallyNegateThisScale;
    public Transform Target;

    private void LateUpdate()
    {
        if (Target == null) return;
        Vector2 d = Target.position - transform.position;
        transform.rotation = MathUtils.RotationAlongVector2(d, 0f);
    }
}

// Which parts show when riding (horse parts) and which move off screen.
public partial class PlayerArtSetupSwap : MonoBehaviour
{
    public List<Transform> HorseSetup = new List<Transform>();
    public List<Transform> RegularSetupToMoveOffScreen = new List<Transform>();

    public void Apply(bool mounted)
    {
        // The setup not in use is moved off screen (Z 1000).
        foreach (var t in HorseSetup)
            if (t != null) t.localPosition = new Vector3(t.localPosition.x, t.localPosition.y, mounted ? 0f : 1000f);
        foreach (var t in RegularSetupToMoveOffScreen)
            if (t != null) t.localPosition = new Vector3(t.localPosition.x, t.localPosition.y, mounted ? 1000f : 0f);
    }
}

// Flying: wings shown and the rig lifted.
public partial class PlayerFlyingArtController : MonoBehaviour
{
    public List<GameObject> ShowOnlyFlying = new List<GameObject>();
    public Transform RigRoot;
    public Transform HorseRigSetup;
    public float FlyingRigRootOffset = 0.6f;
    private Vector3 _oOffset;
    private Vector3 _oHorseOffset;
    private bool _flying;

    private void Awake()
    {
        if (RigRoot != null) _oOffset = RigRoot.localPosition;
        if (HorseRigSetup != null) _oHorseOffset = HorseRigSetup.localPosition;
    }

    private void Update()
    {
        bool fly = LiveParams.Player.IsFlying;
        if (fly == _flying) return;
        _flying = fly;
        foreach (var g in ShowOnlyFlying) if (g != null) g.SetActive(fly);
        // Only the height changes: flying puts the rig and the horse at the flying offset.
        void Lift(Transform t, float groundY) =>
            t.localPosition = new Vector3(t.localPosition.x, fly ? FlyingRigRootOffset : groundY, t.localPosition.z);
        if (RigRoot != null) Lift(RigRoot, _oOffset.y);
        if (HorseRigSetup != null) Lift(HorseRigSetup, _oHorseOffset.y);
    }
}

// Flips the horse parts with the agent's movement.
public partial class PlayerHorseDirFlipper : MonoBehaviour
{
    public Transform AgentPosition;
    private Vector3 _last;

    private void LateUpdate()
    {
        if (AgentPosition == null) return;
        float dx = AgentPosition.position.x - _last.x;
        _last = AgentPosition.position;
        if (Mathf.Abs(dx) < 0.0001f) return;
        var s = transform.localScale;
        transform.localScale = new Vector3(dx < 0f ? -Mathf.Abs(s.x) : Mathf.Abs(s.x), s.y, s.z);
    }
}

// The FX of grid work: the dig square and the weed cut.
public partial class PlayerGridWorkArtController : MonoBehaviour
{
    public GameObject DigSquareFx;
    public GameObject WeedCutFx;
}

[Serializable]
public partial class SoundMapEntry
{
    public string Surface = "Default";
}

// Footstep sounds per ground type. While the player walks, its update plays the step sound and the run dust.
public partial class SoundFootSteps : MonoBehaviour
{
    public List<SoundMapEntry> SoundsMap = new List<SoundMapEntry> { new SoundMapEntry { Sound_ = Sounds.Get(Sounds.Footstep) } };
    private float _nextStep;

    private void Update()
    {
        var player = GetComponentInParent<Atomicrops.Game.Player.PlayerComp>();
        if (player == null || !player.GetMoveInputs().IsMoving()) { _nextStep = 0f; return; }
        if (Time.time < _nextStep) return;
        _nextStep = Time.time + 0.4f;
        Vector2 at = (Vector2)player.transform.position + new Vector2(0f, 0.25f);
        if (Fx.Db != null && Fx.Db.RunDustGeneric != null) Fx.Play(Fx.Db.RunDustGeneric, at);
        if (SoundsMap.Count > 0 && SoundsMap[0].Sound_ != null) SoundsMap[0].Sound_.PlayOneShot(at);
    }
}

// Sorts the sprites under it by height on screen (lower = in front).
public partial class SpritePositionToSortOrder : MonoBehaviour
{
    public int Offset;

    private void LateUpdate()
    {
        int order = Offset - Mathf.RoundToInt(transform.position.y * 100f);
        foreach (var r in GetComponentsInChildren<SpriteRenderer>()) r.sortingOrder = order;
    }
}

// Keeps an object on a parent transform until the object is disabled.
public partial class PointConstraint : MonoBehaviour
{
    private Transform _parent;

    public void SetParentTillDisable(Transform parent)
    {
        _parent = parent;
        LateUpdate();
    }

    private void LateUpdate()
    {
        if (_parent != null) transform.position = _parent.position;
    }

    private void OnDisable() => _parent = null;
}

// Flat colour states of a sprite (hit blink, colour override).
public partial class SpriteControllerElement : MonoBehaviour
{
    [Flags]
    public enum States
    {
        None = 0,
        Blinking = 1,
        ColorOverride = 2
    }

    private States _state;
    private Color _blinkColor = Color.white;
    private Color _colorOverride = Color.white;
    private Material _originalMat;
    private float _blinkUntil;

    public States GetState() => _state;

    public void Blink(Color color, float seconds)
    {
        _blinkColor = color;
        _blinkUntil = Time.time + seconds;
        _state |= States.Blinking;
    }

    public void SetColorOverride(Color color)
    {
        _colorOverride = color;
        _state |= States.ColorOverride;
    }

    public void ClearColorOverride() => _state &= ~States.ColorOverride;

    private void Awake()
    {
        var sr = GetComponent<SpriteRenderer>();
        if (sr != null) _originalMat = sr.sharedMaterial;
    }

    private void Update()
    {
        if ((_state & States.Blinking) != 0 && Time.time >= _blinkUntil) _state &= ~States.Blinking;
    }
}

// Snaps the object to the pixel grid (nothing to snap without pixels).
public partial class PixelSnapper : MonoBehaviour
{
    public float PixelsPerUnit = 16f;
}

// The drop shadow under a character.
public partial class Shadow : MonoBehaviour
{
    public float Size = 1f;
}

// Swings the held tool while working.
public partial class ToolSwinger : MonoBehaviour
{
    public bool Swinging;
}

public static partial class MathUtils
{
    // Rotation about Z that points the X axis along dir, plus an offset in degrees.
    public static Quaternion RotationAlongVector2(Vector2 dir, float offsetDegrees) =>
        Quaternion.Euler(0f, 0f, Mathf.Atan2(dir.y, dir.x) * Mathf.Rad2Deg + offsetDegrees);

    public static Quaternion RotationAlongVector2Smooth(Vector2 dir, float offsetDegrees) => RotationAlongVector2(dir, offsetDegrees);
}
