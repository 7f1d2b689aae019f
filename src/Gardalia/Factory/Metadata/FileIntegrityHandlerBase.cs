/*
 * Serves as the abstract base for integrity checkers. It reads and writes per-item metadata files
 * and caches map entries read from a "$LDMAP$" folder under the metadata handler's base path.
 * Subclasses supply the check itself. This base reaches the host only through events: progress,
 * status and log events are skipped when no handler is attached, but GetChildItems, GetFileDetails
 * and TransmitUpdate throw. Map entries load lazily into two static dictionaries that every
 * instance shares until Reset clears them. Metadata or map files that cannot be read or fail
 * validation are logged and deleted instead of being passed on as errors.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Gardalia.Exceptions;
using Gardalia.Interfaces;
using Gardalia.Logger;
using Gardalia.Objects;

namespace Gardalia.Factory.Metadata
{
    public abstract class FileIntegrityHandlerBase : IIntegrityCheckHandler
    {
        protected readonly FileMetaHandler MetadataHandler;
        protected IUserSession _userSession;
        /// <summary>
        /// Both maps are static, so every handler instance sees the same cache; null means not yet
        /// loaded or that the last load failed.
        /// </summary>
        private static Dictionary<string, IntegrityData> _backupMaps;
        private static Dictionary<string, IntegrityData> _briefcaseMaps;
        
        #region Variables

        protected List<IntegrityFix> _fixes = new List<IntegrityFix>();
        protected List<string> _lostfiles = new List<string>();
        /// <summary>
        /// The flag is volatile so that Abort, called from another thread, is seen by the loop in
        /// LoadMapEntries, which checks it before each file.
        /// </summary>
        protected volatile bool _aborted = false;

        #endregion


        #region Public Shortcuts

        public FileIntegrityHandlerBase(IUserSession userSession, FileMetaHandler metaHandler)
        {
            _userSession = userSession;
            MetadataHandler = metaHandler;
        }

        public abstract bool Initialised { get; }
        public abstract void StartIntegrityCheck();
        public abstract void PrepareServerItems(int filecount);
        public abstract void AddFileId(FileId file);
        public abstract void AddFileId(FileId file, bool uploaded, string rootid);
        public abstract void PerformIntegrityCheck();

        public void SetTeamFolderPermissions(List<TeamFolderMapping> mappings)
        {

        }

        public List<long> GetUploadedDataIds()
        {
            return null;
        }

        public List<KeyValuePair<GardaliaFileData, long>> SetInvalidDataIds(List<long> dataids)
        {
            return new List<KeyValuePair<GardaliaFileData, long>>();
        }

        public bool Aborted
        {
            get
            {
                return _aborted;
            }
        }

        public List<IntegrityFix> Fixes
        {
            get
            {
                return _fixes;
            }
        }

        public List<string> LostFiles
        {
            get
            {
                return _lostfiles;
            }
        }
        #endregion

        #region Events

        public event Action<int> OnUpdateProgress;
        public event Action<string> OnUpdateStatus;
        public event Action<string> OnLogEvent;
        public event GetFileDetailsDelegate OnGetFileDetails;
        public event TransmitUpdateDelegate OnTransmitUpdate;
        public event GetChildItemsDelegate OnGetChildItems;
        public event Action<bool> OnSetUnknownProgress;
        public event GetString<string> OnGetResourceString;

        #endregion

        #region Public Functions

        public void Abort()
        {
            _aborted = true;
        }

		#endregion

        #region Protected Functions

        /// <summary>
        /// Falls back to DefaultValue when no resource handler is attached, so callers always get a
        /// usable string.
        /// </summary>
        protected string GetResourceString(string PropertyName, string DefaultValue)
        {
            if (OnGetResourceString != null)
                return OnGetResourceString(PropertyName, DefaultValue);
            return DefaultValue;
        }

        protected IEnumerable<FileId> GetChildItems(string fileid)
        {
            if (OnGetChildItems != null)
                return OnGetChildItems(fileid);
            throw new Exception("Event OnGetChildItems not attached");
        }

        protected void UpdateStatus(string message)
        {
            if (OnUpdateStatus != null)
                OnUpdateStatus(message);
        }

        /// <summary>
        /// The cast truncates toward zero, so 99.9 is reported as 99.
        /// </summary>
        protected void UpdateProgress(double percent)
        {
            if (OnUpdateProgress != null)
                OnUpdateProgress((int)percent);
        }

        protected void UpdateProgress(int percent)
        {
            if (OnUpdateProgress != null)
                OnUpdateProgress(percent);
        }

        protected void LogEvent(string message)
        {
            if (OnLogEvent != null)
                OnLogEvent(message);
        }

        /// <summary>
        /// Uses the network service to get the details of the specified fileid.
        /// </summary>
        protected File GetFileDetails(string id)
        {
            if (OnGetFileDetails != null)
                return OnGetFileDetails(id);
            throw new Exception("OnGetFileDetails event not attached");
        }

        protected void TransmitUpdate(string fileid, string path, ChangeType updateType, FileType fileType, bool downSync, bool forceUpdate)
        {
            if (OnTransmitUpdate != null)
                OnTransmitUpdate(fileid, path, updateType, fileType, downSync, forceUpdate);
            else
                throw new Exception("OnTransmitUpdate event not attached");
        }

        /// <summary>
        /// Compares case-insensitively under the current culture; two nulls match, and null never
        /// matches a non-null string.
        /// </summary>
        protected static bool StringsMatch(string s1, string s2)
        {
            return string.Compare(s1, s2, true) == 0;
        }

        /// <summary>
        /// Returns the GUID id stored in a metadata file. Returns null when the file does not
        /// exist, and also when it is unreadable, in which case the file is deleted, so callers
        /// cannot tell the two cases apart.
        /// </summary>
        protected string LoadIdFromMeta(string path)
        {
            string result;
            try
            {
                if (!System.IO.File.Exists(path))
                    return null;


                using (var stream = MetadataHandler.OpenFile(path, false, false))
                {
                    using (var reader = new BinaryReader(stream, Encoding.Unicode))
                    {
                        // A file shorter than two bytes makes ReadInt16 throw; that is swallowed,
                        // version stays 0, and the offset then comes from MetadataConverter.
                        short version = 0;
                        try
                        {
                            version = reader.ReadInt16();
                        }
                        catch
                        {
                        }

                        // Version 2 stores the id at byte 68, which matches what WriteMetaEntry
                        // writes: 2 (version) + 5 bools + 2 + 8 + 2 + 8 + 8 + 3 bools + 8 + 8 + 8
                        // + 3 shorts × 2 = 68.
                        if (version == 2)
                            stream.Seek(68, SeekOrigin.Begin);
                        else
                            stream.Seek(MetadataConverter.OffsetMetaID(version), SeekOrigin.Begin);

                        // BinaryReader.ReadString reads a length prefix and then UTF-16 text,
                        // because the reader was built with Encoding.Unicode.
                        result = reader.ReadString();
                        if (result == "")
                            throw new MetadataException("Metadata is Corrupt");

                        // The Guid is built only for validation: a non-GUID id throws
                        // FormatException, which reaches the catch below and removes the file.
                        new Guid(result);

                        if (version == 2 && !GardaliaFileData.ValidateMetaEntry(stream))
                            throw new MetadataException("Metadata is not valid");

                        stream.Close();
                    }
                }
            }
            catch (Exception ex)
            {
				// Every failure lands here, including the corrupt, invalid-GUID and
				// failed-validation cases; the file is deleted so the next load does not hit it
				// again.
				LogEvent(string.Format("An error occurred loading '{0}', Removing\r\n{1}", path, ex.Message));
				if (System.IO.File.Exists(path))
					System.IO.File.Delete(path);
                
                return null;
            }
            return result;
        }

        /// <summary>
        /// Writes path + ".ldmeta" in the version 2 layout and marks it as a folder. Every field
        /// except the id is a fixed default.
        /// </summary>
        protected void WriteMetaEntry(string path, string id)
        {
            var metafile = path + ".ldmeta";
            using (var stream = MetadataHandler.OpenFile(metafile, true, true))
            {
                using (var writer = new BinaryWriter(stream, Encoding.Unicode))
                {
                    //Version [2 Byte]				// @0
                    writer.Write((short)2);
                    writer.Write(false); // IsFile
                    writer.Write(true); // Is Folder
                    writer.Write(false); // Is Symlink
                    writer.Write(false); // Is Offspring
                    writer.Write(false); // Is Briefcase
                    writer.Write((short)2); //File.DataVersion
                    writer.Write((long)0); //File size
                    writer.Write((short)0); //FileType
                    writer.Write((long)0); //AclVersion
                    writer.Write((long)-1); //License Expiry
                    writer.Write(false); // IsShared
                    writer.Write(false); // Is Shared Offspring 
                    writer.Write(false); // IsConflict
                    writer.Write((long)0); //Hash
                    writer.Write((long)0); //Tagged dates
                    writer.Write((long)0); //CreationTicks
                    writer.Write((short)0); //Storage status
                    writer.Write((short)0); //Rights
                    writer.Write((short)0); //Protocol
                    // The id lands at offset 68 as a length-prefixed string, which is exactly
                    // where LoadIdFromMeta seeks for version 2.
                    writer.Write(id);
                    writer.Write((long)0); //Modified Ticks
                    writer.Write((long)0); //Reserve 1
                    stream.Flush();
                    stream.Close();
                }
            }
        }

        /// <summary>
        /// Because the maps are static, this affects all instances; the next GetBackupMapEntries or
        /// GetBriefcaseMapEntries call rescans the folder.
        /// </summary>
        public static void Reset()
        {
            _backupMaps = null;
            _briefcaseMaps = null;
        }
        #endregion

        #region Map Access Functions

        /// <summary>
        /// The maps load lazily on first use. If loading fails, both maps are null, this call
        /// returns null, and the next call retries the load.
        /// </summary>
        protected Dictionary<string, IntegrityData>  GetBackupMapEntries()
        {
            if (_backupMaps == null)
            {
                LoadMapEntries();
            }
            return _backupMaps;
        }
        protected Dictionary<string, IntegrityData> GetBriefcaseMapEntries()
        {
            if (_briefcaseMaps == null)
            {
                LoadMapEntries();
            }
            return _briefcaseMaps;
        }

		/// <summary>
		/// Directory.GetFiles sits outside the try, so a missing "$LDMAP$" folder throws to the
		/// caller and leaves the previous maps untouched.
		/// </summary>
		private void LoadMapEntries()
		{
			var mapsPath =  Path.Combine(MetadataHandler.BasePath, "$LDMAP$");

			var files = Directory.GetFiles(mapsPath);
			var count = files.Length;

			_briefcaseMaps = new Dictionary<string, IntegrityData>(StringComparer.CurrentCultureIgnoreCase);
			_backupMaps = new Dictionary<string, IntegrityData>(StringComparer.CurrentCultureIgnoreCase);
			try
			{
				// The count includes skipped and aborted files, so progress can finish below 100.
				// For example, with 4 files of which one is skipped, the reported values are 25,
				// 50 and 75.
				double iProgress = 1;
				foreach (var path in files)
				{
					// Breaking on abort keeps whatever entries were already loaded, and those
					// partial maps stay cached until Reset.
					if (_aborted)
					{
						break;
					}

					var id = Path.GetFileName(path);
					// These names are skipped before LoadMapEntry, which would otherwise delete
					// them because they are not GUIDs.
					if (StringsMatch(id, "PENDING.DMP") || StringsMatch(id, "PeerList.dat") || StringsMatch(id, "InternalExclusions.dat"))
					{
						continue;
					}
					LoadMapEntry(id, path);
					UpdateProgress((int)((iProgress++ / count) * 100));
				}
			}
			catch (Exception ex)
			{
				// LoadMapEntry catches its own errors, so this handles exceptions that escape it,
				// such as those thrown by progress or log handlers. Both maps are then nulled so
				// that the next access reloads.
				LogEvent(ex.ToString());
				_briefcaseMaps = null;
				_backupMaps = null;
			}
		}

        /// <summary>
        /// The file name must parse as a GUID and serves as the map key. Any file that fails to
        /// parse or validate is deleted.
        /// </summary>
        private void LoadMapEntry(string id, string path)
        {
            try
            {
                new Guid(id);
                using (var stream = MetadataHandler.OpenFile(path, false, false))
                {
                    using (var reader = new BinaryReader(stream, Encoding.Unicode))
                    {
                        short version = 0;
                        try
                        {
                            version = reader.ReadInt16();
                        }
                        catch
                        {
                        }

                        var inBackup = false;

                        // In version 2, byte 2 holds the in-backup flag, which decides whether the
                        // entry goes into the backup map or the briefcase map.
                        if (version == 2)
                            inBackup = reader.ReadBoolean();

                        // In version 2, byte 3 holds the deleted flag; other versions take their
                        // offsets from MetadataConverter.
                        if (version == 2)
                            stream.Seek(3, SeekOrigin.Begin);
                        else
                            stream.Seek(MetadataConverter.OffsetMapDeleted(version), SeekOrigin.Begin);

                        var deleted = reader.ReadBoolean();

                        // The parent id starts at byte 49 in version 2, and the name follows it
                        // directly as a second length-prefixed string.
                        if (version == 2)
                            stream.Seek(49, SeekOrigin.Begin);
                        else
                            stream.Seek(MetadataConverter.OffsetMapParentID(version), SeekOrigin.Begin);

                        var parentId = reader.ReadString();
                        // Trailing NUL characters are trimmed from the name before the empty
                        // check, so a name made only of NULs counts as corrupt.
                        var name = reader.ReadString().TrimEnd((char)0);

                        if (parentId == "" || name == "")
                            throw new CorruptMapException();

                        // The parent must also parse as a GUID; the Guid is built only to throw
                        // when it does not.
                        new Guid(parentId);

                        if (version == 2 && !GardaliaFileData.ValidateMapEntry(stream))
                            throw new CorruptMapException();

                        var data = new IntegrityData(id, parentId, name, deleted);
                        // Dictionary.Add throws on an id already present. Because the comparer
                        // ignores case, two file names differing only in case would collide, and
                        // the second file would be deleted.
                        if (inBackup)
                            _backupMaps.Add(id, data);
                        else
                            _briefcaseMaps.Add(id, data);

                        stream.Close();
                    }
                }
            }
            catch (Exception ex)
            {
				LogEvent(string.Format("An error occurred loading '{0}', Removing\r\n{1}", path, ex.Message));
				if (System.IO.File.Exists(path))
					System.IO.File.Delete(path);

            }
        }
        #endregion

        /// <summary>
        /// Mutable record of one map entry. The five-argument constructor takes a type; otherwise
        /// Type is Unknown. IsDuplicate and Uploaded start as false and true, and neither
        /// constructor sets them.
        /// </summary>
        protected class IntegrityData
        {
            public IntegrityData(string id, string parentid, string name, bool deleted)
            {
                ID = id;
                ParentId = parentid;
                Name = name;
                Deleted = deleted;
                this.Type = FileType.Unknown;
            }
            public IntegrityData(string id, string parentid, string name, bool deleted, FileType type)
            {
                ID = id;
                ParentId = parentid;
                Name = name;
                Deleted = deleted;
                this.Type = type;
            }

            public string ID;
            public string ParentId;
            public string Name;
            public bool Deleted;
            public FileType Type;
            public bool IsDuplicate = false;
            public bool Uploaded = true;
        }

    }
}
