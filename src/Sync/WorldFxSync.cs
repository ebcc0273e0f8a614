using System;
using System.IO;
using AtomicropsOnline.Coop;
using AtomicropsOnline.Net;
using UnityEngine;

namespace AtomicropsOnline.Sync;

/// <summary>
/// Things that happen on the shared world and are only drawn on the side
/// that ran them: the well pours and the rose's red danger areas. They carry
/// no inventory and no money, so nothing else notices.
/// </summary>
internal class WorldFxSync
{
    internal static WorldFxSync Instance;

    private readonly NetSession _net;
    /// <summary>
    /// Subscribes on construction, and the static Instance points at the latest one.
    /// </summary>
    public WorldFxSync(NetSession net) { Instance = this; _net = net; _net.OnGamePacket += HandlePacket; }

    internal enum Kind : byte { Well = 1 }

    internal void Send(Kind kind)
    {
        // Either side may send a well pour, while danger areas below go only from the host.
        if (!CoopState.Connected) return;
        var w = PacketIO.Begin(PacketType.WorldFx, out var ms);
        w.Write((byte)kind);
        _net.SendToPeer(ms, reliable: true);
    }

    /// <summary>Sends the red danger area the rose draws before it pulses or
    /// fires, so the other side draws it too.</summary>
    internal static void SendDangerRay(Vector2 pos, float width, float length, Vector2 dir, float dur)
    {
        if (Instance == null || !CoopState.HostReplicating) return;
        var w = PacketIO.Begin(PacketType.DangerZone, out var ms);
        // The write order must match the read order in HandlePacket.
        PacketIO.WriteVector2(w, pos);
        w.Write(width);
        w.Write(length);
        PacketIO.WriteVector2(w, dir);
        w.Write(dur);
        Instance._net.SendToPeer(ms, reliable: true);
    }

    private void HandlePacket(PacketType type, BinaryReader r)
    {
        if (type == PacketType.WorldFx)
        {
            var kind = r.ReadByte();
            // The kind byte is read even when it is unknown, and unknown kinds play nothing.
            if (kind == (byte)Kind.Well) PlayWell();
        }
        else if (type == PacketType.DangerZone)
        {
            var pos = PacketIO.ReadVector2(r);
            var width = r.ReadSingle();
            var length = r.ReadSingle();
            var dir = PacketIO.ReadVector2(r);
            var dur = r.ReadSingle();
            PlayDangerRay(pos, width, length, dir, dur);
        }
    }

    /// <summary>Draws the received danger area by calling the game's own
    /// method, with the patch below told not to send it back.</summary>
    private static void PlayDangerRay(Vector2 pos, float width, float length, Vector2 dir, float dur)
    {
        // Without this flag the postfix would send the received area straight back. The finally
        // clears it even if drawing throws.
        DangerRayPatch.Suppress = true;
        try
        {
            Atomicrops.Core.InGameWidget.InGameDangerRect.DisplayDangerRay(pos, width, length, dir, dur);
        }
        catch (Exception e)
        {
            Plugin.LogOnce("danger-ray-recv", "[DangerZone] Erro exibindo área de perigo: " + e.Message);
        }
        finally
        {
            DangerRayPatch.Suppress = false;
        }
    }

    /// <summary>Reproduce the well animation, the splash and the bucket sounds
    /// on this side.</summary>
    private static void PlayWell()
    {
        // If there is no well in the current scene, nothing is played.
        var well = SharedLib.SingletonSceneScope<Atomicrops.Game.Scenes.Farm.Devices.WellUnlimited>.I;
        if (well == null) return;
        var pos = well.transform.position;
        if (well._puppet != null)
        {
            well._puppet.Play("Action_nr", () =>
            {
                // The well may be destroyed before the animation ends, so it is checked again
                // inside the callback.
                if (well == null) return;
                if (well._puppet != null) well._puppet.Play("Idle");
                if (well._puppetUpper != null) well._puppetUpper.Play("Idle");
            });
        }
        if (well._puppetUpper != null) well._puppetUpper.Play("Action_nr");
        if (well.Bucket != null) well.Bucket.PlayOneShot(pos);
        if (well._wellSplash != null)
            SimplePool.Spawn(well._wellSplash, pos + new Vector3(0, 0.5f, 0), Quaternion.identity);
    }

}

/// <summary>When something enters the well and it is not paused, the pour
/// is sent to the other side. A remote player's collider does not trigger
/// the well here.</summary>
[HarmonyLib.HarmonyPatch(typeof(Atomicrops.Game.Scenes.Farm.Devices.WellUnlimited), "OnTriggerEnter2D")]
internal static class WellTriggerPatch
{
    static readonly HarmonyLib.AccessTools.FieldRef<Atomicrops.Game.Scenes.Farm.Devices.WellUnlimited, bool> PausedRef
        = HarmonyLib.AccessTools.FieldRefAccess<Atomicrops.Game.Scenes.Farm.Devices.WellUnlimited, bool>("_isPaused");
    private static bool Prefix(Atomicrops.Game.Scenes.Farm.Devices.WellUnlimited __instance, UnityEngine.Collider2D other)
    {
        // A remote player's collider is skipped entirely.
        if (other != null && other.GetComponentInParent<RemotePlayer>() != null) return false;
        // A paused well sends nothing, but the vanilla trigger still runs.
        if (!PausedRef(__instance)) WorldFxSync.Instance?.Send(WorldFxSync.Kind.Well);
        return true;
    }
}

/// <summary>Whenever the rose draws its red warning area on the host, the
/// same area is sent to the guest and drawn there too.</summary>
[HarmonyLib.HarmonyPatch(typeof(Atomicrops.Core.InGameWidget.InGameDangerRect), "DisplayDangerRay")]
internal static class DangerRayPatch
{
    /// <summary>Set while reproducing the area on this side, so the method
    /// below is not read as a new one to send back.</summary>
    internal static bool Suppress;

    private static void Postfix(Vector2 pos, float width, float length, Vector2 dir, float dur)
    {
        // Areas drawn on the guest, or replayed from the host, are never sent.
        if (Suppress || !CoopState.HostReplicating) return;
        WorldFxSync.SendDangerRay(pos, width, length, dir, dur);
    }
}

/// <summary>Around PantherAChannel0Swipe.Go on the host, AiTargeting is
/// entered with the panther's position and left afterwards.</summary>
[HarmonyLib.HarmonyPatch(typeof(PantherAChannel0Swipe), "Go")]
internal static class PantherAChannel0SwipePatch
{
    private static void Prefix(PantherAChannel0Swipe __instance)
    {
        if (!CoopState.IsHost || __instance == null) return;
        // Pairs with Exit in the postfix, so targeting only uses this position while Go runs.
        AiTargeting.Enter(__instance.transform.position);
    }

    private static void Postfix()
    {
        if (CoopState.IsHost) AiTargeting.Exit();
    }
}
