namespace Gardalia.Objects
{
    /// <summary>
    /// A file extension that the backup leaves out on this computer (LocalExclusions.dat and the
    /// LocalBackupExclusions table).
    /// </summary>
    public class LocalBackupExclusions
    {
        public string Extension { get; set; }
        public string Description { get; set; }
        public bool IsSystem { get; set; }
        public string LocalisationKey { get; set; }
    }
}
