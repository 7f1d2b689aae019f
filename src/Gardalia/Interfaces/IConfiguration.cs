/*
 * Declares two contracts: IConfiguration, a broad set of client settings and related operations,
 * and IStatusDisplay, a set of setters for sync, download and upload progress. IConfiguration
 * mixes settable values with get-only ones, so callers can change values such as Password but can
 * only read others, such as Username, the server address and port, and the many delay timings.
 * Several time-like values are raw byte arrays rather than DateTime. Paired methods such as
 * CommitSyncTime and DeleteLastSyncTime, or the Increase and Reset interval methods, take no
 * arguments, so whatever they record or adjust is held by the implementation.
 */
using System;
using System.Collections;
using Gardalia.Objects;
using Gardalia.SocketClient;

namespace Gardalia.Interfaces
{
    public interface IConfiguration
    {
        bool ShowTeamFolders { get; set; }
        bool FolderWatchersEnabled { get; set; }
        bool EncryptTransfers { get; set; }
        int BrandID { get; set; }
        string BaseDomain { get; set; }
        string SupportEmail { get; set; }
        bool AllowBriefcase { get; set; }
        bool AllowBackup { get; set; }
        bool AllowSharing { get; set; }
        bool EnableBackup { get; set; }
        bool EnableBriefcase { get; set; }
        /// <summary>
        /// Read-only through this interface, unlike DriveLetter, which callers can assign.
        /// </summary>
        bool HasLDrive { get; }
        int AccountId { get; set; }
        AccountType AccountType { get; set; }
        bool EnableP2P { get; set; }
        bool IsValid { get; }
        int SyncInterval { get; }
        int BackupPositionInterval { get; }
        /// <summary>
        /// Stored as a raw byte array rather than a DateTime, so reader and writer must agree on
        /// its encoding; the same holds for the other byte[] time values below.
        /// </summary>
        byte[] SyncStart { get; set; }
        byte[] DownloadStart { get; set; }
        string Password { get; set; }
        string Username { get; }
        string DriveLetter { get; set; }
        int FSThreads { get; set; }
        string CacheFolder { get; set; }
        bool IsDevelopment { get; set; }
        string CacheName { get; set; }
        string ClientIdent { get; set; }
        string Priority { get; set; }
        string FirstName { get; set; }
        string LastName { get; set; }

        /// <summary>
        /// No setter is declared, unlike LastDownSyncShares just below, so callers of this
        /// interface cannot assign it directly.
        /// </summary>
        byte[] LastDownSync { get; }
        byte[] LastDownSyncShares { get; set; }
        byte[] LastDownload { get; }
        bool DidShutdownCorrectly { get; }
        long ThrottleBytesUp { get; set; }
        long ThrottleBytesDown { get; set; }
        bool AutoResolve { get; set; }
        bool DisableTransfer { get; set; }
        bool AutoDownload { get; set; }
        byte[] PreSyncTime { get; set; }
        FileOpenOptions OpenOnlineFilePreference { get; set; }
        byte[] IntegritySyncTime { get; set; }
        string[] OnlineExcludedExts { get; set; }
        string[] LocalExcludedExts { get; set; }
        bool StoreLocally { get; set; }
        long OnlineLowerLimit { get; set; }
        long OnlineUpperLimit { get; set; }
        long LocalLowerLimit { get; set; }
        long LocalUpperLimit { get; set; }
        bool ShowHashing { get; set; }
        bool FirstRun { get; set; }
        bool ClearUpload { get; set; }
        int DownloadConnections { get; set; }
        int UploadConnections { get; set; }
        bool UseMultipleConnections { get; set; }
        int BackupScanDelay { get; }
        bool IsNet2Installed { get; }
        bool IsNet3Installed { get; }
        bool IsNet35Installed { get; }
        bool IsNet4Installed { get; }
        string ComputerIdentifier { get; }
        string HostName { get; }
        string OSVersion { get; }
        string Processor { get; }
        string Memory { get; }
        string HDD { get; }
        string IP { get; }
        string TransferServerAddress { get; }
        int TransferServerPort { get; }
        string ServerAddress { get; }
        /// <summary>
        /// Nullable, unlike TransferServerPort, so callers must handle a missing value before using
        /// it as a port.
        /// </summary>
        int? ServerPort { get; }
        ProxyType ProxyType { get; set; }
        string ProxyUsername { get; set; }
        string ProxyPassword { get; set; }
        string ProxyAddress { get; set; }
        int ProxyPort { get; set; }

        int DirtyFileScanLastIndex { get; set; }
        /// <summary>
        /// Paired with the plain int DirtyFileScanLastIndex, which has no null state of its own to
        /// signal absence.
        /// </summary>
        bool DirtyFileScanLastIndexExists { get; }

        bool ShowBackupOverlays { get; set; }
        /// <summary>
        /// Nullable, so the no-schedule case is represented by null rather than by a sentinel
        /// DateTime.
        /// </summary>
        DateTime? ScheduledBackupScanTime { get; set; }

        string[] BackupExcludedExtensions { get; set; }

        bool VSSDisabled { get; }
        int ClientLimit { get; set; }
        int NasLimit { get; set; }

        int IdleWait { get; }
        int IdleCheck { get; }
        int IdleRebuildDelay { get; }
        int BusyRebuildDelay { get; }
        int IdleBackupScanDelay { get; }
        int BusyBackupScanDelay { get; }
        int IdleHashDelay { get; }
        int BusyHashDelay { get; }
        bool DelayHashWhenEmpty { get; }
        int IdleCommsDelay { get; }
        int BusyCommsDelay { get; }
        int IdleTransferDelay { get; }
        int BusyTransferDelay { get; }
        int StartupScanDelay { get; }
        string DelayTimes { get; }
        string ExePath { get; }

        long BackupScanPeriod { get; set; }
        DateTime BackupScanStart { get; set; }
        DateTime BackupScanEnd { get; set; }
        bool BackupScanFiltering { get; set; }
        DateTime? LastFullScan { get; set; }

        ConflictResolutionType ResolveSyncConflict { get; set; }
        ConflictResolutionType ResolveDataConflict { get; set; }

        bool TransferTimeFiltering { get; set; }
        DateTime TransferFilterStart { get; set; }
        DateTime TransferFilterEnd { get; set; }

        int LogBuffersize { get; set; }
        int StackWorkerDelay { get; }

        bool IgnoreServerExclusions { get; }

        bool EncryptNewFiles { get; set; }

        byte[] EncKey { get ; }
        BillingDetailsWrapper BillingDetails { get; set; }

        /// <summary>
        /// Returns a non-generic Hashtable, so keys and values come back as object and must be cast
        /// by the caller.
        /// </summary>
        Hashtable PackageSettings();
        void CommitSyncTime();
        void DeleteLastSyncTime();
        void CommitDownloadTime();
        void SetStartupValue();
        void SetShutdownValue();
        void SetFinishedPreSync();
        void DeletePreSyncTime();
        void SetFinishedIntegritySync();
        /// <summary>
        /// Each Increase, Decrease and Reset method returns an int, so the caller gets the
        /// resulting value directly; only the sync interval also has a Decrease method and a
        /// SyncInterval getter, and the share, download and upload intervals are exposed only
        /// through these return values.
        /// </summary>
        int IncreaseShareInterval();
        int ResetShareInterval();
        int IncreaseDownloadInterval();
        int ResetDownloadInterval();
        int IncreaseUploadInterval();
        int ResetUploadInterval();
        int IncreaseSyncInterval();
        int DecreaseSyncInterval();
        int ResetSyncInterval();
        bool UserKeyExists(string username);
        void CreateVistaShortcut();
        /// <summary>
        /// Overload of the parameterless CreateVistaShortcut that lets the caller supply a path.
        /// </summary>
        void CreateVistaShortcut(string path);
    }

    /// <summary>
    /// Item text and percent setters come in pairs numbered 1 and 2 for both download and upload,
    /// while sync has a single item setter that also takes a SyncDirection.
    /// </summary>
    public interface IStatusDisplay
    {
        void SetNumberOfSyncItems(int items);
        void SetNumberOfDownloadItems(int items);
        void SetNumberOfUploadItems(int items);
        void SetCurrentSyncItem(string text, SyncDirection direction);
        void SetCurrentDownloadItem1(string text);
        void SetCurrentUploadItem1(string text);
        void SetCurrentDownloadItem2(string text);
        void SetCurrentUploadItem2(string text);
        void SetCurrentUploadPercent1(int percent);
        void SetCurrentDownloadPercent1(int percent);
        void SetCurrentUploadPercent2(int percent);
        void SetCurrentDownloadPercent2(int percent);
    }
}
