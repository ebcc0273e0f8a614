/*
 * Keeps the farm map's objects and the shop shelves matching between host and guest over one peer
 * link. Local changes are found by comparing each model with a stored snapshot every scan, or
 * reported through the OnLocal hooks, and are written as ops into one buffer that Flush sends as a
 * single MapOps packet. HandlePacket reads the same ops back and applies them under the _applying
 * flag so that applied changes are not sent back again. The host also sends a full snapshot every
 * ten seconds for the guest to check against, and it grants the guest short locks on cells the
 * guest wants to interact with. Baseline must run before Tick sends anything.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Atomicrops.Core.InGameSelectable;
using Atomicrops.Core.SoDb2;
using AtomicropsOnline.Coop;
using AtomicropsOnline.Net;
using AtomicropsOnline.Ui;
using HarmonyLib;
using SharedLib;
using UnityEngine;

namespace AtomicropsOnline.Sync
{
    /// <summary>
    /// Sincroniza os objetos do mapa e as prateleiras das lojas entre host e convidado.
    /// </summary>
    internal class MapSync
    {
        /// <summary>
        /// Seconds of unscaled time between change scans. UpdateClientArea also uses it as its
        /// refresh period.
        /// </summary>
        private const float ScanInterval = 0.5f;
        /// <summary>
        /// The key in CoopState.Data.Mvgs under which the synced collection is looked up.
        /// </summary>
        private const MvgTypes Synced = default(MvgTypes);
        internal static MapSync Instance;
        /// <summary>
        /// Running totals of ops sent and applied. Applied also limits the info logs to the first
        /// five applies.
        /// </summary>
        internal int Sent;
        internal int Applied;
        internal int FullFixes => _fullFixes;

        // Conferência do mapa inteiro de vez em quando.
        private const float FullInterval = 10f;
        /// <summary>
        /// Host only: the cells the host keeps in view for the guest, refreshed by
        /// UpdateClientArea.
        /// </summary>
        private readonly HashSet<Int2> _clientArea = new HashSet<Int2>();
        /// <summary>
        /// Client only: when the guest last sent its own change for each cell key. ApplyFull
        /// ignores host snapshots for that cell for 3 s afterwards.
        /// </summary>
        private readonly Dictionary<long, float> _sentAt = new Dictionary<long, float>();
        /// <summary>
        /// Client only: the unscaled time until which the host's permission to interact with a cell
        /// is valid.
        /// </summary>
        private readonly Dictionary<long, float> _granted = new Dictionary<long, float>();
        /// <summary>
        /// Client only: asks still waiting for an answer, keyed by cell, holding the selectable to
        /// replay if permission is granted.
        /// </summary>
        private readonly Dictionary<long, InGameSelectable> _requests = new Dictionary<long, InGameSelectable>();
        /// <summary>
        /// Host only: the unscaled time until which a cell is locked because the guest was granted
        /// it.
        /// </summary>
        private readonly Dictionary<long, float> _clientLocks = new Dictionary<long, float>();
        /// <summary>
        /// Set only during the release loop in UpdateClientArea. While it is set, KeepForClient
        /// answers false.
        /// </summary>
        private static bool _releasing;
        private static int _areaLogs;
        private float _nextArea;
        private static int _answers;

        /// <summary>
        /// The host counts as in world while it replicates. The guest counts only when it follows
        /// the host and its scene is ready.
        /// </summary>
        private static bool InWorld =>
            CoopState.HostReplicating || CoopState.IsClient && CoopState.ClientFollower && RunSync.ClientSceneReady;
        /// <summary>
        /// Map ops need the farm scene as well. Shop ops only need InWorld.
        /// </summary>
        private static bool Active => InWorld && RunSync.CurrentSceneKind() == SceneKind.Farm;

        /// <summary>
        /// Returns the live collection, or null when there is no game data, no entry for the key,
        /// or a null wrapper.
        /// </summary>
        private static MvgCollection Live()
        {
            var all = CoopState.Data?.Mvgs;
            MvgWrapperModel wrapper;
            return all != null && all.TryGetValue(Synced, out wrapper) && wrapper != null ? wrapper.GetCollection() : null;
        }
        // É o mapa da cena que está rodando agora?
        internal static bool IsLive(MvgCollection c) => c != null && c == Live();

        /// <summary>
        /// Comparable snapshot of one model: its state, ten flag bits, Int1, and a hash of its two
        /// id lists.
        /// </summary>
        private struct Rec : IEquatable<Rec>
        {
            public byte State;
            public ushort Flags;
            public int Int1;
            public int Lists;
            public bool Equals(Rec o) => State == o.State && Flags == o.Flags && Int1 == o.Int1 && Lists == o.Lists;
        }

        /// <summary>
        /// Byte codes written at the start of each op. Every op then carries an Int2 coord, and
        /// shop ops put the slot in its x.
        /// </summary>
        private enum Op : byte
        {
            State = 1,
            Remove = 2,
            Add = 3,
            ShopSet = 4,
            ShopRemove = 5,
            Ask = 6,
            Answer = 7,
            Full = 8,
        }

        /// <summary>
        /// Packs the low 16 bits of each coordinate. For example, (3,5) gives (3&lt;&lt;16)|5 =
        /// 196613, and x = -1 fills the upper half with 0xFFFF.
        /// </summary>
        private static long Key(Int2 c) => ((long)(c.x & 0xFFFF) << 16) | (c.y & 0xFFFF);
        /// <summary>
        /// The last state this side either sent, received or accepted for each cell. A model is
        /// only sent when it differs from this entry.
        /// </summary>
        private readonly Dictionary<long, Rec> _known = new Dictionary<long, Rec>();
        private readonly NetSession _net;
        private bool _baselined;
        private float _nextScan;
        private bool _applying;
        /// <summary>
        /// Ops wait in this buffer, and _count tracks how many there are, until Flush prefixes the
        /// count and sends them.
        /// </summary>
        private readonly MemoryStream _ms = new MemoryStream();
        private readonly BinaryWriter _w;
        private int _count;
        /// <summary>
        /// Sets the static Instance that the static hooks use. Losing the peer wipes all sync
        /// state.
        /// </summary>
        public MapSync(NetSession net)
        {
            Instance = this;
            _net = net;
            _w = new BinaryWriter(_ms);
            _net.OnGamePacket += HandlePacket;
            _net.OnPeerLost += Clear;
        }
        /// <summary>
        /// Resets everything tied to one peer or scene, and drops any ops still buffered. Tick
        /// stays idle until the next Baseline.
        /// </summary>
        internal void Clear()
        {
            _known.Clear();
            _baselined = false;
            _view = null;
            _ms.SetLength(0);
            _count = 0;
            _clientArea.Clear();
            _granted.Clear();
            _requests.Clear();
            _clientLocks.Clear();
            _sentAt.Clear();
        }
        /// <summary>
        /// Records every current model as known without sending anything, so that existing objects
        /// are not treated as changes. Stays unbaselined if there is no live collection.
        /// </summary>
        internal void Baseline()
        {
            Clear();
            var coll = Live();
            if (coll == null) return;
            foreach (var m in coll.GetAllModels())
                if (m != null) _known[Key(m.Coord)] = Read(m);
            _baselined = true;
        }

        // O que no mapa ainda não avisou quando muda: diagnóstico.
        internal static string DescribeUnsent()
        {
            // Lists at most five models that are missing from _known or differ from it, which are
            // the changes Tick would act on next. Returns an empty string when there is no sync or
            // no collection.
            var sync = Instance;
            MvgCollection coll = Live();
            if (sync == null || coll == null) return "";
            var sb = new System.Text.StringBuilder();
            int n = 0;
            foreach (var m in coll.GetAllModels())
            {
                if (m == null) continue;
                var now = Read(m);
                Rec before;
                if (!sync._known.TryGetValue(Key(m.Coord), out before)) sb.Append($" {m.Def?.name}@{m.Coord.x},{m.Coord.y}(sem combinado)");
                else if (!before.Equals(now)) sb.Append($" {m.Def?.name}@{m.Coord.x},{m.Coord.y}(estado {before.State}->{now.State}, marcas {before.Flags}->{now.Flags}, int1 {before.Int1}->{now.Int1}, listas {(before.Lists == now.Lists ? "=" : "≠")})");
                else continue;
                if (++n >= 5) break;
            }
            return sb.ToString();
        }

        // Impressão digital do mapa inteiro: se ela bate nos dois lados o mapa é igual.
        internal static void Fingerprint(out int count, out int hash)
        {
            // Both outputs stay 0 when there is no live collection.
            count = 0;
            hash = 0;
            var coll = Live();
            if (coll == null) return;
            foreach (var m in coll.GetAllModels())
            {
                if (m == null) continue;
                var r = Read(m);
                count++;
                // The terms are summed, so the result does not depend on enumeration order.
                // Overflow wraps under unchecked.
                hash += unchecked(((m.Coord.x * 73856093) ^ (m.Coord.y * 19349663)) * 31 + r.State * 7 + r.Flags * 131 + r.Int1 * 17 + r.Lists);
            }
        }

        /// <summary>
        /// Builds the Rec that every diff uses. Flags map Bool1..Bool4 to bits 1, 2, 4, 8 and the
        /// remaining booleans to 16 up to 512.
        /// </summary>
        private static Rec Read(MvgModel m)
        {
            int flags = (m.Bool1 ? 1 : 0) | (m.Bool2 ? 2 : 0) | (m.Bool3 ? 4 : 0) | (m.Bool4 ? 8 : 0)
                  | (m.MushActive ? 16 : 0) | (m.HasGoldenChestMap ? 32 : 0) | (m.HasRoseDrop ? 64 : 0)
                  | (m.DidCampClearSound ? 128 : 0) | (m.DidClearedTransition ? 256 : 0) | (m.DontReplaceSitch ? 512 : 0);
            // The list hash starts at 17 and folds each id as hash*31+id. A null or empty list
            // multiplies by 7 for upgrades and 11 for loot, so null and empty hash the same.
            // ListsHash must repeat this exactly.
            int hash = 17;
            if (m.UpgradeDefsCheckedOut != null && m.UpgradeDefsCheckedOut.Count > 0)
                foreach (var d in m.UpgradeDefsCheckedOut) hash = unchecked(hash * 31 + IdOf(d));
            else hash *= 7;
            if (m.LootDefs != null && m.LootDefs.Count > 0)
                foreach (var d in m.LootDefs) hash = unchecked(hash * 31 + (d != null ? d.GetId() : 0));
            else hash *= 11;
            return new Rec { State = (byte)m.GetState(), Flags = (ushort)flags, Int1 = m.Int1, Lists = hash };
        }
        /// <summary>
        /// Upgrade entries are identified by their SoDb2 item id. A null def or a missing item
        /// gives 0.
        /// </summary>
        private static int IdOf(Atomicrops.Core.Loot.ILootDef d) { var s = d?.GetThisSoDb2Item(); return s != null ? s.GetId() : 0; }
        /// <summary>
        /// Writes a short count and then int ids. A null list is written as count -1, which ReadIds
        /// turns back into null.
        /// </summary>
        private static void WriteIds<T>(BinaryWriter w, List<T> list, Func<T, int> id)
        {
            if (list == null) { w.Write((short)-1); return; }
            w.Write((short)list.Count);
            foreach (var d in list) w.Write(id(d));
        }
        /// <summary>
        /// Layout: op, coord, def id (0 when there is no Def), state byte, flags ushort, Int1,
        /// upgrade ids, loot ids. Lists is not sent, so the receiver rebuilds it from the ids.
        /// </summary>
        private void WriteState(MvgModel m, Rec rec, bool full = false)
        {
            _w.Write(full ? (byte)Op.Full : (byte)Op.State);
            PacketIO.WriteInt2(_w, m.Coord);
            _w.Write(m.Def != null ? m.Def.GetId() : 0);
            _w.Write(rec.State);
            _w.Write(rec.Flags);
            _w.Write(rec.Int1);
            WriteIds(_w, m.UpgradeDefsCheckedOut, IdOf);
            WriteIds(_w, m.LootDefs, d => d != null ? d.GetId() : 0);
            _count++;
        }
        public void Tick()
        {
            // Does nothing before Baseline, outside the farm, or before the next scan time.
            if (!_baselined || !Active || Time.unscaledTime < _nextScan) return;
            _nextScan = Time.unscaledTime + ScanInterval;
            var coll = Live();
            if (coll == null) return;
            UpdateClientArea(coll);
            foreach (var m in coll.GetAllModels())
            {
                if (m == null) continue;
                // The host commits a queued state change only when its own player or the partner
                // is within 40 world units. This lets changes queued near the guest happen on the
                // host too.
                if (CoopState.IsHost && m.GetQueuedStateChange() != default(MvgModel.States))
                {
                    var worldPos = Atomicrops.Core.GridCollectionUtils.GridCoordToWorldCoord(m.Coord,
                        default(Atomicrops.Core.GridCollectionUtils.Pivot));
                    bool near = false;
                    var hostPlayer = SingletonSceneScope<Atomicrops.Game.Player.PlayerComp>.I;
                    if (hostPlayer != null && (worldPos - (Vector2)hostPlayer.transform.position).sqrMagnitude < 40f * 40f) near = true;
                    if (!near && TryGetPartnerPos(out var partnerPos) && (worldPos - partnerPos).sqrMagnitude < 40f * 40f) near = true;
                    if (near)
                    {
                        m.CommitQueuedStateChange();
                        Plugin.Log.LogInfo($"[MapSync] {m.Def?.name} em {m.Coord.x},{m.Coord.y} teve estado confirmado ({m.GetState()}).");
                    }
                }
                long k = Key(m.Coord);
                var now = Read(m);
                Rec before;
                // _known is updated before the send checks. A change the guest does not send is
                // still absorbed and will not be sent later.
                bool had = _known.TryGetValue(k, out before);
                if (had && before.Equals(now)) continue;
                _known[k] = now;
                // A cell seen for the first time only gets a snapshot. Additions travel through
                // OnLocalAdd.
                if (!had) continue;
                // The guest sends only changes it can attribute to its own player. Everything else
                // is left to the host.
                if (CoopState.IsClient && !CausedByLocalPlayer(m)) continue;
                if (CoopState.IsClient) _sentAt[k] = Time.unscaledTime;
                WriteState(m, now);
            }
            // Foto inteira de tempos em tempos, só do host.
            if (CoopState.IsHost && Time.unscaledTime >= _nextFull)
            {
                _nextFull = Time.unscaledTime + FullInterval;
                foreach (var m in coll.GetAllModels())
                    if (m != null) WriteState(m, Read(m), full: true);
            }
            Flush();
        }
        private float _nextFull;
        private int _fullFixes;
        /// <summary>
        /// Client side of the full snapshot: it corrects a model only when the model differs from
        /// the host.
        /// </summary>
        private void ApplyFull(MvgCollection coll, Int2 coord, int defId, Rec rec,
            List<int> upgrades, List<int> loot)
        {
            var m = At(coll, coord, defId);
            if (m == null) return;
            long k = Key(coord);
            float sent;
            // The guest sent its own change for this cell less than 3 s ago, so a snapshot taken
            // before the host applied it must not undo it.
            if (_sentAt.TryGetValue(k, out sent) && Time.unscaledTime - sent < 3f) return;
            // Full ops do not carry Lists, so the hash is rebuilt from the received ids to compare
            // with Read.
            rec.Lists = ListsHash(upgrades, loot);
            var now = Read(m);
            if (now.Equals(rec))
            {
                _known[k] = now; // host e convidado já iguais
                return;
            }
            if (++_fullFixes <= 5)
                Plugin.Log.LogInfo($"[MapSync] Estado inteiro do host corrigiu {m.Def?.name} em {coord.x},{coord.y}: estado {now.State}->{rec.State}, marcas {now.Flags}->{rec.Flags}, int1 {now.Int1}->{rec.Int1}, listas {(now.Lists == rec.Lists ? "=" : "≠")}. Host: u=[{(upgrades == null ? "null" : string.Join(",", upgrades.ToArray()))}] ld=[{(loot == null ? "null" : string.Join(",", loot.ToArray()))}]; aqui: u=[{(m.UpgradeDefsCheckedOut == null ? "null" : string.Join(",", m.UpgradeDefsCheckedOut.ConvertAll(IdOf).ToArray()))}] ld=[{(m.LootDefs == null ? "null" : string.Join(",", m.LootDefs.ConvertAll(x => x != null ? x.GetId() : 0).ToArray()))}]");
            ApplyState(coll, coord, defId, rec, upgrades, loot);
        }
        /// <summary>
        /// Mirrors the list hash in Read, using the ids as received. With both lists null the
        /// result is 17*7*11 = 1309.
        /// </summary>
        private static int ListsHash(List<int> upgrades, List<int> loot)
        {
            int hash = 17;
            if (upgrades != null && upgrades.Count > 0) foreach (var id in upgrades) hash = unchecked(hash * 31 + id);
            else hash *= 7;
            if (loot != null && loot.Count > 0) foreach (var id in loot) hash = unchecked(hash * 31 + id);
            else hash *= 11;
            return hash;
        }
        /// <summary>
        /// Starts at -100 so that no action window is open at startup.
        /// </summary>
        private static float _lastPlayerAction = -100f;
        internal static void MarkPlayerAction() => _lastPlayerAction = Time.unscaledTime;
        /// <summary>
        /// Client-side test of whether a change is the guest's own. It returns true on any of
        /// these: a granted window for the cell; a reveal-by-proximity object or golden chest
        /// within its reveal distance plus 4; or an object within 14 units while a player action is
        /// recent (under 5 s) or running, or whose state is not Inactive, or that has any of
        /// Bool1..Bool4 set.
        /// </summary>
        private static bool CausedByLocalPlayer(MvgModel m)
        {
            if (m == null) return false;
            var player = SingletonSceneScope<Atomicrops.Game.Player.PlayerComp>.I;
            if (player == null) return false;
            var pos = Atomicrops.Core.GridCollectionUtils.GridCoordToWorldCoord(m.Coord,
                default(Atomicrops.Core.GridCollectionUtils.Pivot));
            long k = Key(m.Coord);
            float grantedUntil;
            if (Instance != null && Instance._granted.TryGetValue(k, out grantedUntil) && Time.unscaledTime < grantedUntil) return true;
            if (m.IsRevealByProximityToPlayer() || (m.Def != null && m.Def.IsGoldenChest))
            {
                float d = m.GetRevealByProximityDist() + 4f;
                if ((pos - (Vector2)player.transform.position).sqrMagnitude <= d * d) return true;
            }
            if ((pos - (Vector2)player.transform.position).sqrMagnitude <= 14 * 14)
            {
                if (Time.unscaledTime - _lastPlayerAction < 5f || CoopState.InLocalPlayerAction) return true;
                if (m.GetState() != MvgModel.States.Inactive || m.Bool1 || m.Bool2 || m.Bool3 || m.Bool4) return true;
            }
            return false;
        }
        internal void OnLocalRemove(MvgModel m)
        {
            // _applying stops removals made by ApplyRemove from being sent back to the partner.
            if (_applying || !_baselined || m == null) return;

            if (CoopState.IsClient && !CausedByLocalPlayer(m)) return;
            // Forgetting the cell keeps Tick from treating a later object there as a change of the
            // removed one.
            _known.Remove(Key(m.Coord));
            _w.Write((byte)Op.Remove);
            PacketIO.WriteInt2(_w, m.Coord);
            _w.Write(m.Def != null ? m.Def.GetId() : 0);
            _count++;
        }
        internal void OnLocalAdd(MvgModel m, ZonesEnum zone)
        {
            // Objeto que o próprio mundo acabou de criar: só o host envia.
            if (_applying || !_baselined || m == null) return;
            // The model is sent as its JSON save together with its zone. If saving throws, the
            // error is logged once and nothing is sent.
            if (!CoopState.IsHost) return;
            string json;
            try { json = JsonUtility.ToJson(m.Save()); }
            catch (Exception ex) { Plugin.LogOnce("map-add-save", "[MapSync] Objeto novo que não dá para enviar: " + ex.Message); return; }
            // Recorded as known so the next Tick does not treat it as changed.
            _known[Key(m.Coord)] = Read(m);
            _w.Write((byte)Op.Add);
            PacketIO.WriteInt2(_w, m.Coord);
            _w.Write((int)zone);
            _w.Write(json);
            _count++;
        }
        /// <summary>
        /// Sends anything the OnLocal hooks buffered since the last Tick.
        /// </summary>
        internal void LateTick() => Flush();

        internal static bool KeepForClient(Int2 coord) =>
            Instance != null && !_releasing && Instance._clientArea.Contains(coord);

        /// <summary>
        /// Reads the partner's position from the session's last remote state. Returns false and a
        /// zero position when there is none.
        /// </summary>
        internal static bool TryGetPartnerPos(out Vector2 pos)
        {
            pos = Vector2.zero;
            var net = Plugin.Session;
            if (net == null || !net.HasRemoteState) return false;
            pos = net.RemoteState.Position;
            return true;
        }

        // Área do convidado: as células com objetos do mapa em volta da posição dele.
        private void UpdateClientArea(MvgCollection coll)
        {
            // Host only, refreshed at the scan interval.
            if (!CoopState.IsHost || Time.unscaledTime < _nextArea) return;
            _nextArea = Time.unscaledTime + ScanInterval;
            var view = FindView(coll);
            var viewport = SingletonSceneScope<TileViewport>.I;
            if (view == null || viewport == null || !TryGetPartnerPos(out var pos)) return;

            var center = Atomicrops.Core.GridCollectionUtils.WorldPointToGridCoord(pos);
            // The guest window is the host camera's tile size plus 10 on each axis, centred on the
            // guest. For example, a size of (30,20) becomes (40,30), halves 20 and 15, giving
            // 41×31 cells scanned.
            var size = viewport.CalculateSizeBasedOnCamera() + new Int2(10, 10);
            int halfX = size.x / 2;
            int halfY = size.y / 2;
            var wanted = new HashSet<Int2>();
            for (int x = center.x - halfX; x <= center.x + halfX; x++)
                for (int y = center.y - halfY; y <= center.y + halfY; y++)
                {
                    var cell = new Int2(x, y);
                    if (coll.IsCoordInRange(cell) && coll.GetNoRangeCheck(cell) != null)
                        wanted.Add(cell);
                }
            try
            {
                int n = 0;
                foreach (var cell in wanted)
                    if (!_clientArea.Contains(cell)) { ViewSetInView(view, cell); n++; }
                if (n > 0 && ++_areaLogs <= 5)
                    Plugin.Log.LogInfo($"[MapSync] Área do convidado: {n} células de objetos do mapa ativas no host perto dele.");
                // A cell that left the area is released only if the host's own viewport does not
                // show it either.
                _releasing = true;
                foreach (var cell in _clientArea)
                    if (!wanted.Contains(cell) && !viewport.IsCoordVisible(cell)) ViewSetNotInView(view, cell);
            }
            catch (Exception ex) { Plugin.LogOnce("map-area", "[MapSync] Falha atualizando a área do convidado: " + ex.Message); }
            finally { _releasing = false; }
            // The area is replaced with the wanted set even if the view calls threw.
            _clientArea.Clear();
            _clientArea.UnionWith(wanted);
        }
        /// <summary>
        /// Commits a model's queued state change when the guest is close enough, using the rule the
        /// view item applies to the local player. A reveal-by-proximity model uses its reveal
        /// distance measured from a point 0.5 above the guest. Any other model must fall inside the
        /// camera rect, shrunk by the configured percent and centred on the guest.
        /// </summary>
        internal static void CommitNearClient(MvgViewItem item)
        {
            var m = item.GetModel();
            if (m == null || m.GetQueuedStateChange() == default(MvgModel.States)
                || !TryGetPartnerPos(out var partner)) return;
            var worldPos = Atomicrops.Core.GridCollectionUtils.GridCoordToWorldCoord(m.Coord,
                default(Atomicrops.Core.GridCollectionUtils.Pivot));
            bool near;
            if (m.IsRevealByProximityToPlayer())
            {
                near = Vector2.Distance(partner + new Vector2(0f, 0.5f), worldPos) < m.GetRevealByProximityDist();
            }
            else
            {
                var rect = Atomicrops.Core.CameraSystem.CameraHelper.GetViewportRect();
                float scale = 1f - SharedLib.SingletonScriptableObject<ConfigGame>.I
                    .MvgViewOnscreenStateChangeViewportConstrictPercent;
                // For example, a viewport of 20×12 with a constrict percent of 0.2 gives scale 0.8
                // and an inner rect of 16×9.6 around the guest.
                var inner = new Rect(partner - rect.size * scale / 2f, rect.size * scale);
                near = inner.Contains(worldPos);
            }
            if (!near) return;
            m.CommitQueuedStateChange();
            if (++_commits <= 5)
                Plugin.Log.LogInfo($"[MapSync] {m.Def?.name} em {m.Coord.x},{m.Coord.y} acordou com o convidado perto.");
        }
        private static int _commits;

        /// <summary>
        /// True while ApplyAnswer replays a granted interaction, so that OnInteract lets it
        /// through.
        /// </summary>
        private static bool _replaying;

        /// <summary>
        /// Returns whether the interaction may go ahead now. Anything outside the sync (no model, a
        /// different model at the cell, not in the farm) is allowed.
        /// </summary>
        internal bool OnInteract(InGameSelectable sel)
        {
            if (_replaying || sel == null || !Active || !_baselined) return true;
            var view = sel.GetComponentInParent<MvgViewItem>();
            var m = view != null ? view.GetModel() : null;
            var coll = Live();
            if (m == null || coll == null || At(coll, m.Coord, m.Def != null ? m.Def.GetId() : 0) != m) return true;
            long k = Key(m.Coord);
            float now = Time.unscaledTime;
            if (CoopState.IsHost)
            {
                // The host is refused while the guest holds the cell's lock, which ApplyAsk set
                // after granting.
                if (_clientLocks.TryGetValue(k, out var lockUntil) && now < lockUntil)
                {
                    InGameText.FloatUpFromPlayer(Loc.T("O parceiro está usando"), false, default(Vector2));
                    return false;
                }
                return true;
            }
            // On the guest, a grant that is still valid lets the interaction through. A pending
            // ask blocks a second ask for the same cell.
            if (_granted.TryGetValue(k, out var until) && now < until) return true;
            if (_requests.ContainsKey(k)) return false;
            _requests[k] = sel;
            var rec = Read(m);
            _w.Write((byte)Op.Ask);
            PacketIO.WriteInt2(_w, m.Coord);
            _w.Write(m.Def != null ? m.Def.GetId() : 0);
            // The guest sends its full view of the model, including Lists, so the host can check
            // that both sides agree before granting.
            _w.Write(rec.State); _w.Write(rec.Flags); _w.Write(rec.Int1); _w.Write(rec.Lists);
            _count++;
            // Sent at once rather than at the end of the tick, because the interaction stays
            // blocked until the answer arrives.
            Flush();
            return false;
        }
        private void ApplyAsk(MvgCollection coll, Int2 coord, int defId, Rec theirs)
        {
            // coll is null when the host is not in the farm. m is then null too, and the ask is
            // refused.
            var m = coll != null ? At(coll, coord, defId) : null;
            long k = Key(coord);
            float now = Time.unscaledTime;
            bool ok = m != null && Read(m).Equals(theirs);
            // A grant locks the cell on the host for 3 s. ApplyState releases the lock when the
            // guest's change arrives.
            if (ok) _clientLocks[k] = now + 3f;
            _w.Write((byte)Op.Answer);
            PacketIO.WriteInt2(_w, coord);
            _w.Write(ok);
            _count++;
            Flush();
            if (++_answers <= 5)
                Plugin.Log.LogInfo($"[MapSync] Convidado pediu para usar {m?.Def?.name} em {coord.x},{coord.y}: {(ok ? "liberado" : "negado")}.");
        }
        /// <summary>
        /// Ignores answers with no matching request. A refusal shows a message. A grant opens a 3 s
        /// window and replays the stored interaction while _replaying is set.
        /// </summary>
        private void ApplyAnswer(Int2 coord, bool granted)
        {
            long k = Key(coord);
            if (!_requests.TryGetValue(k, out var sel)) return;
            _requests.Remove(k);
            if (!granted)
            {
                InGameText.FloatUpFromPlayer(Loc.T("O parceiro foi mais rápido"), false, default(Vector2));
                return;
            }
            _granted[k] = Time.unscaledTime + 3f;
            if (sel == null || !sel.isActiveAndEnabled) return;
            _replaying = true;
            try { sel._Interacted(); } finally { _replaying = false; }
        }
        /// <summary>
        /// Identifies a shop to both peers: by the name of the GameData field that holds it, or as
        /// "E" plus the id of the eligible-shop entry it belongs to. The weapon shop and unknown
        /// shops give null and are not synced.
        /// </summary>
        private static string ShopKey(Atomicrops.Game.ShopSystem.ShopModel shop)
        {
            var d = CoopState.Data;
            if (d == null || shop == null) return null;
            if (d.WeaponShop == shop) return null;
            foreach (var f in ShopFields)
                if (f.GetValue(d) == shop) return f.Name;
            var map = d.EligibleShops?.GetAll();
            if (map != null)
                foreach (var kv in map)
                    if (kv.Value == shop && kv.Key != null) return "E" + kv.Key.GetId();
            return null;
        }
        /// <summary>
        /// The inverse of ShopKey. It returns null for an unknown key, a missing id, or a field
        /// whose value is not a ShopModel.
        /// </summary>
        private static Atomicrops.Game.ShopSystem.ShopModel ShopByKey(string key)
        {
            var d = CoopState.Data;
            if (d == null || string.IsNullOrEmpty(key)) return null;
            int id;
            if (key[0] == 'E' && int.TryParse(key.Substring(1), out id))
            {
                var map = d.EligibleShops?.GetAll();
                if (map != null)
                    foreach (var kv in map)
                        if (kv.Key != null && kv.Key.GetId() == id) return kv.Value;
                return null;
            }
            foreach (var f in ShopFields) if (f.Name == key) return f.GetValue(d) as Atomicrops.Game.ShopSystem.ShopModel;
            return null;
        }
        internal void OnLocalShopSet(Atomicrops.Game.ShopSystem.ShopModel shop, Atomicrops.Game.Loot.LootModel model, int slot)
        {
            // _applying keeps shop changes applied from the partner from being sent back.
            if (_applying || !InWorld) return;
            string key = ShopKey(shop);
            if (key == null) return;
            // An empty JSON string stands for a slot set to null. A save that throws drops the op.
            string json = "";
            if (model != null)
                try { json = JsonUtility.ToJson(model.Save()); }
                catch (Exception ex) { Plugin.LogOnce("shop-save", "[MapSync] Item de loja que não dá para enviar: " + ex.Message); return; }
            // The slot travels in the coord's x, with y = 0, so every op keeps the same header.
            _w.Write((byte)Op.ShopSet); PacketIO.WriteInt2(_w, new Int2(slot, 0));
            _w.Write(key);
            _w.Write(json);
            _count++;
        }
        internal void OnLocalShopRemove(Atomicrops.Game.ShopSystem.ShopModel shop, Atomicrops.Game.Loot.LootModel model)
        {
            if (_applying || !InWorld || shop?.LootForSale == null) return;
            // The slot is found by the item's index in LootForSale. An item not on the shelf is
            // not sent.
            int slot = Array.IndexOf(shop.LootForSale, model);
            string key = slot >= 0 ? ShopKey(shop) : null;
            if (key == null) return;
            _w.Write((byte)Op.ShopRemove);
            PacketIO.WriteInt2(_w, new Int2(slot, 0));
            _w.Write(key);
            _count++;
        }
        private void ApplyShop(Op op, int slot, string key, string json)
        {
            var shop = ShopByKey(key);
            // Ignores unknown shops and slots outside the shelf.
            if (shop?.LootForSale == null || slot < 0 || slot >= shop.LootForSale.Length) return;
            _applying = true;
            try
            {
                if (op == Op.ShopRemove)
                {
                    var cur = shop.LootForSale[slot];
                    // The item is removed by whatever object currently sits in the slot, not by
                    // the sender's object.
                    if (cur != null) shop.RemoveLoot(cur);
                }
                else
                {
                    var loot = string.IsNullOrEmpty(json)
                        ? null
                        : new Atomicrops.Game.Loot.LootModel(JsonUtility.FromJson<Atomicrops.Game.Loot.LootModelSave>(json));
                    shop.SetLoot(loot, slot);
                }
                Applied++;
                if (Applied <= 5) Plugin.Log.LogInfo($"[MapSync] Loja {key}, vaga {slot}: {(op == Op.ShopRemove ? "comprada" : "reposta")} pelo parceiro.");
            }
            finally { _applying = false; }
        }
        private void Flush()
        {
            // Outside the world the buffer is kept and sent on a later call.
            if (_count == 0 || !InWorld) return;
            MemoryStream ms;
            var w = PacketIO.Begin(PacketType.MapOps, out ms);
            // Packet body: op count as ushort, then the raw buffered ops. GetBuffer is cut to
            // Length because the buffer can be longer than the data.
            w.Write((ushort)_count);
            w.Write(_ms.GetBuffer(), 0, (int)_ms.Length);
            _net.SendToPeer(ms, true);
            Sent += _count;
            _ms.SetLength(0);
            _count = 0;
        }
        private void HandlePacket(PacketType type, BinaryReader r)
        {
            if (type != PacketType.MapOps) return;
            // Every payload is read in full even when it is not applied, so the next op starts at
            // the right byte.
            int n = r.ReadUInt16();
            // Map ops need a baseline and the farm. Shop ops are applied anywhere InWorld holds.
            bool farmReady = _baselined && Active;     // mundo normal, com a imagem pronta
            bool inWorld = InWorld;                    // mundo do jogo (inclui dungeon)
            var coll = farmReady ? Live() : null;
            for (int i = 0; i < n; i++)
            {
                var op = (Op)r.ReadByte();
                Int2 coord = PacketIO.ReadInt2(r);
                try
                {
                    switch (op)
                    {
                        case Op.State:
                        case Op.Full:
                        {
                            int def = r.ReadInt32();
                            Rec rec = new Rec { State = r.ReadByte(), Flags = r.ReadUInt16(), Int1 = r.ReadInt32() };
                            var upgrades = ReadIds(r);
                            var loot = ReadIds(r);
                            if (coll != null)
                            {
                                // Only a client acts on Full snapshots. On the host they are read
                                // and dropped.
                                if (op == Op.Full) { if (CoopState.IsClient) ApplyFull(coll, coord, def, rec, upgrades, loot); }
                                else ApplyState(coll, coord, def, rec, upgrades, loot);
                            }
                            break;
                        }
                        case Op.Remove:
                        {
                            int def = r.ReadInt32();
                            if (coll != null) ApplyRemove(coll, coord, def);
                            break;
                        }
                        case Op.Add:
                        {
                            var zone = (ZonesEnum)r.ReadInt32();
                            string json = r.ReadString();
                            if (coll != null) ApplyAdd(coll, coord, zone, json);
                            break;
                        }
                        case Op.ShopSet:
                        case Op.ShopRemove:
                        {
                            string key = r.ReadString();
                            string json = op == Op.ShopSet ? r.ReadString() : null;
                            if (inWorld) ApplyShop(op, coord.x, key, json);
                            break;
                        }
                        case Op.Ask:
                        {
                            int def = r.ReadInt32();
                            Rec rec = new Rec { State = r.ReadByte(), Flags = r.ReadUInt16(), Int1 = r.ReadInt32(), Lists = r.ReadInt32() };
                            // Without a live collection the host still answers, with a refusal.
                            if (CoopState.IsHost) ApplyAsk(coll, coord, def, rec);
                            break;
                        }
                        case Op.Answer:
                        {
                            bool granted = r.ReadBoolean();
                            if (CoopState.IsClient) ApplyAnswer(coord, granted);
                            break;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Logs once per op type and moves on to the next op.
                    Plugin.LogOnce("map-op-" + op, $"[MapSync] Falha aplicando {op} em {coord.x},{coord.y}: {ex.Message}");
                    if (ex is EndOfStreamException) break; // pacote acabou antes da hora, não dá pra confiar no resto
                }
            }
        }
        /// <summary>
        /// Reads what WriteIds wrote. A negative count means null.
        /// </summary>
        private static List<int> ReadIds(BinaryReader r)
        {
            int n = r.ReadInt16();
            if (n < 0) return null;
            var list = new List<int>(n);
            for (int i = 0; i < n; i++) list.Add(r.ReadInt32());
            return list;
        }

        /// <summary>
        /// Returns the model at the cell only if its own Coord is that cell and, when both sides
        /// know a def, the def ids match. Otherwise null, and the op is dropped.
        /// </summary>
        private static MvgModel At(MvgCollection coll, Int2 coord, int defId)
        {
            if (!coll.IsCoordInRange(coord)) return null;
            var m = coll.Get(coord);
            if (m == null || m.Coord != coord) return null;
            if (defId != 0 && m.Def != null && m.Def.GetId() != defId) return null;
            return m;
        }
        private void ApplyState(MvgCollection coll, Int2 coord, int defId, Rec rec,
            List<int> upgrades, List<int> loot)
        {
            var m = At(coll, coord, defId);
            if (m == null) return;
            long k = Key(coord);
            var before = Read(m);
            // An incoming change ends the guest's lock on the cell.
            _clientLocks.Remove(k);
            Rec mine;
            // On the host, a local change that Tick has not sent yet wins, and the partner's
            // change is dropped. The next Tick sends the host's version.
            if (CoopState.IsHost && _known.TryGetValue(k, out mine) && !mine.Equals(before)) return;
            _applying = true;
            try
            {
                int flags = rec.Flags;
                m.Bool1 = (flags & 1) != 0; m.Bool2 = (flags & 2) != 0; m.Bool3 = (flags & 4) != 0; m.Bool4 = (flags & 8) != 0;
                m.MushActive = (flags & 16) != 0; m.HasGoldenChestMap = (flags & 32) != 0; m.HasRoseDrop = (flags & 64) != 0;
                m.DidCampClearSound = (flags & 128) != 0; m.DidClearedTransition = (flags & 256) != 0; m.DontReplaceSitch = (flags & 512) != 0;
                m.Int1 = rec.Int1;
                // Received ids are resolved through SoDb2, and ids with no item are dropped. A
                // null list keeps the current list, or an empty one if the current list is null.
                m.UpgradeDefsCheckedOut = upgrades != null
                    ? upgrades.ConvertAll(id => Atomicrops.Core.SoDb2.SoDb2.GetItem(id) as Atomicrops.Core.Loot.ILootDef).FindAll(x => x != null)
                    : m.UpgradeDefsCheckedOut ?? new List<Atomicrops.Core.Loot.ILootDef>();
                m.LootDefs = loot != null
                    ? loot.ConvertAll(id => SoDb2Utils.GetItem<SoDb2Item>(id)).FindAll(x => x != null)
                    : m.LootDefs ?? new List<SoDb2Item>();
                var after = Read(m);
                bool lists = before.Flags != after.Flags || before.Int1 != after.Int1 || before.Lists != after.Lists;

                // State changes last and only when it differs, so the state change runs with
                // flags, Int1 and lists already set.
                if (before.State != rec.State) m.ChangeState((MvgModel.States)rec.State, false);
                // Storing the result as known keeps the next Tick from sending it back.
                _known[k] = Read(m);
                // The view item is rebuilt only when flags, Int1 or lists changed, since
                // ChangeState handles the state part.
                if (lists) RefreshView(coll, m);
                Applied++;
                if (Applied <= 5) Plugin.Log.LogInfo($"[MapSync] {m.Def?.name} em {coord.x},{coord.y} atualizado pelo parceiro (estado {(MvgModel.States)rec.State}).");
            }
            finally { _applying = false; }
        }
        private void ApplyRemove(MvgCollection coll, Int2 coord, int defId)
        {
            var m = At(coll, coord, defId);
            // The cell is forgotten even when there is no matching model.
            _known.Remove(Key(coord));
            if (m == null) return;
            _applying = true;
            try
            {
                coll.Remove(m);
                Applied++;
                if (Applied <= 5) Plugin.Log.LogInfo($"[MapSync] {m.Def?.name} em {coord.x},{coord.y} saiu do mapa pelo parceiro.");
            }
            finally { _applying = false; }
        }
        private void ApplyAdd(MvgCollection coll, Int2 coord, ZonesEnum zone, string json)
        {
            // Adds only into an empty cell within range. A loaded model with no Def is dropped.
            if (!coll.IsCoordInRange(coord) || coll.Get(coord) != null) return;
            var m = MvgModel.Load(JsonUtility.FromJson<MvgModelSave>(json));
            if (m.Def == null) return;
            _applying = true;
            try
            {
                coll.Add(m, coord, zone);
                _known[Key(coord)] = Read(m);
                Applied++;
            }
            finally { _applying = false; }
        }
        /// <summary>
        /// Delegates bound by name to private MvgView members. They are used to find a collection's
        /// view and to redraw it.
        /// </summary>
        private static readonly AccessTools.FieldRef<MvgView, MvgCollection> ViewCollectionRef =
            AccessTools.FieldRefAccess<MvgView, MvgCollection>("_collection");
        private static readonly Action<MvgView, Int2, MvgModel> ViewRemoved =
            AccessTools.MethodDelegate<Action<MvgView, Int2, MvgModel>>(AccessTools.Method(typeof(MvgView), "_onModelRemoved"));
        private static readonly Action<MvgView, Int2, MvgModel> ViewAdded =
            AccessTools.MethodDelegate<Action<MvgView, Int2, MvgModel>>(AccessTools.Method(typeof(MvgView), "_onModelAdded"));
        // Busca na cena a visão que desenha esta coleção.
        private MvgView _view;
        /// <summary>
        /// Keeps the found view and searches the scene again only when it is gone or draws another
        /// collection.
        /// </summary>
        private MvgView FindView(MvgCollection coll)
        {
            if (_view == null || ViewCollectionRef(_view) != coll)
            {
                _view = null;
                foreach (var v in UnityEngine.Object.FindObjectsOfType<MvgView>())
                    if (v != null && ViewCollectionRef(v) == coll) { _view = v; break; }
            }
            return _view;
        }
        /// <summary>
        /// Redraws one model by running the view's remove and add handlers in that order. Failures
        /// are logged once.
        /// </summary>
        private void RefreshView(MvgCollection coll, MvgModel m)
        {
            // O item ainda não apareceu na tela: não há o que redesenhar.
            if (m.IsQueuedToSpawn() || !m.IsVisible()) return;
            if (FindView(coll) == null) return;
            try
            {
                ViewRemoved(_view, m.Coord, m);
                ViewAdded(_view, m.Coord, m);
            }
            catch (Exception ex) { Plugin.LogOnce("map-refresh", "[MapSync] Falha redesenhando objeto: " + ex.Message); }
        }
        /// <summary>
        /// Private MvgView methods used by UpdateClientArea to keep or release cells for the guest.
        /// </summary>
        private static readonly Action<MvgView, Int2> ViewSetInView =
            AccessTools.MethodDelegate<Action<MvgView, Int2>>(AccessTools.Method(typeof(MvgView), "_setToInView"));
        private static readonly Action<MvgView, Int2> ViewSetNotInView =
            AccessTools.MethodDelegate<Action<MvgView, Int2>>(AccessTools.Method(typeof(MvgView), "_setToNotInView"));
        /// <summary>
        /// Every public GameData field typed ShopModel. These are the named shops that ShopKey and
        /// ShopByKey use.
        /// </summary>
        private static readonly System.Reflection.FieldInfo[] ShopFields =
            Array.FindAll(typeof(Atomicrops.Game.Data.GameData).GetFields(),
                f => f.FieldType == typeof(Atomicrops.Game.ShopSystem.ShopModel));
    }
}
