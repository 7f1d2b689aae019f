namespace Gardalia.Exceptions
{
    /// <summary>
    /// Exception thrown when a file cannot be found
    /// </summary>
    public class FileNotFoundException : GardaliaException
    {
        /// <summary>
        /// ctor
        /// </summary>
        public FileNotFoundException() : base() { }
    }
}
