namespace Gardalia.Objects
{
    /// <summary>
    /// Which watermark a server time belongs to; sent as an IntWrapper.
    /// </summary>
    public enum ServerTimeType
    {
        Sync = 1,
        Downloads = 2,
        Sharing = 3
    }
}
