namespace Gardalia.Objects
{
    /// <summary>
    /// What this user may do in a team folder; an int16 on the wire (TeamFolderMapping).
    /// </summary>
    public enum TeamFolderPermissions
    {
        None = 0,
        ReadOnly = 1,
        ReadWrite = 2,
        Retain = 3
    }
}
