namespace Gardalia.Exceptions
{
    /// <summary>
    /// This exception is thrown when the size received does not match the stated size
    /// </summary>
    public class DataSizeMismatchException : GardaliaException
    {
        /// <summary>
        /// ctor
        /// </summary>
        public DataSizeMismatchException() : base() { }
    }
}
