// Game stand-in (combat): the world's agents: models in slot collections (saved with the run), their views on screen,
// the runner that shows and hides them, aggro and the AI's world queries.
using System;
using System.Collections.Generic;
using Atomicrops.Core.DamageSystem;
using Atomicrops.Core.ModelViewAgent2;
using Atomicrops.Core.SoDb2;
using Atomicrops.Core.ViewUtils;
using Atomicrops.Game.Data;
using Atomicrops.Game.EnemySystem;
using Atomicrops.Game.Player;
using UnityEngine;

// The world's agent collections (one per kind of spawner). Values fit in a byte.
public enum MvwTypes : byte
{
    Ambient,
    NightWaves,
    Hunters,
    Goblins
}

namespace Atomicrops.Core.ViewUtils
{
    // A point of the world grid partition: a position that views and systems read.
    public partial class GridPartitionPointBase
    {
        protected Vector2 _position;

        public Vector2 GetPosition() => _position;
        public void SetPostion(Vector2 pos) => _position = pos;
    }
}

namespace Atomicrops.Game.EnemySystem
{
    // One agent of the world: alive while it holds a slot of its collection; shown by a view when on screen.
    public partial class MvaAgentModel3 : GridPartitionPointBase
    {
        private MvaAgentDef3 _def;
        private MvaAgentCollection3 _collection;
        private int _idx = -1;
        private bool _alive;
        private bool _alwaysOnscreen, _alwaysAggro, _calculatedAggro;
        private float _healthScale = 1f;
        private bool _zoneCached;
        private int _zone;
        private MvaAgentModel3 _group;
        private MvaMonoBehaviour3 _onscreen;

        public int RoomIdx;
        // References as saved (resolved by LoadReferences after a load).
        public string _groupSavedRef;
        public string _parentMvgSavedRef;
        public List<int> _membersSavedRef;
        // The map object this agent belongs to (camp, nest...), when any.
        public object ParentMvg;

        public MvaAgentModel3() { }

        public MvaAgentModel3(MvaAgentDef3 def, Vector2 pos, float healthScale = 1f)
        {
            _def = def;
            _position = pos;
            _healthScale = healthScale;
        }

        public MvaAgentDef3 GetDef() => _def;
        public bool IsAlive() => _alive;
        public int _GetIdx() => _idx;
        public MvaAgentCollection3 GetCollection() => _collection;
        public MvwTypes GetCollectionId() => _collection != null ? _collection.GetId() : default(MvwTypes);
        public float GetHealthScale() => _healthScale;
        public MvaAgentModel3 GetGroup() => _group;
        public void SetGroup(MvaAgentModel3 leader) => _group = leader;

        public bool GetAlwaysOnscreen() => _alwaysOnscreen;
        public void SetAlwaysOnscreen(bool value) => _alwaysOnscreen = value;
        public bool IsAlwaysAggro() => _alwaysAggro;
        public void SetIsAlwaysAggro(bool value) => _alwaysAggro = value;
        public bool IsCalculatedAggro() => _calculatedAggro;
        public void SetIsCalculatedAggro(bool value) => _calculatedAggro = value;
        public bool IsAggro() => _alwaysAggro || _calculatedAggro;

        public bool HasOnscreenGo() => _onscreen != null;
        public MvaMonoBehaviour3 _GetOnscreenComp() => _onscreen;
        internal void SetOnscreen(MvaMonoBehaviour3 view) => _onscreen = view;

        // The farm zone (4x4 tiles of 8 units) the agent stands in, cached until reset.
        public int GetZone()
        {
            if (!_zoneCached)
            {
                _zone = Mathf.FloorToInt(_position.x / 8f) * 1000 + Mathf.FloorToInt(_position.y / 8f);
                _zoneCached = true;
            }
            return _zone;
        }

        public void ResetZoneCache() => _zoneCached = false;

        internal void Bind(MvaAgentCollection3 coll, int idx)
        {
            _collection = coll;
            _idx = idx;
            _alive = true;
        }

        internal void Unbind() => _alive = false;

        // Killed: leaves its collection (its view leaves the screen).
        public void DoKilled()
        {
            if (!_alive) return;
            _collection?._remove(this, false);
        }

        // Goes back where it came from: leaves its collection as a retreat (not a death).
        public void DoRetreat()
        {
            if (!_alive) return;
            _collection?._remove(this, true);
        }

        public MvaAgentModel3Save Save()
        {
            return new MvaAgentModel3Save
            {
                def = _def != null ? _def.GetId() : 0,
                x = _position.x, y = _position.y,
                room = RoomIdx,
                hs = _healthScale,
                onscreen = _alwaysOnscreen,
                g = _group != null && _group.IsAlive() ? _group.GetCollectionId() + ":" + _group._GetIdx() : null,
                pm = _parentMvgSavedRef,
                mem = _membersSavedRef != null ? new List<int>(_membersSavedRef) : null
            };
        }

        public static MvaAgentModel3 Load(MvaAgentModel3Save save)
        {
            var m = new MvaAgentModel3(SoDb2Utils.GetItem<MvaAgentDef3>(save.def), new Vector2(save.x, save.y), save.hs > 0f ? save.hs : 1f);
            m.RoomIdx = save.room;
            m._alwaysOnscreen = save.onscreen;
            m._groupSavedRef = save.g;
            m._parentMvgSavedRef = save.pm;
            m._membersSavedRef = save.mem;
            return m;
        }

        // The leader from its saved "cid:idx" reference, once the collections are loaded.
        internal void LoadGroupReference(Dictionary<MvwTypes, MvaWrapperModel> mvas)
        {
            _group = null;
            if (string.IsNullOrEmpty(_groupSavedRef) || mvas == null) return;
            var parts = _groupSavedRef.Split(':');
            if (parts.Length == 2 && Enum.TryParse(parts[0], out MvwTypes cid) && int.TryParse(parts[1], out int idx)
                && mvas.TryGetValue(cid, out var w) && w != null && idx >= 0 && idx < w.GetCollection().GetCapacity())
                _group = w.GetCollection().Get(idx);
        }

        public override string ToString() => (_def != null ? _def.name : "agente") + "#" + _idx;
    }
}

namespace Atomicrops.Core.ModelViewAgent2
{
    // An agent's save form (JsonUtility: public fields).
    [Serializable]
    public partial class MvaAgentModel3Save
    {
        public int def;
        public float x, y;
        public int room;
        public float hs = 1f;
        public bool onscreen;
        public string g;
        public string pm;
        public List<int> mem;
    }

    // An agent definition: the prefab of its view.
    public partial class MvaAgentDef3 : SoDb2Item
    {
        public GameObject Prefab;
        public string DisplayName;
    }

    // Fixed slots of agents of one kind; an agent's slot index is its identity in the world.
    public partial class MvaAgentCollection3
    {
        private MvwTypes _id;
        private MvaAgentModel3[] _models;
        private int _count;

        public event Action<MvaAgentModel3> OnAdded;
        public event Action<MvaAgentModel3, bool> OnRemoved;

        public MvaAgentCollection3() : this(MvwTypes.Ambient, 64) { }

        public MvaAgentCollection3(MvwTypes id, int capacity)
        {
            _id = id;
            _models = new MvaAgentModel3[capacity];
        }

        public MvwTypes GetId() => _id;
        public int GetCount() => _count;
        public int GetCapacity() => _models.Length;
        public MvaAgentModel3[] GetCollection() => _models;
        public MvaAgentModel3 Get(int idx) => idx >= 0 && idx < _models.Length ? _models[idx] : null;

        // Adds in the first free slot; false when the collection is full.
        public bool AddSafe(MvaAgentModel3 agent)
        {
            if (agent == null) return false;
            for (int i = 0; i < _models.Length; i++)
            {
                if (_models[i] != null) continue;
                _add(agent, i);
                return true;
            }
            return false;
        }

        // Adds in the first free slot, or over the oldest agent (slot 0) when full.
        public void AddOverwrite(MvaAgentModel3 agent)
        {
            if (agent == null || AddSafe(agent)) return;
            if (_models[0] != null) _remove(_models[0], false);
            _add(agent, 0);
        }

        public void Remove(MvaAgentModel3 agent)
        {
            if (agent != null && agent.IsAlive() && Get(agent._GetIdx()) == agent) _remove(agent, false);
        }

        private void _add(MvaAgentModel3 agent, int idx)
        {
            if (_models[idx] != null) _remove(_models[idx], false);
            _models[idx] = agent;
            _count++;
            agent.Bind(this, idx);
            OnAdded?.Invoke(agent);
        }

        // onlyModel: a retreat (only the model was sent away; nothing died). A living view leaves the screen with it.
        internal void _remove(MvaAgentModel3 agent, bool onlyModel)
        {
            int idx = agent._GetIdx();
            if (idx < 0 || idx >= _models.Length || _models[idx] != agent) return;
            _models[idx] = null;
            _count--;
            agent.Unbind();
            var view = agent._GetOnscreenComp();
            if (view != null) view.OnModelRemoved(onlyModel);
            OnRemoved?.Invoke(agent, onlyModel);
        }

        // A loaded agent back in its saved slot.
        internal void LoadAt(MvaAgentModel3 agent, int idx)
        {
            if (agent != null && idx >= 0 && idx < _models.Length) _add(agent, idx);
        }

        public List<MvaAgentModel3Save> SaveAll(List<int> slots)
        {
            var list = new List<MvaAgentModel3Save>();
            for (int i = 0; i < _models.Length; i++)
            {
                if (_models[i] == null) continue;
                list.Add(_models[i].Save());
                slots.Add(i);
            }
            return list;
        }
    }

    // The world's holder of one agent collection.
    public partial class MvaWrapperModel
    {
        private readonly MvaAgentCollection3 _collection;

        public MvaWrapperModel() : this(MvwTypes.Ambient, 64) { }
        public MvaWrapperModel(MvwTypes id, int capacity) { _collection = new MvaAgentCollection3(id, capacity); }

        public MvaAgentCollection3 GetCollection() => _collection;
    }

    public static partial class Mvw
    {
        public static MvaWrapperModel GetMva(MvwTypes id)
        {
            var mvas = GameData.I.Mvas;
            return mvas != null && mvas.TryGetValue(id, out var w) ? w : null;
        }
    }

    // Shows the agents of one collection: a view comes on screen near the player (or when forced), leaves when far;
    // off screen, aggro agents walk toward the player unless offscreen updates are off.
    public partial class MvaController3
    {
        public const float OnscreenRadius = 18f;
        public const float OffscreenRadius = 22f;
        public bool DisableOffscreenUpdates;
        private readonly MvaAgentCollection3 _collection;

        public MvaController3(MvaAgentCollection3 collection) { _collection = collection; }

        public MvaAgentCollection3 GetCollection() => _collection;

        public void Tick(float dt)
        {
            Vector2 eye = AiWorldQuery.GetPlayerOrCameraPosition();
            foreach (var m in _collection.GetCollection())
            {
                if (m == null) continue;
                float d2 = (m.GetPosition() - eye).sqrMagnitude;
                if (!m.HasOnscreenGo())
                {
                    if (m.GetAlwaysOnscreen() || d2 <= OnscreenRadius * OnscreenRadius) Show(m);
                    else if (!DisableOffscreenUpdates && m.IsAggro())
                    {
                        Vector2 to = eye - m.GetPosition();
                        m.SetPostion(m.GetPosition() + to.normalized * Mathf.Min(to.magnitude, 1.5f * dt));
                        m.ResetZoneCache();
                    }
                }
                else if (!m.GetAlwaysOnscreen() && d2 > OffscreenRadius * OffscreenRadius)
                {
                    m._GetOnscreenComp().Hide();
                }
            }
        }

        private static void Show(MvaAgentModel3 m)
        {
            var def = m.GetDef();
            if (def == null || def.Prefab == null) return;
            var go = SimplePool.Spawn(def.Prefab, m.GetPosition(), Quaternion.identity);
            var view = go != null ? go.GetComponent<MvaMonoBehaviour3>() : null;
            if (view == null) { if (go != null) SimplePool.Despawn(go, false); return; }
            view.EnterScreen(m);
        }
    }

    // The view of an agent on screen: its GameObject follows (and moves) the model; the enemy's death kills the model.
    public partial class MvaMonoBehaviour3 : MonoBehaviour
    {
        private MvaAgentModel3 _model;
        private Enemy _enemy;

        public MvaAgentModel3 GetModel() => _model;

        private void Awake()
        {
            _enemy = GetComponent<Enemy>();
            if (_enemy != null) _enemy.OnDeath += EnemyOnOnDeath;
        }

        public void EnterScreen(MvaAgentModel3 agentModel)
        {
            _model = agentModel;
            agentModel.SetOnscreen(this);
            Vector2 p = agentModel.GetPosition();
            transform.position = new Vector3(p.x, p.y, transform.position.z);
            if (_enemy != null && Mathf.Abs(agentModel.GetHealthScale() - 1f) > 0.001f)
                _enemy.ScaleHealthUntilDisable(agentModel.GetHealthScale());
        }

        public void ExitScreen()
        {
            if (_model == null) return;
            _model.SetPostion(transform.position);
            _model.ResetZoneCache();
            if (_model._GetOnscreenComp() == this) _model.SetOnscreen(null);
            _model = null;
        }

        // Leaves the screen and goes back to the pool.
        public void Hide()
        {
            ExitScreen();
            SimplePool.Despawn(gameObject, false);
        }

        internal void OnModelRemoved(bool onlyModel)
        {
            bool dead = _enemy != null && _enemy.GetIsDead();
            ExitScreen();
            // A dead enemy's body stays a moment (Enemy puts it away); a retreat or a plain removal goes now.
            if (!dead) SimplePool.Despawn(gameObject, false);
        }

        private void EnemyOnOnDeath(object sender, DamageEventArg arg)
        {
            if (_model != null && _model.IsAlive()) _model.DoKilled();
        }

        private void Update()
        {
            if (_model != null && (_enemy == null || !_enemy.GetIsDead())) _model.SetPostion(transform.position);
        }

        private void OnDisable()
        {
            if (_model != null) ExitScreen();
        }
    }

    // Where the player (or, without one, the camera) is, for the AI.
    public static partial class AiWorldQuery
    {
        public static Vector2 GetPlayerOrCameraPosition()
        {
            var p = PlayerComp.I;
            if (p != null) return (Vector2)p.transform.position;
            var cam = Camera.main;
            return cam != null ? (Vector2)cam.transform.position : Vector2.zero;
        }

        public static Transform GetPlayerOrCameraTransform()
        {
            var p = PlayerComp.I;
            if (p != null) return p.Anchors != null ? p.Anchors.CenterTransform : p.transform;
            var cam = Camera.main;
            return cam != null ? cam.transform : null;
        }
    }

    // Decides each frame which agents are aggro (near the player).
    public partial class AggroSysController : MonoBehaviour
    {
        public float AggroRadius = 8f;

        private void Update()
        {
            var mvas = GameData.I.Mvas;
            if (mvas == null) return;
            foreach (var w in mvas.Values)
                foreach (var m in w.GetCollection().GetCollection())
                    if (m != null) _updateModel(m);
        }

        private void _updateModel(MvaAgentModel3 model)
        {
            float d2 = (AiWorldQuery.GetPlayerOrCameraPosition() - model.GetPosition()).sqrMagnitude;
            model.SetIsCalculatedAggro(d2 <= AggroRadius * AggroRadius);
        }
    }

    // Game behaviours updated every frame through one entry point (enemies without a behaviour tree use it).
    public partial class GameMonoBehaviour : MonoBehaviour
    {
        private void Update() => _updateEveryFrame();

        private void _updateEveryFrame() => UpdateEveryFrame();

        protected virtual void UpdateEveryFrame() { }
    }

    public static partial class AgentAggro
    {
        public const float Radius = 6f;

        // An agent's view follows its model's aggro; an enemy without a model (a boss) is always aggro.
        public static bool IsAggro(GameObject go)
        {
            var view = go.GetComponent<MvaMonoBehaviour3>();
            var m = view != null ? view.GetModel() : null;
            if (m == null) return view == null;
            return m.IsAggro() || (AiWorldQuery.GetPlayerOrCameraPosition() - (Vector2)go.transform.position).sqrMagnitude <= Radius * Radius;
        }
    }

    // Points of a body: center, feet and head (from children, or offsets of the root).
    public partial class BodyPartAnchors : MonoBehaviour
    {
        public Transform CenterT, FeetT, HeadT;

        public Transform CenterTransform => CenterT != null ? CenterT : transform;
        public Transform FeetTransform => FeetT != null ? FeetT : transform;
        public Transform HeadTransform => HeadT != null ? HeadT : transform;
        public Vector3 Center => CenterTransform.position;
        public Vector3 Feet => FeetTransform.position;
        public Vector3 Head => HeadTransform.position;

        // Adds the three anchor children to a body.
        public static BodyPartAnchors Make(GameObject body, float height)
        {
            var a = body.AddComponent<BodyPartAnchors>();
            a.FeetT = Child(body, "Feet", 0f);
            a.CenterT = Child(body, "Center", height * 0.5f);
            a.HeadT = Child(body, "Head", height);
            return a;
        }

        private static Transform Child(GameObject body, string name, float y)
        {
            var t = new GameObject(name).transform;
            t.SetParent(body.transform, false);
            t.localPosition = new Vector3(0f, y, 0f);
            return t;
        }
    }
}

namespace Atomicrops.Game.Agents
{
    public static partial class AiSearches
    {
        public static IEnumerable<Atomicrops.Core.GunSystem.Projectile> GetProjectilesInRadius(Vector2 pos, float radius)
        {
            float r2 = radius * radius;
            foreach (var p in Atomicrops.Core.GunSystem.Projectile.Live.ToArray())
                if (p != null && ((Vector2)p.transform.position - pos).sqrMagnitude <= r2) yield return p;
        }
    }
}

namespace Atomicrops.Game.Mvw4
{
    // Runs the world's agent controllers (one per collection of GameData.Mvas) on the farm.
    public partial class MvwRunner : SharedLib.SingletonSceneScope<MvwRunner>
    {
        private Dictionary<MvwTypes, MvaController3> _mvaControllers = new Dictionary<MvwTypes, MvaController3>();

        private void Start()
        {
            _mvaControllers.Clear();
            var mvas = GameData.I.Mvas;
            if (mvas == null) return;
            foreach (var kv in mvas)
                if (kv.Value != null) _mvaControllers[kv.Key] = new MvaController3(kv.Value.GetCollection());
        }

        private void Update()
        {
            var mvas = GameData.I.Mvas;
            foreach (var kv in mvas)
            {
                // The run's data can be replaced (load, snapshot): controllers follow the current collections.
                if (!_mvaControllers.TryGetValue(kv.Key, out var c) || c.GetCollection() != kv.Value.GetCollection())
                {
                    bool off = c != null && c.DisableOffscreenUpdates;
                    _mvaControllers[kv.Key] = c = new MvaController3(kv.Value.GetCollection()) { DisableOffscreenUpdates = off };
                }
                c.Tick(Time.deltaTime);
            }
        }
    }
}
