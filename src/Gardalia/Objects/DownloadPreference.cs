namespace Gardalia.Objects
{
    /// <summary>
    /// Whether an item of the drive is kept online only or downloaded; an int16 in the Files
    /// table, where the re-download query looks for Download (3).
    /// </summary>
    public enum DownloadPreference
    {
        None = 0,
        KeepOnline = 1,
        Download = 3
    }
}
