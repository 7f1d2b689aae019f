namespace Gardalia.Interfaces
{
    /// <summary>
    /// Win32 file attribute bits and the write-data access right, as the drive reports and checks
    /// them.
    /// </summary>
    public static class Constants
    {
        public const uint FILE_ATTRIBUTE_READONLY = 0x00000001;
        public const uint FILE_ATTRIBUTE_HIDDEN = 0x00000002;
        public const uint FILE_ATTRIBUTE_SYSTEM = 0x00000004;
        public const uint FILE_ATTRIBUTE_DIRECTORY = 0x00000010;
        public const uint FILE_ATTRIBUTE_ARCHIVE = 0x00000020;
        public const uint FILE_ATTRIBUTE_NORMAL = 0x00000080;
        public const uint FILE_ATTRIBUTE_TEMPORARY = 0x00000100;

        public const uint FILE_WRITE_DATA = 0x00000002;
    }
}
