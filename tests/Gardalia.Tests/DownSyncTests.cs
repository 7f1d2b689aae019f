using System;
using Gardalia.Communications;
using Gardalia.Interfaces;
using Gardalia.Objects;
using Gardalia.Synchronisation;
using Gardalia.Synchronisation.DownSync;
using Xunit;
using File = Gardalia.Objects.File;

namespace Gardalia.Tests
{
    public class DownSyncTests
    {
        static string NewId() { return Guid.NewGuid().ToString("N"); }

        static File Item(string id, string parent, string name, FileType type, byte version)
        {
            return new File(id) { ParentId = parent, Name = name, Type = type, RowVersion = new byte[] { 0, 0, 0, 0, 0, 0, 0, version }, CreationTime = DateTime.Now, UpdateTime = DateTime.Now };
        }

        /// <summary>
        /// Runs a down-sync job the way the comms queue does: its request, then the service's reply.
        /// </summary>
        static void Answer(SyncObject job, File reply)
        {
            Assert.Equal(MessageCode.GetFileDetails, job.Message.Code);
            Assert.True(job.TransmissionComplete(new Message(MessageCode.FileDetails, reply)));
        }

        [Fact]
        public void CreatedChangedAndDeletedServerItemsReachTheStore()
        {
            var session = Session.Create();
            IMetaDataHandler meta = session.MetadataHandler;
            string folder = NewId(), file = NewId();

            Answer(new DownSyncFolderCreateObject(session, new FileId(folder, meta.RootId, "Docs", false)), Item(folder, meta.RootId, "Docs", FileType.Folder, 1));
            Answer(new DownSyncFileCreateObject(session, new FileId(file, folder, "a.txt", false)), Item(file, folder, "a.txt", FileType.File, 2));
            Assert.Equal(file, meta.GetFileDataByPath("/Docs/a.txt").Id);

            Answer(new DownSyncFileUpdateObject(session, new FileId(file, folder, "b.txt", false)), Item(file, meta.RootId, "b.txt", FileType.File, 3));
            Assert.Null(meta.GetFileDataByPath("/Docs/a.txt"));
            Assert.Equal(file, meta.GetFileDataByPath("/b.txt").Id);

            File deleted = Item(file, meta.RootId, "b.txt", FileType.File, 4);
            deleted.DeletedDate = DateTime.Now;
            Answer(new DownSyncFileDeleteObject(session, new FileId(file, false)), deleted);
            Assert.Null(meta.GetFileDataByPath("/b.txt"));
        }
    }
}
