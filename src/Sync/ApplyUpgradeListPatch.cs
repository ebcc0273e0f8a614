/*
 * Harmony postfix that lets WorldUpgradeSync add the guest's upgrades after each ApplyUpgradeList
 * call.
 */
using Atomicrops.Core.Upgrades;
using HarmonyLib;

namespace AtomicropsOnline.Sync;
[HarmonyPatch(typeof(UpgradeRunner), "ApplyUpgradeList")]
internal static class ApplyUpgradeListPatch
{
    private static void Postfix(object paramsObj)
    {
        WorldUpgradeSync.AfterApply(paramsObj);
    }
}
