using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Gardalia.Objects
{
    /// <summary>
    /// The local metadata of one item of the drive or of a backup: a row of the Files table with
    /// its change log. Each setter records the changed column, so the metadata handler writes only
    /// what changed (GetChanges, ClearDirtyFlags); an item not yet in the table IsNew.
    /// The map and meta entries are the binary form of the older file-based store (version 2),
    /// still used to send an item's metadata to the service.
    /// </summary>
    public class GardaliaFileData
    {
        const short ENTRY_VERSION = 2;

        readonly Dictionary<string, object> _dirty = new Dictionary<string, object>();
        readonly List<Change> _changelog = new List<Change>();
        readonly object _sync = new object();
        bool _isnew = true;

        string _id, _parentid, _filename, _hash;
        FileType _type;
        bool _duplicate, _downloading, _online, _readonly, _hidden, _temporary, _uploading, _deleted, _donttransfer, _backup;
        byte[] _rowversion = new byte[8];
        DownloadPreference _downloadpref;
        long _shareid, _size, _dataid, _fullchecksum;
        ulong _checksum;
        ShareType _sharetype;
        DateTime _modified = DateTime.MinValue, _created = DateTime.MinValue, _accessed = DateTime.MinValue;
        int _encryption;

        #region Constructors

        public GardaliaFileData(string path, string id)
            : this(path, System.IO.Path.GetFileName(path), id)
        {
        }

        public GardaliaFileData(string path, string filename, string id)
        {
            Path = path;
            _filename = filename;
            _id = id;
            _parentid = string.Empty;
        }

        /// <summary>
        /// An item as read from the Files table (column name to value).
        /// </summary>
        public GardaliaFileData(Dictionary<string, object> row, string path)
        {
            Path = path;
            _id = IdText(row["Id"]);
            _parentid = IdText(row["ParentId"]);
            _filename = row["FileName"].ToString();
            _duplicate = Convert.ToBoolean(row["Duplicate"]);
            _rowversion = row["RowVersion"] as byte[] ?? new byte[8];
            _type = (FileType)Convert.ToInt16(row["Type"]);
            _downloading = Convert.ToBoolean(row["Downloading"]);
            _online = Convert.ToBoolean(row["Online"]);
            _readonly = Convert.ToBoolean(row["ReadOnly"]);
            _hidden = Convert.ToBoolean(row["Hidden"]);
            _temporary = Convert.ToBoolean(row["Temporary"]);
            _uploading = Convert.ToBoolean(row["Uploading"]);
            _deleted = Convert.ToInt64(row["Deleted"]) != 0;
            _donttransfer = Convert.ToBoolean(row["DontTransfer"]);
            _backup = Convert.ToBoolean(row["Backup"]);
            _downloadpref = (DownloadPreference)Convert.ToInt16(row["DownloadPref"]);
            _shareid = Convert.ToInt64(row["ShareId"]);
            _sharetype = (ShareType)Convert.ToInt16(row["ShareType"]);
            _size = Convert.ToInt64(row["Size"]);
            _hash = row["Hash"] is DBNull || row["Hash"] == null ? null : row["Hash"].ToString();
            _dataid = Convert.ToInt64(row["DataId"]);
            _checksum = unchecked((ulong)Convert.ToInt64(row["Checksum"]));
            _modified = FromFileTime(Convert.ToInt64(row["ModifiedDate"]));
            _created = FromFileTime(Convert.ToInt64(row["CreationDate"]));
            _accessed = FromFileTime(Convert.ToInt64(row["LastAccessDate"]));
            _fullchecksum = Convert.ToInt64(row["FullChecksum"]);
            _encryption = Convert.ToInt32(row["Encrypted"]);
            _isnew = false;
        }

        /// <summary>
        /// An item read from its map entry (version 2) in the file-based store.
        /// </summary>
        public GardaliaFileData(string id, byte[] mapData, string path)
        {
            Path = path;
            _id = id;
            using (MemoryStream ms = new MemoryStream(mapData))
            using (BinaryReader reader = new BinaryReader(ms, Encoding.Unicode))
            {
                if (reader.ReadInt16() != ENTRY_VERSION)
                    throw new InvalidDataException("Unknown map entry version");
                _deleted = reader.ReadBoolean();
                _downloading = reader.ReadBoolean();
                _uploading = reader.ReadBoolean();
                _duplicate = reader.ReadBoolean();
                _rowversion = reader.ReadBytes(8);
                _type = (FileType)reader.ReadInt16();
                _readonly = reader.ReadBoolean();
                _dataid = reader.ReadInt64();
                _size = reader.ReadInt64();
                _shareid = reader.ReadInt64();
                _sharetype = (ShareType)reader.ReadInt16();
                _downloadpref = (DownloadPreference)reader.ReadInt16();
                _encryption = reader.ReadInt32();
                _parentid = reader.ReadString();
                _filename = reader.ReadString().TrimEnd('\0');
                ReadTail(reader, ms, this);
            }
        }

        public static GardaliaFileData CreateNewFileDataForPath(string path)
        {
            return new GardaliaFileData(path, Guid.NewGuid().ToString("N"));
        }

        #endregion

        #region Columns

        public string Id { get { return _id; } set { Set(ref _id, value, "Id", value); } }
        public string ParentId { get { return _parentid; } set { Set(ref _parentid, value, "ParentId", value); } }
        public string FileName { get { return _filename; } set { Set(ref _filename, value, "FileName", value); } }
        public FileType Type { get { return _type; } set { Set(ref _type, value, "Type", (short)value); } }
        public bool Duplicate { get { return _duplicate; } set { Set(ref _duplicate, value, "Duplicate", value); } }
        public byte[] RowVersion { get { return _rowversion; } set { Set(ref _rowversion, value, "RowVersion", value); } }
        public bool Downloading { get { return _downloading; } set { Set(ref _downloading, value, "Downloading", value); } }
        public bool Online { get { return _online; } set { Set(ref _online, value, "Online", value); } }
        public bool ReadOnly { get { return _readonly; } set { Set(ref _readonly, value, "Readonly", value); } }
        public bool Hidden { get { return _hidden; } set { Set(ref _hidden, value, "Hidden", value); } }
        public bool Temporary { get { return _temporary; } set { Set(ref _temporary, value, "Temporary", value); } }
        public bool Uploading { get { return _uploading; } set { Set(ref _uploading, value, "Uploading", value); } }
        public bool Deleted { get { return _deleted; } set { Set(ref _deleted, value, "Deleted", value); } }
        public bool DontTransfer { get { return _donttransfer; } set { Set(ref _donttransfer, value, "DontTransfer", value); } }
        public bool Backup { get { return _backup; } set { Set(ref _backup, value, "Backup", value); } }
        public DownloadPreference DownloadPref { get { return _downloadpref; } set { Set(ref _downloadpref, value, "DownloadPref", (short)value); } }
        public long ShareId { get { return _shareid; } set { Set(ref _shareid, value, "ShareId", value); } }
        public ShareType ShareType { get { return _sharetype; } set { Set(ref _sharetype, value, "ShareType", (short)value); } }
        public long Size { get { return _size; } set { Set(ref _size, value, "Size", value); } }
        public string Hash { get { return _hash; } set { Set(ref _hash, value, "Hash", value); } }
        public long DataId { get { return _dataid; } set { Set(ref _dataid, value, "DataId", value); } }
        public ulong Checksum { get { return _checksum; } set { Set(ref _checksum, value, "Checksum", unchecked((long)value)); } }
        public long FullChecksum { get { return _fullchecksum; } set { Set(ref _fullchecksum, value, "FullChecksum", value); } }
        public DateTime ModifiedDate { get { return _modified; } set { Set(ref _modified, value, "ModifiedDate", ToFileTime(value)); } }
        public DateTime CreationDate { get { return _created; } set { Set(ref _created, value, "CreationDate", ToFileTime(value)); } }
        public DateTime LastAccessDate { get { return _accessed; } set { Set(ref _accessed, value, "LastAccessDate", ToFileTime(value)); } }
        /// <summary>
        /// 1 when the local data file is encrypted, 0 when it is not.
        /// </summary>
        public int Encryption { get { return _encryption; } set { Set(ref _encryption, value, "Encrypted", value); } }

        #endregion

        #region Derived and local state

        /// <summary>
        /// The path relative to the root of the drive or of the backup, name included.
        /// </summary>
        public string Path { get; set; }
        public string FullDataPath { get; set; }
        public string FullMapPath { get; set; }
        public string FullMetaPath { get; set; }
        /// <summary>
        /// Set on an item converted from an older store, so that it is written at once.
        /// </summary>
        public bool VersionUpdate { get; set; }

        public bool Encrypted { get { return _encryption != 0; } }
        public bool IsFile { get { return _type == FileType.File; } }
        public bool IsFolder { get { return _type == FileType.Folder; } }
        public bool Shared { get { return _sharetype != ShareType.None; } }
        public bool IsNew { get { return _isnew; } }

        public bool Dirty
        {
            get { lock (_sync) return _dirty.Count > 0; }
        }

        #endregion

        #region Change log

        public Change[] ChangeLog
        {
            get { lock (_sync) return _changelog.ToArray(); }
        }

        /// <summary>
        /// The changes still to be processed.
        /// </summary>
        public Change[] ActiveChangeLog
        {
            get { lock (_sync) return _changelog.FindAll(c => !c.Processed).ToArray(); }
        }

        public bool HasChanged
        {
            get { lock (_sync) return _changelog.Exists(c => !c.Processed && c.Type != ChangeType.Download); }
        }

        public bool HasStructureChanged
        {
            get { lock (_sync) return _changelog.Exists(c => !c.Processed && c.IsStructural); }
        }

        /// <summary>
        /// True when the item stands on the server as it stands here: no structural change (create,
        /// move, rename, delete) waits to be sent, and an item made on the drive (New) has been
        /// inserted. Contents and uploads may still be pending.
        /// </summary>
        public bool IsSynced
        {
            get { return !HasStructureChanged && !ChangeLogContains(ChangeType.New); }
        }

        public void LogChange(Change change)
        {
            lock (_sync)
            {
                _changelog.Add(change);
                MarkChangeLogDirty();
            }
        }

        public bool ChangeLogContains(ChangeType type)
        {
            return FindFirstChangeType(type) != null;
        }

        public Change FindFirstChangeType(ChangeType type)
        {
            lock (_sync) return _changelog.Find(c => c.Type == type && !c.Processed);
        }

        public void RemoveFirstChangeType(ChangeType type)
        {
            lock (_sync)
            {
                int index = _changelog.FindIndex(c => c.Type == type);
                if (index < 0) return;
                _changelog.RemoveAt(index);
                MarkChangeLogDirty();
            }
        }

        public void RemoveAllChangeTypes(ChangeType type)
        {
            lock (_sync)
            {
                if (_changelog.RemoveAll(c => c.Type == type) > 0)
                    MarkChangeLogDirty();
            }
        }

        public void ClearChangeLog()
        {
            lock (_sync)
            {
                _changelog.Clear();
                MarkChangeLogDirty();
            }
        }

        /// <summary>
        /// Makes the next write replace the stored change log.
        /// </summary>
        public void MarkChangeLogDirty()
        {
            lock (_sync) _dirty["ChangeLog"] = null;
        }

        /// <summary>
        /// The name before the first rename still in the log, else the current name.
        /// </summary>
        public string GetPreviousName()
        {
            lock (_sync)
            {
                Change rename = _changelog.Find(c => (c.Type == ChangeType.Rename || c.Type == ChangeType.Move) && !string.IsNullOrEmpty(c.OldName));
                return rename != null ? rename.OldName : _filename;
            }
        }

        /// <summary>
        /// Loads the change log from ChangeLogs rows (Type, OldName, OldParentId).
        /// </summary>
        public void SetChangeLog(List<Dictionary<string, object>> rows)
        {
            lock (_sync)
            {
                _changelog.Clear();
                foreach (Dictionary<string, object> row in rows)
                    _changelog.Add(new Change((ChangeType)Convert.ToInt16(row["Type"]), Text(row["OldName"]), Text(row["OldParentId"])));
            }
        }

        #endregion

        #region Dirty tracking

        /// <summary>
        /// The changed columns with their stored values. With forDatabase, Deleted is given as the
        /// FILETIME of the deletion (0 for a live item), as the column holds it.
        /// </summary>
        public Dictionary<string, object> GetChanges(bool forDatabase)
        {
            lock (_sync)
            {
                Dictionary<string, object> changes = new Dictionary<string, object>(_dirty);
                // Only the changes still pending are stored; processed ones are done with.
                if (changes.ContainsKey("ChangeLog"))
                    changes["ChangeLog"] = _changelog.FindAll(c => !c.Processed).ToArray();
                if (forDatabase && changes.ContainsKey("Deleted"))
                    changes["Deleted"] = _deleted ? DateTime.Now.ToFileTimeUtc() : 0L;
                return changes;
            }
        }

        public Dictionary<string, object> GetChanges()
        {
            return GetChanges(false);
        }

        /// <summary>
        /// Called once the given changes are stored; null means the whole item was written.
        /// A column changed again since GetChanges stays dirty.
        /// </summary>
        public void ClearDirtyFlags(Dictionary<string, object> written)
        {
            lock (_sync)
            {
                _isnew = false;
                if (written == null)
                {
                    _dirty.Clear();
                    return;
                }
                foreach (KeyValuePair<string, object> change in written)
                {
                    object current;
                    if (!_dirty.TryGetValue(change.Key, out current)) continue;
                    if (change.Key == "ChangeLog" || change.Key == "Deleted" || Equals(current, change.Value) ||
                        (current is byte[] && change.Value is byte[] && RowVersionsMatch((byte[])current, (byte[])change.Value)))
                        _dirty.Remove(change.Key);
                }
            }
        }

        void Set<T>(ref T field, T value, string column, object stored)
        {
            lock (_sync)
            {
                if (EqualityComparer<T>.Default.Equals(field, value)) return;
                field = value;
                _dirty[column] = stored;
            }
        }

        /// <summary>
        /// Takes every column value and the change log of another copy of the same item.
        /// </summary>
        public void UpdateWith(GardaliaFileData other)
        {
            if (other == null || ReferenceEquals(other, this)) return;
            Id = other.Id;
            ParentId = other.ParentId;
            FileName = other.FileName;
            Type = other.Type;
            Duplicate = other.Duplicate;
            RowVersion = other.RowVersion;
            Downloading = other.Downloading;
            Online = other.Online;
            ReadOnly = other.ReadOnly;
            Hidden = other.Hidden;
            Temporary = other.Temporary;
            Uploading = other.Uploading;
            Deleted = other.Deleted;
            DontTransfer = other.DontTransfer;
            Backup = other.Backup;
            DownloadPref = other.DownloadPref;
            ShareId = other.ShareId;
            ShareType = other.ShareType;
            Size = other.Size;
            Hash = other.Hash;
            DataId = other.DataId;
            Checksum = other.Checksum;
            FullChecksum = other.FullChecksum;
            ModifiedDate = other.ModifiedDate;
            CreationDate = other.CreationDate;
            LastAccessDate = other.LastAccessDate;
            Encryption = other.Encryption;
            Path = other.Path;
            FullDataPath = other.FullDataPath;
            FullMapPath = other.FullMapPath;
            FullMetaPath = other.FullMetaPath;
            Change[] changes = other.ChangeLog;
            lock (_sync)
            {
                _changelog.Clear();
                _changelog.AddRange(changes);
                MarkChangeLogDirty();
            }
        }

        #endregion

        #region Map and meta entries (version 2)

        /// <summary>
        /// Map entry: int16 version, bools deleted, downloading, uploading, duplicate, 8 bytes row
        /// version, int16 type, bool read-only, int64 data id, size and share id, int16 share type
        /// and download preference, int32 encryption (49 bytes), then the parent id and the name.
        /// The hash and the change log (int16 type, old name, old parent id) follow it.
        /// </summary>
        public static byte[] CreateMapEntry(string parentid, string filename, bool downloading, FileType type)
        {
            GardaliaFileData data = new GardaliaFileData(filename, filename, null) { ParentId = parentid, Downloading = downloading, Type = type };
            using (MemoryStream ms = new MemoryStream())
            {
                using (BinaryWriter writer = new BinaryWriter(ms, Encoding.Unicode))
                    data.WriteMapHead(writer);
                return ms.ToArray();
            }
        }

        public void WriteMapEntry(Stream stream)
        {
            BinaryWriter writer = new BinaryWriter(stream, Encoding.Unicode);
            WriteMapHead(writer);
            writer.Write(_hash ?? string.Empty);
            foreach (Change change in ChangeLog)
            {
                writer.Write((short)change.Type);
                writer.Write(change.OldName ?? string.Empty);
                writer.Write(change.OldParentId ?? string.Empty);
            }
            writer.Flush();
        }

        void WriteMapHead(BinaryWriter writer)
        {
            writer.Write(ENTRY_VERSION);
            writer.Write(_deleted);
            writer.Write(_downloading);
            writer.Write(_uploading);
            writer.Write(_duplicate);
            writer.Write(_rowversion ?? new byte[8], 0, 8);
            writer.Write((short)_type);
            writer.Write(_readonly);
            writer.Write(_dataid);
            writer.Write(_size);
            writer.Write(_shareid);
            writer.Write((short)_sharetype);
            writer.Write((short)_downloadpref);
            writer.Write(_encryption);
            writer.Write(_parentid ?? string.Empty);
            writer.Write(_filename ?? string.Empty);
        }

        /// <summary>
        /// Reads the hash and the change log after the name; false when they are malformed.
        /// </summary>
        public static bool ValidateMapEntry(Stream stream)
        {
            try
            {
                using (BinaryReader reader = new BinaryReader(new NonClosingStream(stream), Encoding.Unicode))
                    return ReadTail(reader, stream, null);
            }
            catch (Exception)
            {
                return false;
            }
        }

        static bool ReadTail(BinaryReader reader, Stream stream, GardaliaFileData target)
        {
            if (stream.Position >= stream.Length) return true;
            string hash = reader.ReadString();
            if (target != null) target._hash = hash.Length == 0 ? null : hash;
            while (stream.Position < stream.Length)
            {
                short type = reader.ReadInt16();
                string oldname = reader.ReadString();
                string oldparent = reader.ReadString();
                if (!Enum.IsDefined(typeof(ChangeType), (int)type)) return false;
                if (target != null) target._changelog.Add(new Change((ChangeType)type, oldname, oldparent));
            }
            return true;
        }

        /// <summary>
        /// Meta entry: int16 version, bools downloading, online, read-only, hidden, uploading,
        /// int16 download preference, int64 share id, int16 share type, int64 data id and size,
        /// uint64 checksum, FILETIMEs modified, created and accessed, bool temporary (68 bytes),
        /// then the id, the hash, the full checksum and the encryption.
        /// </summary>
        public void WriteMetaData(Stream stream)
        {
            BinaryWriter writer = new BinaryWriter(stream, Encoding.Unicode);
            writer.Write(ENTRY_VERSION);
            writer.Write(_downloading);
            writer.Write(_online);
            writer.Write(_readonly);
            writer.Write(_hidden);
            writer.Write(_uploading);
            writer.Write((short)_downloadpref);
            writer.Write(_shareid);
            writer.Write((short)_sharetype);
            writer.Write(_dataid);
            writer.Write(_size);
            writer.Write(_checksum);
            writer.Write(ToFileTime(_modified));
            writer.Write(ToFileTime(_created));
            writer.Write(ToFileTime(_accessed));
            writer.Write(_temporary);
            writer.Write(_id ?? string.Empty);
            writer.Write(_hash ?? string.Empty);
            writer.Write(_fullchecksum);
            writer.Write(_encryption);
            writer.Flush();
        }

        public void SetMetaData(byte[] meta)
        {
            using (MemoryStream ms = new MemoryStream(meta))
            using (BinaryReader reader = new BinaryReader(ms, Encoding.Unicode))
            {
                if (reader.ReadInt16() != ENTRY_VERSION)
                {
                    Gardalia.Factory.MetadataConverter.SetMetadataVersion1(this, meta);
                    return;
                }
                Downloading = reader.ReadBoolean();
                Online = reader.ReadBoolean();
                ReadOnly = reader.ReadBoolean();
                Hidden = reader.ReadBoolean();
                Uploading = reader.ReadBoolean();
                DownloadPref = (DownloadPreference)reader.ReadInt16();
                ShareId = reader.ReadInt64();
                ShareType = (ShareType)reader.ReadInt16();
                DataId = reader.ReadInt64();
                Size = reader.ReadInt64();
                Checksum = reader.ReadUInt64();
                ModifiedDate = FromFileTime(reader.ReadInt64());
                CreationDate = FromFileTime(reader.ReadInt64());
                LastAccessDate = FromFileTime(reader.ReadInt64());
                Temporary = reader.ReadBoolean();
                reader.ReadString();
                string hash = reader.ReadString();
                Hash = hash.Length == 0 ? null : hash;
                FullChecksum = reader.ReadInt64();
                Encryption = reader.ReadInt32();
            }
        }

        /// <summary>
        /// Reads what follows the id of a meta entry; false when it is malformed or cut short.
        /// </summary>
        public static bool ValidateMetaEntry(Stream stream)
        {
            try
            {
                using (BinaryReader reader = new BinaryReader(new NonClosingStream(stream), Encoding.Unicode))
                {
                    reader.ReadString();
                    reader.ReadInt64();
                    reader.ReadInt32();
                    return stream.Position == stream.Length;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// What opening the meta name of an item on the drive reads: its meta entry, with the
        /// item marked read-only inside a retained team folder.
        /// </summary>
        public void WriteExtensionMetaData(Stream stream, bool retainedTeamFolder)
        {
            bool readOnly = _readonly;
            _readonly = readOnly || retainedTeamFolder;
            try
            {
                WriteMetaData(stream);
            }
            finally
            {
                _readonly = readOnly;
            }
        }

        #endregion

        public static bool RowVersionsMatch(byte[] first, byte[] second)
        {
            if (first == null || second == null) return first == second;
            if (first.Length != second.Length) return false;
            for (int i = 0; i < first.Length; i++)
                if (first[i] != second[i]) return false;
            return true;
        }

        public override string ToString()
        {
            return string.Format("{0} ({1})", Path, _id);
        }

        static string IdText(object value)
        {
            return value is Guid ? ((Guid)value).ToString("N") : new Guid(value.ToString()).ToString("N");
        }

        static string Text(object value)
        {
            return value == null || value is DBNull ? string.Empty : value.ToString();
        }

        static DateTime FromFileTime(long filetime)
        {
            return filetime == 0 ? DateTime.MinValue : DateTime.FromFileTimeUtc(filetime);
        }

        static long ToFileTime(DateTime value)
        {
            return value == DateTime.MinValue ? 0L : value.ToFileTimeUtc();
        }

        /// <summary>
        /// Lets a reader be disposed without closing the stream it reads.
        /// </summary>
        class NonClosingStream : Stream
        {
            readonly Stream _inner;
            public NonClosingStream(Stream inner) { _inner = inner; }
            public override bool CanRead { get { return _inner.CanRead; } }
            public override bool CanSeek { get { return _inner.CanSeek; } }
            public override bool CanWrite { get { return false; } }
            public override long Length { get { return _inner.Length; } }
            public override long Position { get { return _inner.Position; } set { _inner.Position = value; } }
            public override void Flush() { }
            public override int Read(byte[] buffer, int offset, int count) { return _inner.Read(buffer, offset, count); }
            public override long Seek(long offset, SeekOrigin origin) { return _inner.Seek(offset, origin); }
            public override void SetLength(long value) { throw new NotSupportedException(); }
            public override void Write(byte[] buffer, int offset, int count) { throw new NotSupportedException(); }
        }
    }
}
