// Game stand-in: the player's grid work items (till, plant, harvest, cut, break crust, turrets, beds, power sow) and the tractors.
using System.Collections;
using System.Collections.Generic;
using Atomicrops.Core;
using Atomicrops.Game.Crops;
using Atomicrops.Game.Data;
using Atomicrops.Game.Player;
using SharedLib;
using UnityEngine;

namespace Atomicrops.Crops.Nurture
{
    // A piece of grid work: it takes Duration seconds of work, then CompleteWork changes the farm.
    public abstract partial class WorkItemBase : IPlayerGridWorkItem
    {
        public Int2 Coord;
        public float Duration = 0.25f;
        private float _worked;

        public Int2 GetCoord() => Coord;
        public abstract PlayerGridWorkType GetWorkType();

        public bool Work(float dt)
        {
            _worked += dt;
            if (_worked < Duration) return false;
            CompleteWork();
            return true;
        }

        public abstract void CompleteWork();

        protected static GameData Data => GameData.I;
        protected static CropsController Crops => SingletonSceneScope<CropsController>.I;
    }

    public partial class WorkItemTill : WorkItemBase
    {
        public WorkItemTill() { }
        public WorkItemTill(Int2 coord) { Coord = coord; }
        public override PlayerGridWorkType GetWorkType() => PlayerGridWorkType.Till;

        public override void CompleteWork()
        {
            var cc = Crops;
            if (cc != null) cc.Till(Coord);
        }
    }

    public partial class WorkItemPlant : WorkItemBase
    {
        public CropDef Crop;
        public WorkItemPlant() { }
        public WorkItemPlant(Int2 coord, CropDef crop) { Coord = coord; Crop = crop; }
        public override PlayerGridWorkType GetWorkType() => PlayerGridWorkType.Plant;

        // Seeds go on tilled soil with no crop.
        public override void CompleteWork()
        {
            var cc = Crops;
            if (cc != null && cc.GetSoil(Coord) != null && cc.GetCrop(Coord) == null)
                cc.AddCrop(Crop, Coord, false, AddRemoveReason.Player, null);
        }
    }

    public partial class WorkItemHarvest : WorkItemBase
    {
        public WorkItemHarvest() { }
        public WorkItemHarvest(Int2 coord) { Coord = coord; }
        public override PlayerGridWorkType GetWorkType() => PlayerGridWorkType.Harvest;

        public override void CompleteWork()
        {
            // Only a crop with fruits is harvested.
            var crop = Crops != null ? Crops.GetCrop(Coord) : null;
            if (crop != null && crop.FruitsCount.Get() > 0) Crops.HarvestCrop(crop);
        }
    }

    public partial class WorkItemCutWeed : WorkItemBase
    {
        public WorkItemCutWeed() { }
        public WorkItemCutWeed(Int2 coord) { Coord = coord; }
        public override PlayerGridWorkType GetWorkType() => PlayerGridWorkType.WeedCut;

        public override void CompleteWork()
        {
            var weed = Data.Weeds.Get(Coord);
            if (weed == null) return;
            var reason = weed.GetWeedType() == WeedTypeEnum.Forageable ? WeedRemoveReason.Foraged : WeedRemoveReason.Cut;
            Data.Weeds.Remove(weed, reason, WeedCutSource.Player, null, Vector2.zero);
        }
    }

    public partial class WorkItemBreakCrust : WorkItemBase
    {
        public WorkItemBreakCrust() { }
        public WorkItemBreakCrust(Int2 coord) { Coord = coord; }
        public override PlayerGridWorkType GetWorkType() => PlayerGridWorkType.Mine;

        public override void CompleteWork()
        {
            var crust = Data.SoilCrustCollection.Get(Coord);
            if (crust != null) Data.SoilCrustCollection.Remove(crust, null);
        }
    }

    // Cuts down the crop on the tile (a fruit tree, or any crop uprooted).
    public partial class WorkItemCutTree : WorkItemBase
    {
        public WorkItemCutTree() { }
        public WorkItemCutTree(Int2 coord) { Coord = coord; }
        public override PlayerGridWorkType GetWorkType() => PlayerGridWorkType.WeedCut;

        public override void CompleteWork()
        {
            var crop = Data.CropSystemData.Crops.Get(Coord);
            if (crop != null) Data.CropSystemData.Crops.Remove(crop, new AddRemoveData { Reason = AddRemoveReason.Player });
        }
    }

    public partial class WorkItemPowerSow : WorkItemBase
    {
        public List<Int2> Coords = new List<Int2>();
        public CropDef Crop;
        public WorkItemPowerSow() { }

        public WorkItemPowerSow(List<Int2> coords, CropDef crop)
        {
            Coords = coords;
            Crop = crop;
            if (coords.Count > 0) Coord = coords[0];
        }

        public override PlayerGridWorkType GetWorkType() => PlayerGridWorkType.Plant;
        public override void CompleteWork() => SingletonSceneScopeAutoLoad<PowerSowController>.I.PowerSow(Coords, Crop);
    }

    public partial class WorkItemTurret : WorkItemBase
    {
        public string Type = "Torreta";
        public WorkItemTurret() { }
        public WorkItemTurret(Int2 coord) { Coord = coord; }
        public override PlayerGridWorkType GetWorkType() => PlayerGridWorkType.Turret;

        public override void CompleteWork()
        {
            if (CropsController.IsFree(Data, Coord)) Data.Turrets.Add(new TurretModel { Type = Type }, Coord, null);
        }
    }

    public partial class WorkItemUprootTurret : WorkItemBase
    {
        public WorkItemUprootTurret() { }
        public WorkItemUprootTurret(Int2 coord) { Coord = coord; }
        public override PlayerGridWorkType GetWorkType() => PlayerGridWorkType.Turret;

        public override void CompleteWork()
        {
            var t = Data.Turrets.Get(Coord);
            if (t != null) Data.Turrets.Remove(t, new AddRemoveData { Reason = AddRemoveReason.Player });
        }
    }

    public partial class WorkItemGardenBed : WorkItemBase
    {
        public WorkItemGardenBed() { }
        public WorkItemGardenBed(Int2 coord) { Coord = coord; }
        public override PlayerGridWorkType GetWorkType() => PlayerGridWorkType.Turret;

        public override void CompleteWork()
        {
            if (CropsController.IsFree(Data, Coord)) Data.GardenBeds.Add(new GardenBedModel(), Coord, true);
        }
    }

    // A tractor drives along a row from Origin, a tile per step, then goes away.
    public abstract partial class TractorBase : MonoBehaviour
    {
        public Int2 Origin;
        public int Length = 6;
        public float StepSeconds = 0.2f;

        protected Int2 Tile(int i) => new Int2(Origin.x + i, Origin.y);
        protected static GameData Data => GameData.I;
        protected static CropsController Crops => SingletonSceneScope<CropsController>.I;

        protected object Step(Int2 c)
        {
            transform.position = GridCollectionUtils.GridCoordToWorldCoord(c);
            return new WaitForSeconds(StepSeconds);
        }
    }

    // Digs along the row, tilling free ground.
    public partial class TunnelerTractor : TractorBase
    {
        private void Start() => StartCoroutine(_go());

        private IEnumerator _go()
        {
            for (int i = 0; i < Length; i++)
            {
                var cc = Crops;
                if (cc != null) cc.Till(Tile(i));
                yield return Step(Tile(i));
            }
            Destroy(gameObject);
        }
    }

    // Breaks the crust on the row and tills what is free.
    public partial class MissileTractor : TractorBase
    {
        private void Start() => StartCoroutine(_seq());

        private IEnumerator _seq()
        {
            for (int i = 0; i < Length; i++)
            {
                if (Data.SoilCrustCollection.Get(Tile(i)) != null) _breakCrust(Tile(i));
                else _till(Tile(i));
                yield return Step(Tile(i));
            }
            OnCompleteTilling();
            OnComplete();
        }

        private void _breakCrust(Int2 c) => Data.SoilCrustCollection.Remove(c, null);

        private void _till(Int2 c)
        {
            var cc = Crops;
            if (cc != null) cc.Till(c);
        }

        // The tilled row gets a first watering of moisture.
        private void OnCompleteTilling()
        {
            for (int i = 0; i < Length; i++) Data.CropSystemData.Soil.Get(Tile(i))?.SetMoistStatus(true);
        }

        private void OnComplete() => Destroy(gameObject);
    }

    // Cuts the weeds on and beside the row.
    public partial class WackerTractor : TractorBase
    {
        private void Start() => StartCoroutine(_weedWack());

        private IEnumerator _weedWack()
        {
            for (int i = 0; i < Length; i++)
            {
                cutWeeds(Tile(i));
                yield return Step(Tile(i));
            }
            Destroy(gameObject);
        }

        private void cutWeeds(Int2 c)
        {
            for (int dy = -1; dy <= 1; dy++)
            {
                var at = new Int2(c.x, c.y + dy);
                if (Data.Weeds.Get(at) != null) Data.Weeds.Remove(at, WeedRemoveReason.Cut, WeedCutSource.Tractor, null, Vector2.right);
            }
        }
    }

    // Waters and ages the crops on the row, or (with a Seed) sows the free soil.
    public partial class SprinklerTractor : TractorBase
    {
        public CropDef Seed;
        public float AgeBonus = 5f;

        private void Start() => StartCoroutine(Seed != null ? _sequenceWithDropSeed() : _sequenceWithAgeCrops());

        private IEnumerator _sequenceWithAgeCrops()
        {
            for (int i = 0; i < Length; i++)
            {
                var crop = Data.CropSystemData.Crops.Get(Tile(i));
                if (crop != null)
                {
                    crop.SetToHasBeenWatered(CropModel.WaterSource.Tractor, GridCollectionUtils.GridCoordToWorldCoord(Tile(i)), gameObject);
                    crop.AddToAge(AgeBonus);
                }
                yield return Step(Tile(i));
            }
            Destroy(gameObject);
        }

        private IEnumerator _sequenceWithDropSeed()
        {
            for (int i = 0; i < Length; i++)
            {
                var cc = Crops;
                if (cc != null && cc.GetSoil(Tile(i)) != null && cc.GetCrop(Tile(i)) == null)
                    cc.AddCrop(Seed, Tile(i), false, AddRemoveReason.Tractor, null);
                yield return Step(Tile(i));
            }
            Destroy(gameObject);
        }
    }
}
