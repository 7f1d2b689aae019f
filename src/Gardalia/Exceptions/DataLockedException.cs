namespace Gardalia.Exceptions
{
    /// <summary>
    /// Excetion thrown when the server detects the passed in Data id
    /// has incomplete uploads associated with it
    /// </summary>
    public class DataLockedException : GardaliaException
    {
        /// <summary>
        /// ctor
        /// </summary>
        public DataLockedException() : base() { }
    }
}
