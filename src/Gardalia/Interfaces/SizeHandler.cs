namespace Gardalia.Interfaces
{
    /// <summary>
    /// Which of the two hashing threads handles a file: one for large files, one for small ones.
    /// </summary>
    public enum SizeHandler
    {
        Small,
        Large
    }
}
