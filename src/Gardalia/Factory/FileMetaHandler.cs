/*
 * Keeps per-item metadata for a drive stored under BasePath. Each item has a ".ldmeta" file beside
 * its data, or, for backed-up folders, in a tree under "$LDBACK$" named by the backup root's id.
 * Each item also has a map file in "$LDMAP$" that is found by id. LoadFileData resolves an id from
 * _cache, from root entries built in memory, or from the map and metadata files, while
 * GetPathToMetadataFromId rebuilds a path by walking parent ids up to a root. SaveFileData mostly
 * updates only the cache; SaveFileDataReal writes both files, and FlushCache writes dirty entries
 * and evicts idle ones.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Gardalia.Objects;
using Gardalia.Exceptions;
using Gardalia.Common;
using FileAttributes = System.IO.FileAttributes;
using Exception = System.Exception;
using File = System.IO.File;
using BitConverter = Gardalia.Common.BitConverter;
using System.Threading;

namespace Gardalia.Factory
{

    /// <summary>
    /// File-based MetadataBase. Every lookup by id needs both the map file and, for items that are
    /// not deleted, the metadata file. Moves, creates and deletes change data and metadata together
    /// and undo earlier steps when a later one throws.
    /// </summary>
    public class FileMetaHandler : MetadataBase
    {
        /// <summary>
        /// Returned by the LogName property.
        /// </summary>
        private const string LOGNAME = "MetaDataHandler";

        internal const int READ_WRITE_TIMEOUT = 10000;
        /// <summary>
        /// DeleteFilesystemItem uses this as its attempt count. ScanForDirtyFiles also uses it as
        /// the pause in milliseconds between map entries when the host is busy.
        /// </summary>
        internal const int MAX_TRIES = 10;
        /// <summary>
        /// Pause in milliseconds after each item ScanForDirtyFiles queues while the host is not
        /// idle.
        /// </summary>
        internal const int RETRY_TIMEOUT = 100;
        /// <summary>
        /// In seconds. FlushCache evicts a cache entry whose lastaccess is older than this. Dirty
        /// entries are written first, so eviction loses no changes.
        /// </summary>
        private const int CACHE_TIMEOUT = 600;

        /// <summary>
        /// These three ids, RootId and the configured ClientIdent are never read from disk.
        /// LoadFileData builds them in memory, GetPathToMetadataFromId stops its parent walk at
        /// them, and FlushCache never writes them.
        /// </summary>
        private const string BRIEFCASE_ROOT_ID = "11111111111111111111111111111111";
        private const string USER_FOLDER_ROOT_ID = "22222222222222222222222222222222";
        private const string TEAM_FOLDER_ROOT_ID = "33333333333333333333333333333333";
        /// <summary>
        /// The leading Int16 of every map and metadata file. Any other value, including a value
        /// that couldn't be read, sends the bytes through MetadataConverter's older-version
        /// routines instead.
        /// </summary>
        private const short CURRENT_VERSION = 2;

        /// <summary>
        /// Root of the metadata tree for backed-up folders. It sits inside BasePath, which is why
        /// GetFileIdFromPath tests it before BasePath.
        /// </summary>
        private readonly string _backupPath;

        /// <summary>
        /// Loaded or saved file data keyed by id, compared case-insensitively. Every read and write
        /// of the dictionary takes lock(_cache). The entries themselves are shared objects that
        /// callers change in place.
        /// </summary>
        private readonly Dictionary<string, CacheEntry> _cache;
        /// <summary>
        /// Maps an id replaced by UpdateFileId to its new id. Loads, saves and the parent walk look
        /// up every ParentId they meet here, so children whose stored ParentId still holds the old
        /// id resolve to the moved item.
        /// </summary>
        private readonly Dictionary<string, string> _updatedids;

        /// <summary>
        /// Makes sure the map, temp, backup and "$LDMAC$" folders exist under BasePath, then marks
        /// all four hidden and system. Later code assumes these folders are present, for example
        /// SwitchFileLocations uses the map folder for its temporary names.
        /// </summary>
        public FileMetaHandler(Interfaces.IUserSession session)
            : base(session)
        {
            _cache = new Dictionary<string, CacheEntry>(StringComparer.OrdinalIgnoreCase);
            _updatedids = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            _backupPath = Path.Combine(BasePath, "$LDBACK$");
            string mappath = Path.Combine(BasePath, "$LDMAP$");
            if (!Directory.Exists(mappath))
            {
                Directory.CreateDirectory(mappath);
                // Set only when the map folder did not exist yet, so the base class can tell a
                // freshly created store from an existing one.
                MapPathCreated = true;
            }
            string tmppath = Path.Combine(BasePath, "$LDTMP$");
            if (!Directory.Exists(tmppath))
            {
                Directory.CreateDirectory(tmppath);
            }
            string backpath = Path.Combine(BasePath, "$LDBACK$");
            if (!Directory.Exists(backpath))
            {
                Directory.CreateDirectory(backpath);
            }
            string macpath = Path.Combine(BasePath, "$LDMAC$");
            if (!Directory.Exists(macpath))
            {
                Directory.CreateDirectory(macpath);
            }
            _usersession.FilesystemTools.SetHiddenAndSystem(mappath, true);
            _usersession.FilesystemTools.SetHiddenAndSystem(tmppath, true);
            _usersession.FilesystemTools.SetHiddenAndSystem(backpath, true);
            _usersession.FilesystemTools.SetHiddenAndSystem(macpath, true);
        }

        /// <summary>
        /// Static so it can run before a handler exists. It rebuilds the map folder path from the
        /// configuration alone and reports whether any entry there has a GUID for a name.
        /// </summary>
        public static bool HasMapEntries(Interfaces.IFilesystemTools filesystemTools, Interfaces.IConfiguration config)
        {
            string mapdir = Path.Combine(Path.Combine(Path.Combine(config.CacheFolder, CACHE_ROOT), config.CacheName), "$LDMAP$");
            DirectoryIterator di = filesystemTools.GetDirectoryIterator(mapdir, "*.*");
            foreach (DirectoryEntry de in di)
            {
                try
                {
                    // The Guid constructor throws for names that aren't GUIDs, such as
                    // PeerList.dat. The empty catch skips such entries, so only a parsable name
                    // makes the result true.
                    Guid g = new Guid(de.Name);
                    return true;
                }
                catch { }
            }
            return false;
        }

        /// <summary>
        /// This handler has nothing of its own to repair, so it always reports success.
        /// </summary>
        public override bool CheckAndRepairInternals()
        {
            return true;
        }

        /// <summary>
        /// Only paths on the same volume root as BasePath are moved in, with File.Move. Every other
        /// path is returned unchanged for the caller to handle, and an empty input returns an empty
        /// list at once.
        /// </summary>
        public List<string> MoveFilesToGardalia(string[] filesToMove)
        {
            if (filesToMove.Length <= 0) return new List<string>();
            string root = Path.GetPathRoot(BasePath);
            var internalMoves = new List<string>();
            var remains = new List<string>();
            foreach (string f in filesToMove)
            {
                if (PathUtils.IsWithinPath(f, root)) internalMoves.Add(f);
                else
                {
                    remains.Add(f);
                }
            }

            foreach (string file in internalMoves)
            {
                // The item lands directly under BasePath with its own name. If that name is
                // already taken, the item is skipped and is neither moved nor returned.
                string newname = Path.Combine(BasePath, Path.GetFileName(file));
                if (File.Exists(newname)) continue;
                try
                {
                    FileType ft;
                    // Anything that isn't an existing file is treated as a folder. File.Move below
                    // still does the move, and any exception from it is swallowed by the outer
                    // catch.
                    if (File.Exists(file)) ft = FileType.File;
                    else
                    {
                        ft = FileType.Folder;
                    }

                    File.Move(file, newname);
                    // Strips BasePath, so rpath keeps its leading separator and can be appended
                    // straight to the drive letter in the notification below.
                    string rpath = newname.Substring(BasePath.Length);
                    CreateNewFileMetadata(rpath, ft);
                    // Both a Create and a Download change are logged. The item is new to the store
                    // and its data is already local.
                    LogChange(rpath, ChangeType.Create);
                    LogChange(rpath, ChangeType.Download);
                    _usersession.FilesystemTools.NotifyFileAdded(_usersession.FileSystem.DriveLetter + rpath, false, true);
                    _usersession.FilesystemTools.NotifyFileRemoved(file, false, false);
                }
                catch
                {
                    // If anything fails after the move, the moved file is moved back to its
                    // original location.
                    try
                    {
                        File.Move(newname, file);
                    }
                    catch
                    {
                    }
                }
            }
            return remains;
        }

        /// <summary>
        /// Each backup root has a top-level ".ldmeta" file directly in the backup folder, named by
        /// its id. Deeper entries sit in subfolders and are not listed here. Passing the metadata
        /// path works because GetMetaPathFromRealPath doesn't add a second extension.
        /// </summary>
        public override ICollection ReadBackupRoots()
        {
            var backedupfolders = new List<GardaliaFileData>();
            string[] metas = Directory.GetFiles(_backupPath, "*.ldmeta");
            foreach (string m in metas)
            {
                GardaliaFileData ld = GetFileDataByAbsolutePath(m);
                if (ld != null && !backedupfolders.Contains(ld)) backedupfolders.Add(ld);
            }
            return backedupfolders;
        }

        /// <summary>
        /// Order matters. Both paths are locked, pending hash and upload work is aborted, and then,
        /// inside the locked section, the old metadata is deleted before the data is moved.
        /// Metadata is written again at the new place after the move. Each failure puts the earlier
        /// state back before rethrowing.
        /// </summary>
        public override void MoveFileItem(GardaliaFileData fileData, GardaliaFileData newParent, string newName)
        {
            //first work out the various paths
            string newpath = Path.Combine(newParent.Path, newName);
            string oldpath = GetAbsolutePath(fileData.FullDataPath);
            newpath = GetAbsolutePath(newpath);

            // The comparison is ordinal, so a move that only changes letter case still goes ahead.
            if (oldpath == newpath) return;
            string oldmetapath = GetAbsolutePath(fileData.FullMetaPath);
            //Make sure we have the grant to read from newpath (destination), we'll already have the grant for oldpath, since we'll
            //get that through the minifilter driver
            Interfaces.IPathLock lock1 = _usersession.Coordinator.LockPathForReading(newpath);
            Interfaces.IPathLock lock2 = _usersession.Coordinator.LockPathForReading(oldpath);
            // Hashing or uploading from the old path must stop before the item moves out from
            // under it.
            _usersession.SynchronisationHandler.AbortHash(fileData.Id, fileData.Path);
            _usersession.SynchronisationHandler.AbortUploadByPath(fileData.Path, false);
            EnterLockedSection();

            try
            {
                try
                {
                    // The old metadata is removed first. If this or the move fails, fileData still
                    // holds the old paths, so SaveFileDataReal rewrites the metadata where it was.
                    File.Delete(oldmetapath);

                    if (!_usersession.FilesystemTools.MoveFile(oldpath, newpath))
                    {
                        int error = Marshal.GetLastWin32Error();
                        throw new IOException("Could not move file / folder: " + error);
                    }
                }
                catch
                {
                    SaveFileDataReal(fileData);
                    throw;
                }

                // Every path field is recomputed from the new absolute path before saving.
                // SaveFileDataReal locates the metadata from ParentId and FileName, so these two
                // fields decide where it is written.
                fileData.ParentId = GetParentIdFromFullPath(newpath);
                fileData.FileName = Path.GetFileName(newpath);
                fileData.FullDataPath = newpath;
                fileData.FullMetaPath = GetMetaPathFromRealPath(newpath);
                fileData.Path = GetRelativePathFromFullPath(newpath);
                PopulatePaths(fileData);
                // If writing at the new location fails, the fields are reset from oldpath, the
                // metadata is written back there, and the data is moved back before the exception
                // is rethrown.
                try
                {
                    SaveFileDataReal(fileData);
                }
                catch
                {
                    fileData.ParentId = GetParentIdFromFullPath(oldpath);
                    fileData.FileName = Path.GetFileName(oldpath);
                    fileData.FullDataPath = oldpath;
                    fileData.FullMetaPath = GetMetaPathFromRealPath(oldpath);
                    fileData.Path = GetRelativePathFromFullPath(oldpath);
                    PopulatePaths(fileData);

                    SaveFileDataReal(fileData);
                    _usersession.FilesystemTools.MoveFile(newpath, oldpath);
                    throw;
                }
            }
            finally
            {
                // Released in the reverse order they were taken.
                LeaveLockedSection();
                lock2.End();
                lock1.End();
            }

            string oldfname = GetUserPath(oldpath);
            string newfname = GetUserPath(newpath);

            // Online items appear to the user with a ".ld" suffix, so the shell notification has
            // to use the suffixed names.
            if (fileData.Online)
                _usersession.FilesystemTools.NotifyFileMoved(oldfname + ".ld", newfname + ".ld", fileData.Type == FileType.Folder, !fileData.Backup);
            else
                _usersession.FilesystemTools.NotifyFileMoved(oldfname, newfname, fileData.Type == FileType.Folder, !fileData.Backup);
        }

        /// <summary>
        /// Moves only the ".ldmeta" file between the metadata locations of two data paths. It
        /// reports failure by throwing IOException rather than by returning false, so a normal
        /// return is always true.
        /// </summary>
        public bool MoveMetaData(string oldPath, string newPath)
        {
            string oldmeta = GetMetaPathFromRealPath(oldPath);
            string newmeta = GetMetaPathFromRealPath(newPath);

            if (!_usersession.FilesystemTools.MoveFile(oldmeta, newmeta))
                throw new IOException(string.Format("Could not move file / folder metadata {0} to {1}", oldmeta, newmeta));
            return true;
        }


        public override long GetFileSize(GardaliaFileData fileData)
        {
            return GetFileSize(fileData, false);
        }

        /// <summary>
        /// resync is not used here. While an Upload change is pending, the size comes from the path
        /// that change records in OldName, because the attributes cached for an online item may be
        /// stale. Otherwise the size comes from the data file.
        /// </summary>
        public override long GetFileSize(GardaliaFileData fileData, bool resync)
        {
            if (fileData.ChangeLogContains(ChangeType.Upload))
            {
                //For performance, file attributes cached here for an online file may be out of date
                //get the size from the base path
                Change ch = fileData.FindFirstChangeType(ChangeType.Upload);
                FileInfo fi = new FileInfo(ch.OldName);

                return fi.Length;
            }
            FileInfo fi2 = new FileInfo(fileData.FullDataPath);
            return fi2.Length;
        }

        /// <summary>
        /// Recursive. It walks up the directory names of path until it reaches an ancestor with
        /// live metadata, then creates folder metadata on the way back down and returns the id of
        /// path. An empty path throws, so the walk fails if it runs off the top without finding
        /// metadata.
        /// </summary>
        public override string CreatePathToObject(string path)
        {
            if (String.IsNullOrEmpty(path))
            {
                throw new MetadataException("Couldn't create path to object");
            }

            GardaliaFileData fd = GetFileDataByAbsolutePath(path);
            //fileData is null if the metadata doesn't exist
            //fileData is Deleted when the file data is found, but metadata says it's deleted (so needs recreating)
            if ((fd == null) || (fd.Deleted))
            {
                FileInfo fi = new FileInfo(path);

                //Need to create the path above
                string id = CreatePathToObject(Path.GetDirectoryName(path));

                // The parent's metadata path without its extension is the folder that holds the
                // children's metadata. For example, the parent "<backup>\R.ldmeta" gives
                // "<backup>\R", and the child "Docs" becomes "<backup>\R\Docs".
                string fullDataPath = GetAbsolutePath(GetPathToMetadataFromId(id));
                string newMetaPath = Path.Combine(RemoveMetaExtension(fullDataPath), Path.GetFileName(path));
                string relativeMetaPath = GetRelativePath(newMetaPath);

                //create its metadata
                GardaliaFileData newFileData = GardaliaFileData.CreateNewFileDataForPath(relativeMetaPath);
                //we know we're trying to create a path above it for a backup so these get passed in
                newFileData.Backup = true;
                newFileData.ParentId = id;
                newFileData.ModifiedDate = fi.LastWriteTime;
                newFileData.Type = FileType.Folder;

                // CreateNewFileMetadata throws FileNotFoundException unless a file or folder
                // exists at the resolved data path, so the physical item has to exist already.
                newFileData = CreateNewFileMetadata(newFileData);

                //create directory in the meta data root
                Directory.CreateDirectory(RemoveMetaExtension(newFileData.FullMetaPath));
                //no session for coordinator (already exists)
                LogChange(newFileData, ChangeType.Create);
                return newFileData.Id;
            }
            return fd.Id;
        }

        /// <summary>
        /// Completes fileData and writes it. It assigns an "N"-format GUID when Id is empty, fills
        /// the paths, takes Type from what is on disk, takes Backup from the path, and fills
        /// ParentId from the parent folder when it is empty. The result is written through
        /// SaveFileDataReal, which also caches it.
        /// </summary>
        public override GardaliaFileData CreateNewFileMetadata(GardaliaFileData fileData)
        {
            //just create the metadata

            if (string.IsNullOrEmpty(fileData.Id))
                fileData.Id = Guid.NewGuid().ToString("N");

            //Populate the FullDataPath and FullMetaPath
            PopulatePaths(fileData);

            //Standardise the filename
            fileData.FileName = Path.GetFileName(fileData.Path);

            // The Type passed in is overwritten by what exists at FullDataPath. A folder wins if
            // both checks could match, and a missing item throws.
            if (Directory.Exists(fileData.FullDataPath))
                fileData.Type = FileType.Folder;
            else if (File.Exists(fileData.FullDataPath))
                fileData.Type = FileType.File;
            else
                throw new System.IO.FileNotFoundException("Neither file or folder exists at path: " + fileData.FullDataPath);

            fileData.Backup = IsPathBackup(fileData.FullDataPath);

            if (string.IsNullOrEmpty(fileData.ParentId))
                fileData.ParentId = GetParentIdFromFullPath(fileData.FullDataPath);

            //Update the parent id of this item
            if (_updatedids.ContainsKey(fileData.ParentId))
                fileData.ParentId = _updatedids[fileData.ParentId];
            // Any cached object for this id is dropped, so the SaveFileData call inside
            // SaveFileDataReal caches this fileData instead of merging it into a stale entry.
            lock (_cache)
            {
                //Remove and old cache entry for this id
                if (_cache.ContainsKey(fileData.Id))
                    _cache.Remove(fileData.Id);
            }
            SaveFileDataReal(fileData);
            return fileData;
        }

        /// <summary>
        /// Removes only the map file for id, under the locked section. It returns whether a file
        /// was there, and CreateItemOnDrive uses that to decide what to log during cleanup.
        /// </summary>
        public bool DeleteMapEntry(string id)
        {
            EnterLockedSection();
            try
            {
                string filename = GetPathToMapFileFromId(id);
                if (File.Exists(filename))
                {
                    File.Delete(filename);
                    return true;
                }
                return false;
            }
            finally
            {
                LeaveLockedSection();
            }
        }

        /// <summary>
        /// Swaps two items' data and metadata through a temporary name in the map folder in six
        /// moves: left to tmp, left meta to tmp meta, right to left, right meta to left meta, tmp
        /// to right, tmp meta to right meta. Each catch undoes the moves already made, in reverse,
        /// before rethrowing.
        /// </summary>
        public override void SwitchFileLocations(string fileid1, string fileid2)
        {
            GardaliaFileData left = LoadFileData(fileid1);
            GardaliaFileData right = LoadFileData(fileid2);
            if ((left == null) || (right == null))
                throw new MetadataException("Could not find file metadata");
            // A fresh GUID name means the temporary data and metadata can't clash with an existing
            // entry.
            string tmpfile = string.Format("{0}.tmp", Path.Combine(Path.Combine(BasePath, "$LDMAP$"), Guid.NewGuid().ToString("N")));
            string tmpfilemeta = tmpfile + ".ldmeta";
            string leftpath = left.FullDataPath;
            string rightpath = right.FullDataPath;
            if (left.Type == FileType.Folder)
                Directory.Move(leftpath, tmpfile);
            else
                File.Move(leftpath, tmpfile);
            try
            {
                File.Move(left.FullMetaPath, tmpfilemeta);
            }
            catch
            {
                if (left.Type == FileType.Folder)
                    Directory.Move(tmpfile, leftpath);
                else
                    File.Move(tmpfile, leftpath);
                throw;
            }
            try
            {
                if (right.Type == FileType.Folder)
                    Directory.Move(rightpath, leftpath);
                else
                    File.Move(rightpath, leftpath);
            }
            catch
            {
                if (left.Type == FileType.Folder)
                    Directory.Move(tmpfile, leftpath);
                else
                    File.Move(tmpfile, leftpath);

                File.Move(tmpfilemeta, left.FullMetaPath);
                throw;
            }
            try
            {
                File.Move(right.FullMetaPath, left.FullMetaPath);
            }
            catch
            {
                if (right.Type == FileType.Folder)
                    Directory.Move(leftpath, rightpath);
                else
                    File.Move(leftpath, rightpath);

                if (left.Type == FileType.Folder)
                    Directory.Move(tmpfile, leftpath);
                else
                    File.Move(tmpfile, leftpath);

                File.Move(tmpfilemeta, left.FullMetaPath);
                throw;
            }
            try
            {
                if (left.Type == FileType.Folder)
                    Directory.Move(tmpfile, rightpath);
                else
                    File.Move(tmpfile, rightpath);
            }
            catch
            {
                if (right.Type == FileType.Folder)
                    Directory.Move(leftpath, rightpath);
                else
                    File.Move(leftpath, rightpath);

                File.Move(left.FullMetaPath, right.FullMetaPath);

                if (left.Type == FileType.Folder)
                    Directory.Move(tmpfile, leftpath);
                else
                    File.Move(tmpfile, leftpath);

                File.Move(tmpfilemeta, left.FullMetaPath);
                throw;
            }
            try
            {
                File.Move(tmpfilemeta, right.FullMetaPath);
            }
            catch
            {
                // At this point rightpath holds the left item, so its type decides whether a file
                // or folder move puts it back in tmp.
                if (left.Type == FileType.Folder)
                    Directory.Move(rightpath, tmpfile);
                else
                    File.Move(rightpath, tmpfile);

                if (right.Type == FileType.Folder)
                    Directory.Move(leftpath, rightpath);
                else
                    File.Move(leftpath, rightpath);

                File.Move(left.FullMetaPath, right.FullMetaPath);

                if (left.Type == FileType.Folder)
                    Directory.Move(tmpfile, leftpath);
                else
                    File.Move(tmpfile, leftpath);

                File.Move(tmpfilemeta, left.FullMetaPath);
                throw;
            }

            // Only after every physical move succeeds are ParentId and FileName exchanged. Each
            // object then describes the place its item now occupies. SaveFileData only updates the
            // cache here.
            string parent1 = left.ParentId;
            string file1 = left.FileName;
            string parent2 = right.ParentId;
            string file2 = right.FileName;
            left.ParentId = parent2;
            left.FileName = file2;
            right.ParentId = parent1;
            right.FileName = file1;
            SaveFileData(left);
            SaveFileData(right);
        }

        /// <summary>
        /// Both paths are resolved by GetAbsolutePath. Anything that isn't an existing file is
        /// moved as a directory, so a missing source throws from Directory.Move.
        /// </summary>
        public override void MovePhysicalItem(string oldPath, string newPath)
        {
            oldPath = GetAbsolutePath(oldPath);
            newPath = GetAbsolutePath(newPath);
            if (File.Exists(oldPath))
                File.Move(oldPath, newPath);
            else
                Directory.Move(oldPath, newPath);
        }

        /// <summary>
        /// Creates the physical item under the parent's data folder, then its metadata, inside the
        /// locked section. If the metadata step fails, the new item is deleted again. The shell is
        /// notified after the lock is released.
        /// </summary>
        public override void CreateNewFilesystemObject(Gardalia.Objects.File file, bool downloading)
        {
            EnterLockedSection();
            GardaliaFileData fileData;
            string filename;
            try
            {
                GardaliaFileData parent = LoadFileData(file.ParentId);
                filename = Path.Combine(parent.FullDataPath, file.Name);

                //Check path length
                if (filename.Length + ".ldmeta".Length > 259) throw new PathTooLongException(filename);

                if (file.Type == FileType.File)
                {
                    // FileMode.Create truncates an existing file, so the result is always an empty
                    // placeholder whatever was there before.
                    using (FileStream f = new FileStream(filename, FileMode.Create, FileAccess.Write, FileShare.ReadWrite))
                    {
                        f.SetLength(0);
                        f.Flush();
                        f.Close();
                    }
                }
                else
                {
                    // A folder is created only when it doesn't exist yet and its parent does.
                    // Otherwise FileNotFoundException is thrown.
                    if (!Directory.Exists(filename) && Directory.Exists(Path.GetDirectoryName(filename)))
                        Directory.CreateDirectory(filename);
                    else
                        throw new Exceptions.FileNotFoundException();
                }

                try
                {
                    fileData = new GardaliaFileData(GetRelativePathFromFullPath(filename), file.Id);
                    fileData.Hidden = file.Hidden;
                    fileData.ReadOnly = file.ReadOnly;
                    fileData.ShareId = file.ShareId;
                    fileData.ShareType = file.ShareType;
                    // Files start out Online and folders don't. That choice also decides whether
                    // the notification below adds the ".ld" suffix.
                    fileData.Online = file.Type == FileType.File;
                    fileData.Type = file.Type;
                    fileData.FullMetaPath = GetMetaPathFromRealPath(filename);
                    fileData.FullDataPath = filename;
                    fileData.ModifiedDate = file.UpdateTime;
                    //copy backup status from parent
                    fileData.Backup = parent.Backup;
                    // The row version array is cloned so that later changes to the incoming file
                    // object can't alter the stored metadata.
                    fileData.RowVersion = (byte[]) file.RowVersion.Clone();
                    fileData.ParentId = file.ParentId;
                    fileData.Downloading = downloading;
                    CreateNewFileMetadata(fileData);
                }
                catch
                {
                    // Undoes only the physical item created above. The folder case is
                    // non-recursive, so it can only remove an empty folder.
                    if (file.Type == FileType.File)
                        File.Delete(filename);
                    else
                        Directory.Delete(filename, false);
                    throw;
                }
            }
            finally
            {
                LeaveLockedSection();
            }

            _usersession.FilesystemTools.NotifyFileAdded(GetUserPath(filename) + (fileData.Type != FileType.Folder ? ".ld" : ""), fileData.Type == FileType.Folder, !fileData.Backup);
        }

        /// <summary>
        /// Looks only at the disk under the parent's data folder. Metadata is not consulted.
        /// </summary>
        public override bool FileExistsUnderParentId(string parentid, string name)
        {
            GardaliaFileData parent = LoadFileData(parentid);
            string fullpath = Path.Combine(parent.FullDataPath, name);
            return File.Exists(fullpath) || Directory.Exists(fullpath);
        }

        /// <summary>
        /// Returns null when the parent is unknown or deleted. Otherwise it looks up metadata at
        /// the parent's data path joined with name.
        /// </summary>
        public override GardaliaFileData GetMetadataByParentIdAndName(string parentid, string name)
        {
            GardaliaFileData parent = LoadFileData(parentid);
            if ((parent == null) || (parent.Deleted)) return null;
            string metaPath = GetMetaPathFromRealPath(Path.Combine(parent.FullDataPath, name));
            return GetFileDataByPath(metaPath);
        }

        /// <summary>
        /// Looks only at direct children, skipping system files and any child without live
        /// metadata. It stops at the first child whose HasChanged is set.
        /// </summary>
        public override bool HaveChildrenChanged(GardaliaFileData fileData)
        {
            if (fileData == null) return false;
            bool haschanged = false;
            //Only go one level deep
            foreach (DirectoryEntry di in _usersession.FilesystemTools.GetDirectoryIterator(fileData.FullDataPath, "*.*"))
            {
                if (Interfaces.FilesystemBase.IsSystemFile(di.Name)) continue;
                string fullpath = Path.Combine(fileData.FullDataPath, di.Name);
                GardaliaFileData childdata = GetFileDataByPath(fullpath);
                if ((childdata == null) || (childdata.Deleted)) continue;

                if (childdata.HasChanged)
                {
                    if ((!childdata.HasChanged) && (childdata.ChangeLogContains(ChangeType.Duplicate))) continue;
                    haschanged = true;
                    break;
                }
            }
            return haschanged;
        }

        /// <summary>
        /// Both a data entry and its ".ldmeta" file resolve to the same item, because
        /// GetFileDataByPath strips the suffix. So either one is enough to count, and entries
        /// without live metadata are ignored.
        /// </summary>
        public override bool HasChildren(GardaliaFileData fileData)
        {
            if ((fileData == null) || (fileData.Deleted)) return false;

            //Only go one level deep
            foreach (DirectoryEntry di in _usersession.FilesystemTools.GetDirectoryIterator(fileData.FullDataPath, "*.*"))
            {
                if ((Interfaces.FilesystemBase.IsSystemFile(di.FullName)) || ((di.Name == ".") || (di.Name == ".."))) continue;
                string fullpath = Path.Combine(fileData.FullDataPath, di.Name);
                GardaliaFileData childdata = GetFileDataByPath(fullpath);
                if ((childdata == null) || (childdata.Deleted)) continue;

                return true;
            }

            return false;
        }

        /// <summary>
        /// Checks for the metadata file inside the locked section, so it doesn't see a file that a
        /// locked writer is halfway through replacing.
        /// </summary>
        public override bool HasMetaData(string path)
        {
            string metadatapath = GetMetaPathFromRealPath(path);
            EnterLockedSection();
            try
            {
                return File.Exists(metadatapath);
            }
            finally
            {
                LeaveLockedSection();
            }
        }
        /// <summary>
        /// Resolves a relative path and sets the raw attribute flags through FilesystemTools.
        /// </summary>
        private void SetAttributes(string path, uint attribs)
        {
            _usersession.FilesystemTools.SetFileAttributes(GetAbsolutePath(path), attribs);
        }


        /// <summary>
        /// Returns true for a missing folder. Otherwise, if every entry is metadata or no entry is,
        /// each entry counts as gone unless it resolves to metadata whose ParentId differs from
        /// this folder's; gone entries with metadata get a Delete change. For example, a folder
        /// holding only "a.txt.ldmeta" whose item belongs here logs a Delete for a.txt and returns
        /// true.
        /// </summary>
        public override bool IsDirectoryEmpty(string path)
        {
            string fullpath = GetAbsolutePath(path);
            if (!Directory.Exists(fullpath)) return true;
            EnterLockedSection();
            try
            {
                string[] contains = Directory.GetFileSystemEntries(fullpath, "*");
                int fsentries = contains.Length;

                if (fsentries > 0)
                {
                    //if contents only contain metadata, mark them as deleted
                    string[] metacontains = Directory.GetFiles(fullpath, "*.ldmeta");
                    // A mix of data and metadata entries skips the adjustment, so any entry at all
                    // makes the result false.
                    if ((contains.Length == metacontains.Length) || (metacontains.Length == 0))
                    {
                        GardaliaFileData parent = GetFileDataByPath(path);
                        _usersession.LogEvent(this,
                            "Directory " + path + (metacontains.Length != 0 ?
                            " only contains metadata" : " contains no metadata"));
                        //Mark files as Deleted in sync stats
                        try
                        {
                            foreach (string metafile in contains)
                            {
                                // GetFileNameWithoutExtension turns "a.txt.ldmeta" into "a.txt",
                                // the data name the metadata describes.
                                string filename = Path.Combine(path, Path.GetFileNameWithoutExtension(metafile));
                                GardaliaFileData fi = GetFileDataByPath(filename);
                                if ((fi != null) && (fi.ParentId != parent.Id))
                                {
                                    _usersession.LogEvent(this, "INTEGRITY CHECK REQUIRED: Duplicate metadata found in incorrect location");
                                }
                                else
                                {
                                    fsentries--;
                                    if (fi != null) LogChange(fi, ChangeType.Delete);
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            _usersession.LogEvent(this, "Exception while marking metadata as deleted:\r\n" + e);
                        }
                    }
                }
                // Subfolders are added again through GetDirectories after the adjustment, so any
                // subfolder makes the result false.
                return (fsentries + Directory.GetDirectories(fullpath, "*").Length) == 0;
            }
            finally
            {
                LeaveLockedSection();
            }
        }

        /// <summary>
        /// Checks the item's Path through GetAbsolutePath rather than its cached FullDataPath.
        /// </summary>
        public override bool PhysicalItemExists(GardaliaFileData fileData)
        {
            return PhysicalItemExists(fileData.Path);
        }

        public override bool PhysicalItemExists(string path)
        {
            string fullpath = GetAbsolutePath(path);
            return (File.Exists(fullpath) || Directory.Exists(fullpath));
        }

        /// <summary>
        /// Lists only the ".ldmeta" files directly in the folder. Subfolders are found through the
        /// metadata file beside each one, not by descending into them.
        /// </summary>
        public override GardaliaFileData[] GetChildItems(GardaliaFileData fileData)
        {
            var children = new List<GardaliaFileData>();
            string[] metafiles = Directory.GetFiles(fileData.FullDataPath);
            foreach(string mf in metafiles)
            {
                if (mf.EndsWith(".ldmeta"))
                {
                    children.Add(GetFileDataByAbsolutePath(mf));
                }
            }

            return children.ToArray();
        }

        /// <summary>
        /// Normally only the cache changes. An existing entry absorbs the new values through
        /// UpdateWith, and a new id gets its own entry. The disk write happens later in FlushCache.
        /// VersionUpdate data is written at once with updateCache set to false.
        /// </summary>
        public override void SaveFileData(GardaliaFileData fileData)
        {

            if (fileData.VersionUpdate)
            {
                //This is so important, that we don't want it lost in the cache
                //just write it right now
                SaveFileDataReal(fileData, false);
                //file monitor writes metadata (but doesn't do the version update)
            }
            else
            {
                lock (_cache)
                {
                    //Just save in the cache
                    if (_cache.ContainsKey(fileData.Id))
                    {
                        //Update() is smart enough to only update the path if it has been changed
                        //also to provide for concurrency, it will use the latest RowVersion
                        //from fileData
                        _cache[fileData.Id].data.UpdateWith(fileData);
                        return;
                    }
                    var ce = new CacheEntry {data = fileData, lastaccess = DateTime.Now};
                    _cache[fileData.Id] = ce;
                }
            }
        }

        /// <summary>
        /// The root character or an empty path means the root item. Any other path becomes
        /// absolute, and a trailing ".ldmeta" is dropped so both data and metadata paths resolve.
        /// </summary>
        public override GardaliaFileData GetFileDataByPath(string path)
        {
            if (path == FileSystemConstants.ROOTCHAR || path == string.Empty)
            {
                return LoadFileData(RootId);
            }
            else
            {
                string fullpath = GetAbsolutePath(path);
                //remove the full path if its there
                if (fullpath.EndsWith(".ldmeta"))
                    fullpath = fullpath.Remove(fullpath.Length - ".ldmeta".Length, ".ldmeta".Length);

                return GetFileDataByAbsolutePath(fullpath);
            }
        }

        public override GardaliaFileData LoadFileData(string id)
        {
            return LoadFileData(id, null);
        }

        /// <summary>
        /// Reads the map and metadata files straight from disk, without checking or filling the
        /// cache. Unlike LoadFileData, it tolerates a missing metadata file and a
        /// MetadataException, and returns whatever could be parsed.
        /// </summary>
        public override GardaliaFileData LoadFromDisk(string id)
        {
            //lookup file data from map first to get ParentID
            string filename = GetPathToMapFileFromId(id);
            if (!File.Exists(filename)) return null;
            byte[] fDataMap;
            byte[] fData = null;
            using (FileStream fs = new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                fDataMap = new byte[fs.Length];
                fs.Read(fDataMap, 0, fDataMap.Length);
                fs.Close();
            }
            // If the version can't be read from the map bytes, the entry is treated as version 1
            // and parsed by the converter.
            short versionmap = 1;
            try
            {
                versionmap = BitConverter.ToInt16(fDataMap, 0);
            }
            catch
            {
            }
            GardaliaFileData data;
            string fnamedata = GetAbsolutePath(GetPathToMetadataFromId(id));
            if (File.Exists(fnamedata))
            {
                using (FileStream fs = new FileStream(fnamedata, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    fData = new byte[fs.Length];
                    fs.Read(fData, 0, fData.Length);
                    fs.Close();
                }
            }
            string path = GetRelativePath(fnamedata.Remove(fnamedata.Length - ".ldmeta".Length, ".ldmeta".Length));
            if (versionmap != CURRENT_VERSION)
                data = MetadataConverter.ConvertFromVersion1(fDataMap, path, id);
            else
                data = new GardaliaFileData(id, fDataMap, path);

            if (fData != null)
            {
                // For metadata the fallback is 0, so an unreadable header also goes through the
                // older-version path.
                short versionmeta = 0;
                try
                {
                    versionmeta = BitConverter.ToInt16(fData, 0);
                }
                catch
                {
                }
                try
                {
                    if (versionmeta != CURRENT_VERSION)
                        MetadataConverter.SetMetadataVersion1(data, fData);
                    else
                        data.SetMetaData(fData);
                }
                catch (MetadataException)
                {
                    // Shared with LoadFileData through _lastnotified and lock(this), so the user
                    // sees at most one integrity notification every 30 minutes however many items
                    // fail. BrandID only picks which resource text is shown.
                    lock (this)
                    {
                        if ((DateTime.Now - _lastnotified).TotalMinutes > 30.0)
                        {
                            if (_usersession.Config.BrandID < 2)
                                _usersession.ShowNotification(_usersession.GetResourceString("Integrity_How", "We have detected a problem with some of your files and recommend you run an integrity check.\r\nTo find out how please click here."), ToolTipIcon.Error, _usersession.IntegrityCheckDelegate);
                            else
                                _usersession.ShowNotification(_usersession.GetResourceString("Integrity_RunNow", "We have detected a problem with some of your files and recommend you run an integrity check.\r\nTo run an integrity check please click here."), ToolTipIcon.Error, _usersession.IntegrityCheckDelegate);
                            _lastnotified = DateTime.Now;
                        }
                    }
                }

            }
            PopulatePaths(data);
            return data;
        }

        /// <summary>
        /// Writes to disk and updates the cache. The write location comes from the parent's data
        /// path and FileName, not from the stored metadata path.
        /// </summary>
        public override void SaveFileDataReal(GardaliaFileData fileData)
        {
            SaveFileDataReal(fileData, true);
        }

        public override string GetParentId(string path)
        {
            return GetParentIdFromFullPath(GetAbsolutePath(path));
        }

        /// <summary>
        /// Path.GetDirectoryName returns null or empty at the top of a path, and that case maps to
        /// the root character, so top-level items resolve to the root id.
        /// </summary>
        public override string GetParentIdFromFullPath(string path)
        {
            string parentPath = Path.GetDirectoryName(path);
            if (string.IsNullOrEmpty(parentPath))
                parentPath = FileSystemConstants.ROOTCHAR;

            return GetFileIdFromPath(parentPath);
        }

        /// <summary>
        /// Strips the backup prefix first, because the backup folder lies inside BasePath. An
        /// emptied path means a root: RootId normally, ClientIdent inside a backup. An item missing
        /// on disk or without metadata yields an empty string rather than null.
        /// </summary>
        public override string GetFileIdFromPath(string path)
        {
            // We don't know what the rootid is, so try to discover it
            // but ONLY if we're not in a backup.
            // if we are in a backup, return the client id
            bool backup = IsPathBackup(path);
            if (Gardalia.Common.PathUtils.IsWithinPath(path, _backupPath))
                path = path.Remove(0, _backupPath.Length);
            else if (Gardalia.Common.PathUtils.IsWithinPath(path, BasePath))
                path = path.Remove(0, BasePath.Length);

            if (path == FileSystemConstants.ROOTCHAR || path == string.Empty)
                return !backup ? RootId : _usersession.Config.ClientIdent;
            string fullpath = GetAbsolutePath(path);

            if (!File.Exists(fullpath) && !Directory.Exists(fullpath))
            {
                return string.Empty;
            }
            GardaliaFileData data = GetFileDataByAbsolutePath(fullpath);
            if (data == null) return string.Empty;
            return data.Id;
        }

        /// <summary>
        /// Reserves room for ".ldmeta" plus 2 characters. The limit is 248 for folders and 259 for
        /// files. For example, a BasePath of 10 characters with "\a\b.txt" gives 10 + 8 + 7 + 2 =
        /// 27, well within either limit.
        /// </summary>
        public override bool CheckPathLength(string relativePath, bool isFolder)
        {
            string path = BasePath + relativePath;
            return path.Length + ".ldmeta".Length + 2 <= (isFolder ? 248 : 259);
        }

        /// <summary>
        /// Creates the physical item and its metadata under the locked section. An offline file
        /// gets a FileStream on the data file, an online file gets an empty data file plus a
        /// MemoryStream, and a folder gets no stream. After unlocking, the id is marked in use and
        /// the item is pushed to the sync stack.
        /// </summary>
        public override Stream CreateItemOnDrive(GardaliaFileData fileData, bool isTemporary)
        {
            string filename = BasePath + fileData.Path;
            Stream fileHandle = null;
            string id = "";
            EnterLockedSection();
            try
            {
                //create a Gardalia placeholder file
                if (!fileData.Online && fileData.Type == FileType.File)
                {
                    //This is the fileData.Remove overwrite file
                    fileHandle = new FileStream(filename, FileMode.Create, FileAccess.ReadWrite, FileShare.ReadWrite);
                }
                else if (fileData.Online && fileData.Type == FileType.File)
                {
                    //This is the write buffer

                    using (FileStream f = new FileStream(filename, FileMode.Create, FileAccess.ReadWrite, FileShare.ReadWrite))
                    {
                        f.Close();
                    }
                    //logic has been removed from this function to create a solid buffer file of x bytes
                    //during remove information. Now rely on the balancer process to manage this (Feb 2014)
                    fileHandle = new MemoryStream();
                }
                else if (fileData.Type == FileType.Folder)
                {
                    //Check the folder exists first, isn't empty
                    //and the folder really wasn't deleted
                    if (!Directory.Exists(Path.GetDirectoryName(filename)))
                        throw new FilesystemException(3);

                    Directory.CreateDirectory(filename);
                }

                // The Create change is logged before the metadata is written, so it is saved along
                // with it.
                fileData.LogChange(new Change(ChangeType.Create));
                try
                {
                    id = _usersession.MetadataHandler.CreateNewFileMetadata(fileData).Id;
                }
                catch (Exception e)
                {
                    // Cleanup removes, in order, any map entry, the metadata file, an empty
                    // folder, or the file after closing its stream. It then rethrows so the caller
                    // sees the original error.
                    _usersession.LogEvent3("Error creating filedata, deleting: " + filename + "\n\r\n" + e);
                    if (DeleteMapEntry(fileData.Id))
                        _usersession.LogEvent3("Deleting map item");

                    if (File.Exists(filename + ".ldmeta"))
                    {
                        _usersession.LogEvent3("Deleting metadata");
                        File.Delete(filename + ".ldmeta");
                    }

                    if (Directory.Exists(filename))
                    {
                        _usersession.LogEvent3("Deleting folder");
                        Directory.Delete(filename, false);
                    }
                    else if (File.Exists(filename))
                    {
                        _usersession.LogEvent3("Deleting file");
                        fileHandle.Close();
                        File.Delete(filename);
                    }
                    throw;
                }
            }
            finally
            {
                LeaveLockedSection();
            }
            // Done after the lock is released. The id is only known once CreateNewFileMetadata has
            // returned.
            _usersession.Coordinator.MarkInUseId(id);


            _usersession.SynchronisationHandler.AddEntryToStack(fileData, ChangeType.Create);
            // Marks the data item Temporary on disk when asked. MoveFilesystemItem later reads
            // that flag.
            if (isTemporary) SetAttributes(fileData.Path, (uint)FileAttributes.Temporary);
            return fileHandle;
        }

        /// <summary>
        /// The local backup flag records whether Hidden, ReadOnly or the last-write time really
        /// changed. Only then is the metadata saved to the cache and an Attributes change logged.
        /// Temporary, creation and access times go straight to disk and never set the flag.
        /// </summary>
        public override void SetFileAttributes(GardaliaFileData fileData, bool? Hidden, bool? ReadOnly, bool? Temporary, DateTime? CreationTime, DateTime? LastAccess, DateTime? LastWrite)
        {
            bool backup = false;
            if (Hidden != null)
            {
                backup = (fileData.Hidden != Hidden.Value);
                fileData.Hidden = Hidden.Value;
            }

            if (ReadOnly != null)
            {
                backup = backup || (fileData.ReadOnly != ReadOnly.Value);
                fileData.ReadOnly = ReadOnly.Value;
            }

            if ((Temporary != null) && (Temporary.Value)) SetAttributes(fileData.Path, (uint)FileAttributes.Temporary);

            if ((CreationTime != null) && (fileData.IsFile)) File.SetCreationTime(fileData.FullDataPath, CreationTime.Value);
            else if ((CreationTime != null) && (fileData.IsFolder)) Directory.SetCreationTime(fileData.FullDataPath, CreationTime.Value);

            if ((LastAccess != null) && (fileData.IsFile)) File.SetLastAccessTime(fileData.FullDataPath, LastAccess.Value);
            else if ((LastAccess != null) && (fileData.IsFolder)) Directory.SetLastAccessTime(fileData.FullDataPath, LastAccess.Value);

            // The new last-write time is kept only in ModifiedDate, not written to disk. It is
            // compared with the disk time, so a value equal to the current disk time counts as
            // unchanged.
            if (LastWrite != null)
            {
                if (fileData.IsFolder)
                {
                    // Any supplied attribute that changed sets the backup flag.
                    DateTime oldtime = Directory.GetLastWriteTime(fileData.FullDataPath);
                    fileData.ModifiedDate = LastWrite.Value;
                    backup = backup || (LastWrite.Value != oldtime);
                }
                else
                {
                    DateTime oldtime = File.GetLastWriteTime(fileData.FullDataPath);
                    fileData.ModifiedDate = LastWrite.Value;
                    backup = backup || (LastWrite.Value != oldtime);
                }
            }

            if (backup)
            {
                SaveFileData(fileData);
                LogChange(fileData, ChangeType.Attributes, string.Empty, string.Empty);
            }
        }

        /// <summary>
        /// Enumerates the real folder by appending the relative path to BasePath.
        /// </summary>
        public override Interfaces.IEnumerationContext GetEnumerationContext(string relativePath, string mask)
        {
            return _usersession.CreateEnumerationContext(BasePath + relativePath, mask);
        }

        public override void GetFileTimes(GardaliaFileData fileData, out DateTime CreationTime, out DateTime LastAccessTime, out DateTime LastWriteTime)
        {
            System.IO.FileSystemInfo fi;
            if (fileData.IsFile) fi = new System.IO.FileInfo(fileData.FullDataPath);
            else fi = new System.IO.DirectoryInfo(fileData.FullDataPath);

            CreationTime = fi.CreationTime;
            LastAccessTime = fi.LastAccessTime;
            // ModifiedDate wins over the disk's last-write time unless it was never set, that is,
            // unless it equals DateTime.MinValue.
            LastWriteTime = (fileData.ModifiedDate == DateTime.MinValue) ? fi.LastWriteTime : fileData.ModifiedDate;
        }

        /// <summary>
        /// Stops hashing and transfers first. A folder must pass IsDirectoryEmpty, which may itself
        /// log Delete changes for metadata-only entries, or error 145 is thrown; the recursive
        /// delete then clears leftover metadata files. Metadata is not removed here; only a Delete
        /// change is logged.
        /// </summary>
        public override void DeleteFilesystemItem(GardaliaFileData fileData)
        {
            _usersession.SynchronisationHandler.AbortHash(fileData.Id, fileData.Path);
            _usersession.SynchronisationHandler.AbortTransfer(fileData.Id, fileData.Path, true);

            EnterLockedSection();
            try
            {
                if (fileData.IsFolder)
                {
                    if (!IsDirectoryEmpty(fileData.Path))
                        throw new FilesystemException(145);
                    Directory.Delete(fileData.FullDataPath, true);
                }
                else
                {
                    // A file gets up to MAX_TRIES attempts, sleeping 1, 2, ... 9 ms between
                    // failures, about 45 ms in all. The last failure is rethrown.
                    var trying = 0;
                    while (true)
                    {
                        try
                        {
                            File.Delete(fileData.FullDataPath);
                            break;
                        }
                        catch
                        {
                            if (++trying >= MAX_TRIES)
                                throw;
                            Thread.Sleep(trying);
                        }
                    }

                }
            }
            finally
            {
                LeaveLockedSection();
            }
            LogChange(fileData, ChangeType.Delete);
        }

        /// <summary>
        /// NewFileName is relative to BasePath. Whether to download is decided before the move, and
        /// the source path stays locked for reading throughout. The data is moved first, then its
        /// metadata, and the data is moved back if the metadata move fails.
        /// </summary>
        public override void MoveFilesystemItem(GardaliaFileData fileData, string NewFileName)
        {
            bool shoulddownload = (!fileData.Online || _usersession.SynchronisationHandler.ShouldDownloadFile(fileData, -1L));
            string oldParent = fileData.ParentId;
            string oldName = fileData.FileName;

            _usersession.SynchronisationHandler.AbortUploadByPath(fileData.Path, true);

            Interfaces.IPathLock plock = _usersession.Coordinator.LockPathForReading(fileData.Path);
            try
            {
                GardaliaFileData newfile;
                //does the destination already exist?
                if (File.Exists(BasePath + NewFileName))
                    if (!NewFileName.Equals(fileData.Path, StringComparison.OrdinalIgnoreCase) || ((GetAttributes(fileData.Path) & (uint)FileAttributes.Temporary) == (uint)FileAttributes.Temporary))
                    {
                        //strip away localdrive -> filedata.fulldatapath

                        newfile = _usersession.MetadataHandler.GetFileDataByPath(NewFileName);
                        _usersession.SynchronisationHandler.AbortHash(newfile.Id, NewFileName);
                        _usersession.SynchronisationHandler.AbortTransfer(newfile.Id, NewFileName, true);
                        File.Delete(newfile.FullDataPath);
                        _usersession.MetadataHandler.LogChange(NewFileName, ChangeType.Delete);
                    }

                _usersession.SynchronisationHandler.AbortHash(fileData.Id, fileData.Path);
                _usersession.SynchronisationHandler.AbortUpload(fileData.Id, true);

                //check path lengths
                if ((BasePath + NewFileName).Length + ".ldmeta".Length >= 259)
                    throw new Exceptions.FilesystemException(111);

                _usersession.MetadataHandler.EnterLockedSection();
                try
                {
                    if (fileData.IsFolder)
                    {
                        if (!_usersession.FilesystemTools.MoveFile(fileData.FullDataPath, BasePath + NewFileName))
                            throw new Exception(string.Format("Unable to move folder {0} to {1}. Last Error {2}", fileData.Path, NewFileName, Marshal.GetLastWin32Error()));
                    }
                    else
                        File.Move(fileData.FullDataPath, BasePath + NewFileName);
                    try
                    {
                        MoveMetaData(fileData.Path, NewFileName);
                    }
                    catch
                    {

                        if (fileData.IsFolder)
                        {
                            if (!_usersession.FilesystemTools.MoveFile(BasePath + NewFileName, fileData.FullDataPath))
                                throw new Exception(string.Format("Unable to move folder {0} to {1}. Last Error {2}", fileData.Path, NewFileName, Marshal.GetLastWin32Error()));
                        }
                        else
                            File.Move(BasePath + NewFileName, fileData.FullDataPath);
                        throw;
                    }

                    // Move and Rename are logged by comparing ParentId and FileName, as they stand
                    // after UpdateMapEntry, with the values captured on entry. A move that also
                    // renames logs both.
                    UpdateMapEntry(fileData.Id, GetParentId(NewFileName), Path.GetFileName(NewFileName), NewFileName);
                    //log the changes
                    if (fileData.ParentId != oldParent)
                        _usersession.MetadataHandler.LogChange(NewFileName, ChangeType.Move, oldName, oldParent);
                    if (fileData.FileName != oldName)
                        _usersession.MetadataHandler.LogChange(NewFileName, ChangeType.Rename, oldName, oldParent);
                }
                finally
                {
                    _usersession.MetadataHandler.LeaveLockedSection();
                }
            }
            finally
            {
                plock.End();
            }

            //work out if we need to download the new file disk, since we wont by default (it's zero length)
            bool download = shoulddownload ? shoulddownload : _usersession.SynchronisationHandler.ShouldDownloadFile(fileData, -1L);
            if ((fileData.Online) && (!shoulddownload))
            {
                if (download)
                {
                    fileData = LoadFileData(fileData.Id);
                    fileData.Downloading = true;
                    _usersession.MetadataHandler.SaveFileData(fileData);
                    _usersession.SynchronisationHandler.QueueForDownload(fileData);
                }
            }
        }

        /// <summary>
        /// The exclusions file sits beside the backup root's metadata folder: the backup path, then
        /// the id, then EXCLUSION_EXTENSION.
        /// </summary>
        private string GetExclusionsFilename(string id)
        {
            string rootpath = GetBackupRootPath(id);
            return (rootpath + EXCLUSION_EXTENSION);
        }

        /// <summary>
        /// Exclusions need the root's id, so a backup root without metadata has nothing to load or
        /// save.
        /// </summary>
        protected override void LoadExclusions(IBackupRoot backupRoot)
        {
            //path to metadata
            if (backupRoot.MetaData != null)
            {
                backupRoot.LoadExclusions(GetExclusionsFilename(backupRoot.MetaData.Id));
            }
        }

        protected override void SaveExclusions(IBackupRoot backupRoot)
        {
            if (backupRoot.MetaData != null)
            {
                backupRoot.SaveExclusions(GetExclusionsFilename(backupRoot.MetaData.Id));
            }
        }

        protected override void RemoveExclusionsFile(IBackupRoot backupRoot)
        {
            string exclusion_name = GetExclusionsFilename(backupRoot.MetaData.Id);
            if (File.Exists(exclusion_name))
            {
                File.Delete(exclusion_name);
            }
        }

        public IBackupRoot RemoveBackedUpFolder(GardaliaFileData backup)
        {
            return RemoveBackedUpFolder(backup.FullDataPath);
        }

        /// <summary>
        /// Data and metadata are removed only when the metadata now at fileData.Path belongs to
        /// this id or is absent. Otherwise another item owns the path and only the map entry and
        /// cache entry go. Backup items never lose their data, and notify is cleared whenever no
        /// physical item was removed.
        /// </summary>
        protected override void DeleteFileMetaData(GardaliaFileData fileData, bool deleteitem, bool notify)
        {
            if (fileData == null) return;
            _usersession.SynchronisationHandler.AbortHash(fileData.Id, null);
            _usersession.SynchronisationHandler.AbortTransfer(fileData.Id, null, false);

            EnterLockedSection();
            try
            {
                GardaliaFileData actualdata = GetFileDataByPath(fileData.Path);
                if ((actualdata == null) || (actualdata.Id == fileData.Id))
                {
                    if (!fileData.Backup)
                    {

                        if ((deleteitem) && (File.Exists(fileData.FullDataPath)))
                        {
                            File.Delete(fileData.FullDataPath);
                        }
                        else if ((deleteitem) && (Directory.Exists(fileData.FullDataPath)))
                        {
                            // A folder is deleted recursively only when it has no subfolders and
                            // holds nothing but ".ldmeta" files. Otherwise the non-recursive
                            // Directory.Delete throws on a non-empty folder.
                            bool recursive = true;
                            if (Directory.GetDirectories(fileData.FullDataPath).Length > 0) recursive = false;
                            string[] flist = Directory.GetFiles(fileData.FullDataPath);
                            foreach (string f in flist)
                                if (!f.EndsWith(".ldmeta"))
                                {
                                    recursive = false;
                                    break;
                                }
                            Directory.Delete(fileData.FullDataPath, recursive);
                        }
                        else notify = false;
                    }
                    else notify = false;

                    if (File.Exists(fileData.FullMetaPath))
                        File.Delete(fileData.FullMetaPath);
                }
                else notify = false;

                if (File.Exists(fileData.FullMapPath))
                    File.Delete(fileData.FullMapPath);

                lock (_cache)
                {
                    if (_cache.ContainsKey(fileData.Id))
                        _cache.Remove(fileData.Id);
                }

                // If the metadata sits directly in the backup folder, the item is a backup root:
                // it is dropped from the backup set, ignoring errors, and listeners are told the
                // set changed.
                if ((!string.IsNullOrEmpty(fileData.FullMetaPath)) && PathIsBackupRoot(fileData.FullMetaPath))
                {
                    try
                    {
                        _backupSet.RemoveBackupRoot(fileData.FullDataPath);
                    }
                    catch
                    {
                    }
                    _usersession.NotifyBackedUpFoldersChanged();
                }
            }
            finally
            {
                LeaveLockedSection();
            }

            // Temporary download files are cleared even when nothing physical was deleted.
            _usersession.DownloadHandler.ClearTemporaryFiles(fileData.Id);
            if (notify)
                _usersession.FilesystemTools.NotifyFileRemoved(GetUserPath(fileData.FullDataPath) + (!fileData.Online ? "" : ".ld"), fileData.Type == FileType.Folder, !fileData.Backup);
        }

        /// <summary>
        /// True when the metadata file's folder name ends with "$LDBACK$", that is, for top-level
        /// backup root metadata.
        /// </summary>
        private static bool PathIsBackupRoot(string path)
        {
            return Path.GetDirectoryName(path).EndsWith("$LDBACK$");
        }

        /// <summary>
        /// For a backed-up folder, the metadata folder of the same name holds all of its
        /// descendants' metadata, so it is removed recursively too.
        /// </summary>
        protected override void DeleteMetadata(GardaliaFileData fileData)
        {
            File.Delete(fileData.FullMetaPath);
            //remove the parent folder if it's at a backup root
            if (fileData.Type == FileType.Folder && fileData.Backup)
            {
                string backuprootpath = RemoveMetaExtension(fileData.FullMetaPath);
                if (Directory.Exists(backuprootpath))
                {
                    Directory.Delete(backuprootpath, true);
                }
            }
        }

        /// <summary>
        /// Renames the map entry to ".OLD" and moves the metadata beside it. It then switches to
        /// the new id, records it in _updatedids, and writes fresh files. If writing fails, both
        /// originals are restored; on success the copies are deleted. Afterwards a backup root's
        /// metadata folder follows the id, the in-use mark moves, and for folders each child is
        /// re-saved with the new ParentId.
        /// </summary>
        public override void UpdateFileId(GardaliaFileData fileData, string newid)
        {
            EnterLockedSection();
            try
            {
                //Rename the metadata files
                string oldid = fileData.Id;
                string oldpath = fileData.FullMetaPath;
                string fullmetapath = fileData.FullMapPath + ".OLD";
                string wasmetapath = fileData.FullMapPath + ".ldmeta";
                File.Move(fileData.FullMapPath, fullmetapath);
                try
                {
                    // If moving the metadata fails, the map entry is put back at once so the old
                    // id stays fully usable.
                    File.Move(fileData.FullMetaPath, wasmetapath);
                }
                catch (Exception e)
                {
                    _usersession.LogEvent(this, String.Format("Error moving metadata in UpdateFileId\r\n{0}", e));
                    File.Move(fullmetapath, fileData.FullMapPath);
                    throw;
                }
                fileData.Id = newid;
                // Recorded before any save, so SaveFileDataReal and later loads translate children
                // and cache entries that still refer to oldid.
                _updatedids[oldid] = newid;
                if (fileData.Backup)
                    fileData.Path = fileData.Path.Replace(oldid, newid);
                PopulatePaths(fileData);
                // Both ids leave the cache, so the next load of either sees only what is on disk.
                lock (_cache)
                {
                    _cache.Remove(oldid);
                    _cache.Remove(newid);
                }

                try
                {
                    SaveFileDataReal(fileData, true, fileData.FullMetaPath, fileData.FullMapPath);
                }
                catch (Exception e)
                {
                    _usersession.LogEvent(this, String.Format("Error saving file data in UpdateFileId\r\n{0}", e));
                    File.Move(fullmetapath, fileData.FullMapPath);
                    File.Move(wasmetapath, fileData.FullMetaPath);
                    throw;
                }

                File.Delete(wasmetapath);
                File.Delete(fullmetapath);
                PopulatePaths(fileData);

                if (fileData.Backup)
                {
                    BackupRoot br = _backupSet.GetBackupRootAtPath(fileData.FullDataPath);
                    if (br != null)
                    {
                        //is the backup root maintaining the old id?
                        if ((br.MetaData.Id == newid) || (br.MetaData.Id == oldid))
                        {
                            // The root's metadata folder is named by its id. Repointing the root's
                            // metadata and moving that folder keeps the children's metadata under
                            // the path GetPathToMetadataFromId will now build.
                            string oldMetaPath = RemoveMetaExtension(oldpath);
                            br.MetaData.Id = newid;
                            PopulatePaths(br.MetaData);
                            string newMetaPath = RemoveMetaExtension(br.MetaData.FullMetaPath);

                            if (Directory.Exists(oldMetaPath) && oldMetaPath != newMetaPath)
                                Directory.Move(oldMetaPath, newMetaPath);
                            Console.WriteLine("Updated backup root from " + oldid + " to " + newid);
                        }
                    }
                }
                if (_usersession.Coordinator.IsIdInUse(oldid))
                {
                    _usersession.Coordinator.UnmarkInUseId(oldid);
                    _usersession.Coordinator.MarkInUseId(newid);
                }
            }
            finally
            {
                LeaveLockedSection();
            }
            // Only a folder has children whose stored ParentId needs rewriting. Errors while
            // re-saving are logged and not rethrown.
            if (fileData.Type != FileType.Folder) return;

            try
            {
                //re-save entire directory structure
                foreach (DirectoryEntry di in _usersession.FilesystemTools.GetDirectoryIterator(fileData.FullDataPath, "*.*"))
                {
                    if (Interfaces.FilesystemBase.IsSystemFile(di.Name)) continue;
                    string fullpath = Path.Combine(fileData.FullDataPath, di.Name);
                    GardaliaFileData childData = GetFileDataByPath(fullpath);
                    if (childData == null) continue;
                    childData.ParentId = newid;
                    try
                    {
                        SaveFileDataReal(childData);
                    }
                    catch (Exception e)
                    {
                        _usersession.LogEvent(this, "Exception in UpdateMapEntries: " + e);
                    }
                }
            }
            catch (Exception e)
            {
                _usersession.LogEvent(this, "Exception in UpdateMapEntries: " + e);
            }
        }


        /// <summary>
        /// Raw attribute flags of the absolute path, as the filesystem tools report them.
        /// </summary>
        public uint GetAttributes(string path)
        {
            return _usersession.FilesystemTools.GetFileAttributes(GetAbsolutePath(path));
        }


        /// <summary>
        /// metaPath, when given, is where the caller actually found the metadata. On a cache hit,
        /// the stored Path is recalculated from it, or from the parent chain when it is null, so a
        /// moved ancestor is reflected. Root ids are built in memory. Otherwise the map and
        /// metadata files are read, and a non-deleted item without metadata throws.
        /// </summary>
        public GardaliaFileData LoadFileData(string id, string metaPath)
        {
            string path = "";
            CacheEntry ce = null;
            lock (_cache)
            {
                if (_cache.ContainsKey(id)) ce = _cache[id];
            }

            if (ce != null)
            {
                ce.lastaccess = DateTime.Now;

                // Root entries and deleted items are returned as cached, with no path refresh.
                if ((id != RootId) &&
                    (id != TEAM_FOLDER_ROOT_ID) &&
                    (id != BRIEFCASE_ROOT_ID) &&
                    (id != _usersession.Config.ClientIdent) &&
                    (id != USER_FOLDER_ROOT_ID) &&
                    !ce.data.Deleted)
                {
                    //Is the path is the same?
                    if (string.IsNullOrEmpty(metaPath))
                    {
                        // The parent is remapped before the path is rebuilt, because
                        // GetPathToMetadataFromId walks ParentId links.
                        if (_updatedids.ContainsKey(ce.data.ParentId))
                        {
                            ce.data.ParentId = _updatedids[ce.data.ParentId];
                        }
                        metaPath = GetAbsolutePath(GetPathToMetadataFromId(id));
                    }
                    path = GetRelativePath(metaPath.Remove(metaPath.Length - ".ldmeta".Length, ".ldmeta".Length));
                    if ((path != ce.data.Path) || (ce.data.FullDataPath == null))
                    {
                        ce.data.Path = path;
                        PopulatePaths(ce.data);
                    }
                }
                return ce.data;
            }

            // RootId and the briefcase root both sit at the root character path.
            if ((id == RootId) || (id == BRIEFCASE_ROOT_ID))
            {
                var fd = new GardaliaFileData(FileSystemConstants.ROOTCHAR, id);
                fd.ParentId = string.Empty;
                fd.Type = FileType.Folder;
                PopulatePaths(fd);

                var ce1 = new CacheEntry {lastaccess = DateTime.Now, data = fd};

                lock (_cache)
                {
                    _cache[id] = ce1;
                }

                return fd;
            }
            else if (id == USER_FOLDER_ROOT_ID)
            {
                // Has an empty Path and no PopulatePaths call, so it carries no full paths.
                var fd = new GardaliaFileData("", USER_FOLDER_ROOT_ID);
                fd.ParentId = RootId;
                fd.Type = FileType.Folder;
                fd.Backup = false;
                fd.FileName = "Users";

                var ce1 = new CacheEntry {lastaccess = DateTime.Now, data = fd};

                lock (_cache)
                {
                    _cache[id] = ce1;
                }

                return fd;
            }
            else if (id == TEAM_FOLDER_ROOT_ID)
            {
                var fd = new GardaliaFileData(FileSystemConstants.ROOTCHAR + _teamfolders, TEAM_FOLDER_ROOT_ID);
                fd.ParentId = RootId;
                fd.Type = FileType.Folder;
                fd.Backup = false;
                fd.FileName = _teamfolders;

                var ce1 = new CacheEntry {lastaccess = DateTime.Now, data = fd};

                lock (_cache)
                {
                    _cache[id] = ce1;
                }

                return fd;
            }
            else if (id == _usersession.Config.ClientIdent)
            {
                // The backup root is modelled as a backed-up folder under the briefcase root and
                // named by its own id. PopulatePaths therefore derives its data path from the
                // briefcase root's data path.
                var fd = new GardaliaFileData(FileSystemConstants.ROOTCHAR, id);
                fd.ParentId = BRIEFCASE_ROOT_ID;
                fd.Type = FileType.Folder;
                fd.Backup = true;
                fd.FileName = id;
                PopulatePaths(fd);
                var ce1 = new CacheEntry {lastaccess = DateTime.Now, data = fd};
                lock (_cache)
                {
                    _cache[id] = ce1;
                }
                return fd;
            }

            //lookup file data from map first to get ParentID
            string filename = GetPathToMapFileFromId(id);
            // Without a map file the id is unknown, and null is returned rather than an exception.
            if (!File.Exists(filename)) return null;
            byte[] fDataMap;
            byte[] fData = null;
            using (FileStream fs = new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                fDataMap = new byte[fs.Length];
                fs.Read(fDataMap, 0, fDataMap.Length);
                fs.Close();
            }
            short versionmap = 1;
            try
            {
                versionmap = BitConverter.ToInt16(fDataMap, 0);
            }
            catch
            {
            }

            // If the metadata path can't be built, an empty path is used. File.Exists then fails,
            // so only a deleted item can still load, from its map entry alone.
            if (string.IsNullOrEmpty(metaPath))
            {
                try
                {
                    metaPath = GetAbsolutePath(GetPathToMetadataFromId(id));
                }
                catch (Exception ex)
                {
                    _usersession.LogEvent(this, ex.ToString());
                    metaPath = "";
                }
            }
            if (File.Exists(metaPath))
            {
                //file data can be 0 sized
                using (FileStream fs = new FileStream(metaPath, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    fData = new byte[fs.Length];
                    fs.Read(fData, 0, fData.Length);
                    fs.Close();
                }
            }
            if (metaPath.EndsWith(".ldmeta"))
                path = GetRelativePath(metaPath.Remove(metaPath.Length - ".ldmeta".Length, ".ldmeta".Length));
            GardaliaFileData data;
            if (versionmap != CURRENT_VERSION)
                data = MetadataConverter.ConvertFromVersion1(fDataMap, path, id);
            else
                data = new GardaliaFileData(id, fDataMap, path);


            // A live item needs its metadata bytes. A deleted item may exist as a map entry only.
            if ((!data.Deleted) && (fData == null))
                throw new MetadataException("No metadata for ID " + id);
            if (fData != null)
            {
                short versionmeta = 0;
                try
                {
                    versionmeta = BitConverter.ToInt16(fData, 0);
                }
                catch
                {
                }
                try
                {
                    if (versionmeta != CURRENT_VERSION)
                        MetadataConverter.SetMetadataVersion1(data, fData);
                    else
                        data.SetMetaData(fData);
                }
                catch (MetadataException)
                {
                    lock (this)
                    {
                        if ((DateTime.Now - _lastnotified).TotalMinutes > 30.0)
                        {
                            if (_usersession.Config.BrandID < 2)
                                _usersession.ShowNotification(_usersession.GetResourceString("Integrity_How", "We have detected a problem with some of your files and recommend you run an integrity check.\r\nTo find out how please click here."), ToolTipIcon.Error, _usersession.IntegrityCheckDelegate);
                            else
                                _usersession.ShowNotification(_usersession.GetResourceString("Integrity_RunNow", "We have detected a problem with some of your files and recommend you run an integrity check.\r\nTo run an integrity check please click here."), ToolTipIcon.Error, _usersession.IntegrityCheckDelegate);
                            _lastnotified = DateTime.Now;
                        }
                    }
                    // After the rate-limited notification the error is rethrown, unlike in
                    // LoadFromDisk, and nothing is cached.
                    throw;
                }

            }
            //Update data.ParentID with the new Id in the case that we moved a backup root
            if (_updatedids.ContainsKey(data.ParentId))
            {
                data.ParentId = _updatedids[data.ParentId];
            }
            PopulatePaths(data);

            var ce2 = new CacheEntry {lastaccess = DateTime.Now, data = data};

            lock (_cache)
            {
                // Cached under the id parsed from the map bytes.
                _cache[data.Id] = ce2;
            }

            return data;
        }

        /// <summary>
        /// The metadata location is derived from the parent's current data path plus FileName, not
        /// from FullMetaPath, so a changed ParentId or FileName writes to the new place. The parent
        /// must be loadable, or the call fails.
        /// </summary>
        private void SaveFileDataReal(GardaliaFileData fileData, bool updateCache)
        {
            EnterLockedSection();
            try
            {
                //Update data.ParentID with the new Id in the case that we moved a backup root
                if (_updatedids.ContainsKey(fileData.ParentId)) fileData.ParentId = _updatedids[fileData.ParentId];

                string mapPathIndex = GetPathToMapFileFromId(fileData.Id);
                //the metadata path will change
                string metaPathIndex = GetMetaPathFromRealPath(Path.Combine(LoadFileData(fileData.ParentId).FullDataPath, fileData.FileName));
                SaveFileDataReal(fileData, updateCache, metaPathIndex, mapPathIndex);
            }
            finally
            {
                LeaveLockedSection();
            }
        }

        /// <summary>
        /// The metadata file is opened with FileShare.None and cut to zero before writing. A
        /// deleted item gets no metadata written, and a map entry only if one already exists, so
        /// deletion never creates a new map file.
        /// </summary>
        private void SaveFileDataReal(GardaliaFileData fileData, bool updateCache, string metaPath, string mapPath)
        {
            EnterLockedSection();
            try
            {
                if (!fileData.Deleted)
                {
                    // OpenOrCreate does not truncate, so the stream is emptied before
                    // WriteMetaData writes the new content.
                    using (FileStream fs = new FileStream(metaPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
                    {
                        fs.SetLength(0);
                        fileData.WriteMetaData(fs);
                        fs.Close();
                    }
                }
                if ((!fileData.Deleted) || (File.Exists(mapPath)))
                {
                    using (FileStream fs = new FileStream(mapPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
                    {
                        fs.SetLength(0);
                        fileData.WriteMapEntry(fs);
                        fs.Close();
                    }
                }
            }
            finally
            {
                LeaveLockedSection();
            }
            // With updateCache the saved object also goes through SaveFileData, so the cache
            // matches what was written.
            if (updateCache) SaveFileData(fileData);
        }

        /// <summary>
        /// Marks backed-up items as deleted rather than removing them. A file is marked directly,
        /// and a folder walks its metadata folder. Any exception marks the item itself deleted and
        /// writes it, so a later scan can pick it up. Without metadata, the metadata folder is
        /// derived from path and walked if it exists.
        /// </summary>
        public override void DeleteBackupFileOrFolder(string path, ScanContext context)
        {
            GardaliaFileData lfd = GetFileDataByPath(path);
            if (lfd != null)
            {
                try
                {
                    if (lfd.Type == FileType.File)
                    {
                        DeleteBackupItem(lfd);
                    }
                    else if (lfd.Type == FileType.Folder)
                    {
                        string rootmeta = RemoveMetaExtension(lfd.FullMetaPath);
                        DirectoryInfo di = new DirectoryInfo(rootmeta);
                        if (di.Exists)
                        {
                            DeleteBackedUpFolder(path, rootmeta, di, context);
                        }
                    }
                }
                catch (Exception e)
                {
                    _usersession.LogEvent(this, "Caught " + e + " exception. Marking as deleted for later scan");
                    lfd.Deleted = true;
                    SaveFileDataReal(lfd);
                }
            }
            else
            {
                string s = RemoveMetaExtension(GetMetaPathFromRealPath(path));
                if (!string.IsNullOrEmpty(s))
                {
                    DirectoryInfo di = new DirectoryInfo(s);
                    if (di.Exists)
                    {
                        DeleteBackedUpFolder(path, s, di, context);
                    }
                }
            }
        }

        public override Interfaces.FolderScanBase GetFolderScanner(ScanContext context, Interfaces.IUserSession userSession, bool recurseSubFolders)
        {
            return new Metadata.MetaFolderScan(context, userSession, recurseSubFolders);
        }

        /// <summary>
        /// Depth first. Subfolders come first, then the metadata files in this folder, then the
        /// folder's own item. The walk stops as soon as the path lock is interrupted and yields
        /// after each step.
        /// </summary>
        private void DeleteBackedUpFolder(string actualRoot, string metaRoot, DirectoryInfo metaFolderInfo, ScanContext context)
        {
            //work out the actual root for metaFolderInfo
            foreach (DirectoryInfo di in metaFolderInfo.GetDirectories())
            {
                if (context.PathLock.IsInterrupted) return;
                DeleteBackedUpFolder(actualRoot, metaRoot, di, context);
                context.Yield();
            }

            foreach (FileInfo fi in metaFolderInfo.GetFiles())
            {
                if (context.PathLock.IsInterrupted) return;

                // Turns a metadata file into its data path. With metaRoot "<backup>\R", the file
                // "<backup>\R\Docs\a.txt.ldmeta" and actualRoot "D:\Work", this gives
                // "D:\Work\Docs\a.txt".
                string relativeMetaPath = fi.FullName.Substring(metaRoot.Length + 1);
                string fullPath = Path.Combine(actualRoot, RemoveMetaExtension(relativeMetaPath));
                GardaliaFileData lfd = GetFileDataByPath(fullPath);
                DeleteBackupItem(lfd);
                context.Yield();
            }



            string relPath;

            //are we in a backed up-folder or at the root ?
            if (metaFolderInfo.FullName == metaRoot)
            {
                relPath = actualRoot;
            }
            else
            {
                relPath =
                    Path.Combine(actualRoot,
                        metaFolderInfo.FullName.Substring(metaFolderInfo.FullName.Length == metaRoot.Length ? metaRoot.Length : metaRoot.Length + 1));
            }
            GardaliaFileData fi2 = GetFileDataByPath(relPath);
            if (fi2 != null)
            {
                DeleteBackupItem(fi2);
            }
            else
            {
                // When the folder has no item left, its metadata folder is deleted recursively.
                // The assert checks it lies under CACHE_ROOT, but only in debug builds.
                System.Diagnostics.Debug.Assert((metaFolderInfo.FullName.IndexOf(CACHE_ROOT) > 0));
                metaFolderInfo.Delete(true);
            }
        }

        /// <summary>
        /// Items already marked deleted are skipped. This matters because a subfolder's ".ldmeta"
        /// file is met again in its parent's file loop after the subfolder was handled. The backup
        /// root containing the item absorbs the change through UpdateWith.
        /// </summary>
        private void DeleteBackupItem(GardaliaFileData backupItem)
        {
            // if it is already marked for deletion
            if (backupItem != null && !backupItem.Deleted)
            {
                backupItem.Deleted = true;
                SaveFileData(backupItem);
                LogChange(backupItem, ChangeType.Delete);

                GardaliaFileData backupRoot = GetBackupRootFromPath(backupItem.FullDataPath);

                if (backupRoot != null)
                {
                    backupRoot.UpdateWith(backupItem);
                    Console.WriteLine(backupRoot.FullDataPath + " (id: " + backupRoot.Id + " deleted (" + backupRoot.Deleted + ")");
                }
                else
                {
                    Console.WriteLine(backupItem.FullDataPath + " (id: " + backupItem.Id + " deleted (" + backupItem.Deleted + " (but not root))");
                }
            }
        }

        /// <summary>
        /// Writes a backup root at once, bypassing the cache. A metadata folder and ".ldmeta" file
        /// are named by the new id, plus a map entry. FileName holds the full source path and
        /// ParentId is ClientIdent, so PopulatePaths later uses FileName as the data path.
        /// </summary>
        protected override GardaliaFileData CreateNewBackupRootMetadata(string path, bool hidden)
        {
            GardaliaFileData backupmeta = GardaliaFileData.CreateNewFileDataForPath(path);

            string backupRootPath = GetBackupRootPath(backupmeta.Id);
            string backupMapPath = GetPathToMapFileFromId(backupmeta.Id);

            if (!Directory.Exists(backupRootPath))
                Directory.CreateDirectory(backupRootPath);

            backupmeta.Backup = true;
            backupmeta.FileName = path;
            backupmeta.Type = FileType.Folder;
            backupmeta.ParentId = _usersession.Config.ClientIdent;
            backupmeta.Hidden = hidden;

            using (FileStream fs = new FileStream(backupRootPath + ".ldmeta", FileMode.Create,
                                              FileAccess.ReadWrite))
            {
                backupmeta.WriteMetaData(fs);
            }
            using (FileStream fs =
                new FileStream(backupMapPath, FileMode.Create, FileAccess.ReadWrite))
            {
                backupmeta.WriteMapEntry(fs);
            }
            PopulatePaths(backupmeta);

            LogChange(backupmeta, ChangeType.Create);
            return backupmeta;
        }

        /// <summary>
        /// Moves an item below another backup root. Missing folders on the way are created with
        /// CreatePathToObject inside the new root's metadata tree, and the last one becomes the
        /// item's parent.
        /// </summary>
        protected override GardaliaFileData MoveBackupMetaData(GardaliaFileData oldRoot, GardaliaFileData newRoot, string relativePath)
        {
            string rootMetaPath = RemoveMetaExtension(newRoot.FullMetaPath);
            string newMetaPath = Path.Combine(rootMetaPath, relativePath);
            string parentid = CreatePathToObject(Path.GetDirectoryName(newMetaPath));
            return MoveBackupMetaData(oldRoot, parentid, newMetaPath);
        }

        /// <summary>
        /// Makes the item a backup root of its own, with its metadata directly under the backup
        /// folder and named by its id.
        /// </summary>
        protected override GardaliaFileData MoveBackupMetaData(GardaliaFileData sourceData, string newParentId)
        {
            string newMetaPath = GetBackupRootPath(sourceData.Id);
            return MoveBackupMetaData(sourceData, newParentId, newMetaPath);
        }

        /// <summary>
        /// The new metadata is written before anything is moved, so the changes survive if a later
        /// step fails. A folder's metadata folder then moves along with it, a Move change is
        /// logged, and the old ".ldmeta" file is deleted last.
        /// </summary>
        private GardaliaFileData MoveBackupMetaData(GardaliaFileData sourceData, string newParentId, string newMetaPath)
        {
            string oldParentId = sourceData.ParentId;
            string oldMetaPath = RemoveMetaExtension(sourceData.FullMetaPath);

            sourceData.ParentId = newParentId;
            string oldPhysicalname = sourceData.FileName;
            // A backup root keeps its full data path as FileName, because PopulatePaths uses
            // FileName as its data path. Other items keep only the last path segment.
            if (IsBackupRoot(sourceData))
            {
                sourceData.FileName = sourceData.FullDataPath;
            }
            else
            {
                sourceData.FileName = Path.GetFileName(sourceData.FileName);
            }
            sourceData.Path = GetRelativePath(newMetaPath);
            PopulatePaths(sourceData);
            //Do this now otherwise we loose changes to our file data
            SaveFileDataReal(sourceData, true, sourceData.FullMetaPath, sourceData.FullMapPath);

            //If it's a folder, we have to move the metadata folder as well
            if (sourceData.Type == FileType.Folder)
            {
                Directory.Move(oldMetaPath, RemoveMetaExtension(sourceData.FullMetaPath));
            }
            LogChange(sourceData, ChangeType.Move, oldPhysicalname, oldParentId);
            File.Delete(oldMetaPath + ".ldmeta");
            return sourceData;
        }

        private string GetBackupRootPath(string id)
        {
            return Path.Combine(_backupPath, id);
        }

        /// <summary>
        /// Walks ParentId links from id to a root, using the cache or, failing that, the map file,
        /// and collects name and separator pairs from the leaf upwards. Reversing them gives the
        /// path. For example, "b.txt" under "a" under RootId gives ["b.txt","\","a","\"], which
        /// becomes "\a\b.txt.ldmeta".
        /// </summary>
        public string GetPathToMetadataFromId(string id)
        {
            if ((id == RootId) ||
                (id == BRIEFCASE_ROOT_ID) ||
                // This is the backup root
                (id == _usersession.Config.ClientIdent) ||
                (id == USER_FOLDER_ROOT_ID) ||
                (id == TEAM_FOLDER_ROOT_ID)
                )
                return FileSystemConstants.ROOTCHAR;

            var igits = new ArrayList();

            string moveId = id;
            string lasigitid = id;
            string filename = "";

            while ((moveId != RootId) && (moveId != BRIEFCASE_ROOT_ID) &&
                   (moveId != _usersession.Config.ClientIdent) && (moveId != TEAM_FOLDER_ROOT_ID)
                   && (moveId != USER_FOLDER_ROOT_ID))
            {
                CacheEntry ce = null;
                lock (_cache)
                {
                    if (_cache.ContainsKey(moveId)) ce = _cache[moveId];
                }

                if (ce != null)
                {
                    ce.lastaccess = DateTime.Now;
                    filename = ce.data.FileName;
                    lasigitid = moveId;
                    // The cached parent link is remapped before the walk continues, so it
                    // follows the new id after UpdateFileId.
                    if (_updatedids.ContainsKey(ce.data.ParentId))
                    {
                        ce.data.ParentId = _updatedids[ce.data.ParentId];
                    }
                    moveId = ce.data.ParentId;
                    igits.Add(filename);
                    igits.Add(FileSystemConstants.ROOTCHAR);
                }
                else
                {
                    EnterLockedSection();
                    try
                    {
                        // The map file is read only as far as the parent id and name strings, at a
                        // fixed position for the current version or at the converter's offset for
                        // older ones.
                        string fname = GetPathToMapFileFromId(moveId);
                        if (!File.Exists(fname))
                            throw new MetadataException("Cannot find map entry for " + fname + ", last entry was " + string.Concat((string[])igits.ToArray(typeof(string))));

                        using (FileStream fs = new FileStream(fname, FileMode.Open, FileAccess.Read, FileShare.Read))
                        {
                            using (BinaryReader r = new BinaryReader(fs, System.Text.Encoding.Unicode))
                            {
                                short version = 0;
                                try
                                {
                                    version = r.ReadInt16();
                                }
                                catch
                                {
                                }
                                if (version != CURRENT_VERSION)
                                {
                                    fs.Seek(MetadataConverter.OffsetMapParentID(version), SeekOrigin.Begin);
                                }
                                else
                                {
                                    fs.Seek(49, SeekOrigin.Begin);
                                }
                                lasigitid = moveId;
                                moveId = r.ReadString();
                                if (_updatedids.ContainsKey(moveId)) moveId = _updatedids[moveId];
                                // Trailing NUL characters are trimmed from the stored name before
                                // it becomes part of the path.
                                filename = r.ReadString().TrimEnd(new char[] { (char)0 });
                                fs.Close();
                            }
                        }
                    }
                    finally
                    {
                        LeaveLockedSection();
                    }

                    // An empty parent id ends the walk at the root character.
                    if (moveId == string.Empty) return FileSystemConstants.ROOTCHAR;
                    // Loading the parent caches it, so the next step of the walk is normally a
                    // cache hit.
                    LoadFileData(moveId);
                    igits.Add(filename);
                    igits.Add(FileSystemConstants.ROOTCHAR);
                }


            }
            if (moveId == TEAM_FOLDER_ROOT_ID)
            {
                igits.Add(_teamfolders);
                igits.Add(FileSystemConstants.ROOTCHAR);
            }

            // For a backup item the last pair added belongs to the backup root, whose name is a
            // full source path. That pair is replaced by the root's id and the backup folder. For
            // example, "c.txt" under root R turns into "<backup>\R\c.txt.ldmeta".
            if (moveId == _usersession.Config.ClientIdent)
            {
                //We were looking for the backup root
                igits.RemoveAt(igits.Count - 1); //Remove "ClientID"
                igits.RemoveAt(igits.Count - 1); //Remove ROOTCHAR
                igits.Add(lasigitid);
                igits.Add(FileSystemConstants.ROOTCHAR);
                igits.Add(_backupPath);
            }
            //We need to reverse this because the igits are in leaf to root find order
            igits.Reverse();

            string returning = string.Concat((string[])igits.ToArray(typeof(string)));
            returning += ".ldmeta";
            Mac.Logging.LogDetail("GetPathToMetadataFromId->returning: " + returning);
            return returning;
        }

        /// <summary>
        /// Every map folder entry is tried as an id, and only File-type items are returned. Entries
        /// failing with MetadataException or IOException are skipped. Other exceptions still
        /// propagate.
        /// </summary>
        public override List<string> GetIDList()
        {
            string mapPath = Path.Combine(BasePath, "$LDMAP$");
            List<string> retlist = new List<string>();
            foreach (DirectoryEntry de in _usersession.FilesystemTools.GetDirectoryIterator(mapPath, "*.*"))
            {
                try
                {
                    GardaliaFileData lfd = LoadFileData(de.Name);
                    if (lfd.Type == FileType.File)
                        retlist.Add(de.Name);
                }
                catch (MetadataException)
                {
                    //Just return avaliable IDs
                }
                catch (IOException)
                {
                    //Just return avaliable IDs
                }
            }
            return retlist;
        }

        public override void CreateDataItem(string id, string path, FileType type)
        {
            string pathtoitem = GetAbsolutePath(path);
            if (type == FileType.File)
            {
                // OpenOrCreate leaves an existing file's content as it is and only ensures the
                // file exists.
                using (FileStream fs = new FileStream(pathtoitem, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None)) { fs.Close(); }
            }
            else
            {
                Directory.CreateDirectory(pathtoitem);
            }
        }

        /// <summary>
        /// A relative path, with leading separators trimmed, goes under the backup folder if it is
        /// a backup path and under BasePath otherwise. A rooted path inside BasePath is returned as
        /// is. Path.Combine returns a rooted second argument unchanged, so "C:\x" stays put while
        /// "\Docs\a.txt" becomes "&lt;BasePath&gt;\Docs\a.txt".
        /// </summary>
        private string GetAbsolutePath(string path)
        {
            if (!Path.IsPathRooted(path))
            {
                path = path.TrimStart(Path.DirectorySeparatorChar);
                if (IsPathBackup(path))
                {
                    return Path.Combine(_backupPath, path);
                }
                else
                {
                    return Path.Combine(BasePath, path);
                }
            }
            else if (!PathUtils.IsWithinPath(path, _basePath))
            {
                if (IsPathBackup(path))
                {
                    return Path.Combine(_backupPath, path);
                }
                else
                {
                    var relative = path.TrimStart(Path.DirectorySeparatorChar);
                    return Path.Combine(_basePath, relative);
                }
            }
            else
            {
                return path;
            }
        }

        /// <summary>
        /// Backup data paths are first mapped into the backup metadata tree. A result outside
        /// BasePath gives an empty string, which callers treat as "no metadata". ".ldmeta" is added
        /// only once, so "\Docs\a.txt" and "&lt;BasePath&gt;\Docs\a.txt.ldmeta" both end as the
        /// latter.
        /// </summary>
        public string GetMetaPathFromRealPath(string realPath)
        {
            string oPath = null;
            oPath = GetAbsolutePath(realPath);
            if (IsPathBackup(oPath))
            {
                oPath = ConvertFullBackupPathToMetadataPath(oPath);
            }
            if (!PathUtils.StartsWith(oPath, BasePath))
            {
                return string.Empty;
            }
            if (!oPath.EndsWith(".ldmeta")) oPath += ".ldmeta";

            return oPath;
        }

        /// <summary>
        /// Backup paths are already the user's own paths. Drive items are shown under the mounted
        /// drive letter instead of BasePath.
        /// </summary>
        public override string GetUserPath(string path)
        {
            if (IsPathBackup(path))
            {
                return path;
            }
            else
            {
                string relpath = GetRelativePathFromFullPath(path);
                relpath = relpath.TrimStart(Path.DirectorySeparatorChar);
                return Path.Combine(_usersession.FileSystem.DriveLetter, relpath);
            }
        }

        /// <summary>
        /// Fills the three absolute paths from ParentId, Path, FileName and Id. A backup root puts
        /// its metadata directly in the backup folder and uses FileName as its data path. A deleted
        /// item keeps only its map path.
        /// </summary>
        public override void PopulatePaths(GardaliaFileData fileData)
        {
            //We gave our backup metadata a custom path
            if (fileData.ParentId == _usersession.Config.ClientIdent)
            {
                fileData.FullMetaPath = string.Format("{0}{1}", Path.Combine(_backupPath, fileData.Id), ".ldmeta");
                fileData.FullDataPath = fileData.FileName;
                fileData.FullMapPath = GetPathToMapFileFromId(fileData.Id);
            }
            else if (!fileData.Deleted)
            {
                fileData.FullMetaPath = GetMetaPathFromRealPath(fileData.Path);
                //Children of backup roots combine the parent and the child filename to get the path
                //others use relative paths as base to get data path
                if (fileData.Backup)
                {
                    // A backed-up item's data path is its parent's data path plus FileName, so
                    // this loads each ancestor in turn up to the backup root.
                    GardaliaFileData parent = LoadFileData(fileData.ParentId);
                    if (parent != null)
                    {
                        fileData.FullDataPath = Path.Combine(parent.FullDataPath, fileData.FileName);
                    }
                    else
                    {
                        fileData.FullDataPath = null;
                    }
                }
                else fileData.FullDataPath = GetAbsolutePath(fileData.Path);
                fileData.FullMapPath = GetPathToMapFileFromId(fileData.Id);
            }
            else
            {
                fileData.FullMetaPath = "";
                fileData.FullDataPath = "";
                fileData.FullMapPath = GetPathToMapFileFromId(fileData.Id);
            }
        }

        /// <summary>
        /// Already relative paths, including those starting with the root character, are returned
        /// untouched. Paths under BasePath lose that prefix, backup paths stay whole, and anything
        /// else yields null.
        /// </summary>
        private string GetRelativePathFromFullPath(string path)
        {
            if (path.StartsWith(FileSystemConstants.ROOTCHAR) || !Path.IsPathRooted(path)) return path;
            if (PathUtils.IsWithinPath(path, BasePath))
            {
                return path.Remove(0, BasePath.Length);
            }
            if (IsPathBackup(path))
            {
                return path;
            }

            return null;
        }

        /// <summary>
        /// Replaces the backup root's source prefix with "&lt;backup&gt;\&lt;root id&gt;". For
        /// example, "D:\Work\Docs\a.txt" under a root at "D:\Work" with id R becomes
        /// "&lt;backup&gt;\R\Docs\a.txt". Paths outside any root, or roots without metadata, throw
        /// MetadataException.
        /// </summary>
        private string ConvertFullBackupPathToMetadataPath(string path)
        {
            BackupRoot b = _backupSet.FindBackupRootForPath(path);
            if (b == null)
            {
                throw new MetadataException(path + " is not a backed-up path");
            }
            if (b.MetaData == null)
            {
                //Can happen if the backup is deleted.
                throw new MetadataException("Metadata not available for backup path: " + path);
            }
            return string.Format("{0}{1}", Path.Combine(_backupPath, b.MetaData.Id), path.Remove(0, b.Path.Length));
        }

        //Takes an absolute file path (full path) and returns the file data from it, without having to know the ID
        private GardaliaFileData GetFileDataByAbsolutePath(string path)
        {
            // Reads only the version and the id from the metadata file, under the locked section.
            // It then calls LoadFileData with the metadata path it actually found, so a cached
            // entry refreshes its Path from the real location.
            string fullpath = string.Empty;
            string id = null;
            EnterLockedSection();
            try
            {
                fullpath = GetMetaPathFromRealPath(path);
                if (!File.Exists(fullpath)) return null; //No Metadata!

                using (FileStream fs = new FileStream(fullpath, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    using (BinaryReader r = new BinaryReader(fs, System.Text.Encoding.Unicode))
                    {
                        short version = 0;
                        try
                        {
                            version = r.ReadInt16();
                        }
                        catch
                        {
                        }
                        if (version != CURRENT_VERSION)
                        {
                            fs.Seek(MetadataConverter.OffsetMetaID(version), SeekOrigin.Begin);
                        }
                        else
                            fs.Seek(68, SeekOrigin.Begin);
                        id = r.ReadString(); //Seek to the position where the Id is stored in this version
                    }
                    fs.Close();
                }
            }
            finally
            {
                LeaveLockedSection();
            }

            if ((id == null) || (fullpath == string.Empty)) return null;
            return LoadFileData(id, fullpath);
        }

        /// <summary>
        /// Copies the keys under a short lock and handles each entry separately, so disk writes
        /// never happen while _cache is locked. Dirty entries are written, and entries idle longer
        /// than CACHE_TIMEOUT are removed. Missing or already-removed keys are skipped.
        /// </summary>
        protected override void FlushCache()
        {
            string[] delitems = null;
            try
            {
                lock (_cache)
                {
                    delitems = new string[_cache.Keys.Count + MAX_TRIES];
                    _cache.Keys.CopyTo(delitems, 0);
                }
            }
            catch
            {
            }
            for (int i = delitems.Length - 1; i >= 0; i--)
            {
                CacheEntry ce;
                try
                {
                    lock (_cache)
                    {
                        if (delitems[i] == null || (!_cache.ContainsKey(delitems[i]))) continue;
                        ce = _cache[delitems[i]];
                    }
                }
                catch
                {
                    continue;
                }

                //we don't store these can't cache these, but these get cached (causing exception on application termination, so why bother)
                if ((ce.data.Id == BRIEFCASE_ROOT_ID) ||
                    (ce.data.Id == TEAM_FOLDER_ROOT_ID) ||
                    (ce.data.Id == _usersession.Config.ClientIdent) ||
                    (ce.data.Id == RootId) ||
                    (ce.data.Id == USER_FOLDER_ROOT_ID))
                    continue;

                if (ce.data.Dirty)
                    SaveFileDataReal(ce.data);

                if (DateTime.Now.Subtract(ce.lastaccess).TotalSeconds > CACHE_TIMEOUT)
                {
                    try
                    {
                        lock (_cache)
                        {
                            _cache.Remove(delitems[i]);
                        }
                    }
                    catch
                    {
                    }
                }
                delitems[i] = null;
            }
        }

        /// <summary>
        /// Resumable scan of map files in 256 buckets, chosen by the first two hex digits of the
        /// name and starting at the saved index. For each entry, it reads the deleted and
        /// downloading flags and the presence of change records without a full load. Matching items
        /// are queued when their feature is enabled. The index is saved after each bucket and reset
        /// to 0 after a full pass.
        /// </summary>
        protected override void ScanForDirtyFiles()
        {
            string mapPath = Path.Combine(BasePath, "$LDMAP$");

            int found = 0;
            DateTime start = DateTime.Now;
            bool deleted;
            bool downloading;
            bool haschanges;

            int idx = _usersession.Config.DirtyFileScanLastIndex;

            try
            {
                string str = String.Format("Starting {0} Rebuild change stack scan",
                    IsHostIdle ? "(idle)" : String.Empty);
                _usersession.LogEvent(this, str);

                do
                {
                    // For example, index 0x3A scans entries matching "3A*.*". The two named data
                    // files are skipped because they aren't map entries.
                    foreach (DirectoryEntry de in _usersession.FilesystemTools.GetDirectoryIterator(mapPath, idx.ToString("X2") + "*.*"))
                    {
                        if ((de.Name == "PeerList.dat") || (de.Name == "PENDING.DMP"))
                            continue;
                        if (_abortrebuild)
                        {
                            break;
                        }
                        deleted = false;
                        downloading = false;
                        haschanges = false;
                        try
                        {
                            using (FileStream fs = OpenFile(Path.Combine(mapPath, de.Name), false, false))
                            {
                                using (BinaryReader reader = new BinaryReader(fs, System.Text.Encoding.Unicode))
                                {
                                    short version = 0;
                                    try
                                    {
                                        version = reader.ReadInt16();
                                    }
                                    catch
                                    {
                                    }
                                    fs.Seek(version == CURRENT_VERSION ? 3 : MetadataConverter.OffsetMapDeleted(version), SeekOrigin.Begin);
                                    deleted = reader.ReadBoolean();
                                    if (!deleted)
                                    {
                                        fs.Seek(version == CURRENT_VERSION ? 15 : MetadataConverter.OffsetMapDownloading(version), SeekOrigin.Begin);
                                        downloading = reader.ReadBoolean();
                                        if (!downloading)
                                        {
                                            // Skips the two strings that follow the fixed offset.
                                            // Any bytes left after them mean at least one change
                                            // record, and reading its type successfully counts as
                                            // pending changes.
                                            fs.Seek(version == CURRENT_VERSION ? 114 : MetadataConverter.OffsetMapFilename(version), SeekOrigin.Begin);
                                            reader.ReadString();
                                            reader.ReadString();
                                            if (fs.Position < fs.Length)
                                            {
                                                try
                                                {
                                                    ChangeType ct = (ChangeType)reader.ReadInt16();
                                                    haschanges = true;
                                                }
                                                catch
                                                {
                                                    //We don't care
                                                }
                                            }
                                        }
                                    }
                                    reader.Close();
                                }
                            }
                        }
                        catch (IOException)
                        {
                            //file in use (but we saw it in the directory iterator)
                            continue;
                        }

                        if (deleted || downloading || haschanges)
                        {
                            //add to stack
                            GardaliaFileData lfd = null;
                            try
                            {
                                lfd = LoadFileData(de.Name);
                            }
                            catch (MetadataException)
                            {
                                //no metadata for this entry
                            }
                            if (lfd != null)
                                if ((lfd.Backup && _usersession.Config.EnableBackup) || (!lfd.Backup && _usersession.Config.HasLDrive))
                                {
                                    QueuePendingItem(lfd);
                                    found++;
                                    // When the host is busy, the scan pauses after every queued
                                    // item and after every entry to keep its load low.
                                    if (!IsHostIdle) Thread.Sleep(RETRY_TIMEOUT);
                                }
                        }

                        if (!IsHostIdle) Thread.Sleep(MAX_TRIES);
                    }

                    // Saved before the abort check, so an aborted run restarts at the same bucket
                    // next time.
                    _usersession.Config.DirtyFileScanLastIndex = idx;
                    if (_abortrebuild)
                    {
                        break;
                    }
                } while (++idx <= 0xFF);

                if (idx >= 0xFF)
                {
                    _usersession.Config.DirtyFileScanLastIndex = 0;

                }

            }
            finally
            {
                DateTime end = DateTime.Now;
                string logmsg = string.Format("Rebuild change stack {3} found {0} items in {1} seconds.{2}", found, (end - start).TotalSeconds, !_abortrebuild ? string.Empty : " (aborted early)", IsHostIdle ? "(idle)" : string.Empty);
                _usersession.LogEvent(this, logmsg);
                _abortrebuild = false;
            }

        }

        /// <summary>
        /// This store has no per-path root ids. The permission and access overrides below answer
        /// the same way for every path: no team folder permissions, never read-only or retained,
        /// and access always granted.
        /// </summary>
        internal override string GetRootIdFromPath(string path)
        {
            return string.Empty;
        }

        //Don't use root id as there's no way to work it out
        public override TeamFolderPermissions GetPermissionForRootId(string rootid)
        {
            return TeamFolderPermissions.None;
        }

        public override bool IsPathReadonly(string path)
        {
            return false;
        }

        public override bool IsPathReadonly(string path, bool returnForRoot)
        {
            return false;
        }

        public override bool IsPathRetainedTeamFolder(string path)
        {
            return false;
        }

        public override bool HasAcessToFolder(string path)
        {
            return true;
        }
        
        /// <summary>
        /// Team folder mappings and settings are not kept by this handler. The setters do nothing
        /// and the setting lookup returns null.
        /// </summary>
        public override void SetTeamFolderPermissions(List<Objects.TeamFolderMapping> mappings, bool fromPresync)
        {
        }

        public override string RetrieveSettingValue(string setting)
        {
            return null;
        }

        public override void UpdateSetting(string setting, string value)
        {
        }

        /// <summary>
        /// Backups are checked against the client's backup root id. Drive items use the briefcase
        /// handler.
        /// </summary>
        public override Interfaces.IIntegrityCheckHandler GetIntegrityHandler(bool isBackup)
        {
            if (isBackup)
                return new Metadata.FileBackupIntegrityHandler(_usersession, this, _usersession.Config.ClientIdent);
            else
                return new Metadata.FileBriefcaseIntegrityHandler(_usersession, this);

        }

        public override string LogName
        {
            get { return LOGNAME; }
        }

        /// <summary>
        /// Cache slot. data is the shared object that callers change in place, and lastaccess is
        /// refreshed on each cache hit and drives eviction in FlushCache.
        /// </summary>
        private class CacheEntry
        {
            public GardaliaFileData data;
            public DateTime lastaccess;
        }
    }
}
