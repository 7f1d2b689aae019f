namespace Gardalia.Objects
{
    using System;
    using System.IO;

    /// <summary>
    /// Defines a file in the central content database
    /// </summary>
    public class ConflictFile
    {
        /// <summary>
        /// Holds one side of a conflict. It is built either from local client data or from a server
        /// File, and can be turned back into a File.
        /// </summary>
        private long _dataid;
        private byte[] _rowversion;
        private long _updatedbyclientid;
        private DateTime _creationtime;
        private bool _readonly;
        private bool _hidden;
        private DateTime _deleteddate;
        private long _addedby;
        private long _shareid;
        private string _path;
        private bool _isbackup;

        /// <summary>
        /// Gets a value indicating whether this is a file
        /// </summary>
        /// <value><c>true</c> if file; otherwise, <c>false</c>.</value>
        public bool IsFile
        {
            // IsFile and IsFolder are both derived from Type, so setting Type changes both.
            get { return _type == FileType.File; }
        }

        /// <summary>
        /// Gets a value indicating whether this is a folder
        /// </summary>
        /// <value><c>true</c> if folder; otherwise, <c>false</c>.</value>
        public bool IsFolder
        {
            get { return _type == FileType.Folder; }
        }

        /// <summary>
        /// Gets a value indicating whether this instance is backup.
        /// </summary>
        /// <value><c>true</c> if this instance is backup; otherwise, <c>false</c>.</value>
        public bool IsBackup
        {
            get { return _isbackup; }
            set { _isbackup = value; }
        }

        /// <summary>
        /// The file's Id
        /// </summary>
        public string Id
        {
            get { return _id; }
            set { _id = value; }
        }

        /// <summary>
        /// The parent Id.
        /// </summary>
        /// <value>The parent id.</value>
        public string ParentId
        {
            get { return _parentid; }
            set { _parentid = value; }
        }

        /// <summary>
        /// The file's friendly name
        /// </summary>
        public string Name
        {
            get { return _name; }
            set { _name = value; }
        }

        /// <summary>
        /// Defines whether this is a file or a folder
        /// </summary>
        public FileType Type
        {
            get { return _type; }
            set { _type = value; }
        }

        /// <summary>
        /// The Id of the file's data within the content store
        /// </summary>
        public long DataId
        {
            get { return _dataid; }
            set { _dataid = value; }
        }

        /// <summary>
        /// The current row version of this file
        /// </summary>
        public byte[] RowVersion
        {
            get { return _rowversion; }
            set { _rowversion = value; }
        }

        /// <summary>
        /// The Id of the client that last updated this file
        /// </summary>
        public long UpdatedByClientId
        {
            get { return _updatedbyclientid; }
            set { _updatedbyclientid = value; }
        }

        /// <summary>
        /// The date the file was added
        /// </summary>
        public DateTime CreationTime
        {
            get { return _creationtime; }
            set { _creationtime = value; }
        }

        /// <summary>
        /// Whether the file is read only or not
        /// </summary>
        public bool ReadOnly
        {
            get { return _readonly; }
            set { _readonly = value; }
        }

        /// <summary>
        /// Whether the file is hidden or not
        /// </summary>
        public bool Hidden
        {
            get { return _hidden; }
            set { _hidden = value; }
        }

        /// <summary>
        /// The date the file was deleted (or max date if the file has not been deleted)
        /// </summary>
        public DateTime DeletedDate
        {
            get { return _deleteddate; }
            set { _deleteddate = value; }
        }

        /// <summary>
        /// The Id of the file's owner
        /// </summary>
        public long AddedBy
        {
            get { return _addedby; }
            set { _addedby = value; }
        }

        /// <summary>
        /// The id of the share this is in
        /// </summary>
        /// <value>The share id.</value>
        public long ShareId
        {
            get { return _shareid; }
            set { _shareid = value; }
        }

        /// <summary>
        /// The path to the file from the share
        /// </summary>
        /// <value>The path.</value>
        public string Path
        {
            get { return _path; }
            set { _path = value; }
        }

        /// <summary>
        /// Gets the share type.
        /// </summary>
        /// <value>The type of the share.</value>
        public ShareType ShareType
        {
            get { return _sharetype; }
            set { _sharetype = value; }
        }

        #region Private fields

        /// <summary>
        /// Internal, so code in the same assembly can set the id without the property. The id,
        /// parent id and name start empty, so an instance from the parameterless constructor has
        /// non-null strings there.
        /// </summary>
        internal string _id = string.Empty;
        private ShareType _sharetype;
        private FileType _type;
        private string _parentid = string.Empty;
        private string _name = string.Empty;

        #endregion

        /// <summary>
        /// Initializes a new instance of the <see cref="ConflictFile"/> class.
        /// </summary>
        public ConflictFile() { }

        /// <summary>
        /// Initializes a new instance of the <see cref="ConflictFile"/> class.
        /// </summary>
        /// <param name="clientFile">The file.</param>
        public ConflictFile(GardaliaFileData clientFile)
        {
            // Builds the local side of a conflict. Path, share type and backup flag come straight
            // from the client record.
            this._id = clientFile.Id;
            this._parentid = clientFile.ParentId;
            this._name = clientFile.FileName;
            this._type = clientFile.Type;
            this._dataid = clientFile.DataId;
            this._rowversion = clientFile.RowVersion;
            this._readonly = clientFile.ReadOnly;
            this._hidden = clientFile.Hidden;
            this._shareid = clientFile.ShareId;
            this._parentid = clientFile.ParentId;
            this._path = clientFile.Path;
            this._sharetype = clientFile.ShareType;
            this._isbackup = clientFile.Backup;

            // Values the client record does not supply are defaulted: no updating client, no
            // owner, and a CreationTime of DateTime.MinValue.
            this._updatedbyclientid = 0;
            this._creationtime = DateTime.MinValue;
            // A file that is not deleted gets DateTime.MinValue. A deleted one is stamped with the
            // local time at construction, not the time it was actually deleted.
            this._deleteddate = (clientFile.Deleted == true) ? DateTime.Now : DateTime.MinValue;
            this._addedby = 0;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ConflictFile"/> class.
        /// </summary>
        /// <param name="serverFile">The server file.</param>
        /// <param name="serverPath">The server path.</param>
        public ConflictFile(File serverFile, string serverPath)
        {
            // Builds the server side. The path comes from serverPath rather than from serverFile.
            this._id = serverFile.Id;
            this._parentid = serverFile.ParentId;
            this._name = serverFile.Name;
            this._type = serverFile.Type;
            this._dataid = serverFile.DataId;
            this._rowversion = serverFile.RowVersion;
            this._readonly = serverFile.ReadOnly;
            this._hidden = serverFile.Hidden;
            this._shareid = serverFile.ShareId;
            this._path = serverPath;

            this._updatedbyclientid = serverFile.UpdatedByClientId;
            this._creationtime = serverFile.CreationTime;
            this._deleteddate = serverFile.DeletedDate;
            this._addedby = serverFile.AddedBy;
            this._sharetype = serverFile.ShareType;
            this._isbackup = serverFile.Backup;
        }

        /// <summary>
        /// Clones this instance.
        /// </summary>
        /// <returns></returns>
        public ConflictFile Clone()
        {
            // Shallow copy: RowVersion refers to the same array in both instances, so changing its
            // bytes affects the original too.
            ConflictFile clone = new ConflictFile();

            clone.Id = this._id;
            clone.AddedBy = this.AddedBy;
            clone.CreationTime = this.CreationTime;
            clone.DataId = this.DataId;
            clone.DeletedDate = this.DeletedDate;
            clone.Hidden = this.Hidden;
            clone.Name = this.Name;
            clone.ParentId = this.ParentId;
            clone.Path = this.Path;
            clone.ReadOnly = this.ReadOnly;
            clone.ShareId = this.ShareId;
            clone.Type = this.Type;
            clone.UpdatedByClientId = this.UpdatedByClientId;
            clone.RowVersion = this.RowVersion;
            clone.ShareType = this.ShareType;
            clone._isbackup = this.IsBackup;

            return clone;
        }

        /// <summary>
        /// Returns a File object from this instance's data
        /// </summary>
        /// <returns></returns>
        public File ToFile()
        {
            // Id is passed through the File constructor. Path is not carried over to the File, so
            // a round trip through ToFile loses it.
            File file = new File(this.Id);

            file.AddedBy = this.AddedBy;
            file.CreationTime = this.CreationTime;
            file.DataId = this.DataId;
            file.DeletedDate = this.DeletedDate;
            file.Hidden = this.Hidden;
            file.Name = this.Name;
            file.ParentId = this.ParentId;
            file.ReadOnly = this.ReadOnly;
            file.ShareId = this.ShareId;
            file.Type = this.Type;
            file.UpdatedByClientId = this.UpdatedByClientId;
            // The row version array is shared with the returned File, not copied.
            file.RowVersion = this.RowVersion;
            file.ShareType = this.ShareType;
            file.Backup = this._isbackup;

            return file;
        }
    }
}
