using System.IO;
using Gardalia.Interfaces;

namespace Gardalia.Objects
{
    /// <summary>
    /// The summary of a new share: how many shared files follow it in the reply, and how many
    /// files could not be shared.
    /// Layout: int32 shareCount, int32 failedFiles.
    /// </summary>
    public class CreateShareResponse : ITransmittable
    {
        public int ShareCount { get; set; }
        public int FailedFiles { get; set; }

        public CreateShareResponse(byte[] data)
        {
            Unpack(data);
        }

        public byte[] Pack()
        {
            using (MemoryStream ms = new MemoryStream())
            using (BinaryWriter writer = new BinaryWriter(ms))
            {
                writer.Write(ShareCount);
                writer.Write(FailedFiles);
                return ms.ToArray();
            }
        }

        public void Unpack(byte[] data)
        {
            using (MemoryStream ms = new MemoryStream(data))
            using (BinaryReader reader = new BinaryReader(ms))
            {
                ShareCount = reader.ReadInt32();
                FailedFiles = reader.ReadInt32();
            }
        }
    }
}
