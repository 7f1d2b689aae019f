/*
 * Declares the metadata handler, the widest contract in this set. It combines ILogName and
 * IRunnable with members for backup roots and backup sets, file metadata records keyed by id or
 * path, change logging, team folder permissions, encryption work and physical file access. Many
 * operations are overloaded to take either a string id or path or a GardaliaFileData, so callers
 * can act on whichever they hold. IFactory.GetMetadataHandler creates one per user session.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using Gardalia.Objects;

namespace Gardalia.Interfaces
{
    public interface IMetaDataHandler : ILogName, IRunnable
    {
        /// <summary>
        /// Server exclusions are an array and local ones a List; their element types match the
        /// parameters of SetBackupExclusions and UpdateLocalBackupExclusions respectively.
        /// </summary>
        BackupExclusion[] ServerExclusions { get; }
        List<LocalBackupExclusions> ExcludedExtensions { get; }

        string RootId { get; }
        string ExclusionExtension { get; }
        string BasePath { get; }
        /// <summary>
        /// The only settable property on this interface; all other state here is read-only to
        /// callers.
        /// </summary>
        bool MapPathCreated { get; set; }
        IBackupSet BackupSet { get; }

        string[] GetExcludedPeers();
        void WriteExcludedPeerList(string[] peers);
        /// <summary>
        /// Returns a non-generic ICollection, so callers must cast each element.
        /// </summary>
        ICollection ReadBackupRoots();
        bool CheckAndRepairInternals();

        GardaliaFileData GetBackupRootFromPath(string path);
        IBackupSetProxy CreateBackupSetProxy();

        IBackupRoot AddBackedUpFolder(GardaliaFileData backup);
        IBackupRoot RemoveBackedUpFolder(string dataPath);
        void ClearBackupRoots();

        
        void LoadBackupMetadata();
        void CommitBackupSet(IBackupSet newBackupSet);
        /// <summary>
        /// The overload with IFileProgress accepts a progress display; the one-argument form at the
        /// previous line has none.
        /// </summary>
        void CommitBackupSet(IBackupSet newBackupSet, IFileProgress progressDlg);
        void ApplyBackupSetChanges(BackupSetChanges changes, IFileProgress progressDlg);

        void MoveFileItem(GardaliaFileData fileData, GardaliaFileData newParent, string newName);
        /// <summary>
        /// The fileid and GardaliaFileData overloads take the same downloading, online and dataid
        /// values, so callers without a loaded record can pass just the id.
        /// </summary>
        void SetDownloadState(string fileid, bool downloading, bool online, long dataid);
        void SetDownloadState(GardaliaFileData fileData, bool downloading, bool online, long dataid);
        /// <summary>
        /// The resync flag is only in this overload; the single-argument form leaves that choice to
        /// the implementation.
        /// </summary>
        long GetFileSize(GardaliaFileData fileData, bool resync);
        long GetFileSize(GardaliaFileData fileData);
        void ClearFile(GardaliaFileData fileData);
        string CreatePathToObject(string path);
        GardaliaFileData CreateNewFileMetadata(string relPath, FileType type);
        GardaliaFileData CreateNewFileMetadata(GardaliaFileData fileData);

        /// <summary>
        /// The two-argument overload omits notify and leaves that choice to the implementation.
        /// </summary>
        void DeleteFileMetaData(string id, bool deleteitem, bool notify);
        void DeleteFileMetaData(string id, bool deleteitem);

        /// <summary>
        /// Only the overloads with oldname and oldparentid carry the item's previous name and
        /// parent id; each shape exists for both a path and a GardaliaFileData.
        /// </summary>
        void LogChange(string path, ChangeType type, string oldname, string oldparentid);
        void LogChange(string path, ChangeType type);
        void LogChange(GardaliaFileData fileData, ChangeType type);
        void LogChange(GardaliaFileData fileData, ChangeType type, string oldname, string oldparentid);

        void AbortRebuildThread();
        void RebuildChangeStack(bool justRebuild);
        /// <summary>
        /// Accepts either the old id string or the current GardaliaFileData record, together with
        /// the replacement id.
        /// </summary>
        void UpdateFileId(string oldid, string newid);
        void UpdateFileId(GardaliaFileData currentData, string newid);
        void UpdateMapEntry(string id, string parentid, string name, string path);
        void SwitchFileLocations(string fileid1, string fileid2);
        void MovePhysicalItem(string oldPath, string newPath);

        void CreateNewFilesystemObject(Gardalia.Objects.File file, bool downloading);
        bool FileExistsUnderParentId(string parentid, string name);
        GardaliaFileData GetMetadataByParentIdAndName(string parentid, string name);
        bool HaveChildrenChanged(GardaliaFileData fileData);
        bool HasMetaData(string path);
        bool IsDirectoryEmpty(string path);
        bool PhysicalItemExists(string path);
        bool PhysicalItemExists(GardaliaFileData fileData);
        void StoreHash(string id, string hash, uint crc, long filesize, DateTime modifiedDate);

        GardaliaFileData[] GetChildItems(GardaliaFileData fileData);
        void ShowFileAsLive(GardaliaFileData fileData);
        void ShowFileAsOnline(GardaliaFileData fileData);
        void ShowFileAsChanged(GardaliaFileData fileData);
        byte[] GetThumbnail(GardaliaFileData fileData);
        void SaveFileData(GardaliaFileData fileData);
        GardaliaFileData[] GetFilesByDataid(long dataid);
        GardaliaFileData GetFileDataByPath(string path);
        GardaliaFileData LoadFileData(string id);
        GardaliaFileData LoadFromDisk(string id);


        /// <summary>
        /// Only the path-based overload takes an explicit encryption flag; the GardaliaFileData
        /// overloads leave that to the record or implementation, and one of them also accepts an
        /// explicit path.
        /// </summary>
        Stream OpenFile(string path, bool create, bool write, bool UseEncryption);
        Stream OpenFile(GardaliaFileData fileData, bool create, bool write);
        Stream OpenFile(GardaliaFileData fileData, bool create, bool write, string path);
        void SaveFileDataReal(GardaliaFileData fileData);
        void MoveMultipleFiles(GardaliaFileData[] files, GardaliaFileData[] newParents, string[] newNames);
        string GetParentId(string path);
        string GetParentIdFromFullPath(string path);
        string GetFileIdFromPath(string path);

        bool ShouldTransfer(GardaliaFileData fileData);
        /// <summary>
        /// Entering and leaving are two separate calls rather than a disposable scope, so pairing
        /// them on every path, including exceptions, is left to the caller.
        /// </summary>
        void EnterLockedSection();
        void LeaveLockedSection();

        string GetBackupRootId(string path);
        List<string> GetIDList();
        string GetRelativePath(string path);
        string GetUserPath(string path);
        void PopulatePaths(GardaliaFileData fileData);
        void DumpDirtyIds(List<string> ids);

        string RemoveMetaExtension(string metaPath);
        /// <summary>
        /// Both sizes are returned through out parameters rather than a result object.
        /// </summary>
        void GetBackupSize(out long totalSize, out long remainingSize);
        string RetrieveSettingValue(string setting);
        void UpdateSetting(string setting, string value);
        void SetTeamFolderPermissions(List<Gardalia.Objects.TeamFolderMapping> mappings, bool fromPresync);
        bool IsPathReadonly(string path);
        /// <summary>
        /// The returnForRoot flag exists only in this overload; the single-argument form leaves
        /// that case to the implementation.
        /// </summary>
        bool IsPathReadonly(string path, bool returnForRoot);
        bool IsPathRetainedTeamFolder(string path);
        bool HasAcessToFolder(string path);
        TeamFolderPermissions GetPermissionForRootId(string rootid);
        int GetTeamFolderCount();

        string GetIconPathForDesktopIni(string path);
        void RecreateRequiredSnapshots();
        bool CheckBackupFileDetails(GardaliaFileData fileData);
        bool CheckBackupFileExists(GardaliaFileData fileData);
        bool GetBackupFileDetails(GardaliaFileData fileData, out long size, out DateTime LastWriteTime);
        /// <summary>
        /// Returns bool for success, with three ulong out values; callers should check the result
        /// before using them.
        /// </summary>
        bool GetDiskFreeSpace(out ulong freeBytes, out ulong totalBytes, out ulong totalFree);
        bool CheckPathLength(string relativePath, bool isFolder);
        Stream CreateItemOnDrive(GardaliaFileData fileData, bool isTemporary, bool addCreateObject);
        void CreateDataItem(string id, string path, FileType type);

        /// <summary>
        /// Every attribute and time parameter is nullable, so callers can pass null for any value
        /// they have no setting for.
        /// </summary>
        void SetFileAttributes(GardaliaFileData fileData, bool? Hidden, bool? ReadOnly, bool? Temporary, DateTime? CreationTime, DateTime? LastAccess, DateTime? LastWrite);
        IEnumerationContext GetEnumerationContext(string relativePath, string mask);
        List<string> GetFileNamesByRelativePath(string relativePath, string mask);
        void GetFileTimes(GardaliaFileData fileData, out DateTime CreationTime, out DateTime LastAccessTime, out DateTime LastWriteTime);
        void DeleteFilesystemItem(GardaliaFileData fileData);
        void MoveFilesystemItem(GardaliaFileData fileData, string NewName);

        IIntegrityCheckHandler GetIntegrityHandler(bool isBackup);
        bool InternalBackupExclusionCheck(GardaliaFileData fileData);
        /// <summary>
        /// isTemporary is a nullable bool, giving a third state beside true and false, and
        /// checkClientExclusions chooses whether client-side exclusions are included in the check.
        /// </summary>
        bool BackupExclusionCheck(string fullDataPath, bool isFolder, bool? isTemporary, bool checkClientExclusions);
        void DeleteBackupFileOrFolder(string path, ScanContext context);

        FolderScanBase GetFolderScanner(ScanContext context, IUserSession userSession, bool recurseSubFolders);
        bool HasChildren(GardaliaFileData fileData);
        string GetAbsolutePath(string backupPath, string path);
        void SetPartialConfig(string fileContents);
        void SetBackupExclusions(List<BackupExclusion> exclusions);

        /// <summary>
        /// Returns a bool and hands back the matching PartialUploadRule through an out parameter.
        /// </summary>
        bool ShouldAttemptPartialUpload(GardaliaFileData _filedata, out PartialUploadRule rule);
        void SetBriefcaseRootId(string rootid);
        List<string> LoadRootNodes();
        void SaveRootNodes(List<string> rootNodes);
        void RemarkFilesForDownload();
        /// <summary>
        /// GetFilesToCrypt and GetCryptoRemaining both take the same NeedEncrypting flag, so a
        /// caller can list files and measure what remains for the same direction.
        /// </summary>
        List<string> GetFilesToCrypt(bool NeedEncrypting);
        void CancelCrypto(GardaliaFileData fileData);
        void AbortCrypto(string id, string path);
        void StopCrypto();
        void StartCrypto();
        void UpdateLocalBackupExclusions(List<LocalBackupExclusions> exclusions);
        long GetCryptoRemaining(bool NeedEncrypting);
    }
}
