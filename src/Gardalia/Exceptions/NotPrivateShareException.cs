namespace Gardalia.Exceptions
{
    /// <summary>
    /// Exception thrown when a requested share is not a private share
    /// </summary>
    public class NotPrivateShareException : GardaliaException
    {
        /// <summary>
        /// ctor
        /// </summary>
        public NotPrivateShareException() : base() { }
    }
}
