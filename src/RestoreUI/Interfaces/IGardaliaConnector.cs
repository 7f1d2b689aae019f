using static RestoreUI.Common;

namespace RestoreUI.Interfaces
{
    /// <summary>
    /// The restore library's way to the backup service: sign in, list the backed-up computers,
    /// folders and versions, and download a file.
    /// </summary>
    public interface IGardaliaConnector
    {
        string LiveServer { get; set; }
        bool ShowDeleted { get; set; }
        bool ShowDeletedComputers { get; set; }
        bool CheckCredentials(string Username, string Password);
        bool BuildRestoreTree(string ParentID, ref File List, ObjectType Type, bool Recursive, bool Threaded, IRestoreProgress Callback);
        void GetAllVersions(string ID, ref File File, bool Threaded);
        void GetFileDataByID(File File, bool Threaded, IRestoreProgress Callback);
        void Reset();
    }

    /// <summary>
    /// A file or folder chosen for restore, and where it goes.
    /// </summary>
    public interface IRestoreObject
    {
        File File { get; }
        string Path { get; }
        string ID { get; }
    }

    /// <summary>
    /// The progress of restoring one file.
    /// </summary>
    public interface IFileProgressCallback : IRestoreProgress
    {
    }

    /// <summary>
    /// The progress of restoring a folder: the files of the set one by one into the target folder.
    /// </summary>
    public interface IFolderProgressCallback : IRestoreProgress
    {
        string GardaliaFolderID { get; }
        string TargetRestorePath { get; }
        void Begin();
        void End();
        void SetRangeComplete(int minimum, int maximum);
        void IncrementComplete(int val);
    }
}
