// Game stand-in: loot: defs, loot models and their save form, loot items on the ground (hop, magnet, vanish, pickup), drops and loot tables.
using System;
using System.Collections.Generic;
using System.Linq;
using Atomicrops.Core.Loot;
using Atomicrops.Core.SoDb2;
using Atomicrops.Game.Data;
using Atomicrops.Game.Loot;
using Atomicrops.Game.Player;
using Atomicrops.Game.Player.PlayerGun;
using UnityEngine;
using Sel = Atomicrops.Core.InGameSelectable.InGameSelectable;

namespace Atomicrops.Core.Loot
{
    // Anything that can be loot: every definition asset is one (see SoDb2Item below).
    public partial interface ILootDef
    {
        SoDb2Item GetThisSoDb2Item();
    }
}

namespace Atomicrops.Core.SoDb2
{
    public partial class SoDb2Item : ILootDef
    {
        public SoDb2Item GetThisSoDb2Item() => this;
    }
}

public enum LootCollectionIdsEnum
{
    Mainline,
}

namespace Atomicrops.Game.Loot
{
    public enum PickupKinds
    {
        Money,
        Rose,
        SeedKey,
        Heart,
        HeartPiece,
        Fertilizer,
        Tractor,
        Item,
    }

    // Definition of a simple pickup (money, roses, hearts, fertilizer, a tractor...).
    public partial class PickupDef : SoDb2Item
    {
        public PickupKinds Kind;
        public int Amount = 1;
        public int Price = 10;
        public GameObject Prefab;
    }

    public partial class LootModel
    {
        public ILootDef LootDef;
        public int Count = 1;
        public int Cost;
        public CostType CostType;
        // The gun this loot gives (gun loot only).
        public PlayerGunModel Weapon;

        public LootModel() { }

        public LootModel(ILootDef def, int count)
        {
            LootDef = def;
            Count = count;
        }

        public LootModel(LootModelSave save)
        {
            if (save == null) return;
            LootDef = SoDb2.GetItem(save.DefId);
            Count = save.Count;
            Cost = save.Cost;
            CostType = (CostType)save.CostType;
            var gun = SoDb2Utils.GetItem<PlayerGunDef>(save.WeaponDefId);
            if (gun != null) Weapon = new PlayerGunModel(gun);
        }

        public LootModelSave Save() =>
            new LootModelSave
            {
                DefId = LootDef?.GetThisSoDb2Item()?.GetId() ?? 0,
                Count = Count,
                Cost = Cost,
                CostType = (int)CostType,
                WeaponDefId = Weapon?.Def != null ? Weapon.Def.GetId() : 0,
            };

        public override string ToString() => $"{LootDef?.GetThisSoDb2Item()?.name ?? "-"} x{Count}";
    }

    [Serializable]
    public partial class LootModelSave
    {
        public int DefId;
        public int Count = 1;
        public int Cost;
        public int CostType;
        public int WeaponDefId;
    }

    public static partial class LootModelGenerator
    {
        // forSale: priced from the def (guns and pickups carry their price; anything else costs BasePrice).
        // createModels: gun loot gets its gun model.
        public const int BasePrice = 20;

        public static LootModel GenerateLootModel(ILootDef def, int count, bool createModels, bool forSale, LootCollectionIdsEnum collection)
        {
            if (def == null) return null;
            var m = new LootModel(def, count);
            var item = def.GetThisSoDb2Item();
            if (forSale) m.Cost = count * (item is PickupDef p ? p.Price : item is PlayerGunDef g ? g.Cost : BasePrice);
            if (createModels && item is PlayerGunDef gun) m.Weapon = new PlayerGunModel(gun);
            return m;
        }
    }

    // Whether a loot model can be applied (its def is known and it holds something).
    public static partial class LootApplyValidator
    {
        public static bool Validate(LootModel model) =>
            model != null && model.LootDef?.GetThisSoDb2Item() != null && model.Count > 0;
    }

    // Gives the player what a loot model holds.
    public static partial class LootApply
    {
        public static void Apply(LootModel model, bool doFx, Vector2 pos)
        {
            if (!LootApplyValidator.Validate(model)) return;
            var data = GameData.I;
            var def = model.LootDef.GetThisSoDb2Item();
            int n = model.Count;
            if (model.Weapon != null) data.Guns.Add(model.Weapon);
            else if (def is PlayerGunDef gun) data.Guns.Add(new PlayerGunModel(gun));
            else if (def is PickupDef p)
            {
                int amount = p.Amount * n;
                switch (p.Kind)
                {
                    case PickupKinds.Money: data.Money.Add(amount); break;
                    case PickupKinds.Rose: data.Roses.Add(amount); break;
                    case PickupKinds.SeedKey: data.SeedKeys.Add(amount); break;
                    case PickupKinds.Heart: PlayerUtils.AddHealth(amount); break;
                    case PickupKinds.HeartPiece: for (int i = 0; i < amount; i++) PlayerUtils.AddHealthPiece(); break;
                    case PickupKinds.Fertilizer: ApplyFertilizer(amount); break;
                    case PickupKinds.Tractor: data.ActionItems.Add(p.GetId()); break;
                    default: data.Inventory.Add(p, n); break;
                }
            }
            else if (def is FriendDef f)
            {
                for (int i = 0; i < n; i++) data.Friends.Add(new FriendModel(f));
                FriendsManager.RefreshIfLoaded();
            }
            else data.Inventory.Add(def, n);
            if (!doFx) return;
            if (Fx.Db != null) Fx.Play(Fx.Db.Poof, pos);
            Sounds.Get(Sounds.Pickup).PlayOneShot(pos);
        }

        public static void ApplyWithFx(LootModel model, Vector2 pos) => Apply(model, true, pos);

        // Fertilizer goes to the farm's fertilizer stock (the farm part adds it); otherwise it is kept as an item.
        private static void ApplyFertilizer(int amount)
        {
            bool done = false;
            AddFertilizer(amount, ref done);
            if (!done) GameData.I.Inventory.Add(WorldCatalogue.Fert, amount);
        }

        static partial void AddFertilizer(int amount, ref bool done);

    }

    // A loot item on the ground: hops to where it lands, is pulled to a close player, vanishes after a while.
    public partial class LootItem : MonoBehaviour
    {
        public partial class LootEventArgs : EventArgs
        {
            public Vector2 Position;
        }

        public Action<LootModel, LootEventArgs> OnPickup;
        public bool ForceNoMagnet;
        public bool ForceNoVanish;
        public bool ForceNoInteraction;
        public float VanishTime = 30f;
        public float MagnetRadius = 1.5f;
        public const float HopTime = 0.4f;

        private LootModel _model;
        private bool _interactable, _hopping, _bobbing, _picked;
        private Vector2 _from, _to;
        private float _born;
        private Sel _sel;

        public LootModel GetModel() => _model;
        public bool IsInteractable() => _interactable && !ForceNoInteraction;
        // Landed (done hopping) and not taken yet: only then can it be picked up.
        public bool IsReady() => !_picked && !_hopping && _model != null;

        internal void Init(Vector2 center, Vector2 offset)
        {
            _model = null;
            OnPickup = null;
            ForceNoMagnet = ForceNoVanish = ForceNoInteraction = false;
            _interactable = _bobbing = _picked = false;
            _from = center;
            _to = center + offset;
            transform.position = center;
            _hopping = true;
            _born = Time.time;
            RefreshSelectable();
        }

        internal void SetModel(LootModel model)
        {
            _model = model;
            name = "Loot_" + (model?.LootDef?.GetThisSoDb2Item()?.name ?? "?");
        }

        private void Update()
        {
            float age = Time.time - _born;
            if (_hopping)
            {
                float t = Mathf.Clamp01(age / HopTime);
                transform.position = Vector2.Lerp(_from, _to, t) + new Vector2(0f, Mathf.Sin(t * Mathf.PI) * 0.5f);
                if (t >= 1f) _hopping = false;
                return;
            }
            if (_bobbing) transform.position = _to + new Vector2(0f, Mathf.Abs(Mathf.Sin(age * 4f)) * 0.2f);
            if (!ForceNoVanish && age > VanishTime)
            {
                Despawn();
                return;
            }
            var p = PlayerComp.I;
            if (ForceNoMagnet || p == null || GetComponent<LootItemAutoPickup>() == null) return;
            Vector2 pp = p.transform.position;
            if ((pp - (Vector2)transform.position).sqrMagnitude < MagnetRadius * MagnetRadius)
                transform.position = Vector2.MoveTowards(transform.position, pp, 8f * Time.deltaTime);
        }

        public void Despawn()
        {
            if (!gameObject.activeSelf) return;
            SimplePool.Despawn(gameObject, false);
        }

        public void OnDisable()
        {
            _hopping = _bobbing = false;
        }

        public void EnableInteraction()
        {
            _interactable = true;
            RefreshSelectable();
        }

        public void DisableInteraction()
        {
            _interactable = false;
            RefreshSelectable();
        }

        public void DisableForceNoInteraction()
        {
            ForceNoInteraction = false;
            RefreshSelectable();
        }

        public void StartHop() => _bobbing = true;

        public void StopHop()
        {
            _hopping = _bobbing = false;
            transform.position = _to;
        }

        private void RefreshSelectable()
        {
            if (_sel == null) _sel = GetComponent<Sel>();
            if (_sel == null) return;
            if (IsInteractable()) _sel.Resume();
            else _sel.Pause();
        }

        // The selectable's interaction (choices at camps): taken only while interactable.
        private void _TriggerInteraction()
        {
            if (!IsInteractable()) return;
            _TriggerPickup();
        }

        private void _TriggerPickup()
        {
            if (_picked || _model == null) return;
            _picked = true;
            var model = _model;
            var args = new LootEventArgs { Position = transform.position };
            LootApply.ApplyWithFx(model, args.Position);
            var cb = OnPickup;
            Despawn();
            cb?.Invoke(model, args);
        }

        // The auto-pickup takes it (the player touched it).
        internal void Collect() => _TriggerPickup();

        private void Awake()
        {
            var sel = GetComponent<Sel>();
            if (sel != null) sel.OnInteracted += _TriggerInteraction;
        }
    }
}

// Picks up its loot item as soon as the player touches it. No physics runs in the stand-in: the trigger
// messages are raised here when the local player comes within Radius of the item (and leaves it again).
public partial class LootItemAutoPickup : MonoBehaviour
{
    [SerializeField] private LootItem _lootItem;
    public bool AutoApplyOnPickup = true;
    public float Radius = 0.6f;
    private bool _inside;

    private void OnEnable()
    {
        if (_lootItem == null) _lootItem = GetComponent<LootItem>();
        _inside = false;
    }

    private void Update()
    {
        var p = PlayerComp.I;
        bool near = p != null && _lootItem != null && _lootItem.IsReady()
            && ((Vector2)p.transform.position - (Vector2)transform.position).sqrMagnitude <= Radius * Radius;
        if (near == _inside) return;
        var col = p != null ? p.GetComponentInChildren<Collider2D>() : null;
        if (near) OnTriggerEnter2D(col);
        else OnTriggerExit2D(col);
    }

    private void OnTriggerEnter2D(Collider2D other)
    {
        _inside = true;
        UpdateTenth();
    }

    private void OnTriggerExit2D(Collider2D other)
    {
        _inside = false;
    }

    // The pickup itself: runs when the player is inside the trigger.
    public void UpdateTenth()
    {
        if (!_inside || _lootItem == null || !_lootItem.IsReady()) return;
        _lootItem.Collect();
    }
}

public static partial class LootItemFuncs
{
    private static System.Random _rng = new System.Random();

    // Somewhere on a ring around pos, so the loot lands out of the player's reach.
    private static Vector2 RandomOffset(float min, float max)
    {
        double a = _rng.NextDouble() * Math.PI * 2, r = min + _rng.NextDouble() * (max - min);
        return new Vector2((float)(Math.Cos(a) * r), (float)(Math.Sin(a) * r));
    }

    // light: a quiet drop (no sound).
    public static void DropAutoPickup(ILootDef def, int count, Vector3 pos, bool light = false)
    {
        if (def == null || count <= 0) return;
        var li = _drop(ConfigGame.I.Loot.AutoPickup, pos, RandomOffset(2.5f, 3.5f), light);
        if (li != null) li.SetModel(new LootModel(def, count));
    }

    public static LootItem DropAutoPickup(LootModel model, Vector2 center, Vector2 offset)
    {
        var li = _drop(ConfigGame.I.Loot.AutoPickup, center, offset, false);
        if (li != null) li.SetModel(model);
        return li;
    }

    public static void DropFert(Vector3 pos) => DropAutoPickup(WorldCatalogue.Fert, 1, pos);

    // A loot item taken by interacting with it (choices at camps); it does not vanish.
    public static LootItem DropSelectable(LootModel model, Vector2 center, Vector2 offset)
    {
        var li = _drop(ConfigGame.I.Loot.Selectable, center, offset, true);
        if (li == null) return null;
        li.SetModel(model);
        li.ForceNoVanish = true;
        li.DisableInteraction();
        return li;
    }

    private static LootItem _drop(GameObject lootPrefab, Vector2 center, Vector2 offset, bool dontPlaySound)
    {
        if (lootPrefab == null) return null;
        var go = SimplePool.Spawn(lootPrefab, center, Quaternion.identity);
        var li = go.GetComponent<LootItem>();
        if (li == null) return null;
        li.Init(center, offset);
        if (!dontPlaySound) Sounds.Get(Sounds.Drop).PlayOneShot(center);
        return li;
    }
}

// Drops loot from a table (e.g. when its owner dies).
public partial class LootTableDropper : MonoBehaviour
{
    private readonly List<ILootDef> _table = new List<ILootDef>();
    private float _chance = 1f;

    public void Init(IEnumerable<ILootDef> table, float chance)
    {
        _table.Clear();
        if (table != null) _table.AddRange(table.Where(d => d != null));
        _chance = chance;
    }

    public void Init(ILootDef def) => Init(new[] { def }, 1f);

    public void Drop()
    {
        foreach (var def in _table)
            if (UnityEngine.Random.value <= _chance) LootItemFuncs.DropAutoPickup(def, 1, transform.position);
    }
}

// A wild sprout: stepping on it forages it (it drops its loot and is gone).
public partial class Forageable : MonoBehaviour
{
    public float Radius = 0.6f;

    private void Update()
    {
        var p = PlayerComp.I;
        if (p == null || ((Vector2)p.transform.position - (Vector2)transform.position).sqrMagnitude > Radius * Radius) return;
        LootItemFuncs.DropAutoPickup(WorldCatalogue.Forage, 1, transform.position);
        Destroy(gameObject);
    }
}
