// Game stand-in plumbing of the farm: its catalogue, scene objects, new-run farm, save/load and console action lines.
using System;
using System.Collections.Generic;
using System.Linq;
using Atomicrops.Core;
using Atomicrops.Core.Art;
using Atomicrops.Core.SoDb2;
using Atomicrops.Core.Upgrades;
using Atomicrops.Crops;
using Atomicrops.Crops.Nurture;
using Atomicrops.Game.Crops;
using Atomicrops.Game.Data;
using Atomicrops.Game.GameState;
using Atomicrops.Game.Models;
using Atomicrops.Game.ParamsSystem;
using Atomicrops.Game.Player;
using Atomicrops.Game.Scenes.Farm;
using Atomicrops.Game.SellableSystem;
using SharedLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace GameStub
{
    public static partial class Stand
    {
        static partial void RegisterFarm()
        {
            CreateFarmCatalogue();
            SceneBuilt += BuildFarmScene;
            NewGame += d =>
            {
                d.ResetFarm(new SoilTopGridCollection().Size);
                WeedController.Populate(d, 3, 2, true);
            };
            FarmSceneManager.NightEnded += EndOfDayTally;
            TallySeasonTurnInInteractable.ComputeTier = SeasonTier;
            TallySeasonTurnInInteractable.SeasonTurnedIn += () => GameData.I.SeasonSellables.ClearAll();
            Saving += (d, m) => m.Farm = d.SaveFarm();
            Loading += (m, d) => d.LoadFarm(m.Farm ?? new FarmModelSave());

            Actions["till"] = a => Work(new WorkItemTill(Tile(a, 0)), "Arar");
            Actions["plant"] = a =>
            {
                var def = FindCrop(a.Length > 0 ? a[0] : null);
                if (def == null) Say("Plantas: " + string.Join(", ", CropDefLoader.GetCrops().Select(c => c.name)));
                else Work(new WorkItemPlant(Tile(a, 1), def), "Plantar " + def.name);
            };
            Actions["harvest"] = a => Work(new WorkItemHarvest(Tile(a, 0)), "Colher");
            Actions["unplant"] = a => Work(new WorkItemCutTree(Tile(a, 0)), "Arrancar");
            Actions["water"] = a => WithCrop(a, 0, "Regar", c =>
            {
                var can = PlayerComp.I != null ? PlayerComp.I.GetComponentInChildren<AutoWaterer>() : null;
                if (can != null) can.Water(c);
                else c.SetToHasBeenWatered(CropModel.WaterSource.Player, c.GetWorldPosition(), null);
            });
            Actions["fertilize"] = a => WithCrop(a, 0, "Adubar", c =>
            {
                var pool = GameData.I.Fertilizer;
                if (pool.Get() <= 0) return;
                pool.Remove(1);
                c.SetFertilizer(c.GetFertilizer() + 1, CropHappinessSourceEnum.Player, true);
            });
            Actions["weed"] = a =>
            {
                if (Arg(a, 0) == "cut") Work(new WorkItemCutWeed(Tile(a, 1)), "Cortar erva");
                else if (Arg(a, 0) != "add") Say("weed add [tipo] [x y] | weed cut [x y]");
                else if (OnFarm())
                {
                    var type = WeedTypeEnum.Normal;
                    bool typed = !int.TryParse(Arg(a, 1), out _) && Enum.TryParse(Arg(a, 1), true, out type);
                    var c = Tile(a, typed ? 2 : 1);
                    if (GameData.I.Weeds.Get(c) == null) GameData.I.Weeds.Add(new WeedModel(type), c);
                    Say($"Erva em {c}: {Describe(c)}");
                }
            };
            Actions["crust"] = a =>
            {
                if (Arg(a, 0) == "break") Work(new WorkItemBreakCrust(Tile(a, 1)), "Quebrar crosta");
                else if (Arg(a, 0) != "add") Say("crust add [x y] | crust break [x y]");
                else if (OnFarm())
                {
                    var c = Tile(a, 1);
                    if (GameData.I.SoilCrustCollection.Get(c) == null) GameData.I.SoilCrustCollection.Add(new SoilTopModel(), c);
                    Say($"Crosta em {c}: {Describe(c)}");
                }
            };
            Actions["turret"] = a =>
            {
                if (Arg(a, 0) == "place") Work(new WorkItemTurret(Tile(a, 1)), "Pôr torreta");
                else if (Arg(a, 0) == "uproot") Work(new WorkItemUprootTurret(Tile(a, 1)), "Arrancar torreta");
                else Say("turret place [x y] | turret uproot [x y]");
            };
            Actions["bed"] = a => Work(new WorkItemGardenBed(Tile(a, Arg(a, 0) == "place" ? 1 : 0)), "Pôr canteiro");
            Actions["powersow"] = a => PowerSowLine(a);
            Actions["tractor"] = a => Tractor(a);
            Actions["grow"] = a =>
            {
                if (!OnFarm()) return;
                SingletonSceneScope<CropsController>.I.Grow(ArgFloat(a, 0, 10f));
                Say("Plantas cresceram: " + string.Join(", ", GameData.I.CropSystemData.Crops.GetAll().Select(c => $"{c.Coord} {DescribeCrop(c)}")));
            };
            Actions["farminfo"] = a => FarmState(a);
            Actions["upgrade"] = a => Upgrade(a);
        }

        // ---- scene, catalogue ----

        private static void BuildFarmScene(string scene)
        {
            var s = GameStateManager.SceneOf(scene);
            if (s == GameStateManager.Scenes.Farm || s == GameStateManager.Scenes.Town || s == GameStateManager.Scenes.TutorialFarm)
                RecomputeParams();
            if (s != GameStateManager.Scenes.Farm && s != GameStateManager.Scenes.TutorialFarm) return;
            var go = new GameObject("Farm");
            go.AddComponent<CropsController>();
            go.AddComponent<CropView>();
            go.AddComponent<LargeCropController2>();
            go.AddComponent<WeedController>();
            go.AddComponent<PowerSowController>();
            WatchInventory();
            // The player's watering can, with its stream prefab.
            var player = PlayerComp.I;
            if (player == null || player.GetComponentInChildren<AutoWaterer>(true) != null) return;
            var can = new GameObject("AutoWaterer");
            can.transform.SetParent(player.transform, false);
            var stream = new GameObject("WaterStream");
            stream.AddComponent<WaterStream>();
            stream.SetActive(false);
            stream.transform.SetParent(can.transform, false);
            can.AddComponent<AutoWaterer>().WaterStreamPrefab = stream;
        }

        // The end of the day: the receipt shows the day's harvest, which then counts for the season.
        private static void EndOfDayTally()
        {
            var d = GameData.I;
            UiTallyDaily2.I.Go(d.Sellables);
            foreach (var m in d.Sellables.GetFlatList()) d.SeasonSellables.Add(m);
            d.Sellables.ClearAll();
        }

        // The mayor's tier: the season's harvest against the season's goal.
        private static int SeasonTier()
        {
            var tally = SellableUtils.GetSeasonHarvestGoalTally(GameData.I.SeasonSellables);
            float p = SellableUtils.GetTeirPercentComplete(GameDate.GetSeasonInt(), tally.Total);
            return Mathf.FloorToInt(p * ConfigGame.I.SeasonTally.TiersTotal);
        }

        // Crops picked up (the harvest's loot) go into the day's harvest, to be tallied at the end of the day.
        private static InventoryModel _watched;

        private static void WatchInventory()
        {
            if (_watched != null) _watched.OnChanged -= InventoryChanged;
            _watched = GameData.I.Inventory;
            _watched.OnChanged += InventoryChanged;
        }

        private static void InventoryChanged(SoDb2Item item, int qty)
        {
            if (!(item is CropDef crop) || qty <= 0) return;
            _watched.Set(crop, 0);
            var p = PlayerComp.I;
            Vector2 pos = p != null ? (Vector2)p.transform.position : Vector2.zero;
            for (int i = 0; i < qty; i++)
                GameData.I.Sellables.Add(new SellableModel { Def = crop.Sellable, ValuePer = crop.Sellable != null ? crop.Sellable.Value : 1f }, true, pos, null);
        }

        private static void CreateFarmCatalogue()
        {
            T Def<T>(string name) where T : ScriptableObject
            {
                var d = ScriptableObject.CreateInstance<T>();
                d.name = name;
                return d;
            }

            void Crop(string name, float value, float grow, int fruits, bool regrows, bool powerSow)
            {
                var sell = Def<SellableDef>(name);
                sell.Value = value;
                var c = Def<CropDef>(name);
                c.GrowTime = grow;
                c.WaterEvery = grow / 2f;
                c.Fruits = fruits;
                c.Regrows = regrows;
                c.PowerSowEnabled = powerSow;
                c.Sellable = sell;
            }

            Crop("Milho", 2f, 40f, 2, false, true);
            Crop("Batata", 1f, 30f, 3, false, true);
            Crop("Abobora", 4f, 60f, 1, false, false);
            Crop("Morango", 1f, 30f, 2, true, true);

            void Up(string name, string path, float value) =>
                Def<UpgradeDef>(name).Params.Add(new UpgradeParam { Path = path, Value = value });

            Up("AduboMagico", "Meta.CropGrowthSpeed", 0.5f);
            Up("Ampulheta", "Player.TimeScale", -0.1f);
            Up("Botas", "Player.MoveSpeed", 1f);
            Up("Asas", "Player.IsFlying", 1f);
        }

        // ---- helpers of the action lines ----

        private static bool OnFarm()
        {
            bool on = SingletonSceneScope<CropsController>.I != null && PlayerComp.I != null;
            if (!on) Say("Só na fazenda.");
            return on;
        }

        private static string Arg(string[] a, int i) => a.Length > i ? a[i].ToLowerInvariant() : "";

        private static CropDef FindCrop(string name) =>
            CropDefLoader.GetCrops().FirstOrDefault(c => string.Equals(c.name, name, StringComparison.OrdinalIgnoreCase));

        // "x y" at a[i], else the tile under the player's feet.
        private static Int2 Tile(string[] a, int i)
        {
            if (a.Length > i + 1 && int.TryParse(a[i], out int x) && int.TryParse(a[i + 1], out int y)) return new Int2(x, y);
            var p = PlayerComp.I;
            return p != null ? GridCollectionUtils.WorldPointToGridCoord(p.Anchors.Feet) : default(Int2);
        }

        // Hands the work to the player's grid work (as the tool would); reports the tile when it is done.
        private static void Work(WorkItemBase item, string what)
        {
            if (!OnFarm()) return;
            var grid = PlayerComp.I.GetGridWorkController();
            Action<IPlayerGridWorkItem> done = null;
            done = i =>
            {
                if (i != item) return;
                grid.OnWorkDone -= done;
                Say($"{what} em {item.Coord}: {Describe(item.Coord)}");
            };
            grid.OnWorkDone += done;
            grid.StartWork(item);
        }

        private static void WithCrop(string[] a, int i, string what, Action<CropModel> act)
        {
            var c = Tile(a, i);
            var crop = GameData.I.CropSystemData.Crops.Get(c);
            if (crop == null) Say($"{what}: nenhuma planta em {c}.");
            else
            {
                act(crop);
                Say($"{what} em {c}: {Describe(c)}");
            }
        }

        private static string DescribeCrop(CropModel c) =>
            $"{(c.GetDef() != null ? c.GetDef().name : "?")}{(c.IsLarge ? " grande" : "")} idade {c.CurrentAge:0.#}/{c.GetDef()?.GrowTime:0.#} " +
            $"frutos {c.FruitsCount.Get()} adubo {c.GetFertilizer()} qualidade {c.GetQualityLevel()} vida {c.GetCurrentHealth():0.#}" +
            (c.IsWaterNeeded() ? " com sede" : " regada") + (c.GetIsOnFire() ? " em chamas" : "");

        private static string Describe(Int2 c)
        {
            var d = GameData.I;
            var parts = new List<string>();
            var soil = d.CropSystemData.Soil.Get(c);
            if (soil != null) parts.Add($"terra arada (usos {soil.UsedTimes}{(soil.IsMoist() ? ", úmida" : "")})");
            var crop = d.CropSystemData.Crops.Get(c);
            if (crop != null) parts.Add("planta " + DescribeCrop(crop));
            var weed = d.Weeds.Get(c);
            if (weed != null) parts.Add($"erva {weed.GetWeedType()} estágio {weed.Stage}");
            if (d.SoilCrustCollection.Get(c) != null) parts.Add("crosta");
            var t = d.Turrets.Get(c);
            if (t != null) parts.Add($"torreta {t.Type}");
            if (d.GardenBeds.Get(c) != null) parts.Add("canteiro");
            return parts.Count > 0 ? string.Join(", ", parts) : "vazio";
        }

        private static void FarmState(string[] a)
        {
            var d = GameData.I;
            var c = Tile(a, 0);
            var weeds = d.Weeds.GetAll();
            Say($"Fazenda: plantas {d.CropSystemData.Crops.Count}, terra arada {d.CropSystemData.Soil.Count}, ervas {weeds.Count} " +
                $"(forrageáveis {weeds.Count(w => w.GetWeedType() == WeedTypeEnum.Forageable)}), crosta {d.SoilCrustCollection.Count}, " +
                $"torretas {d.Turrets.Count}, canteiros {d.GardenBeds.Count}, colheita do dia {d.Sellables.GetFlatList().Count}, " +
                $"adubo {d.Fertilizer.Get()}; em {c}: {Describe(c)}");
        }

        // powersow <crop> [n]: sows up to n tilled free tiles of the row from the player's tile.
        private static void PowerSowLine(string[] a)
        {
            var def = FindCrop(Arg(a, 0));
            var cc = SingletonSceneScope<CropsController>.I;
            if (def == null || cc == null)
            {
                Say("powersow <planta> [n] (na fazenda)");
                return;
            }
            int n = ArgInt(a, 1, 4);
            var start = Tile(a, 2);
            var coords = new List<Int2>();
            for (int i = 0; i < n * 4 && coords.Count < n; i++)
            {
                var c = new Int2(start.x + i, start.y);
                if (cc.GetSoil(c) != null && cc.GetCrop(c) == null) coords.Add(c);
            }
            Say($"Plantio rápido de {def.name} em {coords.Count} canteiros: {string.Join(" ", coords.Select(c => c.ToString()))}");
            if (coords.Count > 0) Work(new WorkItemPowerSow(coords, def), "Plantio rápido");
        }

        // tractor tunneler|missile|wacker|sprinkler [crop] [x y]: drives a row from the tile.
        private static void Tractor(string[] a)
        {
            if (!OnFarm()) return;
            var go = new GameObject("Tractor");
            var seed = FindCrop(Arg(a, 1));
            TractorBase t;
            switch (Arg(a, 0))
            {
                case "tunneler": t = go.AddComponent<TunnelerTractor>(); break;
                case "missile": t = go.AddComponent<MissileTractor>(); break;
                case "wacker": t = go.AddComponent<WackerTractor>(); break;
                case "sprinkler":
                    var s = go.AddComponent<SprinklerTractor>();
                    s.Seed = seed;
                    t = s;
                    break;
                default:
                    Object.Destroy(go);
                    Say("tractor tunneler|missile|wacker|sprinkler [planta] [x y]");
                    return;
            }
            // Start runs on the next frame, after the origin is set.
            t.Origin = Tile(a, seed != null ? 2 : 1);
            Say($"Trator {Arg(a, 0)} saiu de {t.Origin}.");
        }

        // The held upgrades on the live params (each level start, each new upgrade).
        private static void RecomputeParams()
        {
            Params.I.CopyInitToLiveParamsAndRunUpgrades();
            TimeManager.I.SetTimeScale(LiveParams.Player.TimeScale);
        }

        // upgrade <name>: the player gets one more stack; the live params are recomputed.
        private static void Upgrade(string[] a)
        {
            var def = Resources.FindObjectsOfTypeAll<UpgradeDef>()
                .FirstOrDefault(u => u != null && string.Equals(u.name, Arg(a, 0), StringComparison.OrdinalIgnoreCase));
            if (def == null)
            {
                Say("Melhorias: " + string.Join(", ", Resources.FindObjectsOfTypeAll<UpgradeDef>().Select(u => u.name)) +
                    $"; crescimento +{LiveParams.Meta.CropGrowthSpeed:0.##}, escala de tempo {LiveParams.Player.TimeScale:0.##}.");
                return;
            }
            var ups = GameData.I.Upgrades;
            ups.Add(def);
            RecomputeParams();
            Say($"Melhoria {def.name} x{ups.GetStacks(def)}; crescimento +{LiveParams.Meta.CropGrowthSpeed:0.##}, " +
                $"escala de tempo {LiveParams.Player.TimeScale:0.##}.");
        }
    }
}
