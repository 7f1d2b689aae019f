namespace Gardalia.Exceptions
{
    /// <summary>
    /// Exception thrown when we have no ClientIdent
    /// </summary>
    public class NoClientIdentException : GardaliaException
    {
        /// <summary>
        /// ctor
        /// </summary>
        public NoClientIdentException() : base() { }
    }
}
