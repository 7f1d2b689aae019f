namespace Gardalia.Objects
{
    /// <summary>
    /// Why a client item and a server item cannot both stand.
    /// </summary>
    public enum ConflictType
    {
        Unknown = 0,
        Content,
        Name,
        Parent,
        Type,
        TypeConflict,
        LocationClash,
        SingleLocationClash,
        DeleteLocationClash,
        DuplicateFile,
        DuplicateFolder
    }
}
