/*
 * Declares a factory for the client's service objects: the handlers and file-system tools are
 * built per IUserSession, the logger from an IConfiguration, and configurations can be default,
 * per username, or cascading from a parent configuration.
 */
namespace Gardalia.Interfaces
{
    public interface IFactory
    {
        IMetaDataHandler GetMetadataHandler(IUserSession session);
        IDownloadHandler GetDownloadHandler(IUserSession session);
        ISynchronisationHandler GetSynchronisationHandler(IUserSession session);
        UIHandler GetUIHandler(IUserSession session);
        ILogger GetLogger(IConfiguration session);
        IConfiguration GetConfiguration();
        IConfiguration GetConfiguration(string username);
        IConfiguration GetCascadingConfiguration(string username, IConfiguration parent);
        ILocalisationManager GetLocalisationManager();
        IFilesystemTools GetFileSystemTools(IUserSession userSession);
    }
}
