/*
 * Carries out, on the client, a deletion that was made on the server. The object first asks the
 * server for the item's details through the cached Message, and TransmissionComplete then
 * dispatches on the reply code. If the server item turns out not to be deleted, the object morphs
 * into a file or folder update object. Otherwise the handler compares the server item with client
 * metadata and does one of three things: it deletes the local metadata, it queues the child items
 * first, or it keeps locally changed items by sending their details back to the server. Those
 * update requests replace _message and return false, and FileDetailsUpdated then reconciles ids
 * once the server answers.
 */
using System;
using System.IO;
using Gardalia.Communications;
using Gardalia.Interfaces;
using Gardalia.Objects;
using Gardalia.Synchronisation.LiveSync;
using File = Gardalia.Objects.File;

namespace Gardalia.Synchronisation.DownSync
{
    /// <summary>
    /// Sync item for one server-side delete; the state set by FileDetails (_serverfile,
    /// _clientdata, _clientfile) is read by the later reply handlers, so FileDetails must have run
    /// first.
    /// </summary>
    public class DownSyncFileDeleteObject : SyncObject
    {
        private const string LOGNAME = "DownSyncFileDeleteObject";
        /// <summary>
        /// Id passed to the constructor; used to build the details request and to reload metadata
        /// after an id change.
        /// </summary>
        private string _fileid;
        /// <summary>
        /// Client view of the item, built by BuildFileItem and sent back to the server in update
        /// requests.
        /// </summary>
        private File _clientfile;
        private File _serverfile;
        private GardaliaFileData _clientdata;
        /// <summary>
        /// Request sent for this item; null means the next read of Message rebuilds the plain
        /// GetFileDetails request.
        /// </summary>
        private Message _message;
        internal string _displayname;
        /// <summary>
        /// Set after the first "in use" notification, so the user is told at most once per object
        /// however often the delete is retried.
        /// </summary>
        private bool _notified = false;

        /// <summary>
        /// Overwritten in FileDetails from the item's root; DisplayName and DetailsRetrieved only
        /// take effect when it is not None.
        /// </summary>
        private TeamFolderPermissions _rootPermission = TeamFolderPermissions.ReadWrite;

        public DownSyncFileDeleteObject(IUserSession session, FileId fileid)
            : base(session, fileid.Id)
        {
            _fileid = fileid.Id;
        }

        public override string DisplayName
        {
            get
            {
                // Stays null until FileDetails finds the item deleted on the server with a root
                // permission other than None.
                return _displayname != null ? string.Format(GetResourceString("Sync_DeletingFile", "Deleting file '{0}'"), _displayname) : null;
            }
        }

        public override Message Message
        {
            get
            {
                // Lazily built; handlers that set _message to an update request make that request
                // the one returned here instead.
                if (_message == null)
                    _message = new Message(MessageCode.GetFileDetails, new FileId(_fileid, IsBackup));

                return _message;
            }
        }

        public override SyncDirection Direction
        {
            get { return SyncDirection.Down; }
        }

        public override string LogName
        {
            get
            {
                return LOGNAME;
            }
        }

        public override bool TransmissionComplete(Message msg)
        {
            // The base class sees every reply before the code-specific handling below.
            base.TransmissionComplete(msg);

            switch (msg.Code)
            {
                case MessageCode.FileDetails:
                    return FileDetails(msg);
                case MessageCode.FileNotFound:
                    return FileNotFound();
                case MessageCode.FileDetailsUpdated:
                    return FileDetailsUpdated(msg);
                case MessageCode.FileChanged:
                    return FileChanged();
                case MessageCode.FileExists:
                    // The server reports an item already present; the first data record describes
                    // it.
                    var file = new File(msg.Data[0]);
                    // Chooses folder or file update by the type of the earlier _serverfile, not by
                    // the returned record.
                    SyncObject so = _serverfile.Type != FileType.File ? (SyncObject)new DownSyncFolderUpdateObject(_usersession, new FileId(file.Id, file.ParentId, file.Name, file.Backup)) : new DownSyncFileUpdateObject(_usersession, new FileId(file.Id, file.ParentId, file.Name, file.Backup));
                    // Tries to become the update object in place, feeding it the returned record
                    // as a FileDetails reply; if that fails, the update object is transmitted
                    // separately.
                    if (!Morph(so, new Message(MessageCode.FileDetails, file)))
                        Transmit(so, true);
                    return true;
                case MessageCode.ParentNotFound:
                    return ParentNotFound(msg);
                case MessageCode.CannotUndeleteFile:
                    return CannotUndeleteFile();
            }

            // Any other reply code clears the request so the retry starts again from
            // GetFileDetails.
            _message = null;
            LogEvent(msg);
            ReQueue();
            return true;
        }

        public override void TransmissionFail(FailureReason reason, string message)
        {
            // Clearing the request makes a retry ask for fresh details rather than resend an
            // update request.
            _message = null;
            base.TransmissionFail(reason, message);
        }

        private bool ParentNotFound(Message msg)
        {
            LogEvent("ParentNotFound()");
            // An empty reply means the server has no parent at all.
            var serverparent = msg.Data.Length > 0 ? new File(msg.Data[0]) : null;
            if (serverparent == null)
            {
                // Queues creation of the client's parent folder; this object is then requeued to
                // try again.
                Transmit(new SyncItem(new FolderCreateObject(_usersession, _clientfile.ParentId)), true);
                LogEvent("Queuing FolderCreate for id " + _clientfile.ParentId);
            }
            else
                ParentNotFound(serverparent);

            _message = null;
            ReQueue();
            return true;
        }

        /// <summary>
        /// The server refused to undelete, so the local item is removed instead.
        /// </summary>
        private bool CannotUndeleteFile()
        {
            LogEvent("Server file cannot be undeleted, deleting client item");

            // No metadata under the server id means there is nothing left to delete locally.
            var folderdata = _usersession.MetadataHandler.LoadFileData(_serverfile.Id);
            if (folderdata == null)
                return true;

            try
            {
                _usersession.FileSystem.ReleaseUnusedFiles();
                try
                {
                    LogEvent("Deleting file");
                    _usersession.MetadataHandler.DeleteFileMetaData(_serverfile.Id, true);
                }
                catch (IOException ex)
                {
                    LogEvent("Delete failed, trying again\r\n" + ex.Message);
                    // A "directory is not empty" failure is retried silently; other IO failures
                    // notify the user once.
                    if (!_notified && ex.Message.IndexOf("The directory is not empty") == -1)
                    {
                        _usersession.ShowNotification(string.Format(GetResourceString("Sync_CannotBeDeleted", "Could not delete the file '{0}' as it is currently in use\r\n\r\nWe will attempt to delete this file on the next sync"), _serverfile.Name), ToolTipIcon.Info);
                        _notified = true;
                    }
                    // Failures here restart the send count, so repeated "file in use" failures
                    // keep retrying rather than count as send attempts.
                    ResetSendCount();
                    ReQueue();
                    return true;
                }
            }
            catch
            {
                ReQueue();
            }

            return true;
        }

        private bool FileDetails(Message msg)
        {
            _serverfile = new File(msg.Data[0]);
            LogEvent("FileDetails() _serverfile = {0} ({1})", _serverfile.Name, _serverfile.Id);

            // DeletedDate of DateTime.MinValue marks a live server item, so there is no delete to
            // carry out.
            if (_serverfile.DeletedDate == DateTime.MinValue)
            {
                LogEvent("_serverfile not deleted");
                SyncObject so = _serverfile.Type != FileType.File ? (SyncObject)new DownSyncFolderUpdateObject(_usersession, new FileId(_serverfile.Id, _serverfile.Backup)) : new DownSyncFileUpdateObject(_usersession, new FileId(_serverfile.Id, _serverfile.Backup));
                // The same details reply is handed to the update object so it need not ask the
                // server again.
                if (!Morph(so, msg))
                    Transmit(so, true);
                return true;
            }

            _rootPermission = _usersession.MetadataHandler.GetPermissionForRootId(_serverfile.RootId);

            if (_rootPermission != TeamFolderPermissions.None)
            {
                _displayname = _serverfile.Name;
                DetailsRetrieved();
            }

            // Client metadata is looked up by the server id; null means the client knows the item
            // under another id or not at all.
            _clientdata = _usersession.MetadataHandler.LoadFileData(_serverfile.Id);
            _clientfile = this.BuildFileItem(_serverfile.Id);

            if (_clientdata == null)
            {
                LogEvent("_clientdata == null");
                // Looks for a client item at the same parent and name, which may be a local copy
                // not yet linked to the server id.
                GardaliaFileData _alternateclients = _usersession.MetadataHandler.GetMetadataByParentIdAndName(_serverfile.ParentId, _serverfile.Name);
                if (_alternateclients == null)
                {
                    LogEvent("clientData == null");
                    return true;
                }

                // Without a Create entry, the server is asked about the item's own id; any reply
                // other than FileDetails means the server does not know it, so it is treated as
                // locally created.
                if (!_alternateclients.ChangeLogContains(ChangeType.Create))
                {
                    var detailsResponse = GetAdditionalData(new Message(MessageCode.GetFileDetails, new FileId(_alternateclients.Id, _alternateclients.Backup)));
                    if (detailsResponse != null && detailsResponse.Code != MessageCode.FileDetails)
                    {
                        _alternateclients.LogChange(new Change(ChangeType.Create));
                    }
                }

                // Only locally created, non-duplicate items may take over the server item; others
                // are left alone.
                if (!_alternateclients.ChangeLogContains(ChangeType.Create) || _alternateclients.Duplicate)
                {
                    LogEvent(_alternateclients.Duplicate ? "Client file is a duplicate" : "ChangeLog does not contain a Create");
                    return true;
                }

                // The matching local item is already marked deleted, so only its metadata is
                // removed.
                if (_alternateclients.Deleted == true)
                {
                    _usersession.FileSystem.ReleaseUnusedFiles();
                    _usersession.MetadataHandler.DeleteFileMetaData(_alternateclients.Id, true);
                    LogEvent("clientData.Deleted == true");
                    return true;
                }

                LogEvent("Taking over the server item");
                _clientfile = this.BuildFileItem(_alternateclients.Id);
                _clientdata = _alternateclients;
                // The local item takes the server id, update time and a copy of the row version,
                // so the update request matches the server row.
                _clientfile.Id = _serverfile.Id;
                _clientfile.UpdateTime = _serverfile.UpdateTime;
                _clientfile.RowVersion = (byte[])_serverfile.RowVersion.Clone();
                LogEvent("_clientfile.Id = {0}, _clientfile.UpdateTime = {1}", _clientfile.Id, _clientfile.UpdateTime.ToFileTimeUtc());
                _message = new Message(MessageCode.UpdateFileDetailsTakeID, _clientfile);
                // Returning false leaves the object active with the take-over request in _message;
                // FileDetailsUpdated handles the reply.
                return false;
            }

            LogEvent("The file exists on the client");

            // Metadata still present but marked deleted is removed again.
            if (_clientdata.Deleted)
            {
                // The file has already been deleted - so why was I sent this FileDetails? 
                // Just delete it again
                _usersession.FileSystem.ReleaseUnusedFiles();
                _usersession.MetadataHandler.DeleteFileMetaData(_clientdata.Id, true);
                LogEvent("The client file has been deleted, exiting");
                return true;
            }

            // Local changes win over the server delete: entered when the client data has changed,
            // or for a folder whose children have changed.
            if ((_clientdata.HasChanged && (_clientdata.HasChanged || !_clientdata.ChangeLogContains(ChangeType.Duplicate)))
                || (_clientdata.Type == FileType.Folder && _usersession.MetadataHandler.HaveChildrenChanged(_clientdata)))
            {
                LogEvent("The file has changed on the client");

                // Same parent and name on both sides: the server item is undeleted by sending the
                // client details stamped with the server's update time and row version.
                if (StringsMatch(_clientfile.ParentId, _serverfile.ParentId) && StringsMatch(_clientfile.Name, _serverfile.Name))
                {
                    LogEvent("Undeleting server item");
                    _clientfile.UpdateTime = _serverfile.UpdateTime;
                    _clientfile.RowVersion = (byte[])_serverfile.RowVersion.Clone();
                    // Content changes need ForceFileUpdate; metadata-only changes use
                    // UpdateFileDetails.
                    if (!_clientdata.ChangeLogContains(ChangeType.Contents))
                        _message = new Message(MessageCode.UpdateFileDetails, _clientfile);
                    else
                        _message = new Message(MessageCode.ForceFileUpdate, _clientfile);
                    return false;
                }

                LogEvent("Getting further information from server");

                // The item sits elsewhere on the client, so the server is asked what lives at the
                // client's parent and name.
                Message m = GetAdditionalData(new Message(MessageCode.GetFileDetails, new FileId(_clientfile.ParentId, _clientfile.Name, _clientfile.Backup)));

                // Nothing at that location on the server, so undeleting in place is used as well.
                if (m != null && m.Code == MessageCode.FileNotFound)
                {
                    LogEvent("Undeleting server item");
                    _clientfile.UpdateTime = _serverfile.UpdateTime;
                    _clientfile.RowVersion = (byte[])_serverfile.RowVersion.Clone();
                    if (!_clientdata.ChangeLogContains(ChangeType.Contents))
                        _message = new Message(MessageCode.UpdateFileDetails, _clientfile);
                    else
                        _message = new Message(MessageCode.ForceFileUpdate, _clientfile);
                    return false;
                }

                if (m != null && m.Code == MessageCode.FileDetails)
                {
                    File fl = null;
                    // The reply may hold several records; the first live one is taken, e.g.
                    // records [deleted, live] give the live one, [deleted, deleted] give null.
                    foreach (byte[] d in m.Data)
                    {
                        fl = new File(d);
                        if (fl.DeletedDate == DateTime.MinValue)
                            break;

                        fl = null;
                    }

                    // A live server item already occupies the client location, so this object is
                    // requeued and an update for that item is sent.
                    if (fl != null)
                    {
                        LogEvent("File exists at new location, queue update");

                        SyncObject _sognew;
                        if (fl.Type != FileType.File)
                            _sognew = new SyncItem(new DownSyncFolderUpdateObject(_usersession, new FileId(fl.Id, fl.Backup)));
                        else
                            _sognew = new SyncItem(new DownSyncFileUpdateObject(_usersession, new FileId(fl.Id, fl.Backup)));

                        ReQueue();

                        Transmit(_sognew, false);
                        return true;
                    }

                    // Every record at that location is deleted, so the server item is undeleted.
                    LogEvent("Undeleting server item");
                    _clientfile.UpdateTime = _serverfile.UpdateTime;
                    _clientfile.RowVersion = (byte[])_serverfile.RowVersion.Clone();
                    if (!_clientdata.ChangeLogContains(ChangeType.Contents))
                        _message = new Message(MessageCode.UpdateFileDetails, _clientfile);
                    else
                        _message = new Message(MessageCode.ForceFileUpdate, _clientfile);
                    return false;
                }

                // m can be null here; the log then records that no reply was received.
                LogEvent("Unexpected response " + (m != null ? m.Code.ToString() : "none") + ", retrieving file details");

                // No reply or an unexpected code: retry later.
                ReQueue();

                return true;
            }

            // Deletion waits until the client item has no children left.
            if (_usersession.MetadataHandler.HasChildren(_clientdata))
            {
                LogEvent("Children not deleted yet, queuing child items and requeuing");

                GardaliaFileData[] clientdatas = _usersession.MetadataHandler.GetChildItems(_clientdata);
                foreach (var lfd in clientdatas)
                {
                    if (lfd.Type == FileType.File)
                        SynchronisationHandler.QueueSyncItem(new SyncItem(new DownSyncFileUpdateObject(_usersession, new FileId(lfd.Id, lfd.Backup), false, true)), false, lfd.Backup);
                    else
                        SynchronisationHandler.QueueSyncItem(new SyncItem(new DownSyncFolderUpdateObject(_usersession, new FileId(lfd.Id, lfd.Backup), false, true)), false, lfd.Backup);
                }

                // Waiting for children does not count as a failed send.
                ResetSendCount();
                ReQueue();

                return true;
            }

            // Same delete-and-retry handling as in CannotUndeleteFile, keyed by the server id.
            try
            {
                _usersession.FileSystem.ReleaseUnusedFiles();
                try
                {
                    LogEvent("Deleting file");
                    _usersession.MetadataHandler.DeleteFileMetaData(_serverfile.Id, true);
                }
                catch (IOException ex)
                {
                    LogEvent("Delete failed, trying again\r\n" + ex.Message);
                    if (!_notified && ex.Message.IndexOf("The directory is not empty") == -1)
                    {
                        _usersession.ShowNotification(string.Format(GetResourceString("Sync_CannotBeDeleted", "Could not delete the file '{0}' as it is currently in use\r\n\r\nWe will attempt to delete this file on the next sync"), _serverfile.Name), ToolTipIcon.Info);
                        _notified = true;
                    }
                    ResetSendCount();
                    ReQueue();
                    return true;
                }
                LogEvent("File deleted");
            }
            catch (Exception ex)
            {
                LogEvent("Delete failed, trying again\r\n" + ex.Message);
                ReQueue();
            }

            return true;
        }

        /// <summary>
        /// _message is kept, so a retry sends the same request again.
        /// </summary>
        private bool FileNotFound()
        {
            LogEvent("FileNotFound()");
            ReQueue();
            return true;
        }

        /// <summary>
        /// Reply to an update request sent from FileDetails; expects _clientdata and _clientfile to
        /// be set by that handler.
        /// </summary>
        private bool FileDetailsUpdated(Message msg)
        {
            _serverfile = new File(msg.Data[0]);
            LogEvent("FileDetailsUpdated(), _serverfile.Name = {0}, _serverfile.Id = {1}", _serverfile.Name, _serverfile.Id);

            GardaliaFileData _clientcurrent;

            // Ids differ after a take-over: local metadata is renamed to the server id before
            // anything else.
            if (!StringsMatch(_clientdata.Id, _serverfile.Id))
            {
                LogEvent("IDs do not match, updating client");
                _usersession.FileSystem.ReleaseUnusedFiles();
                LogEvent("Setting ID from {0} to {1}", _clientdata.Id, _serverfile.Id);
                _usersession.MetadataHandler.UpdateFileId(_clientdata.Id, _serverfile.Id);
                _clientfile.Id = _serverfile.Id;
                if (_clientfile.Type != FileType.Folder)
                {
                    // Reloaded under _fileid; pending uploads recorded against the old id are
                    // queued again.
                    GardaliaFileData _clientnew = _usersession.MetadataHandler.LoadFileData(_fileid);
                    // Content changes with no hash yet need hashing; a pending direct upload or
                    // duplicate gets its own object.
                    if (!_clientnew.ChangeLogContains(ChangeType.Duplicate) && _clientnew.ChangeLogContains(ChangeType.Contents) && string.IsNullOrEmpty(_clientnew.Hash))
                    {
                        LogEvent("Requeuing hash as id has changed");
                        var fcco = new FileContentsChangeObject(_usersession, _clientnew.Id, _clientnew.Path);
                        Transmit(new SyncItem(fcco));
                    }
                    else if (_clientnew.ChangeLogContains(ChangeType.Upload))
                    {
                        LogEvent("Requeuing hash as id has changed");
                        var dcco = new DirectUploadChangeObject(_usersession, _clientnew.Id, _clientnew.Path);
                        Transmit(new SyncItem(dcco));
                    }
                    else if (_clientnew.ChangeLogContains(ChangeType.Duplicate))
                    {
                        LogEvent("Queuing Duplicate");

                        var fcdo = new FileDuplicateObject(_usersession, _clientnew.Id, _clientnew.Path);
                        Transmit(new SyncItem(fcdo));
                    }
                }
            }

            _clientcurrent = _usersession.MetadataHandler.LoadFileData(_clientfile.Id);
            // Change log lengths are compared to detect edits made while the request was in
            // flight, e.g. 2 entries before and 3 now means the item changed.
            if (_clientcurrent.ChangeLog.Length == _clientdata.ChangeLog.Length)
            {
                // File has not changed
                LogEvent("The file has not changed");
                // No local edits, so the server's state is applied to the client item.
                UpdateClientItem(_serverfile);
            }
            else
            {
                // File has changed
                LogEvent("The file has changed on the client, restarting....");
                // Local edits arrived meanwhile: the state is refreshed and the request cleared,
                // so the object starts again from GetFileDetails.
                _clientdata = _clientcurrent;
                _clientfile = this.BuildFileItem(_clientfile.Id);
                _message = null;
                return false;
            }

            return true;
        }

        /// <summary>
        /// Accepted without requeueing or changing state.
        /// </summary>
        private bool FileChanged()
        {
            LogEvent("FileChanged()");
            return true;
        }

        /// <summary>
        /// Always reports a valid team folder.
        /// </summary>
        private bool IsValidTeamFolder()
        {
            return true;
        }
    }
}
