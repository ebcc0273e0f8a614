using System;
using System.IO;
using System.Linq;
using Atomicrops.Game.Data;
using Atomicrops.Game.SellableSystem;
using Atomicrops.Game.Scenes.Farm;
using AtomicropsOnline.Coop;
using AtomicropsOnline.Net;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace AtomicropsOnline.Sync
{
    /// <summary>
    /// Resumo do dia (UI: recibo de fecho). Cada um tem a sua lista SellableCollection PRÓPRIA,
    /// então, sem sincronizar, as colheitas do convidado nunca aparecem no resumo.
    /// O host soma cada colheita do convidado (PacketType.SellableAdd, um por SellableModel,
    /// na hora do Add) à própria lista e manda a lista final do dia ao convidado quando o recibo
    /// (UiTallyDaily2.Go) abre. O convidado mostra a lista recebida em vez da própria.
    /// </summary>
    internal class TallySync
    {
        internal static TallySync Instance;
        private readonly NetSession _net;

        private static SellableCollectionSave _hostTally;
        /// <summary>
        /// Stays -1 until a TallyShow arrives. It is compared with GameDate.GetDay() so that a
        /// tally from another day is never shown.
        /// </summary>
        private static int _hostTallyDay = -1;
        /// <summary>
        /// These counters only limit logging to the first three harvests each way.
        /// </summary>
        internal static int GuestItemsSent, GuestItemsReceived;

        public TallySync(NetSession net)
        {
            Instance = this;
            _net = net;
            _net.OnGamePacket += HandlePacket;
        }

        internal static int Count(SellableCollection c)
        {
            // A null list or a failed read returns -1, which keeps it apart from an empty list
            // (0).
            try { return c?.GetFlatList()?.Count ?? -1; } catch (Exception) { return -1; }
        }

        /// <summary>Convidado: uma colheita criada localmente vai pro host (na hora do Add).</summary>
        internal void OnGuestHarvest(SellableModel model)
        {
            if (model == null) return;
            try
            {
                MemoryStream ms;
                var w = PacketIO.Begin(PacketType.SellableAdd, out ms);
                // The model goes as its save in JsonUtility JSON; the host rebuilds it with
                // SellableModel(SellableModelSave).
                w.Write(UnityEngine.JsonUtility.ToJson(model.Save()));
                // Each harvest is sent reliably, because the host adds every packet to its day
                // list.
                _net.SendToPeer(ms, true);
                if (++GuestItemsSent <= 3) Plugin.Log.LogInfo("[Tally] Colheita do convidado enviada ao host: " + model.Def?.name + ".");
            }
            catch (Exception e) { Plugin.LogOnce("tally-send", "[Tally] Falha enviando a colheita ao host: " + e.Message); }
        }

        /// <summary>Host: manda a lista final do dia ao convidado — chamado no Go do UiTallyDaily2.</summary>
        internal void OnHostTally(SellableCollection shown)
        {
            // Only the host sends, and only while connected and given a list.
            if (!CoopState.IsHost || !_net.IsConnected || shown == null) return;
            try
            {
                MemoryStream ms;
                var w = PacketIO.Begin(PacketType.TallyShow, out ms);
                // The day goes first so the guest can reject a tally that does not belong to the
                // current day.
                w.Write(GameDate.GetDay());
                w.Write(UnityEngine.JsonUtility.ToJson(shown.Save()));
                _net.SendToPeer(ms, true);
                Plugin.Log.LogInfo("[Tally] Resumo do dia mandado ao convidado (" + Count(shown) + " itens).");
            }
            catch (Exception e) { Plugin.LogOnce("tally-show", "[Tally] Falha mandando o resumo ao convidado: " + e.Message); }
        }

        /// <summary>
        /// Lista do host hoje, reconstruída a partir do save recebido — mas SÓ se for de hoje:
        /// dia novo sem resumo do host (ou dia perdido) cai no caminho local (melhor que errado).
        /// </summary>
        internal static SellableCollection HostTallyForToday()
        {
            // A tally from an earlier day gives null, and the caller then shows the guest's own
            // list.
            if (_hostTally == null || _hostTallyDay != GameDate.GetDay()) return null;
            try
            {
                // This is a fresh list, not CoopState.Data.Sellables, so TallySellableAddPatch
                // ignores these adds.
                var list = new SellableCollection();
                // Each saved model stands for Count items, with a floor of one. Count 3 adds three
                // copies; Count 0 still adds one.
                foreach (var m in _hostTally.Models)
                    for (int i = 0; i < Mathf.Max(1, m.Count); i++)
                        list.Add(new SellableModel(m), false, Vector2.zero, null);
                return list;
            }
            catch (Exception e) { Plugin.LogOnce("tally-build", "[Tally] Falha montando o resumo do host: " + e.Message); return null; }
        }

        private void HandlePacket(PacketType type, BinaryReader r)
        {
            if (type == PacketType.SellableAdd)
            {
                // The payload is read before the role check, so the reader is past it whatever the
                // role.
                string json = r.ReadString();
                if (!CoopState.IsHost) return;
                try
                {
                    var model = new SellableModel(UnityEngine.JsonUtility.FromJson<SellableModelSave>(json));
                    // The add runs in the Remote scope so the Add patch sees IsApplyingRemote and
                    // does not treat it as a local harvest.
                    using (CoopState.Remote())
                        CoopState.Data.Sellables.Add(model, false, Vector2.zero, null);
                    if (++GuestItemsReceived <= 3)
                        Plugin.Log.LogInfo("[Tally] Colheita do convidado somada à do dia: " + model.Def?.name + " (agora " + Count(CoopState.Data.Sellables) + ").");
                }
                catch (Exception e) { Plugin.LogOnce("tally-recv", "[Tally] Falha somando a colheita do convidado: " + e.Message); }
            }
            else if (type == PacketType.TallyShow)
            {
                int day = r.ReadInt32();
                string json = r.ReadString();
                if (!CoopState.IsClient) return;
                try
                {
                    // Only the save and its day are kept here; the list is built when the receipt
                    // opens.
                    _hostTally = UnityEngine.JsonUtility.FromJson<SellableCollectionSave>(json);
                    _hostTallyDay = day;
                    // The logged count uses the same floor of one per model as HostTallyForToday.
                    Plugin.Log.LogInfo("[Tally] Resumo do dia do host recebido (" + (_hostTally?.Models?.Sum(m => Mathf.Max(1, m.Count)) ?? 0) + " itens).");
                }
                catch (Exception e) { Plugin.LogOnce("tally-show-recv", "[Tally] Falha lendo o resumo do host: " + e.Message); }
            }
        }
    }

    /// <summary>Colheita do convidado → host (na criação local de cada SellableModel).</summary>
    [HarmonyPatch(typeof(SellableCollection), "Add",
        new Type[] { typeof(SellableModel), typeof(bool), typeof(Vector2), typeof(Atomicrops.Crops.CropModel) })]
    internal static class TallySellableAddPatch
    {
        static void Postfix(SellableCollection __instance, SellableModel __0)
        {
            var data = CoopState.Data;
            // Only the player's own day list counts; other SellableCollections are ignored.
            if (data == null || __instance != data.Sellables) return;
            // Only a following guest forwards harvests, and never while applying data from the
            // host.
            if (!CoopState.ClientFollower || !CoopState.IsClient || CoopState.IsApplyingRemote) return;
            TallySync.Instance?.OnGuestHarvest(__0);
        }
    }

    /// <summary>
    /// Resumo do dia (UiTallyDaily2.Go):
    /// o host manda a própria lista ao convidado; o convidado mostra a recebida do host.
    /// </summary>
    [HarmonyPatch(typeof(UiTallyDaily2), "Go")]
    internal static class TallyGoPatch
    {
        /// <summary>
        /// Because __0 is passed by ref, assigning it in the prefix changes the list Go receives.
        /// </summary>
        static void Prefix(ref SellableCollection __0)
        {
            // The host shows its own list unchanged and sends a copy to the guest.
            if (CoopState.IsHost) { TallySync.Instance?.OnHostTally(__0); return; }
            if (!CoopState.ClientFollower) return;
            var tally = TallySync.HostTallyForToday();
            if (tally != null)
            {
                Plugin.Log.LogInfo("[Tally] Resumo do dia mostrando a lista do host (" + TallySync.Count(tally) + " itens; a daqui tinha " + TallySync.Count(__0) + ").");
                __0 = tally;
            }
            else
                Plugin.Log.LogInfo("[Tally] Resumo do dia do host ainda não chegou; mostrando a lista daqui.");
        }
    }
}
