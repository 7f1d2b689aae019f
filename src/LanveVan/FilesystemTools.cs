/*
 * Abstract base for file system helpers bound to one user session. It keeps the session and a lock
 * object, and leaves change notifications, directory listing, moving, deleting and attribute
 * access to subclasses.
 */
using Gardalia.Communications;
using Gardalia.Objects;
using Gardalia.Objects.Threading;

using LanveVan;
using Gardalia.Interfaces;

namespace LanveVan.Shared
{
	public abstract class FilesystemTools : IFilesystemTools
	{
		protected IUserSession _usersession;
		/// <summary>
		/// Lock for subclasses to serialise their file system work; each instance creates its own,
		/// so it only guards that one object.
		/// </summary>
		protected object _syncRoot=new object();
		
		public FilesystemTools(IUserSession session) { _usersession=session; }
		
		public abstract void NotifyFileAdded(string path, bool isFolder, bool NotifyCbFs);
		public abstract void NotifyFileRemoved(string path, bool isFolder, bool NotifyCbFs);
		public abstract void NotifyFileMoved(string oldpath, string newpath, bool isfolder, bool NotifyCbFs);
		public abstract void NotifyFileChanged(string path, bool isfolder, bool NotifyCbFs);
		
		public abstract void SetHiddenAndSystem(string path, bool IsDirectory);
		public abstract Gardalia.Objects.DirectoryIterator GetDirectoryIterator(string path, string mask);
		public abstract bool MoveFile(string oldpath, string newpath);
		public abstract bool DeleteFile(string path);
		
		public abstract uint GetFileAttributes(string path);
		public abstract bool SetFileAttributes(string path, uint attributes);
	}
}
