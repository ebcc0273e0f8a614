// Game stand-in (combat): what puts agents in the world: night waves, the farm's zones, hunters and the loot goblin;
// and the small player-side helpers (one-use items, stepping on weed sprouts).
using System.Collections.Generic;
using Atomicrops.Core;
using Atomicrops.Core.ModelViewAgent2;
using Atomicrops.Game.Data;
using Atomicrops.Game.EnemySystem;
using Atomicrops.Game.ParamsSystem;
using Atomicrops.Game.Player;
using Atomicrops.Game.Scenes.Farm;
using UnityEngine;

namespace Atomicrops.Game.NightWaves2
{
    // At night, waves of enemies come at the player: a few at the start of each wave, more each wave.
    public partial class NightWaves2Manager : SharedLib.SingletonSceneScope<NightWaves2Manager>
    {
        public int Waves = 3;
        public float WaveDuration = 15f;
        public float FinalWaveDuration = 25f;
        public float SpawnRadius = 12f;
        public int Spawned;
        private bool _running;
        private int _currentWave;
        private int _totalWaves;
        private float _timeToNextWave;
        private float _waveDuration;
        private float _finalWaveduration;

        public bool IsRunning() => _running;
        public int GetCurrentWave() => _currentWave;

        private void OnEnable() => DayNightSystem.OnPhaseChanged += OnPhase;
        private void OnDisable() => DayNightSystem.OnPhaseChanged -= OnPhase;

        private void OnPhase(DayNightSystem.States phase)
        {
            if (phase == DayNightSystem.States.Night) StartWaves();
            else if (phase != DayNightSystem.States.Night) _running = false;
        }

        public void StartWaves()
        {
            _running = true;
            _currentWave = 0;
            _totalWaves = Waves;
            _waveDuration = WaveDuration;
            _finalWaveduration = FinalWaveDuration;
            _timeToNextWave = 0f;
        }

        private void Update() => _updateWaves();

        private void _updateWaves()
        {
            if (!_running) return;
            _timeToNextWave -= Time.deltaTime;
            if (_timeToNextWave > 0f) return;
            if (_currentWave >= _totalWaves)
            {
                _running = false;
                return;
            }
            _currentWave++;
            int n = Mathf.Min(NightWavesUtils.GetGlobalNightWaveCap(), 1 + _currentWave);
            var defs = GameStub.CombatCatalog.NightEnemies;
            Vector2 center = AiWorldQuery.GetPlayerOrCameraPosition();
            for (int i = 0; i < n && defs.Count > 0; i++)
            {
                Vector2 dir = Quaternion.Euler(0f, 0f, Random.Range(0f, 360f)) * Vector3.right;
                SpawnEnemy(defs[Random.Range(0, defs.Count)], center + dir * SpawnRadius);
            }
            _timeToNextWave = _currentWave >= _totalWaves ? _finalWaveduration : _waveDuration;
        }

        // One wave enemy: aggro from the start, tougher in later waves. Null when the collection is full.
        public MvaAgentModel3 SpawnEnemy(MvaAgentDef3 def, Vector2 pos)
        {
            var m = new MvaAgentModel3(def, pos, 1f + 0.25f * Mathf.Max(0, _currentWave - 1));
            m.SetIsAlwaysAggro(true);
            var w = Mvw.GetMva(MvwTypes.NightWaves);
            if (w == null || !w.GetCollection().AddSafe(m)) return null;
            Spawned++;
            return m;
        }
    }
}

public static partial class NightWavesUtils
{
    // How many enemies a night wave may bring at most (more later in the year).
    public static int GetGlobalNightWaveCap() => 3 + GameDate.GetSeasonInt();
}

// At the day's start, each zone of the farm gets its ambient enemies back up to their number.
public partial class FarmZoneSpawner : MonoBehaviour
{
    public List<Vector2> Zones = new List<Vector2> { new Vector2(24f, 16f), new Vector2(-24f, 14f), new Vector2(12f, -24f) };
    public int PerZone = 2;
    public float ZoneRadius = 3f;

    private void OnEnable() => FarmSceneManager.DayStarting += PopulateDaily;
    private void OnDisable() => FarmSceneManager.DayStarting -= PopulateDaily;

    public void PopulateDaily()
    {
        for (int i = 0; i < Zones.Count; i++) _populateElement(i);
    }

    private void _populateElement(int zoneIdx)
    {
        var w = Mvw.GetMva(MvwTypes.Ambient);
        var defs = GameStub.CombatCatalog.AmbientEnemies;
        if (w == null || defs.Count == 0) return;
        int have = 0;
        foreach (var m in w.GetCollection().GetCollection()) if (m != null && m.RoomIdx == zoneIdx) have++;
        int want = Mathf.RoundToInt(PerZone * (1f + LiveParams.Meta.IncreaseAmbientEnemies));
        for (int i = have; i < want; i++)
        {
            var m = new MvaAgentModel3(defs[(zoneIdx + i) % defs.Count], Zones[zoneIdx] + Random.insideUnitCircle * ZoneRadius) { RoomIdx = zoneIdx };
            if (!w.GetCollection().AddSafe(m)) return;
        }
    }
}

// At night, hunters come after the player on the farm from time to time.
public partial class HunterSystem : MonoBehaviour
{
    public float Interval = 45f;
    public int MaxAlive = 3;
    public float Distance = 15f;
    private float _next;

    private void OnEnable() => _next = Time.time + Interval;

    private void Update() => _update();

    private void _update()
    {
        if (Time.time < _next || DayNightSystem.I.GetState() != DayNightSystem.States.Night) return;
        _next = Time.time + Interval / (1f + Mathf.Max(0f, LiveParams.Meta.HunterFreqMult));
        var w = Mvw.GetMva(MvwTypes.Hunters);
        var def = GameStub.CombatCatalog.Hunter;
        if (w == null || def == null) return;
        int n = Mathf.Min(MaxAlive - w.GetCollection().GetCount(), Mathf.RoundToInt(1f + LiveParams.Meta.IncreaseHunterEnemies));
        Vector2 at = AiWorldQuery.GetPlayerOrCameraPosition();
        for (int i = 0; i < n; i++)
        {
            var m = new MvaAgentModel3(def, at + (Vector2)(Quaternion.Euler(0f, 0f, Random.Range(0f, 360f)) * Vector3.right) * Distance);
            m.SetIsAlwaysAggro(true);
            if (!w.GetCollection().AddSafe(m)) return;
        }
    }
}

// The loot goblin: one a day on the farm, carrying money.
public partial class LootGoblinSpawner : MonoBehaviour
{
    public Vector2 At = new Vector2(-10f, -10f);

    private void OnEnable() => FarmSceneManager.DayStarting += Refresh;
    private void OnDisable() => FarmSceneManager.DayStarting -= Refresh;

    public void Refresh()
    {
        var w = Mvw.GetMva(MvwTypes.Goblins);
        var def = GameStub.CombatCatalog.Goblin;
        if (w == null || def == null || w.GetCollection().GetCount() > 0) return;
        w.GetCollection().AddSafe(new MvaAgentModel3(def, At));
    }
}

// The player's one-use items: the first one held is used (its loot applied) on the use key.
public partial class OneUseItemController : MonoBehaviour
{
    public KeyCode UseKey = KeyCode.Q;
    public int Used;

    private void Update()
    {
        if (Input.GetKeyDown(UseKey)) _useItem();
    }

    private void _useItem()
    {
        var ids = GameData.I.OneUseItems.GetCollection();
        if (ids.Count == 0) return;
        int id = ids[0];
        GameData.I.OneUseItems.Remove(id);
        var def = Atomicrops.Core.SoDb2.SoDb2.GetItem(id);
        if (def != null) Atomicrops.Game.Loot.LootApply.ApplyWithFx(new Atomicrops.Game.Loot.LootModel(def, 1), transform.position);
        Used++;
    }
}

// Walking over weed sprouts crushes them.
public partial class WeedSproutCrusher : MonoBehaviour
{
    public int Crushed;
    private Int2 _last = new Int2(int.MinValue, 0);

    private void Update()
    {
        var c = GridCollectionUtils.WorldPointToGridCoord(transform.position);
        if (c == _last) return;
        _last = c;
        var weeds = GameData.I.Weeds;
        var w = weeds != null ? weeds.Get(c) : null;
        if (w == null || w.Stage > 0) return;
        weeds.Remove(c, Atomicrops.Crops.WeedRemoveReason.Cut, Atomicrops.Crops.WeedCutSource.Step, null, Vector2.zero);
        Crushed++;
    }
}

// Counts the steps taken through weeds (what the footstep rustle plays on).
public partial class WeedStep : MonoBehaviour
{
    public int Steps;
    private Int2 _last = new Int2(int.MinValue, 0);

    private void Update()
    {
        var c = GridCollectionUtils.WorldPointToGridCoord(transform.position);
        if (c == _last) return;
        _last = c;
        var weeds = GameData.I.Weeds;
        if (weeds != null && weeds.Get(c) != null) Steps++;
    }
}
