using System.IO;
using Gardalia.Interfaces;

namespace Gardalia.Objects
{
    /// <summary>
    /// The newest client version the service offers; Minimum marks it as required.
    /// Layout: int64 version, bool minimum.
    /// </summary>
    public class ClientVersion : ITransmittable
    {
        public long Version { get; set; }
        public bool Minimum { get; set; }

        public ClientVersion(byte[] data)
        {
            Unpack(data);
        }

        public byte[] Pack()
        {
            using (MemoryStream ms = new MemoryStream())
            using (BinaryWriter writer = new BinaryWriter(ms))
            {
                writer.Write(Version);
                writer.Write(Minimum);
                return ms.ToArray();
            }
        }

        public void Unpack(byte[] data)
        {
            using (MemoryStream ms = new MemoryStream(data))
            using (BinaryReader reader = new BinaryReader(ms))
            {
                Version = reader.ReadInt64();
                Minimum = reader.ReadBoolean();
            }
        }
    }
}
