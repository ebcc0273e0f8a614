// Part of the Unity engine stand-in: Object (identity, fake null, Destroy, Instantiate, finds), ScriptableObject, Resources, attributes.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }

    public partial class Object
    {
        // Every live object, in creation order; destroyed ones are dropped at the end of the frame.
        internal static readonly List<Object> All = new List<Object>();
        internal static readonly List<Object> Doomed = new List<Object>();
        internal static readonly List<KeyValuePair<float, Object>> Timed = new List<KeyValuePair<float, Object>>();
        private static int _nextId;
        private int _id;
        internal string _name = "";
        internal bool _destroyed;

        public Object()
        {
            Register();
        }

        private void Register()
        {
            _id = ++_nextId;
            _destroyed = false;
            All.Add(this);
        }

        public string name
        {
            get => this is Component c && (object)c._go != null ? c._go._name : _name;
            set
            {
                if (this is Component c && (object)c._go != null) c._go._name = value ?? "";
                else _name = value ?? "";
            }
        }

        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() => _id;
        public override int GetHashCode() => _id;
        public override bool Equals(object other) => other is Object o ? this == o : other == null && _destroyed;
        public override string ToString() => name + " (" + GetType().FullName + ")";

        public static bool operator ==(Object x, Object y)
        {
            bool xn = (object)x == null || x._destroyed, yn = (object)y == null || y._destroyed;
            return xn || yn ? xn && yn : ReferenceEquals(x, y);
        }

        public static bool operator !=(Object x, Object y) => !(x == y);
        public static implicit operator bool(Object exists) => exists != null;

        // Destroy waits for the end of the frame (or t seconds of scaled time), like Unity.
        public static void Destroy(Object obj) => Destroy(obj, 0f);

        public static void Destroy(Object obj, float t)
        {
            if (obj == null) return;
            if (t > 0f) Timed.Add(new KeyValuePair<float, Object>(Time.time + t, obj));
            else if (!Doomed.Contains(obj)) Doomed.Add(obj);
        }

        public static void DestroyImmediate(Object obj) => obj?.Kill();
        /// <summary>
        /// allowDestroyingAssets is ignored and the object is always killed at once; Unity refuses
        /// to destroy an asset unless the flag is true and logs an error.
        /// </summary>
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets) => obj?.Kill();

        internal virtual void Kill() => _destroyed = true;

        internal static void FlushDestroyed()
        {
            for (int i = Timed.Count - 1; i >= 0; i--)
            {
                if (Timed[i].Key <= Time.time)
                {
                    Destroy(Timed[i].Value);
                    Timed.RemoveAt(i);
                }
            }
            while (Doomed.Count > 0)
            {
                var batch = Doomed.ToArray();
                Doomed.Clear();
                foreach (var o in batch) o.Kill();
            }
            All.RemoveAll(o => o._destroyed);
            MonoBehaviour.Live.RemoveAll(o => o._destroyed);
        }

        public static void DontDestroyOnLoad(Object target)
        {
            var go = target as GameObject ?? (target as Component)?.gameObject;
            // A GameObject or component anywhere in a hierarchy moves its whole root to the
            // DontDestroy scene here; Unity honours this only for root GameObjects and components
            // on them, and logs a warning otherwise.
            if (go != null) go.transform.root.gameObject._scene = SceneManager.DontDestroy;
        }

        // Scene objects: GameObjects and components whose GameObject is active in the hierarchy.
        private static bool InScene(Object o) => !o._destroyed &&
            (o is GameObject g ? g.activeInHierarchy : o is Component c && (object)c._go != null && c._go.activeInHierarchy);

        public static T FindObjectOfType<T>() where T : Object => All.FirstOrDefault(o => o is T && InScene(o)) as T;
        public static Object FindObjectOfType(Type type) => All.FirstOrDefault(o => type.IsInstanceOfType(o) && InScene(o));
        public static T[] FindObjectsOfType<T>() where T : Object => All.Where(o => o is T && InScene(o)).Cast<T>().ToArray();
        public static Object[] FindObjectsOfType(Type type) => All.Where(o => type.IsInstanceOfType(o) && InScene(o)).ToArray();

        public static T Instantiate<T>(T original) where T : Object => (T)Clone(original, null, true, null, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Clone(original, parent, false, null, null);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)Clone(original, parent, worldPositionStays, null, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Clone(original, null, true, position, rotation);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => (T)Clone(original, parent, true, position, rotation);

        private static Object Clone(Object original, Transform parent, bool worldStays, Vector3? pos, Quaternion? rot)
        {
            if (original == null) throw new ArgumentException("The Object you want to instantiate is null.");
            var src = original as GameObject ?? (original as Component)?.gameObject;
            if (src == null)
            {
                var copy = (Object)original.MemberwiseClone();
                copy.Register();
                copy._name = original._name + "(Clone)";
                if (original.GetType().Assembly != typeof(Object).Assembly) CopyFields(original, copy, new Dictionary<Object, Object>(), true);
                return copy;
            }
            var map = new Dictionary<Object, Object>();
            var go = CopyTree(src, map);
            foreach (var kv in map.ToArray())
            {
                if (kv.Key is Component c && !(c is Transform)) CopyFields(c, kv.Value, map, true);
                else if (kv.Key is RectTransform) CopyFields(kv.Key, kv.Value, map, true);
            }
            go._name = src._name + "(Clone)";
            var t = go.transform;
            var st = src.transform;
            if (pos.HasValue)
            {
                t.Attach(parent);
                t.position = pos.Value;
                t.rotation = rot.Value;
            }
            else if (parent != null && !worldStays)
            {
                t.Attach(parent);
            }
            else
            {
                Vector3 p = st.position, s = st.lossyScale;
                Quaternion r = st.rotation;
                t.Attach(parent);
                t.position = p;
                t.rotation = r;
                if (parent == null) t.localScale = s;
            }
            // An asset root (a prefab) is kept inactive only so that it never runs; its clones come out active, as in Unity.
            go._activeSelf = src._activeSelf || st._parent == null && src._scene == null;
            go.Refresh();
            return map[original];
        }

        // Builds the clone hierarchy, inactive (no messages yet); components are created but not filled.
        private static GameObject CopyTree(GameObject src, Dictionary<Object, Object> map)
        {
            var go = new GameObject(src._name, src.transform is RectTransform ? new[] { typeof(RectTransform) } : Type.EmptyTypes);
            go._activeSelf = false;
            go._wasActive = false;
            go.tag = src.tag;
            go.layer = src.layer;
            map[src] = go;
            Transform st = src.transform, t = go.transform;
            map[st] = t;
            t._localPosition = st._localPosition;
            t._localRotation = st._localRotation;
            t._localScale = st._localScale;
            foreach (var c in src._components)
            {
                if (c is Transform) continue;
                var n = (Component)Activator.CreateInstance(c.GetType(), true);
                n._go = go;
                go._components.Add(n);
                map[c] = n;
            }
            foreach (var ch in st._children)
            {
                var cg = CopyTree(ch._go, map);
                cg._activeSelf = ch._go._activeSelf;
                cg.transform.Attach(t);
            }
            return go;
        }

        private static readonly HashSet<Type> EngineBases = new HashSet<Type>
            { typeof(Object), typeof(Component), typeof(Behaviour), typeof(MonoBehaviour), typeof(Transform), typeof(ScriptableObject) };
        private static readonly object Skip = new object();

        // Copies the serialized fields (public or [SerializeField]; all fields of the stand-in's own types)
        // as Unity's serializer would: Object references into the cloned tree are remapped, lists and
        // [Serializable] classes are copied by value, anything else keeps the new object's default.
        private static void CopyFields(object src, object dst, Dictionary<Object, Object> map, bool top)
        {
            for (var t = src.GetType(); t != null && !(top && EngineBases.Contains(t)) && t != typeof(object); t = t.BaseType)
            {
                bool engine = t.Assembly == typeof(Object).Assembly;
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (!engine && (f.IsNotSerialized || f.IsInitOnly || !(f.IsPublic || f.IsDefined(typeof(SerializeField), false)))) continue;
                    var v = CopyValue(f.GetValue(src), map, 0);
                    if (v != Skip) f.SetValue(dst, v);
                }
            }
            if (src is Behaviour b) ((Behaviour)dst)._enabled = b._enabled;
        }

        private static object CopyValue(object v, Dictionary<Object, Object> map, int depth)
        {
            if (v == null) return null;
            if (v is Object o) return map.TryGetValue(o, out var m) ? m : o;
            var t = v.GetType();
            if (t.IsValueType || v is string) return v;
            if (depth > 7 || v is Delegate) return Skip;
            if (v is Array a)
            {
                var r = Array.CreateInstance(t.GetElementType(), a.Length);
                for (int i = 0; i < a.Length; i++)
                {
                    var e = CopyValue(a.GetValue(i), map, depth + 1);
                    if (e != Skip) r.SetValue(e, i);
                }
                return r;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                var r = (IList)Activator.CreateInstance(t);
                foreach (var item in (IList)v)
                {
                    var e = CopyValue(item, map, depth + 1);
                    r.Add(e == Skip ? null : e);
                }
                return r;
            }
            if (!t.IsSerializable || (t.Namespace ?? "").StartsWith("System")) return Skip;
            var copy = Activator.CreateInstance(t, true);
            CopyFields(v, copy, map, false);
            return copy;
        }
    }

    public partial class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        /// <summary>
        /// Only the constructor runs here: Awake and OnEnable are not sent, unlike Unity's
        /// CreateInstance.
        /// </summary>
        public static ScriptableObject CreateInstance(Type type) => (ScriptableObject)Activator.CreateInstance(type, true);
    }

    public static partial class Resources
    {
        private static readonly Dictionary<string, Object> Builtin = new Dictionary<string, Object>();

        // Every live object of the type: inactive objects and ScriptableObjects included.
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.All.Where(o => o is T && !o._destroyed).Cast<T>().ToArray();
        public static Object[] FindObjectsOfTypeAll(Type type) => Object.All.Where(o => type.IsInstanceOfType(o) && !o._destroyed).ToArray();

        // One shared instance per path, named after the file (e.g. "Arial.ttf" -> Font "Arial").
        public static T GetBuiltinResource<T>(string path) where T : Object
        {
            // Any path gives a new, empty object of T, kept once per path; Unity returns the real
            // built-in asset and logs an error, returning null, for a path it doesn't know.
            if (!Builtin.TryGetValue(path, out var o) || o == null)
            {
                o = (Object)Activator.CreateInstance(typeof(T), true);
                o.name = System.IO.Path.GetFileNameWithoutExtension(path);
                Builtin[path] = o;
            }
            return (T)o;
        }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed partial class SerializeField : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
    public sealed partial class HideInInspector : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed partial class RequireComponent : Attribute
    {
        public Type m_Type0, m_Type1, m_Type2;

        public RequireComponent(Type requiredComponent) => m_Type0 = requiredComponent;
        public RequireComponent(Type requiredComponent, Type requiredComponent2) : this(requiredComponent) => m_Type1 = requiredComponent2;
        public RequireComponent(Type requiredComponent, Type requiredComponent2, Type requiredComponent3) : this(requiredComponent, requiredComponent2) => m_Type2 = requiredComponent3;
    }
}
