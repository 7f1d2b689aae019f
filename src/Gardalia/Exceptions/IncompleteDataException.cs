namespace Gardalia.Exceptions
{
    /// <summary>
    /// Exception thrown when we have incomplete data
    /// </summary>
    public class IncompleteDataException : GardaliaException
    {
        /// <summary>
        /// ctor
        /// </summary>
        public IncompleteDataException() : base() { }
    }
}
