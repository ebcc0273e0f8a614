using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using Atomicrops.Game.Player;
using SharedLib;
using AtomicropsOnline.Net;

namespace AtomicropsOnline.Sync;

// As atualizações de cada componente do PlayerComp rodam aninhadas na Update local; patches fixos por
// tipo exigem lista antecipada, e uma habilidade nova ficava de fora até atualizar. Marca os métodos
// de atualização (nomes em Names) nas instâncias filhas do PlayerComp.
internal static class PlayerUpdateFxContext
{
    /// <summary>
    /// A type is added before any checks, so it is inspected only once per process. This holds even
    /// when nothing matched or patching failed.
    /// </summary>
    private static readonly HashSet<Type> Patched = new HashSet<Type>();
    private static readonly string[] Names = { "Update", "LateUpdate", "FixedUpdate",
                                                "UpdateEveryFrame", "UpdateTenth", "UpdateHalf", "FixedUpdateCustom" };
    /// <summary>
    /// A running total of methods patched. It is compared before and after a pass, so the log line
    /// appears only when new methods were added.
    /// </summary>
    private static int _methods;

    internal static void EnsurePatched(HarmonyLib.Harmony harmony, PlayerComp local)
    {
        if (harmony == null || local == null)
            return;

        int before = _methods;
        // Includes inactive children, so components that are enabled later are covered too.
        MonoBehaviour[] all = local.GetComponentsInChildren<MonoBehaviour>(true);
        for (int i = 0; i < all.Length; i++)
        {
            MonoBehaviour mb = all[i];
            if (mb == null) continue;

            Type type = mb.GetType();
            if (!Patched.Add(type))
                continue;
            // The mod's own components are skipped.
            if (type.Assembly == typeof(PlayerUpdateFxContext).Assembly)
                continue;

            foreach (string name in Names)
            {
                MethodInfo method;
                try
                {
                    // Prefere a versão sem parâmetros; senão tenta a que recebe um float.
                    method = type.GetMethod(name, BindingFlags.DeclaredOnly | BindingFlags.Instance
                                                 | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null)
                          ?? type.GetMethod(name, BindingFlags.DeclaredOnly | BindingFlags.Instance
                                                 | BindingFlags.Public | BindingFlags.NonPublic, null, new[] { typeof(float) }, null);
                }
                catch (AmbiguousMatchException)
                {
                    // A name with several matching overloads is skipped instead of guessing one.
                    continue;
                }

                // Harmony cannot patch abstract or open generic methods.
                if (method == null || method.IsAbstract || method.ContainsGenericParameters)
                    continue;

                try
                {
                    harmony.Patch(method,
                        prefix: new(typeof(PlayerUpdateFxContext), nameof(Prefix)),
                        finalizer: new(typeof(PlayerUpdateFxContext), nameof(Finalizer)));
                    _methods++;
                }
                catch (Exception ex)
                {
                    // Keyed by type and method name, so each failing method is logged once.
                    Plugin.LogOnce("fx-ctx-" + type.Name + name, $"[FxSync] Não deu para marcar {type.Name}.{name}: {ex.Message}");
                }
            }
        }

        if (_methods > before)
            Plugin.Log.LogInfo($"[FxSync] Atualizações do personagem marcadas para efeitos: {_methods} métodos.");
    }

    // Só marca o contexto local quando a instância é filha do PlayerComp local.
    private static void Prefix(Component __instance, out bool __state)
    {
        // Instances outside the local player's hierarchy pass through unmarked. __state records
        // whether EnterLocal ran, so the finalizer exits only in that case.
        __state = false;
        PlayerComp local = SingletonSceneScope<PlayerComp>.I;
        if (local == null || __instance == null || !__instance.transform.IsChildOf(local.transform))
            return;
        __state = true;
        FxSync.EnterLocal();
    }

    /// <summary>
    /// Runs even when the update throws, keeping Enter and Exit balanced.
    /// </summary>
    private static void Finalizer(bool __state)
    {
        if (__state)
            FxSync.ExitLocal();
    }
}
