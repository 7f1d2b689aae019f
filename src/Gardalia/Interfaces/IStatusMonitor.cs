/*
 * Declares the status window contract. Callers push state into it: online and paused flags per
 * queue, current transfers, hashing progress and queue additions. It raises events when it needs
 * data or the user acts. Delegate-typed events let it ask its owner on demand for top queue items,
 * scan details, last operations, queue size and queue positions, while plain EventHandler events
 * carry pause, defer, cancel and scan commands. ISynchronisationHandler.AssignStatusEvents and
 * RemoveStatusEvents take an IStatusMonitor to link a handler to the window. Handle,
 * InvokeRequired and the Invoke overloads have the same signatures as the Windows Forms Control
 * members, so callers on other threads can check InvokeRequired and route updates through Invoke.
 */
using System;
using Gardalia.Objects;
using System.ComponentModel;

namespace Gardalia.Interfaces
{
    /// <summary>
    /// Used for communicating with status display
    /// </summary>
    public interface IStatusMonitor
    {
        /// <summary>
        /// These flags are settable here, while ISynchronisationHandler exposes matching online and
        /// paused flags only as read-only properties.
        /// </summary>
        bool SyncOnline { get; set; }
        bool LanTransferOnline { get; set; }
        bool DownloadsOnline { get; set; }
        bool UploadsOnline { get; set; }
        bool BackupUploadsOnline { get; set; }
        bool DownloadsPaused { get; set; }
        bool UploadsPaused { get; set; }
        bool BackupUploadsPaused { get; set; }
        bool LanTransfersPaused { get; set; }
        string Title { get; set; }
        IntPtr Handle { get; }
        bool InvokeRequired { get; }

        event GetLastOperationsDelegate OnGetLastBriefcaseOperations;
        event GetLastOperationsDelegate OnGetLastBackupOperations;

        event GetTopTransferObjectsDelegate OnGetTopUploadObjects;
        event GetTopTransferObjectsDelegate OnGetTopDownloadObjects;
        event GetTopTransferObjectsDelegate OnGetTopBackupUploadObjects;
        event GetTopTransferObjectsDelegate OnGetTopLanDownloads;
        event GetScanDetailsDelegate OnGetScanDetails;
        event GetQueueSizeDelegate OnGetBackupHashQueueSize;
        event EventHandler OnPauseUploads;
        event EventHandler OnPauseBackupUploads;
        event EventHandler OnPauseDownloads;
        event EventHandler OnPauseLanTransfers;

        event EventHandler OnDeferBackupUpload;
        event EventHandler OnCancelBackupUpload;

        event EventHandler OnDeferBriefcaseUpload;
        event EventHandler OnCancelBriefcaseUpload;

        event EventHandler OnDeferBriefcaseDownload;
        event EventHandler OnCancelBriefcaseDownload;

        event EventHandler Closed;
        /// <summary>
        /// CancelEventHandler lets a subscriber set Cancel on the event arguments to stop the
        /// close, whereas Closed reports that the close has already happened.
        /// </summary>
        event CancelEventHandler Closing;
        event EventHandler OnPerformScan;
        event GetTransferQueuePosition OnGetBriefcaseDownloadPosition;
        event GetTransferQueuePosition OnGetBriefcaseUploadPosition;
        event GetTransferQueuePosition OnGetBackupUploadPosition;

        void SetCurrentDownload(IDataTransferObject download, int itemcount);
        void SetCurrentUpload(IDataTransferObject upload, int itemcount);
        /// <summary>
        /// Each queue-addition call carries the transfer and its index in that queue.
        /// </summary>
        void ItemAddedToBackupUploadQueue(IDataTransferObject transfer, int index);
        void ItemAddedToBriefcaseUploadQueue(IDataTransferObject transfer, int index);
        void ItemAddedToBriefcaseDownloadQueue(IDataTransferObject transfer, int index);
        void SetCurrentBackupUpload(IDataTransferObject upload, int itemcount);
        /// <summary>
        /// Large and small hashing are reported separately, and each call carries a backup flag to
        /// tell the two pipelines apart.
        /// </summary>
        void SetLargeHashingFile(string filename, bool backup);
        void SetSmallHashingFile(string filename, bool backup);
        void SetLargeHashingProgress(string filename, int percent, long currentsize, long totalsize, bool backup);
        void SetSmallHashingProgress(string filename, int percent, long currentsize, long totalsize, bool backup);
        void SetP2PDownload(IDataTransferObject download, int itemcount);
        void SetP2PUpload(IDataTransferObject upload);

        /// <summary>
        /// Restores the minimised window to normal
        /// </summary>
        void ShowWindow(int num);

        /// <summary>
        /// Both Invoke overloads return object, so callers must cast any result of the marshalled
        /// delegate.
        /// </summary>
        object Invoke(Delegate method);
        object Invoke(Delegate method, params object[] args);
        void Close();
    }
}
