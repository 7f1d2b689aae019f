/*
 * Reconciles backed-up folders across the local disk, the SQLite metadata and the server.
 * StartIntegrityCheck loads every metadata row into _maptable and _folders, then walks each valid
 * backup root on disk. Rows matched to an existing path, and metadata newly created for unmatched
 * paths, are recorded in _filetable as ID to path; rows never matched are flagged deleted and a
 * delete is transmitted. The server pass then runs: PrepareServerItems must precede AddFileId,
 * which collects server root IDs. PerformIntegrityCheck consumes _filetable, so
 * StartIntegrityCheck must run before it.
 */
#region

using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using Gardalia.Common;
using Gardalia.Objects;

#endregion

namespace Gardalia.Factory.Metadata
{
    public class SQLiteBackupIntegrityHandler : SQLiteIntegrityHandlerBase
    {
        #region Constructor

        /// <summary>
        /// backupRootId is the parent ID that every backup root is expected to have; roots with
        /// another parent are moved under it in StartIntegrityCheck.
        /// </summary>
        public SQLiteBackupIntegrityHandler(Interfaces.IUserSession userSession, SQLiteMetaHandler sqLiteMetaHandler, string backupRoot, string backupRootId)
            : base(userSession, sqLiteMetaHandler)
        {
            _backupRoot = backupRoot;
            _backupRootId = backupRootId;
        }
        #endregion

        #region Class variables

        private string _backupRoot;
        private string _backupRootId;
        /// <summary>
        /// Null until PrepareServerItems runs, so AddFileId cannot be called before it.
        /// </summary>
        private List<FileId> _serverItems;
        /// <summary>
        /// Held as a double so the progress division in ScanDirectoryRecursive is floating-point;
        /// e.g. _pos 5 with 200 rows gives 2.5 percent.
        /// </summary>
        private double _mapcount;

        #endregion

        /// <summary>
        /// Always reports ready, since this handler needs no setup beyond its constructor.
        /// </summary>
        public override bool Initialised
        {
            get { return true; }
        }

        #region Variables

        /// <summary>
        /// Every loaded row keyed by ID, case-insensitive. Rows are removed as they are matched on
        /// disk, and whatever is left after scanning is treated as gone.
        /// </summary>
        private Dictionary<string, IntegrityData> _maptable = new Dictionary<string, IntegrityData>(StringComparer.CurrentCultureIgnoreCase);
        /// <summary>
        /// ID to full local path for every item confirmed or created on the client. Dictionary.Add
        /// throws on a duplicate ID, so each ID must be recorded once per run.
        /// </summary>
        private Dictionary<string, string> _filetable = new Dictionary<string, string>(StringComparer.CurrentCultureIgnoreCase);
        /// <summary>
        /// Parent ID to its child rows, letting each directory level fetch its expected children
        /// without a query.
        /// </summary>
        private Dictionary<string, List<IntegrityData>> _folders = new Dictionary<string, List<IntegrityData>>();
        /// <summary>
        /// Counts rows visited across all recursion levels, for the progress percentage.
        /// </summary>
        private int _pos = 0;
        #endregion

        public override void StartIntegrityCheck()
        {
            // Progress stays indeterminate while the whole table is read, since no total is known
            // until _mapcount is set.
            SetUnknownProgress(true);
            LoadAllBackupFiles();
            var _rootfolders = LoadRootFolders();
            SetUnknownProgress(false);
            //Iterate through all our folders that should be backed up

            foreach (var Data in _rootfolders.Values)
            {
                if (_aborted) return;
                bool _reset = false;
                // A root whose parent is not the backup root is moved under it, unless a folder
                // with the same name already exists there. In that case the root is skipped and
                // stays in _maptable, so the final loop deletes it.
                if (Data.ParentId != _backupRootId)
                {
                    LogEvent(string.Format("ParentID {0} does not match clientident {1}, checking for existing backup", Data.ParentId, _backupRootId));
                    //Check for existing folder with root ID
                    string _existingid = _metadataHandler.LoadIdByParentIdAndName(_backupRootId, Data.Name, false);
                    if (!String.IsNullOrEmpty(_existingid))
                    {
                        LogEvent("Backup with this path already set, removing");
                        continue;
                    }
                    UpdateDB(Data.ID, _backupRootId);
                    _reset = true;
                }
                GardaliaFileData _root = _metadataHandler.LoadFileData(Data.ID);
                _metadataHandler.AddBackedUpFolder(_root);

                // The move is logged with the previous parent ID so the change can be replayed.
                if (_reset) _metadataHandler.LogChange(_root, ChangeType.Move, _root.FileName, Data.ParentId);

                ScanDirectoryRecursive(Data.Name, Data.ID);
                // Removing the root from _maptable keeps it out of the delete loop below.
                _maptable.Remove(Data.ID);
                _filetable.Add(Data.ID, Data.Name);
            }

            //Now remove any remaining files in the maptable
            foreach (string _entry in _maptable.Keys)
            {
                if (_aborted) return;
                LogEvent(string.Format("Marking map entry as deleted and sending delete for {0}", _entry));
                // Only rows not already flagged are updated, but a delete is transmitted for every
                // leftover entry regardless.
                if (!_maptable[_entry].Deleted) UpdateDB(_entry, true);

                //As a final chance, send over a delete for this file just in case we're missing something, as if something exists
                //in our database that we couldn't process then this is our last chance to fix it
                TransmitUpdate(_entry, "", ChangeType.Delete, FileType.Unknown, false, true);
            }
        }




        #region Scan server files

        public override void PrepareServerItems(int filecount)
        {
            // The file count is ignored; this only resets the collected list.
            _serverItems = new List<FileId>();
        }

        public override void AddFileId(FileId file)
        {
            AddFileId(file, true, string.Empty);
        }

        /// <summary>
        /// Only the ID is kept; the uploaded flag and root ID play no part in the backup check.
        /// </summary>
        public override void AddFileId(FileId file, bool uploaded, string rootid)
        {
            _serverItems.Add(file);
        }

        public override void PerformIntegrityCheck()
        {
            foreach (FileId root in _serverItems)
            {
                if (_aborted) return;
                // A server root absent from _filetable has no local counterpart and is deleted on
                // the server.
                if (!_filetable.ContainsKey(root.Id))
                {
                    LogEvent(string.Format("Backup root with id {0} not found on client, removing on server", root.Id));
                    TransmitUpdate(root.Id, null, ChangeType.Delete, FileType.File, false, true);
                    continue;
                }
                UpdateStatus(string.Format(GetResourceString("Integrity_Checking", "Checking {0}"), root.Name));
                ScanServerItems(root.Id);
                // Removing checked roots leaves _filetable holding only the IDs the server never
                // reported.
                _filetable.Remove(root.Id);
            }
            UpdateStatus(GetResourceString("Integrity_Cleanup", "Performing final cleanup"));
            //Now everything inside _filetable that wasn't checked on the server needs to be uploaded
            double _position = 0;
            foreach (string _fileid in _filetable.Keys)
            {
                if (_aborted) return;
                GardaliaFileData _file = _metadataHandler.LoadFileData(_fileid);
                if (_file != null)
                {
                    if (!_file.Deleted)
                    {
                        // Items without a queued Create get one, and files also get an
                        // UploadChunk. Items that already have one are transmitted directly
                        // instead.
                        if (!_file.ChangeLogContains(ChangeType.Create))
                        {
                            //Not in the changelog, so queue it for creation
                            LogEvent(string.Format("File with id {0} and name {1} does not exist on server, queuing create", _file.Id, _file.FileName));
                            _metadataHandler.LogChange(_file, ChangeType.Create);
                            if (_file.Type == FileType.File) _metadataHandler.LogChange(_file, ChangeType.UploadChunk);
                        }
                        else TransmitUpdate(_file.Id, null, ChangeType.Create, _file.Type, false, false);
                    }
                }
                // E.g. with 4 remaining IDs, the first iteration reports 25 percent.
                UpdateProgress((++_position / _filetable.Keys.Count) * 100);
            }
        }


        #endregion


        #region Scan local files

        private void ScanDirectoryRecursive(string datapath, string parentid)
        {
            // Entries of this directory keyed by full path, case-insensitive, after exclusions and
            // system files are dropped. Add throws if two entries share a path that differs only
            // by case.
            Dictionary<string, DirectoryEntry> _newitems = new Dictionary<string, DirectoryEntry>(StringComparer.CurrentCultureIgnoreCase);
            // Directory path to metadata ID. It stays null until a row is matched or metadata is
            // created, and only non-null IDs are recursed into.
            Dictionary<string, string> _directorylookup = new Dictionary<string, string>(StringComparer.CurrentCultureIgnoreCase);

            DirectoryIterator _trawler = _userSession.FilesystemTools.GetDirectoryIterator(datapath, "*.*");
            foreach (DirectoryEntry _currentFile in _trawler)
            {
                if (_aborted) return;
                if (_metadataHandler.BackupExclusionCheck(_currentFile.FullName, _currentFile.IsDirectory, _currentFile.IsTemporary, true)) continue;
                if (_currentFile.IsSystemFile) continue;
                _newitems.Add(_currentFile.FullName, _currentFile);
                if (_currentFile.IsDirectory) _directorylookup.Add(_currentFile.FullName, null);
            }


            List<IntegrityData> _folderlist = new List<IntegrityData>();
            if (_folders.ContainsKey(parentid)) _folderlist = _folders[parentid];
            foreach (IntegrityData Data in _folderlist)
            {
                if (_aborted) return;
                UpdateProgress((++_pos / _mapcount) * 100);
                //Check it exists
                string _ccheck = Path.Combine(datapath, Data.Name);
                // A row whose file is no longer on disk is skipped. It stays in _maptable, so
                // StartIntegrityCheck deletes it at the end.
                if (!_newitems.ContainsKey(_ccheck))
                {
                    LogEvent(string.Format("File not found at {0}, removing row from db", _ccheck));
                    continue;
                }
                if (Data.Deleted)
                {
                    // A deleted row found on disk again is restored, unless a different live row
                    // with the same name exists under the same parent. In that case this row stays
                    // in _maptable and is deleted later.
                    string _existingid = _metadataHandler.LoadIdByParentIdAndName(parentid, Data.Name, false);
                    if (!_existingid.IsNullOrEmpty() && !_existingid.Equals(Data.ID, StringComparison.OrdinalIgnoreCase))
                    {
                        //Yep, already exists so get rid of this one because it's just a duplicate!
                        LogEvent(string.Format("Live file already exists at {0}, Removing {1}", _ccheck, Data.ID));
                        continue;
                    }
                    UpdateDB(Data.ID, false);
                }
                else if (Data.RowVersion.Length == 0)
                {
                    //if our guid is 0 here, its because it needs one generating for it later
                    GardaliaFileData _latest = _metadataHandler.LoadFromDisk(Data.ID);
                    if (!_latest.IsSynced && !_latest.ChangeLogContains(ChangeType.Create))
                        _metadataHandler.LogChange(_latest, ChangeType.Create);
                }
                //It's in our metadata and the filesystem, so remove it from our scanner list, flag it up, and make sure the database is updated
                _newitems.Remove(_ccheck);
                _maptable.Remove(Data.ID);
                // Matched folders get their ID here so the final loop can recurse into them.
                if (Data.Type == FileType.Folder) _directorylookup[_ccheck] = Data.ID;
                _filetable.Add(Data.ID, _ccheck);
            }
            //Now anything remaning in _newitems needs adding either to the database, the changelog, or both
            //_newitems contains everything that we didn't see in the DB this run
            foreach (string _newitem in _newitems.Keys)
            {
                if (_aborted) return;
                DirectoryEntry _data = _newitems[_newitem];
                // Paths not matched by any row get fresh metadata under this parent, flagged as
                // backup and visible.
                GardaliaFileData _entry = GardaliaFileData.CreateNewFileDataForPath(_newitem);
                _entry.Backup = true;
                _entry.Hidden = false;
                _entry.ReadOnly = false;
                _entry.ParentId = parentid;
                _entry.ModifiedDate = _data.LastWriteTime;
                if (!_data.IsDirectory)
                {
                    _entry.Type = FileType.File;
                    _entry.Size = _data.Length;
                }
                else
                {
                    _entry.Type = FileType.Folder;
                }
                // An IOException skips only this item. A skipped directory keeps a null ID and is
                // not recursed into.
                try
                {
                    LogEvent(string.Format("Creating metadata for {0}", _newitem));
                    _entry = _metadataHandler.CreateNewFileMetadata(_entry);

                    // The ID returned by CreateNewFileMetadata is recorded, so the server pass
                    // treats the item as a local one.
                    _filetable.Add(_entry.Id, _newitem);
                    _entry.DontTransfer = false;
                    _metadataHandler.LogChange(_entry, ChangeType.Create);
                    if (_entry.Type == FileType.File)
                    {
                        //Small files now get uploaded on 'create' with the chunk command
                        _metadataHandler.LogChange(_entry, ChangeType.UploadChunk);
                    }
                    else
                    {
                        _directorylookup[_newitem] = _entry.Id;
                    }
                }
                catch (IOException)
                {
                    //skip this and continue if we fail to create due to errors, as it could be a permissions issue or an invalid name causing us to fail
                    continue;
                }
            }

            // Descends depth-first into every directory with a known ID, so recursion depth
            // follows folder depth.
            foreach (string _dir in _directorylookup.Keys)
            {
                if (_aborted) return;
                string _sd = _directorylookup[_dir];

                if (_sd != null) ScanDirectoryRecursive(_dir, _sd);
                else Console.WriteLine(string.Format("Skipping folder {0} as ID was null", _dir));
            }

        }

        #endregion

        #region Data reading

        /// <summary>
        /// Each child the server returns must be in _filetable, otherwise it is deleted on the
        /// server. Known children are removed so the cleanup loop does not create them again.
        /// </summary>
        private void ScanServerItems(string id)
        {
            //Read the children of that ID node and compare them with our local data
            foreach (FileId child in GetChildItems(id))
            {
                if (!_filetable.ContainsKey(child.Id))
                {
                    LogEvent(string.Format("File with ID {0} not found on client, deleting on server", child.Id));
                    TransmitUpdate(child.Id, null, ChangeType.Delete, FileType.File, false, true);
                }
                else _filetable.Remove(child.Id);
            }
        }

        private void LoadAllBackupFiles()
        {
            // Columns read by position: 0 ID, 1 parent, 2 name, 4 row version, 5 type, 11 backup
            // flag, 12 deleted flag, 20 a numeric value. Guids are formatted with "N", giving 32
            // hex digits without hyphens, to match the string IDs used elsewhere.
            foreach (object[] _data in _metadataHandler.LoadAllEntriesFromDB(true))
            {
                string _id = ((Guid)_data[0]).ToString("N");
                string _pid = ((Guid)_data[1]).ToString("N");
                string _name = _data[2].ToString();
                bool _isdeleted = Convert.ToBoolean(_data[12]);
                FileType _type = (FileType)(short)_data[5];
                byte[] _rowVersion = (byte[])_data[4];
                bool _isBackup = Convert.ToBoolean(_data[11]);
                long _datadesc = Convert.ToInt64(_data[20]);

                // Add throws if the table returns the same ID twice.
                _maptable.Add(_id, new IntegrityData(_id, _pid, _name, _isdeleted, _type, _rowVersion));
                if (_folders.ContainsKey(_pid))
                {
                    _folders[_pid].Add(_maptable[_id]);
                }
                else _folders[_pid] = new List<IntegrityData>() { _maptable[_id] };

                // Only live rows without the backup flag and with a positive column-20 value are
                // added to _datamap, grouping the IDs that share that value.
                if (!_isdeleted && !_isBackup)
                {
                    //First, fill the datamap
                    if (_datadesc > 0)
                    {
                        if (_datamap.ContainsKey(_datadesc))
                            _datamap[_datadesc].Add(_id);
                        else _datamap[_datadesc] = new List<string>() { _id };
                    }
                }
            }
            // Taken once before scanning begins, so progress is measured against the full row
            // count.
            _mapcount = _maptable.Count;
        }

        private Dictionary<string, IntegrityData> LoadRootFolders()
        {
            // Keyed by folder name, case-insensitive, so that when two rows name the same path the
            // first one read wins.
            Dictionary<string, IntegrityData> _rootfolders = new Dictionary<string, IntegrityData>(StringComparer.CurrentCultureIgnoreCase);

            //From this, scan the metadata tables for folders assigned with the 'backup' flag
            foreach (object[] _backupFolder in _metadataHandler.LoadAllBackupRoots())
            {
                string _id = ((Guid)_backupFolder[0]).ToString("N");

                // Roots without a loaded row, deleted roots and roots whose name is not an
                // absolute path are skipped. Skipped roots that have a row stay in _maptable and
                // are deleted later.
                if (!_maptable.ContainsKey(_id)) continue;

                IntegrityData _data = _maptable[_id];
                if (_data.Deleted)
                {
                    LogEvent("This folder is marked as deleted, removing");
                    continue;
                }
                if (!_data.Name.IsPathRooted())
                {
                    LogEvent(string.Format("{0} does not have a fully qualified name, removing", _id));
                    continue;
                }
                if (_rootfolders.ContainsKey(_data.Name))
                {
                    LogEvent("This folder is already being backed up, removing");
                    continue;
                }

                _rootfolders.Add(_data.Name, _data);
            }
            return _rootfolders;
        }

        #endregion

    }
}
