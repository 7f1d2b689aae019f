namespace Gardalia.Interfaces
{
    /// <summary>
    /// What the synchronisation is doing, as the status shows it.
    /// </summary>
    public enum SyncState
    {
        None,
        InSync,
        UpSync,
        DownSync,
        Both,
        Offline,
        OfflinePending
    }
}
