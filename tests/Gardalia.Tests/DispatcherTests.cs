using System;
using System.Reflection;
using System.Threading;
using DalnoNia;
using Gardalia.Interfaces;
using Gardalia.Mac;
using Gardalia.Objects;
using LanveVan;
using Xunit;
using File = Gardalia.Objects.File;

namespace Gardalia.Tests
{
    public class DispatcherTests
    {
        internal static int Run(CommandType type, params object[] keysAndValues)
        {
            Start(type, keysAndValues);
            return CommandHandler.CommandExecute();
        }

        internal static void Start(CommandType type, params object[] keysAndValues)
        {
            CommandHandler.CommandStart(type);
            for (int i = 0; i < keysAndValues.Length; i += 2)
            {
                string key = (string)keysAndValues[i];
                object value = keysAndValues[i + 1];
                if (value is string) CommandHandler.CommandSetArgument(key, (string)value);
                else if (value is int) CommandHandler.CommandSetIntArgument(key, (int)value);
                else if (value is ulong) CommandHandler.CommandSetUnsignedLongArgument(key, (ulong)value);
                else CommandHandler.CommandSetStringArrayArgument(key, (string[])value);
            }
        }

        [Fact]
        public void EachCommandKindRunsWithItsTypedParameters()
        {
            // Before any session: the address book answers later, from a pool thread, with nothing.
            long mark = Host.Mark();
            Start(CommandType.eBeginGetShareAddressBook);
            Assert.Null(CommandHandler.CommandExecuteArray());
            Host.WaitFor(() => Host.EventsSince(mark).Contains("eEndGetShareAddressBook"), 5);
            Assert.Contains("eEndGetShareAddressBook", Host.EventsSince(mark));

            // Hash progress reported by the host reaches the hash it names.
            var hash = new HashCalculator();
            hash.StartSHA256();
            int hashid = (int)(ulong)typeof(HashCalculator).GetField("hashId", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(hash);
            long reported = -1;
            bool finished = false;
            hash.OnUpdateSize += (position, length) => reported = position * 1000 + length;
            hash.OnHashFinished += () => finished = true;
            Run(CommandType.eSHA256UpdateSize, "position", 5UL, "length", 9UL, "hashid", hashid);
            Run(CommandType.eSHA256HashFinished, "hashid", hashid);
            Assert.Equal(5009, reported);
            Assert.True(finished);
            hash.AbortSHA256();

            Start(CommandType.eGetClientIdentList);
            Assert.Empty(CommandHandler.CommandExecuteArray());

            string user = Session.NewUser();
            Configuration.LastUsedUserName = user;
            try
            {
                // The team-folder count answers from a bare session for the last user and leaves
                // Startup's session unset; the test puts a session of its own in its place.
                Assert.Equal(0, Run(CommandType.eGetTeamFolderCount));
                Assert.Null(Startup.UserSession);
                UserSession session = new UserSession(new MacFactory());
                typeof(Startup).GetField("_session", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, session);
                session.Setup(new FilesystemTools(session), new Filesystem(session), new LanveVan.UIHandler(session), new Startup.MacTaskTrayIcon());
                IMetaDataHandler meta = session.MetadataHandler;
                string id = Guid.NewGuid().ToString("N");
                meta.CreateNewFilesystemObject(new File(id) { ParentId = meta.RootId, Name = "a.txt", Type = FileType.File, RowVersion = new byte[8] }, false);
                Assert.Equal(0, Run(CommandType.eIsFileUploadable, "filename", "/a.txt"));
                GardaliaFileData data = meta.LoadFileData(id);
                data.Hash = "00";
                data.Uploading = true;
                data.LogChange(new Change(ChangeType.Contents));
                meta.SaveFileData(data);
                Assert.Equal(1, Run(CommandType.eIsFileUploadable, "filename", "/a.txt"));
                Assert.Equal((int)BriefcaseStatus.eUpload, Run(CommandType.eBriefcaseGetFileStatus, "filename", "/a.txt"));
                Assert.Equal((int)BriefcaseStatus.eUnavailable, Run(CommandType.eBriefcaseGetFileStatus, "filename", "/b.txt"));

                Assert.Equal(0, Run(CommandType.eIsUploadsPaused));
                Run(CommandType.ePauseResumeUploads);
                Assert.Equal(1, Run(CommandType.eIsUploadsPaused));

                // Stopping puts Startup's session down and tells the host.
                mark = Host.Mark();
                Run(CommandType.eStopUserSession);
                Assert.Null(Startup.UserSession);
                Assert.Contains("eShutdownFinished", Host.EventsSince(mark));
            }
            finally
            {
                Configuration.LastUsedUserName = string.Empty;
            }
        }
    }
}
