using System.Security.Permissions;
using System;
using System.Runtime.InteropServices;

namespace System.IO
{
    /// <summary>
    /// Values start at one, so a zero value matches no action.
    /// </summary>
    internal enum LDFileAction { 
        Added = 1,
	    Removed = 2,
	    Modified = 3,
	    RenamedOldName = 4,
	    RenamedNewName = 5
    } 

    /// <summary>
    /// Sequential layout keeps field order fixed when the struct crosses into native code.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct ldtimespec
    {
	    /// <summary>
	    /// IntPtr fields follow the platform word size, four or eight bytes.
	    /// </summary>
	    public System.IntPtr tv_sec;
	    public System.IntPtr tv_usec;
    }

    internal interface ILDFileWatcher {
        void StartDispatching(LDFileSystemWatcher fsw);
        void StopDispatching(LDFileSystemWatcher fsw);
    }
}
