using System;
using System.IO;
using LanveVan;

namespace Gardalia.Tests
{
    /// <summary>
    /// A user session as Startup builds one (Configuration, MacFactory, UserSession, Setup), for a
    /// user of its own whose cache is a fresh folder, so each test starts from an empty store.
    /// </summary>
    static class Session
    {
        public static string NewUser()
        {
            string user = "test" + Guid.NewGuid().ToString("N").Substring(0, 8);
            var config = new Configuration(user);
            config.CacheFolder = Path.Combine(Host.Home, user);
            config.ClientIdent = "client-" + user;
            return user;
        }

        /// <summary>
        /// A session of a new user, or of the given one, which then reads that user's store.
        /// </summary>
        public static UserSession Create(string user = null)
        {
            var session = new UserSession(user ?? NewUser(), new MacFactory(), 1);
            session.Setup(new FilesystemTools(session), new Filesystem(session), new UIHandler(session), new Startup.MacTaskTrayIcon());
            return session;
        }
    }
}
