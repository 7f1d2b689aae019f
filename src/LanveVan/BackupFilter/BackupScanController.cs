using System;
using System.Threading;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using Gardalia.Objects;
using Gardalia.Common;
using Gardalia.Interfaces;

namespace LanveVan.BackupFilter
{
    /// <summary>
    /// Runs a full scan of every backup root on a timer: first after StartupScanDelay, then every
    /// BackupScanPeriod. When BackupScanFiltering is on, timer-driven scans only run inside the
    /// configured daily window.
    /// </summary>
    public class BackupScanController : IRunnable, ILogName
    {
        #region Fields
        private const string LOGNAME = "BackupScanController";

        UserSession _usersession;

        private bool IsScanning = false;

        private readonly object _scanLock = new object();

        ScanContext _foldercontext = null;

        /// <summary>
        /// Kept disarmed while a scan runs and re-armed afterwards.
        /// </summary>
        Timer WaitTimer;

        /// <summary>
        /// Starting point for NextScanDate: the startup scan time at first, then one
        /// BackupScanPeriod after each finished scan.
        /// </summary>
        private DateTime _nextscan;
        #endregion Fields

        #region Events
        public event Action<bool> OnFullScanCompleted;
        #endregion Events

        #region Properties
        /// <summary>
        /// Date time of next scheduled scan.
        /// </summary>
        /// <remarks>
        /// This property returns null for times of the day outside the scheduled scanning period.
        /// </remarks>
        public DateTime? NextScanDate
        {
            // Steps forward from _nextscan by BackupScanPeriod until the time of day falls inside
            // the window, at most 120 steps. With a 1 h period that looks 120 h ahead; with a 1
            // min period only 2 h, so a window opening later yields null.
            get
            {
                // Create the initial scan time
                DateTime nextScan = _nextscan;

                // Never stretch the value past this amount to
                // save on computing cycles if something goes wrong
                for (int i = 0; i < 120; i++)
                {
                    // Check if the time is valid
                    if (this.IsTimeValid(nextScan.TimeOfDay))
                        // Return the new time
                        return nextScan;

                    // Add the time interval, maybe it's valid on the next try
                    nextScan = nextScan.AddMilliseconds(_usersession.Config.BackupScanPeriod);
                }

                // Return null
                return null;
            }
        }
        #endregion Properties

        #region Constructors
        public BackupScanController(UserSession session)
        {
            // Store instance of usersession
            _usersession = session;

            // Handle addition of root paths and recalculate scanner timer
            // when they're added
            _usersession.MetadataHandler.BackupSet.OnBackupRootAdded += new BackupRootAddedDelegate(BackupSet_OnBackupRootAdded);
            _usersession.MetadataHandler.BackupSet.OnBackupRootRemoved += new BackupRootRemovedDelegate(BackupSet_OnBackupRootRemoved);

            //Create a timer (initially disabled)
            WaitTimer = new Timer(TimerCallback, null, Timeout.Infinite, Timeout.Infinite);

            //startup scan time..
            _nextscan = DateTime.Now.AddMilliseconds(_usersession.Config.StartupScanDelay);
        }
        #endregion Constructors

        #region Methods
        void BackupSet_OnBackupRootRemoved(IBackupRoot removedBackupRoot)
        {
        }

        /// <summary>
        /// A due time of 0 fires the timer at once. That callback still checks the time window.
        /// </summary>
        void BackupSet_OnBackupRootAdded(IBackupRoot newBackupRoot)
        {
            // Trigger a scan straight away if running
            if (Running)
                WaitTimer.Change(0, _usersession.Config.BackupScanPeriod);
        }

        /// <summary>
        /// Call when something has changed on the file
        /// server, and we need to scan new changes
        /// </summary>
        public void ScanAllNow()
        {
            // Bypasses the time window and scans on the caller's thread.
            if (!IsScanning)
                TimerCallback(false);
        }

        public void AbortScanAtPath(string path)
        {
            // Interrupts the current scan only if its locked root starts with the given path,
            // ignoring case. Aborting C:\Data stops a scan of C:\Data\Photos.
            if (_foldercontext != null && _foldercontext.PathLock.Path.StartsWith(path, StringComparison.OrdinalIgnoreCase))
                _foldercontext.PathLock.Interrupt();
        }
        /// <summary>
        /// Scan everything inside every backup path to be scanned
        /// </summary>
        private void ScanAllBackupFolders()
        {
            try
            {
                IsScanning = true;

                // Get all the backup roots
                List<string> allRootPaths = _usersession.MetadataHandler.BackupSet.BackupRootPaths.Cast<string>().ToList();

                //just in case, maybe caller wants to scan asap
                _usersession.ScanRootPathStartTime = DateTime.Now;

                //Scan now each root path that needs to be scanned
                foreach (string rootPath in allRootPaths)
                {
                    if (Running)
                    {
                        _usersession.ScanRootFolderPath = rootPath;

                        GardaliaFileData rootFolderData = _usersession.MetadataHandler.GetFileDataByPath(rootPath);
                        if (rootFolderData != null)
                        {
                            if (!Directory.Exists(rootFolderData.FullDataPath))
                            {
                                // No directory found (after a CD is ejected) so don't throw an error as this is quite normal
                                continue;
                            }

                            // The read lock is held for the whole root scan and released by the
                            // using block. A lock that comes back already interrupted skips this
                            // root.
                            using (var pathlock = _usersession.LockPathForReading(rootFolderData.FullDataPath))
                            {
                                if (!pathlock.IsInterrupted && Running)
                                {
                                    // Kept in a field so AbortScanAtPath and Stop can interrupt
                                    // the running scan.
                                    _foldercontext = new ScanContext(pathlock, _usersession, _usersession.Config.IdleBackupScanDelay, _usersession.Config.BusyBackupScanDelay);
                                    FolderScanBase scan = _usersession.MetadataHandler.GetFolderScanner(_foldercontext, _usersession, true);
                                    scan.SyncScan(rootFolderData.FullDataPath, rootFolderData);                                    
                                }
                            }
                        }
                    }
                }

                // Notify
                if (this.OnFullScanCompleted != null)
                    this.OnFullScanCompleted(true);

            }
            catch (Exception ex)
            {
                _usersession.LogEvent(this, ex.ToString());
                // Notify - fails
                if (this.OnFullScanCompleted != null)
                    this.OnFullScanCompleted(false);
            }
            finally
            {
                _usersession.ScanRootFolderPath = string.Empty;
                _usersession.ScanRootPathStartTime = DateTime.MinValue;
                IsScanning = false;
                // The next scan is measured from the end of this one.
                _nextscan = DateTime.Now.AddMilliseconds(_usersession.Config.BackupScanPeriod);
            }
        }

        /// <summary>
        /// The timer is stopped for the duration so a long scan cannot overlap the next tick. It is
        /// re-armed with a full period while the controller runs, also after an early return outside
        /// the window.
        /// </summary>
        private void TimerCallback(bool validateTime)
        {
            // Stop timer while user data is being processed
            WaitTimer.Change(Timeout.Infinite, Timeout.Infinite);

            // Another scan is already in progress; it re-arms the timer when done
            if (!Monitor.TryEnter(_scanLock)) return;

            try
            {
                // check if we can scan at this time
                if (validateTime && !CanScanNow()) return;

                        //Queue a new snapshot
                        _usersession.SynchronisationHandler.QueueNewSnapshot();

                        // Scan the backup folders
                        this.ScanAllBackupFolders();
                    }
            finally
            {
                Monitor.Exit(_scanLock);
                // Re-enable timer
                if (Running)
                    WaitTimer.Change(_usersession.Config.BackupScanPeriod, _usersession.Config.BackupScanPeriod);
            }
        }

        private void TimerCallback(Object state)
        {
            TimerCallback(true);
        }

        private bool CanScanNow()
        {
            return this.IsTimeValid(DateTime.Now.TimeOfDay);
        }

        /// <summary>
        /// With filtering off, every time is valid. Bounds are exclusive. When start &gt;= end the
        /// window wraps midnight: 22:00–06:00 accepts 23:00 and 05:00 but rejects 12:00. Equal
        /// start and end accept every time except that exact instant.
        /// </summary>
        private bool IsTimeValid(TimeSpan time)
        {
            // Check if timer values for scan are properly configured
            if (!_usersession.Config.BackupScanFiltering)
            {
                // Return success
                return true;
            }
            else
            {
                // Check time interval for filtering
                if (_usersession.Config.BackupScanStart.TimeOfDay >=
                     _usersession.Config.BackupScanEnd.TimeOfDay)
                {
                    // Return success if time within interval, observe clock
                    // rollunder
                    return (time > _usersession.Config.BackupScanStart.TimeOfDay ||
                             time < _usersession.Config.BackupScanEnd.TimeOfDay);
                }
                else
                {
                    // Return success if time within interval
                    return (time > _usersession.Config.BackupScanStart.TimeOfDay &&
                             time < _usersession.Config.BackupScanEnd.TimeOfDay);
                }
            }
        }
        #endregion Methods

        #region IRunnable Members
        private bool _isRunning;

        /// <summary>
        /// Required snapshots are recreated before the timer is armed. A failure there is logged
        /// and startup continues.
        /// </summary>
        public void Start()
        {
            _usersession.MetadataHandler.BackupSet.OnBackupRootAdded += new BackupRootAddedDelegate(BackupSet_OnBackupRootAdded);
            _usersession.MetadataHandler.BackupSet.OnBackupRootRemoved += new BackupRootRemovedDelegate(BackupSet_OnBackupRootRemoved);

            _usersession.LogEvent(this, "Starting BackupScanController");

            //Make sure we create any necissary snapshots before we start...
            try
            {
                _usersession.MetadataHandler.RecreateRequiredSnapshots();    
            }
            catch (Exception ex)
            {
                _usersession.LogEvent(this, ex.ToString());
            }
            
            // Start timers
            WaitTimer.Change(_usersession.Config.StartupScanDelay, _usersession.Config.BackupScanPeriod);

            _isRunning = true;
        }

        /// <summary>
        /// Clearing Running makes a scan in progress skip its remaining roots.
        /// </summary>
        public void Stop()
        {
            _usersession.MetadataHandler.BackupSet.OnBackupRootAdded -= new BackupRootAddedDelegate(BackupSet_OnBackupRootAdded);
            _usersession.MetadataHandler.BackupSet.OnBackupRootRemoved -= new BackupRootRemovedDelegate(BackupSet_OnBackupRootRemoved);

            _usersession.LogEvent(this, "Stopping BackupScanController");

            //Stop the scheduler
            WaitTimer.Change(Timeout.Infinite, Timeout.Infinite);

            _isRunning = false;

            // Interrupting the path lock is what ends a root scan that is already running.
            if (_foldercontext != null && _foldercontext.PathLock != null)
                _foldercontext.PathLock.Interrupt();
        }

        public bool Running
        {
            get { return _isRunning; }
            private set { _isRunning = value; }
        }

        public string LogName
        {
            get { return LOGNAME; }
        }

        public event Action<bool> OnComplete;
        #endregion Methods        
    }
}
