/// <summary>
/// The kind of a change logged against an item; an int16 on the wire (Change) and in the
/// ChangeLogs table. The order matters: Change.IsStructural counts the values below 5, and
/// the changed-children query leaves out 7 (Download), which is no local change.
/// It stands in the global namespace, as its users share no other.
/// </summary>
public enum ChangeType
{
    Create = 0,
    Delete = 1,
    Move = 2,
    Rename = 3,
    Remove = 4,
    Update = 5,
    Contents = 6,
    Download = 7,
    Upload = 8,
    UploadChunk = 9,
    Attributes = 10,
    Duplicate = 11,
    Hash = 12,
    Property = 13,
    New = 14,
    Modified = 15,
    Moved = 16,
    Renamed = 17,
    LinkModified = 18,
    LinkRemoved = 19,
    TransferSend = 20
}
