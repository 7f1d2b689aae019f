/*
 * Turns the host-backed FileAPI search calls into enumerable directory listings and adapts file
 * operations to the base types they extend. DirectoryIterator trims the requested path and hands
 * out a DirectoryEnumerator. The enumerator opens a find handle on its first MoveNext, advances it
 * on later calls and closes it through Reset at the end. It wraps each found record in a
 * DirectoryEntry, which decodes attributes, size and times on demand. FilesystemTools forwards
 * file operations to FileAPI and change notifications to the session's file system under a shared
 * lock.
 */
using System;
using System.Collections;
using System.Runtime.InteropServices;

using System.Runtime.InteropServices.ComTypes;
using Gardalia.Mac;

namespace LanveVan
{
	/// <summary>
	/// Read-only view of one find record together with the directory it was listed in; each
	/// property decodes the stored record on every read.
	/// </summary>
	public class DirectoryEntry : Gardalia.Objects.DirectoryEntry
	{
		private			string				_directory;
		private			WIN32_FIND_DATA		_data;

		public override System.IO.FileAttributes Attributes
		{
			// The unsigned attribute bits are passed through int to the enum, keeping the same
			// flag values.
			get { return (System.IO.FileAttributes)(int)_data.dwFileAttributes; }
		}

		public override bool IsDirectory
		{
			get { return DirectoryEntry.TestIsDirectory(_data); }
		}

		public override bool IsSystemFile
		{ 
			// Directories never count as system files, even when their System flag is set.
			get { return !IsDirectory && ((Attributes & System.IO.FileAttributes.System) != 0); }
		}

		public override string Name
		{
			get { return _data.cFileName; }
		}

		public override string FullName
		{
			get { return System.IO.Path.Combine(_directory, Name); }
		}

		public override long Length
		{
			get { return (long)MakeUlong(_data.nFileSizeHigh, _data.nFileSizeLow); }
		}

		public override DateTime LastWriteTime
		{
			get { return ConvertFileTime(_data.ftLastWriteTime); }
		}

		public override DateTime CreationTime
		{
			get { return ConvertFileTime(_data.ftCreationTime); }
		}

		internal DirectoryEntry(string directory, WIN32_FIND_DATA data)
		{
			_directory = directory;
			_data = data;
		}

		internal static bool TestIsDirectory(WIN32_FIND_DATA fileData)
		{
			return ((fileData.dwFileAttributes & (uint)System.IO.FileAttributes.Directory) != 0);
		}

		private ulong MakeUlong(int highInt, int lowInt)
		{
			return MakeUlong((long)highInt, (long)lowInt);
		}

		private ulong MakeUlong(uint highInt, uint lowInt)
		{
			return MakeUlong((long)highInt, (long)lowInt);
		}

		/// <summary>
		/// Keeps only the low 32 bits of each argument, so signed halves taken from FILETIME work
		/// too: high 1 and low -1 give 0x1FFFFFFFF.
		/// </summary>
		private ulong MakeUlong(long highInt, long lowInt)
		{
			return ((ulong)(uint)lowInt) | (((ulong)(uint)highInt) << 32);
		}

		private DateTime ConvertFileTime(System.Runtime.InteropServices.ComTypes.FILETIME filetime)
		{
			// FromFileTime reads the 64-bit tick count as UTC and returns it as local time.
			return System.DateTime.FromFileTime((long)MakeUlong(filetime.dwHighDateTime, filetime.dwLowDateTime));
		}
	}

	public class DirectoryIterator : Gardalia.Objects.DirectoryIterator
	{
		public DirectoryIterator(string path, string mask)
			: base(path, mask)
		{
			// Trailing separators are removed. GetPathRoot is consulted only when something was
			// trimmed, and if trimming cut into the root, such as a three-character root left with
			// two characters, the root is put back so it keeps its separator.
			_path = path.TrimEnd(_slash);
			string root = _path.Length < path.Length ? System.IO.Path.GetPathRoot(path) : null;
			if (!string.IsNullOrEmpty(root) && _path.Length < root.Length)
				_path = root;
			_mask = mask;
		}

		public override IEnumerator GetEnumerator()
		{
			return new DirectoryEnumerator(_path, _mask, this);
		}

		public class DirectoryEnumerator : IEnumerator
		{
			/// <summary>
			/// When this flag is set, MoveNext skips the "." and ".." entries if the host lists
			/// them.
			/// </summary>
			private bool _skipSelfAndParent;
			private IntPtr _findHandle;
			private string _path;
			private string _mask;
			private DirectoryIterator _iteratorInfo; 

			/// <summary>
			/// Enumerators made through the iterator always skip the "." and ".." entries.
			/// </summary>
			public DirectoryEnumerator(string path, string mask, DirectoryIterator iteratorInfo)
				: this(path, mask, true)
			{
				this._iteratorInfo = iteratorInfo;
			}

			/// <summary>
			/// Equals the -1 handle that FileAPI.FindFirstFile returns on no match, so a failed
			/// open leaves the enumerator invalid and MoveNext returns false.
			/// </summary>
			readonly IntPtr InvalidFindHandle = new IntPtr(-1);
			private DirectoryEntry _currentEntry = null;

			public DirectoryEnumerator(string path, string mask, bool skipSelfAndParent)
			{
				_skipSelfAndParent = skipSelfAndParent;
				_path = path;
				_findHandle = InvalidFindHandle;
				_mask = mask;
			}

			#region IEnumerator Members

			public Object Current
			{
				get { return _currentEntry; }
			}

			private bool IsValid
			{
				get { return _findHandle != InvalidFindHandle; }
			}

			/// <summary>
			/// Destructor.
			/// </summary>
			~DirectoryEnumerator()
			{
				Reset();
			}

			/// <summary>
			/// The first call opens the search and yields its first entry, and later calls advance
			/// it. When no entry is left, Reset closes the handle and false is returned. A call
			/// after that opens the search again from the start.
			/// </summary>
			public bool MoveNext()
			{
				//
				// Do we need to open the handle, or can we continue?
				//
				WIN32_FIND_DATA data;
				if (_findHandle == InvalidFindHandle)
				{
					//
					// Open the handle
					//
					_findHandle = FileAPI.FindFirstFile(_path, _mask, out data);
				}
				else
				{
					//
					// Have a handle already. Try the next element
					//
					if (!FileAPI.FindNextFile(_findHandle, out data))
					{
						Reset();
					}
				}
				_currentEntry = (IsValid) ? new DirectoryEntry(_path, data) : null;
				// Self and parent entries are passed over by calling MoveNext again, one level of
				// recursion for each skipped entry.
				if (_currentEntry != null && _skipSelfAndParent && (data.cFileName == "." || data.cFileName == ".."))
					return MoveNext();
				return (_currentEntry != null);
			}

			/// <summary>
			/// Clearing Current and closing the handle makes the next MoveNext reopen the search;
			/// with no open handle, only Current is cleared.
			/// </summary>
			public void Reset()
			{
				_currentEntry = null;
				if (IsValid)
				{
					//
					// Close the handle
					//
					FileAPI.FindClose(_findHandle);
					_findHandle = InvalidFindHandle;
				}
			}
			#endregion IEnumerator Members
		}
	}

	public class FilesystemTools : LanveVan.Shared.FilesystemTools
	{
        public FilesystemTools(Gardalia.Interfaces.IUserSession session) : base(session)
		{
		}

        public override void NotifyFileAdded(string path, bool isFolder, bool NotifyCbFs)
		{
            // Notifications are serialized on the shared lock. Each path is made relative to the
            // session and prefixed with a backslash, so a relative path such as docs\a.txt is
            // reported as \docs\a.txt.
            lock (_syncRoot)
            {
                _usersession.FileSystem.NotifyFileAdded("\\" + _usersession.MetadataHandler.GetRelativePath(path));
            }
        }

        public override void NotifyFileRemoved(string path, bool isFolder, bool NotifyCbFs)
		{
            lock (_syncRoot)
            {
                _usersession.FileSystem.NotifyFileRemoved("\\" + _usersession.MetadataHandler.GetRelativePath(path));
            }
        }

        public override void NotifyFileMoved(string oldpath, string newpath, bool isfolder, bool NotifyCbFs)
		{
            lock (_syncRoot)
            {
                // Both paths are converted the same way inside one lock, so the move is reported
                // as a single notification.
                _usersession.FileSystem.NotifyFileMoved("\\" + _usersession.MetadataHandler.GetRelativePath(oldpath), "\\" + _usersession.MetadataHandler.GetRelativePath(newpath));
			}
        }

        public override void NotifyFileChanged(string path, bool isfolder, bool NotifyCbFs)
		{
            lock (_syncRoot)
            {
                _usersession.FileSystem.NotifyFileChanged("\\" + _usersession.MetadataHandler.GetRelativePath(path));
            }
        }

        public override void SetHiddenAndSystem(string path, bool IsDirectory)
        {
            // Only directories are changed, and their attributes are replaced by exactly
            // Directory, Hidden and System rather than added to; files are left as they are.
            if(IsDirectory)
                FileAPI.SetFileAttributes(path, (uint)(System.IO.FileAttributes.Directory | System.IO.FileAttributes.Hidden | System.IO.FileAttributes.System));
        }

        public override Gardalia.Objects.DirectoryIterator GetDirectoryIterator(string path, string mask)
		{
			return new DirectoryIterator(path, mask);
		}

        public override bool MoveFile(string oldpath, string newpath)
        {
            return FileAPI.MoveFile(oldpath, newpath);
        }

        public override bool DeleteFile(string path)
        {
            return FileAPI.DeleteFile(path);
        }

        public override uint GetFileAttributes(string path)
        {
            // The host's attribute bits are returned unchanged as an unsigned value.
            return (uint)FileAPI.GetFileAttributes(path);
		}

        public override Boolean SetFileAttributes(string path, uint attributes)
        {
            return FileAPI.SetFileAttributes(path, attributes);
        }
    }
}
