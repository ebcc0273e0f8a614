// Game stand-in: UI pieces of part 1: language manager, video options, the year sign and registry, the mayor's season turn-in, the daily tally screen.
using System;
using System.Collections;
using System.Collections.Generic;
using Atomicrops.Core.CameraSystem;
using Atomicrops.Game.Data;
using GameStub;
using UnityEngine;

namespace FurySmarterLocalization
{
    // The game's language: current code and the text table (key -> text per language).
    public static partial class FuryLanguageManager
    {
        private static string _code = "pt-BR";
        private static readonly Dictionary<string, Dictionary<string, string>> _texts = new Dictionary<string, Dictionary<string, string>>();
        private static readonly string[] NonPixel = { "ja", "zh", "ko", "ru", "uk" };

        public static event Action OnLanguageChanged;

        public static string GetCurrentLanguageCode() => _code;

        public static void SetLanguage(string code)
        {
            _code = code ?? "en";
            OnLanguageChanged?.Invoke();
        }

        // Latin-script languages use the pixel font.
        public static bool IsLanguagePixelFont(string languageCode)
        {
            string c = (languageCode ?? "").ToLowerInvariant();
            foreach (var n in NonPixel) if (c.StartsWith(n)) return false;
            return true;
        }

        public static void SetText(string languageCode, string key, string value)
        {
            if (!_texts.TryGetValue(languageCode, out var t)) _texts[languageCode] = t = new Dictionary<string, string>();
            t[key] = value;
        }

        public static string GetTextValueWithDefault(string key, string defaultValue)
        {
            if (key != null && _texts.TryGetValue(_code, out var t) && t.TryGetValue(key, out var v)) return v;
            return defaultValue;
        }
    }
}

// A left/right option selector of the menus.
public partial class UiEleHorizontalSelect : MonoBehaviour
{
    public List<string> Options = new List<string>();
    private int _idx;
    private bool _selected;
    public event Action<int> OnChanged;

    public int GetIdx() => _idx;
    public bool IsSelected() => _selected;
    public void Select(bool selected) => _selected = selected;
    // Shows an index without raising the change (menus refreshing themselves).
    public void ShowIdx(int idx) => _idx = idx;

    public void SetIdx(int idx)
    {
        _idx = Mathf.Clamp(idx, 0, Math.Max(0, Options.Count - 1));
        OnChanged?.Invoke(_idx);
    }
}

// Options > Video: resolution and window type.
public partial class OptionsMenuVideo : MonoBehaviour
{
    public UiEleHorizontalSelect ResolutionDropDown;
    public UiEleHorizontalSelect WindowTypeDropDown;
    private Resolution[] _resolutions = new Resolution[0];

    private static readonly FullScreenMode[] Modes = { FullScreenMode.Windowed, FullScreenMode.FullScreenWindow, FullScreenMode.ExclusiveFullScreen };

    private void Awake()
    {
        if (ResolutionDropDown == null) ResolutionDropDown = Child("ResolutionDropDown");
        if (WindowTypeDropDown == null) WindowTypeDropDown = Child("WindowTypeDropDown");
        _refresh();
    }

    private UiEleHorizontalSelect Child(string n)
    {
        var go = new GameObject(n);
        go.transform.SetParent(transform, false);
        return go.AddComponent<UiEleHorizontalSelect>();
    }

    // Rebuilds the lists from the screen and shows the current values.
    private void _refresh()
    {
        _resolutions = Screen.resolutions;
        ResolutionDropDown.Options.Clear();
        int cur = 0;
        for (int i = 0; i < _resolutions.Length; i++)
        {
            var r = _resolutions[i];
            ResolutionDropDown.Options.Add(r.width + "x" + r.height);
            if (r.width == Screen.width && r.height == Screen.height) cur = i;
        }
        ResolutionDropDown.ShowIdx(cur);
        WindowTypeDropDown.Options.Clear();
        foreach (var m in Modes) WindowTypeDropDown.Options.Add(m.ToString());
        WindowTypeDropDown.ShowIdx(Math.Max(0, Array.IndexOf(Modes, Screen.fullScreenMode)));
    }

    private void resChangedCallback(int idx) => StartCoroutine(resChangeCo(idx));

    private IEnumerator resChangeCo(int resIdx)
    {
        if (resIdx < 0 || resIdx >= _resolutions.Length) yield break;
        var r = _resolutions[resIdx];
        Screen.SetResolution(r.width, r.height, Screen.fullScreenMode, r.refreshRate);
        yield return null;
        yield return null;
        CameraHelper.DoResolutionChanged();
        _refresh();
    }

    private void windowTypeCallback(int idx)
    {
        var mode = Modes[Mathf.Clamp(idx, 0, Modes.Length - 1)];
        Screen.SetResolution(Screen.width, Screen.height, mode);
        CameraHelper.DoResolutionChanged();
        _refresh();
    }

    // Confirm pressed on the page (the selected selector's value is applied by its own change).
    public void SubmitPressed()
    {
        Stand.Say($"Vídeo: {Screen.width}x{Screen.height} {Screen.fullScreenMode}");
    }
}

// The farm's year sign: shows the year chosen in the profile.
public partial class ChangeYearInteractable : MonoBehaviour
{
    public string Text;

    private void Start() => _refresh();

    public void Refresh() => _refresh();

    private void _refresh()
    {
        var p = ProfileModelController.I.Get();
        Text = "Ano " + (p.CurrentYearSet.Get() + 1);
    }
}

public partial class ChangeYearUiItem : MonoBehaviour
{
    public int Year;
    public bool Locked;
}

// The registry screen where the year of the next run is chosen (years are 1-based; the profile keeps year - 1).
public partial class ChangeYearUi : SharedLib.SingletonSceneScope<ChangeYearUi>
{
    private bool _showing;
    private readonly List<ChangeYearUiItem> _items = new List<ChangeYearUiItem>();

    public bool IsShowing() => _showing;
    public IList<ChangeYearUiItem> Items => _items;

    public void Show()
    {
        _showing = true;
        _refresh(true);
    }

    public void Hide() => _showing = false;

    private void _refresh(bool rebuild)
    {
        var p = ProfileModelController.I.Get();
        if (rebuild)
        {
            foreach (var i in _items) if (i != null) Destroy(i.gameObject);
            _items.Clear();
            for (int y = 1; y <= Math.Max(1, p.UnlockedYear); y++)
            {
                var go = new GameObject("Year" + y);
                go.transform.SetParent(transform, false);
                var item = go.AddComponent<ChangeYearUiItem>();
                item.Year = y;
                _items.Add(item);
            }
        }
        foreach (var i in _items) i.Locked = i.Year > p.UnlockedYear;
    }

    private void _refresh() => _refresh(false);

    // A year picked in the list.
    public void ItemOnOnSelEvent(ChangeYearUiItem arg1)
    {
        if (arg1 == null || arg1.Locked) return;
        var ctrl = ProfileModelController.I;
        ctrl.Get().CurrentYearSet.Set(arg1.Year - 1);
        ctrl.SetDirty();
        _refresh(false);
        FindObjectOfType<ChangeYearInteractable>()?.Refresh();
    }
}

// The mayor in town: hands in the season's harvest for a reward tier.
public partial class TallySeasonTurnInInteractable : SharedLib.SingletonSceneScope<TallySeasonTurnInInteractable>
{
    // The season's harvest tier (0..TiersTotal); the sellables system sets it.
    public static Func<int> ComputeTier;
    // Raised when a season has been handed in (the season's sellables are cleared there).
    public static event Action SeasonTurnedIn;

    private bool _busy;

    public void Interact() => _onInteractedCallback();

    private void _onInteractedCallback()
    {
        if (_busy) return;
        _busy = true;
        StartCoroutine(Sequence());
    }

    private IEnumerator Sequence()
    {
        InputHelperRewired.I?.DisableRawMove();
        int tier = _procRewards();
        GameData.I.QueuedCopias.Add(tier);
        Stand.Say($"Prefeita: nível {tier} da estação.");
        yield return new WaitForSecondsRealtime(0.5f);
        var post = _postUiSequence();
        while (post.MoveNext()) yield return post.Current;
        _busy = false;
    }

    private int _procRewards()
    {
        int steps = ConfigGame.I.SeasonTally.TiersTotal;
        return Mathf.Clamp(ComputeTier != null ? ComputeTier() : 0, 0, steps);
    }

    private IEnumerator _postUiSequence()
    {
        var data = GameData.I;
        int season = GameDate.GetSeasonInt();
        while (data.PerfectSeasonTally.Count <= season) data.PerfectSeasonTally.Add(false);
        data.PerfectSeasonTally[season] = _procRewards() >= ConfigGame.I.SeasonTally.TiersTotal;
        SeasonTurnedIn?.Invoke();
        TownManager.I?.SetToPostTally();
        yield return null;
        InputHelperRewired.I?.EnableRawMove();
    }
}

// The end-of-day receipt screen (the sellables system adds Go and shows the day's harvest).
public partial class UiTallyDaily2 : SharedLib.SingletonSceneScopeAutoLoad<UiTallyDaily2>
{
    private bool _showing;
    public bool IsShowing() => _showing;
    public void SetShowing(bool showing) => _showing = showing;
}
