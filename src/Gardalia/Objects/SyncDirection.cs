/// <summary>
/// Which way a conversation moves data. It stands in the global namespace: its users share no other namespace.
/// </summary>
public enum SyncDirection
{
    Unknown,
    Up,
    Down,
    Sync,
    Information,
    LiveDown,
    BackupDown
}
