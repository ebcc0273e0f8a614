// Game stand-in: GameStateManager, the persistent owner of the run state and of every scene change.
using System;
using System.Collections;
using Atomicrops.Game.Data;
using GameStub;
using MonsterLove.StateMachine;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Atomicrops.Game.GameState
{
    public partial class GameStateManager : SharedLib.SinglePrefab<GameStateManager>
    {
        public enum States
        {
            Init,
            MainMenu,
            MidStateTransition,
            LoadFarmScene,
            LoadTownScene,
            LoadTutorialScene,
            Lost,
            Won
        }

        public enum Scenes
        {
            None,
            Loading,
            MainMenu,
            Farm,
            Town,
            TutorialFarm
        }

        // Load parameters of the next scene change (a named save to load first, or none).
        private class _nextLoadParamsData
        {
            public bool DoLoad;
            public bool DoCustomLoadFileName;
            public string CustomLoadFileName;
        }

        public const string SceneMainMenu = "Atomicrops/Scene/MainMenu";
        public const string SceneLoading = "Atomicrops/Scene/Loading";
        public const string SceneFarm = "Atomicrops/Scene/Farm";
        public const string SceneTown = "Atomicrops/Scene/Town";
        public const string SceneTutorial = "Atomicrops/Scene/TutorialFarm";

        private StateMachine<States> sm;
        private string sceneToLoad;
        private States stateForAfterLoading;
        private bool _isInRun;
        private _nextLoadParamsData _nextSceneLoadParams;
        private Action _postSceneLoadAction;
        private Scenes _currentScene = Scenes.None;

        private void Awake()
        {
            if (sm == null) sm = new StateMachine<States>(this);
        }

        private StateMachine<States> Sm => sm ?? (sm = new StateMachine<States>(this));

        // ---- queries ----
        public static States GetState() => I != null ? I.Sm.State : States.Init;
        public static Scenes GetCurrentScene() => I != null ? I._currentScene : Scenes.None;
        public static bool IsInRun() => I != null && I._isInRun;
        public static bool IsGameLevel()
        {
            var s = GetCurrentScene();
            return s == Scenes.Farm || s == Scenes.Town || s == Scenes.TutorialFarm;
        }

        public static Scenes SceneOf(string sceneName)
        {
            string n = sceneName ?? "";
            int i = n.LastIndexOf('/');
            if (i >= 0) n = n.Substring(i + 1);
            return Enum.TryParse(n, out Scenes s) ? s : Scenes.None;
        }

        public static string ScenePath(Scenes s) => "Atomicrops/Scene/" + s;

        // ---- transitions (what the menus, exits and run flow call) ----
        public void StartGame(bool isNewRun, bool doSave, bool isDailies, string seedName)
        {
            var data = GameData.I;
            data.ResetForNewRun();
            data.Year.Set(ProfileModelController.I.Get().CurrentYearSet.Get() + 1);
            Stand.RaiseNewGame(data);
            _isInRun = true;
            if (doSave) SaveLoadAsync.Save(data);
            Go(SceneFarm, States.LoadFarmScene, null);
        }

        public void RestartGame() => StartGame(true, true, false, null);

        public void StartDailies() => StartGame(true, true, true, "dailies");

        public void GoToTutorialFarm()
        {
            GameData.I.ResetForNewRun();
            Stand.RaiseNewGame(GameData.I);
            _isInRun = false;
            Go(SceneTutorial, States.LoadTutorialScene, null);
        }

        // Continues the saved run (the title's "continue").
        public void ContinueGame()
        {
            var model = GameDataSaveLoad.LoadFromDisk(SaveLoadUtils.DefaultSaveName);
            if (model == null)
            {
                Stand.Say("Nenhum jogo salvo.");
                return;
            }
            _isInRun = true;
            Go(model.InTown ? SceneTown : SceneFarm, model.InTown ? States.LoadTownScene : States.LoadFarmScene,
               new _nextLoadParamsData { DoLoad = true });
        }

        public void GoToTown()
        {
            var data = GameData.I;
            data.InTown = true;
            SaveLoadAsync.Save(data);
            Go(SceneTown, States.LoadTownScene, null);
        }

        // Next day on the farm.
        public void GoToFarm()
        {
            var data = GameData.I;
            data.InTown = false;
            data.Day.Add(1);
            SaveLoadAsync.Save(data);
            Go(SceneFarm, States.LoadFarmScene, null);
        }

        public void GoToFarmForFinalBoss()
        {
            GameData.I.IsFinalBoss.Set(true);
            GoToFarm();
        }

        // The farmhouse is the hub of the title scene, where runs start.
        public static void GoToFarmHouse(bool doSave = true, bool abandoningRun = false)
        {
            if (I == null) return;
            I.LeaveRun(doSave, abandoningRun);
            I.Go(SceneMainMenu, States.MainMenu, null);
        }

        public static void GoToMainMenu(bool doSave = true, bool abandoningRun = false)
        {
            if (I == null) return;
            I.LeaveRun(doSave, abandoningRun);
            I.Go(SceneMainMenu, States.MainMenu, null);
        }

        public static void QuitApp(bool doSave = true, bool abandoningRun = false)
        {
            I?.LeaveRun(doSave, abandoningRun);
            Application.Quit();
        }

        // Leaving the run for the menus: saved to be continued, or abandoned (save deleted).
        private void LeaveRun(bool doSave, bool abandoningRun)
        {
            if (doSave && _isInRun && !abandoningRun) GameDataSaveLoad.SaveToDiskDefault(GameData.I);
            if (abandoningRun) SaveLoadAsync.DeleteDefaultSavedGameQueued();
            _isInRun = false;
        }

        public static void EndRunVictory()
        {
            if (I == null) return;
            VictoryHandler.OnVictory();
            I._isInRun = false;
            SaveLoadAsync.DeleteDefaultSavedGameQueued();
            I.Go(SceneMainMenu, States.Won, null);
        }

        public static void EndRunFailure()
        {
            if (I == null) return;
            I._isInRun = false;
            SaveLoadAsync.DeleteDefaultSavedGameQueued();
            I.Go(SceneMainMenu, States.Lost, null);
        }

        // Loads a scene at once, without the load parameters (debug / reboot).
        public void LoadSceneNow(string sceneName) => Go(sceneName, SceneOf(sceneName) == Scenes.Town ? States.LoadTownScene
            : SceneOf(sceneName) == Scenes.Farm ? States.LoadFarmScene : States.MainMenu, null);

        public void Reboot()
        {
            _isInRun = false;
            Go(SceneMainMenu, States.MainMenu, null);
        }

        private void Go(string scene, States after, _nextLoadParamsData p)
        {
            if (Sm.State == States.MidStateTransition) return;
            sceneToLoad = scene;
            stateForAfterLoading = after;
            _nextSceneLoadParams = p;
            Sm.ChangeState(States.MidStateTransition);
        }

        // ---- the state machine's scene change ----
        private IEnumerator MidStateTransition_Enter()
        {
            OnSceneClosing();
            var p = _nextSceneLoadParams;
            _nextSceneLoadParams = null;
            if (p != null && p.DoCustomLoadFileName) DataLoaded(GameDataSaveLoad.LoadFromDisk(p.CustomLoadFileName));
            else if (p != null && p.DoLoad) DataLoaded(GameDataSaveLoad.LoadFromDisk(SaveLoadUtils.DefaultSaveName));
            string target = sceneToLoad;
            int i = target.LastIndexOf('/');
            SceneManager.LoadScene(i >= 0 ? target.Substring(i + 1) : target);
            yield return null;
            _currentScene = SceneOf(target);
            yield return null;
            Sm.ChangeState(stateForAfterLoading);
            OnSceneStart();
            var post = _postSceneLoadAction;
            _postSceneLoadAction = null;
            post?.Invoke();
        }

        private void DataLoaded(GameDataModel model)
        {
            if (model == null) return;
            GameDataSaveLoad.Load(model, GameData.I);
            GameData.I.InTown = SceneOf(sceneToLoad) == Scenes.Town;
        }

        // Boot: shows the main menu (from the loading scene).
        public void GoToMainMenuFromBoot()
        {
            _currentScene = Scenes.Loading;
            OnSceneStart();
            Go(SceneMainMenu, States.MainMenu, null);
        }

        // A scene has been built and is running (the scene's managers start their work here).
        public void OnSceneStart()
        {
            Stand.Say("Cena: " + _currentScene);
            if (_currentScene == Scenes.Farm || _currentScene == Scenes.TutorialFarm)
                Atomicrops.Game.Scenes.Farm.FarmSceneManager.I?.StartDay();
        }

        // The current scene is about to be unloaded.
        public void OnSceneClosing()
        {
            TimeManager.I?.ClearPauses();
        }
    }
}
