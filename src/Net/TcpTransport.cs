using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Steamworks;

namespace AtomicropsOnline.Net
{
    /// <summary>
    /// Transporte por IP direto (LAN, ZeroTier/Hamachi ou duas janelas no mesmo PC): um cliente
    /// por vez, pacotes com prefixo de 4 bytes de tamanho. Todo evento sai de Poll, na thread
    /// principal; Stop e Close nunca disparam eventos.
    /// </summary>
    public class TcpTransport : ITransport
    {
        /// <summary>Well above a blob chunk (204800 bytes plus its header).</summary>
        private const int MaxPacket = 4 * 1024 * 1024;

        /// <summary>Every direct peer has this id; there is only ever one.</summary>
        public static readonly CSteamID DirectPeer =
            new CSteamID(new AccountID_t(2u), EUniverse.k_EUniversePublic, EAccountType.k_EAccountTypeIndividual);

        private TcpListener _listener;
        private TcpClient _connecting;
        private Task _connectTask;
        private Socket _socket;
        private byte[] _in = new byte[64 * 1024];
        private int _inLen;
        private byte[] _packet = new byte[64 * 1024];
        private readonly Queue<byte[]> _out = new Queue<byte[]>();
        private int _outOffset;
        private bool _lost;

        public event Action<CSteamID, byte[], int> OnPacket;
        public event Action OnConnectedToHost;
        public event Action OnDisconnected;

        public string LastError { get; private set; }

        /// <summary>Host: binds the port (only 127.0.0.1 when loopbackOnly). Throws if the port is taken.</summary>
        public void Listen(int port, bool loopbackOnly)
        {
            Stop();
            _listener = new TcpListener(loopbackOnly ? IPAddress.Loopback : IPAddress.Any, port);
            _listener.Start();
        }

        /// <summary>Client: starts connecting; Poll raises OnConnectedToHost or OnDisconnected.</summary>
        public void Connect(string address, int port)
        {
            Stop();
            LastError = null;
            _connecting = new TcpClient();
            try
            {
                _connectTask = _connecting.ConnectAsync(address, port);
            }
            catch (Exception e)
            {
                // Poll reports it, so the event still comes from Poll.
                _connectTask = Task.FromException(e);
            }
        }

        public bool Send(CSteamID target, byte[] data, int length, bool reliable)
        {
            if (_socket == null || length < 0) return false;
            // The caller may reuse its buffer, so the bytes are copied now.
            var frame = new byte[length + 4];
            BitConverter.GetBytes(length).CopyTo(frame, 0);
            Buffer.BlockCopy(data, 0, frame, 4, length);
            _out.Enqueue(frame);
            return Flush();
        }

        public void Poll()
        {
            if (_connectTask != null && _connectTask.IsCompleted)
            {
                var task = _connectTask;
                _connectTask = null;
                if (task.IsFaulted || task.IsCanceled)
                {
                    LastError = task.Exception?.GetBaseException().Message ?? "conexão cancelada";
                    _connecting.Close();
                    _connecting = null;
                    OnDisconnected?.Invoke();
                    return;
                }
                Attach(_connecting.Client);
                _connecting = null;
                OnConnectedToHost?.Invoke();
            }

            while (_listener != null && _listener.Pending())
            {
                var client = _listener.AcceptSocket();
                // One client at a time: a second one is closed at once.
                if (_socket != null) client.Close();
                else Attach(client);
            }

            if (_socket != null) Receive();
            if (_lost)
            {
                _lost = false;
                OnDisconnected?.Invoke();
            }
        }

        public void Close(CSteamID peer)
        {
            DropSocket();
        }

        /// <summary>Closes the listener and the connection; no event follows.</summary>
        public void Stop()
        {
            DropSocket();
            _listener?.Stop();
            _listener = null;
            _connecting?.Close();
            _connecting = null;
            _connectTask = null;
        }

        private void Attach(Socket socket)
        {
            _socket = socket;
            _socket.NoDelay = true;
            _socket.Blocking = false;
            _inLen = 0;
            _out.Clear();
            _outOffset = 0;
        }

        private void Receive()
        {
            var socket = _socket;
            try
            {
                while (socket.Available > 0)
                {
                    if (_inLen == _in.Length) Array.Resize(ref _in, _in.Length * 2);
                    _inLen += socket.Receive(_in, _inLen, _in.Length - _inLen, SocketFlags.None);
                    Deliver(socket);
                    if (_socket != socket) return;
                }
                // Readable with nothing to read means the other side closed.
                if (socket.Poll(0, SelectMode.SelectRead) && socket.Available == 0)
                {
                    Lost("o outro lado fechou a conexão");
                    return;
                }
                Flush();
            }
            catch (SocketException e)
            {
                Lost(e.Message);
            }
        }

        private void Deliver(Socket socket)
        {
            var start = 0;
            while (_inLen - start >= 4)
            {
                var len = BitConverter.ToInt32(_in, start);
                if (len < 0 || len > MaxPacket)
                {
                    Lost($"pacote inválido ({len} bytes)");
                    return;
                }
                if (_inLen - start - 4 < len) break;
                if (_packet.Length < len) _packet = new byte[len];
                Buffer.BlockCopy(_in, start + 4, _packet, 0, len);
                start += 4 + len;
                try { OnPacket?.Invoke(DirectPeer, _packet, len); }
                catch (Exception e) { Plugin.Log.LogError($"[TCP] Erro tratando pacote: {e}"); }
                // A handler may have closed this connection.
                if (_socket != socket) return;
            }
            Buffer.BlockCopy(_in, start, _in, 0, _inLen - start);
            _inLen -= start;
        }

        private bool Flush()
        {
            try
            {
                while (_out.Count > 0)
                {
                    var frame = _out.Peek();
                    var sent = _socket.Send(frame, _outOffset, frame.Length - _outOffset, SocketFlags.None, out var error);
                    if (error == SocketError.WouldBlock) return true;
                    if (error != SocketError.Success) throw new SocketException((int)error);
                    _outOffset += sent;
                    if (_outOffset < frame.Length) return true;
                    _out.Dequeue();
                    _outOffset = 0;
                }
                return true;
            }
            catch (SocketException e)
            {
                Lost(e.Message);
                return false;
            }
        }

        /// <summary>The connection dropped under us; the next Poll raises OnDisconnected.</summary>
        private void Lost(string why)
        {
            LastError = why;
            _socket?.Close();
            _socket = null;
            _out.Clear();
            _outOffset = 0;
            _lost = true;
        }

        private void DropSocket()
        {
            _lost = false;
            if (_socket == null) return;
            var socket = _socket;
            _socket = null;
            try
            {
                // What is still queued (the Disconnect packet) goes out before the close.
                socket.Blocking = true;
                socket.SendTimeout = 500;
                while (_out.Count > 0)
                {
                    var frame = _out.Dequeue();
                    socket.Send(frame, _outOffset, frame.Length - _outOffset, SocketFlags.None);
                    _outOffset = 0;
                }
                socket.Shutdown(SocketShutdown.Both);
            }
            catch (SocketException) { }
            catch (ObjectDisposedException) { }
            socket.Close();
            _out.Clear();
            _outOffset = 0;
        }
    }
}
