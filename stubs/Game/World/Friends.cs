// Game stand-in: friends (pets and spouses): defs, models, the run's collection, the farm's friends manager and the friends' behaviour-tree tasks.
using System;
using System.Collections.Generic;
using System.Linq;
using Atomicrops.Bt.Friends;
using Atomicrops.Core.SoDb2;
using Atomicrops.Game.Data;
using Atomicrops.Game.Loot;
using Atomicrops.Game.Player;
using BehaviorDesigner.Runtime.Tasks;
using UnityEngine;

public partial class FriendDef : SoDb2Item
{
    public bool IsSpouse;
    public int Price = 50;
}

public partial class FriendModel
{
    public FriendDef Def;

    public FriendModel() { }
    public FriendModel(FriendDef def) { Def = def; }
}

public interface IHasFriendModel
{
    FriendModel GetModel();
}

// The run's friends (GameData.Friends).
public partial class FriendCollection
{
    private readonly List<FriendModel> _friends = new List<FriendModel>();
    public event System.Action OnChanged;

    public void Add(FriendModel friend)
    {
        if (friend == null || _friends.Contains(friend)) return;
        _friends.Add(friend);
        OnChanged?.Invoke();
    }

    public void Remove(FriendModel friend)
    {
        if (_friends.Remove(friend)) OnChanged?.Invoke();
    }

    public List<FriendModel> GetAll() => _friends.ToList();
    public List<FriendModel> GetSpouses() => _friends.Where(f => f.Def != null && f.Def.IsSpouse).ToList();

    public List<int> Save() => _friends.Select(f => f.Def != null ? f.Def.GetId() : 0).ToList();

    public static FriendCollection Load(List<int> ids)
    {
        var c = new FriendCollection();
        if (ids != null)
            foreach (var id in ids)
            {
                var def = SoDb2Utils.GetItem<FriendDef>(id);
                if (def != null) c._friends.Add(new FriendModel(def));
            }
        return c;
    }
}

// Keeps one friend object on the farm per friend of the run.
public partial class FriendsManager : SharedLib.SingletonSceneScopeAutoLoad<FriendsManager>
{
    private readonly Dictionary<FriendModel, GameObject> _spawned = new Dictionary<FriendModel, GameObject>();

    public Dictionary<FriendModel, GameObject> GetSpawnedFriends() => _spawned;

    private void Start() => Refresh();

    public void Refresh()
    {
        var friends = GameData.I.Friends?.GetAll() ?? new List<FriendModel>();
        foreach (var f in _spawned.Keys.ToList())
        {
            if (friends.Contains(f) && _spawned[f] != null) continue;
            if (_spawned[f] != null) Destroy(_spawned[f]);
            _spawned.Remove(f);
        }
        // Friends live on the farm only.
        if (!WorldScenes.IsFarm()) return;
        var p = PlayerComp.I;
        Vector2 at = p != null ? (Vector2)p.transform.position : Vector2.zero;
        foreach (var f in friends)
        {
            if (_spawned.ContainsKey(f)) continue;
            var go = new GameObject("Friend_" + (f.Def != null ? f.Def.name : "?"));
            go.transform.position = at + new Vector2(1.5f, -1f) * (_spawned.Count + 1);
            foreach (var part in new[] { "Body", "Head" })
            {
                var child = new GameObject(part);
                child.transform.SetParent(go.transform, false);
                child.transform.localPosition = part == "Head" ? new Vector3(0f, 0.6f, 0f) : Vector3.zero;
                child.AddComponent<SpriteRenderer>().sprite = WorldCatalogue.BlankSprite((f.Def != null ? f.Def.name : "Friend") + part);
            }
            go.AddComponent<FriendComp>().Init(f);
            _spawned[f] = go;
        }
    }

    // Refreshes the scene's manager if there is one (without making one).
    public static void RefreshIfLoaded() => FindObjectOfType<FriendsManager>()?.Refresh();
}

// A friend on the farm: runs its behaviour tree, a plain sequence of tasks repeated forever.
public partial class FriendComp : MonoBehaviour, IHasFriendModel
{
    private FriendModel _model;
    private readonly List<FriendTask> _tasks = new List<FriendTask>();
    private int _idx = -1;
    private FriendTask _current;

    public FriendModel GetModel() => _model;
    public string CurrentTask => _current != null ? _current.GetType().Name : "-";

    internal void Init(FriendModel model)
    {
        _model = model;
        _tasks.Add(new FollowOwner());
        _tasks.Add(new WaitABit());
        foreach (var t in _tasks) t.Friend = this;
    }

    private void Update()
    {
        if (_tasks.Count == 0) return;
        if (_current == null)
        {
            _idx = (_idx + 1) % _tasks.Count;
            _current = _tasks[_idx];
            _current.OnStart();
        }
        // Any status other than Running ends the current task and starts the next, so a Failure
        // from FollowOwner (no player) still moves on to WaitABit and the loop carries on, unlike
        // a Behavior Designer Sequence, which stops at a failed child.
        if (_current.OnUpdate() == TaskStatus.Running) return;
        _current.OnEnd();
        _current = null;
    }

    internal bool MoveTowards(Vector2 target, float speed)
    {
        Vector2 pos = transform.position;
        transform.position = Vector2.MoveTowards(pos, target, speed * Time.deltaTime);
        return ((Vector2)transform.position - target).sqrMagnitude < 0.01f;
    }
}

namespace Atomicrops.Bt.Friends
{
    public abstract partial class FriendTask : Task
    {
        public FriendComp Friend;
    }

    // Walks back to the player when more than two units away.
    public partial class FollowOwner : FriendTask
    {
        public override void OnStart() { }

        public override TaskStatus OnUpdate()
        {
            var p = PlayerComp.I;
            if (p == null || Friend == null) return TaskStatus.Failure;
            Vector2 to = p.transform.position;
            if (((Vector2)Friend.transform.position - to).sqrMagnitude <= 4f) return TaskStatus.Success;
            Friend.MoveTowards(to, 5f);
            return TaskStatus.Running;
        }

        public override void OnEnd() { }
    }

    public partial class WaitABit : FriendTask
    {
        private float _until;

        public override void OnStart() => _until = Time.time + 1f;

        public override TaskStatus OnUpdate() => Time.time < _until ? TaskStatus.Running : TaskStatus.Success;

        public override void OnEnd() { }
    }
}

namespace Atomicrops.Rendering
{
    // Shared materials, e.g. the flat colour used for hit flashes.
    public partial class MaterialManager : SharedLib.SingletonScriptableObject<MaterialManager>
    {
        private readonly Dictionary<uint, Material> _flat = new Dictionary<uint, Material>();

        public Material GetFlatColorMat(Color32 c)
        {
            uint key = (uint)(c.r << 24 | c.g << 16 | c.b << 8 | c.a);
            if (!_flat.TryGetValue(key, out var m) || m == null)
                _flat[key] = m = new Material(Shader.Find("Sprites/FlatColor")) { name = "FlatColor_" + key.ToString("X8"), color = c };
            return m;
        }
    }
}

// The player's action item (a tractor): the action key sends it out.
public partial class PlayerActionItemController : MonoBehaviour
{
    public KeyCode Key = KeyCode.Q;

    private void Update()
    {
        if (Input.GetKeyDown(Key)) UseActionItem();
    }

    public void UseActionItem() => _useTractor();

    private void _useTractor()
    {
        var p = PlayerComp.I;
        if (p == null) return;
        var def = GameData.I.ActionItems.GetCollection().Select(id => SoDb2Utils.GetItem<PickupDef>(id))
            .FirstOrDefault(d => d != null && d.Kind == PickupKinds.Tractor && d.Prefab != null);
        if (def == null)
        {
            InGameText.FloatUpFromPlayer("Sem trator");
            return;
        }
        var go = SimplePool.Spawn(def.Prefab, p.transform.position, Quaternion.identity);
        var t = go.GetComponent<Atomicrops.Crops.Nurture.TractorBase>();
        if (t != null) t.Origin = Atomicrops.Core.GridCollectionUtils.WorldPointToGridCoord(p.transform.position);
    }
}
