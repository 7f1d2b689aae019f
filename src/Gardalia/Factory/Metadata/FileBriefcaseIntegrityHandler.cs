/*
 * Reconciles a briefcase folder on disk with the per-id map entries kept under the hidden $LDMAP$
 * folder and with the server's item list. It queues creates, updates, moves, deletes and recovery
 * moves until the three agree. Calls must come in step order. StartIntegrityCheck loads the map
 * table and walks the folder, pairing each item with its .ldmeta sibling into _filetable and
 * recording clashing ids in _duplicateids. PrepareServerItems and one AddFileId per server item
 * then fill _servertable, and PerformIntegrityCheck matches files to map and server entries by id,
 * then passes leftovers to name-and-parent matching and finally to orphan recovery.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Gardalia.Common;
using Gardalia.Exceptions;
using Gardalia.Interfaces;
using Gardalia.Objects;
using File = System.IO.File;
using FileData = Gardalia.Objects.File;
using FileSystemInfo = Gardalia.Objects.DirectoryEntry;

namespace Gardalia.Factory.Metadata
{
    public class FileBriefcaseIntegrityHandler : FileIntegrityHandlerBase
    {
        /// <summary>
        /// Items whose own path or .ldmeta path is over 259 characters, filled during the scan and
        /// consumed by HandlePathsTooLong; InvalidFile.Equals lets each name and parent pair be
        /// stored once.
        /// </summary>
        private List<InvalidFile>  _invalidPaths    = new List<InvalidFile>();
        /// <summary>
        /// Number of map entries, used as the progress denominator while the folder is scanned.
        /// </summary>
        private double _mapcount;
        /// <summary>
        /// Name, relative to the base path, of the long-path recovery folder; it stays empty when
        /// no long paths were found, which PerformIntegrityCheck tests before announcing the
        /// folder.
        /// </summary>
        private string _longfilenames = "";

        private Dictionary<string, IntegrityData>      _maptable;       // Hash table containing all briefcase map entries
        private List<IntegrityDataFile>                _filetable;      // List containing all of the files in the briefcase
        private Dictionary<string, List<IntegrityDataFile>> _duplicateids;   // Hash table containg any files who have clashing ids
        private Dictionary<string, IntegrityData>      _servertable;    // Hash table containing all files on server indexed by id
        private List<IntegrityDataFile>                _fileorphan;     // List for items found in the folder that could not be matched
        private double                                 _currentcount;   // Number of items processed
        private double                                 _servercount;    // Total number of server items

        /// <summary>
        /// True once PrepareServerItems has created the server table.
        /// </summary>
        public override bool Initialised
        {
            get
            {
                return _servertable != null;
            }
        }


        public FileBriefcaseIntegrityHandler(IUserSession userSession, FileMetaHandler fileMetaHandler)
            : base(userSession, fileMetaHandler)
        {
            
        }

        /*
         * Step 2
         * Start the file and directory scan
         */
        public override void StartIntegrityCheck()
        {
            // Creates the $LDMAP$ folder as hidden and system when it is missing, before map
            // entries are read from it. Then it resets the file table and duplicate index and
            // walks the whole tree, using the root id as the parent id of top-level items.
            UpdateProgress(0);

            string mappath = Path.Combine(MetadataHandler.BasePath, "$LDMAP$");
            if (!Directory.Exists(mappath))
            {
                Directory.CreateDirectory(mappath);
                _userSession.FilesystemTools.SetHiddenAndSystem(mappath, true);
            }

            // Map entries are loaded before the walk because their count is the scan's progress
            // denominator.
            _maptable = GetBriefcaseMapEntries();
            _mapcount = (double)_maptable.Count;

            UpdateProgress(0);
            _filetable = new List<IntegrityDataFile>();
            // Case-insensitive, so ids that differ only in letter case count as one id.
            _duplicateids = new Dictionary<string, List<IntegrityDataFile>>(StringComparer.CurrentCultureIgnoreCase);
            string path = MetadataHandler.BasePath;
            _currentcount = 0;

            ScanDirectoryRecursive(path, MetadataHandler.RootId);
            // Long paths are handled only after the whole walk, when _invalidPaths is complete;
            // the rescan it ends with appends to the same _filetable and _duplicateids.
            if (_invalidPaths.Count > 0)
            {
                HandlePathsTooLong();
            }
        }

        /*
         * Step 3
         * Process server items
         */
        public override void PrepareServerItems(int filecount)
        {
            // Recreated on every run; the expected count only feeds progress, and _currentcount
            // restarts at zero so AddFileId's percentages start from 0.
            _servertable = new Dictionary<string, IntegrityData>(StringComparer.CurrentCultureIgnoreCase);
            _servercount = (double) filecount;
            _currentcount = 0;

            UpdateProgress(0);
        }

        public override void AddFileId(FileId file)
        {
            // The single-argument form treats the item as already uploaded.
            AddFileId(file, true, string.Empty);
        }

        public override void AddFileId(FileId file, bool uploaded, string rootid)
        {
            // Server items start as not deleted; Uploaded later stops PerformIntegrityCheck from
            // logging a Contents change for a local file with this id.
            IntegrityData server = new IntegrityData(file.Id, file.ParentId, file.Name, false, file.Type);
            server.Uploaded = uploaded;
            // Dictionary.Add throws on a repeated id, including one that differs only in case, so
            // each server id may be added once per run.
            _servertable.Add(file.Id, server);

            // Post-increment reports the count before this item: with 200 items the first call
            // shows 0 and the last shows 99 (199 / 200 * 100 = 99.5, truncated).
            UpdateProgress((int) ((_currentcount++ / _servercount)*100));
        }

        /// <summary>
        /// Entry point for folders reached by the normal walk; their items are not flagged as
        /// long-path.
        /// </summary>
        private void ScanDirectoryRecursive(string path, string parentid)
        {
            ScanDirectoryRecursive(path, parentid, false);
        }

        /// <summary>
        /// Scans one folder and pairs each item with its .ldmeta sibling in tempItems, so
        /// Report.doc and Report.doc.ldmeta become one entry whose flags show which halves exist.
        /// Over-long items are set aside and their subtrees recorded by ScanLongPathFolder. The
        /// entries are then copied into _filetable and subfolders recursed with the folder's own id
        /// as parent id, so a folder precedes its contents in _filetable.
        /// </summary>
        private void ScanDirectoryRecursive(string path, string parentid, bool longpath)
        {
            ArrayList folders = new ArrayList();

            // Keyed by the name without .ldmeta; the case-insensitive provider and comparer let
            // the data file and its metadata share one key even when their case differs.
            Hashtable tempItems = new Hashtable(CaseInsensitiveHashCodeProvider.Default, CaseInsensitiveComparer.Default);

            foreach (FileSystemInfo di in _userSession.FilesystemTools.GetDirectoryIterator(path, "*.*"))
            {
                string itemname = di.Name;
                // The five reserved $-named folders are skipped so they never appear as user
                // items.
                if (itemname == "$LDMAP$" || itemname == "$LDTMP$" || itemname == "$LOGS$" || itemname == "$LDBACK$" || itemname == "$LDMAC$")
                {
                    continue;
                }
                // An abort stops the listing here and also ends the folder and pairing loops below
                // at their first check.
                if (_aborted)
                {
                    break;
                }
                string rawname = itemname;
                // rawname is the shared key: a.txt.ldmeta becomes a.txt, while a.txt stays as it
                // is.
                if (rawname.EndsWith(".ldmeta")) rawname = rawname.Remove(rawname.Length - ".ldmeta".Length, ".ldmeta".Length);
                string rawpath = Path.Combine(path, rawname);

                // Check path length
                if (rawpath.Length > 259)
                {
                    // An item failing either length check is logged, recorded once in
                    // _invalidPaths and kept out of tempItems; a directory is also queued so every
                    // item below it gets recorded too, letting HandlePathsTooLong move the whole
                    // subtree.
                    LogEvent("Path exceeds MAX_PATH: " + rawpath);
                    InvalidFile p = new InvalidFile(rawname, path);
                    if (!_invalidPaths.Contains(p)) _invalidPaths.Add(p);
                    if (di.IsDirectory) folders.Add(rawpath);
                    continue;
                }
                // Example: a 255-character rawpath passes the first check, but 255 + 7 = 262 fails
                // this one, because the .ldmeta suffix adds seven characters.
                if ((rawpath + ".ldmeta").Length > 259)
                {
                    LogEvent("Path exceeds MAX_PATH: " + rawpath);
                    InvalidFile p = new InvalidFile(rawname, path);
                    if (!_invalidPaths.Contains(p)) _invalidPaths.Add(p);
                    if (di.IsDirectory) folders.Add(rawpath);
                    continue;
                }


                if (itemname.EndsWith(".ldmeta"))
                {
                    // When no id can be read the pair gets no id; a data-file entry for it stays
                    // in tempItems without metadata and later becomes an orphan that goes to
                    // recovery.
                    string id = LoadIdFromMeta(rawpath + ".ldmeta");

                    if (id == null)
                    {
                        LogEvent("Failed to load id from map entry for " + Path.Combine(path, itemname));
                        continue;
                    } // Skip this item, if there's no id, there's no use for it

                    if (!tempItems.ContainsKey(rawname))
                    {
                        // Metadata seen first: the type comes from what exists on disk, Unknown
                        // when neither a folder nor a file is there, and FileExists stays false
                        // until the data entry is listed.
                        FileType ft = Directory.Exists(rawpath) ? FileType.Folder : File.Exists(rawpath) ? FileType.File : FileType.Unknown;
                        IntegrityDataFile f = new IntegrityDataFile(id, parentid, rawname, rawpath, ft, false, true, false);
                        f.LongPath = longpath;
                        tempItems.Add(rawname, f);
                    } else
                    {
                        // Data file seen first: attach the id and mark the metadata half present.
                        IntegrityDataFile idf = (IntegrityDataFile)tempItems[rawname];
                        idf.MetadataExists = true;
                        idf.ID = id;
                    }
                }
                else
                {
                    if (!tempItems.ContainsKey(rawname))
                    {
                        // probably no metadata
                        FileType ft = Directory.Exists(rawpath) ? FileType.Folder : FileType.File;
                        IntegrityDataFile f = new IntegrityDataFile(null, parentid, rawname, rawpath, ft, false, false, true);
                        f.LongPath = longpath;
                        tempItems.Add(rawname, f);
                    } else {
                        IntegrityDataFile f = (IntegrityDataFile)tempItems[rawname];
                        // Metadata seen first: mark the data half present.
                        f.FileExists = true;
                    }
                }

                // Update progress
                int progress = (int)((double)(_currentcount++ / _mapcount) * 100);
                // Results above 100 occur when the folder holds more items than there are map
                // entries and are shown as 100: with 40 entries, the 20th item computes 19 / 40 *
                // 100 = 47, and the 60th computes 147.
                UpdateProgress(progress <= 100 && progress > 0 ? progress : 100);
            }

            // Over-long folders are walked only after the listing, recording their whole subtree
            // as invalid.
            foreach (string id in folders)
            {
                if (_aborted)
                {
                    break;
                }
                ScanLongPathFolder(id);
            }

            foreach (DictionaryEntry data in tempItems)
            {
                if (_aborted)
                {
                    break;
                }
                // fullpath is used only for the subfolder test below; a folder without metadata
                // recurses with a null parent id, so its contents also start without a parent id.
                string fullpath = Path.Combine(path, (string)data.Key);
                // Hashtable values are typed object, so anything that is not an IntegrityDataFile
                // is skipped.
                if (!(data.Value is IntegrityDataFile)) continue;

                IntegrityDataFile file = (IntegrityDataFile)data.Value;

                // Deal with duplicate ids, all files scanned so far have clashing ids, we store them in a separate list so we can make sure they're resolved in the correct order!
                if (file.ID != null && _duplicateids.ContainsKey(file.ID))
                {
                    // Example: id X found first at /a and then at /b. /a registers X with a null
                    // list and enters _filetable; /b finds the key, starts the list [/b] and stays
                    // out of _filetable, so only HandleDuplicates reaches it. Which copy comes
                    // first follows the walk and the Hashtable's enumeration order.
                    List<IntegrityDataFile> files = _duplicateids[file.ID];
                    // A null value marks an id seen only once; the list is created at the first
                    // clash.
                    if (files == null) files = new List<IntegrityDataFile>();
                    files.Add(file);
                    _duplicateids[file.ID] = files;
                } else if (((IntegrityDataFile) data.Value).ID != null) {
                    // Every non-null id is registered, so ContainsKey means the id has been seen,
                    // and a non-null value means it has clashes.
                    _duplicateids.Add(((IntegrityDataFile)data.Value).ID, null);
                    _filetable.Add(file);
                } else {
                    _filetable.Add(file);
                }


                // Scan this file if it's a folder
                if (Directory.Exists(fullpath)) ScanDirectoryRecursive(fullpath, ((IntegrityDataFile)data.Value).ID);
            }
        }

        /// <summary>
        /// Records every item below an over-long folder as invalid, by its name without .ldmeta and
        /// its parent folder, then recurses into the subfolders after the listing.
        /// </summary>
        private void ScanLongPathFolder(string path)
        {
            ArrayList folders = new ArrayList();
            foreach (FileSystemInfo di in _userSession.FilesystemTools.GetDirectoryIterator(path, "*.*"))
            {
                string itemname = di.Name;
                if (itemname.EndsWith(".ldmeta")) itemname = itemname.Remove(itemname.Length - ".ldmeta".Length, ".ldmeta".Length);
                InvalidFile p = new InvalidFile(itemname, path);
                if (!_invalidPaths.Contains(p)) _invalidPaths.Add(p);
                if (di.IsDirectory) folders.Add(Path.Combine(path, di.Name));
            }

            foreach (string id in folders)
            {
                ScanLongPathFolder(id);                
            }
        }

        /// <summary>
        /// Moves each recorded over-long item and its .ldmeta file into a new "Recovered long
        /// paths" folder under the base path. It then rescans that folder with longpath set, so
        /// later steps transmit an update for each moved item. The folder is created without
        /// queuing a create through MetadataHandler.LogChange; PerformIntegrityCheck transmits its
        /// creation instead.
        /// </summary>
        private void HandlePathsTooLong()
        {
            LogEvent("Processing long file names");
            Dictionary<string, string> FixedFolders = new Dictionary<string, string>(StringComparer.CurrentCultureIgnoreCase);
            _longfilenames = CreateRecoveredFolder("long paths", false);

            foreach (InvalidFile invalid in _invalidPaths)
            {
                string FilePath = Path.Combine(invalid.ParentPath, invalid.FileName);
                // The default target keeps the item's name at the top level of the recovery
                // folder.
                string NewPath = Path.Combine(Path.Combine(MetadataHandler.BasePath, _longfilenames), invalid.FileName);
                bool skipLongPathCheck = false;

                // If the target plus .ldmeta would still pass 259 characters, the name is cut to
                // its first eight characters plus the extension, so "Quarterly results
                // summary.docx" becomes "Quarterl.docx", or a numbered variant when that name is
                // taken.
                if (NewPath.Length + ".ldmeta".Length > 259)
                {
                    LogEvent("Filename is too long, shortening name");
                    string newname = invalid.FileName.Substring(0, 8) + Path.GetExtension(invalid.FileName);
                    string testpath = Path.Combine(Path.Combine(MetadataHandler.BasePath, _longfilenames), newname);
                    if (File.Exists(testpath) || Directory.Exists(testpath))
                    {
                        NewPath = GetNewPath(testpath);
                    }
                    else NewPath = testpath;
                    skipLongPathCheck = true;
                }

                string fold = FilePath;
                // Walks up the original path's parents, looking for a folder already relocated in
                // FixedFolders so the target can be rebased under its new location; the loop ends
                // with fold null when no ancestor matches.
                while ((fold = GetDirectoryName(fold)) != null)
                {
                    if (FixedFolders.ContainsKey(fold))
                    {
                        if (!skipLongPathCheck) NewPath = FixedFolders[fold] + FilePath.Remove(0, fold.Length);
                        else FilePath = FixedFolders[fold] + FilePath.Remove(0, fold.Length);
                        LogEvent("Parent already moved to " + NewPath);
                        break;
                    }
                }

                // When no ancestor was relocated, the item and then its metadata are moved,
                // renamed on collision; a failed move is logged with the last Win32 error and the
                // loop carries on with the next item.
                if (fold == null)
                {
                    LogEvent("File has not moved yet, checking name is valid");
                    if (File.Exists(NewPath) || Directory.Exists(NewPath))
                    {
                        NewPath = GetNewPath(NewPath);
                    }

                    LogEvent("Moving file to " + NewPath);
                    if (!_userSession.FilesystemTools.MoveFile(FilePath, NewPath)) LogEvent("Error moving item! " + Marshal.GetLastWin32Error());
                    if (!_userSession.FilesystemTools.MoveFile(FilePath + ".ldmeta", NewPath + ".ldmeta")) LogEvent("Error moving metadata! " + Marshal.GetLastWin32Error());
                } else if (skipLongPathCheck) {
                    // We've already moved this parent, but the item isn't long path related, just move it
                    if (!_userSession.FilesystemTools.MoveFile(FilePath, NewPath)) LogEvent("Error moving item! " + Marshal.GetLastWin32Error());
                    if (!_userSession.FilesystemTools.MoveFile(FilePath + ".ldmeta", NewPath + ".ldmeta")) LogEvent("Error moving metadata! " + Marshal.GetLastWin32Error());
                } else if (NewPath.Length + ".ldmeta".Length > 259)
                {
                    LogEvent("New path is still too long, moving to recovery root");
                    FilePath = NewPath;
                    NewPath = Path.Combine(Path.Combine(MetadataHandler.BasePath, _longfilenames), invalid.FileName);
                    if (File.Exists(NewPath) || Directory.Exists(NewPath))
                    {
                        NewPath = GetNewPath(NewPath);
                    }

                    if (!_userSession.FilesystemTools.MoveFile(FilePath, NewPath)) LogEvent("Error moving item! " + Marshal.GetLastWin32Error());
                    if (!_userSession.FilesystemTools.MoveFile(FilePath + ".ldmeta", NewPath + ".ldmeta")) LogEvent("Error moving metadata! " + Marshal.GetLastWin32Error());
                } else {
                    LogEvent("Newpath is valid, ");
                }
            }

            // The folder path is joined to the base path, as CreateRecoveredFolder returns a name
            // relative to it.
            ScanDirectoryRecursive(Path.Combine(MetadataHandler.BasePath, _longfilenames), MetadataHandler.GetFileIdFromPath(_longfilenames), true);
        }

        /*
         * Step 4
         * Wrapup, begin the integrity check
         */
        public override void PerformIntegrityCheck()
        {
            // Final step; StartIntegrityCheck and PrepareServerItems must already have filled the
            // tables. totalcount adds the three table sizes, because a fully matched file uses one
            // entry from each table and advances progress three times.
            UpdateProgress(0);
            _currentcount = 0;
            int totalcount = _filetable.Count + _servertable.Count + _maptable.Count;

            // When HandlePathsTooLong ran, its recovery folder is transmitted as a Create before
            // any item inside it is processed.
            if (_longfilenames != "")
            {
                GardaliaFileData file = MetadataHandler.GetFileDataByPath(_longfilenames);
                if (file != null) TransmitUpdate(file.Id, null, ChangeType.Create, FileType.Folder, false, false);
            }

            // Collects files that cannot be matched by id here; the later passes match them by
            // name and parent or move them to recovery.
            _fileorphan = new List<IntegrityDataFile>();

            LogEvent(string.Format("Integrity check starting, Files: {0}, Maps: {1}, Server Entries: {2}", _filetable.Count, _maptable.Count, _servertable.Count));

            /**
             * 3 types of item to deal with
             * File in folder only
             * Map entry only (in case of moved file that was not in the target folder, want the folder to move before we deal with it.)
             * Server entry only, client files deleted however files might have moved locally since we last deleted,
             *                    only move if we're in an updated state so we know it's got no changes.
             */

            // Deal with folders first
            for (int i = 0; i < _filetable.Count; i++)
            {
                IntegrityDataFile file = _filetable[i];

                LogEvent(string.Format("Processing file {0} ({1})", file.Name, file.ID));

                // Files without metadata have no id and go straight to the orphan list.
                if (file.ID == null)
                {
                    _fileorphan.Add(file);
                    continue;
                }
                UpdateProgress((int)((_currentcount++ / totalcount) * 100));

                // Lookups by id in the server table and the map table; null means absent.
                IntegrityData tempitem  = _servertable.ContainsKey(file.ID)    ? _servertable[file.ID] : null;
                IntegrityData tempitem2 = _maptable.ContainsKey(file.ID)       ? _maptable[file.ID] : null;
                
                // Handle duplicates
                if (_duplicateids.ContainsKey(file.ID) && _duplicateids[file.ID] != null)
                {
                    // HandleDuplicates may swap file for the copy that matches the map or server
                    // entry, or set it to null when no copy keeps the id.
                    HandleDuplicates(ref file, tempitem2, tempitem);
                }

                // Null means every copy with this id was dropped or sent to the orphan list.
                if (file == null)
                {
                    continue; // File object has changed somehow, go to next file
                }

                // First deal with the obvious things, this file doesn't exist on server or client, so it's an orphan
                if (tempitem == null && tempitem2 == null)
                {
                    LogEvent("No server entry or map item found for this item");
                    _fileorphan.Add(file);
                    continue;
                }

                if (tempitem == null)
                {
                    // This filedata exists in the folder and in the map, but not on the server, so either we failed to find it's
                    // server ID, or the item has moved since we started the process.
                    LogEvent("We have a map item but no server entry");
                    if (file.ParentId == null) // We couldn't determine parent, it's an orphan
                    {
                        LogEvent("Metadata parentid was null, adding to orphan queue");
                        _fileorphan.Add(file);
                        continue;
                    }
                    // The map entry is rewritten in place to the file's current parent and name.
                    if (file.ParentId != tempitem2.ParentId || file.Name != tempitem2.Name)
                    {
                        LogEvent("Metadata location does not match map item");
                        UpdateMapEntry(tempitem2.ID, file.ParentId, file.Name);
                    }

                    LogEvent("checking for deleted on server");
                    // GetFileDetails gives three outcomes: null means the server has no record, a
                    // set DeletedDate means the item was deleted there, and DateTime.MinValue
                    // means it is live.
                    FileData deletedData = GetFileDetails(file.ID);
                    if (deletedData == null)
                    {
                        if (!file.FileExists)
                        {
                            // deleted on the server, we didn't notice it, and doesn't exist on our client either, remove metadata
                            LogEvent("File does not exist on server and has no physical item, removing");
                            // With neither a server record nor a physical item, the path is
                            // reported lost and its metadata deleted.
                            _lostfiles.Add(GetFilePath(file.Path));
                            _fixes.Add(new IntegrityFix(GetFilePath(file.Path), file.ID, IntegrityFixType.DataLost));
                            MetadataHandler.DeleteFileMetaData(file.ID, false);
                        } else {
                            // This file definitely existed before otherwise we wouldn't have a map entry
                            LogEvent("File does not exist on server, creating");
                            // The physical item is present, so Create is logged, plus Contents for
                            // files, to recreate the item on the server.
                            MetadataHandler.LogChange(GetFilePath(file.Path), ChangeType.Create);
                            if (file.Type == FileType.File) MetadataHandler.LogChange(GetFilePath(file.Path), ChangeType.Contents);
                            _fixes.Add(new IntegrityFix(GetFilePath(file.Path), file.ID, IntegrityFixType.ServerItemCreated));
                        }
                    } else {
                        // The file exists on the server, but has been deleted, it exists on our client too, check it doesn't need updating first then delete
                        if (deletedData.DeletedDate != DateTime.MinValue)
                        {
                            LogEvent("File on server has been deleted, queuing delete");
                            TransmitUpdate(file.ID, null, ChangeType.Delete, FileType.File, true, false); 
                        } else {
                            // We checked the server and the item has been undeleted since we started
                            LogEvent("No deleted item returned from the server, must have been undeleted since we started");
                            // Metadata is loaded through the .ldmeta path; CreatePhysicalFile
                            // marks it online-only, and SaveFileData stores that.
                            GardaliaFileData tempdata = MetadataHandler.GetFileDataByPath(file.Path + ".ldmeta");
                            if (!file.FileExists)
                            {
                                CreatePhysicalFile(deletedData.Type, file, tempdata); // This logs an update for us if the file didn't already exist
                            } else _fixes.Add(new IntegrityFix(tempdata.Path, tempdata.Id, IntegrityFixType.FileUpdated));
                            MetadataHandler.SaveFileData(tempdata);
                            // Items from the long-path rescan were moved on disk, so an update is
                            // transmitted for them.
                            if (file.LongPath)
                            {
                                TransmitUpdate(tempdata.Id, null, ChangeType.Update, tempdata.Type, true, true);
                            }
                            MetadataHandler.LogChange(MetadataHandler.GetRelativePath(file.Path), ChangeType.Moved);
                            LogEvent("Queuing update for this file");
                        }
                    }
                } else if (tempitem2 == null) {
                    // This filedata exists in the folder and on the server, but has no map entry
                    LogEvent("We have a server entry but no map item");

                    if (file.ParentId == null) // We couldn't determine parent, it's an orphan
                    {
                        LogEvent("File has no parent id, adding to orphan list");
                        _fileorphan.Add(file);
                        continue;
                    }

                    LogEvent("Creating map entry");
                    // The downloading flag from the metadata is copied into the new map entry.
                    bool downloadingitem = LoadDownloadingFromMeta(file.Path + ".ldmeta");
                    WriteMapEntry(file.ID, file.Name, file.ParentId, downloadingitem, tempitem.Type);
                    GardaliaFileData tempdata = MetadataHandler.GetFileDataByPath(file.Path + ".ldmeta");

                    if (!file.FileExists)
                    {
                        CreatePhysicalFile(tempitem.Type, file, tempdata);
                    }
                    else
                    {
                        // A Contents change is logged only for a file with no pending Contents or
                        // Upload change, not flagged uploaded on the server and not online-only,
                        // so no second Contents change is added.
                        if (tempdata.IsFile && !tempdata.ChangeLogContains(ChangeType.Contents) && !tempdata.ChangeLogContains(ChangeType.Upload) && !tempitem.Uploaded && !tempdata.Online)
                        {
                            MetadataHandler.LogChange(tempdata, ChangeType.Contents);
                        }
                        _fixes.Add(new IntegrityFix(tempdata.Path, tempdata.Id, IntegrityFixType.FileUpdated));
                    }
                    MetadataHandler.SaveFileData(tempdata);
                    if (file.LongPath)
                    {
                        TransmitUpdate(tempdata.Id, null, ChangeType.Update, tempdata.Type, true, true);
                    }
                    MetadataHandler.LogChange(MetadataHandler.GetRelativePath(file.Path), ChangeType.Moved);
                    LogEvent("Queuing update for this file");
                } else {
                    // File exists in all 3 locations, check the metadata is up to date
                    LogEvent("We have a server entry and a map item");
                    // Check for equality

                    // case 1 for movement

                    if (file.ParentId == tempitem.ParentId && file.ParentId == tempitem2.ParentId && file.Name == tempitem.Name && file.Name == tempitem2.Name)
                    {
                        // Parent and name agree across folder, server and map; only a missing
                        // physical item or unsent contents still need action.
                        LogEvent("All locations match, no update required");
                        GardaliaFileData tempdata = MetadataHandler.GetFileDataByPath(file.Path + ".ldmeta");
                        if (!file.FileExists)
                        {
                            CreatePhysicalFile(tempitem.Type, file, tempdata); // This logs an update for us if the file didn't already exist
                            MetadataHandler.SaveFileData(tempdata);
                            _fixes.Add(new IntegrityFix(tempdata.Path, tempdata.Id, IntegrityFixType.PhysicalFileCreated));
                        } else if (tempdata.IsFile && !tempdata.ChangeLogContains(ChangeType.Contents) && !tempdata.ChangeLogContains(ChangeType.Upload) && !tempitem.Uploaded && !tempdata.Online) {
                            MetadataHandler.LogChange(tempdata, ChangeType.Contents);
                        }
                    } else {
                        // case 2 for movement - parent ids or names differ

                        if (file.ParentId == null)  // We couldn't determine parent, it's an orphan
                        {
                            LogEvent("File has no parent id, adding to orphan list");
                            _fileorphan.Add(file);
                            continue;
                        }
                        LogEvent("File must have moved");
                        GardaliaFileData tempdata = MetadataHandler.GetFileDataByPath(file.Path);
                        // Differences are logged as a Moved change carrying the old parent and a
                        // Renamed change carrying the old name, before the values are overwritten,
                        // so the change log keeps the previous location.
                        if (tempdata.ParentId != file.ParentId)
                        {
                            tempdata.LogChange(new Change(ChangeType.Moved, "", tempdata.ParentId));
                            tempdata.ParentId = file.ParentId;
                        }

                        if (tempdata.FileName != file.Name)
                        {
                            tempdata.LogChange(new Change(ChangeType.Renamed, tempdata.FileName));
                            tempdata.FileName = file.Name;
                        }

                        if (!file.FileExists)
                        {
                            CreatePhysicalFile(tempitem.Type, file, tempdata); // This logs an update for us if the file didn't already exist
                            _fixes.Add(new IntegrityFix(tempdata.Path, tempdata.Id, IntegrityFixType.PhysicalFileCreated));
                        } else {
                            if (tempdata.IsFile && !tempdata.ChangeLogContains(ChangeType.Contents) && !tempdata.ChangeLogContains(ChangeType.Upload) && !tempitem.Uploaded && !tempdata.Online) MetadataHandler.LogChange(tempdata, ChangeType.Contents);
                            _fixes.Add(new IntegrityFix(tempdata.Path, tempdata.Id, IntegrityFixType.FileUpdated));
                        }
                        MetadataHandler.SaveFileData(tempdata);
                        if (file.LongPath)
                        {
                            TransmitUpdate(tempdata.Id, null, ChangeType.Update, tempdata.Type, true, true);
                        }
                        // This Moved change carries the server's name and parent.
                        MetadataHandler.LogChange(MetadataHandler.GetRelativePath(file.Path), ChangeType.Moved, tempitem.Name, tempitem.ParentId);
                        LogEvent("Queuing an update for this file");
                    }
                }

                // Remove this item, we've dealt with it.
                _servertable.Remove(file.ID);
                // Removing matched ids leaves in both tables only the entries that no folder item
                // claimed; the name-based passes below handle those.
                _maptable.Remove(file.ID);

                UpdateProgress((int)((_currentcount++ / totalcount) * 100));
                UpdateProgress((int)((_currentcount++ / totalcount) * 100));
            }

            // We should now have some map items, server items, and client files left to scan based on name and parent id
            LogEvent(string.Format("FileOrphan Count: {0}, MapTable Count: {1}, ServerTable Count: {2}", _fileorphan.Count, _maptable.Count, _servertable.Count));
            // The leftover passes run in order: map items, then server items, then orphans.
            // FixedFolders is shared by the first two, so a folder matched in either pass lets its
            // orphaned children take a parent id in FindItemInFileList.
            if (_fileorphan.Count > 0 || _maptable.Count > 0 || _servertable.Count > 0)
            {
                Dictionary<string, string> FixedFolders = new Dictionary<string, string>(StringComparer.CurrentCultureIgnoreCase);
                ScanRemainingMapItems(totalcount, FixedFolders);
                ScanRemainingServerItems(totalcount, FixedFolders);
                ScanOrphanedFiles();
            }
        }

        /// <summary>
        /// Matches each unclaimed map entry to an orphan by name and parent id. No match, or a File
        /// match without metadata, removes the map entry, and a deleted entry queues a delete.
        /// Otherwise metadata is written or given the map id, the item is updated on or created for
        /// the server, and the match leaves the orphan list; matched folders are added to
        /// FixedFolders.
        /// </summary>
        private void ScanRemainingMapItems(int totalcount, Dictionary<string, string> FixedFolders)
        {
            LogEvent("Scanning remaining map items");
            foreach (IntegrityData mapItem in _maptable.Values)
            {
                if (_aborted)
                {
                    break;
                }
                UpdateProgress((int)((_currentcount++ / totalcount) * 100));
                LogEvent(string.Format("Searching for match with name {0} and parentid {1}", mapItem.Name, mapItem.ParentId));
                IntegrityDataFile fileItem = FindItemInFileList(mapItem.Name, mapItem.ParentId, FixedFolders);
                // && binds tighter than ||: the entry is dropped when nothing matched, or when a
                // File match has no metadata; a folder without metadata can still match.
                if (fileItem == null || fileItem.Type == FileType.File && !fileItem.MetadataExists)
                {
                    LogEvent((fileItem != null ? "Match found without metadata" : "No matching item found") + ", Deleting map entry");
                    MetadataHandler.DeleteMapEntry(mapItem.ID);
                }
                else if (mapItem.Deleted)
                {
                    LogEvent("Match found but file is deleted, queuing delete");
                    TransmitUpdate(mapItem.ID, null, ChangeType.Delete, FileType.File, false, false);
                    _fixes.Add(new IntegrityFix(GetFilePath(fileItem.Path), mapItem.ID, IntegrityFixType.FileDeleted));
                    _fileorphan.Remove(fileItem);
                    UpdateProgress((int)((_currentcount++ / totalcount) * 100));
                }
                else
                {
                    UpdateProgress((int)((_currentcount++ / totalcount) * 100));
                    LogEvent("Matching file found");
                    // Metadata is written when missing or when its id differs from the map entry,
                    // so the orphan takes the map's id.
                    if (!fileItem.MetadataExists || fileItem.ID != mapItem.ID)
                    {
                        LogEvent("File has no metadata, creating");
                        WriteMetaEntry(fileItem.Path, mapItem.ID);
                    }

                    // The server entry is still unclaimed: queue an update and remove the entry,
                    // so ScanRemainingServerItems does not handle it again.
                    if (_servertable.ContainsKey(mapItem.ID))
                    {
                        IntegrityData serverItem = _servertable[mapItem.ID];
                        LogEvent("Matching id found in server table, queuing update");
                        TransmitUpdate(mapItem.ID, null, ChangeType.Update, FileType.File, true, false);
                        _fixes.Add(new IntegrityFix(GetFilePath(fileItem.Path), mapItem.ID, IntegrityFixType.FileUpdated));
                        _servertable.Remove(mapItem.ID);
                        UpdateProgress((int)((_currentcount++ / totalcount) * 100));
                        if (!fileItem.FileExists)
                        {
                            GardaliaFileData tempdata = MetadataHandler.LoadFileData(mapItem.ID);
                            CreatePhysicalFile(serverItem.Type, fileItem, tempdata);
                        }
                    }
                    else
                    {
                        // Otherwise the server is asked directly; null means it has no record of
                        // this id.
                        FileData serverData = GetFileDetails(mapItem.ID);
                        if (serverData == null)
                        {
                            if (!fileItem.FileExists)
                            {
                                LogEvent("File does not exist on server and physical item does not exist, deleting map and metadata");
                                if (File.Exists(fileItem.Path + ".ldmeta")) File.Delete(fileItem.Path + ".ldmeta");
                                string mappath = Path.Combine(Path.Combine(MetadataHandler.BasePath, "$LDMAP$"), mapItem.ID);
                                if (File.Exists(mappath)) File.Delete(mappath);
                                // This continue skips FixedFolders and the orphan removal, so the
                                // item stays in _fileorphan and ScanOrphanedFiles reports it as
                                // lost.
                                continue;
                            }
                            _fixes.Add(new IntegrityFix(GetFilePath(fileItem.Path), mapItem.ID, IntegrityFixType.ServerItemCreated));
                            LogEvent("Item not found on server, queuing create");
                            MetadataHandler.LogChange(GetFilePath(fileItem.Path), ChangeType.Create);
                            if (fileItem.Type == FileType.File) MetadataHandler.LogChange(GetFilePath(fileItem.Path), ChangeType.Contents);
                        }
                        else
                        {
                            LogEvent("Live item found on server, queuing update");
                            TransmitUpdate(mapItem.ID, null, ChangeType.Update, FileType.File, true, false);
                            _fixes.Add(new IntegrityFix(GetFilePath(fileItem.Path), mapItem.ID, IntegrityFixType.FileUpdated));
                            if (!fileItem.FileExists)
                            {
                                GardaliaFileData tempdata = MetadataHandler.LoadFileData(mapItem.ID);
                                CreatePhysicalFile(serverData.Type, fileItem, tempdata);
                            }
                        }
                    }

                    if (fileItem.Type == FileType.Folder) FixedFolders[fileItem.Path] = mapItem.ID;
                    _fileorphan.Remove(fileItem);
                }
            }
        }

        /// <summary>
        /// Matches each server entry still unclaimed to an orphan by name and parent id. Without a
        /// match, or when a File match has no metadata, a client-side Create is transmitted. With a
        /// match, metadata and a map entry are written for the server id, any missing physical item
        /// is created, and a Moved change is logged.
        /// </summary>
        private void ScanRemainingServerItems(int totalcount, Dictionary<string, string> FixedFolders)
        {
            LogEvent("Scanning remaining server items");
            foreach (IntegrityData serverItem in _servertable.Values)
            {
                if (_aborted)
                {
                    break;
                }
                UpdateProgress((int)((_currentcount++ / totalcount) * 100));
                LogEvent(string.Format("Searching for match with name {0} and parentid {1}", serverItem.Name, serverItem.ParentId));
                IntegrityDataFile fileItem = FindItemInFileList(serverItem.Name, serverItem.ParentId, FixedFolders);
                if (fileItem == null || fileItem.Type == FileType.File && !fileItem.MetadataExists)
                {
                    // The fix has an empty path because no local item exists yet.
                    _fixes.Add(new IntegrityFix("", serverItem.ID, IntegrityFixType.ClientItemCreated));
                    LogEvent((fileItem != null ? "Match found without metadata" : "No matching item found") + ", queuing create");
                    TransmitUpdate(serverItem.ID, null, ChangeType.Create, FileType.File, true, false);
                }
                else
                {
                    if (!fileItem.MetadataExists)
                    {
                        LogEvent("Metadata does not exist, creating");
                        WriteMetaEntry(fileItem.Path, serverItem.ID);
                    }

                    LogEvent("Creating map entry");
                    bool downloadingitem = LoadDownloadingFromMeta(fileItem.Path + ".ldmeta");
                    WriteMapEntry(serverItem.ID, serverItem.Name, serverItem.ParentId, downloadingitem, serverItem.Type);
                    if (!fileItem.FileExists)
                    {
                        GardaliaFileData tempdata = MetadataHandler.LoadFileData(serverItem.ID);
                        CreatePhysicalFile(serverItem.Type, fileItem, tempdata);
                    }
                    MetadataHandler.LogChange(GetFilePath(fileItem.Path), ChangeType.Moved);
                    LogEvent("Queuing update");
                    _fixes.Add(new IntegrityFix(GetFilePath(fileItem.Path), serverItem.ID, IntegrityFixType.FileUpdated));
                    if (fileItem.Type == FileType.Folder) FixedFolders[fileItem.Path] = serverItem.ID;
                    _fileorphan.Remove(fileItem);
                    UpdateProgress((int)((_currentcount++ / totalcount) * 100));
                }
            }
        }

        /// <summary>
        /// Final pass over the unmatched items. Duplicates get a new id first. Existing items
        /// lacking a parent id or metadata move into a recovery folder made on first need; existing
        /// items with both stay in place or follow a moved parent and are re-created on the server;
        /// items with no physical half are reported lost. MovedFolders maps each relocated folder's
        /// old path to its new one, so descendants handled after it are rebased.
        /// </summary>
        private void ScanOrphanedFiles()
        {
            bool recoveryCreated = false;
            string recoveryFolder = string.Empty;
            Dictionary<string, string> MovedFolders = new Dictionary<string, string>(StringComparer.CurrentCultureIgnoreCase);
            LogEvent("Scanning orphaned files");

            foreach (IntegrityDataFile fileItem in _fileorphan)
            {
                if (_aborted)
                {
                    break;
                }

                string oldId = null;
                // A duplicate copy gets a fresh 32-hex-digit GUID ("N" format) and a null parent
                // id, which sends it down the recovery branch below; the new id is written into
                // its .ldmeta at its current path, or at the rebased path when an ancestor has
                // already moved.
                if (fileItem.IsDuplicate)
                {
                    LogEvent("fileItem is a duplicate, changing id");
                    fileItem.ParentId = null;
                    oldId = fileItem.ID;
                    fileItem.ID = Guid.NewGuid().ToString("N");
                    if (File.Exists(fileItem.Path) || Directory.Exists(fileItem.Path))
                    {
                        UpdateMetadataId(fileItem.Path, fileItem.ID);
                    } else if (recoveryCreated) {
                        string origpath = fileItem.Path;
                        string movedpath = null;
                        string fold = origpath;
                        // Path.GetDirectoryName returns null at the root, which ends the walk; the
                        // deepest relocated ancestor wins. Example: with C:\Base\Docs mapped to
                        // C:\Base\Rec\Docs, C:\Base\Docs\a.txt becomes C:\Base\Rec\Docs\a.txt.
                        while ((fold = Path.GetDirectoryName(fold)) != null)
                        {
                            if (MovedFolders.ContainsKey(fold))
                            {
                                movedpath = MovedFolders[fold] + origpath.Remove(0, fold.Length);
                                LogEvent("Parent already moved to " + movedpath);
                                break;
                            }
                        }
                        if (movedpath != null)
                        {
                            UpdateMetadataId(movedpath, fileItem.ID);
                        }
                    }
                }

                // Recovery branch for items that exist but lack a parent id or metadata; the log
                // text names which reason applied.
                if (fileItem.FileExists && (fileItem.ParentId == null || !fileItem.MetadataExists))
                {
                    LogEvent("Moving file to recovery folder because " + (fileItem.ParentId != null ? "File has no metadata" : "parentid was null"));
                    // One recovery folder per call, created with a queued Create, is shared by
                    // every item moved below.
                    if (!recoveryCreated)
                    {
                        recoveryFolder = CreateRecoveredFolder();
                        LogEvent("Creating recovery folder for path " + recoveryFolder);
                        recoveryCreated = true;
                    }

                    string OldPath = fileItem.Path;
                    string NewPath = Path.Combine(MetadataHandler.BasePath, Path.Combine(recoveryFolder, fileItem.Name));
                    string fold = OldPath;
                    while ((fold = Path.GetDirectoryName(fold)) != null)
                    {
                        if (MovedFolders.ContainsKey(fold))
                        {
                            NewPath = MovedFolders[fold] + OldPath.Remove(0, fold.Length);
                            LogEvent("Parent already moved to " + NewPath);
                            break;
                        }
                    }

                    bool moved = false;
                    // When the rebased path plus .ldmeta exceeds 259 characters, the target falls
                    // back to the top level of the recovery folder; if the item has already left
                    // OldPath with its parent, it is moved from that inherited long path.
                    if ((NewPath + ".ldmeta").Length > 259)
                    {
                        LogEvent("Newpath is too long, moving to recovery root");
                        string LongPath = NewPath;
                        NewPath = Path.Combine(MetadataHandler.BasePath, Path.Combine(recoveryFolder, fileItem.Name));
                        if (!File.Exists(OldPath) && !Directory.Exists(OldPath))
                        {
                            LogEvent("File has already moved, moving manually");
                            if (File.Exists(NewPath) || Directory.Exists(NewPath))
                            {
                                NewPath = GetNewPath(NewPath);
                            }
                            LogEvent("Moving item to " + NewPath);
                            fileItem.Name = Path.GetFileName(NewPath);
                            _userSession.FilesystemTools.MoveFile(LongPath, NewPath);
                            _userSession.FilesystemTools.MoveFile(LongPath + ".ldmeta", NewPath + ".ldmeta");
                            moved = true;
                            if (fileItem.Type == FileType.Folder) MovedFolders.Add(OldPath, NewPath);
                        }
                    }

                    // The item is still in its original place: move it and its .ldmeta, renaming
                    // on collision; fileItem.Name takes the final name so the map entry written
                    // below matches the disk.
                    if (File.Exists(OldPath) || Directory.Exists(OldPath))
                    {
                        LogEvent("Item has not moved yet");
                        if (File.Exists(NewPath) || Directory.Exists(NewPath))
                        {
                            NewPath = GetNewPath(NewPath);
                        }
                        LogEvent("Moving item to " + NewPath);
                        fileItem.Name = Path.GetFileName(NewPath);
                        if (fileItem.Type == FileType.Folder) Directory.Move(OldPath, NewPath);
                        else File.Move(OldPath, NewPath);
                        if (File.Exists(OldPath + ".ldmeta")) File.Move(OldPath + ".ldmeta", NewPath + ".ldmeta");
                        moved = true;
                        if (fileItem.Type == FileType.Folder) MovedFolders.Add(OldPath, NewPath);
                    }

                    string relativepath = NewPath.Remove(0, MetadataHandler.BasePath.Length);
                    // Three outcomes. With no metadata, a new id is created and Create is queued,
                    // plus Contents for files. With metadata but no map file, a map entry is
                    // written and a create, move or contents change is queued. When both exist,
                    // the saved metadata is re-parented and Moved is logged with the old parent.
                    if (!fileItem.MetadataExists)
                    {
                        LogEvent("Metadata does not exist, creating new metadata");
                        string newid = MetadataHandler.CreateNewFileMetadata(relativepath, fileItem.Type).Id;
                        MetadataHandler.LogChange(relativepath, ChangeType.Create);
                        if (fileItem.Type == FileType.File) MetadataHandler.LogChange(relativepath, ChangeType.Contents);
                        _fixes.Add(new IntegrityFix(GetFilePath(fileItem.Path), newid, IntegrityFixType.MovedToRecovery));
                    }
                    else if (!File.Exists(Path.Combine(Path.Combine(MetadataHandler.BasePath, "$LDMAP$"), fileItem.ID)))
                    {
                        _fixes.Add(new IntegrityFix(GetFilePath(fileItem.Path), fileItem.ID, IntegrityFixType.MovedToRecovery));
                        LogEvent("Creating map entry");
                        bool downloadingitem = LoadDownloadingFromMeta(NewPath + ".ldmeta");
                        WriteMapEntry(fileItem.ID, fileItem.Name, MetadataHandler.GetParentId(relativepath), downloadingitem, fileItem.Type);
                        if (fileItem.IsDuplicate)
                        {
                            LogEvent("Item is a duplicate, sending create to server");
                            MetadataHandler.LogChange(relativepath, ChangeType.Create);
                        }
                        else
                        {
                            if (moved || fileItem.LongPath)
                            {
                                LogEvent("Item was moved, sending update");
                                TransmitUpdate(fileItem.ID, null, ChangeType.Update, fileItem.Type, true, true);
                                MetadataHandler.LogChange(relativepath, ChangeType.Moved);
                            }
                            if (fileItem.Type == FileType.File) MetadataHandler.LogChange(relativepath, ChangeType.Contents);
                        }
                    }
                    else
                    {
                        _fixes.Add(new IntegrityFix(GetFilePath(fileItem.Path), fileItem.ID, IntegrityFixType.MovedToRecovery));
                        GardaliaFileData tempdata = MetadataHandler.LoadFileData(fileItem.ID);
                        string oldparent = tempdata.ParentId;
                        tempdata.ParentId = MetadataHandler.GetParentId(NewPath);
                        MetadataHandler.SaveFileData(tempdata);
                        if (fileItem.LongPath)
                        {
                            TransmitUpdate(fileItem.ID, null, ChangeType.Update, fileItem.Type, true, true);
                        }
                        MetadataHandler.LogChange(relativepath, ChangeType.Moved, "", oldparent);
                    }

                    // A re-id'd duplicate that was downloading or set to download is made
                    // online-only (KeepOnline for files, None for folders). Its pending Contents
                    // changes are dropped, a Duplicate change records the old id, and a Duplicate
                    // update is transmitted.
                    if (fileItem.IsDuplicate && oldId != null)
                    {
                        GardaliaFileData dupdata = MetadataHandler.LoadFileData(fileItem.ID);
                        if (dupdata.Downloading || dupdata.DownloadPref == DownloadPreference.Download)
                        {
                            dupdata.Downloading = false;
                            dupdata.Online = dupdata.Type == FileType.File;
                            dupdata.DownloadPref = dupdata.Type != FileType.File ? DownloadPreference.None : DownloadPreference.KeepOnline;
                            dupdata.LogChange(new Change(ChangeType.Duplicate, oldId, string.Empty));
                            dupdata.RemoveAllChangeTypes(ChangeType.Contents);
                            dupdata.Duplicate = true;
                            MetadataHandler.SaveFileData(dupdata);
                            TransmitUpdate(dupdata.Id, dupdata.Path, ChangeType.Duplicate, FileType.File, false, false);
                        }
                    }
                }
                else if (fileItem.FileExists)
                {
                    // An item with both metadata and a parent id stays where it is unless an
                    // ancestor was moved; in that case its path is rebased the same way as above.
                    string NewPath = fileItem.Path;
                    string fold = fileItem.Path;
                    while ((fold = Path.GetDirectoryName(fold)) != null)
                    {
                        if (MovedFolders.ContainsKey(fold))
                        {
                            NewPath = MovedFolders[fold] + NewPath.Remove(0, fold.Length);
                            LogEvent("Parent already moved to " + NewPath);
                            _fixes.Add(new IntegrityFix(GetFilePath(fileItem.Path), fileItem.ID, IntegrityFixType.MovedToRecovery));
                            break;
                        }
                    }

                    // Over-long rebased paths go to the top level of the recovery folder, renamed
                    // on collision; if no recovery folder was created in this call, recoveryFolder
                    // is empty and the target sits directly in the base path.
                    if ((NewPath + ".ldmeta").Length > 259)
                    {
                        LogEvent("Newpath is too long, moving to recovery root");
                        string LongPath = NewPath;
                        string RootPath = Path.Combine(Path.Combine(MetadataHandler.BasePath, recoveryFolder), fileItem.Name);
                        if (File.Exists(RootPath) || Directory.Exists(RootPath))
                        {
                            RootPath = GetNewPath(RootPath);
                        }
                        LogEvent("Moving item to " + RootPath);
                        fileItem.Name = Path.GetFileName(RootPath);
                        _userSession.FilesystemTools.MoveFile(LongPath, RootPath);
                        _userSession.FilesystemTools.MoveFile(LongPath + ".ldmeta", RootPath + ".ldmeta");
                        if (fileItem.Type == FileType.Folder) MovedFolders.Add(fileItem.Path, RootPath);
                        NewPath = RootPath;
                    }

                    LogEvent("File exists with metadata, creating map entry for path " + NewPath);
                    // The map entry takes the parent id of the current location, then Create is
                    // logged, plus Contents for files.
                    bool downloadingitem = LoadDownloadingFromMeta(fileItem.Path + ".ldmeta");
                    WriteMapEntry(fileItem.ID, fileItem.Name, MetadataHandler.GetParentId(NewPath), downloadingitem, fileItem.Type);
                    LogEvent("Queuing create for file");
                    if (fileItem.LongPath)
                    {
                        TransmitUpdate(fileItem.ID, null, ChangeType.Update, fileItem.Type, true, true);
                    }
                    MetadataHandler.LogChange(GetFilePath(NewPath), ChangeType.Create);
                    if (fileItem.Type == FileType.File) MetadataHandler.LogChange(GetFilePath(NewPath), ChangeType.Contents);
                }
                else
                {
                    // No physical item: the path is reported lost and its .ldmeta deleted, at the
                    // rebased location when an ancestor moved.
                    _fixes.Add(new IntegrityFix(GetFilePath(fileItem.Path), fileItem.ID, IntegrityFixType.DataLost));
                    LogEvent("File " + fileItem.Name + " has no physical item, inform the user that we lost their data");
                    if (fileItem.MetadataExists)
                    {
                        string OrigPath = fileItem.Path;
                        string MetaPath = fileItem.Path;
                        string fold = fileItem.Path;
                        while ((fold = Path.GetDirectoryName(fold)) != null)
                        {
                            if (MovedFolders.ContainsKey(fold))
                            {
                                MetaPath = MovedFolders[fold] + OrigPath.Remove(0, fold.Length);
                                LogEvent("Parent already moved to " + MetaPath);
                                break;
                            }
                        }

                        // Over-long metadata paths are deleted through FilesystemTools instead of
                        // File.Delete.
                        if ((MetaPath + ".ldmeta").Length > 259)
                        {
                            _userSession.FilesystemTools.DeleteFile(MetaPath + ".ldmeta");
                        }
                        else if (File.Exists(MetaPath + ".ldmeta")) File.Delete(MetaPath + ".ldmeta");
                    }
                    _lostfiles.Add(GetFilePath(fileItem.Path));
                }

                // Progress in this pass is measured against the size of the file table.
                UpdateProgress((int)((_currentcount++ / _filetable.Count) * 100));
            }
        }

        /// <summary>
        /// Chooses which copy sharing file's id keeps it: first the copy whose parent and name
        /// match the map entry, otherwise one matching the server entry. Copies without a physical
        /// item lose their .ldmeta and are dropped. Copies outside the surviving copy of a
        /// duplicated parent, or matching neither entry, are marked IsDuplicate and orphaned for a
        /// new id. file returns the winner or null.
        /// </summary>
        private void HandleDuplicates(ref IntegrityDataFile file, IntegrityData mapItem, IntegrityData serverItem)
        {
            LogEvent("File has duplicates");
            List<IntegrityDataFile> dup = _duplicateids[file.ID];
            // When the parent folder's id also clashed, its copies' list gives ParentPath, the
            // path of the last listed parent copy not marked duplicate; copies located elsewhere
            // sit under a duplicated parent.
            List<IntegrityDataFile> files = file.ParentId != null && _duplicateids.ContainsKey(file.ParentId) ? _duplicateids[file.ParentId] : null;
            if (files == null)
                files = new List<IntegrityDataFile>();
            
            List<IntegrityDataFile> prnts = files;

            if (!file.FileExists)
            {
                if (File.Exists(file.Path + ".ldmeta")) File.Delete(file.Path + ".ldmeta");
                LogEvent(String.Format("Duplicate at path {0} has no physical item, removing", file.Path));
                file = null;
            }

            string ParentPath = "";
            foreach (IntegrityDataFile idf in prnts)
            {
                if (!idf.IsDuplicate) ParentPath = idf.Path;
            }

            IntegrityDataFile mapMatch = null;
            IntegrityDataFile serverMatch = null;

            // Checks run in priority order: wrong parent copy, then map match, then server match;
            // a copy that matches nothing is orphaned.
            if (file != null && ParentPath != "" && Path.GetDirectoryName(file.Path) != ParentPath)
            {
                LogEvent(String.Format("Parent is a duplicate so this file must also be a duplicate. Path: {0}", file.Path));
                file.IsDuplicate = true;
                _fileorphan.Add(file);
                file = null;
            } else if (file != null && mapItem != null && file.ParentId == mapItem.ParentId && file.Name == mapItem.Name) {
                mapMatch = file;
            } else if (file != null && serverItem != null && file.ParentId == serverItem.ParentId && file.Name == serverItem.Name) {
                serverMatch = file;
            } else if (file != null) {
                LogEvent(String.Format("Duplicate at path {0} does not match server or client, moving to recovery", file.Path));
                file.IsDuplicate = true;
                _fileorphan.Add(file);
                file = null;
            }
            // Walks backwards so RemoveAt does not shift entries still to be visited; the mapMatch
            // == null and serverMatch == null tests keep the first match of each kind, and later
            // equal matches fall through to the orphan branch.
            for (int i = dup.Count - 1; i >= 0; i--)
            {
                IntegrityDataFile idf = dup[i];

                if (!idf.FileExists)
                {
                    if (File.Exists(idf.Path + ".ldmeta")) File.Delete(idf.Path + ".ldmeta");
                    LogEvent(String.Format("Duplicate at path {0} has no physical item, removing", idf.Path));
                    dup.RemoveAt(i);
                    continue;
                }

                if (ParentPath != "" && Path.GetDirectoryName(idf.Path) != ParentPath)
                {
                    LogEvent(String.Format("Duplicate at path {0} does not match server or client, moving to recovery", idf.Path));
                    idf.IsDuplicate = true;
                    _fileorphan.Add(idf);

                    continue;
                }
                if (mapItem != null && idf.ParentId == mapItem.ParentId && idf.Name == mapItem.Name && mapMatch == null)
                {
                    mapMatch = idf;
                    LogEvent(String.Format("Duplicate at path {0} matches the client map", idf.Path));
                }
                else if (serverItem != null && idf.ParentId == serverItem.ParentId && idf.Name == serverItem.Name && serverMatch == null)
                {
                    LogEvent(String.Format("Duplicate at path {0} matches the server entry", idf.Path));
                    serverMatch = idf;
                }
                else {
                    LogEvent(String.Format("Duplicate at path {0} does not match server or client, moving to recovery", idf.Path));
                    idf.IsDuplicate = true;
                    _fileorphan.Add(idf);
                }
            }

            // The map match wins and a separate server match is orphaned: if copy A matches the
            // map and copy B the server, A keeps the id and B is re-id'd into recovery. With
            // neither match, file ends up null.
            if (mapMatch != null)
            {
                if (serverMatch != null) { 
                    LogEvent(String.Format("Duplicate at path {0} matches server not client, moving to recovery", serverMatch.Path));
                    serverMatch.IsDuplicate = true;
                    _fileorphan.Add(serverMatch);
                }
                file = mapMatch;
            } else if (serverMatch != null) file = serverMatch;
        }

        /// <summary>
        /// Creates an empty placeholder file or folder at the item's path and marks fileData
        /// online-only: not downloading, KeepOnline, pending Contents changes removed, and a
        /// PhysicalFileCreated fix recorded. If anything already exists at the path, it returns at
        /// once and leaves fileData untouched. fileData is not saved here.
        /// </summary>
        private void CreatePhysicalFile(FileType fileType, IntegrityDataFile file, GardaliaFileData fileData)
        {
            LogEvent("Entering CreatePhysicalFile for path: " + file.Path);
            if (File.Exists(file.Path) || Directory.Exists(file.Path))
            {
                LogEvent("Tried to create a physical item where one already exists, returning");
                return;
            }

            LogEvent("Physical item does not exist on the client, creating as online only");
            if (fileType == FileType.File)
            {
                LogEvent("Creating file at location: " + file.Path);
                // The using block disposes the stream at once, leaving a zero-length file.
                using (File.Create(file.Path))
                {
                }
            }
            else if (fileType == FileType.Folder)
            {
                LogEvent("Create folder at location: " + file.Path);
                Directory.CreateDirectory(file.Path);
            }
            else LogEvent("Cannot create an item with an unknown type!");

            fileData.Online = true;
            fileData.Downloading = false;
            fileData.DownloadPref = DownloadPreference.KeepOnline;
            fileData.RemoveAllChangeTypes(ChangeType.Contents);
            _fixes.Add(new IntegrityFix(fileData.Path, fileData.Id, IntegrityFixType.PhysicalFileCreated));
            LogEvent("Exiting CreatePhysicalFile");
        }
        
        /// <summary>
        /// Reads one map file into an IntegrityData, or returns null for a version 2 entry flagged
        /// deleted. Any failure is logged and deletes the map file. Failures include an id or
        /// parent id that is not a GUID, an empty parent or name, or a version 2 entry that fails
        /// validation.
        /// </summary>
        private IntegrityData LoadMapEntry(string id, string path)
        {
            IntegrityData map = null;
            try
            {
                // The id is parsed only to validate it; the result is discarded.
                new Guid(id);
                using (Stream mapstream = MetadataHandler.OpenFile(path, false, false))
                using (BinaryReader mapreader = new BinaryReader(mapstream, Encoding.Unicode))
                {
                    short metaversion = 0;

                    // An unreadable version leaves metaversion at 0, which then selects the
                    // version 0 offsets.
                    try
                    {
                        metaversion = mapreader.ReadInt16();
                    }
                    catch
                    {
                    }
                    
                    // Version 2 keeps a deleted flag right after the version; a set flag returns
                    // null without deleting the file.
                    if (metaversion == 2) 
                    {
                        if (mapreader.ReadBoolean())
                            return null; // Item has been deleted, we don't need to scan it
                    }

                    // Version 2 uses fixed offsets; other versions ask MetadataConverter for
                    // theirs.
                    if (metaversion != 2)
                        mapstream.Seek(MetadataConverter.OffsetMapDeleted(metaversion), SeekOrigin.Begin);
                    else
                        mapstream.Seek(3, SeekOrigin.Begin);

                    bool downloading = mapreader.ReadBoolean();

                    if (metaversion != 2)
                        mapstream.Seek(MetadataConverter.OffsetMapParentID(metaversion), SeekOrigin.Begin);
                    else
                        mapstream.Seek(49, SeekOrigin.Begin);

                    string parentid = mapreader.ReadString();
                    // The stored name is padded with '\0' characters, which are trimmed here;
                    // UpdateMapEntry writes names padded to 256.
                    string filename = mapreader.ReadString().TrimEnd('\0');
                    // CorruptMapException is caught below like any other failure, so the entry is
                    // deleted.
                    if (parentid == "" || filename == "") throw new CorruptMapException();


                    new Guid(parentid);
                    if (metaversion == 2 && !GardaliaFileData.ValidateMapEntry(mapstream)) 
                        throw new CorruptMapException();

                    map = new IntegrityData(id, parentid, filename, downloading);
                    // Success, good save
                    mapstream.Close();
                }
            } catch (Exception e)  {
                // Invalid or corrupt map entry, remove it
                LogEvent(String.Format("An error occurred loading '{0}', Removing\r\n{1}", path, e.Message));
                if (File.Exists(path)) File.Delete(path);
            }
            return map;
        }

        /// <summary>
        /// Overwrites the parent id and the name in place in an existing map file, at offsets
        /// chosen from its two-byte version; BinaryWriter writes each as a length-prefixed UTF-16
        /// string.
        /// </summary>
        private void UpdateMapEntry(string id, string parent, string filename)
        {
            string mappath = Path.Combine(Path.Combine(MetadataHandler.BasePath, "$LDMAP$"), id);
            using (Stream stream = MetadataHandler.OpenFile(mappath, true, true))
            using (BinaryWriter writer = new BinaryWriter(stream, Encoding.Unicode))
            {
                byte[] versionarr = new byte[2];
                // Reading the version leaves the stream at offset 2, but each write is positioned
                // by Seek.
                stream.Read(versionarr, 0, 2);

                // Parent
                short metaversion = Common.BitConverter.ToInt16(versionarr, 0);
                stream.Seek(MetadataConverter.OffsetMapParentID(metaversion), SeekOrigin.Begin);
                writer.Write(parent);
                // Filename
                stream.Seek(MetadataConverter.OffsetMapFilename(metaversion), SeekOrigin.Begin);
                // Padding to 256 characters keeps a written name of up to that length the same
                // size, so a shorter new name overwrites all of an older padded one.
                writer.Write(filename.PadRight(256, '\0'));
                writer.Flush();
                writer.Close();
            }
        }

        /// <summary>
        /// Returns the downloading flag from a metadata file; a missing file or any read failure
        /// gives false, and a failure is logged. Version 2 keeps the flag at offset 2, right after
        /// the version; other versions take the offset from MetadataConverter.
        /// </summary>
        private bool LoadDownloadingFromMeta(string path)
        {
            bool downloading = false;
            try
            {
                if (!File.Exists(path)) return false;
                using (Stream mapstream = MetadataHandler.OpenFile(path, false, false))
                using (BinaryReader mapreader = new BinaryReader(mapstream, Encoding.Unicode))
                {
                    short metaversion = 0;

                    try
                    {
                        metaversion = mapreader.ReadInt16();
                    }
                    catch
                    {
                    }

                    if (metaversion != 2)
                        mapstream.Seek(MetadataConverter.OffsetMetaDownloading(metaversion), SeekOrigin.Begin);
                    else
                        mapstream.Seek(2, SeekOrigin.Begin);

                    downloading = mapreader.ReadBoolean();
                    mapstream.Close();
                    
                }
            }
            catch (Exception e)
            {
                LogEvent(String.Format("An error occurred loading '{0}'\r\n{1}", path, e.Message));
            }
            return downloading;
        }

        /// <summary>
        /// Writes the map file named by the id under $LDMAP$: the block built by
        /// GardaliaFileData.CreateMapEntry, followed by a short 1 and two empty length-prefixed
        /// strings.
        /// </summary>
        private void WriteMapEntry(string id, string filename, string parent, bool downloading, FileType type)
        {
            string mappath = Path.Combine(Path.Combine(MetadataHandler.BasePath, "$LDMAP$"), id);
            using (Stream mapstream = MetadataHandler.OpenFile(mappath, true, true)) 
            {
                byte[] buffer = GardaliaFileData.CreateMapEntry(parent, filename, downloading, type);
                using (BinaryWriter writer = new BinaryWriter(mapstream, Encoding.Unicode))
                {
                    writer.Write(buffer);
                    writer.Write((short)1);
                    writer.Write("");
                    writer.Write("");
                    mapstream.Flush();
                    mapstream.Close();
                }
            }
        }
        

        /// <summary>
        /// Rewrites the id inside the path's .ldmeta file in place; version 2 stores it at offset
        /// 68, and other versions use MetadataConverter's offset. ScanOrphanedFiles calls it when a
        /// duplicate copy gets a new id.
        /// </summary>
        private void UpdateMetadataId(string path, string id)
        {
            string metapath = path + ".ldmeta";
            using (Stream stream = MetadataHandler.OpenFile(metapath, true, true))
            {
                byte[] versionarr = new byte[2];
                stream.Read(versionarr, 0, 2);

                // Id
                short metaversion = Common.BitConverter.ToInt16(versionarr, 0);
                if (metaversion != 2)
                    stream.Seek(MetadataConverter.OffsetMetaID(metaversion), SeekOrigin.Begin);
                else
                    stream.Seek(68, SeekOrigin.Begin);
                using (BinaryWriter writer = new BinaryWriter(stream, Encoding.Unicode))
                {
                    writer.Write(id);
                    stream.Flush();
                    stream.Close();
                }
            }
        }

        /* Data object containing information about a file in a folder, extending the base integritydata object with 2 fields so we can identify conditions where
         * either a data file or metadata file exist, but not the other half. */
        private class IntegrityDataFile : IntegrityData
        {
            /// <summary>
            /// FileExists and MetadataExists record which halves of the pair the scan saw; Path is
            /// the full path of the data file, without .ldmeta.
            /// </summary>
            public bool FileExists;
            public bool MetadataExists;
            public string Path;
            /// <summary>
            /// Set for items found by the rescan of the long-path recovery folder; these items get
            /// an extra update transmitted when processed.
            /// </summary>
            public bool LongPath = false;

            /// <summary>
            /// metaexists comes before fileexists, so (..., false, true, false) means not deleted,
            /// metadata seen, data file not yet seen.
            /// </summary>
            public IntegrityDataFile(string id, string parentid, string name, string path, FileType type, bool deleted, bool metaexists, bool fileexists)
                : base(id, parentid, name, deleted, type)
            {
                FileExists = fileexists;
                MetadataExists = metaexists;
                Path = path;
            }
        }

        /// <summary>
        /// Name without .ldmeta and parent folder path of an item whose path is too long.
        /// </summary>
        private class InvalidFile
        {
            public string FileName;
            public string ParentPath;

            public InvalidFile(string filename, string parentpath)
            {
                FileName = filename;
                ParentPath = parentpath;
            }

            /// <summary>
            /// Value equality on both strings, compared case-sensitively, lets List.Contains in the
            /// scanners skip repeats.
            /// </summary>
            public override bool Equals(object obj)
            {
                if (obj.GetType() != typeof(InvalidFile)) return false;
                return ((InvalidFile) obj).FileName == FileName && ((InvalidFile) obj).ParentPath == ParentPath;
            }

            public override int GetHashCode()
            {
                return base.GetHashCode();
            }
        }

        /// <summary>
        /// Cuts the path at its last separator and returns null for an empty path or when that
        /// separator is at index 2, as in C:\Data: C:\Data\Sub gives C:\Data, and C:\Data gives
        /// null.
        /// </summary>
        private static string GetDirectoryName(string path)
        {
            if (path == "") return null;
            if (path.LastIndexOf(Path.DirectorySeparatorChar) == 2) return null;
            return path.Remove(path.LastIndexOf(Path.DirectorySeparatorChar), path.Length - path.LastIndexOf(Path.DirectorySeparatorChar));
        }

        /// <summary>
        /// Strips the base path prefix when path lies within it, keeping the leading separator:
        /// base C:\Base and C:\Base\a.txt give \a.txt; other paths are returned unchanged.
        /// </summary>
        private string GetFilePath(string path)
        {
            return PathUtils.IsWithinPath(path, MetadataHandler.BasePath) ? path.Remove(0, MetadataHandler.BasePath.Length) : path;
        }

        /// <summary>
        /// Returns the first free numbered variant beside currentpath, checking for both files and
        /// folders: report.txt becomes report (2).txt, then report (3).txt, and a folder named Docs
        /// becomes Docs (2). Numbering starts at 2 because x starts at 1 and is pre-incremented.
        /// </summary>
        private string GetNewPath(string currentpath)
        {
            string path = currentpath;
            LogEvent("A file already exists at path: " + currentpath);
            string newpath;
            int x = 1;
            do
            {
                newpath = Path.Combine(Path.GetDirectoryName(path),
                    String.Format("{0} ({1}){2}",
                    Path.GetFileNameWithoutExtension(path),
                    ++x,
                    ((Path.HasExtension(path)) ? Path.GetExtension(path) : "")
                    )
                    );
            } while (File.Exists(newpath) || Directory.Exists(newpath));

            path = newpath;
            return path;
        }

        /// <summary>
        /// Matches by name and parent id only, with no path match.
        /// </summary>
        private IntegrityDataFile FindItemInFileList(string name, string parentid, Dictionary<string, string> FixedFolders)
        {
            return FindItemInFileList(name, parentid, null, FixedFolders);
        }

        /// <summary>
        /// Returns the first orphan not marked duplicate whose name and parent id match, or whose
        /// path equals path when one is given; returns null when none matches or on abort. Orphans
        /// with no parent id take one from FixedFolders once their parent folder has been matched,
        /// and keep it for later searches.
        /// </summary>
        private IntegrityDataFile FindItemInFileList(string name, string parentid, string path, Dictionary<string, string> FixedFolders)
        {
            IntegrityDataFile result = null;
            foreach (IntegrityDataFile fileItem in _fileorphan)
            {
                if (_aborted)
                {
                    break;
                }
                if (fileItem.ParentId == null) // Try to establish parents for folders now we are sure they've been created in some subfolders, this will loop through until all items have been started
                {
                    string preName = Directory.GetParent(fileItem.Path).FullName;
                    if (FixedFolders.ContainsKey(preName)) fileItem.ParentId = FixedFolders[preName];
                }

                // && binds tighter than ||, so this is either a name-and-parent match or a path
                // match.
                if (fileItem.Name == name && fileItem.ParentId == parentid || (path != null && fileItem.Path == path))
                {
                    if (!fileItem.IsDuplicate)
                    {
                        result = fileItem;
                        break;
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Default recovery folder, with no suffix and a queued server create.
        /// </summary>
        private string CreateRecoveredFolder()
        {
            return CreateRecoveredFolder("", true);
        }

        /// <summary>
        /// Creates a folder named "Recovered {suffix} {day}-{month}-{year}" under the base path,
        /// adding " (2)", " (3)" and so on while the name is taken. It creates folder metadata and
        /// returns the name relative to the base path; an empty suffix leaves two spaces after
        /// Recovered. With QueueCreate, the create goes through MetadataHandler.LogChange;
        /// otherwise a Create change is added to the loaded metadata object.
        /// </summary>
        private string CreateRecoveredFolder(string suffix, bool QueueCreate)
        {
            string dirName = string.Format("Recovered {0} {1}-{2}-{3}", suffix, DateTime.Now.Day, DateTime.Now.Month, DateTime.Now.Year);
            string path = Path.Combine(MetadataHandler.BasePath, dirName);

            int count;
            if (Directory.Exists(path))
            {
                count = 2;
                while (true)
                {
                    string tpath = string.Format("{0} ({1})", dirName, count++);
                    path = Path.Combine(MetadataHandler.BasePath, tpath);
                    if (Directory.Exists(path))
                    {
                        continue;
                    } else {
                        dirName = tpath;
                        break;
                    }
                }
            }

            Directory.CreateDirectory(path);
            
            string RecParentId = MetadataHandler.CreateNewFileMetadata(PathUtils.ROOTCHAR + dirName, FileType.Folder).Id;
            if (QueueCreate) MetadataHandler.LogChange(PathUtils.ROOTCHAR + dirName, ChangeType.Create);
            else
            {
                GardaliaFileData data = MetadataHandler.LoadFileData(RecParentId);
                data.LogChange(new Change(ChangeType.Create));
            }

            return dirName;
        }

    }
}
