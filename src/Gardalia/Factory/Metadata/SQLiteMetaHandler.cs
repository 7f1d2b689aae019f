/*
 * Keeps the metadata of a synced drive's files and folders, and of local backup roots, in a local
 * SQLite database, and answers the path, listing, permission and move queries made against it.
 * Reads go to a CacheProvider keyed by id first and fall back to the Files and ChangeLogs tables.
 * SaveFileData only updates the cache unless the item is flagged VersionUpdate, and FlushCache
 * later writes dirty entries to the database. Much of the SQL runs inside RetryIfDatabaseLocked,
 * which repeats a failed call once when SQLite reports a locked or unopenable file, and many
 * queries borrow a pooled command with its own open connection through DequeueCommand and return
 * it through EnqueueCommand. Team-folder permissions live in a locked in-memory list mirrored in
 * the TeamFolderMappings table, and static helpers check the file's integrity and schema version
 * and rebuild a damaged file through the sqlite3 tool.
 */
using System;
using System.Reflection;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Data;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using Gardalia.Interfaces;
using Gardalia.Common;
using Gardalia.Exceptions;
using Gardalia.Objects;
using Gardalia.Objects.Security;
using Gardalia.Crypto;
using Gardalia.Mac;
using File = System.IO.File;
using FileNotFoundException = System.IO.FileNotFoundException;
using DalnoNia;
using System.Linq;

namespace Gardalia.Factory.Metadata
{
	/// <summary>
	/// Metadata handler backed by one SQLite file per session. Its state is the database path, a
	/// pool of open commands, the cache, the team-folder mappings and the map of replaced ids.
	/// Callers that change rows while other work may run take EnterLockedSection first.
	/// </summary>
	public class SQLiteMetaHandler : MetadataBase
	{
		/// <summary>
		/// Schema version written by CreateDatabase. IsDbUpdateRequired compares the stored number
		/// against it.
		/// </summary>
		internal const short DBVERSION = 6;
		private const string LOGNAME = "SQLiteMetaHandler";

		/// <summary>
		/// Built at the end of the constructor. It stays null if CacheProvider creation throws,
		/// because the constructor only logs that failure.
		/// </summary>
		private CacheProvider _cache = null;
		
		private readonly string _backupPath;
		private readonly string _databaseFilePath;
		private string _databaseConnectionString = null;
		/// <summary>
		/// Message fragments that RetryIfDatabaseLocked looks for in a SQLiteException to decide on
		/// its single retry.
		/// </summary>
		private const string _databaseFileLockedError = "The database file is locked";
		private const string _databaseCantOpenError = "Unable to open the database file";
		private const string _databaseFileLockedLog = "Database file locked, retrying.\r\n";

		/// <summary>
		/// Minutes an untouched cache entry may stay before FlushCache evicts it.
		/// </summary>
		private const int CACHE_TIMEOUT = 1; //minutes
		private const int MAX_TRIES = 3;
		
		/// <summary>
		/// Deleted holds 0 for a live row and the deletion time as a UTC file time for a deleted
		/// one. The unique constraint on (ParentId, FileName, Deleted) therefore allows one live
		/// row per name in a folder, while deleted copies with different times can sit beside it.
		/// FileName uses collate nocase, so "A.txt" and "a.txt" clash. The index follows the order
		/// the list queries sort by.
		/// </summary>
		private const string FILES_TABLE = "CREATE TABLE Files(Id guid primary key not null," +
													  "ParentId guid not null, " +
													  "FileName nvarchar(255) not null collate nocase, " +
													  "Duplicate bit not null, " +
													  "RowVersion binary(8) not null, " +
													  "Type smallint not null, " +
													  "Downloading bit not null, " +
													  "Online bit not null, " +
													  "Readonly bit not null, " +
													  "Hidden bit not null, " +
													  "Temporary bit not null, " +
													  "Uploading bit not null, " +
													  "Deleted bigint not null, " +
													  "DontTransfer bit not null, " +
													  "Backup bit not null, " +
													  "DownloadPref smallint not null, " +
													  "ShareId bigint not null, " +
													  "ShareType smallint not null, " +
													  "Size bigint not null, " +
													  "Hash char(64) null, " +
													  "DataId bigint not null, " +
													  "Checksum bigint not null, " +
													  "ModifiedDate bigint not null, " +
													  "CreationDate bigint not null, " +
													  "LastAccessDate bigint not null, " +
													  "FullChecksum bigint not null default(0)," +
													  "Encrypted int not null default(0)," +
													  "CONSTRAINT Files_Unique_Constraint UNIQUE (ParentId, FileName, Deleted)); " +
													  "CREATE INDEX IX_FILES_LIST ON Files(ParentID, Deleted, Type DESC, FileName ASC)";
		/// <summary>
		/// One row per logged change of an item, numbered by Sequence from 0 in log order. The
		/// update paths in this class delete an item's rows and reinsert the whole log rather than
		/// append to it.
		/// </summary>
		private const string FILES_CHANGELOG_TABLE = "CREATE TABLE ChangeLogs(FileId guid not null, " +
															   "Sequence smallint not null, " +
															   "Type smallint not null, " +
															   "OldName nvarchar(255) null collate nocase, " +
															   "OldParentId null, " +
															   "Primary Key(FileId, Sequence ASC)); " +
															   "CREATE INDEX IX_CHANGELOG_ID ON ChangeLogs(FileId)";
		private const string TEAM_FOLDER_MAPPINGS_TABLE = "CREATE TABLE TeamFolderMappings(FileId guid not null Primary Key, Permission smallint not null)";
		private const string LOCAL_EXCLUSIONS_TABLE = "CREATE TABLE LocalBackupExclusions(extension varchar(50) not null collate nocase, description varchar(1024), issystem bit not null, localisationkey varchar(255));";
		private const string TEAM_FOLDER_MAPPINGS_INSERT = "INSERT INTO TeamFolderMappings VALUES(@fileid, @permission)";
		/// <summary>
		/// Lists live team folders directly under the fixed team-folder root whose mapping
		/// Permission is above -1. The rows are ordered like LIST_COMMAND, and the mask uses the
		/// same &lt; escape.
		/// </summary>
		private const string GET_TEAM_FOLDER_IDS = "SELECT Id FROM Files F INNER JOIN TeamFolderMappings TFM ON F.Id = TFM.FileId WHERE TFM.Permission > -1 AND Deleted = 0 AND ParentId = @ParentId AND FileName LIKE @mask ESCAPE '<' ORDER BY Type DESC, FileName ASC";

		/// <summary>
		/// The values are positional and follow the 27 columns of FILES_TABLE in order.
		/// InsertFileIntoDatabase binds the parameters by name, so the order of its adds does not
		/// have to follow the columns.
		/// </summary>
		internal const string FILES_INSERT = "INSERT INTO Files VALUES(@id, @parentid, @filename, @duplicate, @rowversion, @type, @downloading, @online, @readonly, @hidden, @temporary, @uploading, @deleted, @donttransfer, @backup, @downloadpref, @shareid, @sharetype, @size, @hash, @dataid, @checksum, @modifieddate, @creationdate, @lastaccessdate, @fullchecksum, @encrypted)";
		internal const string CHANGELOG_INSERT = "INSERT INTO ChangeLogs VALUES(@Id, @Sequence, @Type, @OldName, @OldParentId)";
		internal const string CHANGELOG_CLEAR = "DELETE FROM ChangeLogs WHERE FileId = @Id";
		/// <summary>
		/// Picks rows marked deleted (nonzero Deleted), rows still downloading, and rows with any
		/// change-log entry. DISTINCT removes the repeats the join produces for items with several
		/// entries.
		/// </summary>
		internal const string DIRTYID_COMMAND = "SELECT DISTINCT Id FROM Files LEFT JOIN ChangeLogs ON ChangeLogs.FileId = Files.Id WHERE Deleted > 0 OR Downloading = 1 OR FileId IS NOT NULL";
		const string LIST_COMMAND = "SELECT Id, FileName, Type FROM Files WHERE Deleted = 0 AND ParentId = @ParentId AND FileName LIKE @mask ESCAPE '<' ORDER BY Type DESC, FileName ASC";
		const string CHANGECHILDREN_COMMAND = "SELECT Id FROM Files WHERE Deleted = 0 AND ParentId = @ParentId AND EXISTS( SELECT FileId FROM ChangeLogs WHERE FileId = Files.Id AND Type <> 7 )";
		const string GETFILESBYDATAID_COMMAND = "SELECT Id FROM Files WHERE dataid = @dataid";
		const string DELETEFILE_COMMAND = "DELETE FROM ChangeLogs WHERE FileId = @Id; DELETE FROM Files WHERE Id = @Id";
		/// <summary>
		/// Three statements run as one command. UPDATE OR REPLACE lets the row take an id another
		/// row already holds, and SQLite deletes that clashing row. The second statement repoints
		/// the children, and the third moves the change log, again replacing any clash.
		/// </summary>
		const string UPDATEID_COMMAND = "UPDATE OR REPLACE Files SET Id = @NewId WHERE Id = @OldId; UPDATE Files SET ParentId = @NewId WHERE ParentId = @OldId; UPDATE OR REPLACE ChangeLogs SET FileId = @NewId WHERE FileId = @OldId";
		const string SCANNERLIST_COMMAND = "SELECT FileName FROM Files WHERE ParentId = @parentid AND Deleted = 0";
		const string GETCHILDREN_COMMAND = "SELECT Id FROM Files WHERE ParentId = @ParentId";
		const string GETCHILDREN_AND_NOT_DELETED_COMMAND = "SELECT Id FROM Files WHERE ParentId = @ParentId AND Deleted = 0";
		const string NEEDCRYPTO_COMMAND = "SELECT Id FROM Files WHERE Online = 0 AND Downloading = 0 AND Deleted = 0 AND Backup = 0 AND Encrypted = @encrypted AND Type = 1";
		const string TOTALCRYPTO_COMMAND = "SELECT SUM(Size) FROM Files WHERE Online = 0 AND Downloading = 0 AND Deleted = 0 AND Backup = 0 AND Encrypted = @encrypted AND Type = 1";
		/// <summary>
		/// The Settings table has no key, so deleting before inserting keeps one row per name.
		/// </summary>
		const string UPDATESETTING_COMMAND = "DELETE FROM Settings WHERE Name = @name; INSERT INTO Settings VALUES(@name, @value)";
		const string SELECTSETTING_COMMAND = "SELECT * FROM Settings WHERE Name = @name LIMIT 1";

		private const string SELECTFILEBYID_COMMAND = "SELECT * FROM Files WHERE Id = @id LIMIT 1";
		private const string SELECT_ID_BY_PARENT_ID_AND_NAME_COMMAND = "SELECT id FROM Files WHERE ParentId = @parentid AND FileName = @name LIMIT 1";
		private const string SELECT_ID_BY_PARENT_ID_AND_NAME_AND_NOT_DELETED_COMMAND = "SELECT id FROM Files WHERE ParentId = @parentid AND FileName = @name AND DELETED = 0 LIMIT 1";
		private const string SELECT_FROM_CHANGE_LOGS_COMMAND = "SELECT Type, OldName, OldParentId FROM ChangeLogs Where FileId = @Id ORDER BY Sequence ASC";
		private const string HAS_CHILDREN_COMMAND = "SELECT EXISTS(SELECT ID FROM Files WHERE Parentid = @ParentId AND Deleted = 0)";
		/// <summary>
		/// Flags live, online, non-backup Type 1 rows with DownloadPref 3 that are neither
		/// downloading nor uploading as downloading again.
		/// </summary>
		private const string REDOWNLOAD_FILES_COMMAND = "UPDATE Files SET Downloading = 1 WHERE Downloading = 0 AND Backup = 0 AND DownloadPref = 3 AND Online = 1 AND Deleted = 0 AND Type = 1 AND Uploading = 0";
		private const string GETLOCALEXCLUSIONS_COMMAND = "SELECT * FROM LocalBackupExclusions";
		private const string DELETELOCALEXCLUSIONS_COMMAND = "DELETE FROM LocalBackupExclusions";
		private const string INSERTLOCALEXCLUSION_COMMAND = "INSERT INTO LocalBackupExclusions VALUES(@extension, @description, @issystem, @localisationkey)";

		/// <summary>
		/// RetryIfDatabaseLocked passes false on the first attempt and true on the repeat.
		/// </summary>
		private delegate void RetryableAction(bool secondTry);
		private delegate T RetryableGetObject<T>(bool secondTry);

		/// <summary>
		/// Built once, on first read, from the database path: pooled, with synchronous writes off
		/// and a truncating journal. Callers that need a connection which really closes remove
		/// ";Pooling=True" from this string.
		/// </summary>
		internal string DatabaseConnectionString
		{
			get
			{
				if (_databaseConnectionString == null)
					_databaseConnectionString = string.Format("Data Source={0};Pooling=True;synchronous=Off;Journal_Mode=TRUNCATE;locking_mode=NORMAL;temp_store=MEMORY;Cache Size=2000", _databaseFilePath);
				return _databaseConnectionString;
			}
		}

		internal string BackupPath
		{
			get
			{
				return _backupPath;
			}
		}
		
		/// <summary>
		/// Creates the $LDMAP$, $LDTMP$, $LDBACK$ and $LDMAC$ folders under BasePath when missing
		/// and marks them hidden and system. It creates the database if data.dat is absent, then
		/// loads the root id, the team-folder mappings and the cache, in that order. MapPathCreated
		/// is set only when the map folder had to be created. Failures reading the SQLite version,
		/// loading team folders or building the cache are logged and swallowed, so the handler can
		/// start with an empty mapping list or a null cache. A failure to open the database in
		/// LoadRootId propagates.
		/// </summary>
		public SQLiteMetaHandler(IUserSession usersession) : base(usersession)
		{
			_backupPath = Path.Combine(base.BasePath, "$LDBACK$");
			string maplocation = Path.Combine(base.BasePath, "$LDMAP$");
			if (!Directory.Exists(maplocation))
			{
				Directory.CreateDirectory(maplocation);
				MapPathCreated = true;
			}
			string temploc = Path.Combine(base.BasePath, "$LDTMP$");
			if (!Directory.Exists(temploc))
			{
				Directory.CreateDirectory(temploc);
			}
			string backup = Path.Combine(base.BasePath, "$LDBACK$");
			if (!Directory.Exists(backup))
			{
				Directory.CreateDirectory(backup);
			}
			string macbackup = Path.Combine(base.BasePath, "$LDMAC$");
			if (!Directory.Exists(macbackup))
			{
				Directory.CreateDirectory(macbackup);
			}

			_usersession.FilesystemTools.SetHiddenAndSystem(maplocation, true);
			_usersession.FilesystemTools.SetHiddenAndSystem(temploc, true);
			_usersession.FilesystemTools.SetHiddenAndSystem(backup, true);
			_usersession.FilesystemTools.SetHiddenAndSystem(macbackup, true);

			// data.dat lives in $LDMAP$. A missing file is created with the current schema before
			// anything reads it.
			_databaseFilePath = Path.Combine(maplocation, "data.dat");
			if (!File.Exists(_databaseFilePath))
				CreateDatabase(_databaseFilePath, DatabaseConnectionString);

			Assembly asm = Assembly.GetAssembly(typeof(SQLiteConnection));
			usersession.LogEvent(this, "System.Data.Sqlite FullName: " + asm.FullName);
			try
			{
				// Pooling is removed so disposing this probe connection closes the file instead of
				// keeping it in the pool.
				using (SQLiteConnection conn = new SQLiteConnection(DatabaseConnectionString.Replace(";Pooling=True", string.Empty)))
				{
					conn.Open();
					usersession.LogEvent(this, "Sqlite version is: " + conn.ServerVersion);
					conn.Close();
				}
			}
			catch (Exception e)
			{
				usersession.LogEvent(this, string.Format("Failed to get sqlite version\r\n{0}\r\n\r\n{1}", e, Environment.StackTrace));
			}

			// RootId must be known before the cache is built, because CacheProvider receives it.
			RootId = LoadRootId(DatabaseConnectionString);

			try
			{
				LoadTeamFolders();
			}
			catch (Exception e)
			{
				usersession.LogEvent(this, string.Format("Failed to load team folders\r\n{0}\r\n\r\n{1}", e, Environment.StackTrace));
			}

			try
			{
				_cache = new CacheProvider(_usersession.Config.ClientIdent, RootId, _usersession.Config.ShowTeamFolders, _teamfolders);
			}
			catch (Exception e)
			{
				usersession.LogEvent(this, string.Format("Failed to create cache provider\r\n{0}\r\n\r\n{1}", e, Environment.StackTrace));
			}
		}

		private List<LocalBackupExclusions> _excludedExtensions;

		/// <summary>
		/// Loaded on first read. When the table is empty, LoadLocalBackupExclusions imports the
		/// defaults file, and writing those defaults sets _excludedExtensions. If no defaults file
		/// exists the field stays null, so an empty list is returned and the next read tries the
		/// load again.
		/// </summary>
		public override List<LocalBackupExclusions> ExcludedExtensions
		{
			get
			{
				if (_excludedExtensions != null)
					return _excludedExtensions;

				LoadLocalBackupExclusions();

				return _excludedExtensions ?? new List<LocalBackupExclusions>();
			}
		}

		public override string LogName
		{
			get { return LOGNAME; }
		}

		/// <summary>
		/// Remembers which CRC bucket folders GetBriefcaseDataPath has already made sure exist, so
		/// the disk is checked once per bucket.
		/// </summary>
		private Dictionary<uint, bool> _briefcaseFolders = new Dictionary<uint, bool>();
		/// <summary>
		/// Maps an old id to its replacement from the moment UpdateFileId records it. LoadFileData
		/// returns null for a key in this map and rewrites parent ids that still name an old id.
		/// </summary>
		private Dictionary<string, string> _updateids = new Dictionary<string, string>();
		/// <summary>
		/// In-memory copy of the TeamFolderMappings table. The permission lookups and the writers
		/// lock the list itself.
		/// </summary>
		private List<TeamFolderMapping> _teamFolderMappings = new List<TeamFolderMapping>();
		/// <summary>
		/// Ids of team folders whose sync or removal worker is running. A second worker for the
		/// same id returns at once.
		/// </summary>
		private List<string> _teamFolderProcessing = new List<string>();
		/// <summary>
		/// Column ordinals of the Files table, filled once from the first reader that sees rows.
		/// </summary>
		private Dictionary<string, int> filesTableOrdinals = new Dictionary<string, int>();
		/// <summary>
		/// Pool of ready commands keyed by SQL text, each owning an open connection. All access
		/// goes through DequeueCommand, EnqueueCommand and ClearCommands, which lock the
		/// dictionary.
		/// </summary>
		private Dictionary<string, LinkedList<SQLiteCommand>> Commands = new Dictionary<string, LinkedList<SQLiteCommand>>();

		/// <summary>
		/// After the base class stops, disposes every pooled command and its connection and then
		/// clears the provider's pools, so no idle connection keeps the database file open.
		/// </summary>
		public override void Stop()
		{
			base.Stop();
			ClearCommands();
			
			// release any pooled connections.
			SQLiteConnection.ClearAllPools();
		}

		public override void RemarkFilesForDownload()
		{
			RedownloadFiles();
		}

		/// <summary>
		/// Stores the new root id in Settings before the cache entries and the field move to it. A
		/// failed write therefore leaves everything on the old id.
		/// </summary>
		public override void SetBriefcaseRootId(string RootId)
		{
			if (this.RootId != RootId)
			{
				_usersession.LogEvent(this, string.Format("Changing briefcase root from {0} to {1}", this.RootId, RootId));
				UpdateSetting("rootid", RootId);
				_cache.ReplaceBriefcaseRootId(this.RootId, RootId);
				this.RootId = RootId;
			}
		}

		/// <summary>
		/// Counts mappings that grant access (neither None nor Retain), leaving out a mapping for
		/// the briefcase root itself. Example: ReadWrite on A, ReadOnly on B and Retain on C give
		/// 2.
		/// </summary>
		public override int GetTeamFolderCount()
		{
			int count = 0;
			lock (_teamFolderMappings)
			{
				foreach (TeamFolderMapping mapping in _teamFolderMappings)
				{
					if (mapping.Permission != TeamFolderPermissions.None &&
						mapping.Permission != TeamFolderPermissions.Retain &&
						mapping.FileId != RootId)
						count++;
				}
			}
			return count;
		}

		/// <summary>
		/// Takes a permission from the given list only when it grants access. Otherwise the stored
		/// mapping decides, so a None or Retain in the given list falls through to the stored
		/// value. With team folders hidden, or with no root id, the answer is ReadWrite.
		/// </summary>
		internal TeamFolderPermissions GetPermissionForRootId(string rootid, List<TeamFolderMapping> mappings)
		{
			if (!_usersession.Config.ShowTeamFolders)
				return TeamFolderPermissions.ReadWrite;
			if (string.IsNullOrEmpty(rootid))
				return TeamFolderPermissions.ReadWrite;
			foreach (TeamFolderMapping mapping in mappings)
			{
				if (mapping.FileId == rootid &&
					mapping.Permission != TeamFolderPermissions.None &&
					mapping.Permission != TeamFolderPermissions.Retain)
					return mapping.Permission;
			}
			lock (_teamFolderMappings)
			{
				foreach (TeamFolderMapping mapping in _teamFolderMappings)
				{
					if (mapping.FileId == rootid)
						return mapping.Permission;
				}
			}
			return TeamFolderPermissions.None;
		}

		/// <summary>
		/// Returns the stored permission for a team-folder root id, or None when no mapping exists.
		/// With team folders hidden, or an empty id, the answer is ReadWrite.
		/// </summary>
		public override TeamFolderPermissions GetPermissionForRootId(string rootid)
		{
			if (!_usersession.Config.ShowTeamFolders)
				return TeamFolderPermissions.ReadWrite;
			if (string.IsNullOrEmpty(rootid))
				return TeamFolderPermissions.ReadWrite;
			lock (_teamFolderMappings)
			{
				foreach (TeamFolderMapping mapping in _teamFolderMappings)
				{
					if (mapping.FileId == rootid)
						return mapping.Permission;
				}
			}
			return TeamFolderPermissions.None;
		}

		bool ShouldIncludeDesktopIni(string parentid)
		{
			return false;
		}

		/// <summary>
		/// Returns an icon key for a desktop.ini path under the team folders. The team-folder
		/// container gets one fixed key, and a folder directly inside it gets a key chosen by its
		/// permission. Deeper paths, unknown folders and None permissions give an empty string.
		/// </summary>
		public override string GetIconPathForDesktopIni(string path)
		{
			if (string.IsNullOrEmpty(path))
				return string.Empty;
			if (!_usersession.Config.ShowTeamFolders)
				return string.Empty;
			if (!path.StartsWith(FileSystemConstants.ROOTCHAR + _teamfolders, StringComparison.Ordinal))
				return string.Empty;
			if (path.EndsWith("desktop.ini", StringComparison.Ordinal))
				path = path.Replace("desktop.ini", string.Empty);
			string iconFolder = Path.Combine(Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), _usersession.GetResourceString("ProductName", "Gardalia"));
			if(path.TrimEnd(Path.DirectorySeparatorChar).Equals(FileSystemConstants.ROOTCHAR + _teamfolders))
			{
				return "TeamFolders";
			}
			// After "desktop.ini" is trimmed, a direct team folder splits into exactly the
			// container name and the folder name. Any other count of parts gets no icon.
			string[] paths = path.Split(new char[] { Path.DirectorySeparatorChar }, StringSplitOptions.RemoveEmptyEntries);
			if (paths.Length != 2 || paths[1] == string.Empty)
				return string.Empty;
			string id = GetIdByParentIdAndName(FileSystemConstants.TEAM_FOLDER_ROOTID, paths[1], false);
			if (id.IsNullOrEmpty())
				return string.Empty;
			TeamFolderPermissions permission = GetPermissionForRootId(id);
			if (permission == TeamFolderPermissions.ReadWrite)
			{
				return "TeamFoldersRW";
			}
			if (permission == TeamFolderPermissions.ReadOnly)
			{
				return "TeamFoldersR";
			}
			if (permission == TeamFolderPermissions.Retain)
			{
				return "TeamFoldersN";
			}
			return string.Empty;
		}

		public override bool IsPathReadonly(string path)
		{
			return IsPathReadonly(path, false);
		}

		/// <summary>
		/// A path with no resolvable root id counts as read-only, and so does any permission other
		/// than ReadWrite. With returnForRoot false the team folder itself has no root id and is
		/// read-only, while its contents follow its permission.
		/// </summary>
		public override bool IsPathReadonly(string path, bool returnForRoot)
		{
			try
			{
				string rootid = GetRootIdFromPath(path, returnForRoot);
				if (rootid.IsNullOrEmpty())
				{
					return true;
				}
				TeamFolderPermissions permission = GetPermissionForRootId(rootid);
				return permission != TeamFolderPermissions.ReadWrite;
			}
			catch (Exception)
			{
				throw;
			}
		}

		/// <summary>
		/// Prefixes the path with ROOTCHAR when it lacks it. The drive root and the team-folder
		/// container are always accessible, and a path with no root id is not. Only a None
		/// permission denies access, so Retain still counts as access.
		/// </summary>
		public override bool HasAcessToFolder(string path)
		{
			if (!path.StartsWith(FileSystemConstants.ROOTCHAR, StringComparison.Ordinal))
				path = FileSystemConstants.ROOTCHAR + path;
			if (!_usersession.Config.ShowTeamFolders)
				return true;
			if (path.Equals(FileSystemConstants.ROOTCHAR))
				return true;
			if (path.Equals(FileSystemConstants.ROOTCHAR + _teamfolders))
				return true;

			string rootid = GetRootIdFromPath(path);
			if (rootid.IsNullOrEmpty())
				return false;
			TeamFolderPermissions permission = GetPermissionForRootId(rootid);
			return permission != TeamFolderPermissions.None;
		}

		/// <summary>
		/// True only when the path resolves to a root id whose stored permission is Retain.
		/// </summary>
		public override bool IsPathRetainedTeamFolder(string path)
		{
			string rootid = GetRootIdFromPath(path);
			if (rootid.IsNullOrEmpty())
				return false;
			TeamFolderPermissions permission = GetPermissionForRootId(rootid);
			return permission == TeamFolderPermissions.Retain;
		}

		internal override string GetRootIdFromPath(string path)
		{
			return GetRootIdFromPath(path, true);
		}

		/// <summary>
		/// With team folders hidden, every path belongs to the briefcase root. Outside the
		/// team-folder and :Users trees a path belongs to the briefcase root, or to none when the
		/// briefcase is off. Inside them, the second path segment names the root folder, looked up
		/// in the cache only, under the fixed parent id of its tree. Example: ROOTCHAR + container
		/// name + \Proj\a.txt splits into three parts, and Proj's id is returned.
		/// </summary>
		internal string GetRootIdFromPath(string path, bool returnForRoot)
		{
			if (!path.StartsWith(FileSystemConstants.ROOTCHAR, StringComparison.Ordinal))
				path = FileSystemConstants.ROOTCHAR + path;
			if (!_usersession.Config.ShowTeamFolders)
			{
				return RootId;
			}
			if (!path.StartsWith(FileSystemConstants.ROOTCHAR + _teamfolders, StringComparison.Ordinal) &&
				!path.StartsWith(FileSystemConstants.ROOTCHAR + ":Users", StringComparison.Ordinal))
			{
				return _usersession.Config.EnableBriefcase ? RootId : string.Empty;
			}

			if (path.TrimEnd(Path.DirectorySeparatorChar).Equals(FileSystemConstants.ROOTCHAR + _teamfolders))
			{
				return string.Empty;
			}

			string[] paths = path.Split(new char[] { Path.DirectorySeparatorChar }, StringSplitOptions.RemoveEmptyEntries);
			// With returnForRoot false a two-part path (the team folder itself) gets no root id.
			// Only items inside it, with three or more parts, resolve.
			if (paths.Length < (returnForRoot ? 2 : 3) || paths[1] == string.Empty)
			{
				return string.Empty;
			}

			string id = string.Empty;
			if (paths[0] == ":Users")
				id = _cache.GetIdForParentidAndName("22222222222222222222222222222222", paths[1], false);
			else
				id = _cache.GetIdForParentidAndName(FileSystemConstants.TEAM_FOLDER_ROOTID, paths[1], false);

			if (id.IsNullOrEmpty())
			{
				return string.Empty;
			}

			return id;
		}

		/// <summary>
		/// Merges the server's mapping list with the stored one and rewrites the table with the
		/// merged result. Stored mappings missing from the incoming list are dropped by that
		/// rewrite. Mappings handed to a sync worker are also left out until the worker stores them
		/// through UpdateTeamFolder.
		/// </summary>
		public override void SetTeamFolderPermissions(List<TeamFolderMapping> mappings, bool frompresync)
		{
			List<TeamFolderMapping> merged = new List<TeamFolderMapping>();
			mappings.ForEach(delegate(TeamFolderMapping mapping)
										{
											TeamFolderMapping tfMapping = null;
											lock (_teamFolderMappings)
											{
												tfMapping = _teamFolderMappings.Find(delegate(TeamFolderMapping teamFolder) { return teamFolder.FileId == mapping.FileId; });
											}
											// An unknown folder that grants access is downloaded
											// by a worker, which records the mapping afterwards.
											// From presync, or with no access, the mapping is
											// stored directly.
											if (tfMapping == null && mapping.Permission != TeamFolderPermissions.None && !frompresync)
												ThreadPool.QueueUserWorkItem(SyncNewTeamFolder, mapping);
											else if(tfMapping == null)
												merged.Add(mapping);
											else if (mapping.Permission != tfMapping.Permission && mapping.Permission == TeamFolderPermissions.None)
											{
												if (tfMapping.Permission != TeamFolderPermissions.None)
												{
													ThreadPool.QueueUserWorkItem(RemoveTeamFolder, mapping.FileId);
													merged.Add(tfMapping);
												}
												else
												{
													merged.Add(new TeamFolderMapping() { FileId = tfMapping.FileId, Permission = TeamFolderPermissions.None });
												}
											}
											else
											{
												// A grant on a folder that had None or Retain needs
												// its tree downloaded first, so SyncNewTeamFolder
												// stores the mapping later. The return skips this
												// item in the merge.
												if (mapping.Permission != tfMapping.Permission)
													if (tfMapping.Permission == TeamFolderPermissions.None || tfMapping.Permission == TeamFolderPermissions.Retain)
													{
														ThreadPool.QueueUserWorkItem(SyncNewTeamFolder, mapping);
														return;
													}
												merged.Add(mapping);
											}
										});
			SetTeamFolders(merged);
		}

		/// <summary>
		/// Worker entry point. It claims the id in _teamFolderProcessing so only one worker handles
		/// a folder, deletes the folder's items, and stores None only if the handler is still
		/// running. Exceptions are logged, and the claim is released in finally.
		/// </summary>
		void RemoveTeamFolder(object state)
		{
			string parentid = state as string;
			lock (_teamFolderProcessing)
			{
				if (_teamFolderProcessing.Contains(parentid))
					return;
				_teamFolderProcessing.Add(parentid);
			}
			try
			{
				RemoveTeamFolder(parentid);
				if (!Running)
					return;
				UpdateTeamFolder(parentid, TeamFolderPermissions.None);
			}
			catch (Exception e)
			{
				_usersession.LogEvent(this, e.ToString());
			}
			finally
			{
				lock (_teamFolderProcessing)
				{
					_teamFolderProcessing.Remove(parentid);
				}
			}
		}

		/// <summary>
		/// Depth-first over all children, deleted ones included. A folder's contents are removed
		/// before the folder's own row, because DeleteFileMetaData refuses a live folder that still
		/// has children. It stops descending once the handler stops running.
		/// </summary>
		void RemoveTeamFolder(string parentid)
		{
			if (!Running)
				return;
			List<string> ids = GetFileIdsByParentId(parentid, true);
			ids.ForEach(delegate(string s)
			{
				GardaliaFileData fileData = LoadFileData(s);
				if (fileData != null)
				{
					if (fileData.IsFolder)
						RemoveTeamFolder(fileData.Id);
					DeleteFileMetaData(fileData, true, true);
				}
			});
		}

		/// <summary>
		/// Clears and saves the change log of every child, deleted ones included, and recurses into
		/// each folder after saving that folder.
		/// </summary>
		void WipeChangeLogs(string parentid)
		{
			if (!Running)
				return;
			List<string> ids = GetFileIdsByParentId(parentid, true);
			ids.ForEach(delegate(string s)
			{
				GardaliaFileData fileData = LoadFileData(s);
				if (fileData != null)
				{
					fileData.ClearChangeLog();
					SaveFileData(fileData);
					if (fileData.IsFolder)
						WipeChangeLogs(fileData.Id);
				}
			});
		}

		/// <summary>
		/// Downloads the folder's tree first. The permission is stored only when DownSyncTree
		/// reports success and the handler is still running. The same claim in
		/// _teamFolderProcessing keeps a second worker for this id out.
		/// </summary>
		void SyncNewTeamFolder(object state)
		{
			TeamFolderMapping mapping = state as TeamFolderMapping;
			lock (_teamFolderProcessing)
			{
				if (_teamFolderProcessing.Contains(mapping.FileId))
					return;
				_teamFolderProcessing.Add(mapping.FileId);
			}
			try
			{
				if(_usersession.SynchronisationHandler.DownSyncTree(mapping.FileId))
				{
					if (!Running)
						return;
					UpdateTeamFolder(mapping.FileId, mapping.Permission);
				}
			}
			catch (Exception e)
			{
				_usersession.LogEvent(this, e.ToString());
			}
			finally
			{
				lock (_teamFolderProcessing)
				{
					_teamFolderProcessing.Remove(mapping.FileId);
				}
			}
		}

		/// <summary>
		/// Returns the Value of the first row with this name, or null when no row exists.
		/// </summary>
		public override string RetrieveSettingValue(string setting)
		{
			return RetryIfDatabaseLocked<string>(delegate(bool secondTry)
			{
				using (SQLiteConnection dbConn = new SQLiteConnection(DatabaseConnectionString))
				using (SQLiteCommand cmd = dbConn.CreateCommand())
				{
					cmd.CommandText = SELECTSETTING_COMMAND;
					cmd.Parameters.AddWithValue("@name", setting);
					dbConn.Open();

					using (SQLiteDataReader sdr = cmd.ExecuteReader(CommandBehavior.SequentialAccess))
					{
						if (sdr.HasRows)
						{
							while (sdr.Read())
							{
								return (string)sdr.GetString(sdr.GetOrdinal("Value"));
							}
						}
					}
				}
				return null;
			});
		}

		public override void UpdateSetting(string setting, string value)
		{
			RetryIfDatabaseLocked(delegate(bool secondTry)
			{
				using (SQLiteConnection dbConn = new SQLiteConnection(DatabaseConnectionString))
				using (SQLiteCommand cmd = dbConn.CreateCommand())
				{
					cmd.CommandText = UPDATESETTING_COMMAND;
					cmd.Parameters.AddWithValue("@name", setting);
					cmd.Parameters.AddWithValue("@value", value);
					dbConn.Open();

					cmd.ExecuteNonQuery();
				}
			});
		}

		/// <summary>
		/// Runs the action, and if SQLite reports a locked file or a file it cannot open, logs the
		/// message and runs it once more with true. A second SQLite failure is logged and rethrown.
		/// Any other error is rethrown at once.
		/// </summary>
		void RetryIfDatabaseLocked(RetryableAction action)
		{
			try
			{
				action(false);
			}
			catch (SQLiteException exception)
			{
				if (exception.Message.Contains(_databaseFileLockedError) || exception.Message.Contains(_databaseCantOpenError))
				{
					try
					{
						_usersession.LogEvent(this, _databaseFileLockedLog + exception.Message);
						action(true);
					}
					catch (SQLiteException e)
					{
						Logging.LogError("SQLiteMetaHandler: 2nd attempt to lock db failed!:/n{0}", e);
						throw;
					}
				}
				else
					throw;
			}
		}

		/// <summary>
		/// Same single retry for functions, but only the locked-file message triggers it. An error
		/// on the repeat propagates to the caller.
		/// </summary>
		T RetryIfDatabaseLocked<T>(RetryableGetObject<T> getObject)
		{
			try
			{
				return getObject(false);
			}
			catch (SQLiteException exception)
			{
				if (exception.Message.Contains(_databaseFileLockedError))
				{
					_usersession.LogEvent(this, _databaseFileLockedLog + exception.Message);
					return getObject(true);
				}
				else
					throw;
			}
		}

		/// <summary>
		/// Reads every exclusion row into a new list that replaces _excludedExtensions, turning a
		/// null description or key into an empty string. An empty table triggers the import of the
		/// system defaults instead.
		/// </summary>
		void LoadLocalBackupExclusions()
		{
			RetryIfDatabaseLocked(delegate(bool b)
			{

				using (SQLiteConnection conn = new SQLiteConnection(DatabaseConnectionString))
				using (SQLiteCommand cmd = conn.CreateCommand())
				{
					cmd.CommandText = GETLOCALEXCLUSIONS_COMMAND;
					conn.Open();

					using (SQLiteDataReader sdr = cmd.ExecuteReader(CommandBehavior.SequentialAccess))
					{
						if (!sdr.HasRows)
						{
							ImportLocalBackupExclusions();
						}
						else
						{
							List<LocalBackupExclusions> list = new List<LocalBackupExclusions>();
							while (sdr.Read())
							{
								var exclusion = new LocalBackupExclusions
									{
										Description = sdr["description"] as string ?? string.Empty,
										Extension = ((string) sdr["extension"]),
										IsSystem = Convert.ToBoolean(sdr["issystem"]),
										LocalisationKey = sdr["localisationkey"] as string ?? string.Empty
									};
								list.Add(exclusion);
							}

							_excludedExtensions = list;
						}
					}
				}
			});
		}

		/// <summary>
		/// Asks ResponseHandler for a path and looks for LocalExclusions.dat in that path's folder.
		/// The start, execute and completed calls go in that order. When the file is missing,
		/// nothing is imported and nothing changes.
		/// </summary>
		void ImportLocalBackupExclusions()
		{

			ResponseHandler.ResponseStart(ResponseType.eGetFileTypesDatPath, 0);
			string fileTypesPath = ResponseHandler.ResponseExecuteString();
			ResponseHandler.ResponseExecuteCompleted();

			fileTypesPath = Path.Combine(fileTypesPath.GetDirectoryName(), "LocalExclusions.dat");

			if (!File.Exists(fileTypesPath))
				return;

			List<LocalBackupExclusions> list = new List<LocalBackupExclusions>();
			using (var sr = new StreamReader(fileTypesPath))
			{
				while (sr.Peek() > 0)
				{
					string line = sr.ReadLine();
					if (string.IsNullOrEmpty(line))
						continue;

					// Lines hold extension||description||key, and the key may be left off.
					// Example: "tmp||Temporary file" gives Extension "tmp", Description "Temporary
					// file", an empty key and IsSystem true. Lines with fewer than two parts are
					// skipped.
					string[] parts = line.Split(new[] { "||" }, StringSplitOptions.RemoveEmptyEntries);
					if (parts.Length < 2)
						continue;
					var exclusion = new LocalBackupExclusions { Description = parts[1], Extension = parts[0], IsSystem = true, LocalisationKey = (parts.Length <= 2) ? string.Empty : parts[2] };
					list.Add(exclusion);
				}
				sr.Close();
			}

			// Adds each imported extension to the configured exclusion list unless it is already
			// there (compared case-sensitively) and keeps the existing order. The table is written
			// after that.
			var currentExclusions = new List<string>(_usersession.Config.BackupExcludedExtensions);
			foreach (var exclusion in list)
			{
				if (!currentExclusions.Contains(exclusion.Extension))
					currentExclusions.Add(exclusion.Extension);
			}

			_usersession.Config.BackupExcludedExtensions = currentExclusions.ToArray();

			UpdateLocalBackupExclusions(list);
		}

		/// <summary>
		/// Replaces the whole table in one transaction. _excludedExtensions changes only after the
		/// commit, so a failed write leaves the old list in memory and the old rows on disk.
		/// </summary>
		public override void UpdateLocalBackupExclusions(List<LocalBackupExclusions> exclusions)
		{
			RetryIfDatabaseLocked(delegate(bool b)
			{
				using (SQLiteConnection conn = new SQLiteConnection(DatabaseConnectionString))
				{
					conn.Open();
					using (SQLiteTransaction transaction = conn.BeginTransaction())
					{
						try
						{
							using (SQLiteCommand cmd = conn.CreateCommand())
							{
								cmd.CommandText = DELETELOCALEXCLUSIONS_COMMAND;
								cmd.Transaction = transaction;
								cmd.ExecuteNonQuery();
							}

							using (SQLiteCommand cmd = conn.CreateCommand())
							{
								cmd.Transaction = transaction;
								cmd.CommandText = INSERTLOCALEXCLUSION_COMMAND;

								foreach (LocalBackupExclusions exclusion in exclusions)
								{
									cmd.Parameters.AddWithValue("@extension", exclusion.Extension);
									cmd.Parameters.AddWithValue("@description", exclusion.Description ?? (string.Empty));
									cmd.Parameters.AddWithValue("@issystem", exclusion.IsSystem);
									cmd.Parameters.AddWithValue("@localisationkey", exclusion.LocalisationKey);
									cmd.ExecuteNonQuery();
								}
							}

							transaction.Commit();
							_excludedExtensions = exclusions;
						}
						catch
						{
							transaction.Rollback();
							throw;
						}
					}
				}
			});
		}

		/// <summary>
		/// Runs REDOWNLOAD_FILES_COMMAND against the table directly. The cache is not updated here.
		/// </summary>
		void RedownloadFiles()
		{
			RetryIfDatabaseLocked(delegate(bool b)
												{
													using (SQLiteConnection conn = new SQLiteConnection(DatabaseConnectionString))
													using (SQLiteCommand cmd = conn.CreateCommand())
													{
														cmd.CommandText = REDOWNLOAD_FILES_COMMAND;
														conn.Open();

														cmd.ExecuteNonQuery();
													}
												});
		}

		/// <summary>
		/// Ids come back in the 32-hex-digit "N" form without hyphens, the form used for ids
		/// throughout this class.
		/// </summary>
		private List<string> GetFileIdsByDataid(long dataid)
		{
			return RetryIfDatabaseLocked<List<string>>(delegate(bool secondTry)
				{
													List<string> ids = new List<string>();
													using (SQLiteConnection dbConn = new SQLiteConnection(DatabaseConnectionString))
													using (SQLiteCommand cmd = dbConn.CreateCommand())
													{
														cmd.CommandText = GETFILESBYDATAID_COMMAND;
														cmd.Parameters.Add(new SQLiteParameter("@dataid", dataid));
														dbConn.Open();

														using (SQLiteDataReader sdr = cmd.ExecuteReader(CommandBehavior.SequentialAccess))
														{
															while (sdr.Read())
															{
																ids.Add(((Guid)sdr.GetValue(0)).ToString("N"));
															}
														}
													}
													return ids;
												});
		}

		/// <summary>
		/// Rewrites TeamFolderMappings with the given list in one transaction, then replaces the
		/// in-memory list under its lock. Memory therefore changes only after a successful commit.
		/// Each FileId must parse as a Guid, and a bad id rolls the whole rewrite back.
		/// </summary>
		internal void SetTeamFolders(List<TeamFolderMapping> mappings)
		{
			RetryIfDatabaseLocked(delegate(bool b)
												{
													using (SQLiteConnection dbConn = new SQLiteConnection(DatabaseConnectionString))
													{
														dbConn.Open();
														using (SQLiteTransaction transaction = dbConn.BeginTransaction())
														using (SQLiteCommand cmd = dbConn.CreateCommand())
														{
															cmd.Transaction = transaction;
															cmd.CommandText = "DELETE FROM TeamFolderMappings";
															try
															{
																cmd.ExecuteNonQuery();

																using (SQLiteCommand cmd2 = dbConn.CreateCommand())
																{
																	cmd2.Transaction = transaction;
																	cmd2.CommandText = TEAM_FOLDER_MAPPINGS_INSERT;
																	foreach (TeamFolderMapping mapping in mappings)
																	{
																		cmd2.Parameters.Add(new SQLiteParameter("@fileid", DbType.Guid)
																		{
																			Value = new Guid(mapping.FileId)
																		});
																		cmd2.Parameters.AddWithValue("@permission", (short)mapping.Permission);
																		cmd2.ExecuteNonQuery();
																	}
																}

																transaction.Commit();
																lock (_teamFolderMappings)
																{
																	_teamFolderMappings.Clear();
																	_teamFolderMappings.AddRange(mappings);
																}
															}
															catch
															{
																transaction.Rollback();
																throw;
															}
														}
													}
												});
		}

		private void LoadTeamFolders()
		{
			try
			{
				_teamFolderMappings.Clear();
				List<TeamFolderMapping> mappings = GetTeamFolders();
				foreach (TeamFolderMapping mapping in mappings)
				{
					_teamFolderMappings.Add(mapping);
				}
			}
			catch (Exception e)
			{
				_usersession.LogEvent(this, e.ToString());
			}
		}

		/// <summary>
		/// Reads every stored mapping, with no retry. Permission is read as a 16-bit value and cast
		/// to the enum.
		/// </summary>
		internal List<TeamFolderMapping> GetTeamFolders()
		{
			List<TeamFolderMapping> mappings = new List<TeamFolderMapping>();
			using (SQLiteConnection conn = new SQLiteConnection(DatabaseConnectionString))
			using (SQLiteCommand cmd = conn.CreateCommand())
			{
				cmd.CommandText = "SELECT FileId, Permission FROM TeamFolderMappings";
				conn.Open();
				using (SQLiteDataReader sdr = cmd.ExecuteReader(CommandBehavior.SequentialAccess))
				{
					while (sdr.Read())
					{
						TeamFolderMapping mapping = new TeamFolderMapping();
						mapping.FileId = ((Guid)sdr.GetValue(0)).ToString("N");
						mapping.Permission = (TeamFolderPermissions)sdr.GetInt16(1);
						mappings.Add(mapping);
					}
				}
			}
			return mappings;
		}

		/// <summary>
		/// Writes straight to the table, bypassing both the cache and the retry wrapper.
		/// </summary>
		internal void SetFileOnline(string id)
		{
			using (SQLiteConnection dbConn = new SQLiteConnection(DatabaseConnectionString))
			using (SQLiteCommand cmd = dbConn.CreateCommand())
			{
				cmd.CommandText = "UPDATE Files SET Online = 1, Downloading = 1 WHERE id = @id";
				cmd.Parameters.Add(new SQLiteParameter("@id", System.Data.DbType.Guid)
				{
					Value = new Guid(id)
				});

				dbConn.Open();
				cmd.ExecuteNonQuery();
			}
		}

		/// <summary>
		/// Borrows a pooled command. On a SQLite failure its connection is closed and the command
		/// is dropped by nulling it; otherwise it goes back to the pool in finally.
		/// </summary>
		private bool HasChildren(string id)
		{
			SQLiteCommand cmd = DequeueCommand(HAS_CHILDREN_COMMAND);
			try
			{
				cmd.Parameters.Add(new SQLiteParameter("@ParentId", System.Data.DbType.Guid) { Value = new Guid(id) });
				return Convert.ToBoolean(cmd.ExecuteScalar());
			}
			catch (SQLiteException)
			{
				cmd.Connection.Close();
				cmd = null;
				throw;
			}
			finally
			{
				EnqueueCommand(cmd);
			}
		}

		/// <summary>
		/// Marking an item deleted stores the current time as a UTC file time, and undeleting
		/// stores 0. This matches how FilterChanges and InsertFileIntoDatabase write the column.
		/// </summary>
		internal void UpdateDBRow(string id, bool deleted)
		{
			RetryIfDatabaseLocked(delegate(bool b)
			{
				using (SQLiteConnection dbConn = new SQLiteConnection(DatabaseConnectionString))
				using (SQLiteCommand cmd = dbConn.CreateCommand())
				{
					cmd.CommandText = "Update Files SET deleted = @deleted WHERE ID = @id";
					cmd.Parameters.AddWithValue("@deleted", deleted ? DateTime.Now.ToFileTimeUtc() : 0);
					cmd.Parameters.Add(new SQLiteParameter("@id", System.Data.DbType.Guid) { Value = new Guid(id) });
					dbConn.Open();
					cmd.ExecuteNonQuery();
				}
			});
		}

		/// <summary>
		/// Changes only the parent column. The cache is not touched, so callers keep it in step.
		/// </summary>
		internal void UpdateDBRow(string id, string parentid)
		{
			RetryIfDatabaseLocked(delegate(bool b)
			{
				using (SQLiteConnection dbConn = new SQLiteConnection(DatabaseConnectionString))
				using (SQLiteCommand cmd = dbConn.CreateCommand())
				{
					cmd.CommandText = "Update Files SET parentid = @parentid WHERE ID = @id";
					cmd.Parameters.Add(new SQLiteParameter("@parentid", System.Data.DbType.Guid) { Value = new Guid(parentid) });
					cmd.Parameters.Add(new SQLiteParameter("@id", System.Data.DbType.Guid) { Value = new Guid(id) });
					dbConn.Open();
					cmd.ExecuteNonQuery();
				}
			});
		}

		/// <summary>
		/// Moves and renames in one statement. A live sibling with the same name breaks the unique
		/// constraint, and the SQLiteException propagates after the retry rules.
		/// </summary>
		internal void UpdateDBRow(string id, string parentid, string name)
		{
			RetryIfDatabaseLocked(delegate(bool b)
			{
				using (SQLiteConnection dbConn = new SQLiteConnection(DatabaseConnectionString))
				using (SQLiteCommand cmd = dbConn.CreateCommand())
				{
					cmd.CommandText = "Update Files SET parentid = @parentid, FileName = @name WHERE ID = @id";
					cmd.Parameters.Add(new SQLiteParameter("@parentid", System.Data.DbType.Guid) { Value = new Guid(parentid) });
					cmd.Parameters.AddWithValue("@name", name);
					cmd.Parameters.Add(new SQLiteParameter("@id", System.Data.DbType.Guid) { Value = new Guid(id) });
					dbConn.Open();
					cmd.ExecuteNonQuery();
				}
			});
		}

		/// <summary>
		/// Streams every backup row as a raw value array. The connection stays open until the
		/// enumeration finishes or is disposed.
		/// </summary>
		internal IEnumerable<object[]> LoadAllBackupRoots()
		{
			string _database_connection_string = DatabaseConnectionString;
			using (SQLiteConnection conn = new SQLiteConnection(_database_connection_string))
			using (SQLiteCommand cmd = conn.CreateCommand())
			{
				cmd.CommandText = string.Format("SELECT * FROM Files WHERE Backup = 1");
				conn.Open();

				using (SQLiteDataReader sdr = cmd.ExecuteReader(CommandBehavior.SequentialAccess))
				{
					// The same array is refilled for every row, so a caller must copy the values
					// it keeps before asking for the next one.
					object[] values = new object[sdr.FieldCount];
					while (sdr.Read())
					{
						sdr.GetValues(values);
						yield return values;
					}
				}
			}
		}

		/// <summary>
		/// Like LoadAllBackupRoots, but picks backup or briefcase rows (Backup 1 or 0), skips rows
		/// with an empty Id and returns higher Type values first. The yielded array is reused per
		/// row here as well.
		/// </summary>
		internal IEnumerable<object[]> LoadAllEntriesFromDB(bool IsBackup)
		{
			string _database_connection_string = DatabaseConnectionString;
			using (SQLiteConnection conn = new SQLiteConnection(_database_connection_string))
			using (SQLiteCommand cmd = conn.CreateCommand())
			{
				string query = string.Format("SELECT * FROM Files WHERE Backup = {0} AND Id <> '' ORDER BY Type DESC", Convert.ToInt16(IsBackup));
				cmd.CommandText = query;
				conn.Open();

				using (SQLiteDataReader sdr = cmd.ExecuteReader(CommandBehavior.SequentialAccess))
				{
					object[] values = new object[sdr.FieldCount];
					while (sdr.Read())
					{
						sdr.GetValues(values);
						yield return values;
					}
				}
			}
		}

		/// <summary>
		/// Returns the live child names as dictionary keys with null values, for quick membership
		/// checks. The table allows one live row per name in a folder, so Add meets no duplicate
		/// key.
		/// </summary>
		internal Dictionary<string, string> GetFileNamesByParentId(string parentid)
		{
			return RetryIfDatabaseLocked<Dictionary<string, string>>(delegate(bool secondTry)
				{
													Dictionary<string, string> dict = new Dictionary<string, string>();
													SQLiteCommand cmd = DequeueCommand(SCANNERLIST_COMMAND);
													try
													{
														cmd.Parameters.Add(new SQLiteParameter("@parentid", System.Data.DbType.Guid) { Value = new Guid(parentid) });

														using (SQLiteDataReader sdr = cmd.ExecuteReader(CommandBehavior.SequentialAccess))
														{
															while (sdr.Read())
															{
																dict.Add(sdr.GetString(0), null);
															}
														}
													}
													catch (SQLiteException)
													{
														cmd.Connection.Close();
														cmd = null;
														throw;
													}
													finally
													{
														EnqueueCommand(cmd);
													}

													return dict;
												});
		}

		/// <summary>
		/// Renames an id throughout the tables with the three-part UPDATEID_COMMAND, logging the
		/// SQL first.
		/// </summary>
		private void UpdateDatabaseId(string oldid, string newid)
		{
			RetryIfDatabaseLocked(delegate(bool b)
			{
				SQLiteCommand cmd = DequeueCommand(UPDATEID_COMMAND);
				try
				{
					cmd.Parameters.Add(new SQLiteParameter("@NewId", System.Data.DbType.Guid) { Value = new Guid(newid) });
					cmd.Parameters.Add(new SQLiteParameter("@OldId", System.Data.DbType.Guid) { Value = new Guid(oldid) });
					_usersession.LogEvent2(newid + " - " + cmd.CommandText);
					cmd.ExecuteNonQuery();
				}
				catch (SQLiteException)
				{
					cmd.Connection.Close();
					cmd = null;
					throw;
				}
				finally
				{
					EnqueueCommand(cmd);
				}
			});
		}

		/// <summary>
		/// Deletes the item's change-log rows and then its Files row, in one command.
		/// </summary>
		internal void DeleteFromDatabase(string id)
		{
			RetryIfDatabaseLocked(delegate(bool b)
			{
				SQLiteCommand cmd = DequeueCommand(DELETEFILE_COMMAND);
				try
				{
					cmd.Parameters.Add(new SQLiteParameter("@Id", System.Data.DbType.Guid) { Value = new Guid(id) });
					_usersession.LogEvent2(id + " - " + cmd.CommandText);
					cmd.ExecuteNonQuery();
				}
				catch (SQLiteException)
				{
					cmd.Connection.Close();
					cmd = null;
					throw;
				}
				finally
				{
					EnqueueCommand(cmd);
				}
			});
		}

		/// <summary>
		/// Returns live children that have a change-log entry of any Type other than 7.
		/// HaveChildrenChanged only checks whether this list is empty.
		/// </summary>
		private List<string> GetChangedChildren(string parentid)
		{
			return RetryIfDatabaseLocked<List<string>>(delegate(bool secondTry)
				{
													List<string> ids = new List<string>();
													SQLiteCommand cmd = DequeueCommand(CHANGECHILDREN_COMMAND);
													try
													{
														cmd.Parameters.Add(new SQLiteParameter("@ParentId", System.Data.DbType.Guid) { Value = new Guid(parentid) });

														using (SQLiteDataReader sdr = cmd.ExecuteReader(CommandBehavior.SequentialAccess))
														{
															while (sdr.Read())
															{
																ids.Add(((Guid)sdr.GetValue(0)).ToString("N"));
															}
														}
													}
													catch (SQLiteException)
													{
														cmd.Connection.Close();
														cmd = null;
														throw;
													}
													finally
													{
														EnqueueCommand(cmd);
													}

													return ids;
												});
		}

		List<string> GetAllFileIds()
		{
			return RetryIfDatabaseLocked<List<string>>(delegate(bool b)
			{
				List<string> ids = new List<string>();
				using (SQLiteConnection conn = new SQLiteConnection(DatabaseConnectionString))
				using (SQLiteCommand cmd = conn.CreateCommand())
				{
					cmd.CommandText = "SELECT Id FROM Files";
					conn.Open();
					using (SQLiteDataReader sdr = cmd.ExecuteReader(CommandBehavior.SequentialAccess))
					{
						while (sdr.Read())
						{
							ids.Add(((Guid)sdr.GetValue(0)).ToString("N"));
						}
					}
				}
				return ids;
			});
		}

		/// <summary>
		/// includedeleted chooses between the query with the Deleted = 0 filter and the one without
		/// it.
		/// </summary>
		private List<string> GetFileIdsByParentId(string parentid, bool includedeleted)
		{
			return RetryIfDatabaseLocked<List<string>>(delegate(bool secondTry)
				{
													List<string> ids = new List<string>();
													string commandstring = includedeleted ?
														GETCHILDREN_COMMAND : GETCHILDREN_AND_NOT_DELETED_COMMAND;

													SQLiteCommand cmd = DequeueCommand(commandstring);
													try
													{
														cmd.Parameters.Add(new SQLiteParameter("@ParentId", System.Data.DbType.Guid) { Value = new Guid(parentid) });

														using (SQLiteDataReader sdr = cmd.ExecuteReader(CommandBehavior.SequentialAccess))
														{
															while (sdr.Read())
															{
																ids.Add(((Guid)sdr.GetValue(0)).ToString("N"));
															}
														}
													}
													catch (SQLiteException)
													{
														cmd.Connection.Close();
														cmd = null;
														throw;
													}
													finally
													{
														EnqueueCommand(cmd);
													}
													return ids;
												});
		}

		/// <summary>
		/// Upserts the permission in the table, then in memory, adding a mapping when the id has
		/// none yet.
		/// </summary>
		private void UpdateTeamFolder(string id, TeamFolderPermissions permission)
		{
			RetryIfDatabaseLocked(delegate(bool b)
			{
				using (SQLiteConnection dbConn = new SQLiteConnection(DatabaseConnectionString))
				using (SQLiteCommand cmd = dbConn.CreateCommand())
				{
					cmd.CommandText = "REPLACE INTO TeamFolderMappings(FileId, Permission) VALUES(@fileid, @permission)";
					cmd.Parameters.Add(new SQLiteParameter("@fileid", DbType.Guid)
					{
						Value = new Guid(id)
					});
					cmd.Parameters.AddWithValue("@permission", (short)permission);

					dbConn.Open();
					cmd.ExecuteNonQuery();
					lock (_teamFolderMappings)
					{
						TeamFolderMapping mapping = _teamFolderMappings.Find(delegate(TeamFolderMapping mapping2) { return mapping2.FileId == id; });
						if (mapping != null)
						{
							mapping.Permission = permission;
						}
						else
						{
							_teamFolderMappings.Add(new TeamFolderMapping() { FileId = id, Permission = permission });
						}
					}
				}
			});
		}

		/// <summary>
		/// Turns the wildcard mask into a LIKE pattern. Literal % and _ are escaped with &lt;
		/// before * and ? become % and _, so the later replacements are not escaped by mistake.
		/// Example: "a_b*" becomes "a&lt;_b%", which matches names starting with a_b.
		/// </summary>
		List<string> GetTeamFolderIds(string mask)
		{
			mask = mask.Replace("%", "<%");
			mask = mask.Replace("_", "<_");
			mask = mask.Replace("*", "%");
			mask = mask.Replace("?", "_");
			return RetryIfDatabaseLocked<List<string>>(delegate(bool b)
				{
													List<string> ids = new List<string>();
													SQLiteCommand cmd = DequeueCommand(GET_TEAM_FOLDER_IDS);
													try
													{
														cmd.Parameters.Add(new SQLiteParameter("@ParentId", DbType.Guid) { Value = new Guid(FileSystemConstants.TEAM_FOLDER_ROOTID) });
														cmd.Parameters.AddWithValue("@mask", mask);

														using (SQLiteDataReader dr = cmd.ExecuteReader(CommandBehavior.SequentialAccess))
														{
															while (dr.Read())
															{
																ids.Add(((Guid)dr.GetValue(0)).ToString("N"));
															}
														}
													}
													catch (SQLiteException)
													{
														cmd.Connection.Close();
														cmd = null;
														throw;
													}
													finally
													{
														EnqueueCommand(cmd);
													}
													return ids;
												});
		}

		/// <summary>
		/// Lists the names of live children matching the mask, folders ordered by the query first.
		/// At the briefcase root with team folders shown, the team-folder container name is
		/// inserted at its sorted place.
		/// </summary>
		public List<string> GetFileNamesByParentId(string parentid, string mask)
		{
			string originalMask = mask;
			mask = mask.Replace("%", "<%");
			mask = mask.Replace("_", "<_");
			mask = mask.Replace("*", "%");
			mask = mask.Replace("?", "_");
			return RetryIfDatabaseLocked<List<string>>(delegate(bool secondTry)
				{
													List<string> ids = new List<string>();
													SQLiteCommand cmd = DequeueCommand(LIST_COMMAND);
													try
													{
														cmd.Parameters.Add(new SQLiteParameter("@ParentId", System.Data.DbType.Guid) { Value = new Guid(parentid) });
														cmd.Parameters.AddWithValue("@mask", mask);

														// added starts true, meaning nothing is inserted,
														// everywhere except the briefcase root with team
														// folders shown. A mask other than "*" becomes a
														// regex (* to .*, ? to .), and the name is inserted
														// only when the whole name matches it.
														bool added = !(_usersession.Config.ShowTeamFolders && parentid == RootId);
														if (!added && originalMask != (@"*"))
														{
															added = !Regex.IsMatch(_teamfolders, "^" + Regex.Escape(originalMask).Replace(@"\*", ".*").Replace(@"\?", ".") + "$");
														}

														using (SQLiteDataReader sdr = cmd.ExecuteReader(CommandBehavior.SequentialAccess))
														{
															while (sdr.Read())
															{
																string filename = sdr.GetString(1);
																short type = sdr.GetInt16(2);
																// Rows arrive with Type descending. The name goes in
																// before the first type 1 row, or before the first
																// type 2 row whose name sorts after it ordinally, or
																// at the end when no such row came. Example:
																// Alpha(2), Zeta(2), x.txt(1) with the name T give
																// Alpha, T, Zeta, x.txt.
																if (type == 1 && !added)
																{
																	added = true;
																	ids.Add(_teamfolders);
																}
																else if (type == 2 && string.Compare(filename, _teamfolders, StringComparison.Ordinal) > 0 && !added)
																{
																	added = true;
																	ids.Add(_teamfolders);
																}
																ids.Add(filename);
															}
															if (!added)
															{
																added = true;
																ids.Add(_teamfolders);
															}
														}
													}
													catch (SQLiteException)
													{
														cmd.Connection.Close();
														cmd = null;
														throw;
													}
													finally
													{
														EnqueueCommand(cmd);
													}
													return ids;
												});
		}

		/// <summary>
		/// Same walk as GetFileNamesByParentId, but it returns ids, with the team-folder root id
		/// placed where the container name would go.
		/// </summary>
		private List<string> GetFileIdsByParentId(string parentid, string mask)
		{
			string originalMask = mask;
			mask = mask.Replace("%", "<%");
			mask = mask.Replace("_", "<_");
			mask = mask.Replace("*", "%");
			mask = mask.Replace("?", "_");
			return RetryIfDatabaseLocked<List<string>>(delegate(bool secondTry)
				{
													List<string> ids = new List<string>();
													SQLiteCommand cmd = DequeueCommand(LIST_COMMAND);
													try
													{
														cmd.Parameters.Add(new SQLiteParameter("@ParentId", System.Data.DbType.Guid) { Value = new Guid(parentid) });
														cmd.Parameters.AddWithValue("@mask", mask);

														bool added = !(_usersession.Config.ShowTeamFolders && parentid == RootId);
														if (!added && originalMask != (@"*"))
														{
															added = !Regex.IsMatch(_teamfolders, "^" + Regex.Escape(originalMask).Replace(@"\*", ".*").Replace(@"\?", ".") + "$");
														}

														using (SQLiteDataReader sdr = cmd.ExecuteReader(CommandBehavior.SequentialAccess))
														{
															while (sdr.Read())
															{
																string filename = sdr.GetString(1);
																short type = sdr.GetInt16(2);
																if (type == 1 && !added)
																{
																	added = true;
																	ids.Add(FileSystemConstants.TEAM_FOLDER_ROOTID);
																}
																else if (type == 2 && string.Compare(filename, _teamfolders, StringComparison.Ordinal) > 0 && !added)
																{
																	added = true;
																	ids.Add(FileSystemConstants.TEAM_FOLDER_ROOTID);
																}
																ids.Add(((Guid)sdr.GetValue(0)).ToString("N"));
															}
															if (!added)
															{
																added = true;
																ids.Add(FileSystemConstants.TEAM_FOLDER_ROOTID);
															}
														}
													}
													catch (SQLiteException)
													{
														cmd.Connection.Close();
														cmd = null;
														throw;
													}
													finally
													{
														EnqueueCommand(cmd);
													}
													return ids;
												});
		}

		/// <summary>
		/// Returns the ids picked by DIRTYID_COMMAND. ScanForDirtyFiles loads and queues each of
		/// them.
		/// </summary>
		private List<string> GetDirtyIds()
		{
			return RetryIfDatabaseLocked<List<string>>(delegate(bool b)
			{
				List<string> ids = new List<string>();
				using (SQLiteConnection conn = new SQLiteConnection(DatabaseConnectionString))
				using (SQLiteCommand cmd = conn.CreateCommand())
				{
					cmd.CommandText = DIRTYID_COMMAND;
					conn.Open();
					using (SQLiteDataReader sdr = cmd.ExecuteReader(CommandBehavior.SequentialAccess))
					{
						while (sdr.Read())
						{
							ids.Add(((Guid)sdr.GetValue(0)).ToString("N"));
						}
					}
				}
				return ids;
			});
		}

		private void UpdateFileInDatabase(GardaliaFileData fileData)
		{
			UpdateFileInDatabase(fileData, true);
		}

		/// <summary>
		/// Turns the item's change set into one named parameter per column. Keys are sorted, so the
		/// same set of changed columns always gives the same SET text, which is the key
		/// DequeueCommand pools commands by. Id and ParentId are bound as Guids, and Deleted
		/// becomes the current UTC file time or 0.
		/// </summary>
		private static SQLiteParameter[] FilterChanges(Dictionary<string, object> changes)
		{
			List<SQLiteParameter> parameters = new List<SQLiteParameter>();
			List<string> keys = changes.Keys.ToList();
			keys.Sort();
			foreach (string key in keys)
			{
				if (key == "ChangeLog")
					continue;
				// Zero or null dates are left out, so they never overwrite a stored date. Example:
				// {ModifiedDate: 0, Size: 10} yields only @Size.
				if ((key == "CreationDate" || key == "ModifiedDate") && (changes[key] == null || (long)changes[key] == 0))
					continue;
				if (key == "ParentId" || key == "Id")
					parameters.Add(new SQLiteParameter("@" + key, DbType.Guid) { Value = new Guid(changes[key].ToString()) });
				else if (key == "Deleted")
					parameters.Add(new SQLiteParameter("@" + key, DbType.Int64) { Value = (bool)changes[key] ? DateTime.Now.ToFileTimeUtc() : 0L });
				else
					parameters.Add(new SQLiteParameter("@" + key, changes[key] ?? DBNull.Value));
			}
			return parameters.ToArray();
		}

		/// <summary>
		/// With no changed column, as when only the change log changed, the row is set to its own
		/// id, so the update still runs and the change log is rewritten.
		/// </summary>
		private static string CreateSetCommandText(SQLiteParameter[] parameters)
		{
			if (parameters.Length == 0)
				return "Id = @Id";
			// Each parameter name without its @ becomes an assignment. Example: @Hidden and @Size
			// give "Hidden = @Hidden, Size = @Size".
			return string.Join(", ", Array.ConvertAll<SQLiteParameter, string>(parameters,
				delegate(SQLiteParameter parameter) { return string.Format("{0} = @{0}", parameter.ParameterName.Substring(1)); }));
		}

		/// <summary>
		/// Runs on the caller's connection with no transaction of its own, so MoveMultipleFiles can
		/// group several updates in its own transaction. It writes the changed columns and, when
		/// the change log changed, deletes the item's log rows and inserts the current list
		/// numbered from 0. Constraint errors are logged together with the id that holds the name,
		/// then rethrown. Dirty flags are cleared only for the changes taken at the start.
		/// </summary>
		private void UpdateFileInDatabase(GardaliaFileData fileData, bool allowInsert, SQLiteConnection conn)
		{
			Dictionary<string, object> changes = fileData.GetChanges();
			bool updated = false;
			try
			{
				updated = RetryIfDatabaseLocked<bool>(delegate(bool secondTry)
				{
					SQLiteParameter[] parameters = FilterChanges(changes);
					if (parameters.Length > 0 || changes.ContainsKey("ChangeLog"))
					{
						string commandText = string.Format("UPDATE Files SET {0} WHERE Id = @Id", CreateSetCommandText(parameters));
						using (SQLiteCommand cmd = conn.CreateCommand())
						{
							cmd.CommandText = commandText;
							SQLiteParameter idParameter = new SQLiteParameter("@Id", DbType.Guid) { Value = new Guid(fileData.Id) };
							cmd.Parameters.Add(idParameter);
							cmd.Parameters.AddRange(parameters);
							cmd.ExecuteNonQuery();
							if (changes.ContainsKey("ChangeLog"))
							{
								using (SQLiteCommand clearCmd = cmd.Connection.CreateCommand())
								{
									clearCmd.CommandText = CHANGELOG_CLEAR;
									clearCmd.Parameters.Add(idParameter);
									clearCmd.ExecuteNonQuery();
								}
								using (SQLiteCommand insertCmd = cmd.Connection.CreateCommand())
								{
									insertCmd.CommandText = CHANGELOG_INSERT;
									int sequence = 0;
									foreach (Change change in changes["ChangeLog"] as Change[])
									{
										insertCmd.Parameters.Add(idParameter);
										insertCmd.Parameters.AddWithValue("@Sequence", sequence++);
										insertCmd.Parameters.AddWithValue("@Type", (short)change.Type);
										insertCmd.Parameters.AddWithValue("@OldName", change.OldName.IsNullOrEmpty() ? (object)DBNull.Value : change.OldName);
										insertCmd.Parameters.AddWithValue("@OldParentId", change.OldParentId.IsNullOrEmpty() ? (object)DBNull.Value : change.OldParentId);
										insertCmd.ExecuteNonQuery();
									}
								}
							}
						}
					}
					return true;
				});
			}
			catch (Exception e)
			{
				if (e.Message.Contains("constraint violation") || e.Message.Contains("constraint failed"))
				{
					string message = string.Format("Constraint Violation on id {0}, with name {1} and parentid {2}, conflicts with {3}",
						fileData.Id, fileData.FileName, fileData.ParentId, GetIdByParentIdAndName(fileData.ParentId, fileData.FileName, false));
					_usersession.LogEvent(this, message);
				}
				throw;
			}
			if (!updated && !allowInsert)
				throw new Exception("Failed to update db");
			if (!updated)
				InsertFileIntoDatabase(fileData);
			else
				fileData.ClearDirtyFlags(changes);
		}

		/// <summary>
		/// Same as the connection overload, but it borrows a pooled command and wraps the row
		/// update and the log rewrite in their own transaction, so a failure leaves neither half
		/// applied. A failed command's connection is closed and the command is not returned to the
		/// pool.
		/// </summary>
		private void UpdateFileInDatabase(GardaliaFileData fileData, bool allowInsert)
		{
			Dictionary<string, object> changes = fileData.GetChanges();
			bool updated = false;
			try
			{
				updated = RetryIfDatabaseLocked<bool>(delegate(bool secondTry)
				{
					SQLiteParameter[] parameters = FilterChanges(changes);
					if (parameters.Length > 0 || changes.ContainsKey("ChangeLog"))
					{
						string commandText = string.Format("UPDATE Files SET {0} WHERE Id = @Id", CreateSetCommandText(parameters));
						SQLiteCommand cmd = DequeueCommand(commandText);
						try
						{
							using (SQLiteTransaction transaction = cmd.Connection.BeginTransaction())
							{
								try
								{
									SQLiteParameter idParameter = new SQLiteParameter("@Id", DbType.Guid) { Value = new Guid(fileData.Id) };
									cmd.Transaction = transaction;
									cmd.Parameters.Add(idParameter);
									cmd.Parameters.AddRange(parameters);
									cmd.ExecuteNonQuery();
									if (changes.ContainsKey("ChangeLog"))
									{
										using (SQLiteCommand clearCmd = cmd.Connection.CreateCommand())
										{
											clearCmd.Transaction = transaction;
											clearCmd.CommandText = CHANGELOG_CLEAR;
											clearCmd.Parameters.Add(idParameter);
											clearCmd.ExecuteNonQuery();
										}
										using (SQLiteCommand insertCmd = cmd.Connection.CreateCommand())
										{
											insertCmd.Transaction = transaction;
											insertCmd.CommandText = CHANGELOG_INSERT;
											int sequence = 0;
											foreach (Change change in changes["ChangeLog"] as Change[])
											{
												insertCmd.Parameters.Add(idParameter);
												insertCmd.Parameters.AddWithValue("@Sequence", sequence++);
												insertCmd.Parameters.AddWithValue("@Type", (short)change.Type);
												insertCmd.Parameters.AddWithValue("@OldName", change.OldName.IsNullOrEmpty() ? (object)DBNull.Value : change.OldName);
												insertCmd.Parameters.AddWithValue("@OldParentId", change.OldParentId.IsNullOrEmpty() ? (object)DBNull.Value : change.OldParentId);
												insertCmd.ExecuteNonQuery();
											}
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
						catch (SQLiteException)
						{
							cmd.Connection.Close();
							cmd = null;
							throw;
						}
						finally
						{
							EnqueueCommand(cmd);
						}
					}
					return true;
				});
			}
			catch (SQLiteException e)
			{
				// The conflicting id is looked up with deleted rows ignored, since only a live row
				// can hold the name.
				if (e.Message.Contains("constraint violation") || e.Message.Contains("constraint failed"))
				{
					string message = string.Format("Constraint Violation on id {0}, with name {1} and parentid {2}, conflicts with {3}",
						fileData.Id, fileData.FileName, fileData.ParentId, GetIdByParentIdAndName(fileData.ParentId, fileData.FileName, false));
					_usersession.LogEvent(this, message);
				}
				throw;
			}
			if (!updated && !allowInsert)
				throw new Exception("Failed to update db");
			if (!updated)
				InsertFileIntoDatabase(fileData);
			else
				fileData.ClearDirtyFlags(changes);
		}

		/// <summary>
		/// Inserts the row and its whole active change log in one transaction. A duplicate-Id error
		/// rolls back and falls back to UpdateFileInDatabase, so inserting an item that already has
		/// a row updates that row instead. Other SQLite errors propagate. After a successful
		/// insert, ClearDirtyFlags is called with null.
		/// </summary>
		internal void InsertFileIntoDatabase(GardaliaFileData fileData)
		{
			bool inserted = RetryIfDatabaseLocked<bool>(delegate(bool secondTry)
			{
				bool success = true;
				SQLiteCommand cmd = DequeueCommand(FILES_INSERT);
				try
				{
					using (SQLiteTransaction transaction = cmd.Connection.BeginTransaction())
					{
						try
						{
							cmd.Transaction = transaction;
							SQLiteParameter idParameter = new SQLiteParameter("@id", DbType.Guid) { Value = new Guid(fileData.Id) };
							cmd.Parameters.Add(idParameter);
							cmd.Parameters.Add(new SQLiteParameter("@parentid", DbType.Guid) { Value = new Guid(fileData.ParentId) });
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
							cmd.Parameters.AddWithValue("@deleted", fileData.Deleted ? DateTime.Now.ToFileTimeUtc() : 0L);
							cmd.Parameters.AddWithValue("@donttransfer", fileData.DontTransfer);
							cmd.Parameters.AddWithValue("@backup", fileData.Backup);
							cmd.Parameters.AddWithValue("@downloadpref", (short)fileData.DownloadPref);
							cmd.Parameters.AddWithValue("@shareid", fileData.ShareId);
							cmd.Parameters.AddWithValue("@sharetype", (short)fileData.ShareType);
							cmd.Parameters.AddWithValue("@size", fileData.Size);
							cmd.Parameters.AddWithValue("@hash", fileData.Hash == null ? (object)DBNull.Value : fileData.Hash);
							cmd.Parameters.AddWithValue("@dataid", fileData.DataId);
							cmd.Parameters.AddWithValue("@checksum", fileData.Checksum);
							// A DateTime.MinValue date is stored as 0, the value FilterChanges
							// refuses to write over a stored date.
							cmd.Parameters.AddWithValue("@modifieddate", fileData.ModifiedDate != DateTime.MinValue ? fileData.ModifiedDate.ToFileTimeUtc() : 0L);
							cmd.Parameters.AddWithValue("@creationdate", fileData.CreationDate != DateTime.MinValue ? fileData.CreationDate.ToFileTimeUtc() : 0L);
							cmd.Parameters.AddWithValue("@lastaccessdate", fileData.LastAccessDate != DateTime.MinValue ? fileData.LastAccessDate.ToFileTimeUtc() : 0L);
							cmd.Parameters.AddWithValue("@fullchecksum", fileData.FullChecksum);
							cmd.Parameters.AddWithValue("@encrypted", fileData.Encryption);
							cmd.ExecuteNonQuery();
							using (SQLiteCommand changeCmd = cmd.Connection.CreateCommand())
							{
								int sequence = 0;
								changeCmd.Transaction = transaction;
								changeCmd.CommandText = CHANGELOG_INSERT;
								foreach (Change change in fileData.ActiveChangeLog)
								{
									changeCmd.Parameters.Add(new SQLiteParameter("@Id", DbType.Guid) { Value = idParameter.Value });
									changeCmd.Parameters.AddWithValue("@Sequence", sequence++);
									changeCmd.Parameters.AddWithValue("@Type", (short)change.Type);
									changeCmd.Parameters.AddWithValue("@OldName", change.OldName.IsNullOrEmpty() ? (object)DBNull.Value : change.OldName);
									changeCmd.Parameters.AddWithValue("@OldParentId", change.OldParentId.IsNullOrEmpty() ? (object)DBNull.Value : change.OldParentId);
									changeCmd.ExecuteNonQuery();
								}
							}
							transaction.Commit();
						}
						catch (SQLiteException e)
						{
							success = false;
							transaction.Rollback();
							// Only these two wordings of the duplicate-Id error are absorbed. Any
							// other message, including other constraint failures, is rethrown.
							if (e.Message != "Abort due to constraint violation\r\ncolumn Id is not unique" &&
								e.Message != "constraint failed\ncolumn Id is not unique")
								throw;
						}
					}
				}
				catch (SQLiteException)
				{
					cmd.Connection.Close();
					cmd = null;
					throw;
				}
				finally
				{
					EnqueueCommand(cmd);
				}
				return success;
			});
			if (!inserted)
				UpdateFileInDatabase(fileData);
			else
				fileData.ClearDirtyFlags(null);
		}

		/// <summary>
		/// Looks up the id of a named child in the database, with or without deleted rows, and
		/// returns null when there is none. An empty parentid binds NULL, which no ParentId equals,
		/// so the result is then null.
		/// </summary>
		internal string LoadIdByParentIdAndName(string parentid, string name, bool includedeleted)
		{
			return RetryIfDatabaseLocked<string>(delegate(bool secondTry)
			{
				string commandText = includedeleted ? SELECT_ID_BY_PARENT_ID_AND_NAME_COMMAND : SELECT_ID_BY_PARENT_ID_AND_NAME_AND_NOT_DELETED_COMMAND;
				SQLiteCommand cmd = DequeueCommand(commandText);
				try
				{
					cmd.Parameters.Add(new SQLiteParameter("@parentid", DbType.Guid) { Value = (!parentid.IsNullOrEmpty() ? new Guid(parentid) : (object)DBNull.Value) });
					cmd.Parameters.AddWithValue("@name", name);

					using (SQLiteDataReader sdr = cmd.ExecuteReader(CommandBehavior.SequentialAccess))
					{
						if (sdr.HasRows)
						{
							while (sdr.Read())
							{
								return sdr.GetGuid(sdr.GetOrdinal("id")).ToString("N");
							}
						}
					}
					return null;
				}
				catch (SQLiteException)
				{
					cmd.Connection.Close();
					cmd = null;
					throw;
				}
				finally
				{
					EnqueueCommand(cmd);
				}
			});
		}

		/// <summary>
		/// Queues each dirty item whose feature is on: backup items need EnableBackup, and
		/// briefcase items need HasLDrive. Items that fail with MetadataException are skipped.
		/// _abortrebuild ends the loop, and finally resets it so the next scan is not aborted at
		/// once.
		/// </summary>
		protected override void ScanForDirtyFiles()
		{
			try
			{
				GardaliaFileData fileData;
				string[] ids = GetDirtyIds().ToArray();
				foreach (string id in ids)
				{
					fileData = null;
					try
					{
						fileData = LoadFileData(id);
					}
					catch (MetadataException)
					{ 
						//this is so if the scan is aborted when this does a load and file doesn't exist, it doesn't raise an exception
					}
					if (fileData != null)
						if ((fileData.Backup && _usersession.Config.EnableBackup)
							|| (!fileData.Backup && _usersession.Config.HasLDrive))
						{
							QueuePendingItem(fileData);
							_rebuildContext.Yield(10);
						}
					if (_abortrebuild)
					{
						break;
					}
				}
			}
			finally
			{
				_abortrebuild = false;
			}
		}

		/// <summary>
		/// Refuses a folder with live children. Otherwise it removes only the cache's path entry,
		/// and the database row stays.
		/// </summary>
		protected override void DeleteMetadata(GardaliaFileData fileData)
		{
			if (fileData.IsFolder && HasChildren(fileData))
			{
				throw new Exception("Folder not empty!");
			}
			_cache.DeletePath(fileData);
		}

		/// <summary>
		/// Removes an item's row and cache entry and, for a briefcase item, its data file. Hashing,
		/// encryption and transfers for the id are aborted before the metadata lock is taken. A
		/// folder must be empty unless it is already marked deleted.
		/// </summary>
		protected override void DeleteFileMetaData(GardaliaFileData fileData, bool deleteitem, bool notify)
		{
			if (fileData == null)
				return;
			if (!fileData.Deleted && fileData.IsFolder && HasChildren(fileData))
				throw new Exception("Folder is not empty!");

			_usersession.SynchronisationHandler.AbortHash(fileData.Id, null);
			AbortCrypto(fileData.Id, null);
			_usersession.SynchronisationHandler.AbortTransfer(fileData.Id, null, false);
			EnterLockedSection();
			try
			{
				GardaliaFileData temp = GetFileDataByPath(fileData.Path);
				// If the path now resolves to another item, neither the file delete nor the notice
				// happens, so the other item's data stays. If it resolves to nothing, the file is
				// deleted without a notice, and if it resolves to this id, both happen. Backup
				// items are never deleted from disk or announced here.
				if (temp == null || temp.Id == fileData.Id)
				{
					if (!fileData.Backup)
					{
						if (notify)
							notify = (temp != null && temp.Id == fileData.Id);
						if (deleteitem && File.Exists(fileData.FullDataPath))
						{
							File.Delete(fileData.FullDataPath);
						}
					}
					else
						notify = false;
				}
				else
					notify = false;
				DeleteFromDatabase(fileData.Id);
				_cache.RemoveItem(fileData);
				
				// Removing a backup root also drops it from the backup set and tells the session
				// that the backed-up folders changed. A failure removing the root is ignored, but
				// the notice is still sent.
				if (_backupSet.Contains(fileData.FullDataPath))
				{
					try
					{
						_backupSet.RemoveBackupRoot(fileData.FullDataPath);
					}
					catch { }
					_usersession.NotifyBackedUpFoldersChanged();
				}
			}
			finally
			{
				LeaveLockedSection();
			}
			_usersession.DownloadHandler.ClearTemporaryFiles(fileData.Id);
			// Online items appear on the drive with a .ld suffix, so the removal notice names that
			// file.
			if (notify)
				_usersession.FilesystemTools.NotifyFileRemoved(GetUserPath(fileData.Path) + (fileData.Online ? ".ld" : string.Empty),
					fileData.Type == FileType.Folder,
					!fileData.Backup);
		}

		public override FolderScanBase GetFolderScanner(ScanContext context,
				IUserSession userSession,
				bool recurseSubFolders)
		{
			return new SQLiteFolderScanner(context, userSession, recurseSubFolders);
		}

		/// <summary>
		/// Deletes the backup metadata of a file or of a whole folder tree. Any error is logged and
		/// swallowed.
		/// </summary>
		public override void DeleteBackupFileOrFolder(string path, ScanContext context)
		{
			GardaliaFileData fileData = GetFileDataByPath(path);
			if (fileData != null)
			{
				try
				{
					if (fileData.Type == FileType.File)
					{
						DeleteBackupitem(fileData);
					}
					else if (fileData.Type == FileType.Folder)
					{
						DeleteBackupFolder(fileData, context);
					}
				}
				catch (Exception ex)
				{
					_usersession.LogEvent(this, "Caught " + ex + " exception. Marking as deleted for later scan");
				}
			}
		}

		/// <summary>
		/// Returns the id of the folder at path, first creating backup folder rows for it and any
		/// missing ancestors. Example: with only C:\Data known, C:\Data\x\y recurses up to C:\Data,
		/// creates x, then y, and returns y's id. A deleted row at a path gets a new row beside it.
		/// Walking past the top reaches an empty path, which throws.
		/// </summary>
		public override string CreatePathToObject(string path)
		{
			if (string.IsNullOrEmpty(path))
			{
				throw new MetadataException("Couldn't create path to object");
			}

			GardaliaFileData fileData = GetFileDataByPath(path);
			if (fileData == null || fileData.Deleted)
			{
				// recursively make sure ancestors exist.
				string parentid = CreatePathToObject(Path.GetDirectoryName(path));
				GardaliaFileData newFileData = GardaliaFileData.CreateNewFileDataForPath(path);
				newFileData.Backup = true;
				newFileData.ParentId = parentid;
				newFileData.Type = FileType.Folder;
				newFileData = CreateNewFileMetadata(newFileData);
				LogChange(newFileData, ChangeType.Create);
				return newFileData.Id;
			}
			else
				return fileData.Id;
		}

		/// <summary>
		/// Loads the live children of the client-ident folder, where backup roots are stored. A
		/// failed listing is logged and yields an empty result.
		/// </summary>
		public override System.Collections.ICollection ReadBackupRoots()
		{
			List<string> idList = null;
			try
			{
				idList = GetFileIdsByParentId(_usersession.Config.ClientIdent, "*");
			}
			catch (Exception e)
			{
				_usersession.LogEvent(this, e.ToString());
				idList = new List<string>();
			}
			List<GardaliaFileData> backupRoots = new List<GardaliaFileData>();
			foreach (string id in idList)
			{
				GardaliaFileData fileData = LoadFileData(id);
				if (fileData != null && !fileData.Deleted)
				{
					backupRoots.Add(fileData);
				}
			}
			return backupRoots;
		}

		/// <summary>
		/// Reuses a live root already stored under this path. Otherwise it stores a new folder row
		/// named by the full path under the client ident, fills its paths and logs a create.
		/// </summary>
		protected override GardaliaFileData CreateNewBackupRootMetadata(string path, bool hidden)
		{
			string foundId = GetIdByParentIdAndName(_usersession.Config.ClientIdent, path, false);
			if (!foundId.IsNullOrEmpty())
			{
				GardaliaFileData fileData = LoadFileData(foundId);
				return fileData;
			}

			GardaliaFileData newFileData = GardaliaFileData.CreateNewFileDataForPath(path);
			newFileData.Backup = true;
			newFileData.FileName = path;
			newFileData.Type = FileType.Folder;
			newFileData.ParentId = _usersession.Config.ClientIdent;
			newFileData.Hidden = hidden;
			SaveFileDataReal(newFileData);
			PopulatePaths(newFileData);
			LogChange(newFileData, ChangeType.Create);
			return newFileData;
		}

		/// <summary>
		/// Creates the parent chain under the new root when needed and moves the item there.
		/// </summary>
		protected override GardaliaFileData MoveBackupMetaData(GardaliaFileData oldRoot,
			GardaliaFileData newRoot, string relativePath)
		{
			string newPath = Path.Combine(newRoot.Path, relativePath);
			string newParentId = CreatePathToObject(Path.GetDirectoryName(newPath));
			return MoveBackupMetaData(oldRoot, newParentId);
		}

		protected override GardaliaFileData MoveBackupMetaData(GardaliaFileData sourceData, string newParentId)
		{
			string oldParentId = sourceData.ParentId;
			sourceData.ParentId = newParentId;
			string oldFileName = sourceData.FileName;
			// Backup roots keep their full data path as their name, while other items keep only
			// the last segment.
			sourceData.FileName = IsBackupRoot(sourceData) ? sourceData.FullDataPath : Path.GetFileName(sourceData.FileName);
			SaveFileDataReal(sourceData);
			LogChange(sourceData, ChangeType.Move, oldFileName, oldParentId);
			return sourceData;
		}

		protected override void LoadExclusions(IBackupRoot backupRoot)
		{
			if (backupRoot.MetaData != null)
			{
				backupRoot.LoadExclusions(GetExclusionsFilename(backupRoot.MetaData.Id));
			}
		}

		protected override void SaveExclusions(IBackupRoot backupRoot)
		{
			if (backupRoot.MetaData != null)
			{
				backupRoot.SaveExclusions(GetExclusionsFilename(backupRoot.MetaData.Id));
			}
		}

		/// <summary>
		/// The exclusions file is &lt;id&gt;.ldmeta plus EXCLUSION_EXTENSION in the backup folder,
		/// and it is deleted only if present.
		/// </summary>
		protected override void RemoveExclusionsFile(IBackupRoot backupRoot)
		{
			string exclusionsfile = GetExclusionsFilename(backupRoot.MetaData.Id);
			if (File.Exists(exclusionsfile))
			{
				File.Delete(exclusionsfile);
			}
		}

		/// <summary>
		/// Walks the cache keys from last to first, skipping the fixed system ids, the client ident
		/// and the current root, so those stay cached. A dirty entry is written with allowInsert
		/// false before any eviction, so its change reaches the database before it leaves the
		/// cache. Entries that fail to load are skipped.
		/// </summary>
		protected override void FlushCache()
		{
			string[] keys = null;
			try
			{
				keys = _cache.Keys;
			}
			catch { }
			for (int i = keys.Length - 1; i >= 0; i--)
			{
				CacheProvider.CacheEntry entry;
				try
				{
					entry = _cache.GetEntryById(keys[i]);
				}
				catch
				{
					continue;
				}
				// Example for the timeout below: an entry last read 90 seconds ago is 1.5 minutes
				// old, above CACHE_TIMEOUT, and is removed.
				if (entry == null ||
					entry.FileData.Id == "11111111111111111111111111111111" ||
					entry.FileData.Id == FileSystemConstants.TEAM_FOLDER_ROOTID ||
					entry.FileData.Id == _usersession.Config.ClientIdent ||
					entry.FileData.Id == "22222222222222222222222222222222" ||
					entry.FileData.Id == RootId ||
					entry.FileData.Id == "00000000000000000000000000000000")
				{
					continue;
				}
				// if the item is dirty, save it immediately
				if (entry.FileData.Dirty)
					UpdateFileInDatabase(entry.FileData, false);
				// if the item has not been touched for n minutes, remove it
				if ((DateTime.Now - entry.LastAccessed).TotalMinutes > CACHE_TIMEOUT)
					_cache.RemoveItem(entry.FileData);
			}
		}

		/// <summary>
		/// Sums the sizes of local briefcase files still waiting for the requested change
		/// (Encrypted 0 when encrypting, 1 when decrypting) and subtracts the current item's
		/// position. Example: 300 MB waiting with the current file 50 MB in gives 250 MB. A missing
		/// or empty crypto queue gives 0 without a query.
		/// </summary>
		public override long GetCryptoRemaining(bool NeedEncrypting)
		{
			if (_cryptoqueue == null)
				return 0;
			else if (_cryptoqueue.Size == 0)
				return 0;
			long remaining = RetryIfDatabaseLocked<long>(delegate(bool b)
			{
				SQLiteCommand cmd = DequeueCommand(TOTALCRYPTO_COMMAND);
				cmd.Parameters.AddWithValue("@encrypted", NeedEncrypting ? 0 : 1);
				try
				{
					object value = cmd.ExecuteScalar();
					// SUM over no rows yields NULL, which is read here as 0.
					if (value == null || value == DBNull.Value)
						return 0;
					return Convert.ToInt64(value);
				}
				catch (SQLiteException) 
				{
					cmd.Connection.Close();
					cmd = null;
					throw;
				}
				finally
				{
					EnqueueCommand(cmd);
				}
			});
			try
			{
				if (_cryptoqueue.Current != null)
					remaining -= _cryptoqueue.Current.Position;
			}
			catch { }
			return remaining;
		}

		/// <summary>
		/// Same filter as GetCryptoRemaining, returning the ids instead of the size sum.
		/// </summary>
		public override List<string> GetFilesToCrypt(bool NeedEncrypting)
		{
			return RetryIfDatabaseLocked<List<string>>(delegate(bool b)
			{
				List<string> ids = new List<string>();
				using (SQLiteConnection conn = new SQLiteConnection(DatabaseConnectionString))
				using (SQLiteCommand cmd = conn.CreateCommand())
				{
					cmd.CommandText = NEEDCRYPTO_COMMAND;
					cmd.Parameters.AddWithValue("@encrypted", NeedEncrypting ? 0 : 1);
					conn.Open();
					using (SQLiteDataReader sdr = cmd.ExecuteReader(CommandBehavior.SequentialAccess))
					{
						while (sdr.Read())
						{
							ids.Add(((Guid)sdr.GetValue(0)).ToString("N"));
						}
					}
					return ids;
				}
			});
		}

		/// <summary>
		/// Runs two statements on one command. The first result set is the total size of live
		/// backup files, and the second is the part still uploading. COALESCE turns empty sums into
		/// 0, and a missing second result set leaves remainingSize at 0.
		/// </summary>
		public override void GetBackupSize(out long totalSize, out long remainingSize)
		{
			const string sql =
				@"SELECT COALESCE(SUM(size),0)FROM Files WHERE Backup=1 AND COALESCE(Deleted,0)=0 AND Type=1 AND Size > 0;"+
				@"SELECT COALESCE(SUM(size),0)FROM Files WHERE Backup=1 AND COALESCE(Deleted,0)=0 AND Type=1 AND Size > 0 AND Uploading=1";
			SQLiteCommand cmd = DequeueCommand(sql);
			try
			{
				totalSize = remainingSize = 0;
				using (SQLiteDataReader rdr = cmd.ExecuteReader(CommandBehavior.SingleRow))
				{
					while (rdr.Read())
					{
						totalSize = rdr.GetInt64(0);
						break;
					}
					if (!rdr.NextResult())
						return;
					while (rdr.Read())
					{
						remainingSize = rdr.GetInt64(0);
						break;
					}
				}
			}
			catch(SQLiteException)
			{
				cmd.Connection.Close();
				cmd = null;
				throw;	
			}
			finally
			{
				EnqueueCommand(cmd);
			}
		}

		/// <summary>
		/// Quotes a value as one word inside the double-quoted bash -c argument. It wraps the value
		/// in single quotes, writes each inner quote as '\'', then escapes backslash, double quote,
		/// dollar and backtick. Example: a'b becomes 'a'\''b' and then 'a'\\''b'.
		/// </summary>
		private static string QuoteForShell(string value)
		{
			string quoted = "'" + value.Replace("'", "'\\''") + "'";
			return quoted.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("$", "\\$").Replace("`", "\\`");
		}

		/// <summary>
		/// Moves the database to backupPath, replacing any older file there. It then rebuilds path
		/// by piping sqlite3's .dump of the moved file into a new sqlite3 database at path, so
		/// whatever rows can still be read are kept. It waits for bash to exit without checking its
		/// exit code; CheckAndRepairInternals checks the result instead.
		/// </summary>
		public static void IntegrityDumpAndRecreate(string path, string backupPath)
		{
			if (File.Exists(backupPath))
			{
				File.Delete(backupPath);
			}

			File.Move(path, backupPath);

			const string fullPathOfExecutable = "/usr/bin/sqlite3";
			const string bashFile = "/bin/bash";

			// Example: for /data/data.dat the arguments are -c "/usr/bin/sqlite3
			// '/data/data.dat.bak' .dump | /usr/bin/sqlite3 '/data/data.dat'".
			string arguments = string.Format("-c \"{0} {1} .dump | {0} {2}\"", fullPathOfExecutable, QuoteForShell(backupPath), QuoteForShell(path));
			Console.WriteLine("IntegrityDumpAndRecreate(...); // {0} {1}", bashFile, arguments);
			var startInfo = new System.Diagnostics.ProcessStartInfo
			{
				CreateNoWindow = true,
				FileName = bashFile,
				Arguments = arguments,
				UseShellExecute = false
			};

			System.Diagnostics.Process p = System.Diagnostics.Process.Start(startInfo);
			if (p == null)
			{
				throw new Exception(string.Format("Failed to start '{0} {1}'", bashFile, arguments));
			}
			p.WaitForExit();
		}

		/// <summary>
		/// Builds the database path from CacheFolder, CACHE_ROOT, CacheName and $LDMAP$, then
		/// rebuilds it, keeping the old file as data.dat.bak.
		/// </summary>
		public static void IntegrityDumpAndRecreate(IConfiguration config)
		{
			string databaseFilePath = Path.Combine(Path.Combine(Path.Combine(Path.Combine(config.CacheFolder, CACHE_ROOT), config.CacheName), "$LDMAP$"), "data.dat");
			string backupDatabaseFilePath = databaseFilePath + ".bak";
			IntegrityDumpAndRecreate(databaseFilePath, backupDatabaseFilePath);
		}

		/// <summary>
		/// Asks SQLite to check integrity and report at most one problem, and treats any first
		/// answer other than "ok" as corruption. A SQLiteException counts as corruption only when
		/// its result code is Corrupt, so a locked or unreadable file reads as not corrupt.
		/// </summary>
		public static bool IsDatabaseWithConnectionStringCorrupted(string connectionString)
		{
			bool corrupted = false;
			try
			{
				using (SQLiteConnection conn = new SQLiteConnection(connectionString))
				{
					conn.Open();
					try
					{
						using (SQLiteCommand cmd = conn.CreateCommand())
						{
							cmd.CommandText = "pragma integrity_check(1)";
							using (SQLiteDataReader sdr = cmd.ExecuteReader(CommandBehavior.SequentialAccess))
							{
								if (sdr.HasRows)
								{
									while (sdr.Read())
									{
										corrupted = string.Compare(sdr.GetString(0), "ok", StringComparison.Ordinal) != 0;
										break;
									}
								}
							}
						}
					}
					finally
					{
						conn.Close();
					}
				}
			}
			catch (SQLiteException ex)
			{
				corrupted = ex.ResultCode == SQLiteErrorCode.Corrupt;
			}
			return corrupted;
		}

		public static bool IsDatabaseWithPathCorrupted(string path)
		{
			return IsDatabaseWithConnectionStringCorrupted(string.Format("Data Source={0}", path));
		}

		public static bool IsDatabaseWithConfigurationCorrupted(IConfiguration config)
		{
			return IsDatabaseWithPathCorrupted(Path.Combine(Path.Combine(Path.Combine(Path.Combine(config.CacheFolder, CACHE_ROOT), config.CacheName), "$LDMAP$"), "data.dat"));
		}

		public static bool DoesDBExist(IConfiguration config)
		{
			string databaseFilePath = Path.Combine(Path.Combine(Path.Combine(Path.Combine(config.CacheFolder, CACHE_ROOT), config.CacheName), "$LDMAP$"), "data.dat");
			return File.Exists(databaseFilePath);
		}

		/// <summary>
		/// True only when the database exists and its Version row holds a number below DBVERSION. A
		/// missing file, an empty Version table or any error gives false. Example: a stored 5
		/// against DBVERSION 6 returns true.
		/// </summary>
		public static bool IsDbUpdateRequired(IConfiguration config)
		{
			Logging.LogVerbose("SQLiteMetaHandler.IsDbUpdateRequired");
			string databaseFilePath = Path.Combine(Path.Combine(Path.Combine(Path.Combine(config.CacheFolder, CACHE_ROOT), config.CacheName), "$LDMAP$"), "data.dat");
			Logging.LogVerbose("SQLiteMetaHandler.IsDbUpdateRequired, Checking path " + databaseFilePath);
			if (!File.Exists(databaseFilePath))
			{
				Logging.LogVerbose("SQLiteMetaHandler.IsDbUpdateRequired, Returning false as file not found");
				return false;
			}
			try
			{
				string connectionString = string.Format("Data Source={0}", databaseFilePath);
				using (SQLiteConnection conn = new SQLiteConnection(connectionString))
				using (SQLiteCommand cmd = conn.CreateCommand())
				{
					cmd.CommandText = "SELECT VersionNumber FROM Version";
					conn.Open();
					object value = cmd.ExecuteScalar();
					if (value == null)
					{
						Logging.LogVerbose("SQLiteMetaHandler.IsDbUpdateRequired, Returning false as val was null");
						return false;
					}
					short version = Convert.ToInt16(value);
					Logging.LogVerbose("SQLiteMetaHandler.IsDbUpdateRequired, current version is " + version + ", required version is " + DBVERSION);
					return version < DBVERSION;
				}
			}
			catch
			{
				return false;
			}
		}

		/// <summary>
		/// Vacuums and then checks integrity. A sound file passes only when the Version, Files and
		/// ChangeLogs tables all exist; otherwise it is moved to data.dat.old and false tells the
		/// caller to rebuild. A corrupt file is dumped into a new one, and if that result is still
		/// corrupt or empty, the original is put back. The return value says whether the final file
		/// passed the check.
		/// </summary>
		public override bool CheckAndRepairInternals()
		{
			_usersession.LogEvent(this, "Checking db integrity");
			Vacuum();
			bool f = !IsDatabaseWithConnectionStringCorrupted(DatabaseConnectionString.Replace(";Pooling=True", string.Empty));
			if (f)
			{
				_usersession.LogEvent(this, "Integrity ok, checking table status");
				bool filesTableExists = false, versionTableExists = false, changeLogTableExist = false;
				try
				{
					using (SQLiteConnection conn = new SQLiteConnection(DatabaseConnectionString.Replace(";Pooling=True", string.Empty)))
					{
						conn.Open();
						try
						{
							using (SQLiteCommand cmd = conn.CreateCommand())
							{
								// SQLITE_MASTER rows begin with the object type and name, read
								// here as columns 0 and 1.
								cmd.CommandText = "SELECT * FROM SQLITE_MASTER";
								using (DataTable table = new DataTable())
								{
									using (SQLiteDataReader sdr = cmd.ExecuteReader(CommandBehavior.SequentialAccess))
									{
										if (sdr.HasRows)
											while (sdr.Read())
											{
												if (string.Compare(sdr.GetString(0), "table", StringComparison.Ordinal) == 0 &&
													string.Compare(sdr.GetString(1), "Version", StringComparison.Ordinal) == 0)
													versionTableExists = true;
												else if (string.Compare(sdr.GetString(0), "table", StringComparison.Ordinal) == 0 &&
													string.Compare(sdr.GetString(1), "Files", StringComparison.Ordinal) == 0)
													filesTableExists = true;
												else if (string.Compare(sdr.GetString(0), "table", StringComparison.Ordinal) == 0 &&
													string.Compare(sdr.GetString(1), "ChangeLogs", StringComparison.Ordinal) == 0)
													changeLogTableExist = true;
											}
									}
								}
							}
						}
						finally
						{
							conn.Close();
						}
					}
				}
				catch (Exception e)
				{
					_usersession.LogEvent(this, string.Format("CheckAndRepairInternals(); // SELECT * FROM SQLITE_MASTER failed\r\n{0}\r\nStack Trace:\r\n{1}", e, Environment.StackTrace));
					throw;
				}

				if (filesTableExists && versionTableExists != false && changeLogTableExist != false)
				{
					_usersession.LogEvent(this, "All tables exist, returning true");
					return true;
				}
				_usersession.LogEvent(this, "Database structure is bad, moving to .old for rebuild");
				string oldDatabaseFilePath = _databaseFilePath + ".old";
				if (File.Exists(oldDatabaseFilePath))
					File.Delete(oldDatabaseFilePath);
				File.Move(_databaseFilePath, oldDatabaseFilePath);
				return false;
			}
			_usersession.LogEvent(this, "Integrity failed, dumping readable data to new file");
			// Pooled connections and commands are released first, so no open handle holds the
			// database while it is moved.
			SQLiteConnection.ClearAllPools();
			ClearCommands();
			string backupDatabaseFilePath = _databaseFilePath + ".bak";
			try
			{
				IntegrityDumpAndRecreate(_databaseFilePath, backupDatabaseFilePath);
			}
			catch (Exception e)
			{
				_usersession.LogEvent(this, string.Format("Integrity dump & create failed\r\n{0}\r\nStack Trace:\r\n{1}", e, Environment.StackTrace));
				throw;
			}

			f = !IsDatabaseWithConnectionStringCorrupted(DatabaseConnectionString.Replace(";Pooling=True", string.Empty));
			// A zero-length file also counts as a failed dump. The new file is then deleted and
			// the .bak file moved back into place.
			if (!f || (new FileInfo(_databaseFilePath).Length == 0))
			{
				_usersession.LogEvent(this, "Database dump failed");
				if (File.Exists(_databaseFilePath) &&
					File.Exists(backupDatabaseFilePath))
				{
					File.Delete(_databaseFilePath);
				}
				File.Move(backupDatabaseFilePath, _databaseFilePath);
			}
			else
			{
				_usersession.LogEvent(this, "Dump successful, continuing with integrity check");
			}
			return f;
		}

		/// <summary>
		/// Folders may have 1024-character paths and 255-character names. Files get 1021 and 252,
		/// three fewer, the length of the .ld suffix this class appends to online files. Example: a
		/// 253-character file name fails.
		/// </summary>
		public override bool CheckPathLength(string relativePath, bool isFolder)
		{
			string name = Path.GetFileName(relativePath);
			if (isFolder)
				return (relativePath.Length <= 1024) &&
					(name.Length <= 255);
			return (relativePath.Length <= 1021) &&
				(name.Length <= 252);
		}

		/// <summary>
		/// Creates the stream and the metadata for a new item under the metadata lock. A local file
		/// gets a file at its CRC bucket path, wrapped in XtsStream with the configured key when
		/// new files are encrypted, and Encryption is set to 1 or 0 to match. Online files get a
		/// memory stream, and folders get no stream. If the metadata cannot be saved, the stream is
		/// closed and the data file deleted before the rethrow.
		/// </summary>
		public override Stream CreateItemOnDrive(GardaliaFileData fileData, bool isTemporary, bool addCreateObject)
		{
			string dataPath = GetBriefcaseDataPath(fileData.Id, fileData.IsFile);
			Stream stream = null;
			EnterLockedSection();
			try
			{
				if (!fileData.Online && fileData.Type == FileType.File)
				{
					Stream inner = new FileStream(dataPath, FileMode.Create, FileAccess.ReadWrite, FileShare.ReadWrite);
					if (_usersession.Config.EncryptNewFiles)
					{
						stream = new XtsStream(inner, _usersession.Config.EncKey);
						fileData.Encryption = 1;
					}
					else
					{
						stream = inner;
						fileData.Encryption = 0;
					}
				}
				else if (fileData.Online && fileData.Type == FileType.File)
				{
					stream = new MemoryStream();
				}
				fileData.LogChange(new Change(ChangeType.New));
				if (isTemporary)
					fileData.Temporary = true;
				try
				{
					CreateNewFileMetadata(fileData);
				}
				catch (Exception ex)
				{
					_usersession.LogEvent3("Error creating filedata, deleting: " + dataPath + "\n\r\n" + ex); 
					if (File.Exists(dataPath))
					{
						_usersession.LogEvent3("Deleting file");
						if (stream != null)
							stream.Close();
						File.Delete(dataPath);
					}
					throw;
				}
			}
			finally
			{
				LeaveLockedSection();
			}
			// Marking the id in use and queuing the create happen only after the metadata is saved
			// and the lock is released.
			_usersession.Coordinator.MarkInUseId(fileData.Id);
			if (addCreateObject)
				_usersession.SynchronisationHandler.AddEntryToStack(fileData, ChangeType.Create);
			return stream;
		}

		public override void CreateDataItem(string id, string path, FileType type)
		{
		}

		/// <summary>
		/// Applies each attribute that was given. Only hidden, read-only, temporary or last-write
		/// differences count as a change. Creation and last-access times are set on the object but
		/// are saved and logged only when one of those changed.
		/// </summary>
		public override void SetFileAttributes(GardaliaFileData fileData,
			bool? Hidden,
			bool? ReadOnly,
			bool? Temporary,
			DateTime? CreationTime,
			DateTime? LastAccess,
			DateTime? LastWrite)
		{
			bool changed = false;
			if (Hidden.HasValue)
			{
				changed |= fileData.Hidden != Hidden.Value;
				fileData.Hidden = Hidden.Value;
			}
			if (ReadOnly.HasValue)
			{
				changed |= fileData.ReadOnly != ReadOnly.Value;
				fileData.ReadOnly = ReadOnly.Value;
			}
			if (Temporary.HasValue)
			{
				changed |= fileData.Temporary != Temporary.Value;
				fileData.Temporary = Temporary.Value;
			}
			if (CreationTime.HasValue)
				fileData.CreationDate = CreationTime.Value;
			if (LastAccess.HasValue)
				fileData.LastAccessDate = LastAccess.Value;
			if (LastWrite.HasValue)
			{
				changed |= LastWrite.Value != fileData.ModifiedDate;
				fileData.ModifiedDate = LastWrite.Value;
			}
			if (!changed)
				return;
			SaveFileData(fileData);
			LogChange(fileData, ChangeType.Property);
		}

		/// <summary>
		/// Chooses the ids to enumerate. The team-folder root lists the team folders. With the
		/// briefcase off but team folders shown, the briefcase root lists only the team-folder
		/// root. Paths inside the team folders, or any path when the briefcase is on, list their
		/// children with a desktop.ini icon key. Anything else, and any unknown path, lists
		/// nothing.
		/// </summary>
		public override IEnumerationContext GetEnumerationContext(string relativePath, string mask)
		{
			string id = GetFileIdFromPath(relativePath);
			if (id.IsNullOrEmpty())
				return new EnumerationContext(this, new List<string>());
			try
			{
				if (id == FileSystemConstants.TEAM_FOLDER_ROOTID)
				{
					return new EnumerationContext(this, GetTeamFolderIds(mask));
				}
				if (!_usersession.Config.EnableBriefcase && _usersession.Config.ShowTeamFolders && id == RootId)
				{
					return new EnumerationContext(this, new List<string>() { FileSystemConstants.TEAM_FOLDER_ROOTID });
				}
				else if (relativePath.StartsWith(FileSystemConstants.ROOTCHAR + _teamfolders, StringComparison.Ordinal) && _usersession.Config.ShowTeamFolders ||
					_usersession.Config.EnableBriefcase)
				{
					EnumerationContext ec = new EnumerationContext(this, GetFileIdsByParentId(id, mask));
					ec.IconPath = GetIconPathForDesktopIni(relativePath + FileSystemConstants.ROOTCHAR + "desktop.ini");
					return ec;
				}
				return new EnumerationContext(this, new List<string>());
			}
			finally
			{
			}
		}

		/// <summary>
		/// Name-listing counterpart of GetEnumerationContext for the briefcase. With the briefcase
		/// off, only the team-folder name is listed at the root and nothing anywhere else.
		/// </summary>
		public override List<string> GetFileNamesByRelativePath(string relativePath, string mask)
		{
			string id = GetFileIdFromPath(relativePath);
			if (id.IsNullOrEmpty())
			{
				return new List<string>();
			}
			if (!_usersession.Config.EnableBriefcase && _usersession.Config.ShowTeamFolders && id == RootId)
			{
				List<string> ids = new List<string>() { _teamfolders };
				return ids;
			}
			if (_usersession.Config.EnableBriefcase)
				return GetFileNamesByParentId(id, mask);

			return new List<string>();
		}

		/// <summary>
		/// An unset (MinValue) time is reported as the current time.
		/// </summary>
		public override void GetFileTimes(GardaliaFileData fileData, out DateTime CreationTime, out DateTime LastAccessTime, out DateTime LastWriteTime)
		{
			CreationTime = fileData.CreationDate != DateTime.MinValue ? fileData.CreationDate : DateTime.Now;
			LastAccessTime = fileData.LastAccessDate != DateTime.MinValue ? fileData.LastAccessDate : DateTime.Now;
			LastWriteTime = fileData.ModifiedDate != DateTime.MinValue ? fileData.ModifiedDate : DateTime.Now;
		}

		public override void DeleteFilesystemItem(GardaliaFileData fileData)
		{
			LogChange(fileData, ChangeType.Delete);
		}

		/// <summary>
		/// Moves or renames an item to NewFileName under the metadata lock, after stopping its
		/// uploads, hashing and encryption. A live item already at the target is logged as deleted
		/// first. The parent must exist and may not be the item itself. Move and rename are logged
		/// separately, each only when that part changed.
		/// </summary>
		public override void MoveFilesystemItem(GardaliaFileData fileData, string NewFileName)
		{
			// noMove is true for a local item, or for one that already should be downloaded, and
			// then nothing happens after the move. Otherwise, if the moved item now should be
			// downloaded, it is reloaded, flagged Downloading, saved and queued.
			bool noMove =
				!fileData.Online ||
					_usersession.SynchronisationHandler.ShouldDownloadFile(fileData,
																				-1);
			string oldParentId = fileData.ParentId;
			string oldFileName = fileData.FileName;
			_usersession.SynchronisationHandler.AbortUploadByPath(fileData.Path, true);
			IPathLock token = _usersession.Coordinator.LockPathForReading(fileData.Path);
			try
			{
				GardaliaFileData lastItemAtLocation = GetFileDataByPath(NewFileName);
				if (lastItemAtLocation != null && !lastItemAtLocation.Deleted && lastItemAtLocation.Id != fileData.Id)
				{
					DeleteFilesystemItem(lastItemAtLocation);
				}

				_usersession.SynchronisationHandler.AbortHash(fileData.Id, fileData.Path);
				AbortCrypto(fileData.Id, fileData.Path);
				_usersession.SynchronisationHandler.AbortUpload(fileData.Id, true);

				_usersession.MetadataHandler.EnterLockedSection();
				try
				{
					GardaliaFileData parentData = LoadFileData(GetParentId(NewFileName));
					if (parentData == null || parentData.Deleted)
						throw new Exception(string.Format("Parent \"{0}\" not found", NewFileName));
					if (parentData.Id == fileData.Id)
						throw new Exception("Cannot move a folder into itself!");

					UpdateMapEntry(fileData.Id, parentData.Id, Path.GetFileName(NewFileName), NewFileName);
					_cache.UpdateFilePath(fileData);
					if (fileData.ParentId != oldParentId)
						_usersession.MetadataHandler.LogChange(fileData, ChangeType.Move, oldFileName, oldParentId);
					if (fileData.FileName != oldFileName)
						_usersession.MetadataHandler.LogChange(fileData, ChangeType.Rename, oldFileName, oldParentId);
				}
				finally
				{
					_usersession.MetadataHandler.LeaveLockedSection();
				}
			}
			finally
			{
				token.End();
			}
			bool callReset = noMove ? true :
				_usersession.SynchronisationHandler.ShouldDownloadFile(fileData, -1);
			if (fileData.Online & !noMove)
			{
				if (callReset)
				{
					fileData = LoadFileData(fileData.Id);
					fileData.Downloading = true;
					_usersession.MetadataHandler.SaveFileData(fileData);
					_usersession.SynchronisationHandler.QueueForDownload(fileData);
				}
			}
		}

		public override IIntegrityCheckHandler GetIntegrityHandler(bool isBackup)
		{
			IIntegrityCheckHandler handler;
			if (isBackup)
				handler = new SQLiteBackupIntegrityHandler(_usersession, this, _backupPath, _usersession.Config.ClientIdent);
			else
				handler = new SQLiteBriefcaseIntegrityHandler(_usersession, this);
			return handler;
		}

		/// <summary>
		/// Rooted paths included in the backup set are already real disk paths. Anything else is
		/// drive-relative and gets the drive letter prefixed.
		/// </summary>
		public override string GetUserPath(string path)
		{
			if (path.IsPathRooted() && _backupSet.IsIncludedForBackup(path, false, false))
				return path;
			return _usersession.Config.DriveLetter + path;
		}

		/// <summary>
		/// Backup roots (parent is the client ident) use their name as data path and get meta and
		/// map paths under the backup folder. Other live backup items append their name to the
		/// parent's data path, or get null when the parent does not load. Live briefcase items use
		/// the CRC bucket path, and deleted items get an empty data path.
		/// </summary>
		public override void PopulatePaths(GardaliaFileData fileData)
		{
			if (fileData.ParentId == _usersession.Config.ClientIdent)
			{
				fileData.FullMetaPath = Path.Combine(Path.Combine(_backupPath, fileData.Id), ".ldmeta");
				fileData.FullDataPath = fileData.FileName;
				fileData.FullMapPath = GetPathToMapFileFromId(fileData.Id);
			}
			else if (!fileData.Deleted)
			{
				if (fileData.Backup)
				{
					GardaliaFileData parent = LoadFileData(fileData.ParentId);
					fileData.FullDataPath = parent == null ? null : Path.Combine(parent.FullDataPath, fileData.FileName);
				}
				else
					fileData.FullDataPath = GetBriefcaseDataPath(fileData.Id, fileData.IsFile);
			}
			else
				fileData.FullDataPath = string.Empty;
		}

		public override List<string> GetIDList()
		{
			return GetAllFileIds();
		}

		public override void SaveFileDataReal(GardaliaFileData fileData)
		{
			SaveFileDataReal(fileData, true);
		}

		public override string GetParentId(string path)
		{
			string parentName = StringExtensions.GetDirectoryName(path);
			if (string.IsNullOrEmpty(parentName))
				parentName = FileSystemConstants.ROOTCHAR;
			return GetFileIdFromPath(parentName);
		}

		public override string GetParentIdFromFullPath(string path)
		{
			string parentName = StringExtensions.GetDirectoryName(path);
			if (string.IsNullOrEmpty(parentName))
				parentName = FileSystemConstants.ROOTCHAR;
			return GetFileIdFromPath(parentName);
		}

		/// <summary>
		/// Resolves a path to an id. The backup-folder, BasePath or drive-letter prefix is removed
		/// first. The bare root maps to the client ident for backup paths and to RootId otherwise.
		/// </summary>
		public override string GetFileIdFromPath(string path)
		{
			bool backup = IsPathBackup(path);

			if (PathUtils.IsWithinPath(path, _backupPath))
				path = path.Remove(0, _backupPath.Length);
			else if (PathUtils.IsWithinPath(path, BasePath))
				path = path.Remove(0, BasePath.Length);
			else if (PathUtils.IsWithinPath(path, _usersession.FileSystem.DriveLetter))
			{
				path = path.Remove(0, _usersession.FileSystem.DriveLetter.Length);
			}

			if (path == FileSystemConstants.ROOTCHAR || path == string.Empty)
			{
				return backup ? _usersession.Config.ClientIdent : RootId;
			}

			if (!path.IsPathRooted())
			{
				if (backup)
				{
					// A relative backup path cannot be matched to a backup root, so it is refused.
					throw new InvalidOperationException("Cannot resolve a relative backup path: " + path);
				}
			}

			if (backup)
			{
				IBackupRoot backupRoot = _backupSet.FindBackupRootForPath(path);
				if (backupRoot.Path == path)
					return backupRoot.MetaData.Id;

				// Example: root C:\Data and path C:\Data\x\y give the remainder \x\y. It is tried
				// in the cache, then split into x and y and resolved one level at a time, and a
				// missing level returns null.
				string id = _cache.GetIdForPath(backupRoot.MetaData.Id, path.Remove(0, backupRoot.Path.Length));
				if (!id.IsNullOrEmpty())
					return id;
					
				string[] paths = path.Remove(0, backupRoot.Path.Length).Split(
					new char[] { Path.DirectorySeparatorChar },
					StringSplitOptions.RemoveEmptyEntries);
				id = backupRoot.MetaData.Id;
				for (int i = 0; i < paths.Length; i++)
				{
					id = GetIdByParentIdAndName(id, paths[i], false);
					if (id.IsNullOrEmpty())
					{
						return null;
					}
				}
				return id;
			}

			// A cached id whose item is gone or deleted is removed from the cache, and the path is
			// then resolved from the database.
			string id2 = _cache.GetIdForPath(RootId, path);
			if (!id2.IsNullOrEmpty())
			{
				GardaliaFileData fileData = LoadFileData(id2);
				if (fileData == null || fileData.Deleted)
				{
					_cache.DeletePath(path, false);
				}
				else
					return id2;
			}

			// Unlike the backup walk, a missing level ends the loop and returns the empty result
			// of the failed lookup.
			string[] paths2 = path.Split(
					new char[] { Path.DirectorySeparatorChar },
					StringSplitOptions.RemoveEmptyEntries);
			id2 = RootId;
			for (int i = 0; i < paths2.Length; i++)
			{
				id2 = GetIdByParentIdAndName(id2, paths2[i], false);
				if (id2.IsNullOrEmpty())
				{
					break;
				}
			}
			return id2;
		}

		/// <summary>
		/// Items flagged VersionUpdate are written to the database at once. Everything else only
		/// updates the cache and reaches the database when FlushCache finds it dirty.
		/// </summary>
		public override void SaveFileData(GardaliaFileData fileData)
		{
			if (fileData.VersionUpdate)
			{
				SaveFileDataReal(fileData, false);
			}
			else
				_cache.UpdateOrAddItem(fileData);
		}

		/// <summary>
		/// Writes the item under the metadata lock. A live item needs a live parent. New items are
		/// inserted and existing ones updated, and with updateCache the item then goes through
		/// SaveFileData into the cache.
		/// </summary>
		private void SaveFileDataReal(GardaliaFileData fileData, bool updateCache)
		{
			EnterLockedSection();
			try
			{
				if (!fileData.Deleted)
				{
					// we have to make sure parent exists + is a folder
					GardaliaFileData parent = LoadFileData(fileData.ParentId);
					if (parent == null || parent.Deleted)
						throw new Exception("Parent not found. FileId: " + fileData.Id + ". ParentId: " + fileData.ParentId);
				}
				if (!fileData.IsNew)
					UpdateFileInDatabase(fileData);
				else
					InsertFileIntoDatabase(fileData);
			}
			finally
			{
				LeaveLockedSection();
			}
			if (updateCache)
				SaveFileData(fileData);
		}

		public override GardaliaFileData GetFileDataByPath(string path)
		{
			string id = GetFileIdFromPath(path);
			if (!id.IsNullOrEmpty())
				return LoadFileData(id);
			return null;
		}

		public override GardaliaFileData[] GetFilesByDataid(long dataid)
		{
			List<string> ids = GetFileIdsByDataid(dataid);
			List<GardaliaFileData> lfds = new List<GardaliaFileData>();

			foreach (string id in ids)
			{
				lfds.Add(LoadFileData(id));
			}
			return lfds.ToArray();
		}

		/// <summary>
		/// Returns null for an empty id and for an id that UpdateFileId has replaced. A cached item
		/// gets its parent id mapped through _updateids and its Path rebuilt from its parent's
		/// path, recursing upward. Backup roots use their name as path, a self-parented item ends
		/// the recursion, and an item whose parent is missing hangs off ROOTCHAR. A cache miss
		/// loads the row and caches it.
		/// </summary>
		public override GardaliaFileData LoadFileData(string id)
		{
			if (id.IsNullOrEmpty())
				return null;
			lock (_updateids)
			{
				if (_updateids.ContainsKey(id))
				{
					return null;
				}
			}
			GardaliaFileData fileData = _cache.GetById(id);
			if (fileData != null)
			{
				lock (_updateids)
				{
					if (_updateids.ContainsKey(fileData.ParentId))
						fileData.ParentId = _updateids[fileData.ParentId];
				}
				if (fileData.ParentId == _usersession.Config.ClientIdent)
				{
					fileData.Path = fileData.FileName;
					return fileData;
				}
				if (fileData.Id == fileData.ParentId)
					return fileData;
				GardaliaFileData parentData = LoadFileData(fileData.ParentId);
				if (parentData == null)
				{
					fileData.Path = FileSystemConstants.ROOTCHAR + fileData.FileName;
				}
				else
				{
					fileData.Path = Path.Combine(parentData.Path, fileData.FileName);
				}
				return fileData;
			}
			// LoadFromDisk builds Path itself, so only the parent-id mapping is applied here
			// before the item is cached.
			fileData = LoadFromDisk(id);
			if (fileData != null)
			{
				lock (_updateids)
				{
					if (_updateids.ContainsKey(fileData.ParentId))
						fileData.ParentId = _updateids[fileData.ParentId];
				}
				_cache.AddItem(fileData);
			}
			return fileData;
		}

		public override GardaliaFileData LoadFromDisk(string id)
		{
			return LoadFromDisk(id, null);
		}

		/// <summary>
		/// Builds an item from its Files row and its change log, or returns null when the row is
		/// missing. Unless parentpath is given, a live item's path comes from loading its parent,
		/// and a missing parent throws. A deleted item gets a path relative to an empty parent.
		/// </summary>
		public GardaliaFileData LoadFromDisk(string id, string parentpath)
		{
			Dictionary<string, object> reader = LoadFromFilesTable(id);

			if (reader == null)
				return null;

			string filename = reader["FileName"].ToString();
			bool deleted = Convert.ToBoolean(reader["Deleted"]);
			if (parentpath == null && !deleted)
			{
				string parentid = ((Guid)reader["ParentId"]).ToString("N");
				GardaliaFileData parentfiledata = LoadFileData(parentid);
				if (parentfiledata == null)
					throw new Exception("Cannot find parent with id " + parentid);
				parentpath = parentfiledata.Path;
			}
			else if (parentpath == null)
				parentpath = string.Empty;
			GardaliaFileData fileData = new GardaliaFileData(reader, Path.Combine(parentpath, filename));

			List<Dictionary<string, object>> changelogReader = LoadFromChangeLogTable(id);
			fileData.SetChangeLog(changelogReader);
			PopulatePaths(fileData);
			return fileData;
		}

		public override GardaliaFileData[] GetChildItems(GardaliaFileData fileData)
		{
			List<string> ids = GetFileIdsByParentId(fileData.Id, "*");
			List<GardaliaFileData> fileDataList = new List<GardaliaFileData>();

			foreach (string id in ids)
			{
				GardaliaFileData tmpFileData = LoadFileData(id);
				if (tmpFileData != null)
					fileDataList.Add(tmpFileData);
			}
			return fileDataList.ToArray();
		}

		/// <summary>
		/// Swaps parent and name of two items and saves both through SaveFileData, so unless
		/// flagged VersionUpdate they reach the database through FlushCache.
		/// </summary>
		public override void SwitchFileLocations(string fileid1, string fileid2)
		{
			GardaliaFileData fileData1 = LoadFileData(fileid1);
			GardaliaFileData fileData2 = LoadFileData(fileid2);
			if (fileData1 == null || fileData2 == null)
				throw new MetadataException("Could not find file metadata");

			string parentid1 = fileData1.ParentId;
			string filename1 = fileData1.FileName;
			string parentid2 = fileData2.ParentId;
			string filename2 = fileData2.FileName;
			fileData1.ParentId = parentid2;
			fileData1.FileName = filename2;
			fileData2.ParentId = parentid1;
			fileData2.FileName = filename1;
            
			SaveFileData(fileData1);
			SaveFileData(fileData2);
		}

		public override void MovePhysicalItem(string oldPath, string newPath)
		{
		}

		/// <summary>
		/// Adds a server-side item as new metadata under the lock. Its parent must be live, its
		/// backup state follows the parent, and a file starts online. On failure a file's data path
		/// is deleted. The shell is notified afterwards, with the .ld suffix for files.
		/// </summary>
		public override void CreateNewFilesystemObject(Gardalia.Objects.File file, bool downloading)
		{
			EnterLockedSection();
			GardaliaFileData fd;
			try
			{
				GardaliaFileData parentFileData = LoadFileData(file.ParentId);
				if (parentFileData == null || parentFileData.Deleted)
					throw new Exception(string.Format("Parent {0} not found", file.ParentId));

				string dataPath = GetBriefcaseDataPath(file.Id, file.Type == FileType.File);
				try
				{
					string path = Path.Combine(parentFileData.Path, file.Name);
					GardaliaFileData fileData = new GardaliaFileData(path, file.Name, file.Id);
					fileData.Hidden = file.Hidden;
					fileData.ReadOnly = file.ReadOnly;
					fileData.ShareId = file.ShareId;
					fileData.ShareType = file.ShareType;
					fileData.Online = file.Type == FileType.File; // we can always assume that the file is the latest version. Let SyncArbiter figure it out when it downloads it.
					fileData.Type = file.Type;
					fileData.FullMetaPath = string.Empty;
					fileData.FullDataPath = dataPath;
					fileData.ModifiedDate = file.UpdateTime;
					fileData.Backup = parentFileData.Backup;
					fileData.RowVersion = (byte[])file.RowVersion.Clone();
					fileData.ParentId = file.ParentId;
					fileData.Downloading = downloading;
					fileData.CreationDate = file.CreationTime;
					fileData.LastAccessDate = DateTime.Now;
					fd = fileData;
					CreateNewFileMetadata(fd);
				}
				catch
				{
					if (file.Type == FileType.File)
						File.Delete(GetBriefcaseDataPath(file.Id, false));
					throw;
				}
			}
			finally
			{
				LeaveLockedSection();
			}

			_usersession.FilesystemTools.NotifyFileAdded(
				_usersession.Config.DriveLetter + fd.Path + (fd.Type != FileType.Folder ? ".ld" : string.Empty),
				fd.Type == FileType.Folder,
				!fd.Backup);
		}

		public override bool FileExistsUnderParentId(string parentid, string name)
		{
			return !LoadIdByParentIdAndName(parentid, name, false).IsNullOrEmpty();
		}

		/// <summary>
		/// A cached id whose item no longer loads is evicted. A deleted cached item falls through
		/// to the database lookup, which ignores deleted rows.
		/// </summary>
		public override GardaliaFileData GetMetadataByParentIdAndName(string parentid, string name)
		{
			// check cache first
			string id = _cache.GetIdForParentidAndName(parentid, name, false);
			if (!id.IsNullOrEmpty())
			{
				GardaliaFileData fileData = LoadFileData(id);
				if (fileData != null && !fileData.Deleted)
					return fileData;
				if (fileData == null)
				{
					_usersession.LogEvent(this, string.Format("Removing ID {0} from cache as fileData is null", id));
					_cache.RemoveFromCache(id);
				}
			}
			// then get from the database instead
			id = LoadIdByParentIdAndName(parentid, name, false);
			if (id.IsNullOrEmpty())
				return null;
			return LoadFileData(id);
		}

		public override bool HaveChildrenChanged(GardaliaFileData fileData)
		{
			List<string> changedChildren = GetChangedChildren(fileData.Id);
			return changedChildren.Count > 0;
		}

		public override bool HasChildren(GardaliaFileData fileData)
		{
			return HasChildren(fileData.Id);
		}

		public override bool HasMetaData(string path)
		{
			GardaliaFileData fileData = GetFileDataByPath(path);
			return fileData != null && !fileData.Deleted;
		}

		public override bool IsDirectoryEmpty(string path)
		{
			GardaliaFileData fileData = GetFileDataByPath(path);
			if (fileData == null || fileData.Deleted)
				throw new Exception("Cannot  find fileData for path " + path);
			List<string> children = GetFileIdsByParentId(fileData.Id, "*");
			return children.Count == 0;
		}

		public override void ClearFile(GardaliaFileData fileData)
		{
			if (File.Exists(fileData.FullDataPath))
				File.Delete(fileData.FullDataPath);
		}

		public override bool PhysicalItemExists(GardaliaFileData fileData)
		{
			// we have to check the metadata in case metadata check is called between saving the metadata and creating the item during uploads
			GardaliaFileData temp = LoadFileData(fileData.Id);
			return temp != null && !temp.Deleted;
		}

		public override bool PhysicalItemExists(string path)
		{
			GardaliaFileData temp = GetFileDataByPath(path);
			return temp != null && !temp.Deleted;
		}

		/// <summary>
		/// Gives the item a new id if it has none, fills its paths and sets Backup from its path.
		/// Backup items take their type from what exists on disk and fail when neither a file nor a
		/// folder is there. A missing parent id is derived from the path and must name a live
		/// parent.
		/// </summary>
		public override GardaliaFileData CreateNewFileMetadata(GardaliaFileData fileData)
		{
			if (string.IsNullOrEmpty(fileData.Id))
				fileData.Id = System.Guid.NewGuid().ToString("N");
			PopulatePaths(fileData);
			fileData.Backup = IsPathBackup(fileData.Path);
			if (fileData.Backup)
			{
				if (File.Exists(fileData.FullDataPath))
					fileData.Type = FileType.File;
				else if (Directory.Exists(fileData.FullDataPath))
					fileData.Type = FileType.Folder;
				else
					throw new FileNotFoundException("Neither file or folder exists at path: " + fileData.FullDataPath);
			}
			if (string.IsNullOrEmpty(fileData.ParentId))
				fileData.ParentId = GetParentId(fileData.Path);
			GardaliaFileData parentFileData = LoadFileData(fileData.ParentId);
			if (parentFileData == null || parentFileData.Deleted)
				throw new Exception(string.Format("Parent {0} not found!", fileData.ParentId));

			// if there's something already in the cache delete it	
			_cache.RemoveItem(fileData);
			// Clearing any old-id mapping for this id lets LoadFileData return the item again once
			// it is saved.
			lock (_updateids)
			{
				if (_updateids.ContainsKey(fileData.Id))
				{
					_updateids.Remove(fileData.Id);
				}
			}

			// this will register it in the cache
			SaveFileDataReal(fileData);
			return fileData;
		}

		public override long GetFileSize(GardaliaFileData fileData)
		{
			return GetFileSize(fileData, false);
		}

		/// <summary>
		/// With resync, a missing file gives 0, and an existing backup file reports its disk
		/// length. A briefcase file still reports its stored size.
		/// </summary>
		public override long GetFileSize(GardaliaFileData fileData, bool resync)
		{
			if (resync)
			{
				FileInfo fs = new FileInfo(fileData.FullDataPath);
				if (!fs.Exists)
					return 0;
				return !fileData.Backup ? fileData.Size : fs.Length;
			}
			else
				return fileData.Size;
		}

		/// <summary>
		/// Moves one item under both path locks and the metadata lock. A failed save restores the
		/// old parent, name and path and saves them again before rethrowing. The notice uses the
		/// .ld suffix when the item is online.
		/// </summary>
		public override void MoveFileItem(GardaliaFileData fileData, GardaliaFileData newParent, string newName)
		{
			string newPath = Path.Combine(newParent.Path, newName);
			string oldPath = fileData.Path;

			if (fileData.Path == newPath)
				return;

			// Both paths are locked before the item's work is stopped, and both locks are released
			// only after the save.
			IPathLock newPathLock = _usersession.Coordinator.LockPathForReading(newPath);
			IPathLock oldPathLock = _usersession.Coordinator.LockPathForReading(fileData.Path);
			_usersession.SynchronisationHandler.AbortHash(fileData.Id, fileData.Path);
			AbortCrypto(fileData.Id, fileData.Path);
			// An ongoing upload may be running; we have to kill it for the move operation.
			_usersession.SynchronisationHandler.AbortUploadByPath(fileData.Path, false);
			// moving inside of items with ongoing hash/crypto/upload/download operations should be fine.
			EnterLockedSection();
			try
			{
				if (newParent == null || newParent.Deleted)
					throw new Exception(string.Format("Parent \"{0}\" not found!", newPath));
				fileData.ParentId = newParent.Id;
				fileData.Path = newPath;
				fileData.FileName = newName;
				try
				{
					SaveFileDataReal(fileData);
				}
				catch
				{
					fileData.ParentId = GetParentId(oldPath);
					fileData.FileName = Path.GetFileName(oldPath);
					fileData.Path = oldPath;
					SaveFileDataReal(fileData);
					throw;
				}

				_cache.UpdateFilePath(fileData);
			}
			finally
			{
				LeaveLockedSection();
				oldPathLock.End();
				newPathLock.End();
			}

			string oldNotifyPath = GetUserPath(oldPath);
			string newNotifyPath = GetUserPath(newPath);
			if (fileData.Online)
				_usersession.FilesystemTools.NotifyFileMoved(oldNotifyPath + ".ld",
					newNotifyPath + ".ld", fileData.Type == FileType.Folder,
					!fileData.Backup);
			else
				_usersession.FilesystemTools.NotifyFileMoved(oldNotifyPath, newNotifyPath,
					fileData.Type == FileType.Folder,
					!fileData.Backup);
		}

		/// <summary>
		/// Moves several items in one transaction, after aborting their background work. files,
		/// newParents and newNames are matched by index. Any failure rolls back, restores each
		/// item's old parent, name and path in memory and cache, and rethrows, and the path locks
		/// are always released. The cache and the notices are updated only after success.
		/// </summary>
		public override void MoveMultipleFiles(GardaliaFileData[] files, GardaliaFileData[] newParents, string[] newNames)
		{
			foreach (GardaliaFileData fileData in files)
			{
				_usersession.SynchronisationHandler.AbortHash(fileData.Id, fileData.Path);
				AbortCrypto(fileData.Id, fileData.Path);
				// An ongoing upload may be running; we have to kill it for the move operation.
				_usersession.SynchronisationHandler.AbortUploadByPath(fileData.Path, false);
				_usersession.SynchronisationHandler.AbortUpload(fileData.Id, false);
				// moving inside of items with ongoing hash/crypto/upload/download operations should be fine.
			}
			EnterLockedSection();
			List<MultiMoveState> OldNewList = new List<MultiMoveState>();
			try
			{
				try
				{
					using (SQLiteConnection dbConn = new SQLiteConnection(DatabaseConnectionString))
					{
						dbConn.Open();
						using (SQLiteTransaction Transaction = dbConn.BeginTransaction())
						{
							try
							{
								for (int i = 0; i < files.Length; i++)
								{
									MultiMoveState mms = new MultiMoveState();
									OldNewList.Add(mms);
									GardaliaFileData fileData = files[i];
									GardaliaFileData newParent = newParents[i];
									string oldName = fileData.Path;
									string newPath = Path.Combine(newParent.Path, newNames[i]);
									mms.newPathLock = _usersession.Coordinator.LockPathForReading(newPath);
									mms.oldPathLock = _usersession.Coordinator.LockPathForReading(fileData.Path);
									mms.oldPath = oldName;
									mms.newPath = newPath;
									mms.fileData = fileData;
									mms.parentData = newParent;
									mms.newName = newNames[i];

									// clears it out for now. Will set it to new value in next loop.
									// Otherwise item's fileable is popluated with items in the same folder
									// with the same path, preventing UpdateFileInDatabase from working.
									mms.fileData.ParentId = mms.fileData.Id;
									try
									{
										UpdateFileInDatabase(fileData, false, dbConn);
									}
									catch
									{
										fileData.ParentId = GetParentId(oldName);
										SaveFileDataReal(fileData);
										throw;
									}
								}
								// The second pass writes the real parent and name. Example:
								// swapping a.txt and b.txt in one folder in a single pass would
								// make the first rename hit the other still-live row. After the
								// first pass both rows hang off their own ids, so the names are
								// free.
								for (int i = 0; i < files.Length; i++)
								{
									MultiMoveState mms = OldNewList[i];
									GardaliaFileData fileData = mms.fileData;
									GardaliaFileData newParent = mms.parentData;
									string oldName = mms.oldPath;
									string newPath = mms.newPath;
									if (newParent == null || newParent.Deleted)
										throw new Exception("Parent not found!");
									fileData.ParentId = newParent.Id;
									fileData.Path = newPath;
									fileData.FileName = mms.newName;
									try
									{
										UpdateFileInDatabase(fileData, false, dbConn);
									}
									catch
									{
										fileData.ParentId = GetParentId(oldName);
										fileData.FileName = Path.GetFileName(oldName);
										fileData.Path = oldName;
										SaveFileDataReal(fileData);
										throw;
									}
								}
								Transaction.Commit();
							}
							catch
							{
								Transaction.Rollback();
								throw;
							}
						}
					}
				}
				catch
				{
					foreach (MultiMoveState mms in OldNewList)
					{
						if (mms.fileData != null)
						{
							mms.fileData.ParentId = GetParentId(mms.oldPath);
							mms.fileData.FileName = Path.GetFileName(mms.oldPath);
							mms.fileData.Path = mms.oldPath;
							_cache.UpdateOrAddItem(mms.fileData);
						}
					}
					throw;
				}
				finally
				{
					foreach (MultiMoveState mms in OldNewList)
					{
						if (mms.oldPathLock != null)
							mms.oldPathLock.End();
						if (mms.newPathLock != null)
							mms.newPathLock.End();
					}
				}
				foreach (MultiMoveState mms in OldNewList)
				{
					_cache.UpdateOrAddItem(mms.fileData);
					_cache.UpdateFilePath(mms.fileData);
				}
			}
			finally
			{
				LeaveLockedSection();
			}
			foreach (MultiMoveState mms in OldNewList)
			{
				string oldNotifyPath = GetUserPath(mms.oldPath);
				string newNotifyPath = GetUserPath(mms.newPath);
				if (mms.fileData.Online)
					_usersession.FilesystemTools.NotifyFileMoved(oldNotifyPath + ".ld",
						newNotifyPath + ".ld", mms.fileData.Type == FileType.Folder,
						!mms.fileData.Backup);
				else
					_usersession.FilesystemTools.NotifyFileMoved(oldNotifyPath, newNotifyPath, mms.fileData.Type == FileType.Folder,
						!mms.fileData.Backup);
			}
		}

		/// <summary>
		/// Per-item state of MoveMultipleFiles: the two path locks, the old and new paths, the new
		/// name and the target parent, kept so a failure can restore the item and release its
		/// locks.
		/// </summary>
		private class MultiMoveState
		{
			public IPathLock oldPathLock;
			public IPathLock newPathLock;
			public string oldPath;
			public string newPath;
			public string newName;
			public GardaliaFileData fileData;
			public GardaliaFileData parentData;
		}

		/// <summary>
		/// Replaces an item's id everywhere: data file, cache, database rows, children's parent
		/// ids, a backup root's exclusions file and the in-use mark. Work on the file is aborted
		/// before the metadata lock is taken. An existing data file at the new id is removed only
		/// when its item is deleted or unknown. If the database update fails, the file move, cache
		/// and mapping are undone before rethrowing.
		/// </summary>
		public override void UpdateFileId(GardaliaFileData fileData, string newid)
		{
			if (fileData == null || fileData.Deleted)
			{
				throw new Exception("Cannot udpate the Id of a deleted file!");
			}
			_usersession.FileSystem.ReleaseUnusedFiles();
			// stop any transfers and sync/meta operations
			if (fileData.Type == FileType.File && !fileData.Backup)
			{
				_usersession.SynchronisationHandler.AbortHash(fileData.Id, null);
				AbortCrypto(fileData.Id, null);
				_usersession.SynchronisationHandler.AbortTransfer(fileData.Id, null, false);
			}
			// then enter the DB lock so no new metadata operations are started
			EnterLockedSection();
			try
			{
				string oldid = fileData.Id;
				if (fileData.Type == FileType.File && !fileData.Backup)
				{
					try
					{
						string newPath = GetBriefcaseDataPath(newid, true);
						if (File.Exists(newPath))
						{
							GardaliaFileData id2fileData = LoadFileData(newid);
							if (id2fileData != null && !id2fileData.Deleted)
								throw new Exception("Trying to take over an item that is not deleted! Current Id " + oldid + " new id " + newid);
							File.Delete(newPath);
						}
						if (File.Exists(fileData.FullDataPath))
							File.Move(fileData.FullDataPath, newPath);
					}
					catch (Exception e)
					{
						_usersession.LogEvent(this, string.Format("Error moving file in UpdateFileId\r\n{0}\r\nat:\r\n{1}", e, Environment.StackTrace));
						throw;
					}
				}

				// update the id
				fileData.Id = newid;

				// From here on, LoadFileData hides the old id and redirects parent ids that still
				// name it, so readers see the new id before the rows change.
				lock (_updateids)
				{
					_updateids[oldid] = newid;
				}

				// get the new paths
				PopulatePaths(fileData);

				List<string> changedChildren = new List<string>();
				if (fileData.IsFolder)
				{
					changedChildren = GetFileIdsByParentId(oldid, true);
				}

				// update cache before updating database
				_cache.UpdateId(oldid, newid);

				// The cache has already moved to the new id, and the catch below moves it back if
				// the database update fails.
				try
				{
					UpdateDatabaseId(oldid, newid);
				}
				catch (Exception ex)
				{
					_usersession.LogEvent(this, string.Format("Error saving file data in UpdateFileId\r\n{0}", ex));
					// reverse the move and throw an error
					if (fileData.Type == FileType.File && !fileData.Backup)
					{
						File.Move(fileData.FullDataPath, GetBriefcaseDataPath(oldid, true));
					}
					_cache.UpdateId(newid, oldid);
					lock (_updateids)
					{
						_updateids.Remove(oldid);
					}
					fileData.Id = oldid;
					PopulatePaths(fileData);
					throw;
				}

				// update parentid in cache
				if (fileData.IsFolder)
				{
					// Cached children still carry the old parent id. Their database rows were
					// already repointed by UpdateDatabaseId.
					foreach (string id in changedChildren)
					{
						GardaliaFileData child = _cache.GetById(id);
						if (child != null)
						{
							child.ParentId = newid;
							Logging.LogDetail(string.Format("Updating parentid to {0} for fileid {1}", newid, child.Id));
						}
					}
				}

				// When the item is a backup root, the root object takes the new id and its
				// exclusions file is renamed to match.
				if (fileData.Backup)
				{
					var backupRoot = _backupSet.GetBackupRootAtPath(fileData.FullDataPath);
					if (backupRoot != null)
					{
						if (backupRoot.MetaData.Id == newid || backupRoot.MetaData.Id == oldid)
						{
							backupRoot.MetaData.Id = newid;
							PopulatePaths(backupRoot.MetaData);
							string oldExclusionsPath = Path.Combine(_backupPath, string.Format("{0}{1}{2}", oldid, ".ldmeta", EXCLUSION_EXTENSION));
							string newExclusionsPath = Path.Combine(_backupPath, string.Format("{0}{1}{2}", newid, ".ldmeta", EXCLUSION_EXTENSION));
							if (File.Exists(oldExclusionsPath))
								File.Move(oldExclusionsPath, newExclusionsPath);
							Console.WriteLine("Updated backup root from " + oldid + " to " + newid);
						}
					}
				}

				if (_usersession.Coordinator.IsIdInUse(oldid))
				{
					_usersession.Coordinator.UnmarkInUseId(oldid);
					_usersession.Coordinator.MarkInUseId(newid);
				}
			}
			catch (Exception e)
			{
				Logging.LogError("UpdateFileId(fileData(FileName {0}), newid {1})\r\n{2}\r\n{3}", fileData.FileName, newid, e, System.Environment.StackTrace);
				throw;
			}
			finally
			{
				LeaveLockedSection();
			}
		}

		/// <summary>
		/// Logs a delete for a live backup item. Null or already deleted items are ignored.
		/// </summary>
		private void DeleteBackupitem(GardaliaFileData backupItem)
		{
			if (backupItem != null && !backupItem.Deleted)
			{
				LogChange(backupItem, ChangeType.Delete);
				GardaliaFileData backupRoot = GetBackupRootFromPath(backupItem.FullDataPath);
				// if it is a backup root then update its metadata!
				if (backupRoot != null)
				{
					backupRoot.UpdateWith(backupItem);
				}
			}
		}

		/// <summary>
		/// Deletes depth-first: files and subfolders first, the folder itself last, yielding after
		/// each child. When the scan's path lock is interrupted it returns without marking the
		/// folder.
		/// </summary>
		private void DeleteBackupFolder(GardaliaFileData backupItem, ScanContext context)
		{
			List<string> ids = GetFileIdsByParentId(backupItem.Id, "*");

			foreach (string id in ids)
			{
				GardaliaFileData tmpFileData = LoadFileData(id);
				if (tmpFileData == null || tmpFileData.Deleted)
				{
					continue;
				}
				if (tmpFileData.IsFolder)
				{
					if (context.PathLock.IsInterrupted)
						return;
					// recursively continue down this tree..
					DeleteBackupFolder(tmpFileData, context);
					context.Yield();
				}
				else if (tmpFileData.IsFile)
				{
					if (context.PathLock.IsInterrupted)
						return;
					DeleteBackupitem(tmpFileData);
					context.Yield();
				}
			}
			DeleteBackupitem(backupItem);
		}

		#region Internal Functions

		/// <summary>
		/// The two-argument form includes deleted rows.
		/// </summary>
		private string GetIdByParentIdAndName(string parentid, string name)
		{
			return GetIdByParentIdAndName(parentid, name, true);
		}

		/// <summary>
		/// Looks in the cache first and queries the database only on a miss.
		/// </summary>
		private string GetIdByParentIdAndName(string parentid, string name, bool includedeleted)
		{
			string id = _cache.GetIdForParentidAndName(parentid, name, includedeleted);
			if (!id.IsNullOrEmpty())
				return id;
			return LoadIdByParentIdAndName(parentid, name, includedeleted);
		}

		/// <summary>
		/// Spreads data files over 0x2000 (8192) folders by the CRC of the id. Example: a CRC of
		/// 0x12345 gives 0x12345 % 0x2000 = 0x345, so the file lives at BasePath\837\id. With
		/// createFolder set, each bucket folder is created at most once and then remembered.
		/// </summary>
		internal string GetBriefcaseDataPath(string id, bool createFolder)
		{
			uint dirId = CrcCalculator.GetCrcValue(id) % 0x2000;
			if (createFolder)
			{
				lock (_briefcaseFolders)
				{
					if (!_briefcaseFolders.ContainsKey(dirId))
					{
						if (!Directory.Exists(Path.Combine(BasePath, dirId.ToString())))
							Directory.CreateDirectory(Path.Combine(BasePath, dirId.ToString()));
						_briefcaseFolders[dirId] = true;
					}
				}
			}
			return Path.Combine(Path.Combine(BasePath, dirId.ToString()), id);
		}

		/// <summary>
		/// Static form for callers without a handler. It checks the disk on every call instead of
		/// remembering buckets.
		/// </summary>
		internal static string GetBriefcaseDataPath(string id, string BasePath, bool createFolder)
		{
			uint dirId = CrcCalculator.GetCrcValue(id) % 0x2000;
			if (createFolder)
			{
				if (!Directory.Exists(Path.Combine(BasePath, dirId.ToString())))
					Directory.CreateDirectory(Path.Combine(BasePath, dirId.ToString()));
			}
			return Path.Combine(Path.Combine(BasePath, dirId.ToString()), id);
		}

		private string GetExclusionsFilename(string id)
		{
			string exclusionfile = Path.Combine(_backupPath, id + ".ldmeta");
			return exclusionfile + EXCLUSION_EXTENSION;
		}

		/// <summary>
		/// Reads the root id from Settings over an unpooled connection. A missing row, a NULL value
		/// or a failing query keeps the fixed default that CreateDatabase writes, while a failure
		/// to open the connection propagates.
		/// </summary>
		internal static string LoadRootId(string DatabaseConnectionString)
		{	
			string _rootid = "00000000000000000000000000000000";
			string query = "SELECT value FROM Settings WHERE name = 'rootid'";
			using (SQLiteConnection conn = new SQLiteConnection(DatabaseConnectionString.Replace(";Pooling=True", string.Empty)))
			using (SQLiteCommand cmd = conn.CreateCommand())
			{
				cmd.CommandText = query;
				conn.Open();
				try
				{
					object value = cmd.ExecuteScalar();
					if (value != null && value != DBNull.Value)
						_rootid = value.ToString();
				}
				catch( SQLiteException  ){}
				conn.Close();
			}
			return _rootid;
		}

		/// <summary>
		/// Deletes any existing file and creates the full schema in one transaction: Version
		/// holding DBVERSION, Files, ChangeLogs, Settings seeded with the default root id,
		/// TeamFolderMappings and LocalBackupExclusions. A failure rolls the whole schema back.
		/// </summary>
		internal static void CreateDatabase(string databaseFilePath, string DatabaseConnectionString)
		{
			if (File.Exists(databaseFilePath))
				File.Delete(databaseFilePath);
			using (SQLiteConnection conn = new SQLiteConnection(DatabaseConnectionString + ";New=True"))
			using (SQLiteCommand cmd = conn.CreateCommand())
			{
				conn.Open();
				using (SQLiteTransaction transaction = conn.BeginTransaction())
				{
					cmd.Transaction = transaction;
					try
					{
						cmd.CommandText = "pragma default_cache_size = 20000";
						cmd.ExecuteNonQuery();
						cmd.CommandText = "create table Version(VersionNumber smallint not null)";
						cmd.ExecuteNonQuery();
						cmd.CommandText = FILES_TABLE;
						cmd.ExecuteNonQuery();
						cmd.CommandText = FILES_CHANGELOG_TABLE;
						cmd.ExecuteNonQuery();

						cmd.CommandText = "create table Settings(Name nvarchar(1000), Value nvarchar(1000))";
						cmd.ExecuteNonQuery();
						cmd.CommandText = "INSERT INTO Settings VALUES('rootid', '00000000000000000000000000000000')";
						cmd.ExecuteNonQuery();
						cmd.CommandText = TEAM_FOLDER_MAPPINGS_TABLE;
						cmd.ExecuteNonQuery();
						cmd.CommandText = LOCAL_EXCLUSIONS_TABLE;
						cmd.ExecuteNonQuery();
						cmd.CommandText = "insert into Version(VersionNumber) values(@VersionNumber)";
						cmd.Parameters.AddWithValue("@VersionNumber", DBVERSION);
						cmd.ExecuteNonQuery();
						cmd.Transaction.Commit();
					}
					catch (SQLiteException)
					{
						cmd.Transaction.Rollback();
						throw;
					}
				}
			}
		}

		/// <summary>
		/// Fills the ordinal map only on the first call that sees rows; later calls find it filled
		/// and return.
		/// </summary>
		private void LoadFilesOrdinals(IDataReader reader)
		{
			lock (filesTableOrdinals)
			{
				if (filesTableOrdinals.Count == 0)
				{
					filesTableOrdinals["Id"] = reader.GetOrdinal("Id");
					filesTableOrdinals["ParentId"] = reader.GetOrdinal("ParentId");
					filesTableOrdinals["FileName"] = reader.GetOrdinal("FileName");
					filesTableOrdinals["Duplicate"] = reader.GetOrdinal("Duplicate");
					filesTableOrdinals["RowVersion"] = reader.GetOrdinal("RowVersion");
					filesTableOrdinals["Type"] = reader.GetOrdinal("Type");
					filesTableOrdinals["Downloading"] = reader.GetOrdinal("Downloading");
					filesTableOrdinals["Online"] = reader.GetOrdinal("Online");
					filesTableOrdinals["ReadOnly"] = reader.GetOrdinal("ReadOnly");
					filesTableOrdinals["Hidden"] = reader.GetOrdinal("Hidden");
					filesTableOrdinals["Temporary"] = reader.GetOrdinal("Temporary");
					filesTableOrdinals["Uploading"] = reader.GetOrdinal("Uploading");
					filesTableOrdinals["Deleted"] = reader.GetOrdinal("Deleted");
					filesTableOrdinals["DontTransfer"] = reader.GetOrdinal("DontTransfer");
					filesTableOrdinals["Backup"] = reader.GetOrdinal("Backup");
					filesTableOrdinals["DownloadPref"] = reader.GetOrdinal("DownloadPref");
					filesTableOrdinals["ShareId"] = reader.GetOrdinal("ShareId");
					filesTableOrdinals["ShareType"] = reader.GetOrdinal("ShareType");
					filesTableOrdinals["Size"] = reader.GetOrdinal("Size");
					filesTableOrdinals["Hash"] = reader.GetOrdinal("Hash");
					filesTableOrdinals["DataId"] = reader.GetOrdinal("DataId");
					filesTableOrdinals["Checksum"] = reader.GetOrdinal("Checksum");
					filesTableOrdinals["ModifiedDate"] = reader.GetOrdinal("ModifiedDate");
					filesTableOrdinals["CreationDate"] = reader.GetOrdinal("CreationDate");
					filesTableOrdinals["LastAccessDate"] = reader.GetOrdinal("LastAccessDate");
					filesTableOrdinals["FullChecksum"] = reader.GetOrdinal("FullChecksum");
					filesTableOrdinals["Encrypted"] = reader.GetOrdinal("Encrypted");
				}
			}
		}

		/// <summary>
		/// Disposes every pooled command and closes its connection, then empties the pool, all
		/// under the pool's lock.
		/// </summary>
		private static void ClearCommands(Dictionary<string, LinkedList<SQLiteCommand>> commands)
		{
			lock (commands)
			{
				foreach (LinkedList<SQLiteCommand> commandqueue in commands.Values)
				{
					foreach (SQLiteCommand command in commandqueue)
					{
						SQLiteConnection connection = command.Connection;
						command.Dispose();
						if (connection != null)
						{
							connection.Close();
							connection.Dispose();
						}
					}
				}
				commands.Clear();
			}
		}

		private void ClearCommands()
		{
			ClearCommands(Commands);
		}

		/// <summary>
		/// Null is ignored, so a caller drops a command whose connection it closed after an error
		/// simply by nulling it.
		/// </summary>
		private static void EnqueueCommand(Dictionary<string, LinkedList<SQLiteCommand>> commands, SQLiteCommand command)
		{
			if (command == null)
				return;
			lock (commands)
			{
				if (!commands.ContainsKey(command.CommandText))
					commands[command.CommandText] = new LinkedList<SQLiteCommand>();
				else
				{
					commands[command.CommandText].AddLast(command);
				}
			}
		}

		private void EnqueueCommand(SQLiteCommand command)
		{
			EnqueueCommand(Commands, command);
		}

		/// <summary>
		/// Hands out the most recently returned command for this SQL text, or opens a new
		/// connection and creates a command on it with a 20-second timeout. The caller owns the
		/// command until it returns it through EnqueueCommand. If the connection cannot open, the
		/// error is logged with the SQL and rethrown.
		/// </summary>
		private static SQLiteCommand DequeueCommand(string connectionString, Dictionary<string, LinkedList<SQLiteCommand>> commands, string commandText)
		{
			SQLiteCommand command = null;
			lock (commands)
			{
				if (!commands.ContainsKey(commandText))
				{
					commands[commandText] = new LinkedList<SQLiteCommand>();
				}

				if (commands[commandText].Count > 0)
				{
					command = commands[commandText].Last.Value;
					commands[commandText].RemoveLast();
				}
				else
				{
					try
					{
						var conn = new SQLiteConnection(connectionString);
						conn.Open();
						command = conn.CreateCommand();
						command.CommandTimeout = 20;
						command.CommandText = commandText;
					}
					catch (SQLiteException e)
					{
						if (command != null && command.Connection != null)
							command.Connection.Close();
						command = null;
						Logging.LogError(string.Format("DequeueCommand: {0}\r\n-- sql begin --\r\n{1}\r\n-- sql end --\r\n{2}\r\nStack Trace:\r\n{3}", connectionString, commandText, e, Environment.StackTrace));
						throw;
					}
				}
			}
			return command;
		}

		private SQLiteCommand DequeueCommand(string commandText)
		{
			return DequeueCommand(DatabaseConnectionString, Commands, commandText);
		}

		/// <summary>
		/// Reads the row for an id into a dictionary keyed by column name, or returns null when no
		/// row exists. An empty id binds NULL and so finds no row.
		/// </summary>
		private Dictionary<string, object> LoadFromFilesTable(string id)
		{
			return RetryIfDatabaseLocked<Dictionary<string, object>>(delegate(bool secondTry)
				{
													Dictionary<string, object> dict = null;
													SQLiteCommand cmd = DequeueCommand(SELECTFILEBYID_COMMAND);
													try
													{
														cmd.Parameters.Add(new SQLiteParameter("@id", System.Data.DbType.Guid) { Value = (!id.IsNullOrEmpty() ? new Guid(id) : (object)DBNull.Value) });

														using (SQLiteDataReader sdr = cmd.ExecuteReader(CommandBehavior.SequentialAccess))
														{
															if (sdr.HasRows)
															{
																LoadFilesOrdinals(sdr);
																while (sdr.Read())
																{
																	dict = new Dictionary<string, object>();
																	dict["Id"] = sdr[filesTableOrdinals["Id"]];
																	dict["ParentId"] = sdr[filesTableOrdinals["ParentId"]];
																	dict["FileName"] = sdr[filesTableOrdinals["FileName"]];
																	dict["Duplicate"] = sdr[filesTableOrdinals["Duplicate"]];
																	dict["RowVersion"] = sdr[filesTableOrdinals["RowVersion"]];
																	dict["Type"] = sdr[filesTableOrdinals["Type"]];
																	dict["Downloading"] = sdr[filesTableOrdinals["Downloading"]];
																	dict["Online"] = sdr[filesTableOrdinals["Online"]];
																	dict["ReadOnly"] = sdr[filesTableOrdinals["ReadOnly"]];
																	dict["Hidden"] = sdr[filesTableOrdinals["Hidden"]];
																	dict["Temporary"] = sdr[filesTableOrdinals["Temporary"]];
																	dict["Uploading"] = sdr[filesTableOrdinals["Uploading"]];
																	dict["Deleted"] = sdr[filesTableOrdinals["Deleted"]];
																	dict["DontTransfer"] = sdr[filesTableOrdinals["DontTransfer"]];
																	dict["Backup"] = sdr[filesTableOrdinals["Backup"]];
																	dict["DownloadPref"] = sdr[filesTableOrdinals["DownloadPref"]];
																	dict["ShareId"] = sdr[filesTableOrdinals["ShareId"]];
																	dict["ShareType"] = sdr[filesTableOrdinals["ShareType"]];
																	dict["Size"] = sdr[filesTableOrdinals["Size"]];
																	dict["Hash"] = sdr[filesTableOrdinals["Hash"]];
																	dict["DataId"] = sdr[filesTableOrdinals["DataId"]];
																	dict["Checksum"] = sdr[filesTableOrdinals["Checksum"]];
																	dict["ModifiedDate"] = sdr[filesTableOrdinals["ModifiedDate"]];
																	dict["CreationDate"] = sdr[filesTableOrdinals["CreationDate"]];
																	dict["LastAccessDate"] = sdr[filesTableOrdinals["LastAccessDate"]];
																	dict["FullChecksum"] = sdr[filesTableOrdinals["FullChecksum"]];
																	dict["Encrypted"] = sdr[filesTableOrdinals["Encrypted"]];
																	break;
																}
															}
														}
													}
													catch (SQLiteException)
													{
														cmd.Connection.Close();
														cmd = null;
														throw;
													}
													finally
													{
														EnqueueCommand(cmd);
													}
													return dict;
												});
		}

		/// <summary>
		/// Returns the change-log rows in Sequence order, each as Type, OldName and OldParentId.
		/// </summary>
		private List<Dictionary<string, object>> LoadFromChangeLogTable(string id)
		{
			return RetryIfDatabaseLocked<List<Dictionary<string, object>>>(delegate(bool secondTry)
				{
													List<Dictionary<string, object>> list = new List<Dictionary<string, object>>();
													SQLiteCommand cmd = DequeueCommand(SELECT_FROM_CHANGE_LOGS_COMMAND);
													try
													{
														// Removes any parameters a pooled command still
														// carries before binding the id.
														cmd.Parameters.Clear();
														cmd.Parameters.Add(new SQLiteParameter("@Id", System.Data.DbType.Guid) { Value = (!id.IsNullOrEmpty() ? new Guid(id) : (object)DBNull.Value) });

														using (SQLiteDataReader sdr = cmd.ExecuteReader(CommandBehavior.SequentialAccess))
														{
															if (sdr.HasRows)
															{
																while (sdr.Read())
																{
																	Dictionary<string, object> dict = new Dictionary<string, object>();
																	dict["Type"] = sdr["Type"];
																	dict["OldName"] = sdr["OldName"];
																	dict["OldParentId"] = sdr["OldParentId"];
																	list.Add(dict);
																}
															}
														}
													}
													catch (SQLiteException)
													{
														cmd.Connection.Close();
														cmd = null;
														throw;
													}
													finally
													{
														EnqueueCommand(cmd);
													}
													return list;
												});
		}

		/// <summary>
		/// Compacts the file over an unpooled connection. Any failure is ignored, so the integrity
		/// check that follows still runs.
		/// </summary>
		private void Vacuum()
		{
			try
			{
				using (var conn = new SQLiteConnection(DatabaseConnectionString.Replace(";Pooling=True", string.Empty)))
				{
					using (var cmd = conn.CreateCommand())
					{
						cmd.CommandText = "Vacuum;";
						conn.Open();
						cmd.ExecuteNonQuery();
					}
					conn.Close();
				}
			}
			catch { }
		}

		/// <summary>
		/// Walks a list of ids for a directory enumeration. Ids starting with desktop.ini produce a
		/// made-up read-only, hidden desktop.ini entry. Other ids are loaded, and missing or
		/// deleted items are skipped.
		/// </summary>
		private class EnumerationContext : IEnumerationContext
		{
			private IMetaDataHandler _metadatahandler;
			private List<string> _ids;
			private GardaliaFileData _fileData;
			private int _index = 0;
			private bool isDesktopIni;

			/// <summary>
			/// The path to the icon to be set in the desktop.ini file if set
			/// </summary>
			public string IconPath { get; set; }

			public EnumerationContext(IMetaDataHandler metaDataHandler, List<string> Ids)
			{
				_metadatahandler = metaDataHandler;
				_ids = Ids;
			}

			public GardaliaFileData FileData
			{
				get
				{
					return _fileData;
				}
			}

			public bool ForceExists
			{
				get
				{
					return isDesktopIni;
				}
			}

			public string FileName
			{
				get
				{
					if (isDesktopIni)
						return "desktop.ini";
					return _fileData.FileName;
				}
			}

			/// <summary>
			/// Example: a hidden read-only file gives ReadOnly | Hidden, a plain file gives Normal,
			/// and a folder always carries Directory.
			/// </summary>
			public uint Attributes
			{
				get
				{
					if (isDesktopIni)
					{
						uint at = 0;
						at |= (uint)FileAttributes.ReadOnly;
						at |= (uint)FileAttributes.Hidden;
						return at;
					}
					if (!_fileData.ReadOnly && !_fileData.Hidden && !_fileData.Temporary && _fileData.IsFile)
						return (uint)FileAttributes.Normal;
					else
					{
						uint at = 0;
						if (_fileData.ReadOnly)
							at |= (uint)FileAttributes.ReadOnly;
						if (_fileData.Hidden)
							at |= (uint)FileAttributes.Hidden;
						if (_fileData.Temporary)
							at |= (uint)FileAttributes.Temporary;
						if (_fileData.IsFolder)
							at |= (uint)FileAttributes.Directory;
						return at;
					}
				}
			}

			public DateTime CreationTime
			{
				get
				{
					return isDesktopIni ? DateTime.Now : _fileData.CreationDate != DateTime.MinValue ? _fileData.CreationDate : DateTime.Now;
				}
			}

			public DateTime LastAccessTime
			{
				get
				{
					return isDesktopIni ? DateTime.Now : _fileData.LastAccessDate != DateTime.MinValue ? _fileData.LastAccessDate : DateTime.Now;
				}
			}

			public DateTime LastWriteTime
			{
				get
				{
					return isDesktopIni ? DateTime.Now : _fileData.ModifiedDate != DateTime.MinValue ? _fileData.ModifiedDate : DateTime.Now;
				}
			}

			/// <summary>
			/// Online items, which CreateItemOnDrive backs with a memory stream rather than a local
			/// file, report length 0.
			/// </summary>
			public long Length
			{
				get
				{
					if (isDesktopIni)
					{
						return 43 + IconPath.Length;
					}
					return _fileData.Online ? 0 : _fileData.Size;
				}
			}

			public bool HasFiles
			{
				get
				{
					return _ids.Count > 0;
				}
			}

			/// <summary>
			/// Advances to the next usable entry, skipping missing or deleted items, and returns
			/// false when the list runs out while skipping. _index ends past the entry just
			/// returned.
			/// </summary>
			public bool MoveNext()
			{
				if (_index >= _ids.Count)
				{
					return false;
				}
				else if (_ids[_index].StartsWith("desktop.ini", StringComparison.Ordinal))
				{
					isDesktopIni = true;
					_index++;
					return true;
				}
				isDesktopIni = false;
				_fileData = _metadatahandler.LoadFileData(_ids[_index]);
				while (_fileData == null || _fileData.Deleted)
				{
					if (++_index >= _ids.Count)
					{
						break;
					}
					_fileData = _metadatahandler.LoadFileData(_ids[_index]);
				}
				_index++;
				if (_fileData == null || _fileData.Deleted)
				{
					return false;
				}
				return true;
			}

			/// <summary>
			/// Drops the handler and empties the id list, so later MoveNext calls return false.
			/// </summary>
			public void Close()
			{
				_metadatahandler = null;
				_ids = new List<string>();
			}
		}

		#endregion
	}
}
