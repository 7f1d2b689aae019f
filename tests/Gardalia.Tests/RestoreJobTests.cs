using System;
using System.IO;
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
    public class RestoreJobTests
    {
        static StoredItem Add(Store store, string parent, string name, FileType type, byte[] data)
        {
            var file = new Gardalia.Objects.File(Guid.NewGuid().ToString("N")) { ParentId = parent, Name = name, Type = type, Backup = true, RowVersion = Store.Stamp(store.Next()), CreationTime = DateTime.Now, UpdateTime = DateTime.Now };
            var item = new StoredItem { File = file, Created = store.Counter, ChangedBy = "old-pc" };
            store.Items[file.Id] = item;
            if (data != null)
            {
                long dataid = store.NextDataId++;
                File.WriteAllBytes(store.DataPath(dataid), data);
                store.SetData(item, dataid, data.Length);
            }
            return item;
        }

        [Fact]
        public void ABackedUpFolderIsRestoredWithEachConflictMode()
        {
            StartupTests.ShowWelcome();
            using (var services = new Services("frank\tpw\tActive\tStandard\t3"))
            {
                // A computer of the account backed up a folder holding one file.
                File.WriteAllText(Path.Combine(services.Data, "frank", "clients"), "0123456789abcdef0123456789abcdef\told-pc\told-machine\n");
                var store = new Store(Path.Combine(services.Data, "frank"));
                StoredItem root = Add(store, "0123456789abcdef0123456789abcdef", "/Users/frank/Documents", FileType.Folder, null);
                byte[] data = Encoding.UTF8.GetBytes("backed up words");
                Add(store, root.File.Id, "letter.txt", FileType.File, data);
                store.Save();

                SyncJobTests.StartSession("frank", "pw");
                try
                {
                    RestoreManager restore = Startup.RestoreManager;
                    long mark = Host.Mark();
                    restore.CheckCredentials("frank", "pw");
                    Assert.Contains("eRestoreCheckCredentialsResult", Host.EventsSince(mark));

                    string target = Path.Combine(Host.Home, "restored");
                    Directory.CreateDirectory(target);
                    string letter = Path.Combine(target, "letter.txt");

                    restore.StartRestoreFolder(root.File.Id, "Documents", root.File.Name, target, (int)RestoreUI.Common.FileRestoreStatus.Always, false);
                    Assert.Equal(data, File.ReadAllBytes(letter));

                    // Never leaves a file that is there.
                    File.WriteAllText(letter, "local edit");
                    restore.StartRestoreFolder(root.File.Id, "Documents", root.File.Name, target, (int)RestoreUI.Common.FileRestoreStatus.Never, false);
                    Assert.Equal("local edit", File.ReadAllText(letter));

                    // Prompt asks the host, which answers Yes from another thread.
                    mark = Host.Mark();
                    var answer = new Thread(() =>
                    {
                        Host.WaitFor(() => Host.EventsSince(mark).Contains("eRestoreShowConflictGUI"), 30);
                        restore.HandleFileConflict((int)RestoreManager.DialogResult.Yes);
                    });
                    answer.Start();
                    restore.StartRestoreFolder(root.File.Id, "Documents", root.File.Name, target, (int)RestoreUI.Common.FileRestoreStatus.Prompt, false);
                    answer.Join();
                    Assert.Equal(data, File.ReadAllBytes(letter));
                }
                finally
                {
                    Startup.Stop();
                }
            }
        }
    }
}
