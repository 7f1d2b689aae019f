namespace Gardalia.Exceptions
{
    /// <summary>
    /// Exception thrown when a user signs up with a site that already exists
    /// </summary>
    public class SubdomainInUseException : GardaliaException
    {
        /// <summary>
        /// ctor
        /// </summary>
        public SubdomainInUseException() : base() { }
    }
}
