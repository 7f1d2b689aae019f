namespace Gardalia.Interfaces
{
    /// <summary>
    /// Provides a mechanism for alternate versions of the client (standalone, plugins) to validate against 
    /// the server and determine if functionality needs disabling
    /// </summary>
    public interface IServerState
    {
        /// <summary>
        /// Returns whether the server meets the given minimum version.
        /// </summary>
        bool ValidateVersion(long minimumversion);
    }
}
