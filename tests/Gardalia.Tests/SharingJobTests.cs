using System;
using System.IO;
using Gardalia.Mac;
using Gardalia.Objects;
using Gardalia.Service;
using LanveVan;
using Xunit;

namespace Gardalia.Tests
{
    public class SharingJobTests
    {
        /// <summary>
        /// A session whose drive holds report.txt, an item of the service.
        /// </summary>
        static string StartWithFile(Services services, string user)
        {
            var store = new Store(Path.Combine(services.Data, user));
            var file = new Gardalia.Objects.File(Guid.NewGuid().ToString("N")) { ParentId = Service.Service.RootId, Name = "report.txt", Type = FileType.File, RowVersion = Store.Stamp(store.Next()), CreationTime = DateTime.Now, UpdateTime = DateTime.Now };
            store.Items[file.Id] = new StoredItem { File = file, Created = store.Counter, ChangedBy = "another-computer" };
            store.Save();
            SyncJobTests.StartSession(user, "pw");
            Assert.True(Host.WaitFor(() => Startup.UserSession.MetadataHandler.GetFileDataByPath("/report.txt") != null && Startup.UserSession.Account != null, 60));
            return file.Id;
        }

        static StoredItem Stored(Services services, string user, string id)
        {
            return new Store(Path.Combine(services.Data, user)).Find(id);
        }

        [Fact]
        public void AFileIsSharedAndTheShareStopped()
        {
            StartupTests.ShowWelcome();
            using (var services = new Services("gina\tpw\tActive\tStandard\t2"))
            {
                string id = StartWithFile(services, "gina");
                try
                {
                    long mark = Host.Mark();
                    DispatcherTests.Run(CommandType.eShareFiles, "filelist", new[] { "/report.txt" }, "addresslist", new[] { "hal@example.com" }, "sharetype", (int)ShareType.Public, "store", 1, "message", "have a look");
                    Assert.Contains("eSharedFilesDone sharelist=1", Host.EventsSince(mark));
                    Assert.Equal(new[] { "hal@example.com" }, Stored(services, "gina", id).Share.Addresses);
                    Start(CommandType.eGetShareAddressBook);
                    Assert.Equal(new[] { "hal@example.com" }, CommandHandler.CommandExecuteArray());

                    mark = Host.Mark();
                    DispatcherTests.Run(CommandType.eStopSharingFiles, "filelist", new[] { "/report.txt" });
                    Assert.Contains("eStopSharingFilesDone val=1", Host.EventsSince(mark));
                    Assert.NotEqual(DateTime.MinValue, Stored(services, "gina", id).ShareDeleted);

                    // Shared again as a team share, whose members the share info lists.
                    mark = Host.Mark();
                    DispatcherTests.Run(CommandType.eCreateBusinessShare, "filelist", new[] { "/report.txt" }, "sharename", "Team", "sharetype", (int)ShareType.Public, "firstnames", new[] { "Hal" }, "lastnames", new[] { "Ames" }, "emails", new[] { "hal@example.com" });
                    Assert.Contains("eSharedFilesDone ShareID=2 ShareName=Team", Host.EventsSince(mark));
                    DispatcherTests.Run(CommandType.eUpdateBusinessShareInfo, "filelist", new[] { "/report.txt" });
                    Assert.Contains("firstnames=Hal lastnames=Ames emails=hal@example.com", Host.EventsSince(mark));
                    // The address book, asked for asynchronously, names the member.
                    mark = Host.Mark();
                    Start(CommandType.eBeginGetShareAddressBook);
                    CommandHandler.CommandExecuteArray();
                    Assert.True(Host.WaitFor(() => Host.EventsSince(mark).Contains("sharelist=Hal\tAmes\thal@example.com"), 10));

                    // The web portal and the integrity help open through the Mac application.
                    mark = Host.Mark();
                    Startup.UserSession.OpenWebPortal();
                    Startup.UserSession.IntegrityCheckDelegate(true);
                    Assert.Equal(2, System.Text.RegularExpressions.Regex.Matches(Host.EventsSince(mark), "eOpenURL url=http").Count);
                }
                finally
                {
                    Startup.Stop();
                }
            }
        }

        static void Start(CommandType type, params object[] keysAndValues)
        {
            DispatcherTests.Start(type, keysAndValues);
        }

        [Fact]
        public void ACommentIsAddedListedAndRemoved()
        {
            StartupTests.ShowWelcome();
            using (var services = new Services("ian\tpw\tActive\tStandard\t2"))
            {
                StartWithFile(services, "ian");
                try
                {
                    Assert.Equal(1, DispatcherTests.Run(CommandType.eAddFileComment, "filename", "/report.txt", "comment", "looks good"));
                    Start(CommandType.eRetrieveFileComments, "filename", "/report.txt");
                    FileComment comment = Assert.Single((FileComment[])CommandHandler.CommandExecuteObject());
                    Assert.Equal("looks good", comment.Comment);
                    Assert.Equal("ian", comment.CommentorName);

                    Assert.Equal(1, DispatcherTests.Run(CommandType.eRemoveFileComment, "filename", "/report.txt", "commentId", (int)comment.Id));
                    // A comment that is gone cannot be removed again.
                    Assert.Equal(0, DispatcherTests.Run(CommandType.eRemoveFileComment, "filename", "/report.txt", "commentId", (int)comment.Id));
                    Start(CommandType.eRetrieveFileComments, "filename", "/report.txt");
                    Assert.Empty((FileComment[])CommandHandler.CommandExecuteObject());
                }
                finally
                {
                    Startup.Stop();
                }
            }
        }
    }
}
