namespace Gardalia.Exceptions
{
    /// <summary>
    /// This exception is thrown when the data does not match the file
    /// </summary>
    public class FileDataMismatchException : GardaliaException
    {
        /// <summary>
        /// ctor
        /// </summary>
        public FileDataMismatchException() : base() { }
    }
}
