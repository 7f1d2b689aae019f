using System.IO;
using Gardalia.Interfaces;

namespace Gardalia.Objects
{
    /// <summary>
    /// A copy of a file whose data the service already holds under another item.
    /// Layout: string id, string parentId, string name, string oldFileId.
    /// </summary>
    public class DuplicateFile : ITransmittable
    {
        public string Id { get; set; }
        public string ParentId { get; set; }
        public string Name { get; set; }
        public string OldFileId { get; set; }

        public DuplicateFile(string id, string parentId, string name, string oldFileId)
        {
            Id = id;
            ParentId = parentId;
            Name = name;
            OldFileId = oldFileId;
        }

        public DuplicateFile(byte[] data)
        {
            Unpack(data);
        }

        public byte[] Pack()
        {
            using (MemoryStream ms = new MemoryStream())
            using (BinaryWriter writer = new BinaryWriter(ms))
            {
                writer.Write(Id ?? string.Empty);
                writer.Write(ParentId ?? string.Empty);
                writer.Write(Name ?? string.Empty);
                writer.Write(OldFileId ?? string.Empty);
                return ms.ToArray();
            }
        }

        public void Unpack(byte[] data)
        {
            using (MemoryStream ms = new MemoryStream(data))
            using (BinaryReader reader = new BinaryReader(ms))
            {
                Id = reader.ReadString();
                ParentId = reader.ReadString();
                Name = reader.ReadString();
                OldFileId = reader.ReadString();
            }
        }
    }
}
