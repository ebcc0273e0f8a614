// Part of the Unity engine stand-in: the frame loop (StandIn.Frames), Time, Debug, Application, Screen, PlayerPrefs.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using UnityEngine.SceneManagement;

namespace UnityEngine.StandIn
{
    public static partial class Frames
    {
        private static float _fixedDebt;
        private static bool _quitting;

        // One frame, in Unity's order; see notes/plumbing.md.
        public static void Step()
        {
            Time.BeginFrame();
            Keys.BeginFrame();
            SceneManager.LoadPending();
            foreach (var mb in MonoBehaviour.Live.ToArray())
            {
                if (mb._destroyed || mb._started || !mb._awoken || !mb.isActiveAndEnabled) continue;
                mb._started = true;
                if (mb.Send("Start") is IEnumerator routine) mb.StartCoroutine(routine);
            }
            _fixedDebt += Time.deltaTime;
            for (int i = 0; _fixedDebt >= Time.fixedDeltaTime && Time.fixedDeltaTime > 0f; i++)
            {
                _fixedDebt = i < 4 ? _fixedDebt - Time.fixedDeltaTime : 0f;
                Time._inFixed = true;
                Send("FixedUpdate");
                Time._inFixed = false;
            }
            Send("Update");
            Coroutine.RunAll();
            Send("LateUpdate");
            Gui.BeginFrame();
            Send("OnGUI");
            Gui.EndFrame();
            Object.FlushDestroyed();
            Keys.EndFrame();
            if (Application._quitRequested)
            {
                Quit();
                Environment.Exit(0);
            }
        }

        private static void Send(string message)
        {
            foreach (var mb in MonoBehaviour.Live.ToArray())
            {
                if (!mb._destroyed && mb._started && mb.isActiveAndEnabled && MonoBehaviour.Message(mb.GetType(), message) != null)
                {
                    if (message == "OnGUI") Gui.BeginCall();
                    mb.Send(message);
                }
            }
        }

        public static void Quit()
        {
            if (_quitting) return;
            _quitting = true;
            foreach (var mb in MonoBehaviour.Live.ToArray())
            {
                if (!mb._destroyed) mb.Send("OnApplicationQuit");
            }
            foreach (var go in Object.All.OfType<GameObject>().Where(g => g.transform._parent == null).ToArray()) go.Kill();
            foreach (var o in Object.All.ToArray()) o.Kill();
            Object.FlushDestroyed();
        }
    }
}

namespace UnityEngine
{
    public static partial class Time
    {
        private static readonly Stopwatch Clock = Stopwatch.StartNew();
        private static float _deltaTime;
        internal static bool _inFixed;

        public static float realtimeSinceStartup => (float)Clock.Elapsed.TotalSeconds;
        public static float unscaledTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static float time { get; private set; }
        public static float deltaTime => _inFixed ? fixedDeltaTime : _deltaTime;
        public static float timeScale { get; set; } = 1f;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float maximumDeltaTime { get; set; } = 1f / 3f;
        public static int frameCount { get; private set; }
        public static float timeSinceLevelLoad => time - _levelLoadTime;
        internal static float _levelLoadTime;

        // unscaledTime follows the real clock at each frame start; deltaTime is capped and scaled.
        internal static void BeginFrame()
        {
            float now = realtimeSinceStartup;
            unscaledDeltaTime = frameCount == 0 ? 0.02f : now - unscaledTime;
            unscaledTime = now;
            _deltaTime = Mathf.Min(unscaledDeltaTime, maximumDeltaTime) * timeScale;
            time += _deltaTime;
            frameCount++;
        }
    }

    public static partial class Debug
    {
        /// <summary>
        /// This is always false, while Unity gives true in the editor and in development builds.
        /// </summary>
        public static bool isDebugBuild => false;

        public static void Log(object message) => Write("Info   ", message);
        public static void Log(object message, Object context) => Write("Info   ", message);
        public static void LogFormat(string format, params object[] args) => Write("Info   ", string.Format(format, args));
        public static void LogWarning(object message) => Write("Warning", message);
        public static void LogWarning(object message, Object context) => Write("Warning", message);
        public static void LogError(object message) => Write("Error  ", message);
        public static void LogError(object message, Object context) => Write("Error  ", message);
        public static void LogException(Exception exception) => Write("Error  ", exception);
        public static void LogException(Exception exception, Object context) => Write("Error  ", exception);

        // Same shape as BepInEx's console lines for Unity's log.
        private static void Write(string level, object message) => Console.WriteLine("[" + level + ": Unity Log] " + message);
    }

    public static partial class Application
    {
        internal static bool _quitRequested;

        public static bool runInBackground { get; set; }
        public static bool isPlaying => true;
        public static bool isEditor => false;
        /// <summary>
        /// This is always true because focus changes never reach the stub, unlike Unity.
        /// </summary>
        public static bool isFocused => true;
        public static int targetFrameRate { get; set; } = -1;
        public static string version { get; set; } = "1.0";
        public static string productName { get; set; } = "Game";
        public static string companyName { get; set; } = "";
        public static string dataPath => Path.Combine(Environment.CurrentDirectory, "Game_Data");
        public static string streamingAssetsPath => Path.Combine(dataPath, "StreamingAssets");

        /// <summary>
        /// This is always the save folder under the current directory, created on each read, while
        /// Unity's path is per user and built from the company and product names.
        /// </summary>
        public static string persistentDataPath
        {
            get
            {
                var path = Path.Combine(Environment.CurrentDirectory, "save");
                Directory.CreateDirectory(path);
                return path;
            }
        }

        // At the end of the current frame: Frames.Quit, then the process exits.
        public static void Quit() => _quitRequested = true;
    }

    public enum FullScreenMode { ExclusiveFullScreen = 0, FullScreenWindow = 1, MaximizedWindow = 2, Windowed = 3 }

    public partial struct Resolution
    {
        public int width { get; set; }
        public int height { get; set; }
        public int refreshRate { get; set; }

        public override string ToString() => width + " x " + height + " @ " + refreshRate + "Hz";
    }

    // A 1920x1080 monitor; SetResolution stores what it is given.
    public static partial class Screen
    {
        public static int width { get; private set; } = 1920;
        public static int height { get; private set; } = 1080;
        public static float dpi => 96f;
        public static FullScreenMode fullScreenMode { get; set; } = FullScreenMode.FullScreenWindow;

        public static bool fullScreen
        {
            get => fullScreenMode != FullScreenMode.Windowed;
            set => fullScreenMode = value ? FullScreenMode.FullScreenWindow : FullScreenMode.Windowed;
        }

        public static Resolution currentResolution => new Resolution { width = 1920, height = 1080, refreshRate = 60 };

        public static Resolution[] resolutions => new[]
        {
            new Resolution { width = 1280, height = 720, refreshRate = 60 },
            new Resolution { width = 1600, height = 900, refreshRate = 60 },
            new Resolution { width = 1920, height = 1080, refreshRate = 60 }
        };

        public static void SetResolution(int width, int height, FullScreenMode fullscreenMode) => SetResolution(width, height, fullscreenMode, 0);

        /// <summary>
        /// preferredRefreshRate is ignored, and only the width, height and mode are stored.
        /// </summary>
        public static void SetResolution(int width, int height, FullScreenMode fullscreenMode, int preferredRefreshRate)
        {
            Screen.width = width;
            Screen.height = height;
            fullScreenMode = fullscreenMode;
        }

        public static void SetResolution(int width, int height, bool fullscreen) =>
            SetResolution(width, height, fullscreen ? FullScreenMode.FullScreenWindow : FullScreenMode.Windowed, 0);
    }

    // Kept in memory; Save writes PlayerPrefs.json in the current directory, read back at first use.
    public static partial class PlayerPrefs
    {
        private static Dictionary<string, object> _values;
        private static string File => Path.Combine(Environment.CurrentDirectory, "PlayerPrefs.json");

        private static Dictionary<string, object> Values
        {
            get
            {
                if (_values != null) return _values;
                _values = new Dictionary<string, object>();
                if (System.IO.File.Exists(File))
                {
                    foreach (var kv in JsonConvert.DeserializeObject<Dictionary<string, object>>(System.IO.File.ReadAllText(File)))
                    {
                        _values[kv.Key] = kv.Value is long l ? (int)l : kv.Value is double d ? (float)d : kv.Value;
                    }
                }
                return _values;
            }
        }

        public static void SetInt(string key, int value) => Values[key] = value;
        public static void SetFloat(string key, float value) => Values[key] = value;
        public static void SetString(string key, string value) => Values[key] = value;
        public static int GetInt(string key, int defaultValue = 0) => Values.TryGetValue(key, out var v) && v is int i ? i : defaultValue;
        public static float GetFloat(string key, float defaultValue = 0f) => Values.TryGetValue(key, out var v) && v is float f ? f : defaultValue;
        public static string GetString(string key, string defaultValue = "") => Values.TryGetValue(key, out var v) && v is string s ? s : defaultValue;
        public static bool HasKey(string key) => Values.ContainsKey(key);
        public static void DeleteKey(string key) => Values.Remove(key);
        public static void DeleteAll() => Values.Clear();
        /// <summary>
        /// The values are written only here, while Unity also saves PlayerPrefs by itself when the
        /// application quits.
        /// </summary>
        public static void Save() => System.IO.File.WriteAllText(File, JsonConvert.SerializeObject(Values, Formatting.Indented));
    }
}
