using System;

namespace Gardalia.Interfaces
{
    /// <summary>
    /// Separate from Gardalia.Exceptions.AuthenticationException and not a GardaliaException; catch
    /// the right one.
    /// </summary>
    public class AuthenticationException : Exception
    {
        public AuthenticationException() : base() { }
    }
}
