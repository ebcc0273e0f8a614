// Game stand-in: map objects (Mvg): their defs, models with states and flags, grid collections and save forms.
using System;
using System.Collections.Generic;
using System.Linq;
using Atomicrops.Core.Loot;
using Atomicrops.Core.SoDb2;
using UnityEngine;

public enum MvgTypes
{
    Main,
}

public enum ZonesEnum
{
    Center,
    North,
    East,
    South,
    West,
}

// What a map object does when the player uses it.
public enum MvgKinds
{
    Chest,
    GoldenChest,
    ScrollCamp,
    TractorCamp,
    UpgradeCamp,
    ShepherdCamp,
    DroneCamp,
}

// Definition of a map object: its kind, how it is revealed and the loot it starts with.
public partial class MvgDef : SoDb2Item
{
    public MvgKinds Kind;
    public bool RevealByProximity;
    public float RevealDist = 4f;
    public List<SoDb2Item> Loot = new List<SoDb2Item>();

    public bool IsGoldenChest => Kind == MvgKinds.GoldenChest;
}

// One map object: a state (with a change that may wait until the player sees it), flags and lists.
public partial class MvgModel
{
    public enum States
    {
        None,
        Inactive,
        In_View,
        Activated,
        Cleared,
    }

    public MvgDef Def;
    public Int2 Coord;
    public ZonesEnum Zone;
    public bool Bool1, Bool2, Bool3, Bool4;
    public bool MushActive, HasGoldenChestMap, HasRoseDrop, DidCampClearSound, DidClearedTransition, DontReplaceSitch;
    public int Int1;
    public List<ILootDef> UpgradeDefsCheckedOut = new List<ILootDef>();
    public List<SoDb2Item> LootDefs = new List<SoDb2Item>();

    private States _state = States.Inactive;
    private States _queued;
    internal bool QueuedToSpawn;
    internal bool Visible;

    public event Action<MvgModel> OnStateChanged;

    public MvgModel() { }

    public MvgModel(MvgDef def)
    {
        Def = def;
        if (def != null) LootDefs.AddRange(def.Loot.Where(d => d != null));
    }

    public States GetState() => _state;
    public States GetQueuedStateChange() => _queued;

    // queue: the change waits until the view commits it (when the object is on screen).
    public void ChangeState(States state, bool queue)
    {
        if (queue)
        {
            _queued = state;
            return;
        }
        _queued = States.None;
        if (_state == state) return;
        _state = state;
        OnStateChanged?.Invoke(this);
    }

    public void CommitQueuedStateChange()
    {
        if (_queued == States.None) return;
        ChangeState(_queued, false);
    }

    public bool IsQueuedToSpawn() => QueuedToSpawn;
    public bool IsVisible() => Visible;
    public bool IsRevealByProximityToPlayer() => Def != null && Def.RevealByProximity;
    public float GetRevealByProximityDist() => Def != null ? Def.RevealDist : 0f;

    public MvgModelSave Save()
    {
        int f = (Bool1 ? 1 : 0) | (Bool2 ? 2 : 0) | (Bool3 ? 4 : 0) | (Bool4 ? 8 : 0) | (MushActive ? 16 : 0)
              | (HasGoldenChestMap ? 32 : 0) | (HasRoseDrop ? 64 : 0) | (DidCampClearSound ? 128 : 0)
              | (DidClearedTransition ? 256 : 0) | (DontReplaceSitch ? 512 : 0);
        return new MvgModelSave
        {
            DefId = Def != null ? Def.GetId() : 0,
            X = Coord.x,
            Y = Coord.y,
            Zone = (int)Zone,
            State = (int)_state,
            Queued = (int)_queued,
            Flags = f,
            Int1 = Int1,
            Upgrades = UpgradeDefsCheckedOut.Select(d => d?.GetThisSoDb2Item()?.GetId() ?? 0).ToList(),
            Loot = LootDefs.Select(d => d != null ? d.GetId() : 0).ToList(),
        };
    }

    public static MvgModel Load(MvgModelSave s)
    {
        var m = new MvgModel { Def = SoDb2Utils.GetItem<MvgDef>(s.DefId), Coord = new Int2(s.X, s.Y), Zone = (ZonesEnum)s.Zone };
        m._state = (States)s.State;
        m._queued = (States)s.Queued;
        int f = s.Flags;
        m.Bool1 = (f & 1) != 0; m.Bool2 = (f & 2) != 0; m.Bool3 = (f & 4) != 0; m.Bool4 = (f & 8) != 0;
        m.MushActive = (f & 16) != 0; m.HasGoldenChestMap = (f & 32) != 0; m.HasRoseDrop = (f & 64) != 0;
        m.DidCampClearSound = (f & 128) != 0; m.DidClearedTransition = (f & 256) != 0; m.DontReplaceSitch = (f & 512) != 0;
        m.Int1 = s.Int1;
        if (s.Upgrades != null)
            m.UpgradeDefsCheckedOut = s.Upgrades.Select(id => SoDb2.GetItem(id) as ILootDef).Where(d => d != null).ToList();
        if (s.Loot != null)
            m.LootDefs = s.Loot.Select(id => SoDb2.GetItem(id)).Where(d => d != null).ToList();
        return m;
    }
}

[Serializable]
public partial class MvgModelSave
{
    public int DefId, X, Y, Zone, State, Queued, Flags, Int1;
    public List<int> Upgrades = new List<int>();
    public List<int> Loot = new List<int>();
}

// The map's objects by cell, inside a fixed range of cells.
public partial class MvgCollection
{
    public Int2 Min = new Int2(-64, -64);
    public Int2 Max = new Int2(64, 64);
    private readonly Dictionary<Int2, MvgModel> _models = new Dictionary<Int2, MvgModel>();

    public event Action<Int2, MvgModel> OnAdded;
    public event Action<Int2, MvgModel> OnRemoved;

    public bool IsCoordInRange(Int2 c) => c.x >= Min.x && c.y >= Min.y && c.x <= Max.x && c.y <= Max.y;
    public MvgModel Get(Int2 c) => IsCoordInRange(c) ? GetNoRangeCheck(c) : null;
    public MvgModel GetNoRangeCheck(Int2 c) => _models.TryGetValue(c, out var m) ? m : null;
    public IEnumerable<MvgModel> GetAllModels() => _models.Values.ToList();

    public void Add(MvgModel model, Int2 coord, ZonesEnum zone)
    {
        if (model == null || !IsCoordInRange(coord)) return;
        model.Coord = coord;
        model.Zone = zone;
        _models[coord] = model;
        OnAdded?.Invoke(coord, model);
    }

    public void Remove(MvgModel model)
    {
        if (model == null || !_models.TryGetValue(model.Coord, out var m) || m != model) return;
        _models.Remove(model.Coord);
        OnRemoved?.Invoke(model.Coord, model);
    }

    public List<MvgModelSave> Save() => _models.Values.Select(m => m.Save()).ToList();

    public void Load(List<MvgModelSave> saves)
    {
        foreach (var m in GetAllModels()) Remove(m);
        if (saves == null) return;
        foreach (var s in saves)
        {
            var m = MvgModel.Load(s);
            if (m.Def != null) Add(m, m.Coord, m.Zone);
        }
    }
}

// One kind of map (GameData.Mvgs value): holds its collection.
public partial class MvgWrapperModel
{
    public MvgCollection Collection = new MvgCollection();
    public MvgCollection GetCollection() => Collection;
}
