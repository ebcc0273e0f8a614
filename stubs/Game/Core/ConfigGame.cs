// Game stand-in: the game's configuration asset (profile slot, save format, tally tiers, loot prefabs).
using System;
using UnityEngine;

public partial class ConfigGame : SharedLib.SingletonScriptableObject<ConfigGame>
{
    public int UserIdx;
    public bool DoAsciiSaveData = true;
    public ConfigSeasonTally SeasonTally = new ConfigSeasonTally();
    public ConfigLoot Loot = new ConfigLoot();
    public Int2 SlotsOffset = new Int2(0, 0);
    public float MvgViewOnscreenStateChangeViewportConstrictPercent = 0.1f;

    public bool GetDoAsciiSaveData() => DoAsciiSaveData;
}

[Serializable]
public partial class ConfigSeasonTally
{
    public int TiersTotal = 3;
}

[Serializable]
public partial class ConfigLoot
{
    public GameObject AutoPickup;
}
