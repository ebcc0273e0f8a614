// Game stand-in: crop definitions, crop models, the farm's grid collections (crops, soil) and their save forms.
using System;
using System.Collections.Generic;
using Atomicrops.Core;
using Atomicrops.Core.Models;
using Atomicrops.Core.SoDb2;
using Atomicrops.Game.Data;
using SharedLib;
using UnityEngine;

namespace Atomicrops.Crops
{
    public enum AddRemoveReason : byte
    {
        None,
        Player,
        Tractor,
        Friend,
        Harvest,
        Destroyed,
        Merged
    }

    public enum CropHappinessSourceEnum : byte
    {
        None,
        Player,
        Friend,
        Ability,
        Tractor
    }

    public partial class AddRemoveData
    {
        public AddRemoveReason Reason;
    }

    public partial class CropDef : SoDb2Item
    {
        public float GrowTime = 40f;     // age (seconds of watered growth) at which it ripens
        public float WaterEvery = 20f;   // age it grows on one watering
        public int Fruits = 2;
        public bool Regrows;
        public bool PowerSowEnabled = true;
        public float Health = 3f;
        public SellableDef Sellable;
    }

    public static partial class CropDefLoader
    {
        public static List<CropDef> GetCrops() => SoDb2Utils.GetAllByType<CropDef>();
    }

    // Something that sits on one tile of a grid collection.
    public interface IGridItem
    {
        Int2 Coord { get; }
        void SetGrid(Int2 coord, object collection);
    }

    // Storage shared by the farm's grid collections; the public Add/Remove live on each collection.
    public abstract partial class GridStore<T> where T : class, IGridItem
    {
        protected readonly Dictionary<Int2, T> _grid = new Dictionary<Int2, T>();
        public event Action<T> OnAdded;
        public event Action<T> OnRemoved;

        public T Get(Int2 coord) => _grid.TryGetValue(coord, out var m) ? m : null;
        public List<T> GetAll() => new List<T>(_grid.Values);
        public int Count => _grid.Count;

        // Stores without events (loading a save).
        public void Put(T model, Int2 coord)
        {
            if (_grid.TryGetValue(coord, out var old) && old != model) old.SetGrid(coord, null);
            model.SetGrid(coord, this);
            _grid[coord] = model;
        }

        protected void _add(T model, Int2 coord)
        {
            if (model == null) return;
            Put(model, coord);
            OnAdded?.Invoke(model);
        }

        protected bool _remove(T model)
        {
            if (model == null || Get(model.Coord) != model) return false;
            _grid.Remove(model.Coord);
            model.SetGrid(model.Coord, null);
            OnRemoved?.Invoke(model);
            return true;
        }
    }

    public partial class CropGridCollection : GridStore<CropModel>
    {
        public void Add(CropModel model, Int2 coord, AddRemoveData Data) => _add(model, coord);
        public void Remove(CropModel model, AddRemoveData Data) => _remove(model);
    }

    public partial class SoilGridCollection : GridStore<SoilModel>
    {
        public void Add(SoilModel model, Int2 coord, AddRemoveData data) => _add(model, coord);
        public void Remove(SoilModel model, FriendModel friend) => _remove(model);
    }

    // The two grids the crop system owns.
    public partial class CropSystemData
    {
        public CropGridCollection Crops = new CropGridCollection();
        public SoilGridCollection Soil = new SoilGridCollection();
    }

    [Serializable]
    public partial class CropModelSave
    {
        public Int2 Coord;
        public string Def;
        public bool Large, Fire;
        public float Age, AgeWithoutWater, WateredAt = -1f, Health;
        public int Fert, Quality, Fruits;
    }

    public partial class CropModel : IGridItem
    {
        public enum WaterSource : byte
        {
            None,
            Player,
            Sprinkler,
            Rain,
            Tractor,
            Friend,
            Ability
        }

        public const int MaxQuality = 3;

        public CropGridCollection _collection;
        private CropDef _def;
        private int _fert;
        private int _quality;
        private float _health = 1f;
        private bool _onFire;
        private float _wateredAt = -1f;   // age at the last watering (-1: never)

        public Int2 Coord { get; private set; }
        public bool IsLarge { get; private set; }
        public float CurrentAge { get; private set; }
        public float AgeWithoutWater { get; set; }
        public IntModel FruitsCount { get; } = new IntModel();

        public event Action OnChanged;
        public event Action OnHarvest;

        public CropModel() { }

        public CropModel(CropDef def, Int2 coord, bool isLarge)
        {
            _def = def;
            Coord = coord;
            IsLarge = isLarge;
            _health = def != null ? def.Health * (isLarge ? 4f : 1f) : 1f;
        }

        public CropModel(CropModelSave s) : this(FindDef(s.Def), s.Coord, s.Large)
        {
            CurrentAge = s.Age;
            AgeWithoutWater = s.AgeWithoutWater;
            _wateredAt = s.WateredAt;
            _health = s.Health;
            _onFire = s.Fire;
            _fert = s.Fert;
            _quality = s.Quality;
            FruitsCount.Set(s.Fruits);
        }

        public CropModelSave Save() => new CropModelSave
        {
            Coord = Coord, Def = _def != null ? _def.name : null, Large = IsLarge, Fire = _onFire, Age = CurrentAge,
            AgeWithoutWater = AgeWithoutWater, WateredAt = _wateredAt, Health = _health, Fert = _fert, Quality = _quality,
            Fruits = FruitsCount.Get()
        };

        public static CropDef FindDef(string name) => CropDefLoader.GetCrops().Find(d => d.name == name);

        void IGridItem.SetGrid(Int2 coord, object collection)
        {
            Coord = coord;
            _collection = collection as CropGridCollection;
        }

        public CropDef GetDef() => _def;
        public Vector2 GetWorldPosition() => GridCollectionUtils.GridCoordToWorldCoord(Coord);
        public bool IsRipe() => _def != null && CurrentAge >= _def.GrowTime;

        // Thirsty until watered, and again once it has grown WaterEvery since; a ripe crop needs none.
        public bool IsWaterNeeded() => !IsRipe() && (_wateredAt < 0f || CurrentAge - _wateredAt >= (_def != null ? _def.WaterEvery : 1f));

        public void AddToAge(float amount)
        {
            if (amount <= 0f) return;
            bool wasRipe = IsRipe();
            CurrentAge += amount;
            if (!wasRipe && IsRipe())
            {
                // Fertilizer raises the quality, the quality adds fruits.
                while (_quality < Mathf.Min(MaxQuality, _fert)) _quality++;
                FruitsCount.Set(_def.Fruits * (IsLarge ? 4 : 1) + _quality);
            }
            Changed();
        }

        public void SetToHasBeenWatered(WaterSource source, Vector2 pos, GameObject waterer)
        {
            _wateredAt = CurrentAge;
            AgeWithoutWater = 0f;
            var cc = SingletonSceneScope<CropsController>.I;
            if (cc != null) cc.GetSoil(Coord)?.SetMoistStatus(true);
            Changed();
        }

        public int GetFertilizer() => _fert;
        public void SetFertilizer(int amount, CropHappinessSourceEnum source, bool showFx) => _setFert(amount, source);

        private void _setFert(int amount, CropHappinessSourceEnum source)
        {
            amount = Mathf.Max(0, amount);
            if (amount == _fert) return;
            _fert = amount;
            Changed();
        }

        public int GetQualityLevel() => _quality;

        public void UpgradeQualityLevel(bool showFx)
        {
            if (_quality >= MaxQuality) return;
            _quality++;
            Changed();
        }

        public float GetCurrentHealth() => _health;

        public void SetCurrentHealth(float health)
        {
            _health = health;
            Changed();
        }

        public bool GetIsOnFire() => _onFire;

        public void SetIsOnFire(bool onFire)
        {
            if (_onFire == onFire) return;
            _onFire = onFire;
            Changed();
        }

        // The fruits were taken: a regrowing crop starts over.
        public void TriggerOnHarvest()
        {
            if (_def != null && _def.Regrows)
            {
                CurrentAge = 0f;
                _wateredAt = -1f;
            }
            OnHarvest?.Invoke();
            Changed();
        }

        private void Changed() => OnChanged?.Invoke();
    }

    public partial class SoilModel : IGridItem
    {
        private SoilGridCollection _collection;
        private bool _moist;

        public Int2 Coord { get; private set; }
        public int UsedTimes { get; private set; }
        public event Action OnChanged;

        public SoilModel() { }

        public SoilModel(int usedTimes, bool moist)
        {
            UsedTimes = usedTimes;
            _moist = moist;
        }

        void IGridItem.SetGrid(Int2 coord, object collection)
        {
            Coord = coord;
            _collection = collection as SoilGridCollection;
        }

        public bool GetIsInCollection() => _collection != null;
        public bool IsMoist() => _moist;

        public void SetMoistStatus(bool val)
        {
            if (_moist == val) return;
            _moist = val;
            OnChanged?.Invoke();
        }

        // times: new use count; crop: the crop that used the soil (null when set directly).
        public void SetUsedTimes(int times, CropModel crop)
        {
            if (UsedTimes == times) return;
            UsedTimes = times;
            OnChanged?.Invoke();
        }
    }
}
