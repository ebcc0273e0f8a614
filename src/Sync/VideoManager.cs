using System;
using System.Collections;
using HarmonyLib;
using UnityEngine;
using Atomicrops.Core.CameraSystem;

namespace AtomicropsOnline.Sync;

/// <summary>
/// Video / resolution handling.
///
/// Atomicrops' own resolution-change pipeline is
///   OptionsMenuVideo.resChangedCallback -> StartCoroutine(resChangeCo(idx))
///                            -> Screen.SetResolution(...)
///                            -> yield null
///                            -> yield null
///                            -> CameraHelper.DoResolutionChanged()
///                            -> yield null
///                            -> _refresh()    (UI redraws)
///
/// We MUST mimic this exact sequence. Calling Screen.SetResolution alone
/// leaves CharacterCamera or UI elements unaware that the underlying render
/// target dimensions changed, which is what produced the 'tela preta'.
///
/// We also patch OptionsMenuVideo.resChangeCo, SubmitPressed and
/// UiEleHorizontalSelect.SetIdx so a change made from the options menu goes
/// through the same sequence.
/// </summary>
internal static class VideoManager
{
    /// <summary>Switches between a 1280x720 window and borderless full screen
    /// at the monitor's resolution.</summary>
    internal static void ToggleFullscreen()
    {
        // Screen.fullScreen is true for every non-windowed mode, so leaving any of them always
        // goes to a fixed 1280x720 window.
        if (Screen.fullScreen)
        {
            ApplyResolution(1280, 720, FullScreenMode.Windowed);
            return;
        }
        var current = Screen.currentResolution;
        // A zero or negative reported size falls back to 1920x1080.
        int width = current.width > 0 ? current.width : 1920;
        int height = current.height > 0 ? current.height : 1080;
        ApplyResolution(width, height, FullScreenMode.FullScreenWindow);
    }

    internal static void ApplyResolution(int width, int height, FullScreenMode mode)
    {
        try
        {
            Plugin.Log.LogInfo($"[Video] Aplicando resolução: {width}x{height} ({mode})");
            Screen.SetResolution(width, height, mode);
            // The cameras are told two frames later, once the new size applies, as on the menu
            // path below.
            Plugin.Instance.StartCoroutine(ResolutionChangedLater());

            // Persist to PlayerPrefs (so a restart keeps the setting)
            PlayerPrefs.SetInt("Screenmanager Resolution Width", width);
            PlayerPrefs.SetInt("Screenmanager Resolution Height", height);
            // These are the PlayerPrefs keys Unity's standalone player reads at startup, so the
            // values take effect on the next launch.
            PlayerPrefs.SetInt("Screenmanager Fullscreen mode", (int)mode);
            PlayerPrefs.Save();

            Plugin.ShowToast($"Resolução: {width}x{height} ({(mode == FullScreenMode.Windowed ? "Janela" : "Tela Cheia")})");
        }
        catch (Exception e)
        {
            // Only the message is logged, and a failure after SetResolution leaves the new size in
            // place with nothing saved and no toast.
            Plugin.Log.LogError("[Video] Erro ao aplicar resolução: " + e.Message);
        }
    }

    private static IEnumerator ResolutionChangedLater()
    {
        yield return null;
        yield return null;
        CameraHelper.DoResolutionChanged();
    }
}

/// <summary>
/// Replaces the vanilla resChangeCo coroutine.
/// Mirrors the vanilla sequence and then refreshes the option list.
/// </summary>
[HarmonyPatch(typeof(OptionsMenuVideo), "resChangeCo")]
internal static class OptionsMenuVideoResChangePatch
{
    /// <summary>
    /// Returning false with __result set makes the menu's StartCoroutine run this iterator instead
    /// of the vanilla body.
    /// </summary>
    private static bool Prefix(OptionsMenuVideo __instance, int resIdx, ref IEnumerator __result)
    {
        // We replace the entire coroutine with our own so the cameras are
        // told after the change settles.
        __result = CustomResChangeCo(__instance, resIdx);
        return false; // do not run the original
    }

    private static IEnumerator CustomResChangeCo(OptionsMenuVideo menu, int resIdx)
    {
        if (menu == null) yield break;

        // Resolve the list; bail if it is missing or the index is out of range.
        var resField = AccessTools.Field(typeof(OptionsMenuVideo), "_resolutions");
        // The field is looked up by name, so if it is absent the coroutine ends without changing
        // anything.
        var resList = resField?.GetValue(menu) as Resolution[];
        if (resList == null || resIdx < 0 || resIdx >= resList.Length)
            yield break;

        Resolution targetRes = resList[resIdx];
        // The window mode stays as it is, and only size and refresh rate come from the list entry.
        FullScreenMode mode = Screen.fullScreenMode;

        Plugin.Log.LogInfo($"[Video] Menu de opções aplicando {targetRes.width}x{targetRes.height} ({mode})");

        // 1) Actual change
        Screen.SetResolution(targetRes.width, targetRes.height, mode, targetRes.refreshRate);

        // 2) Two-frame settle (matches vanilla)
        yield return null;
        yield return null;

        // 3) Tell cameras about the new resolution.
        CameraHelper.DoResolutionChanged();

        // 4) Persist to PlayerPrefs (so a restart keeps the setting)
        PlayerPrefs.SetInt("Screenmanager Resolution Width", targetRes.width);
        // Only width and height are stored here, and the window mode key keeps its previous value.
        PlayerPrefs.SetInt("Screenmanager Resolution Height", targetRes.height);
        PlayerPrefs.Save();

        // 5) Refresh menu UI
        yield return null;
        // _refresh runs one frame after the cameras are told, as in the vanilla order, and is
        // skipped if the method is not found.
        var refreshMethod = AccessTools.Method(typeof(OptionsMenuVideo), "_refresh");
        refreshMethod?.Invoke(menu, null);
    }
}

/// <summary>
/// SubmitPressed patch: when a resolution or window type dropdown is selected
/// and confirm is pressed, run its callback so the game applies it.
/// </summary>
[HarmonyPatch(typeof(OptionsMenuVideo), "SubmitPressed")]
internal static class OptionsMenuVideoSubmitPatch
{
    private static void Postfix(OptionsMenuVideo __instance)
    {
        if (__instance == null) return;

        // Read the selected dropdown's idx and run the matching callback
        // manually so the game applies it.
        var resolutionDropDown = AccessTools.Field(typeof(OptionsMenuVideo), "ResolutionDropDown")?.GetValue(__instance) as UiEleHorizontalSelect;
        var windowTypeDropDown = AccessTools.Field(typeof(OptionsMenuVideo), "WindowTypeDropDown")?.GetValue(__instance) as UiEleHorizontalSelect;

        // One dropdown is handled per press, and resolution takes precedence if both report
        // selected.
        if (resolutionDropDown != null && resolutionDropDown.IsSelected())
        {
            int idx = resolutionDropDown.GetIdx();
            // resChangedCallback starts resChangeCo, so this ends up in the replacement coroutine
            // above.
            AccessTools.Method(typeof(OptionsMenuVideo), "resChangedCallback")?.Invoke(__instance, new object[] { idx });
        }
        else if (windowTypeDropDown != null && windowTypeDropDown.IsSelected())
        {
            int idx = windowTypeDropDown.GetIdx();
            AccessTools.Method(typeof(OptionsMenuVideo), "windowTypeCallback")?.Invoke(__instance, new object[] { idx });
        }
    }
}

/// <summary>
/// Patch SetIdx so a change on the video menu's resolution or window type
/// dropdown runs the matching menu callback.
/// </summary>
[HarmonyPatch(typeof(UiEleHorizontalSelect), "SetIdx")]
internal static class UiEleHorizontalSelectSetIdxPatch
{
    private static void Postfix(UiEleHorizontalSelect __instance)
    {
        // We can't generically know which dropdown this is. Detect based on
        // parent component type via Component walk (cheap-ish).
        if (__instance == null) return;
        // Dropdowns outside the video menu return here, so SetIdx elsewhere behaves as vanilla.
        var menu = __instance.GetComponentInParent<OptionsMenuVideo>();
        if (menu == null) return;

        var resolutionDropDown = AccessTools.Field(typeof(OptionsMenuVideo), "ResolutionDropDown")?.GetValue(menu) as UiEleHorizontalSelect;
        var windowTypeDropDown = AccessTools.Field(typeof(OptionsMenuVideo), "WindowTypeDropDown")?.GetValue(menu) as UiEleHorizontalSelect;

        // Reference comparison with the menu's own fields tells which dropdown this is. Any other
        // dropdown in the menu does nothing.
        if (__instance == resolutionDropDown)
        {
            // As a postfix, GetIdx already returns the index SetIdx just stored.
            AccessTools.Method(typeof(OptionsMenuVideo), "resChangedCallback")?.Invoke(menu, new object[] { __instance.GetIdx() });
        }
        else if (__instance == windowTypeDropDown)
        {
            AccessTools.Method(typeof(OptionsMenuVideo), "windowTypeCallback")?.Invoke(menu, new object[] { __instance.GetIdx() });
        }
    }
}
