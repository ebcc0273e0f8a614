/*
 * Mirrors farm changes between the two co-op peers and repairs drift on the client. Record methods
 * append compact ops (op byte, coordinate, payload) to one shared in-memory buffer, and Flush
 * sends the whole batch as a single FarmOps packet. HandlePacket routes incoming packets to
 * ApplyOps, which replays each op through ApplyOp, or to the two digest appliers. Tick on the host
 * sends a full crop digest and a soil/crust/weed grid digest every DigestInterval seconds. The
 * client overwrites its state from these digests, except at tiles it recorded itself within
 * LocalGraceSeconds. Missing weeds are requested back as WeedAsk ops.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using Atomicrops.Core.SoDb2;
using Atomicrops.Crops;
using Atomicrops.Game.Crops;
using Atomicrops.Game.Data;
using SharedLib;
using AtomicropsOnline.Coop;
using AtomicropsOnline.Net;

namespace AtomicropsOnline.Sync
{
    /// <summary>
    /// The farm, synchronized. Patches record a compact op (what, coordinate, payload) at the moment
    /// the farm changes; the ops are flushed to the partner once per frame and replayed there inside a
    /// remote-farm scope so they are not recorded again. The host also sends a crop digest and a
    /// soil/crust/weed grid digest every two seconds; the client corrects whatever drifted, except at
    /// tiles it changed itself within the last few seconds.
    /// </summary>
    internal class FarmSync
    {
        private readonly Net.NetSession _net;
        private readonly MemoryStream _opsMs = new MemoryStream();
        private readonly BinaryWriter _opsW;
        /// <summary>
        /// Number of ops currently in _opsMs; it is written as the batch header by Flush and reset
        /// together with the buffer.
        /// </summary>
        private int _opsCount;

        /// <summary>
        /// Recording is on only while the current scene is the farm, as set by the snapshot and
        /// scene-ready hooks, and goes off when the scene closes.
        /// </summary>
        private bool _recording;
        /// <summary>
        /// Nesting depth of suspended recording; any value above zero makes ShouldRecord refuse
        /// every op.
        /// </summary>
        private int _suspend;

        /// <summary>
        /// Unscaled time at which the host next sends digests; zero forces a send on the next Tick.
        /// </summary>
        private float _nextDigest;
        private const float DigestInterval = 2f;
        private const float LocalGraceSeconds = 3f;
        /// <summary>
        /// Shared across instances, so the host logs only the first three partner weed removals per
        /// process.
        /// </summary>
        private static int _weedRemoveLogs;

        /// <summary>
        /// Static lookup caches filled once by BuildDefCache; names compare case-insensitively, and
        /// on a duplicate name or id the last definition wins.
        /// </summary>
        private static Dictionary<string, CropDef> _cropDefsByName;
        private static Dictionary<int, CropDef> _cropDefsById;

        // Client only: tiles changed locally, with the time until which digests leave them alone.
        private readonly Dictionary<Int2, float> _localTouched = new Dictionary<Int2, float>();
        /// <summary>
        /// Weed cells the grid digest found missing, gathered during the correction pass and
        /// written out as WeedAsk ops afterwards.
        /// </summary>
        private readonly List<Int2> _asks = new List<Int2>();

        /// <summary>Counters for diagnostics.</summary>
        internal int OpsSent, OpsApplied, GridFixes, CropFixes, SoilFixes, CrustFixes, WeedFixes;

        /// <summary>
        /// Points to the most recently constructed FarmSync.
        /// </summary>
        internal static FarmSync Instance;

        internal FarmSync(Net.NetSession net)
        {
            // Registers as the static instance and subscribes to game packets, so every FarmOps,
            // CropDigest and FarmGrid packet from the session reaches HandlePacket.
            Instance = this;
            _net = net;
            _opsW = new BinaryWriter(_opsMs);
            _net.OnGamePacket += HandlePacket;
        }

        internal void OnSnapshotSent()
        {
            // Any ops queued before the snapshot are discarded, and recording starts only if the
            // snapshot was taken in the farm scene.
            ResetOps();
            _recording = RunSync.CurrentSceneKind() == SceneKind.Farm;
        }

        internal void OnPartnerReady()
        {
            // Zeroing the digest time makes the next host Tick send both digests at once, and the
            // flush pushes out ops that LateTick held back while the partner was elsewhere.
            _nextDigest = 0f;
            Flush();
        }

        internal void OnClientSceneReady()
        {
            // The client starts a fresh farm scene with no queued ops and no grace marks, so the
            // first digests may correct every tile.
            ResetOps();
            _localTouched.Clear();
            _recording = RunSync.CurrentSceneKind() == SceneKind.Farm;
        }

        internal void OnSceneClosing()
        {
            // Recording stops before the buffer is cleared, so nothing recorded while the scene
            // tears down is sent.
            _recording = false;
            ResetOps();
            _localTouched.Clear();
        }

        private void ResetOps()
        {
            // SetLength(0) keeps the stream's allocated buffer for reuse, and the count is reset
            // with it so header and payload stay consistent.
            _opsMs.SetLength(0L);
            _opsCount = 0;
        }

        private bool ShouldRecord(bool isLocalPlayerChange)
        {
            // Nothing is recorded while replaying the partner's ops, so a change never bounces
            // back to its sender.
            if (!_recording || _suspend > 0 || CoopState.IsApplyingRemote) return false;
            // The host records every live farm change. The client records only changes made by its
            // own player once it follows the host in a ready scene, because the host is the
            // authority for everything else.
            if (CoopState.IsHost) return true;
            return CoopState.ClientFollower && RunSync.ClientSceneReady && isLocalPlayerChange;
        }

        private static bool LocalAction => CoopState.InLocalPlayerAction;

        private static CropsController Crops => SingletonSceneScope<CropsController>.I;

        /// <summary>
        /// Each IsLive* check is true only when the collection is the very instance held by
        /// CoopState.Data, which lets callers ignore changes to any other instance of the same
        /// type.
        /// </summary>
        internal static bool IsLiveCrops(Atomicrops.Crops.CropGridCollection c) =>
            c != null && CoopState.Data?.CropSystemData != null && object.ReferenceEquals(c, CoopState.Data.CropSystemData.Crops);

        internal static bool IsLiveSoil(Atomicrops.Crops.SoilGridCollection c) =>
            c != null && CoopState.Data?.CropSystemData != null && object.ReferenceEquals(c, CoopState.Data.CropSystemData.Soil);

        internal static bool IsLiveWeeds(Atomicrops.Game.Crops.WeedCollection c) =>
            c != null && object.ReferenceEquals(c, CoopState.Data?.Weeds);

        internal static bool IsLiveCrust(Atomicrops.Game.Crops.SoilTopGridCollection c) =>
            c != null && object.ReferenceEquals(c, CoopState.Data?.SoilCrustCollection);

        private void Begin(Op op, Int2 coord)
        {
            // Writes the shared op header; the caller must write its payload right after, in
            // exactly the order ApplyOp reads it back.
            _opsW.Write((byte)op);
            PacketIO.WriteInt2(_opsW, coord);
            _opsCount++;
            // On the client every recorded tile is shielded from digests for LocalGraceSeconds:
            // recorded at time 100, it is skipped by a digest arriving at 102 and corrected again
            // from 103.
            if (CoopState.IsClient)
                _localTouched[coord] = UnityEngine.Time.unscaledTime + LocalGraceSeconds;
        }

        // ---- recording, called by the patches ----

        internal void RecordCropAdd(CropModel model, Int2 coord, AddRemoveReason reason)
        {
            // The payload is the crop definition name, the large flag and the reason; the receiver
            // resolves the name with FindCropDef.
            if (!ShouldRecord(LocalAction) || model?.GetDef() == null) return;
            Begin(Op.CropAdd, coord);
            _opsW.Write(model.GetDef().name);
            _opsW.Write(model.IsLarge);
            _opsW.Write((byte)reason);
        }

        internal void RecordCropRemove(CropModel model, AddRemoveReason reason)
        {
            // Only the coordinate and reason travel; the receiver removes whatever crop currently
            // sits there.
            if (!ShouldRecord(LocalAction) || model == null) return;
            Begin(Op.CropRemove, model.Coord);
            _opsW.Write((byte)reason);
        }

        // A client harvest is sent as one op and replayed by the host; nothing else is recorded
        // while the harvest runs.
        internal bool BeginHarvest(CropModel model)
        {
            // Only a client harvest becomes an op. The host replays it with the full harvest
            // logic, and suspending recording keeps the side effects of the local harvest from
            // being sent as separate ops.
            if (!CoopState.IsClient || !ShouldRecord(LocalAction) || model == null) return false;
            Begin(Op.Harvest, model.Coord);
            // EndHarvest undoes this increment only when its suspended argument is true, so it
            // must be given this method's result or recording stays blocked.
            _suspend++;
            return true;
        }

        // On the host, a finished harvest tells the client to reset the crop's fruits.
        internal void EndHarvest(CropModel model, bool suspended)
        {
            // The host records FruitsReset after its own harvest, including one replayed from the
            // client, because ShouldRecord(false) ignores the local-action rule on the host.
            if (suspended) _suspend--;
            if (CoopState.IsHost && ShouldRecord(false) && model != null && model._collection != null)
                Begin(Op.FruitsReset, model.Coord);
        }

        internal void RecordSoilAdd(SoilModel model, Int2 coord)
        {
            if (!ShouldRecord(LocalAction) || model == null) return;
            Begin(Op.SoilAdd, coord);
            // UsedTimes is clamped to 0..255 to fit in one byte; the moisture flag follows it as a
            // bool.
            _opsW.Write((byte)Mathf.Clamp(model.UsedTimes, 0, 255));
            _opsW.Write(model.IsMoist());
        }

        internal void RecordSoilUses(SoilModel model)
        {
            // Usage changes are sent only for the model that actually occupies its tile in the
            // live grid, so models outside the live grid are never reported.
            if (!ShouldRecord(LocalAction) || model == null || !IsLiveSoilModel(model)) return;
            Begin(Op.SoilUses, model.Coord);
            _opsW.Write((byte)Mathf.Clamp(model.UsedTimes, 0, 255));
        }

        /// <summary>True only for the model that actually sits at its coordinate in the live soil grid.</summary>
        internal static bool IsLiveSoilModel(SoilModel model)
        {
            // Requires the model to be in some collection and to be the same object the live soil
            // grid returns for its coordinate.
            return model != null && model.GetIsInCollection() &&
                   CoopState.Data?.CropSystemData?.Soil != null &&
                   object.ReferenceEquals(CoopState.Data.CropSystemData.Soil.Get(model.Coord), model);
        }

        internal void RecordSoilRemove(SoilModel model)
        {
            if (!ShouldRecord(LocalAction) || model == null) return;
            Begin(Op.SoilRemove, model.Coord);
        }

        // Host→client only.
        internal void RecordSoilMoist(SoilModel model, bool val)
        {
            // Moisture is host-authoritative; the client never records it, so its state comes only
            // from these ops and the grid digest.
            if (!CoopState.IsHost || !ShouldRecord(false) || model == null || !model.GetIsInCollection()) return;
            Begin(Op.SoilMoist, model.Coord);
            _opsW.Write(val);
        }

        internal void RecordWater(CropModel model, CropModel.WaterSource source)
        {
            // Two specific water sources count as a local-player change even outside a local
            // action; either way, only crops that still belong to a collection are recorded.
            bool local = source == (CropModel.WaterSource)1 || source == (CropModel.WaterSource)6 || LocalAction;
            if (!ShouldRecord(local) || model == null || model._collection == null) return;
            Begin(Op.Water, model.Coord);
            _opsW.Write((byte)source);
        }

        internal void RecordFert(CropModel model, CropHappinessSourceEnum source)
        {
            // Like watering, two specific happiness sources count as local; the op carries the
            // absolute fertilizer value as a short, so replaying it sets that value rather than
            // adding to it.
            bool local = source == (CropHappinessSourceEnum)1 || source == (CropHappinessSourceEnum)3 || LocalAction;
            if (!ShouldRecord(local) || model == null || model._collection == null) return;
            Begin(Op.Fert, model.Coord);
            _opsW.Write((short)model.GetFertilizer());
            _opsW.Write((byte)source);
        }

        // Host→client only.
        internal void RecordWeedAdd(Atomicrops.Game.Crops.WeedModel model, Int2 coord)
        {
            // Weeds are spawned only by the host, which sends the weed's full save state as JSON
            // so the client can rebuild an identical model.
            if (!CoopState.IsHost || !ShouldRecord(false) || model == null) return;
            Begin(Op.WeedAdd, coord);
            _opsW.Write(UnityEngine.JsonUtility.ToJson(model.Save()));
        }

        internal void RecordWeedRemove(Int2 coord, WeedRemoveReason reason, WeedCutSource source)
        {
            // Both sides may cut weeds; two specific cut sources count as local, and the reason
            // and source are replayed unchanged.
            bool local = source == (WeedCutSource)1 || source == (WeedCutSource)3 || LocalAction;
            if (!ShouldRecord(local)) return;
            Begin(Op.WeedRemove, coord);
            _opsW.Write((byte)reason);
            _opsW.Write((byte)source);
        }

        internal void RecordCrustAdd(Int2 coord)
        {
            // Host→client only.
            if (!CoopState.IsHost || !ShouldRecord(false)) return;
            Begin(Op.CrustAdd, coord);
        }

        internal void RecordCrustRemove(Int2 coord)
        {
            if (!ShouldRecord(LocalAction)) return;
            Begin(Op.CrustRemove, coord);
        }

        internal void RecordTurretAdd(TurretModel model, Int2 coord)
        {
            if (!ShouldRecord(LocalAction) || model == null) return;
            Begin(Op.TurretAdd, coord);
            // Turrets and garden beds travel as JSON save data; the receiver adds them only if its
            // tile is empty.
            _opsW.Write(UnityEngine.JsonUtility.ToJson(model.Save()));
        }

        internal void RecordTurretRemove(TurretModel model)
        {
            if (!ShouldRecord(LocalAction) || model == null) return;
            Begin(Op.TurretRemove, model.Coord);
        }

        internal void RecordBedAdd(GardenBedModel model, Int2 coord)
        {
            if (!ShouldRecord(LocalAction) || model == null) return;
            Begin(Op.BedAdd, coord);
            _opsW.Write(UnityEngine.JsonUtility.ToJson(model.Save()));
        }

        internal static bool IsLiveTurrets(TurretCollection c) => c != null && object.ReferenceEquals(c, CoopState.Data?.Turrets);
        internal static bool IsLiveBeds(GardenBedGridCollection c) => c != null && object.ReferenceEquals(c, CoopState.Data?.GardenBeds);

        // ---- sending ----

        public void Tick()
        {
            // Only the host sends digests, and only while recording in the farm with the partner
            // in the same scene; pending ops are flushed first so the client applies them before
            // the snapshots that already include them.
            if (CoopState.IsHost && _recording && RunSyncState.PartnerInSameScene &&
                UnityEngine.Time.unscaledTime >= _nextDigest)
            {
                _nextDigest = UnityEngine.Time.unscaledTime + DigestInterval;
                Flush();
                SendDigest();
                SendGridDigest();
            }
        }

        public void LateTick()
        {
            // The host holds its ops while the partner is not in the same scene, and
            // OnPartnerReady flushes them later; the client flushes every frame.
            if (CoopState.IsHost && !RunSyncState.PartnerInSameScene) return;
            Flush();
        }

        private void Flush()
        {
            // Nothing is sent for an empty batch; without a connection the queued ops are dropped
            // instead of building up.
            if (_opsCount == 0) return;
            if (!CoopState.Connected)
            {
                ResetOps();
                return;
            }

            var w = PacketIO.Begin(PacketType.FarmOps, out var ms);
            w.Write(_opsCount);
            // GetBuffer can return more capacity than was written, so only the first Length bytes
            // are copied after the op count.
            w.Write(_opsMs.GetBuffer(), 0, (int)_opsMs.Length);
            _net.SendToPeer(ms, true);
            OpsSent += _opsCount;
            ResetOps();
        }

        /// <summary>
        /// Each crop record is coordinate, definition id, large flag, age, age without water,
        /// fertilizer (short), quality (byte), fruit count clamped to 0..255, health, fire flag and
        /// water-needed flag; ApplyDigest reads the same fields in the same order.
        /// </summary>
        private void SendDigest()
        {
            var grid = CoopState.Data?.CropSystemData?.Crops;
            if (grid == null) return;
            var list = grid.GetAll();
            var w = PacketIO.Begin(PacketType.CropDigest, out var ms);
            w.Write((ushort)list.Count);
            foreach (var m in list)
            {
                PacketIO.WriteInt2(w, m.Coord);
                w.Write(((SoDb2Item)m.GetDef()).GetId());
                w.Write(m.IsLarge);
                w.Write(m.CurrentAge);
                w.Write(m.AgeWithoutWater);
                w.Write((short)m.GetFertilizer());
                w.Write((byte)m.GetQualityLevel());
                // A crop with no fruit counter is sent as zero fruits.
                w.Write((byte)Mathf.Clamp(m.FruitsCount != null ? m.FruitsCount.Get() : 0, 0, 255));
                w.Write(m.GetCurrentHealth());
                w.Write(m.GetIsOnFire());
                w.Write(m.IsWaterNeeded());
            }
            _net.SendToPeer(ms, true);
        }

        private void SendGridDigest()
        {
            var data = CoopState.Data;
            var soil = data?.CropSystemData?.Soil;
            var crust = data?.SoilCrustCollection;
            if (soil == null || crust == null) return;
            var w = PacketIO.Begin(PacketType.FarmGrid, out var ms);
            var fields = soil.GetAll();
            w.Write((ushort)fields.Count);
            foreach (var m in fields)
            {
                PacketIO.WriteInt2(w, m.Coord);
                // Packs each soil cell into one byte: usage in the low seven bits (clamped to 127)
                // and moisture in the top bit. UsedTimes 5 while moist gives 5 | 128 = 133.
                w.Write((byte)(Mathf.Clamp(m.UsedTimes, 0, 127) | (m.IsMoist() ? 128 : 0)));
            }

            var csize = crust.Size;
            w.Write((short)csize.x); w.Write((short)csize.y);
            // Bit per cell, x-major order.
            var bits = new byte[(csize.x * csize.y + 7) / 8];
            for (int x = 0; x < csize.x; x++)
                for (int y = 0; y < csize.y; y++)
                    if (crust.GetNoRangeCheck(new Int2(x, y)) != null)
                    {
                        // Cell (2, 3) in a grid 6 high gets index 2 * 6 + 3 = 15, which is bit 7
                        // of byte 1.
                        int i = x * csize.y + y;
                        bits[i >> 3] |= (byte)(1 << (i & 7));
                    }

            w.Write(bits);
            var weeds = data.Weeds?.GetAll();
            // Only weed coordinates are sent; the client asks for the full state of any weed it
            // lacks.
            w.Write((ushort)(weeds?.Count ?? 0));
            if (weeds != null)
                foreach (var m in weeds) PacketIO.WriteInt2(w, m.Coord);

            _net.SendToPeer(ms, true);
        }

        // ---- receive ----

        private void HandlePacket(PacketType type, BinaryReader r)
        {
            switch (type)
            {
                case PacketType.FarmOps: ApplyOps(r); break;
                case PacketType.CropDigest: ApplyDigest(r); break;
                case PacketType.FarmGrid: ApplyGridDigest(r); break;
            }
        }

        private void ApplyOps(BinaryReader r)
        {
            // The host applies ops only while the partner shares its scene, and the client only
            // once its scene is ready; otherwise the whole packet is dropped unread.
            bool ready = CoopState.IsHost ? RunSyncState.PartnerInSameScene : RunSync.ClientSceneReady;
            if (!ready || RunSync.CurrentSceneKind() != SceneKind.Farm || Crops == null) return;

            int count = r.ReadInt32();
            // The counter grows by the batch's op count, including ops that later fail.
            OpsApplied += count;
            using (CoopState.RemoteFarm())
            {
                for (int i = 0; i < count; i++)
                {
                    var op = (Op)r.ReadByte();
                    var coord = PacketIO.ReadInt2(r);
                    try
                    {
                        ApplyOp(op, coord, r);
                    }
                    catch (Exception ex)
                    {
                        // Each op kind is logged once. A failed op is skipped and reading goes on
                        // with the next one, but running out of bytes ends the whole batch.
                        Plugin.LogOnce("farm-op-" + op, $"[FarmSync] Falha aplicando {op} em {coord.x},{coord.y}: {ex.Message}");
                        if (ex is EndOfStreamException) return;
                    }
                }
            }
        }

        private void ApplyOp(Op op, Int2 coord, BinaryReader r)
        {
            var data = CoopState.Data;
            var controller = Crops;
            switch (op)
            {
                case Op.CropAdd:
                {
                    // All payload fields are read before anything is checked, so the reader stays
                    // aligned for the next op even when the op changes nothing.
                    string defName = r.ReadString();
                    bool isLarge = r.ReadBoolean();
                    var reason = (AddRemoveReason)r.ReadByte();
                    var def = FindCropDef(defName);
                    var existing = controller.GetCrop(coord);
                    // The crop is replaced only when the tile is empty or holds a different
                    // definition or size. If the name no longer resolves, the old crop is still
                    // removed and nothing takes its place.
                    if (existing == null || existing.GetDef() != def || existing.IsLarge != isLarge)
                    {
                        if (existing != null)
                            data.CropSystemData.Crops.Remove(existing, null);
                        if (def != null)
                            controller.AddCrop(def, coord, isLarge, reason, null);
                    }
                    break;
                }
                case Op.CropRemove:
                {
                    var reason = (AddRemoveReason)r.ReadByte();
                    var live = controller.GetCrop(coord);
                    if (live != null)
                        data.CropSystemData.Crops.Remove(live, new AddRemoveData { Reason = reason });
                    break;
                }
                case Op.Harvest:
                {
                    var crop = controller.GetCrop(coord);
                    if (crop != null)
                        controller.HarvestCrop(crop);
                    break;
                }
                case Op.FruitsReset:
                {
                    var target = controller.GetCrop(coord);
                    // Only a crop that still has fruits is emptied, and its harvest trigger fires
                    // once, so a repeated op does nothing.
                    if (target?.FruitsCount != null && target.FruitsCount.Get() > 0)
                    {
                        target.FruitsCount.Set(0);
                        target.TriggerOnHarvest();
                    }
                    break;
                }
                case Op.SoilAdd:
                {
                    int usedTimes = r.ReadByte();
                    bool moist = r.ReadBoolean();
                    using (CoopState.HostSoil())
                    {
                        var field = controller.GetSoil(coord);
                        // A missing field is created with the sent usage and moisture; an existing
                        // one gets only its usage corrected, and its moisture is left to SoilMoist
                        // ops and the grid digest.
                        if (field == null)
                            controller.AddSoil(coord, moist, usedTimes, null);
                        else if (field.UsedTimes != usedTimes)
                            field.SetUsedTimes(usedTimes, null);
                    }
                    break;
                }
                case Op.SoilRemove:
                {
                    var field = controller.GetSoil(coord);
                    if (field != null)
                        using (CoopState.HostSoil())
                            data.CropSystemData.Soil.Remove(field, null);
                    break;
                }
                case Op.SoilMoist:
                {
                    bool moist = r.ReadBoolean();
                    var field = controller.GetSoil(coord);
                    if (field != null && field.IsMoist() != moist)
                        field.SetMoistStatus(moist);
                    break;
                }
                case Op.SoilUses:
                {
                    int usedTimes = r.ReadByte();
                    var field = controller.GetSoil(coord);
                    if (field != null && field.UsedTimes != usedTimes)
                        using (CoopState.HostSoil())
                            field.SetUsedTimes(usedTimes, null);
                    break;
                }
                case Op.Water:
                {
                    var source = (CropModel.WaterSource)r.ReadByte();
                    var crop = controller.GetCrop(coord);
                    // Water is applied only while the crop still needs it, so a duplicate op does
                    // not water twice.
                    if (crop != null && crop.IsWaterNeeded())
                        crop.SetToHasBeenWatered(source, crop.GetWorldPosition(), null);
                    break;
                }
                case Op.Fert:
                {
                    int fertilizer = r.ReadInt16();
                    var source = (CropHappinessSourceEnum)r.ReadByte();
                    var crop = controller.GetCrop(coord);
                    // Sets the absolute fertilizer value from the op, and only when it differs
                    // from the current one.
                    if (crop != null && crop.GetFertilizer() != fertilizer)
                        crop.SetFertilizer(fertilizer, source, false);
                    break;
                }
                case Op.WeedAdd:
                {
                    var save = UnityEngine.JsonUtility.FromJson<WeedModelSave>(r.ReadString());
                    // A weed is added only to an empty tile, so a WeedAdd that answers an ask
                    // after the weed already came back does nothing.
                    if (data.Weeds.Get(coord) == null)
                        data.Weeds.Add(new WeedModel(save), coord);
                    break;
                }
                case Op.WeedAsk:
                {
                    // The client misses a weed the host has: answer with a WeedAdd.
                    var weed = CoopState.IsHost ? data.Weeds.Get(coord) : null;
                    if (weed != null)
                    {
                        // Begin is called directly, bypassing ShouldRecord, because the answer
                        // must be queued even while the host is replaying the client's ask; it
                        // goes out with the next flush.
                        Begin(Op.WeedAdd, coord);
                        _opsW.Write(UnityEngine.JsonUtility.ToJson(weed.Save()));
                    }
                    break;
                }
                case Op.WeedRemove:
                {
                    var reason = (WeedRemoveReason)r.ReadByte();
                    var source = (WeedCutSource)r.ReadByte();
                    if (data.Weeds.Get(coord) != null)
                    {
                        data.Weeds.Remove(coord, reason, source, null, default(Vector2));
                        // The pre-increment caps this log at the first three partner removals on
                        // the host.
                        if (CoopState.IsHost && ++_weedRemoveLogs <= 3)
                            Plugin.Log.LogInfo($"[FarmSync] Erva removida pelo parceiro em {coord.x},{coord.y}.");
                    }
                    break;
                }
                case Op.CrustAdd:
                    // Crust and turret ops are idempotent: add only into an empty tile, remove
                    // only when something is there.
                    if (data.SoilCrustCollection.Get(coord) == null)
                        data.SoilCrustCollection.Add(new SoilTopModel(), coord);
                    break;
                case Op.CrustRemove:
                    if (data.SoilCrustCollection.Get(coord) != null)
                        data.SoilCrustCollection.Remove(coord, null);
                    break;
                case Op.TurretAdd:
                {
                    var save = UnityEngine.JsonUtility.FromJson<TurretModelSave>(r.ReadString());
                    if (data.Turrets.Get(coord) == null)
                        data.Turrets.Add(TurretModel.Load(save), coord, null);
                    break;
                }
                case Op.TurretRemove:
                    if (data.Turrets.Get(coord) != null)
                        data.Turrets.Remove(coord);
                    break;
                case Op.BedAdd:
                {
                    var save = UnityEngine.JsonUtility.FromJson<GardenBedModelSave>(r.ReadString());
                    if (data.GardenBeds.Get(coord) == null)
                        data.GardenBeds.Add(new GardenBedModel(save), coord, false);
                    break;
                }
            }
        }

        private void ApplyDigest(BinaryReader r)
        {
            // Digests are applied only on a client that follows the host in a ready farm scene.
            if (!CoopState.ClientFollower || !RunSync.ClientSceneReady || RunSync.CurrentSceneKind() != SceneKind.Farm) return;
            var controller = Crops;
            var grid = CoopState.Data?.CropSystemData?.Crops;
            if (controller == null || grid == null) return;

            float now = UnityEngine.Time.unscaledTime;
            int count = r.ReadUInt16();
            // Every received coordinate, grace-shielded ones included, goes into this set so the
            // removal pass below never deletes a crop the host has.
            var seen = new HashSet<Int2>();
            using (CoopState.RemoteFarm())
            {
                for (int i = 0; i < count; i++)
                {
                    var coord = PacketIO.ReadInt2(r);
                    int defId = r.ReadInt32();
                    bool isLarge = r.ReadBoolean();
                    float age = r.ReadSingle();
                    float ageWithoutWater = r.ReadSingle();
                    int fertilizer = r.ReadInt16();
                    int quality = r.ReadByte();
                    int fruits = r.ReadByte();
                    float health = r.ReadSingle();
                    bool onFire = r.ReadBoolean();
                    bool waterNeeded = r.ReadBoolean();
                    seen.Add(coord);

                    // Fields are read before the grace check so that skipping a shielded crop does
                    // not desynchronise the stream.
                    if (_localTouched.TryGetValue(coord, out var until) && now < until) continue;
                    try
                    {
                        var def = FindCropDef(defId);
                        var crop = controller.GetCrop(coord);
                        // A crop with the wrong definition or size is removed and rebuilt from the
                        // digest, and each step counts as one crop fix.
                        if (crop != null && (crop.GetDef() != def || crop.IsLarge != isLarge))
                        {
                            grid.Remove(crop, null);
                            crop = null;
                            CropFixes++;
                        }

                        if (crop == null)
                        {
                            // If the host's definition id cannot be resolved, the tile is left
                            // empty rather than guessed.
                            if (def == null) continue;
                            crop = controller.AddCrop(def, coord, isLarge, default(AddRemoveReason), null);
                            CropFixes++;
                            if (crop == null) continue;
                        }

                        // Age only moves forward and only past a 0.25 margin: host 10.0 against
                        // local 9.7 adds 0.3, while local 9.8 or any local age ahead of the host
                        // is kept.
                        if (age > crop.CurrentAge + 0.25f)
                            crop.AddToAge(age - crop.CurrentAge);
                        crop.AgeWithoutWater = ageWithoutWater;
                        if (crop.GetFertilizer() != fertilizer)
                            crop.SetFertilizer(fertilizer, default(CropHappinessSourceEnum), false);
                        // Quality is only raised, and only one level per digest, so a gap of two
                        // levels closes over two digests.
                        if (quality > crop.GetQualityLevel())
                            crop.UpgradeQualityLevel(true);
                        if (crop.FruitsCount != null && crop.FruitsCount.Get() != fruits)
                            crop.FruitsCount.Set(fruits);
                        // Health is overwritten only when it differs by more than 0.01, which
                        // ignores small float differences.
                        if (Mathf.Abs(crop.GetCurrentHealth() - health) > 0.01f)
                            crop.SetCurrentHealth(health);
                        if (crop.GetIsOnFire() != onFire)
                            crop.SetIsOnFire(onFire);
                        // Watering is only ever granted here; a crop the host still sees as
                        // thirsty is never marked unwatered again.
                        if (!waterNeeded && crop.IsWaterNeeded())
                            crop.SetToHasBeenWatered(default(CropModel.WaterSource), crop.GetWorldPosition(), null);
                    }
                    catch (Exception ex)
                    {
                        Plugin.LogOnce("farm-digest", $"[FarmSync] Falha corrigindo planta {coord.x},{coord.y}: {ex.Message}");
                    }
                }

                // Any local crop the host did not list is removed unless its tile is still in its
                // grace period; the list is copied first because removal changes the grid.
                foreach (var m in grid.GetAll().ToArray())
                {
                    if (seen.Contains(m.Coord)) continue;
                    if (_localTouched.TryGetValue(m.Coord, out var until) && now < until) continue;
                    grid.Remove(m, null);
                    CropFixes++;
                }
            }
        }

        private void ApplyGridDigest(BinaryReader r)
        {
            if (!CoopState.ClientFollower || !RunSync.ClientSceneReady || RunSync.CurrentSceneKind() != SceneKind.Farm) return;
            var controller = Crops;
            var soil = CoopState.Data?.CropSystemData?.Soil;
            var crust = CoopState.Data?.SoilCrustCollection;
            if (controller == null || soil == null || crust == null) return;

            float now = UnityEngine.Time.unscaledTime;
            // A tile counts as touched only until its grace time passes; expired entries stay in
            // the map until the scene resets but no longer shield anything.
            bool Touched(Int2 coord) => _localTouched.TryGetValue(coord, out var until) && now < until;

            int soilCount = r.ReadUInt16();
            // The whole packet is read up front, before any change, so a correction that throws
            // cannot leave the reader halfway through the digest.
            var soilCells = new Dictionary<Int2, byte>(soilCount);
            for (int s = 0; s < soilCount; s++)
            {
                var coord = PacketIO.ReadInt2(r);
                soilCells[coord] = r.ReadByte();
            }

            int width = r.ReadInt16();
            int height = r.ReadInt16();
            var bits = r.ReadBytes((width * height + 7) / 8);
            int weedCount = r.ReadUInt16();
            var weedCells = new HashSet<Int2>();
            for (int v = 0; v < weedCount; v++)
                weedCells.Add(PacketIO.ReadInt2(r));

            int soilFixes = 0, crustFixes = 0, weedFixes = 0;
            using (CoopState.RemoteFarm())
            using (CoopState.HostSoil())
            {
                foreach (var cell in soilCells)
                {
                    if (Touched(cell.Key)) continue;
                    int usedTimes = cell.Value & 127;
                    // Reverses the sender's packing: 133 gives usage 133 & 127 = 5 and moisture
                    // true.
                    bool moist = (cell.Value & 128) != 0;
                    var field = soil.Get(cell.Key);
                    if (field == null)
                    {
                        controller.AddSoil(cell.Key, moist, usedTimes, null);
                        soilFixes++;
                    }
                    else
                    {
                        if (field.UsedTimes != usedTimes)
                        {
                            field.SetUsedTimes(usedTimes, null);
                            soilFixes++;
                        }
                        // A moisture correction is applied but is not counted as a soil fix.
                        if (field.IsMoist() != moist)
                            field.SetMoistStatus(moist);
                    }
                }

                foreach (var field in soil.GetAll().ToArray())
                {
                    // Soil fields the host no longer has are removed unless the client changed
                    // them within the grace period.
                    if (!soilCells.ContainsKey(field.Coord) && !Touched(field.Coord))
                    {
                        soil.Remove(field, null);
                        soilFixes++;
                    }
                }

                var csize = crust.Size;
                // The crust bitmap is applied only when both grids have the same size, since the
                // bit index depends on the height.
                if (csize.x == width && csize.y == height)
                {
                    for (int x = 0; x < width; x++)
                        for (int y = 0; y < height; y++)
                        {
                            int i = x * height + y;
                            bool hasCrust = (bits[i >> 3] & (1 << (i & 7))) != 0;
                            var cell = new Int2(x, y);
                            // A cell is changed only when its crust presence differs from the host
                            // bit and the client did not touch it recently.
                            if (hasCrust != (crust.GetNoRangeCheck(cell) != null) && !Touched(cell))
                            {
                                if (hasCrust)
                                    crust.Add(new SoilTopModel(), cell);
                                else
                                    crust.Remove(cell, null);
                                crustFixes++;
                            }
                        }
                }

                var weeds = CoopState.Data?.Weeds;
                if (weeds != null)
                {
                    foreach (var weed in weeds.GetAll().ToArray())
                    {
                        if (!weedCells.Contains(weed.Coord) && !Touched(weed.Coord))
                        {
                            // Extra weeds are removed with one fixed reason value and the default
                            // cut source.
                            weeds.Remove(weed, (WeedRemoveReason)1, default(WeedCutSource), null, default(Vector2));
                            weedFixes++;
                        }
                    }

                    // Missing weeds are asked from the host, which answers with their full state.
                    foreach (var cell in weedCells)
                    {
                        if (weeds.Get(cell) == null && !Touched(cell))
                        {
                            // Missing weeds are only queued here. Each is counted as a fix now,
                            // although the weed appears only after the host answers with a
                            // WeedAdd.
                            _asks.Add(cell);
                            weedFixes++;
                        }
                    }
                }
            }

            if (_asks.Count > 0)
            {
                foreach (var cell in _asks)
                {
                    // Asks are written without Begin, so requesting a weed does not start a grace
                    // period on that tile; they are flushed at once instead of waiting for
                    // LateTick.
                    _opsW.Write((byte)Op.WeedAsk);
                    PacketIO.WriteInt2(_opsW, cell);
                    _opsCount++;
                }
                _asks.Clear();
                Flush();
            }

            // Counters and the summary log are updated only when the digest changed something.
            if (soilFixes + crustFixes + weedFixes == 0) return;
            GridFixes += soilFixes + crustFixes + weedFixes;
            SoilFixes += soilFixes;
            CrustFixes += crustFixes;
            WeedFixes += weedFixes;
            Plugin.Log.LogInfo($"[FarmSync] Resumo do host corrigiu {soilFixes} terra(s) arada(s), {crustFixes} crosta(s) e {weedFixes} erva(s).");
        }

        // ---- crop definitions ----

        private static void BuildDefCache()
        {
            // The cache is built once; FindCropDef forces a rebuild by clearing the name map,
            // which also replaces the id map.
            if (_cropDefsByName != null) return;
            _cropDefsByName = new Dictionary<string, CropDef>(StringComparer.OrdinalIgnoreCase);
            _cropDefsById = new Dictionary<int, CropDef>();
            IEnumerable<CropDef> defs = null;
            try
            {
                defs = SoDb2Utils.GetAllByType<CropDef>();
            }
            catch (Exception)
            {
                // Falls back to the loaded assets below.
            }

            // Falls back to the loaded CropDef assets when the database lookup throws or returns
            // null.
            foreach (var def in defs ?? UnityEngine.Resources.FindObjectsOfTypeAll<CropDef>())
            {
                if (def == null) continue;
                _cropDefsByName[def.name] = def;
                _cropDefsById[((SoDb2Item)def).GetId()] = def;
            }
        }

        internal static CropDef FindCropDef(string name)
        {
            BuildDefCache();
            // An empty name never triggers a rebuild and resolves to no definition.
            if (string.IsNullOrEmpty(name)) return null;
            if (_cropDefsByName.TryGetValue(name, out var def)) return def;
            // On a miss the cache is rebuilt once, to pick up definitions loaded since it was
            // first built; a second miss returns null.
            _cropDefsByName = null;
            BuildDefCache();
            _cropDefsByName.TryGetValue(name, out def);
            return def;
        }

        internal static CropDef FindCropDef(int id)
        {
            BuildDefCache();
            if (_cropDefsById.TryGetValue(id, out var def)) return def;
            // On a cache miss the id goes straight to the database lookup, and the result is not
            // cached.
            return SoDb2Utils.GetItem<CropDef>(id);
        }

        /// <summary>
        /// These byte values are the wire format both peers must share. Changing a number makes
        /// older peers misread every op that follows it, because payload lengths depend on the op.
        /// </summary>
        internal enum Op : byte
        {
            CropAdd = 1,
            CropRemove = 2,
            Harvest = 3,
            FruitsReset = 4,
            SoilAdd = 5,
            SoilRemove = 6,
            SoilMoist = 7,
            Water = 8,
            Fert = 9,
            WeedAdd = 10,
            WeedRemove = 11,
            CrustAdd = 12,
            CrustRemove = 13,
            TurretAdd = 14,
            TurretRemove = 15,
            BedAdd = 16,
            SoilUses = 17,
            WeedAsk = 18,
        }
    }
}
