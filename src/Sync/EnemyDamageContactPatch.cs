/*
 * Harmony patches here mark game code that acts for the local player as a local action, so the
 * co-op layer can tell those side effects apart from replicated ones. Contact handlers on
 * colliders under the local PlayerComp, weed-crusher and weed-step updates on the player,
 * RunToTill and the power-sow coroutine steps each call LocalContact.Enter in a Prefix and
 * LocalContact.Exit in a Finalizer. LocalContact counts nesting so that only the outermost Enter
 * opens the CoopState.LocalAction scope. EnemyAnimSync covers enemy animation events: on the host,
 * patches on AnimEvent and AnimEventWrapper queue start and end events through HostRecord, and
 * LateTick sends them as one AgentAnim packet. On the client, HandlePacket decodes that packet,
 * Apply tracks which events are running for each agent and plays them on active NetPuppets, and
 * Replay plays them again for a game object that appears later.
 */
using System.Collections.Generic;
using System.Reflection;
using AtomicropsOnline.Coop;
using Atomicrops.Game.Player;
using HarmonyLib;
using SharedLib;
using UnityEngine;

namespace AtomicropsOnline.Sync
{
    [HarmonyPatch]
    internal static class LocalContactPatch
    {
        /// <summary>
        /// Scans every type in the assembly that holds PlayerComp. It yields each concrete,
        /// non-generic MonoBehaviour method named OnTriggerEnter2D or OnCollisionEnter2D that the
        /// type itself declares, takes one Collider2D or Collision2D argument and is not abstract.
        /// DeclaredOnly keeps an inherited handler from being yielded again for each subclass.
        /// </summary>
        private static IEnumerable<MethodBase> TargetMethods()
        {
            var types = AccessTools.GetTypesFromAssembly(typeof(PlayerComp).Assembly);
            foreach (var t in types)
            {
                if (t == null || t.IsAbstract || t.IsGenericTypeDefinition) continue;
                if (!typeof(MonoBehaviour).IsAssignableFrom(t)) continue;
                foreach (var name in new[] { "OnTriggerEnter2D", "OnCollisionEnter2D" })
                {
                    MethodInfo m;
                    try
                    {
                        m = t.GetMethod(name,
                            BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly);
                    }
                    catch (AmbiguousMatchException) { continue; }
                    if (m == null || m.IsAbstract) continue;
                    var ps = m.GetParameters();
                    if (ps.Length != 1) continue;
                    var pt = ps[0].ParameterType;
                    if (pt != typeof(Collider2D) && pt != typeof(Collision2D)) continue;
                    yield return m;
                }
            }
        }

        /// <summary>
        /// __state stays false on every early return, so the Finalizer only calls Exit when this
        /// Prefix called Enter.
        /// </summary>
        private static void Prefix(object[] __args, out bool __state)
        {
            __state = false;
            if (!CoopState.Connected || __args.Length == 0) return;
            Collider2D col = __args[0] as Collider2D;
            // A Collision2D argument is reduced to its collider, so both handler kinds are tested
            // the same way.
            if (col == null) { var c = __args[0] as Collision2D; if (c != null) col = c.collider; }
            if (col == null) return;
            var p = SingletonSceneScope<PlayerComp>.I;
            // IsChildOf is also true for the player's own transform, so the player's root collider
            // counts as local.
            if (p == null || !col.transform.IsChildOf(p.transform)) return;
            __state = true;
            LocalContact.Enter(true);
        }

        /// <summary>
        /// Harmony runs finalizers even when the original method throws, so Enter and Exit stay
        /// paired.
        /// </summary>
        private static void Finalizer(bool __state) { if (__state) LocalContact.Exit(); }
    }

    [HarmonyPatch]
    internal static class LocalBodyUpdatePatch
    {
        private static IEnumerable<MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(WeedSproutCrusher), "Update");
            yield return AccessTools.Method(typeof(WeedStep), "Update");
        }

        /// <summary>
        /// Only instances under the local player's transform are marked, so weed objects on other
        /// bodies run without a local scope.
        /// </summary>
        private static void Prefix(MonoBehaviour __instance, out bool __state)
        {
            __state = false;
            if (!CoopState.Connected) return;
            var p = SingletonSceneScope<PlayerComp>.I;
            if (p == null || !__instance.transform.IsChildOf(p.transform)) return;
            __state = true;
            LocalContact.Enter(true);
        }

        private static void Finalizer(bool __state) { if (__state) LocalContact.Exit(); }
    }

    [HarmonyPatch(typeof(RunToTill), "UpdateEveryFrame")]
    internal static class RunToTillPatch
    {
        private static void Prefix(RunToTill __instance, out bool __state)
        {
            __state = false;
            if (!CoopState.Connected) return;
            // With NotPlayer false the tiller always counts as local; with it true, only when it
            // sits under the local player.
            if (__instance.NotPlayer)
            {
                var p = SingletonSceneScope<PlayerComp>.I;
                if (p == null || !__instance.transform.IsChildOf(p.transform)) return;
            }
            __state = true;
            LocalContact.Enter(true);
        }

        private static void Finalizer(bool __state) { if (__state) LocalContact.Exit(); }
    }

    [HarmonyPatch]
    internal static class PowerSowCoroutinePatch
    {
        /// <summary>
        /// Patches MoveNext on each nested type of PowerSowController whose name starts with
        /// "&lt;_powerSow&gt;" or "&lt;_damage&gt;". Each resumed step of those coroutines then
        /// runs inside a local scope.
        /// </summary>
        private static IEnumerable<MethodBase> TargetMethods()
        {
            foreach (var nested in typeof(PowerSowController).GetNestedTypes(BindingFlags.NonPublic | BindingFlags.Public))
            {
                if (!nested.Name.StartsWith("<_powerSow>") && !nested.Name.StartsWith("<_damage>")) continue;
                var m = AccessTools.Method(nested, "MoveNext");
                if (m != null) yield return m;
            }
        }

        private static void Prefix(out bool __state)
        {
            __state = CoopState.Connected;
            // Passes false, so these steps count as local but do not mark a player map action.
            if (__state) LocalContact.Enter(false);
        }

        private static void Finalizer(bool __state) { if (__state) LocalContact.Exit(); }
    }

    /// <summary>
    /// _depth counts open Enters. The first Enter opens the scope and the matching last Exit
    /// disposes it. For example, a contact handler (depth 0→1, scope opened) that reaches RunToTill
    /// (1→2) keeps the same scope until both Exits bring depth back to 0.
    /// </summary>
    internal static class LocalContact
    {
        private static CoopState.Scope _scope;
        private static int _depth;

        internal static void Enter(bool markMap = true)
        {
            if (_depth++ == 0) _scope = CoopState.LocalAction();
            // FxSync is entered and left on every call rather than only at the outermost level, so
            // its own pairing follows each Enter and Exit.
            FxSync.EnterLocal();
            if (markMap) MapSync.MarkPlayerAction();
        }

        internal static void Exit()
        {
            FxSync.ExitLocal();
            // The _depth > 0 guard keeps an unmatched Exit from driving the count negative;
            // FxSync.ExitLocal still runs in that case.
            if (_depth > 0 && --_depth == 0) _scope.Dispose();
        }
    }

    /// <summary>
    /// Instance points to the most recently constructed sync object, which the static Harmony
    /// patches use.
    /// </summary>
    internal class EnemyAnimSync
    {
        internal static EnemyAnimSync Instance;
        /// <summary>
        /// One queued start or end event for the agent with collection id Cid and index Idx; Info
        /// is only written to the wire when Enter is true.
        /// </summary>
        private struct Ev
        {
            public MvwTypes Cid;
            public int Idx;
            public Atomicrops.Core.Art.AnimClipInterfaces.AnimEvents Type;
            public bool Enter;
            public Atomicrops.Core.Art.AnimClipInterfaces.AnimClipInfo Info;
        }

        private readonly AtomicropsOnline.Net.NetSession _net;
        private readonly List<Ev> _queue = new List<Ev>();
        /// <summary>
        /// Maps an AgentSync key to the animation events currently started on that agent, each with
        /// its latest start info. Apply updates it on the client and Replay reads it back.
        /// </summary>
        private readonly Dictionary<int,
            Dictionary<Atomicrops.Core.Art.AnimClipInterfaces.AnimEvents, Atomicrops.Core.Art.AnimClipInterfaces.AnimClipInfo>> _active =
            new Dictionary<int, Dictionary<Atomicrops.Core.Art.AnimClipInterfaces.AnimEvents, Atomicrops.Core.Art.AnimClipInterfaces.AnimClipInfo>>();
        /// <summary>
        /// Caches the enter and exit delegates for each game object and event type. A failed lookup
        /// is stored as a default pair with both delegates null, so it is not looked up again.
        /// </summary>
        private readonly Dictionary<long,
            KeyValuePair<System.Func<Atomicrops.Core.Art.AnimClipInterfaces.AnimClipInfo, Atomicrops.Core.Art.AnimClipInterfaces.AnimClipInfo>,
                System.Func<Atomicrops.Core.Art.AnimClipInterfaces.AnimClipInfo, Atomicrops.Core.Art.AnimClipInterfaces.AnimClipInfo>>> _methods =
            new Dictionary<long,
                KeyValuePair<System.Func<Atomicrops.Core.Art.AnimClipInterfaces.AnimClipInfo, Atomicrops.Core.Art.AnimClipInterfaces.AnimClipInfo>,
                    System.Func<Atomicrops.Core.Art.AnimClipInterfaces.AnimClipInfo, Atomicrops.Core.Art.AnimClipInterfaces.AnimClipInfo>>>();

        internal int Sent;
        internal int Applied;

        public EnemyAnimSync(AtomicropsOnline.Net.NetSession net)
        {
            Instance = this;
            _net = net;
            // Losing the peer clears the queue, the active events and the delegate cache together.
            _net.OnGamePacket += HandlePacket;
            _net.OnPeerLost += Clear;
        }

        internal void Clear() { _queue.Clear(); _active.Clear(); _methods.Clear(); }
        internal void Forget(int key) { _active.Remove(key); }

        /// <summary>
        /// Host only. Events are queued only for agents at positions the host streams to the peer
        /// and that map to a world model, whose collection id and index identify the agent on the
        /// client.
        /// </summary>
        internal void HostRecord(UnityEngine.GameObject go, Atomicrops.Core.Art.AnimClipInterfaces.AnimEvents type,
            bool enter, Atomicrops.Core.Art.AnimClipInterfaces.AnimClipInfo info)
        {
            if (go == null || !CoopState.IsHost || AgentSync.Instance == null) return;
            if (!AgentSync.Instance.HostStreamsTo(go.transform.position)) return;
            if (!AgentSync.TryGetWorldModel(go.transform, out var m)) return;
            _queue.Add(new Ev { Cid = m.GetCollectionId(), Idx = m._GetIdx(), Type = type, Enter = enter, Info = info });
        }

        internal void LateTick()
        {
            if (_queue.Count == 0) return;
            // When the host is not replicating, queued events are dropped rather than held, so
            // stale events are not sent later.
            if (!CoopState.HostReplicating) { _queue.Clear(); return; }

            using (var w = AtomicropsOnline.Net.PacketIO.Begin(AtomicropsOnline.Net.PacketType.AgentAnim, out var ms))
            {
                // Layout: ushort count, then per event byte cid, ushort index, ushort type and
                // bool enter. Start events add a float duration, Int2 target, Vector2 direction
                // and int attribute. HandlePacket must read fields in this order.
                w.Write((ushort)_queue.Count);
                foreach (var e in _queue)
                {
                    w.Write((byte)e.Cid);
                    w.Write((ushort)e.Idx);
                    w.Write((ushort)e.Type);
                    w.Write(e.Enter);
                    if (e.Enter)
                    {
                        w.Write(e.Info.Duration);
                        AtomicropsOnline.Net.PacketIO.WriteInt2(w, e.Info.TargetCoord);
                        AtomicropsOnline.Net.PacketIO.WriteVector2(w, e.Info.Direction);
                        w.Write(e.Info.IntAttr0);
                    }
                }
                _net.SendToPeer(ms);
            }
            Sent += _queue.Count;
            _queue.Clear();
        }

        private void HandlePacket(AtomicropsOnline.Net.PacketType type, System.IO.BinaryReader r)
        {
            if (type != AtomicropsOnline.Net.PacketType.AgentAnim) return;
            int count = r.ReadUInt16();
            // Events are applied only on a following client whose scene is ready; otherwise they
            // are still read but dropped, and they are not recorded in the active table.
            bool replay = CoopState.ClientFollower && RunSync.ClientSceneReady;
            for (int i = 0; i < count; i++)
            {
                var cid = (MvwTypes)r.ReadByte();
                int idx = r.ReadUInt16();
                var anim = (Atomicrops.Core.Art.AnimClipInterfaces.AnimEvents)r.ReadUInt16();
                bool enter = r.ReadBoolean();
                Atomicrops.Core.Art.AnimClipInterfaces.AnimClipInfo info = null;
                // All fields of each event are read even when it will be skipped, so the next
                // event in the same packet starts at the right position.
                if (enter)
                {
                    info = new Atomicrops.Core.Art.AnimClipInterfaces.AnimClipInfo
                    {
                        Duration = r.ReadSingle(),
                        TargetCoord = AtomicropsOnline.Net.PacketIO.ReadInt2(r),
                        Direction = AtomicropsOnline.Net.PacketIO.ReadVector2(r),
                        IntAttr0 = r.ReadInt32()
                    };
                }
                if (!replay) continue;
                Apply(cid, idx, anim, enter, info);
            }
        }

        /// <summary>
        /// Updates the active table before looking for a game object, so events for an agent that
        /// is not on screen are kept for Replay. End events remove their type.
        /// </summary>
        private void Apply(MvwTypes cid, int idx, Atomicrops.Core.Art.AnimClipInterfaces.AnimEvents anim,
            bool enter, Atomicrops.Core.Art.AnimClipInterfaces.AnimClipInfo info)
        {
            int key = AgentSync.Key(cid, idx);
            if (enter)
            {
                if (!_active.TryGetValue(key, out var dict))
                    _active[key] = dict = new Dictionary<Atomicrops.Core.Art.AnimClipInterfaces.AnimEvents, Atomicrops.Core.Art.AnimClipInterfaces.AnimClipInfo>();
                dict[anim] = info;
            }
            else if (_active.TryGetValue(key, out var dict)) dict.Remove(anim);

            var m = AgentSync.Find(cid, idx);
            var go = m != null && m.HasOnscreenGo() && m._GetOnscreenComp() != null
                ? m._GetOnscreenComp().gameObject : null;
            var puppet = go != null ? go.GetComponent<NetPuppet>() : null;
            // Only objects with an active NetPuppet are driven; others rely on Replay later.
            if (puppet == null || !puppet.Active) return;
            // End events arrive with null info, so a new empty AnimClipInfo is passed to the exit
            // delegate.
            Call(go, anim, enter, info ?? new Atomicrops.Core.Art.AnimClipInterfaces.AnimClipInfo());
        }

        /// <summary>
        /// Calls the enter delegate for each event still recorded as started for this key, for
        /// example when the agent's object appears on screen.
        /// </summary>
        internal void Replay(int key, UnityEngine.GameObject go)
        {
            if (go == null || !_active.TryGetValue(key, out var dict)) return;
            foreach (var kv in dict) Call(go, kv.Key, true, kv.Value);
        }

        private void Call(UnityEngine.GameObject go, Atomicrops.Core.Art.AnimClipInterfaces.AnimEvents anim,
            bool enter, Atomicrops.Core.Art.AnimClipInterfaces.AnimClipInfo info)
        {
            // Combines the instance id and event type; id 5 with event 3 gives (5 << 16) ^ 3 =
            // 327683.
            long cacheKey = ((long)go.GetInstanceID() << 16) ^ (int)anim;
            if (!_methods.TryGetValue(cacheKey, out var pair))
            {
                try
                {
                    pair = Atomicrops.Bt.ArtTasks.AnimEvent.GetEnterAndExit(go, anim);
                }
                catch (System.Exception ex)
                {
                    // The lookup failure is logged once per event type, while the empty pair is
                    // still cached below.
                    Plugin.LogOnce("anim-find-" + anim, "[EnemyAnimSync] Sem método para " + anim + ": " + ex.Message);
                    pair = default(KeyValuePair<System.Func<Atomicrops.Core.Art.AnimClipInterfaces.AnimClipInfo, Atomicrops.Core.Art.AnimClipInterfaces.AnimClipInfo>,
                        System.Func<Atomicrops.Core.Art.AnimClipInterfaces.AnimClipInfo, Atomicrops.Core.Art.AnimClipInterfaces.AnimClipInfo>>);
                }
                _methods[cacheKey] = pair;
            }
            var m = enter ? pair.Key : pair.Value;
            if (m == null) return;
            try
            {
                m(info);
                Applied++;
                // Only the first three successful calls are logged, to limit log output.
                if (Applied <= 3) Plugin.Log.LogInfo("[EnemyAnimSync] " + go.name + ": " + anim + (enter ? " começou." : " terminou."));
            }
            catch (System.Exception ex)
            {
                Plugin.LogOnce("anim-call-" + anim, "[EnemyAnimSync] Falha tocando " + anim + " em " + go.name + ": " + ex.Message);
            }
        }
    }

    internal static class EnemyAnimTaskAccess
    {
        /// <summary>
        /// Field accessor for the task's "gameObject" field, which gives the agent object that the
        /// host events are keyed on.
        /// </summary>
        internal static readonly AccessTools.FieldRef<BehaviorDesigner.Runtime.Tasks.Task, UnityEngine.GameObject> GameObjectRef =
            AccessTools.FieldRefAccess<BehaviorDesigner.Runtime.Tasks.Task, UnityEngine.GameObject>("gameObject");
    }

    [HarmonyPatch(typeof(Atomicrops.Bt.ArtTasks.AnimEvent), "OnStart")]
    internal static class AnimEventStartPatch
    {
        /// <summary>
        /// Records a start with duration, target and attribute from the task's shared variables,
        /// each falling back to zero when the variable is null; Direction is left at its default.
        /// </summary>
        private static void Prefix(Atomicrops.Bt.ArtTasks.AnimEvent __instance)
        {
            if (!CoopState.IsHost || EnemyAnimSync.Instance == null) return;
            EnemyAnimSync.Instance.HostRecord(EnemyAnimTaskAccess.GameObjectRef(__instance), __instance.AnimEventType, true,
                new Atomicrops.Core.Art.AnimClipInterfaces.AnimClipInfo
                {
                    Duration = __instance.DefaultDuration != null ? __instance.DefaultDuration.Value : 0f,
                    TargetCoord = __instance.TargetCoord != null ? __instance.TargetCoord.Value : new Int2(),
                    IntAttr0 = __instance.IntAttr0 != null ? __instance.IntAttr0.Value : 0
                });
        }
    }

    [HarmonyPatch(typeof(Atomicrops.Bt.ArtTasks.AnimEvent), "OnEnd")]
    internal static class AnimEventEndPatch
    {
        /// <summary>
        /// Records an end for the same event type with no clip info.
        /// </summary>
        private static void Prefix(Atomicrops.Bt.ArtTasks.AnimEvent __instance)
        {
            if (!CoopState.IsHost || EnemyAnimSync.Instance == null) return;
            EnemyAnimSync.Instance.HostRecord(EnemyAnimTaskAccess.GameObjectRef(__instance), __instance.AnimEventType, false, null);
        }
    }

    [HarmonyPatch(typeof(AnimEventWrapper), "OnChildStarted")]
    internal static class AnimEventWrapperStartPatch
    {
        /// <summary>
        /// Same as the AnimEvent start, but the wrapper also supplies Direction.
        /// </summary>
        private static void Prefix(AnimEventWrapper __instance)
        {
            if (!CoopState.IsHost || EnemyAnimSync.Instance == null) return;
            EnemyAnimSync.Instance.HostRecord(EnemyAnimTaskAccess.GameObjectRef(__instance), __instance.AnimEventType, true,
                new Atomicrops.Core.Art.AnimClipInterfaces.AnimClipInfo
                {
                    Duration = __instance.DefaultDuration != null ? __instance.DefaultDuration.Value : 0f,
                    TargetCoord = __instance.TargetCoord != null ? __instance.TargetCoord.Value : new Int2(),
                    Direction = __instance.Direction != null ? __instance.Direction.Value : UnityEngine.Vector2.zero,
                    IntAttr0 = __instance.IntAttr0 != null ? __instance.IntAttr0.Value : 0
                });
        }
    }

    [HarmonyPatch(typeof(AnimEventWrapper), "OnChildExecuted")]
    internal static class AnimEventWrapperEndPatch
    {
        /// <summary>
        /// The wrapper's child finishing is sent as the end of its event type.
        /// </summary>
        private static void Prefix(AnimEventWrapper __instance)
        {
            if (!CoopState.IsHost || EnemyAnimSync.Instance == null) return;
            EnemyAnimSync.Instance.HostRecord(EnemyAnimTaskAccess.GameObjectRef(__instance), __instance.AnimEventType, false, null);
        }
    }
}
