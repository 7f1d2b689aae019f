using System;
using System.IO;
using Gardalia.Interfaces;

namespace Gardalia.Objects
{
    /// <summary>
    /// How a server exclusion rule compares its text with a path.
    /// </summary>
    public enum BackupExclusionType
    {
        StartsWith = 1,
        EndsWith = 2,
        Contains = 3,
        Equals = 4
    }

    /// <summary>
    /// A rule of the service that keeps matching paths out of the backup. Paths are compared in
    /// lower case, and a folder path ends with a separator; the file type, when set, limits the
    /// rule to files or to folders. Layout: int16 type, string text, int16 file type.
    /// </summary>
    public class BackupExclusion : ITransmittable
    {
        public BackupExclusionType ExclusionType { get; private set; }
        public string CompareString { get; private set; }
        public FileType FileType { get; private set; }

        public BackupExclusion(BackupExclusionType exclusionType, string compareString, FileType fileType)
        {
            ExclusionType = exclusionType;
            CompareString = compareString == null ? null : compareString.ToLower();
            FileType = fileType;
        }

        public BackupExclusion(byte[] data)
        {
            Unpack(data);
        }

        public bool IsValid
        {
            get { return !string.IsNullOrEmpty(CompareString) && Enum.IsDefined(typeof(BackupExclusionType), ExclusionType); }
        }

        /// <summary>
        /// True when the rule keeps the path out. The path is given in lower case.
        /// </summary>
        public bool Compare(string path, bool isFile)
        {
            if (!IsValid) return false;
            if ((FileType == FileType.File && !isFile) || (FileType == FileType.Folder && isFile)) return false;
            switch (ExclusionType)
            {
                case BackupExclusionType.StartsWith: return path.StartsWith(CompareString, StringComparison.Ordinal);
                case BackupExclusionType.EndsWith: return path.EndsWith(CompareString, StringComparison.Ordinal);
                case BackupExclusionType.Contains: return path.IndexOf(CompareString, StringComparison.Ordinal) >= 0;
                default: return path == CompareString;
            }
        }

        public byte[] Pack()
        {
            using (MemoryStream ms = new MemoryStream())
            using (BinaryWriter writer = new BinaryWriter(ms))
            {
                writer.Write((short)ExclusionType);
                writer.Write(CompareString ?? string.Empty);
                writer.Write((short)FileType);
                return ms.ToArray();
            }
        }

        public void Unpack(byte[] data)
        {
            using (MemoryStream ms = new MemoryStream(data))
            using (BinaryReader reader = new BinaryReader(ms))
            {
                ExclusionType = (BackupExclusionType)reader.ReadInt16();
                CompareString = reader.ReadString().ToLower();
                FileType = (FileType)reader.ReadInt16();
            }
        }
    }
}
