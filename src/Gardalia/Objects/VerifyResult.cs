namespace Gardalia.Objects
{
    /// <summary>
    /// The outcome of checking a user name and password with the service.
    /// </summary>
    public enum VerifyResult
    {
        Failed = 0,
        Verified = 1,
        ConnectionError = 2,
        InvalidAccount = 3
    }
}
