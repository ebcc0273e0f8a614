// Game stand-in: live tuning parameters of the player and of the run (read by the systems every frame).
namespace Atomicrops.Game.ParamsSystem
{
    public static partial class LiveParams
    {
        public static PlayerParams Player = new PlayerParams();
        public static MetaParams Meta { get; set; } = new MetaParams();
    }

    public partial class PlayerParams
    {
        public bool IsFlying;
        public bool RunToTill;
        public bool DoHorseAlwaysOn;
        public float TimeScale = 1f;
        public float MoveSpeed = 5f;
    }

    // Run-wide bonuses (0 = none); spawners scale by (1 + value).
    public partial class MetaParams
    {
        public float IncreaseHunterEnemies;
        public float HunterFreqMult;
        public float IncreaseAmbientEnemies;
    }
}
