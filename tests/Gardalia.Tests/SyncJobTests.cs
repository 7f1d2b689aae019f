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
        static StoredItem Named(Services services, string user, string name)
        {
            try { return new Store(Path.Combine(services.Data, user)).Items.Values.FirstOrDefault(i => i.File.Name == name && !i.Deleted); }
            catch (IOException) { return null; }
        }

        /// <summary>
        /// Signs in through the welcome screen, registers this computer, runs the pre-sync and
        /// starts the session, as the host drives them.
        /// </summary>
        internal static void StartSession(string user, string password)
        {
            short status, type;
            Assert.Equal((int)VerifyResult.Verified, Facade.StartupConnectWithUsernameAndPassword(user, password, out status, out type));
            Assert.Equal((int)ClientIdentResult.Success, DispatcherTests.Run(CommandType.eGetClientIdent, "MachineName", "pc"));
            Startup.SetCacheLocation(Path.Combine(Host.Home, "cache-" + user));
            Startup.welcome_OnStartPreSync(Startup.Welcome.RootId);
            Assert.Equal(1, DispatcherTests.Run(CommandType.eWelcomeFinished));
            // The pre-sync session is put down before the session proper starts.
            Startup.Stop();
            Startup.StartUserSession();
        }

        static byte[] ReadFromDrive(string path, int size)
        {
            int fd = Facade.MacFUSEOpenFileAtPath(path, 0x80000000u, 0x80u, 3u);
            if (fd < 0) return null;
            IntPtr buffer = Marshal.AllocHGlobal(size);
            try
            {
                int read = Facade.MacFUSEReadFileAtPath(path, fd, buffer, (ulong)size, 0);
                if (read < 0) return null;
                byte[] data = new byte[read];
                Marshal.Copy(buffer, data, 0, read);
                return data;
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
                Facade.MacFUSECloseFile(path, fd);
            }
        }

        [Fact]
        public void AFileAnotherComputerPutOnTheServiceReachesTheDrive()
        {
            StartupTests.ShowWelcome();
            using (var services = new Services("erin\tpw\tActive\tStandard\t2"))
            {
                byte[] data = Encoding.UTF8.GetBytes("hello from the service");
                var store = new Store(Path.Combine(services.Data, "erin"));
                var file = new Gardalia.Objects.File(Guid.NewGuid().ToString("N")) { ParentId = Service.Service.RootId, Name = "shared.txt", Type = FileType.File, RowVersion = Store.Stamp(store.Next()), CreationTime = DateTime.Now, UpdateTime = DateTime.Now };
                var item = new StoredItem { File = file, Created = store.Counter, ChangedBy = "another-computer" };
                store.Items[file.Id] = item;
                long dataid = store.NextDataId++;
                File.WriteAllBytes(store.DataPath(dataid), data);
                store.SetData(item, dataid, data.Length);
                store.Save();

                StartSession("erin", "pw");
                try
                {
                    Assert.True(Host.WaitFor(() => { byte[] read = ReadFromDrive("/shared.txt", 1000); return read != null && read.SequenceEqual(data); }, 60));
                }
                finally
                {
                    Startup.Stop();
                }
            }
        }

        [Fact]
        public void AFileWrittenOnTheDriveReachesTheService()
        {
            StartupTests.ShowWelcome();
            using (var services = new Services("dave\tpw\tActive\tStandard\t2"))
            {
                StartSession("dave", "pw");
                try
                {
                    // The file is created, and once the service holds it, written.
                    int fd = Facade.MacFUSECreateItemAtPath("/note.txt", 0xC0000000u, 0x80u, 3u);
                    Assert.True(fd >= 0);
                    Facade.MacFUSECloseFile("/note.txt", fd);
                    Assert.True(Host.WaitFor(() => Named(services, "dave", "note.txt") != null, 30));

                    byte[] data = Encoding.UTF8.GetBytes("hello from the drive");
                    fd = Facade.MacFUSEOpenFileAtPath("/note.txt", 0xC0000000u, 0x80u, 3u);
                    Assert.True(fd >= 0);
                    IntPtr buffer = Marshal.AllocHGlobal(data.Length);
                    Marshal.Copy(data, 0, buffer, data.Length);
                    Assert.Equal(data.Length, Facade.MacFUSEWriteFile("/note.txt", fd, buffer, (ulong)data.Length, 0));
                    Marshal.FreeHGlobal(buffer);
                    Facade.MacFUSECloseFile("/note.txt", fd);

                    Assert.True(Host.WaitFor(() => { StoredItem item = Named(services, "dave", "note.txt"); return item != null && item.File.DataId > 0; }, 60));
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
