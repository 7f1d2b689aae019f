using System;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Gardalia.SocketClient
{
    /// <summary>
    /// Opens a TCP connection to a destination through a SOCKS proxy (version 4, or 5 with no
    /// authentication or user name and password). A timeout of -1 means none.
    /// </summary>
    public static class SocksProxy
    {
        public static Socket ConnectToSocks4Proxy(string proxyServer, ushort proxyPort, IPAddress destination, ushort destinationPort, string userId, string password, int transferTimeout, int connectTimeout)
        {
            Socket socket = Connect(proxyServer, proxyPort, transferTimeout, connectTimeout);
            try
            {
                byte[] user = Encoding.ASCII.GetBytes(userId ?? string.Empty);
                byte[] request = new byte[9 + user.Length];
                request[0] = 4;
                request[1] = 1;
                request[2] = (byte)(destinationPort >> 8);
                request[3] = (byte)destinationPort;
                Array.Copy(destination.GetAddressBytes(), 0, request, 4, 4);
                Array.Copy(user, 0, request, 8, user.Length);
                socket.Send(request);
                byte[] reply = Receive(socket, 8);
                if (reply[1] != 90)
                    throw new SocketException((int)SocketError.ConnectionRefused);
                return socket;
            }
            catch
            {
                socket.Close();
                throw;
            }
        }

        public static Socket ConnectToSocks5Proxy(string proxyServer, ushort proxyPort, IPAddress destination, ushort destinationPort, string username, string password, int transferTimeout, int connectTimeout)
        {
            Socket socket = Connect(proxyServer, proxyPort, transferTimeout, connectTimeout);
            try
            {
                bool login = !string.IsNullOrEmpty(username);
                socket.Send(login ? new byte[] { 5, 2, 0, 2 } : new byte[] { 5, 1, 0 });
                byte[] method = Receive(socket, 2);
                if (method[1] == 2)
                {
                    byte[] user = Encoding.ASCII.GetBytes(username ?? string.Empty);
                    byte[] pass = Encoding.ASCII.GetBytes(password ?? string.Empty);
                    byte[] auth = new byte[3 + user.Length + pass.Length];
                    auth[0] = 1;
                    auth[1] = (byte)user.Length;
                    Array.Copy(user, 0, auth, 2, user.Length);
                    auth[2 + user.Length] = (byte)pass.Length;
                    Array.Copy(pass, 0, auth, 3 + user.Length, pass.Length);
                    socket.Send(auth);
                    if (Receive(socket, 2)[1] != 0)
                        throw new SocketException((int)SocketError.AccessDenied);
                }
                else if (method[1] != 0)
                    throw new SocketException((int)SocketError.AccessDenied);

                byte[] address = destination.GetAddressBytes();
                byte[] request = new byte[6 + address.Length];
                request[0] = 5;
                request[1] = 1;
                request[3] = (byte)(address.Length == 4 ? 1 : 4);
                Array.Copy(address, 0, request, 4, address.Length);
                request[4 + address.Length] = (byte)(destinationPort >> 8);
                request[5 + address.Length] = (byte)destinationPort;
                socket.Send(request);
                byte[] reply = Receive(socket, 4);
                if (reply[1] != 0)
                    throw new SocketException((int)SocketError.ConnectionRefused);
                int rest = reply[3] == 1 ? 4 : reply[3] == 4 ? 16 : Receive(socket, 1)[0];
                Receive(socket, rest + 2);
                return socket;
            }
            catch
            {
                socket.Close();
                throw;
            }
        }

        private static Socket Connect(string server, ushort port, int transferTimeout, int connectTimeout)
        {
            Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            if (transferTimeout > 0)
            {
                socket.ReceiveTimeout = transferTimeout;
                socket.SendTimeout = transferTimeout;
            }
            IAsyncResult connecting = socket.BeginConnect(server, port, null, null);
            if (!connecting.AsyncWaitHandle.WaitOne(connectTimeout > 0 ? connectTimeout : -1, false))
            {
                socket.Close();
                throw new SocketException((int)SocketError.TimedOut);
            }
            socket.EndConnect(connecting);
            return socket;
        }

        private static byte[] Receive(Socket socket, int count)
        {
            byte[] buffer = new byte[count];
            int read = 0;
            while (read < count)
            {
                int n = socket.Receive(buffer, read, count - read, SocketFlags.None);
                if (n == 0) throw new SocketException((int)SocketError.ConnectionReset);
                read += n;
            }
            return buffer;
        }
    }
}
