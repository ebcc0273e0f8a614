// Game stand-in: shops: their defs, stock (loot for sale with costs), restocking, buying through the shop's view, the gun and gamble shops.
using System;
using System.Collections.Generic;
using System.Linq;
using Atomicrops.Core.Models;
using Atomicrops.Core.SoDb2;
using Atomicrops.Game.Data;
using Atomicrops.Game.Loot;
using Atomicrops.Game.Player;
using UnityEngine;
using Sel = Atomicrops.Core.InGameSelectable.InGameSelectable;

namespace Atomicrops.Game.ShopSystem
{
    // A shop's definition: how many slots and what it can stock (BaseCost > 0 overrides the stock's own price).
    public partial class ShopDef : SoDb2Item
    {
        public int Slots = 3;
        public int BaseCost;
        public CostType CostType;
        public List<SoDb2Item> Stock = new List<SoDb2Item>();
    }

    public partial class ShopModel
    {
        public ShopDef Def;
        public LootModel[] LootForSale = new LootModel[0];
        public event Action<int> OnSlotChanged;

        public ShopModel() { }

        public ShopModel(ShopDef def)
        {
            Def = def;
            LootForSale = new LootModel[def != null ? def.Slots : 0];
        }

        public void SetLoot(LootModel model, int slotIdx)
        {
            if (slotIdx < 0 || slotIdx >= LootForSale.Length) return;
            LootForSale[slotIdx] = model;
            OnSlotChanged?.Invoke(slotIdx);
        }

        public void RemoveLoot(LootModel model)
        {
            int i = model == null ? -1 : Array.IndexOf(LootForSale, model);
            if (i < 0) return;
            LootForSale[i] = null;
            OnSlotChanged?.Invoke(i);
        }

        // Every slot gets a new random item from the def's stock.
        public void Restock()
        {
            var stock = Def != null ? Def.Stock.Where(s => s != null).ToList() : new List<SoDb2Item>();
            for (int i = 0; i < LootForSale.Length; i++)
            {
                if (stock.Count == 0) { SetLoot(null, i); continue; }
                var m = LootModelGenerator.GenerateLootModel(stock[UnityEngine.Random.Range(0, stock.Count)], 1, true, true, LootCollectionIdsEnum.Mainline);
                if (Def.BaseCost > 0) m.Cost = Def.BaseCost;
                m.CostType = Def.CostType;
                SetLoot(m, i);
            }
        }

        public List<LootModelSave> Save() => LootForSale.Select(l => l != null ? l.Save() : new LootModelSave { DefId = 0 }).ToList();

        public void Load(List<LootModelSave> slots)
        {
            LootForSale = new LootModel[Math.Max(Def != null ? Def.Slots : 0, slots?.Count ?? 0)];
            for (int i = 0; slots != null && i < slots.Count; i++)
                LootForSale[i] = slots[i] != null && slots[i].DefId != 0 ? new LootModel(slots[i]) : null;
        }

        // The wallet this shop's costs come out of.
        public static IntModel Wallet(CostType type) =>
            type == CostType.Roses ? GameData.I.Roses : type == CostType.SeedKeys ? GameData.I.SeedKeys : GameData.I.Money;
    }

    // The shops that may show up in a run, by their def (GameData.EligibleShops).
    public partial class EligibleShopCollection
    {
        private readonly Dictionary<ShopDef, ShopModel> _shops = new Dictionary<ShopDef, ShopModel>();

        public IEnumerable<KeyValuePair<ShopDef, ShopModel>> GetAll() => _shops;

        public ShopModel Get(ShopDef def) => def != null && _shops.TryGetValue(def, out var m) ? m : null;

        public ShopModel Add(ShopDef def)
        {
            var m = new ShopModel(def);
            _shops[def] = m;
            return m;
        }

        public void Clear() => _shops.Clear();
    }

    // A shop counter: one selectable stand per slot; using one buys what it holds.
    public partial class ShopView : MonoBehaviour
    {
        // Public GameData field name of the shop, or "E" + def id for an eligible shop.
        public string ShopKey;
        private readonly List<GameObject> _stands = new List<GameObject>();

        public ShopModel GetModel() => ShopKeys.Get(GameData.I, ShopKey);

        private void Update()
        {
            var m = GetModel();
            int n = m != null ? m.LootForSale.Length : 0;
            while (_stands.Count < n)
            {
                int slot = _stands.Count;
                var go = new GameObject("Slot" + slot);
                go.transform.SetParent(transform, false);
                go.transform.localPosition = new Vector3(slot * 1.5f, 0f, 0f);
                go.AddComponent<SpriteRenderer>();
                var sel = go.AddComponent<Sel>();
                sel.DoProximity = true;
                sel.Radius = 0.7f;
                sel.OnInteracted += () => _onItemInteractionCallback(slot);
                _stands.Add(go);
            }
            for (int i = 0; i < _stands.Count; i++)
            {
                bool on = i < n && m.LootForSale[i] != null;
                if (_stands[i].activeSelf != on) _stands[i].SetActive(on);
            }
        }

        public void ManualInteract(int slot) => _onItemInteractionCallback(slot);

        // Buying: pay the cost, take the item off the shelf, get it.
        private void _onItemInteractionCallback(int slot)
        {
            var shop = GetModel();
            if (shop == null || slot < 0 || slot >= shop.LootForSale.Length) return;
            var loot = shop.LootForSale[slot];
            if (loot == null) return;
            var data = GameData.I;
            var wallet = ShopModel.Wallet(loot.CostType);
            if (wallet.Get() < loot.Cost)
            {
                InGameText.FloatUpFromPlayerLocalized("UI_NotEnoughMoney", true);
                return;
            }
            wallet.Add(-loot.Cost);
            shop.RemoveLoot(loot);
            if (shop == data.WeaponShop) data.DidPurchaseGunOnDay = data.Day.Get();
            var p = PlayerComp.I;
            LootApply.ApplyWithFx(loot, p != null ? (Vector2)p.transform.position : (Vector2)transform.position);
        }
    }

    // Finds a shop by its key (see ShopView.ShopKey).
    public static partial class ShopKeys
    {
        public static readonly System.Reflection.FieldInfo[] Fields =
            typeof(GameData).GetFields().Where(f => f.FieldType == typeof(ShopModel)).ToArray();

        public static ShopModel Get(GameData d, string key)
        {
            if (d == null || string.IsNullOrEmpty(key)) return null;
            if (key[0] == 'E' && int.TryParse(key.Substring(1), out int id))
                return d.EligibleShops?.GetAll().FirstOrDefault(kv => kv.Key != null && kv.Key.GetId() == id).Value;
            var f = Fields.FirstOrDefault(x => x.Name == key);
            return f != null ? f.GetValue(d) as ShopModel : null;
        }

        public static IEnumerable<KeyValuePair<string, ShopModel>> All(GameData d)
        {
            foreach (var f in Fields) yield return new KeyValuePair<string, ShopModel>(f.Name, f.GetValue(d) as ShopModel);
            if (d.EligibleShops != null)
                foreach (var kv in d.EligibleShops.GetAll()) yield return new KeyValuePair<string, ShopModel>("E" + kv.Key.GetId(), kv.Value);
        }
    }
}

namespace Atomicrops.Game.Weapons
{
    // The gun shop in town: stocked when first opened, restocked on demand.
    public partial class GunShop : MonoBehaviour
    {
        public void Start()
        {
            var shop = GameData.I.WeaponShop;
            if (shop != null && shop.LootForSale.All(l => l == null)) Restock();
        }

        public void Restock() => GameData.I.WeaponShop?.Restock();
    }
}

namespace Atomicrops.Game.Stats
{
    // The gamble shop's stand in town (its look is borrowed by other stands).
    public partial class GambleShop : MonoBehaviour
    {
    }
}
