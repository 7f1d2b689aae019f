namespace Gardalia.Objects
{
    /// <summary>
    /// The answer to a request for a client ident.
    /// </summary>
    public enum ClientIdentResult
    {
        Failed = 0,
        Success = 1,
        TooManyClients = 2
    }
}
