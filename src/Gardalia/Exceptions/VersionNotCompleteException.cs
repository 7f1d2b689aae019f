namespace Gardalia.Exceptions
{
    /// <summary>
    /// Exception thrown when the version does not have thumbnail data
    /// </summary>
    public class VersionNotCompleteException : GardaliaException
    {
        /// <summary>
        /// ctor
        /// </summary>
        public VersionNotCompleteException() : base() { }
    }
}
