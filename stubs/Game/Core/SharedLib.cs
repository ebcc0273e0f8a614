// Game stand-in: the shared singleton bases (scene scoped, auto-loaded, persistent prefab, ScriptableObject) and helpers.
using UnityEngine;

namespace SharedLib
{
    // Scene singleton: the live instance of T in the loaded scenes, null when there is none.
    public partial class SingletonSceneScope<T> : MonoBehaviour where T : Component
    {
        private static T _i;

        public static T I
        {
            get
            {
                if (_i == null) _i = Object.FindObjectOfType<T>();
                return _i;
            }
        }
    }

    // Like SingletonSceneScope, but made on first use when the scene has none.
    public partial class SingletonSceneScopeAutoLoad<T> : MonoBehaviour where T : Component
    {
        private static T _i;

        public static T I
        {
            get
            {
                if (_i == null) _i = Object.FindObjectOfType<T>();
                if (_i == null) _i = new GameObject(typeof(T).Name).AddComponent<T>();
                return _i;
            }
        }
    }

    // Persistent singleton (made once, kept across scene loads).
    public partial class SinglePrefab<T> : MonoBehaviour where T : Component
    {
        private static T _i;

        public static T I
        {
            get
            {
                if (_i == null) _i = Object.FindObjectOfType<T>();
                if (_i == null)
                {
                    var go = new GameObject(typeof(T).Name);
                    Object.DontDestroyOnLoad(go);
                    _i = go.AddComponent<T>();
                }
                return _i;
            }
        }
    }

    // ScriptableObject singleton: the loaded asset of T, or a new one.
    public partial class SingletonScriptableObject<T> : ScriptableObject where T : ScriptableObject
    {
        private static T _i;

        public static T I
        {
            get
            {
                if (_i == null)
                {
                    var all = Resources.FindObjectsOfTypeAll<T>();
                    _i = all.Length > 0 ? all[0] : CreateInstance<T>();
                }
                return _i;
            }
        }
    }

    public static partial class GameObjectExtensions
    {
        public static T GetOrAddComponent<T>(this GameObject go) where T : Component
        {
            var c = go.GetComponent<T>();
            return c != null ? c : go.AddComponent<T>();
        }
    }
}
