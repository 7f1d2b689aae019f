/*
 * Abstract base for integrity-check handlers over SQLite metadata: subclasses supply the check
 * steps, and this base holds shared state and passes progress, status, log and server queries to
 * event subscribers. The base never fills _datamap; it only reads it back through
 * GetUploadedDataIds and SetInvalidDataIds. Abort only sets a flag, so a running check stops only
 * where subclass code polls Aborted. Helpers that must return data or send updates throw when no
 * subscriber is attached, while the notification helpers silently do nothing.
 */
using System;
using System.Collections.Generic;
using Gardalia.Interfaces;
using Gardalia.Objects;
using Gardalia.Common;

namespace Gardalia.Factory.Metadata
{
    public abstract class SQLiteIntegrityHandlerBase : IIntegrityCheckHandler
    {
        
        protected List<Gardalia.Objects.IntegrityFix> _fixes = new List<Gardalia.Objects.IntegrityFix>();
        protected List<string> _lostfiles = new List<string>();
        protected readonly SQLiteMetaHandler _metadataHandler;
        /// <summary>
        /// Volatile so a write made by Abort on one thread is seen by a check running on another
        /// thread without locking.
        /// </summary>
        protected volatile bool _aborted;
        protected readonly IUserSession _userSession;
        /// <summary>
        /// Maps a data id to the local paths that share it; a null or empty list is tolerated and
        /// skipped by SetInvalidDataIds.
        /// </summary>
        protected Dictionary<long, List<string>> _datamap = new Dictionary<long, List<string>>();

        #region IIntegrityCheckHandler Members
        public abstract bool Initialised { get; }

        public abstract void StartIntegrityCheck();

        public abstract void PrepareServerItems(int filecount);

        public abstract void AddFileId(FileId file);

        public abstract void AddFileId(FileId file, bool uploaded, string rootid);

        public abstract void PerformIntegrityCheck();

        public List<IntegrityFix> Fixes 
        { 
            get {  return _fixes; }
        }

        public List<string> LostFiles 
        {
            get { return _lostfiles; }
        }

        public event Action<int> OnUpdateProgress;

        public event Action<string> OnUpdateStatus;

        public event Action<string> OnLogEvent;

        public event GetFileDetailsDelegate OnGetFileDetails;

        public event TransmitUpdateDelegate OnTransmitUpdate;

        public event GetChildItemsDelegate OnGetChildItems;

        public event Action<bool> OnSetUnknownProgress;

        public event GetString<string> OnGetResourceString;
        #endregion

        /// <summary>
        /// One metadata row used during a check; RootId starts empty, Uploaded starts true and
        /// RowVersion starts as an empty array rather than null.
        /// </summary>
        protected class IntegrityData
        {
            public string ID;
            public string ParentId;
            public string Name;
            public bool Deleted;
            public FileType Type;
            public String RootId = String.Empty;
            public Boolean IsDuplicate = false;
            public bool Uploaded = true;
            public byte[] RowVersion = new byte[0];
            
            public IntegrityData(string id, string parentid, String name, bool deleted)
            {
                ID = id;
                ParentId = parentid;
                Name = name;
                Deleted = deleted;
                Type = FileType.Unknown;
            }

            /// <summary>
            /// RowVersion is stored as given, so passing null here replaces the empty-array
            /// default.
            /// </summary>
            public IntegrityData(string id, string parentid, String name, bool deleted, FileType type, byte[] rowversion)
            {
                ID = id;
                ParentId = parentid;
                Name = name;
                Deleted = deleted;
                Type = type;
                RowVersion = rowversion;
            }
        }

        protected SQLiteIntegrityHandlerBase(IUserSession userSession, SQLiteMetaHandler metaHandler)
        {
            _userSession = userSession;
            _metadataHandler = metaHandler;
        }

        public bool Aborted { get { return _aborted; } }

        public List<Int64> GetUploadedDataIds()
        {
            // Returns a new list of the keys, so changes the caller makes to it do not touch
            // _datamap.
            return new List<long>(_datamap.Keys);
        }

        /// <summary>
        /// Ids missing from the map or with no paths are skipped, and every path of a matching id
        /// yields its own pair, so id 7 with two paths gives two entries. A path whose load throws
        /// is logged and left out, so the result can be shorter than the paths, and an id repeated
        /// in the input is paired again.
        /// </summary>
        public List<KeyValuePair<GardaliaFileData, Int64>> SetInvalidDataIds(List<Int64> dataids)
        {
            List<KeyValuePair<GardaliaFileData, Int64>> ret = new List<KeyValuePair<GardaliaFileData, long>>();
            foreach (Int64 id in dataids)
            {
                if (!_datamap.ContainsKey(id)) continue;

                List<String> pathlist = _datamap[id];
                if (pathlist == null || pathlist.Count == 0) continue;
                    
                foreach (String path in pathlist)
                {
                    try
                    {
                        GardaliaFileData data = _metadataHandler.LoadFileData(path);
                        ret.Add(new KeyValuePair<GardaliaFileData, long>(data, id));
                    }
                    catch (Exception err)
                    {
                        LogEvent(err.ToString());
                    }
                }
            }
            return ret;
        }

        public virtual void SetTeamFolderPermissions(List<TeamFolderMapping> mappings)
        {
            // unimplemented by default
        }

        public void Abort()
        {
            _aborted = true;
        }
                
        protected string GetResourceString(string PropertyName, string DefaultValue)
        {
            // With no subscriber the caller's default is used, so text lookups never fail.
            if (OnGetResourceString != null) return OnGetResourceString(PropertyName, DefaultValue);

            return DefaultValue;
        }

        /// <summary>
        /// These overloads only forward the row change to the metadata handler, without checking or
        /// locking here.
        /// </summary>
        protected void UpdateDB(string id, bool deleted)
        {
            _metadataHandler.UpdateDBRow(id, deleted);
        }

        protected void UpdateDB(string id, string parentid)
        {
            _metadataHandler.UpdateDBRow(id, parentid);
        }

        protected void UpdateDB(string id, string parentid, string name)
        {
            _metadataHandler.UpdateDBRow(id, parentid, name);
        }

        protected void SetUnknownProgress(bool enable)
        {
            if (OnSetUnknownProgress != null) OnSetUnknownProgress(enable);
        }

        protected IEnumerable<FileId> GetChildItems(string fileid)
        {
            // Unlike the notification helpers, a missing subscriber is an error, so
            // OnGetChildItems must be attached before this is called.
            if (OnGetChildItems != null)
                return OnGetChildItems(fileid);
            else
                throw new Exception("Event OnGetChildItems not attached");
        }

        protected void UpdateStatus(String message)
        {
            if (OnUpdateStatus != null) OnUpdateStatus(message);
        }

        protected void UpdateProgress(double percent)
        {
            // The cast truncates toward zero, so 99.9 is reported as 99.
            if (OnUpdateProgress != null) OnUpdateProgress((int)percent);
        }

        protected void UpdateProgress(int percent)
        {
            if (OnUpdateProgress != null) OnUpdateProgress(percent);
        }

        protected void LogEvent(String message)
        {
            if (OnLogEvent != null) OnLogEvent(message);
        }

        protected Gardalia.Objects.File GetFileDetails(string id)
        {
            // Throws when no subscriber is attached rather than returning null, so callers never
            // get a null file from a missing handler.
            if (OnGetFileDetails != null) return OnGetFileDetails(id);

            throw new Exception("OnGetFileDetails event not attached");
        }

        protected void TransmitUpdate(string fileid, String path, ChangeType updateType, FileType fileType, bool downSync, bool forceUpdate)
        {
            // All six arguments are passed unchanged; a missing subscriber throws, so an update is
            // never silently dropped.
            if (OnTransmitUpdate != null)
                OnTransmitUpdate(fileid, path, updateType, fileType, downSync, forceUpdate);
            else
                throw new Exception("OnTransmitUpdate event not attached");
        }
        
    }
}
