using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AtomicropsOnline.Coop;
using AtomicropsOnline.Net;
using Atomicrops.Core.SoDb2;
using Atomicrops.Crops;
using Atomicrops.Game.Crops;
using Atomicrops.Game.Data;
using UnityEngine;

namespace AtomicropsOnline.Sync;

/// <summary>
/// Periodically the host sends a fingerprint of the shared world, and the
/// player compares to its own copy. When the two differ, the player is
/// shown WHICH part differs and how far, so a break that would otherwise
/// read as a silent gameplay problem is at least visible and reportable.
///
/// This does NOT try to repair anything: the fix belongs in whichever sync
/// path is missing.
/// </summary>
internal class WorldCheck
{
    /// <summary>
    /// Set by the constructor, so the most recently built instance is the one reached statically.
    /// </summary>
    internal static WorldCheck Instance;
    /// <summary>Short text shown on the HUD: which parts of the world are
    /// different. Empty when both sides agree.</summary>
    internal string Status { get; private set; } = "";

    // The names that differed on the last comparison, kept so a report can
    // say which part diverged and by how much.
    private readonly HashSet<string> _lastDiff = new();
    // Each part is reported a few times at most, so the log is not flooded
    // while the divergence persists.
    private readonly Dictionary<string, int> _logged = new();
    // Repair counters seen on the last comparison, per part.
    private readonly Dictionary<string, int> _fixesSeen = new();
    /// <summary>
    /// Consecutive comparisons in which a repair counter rose, reset to zero by any comparison
    /// where it did not.
    /// </summary>
    private readonly Dictionary<string, int> _fixStreak = new();

    /// <summary>Forget the last comparison (when leaving a world).</summary>
    internal void Clear()
    {
        _lastDiff.Clear();
        // _logged, _fixesSeen and _fixStreak are kept, so warning limits and streaks carry over to
        // the next world.
        Status = "";
    }

    // Every this many seconds. It is one small packet and cheap to compute.
    private const float Interval = 5f;

    private readonly NetSession _net;
    private float _next;

    public WorldCheck(NetSession net)
    {
        Instance = this;
        _net = net;
        _net.OnGamePacket += HandlePacket;
    }

    public void Tick()
    {
        if (!CoopState.HostReplicating) return;
        if (RunSync.CurrentSceneKind() != SceneKind.Farm) return;
        if (Time.unscaledTime < _next) return;
        // Unscaled time keeps the interval at 5 real seconds while the game is paused or slowed.
        _next = Time.unscaledTime + Interval;

        var parts = Compute();
        var w = PacketIO.Begin(PacketType.WorldCheck, out var ms);
        // The count goes out as one byte, which is enough because Compute yields at most seven
        // parts.
        w.Write((byte)parts.Count);
        foreach (var p in parts)
        {
            w.Write(p.Name);
            w.Write(p.Count);
            w.Write(p.Hash);
        }
        _net.SendToPeer(ms, reliable: true);
    }

    private void HandlePacket(PacketType type, BinaryReader r)
    {
        if (type != PacketType.WorldCheck) return;
        // The whole packet is read before the early returns below, so the reader always ends at
        // the packet's end.
        int n = r.ReadByte();
        var theirs = new List<Part>(n);
        for (int i = 0; i < n; i++)
            theirs.Add(new Part { Name = r.ReadString(), Count = r.ReadInt32(), Hash = r.ReadInt32() });

        // Comparing before the guest's farm is ready would flag a half-loaded world as divergent.
        if (!CoopState.ClientFollower || !RunSync.ClientSceneReady) return;
        if (RunSync.CurrentSceneKind() != SceneKind.Farm) return;

        var mine = Compute().ToDictionary(p => p.Name);
        var diff = new HashSet<string>();
        foreach (var t in theirs)
        {
            // A part missing here counts as differing, and then m is default, so the warning shows
            // 0 for the guest.
            if (!mine.TryGetValue(t.Name, out var m) || m.Count != t.Count || m.Hash != t.Hash)
            {
                // A part is reported only on its second differing comparison in a row, about 10
                // seconds, so a change still in flight is not flagged.
                if (_lastDiff.Contains(t.Name))
                {
                    diff.Add(t.Name);
                    _logged.TryGetValue(t.Name, out var shown);
                    // At most three warnings per part for the life of this object.
                    if (shown < 3)
                    {
                        _logged[t.Name] = shown + 1;
                        Plugin.Log.LogWarning(
                            $"[Divergência] {t.Name}: host {t.Count} (código {t.Hash}), "
                            + $"convidado {m.Count} (código {m.Hash})."
                            + (t.Name == "objetos do mapa"
                                ? " Mudados aqui sem combinar:" + MapSync.DescribeUnsent()
                                : ""));
                    }
                }
                _lastDiff.Add(t.Name);
            }
            else
            {
                // One matching comparison restarts the two-in-a-row requirement.
                _lastDiff.Remove(t.Name);
            }
        }

        // Repair counters are checked too: a repair that keeps running on
        // every comparison is flagged even when the counts agree.
        var farm = Plugin.Farm;
        if (farm != null)
        {
            CheckFixing("plantas", farm.CropFixes, diff);
            CheckFixing("terra arada", farm.SoilFixes, diff);
            CheckFixing("crosta", farm.CrustFixes, diff);
            CheckFixing("ervas", farm.WeedFixes, diff);
        }
        if (Plugin.Map != null) CheckFixing("objetos do mapa", Plugin.Map.FullFixes, diff);

        // An empty set yields "", which reads as agreement.
        Status = diff.Count == 0 ? "" : string.Join(", ", diff.ToArray());
    }

    // A repair that keeps finding something on every comparison is the repair
    // being wrong, not the world being damaged.
    private void CheckFixing(string name, int total, HashSet<string> diff)
    {
        _fixesSeen.TryGetValue(name, out var before);
        _fixesSeen[name] = total;
        _fixStreak.TryGetValue(name, out var streak);
        // Totals 0, 2, 3 on successive comparisons give streaks 0, 1, 2, and only the third is
        // flagged.
        streak = total > before ? streak + 1 : 0;
        _fixStreak[name] = streak;
        if (streak < 2) return;
        diff.Add(name + " (corrigindo sem parar)");
        int shown;
        // The "fix:" prefix keeps these limits apart from the part names in the same dictionary.
        _logged.TryGetValue("fix:" + name, out shown);
        if (shown < 3)
        {
            _logged["fix:" + name] = shown + 1;
            Plugin.Log.LogWarning(
                $"[Divergência] {name}: o resumo do host está corrigindo o convidado a cada conferência (total {total})."
            );
        }
    }

    /// <summary>One compared part of the world: its name, how many things it
    /// holds and a hash over them.</summary>
    private struct Part { public string Name; public int Count; public int Hash; }

    private static List<Part> Compute()
    {
        var parts = new List<Part>();
        var data = CoopState.Data;
        // Without data the host sends zero parts and the guest compares nothing.
        if (data == null) return parts;
        try
        {
            int count = 0, hash = 0;
            var crops = data.CropSystemData?.Crops?.GetAll();
            if (crops != null)
                foreach (var c in crops)
                {
                    count++;
                    // Summing makes the hash independent of iteration order on either side, and
                    // overflow wraps in the default unchecked context.
                    hash += Cell(c.Coord) * 31
                        + (c.GetDef() != null ? c.GetDef().GetId() : 0) * 7
                        + (c.IsLarge ? 1 : 0);
                }
            parts.Add(new Part { Name = "plantas", Count = count, Hash = hash });

            count = 0; hash = 0;
            var soil = data.CropSystemData?.Soil?.GetAll();
            if (soil != null)
                foreach (var s in soil)
                {
                    count++;
                    hash += Cell(s.Coord) * 31 + s.UsedTimes * 7 + (s.IsMoist() ? 1 : 0);
                }
            parts.Add(new Part { Name = "terra arada", Count = count, Hash = hash });

            var crust = data.SoilCrustCollection;
            count = 0; hash = 0;
            if (crust != null)
            {
                var size = crust.Size;
                for (int x = 0; x < size.x; x++)
                for (int y = 0; y < size.y; y++)
                {
                    if (crust.GetNoRangeCheck(new Int2(x, y)) != null)
                    {
                        count++;
                        // Crust contributes only which cells are occupied, not what is in them.
                        hash += Cell(new Int2(x, y));
                    }
                }
            }
            parts.Add(new Part { Name = "crosta", Count = count, Hash = hash });

            count = 0; hash = 0;
            var weeds = data.Weeds?.GetAll();
            if (weeds != null)
                foreach (var o in weeds)
                {
                    count++;
                    hash += Cell(o.Coord);
                }
            parts.Add(new Part { Name = "ervas", Count = count, Hash = hash });

            // The interactive things on the map, fingerprinted by MapSync.
            MapSync.Fingerprint(out count, out hash);
            parts.Add(new Part { Name = "objetos do mapa", Count = count, Hash = hash });

            // Currencies, then inventory counts of each item id.
            hash = data.Money.Get() * 31 + data.Roses.Get() * 7
                 + data.SeedKeys.Get() * 3 + (data.Fertilizer != null ? data.Fertilizer.Get() : 0);
            count = 0;
            if (data.Inventory != null)
            {
                foreach (var kv in data.Inventory._Items)
                {
                    if (kv.Key == null) continue;
                    // Count is the total number of items. For example 3 of id 5 plus 2 of id 8
                    // give count 5 and add 15 + 16 to the hash.
                    count += kv.Value;
                    hash += kv.Key.GetId() * kv.Value;
                }
            }
            parts.Add(new Part { Name = "recursos", Count = count, Hash = hash });
            // The hash is always 0, so only the number of monsters is compared.
            parts.Add(new Part
            {
                Name = "monstros",
                Count = AgentSync.CountWorldAgents(),
                Hash = 0,
            });
        }
        catch (Exception e)
        {
            // Parts computed before the exception are still returned. On the guest, any host part
            // missing from this list then counts as differing.
            Plugin.LogOnce("worldcheck", $"[WorldCheck] Falha calculando: {e.Message}");
        }
        return parts;
    }

    /// <summary>
    /// Multiplication binds before ^, so this is (x*73856093) ^ (y*19349663), and cell (0,0) hashes
    /// to 0.
    /// </summary>
    private static int Cell(Int2 c) => c.x * 73856093 ^ c.y * 19349663;
}
