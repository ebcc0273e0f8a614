/*
 * Harmony patches every method TargetMethods yields. Postfix filters each result by flag, cap and
 * distance, dedups it by object name in Seen, then logs the nearest outside callers.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using Atomicrops.Game.Player;
using HarmonyLib;
using BepInEx.Logging;
using SharedLib;
using UnityEngine;

namespace AtomicropsOnline.Sync
{
    /// <summary>
    /// Diagnóstico: quem está instanciando os clones perto do jogador? Patcha toda sobrecarga
    /// SimplePool.Spawn que devolve GameObject e registra os chamadores, uma vez por nome (até 80).
    /// Desligado por padrão: ligue com SpawnDiagPatch.Enabled = true e copie o log.
    /// </summary>
    [HarmonyPatch]
    internal static class SpawnDiagPatch
    {
        internal static bool Enabled = false;
        private static readonly HashSet<string> Seen = new HashSet<string>();

        private static IEnumerable<MethodBase> TargetMethods()
        {
            return AccessTools.GetDeclaredMethods(typeof(SimplePool))
                .Where(m => m.Name == "Spawn" && m.ReturnType == typeof(GameObject));
        }

        private static void Postfix(GameObject __result)
        {
            // With Enabled off, each spawn costs one flag check. Seen is never cleared here, so
            // after 80 names logging stops for good.
            if (!Enabled || __result == null || Seen.Count >= 80) return;
            var player = SingletonSceneScope<PlayerComp>.I;
            // 64 is a squared distance, so only objects within 8 units of the player on the XY
            // plane pass. Farther ones leave before they use up their name in Seen.
            if (player == null || ((Vector2)__result.transform.position - (Vector2)player.transform.position).sqrMagnitude > 64f) return;
            string key = __result.name;
            if (!Seen.Add(key)) return;
            // Skips Postfix's own frame and the one above it; GetFrames may return null.
            var trace = new StackTrace(2, false).GetFrames() ?? new StackFrame[0];
            // Keeps the first four frames outside this mod, Harmony and SimplePool, nearest caller
            // first.
            var callers = trace.Select(f => f.GetMethod())
                               .Where(m => m != null && m.DeclaringType != null
                                        && !m.DeclaringType.FullName.StartsWith("AtomicropsOnline")
                                        && !m.DeclaringType.FullName.StartsWith("HarmonyLib")
                                        && m.DeclaringType != typeof(SimplePool))
                               .Take(4).Select(m => m.DeclaringType.Name + "." + m.Name);
            Plugin.Log.LogInfo("[SpawnDiag] " + key + " <- " + string.Join(" <- ", callers.ToArray()));
        }
    }
}
