using System.Collections.Generic;
using System.Reflection;
using AtomicropsOnline.Coop;
using AtomicropsOnline.Net;
using Atomicrops.Core.DamageSystem;
using Atomicrops.Core.GunSystem;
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
    /// A mesma criatura sem duas vidas:
    ///
    /// * No host, cada Add/Remove de agente do mundo e cada mudanca de vida sao registrados
    ///   para o estado.
    /// * No cliente, as copias do host so param e aparecem na tela. O dano e o recuo que o
    ///   cliente causa viram pacote.
    /// </summary>

    [HarmonyPatch(typeof(MvaAgentCollection3), "_add")]
    internal static class MvaCollectionAddPatch
    {
        static void Postfix(MvaAgentCollection3 __instance, MvaAgentModel3 agent)
        {
            if (CoopState.IsHost) AgentSync.Instance?.HostRecordAdd(__instance, agent);
        }
    }

    [HarmonyPatch(typeof(MvaAgentCollection3), "_remove")]
    internal static class MvaCollectionRemovePatch
    {
        static void Prefix(MvaAgentCollection3 __instance, MvaAgentModel3 agent, bool onlyModel)
        {
            if (CoopState.IsHost) AgentSync.Instance?.HostRecordRemove(__instance, agent, onlyModel);
        }
    }

    [HarmonyPatch(typeof(MvaAgentCollection3), "AddSafe")]
    internal static class MvaCollectionAddSafePatch
    {
        static bool Prefix(MvaAgentCollection3 __instance, ref bool __result)
        {
            if (!CoopState.ClientFollower || CoopState.IsApplyingRemote ||
                !AgentSync.IsWorldCollection(__instance))
                return true;

            __result = false;
            return false;
        }
    }

    [HarmonyPatch(typeof(MvaAgentCollection3), "AddOverwrite")]
    internal static class MvaCollectionAddOverwritePatch
    {
        static bool Prefix(MvaAgentCollection3 __instance)
        {
            return !CoopState.ClientFollower || CoopState.IsApplyingRemote ||
                   !AgentSync.IsWorldCollection(__instance);
        }
    }

    [HarmonyPatch(typeof(MvaAgentModel3), "DoKilled")]
    internal static class MvaModelDoKilledPatch
    {
        static bool Prefix(MvaAgentModel3 __instance, out MvaAgentModel3 __state)
        {
            // Set before the early return. Harmony still runs the postfix when this prefix skips
            // DoKilled, so the postfix writes back the unchanged value. Nested kills restore the
            // outer KillingModel.
            __state = AgentSync.KillingModel;
            if (CoopState.ClientFollower && !CoopState.IsApplyingRemote &&
                !AgentSync.AllowKill && AgentSync.IsWorldAgent(__instance))
                return false;

            AgentSync.KillingModel = __instance;
            return true;
        }

        static void Postfix(MvaAgentModel3 __state)
        {
            AgentSync.KillingModel = __state;
        }
    }

    [HarmonyPatch(typeof(Enemy), "Kill")]
    internal static class EnemyKillPatch
    {
        static bool Prefix(Enemy __instance, Vector2 direction, float knockback)
        {
            // Here only AllowKill lets a client world copy die. Unlike DoKilled, IsApplyingRemote
            // alone does not allow it.
            if (CoopState.ClientFollower && !AgentSync.AllowKill &&
                AgentSync.TryGetWorldModel(__instance, out _))
                return false;

            // Set only when Kill actually runs, so the values describe the latest allowed kill.
            AgentSync.KillDir = direction;
            AgentSync.KillKnockback = knockback;
            return true;
        }
    }

    [HarmonyPatch(typeof(Enemy), nameof(Enemy.DoDamage), new[] { typeof(DamageEventArg) })]
    internal static class EnemyDoDamagePatch
    {
        static void Prefix(Enemy __instance, out int __state)
        {
            __state = __instance.Health;
        }

        static void Postfix(Enemy __instance, DamageEventArg arg, int __state)
        {
            // O cliente registra o dano que ja mostrou. Depois o estado do host confirma,
            // ou corrige.
            if (CoopState.ClientFollower)
                EnemyHitFlash.OnLocalDamage(__instance, __state - __instance.Health);

            if (!CoopState.ClientFollower || CoopState.IsApplyingRemote ||
                !CoopState.IsClient) return;

            int delta = __state - __instance.Health;
            if (delta <= 0)
            {
                // Se a vida nao mudou, vale o valor do golpe.
                if (arg?.DamageInfo != null && arg.DamageInfo.Amount > 0)
                    delta = arg.DamageInfo.Amount;
            }
            if (delta <= 0) return;

            // So o dano que o proprio cliente causou e' enviado. O resto e' do host,
            // e chegara pelo pacote de estado.
            if (!IsFromLocalPlayer(arg)) return;

            if (!AgentSync.TryGetWorldModel(__instance, out var model))
            {
                // Fora dos agentes do mundo, o dano vai pelo BossSync.
                BossSync.Instance?.SendDamage(__instance, delta, arg);
                return;
            }
            AgentSync.Instance?.SendDamage(model, delta, arg);
        }

        /// <summary>Dano de jogador: apenas tiro, raio ou projetil deste cliente.</summary>
        internal static bool IsFromLocalPlayer(DamageEventArg arg)
        {
            var source = arg?.DamageInfo?.Source ?? DamageSource.None;
            switch (source)
            {
                case DamageSource.NormalAttack:
                case DamageSource.NormalProjectile:
                case DamageSource.ProjectileHurtPlayer:
                case DamageSource.LaserBeam:
                    return true;
                case DamageSource.PlayerProjectile:
                    return false;
            }

            var player = SingletonSceneScope<PlayerComp>.I;
            var dealer = arg?.ContactEventArg?.Dealer;
            if (dealer != null)
            {
                // Camada de projetil do jogador, exceto o que pertence ao remoto.
                if (dealer.DamageLayer_ == DamageLayer.PlayerProjectile)
                {
                    var remote = Plugin.Players?.RemotePlayer;
                    if (remote == null || !dealer.transform.IsChildOf(remote.transform))
                        return true;
                }
                var beam = dealer.GetComponentInParent<Beam>();
                if (beam != null)
                {
                    var remote = Plugin.Players?.RemotePlayer;
                    if (remote == null || !beam.transform.IsChildOf(remote.transform))
                        return true;
                }

                if (player != null)
                {
                    if (dealer.transform.IsChildOf(player.transform))
                        return true;
                    if (FriendSync.IsLocalFriendObject(dealer.transform))
                        return true;
                    var proj = dealer.GetComponentInParent<Projectile>();
                    // The gun != null test after the pattern also rejects a destroyed Unity
                    // object. Only a gun under the local player or a local friend object counts.
                    if (proj != null && proj.GetGun() is Component gun && gun != null &&
                        (gun.transform.IsChildOf(player.transform) ||
                         FriendSync.IsLocalFriendObject(gun.transform)))
                        return true;
                }
            }
            return false;
        }
    }

    // Com a sessao conectada, a vida maxima segue o multiplicador de balanceamento, de boss
    // ou de monstro.
    [HarmonyPatch(typeof(Enemy), nameof(Enemy.GetMaxHealth))]
    internal static class EnemyGetMaxHealthPatch
    {
        static void Postfix(Enemy __instance, ref int __result)
        {
            // Zero or negative max health passes through unscaled.
            if (__result <= 0 || !CoopState.Connected) return;
            float mul = __instance.IsBoss ? Balance.BossHealth : Balance.MonsterHealth;
            // Example: 100 × 1.5 = 150. With 1 × 0.3 the result rounds to 0 and is raised to 1, so
            // max health never reaches 0.
            if (mul != 1f) __result = Mathf.Max(1, Mathf.RoundToInt(__result * mul));
        }
    }

    // O recuo que o cliente causa num inimigo do host vira pacote.
    [HarmonyPatch(typeof(Enemy), nameof(Enemy.DoKnockback))]
    internal static class EnemyKnockbackPatch
    {
        static void Postfix(Enemy __instance, float amount, Vector2 dir)
        {
            // FxSync.InLocalContext limits this to pushes the client itself caused. Pushes of 0.01
            // or less are ignored.
            if (!CoopState.ClientFollower || !CoopState.IsClient || !FxSync.InLocalContext ||
                Mathf.Abs(amount) <= 0.01f)
                return;
            if (!AgentSync.TryGetWorldModel(__instance, out var model)) return;
            AgentSync.Instance?.SendPush(model, amount, dir);
        }
    }

    // No host, cada mudanca de vida de inimigo e' registrada para o estado.
    [HarmonyPatch(typeof(Enemy), nameof(Enemy.SetHealth))]
    internal static class EnemySetHealthPatch
    {
        static void Postfix(Enemy __instance)
        {
            if (CoopState.IsHost) AgentSync.Instance?.HostRecordHealth(__instance);
        }
    }

    // No cliente, o inimigo do host entra na tela como copia. No host, a vida guardada
    // enquanto o inimigo estava fora da tela volta aqui.
    [HarmonyPatch(typeof(MvaMonoBehaviour3), "EnterScreen")]
    internal static class MvaEnterScreenPatch
    {
        static void Prefix(MvaMonoBehaviour3 __instance, MvaAgentModel3 agentModel)
        {
            if (CoopState.ClientFollower && AgentSync.IsWorldAgent(agentModel))
            {
                // The client returns here, so a bound copy never reaches the host's
                // offscreen-health restore.
                NetPuppet.GetOrAdd(__instance.gameObject).Bind(agentModel);
                return;
            }

            // A vida guardada fora da tela volta aqui.
            if (CoopState.IsHost && agentModel != null &&
                AgentSync.Instance != null &&
                AgentSync.Instance.TryGetOffscreenHp(
                    AgentSync.Key(agentModel.GetCollectionId(), agentModel._GetIdx()),
                    out int hp))
            {
                var enemy = __instance.GetComponent<Enemy>();
                if (enemy != null)
                {
                    // Stored health of 0 or less means the enemy died offscreen, so it is killed
                    // on entry instead of reset.
                    if (hp <= 0) enemy.Kill(Vector2.zero, 0f, null);
                    else enemy.SetHealth(hp);
                }
            }
        }

        static void Postfix(MvaMonoBehaviour3 __instance)
        {
            var p = __instance.GetComponent<NetPuppet>();
            if (p != null && p.Active) p.AfterEnter();
        }
    }

    [HarmonyPatch(typeof(MvaMonoBehaviour3), "ExitScreen")]
    internal static class MvaExitScreenPatch
    {
        static void Prefix(MvaMonoBehaviour3 __instance)
        {
            var p = __instance.GetComponent<NetPuppet>();
            // Unbound before ExitScreen itself runs.
            if (p != null) p.Unbind();
        }
    }

    // No cliente, a arvore de comportamento de uma copia (boss ou inimigo do host) nao liga.
    [HarmonyPatch(typeof(Behavior), nameof(Behavior.EnableBehavior))]
    internal static class BehaviorEnablePatch
    {
        static bool Prefix(Behavior __instance)
        {
            if (!CoopState.ClientFollower) return true;
            // Boss copies never start their tree. For other enemies, an inactive or absent
            // NetPuppet lets the tree start normally.
            if (BossPuppet.IsPuppet(__instance)) return false;
            var p = __instance.GetComponent<NetPuppet>();
            return p == null || !p.Active;
        }
    }

    // Ao iniciar o mundo, a simulacao fora da tela do cliente e' desligada.
    [HarmonyPatch(typeof(Atomicrops.Game.Mvw4.MvwRunner), "Start")]
    internal static class MvwRunnerStartPatch
    {
        static void Postfix()
        {
            AgentSync.DisableClientOffscreenSimulation();
        }
    }

    /// <summary>
    /// O dano que o host aplicou e o cliente nao mostrou ganha aqui os efeitos visuais do
    /// golpe (piscar, sangue, numero).
    ///
    /// Nao ha dano para aplicar: a vida ja chegou pelo estado. Por isso nada aqui usa
    /// DoDamage, que tocaria o som e ainda descontaria de novo.
    ///
    /// Os handlers visuais sao reconhecidos pelo nome do tipo.
    /// </summary>
    internal static class EnemyHitFlash
    {
        private struct LocalHit
        {
            public float Time;
            public int Pending;   // dano que o cliente ja mostrou por conta propria
        }

        private const float LocalWindow = 0.30f;  // colchão do RTT que segue o próprio golpe
        private const float PendingSeconds = 1.0f; // par durável para pacote reordenado/retido

        private static int _logs;
        internal static int Played;

        private static readonly HashSet<string> VisualHandlers = new HashSet<string>
        {
            "EnemyHitAndStunAnimController",
            "BlinkOnHit",
            "SharedLib.Art.AgentGeneral.EnemyHitAndStunAnimLite",
            "SidewinderSegment",
            "BloodSplatter",
            "Atomicrops.Game.DebugUtils.DebugNumberOnDamage",
        };

        private static readonly System.Reflection.FieldInfo EventField =
            AccessTools.Field(typeof(Enemy), "OnDamageTaken");

        private static readonly Dictionary<int, LocalHit> _local = new Dictionary<int, LocalHit>();

        internal static void Clear() { _local.Clear(); }

        /// <summary>Dano aplicado localmente: pode ser confirmado, corrigido ou substituído.</summary>
        internal static void OnLocalDamage(Enemy enemy, int dealt)
        {
            if (enemy == null) return;
            int id = enemy.GetInstanceID();
            _local.TryGetValue(id, out LocalHit old);

            // Golpes bem separados não devem cancelar um ao outro se um pacote demorar.
            if (Time.unscaledTime - old.Time > PendingSeconds) old.Pending = 0;
            old.Time = Time.unscaledTime;
            if (dealt > 0) old.Pending += dealt;
            _local[id] = old;
            // Prune removes only entries older than PendingSeconds, so the count can stay above
            // 512 while every hit is recent.
            if (_local.Count > 512) Prune();
        }

        internal static void OnHostHealth(Enemy enemy, int before, int now)
        {
            if (enemy == null) return;
            int id = enemy.GetInstanceID();
            bool localActive = _local.TryGetValue(id, out LocalHit local) &&
                               Time.unscaledTime - local.Time <= PendingSeconds;

            if (now >= before)
            {
                // Dano ignorado/reflexo/miss: se nao surgiu dano extra, cancela o par.
                if (localActive && now == before && local.Pending > 0)
                {
                    local.Pending = 0;
                    _local[id] = local;
                }
                return;
            }

            int hostDamage = before - now;
            if (localActive)
            {
                // Desconta o que o cliente ja mostrou. Dentro da janela do proprio golpe,
                // nada mais toca.
                int matched = Mathf.Min(hostDamage, local.Pending);
                local.Pending -= matched;
                hostDamage -= matched;
                _local[id] = local;
                if (Time.unscaledTime - local.Time < LocalWindow) return;
            }

            if (hostDamage <= 0) return;
            Play(enemy, hostDamage);
        }

        private static void Play(Enemy enemy, int amount)
        {
            // If the OnDamageTaken field is not found, EventField is null and nothing ever plays.
            if (EventField == null || !enemy.gameObject.activeInHierarchy) return;
            var action = EventField.GetValue(enemy) as System.Action<object, DamageEventArg>;
            if (action == null) return;

            Vector2 d = Random.insideUnitCircle;
            // A near-zero random vector cannot be normalized, so right is used instead.
            d = d.sqrMagnitude > 0.0001f ? d.normalized : Vector2.right;
            var arg = new DamageEventArg
            {
                ContactEventArg = new DamageContactEventArg
                {
                    Direction = d,
                    Position = enemy.transform.position,
                },
                DamageInfo = new Atomicrops.Core.DamageSystem.DamageInfo
                {
                    Amount = amount,
                    Source = DamageSource.None,
                },
                HasEnemy = true,
                Enemy = enemy,
            };

            bool any = false;
            // Inside the remote scope, patches that check IsApplyingRemote treat whatever these
            // handlers trigger as host-driven.
            using (CoopState.Remote())
            {
                foreach (var del in action.GetInvocationList())
                {
                    // Static delegates have no Target and are skipped. So are destroyed
                    // components.
                    if (!(del.Target is Component target) || target == null) continue;
                    // FullName is compared, so an entry needs its namespace whenever the type has
                    // one.
                    if (!VisualHandlers.Contains(target.GetType().FullName)) continue;
                    if (!target.gameObject.activeInHierarchy) continue;
                    try
                    {
                        ((System.Action<object, DamageEventArg>)del)(enemy, arg);
                        any = true;
                    }
                    catch (System.Exception e)
                    {
                        // Keyed by type name, so each handler type logs its failure once.
                        Plugin.LogOnce("hitflash-" + target.GetType().Name,
                            "[AgentSync] Falha piscando " + enemy.name + " (" +
                            target.GetType().Name + "): " + e.Message);
                    }
                }
            }

            if (!any) return;
            Played++;
            // Only the first three shown hits are logged. Played counts all of them.
            if (++_logs <= 3)
                Plugin.Log.LogInfo("[AgentSync] Golpe do host mostrado aqui: " + enemy.name +
                                   " piscou (-" + amount + ").");
        }

        private static void Prune()
        {
            float now = Time.unscaledTime;
            var stale = new List<int>();
            foreach (var kv in _local)
                if (now - kv.Value.Time > PendingSeconds) stale.Add(kv.Key);
            foreach (var k in stale) _local.Remove(k);
        }
    }
}
