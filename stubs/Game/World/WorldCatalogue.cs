// Game stand-in: the world part's catalogue (pickups, friends, map objects, shops, prefabs, blank sprites), the starting world and the scenes' world objects.
using System;
using System.Collections.Generic;
using System.Linq;
using Atomicrops.Core.SoDb2;
using Atomicrops.Game.Data;
using Atomicrops.Game.Loot;
using Atomicrops.Game.Scenes.Farm.Devices;
using Atomicrops.Game.ShopSystem;
using UnityEngine;
using UnityEngine.SceneManagement;
using Sel = Atomicrops.Core.InGameSelectable.InGameSelectable;

public static partial class WorldCatalogue
{
    public static PickupDef Money, Rose, SeedKey, Heart, HeartPiece, Fert, Forage, TractorTunneler, TractorWacker;
    public static FriendDef Dog, Chicken, Cow, Partner;
    public static ShopDef GunShopDef, SeedShopDef, ToolShopDef;
    public static readonly List<MvgDef> MapDefs = new List<MvgDef>();
    private static readonly Dictionary<string, Sprite> Sprites = new Dictionary<string, Sprite>();

    private static T Def<T>(string name) where T : SoDb2Item
    {
        var d = ScriptableObject.CreateInstance<T>();
        d.name = name;
        return d;
    }

    private static PickupDef Pickup(string name, PickupKinds kind, int amount, int price, GameObject prefab = null)
    {
        var d = Def<PickupDef>(name);
        d.Kind = kind;
        d.Amount = amount;
        d.Price = price;
        d.Prefab = prefab;
        return d;
    }

    private static FriendDef Friend(string name, bool spouse)
    {
        var d = Def<FriendDef>(name);
        d.IsSpouse = spouse;
        return d;
    }

    private static MvgDef Map(string name, MvgKinds kind, params SoDb2Item[] loot)
    {
        var d = Def<MvgDef>(name);
        d.Kind = kind;
        d.Loot = loot.ToList();
        MapDefs.Add(d);
        return d;
    }

    // A prefab: an inactive template outside every scene; SimplePool.Spawn makes live copies.
    public static GameObject Prefab(string name, params Type[] components)
    {
        var go = new GameObject(name);
        go.SetActive(false);
        UnityEngine.StandIn.Scenes.MakeAsset(go);
        go.AddComponent<SpriteRenderer>().sprite = BlankSprite(name);
        foreach (var t in components) go.AddComponent(t);
        return go;
    }

    // Blank art: one small empty sprite per name (the same names in every process).
    public static Sprite BlankSprite(string name)
    {
        if (Sprites.TryGetValue(name, out var s) && s != null) return s;
        var tex = new Texture2D(8, 8) { name = name };
        s = Sprite.Create(tex, new Rect(0f, 0f, 8f, 8f), new Vector2(0.5f, 0.5f));
        s.name = name;
        return Sprites[name] = s;
    }

    internal static void Create()
    {
        Fx.Db = new FxDb
        {
            Poof = Prefab("FxPoof", typeof(FxComp)),
            RunDustGeneric = Prefab("FxRunDust", typeof(FxComp)),
            StopRunningDustGeneric = Prefab("FxStopDust", typeof(FxComp)),
            Splash = Prefab("FxWellSplash", typeof(FxComp)),
        };
        var loot = ConfigGame.I.Loot;
        loot.AutoPickup = Prefab("LootAutoPickup", typeof(LootItem), typeof(LootItemAutoPickup));
        loot.Selectable = Prefab("LootSelectable", typeof(Sel), typeof(LootItem));
        var sel = loot.Selectable.GetComponent<Sel>();
        sel.DoProximity = true;
        sel.Radius = 0.7f;

        Money = Pickup("Money", PickupKinds.Money, 5, 0);
        Rose = Pickup("Rose", PickupKinds.Rose, 1, 30);
        SeedKey = Pickup("SeedKey", PickupKinds.SeedKey, 1, 40);
        Heart = Pickup("Heart", PickupKinds.Heart, 1, 15);
        HeartPiece = Pickup("HeartPiece", PickupKinds.HeartPiece, 1, 25);
        Fert = Pickup("Fertilizer", PickupKinds.Fertilizer, 1, 10);
        Forage = Pickup("WildSprout", PickupKinds.Item, 1, 5);
        TractorTunneler = Pickup("TractorTunneler", PickupKinds.Tractor, 1, 40,
            Prefab("TractorTunneler", typeof(Atomicrops.Crops.Nurture.TunnelerTractor)));
        TractorWacker = Pickup("TractorWacker", PickupKinds.Tractor, 1, 40,
            Prefab("TractorWacker", typeof(Atomicrops.Crops.Nurture.WackerTractor)));

        Dog = Friend("Dog", false);
        Chicken = Friend("Chicken", false);
        Cow = Friend("Cow", false);
        Partner = Friend("Partner", true);
        foreach (var f in new[] { Dog, Chicken, Cow, Partner })
        {
            BlankSprite(f.name + "Body");
            BlankSprite(f.name + "Head");
        }

        Map("Chest", MvgKinds.Chest, Money, Money, Rose);
        Map("Shrine", MvgKinds.Chest, HeartPiece).RevealByProximity = true;
        Map("GoldenChest", MvgKinds.GoldenChest, SeedKey, Money);
        Map("ScrollCamp", MvgKinds.ScrollCamp, Heart, HeartPiece, Rose);
        Map("TractorCamp", MvgKinds.TractorCamp, TractorTunneler, TractorWacker);
        Map("UpgradeCamp", MvgKinds.UpgradeCamp, Money, Fert, Rose);
        Map("ShepherdCamp", MvgKinds.ShepherdCamp, Chicken, Cow);
        Map("DroneCamp", MvgKinds.DroneCamp, Money, Money, Fert);
        Map("FarChest", MvgKinds.Chest, Money, SeedKey);

        GunShopDef = Def<ShopDef>("GunShop");
        GunShopDef.BaseCost = 30;
        SeedShopDef = Def<ShopDef>("SeedShop");
        SeedShopDef.Slots = 4;
        SeedShopDef.BaseCost = 5;
        // The stock exists from the start on both sides (the farm and combat catalogues come first).
        GunShopDef.Stock = Resources.FindObjectsOfTypeAll<Atomicrops.Game.Player.PlayerGun.PlayerGunDef>().OrderBy(g => g.name).Cast<SoDb2Item>().ToList();
        SeedShopDef.Stock = Resources.FindObjectsOfTypeAll<Atomicrops.Crops.CropDef>().OrderBy(c => c.name).Cast<SoDb2Item>().ToList();
        ToolShopDef = Def<ShopDef>("ToolShop");
        ToolShopDef.Stock = new List<SoDb2Item> { Heart, HeartPiece, Fert, TractorWacker };
    }

    // Where the starting map objects stand (cells), in catalogue order.
    private static readonly Int2[] MapCells =
    {
        new Int2(6, 4), new Int2(-8, -3), new Int2(10, -6), new Int2(-12, 5), new Int2(25, 12),
        new Int2(-28, -10), new Int2(14, 20), new Int2(-20, 18), new Int2(45, 30),
    };

    public static ZonesEnum ZoneOf(Int2 c) =>
        Math.Abs(c.x) < 10 && Math.Abs(c.y) < 10 ? ZonesEnum.Center
        : Math.Abs(c.x) >= Math.Abs(c.y) ? (c.x > 0 ? ZonesEnum.East : ZonesEnum.West)
        : (c.y > 0 ? ZonesEnum.North : ZonesEnum.South);

    // A new run's world: the map objects, the shops' first stock, a pet and a spouse, a tractor to use.
    internal static void NewGame(GameData d)
    {
        var main = new MvgWrapperModel();
        for (int i = 0; i < MapDefs.Count && i < MapCells.Length; i++)
            main.GetCollection().Add(new MvgModel(MapDefs[i]), MapCells[i], ZoneOf(MapCells[i]));
        d.Mvgs = new Dictionary<MvgTypes, MvgWrapperModel> { [MvgTypes.Main] = main };

        d.WeaponShop = new ShopModel(GunShopDef);
        d.WeaponShop.Restock();
        d.SeedShop = new ShopModel(SeedShopDef);
        d.SeedShop.Restock();
        d.EligibleShops = new EligibleShopCollection();
        d.EligibleShops.Add(ToolShopDef).Restock();

        d.Friends = new FriendCollection();
        d.Friends.Add(new FriendModel(Dog));
        d.Friends.Add(new FriendModel(Partner));
        if (d.ActionItems.GetCollection().Count == 0) d.ActionItems.Add(TractorTunneler.GetId());
    }
}

// The world part's objects in the farm and town scenes.
public static partial class WorldScenes
{
    public static bool IsFarm()
    {
        var n = SceneManager.GetActiveScene().name;
        return n == "Farm" || n == "TutorialFarm";
    }

    internal static void OnSceneBuilt(string name)
    {
        if (name == "Farm" || name == "TutorialFarm") BuildFarm();
        else if (name == "Town") BuildTown();
    }

    private static GameObject Obj(string name, Vector2 pos, Transform parent = null)
    {
        var go = new GameObject(name);
        if (parent != null) go.transform.SetParent(parent, false);
        go.transform.position = pos;
        return go;
    }

    private static void BuildFarm()
    {
        Obj("TileViewport", Vector2.zero).AddComponent<TileViewport>();
        Obj("MvgView", Vector2.zero).AddComponent<MvgView>().Type = MvgTypes.Main;
        Obj("FriendsManager", Vector2.zero).AddComponent<FriendsManager>();
        Obj("PlayerActionItemController", Vector2.zero).AddComponent<PlayerActionItemController>();

        var well = Obj("WellUnlimited", new Vector2(-4f, 2f)).AddComponent<WellUnlimited>();
        well.gameObject.AddComponent<SpriteRenderer>().sprite = WorldCatalogue.BlankSprite("Well");
        well._puppet = Obj("Puppet", Vector2.zero, well.transform).AddComponent<WellPuppet>();
        well._puppetUpper = Obj("PuppetUpper", Vector2.zero, well.transform).AddComponent<WellPuppet>();
        well.Bucket = Sounds.Get(Sounds.Bucket);
        well._wellSplash = Fx.Db.Splash;

        foreach (var at in new[] { new Vector2(3f, -5f), new Vector2(-5f, -6f) })
        {
            var f = Obj("Forageable", at);
            f.AddComponent<SpriteRenderer>().sprite = WorldCatalogue.BlankSprite("WildSprout");
            f.AddComponent<Forageable>();
        }

        var ui = new GameObject("UiInfoScreen", typeof(RectTransform)).AddComponent<UiInfoScreen>();
        ui.Build();
    }

    private static void BuildTown()
    {
        var d = GameData.I;
        var gun = Obj("GunShop", new Vector2(-6f, 3f));
        gun.AddComponent<ShopView>().ShopKey = nameof(GameData.WeaponShop);
        gun.AddComponent<Atomicrops.Game.Weapons.GunShop>();

        var gamble = Obj("GambleShop", new Vector2(-12f, 3f));
        gamble.AddComponent<Atomicrops.Game.Stats.GambleShop>();
        Obj("Stand", Vector2.zero, gamble.transform).AddComponent<SpriteRenderer>().sprite = WorldCatalogue.BlankSprite("GambleStand");

        Obj("SeedShop", new Vector2(3f, 3f)).AddComponent<ShopView>().ShopKey = nameof(GameData.SeedShop);
        float x = 10f;
        foreach (var kv in d.EligibleShops.GetAll())
        {
            Obj(kv.Key.name, new Vector2(x, 3f)).AddComponent<ShopView>().ShopKey = "E" + kv.Key.GetId();
            x += 6f;
        }
    }
}
