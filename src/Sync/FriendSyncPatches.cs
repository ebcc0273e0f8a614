/*
 * Three Harmony patch sets feed friend and tractor syncing. While the game's _useTractor runs, a
 * flag is raised, and each GameObject returned by any SimplePool.Spawn overload in that window
 * goes to FriendSync.OnLocalSpawn. Separately, while co-op is connected, the OnStart, OnUpdate and
 * OnEnd bodies of concrete behaviour-tree tasks in the Atomicrops.Bt.Friends namespace are wrapped
 * in a LocalContact Enter/Exit pair.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using AtomicropsOnline.Coop;
using HarmonyLib;
using SharedLib;
using UnityEngine;

namespace AtomicropsOnline.Sync
{
    [HarmonyPatch(typeof(PlayerActionItemController), "_useTractor")]
    internal static class UseTractorPatch
    {
        private static void Prefix() => FriendSync.CapturingTractor = true;
        /// <summary>
        /// The finalizer runs even when _useTractor throws, so the flag cannot stay set and capture
        /// unrelated spawns afterwards.
        /// </summary>
        private static void Finalizer() => FriendSync.CapturingTractor = false;
    }

    [HarmonyPatch]
    internal static class TractorSpawnCapturePatch
    {
        // Todos os SimplePool.Spawn que devolvem GameObject.
        private static IEnumerable<MethodBase> TargetMethods() => AccessTools.GetDeclaredMethods(typeof(SimplePool)).Where(m => m.Name == "Spawn" && m.ReturnType == typeof(GameObject));

        private static void Postfix(GameObject __result)
        {
            if (FriendSync.CapturingTractor)
            {
                FriendSync.OnLocalSpawn(__result);
            }
        }
    }

    [HarmonyPatch]
    internal static class FriendTaskPatch
    {
        private static IEnumerable<MethodBase> TargetMethods()
        {
            foreach (var t in AccessTools.GetTypesFromAssembly(typeof(FriendsManager).Assembly))
            {
                // Only concrete Task subclasses in that namespace are kept, since abstract types
                // have no bodies to patch.
                if (t == null || t.IsAbstract || t.Namespace != "Atomicrops.Bt.Friends" || !typeof(BehaviorDesigner.Runtime.Tasks.Task).IsAssignableFrom(t))
                {
                    continue;
                }

                foreach (var name in new[] { nameof(BehaviorDesigner.Runtime.Tasks.Task.OnStart), nameof(BehaviorDesigner.Runtime.Tasks.Task.OnUpdate), nameof(BehaviorDesigner.Runtime.Tasks.Task.OnEnd) })
                {
                    // DeclaredOnly means a task that inherits one of these methods without
                    // overriding it is not patched through that task type.
                    var m = t.GetMethod(name, BindingFlags.DeclaredOnly | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                    if (m != null && !m.IsAbstract)
                    {
                        yield return m;
                    }
                }
            }
        }

        private static void Prefix(out bool __state)
        {
            // __state records whether Enter ran, so the finalizer calls Exit only when Enter
            // happened, even if the connection changes during the call.
            __state = CoopState.Connected;
            if (__state)
            {
                LocalContact.Enter(markMap: false);
            }
        }

        private static void Finalizer(bool __state)
        {
            if (__state)
            {
                LocalContact.Exit();
            }
        }
    }

}
