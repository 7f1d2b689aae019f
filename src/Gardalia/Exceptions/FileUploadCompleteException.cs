namespace Gardalia.Exceptions
{
    /// <summary>
    /// Exception thrown when an upload is already complete
    /// </summary>
    public class FileUploadCompleteException : GardaliaException
    {
        /// <summary>
        /// ctor
        /// </summary>
        public FileUploadCompleteException() : base() { }
    }
}
