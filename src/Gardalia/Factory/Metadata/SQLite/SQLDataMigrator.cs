/*
 * Converts a cache kept as per-item .ldmeta files and binary map entries under OldBasePath into a
 * SQLite Files and ChangeLogs database inside a parallel "_new" tree, then swaps the two trees.
 * The constructor prepares the new tree, its hidden folders, the database and the logger. Start
 * runs ThreadProc on a worker thread, which scans the item tree recursively, then processes the
 * backup folder, then inserts any map entries still left. Items whose metadata or map entry is
 * missing or corrupt are rebuilt from what is on disk or from OnGetFileByInfo; failures set
 * RunIntegrity. Stop clears Running, which the scan and backup loops poll, and OnComplete reports
 * whether the swap happened.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.IO;
using System.Text;
using System.Threading;
using Gardalia.Common;
using Gardalia.Exceptions;
using Gardalia.Interfaces;
using Gardalia.Localisation;
using Gardalia.Mac;
using Gardalia.Objects;
using File = System.IO.File;

namespace Gardalia.Factory.Metadata.SQLite
{
	public class SQLDataMigrator : IRunnable, ILogName
	{
		/// <summary>
		/// Used by WriteChangeLog, one row per Change, where Sequence is the change's index in the
		/// array. The values are positional, so they follow the ChangeLogs column order.
		/// </summary>
		internal const string CHANGELOG_INSERT = "INSERT INTO ChangeLogs VALUES(@Id, @Sequence, @Type, @OldName, @OldParentId)";

		/// <summary>
		/// Raised on the worker thread from ThreadProc's finally block. The argument is true only
		/// when both directory moves succeeded.
		/// </summary>
		public event Action<bool> OnComplete;
		/// <summary>
		/// Created once in the constructor. A Thread cannot be started twice, so Start is
		/// single-use per instance.
		/// </summary>
		private Thread _runner;
		private IConfiguration _config;
		/// <summary>
		/// OldBasePath is CacheFolder\.LD\CacheName and NewBasePath adds "_new". For example,
		/// "main" becomes ".LD\main" and ".LD\main_new". After a successful run the new tree takes
		/// the old name and the old tree gets "_old".
		/// </summary>
		private string NewBasePath, OldBasePath;
		private string _databaseFilePath, _databaseConnectionString;
		
		private Logger _logger;
		private const string LOGNAME = "SQLDataMigrator";

		/// <summary>
		/// Built lazily from _databaseFilePath, so that path must be set before the first read, as
		/// the constructor does before CreateDatabase. Each method opens and closes its own
		/// connection with these settings.
		/// </summary>
		internal string DatabaseConnectionString
		{
			get
			{
				if (_databaseConnectionString == null)
					_databaseConnectionString = String.Format("Data Source={0};synchronous=Off;Journal_Mode=TRUNCATE;locking_mode=EXCLUSIVE;temp_store=MEMORY",
							_databaseFilePath);
				return _databaseConnectionString;
			}
		}
		private IFileProgress _fileProgress;

		/// <summary>
		/// Called by WriteNewMetaEntry to find candidate files by parent id and name. If no handler
		/// is attached, the call throws inside that method's try, and it returns false.
		/// </summary>
		public event GetFileByInfoDelegate OnGetFileByInfo;
		private bool _finished;

		private LocalisationManager _resouceManager;

		private IFilesystemTools _fileSystemTools;

		/// <summary>
		/// Set when an item cannot be recovered, or when a map-entry insert hits a constraint
		/// violation. Nothing here resets it.
		/// </summary>
		public bool RunIntegrity { get; set; }

		/// <summary>
		/// True only after the old tree has been renamed and the new tree has taken its place.
		/// </summary>
		public bool Finished
		{
			get { return _finished; }
		}

		/// <summary>
		/// Only prepares the new tree and does not start the thread. Existing folders and an
		/// existing data.dat are reused as they are, and all four folders are marked hidden and
		/// system either way.
		/// </summary>
		public SQLDataMigrator(IFilesystemTools fileSystemTools, IConfiguration config, IFileProgress fileProgress, LocalisationManager resourceManager)
		{
			Logging.LogVerbose("SQLDataMigrator: Creating...");

			_resouceManager = resourceManager;
			_fileProgress = fileProgress;
			_config = config;

			_runner = new Thread(this.ThreadProc);
			_fileSystemTools = fileSystemTools;

			OldBasePath = Path.Combine(Path.Combine(_config.CacheFolder, ".LD"), _config.CacheName);
			NewBasePath = OldBasePath + "_new";

			string mapPath = Path.Combine(NewBasePath, "$LDMAP$");
			if (!Directory.Exists(mapPath))
			{
                Logging.LogVerbose("SQLDataMigrator: Creating directory \"{0}\"...", mapPath);
				Directory.CreateDirectory(mapPath);
			}

			string tmpPath = Path.Combine(NewBasePath, "$LDTMP$");
			if (!Directory.Exists(tmpPath))
			{
                Logging.LogVerbose("SQLDataMigrator: Creating directory \"{0}\"...", tmpPath);
				Directory.CreateDirectory(tmpPath);
			}

			string bakPath = Path.Combine(NewBasePath, "$LDBACK$");
			if (!Directory.Exists(bakPath))
			{
                Logging.LogVerbose("SQLDataMigrator: Creating directory \"{0}\"...", bakPath);
				Directory.CreateDirectory(bakPath);
			}

            string logPath = Path.Combine(NewBasePath, "$LOGS$");
			if (!Directory.Exists(logPath))
			{
                Logging.LogVerbose("SQLDataMigrator: Creating directory \"{0}\"...", logPath);
				Directory.CreateDirectory(logPath);
			}

			_fileSystemTools.SetHiddenAndSystem(mapPath, true);
			_fileSystemTools.SetHiddenAndSystem(tmpPath, true);
			_fileSystemTools.SetHiddenAndSystem(bakPath, true);
			_fileSystemTools.SetHiddenAndSystem(logPath, true);
			_fileSystemTools.SetHiddenAndSystem(Path.Combine(_config.CacheFolder, ".LD"), true);

			// The database lives in the new tree's $LDMAP$ folder, so it moves with the tree when
			// the trees are swapped.
			_databaseFilePath = Path.Combine(mapPath, "data.dat");
			if (!File.Exists(_databaseFilePath))
			{
				Logging.LogVerbose("SQLDataMigrator: Creating database \"{0}\"...", _databaseFilePath);
			    SQLiteMetaHandler.CreateDatabase(_databaseFilePath, DatabaseConnectionString);
				Logging.LogVerbose("SQLDataMigrator: Created database \"{0}\"", _databaseFilePath);
			}

			Logging.LogVerbose("SQLDataMigrator: Creating logger...");
			// Disposed in ThreadProc's finally block, so LogEvent is meant for use only while the
			// worker runs.
			_logger = new Logger(NewBasePath, config.Username, config.ClientIdent, config.LogBuffersize);
			_logger.LogEvent(this, "Ready");
			
			Logging.LogVerbose("SQLDataMigrator: Created");
		}
		

		public bool Running { get; private set; }

		public string LogName
		{
			get { return LOGNAME; }
		}

		public void Start()
		{
			// Set before the thread starts, so the first Running check inside the loops does not
			// see false.
			Running = true;
			_runner.Start();
		}

		/// <summary>
		/// Cooperative: loops stop at their next Running check. Join waits at most five seconds,
		/// and Stop returns even if the worker is still busy.
		/// </summary>
		public void Stop()
		{
			Running = false;
			_runner.Join(5000);
		}

		/// <summary>
		/// The stage order matters. The scan deletes the map and meta files of non-folder items it
		/// handles, so ProcessMapEntries only meets the map entries the scan did not reach, plus
		/// those of folders, which the scan keeps.
		/// </summary>
		private void ThreadProc()
		{
			try 
			{
				_logger.LogEvent(this, "Starting conversion");

				if (_fileProgress != null)
					_fileProgress.SetFilename(string.Format(GetResourceString("Migrator_UpdatingList", "Updating your {0} file list..."), GetResourceString("ProductName","Gardalia")));

				// Scans from the old root with delete false, so the root itself is never removed.
				// Returning early after Stop still runs the finally block, and OnComplete then
				// receives false.
				ScanDirectoryRecursive(OldBasePath, "00000000000000000000000000000000", false);
				if (!Running) return;

				ProcessBackupFolders();
				if (!Running) return;

				ProcessMapEntries();
				if (!Running) return;

				Thread.Sleep(2000);

				// The old tree is renamed first so the new tree can take its name. If the second
				// move throws, the catch logs it and _finished stays false.
				Directory.Move(OldBasePath, OldBasePath + "_old");
				Directory.Move(NewBasePath, OldBasePath);

				_logger.LogEvent(this, "Completed conversion");
				_finished = true;
			}
			catch (Exception ex) 
			{
			    if (_logger != null)
			        _logger.LogEvent(this, ex.ToString());
			    else
			        Logging.LogError(ex.ToString());
			}
			finally
			{
				// Runs on success, failure and early return alike. Listeners always hear once, and
				// Running is cleared last.
				if (OnComplete != null)
					OnComplete(_finished);

				if (_logger != null)
					_logger.Dispose();

				Running = false;
			}

		}

		/// <summary>
		/// Walks every file left in the old $LDMAP$ folder. PENDING.DMP is left in place. The two
		/// list files are copied over, and every other name is treated as a map entry id: it is
		/// checked, loaded without metadata and inserted if it is not backup data. This loop does
		/// not poll Running.
		/// </summary>
		private void ProcessMapEntries()
		{
			if (_fileProgress != null)
				_fileProgress.SetFilename(GetResourceString("Performing final processing (this may take a while)", "Performing final processing (this may take a while)"));

			string baseMapPath = Path.Combine(OldBasePath, "$LDMAP$");
			if (!Directory.Exists(baseMapPath))
				return;

			DirectoryIterator iterator = _fileSystemTools.GetDirectoryIterator(baseMapPath, "*.*");
			foreach (DirectoryEntry info in iterator)
			{
				if (StringsMatch(info.Name, "PENDING.DMP"))
				{
				}
				else if (StringsMatch(info.Name, "PeerList.dat") || StringsMatch(info.Name, "InternalExclusions.dat"))
				{
                    // New entries only- an updated version may have been written
                    if (File.Exists(info.FullName.Replace(OldBasePath, NewBasePath)))
                        File.Delete(info.FullName.Replace(OldBasePath, NewBasePath));

					// The target is the same relative path in the new tree, made by swapping the
					// OldBasePath prefix for NewBasePath.
					File.Move(info.FullName, info.FullName.Replace(OldBasePath, NewBasePath));
				}
				else
				{
					string mapFileName = info.Name;

					// check that the map entry can be loaded
					if (!CheckMapEntry(mapFileName, null))
					{
						continue;
					}

					// With no meta path, LoadFileData gives the item the relative path "\" and
					// marks files as downloading and online.
					GardaliaFileData fileData = LoadFileData(mapFileName, null);
					// check that the file data is populate or that it's not backup data
					if (fileData == null || fileData.Backup)
					{
						continue;
					}

					try
					{
						// Inserts without the existence check InsertFileData makes. A constraint
						// violation, such as an id already inserted during the scan, only flags
						// RunIntegrity, while any other SQLite error propagates and aborts the
						// run.
						InsertFileIntoDatabase(fileData);
					}
					catch (SQLiteException ex)
					{
						if (!ex.Message.ToLower().Contains("abort due to constraint violation")) throw;
						RunIntegrity = true;
					}
				}
			}
		}

		/// <summary>
		/// Looks only at .ldexcl and .ldmeta files in the old $LDBACK$ folder, and only those with
		/// a matching directory. For example, "$LDBACK$\x.ldmeta" needs the directory "$LDBACK$\x".
		/// .ldexcl files move to the new tree; .ldmeta files are resolved to an id, checked, loaded
		/// with their metadata and upserted. Here a constraint violation is ignored without
		/// flagging RunIntegrity.
		/// </summary>
		private void ProcessBackupFolders()
		{
			if (_fileProgress != null)
				_fileProgress.SetFilename(string.Format(GetResourceString("Migrator_ProcessBackup", "Processing {0} folders..."), GetResourceString("BackupProduct", "backup").ToLower()));

			string backupPath = Path.Combine(OldBasePath, "$LDBACK$");
			if (!Directory.Exists(backupPath))
				return;

			DirectoryIterator iterator = _fileSystemTools.GetDirectoryIterator(backupPath, "*.*");
			foreach (DirectoryEntry info in iterator)
			{
				if (!Running)
					return;

                if (!info.Name.EndsWith(".ldexcl")
                    && !info.Name.EndsWith(".ldmeta"))
                {
                    continue;
                }

				// Strips both extensions to find the directory the file describes; entries without
				// that directory are skipped and left in the old tree.
				string fullPath = info.FullName.Replace(".ldmeta", "").Replace(".ldexcl", "");
				if (!Directory.Exists(fullPath))
				{
					continue;
				}

				if (info.Name.EndsWith(".ldexcl"))
				{
					File.Move(info.FullName, info.FullName.Replace(OldBasePath, NewBasePath));
				}
				else if (info.Name.EndsWith(".ldmeta"))
				{
					string fileName = LoadIdFromMeta(info.FullName);
					if (fileName.IsNullOrEmpty())
					{
						continue;
					}

					// check that the map entry can be loaded
					if (!CheckMapEntry(fileName, _config.ClientIdent))
					{
						continue;
					}

					GardaliaFileData fileData = LoadFileData(fileName, info.FullName);
					if (fileData == null)
					{
						continue;
					}

					try
					{
						InsertFileData(fileData);
					}
					catch (SQLiteException ex)
					{
						if (!ex.Message.ToLower().Contains("abort due to constraint violation")) throw;
					}
				}
			}
		}

		/// <summary>
		/// Makes two passes over the folder. The first collects every non-reserved entry that is
		/// not an .ldmeta file; the second processes each .ldmeta and strikes its item from that
		/// list. Items still listed had no .ldmeta and are processed through a path that does not
		/// exist yet, which makes ProcessItem rebuild their metadata. Subfolders are scanned with
		/// delete true and removed afterwards.
		/// </summary>
		private void ScanDirectoryRecursive(string path, string parentid, bool delete)
		{
			if (_fileProgress != null)
				_fileProgress.SetFilename(_config.DriveLetter + (path.Length != OldBasePath.Length ? path.Substring(OldBasePath.Length) : "\\"));

			_logger.LogEvent(this, "Scanning folder " + path);
			// build a list of the files that do not have a .ldmeta file
			List<string> missingEntries = new List<string>();

			DirectoryIterator iterator = _fileSystemTools.GetDirectoryIterator(path, "*.*");
			foreach (DirectoryEntry info in iterator)
			{
				if (!Running)
					return;

				if (info.Name == "$LDMAP$" ||
					info.Name == "$LDTMP$" ||
					info.Name == "$LOGS$" ||
					info.Name == "$LDBACK$" ||
					info.Name == "$LDMAC$" ||
					info.Name.EndsWith(".ldmeta"))
					continue;
				missingEntries.Add(info.Name);
			}

			// A fresh iterator is needed because the first pass consumed the previous one. The
			// first pass must finish so every name is listed before any is removed.
			iterator = _fileSystemTools.GetDirectoryIterator(path, "*.*");
			foreach (DirectoryEntry info in iterator)
			{
				if (!Running)
					return;

				if (info.Name == "$LDMAP$" ||
					info.Name == "$LDTMP$" ||
					info.Name == "$LOGS$" ||
					info.Name == "$LDBACK$" ||
					info.Name == "$LDMAC$" ||
					!info.Name.EndsWith(".ldmeta"))
					continue;
				string filename = info.Name.Replace(".ldmeta", "");
				// For example, "report.doc.ldmeta" removes "report.doc". List.Remove compares
				// case-sensitively and removes only the first match.
				missingEntries.Remove(filename);

				ProcessItem(info.FullName, parentid, filename);
			}

			if (missingEntries.Count > 0) LogEvent("Starting fixing items without metadata under " + path);
			foreach (string filename in missingEntries)
			{
				// This .ldmeta path does not exist, so LoadIdFromMeta returns null and ProcessItem
				// tries WriteNewMetaEntry.
				string entryPath = Path.Combine(path, filename) + ".ldmeta";
				ProcessItem(entryPath, parentid, filename);
			}
			if (missingEntries.Count > 0) LogEvent("Completed fixing items without metadata under " + path);

            // Once the items of a converted folder have been processed, remove the folder.
            if (delete)
            {
                LogEvent("Deleting " + path);
                try
                {
                    // The delete is non-recursive and throws while anything is left, for example a
                    // folder's kept .ldmeta or an item skipped after Stop. The failure is only
                    // logged, and "Deleted" is logged either way.
                    Directory.Delete(path, false);
                }
                catch (Exception ex)
                {
                    LogEvent(String.Format("Exception while deleting {0}\r\n{1}", path, ex));
                }
                LogEvent("Deleted " + path);
            }
		}

		/// <summary>
		/// Guarantees the item has an id (rebuilding its .ldmeta if needed) and a valid map entry
		/// (rebuilding it from what exists on disk), loads it, refreshes the size and upserts it.
		/// It then recurses into folders, moves offline file content into the new tree, and deletes
		/// map and meta files for non-folders. Every unrecoverable step sets RunIntegrity and
		/// throws, which ends the whole migration.
		/// </summary>
		private void ProcessItem(string FullName, string parentid, string filename)
		{
			string fileName = LoadIdFromMeta(FullName);
			if (fileName.IsNullOrEmpty())
			{
				// try to build a metadata file
				if (!WriteNewMetaEntry(FullName, parentid, filename))
				{
					RunIntegrity = true;
					throw new Exception("Cannot recover file. ParentID: " + parentid + ", Name: " + filename);
				}
				// Reads the rebuilt file back so the id comes through the same validation as an
				// existing one.
				fileName = LoadIdFromMeta(FullName);
				if (fileName.IsNullOrEmpty())
				{
					RunIntegrity = true;
					throw new Exception("Unexpected lack of ID after recovering metadata. ParentID: " + parentid + ", Filename: " + filename);
				}
				LogEvent(string.Format("Recovered Metadata for file ID: " + fileName));
			}

			// Passing the scanning folder's id forces the stored parent to match. A mismatched
			// entry is deleted by CheckMapEntry and rebuilt below under this parent.
			if (!CheckMapEntry(fileName, parentid))
			{
				// try to rebuild
				string filepath = FullName.Replace(".ldmeta", "");
				bool downloading = false;
				FileType type;
				if (File.Exists(filepath))
				{
					type = FileType.File;
					FileInfo info = new FileInfo(filepath);
					// An empty file on disk is recorded as still downloading in the rebuilt map
					// entry.
					if (info.Length < 1) downloading = true;
				}
				else if (Directory.Exists(filepath))
				{
					type = FileType.Folder;
				}
				else
				{
					RunIntegrity = true;
					throw new Exception(string.Format("No file or folder exists for metadata. ID: {0}, Parentid: {1}, Name: {2}", fileName, parentid, filename));
				}
				if (!WriteNewMapEntry(fileName, parentid, filename, downloading, type))
				{
					RunIntegrity = true;
					throw new Exception("Unable to repair map entry for ID: " + fileName);
				}
			}

			// Passing the meta path sets FullDataPath to that path without ".ldmeta" and
			// FullMetaPath to the meta file itself.
			GardaliaFileData fileData = LoadFileData(fileName, FullName);
			if (fileData == null)
			{
				RunIntegrity = true;
				throw new Exception("Unexpected error trying to open filedata for id " + fileName);
			}
			// The size is taken from the file on disk, so the database row reflects the actual
			// length rather than the stored one.
			if (fileData.IsFile && File.Exists(fileData.FullDataPath))
			{
				fileData.Size = GetFileLength(fileData.FullDataPath);
			}
			InsertFileData(fileData);

			// The folder's own id becomes the parent for its children, and delete true removes the
			// folder once its contents are handled.
			if (fileData.IsFolder && Directory.Exists(fileData.FullDataPath))
			    ScanDirectoryRecursive(fileData.FullDataPath, fileData.Id, true);
			else if (fileData.IsFile && File.Exists(fileData.FullDataPath))
			{
			    if (!fileData.Online)
			    {
			        // An offline file's content is moved into the new tree at the path
			        // GetBriefcaseDataPath gives for its id, which also empties the old folder.
			        File.Move(fileData.FullDataPath, SQLiteMetaHandler.GetBriefcaseDataPath(fileData.Id, NewBasePath, true));
			    }
			    else if (GetFileLength(fileData.FullDataPath) == 0)
			    {
			        // An online file with no content is simply dropped, since nothing is lost.
			        File.Delete(fileData.FullDataPath);
			    }
			}
			// Folders keep their map and meta files, so ProcessMapEntries meets their map entries
			// again later.
			if (fileData.IsFolder && Directory.Exists(fileData.FullDataPath))
			{
				return;
			}
			// get rid of all metadata if not a folder
			if (File.Exists(fileData.FullMapPath)) File.Delete(fileData.FullMapPath);
			if (File.Exists(fileData.FullMetaPath)) File.Delete(fileData.FullMetaPath);
		}

		/// <summary>
		/// Writes into the old $LDMAP$ folder, because CheckMapEntry and LoadFileData read from
		/// there. FileMode.Create overwrites any existing entry. After the bytes from
		/// CreateMapEntry come a short 1 and two empty length-prefixed strings. Any exception is
		/// logged and turns into false.
		/// </summary>
		private bool WriteNewMapEntry(string id, string parent, string filename, bool downloading, FileType type)
		{
			try
			{
				string map = Path.Combine(Path.Combine(OldBasePath, "$LDMAP$"), id);

				using (Stream fs = new FileStream(map, FileMode.Create, FileAccess.ReadWrite))
				{
					byte[] mapEntry = GardaliaFileData.CreateMapEntry(parent, filename, downloading, type);
					using (BinaryWriter bw = new BinaryWriter(fs, System.Text.Encoding.Unicode))
					{
						bw.Write(mapEntry);
						bw.Write((short)1);
						bw.Write(string.Empty);
						bw.Write(string.Empty);
						fs.Flush();
						fs.Close();
					}
				}
				return true;
			}
			catch (Exception ex)
			{
				LogEvent("Error writing new Map Entry for " + id + "\r\n" + ex);
				return false;
			}
		}

		/// <summary>
		/// True only when the map file exists, loads, and is not marked Deleted; any exception
		/// counts as false.
		/// </summary>
		private bool CheckMapExists(string id)
		{
			string map = Path.Combine(Path.Combine(OldBasePath, "$LDMAP$"), id);
			try
			{
				if (!File.Exists(map)) return false;

				GardaliaFileData fileData = LoadFileData(id, null);
				if (fileData == null || fileData.Deleted) return false;
				return true;
			}
			catch
			{
				return false;
			}
		}

		/// <summary>
		/// Rebuilds a .ldmeta only when exactly one candidate from OnGetFileByInfo has a live map
		/// entry; none, or more than one, returns false. The file is version 2 with Online true and
		/// the matched id. LoadIdFromMeta reads that id from a fixed offset, so the order and sizes
		/// of the fields before it must stay as written.
		/// </summary>
		private bool WriteNewMetaEntry(string fullpath, string parentid, string name)
		{
			try
			{
				Gardalia.Objects.File[] results = OnGetFileByInfo(parentid, name);
				if (results == null || results.Length == 0) return false;

				Gardalia.Objects.File matchedFile = null;
				foreach (Gardalia.Objects.File file in results)
				{
					if (CheckMapExists(file.Id))
					{
						if (matchedFile != null)
						{
							LogEvent(String.Format("Multiple live map entries with the same details. ParentID {0}, Name {1}, CurrentId {2}, Existing Id {3}", parentid, name, file.Id, matchedFile.Id));
							return false;
						}
						matchedFile = file;
					}
				}
				if (matchedFile == null) return false;

				using (Stream fs = new FileStream(fullpath, FileMode.Create, FileAccess.ReadWrite))
				{
					using (BinaryWriter bw = new BinaryWriter(fs, System.Text.Encoding.Unicode))
					{
						bw.Write((short)2); // Version

						bw.Write(false); // Downloading/Uploading
						bw.Write(true); // Online
						bw.Write(false); // ReadOnly
						bw.Write(false); // Hidden
						bw.Write(false); // DontTransfer

						bw.Write((short)2);
						bw.Write(0L);
						bw.Write((short)0);
						bw.Write(0L);
						bw.Write(-1L);
						bw.Write(false);
						bw.Write(false);
						bw.Write(false);

						bw.Write(0L);
						bw.Write(0L);
						bw.Write(0L);
						bw.Write((short)0);
						bw.Write((short)0);
						bw.Write((short)0);
						bw.Write(matchedFile.Id);
						bw.Write(0L);
						bw.Write(0L);
						fs.Flush();
						fs.Close();
					}
				}
				return true;
			}
			catch(Exception ex)
			{
				LogEvent(String.Format("Error writing new meta entry for ParentId: {0}, Name: {1}\r\n{2}", parentid, name, ex));
				return false;
			}
		}

		/// <summary>
		/// Upsert by id. The existence check and the write use separate connections.
		/// </summary>
		private void InsertFileData(GardaliaFileData fileData)
		{
			if (CheckIdExistsInDatabase(fileData.Id))
				UpdateFileInDatabase(fileData);
			else
				InsertFileIntoDatabase(fileData);
		}

		/// <summary>
		/// The 27 values are positional against the Files column order, so the VALUES list, not the
		/// order of the Add calls, must match the table. The change log is written afterwards on
		/// its own connection, and then the dirty flags are cleared.
		/// </summary>
		private void InsertFileIntoDatabase(GardaliaFileData fileData)
		{
			using (SQLiteConnection conn = new SQLiteConnection(DatabaseConnectionString))
			{
				using (SQLiteCommand cmd = conn.CreateCommand())
				{
					cmd.CommandText =
						"INSERT INTO Files VALUES(@id, @parentid, @filename, @duplicate, @rowversion, @type, @downloading, @online, @readonly, @hidden, @temporary, @uploading, @deleted, @donttransfer, @backup, @downloadpref, @shareid, @sharetype, @size, @hash, @dataid, @checksum, @modifieddate, @creationdate, @lastaccessdate, @fullchecksum, @encrypted)";

					// new Guid throws FormatException on a malformed id; that exception is not a
					// SQLiteException, so callers' constraint handlers let it through.
					cmd.Parameters.Add(new SQLiteParameter("@id", DbType.Guid) { Value = new Guid(fileData.Id) } );
					cmd.Parameters.Add(new SQLiteParameter("@parentid", DbType.Guid) { Value = new Guid(fileData.ParentId) } );
					cmd.Parameters.AddWithValue("@filename", fileData.FileName);
					cmd.Parameters.AddWithValue("@duplicate", fileData.Duplicate);
					cmd.Parameters.AddWithValue("@rowversion", fileData.RowVersion);
					cmd.Parameters.AddWithValue("@type", (short)fileData.Type);
					cmd.Parameters.AddWithValue("@downloading", fileData.Downloading);
					cmd.Parameters.AddWithValue("@online", fileData.Online);
					cmd.Parameters.AddWithValue("@readonly", fileData.ReadOnly);
					cmd.Parameters.AddWithValue("@temporary", fileData.Temporary);
					cmd.Parameters.AddWithValue("@hidden", fileData.Hidden);
					cmd.Parameters.AddWithValue("@uploading", fileData.Uploading);
					cmd.Parameters.AddWithValue("@deleted", fileData.Deleted);
					cmd.Parameters.AddWithValue("@donttransfer", fileData.DontTransfer);
					cmd.Parameters.AddWithValue("@backup", fileData.Backup);
					cmd.Parameters.AddWithValue("@downloadpref", (short)fileData.DownloadPref);
					cmd.Parameters.AddWithValue("@shareid", fileData.ShareId);
					cmd.Parameters.AddWithValue("@sharetype", (short)fileData.ShareType);
					cmd.Parameters.AddWithValue("@size", fileData.Size);
					cmd.Parameters.AddWithValue("@hash", fileData.Hash ?? (object)DBNull.Value);
					cmd.Parameters.AddWithValue("@dataid", fileData.DataId);
					cmd.Parameters.AddWithValue("@checksum", fileData.Checksum);
					// DateTime.MinValue is stored as 0; any other date is stored as a UTC
					// FILETIME, a count of 100-nanosecond ticks since 1601.
					cmd.Parameters.AddWithValue("@modifieddate", fileData.ModifiedDate == DateTime.MinValue ? 0 : fileData.ModifiedDate.ToFileTimeUtc());
					cmd.Parameters.AddWithValue("@creationdate", fileData.CreationDate == DateTime.MinValue ? 0 : fileData.CreationDate.ToFileTimeUtc());
					cmd.Parameters.AddWithValue("@lastaccessdate", fileData.LastAccessDate == DateTime.MinValue ? 0 : fileData.LastAccessDate.ToFileTimeUtc());
					cmd.Parameters.AddWithValue("@fullchecksum", fileData.FullChecksum);
					cmd.Parameters.AddWithValue("@encrypted", fileData.Encryption);

					conn.Open();
				    try
				    {
				        cmd.ExecuteNonQuery();
				    }
				    finally
				    {
				        conn.Close();
				    }
				}
			}
			WriteChangeLog(fileData.ActiveChangeLog, fileData.Id);
			fileData.ClearDirtyFlags(null);
		}

		private void UpdateFileInDatabase(GardaliaFileData fileData)
		{
			// Only changed properties are written. Each key from GetChanges is used both as a
			// column name and as a parameter name, and ChangeLog is written separately through
			// WriteChangeLog.
			Dictionary<string, object> changes = fileData.GetChanges(true);

			using (SQLiteConnection conn = new SQLiteConnection(DatabaseConnectionString))
			{
				using (SQLiteCommand cmd = conn.CreateCommand())
				{
					StringBuilder query = new StringBuilder("UPDATE Files SET ");
					bool first = true;

					foreach (string key in changes.Keys)
					{
						if (key == "ChangeLog")
							continue;

						if (first)
						{
							first = false;
							query.AppendFormat("{0} = @{0}", key);
						}
						else
							query.AppendFormat(", {0} = @{0}", key);

						// Id columns are bound as Guid, matching how InsertFileIntoDatabase stores
						// them, so the WHERE clause can find the row.
						if (key == "ParentId" || key == "Id")
						{
							cmd.Parameters.Add(new SQLiteParameter("@" + key, DbType.Guid) { Value = new Guid(changes[key].ToString()) });
						}
						else
							cmd.Parameters.AddWithValue("@" + key, changes[key] ?? DBNull.Value);
					}

					// With nothing changed it returns early, without writing a change log or
					// clearing dirty flags.
					if (first && !changes.ContainsKey("ChangeLog")) return; // nothing to update
					// When only the change log changed, this no-op assignment keeps the SQL valid:
					// "UPDATE Files SET Id = @Id WHERE Id = @Id".
					if (first) query.Append("Id = @Id"); // only the change log changed

					query.AppendFormat(" WHERE Id = @Id");
					cmd.Parameters.Add(new SQLiteParameter("@Id", DbType.Guid) { Value = new Guid(fileData.Id) });
					cmd.CommandText = query.ToString();

					conn.Open();
				    try
				    {
				        cmd.ExecuteNonQuery();
				    }
				    finally
				    {
				        conn.Close();
				    }
				}
			}

			if (changes.ContainsKey("ChangeLog"))
				WriteChangeLog(changes["ChangeLog"] as Change[], fileData.Id);

			fileData.ClearDirtyFlags(changes);
		}

		/// <summary>
		/// Replaces every ChangeLogs row for the id inside one transaction: it deletes them all,
		/// then inserts one row per Change. A SQLiteException rolls back and rethrows. changes must
		/// be non-null; an empty array just clears the rows.
		/// </summary>
		private void WriteChangeLog(Change[] changes, string id)
		{
			using (SQLiteConnection conn = new SQLiteConnection(DatabaseConnectionString))
			{
				conn.Open();
			    try
			    {
			        using (SQLiteTransaction transaction = conn.BeginTransaction())
			        {
			            try
			            {
			                using (SQLiteCommand cmd = conn.CreateCommand())
			                {
			                    cmd.Transaction = transaction;
			                    cmd.CommandText = "DELETE FROM ChangeLogs WHERE FileId = @Id";
			                    cmd.Parameters.Add(new SQLiteParameter("@Id", DbType.Guid) { Value = new Guid(id) });
			                    cmd.ExecuteNonQuery();
			                }

			                for (int i = 0; i < changes.Length; i++)
			                {
			                    using(SQLiteCommand cmd = conn.CreateCommand())
			                    {
			                        cmd.Transaction = transaction;
			                        cmd.CommandText = CHANGELOG_INSERT;

			                        cmd.Parameters.Add(new SQLiteParameter("@Id", DbType.Guid) {Value = new Guid(id)});
			                        cmd.Parameters.AddWithValue("@Sequence", i);
			                        cmd.Parameters.AddWithValue("@Type", (short) changes[i].Type);
			                        // Empty OldName or OldParentId values are stored as NULL
			                        // rather than empty text.
			                        cmd.Parameters.AddWithValue("@OldName", changes[i].OldName.IsNullOrEmpty() ? DBNull.Value : (object) changes[i].OldName);
			                        cmd.Parameters.AddWithValue("@OldParentId", changes[i].OldParentId.IsNullOrEmpty() ? DBNull.Value : (object) changes[i].OldParentId);

			                        cmd.ExecuteNonQuery();
			                    }
			                }

			                transaction.Commit();
			            }
			            catch (SQLiteException)
			            {
			                transaction.Rollback();
			                throw;
			            }
			        }
			    }
			    finally
			    {
			        conn.Close();
			    }
			}
		}

		/// <summary>
		/// A null or empty id is bound as NULL, and "Id = NULL" matches no row, so the result is
		/// false.
		/// </summary>
		private bool CheckIdExistsInDatabase(string id)
		{
			using (SQLiteConnection conn = new SQLiteConnection(DatabaseConnectionString))
			{
				conn.Open();
				using (SQLiteCommand cmd = conn.CreateCommand())
				{
					cmd.CommandText = "SELECT id FROM Files WHERE Id = @id";
					cmd.Parameters.Add(new SQLiteParameter("@id", DbType.Guid) { Value = !id.IsNullOrEmpty() ? (object)new Guid(id) : DBNull.Value });

					using (var reader = cmd.ExecuteReader())
					{
						return reader.HasRows;
					}
				}
			}
		}

		/// <summary>
		/// Any failure in the resource lookup falls back to the supplied default text.
		/// </summary>
		private string GetResourceString(string PropertyName, string DefaultValue)
		{
			try
			{
				return _resouceManager.GetString("LanveVan", PropertyName, DefaultValue);
			}
			catch
			{
				return DefaultValue;
			}
		}

		/// <summary>
		/// Returns 0 on any error after logging it, so callers cannot tell a failed lookup from an
		/// empty file.
		/// </summary>
		private long GetFileLength(string path)
		{
			try
			{
				FileInfo info = new FileInfo(path);
				return info.Length;
			}
			catch (Exception ex)
			{
				LogEvent(String.Format("Error while trying to get size of path {0}\r\n{1}", path, ex));
				return 0;
			}
		}

		/// <summary>
		/// Case-insensitive ordinal-free comparison using the current culture; for example
		/// "peerlist.DAT" matches "PeerList.dat".
		/// </summary>
		private static bool StringsMatch(string s1, string s2)
		{
			return string.Compare(s1, s2, true) == 0;
		}

		/// <summary>
		/// Reads the whole map file from the old $LDMAP$ folder without sharing. The relative path
		/// is the meta path minus OldBasePath, or "\" when there is none. Without metadata, files
		/// are marked downloading and online, and FullDataPath and FullMetaPath stay unset. Any
		/// error is logged and gives null.
		/// </summary>
		private GardaliaFileData LoadFileData(string id, string metapath)
		{
			string map = Path.Combine(Path.Combine(OldBasePath, "$LDMAP$"), id);
			try
			{
				byte[] mapData;
				using (FileStream fs = new FileStream(map, FileMode.Open, FileAccess.Read, FileShare.None))
				{
					mapData = new byte[fs.Length];
					fs.Read(mapData, 0, mapData.Length);
				}

				GardaliaFileData fileData = new GardaliaFileData(id, mapData, metapath != null ? metapath.Substring(OldBasePath.Length) : "\\");
				fileData.FullMapPath = map;

				if (metapath.IsNullOrEmpty() || !File.Exists(metapath))
				{
					fileData.Downloading = fileData.Type == FileType.File;
					fileData.Online = fileData.Type == FileType.File;
					return fileData;
				}

				byte[] meta;
				using (FileStream fs = new FileStream(metapath, FileMode.Open, FileAccess.Read, FileShare.None))
				{
					meta = new byte[fs.Length];
					fs.Read(meta, 0, meta.Length);
				}
				fileData.SetMetaData(meta);
				fileData.FullDataPath = metapath.Replace(".ldmeta", "");
				fileData.FullMapPath = map;
				fileData.FullMetaPath = metapath;
				return fileData;
			}
			catch(Exception ex)
			{
				LogEvent(String.Format("An error occurred loading FileData for '{0}'\r\n{1}", id, ex.Message));
				return null;
			}
		}

		/// <summary>
		/// Validates a map entry's header, parent and name. Version 2 uses fixed offsets; other
		/// versions take their offsets from MetadataConverter. A failed version read leaves version
		/// 0. Any failure (an empty parent or name, a non-Guid id or parent, a parent that differs
		/// from a given parentid, or a failed version 2 validation) logs the error and deletes the
		/// map file before returning false.
		/// </summary>
		private bool CheckMapEntry(string id, string parentid)
		{
			string map = Path.Combine(Path.Combine(OldBasePath, "$LDMAP$"), id);
			try
			{
				if (!File.Exists(map)) return false;
				// Parsed only so that a file name that is not a Guid throws and is treated as
				// corrupt.
				Guid mapFile = new Guid(id);

				using (FileStream f = new FileStream(map, FileMode.Open, FileAccess.Read, FileShare.None))
				{
					using (BinaryReader reader = new BinaryReader(f, System.Text.Encoding.Unicode))
					{
						short version = 0;
						try 
						{
							version = reader.ReadInt16();
						}
						catch {}

						if (version == 2) reader.ReadBoolean(); // Deleted
						if (version != 2) f.Seek(MetadataConverter.OffsetMapDeleted(version), SeekOrigin.Begin);
							else f.Seek(3, SeekOrigin.Begin); // downloading/uploading
						reader.ReadBoolean(); // Downloading

						if (version != 2) f.Seek(MetadataConverter.OffsetMapParentID(version), SeekOrigin.Begin);
							else f.Seek(49, SeekOrigin.Begin);
						string loadedParent = reader.ReadString();
						// Trailing NUL characters are trimmed so a padded name still compares and
						// validates.
						string filename = reader.ReadString().TrimEnd('\x0');
						if (loadedParent == "" || filename == "") throw new CorruptMapException();
						Guid mapParent = new Guid(loadedParent);

						if (!parentid.IsNullOrEmpty() && loadedParent != parentid) throw new CorruptMapException();
						if (version == 2 && !GardaliaFileData.ValidateMapEntry(f)) throw new CorruptMapException();
						f.Close();
						return true;
					}
				}
			}
			catch (Exception ex)
			{
				LogEvent(String.Format("An error occurred loading '{0}', Removing\r\n{1}", map, ex.Message));
				if (File.Exists(map)) File.Delete(map);
			}
			return false;
		}

		/// <summary>
		/// Returns the item id stored in a .ldmeta file. A missing file gives null and is left
		/// alone, but any read or validation failure deletes the file and gives null, which callers
		/// treat as metadata to rebuild. Version 2 reads the id at a fixed offset; other versions
		/// take it from MetadataConverter.
		/// </summary>
		protected string LoadIdFromMeta(string path)
		{
		    string toReturn;
			try
			{
				if (!File.Exists(path)) return null;

				using (Stream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.None))
				{
					using (BinaryReader bw = new BinaryReader(fs, System.Text.Encoding.Unicode))
					{
						short version = 0;
						try { version = bw.ReadInt16(); }
						catch { } // no reason here, can catch either a stream error (and version will be 0) or a problem with version number

						if (version != 2) fs.Seek(MetadataConverter.OffsetMetaID(version), SeekOrigin.Begin);
							else fs.Seek(68, SeekOrigin.Begin);
						toReturn = bw.ReadString();
						if (toReturn == "") throw new MetadataException("Metadata is Corrupt");
						// Parsed only to reject an id that is not a Guid.
						Guid mapFile = new Guid(toReturn);

						if (version == 2 && !GardaliaFileData.ValidateMetaEntry(fs)) throw new MetadataException("Metadata is not valid");
						fs.Close();
					}
				}
			}
			catch (Exception ex)
			{
				LogEvent(String.Format("An error occurred loading '{0}', Removing\r\n{1}", path, ex.Message));
				if (File.Exists(path)) File.Delete(path);
				return null;
			}
		    return toReturn;
		}

		/// <summary>
		/// Writes through _logger, which ThreadProc disposes when the run ends.
		/// </summary>
		private void LogEvent(string message)
		{
			_logger.LogEvent(this, message);
		}
	}
}
