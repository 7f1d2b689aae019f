using System;
using System.IO;
using Gardalia.Interfaces;

namespace Gardalia.Objects
{
    /// <summary>
    /// An item as the service stores it. DeletedDate is DateTime.MinValue for a live item; dates
    /// travel as FILETIME (0 for MinValue). Layout: string id, parent id, name, int16 type, int64
    /// data id, 8 bytes row version, bool backup, int64 created, updated, deleted, bool hidden,
    /// bool read-only, int64 share id, int16 share type, string previous name, bool uploaded,
    /// string root id, int64 updated-by client, int64 added-by.
    /// </summary>
    public class File : ITransmittable
    {
        public string Id { get; set; }
        public string ParentId { get; set; }
        public string Name { get; set; }
        public FileType Type { get; set; }
        public long DataId { get; set; }
        public byte[] RowVersion { get; set; }
        public bool Backup { get; set; }
        public DateTime CreationTime { get; set; }
        public DateTime UpdateTime { get; set; }
        public DateTime DeletedDate { get; set; }
        public bool Hidden { get; set; }
        public bool ReadOnly { get; set; }
        public long ShareId { get; set; }
        public ShareType ShareType { get; set; }
        public string PreviousName { get; set; }
        public bool Uploaded { get; set; }
        public string RootId { get; set; }
        public long UpdatedByClientId { get; set; }
        public long AddedBy { get; set; }

        public File(string id)
        {
            Id = id;
            ParentId = string.Empty;
            Name = string.Empty;
            PreviousName = string.Empty;
            RootId = string.Empty;
            RowVersion = new byte[8];
            CreationTime = UpdateTime = DeletedDate = DateTime.MinValue;
        }

        public File(byte[] data)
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
                writer.Write(DataId);
                byte[] rowversion = new byte[8];
                if (RowVersion != null) Array.Copy(RowVersion, rowversion, Math.Min(8, RowVersion.Length));
                writer.Write(rowversion);
                writer.Write(Backup);
                writer.Write(ToFileTime(CreationTime));
                writer.Write(ToFileTime(UpdateTime));
                writer.Write(ToFileTime(DeletedDate));
                writer.Write(Hidden);
                writer.Write(ReadOnly);
                writer.Write(ShareId);
                writer.Write((short)ShareType);
                writer.Write(PreviousName ?? string.Empty);
                writer.Write(Uploaded);
                writer.Write(RootId ?? string.Empty);
                writer.Write(UpdatedByClientId);
                writer.Write(AddedBy);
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
                DataId = reader.ReadInt64();
                RowVersion = reader.ReadBytes(8);
                Backup = reader.ReadBoolean();
                CreationTime = FromFileTime(reader.ReadInt64());
                UpdateTime = FromFileTime(reader.ReadInt64());
                DeletedDate = FromFileTime(reader.ReadInt64());
                Hidden = reader.ReadBoolean();
                ReadOnly = reader.ReadBoolean();
                ShareId = reader.ReadInt64();
                ShareType = (ShareType)reader.ReadInt16();
                PreviousName = reader.ReadString();
                Uploaded = reader.ReadBoolean();
                RootId = reader.ReadString();
                UpdatedByClientId = reader.ReadInt64();
                AddedBy = reader.ReadInt64();
            }
        }

        static long ToFileTime(DateTime value)
        {
            return value == DateTime.MinValue ? 0L : value.ToFileTimeUtc();
        }

        static DateTime FromFileTime(long value)
        {
            return value == 0 ? DateTime.MinValue : DateTime.FromFileTimeUtc(value);
        }
    }
}
