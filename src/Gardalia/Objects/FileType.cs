namespace Gardalia.Objects
{
    /// <summary>
    /// The kind of an item in the store; an int16 on the wire.
    /// </summary>
    public enum FileType
    {
        Unknown = 0,
        File = 1,
        Folder = 2
    }
}
