/*
 * Runs after a beam's SetGun: when the first argument is not null and the beam has a damager, sets
 * that damager's layer to DamageLayer.None.
 */
using Atomicrops.Core.DamageSystem;
using HarmonyLib;

namespace AtomicropsOnline.Sync
{
    [HarmonyPatch(typeof(Beam), "SetGun")]
    internal static class BeamSetGunPatch
    {
        private static void Postfix(Beam __instance, object[] __args)
        {
            if (__args.Length != 0 && __args[0] != null && __instance.Damager != null)
                __instance.Damager.DamageLayer_ = DamageLayer.None;
        }
    }
}
