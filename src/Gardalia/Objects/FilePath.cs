using System.IO;
using Gardalia.Interfaces;

namespace Gardalia.Objects
{
    /// <summary>
    /// The path of an item, as the service or the drive gives it.
    /// Layout: string path.
    /// </summary>
    public class FilePath : ITransmittable
    {
        public string Path { get; set; }

        public FilePath(string path)
        {
            Path = path;
        }

        public FilePath(byte[] data)
        {
            Unpack(data);
        }

        public byte[] Pack()
        {
            using (MemoryStream ms = new MemoryStream())
            using (BinaryWriter writer = new BinaryWriter(ms))
            {
                writer.Write(Path ?? string.Empty);
                return ms.ToArray();
            }
        }

        public void Unpack(byte[] data)
        {
            using (MemoryStream ms = new MemoryStream(data))
            using (BinaryReader reader = new BinaryReader(ms))
            {
                Path = reader.ReadString();
            }
        }
    }
}
