namespace Gardalia.Objects
{
    /// <summary>
    /// How a conflict is resolved; the host answers with these values.
    /// </summary>
    public enum ConflictResolutionType
    {
        Unknown = 0,
        TakeClient = 1,
        TakeServer = 2,
        MoveClient = 3,
        MoveServer = 4,
        CreateDuplicate = 5
    }
}
