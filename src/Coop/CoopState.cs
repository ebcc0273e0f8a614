using Atomicrops.Game.Data;

namespace AtomicropsOnline.Coop
{
    /// <summary>
    /// O papel deste jogador na sessão e os escopos que dizem quem causou uma mudança. Os
    /// escopos aninham: cada sinal é um contador de profundidade.
    /// </summary>
    internal static class CoopState
    {
        private static int _local;
        private static int _remote;
        private static int _remoteFarm;
        private static int _hostSoil;
        private static int _hostLoot;
        /// <summary>ResetScopes bumps this, so a scope opened before a reset does nothing when disposed after it.</summary>
        private static int _generation = 1;

        public static bool IsHost => Plugin.Session != null && Plugin.Session.IsHost;
        public static bool IsClient => Plugin.Session != null && Plugin.Session.IsClient;
        public static bool Connected => Plugin.Session != null && Plugin.Session.IsConnected;
        /// <summary>Host connected with the guest following its current scene.</summary>
        public static bool HostReplicating => IsHost && Connected && RunSyncState.PartnerInSameScene;
        /// <summary>Guest inside the host's run; kept through a disconnect until RunSync sends it home.</summary>
        public static bool ClientFollower => ClientInRun && !IsHost;
        public static bool ClientInRun { get; set; }
        public static GameData Data => SharedLib.SingletonScriptableObject<GameData>.I;

        public static bool InLocalPlayerAction => _local > 0;
        public static bool IsApplyingRemote => _remote + _remoteFarm > 0;
        public static bool IsApplyingHostSoil => _hostSoil > 0;
        public static bool IsHostLoot => _hostLoot > 0;
        /// <summary>A replayed partner farm change drops, heals and pays nothing here: those arrive on their own.</summary>
        public static bool SuppressDrops => _remoteFarm > 0;
        public static bool SuppressSharedResources => _remoteFarm > 0;

        public static Scope LocalAction() { return Open(ScopeKind.Local); }
        public static Scope Remote() { return Open(ScopeKind.Remote); }
        public static Scope RemoteFarm() { return Open(ScopeKind.RemoteFarm); }
        public static Scope HostSoil() { return Open(ScopeKind.HostSoil); }
        public static Scope HostLoot() { return Open(ScopeKind.HostLoot); }

        public static void ResetScopes()
        {
            _local = _remote = _remoteFarm = _hostSoil = _hostLoot = 0;
            _generation++;
        }

        private static Scope Open(ScopeKind kind)
        {
            Counter(kind)++;
            return new Scope(kind, _generation);
        }

        private static ref int Counter(ScopeKind kind)
        {
            switch (kind)
            {
                case ScopeKind.Local: return ref _local;
                case ScopeKind.Remote: return ref _remote;
                case ScopeKind.RemoteFarm: return ref _remoteFarm;
                case ScopeKind.HostSoil: return ref _hostSoil;
                default: return ref _hostLoot;
            }
        }

        internal enum ScopeKind : byte { None, Local, Remote, RemoteFarm, HostSoil, HostLoot }

        /// <summary>
        /// Closes its scope once. default(Scope) and a scope from before ResetScopes close nothing.
        /// </summary>
        public struct Scope : System.IDisposable
        {
            private readonly ScopeKind _kind;
            private int _generation;

            internal Scope(ScopeKind kind, int generation)
            {
                _kind = kind;
                _generation = generation;
            }

            public void Dispose()
            {
                if (_kind == ScopeKind.None || _generation != CoopState._generation) return;
                _generation = 0;
                ref var depth = ref Counter(_kind);
                if (depth > 0) depth--;
            }
        }
    }
}
