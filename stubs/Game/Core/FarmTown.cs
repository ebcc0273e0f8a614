// Game stand-in: the farm and town scene managers (day start, end of night, boss warp, return to farm) and the day-start helpers.
using System;
using System.Collections;
using Atomicrops.Game.Data;
using Atomicrops.Game.GameState;
using Atomicrops.Game.ItemSystem;
using GameStub;
using UnityEngine;

namespace Atomicrops.Game.Scenes.Farm
{
    public partial class FarmSceneManager : SharedLib.SingletonSceneScope<FarmSceneManager>
    {
        private bool _nightEnded;
        private bool _dayStarted;

        // Raised inside DayStartProc after the clock is set: the farm's daily world rolls (weeds, zones, goblins...) hook here.
        public static event Action DayStarting;
        // Raised inside DoEndNight: the day's tally and the night's clean-up hook here.
        public static event Action NightEnded;
        // Raised by _warpToBoss: the boss system starts the season's boss.
        public static event Action WarpToBoss;

        public bool IsDayStarted() => _dayStarted;

        public void StartDay() => DayStartProc();

        // The day's start on the farm: clock to dawn, then the world's daily rolls.
        public void DayStartProc()
        {
            _nightEnded = false;
            _dayStarted = true;
            var data = GameData.I;
            var ds = DayNightSystem.I;
            ds.SetTime(0f);
            ds.GoToPhase(DayNightSystem.States.Dawn);
            data.TimeToAddToNextDay = 0f;
            UnityEngine.Object.FindObjectOfType<SeasonalSitchGeneratorReplacer>()?.CheckForReplacements();
            SitchCollectionUtils.ResetEnemyPositions();
            SitchCollectionUtils.ResetDaily();
            UnityEngine.Object.FindObjectOfType<SituationRunner>()?.Play();
            UnityEngine.Object.FindObjectOfType<AbductionReturned>()?.PlacePods();
            DayStarting?.Invoke();
            Stand.Say($"Dia {data.Day.Get()} começou na fazenda.");
        }

        // The night is over: the clock ends, the day's tally is shown, then the run goes to town.
        public void DoEndNight()
        {
            if (_nightEnded) return;
            _nightEnded = true;
            DayNightSystem.I.GoToPhase(DayNightSystem.States.EndNight);
            NightEnded?.Invoke();
            Stand.Say("A noite terminou.");
            StartCoroutine(GoToTownLater());
        }

        private IEnumerator GoToTownLater()
        {
            yield return new WaitForSecondsRealtime(1f);
            if (GameData.I.IsFinalBoss.Get()) GameStateManager.EndRunVictory();
            else GameStateManager.I.GoToTown();
        }

        private void _warpToBoss()
        {
            DayNightSystem.I.GoToPhase(DayNightSystem.States.Night);
            WarpToBoss?.Invoke();
        }
    }
}

// Town: the shops, the mayor's season turn-in and the exit back to the farm.
public partial class TownManager : SharedLib.SingletonSceneScope<TownManager>
{
    private bool _postTally;

    public bool IsPostTally() => _postTally;
    public void SetToPostTally() => _postTally = true;

    public void ReturnToFarm() => GameStateManager.I.GoToFarm();
}

// Day start: replaces some of the season's situations with seasonal ones.
public partial class SeasonalSitchGeneratorReplacer : MonoBehaviour
{
    public int Replacements;
    public void CheckForReplacements() => Replacements++;
}

// Day start: the farm's situations (enemy camps and the like) reset for the day.
public static partial class SitchCollectionUtils
{
    public static int DailyResets;
    public static event Action OnResetEnemyPositions;
    public static event Action OnResetDaily;

    public static void ResetEnemyPositions() => OnResetEnemyPositions?.Invoke();

    public static void ResetDaily()
    {
        DailyResets++;
        OnResetDaily?.Invoke();
    }
}

// Day start: plays the day's situation.
public partial class SituationRunner : MonoBehaviour
{
    public int Plays;
    public void Play() => Plays++;
}

namespace Atomicrops.Game.ItemSystem
{
    // Day start: puts back the pods of crops taken by the night's abductions.
    public partial class AbductionReturned : MonoBehaviour
    {
        public int PodsPlaced;
        public void PlacePods() => PodsPlaced++;
    }
}
