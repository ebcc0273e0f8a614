// Game stand-in: the scenes (registered at boot, built on load with their core objects) and the core console action lines.
using System;
using System.Linq;
using Atomicrops.Game.Data;
using Atomicrops.Game.GameState;
using Atomicrops.Game.ItemSystem;
using Atomicrops.Game.Player;
using Atomicrops.Game.Scenes.Farm;
using UnityEngine;
using UnityEngine.StandIn;
using Atomicrops.Core.CameraSystem;

namespace GameStub
{
    public static partial class Stand
    {
        // Build index = registration order; the names match GameStateManager.Scenes.
        private static void RegisterScenes()
        {
            Scenes.Register("Loading", () => Built("Loading"));
            Scenes.Register("MainMenu", () => BuildLobby("MainMenu"));
            Scenes.Register("Farm", BuildFarm);
            Scenes.Register("Town", BuildTown);
            Scenes.Register("TutorialFarm", BuildFarm);
        }

        private static void Built(string name) => RaiseSceneBuilt(name);

        private static void BuildFarm()
        {
            new GameObject("FarmSceneManager").AddComponent<FarmSceneManager>();
            new GameObject("DayNightSystem").AddComponent<DayNightSystem>();
            var world = new GameObject("FarmWorld");
            world.AddComponent<SeasonalSitchGeneratorReplacer>();
            world.AddComponent<SituationRunner>();
            world.AddComponent<AbductionReturned>();
            BuildLevelCommon();
            Built(SceneManagerName());
        }

        // Title screen (the farmhouse hub): the year sign, the registry, the options menu.
        private static void BuildLobby(string name)
        {
            new GameObject("ChangeYearSign").AddComponent<ChangeYearInteractable>();
            new GameObject("ChangeYearUi").AddComponent<ChangeYearUi>();
            new GameObject("OptionsMenuVideo").AddComponent<OptionsMenuVideo>();
            Built(name);
        }

        private static void BuildTown()
        {
            new GameObject("TownManager").AddComponent<TownManager>();
            new GameObject("Mayor").AddComponent<TallySeasonTurnInInteractable>();
            BuildLevelCommon();
            Built("Town");
        }

        private static string SceneManagerName() => UnityEngine.SceneManagement.SceneManager.GetActiveScene().name;

        // What every level has: player, camera, input, player info, pause menu.
        private static void BuildLevelCommon()
        {
            new GameObject("PlayerInfo").AddComponent<PlayerInfo>();
            new GameObject("InputHelperRewired").AddComponent<InputHelperRewired>();
            var player = PlayerFactory.Build(GameData.I);
            CameraSystemStandIn.Build(player.transform);
            new GameObject("UiScreenPause").AddComponent<UiScreenPause>().gameObject.SetActive(false);
            var reward = new GameObject("UiScreenReward");
            reward.SetActive(false);
            reward.AddComponent<UiScreenReward>();
        }

        private static void ToggleScreen<T>(string what) where T : MonoBehaviour
        {
            var s = Resources.FindObjectsOfTypeAll<T>().FirstOrDefault(x => x.gameObject.scene.IsValid());
            if (s == null) { Say("sem tela de " + what); return; }
            s.gameObject.SetActive(!s.gameObject.activeSelf);
            Say($"tela de {what} {(s.gameObject.activeSelf ? "aberta" : "fechada")}, escala do tempo {Time.timeScale:0.##}");
        }

        private static void RegisterCore()
        {
            Actions["start"] = a => GameStateManager.I.StartGame(true, true, false, null);
            Actions["continue"] = a => GameStateManager.I.ContinueGame();
            Actions["town"] = a =>
            {
                if (FarmSceneManager.I != null) GameStateManager.I.GoToTown();
                else Say("Só se vai à cidade pela fazenda.");
            };
            Actions["farm"] = a =>
            {
                var town = TownManager.I;
                if (town != null) town.ReturnToFarm();
                else Say("Só se volta à fazenda pela cidade.");
            };
            Actions["finalboss"] = a => GameStateManager.I.GoToFarmForFinalBoss();
            Actions["menu"] = a => GameStateManager.GoToMainMenu(true, false);
            Actions["farmhouse"] = a => GameStateManager.GoToFarmHouse(true, false);
            Actions["quitapp"] = a => GameStateManager.QuitApp(true, false);
            Actions["move"] = a =>
            {
                var p = PlayerComp.I;
                if (p == null) { Say("sem jogador"); return; }
                p.MoveBy(new Vector2(ArgFloat(a, 0, 0f), ArgFloat(a, 1, 0f)));
            };
            Actions["pos"] = a =>
            {
                var p = PlayerComp.I;
                Say(p == null ? "sem jogador" : $"pos {p.transform.position.x:0.##} {p.transform.position.y:0.##} cena {GameStateManager.GetCurrentScene()}");
            };
            Actions["time"] = a =>
            {
                var ds = UnityEngine.Object.FindObjectOfType<DayNightSystem>();
                Say(ds == null ? $"dia {GameDate.GetDay()} (sem relógio)" : $"dia {GameDate.GetDay()} fase {ds.GetState()} hora {ds.GetTime():0.#}/{ds.DayLength():0}");
            };
            Actions["night"] = a => DayNightSystem.I.GoToPhase(DayNightSystem.States.Night);
            Actions["day"] = a => FarmSceneManager.I?.DoEndNight();
            Actions["ff"] = a => DayNightUtils.FastForward(ArgFloat(a, 0, 10f));
            Actions["addtime"] = a => DayNightUtils.AddTime(ArgFloat(a, 0, 10f));
            Actions["hurt"] = a => Say(PlayerComp.I != null && PlayerComp.I.TakeDamage(ArgInt(a, 0, 1)) ? $"vida {GameData.I.PlayerHealth.Get()}" : "sem efeito");
            Actions["heal"] = a => { PlayerUtils.AddHealth(ArgInt(a, 0, 1)); Say($"vida {GameData.I.PlayerHealth.Get()}"); };
            Actions["money"] = a => { GameData.I.Money.Add(ArgInt(a, 0, 0)); Say($"dinheiro {GameData.I.Money.Get()}"); };
            Actions["roses"] = a => { GameData.I.Roses.Add(ArgInt(a, 0, 0)); Say($"rosas {GameData.I.Roses.Get()}"); };
            Actions["keys"] = a => { GameData.I.SeedKeys.Add(ArgInt(a, 0, 0)); Say($"chaves {GameData.I.SeedKeys.Get()}"); };
            Actions["save"] = a => { GameDataSaveLoad.SaveToDiskDefault(GameData.I); Say("salvo"); };
            Actions["die"] = a => PlayerComp.I?.Die();
            Actions["win"] = a => GameStateManager.EndRunVictory();
            Actions["mayor"] = a => { var m = TallySeasonTurnInInteractable.I; if (m != null) m.Interact(); else Say("sem prefeita"); };
            Actions["year"] = a =>
            {
                var ui = ChangeYearUi.I;
                if (ui == null) { Say("sem cartório"); return; }
                if (a.Length > 0)
                {
                    ui.Show();
                    var item = ui.Items.FirstOrDefault(i => i.Year == ArgInt(a, 0, 1));
                    if (item != null) ui.ItemOnOnSelEvent(item);
                }
                Say($"ano {ProfileModelController.I.Get().CurrentYearSet.Get() + 1}, placa {UnityEngine.Object.FindObjectOfType<ChangeYearInteractable>()?.Text}");
            };
            // pause / reward: opens or closes the pause menu or a reward screen.
            Actions["pause"] = a => ToggleScreen<UiScreenPause>("pausa");
            Actions["reward"] = a => ToggleScreen<UiScreenReward>("recompensa");
            Actions["lang"] = a => FurySmarterLocalization.FuryLanguageManager.SetLanguage(a.Length > 0 ? a[0] : "en");
            Actions["char"] = a =>
            {
                var def = PlayerDef.Find(a.Length > 0 ? a[0] : "");
                if (def == null) { Say("personagens: " + string.Join(", ", Resources.FindObjectsOfTypeAll<PlayerDef>().Select(d => d.name).ToArray())); return; }
                var swap = PlayerComp.I?.GetComponent<PlayerArtSwapController>();
                if (swap != null) swap.Swap(def, ArgInt(a, 1, 0));
                else { var p = ProfileModelController.I.Get(); p.Character = def.name; p.Skin = ArgInt(a, 1, 0); }
                Say("personagem " + def.name);
            };
            Actions["video"] = a =>
            {
                var menu = UnityEngine.Object.FindObjectOfType<OptionsMenuVideo>();
                if (menu == null) { Say("sem menu de vídeo"); return; }
                string what = a.Length > 0 ? a[0] : "";
                if (what == "submit") { menu.SubmitPressed(); return; }
                var sel = what == "window" ? menu.WindowTypeDropDown : menu.ResolutionDropDown;
                menu.ResolutionDropDown.Select(sel == menu.ResolutionDropDown);
                menu.WindowTypeDropDown.Select(sel == menu.WindowTypeDropDown);
                sel.SetIdx(ArgInt(a, 1, 0));
                Say($"{what} {sel.GetIdx()}: {string.Join(", ", sel.Options.ToArray())}");
            };
            // look <name>: what the screen shows of the scene objects whose name contains the text.
            Actions["look"] = a =>
            {
                var found = Resources.FindObjectsOfTypeAll<GameObject>().Where(g => g != null && g.scene.IsValid()
                    && g.name.IndexOf(a.Length > 0 ? a[0] : "?", StringComparison.OrdinalIgnoreCase) >= 0).OrderBy(g => !g.activeInHierarchy).Take(12).ToList();
                if (found.Count == 0) Say("nada com esse nome");
                foreach (var g in found)
                {
                    var p = g.transform.position;
                    var sr = g.GetComponent<SpriteRenderer>();
                    var tm = g.GetComponent<TextMesh>();
                    var ps = g.GetComponent<ParticleSystem>();
                    Say($"{g.name} em {p.x:0.##},{p.y:0.##},{p.z:0.##}{(g.activeInHierarchy ? "" : " (oculto)")}" +
                        (sr != null ? $" sprite {(sr.sprite != null ? sr.sprite.name : "-")} alfa {sr.color.a:0.##}{(sr.enabled ? "" : " (desligado)")}" : "") +
                        (tm != null ? $" texto \"{tm.text}\"" : "") + (ps != null ? (ps.isEmitting ? " emitindo" : " parado") + $" {ps.particleCount}" : ""));
                }
            };
            Actions["screen"] = a => Say($"tela {Screen.width}x{Screen.height} {Screen.fullScreenMode} segundo plano {Application.runInBackground}");
            Actions["state"] = a =>
            {
                var d = GameData.I;
                Say($"cena {GameStateManager.GetCurrentScene()} estado {GameStateManager.GetState()} emRun {GameStateManager.IsInRun()} " +
                    $"dia {d.Day.Get()} dinheiro {d.Money.Get()} vida {d.PlayerHealth.Get()}/{d.PlayerMaxHealth.Get()}");
            };
        }
    }
}
