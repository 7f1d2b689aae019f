namespace Gardalia.Exceptions
{
    /// <summary>
    /// Exception thrown when storage node is reported down when trying to connect tto it
    /// </summary>
    public class StorageNotOnlineException : GardaliaException
    {
        /// <summary>
        /// ctor
        /// </summary>
        public StorageNotOnlineException() : base() { }
    }
}
