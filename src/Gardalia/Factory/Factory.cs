#region

using Gardalia.Factory;
using Gardalia.Factory.Metadata;
using Gardalia.Interfaces;
using Gardalia.Localisation;

#endregion

namespace Gardalia.Factory {
    /// <summary>
    /// Base factory supplying the platform's handlers.
    /// </summary>
    public abstract class Factory : IFactory {
        /// <summary>
        /// Created on first use and then shared by every caller of GetLocalisationManager on this
        /// factory. No locking is done.
        /// </summary>
        private ILocalisationManager _localisationManager;

        /// <summary>
        /// Set when a migration to the SQLite store left the old file-based metadata in place.
        /// </summary>
        public static bool IsFileMeta { get; set; }

        /// <summary>
        /// Gets the active configuration object for the system
        /// </summary>
        public abstract IConfiguration GetConfiguration();

        /// <summary>
        /// Gets the active configuration object for a user
        /// </summary>
        /// <param name="username">The user to get configuration for</param>
        public abstract IConfiguration GetConfiguration(string username);

        /// <summary>
        /// Get a cascading configuration (loads and saves to the configuration file for the session username, but defaults to an existing configuration)
        /// </summary>
        /// <param name="username">The user to get configuration for</param>
        /// <param name="parent">The configuration to fall back to</param>
        public abstract IConfiguration GetCascadingConfiguration(string username, IConfiguration parent);

        /// <summary>
        /// Method to get an IFileSystemTools interface for this platform with the supplied user session attached to it
        /// </summary>
        /// <param name="userSession">The UserSession to attach to the FileSystemTools instance</param>
        public abstract IFilesystemTools GetFileSystemTools(IUserSession userSession);

        /// <summary>
        /// Construct the factory.
        /// </summary>
        protected Factory() {}

        /// <summary>
        /// Method to get an SQLite metadata handler from the factory.
        /// </summary>
        /// <param name="session">The UserSession to attach to the MD handler</param>
        /// <returns>IMetaDataHandler</returns>
        public IMetaDataHandler GetMetadataHandler(IUserSession session) {
            // A new handler is made on every call, and nothing is cached per session.
            return new SQLiteMetaHandler(session);
        }

        /// <summary>
        /// Method to get an DownloadHandler
        /// </summary>
        /// <param name="session">The UserSession to attach to the download handler</param>
        /// <returns>IDownloadHandler</returns>
        public IDownloadHandler GetDownloadHandler(IUserSession session) {
            return new DownloadHandler(session);
        }

        /// <summary>
        /// Method to get an SynchronisationHandler
        /// </summary>
        /// <param name="session">The UserSession to attach to the synchronisation handler</param>
        /// <returns>ISynchronisationHandler</returns>
        public ISynchronisationHandler GetSynchronisationHandler(IUserSession session) {
            return new Synchronisation.SynchronisationHandler(session);
        }

        /// <summary>
        /// Method to get an UIHandler
        /// currently a Windows only feature.
        /// </summary>
        /// <param name="session">The UserSession to attach to the UI handler</param>
        /// <returns>UIHandler</returns>
        public UIHandler GetUIHandler(IUserSession session) {
            // Always null from this base class, so callers must check for null before use.
            return null;
        }

        /// <summary>
        /// Method to get a logger handler.
        /// </summary>
        /// <param name="Config">The configuration supplying the log location and settings</param>
        /// <returns>A new ILogger</returns>
        public ILogger GetLogger(IConfiguration Config) {
            // get path
            string cachePath = (Config.CacheName == string.Empty)
                                   ? Config.CacheFolder
                                   : System.IO.Path.Combine(Config.CacheFolder, System.IO.Path.Combine(".LD",
                                                                                                       Config.CacheName));

            // When CacheName is empty, logs go straight into CacheFolder. Otherwise they go to
            // CacheFolder\.LD\CacheName, for example C:\Cache\.LD\work.
            return new Logger(cachePath, Config.Username, Config.ClientIdent, Config.LogBuffersize);
        }

        /// <summary>
        /// Gets the shared localisation manager
        /// </summary>
        public ILocalisationManager GetLocalisationManager() {
            if (_localisationManager == null) {
                _localisationManager = new LocalisationManager();
            }
            return _localisationManager;
        }

        /// <summary>
        /// Gets a localised string from the XML localisation file
        /// </summary>
        /// <returns>Localised string</returns>
        public static string GetLocalisedString(string SolutionName, string PropertyName, string DefaultValue) {
            // A new manager is built on each call instead of using the shared instance, so this
            // static method can be used without a factory.
            LocalisationManager manager = new LocalisationManager();
            return manager.GetString(SolutionName, PropertyName, DefaultValue);
        }
    }
}
