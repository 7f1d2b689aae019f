using System.IO;
using Gardalia.Interfaces;

namespace Gardalia.Objects
{
    /// <summary>
    /// This client's version and the newest one known, for another process of the client.
    /// Layout: int64 clientVersion, int64 latestVersion.
    /// </summary>
    public class ClientVersionInfo : ITransmittable
    {
        public long ClientVersion { get; set; }
        public long LatestVersion { get; set; }

        public ClientVersionInfo(long clientVersion, long latestVersion)
        {
            ClientVersion = clientVersion;
            LatestVersion = latestVersion;
        }

        public ClientVersionInfo(byte[] data)
        {
            Unpack(data);
        }

        public byte[] Pack()
        {
            using (MemoryStream ms = new MemoryStream())
            using (BinaryWriter writer = new BinaryWriter(ms))
            {
                writer.Write(ClientVersion);
                writer.Write(LatestVersion);
                return ms.ToArray();
            }
        }

        public void Unpack(byte[] data)
        {
            using (MemoryStream ms = new MemoryStream(data))
            using (BinaryReader reader = new BinaryReader(ms))
            {
                ClientVersion = reader.ReadInt64();
                LatestVersion = reader.ReadInt64();
            }
        }
    }
}
