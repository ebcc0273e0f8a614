// Game stand-in: the farm's part of the run data (GameData), of its save (GameDataModel) and of the live params.
using System;
using System.Collections.Generic;
using Atomicrops.Core.SoDb2;
using Atomicrops.Core.Upgrades;
using Atomicrops.Crops;
using Atomicrops.Game.Crops;
using Atomicrops.Game.FertilizerSystem;
using Atomicrops.Game.SellableSystem;
using Atomicrops.Game.Upgrades;

namespace Atomicrops.Game.Data
{
    public partial class GameData
    {
        public CropSystemData CropSystemData = new CropSystemData();
        public WeedCollection Weeds = new WeedCollection();
        public SoilTopGridCollection SoilCrustCollection = new SoilTopGridCollection();
        public TurretCollection Turrets = new TurretCollection();
        public GardenBedGridCollection GardenBeds = new GardenBedGridCollection();
        public SellableCollection Sellables = new SellableCollection();
        public SellableCollection SeasonSellables = new SellableCollection();
        public FertilizerModel Fertilizer = new FertilizerModel();
        public UpgradesCollection Upgrades = new UpgradesCollection();

        // A new run's empty farm (the stand-in's NewGame then sows its first weeds and crust).
        public void ResetFarm(Int2 size)
        {
            CropSystemData = new CropSystemData();
            Weeds = new WeedCollection();
            SoilCrustCollection = new SoilTopGridCollection(size);
            Turrets = new TurretCollection();
            GardenBeds = new GardenBedGridCollection();
            Sellables = new SellableCollection();
            SeasonSellables = new SellableCollection();
            Fertilizer = new FertilizerModel(3);
            Upgrades = new UpgradesCollection();
        }

        public FarmModelSave SaveFarm()
        {
            var s = new FarmModelSave { CrustSize = SoilCrustCollection.Size, Fertilizer = Fertilizer.Get() };
            foreach (var c in CropSystemData.Crops.GetAll()) s.Crops.Add(c.Save());
            foreach (var c in CropSystemData.Soil.GetAll()) s.Soil.Add(new SoilModelSave { Coord = c.Coord, UsedTimes = c.UsedTimes, Moist = c.IsMoist() });
            foreach (var w in Weeds.GetAll()) s.Weeds.Add(w.Save());
            foreach (var c in SoilCrustCollection.GetAll()) s.Crust.Add(c.Coord);
            foreach (var t in Turrets.GetAll()) s.Turrets.Add(t.Save());
            foreach (var b in GardenBeds.GetAll()) s.Beds.Add(b.Save());
            s.Sellables = Sellables.Save();
            s.SeasonSellables = SeasonSellables.Save();
            foreach (var kv in Upgrades.GetStackCollection())
            {
                s.UpgradeIds.Add(kv.Key.GetId());
                s.UpgradeStacks.Add(kv.Value);
            }
            return s;
        }

        public void LoadFarm(FarmModelSave s)
        {
            ResetFarm(s.CrustSize.x > 0 ? s.CrustSize : new SoilTopGridCollection().Size);
            foreach (var c in s.Crops)
            {
                var m = new CropModel(c);
                if (m.GetDef() != null) CropSystemData.Crops.Put(m, c.Coord);
            }
            foreach (var c in s.Soil) CropSystemData.Soil.Put(new SoilModel(c.UsedTimes, c.Moist), c.Coord);
            foreach (var w in s.Weeds) Weeds.Put(new WeedModel(w), w.Coord);
            foreach (var c in s.Crust) SoilCrustCollection.Put(new SoilTopModel(), c);
            foreach (var t in s.Turrets) Turrets.Put(TurretModel.Load(t), t.Coord);
            foreach (var b in s.Beds) GardenBeds.Put(new GardenBedModel(b), b.Coord);
            Sellables = SellableCollection.Load(s.Sellables);
            SeasonSellables = SellableCollection.Load(s.SeasonSellables);
            Fertilizer = new FertilizerModel(s.Fertilizer);
            for (int i = 0; i < s.UpgradeIds.Count && i < s.UpgradeStacks.Count; i++)
                Upgrades.Add(SoDb2Utils.GetItem<UpgradeDef>(s.UpgradeIds[i]), s.UpgradeStacks[i]);
        }
    }

    public partial class GameDataModel
    {
        public FarmModelSave Farm = new FarmModelSave();
    }

    [Serializable]
    public partial class FarmModelSave
    {
        public List<CropModelSave> Crops = new List<CropModelSave>();
        public List<SoilModelSave> Soil = new List<SoilModelSave>();
        public List<WeedModelSave> Weeds = new List<WeedModelSave>();
        public Int2 CrustSize;
        public List<Int2> Crust = new List<Int2>();
        public List<TurretModelSave> Turrets = new List<TurretModelSave>();
        public List<GardenBedModelSave> Beds = new List<GardenBedModelSave>();
        public SellableCollectionSave Sellables = new SellableCollectionSave();
        public SellableCollectionSave SeasonSellables = new SellableCollectionSave();
        public int Fertilizer;
        public List<int> UpgradeIds = new List<int>();
        public List<int> UpgradeStacks = new List<int>();
    }

    [Serializable]
    public partial class SoilModelSave
    {
        public Int2 Coord;
        public int UsedTimes;
        public bool Moist;
    }
}

namespace Atomicrops.Game.ParamsSystem
{
    public partial class MetaParams
    {
        // Extra crop growth speed (0 = normal; upgrades add to it).
        public float CropGrowthSpeed;
    }
}
