/*
 * Mirrors boss fights from the host to one guest over a single BossOps packet type, whose first
 * byte picks the operation. On the host, the start hooks record each boss in `_bosses` under an id
 * handed out here. Tick announces any boss not yet sent once replication is live. Then, every 0.1
 * s of unscaled time, it drops dead or inactive bodies (sending despawns), sends one batched state
 * packet and the bar fill. On the guest, HandlePacket reads each op's fields in a fixed order and
 * hands them to Apply methods, which spawn, move, kill or despawn BossPuppet components kept in
 * `_puppets` under the host's ids. Damage flows the other way, from SendDamage on the guest to
 * HandleRemoteDamage on the host, and the static flags ApplyingHost and AllowKill mark the spans
 * in which guest code acts on the host's word.
 */
using System;
using System.Collections.Generic;
using System.IO;
using AtomicropsOnline.Coop;
using AtomicropsOnline.Net;
using Atomicrops.Core.Agent2;
using Atomicrops.Core.DamageSystem;
using Atomicrops.Game.EnemySystem;
using Atomicrops.Game.Player;
using Atomicrops.Global;
using BehaviorDesigner.Runtime;
using HarmonyLib;
using UnityEngine;

namespace AtomicropsOnline.Sync
{
    // Syncs the host's bosses to the guest.
    //
    // Host: every boss that starts (and a phase 2 that replaces phase 1) is announced to the guest,
    // late if the guest wasn't replicating yet. While the fight is up the host sends the bosses'
    // positions, health and facing, the arena walls, the boss bar's fill, the deaths and despawns.
    //
    // Guest: a puppet of each announced boss is spawned from its BossDef (a station fight also puts
    // the guest beside the host's spawn point and raises the walls); states move the puppets, the
    // host's word kills them, and the guest's own copies of the fight's secondary objects are hidden.
    //
    // The guest may fight for real: damage to a puppet is sent to the host, who lands it on his own
    // boss with Enemy.DoDamage.
    internal class BossSync
    {
        /// <summary>
        /// Seconds of unscaled time between state batches in Tick, so at most ten OpState packets
        /// go out each second.
        /// </summary>
        private const float StateInterval = 0.1f;

        /// <summary>
        /// The op byte follows the packet header in every BossOps packet. HandlePacket switches on
        /// it, and each op's writer and reader must keep the same field order or every later field
        /// is misread. Values not listed here match no case and are ignored.
        /// </summary>
        private const byte OpStart = 1;
        private const byte OpChild = 2;
        private const byte OpState = 3;
        private const byte OpWalls = 4;
        private const byte OpBossKilled = 5;
        private const byte OpKill = 6;
        private const byte OpDespawn = 7;
        private const byte OpDamage = 8;
        private const byte OpBar = 9;

        /// <summary>
        /// Bits of the OpStart flags byte. StartFull is stored on the HostBoss at start; StartLate
        /// is OR-ed in only when Announce is called with late set. A station fight announced late
        /// therefore carries 3.
        /// </summary>
        private const byte StartFull = 1;
        private const byte StartLate = 2;

        /// <summary>
        /// Set by the constructor, so it refers to the most recently constructed BossSync.
        /// </summary>
        internal static BossSync Instance;

        // The fight's bullets and secondary hazards. Only loaded while fighting, so resolving by
        // name is enough.
        private static readonly string[] SecondaryTypeNames =
        {
            "FallBossTire", "SmogCloudBullet", "Sunbeam", "FlowBunnyAgent", "FlowBunnyHole",
            "MushBossMush", "MushBossSporeMovement", "MushBossReproSpore", "MushBossBullet",
            "WormBossSegment", "VegBalrogHand", "VegBalObst", "InGameDangerRect",
            "DeervilIntroArch",
        };
        // Components whose _patterns list holds the points the bullets sit on.
        private static readonly string[] BulletPatternTypeNames =
        {
            "AlienBossBulletRingPattern", "SpiderBossBulletPattern",
        };

        // BossesManager's and the boss bar's private fields.
        private static readonly AccessTools.FieldRef<BossesManager, BossDef> StartedDefRef =
            AccessTools.FieldRefAccess<BossesManager, BossDef>("_startedBossDef");
        /// <summary>
        /// Written only on the guest, in ApplyStart for a station fight, together with the started
        /// def. The guest's BossesManager then holds the host's def and a running flag without
        /// starting a fight of its own.
        /// </summary>
        private static readonly AccessTools.FieldRef<BossesManager, bool> BossRunningRef =
            AccessTools.FieldRefAccess<BossesManager, bool>("_isBossRunning");
        /// <summary>
        /// Read to learn which Enemy the shared bar is bound to. EnsureHealthBar then leaves a bar
        /// bound to another enemy alone, and HideBarFor hides the bar only for its own enemy.
        /// </summary>
        private static readonly AccessTools.FieldRef<UiHudBossHealthBar, Enemy> BarEnemyRef =
            AccessTools.FieldRefAccess<UiHudBossHealthBar, Enemy>("_enemyComp");
        // Enemy's own health scaling, so the puppet's max health can be matched to the host's.
        private static readonly AccessTools.FieldRef<Enemy, bool> ScaledRef =
            AccessTools.FieldRefAccess<Enemy, bool>("_doScaledHealthUntilDisabled");
        /// <summary>
        /// Read together with ScaledRef in MatchMaxHealth, so an existing scale factor is folded
        /// into the new one rather than replaced.
        /// </summary>
        private static readonly AccessTools.FieldRef<Enemy, float> ScaledMultRef =
            AccessTools.FieldRefAccess<Enemy, float>("_healthScaledMult");

        // set while the guest applies what the host sent
        internal static bool ApplyingHost;
        // set while a puppet is killed on the host's word
        internal static bool AllowKill;

        /// <summary>
        /// Counters that are only incremented in this class: one per state batch sent, one per
        /// OpDamage the guest sends, and one per hit the host lands.
        /// </summary>
        internal int StatesSent;
        internal int DamageSent;
        internal int DamageApplied;

        // the host's boss bar fill, as last received
        internal static float HostBar = -1f;
        /// <summary>
        /// Starts far in the past, so HasHostBar stays false until the first OpBar arrives. HostBar
        /// starts at -1 for the same reason.
        /// </summary>
        internal static float HostBarTime = -100f;

        private readonly NetSession _net;
        /// <summary>
        /// Unscaled time at which Tick may send the next state batch.
        /// </summary>
        private float _nextState;

        /// <summary>
        /// The host's bosses in the order they started. Ids come from `_nextId`, which starts at 1
        /// and is never reset in this class, so 0 stays free to mean "no parent".
        /// </summary>
        private readonly List<HostBoss> _bosses = new List<HostBoss>();
        private int _nextId = 1;

        // ---- host: the bosses being fought ----
        private class HostBoss
        {
            public int Id;
            public UnityEngine.GameObject Go;
            public Enemy Enemy;
            public AgentDirection Dir; // the boss's facing, the way its sprites mirror
            public string DefName;
            public byte Season;
            /// <summary>
            /// StartFull or 0; the late bit is added only on the wire.
            /// </summary>
            public byte Flags;
            public int ParentId;       // 0 head; else the head's id (phase 2)
            public Vector3 PlayerPos;  // where the player is placed for the fight
            /// <summary>
            /// True once an OpStart or OpChild has gone out. State, kill and despawn packets are
            /// sent only for announced bosses.
            /// </summary>
            public bool Announced;
        }
        /// <summary>
        /// The guest's puppets under the host's boss ids. Entries leave on kill, despawn or scene
        /// close, or when the puppet reports itself gone.
        /// </summary>
        private readonly Dictionary<int, BossPuppet> _puppets = new Dictionary<int, BossPuppet>();
        /// <summary>
        /// While false, the next live Tick runs the catch-up that announces pending bosses and
        /// resends the walls.
        /// </summary>
        bool _wasReplicating;
        /// <summary>
        /// The last wall state the host set, resent during that catch-up.
        /// </summary>
        bool _wallsOn;

        /// <summary>
        /// Both session events are subscribed here, and nothing in this class unsubscribes them.
        /// </summary>
        public BossSync(NetSession net)
        {
            Instance = this;
            _net = net;
            _net.OnGamePacket += HandlePacket;
            _net.OnPeerLost += OnPeerLost;
        }

        void OnPeerLost()
        {
            // the next peer's boss starts have to go out from scratch
            foreach (var b in _bosses) b.Announced = false;
            // This sends the next live Tick through the catch-up, so every boss goes out again
            // with StartLate.
            _wasReplicating = false;
        }

        /// <summary>
        /// Drops the host and guest bookkeeping without sending anything or touching any game
        /// object.
        /// </summary>
        internal void OnSceneClosing()
        {
            _bosses.Clear();
            _puppets.Clear();
            _wallsOn = false;
            _wasReplicating = false;
        }

        /// <summary>
        /// True on the host except while it applies something received from the peer, so events
        /// raised during that span are not sent back out.
        /// </summary>
        static bool HostSends
        {
            get { return CoopState.IsHost && !CoopState.IsApplyingRemote; }
        }

        // The host's boss objects and, while any of them is up, the fight's secondary objects.
        internal static IEnumerable<UnityEngine.GameObject> HostMirrorObjects()
        {
            BossesManager bm = SharedLib.SingletonSceneScope<BossesManager>.I;
            if (bm == null) yield break;
            // MainBossObj may also sit in BossGameObject; the set keeps it from being yielded
            // twice.
            var seen = new HashSet<UnityEngine.GameObject>();
            if (bm.MainBossObj != null && seen.Add(bm.MainBossObj)) yield return bm.MainBossObj;
            if (bm.BossGameObject != null)
                foreach (var b in bm.BossGameObject)
                    if (b != null && seen.Add(b)) yield return b;
            // Secondary objects are added only when the manager gave at least one boss object.
            // With none, the lazy scan below is never even started.
            if (seen.Count == 0) yield break;
            foreach (var o in BossSecondaryObjects())
                if (o != null && seen.Add(o)) yield return o;
        }

        // Type names to resolved classes; only component types are kept.
        private static List<System.Type> ResolveTypes(string[] names)
        {
            var list = new List<System.Type>();
            foreach (var full in names)
            {
                var t = AccessTools.TypeByName(full);
                // Names that don't resolve, or resolve to a type that isn't a Component, are
                // dropped silently; a missing type just shortens the list.
                if (t != null && typeof(Component).IsAssignableFrom(t)) list.Add(t);
            }
            return list;
        }

        /// <summary>
        /// False when the scene has no BossesManager, as well as when it reports no live boss.
        /// </summary>
        static bool IsBossAliveSafe()
        {
            var bm = SharedLib.SingletonSceneScope<BossesManager>.I;
            return bm != null && bm.IsBossAlive();
        }

        /// <summary>
        /// Resolved lazily, by whichever of BossSecondaryObjects or HideLocalSecondary runs first.
        /// A list that resolved empty is kept and never retried.
        /// </summary>
        static List<System.Type> _secondaryTypes, _patternTypes;
        /// <summary>
        /// Separate timers, so the host's scan and the guest's hiding each run on their own 2 s
        /// schedule.
        /// </summary>
        static float _nextSecondaryScan;
        static float _nextLocalHide;
        /// <summary>
        /// Filled together: the list feeds HostMirrorObjects, and the id set answers
        /// IsSecondaryObject and IsSecondaryMirror.
        /// </summary>
        static readonly List<UnityEngine.GameObject> SecondaryCache = new List<UnityEngine.GameObject>();
        static readonly HashSet<int> SecondaryIds = new HashSet<int>();

        // The fight's secondary objects, found by type, plus the objects the bullet patterns'
        // points sit on. Rescanned every 2 s while a boss is alive, cleared when none is.
        static IEnumerable<UnityEngine.GameObject> BossSecondaryObjects()
        {
            if (!IsBossAliveSafe())
            {
                // With no boss alive, both caches are emptied on every call, so the final loop
                // yields nothing.
                SecondaryCache.Clear(); SecondaryIds.Clear();
            }
            else if (UnityEngine.Time.unscaledTime >= _nextSecondaryScan)
            {
                // The next scan time is set before scanning, so a scan that throws still waits 2 s
                // before the next try.
                _nextSecondaryScan = UnityEngine.Time.unscaledTime + 2f;
                SecondaryCache.Clear(); SecondaryIds.Clear();
                try
                {
                    if (_secondaryTypes == null)
                    {
                        _secondaryTypes = ResolveTypes(SecondaryTypeNames);
                        _patternTypes = ResolveTypes(BulletPatternTypeNames);
                    }
                    foreach (var t in _secondaryTypes)
                        foreach (var o in UnityEngine.Object.FindObjectsOfType(t))
                        {
                            var c = o as Component;
                            // A GameObject holding two of the listed types is added to the list
                            // twice. HostMirrorObjects drops the repeat through its seen set.
                            if (c != null) { SecondaryCache.Add(c.gameObject); SecondaryIds.Add(c.gameObject.GetInstanceID()); }
                        }
                    // the objects on the patterns' points
                    foreach (var t in _patternTypes)
                        foreach (var root in UnityEngine.Object.FindObjectsOfType(t))
                        {
                            // The pattern's fields are read by name through Traverse reflection. A
                            // root without an enumerable `_patterns` field is skipped.
                            var list = Traverse.Create(root).Field("_patterns").GetValue() as System.Collections.IEnumerable;
                            if (list == null) continue;
                            foreach (var pattern in list)
                            {
                                // Each pattern's `_pnts` is read the same way; a null pattern or a
                                // missing list skips that pattern.
                                var pnts = pattern != null
                                    ? Traverse.Create(pattern).Field("_pnts").GetValue() as System.Collections.IEnumerable
                                    : null;
                                if (pnts == null) continue;
                                foreach (var pnt in pnts)
                                {
                                    // Each point's `Trans` field gives the transform whose
                                    // GameObject is recorded.
                                    var tr = pnt != null
                                        ? Traverse.Create(pnt).Field("Trans").GetValue() as UnityEngine.Transform
                                        : null;
                                    if (tr != null) { SecondaryCache.Add(tr.gameObject); SecondaryIds.Add(tr.gameObject.GetInstanceID()); }
                                }
                            }
                        }
                }
                catch (Exception e)
                {
                    // An exception ends this round's scan but keeps whatever was added before it
                    // was thrown.
                    Plugin.LogOnce("boss-secondary", "[Boss] Falha listando os objetos secundários da luta: " + e.Message);
                }
            }
            foreach (var o in SecondaryCache) yield return o;
        }

        // Whether the object was found by the last secondary scan — false while no boss is up.
        internal static bool IsSecondaryObject(UnityEngine.GameObject go)
        {
            // The empty-set check comes first, so the manager isn't looked up when nothing was
            // scanned.
            if (go == null || SecondaryIds.Count == 0 || !IsBossAliveSafe()) return false;
            return SecondaryIds.Contains(go.GetInstanceID());
        }

        // A scanned secondary object that isn't one of the manager's boss objects.
        internal static bool IsSecondaryMirror(UnityEngine.GameObject go)
        {
            // Unlike IsSecondaryObject, this doesn't check that a boss is alive and answers from
            // the last scan. With no manager or no BossGameObject list, any scanned object counts.
            if (go == null || !SecondaryIds.Contains(go.GetInstanceID())) return false;
            var bm = SharedLib.SingletonSceneScope<BossesManager>.I;
            return bm == null || bm.BossGameObject == null || !bm.BossGameObject.Contains(go);
        }

        // Guest: switches off the local copies of the fight's secondary objects, every 2 s while a
        // boss is alive.
        internal static void HideLocalSecondary()
        {
            if (!IsBossAliveSafe()) return;
            // Runs on `_nextLocalHide`, independently of the host-side scan timer.
            if (UnityEngine.Time.unscaledTime < _nextLocalHide) return;
            _nextLocalHide = UnityEngine.Time.unscaledTime + 2f;
            try
            {
                if (_secondaryTypes == null)
                {
                    _secondaryTypes = ResolveTypes(SecondaryTypeNames);
                    _patternTypes = ResolveTypes(BulletPatternTypeNames);
                }
                foreach (var t in _secondaryTypes)
                    foreach (var o in UnityEngine.Object.FindObjectsOfType(t))
                    {
                        var c = o as Component;
                        // Only the listed types are switched off; the bullet-pattern points
                        // gathered by the host scan are not touched here. The activeSelf check
                        // skips objects that are already off.
                        if (c != null && c.gameObject.activeSelf) c.gameObject.SetActive(false);
                    }
            }
            catch (Exception e)
            {
                Plugin.LogOnce("boss-secondary-hide", "[Boss] Falha escondendo os objetos locais da luta: " + e.Message);
            }
        }

        // ---------------- host ----------------

        // A host's boss fight is beginning. `def` is the BossDef, `season` the fight's season, `go`
        // the spawned boss, `full` whether it is the station fight. When the guest isn't
        // replicating yet the start goes out late, from Tick.
        internal void HostOnStart(BossDef def, Season season, UnityEngine.GameObject go, bool full)
        {
            // Only the host records bosses, and a missing def or object is ignored.
            if (!CoopState.IsHost || def == null || go == null) return;
            try
            {
                // The id is taken before anything else can throw, so a failed start may leave a
                // gap in the ids.
                var hostBoss = new HostBoss
                {
                    Id = _nextId++, Go = go, Enemy = go.GetComponent<Enemy>(),
                    Dir = go.GetComponentInChildren<AgentDirection>(),
                    DefName = def.name, Season = (byte)season,
                    Flags = (byte)(full ? StartFull : 0),
                };
                if (full)
                {
                    var bm = SharedLib.SingletonSceneScope<BossesManager>.I;
                    var pos = bm != null ? bm.GetPosition(season) : null;
                    // Falls back to the boss's own position when the manager or the season's
                    // player point is missing. For a simple fight PlayerPos stays Vector3.zero; it
                    // is still written in OpStart, but ApplyStart uses it only when StartFull is
                    // set.
                    hostBoss.PlayerPos = pos != null && pos.Player != null ? pos.Player.position : go.transform.position;
                }
                _bosses.Add(hostBoss);
                Plugin.Log.LogInfo("[Boss] Chefão começou no host: " + def.name + " (id " + hostBoss.Id
                    + ", " + (full ? "luta da estação" : "simples") + ").");
                // When the guest isn't replicating, Announced stays false and Tick's catch-up
                // later sends this boss with StartLate.
                if (CoopState.HostReplicating) Announce(hostBoss, false);
            }
            catch (Exception e) { Plugin.LogOnce("boss-start", "[Boss] Falha anunciando o chefão: " + e.Message); }
        }

        // A phase-2 boss right after phase 1 took the show.
        internal void HostOnPhase2(SummerBoss phase1)
        {
            if (!CoopState.IsHost) return;
            try
            {
                var bm = SharedLib.SingletonSceneScope<BossesManager>.I;
                var go = bm != null ? bm.GetMainBossObj() : null;
                // Skips when the manager's main boss is still phase 1 or is already tracked, so
                // repeated calls don't register it twice.
                if (go == null || go == phase1.gameObject || Find(go) != null) return;
                // With no recorded phase 1, ParentId stays 0 and DefName empty. Announce then
                // sends it as an OpStart with an empty def name, for which the guest's FindDef
                // returns null and ApplyStart only logs a warning.
                var parent = Find(phase1.gameObject);
                var hostBoss = new HostBoss
                {
                    Id = _nextId++, Go = go, Enemy = go.GetComponent<Enemy>(),
                    Dir = go.GetComponentInChildren<AgentDirection>(),
                    ParentId = parent != null ? parent.Id : 0,
                    DefName = parent != null ? parent.DefName : "",
                    Season = parent != null ? parent.Season : (byte)0,
                };
                _bosses.Add(hostBoss);
                Plugin.Log.LogInfo("[Boss] Fase 2 do chefão no host (id " + hostBoss.Id + ", pai " + hostBoss.ParentId + ").");
                // Sent now only if the parent is already known to the guest. Otherwise it waits
                // for Tick's catch-up, which sends roots first.
                if (CoopState.HostReplicating && (parent == null || parent.Announced)) Announce(hostBoss, false);
            }
            catch (Exception e) { Plugin.LogOnce("boss-phase2", "[Boss] Falha anunciando a fase 2: " + e.Message); }
        }

        HostBoss Find(UnityEngine.GameObject go)
        {
            // Linear searches over `_bosses` by object, by Enemy and by id; each returns the first
            // match or null.
            foreach (var b in _bosses) if (b.Go == go) return b;
            return null;
        }
        HostBoss Find(Enemy e)
        {
            foreach (var b in _bosses) if (b.Enemy == e) return b;
            return null;
        }
        HostBoss FindId(int id)
        {
            foreach (var b in _bosses) if (b.Id == id) return b;
            return null;
        }

        void Announce(HostBoss b, bool late)
        {
            // A boss whose object or Enemy is gone stays unannounced, so no state, kill or despawn
            // is ever sent for it.
            if (b.Go == null || b.Enemy == null) return;
            MemoryStream ms; BinaryWriter w;
            if (b.ParentId != 0)
            {
                // OpChild layout: id, parent id, position, health, max health, matching
                // HandlePacket's OpChild case.
                w = PacketIO.Begin(PacketType.BossOps, out ms);
                w.Write(OpChild);
                w.Write(b.Id); w.Write(b.ParentId);
                PacketIO.WriteVector3(w, b.Go.transform.position);
                w.Write(b.Enemy.GetHealth()); w.Write(b.Enemy.GetMaxHealth());
            }
            else
            {
                // OpStart layout: id, def name, season, flags, boss position, player position,
                // health, max health, matching HandlePacket's OpStart case.
                w = PacketIO.Begin(PacketType.BossOps, out ms);
                w.Write(OpStart);
                w.Write(b.Id);
                w.Write(b.DefName ?? "");
                w.Write(b.Season);
                w.Write((byte)(b.Flags | (late ? StartLate : 0)));
                PacketIO.WriteVector3(w, b.Go.transform.position);
                PacketIO.WriteVector3(w, b.PlayerPos);
                w.Write(b.Enemy.GetHealth()); w.Write(b.Enemy.GetMaxHealth());
            }
            // Every one-off op here is sent with the second argument true; the periodic state and
            // bar packets pass false.
            _net.SendToPeer(ms, true);
            b.Announced = true;
        }

        internal void HostOnWalls(bool on)
        {
            if (!HostSends) return;
            // Stored even when the guest isn't replicating, so Tick's catch-up can resend the
            // current wall state.
            _wallsOn = on;
            if (!CoopState.HostReplicating) return;
            MemoryStream ms; BinaryWriter w = PacketIO.Begin(PacketType.BossOps, out ms);
            w.Write(OpWalls); w.Write(on);
            _net.SendToPeer(ms, true);
        }

        internal void HostOnBossKilled()
        {
            // Not queued: if the guest isn't replicating at that moment, the event is not sent.
            if (!HostSends || !CoopState.HostReplicating) return;
            MemoryStream ms; BinaryWriter w = PacketIO.Begin(PacketType.BossOps, out ms);
            w.Write(OpBossKilled);
            _net.SendToPeer(ms, true);
            Plugin.Log.LogInfo("[Boss] Chefão derrotado no host.");
        }

        // A boss object died on the host's field: drop it and, if the guest knows it, tell her.
        internal void HostOnKilled(Enemy enemy, UnityEngine.Vector2 dir, float knockback)
        {
            if (!CoopState.IsHost) return;
            var hostBoss = Find(enemy);
            if (hostBoss == null) return;
            // Removed even when nothing is sent, so PruneHost will not later send an OpDespawn for
            // a body that died.
            _bosses.Remove(hostBoss);
            if (!hostBoss.Announced || !CoopState.HostReplicating) return;
            MemoryStream ms; BinaryWriter w = PacketIO.Begin(PacketType.BossOps, out ms);
            w.Write(OpKill);
            w.Write(hostBoss.Id);
            PacketIO.WriteVector2(w, dir);
            w.Write(knockback);
            _net.SendToPeer(ms, true);
            Plugin.Log.LogInfo("[Boss] Corpo " + hostBoss.Id + " do chefão morreu no host.");
        }

        public void Tick()
        {
            if (!CoopState.IsHost)
            {
                // A following guest hides its local fight objects only while FriendSync reports
                // the mirror active.
                if (CoopState.ClientFollower && FriendSync.BossMirrorActive)
                    HideLocalSecondary();
                // Any host-side list left on a non-host is cleared here.
                if (_bosses.Count > 0) _bosses.Clear();
                return;
            }
            if (_bosses.Count == 0) return;
            // Live only while replicating in a Farm scene. Anywhere else, bosses are pruned
            // without packets and the catch-up is re-armed.
            bool live = CoopState.HostReplicating && RunSync.CurrentSceneKind() == SceneKind.Farm;
            if (!live)
            {
                _wasReplicating = false;
                PruneHost(false);
                return;
            }
            if (!_wasReplicating)
            {
                _wasReplicating = true;
                // root bosses before their phase-2 sides, so the puppet can parent to the right one
                foreach (var b in _bosses) if (!b.Announced && b.ParentId == 0) Announce(b, true);
                foreach (var b in _bosses) if (!b.Announced) Announce(b, true);
                // HostOnWalls sets `_wallsOn` again and checks HostSends, so the resend is skipped
                // while the host applies remote input.
                if (_wallsOn) HostOnWalls(true);
            }
            if (UnityEngine.Time.unscaledTime < _nextState) return;
            // Example: a Tick at t = 5.03 sends and sets the next time to 5.13; Ticks before then
            // return at the check above.
            _nextState = UnityEngine.Time.unscaledTime + StateInterval;
            // Pruning comes first, so a body that just vanished gets its OpDespawn and is left out
            // of the batch.
            PruneHost(true);
            SendStates();
        }

        void PruneHost(bool send)
        {
            // Walks backwards so RemoveAt doesn't shift entries that are still to be checked.
            for (int i = _bosses.Count - 1; i >= 0; i--)
            {
                var b = _bosses[i];
                // A body is kept only if its object is active in the hierarchy and its Enemy
                // exists and isn't dead.
                if (b.Go != null && b.Go.activeInHierarchy && b.Enemy != null && !b.Enemy.GetIsDead()) continue;
                _bosses.RemoveAt(i);
                if (send && b.Announced)
                {
                    MemoryStream ms; BinaryWriter w = PacketIO.Begin(PacketType.BossOps, out ms);
                    w.Write(OpDespawn); w.Write(b.Id);
                    _net.SendToPeer(ms, true);
                    Plugin.Log.LogInfo("[Boss] Corpo " + b.Id + " do chefão sumiu no host.");
                }
            }
        }

        void SendStates()
        {
            int n = 0;
            // Counted first because the count byte comes before the entries.
            foreach (var b in _bosses) if (b.Announced) n++;
            if (n == 0) return;
            MemoryStream ms; BinaryWriter w = PacketIO.Begin(PacketType.BossOps, out ms);
            w.Write(OpState);
            // The count is capped at 255, and the loop stops after 255 entries so the count
            // matches what follows. With 300 announced bosses, the first 255 in list order go out.
            w.Write((byte)UnityEngine.Mathf.Min(n, 255));
            int sent = 0;
            foreach (var b in _bosses)
            {
                if (!b.Announced) continue;
                if (sent == 255) break;
                sent++;
                w.Write(b.Id);
                // The position goes as a Vector2 (z dropped), unlike the Vector3 positions in the
                // start packets.
                PacketIO.WriteVector2(w, b.Go.transform.position);
                w.Write(b.Enemy.GetHealth()); w.Write(b.Enemy.GetMaxHealth());
                // facing: 0 unknown, 1 normal, 2 flipped
                int flip = b.Dir != null && b.Dir.GroupToFlip != null
                    ? (b.Dir.GroupToFlip.localScale.x < 0 ? 2 : 1) : 0;
                w.Write((byte)flip);
            }
            _net.SendToPeer(ms, false);
            StatesSent++;
            // The bar goes out on the same cadence, right after each state batch.
            SendBar();
        }

        // The host's boss bar, as the x scale of its fill.
        void SendBar()
        {
            var bar = SharedLib.SingletonSceneScopeAutoLoad<UiHudBossHealthBar>.I;
            // Sent only while the bar group is active. The value is the fill transform's x scale,
            // which the guest clamps and copies onto its own bar.
            if (bar == null || bar.Grp == null || !bar.Grp.activeInHierarchy || bar.ProgressBar == null) return;
            MemoryStream ms; BinaryWriter w = PacketIO.Begin(PacketType.BossOps, out ms);
            w.Write(OpBar);
            w.Write(bar.ProgressBar.localScale.x);
            _net.SendToPeer(ms, false);
        }

        // Whether the guest has heard of the host's bar within the last second.
        internal static bool HasHostBar
        {
            // States arrive every 0.1 s, so a bar older than 1 s means about ten intervals without
            // an update.
            get { return CoopState.ClientFollower && UnityEngine.Time.unscaledTime - HostBarTime < 1f && HostBar >= 0f; }
        }

        static void ApplyBar(float fraction)
        {
            // Clamped to 0..1: a received 1.4 becomes 1 and -0.2 becomes 0. The fill's y and z
            // scale are then set to 1.
            HostBar = UnityEngine.Mathf.Clamp01(fraction);
            HostBarTime = UnityEngine.Time.unscaledTime;
            var bar = SharedLib.SingletonSceneScopeAutoLoad<UiHudBossHealthBar>.I;
            if (bar != null && bar.ProgressBar != null)
                bar.ProgressBar.localScale = new Vector3(HostBar, 1f, 1f);
        }

        // Host: the guest hit one of the host's bosses.
        void HandleRemoteDamage(int id, int amount, float knockback, UnityEngine.Vector2 dir)
        {
            var hostBoss = FindId(id);
            // Damage for an unknown, dead or inactive boss is dropped without any reply to the
            // guest.
            if (hostBoss == null || hostBoss.Enemy == null || hostBoss.Enemy.GetIsDead() || !hostBoss.Go.activeInHierarchy) return;
            // Lands the guest's amount, knockback and direction as they were received.
            hostBoss.Enemy.DoDamage(amount, knockback, dir);
            DamageApplied++;
        }

        // Guest: a puppet was struck; the host lands the damage on the real boss.
        internal void SendDamage(Enemy enemy, int amount, DamageEventArg arg)
        {
            // Non-positive amounts and enemies that aren't active puppets are ignored, so the
            // guest's ordinary enemies never produce an OpDamage.
            if (enemy == null || amount <= 0) return;
            var puppet = enemy.GetComponent<BossPuppet>();
            if (puppet == null || !puppet.Active) return;
            MemoryStream ms; BinaryWriter w = PacketIO.Begin(PacketType.BossOps, out ms);
            w.Write(OpDamage);
            w.Write(puppet.Id);
            w.Write(amount);
            // Knockback and direction fall back to 0 and Vector2.zero when the event lacks them.
            // The order id, amount, knockback, direction matches HandlePacket's OpDamage case.
            w.Write(arg != null && arg.DamageInfo != null ? arg.DamageInfo.Knockback : 0f);
            PacketIO.WriteVector2(w, arg != null && arg.ContactEventArg != null ? arg.ContactEventArg.Direction : UnityEngine.Vector2.zero);
            _net.SendToPeer(ms, true);
            DamageSent++;
        }

        internal void OnPuppetGone(BossPuppet p)
        {
            BossPuppet known;
            // Removes the entry only while the id still maps to this very puppet, so a stale
            // puppet reporting late can't remove a newer one under the same id.
            if (p != null && _puppets.TryGetValue(p.Id, out known) && known == p)
                _puppets.Remove(p.Id);
        }

        // ---------------- guest ----------------

        static bool GuestReady
        {
            // Start, child, walls and boss-killed ops are dropped unless this holds. States, kills
            // and despawns only need the puppet to exist.
            get { return CoopState.ClientFollower && RunSync.ClientSceneReady && RunSync.CurrentSceneKind() == SceneKind.Farm; }
        }

        void ApplyStart(int id, string defName, byte season, byte flags, Vector3 bossPos, Vector3 playerPos, int hp, int max)
        {
            // A repeated start for an id that already has a puppet is ignored.
            if (!GuestReady || _puppets.ContainsKey(id)) return;
            var bm = SharedLib.SingletonSceneScope<BossesManager>.I;
            var def = FindDef(defName);
            if (bm == null || def == null || def.Prefab == null)
            {
                Plugin.Log.LogWarning("[Boss] Chefão " + defName + " do host não encontrado aqui (manager=" + (bm != null) + ").");
                return;
            }
            bool full = (flags & StartFull) != 0;
            // Flags 3 is a station fight joined late: the walls and player placement still happen,
            // but the intro dialog and start sequence are skipped.
            bool late = (flags & StartLate) != 0;
            // Cleared in finally, so it is reset on the early return after a failed spawn as well
            // as on an exception.
            ApplyingHost = true;
            try
            {
                using (CoopState.Remote())
                {
                    if (full)
                    {
                        // The manager's private fields are set directly, through the field refs
                        // declared above.
                        StartedDefRef(bm) = def;
                        BossRunningRef(bm) = true;
                        var player = SharedLib.SingletonSceneScope<PlayerComp>.I;
                        if (player != null)
                        {
                            // The guest lands one unit to the right of the host's point; for
                            // example, a host point of (10, 4, 0) gives (11, 4, 0).
                            player.transform.position = new Vector3(playerPos.x + 1f, playerPos.y, playerPos.z);
                            player.ResetDriftMomentum();
                        }
                        bm.EnableWalls();
                    }
                    // A null spawn returns here, but the walls and manager fields already set
                    // above stay as they are.
                    var go = SpawnPuppet(def.Prefab, bossPos, id, hp, max);
                    if (go == null) return;
                    if (full && !late)
                    {
                        try
                        {
                            // A random intro key is picked when there are any. With none, the key
                            // is null and the lookup is given DefaultIntro as its default.
                            string key = def.IntroKeys != null && def.IntroKeys.Count > 0
                                ? def.IntroKeys[UnityEngine.Random.Range(0, def.IntroKeys.Count)] : null;
                            bm.Dialog(FurySmarterLocalization.FuryLanguageManager.GetTextValueWithDefault(key, def.DefaultIntro), def.Portrait);
                        }
                        catch (Exception e) { Plugin.LogOnce("boss-dialog", "[Boss] Falha mostrando a fala do chefão: " + e.Message); }
                    }
                    var boss = go.GetComponent<IBoss>();
                    // A late start skips both sequences, so a puppet that joins mid-fight doesn't
                    // replay the opening.
                    if (boss != null && !late)
                    {
                        try
                        {
                            if (full) boss.PlayStartSeq();
                            else boss.StartWithoutSeq();
                        }
                        catch (Exception e) { Plugin.LogOnce("boss-seq", "[Boss] Falha na apresentação do chefão: " + e.Message); }
                    }
                    // Runs for late starts too, so the guest has a bar even when it joins
                    // mid-fight.
                    EnsureHealthBar(go, def);
                }
                Plugin.Log.LogInfo("[Boss] Chefão do host criado aqui: " + defName + " (id " + id + (late ? ", luta em andamento" : "") + ").");
            }
            catch (Exception e) { Plugin.LogOnce("boss-apply-start", "[Boss] Falha criando o chefão do host: " + e); }
            finally { ApplyingHost = false; }
        }

        void ApplyChild(int id, int parentId, Vector3 pos, int hp, int max)
        {
            if (!GuestReady || _puppets.ContainsKey(id)) return;
            UnityEngine.GameObject prefab = null;
            BossPuppet parent;
            // The phase-2 prefab comes from the parent puppet's SummerBoss; failing that, from the
            // first SummerBoss in the scene that has a Phase2 set.
            if (_puppets.TryGetValue(parentId, out parent) && parent != null)
            {
                var summer = parent.GetComponent<SummerBoss>();
                if (summer != null) prefab = summer.Phase2;
            }
            if (prefab == null)
            {
                foreach (var summer in UnityEngine.Object.FindObjectsOfType<SummerBoss>())
                    if (summer != null && summer.Phase2 != null) { prefab = summer.Phase2; break; }
            }
            if (prefab == null)
            {
                Plugin.Log.LogWarning("[Boss] Fase 2 (id " + id + ") sem prefab conhecido aqui.");
                return;
            }
            ApplyingHost = true;
            try
            {
                using (CoopState.Remote())
                {
                    var go = SpawnPuppet(prefab, pos, id, hp, max);
                    if (go == null) return;
                    var phase2 = go.GetComponent<SummerBossPhase2>();
                    if (phase2 != null)
                    {
                        // Children carry no late flag, so the phase-2 start sequence is always
                        // played.
                        try { phase2.PlayStartSeq(); }
                        catch (Exception e) { Plugin.LogOnce("boss-phase2-seq", "[Boss] Falha na apresentação da fase 2: " + e.Message); }
                    }
                }
                Plugin.Log.LogInfo("[Boss] Fase 2 do chefão criada aqui (id " + id + ").");
            }
            catch (Exception e) { Plugin.LogOnce("boss-apply-child", "[Boss] Falha criando a fase 2: " + e); }
            finally { ApplyingHost = false; }
        }

        UnityEngine.GameObject SpawnPuppet(UnityEngine.GameObject prefab, Vector3 pos, int id, int hp, int max)
        {
            // The flag is cleared on the prefab's own BehaviorTree while spawning, so the puppet's
            // tree does not start on its own, and put back after, so a real boss of this prefab
            // still starts its tree.
            var tree = prefab.GetComponent<BehaviorTree>();
            bool startWhenEnabled = tree != null && tree.StartWhenEnabled;
            if (tree != null) tree.StartWhenEnabled = false;
            var go = SimplePool.Spawn(prefab, pos, Quaternion.identity);
            // Restored right after Spawn and before the null check, so the prefab gets its flag
            // back even when spawning returns null.
            if (tree != null) tree.StartWhenEnabled = startWhenEnabled;
            if (go == null) return null;
            var puppet = go.GetComponent<BossPuppet>();
            // Pooled objects may already carry a BossPuppet from an earlier spawn; it is reused
            // and bound to the new id.
            if (puppet == null) puppet = go.AddComponent<BossPuppet>();
            puppet.Bind(id, (UnityEngine.Vector2)pos);
            // The indexer overwrites any earlier puppet stored under this id.
            _puppets[id] = puppet;
            // Called with the third argument false, where state updates pass true.
            puppet.ApplyHealth(hp, max, false);
            return go;
        }

        // Bosses without their own ShowBossHealthBar get the bar shown here.
        static void EnsureHealthBar(UnityEngine.GameObject go, BossDef def)
        {
            try
            {
                if (go.GetComponentInChildren<ShowBossHealthBar>() != null) return;
                var enemy = go.GetComponent<Enemy>();
                var bar = SharedLib.SingletonSceneScopeAutoLoad<UiHudBossHealthBar>.I;
                if (enemy == null || bar == null) return;
                // A bar bound to a different enemy is left alone; an unbound bar, or one already
                // on this enemy, is shown for it.
                if (BarEnemyRef(bar) != null && BarEnemyRef(bar) != enemy) return;
                bar.ShowHealthBar(enemy, FurySmarterLocalization.FuryLanguageManager.GetTextValueWithDefault(def.NameLocKey, def.Name));
            }
            catch (Exception e) { Plugin.LogOnce("boss-bar", "[Boss] Falha mostrando a barra de vida: " + e.Message); }
        }

        internal static void HideBarFor(Enemy enemy)
        {
            try
            {
                var bar = SharedLib.SingletonSceneScopeAutoLoad<UiHudBossHealthBar>.I;
                // Hides only when the bar is bound to this enemy, so another boss's bar stays up.
                if (bar != null && enemy != null && BarEnemyRef(bar) == enemy)
                    bar.HideHealthBar();
            }
            catch (Exception e) { Plugin.LogOnce("boss-bar-hide", "[Boss] Falha escondendo a barra de vida: " + e.Message); }
        }

        // Scales the puppet's health so its max matches the host's.
        internal static void MatchMaxHealth(Enemy enemy, int hostMax)
        {
            if (enemy == null || hostMax <= 0) return;
            try
            {
                int current = enemy.GetMaxHealth();
                // Being within 1 of the host's max counts as a match, so small rounding
                // differences don't cause a rescale on every call.
                if (current <= 0 || UnityEngine.Mathf.Abs(current - hostMax) <= 1) return;
                float mult = ScaledRef(enemy) ? ScaledMultRef(enemy) : 1f;
                if (mult <= 0f) mult = 1f;
                // The new factor is the old factor times hostMax / current. For example, with
                // scaling on at 1.5, a current max of 1500 and a host max of 1200, the factor is
                // 1.5 × 1200 / 1500 = 1.2.
                enemy.ScaleHealthUntilDisable(mult * hostMax / current);
            }
            catch (Exception e) { Plugin.LogOnce("boss-maxhp", "[Boss] Falha ajustando a vida máxima do chefão: " + e.Message); }
        }

        void ApplyStates(BinaryReader r)
        {
            // Every entry is read in full even when it isn't applied, so the reader stays aligned
            // for the entries after it.
            int count = r.ReadByte();
            for (int i = 0; i < count; i++)
            {
                int id = r.ReadInt32();
                var pos = PacketIO.ReadVector2(r);
                int hp = r.ReadInt32();
                int max = r.ReadInt32();
                byte flip = r.ReadByte();
                BossPuppet puppet;
                // Entries are applied only on a following guest to an active puppet; unknown ids
                // are read and skipped.
                if (CoopState.ClientFollower && _puppets.TryGetValue(id, out puppet) && puppet != null && puppet.Active)
                {
                    puppet.SetTarget(pos, flip);
                    puppet.ApplyHealth(hp, max, true);
                }
            }
        }

        void ApplyWalls(bool on)
        {
            if (!GuestReady) return;
            var bm = SharedLib.SingletonSceneScope<BossesManager>.I;
            if (bm == null) return;
            ApplyingHost = true;
            try
            {
                using (CoopState.Remote())
                {
                    // Runs inside CoopState.Remote() with ApplyingHost set, the same way as
                    // ApplyStart.
                    if (on) bm.EnableWalls();
                    else bm.DisableWalls();
                }
            }
            catch (Exception e) { Plugin.LogOnce("boss-walls", "[Boss] Falha nas paredes da arena: " + e.Message); }
            finally { ApplyingHost = false; }
        }

        void ApplyBossKilled()
        {
            if (!GuestReady) return;
            var bm = SharedLib.SingletonSceneScope<BossesManager>.I;
            if (bm == null) return;
            ApplyingHost = true;
            try
            {
                using (CoopState.Remote())
                {
                    // Calls the manager's own emit method directly, inside the remote scope.
                    bm._emitBossKilled();
                }
                Plugin.Log.LogInfo("[Boss] Chefão derrotado (aviso do host).");
            }
            catch (Exception e) { Plugin.LogOnce("boss-killed", "[Boss] Falha aplicando a vitória sobre o chefão: " + e.Message); }
            finally { ApplyingHost = false; }
        }

        void ApplyKill(int id, UnityEngine.Vector2 dir, float knockback)
        {
            BossPuppet puppet;
            if (!_puppets.TryGetValue(id, out puppet) || puppet == null) return;
            // The puppet is forgotten before the checks below, so a kill for a puppet that is
            // already dead or inactive still removes its entry.
            _puppets.Remove(id);
            var enemy = puppet.GetComponent<Enemy>();
            if (enemy == null || enemy.GetIsDead() || !puppet.gameObject.activeInHierarchy) return;
            // The bar is hidden before Kill runs, while it is still bound to this enemy.
            HideBarFor(enemy);
            using (CoopState.HostLoot())
            {
                // The Kill runs inside CoopState.HostLoot() with AllowKill set; the finally resets
                // the flag even if Kill throws.
                AllowKill = true;
                try { enemy.Kill(dir, knockback, null); }
                catch (Exception e) { Plugin.LogOnce("boss-kill", "[Boss] Falha tocando a morte do chefão: " + e.Message); }
                finally { AllowKill = false; }
            }
            Plugin.Log.LogInfo("[Boss] Corpo " + id + " do chefão morreu (aviso do host).");
        }

        void ApplyDespawn(int id)
        {
            BossPuppet puppet;
            if (!_puppets.TryGetValue(id, out puppet) || puppet == null) return;
            _puppets.Remove(id);
            try
            {
                // Only an active puppet is despawned and has its bar hidden; an inactive one is
                // just dropped from the dictionary.
                if (puppet.gameObject.activeInHierarchy)
                {
                    HideBarFor(puppet.GetComponent<Enemy>());
                    SimplePool.Despawn(puppet.gameObject, false);
                }
            }
            catch (Exception e) { Plugin.LogOnce("boss-despawn", "[Boss] Falha tirando o chefão: " + e.Message); }
        }

        // The BossDef by asset name: first the game config's boss fields, then any loaded one.
        static BossDef FindDef(string name)
        {
            // An empty or null name returns null, which is what an OpStart without a def name
            // comes to.
            if (string.IsNullOrEmpty(name)) return null;
            try
            {
                var config = SharedLib.SingletonScriptableObject<ConfigGame>.I;
                ConfigBosses bosses = config != null ? config.Bosses : null;
                if (bosses != null)
                {
                    // Every public field of ConfigBosses is checked, as either a single BossDef or
                    // a List<BossDef>; fields of other types are skipped.
                    foreach (var field in typeof(ConfigBosses).GetFields())
                    {
                        object value = field.GetValue(bosses);
                        var def = value as BossDef;
                        if (def != null && def.name == name) return def;
                        var list = value as List<BossDef>;
                        if (list != null)
                            foreach (var d in list)
                                if (d != null && d.name == name) return d;
                    }
                }
                // Falls back to every loaded BossDef; the first with a matching asset name wins.
                foreach (var d in UnityEngine.Resources.FindObjectsOfTypeAll<BossDef>())
                    if (d != null && d.name == name) return d;
            }
            catch (Exception e) { Plugin.LogOnce("boss-def", "[Boss] Falha procurando o chefão " + name + ": " + e.Message); }
            return null;
        }

        void HandlePacket(PacketType type, BinaryReader r)
        {
            if (type != PacketType.BossOps) return;
            // Every case reads its whole payload before the role check, so a packet arriving in
            // the wrong role is read but not applied.
            byte op = r.ReadByte();
            switch (op)
            {
                case OpStart:
                {
                    int id = r.ReadInt32();
                    string defName = r.ReadString();
                    byte season = r.ReadByte();
                    byte flags = r.ReadByte();
                    var bossPos = PacketIO.ReadVector3(r);
                    var playerPos = PacketIO.ReadVector3(r);
                    int hp = r.ReadInt32();
                    int max = r.ReadInt32();
                    if (CoopState.ClientFollower) ApplyStart(id, defName, season, flags, bossPos, playerPos, hp, max);
                    break;
                }
                case OpChild:
                {
                    int id = r.ReadInt32();
                    int parentId = r.ReadInt32();
                    var pos = PacketIO.ReadVector3(r);
                    int hp = r.ReadInt32();
                    int max = r.ReadInt32();
                    if (CoopState.ClientFollower) ApplyChild(id, parentId, pos, hp, max);
                    break;
                }
                case OpState:
                    // No role check here; ApplyStates checks ClientFollower entry by entry.
                    ApplyStates(r);
                    break;
                case OpWalls:
                {
                    bool on = r.ReadBoolean();
                    if (CoopState.ClientFollower) ApplyWalls(on);
                    break;
                }
                case OpBossKilled:
                    if (CoopState.ClientFollower) ApplyBossKilled();
                    break;
                case OpKill:
                {
                    int id = r.ReadInt32();
                    var dir = PacketIO.ReadVector2(r);
                    float knockback = r.ReadSingle();
                    if (CoopState.ClientFollower) ApplyKill(id, dir, knockback);
                    break;
                }
                case OpDespawn:
                {
                    int id = r.ReadInt32();
                    if (CoopState.ClientFollower) ApplyDespawn(id);
                    break;
                }
                case OpDamage:
                {
                    int id = r.ReadInt32();
                    int amount = r.ReadInt32();
                    float knockback = r.ReadSingle();
                    var dir = PacketIO.ReadVector2(r);
                    // Damage is applied only on the host, since only the host owns the real
                    // bosses.
                    if (CoopState.IsHost) HandleRemoteDamage(id, amount, knockback, dir);
                    break;
                }
                case OpBar:
                {
                    float fraction = r.ReadSingle();
                    if (CoopState.ClientFollower) ApplyBar(fraction);
                    break;
                }
            }
        }
    }
}
