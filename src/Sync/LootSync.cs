/*
 * Replicates auto-pickup loot between coop peers. Local drops are queued, then LateTick sends them
 * as JSON models in one reliable LootSpawn packet. Each item is registered under a new id in a
 * two-way map, and the peer recreates it under that id. Picking up a registered item sends
 * LootTaken so the peer removes its copy. A client's auto-pickup becomes a LootPickup request
 * instead. The host despawns and grants the item if it still has it, and the client applies the
 * saved model only on a granted result.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;
using Atomicrops.Core.LocManagement;
using Atomicrops.Game.Loot;
using SharedLib;
using AtomicropsOnline.Coop;
using AtomicropsOnline.Net;

namespace AtomicropsOnline.Sync;

// Loot de auto-pickup criado num lado é replicado no outro com id, modelo em JSON, posição e flags;
// quem pega primeiro é decidido pelo host.
internal class LootSync
{
    /// <summary>
    /// Set by the constructor. The Harmony patches reach the sync only through this field.
    /// </summary>
    internal static LootSync Instance;
    // Ids criados no cliente usam o bit alto para não colidir com os do host.
    private const uint ClientIdBit = 0x80000000;
    /// <summary>
    /// Running totals. Received and Taken also limit the info logs to the first three events.
    /// </summary>
    internal int Sent, Received, Taken;

    private readonly NetSession _net;
    /// <summary>
    /// A drop waiting for LateTick. It keeps the center and offset so the peer drops the item the
    /// same way.
    /// </summary>
    private struct Pending { public LootItem Item; public Vector2 Center, Offset; }

    /// <summary>
    /// Two-way id registry that Register and Forget keep in step; an item holds at most one id.
    /// </summary>
    private readonly Dictionary<uint, LootItem> _byId = new();
    private readonly Dictionary<LootItem, uint> _ids = new();
    private readonly List<Pending> _pending = new();
    /// <summary>
    /// These counters, and _requested, only limit logging to the first three events.
    /// </summary>
    private int _pickedUp;
    private int _answered;

    private uint _nextId = 1;
    private bool _spawningCopy;   // guard: evita re-serializar o item que acabamos de criar como cópia do parceiro
    private int _requested;
    /// <summary>
    /// Client pickups awaiting the host's answer, keyed by id. They keep the model and position
    /// captured before the item was despawned.
    /// </summary>
    private readonly Dictionary<uint, Request> _requests = new();
    private struct Request { public LootModel Model; public Vector2 Pos; }

    /// <summary>
    /// Reads LootItem's private OnPickup delegate; LateTick drops queued items that have a
    /// subscriber.
    /// </summary>
    private static readonly AccessTools.FieldRef<LootItem, Action<LootModel, LootItem.LootEventArgs>> OnPickupRef =
        AccessTools.FieldRefAccess<LootItem, Action<LootModel, LootItem.LootEventArgs>>("OnPickup");

    public LootSync(NetSession net)
    {
        Instance = this;
        _net = net;
        // Clears the registry, queue and requests when a connection starts or the peer is lost.
        // _nextId keeps counting across these.
        _net.OnGamePacket += HandlePacket;
        _net.OnConnected += Clear;
        _net.OnPeerLost += Clear;
    }

    /// <summary>
    /// True for a replicating host, or for a following client whose scene is ready. Otherwise drops
    /// aren't queued, queued ones are discarded and incoming spawns are ignored.
    /// </summary>
    internal static bool Active => CoopState.HostReplicating
        || (CoopState.IsClient && CoopState.ClientFollower && RunSync.ClientSceneReady);

    internal void Clear()
    {
        _byId.Clear();
        _ids.Clear();
        _pending.Clear();
        _requests.Clear();
    }

    // O drop local entra na fila e só é enviado em LateTick, quando o modelo já foi iniciado.
    internal void OnLocalDrop(LootItem item, Vector2 center, Vector2 offset)
    {
        // Ignores copies that ApplySpawn is creating, so a received item isn't sent back.
        if (_spawningCopy || item == null || !Active)
            return;

        _pending.Add(new Pending { Item = item, Center = center, Offset = offset });
    }

    internal void LateTick()
    {
        if (_pending.Count == 0)
            return;

        if (!Active)
        {
            _pending.Clear();
            return;
        }

        List<KeyValuePair<Pending, string>> ready = new();
        foreach (Pending pending in _pending)
        {
            // Despawned, disabled or model-less items, and items with an OnPickup subscriber,
            // aren't sent. They aren't retried either, since the queue is cleared below.
            if (pending.Item == null || !pending.Item.isActiveAndEnabled
                    || pending.Item.GetModel() == null
                    || OnPickupRef(pending.Item) != null)
                continue;

            try
            {
                // A model whose save or JSON conversion throws is logged once and left out; the
                // other items are still sent.
                ready.Add(new KeyValuePair<Pending, string>(pending, UnityEngine.JsonUtility.ToJson(pending.Item.GetModel().Save())));
            }
            catch (Exception ex)
            {
                Plugin.LogOnce("loot-save", "[LootSync] Item que não dá para enviar: " + ex.Message);
            }
        }

        _pending.Clear();
        if (ready.Count == 0)
            return;

        // Cada entrada: id, modelo em JSON, centro, offset e flags.
        BinaryWriter writer = PacketIO.Begin(PacketType.LootSpawn, out MemoryStream ms);
        // The scene kind lets the receiver drop entries made in a different scene.
        writer.Write((byte)RunSync.CurrentSceneKind());
        writer.Write((ushort)ready.Count);
        foreach (KeyValuePair<Pending, string> entry in ready)
        {
            LootItem item = entry.Key.Item;
            // Ids are assigned only here, so items that never reach a packet stay unregistered.
            uint id = NewId();
            Register(id, item);

            writer.Write(id);
            writer.Write(entry.Value);
            PacketIO.WriteVector2(writer, entry.Key.Center);
            PacketIO.WriteVector2(writer, entry.Key.Offset);
            // Flag bits: 1 means no magnet and 2 means no vanish, so both together give 3.
            // ApplySpawn decodes the same bits.
            writer.Write((byte)((item.ForceNoMagnet ? 1 : 0) | (item.ForceNoVanish ? 2 : 0)));
        }

        _net.SendToPeer(ms, reliable: true);
        Sent += ready.Count;
    }

    // Ao pegar um item registrado, avisa o parceiro para tirar a cópia dele.
    internal void OnLocalPickup(LootItem item)
    {
        if (item == null || !_ids.TryGetValue(item, out uint id))
            return;

        // The item leaves the registry even when offline; the notice goes out only while
        // connected.
        Forget(item);
        if (!CoopState.Connected)
            return;

        PacketIO.Begin(PacketType.LootTaken, out MemoryStream ms).Write(id);
        _net.SendToPeer(ms, reliable: true);
        if (++_pickedUp <= 3)
            Plugin.Log.LogInfo($"[LootSync] Peguei o item {id:X}; avisando o parceiro.");
    }

    // No cliente o item só é aplicado depois de o host confirmar.
    internal bool TryRequestPickup(LootItem item)
    {
        // Returns true when the game's own pickup must be skipped. Unregistered items return false
        // and are picked up locally as usual.
        if (item == null || !_ids.TryGetValue(item, out uint id))
            return false;

        LootModel model = item.GetModel();
        // A missing model, or one LootApplyValidator rejects, returns true with no request. The
        // item is neither applied nor despawned, so it stays on the ground.
        if (model == null || !LootApplyValidator.Validate(model))
            return true;

        // The request is saved before the despawn, because ApplyPickupResult applies this record
        // and not the item.
        _requests[id] = new Request { Model = model, Pos = item.transform.position };
        Forget(item);
        item.Despawn();

        BinaryWriter writer = PacketIO.Begin(PacketType.LootPickup, out MemoryStream ms);
        writer.Write(id);
        _net.SendToPeer(ms, reliable: true);
        if (++_requested <= 3)
            Plugin.Log.LogInfo($"[LootSync] Pedindo o item {id:X} ao host.");
        return true;
    }

    private void ApplyPickupRequest(uint id)
    {
        // Granted only if the id is still registered and the item is active. A pickup by the host
        // or an earlier request has already removed it, so a later asker is refused.
        bool granted = _byId.TryGetValue(id, out LootItem item)
            && item != null && item.gameObject.activeInHierarchy;
        if (granted)
        {
            Forget(item);
            item.Despawn();
        }

        // The reply is sent whether or not the pickup was granted, so the client always clears its
        // request entry.
        BinaryWriter writer = PacketIO.Begin(PacketType.LootPickupResult, out MemoryStream ms);
        writer.Write(id);
        writer.Write(granted);
        _net.SendToPeer(ms, reliable: true);
        if (++_answered <= 3)
            Plugin.Log.LogInfo($"[LootSync] Parceiro pediu o item {id:X}: {(granted ? "é dele" : "já foi pego")}.");
    }

    private void ApplyPickupResult(uint id, bool granted)
    {
        // Unknown ids and ids already answered are ignored.
        if (!_requests.TryGetValue(id, out Request request))
            return;

        _requests.Remove(id);
        if (!granted || request.Model == null)
            return;

        // Applies the saved model with effects at the saved position; a failure is logged once.
        try { LootApply.ApplyWithFx(request.Model, request.Pos); }
        catch (Exception ex) { Plugin.LogOnce("loot-apply", "[LootSync] Falha aplicando item confirmado: " + ex.Message); }
    }

    internal void Forget(LootItem item)
    {
        if (item == null || !_ids.TryGetValue(item, out uint id))
            return;

        _ids.Remove(item);
        _byId.Remove(id);
    }

    private uint NewId()
    {
        // Counts from 1 up to 0x7FFFFFFF, then wraps to 1, so the high bit stays free. The client
        // ORs that bit in: its fifth id is 0x80000005, while the host's fifth is 5.
        uint id = _nextId++;
        if (_nextId >= ClientIdBit)
            _nextId = 1;

        return CoopState.IsHost ? id : id | ClientIdBit;
    }

    private void Register(uint id, LootItem item)
    {
        Forget(item); // o mesmo item não pode ficar com dois ids
        _byId[id] = item;
        _ids[item] = id;
    }

    private void HandlePacket(PacketType type, BinaryReader r)
    {
        switch (type)
        {
            case PacketType.LootSpawn: ApplySpawn(r); break;
            case PacketType.LootTaken: ApplyTaken(r.ReadUInt32()); break;
            // Only the host answers pickup requests; on a client this packet is ignored.
            case PacketType.LootPickup when CoopState.IsHost:
                ApplyPickupRequest(r.ReadUInt32());
                break;
            case PacketType.LootPickupResult:
                // Fields are read in the order ApplyPickupRequest writes them: id, then granted.
                uint resultId = r.ReadUInt32();
                ApplyPickupResult(resultId, r.ReadBoolean());
                break;
        }
    }

    private void ApplySpawn(BinaryReader r)
    {
        SceneKind kind = (SceneKind)r.ReadByte();
        int count = r.ReadUInt16();
        // Copies are made only while Active and when the sender's scene kind matches this one.
        bool here = Active && kind == RunSync.CurrentSceneKind();

        for (int i = 0; i < count; i++)
        {
            uint id = r.ReadUInt32();
            string json = r.ReadString();
            Vector2 center = PacketIO.ReadVector2(r);
            Vector2 offset = PacketIO.ReadVector2(r);
            byte flags = r.ReadByte();

            // All fields of an entry are read before this check, so skipped entries keep the
            // reader aligned. Ids already known are skipped, so a repeated packet doesn't spawn
            // twice.
            if (!here || _byId.ContainsKey(id))
                continue;

            try
            {
                LootModelSave save = UnityEngine.JsonUtility.FromJson<LootModelSave>(json);
                LootModel model = new LootModel(save);
                // Skips models whose loot definition didn't resolve from the JSON.
                if (model.LootDef == null)
                    continue;

                // The flag makes OnLocalDrop ignore the drop that DropAutoPickup triggers; finally
                // resets it even if the drop throws.
                _spawningCopy = true;
                LootItem item;
                try { item = LootItemFuncs.DropAutoPickup(model, center, offset); }
                finally { _spawningCopy = false; }

                if (item == null)
                    continue;

                // Decodes the flag bits written in LateTick.
                if ((flags & 1) != 0) item.ForceNoMagnet = true;
                if ((flags & 2) != 0) item.ForceNoVanish = true;
                Register(id, item);
                Received++;

                if (Received <= 3)
                    Plugin.Log.LogInfo($"[LootSync] Item {id:X} do parceiro criado aqui ({model.LootDef.GetThisSoDb2Item()?.name}).");
            }
            catch (Exception ex)
            {
                Plugin.LogOnce("loot-spawn", "[LootSync] Falha criando item do parceiro: " + ex.Message);
            }
        }
    }

    private void ApplyTaken(uint id)
    {
        if (++Taken <= 3)
            Plugin.Log.LogInfo($"[LootSync] O parceiro pegou o item {id:X}; tirando a cópia daqui.");

        // Taken counts every notice, including ids not found here.
        if (!_byId.TryGetValue(id, out LootItem item))
            return;

        Forget(item);
        // Only active copies are despawned; inactive ones are just removed from the registry.
        if (item != null && item.gameObject.activeInHierarchy)
            item.Despawn();
    }

    internal static bool IsAutoPickupPrefab(GameObject prefab)
    {
        ConfigGame config = SingletonScriptableObject<ConfigGame>.I;
        // Matches only the exact configured auto-pickup prefab; a missing config or Loot section
        // gives false.
        return prefab != null && config != null && config.Loot != null && prefab == config.Loot.AutoPickup;
    }
}

// No cliente seguidor com loot do host, o drop local de auto-pickup nasce sem som e some logo;
// nos demais casos o drop entra na fila do LootSync.
[HarmonyPatch(typeof(LootItemFuncs), "_drop")]
internal static class LootDropPatch
{
    /// <summary>
    /// __state is true for an auto-pickup drop on a client following host loot. Such drops are
    /// silenced here and despawned in the postfix, so only registered copies from the peer remain.
    /// </summary>
    private static void Prefix(GameObject lootPrefab, ref bool dontPlaySound, out bool __state)
    {
        __state = CoopState.ClientFollower && CoopState.IsHostLoot
            && LootSync.IsAutoPickupPrefab(lootPrefab);
        if (__state)
            dontPlaySound = true;
    }

    private static void Postfix(LootItem __result, Vector2 center, Vector2 offset, GameObject lootPrefab, bool __state)
    {
        if (__result == null)
            return;

        if (__state)
        {
            __result.Despawn();
            return;
        }

        // Other auto-pickup drops are queued for the peer. The prefab is checked again because
        // __state is false for every drop outside follower mode.
        if (LootSync.IsAutoPickupPrefab(lootPrefab))
            LootSync.Instance?.OnLocalDrop(__result, center, offset);
    }
}

// No cliente seguidor com loot do host, a tabela de loot não é iniciada.
[HarmonyPatch]
internal static class LootTableDropperInitPatch
{
    private static IEnumerable<MethodBase> TargetMethods()
        => AccessTools.GetDeclaredMethods(typeof(LootTableDropper)).Where(m => m.Name == nameof(LootTableDropper.Init));

    /// <summary>
    /// Returning false skips Init, which happens only on a client following host loot.
    /// </summary>
    private static bool Prefix() => !CoopState.ClientFollower || !CoopState.IsHostLoot;
}

// Toda coleta local de um item registrado é anunciada ao parceiro.
[HarmonyPatch(typeof(LootItem), "_TriggerPickup")]
internal static class LootPickupPatch
{
    /// <summary>
    /// Runs as a prefix, before the pickup takes effect; OnLocalPickup ignores unregistered items.
    /// </summary>
    private static void Prefix(LootItem __instance) => LootSync.Instance?.OnLocalPickup(__instance);
}

// No cliente, a coleta automática de um item registrado vira pedido ao host.
[HarmonyPatch(typeof(LootItemAutoPickup), nameof(LootItemAutoPickup.UpdateTenth))]
internal static class LootClientPickupPatch
{
    /// <summary>
    /// Reads the component's private item field so the request can find its LootItem.
    /// </summary>
    private static readonly AccessTools.FieldRef<LootItemAutoPickup, LootItem> ItemRef =
        AccessTools.FieldRefAccess<LootItemAutoPickup, LootItem>("_lootItem");

    private static bool Prefix(LootItemAutoPickup __instance)
    {
        // The host, items without auto-apply, and a missing sync all run the game's code
        // unchanged.
        if (!CoopState.IsClient || !__instance.AutoApplyOnPickup || LootSync.Instance == null)
            return true;

        // Skips the original when a request was sent or the item was held back.
        return !LootSync.Instance.TryRequestPickup(ItemRef(__instance));
    }
}

// Item desativado sai do registro.
[HarmonyPatch(typeof(LootItem), nameof(LootItem.OnDisable))]
internal static class LootDisablePatch
{
    /// <summary>
    /// Removing disabled items lets later LootTaken or LootPickup messages for that id find
    /// nothing.
    /// </summary>
    private static void Postfix(LootItem __instance) => LootSync.Instance?.Forget(__instance);
}
