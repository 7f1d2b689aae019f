namespace Gardalia.Exceptions
{
    /// <summary>
    /// Exception thrown when the server detects invalid csrf token
    /// </summary>
    public class IntegrityCheckFailedException : GardaliaException
    {
        /// <summary>
        /// ctor
        /// </summary>
        public IntegrityCheckFailedException() : base() { }
    }
}
