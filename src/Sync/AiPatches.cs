using System.Collections.Generic;
using System.Reflection;
using AtomicropsOnline.Coop;
using AtomicropsOnline.Net;
using Atomicrops.Core.ModelViewAgent2;
using Atomicrops.Game.EnemySystem;
using Atomicrops.Game.Player;
using BehaviorDesigner.Runtime;
using HarmonyLib;
using SharedLib;
using UnityEngine;

namespace AtomicropsOnline.Sync
{
    /// <summary>
    /// A IA do host mira no jogador mais perto: o local ou o remoto. As consultas de posicao
    /// do jogador e os anchors do jogador local respondem com o remoto quando ele esta mais
    /// perto da origem da avaliacao.
    ///
    /// O contexto marca so as avaliacoes feitas a partir de um inimigo. Fora dele, a
    /// posicao real e' lida.
    /// </summary>
    internal static class AiTargeting
    {
        private static readonly Dictionary<int, bool> _isEnemyBehaviour = new Dictionary<int, bool>();
        private static bool _hasCtx;
        private static Vector2 _ctx;
        private static int _depth;

        internal static bool Active;

        internal static void Refresh()
        {
            var remote = Plugin.Players?.RemotePlayer;
            var session = Plugin.Session;
            // Off unless hosting on a farm scene with a live, positioned, not-downed remote
            // player.
            Active = CoopState.HostReplicating && RunSync.CurrentSceneKind() == SceneKind.Farm &&
                     remote != null && remote.gameObject.activeInHierarchy && remote.HasPosition &&
                     session != null && session.HasRemoteState && !session.RemoteState.IsDowned;
            if (!Active) _depth = 0;
        }

        internal static void Clear() { _isEnemyBehaviour.Clear(); }

        internal static void Enter(Vector2 pos)
        {
            // A nested Enter replaces the origin. The inner origin stays until the outermost Exit
            // clears the context.
            _depth++;
            _hasCtx = true;
            _ctx = pos;
        }

        internal static void Exit()
        {
            if (_depth > 0) _depth--;
            if (_depth == 0) _hasCtx = false;
        }

        internal static bool IsEnemyBehaviour(Component c)
        {
            int id = c.GetInstanceID();
            // Cached per instance id until Clear. A component that later moves under or away from
            // an enemy keeps its first answer.
            if (_isEnemyBehaviour.TryGetValue(id, out var known)) return known;
            known = c.GetComponentInParent<Enemy>() != null ||
                    c.GetComponentInParent<MvaMonoBehaviour3>() != null;
            _isEnemyBehaviour[id] = known;
            return known;
        }

        /// <summary>Quem chamou e de qual posicao. Remoto quando esta mais perto dele.</summary>
        internal static bool TargetRemote(out RemotePlayer rp)
        {
            rp = null;
            // _evaluating stops recursion: reading local.Anchors.Center below passes through
            // AnchorsPatch, which calls back in here. That inner call returns false, so the real
            // local position is read.
            if (!Active || !_hasCtx || _evaluating) return false;
            rp = Plugin.Players?.RemotePlayer;
            if (rp == null) return false;

            var local = SingletonSceneScope<PlayerComp>.I;
            // With the local player dead or downed, the remote player is always the target.
            if (local == null || local.IsDead() || RunSyncState.LocalDowned) return true;

            _evaluating = true;
            try
            {
                float dRemote = ((Vector2)rp.CenterTransform.position - _ctx).sqrMagnitude;
                float dLocal = ((Vector2)local.Anchors.Center - _ctx).sqrMagnitude;
                // Squared distances are compared. A tie keeps the local player.
                return dRemote < dLocal;
            }
            finally
            {
                _evaluating = false;
            }
        }
        private static bool _evaluating;
    }

    /// <summary>
    /// O contexto abre no Tick da arvore e fecha na volta, com a posicao do dono da arvore
    /// como origem.
    /// </summary>
    [HarmonyPatch]
    internal static class BehaviorTreeTickPatch
    {
        static MethodBase TargetMethod()
        {
            return AccessTools.Method(typeof(BehaviorManager), nameof(BehaviorManager.Tick),
                new[] { typeof(BehaviorManager.BehaviorTree) });
        }

        static void Prefix(BehaviorManager.BehaviorTree behaviorTree, out bool __state)
        {
            __state = false;
            // __state pairs each Exit with a real Enter, so an inactive Refresh between prefix and
            // postfix cannot unbalance the depth.
            if (!AiTargeting.Active || behaviorTree?.behavior == null) return;
            AiTargeting.Enter(behaviorTree.behavior.transform.position);
            __state = true;
        }

        static void Postfix(bool __state)
        {
            if (__state) AiTargeting.Exit();
        }
    }

    /// <summary>
    /// Pelo menos uma parte do jogo atualiza inimigo sem Behavior. Aqui a origem e' o
    /// proprio objeto do inimigo.
    /// </summary>
    [HarmonyPatch(typeof(GameMonoBehaviour), "_updateEveryFrame")]
    internal static class GameMonoBehaviourUpdatePatch
    {
        static void Prefix(GameMonoBehaviour __instance, out bool __state)
        {
            __state = false;
            // Enemy objects only. Other GameMonoBehaviours read the real positions.
            if (!AiTargeting.Active || __instance == null || !AiTargeting.IsEnemyBehaviour(__instance)) return;
            AiTargeting.Enter(__instance.transform.position);
            __state = true;
        }

        static void Postfix(bool __state)
        {
            if (__state) AiTargeting.Exit();
        }
    }

    /// <summary>O AggroSys avalia cada modelo a partir da posicao dele.</summary>
    [HarmonyPatch(typeof(AggroSysController), "_updateModel")]
    internal static class AggroControllerUpdatePatch
    {
        static void Prefix(MvaAgentModel3 model, out bool __state)
        {
            __state = false;
            if (!AiTargeting.Active || model == null) return;
            AiTargeting.Enter(model.GetPosition());
            __state = true;
        }

        static void Postfix(bool __state)
        {
            if (__state) AiTargeting.Exit();
        }
    }

    /// <summary>
    /// As consultas de posicao e de transform do jogador respondem com o remoto quando ele
    /// esta mais perto.
    /// </summary>
    [HarmonyPatch(typeof(AiWorldQuery), nameof(AiWorldQuery.GetPlayerOrCameraPosition))]
    internal static class AiPlayerPositionPatch
    {
        static void Postfix(ref Vector2 __result)
        {
            if (AiTargeting.TargetRemote(out var rp))
                __result = rp.CenterTransform.position;
        }
    }

    [HarmonyPatch(typeof(AiWorldQuery), nameof(AiWorldQuery.GetPlayerOrCameraTransform))]
    internal static class AiPlayerTransformPatch
    {
        static void Postfix(ref Transform __result)
        {
            if (AiTargeting.TargetRemote(out var rp))
                __result = rp.CenterTransform;
        }
    }

    /// <summary>
    /// As tres pecas que quase todo mover pergunta: onde esta o peito, os pes e a cabeca.
    /// </summary>
    [HarmonyPatch(typeof(BodyPartAnchors))]
    internal static class AnchorsPatch
    {
        /// <summary>
        /// So os anchors do jogador local sao trocados pelos do remoto.
        /// </summary>
        private static bool IsLocalPlayer(BodyPartAnchors a)
        {
            var pc = SingletonSceneScope<PlayerComp>.I;
            // Only the anchors instance of the local player is swapped. Enemy and remote anchors
            // are left as they are.
            return pc != null && ReferenceEquals(pc.Anchors, a);
        }

        [HarmonyPatch("Center", MethodType.Getter)]
        [HarmonyPostfix]
        static void Center(BodyPartAnchors __instance, ref Vector3 __result)
        {
            if (IsLocalPlayer(__instance) && AiTargeting.TargetRemote(out var rp))
                __result = rp.CenterTransform.position;
        }

        [HarmonyPatch("Feet", MethodType.Getter)]
        [HarmonyPostfix]
        static void Feet(BodyPartAnchors __instance, ref Vector3 __result)
        {
            if (IsLocalPlayer(__instance) && AiTargeting.TargetRemote(out var rp))
                __result = rp.FeetTransform.position;
        }

        [HarmonyPatch("Head", MethodType.Getter)]
        [HarmonyPostfix]
        static void Head(BodyPartAnchors __instance, ref Vector3 __result)
        {
            if (IsLocalPlayer(__instance) && AiTargeting.TargetRemote(out var rp))
                __result = rp.HeadTransform.position;
        }

        [HarmonyPatch("CenterTransform", MethodType.Getter)]
        [HarmonyPostfix]
        static void CenterT(BodyPartAnchors __instance, ref Transform __result)
        {
            if (IsLocalPlayer(__instance) && AiTargeting.TargetRemote(out var rp))
                __result = rp.CenterTransform;
        }

        [HarmonyPatch("FeetTransform", MethodType.Getter)]
        [HarmonyPostfix]
        static void FeetT(BodyPartAnchors __instance, ref Transform __result)
        {
            if (IsLocalPlayer(__instance) && AiTargeting.TargetRemote(out var rp))
                __result = rp.FeetTransform;
        }

        [HarmonyPatch("HeadTransform", MethodType.Getter)]
        [HarmonyPostfix]
        static void HeadT(BodyPartAnchors __instance, ref Transform __result)
        {
            if (IsLocalPlayer(__instance) && AiTargeting.TargetRemote(out var rp))
                __result = rp.HeadTransform;
        }
    }
}
