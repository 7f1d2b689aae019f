using System.Collections;
using Gardalia.Objects;

namespace Gardalia.Interfaces
{
    public delegate void BackupRootAddedDelegate(IBackupRoot root);
    public delegate void BackupRootRemovedDelegate(IBackupRoot root);
    public delegate void BackupRootUpdatedDelegate(IBackupRoot root);
    public delegate void BackupSetCommitCallback(BackupResult result);

    /// <summary>
    /// The outcome of committing a changed backup set.
    /// </summary>
    public enum BackupResult
    {
        AllSucceeded,
        SomeFailed
    }

    /// <summary>
    /// How a path stands in the backup.
    /// </summary>
    public enum BackupWatchStatus
    {
        None,
        Watched,
        WatchedWithExclusions,
        Excluded,
        ExcludedWithInclusions,
        HasWatchedChildren
    }

    /// <summary>
    /// The backup roots of this computer and the rules that decide what is backed up.
    /// </summary>
    public interface IBackupSet
    {
        ICollection BackupRoots { get; }
        ICollection BackupRootPaths { get; }
        event BackupRootAddedDelegate OnBackupRootAdded;
        event BackupRootRemovedDelegate OnBackupRootRemoved;
        event BackupRootUpdatedDelegate OnBackupRootUpdated;
        void Clear();
        bool Contains(string path);
        string IncludePathForBackup(string path);
        string ExcludePathForBackup(string path);
        bool IsIncludedForBackup(string path, bool isFile);
        BackupSetChanges DiffFrom(IBackupSet other);
    }

    /// <summary>
    /// A copy of the backup set that the user edits, then commits to the metadata handler.
    /// </summary>
    public interface IBackupSetProxy
    {
        IBackupSet BackupSet { get; }
        bool CommitNoThrow();
    }
}
