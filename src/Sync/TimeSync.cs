/*
 * Harmony patches route local time changes, phase changes, end of night and token pauses into
 * TimeSync, whose single instance listens to the session's game packets. On the host, Tick sends a
 * TimeSync packet every 0.25 s of unscaled time while in the farm scene, and explicit changes send
 * one reliably. The guest copies durations and wave fields, eases its clock toward the host's, and
 * changes phase only through PhaseChange packets applied inside CoopState.Remote. Static flags set
 * around calls, such as InEndNight and _applyingPartnerTime, tell the patches when to stay quiet.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Atomicrops.Game.Data;
using Atomicrops.Game.GameState;
using Atomicrops.Game.NightWaves2;
using Atomicrops.Game.Player;
using Atomicrops.Game.Scenes.Farm;
using AtomicropsOnline.Coop;
using AtomicropsOnline.Net;
using HarmonyLib;
using SharedLib;
using UnityEngine;

namespace AtomicropsOnline.Sync
{
    /// <summary>
    /// Replica o dia (relógio, fase) e as ondas da noite do host no convidado. Mudanças de tempo
    /// feitas no convidado (FastForward/AddTime) vão ao host, que as aplica e retransmite.
    /// </summary>
    [HarmonyPatch(typeof(DayNightUtils), "FastForward")]
    internal static class TimeFastForwardPatch
    {
        /// <summary>
        /// Returning false skips the game's FastForward; OnLocalTimeChange decides whether it runs
        /// here or is forwarded.
        /// </summary>
        static bool Prefix(float time) { return TimeSync.OnLocalTimeChange(TimeSync.TimeFastForward, time); }
    }

    [HarmonyPatch(typeof(DayNightUtils), "AddTime")]
    internal static class TimeAddPatch
    {
        static bool Prefix(float amount) { return TimeSync.OnLocalTimeChange(TimeSync.TimeAddTime, amount); }
        /// <summary>
        /// Harmony runs this postfix even when the prefix skipped the original. So the host sends a
        /// reliable clock packet after every AddTime call instead of waiting for the next tick.
        /// </summary>
        static void Postfix() { if (CoopState.IsHost) TimeSync.Instance?.SendTime(true); }
    }

    [HarmonyPatch(typeof(NightWaves2Manager), "_updateWaves")]
    internal static class ClientNightWavesPatch
    {
        /// <summary>
        /// The guest never advances waves itself; its wave fields change only through ApplyWaves.
        /// </summary>
        static bool Prefix() { return !CoopState.ClientFollower; }
    }

    [HarmonyPatch(typeof(DayNightSystem), "GoToPhase")]
    internal static class DayNightGoToPhasePatch
    {
        static void Postfix(DayNightSystem.States phase) { if (CoopState.IsHost) TimeSync.OnHostGoToPhase(phase); }
    }

    [HarmonyPatch(typeof(FarmSceneManager), "DoEndNight")]
    internal static class FarmDoEndNightPatch
    {
        /// <summary>
        /// While this flag is set, OnHostGoToPhase sends nothing. The phase changes made inside
        /// DoEndNight therefore reach the guest as one PhaseEndNight rather than as separate
        /// GoToPhase packets.
        /// </summary>
        static void Prefix() { TimeSync.InEndNight = true; }
        static void Postfix() { TimeSync.InEndNight = false; if (CoopState.IsHost) TimeSync.OnHostEndNight(); }
        /// <summary>
        /// Clears the flag if DoEndNight throws, because the postfix would not run and every later
        /// host phase change would be dropped. The exception is rethrown unchanged.
        /// </summary>
        static Exception Finalizer(Exception __exception) { TimeSync.InEndNight = false; return __exception; }
    }

    /// <summary>
    /// Num jogo conectado o tempo é compartilhado: pausas com token (telas de upgrade/recompensa,
    /// exceto o menu de pausa) não param o relógio; o jogador fica inalvejável enquanto a tela está aberta.
    /// </summary>
    [HarmonyPatch(typeof(TimeManager), "Pause")]
    internal static class TimeManagerPausePatch
    {
        static bool Prefix(MonoBehaviour token)
        {
            // Null tokens and the pause menu fall through to the game's own pause. Any other token
            // while connected only makes the player untargetable and leaves the clock running.
            if (CoopState.Connected && token != null && !(token is UiScreenPause))
            {
                TimeSync.OnUpgradePause(token);
                return false;
            }
            return true;
        }
    }

    [HarmonyPatch(typeof(TimeManager), "Unpause")]
    internal static class TimeManagerUnpausePatch
    {
        static bool Prefix(MonoBehaviour token)
        {
            // Same test as in Pause, so each token intercepted there is removed here and never
            // reaches the game's Unpause.
            if (CoopState.Connected && token != null && !(token is UiScreenPause))
            {
                TimeSync.OnUpgradeUnpause(token);
                return false;
            }
            return true;
        }
    }

    internal class TimeSync
    {
        /// <summary>
        /// Seconds between periodic sends, about four packets per second.
        /// </summary>
        private const float SendInterval = 0.25f;

        /// <summary>
        /// Ref accessors into private fields, resolved once. SendTime reads through them, and
        /// ApplyTime and ApplyWaves assign through them.
        /// </summary>
        private static readonly AccessTools.FieldRef<DayNightSystem, float> TempDawn = AccessTools.FieldRefAccess<DayNightSystem, float>("PhaseDurationTempDawn");
        private static readonly AccessTools.FieldRef<DayNightSystem, float> TempDay = AccessTools.FieldRefAccess<DayNightSystem, float>("PhaseDurationTempDay");
        private static readonly AccessTools.FieldRef<DayNightSystem, float> TempDusk = AccessTools.FieldRefAccess<DayNightSystem, float>("PhaseDurationTempDusk");
        private static readonly AccessTools.FieldRef<DayNightSystem, float> TempNight = AccessTools.FieldRefAccess<DayNightSystem, float>("PhaseDurationTempNight");
        private static readonly AccessTools.FieldRef<NightWaves2Manager, bool> WavesRunning = AccessTools.FieldRefAccess<NightWaves2Manager, bool>("_running");
        private static readonly AccessTools.FieldRef<NightWaves2Manager, int> WavesCurrent = AccessTools.FieldRefAccess<NightWaves2Manager, int>("_currentWave");
        private static readonly AccessTools.FieldRef<NightWaves2Manager, int> WavesTotal = AccessTools.FieldRefAccess<NightWaves2Manager, int>("_totalWaves");
        private static readonly AccessTools.FieldRef<NightWaves2Manager, float> WavesTimeToNext = AccessTools.FieldRefAccess<NightWaves2Manager, float>("_timeToNextWave");
        private static readonly AccessTools.FieldRef<NightWaves2Manager, float> WavesDuration = AccessTools.FieldRefAccess<NightWaves2Manager, float>("_waveDuration");
        private static readonly AccessTools.FieldRef<NightWaves2Manager, float> WavesFinalDuration = AccessTools.FieldRefAccess<NightWaves2Manager, float>("_finalWaveduration");

        /// <summary>
        /// Kind byte of a PhaseChange packet; when the kind is PhaseEndNight, ApplyPhase ignores
        /// the phase byte.
        /// </summary>
        private const byte PhaseGoTo = 0;
        private const byte PhaseEndNight = 1;
        private readonly NetSession _net;
        /// <summary>
        /// Deadline in Time.unscaledTime for the next periodic send.
        /// </summary>
        private float _nextSend;
        internal static bool InEndNight;
        internal static TimeSync Instance;

        public TimeSync(NetSession net)
        {
            Instance = this;
            _net = net;
            _net.OnGamePacket += HandlePacket;
            _net.OnPeerLost += ClearUpgradeInvincibility; // sem isto o jogador ficaria inalvejável se o parceiro cair com o popup aberto
        }

        public void Tick()
        {
            // Only a replicating host in the farm scene sends the clock.
            if (!CoopState.HostReplicating || RunSync.CurrentSceneKind() != SceneKind.Farm) return;
            // Unscaled time keeps sends going while timeScale is zero. For example, a send at 10.0
            // s makes the next one due at 10.25 s.
            if (Time.unscaledTime < _nextSend) return;
            _nextSend = Time.unscaledTime + SendInterval;
            SendTime(false);
        }

        /// <summary>
        /// Zeroing the deadline makes the next Tick send at once.
        /// </summary>
        internal void OnPartnerReady() { _nextSend = 0f; }

        /// <summary>
        /// Kind codes carried in a TimeAdd packet and handed to ApplyPartnerTime.
        /// </summary>
        internal const byte TimeFastForward = 0;
        internal const byte TimeAddTime = 1;
        /// <summary>
        /// Set on the host while it replays a guest's change, so the FastForward and AddTime
        /// prefixes let that call run.
        /// </summary>
        private static bool _applyingPartnerTime;
        /// <summary>
        /// When true, the guest forwards a time change even while it is applying remote data.
        /// </summary>
        internal static bool OwnPlayerHit;

        /// <summary>
        /// The write order here must match the read order in HandlePacket and ApplyWaves. It is
        /// time, state byte, end-of-day flag, four durations and time to add, then a presence flag
        /// and six wave values.
        /// </summary>
        internal void SendTime(bool reliable)
        {
            var ds = SingletonSceneScopeAutoLoad<DayNightSystem>.I;
            if (ds == null) return;
            MemoryStream ms;
            var w = PacketIO.Begin(PacketType.TimeSync, out ms);
            w.Write(ds.GetTime());
            w.Write((byte)ds.GetState());
            w.Write(ds.GetIsEndOfDayDawn());
            w.Write(TempDawn(ds));
            w.Write(TempDay(ds));
            w.Write(TempDusk(ds));
            w.Write(TempNight(ds));
            var gd = SingletonScriptableObject<GameData>.I;
            // Writes 0 when GameData is missing, so the packet layout never shifts.
            w.Write(gd != null ? gd.TimeToAddToNextDay : 0f);
            var wm = SingletonSceneScope<NightWaves2Manager>.I;
            w.Write(wm != null);
            if (wm != null)
            {
                w.Write(WavesRunning(wm));
                w.Write(WavesCurrent(wm));
                w.Write(WavesTotal(wm));
                w.Write(WavesTimeToNext(wm));
                w.Write(WavesDuration(wm));
                w.Write(WavesFinalDuration(wm));
            }
            // Sends from Tick are unreliable; the calls made after AddTime or a partner's change
            // are reliable.
            _net.SendToPeer(ms, reliable);
        }

        private static void ApplyWaves(BinaryReader r)
        {
            // All wave values are read before the guards below, so the reader consumes them even
            // when they are discarded.
            bool present = r.ReadBoolean();
            if (!present) return;
            bool running = r.ReadBoolean();
            int currentWave = r.ReadInt32();
            int totalWaves = r.ReadInt32();
            float timeToNext = r.ReadSingle();
            float waveDuration = r.ReadSingle();
            float finalDuration = r.ReadSingle();

            var wm = SingletonSceneScope<NightWaves2Manager>.I;
            // Only a following guest whose scene is ready writes the host's values.
            if (wm == null || !CoopState.ClientFollower || !RunSync.ClientSceneReady) return;
            WavesRunning(wm) = running;
            WavesCurrent(wm) = currentWave;
            WavesTotal(wm) = totalWaves;
            WavesTimeToNext(wm) = timeToNext;
            WavesDuration(wm) = waveDuration;
            WavesFinalDuration(wm) = finalDuration;
        }

        internal void SendPhase(byte kind, DayNightSystem.States phase)
        {
            if (!CoopState.HostReplicating) return;
            MemoryStream ms;
            var w = PacketIO.Begin(PacketType.PhaseChange, out ms);
            w.Write(kind);
            w.Write((byte)phase);
            _net.SendToPeer(ms, true);
        }

        internal static void OnHostGoToPhase(DayNightSystem.States phase)
        {
            // Skipped inside DoEndNight, which sends one PhaseEndNight afterwards. Also skipped
            // when the phase change came from applying remote data, so nothing echoes back.
            if (InEndNight || CoopState.IsApplyingRemote) return;
            Instance?.SendPhase(PhaseGoTo, phase);
        }
        internal static void OnHostEndNight()
        {
            if (CoopState.IsApplyingRemote) return;
            Instance?.SendPhase(PhaseEndNight, DayNightSystem.States.Night);
        }

        private void HandlePacket(PacketType type, BinaryReader r)
        {
            // Each case reads fields in the sender's write order; packets of other types are
            // ignored.
            switch (type)
            {
                case PacketType.TimeSync:
                {
                    float time = r.ReadSingle();
                    var state = (DayNightSystem.States)r.ReadByte();
                    bool endOfDayDawn = r.ReadBoolean();
                    float tempDawn = r.ReadSingle(), tempDay = r.ReadSingle(), tempDusk = r.ReadSingle(), tempNight = r.ReadSingle();
                    float timeToAdd = r.ReadSingle();
                    ApplyTime(time, state, endOfDayDawn, tempDawn, tempDay, tempDusk, tempNight, timeToAdd);
                    ApplyWaves(r);
                    break;
                }
                case PacketType.PhaseChange:
                {
                    byte kind = r.ReadByte();
                    var phase = (DayNightSystem.States)r.ReadByte();
                    ApplyPhase(kind, phase);
                    break;
                }
                case PacketType.TimeAdd:
                {
                    // Sent by a guest's OnLocalTimeChange; ApplyPartnerTime acts on it only on the
                    // host.
                    byte kind = r.ReadByte(); float amount = r.ReadSingle();
                    ApplyPartnerTime(kind, amount);
                    break;
                }
            }
        }

        /// <summary>
        /// Convidado: a mudança de tempo local não corre aqui — vai ao host (PacketType.TimeAdd),
        /// que a aplica e devolve o relógio. No host, só o que veio de fora deixa de correr local.
        /// </summary>
        internal static bool OnLocalTimeChange(byte kind, float amount)
        {
            // The host's replay of a guest change must run the original.
            if (_applyingPartnerTime) return true;
            if (CoopState.ClientFollower)
            {
                // A guest forwards its own changes, but not ones raised while applying host data
                // unless OwnPlayerHit is set; either way the original is skipped. For example,
                // FastForward(30) on the guest sends kind 0 with amount 30, and the host runs it
                // and replies with a reliable clock packet.
                if (!CoopState.IsApplyingRemote || OwnPlayerHit)
                {
                    if (Instance != null)
                    {
                        MemoryStream ms;
                        var w = PacketIO.Begin(PacketType.TimeAdd, out ms);
                        w.Write(kind); w.Write(amount);
                        Instance._net.SendToPeer(ms, true);
                        Plugin.Log.LogInfo($"[Time] Tempo do convidado enviado ao host: {(kind == TimeFastForward ? "adiantar" : "somar")} {amount:0.##}");
                    }
                }
                return false;
            }
            // Runs unless this is the host applying remote data; a peer that is neither host nor
            // following guest always runs the original.
            return !CoopState.IsHost || !CoopState.IsApplyingRemote;
        }

        private static void ApplyPartnerTime(byte kind, float amount)
        {
            if (!CoopState.IsHost) return;
            // The finally clears the flag even if the time call throws. Otherwise the host
            // prefixes would keep letting every call run.
            _applyingPartnerTime = true;
            try { if (kind == TimeFastForward) DayNightUtils.FastForward(amount); else DayNightUtils.AddTime(amount); }
            finally { _applyingPartnerTime = false; }
            Instance?.SendTime(true);
            Plugin.Log.LogInfo($"[Time] Tempo do parceiro aplicado: {(kind == TimeFastForward ? "adiantar" : "somar")} {amount:0.##}");
        }

        private static void ApplyTime(float hostTime, DayNightSystem.States hostState, bool endOfDayDawn,
            float tempDawn, float tempDay, float tempDusk, float tempNight, float timeToAddToNextDay)
        {
            // Ignored on the host and on a guest whose scene is not ready.
            if (!CoopState.ClientFollower || !RunSync.ClientSceneReady) return;
            var ds = SingletonSceneScopeAutoLoad<DayNightSystem>.I;
            if (ds == null) return;

            // Durations and time to add are copied on every packet, even when the clock update
            // below is skipped.
            TempDawn(ds) = tempDawn; TempDay(ds) = tempDay; TempDusk(ds) = tempDusk; TempNight(ds) = tempNight;
            var gd = SingletonScriptableObject<GameData>.I;
            if (gd != null) gd.TimeToAddToNextDay = timeToAddToNextDay;

            // A fase não segue o estado deste pacote (vem pelo PhaseChange); se o host ainda está na
            // noite e o convidado já entrou no fim da noite, espera o PhaseChange do host.
            if (hostState != ds.GetState())
            {
                if (hostState == DayNightSystem.States.Night && ds.GetState() == DayNightSystem.States.EndNight)
                    return;
            }

            // Relógio: desvio grande (>1s) salta para o do host; desvio pequeno converge pela metade.
            float local = ds.GetTime();
            // Example: host 100.0 and guest 98.5 give a delta of 1.5, so the guest jumps to 100.0.
            // A guest at 99.8 gives 0.2 and moves to 99.9. A gap of 0.05 or less is left alone.
            float delta = hostTime - local;
            if (Mathf.Abs(delta) > 1f)
                ds.SetTime(hostTime);
            else if (Mathf.Abs(delta) > 0.05f)
                ds.SetTime(local + delta * 0.5f);

            if (endOfDayDawn != ds.GetIsEndOfDayDawn()) ds.SetIsEndOfDayDawn(endOfDayDawn);

        }

        private static void ApplyPhase(byte kind, DayNightSystem.States phase)
        {
            if (!CoopState.ClientFollower || !RunSync.ClientSceneReady) return;
            // Inside Remote, time changes raised on the guest by DoEndNight or GoToPhase are not
            // forwarded back unless OwnPlayerHit is set.
            using (CoopState.Remote())
            {
                if (kind == PhaseEndNight)
                {
                    var fsm = SingletonSceneScope<FarmSceneManager>.I;
                    // On the guest this passes through FarmDoEndNightPatch, which sets InEndNight
                    // around the call.
                    if (fsm != null) fsm.DoEndNight();
                }
                else
                {
                    var ds = SingletonSceneScopeAutoLoad<DayNightSystem>.I;
                    if (ds != null && ds.GetState() != phase) ds.GoToPhase(phase);
                }
            }
        }

        internal static void OnUpgradePause(MonoBehaviour source)
        {
            if (source == null) return;
            // The token is kept even when there is no player, and each open screen adds its own
            // token.
            _upgradeInvincibilityTokens.Add(source);
            var player = SingletonSceneScope<PlayerComp>.I;
            if (player != null)
            {
                player.StartTrackableInvincibilityWithGraphic(source);
                Plugin.Log.LogInfo("[TimeSync] Upgrade/recompensa aberto (" + source.GetType().Name + "): tempo ativo, jogador inalvejável.");
            }
        }

        internal static void OnUpgradeUnpause(MonoBehaviour source)
        {
            if (source == null) return;
            _upgradeInvincibilityTokens.Remove(source);
            var player = SingletonSceneScope<PlayerComp>.I;
            if (player != null)
            {
                player.StopTrackableInvincibilityWithGraphic(source);
                Plugin.Log.LogInfo("[TimeSync] Upgrade/recompensa fechado (" + source.GetType().Name + "): inalvejabilidade removida.");
            }
        }

        internal static void ClearUpgradeInvincibility()
        {
            // Runs on peer loss; with no open screens there is nothing to undo.
            if (_upgradeInvincibilityTokens.Count == 0) return;
            var player = SingletonSceneScope<PlayerComp>.I;
            if (player != null)
                foreach (var token in _upgradeInvincibilityTokens)
                    try { player.StopTrackableInvincibilityWithGraphic(token); } catch { }
            _upgradeInvincibilityTokens.Clear();
        }

        /// <summary>
        /// Tokens of screens opened while connected and not yet closed; a token is held once,
        /// however often Pause is called with it.
        /// </summary>
        private static readonly HashSet<object> _upgradeInvincibilityTokens = new HashSet<object>();
    }
}
