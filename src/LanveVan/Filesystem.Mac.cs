/*
 * Connects MacFUSE-style callbacks to the shared FilesystemBase operations and the user session's
 * metadata handler. Creating or opening a file gets a context pointer from the base class and a
 * descriptor from Facade.FileDescriptorDup. The pair is stored in the static mappedFiles table,
 * which later read, write, attribute, close and delete calls consult under a lock on that table.
 * Reopening a mapped path reuses its descriptor and raises the context's RefCount, and closing
 * lowers it, tearing down only at zero. Most callbacks turn FilesystemException into integer
 * codes, with -999 for access denied, while directory listing repeats FsEnumerateDirectory until
 * no entry is reported.
 */
using Gardalia.Common;
using Gardalia.Exceptions;
using Gardalia.Interfaces;
using Gardalia.Mac;
using Gardalia.Objects;
using System;
using System.Collections.Generic;
using System.IO;

namespace LanveVan
{
    public class Filesystem : FilesystemBase
    {
        /// <summary>
        /// Static, so every Filesystem instance in the process shares it. Keys are descriptors from
        /// Facade.FileDescriptorDup and values are base-class context pointers; all code here locks
        /// the dictionary itself before touching it.
        /// </summary>
        public static Dictionary<int, IntPtr> mappedFiles = new Dictionary<int, IntPtr>();
        protected string _basePath;

        public Filesystem(IUserSession session) : base(session)
        {
            // In this class UpdateDriverStatus only sets _canStart, so it can run before _basePath
            // is assigned.
            UpdateDriverStatus();

            // Prefix that GetRealPath joins to relative paths.
            _basePath = _usersession.MetadataHandler.BasePath;
        }

        // MacFUSE exported methods.

        public int MacFUSE_CreateFile(string FileName, uint DesiredAccess, uint FileAttributes, uint ShareMode)
        {
            // Returns -1 during shutdown, before any context or descriptor is allocated.
            if (_shuttingdown) return -1;

            IntPtr FileContextPtr = IntPtr.Zero;
            int MacFD = 0;

            try
            {
                // The base class fills FileContextPtr; if it throws, no descriptor is allocated
                // and nothing is added to mappedFiles.
                FsCreateFile(FileName, DesiredAccess, FileAttributes, ShareMode, ref FileContextPtr);

                // The descriptor is allocated and mapped only after the create succeeded, so a
                // normally returned MacFD is a key in mappedFiles.
                lock(mappedFiles)
                    mappedFiles[MacFD = Facade.FileDescriptorDup()] = FileContextPtr;
            }
            catch (FilesystemException fSysEx)
            {
                // Access denied maps to -999. Any other code is rethrown as a new
                // FilesystemException that carries only the error code, not the original exception
                // or its stack trace.
                if (fSysEx.ErrorCode == (int)WinError.ACCESS_DENIED) return -999;

                throw new FilesystemException(fSysEx.ErrorCode);
            }

            return MacFD;
        }

        /// <summary>
        /// Removes one reference from the descriptor's context. Only on the transition to zero does
        /// it close the file, free the context, remove the mapping and close the descriptor, in
        /// that order. Returns 0 on every path; problems are only logged.
        /// </summary>
        public int MacFUSE_CloseFile(string path, int macFD)
        {
            int result = 0;

            IntPtr FileContextPtr = IntPtr.Zero;
            lock (mappedFiles)
            {
                if (mappedFiles.TryGetValue(macFD, out FileContextPtr))
                {
                    FileContext fileContext = FilesystemBase.GetContextFromPtr(FileContextPtr);
                    if (fileContext != null)
                    {
                        // Each reuse through OpenFileGetMacFD adds one to RefCount, and this
                        // subtracts one, so two opens of one path need two closes before teardown
                        // runs.
                        int newRefCount = --fileContext.RefCount;
                        if (newRefCount == 0)
                        {
                            try
                            {
                                // FsCloseFile gets the path as passed by the caller, not the
                                // context's RelativePath.
                                FsCloseFile(new FsFileInfo(path), FileContextPtr);

                                FilesystemBase.FreeContext(ref FileContextPtr);

                                mappedFiles.Remove(macFD);

                                Facade.FileDescriptorClose(macFD);
                            }
                            catch (Exception ex)
                            {
                                // A failure at any teardown step is logged and swallowed, and the
                                // later steps are skipped. For example, if FsCloseFile throws, the
                                // entry stays in mappedFiles with RefCount zero.
                                Logging.LogError("{0} MacFUSE_CloseFile(Path {1}, MacFD {2})\r\n{3}\r\n\r\n{4}", result, path, macFD, ex, Environment.StackTrace);
                            }
                        }
                    }
                    else
                    {
                        Logging.LogError("{0} MacFUSE_CloseFile(Path {1}, MacFD {2}); // Context is null. Skipping.", result, path, macFD);
                    }
                }
                else
                {
                    // An unknown descriptor is not treated as an error: it is logged at normal
                    // level and 0 is still returned.
                    Logging.LogNormal("{0} MacFUSE_CloseFile(Path {1}, MacFD {2}); // MacFD not found. Skipping.", result, path, macFD);
                }
            }

            return result;
        }

        /// <summary>
        /// Returns the existing descriptor when the normalized path is already mapped. Otherwise it
        /// opens through FsOpenFile and maps a fresh descriptor. Gives -1 during shutdown or on
        /// non-access FilesystemExceptions and -999 on access denied; other exception types
        /// propagate.
        /// </summary>
        public int MacFUSE_OpenFile(string path, uint desiredAccess)
        {
            int macFD = -1;

            if (!_shuttingdown)
            {
                IntPtr FileContextPtr = IntPtr.Zero;
                try
                {
                    // Check if file is already open. If so, use this MacFD and increment refcount.
                    // The context pointer has to be the same.

                    if ((macFD = OpenFileGetMacFD(path)) == -1)
                    {
                        // Only the 0x40000000 flag is examined. For example, 0xC0000000 opens
                        // ReadWrite, and any value without that flag opens Read.
                        FileAccess fileAccess = FlagOn(desiredAccess, 0x40000000u) ? FileAccess.ReadWrite : FileAccess.Read;   // GENERIC_WRITE

                        // The FileAccess enum value is passed to the base class as a raw uint.
                        FsOpenFile(path, (uint)fileAccess, 0, ref FileContextPtr);

                        lock (mappedFiles)
                            mappedFiles[macFD = Facade.FileDescriptorDup()] = FileContextPtr;
                    }
                }
                catch (FilesystemException fSysEx)
                {
                    if (fSysEx.ErrorCode == (int)WinError.ACCESS_DENIED)
                    {
                        macFD = -999;
                    }
                    else
                    {
                        if (macFD != -1)
                        {
                            Logging.LogError("MacFUSE_OpenFile(Path {0}, DesiredAccess {1}); // Exception thrown, leaking MacFD = {2}", path, desiredAccess, macFD);
                            macFD = -1;
                        } 
                    }
                }
            }

            return macFD;
        }

        /// <summary>
        /// Scans mappedFiles linearly for a context whose RelativePath equals the normalized path.
        /// On a match it increments that context's RefCount as a side effect and returns the
        /// descriptor; otherwise it returns -1. The first match in dictionary enumeration order
        /// wins.
        /// </summary>
        private int OpenFileGetMacFD(string path)
        {
            string fileName = FilesystemBase.NormalizeFilename(path);

            lock (mappedFiles)
            {
                foreach (KeyValuePair<int, IntPtr> kvPair in mappedFiles)
                {
                    // Indexing by kvPair.Key returns the same pointer as kvPair.Value.
                    FileContext fileContext = FilesystemBase.GetContextFromPtr(mappedFiles[kvPair.Key]);
                    if (fileName == fileContext.RelativePath)
                    {
                        fileContext.RefCount++;

                        return kvPair.Key;
                    }
                }
            }
            return -1;
        }

        public int MacFUSE_ReadFile(string path, int macFD, ref byte[] bufferIn, ulong size, ulong offset)
        {
            // Shutdown throws instead of returning a code. Every later failure is caught below and
            // turned into -1.
            if (_shuttingdown) throw new FilesystemException(WinError.NOT_SUPPORTED);

            FileContext ctx = null;
            try
            {
                IntPtr FileContextPtr = IntPtr.Zero;
                lock (mappedFiles)
                    FileContextPtr = mappedFiles[macFD];

                ctx = FilesystemBase.GetContextFromPtr(FileContextPtr);
                if (ctx == null) throw new FilesystemException(WinError.INVALID_HANDLE);

                int res = 0;
                // size and offset are narrowed with plain casts. In an unchecked context a size of
                // 4,294,967,306 (2^32 + 10) becomes 10. On success, res holds the count FsReadFile
                // reports, and that is returned.
                FsReadFile(new FsFileInfo(ctx.RelativePath), FileContextPtr, (long)offset, bufferIn, (int)size, ref res);

                return res;
            }
            catch (Exception exx)
            {
                // ctx is still null if the failure happened before the context was resolved, so a
                // generic message is logged instead of the path.
                _usersession.LogEvent3(ctx != null ? ctx.RelativePath + "\r\n" + exx.ToString() : "Unexpected MacFUSE_ReadFile error");
                return -1;
            }
        }

        /// <summary>
        /// Unlike MacFUSE_ReadFile, an unknown descriptor returns -999 rather than throwing. Access
        /// denied also gives -999, while other FilesystemExceptions, such as INVALID_HANDLE,
        /// propagate without logging. Any other exception is logged and rethrown.
        /// </summary>
        public int MacFUSE_WriteFile(string path, int macFD, byte[] bufferIn, ulong size, ulong offset)
        {
            if (_shuttingdown) throw new FilesystemException(WinError.NOT_SUPPORTED);

            FileContext ctx = null;
            try
            {
                int res = 0;

                IntPtr FileContextPtr = IntPtr.Zero;
                lock (mappedFiles)
                {
                    if (mappedFiles.TryGetValue(macFD, out FileContextPtr))
                    {
                        if ((ctx = FilesystemBase.GetContextFromPtr(FileContextPtr)) != null)
                        {
                            // FsWriteFile runs while the mappedFiles lock is held, so closes,
                            // opens and deletes on any descriptor wait until the write finishes.
                            FsWriteFile(new FsFileInfo(ctx.RelativePath), FileContextPtr, (long)offset, bufferIn, (int)size, ref res);
                        }
                        else
                        {
                            throw new FilesystemException(WinError.INVALID_HANDLE);
                        }
                    }
                    else
                    {
                        return -999;
                    }
                }

                return res;
            }
            catch (FilesystemException fsEx)
            {
                if (fsEx.ErrorCode == (int)WinError.ACCESS_DENIED) return -999;
                // A rethrow from this catch is not caught by the sibling catch below, so it leaves
                // the method unlogged.
                throw;
            }
            catch (Exception exx)
            {
                _usersession.LogEvent3(ctx != null ? ctx.RelativePath + "\r\n" + exx.ToString() : "Unexpected MacFUSE_WriteFile error");   // log to avoid lost debugging info
                throw;
            }
        }

        /// <summary>
        /// For a context flagged IsOnline, it replaces Data with a BinaryWriter record and loads
        /// those bytes into a new Stream. For other contexts it only checks that the descriptor
        /// resolves. Returns 0 or throws.
        /// </summary>
        public int MacFUSE_WriteOnlineFile(int macFD, string FileName, string onlineGuid)
        {
            if (_shuttingdown) throw new FilesystemException(WinError.NOT_SUPPORTED);

            try
            {
                FileContext ctx = null;

                lock (mappedFiles)
                    ctx = FilesystemBase.GetContextFromPtr(mappedFiles[macFD]);

                if (ctx == null) throw new FilesystemException(WinError.INVALID_HANDLE);

                FileName = FilesystemBase.NormalizeFilename(FileName);

                if (ctx.IsOnline)
                {
                    ctx.IsWriteOperation = true;

                    using (MemoryStream ms = new MemoryStream())
                    {
                        using (BinaryWriter bw = new BinaryWriter(ms))
                        {
                            // BinaryWriter writes the string with a 7-bit-encoded length prefix
                            // and then its UTF-8 bytes; each bool is one byte. A 36-character
                            // ASCII guid therefore yields 1 + 36 + 1 + 1 = 39 bytes.
                            bw.Write(onlineGuid);
                            bw.Write(false);
                            bw.Write(false);
                        }

                        ctx.Data = ms.ToArray();
                    }

                    // After the Write, the new stream's Position is at Data.Length, not at 0.
                    ctx.Stream = new MemoryStream();
                    ctx.Stream.Write(ctx.Data, 0, ctx.Data.Length);
                }
            }
            catch(Exception exx)
            {
                // If normalization itself failed, the caller's raw FileName is what gets logged.
                _usersession.LogEvent3(FileName + "\r\n" + exx.ToString());   // log to avoid lost debugging info
                throw;
            }

            return 0;
        }


        /// <summary>
        /// Empty override; on this platform renames go through MacFUSE_RenameOrMoveFile, which
        /// calls the metadata handler directly.
        /// </summary>
        protected override void FsRenameOrMoveFile(FsFileInfo FileInfo, string NewFileName)
        {
        }

        /// <summary>
        /// Validates the names, then moves the metadata item. Returns 0 on success, -999 on access
        /// denied and -1 on any other failure.
        /// </summary>
        public int MacFUSE_RenameOrMoveFile(string FileName, string NewFileName)
        {
            if (_shuttingdown) throw new FilesystemException(WinError.NOT_SUPPORTED);

            try
            {
                // Checked on the raw names with culture-sensitive, case-sensitive EndsWith.
                // Renaming a non-.ld name to a .ld name is refused, while a .ld file may take any
                // name: "a.txt" to "a.ld" fails with INVALID_NAME (returned as -1).
                bool isLdFile = FileName.EndsWith(".ld");
                bool isNewFileNameLdFile = NewFileName.EndsWith(".ld");
                if (!isLdFile)
                {
                    if (isNewFileNameLdFile)
                    {
                        throw new FilesystemException(WinError.INVALID_NAME);
                    }
                }

                FileName = FilesystemBase.NormalizeFilename(FileName);

                GardaliaFileData fd = _usersession.MetadataHandler.GetFileDataByPath(FileName);
                // Missing source metadata becomes FILE_NOT_FOUND and so -1.
                if (fd == null) throw new FilesystemException(WinError.FILE_NOT_FOUND);

                NewFileName = FilesystemBase.NormalizeFilename(NewFileName);

                // An unsupported destination name is reported as access denied and so returns
                // -999.
                if (!IsSupported(NewFileName)) throw new FilesystemException(WinError.ACCESS_DENIED);

                // Source and destination are both checked, so moving a file into or out of a
                // read-only location is refused.
                if (_usersession.MetadataHandler.IsPathReadonly(FileName)
                    || _usersession.MetadataHandler.IsPathReadonly(NewFileName))
                    throw new FilesystemException(WinError.ACCESS_DENIED);

                _usersession.MetadataHandler.MoveFilesystemItem(fd, NewFileName);

                return 0;
            }
            catch (FilesystemException fSysEx)
            {
                if (fSysEx.ErrorCode == (int)WinError.ACCESS_DENIED) return -999;
                return -1;
            }
            catch (Exception ex)
            {
                // Non-filesystem exceptions are logged before returning -1; FilesystemExceptions
                // are not logged.
                LogException(ex);
                return -1;
            }
        }

        /// <summary>
        /// Empty overrides: mounting, deleting through the base path and releasing unused files do
        /// nothing here. The volume ID and label ref parameters are left as the caller passed them.
        /// </summary>
        protected override void FsMount()
        {
        }

        protected override void FsGetVolumeId(ref uint VolumeID)
        {
        }

        protected override void FsGetVolumeLabel(ref string VolumeLabel)
        {
        }

        protected override void FsDeleteFile(FsFileInfo FileInfo)
        {
        }

        public override void ReleaseUnusedFiles()
        {
        }

        /// <summary>
        /// Nothing to update on this platform.
        /// </summary>
        public override void UpdateDriveLetter()
        {
            // Not applicable.
        }

        public override void NotifyFileChanged(string path)
        {
            // Each of the four notifications forwards one path to Facade only while _running is
            // set; otherwise the change is dropped.
            if (_running)
            {
                Facade.FileSystemChangedNotification(path);
            }
        }

        public override void NotifyFileAdded(string path)
        {
            if (_running)
            {
                Facade.FileSystemChangedNotification(path);
            }
        }

        public override void NotifyFileRemoved(string path)
        {
            if (_running)
            {
                Facade.FileSystemChangedNotification(path);
            }
        }

        public override void NotifyFileMoved(string oldname, string newname)
        {
            if (_running)
            {
                // Only the new name is reported for a move; the old path gets no notification.
                Facade.FileSystemChangedNotification(newname);
            }
        }

        public override void Start()
        {
            // Logs the start, enables notifications and MacFUSE calls, then runs the response
            // handler's start, execute and completed sequence for eStartFileSystem.
            _usersession.LogEvent(this, string.Format("Filesystem started (Mac OS X version)"));

            _running = true;

            _shuttingdown = false;

            ResponseHandler.ResponseStart(ResponseType.eStartFileSystem, 0);
            ResponseHandler.ResponseExecute();
            ResponseHandler.ResponseExecuteCompleted();
        }

        public override void Stop()
        {
            // Signals any waiting unmount and stops notifications. _shuttingdown is left unchanged
            // here.
            if (_unmountEvent != null) _unmountEvent.Set();
            _running = false;
        }

        /// <summary>
        /// Calls FsEnumerateDirectory repeatedly with the same context pointer until FileFound is
        /// false. The first call allocates the context and later calls advance it, while Index and
        /// Restart stay at 0 and false. The names returned are those the override reports, so
        /// online files appear under their online names.
        /// </summary>
        public string[] MacFUSE_GetContentsOfDirectory(string path)
        {
            FsFileInfo fileInfo = new FsFileInfo(path);
            IntPtr EnumerationContext = IntPtr.Zero;
            string Mask = "*";
            int Index = 0;
            bool Restart = false;
            bool FileFound = false;
            string FileName = "";
            DateTime CreationTime = DateTime.Now;
            DateTime LastAccessTime = DateTime.Now;
            DateTime LastWriteTime = DateTime.Now;
            long EndOfFile = 0;
            long AllocationSize = 0;
            long FileId = 0;
            uint FileAttributes = 0;

            List<string> results = new List<string>();

            try
            {
                do
                {
                    FsEnumerateDirectory(fileInfo, ref EnumerationContext, Mask, Index, Restart, ref FileFound, ref FileName, ref CreationTime, ref LastAccessTime, ref LastWriteTime, ref EndOfFile, ref AllocationSize, ref FileId, ref FileAttributes);

                    if (FileFound)
                    {
                        results.Add(FileName);
                    }
                }
                while (FileFound);
            }
            finally
            {
                // Runs even if enumeration throws; in that case the override has already closed
                // and freed the context in its own catch before rethrowing.
                FsCloseEnumeration(fileInfo, EnumerationContext);
            }

            return results.ToArray();
        }

        /// <summary>
        /// Returns 0 when found, -1 when not found and -2 on a FilesystemException. Other exception
        /// types propagate.
        /// </summary>
        public int MacFUSE_GetFileAttributes3(string path, out ulong creationUnixTimestamp, out ulong modificationUnixTimestamp, out long size, out int isDirectory, out int posixPermissions)
        {
            // 0 success
            // -1 not found
            // -2 error

            int rval = 0;

            // All outputs are zeroed first, so callers see zeros with -1 and -2.
            creationUnixTimestamp = 0;
            modificationUnixTimestamp = 0;
            size = 0;
            isDirectory = 0;
            posixPermissions = 0;

            try
            {

                bool FileFound = false;
                DateTime CreationTime = DateTime.Now;
                DateTime LastAccessTime = DateTime.Now;
                DateTime LastWriteTime = DateTime.Now;
                long EndOfFile = 0;
                long AllocationSize = 0;
                // Starts as NORMAL so that, unless FsGetFileInfo changes it, the entry is a
                // writable non-directory.
                uint FileAttributes = (uint)Constants.FILE_ATTRIBUTE_NORMAL;
                long PathKey = 0;

                FsGetFileInfo(path, ref FileFound, ref CreationTime, ref LastAccessTime, ref LastWriteTime, ref EndOfFile, ref AllocationSize, ref PathKey, ref FileAttributes);
                if (FileFound)
                {
                    // 621355968000000000 is the tick count at the Unix epoch, and 10,000,000 ticks
                    // make one second: epoch ticks plus 15,000,000 gives 1. The cast applies to
                    // the difference before the division, and no time-zone conversion is done.
                    creationUnixTimestamp = (ulong)(CreationTime.Ticks - 621355968000000000) / 10000000; // Ticks (100 ns) since 1.1.1970 00:00:00
                    modificationUnixTimestamp = (ulong)(LastWriteTime.Ticks - 621355968000000000) / 10000000;   // Ticks (100 ns) since 1.1.1970 00:00:00
                    // If the file is currently mapped, its context's ActualFileSize wins over the
                    // metadata AllocationSize.
                    long actualFileSize = GetAllocationSizeForOpenFile(path);
                    size = (actualFileSize != -1 ? actualFileSize : AllocationSize);
                    isDirectory = ((FileAttributes & (uint)Constants.FILE_ATTRIBUTE_DIRECTORY) == (uint)Constants.FILE_ATTRIBUTE_DIRECTORY) ? 1 : 0;
                    // 365 is octal 555 (r-xr-xr-x) and 511 is octal 777 (rwxrwxrwx), chosen by the
                    // READONLY attribute bit.
                    posixPermissions = ((FileAttributes & (uint)Constants.FILE_ATTRIBUTE_READONLY) == (uint)Constants.FILE_ATTRIBUTE_READONLY) ? 365 : 511;    // rwxrwxrwx
                }
                else
                {
                    rval = -1;
                }

            }
            catch (FilesystemException)
            {
                rval = -2;
            }

            return rval;
        }

        /// <summary>
        /// Returns ActualFileSize of the first mapped context whose RelativePath equals the
        /// normalized path. Returns -1 when the path is not open, which is the value the caller
        /// tests for.
        /// </summary>
        private long GetAllocationSizeForOpenFile(string path)
        {
            string fileName = FilesystemBase.NormalizeFilename(path);

            lock (mappedFiles)
            {
                foreach (KeyValuePair<int, IntPtr> kvPair in mappedFiles)
                {
                    FileContext fileContext = FilesystemBase.GetContextFromPtr(mappedFiles[kvPair.Key]);
                    if (fileName == fileContext.RelativePath)
                    {
                        return fileContext.ActualFileSize;
                    }
                }
            }
            return -1;
        }

        /// <summary>
        /// Returns -999 for a read-only path. Returns -1 when the path has no metadata or when a
        /// size change names an unmapped descriptor, and 0 otherwise. A fileSize of -1 leaves the
        /// size alone, and a timestamp of 0 leaves that time alone.
        /// </summary>
        public int MacFUSE_SetFileAttributes2(string path, int macFD, ulong creationUnixTimestamp, ulong lastModificationUnixTimestamp, long fileSize)
        {
            int err = 0;

            string normalizedPath = FilesystemBase.NormalizeFilename(path);
            if (_usersession.MetadataHandler.IsPathReadonly(normalizedPath))
            {
                err = -999;
            }
            else
            {
                GardaliaFileData fileData = _usersession.MetadataHandler.GetFileDataByPath(normalizedPath);
                if (fileData == null)
                {
                    err = -1;
                }
                else
                {
                    if (fileSize != -1)
                    {
                        IntPtr FileContextPtr = IntPtr.Zero;
                        lock (mappedFiles)
                        {
                            if (mappedFiles.TryGetValue(macFD, out FileContextPtr))
                            {
                                // Runs under the mappedFiles lock and uses the normalized path,
                                // not the context's RelativePath.
                                FsSetEndOfFile(new FsFileInfo(normalizedPath), FileContextPtr, fileSize);
                            }
                            else
                            {
                                err = -1;
                            }
                        }
                    }

                    // Times are applied only when the size step succeeded or was skipped, so a
                    // failed size change also leaves timestamps untouched.
                    if (err == 0)
                    {
                        DateTime? creationTime = null;
                        if (creationUnixTimestamp > 0)
                        {
                            // The epoch is Kind Unspecified, so 86,400 becomes exactly one day
                            // after it with no local or UTC conversion.
                            DateTime epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Unspecified);
                            creationTime = epoch.AddSeconds(creationUnixTimestamp);
                        }

                        DateTime? lastModificationTime = null;
                        if (lastModificationUnixTimestamp > 0)
                        {
                            DateTime epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Unspecified);
                            lastModificationTime = epoch.AddSeconds(lastModificationUnixTimestamp);
                        }

                        // Only the creation and last-modification slots receive values; the other
                        // four are null, and a zero timestamp also passes null.
                        _usersession.MetadataHandler.SetFileAttributes(fileData, null, null, null, creationTime, null, lastModificationTime);
                    }
                }
            }

            return err;
        }

        /// <summary>
        /// Unlike the lookups above, this does not stop at the first match. It sets the Stream
        /// length on every mapped context for the path and skips contexts without a Stream.
        /// </summary>
        private void SetAllocationSizeForOpenFile(string path, long fileSize)
        {
            string fileName = FilesystemBase.NormalizeFilename(path);

            lock (mappedFiles)
            {
                foreach (KeyValuePair<int, IntPtr> kvPair in mappedFiles)
                {
                    FileContext fileContext = FilesystemBase.GetContextFromPtr(kvPair.Value);
                    if (fileName == fileContext.RelativePath)
                    {
                        if (fileContext.Stream != null)
                            fileContext.Stream.SetLength(fileSize);
                    }
                }
            }
        }


        /// <summary>
        /// Reports at most one entry per call through the ref parameters, and FileFound false means
        /// the end. A zero EnumerationContext opens a new enumeration from the metadata handler and
        /// stores its pointer for later calls. A non-zero pointer resumes the stored context.
        /// </summary>
        protected override void FsEnumerateDirectory(FsFileInfo DirectoryInfo, ref nint EnumerationContext, string Mask, int Index, bool Restart, ref bool FileFound, ref string FileName, ref DateTime CreationTime, ref DateTime LastAccessTime, ref DateTime LastWriteTime, ref long EndOfFile, ref long AllocationSize, ref long FileId, ref uint FileAttributes)
        {
            if (_shuttingdown) throw new FilesystemException(WinError.NOT_SUPPORTED);

            IEnumerationContext ectx = null;

            // Set up front so every early return, including an empty folder, reports no entry.
            FileFound = false;

            try
            {
                if (Restart)
                {
                    // Restart discards the current context through FreeEnumerationContext before
                    // the zero-pointer test below.
                    if (EnumerationContext != IntPtr.Zero)
                    {
                        FreeEnumerationContext(ref EnumerationContext, DirectoryInfo.FileName);
                    }
                }

                if (EnumerationContext.Equals(IntPtr.Zero))
                {
                    // A folder without access reports FILE_NOT_FOUND, which the catch rethrows
                    // after cleanup.
                    if (!_usersession.MetadataHandler.HasAcessToFolder(DirectoryInfo.FileName)) throw new FilesystemException(WinError.FILE_NOT_FOUND);
                    ectx = _usersession.MetadataHandler.GetEnumerationContext(DirectoryInfo.FileName, Mask);
                    EnumerationContext = FilesystemBase.GetContextPointer(ectx);

                    // The pointer is stored before this return, so even an empty folder leaves a
                    // context for the caller to close.
                    if (!ectx.HasFiles) return;
                }
                else
                {
                    ectx = FilesystemBase.GetEnumContextFromPtr(EnumerationContext);
                }

                GardaliaFileData fileData = null;
                string filePath = null;
                // Skips system files, "." and "..", and entries with null FileData. A ForceExists
                // entry is returned at once with the context's own values.
                while ((FileFound = ectx.MoveNext()))
                {
                    if (FilesystemBase.IsSystemFile(ectx.FileName))
                    {
                        continue;
                    }

                    if (ectx.FileName == "." || ectx.FileName == "..") continue;

                    // filePath is used only for the read-only check further down.
                    if (DirectoryInfo.FileName == PathUtils.ROOTCHAR)
                    {
                        filePath = PathUtils.ROOTCHAR + ectx.FileName;
                    }
                    else
                    {
                        filePath = DirectoryInfo.FileName + PathUtils.ROOTCHAR + ectx.FileName;
                    }
                    // ForceExists entries skip the FileData check and the hidden and read-only
                    // adjustments, and report Length as both sizes.
                    if (ectx.ForceExists)
                    {
                        FileFound = true;
                        CreationTime = ectx.CreationTime;
                        LastAccessTime = ectx.LastAccessTime;
                        LastWriteTime = ectx.LastWriteTime;
                        EndOfFile = ectx.Length;
                        AllocationSize = EndOfFile;
                        FileId = 0;
                        FileAttributes = ectx.Attributes;
                        FileName = ectx.FileName;
                        return;
                    }

                    fileData = ectx.FileData;

                    if (fileData == null)
                    {
                        continue;
                    }
                    break;
                }

                // After the loop, fileData is non-null only if it caused the break, so this also
                // covers the loop ending because MoveNext returned false.
                if (fileData == null)
                {
                    FileFound = false;
                }

                if (FileFound)
                {
                    CreationTime = ectx.CreationTime;
                    LastAccessTime = ectx.LastAccessTime;
                    // A ModifiedDate of DateTime.MinValue counts as unset, and the enumeration's
                    // own write time is used instead.
                    LastWriteTime = (fileData.ModifiedDate == DateTime.MinValue ? ectx.LastWriteTime : fileData.ModifiedDate);
                    // Folders and online files report size 0, so a listed online file shows as
                    // empty.
                    if (!FilesystemBase.IsDirectory(ectx.Attributes) && !FilesystemBase.IsOnline(fileData))
                        EndOfFile = ectx.Length;
                    else
                        EndOfFile = 0;

                    AllocationSize = EndOfFile;
                    FileId = 0;

                    // The enumeration's other attribute bits are dropped here. The result is only
                    // DIRECTORY or NORMAL, with HIDDEN, READONLY and SYSTEM added below.
                    FileAttributes = (uint)(FilesystemBase.IsDirectory(ectx.Attributes) ? Constants.FILE_ATTRIBUTE_DIRECTORY : Constants.FILE_ATTRIBUTE_NORMAL);

                    if (fileData.Type == FileType.File)
                    {
                        // Online files are listed under the name from GetOnlineFilename, not their
                        // stored name.
                        FileName = FilesystemBase.IsOnline(fileData) ? FilesystemBase.GetOnlineFilename(ectx.FileName) : ectx.FileName;
                    }
                    else
                    {
                        FileName = ectx.FileName;
                    }

                    if (fileData.Hidden)
                    {
                        FileAttributes = (uint)(FileAttributes | (uint)Constants.FILE_ATTRIBUTE_HIDDEN);
                    }

                    // Make known folders readonly.

                    if (fileData.ReadOnly ||
                        fileData.Id == FileSystemConstants.TEAM_FOLDER_ROOTID ||
                        _usersession.MetadataHandler.IsPathReadonly(filePath, true))
                    {
                        FileAttributes = (uint)(FileAttributes | (uint)Constants.FILE_ATTRIBUTE_READONLY);
                    }

                    // The team-folder root is additionally marked SYSTEM, on top of READONLY from
                    // the step above.
                    if (fileData.Id == FileSystemConstants.TEAM_FOLDER_ROOTID)
                    {
                        FileAttributes = (uint)(FileAttributes | (uint)Constants.FILE_ATTRIBUTE_SYSTEM);
                    }
                }

                return;
            }
            catch (Exception ex)
            {
                // On any failure the context is closed and freed before rethrowing.
                // MacFUSE_GetContentsOfDirectory still calls FsCloseEnumeration in its finally
                // block.
                FileFound = false;

                if (ectx != null)
                {
                    ectx.Close();
                }

                FreeEnumerationContext(ref EnumerationContext, DirectoryInfo.FileName);

                LogException(ex);

                throw;
            }
        }


        /// <summary>
        /// Returns -999 for a read-only path or access denied, -1 for other failures, and 0
        /// otherwise. It also returns 0 when the path has no metadata, in which case nothing is
        /// closed or deleted.
        /// </summary>
        public int MacFUSE_DeleteFile(string FileName)
        {
            if (_shuttingdown) throw new FilesystemException(WinError.NOT_SUPPORTED);

            try
            {
                string normalizedFileName = FilesystemBase.NormalizeFilename(FileName);

                if (_usersession.MetadataHandler.IsPathReadonly(normalizedFileName))
                    return -999;

                GardaliaFileData fd = _usersession.MetadataHandler.GetFileDataByPath(normalizedFileName);
                if (fd != null)
                {
                    // Close all matching items

                    string normalizedPath = FilesystemBase.NormalizeFilename(FileName);
                    // Each open descriptor for the path gets one MacFUSE_CloseFile call, which
                    // only lowers RefCount. That call takes this same lock again, which C#'s
                    // Monitor-based lock allows on the same thread.
                    lock (mappedFiles)
                    {
                        // Iterates a copy because MacFUSE_CloseFile may remove entries from
                        // mappedFiles during the loop.
                        foreach (var fileIdFileCtxPair in new Dictionary<int, IntPtr>(mappedFiles))
                        {
                            FileContext fileContext = FilesystemBase.GetContextFromPtr(fileIdFileCtxPair.Value);
                            if (fileContext != null)
                            {
                                if (normalizedPath == fileContext.RelativePath)
                                {
                                    try
                                    {
                                        MacFUSE_CloseFile(FileName, fileIdFileCtxPair.Key);
                                        Logging.LogVerbose("MacFUSE_DeleteFile(FileName {0}); MacFUSE_CloseFile(FileName {0}, MacFD {1}); // Close before delete", FileName, fileIdFileCtxPair.Key);
                                    }
                                    catch (Exception ex)
                                    {
                                        Logging.LogError("MacFUSE_DeleteFile(FileName {0}); MacFUSE_CloseFile(FileName {0}, MacFD {1}); // Close before delete - exception occured\r\n{2}\r\n\r\n{3}", FileName, fileIdFileCtxPair.Key, ex, Environment.StackTrace);
                                    }
                                }
                            }
                            else
                            {
                                Logging.LogError("MacFUSE_DeleteFile(FileName {0}); MacFUSE_CloseFile(FileName {0}, MacFD {1}); // Close before delete - context is null\r\n{2}", FileName, fileIdFileCtxPair.Key, Environment.StackTrace);
                            }

                        }
                    }

                    // Delete

                    _usersession.MetadataHandler.DeleteFilesystemItem(fd);
                }

                return 0;
            }
            catch (FilesystemException fsEx)
            {
                // Every FilesystemException is logged here, including access denied, before being
                // mapped to -999 or -1.
                Logging.LogError("MacFUSE_DeleteFile(Path {0}) {1}", FileName, fsEx);

                if (fsEx.ErrorCode == (int)WinError.ACCESS_DENIED)
                    return -999;

                return -1;
            }
            catch (Exception ex)
            {
                Logging.LogError("MacFUSE_DeleteFile(Path {0}) {1}", FileName, ex);
                return -1;
            }
        }


        #region FilesystemBase implementation

        protected override void UpdateDriverStatus()
        {
            // On this platform the filesystem is marked startable with no driver check.
            try
            {
                _canStart = true;
            }
            catch
            {
                _canStart = false;
            }
        }

        protected string GetRealPath(string path)
        {
            // Plain concatenation with no separator added, so path must begin with one: base "/x"
            // plus "/a" gives "/x/a".
            return _basePath + path;
        }

        protected bool IsDirectory(string path)
        {
            // Checks the real disk, so it expects a full path such as one from GetRealPath rather
            // than a relative one.
            return Directory.Exists(path);
        }

        #endregion


        /// <summary>
        /// Wraps a FileAPI find handle, and the constructor already reads the first match. Because
        /// FileData is always null, FsEnumerateDirectory skips its entries unless ForceExists is
        /// true.
        /// </summary>
        public class EnumerationContext : IEnumerationContext
        {
            private WIN32_FIND_DATA _findData;
            private IntPtr _handle;
            private bool _hasFiles = false;
            private int _index = -1;
            private string _rootPath;

            public EnumerationContext(string path, string mask)
            {
                _findData = new WIN32_FIND_DATA();

                _handle = FileAPI.FindFirstFile(path, mask, out _findData);

                // A handle of -1 means no match, so HasFiles is false and the first MoveNext
                // returns false.
                _hasFiles = ((int)_handle != -1);

                _index = -1;
            }

            public GardaliaFileData FileData
            {
                get { return null; }
            }

            public bool ForceExists { get; private set; }

            public IntPtr Handle
            {
                get { return _handle; }
            }

            public int Index
            {
                get { return _index; }
            }

            public string FilePath
            {
                get
                {
                    return Path.Combine(_rootPath, _findData.cFileName);
                }
            }

            public string FileName
            {
                get { return _findData.cFileName; }
            }

            public uint Attributes
            {
                get { return _findData.dwFileAttributes; }
            }

            public DateTime CreationTime
            {
                // The FILETIME halves are joined as high shifted by 32 plus low read as unsigned,
                // then DateTime.FromFileTime converts that UTC file time to local time. High 1 and
                // low 0 give 4,294,967,296 ticks.
                get { return DateTime.FromFileTime((((long)_findData.ftCreationTime.dwHighDateTime << 32) + (uint)_findData.ftCreationTime.dwLowDateTime)); }
            }

            public DateTime LastAccessTime
            {
                get { return DateTime.FromFileTime((((long)_findData.ftLastAccessTime.dwHighDateTime << 32) + (uint)_findData.ftLastAccessTime.dwLowDateTime)); }
            }

            public DateTime LastWriteTime
            {
                get { return DateTime.FromFileTime((((long)_findData.ftLastWriteTime.dwHighDateTime << 32) + (uint)_findData.ftLastWriteTime.dwLowDateTime)); }
            }

            public long Length
            {
                // High part shifted by 32 plus low: high 1 and low 5 give 4,294,967,301 bytes.
                get { return ((long)_findData.nFileSizeHigh << 32) + _findData.nFileSizeLow; }
            }

            public bool HasFiles
            {
                get { return _hasFiles; }
            }

            #region IEnumerationContext implementation

            public bool MoveNext()
            {
                // _index starts at -1, so the first call makes it 0 and reports the entry read by
                // the constructor without calling FindNextFile.
                if (++_index == 0)
                {
                    return _hasFiles;
                }

                bool ret = FileAPI.FindNextFile(_handle, out _findData);

                return ret;
            }

            public void Close()
            {
                // FsEnumerateDirectory calls this on failure before freeing the context pointer.
                FileAPI.FindClose(_handle);
            }

            #endregion
        }
    }
}
