// Game stand-in: the map objects' view (MvgView spawns a view item per object in view), the items and their interactions, the viewport.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Atomicrops.Core;
using Atomicrops.Core.CameraSystem;
using Atomicrops.Core.Loot;
using Atomicrops.Game.Data;
using Atomicrops.Game.GeoSystem;
using Atomicrops.Game.Loot;
using Atomicrops.Game.Player;
using UnityEngine;
using Sel = Atomicrops.Core.InGameSelectable.InGameSelectable;

// Draws one map collection: cells entering the viewport get a view item, cells leaving it lose theirs.
public partial class MvgView : MonoBehaviour
{
    public MvgTypes Type;
    private MvgCollection _collection;
    private readonly Dictionary<Int2, MvgViewItem> _items = new Dictionary<Int2, MvgViewItem>();
    private float _nextScan;

    public IEnumerable<MvgViewItem> Items => _items.Values.Where(i => i != null);

    private void Update()
    {
        var mvgs = GameData.I.Mvgs;
        var live = mvgs != null && mvgs.TryGetValue(Type, out var w) && w != null ? w.GetCollection() : null;
        if (live != _collection) Bind(live);
        if (_collection == null || Time.unscaledTime < _nextScan) return;
        _nextScan = Time.unscaledTime + 0.25f;
        var vp = SharedLib.SingletonSceneScope<TileViewport>.I;
        if (vp == null) return;
        foreach (var m in _collection.GetAllModels())
        {
            bool visible = vp.IsCoordVisible(m.Coord);
            if (visible && !_items.ContainsKey(m.Coord)) _setToInView(m.Coord);
            else if (!visible && _items.ContainsKey(m.Coord)) _setToNotInView(m.Coord);
        }
    }

    private void Bind(MvgCollection c)
    {
        if (_collection != null)
        {
            _collection.OnAdded -= _onModelAdded;
            _collection.OnRemoved -= _onModelRemoved;
        }
        foreach (var coord in _items.Keys.ToList()) _setToNotInView(coord);
        _collection = c;
        if (c == null) return;
        c.OnAdded += _onModelAdded;
        c.OnRemoved += _onModelRemoved;
    }

    private void OnDestroy() => Bind(null);

    // A new object is drawn at once; the next scan takes it away again if it is out of view.
    private void _onModelAdded(Int2 coord, MvgModel model) => _setToInView(coord);

    private void _onModelRemoved(Int2 coord, MvgModel model)
    {
        if (!_items.TryGetValue(coord, out var item)) return;
        _items.Remove(coord);
        if (item != null) Destroy(item.gameObject);
        model.Visible = false;
    }

    private void _setToInView(Int2 coord)
    {
        if (_collection == null || _items.ContainsKey(coord)) return;
        var m = _collection.GetNoRangeCheck(coord);
        if (m == null || m.Coord != coord) return;
        m.QueuedToSpawn = true;
        var go = new GameObject("Mvg_" + (m.Def != null ? m.Def.name : "?"));
        go.transform.SetParent(transform, false);
        var item = go.AddComponent<MvgViewItem>();
        item.Init(m);
        _items[coord] = item;
        m.QueuedToSpawn = false;
        m.Visible = true;
        // An object seen for the first time becomes In_View once it is on screen (the item commits it).
        if (m.GetState() == MvgModel.States.Inactive && m.GetQueuedStateChange() == MvgModel.States.None)
            m.ChangeState(MvgModel.States.In_View, true);
    }

    private void _setToNotInView(Int2 coord)
    {
        if (!_items.TryGetValue(coord, out var item)) return;
        _items.Remove(coord);
        var m = item != null ? item.GetModel() : null;
        if (m != null) m.Visible = false;
        if (item != null) Destroy(item.gameObject);
    }
}

// One drawn map object: commits its queued state when the player sees it and does what its kind does when used.
public partial class MvgViewItem : MonoBehaviour
{
    private MvgModel _model;
    private float _nextTenth;
    public Sel Selectable;

    public MvgModel GetModel() => _model;

    internal void Init(MvgModel model)
    {
        _model = model;
        transform.position = GridCollectionUtils.GridCoordToWorldCoord(model.Coord);
        gameObject.AddComponent<SpriteRenderer>();
        Selectable = gameObject.AddComponent<Sel>();
        Selectable.DoProximity = true;
        switch (model.Def != null ? model.Def.Kind : MvgKinds.Chest)
        {
            case MvgKinds.GoldenChest: gameObject.AddComponent<GoldenChestMvgViewItem>().Init(this); break;
            case MvgKinds.ScrollCamp: gameObject.AddComponent<NeutralScrollSelectA>().Init(this); break;
            case MvgKinds.TractorCamp: gameObject.AddComponent<NeutralTractorSelectA>().Init(this); break;
            case MvgKinds.UpgradeCamp: gameObject.AddComponent<NeutralSelectUpgradeAMvgViewItem>().Init(this); break;
            case MvgKinds.ShepherdCamp: gameObject.AddComponent<NeutralShepherdMvgViewItem>().Init(this); break;
            case MvgKinds.DroneCamp: gameObject.AddComponent<MultiDroneCampScript>().Init(this); break;
            default: Selectable.OnInteracted += _openChest; break;
        }
    }

    private void Update()
    {
        if (Time.time < _nextTenth) return;
        _nextTenth = Time.time + 0.1f;
        UpdateTenth();
    }

    // A queued change happens once the object is inside the (slightly shrunk) viewport, or near the player for proximity objects.
    public void UpdateTenth()
    {
        if (_model == null || _model.GetQueuedStateChange() == MvgModel.States.None) return;
        var p = PlayerComp.I;
        if (p == null) return;
        Vector2 wp = GridCollectionUtils.GridCoordToWorldCoord(_model.Coord);
        bool seen;
        if (_model.IsRevealByProximityToPlayer())
            seen = Vector2.Distance((Vector2)p.transform.position + new Vector2(0f, 0.5f), wp) < _model.GetRevealByProximityDist();
        else
        {
            var r = CameraHelper.GetViewportRect();
            float k = 1f - ConfigGame.I.MvgViewOnscreenStateChangeViewportConstrictPercent;
            seen = new Rect(r.center - r.size * k / 2f, r.size * k).Contains(wp);
        }
        if (seen) _model.CommitQueuedStateChange();
    }

    internal bool IsUsed() => _model == null || _model.Bool1 || _model.GetState() == MvgModel.States.Cleared;

    private void _openChest()
    {
        if (IsUsed())
        {
            InGameText.FloatUpFromPlayer("Vazio");
            return;
        }
        DropLootAndClear();
    }

    // Opening: the object's loot drops around it and it is cleared for good.
    internal void DropLootAndClear()
    {
        _model.CommitQueuedStateChange();
        Vector2 pos = transform.position;
        foreach (var def in _model.LootDefs.ToList())
            LootItemFuncs.DropAutoPickup(def, 1, pos);
        _model.LootDefs = new List<Atomicrops.Core.SoDb2.SoDb2Item>();
        _model.Bool1 = true;
        if (Fx.Db != null) Fx.Play(Fx.Db.Poof, pos);
        _model.ChangeState(MvgModel.States.Cleared, false);
    }
}

// The golden chest: opens with a short animation, then drops its loot.
public partial class GoldenChestMvgViewItem : MonoBehaviour
{
    private MvgViewItem _item;
    private bool _opening;

    internal void Init(MvgViewItem item)
    {
        _item = item;
        item.Selectable.OnInteracted += _onInteracted;
    }

    private void _onInteracted()
    {
        if (_opening) return;
        if (_item.IsUsed())
        {
            InGameText.FloatUpFromPlayer("Vazio");
            return;
        }
        StartCoroutine(_open());
    }

    private IEnumerator _open()
    {
        _opening = true;
        yield return new WaitForSeconds(0.5f);
        _onOpenComplete();
    }

    private void _onOpenComplete()
    {
        _opening = false;
        if (_item != null && !_item.IsUsed()) _item.DropLootAndClear();
    }
}

namespace Atomicrops.Game.GeoSystem
{
    // Neutral camps: using the camp shows its loot as choices; picking one clears the camp.
    public abstract partial class NeutralCampBase : MonoBehaviour
    {
        protected List<LootItem> _loots = new List<LootItem>();
        protected bool _lootCreated;
        protected MvgViewItem _mvgViewItem;

        internal void Init(MvgViewItem item)
        {
            _mvgViewItem = item;
            item.Selectable.OnInteracted += _onCampInteracted;
            item.GetModel().OnStateChanged += _onStateChanged;
            Refresh();
        }

        private void OnDestroy()
        {
            var m = _mvgViewItem != null ? _mvgViewItem.GetModel() : null;
            if (m != null) m.OnStateChanged -= _onStateChanged;
            DespawnLoots();
        }

        private void _onStateChanged(MvgModel m) => Refresh();

        protected abstract void Refresh();

        private void _onCampInteracted()
        {
            var m = _mvgViewItem.GetModel();
            if (_mvgViewItem.IsUsed())
            {
                InGameText.FloatUpFromPlayer("Vazio");
                return;
            }
            m.CommitQueuedStateChange();
            m.ChangeState(MvgModel.States.Activated, false);
        }

        protected void _assureLootCreated()
        {
            if (_lootCreated || _mvgViewItem == null || _mvgViewItem.IsUsed()) return;
            _lootCreated = true;
            _loots.Clear();
            var defs = _mvgViewItem.GetModel().LootDefs;
            for (int i = 0; i < defs.Count; i++)
            {
                var offset = new Vector2((i - (defs.Count - 1) / 2f) * 1.5f, -1.5f);
                var li = LootItemFuncs.DropSelectable(new LootModel(defs[i], 1), transform.position, offset);
                if (li == null) continue;
                li.OnPickup = _onLootPicked;
                SetupLoot(li);
                _loots.Add(li);
            }
        }

        protected virtual void SetupLoot(LootItem li) { }

        // The common part of every camp's refresh: loot shown while the camp is up, usable once it is activated.
        protected void RefreshLoots()
        {
            var m = _mvgViewItem != null ? _mvgViewItem.GetModel() : null;
            if (m == null) return;
            if (_mvgViewItem.IsUsed())
            {
                DespawnLoots();
                return;
            }
            _assureLootCreated();
            bool on = m.GetState() == MvgModel.States.Activated;
            foreach (var li in _loots)
            {
                if (li == null) continue;
                if (on) li.EnableInteraction();
                else li.DisableInteraction();
            }
        }

        private void _onLootPicked(LootModel lm, LootItem.LootEventArgs args)
        {
            var m = _mvgViewItem != null ? _mvgViewItem.GetModel() : null;
            if (m == null) return;
            m.Bool1 = true;
            m.DidCampClearSound = true;
            if (lm?.LootDef != null) m.UpgradeDefsCheckedOut.Add(lm.LootDef);
            m.LootDefs = new List<Atomicrops.Core.SoDb2.SoDb2Item>();
            DespawnLoots();
            m.ChangeState(MvgModel.States.Cleared, false);
        }

        private void DespawnLoots()
        {
            foreach (var li in _loots)
                if (li != null && li.gameObject.activeInHierarchy && li.GetModel() != null) li.Despawn();
            _loots.Clear();
            _lootCreated = false;
        }
    }

    public partial class NeutralScrollSelectA : NeutralCampBase
    {
        protected override void Refresh() => _refresh();
        private void _refresh() => RefreshLoots();
    }

    public partial class NeutralTractorSelectA : NeutralCampBase
    {
        protected override void Refresh() => _refresh();
        private void _refresh() => RefreshLoots();
    }

    // The upgrade camp's choices hop in place until taken.
    public partial class NeutralSelectUpgradeAMvgViewItem : NeutralCampBase
    {
        protected override void Refresh() => _refresh();
        private void _refresh() => RefreshLoots();
        protected override void SetupLoot(LootItem li) => li.StartHop();
    }

    // The shepherd's choices stay locked (forced off, nothing else) until the shepherd is talked to.
    public partial class NeutralShepherdMvgViewItem : NeutralCampBase
    {
        protected override void Refresh() => _refresh();

        private void _refresh()
        {
            RefreshLoots();
            var m = _mvgViewItem != null ? _mvgViewItem.GetModel() : null;
            bool talked = m != null && m.GetState() == MvgModel.States.Activated;
            foreach (var li in _loots)
            {
                if (li == null) continue;
                li.EnableInteraction();
                if (talked) li.DisableForceNoInteraction();
            }
        }

        protected override void SetupLoot(LootItem li) => li.ForceNoInteraction = true;
    }

    // The drone camp: used once (Bool1), then its glyph hides and it can no longer be selected.
    public partial class MultiDroneCampScript : MonoBehaviour
    {
        public GameObject Glyph;
        private MvgModel _model;
        private MvgViewItem _mvgItem;
        private Sel _sel;

        internal void Init(MvgViewItem item)
        {
            _mvgItem = item;
            _sel = item.Selectable;
            Glyph = new GameObject("Glyph");
            Glyph.transform.SetParent(transform, false);
            Glyph.AddComponent<SpriteRenderer>();
            _sel.OnInteracted += _onInteracted;
            item.GetModel().OnStateChanged += _onStateChanged;
            _refreshState();
        }

        private void OnDestroy()
        {
            var m = _mvgItem != null ? _mvgItem.GetModel() : null;
            if (m != null) m.OnStateChanged -= _onStateChanged;
        }

        private void _onStateChanged(MvgModel m) => _refreshState();

        private void _onInteracted()
        {
            if (_mvgItem == null || _mvgItem.IsUsed()) return;
            _mvgItem.DropLootAndClear();
            _refreshState();
        }

        private void _refreshState()
        {
            if (_model == null && _mvgItem != null) _model = _mvgItem.GetModel();
            if (_model == null) return;
            bool used = _model.Bool1;
            if (Glyph != null) Glyph.SetActive(!used);
            if (used) _sel.Pause();
            else _sel.Resume();
        }
    }
}

// The camera's view in cells.
public partial class TileViewport : MonoBehaviour
{
    private static Vector2 CellSize() =>
        GridCollectionUtils.GridCoordToWorldCoord(new Int2(1, 1)) - GridCollectionUtils.GridCoordToWorldCoord(new Int2(0, 0));

    public Int2 CalculateSizeBasedOnCamera()
    {
        var r = CameraHelper.GetViewportRect();
        var c = CellSize();
        return new Int2(Mathf.CeilToInt(r.width / Mathf.Max(0.01f, c.x)), Mathf.CeilToInt(r.height / Mathf.Max(0.01f, c.y)));
    }

    // Visible: inside the camera's rect grown by one cell on each side.
    public bool IsCoordVisible(Int2 coord)
    {
        var r = CameraHelper.GetViewportRect();
        var c = CellSize();
        return new Rect(r.x - c.x, r.y - c.y, r.width + 2f * c.x, r.height + 2f * c.y)
            .Contains(GridCollectionUtils.GridCoordToWorldCoord(coord));
    }
}

namespace Atomicrops.Core.GridSystem
{
    public static partial class BarrierUtils
    {
        public static Int2 WorldPointToGridCoord(Vector2 p) => GridCollectionUtils.WorldPointToGridCoord(p);
    }
}
