namespace Gardalia.Objects
{
    /// <summary>
    /// The kind of a change logged against an item; an int16 on the wire (Change).
    /// </summary>
    public enum ChangeType
    {
        None = 0,
        Create,
        Contents,
        Attributes,
        Delete,
        Move,
        Rename,
        Update,
        Upload,
        UploadChunk,
        Duplicate,
        Download,
        Hash,
        Property,
        New,
        Modified,
        Moved,
        Renamed,
        Remove,
        LinkModified,
        LinkRemoved,
        TransferSend
    }
}
