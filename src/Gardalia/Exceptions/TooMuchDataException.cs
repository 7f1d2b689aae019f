using System;

namespace Gardalia.Exceptions
{
    /// <summary>
    /// Derives from Exception, so a GardaliaException handler does not catch it.
    /// </summary>
    public class TooMuchDataException : Exception
    {
        public TooMuchDataException(string message) : base(message) { }
    }
}
