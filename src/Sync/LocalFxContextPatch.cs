/*
 * Wraps healing, loot application and single-use item calls in FxSync's local context, so effects
 * spawned inside them count as local. Also reports each disabled FxComp to FxSync.
 */
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using Atomicrops.Game.Player;
using SharedLib;
using AtomicropsOnline.Net;

namespace AtomicropsOnline.Sync;

// Ações do jogador local (cura, aplicar loot, item de uso único) marcam o contexto local dos efeitos.
[HarmonyPatch]
internal static class LocalFxContextPatch
{
    private static System.Collections.Generic.IEnumerable<MethodBase> TargetMethods()
    {
        yield return AccessTools.Method(typeof(PlayerUtils), nameof(PlayerUtils.AddHealth));
        yield return AccessTools.Method(typeof(PlayerUtils), nameof(PlayerUtils.AddHealthPiece));
        yield return AccessTools.Method(typeof(Atomicrops.Game.Loot.LootApply), nameof(Atomicrops.Game.Loot.LootApply.ApplyWithFx));
        yield return AccessTools.Method(typeof(OneUseItemController), "_useItem");
    }

    /// <summary>
    /// A Harmony finalizer runs even when the original throws, so each EnterLocal is paired with an
    /// ExitLocal.
    /// </summary>
    private static void Prefix() => FxSync.EnterLocal();
    private static void Finalizer() => FxSync.ExitLocal();
}

[HarmonyPatch(typeof(FxComp), "OnDisable")]
internal static class FxCompDisablePatch
{
    private static void Postfix(FxComp __instance) => FxSync.Instance?.OnFxDisabled(__instance);
}
