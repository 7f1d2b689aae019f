namespace Gardalia.Exceptions
{
    /// <summary>
    /// Exception thrown when the server detects the passed in Data id
    /// does not exist
    /// </summary>
    public class DataNotFoundException : GardaliaException
    {
        /// <summary>
        /// ctor
        /// </summary>
        public DataNotFoundException() : base() { }
    }
}
