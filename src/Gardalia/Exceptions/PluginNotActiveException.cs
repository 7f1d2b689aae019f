namespace Gardalia.Exceptions
{
    /// <summary>
    /// This exception is thrown when we are using an inactive plugin (one that does not support download while uploading)
    /// </summary>
    public class PluginNotActiveException : GardaliaException
    {
        /// <summary>
        /// ctor
        /// </summary>
        public PluginNotActiveException() : base() { }
    }
}
