/*
 * Builds and drives a visual-only avatar of the co-op partner. It clones the local player's art
 * rig, or the partner character's prefab, and strips it down to rendering and animation
 * components. Create makes the root object, and Build records transform paths on the source rig,
 * clones it and resolves those paths on the clone to find arms, guns, wings, legs and horse parts.
 * It also adds anchors, an optional damage hitbox, work FX and a footstep sound. Network code
 * pushes state through the public Set* methods and OnShoot, and each of them stores the value,
 * returns early when nothing changed and toggles the matching objects. Update eases the root
 * toward the last received position and runs the per-frame work: facing, puppets, footsteps,
 * flame, beam, watercan aim, blink and the off-screen arrow.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using AtomicropsOnline.Coop;
using Atomicrops.Core;
using Atomicrops.Core.Art;
using Atomicrops.Core.CameraSystem;
using Atomicrops.Core.DamageSystem;
using Atomicrops.Core.GunSystem;
using Atomicrops.Core.SoDb2;
using Atomicrops.Crops;
using Atomicrops.Game.Data;
using Atomicrops.Game.Player;
using Atomicrops.Game.Player.PlayerGun;
using Atomicrops.Scripts.Art.Player;
using HarmonyLib;
using SharedLib;
using UnityEngine;

namespace AtomicropsOnline.Sync
{
    // Avatar do parceiro visto na minha tela:
    //  - o modelo do PlayerArtSwappable inteiro (corpo, arma e todos os sprite animators),
    //    despido dos componentes de personagem local (inputs, filtros, seletores); fica
    //    seguindo a posição recebida do parceiro;
    //  - uma cópia do hitbox de combate (com colisor) que recebe o dano dos zumbis.
    // O jogador local segue intocado. O boneco recebe o estado e dispara os
    // próprios mecanismos locais (AgentDirectionParts/Puppet).
    public class RemotePlayer : MonoBehaviour
    {
        /// <summary>
        /// Center, Feet and Head are children of this root made by MakeAnchor at the same offsets
        /// the local player's anchors have from the local root. Build creates them even when no art
        /// rig is found.
        /// </summary>
        public Transform CenterTransform { get; private set; }
        public Transform FeetTransform { get; private set; }
        public Transform HeadTransform { get; private set; }
        /// <summary>
        /// Raised with the damage argument whenever the cloned hitbox reports damage; the sender is
        /// dropped. Nothing is subscribed unless Create was called with withHitbox and the local
        /// player has a DamageReciever.
        /// </summary>
        public event Action<DamageEventArg> OnHit;
        public Vector3 Position => transform.position;
        /// <summary>
        /// Stays false until the first SetTargetState. Until then Update returns at once, so the
        /// avatar sits at its creation position without animating.
        /// </summary>
        public bool HasPosition => _hasTarget;

        /// <summary>
        /// Used as an exponential decay rate in Update: t = 1 - exp(-20 * dt). At 60 fps (dt ≈
        /// 0.0167) t ≈ 0.28, so each frame covers about 28% of the remaining distance whatever the
        /// frame rate.
        /// </summary>
        private const float SmoothRate = 20f;
        /// <summary>
        /// Compared squared (36) in SetTargetState. A new target more than 6 units from the current
        /// position makes the avatar teleport instead of gliding across the arena.
        /// </summary>
        private const float SnapDistance = 6f;

        /// <summary>
        /// Every SpriteRenderer of the avatar, used by ApplyTint and SetDowned to recolour it.
        /// Build fills it after cloning and SetGun refreshes it so the partner's gun sprites are
        /// tinted too.
        /// </summary>
        private SpriteRenderer[] _renderers = Array.Empty<SpriteRenderer>();
        /// <summary>
        /// Last aim direction with squared length above 0.01. Right is the default so facing, flame
        /// and beams have a usable direction before any aim arrives.
        /// </summary>
        private Vector2 _targetAim = Vector2.right;
        private bool _isMoving;

        // ==== retrato da skin do parceiro (PlayerDef.GetPortrait110x110), o parceiro pode
        // ter outra roupa que o dono ====
        public Sprite GetPortrait()
        {
            // Uses the def the avatar was built from, or else looks one up by the character name
            // last given to SetSkin. The skin index is clamped to 0 because _currentSkin starts at
            // -1, and any exception yields null rather than breaking the caller.
            try
            {
                var def = _partnerDef ?? FindPlayerDef(_currentCharacter);
                return def != null ? def.GetPortrait110x110(Mathf.Max(0, _currentSkin)) : null;
            }
            catch (Exception) { return null; }
        }

        // avatar copiado do prefab usado neste round
        public string BuiltCharacter { get; private set; } = "";

        // partes do boneco que tocam Run/Idle no ritmo local
        private readonly List<IPuppet> _puppets = new List<IPuppet>();
        /// <summary>
        /// Replaced in Build by the parts resolved on the clone. It starts empty so ApplyArmState
        /// and SetGun work on avatars built without a rig.
        /// </summary>
        private ArmParts _arm = new ArmParts();
        /// <summary>
        /// Starts far in the past, so the test "shot less than one second ago" in ApplyArmState is
        /// false until OnShoot records a real shot.
        /// </summary>
        private float _lastShotTime = -10f;
        /// <summary>
        /// Remembers the last gun-visibility decision so Update and OnShoot call ApplyArmState only
        /// when the one-second window after a shot opens or closes.
        /// </summary>
        private bool _armShowsGun = true;
        private BackArmParts _backArm = new BackArmParts();

        // cópias das armas do GunGrp do local dentro do boneco; escondidas quando chega a
        // arma do parceiro
        private readonly List<GameObject> _copiedGuns = new List<GameObject>();

        // ==== efeito de raio: o Beam do parceiro (dano local zero — o dano de verdade vem
        // do Damager dele) + o clarão da BeamGun ligado ====
        private GameObject _beamPrefab;
        /// <summary>
        /// Beam origin inside the cloned partner gun; UpdateBeam falls back to _muzzle and then to
        /// _gunRotGrp when it is null.
        /// </summary>
        private Transform _beamMuzzle;
        /// <summary>
        /// Muzzle-flash object of the beam gun inside the cloned gun. UpdateBeam turns it on while
        /// beams exist and ClearBeams turns it off.
        /// </summary>
        private GameObject _beamFlash;
        /// <summary>
        /// Maximum beam length, overwritten by BuildBeam with the x of the gun def's projectile
        /// range.
        /// </summary>
        private float _beamRange = 7f;
        /// <summary>
        /// Number of beams to keep alive while firing; BuildBeam sets it to 1 plus the gun def's
        /// Attr1 rounded and clamped at zero.
        /// </summary>
        private int _beamCount = 1;
        private readonly List<Beam> _beams = new List<Beam>();

        // ==== partículas de efeitos que saem do personagem. Qualquer Particle System não
        // mapeado é ignorado e o resto do boneco funciona normalmente ====
        private readonly Dictionary<string, ParticleSystem> _mirrorPs = new Dictionary<string, ParticleSystem>();
        /// <summary>
        /// Paths that BuildMirrorParticle could not build. They are skipped on later ApplyParticles
        /// calls, so each is tried and logged only once.
        /// </summary>
        private readonly HashSet<string> _missingPs = new HashSet<string>();
        /// <summary>
        /// The set handed to SetParticles is kept by reference, so changes the caller makes to it
        /// later are seen at the next ApplyParticles.
        /// </summary>
        private HashSet<string> _netParticles = new HashSet<string>();
        private readonly HashSet<string> _flagParticles = new HashSet<string>(); // vêm das flags — entram no emissor continuamente

        // ==== nome flutuante: TextMesh na altura da cabeça ====
        private TextMesh _tag;
        /// <summary>
        /// Black copy of the name tag, offset down-right and drawn one sorting order below it, so
        /// the text gets a drop shadow.
        /// </summary>
        private TextMesh _tagShadow;
        /// <summary>
        /// Last text given to SetNameTag; also copied onto the off-screen arrow's label each frame
        /// the arrow shows.
        /// </summary>
        private string _tagText;
        private TextMesh _hp;            // corações abaixo do nome (vermelho/cinza)
        /// <summary>
        /// Both start at -1 so the first valid SetHealth call always rebuilds the hearts.
        /// </summary>
        private int _hpNow = -1, _hpMax = -1;

        /// <summary>
        /// Component type names (GetType().Name, no namespace) that CloneStripped keeps; every
        /// other component is destroyed in the clone. Used for the character rig, the partner gun
        /// and, together with ParticleComponents, the invincibility graphic.
        /// </summary>
        private static readonly HashSet<string> VisualComponents = new HashSet<string>
        {
            "Transform", "SpriteRenderer", "Animator", "MeshRenderer", "MeshFilter", "RotationConstraint",
            "SortingGroup", "PlayerArtSwappable", "AgentDirectionParts", "Puppet", "PuppetAnimatorLite",
            "PuppetMecanim", "AnimatorLite2", "SpriteControllerElement", "PixelSnapper", "Shadow",
            "ToolSwinger", "PlayerHorseDirFlipper"
        };

        /// <summary>
        /// Keeps only colliders, the rigidbody and the damage receivers, so the hitbox copy can be
        /// hit by enemies without carrying any player logic.
        /// </summary>
        private static readonly HashSet<string> HitboxComponents = new HashSet<string>
        {
            "Transform", "BoxCollider2D", "CircleCollider2D", "CapsuleCollider2D", "PolygonCollider2D",
            "Rigidbody2D", "DamageReceiver", "DamageReceiverRigidbod"
        };

        private static readonly HashSet<string> FlameComponents = new HashSet<string>
        {
            "Transform", "ParticleSystem", "ParticleSystemRenderer"
        };

        private static readonly HashSet<string> ParticleComponents = new HashSet<string>
        {
            "Transform", "ParticleSystem", "ParticleSystemRenderer"
        };

        /// <summary>
        /// Only public way to make an avatar. The root is positioned before Build so the clones
        /// placed under it appear at the right spot at once. With partnerDef null the local
        /// player's own prefab is cloned and BuiltCharacter stays empty.
        /// </summary>
        public static RemotePlayer Create(PlayerComp local, Vector3 initialPos, bool withHitbox, PlayerDef partnerDef = null)
        {
            var go = new GameObject("AtomicropsOnline_RemotePlayer");
            go.transform.position = initialPos;
            var rp = go.AddComponent<RemotePlayer>();
            rp.Build(local, withHitbox, partnerDef);
            return rp;
        }

        /// <summary>
        /// Paths are recorded on the template (and on the live local rig) before cloning, because
        /// the clone loses togglers and controllers such as PlayerFrontArmToggler,
        /// PlayerBackArmToggler and PlayerFlyingArtController. Those paths are then resolved on the
        /// stripped clone.
        /// </summary>
        private void Build(PlayerComp local, bool withHitbox, PlayerDef partnerDef)
        {
            // mesma base do PlayerArtController do personagem, camadas próprias
            var src = local.GetComponentInChildren<PlayerArtSwappable>(true);
            // Without a PlayerArtSwappable on the local player the whole visual rig is skipped,
            // but anchors, hitbox, sort order, work FX and footstep sound are still set up below.
            if (src != null)
            {
                // The template becomes the partner's own swappable prefab only when a def with a
                // prefab holding a PlayerArtSwappable is given; otherwise the local instance
                // itself is cloned.
                var template = src; // prefab de origem: skin do parceiro, ou a sua
                if (partnerDef != null
                    && partnerDef.SwappablePrefab != null)
                {
                    var remote = partnerDef.SwappablePrefab.GetComponent<PlayerArtSwappable>();

                    if (remote != null)
                    {
                        template = remote;
                    }
                }

                BuiltCharacter = partnerDef != null ? partnerDef.name : "";
                _partnerDef = partnerDef;

                // Animated paths and front-arm paths come from the template, since the clone keeps
                // no PlayerArtController or toggler to read them from.
                List<string> animatedPaths = CollectAnimatedPaths(template);
                ArmParts armTemplate = ArmParts.Collect(template);

                // The back arm also needs the local player, for the AutoWaterer's stream prefab
                // and the currently held gun.
                BackArmParts backArmTemplate = BackArmParts.Collect(template, local);

                // The muzzle path is taken only when the avatar is cloned from the local instance,
                // because the path is relative to the local rig. The flash prefabs below are taken
                // from the local gun in every case.
                GunStandardArtController localGunArt = src.GetComponentInChildren<GunStandardArtController>(true);
                // Muzzle pelo caminho relativo — só quando o boneco é do mesmo prefab do local
                string muzzlePath = template == src
                    && localGunArt != null && localGunArt.Muzzle != null
                    && localGunArt.Muzzle.IsChildOf(src.transform)
                        ? RelativePath(src.transform, localGunArt.Muzzle) : null;
                _flashPrefabs = localGunArt != null ? localGunArt.MuzzleFlash : null;

                // caminhos das armas do GunGrp do local, para achar as cópias no avatar
                var gunPaths = new List<string>();
                var gunSrc = local.GetComponentInChildren<PlayerGunController>(true);
                // Gun copies are tracked only for a same-prefab avatar, so SetGun can hide them
                // once the partner's own gun arrives.
                if (template == src && gunSrc != null && gunSrc.GunGrp != null && gunSrc.GunGrp.IsChildOf(src.transform))
                {
                    // Only direct children of GunGrp that carry an IPlayerGun component count as
                    // guns.
                    foreach (Transform g in gunSrc.GunGrp)
                    {
                        if (g.GetComponent(typeof(IPlayerGun)) != null)
                        {
                            gunPaths.Add(RelativePath(src.transform, g));
                        }
                    }
                }

                // Flight data is read from the live local controller, not the template, because
                // the clone is stripped of it. Paths from it are relative to the local rig and are
                // applied to the clone as they are.
                var fly = local.GetComponentInChildren<PlayerFlyingArtController>(true);
                var flyOnlyPaths = new List<string>();
                string flyRigPath = null, flyHorsePath = null;
                // _flyParts: os objetos de asa do boneco; se o local lista os seus em
                // ShowOnlyFlying, valem esses caminhos
                if (fly != null)
                {
                    if (fly.ShowOnlyFlying != null)
                    {
                        foreach (var obj in fly.ShowOnlyFlying)
                        {
                            if (obj != null && obj.transform.IsChildOf(src.transform))
                            {
                                flyOnlyPaths.Add(RelativePath(src.transform, obj.transform));
                            }
                        }
                    }
                    if (fly.RigRoot != null && fly.RigRoot.IsChildOf(src.transform))
                    {
                        flyRigPath = RelativePath(src.transform, fly.RigRoot);
                    }
                    if (fly.HorseRigSetup != null && fly.HorseRigSetup.IsChildOf(src.transform))
                    {
                        flyHorsePath = RelativePath(src.transform, fly.HorseRigSetup);
                    }
                    // Height to which SetFlying lifts the rig root and horse rig.
                    _flyOffset = fly.FlyingRigRootOffset;
                }

                // Falls back to a PlayerArtController on the template itself when the swappable
                // has no ArtController reference.
                var srcArt = template.ArtController != null ? template.ArtController : template.GetComponent<PlayerArtController>();
                string legsPath = srcArt != null && srcArt.Legs != null && srcArt.Legs.transform.IsChildOf(template.transform)
                        ? RelativePath(template.transform, srcArt.Legs.transform) : null;

                // placeLike puts the clone at the offset the local rig has from the local root,
                // even when the template is another prefab whose own root offset differs.
                var clone = CloneStripped(template.gameObject, local.transform, VisualComponents, null, src.transform);
                clone.name = "CharacterRig";

                if (template != src)
                {
                    // For a different prefab, children that match by name take the live local
                    // rig's active state, position and sprite visibility, so parts the running
                    // game hides are hidden on the avatar too.
                    MatchActiveState(clone.transform, src.transform);
                }

                foreach (Transform t in clone.GetComponentsInChildren<Transform>(true))
                {
                    // When the local lists nothing in ShowOnlyFlying, every child with "Wings"
                    // in its name starts hidden and becomes a flight part; otherwise only the
                    // listed paths are (so the parts under a listed wing keep their own flags).
                    if (flyOnlyPaths.Count > 0 || t.name.IndexOf("Wings", StringComparison.OrdinalIgnoreCase) < 0)
                    {
                        continue;
                    }

                    t.gameObject.SetActive(false);
                    _flyParts.Add(t.gameObject);
                }
                // Only listed objects become flight parts here, and they start hidden until
                // SetFlying(true).
                foreach (string p in flyOnlyPaths)
                {
                    Transform t = FindIn(clone.transform, p);
                    if (t != null)
                    {
                        t.gameObject.SetActive(false);
                        _flyParts.Add(t.gameObject);
                    }
                }
                // FindIn returns null for a null path, so a missing rig root or horse rig just
                // means no lift when flying.
                _flyRigRoot = FindIn(clone.transform, flyRigPath);
                _flyHorse = FindIn(clone.transform, flyHorsePath);
                if (_flyRigRoot != null)
                {
                    // The grounded height is read from the fly controller's private _oOffset field
                    // through Harmony's Traverse, because the clone's current y may already
                    // include a flight offset. It falls back to the clone's own local y.
                    _flyRigRootY = fly != null
                        ? Traverse.Create(fly).Field("_oOffset").GetValue<Vector3>().y
                        : _flyRigRoot.localPosition.y;
                }
                if (_flyHorse != null)
                {
                    _flyHorseY = fly != null
                        ? Traverse.Create(fly).Field("_oHorseOffset").GetValue<Vector3>().y
                        : _flyHorse.localPosition.y;
                }

                Transform legsClone = FindIn(clone.transform, legsPath);
                // Legs puppet used by UpdatePuppets to play the Flying clip.
                _legs = legsClone != null ? legsClone.GetComponent<Puppet>() : null;

                // The swappable must be set before CollectHorseParts, which hands the avatar root
                // to its HorseFlipper.
                _swappable = clone.GetComponent<PlayerArtSwappable>();
                CollectHorseParts(template, clone.transform);
                _directionParts = clone.GetComponent<AgentDirectionParts>();

                if (_swappable != null)
                {
                    _gunRotGrp = _swappable.GunRotGrp;
                }

                // Gathered after cloning and wing hiding; inactive renderers are included so
                // tinting reaches parts that are shown later.
                _renderers = clone.GetComponentsInChildren<SpriteRenderer>(true);

                // o AgentDirectionParts orienta o boneco para um alvo: o LookAt é posto na
                // direção da mira que o parceiro mandou.
                _lookAt = new GameObject("LookAt").transform;
                // LookAt lives under the avatar root; UpdateFacing moves it 3 units along the aim
                // every frame so AgentDirectionParts turns toward the partner's aim.
                _lookAt.SetParent(transform, false);

                if (_directionParts != null)
                {
                    _directionParts.LookingAt = _lookAt;
                    // a posição do agente tem que ser a do avatar, não a do jogador local
                    if (_directionParts.AgentPosition == null || !_directionParts.AgentPosition.IsChildOf(transform))
                    {
                        // Leaves an AgentPosition that already sits inside the avatar; any other,
                        // such as a transform of the local player, is redirected to this root.
                        _directionParts.AgentPosition = transform;
                    }
                }
                // partes animadas do avatar, pelo mesmo caminho relativo do prefab
                foreach (string path in animatedPaths)
                {
                    // An empty path means the clone root itself. Contains stops a puppet listed
                    // more than once, for example as both an animator and a puppet, from being
                    // played twice.
                    Transform tr = path.Length == 0 ? clone.transform : clone.transform.Find(path);
                    IPuppet puppet = tr != null ? tr.GetComponent(typeof(IPuppet)) as IPuppet : null;
                    if (puppet != null && !_puppets.Contains(puppet))
                    {
                        _puppets.Add(puppet);
                    }
                }

                // cópias das armas do local (caminho relativo enquanto a instância de origem ainda vive)
                foreach (string path in gunPaths)
                {
                    Transform t = clone.transform.Find(path);
                    if (t != null)
                    {
                        _copiedGuns.Add(t.gameObject);
                    }
                }
                // Resolve fills the object lists on the template-side instance and returns it, so
                // each ArmParts holds both the recorded paths and the matching clone objects.
                _arm = armTemplate.Resolve(clone.transform);
                _backArm = backArmTemplate.Resolve(clone.transform);
                if (muzzlePath != null)
                {
                    _muzzle = clone.transform.Find(muzzlePath);
                }

                // Sets the starting arm layout: not working, so the gun shows and tools hide; the
                // back arm shows rifle or pistol depending on the gun read in
                // BackArmParts.Collect.
                ApplyArmState();
                ApplyBackArm();

                Plugin.Log.LogInfo($"[RemotePlayer] Avatar criado com {_puppets.Count} partes animadas, "
                    + $"{_arm.ToolObjects.Count} de ferramenta, regador "
                    + $"{(_backArm.CanObjects.Count + _backArm.CanRenderers.Count > 0 ? "ok" : "ausente")}, "
                    + $"jato {(_backArm.StreamPrefab != null ? "ok" : "ausente")}, "
                    + $"clarão {(_muzzle != null ? "ok" : "ausente")}.");
            }

            // Anchors and everything after them do not depend on finding an art rig.
            var anchors = local.Anchors;
            CenterTransform = MakeAnchor("Center", local.transform, anchors.CenterTransform);
            FeetTransform = MakeAnchor("Feet", local.transform, anchors.FeetTransform);
            HeadTransform = MakeAnchor("Head", local.transform, anchors.HeadTransform);

            if (withHitbox && local.DamageReciever != null)
            {
                // With no parent given, the hitbox copy hangs under the avatar root at the offset
                // the local receiver has from the local player.
                var hitClone = CloneStripped(local.DamageReciever.gameObject, local.transform, HitboxComponents);
                hitClone.name = "PartnerHitbox";
                _hitbox = hitClone.GetComponent<DamageReceiver>();
                if (_hitbox != null)
                {
                    // The lambda keeps a reference to this avatar on the cloned receiver; it lives
                    // as long as the hitbox does, and the hitbox is a child of this object.
                    _hitbox.OnDamageReceived += (s, a) => OnHit?.Invoke(a);
                }
            }

            // ordenação de profundidade pela posição, como os sprites do jogo
            gameObject.AddComponent<SpritePositionToSortOrder>();

            // os FX de trabalho (buraco / corte de erva): o boneco ganha os dele
            var gridArt = local.GetComponentInChildren<PlayerGridWorkArtController>(true);
            // Work FX are optional: without the local's PlayerGridWorkArtController the avatar
            // shows no dig square or weed-cut loop.
            if (gridArt != null)
            {
                if (gridArt.DigSquareFx != null)
                {
                    // Instantiated without a parent, so it stays in world space at the worked
                    // cell; OnDestroy removes it because it is not a child of this avatar.
                    _digSquare = UnityEngine.Object.Instantiate(gridArt.DigSquareFx);
                    _digSquare.name = "AtomicropsOnline_PartnerDigSquare";
                    _digSquare.SetActive(false);
                }

                _weedCutPrefab = gridArt.WeedCutFx;
            }

            // som de passo: o primeiro som do mapa de passos do jogador local
            var localFeet = local.GetComponentInChildren<SoundFootSteps>(true);
            // Only the first sound of the map is used, whatever surface the partner walks on.
            if (localFeet != null && localFeet.SoundsMap != null && localFeet.SoundsMap.Count > 0)
            {
                _footstep = localFeet.SoundsMap[0].Sound_;
            }
        }

        // ==== trabalho no chão espelhado: dispara o mesmo par de FX que o local
        // (buraco de fazer campo / corte de erva) na célula ====
        private PlayerGridWorkType _work;
        private GameObject _digSquare;
        private GameObject _weedCutPrefab;
        private FxComp _weedCut;
        private Int2 _workCoord;

        /// <summary>
        /// Applies the partner's grid work. Same type on the same cell, or None repeated, returns
        /// at once. Hoe at (3,4) followed by Hoe at (3,5) only moves the FX, while Hoe followed by
        /// None also rebuilds the arms, because only a type change affects tool and gun visibility.
        /// </summary>
        public void SetWork(byte workType, Int2 coord)
        {
            var next = (PlayerGridWorkType)workType;
            if (next == _work && (next == PlayerGridWorkType.None || coord == _workCoord)) return;
            bool became = next != _work;
            _work = next;
            _workCoord = coord;
            _isWorking = next != PlayerGridWorkType.None;
            UpdateWorkFx();

            if (!became) return;

            ApplyArmState();
            ApplyBackArm();
        }

        private void UpdateWorkFx()
        {
            // Cells are placed by their bottom-left corner in world space, the same conversion
            // used for both the dig square and the weed-cut loop.
            Vector2 at = GridCollectionUtils.GridCoordToWorldCoord(_workCoord, GridCollectionUtils.Pivot.BottomLeft);
            bool cutting = _work == PlayerGridWorkType.WeedCut;

            if (_digSquare != null)
            {
                // The dig square shows for any active work except weed cutting, and only while
                // this component is active, so a disabled avatar leaves none behind.
                bool show = _isWorking && !cutting && isActiveAndEnabled;
                if (show)
                {
                    _digSquare.transform.position = at;
                }

                if (_digSquare.activeSelf != show)
                {
                    _digSquare.SetActive(show);
                }
            }
            // The weed-cut loop is stopped and dropped as soon as work stops or changes to another
            // type.
            if (_weedCut != null && (!cutting || !_isWorking))
            {
                _weedCut.Stop();
                _weedCut = null;
            }

            // A cut that goes on at another cell takes the loop along.
            if (_weedCut != null) _weedCut.transform.position = at;

            // A new loop starts only when cutting, none is running, the prefab exists and the
            // avatar is active. A failure is logged once and retried on the next call.
            if (cutting && _isWorking && _weedCut == null && _weedCutPrefab != null && isActiveAndEnabled)
            {
                try { _weedCut = Fx.PlayForever(_weedCutPrefab, at); }
                catch (Exception ex) { Plugin.LogOnce("remote-weedfx", "[RemotePlayer] Corte de erva do parceiro falhou: " + ex.Message); }
            }
        }

        // a ferramenta só aparece enquanto trabalha; a arma volta por um segundo depois de
        // cada tiro.
        private void ApplyArmState()
        {
            // Working hides the gun except within one second of a shot. Working and shot 0.4 s ago
            // gives true; 1.2 s ago gives false, and Update calls this again when the window
            // closes.
            bool showGun = !_isWorking || Time.time - _lastShotTime < 1f;
            bool tool = _isWorking;
            // The gator work type uses its own arm object instead of the regular tool objects.
            bool gator = _isWorking && _work == PlayerGridWorkType.Gator;
            _armShowsGun = showGun;

            foreach (var go in _arm.GunObjects)
            {
                if (go != null && go.activeSelf != showGun)
                {
                    go.SetActive(showGun);
                }
            }

            foreach (var r in _arm.GunRenderers)
            {
                if (r != null)
                {
                    r.enabled = showGun;
                }
            }
            // Tools show only while working, and not during gator work.
            foreach (var go in _arm.ToolObjects)
            {
                if (go != null && go.activeSelf != (tool && !gator))
                {
                    go.SetActive(tool && !gator);
                }
            }
            foreach (var r in _arm.ToolRenderers)
            {
                if (r != null)
                {
                    r.enabled = tool && !gator;
                }
            }

            // After the tool loop, which turns every tool on: the hoe shows for every work type
            // except mining and the gator, the pickaxe only for mining.
            if (_swappable != null && _isWorking)
            {
                // Hoe and pickaxe share the tool arm, so after the loops above one of the two
                // sprites is switched off: mining shows the pickaxe, other work shows the hoe,
                // gator shows neither.
                bool pickaxe = _work == PlayerGridWorkType.Mine;
                if (_swappable.HoeSpriteRenderer != null)
                {
                    _swappable.HoeSpriteRenderer.enabled = !pickaxe && !gator;
                }

                if (_swappable.PickaxeSpriteRenderer != null)
                {
                    _swappable.PickaxeSpriteRenderer.enabled = pickaxe;
                }
            }

            // The gator object follows gator work alone, whether or not other tools show.
            if (_arm.Gator != null && _arm.Gator.activeSelf != gator)
            {
                _arm.Gator.SetActive(gator);
            }
        }

        // ==== regar espelhado: o jato usa o prefab do AutoWaterer do local e termina no
        // WaterStreamEndAttachment da célula da plantação ====
        private bool _watering;
        private Int2 _waterCoord;
        private WaterStreamEndAttachment _waterTarget;
        private WaterStream _stream;

        /// <summary>
        /// Mirrors the partner's watering at a crop cell. Watering the same cell again, or stopping
        /// twice, returns early. Any change swaps the back arm and tears down the old stream; a new
        /// one is made only when the stream prefab, the can muzzle and a WaterStreamEndAttachment
        /// at the cell all exist.
        /// </summary>
        public void SetWatering(bool watering, Int2 coord)
        {
            if (watering == _watering && (!watering || coord == _waterCoord))
            {
                return;
            }

            _watering = watering;
            _waterCoord = coord;
            ApplyBackArm();
            StopStream();
            if (!watering || _backArm.StreamPrefab == null || _swappable == null || _swappable.WaterCanMuzzle == null)
            {
                return;
            }

            var crops = SingletonSceneScope<CropsController>.I;
            // Looks up the crop view at the cell; with no crop there is no end attachment, so the
            // can shows without a stream.
            var view = crops != null && crops.GetCropView() != null ? crops.GetCropView().GetAt(coord) : null;
            _waterTarget = view != null ? view.GetComponent<WaterStreamEndAttachment>() : null;
            if (_waterTarget == null)
            {
                return;
            }

            try
            {
                // The can is aimed before the stream spawns so its muzzle already points at the
                // cell when SetTarget links the two.
                AimWatercan();
                // The stream comes from the shared SimplePool and is returned through Kill in
                // StopStream.
                var go = SimplePool.Spawn(_backArm.StreamPrefab, Vector3.zero, Quaternion.identity);
                _stream = go.GetComponent<WaterStream>();
                if (_stream != null)
                {
                    _stream.SetTarget(_waterTarget, _swappable.WaterCanMuzzle);
                }
            }
            catch (Exception ex)
            {
                // On failure the half-built stream is torn down; the next watering change tries
                // again.
                Plugin.LogOnce("remote-water", "[RemotePlayer] Jato de água do parceiro falhou: " + ex.Message);
                StopStream();
            }
        }

        private void StopStream()
        {
            // The target is cleared first so Update stops aiming the can even when no stream
            // exists.
            _waterTarget = null;
            if (_stream == null)
            {
                return;
            }

            // Kill is the normal shutdown; if it throws, the pooled object is despawned directly
            // so it does not stay alive.
            try { _stream.Kill(); }
            catch (Exception)
            {
                if (_stream != null)
                {
                    SimplePool.Despawn(_stream.gameObject, false);
                }
            }

            _stream = null;
        }

        private void ApplyBackArm()
        {
            // Writes only on change, to avoid needless SetActive and enabled calls each time the
            // state is reapplied.
            void Toggle(List<GameObject> objs, List<SpriteRenderer> srs, bool on)
            {
                foreach (var go in objs)
                {
                    if (go != null && go.activeSelf != on)
                    {
                        go.SetActive(on);
                    }
                }

                foreach (var r in srs)
                {
                    if (r != null && r.enabled != on)
                    {
                        r.enabled = on;
                    }
                }
            }

            // Exactly one group is chosen: the watering can while watering, else the pistol pose
            // when working or holding a short-aim gun, else the rifle. All unwanted groups are
            // turned off before the wanted one turns on, so an object listed in two groups ends up
            // visible. Working with a rifle gun gives pistol.
            bool watering = _watering;
            bool pistol = !watering && (_isWorking || _backArm.HoldsPistol);
            bool rifle = !watering && !pistol;
            if (!watering)
            {
                Toggle(_backArm.CanObjects, _backArm.CanRenderers, false);
            }

            if (!rifle)
            {
                Toggle(_backArm.RifleObjects, _backArm.RifleRenderers, false);
            }

            if (!pistol)
            {
                Toggle(_backArm.PixelObjects, _backArm.PixelRenderers, false);
            }

            if (watering)
            {
                Toggle(_backArm.CanObjects, _backArm.CanRenderers, true);
            }

            if (rifle)
            {
                Toggle(_backArm.RifleObjects, _backArm.RifleRenderers, true);
            }

            if (pistol)
            {
                Toggle(_backArm.PixelObjects, _backArm.PixelRenderers, true);
            }
        }

        // contraparte do WatercanRotator, que não roda no boneco: sem isto o regador
        // do parceiro ficava travado na horizontal.
        // Mira o alvo da grade: olha no sentido da célula (scale.y vira).
        private void AimWatercan()
        {
            // Nothing to do without a rotator in the avatar or a current water target.
            var rotator = _backArm.Rotator;
            if (rotator == null || _waterTarget == null)
            {
                return;
            }

            // Aims from the center anchor when it exists, since the can is held at body height
            // rather than at the feet.
            Vector3 from = CenterTransform != null ? CenterTransform.position : transform.position;
            Vector2 dir = (Vector2)(_waterTarget.transform.position - from).normalized;
            // Guards against a target at the same point, where normalising gives a zero vector.
            if (dir.sqrMagnitude < 0.0001f)
            {
                return;
            }
            // x scale keeps the sign of the negate object's x scale; y flips to -1 when the cell
            // lies to the left so the can is not drawn upside down. Direction (-1, 0) gives a dot
            // of -1 and scale (neg, -1, 1).
            float neg = _backArm.RotatorNegate != null ? _backArm.RotatorNegate.localScale.x : 1f;
            rotator.localScale = Vector2.Dot(dir, Vector2.right) > 0f
                ? new Vector3(neg, 1f, 1f) : new Vector3(neg, -1f, 1f);
            rotator.rotation = MathUtils.RotationAlongVector2(dir, 0f);
        }

        /// <summary>
        /// The arrow root lives outside this hierarchy, so it is hidden explicitly. Watering, beams
        /// and work are reset so no stream, beam, dig square or weed-cut loop stays in the world
        /// while the avatar is off.
        /// </summary>
        private void OnDisable()
        {
            if (_arrowRoot != null)
            {
                _arrowRoot.SetActive(false);
            }

            StopStream();
            _watering = false;
            ApplyBackArm();
            ClearBeams();
            _work = PlayerGridWorkType.None;
            _isWorking = false;
            UpdateWorkFx();
        }

        /// <summary>
        /// The dig square and arrow root are separate root objects and would outlive the avatar if
        /// not destroyed here.
        /// </summary>
        private void OnDestroy()
        {
            if (_digSquare != null)
            {
                UnityEngine.Object.Destroy(_digSquare);
            }

            if (_arrowRoot != null)
            {
                UnityEngine.Object.Destroy(_arrowRoot);
            }
        }

        // PlayerDef do personagem do parceiro usada para montar o avatar
        private PlayerDef _partnerDef;

        // ==== arma do parceiro: o GunPrefab da PlayerGunDef clonado dentro do GunRotGrp do
        // boneco (só componentes visuais), escondendo as cópias das armas do local ====
        private GameObject _partnerGun;
        /// <summary>
        /// Prefab name of the partner's gun, used by Update and LogVisibleParts to find the same
        /// gun on the local player.
        /// </summary>
        private string _partnerGunDefPrefab;
        /// <summary>
        /// Next unscaled time at which Update copies the local gun's pose onto the partner's gun.
        /// </summary>
        private float _nextGunMatch;

        /// <summary>
        /// Zero means no partner gun has been applied yet.
        /// </summary>
        private int _gunDefId;
        /// <summary>
        /// Ignores a repeated id and avatars without a gun rotation group; id 0 or a def without a
        /// prefab leaves the current gun in place. The id is stored before the try, so a failed
        /// build is not retried for the same id.
        /// </summary>
        public void SetGun(int defId)
        {
            if (defId == _gunDefId || _gunRotGrp == null) return;
            var def = defId != 0 ? SoDb2Utils.GetItem<PlayerGunDef>(defId) : null;
            if (def == null || def.GunPrefab == null) return;
            _gunDefId = defId;
            try
            {
                // The previous partner gun is destroyed and the copies of the local's guns hidden
                // before the new clone is added, so only one gun shows.
                if (_partnerGun != null) UnityEngine.Object.Destroy(_partnerGun);
                foreach (var c in _copiedGuns) if (c != null) c.SetActive(false);

                Transform prefabTr = def.GunPrefab.transform;
                var gunArt = def.GunPrefab.GetComponentInChildren<GunStandardArtController>(true);
                string muzzlePath = gunArt != null && gunArt.Muzzle != null && gunArt.Muzzle.IsChildOf(prefabTr)
                    ? RelativePath(prefabTr, gunArt.Muzzle) : null;

                // Parented to the avatar's GunRotGrp at zero local position, so it turns with the
                // aim like the real gun.
                _partnerGun = CloneStripped(def.GunPrefab, null, VisualComponents, _gunRotGrp);
                _partnerGun.name = "PartnerGun_" + def.name;
                _partnerGunDefPrefab = def.GunPrefab.name;

                // pose real da mesma arma no local, se ele a tiver; senão esconde os
                // sprites de upgrade
                var live = FindLocalGun(def.GunPrefab.name);
                // When the local player owns the same gun, its live child states are copied,
                // including upgrade parts it shows. Otherwise any sprite whose name contains
                // "Upgrade" is hidden.
                if (live != null) MatchActiveState(_partnerGun.transform, live);
                else foreach (var sr in _partnerGun.GetComponentsInChildren<SpriteRenderer>(true))
                        if (sr.sprite != null && sr.sprite.name.IndexOf("Upgrade", StringComparison.OrdinalIgnoreCase) >= 0)
                            sr.enabled = false;
                // The muzzle path is read from the prefab and looked up in the clone; an empty
                // path means the gun root itself.
                _muzzle = muzzlePath == null ? null
                    : muzzlePath.Length == 0 ? _partnerGun.transform : _partnerGun.transform.Find(muzzlePath);
                // Keeps the earlier flash prefabs when the new gun has no
                // GunStandardArtController.
                _flashPrefabs = gunArt != null ? gunArt.MuzzleFlash : _flashPrefabs;
                _arm.GunObjects.Add(_partnerGun);

                // mira curta (pistola) usa o braço de trás animado; as demais, o de rifle
                _backArm.HoldsPistol = def.ArmsHoldingType == PlayerGunDef.HoldingType.ShortAim;
                // Flame and beam are built after _partnerGun exists, because both look up their
                // muzzles inside it.
                BuildFlame(def);
                BuildBeam(def);
                // Renderers are collected again so the new gun sprites take part in tinting.
                _renderers = GetComponentsInChildren<SpriteRenderer>(true);
                ApplyArmState();
                ApplyBackArm();
                Plugin.Log.LogInfo($"[RemotePlayer] Arma do parceiro: {def.name} ({def.ArmsHoldingType}).");
            }
            catch (Exception ex)
            {
                Plugin.LogOnce("remote-gun", "[RemotePlayer] Falha montando a arma do parceiro: " + ex.Message);
            }
        }

        private bool _firing;
        /// <summary>
        /// Only stores the flag; UpdateFlame and UpdateBeam read it every frame.
        /// </summary>
        public void SetFiring(bool firing)
        {
            _firing = firing;
        }

        /// <summary>
        /// Searches only direct children of the local player's GunGrp, matching the prefab name
        /// with or without the "(Clone)" suffix Unity adds to instances.
        /// </summary>
        private static Transform FindLocalGun(string prefabName)
        {
            var gunCtrl = SingletonSceneScope<PlayerComp>.I?.GetComponentInChildren<PlayerGunController>(true);
            if (gunCtrl == null || gunCtrl.GunGrp == null) return null;
            foreach (Transform t in gunCtrl.GunGrp)
                if (t.name == prefabName + "(Clone)" || t.name == prefabName) return t;
            return null;
        }

        /// <summary>
        /// Walks the clone's children recursively and pairs each with the same-named child of the
        /// live object. It copies active state, local position and renderer enabled state. Sprites
        /// are cleared when the live one has none, and colour is copied only when the live sprite
        /// is almost fully transparent (alpha below 0.01), so tinting set elsewhere is otherwise
        /// left alone.
        /// </summary>
        private static void MatchActiveState(Transform clone, Transform live)
        {
            foreach (Transform ct in clone)
            {
                Transform lt = live.Find(ct.name);
                if (lt == null) continue;
                if (ct.gameObject.activeSelf != lt.gameObject.activeSelf)
                    ct.gameObject.SetActive(lt.gameObject.activeSelf);
                ct.localPosition = lt.localPosition;
                var csr = ct.GetComponent<SpriteRenderer>(); var lsr = lt.GetComponent<SpriteRenderer>();
                if (csr != null && lsr != null)
                {
                    csr.enabled = lsr.enabled;
                    if (lsr.sprite == null) csr.sprite = null;
                    if (lsr.color.a < 0.01f) csr.color = lsr.color;
                }
                MatchActiveState(ct, lt);
            }
        }

        /// <summary>
        /// null path gives null, the empty path gives the root, anything else goes through
        /// Transform.Find.
        /// </summary>
        private static Transform FindIn(Transform root, string path)
        {
            if (path == null)
            {
                return null;
            }

            return path.Length == 0 ? root : root.Find(path);
        }

        /// <summary>
        /// Walks from t up through its parents until root, putting names in front. With root R and
        /// t at R/Body/Arm the result is "Body/Arm", and t equal to root gives "". Callers check
        /// IsChildOf first, because otherwise the walk runs to the scene root.
        /// </summary>
        private static string RelativePath(Transform root, Transform t)
        {
            var names = new List<string>();
            for (Transform cur = t; cur != null && cur != root; cur = cur.parent)
            {
                names.Insert(0, cur.name);
            }

            return string.Join("/", names.ToArray());
        }

        // ==== lança-chamas: o UnparentAndConstrain do FlameThrower clonado só com as
        // partículas; sai a ColPart, fica a ArtPart ====
        private GameObject _flame;
        private ParticleSystem _flamePart;
        private float _flameRate;
        private Transform _flameMuzzle;

        /// <summary>
        /// Any previous flame is destroyed first, so changing guns never leaves two flames. Guns
        /// without a FlameThrower, or whose art particle is not under the UnparentAndConstrain
        /// group, get no flame.
        /// </summary>
        private void BuildFlame(PlayerGunDef def)
        {
            if (_flame != null)
            {
                UnityEngine.Object.Destroy(_flame);
            }

            _flame = null; _flamePart = null; _flameMuzzle = null;

            var flame = def.GunPrefab.GetComponentInChildren<FlameThrower>(true);
            if (flame == null || flame.UnparentAndConstrain == null || flame.ArtPart == null)
            {
                return;
            }
            var grp = flame.UnparentAndConstrain.transform;
            string artPath = flame.ArtPart.transform.IsChildOf(grp) ? RelativePath(grp, flame.ArtPart.transform) : null;
            string colPath = flame.ColPart != null && flame.ColPart.transform.IsChildOf(grp)
                ? RelativePath(grp, flame.ColPart.transform) : null;
            if (artPath == null)
            {
                return;
            }

            // Cloned under the avatar root instead of the gun; UpdateFlame sets its position and
            // rotation every frame.
            _flame = CloneStripped(flame.UnparentAndConstrain, null, FlameComponents, transform);

            _flame.name = "PartnerFlame";
            // The collision part is removed so the mirrored flame only shows particles.
            if (!string.IsNullOrEmpty(colPath))
            {
                var col = _flame.transform.Find(colPath);
                if (col != null)
                {
                    UnityEngine.Object.Destroy(col.gameObject);
                }
            }

            var artTr = artPath.Length == 0 ? _flame.transform : _flame.transform.Find(artPath);
            _flamePart = artTr != null ? artTr.GetComponent<ParticleSystem>() : null;
            // The prefab's constant emission rate is what UpdateFlame restores while firing;
            // otherwise it sets the rate to 0.
            _flameRate = flame.ArtPart.emission.rateOverTime.constant;
            // emissor preso na Muzzle da arma clonada do parceiro (mesmo caminho relativo)
            if (flame.Muzzle != null && flame.Muzzle.IsChildOf(def.GunPrefab.transform) && _partnerGun != null)
            {
                // The same relative path as on the prefab, so the emitter follows the muzzle of
                // the cloned gun.
                string mp = RelativePath(def.GunPrefab.transform, flame.Muzzle);

                _flameMuzzle = mp.Length == 0 ? _partnerGun.transform : _partnerGun.transform.Find(mp);
            }
            // Run once at once so the flame starts in place and with the right emission.
            UpdateFlame();
        }

        /// <summary>
        /// Clears the old beams and every beam setting first, so a gun without a BeamGun leaves
        /// _beamPrefab null and Update skips UpdateBeam.
        /// </summary>
        private void BuildBeam(PlayerGunDef def)
        {
            ClearBeams(); _beamPrefab = null; _beamMuzzle = null; _beamFlash = null;
            var beam = def.GunPrefab.GetComponentInChildren<BeamGun>(true);
            if (beam == null || beam.BeamPrefab == null)
            {
                return;
            }

            _beamPrefab = beam.BeamPrefab;
            Transform prefabTr = def.GunPrefab.transform;
            if (_partnerGun != null)
            {
                if (beam.Muzzle != null && beam.Muzzle.IsChildOf(prefabTr))
                {
                    string path = RelativePath(prefabTr, beam.Muzzle);
                    _beamMuzzle = path.Length == 0 ? _partnerGun.transform : _partnerGun.transform.Find(path);
                }
                if (beam.MuzzleFlash != null && beam.MuzzleFlash.transform.IsChildOf(prefabTr))
                {
                    var f = _partnerGun.transform.Find(RelativePath(prefabTr, beam.MuzzleFlash.transform));
                    _beamFlash = f != null ? f.gameObject : null;
                }
            }
            // Attr1 2.4 rounds to 2 and gives 3 beams; a negative Attr1 clamps to 0 and gives 1
            // beam. Without a GunDef the earlier range and count stay.
            if (def.GunDef != null) { _beamRange = def.GunDef.ProjectileData.Range.x; _beamCount = 1 + Mathf.Max(0, Mathf.RoundToInt(def.GunDef.Attr1)); }
        }

        private void ClearBeams()
        {
            // Destroys the beam instances and hides the beam flash; called when firing stops, on
            // disable, on a gun change and on failure.
            foreach (var b in _beams) if (b != null) UnityEngine.Object.Destroy(b.gameObject);
            _beams.Clear();

            if (_beamFlash != null)
            {
                _beamFlash.SetActive(false);
            }
        }
        /// <summary>
        /// Beams exist only while firing, not downed and active. Otherwise existing beams and the
        /// flash are cleared, and only when there is something to clear.
        /// </summary>
        private void UpdateBeam()
        {
            if (!_firing || _downed || !isActiveAndEnabled)
            {
                if (_beams.Count > 0 || _beamFlash != null && _beamFlash.activeSelf)
                {
                    ClearBeams();
                }

                return;
            }
            try
            {
                // Tops up the beam list to _beamCount. A prefab without a Beam component stops the
                // loop after destroying the stray object.
                while (_beams.Count < _beamCount)
                {
                    var go = UnityEngine.Object.Instantiate(_beamPrefab, transform.position, Quaternion.identity);
                    var beam = go.GetComponent<Beam>();
                    if (beam == null)
                    {
                        UnityEngine.Object.Destroy(go);
                        break;
                    }
                    // The damager is destroyed so these beams deal no damage on this machine.
                    if (beam.Damager != null) { UnityEngine.Object.Destroy(beam.Damager); beam.Damager = null; } // dano local zero
                    beam.SetGun(null); _beams.Add(beam);

                    // raios espalhados de 30 em 30 graus em volta da mira
                    int total = _beamCount, half = total / 2; float off = total % 2 == 0 ? 0.5f : 0f;
                    // Beams fan out 30° apart around the aim. With 3 beams half is 1 and off is 0,
                    // giving -30°, 0° and 30°. With 2 beams half is 1 and off is 0.5, giving -15°
                    // and 15°.
                    beam.Rig.Angle = 30f * (_beams.Count - 1 - half + off);
                    beam.Rig.SetDirection(_targetAim); beam.Rig.Init(false);
                }

                // Origin order: beam muzzle, then the general gun muzzle, then the gun rotation
                // group.
                Transform origin = _beamMuzzle != null ? _beamMuzzle
                    : _muzzle != null ? _muzzle
                    : _gunRotGrp;
                foreach (var b in _beams)
                {
                    if (b == null)
                    {
                        continue;
                    }

                    b.Rig.MaxBeamLength = _beamRange;
                    if (origin != null)
                    {
                        b.transform.position = origin.position;
                    }

                    // Each beam's fixed angle is applied by rotating the aim about Z, so the fan
                    // turns with the aim.
                    b.Rig.SetDirection(b.Rig.Angle != 0 ? (Vector2)(Quaternion.Euler(0f, 0f, b.Rig.Angle) * (Vector3)_targetAim) : _targetAim);
                }
                if (_beamFlash != null && !_beamFlash.activeSelf)
                {
                    _beamFlash.SetActive(true);
                }
            }
            catch (Exception ex) { Plugin.LogOnce("remote-beam", "[RemotePlayer] Raio do parceiro falhou: " + ex.Message); _beamPrefab = null; ClearBeams(); }
        }

        // ==== chama: posição na boca da arma, rotação pela mira, emissão ligada por SetFiring ====
        private void UpdateFlame()
        {
            // Nothing to update when the current gun has no flame.
            if (_flamePart == null)
            {
                return;
            }

            Transform origin = _flameMuzzle != null ? _flameMuzzle
                : _muzzle != null ? _muzzle
                : _gunRotGrp;
            if (origin != null)
            {
                _flame.transform.position = origin.position;
            }

            // Aims shorter than 0.1 are ignored so the flame keeps its last direction.
            if (_targetAim.sqrMagnitude > 0.01f)
            {
                _flame.transform.rotation = MathUtils.RotationAlongVector2Smooth(_targetAim, 0f);
            }

            var emission = _flamePart.emission;
            // Emission drops to 0 when not firing or downed; particles already emitted finish on
            // their own.
            emission.rateOverTime = _firing && !_downed ? _flameRate : 0f;
        }

        // clarões de disparo da arma em uso
        private GameObject[] _flashPrefabs;
        private Transform _muzzle; // boca da arma no boneco
        private float _nextFlash;
        /// <summary>
        /// At most one volley every 0.05 s (20 per second). The muzzle must exist and be visible.
        /// Flashes are flipped on y when aiming left and stay attached to the muzzle through a
        /// PointConstraint until they are disabled.
        /// </summary>
        private void PlayMuzzleFlash(Vector2 aimDir)
        {
            if (_flashPrefabs == null || _muzzle == null || !_muzzle.gameObject.activeInHierarchy)
            {
                return;
            }

            if (Time.time < _nextFlash)
            {
                return;
            }

            _nextFlash = Time.time + 0.05f;
            Vector3 scale = Vector2.Dot(Vector2.right, aimDir) < 0f ? new Vector3(1f, -1f, 1f) : Vector3.one;
            foreach (var prefab in _flashPrefabs)
            {
                if (prefab == null)
                {
                    continue;
                }

                var go = SimplePool.Spawn(prefab, _muzzle.position, MathUtils.RotationAlongVector2(aimDir, 0f));
                go.transform.localScale = scale;
                go.GetOrAddComponent<PointConstraint>().SetParentTillDisable(_muzzle);
            }
        }

        // caminhos das partes animadas do prefab (animators, puppets e pernas do ArtController)
        private static List<string> CollectAnimatedPaths(PlayerArtSwappable template)
        {
            // Prefers the ArtController's animator and puppet lists plus its legs. Only when those
            // give no paths does it fall back to every IPuppet under the template. Components
            // outside the template are ignored.
            var paths = new List<string>();
            var art = template.ArtController != null
                ? template.ArtController : template.GetComponent<PlayerArtController>();
            var root = template.transform;

            void RecordComponent(Component c)
            {
                if (c == null || !c.transform.IsChildOf(root))
                {
                    return;
                }

                paths.Add(RelativePath(root, c.transform));
            }
            if (art != null)
            {
                if (art.AnimatorsStandardTags != null)
                {
                    foreach (var a in art.AnimatorsStandardTags)
                    {
                        RecordComponent(a);
                    }
                }
                if (art.PuppetsStandardTags != null)
                {
                    foreach (var p in art.PuppetsStandardTags)
                    {
                        RecordComponent(p);
                    }
                }
                RecordComponent(art.Legs);
            }
            if (paths.Count == 0)
            {
                // personagem sem listas no ArtController: cai para a varredura por interfaces.
                foreach (var mb in template.GetComponentsInChildren<MonoBehaviour>(true))
                {
                    if (mb is IPuppet)
                    {
                        RecordComponent(mb);
                    }
                }
            }

            return paths;
        }

        /// <summary>
        /// Diagnostic coroutine started by SetSkin: after a second it logs visible avatar parts,
        /// key positions, visible local parts and the local gun sprites, for comparing the two
        /// rigs.
        /// </summary>
        private IEnumerator LogVisibleParts(string who)
        {
            yield return new WaitForSeconds(1f); // deixa o animator armar uma pose

            if (_swappable == null)
            {
                yield break;
            }

            // A part counts as visible when its renderer is enabled, has a sprite and alpha above
            // 0.01; each entry shows name, sprite, sorting layer and order, and world z.
            var ownVisible = _swappable.GetComponentsInChildren<SpriteRenderer>(false).Where(r => r.enabled && r.sprite != null && r.color.a > 0.01f).Select(r => $"{r.name}({r.sprite.name} {r.sortingLayerName}:{r.sortingOrder} z{r.transform.position.z:0.0})").ToArray();
            Plugin.Log.LogInfo($"[RemotePlayer] Avatar {who}: {ownVisible.Length} partes visíveis: {string.Join(", ", ownVisible)}");
            Plugin.Log.LogInfo($"[RemotePlayer] Posições: raiz {transform.position}, alvo {_targetPos}, " + $"boneco {_swappable.transform.position}, cabeça {(HeadTransform != null ? HeadTransform.position.ToString() : "-")}, " + $"peito {(_swappable.ChestSprite != null ? _swappable.ChestSprite.transform.position.ToString() : "-")}, " + $"local {SingletonSceneScope<PlayerComp>.I?.transform.position}");

            var localSwappable = SingletonSceneScope<PlayerComp>.I?.GetComponentInChildren<PlayerArtSwappable>();
            if (localSwappable == null)
            {
                yield break;
            }

            var localVisible = localSwappable.GetComponentsInChildren<SpriteRenderer>(false).Where(r => r.enabled && r.sprite != null && r.color.a > 0.01f).Select(r => $"{r.name}({r.sprite.name} {r.sortingLayerName}:{r.sortingOrder} z{r.transform.position.z:0.0})").ToArray();
            Plugin.Log.LogInfo($"[RemotePlayer] Jogador local: {localVisible.Length} partes visíveis: {string.Join(", ", localVisible)}");
            var gunDbg = localSwappable.GetComponentsInChildren<SpriteRenderer>(true)
                .Where(r => r.name.StartsWith("GunSprite"))
                .Select(r => $"{r.name}[{(r.gameObject.activeInHierarchy ? "on" : "off")},{(r.enabled ? "en" : "dis")},{(r.sprite != null ? r.sprite.name : "null")},a{r.color.a:0.0},{r.transform.parent.name}]")
                .ToArray();
            Plugin.Log.LogInfo($"[RemotePlayer] Armas locais: {string.Join(" ", gunDbg)} | arma do avatar: {(_partnerGun != null ? _partnerGun.name : "-")}, local achada: {_partnerGunDefPrefab != null && FindLocalGun(_partnerGunDefPrefab) != null}");
        }

        // âncoras Head/Feet/Center no avatar, no mesmo offset que as do jogador local
        private Transform MakeAnchor(string name, Transform localRoot, Transform source)
        {
            // A missing source anchor puts the anchor at the avatar root.
            var a = new GameObject(name).transform;
            a.SetParent(transform, false);
            a.localPosition = source != null ? localRoot.InverseTransformPoint(source.position) : Vector3.zero;
            return a;
        }

        // cópia do prefab contendo só os componentes da lista; o resto fica de fora.
        // Instancia inativa e despida ANTES do primeiro Awake.
        private GameObject CloneStripped(GameObject source, Transform localRoot, HashSet<string> keep,
            Transform parent = null, Transform placeLike = null)
        {
            // The stash is inactive, so the clone instantiated under it stays inactive in the
            // hierarchy and none of its components wake before the unwanted ones are destroyed.
            var stash = new GameObject("AtomicropsOnline_Strip");
            stash.SetActive(false);
            try
            {
                var clone = UnityEngine.Object.Instantiate(source, stash.transform);
                // Up to four passes: a component that another still needs fails to destroy, and a
                // later pass removes it once its dependent is gone. A pass that destroys nothing
                // ends the loop early.
                for (int pass = 0; pass < 4; pass++)
                {
                    bool any = false;

                    foreach (var c in clone.GetComponentsInChildren<Component>(true))
                    {
                        if (c == null || keep.Contains(c.GetType().Name))
                        {
                            continue;
                        }

                        try { UnityEngine.Object.DestroyImmediate(c); any = true; }
                        catch (Exception) { /* componente com dependente: sai em outra passada */ }
                    }

                    if (!any)
                    {
                        break;
                    }
                }
                // With a parent the clone sits at its origin. Without one it goes under this
                // avatar at the offset the source (or placeLike) has from localRoot, so localRoot
                // must be given in that case.
                if (parent != null)
                {
                    clone.transform.SetParent(parent, false);
                    clone.transform.localPosition = Vector3.zero;
                }
                else
                {
                    clone.transform.SetParent(transform, false);
                    clone.transform.localPosition = localRoot.InverseTransformPoint(
                        (placeLike != null ? placeLike : source.transform).position);
                }
                clone.transform.localRotation = Quaternion.identity;
                // The clone has left the stash by now, so activating it here wakes only the kept
                // components under the new parent. The finally block destroys the stash even when
                // cloning throws.
                clone.SetActive(true);
                return clone;
            }
            finally
            {
                UnityEngine.Object.Destroy(stash);
            }
        }

        /// <summary>
        /// Stores the network state that Update and UpdateFacing read. Aims of length 0.1 or less
        /// are ignored so the avatar keeps facing its last real direction.
        /// </summary>
        public void SetTargetState(Vector2 pos, Vector2 vel, Vector2 aim, bool moving)
        {
            _targetPos = pos;
            _targetVel = vel;
            if (aim.sqrMagnitude > 0.01f)
            {
                _targetAim = aim;
            }

            _isMoving = moving;
            // primeira posição ou salto grande: vai direto, sem cruzar a arena
            if (!_hasTarget || ((Vector2)transform.position - pos).sqrMagnitude > SnapDistance * SnapDistance)
            {
                transform.position = pos;
            }

            _hasTarget = true;
        }

        // caminho de uma partícula espelhada: '#rig/...' dentro do rig, senão relativo à raiz do jogador
        internal static string ParticlePath(Transform playerRoot, Transform rig, Transform t)
        {
            // Paths under the rig start with "#rig" so they can be found in the partner's prefab
            // as well; with rig R and t at R/Fx/Spark the result is "#rig/Fx/Spark". Anything else
            // is relative to the player root.
            if (rig != null && t.IsChildOf(rig))
            {
                return t == rig ? "#rig" : "#rig/" + RelativePath(rig, t);
            }

            return RelativePath(playerRoot, t);
        }

        public void SetParticles(HashSet<string> emitting) { _netParticles = emitting; ApplyParticles(); }

        // materializa os caminhos da lista (e das flags de aura) e liga os emissores;
        // o que para só deixa de emitir
        private void ApplyParticles()
        {
            // Wanted emitters are the union of the network list and the aura flags from
            // SetEnergized.
            var want = new HashSet<string>(_netParticles);
            want.UnionWith(_flagParticles);
            foreach (string p in want)
            {
                // Each path is built once; paths that failed before are not tried again.
                if (_mirrorPs.ContainsKey(p) || _missingPs.Contains(p))
                {
                    continue;
                }

                var made = BuildMirrorParticle(p);
                if (made == null)
                {
                    _missingPs.Add(p);
                    Plugin.LogOnce("ps-missing-" + p, "[RemotePlayer] Partícula do parceiro sem equivalente aqui: " + p);
                }
                else
                {
                    _mirrorPs[p] = made;
                    Plugin.Log.LogInfo("[RemotePlayer] Partícula do parceiro espelhada: " + p);
                }
            }

            foreach (var kv in _mirrorPs)
            {
                var ps = kv.Value;
                if (ps == null)
                {
                    continue;
                }

                // Emitters run only while wanted and not downed. Stop uses StopEmitting so
                // particles already out finish their life instead of vanishing.
                bool emit = want.Contains(kv.Key) && !_downed;
                if (emit && !ps.isEmitting)
                {
                    ps.Play(true);
                }
                else if (!emit && ps.isEmitting)
                {
                    ps.Stop(true, ParticleSystemStopBehavior.StopEmitting);
                }
            }
        }

        // ==== energização: liga os BoostFx do boneco e espelha as partículas de aura do
        // prefab do parceiro (e a da ferramenta, se trabalhando) ====
        private bool _energized;
        private bool _energizedWorking;

        /// <summary>
        /// Repeated calls with the same pair return early. The avatar's own BoostFx toggle with
        /// energized, and the aura particles are rebuilt from the partner prefab's BoostFx and tool
        /// part as "#rig" paths for ApplyParticles.
        /// </summary>
        public void SetEnergized(bool energized, bool working)
        {
            if (energized == _energized && working == _energizedWorking)
            {
                return;
            }

            // Only the rising edge fires the one-off burst below.
            bool rising = energized && !_energized; // borda de subida: dispara a rajada inicial
            _energized = energized;
            _energizedWorking = working;

            var partner = _partnerDef != null && _partnerDef.SwappablePrefab != null
                ? _partnerDef.SwappablePrefab.GetComponent<PlayerArtSwappable>() : null;

            // Without the partner's prefab the avatar's own boost effects still show; only the
            // partner's aura particles are left out.
            if (_swappable == null)
            {
                return;
            }

            var root = partner != null ? partner.transform : null;
            string RigPath(Transform t) => t == root ? "#rig" : "#rig/" + RelativePath(root, t);

            if (_swappable.BoostFx != null)
            {
                // Toggles the avatar's own BoostFx objects directly, whether or not the partner
                // prefab is known.
                foreach (var o in _swappable.BoostFx)
                {
                    if (o != null)
                    {
                        o.SetActive(energized);
                    }
                }
            }

            // partículas das flags: só os emissores que não são filhos de outro emissor do
            // mesmo objeto (o emissor pai já emite os filhos)
            _flagParticles.Clear();
            if (energized && partner != null && partner.BoostFx != null)
            {
                foreach (var o in partner.BoostFx)
                {
                    if (o == null || !o.transform.IsChildOf(root))
                    {
                        continue;
                    }

                    foreach (var p in o.GetComponentsInChildren<ParticleSystem>(true))
                    {
                        // Adds an emitter unless some emitter above it inside the same flag object
                        // already drives it. With flag O, emitter O/A and sub-emitter O/A/B, B
                        // finds A above it inside O and is skipped, while A is added when nothing
                        // above it is an emitter inside O.
                        if (p.transform.parent == null || p.transform.parent.GetComponentInParent<ParticleSystem>() == null
                            || !p.transform.parent.GetComponentInParent<ParticleSystem>().transform.IsChildOf(o.transform))
                        {
                            _flagParticles.Add(RigPath(p.transform));
                        }
                    }
                }
            }
            if (energized && working && partner != null && partner.ToolPart != null
                && partner.ToolPart.transform.IsChildOf(root))
            {
                // The tool's particle is added only while both energized and working.
                _flagParticles.Add(RigPath(partner.ToolPart.transform));
            }
            ApplyParticles();

            // rajada única do ParticleInitBurster na subida
            if (rising && partner != null && partner.ParticleInitBurster != null
                && partner.ParticleInitBurster.transform.IsChildOf(root))
            {
                // The burster clone is cached in _mirrorPs and built on first use; 50 particles
                // with a one-second lifetime are emitted at once.
                string bp = RigPath(partner.ParticleInitBurster.transform);
                if (!_mirrorPs.TryGetValue(bp, out var made) || made == null)
                {
                    made = BuildMirrorParticle(bp);
                    if (made != null)
                    {
                        _mirrorPs[bp] = made;
                    }
                }

                if (made != null)
                {
                    made.Emit(new ParticleSystem.EmitParams { startLifetime = 1f }, 50);
                }
            }
            if (rising)
            {
                Plugin.Log.LogInfo($"[RemotePlayer] Parceiro energizado ({_flagParticles.Count} partículas de aura).");
            }
        }

        // ==== piscar de invencibilidade: alterna a transparência a cada 0.1s ====
        private bool _blinking;
        /// <summary>
        /// Turning blinking off restores full opacity at once; turning it on only sets the flag,
        /// and UpdateBlink does the flashing.
        /// </summary>
        public void SetBlinking(bool blinking)
        {
            if (_blinking == blinking)
            {
                return;
            }

            _blinking = blinking;

            if (!blinking)
            {
                ApplyTint(1f);
            }
        }
        private void UpdateBlink()
        {
            if (!_blinking)
            {
                return;
            }

            // The half-periods of Time.time / 0.1 alternate: at 1.23 s the count is 12 (even) and
            // the avatar is hidden, at 1.31 s it is 13 and shown, so 0.1 s off and 0.1 s on.
            ApplyTint(((int)(Time.time / 0.1f) & 1) == 0 ? 0f : 1f);
        }

        private void ApplyTint(float alpha)
        {
            // The base colour is the same grey used by SetDowned when downed, and the blink alpha
            // multiplies into it: downed and shown gives alpha 0.45.
            var c = _downed ? new Color(0.55f, 0.55f, 0.6f, 0.45f) : Color.white;
            c.a *= alpha;
            foreach (var r in _renderers)
            {
                if (r != null)
                {
                    r.color = c;
                }
            }
        }

        private GameObject _invincibleGfx; // cópia da InvincibilityGraphic do local
        private bool _invincibleTried;

        public void SetInvincible(bool on)
        {
            // clona uma vez só, na primeira vez que liga

            if (on && _invincibleGfx == null && !_invincibleTried)
            {
                // The attempt is recorded before cloning, so a local player without the graphic is
                // not looked up again.
                _invincibleTried = true;
                var localRig = SingletonSceneScope<PlayerComp>.I;
                if (localRig != null && localRig.InvincibilityGraphic != null)
                {
                    var keep = new HashSet<string>(VisualComponents);
                    keep.UnionWith(ParticleComponents);
                    // Keeps visuals and particles, and with no parent sits under the avatar at the
                    // offset the graphic has from the local player.
                    _invincibleGfx = CloneStripped(localRig.InvincibilityGraphic, localRig.transform, keep);

                    _invincibleGfx.name = "PartnerInvincibility";
                }
            }

            if (_invincibleGfx != null && _invincibleGfx.activeSelf != on)
            {
                _invincibleGfx.SetActive(on);
            }
        }

        // ==== partículas espelhadas: '#rig/...' procura no prefab do parceiro (ou no do
        // local) e pendura no swappable do boneco; senão, o mesmo caminho no jogador local ====
        private ParticleSystem BuildMirrorParticle(string path)
        {
            var local = SingletonSceneScope<PlayerComp>.I;
            Transform src = null;
            Transform root = transform;
            Vector3 keepPos = Vector3.zero;
            Quaternion keepRot = Quaternion.identity;
            if (path.StartsWith("#rig"))
            {
                // Strips the "#rig/" prefix (5 characters); "#rig/Body/Aura" gives "Body/Aura",
                // and a bare "#rig" gives "", which FindIn maps to the rig root.
                string inner = path.Length > 5 ? path.Substring(5) : "";
                var partnerSkin = _partnerDef != null ? _partnerDef.SwappablePrefab : null;
                var localSwappable = local != null ? local.GetComponentInChildren<PlayerArtSwappable>(true) : null;
                if (partnerSkin != null)
                {
                    src = FindIn(partnerSkin.transform, inner);
                }

                if (src == null && localSwappable != null)
                {
                    src = FindIn(localSwappable.transform, inner);
                }

                if (src == null || _swappable == null)
                {
                    return null;
                }

                // The parent is found by cutting the last segment: "Body/Aura" hangs under the
                // avatar's "Body", and a single segment hangs directly under the swappable.
                int slash = inner.LastIndexOf('/');
                var rig = slash < 0 ? _swappable.transform : FindIn(_swappable.transform, inner.Substring(0, slash));
                if (rig == null)
                {
                    return null;
                }

                root = rig;
                keepPos = src.localPosition;
                keepRot = src.localRotation;
            }
            else
            {
                if (local == null)
                {
                    return null;
                }

                src = FindIn(local.transform, path);
                if (src == null)
                {
                    return null;
                }

                keepPos = local.transform.InverseTransformPoint(src.position);
                keepRot = Quaternion.Inverse(local.transform.rotation) * src.rotation;
            }
            if (src.GetComponent<ParticleSystem>() == null)
            {
                return null;
            }

            // Placement is overwritten right after cloning so the mirrored emitter keeps the
            // source's local offset and rotation under its new parent.
            var go = CloneStripped(src.gameObject, null, ParticleComponents, root);
            go.name = "PartnerFx_" + src.name;
            go.transform.localPosition = keepPos;
            go.transform.localRotation = keepRot;
            go.SetActive(true);
            var ps = go.GetComponent<ParticleSystem>();
            // Every emitter in the clone is stopped and cleared with playOnAwake off, so it stays
            // silent until ApplyParticles plays it.
            foreach (var p in go.GetComponentsInChildren<ParticleSystem>(true))
            {
                var main = p.main;
                main.playOnAwake = false;
                p.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            }

            return ps;
        }

        public void SetNameTag(string text)
        {
            if (_tag == null)
            {
                // The text meshes are created on the first call whatever the text is; later calls
                // only update the text when it changes.
                var font = Resources.GetBuiltinResource<Font>("Arial.ttf");
                // sorting explícito no topo dos layers — sem isso o TextMesh fica atrás dos sprites
                int labelLayer = SortingLayer.layers.Length > 0 ? SortingLayer.layers[SortingLayer.layers.Length - 1].id : 0;
                TextMesh Make(string n, Color c, Vector3 offset, int order)
                {
                    var o = new GameObject(n);
                    o.transform.SetParent(HeadTransform != null ? HeadTransform : transform, false);
                    // Text sits 0.6 above the head anchor, or 2.1 above the root when there is no
                    // head anchor.
                    o.transform.localPosition = new Vector3(0f, HeadTransform != null ? 0.6f : 2.1f, 0f) + offset;
                    var tm = o.AddComponent<TextMesh>();
                    tm.font = font;
                    tm.fontSize = 48;
                    tm.characterSize = 0.07f;
                    tm.anchor = TextAnchor.MiddleCenter;
                    tm.alignment = TextAlignment.Center;
                    tm.fontStyle = FontStyle.Bold;
                    tm.color = c;
                    var mr = o.GetComponent<MeshRenderer>();
                    mr.sharedMaterial = font.material;
                    mr.sortingLayerID = labelLayer;
                    mr.sortingOrder = order;
                    return tm;
                }
                // The shadow is drawn one order below the text (32000 and 32001) on the last
                // sorting layer, so both stay above the game sprites.
                _tagShadow = Make("NameTagShadow", Color.black, new Vector3(0.05f, -0.05f, 0f), 32000);
                _tag = Make("NameTag", new Color(1f, 0.88f, 0.2f), Vector3.zero, 32001);
            }
            if (text == _tagText)
            {
                return;
            }

            _tagText = text;
            _tag.text = text;
            _tagShadow.text = text;
        }

        // ==== vida espelhada: corações abaixo do nome
        // (vermelho = vida; cinza = o que falta) ====
        public void SetHealth(int now, int max)
        {
            // Needs the name tag first, because the hearts are cloned from it. A max of zero or
            // less is ignored, and so is an unchanged pair.
            if (_tag == null || max <= 0 || (now == _hpNow && max == _hpMax))
            {
                return;
            }

            _hpNow = now; _hpMax = max;
            if (_hp == null)
            {
                // Cloned from the name tag so it shares font and sorting, then placed 0.38 lower
                // at 80% size with rich text for two colours.
                var go = UnityEngine.Object.Instantiate(_tag.gameObject, _tag.transform.parent);
                go.name = "HealthTag";
                go.transform.localPosition = _tag.transform.localPosition + new Vector3(0f, -0.38f, 0f);
                _hp = go.GetComponent<TextMesh>();
                _hp.characterSize *= 0.8f; _hp.richText = true; _hp.color = Color.white;
            }

            // now 5 with max 3 gives three red hearts and no grey; now -1 with max 3 gives three
            // grey.
            int n = Mathf.Clamp(now, 0, max);
            _hp.text = $"<color=#ff4848>{new string('♥', n)}</color><color=#5a5a5a>{new string('♥', max - n)}</color>";
        }

        // ==== montaria do parceiro: as peças do cavalo e as normais do PlayerArtSetupSwap,
        // achadas no boneco pelo caminho relativo ====
        private readonly List<Transform> _horseParts = new List<Transform>();
        private readonly List<Transform> _regularParts = new List<Transform>();
        /// <summary>
        /// Paths from the template's PlayerArtSetupSwap lists are looked up in the avatar; parts
        /// that are missing or lie outside the template are skipped.
        /// </summary>
        private void CollectHorseParts(PlayerArtSwappable src, Transform visual)
        {
            var setup = src.GetComponentInChildren<PlayerArtSetupSwap>(true);
            if (setup == null)
            {
                return;
            }
            void Add(List<Transform> from, List<Transform> to)
            {
                if (from == null)
                {
                    return;
                }

                foreach (var t in from)
                {
                    if (t == null || !t.IsChildOf(src.transform))
                    {
                        continue;
                    }

                    var m = FindIn(visual, RelativePath(src.transform, t));
                    if (m != null)
                    {
                        to.Add(m);
                    }
                }
            }
            Add(setup.HorseSetup, _horseParts);
            Add(setup.RegularSetupToMoveOffScreen, _regularParts);

            // o virador do cavalo segue a posição do avatar
            if (_swappable != null && _swappable.HorseFlipper != null)
            {
                // The horse flipper must read the avatar's position, not the local player's.
                _swappable.HorseFlipper.AgentPosition = transform;
            }

            // Applies the starting state, unmounted: horse parts are pushed to Z 1000 and regular
            // parts stay at Z 0.
            ApplyMount();
        }

        private bool _mounted;
        // ==== montar/desmontar: as peças fora de uso vão para Z 1000 e uma nuvem Poof
        // sai no parceiro ====
        public void SetMounted(bool mounted)
        {
            // Only real changes move the parts and play two Poof clouds, one 0.6 above the root
            // and one at the feet. Errors from the FX are ignored so the mount state is still
            // applied.
            if (_mounted == mounted)
            {
                return;
            }

            _mounted = mounted;
            ApplyMount();
            try
            {
                var db = Fx.Db;
                if (db != null && db.Poof != null)
                {
                    Fx.Play(db.Poof, (Vector2)transform.position + new Vector2(0f, 0.6f));
                    Fx.Play(db.Poof, (Vector2)transform.position);
                }
            }
            catch (Exception) { }
            Plugin.Log.LogInfo($"[RemotePlayer] Parceiro {(mounted ? "montou no cavalo" : "desmontou")} ({_horseParts.Count} peças de cavalo).");
        }

        private void ApplyMount()
        {
            // Sets world z while keeping x and y; parts at Z 1000 are pushed out of view instead
            // of being disabled.
            void SetZ(Transform t, float z)
            {
                if (t == null) return;
                var l = t.position; t.position = new Vector3(l.x, l.y, z);
            }

            foreach (var t in _horseParts)
            {
                SetZ(t, _mounted ? 0f : 1000f);
            }

            foreach (var t in _regularParts)
            {
                SetZ(t, _mounted ? 1000f : 0f);
            }
        }

        // ==== seta de fora da tela: aponta para o parceiro com o nome dele, na borda da
        // tela do lado onde ele está. Câmera: a CullingCamera do jogo, se houver ====
        private GameObject _arrowRoot;
        private TextMesh _arrow;
        private Camera _visibleCam;
        private void UpdateOffscreenArrow()
        {
            if (_visibleCam == null || !_visibleCam.isActiveAndEnabled)
            {
                // The camera is looked up again whenever the cached one is gone or inactive: first
                // a camera named "CullingCamera", then CameraHelper.GetMain, then Camera.main.
                _visibleCam = Camera.allCameras.FirstOrDefault(c => c.name == "CullingCamera")
                    ?? CameraHelper.GetMain() ?? Camera.main;
            }
            var cam = _visibleCam;
            if (cam == null || _tag == null)
            {
                return;
            }

            // Tests a point 0.8 above the root in viewport space, where 0 to 1 on both axes is on
            // screen.
            Vector3 vp = cam.WorldToViewportPoint(transform.position + Vector3.up * 0.8f);
            bool outside = vp.x < 0f || vp.x > 1f || vp.y < 0f || vp.y > 1f;
            if (!outside)
            {
                if (_arrowRoot != null && _arrowRoot.activeSelf)
                {
                    _arrowRoot.SetActive(false);
                }

                return;
            }

            // Built on first use from copies of the name tag, which is why a missing tag returns
            // above: an arrow glyph and a smaller label 0.75 below, plus the face.
            if (_arrowRoot == null)
            {
                _arrowRoot = new GameObject("AtomicropsOnline_PartnerArrow");
                var arrowGo = UnityEngine.Object.Instantiate(_tag.gameObject, _arrowRoot.transform);
                arrowGo.name = "Arrow";
                arrowGo.transform.localPosition = Vector3.zero;
                _arrow = arrowGo.GetComponent<TextMesh>();
                _arrow.text = "▲";
                _arrow.characterSize *= 1.4f;
                var labelGo = UnityEngine.Object.Instantiate(_tag.gameObject, _arrowRoot.transform);
                labelGo.name = "Label";
                labelGo.transform.localPosition = new Vector3(0f, -0.75f, 0f);
                labelGo.GetComponent<TextMesh>().characterSize *= 0.8f;
                BuildArrowFace();
            }

            if (!_arrowRoot.activeSelf)
            {
                _arrowRoot.SetActive(true);
            }

            var label = _arrowRoot.transform.Find("Label")?.GetComponent<TextMesh>();
            if (label != null)
            {
                label.text = _tagText;
            }

            UpdateArrowFace();

            // projeta a direção do centro da tela num quadrado dentro da borda
            var center = new Vector2(0.5f, 0.5f);
            var dir = new Vector2(vp.x, vp.y) - center;
            // Scales the direction from the screen center so its larger axis reaches 0.36.
            // Viewport (1.3, 0.7) gives dir (0.8, 0.2), k 0.45 and pos (0.86, 0.59), inside the
            // right edge.
            float k = 0.36f / Mathf.Max(Mathf.Abs(dir.x), Mathf.Abs(dir.y));
            var pos = center + dir * k;

            // The near clip plane gives the camera a valid depth; z is then zeroed to sit on the
            // 2D plane.
            var world = cam.ViewportToWorldPoint(new Vector3(pos.x, pos.y, cam.nearClipPlane));
            world.z = 0f;
            _arrowRoot.transform.position = world;
            // a seta aponta para fora (do centro da tela até o parceiro)
            var outward = ((Vector2)(transform.position - world)).normalized;
            // The glyph moves 0.75 toward the partner and turns so its upward tip points along
            // that direction: outward (1, 0) gives atan2 0, minus 90°, pointing right.
            _arrow.transform.localPosition = outward * 0.75f;
            _arrow.transform.rotation = Quaternion.Euler(0f, 0f, Mathf.Atan2(outward.y, outward.x) * Mathf.Rad2Deg - 90f);
        }

        // ==== rosto na seta: HeadSprite + EyesSprite + MouthSprite do avatar copiados num
        // grupo de escala fixa, com as posições relativas à cabeça ====
        private readonly List<KeyValuePair<SpriteRenderer, SpriteRenderer>> _faceParts =
            new List<KeyValuePair<SpriteRenderer, SpriteRenderer>>();
        /// <summary>
        /// Copies only the Head, Eyes and Mouth sprites, found by renderer name. Without a
        /// HeadSprite no face is built, and missing eyes or mouth are skipped.
        /// </summary>
        private void BuildArrowFace()
        {
            if (_swappable == null)
            {
                return;
            }

            var all = _swappable.GetComponentsInChildren<SpriteRenderer>(true);
            var head = all.FirstOrDefault(r => r.name == "HeadSprite");
            if (head == null)
            {
                return;
            }

            var group = new GameObject("Face").transform;
            group.SetParent(_arrowRoot.transform, false);
            int layer = _tag.GetComponent<MeshRenderer>().sortingLayerID;
            int order = 31990;
            foreach (string name in new[] { "HeadSprite", "EyesSprite", "MouthSprite" })
            {
                var src = all.FirstOrDefault(r => r.name == name);
                if (src == null)
                {
                    continue;
                }

                var child = new GameObject("Face_" + name);
                child.transform.SetParent(group, false);
                // Offsets are world-space differences from the head taken when the face is built,
                // so later animation of the avatar does not move them.
                child.transform.localPosition = src.transform.position - head.transform.position;

                var sr = child.AddComponent<SpriteRenderer>();
                sr.sortingLayerID = layer;
                sr.sortingOrder = order++;
                _faceParts.Add(new KeyValuePair<SpriteRenderer, SpriteRenderer>(src, sr));
            }
            // Scaled 1.3 inside the arrow group, independent of the avatar's own scale.
            group.localScale = Vector3.one * 1.3f;
        }

        /// <summary>
        /// Copies the current sprite and flip each frame so the face follows the avatar's
        /// animation. x scale takes the sign of the source's world scale so the face points the
        /// same way, and parts without a sprite are hidden.
        /// </summary>
        private void UpdateArrowFace()
        {
            foreach (var kv in _faceParts)
            {
                var src = kv.Key;
                var own = kv.Value;
                if (src == null || own == null)
                {
                    continue;
                }

                own.sprite = src.sprite;
                own.flipX = src.flipX;
                var ss = src.transform.lossyScale;
                own.transform.localScale = new Vector3(Mathf.Sign(ss.x), 1f, 1f);
                own.enabled = src.sprite != null;
            }
        }

        // ==== voo espelhado: liga as asas do boneco, ergue o rigRoot e o cavalo pelo offset
        // de voo e trava a direção na mira (LockMoveDirToLook) ====

        private readonly List<GameObject> _flyParts = new List<GameObject>();
        private Transform _flyRigRoot, _flyHorse;
        private float _flyRigRootY, _flyHorseY, _flyOffset;
        private Puppet _legs;
        private bool _flying;
        /// <summary>
        /// Hashed once for the legs puppet's HasClip and Play.
        /// </summary>
        private static readonly int FlyingClip = Animator.StringToHash("Flying");

        /// <summary>
        /// Shows or hides the wing parts, lifts the rig root and horse rig to the flight offset or
        /// back to their recorded ground height, and locks the move direction to the aim while
        /// flying.
        /// </summary>
        public void SetFlying(bool flying)
        {
            if (_flying == flying)
            {
                return;
            }

            _flying = flying;
            foreach (var go in _flyParts)
            {
                if (go != null)
                {
                    go.SetActive(flying);
                }
            }

            if (_flyRigRoot != null)
            {
                var p = _flyRigRoot.localPosition;
                _flyRigRoot.localPosition = new Vector3(p.x, flying ? _flyOffset : _flyRigRootY, p.z);
            }

            if (_flyHorse != null)
            {
                var p = _flyHorse.localPosition;
                _flyHorse.localPosition = new Vector3(p.x, flying ? _flyOffset : _flyHorseY, p.z);
            }

            if (_directionParts != null)
            {
                _directionParts.LockMoveDirToLook = flying;
            }

            _startedAnim = false; // próximo quadro repete o estado de andar
            Plugin.Log.LogInfo($"[RemotePlayer] Parceiro {(flying ? "voando" : "no chão")} ({_flyParts.Count} partes de asa).");
        }

        // ==== caído: boneco acinzentado e hitbox ignorando dano ====
        public void SetDowned(bool downed)
        {
            // Uses the same grey tint as ApplyTint. While downed the flame, beams, footsteps and
            // particle emitters are also held off by their own checks of _downed.
            if (_downed == downed)
            {
                return;
            }

            _downed = downed;
            var c = downed ? new Color(0.55f, 0.55f, 0.6f, 0.45f) : Color.white;
            foreach (var r in _renderers)
            {
                if (r != null)
                {
                    r.color = c;
                }
            }

            if (_hitbox != null)
            {
                // The hitbox stays in place but ignores damage while the partner is down.
                _hitbox.IgnoreDamage = downed;
            }
        }

        // ==== trocar skin na hora: a mesma receita do PlayerArtController.RefreshSkin
        // (GetXSprite/GetXSpriteAnimClips da PlayerDef) aplicada direto no boneco ====
        private PlayerArtSwappable _swappable;
        private AgentDirectionParts _directionParts;
        private Transform _gunRotGrp; // GunRotGrp do boneco: gira com a mira
        private Transform _lookAt;
        private string _currentCharacter = "";
        /// <summary>
        /// -1 so the first SetSkin call never matches the stored skin.
        /// </summary>
        private int _currentSkin = -1;

        /// <summary>
        /// Applies the PlayerDef's clips and sprites for the skin straight to the avatar's
        /// animators and renderers. Empty names, avatars without a rig, unknown characters and
        /// repeated pairs are ignored. The pair is stored before the try, so a failing skin is not
        /// retried with the same arguments.
        /// </summary>
        public void SetSkin(string characterName, int skinIdx)
        {
            if (string.IsNullOrEmpty(characterName) || _swappable == null)
            {
                return;
            }

            if (_currentCharacter == characterName && _currentSkin == skinIdx)
            {
                return;
            }

            var def = FindPlayerDef(characterName);
            if (def == null)
            {
                Plugin.Log.LogWarning("[RemotePlayer] PlayerDef '" + characterName + "' não encontrado.");
                return;
            }

            _currentCharacter = characterName;
            _currentSkin = skinIdx;
            try
            {
                var s = _swappable;
                if (s.RigRootSpriteAnim != null)
                {
                    // The rig root gets a whole animator controller; the other parts only get new
                    // clips.
                    s.RigRootSpriteAnim.runtimeAnimatorController = def.GetRigRootSpriteAnim(skinIdx);
                }

                if (s.ArmBackSpriteAnim != null)
                {
                    s.ArmBackSpriteAnim.SetClips(def.GetArmBackSpriteAnimClips(skinIdx));
                }

                if (s.HeadSpriteAnim != null)
                {
                    s.HeadSpriteAnim.SetClips(def.GetHeadSpriteAnimClips(skinIdx));
                }

                if (s.ArmGunSpriteAnim != null)
                {
                    s.ArmGunSpriteAnim.SetClips(def.GetArmGunSpriteAnimClips(skinIdx));
                }

                if (s.ArmFrontSpriteAnim != null)
                {
                    s.ArmFrontSpriteAnim.SetClips(def.GetArmFrontSpriteAnimClips(skinIdx));
                }

                if (s.LegsSpriteAnim != null)
                {
                    s.LegsSpriteAnim.SetClips(def.GetLegsSpriteAnimClips(skinIdx));
                }

                if (s.EyeSpriteAnim != null)
                {
                    s.EyeSpriteAnim.SetClips(def.GetEyeSpriteAnimClips(skinIdx));
                }

                if (s.MouthSpriteAnim != null)
                {
                    s.MouthSpriteAnim.SetClips(def.GetMouthSpriteAnimClips(skinIdx));
                }

                if (s.PlayerHorseBackSpriteAnim != null)
                {
                    s.PlayerHorseBackSpriteAnim.SetClips(def.GetPlayerHorseBackSpriteAnimClips(skinIdx));
                }

                if (s.PlayerHorseFrontSpriteAnim != null)
                {
                    s.PlayerHorseFrontSpriteAnim.SetClips(def.GetPlayerHorseFrontSpriteAnimClips(skinIdx));
                }

                if (s.PlayerHorseFrontArmSpriteAnim != null)
                {
                    s.PlayerHorseFrontArmSpriteAnim.SetClips(def.GetPlayerHorseFrontArmSpriteAnimClips(skinIdx));
                }

                if (s.ChestSprite != null)
                {
                    s.ChestSprite.sprite = def.GetChestSprite(skinIdx);
                }

                if (s.ArmSprite != null)
                {
                    s.ArmSprite.sprite = def.GetArmSprite(skinIdx);
                }

                if (s.ForearmSprite != null)
                {
                    s.ForearmSprite.sprite = def.GetForearmSprite(skinIdx);
                }

                if (s.FrontHandRifleSprite != null)
                {
                    s.FrontHandRifleSprite.sprite = def.GetFrontHandRifleSprite(skinIdx);
                }

                if (s.HoeSprite != null)
                {
                    s.HoeSprite.sprite = def.GetHoeSprite(skinIdx);
                }

                if (s.PickaxeSprite != null)
                {
                    s.PickaxeSprite.sprite = def.GetPickaxeSprite(skinIdx);
                }

                if (s.ToolArmGeneric != null)
                {
                    s.ToolArmGeneric.sprite = def.GetToolArmGeneric(skinIdx);
                }

                if (s.AbsSprite != null)
                {
                    s.AbsSprite.sprite = def.GetAbsSprite(skinIdx);
                }

                if (s.WatercanSprite != null)
                {
                    s.WatercanSprite.sprite = def.GetWatercanSprite(skinIdx);
                }

                // olhos: o renderer do FaceArtController do prefab, achado no boneco pelo caminho
                var face = def.SwappablePrefab != null
                    ? def.SwappablePrefab.GetComponent<PlayerArtSwappable>()?.FaceArtController : null;
                // The eye renderer is found by its path in the def's prefab and then by the same
                // path in the avatar, because the clone keeps no FaceArtController.
                if (face != null && face.EyeSpriteRenderer != null
                    && face.EyeSpriteRenderer.transform.IsChildOf(def.SwappablePrefab.transform))
                {
                    var eyeTr = FindIn(s.transform, RelativePath(def.SwappablePrefab.transform, face.EyeSpriteRenderer.transform));
                    var eye = eyeTr != null ? eyeTr.GetComponent<SpriteRenderer>() : null;
                    if (eye != null)
                    {
                        eye.sprite = def.GetEyeMid(skinIdx);
                    }
                }

                // Forces the next UpdatePuppets to replay Run or Idle so the new clips start at
                // once.
                _startedAnim = false;
                StartCoroutine(LogVisibleParts(characterName));
                Plugin.Log.LogInfo($"[RemotePlayer] Skin do parceiro: '{characterName}' (Skin {skinIdx})");
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError("[RemotePlayer] Erro aplicando skin " + characterName + ": " + ex.Message);
            }
        }

        private DamageReceiver _hitbox;
        private Vector2 _targetPos, _targetVel;
        private bool _hasTarget;
        private bool _wasMoving;
        private bool _isWorking;
        private bool _downed;

        // ==== passos do boneco: poeira de corrida e o som de passo do jogador local ====
        private SoundItem _footstep;
        /// <summary>
        /// Time of the next footstep; 0 after stopping so the first step of a new run comes at
        /// once.
        /// </summary>
        private float _nextStep;
        private bool _wasRunningDust;

        /// <summary>
        /// False forces UpdatePuppets to replay the walk state on the next frame; SetSkin and
        /// SetFlying clear it.
        /// </summary>
        private bool _startedAnim;

        private void Update()
        {
            if (!_hasTarget)
            {
                return;
            }

            // Same decay as SmoothRate describes; only x and y of _targetPos are set, so the
            // root's z eases toward 0.
            float t = 1f - Mathf.Exp(-SmoothRate * Time.deltaTime);
            transform.position = Vector3.Lerp(transform.position, _targetPos, t);
            UpdateFacing(false);
            UpdatePuppets();
            UpdateFootsteps();
            if (_flamePart != null)
            {
                UpdateFlame();
            }

            if (_beamPrefab != null)
            {
                UpdateBeam();
            }

            if (_waterTarget != null)
            {
                AimWatercan();
            }

            UpdateBlink();
            UpdateOffscreenArrow();

            // a arma do parceiro copia a pose da mesma arma no local uma vez por segundo
            if (_partnerGun != null && Time.unscaledTime >= _nextGunMatch)
            {
                // The pose copy runs once per unscaled second, since MatchActiveState walks the
                // whole gun.
                _nextGunMatch = Time.unscaledTime + 1f;
                var live = FindLocalGun(_partnerGunDefPrefab);
                if (live != null)
                {
                    MatchActiveState(_partnerGun.transform, live);
                }
            }

            // Closes the one-second gun window after a shot while working, so the tool comes back.
            if (_isWorking && _armShowsGun && Time.time - _lastShotTime >= 1f)
            {
                ApplyArmState();
            }
        }

        /// <summary>
        /// LookAt goes 3 units along the aim from the agent position. Velocity is passed to the
        /// direction parts only while moving, so an idle partner faces the aim. The gun group turns
        /// along the aim, with 180° extra when the direction parts report the look flipped against
        /// the movement.
        /// </summary>
        private void UpdateFacing(bool force)
        {
            if (_directionParts != null && _lookAt != null)
            {
                Vector3 from = _directionParts.AgentPosition != null ? _directionParts.AgentPosition.position : transform.position;
                _lookAt.position = from + (Vector3)(_targetAim.normalized * 3f);
                _directionParts.UpdateManual(_isMoving ? _targetVel : Vector2.zero, force);
            }

            if (_gunRotGrp != null && _targetAim.sqrMagnitude > 0.01f)
            {
                bool flipped = _directionParts != null && _directionParts.IsLookAtMoveFlipped();
                _gunRotGrp.rotation = MathUtils.RotationAlongVector2(_targetAim, flipped ? 180f : 0f);
            }
        }

        private void UpdateFootsteps()
        {
            // Dust and sound come from 0.25 above the rig root.
            Vector2 at = (_swappable != null ? (Vector2)_swappable.transform.position : (Vector2)transform.position)
                + new Vector2(0f, 0.25f);
            bool running = _isMoving && !_downed && !_flying;
            if (running)
            {
                if (Time.time >= _nextStep)
                {
                    // Step interval 0.4 / speed, with speed = velocity / 2.9 and at least 0.5:
                    // velocity 5.8 gives speed 2 and a step every 0.2 s; velocity 0.5 gives speed
                    // 0.5 and a step every 0.8 s.
                    float speed = Mathf.Max(0.5f, _targetVel.magnitude / 2.9f);
                    _nextStep = Time.time + 0.4f / speed;
                    try
                    {
                        if (Fx.Db != null && Fx.Db.RunDustGeneric != null)
                        {
                            Fx.Play(Fx.Db.RunDustGeneric, at);
                        }

                        _footstep?.PlayOneShot(at);
                    }
                    catch (Exception ex)
                    {
                        Plugin.LogOnce("remote-dust", "[RemotePlayer] Poeira do parceiro falhou: " + ex.Message);
                    }
                }
            }
            else if (_wasRunningDust)
            {
                try
                {
                    if (Fx.Db != null && Fx.Db.StopRunningDustGeneric != null)
                    {
                        // The stop-running dust plays once, on the frame running ends.
                        Fx.Play(Fx.Db.StopRunningDustGeneric, at);
                    }
                }
                catch (Exception) { }

                _nextStep = 0f;
            }

            _wasRunningDust = running;
        }

        // Run/Idle só na troca de estado, na velocidade proporcional à do parceiro
        private void UpdatePuppets()
        {
            if (_puppets.Count == 0)
            {
                return;
            }

            // Animations are restarted only when the moving state changes or a restart is forced,
            // so clips are not reset every frame.
            if (_startedAnim && _isMoving == _wasMoving)
            {
                return;
            }

            _startedAnim = true;
            _wasMoving = _isMoving;
            string anim = _isMoving ? "Run" : "Idle";
            // Run speed scales the same way as footsteps: velocity 5.8 plays at 2x, and anything
            // below 1.45 plays at 0.5x.
            float speed = _isMoving ? Mathf.Max(0.5f, _targetVel.magnitude / 2.9f) : 1f;
            foreach (var puppet in _puppets)
            {
                var comp = puppet.GetComp();
                if (comp == null || !comp.isActiveAndEnabled)
                {
                    continue;
                }

                // Puppets that are inactive were skipped above, and a failing puppet is ignored so
                // the rest still play.
                try { puppet.PlayAtSpeed(anim, speed); }
                catch (Exception) { }
            }

            // While flying the legs switch to the Flying clip after Run or Idle, when the legs
            // puppet has one.
            if (_flying && _legs != null && _legs.isActiveAndEnabled && _legs.HasClip(FlyingClip))
            {
                _legs.Play(FlyingClip);
            }
        }

        /// <summary>
        /// Ignores near-zero aims. Otherwise it turns the avatar at once with a forced facing
        /// update, records the shot time, shows the gun again if work had hidden it, and plays the
        /// muzzle flash.
        /// </summary>
        public void OnShoot(Vector2 aimDir)
        {
            if (aimDir.sqrMagnitude <= 0.01f)
            {
                return;
            }

            _targetAim = aimDir;
            UpdateFacing(true);
            _lastShotTime = Time.time;
            if (_isWorking && !_armShowsGun)
            {
                ApplyArmState();
            }

            PlayMuzzleFlash(aimDir);
        }

        /// <summary>
        /// Searches every loaded PlayerDef, matching either the asset name or its Name field
        /// without regard to case; the first match wins and null means none was found.
        /// </summary>
        public static PlayerDef FindPlayerDef(string name)
        {
            foreach (var def in Resources.FindObjectsOfTypeAll<PlayerDef>())
            {
                if (def == null)
                {
                    continue;
                }

                if (def.name.Equals(name, StringComparison.OrdinalIgnoreCase)
                    || (def.Name != null && def.Name.Equals(name, StringComparison.OrdinalIgnoreCase)))
                {
                    return def;
                }
            }

            return null;
        }

        // ==== braço da frente: ferramentas, armas e o objeto do gator, pelos caminhos do
        // PlayerFrontArmToggler do prefab ====
        private class ArmParts
        {
            /// <summary>
            /// Paths are recorded from the template by Collect; the object and renderer lists are
            /// filled on the clone by Resolve.
            /// </summary>
            public string GatorPath;
            public GameObject Gator;
            public readonly List<string> ToolObjPaths = new List<string>();
            public readonly List<string> GunObjPaths = new List<string>();
            public readonly List<string> ToolSrPaths = new List<string>();
            public readonly List<string> GunSrPaths = new List<string>();
            public readonly List<GameObject> ToolObjects = new List<GameObject>();
            public readonly List<GameObject> GunObjects = new List<GameObject>();
            public readonly List<SpriteRenderer> ToolRenderers = new List<SpriteRenderer>();
            public readonly List<SpriteRenderer> GunRenderers = new List<SpriteRenderer>();

            /// <summary>
            /// A template without a PlayerFrontArmToggler yields empty lists, so the avatar's front
            /// arm is never toggled.
            /// </summary>
            public static ArmParts Collect(PlayerArtSwappable template)
            {
                var parts = new ArmParts();
                var toggler = template.GetComponent<PlayerFrontArmToggler>();
                if (toggler == null)
                {
                    return parts;
                }

                var root = template.transform;
                void AddObjs(GameObject[] src, List<string> dst)
                {
                    if (src == null)
                    {
                        return;
                    }

                    foreach (var go in src)
                    {
                        if (go != null && go.transform.IsChildOf(root))
                        {
                            dst.Add(RelativePath(root, go.transform));
                        }
                    }
                }
                void AddSrs(SpriteRenderer[] src, List<string> dst)
                {
                    if (src == null)
                    {
                        return;
                    }

                    foreach (var sr in src)
                    {
                        if (sr != null && sr.transform.IsChildOf(root))
                        {
                            dst.Add(RelativePath(root, sr.transform));
                        }
                    }
                }

                AddObjs(toggler.ToolGameObjects, parts.ToolObjPaths);
                AddObjs(toggler.GunGameObjects, parts.GunObjPaths);
                AddSrs(toggler.ToolSpriteRenderers, parts.ToolSrPaths);
                AddSrs(toggler.GunSpriteRenderers, parts.GunSrPaths);
                if (toggler.GatorToolObject != null && toggler.GatorToolObject.transform.IsChildOf(root))
                {
                    parts.GatorPath = RelativePath(root, toggler.GatorToolObject.transform);
                }

                return parts;
            }

            /// <summary>
            /// Appends the clone objects found for each path; paths with no match in the clone are
            /// skipped.
            /// </summary>
            public ArmParts Resolve(Transform root)
            {
                foreach (string p in ToolObjPaths)
                {
                    var t = Find(root, p);
                    if (t != null)
                    {
                        ToolObjects.Add(t.gameObject);
                    }
                }

                foreach (string p in GunObjPaths)
                {
                    var t = Find(root, p);
                    if (t != null)
                    {
                        GunObjects.Add(t.gameObject);
                    }
                }

                foreach (string p in ToolSrPaths)
                {
                    var sr = Find(root, p)?.GetComponent<SpriteRenderer>();
                    if (sr != null)
                    {
                        ToolRenderers.Add(sr);
                    }
                }

                foreach (string p in GunSrPaths)
                {
                    var sr = Find(root, p)?.GetComponent<SpriteRenderer>();
                    if (sr != null)
                    {
                        GunRenderers.Add(sr);
                    }
                }

                if (GatorPath != null)
                {
                    Gator = Find(root, GatorPath)?.gameObject;
                }

                return this;
            }

            /// <summary>
            /// An empty path means the root itself; paths are never null here because Collect only
            /// stores RelativePath results.
            /// </summary>
            private static Transform Find(Transform root, string path)
            {
                return path.Length == 0 ? root : root.Find(path);
            }
        }

        // ==== braço de trás: regador, rifle e pistola (PlayerBackArmToggler), o rotator
        // do regador e o prefab do jato do AutoWaterer do local ====
        private class BackArmParts
        {
            public string RotatorPath;
            public string RotatorNegatePath;
            public GameObject StreamPrefab;
            public bool HoldsPistol;
            public Transform Rotator;
            public Transform RotatorNegate;
            public readonly List<string> CanObjPaths = new List<string>();
            public readonly List<string> RifleObjPaths = new List<string>();
            public readonly List<string> PixelObjPaths = new List<string>();
            public readonly List<string> CanSrPaths = new List<string>();
            public readonly List<string> RifleSrPaths = new List<string>();
            public readonly List<string> PixelSrPaths = new List<string>();
            public readonly List<GameObject> CanObjects = new List<GameObject>();
            public readonly List<GameObject> RifleObjects = new List<GameObject>();
            public readonly List<GameObject> PixelObjects = new List<GameObject>();
            public readonly List<SpriteRenderer> CanRenderers = new List<SpriteRenderer>();
            public readonly List<SpriteRenderer> RifleRenderers = new List<SpriteRenderer>();
            public readonly List<SpriteRenderer> PixelRenderers = new List<SpriteRenderer>();

            /// <summary>
            /// Records the back-arm groups from the template's PlayerBackArmToggler, the watercan
            /// rotator, the local AutoWaterer's stream prefab and whether the current gun is held
            /// as a pistol.
            /// </summary>
            public static BackArmParts Collect(PlayerArtSwappable template, PlayerComp local)
            {
                var parts = new BackArmParts();
                var root = template.transform;
                void AddObjs(GameObject[] src, List<string> dst)
                {
                    if (src == null)
                    {
                        return;
                    }

                    foreach (var go in src)
                    {
                        if (go != null && go.transform.IsChildOf(root))
                        {
                            dst.Add(RelativePath(root, go.transform));
                        }
                    }
                }
                void AddSrs(SpriteRenderer[] src, List<string> dst)
                {
                    if (src == null)
                    {
                        return;
                    }

                    foreach (var sr in src)
                    {
                        if (sr != null && sr.transform.IsChildOf(root))
                        {
                            dst.Add(RelativePath(root, sr.transform));
                        }
                    }
                }

                var toggler = template.GetComponent<PlayerBackArmToggler>();
                if (toggler != null)
                {
                    AddObjs(toggler.WatercanGameObjects, parts.CanObjPaths);
                    AddObjs(toggler.RifleGameObjects, parts.RifleObjPaths);
                    AddObjs(toggler.PixelAnimatedGameObjects, parts.PixelObjPaths);
                    AddSrs(toggler.WatercanSpriteRenderers, parts.CanSrPaths);
                    AddSrs(toggler.RifleSpriteRenderers, parts.RifleSrPaths);
                    AddSrs(toggler.PixelAnimatedSpriteRenderers, parts.PixelSrPaths);
                }

                // o primeiro rotator que não é o do cavalo
                foreach (var rotator in template.GetComponentsInChildren<WatercanRotator>(true))
                {
                    // Rotators with "Horse" in their name are skipped; only the first other
                    // rotator is kept.
                    if (rotator.name.IndexOf("Horse", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        continue;
                    }

                    parts.RotatorPath = RelativePath(root, rotator.transform);
                    if (rotator.OptionallyNegateThisScale != null && rotator.OptionallyNegateThisScale.IsChildOf(root))
                    {
                        parts.RotatorNegatePath = RelativePath(root, rotator.OptionallyNegateThisScale);
                    }

                    break;
                }

                var waterer = local.GetComponentInChildren<AutoWaterer>(true);
                parts.StreamPrefab = waterer != null ? waterer.WaterStreamPrefab : null;
                try
                {
                    GameData data = CoopState.Data;
                    // The pistol pose is assumed when there is no current gun model and dropped
                    // when the lookup throws; SetGun overwrites it once the partner's gun is
                    // known.
                    var gun = data != null ? data.Guns.GetGunModel(data.CurrentGunIdx.Get()) : null;
                    parts.HoldsPistol = gun == null || gun.Def.ArmsHoldingType == PlayerGunDef.HoldingType.ShortAim;
                }
                catch (Exception)
                {
                    parts.HoldsPistol = false;
                }

                return parts;
            }

            /// <summary>
            /// Looks each recorded path up under the clone root and appends what it finds, leaving
            /// out paths with no match.
            /// </summary>
            public BackArmParts Resolve(Transform root)
            {
                foreach (string p in CanObjPaths)
                {
                    var t = root.Find(p);
                    if (t != null)
                    {
                        CanObjects.Add(t.gameObject);
                    }
                }

                foreach (string p in RifleObjPaths)
                {
                    var t = root.Find(p);
                    if (t != null)
                    {
                        RifleObjects.Add(t.gameObject);
                    }
                }

                foreach (string p in PixelObjPaths)
                {
                    var t = root.Find(p);
                    if (t != null)
                    {
                        PixelObjects.Add(t.gameObject);
                    }
                }

                foreach (string p in CanSrPaths)
                {
                    var sr = root.Find(p)?.GetComponent<SpriteRenderer>();
                    if (sr != null)
                    {
                        CanRenderers.Add(sr);
                    }
                }

                foreach (string p in RifleSrPaths)
                {
                    var sr = root.Find(p)?.GetComponent<SpriteRenderer>();
                    if (sr != null)
                    {
                        RifleRenderers.Add(sr);
                    }
                }

                foreach (string p in PixelSrPaths)
                {
                    var sr = root.Find(p)?.GetComponent<SpriteRenderer>();
                    if (sr != null)
                    {
                        PixelRenderers.Add(sr);
                    }
                }

                if (RotatorPath != null)
                {
                    Rotator = root.Find(RotatorPath);
                }

                if (RotatorNegatePath != null)
                {
                    RotatorNegate = root.Find(RotatorNegatePath);
                }

                return this;
            }
        }
    }
}
