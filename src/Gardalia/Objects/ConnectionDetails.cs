using System.IO;
using Gardalia.Interfaces;

namespace Gardalia.Objects
{
    /// <summary>
    /// Where to open a data connection for a stream request, and the identifier that ties it to
    /// the request. An empty IP means the host the control connection went to.
    /// Layout: string iP, int32 port, string identifier.
    /// </summary>
    public class ConnectionDetails : ITransmittable
    {
        public string IP { get; set; }
        public int Port { get; set; }
        public string Identifier { get; set; }

        public ConnectionDetails(string ip, int port, string identifier)
        {
            IP = ip;
            Port = port;
            Identifier = identifier;
        }

        public ConnectionDetails(byte[] data)
        {
            Unpack(data);
        }

        public byte[] Pack()
        {
            using (MemoryStream ms = new MemoryStream())
            using (BinaryWriter writer = new BinaryWriter(ms))
            {
                writer.Write(IP ?? string.Empty);
                writer.Write(Port);
                writer.Write(Identifier ?? string.Empty);
                return ms.ToArray();
            }
        }

        public void Unpack(byte[] data)
        {
            using (MemoryStream ms = new MemoryStream(data))
            using (BinaryReader reader = new BinaryReader(ms))
            {
                IP = reader.ReadString();
                Port = reader.ReadInt32();
                Identifier = reader.ReadString();
            }
        }
    }
}
