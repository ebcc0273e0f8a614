/*
 * Harmony patches on the game's farm-state operations (crop, soil, weed, crust, turret and
 * garden-bed collections, plus soil uses, moisture, watering and fertilizer) report changes to
 * FarmSync and, on a client follower, can stop changes to the live collections. Work-item and
 * tractor patches open a CoopState local-action scope in a prefix and dispose it in a finalizer.
 * Add and remove patches that run inside those calls therefore see InLocalPlayerAction set. Setter
 * patches store the old value in __state so that a record is made only when something changed. The
 * last patches stop client-side growth simulation, loot drops and heals.
 */
using System.Collections.Generic;
using System.Reflection;
using Atomicrops.Crops;
using Atomicrops.Crops.Nurture;
using Atomicrops.Game.Crops;
using AtomicropsOnline.Coop;
using HarmonyLib;

namespace AtomicropsOnline.Sync
{
    // Local-action flag scopes: any state change made within a worker's CompleteWork is attributed
    // to the local player's action.

    [HarmonyPatch]
    internal static class PlayerWorkItemPatch
    {
        /// <summary>
        /// Collects CompleteWork from each listed work-item type. A type where AccessTools.Method
        /// finds nothing is skipped, so nothing null is passed to Harmony.
        /// </summary>
        static IEnumerable<MethodBase> TargetMethods()
        {
            foreach (var type in new[]
            {
                typeof(WorkItemTill),
                typeof(WorkItemPlant),
                typeof(WorkItemHarvest),
                typeof(WorkItemCutWeed),
                typeof(WorkItemBreakCrust),
                typeof(WorkItemCutTree),
                typeof(WorkItemPowerSow),
                typeof(WorkItemTurret),
                typeof(WorkItemUprootTurret),
                typeof(WorkItemGardenBed),
            })
            {
                var method = AccessTools.Method(type, "CompleteWork");
                if (method != null)
                {
                    yield return method;
                }
            }

            // The grid controller's harvest update is also wrapped, so harvests it drives count as
            // local player actions too.
            var cutHarvest = AccessTools.Method(typeof(PlayerGridWorkController), "_updateHarvesting");
            if (cutHarvest != null)
            {
                yield return cutHarvest;
            }
        }

        /// <summary>
        /// Harmony hands the same __state to the finalizer. The scope opened here is the one that
        /// gets disposed.
        /// </summary>
        static void Prefix(out CoopState.Scope __state) => __state = CoopState.LocalAction();

        /// <summary>
        /// A finalizer runs even when the original throws. The local-action scope is closed on
        /// every exit, so the flag cannot stay set for later non-local changes.
        /// </summary>
        static void Finalizer(CoopState.Scope __state) => __state.Dispose();
    }

    [HarmonyPatch]
    internal static class PlayerTractorPatch
    {
        // The first targets are the MoveNext of each tractor's iterator methods, so the flag scope
        // is active while each step of the sequence runs.
        static IEnumerable<MethodBase> TargetMethods()
        {
            foreach (var (type, method) in new[]
            {
                (typeof(TunnelerTractor), "_go"),
                (typeof(MissileTractor), "_seq"),
                (typeof(WackerTractor), "_weedWack"),
                (typeof(SprinklerTractor), "_sequenceWithAgeCrops"),
                (typeof(SprinklerTractor), "_sequenceWithDropSeed"),
            })
            {
                var target = AccessTools.Method(type, method);
                // An iterator method's body runs inside its enumerator's MoveNext. Patching the
                // method itself would cover only creating the enumerator and none of its steps. A
                // target that cannot be found, or that has no MoveNext, yields nothing.
                var moveNext = target != null ? AccessTools.EnumeratorMoveNext(target) : null;
                if (moveNext != null)
                {
                    yield return moveNext;
                }
            }

            // These are ordinary methods, so they are patched directly with no MoveNext lookup.
            foreach (var (type, method) in new[]
            {
                (typeof(MissileTractor), "OnComplete"),
                (typeof(MissileTractor), "OnCompleteTilling"),
                (typeof(MissileTractor), "_breakCrust"),
                (typeof(MissileTractor), "_till"),
                (typeof(WackerTractor), "cutWeeds"),
            })
            {
                var target = AccessTools.Method(type, method);
                if (target != null)
                {
                    yield return target;
                }
            }
        }

        static void Prefix(out CoopState.Scope __state) => __state = CoopState.LocalAction();

        static void Finalizer(CoopState.Scope __state) => __state.Dispose();
    }

    [HarmonyPatch(typeof(CropGridCollection), nameof(CropGridCollection.Add))]
    internal static class CropCollectionAddPatch
    {
        /// <summary>
        /// Returning false skips the original. A skip happens only on a client follower adding to
        /// the live crop collection while neither remote state is being applied nor a local action
        /// is in scope. For example, a follower's own planting inside WorkItemPlant.CompleteWork
        /// passes.
        /// </summary>
        static bool Prefix(CropGridCollection __instance) =>
            !CoopState.ClientFollower || CoopState.IsApplyingRemote || !FarmSync.IsLiveCrops(__instance) || CoopState.InLocalPlayerAction;

        /// <summary>
        /// Only the live collection is recorded. When Data is null, the default AddRemoveReason is
        /// sent.
        /// </summary>
        static void Postfix(CropGridCollection __instance, CropModel model, Int2 coord, AddRemoveData Data)
        {
            if (FarmSync.IsLiveCrops(__instance))
            {
                FarmSync.Instance?.RecordCropAdd(model, coord, Data?.Reason ?? default(AddRemoveReason));
            }
        }
    }

    [HarmonyPatch(typeof(CropGridCollection), nameof(CropGridCollection.Remove),
        new[] { typeof(CropModel), typeof(AddRemoveData) })]
    internal static class CropCollectionRemovePatch
    {
        static void Prefix(CropGridCollection __instance, CropModel model, AddRemoveData Data)
        {
            // This runs in the prefix because the model is still in place here. Get(model.Coord)
            // == model limits the record to a model that really occupies its cell in this
            // collection. A stale or replaced model is not reported.
            if (FarmSync.IsLiveCrops(__instance) && model != null && __instance.Get(model.Coord) == model)
            {
                FarmSync.Instance?.RecordCropRemove(model, Data?.Reason ?? default(AddRemoveReason));
            }
        }
    }

    [HarmonyPatch(typeof(CropsController), nameof(CropsController.HarvestCrop))]
    internal static class HarvestCropPatch
    {
        /// <summary>
        /// When there is no FarmSync instance, false is stored. Whatever BeginHarvest returned is
        /// handed to EndHarvest.
        /// </summary>
        static void Prefix(CropModel model, out bool __state) =>
            __state = FarmSync.Instance != null && FarmSync.Instance.BeginHarvest(model);

        /// <summary>
        /// Being a finalizer, EndHarvest runs even if HarvestCrop throws.
        /// </summary>
        static void Finalizer(CropModel model, bool __state) => FarmSync.Instance?.EndHarvest(model, __state);
    }

    [HarmonyPatch(typeof(SoilGridCollection), nameof(SoilGridCollection.Add))]
    internal static class SoilAddPatch
    {
        /// <summary>
        /// Same gate as crop adds: a follower may add to the live soil only while applying remote
        /// state or inside a local action.
        /// </summary>
        static bool Prefix(SoilGridCollection __instance) =>
            !CoopState.ClientFollower || CoopState.IsApplyingRemote || !FarmSync.IsLiveSoil(__instance) ||
            CoopState.InLocalPlayerAction;

        static void Postfix(SoilGridCollection __instance, SoilModel model, Int2 coord)
        {
            if (FarmSync.IsLiveSoil(__instance))
            {
                FarmSync.Instance?.RecordSoilAdd(model, coord);
            }
        }
    }

    [HarmonyPatch(typeof(SoilGridCollection), nameof(SoilGridCollection.Remove),
        new[] { typeof(SoilModel), typeof(FriendModel) })]
    internal static class SoilRemovePatch
    {
        static bool Prefix(SoilGridCollection __instance, SoilModel model)
        {
            // Removals from other collections, null models or models not in the collection pass
            // through unrecorded.
            if (!FarmSync.IsLiveSoil(__instance) || model == null || !model.GetIsInCollection())
            {
                return true;
            }

            // This gate checks IsApplyingHostSoil, not IsApplyingRemote. A follower drops a live
            // soil removal unless host soil is being applied or a local action is in scope.
            if (CoopState.ClientFollower && !CoopState.IsApplyingHostSoil && !CoopState.InLocalPlayerAction)
            {
                return false;
            }

            // The removal is recorded before the original runs, while the model is still in the
            // collection.
            FarmSync.Instance?.RecordSoilRemove(model);
            return true;
        }
    }

    [HarmonyPatch(typeof(SoilModel), nameof(SoilModel.SetUsedTimes))]
    internal static class SoilUsesPatch
    {
        static bool Prefix(SoilModel __instance, out int __state)
        {
            // The count before the call is captured for the postfix to compare.
            __state = __instance.UsedTimes;
            // A follower may change uses on live soil only while applying host soil or inside a
            // local action. A soil model that is not live is never blocked.
            return !CoopState.ClientFollower || CoopState.IsApplyingHostSoil || CoopState.InLocalPlayerAction ||
                   !FarmSync.IsLiveSoilModel(__instance);
        }

        static void Postfix(SoilModel __instance, int __state)
        {
            // A record is made only on a real change. For example, UsedTimes 2 before and 3 after
            // is recorded, while 3 and 3 is not.
            if (__state != __instance.UsedTimes)
            {
                FarmSync.Instance?.RecordSoilUses(__instance);
            }
        }
    }

    [HarmonyPatch(typeof(SoilModel), nameof(SoilModel.SetMoistStatus))]
    internal static class SoilMoistPatch
    {
        /// <summary>
        /// Moisture changes are never blocked, only reported.
        /// </summary>
        static void Prefix(SoilModel __instance, out bool __state) => __state = __instance.IsMoist();

        static void Postfix(SoilModel __instance, bool val, bool __state)
        {
            // The old state is compared with the requested value val rather than read back after
            // the call. Setting moist on already-moist soil is not recorded.
            if (__state != val)
            {
                FarmSync.Instance?.RecordSoilMoist(__instance, val);
            }
        }
    }

    [HarmonyPatch(typeof(CropModel), nameof(CropModel.SetToHasBeenWatered))]
    internal static class CropWateredPatch
    {
        /// <summary>
        /// The old need-water state is captured because it decides whether this watering counts.
        /// </summary>
        static void Prefix(CropModel __instance, out bool __state) => __state = __instance.IsWaterNeeded();

        static void Postfix(CropModel __instance, CropModel.WaterSource source, bool __state)
        {
            // Only a crop that needed water before the call is recorded. Watering an
            // already-watered crop sends nothing.
            if (__state)
            {
                FarmSync.Instance?.RecordWater(__instance, source);
            }
        }
    }

    [HarmonyPatch(typeof(CropModel), "_setFert")]
    internal static class CropFertPatch
    {
        static void Prefix(CropModel __instance, out int __state) => __state = __instance.GetFertilizer();

        static void Postfix(CropModel __instance, CropHappinessSourceEnum source, int __state)
        {
            // The fertilizer level is read again after _setFert. A call that leaves it unchanged
            // is not recorded.
            if (__state != __instance.GetFertilizer())
            {
                FarmSync.Instance?.RecordFert(__instance, source);
            }
        }
    }

    [HarmonyPatch(typeof(WeedCollection), nameof(WeedCollection.Add))]
    internal static class WeedAddPatch
    {
        /// <summary>
        /// Unlike crops and soil, there is no local-action exception here. A follower can add to
        /// the live weeds only while applying remote state.
        /// </summary>
        static bool Prefix(WeedCollection __instance) =>
            !CoopState.ClientFollower || CoopState.IsApplyingRemote || !FarmSync.IsLiveWeeds(__instance);

        static void Postfix(WeedCollection __instance, WeedModel model, Int2 coord)
        {
            if (FarmSync.IsLiveWeeds(__instance))
            {
                FarmSync.Instance?.RecordWeedAdd(model, coord);
            }
        }
    }

    [HarmonyPatch(typeof(WeedCollection), nameof(WeedCollection.Remove),
        new[] { typeof(WeedModel), typeof(WeedRemoveReason), typeof(WeedCutSource), typeof(FriendModel), typeof(UnityEngine.Vector2) })]
    internal static class WeedRemovePatch
    {
        // The checks match the crop removal patch. Only the coordinate, reason and cut source are
        // sent, not the model.
        static void Prefix(WeedCollection __instance, WeedModel model, WeedRemoveReason reason, WeedCutSource source)
        {
            if (FarmSync.IsLiveWeeds(__instance) && model != null && __instance.Get(model.Coord) == model)
            {
                FarmSync.Instance?.RecordWeedRemove(model.Coord, reason, source);
            }
        }
    }

    [HarmonyPatch(typeof(SoilTopGridCollection), nameof(SoilTopGridCollection.Add))]
    internal static class CrustAddPatch
    {
        /// <summary>
        /// Crust adds follow the weed rule: on a follower, the live collection grows only while
        /// remote state is being applied.
        /// </summary>
        static bool Prefix(SoilTopGridCollection __instance) =>
            !CoopState.ClientFollower || CoopState.IsApplyingRemote || !FarmSync.IsLiveCrust(__instance);

        static void Postfix(SoilTopGridCollection __instance, Int2 coord)
        {
            if (FarmSync.IsLiveCrust(__instance))
            {
                FarmSync.Instance?.RecordCrustAdd(coord);
            }
        }
    }

    [HarmonyPatch(typeof(SoilTopGridCollection), nameof(SoilTopGridCollection.Remove),
        new[] { typeof(SoilTopModel), typeof(FriendModel) })]
    internal static class CrustRemovePatch
    {
        static void Prefix(SoilTopGridCollection __instance, SoilTopModel model)
        {
            // Recorded by coordinate, and only when this exact model sits at its cell in the live
            // crust collection.
            if (FarmSync.IsLiveCrust(__instance) && model != null && __instance.Get(model.Coord) == model)
            {
                FarmSync.Instance?.RecordCrustRemove(model.Coord);
            }
        }
    }

    [HarmonyPatch(typeof(TurretCollection), nameof(TurretCollection.Add))]
    internal static class TurretAddPatch
    {
        /// <summary>
        /// Turret adds allow a follower's local action, as crops and soil do.
        /// </summary>
        static bool Prefix(TurretCollection __instance) =>
            !CoopState.ClientFollower || CoopState.IsApplyingRemote || !FarmSync.IsLiveTurrets(__instance) ||
            CoopState.InLocalPlayerAction;

        static void Postfix(TurretCollection __instance, TurretModel model, Int2 coord)
        {
            if (FarmSync.IsLiveTurrets(__instance))
            {
                FarmSync.Instance?.RecordTurretAdd(model, coord);
            }
        }
    }

    [HarmonyPatch(typeof(TurretCollection), nameof(TurretCollection.Remove),
        new[] { typeof(TurretModel), typeof(AddRemoveData) })]
    internal static class TurretRemovePatch
    {
        static void Prefix(TurretCollection __instance, TurretModel model)
        {
            // The turret is recorded before removal, while Get still returns it at its coordinate.
            if (FarmSync.IsLiveTurrets(__instance) && model != null && __instance.Get(model.Coord) == model)
            {
                FarmSync.Instance?.RecordTurretRemove(model);
            }
        }
    }

    [HarmonyPatch(typeof(GardenBedGridCollection), nameof(GardenBedGridCollection.Add))]
    internal static class GardenBedAddPatch
    {
        /// <summary>
        /// Garden-bed adds follow the same gate as crops, soil and turrets.
        /// </summary>
        static bool Prefix(GardenBedGridCollection __instance) =>
            !CoopState.ClientFollower || CoopState.IsApplyingRemote || !FarmSync.IsLiveBeds(__instance) ||
            CoopState.InLocalPlayerAction;

        static void Postfix(GardenBedGridCollection __instance, GardenBedModel model, Int2 coord)
        {
            if (FarmSync.IsLiveBeds(__instance))
            {
                FarmSync.Instance?.RecordBedAdd(model, coord);
            }
        }
    }

    [HarmonyPatch]
    internal static class ClientFarmSimulationPatch
    {
        // Weed and crop state changes are host-authoritative: without these the client grows them
        // on its own.

        static IEnumerable<MethodBase> TargetMethods()
        {
            // These weed-aging, timed-growth, flower-upgrade and large-crop-check methods are the
            // growth steps handed to the prefix below.
            yield return AccessTools.Method(typeof(WeedController), "_ageWeed");
            yield return AccessTools.Method(typeof(WeedController), "_timedGrowComplete");
            yield return AccessTools.Method(typeof(WeedController), nameof(WeedController.UpgradeWeedToFlower),
                new[] { typeof(WeedModel) });
            yield return AccessTools.Method(typeof(LargeCropController2), "_checkModel");
        }

        /// <summary>
        /// On a client follower these methods run only while remote state is being applied. A host
        /// or non-follower runs them unchanged.
        /// </summary>
        static bool Prefix() => !CoopState.ClientFollower || CoopState.IsApplyingRemote;
    }

    [HarmonyPatch]
    internal static class SuppressLootDropsPatch
    {
        // Every static Drop* loot function is skipped while drops are suppressed.
        static IEnumerable<MethodBase> TargetMethods()
        {
            // Every declared static method of LootItemFuncs whose name starts with Drop becomes a
            // target.
            foreach (var method in AccessTools.GetDeclaredMethods(typeof(LootItemFuncs)))
            {
                if (method.IsStatic && method.Name.StartsWith("Drop"))
                {
                    yield return method;
                }
            }
        }

        /// <summary>
        /// While SuppressDrops is set, every targeted drop method is skipped. Otherwise the
        /// original runs as normal.
        /// </summary>
        static bool Prefix() => !CoopState.SuppressDrops;
    }

    [HarmonyPatch]
    internal static class SuppressRemoteHealPatch
    {
        // Health gain entry points, skipped while drops are suppressed.
        static IEnumerable<MethodBase> TargetMethods()
        {
            // Each named PlayerUtils method that is found is patched. Names that resolve to
            // nothing are skipped.
            foreach (var name in new[] { "AddHealth", "AddHealthPiece", "RunDelayedHealthPieceSound" })
            {
                var method = AccessTools.Method(typeof(Atomicrops.Game.Player.PlayerUtils), name);
                if (method != null)
                {
                    yield return method;
                }
            }
        }

        /// <summary>
        /// This uses the same SuppressDrops flag as the loot patch, so drops and these health gains
        /// are suppressed together.
        /// </summary>
        static bool Prefix() => !CoopState.SuppressDrops;
    }
}
