/*
 * Sends and receives packets over Steam's P2P networking. Reliable traffic uses channel 0 and
 * unreliable traffic channel 1. Incoming session requests go through the ShouldAccept delegate,
 * and connection failures are passed on through OnConnectFail. Poll must be called regularly; it
 * drains both channels and delivers each packet to OnPacket.
 */
using System;
using Steamworks;

namespace AtomicropsOnline.Net
{
    /// <summary>Transporte via Steam P2P (SteamNetworking): sem IP, sem porta, sem servidor dedicado.</summary>
    public class SteamTransport : ITransport, IDisposable
    {
        /// <summary>
        /// Packets over 1 MiB throw in Send, so callers must chunk large data.
        /// </summary>
        private const int MaxReliableSize = 1024 * 1024;
        /// <summary>
        /// Unreliable packets above 1200 bytes are switched to the reliable channel.
        /// </summary>
        private const int MaxUnreliableSize = 1200;

        private Callback<P2PSessionRequest_t> _sessionRequestCb;
        private Callback<P2PSessionConnectFail_t> _connectFailCb;

        /// <summary>Decide se uma sessão P2P entrante é aceita.</summary>
        public Func<CSteamID, bool> ShouldAccept;

        public event Action<CSteamID, byte[], int> OnPacket;
        public event Action<CSteamID, EP2PSessionError> OnConnectFail;

        // Buffer de leitura reaproveitado (Steam exige buffer >= tamanho do pacote)
        private readonly byte[] _buffer = new byte[1024 * 64];

        public SteamTransport()
        {
            _sessionRequestCb = Callback<P2PSessionRequest_t>.Create(OnSessionRequest);
            _connectFailCb = Callback<P2PSessionConnectFail_t>.Create(OnSessionConnectFail);
        }

        private void OnSessionRequest(P2PSessionRequest_t req)
        {
            CSteamID remote = req.m_steamIDRemote;
            // With no ShouldAccept delegate set, every request is refused.
            bool accept = ShouldAccept != null && ShouldAccept(remote);
            Plugin.Log.LogInfo($"[P2P] Pedido de sessão de {remote.m_SteamID}: {(accept ? "aceito" : "recusado")}");
            if (accept) SteamNetworking.AcceptP2PSessionWithUser(remote);
        }

        private void OnSessionConnectFail(P2PSessionConnectFail_t fail)
        {
            var err = (EP2PSessionError)fail.m_eP2PSessionError;
            Plugin.Log.LogWarning($"[P2P] Falha de conexão com {fail.m_steamIDRemote.m_SteamID}: {err}");
            OnConnectFail?.Invoke(fail.m_steamIDRemote, err);
        }

        public bool Send(CSteamID target, byte[] data, int length, bool reliable)
        {
            if (length > MaxReliableSize)
                throw new ArgumentException("Pacote grande demais");

            // Pacotes grandes demais para o canal não confiável vão pelo confiável.
            if (!reliable && length > MaxUnreliableSize) reliable = true;

            EP2PSend mode = reliable ? EP2PSend.k_EP2PSendReliable : EP2PSend.k_EP2PSendUnreliableNoDelay;
            // The channel follows the final mode, so a promoted unreliable packet travels on the
            // reliable channel 0.
            int channel = reliable ? 0 : 1;

            bool sent = SteamNetworking.SendP2PPacket(target, data, (uint)length, mode, channel);
            // Failed sends are logged at most once every 5 seconds, to avoid flooding the log.
            if (!sent && UnityEngine.Time.unscaledTime - _lastSendErrorLog > 5f)
            {
                _lastSendErrorLog = UnityEngine.Time.unscaledTime;
                Plugin.Log.LogWarning($"[P2P] SendP2PPacket falhou ({length} bytes, reliable={reliable}).");
            }
            return sent;
        }

        private float _lastSendErrorLog;

        /// <summary>Drena todos os pacotes recebidos nos dois canais.</summary>
        public void Poll()
        {
            PollChannel(0);
            PollChannel(1);
        }

        private void PollChannel(int channel)
        {
            // Reads until the channel is empty or a read fails. Each packet is handed to OnPacket
            // before the next is read.
            while (SteamNetworking.IsP2PPacketAvailable(out uint size, channel))
            {
                // Packets up to 64 KiB reuse the shared buffer, so its contents are overwritten by
                // the next read. Larger ones get a fresh array.
                byte[] buf = size <= (uint)_buffer.Length ? _buffer : new byte[size];
                if (!SteamNetworking.ReadP2PPacket(buf, (uint)buf.Length, out uint read, out CSteamID from, channel))
                    break;
                // A handler exception is logged per packet, so the remaining packets are still
                // drained.
                try { OnPacket?.Invoke(from, buf, (int)read); }
                catch (Exception e) { Plugin.Log.LogError($"[P2P] Erro tratando pacote de {from.m_SteamID}: {e}"); }
            }
        }

        public void Close(CSteamID peer)
        {
            if (peer.IsValid()) SteamNetworking.CloseP2PSessionWithUser(peer);
        }

        public void Dispose()
        {
            _sessionRequestCb?.Dispose();
            _connectFailCb?.Dispose();
            _sessionRequestCb = null;
            _connectFailCb = null;
        }
    }
}
