/*
 * Declares file-system helpers: notifications for added, removed, moved and changed items, each
 * with a folder flag and a NotifyCbFs flag; move, delete and set-attribute calls that report
 * success as bool; a raw uint attribute getter; and a masked directory iterator.
 */
using Gardalia.Objects;

namespace Gardalia.Interfaces
{
    public interface IFilesystemTools
    {
        void NotifyFileAdded(string path, bool isFolder, bool NotifyCbFs);
        void NotifyFileRemoved(string path, bool isFolder, bool NotifyCbFs);
        void NotifyFileMoved(string oldpath, string newpath, bool isfolder, bool NotifyCbFs);
        void NotifyFileChanged(string path, bool isfolder, bool NotifyCbFs);
        void SetHiddenAndSystem(string path, bool IsDirectory);
        /// <summary>
        /// Used to find all files in a physical folder.
        /// </summary>
        DirectoryIterator GetDirectoryIterator(string path, string mask);
        bool MoveFile(string oldpath, string newpath);
        bool DeleteFile(string path);
        uint GetFileAttributes(string path);
        bool SetFileAttributes(string path, uint attributes);
    }
}
