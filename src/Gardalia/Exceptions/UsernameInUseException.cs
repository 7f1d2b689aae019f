namespace Gardalia.Exceptions
{
    /// <summary>
    /// Exception thrown when a user signs up with a username that already exists
    /// </summary>
    public class UsernameInUseException : GardaliaException
    {
        /// <summary>
        /// ctor
        /// </summary>
        public UsernameInUseException() : base() { }
    }
}
