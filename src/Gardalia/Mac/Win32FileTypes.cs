using System;
using System.Runtime.InteropServices;

namespace Gardalia.Mac
{
    /// <summary>
    /// One entry of a directory search, in the Win32 shape that FileAPI fills from the host.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct WIN32_FIND_DATA
    {
        public uint dwFileAttributes;
        public System.Runtime.InteropServices.ComTypes.FILETIME ftCreationTime;
        public System.Runtime.InteropServices.ComTypes.FILETIME ftLastAccessTime;
        public System.Runtime.InteropServices.ComTypes.FILETIME ftLastWriteTime;
        public uint nFileSizeHigh;
        public uint nFileSizeLow;
        public uint dwReserved0;
        public uint dwReserved1;
        public string cFileName;
        public string cAlternateFileName;
    }

    /// <summary>
    /// Win32 file attribute bits, as the host reports them.
    /// </summary>
    [Flags]
    public enum EFileAttributes : uint
    {
        Readonly = 0x00000001,
        Hidden = 0x00000002,
        System = 0x00000004,
        Directory = 0x00000010,
        Archive = 0x00000020,
        Normal = 0x00000080,
        Temporary = 0x00000100,
        ReparsePoint = 0x00000400
    }

    /// <summary>
    /// Where a file pointer move starts from.
    /// </summary>
    public enum EMoveMethod : uint
    {
        Begin = 0,
        Current = 1,
        End = 2
    }

    /// <summary>
    /// The level of detail of an extended directory search.
    /// </summary>
    public enum FINDEX_INFO_LEVELS
    {
        FindExInfoStandard = 0,
        FindExInfoBasic = 1
    }

    /// <summary>
    /// What an extended directory search looks for.
    /// </summary>
    public enum FINDEX_SEARCH_OPS
    {
        FindExSearchNameMatch = 0,
        FindExSearchLimitToDirectories = 1
    }
}
