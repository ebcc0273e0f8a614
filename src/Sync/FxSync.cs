/*
 * Mirrors short-lived visuals and sounds between co-op peers. Hooks call the OnLocal methods,
 * which encode one record per event (a Kind byte, then its fields) into a shared buffer, and
 * LateTick sends the buffered records as one reliable Fx packet. On the peer, HandlePacket decodes
 * that packet and replays each record through the matching Play method. Each replay raises
 * _applying so the hooks do not send the mirrored event back, and a short list of recent
 * name/position pairs suppresses an event that already appeared here. Most outgoing records go
 * through CanSend, which caps them per one-second window and refuses them unless the host is
 * replicating or a client follower's scene is ready.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Atomicrops;
using Atomicrops.Core;
using Atomicrops.Game.Player;
using Atomicrops.Scripts.Core.Ufmod;
using AtomicropsOnline.Coop;
using AtomicropsOnline.Net;
using HarmonyLib;
using SharedLib;
using UnityEngine;

namespace AtomicropsOnline.Sync
{
    /// <summary>
    /// Efeitos transitórios: efeitos (Atomicrops.Fx), objetos soltos, sons, manchas, fogo, gosma e textos flutuantes,
    /// replicados evento por evento para o parceiro e tocados aqui. Não-autoritativo.
    /// </summary>
    internal class FxSync
    {
        /// <summary>
        /// Set by the constructor. The static hooks and the Fx._play postfix reach the live
        /// instance through it and do nothing while it is null.
        /// </summary>
        internal static FxSync Instance;

        private readonly NetSession _net;
        /// <summary>
        /// Holds the outgoing records gathered since the last LateTick. _count is the number of
        /// records, which LateTick writes as the ushort header.
        /// </summary>
        private readonly MemoryStream _ms = new MemoryStream();
        private readonly BinaryWriter _w;
        private int _count;
        /// <summary>
        /// Running total of records sent, increased only when a batch actually goes out.
        /// </summary>
        internal int Sent;

        /// <summary>Teto do orçamento de banda: eventos demais no mesmo segundo são descartados em vez de entupirem o canal.</summary>
        private const int MaxPerSecond = 60;
        /// <summary>
        /// Holds the number of records accepted in the current window and the unscaled time that
        /// window began; CanSend resets both.
        /// </summary>
        private int _sentThisSecond;
        private float _secondStart;

        /// <summary>O que já foi desenhado aqui recentemente, para não tocar duas vezes quando o parceiro também replica o mesmo evento.</summary>
        private readonly List<Recent> _recent = new List<Recent>();
        private const float DedupSeconds = 1f;
        private const float DedupDistance = 1.5f;

        /// <summary>
        /// True while a received event is being replayed. The OnLocal methods check it so replays
        /// are not echoed back to the peer.
        /// </summary>
        private bool _applying;
        private float _nextPatchCheck;

        /// <summary>
        /// Name-to-prefab cache shared by all instances. On a miss, FindPrefab rebuilds it at most
        /// once every 5 s.
        /// </summary>
        private static Dictionary<string, GameObject> _prefabs;
        private static float _nextPrefabRefresh;

        /// <summary>
        /// Ids for effects that never end by themselves. _foreverIds maps a local effect to the id
        /// sent in its FxStart, and _remoteForever maps a received id to the effect made here so
        /// FxStop can halt it. Ids start at 1, so 0 on the receiver means no id.
        /// </summary>
        private int _nextForever;
        private readonly Dictionary<FxComp, int> _foreverIds = new Dictionary<FxComp, int>();
        private readonly Dictionary<int, FxComp> _remoteForever = new Dictionary<int, FxComp>();
        /// <summary>
        /// Holds one SoundItem per audio path, built on first playback and then reused.
        /// </summary>
        private readonly Dictionary<string, SoundItem> _sounds = new Dictionary<string, SoundItem>();

        /// <summary>Profundidade do contexto de efeitos do jogador local (EnterLocal/ExitLocal).</summary>
        private static int _localFxDepth;
        /// <summary>
        /// True inside an EnterLocal/ExitLocal scope or a local player action, but false whenever a
        /// remote event is being applied.
        /// </summary>
        internal static bool InLocalContext => (_localFxDepth > 0 || CoopState.InLocalPlayerAction) && !CoopState.IsApplyingRemote;
        internal static void EnterLocal() { _localFxDepth++; }
        /// <summary>
        /// The depth is clamped at zero so an unmatched ExitLocal cannot push it negative and
        /// cancel out a later EnterLocal.
        /// </summary>
        internal static void ExitLocal() { _localFxDepth = Math.Max(0, _localFxDepth - 1); }

        /// <summary>
        /// This tag is written first in each record. HandlePacket decodes any value it does not
        /// match explicitly as a Text record.
        /// </summary>
        internal enum Kind : byte
        {
            Fx = 1,
            Text = 2,
            Sound = 3,
            Splat = 4,
            FxStart = 5,
            FxStop = 6,
            Fire = 7,
            Slow = 8,
            Spawn = 9,
        }

        /// <summary>
        /// Selects which InGameText float-up call PlayText uses; unknown values fall back to the
        /// plain call.
        /// </summary>
        internal enum TextKind : byte
        {
            Plain = 0,
            Localized = 1,
            Number = 2,
            Money = 3,
        }

        private struct Recent
        {
            public string Name;
            public Vector2 Pos;
            public float Time;
        }

        /// <summary>
        /// Registers itself as Instance and subscribes HandlePacket to OnGamePacket; HandlePacket
        /// then ignores every type except Fx.
        /// </summary>
        public FxSync(NetSession net)
        {
            Instance = this;
            _net = net;
            _w = new BinaryWriter(_ms);
            net.OnGamePacket += HandlePacket;
        }

        /// <summary>
        /// True for a host that is replicating, or for a client that follows the host once its
        /// scene is ready. It gates both sending and replaying.
        /// </summary>
        private static bool Active => CoopState.HostReplicating || (CoopState.IsClient && CoopState.ClientFollower && RunSync.ClientSceneReady);

        private bool CanSend()
        {
            if (_applying || !Active)
            {
                return false;
            }

            // The window lasts DedupSeconds, which is one second. With MaxPerSecond at 60, the
            // 61st call in a window returns false, and the counter keeps rising until the window
            // resets.
            if (Time.unscaledTime - _secondStart >= DedupSeconds)
            {
                _secondStart = Time.unscaledTime;
                _sentThisSecond = 0;
            }

            return _sentThisSecond++ < MaxPerSecond;
        }

        // ---------- efeitos (Fx) ----------

        internal void OnLocalFx(GameObject prefab, FxComp fx, Transform follow, Agent agent, int loops, float dur)
        {
            if (prefab == null || fx == null)
            {
                return;
            }

            Vector2 pos = fx.transform.position;
            // The effect is recorded before the _applying check, so an effect shown during a
            // replay also counts for duplicate suppression.
            Remember(prefab.name, pos);

            if (_applying)
            {
                return; // espelho em execução: só memoriza
            }

            PlayerComp player = PlayerComp.I;
            // An effect counts as on the player when its follow transform or its agent sits under
            // the local player; such effects are sent relative to the player.
            bool onPlayer = player != null && ((follow != null && follow.IsChildOf(player.transform)) || (agent != null && agent.transform.IsChildOf(player.transform)));

            // An effect that is neither on the player nor raised inside a local context is a world
            // effect, and this peer does not announce it.
            if (!onPlayer && !InLocalContext)
            {
                return; // solto no mundo
            }

            if (!CanSend())
            {
                return;
            }

            // Negative loops with no positive duration means the effect never ends by itself. It
            // gets an id and an FxStart record, and OnFxDisabled sends the matching FxStop when
            // that effect goes away.
            if (loops < 0 && dur <= 0f)
            {
                int id = ++_nextForever;
                _foreverIds[fx] = id;
                _w.Write((byte)Kind.FxStart);
                _w.Write(id);
            }
            else
            {
                _w.Write((byte)Kind.Fx);
            }

            _w.Write(prefab.name);
            // For example, a player at (10,5) with an effect at (11,5) sends (1,0). The receiver
            // adds its avatar position, so with the avatar at (3,3) the effect plays at (4,3).
            PacketIO.WriteVector2(_w, onPlayer ? pos - (Vector2)player.transform.position : pos);
            _w.Write(onPlayer);
            _w.Write(fx.transform.eulerAngles.z);
            // Loops are narrowed to a short. Any value below -1 becomes -1, which still reads as
            // negative on the receiver.
            _w.Write((short)Mathf.Clamp(loops, -1, short.MaxValue));
            _w.Write(dur);
            _count++;
        }

        internal void OnHostSpawn(GameObject prefab, GameObject spawned)
        {
            // Only a replicating host announces pooled spawns, and HandlePacket replays them only
            // when it is running as a client.
            if (prefab == null || spawned == null || _applying || !CoopState.HostReplicating)
            {
                return;
            }

            Vector2 pos = spawned.transform.position;
            // The spawn is sent only where AgentSync reports that the host streams that position.
            if (AgentSync.Instance == null || !AgentSync.Instance.HostStreamsTo(pos) || !CanSend())
            {
                return;
            }

            _w.Write((byte)Kind.Spawn);
            _w.Write(prefab.name);
            PacketIO.WriteVector2(_w, pos);
            _w.Write(spawned.transform.eulerAngles.z);
            // A negative Y scale is sent as a flip flag, and PlaySpawn restores it as scale (1,
            // -1, 1).
            _w.Write(spawned.transform.localScale.y < 0f);
            _count++;
        }

        private void PlaySpawn(string name, Vector2 pos, float angle, bool flipY)
        {
            GameObject prefab = FindPrefab(name);
            if (prefab == null)
            {
                return;
            }

            // The spawn runs under _applying so any hook it reaches does not resend the object.
            _applying = true;
            try
            {
                SimplePool.Spawn(prefab, pos, Quaternion.Euler(0f, 0f, angle)).transform.localScale = new Vector3(1f, flipY ? -1f : 1f, 1f);
                Played++;
            }
            catch (Exception e)
            {
                Plugin.LogOnce("fx-spawn-" + name, $"[FxSync] Falha soltando {name}: {e.Message}");
            }
            finally
            {
                _applying = false;
            }
        }

        /// <summary>
        /// This duplicate check is used by replays. It matches the same name within DedupSeconds
        /// and within DedupDistance, which is 1.5 units, compared squared as 2.25.
        /// </summary>
        private bool PlayedHereRecently(string name, Vector2 pos)
        {
            float now = Time.unscaledTime;
            for (int i = 0; i < _recent.Count; i++)
            {
                Recent r = _recent[i];
                if (r.Name == name && now - r.Time <= DedupSeconds && (r.Pos - pos).sqrMagnitude <= DedupDistance * DedupDistance)
                {
                    return true;
                }
            }
            return false;
        }

        private void Remember(string name, Vector2 pos)
        {
            float now = Time.unscaledTime;
            // Expired entries are pruned on every insert. The list is capped at 256, so during
            // bursts new entries stop being recorded instead of the list growing.
            _recent.RemoveAll(r => now - r.Time > DedupSeconds);
            if (_recent.Count < 256)
            {
                _recent.Add(new Recent { Name = name, Pos = pos, Time = now });
            }
        }

        private void HandlePacket(PacketType type, BinaryReader r)
        {
            if (type != PacketType.Fx)
            {
                return;
            }

            // Every field of each record is read even when nothing gets played, so the reader
            // stays aligned for the next record.
            int n = r.ReadUInt16();
            // Activity and the remote avatar are sampled once per packet and used for every record
            // in it.
            bool canPlay = Active;
            RemotePlayer remote = Plugin.Players?.RemotePlayer; // lido uma vez
            for (int i = 0; i < n; i++)
            {
                Kind kind = (Kind)r.ReadByte();
                if (kind == Kind.FxStop)
                {
                    int id = r.ReadInt32();
                    // Unknown ids are ignored. The entry is removed before stopping, so a repeated
                    // stop for the same id does nothing.
                    if (_remoteForever.TryGetValue(id, out FxComp fx))
                    {
                        _remoteForever.Remove(id);
                        if (fx != null && fx.gameObject.activeInHierarchy)
                        {
                            fx.Stop();
                        }
                    }
                    continue;
                }
                else if (kind == Kind.Fx || kind == Kind.FxStart)
                {
                    // Only FxStart carries an id. A plain Fx record leaves id at 0, which is never
                    // stored.
                    int id = kind == Kind.FxStart ? r.ReadInt32() : 0;
                    string name = r.ReadString();
                    Vector2 pos = PacketIO.ReadVector2(r);
                    bool onPlayer = r.ReadBoolean();
                    float angle = r.ReadSingle();
                    int loops = r.ReadInt16();
                    float dur = r.ReadSingle();
                    FxComp made = canPlay ? PlayFx(name, pos, onPlayer, angle, loops, dur, remote) : null;
                    if (id != 0 && made != null)
                    {
                        _remoteForever[id] = made;
                    }
                    continue;
                }

                if (kind == Kind.Spawn)
                {
                    string name = r.ReadString();
                    Vector2 pos = PacketIO.ReadVector2(r);
                    float angle = r.ReadSingle();
                    bool flipY = r.ReadBoolean();
                    // Pooled spawns are replayed only on clients; a host reads the record and
                    // discards it.
                    if (canPlay && CoopState.IsClient)
                    {
                        PlaySpawn(name, pos, angle, flipY);
                    }
                    continue;
                }

                if (kind == Kind.Fire)
                {
                    int pointCount = r.ReadByte();
                    int mult = r.ReadByte();
                    // The buffer only ever grows and is reused. Slots past pointCount keep stale
                    // points, and PlayFire reads only the first pointCount.
                    if (_fireIn.Length < pointCount)
                    {
                        _fireIn = new Vector2[pointCount];
                    }

                    for (int k = 0; k < pointCount; k++)
                    {
                        _fireIn[k] = PacketIO.ReadQPos(r);
                    }

                    if (canPlay && CoopState.IsClient)
                    {
                        PlayFire(_fireIn, pointCount, mult);
                    }

                    continue;
                }

                if (kind == Kind.Slow)
                {
                    int id = r.ReadInt32();
                    float dur = r.ReadSingle();
                    float amount = r.ReadSingle();
                    float cap = r.ReadSingle();
                    // A slow is applied only on a client that follows the host.
                    if (canPlay && CoopState.ClientFollower)
                    {
                        PlaySlow(id, dur, amount, cap);
                    }

                    continue;
                }

                if (kind == Kind.Splat)
                {
                    Vector2 pos = PacketIO.ReadVector2(r);
                    int count = r.ReadByte();
                    GroundSplatsType splatType = (GroundSplatsType)r.ReadByte();
                    if (canPlay)
                    {
                        PlaySplat(pos, count, splatType);
                    }
                    continue;
                }

                if (kind == Kind.Sound)
                {
                    string path = r.ReadString();
                    Vector2 pos = PacketIO.ReadVector2(r);
                    bool onPlayer = r.ReadBoolean();
                    float volume = r.ReadSingle();
                    float pitch = r.ReadSingle();
                    if (canPlay)
                    {
                        PlaySound(path, pos, onPlayer, volume, pitch, remote);
                    }
                    continue;
                }

                // Any record not matched above is decoded as a Text record.
                TextKind textKind = (TextKind)r.ReadByte();
                string text = r.ReadString();
                Vector2 textPos = PacketIO.ReadVector2(r);
                bool fromPlayer = r.ReadBoolean();
                bool bg = r.ReadBoolean();
                if (canPlay)
                {
                    PlayText(textKind, text, textPos, fromPlayer, bg, remote);
                }
            }
        }

        internal void LateTick()
        {
            if (Active && Time.unscaledTime >= _nextPatchCheck)
            {
                // While active, EnsurePatched is called again every 5 s with the current
                // PlayerComp.I.
                _nextPatchCheck = Time.unscaledTime + 5f;
                PlayerUpdateFxContext.EnsurePatched(Plugin.HarmonyInstance, PlayerComp.I);
            }

            // Fire points are written into the buffer first so they join this batch.
            FlushFire();
            if (_count == 0)
            {
                return;
            }

            // When inactive, the buffered records are discarded below rather than kept for later.
            if (Active)
            {
                BinaryWriter w = PacketIO.Begin(PacketType.Fx, out MemoryStream ms);
                w.Write((ushort)_count);
                // GetBuffer can be larger than the data written, so only Length bytes are copied.
                w.Write(_ms.GetBuffer(), 0, (int)_ms.Length);
                _net.SendToPeer(ms, reliable: true);

                Sent += _count;
            }

            // The buffer and the count are reset together so the next batch header matches its
            // records.
            _ms.SetLength(0);
            _count = 0;
        }

        // ---------- apply ----------

        internal int Played;
        /// <summary>
        /// Per-kind counters limit the success log messages to the first few replays.
        /// </summary>
        private int _fireLogs;
        private int _slowLogs;
        private int _soundLogs;

        /// <summary>
        /// Replays a received effect. A position marked on-player is shifted onto the remote
        /// avatar, and the effect follows it. Returns the effect so FxStart can register it, or
        /// null when the effect is skipped or fails.
        /// </summary>
        private FxComp PlayFx(string name, Vector2 pos, bool onPlayer, float angle, int loops, float dur, RemotePlayer avatar)
        {
            Transform follow = null;
            if (onPlayer)
            {
                // An on-player effect is dropped if the avatar is missing or inactive, since there
                // is nothing to attach it to.
                if (avatar == null || !avatar.gameObject.activeInHierarchy)
                {
                    return null;
                }

                follow = avatar.transform;
                pos += (Vector2)follow.position;
            }

            if (PlayedHereRecently(name, pos))
            {
                return null;
            }

            GameObject prefab = FindPrefab(name);
            if (prefab == null)
            {
                return null;
            }

            _applying = true;
            try
            {
                GameObject go = SimplePool.Spawn(prefab, pos, Quaternion.Euler(0f, 0f, angle));
                FxComp made = go.GetOrAddComponent<FxComp>();
                // For a followed effect this offset equals the relative position that was sent.
                Vector2 offset = follow != null ? pos - (Vector2)follow.position : Vector2.zero;
                made.Init(null, AgentAnchors.None, follow, pos, loops, dur, offset);
                Played++;
                // Played is shared by all replay kinds, so this logs only while the overall count
                // is 3 or less.
                if (Played <= 3)
                {
                    Plugin.Log.LogInfo($"[FxSync] Efeito do parceiro tocado aqui: {name}.");
                }

                return made;
            }
            catch (Exception e)
            {
                Plugin.LogOnce("fx-play-" + name, $"[FxSync] Falha tocando {name}: {e.Message}");
            }
            finally
            {
                _applying = false;
            }

            return null;
        }

        /// <summary>
        /// Called when an effect goes away. It drops any received mapping for the effect, and if it
        /// was a local endless effect, it queues FxStop so the peer halts its copy.
        /// </summary>
        internal void OnFxDisabled(FxComp fx)
        {
            if (fx == null)
            {
                return;
            }

            if (_remoteForever.Count > 0)
            {
                foreach (KeyValuePair<int, FxComp> pair in _remoteForever)
                {
                    if (pair.Value == fx)
                    {
                        // The removal is followed at once by break, so the enumeration does not
                        // advance after the dictionary changes.
                        _remoteForever.Remove(pair.Key);
                        break;
                    }
                }
            }

            if (!_foreverIds.TryGetValue(fx, out int id))
            {
                return;
            }

            _foreverIds.Remove(fx);
            // The local id is forgotten even when inactive, but no stop is sent in that case.
            if (!Active)
            {
                return;
            }

            _w.Write((byte)Kind.FxStop);
            _w.Write(id);
            _count++;
        }

        /// <summary>
        /// Looks up a loaded prefab by name. Root GameObjects whose scene is not valid are taken as
        /// assets, and the first one found for a name wins.
        /// </summary>
        private static GameObject FindPrefab(string name)
        {
            // A rescan happens when the cache is empty, or on a miss once 5 s have passed since
            // the last scan, so repeated unknown names cost at most one scan every 5 s.
            if (_prefabs == null || (!_prefabs.ContainsKey(name) && Time.unscaledTime >= _nextPrefabRefresh))
            {
                _nextPrefabRefresh = Time.unscaledTime + 5f;
                _prefabs = new Dictionary<string, GameObject>();
                foreach (GameObject go in Resources.FindObjectsOfTypeAll<GameObject>())
                {
                    if (go == null || go.scene.IsValid() || go.transform.parent != null || _prefabs.ContainsKey(go.name))
                    {
                        continue;
                    }

                    _prefabs[go.name] = go;
                }
            }

            _prefabs.TryGetValue(name, out GameObject prefab);
            return prefab;
        }

        /// <summary>Pontos de fogo de monstro acumulados até o próximo envio: no máximo 40, amostrados entre todos, com o multiplicador médio.</summary>
        private const int MaxFirePoints = 40;
        private const float FireInterval = 0.05f;
        private readonly List<Vector2> _fire = new List<Vector2>();
        private int _fireTotal;
        private float _nextFire;
        /// <summary>
        /// Receive buffer for Fire points, reused across packets.
        /// </summary>
        private Vector2[] _fireIn = new Vector2[MaxFirePoints];

        /// <summary>
        /// Host-side collector of fire emissions. _fireTotal sums every count, while _fire keeps at
        /// most 40 positions for the next flush.
        /// </summary>
        internal void OnLocalFire(Vector2 pos, int count)
        {
            if (_applying || count <= 0 || !CoopState.HostReplicating || CoopState.IsApplyingRemote)
            {
                return;
            }

            if (AgentSync.Instance == null || !AgentSync.Instance.HostStreamsTo(pos))
            {
                return; // inalcançável
            }

            _fireTotal += count;
            if (_fire.Count < MaxFirePoints)
            {
                _fire.Add(pos);
                return;
            }

            // When the list is full, a random slot in [0, _fireTotal) replaces a point only if it
            // lands below 40; with _fireTotal at 100 that is a 40 in 100 chance. The total sums
            // counts, not calls.
            int slot = UnityEngine.Random.Range(0, _fireTotal);
            if (slot < MaxFirePoints)
            {
                _fire[slot] = pos;
            }
        }

        private void FlushFire()
        {
            // Fire is sent at most once per FireInterval (0.05 s); until then the points keep
            // accumulating.
            if (_fire.Count == 0 || Time.unscaledTime < _nextFire)
            {
                return;
            }

            if (!_applying && Active)
            {
                _nextFire = Time.unscaledTime + FireInterval;
                // Gives the average weight per kept point, rounded up: a total of 100 over 40
                // points gives ceil(2.5) = 3. The result is clamped to fit a byte.
                int mult = Mathf.Clamp(Mathf.CeilToInt((float)_fireTotal / _fire.Count), 1, 255);
                _w.Write((byte)Kind.Fire);
                _w.Write((byte)_fire.Count);
                _w.Write((byte)mult);
                for (int i = 0; i < _fire.Count; i++)
                {
                    PacketIO.WriteQPos(_w, _fire[i]);
                }

                _count++;
            }

            // The collected points are cleared even when nothing was written, so points gathered
            // while inactive are dropped.
            _fire.Clear();
            _fireTotal = 0;
        }

        /// <summary>
        /// Emits each of the first n received points with the shared multiplier through
        /// StatusEffects, inside a CoopState.Remote scope.
        /// </summary>
        private void PlayFire(Vector2[] points, int n, int mult)
        {
            if (n <= 0)
            {
                return;
            }

            _applying = true;
            try
            {
                StatusEffects effects = StatusEffects.I;
                if (effects == null)
                {
                    // Returning here still runs the finally block, so _applying is reset.
                    return;
                }

                using (CoopState.Remote())
                {
                    for (int i = 0; i < n; i++)
                    {
                        effects.EmiteFire(points[i], mult);
                    }
                }

                Played++;
                if (++_fireLogs <= 2)
                {
                    Plugin.Log.LogInfo($"[FxSync] Fogo de monstro do host mostrado aqui ({n} pontos x{mult}).");
                }
            }
            catch (Exception e)
            {
                Plugin.LogOnce("fx-fire", $"[FxSync] Falha soltando fogo: {e.Message}");
            }
            finally
            {
                _applying = false;
            }
        }

        /// <summary>
        /// Host-side: announces a slow applied to an enemy whose position the client receives,
        /// keyed by AgentSync's id for that status.
        /// </summary>
        internal void OnLocalSlow(SlowEnemyStatus status, float duration, float amount, float cap)
        {
            if (_applying || status == null || !CoopState.HostReplicating || CoopState.IsApplyingRemote)
            {
                return;
            }

            if (AgentSync.Instance == null || !AgentSync.Instance.HostStreamsTo(status.transform.position))
            {
                return; // inalcançável
            }

            if (!AgentSync.TryGetKey(status, out int key) || !CanSend())
            {
                return;
            }

            _w.Write((byte)Kind.Slow);
            _w.Write(key);
            _w.Write(duration);
            _w.Write(amount);
            _w.Write(cap);
            _count++;
        }

        private void PlaySlow(int key, float duration, float amount, float cap)
        {
            // Only an onscreen object with an active NetPuppet gets the slow; otherwise the record
            // is ignored.
            GameObject go = AgentSync.FindOnscreen(key);
            NetPuppet puppet = go != null ? go.GetComponent<NetPuppet>() : null;
            if (puppet == null || !puppet.Active)
            {
                return;
            }

            Atomicrops.Core.Agent agent = go.GetComponent<Atomicrops.Core.Agent>();
            // The slow goes on the Agent's own object if there is one, and the SlowEnemyStatus
            // component is added when missing.
            GameObject target = agent != null ? agent.gameObject : go;
            _applying = true;
            try
            {
                using (CoopState.Remote())
                {
                    target.GetOrAddComponent<SlowEnemyStatus>().StartSlow(duration, amount, cap);
                }

                Played++;
                if (++_slowLogs <= 2)
                {
                    Plugin.Log.LogInfo($"[FxSync] Gosma do host mostrada aqui em {go.name}.");
                }
            }
            catch (Exception e)
            {
                Plugin.LogOnce("fx-slow", $"[FxSync] Falha mostrando gosma: {e.Message}");
            }
            finally
            {
                _applying = false;
            }
        }

        internal void OnLocalSplat(Vector2 pos, int count, GroundSplatsType type)
        {
            // Recorded under the fixed key "splat" whatever the splat type.
            Remember("splat", pos);
            if (_applying || !CanSend())
            {
                return;
            }

            _w.Write((byte)Kind.Splat);
            PacketIO.WriteVector2(_w, pos);
            // The count is clamped to fit in a byte, so more than 255 drops are sent as 255.
            _w.Write((byte)Mathf.Clamp(count, 0, 255));
            _w.Write((byte)type);
            _count++;
        }

        private void PlaySplat(Vector2 pos, int count, GroundSplatsType type)
        {
            GroundSplats splats = GroundSplats.I;
            // Splats use the tighter PlayedHereRecentlyExact test instead of the general one.
            if (splats == null || PlayedHereRecentlyExact("splat", pos))
            {
                return;
            }

            _applying = true;
            try
            {
                splats.EmiteSplatDrop(pos, count, type);
                Played++;
            }
            catch (Exception e)
            {
                Plugin.LogOnce("fx-splat", $"[FxSync] Falha soltando mancha: {e.Message}");
            }
            finally
            {
                _applying = false;
            }
        }

        private bool PlayedHereRecentlyExact(string name, Vector2 pos)
        {
            float now = Time.unscaledTime;
            for (int i = 0; i < _recent.Count; i++)
            {
                Recent r = _recent[i];
                // Uses 0.3 s and 0.5 units (0.25 squared), much tighter than DedupSeconds and
                // DedupDistance.
                if (r.Name == name && now - r.Time <= 0.3f && (r.Pos - pos).sqrMagnitude <= 0.25f)
                {
                    return true;
                }
            }

            return false;
        }

        // ---------- sons (AudioEvent) ----------

        internal void OnLocalSound(SoundItem sound, Vector2 pos, Transform attached, float volume, float pitch)
        {
            // A sound without a path cannot be rebuilt on the peer, so it is neither recorded nor
            // sent.
            string path = sound?.GetPath();
            if (string.IsNullOrEmpty(path))
            {
                return;
            }

            // An attached sound uses its attachment's current position instead of the one passed
            // in.
            if (attached != null)
            {
                pos = attached.position;
            }

            Remember("snd:" + path, pos);
            if (_applying || !InLocalContext || !CanSend())
            {
                return;
            }

            PlayerComp player = PlayerComp.I;
            // The sound counts as on the player when it is attached under the player or lies
            // within DedupDistance of the player; its position is then sent relative to the
            // player, as for effects.
            bool onPlayer = player != null && (attached != null && attached.IsChildOf(player.transform) || (pos - (Vector2)player.transform.position).sqrMagnitude <= DedupDistance * DedupDistance);

            _w.Write((byte)Kind.Sound);
            _w.Write(path);
            PacketIO.WriteVector2(_w, onPlayer ? pos - (Vector2)player.transform.position : pos);
            _w.Write(onPlayer);
            _w.Write(volume);
            _w.Write(pitch);
            _count++;
        }

        internal static void SoundHook(SoundItem sound, Vector2 pos, Transform attached, float volume, float pitch)
            => Instance?.OnLocalSound(sound, pos, attached, volume, pitch);

        private void PlaySound(string path, Vector2 pos, bool onPlayer, float volume, float pitch, RemotePlayer avatar)
        {
            if (onPlayer)
            {
                if (avatar == null || !avatar.gameObject.activeInHierarchy)
                {
                    return;
                }

                pos += (Vector2)avatar.transform.position;
            }

            if (PlayedHereRecently("snd:" + path, pos))
            {
                return;
            }

            // Each path gets one SoundItem built from a new UfEvent carrying that path, created on
            // first use and kept in _sounds.
            if (!_sounds.TryGetValue(path, out SoundItem item))
            {
                UfEvent ev = ScriptableObject.CreateInstance<UfEvent>();
                ev.Path = path;
                _sounds[path] = item = SoundItem.Create(ev);
            }

            _applying = true;
            try
            {
                // When both volume and pitch are approximately 1, the plain one-shot is used; any
                // other value uses the volume-and-pitch variant.
                if (Mathf.Approximately(pitch, 1f) && Mathf.Approximately(volume, 1f))
                {
                    item.PlayOneShot(pos);
                }
                else
                {
                    item.PlayOneShotAtVolumeAndPitch(pos, volume, pitch);
                }

                Played++;
            }
            catch (Exception e)
            {
                Plugin.LogOnce("fx-sound-" + path, $"[FxSync] Falha tocando som {path}: {e.Message}");
            }
            finally
            {
                _applying = false;
            }

            if (++_soundLogs <= 3)
            {
                Plugin.Log.LogInfo($"[FxSync] Som do parceiro tocado aqui: {path}.");
            }
        }

        // ---------- textos flutuantes ----------

        internal void OnLocalText(TextKind kind, string text, Vector2 pos, bool fromPlayer, bool background)
        {
            if (string.IsNullOrEmpty(text))
            {
                return;
            }

            // Texts are deduplicated by their content under a "txt:" prefix, which keeps them
            // apart from sound and splat keys.
            Remember("txt:" + text, pos);
            // Player texts are sent whenever CanSend allows; other texts also need a local
            // context.
            if (_applying || !((fromPlayer || InLocalContext) && CanSend()))
            {
                return;
            }

            PlayerComp player = PlayerComp.I;
            // A player-relative position cannot be computed without the local player.
            if (fromPlayer && player == null)
            {
                return;
            }

            _w.Write((byte)Kind.Text);
            _w.Write((byte)kind);
            _w.Write(text);
            PacketIO.WriteVector2(_w, fromPlayer ? pos - (Vector2)player.transform.position : pos);
            _w.Write(fromPlayer);
            _w.Write(background);
            _count++;
        }

        internal static void TextHook(byte kind, string text, Vector2 pos, bool fromPlayer, bool background)
            => Instance?.OnLocalText((TextKind)kind, text, pos, fromPlayer, background);

        /// <summary>
        /// Shows a received floating text, at the remote avatar for player texts or at the sent
        /// world position otherwise, using the call chosen by TextKind.
        /// </summary>
        private void PlayText(TextKind kind, string text, Vector2 pos, bool fromPlayer, bool bg, RemotePlayer avatar)
        {
            if (fromPlayer)
            {
                if (avatar == null || !avatar.gameObject.activeInHierarchy)
                {
                    return;
                }

                pos += (Vector2)avatar.transform.position;
            }

            if (PlayedHereRecently("txt:" + text, pos))
            {
                return;
            }

            _applying = true;
            try
            {
                switch (kind)
                {
                    case TextKind.Localized:
                        InGameText.FloatUpLocalized(text, pos, bg, 2f);
                        break;
                    case TextKind.Number:
                        InGameText.FloatUpNumberOnly(text, pos, bg, 2f);
                        break;
                    case TextKind.Money:
                        // The money variant takes no background flag.
                        InGameText.FloatUpMoney(text, pos, 2f);
                        break;
                    default:
                        InGameText.FloatUp(text, pos, bg, 2f);
                        break;
                }

                Played++;
                if (Played <= 3)
                {
                    Plugin.Log.LogInfo($"[FxSync] Texto do parceiro mostrado aqui: \"{text}\".");
                }
            }
            catch (Exception e)
            {
                Plugin.LogOnce("fx-text", $"[FxSync] Falha mostrando texto: {e.Message}");
            }
            finally
            {
                _applying = false;
            }
        }
    }

    /// <summary>
    /// A postfix on every overload of Fx._play passes each created FxComp and its arguments to
    /// FxSync.OnLocalFx.
    /// </summary>
    [HarmonyPatch]
    internal static class FxPlayPatch
    {
        /// <summary>Todas as sobrecargas Fx._play(...).</summary>
        private static System.Collections.Generic.IEnumerable<System.Reflection.MethodBase> TargetMethods()
        {
            foreach (var m in AccessTools.GetDeclaredMethods(typeof(Fx)))
            {
                if (m.Name == "_play")
                {
                    yield return m;
                }
            }
        }

        private static void Postfix(object[] __args, FxComp __result)
        {
            if (FxSync.Instance == null || __result == null)
            {
                return;
            }

            // The one-argument overload carries everything in Fx.Args.
            if (__args.Length == 1 && __args[0] is Fx.Args a)
            {
                FxSync.Instance.OnLocalFx(a.fx, __result, a.transform, a.agent, a.loops, a.dur);
            }
            else if (__args.Length >= 7)
            {
                // Longer overloads are read by position: 0 is the prefab, 1 the agent, 3 the
                // follow transform, 5 the loops and 6 the duration. Positions 5 and 6 are unboxed
                // directly as int and float.
                FxSync.Instance.OnLocalFx(__args[0] as GameObject, __result, __args[3] as Transform, __args[1] as Agent, (int)__args[5], (float)__args[6]);
            }
        }
    }
}
