using System;
using System.Collections.Generic;
using HarmonyLib;
using SharedLib;
using Atomicrops.Core.DamageSystem;
using Atomicrops.Game.Player;
using Atomicrops.Game.Player.PlayerGun;
using Atomicrops.Scripts.Art.Player;
using UnityEngine;
using AtomicropsOnline.Coop;
using AtomicropsOnline.Net;

namespace AtomicropsOnline.Sync
{
    /// <summary>
    /// Brings the body of the second player to the game.
    ///
    /// Appearance: every client sends a little packet when the local character,
    /// its skin or its gun changes. The receiver looks up the matching asset by name
    /// and hands it to the remote avatar.
    /// </summary>
    public class PlayerSync
    {
        private readonly NetSession _session;
        private RemotePlayer _remotePlayer;

        // The remote character is remembered even when the avatar does not exist: appearance
        // packets can arrive before the scene is ready.
        private int _remoteSkin;
        private int _remoteGun;

        /// <summary>
        /// Minimum gap in seconds between two relayed hits.
        /// </summary>
        private const float HitCooldown = 0.3f;
        private float _nextHitAllowed;
        private float _nextParticles;

        private static readonly AccessTools.FieldRef<PlayerArtSwapController, PlayerDef> CurrentDefRef =
            AccessTools.FieldRefAccess<PlayerArtSwapController, PlayerDef>("_current");
        private static readonly AccessTools.FieldRef<PlayerArtSwapController, int> CurSkinIdxRef =
            AccessTools.FieldRefAccess<PlayerArtSwapController, int>("_curSkinIdx");

        public RemotePlayer RemotePlayer => _remotePlayer;

        public PlayerSync(NetSession session)
        {
            _session = session;
            _session.OnConnected += ResetState;
            _session.OnPeerLost += DestroyRemotePlayer;
            _session.OnPlayerState += OnPlayerStateReceived;
            _session.OnGamePacket += HandlePacket;
        }

        private void ResetState()
        {
            // The sent values are reset to impossible ones (-1, empty name) so the first Tick
            // after a connect always sends the appearance, even for skin 0 or no gun.
            _lastSentCharacter = "";
            _lastSentSkin = -1;
            _lastSentGun = -1;
            _remoteCharacter = "";
            _remoteSkin = 0;
            _remoteGun = 0;
            DestroyRemotePlayer();
        }

        private string _lastSentCharacter = "";
        private int _lastSentSkin = -1;
        private int _lastSentGun = -1;

        // Last particle snapshot received from the partner, remembered even without an avatar:
        // EnsureRemotePlayer applies it when the body comes to life. The snapshot is sent
        // when it changes, and in full every 2s.
        private HashSet<string> _remoteParticles = new HashSet<string>();
        private float _nextParticlesFull;
        private string _lastParticles = "";

        public void Tick(PlayerComp local)
        {
            if (!_session.IsConnected || local == null) return;

            // Apply the received state first, so the avatar that is created this frame is
            // already shown in the right place.
            if (_remotePlayer == null && _session.HasRemoteState)
            {
                EnsureRemotePlayer();
                // EnsureRemotePlayer can still leave the avatar missing if the scene is not ready.
                if (_remotePlayer != null)
                {
                    var s = _session.RemoteState;
                    _remotePlayer.SetTargetState(s.Position, s.Velocity, s.Aim, s.IsMoving);
                }
            }
            // Downed state is applied every tick, not only when a state packet arrives.
            if (_remotePlayer != null && _session.HasRemoteState)
                _remotePlayer.SetDowned(_session.RemoteState.IsDowned);

            SendParticles(local);

            var ctrl = local.GetComponent<PlayerArtSwapController>();
            if (ctrl == null) return;

            var def = CurrentDefRef(ctrl);
            int skin = CurSkinIdxRef(ctrl);
            string character = def != null ? def.name : "";

            int gun = CurrentGunDefId();
            // Nothing is sent while the character name is empty. A change in any one of the three
            // values sends all three.
            if (!string.IsNullOrEmpty(character) && (character != _lastSentCharacter || skin != _lastSentSkin || gun != _lastSentGun))
            {
                _lastSentCharacter = character;
                _lastSentSkin = skin;
                _lastSentGun = gun;
                var pw = PacketIO.Begin(PacketType.PlayerSkin, out var ms);
                pw.Write(character);
                pw.Write(skin);
                pw.Write(gun);
                _session.SendToPeer(ms, reliable: true);
            }
        }

        // Particles emitting on the avatar, except those under the gun group. The list is
        // checked every 0.2s and sent when it changes; the receiver renders them from its
        // own instances.
        private void SendParticles(PlayerComp local)
        {
            // Unscaled time keeps particle checks running while the game's time scale is changed.
            if (Time.unscaledTime < _nextParticles) return;
            _nextParticles = Time.unscaledTime + 0.2f;

            var rig = local.GetComponentInChildren<PlayerArtSwappable>(true);
            var gunCtrl = local.GetComponentInChildren<PlayerGunController>(true);
            var gunGrp = gunCtrl != null ? gunCtrl.GunGrp : null;
            var list = new List<string>();
            foreach (var ps in local.GetComponentsInChildren<ParticleSystem>(false))
            {
                if (ps == null || !ps.isEmitting) continue;
                if (!ps.emission.enabled || ps.particleCount == 0) continue;
                // Child particle systems go with their parent: only the topmost one on the
                // avatar is listed.
                var parentPs = ps.transform.parent != null
                    ? ps.transform.parent.GetComponentInParent<ParticleSystem>() : null;
                // A parent particle system outside the local player does not count, so the child
                // is still listed.
                if (parentPs != null && parentPs.transform.IsChildOf(local.transform)) continue;
                if (gunGrp != null && ps.transform.IsChildOf(gunGrp)) continue;
                list.Add(RemotePlayer.ParticlePath(local.transform,
                    rig != null ? rig.transform : null, ps.transform));
            }
            // Ordinal sorting makes the joined string independent of hierarchy order, so the same
            // set of emitters never counts as a change.
            list.Sort(StringComparer.Ordinal);
            string joined = string.Join("|", list.ToArray());
            bool due = Time.unscaledTime >= _nextParticlesFull;
            // An unchanged list is still sent once the 2s full period has run out. Any send
            // restarts that period.
            if (joined == _lastParticles && !due) return;
            _lastParticles = joined;
            _nextParticlesFull = Time.unscaledTime + 2f;

            var pw = PacketIO.Begin(PacketType.PlayerParticles, out var ms);
            // The count is a ushort, so the list is capped at 65535 entries on the wire.
            pw.Write((ushort)list.Count);
            foreach (var s in list) pw.Write(s);
            _session.SendToPeer(ms, reliable: true);
        }

        /// <summary>
        /// Diagnostic: swap the character of the local player without crossing the network.
        /// </summary>
        internal static bool TestSwapCharacter(PlayerComp local, string name)
        {
            var ctrl = local != null ? local.GetComponent<PlayerArtSwapController>() : null;
            var def = RemotePlayer.FindPlayerDef(name);
            if (ctrl == null || def == null) return false;
            CurrentDefRef(ctrl) = def;
            CurSkinIdxRef(ctrl) = 0;
            ctrl.Swap(def, 0);
            return true;
        }

        // Id of the equipped gun's definition. 0 = no gun.
        private static int CurrentGunDefId()
        {
            try
            {
                // Any failure while reading the gun state counts as no gun (0).
                var data = CoopState.Data;
                var model = data != null ? data.Guns.GetGunModel(data.CurrentGunIdx.Get()) : null;
                return model != null && model.Def != null ? model.Def.GetId() : 0;
            }
            catch (Exception)
            { return 0; }
        }

        // Received character is remembered and applied only when the avatar exists: the packet
        // can arrive before the scene is ready.
        private string _remoteCharacter = "";

        private void OnPlayerStateReceived(PlayerStateData state)
        {
            EnsureRemotePlayer();
            if (_remotePlayer == null) return;

            _remotePlayer.SetTargetState(state.Position, state.Velocity, state.Aim, state.IsMoving);
            // Animation context: work, watering, firing and flight.
            _remotePlayer.SetWork(state.Work, state.WorkCoord);
            _remotePlayer.SetWatering(state.Watering, state.WaterCoord);
            // Flag bits read here: 4 firing, 8 flying, 16 energized, 32 blinking, 64 invincible.
            _remotePlayer.SetFiring((state.Flags & PlayerStateData.FlagFiring) != 0);
            _remotePlayer.SetFlying((state.Flags & PlayerStateData.FlagFlying) != 0);
            _remotePlayer.SetEnergized((state.Flags & PlayerStateData.FlagEnergized) != 0, state.Work != 0);
            _remotePlayer.SetBlinking((state.Flags & PlayerStateData.FlagBlinking) != 0);
            _remotePlayer.SetInvincible((state.Flags & PlayerStateData.FlagInvincible) != 0);
            _remotePlayer.SetHealth(state.Health, state.MaxHealth);

            // On downed, the mount is not shown.
            _remotePlayer.SetMounted(state.Mount == 1
                                      && !state.IsDowned);
        }

        private void HandlePacket(PacketType type, System.IO.BinaryReader r)
        {
            switch (type)
            {
                case PacketType.PlayerSkin:
                    // Read in the order Tick writes them: name, skin, gun.
                    _remoteCharacter = r.ReadString();
                    _remoteSkin = r.ReadInt32();
                    _remoteGun = r.ReadInt32();
                    // Only a new character rebuilds the avatar. A skin or gun change on the same
                    // character is applied in place.
                    if (_remotePlayer != null && _remotePlayer.BuiltCharacter != _remoteCharacter)
                    {
                        Plugin.Log.LogInfo("[RemotePlayer] Parceiro trocou de personagem: '" +
                            _remotePlayer.BuiltCharacter + "' -> '" + _remoteCharacter + "'.");
                        DestroyRemotePlayer(); // rebuilt below with the new body
                    }
                    EnsureRemotePlayer();
                    if (_remotePlayer != null)
                    {
                        _remotePlayer.SetSkin(_remoteCharacter, _remoteSkin);
                        _remotePlayer.SetGun(_remoteGun);
                    }
                    break;

                case PacketType.PlayerParticles:
                    // The read order must mirror SendParticles: a ushort count, then that many
                    // strings. Duplicates collapse in the set.
                    int n = r.ReadUInt16();
                    var set = new HashSet<string>();
                    for (int i = 0; i < n; i++) set.Add(r.ReadString());
                    // The set is kept even without an avatar, so EnsureRemotePlayer can apply it
                    // later.
                    _remoteParticles = set;
                    _remotePlayer?.SetParticles(set);
                    break;

                // Hit on the partner's avatar at the host: the client takes it on its own body.
                case PacketType.PlayerHit:
                    ApplyHitFromHost((DamageSourceType)r.ReadByte());
                    break;
            }
        }

        /// <summary>
        /// Creates the partner's avatar when the local player and its art exist.
        /// </summary>
        public void EnsureRemotePlayer()
        {
            if (_remotePlayer != null) return;
            var comp = SingletonSceneScope<PlayerComp>.I;
            // Without the local player and its art, this returns and is tried again on a later
            // call.
            if (comp == null || comp.GetComponentInChildren<PlayerArtSwappable>(true) == null) return;

            // Without a received state, the avatar starts at the local player's position.
            Vector3 pos = _session.HasRemoteState ? _session.RemoteState.Position : comp.transform.position;

            bool host = CoopState.IsHost;

            // Build the avatar straight with the known character, if any.
            PlayerDef preBuilt = string.IsNullOrEmpty(_remoteCharacter) ? null
                : RemotePlayer.FindPlayerDef(_remoteCharacter);
            _remotePlayer = RemotePlayer.Create(comp, pos, host, preBuilt);
            // On the host, hits on the avatar are relayed to the client.
            if (host) _remotePlayer.OnHit += OnRemoteAvatarHit;
            if (!string.IsNullOrEmpty(_remoteCharacter))
                _remotePlayer.SetSkin(_remoteCharacter, _remoteSkin);
            // Gun 0 means no gun, so it is not applied.
            if (_remoteGun != 0) _remotePlayer.SetGun(_remoteGun);
            if (_remoteParticles.Count > 0) _remotePlayer.SetParticles(_remoteParticles);
        }

        /// <summary>
        /// Picks up a hit on the avatar (host only) and sends its source type to the client.
        /// Skipped while the partner is downed and within the hit cooldown.
        /// </summary>
        private void OnRemoteAvatarHit(DamageEventArg arg)
        {
            if (!CoopState.HostReplicating) return;
            if (_session.HasRemoteState && _session.RemoteState.IsDowned) return;
            // The cooldown runs on scaled game time. A hit that comes sooner is dropped, not
            // queued. With hits at 1.00s, 1.20s and 1.35s, the first and third are sent.
            if (Time.time < _nextHitAllowed) return;
            _nextHitAllowed = Time.time + HitCooldown;

            var pw = PacketIO.Begin(PacketType.PlayerHit, out var ms);
            // A missing argument or DamageInfo is sent as source 0.
            pw.Write(arg?.DamageInfo != null
                ? (byte)arg.DamageInfo.SourceType : (byte)0);
            _session.SendToPeer(ms, reliable: true);
        }

        /// <summary>
        /// Takes the damage on the guest player: DealDamage with the source sent by the host.
        /// Amount is always 1.
        /// </summary>
        private static void ApplyHitFromHost(DamageSourceType source)
        {
            if (!CoopState.ClientFollower || !RunSync.ClientSceneReady) return;
            // A guest who is already downed takes no more relayed hits.
            if (RunSyncState.LocalDowned) return; // already out: no more hits
            var comp = SharedLib.SingletonSceneScope<PlayerComp>.I;
            if (comp == null || comp.IsDead()) return;

            // The flag is set only around DealDamage and cleared in finally, so it never stays on
            // if the damage call throws.
            TimeSync.OwnPlayerHit = true;
            try
            {
                using (CoopState.Remote())
                    comp.DealDamage(1, false, source, false);
            }
            finally { TimeSync.OwnPlayerHit = false; }
        }

        /// <summary>
        /// Shows or hides the partner's avatar; its remembered appearance is kept.
        /// </summary>
        public void SetRemoteVisible(bool visible)
        {
            // SetActive is called only when the state actually differs.
            if (_remotePlayer != null && _remotePlayer.gameObject.activeSelf != visible)
                _remotePlayer.gameObject.SetActive(visible);
        }

        public void DestroyRemotePlayer()
        {
            if (_remotePlayer == null) return;
            // Unity destroys the object only at the end of the frame, so the field is cleared at
            // once: that lets EnsureRemotePlayer build a new avatar in the same frame, as the
            // character swap in HandlePacket does.
            UnityEngine.Object.Destroy(_remotePlayer.gameObject);
            _remotePlayer = null;
        }
    }
}
