using System.IO;
using Gardalia.Mac;
using Gardalia.Objects;
using LanveVan;
using Xunit;
using File = System.IO.File;

namespace Gardalia.Tests
{
    public class SignInTests
    {
        static int Connect(string username, string password)
        {
            short status, type;
            return Facade.StartupConnectWithUsernameAndPassword(username, password, out status, out type);
        }

        [Fact]
        public void TheWelcomeScreenSignsInAndRegistersThisComputer()
        {
            StartupTests.ShowWelcome();
            using (var services = new Services("alice\tsecret\tActive\tStandard\t2", "bob\tpw\tLocked\tStandard\t2", "carol\tpw\tActive\tStandard\t1"))
            {
                File.WriteAllText(Path.Combine(services.Data, "carol", "clients"), "0123456789abcdef0123456789abcdef\told-pc\tother-machine\n");

                Assert.Equal((int)VerifyResult.Failed, Connect("alice", "wrong"));
                Assert.Equal((int)VerifyResult.InvalidAccount, Connect("bob", "pw"));
                Assert.Equal((int)VerifyResult.Verified, Connect("alice", "secret"));
                Assert.Equal(1, DispatcherTests.Run(CommandType.eNewClientIdentRequired));
                Assert.Equal((int)ClientIdentResult.Success, DispatcherTests.Run(CommandType.eGetClientIdent, "MachineName", "pc-one"));
                string ident = new Configuration("alice").ClientIdent;
                Assert.Equal(32, ident.Length);
                Assert.Contains(ident + "\tpc-one", File.ReadAllText(Path.Combine(services.Data, "alice", "clients")));

                // Over its limit, carol's new computer takes over the one she already has.
                Assert.Equal((int)VerifyResult.Verified, Connect("carol", "pw"));
                Assert.Equal((int)ClientIdentResult.TooManyClients, DispatcherTests.Run(CommandType.eGetClientIdent, "MachineName", "pc-two"));
                CommandHandler.CommandStart(CommandType.eGetClientIdentList);
                Assert.Equal(new[] { "old-pc" }, CommandHandler.CommandExecuteArray());
                Assert.Equal((int)ClientIdentResult.Success, DispatcherTests.Run(CommandType.eGetClientIdentWithRemove, "identifier", 0, "MachineName", "pc-two"));
                Assert.Equal("0123456789abcdef0123456789abcdef", new Configuration("carol").ClientIdent);
            }
        }
    }
}
