namespace Gardalia.Exceptions
{
    /// <summary>
    /// The exception thrown when trying to load a plugin that we don't have
    /// </summary>
    public class PluginNotFoundException : GardaliaException
    {
        /// <summary>
        /// ctor
        /// </summary>
        public PluginNotFoundException() : base() { }
    }
}
