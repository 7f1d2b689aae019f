/*
 * Declares the contracts for a restore: callbacks for download, scan and entry-read progress plus
 * an IsAborting flag, a proxy that wraps an IRestoreSet with a scheduled time and several ways to
 * commit it, and the restore set itself, which raises leaf events and answers path and
 * watch-status queries.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using static RestoreUI.Common;
using Gardalia.Interfaces;

namespace RestoreUI.Interfaces
{
    public interface IRestoreProgress
    {
        void OnFileDownloadStart(object sender, FileDownloadChunkEventArgs e);
        void OnFileDownloadComplete(object sender, FileDownloadCompleteEventArgs e);
        void OnFileDownloadChunk(object sender, FileDownloadChunkEventArgs e);
        void OnScanComplete(object sender, ScanCompleteEventArgs e);
        void OnRestoreEntryRead(object sender, RestoreEntryReadEventArgs e);
        /// <summary>
        /// Unlike the other callbacks, this one receives the File directly instead of an EventArgs
        /// type.
        /// </summary>
        void OnClearBrokenDownload(object sender, File file);
        bool IsAborting
        {
            get;
        }
    }

    public interface IRestoreSetProxy
    {
        IRestoreSet RestoreSet { get; }
        DateTime? ScheduledRestoreTime { get; set; }
        void Commit();
        void Commit(IFileProgress ProgressDlg);
        bool CommitNoThrow();
        /// <summary>
        /// Returns void, so the outcome can reach the caller only through the callback, whose
        /// delegate in RestoreSet.cs receives a RestoreResult.
        /// </summary>
        void CommitAsync(IFileProgress progressDlg, RestoreSetCommitCallback Callback);
    }

    public interface IRestoreSet
    {
        ICollection Values { get; }
        event RestoreLeafAddedDelegate OnRestoreLeafAdded;
        event RestoreLeafRemovedDelegate OnRestoreLeafRemoved;
        event RestoreLeafAddExclusiveDelegate OnRestoreLeafAddExclusive;
        bool IncludePathForRestore(File File, string Path);
        void ClearRestoreSet();
        int TotalPathCount();
        RestoreWatchStatus GetWatchStatus(string ID, string Path);
    }
}
