using Gardalia.Mac;
using LanveVan;
using Xunit;

namespace Gardalia.Tests
{
    public class StartupTests
    {
        [Fact]
        public void StartWithNoStoredUserAsksTheHostForTheWelcomeScreen()
        {
            long mark = Host.Mark();
            Startup.Main(new[] { "Normal" });
            Facade.MainStartAsync();
            string events = Host.EventsSince(mark);
            Assert.Contains("eGetLastUsedUserNameResponse", events);
            Assert.Contains("eRunWelcomeGUI", events);

            // The welcome screen then verifies the account; with no service to answer, it is not.
            Assert.NotEqual((int)Gardalia.Objects.VerifyResult.Verified, DispatcherTests.Run(CommandType.eConnectCommand, "username", "nobody", "Password", "secret"));
        }
    }
}
