// Game stand-in: time of the game: pauses and time scale (TimeManager), the farm's day/night clock (DayNightSystem) and the calendar.
using System;
using System.Collections.Generic;
using Atomicrops.Game.Data;
using Atomicrops.Game.GameState;
using Atomicrops.Game.Scenes.Farm;
using UnityEngine;

// Pauses by token (menus, reward screens) and the game's time scale.
public partial class TimeManager : SharedLib.SinglePrefab<TimeManager>
{
    private readonly HashSet<MonoBehaviour> _pausers = new HashSet<MonoBehaviour>();
    private float _scale = 1f;

    public void Pause(MonoBehaviour token)
    {
        _pausers.Add(token);
        Apply();
    }

    public void Unpause(MonoBehaviour token)
    {
        _pausers.Remove(token);
        Apply();
    }

    public bool IsPausedBy(MonoBehaviour token) => _pausers.Contains(token);
    public bool IsPaused() => _pausers.Count > 0;

    public void SetTimeScale(float scale)
    {
        _scale = scale;
        Apply();
    }

    public void ClearPauses()
    {
        _pausers.Clear();
        Apply();
    }

    private void Apply() => Time.timeScale = _pausers.Count > 0 ? 0f : _scale;
}

// The farm's clock: dawn, day, dusk and night follow one another; when the night is over the farm ends it.
public partial class DayNightSystem : SharedLib.SingletonSceneScopeAutoLoad<DayNightSystem>
{
    public enum States : byte
    {
        Dawn,
        Day,
        Dusk,
        Night,
        EndNight
    }

    public float PhaseDurationTempDawn = 10f;
    public float PhaseDurationTempDay = 90f;
    public float PhaseDurationTempDusk = 10f;
    public float PhaseDurationTempNight = 60f;

    private float _time;
    private States _state = States.Dawn;
    private bool _isEndOfDayDawn;

    public static event Action<States> OnPhaseChanged;

    public float GetTime() => _time;
    public States GetState() => _state;
    public bool GetIsEndOfDayDawn() => _isEndOfDayDawn;
    public void SetIsEndOfDayDawn(bool value) => _isEndOfDayDawn = value;

    public void SetTime(float time) => _time = Mathf.Clamp(time, 0f, DayLength());

    public float DayLength() => PhaseDurationTempDawn + PhaseDurationTempDay + PhaseDurationTempDusk + PhaseDurationTempNight;

    public float PhaseStart(States s)
    {
        switch (s)
        {
            case States.Dawn: return 0f;
            case States.Day: return PhaseDurationTempDawn;
            case States.Dusk: return PhaseDurationTempDawn + PhaseDurationTempDay;
            case States.Night: return PhaseDurationTempDawn + PhaseDurationTempDay + PhaseDurationTempDusk;
            default: return DayLength();
        }
    }

    private States PhaseAt(float t)
    {
        if (t >= DayLength()) return States.EndNight;
        if (t >= PhaseStart(States.Night)) return States.Night;
        if (t >= PhaseStart(States.Dusk)) return States.Dusk;
        return t >= PhaseStart(States.Day) ? States.Day : States.Dawn;
    }

    public void GoToPhase(States phase)
    {
        float start = PhaseStart(phase);
        float end = phase == States.EndNight ? start : PhaseStart(phase + 1);
        if (_time < start || _time >= end) _time = start;
        _state = phase;
        OnPhaseChanged?.Invoke(phase);
    }

    // The clock runs only on the farm and stops at the end of the night.
    private void Update()
    {
        if (GameStateManager.GetCurrentScene() != GameStateManager.Scenes.Farm || _state == States.EndNight) return;
        _time = Mathf.Min(_time + Time.deltaTime, DayLength());
        var at = PhaseAt(_time);
        if (at == States.EndNight)
        {
            var farm = FarmSceneManager.I;
            if (farm != null) farm.DoEndNight();
            else GoToPhase(States.EndNight);
        }
        else if (at != _state) GoToPhase(at);
    }
}

// Clock changes made by items and abilities.
public static partial class DayNightUtils
{
    // Moves the clock forward.
    public static void FastForward(float time)
    {
        var ds = DayNightSystem.I;
        if (ds != null) ds.SetTime(ds.GetTime() + time);
    }

    // Gives more time: moves the clock back (never before dawn).
    public static void AddTime(float amount)
    {
        var ds = DayNightSystem.I;
        if (ds != null) ds.SetTime(ds.GetTime() - amount);
    }
}

public enum Season : byte
{
    Spring,
    Summer,
    Fall,
    Winter
}

// The run's calendar, read from GameData.
public static partial class GameDate
{
    public const int DaysPerSeason = 4;

    public static int GetDay() => GameData.I.Day.Get();
    public static int GetSeasonInt() => Mathf.Clamp((GetDay() - 1) / DaysPerSeason, 0, 3);
    public static Season GetSeason() => (Season)GetSeasonInt();
    public static int GetDayOfSeason() => (GetDay() - 1) % DaysPerSeason + 1;
}
