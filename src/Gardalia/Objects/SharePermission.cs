namespace Gardalia.Objects
{
    /// <summary>
    /// What the people an item is shared with may do; an int16 on the wire.
    /// </summary>
    public enum SharePermission
    {
        None = 0,
        ReadOnly = 1,
        ReadWrite = 2
    }
}
