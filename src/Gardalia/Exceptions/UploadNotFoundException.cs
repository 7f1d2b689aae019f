namespace Gardalia.Exceptions
{
    /// <summary>
    /// Exception thrown when an upload does not exist
    /// </summary>
    public class UploadNotFoundException : GardaliaException
    {
        /// <summary>
        /// ctor
        /// </summary>
        public UploadNotFoundException() : base() { }
    }
}
