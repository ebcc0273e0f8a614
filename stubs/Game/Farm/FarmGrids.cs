// Game stand-in: the other farm grids (weeds, crust, turrets, garden beds), their models and save forms.
using System;
using Atomicrops.Crops;
using UnityEngine;

/// <summary>
/// Weed, crust, turret and garden-bed models are grid items: when a GridStore places one, SetGrid
/// records its coordinate, and a weed also keeps its WeedCollection. Each save class copies the
/// coordinate and fields out, and Load or a save-taking constructor copies them back. The
/// collections pass adds and removes straight to _add and _remove and ignore the extra arguments.
/// Removing by coordinate looks the item up first. The crust grid spans Size (40 by 30 unless
/// given), drops adds outside that range, and returns null from Get there.
/// </summary>
public enum WeedTypeEnum : byte
{
    Normal,
    Thorny,
    Flower,
    Forageable
}

namespace Atomicrops.Crops
{
    public enum WeedRemoveReason : byte
    {
        None,
        Despawn,
        Cut,
        Foraged,
        Burned
    }

    public enum WeedCutSource : byte
    {
        None,
        Player,
        Friend,
        Step,
        Tractor
    }

    public partial class SoilTopModel : IGridItem
    {
        public Int2 Coord { get; private set; }
        void IGridItem.SetGrid(Int2 coord, object collection) => Coord = coord;
    }

    [Serializable]
    public partial class TurretModelSave
    {
        public Int2 Coord;
        public string Type;
        public int Level = 1;
        public float Health = 5f;
    }

    public partial class TurretModel : IGridItem
    {
        public string Type = "Torreta";
        public int Level = 1;
        public float Health = 5f;
        public Int2 Coord { get; private set; }
        void IGridItem.SetGrid(Int2 coord, object collection) => Coord = coord;

        public static TurretModel Load(TurretModelSave save) =>
            new TurretModel { Coord = save.Coord, Type = save.Type, Level = save.Level, Health = save.Health };

        public TurretModelSave Save() => new TurretModelSave { Coord = Coord, Type = Type, Level = Level, Health = Health };
    }

    public partial class TurretCollection : GridStore<TurretModel>
    {
        public void Add(TurretModel model, Int2 coord, AddRemoveData data) => _add(model, coord);
        public void Remove(TurretModel model, AddRemoveData data) => _remove(model);
        public void Remove(Int2 coord) => Remove(Get(coord), null);
    }

    [Serializable]
    public partial class GardenBedModelSave
    {
        public Int2 Coord;
        public string Type;
    }

    public partial class GardenBedModel : IGridItem
    {
        public string Type = "Canteiro";
        public Int2 Coord { get; private set; }
        void IGridItem.SetGrid(Int2 coord, object collection) => Coord = coord;

        public GardenBedModel() { }

        public GardenBedModel(GardenBedModelSave save)
        {
            Coord = save.Coord;
            Type = save.Type;
        }

        public GardenBedModelSave Save() => new GardenBedModelSave { Coord = Coord, Type = Type };
    }

    public partial class GardenBedGridCollection : GridStore<GardenBedModel>
    {
        // showFx: a placed bed pops in; a loaded or replicated one does not.
        public void Add(GardenBedModel model, Int2 coord, bool showFx) => _add(model, coord);
        public void Remove(GardenBedModel model) => _remove(model);
    }
}

namespace Atomicrops.Game.Crops
{
    [Serializable]
    public partial class WeedModelSave
    {
        public Int2 Coord;
        public WeedTypeEnum Type;
        public int Stage;
        public float Age;
    }

    public partial class WeedModel : IGridItem
    {
        public const int MaxStage = 2;

        private WeedTypeEnum _type;
        public int Stage;
        public float Age;
        public WeedCollection _collection;
        public Int2 Coord { get; private set; }
        public event Action OnChanged;

        public WeedModel() { }
        public WeedModel(WeedTypeEnum type) { _type = type; }

        public WeedModel(WeedModelSave save)
        {
            Coord = save.Coord;
            _type = save.Type;
            Stage = save.Stage;
            Age = save.Age;
        }

        void IGridItem.SetGrid(Int2 coord, object collection)
        {
            Coord = coord;
            _collection = collection as WeedCollection;
        }

        public WeedModelSave Save() => new WeedModelSave { Coord = Coord, Type = _type, Stage = Stage, Age = Age };
        public WeedTypeEnum GetWeedType() => _type;

        public void SetWeedType(WeedTypeEnum type)
        {
            _type = type;
            Changed();
        }

        public void Changed() => OnChanged?.Invoke();
    }

    public partial class WeedCollection : GridStore<WeedModel>
    {
        public void Add(WeedModel model, Int2 coord) => _add(model, coord);

        public void Remove(WeedModel model, WeedRemoveReason reason, WeedCutSource source, FriendModel friend, Vector2 dir) => _remove(model);

        public void Remove(Int2 coord, WeedRemoveReason reason, WeedCutSource source, FriendModel friend, Vector2 dir) =>
            Remove(Get(coord), reason, source, friend, dir);
    }

    // The crust on the ground (soil tops), on a fixed-size grid starting at (0, 0).
    public partial class SoilTopGridCollection : GridStore<SoilTopModel>
    {
        public Int2 Size = new Int2(40, 30);

        public SoilTopGridCollection() { }
        public SoilTopGridCollection(Int2 size) { Size = size; }

        public bool InRange(Int2 c) => c.x >= 0 && c.y >= 0 && c.x < Size.x && c.y < Size.y;
        public new SoilTopModel Get(Int2 coord) => InRange(coord) ? base.Get(coord) : null;
        public SoilTopModel GetNoRangeCheck(Int2 coord) => base.Get(coord);

        public void Add(SoilTopModel model, Int2 coord)
        {
            if (InRange(coord)) _add(model, coord);
        }

        public void Remove(SoilTopModel model, FriendModel friend) => _remove(model);
        public void Remove(Int2 coord, FriendModel friend) => Remove(GetNoRangeCheck(coord), friend);
    }
}
