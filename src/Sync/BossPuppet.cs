/*
 * Turns a boss on the guest into a puppet of the host's boss and uses Harmony patches so that only
 * the host runs the fight. Bind shuts off the behavior trees, pauses movement and turns off damage
 * dealers. SetTarget and ApplyHealth then feed in the position, facing and health, and LateUpdate
 * eases toward that target while turning dealers and movement off again. The patches use
 * CoopState.ClientFollower to block boss starts, kills, warps and winter holes on the guest,
 * except while BossSync.ApplyingHost or AllowKill is set. On the host they pass starts, walls,
 * kills and phase 2 on to BossSync.Instance. OnDisable gives control back and tells BossSync.
 */
using System.Collections.Generic;
using System.Reflection;
using Atomicrops.Core.Agent2;
using Atomicrops.Core.DamageSystem;
using Atomicrops.Game.EnemySystem;
using Atomicrops.Game.GameState;
using Atomicrops.Game.Scenes.Farm;
using Atomicrops.Global;
using AtomicropsOnline.Coop;
using BehaviorDesigner.Runtime;
using HarmonyLib;
using UnityEngine;

namespace AtomicropsOnline.Sync
{
    /// <summary>
    /// Casca do chefão no convidado: IA, movimento e dano desligados; posição, direção e
    /// vida seguem o chefão do host.
    /// </summary>
    internal class BossPuppet : MonoBehaviour
    {
        /// <summary>
        /// Exponential smoothing rate per second: at 60 fps the factor is 1 - e^(-12 × 0.0167) ≈
        /// 0.18 of the remaining gap per frame.
        /// </summary>
        private const float SmoothRate = 12f;
        /// <summary>
        /// Beyond this distance the puppet jumps straight to the target; the check is squared, so
        /// 36.
        /// </summary>
        private const float SnapDistance = 6f;

        private Vector2 _target;
        /// <summary>
        /// 0 means no facing has been received yet; 2 mirrors the flip group to x = -1, and any
        /// other nonzero value sets x = 1.
        /// </summary>
        private byte _flip;
        private Enemy _enemy;
        private MoveController _move;
        private AgentDirection _dir;
        /// <summary>
        /// Saved at Bind so OnDisable can restore the game's own setting after SetTarget forced
        /// manual control.
        /// </summary>
        private bool _dirWasManual;
        /// <summary>
        /// Max health is matched once per Bind, the first time a positive max arrives.
        /// </summary>
        private bool _maxSynced;
        private float _nextDealerCheck;
        private bool _hidden;
        private Renderer[] _renderers;
        /// <summary>
        /// Records only the renderers this component turned off, so showing again never turns on
        /// parts the game disabled.
        /// </summary>
        private readonly HashSet<Renderer> _hiddenHere = new HashSet<Renderer>();
        private float _nextRendererScan;

        public bool Active { get; private set; }
        public int Id { get; private set; }

        /// <summary>
        /// True when the component or any ancestor carries an active puppet; a null component gives
        /// false.
        /// </summary>
        internal static bool IsPuppet(Component c)
        {
            if (c == null) return false;
            BossPuppet puppet = c.GetComponentInParent<BossPuppet>();
            return puppet != null && puppet.Active;
        }

        internal void Bind(int id, Vector2 pos)
        {
            Id = id;
            _target = pos;
            _flip = 0;
            _maxSynced = false;
            Active = true;
            _enemy = GetComponent<Enemy>();
            // The true argument also covers inactive children, so trees that would start later are
            // stopped too.
            foreach (Behavior b in GetComponentsInChildren<Behavior>(true))
            {
                if (b != null) b.DisableBehavior();
            }
            _move = GetComponent<MoveController>();
            if (_move != null) _move.Pause();
            _dir = GetComponentInChildren<AgentDirection>();
            // Read before any SetTarget call can switch it on.
            if (_dir != null) _dirWasManual = _dir.ControlledManually;
            DisableDealers();
        }

        internal void SetTarget(Vector2 pos, byte flip)
        {
            _target = pos;
            // A flip of 0, or a missing flip group, leaves the previous facing and the
            // manual-control flag unchanged.
            if (flip != 0 && _dir != null && _dir.GroupToFlip != null)
            {
                _flip = flip;
                _dir.ControlledManually = true;
            }
        }

        internal void ApplyHealth(int hp, int max, bool flash)
        {
            // Updates for a missing or dead enemy are dropped.
            if (_enemy == null || _enemy.GetIsDead()) return;
            if (!_maxSynced && max > 0)
            {
                _maxSynced = true;
                // Wrapped in CoopState.Remote(), like every host-driven change in this file.
                using (CoopState.Remote()) BossSync.MatchMaxHealth(_enemy, max);
            }
            int before = _enemy.Health;
            // Example: host hp 0 becomes 1 here; the death arrives separately through Kill, which
            // the puppet refuses unless BossSync.AllowKill is set.
            int after = Mathf.Max(1, hp); // a morte vem do host, nunca da vida
            // An unchanged value returns early, so it causes no write and no flash.
            if (before == after) return;
            using (CoopState.Remote()) _enemy.SetHealth(after);
            // Before and after are passed so the hit flash can react to the size of the change.
            if (flash) EnemyHitFlash.OnHostHealth(_enemy, before, after);
        }

        private void DisableDealers()
        {
            // Includes inactive children; only dealers that are currently dealing damage are
            // turned off.
            foreach (DamageDealer dd in GetComponentsInChildren<DamageDealer>(true))
            {
                if (dd != null && dd.IsDealingDamage()) dd.DisableDealingDamage();
            }
        }

        private void LateUpdate()
        {
            // Runs only while bound and while this side is the follower.
            if (!Active || !CoopState.ClientFollower) return;
            // o jogo pode religar dealers/movimento no meio da luta
            if (Time.unscaledTime >= _nextDealerCheck)
            {
                // Re-checked every 0.25 s of unscaled time, so a zero time scale does not stop the
                // re-suppression.
                _nextDealerCheck = Time.unscaledTime + 0.25f;
                DisableDealers();
                if (_move != null && !_move.IsPaused()) _move.Pause();
            }
            Vector2 current = transform.position;
            // Example: a 7-unit gap gives 49 > 36, so it snaps; a 2-unit gap is lerped by the
            // frame-rate-independent factor.
            Vector2 next = (_target - current).sqrMagnitude > SnapDistance * SnapDistance
                ? _target
                : Vector2.Lerp(current, _target, 1f - Mathf.Exp(-SmoothRate * Time.deltaTime));
            // Keeps z so the puppet's draw depth is unchanged.
            transform.position = new Vector3(next.x, next.y, transform.position.z);
            // Applied every frame because the game's AgentDirection may rewrite the scale.
            if (_flip != 0 && _dir != null && _dir.GroupToFlip != null)
                _dir.GroupToFlip.localScale = new Vector3(_flip == 2 ? -1f : 1f, 1f, 1f);

            bool hide = FriendSync.BossMirrorActive;
            // Entered when the state changes, and on every frame while hiding, so renderers the
            // game turns on later are hidden again.
            if (hide != _hidden || hide)
            {
                // The renderer list is rescanned at most once per second, picking up children
                // added since the last scan.
                if (_renderers == null || Time.unscaledTime >= _nextRendererScan)
                {
                    _nextRendererScan = Time.unscaledTime + 1f;
                    _renderers = GetComponentsInChildren<Renderer>(true);
                }
                // While hiding, the condition picks renderers that are still enabled; while
                // showing, it picks disabled ones, and Remove both checks and clears the record.
                foreach (Renderer rend in _renderers)
                {
                    // Only what was hidden here is shown again; parts the game turned off stay off.
                    if (rend != null && rend.enabled == hide && (hide || _hiddenHere.Remove(rend)))
                    {
                        rend.enabled = !hide;
                        if (hide) _hiddenHere.Add(rend);
                    }
                }
                _hidden = hide;
            }
        }

        private void OnDisable()
        {
            // The Active guard makes the restore and the notification happen once per Bind.
            if (!Active) return;
            Active = false;
            if (_move != null) _move.Resume();
            if (_dir != null) _dir.ControlledManually = _dirWasManual;
            _move = null;
            _dir = null;
            // BossSync is told last, after the puppet has stopped driving movement and direction.
            BossSync.Instance?.OnPuppetGone(this);
        }
    }

    /// <summary>StartBoss: bloqueado no convidado (a luta vem do host); no host, replica o chefão criado.</summary>
    [HarmonyPatch(typeof(BossesManager), "StartBoss")]
    internal static class BossStartPatch
    {
        /// <summary>
        /// On the host, or outside follower mode, the original runs; on the guest it runs only
        /// while BossSync.ApplyingHost is set, and otherwise returns null without running.
        /// </summary>
        private static bool Prefix(ref GameObject __result)
        {
            if (!CoopState.ClientFollower || BossSync.ApplyingHost) return true;
            __result = null;
            Plugin.LogOnce("boss-block-start", "[Boss] StartBoss local bloqueado no convidado (a luta vem do host).");
            return false;
        }

        private static void Postfix(BossDef def, Season season, GameObject __result)
        {
            // Passes true here, while StartBossSimple passes false.
            if (CoopState.IsHost && __result != null)
                BossSync.Instance?.HostOnStart(def, season, __result, true);
        }
    }

    /// <summary>StartBossSimple: mesma regra, sem aviso de gameplay.</summary>
    [HarmonyPatch(typeof(BossesManager), "StartBossSimple", new System.Type[] { typeof(BossDef), typeof(Vector2) })]
    internal static class BossStartSimplePatch
    {
        private static bool Prefix(ref GameObject __result)
        {
            if (!CoopState.ClientFollower || BossSync.ApplyingHost) return true;
            __result = null;
            return false;
        }

        private static void Postfix(BossDef def, GameObject __result)
        {
            // The season comes from def, hence the null check on def.
            if (CoopState.IsHost && __result != null && def != null)
                BossSync.Instance?.HostOnStart(def, def.Season, __result, false);
        }
    }

    [HarmonyPatch(typeof(BossesManager), "EnableWalls")]
    internal static class BossEnableWallsPatch
    {
        private static void Postfix()
        {
            // Postfix runs on both sides; only the host forwards the wall state.
            if (CoopState.IsHost) BossSync.Instance?.HostOnWalls(true);
        }
    }

    [HarmonyPatch(typeof(BossesManager), "DisableWalls")]
    internal static class BossDisableWallsPatch
    {
        private static void Postfix()
        {
            if (CoopState.IsHost) BossSync.Instance?.HostOnWalls(false);
        }
    }

    /// <summary>Evento de chefão morto: no convidado só quando aplicado pelo host; o host replica.</summary>
    [HarmonyPatch(typeof(BossesManager), "_emitBossKilled")]
    internal static class BossKilledPatch
    {
        private static bool Prefix()
        {
            // On the guest the killed event fires only while a host message is being applied.
            return !CoopState.ClientFollower || BossSync.ApplyingHost;
        }

        private static void Postfix()
        {
            if (CoopState.IsHost) BossSync.Instance?.HostOnBossKilled();
        }
    }

    /// <summary>Fase 2 de Summer: só o host roda e replica.</summary>
    [HarmonyPatch(typeof(SummerBoss), "EnemyOnOnDeath")]
    internal static class SummerBossPhase2Patch
    {
        private static bool Prefix()
        {
            // No ApplyingHost exemption: the guest never runs this phase-2 handler.
            return !CoopState.ClientFollower;
        }

        private static void Postfix(SummerBoss __instance)
        {
            if (CoopState.IsHost) BossSync.Instance?.HostOnPhase2(__instance);
        }
    }

    /// <summary>Enemy.Kill: a casca ativa no convidado recusa o Kill local; no host, o kill
    /// de um chefão vivo é replicado.</summary>
    [HarmonyPatch(typeof(Enemy), "Kill")]
    internal static class BossEnemyKillPatch
    {
        private static bool Prefix(Enemy __instance, out bool __state)
        {
            // __state records whether the enemy was alive, so the Postfix replicates only a real
            // live-to-dead change; Kill on an already dead boss sends nothing.
            __state = !__instance.GetIsDead();
            if (CoopState.ClientFollower && !BossSync.AllowKill)
            {
                // Looks only on the same object, unlike IsPuppet, which also checks parents.
                BossPuppet puppet = __instance.GetComponent<BossPuppet>();
                if (puppet != null && puppet.Active)
                {
                    // A refused kill must not be replicated either.
                    __state = false;
                    return false;
                }
            }
            return true;
        }

        private static void Postfix(Enemy __instance, Vector2 direction, float knockback, bool __state)
        {
            if (__state && CoopState.IsHost && __instance.IsBoss)
                BossSync.Instance?.HostOnKilled(__instance, direction, knockback);
        }
    }

    /// <summary>Toupeira do chefão bloqueada no convidado.</summary>
    [HarmonyPatch(typeof(MoleHoleBossWarp), "Spawn")]
    internal static class BossMoleWarpPatch
    {
        private static bool Prefix(ref MoleHoleBossWarp __result)
        {
            // On the guest no warp is created and the caller receives null.
            if (!CoopState.ClientFollower) return true;
            __result = null;
            Plugin.LogOnce("boss-block-mole", "[Boss] Toupeira do chefão bloqueada no convidado (a luta vem do host).");
            return false;
        }
    }

    [HarmonyPatch(typeof(FarmSceneManager), "_warpToBoss")]
    internal static class BossWarpToBossPatch
    {
        private static bool Prefix()
        {
            // The guest never warps to the boss locally; it follows the host instead.
            return !CoopState.ClientFollower;
        }
    }

    /// <summary>Buracos periódicos do chefão de inverno: o host segue rodando; o convidado é mantido fora.</summary>
    [HarmonyPatch(typeof(WinterBoss), "_periodicSpawnHole")]
    internal static class WinterBossHolesPatch
    {
        private static bool Prefix(WinterBoss __instance, ref System.Collections.IEnumerator __result)
        {
            if (!CoopState.ClientFollower) return true;
            // Gives an enumerator that ends on its first MoveNext instead of null, so the caller
            // still has a valid iterator.
            __result = Empty();
            return false;
        }

        private static System.Collections.IEnumerator Empty() { yield break; }
    }

    [HarmonyPatch(typeof(WinterBoss), "EnemyOnOnDeath")]
    internal static class WinterBossDeathPatch
    {
        /// <summary>
        /// Cached accessor for the private _bunnyManager field of a WinterBoss instance.
        /// </summary>
        internal static readonly AccessTools.FieldRef<WinterBoss, Atomicrops.Assets.Bosses.WinterBoss.FlowBunnyManager> BunnyRef =
            AccessTools.FieldRefAccess<WinterBoss, Atomicrops.Assets.Bosses.WinterBoss.FlowBunnyManager>("_bunnyManager");
    }

    [HarmonyPatch(typeof(GameStateManager), "OnSceneClosing")]
    internal static class BossSceneClosingPatch
    {
        private static void Prefix()
        {
            // A prefix, so BossSync handles the closing before the game's own handler runs.
            BossSync.Instance?.OnSceneClosing();
        }
    }

    /// <summary>Barra de vida do chefão mostra a vida do host quando disponível.</summary>
    [HarmonyPatch]
    internal static class BossBarOverridePatch
    {
        private static IEnumerable<MethodBase> TargetMethods()
        {
            // The same Postfix is attached to all three refresh paths of the bar.
            yield return AccessTools.Method(typeof(UiHudBossHealthBar), "_refresh");
            yield return AccessTools.Method(typeof(UiHudBossHealthBar), "_refreshMulti");
            yield return AccessTools.Method(typeof(UiHudBossHealthBar), "RefreshManual");
        }

        private static void Postfix(UiHudBossHealthBar __instance)
        {
            // Without a host value the game's own refresh result stays.
            if (!BossSync.HasHostBar || __instance.ProgressBar == null) return;
            // Runs after the refresh, so the host fraction overwrites whatever x scale the game
            // just wrote.
            __instance.ProgressBar.localScale = new Vector3(BossSync.HostBar, 1f, 1f);
        }
    }
}
