/*
 * Shared constants for file naming, working folder names, timeouts and fixed root identifiers used
 * in file-system access.
 */
using System.IO;

namespace Gardalia.Objects
{
    /// <summary>
    /// Constants used by the client in relation to files and file system accesses.
    /// </summary>
    public class FileSystemConstants
    {
        /// <summary>
        /// Extensions include the leading dot, so they can be appended directly to a file name.
        /// </summary>
        public const string META_EXTENSION = ".ldmeta";
        public const string ONLINE_EXTENSION = ".ld";
        public const string PATH_MAP_FOLDER = "$LDMAP$";
        public const string PATH_BACKUP_FOLDER = "$LDBACK$";
        public const string PATH_TMP_FOLDER = "$LDTMP$";
        public const string PATH_LOG_FOLDER = "$LOGS$";
        public const string PATH_MAC_FOLDER = "$LDMAC$";

        public const int COPY_DATA_LENGTH = 35;

        /// <summary>
        /// Built at run time from the platform separator, "\" on Windows and "/" elsewhere, which
        /// is why it is static readonly rather than const.
        /// </summary>
        public static readonly string ROOTCHAR = Path.DirectorySeparatorChar + "";
        public const int FS_TIMEOUT = 60000;

        public const string BACKUP_ROOT_ID = "11111111111111111111111111111111";
        
        public const string TEAM_FOLDER_ROOTID =     "33333333333333333333333333333333";
        public const string USERS_ROOTID =           "22222222222222222222222222222222";
        
        public const int MAX_PATH = 259;
    }
}
