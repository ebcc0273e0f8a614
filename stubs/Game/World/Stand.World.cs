// Game stand-in plumbing: the world part's hooks (scenes, new run, save/load) and its console action lines.
using System;
using System.Linq;
using Atomicrops.Core.Sound;
using Atomicrops.Core.SoDb2;
using Atomicrops.Game.Data;
using Atomicrops.Game.Loot;
using Atomicrops.Game.Player;
using Atomicrops.Game.Scenes.Farm.Devices;
using Atomicrops.Game.ShopSystem;
using UnityEngine;
using Sel = Atomicrops.Core.InGameSelectable.InGameSelectable;

namespace GameStub
{
    public static partial class Stand
    {
        static partial void RegisterWorld()
        {
            WorldCatalogue.Create();
            SceneBuilt += WorldScenes.OnSceneBuilt;
            NewGame += WorldCatalogue.NewGame;
            Saving += (d, m) => d.SaveWorld(m);
            Loading += (m, d) =>
            {
                d.LoadWorld(m);
                FriendsManager.RefreshIfLoaded();
            };

            // drop [item] [n]: auto-pickup loot lands around the player.
            Actions["drop"] = a =>
            {
                var p = PlayerComp.I;
                var def = a.Length > 0 ? FindDef(a[0]) : WorldCatalogue.Money;
                if (p == null || def == null) { Say(p == null ? "sem jogador" : "item desconhecido: " + a[0]); return; }
                LootItemFuncs.DropAutoPickup(def, ArgInt(a, 1, 1), p.transform.position);
                Say($"{def.name} caiu perto do jogador.");
            };
            // pickup: the player walks onto the nearest loot on the ground.
            Actions["pickup"] = a =>
            {
                var p = PlayerComp.I;
                var li = p == null ? null : UnityEngine.Object.FindObjectsOfType<LootItem>().Where(l => l.IsReady() && l.GetComponent<LootItemAutoPickup>() != null)
                    .OrderBy(l => ((Vector2)l.transform.position - (Vector2)p.transform.position).sqrMagnitude).FirstOrDefault();
                if (li == null) { Say("nenhum item no chão"); return; }
                p.transform.position = li.transform.position;
                Say($"jogador foi até {li.GetModel()} em {Pos(li.transform.position)}");
            };
            Actions["loot"] = a =>
            {
                var items = UnityEngine.Object.FindObjectsOfType<LootItem>();
                Say($"{items.Length} itens no chão");
                foreach (var li in items)
                    Say($"  {li.GetModel()} em {Pos(li.transform.position)}{(li.GetComponent<LootItemAutoPickup>() != null ? " auto" : "")}" +
                        $"{(li.IsInteractable() ? " usável" : "")}{(li.ForceNoMagnet ? " semImã" : "")}{(li.ForceNoVanish ? " fica" : "")}");
            };
            // interact [name]: the player walks to the nearest selectable (whose object's name holds name) and uses it.
            Actions["interact"] = a =>
            {
                var p = PlayerComp.I;
                var sel = p == null ? null : Sel.All().Where(s => s != null && s.isActiveAndEnabled && !s.IsPaused())
                    .Where(s => a.Length == 0 || s.name.IndexOf(a[0], StringComparison.OrdinalIgnoreCase) >= 0)
                    .OrderBy(s => ((Vector2)s.transform.position - (Vector2)p.transform.position).sqrMagnitude).FirstOrDefault();
                if (sel == null) { Say("nada para usar"); return; }
                p.transform.position = sel.transform.position + new Vector3(0.5f, 0f, 0f);
                Say($"usando {sel.name} em {Pos(sel.transform.position)}");
                sel._Interacted();
            };
            // mvg [<x> <y> | add <def> <x> <y> | del <x> <y>]: lists the map objects, or the one at a cell (after one appears or goes there).
            Actions["mvg"] = a =>
            {
                var d = GameData.I;
                var c = d.Mvgs != null && d.Mvgs.TryGetValue(MvgTypes.Main, out var w) ? w.GetCollection() : null;
                if (c == null) { Say("sem mapa"); return; }
                Func<MvgModel, string> line = m => $"{m.Def?.name} {m.Coord} {m.Zone} estado {m.GetState()} fila {m.GetQueuedStateChange()} " +
                    $"b{(m.Bool1 ? 1 : 0)}{(m.Bool2 ? 1 : 0)}{(m.Bool3 ? 1 : 0)}{(m.Bool4 ? 1 : 0)} int1 {m.Int1} " +
                    $"loot [{string.Join(",", m.LootDefs.Select(x => x?.name))}] escolhidos {m.UpgradeDefsCheckedOut.Count}{(m.IsVisible() ? " visível" : "")}";
                if (a.Length > 0)
                {
                    int i = a[0] == "add" ? 2 : a[0] == "del" ? 1 : 0;
                    var at = new Int2(ArgInt(a, i, 0), ArgInt(a, i + 1, 0));
                    var def = WorldCatalogue.MapDefs.FirstOrDefault(m => i == 2 && string.Equals(m.name, a[1], StringComparison.OrdinalIgnoreCase));
                    if (def != null) c.Add(new MvgModel(def), at, WorldCatalogue.ZoneOf(at));
                    if (i == 1) c.Remove(c.Get(at));
                    Say(c.Get(at) != null ? line(c.Get(at)) : $"nada em {at}");
                    return;
                }
                foreach (var m in c.GetAllModels()) Say(line(m));
            };
            Actions["shop"] = a =>
            {
                foreach (var kv in ShopKeys.All(GameData.I))
                {
                    if (a.Length > 0 && !string.Equals(a[0], kv.Key, StringComparison.OrdinalIgnoreCase)) continue;
                    var slots = kv.Value?.LootForSale ?? new LootModel[0];
                    Say($"{kv.Key}: " + string.Join(" | ", slots.Select((l, i) => $"{i}: " + (l == null ? "-" : $"{l} ${l.Cost} {l.CostType}"))));
                }
            };
            // buy <slot> [shop]: through the shop's counter, as the player would.
            Actions["buy"] = a =>
            {
                string key = a.Length > 1 ? a[1] : nameof(GameData.WeaponShop);
                var view = UnityEngine.Object.FindObjectsOfType<ShopView>().FirstOrDefault(v => string.Equals(v.ShopKey, key, StringComparison.OrdinalIgnoreCase));
                if (view == null) { Say("loja não está aqui: " + key); return; }
                int before = GameData.I.Money.Get();
                view.ManualInteract(ArgInt(a, 0, 0));
                Say($"dinheiro {before} -> {GameData.I.Money.Get()}");
            };
            Actions["restock"] = a =>
            {
                string key = a.Length > 0 ? a[0] : nameof(GameData.WeaponShop);
                var gun = UnityEngine.Object.FindObjectOfType<Atomicrops.Game.Weapons.GunShop>();
                if (key == nameof(GameData.WeaponShop) && gun != null) gun.Restock();
                else ShopKeys.Get(GameData.I, key)?.Restock();
                Actions["shop"](new[] { key });
            };
            Actions["friend"] = a =>
            {
                var fm = UnityEngine.Object.FindObjectOfType<FriendsManager>();
                var spawned = fm != null ? fm.GetSpawnedFriends() : null;
                foreach (var f in GameData.I.Friends.GetAll())
                {
                    var go = spawned != null && spawned.TryGetValue(f, out var g) ? g : null;
                    Say($"{f.Def?.name}{(f.Def != null && f.Def.IsSpouse ? " (cônjuge)" : "")}: " +
                        (go == null ? "fora da fazenda" : $"em {Pos(go.transform.position)} tarefa {go.GetComponent<FriendComp>().CurrentTask}"));
                }
            };
            // well: the player walks into the well.
            Actions["well"] = a =>
            {
                var p = PlayerComp.I;
                var well = UnityEngine.Object.FindObjectOfType<WellUnlimited>();
                if (p == null || well == null) { Say("sem poço aqui"); return; }
                p.transform.position = well.transform.position;
                Say($"jogador no poço (água {GameData.I.Water.Get()}, usos {well.Pours})");
            };
            // fx [name [forever] | stop]: plays an effect on the player; alone, lists what is playing and the last sounds and texts.
            Actions["fx"] = a =>
            {
                var p = PlayerComp.I;
                if (a.Length == 0)
                {
                    Say("efeitos: " + string.Join(", ", FxComp.Playing.Where(f => f != null).Select(f => f.name + (f.IsForever() ? "*" : ""))));
                    Say("sons: " + string.Join(", ", SoundOut.Recent));
                    Say("textos: " + string.Join(", ", FloatingText.Recent));
                    Say("áreas de perigo: " + Atomicrops.Core.InGameWidget.InGameDangerRect.Shown);
                    return;
                }
                if (a[0] == "stop")
                {
                    foreach (var f in FxComp.Playing.Where(f => f != null && f.IsForever()).ToList()) f.Stop();
                    return;
                }
                var prefab = new[] { Fx.Db.Poof, Fx.Db.RunDustGeneric, Fx.Db.StopRunningDustGeneric, Fx.Db.Splash }
                    .FirstOrDefault(x => x != null && string.Equals(x.name, a[0], StringComparison.OrdinalIgnoreCase));
                if (prefab == null || p == null) { Say("efeito desconhecido (FxPoof, FxRunDust, FxStopDust, FxWellSplash)"); return; }
                bool forever = a.Length > 1 && a[1] == "forever";
                Fx.PlayOn(prefab, p.transform, forever ? -1 : 1, 0f);
                Say($"efeito {prefab.name}{(forever ? " sem fim" : "")}");
            };
            // minimap: opens or closes the info screen and tells where the icons are.
            Actions["minimap"] = a =>
            {
                var ui = UnityEngine.Object.FindObjectOfType<UiInfoScreen>();
                if (ui == null) { Say("sem mapa aqui"); return; }
                if (ui.IsShown()) ui.Hide();
                else ui.Show();
                var map = UnityEngine.Object.FindObjectOfType<Atomicrops.Game.Configs.UiMinimap>();
                Say(ui.IsShown() ? "mapa aberto" : "mapa fechado");
                if (map != null)
                    foreach (Transform t in map.IconGrp)
                        if (t is RectTransform r) Say($"  {t.name} {r.anchoredPosition.x:0},{r.anchoredPosition.y:0}{(t.gameObject.activeSelf ? "" : " (oculto)")}");
            };
            // useitem: the player uses the held action item (a tractor).
            Actions["useitem"] = a =>
            {
                var c = UnityEngine.Object.FindObjectOfType<PlayerActionItemController>();
                if (c == null) { Say("só na fazenda"); return; }
                c.UseActionItem();
                Say($"tratores na fazenda: {UnityEngine.Object.FindObjectsOfType<Atomicrops.Crops.Nurture.TractorBase>().Length}");
            };
        }

        private static string Pos(Vector3 p) => $"{p.x:0.#},{p.y:0.#}";

        private static SoDb2Item FindDef(string name) =>
            Resources.FindObjectsOfTypeAll<SoDb2Item>().FirstOrDefault(d => d != null && string.Equals(d.name, name, StringComparison.OrdinalIgnoreCase));
    }
}
