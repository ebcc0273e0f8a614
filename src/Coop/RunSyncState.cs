namespace AtomicropsOnline.Coop
{
    /// <summary>Estado da partida compartilhada; só o RunSync escreve.</summary>
    internal static class RunSyncState
    {
        /// <summary>This player is downed and waits for the next day.</summary>
        public static bool LocalDowned;
        public static bool PartnerDowned;
        /// <summary>Host side: the guest answered SceneReady for the current snapshot.</summary>
        public static bool PartnerInSameScene;
    }

    /// <summary>Goes on the wire as a byte; None is "outside a run".</summary>
    internal enum SceneKind : byte
    {
        None = 0,
        Farm = 1,
        Town = 2
    }

    /// <summary>Goes on the wire as a byte in RunEnd.</summary>
    internal enum RunEndReason : byte
    {
        Victory = 0,
        GameOver = 1,
        HostLeft = 2
    }
}
