namespace Gardalia.Objects
{
    /// <summary>
    /// Whether the user has left the machine idle long enough for heavier background work; Unknown
    /// while the user is active.
    /// </summary>
    public enum MachineIdleState
    {
        Unknown = 0,
        Idle = 1
    }
}
