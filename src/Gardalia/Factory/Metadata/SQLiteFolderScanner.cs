using System;
using System.Collections.Generic;
using System.IO;
using Gardalia.Interfaces;
using Gardalia.Objects;

namespace Gardalia.Factory.Metadata
{
    /// <summary>
    /// Scans a backed-up folder on disk against its items in the metadata store: new files and
    /// folders get items and are queued for upload, files whose size or time changed are queued
    /// again, and in a sync scan, items whose file is gone are deleted.
    /// </summary>
    public class SQLiteFolderScanner : FolderScanBase
    {
        public SQLiteFolderScanner(ScanContext context, IUserSession userSession, bool recurseSubFolders)
            : base(context, userSession, recurseSubFolders)
        {
        }

        private IMetaDataHandler MetaData
        {
            get { return _userSession.MetadataHandler; }
        }

        public override int SyncScanImpl(string path, GardaliaFileData parent, bool recurseSubFolders)
        {
            // The items the store holds under this folder; ScanImpl takes out every name still on
            // disk, so what remains is gone.
            Dictionary<string, string> known = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (GardaliaFileData child in MetaData.GetChildItems(parent))
                if (!child.Deleted) known[child.FileName] = child.Id;

            int count = ScanImpl(path, parent, known, false, recurseSubFolders);

            if (_context.PathLock.IsInterrupted) return count;
            foreach (string name in known.Keys)
            {
                if (_context.PathLock.IsInterrupted) return count;
                MetaData.DeleteBackupFileOrFolder(Path.Combine(path, name), _context);
                _context.Yield();
            }
            return count;
        }

        protected override int ScanImpl(string path, GardaliaFileData parent, Dictionary<string, string> metaEntities, bool createAlways, bool recurseSubFolders)
        {
            int count = 0;
            // The listing is taken whole first, so the directory is closed before items are written.
            List<DirectoryEntry> entries = new List<DirectoryEntry>();
            foreach (DirectoryEntry entry in _userSession.FilesystemTools.GetDirectoryIterator(path, "*.*"))
                entries.Add(entry);

            foreach (DirectoryEntry entry in entries)
            {
                if (_context.PathLock.IsInterrupted) return count;
                if (entry.Name == "." || entry.Name == "..") continue;
                if (_context.FileProgress != null) _context.FileProgress.SetFilename(entry.FullName);
                if (metaEntities != null) metaEntities.Remove(entry.Name);

                GardaliaFileData item = createAlways ? null : MetaData.GetMetadataByParentIdAndName(parent.Id, entry.Name);
                if (item != null && !item.Deleted)
                {
                    if (!entry.IsDirectory)
                    {
                        if (item.Size != entry.Length || item.ModifiedDate != entry.LastWriteTime.ToUniversalTime())
                        {
                            item.ModifiedDate = entry.LastWriteTime.ToUniversalTime();
                            item.DontTransfer = parent.DontTransfer || MetaData.InternalBackupExclusionCheck(item);
                            MetaData.SaveFileData(item);
                            MetaData.LogChange(item, ChangeType.Contents);
                            count++;
                        }
                    }
                    else if (recurseSubFolders)
                    {
                        count += metaEntities != null ? SyncScan(entry.FullName, item) : Scan(entry.FullName, item, true);
                    }
                }
                else if (!entry.IsSystemFile)
                {
                    GardaliaFileData created = GardaliaFileData.CreateNewFileDataForPath(entry.FullName);
                    created.Backup = true;
                    created.ParentId = parent.Id;
                    created.FileName = entry.Name;
                    created.FullDataPath = entry.FullName;
                    created.ModifiedDate = entry.LastWriteTime.ToUniversalTime();
                    created.CreationDate = entry.CreationTime.ToUniversalTime();
                    created.Hidden = entry.IsHidden;
                    created.Type = entry.IsDirectory ? FileType.Folder : FileType.File;
                    if (!entry.IsDirectory) created.Size = entry.Length;
                    created.DontTransfer = parent.DontTransfer || MetaData.InternalBackupExclusionCheck(created);
                    count++;

                    item = MetaData.CreateNewFileMetadata(created);
                    MetaData.LogChange(item, ChangeType.Create);
                    if (item.Type == FileType.File)
                        MetaData.LogChange(item, ChangeType.Contents);
                    else if (recurseSubFolders)
                        count += Scan(entry.FullName, item, null, true, recurseSubFolders);
                }
                if (_context.Yield()) return count;
            }
            return count;
        }
    }
}
