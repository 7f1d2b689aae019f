using System;
using System.Collections.Generic;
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
    
        [Fact]
        public void AChangeLoggedAloneAndAnExclusionWithoutAKeyAreReadBackByTheNextSession()
        {
            var session = Session.Create();
            IMetaDataHandler meta = session.MetadataHandler;
            string id = Guid.NewGuid().ToString("N");
            meta.CreateNewFilesystemObject(Item(id, meta.RootId, "c.txt", FileType.File), false);
            GardaliaFileData data = meta.LoadFileData(id);
            meta.SaveFileDataReal(data);
            data.LogChange(new Change(ChangeType.Contents));
            meta.SaveFileDataReal(data);
            meta.UpdateLocalBackupExclusions(new List<LocalBackupExclusions> { new LocalBackupExclusions { Extension = ".tmp" } });
            session.Stop(false);

            IMetaDataHandler again = Session.Create(session.Config.Username).MetadataHandler;
            Assert.Equal(".tmp", Assert.Single(again.ExcludedExtensions).Extension);
            Assert.True(again.LoadFileData(id).ChangeLogContains(ChangeType.Contents));
        }

        [Fact]
        public void TheRootListsTheTeamFoldersOnlyForAMaskThatMatchesTheirWholeName()
        {
            var session = Session.Create();
            session.Config.ShowTeamFolders = true;
            IMetaDataHandler meta = session.MetadataHandler;
            string teamfolders = Gardalia.Localisation.LocalisationManager.GetTeamFoldersName();
            Assert.Contains(teamfolders, meta.GetFileNamesByRelativePath("/", teamfolders));
            Assert.DoesNotContain(teamfolders, meta.GetFileNamesByRelativePath("/", teamfolders.Substring(0, 4)));
            Assert.DoesNotContain(teamfolders, meta.GetFileNamesByRelativePath("/", "notes (1.txt"));
        }
    }
}
