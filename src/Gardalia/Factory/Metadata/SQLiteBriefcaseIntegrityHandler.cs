using System;
using System.Collections.Generic;
using Gardalia.Interfaces;
using Gardalia.Objects;

namespace Gardalia.Factory.Metadata
{
    /// <summary>
    /// The integrity check of the drive: the items of the local store are compared with the full
    /// list of the service's items. What only the service has is synced down, what only this
    /// computer has is sent up when its creation is still pending and otherwise taken out, and an
    /// item that sits elsewhere on the service is moved to match.
    /// </summary>
    public class SQLiteBriefcaseIntegrityHandler : SQLiteIntegrityHandlerBase
    {
        private readonly Dictionary<string, IntegrityData> _local = new Dictionary<string, IntegrityData>(StringComparer.OrdinalIgnoreCase);
        private Dictionary<string, IntegrityData> _server;
        private bool _initialised;

        public SQLiteBriefcaseIntegrityHandler(IUserSession userSession, SQLiteMetaHandler sqLiteMetaHandler)
            : base(userSession, sqLiteMetaHandler)
        {
        }

        public override bool Initialised
        {
            get { return _initialised; }
        }

        /// <summary>
        /// Loads every drive item of the store, and the data ids of the live ones.
        /// </summary>
        public override void StartIntegrityCheck()
        {
            SetUnknownProgress(true);
            foreach (object[] row in _metadataHandler.LoadAllEntriesFromDB(false))
            {
                if (_aborted) return;
                string id = ((Guid)row[0]).ToString("N");
                string parentid = ((Guid)row[1]).ToString("N");
                bool deleted = Convert.ToInt64(row[12]) != 0;
                IntegrityData data = new IntegrityData(id, parentid, row[2].ToString(), deleted, (FileType)Convert.ToInt16(row[5]), (byte[])row[4]);
                _local[id] = data;
                long dataid = Convert.ToInt64(row[20]);
                if (!deleted && dataid > 0)
                {
                    List<string> ids;
                    if (!_datamap.TryGetValue(dataid, out ids)) _datamap[dataid] = ids = new List<string>();
                    ids.Add(id);
                }
            }
            SetUnknownProgress(false);
            _initialised = true;
        }

        public override void PrepareServerItems(int filecount)
        {
            _server = new Dictionary<string, IntegrityData>(Math.Max(filecount, 0), StringComparer.OrdinalIgnoreCase);
        }

        public override void AddFileId(FileId file)
        {
            AddFileId(file, true, string.Empty);
        }

        public override void AddFileId(FileId file, bool uploaded, string rootid)
        {
            if (_server == null) PrepareServerItems(0);
            _server[file.Id] = new IntegrityData(file.Id, file.ParentId, file.Name, false) { Type = file.Type, Uploaded = uploaded, RootId = rootid ?? string.Empty };
        }

        public override void PerformIntegrityCheck()
        {
            if (_server == null) PrepareServerItems(0);
            UpdateStatus(string.Format(GetResourceString("Integrity_Checking", "Checking {0}"), "drive"));
            int total = _server.Count + _local.Count, done = 0;

            foreach (IntegrityData item in _server.Values)
            {
                if (_aborted) return;
                UpdateProgress(++done * 100.0 / Math.Max(total, 1));
                IntegrityData local;
                if (!_local.TryGetValue(item.ID, out local) || local.Deleted)
                {
                    // Only the service has it: sync it down.
                    LogEvent(string.Format("Item {0} ({1}) is missing here, syncing it down", item.ID, item.Name));
                    _fixes.Add(new IntegrityFix(item.Name, item.ID, IntegrityFixType.ServerItemCreated));
                    TransmitUpdate(item.ID, null, ChangeType.Create, item.Type, true, false);
                }
                else if (!string.Equals(local.ParentId, item.ParentId, StringComparison.OrdinalIgnoreCase) ||
                         !string.Equals(local.Name, item.Name, StringComparison.Ordinal))
                {
                    GardaliaFileData data = _metadataHandler.LoadFileData(item.ID);
                    if (data != null && !data.ChangeLogContains(ChangeType.Move) && !data.ChangeLogContains(ChangeType.Rename))
                    {
                        LogEvent(string.Format("Item {0} sits elsewhere on the service, moving it to {1}", item.ID, item.Name));
                        UpdateDB(item.ID, item.ParentId, item.Name);
                        _fixes.Add(new IntegrityFix(local.Name, item.ID, IntegrityFixType.FileUpdated) { NewPath = item.Name });
                    }
                }
            }

            foreach (IntegrityData local in _local.Values)
            {
                if (_aborted) return;
                UpdateProgress(++done * 100.0 / Math.Max(total, 1));
                if (local.Deleted || _server.ContainsKey(local.ID) || IsReservedRoot(local.ID)) continue;
                GardaliaFileData data = _metadataHandler.LoadFileData(local.ID);
                if (data == null) continue;
                if (data.ChangeLogContains(ChangeType.Create))
                {
                    // Still to be created on the service: send the create again.
                    TransmitUpdate(local.ID, null, ChangeType.Create, local.Type, false, false);
                }
                else
                {
                    // The service no longer has it.
                    LogEvent(string.Format("Item {0} ({1}) is gone from the service, removing it here", local.ID, local.Name));
                    UpdateDB(local.ID, true);
                    _fixes.Add(new IntegrityFix(local.Name, local.ID, IntegrityFixType.FileDeleted));
                }
            }
            UpdateProgress(100);
        }

        private bool IsReservedRoot(string id)
        {
            return id == _metadataHandler.RootId ||
                   id == FileSystemConstants.TEAM_FOLDER_ROOTID ||
                   id == FileSystemConstants.USERS_ROOTID;
        }
    }
}
