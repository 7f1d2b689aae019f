/*
 * Exception derived from GardaliaException that passes the given message text to its base.
 */
namespace Gardalia.Exceptions
{
    public class StorageOfflineException : GardaliaException
    {
        /// <summary>
        /// ctor
        /// </summary>
        public StorageOfflineException(string msg) : base(msg) { }
    }
}
