using HarmonyLib;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace AtomicropsOnline.Sync
{
    [HarmonyPatch]
    static class LootAutoPickupAvatarPatch
    {
        /// <summary>
        /// Exit is gated too, so enter and exit stay paired.
        /// </summary>
        static IEnumerable<MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(LootItemAutoPickup), "OnTriggerEnter2D");
            yield return AccessTools.Method(typeof(LootItemAutoPickup), "OnTriggerExit2D");
        }

        // If the overlapping collider belongs to a remote player's avatar (never own),
        // suppress the original so they don't auto-collect ground loot.
        static bool Prefix(Collider2D other)
        {
            // Null colliders run the original; the parent search also catches colliders on child
            // objects of a remote avatar.
            return other == null || other.GetComponentInParent<RemotePlayer>() == null;
        }
    }
}
