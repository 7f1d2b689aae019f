namespace Gardalia.Objects
{
    /// <summary>
    /// The kind of client that logs in; an int16 on the wire (LoginDetails).
    /// </summary>
    public enum ClientType
    {
        Unknown = 0,
        MacDesktop = 2
    }
}
