// Game stand-in: effects (Fx play and play-forever, FxComp), the object pool, sounds (SoundItem, UfEvent) and floating texts (InGameText).
using System;
using System.Collections.Generic;
using System.Linq;
using Atomicrops.Core;
using Atomicrops.Core.Sound;
using Atomicrops.Game.Player;
using Atomicrops.Scripts.Core.Ufmod;
using UnityEngine;

namespace Atomicrops.Core
{
    public enum AgentAnchors
    {
        None,
        Center,
        Feet,
        Head,
    }

    // Something that acts in the world (effects may be anchored on one).
    public partial class Agent : MonoBehaviour
    {
    }
}

// The effect prefabs everything shares.
public partial class FxDb
{
    public GameObject Poof;
    public GameObject RunDustGeneric;
    public GameObject StopRunningDustGeneric;
    public GameObject Splash;
}

public static partial class Fx
{
    public static FxDb Db;

    public partial class Args
    {
        public GameObject fx;
        public Agent agent;
        public AgentAnchors anchor;
        public Transform transform;
        public Vector2 pos;
        public int loops = 1;
        public float dur;
        public Vector2 offset;
    }

    public static FxComp Play(GameObject prefab, Vector2 pos) => _play(prefab, null, AgentAnchors.None, null, pos, 1, 0f, Vector2.zero);

    public static FxComp Play(Args args) => _play(args);

    // Plays until stopped (FxComp.Stop).
    public static FxComp PlayForever(GameObject prefab, Vector2 pos) => _play(prefab, null, AgentAnchors.None, null, pos, -1, 0f, Vector2.zero);

    public static FxComp PlayOn(GameObject prefab, Transform follow, int loops, float dur) =>
        _play(prefab, null, AgentAnchors.None, follow, follow != null ? (Vector2)follow.position : Vector2.zero, loops, dur, Vector2.zero);

    private static FxComp _play(Args a) => a == null ? null : Make(a.fx, a.agent, a.anchor, a.transform, a.pos, a.loops, a.dur, a.offset);

    private static FxComp _play(GameObject prefab, Agent agent, AgentAnchors anchor, Transform follow, Vector2 pos, int loops, float dur, Vector2 offset) =>
        Make(prefab, agent, anchor, follow, pos, loops, dur, offset);

    private static FxComp Make(GameObject prefab, Agent agent, AgentAnchors anchor, Transform follow, Vector2 pos, int loops, float dur, Vector2 offset)
    {
        if (prefab == null) return null;
        var go = SimplePool.Spawn(prefab, pos, Quaternion.identity);
        var fx = SharedLib.GameObjectExtensions.GetOrAddComponent<FxComp>(go);
        fx.Init(agent, anchor, follow, pos, loops, dur, offset);
        return fx;
    }
}

// A playing effect: follows its target, ends after its loops or duration (loops < 0 and no duration: until stopped).
public partial class FxComp : MonoBehaviour
{
    public const float LoopLength = 0.5f;
    private Agent _agent;
    private AgentAnchors _anchor;
    private Transform _follow;
    private Vector2 _offset;
    private float _end;

    public static readonly List<FxComp> Playing = new List<FxComp>();

    public bool IsForever() => _end == float.MaxValue;

    public void Init(Agent agent, AgentAnchors anchor, Transform follow, Vector2 pos, int loops, float dur, Vector2 offset)
    {
        _agent = agent;
        _anchor = anchor;
        _follow = follow;
        _offset = offset;
        transform.position = follow != null ? (Vector2)follow.position + offset : pos;
        _end = dur > 0f ? Time.time + dur : loops > 0 ? Time.time + loops * LoopLength : float.MaxValue;
    }

    // Spawned without Init (straight from the pool): one loop where it stands.
    private void OnEnable()
    {
        Playing.Add(this);
        _end = Time.time + LoopLength;
    }

    private void Update()
    {
        if (_follow != null) transform.position = (Vector2)_follow.position + _offset;
        if (Time.time >= _end) Stop();
    }

    public void Stop()
    {
        if (gameObject.activeSelf) SimplePool.Despawn(gameObject, false);
    }

    private void OnDisable()
    {
        Playing.Remove(this);
        _follow = null;
        _agent = null;
    }
}

// Reuses spawned copies of a prefab: Despawn puts a copy away (inactive), Spawn takes one back out.
public static partial class SimplePool
{
    private static readonly Dictionary<GameObject, Pool> Pools = new Dictionary<GameObject, Pool>();

    // The copies of one prefab.
    public partial class Pool
    {
        private readonly GameObject _prefab;
        internal readonly Stack<GameObject> Free = new Stack<GameObject>();

        public Pool(GameObject prefab) { _prefab = prefab; }
        public GameObject GetPrefab() => _prefab;
    }

    public static GameObject Spawn(GameObject prefab, Vector3 pos, Quaternion rot)
    {
        if (!Pools.TryGetValue(prefab, out var pool) || pool.GetPrefab() == null) Pools[prefab] = pool = new Pool(prefab);
        GameObject go = null;
        while (go == null && pool.Free.Count > 0) go = pool.Free.Pop();
        if (go == null)
        {
            go = UnityEngine.Object.Instantiate(prefab, pos, rot);
            go.name = prefab.name;
            SharedLib.GameObjectExtensions.GetOrAddComponent<PoolMember>(go).myPool = pool;
        }
        else
        {
            go.transform.position = pos;
            go.transform.rotation = rot;
        }
        go.SetActive(true);
        return go;
    }

    // destroy: really destroy it instead of keeping it for reuse (objects from no pool are always destroyed).
    public static void Despawn(GameObject obj, bool destroy)
    {
        if (obj == null) return;
        var pool = obj.GetComponent<PoolMember>()?.myPool;
        if (destroy || pool == null)
        {
            UnityEngine.Object.Destroy(obj);
            return;
        }
        if (!obj.activeSelf) return;
        obj.SetActive(false);
        pool.Free.Push(obj);
    }
}

public partial class PoolMember
{
    public SimplePool.Pool myPool;
}

namespace Atomicrops.Scripts.Core.Ufmod
{
    // A sound event (its path in the sound bank).
    public partial class UfEvent : ScriptableObject
    {
        public string Path;
    }

    public partial class SoundItem : global::SoundItem
    {
        public new static SoundItem Create(UfEvent ev) => new SoundItem { Event = ev };
    }
}

// A playable sound (one event). There is no audio device: plays are recorded by SoundOut.
public partial class SoundItem
{
    public UfEvent Event;

    public static SoundItem Create(UfEvent ev) => new SoundItem { Event = ev };

    public string GetPath() => Event != null ? Event.Path : null;

    public void PlayOneShot(Vector2 pos) => SoundOut.Play(GetPath(), pos, 1f, 1f);

    public void PlayOneShot(Transform follow) => SoundOut.Play(GetPath(), follow != null ? (Vector2)follow.position : Vector2.zero, 1f, 1f);

    public void PlayOneShotAtVolume(Vector2 pos, float volume) => SoundOut.Play(GetPath(), pos, volume, 1f);

    public void PlayOneShotAtVolumeAndPitch(Vector2 pos, float volume, float pitch) => SoundOut.Play(GetPath(), pos, volume, pitch);
}

// The game's own sound items by path.
public static partial class Sounds
{
    public const string Drop = "event:/Loot/Drop";
    public const string Pickup = "event:/Loot/Pickup";
    public const string Bucket = "event:/Farm/WellBucket";
    public const string Footstep = "event:/Player/Footstep";
    private static readonly Dictionary<string, SoundItem> Items = new Dictionary<string, SoundItem>();

    public static SoundItem Get(string path)
    {
        if (Items.TryGetValue(path, out var s) && s.Event != null) return s;
        var ev = ScriptableObject.CreateInstance<UfEvent>();
        ev.Path = path;
        return Items[path] = SoundItem.Create(ev);
    }
}

namespace Atomicrops.Core.Sound
{
    // The stand-in's speaker: the last sounds played.
    public static partial class SoundOut
    {
        public static readonly List<string> Recent = new List<string>();

        public static void Play(string path, Vector2 pos, float volume, float pitch)
        {
            if (string.IsNullOrEmpty(path)) return;
            Recent.Add($"{path} ({pos.x:0.#}, {pos.y:0.#})");
            if (Recent.Count > 10) Recent.RemoveAt(0);
        }
    }
}

// Texts that float up from a point (or from the player) and fade away.
public static partial class InGameText
{
    public static void FloatUp(string text, Vector2 pos, bool bg, float duration) => Spawn(text, pos, duration);

    public static void FloatUpLocalized(string key, Vector2 pos, bool bg, float duration) => Spawn(Localize(key), pos, duration);

    public static void FloatUpNumberOnly(string text, Vector2 pos, bool bg, float duration) => Spawn(text, pos, duration);

    public static void FloatUpMoney(string text, Vector2 pos, float duration) => Spawn("$" + text, pos, duration);

    public static void FloatUpFromPlayer(string text, bool bounce = false, Vector2 offset = default(Vector2)) => FromPlayer(text, offset);

    public static void FloatUpFromPlayerLocalized(string key, bool localize, bool bounce = false, Vector2 offset = default(Vector2)) =>
        FromPlayer(localize ? Localize(key) : key, offset);

    private static void FromPlayer(string text, Vector2 offset)
    {
        var p = PlayerComp.I;
        if (p != null) Spawn(text, (Vector2)p.transform.position + new Vector2(0f, 1.5f) + offset, 2f);
    }

    private static string Localize(string key) => Atomicrops.Core.LocManagement.LocUtils.Get(key);

    private static void Spawn(string text, Vector2 pos, float duration)
    {
        var go = new GameObject("InGameText");
        go.transform.position = pos;
        var t = go.AddComponent<FloatingText>();
        t.Text = text;
        t.Duration = duration;
    }
}

public partial class FloatingText : MonoBehaviour
{
    public static readonly List<string> Recent = new List<string>();
    public string Text;
    public float Duration = 2f;
    private float _t;

    private void Start()
    {
        Recent.Add(Text);
        if (Recent.Count > 10) Recent.RemoveAt(0);
    }

    private void Update()
    {
        _t += Time.deltaTime;
        transform.position += new Vector3(0f, Time.deltaTime, 0f);
        if (_t >= Duration) Destroy(gameObject);
    }
}

namespace Atomicrops.Core.LocManagement
{
    // The game's texts by key, in the current language.
    public static partial class LocUtils
    {
        public static string Get(string key) => FurySmarterLocalization.FuryLanguageManager.GetTextValueWithDefault(key, key);
    }
}
