using System;
using System.IO;

namespace Gardalia.Objects
{
	/// <summary>
	/// Flag helpers derive from Attributes; subclasses supply only the raw values.
	/// </summary>
	public abstract class DirectoryEntry
	{
		public abstract FileAttributes Attributes { get; }
		public abstract bool IsDirectory { get; }
		public abstract bool IsSystemFile { get; }
		public bool IsHidden { get { return (Attributes & FileAttributes.Hidden) == FileAttributes.Hidden; } }
		public bool IsTemporary { get { return (Attributes & FileAttributes.Temporary) == FileAttributes.Temporary; } }
		public abstract string Name { get; }
		public abstract string FullName { get; }
		public abstract long Length { get; }
		public abstract DateTime LastWriteTime { get; }
		public abstract DateTime CreationTime { get; }
	}
}
