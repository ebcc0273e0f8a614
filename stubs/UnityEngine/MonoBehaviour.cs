// Part of the Unity engine stand-in: MonoBehaviour (life-cycle messages by reflection), coroutines and yield instructions.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public partial class MonoBehaviour : Behaviour
    {
        internal static readonly List<MonoBehaviour> Live = new List<MonoBehaviour>();
        private static readonly Dictionary<KeyValuePair<Type, string>, MethodInfo> Messages = new Dictionary<KeyValuePair<Type, string>, MethodInfo>();
        internal bool _awoken, _started, _enabledSent;

        public MonoBehaviour()
        {
            Live.Add(this);
        }

        public bool useGUILayout { get; set; } = true;

        public static void print(object message) => Debug.Log(message);

        // A parameterless method of that name on the concrete type or its bases below MonoBehaviour, any visibility.
        internal static MethodInfo Message(Type type, string name)
        {
            var key = new KeyValuePair<Type, string>(type, name);
            if (Messages.TryGetValue(key, out var m)) return m;
            for (var t = type; m == null && t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            }
            return Messages[key] = m;
        }

        // Calls the message if the type has it; an exception is logged and the frame goes on, as in Unity.
        internal object Send(string name)
        {
            var m = Message(GetType(), name);
            if (m == null) return null;
            try
            {
                return m.Invoke(this, null);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException ?? e);
            }
            return null;
        }

        internal override void OnActivate()
        {
            if (!_awoken)
            {
                _awoken = true;
                Send("Awake");
            }
            if (_enabled && !_enabledSent && !_destroyed && _go._wasActive)
            {
                _enabledSent = true;
                Send("OnEnable");
            }
        }

        internal override void OnDeactivate()
        {
            Coroutine.StopAll(this, false);
            if (!_enabledSent) return;
            _enabledSent = false;
            Send("OnDisable");
        }

        internal override void EnabledChanged()
        {
            if (_go == null || !_go._wasActive || !_awoken) return;
            if (_enabled != _enabledSent)
            {
                _enabledSent = _enabled;
                Send(_enabled ? "OnEnable" : "OnDisable");
            }
        }

        internal override void OnDie()
        {
            if (_awoken) Send("OnDestroy");
            Coroutine.StopAll(this, null);
        }

        // Runs the routine at once up to its first yield, as Unity does.
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (_go == null || !_go.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the game object '" + name + "' is inactive!");
                return null;
            }
            return Coroutine.Start(this, routine, null);
        }

        public void StopCoroutine(Coroutine routine)
        {
            if (routine != null && routine._owner == this) routine.Stop();
        }

        public void StopCoroutine(IEnumerator routine)
        {
            foreach (var c in Coroutine.Running.Where(c => c._owner == this && c._root == routine).ToArray()) c.Stop();
        }

        public void StopAllCoroutines() => Coroutine.StopAll(this, false);

        /// <summary>
        /// A method name the type doesn't declare is skipped without a word when the timer fires,
        /// because Send returns null; Unity instead logs an error that the method couldn't be
        /// called.
        /// </summary>
        public void Invoke(string methodName, float time) => Coroutine.Start(this, Invoking(methodName, time, -1f), methodName);
        public void InvokeRepeating(string methodName, float time, float repeatRate) => Coroutine.Start(this, Invoking(methodName, time, repeatRate), methodName);
        public void CancelInvoke() => Coroutine.StopAll(this, true);

        public void CancelInvoke(string methodName)
        {
            foreach (var c in Coroutine.Running.Where(c => c._owner == this && c._invoke == methodName).ToArray()) c.Stop();
        }

        public bool IsInvoking(string methodName) => Coroutine.Running.Any(c => c._owner == this && !c._done && c._invoke == methodName);

        private IEnumerator Invoking(string methodName, float time, float repeatRate)
        {
            yield return time > 0f ? new WaitForSeconds(time) : null;
            while (true)
            {
                if (isActiveAndEnabled || repeatRate < 0f) Send(methodName);
                if (repeatRate < 0f) yield break;
                yield return repeatRate > 0f ? new WaitForSeconds(repeatRate) : null;
            }
        }
    }

    public partial class YieldInstruction
    {
    }

    public sealed partial class WaitForSeconds : YieldInstruction
    {
        internal readonly float _seconds;

        public WaitForSeconds(float seconds) => _seconds = seconds;
    }

    public sealed partial class WaitForEndOfFrame : YieldInstruction
    {
    }

    public abstract partial class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;

        public virtual void Reset()
        {
        }
    }

    public partial class WaitForSecondsRealtime : CustomYieldInstruction
    {
        private float _until = -1f;

        public WaitForSecondsRealtime(float time) => waitTime = time;

        public float waitTime { get; set; }

        public override bool keepWaiting
        {
            get
            {
                if (_until < 0f) _until = Time.realtimeSinceStartup + waitTime;
                if (Time.realtimeSinceStartup < _until) return true;
                _until = -1f;
                return false;
            }
        }
    }

    public sealed partial class WaitUntil : CustomYieldInstruction
    {
        private readonly Func<bool> _predicate;

        public WaitUntil(Func<bool> predicate) => _predicate = predicate;

        public override bool keepWaiting => !_predicate();
    }

    // A running routine: a stack of nested enumerators and the condition it waits on.
    public sealed partial class Coroutine : YieldInstruction
    {
        internal static readonly List<Coroutine> Running = new List<Coroutine>();
        internal MonoBehaviour _owner;
        internal IEnumerator _root;
        internal string _invoke;
        internal bool _done;
        private readonly Stack<IEnumerator> _stack = new Stack<IEnumerator>();
        private Func<bool> _wait;

        private Coroutine()
        {
        }

        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine, string invoke)
        {
            var c = new Coroutine { _owner = owner, _root = routine, _invoke = invoke };
            c._stack.Push(routine);
            Running.Add(c);
            c.Tick();
            return c;
        }

        internal void Stop()
        {
            _done = true;
            _stack.Clear();
        }

        // invokes: true = Invoke timers only, false = coroutines only, null = both.
        internal static void StopAll(MonoBehaviour owner, bool? invokes)
        {
            foreach (var c in Running.ToArray())
            {
                if (c._owner == owner && (invokes == null || invokes == (c._invoke != null))) c.Stop();
            }
        }

        internal static void RunAll()
        {
            foreach (var c in Running.ToArray())
            {
                if (!c._done) c.Tick();
            }
            Running.RemoveAll(c => c._done);
        }

        internal void Tick()
        {
            while (!_done)
            {
                if (_wait != null)
                {
                    if (!_wait()) return;
                    _wait = null;
                }
                var top = _stack.Peek();
                bool more;
                try
                {
                    more = top.MoveNext();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    Stop();
                    return;
                }
                if (_done) return;
                if (!more)
                {
                    _stack.Pop();
                    if (_stack.Count == 0) Stop();
                    continue;
                }
                int frame = Time.frameCount;
                switch (top.Current)
                {
                    case IEnumerator nested:
                        _stack.Push(nested);
                        break;
                    case Coroutine other:
                        _wait = () => other._done;
                        break;
                    case AsyncOperation op:
                        _wait = () => op.isDone;
                        break;
                    case WaitForSeconds w:
                        float until = Time.time + w._seconds;
                        _wait = () => Time.frameCount > frame && Time.time >= until;
                        break;
                    default:
                        // WaitForEndOfFrame ends up here and resumes on the next frame, whereas
                        // Unity resumes it later in the same frame, after rendering.
                        _wait = () => Time.frameCount > frame;
                        break;
                }
            }
        }
    }
}
