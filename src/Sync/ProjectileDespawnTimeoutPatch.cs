/*
 * Replaces Projectile.DespawnByTimeout. It raises the projectile's OnDespawn_eo handlers with the
 * shared event args marked as a Timeout despawn, and then queues the projectile for despawn. The
 * cached field accessors and method delegate reach private members.
 */
using System;
using Atomicrops.Core.GunSystem;
using HarmonyLib;

namespace AtomicropsOnline.Sync
{
    [HarmonyPatch(typeof(Projectile), "DespawnByTimeout")]
    internal static class ProjectileDespawnTimeoutPatch
    {
        private static readonly AccessTools.FieldRef<Projectile, Action<object, Projectile.ProjectileEventArgs>> OnDespawnRef =
            AccessTools.FieldRefAccess<Projectile, Action<object, Projectile.ProjectileEventArgs>>("OnDespawn_eo");
        private static readonly AccessTools.FieldRef<Projectile, Projectile.ProjectileEventArgs> EventArgsRef =
            AccessTools.FieldRefAccess<Projectile, Projectile.ProjectileEventArgs>("_projEventArg");
        private static readonly Action<Projectile> QueueDespawn =
            AccessTools.MethodDelegate<Action<Projectile>>(
                AccessTools.Method(typeof(Projectile), "_queueForDespawn"));

        private static bool Prefix(Projectile __instance)
        {
            try
            {
                var onDespawn = OnDespawnRef(__instance);
                if (onDespawn != null)
                {
                    var args = EventArgsRef(__instance);
                    // With null args the handlers are still invoked, just with null arguments.
                    if (args != null) args.DespawnReason = Projectile.DespawnReasonTypes.Timeout;
                    onDespawn(__instance, args);
                }
            }
            catch (Exception ex)
            {
                // A handler exception is logged once per projectile name, so repeated timeouts do
                // not flood the log.
                Plugin.LogOnce("despawn-err-" + __instance.name,
                    "[CombatSync] Erro no OnDespawn_eo de " + __instance.name + ": " + ex.Message);
            }
            finally
            {
                // In finally, so the projectile is queued for despawn even when a handler throws.
                QueueDespawn(__instance);
            }
            // Returning false skips the game's own DespawnByTimeout, so only this path runs.
            return false;
        }
    }
}
