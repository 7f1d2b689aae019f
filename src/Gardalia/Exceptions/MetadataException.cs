namespace Gardalia.Exceptions
{
    /// <summary>
    /// This exception is thrown when the client detects an inconsistency in the metadata that is unfixable
    /// </summary>
    public class MetadataException : GardaliaException
    {
        /// <summary>
        /// Needs a message describing the inconsistency found.
        /// </summary>
        public MetadataException(string message) : base(message) { }
    }
}
