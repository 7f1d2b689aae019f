/*
 * Turns file system change notifications under each local backup root into folder scans. Watcher
 * callbacks record each changed path with a timestamp in a shared dictionary guarded by _syncLock.
 * A 5-second timer takes the paths that have gone quiet, hands the ones with metadata to a
 * BackupFolderScanQueue and re-buffers the others for a later tick, and then checks whether the
 * daily scheduled full scan is due. Start must run before anything else, because it sets the
 * configuration that the watcher and scan code read. When backup roots are added or updated, a
 * recursive scan of that root runs at once on the thread pool.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using Gardalia.Interfaces;
using System.IO;
using Gardalia.Common;
using Gardalia.Objects;
using Gardalia.Mac;

namespace LanveVan.BackupFilter
{
    public class BackupFolderWatcher : IRunnable, ILogName
    {
        #region Fields

        /// <summary>
        /// This is the timer period in milliseconds. The 5-second idle threshold in
        /// FolderScanTimer_Elapsed is a separate, hard-coded number.
        /// </summary>
        private const int FOLDER_SCAN_TIMER_INTERVAL = 5000;
        private const string LOGNAME = "BackupFolderWatcher";

        /// <summary>
        /// Maps a changed path to the time its idle period is measured from. The timer removes an
        /// entry once it picks it up, and a timestamp set in the future defers that path.
        /// </summary>
        private readonly Dictionary<string, DateTime> _folderChangeBuffer = new Dictionary<string, DateTime>();
        /// <summary>
        /// Created in the constructor, started in Start and stopped in Stop. Every scan this class
        /// runs goes through it.
        /// </summary>
        private readonly BackupFolderScanQueue _folderScanQueue;

        // Use to synchronise access to the watchers and folders LIST
        private readonly object _syncLock = new object();

        private readonly List<LDFileSystemWatcher> _watchersList = new List<LDFileSystemWatcher>();
        private readonly UserSession _usersession;

        // Timer used to execute scan operations
        private Timer _folderScanTimer;

        private IConfiguration _config;
        /// <summary>
        /// Volatile because thread-pool work items and timer callbacks read it to stop scanning
        /// after Stop.
        /// </summary>
        private volatile bool _isRunning = false;

        /// <summary>
        /// Stops full recursive scans from overlapping, whether they come from the schedule or from
        /// a direct call.
        /// </summary>
        private volatile bool _isRecursiveBackupRootScanRunning;
        /// <summary>
        /// When set, it cuts short the startup delay loop in a full scan that is already waiting.
        /// </summary>
        private volatile bool _forcescannow;

        #endregion Fields

        #region Constructors

        /// <summary>
        /// Only prepares the scan queue. No watchers, timer or subscriptions exist until Start is
        /// called.
        /// </summary>
        public BackupFolderWatcher(UserSession userSession)
        {
            _usersession = userSession;
            _folderScanQueue = new BackupFolderScanQueue(_usersession);
        }

        #endregion Constructors

        #region Events

        /// <summary>
        /// Raised with true after the root loop finishes and with false if it throws. Nothing is
        /// raised when Stop interrupts the startup delay.
        /// </summary>
        public event Action<bool> OnFullScanCompleted;

        public event Action<bool> OnComplete;

        #endregion Events

        #region Properties

        /// <summary>
        /// Thread-pool scans check this just before starting, so after Stop any queued work does
        /// nothing.
        /// </summary>
        public bool Running { get { return _isRunning; } }

        public string LogName
        {
            get { return LOGNAME; }
        }

        #endregion Properties

        #region Methods

        public void Start()
        {
            // A second Start while running does nothing, so watchers and event subscriptions are
            // not doubled.
            if (!_isRunning)
            {
                _isRunning = true;

                if (_isRunning)
                {
                    _usersession.LogEvent(this, "Starting BackupFolderWatcher");

                    // Must be set before AttachAllWatchers and the first timer tick, since both
                    // dereference _config.
                    _config = _usersession.Config;

                    // Create the watchers for each one of the backup roots
                    AttachAllWatchers();

                    // Subscribe to events to dinamically attach watchers to root paths
                    // added in runtime
                    _usersession.MetadataHandler.BackupSet.OnBackupRootAdded +=
                        BackupSet_OnBackupRootAdded;

                    _usersession.MetadataHandler.BackupSet.OnBackupRootRemoved +=
                        BackupSet_OnBackupRootRemoved;

                    _usersession.MetadataHandler.BackupSet.OnBackupRootUpdated += BackupSet_OnBackupRootUpdated;

                    // start folder scanning timer at every 5 seconds
                    _folderScanTimer =
                        new Timer(FolderScanTimer_Elapsed, null, FOLDER_SCAN_TIMER_INTERVAL,
                                              FOLDER_SCAN_TIMER_INTERVAL);

                    // The queue is started last, after the timer is created. The first tick only
                    // comes 5 seconds later, so the queue is normally running before anything is
                    // added to it.
                    _folderScanQueue.Start();
                }
            }
        }

        public void Stop()
        {
            if (_isRunning)
            {
                _isRunning = false;
                if (!_isRunning)
                {
                    _usersession.LogEvent(this, "Stopping BackupFolderWatcher");

                    // The timer is disposed before the queue is stopped, so no sweep feeds a
                    // stopped queue. Any exception during shutdown is swallowed. Watchers stay in
                    // the list; they are only disabled and their handlers removed.
                    try
                    {
                        //Dispose the scan timer
                        if (_folderScanTimer != null) _folderScanTimer.Dispose();

                        if (_folderScanQueue != null) _folderScanQueue.Stop();

                        // Detach the watchers
                        lock (_syncLock) if (_watchersList != null) _watchersList.ForEach(DetachWatcher);

                        _config = null;
                    }
                    catch
                    {
                    }
                }
            }
        }

        /// <summary>
        /// A root that fails to get a watcher is logged and skipped, and the remaining roots are
        /// still tried.
        /// </summary>
        public void AttachAllWatchers()
        {
            // Read all root paths from FileSystem
            List<GardaliaFileData> backupRoots = _usersession.MetadataHandler.ReadBackupRoots().Cast<GardaliaFileData>().ToList();

            // Create a watcher for each path
            foreach (GardaliaFileData backupRoot in backupRoots)
            {
                Console.WriteLine("Attempting to Attach watcher to " + backupRoot.FullDataPath);

                // UNC paths, which start with two backslashes, never get a watcher. When
                // FolderWatchersEnabled is off, every root is skipped, so changes are then found
                // only by scans.
                if (backupRoot.FullDataPath.StartsWith(@"\\") || !_config.FolderWatchersEnabled)
                {
                    continue;
                }

                try
                {
                    // Create the watcher instance
                    var watcher = new LDFileSystemWatcher(backupRoot.FullDataPath);

                    // Attach all required event handlers
                    AttachWatcher(watcher);

                    // And add the watcher to the list
                    _watchersList.Add(watcher);
                }
                catch (ArgumentException)
                {
                    _usersession.LogEvent(this,
                                          String.Format(
                                              "Could not create Backup Folder Watcher for '{0}'. Path not found?",
                                              backupRoot.FullDataPath));
                }
                catch (Exception ex)
                {
                    _usersession.LogEvent(this, ex.ToString());
                }
            }
        }

        /// <summary>
        /// Disables and unhooks every watcher but keeps them in the list. A later re-attach would
        /// need new instances.
        /// </summary>
        public void DetachAllWatchers()
        {
            lock (_syncLock) if (_watchersList != null) _watchersList.ForEach(DetachWatcher);
        }

        private void AttachWatcher(LDFileSystemWatcher watcher)
        {
            if (watcher == null) return;

            Console.WriteLine("Attaching watcher to " + watcher.Path);
            // Looks up a static non-public field named watcher on the watcher's runtime type and
            // prints its type name. It is used for diagnostic output only.
            var wat = watcher.GetType().GetField("watcher", BindingFlags.Static | BindingFlags.NonPublic);
            var s = wat.GetValue(null);
            Console.WriteLine((s != null) ? s.GetType().FullName : "Unknown");

            // Quadruples the starting buffer size, for example 8192 to 32768 bytes, so bursts of
            // changes under a large tree are less likely to overflow it.
            watcher.InternalBufferSize *= 4;
            watcher.NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.Size | NotifyFilters.LastWrite | NotifyFilters.CreationTime;
            watcher.Changed += Watcher_ChangedCreatedDeleted;
            watcher.Created += Watcher_ChangedCreatedDeleted;
            watcher.Deleted += Watcher_ChangedCreatedDeleted;
            watcher.Renamed += Watcher_ChangedCreatedDeleted;
            watcher.Error += Watcher_Error;
            // An empty filter together with IncludeSubdirectories reports every file and folder
            // under the root. EnableRaisingEvents is set last so no event fires before all
            // handlers are wired.
            watcher.Filter = string.Empty;
            watcher.IncludeSubdirectories = true;
            watcher.EnableRaisingEvents = true;
        }

        private void DetachWatcher(LDFileSystemWatcher watcher)
        {
            if (watcher == null) return;

            Console.WriteLine("Detaching watcher to " + watcher.Path);
            // Events are disabled before the handlers are removed, so no callback runs against a
            // half-detached watcher. The watcher itself is not disposed here.
            watcher.EnableRaisingEvents = false;
            watcher.Changed -= Watcher_ChangedCreatedDeleted;
            watcher.Created -= Watcher_ChangedCreatedDeleted;
            watcher.Deleted -= Watcher_ChangedCreatedDeleted;
            watcher.Renamed -= Watcher_ChangedCreatedDeleted;
            watcher.Error -= Watcher_Error;
        }

        private void FolderScanTimer_Elapsed(object sender)
        {
            // This list contains all the folders that have been idle for at least 5 seconds
            var folders = new List<string>();

            // Guarantee exclusive access to change notification objects list (this is also accessed
            // from the FileSystemWatcher.Changed event)
            lock (_syncLock)
            {
                // The idle test uses SecondsUntilNow against the stored timestamp. A path touched
                // again keeps a fresh timestamp and stays buffered.
                foreach (var pair in _folderChangeBuffer)
                {
                    if (pair.Value.SecondsUntilNow() >= 5)
                    {
                        folders.Add(pair.Key);
                    }
                }
                // Removal happens after the loop because a Dictionary cannot be modified while it
                // is being enumerated.
                folders.ForEach(folder => _folderChangeBuffer.Remove(folder));
            }

            // sort list of folders by folder depth
            folders.Sort((left, right) => left.CountOccurrences(Path.DirectorySeparatorChar).CompareTo(right.CountOccurrences(Path.DirectorySeparatorChar)));

            // consume the collected folders and spawn the thread to scan each one of them
            folders.ForEach((folder) =>
            {
                // The folders were sorted by the number of separator characters, so parents are
                // queued before their children. For example, C:\a (one separator) comes before
                // C:\a\b (two).
                try
                {
                    var LD2 = _usersession.MetadataHandler.GetFileDataByPath(folder);
                    if (LD2 != null)
                    {
                        // Paths known to the metadata go straight to the scan queue. Unknown ones
                        // go through the walk-up below.
                        _folderScanQueue.Add(LD2);
                    }
                    else
                    {

                        var orphans = new List<string>();
                        // Walks up until an ancestor has metadata. For C:\a\b\c, where only C:\a
                        // is known, this ends with orphans = [C:\a\b, C:\a\b\c] and folder = C:\a.
                        // The known ancestor itself is not queued.
                        while (LD2 == null)
                        {
                            orphans.Insert(0, folder);
                            folder = Path.GetDirectoryName(folder);
                            // Stops when there is no parent left. If the walk reached a root
                            // without metadata, GetDirectoryName returned null and folder is now
                            // null.
                            if (string.IsNullOrEmpty(folder))
                            {
                                break;
                            }
                            LD2 = _usersession.MetadataHandler.GetFileDataByPath(folder);
                        }

                        // Guarantee exclusive access to change notification objects list (this is also accessed
                        // from the FileSystemWatcher.Changed event)
                        lock (_syncLock)
                        {
                            // Re-buffers the orphans shallowest first, 5, 10, 15... seconds ahead.
                            // In the example, C:\a\b comes due before C:\a\b\c and can gain
                            // metadata first.
                            int delay = 5;
                            orphans.ForEach(orphanFolder =>
                            {
                                // When the walk ran past the top without finding metadata, folder
                                // is null and none of the orphans are re-buffered.
                                if (folder == null)
                                    return;

                                if (_folderChangeBuffer.ContainsKey(orphanFolder))
                                {
                                    _folderChangeBuffer[orphanFolder] = DateTime.Now.AddSeconds(delay);
                                }
                                else
                                {
                                    _folderChangeBuffer.Add(orphanFolder, DateTime.Now.AddSeconds(delay));
                                }
                                // Each deeper orphan waits 5 seconds longer than its parent.
                                delay += 5;
                            });

                        }

                    }

                }
                catch (Exception)
                {
                    // Guarantee exclusive access to change notification objects list (this is also accessed
                    // from the FileSystemWatcher.Changed event)
                    lock (_syncLock)
                    {
                        // On any failure the path is retried one minute later instead of being
                        // lost. Because folder is reassigned during the walk, this may buffer an
                        // ancestor rather than the original path.
                        if (_folderChangeBuffer.ContainsKey(folder))
                        {
                            _folderChangeBuffer[folder] = DateTime.Now.AddMinutes(1);
                        }
                        else
                        {
                            _folderChangeBuffer.Add(folder, DateTime.Now.AddMinutes(1));
                        }
                    }
                }
            }
                            );
            // Runs on this timer thread each tick. A scheduled full scan started from here blocks
            // this callback until every root is done.
            StartScheduledScan();
        }

        private void Watcher_Error(object source, ErrorEventArgs e)
        {
            Console.WriteLine(string.Format("BackupFolderWatcher Error evt: {0}, {1}", ((LDFileSystemWatcher)source).Path, e.GetException()));
        }

        private void Watcher_ChangedCreatedDeleted(object sender, FileSystemEventArgs e)
        {
            // The work is moved to the thread pool so the watcher's event thread returns at once.
            // The buffered key is the changed item's own full path, whether it is a file or a
            // folder.
            ThreadPool.QueueUserWorkItem(state =>
             {
                 Console.WriteLine(string.Format("BackupFolderWatcher evt: {0}, {1}", e.ChangeType, e.FullPath));
                 try
                 {
                     var name = e.FullPath;
                     if (!name.IsNullOrEmpty())
                     {
                         // Guarantee exclusive access to change notification objects list (this is also accessed
                         // from the FolderScanTimer_Elapsed timer callback, at a different thread than the FileSystemWatcher event)
                         lock (_syncLock)
                         {
                             // A past timestamp is reset to now, so repeated changes keep
                             // restarting the idle period. A future timestamp, set by a deferral
                             // or the one-minute retry, is left alone so it is not pulled earlier.
                             if (_folderChangeBuffer.ContainsKey(name))
                             {
                                 if (_folderChangeBuffer[name] < DateTime.Now)
                                     _folderChangeBuffer[name] = DateTime.Now;
                             }
                             else
                             {
                                 _folderChangeBuffer.Add(name, DateTime.Now);
                             }

                         }
                     }
                 }
                 catch (Exception ex)
                 {
                     // Exceptions are logged here because an exception thrown on a thread-pool
                     // thread would not reach the caller.
                     _usersession.LogEvent(this, string.Format("ChangeCreatedDeleted event threw the following exception: {0}", ex.ToString()));
                 }
             });
        }

        /// <summary>
        /// Only watchers whose Path string equals the removed root's path exactly are detached and
        /// dropped.
        /// </summary>
        private void BackupSet_OnBackupRootRemoved(IBackupRoot removedBackupRoot)
        {
            // Remove LDFileSystemWatcher instance of every path that's gonna be removed
            lock (_syncLock)
                _watchersList.RemoveAll(watcher =>
                {
                    if (watcher.Path == removedBackupRoot.Path)
                    {
                        DetachWatcher(watcher);
                        return true;
                    }
                    return false;
                });

            // Abort any pending uploads from this path
            _usersession.Coordinator.AbortActivityForPath(removedBackupRoot.Path);

            // Backed Up Folders List changed, notify UI
            _usersession.NotifyBackedUpFoldersChanged();
        }

        private void BackupSet_OnBackupRootAdded(IBackupRoot newBackupRoot)
        {
            // A null root is ignored, with no watcher, UI notification or scan.
            if (newBackupRoot == null)
                return;

            // Add LDFileSystemWatcher instance of every new path that's been added
            // a scan on this new backup root will be performed after 5 seconds

            //only watch supported roots
            try
            {
                // Watcher creation is the only step gated by FolderWatchersEnabled. The UI
                // notification and the immediate scan below happen either way.
                if (_config.FolderWatchersEnabled)
                {
                    var watcher = new LDFileSystemWatcher(newBackupRoot.Path);
                    AttachWatcher(watcher);
                    lock (_syncLock) _watchersList.Add(watcher);
                }

            }
            catch (Exception ex)
            {
                _usersession.LogEvent(this, ex.ToString());
            }

            _usersession.NotifyBackedUpFoldersChanged();

            // Runs a recursive scan of the new root right away on the thread pool, without waiting
            // for watcher events.
            ThreadPool.QueueUserWorkItem(o =>
            {
                if (Running)
                {
                    try
                    {
                        // The session's scan root and start time describe this scan while it runs.
                        // The finally block clears them even on failure.
                        _usersession.ScanRootFolderPath = newBackupRoot.Path;
                        _usersession.ScanRootPathStartTime = DateTime.Now;
                        _folderScanQueue.ScanBackupFolderImmediate(_usersession, newBackupRoot.Path, true);
                    }
                    catch (Exception ex)
                    {
                        _usersession.LogEvent(this, String.Format("Failed to do immediate scan on new backup root ({1}): {0}", newBackupRoot.Path, ex.GetType().ToString()));
                        _usersession.LogEvent(this, ex.ToString());
                    }
                    finally
                    {
                        _usersession.ScanRootFolderPath = string.Empty;
                        _usersession.ScanRootPathStartTime = DateTime.MinValue;
                    }
                }
            });
        }

        private void BackupSet_OnBackupRootUpdated(IBackupRoot root)
        {
            // Notify UI
            _usersession.NotifyBackedUpFoldersChanged();
            // Updates never change watchers. They only notify the UI and rescan the root
            // recursively.
            ThreadPool.QueueUserWorkItem(o =>
            {
                if (Running)
                {
                    try
                    {
                        _usersession.ScanRootFolderPath = root.Path;
                        _usersession.ScanRootPathStartTime = DateTime.Now;
                        _folderScanQueue.ScanBackupFolderImmediate(_usersession, root.Path, true);
                    }
                    catch (Exception ex)
                    {
                        _usersession.LogEvent(this, String.Format("Failed to do immediate scan on new changed root ({1}): {0}", root.Path, ex.GetType().ToString()));
                        _usersession.LogEvent(this, ex.ToString());
                    }
                    finally
                    {
                        _usersession.ScanRootFolderPath = string.Empty;
                        _usersession.ScanRootPathStartTime = DateTime.MinValue;
                    }
                }
            });
        }



        /// <summary>
        /// Exits at once when stopped or when a full scan is already running. Any exception in the
        /// check or the scan is swallowed.
        /// </summary>
        private void StartScheduledScan()
        {
            if (!_isRunning) return;

            try
            {

                //If we are already doing a scan then just return
                if (_isRecursiveBackupRootScanRunning)
                    return;

                //Get the scheduled scan time for the day
                var ScheduledBackupScantime = _config.ScheduledBackupScanTime;

                //If this is null, the this feature is disabled
                if (ScheduledBackupScantime == null)
                    return;


                //Establish today's scheduled scan time
                DateTime next_scheduled_scan_time = DateTime.Now.Date.AddHours(ScheduledBackupScantime.Value.Hour).AddMinutes(ScheduledBackupScantime.Value.Minute);


                //Check to see if we should start a scan now...
                if (next_scheduled_scan_time.SecondsUntilNow() >= 0 && next_scheduled_scan_time.SecondsUntilNow() <= 10 && !_isRecursiveBackupRootScanRunning)
                {
                    // Example: a configured time of 02:30 becomes today at 02:30. The scan starts
                    // on a tick where SecondsUntilNow for that moment is between 0 and 10. With
                    // 5-second ticks, a tick normally lands inside that window.
                    _usersession.LogEvent(this, "Starting scheduled backup scan");
                    Console.WriteLine("Starting scheduled backup scan");
                    ScanAllBackupRootFoldersRecursive(false);

                }

            }
            catch (Exception)
            {

            }


        }

        /// <summary>
        /// Delegates to the queue and does not touch the full-scan flags.
        /// </summary>
        public void AbortScanAtPath(string path)
        {
            _folderScanQueue.AbortScanAtPath(path);
        }

    public void ScanAllBackupRootFoldersRecursive(bool delay)
    {
        Logging.LogNormal("BackupFolderWatcher:ScanAllBackupRootFoldersRecursive: Begin...");

        // A second caller never runs a parallel scan. With delay false, it sets _forcescannow so a
        // scan still in its startup delay starts at once.
        if (_isRecursiveBackupRootScanRunning)
        {
            if (!delay)
                _forcescannow = true;

            Logging.LogNormal("BackupFolderWatcher:ScanAllBackupRootFoldersRecursive: Already scanning");
            return;
        }
        _isRecursiveBackupRootScanRunning = true;

        // With delay false, the wait is skipped. Otherwise StartupScanDelay is waited out in 100
        // ms steps, for example 30000 ms gives up to 300 sleeps.
        var delayMilliseconds = !delay ? 0 : _usersession.Config.StartupScanDelay;
        Logging.LogNormal("BackupFolderWatcher:ScanAllBackupRootFoldersRecursive: Delay for {0}", delayMilliseconds);

        for(var i = 0; i< delayMilliseconds; i+=100)
        {

            //Check or quit regularly, so we are responsive if someone clicks manual scan...
            if (Running == false)
            {
                // A Stop during the delay clears both flags and returns without raising
                // OnFullScanCompleted.
                _isRecursiveBackupRootScanRunning = false;
                _forcescannow = false;
                return;
            }

            if (_forcescannow)
                break;

            Thread.Sleep(100);
        }

        try
        {
            List<string> allRootPaths = _usersession.MetadataHandler.BackupSet.BackupRootPaths.Cast<string>().ToList();

            Logging.LogNormal("BackupFolderWatcher:ScanAllBackupRootFoldersRecursive: {0} root paths", allRootPaths.Count);

            foreach (string rootPath in allRootPaths)
            {
                Logging.LogVerbose("BackupFolderWatcher:ScanAllBackupRootFoldersRecursive: Scanning \"{0}\"...", rootPath);

                // Roots are scanned one after another and synchronously. After a Stop the
                // remaining roots are skipped, yet completion is still reported as true.
                if (Running)
                {
                    _usersession.ScanRootFolderPath = rootPath;
                    _usersession.ScanRootPathStartTime = DateTime.Now;
                    _folderScanQueue.ScanBackupFolderImmediate(_usersession, rootPath, true);
                }
            }

            if (this.OnFullScanCompleted != null) this.OnFullScanCompleted(true);
        }
        catch (Exception)
        {
            if (this.OnFullScanCompleted != null) this.OnFullScanCompleted(false);
        }
        finally
        {
            // Always resets the session scan fields and both flags, so a later call can start a
            // new full scan.
            _usersession.ScanRootFolderPath = string.Empty;
            _usersession.ScanRootPathStartTime = DateTime.MinValue;
            _isRecursiveBackupRootScanRunning = false;
            _forcescannow = false;
        }

            Logging.LogNormal("BackupFolderWatcher:ScanAllBackupRootFoldersRecursive: End");
        }
        #endregion Methods

        /// <summary>
        /// Calls made while stopped are silently ignored rather than queued.
        /// </summary>
        internal void ScanBackupFolderImmediate(UserSession userSession, string folderToBackup, bool recursive)
        {
            if (Running)
            {
                _folderScanQueue.ScanBackupFolderImmediate(userSession, folderToBackup, recursive);
            }
        }

        /// <summary>
        /// The same as the path overload, but it takes already-resolved file data.
        /// </summary>
        internal void ScanBackupFolderImmediate(UserSession userSession, GardaliaFileData backupData, bool recursive)
        {
            if (Running)
            {
                _folderScanQueue.ScanBackupFolderImmediate(userSession, backupData, recursive);
            }
        }
    }
}
