namespace Gardalia.Exceptions
{
    /// <summary>
    /// Thrown when an operation is attempted when the client is offline
    /// </summary>
    public class OfflineException : GardaliaException
    {
        /// <summary>
        /// ctor
        /// </summary>
        /// <param name="message"></param>
        public OfflineException(string message) : base(message) { }
    }
}
