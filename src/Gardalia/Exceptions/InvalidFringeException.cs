/*
 * Exception derived from GardaliaException that passes the given message text to its base.
 */
namespace Gardalia.Exceptions
{
    public class InvalidFringeException : GardaliaException
    {
        public InvalidFringeException(string message) : base(message) { }
    }
}
