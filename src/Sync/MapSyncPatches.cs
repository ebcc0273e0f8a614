/*
 * Routes map, interaction, shop and minimap events into the co-op sync layer through Harmony
 * patches. Additions to and removals from live MvgCollections, and loot changes in shop slots, are
 * passed to MapSync.Instance as local events. Entry points for player interaction call
 * MapSync.MarkPlayerAction, and a higher-priority prefix lets MapSync.OnInteract block an
 * interaction on a selectable. On the host, MapSync decides which view items stay in view and are
 * committed for the client. The postfixes for neutral camps and the drone camp adjust loot and
 * selectables after the game refreshes them, and a minimap postfix draws an icon for the remote
 * partner.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Atomicrops.Core.GridSystem;
using Atomicrops.Core.ViewUtils;
using Atomicrops.Game.Configs;
using Atomicrops.Game.GeoSystem;
using Atomicrops.Game.Loot;
using AtomicropsOnline.Coop;
using HarmonyLib;
using UnityEngine;
using Atomicrops.Core.InGameSelectable;

namespace AtomicropsOnline.Sync
{
    /// <summary>
    /// Targets the Remove overload that takes a single MvgModel. It runs as a prefix, so MapSync
    /// receives the model before the collection drops it.
    /// </summary>
    [HarmonyPatch(typeof(MvgCollection), nameof(MvgCollection.Remove), new Type[] { typeof(MvgModel) })]
    internal static class MvgRemovePatch
    {
        private static void Prefix(MvgCollection __instance, MvgModel model)
        {
            // Collections that MapSync.IsLive rejects are not reported at all.
            if (!MapSync.IsLive(__instance)) return;
            // When there is no MapSync instance, the null-conditional call skips the report.
            MapSync.Instance?.OnLocalRemove(model);
        }
    }

    [HarmonyPatch]
    internal static class PlayerInteractPatch
    {
        /// <summary>
        /// Harmony applies the one prefix below to every method yielded here.
        /// </summary>
        private static IEnumerable<MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(InGameSelectable), "_Interacted");
            yield return AccessTools.Method(typeof(InGameSelectable), "_TryInteractRepeat");
            yield return AccessTools.Method(typeof(LootItem), "_TriggerPickup");
            yield return AccessTools.Method(typeof(LootItem), "_TriggerInteraction");
            yield return AccessTools.Method(typeof(Atomicrops.Game.ShopSystem.ShopView), "_onItemInteractionCallback");
            yield return AccessTools.Method(typeof(Atomicrops.Game.ShopSystem.ShopView), "ManualInteract");
            // The golden chest type is looked up by name at patch time. If the type or its
            // _onOpenComplete method is not found, only the six earlier targets are patched.
            Type goldenChest = AccessTools.TypeByName("GoldenChestMvgViewItem");
            if (goldenChest != null)
            {
                MethodInfo m = AccessTools.Method(goldenChest, "_onOpenComplete");
                if (m != null) yield return m;
            }
        }

        /// <summary>
        /// The prefix takes no parameters, so it fits every target signature whatever arguments
        /// each one has.
        /// </summary>
        private static void Prefix() => MapSync.MarkPlayerAction();
    }

    [HarmonyPatch]
    internal static class MapInteractArbiterPatch
    {
        private static IEnumerable<MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(InGameSelectable), "_Interacted");
            yield return AccessTools.Method(typeof(InGameSelectable), "_TryInteractRepeat");
        }

        /// <summary>
        /// Priority 800 is above Harmony's normal 400, so this prefix comes before default-priority
        /// prefixes on the same methods, including PlayerInteractPatch. Returning false skips the
        /// original interaction. With no MapSync instance the result is always true, so the
        /// interaction goes ahead.
        /// </summary>
        [HarmonyPriority(800)]
        private static bool Prefix(InGameSelectable __instance) =>
            MapSync.Instance == null || MapSync.Instance.OnInteract(__instance);
    }

    [HarmonyPatch(typeof(MvgView), "_setToNotInView")]
    internal static class MvgViewKeepForClientPatch
    {
        /// <summary>
        /// Only the host consults KeepForClient. When it returns true, the prefix returns false and
        /// _setToNotInView is skipped, so the view at that coordinate stays in view. On a client
        /// the original always runs.
        /// </summary>
        private static bool Prefix(Int2 coord) =>
            !CoopState.IsHost || !MapSync.KeepForClient(coord);
    }

    [HarmonyPatch(typeof(MvgViewItem), nameof(MvgViewItem.UpdateTenth))]
    internal static class MvgViewItemCommitNearClientPatch
    {
        private static void Postfix(MvgViewItem __instance)
        {
            // Runs after every UpdateTenth call. It commits only while the host is replicating and
            // the current scene is the farm.
            if (CoopState.HostReplicating && RunSync.CurrentSceneKind() == SceneKind.Farm)
                MapSync.CommitNearClient(__instance);
        }
    }

    [HarmonyPatch(typeof(Atomicrops.Game.ShopSystem.ShopModel), nameof(Atomicrops.Game.ShopSystem.ShopModel.SetLoot))]
    internal static class ShopSetLootPatch
    {
        /// <summary>
        /// This is a postfix, so MapSync sees the slot after SetLoot has placed the model in it.
        /// </summary>
        private static void Postfix(Atomicrops.Game.ShopSystem.ShopModel __instance, Atomicrops.Game.Loot.LootModel model, int slotIdx)
            => MapSync.Instance?.OnLocalShopSet(__instance, model, slotIdx);
    }

    [HarmonyPatch(typeof(Atomicrops.Game.ShopSystem.ShopModel), nameof(Atomicrops.Game.ShopSystem.ShopModel.RemoveLoot))]
    internal static class ShopRemoveLootPatch
    {
        /// <summary>
        /// This is a prefix, so MapSync is told about the removal while the loot is still in the
        /// shop.
        /// </summary>
        private static void Prefix(Atomicrops.Game.ShopSystem.ShopModel __instance, Atomicrops.Game.Loot.LootModel model)
            => MapSync.Instance?.OnLocalShopRemove(__instance, model);
    }

    /// <summary>
    /// Unlike Remove, Add is patched as a postfix, so the model and its zone are reported after the
    /// original Add has run.
    /// </summary>
    [HarmonyPatch(typeof(MvgCollection), nameof(MvgCollection.Add))]
    internal static class MvgAddPatch
    {
        private static void Postfix(MvgCollection __instance, MvgModel model, ZonesEnum zone)
        {
            if (!MapSync.IsLive(__instance)) return;
            MapSync.Instance?.OnLocalAdd(model, zone);
        }
    }

    // Always allow LootItem interaction for neutral camps.

    [HarmonyPatch(typeof(NeutralScrollSelectA), "_refresh")]
    internal static class NeutralScrollSelectAPatch
    {
        /// <summary>
        /// FieldRef delegates read and write the camp's private fields by reference. They are built
        /// once, and the same pattern is used in every camp patch below.
        /// </summary>
        private static readonly AccessTools.FieldRef<NeutralScrollSelectA, List<LootItem>> LootsRef =
            AccessTools.FieldRefAccess<NeutralScrollSelectA, List<LootItem>>("_loots");
        private static readonly AccessTools.FieldRef<NeutralScrollSelectA, bool> LootCreatedRef =
            AccessTools.FieldRefAccess<NeutralScrollSelectA, bool>("_lootCreated");
        private static readonly AccessTools.FieldRef<NeutralScrollSelectA, MvgViewItem> ViewItemRef =
            AccessTools.FieldRefAccess<NeutralScrollSelectA, MvgViewItem>("_mvgViewItem");

        /// <summary>
        /// Acts only when the camp's view item has an MvgModel in the In_View state. An empty or
        /// null loot list triggers a rebuild, and every loot item that exists afterwards has
        /// interaction enabled.
        /// </summary>
        private static void Postfix(NeutralScrollSelectA __instance)
        {
            var item = ViewItemRef(__instance);
            // A model that is not an MvgModel becomes null through the as-cast and exits at the
            // next check.
            var model = item != null ? item.GetModel() as MvgModel : null;
            if (model == null || model.GetState() != MvgModel.States.In_View) return;

            var loots = LootsRef(__instance);
            if (loots == null || loots.Count == 0)
            {
                // _lootCreated is cleared before _assureLootCreated is called through Traverse.
                // The list is then read again, because the call may have assigned a new one to the
                // field.
                LootCreatedRef(__instance) = false;
                Traverse.Create(__instance).Method("_assureLootCreated").GetValue();
                loots = LootsRef(__instance);
            }

            // The list can still be null after the rebuild attempt. An empty list just loops zero
            // times.
            if (loots == null) return;
            foreach (var loot in loots)
                if (loot != null) loot.EnableInteraction();
        }
    }

    [HarmonyPatch(typeof(NeutralTractorSelectA), "_refresh")]
    internal static class NeutralTractorSelectAPatch
    {
        private static readonly AccessTools.FieldRef<NeutralTractorSelectA, List<LootItem>> LootsRef =
            AccessTools.FieldRefAccess<NeutralTractorSelectA, List<LootItem>>("_loots");
        private static readonly AccessTools.FieldRef<NeutralTractorSelectA, bool> LootCreatedRef =
            AccessTools.FieldRefAccess<NeutralTractorSelectA, bool>("_lootCreated");
        private static readonly AccessTools.FieldRef<NeutralTractorSelectA, MvgViewItem> ViewItemRef =
            AccessTools.FieldRefAccess<NeutralTractorSelectA, MvgViewItem>("_mvgViewItem");

        /// <summary>
        /// Same sequence as the scroll camp: check the model is In_View, rebuild empty loot, then
        /// enable interaction on each item.
        /// </summary>
        private static void Postfix(NeutralTractorSelectA __instance)
        {
            var item = ViewItemRef(__instance);
            var model = item != null ? item.GetModel() as MvgModel : null;
            if (model == null || model.GetState() != MvgModel.States.In_View) return;

            var loots = LootsRef(__instance);
            if (loots == null || loots.Count == 0)
            {
                LootCreatedRef(__instance) = false;
                Traverse.Create(__instance).Method("_assureLootCreated").GetValue();
                loots = LootsRef(__instance);
            }

            if (loots == null) return;
            foreach (var loot in loots)
                if (loot != null) loot.EnableInteraction();
        }
    }

    [HarmonyPatch(typeof(NeutralSelectUpgradeAMvgViewItem), "_refresh")]
    internal static class NeutralSelectUpgradeAMvgViewItemPatch
    {
        private static readonly AccessTools.FieldRef<NeutralSelectUpgradeAMvgViewItem, List<LootItem>> LootsRef =
            AccessTools.FieldRefAccess<NeutralSelectUpgradeAMvgViewItem, List<LootItem>>("_loots");
        private static readonly AccessTools.FieldRef<NeutralSelectUpgradeAMvgViewItem, bool> LootCreatedRef =
            AccessTools.FieldRefAccess<NeutralSelectUpgradeAMvgViewItem, bool>("_lootCreated");
        private static readonly AccessTools.FieldRef<NeutralSelectUpgradeAMvgViewItem, MvgViewItem> ViewItemRef =
            AccessTools.FieldRefAccess<NeutralSelectUpgradeAMvgViewItem, MvgViewItem>("_mvgViewItem");

        /// <summary>
        /// Same rebuild sequence as the other camps, but each loot item also has StopHop called
        /// after its interaction is enabled.
        /// </summary>
        private static void Postfix(NeutralSelectUpgradeAMvgViewItem __instance)
        {
            var item = ViewItemRef(__instance);
            var model = item != null ? item.GetModel() as MvgModel : null;
            if (model == null || model.GetState() != MvgModel.States.In_View) return;

            var loots = LootsRef(__instance);
            if (loots == null || loots.Count == 0)
            {
                LootCreatedRef(__instance) = false;
                Traverse.Create(__instance).Method("_assureLootCreated").GetValue();
                loots = LootsRef(__instance);
            }

            if (loots == null) return;
            foreach (var loot in loots)
            {
                if (loot == null) continue;
                loot.EnableInteraction();
                loot.StopHop();
            }
        }
    }

    [HarmonyPatch(typeof(NeutralShepherdMvgViewItem), "_refresh")]
    internal static class NeutralShepherdMvgViewItemPatch
    {
        private static readonly AccessTools.FieldRef<NeutralShepherdMvgViewItem, List<LootItem>> LootsRef =
            AccessTools.FieldRefAccess<NeutralShepherdMvgViewItem, List<LootItem>>("_loots");
        private static readonly AccessTools.FieldRef<NeutralShepherdMvgViewItem, bool> LootCreatedRef =
            AccessTools.FieldRefAccess<NeutralShepherdMvgViewItem, bool>("_lootCreated");
        private static readonly AccessTools.FieldRef<NeutralShepherdMvgViewItem, MvgViewItem> ViewItemRef =
            AccessTools.FieldRefAccess<NeutralShepherdMvgViewItem, MvgViewItem>("_mvgViewItem");

        /// <summary>
        /// Same rebuild sequence, but loot is released with DisableForceNoInteraction instead of
        /// EnableInteraction.
        /// </summary>
        private static void Postfix(NeutralShepherdMvgViewItem __instance)
        {
            var item = ViewItemRef(__instance);
            var model = item != null ? item.GetModel() as MvgModel : null;
            if (model == null || model.GetState() != MvgModel.States.In_View) return;

            var loots = LootsRef(__instance);
            if (loots == null || loots.Count == 0)
            {
                LootCreatedRef(__instance) = false;
                Traverse.Create(__instance).Method("_assureLootCreated").GetValue();
                loots = LootsRef(__instance);
            }

            if (loots == null) return;
            foreach (var loot in loots)
                if (loot != null) loot.DisableForceNoInteraction();
        }
    }

    [HarmonyPatch(typeof(MultiDroneCampScript), "_refreshState")]
    internal static class MultiDroneCampScriptPatch
    {
        private static readonly AccessTools.FieldRef<MultiDroneCampScript, MvgModel> ModelRef =
            AccessTools.FieldRefAccess<MultiDroneCampScript, MvgModel>("_model");
        private static readonly AccessTools.FieldRef<MultiDroneCampScript, Atomicrops.Core.InGameSelectable.InGameSelectable> SelRef =
            AccessTools.FieldRefAccess<MultiDroneCampScript, Atomicrops.Core.InGameSelectable.InGameSelectable>("_sel");

        /// <summary>
        /// When _model is null, it is filled from the model of the _mvgItem view item and written
        /// back to the field. Returning false skips _refreshState when no model can be found either
        /// way.
        /// </summary>
        private static bool Prefix(MultiDroneCampScript __instance)
        {
            var model = ModelRef(__instance);
            if (model == null)
            {
                var viewItem = MvgItemRef(__instance);
                if (viewItem != null)
                {
                    model = viewItem.GetModel();
                    ModelRef(__instance) = model;
                }
            }

            return model != null;
        }

        /// <summary>
        /// After the refresh, a model whose Bool1 is true has its Glyph deactivated and its
        /// selectable paused. Models with Bool1 false are left as the original refresh set them.
        /// </summary>
        private static void Postfix(MultiDroneCampScript __instance)
        {
            var model = ModelRef(__instance);
            if (model == null || !model.Bool1) return;

            if (__instance.Glyph != null)
                __instance.Glyph.SetActive(false);
            var sel = SelRef(__instance);
            if (sel != null)
                sel.Pause();
        }

        /// <summary>
        /// Declared last but still a static initializer, so it is assigned before Prefix first
        /// runs.
        /// </summary>
        private static readonly AccessTools.FieldRef<MultiDroneCampScript, MvgViewItem> MvgItemRef =
            AccessTools.FieldRefAccess<MultiDroneCampScript, MvgViewItem>("_mvgItem");
    }

    // Mostra a posição do parceiro no mapa.
    [HarmonyPatch(typeof(UiMinimap), "Update")]
    internal static class MinimapPartnerPatch
    {
        /// <summary>
        /// Used only when the partner has no portrait sprite.
        /// </summary>
        private static readonly Color PartnerTint = new Color(0.35f, 0.85f, 1f);
        /// <summary>
        /// The cloned icon and the minimap that owns it. A different UiMinimap instance causes a
        /// new clone.
        /// </summary>
        private static RectTransform _icon;
        private static UiMinimap _owner;

        private static void Postfix(UiMinimap __instance)
        {
            try
            {
                RemotePlayer partner = Plugin.Players?.RemotePlayer;
                // The icon is hidden whenever the partner is missing, inactive or has no position
                // yet, or the minimap has no player icon to copy.
                if (partner == null || !partner.gameObject.activeInHierarchy || !partner.HasPosition ||
                    __instance.PlayerIconTrans == null)
                {
                    if (_icon != null && _icon.gameObject.activeSelf) _icon.gameObject.SetActive(false);
                    return;
                }

                if (_icon == null || _owner != __instance)
                {
                    _owner = __instance;
                    // Clones the local player's icon under IconGrp, so the partner icon takes on
                    // its components and layout.
                    var go = UnityEngine.Object.Instantiate(__instance.PlayerIconTrans.gameObject, __instance.IconGrp);
                    go.name = "AtomicropsOnline_PartnerIcon";
                    Sprite portrait = partner.GetPortrait();
                    AnimatorLite2 deathFaceAnim = go.GetComponentInChildren<AnimatorLite2>();

                    // With a portrait, the animator is destroyed so it cannot replace the sprite.
                    // Without one, it plays the minimap's PlayerIcon animation.
                    if (portrait != null && deathFaceAnim != null)
                        UnityEngine.Object.Destroy(deathFaceAnim);
                    else if (deathFaceAnim != null)
                        deathFaceAnim.Play(__instance.PlayerIcon, null);

                    // Includes inactive children. With a portrait, each image gets the portrait at
                    // 14×14 in white; otherwise it keeps its sprite and takes PartnerTint.
                    foreach (var image in go.GetComponentsInChildren<UnityEngine.UI.Image>(true))
                    {
                        if (portrait != null)
                        {
                            image.sprite = portrait;
                            image.rectTransform.sizeDelta = new Vector2(14f, 14f);
                            image.color = Color.white;
                        }
                        else
                            image.color = PartnerTint;
                    }

                    _icon = go.GetComponent<RectTransform>();
                    // Moving the icon to the last sibling makes it draw over the other icons in
                    // the group.
                    _icon.SetAsLastSibling();
                    Plugin.Log.LogInfo("[Mapa] Ícone do parceiro criado no mapa.");
                }

                // Takes CenterTransform's position if there is one, otherwise Position, converts
                // it to a grid cell and subtracts SlotsOffset to get map-local cells.
                Int2 gridCoord = BarrierUtils.WorldPointToGridCoord(partner.CenterTransform != null
                                     ? (Vector2)partner.CenterTransform.position
                                     : partner.Position)
                                 - SharedLib.SingletonScriptableObject<ConfigGame>.I.SlotsOffset;
                // Cells 0 to 55 on each axis count as on the map; for example, cell (56, 0) hides
                // the icon.
                bool inMap = gridCoord.x >= 0 && gridCoord.y >= 0 && gridCoord.x < 56 && gridCoord.y < 56;
                if (_icon.gameObject.activeSelf != inMap) _icon.gameObject.SetActive(inMap);
                // Three minimap units per cell, so cell (10, 20) is placed at (30, 60).
                _icon.anchoredPosition = new Vector2(gridCoord.x, gridCoord.y) * 3f;
            }
            catch (Exception ex)
            {
                // The exception is caught so the minimap's Update is not interrupted, and it is
                // logged through LogOnce under a fixed key.
                Plugin.LogOnce("minimap-partner", "[Mapa] Falha mostrando o parceiro no mapa: " + ex.Message);
            }
        }
    }
}
