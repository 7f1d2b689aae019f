using Gardalia.Mac;
using LanveVan;
using Xunit;

namespace Gardalia.Tests
{
    public class StartupTests
    {
        static string _welcome;

        /// <summary>
        /// Starts the program once, as the host does, with no stored user, and keeps what the
        /// host was asked for on the way.
        /// </summary>
        internal static string ShowWelcome()
        {
            lock (typeof(StartupTests))
            {
                if (_welcome == null)
                {
                    long mark = Host.Mark();
                    Startup.Main(new[] { "Normal" });
                    Facade.MainStartAsync();
                    _welcome = Host.EventsSince(mark);
                }
                return _welcome;
            }
        }

        [Fact]
        public void StartWithNoStoredUserAsksTheHostForTheWelcomeScreen()
        {
            string events = ShowWelcome();
            Assert.Contains("eGetLastUsedUserNameResponse", events);
            Assert.Contains("eRunWelcomeGUI", events);

            // The welcome screen then verifies the account; with no service to answer, the host
            // is told 2, no internet.
            Assert.Equal(2, DispatcherTests.Run(CommandType.eConnectCommand, "username", "nobody", "Password", "secret"));
        }
    }
}
