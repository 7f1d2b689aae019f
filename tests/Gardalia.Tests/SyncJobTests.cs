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

        internal static byte[] ReadFromDrive(string path, int size)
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

        /// <summary>
        /// Puts a file on the service as another computer does, into the store the service holds.
        /// </summary>
        internal static void PutOnService(Services services, string user, string name, byte[] data)
        {
            ServiceAccount account = services.Service.Find(user);
            lock (account.Lock)
            {
                Store store = account.Store ?? (account.Store = new Store(account.Folder));
                var file = new Gardalia.Objects.File(Guid.NewGuid().ToString("N")) { ParentId = Service.Service.RootId, Name = name, Type = FileType.File, RowVersion = Store.Stamp(store.Next()), CreationTime = DateTime.Now, UpdateTime = DateTime.Now };
                var item = new StoredItem { File = file, Created = store.Counter, ChangedBy = "another-computer" };
                store.Items[file.Id] = item;
                long dataid = store.NextDataId++;
                File.WriteAllBytes(store.DataPath(dataid), data);
                store.SetData(item, dataid, data.Length);
                store.Save();
            }
        }

        [Fact]
        public void AFileAnotherComputerPutOnTheServiceReachesTheDrive()
        {
            StartupTests.ShowWelcome();
            using (var services = new Services("erin\tpw\tActive\tStandard\t2"))
            {
                byte[] data = Encoding.UTF8.GetBytes("hello from the service");
                PutOnService(services, "erin", "shared.txt", data);

                StartSession("erin", "pw");
                try
                {
                    Assert.True(Host.WaitFor(() => { byte[] read = ReadFromDrive("/shared.txt", 1000); return read != null && read.SequenceEqual(data); }, 60));
                    // The placeholder name reads as the item's record, also with a buffer larger
                    // than the record.
                    byte[] record = ReadFromDrive("/shared.txt.ld", 1000);
                    Assert.NotNull(record);
                    Assert.Equal(Named(services, "erin", "shared.txt").File.Id, new BinaryReader(new MemoryStream(record)).ReadString());
                }
                finally
                {
                    Startup.Stop();
                }
            }
        }

        static int WriteToDrive(string path, byte[] data)
        {
            int fd = Facade.MacFUSEOpenFileAtPath(path, 0xC0000000u, 0x80u, 3u);
            IntPtr buffer = Marshal.AllocHGlobal(data.Length);
            Marshal.Copy(data, 0, buffer, data.Length);
            int written = Facade.MacFUSEWriteFile(path, fd, buffer, (ulong)data.Length, 0);
            Marshal.FreeHGlobal(buffer);
            Facade.MacFUSECloseFile(path, fd);
            return written;
        }

        [Fact]
        public void AFileEditedHereAndOnAnotherComputerIsAContentConflictThatTakingOursSettles()
        {
            StartupTests.ShowWelcome();
            using (var services = new Services("kim\tpw\tActive\tStandard\t2"))
            {
                // The program asks instead of settling content conflicts itself.
                new Configuration("kim").ResolveDataConflict = ConflictResolutionType.Unknown;
                StartSession("kim", "pw");
                try
                {
                    byte[] first = Encoding.UTF8.GetBytes("one");
                    int fd = Facade.MacFUSECreateItemAtPath("/doc.txt", 0xC0000000u, 0x80u, 3u);
                    Facade.MacFUSECloseFile("/doc.txt", fd);
                    Assert.Equal(first.Length, WriteToDrive("/doc.txt", first));
                    Assert.True(Host.WaitFor(() => { StoredItem item = Named(services, "kim", "doc.txt"); return item != null && item.File.DataId > 0; }, 30));

                    // Another computer replaces the data, then this one saves its own edit.
                    ServiceAccount account = services.Service.Find("kim");
                    lock (account.Lock)
                    {
                        StoredItem item = account.Store.Items.Values.First(i => i.File.Name == "doc.txt");
                        long dataid = account.Store.NextDataId++;
                        File.WriteAllText(account.Store.DataPath(dataid), "six");
                        account.Store.SetData(item, dataid, 3);
                        item.ChangedBy = "another-computer";
                        account.Store.Save();
                    }
                    long mark = Host.Mark();
                    Assert.Equal(3, WriteToDrive("/doc.txt", Encoding.UTF8.GetBytes("two")));
                    Assert.True(Host.WaitFor(() => Host.EventsSince(mark).Contains("AddConflict identifier=0 conflicttype=" + (int)ConflictType.Content), 30));

                    Startup.UserSession.UIHandler.ResolveConflict(0, ConflictResolutionType.TakeClient);
                    Assert.True(Host.WaitFor(() => { StoredItem item = Named(services, "kim", "doc.txt"); return item != null && File.ReadAllText(Path.Combine(services.Data, "kim", "data", item.File.DataId.ToString())) == "two"; }, 30));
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
                    // Each file is created and written in one go, on one descriptor, as a
                    // program saving several files does.
                    string[] names = { "a.txt", "b.txt", "c.txt", "d.txt", "e.txt", "f.txt", "g.txt", "h.txt" };
                    foreach (string name in names)
                    {
                        byte[] data = Encoding.UTF8.GetBytes("hello from the drive: " + name);
                        int fd = Facade.MacFUSECreateItemAtPath("/" + name, 0xC0000000u, 0x80u, 3u);
                        Assert.True(fd >= 0);
                        IntPtr buffer = Marshal.AllocHGlobal(data.Length);
                        Marshal.Copy(data, 0, buffer, data.Length);
                        Assert.Equal(data.Length, Facade.MacFUSEWriteFile("/" + name, fd, buffer, (ulong)data.Length, 0));
                        Marshal.FreeHGlobal(buffer);
                        Facade.MacFUSECloseFile("/" + name, fd);
                    }

                    foreach (string name in names)
                    {
                        Assert.True(Host.WaitFor(() => { StoredItem item = Named(services, "dave", name); return item != null && item.File.DataId > 0; }, 30), name);
                        StoredItem stored = Named(services, "dave", name);
                        Assert.Equal("hello from the drive: " + name, File.ReadAllText(Path.Combine(services.Data, "dave", "data", stored.File.DataId.ToString())));
                    }
                }
                finally
                {
                    Startup.Stop();
                }
            }
        }
    }
}
