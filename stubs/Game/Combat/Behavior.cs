// Game stand-in (combat): behaviour trees (behaviours, the manager that ticks them, tasks, shared variables),
// the animation events their tasks raise, and the enemies' tasks.
using System;
using System.Collections.Generic;
using Atomicrops.Core.Agent2;
using Atomicrops.Core.Art.AnimClipInterfaces;
using Atomicrops.Core.DamageSystem;
using Atomicrops.Core.GunSystem;
using Atomicrops.Core.ModelViewAgent2;
using Atomicrops.Game.EnemySystem;
using BehaviorDesigner.Runtime;
using BehaviorDesigner.Runtime.Tasks;
using UnityEngine;

namespace BehaviorDesigner.Runtime
{
    public abstract partial class SharedVariable<T>
    {
        public T Value;
    }

    public partial class SharedFloat : SharedVariable<float> { public static implicit operator SharedFloat(float v) => new SharedFloat { Value = v }; }
    public partial class SharedInt : SharedVariable<int> { public static implicit operator SharedInt(int v) => new SharedInt { Value = v }; }
    public partial class SharedVector2 : SharedVariable<Vector2> { public static implicit operator SharedVector2(Vector2 v) => new SharedVector2 { Value = v }; }

    // A component that runs a behaviour tree. The tree is built from a named program when the behaviour is enabled.
    public abstract partial class Behavior : MonoBehaviour
    {
        // Task trees by program name (the stand-in's "external behaviours").
        public static readonly Dictionary<string, Func<Task>> Programs = new Dictionary<string, Func<Task>>();

        public string Program;
        public bool StartWhenEnabled = true;
        private Task _root;
        private bool _running;

        public Task GetRoot() => _root;
        public bool IsRunning() => _running;

        public void EnableBehavior()
        {
            if (_running) return;
            if (_root == null && Program != null && Programs.TryGetValue(Program, out var make)) _root = make();
            if (_root == null) return;
            _root.Bind(gameObject);
            _running = true;
            BehaviorManager.Instance.Add(this);
        }

        public void DisableBehavior()
        {
            if (!_running) return;
            _running = false;
            // The manager may already be gone with its scene.
            if (BehaviorManager.Existing != null) BehaviorManager.Existing.Remove(this);
            _root.Abort();
        }

        private void OnEnable() { if (StartWhenEnabled) EnableBehavior(); }
        private void OnDisable() => DisableBehavior();
    }

    public partial class BehaviorTree : Behavior
    {
    }

    // Ticks every running tree once a frame (a tree whose root finished starts over).
    public partial class BehaviorManager : MonoBehaviour
    {
        public partial class BehaviorTree
        {
            public Behavior behavior;
        }

        private static BehaviorManager _instance;
        private readonly List<BehaviorTree> _trees = new List<BehaviorTree>();

        public static BehaviorManager Instance
        {
            get
            {
                if (_instance == null) _instance = new GameObject("BehaviorManager").AddComponent<BehaviorManager>();
                return _instance;
            }
        }

        internal static BehaviorManager Existing => _instance;
        public int Count => _trees.Count;

        internal void Add(Behavior b)
        {
            if (_trees.Exists(t => t.behavior == b)) return;
            _trees.Add(new BehaviorTree { behavior = b });
        }

        internal void Remove(Behavior b) => _trees.RemoveAll(t => t.behavior == b);

        public void Tick(BehaviorTree behaviorTree)
        {
            var b = behaviorTree.behavior;
            if (b == null || !b.IsRunning()) return;
            var root = b.GetRoot();
            // Any tree whose root ends with Success or Failure is reset in this stub and runs
            // again on the next frame. In Behavior Designer, a finished tree starts over only when
            // its behaviour's restart-when-complete option is set; otherwise the behaviour ends.
            if (root.Step() != TaskStatus.Running) root.Reset();
        }

        private void Update()
        {
            foreach (var t in _trees.ToArray()) Tick(t);
        }
    }
}

namespace BehaviorDesigner.Runtime.Tasks
{
    public enum TaskStatus
    {
        Inactive,
        Failure,
        Success,
        Running
    }

    // A node of a behaviour tree: OnStart when it begins, OnUpdate each tick until it is no longer running, OnEnd after.
    public abstract partial class Task
    {
        protected GameObject gameObject;
        protected Transform transform;
        private bool _started;

        public virtual void OnStart() { }
        public virtual TaskStatus OnUpdate() => TaskStatus.Success;
        public virtual void OnEnd() { }

        internal virtual void Bind(GameObject owner)
        {
            gameObject = owner;
            transform = owner.transform;
        }

        internal TaskStatus Step()
        {
            if (!_started)
            {
                _started = true;
                OnStart();
            }
            var s = Run();
            if (s != TaskStatus.Running)
            {
                _started = false;
                OnEnd();
            }
            return s;
        }

        internal void Abort()
        {
            if (!_started) return;
            _started = false;
            OnEnd();
            Reset();
        }

        internal virtual TaskStatus Run() => OnUpdate();
        internal virtual void Reset() { }
    }

    public abstract partial class Action : Task
    {
    }

    // A task with children; told when a child starts and when it has run.
    public abstract partial class ParentTask : Task
    {
        public List<Task> Children = new List<Task>();
        protected int _current;

        public virtual void OnChildStarted() { }
        public virtual void OnChildExecuted(TaskStatus childStatus) { }

        internal override void Bind(GameObject owner)
        {
            base.Bind(owner);
            foreach (var c in Children) c.Bind(owner);
        }

        internal override void Reset()
        {
            _current = 0;
            foreach (var c in Children) c.Reset();
        }
    }

    // Runs its children one after the other; fails at the first that fails.
    public partial class Sequence : ParentTask
    {
        internal override TaskStatus Run()
        {
            while (_current < Children.Count)
            {
                var s = StepChild(Children[_current]);
                if (s == TaskStatus.Running) return s;
                if (s == TaskStatus.Failure) { _current = 0; return s; }
                _current++;
            }
            _current = 0;
            return TaskStatus.Success;
        }

        protected TaskStatus StepChild(Task child)
        {
            bool starting = !child.IsStarted;
            if (starting) OnChildStarted();
            var s = child.Step();
            if (s != TaskStatus.Running) OnChildExecuted(s);
            return s;
        }
    }

    public abstract partial class Decorator : ParentTask
    {
    }

    public abstract partial class Task
    {
        internal bool IsStarted => _started;
    }

    // Waits a number of seconds.
    public partial class Wait : Action
    {
        public SharedFloat WaitTime = 1f;
        private float _until;

        public override void OnStart() => _until = Time.time + WaitTime.Value;
        public override TaskStatus OnUpdate() => Time.time >= _until ? TaskStatus.Success : TaskStatus.Running;
    }
}

namespace Atomicrops.Core.Art.AnimClipInterfaces
{
    // The animation events an agent's art can play.
    public enum AnimEvents
    {
        None,
        Idle,
        Walk,
        WindUp,
        Attack,
        Shoot,
        Jump,
        Burrow,
        Special
    }

    // What an animation event is played with.
    public partial class AnimClipInfo
    {
        public float Duration;
        public Int2 TargetCoord;
        public Vector2 Direction;
        public int IntAttr0;
    }

    // Art that plays animation events (entered, then exited).
    public interface IAnimClipPlayer
    {
        bool Plays(AnimEvents e);
        AnimClipInfo Enter(AnimEvents e, AnimClipInfo info);
        AnimClipInfo Exit(AnimEvents e, AnimClipInfo info);
    }
}

namespace Atomicrops.Bt.ArtTasks
{
    // Plays an animation event on the agent's art for its duration.
    public partial class AnimEvent : BehaviorDesigner.Runtime.Tasks.Action
    {
        public AnimEvents AnimEventType;
        public SharedFloat DefaultDuration = 0.5f;
        public SharedInt2 TargetCoord = new SharedInt2();
        public SharedInt IntAttr0 = 0;
        private KeyValuePair<Func<AnimClipInfo, AnimClipInfo>, Func<AnimClipInfo, AnimClipInfo>> _play;
        private float _until;

        // The enter and exit of the event on the object's art (throws when nothing there plays it).
        public static KeyValuePair<Func<AnimClipInfo, AnimClipInfo>, Func<AnimClipInfo, AnimClipInfo>> GetEnterAndExit(GameObject go, AnimEvents type)
        {
            foreach (var c in go.GetComponentsInChildren<MonoBehaviour>(true))
            {
                if (c is IAnimClipPlayer p && p.Plays(type))
                    return new KeyValuePair<Func<AnimClipInfo, AnimClipInfo>, Func<AnimClipInfo, AnimClipInfo>>(i => p.Enter(type, i), i => p.Exit(type, i));
            }
            throw new InvalidOperationException("nada em " + go.name + " toca " + type);
        }

        public override void OnStart()
        {
            _until = Time.time + (DefaultDuration != null ? DefaultDuration.Value : 0f);
            try { _play = GetEnterAndExit(gameObject, AnimEventType); }
            catch (InvalidOperationException) { _play = default(KeyValuePair<Func<AnimClipInfo, AnimClipInfo>, Func<AnimClipInfo, AnimClipInfo>>); }
            _play.Key?.Invoke(new AnimClipInfo
            {
                Duration = DefaultDuration != null ? DefaultDuration.Value : 0f,
                TargetCoord = TargetCoord != null ? TargetCoord.Value : new Int2(),
                IntAttr0 = IntAttr0 != null ? IntAttr0.Value : 0
            });
        }

        public override TaskStatus OnUpdate() => Time.time >= _until ? TaskStatus.Success : TaskStatus.Running;

        public override void OnEnd() => _play.Value?.Invoke(new AnimClipInfo());
    }

    public partial class SharedInt2 : SharedVariable<Int2>
    {
    }
}

// Plays an animation event on the agent's art while its child task runs.
public partial class AnimEventWrapper : Decorator
{
    public AnimEvents AnimEventType;
    public SharedFloat DefaultDuration = 0.5f;
    public Atomicrops.Bt.ArtTasks.SharedInt2 TargetCoord = new Atomicrops.Bt.ArtTasks.SharedInt2();
    public SharedVector2 Direction = Vector2.zero;
    public SharedInt IntAttr0 = 0;
    private KeyValuePair<Func<AnimClipInfo, AnimClipInfo>, Func<AnimClipInfo, AnimClipInfo>> _play;

    internal override TaskStatus Run()
    {
        if (Children.Count == 0) return TaskStatus.Success;
        var child = Children[0];
        if (!child.IsStarted) OnChildStarted();
        var s = child.Step();
        if (s != TaskStatus.Running) OnChildExecuted(s);
        return s;
    }

    public override void OnChildStarted()
    {
        try { _play = Atomicrops.Bt.ArtTasks.AnimEvent.GetEnterAndExit(gameObject, AnimEventType); }
        catch (InvalidOperationException) { _play = default(KeyValuePair<Func<AnimClipInfo, AnimClipInfo>, Func<AnimClipInfo, AnimClipInfo>>); }
        _play.Key?.Invoke(new AnimClipInfo
        {
            Duration = DefaultDuration != null ? DefaultDuration.Value : 0f,
            TargetCoord = TargetCoord != null ? TargetCoord.Value : new Int2(),
            Direction = Direction != null ? Direction.Value : Vector2.zero,
            IntAttr0 = IntAttr0 != null ? IntAttr0.Value : 0
        });
    }

    public override void OnChildExecuted(TaskStatus childStatus) => _play.Value?.Invoke(new AnimClipInfo());
}

// An agent's art: records the animation event it is playing (what a sprite animator would show).
public partial class EnemyArtController : MonoBehaviour, IAnimClipPlayer
{
    public AnimEvents Playing;
    public AnimClipInfo PlayingInfo;
    public int Played;

    public bool Plays(AnimEvents e) => e != AnimEvents.None;

    public AnimClipInfo Enter(AnimEvents e, AnimClipInfo info)
    {
        Playing = e;
        PlayingInfo = info;
        Played++;
        return info;
    }

    public AnimClipInfo Exit(AnimEvents e, AnimClipInfo info)
    {
        if (Playing == e) Playing = AnimEvents.None;
        return info;
    }
}

namespace Atomicrops.Game.EnemySystem
{
    // Walks at the player (aim queries of the AI) for a while, or until close enough.
    public partial class ChaseTarget : BehaviorDesigner.Runtime.Tasks.Action
    {
        public SharedFloat Seconds = 2f;
        public SharedFloat StopDistance = 1f;
        // Walks away from the player instead.
        public bool Flee;
        private float _until;

        public override void OnStart() => _until = Time.time + Seconds.Value;

        public override TaskStatus OnUpdate()
        {
            var move = gameObject.GetComponent<MoveController>();
            if (move == null) return TaskStatus.Failure;
            Vector2 target = AiWorldQuery.GetPlayerOrCameraPosition();
            if (!AgentAggro.IsAggro(gameObject))
            {
                // Not aggro: stands still for the time, then the tree starts over.
                move.Stop();
                return Time.time >= _until ? TaskStatus.Failure : TaskStatus.Running;
            }
            if (((Vector2)transform.position - target).sqrMagnitude <= StopDistance.Value * StopDistance.Value || Time.time >= _until)
            {
                move.Stop();
                return TaskStatus.Success;
            }
            move.MoveToward(Flee ? 2f * (Vector2)transform.position - target : target);
            return TaskStatus.Running;
        }

        public override void OnEnd() => gameObject.GetComponent<MoveController>()?.Stop();
    }

    // Fires the agent's gun at the player (its shots are on the enemy layer).
    public partial class ShootAtTarget : BehaviorDesigner.Runtime.Tasks.Action
    {
        public SharedFloat Range = 10f;

        public override TaskStatus OnUpdate()
        {
            var gun = gameObject.GetComponentInChildren<Gun>();
            if (gun == null || !AgentAggro.IsAggro(gameObject)) return TaskStatus.Failure;
            Vector2 from = transform.position;
            Vector2 to = AiWorldQuery.GetPlayerOrCameraTransform() != null ? (Vector2)AiWorldQuery.GetPlayerOrCameraTransform().position : AiWorldQuery.GetPlayerOrCameraPosition();
            if ((to - from).sqrMagnitude > Range.Value * Range.Value) return TaskStatus.Failure;
            gun.ForceFire(to - from, gun.MuzzlePosition(), DamageLayer.Enemy, Vector2.zero);
            return TaskStatus.Success;
        }
    }
}

namespace Atomicrops.Game.EnemySystem
{
    // Puts a boss part out: rolling from the boss at the player, or near the player (a danger ray first when it arms later).
    public partial class SpawnBossPart : BehaviorDesigner.Runtime.Tasks.Action
    {
        public GameObject Prefab;
        public float Speed;

        public override TaskStatus OnUpdate()
        {
            if (Prefab == null) return TaskStatus.Failure;
            Vector2 target = AiWorldQuery.GetPlayerOrCameraPosition();
            Vector2 at = Speed > 0f ? (Vector2)transform.position : target + UnityEngine.Random.insideUnitCircle * 2f;
            var go = SimplePool.Spawn(Prefab, at, Quaternion.identity);
            var part = go.GetComponent<BossPart>();
            if (part == null) return TaskStatus.Success;
            if (Speed > 0f) part.Velocity = (target - at).normalized * Speed;
            if (part.ArmAfter > 0f) Atomicrops.Core.InGameWidget.InGameDangerRect.DisplayDangerRay(at, 1f, 1.5f, Vector2.right, part.ArmAfter);
            return TaskStatus.Success;
        }
    }
}
