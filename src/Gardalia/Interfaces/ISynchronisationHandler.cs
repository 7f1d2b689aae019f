/*
 * Declares the synchronisation engine, an IRunnable that owns several work queues: briefcase
 * download and upload, backup upload, backup hashing, LAN transfers and comms. It also covers
 * queueing, pausing and aborting transfers, integrity checks, pre-sync, sharing, comments, peers
 * and account queries. Its state is read through get-only properties such as queue sizes, online
 * and paused flags, current transfer objects and SyncState values, while changes go through
 * methods.
 */
using System;
using System.Collections.Generic;
using Gardalia.Objects;

namespace Gardalia.Interfaces
{
    public interface ISynchronisationHandler : IRunnable
    {
        bool MaintenanceMode { get; set; }
        /// <summary>
        /// Settable, unlike ItemsToUpSync just below, which callers can only read.
        /// </summary>
        bool ItemsToDownSync { get; set; }
        bool ItemsToUpSync { get; }
        int DownloadQueueSize { get; }
        bool DownloadsOnline { get; }
        int UploadQueueSize { get; }
        bool UploadsOnline { get; }
        int BackupUploadQueueSize { get; }
        bool BackupUploadsOnline { get; }
        int BackupHashQueueSize { get; }
        bool CommsQueueOnline { get; }
        bool BackupCommsQueueOnline { get; }

        IDataTransferObject CurrentDownload { get; }
        IDataTransferObject CurrentUpload { get; }
        IDataTransferObject CurrentBackupUpload { get; }
        bool IntegrityCheckInProcess { get; }
        SyncState SyncStatus { get; }
        SyncState SyncStatusBackup { get; }
        SyncState SyncStatusBriefcase { get; }
        bool DownloadsPaused { get; }
        bool UploadsPaused { get; }
        bool BackupUploadsPaused { get; }
        int LanTransferQueueSize { get; }

        void HashSet(GardaliaFileData fileData);
        void QueueForDownload(GardaliaFileData fileData);
        /// <summary>
        /// Returns bool and hands back the created transfer object through an out parameter;
        /// QueueForUploadNext has the same shape.
        /// </summary>
        bool QueueForDownloadNext(GardaliaFileData fileData, out IDataTransferObject download);
        bool QueueForUploadNext(GardaliaFileData fileData, out IDataTransferObject upload);

        void QueueLogObject(LogDetails log, string logpath);
        void AddEntryToStack(GardaliaFileData fileData, ChangeType type);

        /// <summary>
        /// These four pause calls take no argument, while the two comms variants below take an
        /// explicit pause flag; all six return bool.
        /// </summary>
        bool PauseP2PQueue();
        bool PauseBackupUploadQueue();
        bool PauseUploadQueue();
        bool PauseDownloadQueue();
        bool PauseBackupCommsQueue(bool pause);
        bool PauseCommsQueue(bool pause);
        void FlushBackupCommsQueue();
        void AbortHash(string id, string path);
        /// <summary>
        /// fromFilesystem is passed to each abort call below as well, so the caller always states
        /// where the abort request came from.
        /// </summary>
        void AbortUploadByPath(string path, bool fromFilesystem);
        void AbortTransfer(string id, string path, bool fromFilesystem);
        void AbortUpload(string id, bool fromFilesystem);
        /// <summary>
        /// Only the download abort takes an extra remove flag.
        /// </summary>
        void AbortDownload(string id, bool remove, bool fromFilesystem);
        bool ShouldDownloadFile(GardaliaFileData fileData, long size);
        void RePrioritize();
        void UpdateBandwidth();
        void PauseTransfers();
        void ResumeTransfers();
        /// <summary>
        /// Returns an untyped object array of the same shape AddRequeuedItems accepts, so the
        /// output of one can be passed to the other.
        /// </summary>
        Object[] MoveRequeuedItems();
        void AddRequeuedItems(Object[] items);
        /// <summary>
        /// closeOnExit is passed in by the caller, and the bool result is returned to it.
        /// </summary>
        bool RunIntegrityCheck(bool closeOnExit);
        List<AddressBookEntry> GetAddressBook();
        ShareDetails[] GetExistingShareInfo(SharedFile[] files);
        bool GetBusinessShareDetails(GardaliaFileData fileData, out ShareDetails share, out List<Account> shareAccounts);
        bool RemoveShare(GardaliaFileData[] files);
        SharedFile[] ShareFile(GardaliaFileData[] files, ShareType type, string[] addresses, string personalmessage, bool storeAddresses);
        /// <summary>
        /// Takes the same IStatusMonitor type as RemoveStatusEvents, so a monitor linked here can
        /// be unlinked with that call.
        /// </summary>
        void AssignStatusEvents(IStatusMonitor statusMonitor);
        void RemoveStatusEvents(IStatusMonitor statusMonitor);
        void ResolveConflicts(List<Conflict> conflicts);
        void UpdateP2P();
        void SetExcludedPeers(List<string> peers);
        PeerInfo[] GetPeerList();
        LinkedAccount[] GetLinkedAccounts();
        void StartPreSync(IPreSyncPanel presyncpanel);
        void FullBackupScanComplete();
        void ForceQueuesOnline();
        /// <summary>
        /// Each queue accessor returns object by index, so callers must cast the item and keep the
        /// index within the queue size reported by the matching property.
        /// </summary>
        object GetBackupUploadQueueItemAt(int index);
        object GetBriefcaseUploadQueueItemAt(int index);
        object GetBriefcaseDownloadQueueItemAt(int index);
        object GetLanTransferQueueItemAt(int index);
        void ChangePeerEnabledState(string clientIdent, bool excluded);
        /// <summary>
        /// Returns the operation strings along with the SyncState and a count through out
        /// parameters.
        /// </summary>
        string[] StatusGetLastCommOperations(out SyncState state, out int count);
        string[] StatusGetLastBackupOperations(out SyncState state, out int count);

        ShareDetails CreateBusinessShare(GardaliaFileData toShare, string sharename, ShareType sharetype, List<AddressBookEntry> users);
        bool DownSyncTree(string fileid);
        void UpdateRunningQueues();
        FileComment[] RetrieveFileComments(GardaliaFileData file);
        bool AddFileComment(GardaliaFileData fileData, string comment);
        bool RemoveFileComment(GardaliaFileData fileData, int commentId);
        void QueueNewSnapshot();
        bool UpdateClientNasCount(int nasCount);
        bool RetrieveAccountSettings(out AccountSettings accountSettings, out DeviceCount deviceCount);
        /// <summary>
        /// Position and size come back through out parameters; the briefcase variant below has the
        /// same shape.
        /// </summary>
        void GetBackupUploadPosition(out long position, out long size);
        void GetBriefcaseUploadPosition(out long position, out long size);
        void UpdateP2PUsername(string username);
        List<BackupExclusion> GetBackupExclusions();
        BillingDetailsWrapper GetBillingDetails();
    }
}
