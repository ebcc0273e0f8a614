/*
 * Defines the byte that tags each packet's kind, plus the local peer's role and the steps of its
 * connection status.
 */
namespace AtomicropsOnline.Net
{
    /// <summary>First byte of every packet. Both peers read these numbers: never renumber.</summary>
    public enum PacketType : byte
    {
        /// <summary>
        /// Numbering starts at 1, so a zero byte maps to no named kind. Casting an unknown byte to
        /// PacketType still succeeds and gives an unnamed value.
        /// </summary>
        Hello = 1,
        Welcome = 2,
        Reject = 3,
        Ping = 4,
        Pong = 5,
        PlayerState = 6,
        Disconnect = 7,
        BlobBegin = 8,
        BlobChunk = 9,
        SceneReady = 10,
        RunEnd = 11,
        PlayerDowned = 12,
        MayorEvent = 13,
        LobbyYear = 14,
        TimeSync = 15,
        PhaseChange = 16,
        TimeAdd = 17,
        AgentOps = 18,
        AgentStates = 19,
        AgentHp = 20,
        AgentCensus = 21,
        AgentRequest = 22,
        AgentDamage = 23,
        AgentAnim = 24,
        BossOps = 25,
        ProjSpawn = 26,
        BreakBullets = 27,
        FarmOps = 28,
        CropDigest = 29,
        FarmGrid = 30,
        Resources = 31,
        ResourceDelta = 32,
        LootSpawn = 33,
        LootTaken = 34,
        LootPickup = 35,
        LootPickupResult = 36,
        MapOps = 37,
        Fx = 38,
        FriendState = 39,
        MirrorDamage = 40,
        PlayerSkin = 41,
        PlayerParticles = 42,
        PlayerHit = 43,
        SellableAdd = 44,
        TallyShow = 45,
        WorldCheck = 46,
        WorldFx = 47,
        DangerZone = 48,
        GuestUpgrades = 49
    }

    public enum NetRole
    {
        /// <summary>
        /// None and Offline are 0, so a field of either enum left at its default reads as not
        /// networked.
        /// </summary>
        None = 0,
        Host,
        Client
    }

    public enum NetStatus
    {
        Offline = 0,
        CreatingLobby,
        JoiningLobby,
        WaitingForPlayer,
        Connecting,
        Connected
    }
}
