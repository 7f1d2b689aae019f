using System.Runtime.InteropServices;

namespace System.IO
{
  // kevent struct
  [StructLayout(LayoutKind.Sequential)]
  internal struct ldkevent : IDisposable
  {
	// Identifier for this event (fd for vnodes)
	public nint ident;

	// Filter for event (EVFILT_VNODE)
	public short filter;

	// Action flags for kqueue 
	public ushort flags;

	// Filter-specific flags (EVFILT_VNODE specifics in this case)
	public uint fflags;

	// Filter specific data
	public nint data;

	// Opaque user-defined value
	public nint udata;

    /// <summary>
    /// udata is freed here, so it must hold an AllocHGlobal pointer or zero.
    /// </summary>
    public void Dispose() {
      // Zero means no user data is attached, so there is nothing to free.
      if (udata != IntPtr.Zero)
        Marshal.FreeHGlobal(udata);
    }
  }

  /// <summary>
  /// Pairs a file's FileSystemInfo with its access and write times.
  /// </summary>
  internal class ldKeventFileData
  {
    public FileSystemInfo fsi;
    public DateTime LastAccessTime;
    public DateTime LastWriteTime;

    public ldKeventFileData(FileSystemInfo fsi, DateTime LastAccessTime, DateTime LastWriteTime)
    {
      this.fsi = fsi;
      this.LastAccessTime = LastAccessTime;
      this.LastWriteTime = LastWriteTime;
    }
  }

  /// <summary>
  /// Per-watch state: directory, file mask, subdirectory flag, enabled flag and the kevent.
  /// </summary>
  internal class ldKeventData
  {
    public LDFileSystemWatcher FSW;
    public String Directory;
    public String FileMask;
    public bool IncludeSubdirs;
    public bool Enabled;
    public Collections.Hashtable DirEntries;
    public ldkevent ev;
	}
}
