using System;

namespace Gardalia.Exceptions
{
    /// <summary>
    /// Derives from Exception, so handlers catching GardaliaException do not catch it.
    /// </summary>
    public class InvalidDataException : Exception
    {
        public InvalidDataException() : base() { }
    }
}
