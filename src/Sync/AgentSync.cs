/*
 * Keeps a guest's copy of the host's world agent collections in step over the network. Each agent
 * is addressed by its collection id and slot index, packed into one int key. On the host, hooks
 * call HostRecordAdd, HostRecordRemove and HostRecordHealth to queue ops and HP values; Tick paces
 * forced visibility, position, HP and census sends on unscaled time, while LateTick and Flush
 * drain the op queue into reliable packets. On the guest, HandlePacket routes each packet type to
 * an Apply method that rebuilds agents at the host's slot, removes or kills them, stores target
 * positions and HP, and requests missing slots. Static fields carry kill context from the damage
 * path into the removal hook within a single DoKilled call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Atomicrops.Core.ModelViewAgent2;
using Atomicrops.Core.DamageSystem;
using Atomicrops.Core.SoDb2;
using Atomicrops.Core.ViewUtils;
using Atomicrops.Game.EnemySystem;
using Atomicrops.Game.Mvw4;
using AtomicropsOnline.Coop;
using AtomicropsOnline.Net;
using BepInEx;
using HarmonyLib;
using SharedLib;
using UnityEngine;

namespace AtomicropsOnline.Sync
{
    // Espelha o elenco de inimigos da fazenda do host no convidado.
    //   • OPS: add/remove de agentes das coleções do mundo, qualquer causa.
    //   • ESTADOS (10/s): posição dos agentes em volta do convidado. FORÇA (4/s): agente
    //     perto do convidado fica AlwaysOnscreen no host. HP: quando muda.
    //   • CENSO (3 s): índice + def por coleção; o convidado remove o que não bate e
    //     pede ao host o que falta.
    //   • Dano do convidado viaja como AgentDamage; o host aplica no boneco ou no HP
    //     fora de tela.
    internal class AgentSync
    {
        // ---------------- Host ----------------
        private readonly NetSession _net;
        /// <summary>
        /// Set only by OnSnapshotSent, and then only when the current scene is the farm;
        /// OnSceneClosing clears it. HostRecording adds the host and not-applying-remote checks on
        /// top.
        /// </summary>
        private bool _recording;                 // host está na fazenda
        /// <summary>
        /// Times in unscaled seconds for the next send of each kind; setting one to zero makes the
        /// next HostTick send it at once.
        /// </summary>
        private float _nextStates, _nextForce, _nextCensus;
        private const float StateInterval = 0.1f;
        private const float ForceInterval = 0.25f;  // enquanto a fazenda do convidado estiver ativa
        private const float CensusInterval = 3f;
        /// <summary>
        /// All radius tests compare squared distances, e.g. 26 * 26 = 676, so no square root is
        /// taken per agent.
        /// </summary>
        private const float StreamRadius = 26f;     // raio em volta do convidado para estados e HP
        private const float ForceRadius = 28f;      // agente dentro desse raio do cliente é forçado visível
        /// <summary>
        /// Hysteresis example: an agent forced at distance 28 stays forced while it drifts out to
        /// 34, and is released only past that, so it does not flip every quarter second at the
        /// edge.
        /// </summary>
        private const float ReleaseRadius = 34f;    // agente forçado além desse raio perde o AlwaysOnscreen (histerese)
        /// <summary>
        /// Once a states packet holds this many entries it is finished and sent, and the next
        /// in-radius agent starts a new packet.
        /// </summary>
        private const int MaxStatesPerPacket = 140;
        const byte OpAdd = 1, OpRemove = 2;
        /// <summary>
        /// Wire codes for the remove kind byte; ApplyRemove treats any value other than Killed,
        /// KilledClientLoot and Retreat as a plain removal.
        /// </summary>
        const byte RemovePlain = 0, RemoveKilled = 1, RemoveRetreat = 2, RemoveKilledClientLoot = 3;
        /// <summary>
        /// Bit flags packed into one byte by WriteAdd and tested by ApplyAdd; values are powers of
        /// two so they can be combined.
        /// </summary>
        const byte FlagAlwaysOnscreen = 1, FlagForceAggro = 2, FlagCalcAggro = 4;
        const byte FlagHasGroup = 8, FlagHasParentMvg = 16;

        /// <summary>
        /// Points at the most recently constructed instance.
        /// </summary>
        internal static AgentSync Instance;

        /// <summary>
        /// Running totals only; OpsApplied adds each received packet's header count, even for
        /// entries that later fail or find no agent.
        /// </summary>
        internal int OpsSent, OpsApplied, DamageSent, DamageApplied;
        internal int PushSent;

        /// <summary>
        /// Model is filled only for adds, so Flush can check that the slot still holds that same
        /// live agent; Dir and Knockback are non-zero only for killed removals.
        /// </summary>
        struct HostOp { public byte Kind; public MvwTypes Cid; public int Idx; public MvaAgentModel3 Model;
                        public byte RemoveKind; public UnityEngine.Vector2 Dir; public float Knockback; }
        /// <summary>
        /// When the queue reaches this size it is emptied before the new op is added, so dropped
        /// ops are left for the census to repair.
        /// </summary>
        private const int MaxQueuedOps = 5000;
        private readonly List<HostOp> _queue = new List<HostOp>();
        /// <summary>
        /// Agents whose AlwaysOnscreen flag this code turned on, so that it turns off only those
        /// and leaves agents that were already always onscreen alone.
        /// </summary>
        private readonly HashSet<MvaAgentModel3> _forced = new HashSet<MvaAgentModel3>();
        /// <summary>
        /// Key to HP changed near the guest since the last SendHp; a second change to the same key
        /// before sending overwrites the first.
        /// </summary>
        private readonly Dictionary<int, int> _hpDirty = new Dictionary<int, int>();
        /// <summary>
        /// Last known host-side HP per key, used as the running HP when the guest damages an agent
        /// that has no live enemy object.
        /// </summary>
        private readonly Dictionary<int, int> _offscreenHp = new Dictionary<int, int>();

        // ---------------- Cliente ----------------
        private readonly Dictionary<int, UnityEngine.Vector2> _targets = new Dictionary<int, UnityEngine.Vector2>();
        /// <summary>
        /// Guest-side last HP received from the host per key, exposed by TryGetLastHp and dropped
        /// when the agent is removed.
        /// </summary>
        private readonly Dictionary<int, int> _lastHp = new Dictionary<int, int>();

        /// <summary>
        /// Delegate bound through Harmony to the collection's non-public "_add" method, which takes
        /// a target index; ApplyAdd uses it so the guest's slot index equals the host's.
        /// </summary>
        static readonly Action<Atomicrops.Core.ModelViewAgent2.MvaAgentCollection3, MvaAgentModel3, int> AddAt =
            AccessTools.MethodDelegate<Action<Atomicrops.Core.ModelViewAgent2.MvaAgentCollection3, MvaAgentModel3, int>>(
                AccessTools.Method(typeof(Atomicrops.Core.ModelViewAgent2.MvaAgentCollection3), "_add"));

        /// <summary>
        /// True only while the host is recording, the partner is in the same scene and its position
        /// is known. Example: a point 25 units from the guest gives 625 &lt;= 676, true; at 27
        /// units, 729, false.
        /// </summary>
        internal bool HostStreamsTo(UnityEngine.Vector2 pos)
        {
            UnityEngine.Vector2 rp;
            if (!this.HostRecording || !RunSyncState.PartnerInSameScene || !TryGetRemotePos(out rp))
                return false;
            return (pos - rp).sqrMagnitude <= StreamRadius * StreamRadius;
        }

        /// <summary>
        /// Registers itself as Instance and subscribes to the session: game packets go to
        /// HandlePacket, and losing the peer runs ResetHost.
        /// </summary>
        public AgentSync(NetSession net)
        {
            Instance = this;
            _net = net;
            _net.OnGamePacket += HandlePacket;
            _net.OnPeerLost += ResetHost;
        }

        /// <summary>
        /// A snapshot already carries the current agents, so anything queued before it is dropped
        /// rather than sent twice; recording restarts only if the scene is the farm.
        /// </summary>
        internal void OnSnapshotSent()
        {
            this._queue.Clear();
            this._hpDirty.Clear();
            this._offscreenHp.Clear();
            this._recording = RunSync.CurrentSceneKind() == SceneKind.Farm;
        }

        /// <summary>
        /// Zeroing all three timers makes the next HostTick send forced visibility, states, HP and
        /// census at once; Flush first sends ops queued while the partner was loading.
        /// </summary>
        internal void OnPartnerReady()
        {
            this._nextCensus = 0f;
            this._nextStates = 0f;
            this._nextForce = 0f;
            Flush();
        }

        /// <summary>
        /// Clears host and guest state together. _forced is emptied here without calling
        /// SetAlwaysOnscreen(false), unlike ResetHost.
        /// </summary>
        internal void OnSceneClosing()
        {
            this._recording = false;
            this._queue.Clear();
            this._forced.Clear();
            this._hpDirty.Clear();
            this._offscreenHp.Clear();
            this._targets.Clear();
            this._lastHp.Clear();
            EnemyHitFlash.Clear();
        }

        /// <summary>
        /// On peer loss, undoes the visibility forcing and drops pending data; _recording keeps its
        /// value, so recording continues if a peer returns in the same scene.
        /// </summary>
        private void ResetHost()
        {
            ReleaseForced();
            this._queue.Clear();
            this._hpDirty.Clear();
            this._offscreenHp.Clear();
        }

        internal bool TryGetOffscreenHp(int key, out int hp) { return this._offscreenHp.TryGetValue(key, out hp); }

        /// <summary>
        /// Collection id in the high bits, slot in the low 16. Example: cid 3, idx 17 gives 196608
        /// | 17 = 196625; decoding uses key &gt;&gt; 16 and key &amp; 0xFFFF. Indices of 65536 or
        /// more wrap by the mask.
        /// </summary>
        internal static int Key(MvwTypes cid, int idx) { return ((int) cid << 16) | (idx & 0xFFFF); }

        /// <summary>
        /// Excludes changes made while CoopState.IsApplyingRemote is set, so agents added or
        /// removed by ApplyOps and ApplyCensus on that side are not queued.
        /// </summary>
        private bool HostRecording { get { return this._recording && CoopState.IsHost && !CoopState.IsApplyingRemote; } }

        /// <summary>
        /// A collection counts as world only if some wrapper in CoopState.Data.Mvas returns it. The
        /// cache is rebuilt when the dictionary instance or its count changes, and also on every
        /// miss, so a non-world collection costs a rebuild on each call.
        /// </summary>
        internal static bool IsWorldCollection(MvaAgentCollection3 coll)
        {
            if (coll == null) return false;
            System.Collections.Generic.Dictionary<MvwTypes, MvaWrapperModel> mvas =
                CoopState.Data != null ? CoopState.Data.Mvas : null;
            if (mvas == null) return false;
            // Cache das coleções do mundo, refeito quando o dicionário muda.
            if (mvas != _cachedMvas || mvas.Count != _cachedCount || !_worldCollections.Contains(coll))
            {
                _cachedMvas   = mvas;
                _cachedCount  = mvas.Count;
                _worldCollections.Clear();
                foreach (MvaWrapperModel w in mvas.Values)
                    if (w != null && w.GetCollection() != null)
                        _worldCollections.Add(w.GetCollection());
            }
            return _worldCollections.Contains(coll);
        }

        static readonly HashSet<MvaAgentCollection3> _worldCollections = new HashSet<MvaAgentCollection3>();
        static Dictionary<MvwTypes, MvaWrapperModel> _cachedMvas;
        static int _cachedCount = -1;

        /// <summary>
        /// Requires the model to be alive as well as in a world collection, so removed agents are
        /// never keyed or recorded.
        /// </summary>
        internal static bool IsWorldAgent(MvaAgentModel3 model)
        {
            return model != null && model.IsAlive() && IsWorldCollection(model.GetCollection());
        }

        /// <summary>
        /// Looks only at the component's own GameObject; model is assigned whenever one is found,
        /// even if the method then returns false.
        /// </summary>
        internal static bool TryGetWorldModel(Component c, out MvaAgentModel3 model)
        {
            model = null;
            if (c == null) return false;
            MvaMonoBehaviour3 mb = c.GetComponent<MvaMonoBehaviour3>();
            if (mb == null) return false;
            model = mb.GetModel();
            return IsWorldAgent(model);
        }

        /// <summary>
        /// Tries the component itself, then its direct parent, so a child object of an agent
        /// resolves to the agent's key; a grandparent is not searched.
        /// </summary>
        internal static bool TryGetKey(Component c, out int key)
        {
            key = 0;
            if (c == null) return false;
            MvaAgentModel3 m;
            if (!TryGetWorldModel(c, out m))
            {
                if (c.transform.parent == null || !TryGetWorldModel(c.transform.parent, out m)) return false;
            }
            key = Key(m.GetCollectionId(), m._GetIdx());
            return true;
        }

        /// <summary>
        /// Returns null unless the slot holds a model with an onscreen component; the key is
        /// decoded with the same split as Key.
        /// </summary>
        internal static GameObject FindOnscreen(int key)
        {
            MvaAgentModel3 m = Find((MvwTypes)(key >> 16), key & 0xFFFF);
            if (m == null || !m.HasOnscreenGo() || m._GetOnscreenComp() == null) return null;
            return m._GetOnscreenComp().gameObject;
        }

        /// <summary>
        /// The model reference is queued as well as its index, so Flush can skip the add if the
        /// agent dies or the slot is reused before sending.
        /// </summary>
        internal void HostRecordAdd(MvaAgentCollection3 coll, MvaAgentModel3 model)
        {
            if (!this.HostRecording || !IsWorldCollection(coll)) return;
            if (this._queue.Count >= MaxQueuedOps) this._queue.Clear();
            this._queue.Add(new HostOp { Kind = OpAdd, Cid = coll.GetId(), Idx = model._GetIdx(), Model = model });
        }

        internal static MvaAgentModel3 KillingModel;    // model a ser morto — identifica a morte entre as Removes do mesmo ciclo
        internal static bool KillingModelOffscreen;     // morte sem boneco (HP fora de tela)
        internal static UnityEngine.Vector2 KillDir;   // direção da morte enviada junto do OpRemove
        internal static float KillKnockback;
        internal static bool AllowKill;   // autoridade do kill real no cliente (ver ApplyRemove)
        /// <summary>
        /// Counters that cap the info logs in ApplyRemove and HandleRemoteDamage at five each.
        /// </summary>
        static int _killNoPuppetLogs;
        static int _lostLogs;

        internal void HostRecordRemove(MvaAgentCollection3 coll, MvaAgentModel3 model, bool onlyModel)
        {
            if (!this.HostRecording || !IsWorldCollection(coll)) return;
            // The slot's HP record leaves with its agent, so the next agent in the slot does not inherit it.
            int key = Key(coll.GetId(), model._GetIdx());
            this._offscreenHp.Remove(key);
            this._hpDirty.Remove(key);
            if (this._queue.Count >= MaxQueuedOps) this._queue.Clear();
            // onlyModel maps to a retreat; otherwise the removal is plain unless this is the model
            // HandleRemoteDamage or another kill path put into KillingModel during this call, in
            // which case the offscreen flag chooses between the two killed kinds.
            byte kind = onlyModel ? RemoveRetreat : RemovePlain;
            if (!onlyModel && KillingModel == model) kind = KillingModelOffscreen ? RemoveKilledClientLoot : RemoveKilled;
            this._queue.Add(new HostOp { Kind = OpRemove, Cid = coll.GetId(), Idx = model._GetIdx(), RemoveKind = kind,
                Dir = kind == RemoveKilled || kind == RemoveKilledClientLoot ? KillDir : UnityEngine.Vector2.zero, Knockback = kind == RemoveKilled || kind == RemoveKilledClientLoot ? KillKnockback : 0f });
            // Removed from _forced without resetting its flag, since the agent is leaving the
            // collection.
            this._forced.Remove(model);
        }

        /// <summary>
        /// Sums GetCount over every world collection; null wrappers and collections count as zero.
        /// </summary>
        internal static int CountWorldAgents()
        {
            System.Collections.Generic.Dictionary<MvwTypes, MvaWrapperModel> mvas =
                CoopState.Data != null ? CoopState.Data.Mvas : null;
            if (mvas == null) return 0;
            int n = 0;
            foreach (MvaWrapperModel w in mvas.Values)
            {
                MvaAgentCollection3 c = w == null ? null : w.GetCollection();
                if (c != null) n += c.GetCount();
            }
            return n;
        }

        /// <summary>
        /// _offscreenHp is updated for any world enemy while recording, but _hpDirty only within
        /// the stream radius. Example: an enemy 30 units from the guest (900 &gt; 676) updates only
        /// _offscreenHp, so nothing is sent for it.
        /// </summary>
        internal void HostRecordHealth(Atomicrops.Game.EnemySystem.Enemy enemy)
        {
            if (!this.HostRecording || !RunSyncState.PartnerInSameScene) return;
            MvaAgentModel3 m; if (!TryGetWorldModel(enemy, out m)) return;
            int key = Key(m.GetCollectionId(), m._GetIdx());
            this._offscreenHp[key] = enemy.Health;
            UnityEngine.Vector2 pos; if (!TryGetRemotePos(out pos)) return;
            if (((UnityEngine.Vector2)enemy.transform.position - pos).sqrMagnitude > StreamRadius * StreamRadius) return;
            this._hpDirty[key] = enemy.Health;
        }

        /// <summary>
        /// Only the host has per-frame work here; the guest acts only when packets arrive.
        /// </summary>
        public void Tick()
        {
            if (CoopState.IsHost) HostTick();
        }

        /// <summary>
        /// Flushes queued ops every frame while the partner shares the scene, so adds and removes
        /// usually go out in the frame they happen.
        /// </summary>
        public void LateTick()
        {
            if (CoopState.IsHost && RunSyncState.PartnerInSameScene) Flush();
        }

        /// <summary>
        /// Leaving the farm or losing the partner releases forced agents right away. The order
        /// matters: visibility is forced before states are read, and the census flushes pending ops
        /// first so the guest has every add and remove before it checks slots.
        /// </summary>
        private void HostTick()
        {
            if (!this._recording || !RunSyncState.PartnerInSameScene || RunSync.CurrentSceneKind() != SceneKind.Farm)
            {
                if (this._forced.Count > 0) ReleaseForced();
                return;
            }
            // Unscaled time keeps the send rates steady when the game's time scale changes.
            float now = Time.unscaledTime;
            if (now >= this._nextForce)
            {
                this._nextForce = now + ForceInterval;
                UpdateForcedOnscreen();
            }
            if (now >= this._nextStates)
            {
                this._nextStates = now + StateInterval;
                SendStates();
                SendHp();
            }
            if (now >= this._nextCensus)
            {
                this._nextCensus = now + CensusInterval;
                Flush();
                SendCensus();
            }
        }

        static bool TryGetRemotePos(out UnityEngine.Vector2 pos)
        {
            pos = UnityEngine.Vector2.zero; var ses = AtomicropsOnline.Plugin.Session;
            if (ses == null || !ses.HasRemoteState) return false;
            pos = ses.RemoteState.Position; return true;
        }

        /// <summary>
        /// A downed guest counts as inactive, so nothing is forced onscreen around a downed
        /// partner.
        /// </summary>
        static bool RemoteIsActiveInFarm()
        {
            var ses = AtomicropsOnline.Plugin.Session;
            return ses != null && ses.HasRemoteState && !ses.RemoteState.IsDowned && RunSyncState.PartnerInSameScene;
        }

        /// <summary>
        /// Forces every agent within 28 units of the guest and not already always onscreen, then
        /// releases tracked agents that died or went past 34. Releases are gathered into a list
        /// first because _forced cannot change while it is being enumerated.
        /// </summary>
        private void UpdateForcedOnscreen()
        {
            UnityEngine.Vector2 rp;
            if (!RemoteIsActiveInFarm() || !TryGetRemotePos(out rp)) { ReleaseForced(); return; }
            foreach (MvaWrapperModel w in CoopState.Data.Mvas.Values)
            {
                MvaAgentCollection3 coll = w == null ? null : w.GetCollection();
                if (coll == null) continue;
                foreach (MvaAgentModel3 m in coll.GetCollection())
                {
                    // Skipping agents already flagged keeps _forced limited to agents whose flag
                    // this code set, so a release never clears a flag set elsewhere.
                    if (m == null || m.GetAlwaysOnscreen()) continue;
                    if ((m.GetPosition() - rp).sqrMagnitude > ForceRadius * ForceRadius) continue;
                    m.SetAlwaysOnscreen(true);
                    this._forced.Add(m);
                }
            }
            List<MvaAgentModel3> release = null;
            foreach (MvaAgentModel3 m in this._forced)
            {
                if (m.IsAlive() && (m.GetPosition() - rp).sqrMagnitude <= ReleaseRadius * ReleaseRadius) continue;
                if (release == null) release = new List<MvaAgentModel3>();
                release.Add(m);
            }
            if (release == null) return;
            foreach (MvaAgentModel3 m in release)
            {
                this._forced.Remove(m);
                // Dead agents are dropped from tracking without touching their flag.
                if (m.IsAlive()) m.SetAlwaysOnscreen(false);
            }
        }

        /// <summary>
        /// Turns the flag off only on agents still alive, then forgets all of them.
        /// </summary>
        private void ReleaseForced()
        {
            foreach (MvaAgentModel3 m in this._forced)
                if (m != null && m.IsAlive()) m.SetAlwaysOnscreen(false);
            this._forced.Clear();
        }

        /// <summary>
        /// Sends the queue in packets of at most 400 entries, each starting with a ushort count
        /// that is patched in after writing. Example: 950 valid ops go out as 400, 400 and 150.
        /// Stale adds are skipped and not counted; a chunk left with zero entries is not sent.
        /// </summary>
        private void Flush()
        {
            if (this._queue.Count == 0) return;
            int start = 0;
            while (start < this._queue.Count)
            {
                MemoryStream ms;
                BinaryWriter w = PacketIO.Begin(PacketType.AgentOps, out ms);
                // Remembers where the count goes so it can be written once the real number is
                // known.
                long countPos = ms.Position;
                w.Write((ushort)0);
                ushort count = 0;
                int i = start;
                for (; i < this._queue.Count && count < 400; i++)
                {
                    HostOp op = this._queue[i];
                    if (op.Kind == OpAdd)
                    {
                        MvaAgentModel3 m = op.Model;
                        // The add is dropped if the agent died, or its slot or collection no
                        // longer match what was queued; a later op or the census covers that slot.
                        if (m == null || !m.IsAlive() || m._GetIdx() != op.Idx || m.GetCollectionId() != op.Cid) continue;
                        WriteAdd(w, m);
                    }
                    else
                    {
                        // Remove layout: op, cid byte, idx ushort, kind byte, direction, knockback
                        // float, the order ApplyOps reads.
                        w.Write(OpRemove);
                        w.Write((byte)op.Cid);
                        w.Write((ushort)op.Idx);
                        w.Write(op.RemoveKind);
                        PacketIO.WriteVector2(w, op.Dir);
                        w.Write(op.Knockback);
                    }
                    count++;
                }
                // Seeks back to the placeholder, writes the count, then restores the end position
                // so the whole packet is sent.
                long end = ms.Position;
                ms.Position = countPos;
                w.Write(count);
                ms.Position = end;
                if (count > 0) this._net.SendToPeer(ms, true);
                this.OpsSent += count;
                // The next chunk starts right after the last entry read, including skipped ones.
                start = i;
            }
            this._queue.Clear();
        }

        /// <summary>
        /// Add layout: op, cid byte, idx ushort, flags byte, room int, then the model's save as a
        /// JSON string, matching the reads in ApplyOps and ApplyAdd.
        /// </summary>
        private static void WriteAdd(BinaryWriter w, MvaAgentModel3 m)
        {
            MvaAgentModel3Save save = m.Save();
            byte flags = 0;
            if (m.GetAlwaysOnscreen()) flags |= FlagAlwaysOnscreen;
            if (m.IsAlwaysAggro()) flags |= FlagForceAggro;
            if (m.IsCalculatedAggro()) flags |= FlagCalcAggro;
            if (m.GetGroup() != null) flags |= FlagHasGroup;
            if (save.pm != null) flags |= FlagHasParentMvg;
            w.Write(OpAdd);
            w.Write((byte)m.GetCollectionId());
            w.Write((ushort)m._GetIdx());
            w.Write(flags);
            w.Write(m.RoomIdx);
            w.Write(JsonUtility.ToJson(save));
        }

        /// <summary>
        /// Sends the position of every agent within 26 units of the guest, unreliably. The position
        /// comes from the onscreen object's transform when one exists, otherwise from the model.
        /// The slot written is the array index i, which is the same index Find uses on the guest.
        /// </summary>
        private void SendStates()
        {
            UnityEngine.Vector2 rp;
            if (!TryGetRemotePos(out rp)) return;
            BinaryWriter w = null;
            MemoryStream ms = null;
            long countPos = 0;
            ushort count = 0;
            foreach (MvaWrapperModel wrap in CoopState.Data.Mvas.Values)
            {
                MvaAgentCollection3 coll = wrap == null ? null : wrap.GetCollection();
                if (coll == null) continue;
                MvaAgentModel3[] models = coll.GetCollection();
                for (int i = 0; i < models.Length; i++)
                {
                    MvaAgentModel3 m = models[i];
                    if (m == null) continue;
                    UnityEngine.Vector2 pos = m.HasOnscreenGo() && m._GetOnscreenComp() != null
                        ? (UnityEngine.Vector2)m._GetOnscreenComp().transform.position : m.GetPosition();
                    if ((pos - rp).sqrMagnitude > StreamRadius * StreamRadius) continue;
                    // Packets are opened lazily, so no packet goes out when nothing is in range.
                    if (w == null)
                    {
                        w = PacketIO.Begin(PacketType.AgentStates, out ms);
                        countPos = ms.Position;
                        w.Write((ushort)0);
                        count = 0;
                    }
                    w.Write((byte)m.GetCollectionId());
                    w.Write((ushort)i);
                    PacketIO.WriteQPos(w, pos);
                    count++;
                    if (count >= MaxStatesPerPacket)
                    {
                        FinishStates(w, ms, countPos, count);
                        w = null;
                    }
                }
            }
            if (w != null && count > 0) FinishStates(w, ms, countPos, count);
        }

        /// <summary>
        /// Patches the count like Flush does and sends unreliably; a lost states packet is simply
        /// replaced by the next one 0.1 s later.
        /// </summary>
        private void FinishStates(BinaryWriter w, MemoryStream ms, long countPos, ushort count)
        {
            long end = ms.Position;
            ms.Position = countPos;
            w.Write(count);
            ms.Position = end;
            this._net.SendToPeer(ms, false);
        }

        /// <summary>
        /// Sends every dirty key and HP as two ints each, reliably, then empties the dirty set.
        /// </summary>
        private void SendHp()
        {
            if (this._hpDirty.Count == 0) return;
            MemoryStream ms;
            BinaryWriter w = PacketIO.Begin(PacketType.AgentHp, out ms);
            w.Write((ushort)this._hpDirty.Count);
            foreach (KeyValuePair<int, int> kv in this._hpDirty)
            {
                w.Write(kv.Key);
                w.Write(kv.Value);
            }
            this._hpDirty.Clear();
            this._net.SendToPeer(ms, true);
        }

        /// <summary>
        /// For each collection: cid byte, a ushort count from GetCount, then exactly that many
        /// (slot ushort, def id int) pairs. The count is written before the slots are walked, so
        /// the padding below keeps the entry count equal to what the reader will loop over.
        /// </summary>
        private void SendCensus()
        {
            MemoryStream ms;
            BinaryWriter w = PacketIO.Begin(PacketType.AgentCensus, out ms);
            Dictionary<MvwTypes, MvaWrapperModel> mvas = CoopState.Data.Mvas;
            w.Write((byte)mvas.Count);
            foreach (KeyValuePair<MvwTypes, MvaWrapperModel> kv in mvas)
            {
                MvaAgentCollection3 coll = kv.Value == null ? null : kv.Value.GetCollection();
                w.Write((byte)kv.Key);
                if (coll == null)
                {
                    w.Write((ushort)0);
                    continue;
                }
                w.Write((ushort)coll.GetCount());
                MvaAgentModel3[] models = coll.GetCollection();
                int written = 0;
                // Stops once GetCount entries are written, even if more non-null slots follow.
                for (int i = 0; i < models.Length && written < coll.GetCount(); i++)
                {
                    MvaAgentModel3 m = models[i];
                    if (m == null) continue;
                    w.Write((ushort)i);
                    w.Write(m.GetDef().GetId());
                    written++;
                }
                // contagem e slots divergiram: completa com entradas vazias
                for (; written < coll.GetCount(); written++)
                {
                    // Slot 0xFFFF is ignored by ApplyCensus, so padding entries never match a real
                    // slot.
                    w.Write((ushort)0xFFFF);
                    w.Write(-1);
                }
            }
            this._net.SendToPeer(ms, true);
        }

        /// <summary>
        /// A one-op AgentOps packet sent outside the queue, in the same remove layout as Flush, for
        /// a slot the host no longer has.
        /// </summary>
        private void SendDirectRemove(MvwTypes cid, int idx)
        {
            MemoryStream ms;
            BinaryWriter w = PacketIO.Begin(PacketType.AgentOps, out ms);
            w.Write((ushort)1);
            w.Write(OpRemove);
            w.Write((byte)cid);
            w.Write((ushort)idx);
            w.Write(RemovePlain);
            PacketIO.WriteVector2(w, UnityEngine.Vector2.zero);
            w.Write(0f);
            this._net.SendToPeer(ms, true);
        }

        /// <summary>
        /// Three outcomes: no host agent, so the guest is told to remove its copy; a live enemy
        /// object, which takes the hit directly; or no object, where HP is tracked in _offscreenHp
        /// and a kill goes through DoKilled.
        /// </summary>
        private void HandleRemoteDamage(MvwTypes cid, int idx, int amount, float knockback, UnityEngine.Vector2 dir)
        {
            MvaAgentModel3 model = Find(cid, idx);
            if (model == null)
            {
                if (++_lostLogs <= 5)
                    Plugin.Log.LogInfo("[AgentSync] Dano do convidado em " + cid + "/" + idx + ": monstro inexistente no host. Mandando remover do cliente.");
                SendDirectRemove(cid, idx);
                return;
            }
            int key = Key(cid, idx);
            // After an onscreen hit, the enemy's HP is saved so a later offscreen hit continues
            // from the real value instead of the prefab estimate.
            if (TryDamage(model, amount, knockback, dir))
            {
                if (model.HasOnscreenGo() && model._GetOnscreenComp() != null)
                {
                    Atomicrops.Game.EnemySystem.Enemy enemy = model._GetOnscreenComp().GetComponent<Atomicrops.Game.EnemySystem.Enemy>();
                    if (enemy != null) this._offscreenHp[key] = enemy.Health;
                }
                return;
            }
            // A push (amount 0) with no enemy object has nothing to act on.
            if (amount <= 0) return;
            int hp;
            if (!this._offscreenHp.TryGetValue(key, out hp))
            {
                // First offscreen hit estimate: prefab Health times the model's health scale,
                // rounded, at least 1; a scale at or below 0.001 counts as 1. Example: Health 20,
                // scale 1.5 gives 30, so 12 damage leaves 18. With no prefab enemy the start is
                // 10.
                int baseHp = 10;
                MvaAgentDef3 def = model.GetDef();
                if (def != null && def.Prefab != null)
                {
                    Atomicrops.Game.EnemySystem.Enemy prefab = def.Prefab.GetComponent<Atomicrops.Game.EnemySystem.Enemy>();
                    if (prefab != null)
                    {
                        float scale = model.GetHealthScale();
                        if (scale <= 0.001f) scale = 1f;
                        baseHp = Mathf.Max(1, Mathf.RoundToInt(prefab.Health * scale));
                    }
                }
                hp = baseHp;
            }
            hp -= amount;
            this._offscreenHp[key] = hp;
            this.DamageApplied++;
            if (hp <= 0)
            {
                this._offscreenHp.Remove(key);
                // The static kill context lets HostRecordRemove, reached from DoKilled, tag the
                // removal as RemoveKilledClientLoot with this direction and knockback. The finally
                // block clears it only if it still points at this model.
                KillingModel = model;
                KillingModelOffscreen = true;
                KillDir = dir;
                KillKnockback = knockback;
                try
                {
                    model.DoKilled();
                }
                finally
                {
                    if (KillingModel == model)
                    {
                        KillingModel = null;
                        KillingModelOffscreen = false;
                    }
                }
                // Sends the kill op now instead of waiting for LateTick.
                Flush();
                return;
            }
            // A surviving agent's new HP is sent with the next SendHp, and the agent is forced
            // onscreen and tracked so UpdateForcedOnscreen or ReleaseForced later turns the flag
            // off.
            this._hpDirty[key] = hp;
            if (!model.GetAlwaysOnscreen())
            {
                model.SetAlwaysOnscreen(true);
                this._forced.Add(model);
            }
        }

        /// <summary>
        /// Returns true whenever an enemy object exists, including one already dead, so the caller
        /// does not also apply offscreen damage; a zero amount means knockback only and is not
        /// counted as damage.
        /// </summary>
        private bool TryDamage(MvaAgentModel3 model, int amount, float knockback, UnityEngine.Vector2 dir)
        {
            if (!model.HasOnscreenGo() || model._GetOnscreenComp() == null) return false;
            Atomicrops.Game.EnemySystem.Enemy enemy = model._GetOnscreenComp().GetComponent<Atomicrops.Game.EnemySystem.Enemy>();
            if (enemy == null) return false;
            if (enemy.GetIsDead()) return true;
            if (amount <= 0)
            {
                enemy.DoKnockback(knockback, dir);
                return true;
            }
            enemy.DoDamage(amount, knockback, dir);
            this.DamageApplied++;
            return true;
        }

        // ---------------- Cliente ----------------
        internal void OnClientSceneReady() { _targets.Clear(); _lastHp.Clear(); DisableClientOffscreenSimulation(); }

        internal bool TryGetTarget(int key, out UnityEngine.Vector2 pos) { return _targets.TryGetValue(key, out pos); }

        internal bool TryGetLastHp(int key, out int hp) { return _lastHp.TryGetValue(key, out hp); }

        // ---------------- Cliente: aplicação ----------------
        private void ApplyOps(BinaryReader r)
        {
            int count = r.ReadUInt16();
            List<MvaAgentModel3> added = new List<MvaAgentModel3>();
            OpsApplied += count;
            using (CoopState.Remote())
            {
                for (int i = 0; i < count; i++)
                {
                    byte op = r.ReadByte();
                    if (op == OpAdd)
                    {
                        MvwTypes cid = (MvwTypes) r.ReadByte();
                        int idx = r.ReadUInt16();
                        byte flags = r.ReadByte();
                        int room = r.ReadInt32();
                        string json = r.ReadString();
                        EnemyAnimSync.Instance?.Forget(Key(cid, idx));
                        MvaAgentModel3 add = this.ApplyAdd(cid, idx, flags, room, json);
                        if (add != null) added.Add(add);
                    }
                    else
                    {
                        MvwTypes cid = (MvwTypes) r.ReadByte();
                        int idx = r.ReadUInt16();
                        byte removeKind = r.ReadByte();
                        UnityEngine.Vector2 dir = PacketIO.ReadVector2(r);
                        float knockback = r.ReadSingle();
                        this.ApplyRemove(cid, idx, removeKind, dir, knockback);
                    }
                }
                // referências só depois do lote inteiro: o agente referido pode chegar no mesmo pacote
                foreach (MvaAgentModel3 m in added)
                    try
                    {
                        // Agents added and then removed within the same batch are skipped.
                        if (!m.IsAlive()) continue;
                        m.LoadReferences(CoopState.Data.Mvas, CoopState.Data.Mvgs);
                    }
                    catch (Exception e)
                    {
                        Plugin.LogOnce("agent-refs", "[AgentSync] Falha ligando referências de " + m + ": " + e.Message);
                    }
            }
        }

        /// <summary>
        /// Bounds-checks the slot, evicts whatever the guest has there, rebuilds the model from the
        /// host's JSON and inserts it at the host's index. Saved group and parent refs are cleared
        /// when the flags say the host had none, and an empty members list becomes null. Any
        /// exception is logged once and returns null, so the batch goes on.
        /// </summary>
        private MvaAgentModel3 ApplyAdd(MvwTypes cid, int idx, byte flags, int room, string json)
        {
            try
            {
                MvaAgentCollection3 coll = Mvw.GetMva(cid).GetCollection();
                if (idx < 0 || idx >= coll.GetCapacity()) return null;
                MvaAgentModel3 atSlot = coll.Get(idx);
                if (atSlot != null) coll.Remove(atSlot);                       // corrige deriva local
                MvaAgentModel3 model = MvaAgentModel3.Load(JsonUtility.FromJson<MvaAgentModel3Save>(json));
                if ((flags & FlagHasGroup) == 0) model._groupSavedRef = null;
                if ((flags & FlagHasParentMvg) == 0) model._parentMvgSavedRef = null;
                if (model._membersSavedRef != null && model._membersSavedRef.Count == 0)
                    model._membersSavedRef = null;
                model.RoomIdx = room;
                AddAt(coll, model, idx);                                       // índice = o do host
                model.ResetZoneCache();
                model.SetAlwaysOnscreen((flags & FlagAlwaysOnscreen) != 0);
                if ((flags & FlagForceAggro) != 0) model.SetIsAlwaysAggro(true);
                if ((flags & FlagCalcAggro) != 0) model.SetIsCalculatedAggro(true);
                return model;
            }
            catch (Exception e)
            {
                Plugin.LogOnce("agent-add", "[AgentSync] Falha criando agente remoto " + cid + "/" + idx + ": " + e);
                return null;
            }
        }

        /// <summary>
        /// Does nothing when the slot is already empty. Targets, last HP and animation state for
        /// the key are dropped first. Killed kinds play the enemy's own death when a living enemy
        /// object exists, and RemoveKilled runs inside CoopState.HostLoot() while
        /// RemoveKilledClientLoot does not. AllowKill is true only during that Kill call.
        /// </summary>
        private void ApplyRemove(MvwTypes cid, int idx, byte kind, UnityEngine.Vector2 dir, float knockback)
        {
            MvaAgentModel3 model = Find(cid, idx);
            if (model == null) return;                                         // já sumiu da nossa grade
            int key = Key(cid, idx);
            this._targets.Remove(key); this._lastHp.Remove(key);
            EnemyAnimSync.Instance?.Forget(key);
            try
            {
                switch (kind)
                {
                    case RemoveKilled:
                    case RemoveKilledClientLoot:
                        Atomicrops.Game.EnemySystem.Enemy enemy = model.HasOnscreenGo() && model._GetOnscreenComp() != null
                            ? model._GetOnscreenComp().GetComponent<Atomicrops.Game.EnemySystem.Enemy>() : null;
                        Action kill = () =>
                        {
                            if (enemy != null && !enemy.GetIsDead())
                            {
                                AllowKill = true;
                                try { enemy.Kill(dir, knockback, null); }
                                finally { AllowKill = false; }
                            }
                            else
                            {
                                if (++_killNoPuppetLogs <= 5)
                                    Plugin.Log.LogInfo("[AgentSync] Morte de " + cid + "/" + idx + " chegou sem boneco vivo na tela (onscreen=" + model.HasOnscreenGo() + ", morto=" + (enemy != null && enemy.GetIsDead()) + ").");
                            }
                            // The model is killed even when there was no enemy object, so the slot
                            // still empties.
                            if (model.IsAlive()) model.DoKilled();
                        };
                        if (kind == RemoveKilledClientLoot) kill();
                        else { using (CoopState.HostLoot()) kill(); }
                        break;
                    case RemoveRetreat:
                        model.DoRetreat();
                        break;
                    default:                                                            // RemovePlain
                        model.GetCollection()?.Remove(model);
                        break;
                }
            }
            catch (Exception e)
            {
                Plugin.LogOnce("agent-remove", "[AgentSync] Falha removendo agente " + cid + "/" + idx + ": " + e.Message);
                // On any failure the agent is still removed, so the slot does not stay occupied.
                if (model.IsAlive()) model.GetCollection()?.Remove(model);
            }
        }

        /// <summary>
        /// Ignored until the guest follows and its scene is ready. Every entry updates the target
        /// map; only agents without an onscreen object are moved directly, and onscreen ones are
        /// left for readers of TryGetTarget.
        /// </summary>
        private void ApplyStates(BinaryReader r)
        {
            if (!CoopState.ClientFollower || !RunSync.ClientSceneReady) return;
            int count = r.ReadUInt16();
            for (int i = 0; i < count; i++)
            {
                MvwTypes cid = (MvwTypes)r.ReadByte();
                int idx = r.ReadUInt16();
                UnityEngine.Vector2 pos = PacketIO.ReadQPos(r);
                this._targets[Key(cid, idx)] = pos;
                MvaAgentModel3 m = Find(cid, idx);
                if (m != null && !m.HasOnscreenGo()) m.SetPostion(pos);
            }
        }

        /// <summary>
        /// Host HP is clamped to at least 1 before it is applied, so an HP packet never kills the
        /// enemy object; death arrives as a killed remove. Example: host HP -3 sets 1. Old and new
        /// HP go to EnemyHitFlash.
        /// </summary>
        private void ApplyHp(BinaryReader r)
        {
            int count = r.ReadUInt16();
            for (int i = 0; i < count; i++)
            {
                int key = r.ReadInt32();
                int hp = r.ReadInt32();
                this._lastHp[key] = hp;
                MvaAgentModel3 m = Find((MvwTypes)(key >> 16), key & 0xFFFF);
                if (m == null || !m.HasOnscreenGo() || m._GetOnscreenComp() == null) continue;
                Atomicrops.Game.EnemySystem.Enemy enemy = m._GetOnscreenComp().GetComponent<Atomicrops.Game.EnemySystem.Enemy>();
                if (enemy == null || enemy.GetIsDead()) continue;
                int oldHp = enemy.Health;
                int newHp = Mathf.Max(1, hp);
                using (CoopState.Remote()) enemy.SetHealth(newHp);
                EnemyHitFlash.OnHostHealth(enemy, oldHp, newHp);
            }
        }

        /// <summary>
        /// For each collection, any guest agent whose slot is missing from the host list or holds a
        /// different def id is removed, and host slots empty on the guest are gathered. At most 300
        /// missing slots are requested per census, and the rest wait for a later one.
        /// </summary>
        private void ApplyCensus(BinaryReader r)
        {
            if (!CoopState.ClientFollower || !RunSync.ClientSceneReady) return;
            List<KeyValuePair<MvwTypes, int>> missing = new List<KeyValuePair<MvwTypes, int>>();
            int colls = r.ReadByte();
            using (CoopState.Remote())
            {
                for (int c = 0; c < colls; c++)
                {
                    MvwTypes cid = (MvwTypes)r.ReadByte();
                    int n = r.ReadUInt16();
                    Dictionary<int, int> hostDefs = new Dictionary<int, int>(n);
                    for (int i = 0; i < n; i++)
                    {
                        int idx = r.ReadUInt16();
                        int defId = r.ReadInt32();
                        // Padding entries from SendCensus (slot 0xFFFF) are read to keep the
                        // stream aligned, then discarded.
                        if (idx != 0xFFFF) hostDefs[idx] = defId;
                    }
                    MvaAgentCollection3 coll = Mvw.GetMva(cid).GetCollection();
                    MvaAgentModel3[] models = coll.GetCollection();
                    for (int s = 0; s < models.Length; s++)
                    {
                        MvaAgentModel3 m = models[s];
                        if (m == null) continue;
                        int defId;
                        if (!hostDefs.TryGetValue(s, out defId) || defId != m.GetDef().GetId())
                            coll.Remove(m);
                    }
                    foreach (KeyValuePair<int, int> kv in hostDefs)
                    {
                        if ((kv.Key < models.Length ? models[kv.Key] : null) == null)
                            missing.Add(new KeyValuePair<MvwTypes, int>(cid, kv.Key));
                    }
                }
            }
            if (missing.Count == 0) return;
            if (missing.Count > 300) missing.RemoveRange(300, missing.Count - 300);
            MemoryStream ms;
            BinaryWriter w = PacketIO.Begin(PacketType.AgentRequest, out ms);
            w.Write((ushort)missing.Count);
            foreach (KeyValuePair<MvwTypes, int> kv in missing)
            {
                w.Write((byte)kv.Key);
                w.Write((ushort)kv.Value);
            }
            this._net.SendToPeer(ms, true);
        }

        /// <summary>
        /// Requeues an add for each requested slot that still holds an agent on the host, then
        /// flushes at once; slots empty on the host are ignored. This path does not check
        /// HostRecording.
        /// </summary>
        private void HandleRequest(BinaryReader r)
        {
            if (!CoopState.IsHost) return;
            int count = r.ReadUInt16();
            for (int i = 0; i < count; i++)
            {
                MvwTypes cid = (MvwTypes)r.ReadByte();
                int idx = r.ReadUInt16();
                MvaAgentModel3 m = Find(cid, idx);
                if (m != null)
                    this._queue.Add(new HostOp { Kind = OpAdd, Cid = cid, Idx = idx, Model = m });
            }
            Flush();
        }

        /// <summary>
        /// Layout: cid byte, idx ushort, amount int, knockback float, direction, as read in
        /// HandlePacket. Missing damage info or contact data send 0 knockback and a zero direction.
        /// </summary>
        internal void SendDamage(MvaAgentModel3 model, int amount, DamageEventArg arg)
        {
            MemoryStream ms;
            BinaryWriter w = PacketIO.Begin(PacketType.AgentDamage, out ms);
            w.Write((byte)model.GetCollectionId());
            w.Write((ushort)model._GetIdx());
            w.Write(amount);
            w.Write(arg != null && arg.DamageInfo != null ? arg.DamageInfo.Knockback : 0f);
            PacketIO.WriteVector2(w, arg != null && arg.ContactEventArg != null ? arg.ContactEventArg.Direction : UnityEngine.Vector2.zero);
            this._net.SendToPeer(ms, true);
            this.DamageSent++;
        }

        /// <summary>
        /// Same packet as SendDamage with amount 0, which the host handles as knockback only.
        /// </summary>
        internal void SendPush(MvaAgentModel3 model, float knockback, UnityEngine.Vector2 dir)
        {
            MemoryStream ms;
            BinaryWriter w = PacketIO.Begin(PacketType.AgentDamage, out ms);
            w.Write((byte)model.GetCollectionId());
            w.Write((ushort)model._GetIdx());
            w.Write(0);
            w.Write(knockback);
            PacketIO.WriteVector2(w, dir);
            this._net.SendToPeer(ms, true);
            this.PushSent++;
        }

        /// <summary>
        /// Ops and HP apply only on a following guest; states and census check that inside their
        /// methods; requests are checked in HandleRequest; damage is read and applied only on the
        /// host.
        /// </summary>
        private void HandlePacket(PacketType type, BinaryReader r)
        {
            switch (type)
            {
                case PacketType.AgentOps:
                    if (CoopState.ClientFollower) ApplyOps(r);
                    break;
                case PacketType.AgentStates:
                    ApplyStates(r);
                    break;
                case PacketType.AgentHp:
                    if (CoopState.ClientFollower) ApplyHp(r);
                    break;
                case PacketType.AgentCensus:
                    ApplyCensus(r);
                    break;
                case PacketType.AgentRequest:
                    HandleRequest(r);
                    break;
                case PacketType.AgentDamage:
                    if (CoopState.IsHost)
                    {
                        MvwTypes cid = (MvwTypes)r.ReadByte();
                        int idx = r.ReadUInt16();
                        int amount = r.ReadInt32();
                        float knockback = r.ReadSingle();
                        UnityEngine.Vector2 dir = PacketIO.ReadVector2(r);
                        HandleRemoteDamage(cid, idx, amount, knockback, dir);
                    }
                    break;
            }
        }

        /// <summary>
        /// Returns null for an unknown collection, a null wrapper or collection, or an index
        /// outside capacity; otherwise the slot's content, which may itself be null.
        /// </summary>
        internal static MvaAgentModel3 Find(MvwTypes cid, int idx)
        {
            System.Collections.Generic.Dictionary<MvwTypes, MvaWrapperModel> mvas =
                CoopState.Data != null ? CoopState.Data.Mvas : null;
            MvaWrapperModel wrap;
            if (mvas == null || !mvas.TryGetValue(cid, out wrap) || wrap == null) return null;
            MvaAgentCollection3 coll = wrap.GetCollection();
            if (coll == null || idx < 0 || idx >= coll.GetCapacity()) return null;
            return coll.Get(idx);
        }

        /// <summary>
        /// Harmony field accessor for the runner's non-public "_mvaControllers" dictionary.
        /// </summary>
        static readonly AccessTools.FieldRef<Atomicrops.Game.Mvw4.MvwRunner, System.Collections.Generic.Dictionary<MvwTypes, MvaController3>> ControllersRef =
            AccessTools.FieldRefAccess<Atomicrops.Game.Mvw4.MvwRunner, System.Collections.Generic.Dictionary<MvwTypes,MvaController3>>("_mvaControllers");

        // No convidado, desliga a simulação fora de tela das coleções.
        internal static void DisableClientOffscreenSimulation()
        {
            // Runs only on a following guest; on the host the controllers keep their offscreen
            // updates.
            if (!CoopState.ClientFollower) return;
            Atomicrops.Game.Mvw4.MvwRunner runner = SharedLib.SingletonSceneScope<Atomicrops.Game.Mvw4.MvwRunner>.I;
            if (runner == null) return;
            System.Collections.Generic.Dictionary<MvwTypes, MvaController3> controllers = ControllersRef(runner);
            if (controllers == null) return;
            foreach (MvaController3 c in controllers.Values)
                if (c != null) c.DisableOffscreenUpdates = true;
        }
    }
}
