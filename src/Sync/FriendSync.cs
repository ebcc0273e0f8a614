/*
 * Mirrors each side's companion objects, and on the host some extra boss parts, to the partner as
 * sprite-only shells, and routes hits on those shells back to the side that owns the real object.
 * Tick runs every frame. It first moves the existing shells toward their targets. Then, while both
 * players are in the same scene, it sends one FriendState packet per tracked object at most every
 * 0.1 s, with a full resend every 1 s. HandlePacket builds and updates Mirror shells from those
 * packets, and on the host it applies MirrorDamage packets to the real object looked up in _sent.
 * Sprites and materials cross the wire by name and are resolved through cached resource scans.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Atomicrops.Core.DamageSystem;
using Atomicrops.Game.EnemySystem;
using Atomicrops.Game.GameState;
using Atomicrops.Rendering;
using HarmonyLib;
using SharedLib;
using UnityEngine;
using UnityEngine.SceneManagement;
using AtomicropsOnline.Coop;
using AtomicropsOnline.Net;

namespace AtomicropsOnline.Sync
{
    /// <summary>
    /// Friends follow their host around and are mirrored to the partner. Each side sends the pose and the sprite
    /// renderers of its friends (the host also sends extra boss parts), and the other side puts up a shell that copies
    /// them: sprites, colour, flip, sorting, and any shader effect the game applied to it (white flash, stat blinking)
    /// as that renderer's overriding colour. The shell runs no Update of its own, so the friend cannot take a turn,
    /// cannot aim, and cannot damage anything.
    /// </summary>
    internal class FriendSync
    {
        /// <summary>
        /// SendInterval is the minimum gap between sends. FullInterval is how often every part is
        /// resent whatever its hash, and also how often each object's renderer list is re-read.
        /// </summary>
        const float SendInterval = 0.1f;
        const float FullInterval = 1f;
        // Longer than FullInterval, so a boss part that only gets full packets is kept.
        const float MirrorTimeout = 2f;

        /// <summary>
        /// Bits of the per-part flag byte. FlagSame is written alone and means no payload follows.
        /// The receiver tests for it with equality, so it is never combined with other bits.
        /// </summary>
        const byte FlagVisible = 1;
        const byte FlagFlipX = 2;
        const byte FlagFlipY = 4;
        const byte FlagSprite = 8;
        const byte FlagSame = 16;
        const byte FlagFlat = 32;

        /// <summary>
        /// Kind byte written at the end of every FriendState packet. BoxNone means nothing else
        /// follows it.
        /// </summary>
        const byte BoxNone = 0;
        const byte BoxCircle = 1;
        const byte BoxRect = 2;

        /// <summary>
        /// Set by the constructor, so the most recently built instance is the one reachable here.
        /// </summary>
        internal static FriendSync Instance;

        readonly NetSession _net;
        /// <summary>
        /// Sender-side state per local object, keyed by GetInstanceID. ApplyMirrorDamage also uses
        /// it to find the real object behind an id the partner hit.
        /// </summary>
        readonly Dictionary<int, Sent> _sent = new Dictionary<int, Sent>();
        internal int SentCount { get; private set; }

        /// <summary>
        /// Receiver-side shells, keyed by the partner's instance id as it arrived in the packet.
        /// </summary>
        readonly Dictionary<int, Mirror> _mirrors = new Dictionary<int, Mirror>();
        internal int MirrorCount => _mirrors.Count;

        /// <summary>
        /// Unscaled-time deadlines that start at 0, so the first send after start is a full one.
        /// </summary>
        float _nextSend, _nextFull;

        public FriendSync(NetSession net)
        {
            Instance = this;
            _net = net;
            _net.OnGamePacket += HandlePacket;
        }

        /// <summary>
        /// True only when connected, the partner's state is known, the local scene kind is not
        /// None, a client's scene is ready, and the partner reports the same build index as the
        /// active scene.
        /// </summary>
        bool PartnerHere()
        {
            if (!_net.IsConnected || !_net.HasRemoteState) return false;
            if (RunSync.CurrentSceneKind() == SceneKind.None) return false;
            if (CoopState.IsClient && !RunSync.ClientSceneReady) return false;
            return _net.RemoteState.Scene == (short)SceneManager.GetActiveScene().buildIndex;
        }

        /// <summary>
        /// Objects registered by OnLocalSpawn while CapturingTractor is set. LocalFriends drops
        /// entries that are destroyed or inactive.
        /// </summary>
        internal static readonly List<GameObject> ExtraMirrored = new List<GameObject>();
        internal static bool CapturingTractor;

        internal static void OnLocalSpawn(GameObject go)
        {
            // Spawns that have a Projectile anywhere below them, inactive children included, are
            // ignored, as are spawns made while capture is off.
            if (!CapturingTractor || go == null || go.GetComponentInChildren<Atomicrops.Core.GunSystem.Projectile>(true) != null) return;
            if (!ExtraMirrored.Contains(go)) ExtraMirrored.Add(go);
            Plugin.Log.LogInfo("[Friends] Trator do jogador local no espelho: " + go.name + ".");
        }

        /// <summary>
        /// Lazy iterator: the RemoveAll prune runs only once enumeration starts. Extra objects come
        /// first, then spawned friends; a friend whose model has a non-spouse Def is skipped, while
        /// one with no model or Def is kept.
        /// </summary>
        static IEnumerable<GameObject> LocalFriends()
        {
            if (!GameStateManager.IsGameLevel()) yield break;
            ExtraMirrored.RemoveAll(g => g == null || !g.activeInHierarchy);
            foreach (var g in ExtraMirrored) yield return g;
            var manager = FriendsManager.I;
            var spawned = manager != null ? manager.GetSpawnedFriends() : null;
            if (spawned == null) yield break;
            foreach (var go in spawned.Values)
            {
                if (go == null || !go.activeInHierarchy) continue;
                var def = go.GetComponent<IHasFriendModel>()?.GetModel()?.Def;
                if (def != null && !def.IsSpouse) continue;
                yield return go;
            }
        }

        /// <summary>
        /// True when t is a tracked object's transform or any descendant of it. Each call
        /// enumerates LocalFriends again, which also prunes ExtraMirrored.
        /// </summary>
        internal static bool IsLocalFriendObject(Transform t)
        {
            if (t == null) return false;
            foreach (var friend in LocalFriends())
            {
                if (t.IsChildOf(friend.transform)) return true;
            }
            return false;
        }

        /// <summary>
        /// Stamped whenever a boss-channel packet arrives. The start value keeps BossMirrorActive
        /// false until the first one, and it stays true for 2 s after the last.
        /// </summary>
        internal static float LastBossMirror = -100f;
        internal static bool BossMirrorActive => Time.unscaledTime - LastBossMirror < MirrorTimeout;

        static IEnumerable<GameObject> BossMirrorObjects()
        {
            // Only the host sends boss parts; on a client this yields nothing.
            if (!CoopState.IsHost) yield break;
            foreach (var go in BossSync.HostMirrorObjects())
            {
                if (go != null && go.activeInHierarchy) yield return go;
            }
        }

        /// <summary>
        /// Boss-channel packets can be dropped when nothing changed, and only they can carry a
        /// hitbox.
        /// </summary>
        const byte ChannelFriend = 0;
        const byte ChannelBoss = 1;

        public void Tick()
        {
            // Runs before the partner check so shells keep following their targets and still time
            // out while nothing is being sent.
            UpdateMirrors();
            if (!PartnerHere())
            {
                // Forgetting all sender state means that when the partner returns, each object
                // starts with HasSent false and a renderer list due for re-reading, so its first
                // packet is whole.
                _sent.Clear();
                SentCount = 0;
                return;
            }
            if (Time.unscaledTime < _nextSend) return;
            _nextSend = Time.unscaledTime + SendInterval;
            // Example: at t=0 both deadlines are 0, so the send is full and the next full one is
            // due at 1.0. The sends in between, spaced at least 0.1 s apart, are partial.
            bool full = Time.unscaledTime >= _nextFull;
            if (full) _nextFull = Time.unscaledTime + FullInterval;

            // Ids seen in this send. Entries of _sent that are not seen here are dropped below.
            var alive = new HashSet<int>();
            foreach (var item in LocalFriends().Select(g => new KeyValuePair<GameObject, byte>(g, ChannelFriend))
                                .Concat(BossMirrorObjects().Select(g => new KeyValuePair<GameObject, byte>(g, ChannelBoss))))
            {
                var go = item.Key;
                int id = go.GetInstanceID();
                alive.Add(id);
                // A new Sent has NextListRefresh 0, so its renderer list is read right away in the
                // block below.
                if (!_sent.TryGetValue(id, out var s)) _sent[id] = s = new Sent();
                s.Go = go;
                s.Channel = item.Value;
                bool wholeState = full;
                // What is collected changes all the time: new renderers pool in when a friend or the boss fights. The list is
                // re-read every 1s and rebuilds the sprite state when it changed, so a new renderer still ships its sprite.
                if (Time.unscaledTime >= s.NextListRefresh)
                {
                    s.NextListRefresh = Time.unscaledTime + FullInterval;
                    var collected = go.GetComponentsInChildren<SpriteRenderer>(true);
                    // The length check is a shortcut. SequenceEqual then compares the renderer
                    // references one by one, in order.
                    if (collected.Length != s.Renderers.Length || !collected.SequenceEqual(s.Renderers))
                    {
                        s.Renderers = collected;
                        // New per-part arrays match the new renderer count. wholeState forces
                        // every part's sprite and pose out anyway, so the emptied history never
                        // causes a FlagSame.
                        s.LastSprite = new string[collected.Length];
                        s.LastHash = new int[collected.Length];
                        wholeState = true;
                    }
                }
                SendFriend(id, go, s, wholeState, item.Value);
            }

            // ToList copies the keys first, because removing from the dictionary while enumerating
            // it would throw.
            foreach (var id in _sent.Keys.Where(k => !alive.Contains(k)).ToList()) _sent.Remove(id);
            // Counts the distinct objects sent this round, friends and boss parts together.
            SentCount = alive.Count;
        }

        class Sent
        {
            public GameObject Go;
            public byte Channel;
            /// <summary>
            /// LastRoot and HasSent decide whether the root moved enough to count as a change in
            /// SendFriend.
            /// </summary>
            public Vector2 LastRoot;
            public bool HasSent;
            public float NextListRefresh;
            public SpriteRenderer[] Renderers = new SpriteRenderer[0];
            public string[] LastSprite = new string[0];
            /// <summary>Hash of the last pose sent per part: a body with no animation moves nothing, so it is not sent again.</summary>
            public int[] LastHash = new int[0];
            /// <summary>Controller component of each renderer's object, cached: what flat colour the game applied now.</summary>
            public SpriteControllerElement[] Elements = new SpriteControllerElement[0];
        }

        internal static int FlatSent, FlatApplied;

        /// <summary>
        /// Harmony field accessors for private fields of SpriteControllerElement, resolved by name
        /// once, when the class is initialised.
        /// </summary>
        static readonly AccessTools.FieldRef<SpriteControllerElement, SpriteControllerElement.States> ElemState =
            AccessTools.FieldRefAccess<SpriteControllerElement, SpriteControllerElement.States>("_state");
        static readonly AccessTools.FieldRef<SpriteControllerElement, Color> ElemBlinkColor =
            AccessTools.FieldRefAccess<SpriteControllerElement, Color>("_blinkColor");
        static readonly AccessTools.FieldRef<SpriteControllerElement, Color> ElemOverrideColor =
            AccessTools.FieldRefAccess<SpriteControllerElement, Color>("_colorOverride");
        static readonly AccessTools.FieldRef<SpriteControllerElement, Material> ElemOriginalMat =
            AccessTools.FieldRefAccess<SpriteControllerElement, Material>("_originalMat");

        /// <summary>
        /// Reallocating when the renderer count changed drops every cached entry. A slot is
        /// refetched when it is empty or belongs to another object, so a renderer without an
        /// element is looked up again on each call.
        /// </summary>
        static SpriteControllerElement ElementOf(Sent s, int i, SpriteRenderer r)
        {
            if (s.Elements.Length != s.Renderers.Length) s.Elements = new SpriteControllerElement[s.Renderers.Length];
            var element = s.Elements[i];
            if (element == null || element.gameObject != r.gameObject)
                s.Elements[i] = element = r.GetComponent<SpriteControllerElement>();
            return element;
        }

        /// <summary>Colour the game is applying to this renderer right now (white flash, stat blink, override), if any.</summary>
        static bool FlatColorOf(Sent s, int i, SpriteRenderer r, out Color32 color)
        {
            // Blinking is checked first, so it wins when the ColorOverride bit is set too. With
            // neither bit set, no flat colour is reported.
            color = default;
            var element = ElementOf(s, i, r);
            if (element == null) return false;
            var state = ElemState(element);
            if ((state & SpriteControllerElement.States.Blinking) != 0) color = ElemBlinkColor(element);
            else if ((state & SpriteControllerElement.States.ColorOverride) != 0) color = ElemOverrideColor(element);
            else return false;
            return true;
        }

        /// <summary>
        /// Returns null when the manager is missing or the lookup throws. The receiver then falls
        /// back to the part's base material.
        /// </summary>
        static Material FlatMaterial(Color32 c)
        {
            try
            {
                var manager = MaterialManager.I;
                return manager != null ? manager.GetFlatColorMat(c) : null;
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Uses the element's stored _originalMat when there is one, and otherwise the renderer's
        /// current shared material. Its name becomes the receiver's base material.
        /// </summary>
        static Material OriginalMaterial(Sent s, int i, SpriteRenderer r)
        {
            var element = ElementOf(s, i, r);
            var mat = element != null ? ElemOriginalMat(element) : null;
            return mat != null ? mat : r.sharedMaterial;
        }

        /// <summary>
        /// Wire layout: id int, channel byte, root Vector2, full bool, part count ushort, then per
        /// part a flag byte and an optional payload, then the hitbox block. HandlePacket reads it
        /// in exactly this order.
        /// </summary>
        void SendFriend(int id, GameObject go, Sent s, bool full, byte channel)
        {
            var writer = PacketIO.Begin(PacketType.FriendState, out var ms);
            var rootPos = (Vector2)go.transform.position;
            // The threshold is on the squared distance, so the root must move about 0.032 units
            // before it counts as moved.
            bool rootMoved = !s.HasSent || (rootPos - s.LastRoot).sqrMagnitude >= 0.001f;
            s.LastRoot = rootPos;
            s.HasSent = true;
            bool anyChange = full || rootMoved;

            writer.Write(id);
            writer.Write(channel);
            PacketIO.WriteVector2(writer, rootPos);
            writer.Write(full);
            writer.Write((ushort)s.Renderers.Length);
            for (int i = 0; i < s.Renderers.Length; i++)
            {
                var r = s.Renderers[i];
                // A destroyed renderer is sent as flag 0. The receiver reads that as invisible
                // with no sprite and disables the part.
                if (r == null) { writer.Write((byte)0); continue; }
                string spriteKey = SpriteKey(r.sprite);
                bool spriteChanged = full || spriteKey != s.LastSprite[i];
                s.LastSprite[i] = spriteKey;

                byte flags = 0;
                // Visible needs the renderer enabled, its object active in the hierarchy, and a
                // sprite.
                if (r.enabled && r.gameObject.activeInHierarchy && r.sprite != null) flags |= FlagVisible;
                if (r.flipX) flags |= FlagFlipX;
                if (r.flipY) flags |= FlagFlipY;
                if (spriteChanged) flags |= FlagSprite;
                Color32 flat;
                if (FlatColorOf(s, i, r, out flat))
                {
                    flags |= FlagFlat;
                    FlatSent++;
                    Plugin.LogOnce("mirror-flat-sent", $"[Friends] Piscar de golpe enviado no espelho ({go.name}).");
                }
                var t = r.transform;
                var local = (Vector2)t.position - rootPos;
                var tint = (Color32)r.color;
                // Pose hash: positions and scale are rounded to 1/64 unit and rotation to a
                // quarter degree. Motion below roughly 1/128 unit can round to the same value, so
                // the part is not resent.
                int hash = flags;
                hash = hash * 31 + Mathf.RoundToInt(local.x * 64); hash = hash * 31 + Mathf.RoundToInt(local.y * 64);
                hash = hash * 31 + Mathf.RoundToInt(t.eulerAngles.z * 4); hash = hash * 31 + Mathf.RoundToInt(t.lossyScale.x * 64);
                hash = hash * 31 + Mathf.RoundToInt(t.lossyScale.y * 64); hash = hash * 31 + r.sortingLayerID;
                hash = hash * 31 + r.sortingOrder; hash = hash * 31 + (tint.r | tint.g << 8 | tint.b << 16 | tint.a << 24);
                if ((flags & FlagFlat) != 0) hash = hash * 31 + (flat.r | flat.g << 8 | flat.b << 16 | flat.a << 24);

                // FlagSame is sent only on a partial packet when the sprite is unchanged and the
                // hash matches the last one.
                if (!full && !spriteChanged && s.LastHash[i] == hash)
                {
                    writer.Write(FlagSame);
                    continue;
                }
                anyChange = true;
                s.LastHash[i] = hash;

                writer.Write(flags);
                // Sent when the part is visible or its sprite changed. An invisible part with an
                // unchanged sprite sends only its flags, and the receiver disables it under the
                // same test.
                if ((flags & FlagVisible) != 0 || spriteChanged)
                {
                    // Offsets are relative to the root, so the receiver can slide the root
                    // smoothly and the parts move with it.
                    PacketIO.WriteVector2(writer, (Vector2)t.position - rootPos);
                    writer.Write(t.eulerAngles.z);
                    PacketIO.WriteVector2(writer, t.lossyScale);
                    writer.Write(r.sortingLayerID);
                    writer.Write((short)r.sortingOrder);
                    // Tint plus the game's shader overrides: a state those left while nobody looked must not stay behind.
                    writer.Write(tint.r); writer.Write(tint.g); writer.Write(tint.b); writer.Write(tint.a);
                    if ((flags & FlagFlat) != 0) { writer.Write(flat.r); writer.Write(flat.g); writer.Write(flat.b); writer.Write(flat.a); }
                    if (spriteChanged)
                    {
                        // A null key goes out as empty, and FindSprite returns null for an empty
                        // key.
                        writer.Write(spriteKey ?? "");
                        var mat = OriginalMaterial(s, i, r);
                        // The material travels by name only. The receiver resolves it with
                        // FindMaterial and keeps it as the part's base.
                        writer.Write(mat != null ? mat.name : "");
                    }
                }
            }
            // Unchanged partial boss packets are skipped. Friend packets go out every interval
            // even when unchanged, which keeps the receiver's LastUpdate fresh.
            if (!full && !anyChange && channel == ChannelBoss) return;
            // A hitbox is written only on full boss packets for secondary mirror objects. Every
            // other packet ends with a BoxNone byte.
            WriteHitbox(writer, go, rootPos, full && channel == ChannelBoss && BossSync.IsSecondaryMirror(go));
            // Sent unreliably: a lost packet's state is resent by the next full packet within
            // about 1 s.
            _net.SendToPeer(ms, reliable: false);
        }

        static void WriteHitbox(BinaryWriter w, GameObject go, Vector2 root, bool want)
        {
            // Uses the first active, enabled, non-player DamageReceiver. With no such receiver or
            // no collider, only BoxNone is written.
            var receiver = want ? go.GetComponentsInChildren<DamageReceiver>(false).FirstOrDefault(d => !d.IsPlayer && d.isActiveAndEnabled) : null;
            var col = receiver != null ? receiver.GetCollider() : null;
            // BoxCircle is a circle, whose radius is scaled by the collider's world x scale. BoxRect
            // is a box, using the world bounds size.
            byte kind = col is CircleCollider2D ? BoxCircle : col != null ? BoxRect : BoxNone;
            w.Write(kind);
            if (kind == BoxNone) return;
            // Block layout: object layer int, damage layer byte, collider centre offset from the
            // root, then a radius float or a size Vector2.
            w.Write(col.gameObject.layer);
            w.Write((byte)receiver.DamageLayer_);
            var b = col.bounds;
            PacketIO.WriteVector2(w, (Vector2)b.center - root);
            // Example: a radius of 0.5 on an object with world x scale -2 is sent as 1.0.
            if (kind == BoxCircle) w.Write(((CircleCollider2D)col).radius * Mathf.Abs(col.transform.lossyScale.x));
            else PacketIO.WriteVector2(w, (Vector2)b.size);
        }

        void ReadHitbox(BinaryReader r, int id, Mirror m)
        {
            // Every field is read before the existing-hitbox check, so the reader stays aligned
            // even when the data goes unused.
            byte kind = r.ReadByte();
            if (kind == BoxNone) return;
            int layer = r.ReadInt32();
            var damageLayer = (DamageLayer)r.ReadByte();
            var off = PacketIO.ReadVector2(r);
            float radius = 0f;
            Vector2 size = Vector2.zero;
            if (kind == BoxCircle) radius = r.ReadSingle(); else size = PacketIO.ReadVector2(r);
            // Only the first hitbox is built per shell; later hitbox data for it is read and
            // ignored.
            if (m.Hitbox != null) return;
            var hitbox = new GameObject("MirrorHitbox");
            // Built inactive so the layer, collider, body and damage layer are all set before the
            // components activate.
            hitbox.SetActive(false);
            hitbox.transform.SetParent(m.Root.transform, false);
            // Placed from the root's current position, which may still lag behind the target, and
            // then carried along as a child of the root.
            hitbox.transform.position = (Vector2)m.Root.transform.position + off;
            hitbox.layer = layer;
            if (kind == BoxCircle) hitbox.AddComponent<CircleCollider2D>().radius = radius;
            else hitbox.AddComponent<BoxCollider2D>().size = size;
            // Gives the collider a Rigidbody2D that physics does not move, so it sits still on the
            // shell.
            hitbox.AddComponent<Rigidbody2D>().isKinematic = true;
            var receiver = hitbox.AddComponent<DamageReceiver>();
            receiver.DamageLayer_ = damageLayer;
            hitbox.SetActive(true);
            // Hits on the shell are not applied locally; they are only forwarded to the owner with
            // the partner's id.
            receiver.OnDamageReceived += (s, a) => SendMirrorDamage(id, a);
            m.Hitbox = hitbox;
        }

        /// <summary>
        /// Only damage attributed to the local player is forwarded. It goes reliably because a
        /// dropped hit would not be resent.
        /// </summary>
        void SendMirrorDamage(int id, DamageEventArg a)
        {
            if (a?.DamageInfo == null) return;
            if (!EnemyDoDamagePatch.IsFromLocalPlayer(a)) return;
            var writer = PacketIO.Begin(PacketType.MirrorDamage, out var ms);
            writer.Write(id);
            writer.Write(a.DamageInfo.Amount);
            writer.Write(a.DamageInfo.Knockback);
            PacketIO.WriteVector2(writer, a.ContactEventArg != null ? a.ContactEventArg.Direction : Vector2.zero);
            _net.SendToPeer(ms, reliable: true);
            MirrorDamageSent++;
        }

        void ApplyMirrorDamage(int id, int amount, float knockback, Vector2 dir)
        {
            // Acts only on the host, and only for an id still in _sent, that is, an object
            // included in the last send while the partner was present.
            if (!CoopState.IsHost || !_sent.TryGetValue(id, out var s) || s.Go == null || !s.Go.activeInHierarchy) return;
            var enemy = s.Go.GetComponentInChildren<Enemy>();
            if (enemy != null)
            {
                // A dead enemy takes no damage, but the hit is still counted as applied.
                if (!enemy.GetIsDead()) enemy.DoDamage(amount, knockback, dir);
                MirrorDamageApplied++;
                return;
            }
            var receiver = s.Go.GetComponentsInChildren<DamageReceiver>(false).FirstOrDefault(d => !d.IsPlayer);
            // Without an Enemy, the receiver's OnDamageReceived backing field is read by
            // reflection and its delegate is invoked directly with a built event argument.
            var field = receiver != null ? AccessTools.Field(typeof(DamageReceiver), "OnDamageReceived") : null;
            var handler = field != null ? field.GetValue(receiver) as Action<object, DamageEventArg> : null;
            if (handler == null) return;
            handler(receiver, new DamageEventArg
            {
                DamageInfo = new DamageInfo { Amount = amount, Knockback = knockback },
                ContactEventArg = new DamageContactEventArg { Direction = dir, Position = receiver.GetCenter(), Receiver = receiver }
            });
            MirrorDamageApplied++;
        }
        internal int MirrorDamageSent, MirrorDamageApplied;

        static string SpriteKey(Sprite s)
        {
            // Key is the texture name, a slash, and the sprite name, or the sprite name alone when
            // there is no texture. Both sides build keys with this method, so they match.
            if (s == null) return "";
            return s.texture != null ? s.texture.name + "/" + s.name : s.name;
        }

        void HandlePacket(PacketType type, BinaryReader r)
        {
            if (type == PacketType.MirrorDamage)
            {
                int id = r.ReadInt32();
                int amount = r.ReadInt32();
                float knockback = r.ReadSingle();
                var dir = PacketIO.ReadVector2(r);
                ApplyMirrorDamage(id, amount, knockback, dir);
                return;
            }
            if (type != PacketType.FriendState) return;
            int friendId = r.ReadInt32();
            byte channel = r.ReadByte();
            // Stamped before the scene check, so BossMirrorActive turns on even for a packet that
            // is then discarded.
            if (channel == ChannelBoss) LastBossMirror = Time.unscaledTime;
            var root = PacketIO.ReadVector2(r);
            bool full = r.ReadBoolean();
            int count = r.ReadUInt16();

            // The header is read first. Shells are not kept while the partner is away.
            if (!PartnerHere()) { ClearMirrors(); return; }
            // A null Root covers a shell whose GameObject Unity has already destroyed, for example
            // on a scene change.
            if (!_mirrors.TryGetValue(friendId, out var m) || m.Root == null)
            {
                m = new Mirror { Root = new GameObject("AtomicropsOnline_PartnerFriend_" + friendId) };
                // A new root starts at the target, so it does not slide in from the world origin.
                m.Root.transform.position = root;
                _mirrors[friendId] = m;
                Plugin.Log.LogInfo($"[Friends] Amigo do parceiro apareceu ({count} partes).");
            }
            m.Target = root;
            m.LastUpdate = Time.unscaledTime;

            // Parts only grow. Parts beyond the current count are disabled below, not destroyed.
            while (m.Parts.Count < count)
            {
                var partGo = new GameObject("Part" + m.Parts.Count);
                partGo.transform.SetParent(m.Root.transform, false);
                var sr = partGo.AddComponent<SpriteRenderer>();
                sr.enabled = false;
                m.Parts.Add(sr);
                m.Offsets.Add(Vector2.zero);
            }
            for (int i = count; i < m.Parts.Count; i++)
            {
                if (m.Parts[i] != null) m.Parts[i].enabled = false;
            }
            for (int i = 0; i < count; i++)
            {
                byte flags = r.ReadByte();
                var sr = m.Parts[i];
                // An unchanged part keeps everything it was last given.
                if (flags == FlagSame) continue;
                bool visible = (flags & FlagVisible) != 0;
                bool hasState = (flags & FlagSprite) != 0;
                // Matches the sender, which writes no payload for a part that is invisible and has
                // an unchanged sprite.
                if (!visible && !hasState) { sr.enabled = false; continue; }

                var local = PacketIO.ReadVector2(r);
                float z = r.ReadSingle();
                var scale = PacketIO.ReadVector2(r);
                int layer = r.ReadInt32();
                short order = r.ReadInt16();
                var tint = new Color32(r.ReadByte(), r.ReadByte(), r.ReadByte(), r.ReadByte());
                bool flat = (flags & FlagFlat) != 0;
                Color32 flatColor = flat ? new Color32(r.ReadByte(), r.ReadByte(), r.ReadByte(), r.ReadByte()) : default;
                while (m.BaseMats.Count <= i) m.BaseMats.Add(null);
                if (hasState)
                {
                    string spriteName = r.ReadString();
                    string matName = r.ReadString();
                    sr.sprite = FindSprite(spriteName);
                    var mat = FindMaterial(matName);
                    // An unresolved material name leaves the previous base material in place.
                    if (mat != null) m.BaseMats[i] = mat;
                }
                if (flat) { FlatApplied++; Plugin.LogOnce("mirror-flat-got", "[Friends] Piscar de golpe desenhado no espelho."); }
                // While the flat bit is set, the flat-colour material replaces the base; the next
                // packet without it switches back to BaseMats[i]. A null result leaves the current
                // material unchanged.
                var wantMat = flat ? FlatMaterial(flatColor) : m.BaseMats[i];
                if (wantMat != null && sr.sharedMaterial != wantMat) sr.sharedMaterial = wantMat;
                m.Offsets[i] = local;
                var pt = sr.transform;
                pt.rotation = Quaternion.Euler(0f, 0f, z);
                pt.localScale = new Vector3(scale.x, scale.y, 1f);
                // Positioned at once rather than waiting for UpdateMirrors, which moves only
                // enabled parts.
                pt.position = (Vector2)m.Root.transform.position + local;
                sr.flipX = (flags & FlagFlipX) != 0;
                sr.flipY = (flags & FlagFlipY) != 0;
                sr.sortingLayerID = layer;
                sr.sortingOrder = order;
                sr.color = tint;
                // The part shows only when it is visible and its sprite key resolved to a loaded
                // sprite.
                sr.enabled = visible && sr.sprite != null;
            }
            // The hitbox block is last in the packet, matching WriteHitbox at the end of
            // SendFriend.
            ReadHitbox(r, friendId, m);
        }

        void UpdateMirrors()
        {
            if (_mirrors.Count == 0) return;
            const float FollowSpeed = 15f;
            // Frame-rate independent easing. At 60 fps, deltaTime ≈ 0.0167 gives factor ≈ 1 −
            // e^−0.25 ≈ 0.22, so the root covers about 22% of the remaining gap each frame.
            // Time.deltaTime is scaled, while the timeout runs on unscaled time.
            float factor = 1f - Mathf.Exp(-FollowSpeed * Time.deltaTime);
            List<int> stale = null;
            foreach (var kvp in _mirrors)
            {
                var m = kvp.Value;
                // A shell becomes stale when its root is gone or no packet for it has arrived for
                // over MirrorTimeout seconds.
                if (m.Root == null || Time.unscaledTime - m.LastUpdate > MirrorTimeout)
                {
                    (stale ?? (stale = new List<int>())).Add(kvp.Key);
                    continue;
                }
                var current = (Vector2)m.Root.transform.position;
                // More than five units away is a jump, not a step: snap there instead of sliding across the screen.
                current = (current - m.Target).sqrMagnitude > 25f ? m.Target : Vector2.Lerp(current, m.Target, factor);
                m.Root.transform.position = current;
                for (int i = 0; i < m.Parts.Count; i++)
                {
                    // Disabled parts are left where they are; a packet that enables a part
                    // positions it directly.
                    if (m.Parts[i] != null && m.Parts[i].enabled) m.Parts[i].transform.position = current + m.Offsets[i];
                }
            }
            if (stale == null) return;
            foreach (int key in stale)
            {
                // Destroying the root also removes its parts and any hitbox, since they are all
                // its children.
                if (_mirrors[key].Root != null) UnityEngine.Object.Destroy(_mirrors[key].Root);
                _mirrors.Remove(key);
                Plugin.Log.LogInfo("[Friends] Amigo do parceiro sumiu.");
            }
        }

        /// <summary>
        /// Destroys every shell. HandlePacket calls this when a packet arrives while the partner is
        /// not in the same scene.
        /// </summary>
        internal void ClearMirrors()
        {
            foreach (var m in _mirrors.Values)
            {
                if (m.Root != null) UnityEngine.Object.Destroy(m.Root);
            }
            _mirrors.Clear();
        }

        /// <summary>
        /// One shell per partner object. Parts and Offsets run in parallel by index, and BaseMats
        /// may be shorter than both.
        /// </summary>
        class Mirror
        {
            public GameObject Root;
            public readonly List<SpriteRenderer> Parts = new List<SpriteRenderer>();
            public readonly List<Vector2> Offsets = new List<Vector2>();
            public Vector2 Target;
            public float LastUpdate;
            public GameObject Hitbox;
            public readonly List<Material> BaseMats = new List<Material>();
        }

        /// <summary>
        /// Static caches shared by all instances, rebuilt at most every 5 s of unscaled time.
        /// </summary>
        static Dictionary<string, Sprite> _sprites;
        static float _nextSpriteScan;
        static Dictionary<string, Material> _materials;
        static float _nextMaterialScan;

        static Sprite FindSprite(string key)
        {
            if (string.IsNullOrEmpty(key)) return null;
            // A cached entry is used only while its sprite is still alive. A destroyed one falls
            // through to a rescan.
            if (_sprites != null && _sprites.TryGetValue(key, out var s) && s != null) return s;
            // Unloaded sprites simply are not in the result: a cached scan must be redone, or the first frame of an animation would be skipped for good.
            if (_sprites == null || Time.unscaledTime >= _nextSpriteScan)
            {
                // Example: a miss at t=10 rescans, a miss at t=12 returns null without scanning,
                // and a miss at t=15 rescans again. Sprites with the same key overwrite each
                // other, so the last one found wins.
                _nextSpriteScan = Time.unscaledTime + 5f;
                _sprites = new Dictionary<string, Sprite>();
                foreach (var sprite in Resources.FindObjectsOfTypeAll<Sprite>())
                {
                    if (sprite != null) _sprites[SpriteKey(sprite)] = sprite;
                }
                if (_sprites.TryGetValue(key, out s)) return s;
            }
            Plugin.LogOnce("friend-sprite-" + key, "[Friends] Sprite não encontrado: " + key);
            return null;
        }

        static Material FindMaterial(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            // Same caching as FindSprite, but the first material found under a name is kept, and a
            // miss is not logged.
            if (_materials != null && _materials.TryGetValue(name, out var m) && m != null) return m;
            if (_materials == null || Time.unscaledTime >= _nextMaterialScan)
            {
                _nextMaterialScan = Time.unscaledTime + 5f;
                _materials = new Dictionary<string, Material>();
                foreach (var material in Resources.FindObjectsOfTypeAll<Material>())
                {
                    if (material != null && !_materials.ContainsKey(material.name)) _materials[material.name] = material;
                }
                if (_materials.TryGetValue(name, out m)) return m;
            }
            return null;
        }
    }
}
