namespace Gardalia.Interfaces
{
    /// <summary>
    /// A folder chosen for backup, with the paths beneath it that are left out or taken back in.
    /// </summary>
    public interface IBackupRoot
    {
        string Path { get; }
        bool Hidden { get; set; }
        /// <summary>
        /// The metadata item of the root under the computer's backup folder; null until registered.
        /// </summary>
        Objects.GardaliaFileData MetaData { get; set; }
        void LoadExclusions(string filename);
        void SaveExclusions(string filename);
    }
}
