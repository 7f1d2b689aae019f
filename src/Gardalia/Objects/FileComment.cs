using System;
using System.IO;
using Gardalia.Interfaces;

namespace Gardalia.Objects
{
    /// <summary>
    /// A comment on a file of the drive; a new one has Id -1 until the service stores it.
    /// Layout: int64 id, string fileId, string comment, int32 commentorId, string commentorName, int64 FILETIME commentDate.
    /// </summary>
    public class FileComment : ITransmittable
    {
        public long Id { get; set; }
        public string FileId { get; set; }
        public string Comment { get; set; }
        public int CommentorId { get; set; }
        public string CommentorName { get; set; }
        public DateTime CommentDate { get; set; }

        public FileComment()
        {
        }

        public FileComment(byte[] data)
        {
            Unpack(data);
        }

        public byte[] Pack()
        {
            using (MemoryStream ms = new MemoryStream())
            using (BinaryWriter writer = new BinaryWriter(ms))
            {
                writer.Write(Id);
                writer.Write(FileId ?? string.Empty);
                writer.Write(Comment ?? string.Empty);
                writer.Write(CommentorId);
                writer.Write(CommentorName ?? string.Empty);
                writer.Write(CommentDate == DateTime.MinValue ? 0L : CommentDate.ToFileTimeUtc());
                return ms.ToArray();
            }
        }

        public void Unpack(byte[] data)
        {
            using (MemoryStream ms = new MemoryStream(data))
            using (BinaryReader reader = new BinaryReader(ms))
            {
                Id = reader.ReadInt64();
                FileId = reader.ReadString();
                Comment = reader.ReadString();
                CommentorId = reader.ReadInt32();
                CommentorName = reader.ReadString();
                { long ft = reader.ReadInt64(); CommentDate = ft == 0 ? DateTime.MinValue : DateTime.FromFileTimeUtc(ft); }
            }
        }
    }
}
