// Game stand-in: sellables (the day's and season's harvest), the fertilizer pool, upgrades and their runner.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Atomicrops.Core.SoDb2;
using Atomicrops.Crops;
using Atomicrops.Game.SellableSystem;
using UnityEngine;

// What a harvested crop sells as.
public partial class SellableDef : SoDb2Item
{
    public float Value = 1f;

    public static SellableDef Find(string name) =>
        string.IsNullOrEmpty(name) ? null : Resources.FindObjectsOfTypeAll<SellableDef>().FirstOrDefault(d => d != null && d.name == name);
}

namespace Atomicrops.Game.SellableSystem
{
    [Serializable]
    public partial class SellableModelSave
    {
        public string Def;
        public int Count = 1;
        public float ValuePer = 1f;
    }

    [Serializable]
    public partial class SellableCollectionSave
    {
        public List<SellableModelSave> Models = new List<SellableModelSave>();
    }

    // One harvested item.
    public partial class SellableModel
    {
        public SellableDef Def;
        public float ValuePer = 1f;

        public SellableModel() { }

        public SellableModel(SellableModelSave save)
        {
            if (save == null) return;
            Def = SellableDef.Find(save.Def);
            ValuePer = save.ValuePer;
        }

        public SellableModelSave Save() => new SellableModelSave { Def = Def != null ? Def.name : null, Count = 1, ValuePer = ValuePer };
    }

    // A list of harvested items; its save groups equal items with a count.
    public partial class SellableCollection
    {
        private readonly List<SellableModel> _models = new List<SellableModel>();
        public event Action<SellableModel> OnAdded;
        public event Action OnCleared;

        // showFx / pos: the item flies up from pos; crop: the crop it came from (null when none).
        public void Add(SellableModel model, bool showFx = false, Vector2 pos = default(Vector2), CropModel crop = null)
        {
            if (model == null) return;
            _models.Add(model);
            OnAdded?.Invoke(model);
        }

        public List<SellableModel> GetFlatList() => new List<SellableModel>(_models);
        public float GetTotalValue() => _models.Sum(m => m.ValuePer);

        public void ClearAll()
        {
            _models.Clear();
            OnCleared?.Invoke();
        }

        public SellableCollectionSave Save()
        {
            var s = new SellableCollectionSave();
            foreach (var g in _models.GroupBy(m => (m.Def != null ? m.Def.name : null, m.ValuePer)))
                s.Models.Add(new SellableModelSave { Def = g.Key.Item1, ValuePer = g.Key.Item2, Count = g.Count() });
            return s;
        }

        public static SellableCollection Load(SellableCollectionSave save)
        {
            var c = new SellableCollection();
            foreach (var m in save?.Models ?? new List<SellableModelSave>())
                for (int i = 0; i < Mathf.Max(1, m.Count); i++) c._models.Add(new SellableModel(m));
            return c;
        }
    }

    public partial class SeasonHarvestGoalTally
    {
        public int Total;
        public int Items;
    }

    public static partial class SellableUtils
    {
        // Value of the season's harvest.
        public static SeasonHarvestGoalTally GetSeasonHarvestGoalTally(SellableCollection sellables)
        {
            var t = new SeasonHarvestGoalTally();
            if (sellables == null) return t;
            var all = sellables.GetFlatList();
            t.Items = all.Count;
            t.Total = Mathf.RoundToInt(all.Sum(m => m.ValuePer));
            return t;
        }

        // The season's goal grows each season.
        public static int GetSeasonGoal(int season) => 30 * (season + 1);

        public static float GetTeirPercentComplete(int season, int total) => Mathf.Clamp01(total / (float)GetSeasonGoal(season));
    }
}

// The end-of-day receipt: lists the day's harvest.
public partial class UiTallyDaily2
{
    public SellableCollection Shown;

    public void Go(SellableCollection sellables)
    {
        Shown = sellables;
        SetShowing(true);
        var all = sellables != null ? sellables.GetFlatList() : new List<SellableModel>();
        var kinds = all.GroupBy(m => m.Def != null ? m.Def.name : "?").Select(g => $"{g.Key} x{g.Count()}");
        GameStub.Stand.Say($"Resumo do dia: {all.Count} itens, valor {all.Sum(m => m.ValuePer):0.#}" +
                           (all.Count > 0 ? ": " + string.Join(", ", kinds) : "."));
        SetShowing(false);
    }
}

namespace Atomicrops.Game.FertilizerSystem
{
    // The fertilizer pool.
    public partial class FertilizerModel
    {
        public int Amount;
        public event Action<int> OnChanged;

        public FertilizerModel() { }
        public FertilizerModel(int amount) { Amount = amount; }

        public int Get() => Amount;

        // Fertilizer picked up at pos (a drop, a reward).
        public void AddFromSource(int amount, Vector2 pos) => Set(Amount + amount);

        public void Remove(int amount) => Set(Amount - amount);

        private void Set(int amount)
        {
            amount = Mathf.Max(0, amount);
            if (amount == Amount) return;
            Amount = amount;
            OnChanged?.Invoke(amount);
        }
    }
}

namespace Atomicrops.Core.Upgrades
{
    // One parameter an upgrade changes: Path is the member path in the params object, Value the change per stack.
    [Serializable]
    public partial class UpgradeParam
    {
        public string Path;
        public float Value;
    }

    public partial class UpgradeDef : SoDb2Item
    {
        public List<UpgradeParam> Params = new List<UpgradeParam>();

        public List<UpgradeParam> GetParams(int stacks) =>
            Params.Select(p => new UpgradeParam { Path = p.Path, Value = p.Value * stacks }).ToList();
    }

    public static partial class UpgradeRunner
    {
        // Adds each upgrade's params (times its stacks) to the params object, following each path through fields and properties.
        public static void ApplyUpgradeList(Dictionary<UpgradeDef, int> upgrades, object paramsObj)
        {
            if (upgrades == null || paramsObj == null) return;
            foreach (var kv in upgrades)
                if (kv.Key != null)
                    foreach (var p in kv.Key.GetParams(kv.Value)) ApplyParam(paramsObj, p);
        }

        private static void ApplyParam(object target, UpgradeParam p)
        {
            var names = (p.Path ?? "").Split('.');
            for (int i = 0; target != null && i < names.Length; i++)
            {
                const BindingFlags all = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
                var f = target.GetType().GetField(names[i], all);
                var prop = f == null ? target.GetType().GetProperty(names[i], all) : null;
                if (f == null && prop == null) return;
                object cur = f != null ? f.GetValue(target) : prop.GetValue(target);
                if (i < names.Length - 1)
                {
                    target = cur;
                    continue;
                }
                object next = cur is float fl ? fl + p.Value : cur is int n ? n + Mathf.RoundToInt(p.Value) : cur is bool ? (object)(p.Value > 0f) : null;
                if (next == null) return;
                if (f != null) f.SetValue(target, next);
                else if (prop.CanWrite) prop.SetValue(target, next);
            }
        }
    }
}

namespace Atomicrops.Game.ParamsSystem
{
    using Atomicrops.Core.Upgrades;
    using Atomicrops.Game.Data;

    // The live params as one object (what upgrades are applied to): paths start with Player. or Meta.
    public partial class LiveParamsSet
    {
        public PlayerParams Player => LiveParams.Player;
        public MetaParams Meta => LiveParams.Meta;
    }

    // The params asset: the initial values and the live ones, which the held upgrades change.
    public partial class Params : SharedLib.SingletonScriptableObject<Params>
    {
        public PlayerParams InitPlayer = new PlayerParams();
        public MetaParams InitMeta = new MetaParams();
        public LiveParamsSet Live = new LiveParamsSet();

        public void CopyInitToLiveParamsAndRunUpgrades()
        {
            Copy(InitPlayer, LiveParams.Player);
            Copy(InitMeta, LiveParams.Meta);
            UpgradeRunner.ApplyUpgradeList(GameData.I.Upgrades.GetStackCollection(), Live);
        }

        private static void Copy<T>(T from, T to)
        {
            foreach (var f in typeof(T).GetFields(BindingFlags.Public | BindingFlags.Instance)) f.SetValue(to, f.GetValue(from));
        }
    }
}

namespace Atomicrops.Game.Upgrades
{
    using Atomicrops.Core.Upgrades;

    // The upgrades held, with their stacks.
    public partial class UpgradesCollection
    {
        private readonly Dictionary<UpgradeDef, int> _stacks = new Dictionary<UpgradeDef, int>();
        public event Action OnChanged;

        public void Add(UpgradeDef def, int stacks = 1)
        {
            if (def == null) return;
            _stacks.TryGetValue(def, out int cur);
            _stacks[def] = cur + stacks;
            OnChanged?.Invoke();
        }

        public int GetStacks(UpgradeDef def) => def != null && _stacks.TryGetValue(def, out int n) ? n : 0;
        public Dictionary<UpgradeDef, int> GetStackCollection() => new Dictionary<UpgradeDef, int>(_stacks);
        public List<UpgradeDef> GetCollection() => _stacks.Keys.ToList();
    }
}

namespace Atomicrops.Game.Loot
{
    public static partial class LootApply
    {
        // Picked-up fertilizer goes to the farm's fertilizer pool.
        static partial void AddFertilizer(int amount, ref bool done)
        {
            Atomicrops.Game.Data.GameData.I.Fertilizer.AddFromSource(amount, Vector2.zero);
            done = true;
        }
    }
}
