namespace Gardalia.Exceptions
{
    /// <summary>
    /// Carries a message, unlike the same-named type in Gardalia.Interfaces.
    /// </summary>
    public class AuthenticationException : GardaliaException
    {
        public AuthenticationException(string message) : base(message) { }
    }
}
