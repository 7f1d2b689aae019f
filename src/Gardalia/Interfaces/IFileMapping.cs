namespace Gardalia.Interfaces
{
    /// <summary>
    /// Two-way lookup. Ids and paths should round-trip through these two methods.
    /// </summary>
    public interface IFileMapping
    {
        /// <summary>
        /// Converts fileid to path
        /// </summary>
        string PathFromId(string id);

        /// <summary>
        /// Converts path to fileid
        /// </summary>
        string IdFromPath(string path);
    }
}
