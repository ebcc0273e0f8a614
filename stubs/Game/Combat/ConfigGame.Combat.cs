// Game stand-in (combat): the game config's bosses.
using Atomicrops.Game.EnemySystem;

public partial class ConfigGame
{
    public ConfigBosses Bosses => GameStub.CombatCatalog.Bosses;
}
