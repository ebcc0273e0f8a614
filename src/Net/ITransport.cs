using System;
using Steamworks;

namespace AtomicropsOnline.Net
{
    /// <summary>Como os pacotes chegam ao parceiro: Steam P2P, TCP direto ou o eco simulado.</summary>
    public interface ITransport
    {
        event Action<CSteamID, byte[], int> OnPacket;
        bool Send(CSteamID target, byte[] data, int length, bool reliable);
        /// <summary>Delivers what arrived; called once per frame on the main thread.</summary>
        void Poll();
        void Close(CSteamID peer);
    }
}
