using System;
using Gardalia.Interfaces;
using Gardalia.Objects;
using Xunit;
using File = Gardalia.Objects.File;

namespace Gardalia.Tests
{
    public class MetadataStoreTests
    {
        static File Item(string id, string parent, string name, FileType type)
        {
            return new File(id) { ParentId = parent, Name = name, Type = type, RowVersion = new byte[8], CreationTime = DateTime.Now, UpdateTime = DateTime.Now };
        }

        [Fact]
        public void ItemsAreAddedFoundByPathMovedAndDeleted()
        {
            IMetaDataHandler meta = Session.Create().MetadataHandler;
            string folder = Guid.NewGuid().ToString("N"), id = Guid.NewGuid().ToString("N");
            meta.CreateNewFilesystemObject(Item(folder, meta.RootId, "Docs", FileType.Folder), false);
            meta.CreateNewFilesystemObject(Item(id, folder, "a.txt", FileType.File), false);

            GardaliaFileData file = meta.GetFileDataByPath("/Docs/a.txt");
            Assert.Equal(id, file.Id);
            Assert.Equal(folder, file.ParentId);

            meta.MoveFileItem(file, meta.LoadFileData(meta.RootId), "b.txt");
            Assert.Null(meta.GetFileDataByPath("/Docs/a.txt"));
            Assert.Equal(id, meta.GetFileDataByPath("/b.txt").Id);

            meta.DeleteFileMetaData(id, true);
            Assert.Null(meta.GetFileDataByPath("/b.txt"));
        }
    }
}
