/*
 * Keeps per-file metadata records in a cache folder, tracks the backup roots and their exclusions,
 * and turns local file changes into entries on the session's synchronisation stack. The
 * constructor resolves the storage path, creates the log folder, and loads the exclusion and
 * partial-upload rules from the $LDMAP$ folder. It also wires a content cool-off provider whose
 * callbacks return to this class. Start and Stop run a cache thread that calls the subclass
 * FlushCache about once a minute, plus an optional crypto queue. LogChange, QueuePendingItem and
 * RebuildChangeStack decide which change types reach the SynchronisationHandler, while subclasses
 * provide the actual storage through the abstract members.
 */
#region

using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml;
using Gardalia.Common;
using Gardalia.Crypto;
using Gardalia.Exceptions;
using Gardalia.Factory.Metadata;
using Gardalia.Interfaces;
using Gardalia.Localisation;
using Gardalia.Mac;
using Gardalia.Objects;
using Gardalia.Objects.Threading;
using File = System.IO.File;

#endregion

namespace Gardalia.Factory {
    public abstract class MetadataBase : IMetaDataHandler, ILogName, IRunnable
    {
        #region Constants and Fields

        /// <summary>
        /// Set once in the static constructor to the platform separator as a string.
        /// BackupExclusionCheck appends it to folder paths before matching them against server
        /// exclusions.
        /// </summary>
        private static readonly string DirectorySeparator;

        /// <summary>
        /// Exposed unchanged through the ExclusionExtension property.
        /// </summary>
        public const string EXCLUSION_EXTENSION = ".ldexcl";

        /// <summary>
        /// Longest time in milliseconds (one minute) that CacheThreadProc waits between FlushCache
        /// calls. Stop sets the signal so the wait ends early.
        /// </summary>
        private const int CACHE_TIMER_INTERVAL = 60000;

        /// <summary>
        /// Root folder of the storage area, to allow multiple clients to co-habit
        /// </summary>
        public const string CACHE_ROOT = ".LD";

        #region Protected Fields

        /// <summary>
        /// Live set of backup roots. ClearBackupRoots replaces the whole object, and
        /// CreateBackupSetProxy hands out a clone, so edits made through a proxy reach this set
        /// only through CommitBackupSet.
        /// </summary>
        protected BackupSet _backupSet = new BackupSet();

        /// <summary>
        /// Base storage path. NO trailing slash.
        /// </summary>
        protected readonly string _basePath;

        protected bool _firstRebuildChangeStackFlag = true;

        /// <summary>
        /// The last time the notification window was displayed
        /// </summary>
        protected DateTime _lastnotified = DateTime.MinValue;

        /// <summary>
        /// Every collaborator is reached through this session: config, coordinator, synchronisation
        /// handler, download handler, file-system tools and logging.
        /// </summary>
        protected IUserSession _usersession;

        /// <summary>
        /// Volatile because AbortRebuildThread sets it from another thread, while the
        /// RebuildChangeStack id loop and LoadDirtyIds poll it.
        /// </summary>
        protected volatile bool _abortrebuild;

        /// <summary>
        /// Replaced on each RebuildChangeStack call. AbortRebuildThread interrupts its path lock so
        /// a rebuild that is waiting in Yield can notice the abort.
        /// </summary>
        protected ScanContext _rebuildContext;

        #endregion

        #region Private Fields

        /// <summary>
        /// Serialises appends to PENDING.DMP made by DumpDirtyIds.
        /// </summary>
        private object _dirtyidlock = new object();

        /// <summary>
        /// Monitor behind EnterLockedSection and LeaveLockedSection. LogChange holds it while a
        /// deleted item's metadata is removed and the record is marked deleted.
        /// </summary>
        private readonly object _syncLock;

        /// <summary>
        /// Server exclusion rules. Readers and SetBackupExclusions lock on the list itself, and its
        /// contents are replaced in place rather than assigning a new list.
        /// </summary>
        private List<BackupExclusion> _exclusionList;

        /// <summary>
        /// Receives backup content changes in LogChange. Its OnLogChange callback, set in the
        /// constructor, feeds LogContentsChange.
        /// </summary>
        private readonly ContentCoolOff _cooloffprovider;

        /// <summary>
        /// Partial-upload rules, rebuilt by SetPartialConfig under a lock on the list.
        /// ShouldAttemptPartialUpload takes the first rule that matches, in the order the rules
        /// appear in the config file.
        /// </summary>
        private List<PartialUploadRule> _partialList = new List<PartialUploadRule>();

        /// <summary>
        /// Created in Start. Stop sets it so the cache thread wakes at once instead of sleeping out
        /// the interval.
        /// </summary>
        private WaitObject _cachesignal;

        private Thread _cachethread;

        /// <summary>
        /// Stack trace of the thread that last acquired _syncLock. It is put into the exception
        /// text when EnterLockedSection gives up.
        /// </summary>
        private string _LockedBy;

        /// <summary>
        /// Localised team-folders name, read once at construction.
        /// </summary>
        protected string _teamfolders;

        #endregion

        #endregion

        #region Constructors and Destructors

        protected MetadataBase(IUserSession session) {
            this._usersession = session;
            this._teamfolders = LocalisationManager.GetTeamFoldersName();
            // With no cache name the records live directly in CacheFolder; otherwise they live in
            // CacheFolder/.LD/CacheName. For example, CacheFolder "D:\cache" with CacheName "work"
            // gives "D:\cache\.LD\work". Several clients can then share one cache folder.
            this._basePath = _usersession.Config.CacheName == string.Empty
                                 ? _usersession.Config.CacheFolder
                                 : Path.Combine(
                                     _usersession.Config.CacheFolder,
                                     Path.Combine(MetadataBase.CACHE_ROOT, _usersession.Config.CacheName));
            // DirectoryInfo.Create also creates any missing parent folders, including the .LD
            // level.
            if (!Directory.Exists(this._basePath)) {
                var dir = new DirectoryInfo(_basePath);
                dir.Create();
            }
            this.RootId = "00000000000000000000000000000000";
            // The $LOGS$ folder sits under the base path and is marked hidden and system further
            // down.
            var logPath = Path.Combine(this.BasePath, "$LOGS$");
            if (!Directory.Exists(logPath)) {
                Directory.CreateDirectory(logPath);
            }
            this._syncLock = new object();
            // Both rule lists must exist before LoadServerConfig runs, because that call fills
            // _partialList and locks and fills _exclusionList.
            this._exclusionList = new List<BackupExclusion>();
            this._partialList = new List<PartialUploadRule>();
            this.LoadServerConfig();
            // Constructed after the config load and before the event wiring. The numeric arguments
            // are passed through unchanged.
            this._cooloffprovider = new ContentCoolOff(3, 20, 90);
            this._cooloffprovider.OnLogEvent += new Action<string>((msg) => this._usersession.LogEvent(this._cooloffprovider, msg));
            // When the cool-off provider reports an id, the record is reloaded. Missing or deleted
            // items are dropped; all others are logged as a hash-only change through
            // LogContentsChange.
            this._cooloffprovider.OnLogChange += new LogChangeDelegate((id) => {
                var fd = this.LoadFileData(id);
                if (fd == null || fd.Deleted) return;
                this.LogContentsChange(fd);
            });
            this._usersession.FilesystemTools.SetHiddenAndSystem(logPath, true);
            // The .LD folder under CacheFolder is hidden even when no cache name is set, in which
            // case the base path does not use it.
            this._usersession.FilesystemTools.SetHiddenAndSystem(Path.Combine(this._usersession.Config.CacheFolder, CACHE_ROOT), true);
            // The crypto queue exists only when the config has an L drive. Every crypto method
            // below first checks for null, so without one they do nothing.
            if (this._usersession.Config.HasLDrive) this._cryptoqueue = new CryptoQueue(this._usersession, this._basePath);
        }

        #endregion

        #region Properties

        public abstract string LogName { get; }

        /// <summary>
        /// Set by Start and Stop. CacheThreadProc keeps looping while it is true.
        /// </summary>
        public bool Running { get; protected set; }

        public event Action<bool> OnComplete;

        public string ExclusionExtension {
            get { return EXCLUSION_EXTENSION; }
        }

        public string BasePath {
            get { return this._basePath; }
        }

        public abstract List<LocalBackupExclusions> ExcludedExtensions {
            get;
        }

        public bool MapPathCreated { get; set; }

        public string RootId { get; protected set; }

        /// <summary>
        /// True only when the session reports the machine as Idle; any other state counts as busy.
        /// </summary>
        public bool IsHostIdle {
            get { return this._usersession.IdleState == MachineIdleState.Idle; }
        }

        public IBackupSet BackupSet {
            get { return this._backupSet; }
        }

        /// <summary>
        /// Returns a copy taken under the list lock, so callers can enumerate it while
        /// SetBackupExclusions rewrites the list. It returns an empty array only if the list field
        /// is null.
        /// </summary>
        public BackupExclusion[] ServerExclusions {
            get {
                if (this._exclusionList == null) return new BackupExclusion[0];
                lock (this._exclusionList) {
                    var ret = new BackupExclusion[this._exclusionList.Count];
                    this._exclusionList.CopyTo(ret);
                    return ret;
                }
            }
        }

        #endregion

        #region Public Methods and Operators

        /// <summary>
        /// Repeated calls do nothing. Running is set before the cache thread starts, so the
        /// thread's loop condition is already true when it first checks it.
        /// </summary>
        public void Start() {
            if (this.Running) return;
            this.Running = true;
            this._cooloffprovider.Start();
            this._cachesignal = new WaitObject(true, true);
            this._cachethread = new Thread(this.CacheThreadProc);
            this._cachethread.Start();
            if (this._cryptoqueue != null) this._cryptoqueue.Start();
        }

        /// <summary>
        /// Running is cleared first so the cache thread leaves its loop after it wakes. The crypto
        /// queue is told to stop asynchronously before the cache thread is joined, so both wind
        /// down together; WaitForStop then waits for the queue to finish.
        /// </summary>
        public virtual void Stop() {
            if (!this.Running) return;
            this.Running = false;
            if (this._cryptoqueue != null && this._cryptoqueue.Running) this._cryptoqueue.StopAsync();
            this._cooloffprovider.Stop();
            this._cachesignal.Set();
            // Blocks until any FlushCache that is in progress, plus the final one triggered by the
            // signal, has returned.
            this._cachethread.Join();
            if (this._cryptoqueue != null) this._cryptoqueue.WaitForStop();
        }

        /// <summary>
        /// Reads one root node id per line from $LDMAP$/RootNodes.dat. It returns null, not an
        /// empty list, when the file is missing or cannot be read.
        /// </summary>
        public List<string> LoadRootNodes() {
            try {
                var path = Path.Combine(Path.Combine(this.BasePath, "$LDMAP$"), "RootNodes.dat");
                if (!File.Exists(path)) return null;
                return new List<string>(File.ReadAllLines(path));
            }
            catch {
                return null;
            }
        }

        /// <summary>
        /// A null list leaves the file as it is. FileMode.Create truncates an existing file, so the
        /// saved list fully replaces the old one. Any I/O error, including a missing $LDMAP$
        /// folder, is swallowed.
        /// </summary>
        public void SaveRootNodes(List<string> rootNodes) {
            if (rootNodes == null) return;
            try {
                var path = Path.Combine(Path.Combine(this.BasePath, "$LDMAP$"), "RootNodes.dat");
                var fs = File.Open(path, FileMode.Create, FileAccess.ReadWrite, FileShare.None);
                StreamWriter sw = new StreamWriter(fs);
                foreach (var rootid in rootNodes)
                    sw.WriteLine(rootid);
                // Closing the writer flushes it and closes the underlying file stream as well.
                sw.Close();
            }
            catch { }
        }

        /// <summary>
        /// Subclasses that support briefcase roots must override this; the base version throws.
        /// </summary>
        public virtual void SetBriefcaseRootId(string RootId) {
            throw new NotImplementedException("SetBriefcaseRootId");
        }

        public virtual string GetIconPathForDesktopIni(string path) {
            throw new NotImplementedException();
        }

        public virtual void GetBackupSize(out long totalSize, out long remainingSize) {
            throw new NotImplementedException();
        }

        /// <summary>
        /// By default there are no team folders; subclasses may override.
        /// </summary>
        public virtual int GetTeamFolderCount() {
            return 0;
        }

        /// <summary>
        /// Returns JPEG bytes for an image that fits 100 by 100, or null when no image is produced
        /// or anything throws.
        /// </summary>
        public byte[] GetThumbnail(GardaliaFileData fileData) {
            try {
                // Never create thumbnails for Windows thumbs file.
                // This causes a system error.
                if (String.Compare(Path.GetFileName(fileData.FileName), "Thumbs.db", StringComparison.OrdinalIgnoreCase) == 0) return null;

                var image = this.GenerateThumbnail(fileData.FullDataPath, 100, 100);
                if (image == null) return null;
                var ms = new MemoryStream();
                image.Save(ms, ImageFormat.Jpeg);
                return ms.ToArray();
            }
            catch {
                return null;
            }
        }

        /// <summary>
        /// Lazily loads the excluded peer list with double-checked locking; the volatile field
        /// makes the first unlocked check see a completed array. A missing PeerList.dat returns an
        /// empty array without caching it, so later calls check the disk again. Blank lines are
        /// dropped, and callers share the cached array instance.
        /// </summary>
        public string[] GetExcludedPeers() {
            if (this._excludedPeers == null) {
                lock (this._peerSync) {
                    // fetch from disk
                    if (this._excludedPeers == null) {
                        var mapdir = Path.Combine(Path.Combine(this._basePath, "$LDMAP$"), "PeerList.dat");
                        if (!File.Exists(mapdir)) {
                            return new string[0];
                        }
                        var buffer = new List<string>();
                        using (var fs = new FileStream(mapdir, FileMode.Open, FileAccess.Read, FileShare.Read)) {
                            using (var sr = new StreamReader(fs)) {
                                while (!sr.EndOfStream) {
                                    var line = sr.ReadLine();
                                    if (!string.IsNullOrEmpty(line)) buffer.Add(line);
                                }
                            }
                            fs.Close();
                        }
                        this._excludedPeers = buffer.ToArray();
                    }
                }
            }
            return this._excludedPeers;
        }

        /// <summary>
        /// Updates the cached array before writing the file. peers must not be null: the null would
        /// be cached and the loop would then throw. Blank entries are left out of the file but stay
        /// in the cached array until the next load from disk.
        /// </summary>
        public void WriteExcludedPeerList(string[] peers) {
            lock (this._peerSync) {
                this._excludedPeers = peers;
            }
            var mapdir = Path.Combine(Path.Combine(this._basePath, "$LDMAP$"), "PeerList.dat");
            using (var fs = new FileStream(mapdir, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None)) {
                // OpenOrCreate does not truncate, so the length is reset to stop a shorter list
                // leaving old lines at the end of the file.
                fs.SetLength(0);
                using (var sr = new StreamWriter(fs)) {
                    foreach (var s in peers) {
                        if (!string.IsNullOrEmpty(s)) sr.WriteLine(s);
                    }
                }
                fs.Close();
            }
        }

        /// <summary>
        /// Matches only a root registered at exactly this path and returns null otherwise.
        /// GetBackupRootId, by contrast, finds the root that contains a path.
        /// </summary>
        public GardaliaFileData GetBackupRootFromPath(string path) {
            var br = this._backupSet.GetBackupRootAtPath(path);
            return br == null ? null : br.MetaData;
        }

        public IBackupSetProxy CreateBackupSetProxy() {
            return new BackupSetProxy(this._backupSet.Clone(), this._usersession);
        }

        public IBackupRoot AddBackedUpFolder(GardaliaFileData backup) {
            return this._backupSet.AddBackupRoot(backup);
        }

        /// <summary>
        /// The exclusions file is removed for whatever root RemoveBackupRoot returned, which the
        /// subclass receives even when it is null.
        /// </summary>
        public IBackupRoot RemoveBackedUpFolder(string dataPath) {
            var removed = this._backupSet.RemoveBackupRoot(dataPath);
            this.RemoveExclusionsFile(removed);
            return removed;
        }

        /// <summary>
        /// Only the in-memory set is reset; exclusion files and metadata on disk are left alone.
        /// </summary>
        public void ClearBackupRoots() {
            this._backupSet = new BackupSet();
        }

        // reload the backupset
        public void LoadBackupMetadata() {
            // Adds every root returned by ReadBackupRoots to the current set without clearing it,
            // then loads that root's exclusions. A root that throws is logged and skipped, so the
            // others still load.
            foreach (GardaliaFileData f in ReadBackupRoots()) {
                try {
                    var bcroot = this._backupSet.AddBackupRoot(f);
                    if (bcroot != null) this.LoadExclusions(bcroot);
                }
                catch (Exception e) {
                    Console.WriteLine(e.ToString());
                    this._usersession.LogEvent(this, e.ToString());
                }
            }
        }

        public void CommitBackupSet(IBackupSet newBackupSet) {
            // DiffFrom compares the proposed set with the live one, and only the differences are
            // applied.
            ApplyBackupSetChanges(newBackupSet.DiffFrom(this._backupSet), null);
        }

        public void CommitBackupSet(IBackupSet newBackupSet, IFileProgress progressDlg) {
            ApplyBackupSetChanges(newBackupSet.DiffFrom(this._backupSet), progressDlg);
        }

        /// <summary>
        /// Applies changes in a fixed order: moved roots, added roots, removed roots, then roots
        /// changed in place. It then excludes the store's own folder and saves the exclusions of
        /// every root. The backup comms queue is paused for the duration, and this instance is
        /// started if it was stopped. The finally block undoes exactly what this call did.
        /// </summary>
        public void ApplyBackupSetChanges(BackupSetChanges changes, IFileProgress progressDlg) {
            // The returned flag records whether this call paused the queue. Only in that case does
            // the finally block resume it, so an outer pause stays in effect.
            var isPaused = this._usersession.SynchronisationHandler.PauseBackupCommsQueue(true);
            var isrunning = this.Running;
            if (!this.Running) {
                this.Start();
            }

            try {
                // Moved roots
                foreach (MovedRoots moved in changes.Moved.Values) {
                    var oldroot = moved;
                    // Abort anything going on
                    this._usersession.Coordinator.AbortActivityForPath(oldroot.ShallowWatch.Path);
                    this._usersession.AbortBackupAtPath(oldroot.ShallowWatch.Path);
                    // Lock
                    var locker = this._usersession.Coordinator.LockPathForWriting(oldroot.ShallowWatch.Path);
                    try {
                        // Try and reuse existing metadata
                        // find the href(s)
                        var hrefs = new System.Collections.ArrayList();

                        // MovedDeeper: each deep watch gets its existing record re-registered
                        // under the client ident, or a new record if it had none. MovedShallower:
                        // existing deep records are only collected here, to be moved under the new
                        // shallow root below.
                        foreach (BackupRoot dw in oldroot.DeepWatches) {
                            var oldBackupFd = this.GetFileDataForBackupRoot(dw);
                            if (moved.Direction == MovedRoots.MoveDirection.MovedDeeper) {
                                // If we have an existing backup
                                // register it again
                                GardaliaFileData registeredFd;
                                if (oldBackupFd != null) {
                                    registeredFd = this.MoveBackupMetaData(oldBackupFd, this._usersession.Config.ClientIdent);
                                }
                                else {
                                    registeredFd = this.CreateNewBackupRootMetadata(dw.Path, dw.Hidden);
                                }
                                this._backupSet.AddMergedBackupRoot(registeredFd, dw);
                            }
                            else {
                                // remember the hrefs I found - but not any @self ones as they
                                // are the ones we're moving
                                if (oldBackupFd != null) {
                                    hrefs.Add(oldBackupFd);
                                }
                            }
                        }
                        // A new record is created for the shallow root, and each collected deep
                        // record is moved under it with its path relative to that root. For
                        // example, shallow "C:\docs" and deep "C:\docs\work" give the relative
                        // path "work"; the +1 skips the separator. Each deep path must start with
                        // the shallow path plus a separator.
                        if (moved.Direction == MovedRoots.MoveDirection.MovedShallower) {
                            // now add a shallow one
                            var relativePath = "";
                            var newBackupFd = this.CreateNewBackupRootMetadata(moved.ShallowWatch.Path, moved.ShallowWatch.Hidden);
                            this._backupSet.AddMergedBackupRoot(newBackupFd, moved.ShallowWatch as BackupRoot);

                            // now go through the HREFs
                            foreach (GardaliaFileData fd in hrefs) {
                                relativePath = fd.FullDataPath.Substring(moved.ShallowWatch.Path.Length + 1);
                                // move (and rename)
                                this.MoveBackupMetaData(fd, newBackupFd, relativePath);
                                // The deep root is now represented by the shallow one, so it is
                                // removed from the set together with its exclusions file.
                                this.RemoveBackedUpFolder(fd.FullDataPath);
                            }
                        }
                        else {
                            // moved too deep - just nuke it
                            this.DeleteBackupFileOrFolder(moved.ShallowWatch.Path, new ScanContext(locker, progressDlg, this._usersession, 10, 10));
                            this.RemoveBackedUpFolder(moved.ShallowWatch.Path);
                        }
                    }
                    finally {
                        locker.End();
                    }
                }
                // Add new ones
                foreach (var added in changes.Added) {
                    var newroot = added as BackupRoot;
                    var newBackupFd = this.CreateNewBackupRootMetadata(newroot.Path, newroot.Hidden);
                    this._backupSet.AddMergedBackupRoot(newBackupFd, newroot);
                }
                // Remove deleted ones
                foreach (var removed in changes.Removed) {
                    var oldroot = removed as BackupRoot;
                    var changedPath = oldroot.Path;
                    // Abort anything going on
                    this._usersession.Coordinator.AbortActivityForPath(changedPath);
                    this._usersession.AbortBackupAtPath(changedPath);
                    // Lock
                    var locker = this._usersession.Coordinator.LockPathForWriting(changedPath);
                    try {
                        // Delete everything in this folder
                        this.DeleteBackupFileOrFolder(changedPath, new ScanContext(locker, progressDlg, this._usersession, 10, 10));
                        this.RemoveBackedUpFolder(oldroot.Path);
                    }
                    finally {
                        locker.End();
                    }
                }
                // changed in-place
                foreach (var changed in changes.Changed) {
                    var inplace = changed as BackupRoot;
                    var oldroot = this._backupSet.GetBackupRootAtPath(inplace.Path);
                    if (oldroot == null) continue;
                    oldroot.Merge(inplace, true);
                    this._backupSet.FireOnBackupRootUpdated(oldroot);
                }
                // Keeps the metadata store out of any backup root that would otherwise include it.
                if (this._backupSet.IsIncludedForBackup(this.BasePath, false, true)) this._backupSet.ExcludePathForBackup(this.BasePath);
                // Exclusions are saved for every root, not only the ones that changed.
                foreach (BackupRoot br in this._backupSet.BackupRoots) {
                    this.SaveExclusions(br);
                }
            }
            finally {
                if (isPaused) {
                    this._usersession.SynchronisationHandler.PauseBackupCommsQueue(false);
                }
                // If this call started the instance, it stops it again and flushes the backup
                // comms queue that built up meanwhile.
                if (!isrunning) {
                    this.Stop();
                    this._usersession.SynchronisationHandler.FlushBackupCommsQueue();
                }
            }
        }

        public void SetDownloadState(string fileid, bool downloading, bool online, long dataid) {
            GardaliaFileData fd = this.LoadFileData(fileid);
            this.SetDownloadState(fd, downloading, online, dataid);
        }

        /// <summary>
        /// The record is saved before the shell is notified. Going offline to online renames the
        /// item to its ".ld" form, online to offline renames it back, and anything else is reported
        /// as a plain change.
        /// </summary>
        public void SetDownloadState(GardaliaFileData fileData, bool downloading, bool online, long dataid) {
            var wasOnline = fileData.Online;
            fileData.Downloading = downloading;
            fileData.Online = online;
            fileData.DataId = dataid;
            this.SaveFileData(fileData);
            if (online && !wasOnline) this.ShowFileAsOnline(fileData);
            else if (wasOnline && !online) this.ShowFileAsLive(fileData);
            else this.ShowFileAsChanged(fileData);
        }

        /// <summary>
        /// Truncates the data file to zero bytes without touching its metadata. FileShare.ReadWrite
        /// lets this succeed while other handles to the file are open.
        /// </summary>
        public virtual void ClearFile(GardaliaFileData fileData) {
            using (var fs = new FileStream(fileData.FullDataPath, FileMode.Open, FileAccess.Write, FileShare.ReadWrite)) {
                fs.SetLength(0);
                fs.Flush();
                fs.Close();
            }
        }

        /// <summary>
        /// Creates a new entry in the metadat storag repository used in perpetuity
        /// until this file/folder is deleted.
        /// </summary>
        /// <param name="relPath">the relative path</param>
        /// <param name="type">the type of the item</param>
        public GardaliaFileData CreateNewFileMetadata(string relPath, FileType type) {
            // The "N" format gives 32 hexadecimal digits with no hyphens. That value becomes the
            // record id, which stays fixed until the item is deleted.
            var relativepath = relPath;
            var newfiledata = new GardaliaFileData(relativepath, Guid.NewGuid().ToString("N")) {
                                                                                                    Downloading = false,
                                                                                                    Type = type
                                                                                                };

            return this.CreateNewFileMetadata(newfiledata);
        }

        /// <summary>
        /// Convenience wrapper for a file deletion when metadata already exists
        /// </summary>
        /// <param name="id"></param>
        /// <param name="deleteitem"></param>
        public void DeleteFileMetaData(string id, bool deleteitem, bool notify) {
            this.DeleteFileMetaData(this.LoadFileData(id), deleteitem, notify);
        }

        public void DeleteFileMetaData(string id, bool deleteitem) {
            // Same as the three-argument overload, with notification turned on.
            this.DeleteFileMetaData(this.LoadFileData(id), deleteitem, true);
        }

        /// <summary>
        /// Path-based overloads resolve the record first. When none exists they log an error and
        /// return, without throwing.
        /// </summary>
        public void LogChange(string path, ChangeType type, string oldname, string oldparentid) {
            var fd = this.GetFileDataByPath(path);
            if (fd == null) {
                var msg = String.Format("LogChange(Path {0}, ChangeType {1}, OldName {2}, OldParentId {3}) - FileData is null. Skipping.",
                                        path,
                                        type,
                                        oldname,
                                        oldparentid);
                Logging.LogError(msg);
            }
            else {
                this.LogChange(fd, type, oldname, oldparentid);
            }
        }

        public void LogChange(string path, ChangeType type) {
            var fd = this.GetFileDataByPath(path);
            if (fd == null) {
                var msg = String.Format("LogChange(Path {0}, ChangeType {1}) - FileData is null. Skipping.",
                                        path,
                                        type);
                Logging.LogError(msg);
            }
            else {
                this.LogChange(fd, type);
            }
        }

        public void LogChange(GardaliaFileData fileData, ChangeType type) {
            if (fileData == null) {
                var msg = String.Format("LogChange(GardaliaFileData <null>, ChangeType {0}) - FileData is null. Skipping.",
                                        type);
                Logging.LogError(msg);
            }
            else {
                this.LogChange(fileData, type, string.Empty, string.Empty);
            }
        }

        /// <summary>
        /// Core change logger. The team folder root is never logged. Contents changes reset hashes
        /// and state and go through the cool-off provider for backup files. Upload changes clear
        /// earlier contents and duplicate entries. Delete aborts all work on the item, marks it
        /// deleted and queues it. Every logged change ends with an entry on the synchronisation
        /// stack.
        /// </summary>
        public void LogChange(GardaliaFileData fileData, ChangeType type, string oldname, string oldparentid) {
            if (fileData == null) {
                var msg = String.Format("LogChange(GardaliaFileData <null>, ChangeType {0}, OldName {1}, OldParentId {2}) - FileData is null. Skipping.",
                                        type,
                                        oldname == null ? "<null>" : oldname,
                                        oldparentid == null ? "<null>" : oldparentid);
                Logging.LogError(msg);
            }
            else {
                if (fileData.Id == FileSystemConstants.TEAM_FOLDER_ROOTID) return;
                // Debug
                MacDebug.DebugAssert(fileData != null, "fileData must not be null");
                MacDebug.DebugAssert(type != null, "type must not be null");

                if (type == ChangeType.Contents) {
                    // DontTransfer items never get contents changes queued.
                    if (fileData.DontTransfer) return;
                    MacDebug.DebugAssert(this._cooloffprovider != null, "_cooloffprovider must not be null");
                    // For backup items, work goes on here only when RegisterChange returns true;
                    // otherwise the call ends with nothing saved.
                    if (fileData.Backup && !this._cooloffprovider.RegisterChange(fileData)) return;

                    fileData.FullChecksum = 0;
                    fileData.Hash = null;
                    fileData.RemoveAllChangeTypes(ChangeType.Duplicate);
                    fileData.Duplicate = false;
                    fileData.Downloading = false;
                    fileData.Online = false;
                    fileData.Checksum = 0;
                    // Backup sizes are read from disk. FileInfo.Length throws
                    // FileNotFoundException if the file has already gone.
                    if (fileData.Backup) fileData.Size = new FileInfo(fileData.FullDataPath).Length;
                    fileData.LogChange(new Change(type, oldname, oldparentid));
                    this.SaveFileDataReal(fileData);

                    this._usersession.SynchronisationHandler.AddEntryToStack(fileData, type);
                }
                else {
                    // remove any previous hash - the file will no longer match the hash we have locally
                    if (type == ChangeType.Upload) {
                        fileData.Hash = null;

                        // this will stop a second upload task being used
                        fileData.RemoveAllChangeTypes(ChangeType.Contents);
                        fileData.RemoveAllChangeTypes(ChangeType.Duplicate);
                        fileData.Duplicate = false;
                        fileData.Checksum = 0;
                        fileData.FullChecksum = 0;
                    }
                    else if (type == ChangeType.Delete) {
                        // Abort hashing
                        MacDebug.DebugAssert(this._usersession != null, "_usersession must not be null");
                        this._usersession.SynchronisationHandler.AbortHash(fileData.Id, null);

                        // Abort encryption
                        this.AbortCrypto(fileData.Id, null);

                        // Abort writing decrypted file - it needs removing
                        this._usersession.DownloadHandler.ClearTemporaryCryptoFilesForFile(fileData.Id);

                        // Abort transfer
                        this._usersession.SynchronisationHandler.AbortTransfer(fileData.Id, null, true);

                        // EnterLockedSection can throw before the try starts, in which case
                        // LeaveLockedSection is correctly not called.
                        this.EnterLockedSection();
                        try {
                            this.DeleteMetadata(fileData);
                            fileData.Size = 0;
                            fileData.Deleted = true;

                            fileData.LogChange(new Change(ChangeType.Delete));
                            this.SaveFileDataReal(fileData);
                        }
                        finally {
                            this.LeaveLockedSection();
                        }

                        this._usersession.SynchronisationHandler.AddEntryToStack(fileData, type);
                        // Returning here skips the common log-and-save tail, which would record a
                        // second change for the deleted item.
                        return;
                    }


                    // Every type other than Contents and Delete, including Upload after its
                    // cleanup, lands here. The old name and old parent id travel with the change
                    // so a rename or move can be replayed.
                    fileData.LogChange(new Change(type, oldname, oldparentid));
                    this.SaveFileData(fileData);
                    // make sure this file goes onto the upload stack
                    MacDebug.DebugAssert(this._usersession != null, "_usersession must not be null");
                    this._usersession.SynchronisationHandler.AddEntryToStack(fileData, type);
                }
            }
        }

        /// <summary>
        /// Setting the flag stops the id loop and LoadDirtyIds. Interrupting the rebuild context's
        /// lock wakes a rebuild that is waiting in Yield.
        /// </summary>
        public void AbortRebuildThread() {
            this._abortrebuild = true;
            if (this._rebuildContext != null) {
                this._rebuildContext.PathLock.Interrupt();
            }
        }

        // reads all items with a status of pending or dirty in the database and queues them
        public void RebuildChangeStack(bool justRebuild) {
            try {
                // Stage 1, load from the database all items with a sync status of pending and mark the dirty
                var procStartTime = DateTime.Now;
                var procEndTime = DateTime.Now;

                this._abortrebuild = false;
                // The rebuild context holds an empty reader lock, so it throttles through Yield
                // without holding any path.
                var emptylock = this._usersession.Coordinator.CreateEmptyReaderLock();
                this._rebuildContext = new ScanContext(
                    emptylock,
                    this._usersession,
                    this._usersession.Config.IdleRebuildDelay,
                    this._usersession.Config.BusyRebuildDelay);

                if (justRebuild) {
                    var ids = this.LoadDirtyIds();
                    ids.ForEach(
                        (s) => {
                            if (this._abortrebuild) return;
                            GardaliaFileData fd = null;
                            try {
                                // A record can be deleted after its id was dumped; both a
                                // MetadataException and a null result simply skip that id.
                                fd = this.LoadFileData(s);
                            }
                            catch (MetadataException) {
                                // it's okay for the fd not to exist at this point
                            }
                            if (fd != null) this.QueuePendingItem(fd);
                            // Yield runs after every id, whether or not it loaded, using the idle
                            // and busy delays from config to limit the load.
                            this._rebuildContext.Yield();
                        });
                    // The count includes ids that failed to load and ids skipped after an abort.
                    var procCount = ids.Count;
                    procEndTime = DateTime.Now;
                    var stats =
                        String.Format(
                            "Reload stack found {0} items in {1} seconds.",
                            procCount,
                            (procEndTime - procStartTime).TotalSeconds);
                    this._usersession.LogEvent(this, stats);
                    Trace.WriteLineIf(LDTraceSwitches.GlobalSwitch.TraceInfo, stats);
                }

                // Stage 2 scan the filestore for dirty items
                this._firstRebuildChangeStackFlag = true;
                if (!this._firstRebuildChangeStackFlag && !justRebuild) {
                    // this is to throttle the amount of work done on startup - folder scan will have done some of this
                    // already so we don't need to redo it
                    var info = String.Format("Waiting  before starting Rebuild change stack scan");
                    this._usersession.LogEvent(this, info);
                    Console.WriteLine(info);

                    this._rebuildContext.Yield(this._usersession.Config.StartupScanDelay);
                }

                procStartTime = DateTime.Now;
                this.ScanForDirtyFiles();
                procEndTime = DateTime.Now;
                this._usersession.LogEvent(
                    this,
                    string.Format(
                        "ScanForDirtyFiles finished in {0} seconds",
                        (procEndTime - procStartTime).TotalSeconds));
                Trace.WriteLineIf(
                    LDTraceSwitches.GlobalSwitch.TraceInfo,
                    string.Format(
                        "ScanForDirtyFiles finished in {0} seconds",
                        (procEndTime - procStartTime).TotalSeconds));
            }
            catch (Exception ex) {
                this._usersession.LogEvent(this, ex.ToString());
                // Brand ids below 2 get the "how to" wording and others get the "run now" wording.
                // Both open the same integrity-check delegate when clicked.
                if (this._usersession.Config.BrandID < 2)
                    this._usersession.ShowNotification(
                        this._usersession.UIHandler.GetResourceString(
                            "Integrity_How",
                            "We have detected a problem with some of your files and recommend you run an integrity check.\r\nTo find out how please click here."),
                        ToolTipIcon.Error,
                        this._usersession.IntegrityCheckDelegate);
                else
                    this._usersession.ShowNotification(
                        this._usersession.UIHandler.GetResourceString(
                            "Integrity_RunNow",
                            "We have detected a problem with some of your files and recommend you run an integrity check.\r\nTo run an integrity check please click here."),
                        ToolTipIcon.Error,
                        this._usersession.IntegrityCheckDelegate);
                // Records when the user was last notified.
                this._lastnotified = DateTime.Now;
            }
            finally {
                // In a finally block, so the session always learns that the rebuild ended,
                // including after an exception.
                this._usersession.RebuldChangeStackFinished();
            }
        }

        // figures out what changes are required for the file.
        public void UpdateFileId(string oldid, string newid) {
            // The old id must resolve to a record; the abstract overload does the actual
            // re-keying.
            var fd = this.LoadFileData(oldid);
            this.UpdateFileId(fd, newid);
        }

        // makes sure the map has an up to date entry in it - and will create a fd if it doesn't exist, meaning we'll know about deleted files
        public void UpdateMapEntry(string id, string parentid, string name, string path) {
            // merge the data, but then decide what to do in terms of change log info
            GardaliaFileData current = this.LoadFileData(id);
            // A missing record is created, so items never seen before, such as ones already
            // deleted, get an entry. The parent id is updated every time so that moves are
            // reflected. No change-log entry is added.
            if (current == null) {
                current = new GardaliaFileData(path, id) { ParentId = parentid };
            }
            else current.ParentId = parentid; // we need to update the id on a move
            current.FileName = name;
            current.Path = path;
            // PopulatePaths derives the remaining path fields from the updated name and path
            // before the record is saved.
            this.PopulatePaths(current);
            this.SaveFileDataReal(current);
        }

        // Upload has succesfully completed, so update the local metadata accordingly
        public void StoreHash(string id, string hash, uint crc, long filesize, DateTime modifiedDate) {
            // An unknown id throws. A deleted record, or one whose file no longer exists, returns
            // quietly with nothing stored.
            GardaliaFileData fd = this.LoadFileData(id);
            if (fd == null)
                throw new Gardalia.Exceptions.FileNotFoundException();
            var localpath = fd.Path;
            if (fd.Deleted || !(this.PhysicalItemExists(localpath)))
                return;
            // Both kinds keep the hash and CRC; backup records also take the size and modified
            // date the uploader reported.
            if (fd.Backup) {
                fd.Size = filesize;
                fd.ModifiedDate = modifiedDate;
                fd.Hash = hash;
                fd.FullChecksum = crc;
            }
            else {
                fd.Hash = hash;
                fd.FullChecksum = crc;
            }
            this.SaveFileData(fd);
            // While an Upload change is pending, its OldName is opened as a file path. The size
            // and write time are refreshed from that file and saved a second time. FileInfo.Length
            // throws if that file is missing.
            if (fd.ChangeLogContains(ChangeType.Upload)) {
                var c = fd.FindFirstChangeType(ChangeType.Upload);
                var fi = new FileInfo(c.OldName);
                fd.ModifiedDate = fi.LastWriteTime;
                fd.Size = fi.Length;
                this.SaveFileData(fd);
            }
            // The synchronisation handler is told after the record has been saved.
            this._usersession.SynchronisationHandler.HashSet(fd);
        }

        /// <summary>
        /// Reverses ShowFileAsOnline by reporting a move from "name.ld" back to the plain name.
        /// Items the coordinator has in use are left alone. The last flag is true for non-backup
        /// items.
        /// </summary>
        public void ShowFileAsLive(GardaliaFileData fileData) {
            if (!this._usersession.Coordinator.IsIdInUse(fileData.Id)) {
                var userpath = this.GetUserPath(fileData.Path);
                this._usersession.FilesystemTools.NotifyFileMoved(
                    userpath + ".ld",
                    userpath,
                    (fileData.Type == FileType.Folder),
                    !fileData.Backup);
            }
        }

        public void ShowFileAsOnline(GardaliaFileData fileData) {
            if (!this._usersession.Coordinator.IsIdInUse(fileData.Id)) {
                var userpath = this.GetUserPath(fileData.Path);
                this._usersession.FilesystemTools.NotifyFileMoved(
                    userpath,
                    userpath + ".ld",
                    (fileData.Type == FileType.Folder),
                    !fileData.Backup);
            }
        }

        /// <summary>
        /// The change is reported under the name the item currently shows: with the ".ld" suffix
        /// when online, without it otherwise.
        /// </summary>
        public void ShowFileAsChanged(GardaliaFileData fileData) {
            if (!this._usersession.Coordinator.IsIdInUse(fileData.Id)) {
                var userpath = this.GetUserPath(fileData.Path);
                this._usersession.FilesystemTools.NotifyFileChanged(
                    userpath + (!fileData.Online ? "" : ".ld"),
                    (fileData.Type == FileType.Folder),
                    !fileData.Backup);
            }
        }


        /// <summary>
        /// Create or write opens with OpenOrCreate, which never truncates; a plain read uses Open,
        /// which throws if the file is missing. Writers get read and write access with no sharing,
        /// while readers allow other readers. With encryption on, the stream is wrapped with the
        /// configured key.
        /// </summary>
        public Stream OpenFile(string path, bool create, bool write, bool UseEncryption) {
            Logging.LogDetail("Opening file: " + path);

            var fs = new FileStream(
                  path,
                  create || write ? FileMode.OpenOrCreate : FileMode.Open,
                  write ? FileAccess.Write | FileAccess.Read : FileAccess.Read,
                  write ? FileShare.None : FileShare.Read);

            if (UseEncryption) {
                return new XtsStream(fs, this._usersession.Config.EncKey);
            } else return fs;
        }

        // secondary write in particular is unusual because create will overwrite
        // the digsby files - but we don't want to do this on partial updates
        public Stream OpenFile(GardaliaFileData fileData, bool create, bool write) {
            return OpenFile(fileData, create, write, fileData.FullDataPath);
        }

        /// <summary>
        /// Backup files and unencrypted items get the raw stream. Only encrypted non-backup items
        /// are wrapped with the configured key.
        /// </summary>
        public Stream OpenFile(GardaliaFileData fileData, bool create, bool write, String path) {
            var fs = new FileStream(
                     path,
                     create || write ? FileMode.OpenOrCreate : FileMode.Open,
                     write ? FileAccess.Write | FileAccess.Read : FileAccess.Read,
                     write ? FileShare.None : FileShare.Read);
            if (fileData.Backup || !fileData.Encrypted) return fs;
            else return new XtsStream(fs, this._usersession.Config.EncKey);
        }

        /// <summary>
        /// Backup items transfer only when their extension is not excluded and their path is still
        /// included. Other items are blocked when team folders are shown and their root's
        /// permission is None or Retain. Everything else transfers.
        /// </summary>
        public bool ShouldTransfer(GardaliaFileData fileData) {
            // filter out unwanted transfers
            if (fileData == null || fileData.Deleted || fileData.DontTransfer)
                return false;
            if (fileData.Backup) {
                return
                    !this.BackupFileExtensionExcluded(fileData.FileName) &&
                    this._backupSet.IsIncludedForBackup(fileData.FullDataPath, fileData.IsFile);
            }

            if (this._usersession.Config.ShowTeamFolders) {
                var rootid = this.GetRootIdFromPath(fileData.Path);
                var tfm = this.GetPermissionForRootId(rootid);
                if (tfm == TeamFolderPermissions.None || tfm == TeamFolderPermissions.Retain) return false;
            }

            return true;
        }

        /// <summary>
        /// Case-insensitive exact match of the file's extension against the configured list. An
        /// empty list or a name with no extension is never excluded.
        /// </summary>
        public bool BackupFileExtensionExcluded(string FileName) {
            var backupExcludedExtensions = this._usersession.Config.BackupExcludedExtensions;
            if (backupExcludedExtensions.Length == 0) return false;
            var ext = StringExtensions.FilenameExtension(FileName);
            if (StringExtensions.IsNullOrEmpty(ext)) return false;
            foreach (var s in backupExcludedExtensions) {
                if (s.Equals(ext, StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }

        /// <summary>
        /// Waits up to 30 seconds for the monitor and records the owner's stack trace on success.
        /// Because the threshold equals one wait, the first timeout already throws an exception
        /// that names the thread holding the lock.
        /// </summary>
        public void EnterLockedSection() {
            var attemptLocking = false;
            long attemptLockingWaitTotal = 0;
            while (!attemptLocking) {
                if (Monitor.TryEnter(this._syncLock, 30000)) {
                    attemptLocking = true;
                    this._LockedBy = Environment.StackTrace;
                }
                else {
                    attemptLockingWaitTotal += 30000;
                    Logging.LogVerbose("MetadataBase: Waited {0}s to EnterLockedSection!", attemptLockingWaitTotal / 1000);
                    if (attemptLockingWaitTotal >= 30 * 1000)
                        throw new Exception(string.Format("Unable to enter locked section!! Locked by\n\n{0}\n\n", this._LockedBy));
                }
            }
        }

        /// <summary>
        /// Must be called on the thread that entered. Monitor.Exit throws
        /// SynchronizationLockException otherwise.
        /// </summary>
        public void LeaveLockedSection() {
            Monitor.Exit(this._syncLock);
        }

        /// <summary>
        /// Returns the id of the root that contains path, or null when no root contains it or the
        /// root has no metadata yet.
        /// </summary>
        public string GetBackupRootId(string path) {
            var br = this._backupSet.FindBackupRootForPath(path);
            if (br != null && br.MetaData != null) {
                return br.MetaData.Id;
            }
            return null;
        }

        /// <summary>
        /// Strips the base path prefix if present, otherwise the drive-letter prefix, otherwise
        /// returns the path unchanged. Since the base path has no trailing slash,
        /// "C:\c\.LD\w\a.txt" under base "C:\c\.LD\w" becomes "\a.txt", keeping its leading
        /// separator.
        /// </summary>
        public string GetRelativePath(string path) {
            if (PathUtils.IsWithinPath(path, this._basePath)) return path.Remove(0, this._basePath.Length);
            if (PathUtils.IsWithinPath(path, this._usersession.FileSystem.DriveLetter)) return path.Remove(0, this._usersession.FileSystem.DriveLetter.Length);
            return path;
        }

        // apple's indexing cache doesn't commit immediately to disk - so the only
        // real solution is to build a local list of goodwill and change the icons
        // right at the end of a presync iteration
        public void DumpDirtyIds(List<string> ids) {
            if (ids == null || ids.Count == 0) return;
            lock (this._dirtyidlock) {
                var mappath = this.GetPathToMapFileFromId("PENDING.DMP");
                using (var fs = new FileStream(mappath, FileMode.Append, FileAccess.Write, FileShare.None)) {
                    using (var bw = new BinaryWriter(fs, Encoding.UTF8)) {
                        ids.ForEach((id) => {
                                        if (!string.IsNullOrEmpty(id)) bw.Write(id);
                                    });
                        bw.Flush();
                    }
                }
            }
        }

        /// <summary>
        /// Ordinal and case-sensitive, so "a.txt.ldmeta" becomes "a.txt" while "a.txt.LDMETA" is
        /// returned unchanged.
        /// </summary>
        public string RemoveMetaExtension(string metaPath) {
            return !metaPath.EndsWith(".ldmeta", StringComparison.Ordinal) ? metaPath : metaPath.Remove(metaPath.Length - ".ldmeta".Length, ".ldmeta".Length);
        }

        /// <summary>
        /// Reports space on the volume that holds the metadata store.
        /// </summary>
        public bool GetDiskFreeSpace(out ulong freeBytes, out ulong totalBytes, out ulong totalFree) {
            return this._usersession.GetDiskFreeSpace(this._basePath, out freeBytes, out totalBytes, out totalFree);
        }

        //For windows we need to check that the action that came in over the inotify interface in lower level
        //code (IM) falls in the defined exclusion defined for the backup roots.
        public bool InternalBackupExclusionCheck(GardaliaFileData fileData) {
            return this.BackupExclusionCheck(fileData.FullDataPath, fileData.IsFolder, null, true);
        }

        /// <summary>
        /// Returns true when the item should be ignored. The checks run in order: anything under
        /// the store's own folder, then folders with no inclusions, then temporary items, then
        /// server rules, then client extension and inclusion rules.
        /// </summary>
        public bool BackupExclusionCheck(string fullDataPath, bool isFolder, bool? isTemporary, bool checkClientExclusions) {
            // events under our main path are ok, as they tell backup rules that the XtsStream is being opened
            if (PathUtils.IsWithinPath(fullDataPath, BasePath)) return true;

            // check that self is still included for backup, and that no deeper watches exclude us
            if (isFolder && !this._backupSet.IsIncludeOrHasInclusions(fullDataPath)) {
                return true;
            }

            // ignore all temp file system objects
            if (!isTemporary.HasValue) {
                var fi = new FileInfo(fullDataPath);
                if (fi.Exists && ((fi.Attributes & FileAttributes.Temporary) == FileAttributes.Temporary)) return true;
            }
            else if (isTemporary.Value) return true;

            // now check the server exclusion list
            if (!this._usersession.Config.IgnoreServerExclusions) {
                // Server rules compare against a lower-case path, with folders given a trailing
                // separator. For example, folder "C:\Temp" is tested as "c:\temp\" with the file
                // flag false.
                var path = fullDataPath.ToLower();
                if (isFolder && !path.EndsWith(DirectorySeparator)) path += DirectorySeparator;
                lock (this._exclusionList) {
                    foreach (var exc in this._exclusionList) {
                        if (exc.Compare(path, !isFolder)) return true;
                    }
                }
            }

            // and finally the client exclusion list
            if (checkClientExclusions) {
                return this.BackupFileExtensionExcluded(Path.GetFileName(fullDataPath)) || !this._backupSet.IsIncludedForBackup(fullDataPath, true);
            }
            return false;
        }

        public void RecreateRequiredSnapshots() {
        }

        public bool CheckBackupFileExists(GardaliaFileData fileData) {
            if (fileData == null || fileData.Deleted) return false;
            var fi = new FileInfo(fileData.FullDataPath);
            return fi.Exists;
        }

        /// <summary>
        /// The size must match, and the stored modified date is compared in its own kind, Local or
        /// Utc. A date of Unspecified kind is not compared, so only the size counts for it.
        /// </summary>
        public bool CheckBackupFileDetails(GardaliaFileData fileData) {
            if (fileData == null || fileData.Deleted) return false;
            var fi = new FileInfo(fileData.FullDataPath);
            if (!fi.Exists) return false;
            if (fileData.Size != fi.Length || (fileData.ModifiedDate.Kind == DateTimeKind.Local && fileData.ModifiedDate != fi.LastWriteTime || fileData.ModifiedDate.Kind == DateTimeKind.Utc && fileData.ModifiedDate != fi.LastWriteTime.ToUniversalTime())) return false;
            return true;
        }

        /// <summary>
        /// The out values are reset first, so callers get defined values even when false is
        /// returned.
        /// </summary>
        public bool GetBackupFileDetails(GardaliaFileData fileData, out long size, out DateTime LastWriteTime) {
            size = 0;
            LastWriteTime = DateTime.MinValue;
            if (fileData == null || fileData.Deleted) return false;
            var fi = new FileInfo(fileData.FullDataPath);
            if (!fi.Exists) return false;
            size = fi.Length;
            LastWriteTime = fi.LastWriteTime;
            return true;
        }

		public void SetPartialConfig( string fileContents )
		{
			this.SetPartialConfig( fileContents, true );
		}

		/// <summary>
		/// With save set, the text is written to PartialConfig.dat first. Either way the rules are
		/// then read from that file, never from the string. A missing or empty file returns early
		/// and keeps the previous rules. The list is cleared before the account check, so a
		/// non-matching account type leaves no rules at all.
		/// </summary>
		private void SetPartialConfig( string fileContents, bool save )
		{
			try
			{
				var configPath = Path.Combine( Path.Combine( this.BasePath, "$LDMAP$" ), "PartialConfig.dat" );
				if( save )
				{
					using( var mf = new StreamWriter( configPath ) )
					{
						mf.Write( fileContents );
						mf.WriteLine();
					}
				}
				if( !File.Exists( configPath ) || new FileInfo( configPath ).Length == 0 ) return;

				var doc = new XmlDocument();
				doc.XmlResolver = null;
				doc.Load( configPath );

				lock( this._partialList )
				{
					this._partialList.Clear();
					double mbSize = Math.Pow( 1024, 2 );   // whats the multiplier something else is 1024^2...
														   // 1) check if the rule should be applied to the user's account type
					var root = doc.SelectSingleNode( "/Config/PartialUploadRules" );
					bool add = false;
					// Rules apply when there is no rules element, no account, no accountTypes
					// value, or a listed type equal to the account's type. A non-numeric entry
					// makes Convert.ToInt16 throw, which the outer catch swallows, leaving the
					// list empty.
					if( root != null && this._usersession.Account != null )
					{
						var el = root as XmlElement;
						if( el.HasAttribute( "accountTypes" ) && !string.IsNullOrEmpty( el.Attributes[ "accountTypes" ].Value ) )
						{
							var types = el.Attributes[ "accountTypes" ].Value.Split( new[] { ',' }, StringSplitOptions.RemoveEmptyEntries );
							if( types == null || types.Length < 1 ) add = true;
							else
							{
								foreach( var s in types )
								{
									if( (short)this._usersession.Account.Type == Convert.ToInt16( s ) )
									{
										add = true;
										break;
									}
								}
							}
						}
						else add = true;
					}
					else add = true;
					// 2) process partial upload rules
					if( add )
					{
						foreach( XmlNode exc in doc.SelectNodes( "/Config/PartialUploadRules/PartialUploadRule" ) )
						{
							var excel = exc as XmlElement;
							try
							{
								var applyType = (PartialUploadRule.ApplyTypes)Convert.ToInt32( excel.Attributes[ "ApplyType" ].Value );
								// DiffBlock "64" with an absolute type becomes 65536 bytes. With
								// "%" the value stays 64 as a percentage.
								var diffBlockValue = (long)Convert.ToDouble( excel.Attributes[ "DiffBlock" ].Value );
								var diffBlockSizeType = excel.Attributes[ "DiffBlockType" ].Value == "%" ? PartialUploadRule.BlockSizeTypes.BlockSizePercent : PartialUploadRule.BlockSizeTypes.BlockSizeAbsolute;
								if( diffBlockSizeType == PartialUploadRule.BlockSizeTypes.BlockSizeAbsolute )
									diffBlockValue *= 1024; // these numbers are Kbyte (ugh)
								// The regex text is lower-cased to match the lower-cased path used
								// in ShouldAttemptPartialUpload. MinSize and MaxSize are in
								// megabytes: "1.5" becomes 1572864 bytes. A rule with a missing or
								// bad attribute is logged and skipped.
								this._partialList.Add( new PartialUploadRule( new Regex( excel.Attributes[ "Regex" ].Value.ToLower(), RegexOptions.Compiled ),
																				applyType,
																				(long)( Convert.ToDouble( excel.Attributes[ "MinSize" ].Value ) * mbSize ),
																				(long)( Convert.ToDouble( excel.Attributes[ "MaxSize" ].Value ) * mbSize ),
																				diffBlockValue,
																				diffBlockSizeType,
																				Convert.ToDouble( excel.Attributes[ "MaxChange" ].Value ) ) );
							}
							catch( Exception ex )
							{
								this._usersession.LogEvent( this, "Unable to load partial upload rule " + ex.ToString() );
							}
						}
					}
				}
			}
			catch( Exception ex )
			{
				Debug.WriteLine( ex.ToString() );
			}

		}

        /// <summary>
        /// A null list is ignored; otherwise the rules are saved and applied.
        /// </summary>
        public void SetBackupExclusions(List<BackupExclusion> exclusions) {
            if (exclusions != null) this.SetBackupExclusions(exclusions, true);
        }

        /// <summary>
        /// Sets up the extension list for server exclusions
        /// Note that we *must* unsubscribe from watchers for the rule to take effect
        /// </summary>
        public void SetBackupExclusions(List<BackupExclusion> exclusions, bool save) {
            if (exclusions == null) return;
            try {
                if (save) {
                    var doc = new XmlDocument();
                    doc.AppendChild(doc.CreateXmlDeclaration("1.0", null, null));
                    var rootNode = doc.CreateElement("Config");
                    var exclNode = doc.CreateElement("BackupExclusions");
                    foreach (var exc in exclusions) {
                        var node = doc.CreateElement("BackupExclusion");

                        var typeAttr = doc.CreateAttribute("ExclusionType");
                        typeAttr.Value = exc.ExclusionType.ToString();
                        node.Attributes.Append(typeAttr);

                        var strAttr = doc.CreateAttribute("ExclusionValue");
                        strAttr.Value = exc.CompareString;
                        node.Attributes.Append(strAttr);

                        var fileTypeAttr = doc.CreateAttribute("FileType");
                        fileTypeAttr.Value = exc.FileType.ToString();
                        node.Attributes.Append(fileTypeAttr);

                        exclNode.AppendChild(node);
                    }
                    rootNode.AppendChild(exclNode);
                    doc.AppendChild(rootNode);
                    doc.Save(Path.Combine(Path.Combine(this.BasePath, "$LDMAP$"), "ExclusionsConfig.dat"));
                }
                // load the file right away
                lock (this._exclusionList) {
                    this._exclusionList.Clear();
                    foreach (var exc in exclusions) {
                        // make sure we only add valid exclusions to our array
                        // (we shouldn't ever have invalid exclusions getting through this point)
                        if (exc.IsValid) this._exclusionList.Add(exc);
                    }
                }
            }
            catch (Exception ex) {
                this._usersession.LogEvent(this, "Failed to load backup exclusions\r\n" + ex.ToString());
            }
        }

		/// <summary>
		/// Should we go ahead and use delta or rsync to upload this file?
		/// </summary>
		/// <param name="_filedata"></param>
		/// <returns>true if the type/size/matched rule will make sense vs. entire-file upload</returns>
		public bool ShouldAttemptPartialUpload( GardaliaFileData _filedata, out PartialUploadRule matchedRule )
		{
			// Callers always get a defined rule: null unless a match is found.
			matchedRule = null;
			try
			{
				// check if the config doc matches regexs for the file
				var fp = _filedata.Path.ToLower();
				// The first rule whose IsMatch accepts the record and its lower-cased path wins,
				// so earlier rules in the config take priority.
				foreach( var pr in this._partialList )
				{
					if( pr.IsMatch( _filedata, fp ) )
					{
						matchedRule = pr;
						break;
					}
				}
				return ( matchedRule != null );
			}
			catch( Exception ex )
			{
				this._usersession.LogEvent( this, ex.ToString() );
			}
			return false;
		}

		// transitional routine to convert Config.dat from straight xml to xml in XML, with exclusions and partialupload seperated
		private void SplitOldConfig( string fileContents, string exclusionPath, string partialpath )
		{
			try
			{
				var doc = new XmlDocument();
				doc.XmlResolver = null;
				doc.LoadXml( fileContents );

				var exclWriter = new XmlTextWriter( exclusionPath, Encoding.UTF8 );
				exclWriter.WriteStartDocument();
				exclWriter.WriteStartElement( "Config" );
				exclWriter.WriteStartElement( "BackupExclusions" );

				foreach( XmlNode n in doc.SelectNodes( "/Config/BackupExclusions/BackupExclusion" ) )
				{
					var exc = n as XmlElement;
					if( exc == null || !exc.HasAttributes ) continue;
					try
					{
						// get the xml data
						var s = exc.Attributes[ "ExclusionType" ].Value;
						// Enum.IsDefined with a string is case-sensitive, so only type names
						// written exactly as in the enum pass; rules with other values are
						// dropped.
						if( string.IsNullOrEmpty( s ) || !Enum.IsDefined( typeof( BackupExclusionType ), s ) )
						{ // invalid type, eg LocalId
							continue;
						}
						var e = (BackupExclusionType)Enum.Parse( typeof( BackupExclusionType ), s, true );
						var v = n.Attributes[ "ExclusionValue" ].Value;
						if( string.IsNullOrEmpty( v ) )
						{ // skip an empty rule
							continue;
						}
						// A missing FileType attribute becomes Unknown.
						var t = n.Attributes[ "FileType" ] != null ? n.Attributes[ "FileType" ].Value : null;
						var ft = FileType.Unknown;
						if( !string.IsNullOrEmpty( t ) ) ft = (FileType)Enum.Parse( typeof( FileType ), t, true );
						// write the new xml
						exclWriter.WriteStartElement( "BackupExclusion" );
						exclWriter.WriteAttributeString( "ExclusionType", e.ToString() );
						exclWriter.WriteAttributeString( "ExclusionValue", v );
						exclWriter.WriteAttributeString( "FileType", ft.ToString() );
						exclWriter.WriteEndElement();
					}
					catch
					{
						// ignore - better luck next conversion
					}
				}
				exclWriter.WriteEndElement();
				exclWriter.WriteEndElement();
				exclWriter.WriteEndDocument();
				exclWriter.Close();

				// partial uploads
				var partialWriter = new XmlTextWriter( partialpath, Encoding.UTF8 );
				partialWriter.WriteStartDocument();
				partialWriter.WriteStartElement( "Config" );
				partialWriter.WriteStartElement( "PartialUploadRules" );

				double mbSize = Math.Pow( 1024, 2 );   // whats the multiplier something else is 1024^2...

				// 1) check if the rule should be applied to the user's account type
				var root = doc.SelectSingleNode( "/Config/PartialUploadRules" );
				// accountTypes is copied only when an account is loaded at conversion time. The
				// rule values below are copied verbatim, with no unit conversion.
				if( root != null && this._usersession.Account != null )
				{
					var el = root as XmlElement;
					if( el.HasAttribute( "accountTypes" ) && !string.IsNullOrEmpty( el.Attributes[ "accountTypes" ].Value ) )
					{
						partialWriter.WriteAttributeString( "accountTypes", el.Attributes[ "accountTypes" ].Value );
					}
				}

				// 2) process partial upload rules
				foreach( XmlNode exc in doc.SelectNodes( "/Config/PartialUploadRules/PartialUploadRule" ) )
				{
					var excel = exc as XmlElement;
					try
					{
						partialWriter.WriteStartElement( "PartialUploadRule" );
						partialWriter.WriteAttributeString( "ApplyType", excel.Attributes[ "ApplyType" ].Value );
						partialWriter.WriteAttributeString( "DiffBlock", excel.Attributes[ "DiffBlock" ].Value );
						partialWriter.WriteAttributeString( "DiffBlockType", excel.Attributes[ "DiffBlockType" ].Value );
						partialWriter.WriteAttributeString( "Regex", excel.Attributes[ "Regex" ].Value );
						partialWriter.WriteAttributeString( "MinSize", excel.Attributes[ "MinSize" ].Value );
						partialWriter.WriteAttributeString( "MaxSize", excel.Attributes[ "MaxSize" ].Value );
						partialWriter.WriteAttributeString( "MaxChange", excel.Attributes[ "MaxChange" ].Value );
						partialWriter.WriteEndElement();
					}
					catch( Exception ex )
					{
						this._usersession.LogEvent( this, "Unable to load partial upload rule " + ex.ToString() );
					}
				}

				partialWriter.WriteEndElement();
				partialWriter.WriteEndElement();
				partialWriter.WriteEndDocument();
				partialWriter.Close();
			}
			catch( Exception ex )
			{
				Debug.WriteLine( ex.ToString() );
			}
		}


		// the new method to load server config - which means no more horrible server side processing
		// note that Config.dat filename used to be "Config" with no .dat extension
		private void LoadServerConfig()
        {
			// initialise paths
			var configPath = Path.Combine( Path.Combine( this.BasePath, "$LDMAP$" ), "Config.dat" );
			var partialPath = Path.Combine(Path.Combine(this.BasePath, "$LDMAP$"), "PartialConfig.dat");
			var exclusionPath = Path.Combine( Path.Combine( this.BasePath, "$LDMAP$" ), "ExclusionsConfig.dat");

			// transitional 3.2b - from single Config.dat to a pair of files
			if( File.Exists( configPath ) )
			{
				SplitOldConfig( File.ReadAllText( configPath ), exclusionPath, partialPath);
				File.Delete( configPath );
			}

			if( File.Exists( partialPath ) )
			{
				// With save false the text argument is not used; SetPartialConfig reads the same
				// file again itself.
				this.SetPartialConfig( File.ReadAllText( partialPath ), false );
			}

			// Exclusions are parsed with the same skipping rules as the conversion and applied
			// without being written back. Any error leaves the exclusion list empty.
			if( File.Exists( exclusionPath ) )
			{
				try
				{
					var doc = new XmlDocument();
					doc.XmlResolver = null;
					doc.Load( exclusionPath );
					List<BackupExclusion> exclusions = new List<BackupExclusion>();

					foreach( XmlNode n in doc.SelectNodes( "/Config/BackupExclusions/BackupExclusion" ) )
					{
						var exc = n as XmlElement;
						if( exc == null || !exc.HasAttributes ) continue;
						try
						{
							// get the xml data
							var s = exc.Attributes[ "ExclusionType" ].Value;
							if( string.IsNullOrEmpty( s ) || !Enum.IsDefined( typeof( BackupExclusionType ), s ) )
							{ // invalid type, eg LocalId
								continue;
							}
							var e = (BackupExclusionType)Enum.Parse( typeof( BackupExclusionType ), s, true );
							var v = n.Attributes[ "ExclusionValue" ].Value;
							if( string.IsNullOrEmpty( v ) )
							{ // skip an empty rule
								continue;
							}
							var t = n.Attributes[ "FileType" ] != null ? n.Attributes[ "FileType" ].Value : null;
							var ft = FileType.Unknown;
							if( !string.IsNullOrEmpty( t ) ) ft = (FileType)Enum.Parse( typeof( FileType ), t, true );
							// create the exclusion
							var excl = new BackupExclusion( e, v, ft );
							exclusions.Add( excl );
						}
						catch
						{
							// ignore - better luck next time
						}
					}
					this.SetBackupExclusions( exclusions, false );
				}
				catch
				{
				}
			}
        }

        /// <summary>
        /// Relative paths, or ones starting with the root character, lose their leading separators
        /// and are placed under backupPath when they count as backup, otherwise under the base
        /// path. Rooted paths outside the store go to the base path unless they are backup.
        /// Path.Combine returns a rooted second argument unchanged, so rooted backup paths come
        /// back as given.
        /// </summary>
        public string GetAbsolutePath(string backupPath, string path) {
            if (path.StartsWith(FileSystemConstants.ROOTCHAR) || !Path.IsPathRooted(path)) {
                // make sure it's relative
                path = path.TrimStart(Path.DirectorySeparatorChar);
                return !this.IsPathBackup(path) ? Path.Combine(this.BasePath, path) : Path.Combine(backupPath, path);
            }
            else if (!PathUtils.IsWithinPath(path, this._basePath)) {
                if (this.IsPathBackup(path)) {
                    return Path.Combine(backupPath, path);
                }
                else {
                    // Make sure it's relative
                    var relative = path.TrimStart(Path.DirectorySeparatorChar);
                    return Path.Combine(this._basePath, relative);
                }
            }
            return path;
        }

		/// <summary>
		/// The crypto methods below do nothing when there is no queue or when it is in the wrong
		/// running state for the call.
		/// </summary>
		public void CancelCrypto( GardaliaFileData fileData )
		{
			if( this._cryptoqueue != null && this._cryptoqueue.Running ) this._cryptoqueue.CancelCrypto( fileData );
		}

        public void AbortCrypto(string id, string path) {
            if (this._cryptoqueue != null && this._cryptoqueue.Running) this._cryptoqueue.AbortCrypto(id, path);
        }

        public void StopCrypto() {
            if (this._cryptoqueue != null && this._cryptoqueue.Running) this._cryptoqueue.Stop();
        }

        public void StartCrypto() {
            if (this._cryptoqueue != null && !this._cryptoqueue.Running) this._cryptoqueue.Start();
        }

        /// <summary>
        /// Anything under the store's own folder is never backup; everything else depends on the
        /// backup set's inclusion rules.
        /// </summary>
        public bool IsPathBackup(string path) {
            return PathUtils.IsWithinPath(path, this.BasePath) ? false : this._backupSet.IsIncludedForBackup(path, false, false);
        }
        #endregion

        #region Methods

        /// <summary>
        /// Reads ids until the end of the file or an abort. The file is deleted only when fully
        /// read, so an aborted rebuild leaves every id, including those already replayed, for the
        /// next run. The file is opened without sharing.
        /// </summary>
        private List<string> LoadDirtyIds() {
            var path = this.GetPathToMapFileFromId("PENDING.DMP");
            if (!File.Exists(path)) return new List<string>();
            var ids = new List<string>();
            var complete = false;
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.None)) {
                using (var br = new BinaryReader(fs, Encoding.UTF8)) {
                    while (fs.Position < fs.Length && !this._abortrebuild) {
                        ids.Add(br.ReadString());
                    }
                    complete = fs.Position >= fs.Length;
                }
            }
            if (complete) File.Delete(path);
            return ids;
        }


        /// <summary>
        /// Maps any name to a file inside the $LDMAP$ folder, for example "PENDING.DMP".
        /// </summary>
        protected string GetPathToMapFileFromId(string id) {
            return Path.Combine(Path.Combine(this._basePath, "$LDMAP$"), id);
        }

        /// <summary>
        /// Chooses stack entries from the record's change log. A log with only a Contents entry, or
        /// a single-entry log while Uploading, gets just Contents. A lone Upload gets just Upload.
        /// Otherwise Delete, Create (with Duplicate), Duplicate or Update is queued first, then
        /// Contents, Upload and any download. For example, a log of Create and Duplicate on a live
        /// item queues Create followed by Duplicate.
        /// </summary>
        protected void QueuePendingItem(GardaliaFileData fileData) {
            Trace.WriteLineIf(
                 LDTraceSwitches.GlobalSwitch.TraceVerbose,
                 "MetadatBase.QueuePendingItem: " + fileData.Id);

            if (fileData.ActiveChangeLog.Length == 1)
                if (fileData.ActiveChangeLog[0].Type == ChangeType.Contents || fileData.Uploading) {
                    // remove an opening upload - if we're uploading just re-add, if we're not any unhashed is removed
                    Trace.WriteLineIf(
                        LDTraceSwitches.GlobalSwitch.TraceVerbose,
                        "MetadatBase.QueuePendingItem: Adding contents change");
                    this._usersession.SynchronisationHandler.AddEntryToStack(fileData, ChangeType.Contents);
                    return;
                }

            if (fileData.ActiveChangeLog.Length == 1 && fileData.ActiveChangeLog[0].Type == ChangeType.Upload) {
                Trace.WriteLineIf(
                    LDTraceSwitches.GlobalSwitch.TraceVerbose,
                    "MetadatBase.QueuePendingItem: Adding upload change");
                this._usersession.SynchronisationHandler.AddEntryToStack(fileData, ChangeType.Upload);
            }
            else {
                if (fileData.Deleted) {
                    Trace.WriteLineIf(
                        LDTraceSwitches.GlobalSwitch.TraceVerbose,
                        "MetadatBase.QueuePendingItem: Adding delete change");
                    this._usersession.SynchronisationHandler.AddEntryToStack(fileData, ChangeType.Delete);
                }
                else if (fileData.ChangeLogContains(ChangeType.Create)) {
                    Trace.WriteLineIf(
                        LDTraceSwitches.GlobalSwitch.TraceVerbose,
                        "MetadatBase.QueuePendingItem: Adding create change");
                    this._usersession.SynchronisationHandler.AddEntryToStack(fileData, ChangeType.Create);
                    if (fileData.ChangeLogContains(ChangeType.Duplicate)) {
                        Trace.WriteLineIf(
                            LDTraceSwitches.GlobalSwitch.TraceVerbose,
                            "MetadatBase.QueuePendingItem: Adding duplicate change");
                        this._usersession.SynchronisationHandler.AddEntryToStack(fileData, ChangeType.Duplicate);
                    }
                }
                else if (fileData.ChangeLogContains(ChangeType.Duplicate)) {
                    Trace.WriteLineIf(
                        LDTraceSwitches.GlobalSwitch.TraceVerbose,
                        "MetadatBase.QueuePendingItem: Adding duplicate change");
                    this._usersession.SynchronisationHandler.AddEntryToStack(fileData, ChangeType.Duplicate);
                }
                else if (fileData.HasChanged) {
                    this._usersession.SynchronisationHandler.AddEntryToStack(fileData, ChangeType.Update);
                    Trace.WriteLineIf(
                        LDTraceSwitches.GlobalSwitch.TraceVerbose,
                        "MetadatBase.QueuePendingItem: Adding update change");
                }

                // remove any old delete values (can occur if flagged as waiting when deleting an item)
                if (!fileData.Deleted && fileData.ChangeLogContains(ChangeType.Delete)) {
                    Trace.WriteLineIf(
                        LDTraceSwitches.GlobalSwitch.TraceVerbose,
                        "MetadatBase.QueuePendingItem: Removing delete changes as item not deleted");
                    fileData.RemoveAllChangeTypes(ChangeType.Delete);
                }

                if (fileData.ChangeLogContains(ChangeType.Contents) || fileData.Uploading) {
                    Trace.WriteLineIf(
                        LDTraceSwitches.GlobalSwitch.TraceVerbose,
                        "MetadatBase.QueuePendingItem: Adding contents change");
                    this._usersession.SynchronisationHandler.AddEntryToStack(fileData, ChangeType.Contents);
                }
                if (fileData.ChangeLogContains(ChangeType.Upload)) {
                    Trace.WriteLineIf(
                        LDTraceSwitches.GlobalSwitch.TraceVerbose,
                        "MetadatBase.QueuePendingItem: Adding upload change");
                    this._usersession.SynchronisationHandler.AddEntryToStack(fileData, ChangeType.Upload);
                }
                if (fileData.Downloading) {
                    Trace.WriteLineIf(
                        LDTraceSwitches.GlobalSwitch.TraceVerbose,
                        "MetadatBase.QueuePendingItem: fileData is marked as downloading");
                    // Downloads are queued unless the item is KeepOnline; an unknown size below
                    // zero skips the ShouldDownloadFile check. KeepOnline items instead get the
                    // downloading flag cleared and saved.
                    if (fileData.DownloadPref != DownloadPreference.KeepOnline &&
                        (fileData.Size < 0 || this._usersession.SynchronisationHandler.ShouldDownloadFile(
                            fileData,
                            fileData.Size))) {
                        Trace.WriteLineIf(
                            LDTraceSwitches.GlobalSwitch.TraceVerbose,
                            "MetadatBase.QueuePendingItem: Adding download object");
                        this._usersession.SynchronisationHandler.QueueForDownload(fileData);
                    }
                    else if (fileData.DownloadPref == DownloadPreference.KeepOnline) {
                        Trace.WriteLineIf(
                            LDTraceSwitches.GlobalSwitch.TraceVerbose,
                            "MetadatBase.QueuePendingItem: fileData marked as KeepOnline so marking as not downloading");
                        fileData.Downloading = false;
                        this.SaveFileData(fileData);
                    }
                }
            }
        }

        protected GardaliaFileData GetFileDataForBackupRoot(BackupRoot backupRoot) {
            // The root's cached metadata is preferred; otherwise the record is looked up by the
            // root's path, which may give null.
            return backupRoot.MetaData ?? this.GetFileDataByPath(backupRoot.Path);
        }

        // content does not have a cool-off
        private void LogContentsChange(GardaliaFileData fileData) {
            fileData.Hash = null;
            fileData.RemoveAllChangeTypes(ChangeType.Duplicate);
            fileData.Duplicate = false;
            fileData.Downloading = false;
            fileData.Online = false;
            fileData.Checksum = 0;
            fileData.FullChecksum = 0;
            // rehashing only, the file contents are the same, we don't want to re-encrypt it and re-upload it
            fileData.LogChange(new Change(ChangeType.Hash));
            this.SaveFileData(fileData);
            this._usersession.SynchronisationHandler.AddEntryToStack(fileData, ChangeType.Contents);
        }

        protected Image GenerateThumbnail(string filePath, int Width, int Height) {
            return null;
        }

        /// <summary>
        /// This method will run every CACHE_TIMER_INTERVAL, it will then call FlushCache.
        /// each metadata handler flush method will decide whether or not to effect the
        /// flush
        /// </summary>
        private void CacheThreadProc() {
            Facade.ThreadSetName("Metadata Base Cache");
            while (this.Running) {
                this._cachesignal.WaitOne(CACHE_TIMER_INTERVAL, false);
                try {
                    this.FlushCache();
                }
                catch (Exception ex) {
                    this._usersession.LogEvent(this, ex.ToString());
                }
            }
        }

        protected bool IsBackupRoot(GardaliaFileData fileData) {
            // Backup root records are parented directly under the client ident, which is also
            // where MovedDeeper re-registers them.
            return fileData.ParentId == this._usersession.Config.ClientIdent;
        }

        static MetadataBase() {
            // Runs before any instance exists, so DirectorySeparator is ready for
            // BackupExclusionCheck.
            DirectorySeparator = Path.DirectorySeparatorChar.ToString();
        }

        #region Abstract methods implemented in subclasses

        public abstract void DeleteBackupFileOrFolder(string path, ScanContext context);

        public abstract bool CheckAndRepairInternals();

        public abstract bool CheckPathLength(string relativePath, bool isFolder);

        public abstract Stream CreateItemOnDrive(GardaliaFileData fileData, bool isTemporary, bool addCreateObject);

        public abstract void CreateDataItem(string id, string path, FileType type);

        public abstract void SetFileAttributes(GardaliaFileData fileData, bool? Hidden,
            bool? ReadOnly, bool? Temporary, DateTime? CreationTime, DateTime? LastAccess, DateTime? LastWrite);

        public abstract IEnumerationContext GetEnumerationContext(string relativePath, string mask);

        public abstract List<string> GetFileNamesByRelativePath(string relativePath, string mask);

        public abstract void GetFileTimes(GardaliaFileData fileData, out DateTime CreationTime,
            out DateTime LastAccessTime, out DateTime LastWriteTime);

        public abstract void DeleteFilesystemItem(GardaliaFileData fileData);

        public abstract void MoveFilesystemItem(GardaliaFileData fileData, string NewName);

        public abstract IIntegrityCheckHandler GetIntegrityHandler(bool isBackup);

        public abstract string GetUserPath(string path);

        public abstract void PopulatePaths(GardaliaFileData fileData);

        public abstract List<string> GetIDList();


        /// <summary>
        /// Used by LogChange for contents and delete changes and by UpdateMapEntry; the other paths
        /// use SaveFileData.
        /// </summary>
        public abstract void SaveFileDataReal(GardaliaFileData fileData);

        public abstract string GetParentId(string path);

        public abstract string GetParentIdFromFullPath(string path);

        public abstract string GetFileIdFromPath(string path);

        public abstract FolderScanBase GetFolderScanner(ScanContext context, IUserSession userSession,
            bool recurseSubFolders);

        public abstract void SaveFileData(GardaliaFileData fileData);

        public abstract GardaliaFileData GetFileDataByPath(string path);

        public abstract GardaliaFileData[] GetFilesByDataid(long dataid);


        /// <summary>
        /// Callers treat both a null result and a MetadataException as a missing record.
        /// </summary>
        public abstract GardaliaFileData LoadFileData(String id);

        public abstract GardaliaFileData LoadFromDisk(string id);

        public abstract GardaliaFileData[] GetChildItems(GardaliaFileData fileData);

        public abstract void SwitchFileLocations(string fileid1, string fileid2);

        public abstract void MovePhysicalItem(string oldPath, string newPath);

        public abstract void CreateNewFilesystemObject(Gardalia.Objects.File file, bool downloading);

        public abstract bool FileExistsUnderParentId(string parentid, string name);

        public abstract GardaliaFileData GetMetadataByParentIdAndName(string parentid, string name);

        public abstract bool HaveChildrenChanged(GardaliaFileData fileData);

        public abstract bool HasChildren(GardaliaFileData fileData);

        public abstract bool HasMetaData(string path);

        public abstract bool IsDirectoryEmpty(string path);

        public abstract bool PhysicalItemExists(GardaliaFileData fileData);

        public abstract bool PhysicalItemExists(string path);

        public abstract GardaliaFileData CreateNewFileMetadata(GardaliaFileData fileData);

        public abstract string CreatePathToObject(string path);

        public abstract long GetFileSize(GardaliaFileData fileData);

        public abstract long GetFileSize(GardaliaFileData fileData, bool resync);

        public abstract void MoveFileItem(GardaliaFileData fileData, GardaliaFileData newParent, string newName);


        public abstract ICollection ReadBackupRoots();

        public abstract string RetrieveSettingValue(string setting);

        public abstract void UpdateSetting(string setting, string value);

        public abstract void SetTeamFolderPermissions(List<TeamFolderMapping> mappings, bool fromPresync);

        public abstract bool IsPathReadonly(string path);

        public abstract bool IsPathReadonly(string path, bool returnForRoot);

        public abstract bool IsPathRetainedTeamFolder(string path);

        public abstract TeamFolderPermissions GetPermissionForRootId(string rootid);

        public abstract bool HasAcessToFolder(string path);

        public abstract void MoveMultipleFiles(GardaliaFileData[] files, GardaliaFileData[] newParents, string[] newNames);

        public abstract void UpdateFileId(GardaliaFileData fileData, string newid);

        /// <summary>
        /// Stage 2 of RebuildChangeStack, which runs on every call.
        /// </summary>
        protected abstract void ScanForDirtyFiles();

        /// <summary>
        /// Called from LogChange while _syncLock is held, before the record is marked deleted and
        /// saved.
        /// </summary>
        protected abstract void DeleteMetadata(GardaliaFileData fileData);

        protected abstract void DeleteFileMetaData(GardaliaFileData fileData, bool deleteitem, bool notify);

        /// <summary>
        /// Used for added roots, for roots whose moved metadata is missing, and for the new shallow
        /// root of a shallower move.
        /// </summary>
        protected abstract GardaliaFileData CreateNewBackupRootMetadata(string path, bool hidden);

        protected abstract GardaliaFileData MoveBackupMetaData(GardaliaFileData oldRoot, GardaliaFileData newRoot,
                                                                string relativePath);

        /// <summary>
        /// Used with the client ident as the new parent id to re-register a deep root after a
        /// deeper move.
        /// </summary>
        protected abstract GardaliaFileData MoveBackupMetaData(GardaliaFileData sourceData, string newParentId);

        protected abstract void SaveExclusions(IBackupRoot backupRoot);

        protected abstract void LoadExclusions(IBackupRoot backupRoot);

        protected abstract void RemoveExclusionsFile(IBackupRoot removedRoot);

        internal abstract string GetRootIdFromPath(string path);

        public abstract void RemarkFilesForDownload();

        public abstract List<string> GetFilesToCrypt( bool NeedEncrypting );

		public abstract void UpdateLocalBackupExclusions(List<LocalBackupExclusions> exclusions);

	    public abstract long GetCryptoRemaining( bool NeedEncrypting );

		/// <summary>
		/// Runs on the cache thread, once per interval and once more when Stop wakes it.
		/// </summary>
		protected abstract void FlushCache();

        #endregion

        private object _peerSync = new object();

        /// <summary>
        /// Null means the list has not been loaded yet. It is volatile so the unlocked check in
        /// GetExcludedPeers sees a fully built array.
        /// </summary>
        private volatile string[] _excludedPeers;

        /// <summary>
        /// Null unless the config has an L drive; set only in the constructor.
        /// </summary>
        protected CryptoQueue _cryptoqueue;

        #endregion
    }
}
