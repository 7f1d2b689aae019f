/*
 * Exception derived from GardaliaException that passes the given message text straight to its
 * base.
 */
namespace Gardalia.Exceptions
{
    public class ConfigurationException : GardaliaException
    {
        /// <summary>
        /// ctor
        /// </summary>
        public ConfigurationException(string message) : base(message) { }
    }
}
