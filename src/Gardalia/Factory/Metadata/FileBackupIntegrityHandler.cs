/*
 * Reconciles locally backed-up folders with a hidden metadata mirror under
 * MetadataHandler.BasePath ($LDBACK$) and per-item map files ($LDMAP$), and then with the list of
 * top-level items the server reports. StartIntegrityCheck loads the map entries and walks the
 * mirror's top-level entries. It deletes orphans and recurses each backed-up folder with
 * ScanDirectoryRecursive, which fills _filetable (id to local path) and removes matched ids from
 * _maptable; any map entry left over is marked deleted and a delete is sent. PrepareServerItems
 * and AddFileId then collect the server ids, and PerformIntegrityCheck removes every id the server
 * confirms and queues creates for the rest, so StartIntegrityCheck must run before
 * PerformIntegrityCheck.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Gardalia.Factory.Metadata;
using Gardalia.FilesystemTools;
using Gardalia.Interfaces;
using Gardalia.GardaliaService;
using Gardalia.Objects;
using System.Linq;

namespace Gardalia.Factory.Metadata
{
    /// <summary>
    /// Backup-specific integrity handler; the mirror tree under $LDBACK$ holds one
    /// "&lt;id&gt;.ldmeta" file per item plus a "&lt;id&gt;" folder for each folder's children.
    /// </summary>
    public class FileBackupIntegrityHandler : FileIntegrityHandlerBase
    {
        /// <summary>
        /// Maps item id to local data path, case-insensitive under the current culture. Each id
        /// found locally is added during the local scan and removed once the server lists it, so
        /// whatever remains after PerformIntegrityCheck is missing on the server.
        /// </summary>
        private Dictionary<string, string> _filetable = new Dictionary<string, string>(StringComparer.CurrentCultureIgnoreCase);
        private string BackupRoot;
        /// <summary>
        /// Number of map entries when the scan starts, held as a double so the progress division in
        /// ScanDirectoryRecursive is not integer division.
        /// </summary>
        private double _mapcount;
        /// <summary>
        /// Running count of mirror entries visited across all recursive ScanDirectoryRecursive
        /// calls, used as the progress numerator.
        /// </summary>
        private int _pos = 0;
        /// <summary>
        /// Map entries still unmatched; the scan removes each id it finds on disk, and the ids left
        /// are treated as deleted.
        /// </summary>
        private Dictionary<string, FileIntegrityHandlerBase.IntegrityData> _maptable;
        /// <summary>
        /// Top-level server ids; stays null until PrepareServerItems runs, so AddFileId must come
        /// after it.
        /// </summary>
        private List<Gardalia.Objects.FileId> _serverItems;

        /// <summary>
        /// backupRoot is the id every top-level backup map entry is expected to have as its
        /// ParentId.
        /// </summary>
        public FileBackupIntegrityHandler(IUserSession userSession, FileMetaHandler fileMetaHandler, string backupRoot)
            : base(userSession, fileMetaHandler) { this.BackupRoot = backupRoot; }

        public override bool Initialised { get { return true; } }

        public override void StartIntegrityCheck()
        {
            // name, integritydata
            Dictionary<string, IntegrityData> backuptable = new Dictionary<string, IntegrityData>(StringComparer.CurrentCultureIgnoreCase);

            // The map directory is created and marked hidden and system before GetBackupMapEntries
            // reads from it.
            string metamappath = Path.Combine(MetadataHandler.BasePath, "$LDMAP$");
            if (!Directory.Exists(metamappath))
            {
                Directory.CreateDirectory(metamappath);
                _userSession.FilesystemTools.SetHiddenAndSystem(metamappath, true);
            }

            // Load up all of the map entries
            _maptable = GetBackupMapEntries();
            _mapcount = _maptable.Count;

            string backdirpath = Path.Combine(MetadataHandler.BasePath, "$LDBACK$");
            if (!Directory.Exists(backdirpath))
            {
                Directory.CreateDirectory(backdirpath);
                _userSession.FilesystemTools.SetHiddenAndSystem(backdirpath, true);
            }

            // Top-level mirror entries are named by id, either as the folder "<id>" or as the file
            // "<id>.ldmeta".
            string[] ldbackFses = Directory.GetFileSystemEntries(backdirpath);

            foreach (string fileid in ldbackFses)
            {
                if (_aborted)
                    break;

                // Entries carrying the exclusion extension are left alone.
                if (Path.GetExtension(fileid) == MetadataHandler.ExclusionExtension)
                    continue;

                string idstr = Path.GetFileName(fileid);
                // Cuts the name at the first dot, so "abc.ldmeta" and the folder "abc" both give
                // the key "abc".
                if (idstr.IndexOf(".") > -1) idstr = idstr.Substring(0, idstr.IndexOf("."));
                if (_maptable.ContainsKey(idstr))
                {
                    IntegrityData integData = _maptable[idstr];
                    // A map entry with a relative Name cannot point at a local folder, so its
                    // mirror entry is deleted.
                    if (!Path.IsPathRooted(integData.Name))
                    {
                        LogEvent(string.Format("{0} does not have a fully qualified name, removing", idstr));
                        if (File.Exists(fileid)) File.Delete(fileid);
                        else Directory.Delete(fileid, true);
                        continue;
                    }

                    // Only the mirror folder registers the backup; the matching .ldmeta file
                    // passes through with no action. backuptable is keyed by local Name, so a
                    // second id pointing at the same folder loses its mirror and gets a server
                    // delete.
                    if (Directory.Exists(fileid))
                    {
                        if (!backuptable.ContainsKey(integData.Name))
                            backuptable.Add(integData.Name, integData);
                        else
                        {
                            // If we're already backing up this data, delete it
                            LogEvent("This folder is already being backed up, removing");
                            Directory.Delete(fileid, true);
                            // The final true is the same flag the other server deletes here pass,
                            // which the file's own comments call the special delete flag.
                            TransmitUpdate(integData.ID, null, ChangeType.Delete, FileType.File, false, true);
                        }
                    }
                }
                else
                {
                    LogEvent(string.Format("Backup folder {0} does not have a matching map entry, removing", idstr));
                    if (File.Exists(fileid)) File.Delete(fileid);
                    else Directory.Delete(fileid, true);
                    continue;
                }
            }

            // backuptable contains a list of all things we want to backup
            foreach (IntegrityData integData in backuptable.Values)
            {
                // The metadata file sits beside the mirror folder, e.g. $LDBACK$/abc.ldmeta next
                // to $LDBACK$/abc.
                string datapath = Path.Combine(backdirpath, integData.ID) + ".ldmeta";
                string actualId = LoadIdFromMeta(datapath);
                if (actualId != integData.ID)
                {
                    LogEvent("Metadata ID does not match actual id, deleting and recreating");
                    // WriteMetaEntry takes the path without ".ldmeta", so the extension is
                    // stripped before the entry is rewritten.
                    File.Delete(datapath); WriteMetaEntry(datapath.Replace(".ldmeta", ""), integData.ID);
                }

                if (!File.Exists(datapath))
                {
                    LogEvent(string.Format("Metadata does not exists for {0}, creating", integData.ID));
                    WriteMetaEntry(datapath.Replace(".ldmeta", ""), integData.ID);
                }

                bool logmove = false;
                // A top-level backup must be parented by BackupRoot. UpdateMapEntry rewrites only
                // the map file, so integData.ParentId still holds the old parent when the Move is
                // logged below.
                if (integData.ParentId != this.BackupRoot)
                {
                    LogEvent(string.Format("ParentID {0} does not match clientident {1}, updating", integData.ParentId, this.BackupRoot));
                    UpdateMapEntry(integData.ID, this.BackupRoot);
                    logmove = true;
                }

                Gardalia.Objects.GardaliaFileData root = MetadataHandler.LoadFileData(integData.ID, datapath);
                MetadataHandler.AddBackedUpFolder(root);
                if (logmove)
                    MetadataHandler.LogChange(root, ChangeType.Move, root.FileName, integData.ParentId);

                // Recurses with the real folder and its mirror folder, then moves the id from
                // _maptable to _filetable so the final loop does not treat it as deleted.
                ScanDirectoryRecursive(integData.Name, Path.Combine(backdirpath, integData.ID), integData.ID);
                _maptable.Remove(integData.ID);
                _filetable.Add(integData.ID, integData.Name);
            }

            // Ids left here had no matching item on disk; each is flagged deleted in its map file
            // and a delete is sent.
            foreach (string id in _maptable.Keys)
            {
                LogEvent(string.Format("Marking map entry as deleted and sending delete for {0}", id));
                UpdateMapEntry(id, true);
                TransmitUpdate(id, "", ChangeType.Delete, FileType.Unknown, false, true);
            }
        }

        /// <summary>
        /// Sizes the list for the expected count and drops any earlier server list.
        /// </summary>
        public override void PrepareServerItems(int filecount) { _serverItems = new List<Gardalia.Objects.FileId>(filecount); }
        public override void AddFileId(FileId file) { AddFileId(file, true, string.Empty); }
        /// <summary>
        /// Only the FileId is kept; uploaded and rootid are ignored here.
        /// </summary>
        public override void AddFileId(FileId file, bool uploaded, string rootid) { _serverItems.Add(file); }

        /// <summary>
        /// Needs StartIntegrityCheck to have filled _filetable and the server list to be loaded
        /// first.
        /// </summary>
        public override void PerformIntegrityCheck()
        {
            foreach (Gardalia.Objects.FileId topfile in _serverItems)
            {
                // A server root with no local counterpart is deleted on the server.
                if (!_filetable.ContainsKey(topfile.Id))
                {
                    LogEvent(string.Format("Backup root with id {0} not found on client, removing on server", topfile.Id));
                    TransmitUpdate(topfile.Id, null, ChangeType.Delete, FileType.File, false, true); // special delete flag      
                    continue;
                }
                UpdateStatus(string.Format(GetResourceString("Integrity_Checking", "Checking {0}"), topfile.Name));
                // The children are checked by ScanServerItems before the root id itself is removed
                // from _filetable.
                ScanServerItems(topfile.Id);
                _filetable.Remove(topfile.Id);
            }

            UpdateStatus(GetResourceString("Integrity_Cleanup", "Performing final cleanup"));
            // Ids still in _filetable are local items the server did not list.
            double pos = 0;
            foreach (string id in _filetable.Keys)
            {
                Gardalia.Objects.GardaliaFileData upload = MetadataHandler.LoadFileData(id);
                // Null or deleted metadata is skipped but still counts toward progress.
                if (upload != null && !upload.Deleted)
                {
                    // If no Create is already logged, Create is queued, plus Upload for files;
                    // otherwise the Create is transmitted directly.
                    if (!upload.ChangeLogContains(ChangeType.Create))
                    {
                        LogEvent(string.Format("File with id {0} and name {1} does not exist on server, queuing create", upload.Id, upload.FileName));
                        MetadataHandler.LogChange(upload, ChangeType.Create);
                        if (upload.Type == FileType.File) MetadataHandler.LogChange(upload, ChangeType.Upload);
                    }
                    else
                        TransmitUpdate(upload.Id, null, ChangeType.Create, upload.Type, false, false);
                }
                // With 4 ids remaining, the first pass reports 1 / 4 * 100 = 25; the dictionary is
                // not changed inside this loop, so Count stays fixed.
                UpdateProgress((++pos / (double)_filetable.Keys.Count) * 100);
            }
        }

        /// <summary>
        /// Each item returned by GetChildItems for id is either confirmed and dropped from
        /// _filetable or, if unknown locally, deleted on the server.
        /// </summary>
        private void ScanServerItems(string id)
        {
            foreach (Gardalia.Objects.FileId file in GetChildItems(id))
            {
                if (!_filetable.ContainsKey(file.Id))
                {
                    LogEvent(string.Format("File with ID {0} not found on client, deleting on server", file.Id));
                    TransmitUpdate(file.Id, null, ChangeType.Delete, FileType.File, false, true); // special deletion flag
                    continue;
                }
                _filetable.Remove(file.Id);
            }
        }

        /// <summary>
        /// Walks a real folder (datapath) and its mirror folder (metapath) side by side; parentid
        /// is the id of this folder and becomes the ParentId of its children.
        /// </summary>
        private void ScanDirectoryRecursive(string datapath, string metapath, string parentid)
        {
            // Holds every non-system real entry by full path. Entries matched by mirror metadata
            // are removed, so those left afterwards get new metadata.
            Dictionary<string, DirectoryEntry> datats = new Dictionary<string, DirectoryEntry>(StringComparer.CurrentCultureIgnoreCase);
            // datapath, id
            Dictionary<string, string> foldertable = new Dictionary<string, string>(StringComparer.CurrentCultureIgnoreCase);

            DirectoryIterator dataf = _userSession.FilesystemTools.GetDirectoryIterator(datapath, "*.*");
            DirectoryIterator metaf = _userSession.FilesystemTools.GetDirectoryIterator(metapath, "*.*");

            // Each real subfolder starts with a null id in foldertable; the id is filled in once
            // found or created, and folders still null are skipped at the end.
            foreach (DirectoryEntry entry in dataf)
            {
                if (entry.IsSystemFile) continue;
                datats.Add(entry.FullName, entry);
                if (entry.IsDirectory)
                    foldertable.Add(entry.FullName, null);
            }

            foreach (DirectoryEntry metaentry in metaf)
            {
                // Progress is the count of mirror entries visited across the whole scan over the
                // initial map entry count.
                UpdateProgress((++_pos / (double)_mapcount) * 100);
                string filepath = Path.Combine(datapath, metaentry.Name);
                // A mirror name "report.txt.ldmeta" gives the real path ".../report.txt"; names
                // without the extension stay as they are.
                if (filepath.EndsWith(".ldmeta")) filepath = filepath.Substring(0, filepath.IndexOf(".ldmeta"));
                // Delete if there is no data entry associated with the meta
                if (!datats.ContainsKey(filepath) && metaentry.Name.EndsWith(".ldmeta"))
                {
                    // Delete entry
                    LogEvent(string.Format("File not found at {0}, removing metadata", filepath));
                    // Metadata whose real item is gone is deleted, whether it is a file or a
                    // folder.
                    if (metaentry.IsDirectory) Directory.Delete(metaentry.FullName, true); else File.Delete(metaentry.FullName);
                    continue;
                }

                if (metaentry.Name.EndsWith(".ldmeta"))
                {
                    // Entries whose id cannot be read are left untouched.
                    string actualid = LoadIdFromMeta(metaentry.FullName);
                    if (actualid == null) continue;

                    // Without a map entry, the .ldmeta file and its mirror folder are removed. The
                    // real item stays in datats and so gets fresh metadata below.
                    if (!_maptable.ContainsKey(actualid))
                    {
                        LogEvent(string.Format("Map data not found for {0}. Removing and recreating", filepath));

                        File.Delete(metaentry.FullName);
                        string metaFolder = metaentry.FullName.Substring(0, metaentry.FullName.IndexOf(".ldmeta"));
                        if (Directory.Exists(metaFolder)) Directory.Delete(metaFolder, true);
                        continue;
                    }

                    // data is the loaded snapshot; the UpdateMapEntry calls below change only the
                    // file, so data.ParentId still holds the old parent.
                    IntegrityData data = _maptable[actualid];
                    // Check if it's deleted in the db
                    if (data.Deleted)
                    {
                        // If we're here, the file has been recreated without having a map entry.  Mark it as not being deleted																																											
                        UpdateMapEntry(actualid, false);
                    }
                    // Check if the parentid matches
                    if (data.ParentId != parentid)
                    {
                        // Update and move
                        UpdateMapEntry(actualid, parentid);
                        // The Move is logged with the old parent taken from the snapshot.
                        Gardalia.Objects.GardaliaFileData filedata = MetadataHandler.LoadFileData(actualid);
                        MetadataHandler.LogChange(filedata, ChangeType.Move, filedata.FileName, data.ParentId);
                    }

                    // If it is a folder, see if we need to make the folder in the local meta before scanning it
                    try
                    {
                        // A real folder needs a mirror folder before it can be recursed. If the
                        // path is too long, the .ldmeta file is dropped and the item falls through
                        // to new-metadata creation.
                        if (Directory.Exists(filepath) && !Directory.Exists(metaentry.FullName.Replace(".ldmeta", "")))
                            Directory.CreateDirectory(metaentry.FullName.Replace(".ldmeta", ""));
                    }
                    catch (PathTooLongException)
                    {
                        LogEvent(string.Format("Cannot create metadata folder for id {0} as path is too long. Removing", actualid));
                        File.Delete(metaentry.FullName);
                        continue;
                    }

                    // Matched items leave datats so they are not created again, and leave
                    // _maptable so they are not marked deleted.
                    datats.Remove(filepath);
                    _maptable.Remove(actualid);

                    // If it's a folder, scan it
                    if (Directory.Exists(filepath))
                        foldertable[filepath] = actualid;

                    // Dictionary.Add throws if this id is already in _filetable.
                    _filetable.Add(actualid, filepath);
                }
                // If this is a folder and we don't have  meta entry for it
                else if (metaentry.IsDirectory && !File.Exists(metaentry.FullName + ".ldmeta"))
                {
                    LogEvent(string.Format("Metadata not found for {0}. Deleting folder and recreating", filepath));
                    // A mirror folder with no .ldmeta file is deleted; the real folder remains in
                    // datats and gets new metadata.
                    Directory.Delete(metaentry.FullName, true);
                }
            }

            // Add entries for all remaining datats
            foreach (string path in datats.Keys)
            {
                // Each remaining real entry gets new file data located at its mirror path, made
                // relative by GetRelativePath.
                DirectoryEntry fse = datats[path];
                Gardalia.Objects.GardaliaFileData fileData = Gardalia.Objects.GardaliaFileData.CreateNewFileDataForPath(
                        MetadataHandler.GetRelativePath(Path.Combine(metapath, Path.GetFileName(path))));
                fileData.Backup = true;
                fileData.Hidden = false;
                fileData.ReadOnly = false;
                fileData.ParentId = parentid;
                fileData.ModifiedDate = fse.LastWriteTime;

                if (!fse.IsDirectory)
                {
                    fileData.Type = FileType.File;
                    fileData.Size = fse.Length;
                }
                else
                {
                    fileData.Type = FileType.Folder;
                }

                try
                {
                    // A folder whose mirror path is over 248 characters throws
                    // PathTooLongException, an IOException caught below. The item then gets no
                    // metadata and its foldertable id stays null, so it is not recursed.
                    if (fileData.Type == FileType.Folder && Path.Combine(metapath, fileData.FileName).Length > 248)
                        throw new PathTooLongException();
                    LogEvent(string.Format("Creating metadata for {0}", path));
                    fileData = MetadataHandler.CreateNewFileMetadata(fileData);
                    // Recording the id lets the server pass treat the item as local; Create is
                    // logged, plus Upload for files.
                    _filetable.Add(fileData.Id, path);
                    fileData.DontTransfer = false;
                    MetadataHandler.LogChange(fileData, ChangeType.Create);
                    if (fileData.Type == Gardalia.Objects.FileType.File)
                    {
                        MetadataHandler.LogChange(fileData, ChangeType.Upload);
                    }
                    else
                    {
                        // New folders get their mirror directory and an id in foldertable so the
                        // loop below recurses them.
                        string s = MetadataHandler.RemoveMetaExtension(fileData.FullMetaPath);
                        if (!Directory.Exists(s)) Directory.CreateDirectory(s);
                        foldertable[path] = fileData.Id;
                    }
                }
                catch (IOException) { } // just continue on if there's an IO error creating meta
            }

            // Recursion runs only after every entry at this level is processed, so each
            // subfolder's id is known.
            foreach (string path in foldertable.Keys)
            {
                string val = foldertable[path];
                if (val != null)
                    ScanDirectoryRecursive(path, Path.Combine(metapath, Path.GetFileName(path)), val);
                else
                    Console.WriteLine(string.Format("Skipping folder {0} as ID was null", path));
            }
        }

        /// <summary>
        /// Reads one map file into IntegrityData. A non-GUID id, a corrupt map or any read error is
        /// logged, the file deleted and null returned. An unsupported version or a false flag after
        /// it returns null without deleting.
        /// </summary>
        private IntegrityData LoadMapEntry(string id, string path)
        {
            IntegrityData intData = null;

            try
            {
                new Guid(id);
                using (Stream stream = MetadataHandler.OpenFile(path, false, false))
                {
                    using (BinaryReader br = new BinaryReader(stream, Encoding.Unicode))
                    {
                        // If the version cannot be read it stays 0, which returns null below.
                        short version = 0;
                        try { version = br.ReadInt16(); }
                        catch { }
                        if (version == 2)
                        {
                            if (!br.ReadBoolean())
                                return null;
                        }
                        else
                            return null;

                        // For version 2 the deleted flag sits at 3, after the 2-byte version and
                        // the 1-byte flag, and the parent id at the fixed offset 49.
                        if (version != 2) stream.Seek(MetadataConverter.OffsetMapDeleted(version), SeekOrigin.Begin);
                        else stream.Seek(3, SeekOrigin.Begin);
                        bool deleted = br.ReadBoolean();

                        if (version != 2) stream.Seek(MetadataConverter.OffsetMapParentID(version), SeekOrigin.Begin);
                        else stream.Seek(49, SeekOrigin.Begin);
                        // Both strings are length-prefixed and read with Unicode encoding;
                        // trailing NUL characters are trimmed from the path.
                        string parentid = br.ReadString();
                        string path2 = br.ReadString().TrimEnd(new char[] { (char)0 });

                        // An empty parent or path throws, so the catch deletes the file.
                        if (parentid == "" || path2 == "")
                            throw new Gardalia.Exceptions.CorruptMapException();

                        // The Guid constructor throws FormatException for a non-GUID parent, which
                        // is also caught and deleted.
                        new Guid(parentid); // ensure valid parentid

                        if (version == 2 && !Gardalia.Objects.GardaliaFileData.ValidateMapEntry(stream))
                            throw new Gardalia.Exceptions.CorruptMapException();

                        intData = new IntegrityData(id, parentid, path2, deleted);
                        stream.Close();
                    }
                }
            }
            catch (Exception e)
            {
                LogEvent(string.Format("An error occurred loading '{0}', Removing\r\n{1}", path, e.Message));
                if (File.Exists(path)) File.Delete(path);
            }
            return intData;
        }

        /// <summary>
        /// Overwrites the parent id in $LDMAP$/&lt;id&gt; in place. It reads the 2-byte version
        /// first, then seeks to that version's parent offset and writes a length-prefixed Unicode
        /// string.
        /// </summary>
        private void UpdateMapEntry(string id, string parentid)
        {
            string path = Path.Combine(Path.Combine(MetadataHandler.BasePath, "$LDMAP$"), id);
            using (Stream ms = MetadataHandler.OpenFile(path, true, true))
            {
                using (BinaryWriter br = new BinaryWriter(ms, Encoding.Unicode))
                {
                    byte[] versbytes = new byte[2];
                    ms.Read(versbytes, 0, 2);
                    short version = BitConverter.ToInt16(versbytes, 0);

                    ms.Seek(MetadataConverter.OffsetMapParentID(version), SeekOrigin.Begin);
                    br.Write(parentid); br.Flush(); br.Close();
                }
            }
        }

        /// <summary>
        /// Overwrites the deleted flag in $LDMAP$/&lt;id&gt; in place as a single byte, at the
        /// offset for the version read from the first two bytes.
        /// </summary>
        private void UpdateMapEntry(string id, bool deleted)
        {
            string path = Path.Combine(Path.Combine(MetadataHandler.BasePath, "$LDMAP$"), id);
            using (Stream ms = MetadataHandler.OpenFile(path, true, true))
            {
                using (BinaryWriter br = new BinaryWriter(ms, Encoding.Unicode))
                {
                    byte[] versbytes = new byte[2];
                    ms.Read(versbytes, 0, 2);
                    short version = BitConverter.ToInt16(versbytes, 0);
                    ms.Seek(MetadataConverter.OffsetMapDeleted(version), SeekOrigin.Begin);
                    br.Write(deleted); br.Flush(); br.Close();
                }
            }
        }
    }
}
