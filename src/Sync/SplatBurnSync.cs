using HarmonyLib;
using UnityEngine;

namespace AtomicropsOnline.Sync;

// Splat e fogo de status nascem aqui; o hook avisa o FxSync para repassar ao parceiro.
[HarmonyPatch(typeof(GroundSplats), nameof(GroundSplats.EmiteSplatDrop))]
internal static class GroundSplatPatch
{
    /// <summary>
    /// Runs after the splat exists locally, so FxSync forwards only splats that were actually
    /// emitted.
    /// </summary>
    private static void Postfix(Vector2 pos, int count, GroundSplatsType splatType)
        => FxSync.Instance?.OnLocalSplat(pos, count, splatType);
}

[HarmonyPatch(typeof(StatusEffects), nameof(StatusEffects.EmiteFire))]
internal static class StatusFirePatch
{
    private static void Postfix(Vector2 pos, int count)
        => FxSync.Instance?.OnLocalFire(pos, count);
}

// Só o host origina o slow e o repassa aos clientes.
[HarmonyPatch(typeof(SlowEnemyStatus), nameof(SlowEnemyStatus.StartSlow))]
internal static class SlowEnemyStartPatch
{
    private static void Postfix(SlowEnemyStatus __instance, float duration, float slowAmount, float cap)
    {
        // Slows started on a client are applied locally but never forwarded.
        if (Coop.CoopState.IsHost)
            FxSync.Instance?.OnLocalSlow(__instance, duration, slowAmount, cap);
    }
}
