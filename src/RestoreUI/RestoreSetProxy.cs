/*
 * Wraps an IRestoreSet and an optional scheduled time, where null means no schedule. Both Commit
 * overloads do nothing here, so CommitNoThrow returns true. CommitAsync stores the progress dialog
 * and callback in fields and then runs CommitInBackground on a new thread. That thread reports
 * AllSucceeded or SomeFailed through the callback.
 */
using System;
using static RestoreUI.Common;
using Gardalia.Interfaces;
using RestoreUI.Interfaces;
using System.Threading;

namespace RestoreUI
{
    public class RestoreSetProxy : IRestoreSetProxy
    {
        public IRestoreSet RestoreSet
        {
            get { return restoreSet; }
        }

        /// <summary>
        /// The getter returns the value stored by the setter; null means no restore is scheduled.
        /// </summary>
        public DateTime? ScheduledRestoreTime
        {
            get { return ScheduledRun; }
            set
            {
                ScheduledRun = value;
            }
        }

        private RestoreSetCommitCallback Callback = null;

        private IFileProgress ProgressDlg = null;

        DateTime? ScheduledRun = null;

        private IRestoreSet restoreSet;

        public RestoreSetProxy(IRestoreSet RestoreSet)
        {
            this.restoreSet = RestoreSet;
        }

        public void Commit()
        {
        }

        public void Commit(IFileProgress ProgressDlg)
        {
        }

        public bool CommitNoThrow()
        {
            try
            {
                Commit();
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// The fields are read later by the background thread. A second call made before the first
        /// thread reads them replaces its dialog and callback.
        /// </summary>
        public void CommitAsync(IFileProgress ProgressDlg, RestoreSetCommitCallback Callback)
        {
            this.Callback = Callback;
            this.ProgressDlg = ProgressDlg;

            Thread BackgroundCommit = new Thread(this.CommitInBackground);
            BackgroundCommit.Start();
        }

        /// <summary>
        /// Runs on the background thread, so the callback is invoked there rather than on the
        /// caller's thread. Any exception is reported as SomeFailed instead of propagating.
        /// </summary>
        private void CommitInBackground()
        {
            try
            {
                Commit(ProgressDlg);
                if (Callback != null)
                {
                    Callback(RestoreResult.AllSucceeded);
                }
            }
            catch (Exception)
            {
                if (Callback != null)
                {
                    Callback(RestoreResult.SomeFailed);
                }
            }
        }
    }
}
