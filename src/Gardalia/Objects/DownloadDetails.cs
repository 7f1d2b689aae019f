using System.IO;
using Gardalia.Interfaces;

namespace Gardalia.Objects
{
    /// <summary>
    /// Names the data of a file to download and where to start; the reply fills in its size
    /// and hash.
    /// Layout: int64 dataId, int64 offset, int64 size, string hash, string fileId, bool backup.
    /// </summary>
    public class DownloadDetails : ITransmittable
    {
        public long DataId { get; set; }
        public long Offset { get; set; }
        public long Size { get; set; }
        public string Hash { get; set; }
        public string FileId { get; set; }
        public bool Backup { get; set; }

        public DownloadDetails(long dataId, long offset, long size, string hash, string fileId, bool backup)
        {
            DataId = dataId;
            Offset = offset;
            Size = size;
            Hash = hash;
            FileId = fileId;
            Backup = backup;
        }

        public DownloadDetails(byte[] data)
        {
            Unpack(data);
        }

        public byte[] Pack()
        {
            using (MemoryStream ms = new MemoryStream())
            using (BinaryWriter writer = new BinaryWriter(ms))
            {
                writer.Write(DataId);
                writer.Write(Offset);
                writer.Write(Size);
                writer.Write(Hash ?? string.Empty);
                writer.Write(FileId ?? string.Empty);
                writer.Write(Backup);
                return ms.ToArray();
            }
        }

        public void Unpack(byte[] data)
        {
            using (MemoryStream ms = new MemoryStream(data))
            using (BinaryReader reader = new BinaryReader(ms))
            {
                DataId = reader.ReadInt64();
                Offset = reader.ReadInt64();
                Size = reader.ReadInt64();
                Hash = reader.ReadString();
                FileId = reader.ReadString();
                Backup = reader.ReadBoolean();
            }
        }
    }
}
