using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using HarmonyLib;
using Atomicrops.Core.Pool;
using SharedLib;
using AtomicropsOnline.Coop;
using AtomicropsOnline.Net;

namespace AtomicropsOnline.Sync;

// Sangue de chefe: enquanto o splat de um objeto secundário do chefe nasce no host, os Spawn do pool
// são capturados e repassados ao FxSync.
[HarmonyPatch(typeof(BloodSplatter), "_spawnBloodSplat")]
internal static class BossBloodSplatPatch
{
    /// <summary>
    /// True only while a host-replicated boss secondary object is inside _spawnBloodSplat. The
    /// Spawn postfix reads it.
    /// </summary>
    internal static bool Capturing;

    private static void Prefix(BloodSplatter __instance)
        => Capturing = CoopState.HostReplicating && BossSync.IsSecondaryObject(__instance.gameObject);
    /// <summary>
    /// Reset even if the splat throws, so later pool spawns are not captured.
    /// </summary>
    private static void Finalizer() => Capturing = false;
}

[HarmonyPatch]
internal static class BossBloodSplatSpawnPatch
{
    /// <summary>
    /// Covers every SimplePool.Spawn overload returning a GameObject.
    /// </summary>
    private static IEnumerable<MethodBase> TargetMethods()
        => AccessTools.GetDeclaredMethods(typeof(SimplePool))
            .Where(m => m.Name == nameof(SimplePool.Spawn) && m.ReturnType == typeof(GameObject));

    private static void Postfix(object[] __args, GameObject __result)
    {
        if (!BossBloodSplatPatch.Capturing || __args.Length == 0)
            return;

        // The first argument is taken as the prefab. It is null when that argument is not a
        // GameObject.
        FxSync.Instance?.OnHostSpawn(__args[0] as GameObject, __result);
    }
}
