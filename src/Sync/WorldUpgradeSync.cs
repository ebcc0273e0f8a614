/*
 * Shares a client's world-affecting upgrades with the host. On the client follower, Tick gathers
 * the upgrades whose params touch farm, game-state, growth-speed or time-scale paths and sends
 * them reliably whenever their hash changes. On the host, HandlePacket filters them into the
 * static Guest table, and SetGuest recomputes the live params when that table changes. AfterApply,
 * reached through the ApplyUpgradeList postfix, then applies the guest's stacks on top of the
 * host's live params. Connecting or losing the peer clears the table.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Atomicrops.Core.SoDb2;
using Atomicrops.Core.Upgrades;
using Atomicrops.Game.Data;
using Atomicrops.Game.GameState;
using Atomicrops.Game.ParamsSystem;
using AtomicropsOnline.Coop;
using AtomicropsOnline.Net;
using SharedLib;
using UnityEngine;

namespace AtomicropsOnline.Sync;
internal class WorldUpgradeSync
{
    private const float CheckInterval = 2f;

    internal static WorldUpgradeSync Instance;

    private readonly NetSession _net;

    private float _nextCheck;

    private int _lastSentHash;

    private static readonly Dictionary<UpgradeDef, int> Guest = new();

    private static bool _applying;

    internal static int GuestCount => Guest.Count;

    public WorldUpgradeSync(NetSession net)
    {
        Instance = this;
        _net = net;
        _net.OnGamePacket += HandlePacket;
        _net.OnConnected += () =>
        {
            // Zeroing the hash makes the next Tick send even an empty list, whose hash is 17, so
            // the host starts from the client's current state.
            _lastSentHash = 0;
            SetGuest(new Dictionary<UpgradeDef, int>());
        };
        _net.OnPeerLost += () => SetGuest(new Dictionary<UpgradeDef, int>());
    }

    /// <summary>
    /// For example, "Farm.Yield" and "Meta.GrowthSpeedBonus" count and "Meta.Health" does not;
    /// under "Player." only the exact "Player.TimeScale" counts.
    /// </summary>
    internal static bool IsWorldPath(string path)
    {
        if (!string.IsNullOrEmpty(path))
        {
            if (path.StartsWith("Farm.") || path.StartsWith("GameState."))
            {
                return true;
            }
            if (path.StartsWith("Meta.") && path.Contains("GrowthSpeed"))
            {
                return true;
            }
            return path == "Player.TimeScale";
        }
        return false;
    }

    private static bool IsWorldUpgrade(UpgradeDef def, int stacks)
    {
        List<UpgradeParam> upgradeParams = def != null ? def.GetParams(stacks) : null;
        if (upgradeParams != null)
        {
            return upgradeParams.Any(p => p != null && IsWorldPath(p.Path));
        }
        return false;
    }

    public void Tick()
    {
        if (!CoopState.IsClient || !CoopState.ClientFollower || Time.unscaledTime < _nextCheck)
        {
            return;
        }
        _nextCheck = Time.unscaledTime + CheckInterval;
        GameData data = CoopState.Data;
        if (data != null && data.Upgrades != null)
        {
            // Sorting by id makes the hash independent of the order in which the stack collection
            // yields its entries.
            List<KeyValuePair<int, int>> list = (from kv in data.Upgrades.GetStackCollection()
                where IsWorldUpgrade(kv.Key, kv.Value)
                select new KeyValuePair<int, int>(kv.Key.GetId(), kv.Value) into kv
                orderby kv.Key
                select kv).ToList();
            int hash = 17;
            foreach (KeyValuePair<int, int> entry in list)
            {
                // One entry (id 5, 2 stacks) gives 17*31 + 35 + 2 = 564; int overflow wraps.
                hash = hash * 31 + entry.Key * 7 + entry.Value;
            }
            if (hash != _lastSentHash)
            {
                _lastSentHash = hash;
                BinaryWriter writer = PacketIO.Begin(PacketType.GuestUpgrades, out MemoryStream ms);
                // Packet layout: a ushort count, then an Int32 id and an Int32 stack count for
                // each entry.
                writer.Write((ushort)list.Count);
                foreach (KeyValuePair<int, int> entry in list)
                {
                    writer.Write(entry.Key);
                    writer.Write(entry.Value);
                }
                _net.SendToPeer(ms, reliable: true);
                Plugin.Log.LogInfo($"[Upgrades] Melhorias de mundo enviadas ao host: {list.Count}.");
            }
        }
    }

    private void HandlePacket(PacketType type, BinaryReader r)
    {
        if (type != PacketType.GuestUpgrades)
        {
            return;
        }
        int count = r.ReadUInt16();
        Dictionary<UpgradeDef, int> upgrades = new Dictionary<UpgradeDef, int>();
        List<string> names = new List<string>();
        // Every entry is read even when it is skipped, so the stream stays aligned. Unknown ids
        // and non-world upgrades are dropped, and a repeated id keeps its last value.
        for (int i = 0; i < count; i++)
        {
            int id = r.ReadInt32();
            int value = r.ReadInt32();
            UpgradeDef def = SoDb2Utils.GetItem<UpgradeDef>(id);
            if (def != null && IsWorldUpgrade(def, value))
            {
                upgrades[def] = value;
                names.Add(def.name + "x" + value);
            }
        }
        // Only the host stores the list; any other peer reads the packet and then ignores it.
        if (CoopState.IsHost)
        {
            Plugin.Log.LogInfo("[Upgrades] Melhorias de mundo do convidado: " + ((names.Count == 0) ? "nenhuma" : string.Join(", ", names.ToArray())) + ".");
            SetGuest(upgrades);
        }
    }

    private static void SetGuest(Dictionary<UpgradeDef, int> dict)
    {
        // Recomputing only when the contents differ avoids rebuilding the live params for every
        // identical packet.
        if (dict.Count != Guest.Count || dict.Any((KeyValuePair<UpgradeDef, int> kv) => !Guest.TryGetValue(kv.Key, out var value) || value != kv.Value))
        {
            Guest.Clear();
            foreach (KeyValuePair<UpgradeDef, int> item in dict)
            {
                Guest[item.Key] = item.Value;
            }
            Recompute();
        }
    }

    private static void Recompute()
    {
        Params gameParams = SingletonScriptableObject<Params>.I;
        if (gameParams != null && SingletonScriptableObject<GameData>.I != null)
        {
            try
            {
                gameParams.CopyInitToLiveParamsAndRunUpgrades();
                TimeManager timeManager = SinglePrefab<TimeManager>.I;
                // Skipped while Time.timeScale is zero, so a stopped clock is left as it is.
                if (timeManager != null && Time.timeScale > 0f)
                {
                    timeManager.SetTimeScale(LiveParams.Player.TimeScale);
                }
            }
            catch (Exception ex)
            {
                Plugin.LogOnce("upgrades-recompute", "[Upgrades] Falha recalculando parâmetros: " + ex.Message);
            }
        }
    }

    internal static void AfterApply(object paramsObj)
    {
        // _applying stops the nested ApplyUpgradeList call below from re-entering through the
        // postfix and applying the guest list a second time.
        if (_applying || Guest.Count == 0 || !CoopState.IsHost)
        {
            return;
        }
        Params gameParams = SingletonScriptableObject<Params>.I;
        // Only the live params object gets the guest's stacks; other calls to ApplyUpgradeList
        // pass through unchanged.
        if (gameParams != null && paramsObj == gameParams.Live)
        {
            _applying = true;
            try
            {
                // A copy of Guest is passed, so the call works on a snapshot of the table.
                UpgradeRunner.ApplyUpgradeList(new Dictionary<UpgradeDef, int>(Guest), paramsObj);
            }
            finally
            {
                _applying = false;
            }
        }
    }
}
