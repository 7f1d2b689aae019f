/*
 * Discovers peers on the local network over UDP broadcast and exchanges messages with them over
 * UDP and TCP. Start binds a UDP listen socket, a TCP listener and a UDP send socket, then starts
 * one UDP receive thread and one TCP accept thread and broadcasts a request for peer identities.
 * Incoming broadcasts keep a shared, locked peer list up to date and raise OnPeerGroupChanged.
 * Other message codes go to handlers registered per code. Every outgoing message carries the local
 * PeerInfo as its first data element, which receivers read back to identify the sender. Stop
 * announces the peer as offline, wakes both threads so they exit, and closes the sockets.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Collections;
using System.IO;
using Gardalia.Communications;
using Gardalia.Interfaces;
using Gardalia.Objects;
using Gardalia.Objects.Threading;

namespace Gardalia.P2P
{
    #region Delegates

    public delegate void PeerGroupChangedEvent(P2PHandler sender);

    #endregion

    public class P2PHandler : IRunnable
    {
        #region Events

        public event PeerGroupChangedEvent OnPeerGroupChanged;

        public event EventHandler OnEnteringOfflineMode;

        public event EventHandler OnEnteringOnlineMode;

        public event Action<bool> OnComplete;

        #endregion

        #region Fields

        /// <summary>
        /// Starts true and is cleared only when a broadcast fails with Winsock error 10065;
        /// ConnectionMonitor sets it back once a broadcast succeeds.
        /// </summary>
        bool _connected = true;

        // This is the udp port we broadcast the packets to
        readonly int UDP_SEND_PORT = 8003;

        /// <summary>
        /// Readonly, but the four-argument constructor may still overwrite it. It is the port the
        /// UDP server socket binds to in Start.
        /// </summary>
        readonly int UDP_LISTEN_PORT = 8003;

        /// <summary>
        /// TCP port that the listener binds to and that RequestDataStream connects to on the remote
        /// peer.
        /// </summary>
        readonly int PEER_PORT = 8004;

        /// <summary>
        /// Packed IdentifyPeer message for the local peer, sent as the reply to every
        /// RequestPeerIdents broadcast; UpdateDetails rebuilds it.
        /// </summary>
        private byte[] _broadcastBuffer;

        /// <summary>
        /// Synchronized list of known remote peers. Compound check-then-change steps also lock
        /// SyncRoot, because the wrapper only makes single calls atomic.
        /// </summary>
        private ArrayList _peers;

        #endregion

        public bool Connected
        {
            get { return _connected; }
            set { _connected = value; }
        }

        /// <summary>
        /// Returns a copy taken under the lock, so callers can enumerate it while receive threads
        /// add or remove peers.
        /// </summary>
        public PeerInfo[] PeerList
        {
            get
            {
                lock (_peers.SyncRoot)
                {
                    return (PeerInfo[])_peers.ToArray(typeof(PeerInfo));
                }
            }
        }
            
        private const string BROADCAST_ADDRESS = "224.0.0.1";

        private const int BUFFER_SIZE = 1024 * 8;

        /// <summary>
        /// Holds client ident strings, as added by ChangePeerEnabledState, and is checked against
        /// each sender's ClientIdent before a handler runs.
        /// </summary>
        private ArrayList _excluded;

        private Socket _server;

        private Socket _tcpserver;

        private Socket _client;

        private IPAddress _broadCastGroup;


        private Thread _serverThread;

        private Thread _tcpserverThread;

        private Thread _connectthread;

        private bool _running;

        /// <summary>
        /// Paces the UDP loop: ThreadProcUdp waits on it after posting each receive, and
        /// ReceiveData or Stop sets it.
        /// </summary>
        private WaitObject _resetEvent;

        private WaitObject _resetEventTcp;

        /// <summary>
        /// Paces the TCP accept loop in the same way; PeerConnected and Stop set it.
        /// </summary>
        private WaitObject _tcpConnectEvent;

        private AsyncCallback _workerCallback;

        private AsyncCallback _tcpworkerCallback;

        private AsyncCallback _tcpConnectionCallback;

        private PeerInfo _peerinfo;

        private IEncryption _encryption;

        /// <summary>
        /// Set by the UDP thread once it runs; Start waits on it before sending the first peer
        /// request.
        /// </summary>
        private WaitObject _threadStarted;

        private Hashtable _tcphandlers;

        private Hashtable _udphandlers;

        /// <summary>
        /// When false, peers and TCP requests whose Username differs from the local peer's are
        /// ignored.
        /// </summary>
        private bool allowotherusers;

        public IEncryption Encryption
        {
            get { return _encryption; }
            set { _encryption = value; }
        }

        public ArrayList ExcludedPeers
        {
            get { return _excluded; }
            set { _excluded = value; }
        }

        public bool AllowOtherUsers
        {
            get { return allowotherusers; }
            set { allowotherusers = value; }
        }

        /// <summary>
        /// Builds the handler state and the identify message but opens no sockets; Start must be
        /// called before any send, because every send uses _client.
        /// </summary>
        public P2PHandler(PeerInfo peerInfo)
        {

            _peerinfo = peerInfo;
            _broadcastBuffer = new Message(MessageCode.IdentifyPeer, _peerinfo).Pack();
            _tcphandlers = new Hashtable();
            _udphandlers = new Hashtable();

            _resetEvent = new WaitObject(false);
            _resetEventTcp = new WaitObject(false);
            _threadStarted = new WaitObject(false);

            _tcpConnectEvent = new WaitObject(false);
            _workerCallback = new AsyncCallback(ReceiveData);
            _tcpworkerCallback = new AsyncCallback(ReceiveDataFromPeer);
            _tcpConnectionCallback = new AsyncCallback(PeerConnected);

            // Sends go to the limited broadcast address 255.255.255.255.
            _broadCastGroup = IPAddress.Broadcast;
            _peers = ArrayList.Synchronized(new ArrayList());
            _excluded = new ArrayList();

        }

        /// <summary>
        /// The chained constructor runs first. Nothing it builds depends on the ports, so replacing
        /// them afterwards is enough.
        /// </summary>
        public P2PHandler(PeerInfo peerInfo, int udpSendPort, int udpListenPort, int peerPort)
            : this(peerInfo)
        {
            UDP_SEND_PORT = udpSendPort;
            UDP_LISTEN_PORT = udpListenPort;
            PEER_PORT = peerPort;
        }

        public bool Running
        {
            get { return _running; }
        }

        ~P2PHandler()
        {
            if (_resetEvent != null) _resetEvent.Close();
            if (_resetEventTcp != null) _resetEventTcp.Close();
            if (_tcpConnectEvent != null) _tcpConnectEvent.Close();
            if (_threadStarted != null) _threadStarted.Close();

            _threadStarted = null;
            _client = null;
            _server = null;
            _workerCallback = null;
            _broadCastGroup = null;

            _peers.Clear();
            _peers = null;
        }
        
        /// <summary>
        /// While running, first broadcasts PeerOffline with the old details so other peers drop the
        /// old entry. It then swaps in the new details, rebuilds the identify buffer and asks every
        /// peer to identify again. Send failures are swallowed.
        /// </summary>
        public void UpdateDetails(PeerInfo info)
        {

            if (Running)
            {
                try
                {
                    _client.SendTo(new Message(MessageCode.PeerOffline, _peerinfo).Pack(),
                    new IPEndPoint(_broadCastGroup, UDP_SEND_PORT));
                }
                catch { }
            }

            _peerinfo = info;

            if (Running)
            {
                Message msg = new Message(MessageCode.IdentifyPeer,
                    _peerinfo);

                _broadcastBuffer = msg.Pack();

                try { RefreshPeerList(); }
                catch { }
            }

        }

        /// <summary>
        /// Updates the peer list and also clears the existing list out. 
        /// Any peers that are connected will re-add themselves if they are still on the network
        /// </summary>
        public void RefreshPeerList()
        {
            lock (_peers.SyncRoot)
            {
                _peers.Clear();
            }
            
            _client.SendTo(new Message(MessageCode.RequestPeerIdents, _peerinfo).Pack(),
                new IPEndPoint(_broadCastGroup, UDP_SEND_PORT));
        }

        #region TCP and UDP message handlers

        /// <summary>
        /// Only the first handler registered for a code is kept; later calls for the same code are
        /// silently ignored. When requiresstream is true, the handler receives a NetworkStream over
        /// the accepted connection.
        /// </summary>
        public void AddTcpMessageHandler(MessageCode code, P2PMessageEvent handler, bool requiresstream)
        {
            if (_tcphandlers.ContainsKey(code)) return;
            TCPHandlerInfo info = new TCPHandlerInfo();
            info.code = code;
            info.handler = handler;
            info.requiresstream = requiresstream;
            
            _tcphandlers.Add(code, info);
        }

        /// <summary>
        /// As with TCP, the first registration per code wins. UDP handlers always receive a null
        /// stream.
        /// </summary>
        public void AddUdpMessageHandler(MessageCode code, P2PMessageEvent handler)
        {

            if (_udphandlers.ContainsKey(code)) return;
            UDPHandlerInfo info = new UDPHandlerInfo();
            info.code = code;
            info.handler = handler;
            _udphandlers.Add(code, info);
           
        }

        #endregion

        #region Sending messages

        /// <summary>
        /// Prepends the local PeerInfo, so a call with two data items packs three elements. It is
        /// sent to the peer's address on UDP_SEND_PORT, which receivers listen on by default
        /// because both ports are 8003.
        /// </summary>
        public void SendMessageToPeer(PeerInfo peer, MessageCode code, params ITransmittable[] data)
        {
            ITransmittable[] outgoing = new ITransmittable[data.Length + 1];
            outgoing[0] = _peerinfo;
            Array.Copy(data, 0, outgoing, 1, data.Length);
            Message message = new Message(code, outgoing);

            _client.SendTo(message.Pack(), new IPEndPoint(peer.IPAddress, UDP_SEND_PORT));

        }

        public void SendMessageToAll(MessageCode code, params ITransmittable[] data)
        {
            ITransmittable[] outgoing = new ITransmittable[data.Length + 1];
            outgoing[0] = _peerinfo;
            Array.Copy(data, 0, outgoing, 1, data.Length);
            Message message = new Message(code, outgoing);

            try
            {
                _client.SendTo(message.Pack(), new IPEndPoint(_broadCastGroup, UDP_SEND_PORT));
            }
            catch (SocketException ex)
            {
                // 10065 is the Winsock host-unreachable code. Any other SocketException is dropped
                // without changing the connection state.
                if (ex.ErrorCode == 10065)
                {
                    // host is unreachable
                    _connected = false;
                    StartConnectionMonitor();
                }
            }
        }

        /// <summary>
        /// Opens a TCP connection to the peer's PEER_PORT with 15-second send and receive timeouts,
        /// then sends the packed request. The caller owns the returned socket and uses it for the
        /// data that the remote handler writes to or reads from its stream. Connect failures
        /// propagate to the caller.
        /// </summary>
        public Socket RequestDataStream(MessageCode code, PeerInfo peer, params ITransmittable[] data)
        {
            Socket s = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);

            s.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveTimeout, 15000);
            s.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.SendTimeout, 15000);
            s.Connect(new IPEndPoint(peer.IPAddress, PEER_PORT));

            ITransmittable[] outgoing = new ITransmittable[data.Length + 1];
            outgoing[0] = _peerinfo;

            Array.Copy(data, 0, outgoing, 1, data.Length);
            Message message = new Message(code, outgoing);

            // send the messge with no stream
            s.Send(message.Pack());

            return s;
        }

        #endregion

        #region Excluding and including peers

        /// <summary>
        /// Excluding is recorded only for a peer currently in the peer list; an unknown ident is
        /// ignored. Including again just removes the ident. Duplicate calls in either direction
        /// return early.
        /// </summary>
        public void ChangePeerEnabledState(string clientIdent, bool excluded)
        {
            PeerInfo peer;
            if (excluded)
            {
                if (_excluded.Contains(clientIdent)) return;
                peer = GetPeerWithClientIdent(clientIdent);
                if (peer != null) _excluded.Add(clientIdent);
            }
            else
            {
                if (!_excluded.Contains(clientIdent)) return;
                _excluded.Remove(clientIdent);
            }
        }

        private PeerInfo GetPeerWithClientIdent(string clientIdent)
        {
            foreach (PeerInfo info in _peers)
                if (info.ClientIdent == clientIdent) return info;

            return null;
        }

        private PeerInfo GetExcludedPeerWithClientIdent(string clientIdent)
        {
            foreach (PeerInfo info in _excluded)
                if (info.ClientIdent == clientIdent) return info;

            return null;
        }

        #endregion

        #region Thread proc and methods for tcp socket

        /// <summary>
        /// Keeps exactly one accept outstanding at a time. The loop posts BeginAccept and then
        /// blocks until PeerConnected or Stop sets the event, then checks _running again.
        /// </summary>
        private void ThreadProcTcp()
        {
            while (_running)
            {
                _tcpConnectEvent.Reset();
                _tcpserver.BeginAccept(_tcpConnectionCallback, null);

                _tcpConnectEvent.WaitOne();
            }

        }

        private class TcpConnectionInfo
        {
            public Socket Socket;
            public byte[] Buffer = new byte[BUFFER_SIZE];
        }

        /// <summary>
        /// The finally block sets the event even when EndAccept throws, for example after Stop
        /// closes the listener, so the accept loop never stays blocked.
        /// </summary>
        private void PeerConnected(IAsyncResult asyn)
        {
            Socket s;

            try
            {
                s = _tcpserver.EndAccept(asyn);
            }
            catch
            {
                return;
            }
            finally
            {
                // always set the thread back running
                _tcpConnectEvent.Set();
            }

            TcpConnectionInfo info = new TcpConnectionInfo();
            info.Buffer = new byte[BUFFER_SIZE];
            info.Socket = s;

            // Reads one buffer of up to BUFFER_SIZE (8 KB). The whole request is parsed from this
            // single receive.
            s.BeginReceive(info.Buffer, 0, info.Buffer.Length, SocketFlags.None, _tcpworkerCallback, info);
        }

        private void ReceiveDataFromPeer(IAsyncResult asyn)
        {
            TcpConnectionInfo info = asyn.AsyncState as TcpConnectionInfo;

            // After Stop, callbacks still completing on closed sockets are dropped here.
            if (info == null || !_running) return;

            try
            {
                int messageSize = info.Socket.EndReceive(asyn);
                // A zero-byte read means the remote side closed the connection before sending
                // anything.
                if (messageSize == 0) return;
                Message message = new Message(info.Buffer);

                HandlePeerMessage(message, info);
            }
            catch
            {
                // Any failure while parsing or while running the handler closes the connection.
                info.Socket.Close();
            }
        }

        #endregion

        #region Methods to handle different message codes

        /// <summary>
        /// Runs on the socket callback thread. The sender's identity comes from Data[0], but its
        /// address is taken from the TCP remote endpoint, not from the message.
        /// </summary>
        private void HandlePeerMessage(Message message, TcpConnectionInfo connection)
        {
            if (!_tcphandlers.ContainsKey(message.Code)) return;

            TCPHandlerInfo handlerInfo = _tcphandlers[message.Code] as TCPHandlerInfo;
            if (handlerInfo == null) return;

            PeerInfo info = new PeerInfo(message.Data[0]);
            info.IPAddress = ((IPEndPoint)connection.Socket.RemoteEndPoint).Address;

            // Requests from excluded idents are dropped. So are requests from another username
            // unless AllowOtherUsers is set.
            if (_excluded.Contains(info.ClientIdent) ||
                (info.Username != _peerinfo.Username && !AllowOtherUsers))
            {
                return;
            }

            // Removes the sender's PeerInfo, so a message with Data of length 3 gives the handler
            // 2 elements.
            byte[][] data = new byte[message.Data.Length - 1][];
            Array.Copy(message.Data, 1, data, 0, message.Data.Length - 1);

            Stream stream = null;

            // if it requires a stream, open the socket
            connection.Socket.NoDelay = true;
            // The stream does not own the socket, so disposing it leaves the socket open. The
            // socket is closed below after the handler returns, so the handler must finish all
            // stream I/O before it returns.
            if (handlerInfo.requiresstream) stream = new NetworkStream(connection.Socket, false);

            // invoke the handler using the supplied data and the open socket object
            handlerInfo.handler(data, ref stream, info);

            connection.Socket.Close();
          
        }

        #endregion
        
        #region Thread proc and methods for udp client

        /// <summary>
        /// Per-receive state for one UDP datagram of up to 1024 bytes. EndPoint is filled in with
        /// the sender's address when the receive completes.
        /// </summary>
        private class ConnectionInfo
        {
            public Socket Socket;
            public byte[] Buffer = new byte[1024];
            public EndPoint EndPoint = new IPEndPoint(IPAddress.Any, 0);
        }

        private void ThreadProcUdp()
        {
            // Signalled before the first receive is posted. This only tells Start the thread is
            // running.
            _threadStarted.Set();

            while (_running)
            {
                _resetEvent.Reset();

                ConnectionInfo info = new ConnectionInfo();
                info.Socket = _server;

                _server.BeginReceiveFrom(info.Buffer, 0, info.Buffer.Length, SocketFlags.None, ref info.EndPoint,
                    _workerCallback, info);

                _resetEvent.WaitOne();
            }
        }

        /// <summary>
        /// The finally block releases the UDP loop before this message is handled, so the next
        /// receive can overlap with handling. Handlers may therefore run on more than one thread at
        /// once. The outer catch swallows every parsing and handler error.
        /// </summary>
        private void ReceiveData(IAsyncResult asyn)
        {

            try
            {
                ConnectionInfo info = asyn.AsyncState as ConnectionInfo;

                // if were not running any more, dont process
                if (!_running) return;

                // get the data, and set the signal so anohter can be sent
                int messageSize = 0;
                try
                {
                    messageSize = info.Socket.EndReceiveFrom(asyn, ref info.EndPoint);
                }
                
                catch
                {
                    return;
                }

                finally
                {
                    _resetEvent.Set();
                }

                // after receiving data it could of been stopped during this process
                if (!_running) return;

                // now parse message and do something
                Message message = new Message(info.Buffer);
                if (message == null) return;

                HandleBroadcastMessage(message, info.EndPoint as IPEndPoint);
            }
            catch {}
            
            
        }

        /// <summary>
        /// Built-in discovery codes are handled here; all other codes go to the registered UDP
        /// handlers. The local peer also receives its own broadcasts, and AddPeer filters those out
        /// by ClientIdent.
        /// </summary>
        private void HandleBroadcastMessage(Message message, IPEndPoint endPoint)
        {
            switch (message.Code)
            {

                case MessageCode.RequestPeerIdents:

                    if (message.Data.Length > 0)
                    {
                        PeerInfo requestInfo = new PeerInfo(message.Data[0]);
                        requestInfo.IPAddress = endPoint.Address;
                        AddPeer(requestInfo);
                    }

                    // The reply is broadcast to everyone rather than sent only to the requester,
                    // so every listening peer learns about this one.
                    _client.SendTo(_broadcastBuffer, new IPEndPoint(_broadCastGroup, UDP_SEND_PORT));
                    break;

                case MessageCode.IdentifyPeer:

                    PeerInfo info = new PeerInfo(message.Data[0]);
                    info.IPAddress = endPoint.Address;
                    AddPeer(info);
                    break;

                case MessageCode.PeerOffline:

                    // get rid of it
                    PeerInfo offlineinfo = new PeerInfo(message.Data[0]);
                    offlineinfo.IPAddress = endPoint.Address;

                    // remove the peer
                    bool changed = false;

                    lock (_peers.SyncRoot)
                    {
                        // Matching relies on PeerInfo's own equality, since a freshly built
                        // instance is compared against the stored entries.
                        if (_peers.Contains(offlineinfo))
                        {
                            _peers.Remove(offlineinfo);
                            changed = true;
                        }
                    }

                    if (changed && OnPeerGroupChanged != null) OnPeerGroupChanged(this);

                    break;

                default:

                    // Codes with no registered handler are dropped silently.
                    if (!_udphandlers.ContainsKey(message.Code)) return;

                    UDPHandlerInfo handlerInfo = _udphandlers[message.Code] as UDPHandlerInfo;
                    if (handlerInfo == null) return;

                    PeerInfo peerInfo = new PeerInfo(message.Data[0]);
                    peerInfo.IPAddress = endPoint.Address;

                    // block if excluded
                    if (_excluded.Contains(peerInfo.ClientIdent)) return;

                    // Any accepted UDP message also registers its sender, subject to AddPeer's
                    // self and username checks.
                    AddPeer(peerInfo);

                    byte[][] data = new byte[message.Data.Length - 1][];
                    Array.Copy(message.Data, 1, data, 0, message.Data.Length - 1);

                    Stream stream = null;
                    handlerInfo.handler(data, ref stream, peerInfo);

                    break;
            }

        }

        /// <summary>
        /// Skips the local peer itself, and skips other usernames unless AllowOtherUsers is set. A
        /// peer already in the list is not added twice. The event is raised only when the list
        /// actually grew, and only after the lock is released.
        /// </summary>
        private void AddPeer(PeerInfo peer)
        {
            
            bool number = false;

            if (peer.ClientIdent != _peerinfo.ClientIdent)
            if (peer.Username == _peerinfo.Username || AllowOtherUsers)
            {
                lock (_peers.SyncRoot)
                {
                    if (!_peers.Contains(peer))
                    {
                        _peers.Add(peer);
                        number = true;
                    }
                }
            }

            if (number && OnPeerGroupChanged != null) OnPeerGroupChanged(this);
        }

        #endregion

        #region Connection monitor and loss of network

        private void StartConnectionMonitor()
        {
           // A new monitor is started only when none is running, so repeated failures raise
           // OnEnteringOfflineMode once per outage rather than once per failed send.
           if (_connectthread == null || _connectthread.ThreadState != System.Threading.ThreadState.Running)
            {
                if (OnEnteringOfflineMode != null) OnEnteringOfflineMode(this, EventArgs.Empty);
                _connectthread = new Thread(ConnectionMonitor);
                _connectthread.Start();
            }
        }

        /// <summary>
        /// Retries the peer request every 10 seconds until one send succeeds or Stop clears
        /// _running. On success it marks the handler connected and raises OnEnteringOnlineMode.
        /// </summary>
        private void ConnectionMonitor()
        {
            while (!_connected && _running)
            {

                try
                {
                    RefreshPeerList();
                    _connected = true;
                    if (OnEnteringOnlineMode != null) OnEnteringOnlineMode(this, EventArgs.Empty);
                    break;
                }
                catch (SocketException)
                {
                    Thread.Sleep(10000);
                    continue;
                }
            }
        }

        #endregion

        #region Start and stop

        public void Start()
        {
            // Set before the threads start, because both loops exit as soon as they see it false.
            _running = true;

            // Sockets are created and bound before the threads start, because the thread procs use
            // _server and _tcpserver immediately. Binding throws if a port is already in use.
            _server = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);

            _server.Bind(new IPEndPoint(IPAddress.Any, UDP_LISTEN_PORT));
            _server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Broadcast, 1);

            // bind the tcp portion and start listening
            _tcpserver = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            _tcpserver.Bind(new IPEndPoint(IPAddress.Any, PEER_PORT));
            _tcpserver.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveTimeout, 15000);
            _tcpserver.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.SendTimeout, 15000);
            // Allows up to 100 pending TCP connections while the accept loop handles one at a
            // time.
            _tcpserver.Listen(100);

             // create new client/send socket
            _client = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            _client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Broadcast, 1);

            // create and start receiving thread
            _serverThread = new Thread(ThreadProcUdp);
            _serverThread.Start();

            _tcpserverThread = new Thread(ThreadProcTcp);
            _tcpserverThread.Start();

            _threadStarted.WaitOne();

            // then request all the clients
            // request the clients on the network .. this will send out a request, and all clients that receive their
            // request will reply to this request with their own broadcast
            try
            {
                // If the network is unreachable at startup, the handler still runs but goes
                // offline and lets the monitor retry.
                this.RefreshPeerList();
            }
            catch (SocketException ex)
            {
                if (ex.ErrorCode == 10065)
                {
                    // host is unreachable
                    _connected = false;
                    StartConnectionMonitor();
                }
            }
        }

        // stop running

        public void Stop()
        {
            // Only the first call after Start does anything.
            if (!_running) return;

            _running = false;
            // Wakes both loops from their waits so they see _running as false and exit instead of
            // posting another receive or accept.
            _resetEvent.Set();
            _tcpConnectEvent.Set();


            // Broadcast so other peers remove this one from their lists; failure is ignored.
            Message message = new Message(MessageCode.PeerOffline, _peerinfo);

            try
            {
                _client.SendTo(message.Pack(), new IPEndPoint(_broadCastGroup, UDP_SEND_PORT));
            }
            catch
            {}

            // Waits at most 5 seconds for each thread; shutdown carries on even if a thread has
            // not exited.
            if (_serverThread != null) _serverThread.Join(5000);
            if (_tcpserverThread != null) _tcpserverThread.Join(5000);

            // close the client
            try
            {
                if (_client.Connected) _client.Shutdown(SocketShutdown.Both);
            }
            catch {}

            try
            {
                if (_server.Connected) _server.Shutdown(SocketShutdown.Both);
            }
            catch {}

            // close connections
            try
            {
                // Closing the sockets completes any pending async receive or accept with an error,
                // which the callbacks catch and drop.
                _client.Close();
                _client.Dispose();
            }
            catch { }

            try
            {
                _server.Close();
                _server.Dispose();
            }
            catch { }

            try
            {
                _tcpserver.Close();
                _tcpserver.Dispose();
            }
            catch { }

        }

        #endregion

        /// <summary>
        /// Registration for one TCP code; requiresstream decides whether the handler receives a
        /// NetworkStream.
        /// </summary>
        private class TCPHandlerInfo
        {
            public P2PMessageEvent handler;
            public MessageCode code;
            public bool requiresstream;
        }

        /// <summary>
        /// Registration for one UDP code; its handler always receives a null stream.
        /// </summary>
        private class UDPHandlerInfo
        {
            public P2PMessageEvent handler;
            public MessageCode code;
        }
    }
}
