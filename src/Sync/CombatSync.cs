using System.Collections.Generic;
using System.IO;
using System.Linq;
using Atomicrops.Core.DamageSystem;
using Atomicrops.Core.GunSystem;
using Atomicrops.Game.Agents;
using Atomicrops.Game.Player;
using AtomicropsOnline.Coop;
using AtomicropsOnline.Net;
using HarmonyLib;
using UnityEngine;

namespace AtomicropsOnline.Sync
{
    /// <summary>
    /// Projéteis cosméticos (cada lado mostra os tiros do outro) + quebra de balas inimigas.
    /// O dano não viaja por aqui: as cópias nascem na layer cosmética e com o
    /// DamageDealer DESLIGADO.
    /// </summary>
    internal class CombatSync
    {
        /// <summary>
        /// Enemy bullet copies on the guest, kept so they can be broken locally. These are pooled
        /// objects that may despawn on their own or be reused, so PruneEnemyCopies drops such
        /// entries before the list is used.
        /// </summary>
        private static readonly List<Projectile> _enemyCopies = new List<Projectile>();

        /// <summary>
        /// Copies get this layer. ProjectileInitPatch only reacts to the Enemy and Player layers,
        /// so a copy is never sent back to the peer. PruneEnemyCopies also relies on this layer to
        /// tell a copy from a reused pool object.
        /// </summary>
        internal const DamageLayer CosmeticLayer = (DamageLayer)99;  // nenhum dealer escuta 99
        /// <summary>
        /// Compared squared: 30 gives 900, so a bullet 25 units from the guest (625) is sent and
        /// one 31 units away (961) is not.
        /// </summary>
        private const float EnemyShotRadius = 30f;
        /// <summary>
        /// 1.5 squared is 2.25. A gunless Player-layer shot counts as a friend's only if it starts
        /// this close to an active local friend.
        /// </summary>
        private const float FriendShotRadius = 1.5f;
        /// <summary>
        /// Kind picks the receiver's handling: Player also animates the remote shooter, and Enemy
        /// registers a breakable copy on the guest.
        /// </summary>
        private const byte KindPlayer = 0, KindEnemy = 1, KindFriend = 2;

        private readonly NetSession _net;
        private static Dictionary<string, GameObject> _prefabs;
        private static HashSet<string> _broken = new HashSet<string>();
        private static float _nextPrefabRefresh;
        /// <summary>Quebra contínua: aviso ao host limitado a ~10/s (anti-spam de pacote).</summary>
        private const float DashBreakInterval = 0.1f;
        /// <summary>
        /// Unscaled time, so the throttle keeps running through pause or slow motion. 0.1 s allows
        /// at most 10 dash BreakBullets packets per second.
        /// </summary>
        private static float _nextDashBreak;

        internal static CombatSync Instance;

        public CombatSync(NetSession net)
        {
            // The Harmony patches call whichever instance was constructed last.
            Instance = this;
            _net = net;
            _net.OnGamePacket += HandlePacket;
        }

        /// <summary>O parceiro está na mesma partida e pronto pra receber tiros?</summary>
        private static bool PartnerHere
        {
            get
            {
                // The host sends only while replicating, and the guest only once its scene is
                // ready. Anyone else sends and renders nothing.
                if (CoopState.IsHost) return CoopState.HostReplicating;
                if (CoopState.ClientFollower) return RunSync.ClientSceneReady;
                return false;
            }
        }

        /// <summary>Local player fired a real (loose) projectile — host or client alike.</summary>
        internal void OnLocalPlayerProjectile(GameObject prefab, ProjectileInitData init, Projectile spawned)
        {
            if (!PartnerHere || prefab == null || init == null || spawned == null) return;
            Send(prefab.name, init, spawned.GetModdedCommonData(), KindPlayer);
        }

        /// <summary>Projétil inimigo do host — cliente renderiza.</summary>
        internal void OnEnemyProjectile(Projectile proj, ProjectileInitData init)
        {
            // ProjectileInitPatch only calls this on the host.
            if (!CoopState.HostReplicating || init == null) return;
            // bala de inimigo só faz sentido perto do convidado
            NetSession net = Plugin.Session;
            if (net == null || !net.HasRemoteState) return;
            // Distance is measured to the guest's last reported position.
            if ((init.Position - (Vector2)net.RemoteState.Position).sqrMagnitude > EnemyShotRadius * EnemyShotRadius) return;
            GameObject prefab = PrefabOf(proj);
            if (prefab == null) return;
            Send(prefab.name, init, proj.GetModdedCommonData(), KindEnemy);
        }

        /// <summary>Projétil de amigo (layer de jogador, sem arma) → o parceiro renderiza o tiro.</summary>
        internal void OnFriendProjectile(Projectile proj, ProjectileInitData init)
        {
            if (!PartnerHere || proj == null || init == null) return;
            // Player-layer shots without a gun are mirrored only when they start at a local
            // friend.
            if (!IsNearLocalFriend(init.Position)) return; // só tiros saindo de um amigo local
            GameObject prefab = PrefabOf(proj);
            if (prefab == null) return;
            Send(prefab.name, init, proj.GetModdedCommonData(), KindFriend);
        }

        /// <summary>Prefab that spawned this projectile (PoolMember.myPool.GetPrefab()).</summary>
        private static GameObject PrefabOf(Projectile proj)
        {
            // Only pooled projectiles can be replicated. The pool's prefab name is what the
            // receiver looks up in FindPrefab.
            var pm = proj.GetComponent<PoolMember>();
            if (pm != null && pm.myPool != null) return pm.myPool.GetPrefab();
            return null;
        }

        /// <summary>Algum amigo local passando perto de pos?</summary>
        private static bool IsNearLocalFriend(Vector2 pos)
        {
            // Outside a game level there are no friends to match.
            if (!Atomicrops.Game.GameState.GameStateManager.IsGameLevel()) return false;
            FriendsManager fm = SharedLib.SingletonSceneScopeAutoLoad<FriendsManager>.I;
            var spawned = fm == null ? null : fm.GetSpawnedFriends();
            if (spawned == null) return false;
            foreach (GameObject go in spawned.Values)
            {
                if (go == null || !go.activeInHierarchy) continue;
                if (((Vector2)go.transform.position - pos).sqrMagnitude <= FriendShotRadius * FriendShotRadius) return true;
            }
            return false;
        }

        private void Send(string prefabName, ProjectileInitData init, ProjectileCommonData cd, byte kind)
        {
            // The field order here must match HandlePacket exactly. Idx and Piercing go as 16-bit
            // values and are read back with ReadInt16.
            System.IO.BinaryWriter w = PacketIO.Begin(PacketType.ProjSpawn, out System.IO.MemoryStream m);
            w.Write(prefabName);
            w.Write(kind);
            PacketIO.WriteVector2(w, init.Position); PacketIO.WriteVector2(w, init.Direction);
            PacketIO.WriteVector2(w, init.Target); PacketIO.WriteVector2(w, init.Inertia);
            w.Write(init.IsCrit); w.Write((short)init.Idx);
            // CommonData (fidelidade da visual/colisão)
            cd = cd ?? new ProjectileCommonData();
            w.Write(cd.IsInstantSpeed); PacketIO.WriteVector2(w, cd.Speed); PacketIO.WriteVector2(w, cd.Range);
            PacketIO.WriteVector2(w, cd.Duration); w.Write((short)cd.Piercing); w.Write(cd.Radius);
            w.Write(cd.HomingStrength); w.Write(cd.DontDespawnOnHit); w.Write(cd.EaseOutCubic);
            _net.SendToPeer(m);
        }

        private void HandlePacket(PacketType type, System.IO.BinaryReader r)
        {
            if (type == PacketType.BreakBullets) { HandleBreakBullets(r); return; }
            // Other packet types are ignored here.
            if (type != PacketType.ProjSpawn) return;
            string prefabName = r.ReadString();
            byte kind = r.ReadByte();
            // Every field is read before the PartnerHere check, even when the copy will then be
            // dropped.
            var init = new ProjectileInitData
            {
                Position = PacketIO.ReadVector2(r), Direction = PacketIO.ReadVector2(r),
                Target = PacketIO.ReadVector2(r), Inertia = PacketIO.ReadVector2(r),
                IsCrit = r.ReadBoolean(), Idx = r.ReadInt16(), Layer = CosmeticLayer
            };
            var cd = new ProjectileCommonData
            {
                IsInstantSpeed = r.ReadBoolean(), Speed = PacketIO.ReadVector2(r), Range = PacketIO.ReadVector2(r),
                Duration = PacketIO.ReadVector2(r), Piercing = r.ReadInt16(), Radius = r.ReadSingle(),
                HomingStrength = r.ReadSingle(), DontDespawnOnHit = r.ReadBoolean(), EaseOutCubic = r.ReadBoolean()
            };
            if (!PartnerHere) return;                              // MENU: só BreakBullets continua valendo
            // Only player shots animate the remote player, using the shot direction.
            if (kind == KindPlayer) Plugin.Players?.RemotePlayer?.OnShoot(init.Direction);
            Projectile spawned = SpawnCosmetic(prefabName, init, cd);
            // cópia de bala inimiga no convidado: registrada pra poder ser quebrada localmente
            if (spawned != null && kind == KindEnemy && CoopState.ClientFollower)
            {
                // At 64 entries, dead and reused copies are pruned first. Live copies are kept, so
                // the count can still go past 64.
                if (_enemyCopies.Count >= 64) PruneEnemyCopies();
                _enemyCopies.Add(spawned);
            }
        }

        /// <summary>Convidado quebrou balas localmente: despawna as cópias cosméticas por perto
        /// e avisa o host pra despawnar as originais na mesma área.</summary>
        internal void OnLocalBreakBullets(float radius, bool fromDash)
        {
            // Only the guest reports breaks to the host.
            if (!CoopState.ClientFollower || !RunSync.ClientSceneReady) return;
            PlayerComp local = SharedLib.SingletonSceneScope<PlayerComp>.I;
            if (local == null) return;
            Vector2 pos = local.transform.position;
            DespawnEnemyCopies(pos, radius); // perto → despawna JÁ, sem esperar round-trip
            // quebra contínua: só avisa o host, e devagar
            if (fromDash)
            {
                // A throttled dash break returns here after the local despawn, so nearby copies
                // still vanish on every call. Only the host notice is skipped.
                if (Time.unscaledTime < _nextDashBreak) return;
                _nextDashBreak = Time.unscaledTime + DashBreakInterval;
            }
            System.IO.BinaryWriter w = PacketIO.Begin(PacketType.BreakBullets, out System.IO.MemoryStream m);
            PacketIO.WriteVector2(w, pos);
            w.Write(radius);
            _net.SendToPeer(m, true); // confiável
        }

        /// <summary>Host recebeu um jogador remoto quebrando balas → despawna as originais na área.</summary>
        private static void HandleBreakBullets(System.IO.BinaryReader r)
        {
            Vector2 pos = PacketIO.ReadVector2(r);
            float radius = r.ReadSingle();
            // Only a replicating host despawns originals; the guest ignores this packet.
            if (!CoopState.HostReplicating) return;
            // The search result is copied first, so the loop does not walk a sequence that the
            // despawns may change.
            foreach (Projectile p in AiSearches.GetProjectilesInRadius(pos, radius).ToList())
            {
                if (p == null) continue;
                p.DespawnByProjOnProjCollision();
            }
        }

        private static void DespawnEnemyCopies(Vector2 pos, float radius)
        {
            PruneEnemyCopies();
            float rr = radius * radius;
            // Iterating backward keeps RemoveAt from skipping entries.
            for (int i = _enemyCopies.Count - 1; i >= 0; i--)
            {
                Projectile p = _enemyCopies[i];
                if (((Vector2)p.transform.position - pos).sqrMagnitude >= rr) continue;
                // The copy is removed before despawning, so a despawn that throws still leaves it
                // off the list.
                _enemyCopies.RemoveAt(i);
                try { using (CoopState.Remote()) p.DespawnByProjOnProjCollision(); }
                catch (System.Exception ex) { Plugin.LogOnce("break-copy", "[CombatSync] Falha ao quebrar cópia de bala inimiga: " + ex.Message); }
            }
        }

        /// <summary>Cópia já sumiu sozinha (ou o objeto do pool foi reaproveitado) → tira da lista
        /// inteira, até fora do raio de quebra.</summary>
        private static void PruneEnemyCopies()
        {
            // A copy whose init layer is no longer CosmeticLayer was reused by the pool for a real
            // projectile, and must not be despawned as a copy.
            _enemyCopies.RemoveAll(p => p == null || !p.gameObject.activeInHierarchy || p.GetInitData() == null
                || p.GetInitData().Layer != CosmeticLayer);
        }

        private static Projectile SpawnCosmetic(string prefabName, ProjectileInitData init, ProjectileCommonData cd)
        {
            // A prefab that threw once is skipped from then on; nothing here clears _broken.
            if (_broken.Contains(prefabName)) return null;
            GameObject prefab = FindPrefab(prefabName);
            if (prefab == null) return null;
            GameObject go = null;
            Projectile proj = null;
            try
            {
                using (CoopState.Remote())
                {
                    go = SimplePool.Spawn(prefab, init.Position, Quaternion.identity);
                    var p = go.GetComponent<Projectile>();
                    // A pooled object without a Projectile is returned to the pool at once.
                    if (p == null) { SimplePool.Despawn(go, false); return null; }
                    // This Init runs ProjectileInitPatch. With CosmeticLayer and a null gun, the
                    // copy is not sent back, and GrenadeFireSpawnPatch skips its fire.
                    p.Init(init, null, cd, null, "AtomicropsOnline");
                    if (p.HasDamageDealer())
                    {
                        DamageDealer dd = p.GetDamageDealer();
                        dd.DamageLayer_ = CosmeticLayer; // layer que nenhum dealer escuta
                        dd.DisableDealingDamage();       // cosmético: não causa dano por conta própria
                    }
                    proj = p;
                }
            }
            catch (System.Exception ex)
            {
                // The object spawned before the failure is despawned below, and null is returned.
                _broken.Add(prefabName);
                Plugin.LogOnce("proj-" + prefabName, "[CombatSync] Projétil '" + prefabName + "' não pode ser replicado: " + ex.Message);
                if (go != null) SimplePool.Despawn(go, false);
                return null;
            }
            return proj;
        }

        /// <summary>Prefab de projétil por nome, varrendo os projéteis carregados fora de cena (cache).</summary>
        private static GameObject FindPrefab(string name)
        {
            // refresh periódico (no máx. a cada 5s): prefabs carregados depois entram no cache
            if (_prefabs == null || (!_prefabs.ContainsKey(name) && Time.unscaledTime >= _nextPrefabRefresh))
            {
                // The cache is rebuilt from scratch. A miss rescans at most once per 5 s: a miss
                // at t=10 scans, and the next scan can come no earlier than t=15.
                _nextPrefabRefresh = Time.unscaledTime + 5f;
                _prefabs = new Dictionary<string, GameObject>();
                foreach (Projectile p in Resources.FindObjectsOfTypeAll<Projectile>())
                {
                    if (p == null) continue;
                    GameObject go = p.gameObject;
                    // Objects in a valid scene are live instances; prefabs are not in a scene.
                    if (go.scene.IsValid()) continue; // instância
                    // For duplicate names, the first object found wins.
                    if (!_prefabs.ContainsKey(go.name)) _prefabs[go.name] = go;
                }
            }
            _prefabs.TryGetValue(name, out GameObject v);
            return v;
        }
    }

    /// <summary>Tiro de arma do jogador local (host ou cliente) → parceiro recebe a cópia.</summary>
    [HarmonyPatch(typeof(Gun), "SpawnProjectile")]
    internal static class GunSpawnProjectilePatch
    {
        private static void Postfix(Gun __instance, GameObject projectilePrefab, ProjectileInitData initData, Projectile __result)
        {
            // Spawns made while applying peer data are not echoed back.
            if (CoopState.IsApplyingRemote || CombatSync.Instance == null) return;
            PlayerComp local = SharedLib.SingletonSceneScope<PlayerComp>.I;
            // Only guns under the local player's hierarchy count.
            if (local == null || !__instance.transform.IsChildOf(local.transform)) return;
            CombatSync.Instance.OnLocalPlayerProjectile(projectilePrefab, initData, __result);
        }
    }

    /// <summary>Projétil inicializado: inimigo (só no host) ou de amigo (layer de jogador, sem arma).</summary>
    [HarmonyPatch(typeof(Projectile), "Init")]
    internal static class ProjectileInitPatch
    {
        private static void Postfix(Projectile __instance, ProjectileInitData initData, IGun gun)
        {
            if (CoopState.IsApplyingRemote || initData == null || CombatSync.Instance == null) return;
            // Enemy shots are mirrored only from the host.
            if (initData.Layer == DamageLayer.Enemy)
            {
                if (CoopState.IsHost) CombatSync.Instance.OnEnemyProjectile(__instance, initData);
            }
            else if (initData.Layer == DamageLayer.Player && gun == null)
            {
                CombatSync.Instance.OnFriendProjectile(__instance, initData);
            }
        }
    }

    /// <summary>Convidado quebrou balas (empurrão do jogador).</summary>
    [HarmonyPatch(typeof(PlayerUtils), "BreakBulletsAndPushEnemies")]
    internal static class BreakBulletsAndPushPatch
    {
        private static void Postfix()
        {
            if (!CoopState.ClientFollower || CoopState.IsApplyingRemote) return;
            // Fixed break radius of 3 units, not throttled.
            CombatSync.Instance?.OnLocalBreakBullets(3f, false);
        }
    }

    /// <summary>Convidado quebrou balas com os dentes-de-leão (contínuo → aviso limitado).</summary>
    [HarmonyPatch(typeof(DandelionsController), "BreakBullets")]
    internal static class DandelionsBreakBulletsPatch
    {
        private static void Postfix()
        {
            if (!CoopState.ClientFollower || CoopState.IsApplyingRemote) return;
            // Same radius, but marked as continuous, so the host notice is throttled.
            CombatSync.Instance?.OnLocalBreakBullets(3f, true);
        }
    }

    /// <summary>Granada cosmética (sem arma) não gera fogo ao despawnar.</summary>
    [HarmonyPatch(typeof(ByproductGrenadeLauncherFireSpawn), "ProjectileOnOnDespawnEo")]
    internal static class GrenadeFireSpawnPatch
    {
        private static readonly AccessTools.FieldRef<ByproductGrenadeLauncherFireSpawn, Projectile> ProjRef =
            AccessTools.FieldRefAccess<ByproductGrenadeLauncherFireSpawn, Projectile>("_projectile");

        private static bool Prefix(ByproductGrenadeLauncherFireSpawn __instance)
        {
            Projectile proj = ProjRef(__instance);
            // Returning false skips the fire spawn. This applies to any gunless projectile with
            // this component, not only copies.
            if (proj == null || proj.GetGun() == null) return false;
            return true;
        }
    }
}
