// Game stand-in: the world part of the run data (GameData: map objects, shops, friends), of its save (GameDataModel) and of ConfigGame.
using System;
using System.Collections.Generic;
using System.Linq;
using Atomicrops.Core.SoDb2;
using Atomicrops.Game.Loot;
using Atomicrops.Game.ShopSystem;
using UnityEngine;

namespace Atomicrops.Game.Data
{
    public partial class GameData
    {
        public Dictionary<MvgTypes, MvgWrapperModel> Mvgs = new Dictionary<MvgTypes, MvgWrapperModel>();
        public ShopModel SeedShop = new ShopModel();
        public ShopModel WeaponShop = new ShopModel();
        public EligibleShopCollection EligibleShops = new EligibleShopCollection();
        public FriendCollection Friends = new FriendCollection();

        public void SaveWorld(GameDataModel m)
        {
            m.Mvgs = Mvgs.TryGetValue(MvgTypes.Main, out var w) && w != null ? w.GetCollection().Save() : new List<MvgModelSave>();
            m.Shops = ShopKeys.All(this).Where(kv => kv.Value != null)
                .Select(kv => new ShopSave { Key = kv.Key, DefId = kv.Value.Def != null ? kv.Value.Def.GetId() : 0, Slots = kv.Value.Save() })
                .ToList();
            m.FriendIds = Friends != null ? Friends.Save() : new List<int>();
        }

        public void LoadWorld(GameDataModel m)
        {
            var main = new MvgWrapperModel();
            main.GetCollection().Load(m.Mvgs);
            Mvgs = new Dictionary<MvgTypes, MvgWrapperModel> { [MvgTypes.Main] = main };
            EligibleShops = new EligibleShopCollection();
            foreach (var s in m.Shops ?? new List<ShopSave>())
            {
                var def = SoDb2Utils.GetItem<ShopDef>(s.DefId);
                if (s.Key.StartsWith("E"))
                {
                    if (def != null) EligibleShops.Add(def).Load(s.Slots);
                    continue;
                }
                var f = ShopKeys.Fields.FirstOrDefault(x => x.Name == s.Key);
                if (f == null) continue;
                var shop = new ShopModel(def);
                shop.Load(s.Slots);
                f.SetValue(this, shop);
            }
            Friends = FriendCollection.Load(m.FriendIds);
        }
    }

    public partial class GameDataModel
    {
        public List<MvgModelSave> Mvgs = new List<MvgModelSave>();
        public List<ShopSave> Shops = new List<ShopSave>();
        public List<int> FriendIds = new List<int>();
    }

    [Serializable]
    public partial class ShopSave
    {
        public string Key;
        public int DefId;
        public List<LootModelSave> Slots = new List<LootModelSave>();
    }
}

public partial class ConfigLoot
{
    // Loot taken by interacting with it (the choices at camps).
    public GameObject Selectable;
}
