// Part of the Unity engine stand-in: GameObject, Component, Behaviour (active flags, components, life-cycle hooks).
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public sealed partial class GameObject : Object
    {
        internal readonly List<Component> _components = new List<Component>();
        // _wasActive is the activeInHierarchy state that the components were last told about.
        internal bool _activeSelf = true, _wasActive = true;
        internal SceneData _scene;
        internal Transform _transform;

        public GameObject() : this("New Game Object")
        {
        }

        public GameObject(string name) : this(name, Type.EmptyTypes)
        {
        }

        public GameObject(string name, params Type[] components)
        {
            _name = name ?? "";
            _scene = SceneManager.Active;
            _transform = components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform();
            _transform._go = this;
            _components.Add(_transform);
            foreach (var t in components)
            {
                if (!typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
            }
        }

        public Transform transform => _transform;
        public GameObject gameObject => this;
        public string tag { get; set; } = "Untagged";
        public int layer { get; set; }
        public bool activeSelf => _activeSelf;
        public bool activeInHierarchy => !_destroyed && _activeSelf && (_transform._parent == null || _transform._parent._go.activeInHierarchy);
        public Scene scene => new Scene(_transform.root._go._scene);

        public bool CompareTag(string tag) => this.tag == tag;

        public void SetActive(bool value)
        {
            if (_activeSelf == value) return;
            _activeSelf = value;
            Refresh();
        }

        // Tells the components of this subtree whose activeInHierarchy changed (Awake/OnEnable or OnDisable).
        internal void Refresh()
        {
            bool now = activeInHierarchy;
            if (now == _wasActive) return;
            _wasActive = now;
            foreach (var c in _components.ToArray())
            {
                if (_wasActive != now) return;
                if (c._destroyed) continue;
                if (now) c.OnActivate();
                else c.OnDeactivate();
            }
            foreach (var ch in _transform._children.ToArray()) ch._go.Refresh();
        }

        internal override void Kill()
        {
            if (_destroyed) return;
            var all = Walk(true).ToList();
            foreach (var g in all)
            {
                if (!g._wasActive) continue;
                g._wasActive = false;
                foreach (var c in g._components.ToArray()) c.OnDeactivate();
            }
            foreach (var g in all)
            {
                foreach (var c in g._components.ToArray()) c.Die();
                g._destroyed = true;
            }
            _transform._parent?._children.Remove(_transform);
        }

        // This object and its descendants, depth first; inactive subtrees skipped unless includeInactive.
        internal IEnumerable<GameObject> Walk(bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) yield break;
            yield return this;
            foreach (var ch in _transform._children.ToArray())
            {
                foreach (var g in ch._go.Walk(includeInactive)) yield return g;
            }
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            if (componentType == typeof(RectTransform))
            {
                if (!(_transform is RectTransform)) _transform.SwapTo(new RectTransform());
                return _transform;
            }
            if (typeof(Transform).IsAssignableFrom(componentType)) return null;
            foreach (RequireComponent r in componentType.GetCustomAttributes(typeof(RequireComponent), true))
            {
                foreach (var need in new[] { r.m_Type0, r.m_Type1, r.m_Type2 })
                {
                    if (need != null && GetComponent(need) == null) AddComponent(need);
                }
            }
            var c = (Component)Activator.CreateInstance(componentType, true);
            c._go = this;
            _components.Add(c);
            if (_wasActive) c.OnActivate();
            return c;
        }

        public T GetComponent<T>() => _components.OfType<T>().FirstOrDefault();
        public Component GetComponent(Type type) => _components.FirstOrDefault(type.IsInstanceOfType);
        public T[] GetComponents<T>() => _components.OfType<T>().ToArray();
        public Component[] GetComponents(Type type) => _components.Where(type.IsInstanceOfType).ToArray();

        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null;
        }

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => Walk(includeInactive).SelectMany(g => g._components).OfType<T>().FirstOrDefault();
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => Walk(includeInactive).SelectMany(g => g._components).OfType<T>().ToArray();
        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive) => GetComponentsInParent<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInParent<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            for (var t = _transform; t != null; t = t._parent)
            {
                if (includeInactive || t._go.activeInHierarchy) list.AddRange(t._go._components.OfType<T>());
            }
            return list.ToArray();
        }

        // Name or "/"-separated path, active objects only.
        public static GameObject Find(string name)
        {
            var parts = name.Trim('/').Split('/');
            foreach (var g in All.OfType<GameObject>())
            {
                if (!g.activeInHierarchy || g._name != parts[0] || (name.Contains("/") && g._transform._parent != null)) continue;
                var t = parts.Length == 1 ? g._transform : g._transform.Find(string.Join("/", parts.Skip(1)));
                if (t != null && t._go.activeInHierarchy) return t._go;
            }
            return null;
        }

        public static GameObject FindWithTag(string tag) => FindGameObjectsWithTag(tag).FirstOrDefault();
        public static GameObject FindGameObjectWithTag(string tag) => FindWithTag(tag);
        /// <summary>
        /// A tag that is not defined gives an empty array here, unlike Unity, which throws a
        /// UnityException.
        /// </summary>
        public static GameObject[] FindGameObjectsWithTag(string tag) => All.OfType<GameObject>().Where(g => g.activeInHierarchy && g.tag == tag).ToArray();
    }

    public partial class Component : Object
    {
        internal GameObject _go;

        public GameObject gameObject => _go;
        public Transform transform => _go?._transform;

        public string tag
        {
            get => _go.tag;
            set => _go.tag = value;
        }

        public bool CompareTag(string tag) => _go.CompareTag(tag);
        public T GetComponent<T>() => _go.GetComponent<T>();
        public Component GetComponent(Type type) => _go.GetComponent(type);
        public T[] GetComponents<T>() => _go.GetComponents<T>();
        public Component[] GetComponents(Type type) => _go.GetComponents(type);
        public bool TryGetComponent<T>(out T component) => _go.TryGetComponent(out component);
        public T GetComponentInChildren<T>() => _go.GetComponentInChildren<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => _go.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => _go.GetComponentsInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => _go.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => _go.GetComponentInParent<T>();
        public T GetComponentInParent<T>(bool includeInactive) => _go.GetComponentInParent<T>(includeInactive);
        public T[] GetComponentsInParent<T>(bool includeInactive = false) => _go.GetComponentsInParent<T>(includeInactive);

        // Hooks: the GameObject became active in the hierarchy / stopped being / is destroyed.
        internal virtual void OnActivate()
        {
        }

        internal virtual void OnDeactivate()
        {
        }

        internal virtual void OnDie()
        {
        }

        internal void Die()
        {
            if (_destroyed) return;
            OnDie();
            _destroyed = true;
        }

        // Destroy(component): OnDisable, OnDestroy, then it leaves its GameObject. A Transform goes only with its
        // GameObject, and a component that another one requires ([RequireComponent]) stays, with an error.
        internal override void Kill()
        {
            if (_destroyed || this is Transform) return;
            foreach (var other in _go?._components.ToArray() ?? new Component[0])
            {
                foreach (RequireComponent r in other.GetType().GetCustomAttributes(typeof(RequireComponent), true))
                {
                    foreach (var need in new[] { r.m_Type0, r.m_Type1, r.m_Type2 })
                    {
                        if (other == this || need == null || !need.IsInstanceOfType(this) || _go._components.Count(need.IsInstanceOfType) > 1) continue;
                        Debug.LogError("Can't remove " + GetType().Name + " because " + other.GetType().Name + " depends on it");
                        return;
                    }
                }
            }
            if (_go != null && _go._wasActive) OnDeactivate();
            Die();
            _go?._components.Remove(this);
        }
    }

    public partial class Behaviour : Component
    {
        internal bool _enabled = true;

        public bool enabled
        {
            get => _enabled;
            set
            {
                if (_enabled == value) return;
                _enabled = value;
                EnabledChanged();
            }
        }

        public bool isActiveAndEnabled => _enabled && _go != null && _go.activeInHierarchy;

        internal virtual void EnabledChanged()
        {
        }
    }
}
