namespace Gardalia.Exceptions
{
    /// <summary>
    /// Exception thrown when the server detects no upload for
    /// the data id you are trying to download
    /// </summary>
    public class DataNotUploadedException : GardaliaException
    {
        /// <summary>
        /// Ctor
        /// </summary>
        public DataNotUploadedException() : base() { }
    }
}
