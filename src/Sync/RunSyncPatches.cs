/*
 * Harmony patches that keep a coop run in step between host and guests. Scene start, farm day
 * start, scene closing and save loading are forwarded to RunSync and the other sync systems.
 * Transitions and new-run starts are refused for a client unless RunSync.AllowTransition is set,
 * and client-side saving and save deletion are suppressed. The mayor's season tally is recomputed
 * from the client's local sellables, and world dawn logic runs only on the host. With more than
 * one player, the host scales night waves, hunters and ambient enemies through Balance, partly by
 * temporarily rewriting LiveParams.Meta fields.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using Atomicrops.Core.CameraSystem;
using Atomicrops.Game.Crops;
using Atomicrops.Game.Data;
using Atomicrops.Game.GameState;
using Atomicrops.Game.ItemSystem;
using Atomicrops.Game.Scenes.Farm;
using Atomicrops.Game.Upgrades;
using AtomicropsOnline.Coop;
using HarmonyLib;
using UnityEngine;

namespace AtomicropsOnline.Sync
{
    [HarmonyPatch(typeof(GameStateManager), "OnSceneStart")]
    internal static class GameStateManagerOnSceneStartPatch
    {
        /// <summary>
        /// The camera target is restored before the RunSync null check, so it happens even without
        /// an instance. Among run scenes only Town is handled here; the farm handlers are called
        /// from the DayStartProc postfix below, and any other kind does nothing.
        /// </summary>
        static void Postfix()
        {
            RunSync.RestoreCameraTarget();
            var r = RunSync.Instance;
            if (r == null) return;
            var kind = RunSync.CurrentSceneKind();
            if (kind == SceneKind.None)
            {
                var scene = GameStateManager.GetCurrentScene();
                // Only Loading and MainMenu count as non-run scenes; other scenes of kind None
                // return with no call.
                if (scene == GameStateManager.Scenes.Loading || scene == GameStateManager.Scenes.MainMenu)
                {
                    r.OnNonRunSceneStarted();
                    // Host manda o ano atual para a lista que os convidados estão olhando.
                    if (CoopState.IsHost && scene == GameStateManager.Scenes.MainMenu)
                    {
                        var profile = SharedLib.SingletonSceneScopeAutoLoad<ProfileModelController>.I?.Get();
                        if (profile != null) r.SendLobbyYear(profile.CurrentYearSet.Get());
                    }
                }
                return;
            }
            if (kind == SceneKind.Town)
            {
                if (CoopState.IsHost) r.OnHostSceneStarted(SceneKind.Town);
                else if (CoopState.ClientInRun) r.OnClientSceneStarted(SceneKind.Town);
            }
        }
    }

    [HarmonyPatch(typeof(TallySeasonTurnInInteractable), "_onInteractedCallback")]
    internal static class MayorInteractPatch
    {
        /// <summary>
        /// While MayorCutsceneActive is set, a nested entry into the callback skips both the flag
        /// set and the send; the postfix clears it when the callback returns.
        /// </summary>
        static void Prefix()
        {
            if (RunSync.MayorCutsceneActive) return;
            RunSync.MayorCutsceneActive = true;
            RunSync.Instance?.SendMayorEvent();
        }

        static void Postfix()
        {
            RunSync.MayorCutsceneActive = false;
        }
    }

    [HarmonyPatch(typeof(TallySeasonTurnInInteractable), "_procRewards")]
    internal static class MayorProcRewardsPatch
    {
        /// <summary>
        /// Returning false skips the base method for clients only; anyone else keeps the base
        /// result. Example: a percent of 0.75 with 10 tiers gives FloorToInt(7.5) = 7, the clamp
        /// keeps the tier within 0..TiersTotal, and any exception gives 0.
        /// </summary>
        static bool Prefix(TallySeasonTurnInInteractable __instance, ref int __result)
        {
            if (!CoopState.IsClient) return true;
            // Calcula o tier pelo SeasonSellables LOCAL. O original lê PerfectSeasonTally, que o cliente
            // nunca atualiza em multiplayer — o que travava o fill em "Perfect" em todo tier na cutscene.
            // O original é preservado; com joga solo, segue intacto.
            try
            {
                var data = SharedLib.SingletonScriptableObject<GameData>.I;
                var tally = Atomicrops.Game.SellableSystem.SellableUtils.GetSeasonHarvestGoalTally(data?.SeasonSellables);
                float p = Atomicrops.Game.SellableSystem.SellableUtils.GetTeirPercentComplete(GameDate.GetSeasonInt(), tally.Total);
                int steps = SharedLib.SingletonScriptableObject<ConfigGame>.I.SeasonTally.TiersTotal;
                __result = Mathf.Clamp(Mathf.FloorToInt(p * steps), 0, steps);
            }
            catch { __result = 0; }
            return false;
        }
    }

    [HarmonyPatch(typeof(TallySeasonTurnInInteractable), "_postUiSequence")]
    internal static class MayorPostUiSequencePatch
    {
        static bool Prefix(TallySeasonTurnInInteractable __instance, ref IEnumerator __result)
        {
            // __result receives the replacement coroutine, and returning false keeps the base
            // coroutine from being created for clients.
            if (!CoopState.IsClient) return true;
            // Cópia do original para o cliente (mundo/npcs/camera vêm do estado do host):
            // PerfectSeasonTally local atualizado, SeasonSellables zerado e volta ao plano de fundo.
            __result = ClientPostUiSequenceCo(__instance);
            return false;
        }

        static IEnumerator ClientPostUiSequenceCo(TallySeasonTurnInInteractable mayor)
        {
            // The tier is computed exactly as in MayorProcRewardsPatch so both patches agree; it
            // stays 0 if the computation throws before it is set.
            int tier = 0;
            try
            {
                var data = SharedLib.SingletonScriptableObject<GameData>.I;
                var tally = Atomicrops.Game.SellableSystem.SellableUtils.GetSeasonHarvestGoalTally(data?.SeasonSellables);
                int seasonInt = GameDate.GetSeasonInt();
                float p = Atomicrops.Game.SellableSystem.SellableUtils.GetTeirPercentComplete(seasonInt, tally.Total);
                int steps = SharedLib.SingletonScriptableObject<ConfigGame>.I.SeasonTally.TiersTotal;
                tier = Mathf.Clamp(Mathf.FloorToInt(p * steps), 0, steps);
                // The season index is checked against the list length, so an out-of-range season
                // writes nothing; a tier of 10 or more sets the entry true.
                if (data?.PerfectSeasonTally != null && seasonInt < data.PerfectSeasonTally.Count)
                    data.PerfectSeasonTally[seasonInt] = tier >= 10;
                // Sellables are cleared only after the tier is computed, because the tally is read
                // from them.
                if (data?.SeasonSellables != null) data.SeasonSellables.ClearAll();
            }
            catch (Exception e)
            {
                // The error is only logged; the coroutine carries on, so the town view and
                // movement are still restored.
                Plugin.Log.LogWarning("[MayorSync] Erro no postUiSequence do convidado: " + e.Message);
            }

            // Voltando ao plano de fundo: a tela de post-tally
            TownManager tm = SharedLib.SingletonSceneScope<TownManager>.I;
            if (tm != null)
                tm.SetToPostTally();
            // Waits one frame between switching the town to post-tally and re-enabling raw
            // movement.
            yield return null;

            // Libera o movimento local pro jogador andar de novo
            InputHelperRewired inputHelper = SharedLib.SingletonSceneScopeAutoLoad<InputHelperRewired>.I;
            if (inputHelper != null)
                inputHelper.EnableRawMove();
        }
    }

    [HarmonyPatch(typeof(ChangeYearUi), "ItemOnOnSelEvent")]
    internal static class ChangeYearUiPatch
    {
        static void Postfix(ChangeYearUiItem arg1)
        {
            // O host publica o ano selecionado para os convidados verem a mesma escolha.
            if (!CoopState.IsHost || arg1 == null) return;
            // Sends one less than the item's Year, so Year 3 sends 2; the main-menu path above
            // sends the profile's CurrentYearSet unchanged.
            int year = arg1.Year - 1;
            RunSync.Instance?.SendLobbyYear(year);
        }
    }

    // Clears the per-scene state of every sync system when a scene closes.
    [HarmonyPatch(typeof(GameStateManager), "OnSceneClosing")]
    internal static class GameStateManagerOnSceneClosingPatch
    {
        static void Postfix()
        {
            // Each call is null-conditional or static, so systems that were never created are
            // skipped; CoopState.ResetScopes runs last, after each system has cleared.
            RunSync.Instance?.OnSceneClosing();
            Plugin.Agents?.OnSceneClosing();
            Plugin.Farm?.OnSceneClosing();
            Plugin.Loot?.Clear();
            Plugin.EnemyAnims?.Clear();
            Plugin.Map?.Clear();
            Plugin.Check?.Clear();
            AiTargeting.Clear();
            TimeSync.ClearUpgradeInvincibility();
            CoopState.ResetScopes();
        }
    }

    [HarmonyPatch(typeof(FarmSceneManager), "DayStartProc")]
    internal static class FarmSceneManagerDayStartProcPatch
    {
        /// <summary>
        /// InClientDayStart is true only for a client follower and only while the base day start
        /// runs; SkipClientDayStartSetTime reads it to leave the clock alone.
        /// </summary>
        static void Prefix() { RunSync.InClientDayStart = CoopState.ClientFollower; }

        static void Postfix()
        {
            RunSync.InClientDayStart = false;
            var r = RunSync.Instance;
            if (r == null) return;
            // The farm's scene-started handlers run after the day start finishes, not from the
            // scene-start patch.
            if (CoopState.IsHost) r.OnHostSceneStarted(SceneKind.Farm);
            else if (CoopState.ClientInRun) r.OnClientSceneStarted(SceneKind.Farm);
        }

        // Clears the flag even when the base's day start throws; the exception is passed on.
        static Exception Finalizer(Exception __exception)
        {
            RunSync.InClientDayStart = false;
            return __exception;
        }
    }

    // Client: replaces the loaded data with the coop snapshot
    [HarmonyPatch(typeof(GameDataSaveLoad), "Load")]
    internal static class GameDataSaveLoadLoadPatch
    {
        static void Postfix(GameData data)
        {
            // The snapshot handler runs only while RunSync.LoadingCoopSnapshot is set; ordinary
            // loads pass through unchanged.
            if (RunSync.LoadingCoopSnapshot) RunSync.Instance?.OnSnapshotLoaded(data);
        }
    }

    // Client never writes the run to disk during coop: it would overwrite the player's saved game
    [HarmonyPatch(typeof(SaveLoadAsync), "SaveGameData")]
    internal static class SaveGameDataPatch
    {
        static bool Prefix(ref IEnumerable<WaitForSecondsRealtime> __result)
        {
            if (!CoopState.ClientInRun) return true;
            // An empty sequence lets a caller that iterates the save steps finish at once with
            // nothing written.
            __result = Enumerable.Empty<WaitForSecondsRealtime>();
            return false;
        }
    }

    // Client: never deletes the player's saved game
    [HarmonyPatch(typeof(SaveLoadAsync), "DeleteDefaultSavedGameQueued")]
    internal static class DeleteSavePatch
    {
        static bool Prefix() { return !CoopState.ClientInRun; }
    }

    // Client: never writes the full-year snapshot file to disk during coop
    [HarmonyPatch(typeof(GameDataSaveLoad), "SaveToDiskDefault")]
    internal static class SaveToDiskDefaultPatch
    {
        static bool Prefix() { return !CoopState.ClientInRun; }
    }

    internal static class TransitionGuard
    {
        /// <summary>
        /// Unscaled time before which no further blocked-transition toast shows; starting at 0 lets
        /// the first one through.
        /// </summary>
        private static float _nextToast;

        // Client follows host transitions.
        internal static bool ClientMayTransition(string blockedMessage = null)
        {
            // AllowTransition is checked first so RunSync can let a client follow the host, and
            // anyone not a client in a run is never blocked. With a message, a toast shows at most
            // once every 3 seconds of unscaled time, which keeps counting while paused; a null
            // message blocks silently.
            if (RunSync.AllowTransition) return true;
            if (!CoopState.ClientInRun) return true;
            if (blockedMessage != null && Time.unscaledTime >= _nextToast)
            {
                _nextToast = Time.unscaledTime + 3.0f;
                Plugin.ShowToast(blockedMessage);
            }
            return false;
        }

        // Starting a NEW run (restart / new game / dailies / tutorial) is refused client-side.
        internal static bool ClientMayStartRun()
        {
            // Broader than ClientMayTransition: any client, in a run or not, is refused, and the
            // toast here is not throttled.
            if (RunSync.AllowTransition) return true;
            if (CoopState.IsClient || CoopState.ClientInRun)
            {
                Plugin.ShowToast("Você está conectado como convidado: o host é quem inicia a partida.");
                return false;
            }
            return true;
        }
    }

    [HarmonyPatch(typeof(GameStateManager), "GoToTown")]
    internal static class GoToTownPatch
    {
        static bool Prefix()
        {
            // A blocked client gets no toast; the host revive runs only when the transition goes
            // ahead.
            if (!TransitionGuard.ClientMayTransition(null)) return false;
            // The host revives its own downed player before going to town.
            if (CoopState.IsHost) RunSync.ReviveLocalIfDowned();
            return true;
        }
    }
    // Only the host moves the run to the farm.
    [HarmonyPatch(typeof(GameStateManager), "GoToFarm")]
    internal static class GoToFarmPatch
    {
        static bool Prefix() { return TransitionGuard.ClientMayTransition("Só o host pode voltar para a fazenda; você vai junto quando ele for."); }
    }
    [HarmonyPatch(typeof(GameStateManager), "GoToFarmForFinalBoss")]
    internal static class GoToFarmForFinalBossPatch
    {
        static bool Prefix() { return TransitionGuard.ClientMayTransition("Só o host pode iniciar a batalha final."); }
    }
    // Client can never start a new run (restart/startover/dailies/tutorial): it would clobber the save.
    [HarmonyPatch(typeof(GameStateManager), "RestartGame")]
    internal static class RestartGamePatch
    {
        static bool Prefix() { return TransitionGuard.ClientMayStartRun(); }
    }
    [HarmonyPatch(typeof(GameStateManager), "StartGame")]
    internal static class StartGamePatch
    {
        static bool Prefix() { return TransitionGuard.ClientMayStartRun(); }
    }
    [HarmonyPatch(typeof(GameStateManager), "StartDailies")]
    internal static class StartDailiesPatch
    {
        static bool Prefix() { return TransitionGuard.ClientMayStartRun(); }
    }
    [HarmonyPatch(typeof(GameStateManager), "GoToTutorialFarm")]
    internal static class GoToTutorialFarmPatch
    {
        static bool Prefix() { return TransitionGuard.ClientMayStartRun(); }
    }
    [HarmonyPatch(typeof(GameStateManager), "EndRunVictory")]
    internal static class EndRunVictoryPatch
    {
        static bool Prefix() { return TransitionGuard.ClientMayTransition(null); }
        /// <summary>
        /// Harmony runs this postfix even when the prefix skipped the base, so the IsHost check is
        /// what limits the victory message to the host.
        /// </summary>
        static void Postfix() { if (CoopState.IsHost) RunSync.Instance?.SendRunEnd(RunEndReason.Victory); }
    }
    [HarmonyPatch(typeof(GameStateManager), "EndRunFailure")]
    internal static class EndRunFailurePatch
    {
        // The base game-over flow runs only when RunSync reports the local failure as ending the run;
        // the host then tells the others.
        static bool Prefix(out bool __state)
        {
            // __state carries the prefix's decision to the postfix; with no RunSync instance the
            // base flow always runs.
            __state = RunSync.Instance == null || RunSync.Instance.OnLocalFailure();
            return __state;
        }
        /// <summary>
        /// The postfix also runs when the base was skipped, so checking __state makes the host
        /// announce GameOver only when the base game-over ran.
        /// </summary>
        static void Postfix(bool __state) { if (__state && CoopState.IsHost) RunSync.Instance?.SendRunEnd(RunEndReason.GameOver); }
    }

    [HarmonyPatch(typeof(GameStateManager), "GoToFarmHouse")]
    internal static class GoToFarmHousePatch
    {
        // A client keeps its permanent progress and never saves or abandons the run on its own file.
        // The host tells the others that it left the run.
        static void Prefix(ref bool doSave, ref bool abandoningRun)
        {
            // The flags are cleared before the session check, so even a client that leaves its
            // session reaches the farmhouse without saving or abandoning. The host branch sends
            // HostLeft only from inside a run, so leaving from a non-run scene sends nothing.
            if (CoopState.ClientInRun)
            {
                RunSync.Instance?.SaveClientPermanentProgress(null);
                doSave = false;
                abandoningRun = false;
                // Leaving without following the host ends the client's session.
                if (!RunSync.AllowTransition) { Plugin.Session?.Leave(); return; }
            }
            else if (CoopState.IsHost && GameStateManager.IsInRun()) RunSync.Instance?.SendRunEnd(RunEndReason.HostLeft);
        }
    }

    // Same handling when leaving for the main menu.
    [HarmonyPatch(typeof(GameStateManager), "GoToMainMenu")]
    internal static class GoToMainMenuPatch
    {
        static void Prefix(ref bool doSave, ref bool abandoningRun)
        {
            if (CoopState.ClientInRun)
            {
                RunSync.Instance?.SaveClientPermanentProgress(null);
                doSave = false;
                abandoningRun = false;
                if (!RunSync.AllowTransition) { Plugin.Session?.Leave(); return; }
            }
            else if (CoopState.IsHost && GameStateManager.IsInRun()) RunSync.Instance?.SendRunEnd(RunEndReason.HostLeft);
        }
    }

    [HarmonyPatch(typeof(GameStateManager), "QuitApp")]
    internal static class QuitAppPatch
    {
        static void Prefix(ref bool doSave, ref bool abandoningRun)
        {
            // Unlike the farmhouse and menu patches, quitting neither leaves the session nor sends
            // a host message; it only saves the client's permanent progress and clears the two
            // flags.
            if (!CoopState.ClientInRun) return;
            RunSync.Instance?.SaveClientPermanentProgress(null);
            doSave = false;
            abandoningRun = false;
        }
    }

    // Only the host runs the world's dawn logic. The client's copies of these systems
    // would re-roll encounters, rebuild hunters and spawn zombies off its own container.
    internal static class ClientDayStartSkips
    {
        /// <summary>
        /// True lets the base method run, which happens unless the local player is a client
        /// follower; each skip patch below returns this from its prefix.
        /// </summary>
        internal static bool Run() { return !CoopState.ClientFollower; }
    }
    [HarmonyPatch(typeof(WeedController), "DailyStartPopulate")]
    internal static class SkipWeedDailyPopulate { static bool Prefix() { return ClientDayStartSkips.Run(); } }
    [HarmonyPatch(typeof(WeedController), "SeasonStartPopulate")]
    internal static class SkipWeedSeasonPopulate { static bool Prefix() { return ClientDayStartSkips.Run(); } }
    [HarmonyPatch(typeof(FarmZoneSpawner), "PopulateDaily")]
    internal static class SkipZonePopulateDaily { static bool Prefix() { return ClientDayStartSkips.Run(); } }
    [HarmonyPatch(typeof(LootGoblinSpawner), "Refresh")]
    internal static class SkipLootGoblinRefresh { static bool Prefix() { return ClientDayStartSkips.Run(); } }
    [HarmonyPatch(typeof(SeasonalSitchGeneratorReplacer), "CheckForReplacements")]
    internal static class SkipSitchReplacements { static bool Prefix() { return ClientDayStartSkips.Run(); } }
    [HarmonyPatch(typeof(SitchCollectionUtils), "ResetEnemyPositions")]
    internal static class SkipSitchResetEnemyPositions { static bool Prefix() { return ClientDayStartSkips.Run(); } }
    [HarmonyPatch(typeof(SitchCollectionUtils), "ResetDaily")]
    internal static class SkipSitchResetDaily { static bool Prefix() { return ClientDayStartSkips.Run(); } }
    [HarmonyPatch(typeof(SituationRunner), "Play")]
    internal static class SkipSituationRunnerPlay { static bool Prefix() { return ClientDayStartSkips.Run(); } }
    [HarmonyPatch(typeof(AbductionReturned), "PlacePods")]
    internal static class SkipAbductionPods { static bool Prefix() { return ClientDayStartSkips.Run(); } }

    // The client's own day start does not set the clock.
    [HarmonyPatch(typeof(DayNightSystem), "SetTime")]
    internal static class SkipClientDayStartSetTime
    {
        /// <summary>
        /// Blocks the clock only inside the window set by FarmSceneManagerDayStartProcPatch; calls
        /// outside a client day start run normally.
        /// </summary>
        static bool Prefix() { return !RunSync.InClientDayStart; }
    }

    // In a multiplayer run the host scales night waves, hunters and ambient enemies by the player count.
    internal static class SpawnBalance
    {
        /// <summary>
        /// NightWaveSpawnPatch increments this per extra spawn and logs when it reaches 1.
        /// </summary>
        internal static int ExtraNightSpawns;

        internal static bool Active
        {
            // All three are needed: host role, a live connection and more than one player; guests
            // and solo hosts see the base numbers.
            get { return CoopState.IsHost && CoopState.Connected && Balance.Players > 1; }
        }
    }

    [HarmonyPatch]
    internal static class NightWaveCapPatch
    {
        static System.Reflection.MethodBase TargetMethod()
        {
            // The target type is found by name; the cap result is passed through Balance.Scale
            // with the spawn-count factor only while balancing is active.
            return AccessTools.Method(AccessTools.TypeByName("NightWavesUtils"), "GetGlobalNightWaveCap");
        }
        static void Postfix(ref int __result)
        {
            if (SpawnBalance.Active) __result = Balance.Scale(__result, Balance.SpawnCount);
        }
    }

    [HarmonyPatch]
    internal static class NightWaveSpawnPatch
    {
        /// <summary>
        /// _method is the resolved SpawnEnemy, kept for re-invoking; _inside marks that the postfix
        /// is itself spawning, so the postfixes of those nested calls return at once; _acc carries
        /// fractional extra spawns between calls.
        /// </summary>
        static System.Reflection.MethodInfo _method;
        static bool _inside;
        static float _acc;

        static System.Reflection.MethodBase TargetMethod()
        {
            _method = AccessTools.Method(
                AccessTools.TypeByName("Atomicrops.Game.NightWaves2.NightWaves2Manager"),
                "SpawnEnemy");
            return _method;
        }

        static void Postfix(object __instance, object[] __args, object __result)
        {
            if (_inside || __result == null || !SpawnBalance.Active) return;
            // Each real spawn adds SpawnCount - 1. With 1.5, _acc goes 0.5 then 1.0, so every
            // second spawn brings one extra; with 2.5 the first spawn reaches 1.5, makes one extra
            // and keeps 0.5, and the next reaches 2.0 and makes two. A null result accrues
            // nothing.
            _acc += Balance.SpawnCount - 1f;
            if (_acc < 1f) return;
            _inside = true;
            try
            {
                int guard = 0;
                // At most 8 extras per base spawn, with any remainder kept in _acc for later
                // calls; each Invoke gets a cloned argument array so one call's writes to it
                // cannot reach the next.
                while (_acc >= 1f && guard++ < 8)
                {
                    _acc -= 1f;
                    _method.Invoke(__instance, (object[])__args.Clone());
                    SpawnBalance.ExtraNightSpawns++;
                    if (SpawnBalance.ExtraNightSpawns == 1)
                        Plugin.Log.LogInfo("[Balance] Primeiro monstro extra da noite (" +
                            Balance.Players + " jogadores, quantidade " + Balance.SpawnCount.ToString("0.##") + "x).");
                }
            }
            catch (Exception e)
            {
                // Logged once under a fixed key so repeated failures don't flood the log; finally
                // clears _inside even after an exception.
                Plugin.LogOnce("balance-night", "[Balance] Falha criando monstro extra da noite: " + e.Message);
            }
            finally { _inside = false; }
        }
    }

    internal static class MetaParamSwap
    {
        /// <summary>
        /// Caches FieldInfo by name alone, a null for a missing field included, so each name is
        /// looked up once.
        /// </summary>
        private static readonly Dictionary<string, System.Reflection.FieldInfo> Fields =
            new Dictionary<string, System.Reflection.FieldInfo>();

        private static object Meta()
        {
            // Looks for a static Meta property on LiveParams first and falls back to a static
            // field of that name; null when the type or both members are missing.
            Type type = AccessTools.TypeByName("Atomicrops.Game.ParamsSystem.LiveParams");
            var property = type != null ? AccessTools.Property(type, "Meta") : null;
            if (property != null) return property.GetValue(null, null);
            var field = type != null ? AccessTools.Field(type, "Meta") : null;
            return field != null ? field.GetValue(null) : null;
        }

        /// <summary>
        /// Returns the original values in the order of names, which Restore needs to put them back.
        /// A missing or non-float field gets NaN in its slot so Restore skips it; with no Meta
        /// object the result is null and nothing changes.
        /// </summary>
        internal static float[] Apply(string[] names, float mult)
        {
            object meta = Meta();
            if (meta == null) return null;
            var saved = new float[names.Length];
            for (int i = 0; i < names.Length; i++)
            {
                System.Reflection.FieldInfo field;
                if (!Fields.TryGetValue(names[i], out field))
                    Fields[names[i]] = field = AccessTools.Field(meta.GetType(), names[i]);
                if (field == null || field.FieldType != typeof(float)) { saved[i] = float.NaN; continue; }
                // Example: an original 0.2 with mult 1.5 becomes 1.2 * 1.5 - 1 = 0.8; an original
                // 0 with mult 2 becomes 1.
                float original = (float)field.GetValue(meta);
                saved[i] = original;
                // The bonus is scaled as a multiplier on (1 + value).
                field.SetValue(meta, (1f + original) * mult - 1f);
            }
            return saved;
        }

        internal static void Restore(string[] names, float[] saved)
        {
            // Relies on Apply having cached fields for the same names; a null saved array, from
            // inactive balancing or no Meta, is a no-op.
            if (saved == null) return;
            object meta = Meta();
            if (meta == null) return;
            for (int i = 0; i < names.Length; i++)
            {
                System.Reflection.FieldInfo field;
                if (!float.IsNaN(saved[i]) && Fields.TryGetValue(names[i], out field) && field != null)
                    field.SetValue(meta, saved[i]);
            }
        }
    }

    [HarmonyPatch]
    internal static class HunterBalancePatch
    {
        static readonly string[] Names = { "IncreaseHunterEnemies", "HunterFreqMult" };
        static System.Reflection.MethodBase TargetMethod()
        {
            return AccessTools.Method(AccessTools.TypeByName("HunterSystem"), "_update");
        }
        /// <summary>
        /// Both hunter parameters are scaled by SpawnRate only for the duration of _update;
        /// Finalizer restores them after the call whether it returns or throws, so the boosted
        /// values never outlive it.
        /// </summary>
        static void Prefix(out float[] __state)
        {
            __state = SpawnBalance.Active ? MetaParamSwap.Apply(Names, Balance.SpawnRate) : null;
        }
        static void Finalizer(float[] __state) { MetaParamSwap.Restore(Names, __state); }
    }

    [HarmonyPatch]
    internal static class AmbientBalancePatch
    {
        static readonly string[] Names = { "IncreaseAmbientEnemies" };
        static System.Reflection.MethodBase TargetMethod()
        {
            return AccessTools.Method(AccessTools.TypeByName("FarmZoneSpawner"), "_populateElement");
        }
        /// <summary>
        /// The same swap for each _populateElement call, scaled by the spawn count instead of the
        /// rate.
        /// </summary>
        static void Prefix(out float[] __state)
        {
            __state = SpawnBalance.Active ? MetaParamSwap.Apply(Names, Balance.SpawnCount) : null;
        }
        static void Finalizer(float[] __state) { MetaParamSwap.Restore(Names, __state); }
    }

}
