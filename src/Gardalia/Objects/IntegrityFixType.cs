namespace Gardalia.Objects
{
    /// <summary>
    /// What an integrity check did to an item.
    /// </summary>
    public enum IntegrityFixType
    {
        ClientItemCreated,
        ServerItemCreated,
        PhysicalFileCreated,
        FileUpdated,
        FileDeleted,
        MovedToRecovery,
        DataLost
    }
}
