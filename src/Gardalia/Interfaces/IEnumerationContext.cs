using System;
using Gardalia.Objects;

namespace Gardalia.Interfaces
{
    /// <summary>
    /// A cursor over directory entries. Call MoveNext before reading the entry properties, and call
    /// Close when finished.
    /// </summary>
    public interface IEnumerationContext
    {
        string FileName { get; }
        /// <summary>
        /// Raw attribute bits as an unsigned integer. They are not typed as FileAttributes.
        /// </summary>
        uint Attributes { get; }

        DateTime CreationTime { get; }
        DateTime LastAccessTime { get; }
        DateTime LastWriteTime { get; }

        long Length { get; }

        bool MoveNext();

        /// <summary>
        /// True if the relative path has child nodes
        /// </summary>
        bool HasFiles { get; }

        /// <summary>
        /// Used to force the filesystem to look for a folder that may not strictly exist, ie for team share folders.
        /// </summary>
        bool ForceExists { get; }

        GardaliaFileData FileData { get; }
        void Close();
    }
}
