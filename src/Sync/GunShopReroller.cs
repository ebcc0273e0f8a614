/*
 * Adds a paid "reroll weapons" spot beside each gun shop. A Start postfix on GunShop attaches one
 * GunShopReroll per shop. That component builds a child trigger object with a selectable, a
 * credits tooltip and a sprite copied from a GambleShop, if the scene has one. Interacting charges
 * the shared coop money and restocks the shop. The price rises with each reroll and resets when a
 * tooltip refresh sees a new day.
 */
using HarmonyLib;
using UnityEngine;
using Atomicrops.Core.InGameSelectable;
using Atomicrops.Game.Stats;
using Atomicrops.Game.Weapons;
using AtomicropsOnline.Coop;
using AtomicropsOnline.Ui;
using SharedLib;

namespace AtomicropsOnline.Sync;

// Pedestal de Roletar ao lado da loja de armas: cobra um custo que sobe a cada uso no dia e reabastece a loja.
internal class GunShopReroll : MonoBehaviour
{
    private GunShop _shop;
    private GameObject _pedestal;
    private InGameSelectable _sel;
    private InGameSelectableTooltip _tooltip;

    /// <summary>
    /// Starts at -1 so the first tooltip refresh always counts as a new day and zeroes the reroll
    /// count.
    /// </summary>
    private int _day = -1;
    private int _rerollsToday;

    private void Start()
    {
        _shop = GetComponent<GunShop>();
        CreatePedestal();
    }

    private void OnEnable() => UpdateTooltip();

    /// <summary>
    /// The first reroll of a day costs 20 and each later one costs 15 more. For example, with
    /// _rerollsToday = 2 the cost is 20 + 30 = 50.
    /// </summary>
    private int GetCost() => 20 + _rerollsToday * 15;

    private void CreatePedestal()
    {
        // Stops a second call from building a duplicate pedestal.
        if (_pedestal != null) return;
        _pedestal = new GameObject("GunShopRerollPedestal");
        _pedestal.transform.SetParent(transform, false);
        _pedestal.transform.localPosition = new Vector3(-3.2f, -0.6f, 0f);

        var col = _pedestal.AddComponent<CircleCollider2D>();
        col.radius = 1.2f;
        col.isTrigger = true;

        _sel = _pedestal.AddComponent<InGameSelectable>();
        _sel.DoProximity = true;
        _sel.OnInteracted += OnInteract;

        _tooltip = _pedestal.AddComponent<InGameSelectableTooltip>();
        _tooltip.CostTooltip = true;
        _tooltip.Icon = CostType.Credits;
        _tooltip.ShowInteractGlyph = true;
        _tooltip.DontLoc = true;
        _tooltip.Offset = new Vector2(0f, 1.2f);

        var sr = _pedestal.AddComponent<SpriteRenderer>();
        // With no GambleShop in the scene, the renderer gets no sprite and draws nothing, but the
        // trigger and tooltip still work.
        var gamble = FindObjectOfType<GambleShop>();
        if (gamble != null)
        {
            var gambleRenderer = gamble.GetComponentInChildren<SpriteRenderer>();
            if (gambleRenderer != null) sr.sprite = gambleRenderer.sprite;
        }
        sr.sortingLayerName = "Objects";
        sr.color = new Color(1f, 0.9f, 0.5f, 1f);

        UpdateTooltip();
    }

    private void UpdateTooltip()
    {
        if (_tooltip == null) return;

        // Day falls back to 0 when data or Day is missing. The daily count is reset only here, so
        // it follows tooltip refreshes: at creation, on enable and after each reroll.
        int d = CoopState.Data?.Day?.Get() ?? 0;
        if (d != _day)
        {
            _day = d;
            _rerollsToday = 0;
        }

        _tooltip.SetText("Roletar Armas", GetCost().ToString());
    }

    private void OnInteract()
    {
        var data = CoopState.Data;
        if (data == null || data.Money == null || _shop == null) return;

        // Refuses the reroll once a gun was bought on the current day or later. Nothing is charged
        // in that case.
        if (data.DidPurchaseGunOnDay >= data.Day.Get())
        {
            InGameText.FloatUpFromPlayerLocalized(Loc.T("Loja fechada hoje!"), false);
            return;
        }

        int cost = GetCost();
        if (data.Money.Get() < cost)
        {
            InGameText.FloatUpFromPlayerLocalized("UI_NotEnoughMoney", true);
            return;
        }

        // Money is taken before the restock. The count rises so the next reroll costs 15 more.
        data.Money.Add(-cost);
        _rerollsToday++;

        _shop.Restock();

        InGameText.FloatUpFromPlayerLocalized(Loc.F("Armas roletadas! (-{0})", cost), false);
        UpdateTooltip();
    }
}

[HarmonyPatch(typeof(GunShop), nameof(GunShop.Start))]
internal static class GunShopStartPatch
{
    private static void Postfix(GunShop __instance)
    {
        // Skips shops that already have the component, so repeated Start calls don't stack
        // pedestals.
        if (__instance == null || __instance.GetComponent<GunShopReroll>() != null)
            return;
        __instance.gameObject.AddComponent<GunShopReroll>();
    }
}
