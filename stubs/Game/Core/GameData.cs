// Game stand-in: the run's data (GameData), its save form (GameDataModel) and the part-1 collections it holds.
using System;
using System.Collections.Generic;
using Atomicrops.Core.Models;
using Atomicrops.Core.SoDb2;
using Atomicrops.Game.Models;
using UnityEngine;

namespace Atomicrops.Game.Data
{
    // One run's world and player data. Other parts add their collections in GameData.<Part>.cs.
    public partial class GameData : SharedLib.SingletonScriptableObject<GameData>
    {
        public IntModel Money = new IntModel();
        public IntModel Roses = new IntModel();
        public IntModel SeedKeys = new IntModel();
        public IntModel Day = new IntModel(1);
        public IntModel Year = new IntModel(1);
        public IntModel SeasonIdx = new IntModel();
        public BoolModel IsFinalBoss = new BoolModel();
        public IntModel QueuedCopias = new IntModel();
        public IntModel PlayerHealth = new IntModel(4);
        public IntModel PlayerMaxHealth = new IntModel(4);
        public IntModel PlayerHeartPieces = new IntModel();
        public IntModel PlayerHealthRegenArmor = new IntModel();
        public IntModel PlayerHealthRegenArmorMax = new IntModel();
        public FloatModel PlayerStamina = new FloatModel(1f);
        public IntModel Water = new IntModel();
        public IntModel Pickaxe = new IntModel();
        public IntModel Fuel = new IntModel();
        public IntModel FarmingStat = new IntModel();
        public IntModel FightingStat = new IntModel();
        public IntModel CurrentGunIdx = new IntModel();
        public int ChargeUpBlastCharges;
        public float HealthDecayTimer;
        public float TractorChargeHealthDecayTimer;
        public int DidPurchaseGunOnDay = -1;
        public float TimeToAddToNextDay;
        public List<bool> PerfectSeasonTally = new List<bool>();
        public PlayerActionItemCollection ActionItems = new PlayerActionItemCollection();
        public OneUseItemCollection OneUseItems = new OneUseItemCollection();
        public OneUseItemCollection OneUseItemsQueued = new OneUseItemCollection();
        public DateTrackerCollection DateTracker = new DateTrackerCollection();
        public InventoryModel Inventory = new InventoryModel();
        public bool InTown;

        // Fresh values for a new run (the other parts fill theirs through Stand.NewGame).
        public void ResetForNewRun()
        {
            Money = new IntModel(); Roses = new IntModel(); SeedKeys = new IntModel();
            Day = new IntModel(1); SeasonIdx = new IntModel(); IsFinalBoss = new BoolModel(); QueuedCopias = new IntModel();
            PlayerHealth = new IntModel(4); PlayerMaxHealth = new IntModel(4); PlayerHeartPieces = new IntModel();
            PlayerHealthRegenArmor = new IntModel(); PlayerHealthRegenArmorMax = new IntModel();
            PlayerStamina = new FloatModel(1f); Water = new IntModel(); Pickaxe = new IntModel(); Fuel = new IntModel();
            FarmingStat = new IntModel(); FightingStat = new IntModel(); CurrentGunIdx = new IntModel();
            ChargeUpBlastCharges = 0; HealthDecayTimer = 0f; TractorChargeHealthDecayTimer = 0f;
            DidPurchaseGunOnDay = -1; TimeToAddToNextDay = 0f;
            PerfectSeasonTally = new List<bool>();
            ActionItems = new PlayerActionItemCollection(); OneUseItems = new OneUseItemCollection();
            OneUseItemsQueued = new OneUseItemCollection(); DateTracker = new DateTrackerCollection();
            Inventory = new InventoryModel(); InTown = false;
        }
    }

    // Save form of GameData (JsonUtility: public fields). Other parts add theirs in GameDataModel.<Part>.cs.
    [Serializable]
    public partial class GameDataModel
    {
        public int Money, Roses, SeedKeys, Day = 1, Year = 1, SeasonIdx, QueuedCopias;
        public bool IsFinalBoss;
        public int PlayerHealth = 4, PlayerMaxHealth = 4, PlayerHeartPieces, PlayerHealthRegenArmor, PlayerHealthRegenArmorMax;
        public float PlayerStamina = 1f;
        public int Water, Pickaxe, Fuel, FarmingStat, FightingStat, CurrentGunIdx, ChargeUpBlastCharges;
        public float HealthDecayTimer, TractorChargeHealthDecayTimer, TimeToAddToNextDay;
        public int DidPurchaseGunOnDay = -1;
        public bool InTown;
        public List<bool> PerfectSeasonTally = new List<bool>();
        public List<int> ActionItemIds = new List<int>();
        public List<int> OneUseItemIds = new List<int>();
        public List<int> OneUseItemQueuedIds = new List<int>();
        public List<string> DateTrackerKeys = new List<string>();
        public List<int> DateTrackerDays = new List<int>();
        public List<int> InventoryIds = new List<int>();
        public List<int> InventoryQtys = new List<int>();
    }

    // The player's action items (ids of their defs), in slot order.
    [Serializable]
    public partial class PlayerActionItemCollection
    {
        public List<int> Ids = new List<int>();
        public event Action OnChanged;
        public void Add(int id) { Ids.Add(id); OnChanged?.Invoke(); }
        public void Remove(int id) { if (Ids.Remove(id)) OnChanged?.Invoke(); }
        public List<int> GetCollection() => Ids;
    }

    // One-use items held (ids of their defs).
    [Serializable]
    public partial class OneUseItemCollection
    {
        public List<int> Ids = new List<int>();
        public event Action OnChanged;
        public void Add(int id) { Ids.Add(id); OnChanged?.Invoke(); }
        public void Remove(int id) { if (Ids.Remove(id)) OnChanged?.Invoke(); }
        public void Clear() { Ids.Clear(); OnChanged?.Invoke(); }
        public List<int> GetCollection() => Ids;
    }

    // Day on which named things last happened (e.g. a visit, a purchase).
    [Serializable]
    public partial class DateTrackerCollection
    {
        public Dictionary<string, int> Days = new Dictionary<string, int>();
        public void Track(string key, int day) => Days[key] = day;
        public int GetDay(string key) => Days.TryGetValue(key, out int d) ? d : -1;
    }
}

namespace Atomicrops.Game.Models
{
    // Item quantities keyed by their def.
    public partial class InventoryModel
    {
        public Dictionary<SoDb2Item, int> _Items = new Dictionary<SoDb2Item, int>();
        public event Action<SoDb2Item, int> OnChanged;

        public void Add(SoDb2Item item, int qty)
        {
            _Items.TryGetValue(item, out int cur);
            Set(item, cur + qty);
        }

        public void Set(SoDb2Item item, int qty)
        {
            if (item == null) return;
            _Items[item] = Mathf.Max(0, qty);
            OnChanged?.Invoke(item, _Items[item]);
        }

        public int Get(SoDb2Item item) => item != null && _Items.TryGetValue(item, out int q) ? q : 0;
    }
}
