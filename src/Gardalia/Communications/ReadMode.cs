namespace Gardalia.Communications
{
    /// <summary>
    /// What the client does with the data connections of a stream request.
    /// </summary>
    public enum ReadMode
    {
        Read,
        Write
    }
}
