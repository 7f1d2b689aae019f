/*
 * Stands between callers and an IBackupSet: settings properties read and write the session config,
 * while root nodes and exclusion lists are held in memory and only written to the metadata handler
 * on Commit. Clear resets root nodes and the set; Commit saves root nodes, then local exclusions,
 * then the backup set. CommitNoThrow and CommitAsync wrap Commit, logging failures instead of
 * throwing, and the async form reports a BackupResult through a callback from a new thread.
 */
using System;
using System.Threading;
using System.Collections.Generic;
using Gardalia.Interfaces;

namespace Gardalia.Objects
{
    // Used to make sure our actual set is only acted on locally and to map any value changes to the backup set in a consistent manner.
    public class BackupSetProxy : IBackupSetProxy
    {
        private IBackupSet _backupSet;
        private IUserSession _session;
        public BackupSetProxy(IBackupSet backupSet, IUserSession session)
        {
            this._backupSet = backupSet;
            this._session = session;
            // Root nodes are loaded once here; later changes to RootNodes stay local until Commit.
            this.RootNodes = _session.MetadataHandler.LoadRootNodes();
            // With IgnoreServerExclusions set the list starts empty; otherwise it is a new list
            // copied from the handler's server exclusions, so edits to it do not touch the
            // handler's collection.
            this.ServerExclusions = session.Config.IgnoreServerExclusions ? new List<BackupExclusion>() :
                new List<BackupExclusion>(_session.MetadataHandler.ServerExclusions);
            this.ExcludedExtensions = _session.MetadataHandler.ExcludedExtensions;
        }

        #region Properties
        public IBackupSet BackupSet
        {
            get
            {
                return _backupSet;
            }
        }
        public bool ShowBackupOverlays
        {
            get
            {
                return _session.Config.ShowBackupOverlays;
            }
            set
            {
                _session.Config.ShowBackupOverlays = value;
            }
        }
        public long BackupScanPeriod
        {
            get
            {
                return _session.Config.BackupScanPeriod;
            }
            set
            {
                _session.Config.BackupScanPeriod = value;
            }
        }

        public List<String> BackupExcludedExtensions
        {
            get
            {
                // Returns a fresh copy of the config array, so adding to the returned list changes
                // nothing; assign the whole list back through the setter to change the config.
                return new List<String>(_session.Config.BackupExcludedExtensions);
            }
            set
            {
                _session.Config.BackupExcludedExtensions = value.ToArray();
            }
        }

        public bool FolderWatchersEnabled
        {
            get
            {
                return _session.Config.FolderWatchersEnabled;
            }
            set
            {
                // Goes through the session rather than writing the config like the other setters
                // do, while the getter still reads the config value.
                _session.SetFolderWatchers(value);
            }
        }

        public bool BackupScanFiltering
        {
            get
            {
                return _session.Config.BackupScanFiltering;
            }
            set
            {
                _session.Config.BackupScanFiltering = value;
            }
        }
        public DateTime BackupStartTime
        {
            get
            {
                return _session.Config.BackupScanStart;
            }
            set
            {
                _session.Config.BackupScanStart = value;
            }
        }
        public DateTime BackupEndTime
        {
            get
            {
                return _session.Config.BackupScanEnd;
            }
            set
            {
                _session.Config.BackupScanEnd = value;
            }
        }

        public List<String> RootNodes { get; set; }
        public List<BackupExclusion> ServerExclusions { get; set; }
        #endregion
        public void Clear()
        {
            // RootNodes is a settable property and may be null, hence the check; the exclusion
            // lists are left as they are.
            if (RootNodes != null)
            {
                RootNodes.Clear();
            }
            _backupSet.Clear();


        }
        public void Commit()
        {
            // The three saves run in this order; if one throws, the later ones are not reached.
            _session.MetadataHandler.SaveRootNodes(RootNodes);
            _session.MetadataHandler.UpdateLocalBackupExclusions(ExcludedExtensions);
            _session.MetadataHandler.CommitBackupSet(_backupSet);
        }
        public void Commit(IFileProgress progressDlg)
        {
                _session.MetadataHandler.SaveRootNodes(RootNodes);
                _session.MetadataHandler.UpdateLocalBackupExclusions(ExcludedExtensions);
                _session.MetadataHandler.CommitBackupSet(_backupSet, progressDlg);
        }
        public Boolean CommitNoThrow()
        {
            try
            {
                Commit();
                return true;
            }
            catch (Exception ex)
            {
                // Any exception from any of the three commit steps is logged and turned into a
                // false result.
                Gardalia.Mac.Logging.LogError(ex.ToString());
            }
            return false;
        }
        private IFileProgress _progressDlg = null;
        private BackupSetCommitCallback _callback = null;
        public void CommitAsync(IFileProgress progressDlg, BackupSetCommitCallback callback)
        {
            this._callback = callback;
            this._progressDlg = progressDlg;

            // The commit runs on a new thread, which reads the progress dialog and callback from
            // the fields set just above.
            Thread thread = new Thread(this.CommitInBackground);
            thread.Start();
        }
        // Unified progress dialog implementation
        private void CommitInBackground()
        {
            try
            {
                this.Commit(_progressDlg);
                if(_callback != null)
                {
                    // The callback is invoked on the worker thread, not on the caller's thread.
                    _callback(BackupResult.AllSucceeded);
                }
            }
            catch (Exception ex)
            {
                Gardalia.Mac.Logging.LogError(ex.ToString());
                if (_callback != null)
                {
                    _callback(BackupResult.SomeFailed);
                }
            }
        }

        public List<LocalBackupExclusions> ExcludedExtensions { get; set; }
    }
}
