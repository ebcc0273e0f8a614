/*
 * Runs a two-player session over Steam P2P through a friends-only lobby, a direct TCP link, or a
 * simulated echo. The client sends Hello, and the host answers with Welcome or Reject. After that,
 * only packets from Peer are handled. Tick must run every frame. It polls the active transport,
 * which feeds HandlePacket, and it drives timeouts, pings and periodic state sends. Status, Peer
 * and _transport are the shared state. Leave, Fail and PeerLeft reset them, and SetStatus raises
 * the connect and lose events on transitions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Steamworks;
using UnityEngine;

namespace AtomicropsOnline.Net
{
    /// <summary>
    /// Orquestra a sessão de rede P2P: lobby, conexão e canais de comunicação.
    /// </summary>
    public class NetSession : IDisposable
    {
        /// <summary>
        /// At 0.05 s between sends, the local state goes out about 20 times per second, whatever
        /// the frame rate.
        /// </summary>
        private const float StateSendInterval = 0.05f;
        private const float PingInterval = 1f;
        /// <summary>
        /// A session in Connected or Connecting that hears nothing from the peer for this many
        /// seconds is dropped. While connected, the 1 s ping usually keeps the clock fresh.
        /// </summary>
        private const float TimeoutSeconds = 45f;

        private readonly SteamTransport _steam;
        /// <summary>
        /// Starts as the Steam transport. UseTcp and StartSimulated swap it, and StopTcp and Leave
        /// swap it back to _steam.
        /// </summary>
        private ITransport _transport;   // transporte ativo (Steam, TCP ou simulado)
        private TcpTransport _tcp;
        public NetRole Role { get; private set; }

        public NetStatus Status { get; private set; }
        public bool IsConnected => Status == NetStatus.Connected;
        public bool IsHost => Role == NetRole.Host;
        public bool IsClient => Role == NetRole.Client;

        public float PingMs { get; private set; }
        /// <summary>Progresso da transferência de save em andamento (bytes).</summary>
        public int BlobReceived { get; private set; }
        public int BlobTotal { get; private set; }
        /// <summary>
        /// True only while the TCP transport created by UseTcp is the active one.
        /// </summary>
        public bool IsDirect => _tcp != null && _transport == _tcp;
        public LoopbackTransport Loopback { get; private set; }
        public bool IsSimulated => Loopback != null;

        public CSteamID Lobby { get; private set; } = CSteamID.Nil;
        public CSteamID Peer { get; private set; } = CSteamID.Nil;
        public string PeerName { get; private set; } = "";
        public string LastMessage { get; private set; } = "";

        // Eventos
        public event Action OnConnected;
        public event Action OnPeerLost;
        public event Action<PlayerStateData> OnPlayerState;
        public event Action<PacketType, BinaryReader> OnGamePacket;
        public event Action<byte, byte[], byte[]> OnBlob;

        /// <summary>Último estado remoto recebido.</summary>
        public PlayerStateData RemoteState;
        public bool HasRemoteState;

        /// <summary>Provedor do estado local a enviar.</summary>
        public Func<PlayerStateData?> LocalStateProvider;

        // Tempos
        private float _nextStateSend;
        private float _nextPing;
        private float _lastReceived;

        /// <summary>
        /// Incremented before each SendBlob, so the first transfer uses id 1.
        /// </summary>
        private int _blobSeq;
        /// <summary>
        /// In-progress incoming transfers keyed by sender id. HandleBlobBegin clears it, so it
        /// holds at most one entry at a time.
        /// </summary>
        private readonly Dictionary<int, IncomingBlob> _blobs = new Dictionary<int, IncomingBlob>();

        // Callbacks Steam
        private readonly CallResult<LobbyCreated_t> _lobbyCreated;
        private readonly CallResult<LobbyEnter_t> _lobbyEnterResult;
        private readonly Callback<GameLobbyJoinRequested_t> _joinRequested;
        private readonly Callback<LobbyChatUpdate_t> _lobbyChatUpdate;

        public NetSession()
        {
            _steam = new SteamTransport();
            // Incoming Steam P2P sessions are accepted only from members of the current lobby.
            _steam.ShouldAccept = ShouldAcceptSession;
            _steam.OnPacket += HandlePacket;
            _steam.OnConnectFail += (id, err) =>
            {
                // Only failures with the current peer end the session. Failures with any other id
                // are just logged by the transport.
                if (id == Peer) Fail($"Falha de conexão P2P: {err}");
            };
            _transport = _steam;
            _lobbyCreated = CallResult<LobbyCreated_t>.Create(OnLobbyCreated);
            _lobbyEnterResult = CallResult<LobbyEnter_t>.Create(OnLobbyEntered);
            _joinRequested = Callback<GameLobbyJoinRequested_t>.Create(OnJoinRequested);
            _lobbyChatUpdate = Callback<LobbyChatUpdate_t>.Create(OnLobbyChatUpdate);
        }

        // ---------- API de alto nível ----------

        /// <summary>Host: cria o lobby.</summary>
        public void Host()
        {
            // A session that is already starting or running is left untouched.
            if (Status != NetStatus.Offline) return;
            Role = NetRole.Host;
            SetStatus(NetStatus.CreatingLobby, "Criando lobby...");
            // The lobby allows two members, the host and one friend.
            var call = SteamMatchmaking.CreateLobby(ELobbyType.k_ELobbyTypeFriendsOnly, 2);
            _lobbyCreated.Set(call);
        }

        /// <summary>Host: abre o diálogo de convite do Steam.</summary>
        public void InviteFriend()
        {
            if (Lobby.IsValid()) SteamFriends.ActivateGameOverlayInviteDialog(Lobby);
        }

        /// <summary>Cliente: entra no lobby indicado (via convite).</summary>
        public void JoinLobby(CSteamID lobby)
        {
            // Unlike Host, joining first tears down any existing session, so accepting an invite
            // always wins.
            if (Status != NetStatus.Offline) Leave();
            Role = NetRole.Client;
            SetStatus(NetStatus.JoiningLobby, "Entrando no lobby...");
            _lobbyEnterResult.Set(SteamMatchmaking.JoinLobby(lobby));
        }

        /// <summary>
        /// Host: aguarda o amigo conectar por IP. Para testes no mesmo PC use
        /// <paramref name="loopbackOnly"/> = true (perfil de teste).
        /// </summary>
        public void HostDirect(int port, bool loopbackOnly = false)
        {
            // Listen may throw, for example when the port is in use. The catch stops the
            // half-built TCP transport so _transport falls back to Steam before Fail resets the
            // session.
            if (Status != NetStatus.Offline) return;
            try
            {
                UseTcp().Listen(port, loopbackOnly);
            }
            catch (Exception e)
            {
                StopTcp();
                Fail($"Não foi possível abrir a porta {port}: {e.Message}");
                return;
            }
            Role = NetRole.Host;
            // No timestamp is set here, because Tick checks the timeout only in Connected or
            // Connecting.
            SetStatus(NetStatus.WaitingForPlayer, $"Aguardando conexão direta na porta {port}...");
        }

        /// <summary>Cliente: conecta ao host pelo IP/porta (sem Steam).</summary>
        public void JoinDirect(string address, int port)
        {
            if (Status != NetStatus.Offline) Leave();
            Role = NetRole.Client;
            // Peer is set before connecting so that Send targets the TCP peer and HandlePacket's
            // sender check lets the host's replies through.
            Peer = TcpTransport.DirectPeer;
            PeerName = address;
            SetStatus(NetStatus.Connecting, $"Conectando a {address}:{port}...");
            // Starts the 45 s timeout clock now, since nothing has been received yet.
            _lastReceived = Time.unscaledTime;
            UseTcp().Connect(address, port);
        }

        private TcpTransport UseTcp()
        {
            // Any previous TCP transport is stopped first, so its events can't reach this session
            // after the swap.
            StopTcp();
            _tcp = new TcpTransport();
            _tcp.OnPacket += HandlePacket;
            _tcp.OnConnectedToHost += delegate
            {
                _lastReceived = Time.unscaledTime;
                SendHello();
            };
            _tcp.OnDisconnected += delegate
            {
                // The null-conditional read gives an empty reason if the field was cleared before
                // the event ran.
                string why = string.IsNullOrEmpty(_tcp?.LastError) ? "" : " (" + _tcp.LastError + ")";
                // A client losing the link ends the whole session. A host drops only the peer and
                // goes back to WaitingForPlayer.
                if (Role == NetRole.Client)
                    Fail("Conexão direta perdida" + why);
                else if (Peer.IsValid())
                    PeerLeft(PeerName + " desconectou" + why + ".");
            };
            _transport = _tcp;
            return _tcp;
        }

        private void StopTcp()
        {
            if (_tcp == null) return;
            _tcp.Stop();
            _tcp = null;
            // Falls back to Steam, so Send and Poll always have a transport.
            _transport = _steam;
        }

        /// <summary>Modo SIMULADO (teste): sem Steam; o "parceiro" é o eco dos seus próprios pacotes.</summary>
        public void StartSimulated()
        {
            if (Status != NetStatus.Offline) return;
            Loopback = new LoopbackTransport();
            Loopback.OnPacket += HandlePacket;
            _transport = Loopback;
            Role = NetRole.Host;
            Peer = LoopbackTransport.FakePeer;
            PeerName = "Parceiro simulado";
            // The simulated session starts straight in Connected, so the timeout clock must start
            // here.
            _lastReceived = Time.unscaledTime;
            SetStatus(NetStatus.Connected, "Conectado ao parceiro simulado (eco).");
        }

        /// <summary>Sai da sessão e do lobby.</summary>
        public void Leave()
        {
            // Nothing to tear down: already offline with no peer and no lobby.
            if (Status == NetStatus.Offline && !Peer.IsValid() && !Lobby.IsValid()) return;
            if (Peer.IsValid())
            {
                // The Disconnect packet goes out before the peer fields are cleared, because Send
                // does nothing without a valid Peer.
                SendSimple(PacketType.Disconnect, reliable: true);
                _transport.Close(Peer);
            }
            if (Lobby.IsValid()) SteamMatchmaking.LeaveLobby(Lobby);
            if (Loopback != null)
            {
                Loopback.OnPacket -= HandlePacket;
                Loopback = null;
                _transport = _steam;
            }
            // StopTcp also restores _steam as the active transport.
            StopTcp();
            Lobby = CSteamID.Nil;
            Peer = CSteamID.Nil;
            PeerName = "";
            HasRemoteState = false;
            Role = NetRole.None;
            _blobs.Clear();
            BlobTotal = BlobReceived = 0;
            // SetStatus fires OnPeerLost here only if the session was Connected.
            SetStatus(NetStatus.Offline, "Desconectado.");
        }

        // ---------- Lobby ----------

        private void OnLobbyCreated(LobbyCreated_t res, bool ioFailure)
        {
            if (ioFailure || res.m_eResult != EResult.k_EResultOK)
            {
                Fail($"Não foi possível criar o lobby ({res.m_eResult}).");
                return;
            }
            Lobby = new CSteamID(res.m_ulSteamIDLobby);
            SteamMatchmaking.SetLobbyData(Lobby, "mod", Plugin.PluginGuid);
            // The value 23 stored here matches the one SendHello writes and HandleHello checks.
            SteamMatchmaking.SetLobbyData(Lobby, "proto", 23.ToString());
            SetStatus(NetStatus.WaitingForPlayer, "Lobby criado. Convide seu amigo.");
            // Opens the invite dialog as soon as the lobby exists.
            InviteFriend();
        }

        private void OnJoinRequested(GameLobbyJoinRequested_t req)
        {
            Plugin.Log.LogInfo($"[Lobby] Convite aceito para lobby {req.m_steamIDLobby.m_SteamID}");
            // Accepting an invite leaves any current session, through JoinLobby.
            JoinLobby(req.m_steamIDLobby);
        }

        private void OnLobbyEntered(LobbyEnter_t res, bool ioFailure)
        {
            if (ioFailure || res.m_EChatRoomEnterResponse != (uint)EChatRoomEnterResponse.k_EChatRoomEnterResponseSuccess)
            {
                Fail("Não foi possível entrar no lobby.");
                return;
            }
            Lobby = new CSteamID(res.m_ulSteamIDLobby);

            string modTag = SteamMatchmaking.GetLobbyData(Lobby, "mod");
            // Rejects lobbies whose "mod" tag differs from the GUID written by OnLobbyCreated.
            if (modTag != Plugin.PluginGuid)
            {
                Fail("Esse lobby não é do Atomicrops Online.");
                return;
            }

            // The peer is the lobby owner, that is, the host that created it.
            Peer = SteamMatchmaking.GetLobbyOwner(Lobby);
            PeerName = SteamFriends.GetFriendPersonaName(Peer);
            SetStatus(NetStatus.Connecting, $"Conectando a {PeerName}...");
            SendHello();
            // The timeout counts from the moment the Hello is sent. With no Welcome within 45 s,
            // Tick fails the join.
            _lastReceived = Time.unscaledTime;
        }

        /// <summary>Nome da conta (perfil do Steam), não o nick mutável do jogo.</summary>
        private static string MyPersonaName()
        {
            // Steam calls can throw when Steam is unavailable. An empty name then makes the peer
            // fall back to its own lookup.
            try { return SteamFriends.GetPersonaName() ?? ""; }
            catch (Exception) { return ""; }
        }

        private void SendHello()
        {
            var w = PacketIO.Begin(PacketType.Hello, out var ms);
            // The first field read by HandleHello: it is rejected unless it equals 23. The persona
            // name comes last because the host reads it only if bytes remain.
            w.Write(23);
            w.Write(Plugin.PluginVersion);
            w.Write(MyPersonaName());
            Send(ms, reliable: true);
        }

        private void OnLobbyChatUpdate(LobbyChatUpdate_t upd)
        {
            if (new CSteamID(upd.m_ulSteamIDLobby) != Lobby) return;
            CSteamID who = new CSteamID(upd.m_ulSteamIDUserChanged);
            uint state = upd.m_rgfChatMemberStateChange;
            bool left = (state & (uint)EChatMemberStateChange.k_EChatMemberStateChangeLeft) != 0
                     || (state & (uint)EChatMemberStateChange.k_EChatMemberStateChangeDisconnected) != 0;
            // Only the departure of the current peer matters. Other members and join events are
            // ignored.
            if (!left || who != Peer) return;

            if (Role == NetRole.Client)
                Fail("O host fechou o lobby.");
            else
                PeerLeft(PeerName + " saiu do lobby.");
        }

        /// <summary>
        /// Accepts a P2P session only if the remote id is currently a member of our lobby. With no
        /// lobby, everything is refused.
        /// </summary>
        private bool ShouldAcceptSession(CSteamID remote)
        {
            if (!Lobby.IsValid()) return false;
            int members = SteamMatchmaking.GetNumLobbyMembers(Lobby);
            for (int i = 0; i < members; i++)
                if (SteamMatchmaking.GetLobbyMemberByIndex(Lobby, i) == remote) return true;
            return false;
        }

        // ---------- Tick ----------

        /// <summary>Chamado todo frame: processa rede e envia estado periódico.</summary>
        public void Tick()
        {
            // Polling runs in every non-offline state, including CreatingLobby and
            // WaitingForPlayer, so the host can receive Hellos.
            if (Status == NetStatus.Offline) return;
            _transport.Poll();

            if (Status != NetStatus.Connected && Status != NetStatus.Connecting) return;

            float now = Time.unscaledTime;

            // Timeout
            if (now - _lastReceived > TimeoutSeconds)
            {
                // A client gives up entirely, while a host keeps its lobby or port and waits for
                // another player.
                if (Role == NetRole.Client) Fail("Tempo esgotado esperando o host.");
                else PeerLeft("Conexão perdida (timeout).");
                return;
            }

            // While Connecting, only the timeout runs. Pings and state start after Welcome.
            if (Status != NetStatus.Connected) return;

            // Ping / RTT
            if (now >= _nextPing)
            {
                _nextPing = now + PingInterval;
                var pw = PacketIO.Begin(PacketType.Ping, out var p);
                // Writes the sender's own clock. The peer echoes it in Pong, so the round trip
                // needs no clock sync between machines.
                pw.Write(now);
                Send(p, reliable: false);
            }

            // Envia estado local em intervalo fixo (independente de frame rate)
            if (now >= _nextStateSend && LocalStateProvider != null)
            {
                // The timer advances even when the provider returns null, so a skipped sample
                // waits for the next 0.05 s slot.
                _nextStateSend = now + StateSendInterval;
                PlayerStateData? state = LocalStateProvider();
                if (state != null)
                {
                    var sw = PacketIO.Begin(PacketType.PlayerState, out var s);
                    state.Value.Write(sw);
                    Send(s, reliable: false); // posição pode ser perdida sem drama
                }
            }
        }

        // ---------- Recepção ----------

        private void HandlePacket(CSteamID sender, byte[] data, int len)
        {
            // An empty packet has no type byte and is dropped.
            if (len < 1) return;
            var r = new BinaryReader(new MemoryStream(data, 0, len));
            var type = (PacketType)r.ReadByte();

            // Quem se apresenta primeiro precisa virar o peer único; só o host aceita isso.
            if (type == PacketType.Hello && Role == NetRole.Host)
            {
                // Hello is checked before the sender filter, because a host has no Peer yet when
                // the first Hello arrives.
                HandleHello(sender, r);
                return;
            }
            // Everything else from a sender other than Peer is ignored and doesn't refresh the
            // timeout.
            if (sender != Peer) return;

            _lastReceived = Time.unscaledTime;

            switch (type)
            {
                case PacketType.Welcome:
                    if (Role == NetRole.Client)
                    {
                        // The host name is optional. An empty or missing name keeps the name found
                        // through Steam or the typed address.
                        string hostName = r.BaseStream.Position < r.BaseStream.Length ? r.ReadString() : "";
                        if (!string.IsNullOrEmpty(hostName)) PeerName = hostName;
                        SetStatus(NetStatus.Connected, "Conectado a " + PeerName + "!");
                    }
                    break;

                case PacketType.Reject:
                    Fail("Recusado pelo host: " + r.ReadString());
                    break;

                case PacketType.Ping:
                {
                    float t = r.ReadSingle();
                    var pw = PacketIO.Begin(PacketType.Pong, out var p);
                    pw.Write(t);
                    Send(p, reliable: false);
                    break;
                }

                case PacketType.Pong:
                    // Example: a ping stamped 10.00 whose Pong arrives at 10.08 gives 80 ms.
                    PingMs = (Time.unscaledTime - r.ReadSingle()) * 1000f;
                    break;

                case PacketType.PlayerState:
                    RemoteState = PlayerStateData.Read(r);
                    HasRemoteState = true;
                    OnPlayerState?.Invoke(RemoteState);
                    break;

                case PacketType.Disconnect:
                    if (Role == NetRole.Client) Fail("O host encerrou a sessão.");
                    else PeerLeft(PeerName + " desconectou.");
                    break;

                case PacketType.BlobBegin:
                    HandleBlobBegin(r);
                    break;
                case PacketType.BlobChunk:
                    HandleBlobChunk(r);
                    break;

                default:
                    // Game packets that arrive before Welcome completes the handshake are dropped.
                    if (Status == NetStatus.Connected)
                        OnGamePacket?.Invoke(type, r);
                    break;
            }
        }

        /// <summary>Host: a sessão é fixa — só o primeiro Hello vira o peer.</summary>
        private void HandleHello(CSteamID sender, BinaryReader r)
        {
            int protocol = r.ReadInt32();
            string modVersion = r.ReadString();
            string clientPersona = r.BaseStream.Position < r.BaseStream.Length ? r.ReadString() : "";

            // A second player is rejected while a peer exists. The same sender can send Hello
            // again.
            if (Peer.IsValid() && Peer != sender)
            {
                SendReject(sender, "A sessão já está cheia.");
                return;
            }
            if (protocol != 23)
            {
                SendReject(sender, $"Versão diferente do mod (host {Plugin.PluginVersion}, você {modVersion}).");
                return;
            }

            // A repeated Hello from the connected peer gets a fresh Welcome but doesn't fire
            // OnConnected again.
            bool reconnect = Peer == sender && Status == NetStatus.Connected;
            Peer = sender;
            PeerName = !string.IsNullOrEmpty(clientPersona) ? clientPersona : SteamFriends.GetFriendPersonaName(sender);
            _lastReceived = Time.unscaledTime;

            var w = PacketIO.Begin(PacketType.Welcome, out var ms);
            w.Write(MyPersonaName());
            Send(ms, reliable: true);

            if (!reconnect) SetStatus(NetStatus.Connected, PeerName + " entrou!");
        }

        private void SendReject(CSteamID to, string reason)
        {
            var w = PacketIO.Begin(PacketType.Reject, out var ms);
            w.Write(reason);
            // Sends directly to the rejected sender, because Send always targets Peer.
            _transport.Send(to, ms.GetBuffer(), (int)ms.Length, reliable: true);
        }

        private void SendSimple(PacketType type, bool reliable)
        {
            PacketIO.Begin(type, out var ms);
            Send(ms, reliable);
        }

        private void Send(MemoryStream ms, bool reliable)
        {
            if (!Peer.IsValid()) return;
            // GetBuffer returns the whole backing array, which can be larger than the packet, so
            // the stream length limits what is sent.
            _transport.Send(Peer, ms.GetBuffer(), (int)ms.Length, reliable);
        }

        /// <summary>Envia um pacote custom para o peer.</summary>
        public void SendToPeer(MemoryStream ms, bool reliable = true)
        {
            // Custom packets are sent only after the handshake, matching the receiver's Connected
            // check for game packets.
            if (Status == NetStatus.Connected) Send(ms, reliable);
        }

        /// <summary>
        /// Envia dados potencialmente grandes (save) em pedaços. Vai em canal confiável.
        /// <paramref name="kind"/> define como o receptor aplica.
        /// </summary>
        public void SendBlob(byte kind, byte[] meta, byte[] payload)
        {
            // Does nothing when not Connected; calling it then drops the transfer silently.
            if (Status != NetStatus.Connected) return;

            int id = ++_blobSeq;
            meta = meta ?? new byte[0];

            // Pedaço de aviso
            var bw = PacketIO.Begin(PacketType.BlobBegin, out var begin);
            bw.Write(id);
            bw.Write(kind);
            bw.Write(payload.Length);
            bw.Write(meta.Length);
            bw.Write(meta);
            // Every part is reliable, so the receiver gets BlobBegin before its chunks.
            Send(begin, reliable: true);

            // Example: a 500000-byte payload goes in chunks at offsets 0, 204800 and 409600, with
            // lengths 204800, 204800 and 90400.
            for (int offset = 0; offset < payload.Length; offset += 204800)
            {
                int len = Math.Min(204800, payload.Length - offset);
                var w = PacketIO.Begin(PacketType.BlobChunk, out var ms);
                w.Write(id);
                w.Write(offset);
                w.Write(len);
                w.Write(payload, offset, len);

                Send(ms, reliable: true);
            }
        }

        private void HandleBlobBegin(BinaryReader r)
        {
            int id = r.ReadInt32();
            byte kind = r.ReadByte();
            int total = r.ReadInt32();
            int metaLen = r.ReadInt32();
            if (total < 0) return;
            // The meta length is clamped to the bytes left in the packet.
            byte[] meta = r.ReadBytes(Math.Min(metaLen, Remaining(r)));
            // O remetente envia uma transferência por vez, em ordem; o buffer cresce conforme os pedaços chegam.
            _blobs.Clear();
            // The buffer starts at most one chunk long and grows in HandleBlobChunk, so a large
            // declared total isn't allocated up front.
            var blob = new IncomingBlob { Kind = kind, Meta = meta, Data = new byte[Math.Min(total, 204800)], Total = total };
            _blobs[id] = blob;
            BlobTotal = total;
            BlobReceived = 0;
            // A zero-length transfer has no chunks, so it completes here.
            if (total == 0) FinishBlob(id, blob);
        }

        private void HandleBlobChunk(BinaryReader r)
        {
            int id = r.ReadInt32();
            int offset = r.ReadInt32();
            int len = r.ReadInt32();
            byte[] chunk = r.ReadBytes(Math.Min(len, Remaining(r)));
            // Chunks for an unknown or superseded id are dropped.
            if (!_blobs.TryGetValue(id, out var blob)) return;
            // Chunks that would write past the declared total are rejected. The long cast keeps
            // the sum from overflowing int.
            if (offset < 0 || (long)offset + chunk.Length > blob.Total) return;
            int needed = offset + chunk.Length;
            if (needed > blob.Data.Length)
            {
                // Grows to at least the needed size, doubles otherwise, capped at Total. Example
                // with total 500000: 204800 becomes 409600, then 500000.
                int size = (int)Math.Min((long)blob.Total, Math.Max((long)needed, (long)blob.Data.Length * 2));
                Array.Resize(ref blob.Data, size);
            }
            Buffer.BlockCopy(chunk, 0, blob.Data, offset, chunk.Length);
            blob.Received += chunk.Length;
            BlobReceived = blob.Received;
            if (blob.Received >= blob.Total)
            {
                // Trims the array to the exact size when it doesn't already match.
                if (blob.Data.Length != blob.Total) Array.Resize(ref blob.Data, blob.Total);
                FinishBlob(id, blob);
            }
        }

        /// <summary>
        /// Returns the number of unread bytes in the packet. Used to clamp declared lengths so
        /// ReadBytes can't ask for more than exists.
        /// </summary>
        private static int Remaining(BinaryReader r)
        {
            return (int)(r.BaseStream.Length - r.BaseStream.Position);
        }

        private void FinishBlob(int id, IncomingBlob blob)
        {
            // The transfer is removed and the progress cleared before the handler runs, so a
            // throwing handler leaves no stale state.
            _blobs.Remove(id);
            BlobTotal = BlobReceived = 0;
            try { OnBlob?.Invoke(blob.Kind, blob.Meta, blob.Data); }
            catch (Exception e) { Plugin.Log.LogError($"[Net] Erro processando transferência {blob.Kind}: {e}"); }
        }

        private class IncomingBlob
        {
            public byte Kind;
            public byte[] Meta;
            public byte[] Data;
            public int Total;
            public int Received;
        }

        // ---------- Estados ----------

        private void PeerLeft(string msg)
        {
            // Drops only the peer and keeps the lobby or listening port, so another player can
            // join.
            _transport.Close(Peer);
            Peer = CSteamID.Nil;
            PeerName = "";
            HasRemoteState = false;
            _blobs.Clear();
            SetStatus(NetStatus.WaitingForPlayer, msg);
            // Invoked directly, because SetStatus fires OnPeerLost only when moving to Offline.
            OnPeerLost?.Invoke();
        }

        private void Fail(string msg)
        {
            Plugin.Log.LogWarning($"[Net] {msg}");
            Leave();
            // Set after Leave, because Leave's own status message would otherwise overwrite the
            // failure reason.
            LastMessage = msg;
        }

        private void SetStatus(NetStatus status, string msg)
        {
            // Events fire only on transitions. Entering Connected raises OnConnected, and leaving
            // Connected for Offline raises OnPeerLost.
            bool wasConnected = Status == NetStatus.Connected;
            Status = status;
            LastMessage = msg;
            Plugin.Log.LogInfo($"[Net] {status}: {msg}");
            if (!wasConnected && status == NetStatus.Connected) OnConnected?.Invoke();
            else if (wasConnected && status == NetStatus.Offline) OnPeerLost?.Invoke();
        }

        public void Dispose()
        {
            // Leave runs first so the peer gets Disconnect while the transports and callbacks are
            // still alive.
            Leave();
            _steam.Dispose();
            _lobbyCreated.Dispose();
            _lobbyEnterResult.Dispose();
            _joinRequested.Dispose();
            _lobbyChatUpdate.Dispose();
        }
    }
}
