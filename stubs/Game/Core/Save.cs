// Game stand-in: the save: GameData <-> GameDataModel, JSON files per user profile under the game folder, the player profile.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Atomicrops.Core.Models;
using Atomicrops.Core.SoDb2;
using Atomicrops.Game.Data;
using Atomicrops.Game.GameState;
using GameStub;
using UnityEngine;

namespace Atomicrops.Game.Data
{
    public static partial class GameDataSaveLoad
    {
        public static GameDataModel Save(GameData data)
        {
            var m = new GameDataModel
            {
                Money = data.Money.Get(), Roses = data.Roses.Get(), SeedKeys = data.SeedKeys.Get(),
                Day = data.Day.Get(), Year = data.Year.Get(), SeasonIdx = data.SeasonIdx.Get(), QueuedCopias = data.QueuedCopias.Get(),
                IsFinalBoss = data.IsFinalBoss.Get(),
                PlayerHealth = data.PlayerHealth.Get(), PlayerMaxHealth = data.PlayerMaxHealth.Get(),
                PlayerHeartPieces = data.PlayerHeartPieces.Get(), PlayerHealthRegenArmor = data.PlayerHealthRegenArmor.Get(),
                PlayerHealthRegenArmorMax = data.PlayerHealthRegenArmorMax.Get(), PlayerStamina = data.PlayerStamina.Get(),
                Water = data.Water.Get(), Pickaxe = data.Pickaxe.Get(), Fuel = data.Fuel.Get(),
                FarmingStat = data.FarmingStat.Get(), FightingStat = data.FightingStat.Get(), CurrentGunIdx = data.CurrentGunIdx.Get(),
                ChargeUpBlastCharges = data.ChargeUpBlastCharges, HealthDecayTimer = data.HealthDecayTimer,
                TractorChargeHealthDecayTimer = data.TractorChargeHealthDecayTimer, TimeToAddToNextDay = data.TimeToAddToNextDay,
                DidPurchaseGunOnDay = data.DidPurchaseGunOnDay,
                InTown = data.InTown,
                PerfectSeasonTally = new List<bool>(data.PerfectSeasonTally),
                ActionItemIds = new List<int>(data.ActionItems.Ids),
                OneUseItemIds = new List<int>(data.OneUseItems.Ids),
                OneUseItemQueuedIds = new List<int>(data.OneUseItemsQueued.Ids),
                DateTrackerKeys = data.DateTracker.Days.Keys.ToList(),
                DateTrackerDays = data.DateTracker.Days.Values.ToList()
            };
            foreach (var kv in data.Inventory._Items)
            {
                if (kv.Key == null) continue;
                m.InventoryIds.Add(kv.Key.GetId());
                m.InventoryQtys.Add(kv.Value);
            }
            Stand.RaiseSaving(data, m);
            return m;
        }

        // Writes the model into the data (the existing models are set, so their listeners hear it).
        public static void Load(GameDataModel model, GameData data)
        {
            Set(ref data.Money, model.Money); Set(ref data.Roses, model.Roses); Set(ref data.SeedKeys, model.SeedKeys);
            Set(ref data.Day, model.Day); Set(ref data.Year, model.Year); Set(ref data.SeasonIdx, model.SeasonIdx);
            Set(ref data.QueuedCopias, model.QueuedCopias);
            if (data.IsFinalBoss == null) data.IsFinalBoss = new BoolModel();
            data.IsFinalBoss.Set(model.IsFinalBoss);
            Set(ref data.PlayerHealth, model.PlayerHealth); Set(ref data.PlayerMaxHealth, model.PlayerMaxHealth);
            Set(ref data.PlayerHeartPieces, model.PlayerHeartPieces); Set(ref data.PlayerHealthRegenArmor, model.PlayerHealthRegenArmor);
            Set(ref data.PlayerHealthRegenArmorMax, model.PlayerHealthRegenArmorMax);
            if (data.PlayerStamina == null) data.PlayerStamina = new FloatModel();
            data.PlayerStamina.Set(model.PlayerStamina);
            Set(ref data.Water, model.Water); Set(ref data.Pickaxe, model.Pickaxe); Set(ref data.Fuel, model.Fuel);
            Set(ref data.FarmingStat, model.FarmingStat); Set(ref data.FightingStat, model.FightingStat);
            Set(ref data.CurrentGunIdx, model.CurrentGunIdx);
            data.ChargeUpBlastCharges = model.ChargeUpBlastCharges;
            data.HealthDecayTimer = model.HealthDecayTimer;
            data.TractorChargeHealthDecayTimer = model.TractorChargeHealthDecayTimer;
            data.TimeToAddToNextDay = model.TimeToAddToNextDay;
            data.DidPurchaseGunOnDay = model.DidPurchaseGunOnDay;
            data.InTown = model.InTown;
            data.PerfectSeasonTally = new List<bool>(model.PerfectSeasonTally ?? new List<bool>());
            data.ActionItems = new PlayerActionItemCollection { Ids = new List<int>(model.ActionItemIds ?? new List<int>()) };
            data.OneUseItems = new OneUseItemCollection { Ids = new List<int>(model.OneUseItemIds ?? new List<int>()) };
            data.OneUseItemsQueued = new OneUseItemCollection { Ids = new List<int>(model.OneUseItemQueuedIds ?? new List<int>()) };
            data.DateTracker = new DateTrackerCollection();
            if (model.DateTrackerKeys != null && model.DateTrackerDays != null)
                for (int i = 0; i < model.DateTrackerKeys.Count && i < model.DateTrackerDays.Count; i++)
                    data.DateTracker.Days[model.DateTrackerKeys[i]] = model.DateTrackerDays[i];
            if (data.Inventory == null) data.Inventory = new Atomicrops.Game.Models.InventoryModel();
            var keep = new HashSet<SoDb2Item>();
            if (model.InventoryIds != null)
                for (int i = 0; i < model.InventoryIds.Count && i < model.InventoryQtys.Count; i++)
                {
                    var item = SoDb2.GetItem(model.InventoryIds[i]);
                    if (item == null) continue;
                    keep.Add(item);
                    data.Inventory.Set(item, model.InventoryQtys[i]);
                }
            foreach (var item in data.Inventory._Items.Keys.ToList())
                if (!keep.Contains(item)) data.Inventory._Items.Remove(item);
            Stand.RaiseLoading(model, data);
        }

        private static void Set(ref IntModel m, int v)
        {
            if (m == null) m = new IntModel(v);
            else m.Set(v);
        }

        // The run's save (the "continue" file).
        public static void SaveToDiskDefault(GameData data)
        {
            SaveLoadUtils.Save(Save(data), SaveLoadUtils.DefaultSaveName, ConfigGame.I.GetDoAsciiSaveData(), false);
        }

        public static GameDataModel LoadFromDisk(string saveName) => SaveLoadUtils.Load(saveName);

        public static bool HasDefaultSave() => SaveLoadUtils.Exists(SaveLoadUtils.DefaultSaveName);
    }
}

// Save files: <game folder>/Saves/User<ConfigGame.UserIdx>/<name>.json (text) or .sav (the same JSON as UTF-8 bytes with a length header).
public static partial class SaveLoadUtils
{
    public const string DefaultSaveName = "run";

    public static string Folder()
    {
        string dir = Path.Combine(Environment.CurrentDirectory, "Saves", "User" + ConfigGame.I.UserIdx);
        Directory.CreateDirectory(dir);
        return dir;
    }

    public static string PathOf(string saveName, bool ascii) => Path.Combine(Folder(), saveName + (ascii ? ".json" : ".sav"));

    public static void Save(GameDataModel model, string saveName, bool ascii, bool backup)
    {
        string json = JsonUtility.ToJson(model);
        string path = PathOf(saveName, ascii);
        if (backup && File.Exists(path)) File.Copy(path, path + ".bak", true);
        if (ascii) File.WriteAllText(path, json);
        else
        {
            using (var w = new BinaryWriter(File.Create(path))) w.Write(json);
        }
    }

    public static GameDataModel Load(string saveName)
    {
        string text = PathOf(saveName, true), bin = PathOf(saveName, false);
        string json = null;
        if (File.Exists(text)) json = File.ReadAllText(text);
        else if (File.Exists(bin))
        {
            using (var r = new BinaryReader(File.OpenRead(bin))) json = r.ReadString();
        }
        return json != null ? JsonUtility.FromJson<GameDataModel>(json) : null;
    }

    public static bool Exists(string saveName) => File.Exists(PathOf(saveName, true)) || File.Exists(PathOf(saveName, false));

    public static void Delete(string saveName, bool ascii)
    {
        string path = PathOf(saveName, ascii);
        if (File.Exists(path)) File.Delete(path);
    }
}

// Saves in the background (a coroutine on the GameStateManager) so a scene change can wait for it.
public static partial class SaveLoadAsync
{
    private static int _busy;

    public static bool IsBusy() => _busy > 0;

    public static void Save(GameData data)
    {
        var runner = GameStateManager.I;
        if (runner == null) return;
        _busy++;
        runner.StartCoroutine(Run(SaveGameData(data)));
    }

    private static IEnumerator Run(IEnumerable<WaitForSecondsRealtime> steps)
    {
        try
        {
            foreach (var s in steps) yield return s;
        }
        finally
        {
            _busy--;
        }
    }

    public static IEnumerable<WaitForSecondsRealtime> SaveGameData(GameData data)
    {
        yield return new WaitForSecondsRealtime(0.05f);
        GameDataSaveLoad.SaveToDiskDefault(data);
    }

    public static void DeleteDefaultSavedGameQueued()
    {
        bool ascii = ConfigGame.I.GetDoAsciiSaveData();
        SaveLoadUtils.Delete(SaveLoadUtils.DefaultSaveName, ascii);
    }
}

// The player's permanent profile (cornucopias, unlocked years), one file per user.
[Serializable]
public partial class ProfileModel
{
    public ProfileResources Resources = new ProfileResources();
    public IntModel CurrentYearSet = new IntModel();
    public int UnlockedYear = 1;
    public string Character;
    public int Skin;
    public int Victories;
}

[Serializable]
public partial class ProfileResources
{
    public IntModel Copias = new IntModel();
}

public partial class ProfileModelController : SharedLib.SingletonSceneScopeAutoLoad<ProfileModelController>
{
    private static ProfileModel _profile;
    private static int _profileUser;
    private bool _dirty;

    private static string PathOf() => System.IO.Path.Combine(SaveLoadUtils.Folder(), "profile.json");

    public ProfileModel Get()
    {
        if (_profile == null || _profileUser != ConfigGame.I.UserIdx)
        {
            _profileUser = ConfigGame.I.UserIdx;
            string p = PathOf();
            _profile = File.Exists(p) ? JsonUtility.FromJson<ProfileModel>(File.ReadAllText(p)) : new ProfileModel();
        }
        return _profile;
    }

    public void SetDirty() => _dirty = true;

    private void Update()
    {
        if (_dirty) Save();
    }

    private void OnDestroy()
    {
        if (_dirty) Save();
    }

    public void Save()
    {
        File.WriteAllText(PathOf(), JsonUtility.ToJson(Get()));
        _dirty = false;
    }
}

public static partial class ProfileModelUtils
{
    // A year can be unlocked by a victory in the highest unlocked year.
    public static bool IsNextYearUnlockable(ProfileModel profile, int currentYear) => profile != null && currentYear >= profile.UnlockedYear;

    public static void UnlockNextYear(ProfileModel profile, int currentYear)
    {
        if (profile != null) profile.UnlockedYear = Math.Max(profile.UnlockedYear, currentYear + 1);
    }
}

public static partial class YearUnlockChecker
{
    // Unlocks the year after the current one when the profile's victories allow it.
    public static void CheckAndUnlock()
    {
        var ctrl = ProfileModelController.I;
        var profile = ctrl.Get();
        int year = GameData.I.Year.Get();
        if (profile.Victories > 0 && ProfileModelUtils.IsNextYearUnlockable(profile, year))
        {
            ProfileModelUtils.UnlockNextYear(profile, year);
            ctrl.SetDirty();
        }
    }
}

public static partial class VictoryHandler
{
    // A won run: counts the victory, unlocks the next year and saves the profile.
    public static void OnVictory()
    {
        var ctrl = ProfileModelController.I;
        ctrl.Get().Victories++;
        YearUnlockChecker.CheckAndUnlock();
        ctrl.Save();
    }
}
