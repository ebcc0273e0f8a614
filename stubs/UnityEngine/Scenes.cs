// Part of the Unity engine stand-in: scenes (SceneManager, Scene, AsyncOperation) built by StandIn.Scenes.Register.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single = 0, Additive = 1 }

    internal sealed class SceneData
    {
        public string Name;
        public int BuildIndex;
        public bool Loaded;
    }

    public partial struct Scene
    {
        internal readonly SceneData _d;

        internal Scene(SceneData d) => _d = d;

        public string name => _d?.Name;
        public int buildIndex => _d?.BuildIndex ?? -1;
        public bool isLoaded => _d != null && _d.Loaded;
        public string path => _d == null ? "" : "Assets/Scenes/" + _d.Name + ".unity";
        public int rootCount => GetRootGameObjects().Length;
        public bool IsValid() => _d != null;

        public GameObject[] GetRootGameObjects()
        {
            var d = _d;
            return Object.All.OfType<GameObject>().Where(g => !g._destroyed && g.transform._parent == null && g._scene == d).ToArray();
        }

        public static bool operator ==(Scene a, Scene b) => a._d == b._d;
        public static bool operator !=(Scene a, Scene b) => a._d != b._d;
        public override bool Equals(object other) => other is Scene s && s._d == _d;
        public override int GetHashCode() => _d?.GetHashCode() ?? 0;
    }

    // Loads happen at the start of the next frame; Single mode only (Additive loads replace too).
    public static partial class SceneManager
    {
        internal static SceneData Active = new SceneData { Name = "", BuildIndex = -1, Loaded = true };
        internal static readonly SceneData DontDestroy = new SceneData { Name = "DontDestroyOnLoad", BuildIndex = -1, Loaded = true };
        private static readonly List<KeyValuePair<int, AsyncOperation>> Pending = new List<KeyValuePair<int, AsyncOperation>>();

        public static event Action<Scene, LoadSceneMode> sceneLoaded;

        /// <summary>
        /// This is always 1 because only one scene is kept, while Unity counts every loaded scene.
        /// </summary>
        public static int sceneCount => 1;
        public static int sceneCountInBuildSettings => StandIn.Scenes.List.Count;
        public static Scene GetActiveScene() => new Scene(Active);
        /// <summary>
        /// The index is ignored and the active scene is returned, while Unity rejects an index
        /// outside 0 to sceneCount - 1.
        /// </summary>
        public static Scene GetSceneAt(int index) => new Scene(Active);
        public static Scene GetSceneByName(string name) => Active.Name == name ? new Scene(Active) : default;

        public static void LoadScene(string sceneName, LoadSceneMode mode = LoadSceneMode.Single) => Queue(IndexOf(sceneName), null);
        public static void LoadScene(int sceneBuildIndex, LoadSceneMode mode = LoadSceneMode.Single) => Queue(sceneBuildIndex, null);
        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode = LoadSceneMode.Single) => Queue(IndexOf(sceneName), new AsyncOperation());
        public static AsyncOperation LoadSceneAsync(int sceneBuildIndex, LoadSceneMode mode = LoadSceneMode.Single) => Queue(sceneBuildIndex, new AsyncOperation());

        private static int IndexOf(string name) => StandIn.Scenes.List.FindIndex(s => s.Key == name);

        private static AsyncOperation Queue(int index, AsyncOperation op)
        {
            if (index < 0 || index >= StandIn.Scenes.List.Count)
            {
                Debug.LogError("Scene with build index " + index + " couldn't be loaded because it has not been added to the build settings");
                return null;
            }
            Pending.Add(new KeyValuePair<int, AsyncOperation>(index, op));
            return op;
        }

        internal static void LoadPending()
        {
            while (Pending.Count > 0)
            {
                var op = Pending[0].Value;
                if (op != null && !op.allowSceneActivation)
                {
                    op.progress = 0.9f;
                    return;
                }
                int index = Pending[0].Key;
                Pending.RemoveAt(0);
                Load(index);
                op?.Finish();
            }
        }

        // Every object outside DontDestroyOnLoad goes; the new scene becomes active and its builder runs.
        private static void Load(int index)
        {
            foreach (var g in Object.All.OfType<GameObject>().Where(g => g.transform._parent == null && g._scene != DontDestroy && g._scene != null).ToArray()) g.Kill();
            Active.Loaded = false;
            var info = StandIn.Scenes.List[index];
            Active = new SceneData { Name = info.Key, BuildIndex = index, Loaded = true };
            Time._levelLoadTime = Time.time;
            try
            {
                info.Value?.Invoke();
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
            sceneLoaded?.Invoke(new Scene(Active), LoadSceneMode.Single);
        }
    }
}

namespace UnityEngine
{
    public partial class AsyncOperation : YieldInstruction
    {
        public bool isDone { get; private set; }
        public float progress { get; internal set; }
        public bool allowSceneActivation { get; set; } = true;
        public int priority { get; set; }
        public event Action<AsyncOperation> completed;

        internal void Finish()
        {
            isDone = true;
            progress = 1f;
            completed?.Invoke(this);
        }
    }
}

namespace UnityEngine.StandIn
{
    public static partial class Scenes
    {
        internal static readonly List<KeyValuePair<string, Action>> List = new List<KeyValuePair<string, Action>>();

        // buildIndex = registration order.
        public static void Register(string name, Action build) => List.Add(new KeyValuePair<string, Action>(name, build));

        // The object leaves every scene, as a prefab asset is: kept across loads, its scene not valid.
        public static void MakeAsset(GameObject go) => go.transform.root.gameObject._scene = null;
    }
}
