/*
 * Bridges file-system requests from the Mac side into the user session's LanveVan.Filesystem and
 * metadata handler. A command is built with one CommandType, then Execute or ExecuteArrayResponse
 * dispatches on it to a helper that reads its arguments from the inherited parameters collection,
 * checks for a session, casts FileSystem to LanveVan.Filesystem and calls the matching MacFUSE_
 * method. Reads and writes carry data through a native pointer, copying between it and a managed
 * buffer. Status queries map a file's metadata flags onto BriefcaseStatus, whose integer values
 * are what the caller receives. Locking and unlocking the metadata handler are separate commands.
 */
using System;
using Gardalia.Exceptions;
using LanveVan;
using System.Runtime.InteropServices;
using Gardalia.Objects;

namespace Gardalia.Mac
{
    /// <summary>
    /// Values follow implicitly from eBackup = 0: eOnline 1, eUpload 2, eShared 3, eDownload 4,
    /// eUnavailable 5; reordering or inserting members changes the numbers the Mac side receives.
    /// </summary>
    public enum BriefcaseStatus
    {
        eBackup = 0,  // Keep eBackup as index 0, as this module is called from mac and we need that to be same as 
                      //enum in BriefcaseIndicator in mac
        eOnline,
        eUpload,
        eShared,
        eDownload,
        eUnavailable,
    }

    public class MacFUSECommands : Command
    {
        /// <summary>
        /// Set once in the constructor; Execute and ExecuteArrayResponse both switch on it.
        /// </summary>
        CommandType commandType;
        public MacFUSECommands(CommandType type)
        {
            commandType = type;
        }
        /// <summary>
        /// Create, open, read, write, delete, move and the briefcase cases return their helper's
        /// result directly; close, online write, lock and unlock fall through to the final 0.
        /// </summary>
        public override int Execute()
        {
            switch (commandType)
            {
                case CommandType.eMacFUSE_CreateFile:
                    {
                        return CreateFile();
                    }
                case CommandType.eMacFUSE_CloseFile:
                    {
                        CloseFile();
                        break;
                    }
                case CommandType.eMacFUSE_OpenFile:
                    {
                        return OpenFile();
                    }
                case CommandType.eMacFUSE_ReadFile:
                    {
                        return ReadFile();
                    }

                case CommandType.eMacFUSE_WriteFile:
                    {
                        return WriteFile();
                    }
                case CommandType.eMacFUSE_WriteOnlineFile:
                    {
                        WriteOnlineFile();
                        break;
                    }

                case CommandType.eMacFUSE_DeleteFile:
                    {
                        return DeleteFile();
                    }
                case CommandType.eMacFUSE_MoveFile:
                    {
                        return MoveFile();
                    }

                case CommandType.eMacFUSE_Lock:
                    {
                        LockMetaDataHandler();
                        break;
                    }

                case CommandType.eMacFUSE_Unlock:
                    {
                        UnlockMetaDataHandler();
                        break;
                    }
                // Only filename is required; creationdate, modifieddate and size stay null when
                // absent, and size must be a boxed ulong for the unboxing cast to succeed.
                case CommandType.eBriefcaseSetFileAttributes:
                    {
                        var filepath = (string)parameters["filename"];
                        string creationDate = null;
                        string modifiedDate = null;
                        ulong? fileSize = null;
                        if (parameters.ContainsKey("creationdate"))
                            creationDate = (string)parameters["creationdate"];
                        if (parameters.ContainsKey("modifieddate"))
                            modifiedDate = (string)parameters["modifieddate"];
                        if (parameters.ContainsKey("size"))
                            fileSize = (ulong)parameters["size"];
                        return SetBriefcaseFileAttributes(filepath, creationDate, modifiedDate, fileSize);
                    }
                case CommandType.eBriefcaseGetFileStatus:
                    {
                        var filepath = (string)parameters["filename"];
                        return BriefcaseGetFileStatus(filepath);
                    }
            }
            return 0;
        }

        /// <summary>
        /// Returns null for any other type, and the attributes case can also yield null when the
        /// lookup fails.
        /// </summary>
        public override string[] ExecuteArrayResponse()
        {
            switch (commandType)
            {
                case CommandType.eBriefcaseContentsOfDirectory:
                    {
                        string path = (string)parameters["filename"];
                        string[] content = GetBriefcaseContentsOfDirectory(path);
                        return content;
                    }
                case CommandType.eBriefcaseFileAttributes:
                    {
                        string path = (string)parameters["filename"];
                        string[] content = GetBriefcaseFileAttributes(path);
                        return content;
                    }
                default:
                    break;
            }

            return null;
        }

        /// <summary>
        /// Returns without locking when there is no session or no file system.
        /// </summary>
        public void LockMetaDataHandler()
        {
            if (LanveVan.Startup.UserSession == null)
                return;

            if (LanveVan.Startup.UserSession.FileSystem == null)
                return;

            LanveVan.Startup.UserSession.MetadataHandler.EnterLockedSection();
        }

        public void UnlockMetaDataHandler()
        {
            if (LanveVan.Startup.UserSession == null)
                return;

            if (LanveVan.Startup.UserSession.FileSystem == null)
                return;

            LanveVan.Startup.UserSession.MetadataHandler.LeaveLockedSection();
        }

        /// <summary>
        /// CreateFile and OpenFile return -1 without a session or file system, while the read,
        /// write, close, delete and move helpers return 0 in that case.
        /// </summary>
        public int CreateFile()
        {
            if (LanveVan.Startup.UserSession == null)
                return -1;

            if (LanveVan.Startup.UserSession.FileSystem == null)
                return -1;

            // Each value must be boxed as exactly the type it is cast to, or the unboxing cast
            // throws before the filesystem is called.
            string filename = (string)parameters["filename"];
            uint desiredAccess = (uint)parameters["desiredaccess"];
            uint attributes = (uint)parameters["attributes"];
            uint sharemode = (uint)parameters["sharemode"];

            return ((LanveVan.Filesystem)LanveVan.Startup.UserSession.FileSystem).MacFUSE_CreateFile(
                filename,
                desiredAccess,
                attributes,
                sharemode);
        }

        /// <summary>
        /// Returns 0 without a session or file system, otherwise the result of MacFUSE_CloseFile.
        /// </summary>
        public int CloseFile()
        {
            if (LanveVan.Startup.UserSession == null)
                return 0;

            if (LanveVan.Startup.UserSession.FileSystem == null)
                return 0;

            string filename = (string)parameters["filename"];
            int macfd = (int)parameters["macfd"];

            return ((LanveVan.Filesystem)LanveVan.Startup.UserSession.FileSystem).MacFUSE_CloseFile(
                filename,
                macfd);
        }

        public int OpenFile()
        {
            if (LanveVan.Startup.UserSession == null)
                return -1;

            if (LanveVan.Startup.UserSession.FileSystem == null)
                return -1;

            string filename = (string)parameters["filename"];
            uint desiredAccess = (uint)parameters["desiredaccess"];
            uint attributes = (uint)parameters["attributes"];
            uint sharemode = (uint)parameters["sharemode"];

            // Any exception from the open is logged with the file name and turned into -1.
            try
            {
                return ((LanveVan.Filesystem)LanveVan.Startup.UserSession.FileSystem).MacFUSE_OpenFile(
                    filename,
                    desiredAccess);
            }
            catch (Exception e)
            {
                Logging.LogNormal("OpenFile exception {0} --> {1})", e.ToString(), filename);
            }
            return -1;
        }

        /// <summary>
        /// Reads into a managed buffer of the requested size, then copies only the bytes actually
        /// read to the native pointer in data. Example: size 4096 and a result of 100 copy 100
        /// bytes; a result of 0 or below copies nothing and is returned as is.
        /// </summary>
        public int ReadFile()
        {
            if (LanveVan.Startup.UserSession == null)
                return 0;

            if (LanveVan.Startup.UserSession.FileSystem == null)
                return 0;

            int readCount = -1;

            // size, offset and data must be boxed as ulong, ulong and IntPtr respectively.
            int macfd = (int)parameters["macfd"];
            ulong requestSize = (ulong)parameters["size"];
            ulong offset = (ulong)parameters["offset"];
            IntPtr dataPointer = (IntPtr)parameters["data"];

            byte[] data = new byte[requestSize];

            // data is passed by ref, so the call may replace the array; the copy below reads
            // whichever array data refers to afterwards.
            readCount = ((LanveVan.Filesystem)LanveVan.Startup.UserSession.FileSystem).MacFUSE_ReadFile(
                    (string)parameters["filename"],
                    macfd,
                    ref data,
                    requestSize,
                    offset);

            if (readCount > 0)
            {
                Marshal.Copy(data, 0, dataPointer, readCount);
            }

            return readCount;
        }


        /// <summary>
        /// Copies size bytes from the native pointer into a new managed array before the write and
        /// returns the filesystem's count.
        /// </summary>
        public int WriteFile()
        {
            if (LanveVan.Startup.UserSession == null)
                return 0;

            if (LanveVan.Startup.UserSession.FileSystem == null)
                return 0;

            int writeCount = -1;

            int macfd = (int)parameters["macfd"];
            ulong requestSize = (ulong)parameters["size"];
            ulong offset = (ulong)parameters["offset"];
            IntPtr dataPointer = (IntPtr)parameters["data"];

            byte[] data = new byte[requestSize];

            // Skipped for a zero size, so an empty write passes an empty array and the pointer is
            // never read.
            if (requestSize > 0)
                Marshal.Copy(dataPointer, data, 0, (int)requestSize);

            writeCount = ((LanveVan.Filesystem)LanveVan.Startup.UserSession.FileSystem).MacFUSE_WriteFile(
                    (string)parameters["filename"],
                    macfd,
                    data,
                    requestSize,
                    offset);

            return writeCount;
        }

        /// <summary>
        /// Arguments go to MacFUSE_WriteOnlineFile as macfd, filename, identifier, in that order,
        /// unlike the other calls, which take the file name first.
        /// </summary>
        public int WriteOnlineFile()
        {
            if (LanveVan.Startup.UserSession == null)
                return 0;

            if (LanveVan.Startup.UserSession.FileSystem == null)
                return 0;

            string filename = (string)parameters["filename"];
            int macfd = (int)parameters["macfd"];
            string identifier = (string)parameters["identifier"];

            return ((LanveVan.Filesystem)LanveVan.Startup.UserSession.FileSystem).MacFUSE_WriteOnlineFile(
                    macfd,
                    filename,
                    identifier);
        }

        public int DeleteFile()
        {
            if (LanveVan.Startup.UserSession == null)
                return 0;

            if (LanveVan.Startup.UserSession.FileSystem == null)
                return 0;

            // Only FilesystemException is caught, logged with its ErrorCode and reported as -1;
            // other exceptions propagate to the caller.
            try
            {
                string filename = (string)parameters["filename"];
                return ((LanveVan.Filesystem)LanveVan.Startup.UserSession.FileSystem).MacFUSE_DeleteFile(filename);
            }
            catch (FilesystemException e)
            {
                Logging.LogNormal("MacFUSECommands DeleteFile exception {0} error code {1}", e.ToString(), e.ErrorCode);
                return -1;
            }
        }

        /// <summary>
        /// One command covers both renaming and moving, since both go through
        /// MacFUSE_RenameOrMoveFile with the destination path.
        /// </summary>
        public int MoveFile()
        {
            if (LanveVan.Startup.UserSession == null)
                return 0;

            if (LanveVan.Startup.UserSession.FileSystem == null)
                return 0;

            string filename = (string)parameters["filename"];
            string destination = (string)parameters["destination"];

            return ((LanveVan.Filesystem)LanveVan.Startup.UserSession.FileSystem).MacFUSE_RenameOrMoveFile(
                    filename,
                    destination);
        }

        /// <summary>
        /// Returns the array from MacFUSE_GetContentsOfDirectory for the path as given.
        /// </summary>
        public string[] GetBriefcaseContentsOfDirectory(String path)
        {
            return ((LanveVan.Filesystem)LanveVan.Startup.UserSession.FileSystem).MacFUSE_GetContentsOfDirectory(path);
        }

        /// <summary>
        /// A nonzero status from MacFUSE_GetFileAttributes3 yields null; otherwise five strings in
        /// a fixed order: created, modified, size, isDirectory, permissions. Example: a 2048-byte
        /// file gives "2048" at index 2, with isDirectory as integer text at index 3.
        /// </summary>
        public string[] GetBriefcaseFileAttributes(string path)
        {
            ulong created, modified;
            long size;
            int isDirectory, permissions;
            if (((LanveVan.Filesystem)LanveVan.Startup.UserSession.FileSystem).MacFUSE_GetFileAttributes3(path, out created, out modified, out size, out isDirectory, out permissions) != 0)
                return null;
            return new string[] { created.ToString(), modified.ToString(), size.ToString(), isDirectory.ToString(), permissions.ToString() };
        }

        public int SetBriefcaseFileAttributes(string path, string creationDate, string modifiedDate, ulong? fileSize)
        {
            // The dates are Unix timestamps as text; a missing one leaves that time unchanged.
            ulong created, modified;
            // TryParse leaves 0 in the output when the text is null or not a number, so a missing
            // or unparsable date is passed on as 0.
            ulong.TryParse(creationDate, out created);
            ulong.TryParse(modifiedDate, out modified);
            // A missing size is sent as -1, and the second argument is always -1.
            return ((LanveVan.Filesystem)LanveVan.Startup.UserSession.FileSystem).MacFUSE_SetFileAttributes2(path, -1, created, modified, fileSize.HasValue ? (long)fileSize.Value : -1);
        }

        /// <summary>
        /// Checks flags in a fixed precedence: downloading, uploading, online, shared, then backup.
        /// Example: a file that is both Online and Uploading reports eUpload (2). No session, no
        /// metadata handler or an unknown path give eUnavailable (5).
        /// </summary>
        private int BriefcaseGetFileStatus(string path)
        {
            if (LanveVan.Startup.UserSession == null)
                return (int)BriefcaseStatus.eUnavailable;

            if (LanveVan.Startup.UserSession.MetadataHandler == null)
                return (int)BriefcaseStatus.eUnavailable;

            GardaliaFileData file = LanveVan.Startup.UserSession.MetadataHandler.GetFileDataByPath(path);
            if (file == null)
                return (int)BriefcaseStatus.eUnavailable;

            if (file.Downloading)
                return (int)BriefcaseStatus.eDownload;

            if (file.Uploading)
                return (int)BriefcaseStatus.eUpload;

            if (file.Online)
                return (int)BriefcaseStatus.eOnline;

            if (file.Shared)
                return (int)BriefcaseStatus.eShared;

            // A known file with none of the flags set is reported as backed up.
            return (int)BriefcaseStatus.eBackup;
        }
    }
}

namespace DalnoNia
{
    /// <summary>
    /// Callback signature carrying a position and a file size as signed 64-bit values.
    /// </summary>
    public delegate void UpdateSizeDelegate(long position, long filesize);

    /// <summary>
    /// Callback signature with no arguments and no result.
    /// </summary>
    public delegate void HashFinishedDelegate();
}
