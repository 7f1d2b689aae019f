using System;
using System.Collections.Generic;
using Gardalia.Communications;
using Gardalia.Objects;

namespace Gardalia.Interfaces
{
    /// <summary>
    /// The signed-in session as the handlers, queues and sync objects see it: its configuration,
    /// handlers, account and the services it offers them.
    /// </summary>
    public interface IUserSession
    {
        IConfiguration Config { get; }
        IMetaDataHandler MetadataHandler { get; }
        ISynchronisationHandler SynchronisationHandler { get; }
        IDownloadHandler DownloadHandler { get; }
        FilesystemBase FileSystem { get; }
        IFilesystemTools FilesystemTools { get; }
        ICoordinator Coordinator { get; }
        LanveVan.UIHandler UIHandler { get; }
        Account Account { get; }
        long ClientVersion { get; }
        long LatestVersion { get; }
        bool UpdateAvailable { get; }
        bool IntegrityRequired { get; }
        bool IsPresyncing { get; }
        bool HasConflicts { get; }
        MachineIdleState IdleState { get; set; }

        void LogEvent(object sender, string evt);
        void LogEvent2(string evt);
        void LogEvent3(string evt);
        void LogEvent4(string evt);
        string GetResourceString(string resourceName, string defaultValue);
        void ShowNotification(string msg, ToolTipIcon tipIcon);
        void ShowNotification(string msg, ToolTipIcon tipIcon, Action<bool> onclick);
        void AddConflict(ConflictFile clientFile, string clientnamesuggestion, ConflictFile serverFile, string servernamesuggestion, ConflictType type, Change[] clientChanges);
        void SetAccount(Account account, AccountSettings settings, ThumbnailData data);
        void AuthenticationFailed(int msgcode, Account acc);
        void HandleUpdateMessage(Message message);
        void IntegrityCheckDelegate(bool val);
        void RestartIntegrity();
        void RebuildChangeStack(bool forceRebuild);
        void RebuldChangeStackFinished();
        void AbortBackupAtPath(string path);
        void NotifyBackedUpFoldersChanged();
        void SetFolderWatchers(bool val);
        Dictionary<string, int> LoadPriority();
        LogDetails PrepareLogsForUpload(Action<double> SetProgress, string message, out string path);
        ComputerDetails GetComputerDetails();
        bool GetDiskFreeSpace(string basePath, out ulong freeBytes, out ulong totalBytes, out ulong totalFree);
        void ShowStatus();
        void ShowSendLogDialog();
        void ShowManageBackups();
        void ShowShareDialog(List<GardaliaFileData> fileList);
        void OpenWebPortal();
        void Stop();
    }
}
