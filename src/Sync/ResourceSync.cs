/*
 * Keeps money, roses, seed keys, fertilizer and inventory counts shared between host and client
 * during a coop run. Every 0.2 s the client reads its game models, diffs them against its last
 * applied state and sends any non-zero difference as a numbered delta, which it keeps in a list
 * until acknowledged. The host adds each delta to its own current values, records its sequence
 * number and broadcasts its full state with that number, at latest every 0.5 s. On each broadcast
 * the client writes host state plus unacknowledged deltas plus unsent local changes into its
 * models. OnClientSceneReady must run before the client sends or applies anything, and the Harmony
 * prefixes below block some direct writes on the host.
 */
using System.Collections.Generic;
using System.IO;
using Atomicrops.Core.Models;
using Atomicrops.Core.SoDb2;
using Atomicrops.Game.Data;
using AtomicropsOnline.Coop;
using AtomicropsOnline.Net;
using HarmonyLib;
using UnityEngine;

namespace AtomicropsOnline.Sync
{
    /// <summary>
    /// Recursos compartilhados da dupla: dinheiro, rosas, chaves, fertilizante e o inventário inteiro.
    ///
    /// O cliente manda DELTAS numerados ao host; cada delta fica "em voo" até o host confirmar (ack). O host aplica o
    /// delta à verdade e transmite o estado completo com o último ack; o cliente exibe a verdade do host + o que ainda
    /// está em voo + o que mudou localmente e ainda não foi mandado.
    /// </summary>
    internal class ResourceSync
    {
        /// <summary>
        /// The same shape holds both absolute snapshots and signed deltas; inventory is keyed by
        /// item id, and an absent id means zero.
        /// </summary>
        private class Res
        {
            public int Money, Roses, Keys, Fert;
            public Dictionary<int, int> Inv = new Dictionary<int, int>();   // itemId -> quantidade

            public bool IsZero()
            {
                if (Money != 0 || Roses != 0 || Keys != 0 || Fert != 0) return false;
                foreach (int v in Inv.Values) if (v != 0) return false;
                return true;
            }

            public Res Clone()
            {
                Res r = new Res { Money = Money, Roses = Roses, Keys = Keys, Fert = Fert };
                // A separate dictionary, so calling Add on the clone leaves the source's inventory
                // untouched.
                r.Inv = new Dictionary<int, int>(Inv);
                return r;
            }

            /// <summary>a − b por componente.</summary>
            public static Res Diff(Res a, Res b)
            {
                Res r = new Res { Money = a.Money - b.Money, Roses = a.Roses - b.Roses, Keys = a.Keys - b.Keys, Fert = a.Fert - b.Fert };
                // Ids only in a keep their difference and ids only in b become negative, so
                // removals travel too: a {5:3}, b {5:1, 7:2} gives {5:2, 7:-2}.
                foreach (var kv in a.Inv) { int old; r.Inv[kv.Key] = kv.Value - (b.Inv.TryGetValue(kv.Key, out old) ? old : 0); }
                foreach (var kv in b.Inv) { if (!a.Inv.ContainsKey(kv.Key)) r.Inv[kv.Key] = -kv.Value; }
                return r;
            }

            public void Add(Res d)
            {
                Money += d.Money; Roses += d.Roses; Keys += d.Keys; Fert += d.Fert;
                // Missing ids count as 0; entries that reach zero stay in the dictionary and are
                // only dropped by Write.
                foreach (var kv in d.Inv) { int old; Inv[kv.Key] = (Inv.TryGetValue(kv.Key, out old) ? old : 0) + kv.Value; }
            }

            public void Write(BinaryWriter w)
            {
                w.Write(Money); w.Write(Roses); w.Write(Keys); w.Write(Fert);
                // Zero entries are left off the wire, so the receiver sees them as absent, which
                // means "no change" for a delta and "zero" for a full state.
                int n = 0;
                foreach (int v in Inv.Values) if (v != 0) n++;
                w.Write((ushort)n);
                foreach (var kv in Inv) { if (kv.Value == 0) continue; w.Write(kv.Key); w.Write(kv.Value); }
            }

            public static Res Read(BinaryReader r)
            {
                // Field order must match Write: four Int32 values, a UInt16 count, then that many
                // id/quantity pairs.
                Res res = new Res { Money = r.ReadInt32(), Roses = r.ReadInt32(), Keys = r.ReadInt32(), Fert = r.ReadInt32() };
                int n = r.ReadUInt16();
                for (int i = 0; i < n; i++) res.Inv[r.ReadInt32()] = r.ReadInt32();
                return res;
            }
        }

        private readonly NetSession _net;

        private bool _hasBaseline;
        /// <summary>
        /// Client-side baseline for diffs. It is also why unsent local edits can be told apart when
        /// host state arrives.
        /// </summary>
        private Res _lastApplied;            // último estado aplicado = verdade do host + em voo
        /// <summary>
        /// Appended with rising sequence numbers, so entries stay ordered by sequence.
        /// </summary>
        private readonly List<KeyValuePair<int, Res>> _inflight = new List<KeyValuePair<int, Res>>();
        /// <summary>
        /// Not reset by OnClientSceneReady, so numbers keep rising across scenes and old acks never
        /// match new deltas.
        /// </summary>
        private int _seq;
        private float _nextSend;

        /// <summary>
        /// Host side; sent ahead of every broadcast so the client can drop the deltas already
        /// counted.
        /// </summary>
        private int _ackSeq;                 // último delta do cliente aplicado pelo host
        private float _nextBroadcast;
        /// <summary>
        /// Forces a broadcast on the next host tick regardless of the interval.
        /// </summary>
        private bool _dirty;
        /// <summary>
        /// Static, so the limit of three info logs covers every instance.
        /// </summary>
        private static int _invLogs;         // logs de diagnóstico do inventário

        public ResourceSync(NetSession net)
        {
            _net = net;
            // Both roles share one handler; it checks the role itself before acting.
            _net.OnGamePacket += HandlePacket;
        }

        private static bool InSyncedScene => RunSync.CurrentSceneKind() != SceneKind.None;

        // ===================== leitura / escrita ===================

        private static Res Read()
        {
            // Fertilizer reads as 0 when absent, and inventory entries with a null item are
            // skipped.
            GameData d = CoopState.Data;
            Res r = new Res
            {
                Money = d.Money.Get(),
                Roses = d.Roses.Get(),
                Keys = d.SeedKeys.Get(),
                Fert = d.Fertilizer != null ? d.Fertilizer.Get() : 0
            };
            if (d.Inventory != null)
                foreach (KeyValuePair<SoDb2Item, int> kv in d.Inventory._Items)
                    if (kv.Key != null) r.Inv[kv.Key.GetId()] = kv.Value;
            return r;
        }

        /// <summary>Grava o estado alvo nos modelos do jogo, como escrita remota.</summary>
        private static void Write(Res target)
        {
            GameData d = CoopState.Data;
            // Every model write below happens inside this scope, matching the host-side patches
            // that expect shared writes to come through Remote().
            using (CoopState.Remote())
            {
                // Values already equal are left alone, so no write happens when nothing changed.
                if (d.Money.Get() != target.Money) d.Money.Set(target.Money);
                if (d.Roses.Get() != target.Roses) d.Roses.Set(target.Roses);
                if (d.SeedKeys.Get() != target.Keys) d.SeedKeys.Set(target.Keys);
                if (d.Fertilizer != null)
                {
                    // Fertilizer is moved by the difference instead of set: current 3, target 5
                    // calls AddFromSource(2); a negative target is treated as 0.
                    int desired = Mathf.Max(0, target.Fert);
                    int cur = d.Fertilizer.Amount;
                    if (desired > cur) d.Fertilizer.AddFromSource(desired - cur, Vector2.zero);
                    else if (desired < cur) d.Fertilizer.Remove(cur - desired);
                }
                if (d.Inventory == null) return;

                // Maps ids to the live item objects so target ids can be matched to existing
                // entries.
                Dictionary<int, SoDb2Item> liveItems = new Dictionary<int, SoDb2Item>();
                foreach (SoDb2Item key in d.Inventory._Items.Keys)
                    if (key != null) liveItems[key.GetId()] = key;

                foreach (KeyValuePair<int, int> kv in target.Inv)
                {
                    // Summing deltas can go below zero; counts are clamped at 0 before writing.
                    int qty = Mathf.Max(0, kv.Value);
                    if (liveItems.TryGetValue(kv.Key, out SoDb2Item item))
                    {
                        if (d.Inventory._Items[item] != qty) d.Inventory.Set(item, qty);
                    }
                    else if (qty > 0)
                    {
                        // Ids with no live entry and a positive count are looked up in the item
                        // database; zero counts are not added.
                        SoDb2Item resolved = SoDb2Utils.GetItem<SoDb2Item>(kv.Key);
                        if (resolved != null) d.Inventory.Set(resolved, qty);
                        else Plugin.LogOnce("inv-missing-" + kv.Key, $"[ResourceSync] Item de inventário {kv.Key} do parceiro não encontrado aqui.");

                        // Counts only newly added items, and only the first three are logged.
                        if (++_invLogs <= 3)
                            Plugin.Log.LogInfo($"[ResourceSync] Inventário: {(resolved != null ? resolved.name : kv.Key.ToString())} = {qty} (do parceiro).");
                    }
                }
                // zera o que não está mais no estado alvo
                foreach (KeyValuePair<int, SoDb2Item> kv in liveItems)
                    if (!target.Inv.ContainsKey(kv.Key)) d.Inventory.Set(kv.Value, 0);
            }
        }

        // ===================== fluxo ===================

        /// <summary>Cena pronta no cliente: o novo baseline começa sem deltas "em voo".</summary>
        internal void OnClientSceneReady()
        {
            // Unacknowledged deltas from the previous scene are dropped and the current local
            // values become the baseline, so the first diff starts from zero.
            _inflight.Clear();
            _lastApplied = Read();
            _hasBaseline = true;
        }

        internal void OnPartnerReady()
        {
            // Makes the next host tick broadcast at once.
            _dirty = true;
            _nextBroadcast = 0f;
        }

        // ===================== ticks ===================

        public void Tick()
        {
            if (CoopState.IsHost) HostTick();
            else if (CoopState.IsClient) ClientTick();
        }

        private void HostTick()
        {
            if (!RunSyncState.PartnerInSameScene || !InSyncedScene) return;
            // Sends when marked dirty or when the interval has passed; after a send the next timed
            // broadcast is 0.5 s away.
            if (!_dirty && Time.unscaledTime < _nextBroadcast) return;
            _dirty = false;
            _nextBroadcast = Time.unscaledTime + HostBroadcastInterval;

            BinaryWriter w = PacketIO.Begin(PacketType.Resources, out MemoryStream ms);
            w.Write(_ackSeq);
            Read().Write(w);
            _net.SendToPeer(ms, reliable: true);
        }

        private void ClientTick()
        {
            if (!CoopState.ClientInRun || !RunSync.ClientSceneReady || !_hasBaseline || !InSyncedScene) return;
            if (Time.unscaledTime < _nextSend) return;
            _nextSend = Time.unscaledTime + ClientSendInterval;

            Res cur = Read();
            // Difference between the models now and the last applied state; when it is zero
            // nothing is sent and no sequence number is used up.
            Res delta = Res.Diff(cur, _lastApplied);
            if (delta.IsZero()) return;

            _seq++;
            _inflight.Add(new KeyValuePair<int, Res>(_seq, delta));
            // The change now lives in the in-flight list, so moving the baseline keeps it from
            // being sent a second time.
            _lastApplied = cur;

            BinaryWriter w = PacketIO.Begin(PacketType.ResourceDelta, out MemoryStream ms);
            w.Write(_seq);
            delta.Write(w);
            _net.SendToPeer(ms, reliable: true);
        }

        private const float ClientSendInterval = 0.2f;

        private const float HostBroadcastInterval = 0.5f;

        // ===================== recepção ===================

        private void HandlePacket(PacketType type, BinaryReader r)
        {
            switch (type)
            {
                case PacketType.Resources:
                {
                    // The packet body is read in full even when the client then ignores it.
                    int ack = r.ReadInt32();
                    Res host = Res.Read(r);
                    if (CoopState.ClientInRun && RunSync.ClientSceneReady && _hasBaseline)
                    {
                        // The host records the sequence of the last delta it added, so every
                        // in-flight entry up to that number is already inside the host values.
                        _inflight.RemoveAll(kv => kv.Key <= ack);

                        Res truth = host.Clone();
                        foreach (KeyValuePair<int, Res> kv in _inflight) truth.Add(kv.Value);
                        // Measured against the old baseline before anything is written: local
                        // changes since the last send. With host money 100, +10 in flight and -5
                        // spent locally, truth is 110 and the target is 105.
                        Res pending = Res.Diff(Read(), _lastApplied);
                        Res target = truth.Clone();
                        target.Add(pending);
                        Write(target);
                        // The baseline becomes truth, not target, so the next client tick sees the
                        // unsent -5 as a difference and sends it.
                        _lastApplied = truth;
                    }
                    return;
                }
                case PacketType.ResourceDelta:
                {
                    int seq = r.ReadInt32();
                    Res delta = Res.Read(r);
                    if (CoopState.IsHost && InSyncedScene)
                    {
                        // The delta is added to the host's live values, not to a stored copy, so
                        // host-side changes made meanwhile are kept.
                        Res cur = Read();
                        cur.Add(delta);
                        Write(cur);
                        _ackSeq = seq;
                        _dirty = true;
                    }
                    return;
                }
            }
        }
    }

    /// <summary>Com a pareia ativa, o host não aceita escrita direta em dinheiro/rosas/chaves fora do Remote().</summary>
    [HarmonyPatch(typeof(IntModel), nameof(IntModel.Set), new[] { typeof(int), typeof(bool) })]
    internal static class SharedIntModelPatch
    {
        static bool Prefix(IntModel __instance)
        {
            // Returning false skips the original Set. The block applies only on the host while the
            // suppress flag is on, and only to the Money, Roses and SeedKeys models.
            if (!CoopState.SuppressSharedResources || !CoopState.IsHost) return true;
            GameData d = CoopState.Data;
            return __instance != d.Money && __instance != d.Roses && __instance != d.SeedKeys;
        }
    }

    [HarmonyPatch(typeof(Atomicrops.Game.Models.InventoryModel), nameof(Atomicrops.Game.Models.InventoryModel.Add), new[] { typeof(SoDb2Item), typeof(int) })]
    internal static class SharedInventoryAddPatch
    {
        // Same condition for Add on the shared inventory; ResourceSync.Write changes inventory
        // through Set, not Add.
        static bool Prefix(Atomicrops.Game.Models.InventoryModel __instance) =>
            !CoopState.SuppressSharedResources || !CoopState.IsHost || __instance != CoopState.Data.Inventory;
    }

    [HarmonyPatch(typeof(Atomicrops.Game.FertilizerSystem.FertilizerModel), nameof(Atomicrops.Game.FertilizerSystem.FertilizerModel.AddFromSource))]
    internal static class SharedFertilizerAddPatch
    {
        /// <summary>
        /// Same condition for AddFromSource on the shared fertilizer model.
        /// </summary>
        static bool Prefix(Atomicrops.Game.FertilizerSystem.FertilizerModel __instance) =>
            !CoopState.SuppressSharedResources || !CoopState.IsHost || __instance != CoopState.Data.Fertilizer;
    }
}
