namespace Gardalia.Objects
{
    /// <summary>
    /// Where the files of the drive are kept, chosen in the welcome.
    /// </summary>
    public enum CacheOption
    {
        StoreLocal = 0,
        StoreOnline = 1,
        StoreSmallLocal = 2
    }
}
