/*
 * Passes each one-shot sound played through the four patched SoundItem methods to
 * FxSync.SoundHook. It sends the position or follow transform, the volume and the pitch.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using Atomicrops.Core.Sound;
using SharedLib;

namespace AtomicropsOnline.Sync;

[HarmonyPatch]
internal static class SoundOneShotPatch
{
    private static IEnumerable<MethodBase> TargetMethods()
    {
        yield return AccessTools.Method(typeof(SoundItem), nameof(SoundItem.PlayOneShot), new[] { typeof(Vector2) });
        yield return AccessTools.Method(typeof(SoundItem), nameof(SoundItem.PlayOneShot), new[] { typeof(Transform) });
        yield return AccessTools.Method(typeof(SoundItem), nameof(SoundItem.PlayOneShotAtVolume));
        yield return AccessTools.Method(typeof(SoundItem), nameof(SoundItem.PlayOneShotAtVolumeAndPitch));
    }

    private static void Postfix(SoundItem __instance, object[] __args)
    {
        if (FxSync.Instance == null || __args.Length == 0)
            return;

        // The first argument is either a transform to follow or a world position; the other value
        // stays null or zero.
        Transform followRoot = __args[0] as Transform;
        Vector2 pos = __args[0] is Vector2 v ? v : Vector2.zero;
        // Volume and pitch come from arguments 1 and 2 when present and default to 1. For example,
        // PlayOneShot(Vector2) has one argument, so it sends volume 1 and pitch 1.
        float vol = __args.Length > 1 ? (float)__args[1] : 1f;
        float pitch = __args.Length > 2 ? (float)__args[2] : 1f;

        FxSync.SoundHook(__instance, pos, followRoot, vol, pitch);
    }
}
