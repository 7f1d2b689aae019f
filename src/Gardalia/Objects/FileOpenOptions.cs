namespace Gardalia.Objects
{
    /// <summary>
    /// What opening a drive file does when it is not stored locally.
    /// </summary>
    public enum FileOpenOptions
    {
        OpenLocal = 0,
        OpenOnline = 1,
        UploadNow = 2
    }
}
