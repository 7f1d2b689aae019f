/*
 * Keeps a queue of folders that a single low-priority background thread scans one at a time, each
 * under a reader lock on the folder's path. Callers add and remove folders while the worker runs,
 * and all queue access goes through one monitor. The folder being scanned stays at the head of the
 * list until its scan ends, so Add and Remove recognise it there and interrupt its path lock.
 * Start must run before the worker scans anything, and Stop interrupts the active scan and ends
 * the thread.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

using Gardalia.Interfaces;
using Gardalia.Mac;
using Gardalia.Objects;

namespace LanveVan.BackupFilter
{
    public class BackupFolderScanQueue : IRunnable
    {
        private readonly UserSession _usersession;

        /// <summary>
        /// Index 0 is the folder being scanned or next to be scanned, and the worker removes it
        /// only after its scan finishes or fails.
        /// </summary>
        private readonly List<GardaliaFileData> _backupScanQueue = new List<GardaliaFileData>();

        /// <summary>
        /// Guards the list and the completed-scan counter, and is also the monitor that Add, Remove
        /// and the worker wait on and pulse.
        /// </summary>
        private readonly object _syncLock = new object();

        /// <summary>
        /// Raised by the worker after each head removal, so Remove can tell when the scan it
        /// interrupted has finished.
        /// </summary>
        private int _completedScanCount;

        /// <summary>
        /// Set by the worker only while a scan runs and read by other threads to reach the active
        /// path lock.
        /// </summary>
        private ScanContext _currentFolderScanContext;

        private volatile bool _isRunning;

        private Thread _workerThread;

        public BackupFolderScanQueue(UserSession userSession)
        {
            _usersession = userSession;
        }

        public bool Running
        {
            get { return _isRunning; }
        }

        #region IRunnable Members
        public event Action<bool> OnComplete;

        public void Start()
        {
            if (_isRunning)
                return;

            _isRunning = true;
            if (!_isRunning)
                return;

            _usersession.LogEvent(this, "Starting BackupFolderScanQueue");

            // A previous worker may still be finishing after Stop, so it gets up to five seconds
            // before a new thread replaces it.
            if (_workerThread != null && _workerThread.IsAlive)
            {
                _workerThread.Join(5000);
            }

            _workerThread = new Thread(ThreadProc) { IsBackground = true, Priority = ThreadPriority.Lowest };
            _workerThread.Name = "BackupFolderScanQueue_ThreadProc";
            _workerThread.Start();
        }

        public void Stop()
        {
            if (!_isRunning)
                return;

            _isRunning = false;
            if (_isRunning)
                return;

            _usersession.LogEvent(this, "Stopping BackupFolderScanQueue");

            // Interrupting the lock lets a running SyncScan end early, so the Join below is less
            // likely to time out.
            if (_currentFolderScanContext != null && _currentFolderScanContext.PathLock != null)
                _currentFolderScanContext.PathLock.Interrupt();

            if (_workerThread != null)
            {
                _workerThread.Join(5000);

                // Runs after the five-second Join, and any exception from Abort is ignored.
                try { _workerThread.Abort(); }
                catch { }

                _workerThread = null;
            }

            _currentFolderScanContext = null;
        }
        #endregion

        public void AbortScanAtPath(string path)
        {
            // Prefix match without regard to case, so passing "C:\Backup" interrupts a scan of
            // "C:\Backup\Photos".
            if (_currentFolderScanContext != null && _currentFolderScanContext.PathLock.Path.StartsWith(path, StringComparison.OrdinalIgnoreCase))
                _currentFolderScanContext.PathLock.Interrupt();
        }

        public void Add(GardaliaFileData scanToAdd)
        {
            // Files are rejected with an exception before the lock is taken.
            if (!scanToAdd.IsFolder)
            {
                throw new Exception("Only folders can be queued for a scan");
            }
            lock (_syncLock)
            {
                // A folder already queued but not at the head is not added a second time.
                if (_backupScanQueue.Contains(scanToAdd))
                {
                    // The folder is being scanned right now, so the running scan is interrupted
                    // and the folder is appended again to get a fresh scan after the worker
                    // pulses.
                    if (_isRunning && _backupScanQueue[0] == scanToAdd)
                    {
                        if (_isRunning && _currentFolderScanContext != null)
                        {
                            _currentFolderScanContext.PathLock.Interrupt();
                        }
                        Monitor.Wait(_syncLock);

                        _backupScanQueue.Add(scanToAdd);
                    }
                }
                else
                {
                    _backupScanQueue.Add(scanToAdd);
                }
                // Wakes the worker from its timed wait on an empty queue.
                Monitor.PulseAll(_syncLock);
            }
        }

        public void Remove(GardaliaFileData scanToRemove)
        {
            lock (_syncLock)
            {
                if (_backupScanQueue.Contains(scanToRemove))
                {
                    // The head is under scan, so removal waits until the worker bumps the counter
                    // after dropping it, or until Stop clears the running flag.
                    if (_backupScanQueue[0] == scanToRemove)
                    {
                        if (_isRunning && _currentFolderScanContext != null)
                        {
                            _currentFolderScanContext.PathLock.Interrupt();
                        }
                        int completedScans = _completedScanCount;
                        while (_isRunning && _completedScanCount == completedScans)
                            Monitor.Wait(_syncLock);
                    }

                    // Checked again because the worker may already have removed the entry while
                    // this thread waited.
                    if (_backupScanQueue.Contains(scanToRemove))
                    {
                        _backupScanQueue.Remove(scanToRemove);
                    }
                }
            }
        }

        /// <summary>
        /// Returns the current head without removing it, or null when the queue is empty.
        /// </summary>
        public GardaliaFileData Peek()
        {
            GardaliaFileData latestFile = null;
            lock (_syncLock)
            {
                if (_backupScanQueue != null && _backupScanQueue.Count > 0)
                {
                    latestFile = _backupScanQueue[0];
                }
            }
            return latestFile;
        }

        /// <summary>
        /// Returns 0 when the metadata has no entry for the path.
        /// </summary>
        public int ScanBackupFolderImmediate(UserSession userSession, string backupFolder, bool isRecursiveScan)
        {
            GardaliaFileData rootFolderData = userSession.MetadataHandler.GetFileDataByPath(backupFolder);
            if (rootFolderData != null)
                return ScanBackupFolderImmediate(userSession, rootFolderData, isRecursiveScan);
            else
                return 0;
        }

        /// <summary>
        /// Scans on the caller's thread, bypassing the queue, and returns SyncScan's result. A
        /// missing directory, an interrupted lock, a stopped queue or any exception gives 0.
        /// </summary>
        public int ScanBackupFolderImmediate(UserSession userSession, GardaliaFileData backupFolderData, bool isRecursiveScan)
        {
            try
            {
                if (!Directory.Exists(backupFolderData.FullDataPath))
                    return 0;

                using(ReaderPathLock readerPathLock = userSession.LockPathForReading(backupFolderData.FullDataPath))
                {
                    if(!readerPathLock.IsInterrupted && Running)
                    {
                        // The scan delays come from this queue's own session, while the lock and
                        // scanner use the session passed in.
                        ScanContext scanContext = new ScanContext(readerPathLock, _usersession, _usersession.Config.IdleBackupScanDelay, _usersession.Config.BusyBackupScanDelay);
                        FolderScanBase folderScanner = _usersession.MetadataHandler.GetFolderScanner(scanContext, userSession, isRecursiveScan);

                        //Perform scan on this thread
                        return folderScanner.SyncScan(backupFolderData.FullDataPath, backupFolderData);
                    }
                }
            }
            catch
            {
            }
            return 0;
        }

        private void ThreadProc()
        {
            Facade.ThreadSetName("Backup Scan Queue");

            while (_isRunning)
            {
                GardaliaFileData latestFile = null;

                lock (_syncLock)
                {
                    if (_backupScanQueue.Count > 0)
                    {
                        latestFile = _backupScanQueue[0];
                    }
                    else
                    {
                        // Waits up to five seconds or until Add pulses, so the loop checks
                        // _isRunning again at least that often.
                        Monitor.Wait(_syncLock, 5000);
                        _usersession.ScanCurrentFolderPath = string.Empty;
                    }
                }

                if (latestFile != null)
                {
                    Logging.LogNormal(string.Format("BackupFolderScanQueue now scanning: {0}", latestFile.FullDataPath));
                    try
                    {
                        using (ReaderPathLock readerPathLock = _usersession.LockPathForReading(latestFile.FullDataPath))
                        {
                            if(!readerPathLock.IsInterrupted)
                            {
                                _currentFolderScanContext = new ScanContext(readerPathLock, _usersession, _usersession.Config.IdleBackupScanDelay, _usersession.Config.BusyBackupScanDelay);
                                // Queued scans are never recursive.
                                FolderScanBase folderScanner = _usersession.MetadataHandler.GetFolderScanner(_currentFolderScanContext, _usersession, false);

                                //Perform scan on this thread
                                folderScanner.SyncScan(latestFile.FullDataPath, latestFile);
                                _currentFolderScanContext = null;
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        _usersession.LogEvent(this, string.Format("Error while locking path '{1}' for reading ({0})", e.GetType(), latestFile.FullDataPath));
                        // After a failure the folder is appended to the tail. The finally block
                        // then removes the head, so the folder moves to the back of the queue and
                        // is retried later.
                        if (Monitor.TryEnter(_syncLock, 5000))
                        {
                            try
                            {
                                _backupScanQueue.Add(latestFile);
                            }
                            finally
                            {
                                Monitor.Exit(_syncLock);
                            }
                        }
                    }
                    finally
                    {
                        // Runs after every attempt, including interrupted ones, and wakes any Add
                        // or Remove waiting on the head.
                        lock (_syncLock)
                        {
                            _backupScanQueue.RemoveAt(0);
                            _completedScanCount++;
                            Monitor.PulseAll(_syncLock);
                        }
                    }
                }
            }
        }
    }
}
