// Game stand-in: the farm scene's controllers: crops (growth, soil, harvest), crop views, large crops, weeds, power sow, run-to-till, watering.
using System.Collections;
using System.Collections.Generic;
using Atomicrops.Core;
using Atomicrops.Core.Art;
using Atomicrops.Crops;
using Atomicrops.Game.Crops;
using Atomicrops.Game.Data;
using Atomicrops.Game.EnemySystem;
using Atomicrops.Game.ParamsSystem;
using Atomicrops.Game.Player;
using Atomicrops.Game.Scenes.Farm;
using SharedLib;
using UnityEngine;

namespace Atomicrops.Crops
{
    public partial class CropsController : SharedLib.SingletonSceneScope<CropsController>
    {
        public const int MaxSoilUses = 3;
        private CropView _view;

        private static GameData Data => GameData.I;
        private static CropGridCollection CropGrid => Data.CropSystemData.Crops;
        private static SoilGridCollection SoilGrid => Data.CropSystemData.Soil;

        // The farming area is the farm grid (the crust grid's size, from (0, 0)).
        public bool IsInFarmingArea(Int2 c) => Data.SoilCrustCollection.InRange(c);

        public CropModel GetCrop(Int2 c) => CropGrid.Get(c);
        public SoilModel GetSoil(Int2 c) => SoilGrid.Get(c);

        public CropView GetCropView()
        {
            if (_view == null) _view = GetComponent<CropView>();
            if (_view == null) _view = gameObject.AddComponent<CropView>();
            return _view;
        }

        // Tills a size x size square from coord.
        public void AddSoil(Int2 coord, int size, AddRemoveData data, bool moist)
        {
            for (int x = 0; x < Mathf.Max(1, size); x++)
                for (int y = 0; y < Mathf.Max(1, size); y++)
                    AddSoil(new Int2(coord.x + x, coord.y + y), moist, 0, data);
        }

        public SoilModel AddSoil(Int2 coord, bool moist, int usedTimes, AddRemoveData data)
        {
            var m = new SoilModel(usedTimes, moist);
            SoilGrid.Add(m, coord, data);
            return SoilGrid.Get(coord) == m ? m : null;
        }

        public CropModel AddCrop(CropDef def, Int2 coord, bool isLarge, AddRemoveReason reason, AddRemoveData data)
        {
            if (def == null) return null;
            var m = new CropModel(def, coord, isLarge);
            CropGrid.Add(m, coord, data ?? new AddRemoveData { Reason = reason });
            return CropGrid.Get(coord) == m ? m : null;
        }

        // Free ground: in the area and nothing on it.
        public static bool IsFree(GameData d, Int2 c) =>
            d.SoilCrustCollection.InRange(c) && d.CropSystemData.Crops.Get(c) == null && d.CropSystemData.Soil.Get(c) == null &&
            d.Weeds.Get(c) == null && d.SoilCrustCollection.Get(c) == null && d.Turrets.Get(c) == null && d.GardenBeds.Get(c) == null;

        // What tilling does: new soil on free ground.
        public SoilModel Till(Int2 c) => IsFree(Data, c) ? AddSoil(c, false, 0, new AddRemoveData { Reason = AddRemoveReason.Player }) : null;

        // Takes the fruits (they drop as loot), uses the soil once; a crop that does not regrow is gone.
        public void HarvestCrop(CropModel model)
        {
            if (model == null || model.FruitsCount.Get() <= 0) return;
            int fruits = model.FruitsCount.Get();
            var def = model.GetDef();
            var coord = model.Coord;
            model.FruitsCount.Set(0);
            model.TriggerOnHarvest();
            LootItemFuncs.DropAutoPickup(def, fruits, model.GetWorldPosition(), light: false);
            if (!def.Regrows) CropGrid.Remove(model, new AddRemoveData { Reason = AddRemoveReason.Harvest });
            var soil = GetSoil(coord);
            if (soil == null) return;
            soil.SetUsedTimes(soil.UsedTimes + 1, model);
            if (soil.UsedTimes >= MaxSoilUses && GetCrop(coord) == null) SoilGrid.Remove(soil, null);
        }

        // Grows every crop: watered ones age, thirsty ones dry their soil; burning ones lose health.
        public void Grow(float dt)
        {
            foreach (var c in CropGrid.GetAll())
            {
                if (c.GetIsOnFire())
                {
                    c.SetCurrentHealth(c.GetCurrentHealth() - dt);
                    if (c.GetCurrentHealth() <= 0f)
                    {
                        CropGrid.Remove(c, new AddRemoveData { Reason = AddRemoveReason.Destroyed });
                        continue;
                    }
                }
                if (!c.IsWaterNeeded())
                {
                    c.AddToAge(dt);
                    continue;
                }
                c.AgeWithoutWater += dt;
                var soil = GetSoil(c.Coord);
                if (soil != null && soil.IsMoist()) soil.SetMoistStatus(false);
            }
        }

        private void Update() => Grow(Time.deltaTime * (1f + LiveParams.Meta.CropGrowthSpeed));
    }

    // One object per crop, so that water streams and the player's tools can point at it.
    public partial class CropView : MonoBehaviour
    {
        private CropGridCollection _bound;
        private readonly Dictionary<Int2, CropViewItem> _items = new Dictionary<Int2, CropViewItem>();

        public CropViewItem GetAt(Int2 coord)
        {
            Bind();
            return _items.TryGetValue(coord, out var i) && i != null ? i : null;
        }

        private void Update() => Bind();

        // Follows the live crop grid (a loaded save replaces it).
        private void Bind()
        {
            var grid = GameData.I.CropSystemData.Crops;
            if (grid == _bound) return;
            Unbind();
            foreach (var i in _items.Values)
                if (i != null) Destroy(i.gameObject);
            _items.Clear();
            _bound = grid;
            grid.OnAdded += Added;
            grid.OnRemoved += Removed;
            foreach (var m in grid.GetAll()) Added(m);
        }

        private void Unbind()
        {
            if (_bound == null) return;
            _bound.OnAdded -= Added;
            _bound.OnRemoved -= Removed;
            _bound = null;
        }

        private void Added(CropModel m)
        {
            if (_items.TryGetValue(m.Coord, out var old) && old != null) Destroy(old.gameObject);
            var go = new GameObject("Crop " + (m.GetDef() != null ? m.GetDef().name : "?"));
            go.transform.SetParent(transform, false);
            go.transform.position = m.GetWorldPosition();
            go.AddComponent<WaterStreamEndAttachment>();
            var item = go.AddComponent<CropViewItem>();
            item.Init(m);
            _items[m.Coord] = item;
        }

        private void Removed(CropModel m)
        {
            if (!_items.TryGetValue(m.Coord, out var i) || i == null || i.GetModel() != m) return;
            Destroy(i.gameObject);
            _items.Remove(m.Coord);
        }

        private void OnDestroy() => Unbind();
    }

    public partial class CropViewItem : MonoBehaviour
    {
        private CropModel _model;
        public void Init(CropModel model) => _model = model;
        public CropModel GetModel() => _model;
    }
}

namespace Atomicrops.Crops.Nurture
{
    // Four ripe crops of one kind in a 2x2 square become one large crop (at the square's lower-left tile).
    public partial class LargeCropController2 : MonoBehaviour
    {
        private float _next;

        private void Update()
        {
            if (Time.time < _next) return;
            _next = Time.time + 1f;
            foreach (var c in GameData.I.CropSystemData.Crops.GetAll())
                if (c._collection != null) _checkModel(c);
        }

        private void _checkModel(CropModel model)
        {
            var cc = SingletonSceneScope<CropsController>.I;
            if (cc == null || model.IsLarge || !model.IsRipe()) return;
            var square = new List<CropModel>();
            for (int x = 0; x < 2; x++)
                for (int y = 0; y < 2; y++)
                {
                    var c = cc.GetCrop(new Int2(model.Coord.x + x, model.Coord.y + y));
                    if (c == null || c.IsLarge || !c.IsRipe() || c.GetDef() != model.GetDef()) return;
                    square.Add(c);
                }
            var grid = GameData.I.CropSystemData.Crops;
            foreach (var c in square) grid.Remove(c, new AddRemoveData { Reason = AddRemoveReason.Merged });
            var large = cc.AddCrop(model.GetDef(), model.Coord, true, AddRemoveReason.Merged, null);
            large?.AddToAge(model.CurrentAge);
        }
    }
}

namespace Atomicrops.Game.Crops
{
    // Weeds grow a stage at a time; each farm day sprouts new ones (and a new season some crust).
    public partial class WeedController : MonoBehaviour
    {
        public float StageSeconds = 30f;

        private void OnEnable() => FarmSceneManager.DayStarting += DayStarting;
        private void OnDisable() => FarmSceneManager.DayStarting -= DayStarting;

        private void DayStarting()
        {
            if (GameDate.GetDayOfSeason() == 1) SeasonStartPopulate();
            DailyStartPopulate();
        }

        public void DailyStartPopulate() => Populate(GameData.I, 3, 0, false);
        public void SeasonStartPopulate() => Populate(GameData.I, 4, 3, true);

        // Sprouts weeds (the first one forageable if asked) and crust on free ground of the farm.
        public static void Populate(GameData d, int weeds, int crust, bool forageable)
        {
            for (int i = 0; i < weeds + crust; i++)
            {
                var size = d.SoilCrustCollection.Size;
                for (int tries = 0; tries < 30; tries++)
                {
                    var c = new Int2(Random.Range(0, size.x), Random.Range(0, size.y));
                    if (!CropsController.IsFree(d, c)) continue;
                    if (i >= weeds) d.SoilCrustCollection.Add(new SoilTopModel(), c);
                    else d.Weeds.Add(new WeedModel(forageable && i == 0 ? WeedTypeEnum.Forageable : (WeedTypeEnum)Random.Range(0, 2)), c);
                    break;
                }
            }
        }

        private void Update()
        {
            foreach (var w in GameData.I.Weeds.GetAll()) _ageWeed(w, Time.deltaTime);
            _forageUnderfoot();
        }

        // Stepping on a forageable weed forages it: it goes and drops its sprout.
        private void _forageUnderfoot()
        {
            var p = PlayerComp.I;
            var c = p != null ? GridCollectionUtils.WorldPointToGridCoord(p.transform.position) : default(Int2);
            var weed = p != null ? GameData.I.Weeds.Get(c) : null;
            if (weed == null || weed.GetWeedType() != WeedTypeEnum.Forageable) return;
            GameData.I.Weeds.Remove(weed, WeedRemoveReason.Foraged, WeedCutSource.Step, null, Vector2.zero);
            LootItemFuncs.DropAutoPickup(WorldCatalogue.Forage, 1, GridCollectionUtils.GridCoordToWorldCoord(c));
        }

        private void _ageWeed(WeedModel weed, float dt)
        {
            if (weed.Stage >= WeedModel.MaxStage) return;
            weed.Age += dt;
            if (weed.Age >= StageSeconds) _timedGrowComplete(weed);
        }

        private void _timedGrowComplete(WeedModel weed)
        {
            weed.Age = 0f;
            weed.Stage++;
            weed.Changed();
            // A grown plain weed may flower.
            if (weed.Stage >= WeedModel.MaxStage && weed.GetWeedType() == WeedTypeEnum.Normal && Random.value < 0.25f)
                UpgradeWeedToFlower(weed);
        }

        public void UpgradeWeedToFlower(WeedModel weed)
        {
            if (weed != null) weed.SetWeedType(WeedTypeEnum.Flower);
        }
    }
}

namespace Atomicrops.Game.Player
{
    // The power sow: sows a row of tiles one step at a time; each sown tile hurts the monsters on it.
    public partial class PowerSowController : MonoBehaviour
    {
        public float StepSeconds = 0.15f;
        public float DamageRadius = 1f;
        public int Damage = 2;

        public void PowerSow(List<Int2> coords, CropDef crop)
        {
            if (coords != null && crop != null) StartCoroutine(_powerSow(new List<Int2>(coords), crop));
        }

        private IEnumerator _powerSow(List<Int2> coords, CropDef crop)
        {
            foreach (var c in coords)
            {
                yield return new WaitForSeconds(StepSeconds);
                var cc = SingletonSceneScope<CropsController>.I;
                if (cc == null) yield break;
                if (cc.GetSoil(c) != null && cc.GetCrop(c) == null) cc.AddCrop(crop, c, false, AddRemoveReason.Player, null);
                StartCoroutine(_damage(GridCollectionUtils.GridCoordToWorldCoord(c)));
            }
        }

        private IEnumerator _damage(Vector2 pos)
        {
            yield return null;
            foreach (var e in FindObjectsOfType<Enemy>())
            {
                Vector2 to = (Vector2)e.transform.position - pos;
                if (to.magnitude <= DamageRadius) e.DoDamage(Damage, 1f, to.normalized);
            }
        }
    }

    public static partial class PowerSowUtils
    {
        public static bool IsPowerSowEnabledForCrop(CropDef def) => def != null && def.PowerSowEnabled;
    }

    // Tills the tile under its owner's feet while running (the player's when the run-to-till ability is on).
    public partial class RunToTill : MonoBehaviour
    {
        public bool NotPlayer;

        private void Update() => UpdateEveryFrame();

        private void UpdateEveryFrame()
        {
            if (!NotPlayer && !LiveParams.Player.RunToTill) return;
            var cc = SingletonSceneScope<CropsController>.I;
            if (cc == null) return;
            var player = NotPlayer ? null : GetComponentInParent<PlayerComp>();
            Vector2 feet = player != null ? (Vector2)player.Anchors.Feet : (Vector2)transform.position;
            cc.Till(GridCollectionUtils.WorldPointToGridCoord(feet));
        }
    }

    // The player's watering can: points a stream at a crop and waters it.
    public partial class AutoWaterer : MonoBehaviour
    {
        public GameObject WaterStreamPrefab;
        public float StreamSeconds = 1f;
        private WaterStreamEndAttachment _currentWaterTarget;
        private WaterStream _stream;
        private float _until;

        public void Water(CropModel crop)
        {
            if (crop == null) return;
            var cc = SingletonSceneScope<CropsController>.I;
            var view = cc != null ? cc.GetCropView().GetAt(crop.Coord) : null;
            StopStream();
            _currentWaterTarget = view != null ? view.GetComponent<WaterStreamEndAttachment>() : null;
            _until = Time.time + StreamSeconds;
            if (_currentWaterTarget != null && WaterStreamPrefab != null)
            {
                var go = Instantiate(WaterStreamPrefab);
                go.SetActive(true);
                _stream = go.GetComponent<WaterStream>();
                if (_stream != null) _stream.SetTarget(_currentWaterTarget, transform);
            }
            crop.SetToHasBeenWatered(CropModel.WaterSource.Player, transform.position, gameObject);
        }

        private void Update()
        {
            if (_currentWaterTarget != null && Time.time >= _until) StopStream();
        }

        private void StopStream()
        {
            _currentWaterTarget = null;
            if (_stream != null) _stream.Kill();
            _stream = null;
        }
    }
}

namespace Atomicrops.Core.Art
{
    // Where a water stream ends (one on each crop view).
    public partial class WaterStreamEndAttachment : MonoBehaviour
    {
    }

    // A water stream from a muzzle to its end attachment.
    public partial class WaterStream : MonoBehaviour
    {
        private WaterStreamEndAttachment _target;
        private Transform _muzzle;

        public void SetTarget(WaterStreamEndAttachment target, Transform muzzle)
        {
            _target = target;
            _muzzle = muzzle;
            LateUpdate();
        }

        public void Kill() => Destroy(gameObject);

        private void LateUpdate()
        {
            if (_target == null || _muzzle == null) return;
            transform.position = (_muzzle.position + _target.transform.position) * 0.5f;
        }
    }
}
