// Game stand-in plumbing: boot, console action lines and the hooks the four parts share.
using System;
using System.Collections.Generic;
using Atomicrops.Game.Data;
using Atomicrops.Game.GameState;
using UnityEngine;

namespace GameStub
{
    public static partial class Stand
    {
        public static readonly Dictionary<string, Action<string[]>> Actions = new Dictionary<string, Action<string[]>>(StringComparer.OrdinalIgnoreCase);

        public static event Action<string> SceneBuilt;
        public static event Action<GameData> NewGame;
        public static event Action<GameData, GameDataModel> Saving;
        public static event Action<GameDataModel, GameData> Loading;

        static partial void RegisterFarm();
        static partial void RegisterCombat();
        static partial void RegisterWorld();

        private static bool _booted;

        public static void Boot()
        {
            if (_booted) return;
            _booted = true;
            RegisterScenes();
            RegisterCore();
            RegisterFarm();
            RegisterCombat();
            RegisterWorld();
            CreateCatalogue();
            var cfg = ConfigGame.I;
            var data = GameData.I;
            var tm = TimeManager.I;
            var gsm = GameStateManager.I;
            var steam = new GameObject("SteamManager");
            UnityEngine.Object.DontDestroyOnLoad(steam);
            steam.AddComponent<SteamManager>();
            gsm.GoToMainMenuFromBoot();
        }

        public static bool Act(string line)
        {
            var parts = (line ?? "").Trim().Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0 || !Actions.TryGetValue(parts[0], out var handler)) return false;
            var args = new string[parts.Length - 1];
            Array.Copy(parts, 1, args, 0, args.Length);
            try { handler(args); }
            catch (Exception e) { Say("erro: " + e.Message); }
            return true;
        }

        public static void Say(string text) => Console.WriteLine("[Jogo] " + text);

        internal static void RaiseSceneBuilt(string name) => SceneBuilt?.Invoke(name);
        internal static void RaiseNewGame(GameData d) => NewGame?.Invoke(d);
        internal static void RaiseSaving(GameData d, GameDataModel m) => Saving?.Invoke(d, m);
        internal static void RaiseLoading(GameDataModel m, GameData d) => Loading?.Invoke(m, d);

        // Helpers for action lines.
        public static int ArgInt(string[] a, int i, int def) => a.Length > i && int.TryParse(a[i], out int v) ? v : def;
        public static float ArgFloat(string[] a, int i, float def) =>
            a.Length > i && float.TryParse(a[i], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float v) ? v : def;
    }

    // The game's Steam manager: starts the client API, runs its callbacks every frame, shuts it down on quit.
    public partial class SteamManager : MonoBehaviour
    {
        public static bool Initialized { get; private set; }

        private void Awake()
        {
            Initialized = Steamworks.SteamAPI.Init();
            if (!Initialized) Stand.Say("Steam não iniciou.");
        }

        private void Update()
        {
            if (Initialized) Steamworks.SteamAPI.RunCallbacks();
        }

        // Steam stays up until every object's quit and destroy have run, so it shuts down as the process exits.
        private void OnApplicationQuit()
        {
            if (!Initialized) return;
            AppDomain.CurrentDomain.ProcessExit += (s, e) =>
            {
                Initialized = false;
                Steamworks.SteamAPI.Shutdown();
            };
        }
    }
}
