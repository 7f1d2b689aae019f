/*
 * Connects a virtual drive's file callbacks to a user session, whose metadata handler,
 * synchronisation handler, download handler and coordinator store, upload and track each item.
 * Each open handle keeps its state in a FileContext. GetContextPointer wraps it in a GCHandle and
 * returns it as an nint, later callbacks resolve it with GetContextFromPtr, and FreeContext
 * releases it. A handle's content comes from one of three sources: a real stream from the metadata
 * handler, a small placeholder for online files written with BinaryWriter as a string and two
 * booleans, or generated desktop.ini and metadata bytes kept in Data. The usual order of calls is
 * create or open, then reads, writes and size changes, then close. FsCloseFile is where a new
 * file's Create entry is queued and where content or link changes are logged. Subclasses supply
 * mounting, enumeration, delete, rename, volume details and change notifications.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Threading;
using Gardalia.Exceptions;
using Gardalia.Objects;
using Gardalia.Objects.Threading;
using Gardalia.Localisation;
using Gardalia.Mac;

namespace Gardalia.Interfaces
{
    /// <summary>
    /// Abstract base for a mounted drive. The protected Fs* methods hold the shared callback
    /// behaviour, and the abstract members are left to each platform-specific subclass.
    /// </summary>
    public abstract class FilesystemBase : IRunnable, ILogName
    {
        /// <summary>
        /// Fixed log name returned by the LogName property.
        /// </summary>
        private const string LOGNAME = "Filesystem";
        /// <summary>
        /// Created unsignalled in the constructor. WaitForUnmount blocks on it and then closes it,
        /// so it can be waited on only once.
        /// </summary>
        protected WaitObject _unmountEvent;
        /// <summary>
        /// Exposed read-only through Running. This class reads it but does not assign it, and
        /// WaitForUnmount returns at once while it is false.
        /// </summary>
        protected bool _running = false;
        /// <summary>
        /// Exposed read-only through CanStart. This class does not assign it.
        /// </summary>
        protected bool _canStart = false;
        protected string _basePath;
        protected string _mountingPoint;
        /// <summary>
        /// Volatile, so a shutdown flag set on one thread is seen by callbacks running on others.
        /// Most callbacks check it first and fail with NOT_SUPPORTED. Closing files and
        /// enumerations do not check it, so open handles can still be released during shutdown.
        /// </summary>
        protected volatile bool _shuttingdown = false;
        protected IUserSession _usersession;
        /// <summary>
        /// Localised name of the team folders root. FsGetFileInfo and FsOpenFile test normalized
        /// paths against it as a prefix to decide whether to serve a generated desktop.ini.
        /// </summary>
        protected string _teamfolders;
        /// <summary>
        /// The zero Windows file time. FsSetFileAttributes treats it, and DateTime.MinValue, as "no
        /// time supplied" and leaves that time unset.
        /// </summary>
        private DateTime _nullDate = DateTime.FromFileTimeUtc(0x0L);

        /// <summary>
        /// State for one open handle, reached from the nint handle context through a GCHandle. It
        /// is created in FsCreateFile or FsOpenFile and read back in every later callback on the
        /// same handle.
        /// </summary>
        public class FileContext
        {
            /// <summary>
            /// Content stream of a real file. For a handle from FsCreateFile it is whatever
            /// CreateItemOnDrive returned, which FsCloseFile and FsWriteFile cast to MemoryStream
            /// for online placeholders.
            /// </summary>
            public Stream Stream;
            /// <summary>
            /// True for handles from FsCreateFile and after the first FsWriteFile. It decides
            /// whether FsCloseFile logs a content or link change, and whether FsSetEndOfFile
            /// reopens the stream.
            /// </summary>
            public bool IsWriteOperation;
            public string RelativePath;
            public bool IsFolder;
            public bool IsOnline;
            /// <summary>
            /// Not set by any path in this class. FsReadFile only tests it when deciding whether to
            /// open a stream lazily.
            /// </summary>
            public bool IsReadOperation;
            /// <summary>
            /// Starts at 1 and is not changed by the methods here.
            /// </summary>
            public int RefCount;
            public bool IsFakeFile;
            /// <summary>
            /// Bytes served by FsReadFile when the handle is an online placeholder or a fake file,
            /// in place of Stream.
            /// </summary>
            public Byte[] Data;
            /// <summary>
            /// Counts FsReadFile calls on this handle. The value is not read back here.
            /// </summary>
            public int ReadCount;
            /// <summary>
            /// Set by FsCreateFile for new files, not folders. FsCloseFile then queues one Create
            /// sync entry with the final size and clears the flag, so a second close does not queue
            /// it again.
            /// </summary>
            public bool RaiseCreateOnClose;
            /// <summary>
            /// Logical size of the content. FsReadFile clamps reads of real files to it,
            /// FsWriteFile grows it past the last byte written, and FsSetEndOfFile sets it
            /// outright.
            /// </summary>
            public long ActualFileSize;

            public FileContext()
            {
                this.IsWriteOperation = false;
                this.RelativePath = string.Empty;
                this.IsFolder = false;
                this.IsOnline = false;
                this.RefCount = 1;
            }
        }

        /// <summary>
        /// Two TrackInfo values are equal when both Path and Handle match. Open is not compared.
        /// </summary>
        internal class TrackInfo
        {
            public bool Open = false;
            public int Handle = 0;
            public string Path = "";

            public override bool Equals(object obj)
            {
                var ti = obj as TrackInfo;

                if (ti == null)
                    return false;

                return ti.Path == Path && ti.Handle == Handle;
            }

            public override int GetHashCode()
            {
                return base.GetHashCode();
            }
        }

        /// <summary>
        /// Error numbers carried by FilesystemException. They match the Windows system error codes
        /// of the same names, which is why FsWriteFile can also throw Marshal.GetLastWin32Error().
        /// </summary>
        public class FSErrors
        {
            public const int NOT_SUPPORTED = 50;
            public const int BUFFER_OVERFLOW = 111;
            public const int PATH_NOT_FOUND = 3;
            public const int FILE_NOT_FOUND = 2;
            public const int FILENAME_EXCED_RANGE = 206;
            public const int ACCESS_DENIED = 5;
            public const int DIR_NOT_EMPTY = 145;
            public const int FILE_EXISTS = 80;
            public const int INVALID_HANDLE = 6;
            public const int INVALID_NAME = 123;
        }

        public abstract void NotifyFileChanged(string path);
        public abstract void NotifyFileAdded(string path);
        public abstract void NotifyFileRemoved(string path);
        public abstract void ReleaseUnusedFiles();
        public abstract void UpdateDriveLetter();
        protected abstract void UpdateDriverStatus();
        protected abstract void FsDeleteFile(FsFileInfo FileInfo);

        protected abstract void FsEnumerateDirectory(FsFileInfo DirectoryInfo, ref nint EnumerationContext, string Mask,
            int Index, bool Restart, ref bool FileFound, ref string FileName, ref DateTime CreationTime, ref DateTime LastAccessTime,
            ref DateTime LastWriteTime, ref long EndOfFile, ref long AllocationSize, ref long FileId, ref uint FileAttributes);

        protected abstract void FsGetVolumeId(ref uint VolumeID);
        protected abstract void FsGetVolumeLabel(ref string VolumeLabel);
        protected abstract void FsMount();
        protected abstract void FsRenameOrMoveFile(FsFileInfo FileInfo, string NewFileName);
        public abstract void Start();
        public abstract void Stop();

        /// <summary>
        /// Reads drive letter, base path and team folders name once from the session. Later config
        /// changes are not picked up by these fields, and the session must be non-null.
        /// </summary>
        public FilesystemBase(IUserSession session)
        {
            this._usersession = session;
            this._teamfolders = LocalisationManager.GetTeamFoldersName();
            this._mountingPoint = _usersession.Config.DriveLetter;
            this._basePath = _usersession.MetadataHandler.BasePath;
            _unmountEvent = new WaitObject(false);
        }

        public bool CanStart
        {
            get { return _canStart; }
        }

        public string DriveLetter
        {
            get { return _mountingPoint; }
        }

        public bool Running
        {
            get { return _running; }
        }

        /// <summary>
        /// Declared for subscribers. This class does not raise it.
        /// </summary>
        public event Action<bool> OnComplete;

        /// <summary>
        /// Matches the ".ldmeta" extension, or one of the reserved $-names, without regard to case.
        /// Callers pass only the file name part, for example "$LOGS$" rather than a full path.
        /// </summary>
        public static bool IsSystemFile(string filename)
        {
            return
            (
                   (string.Compare(Path.GetExtension(filename), ".ldmeta", true) == 0)
                || (string.Compare(filename, "$LDMAP$", true) == 0)
                || (string.Compare(filename, "$LDMAP$", true) == 0)
                || (string.Compare(filename, "$LOGS$", true) == 0)
                || (string.Compare(filename, "$LDBACK$", true) == 0)
                || (string.Compare(filename, "$LDTMP$", true) == 0)
            );
        }

        public string LogName
        {
            get { return LOGNAME; }
        }

        /// <summary>
        /// Default move is a removal of the old path followed by an addition of the new one.
        /// Subclasses can override it to report a single move instead.
        /// </summary>
        public virtual void NotifyFileMoved(string oldname, string newname)
        {
            NotifyFileRemoved(oldname);
            NotifyFileAdded(newname);
        }

        /// <summary>
        /// Queues ShowFileAsLive on the thread pool, so the write callback that overwrote an online
        /// file returns without waiting for the metadata handler.
        /// </summary>
        private void NotifyOnlineFileOverwite(GardaliaFileData fileData)
        {
            ThreadPool.QueueUserWorkItem(this.NotifyOnlineFileOverwiteImpl, fileData);
        }

        private void NotifyOnlineFileOverwiteImpl(object state)
        {
            GardaliaFileData fileData = (GardaliaFileData)state;
            _usersession.MetadataHandler.ShowFileAsLive(fileData);
        }

        /// <summary>
        /// Strips every leading root character, then one trailing ".ld", then one trailing metadata
        /// extension, all case-sensitively. For example, a root-prefixed "Docs\a.txt.ld" becomes
        /// "Docs\a.txt", and a name without those endings is returned unchanged apart from the
        /// leading characters.
        /// </summary>
        public static string NormalizeFilename(string filename)
        {
            // Strip away any leading slashed from the filename if they exist
            while (filename.StartsWith(FileSystemConstants.ROOTCHAR, StringComparison.Ordinal))
            {
                filename = filename.Remove(0, 1);
            }

            // Strip away the .LD extension if we have one
            if (filename.EndsWith(".ld", StringComparison.Ordinal))
                filename = filename.Substring(0,filename.Length - ".ld".Length);

            // Strip away the .LDMETA extension if we have one
            if (filename.EndsWith(FileSystemConstants.META_EXTENSION, StringComparison.Ordinal))
                filename = filename.Remove(filename.Length - FileSystemConstants.META_EXTENSION.Length);

            return filename;
        }

        /// <summary>
        /// Blocks the caller until the unmount event is signalled, then closes the event. While not
        /// running it returns immediately, and the event stays open.
        /// </summary>
        public void WaitForUnmount()
        {
            // If we are running wait for unmount cancelled signal
            if (_running && _unmountEvent != null)
            {
                _unmountEvent.WaitOne();
                _unmountEvent.Close();
            }
        }

        /// <summary>
        /// A file may be deleted exactly when its normalized path is not read-only in the metadata
        /// handler.
        /// </summary>
        protected virtual void FsCanFileBeDeleted(FsFileInfo FileInfo, ref bool CanBeDeleted)
        {
            CanBeDeleted = !_usersession.MetadataHandler.IsPathReadonly(FilesystemBase.NormalizeFilename(FileInfo.FileName));
        }

        /// <summary>
        /// Releases the enumeration's GCHandle through FreeEnumerationContext. Failures are logged
        /// with a stack trace and then rethrown to the caller.
        /// </summary>
        protected virtual void FsCloseEnumeration(FsFileInfo DirectoryInfo, nint EnumerationContext)
        {
            try
            {
                // File name will likely be null
                FreeEnumerationContext(ref EnumerationContext, DirectoryInfo.FileName);
            }
            catch (Exception e)
            {
                LogException(e);
                throw;
            }
        }

        /// <summary>
        /// Final callback for a handle. It flushes and closes real streams, queues the deferred
        /// Create entry, and turns written placeholder bytes or real content into metadata changes.
        /// The order matters: the Create entry is queued before the content change is logged.
        /// </summary>
        protected virtual void FsCloseFile(FsFileInfo FileInfo, nint FileHandleContext)
        {
            string id = null;

            try
            {
                // The id is looked up before any other work so that the finally block can release
                // it whatever happens afterwards.
                FileContext ctx = GetContextFromPtr(FileHandleContext);

                string normalizedFilename = FilesystemBase.NormalizeFilename(FileInfo.FileName);

                id = _usersession.MetadataHandler.GetFileIdFromPath(normalizedFilename);

                if (ctx != null)
                {
                    // close the file
                    if (!ctx.IsOnline && !ctx.IsFakeFile)
                    {
                        // Only real files own a stream needing a flush. Placeholders and fake
                        // files keep their bytes in Data, or in a stream read below.
                        if (ctx.Stream != null)
                        {
                            ctx.Stream.Flush();
                            ctx.Stream.Close();
                            ctx.Stream = null;
                        }
                    }

                    if (ctx.RaiseCreateOnClose)
                    {
                        // Uses ActualFileSize rather than the stream length, so the Create entry
                        // carries the size reached through writes and FsSetEndOfFile.
                        GardaliaFileData filedata = _usersession.MetadataHandler.GetFileDataByPath(normalizedFilename);
                        filedata.Size = ctx.ActualFileSize;
                        _usersession.SynchronisationHandler.AddEntryToStack(filedata, ChangeType.Create);
                        ctx.RaiseCreateOnClose = false;
                    }

                    // If the file was for a write operation then we need
                    // to check if the metadata stream has been updated
                    if (ctx.IsWriteOperation && !ctx.IsFolder)
                    {
                        // A written online placeholder is parsed back into link metadata instead
                        // of being treated as file content.
                        if (ctx.IsOnline)
                        {
                            GardaliaFileData linkData = _usersession.MetadataHandler.GetFileDataByPath(normalizedFilename);

                            // Read before the try block so that the failure log can report it.
                            long truelength = ctx.Stream.Length;

                            // An empty placeholder changes nothing, and its metadata is left as it
                            // was.
                            if (truelength > 0)
                            {
                                try
                                {
                                    linkData.Downloading = _usersession.Config.AutoDownload;
                                    linkData.Online = true;
                                    linkData.DownloadPref = _usersession.Config.AutoDownload ? DownloadPreference.Download : DownloadPreference.KeepOnline;

                                    string newalias;
                                    // Disposing the BinaryReader also closes ctx.Stream, which is
                                    // why the bytes are copied into Data inside the using block.
                                    using (var reader = new BinaryReader(ctx.Stream))
                                    {
                                        // data in stream will be a BinaryWriter representation of 3 values:
                                        ctx.Stream.Seek(0, SeekOrigin.Begin);
                                        // Same layout that FsOpenFile writes: a length-prefixed
                                        // string, then ReadOnly, then Hidden. Writing a new string
                                        // there records an alias in the LinkModified change, while
                                        // the stored Id is left untouched.
                                        newalias = reader.ReadString();
                                        linkData.ReadOnly = reader.ReadBoolean();
                                        linkData.Hidden = reader.ReadBoolean();
                                        ctx.Data = ((MemoryStream)ctx.Stream).ToArray();
                                    }

                                    _usersession.MetadataHandler.SaveFileData(linkData);
                                    _usersession.MetadataHandler.LogChange(normalizedFilename, ChangeType.LinkModified, newalias, String.Empty);
                                }
                                catch (Exception exc)
                                {
                                    // A placeholder that cannot be parsed has its metadata deleted
                                    // and a LinkRemoved change logged. The exception is then
                                    // rethrown to the caller.
                                    _usersession.LogEvent(this, $"{exc} in FsCloseFile for {normalizedFilename} - ctx.Stream.Length = {truelength}");
                                    _usersession.MetadataHandler.DeleteFileMetaData(linkData.Id, true, false);
                                    _usersession.MetadataHandler.LogChange(normalizedFilename, ChangeType.LinkRemoved);
                                    throw;
                                }
                            }
                        }
                        else
                        {
                            GardaliaFileData filedata = _usersession.MetadataHandler.GetFileDataByPath(normalizedFilename);
                            filedata.Size = ctx.ActualFileSize;
                            // Each close of a written real file logs a Contents change with the
                            // final logical size. A handle that only read logs nothing.
                            _usersession.MetadataHandler.LogChange(filedata, ChangeType.Contents);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                LogException(e);
                throw;
            }
            finally
            {
                // Runs on every exit path, including when ctx is null or id was never found. It
                // balances the MarkInUseId made when a real stream was opened.
                _usersession.Coordinator.UnmarkInUseId(id);
            }
        }

        protected virtual void FsCloseVolume()
        {
        }

        /// <summary>
        /// Creates the metadata entry and backing item for a new file or folder, and returns its
        /// handle context. Any failure after the context is allocated frees it again, so the caller
        /// gets back no handle.
        /// </summary>
        protected virtual void FsCreateFile(string FileName, uint DesiredAccess, uint FileAttributes, uint ShareMode, ref nint FileHandleContext)
        {
            if (this._shuttingdown) throw new FilesystemException(FSErrors.NOT_SUPPORTED);

            try
            {
                // Rejects system names, names with a colon, metadata files and the recycle-bin
                // roots before any state is created.
                if (!FilesystemBase.IsSupported(FileName)) throw new FilesystemException(FSErrors.NOT_SUPPORTED);

                FileContext ctx = new FileContext();
                // The context is allocated early so that both catch blocks can free it on any
                // later failure.
                FileHandleContext = FilesystemBase.GetContextPointer(ctx);

                // Whether the file is online is decided from the raw name, before normalization
                // strips the extension. A directory request with that extension is invalid.
                bool isOnlineFile = FileName.EndsWith(FileSystemConstants.ONLINE_EXTENSION, StringComparison.Ordinal);
                bool isDirectory = IsDirectory(FileAttributes);
                
                if (isOnlineFile && isDirectory) throw new FilesystemException(FSErrors.INVALID_NAME);

                // A name that still ends with the online extension after normalization is
                // rejected. This catches names that carried the extension twice.
                FileName = NormalizeFilename(FileName);

                if (FileName.EndsWith(FileSystemConstants.ONLINE_EXTENSION, StringComparison.Ordinal))
                    throw new FilesystemException(FSErrors.INVALID_NAME);

                if (_usersession.MetadataHandler.IsPathReadonly(FileName))
                    throw new FilesystemException(FSErrors.ACCESS_DENIED);

                // IsOnline below equals isOnlineFile here, because online directories were already
                // rejected.
                ctx.RelativePath = FileName;
                ctx.IsFolder = IsDirectory(FileAttributes);
                ctx.IsWriteOperation = true;
                ctx.IsOnline = isOnlineFile && !ctx.IsFolder;

                // Fails with BUFFER_OVERFLOW when the metadata handler reports the relative path
                // as too long for a file or folder.
                if (!_usersession.MetadataHandler.CheckPathLength(ctx.RelativePath, ctx.IsFolder))
                    throw new FilesystemException(FSErrors.BUFFER_OVERFLOW);

                // Each new item gets a fresh 32-digit hex Guid, using the "N" format with no
                // hyphens.
                GardaliaFileData linkData = new GardaliaFileData(FileName, System.Guid.NewGuid().ToString("N"));

                // Download preference for files: an online file gets Download when AutoDownload is
                // on and KeepOnline when it is off. A local file gets None when ClearUpload is on
                // and Download when it is off. Folders always get None.
                if (!ctx.IsFolder)
                {
                    linkData.Online = isOnlineFile;
                    linkData.Downloading = isOnlineFile && this._usersession.Config.AutoDownload;

                    if (isOnlineFile)
                    {
                        // The file is online
                        linkData.DownloadPref = _usersession.Config.AutoDownload
                                                    ? DownloadPreference.Download
                                                    : DownloadPreference.KeepOnline;
                    }
                    else
                    {
                        // The file is NOT online
                        linkData.DownloadPref = _usersession.Config.ClearUpload
                                                    ? DownloadPreference.None
                                                    : DownloadPreference.Download;
                    }
                }
                else
                {
                    // The file is a folder
                    linkData.Online = false;
                    linkData.Downloading = false;
                    linkData.DownloadPref = DownloadPreference.None;
                }

                // Apply any custom attriutes we got passed.
                linkData.Hidden = linkData.Hidden || FlagOn(FileAttributes, (uint)Constants.FILE_ATTRIBUTE_HIDDEN);
                // Hidden is OR-ed with its existing value just above, while ReadOnly takes only
                // the requested flag.
                linkData.ReadOnly = FlagOn(FileAttributes, (uint)Constants.FILE_ATTRIBUTE_READONLY);

                FileType fileType = ctx.IsFolder ? FileType.Folder : FileType.File;

                linkData.ShareId = 0;
                linkData.CreationDate = DateTime.Now;
                linkData.ModifiedDate = DateTime.Now;
                linkData.ShareType = ShareType.None;
                linkData.Type = fileType;
                // Names such as thumbs.db or .DS_Store are marked so they are not transferred.
                linkData.DontTransfer = ExcludeFile(Path.GetFileName(FileName));

                if (ctx.Stream != null)
                {
                    ctx.Stream.Close();
                    ctx.Stream = null;
                }

                // The temporary attribute and the folder flag are passed through to
                // CreateItemOnDrive, and its returned stream becomes the handle's write stream.
                ctx.Stream = _usersession.MetadataHandler.CreateItemOnDrive(linkData, FlagOn(FileAttributes, (uint)Constants.FILE_ATTRIBUTE_TEMPORARY), ctx.IsFolder);

                // Files defer their Create sync entry to FsCloseFile, so the entry carries the
                // size after writing. Folders get no such entry here.
                ctx.RaiseCreateOnClose = !ctx.IsFolder;
            }
            catch (FilesystemException fsx)
            {
                // Frees the handle and zeroes FileHandleContext before rethrowing, so the caller
                // is left without a live context.
                FilesystemBase.FreeContext(ref FileHandleContext);
                LogException(fsx);
                throw;
            }
            catch (Exception e)
            {
                FilesystemBase.FreeContext(ref FileHandleContext);
                LogException(e);
                throw;
            }
        }

        /// <summary>
        /// Answers metadata queries without opening a handle. It also serves a generated
        /// desktop.ini under team folders and read-only metadata files, and it reports "not found"
        /// through FileExists rather than by throwing.
        /// </summary>
        protected virtual void FsGetFileInfo(string FileName, ref bool FileExists, ref DateTime CreationTime,
            ref DateTime LastAccessTime, ref DateTime LastWriteTime, ref long EndOfFile, ref long AllocationSize,
            ref long FileId, ref uint FileAttributes)
        {
            if (this._shuttingdown)
            {
                throw new FilesystemException(FSErrors.NOT_SUPPORTED);
            }

            try
            {
                // Metadata-extension names are let through here even though IsSupported rejects
                // them, so their fixed attributes can be reported below.
                if (!FileName.EndsWith(FileSystemConstants.META_EXTENSION, StringComparison.Ordinal) && !IsSupported(FileName))
                {
                    throw new FilesystemException(FSErrors.NOT_SUPPORTED);
                }

                var originalFilename = FileName;

                FileName = NormalizeFilename(FileName);

                // A desktop.ini under the team folders root is served only when the metadata
                // handler supplies an icon path. Otherwise the normal lookup runs.
                if (FileName.EndsWith("desktop.ini", StringComparison.Ordinal) &&
                    FileName.StartsWith(this._teamfolders, StringComparison.Ordinal))
                {
                    string iconPath = this._usersession.MetadataHandler.GetIconPathForDesktopIni(FileSystemConstants.ROOTCHAR + FileName);
                    if (!string.IsNullOrEmpty(iconPath))
                    {
                        FileExists = true;
                        // Must match the text FsOpenFile generates for this file. For example, a
                        // 20-character icon path gives an EndOfFile of 63.
                        EndOfFile = 43 + iconPath.Length;
                        FileId = 0L;
                        AllocationSize = EndOfFile;
                        FileAttributes = (uint) Constants.FILE_ATTRIBUTE_ARCHIVE;
                        FileAttributes = FileAttributes | (uint)Constants.FILE_ATTRIBUTE_READONLY;
                        FileAttributes = FileAttributes | (uint)Constants.FILE_ATTRIBUTE_HIDDEN;
                        return;
                    }
                }


                GardaliaFileData linkData = _usersession.MetadataHandler.GetFileDataByPath(FileName);

                // A file exists only if it has metadata, is not flagged as deleted, and sits in a
                // folder the user can access. Each failed case is logged verbosely below.
                FileExists = (linkData != null && !linkData.Deleted) &&
                             _usersession.MetadataHandler.HasAcessToFolder(FileName);

                if (!FileExists)
                {
                    if (linkData == null)
                    {
                        Logging.LogVerbose("FsGetFileInfo: File \"{0}\" doesn't exist because it has no metadata", originalFilename);
                    }
                    else if (linkData.Deleted)
                    {
                        Logging.LogVerbose("FsGetFileInfo: File \"{0}\" doesn't exist because its metadata Deleted flag was set", originalFilename);
                    }
                    else
                    {
                        Logging.LogVerbose("FsGetFileInfo: File \"{0}\" doesn't exist as user does not have access", originalFilename);
                    }

                    return;
                }

                _usersession.MetadataHandler.GetFileTimes(linkData, out CreationTime, out LastAccessTime, out LastWriteTime);

                if (originalFilename.EndsWith(FileSystemConstants.META_EXTENSION, StringComparison.Ordinal))
                {
                    // Metadata-extension files report a fixed size of 149 bytes.
                    EndOfFile = 149;
                }
                else
                {
                    // Online files, and any name ending in the online extension, report a fixed 35
                    // bytes, the same length FsWriteFile checks for placeholders. Folders report
                    // 0, and real files report the metadata handler's size.
                    EndOfFile = (IsOnline(linkData) || originalFilename.EndsWith(FileSystemConstants.ONLINE_EXTENSION, StringComparison.Ordinal))
                        ? 35
                        : ((linkData.Type == FileType.File) ? _usersession.MetadataHandler.GetFileSize(linkData) : 0L);
                }

                FileId = 0;
                AllocationSize = EndOfFile;

                // GetFileSize can return -1, which is turned into 0 here. EndOfFile itself keeps
                // -1.
                if (AllocationSize == -1)
                {
                    // VTFILE_INFO.AllocationSize must be 0, if unknown
                    AllocationSize = 0;
                }

                if (originalFilename.EndsWith(FileSystemConstants.META_EXTENSION, StringComparison.Ordinal))
                {
                    FileAttributes = (uint)Constants.FILE_ATTRIBUTE_ARCHIVE;
                    FileAttributes = FileAttributes | (uint)Constants.FILE_ATTRIBUTE_READONLY;
                    FileAttributes = FileAttributes | (uint)Constants.FILE_ATTRIBUTE_HIDDEN;
                }
                else
                {
                    // Starts from a directory or archive attribute, then adds flags. The team
                    // folders root is always read-only and system, whatever its metadata says.
                    FileAttributes = linkData.IsFolder ? (uint)Constants.FILE_ATTRIBUTE_DIRECTORY : (uint)Constants.FILE_ATTRIBUTE_ARCHIVE;

                    if (linkData.Hidden)
                    {
                        FileAttributes = FileAttributes | (uint)Constants.FILE_ATTRIBUTE_HIDDEN;
                    }

                    // Read-only if set on the item, if the item is the team folder root, or if the
                    // metadata handler reports the path read-only. The second argument true is
                    // passed only in this call.
                    if (linkData.ReadOnly || linkData.Id == FileSystemConstants.TEAM_FOLDER_ROOTID || _usersession.MetadataHandler.IsPathReadonly(FileName, true))
                    {
                        FileAttributes = FileAttributes | (uint)Constants.FILE_ATTRIBUTE_READONLY;
                    }

                    if (linkData.Id == FileSystemConstants.TEAM_FOLDER_ROOTID)
                    {
                        FileAttributes = FileAttributes | (uint)Constants.FILE_ATTRIBUTE_SYSTEM;
                    }
                }
            }
            catch (FilesystemException)
            {
                throw;
            }
            catch (Exception e)
            {
                LogException(e);
                throw;
            }
        }

        /// <summary>
        /// Reports the metadata handler's disk space in units of 4 sectors of 512 bytes each, which
        /// is 2048 bytes per unit.
        /// </summary>
        protected virtual void FsGetVolumeSize(ref long TotalAllocationUnits, ref long AvailableAllocationUnits,
            ref uint SectorsPerAllocationUnit, ref uint BytesPerSector)
        {
            if (this._shuttingdown) throw new FilesystemException(FSErrors.NOT_SUPPORTED);

            try
            {
                SectorsPerAllocationUnit = 4u;
                BytesPerSector = 512u;

                ulong lpFreeBytesAvailableToCaller;
                ulong lpTotalNumberOfBytes = 0uL;
                ulong lpTotalNumberOfFreeBytes = 0uL;

                // Initialize and get volume status codes
                _usersession.MetadataHandler.GetDiskFreeSpace(out lpFreeBytesAvailableToCaller, out lpTotalNumberOfBytes, out lpTotalNumberOfFreeBytes);

                long freeSpace = (long)lpTotalNumberOfFreeBytes;
                long totalSpace = (long)lpTotalNumberOfBytes;

                // Integer division drops any partial unit. For example, 1 073 741 824 free bytes
                // divided by 2048 gives 524 288 available units.
                AvailableAllocationUnits = freeSpace / (long) (SectorsPerAllocationUnit*BytesPerSector);
                TotalAllocationUnits = totalSpace / (long)(SectorsPerAllocationUnit * BytesPerSector);
            }
            catch (Exception e)
            {
                LogException(e);
                throw;
            }
        }

        /// <summary>
        /// Asks the metadata handler about the normalized path. A non-empty result is also written
        /// to the console.
        /// </summary>
        protected virtual void FsIsDirectoryEmpty(string FileName, ref bool IsEmpty)
        {
            if (this._shuttingdown) throw new FilesystemException(FSErrors.NOT_SUPPORTED);

            try
            {
                IsEmpty = _usersession.MetadataHandler.IsDirectoryEmpty(NormalizeFilename(FileName));
                if (!IsEmpty) Console.WriteLine("*** " + FileName + " is not empty!");
            }
            catch (System.Exception e)
            {
                LogException(e);
                throw;
            }
        }

        /// <summary>
        /// Opens an existing item and chooses where its bytes come from. That can be a generated
        /// desktop.ini, a serialized placeholder for ".ld" names, extension metadata for metadata
        /// names, or a real stream for other files.
        /// </summary>
        protected virtual void FsOpenFile(string FileName, uint DesiredAccess, uint ShareMode, ref nint FileHandleContext)
        {
            if (this._shuttingdown) throw new FilesystemException(FSErrors.NOT_SUPPORTED, String.Format("FsOpenFile(Path {0}) -> Shutting down", FileName));

            try
            {
                if (!FileName.EndsWith(FileSystemConstants.META_EXTENSION, StringComparison.Ordinal) && !IsSupported(FileName))
                    throw new FilesystemException(FSErrors.NOT_SUPPORTED, String.Format("FsOpenFile(Path {0}) -> Path doesn't end with meta extension and not supported", FileName));

                FileContext ctx = new FileContext();
                // Allocated before any check that can throw a FilesystemException, so that the
                // matching catch can free it.
                FileHandleContext = FilesystemBase.GetContextPointer(ctx);

                // Store unmodified name
                var originalFilename = FileName;

                FileName = FilesystemBase.NormalizeFilename(FileName);

                // Same condition as in FsGetFileInfo. The content built here must stay the same
                // length that FsGetFileInfo reports.
                if (FileName.EndsWith("desktop.ini", StringComparison.Ordinal) &&
                    FileName.StartsWith(this._teamfolders, StringComparison.Ordinal))
                {
                    string iconPath = this._usersession.MetadataHandler.GetIconPathForDesktopIni(FileSystemConstants.ROOTCHAR + FileName);
                    if (!string.IsNullOrEmpty(iconPath))
                    {
                        ctx.IsFakeFile = true;
                        
                        // Disposing the StreamWriter flushes the three lines into the
                        // MemoryStream. ToArray still works after the stream is closed.
                        using (var stream = new MemoryStream())
                        {
                            using (TextWriter writer = new StreamWriter(stream))
                            {
                                writer.WriteLine("[.ShellClassInfo]");
                                writer.WriteLine($"IconFile={iconPath}");
                                writer.WriteLine("IconIndex=0");
                            }

                            ctx.Data = stream.ToArray();
                        }
                        
                        ctx.RelativePath = FileName;
                        ctx.IsFolder = false;
                        return;
                    }
                }

                // Read-only paths can still be opened for reading. Only a request that includes
                // the write-data flag is refused.
                if (_usersession.MetadataHandler.IsPathReadonly(FileName) && FlagOn(DesiredAccess, (uint)Constants.FILE_WRITE_DATA))
                    throw new FilesystemException(FSErrors.ACCESS_DENIED, String.Format("FsOpenFile(Path {0}) -> Path is read only and write file access flag is on", FileName));

                GardaliaFileData linkData = _usersession.MetadataHandler.GetFileDataByPath(FileName);

                // Missing metadata gives FILE_NOT_FOUND here, while FsGetFileInfo reports the same
                // case through FileExists.
                if (linkData == null)
                    throw new FilesystemException(FSErrors.FILE_NOT_FOUND, String.Format("FsOpenFile(FileName {0}) -> File data is null", FileName));

                ctx.RelativePath = FileName;
                // Metadata-extension handles are marked as folders, so the real-stream branch
                // below is skipped for them.
                ctx.IsFolder = originalFilename.EndsWith(FileSystemConstants.META_EXTENSION, StringComparison.Ordinal) || linkData.Type == FileType.Folder;

                // The placeholder layout is a BinaryWriter string for the Id followed by the
                // ReadOnly and Hidden booleans. FsCloseFile parses this same layout back when the
                // handle has been written.
                if (originalFilename.EndsWith(FileSystemConstants.ONLINE_EXTENSION, StringComparison.Ordinal))
                {
                    // Allow Direct access to .LD static files.
                    using (MemoryStream ms = new MemoryStream())
                    {
                        using (BinaryWriter writer = new BinaryWriter(ms))
                        {
                            writer.Write(linkData.Id);
                            writer.Write(linkData.ReadOnly);
                            writer.Write(linkData.Hidden);
                        }

                        ctx.Data = ms.ToArray();
                    }

                    ctx.IsOnline = true;
                }
                else if (originalFilename.EndsWith(FileSystemConstants.META_EXTENSION, StringComparison.Ordinal))
                {
                    // Metadata-extension content is produced by the item's WriteExtensionMetaData.
                    // It is served from Data like a placeholder, which also keeps it off the
                    // real-stream read path.
                    using (MemoryStream ms = new MemoryStream())
                    {
                        linkData.WriteExtensionMetaData(ms, _usersession.MetadataHandler.IsPathRetainedTeamFolder(originalFilename));

                        ctx.Data = ms.ToArray();
                    }

                    ctx.IsOnline = true;
                }
                else
                {
                    // Names ending in the online extension were handled above, so in this branch
                    // only the folder flag decides whether a content stream is opened.
                    if (!ctx.IsFolder && (!IsOnline(linkData) || !originalFilename.EndsWith(FileSystemConstants.ONLINE_EXTENSION, StringComparison.Ordinal)))
                    {
                        if (ctx.Stream != null)
                        {
                            ctx.Stream.Close();
                            ctx.Stream = null;
                        }

                        ctx.ActualFileSize = linkData.Size;
                        ctx.Stream = _usersession.MetadataHandler.OpenFile(linkData, false, false);
                        // Marks the id in use while the stream is open. FsCloseFile releases the
                        // mark in its finally block.
                        _usersession.Coordinator.MarkInUseId(linkData.Id);
                    }
                    else if (IsOnline(linkData))
                    {
                        using (System.IO.MemoryStream ms = new System.IO.MemoryStream())
                        {
                            using (BinaryWriter writer = new BinaryWriter(ms))
                            {
                                writer.Write(linkData.Id);
                                writer.Write(linkData.ReadOnly);
                                writer.Write(linkData.Hidden);
                            }

                            ctx.Data = ms.ToArray();
                        }

                        ctx.IsOnline = true;
                    }
                }
            }
            catch (FilesystemException fsx)
            {
                FilesystemBase.FreeContext(ref FileHandleContext);
                LogException(fsx);
                throw;
            }
            catch (Exception e)
            {
                LogException(e);
                throw;
            }
        }

        protected virtual void FsOpenVolume()
        {
        }

        /// <summary>
        /// Copies bytes at Position into Buffer. Handles with no stream are opened here, the first
        /// time they are read.
        /// </summary>
        protected virtual void FsReadFile(FsFileInfo FileInfo, nint FileHandleContext, long Position, byte[] Buffer,
            int BytesToRead, ref int BytesRead)
        {
            if (this._shuttingdown) throw new FilesystemException(FSErrors.NOT_SUPPORTED);

            try
            {
                FileContext ctx = GetContextFromPtr(FileHandleContext);

                if (ctx == null)
                    throw new FilesystemException(FSErrors.INVALID_HANDLE);

                // Counted before any other work, so it includes reads that later fail.
                ctx.ReadCount++;

                // A handle with no stream and no read or write role looks up its metadata again
                // and opens the real stream now. Folders and online files are left without a
                // stream.
                if (!ctx.IsFakeFile && !ctx.IsReadOperation && !ctx.IsWriteOperation && ctx.Stream == null)
                {
                    var baseName = FileInfo.FileName;
                    baseName = FilesystemBase.NormalizeFilename(baseName);

                    GardaliaFileData linkData = _usersession.MetadataHandler.GetFileDataByPath(baseName);

                    if (linkData == null)
                    {
                        throw new FilesystemException(FSErrors.INVALID_HANDLE);
                    }
                    else if (!ctx.IsFolder && !IsOnline(linkData))
                    {
                        if (ctx.Stream != null)
                        {
                            ctx.Stream.Close();
                            ctx.Stream = null;
                        }

                        ctx.ActualFileSize = linkData.Size;
                        ctx.Stream = _usersession.MetadataHandler.OpenFile(linkData, false, false);
                        _usersession.Coordinator.MarkInUseId(linkData.Id);
                    }
                }

                // Placeholders and fake files are served from Data. Reads are clamped to the
                // end of Data.
                if (ctx.IsOnline || ctx.IsFakeFile)
                {
                    // For example, with Data of 35 bytes, Position 30 and BytesToRead 100, 5 bytes
                    // are copied. At Position 40 the count is 0 and nothing is copied.
                    long available = ctx.Data.Length - Position;
                    int count = available <= 0 ? 0 : (int)Math.Min(BytesToRead, available);
                    if (count > 0)
                        Array.Copy(ctx.Data, Position, Buffer, 0, count);
                    BytesRead = count;
                }
                else
                {
                    // For example, with an ActualFileSize of 1000, Position 900 and BytesToRead
                    // 200, the read shrinks to 100 bytes.
                    if ((Position + BytesToRead) > ctx.ActualFileSize)
                        BytesToRead = (int)(ctx.ActualFileSize - Position);

                    // Otherwise, treat as a real file.
                    ctx.Stream.Seek((Position), System.IO.SeekOrigin.Begin);
                    BytesRead = ctx.Stream.Read(Buffer, 0, BytesToRead);
                }
            }
            catch (System.Exception e)
            {
                LogException(e);
                throw;
            }
        }

        /// <summary>
        /// Accepts the call and does nothing. Size changes take effect through FsSetEndOfFile.
        /// </summary>
        protected virtual void FsSetAllocationSize(FsFileInfo FileInfo, nint FileHandleContext, long AllocationSize)
        {
        }

        /// <summary>
        /// Truncates or extends a file to EndOfFile. In-flight hashing, encryption and uploads are
        /// stopped first, so they never work on content that is about to change size.
        /// </summary>
        protected virtual void FsSetEndOfFile(FsFileInfo FileInfo, nint FileHandleContext, long EndOfFile)
        {
            if (this._shuttingdown) throw new FilesystemException(FSErrors.NOT_SUPPORTED);

            try
            {
                FileContext ctx = GetContextFromPtr(FileHandleContext);

                // A handle whose context cannot be resolved is ignored without an error.
                if (ctx == null) return;
                if (!IsSupported(FileInfo.FileName)) throw new FilesystemException(FSErrors.NOT_SUPPORTED);
                if (_usersession.MetadataHandler.IsPathReadonly(NormalizeFilename(FileInfo.FileName))) throw new FilesystemException(FSErrors.ACCESS_DENIED);
                
                var normalisedPath = NormalizeFilename(FileInfo.FileName);
                var guidfromPath = _usersession.MetadataHandler.GetFileIdFromPath(normalisedPath);

                // Stops hashing and encryption for the item's id and its upload by path before the
                // content changes. This mirrors what FsWriteFile does on a first write.
                _usersession.SynchronisationHandler.AbortHash(guidfromPath, null);
                _usersession.MetadataHandler.AbortCrypto(guidfromPath, null);
                _usersession.SynchronisationHandler.AbortUploadByPath(FileInfo.FileName, true);

                GardaliaFileData linkData = _usersession.MetadataHandler.GetFileDataByPath(ctx.RelativePath);

                // A handle not yet opened for writing gets a stream reopened with the third
                // OpenFile argument true, the same form FsWriteFile uses for writing.
                if (!ctx.IsWriteOperation)
                {
                    if (ctx.Stream != null)
                    {
                        ctx.Stream.Close();
                        ctx.Stream = null;
                    }

                    ctx.Stream = _usersession.MetadataHandler.OpenFile(linkData, false, true);
                }

                ctx.Stream.SetLength(EndOfFile);
                // Recorded so that later reads are clamped to the new size and the close reports
                // it.
                ctx.ActualFileSize = EndOfFile;

                // Handles that are not writing log the new size as an Update right away, then
                // return to a stream opened the way read paths open it. Writing handles report at
                // close instead.
                if (!ctx.IsWriteOperation)
                {
                    linkData.Size = ctx.ActualFileSize;
                    _usersession.MetadataHandler.LogChange(linkData, ChangeType.Update);

                    if (ctx.Stream != null)
                    {
                        ctx.Stream.Close();
                        ctx.Stream = null;
                    }

                    ctx.Stream = _usersession.MetadataHandler.OpenFile(linkData, false, false);
                }
            }
            catch (FilesystemException)
            {
                throw;
            }
            catch (Exception e)
            {
                LogException(e);
                throw;
            }
        }

        /// <summary>
        /// Applies attribute flags and times to an item's metadata. Values not supplied stay null
        /// when passed to SetFileAttributes.
        /// </summary>
        protected virtual void FsSetFileAttributes(FsFileInfo FileInfo, nint FileHandleContext, DateTime CreationTime,
            DateTime LastAccessTime, DateTime LastWriteTime, uint Attributes)
        {
            if (this._shuttingdown) throw new FilesystemException(FSErrors.NOT_SUPPORTED);

            try
            {
                // The root and metadata-extension files return quietly instead of failing.
                if (FileInfo.FileName == FileSystemConstants.ROOTCHAR ||
                    FileInfo.FileName.EndsWith(FileSystemConstants.META_EXTENSION, StringComparison.Ordinal))
                    return; // Don't allow to modify root or metadata files

                if (!IsSupported(FileInfo.FileName))
                {
                    throw new FilesystemException(FSErrors.NOT_SUPPORTED);
                }

                FileContext ctx = GetContextFromPtr(FileHandleContext);

                string normalizedFilename = NormalizeFilename(FileInfo.FileName);

                if (_usersession.MetadataHandler.IsPathReadonly(normalizedFilename))
                    throw new FilesystemException(FSErrors.ACCESS_DENIED);

                GardaliaFileData linkData = _usersession.MetadataHandler.GetFileDataByPath(normalizedFilename);

                bool? hide = null;
                bool? readOly = null;
                bool? archived = null;
                DateTime? create = null;
                DateTime? accessed = null;
                DateTime? modified = null;

                if (linkData == null)
                    throw new FilesystemException(FSErrors.FILE_NOT_FOUND);

                // Attributes of 0 means no attribute change, so all three flags stay null. Any
                // other value sets all three, each true or false. The archived value is taken from
                // the temporary flag.
                if (Attributes != 0)
                {
                    hide = FlagOn(Attributes, (uint)Constants.FILE_ATTRIBUTE_HIDDEN);
                    readOly = FlagOn(Attributes, (uint)Constants.FILE_ATTRIBUTE_READONLY);
                    archived = FlagOn(Attributes, (uint)Constants.FILE_ATTRIBUTE_TEMPORARY);
                }

                // Creation and access times are applied only when a time was actually given and
                // the handle has no open stream.
                if (CreationTime != this._nullDate && CreationTime != DateTime.MinValue &&
                    ctx.Stream == null)
                    create = CreationTime;

                if (LastAccessTime != this._nullDate && LastAccessTime != DateTime.MinValue &&
                    ctx.Stream == null)
                    accessed = LastAccessTime;

                // Write time is applied whenever a time was given, whether or not a stream is
                // open.
                if (LastWriteTime != this._nullDate && LastWriteTime != DateTime.MinValue)
                    modified = LastWriteTime;

                _usersession.MetadataHandler.SetFileAttributes(linkData, hide, readOly, archived, create, accessed, modified);
            }
            catch (FilesystemException)
            {
                throw;
            }
            catch (System.Exception e)
            {
                LogException(e);
                throw;
            }
        }

        protected virtual void FsSetVolumeLabel(string VolumeLabel)
        {
        }

        /// <summary>
        /// Writes Buffer at Position. The first write on a handle that was not already writing
        /// turns the item from synced or online content into local content being edited.
        /// </summary>
        protected virtual void FsWriteFile(FsFileInfo FileInfo, nint FileHandleContext, long Position, byte[] Buffer, int BytesToWrite, ref int BytesWritten)
        {
            if (this._shuttingdown) throw new FilesystemException(FSErrors.NOT_SUPPORTED);

            try
            {
                FileContext ctx = GetContextFromPtr(FileHandleContext);

                // An unresolvable handle is reported with the thread's last Win32 error code, not
                // an FSErrors value.
                if (ctx == null)
                    throw new FilesystemException(Marshal.GetLastWin32Error());

                if (!IsSupported(FileInfo.FileName)) throw new FilesystemException(FSErrors.NOT_SUPPORTED);

                string normalizedFilename = NormalizeFilename(FileInfo.FileName);

                if (_usersession.MetadataHandler.IsPathReadonly(normalizedFilename)) throw new FilesystemException(FSErrors.ACCESS_DENIED);

                GardaliaFileData linkData = null;

                // First write on this handle. The item's hash and checksum are cleared and it is
                // marked local, then the change is saved. Pending hashing, encryption, transfer
                // and temporary crypto files are discarded next. Only after that is the old read
                // stream closed.
                if (!ctx.IsWriteOperation)
                {
                    linkData = _usersession.MetadataHandler.GetFileDataByPath(normalizedFilename);

                    if (linkData == null)
                        throw new FilesystemException(FSErrors.ACCESS_DENIED);

                    linkData.Hash = null;
                    linkData.FullChecksum = 0;

                    var wasLinked = IsOnline(linkData);

                    linkData.Online = false;
                    linkData.Downloading = false;
                    // With ClearUpload on, the download preference is left as it was.
                    if (!this._usersession.Config.ClearUpload) linkData.DownloadPref = DownloadPreference.Download;

                    ctx.IsOnline = false;
                    ctx.IsWriteOperation = true;

                    _usersession.MetadataHandler.SaveFileData(linkData);
                    _usersession.SynchronisationHandler.AbortHash(linkData.Id, null);
                    _usersession.MetadataHandler.AbortCrypto(linkData.Id, null);
                    _usersession.SynchronisationHandler.AbortTransfer(linkData.Id, null, true);
                    _usersession.DownloadHandler.ClearTemporaryCryptoFilesForFile(linkData.Id);

                    // If the item was online before this write, the overwrite is reported in the
                    // background.
                    if (wasLinked)
                        NotifyOnlineFileOverwite(linkData);

                    if (ctx.Stream != null)
                    {
                        ctx.Stream.Close();
                        ctx.Stream = null;
                    }
                }

                // A writable stream is opened when none exists. That covers the first-write case,
                // whose read stream was closed just above.
                if (ctx.Stream == null)
                {
                    if (linkData == null) linkData = _usersession.MetadataHandler.GetFileDataByPath(normalizedFilename);
                    if (linkData == null) throw new FilesystemException(FSErrors.ACCESS_DENIED);

                    ctx.ActualFileSize = linkData.Size;
                    ctx.Stream = _usersession.MetadataHandler.OpenFile(linkData, false, true);
                }

                // Writes are absolute, with no append mode. A gap past the current end is left to
                // the stream's own behaviour.
                ctx.Stream.Seek(Position, System.IO.SeekOrigin.Begin);
                ctx.Stream.Write(Buffer, 0, BytesToWrite);

                // For a placeholder handle from FsCreateFile, the stream bytes are copied into
                // Data once the stream reaches exactly 35 bytes, so reads on the same handle see
                // them.
                if (ctx.IsOnline && ctx.Stream.Length == 35)
                {
                    ctx.Data = ((MemoryStream) ctx.Stream).ToArray();
                }

                BytesWritten = BytesToWrite;

                // For example, with ActualFileSize 100, Position 90 and 20 bytes written, the size
                // grows to 110. Writes inside the file leave it unchanged.
                if ((Position + BytesToWrite) > ctx.ActualFileSize)
                {
                    ctx.ActualFileSize = (Position + BytesToWrite);
                }
            }
            catch (FilesystemException)
            {
                throw;
            }
            catch (System.Exception e)
            {
                // Logs the file name with the exception instead of using LogException, so no extra
                // stack trace is added.
                _usersession.LogEvent3(FileInfo.FileName + "\r\n" + e);
                throw;
            }
        }

        protected virtual void FsUnmount()
        {
        }

        /// <summary>
        /// GCHandle.Alloc keeps ctx reachable until FreeContext, and the handle's IntPtr form is
        /// what the drive layer stores as FileHandleContext.
        /// </summary>
        protected static IntPtr GetContextPointer(FileContext ctx)
        {
            System.Runtime.InteropServices.GCHandle h = System.Runtime.InteropServices.GCHandle.Alloc(ctx);
            return (IntPtr)h;
        }

        /// <summary>
        /// Turns the stored pointer back into its FileContext, or returns null when the handle is
        /// no longer allocated.
        /// </summary>
        protected static FileContext GetContextFromPtr(IntPtr ptr)
        {
            if (!((System.Runtime.InteropServices.GCHandle)ptr).IsAllocated)
                return null;

            return (FileContext)((System.Runtime.InteropServices.GCHandle)ptr).Target;
        }

        /// <summary>
        /// A zero pointer is a no-op, so the catch blocks can call this whatever state the handle
        /// is in. The pointer is zeroed afterwards, so a repeated call does nothing.
        /// </summary>
        protected static void FreeContext(ref IntPtr ptr)
        {
            if (ptr == IntPtr.Zero)
                return;

            if (((System.Runtime.InteropServices.GCHandle)ptr).IsAllocated)
                ((System.Runtime.InteropServices.GCHandle)ptr).Free();

            ptr = IntPtr.Zero;
        }

        protected static IEnumerationContext GetEnumContextFromPtr(IntPtr ptr)
        {
            if (!((System.Runtime.InteropServices.GCHandle)ptr).IsAllocated)
                return null;

            return (IEnumerationContext)((System.Runtime.InteropServices.GCHandle)ptr).Target;
        }

        /// <summary>
        /// Closes the enumeration context and frees its GCHandle. An unallocated handle, or one
        /// with no context, is logged with the path. The ref pointer is zeroed in every case except
        /// an initial zero.
        /// </summary>
        protected void FreeEnumerationContext(ref IntPtr EnumerationContext, string Path)
        {
            if (EnumerationContext == IntPtr.Zero)
                return;

            if (((System.Runtime.InteropServices.GCHandle)EnumerationContext).IsAllocated)
            {
                IEnumerationContext ctx = GetEnumContextFromPtr(EnumerationContext);
                if (ctx != null)
                    ctx.Close();
                else
                    this._usersession.LogEvent4("Closing invalid enumeration: " + Path);

                ((System.Runtime.InteropServices.GCHandle)EnumerationContext).Free();
            }
            else
            {
                this._usersession.LogEvent4("Closing invalid enumeration: " + Path);
            }

            EnumerationContext = IntPtr.Zero;
        }

        /// <summary>
        /// Enumeration counterpart of GetContextPointer. The handle it returns is released by
        /// FreeEnumerationContext.
        /// </summary>
        protected static IntPtr GetContextPointer(IEnumerationContext ctx)
        {
            System.Runtime.InteropServices.GCHandle h = System.Runtime.InteropServices.GCHandle.Alloc(ctx);
            return (IntPtr)h;
        }

        /// <summary>
        /// True only when every bit of flag is set in attribs. For example, 0x21 with flag 0x20 is
        /// true, and 0x01 with 0x20 is false. A flag of 0 is always true.
        /// </summary>
        protected static bool FlagOn(uint attribs, uint flag)
        {
            return (((uint)(attribs)) & ((uint)(flag))) == ((uint)(flag));
        }

        /// <summary>
        /// Appends the current call stack, that is the catch site, after the exception text.
        /// </summary>
        protected void LogException(System.Exception ex)
        {
            _usersession.LogEvent3(ex + "\r\n\r\n" + Environment.StackTrace);
        }

        /// <summary>
        /// Folders are never treated as online, whatever their Online flag says.
        /// </summary>
        internal static bool IsOnline(GardaliaFileData fileData)
        {
            return fileData.Type != FileType.Folder && fileData.Online;
        }

        /// <summary>
        /// Appends the online extension. This is the reverse of the stripping done for ".ld" in
        /// NormalizeFilename.
        /// </summary>
        internal static string GetOnlineFilename(string filename)
        {
            return filename + FileSystemConstants.ONLINE_EXTENSION;
        }

        /// <summary>
        /// Case-sensitive checks on the full path: no system file name, no colon anywhere, no
        /// ".ldmeta" ending, and not exactly one of the two recycle-bin roots.
        /// </summary>
        protected static bool IsSupported(string filename)
        {
            return (!IsSystemFile(Path.GetFileName(filename)) && filename.IndexOf(":", StringComparison.Ordinal) == -1 &&
                    !filename.EndsWith(".ldmeta", StringComparison.Ordinal) && !filename.Equals(@"\Recycler", StringComparison.Ordinal) &&
                    !filename.Equals(@"\Recycled", StringComparison.Ordinal));
        }

        /// <summary>
        /// Compares the lowercased name against a fixed set. The result becomes DontTransfer in
        /// FsCreateFile.
        /// </summary>
        internal static bool ExcludeFile(string filename)
        {
            if (filename.ToLower() == "thumbs.db" || 
                filename.ToLower() == ".ds_store" ||
                filename.ToLower() == ".localized" ||
                filename.ToLower() == ".com.apple.timemachine.supported") return true;
            return false;
        }
        /// <summary>
        /// True when the directory attribute bit is present, regardless of any other bits set.
        /// </summary>
        protected static bool IsDirectory(uint FileAttributes)
        {
            return !((FileAttributes & Constants.FILE_ATTRIBUTE_DIRECTORY) == 0);
        }
    } // End class FilesystemBase

} // End namespace Gardalia.Interfaces
