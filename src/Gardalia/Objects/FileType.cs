/// <summary>
/// The kind of an item in the store; an int16 on the wire.
/// It stands in the global namespace, as its users share no other.
/// </summary>
public enum FileType
{
    Unknown = 0,
    File = 1,
    Folder = 2
}
