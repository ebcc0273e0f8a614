// Game stand-in: characters (PlayerDef and skins), the art swap, and the builders of the character rig and of the local player.
using System;
using System.Collections.Generic;
using System.Linq;
using Atomicrops.Game.Data;
using Atomicrops.Scripts.Art.Player;
using UnityEngine;

namespace Atomicrops.Game.Player
{
    // One skin of a character: its blank sprites and sprite clips by part name.
    [Serializable]
    public partial class PlayerSkin
    {
        public string Name;
        public List<Sprite> Sprites = new List<Sprite>();
        public List<string> ClipParts = new List<string>();
        public List<SpriteAnimClips> Clips = new List<SpriteAnimClips>();
        public RuntimeAnimatorController RigRoot;

        public Sprite Sprite(string part) => Sprites.FirstOrDefault(s => s != null && s.name.EndsWith("_" + part));

        public SpriteAnimClips ClipsOf(string part)
        {
            int i = ClipParts.IndexOf(part);
            return i >= 0 ? Clips[i] : null;
        }
    }

    // A playable character.
    public partial class PlayerDef : ScriptableObject
    {
        public string Name;
        public GameObject SwappablePrefab;
        public List<GameObject> CharacterSpecificObjects = new List<GameObject>();
        public List<ScriptableObject> DefaultUpgrades = new List<ScriptableObject>();
        public List<ScriptableObject> DefaultFriends = new List<ScriptableObject>();
        public List<ScriptableObject> DefaultActionItem = new List<ScriptableObject>();
        public List<ScriptableObject> DefaultTurret = new List<ScriptableObject>();
        public List<PlayerSkin> Skins = new List<PlayerSkin>();

        public PlayerSkin Skin(int idx) => Skins.Count == 0 ? new PlayerSkin() : Skins[Mathf.Clamp(idx, 0, Skins.Count - 1)];

        public Sprite GetPortrait110x110(int skinIdx) => Skin(skinIdx).Sprite("Portrait");
        public RuntimeAnimatorController GetRigRootSpriteAnim(int skinIdx) => Skin(skinIdx).RigRoot;
        public SpriteAnimClips GetArmBackSpriteAnimClips(int skinIdx) => Skin(skinIdx).ClipsOf("ArmBack");
        public SpriteAnimClips GetArmFrontSpriteAnimClips(int skinIdx) => Skin(skinIdx).ClipsOf("ArmFront");
        public SpriteAnimClips GetArmGunSpriteAnimClips(int skinIdx) => Skin(skinIdx).ClipsOf("ArmGun");
        public SpriteAnimClips GetHeadSpriteAnimClips(int skinIdx) => Skin(skinIdx).ClipsOf("Head");
        public SpriteAnimClips GetEyeSpriteAnimClips(int skinIdx) => Skin(skinIdx).ClipsOf("Eyes");
        public SpriteAnimClips GetMouthSpriteAnimClips(int skinIdx) => Skin(skinIdx).ClipsOf("Mouth");
        public SpriteAnimClips GetLegsSpriteAnimClips(int skinIdx) => Skin(skinIdx).ClipsOf("Legs");
        public SpriteAnimClips GetPlayerHorseBackSpriteAnimClips(int skinIdx) => Skin(skinIdx).ClipsOf("HorseBack");
        public SpriteAnimClips GetPlayerHorseFrontSpriteAnimClips(int skinIdx) => Skin(skinIdx).ClipsOf("HorseFront");
        public SpriteAnimClips GetPlayerHorseFrontArmSpriteAnimClips(int skinIdx) => Skin(skinIdx).ClipsOf("HorseFrontArm");
        public Sprite GetChestSprite(int skinIdx) => Skin(skinIdx).Sprite("Chest");
        public Sprite GetArmSprite(int skinIdx) => Skin(skinIdx).Sprite("Arm");
        public Sprite GetForearmSprite(int skinIdx) => Skin(skinIdx).Sprite("Forearm");
        public Sprite GetFrontHandRifleSprite(int skinIdx) => Skin(skinIdx).Sprite("FrontHandRifle");
        public Sprite GetHoeSprite(int skinIdx) => Skin(skinIdx).Sprite("Hoe");
        public Sprite GetPickaxeSprite(int skinIdx) => Skin(skinIdx).Sprite("Pickaxe");
        public Sprite GetToolArmGeneric(int skinIdx) => Skin(skinIdx).Sprite("ToolArm");
        public Sprite GetAbsSprite(int skinIdx) => Skin(skinIdx).Sprite("Abs");
        public Sprite GetWatercanSprite(int skinIdx) => Skin(skinIdx).Sprite("Watercan");
        public Sprite GetEyeMid(int skinIdx) => Skin(skinIdx).Sprite("EyeMid");

        public static PlayerDef Find(string name) => Resources.FindObjectsOfTypeAll<PlayerDef>()
            .FirstOrDefault(d => d != null && (d.name.Equals(name, StringComparison.OrdinalIgnoreCase) || (d.Name ?? "").Equals(name, StringComparison.OrdinalIgnoreCase)));

        public static PlayerDef Default() => Resources.FindObjectsOfTypeAll<PlayerDef>().Where(d => d != null).OrderBy(d => d.name).FirstOrDefault();
    }

    // Swaps the character art of the player (a new instance of the def's swappable prefab) and applies the skin.
    public partial class PlayerArtSwapController : MonoBehaviour
    {
        private PlayerDef _current;
        private int _curSkinIdx;
        private PlayerArtSwappable _swappable;

        public PlayerDef GetCurrent() => _current;
        public int GetSkinIdx() => _curSkinIdx;
        public PlayerArtSwappable GetSwappable() => _swappable;

        public void Swap(PlayerDef def, int skinIdx)
        {
            if (def == null || def.SwappablePrefab == null) return;
            if (_swappable != null) DestroyImmediate(_swappable.gameObject);
            var go = Instantiate(def.SwappablePrefab, transform, false);
            go.name = "Swappable";
            go.SetActive(true);
            _swappable = go.GetComponent<PlayerArtSwappable>();
            _current = def;
            _curSkinIdx = skinIdx;
            ApplySkin(_swappable, def, skinIdx);
            var dir = go.GetComponent<AgentDirectionParts>();
            if (dir != null) dir.AgentPosition = transform;
            if (_swappable.HorseFlipper != null) _swappable.HorseFlipper.AgentPosition = transform;
            var ctrl = ProfileModelController.I;
            ctrl.Get().Character = def.name;
            ctrl.Get().Skin = skinIdx;
            ctrl.SetDirty();
        }

        public static void ApplySkin(PlayerArtSwappable s, PlayerDef def, int skin)
        {
            if (s == null) return;
            void Clips(AnimatorLite2 a, SpriteAnimClips c) { if (a != null && c != null) a.SetClips(c); }
            void Spr(SpriteRenderer r, Sprite sp) { if (r != null) r.sprite = sp; }
            if (s.RigRootSpriteAnim != null) s.RigRootSpriteAnim.runtimeAnimatorController = def.GetRigRootSpriteAnim(skin);
            Clips(s.ArmBackSpriteAnim, def.GetArmBackSpriteAnimClips(skin));
            Clips(s.ArmFrontSpriteAnim, def.GetArmFrontSpriteAnimClips(skin));
            Clips(s.ArmGunSpriteAnim, def.GetArmGunSpriteAnimClips(skin));
            Clips(s.HeadSpriteAnim, def.GetHeadSpriteAnimClips(skin));
            Clips(s.EyeSpriteAnim, def.GetEyeSpriteAnimClips(skin));
            Clips(s.MouthSpriteAnim, def.GetMouthSpriteAnimClips(skin));
            Clips(s.LegsSpriteAnim, def.GetLegsSpriteAnimClips(skin));
            Clips(s.PlayerHorseBackSpriteAnim, def.GetPlayerHorseBackSpriteAnimClips(skin));
            Clips(s.PlayerHorseFrontSpriteAnim, def.GetPlayerHorseFrontSpriteAnimClips(skin));
            Clips(s.PlayerHorseFrontArmSpriteAnim, def.GetPlayerHorseFrontArmSpriteAnimClips(skin));
            Spr(s.ChestSprite, def.GetChestSprite(skin));
            Spr(s.ArmSprite, def.GetArmSprite(skin));
            Spr(s.ForearmSprite, def.GetForearmSprite(skin));
            Spr(s.FrontHandRifleSprite, def.GetFrontHandRifleSprite(skin));
            Spr(s.HoeSprite, def.GetHoeSprite(skin));
            Spr(s.PickaxeSprite, def.GetPickaxeSprite(skin));
            Spr(s.ToolArmGeneric, def.GetToolArmGeneric(skin));
            Spr(s.AbsSprite, def.GetAbsSprite(skin));
            Spr(s.WatercanSprite, def.GetWatercanSprite(skin));
            if (s.FaceArtController != null) Spr(s.FaceArtController.EyeSpriteRenderer, def.GetEyeMid(skin));
        }
    }

    public static partial class PlayerFactory
    {
        public static readonly string[] ClipPartNames =
            { "ArmBack", "ArmFront", "ArmGun", "Head", "Eyes", "Mouth", "Legs", "HorseBack", "HorseFront", "HorseFrontArm" };
        public static readonly string[] SpritePartNames =
            { "Portrait", "Chest", "Arm", "Forearm", "FrontHandRifle", "Hoe", "Pickaxe", "ToolArm", "Abs", "Watercan", "EyeMid" };

        public static Sprite BlankSprite(string name)
        {
            var tex = new Texture2D(4, 4) { name = name };
            var sp = Sprite.Create(tex, new Rect(0f, 0f, 4f, 4f), new Vector2(0.5f, 0.5f), 16f, 0, SpriteMeshType.FullRect, new Vector4(1f, 1f, 1f, 1f));
            sp.name = name;
            return sp;
        }

        // A character with blank art: name, display name, two skins.
        public static PlayerDef MakeDef(string name, string display)
        {
            var def = ScriptableObject.CreateInstance<PlayerDef>();
            def.name = name;
            def.Name = display;
            for (int k = 0; k < 2; k++)
            {
                var skin = new PlayerSkin { Name = name + "_Skin" + k };
                foreach (var part in SpritePartNames) skin.Sprites.Add(BlankSprite($"{name}_{k}_{part}"));
                foreach (var part in ClipPartNames)
                {
                    var set = new SpriteAnimClips();
                    foreach (var st in new[] { "Idle", "Run", "Flying" })
                    {
                        var clip = new SpriteAnimClip { Name = st };
                        clip.Frames.Add(BlankSprite($"{name}_{k}_{part}_{st}0"));
                        clip.Frames.Add(BlankSprite($"{name}_{k}_{part}_{st}1"));
                        set.Clips.Add(clip);
                    }
                    skin.ClipParts.Add(part);
                    skin.Clips.Add(set);
                }
                def.Skins.Add(skin);
            }
            def.SwappablePrefab = BuildRigPrefab(name);
            var item = new GameObject(name + "_Item");
            item.SetActive(false);
            item.transform.SetParent(def.SwappablePrefab.transform.parent, false);
            def.CharacterSpecificObjects.Add(item);
            return def;
        }

        private static GameObject Node(string name, Transform parent, bool active = true)
        {
            var go = new GameObject(name);
            if (parent != null) go.transform.SetParent(parent, false);
            go.SetActive(active);
            return go;
        }

        private static SpriteRenderer Sr(string name, Transform parent, float y = 0f)
        {
            var go = Node(name, parent);
            go.transform.localPosition = new Vector3(0f, y, 0f);
            var sr = go.AddComponent<SpriteRenderer>();
            go.AddComponent<SpriteControllerElement>();
            return sr;
        }

        private static AnimatorLite2 Anim(SpriteRenderer sr, bool puppet = true)
        {
            var a = sr.gameObject.AddComponent<AnimatorLite2>();
            if (puppet) sr.gameObject.AddComponent<Puppet>().States.Add("Flying");
            return a;
        }

        // The character rig, kept inactive as a prefab (outside every scene).
        public static GameObject BuildRigPrefab(string name)
        {
            var holder = Node("Prefab_" + name, null, false);
            UnityEngine.StandIn.Scenes.MakeAsset(holder);
            var root = Node("Swappable_" + name, holder.transform);
            var s = root.AddComponent<PlayerArtSwappable>();
            var art = root.AddComponent<PlayerArtController>();
            var dir = root.AddComponent<AgentDirectionParts>();
            var front = root.AddComponent<PlayerFrontArmToggler>();
            var back = root.AddComponent<PlayerBackArmToggler>();
            var setup = root.AddComponent<PlayerArtSetupSwap>();
            var fly = root.AddComponent<PlayerFlyingArtController>();
            root.AddComponent<Shadow>();
            root.AddComponent<PixelSnapper>();
            s.ArtController = art;

            var rig = Node("RigRoot", root.transform);
            rig.transform.localPosition = new Vector3(0f, 0.1f, 0f);
            s.RigRootSpriteAnim = rig.AddComponent<Animator>();
            dir.GroupToFlip = rig.transform;
            fly.RigRoot = rig.transform;

            s.ChestSprite = Sr("ChestSprite", rig.transform, 0.5f);
            s.AbsSprite = Sr("AbsSprite", rig.transform, 0.35f);
            var head = Sr("HeadSprite", rig.transform, 0.9f);
            s.HeadSpriteAnim = Anim(head);
            var eyes = Sr("EyesSprite", head.transform);
            s.EyeSpriteAnim = Anim(eyes, false);
            s.FaceArtController = head.gameObject.AddComponent<PlayerFaceArtController>();
            s.FaceArtController.EyeSpriteRenderer = eyes;
            s.MouthSpriteAnim = Anim(Sr("MouthSprite", head.transform, -0.1f), false);
            var legs = Sr("LegsSprite", rig.transform, 0.15f);
            s.LegsSpriteAnim = Anim(legs);
            art.Legs = legs.GetComponent<Puppet>();
            art.PuppetsStandardTags.Add(head.GetComponent<Puppet>());
            art.AnimatorsStandardTags.AddRange(new[] { s.HeadSpriteAnim, s.LegsSpriteAnim });

            var armFront = Sr("ArmFrontSprite", rig.transform, 0.5f);
            s.ArmFrontSpriteAnim = Anim(armFront);
            s.ArmSprite = armFront;
            s.ForearmSprite = Sr("ForearmSprite", armFront.transform, -0.15f);
            s.HoeSprite = s.HoeSpriteRenderer = Sr("HoeSprite", armFront.transform, -0.2f);
            s.PickaxeSprite = s.PickaxeSpriteRenderer = Sr("PickaxeSprite", armFront.transform, -0.2f);
            s.PickaxeSpriteRenderer.enabled = false;
            s.ToolArmGeneric = Sr("ToolArmGeneric", armFront.transform, -0.1f);
            var gator = Node("GatorTool", armFront.transform, false);
            s.FrontHandRifleSprite = Sr("FrontHandRifleSprite", armFront.transform, -0.1f);
            front.ToolGameObjects = new[] { s.ToolArmGeneric.gameObject };
            front.ToolSpriteRenderers = new[] { s.HoeSprite, s.PickaxeSprite };
            front.GunGameObjects = new[] { s.FrontHandRifleSprite.gameObject };
            front.GunSpriteRenderers = new[] { s.FrontHandRifleSprite };
            front.GatorToolObject = gator;
            art.PuppetsStandardTags.Add(armFront.GetComponent<Puppet>());

            var armBack = Sr("ArmBackSprite", rig.transform, 0.5f);
            s.ArmBackSpriteAnim = Anim(armBack);
            var rot = Node("WatercanRotator", armBack.transform);
            var wr = rot.AddComponent<WatercanRotator>();
            s.WatercanSprite = Sr("WatercanSprite", rot.transform, -0.2f);
            wr.OptionallyNegateThisScale = s.WatercanSprite.transform;
            s.WaterCanMuzzle = Node("WaterCanMuzzle", s.WatercanSprite.transform).transform;
            var rifle = Sr("RifleBackSprite", armBack.transform, -0.1f);
            var armGun = Sr("ArmGunSprite", armBack.transform, -0.1f);
            s.ArmGunSpriteAnim = Anim(armGun, false);
            back.WatercanGameObjects = new[] { rot };
            back.WatercanSpriteRenderers = new[] { s.WatercanSprite };
            back.RifleGameObjects = new[] { rifle.gameObject };
            back.RifleSpriteRenderers = new[] { rifle };
            back.PixelAnimatedGameObjects = new[] { armGun.gameObject };
            back.PixelAnimatedSpriteRenderers = new[] { armGun };
            rot.SetActive(false);

            s.GunRotGrp = Node("GunRotGrp", rig.transform).transform;
            s.GunRotGrp.localPosition = new Vector3(0f, 0.5f, 0f);
            Node("GunGrp", s.GunRotGrp);
            var wings = Node("Wings", rig.transform, false);
            Sr("WingSprite", wings.transform, 0.6f);
            fly.ShowOnlyFlying.Add(wings);

            var horse = Node("HorseSetup", root.transform);
            horse.transform.localPosition = new Vector3(0f, 0f, 1000f);
            s.HorseFlipper = horse.AddComponent<PlayerHorseDirFlipper>();
            fly.HorseRigSetup = horse.transform;
            s.PlayerHorseBackSpriteAnim = Anim(Sr("HorseBackSprite", horse.transform), false);
            s.PlayerHorseFrontSpriteAnim = Anim(Sr("HorseFrontSprite", horse.transform), false);
            s.PlayerHorseFrontArmSpriteAnim = Anim(Sr("HorseFrontArmSprite", horse.transform, 0.5f), false);
            setup.HorseSetup.Add(horse.transform);
            setup.RegularSetupToMoveOffScreen.Add(legs.transform);

            var boost = Node("BoostFx", root.transform, false);
            Particles(boost);
            s.BoostFx = new[] { boost };
            s.ToolPart = Node("ToolPart", armFront.transform);
            Particles(s.ToolPart);
            s.ParticleInitBurster = Node("ParticleInitBurster", root.transform);
            Particles(s.ParticleInitBurster);
            return root;
        }

        // A particle system that does not emit until played.
        private static void Particles(GameObject go)
        {
            var ps = go.AddComponent<ParticleSystem>();
            var main = ps.main;
            main.playOnAwake = false;
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        }

        // The local player of a level: PlayerComp, the swap controller and the chosen character's rig, anchors, hitbox, FX.
        public static PlayerComp Build(GameData data)
        {
            var go = new GameObject("Player");
            go.transform.position = Vector3.zero;
            var swap = go.AddComponent<PlayerArtSwapController>();
            var p = go.AddComponent<PlayerComp>();
            var horseGo = Node("HorseController", go.transform);
            horseGo.AddComponent<PlayerHorseController>();
            Node("Center", go.transform).transform.localPosition = new Vector3(0f, 0.5f, 0f);
            Node("Feet", go.transform).transform.localPosition = Vector3.zero;
            Node("Head", go.transform).transform.localPosition = new Vector3(0f, 1f, 0f);
            var hit = Node("Hitbox", go.transform);
            hit.transform.localPosition = new Vector3(0f, 0.5f, 0f);
            var col = hit.AddComponent<BoxCollider2D>();
            col.size = new Vector2(0.6f, 1f);
            hit.AddComponent<Rigidbody2D>().isKinematic = true;
            var inv = Sr("InvincibilityGraphic", go.transform, 0.5f).gameObject;
            inv.SetActive(false);
            p.InvincibilityGraphic = inv;
            var work = Node("GridWorkArt", go.transform).AddComponent<PlayerGridWorkArtController>();
            work.DigSquareFx = Node("DigSquareFx", work.transform, false);
            work.DigSquareFx.AddComponent<SpriteRenderer>();
            work.WeedCutFx = Node("WeedCutFx", work.transform, false);
            Particles(work.WeedCutFx);
            Node("Footsteps", go.transform).AddComponent<SoundFootSteps>();
            var profile = ProfileModelController.I.Get();
            var def = PlayerDef.Find(profile.Character ?? "") ?? PlayerDef.Default();
            swap.Swap(def, profile.Skin);
            return p;
        }
    }
}

namespace GameStub
{
    public static partial class Stand
    {
        // Characters, and the UI art the mod's panel looks for.
        private static void CreateCatalogue()
        {
            Atomicrops.Game.Player.PlayerFactory.MakeDef("Lavradora", "Lavradora");
            Atomicrops.Game.Player.PlayerFactory.MakeDef("Pastor", "Pastor");
            Atomicrops.Game.Player.PlayerFactory.MakeDef("Colhedor", "Colhedor");
            foreach (var n in new[] { "BackgroundPopupDialog", "MenuItemBg", "DialogThinBordersGreenA", "InfoRegionBackground" })
                Atomicrops.Game.Player.PlayerFactory.BlankSprite(n);
            foreach (var n in new[] { "Helvegica_White", "Helvegica", "Atomitype_Gold", "Atomitype_White" })
                new Font { name = n };
        }
    }
}
