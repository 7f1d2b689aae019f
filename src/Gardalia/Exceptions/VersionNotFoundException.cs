namespace Gardalia.Exceptions
{
    /// <summary>
    /// Exception thrown when a version cannot be found
    /// </summary>
    public class VersionNotFoundException : GardaliaException
    {
        /// <summary>
        /// ctor
        /// </summary>
        public VersionNotFoundException() : base() { }
    }
}
