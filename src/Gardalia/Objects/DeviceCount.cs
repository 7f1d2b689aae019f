using System.IO;
using Gardalia.Interfaces;

namespace Gardalia.Objects
{
    /// <summary>
    /// How many computers and network drives an account has registered.
    /// Layout: int32 clientCount, int32 nasCount.
    /// </summary>
    public class DeviceCount : ITransmittable
    {
        public int ClientCount { get; set; }
        public int NasCount { get; set; }

        public DeviceCount(byte[] data)
        {
            Unpack(data);
        }

        public byte[] Pack()
        {
            using (MemoryStream ms = new MemoryStream())
            using (BinaryWriter writer = new BinaryWriter(ms))
            {
                writer.Write(ClientCount);
                writer.Write(NasCount);
                return ms.ToArray();
            }
        }

        public void Unpack(byte[] data)
        {
            using (MemoryStream ms = new MemoryStream(data))
            using (BinaryReader reader = new BinaryReader(ms))
            {
                ClientCount = reader.ReadInt32();
                NasCount = reader.ReadInt32();
            }
        }
    }
}
