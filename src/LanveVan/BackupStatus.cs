namespace LanveVan
{
    /// <summary>
    /// How a path stands in the backup, as the session reports it.
    /// </summary>
    public enum BackupStatus
    {
        NotBackedUp,
        BackingUp,
        BackedUp,
        Excluded
    }
}
