/*
 * Gives Win32-style file functions on the Mac side by forwarding them to a host. Attribute and
 * move calls build one request each through ResponseHandler and read back an integer reply.
 * Directory searches go through Facade with integer handles. FindFirstFile opens a search,
 * FindNextFile advances it and FindClose ends it, and the first two fill a WIN32_FIND_DATA record
 * by querying the current entry field by field. Times and sizes arrive as single 64-bit values and
 * are split into the record's high and low 32-bit halves.
 */
using System;
using System.Text;
using System.Security.Cryptography;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using Gardalia.Mac;
using System.Threading;

namespace Gardalia.Mac {
    public class FileAPI 
    {
        /// <summary>
        /// FindFirstFile returns a handle with this value, -1, when the host finds no match, and
        /// DirectoryEnumerator compares its handle against the same value.
        /// </summary>
        public const int INVALID_HANDLE_VALUE = -1;
        public const int MAX_PATH = 259;
        public const uint FIND_FIRST_EX_CASE_SENSITIVE = 0x00000001;

		public static Boolean GetDiskFreeSpaceEx(string lpDirectoryName, out ulong lpFreeBytesAvailable, out ulong lpTotalNumberOfBytes, out ulong lpTotalNumberOfFreeBytes)
        {
            lpFreeBytesAvailable = 0UL;
            lpTotalNumberOfBytes = 0UL;
            lpTotalNumberOfFreeBytes = 0UL;
            return false;
		}

		// flags
        public static EFileAttributes GetFileAttributes(String lpFileName)
        {
            // Builds one host request: start it with the request type, attach the named arguments,
            // run it for an integer reply, then mark it completed; each request in this class
            // keeps that same order.
            ResponseHandler.ResponseStart(ResponseType.eFileAPIGetFileAttributes, 0);
            ResponseHandler.ResponseSetArgument("filename", lpFileName);
            int returnResponse = ResponseHandler.ResponseExecuteInt();
            ResponseHandler.ResponseExecuteCompleted();
            // The integer reply is reinterpreted bit for bit as unsigned, so a reply of -1 becomes
            // 0xFFFFFFFF with every attribute flag set.
            return (EFileAttributes)((uint)returnResponse);
        }

		//Gets the long path name.
        public static int GetLongPathName(
            [MarshalAs(UnmanagedType.LPTStr)] string path,
            [MarshalAs(UnmanagedType.LPTStr)] StringBuilder longPath,
            int longPathLength)
        {
            return 0;
        }

        public static bool GetFileTime(
			IntPtr hFile,
			out System.Runtime.InteropServices.ComTypes.FILETIME lpCreationTime,
			out System.Runtime.InteropServices.ComTypes.FILETIME lpLastAccessTime,
			out System.Runtime.InteropServices.ComTypes.FILETIME lpLastWriteTime)
        {
            lpCreationTime.dwHighDateTime = 0;
            lpCreationTime.dwLowDateTime = 0;
            lpLastAccessTime.dwHighDateTime = 0;
            lpLastAccessTime.dwLowDateTime = 0;
            lpLastWriteTime.dwHighDateTime = 0;
            lpLastWriteTime.dwLowDateTime = 0;
            return false;
		}

        public static uint GetFileSize(
            IntPtr hFile,
            ref uint lpFileSizeHigh)
        {
            return 0;
		}

		public static IntPtr FindFirstFile(string lpFileName, string mask, out WIN32_FIND_DATA lpFindFileData)
        {
            // The facade hands back an integer search handle, or -1 when nothing matches the path
            // and mask.
            int findHandle = Facade.FileAPIFindFirstFile(lpFileName, mask);
            // On no match the caller gets an empty find record and a handle equal to
            // INVALID_HANDLE_VALUE.
            if(findHandle == -1)
            {
                lpFindFileData = new WIN32_FIND_DATA();
                return new System.IntPtr(-1);
            }

            lpFindFileData = new WIN32_FIND_DATA();
            // On a match, the first entry's fields are read through the same handle before the
            // handle is returned.
            FindFilePopulateFindFileData((System.IntPtr)findHandle, ref lpFindFileData);

            return (System.IntPtr)findHandle;
		}

        public static Boolean FindNextFile(IntPtr hFindFile, out WIN32_FIND_DATA lpFindFileData)
        {
            // A reply of 1 means another entry was found and only then is the record filled; any
            // nonzero reply is reported as true.
            int fileFound = Facade.FileAPIFindNextFile(hFindFile);

			// A fresh record is made on each call, so when nothing is found the caller sees empty
			// fields rather than the previous entry.
			lpFindFileData = new WIN32_FIND_DATA();
			if (fileFound == 1)
			{
				FindFilePopulateFindFileData(hFindFile, ref lpFindFileData);
			}

			return (fileFound != 0);
		}

        /// <summary>
        /// Copies the current entry of a search handle into a find record, one facade query per
        /// field, so it needs a handle that FindFirstFile or FindNextFile has just positioned on an
        /// entry.
        /// </summary>
        public static void FindFilePopulateFindFileData(IntPtr hFindFile, ref WIN32_FIND_DATA lpFindFileData)
        {
            lpFindFileData.dwReserved0 = 0;
            lpFindFileData.dwReserved1 = 0;
            lpFindFileData.cFileName = Facade.FileAPIFindFileFilename(hFindFile);
            lpFindFileData.cAlternateFileName = Facade.FileAPIFindFileAlternateFilename(hFindFile);
            lpFindFileData.dwFileAttributes = Facade.FileAPIFindFileAttributes(hFindFile);

			// file times
			ulong ulCreationFileTime = Facade.FileAPIFindFileGetCreationFileTime(hFindFile);
            // The shift keeps the upper 32 bits and the cast the lower 32; the FILETIME fields are
            // signed, so each half is stored by reinterpreting its bits, e.g. a low half of
            // 0xFFFFFFFF is stored as -1 and DirectoryEntry.MakeUlong turns it back into
            // 0xFFFFFFFF.
            uint creationFileHigh = (uint)(ulCreationFileTime >> 32);
            uint creationFileLow = (uint)(ulCreationFileTime);
            lpFindFileData.ftCreationTime.dwHighDateTime = (int)creationFileHigh;
            lpFindFileData.ftCreationTime.dwLowDateTime = (int)creationFileLow;

			ulong ulLastAccessFileTime = Facade.FileAPIFindFileGetLastAccessFileTime(hFindFile);
            uint lastAccessFileHigh = (uint)(ulLastAccessFileTime >> 32);
            uint lastAccessFileLow = (uint)(ulLastAccessFileTime);
            lpFindFileData.ftLastAccessTime.dwHighDateTime = (int)lastAccessFileHigh;
            lpFindFileData.ftLastAccessTime.dwLowDateTime = (int)lastAccessFileLow;

			ulong ulLastModificationFileTime = Facade.FileAPIFindFileGetLastModificationFileTime(hFindFile);
            uint lastModificationFileHigh = (uint)(ulLastModificationFileTime >> 32);
			uint lastModificationFileLow = (uint)(ulLastModificationFileTime);
			lpFindFileData.ftLastWriteTime.dwHighDateTime = (int)lastModificationFileHigh;
            lpFindFileData.ftLastWriteTime.dwLowDateTime = (int)lastModificationFileLow;

			// file size
            ulong ulFileSize = Facade.FileAPIFindFileGetFileSize(hFindFile);
            // For a size of 0x100000005 bytes this gives nFileSizeHigh 1 and nFileSizeLow 5.
            uint fileSizeHigh = (uint)(ulFileSize >> 32);
            uint fileSizeLow = (uint)(ulFileSize);
			lpFindFileData.nFileSizeHigh = fileSizeHigh;
            lpFindFileData.nFileSizeLow = fileSizeLow;
        }

        public static Boolean FindClose(IntPtr hFindFile)
        {
            // A facade reply of 0 is reported as failure; any other value counts as success.
            int retVal = Facade.FileAPIFindClose(hFindFile);
            return (retVal == 0) ? false : true;
		}

		//For finding a particular data set
		public static IntPtr FindFirstFileEx(string lpFileName, string mask, FINDEX_INFO_LEVELS fInfoLevelId, out WIN32_FIND_DATA lpFindFileData,
			FINDEX_SEARCH_OPS fSearchOp, IntPtr lpSearchFilter, uint dwAdditionalFlags)
		{
            lpFindFileData = new WIN32_FIND_DATA();
            return IntPtr.Zero;
		}

		public static bool SetEndOfFile(IntPtr hFile)
		{
			return false;
		}

        public static Boolean SetFilePointer(
            IntPtr hFile,
            long lDistanceToMove,
            ref long lpDistanceToMoveHigh,
            EMoveMethod dwMoveMethod)
        {
            return false;
        }

		public static Boolean SetFilePointer(
			IntPtr hFile,
			long lDistanceToMove,
			IntPtr lpDistanceToMoveHigh,
			EMoveMethod dwMoveMethod)
		{
            return false;
        }

        public static Boolean SetFileAttributes(
			string lpFileName,
			[MarshalAs(UnmanagedType.U4)] EFileAttributes dwFileAttributes)
		{
            // Same request order as GetFileAttributes; the enum is sent as its integer value under
            // the attributes argument.
            ResponseHandler.ResponseStart(ResponseType.eFileAPISetFileAttributes, 0);
            ResponseHandler.ResponseSetArgument("filename", lpFileName);
            ResponseHandler.ResponseSetIntArgument("attributes", (int)dwFileAttributes);
            int returnResponse = ResponseHandler.ResponseExecuteInt();
            ResponseHandler.ResponseExecuteCompleted();
            // Here the reply is a status code: 0 yields true, and any other value yields false.
            return (returnResponse != 0) ? false : true;
        }

        public static bool SetFileAttributes(
           string lpFileName,
           [MarshalAs(UnmanagedType.U4)] uint dwFileAttributes)
        {
            // Takes raw attribute bits instead of the enum; a value above int.MaxValue is sent as
            // a negative int with the same bits.
            ResponseHandler.ResponseStart(ResponseType.eFileAPISetFileAttributes, 0);
            ResponseHandler.ResponseSetArgument("filename", lpFileName);
            ResponseHandler.ResponseSetIntArgument("attributes", (int)dwFileAttributes);
            int returnResponse = ResponseHandler.ResponseExecuteInt();
            ResponseHandler.ResponseExecuteCompleted();
            return (returnResponse != 0) ? false : true;
		}

		public static Boolean SetFileTime(
            IntPtr hFile,
            ref long lpCreationTime,
            ref long lpLastAccessTime,
            ref long lpLastWriteTime)
        {
            return false;
        }

        public static Boolean DeleteFile(
            [MarshalAs(UnmanagedType.LPTStr)] string lpFileName)
        {
            return false;
        }

        public static Boolean MoveFile(string src, string dst)
        {
            // The source is sent under the same filename argument that the attribute requests use,
            // and the target is sent as destination; a reply of 0 means the move succeeded and
            // yields true.
            ResponseHandler.ResponseStart(ResponseType.eFileAPIMoveFile, 0);
            ResponseHandler.ResponseSetArgument("filename", src);
            ResponseHandler.ResponseSetArgument("destination", dst);
            int returnResponse = ResponseHandler.ResponseExecuteInt();
            ResponseHandler.ResponseExecuteCompleted();
            return (returnResponse != 0) ? false : true;
        }

		public static bool ReadFile(
			IntPtr hFile,
			byte[] lpBuffer,
            uint nNumberOfBytesToRead,
            out uint lpNumberOfBytesRead,
            ref NativeOverlapped lpOverlapped)
        {
            lpNumberOfBytesRead = 0;
            return false;
        }

		public static bool ReadFile(
			IntPtr hFile,
            byte[] lpBuffer,
			uint nNumberOfBytesToRead,
            out uint lpNumberOfBytesRead,
            IntPtr lpOverlapped)
        {
            lpNumberOfBytesRead = 0;
            return false;
        }

        public static bool WriteFile(
            IntPtr hFile,
            byte[] lpBuffer,
            uint nNumberOfBytesToWrite,
            out uint lpNumberOfBytesWritten,
            ref NativeOverlapped lpOverlapped)
        {
            lpNumberOfBytesWritten = 0;
            return false;
        }

		public static bool WriteFile(
			IntPtr hFile,
			byte[] lpBuffer,
			uint nNumberOfBytesToWrite,
			out uint lpNumberOfBytesWritten,
			IntPtr lpOverlapped)
		{
            lpNumberOfBytesWritten = 0;
            return false;
        }
    }
}
