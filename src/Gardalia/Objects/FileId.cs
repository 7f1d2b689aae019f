using System.IO;
using Gardalia.Interfaces;

namespace Gardalia.Objects
{
    /// <summary>
    /// Names an item of the service's store, by id or by parent and name, in the drive's tree or
    /// in the backups. Layout: string id, string parent id, string name, int16 type, bool backup.
    /// </summary>
    public class FileId : ITransmittable
    {
        public string Id { get; set; }
        public string ParentId { get; set; }
        public string Name { get; set; }
        public FileType Type { get; set; }
        public bool Backup { get; set; }

        public FileId()
            : this(string.Empty, string.Empty, string.Empty, false)
        {
        }

        public FileId(string id, bool backup)
            : this(id, string.Empty, string.Empty, backup)
        {
        }

        public FileId(string parentId, string name, bool backup)
            : this(string.Empty, parentId, name, backup)
        {
        }

        public FileId(string id, string parentId, string name, bool backup)
        {
            Id = id;
            ParentId = parentId;
            Name = name;
            Backup = backup;
        }

        public FileId(byte[] data)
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
                writer.Write((short)Type);
                writer.Write(Backup);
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
                Type = (FileType)reader.ReadInt16();
                Backup = reader.ReadBoolean();
            }
        }
    }
}
