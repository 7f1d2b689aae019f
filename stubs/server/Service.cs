// Stand-in for the remote backup and sync service (README.md): a small working replacement on
// 127.0.0.1 that answers the client's SocketClient conversations with the client's own protocol
// classes. One thread a connection, one reply a request.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Gardalia.Communications;
using Gardalia.Interfaces;
using Gardalia.Objects;
using Gardalia.Objects.Security;

namespace Gardalia.Service
{
    public partial class Service
    {
        public const string RootId = "00000000000000000000000000000000";

        private readonly TcpListener _listener;
        private readonly TcpListener _datalistener;
        private readonly Dictionary<string, ServiceAccount> _accounts;
        private readonly Dictionary<string, Action<Stream>> _pendingdata = new Dictionary<string, Action<Stream>>();
        private readonly List<Socket> _open = new List<Socket>();
        private volatile bool _running;

        /// <param name="address">The address it listens on; 127.0.0.1 when null.</param>
        public Service(int port, string accountsFile, string dataFolder, IPAddress address = null)
        {
            _accounts = Accounts.Load(accountsFile, dataFolder);
            address = address ?? IPAddress.Loopback;
            _listener = new TcpListener(address, port);
            _datalistener = new TcpListener(address, 0);
        }

        public int Port { get { return ((IPEndPoint)_listener.LocalEndpoint).Port; } }
        public string Address { get { return ((IPEndPoint)_listener.LocalEndpoint).Address.ToString(); } }
        private int DataPort { get { return ((IPEndPoint)_datalistener.LocalEndpoint).Port; } }

        public static void Log(string format, params object[] args)
        {
            Console.WriteLine("service: " + string.Format(format, args));
        }

        public void Start()
        {
            _running = true;
            _listener.Start();
            _datalistener.Start();
            new Thread(() => Accept(_listener, socket => new Connection(this, socket).Run())) { IsBackground = true }.Start();
            new Thread(() => Accept(_datalistener, ServeData)) { IsBackground = true }.Start();
            Log("listening on {0}:{1}, data on {2}", Address, Port, DataPort);
        }

        public void Stop()
        {
            _running = false;
            _listener.Stop();
            _datalistener.Stop();
            lock (_open)
                foreach (Socket socket in _open)
                    socket.Close();
        }

        private void Accept(TcpListener listener, Action<Socket> serve)
        {
            while (_running)
            {
                Socket socket;
                try { socket = listener.AcceptSocket(); }
                catch (SocketException) { return; }
                catch (ObjectDisposedException) { return; }
                lock (_open)
                    _open.Add(socket);
                new Thread(() =>
                {
                    try { serve(socket); }
                    catch (Exception e) { Log("connection ended: {0}", e.Message); }
                    finally
                    {
                        socket.Close();
                        lock (_open)
                            _open.Remove(socket);
                    }
                }) { IsBackground = true }.Start();
            }
        }

        /// <summary>
        /// Offers a data connection: the client connects to the data port and writes the
        /// identifier, 32 characters, then work reads or writes the stream.
        /// </summary>
        internal Message DataConnection(Action<Stream> work)
        {
            string id = Guid.NewGuid().ToString("N");
            lock (_pendingdata)
                _pendingdata[id] = work;
            return new Message(MessageCode.DataConnection, new ConnectionDetails(string.Empty, DataPort, id));
        }

        private void ServeData(Socket socket)
        {
            using (var stream = new NetworkStream(socket, false))
            {
                byte[] id = new byte[32];
                for (int read = 0; read < id.Length; )
                {
                    int n = stream.Read(id, read, id.Length - read);
                    if (n <= 0) return;
                    read += n;
                }
                Action<Stream> work;
                lock (_pendingdata)
                {
                    string key = System.Text.Encoding.ASCII.GetString(id);
                    if (!_pendingdata.TryGetValue(key, out work)) return;
                    _pendingdata.Remove(key);
                }
                work(stream);
            }
        }

        public ServiceAccount Find(string username)
        {
            ServiceAccount account;
            return username != null && _accounts.TryGetValue(username, out account) ? account : null;
        }
    }

    /// <summary>
    /// One client connection: the optional key exchange, the features, the login, then requests.
    /// </summary>
    internal partial class Connection
    {
        private readonly Service _service;
        private readonly Socket _socket;
        private readonly Encryption _encryption = new Encryption();
        private string _passphrase;
        private byte[] _iv;
        private AdditionalFeatures _features = new AdditionalFeatures();
        private ServiceAccount _account;
        private string _clientident;
        /// <summary>The problem report whose logs the next UploadStream carries.</summary>
        private LogDetails _log;

        public Connection(Service service, Socket socket)
        {
            _service = service;
            _socket = socket;
        }

        public void Run()
        {
            while (true)
            {
                byte[] frame = ReadFrame();
                if (frame == null)
                    return;
                if (_passphrase == null)
                {
                    Message plain = new Message(frame, _features);
                    if (plain.Code == MessageCode.Handshake)
                    {
                        Message reply = HandshakeHandler.ProcessHandshake(plain, out _iv, out _passphrase);
                        Write(reply.Pack());
                        continue;
                    }
                    if (!Answer(plain))
                        return;
                }
                else if (!Answer(new Message(_encryption.Decrypt(frame, _passphrase, _iv), _features)))
                    return;
            }
        }

        private bool Answer(Message request)
        {
            if (request.Code == MessageCode.Disconnect)
                return false;
            Message reply;
            if (request.Code == MessageCode.SetAdditionalFeatures)
            {
                var asked = new AdditionalFeatures(request.Data[0]);
                var agreed = new AdditionalFeatures(asked.UseCompression, false);
                Send(new Message(MessageCode.AdditionalFeatures, agreed));
                _features = agreed;
                return true;
            }
            try
            {
                reply = Handle(request);
            }
            catch (Exception e)
            {
                Service.Log("{0} failed: {1}", request.Code, e);
                reply = new Message(MessageCode.Error);
            }
            Service.Log("{0} -> {1} ({2})", request.Code, reply.Code, _clientident);
            Send(reply);
            return true;
        }

        private void Send(Message message)
        {
            byte[] packed = message.Pack(_features);
            Write(_passphrase == null ? packed : _encryption.Encrypt(packed, _passphrase, _iv));
        }

        private void Write(byte[] bytes)
        {
            _socket.Send(bytes, 0, bytes.Length, SocketFlags.None);
        }

        private byte[] ReadFrame()
        {
            byte[] head = ReadExactly(4);
            if (head == null)
                return null;
            int length = BitConverter.ToInt32(head, 0);
            byte[] rest = ReadExactly(length - 4);
            if (rest == null)
                return null;
            byte[] frame = new byte[length];
            head.CopyTo(frame, 0);
            rest.CopyTo(frame, 4);
            return frame;
        }

        private byte[] ReadExactly(int count)
        {
            byte[] buffer = new byte[count];
            for (int read = 0; read < count; )
            {
                int n;
                try { n = _socket.Receive(buffer, read, count - read, SocketFlags.None); }
                catch (SocketException) { return null; }
                if (n <= 0)
                    return null;
                read += n;
            }
            return buffer;
        }

        /// <summary>
        /// Requests answered without a login: the account check of the welcome screen and the
        /// answers that follow it on the same connection.
        /// </summary>
        private Message Handle(Message request)
        {
            switch (request.Code)
            {
                case MessageCode.VerifyAccount:
                    return Verify(new LoginDetails(request.Data[0]));
                case MessageCode.Login:
                case MessageCode.LoginNoIdent:
                    return Login(new LoginDetails(request.Data[0]), request.Code == MessageCode.Login);
                case MessageCode.GetServerDetails:
                    return new Message(MessageCode.ServerDetails, new ServerDetails { Id = 1, Name = "stand-in", DBId = "1", IP = _service.Address, Online = true });
                case MessageCode.NOOP:
                case MessageCode.Ping:
                    return new Message(MessageCode.Success);
            }
            if (_account == null)
                return new Message(MessageCode.LoginRequired);
            lock (_account.Lock)
                return HandleSignedIn(request);
        }

        /// <summary>
        /// The account whose name and password these are, or the refusal: LoginFail, or
        /// InvalidAccount for an account that is not active.
        /// </summary>
        private ServiceAccount Check(LoginDetails details, out Message refusal)
        {
            ServiceAccount account = _service.Find(details.Username);
            refusal = null;
            if (account == null || account.Password != details.Password)
                refusal = new Message(MessageCode.LoginFail);
            else if (account.Status != AccountStatus.Active)
                refusal = new Message(MessageCode.InvalidAccount, account.ToAccount());
            return refusal == null ? account : null;
        }

        private Message Verify(LoginDetails details)
        {
            Message refusal;
            ServiceAccount account = Check(details, out refusal);
            if (account == null)
                return refusal;
            _account = account;
            bool known = details.ClientUniqueId == null || details.ClientUniqueId == LoginDetails.DEFAULT_CLIENTID || account.Clients().Exists(c => c.UniqueId == details.ClientUniqueId);
            return new Message(known ? MessageCode.LoginSuccess : MessageCode.InvalidClientIdent, account.ToAccount());
        }

        private Message Login(LoginDetails details, bool checkident)
        {
            Message refusal;
            ServiceAccount account = Check(details, out refusal);
            if (account == null)
                return refusal;
            if (checkident && !account.Clients().Exists(c => c.UniqueId == details.ClientUniqueId))
                return new Message(MessageCode.InvalidClientIdent, account.ToAccount());
            _account = account;
            _clientident = details.ClientUniqueId;
            return new Message(MessageCode.LoginSuccess);
        }

        private Message HandleSignedIn(Message request)
        {
            switch (request.Code)
            {
                case MessageCode.GetAccount:
                    return new Message(MessageCode.Account, _account.ToAccount());
                case MessageCode.GetAccountSettings:
                    var settings = new AccountSettings { BackupEnabled = true, GardaliaEnabled = true, SharingEnabled = true, TeamFoldersEnabled = false, Domain = "localhost", SupportEmail = string.Empty, ClientLimit = _account.ClientLimit, NasLimit = 0, IsAdminUser = true };
                    return new Message(MessageCode.AccountSettings, settings, new ThumbnailData(0, new byte[0]));
                case MessageCode.GetBriefcaseRoot:
                    return new Message(MessageCode.GetBriefcaseRoot, new StringWrapper(Service.RootId));
                case MessageCode.ClientIdent:
                    return RegisterClient(null, new Client(request.Data[0]));
                case MessageCode.WillFileSync:
                    return RegisterClient(new Client(request.Data[0]), new Client(request.Data[1]));
                case MessageCode.SetComputerDetails:
                    return new Message(MessageCode.Success);
                case MessageCode.GetTransferServer:
                    return new Message(MessageCode.TransferServer, new TransferServer(_service.Address, _service.Port));
                default:
                    return HandleStore(request);
            }
        }

        /// <summary>
        /// A computer gets its client ident: the one it already has, the one it takes over, or a
        /// new one while the account's client limit allows.
        /// </summary>
        private Message RegisterClient(Client takeover, Client client)
        {
            List<Client> clients = _account.Clients();
            Client existing = takeover != null ? clients.Find(c => c.UniqueId == takeover.UniqueId)
                : clients.Find(c => !string.IsNullOrEmpty(client.CompIdent) && c.CompIdent == client.CompIdent);
            if (existing == null)
            {
                if (takeover != null || clients.Count >= _account.ClientLimit)
                    return new Message(MessageCode.TooManyClients, clients.ToArray());
                existing = new Client(client.Label) { UniqueId = Guid.NewGuid().ToString("N") };
                clients.Add(existing);
            }
            existing.Label = client.Label;
            existing.CompIdent = client.CompIdent;
            _account.SaveClients(clients);
            return new Message(MessageCode.ClientIdent, existing);
        }
    }
}
