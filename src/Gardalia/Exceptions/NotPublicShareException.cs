namespace Gardalia.Exceptions
{
    /// <summary>
    /// Exception thrown when a requested share is not a public share
    /// </summary>
    public class NotPublicShareException : GardaliaException
    {
        /// <summary>
        /// ctor
        /// </summary>
        public NotPublicShareException() : base() { }
    }
}
