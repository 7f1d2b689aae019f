using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Gardalia.Mac;
using Gardalia.Objects;
using Gardalia.Service;
using LanveVan;
using Xunit;
using File = System.IO.File;

namespace Gardalia.Tests
{
    public class SyncJobTests
    {
        static bool WaitFor(Func<bool> condition, int seconds)
        {
            for (int i = 0; i < seconds * 10; i++)
            {
                if (condition()) return true;
                Thread.Sleep(100);
            }
            return condition();
        }

        static StoredItem Named(Services services, string user, string name)
        {
            try { return new Store(Path.Combine(services.Data, user)).Items.Values.FirstOrDefault(i => i.File.Name == name && !i.Deleted); }
            catch (IOException) { return null; }
        }

        [Fact]
        public void AFileWrittenOnTheDriveReachesTheService()
        {
            StartupTests.ShowWelcome();
            using (var services = new Services("dave\tpw\tActive\tStandard\t2"))
            {
                short status, type;
                Assert.Equal((int)VerifyResult.Verified, Facade.StartupConnectWithUsernameAndPassword("dave", "pw", out status, out type));
                Assert.Equal((int)ClientIdentResult.Success, DispatcherTests.Run(CommandType.eGetClientIdent, "MachineName", "pc"));
                Startup.SetCacheLocation(Path.Combine(Host.Home, "cache-dave"));
                Startup.welcome_OnStartPreSync(Startup.Welcome.RootId);
                Assert.Equal(1, DispatcherTests.Run(CommandType.eWelcomeFinished));
                // The pre-sync session is put down before the session proper starts.
                Startup.Stop();
                Startup.StartUserSession();
                try
                {
                    // The file is created, and once the service holds it, written.
                    int fd = Facade.MacFUSECreateItemAtPath("/note.txt", 0xC0000000u, 0x80u, 3u);
                    Assert.True(fd >= 0);
                    Facade.MacFUSECloseFile("/note.txt", fd);
                    Assert.True(WaitFor(() => Named(services, "dave", "note.txt") != null, 30));

                    byte[] data = Encoding.UTF8.GetBytes("hello from the drive");
                    fd = Facade.MacFUSEOpenFileAtPath("/note.txt", 0xC0000000u, 0x80u, 3u);
                    Assert.True(fd >= 0);
                    IntPtr buffer = Marshal.AllocHGlobal(data.Length);
                    Marshal.Copy(data, 0, buffer, data.Length);
                    Assert.Equal(data.Length, Facade.MacFUSEWriteFile("/note.txt", fd, buffer, (ulong)data.Length, 0));
                    Marshal.FreeHGlobal(buffer);
                    Facade.MacFUSECloseFile("/note.txt", fd);

                    Assert.True(WaitFor(() => { StoredItem item = Named(services, "dave", "note.txt"); return item != null && item.File.DataId > 0; }, 60));
                    StoredItem stored = Named(services, "dave", "note.txt");
                    Assert.Equal(data, File.ReadAllBytes(Path.Combine(services.Data, "dave", "data", stored.File.DataId.ToString())));
                }
                finally
                {
                    Startup.Stop();
                }
            }
        }
    }
}
