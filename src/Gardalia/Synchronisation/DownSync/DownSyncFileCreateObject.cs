/*
 * Handles one server item id during download sync. It sends a details request for the id, and
 * TransmissionComplete routes each server reply by its code to a handler. Depending on the reply,
 * the handler creates the item locally, hands it on as a delete or update object, queues a
 * prerequisite item first, raises a conflict, or requeues itself. The fields _message and _state
 * carry the next request and the step reached between replies. A handler that nulls _message makes
 * the Message getter rebuild a plain details request and reset _state to Normal. The
 * force-undelete flag sends the first details reply through a parent check, which may restore a
 * deleted item on the server before normal creation resumes.
 */
using System;
using Gardalia.Communications;
using Gardalia.Interfaces;
using Gardalia.Objects;
using Gardalia.Synchronisation.DataTransfer;

namespace Gardalia.Synchronisation.DownSync
{
    /// <summary>
    /// This utility takes a packet of data containing file information and determines whether to request
    /// the file is downloaded or if the file needs to be moved/delete
    /// </summary>
    public class DownSyncFileCreateObject : SyncObject
    {
        private const string LOGNAME = "DownSyncFileCreateObject";

        /// <summary>
        /// The request sent next. When it is null, the Message getter rebuilds a plain
        /// GetFileDetails for _fileid, so handlers null it to restart the exchange from the top.
        /// </summary>
        private Message _message;
        private string _fileid;
        /// <summary>
        /// Server copy of the item, taken from the first entry of a FileDetails reply. FileNotFound
        /// and ProcessExistingDetails read it, so they depend on that reply having arrived first.
        /// </summary>
        private File _file;
        /// <summary>
        /// Step reached in the exchange: Normal, GetExistingDetails (waiting for details of a local
        /// item holding the same name), or UpdateParent (checked by InvalidParent and
        /// FileDetailsUpdated).
        /// </summary>
        private RequestState _state;
        /// <summary>
        /// Set from the server name only when the item's root permission is not None; DisplayName
        /// stays null until then.
        /// </summary>
        internal string _displayname;
        /// <summary>
        /// When set, the first details reply goes through ProcessCheckParent or
        /// ProcessForceUndelete instead of the normal path. It is cleared once the parent check
        /// completes.
        /// </summary>
        private bool _forceundelete;
        /// <summary>
        /// Guards the integrity-check notification so that one object shows it at most once,
        /// however many times the object is resent.
        /// </summary>
        private bool _notified;

        /// <summary>
        /// Folder id that InvalidParent hands to a new folder-create item; it starts as null.
        /// </summary>
        private string _oldparentid = null;

        /// <summary>
        /// Replaced in FileDetails by the permission looked up for the item's root.
        /// </summary>
        private TeamFolderPermissions _rootPermission = TeamFolderPermissions.ReadWrite;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="session"></param>
        /// <param name="fileid"></param>
        public DownSyncFileCreateObject(IUserSession session, FileId fileid, bool forceUndelete)
            : base(session, fileid.Id)
        {
            _fileid = fileid.Id;
            // Keeps the caller's FileId as given. A request rebuilt by the Message getter instead
            // uses _fileid with IsBackup.
            _message = new Message(MessageCode.GetFileDetails, fileid);
            _state = RequestState.Normal;
            // Only this overload can turn on the force-undelete path; the other constructor leaves
            // the flag at its default of false.
            _forceundelete = forceUndelete;
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="session"></param>
        /// <param name="fileid"></param>
        public DownSyncFileCreateObject(IUserSession session, FileId fileid)
            : base(session, fileid.Id)
        {
            _fileid = fileid.Id;
            _message = new Message(MessageCode.GetFileDetails, fileid);
            _state = RequestState.Normal;
        }
        /// <summary>
        /// gets the display name of the item
        /// </summary>
        public override string DisplayName
        {
            get
            {
                // Example: with _displayname "report.txt" and the fallback text, this yields
                // "Creating file 'report.txt'". The resource lookup may supply a different
                // template.
                return _displayname != null ? string.Format(GetResourceString("Sync_CreatingFile", "Creating file '{0}'"), _displayname) : null;
            }
        }

        /// <summary>
        /// Gets the message for this synchronisation
        /// </summary>
        public override Message Message
        {
            get
            {
                // A null message means a handler asked for a restart, so the state is reset along
                // with the request.
                if (_message == null)
                {
                    _state = RequestState.Normal;
                    _message = new Message(MessageCode.GetFileDetails, new FileId(_fileid, IsBackup));
                }

                // Logs on every read of the property, not once per object.
                LogEvent("Sending {0}", _message.Code);
                return _message;
            }
        }
        /// <summary>
        /// Gets the direction of the synchronisation
        /// </summary>
        public override SyncDirection Direction
        {
            get { return SyncDirection.Down; }
        }
        /// <summary>
        /// Gets the name of the log for this object
        /// </summary>
        public override string LogName
        {
            get 
            {
                return LOGNAME;
            }
        }

        /// <summary>
        /// Indicates the HTTP comms have finished, pass in the message that was returned from the webserver
        /// </summary>
        /// <param name="msg"></param>
        /// <returns></returns>
        public override bool TransmissionComplete(Message msg)
        {
            // Base handling runs first, then the reply code selects the handler. Each case returns
            // the handler's result or true.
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

                case MessageCode.InvalidParent:
                    return InvalidParent();

                case MessageCode.CannotUndeleteFile:
                    // Nulling the message makes the next send a plain details request in Normal
                    // state, dropping any undelete or existing-details step.
                    _message = null;
                    ReQueue();
                    return true;

                case MessageCode.FileExists:
                    return FileExists();

                // Any other code is logged and the object is requeued with its current message
                // unchanged.
                default:
                    LogEvent(msg);
                    ReQueue();
                    return true;
            }
        }

        /// <summary>
        /// Indicates that the HTTP comms have failed, pass in the reason for failure
        /// </summary>
        /// <param name="reason"></param>
        /// <param name="message"></param>
        public override void TransmissionFail(FailureReason reason, string message)
        {
            // A failed send restarts the exchange: the next read of Message rebuilds the details
            // request.
            _state = RequestState.Normal;
            _message = null;
            base.TransmissionFail(reason, message);
        }

        private bool FileExists()
        {
            LogEvent("Another file exists where we are tryng to move the item to");
            // Nulling the request means the retry starts over with fresh details rather than
            // repeating the move.
            _message = null;
            ReQueue();
            return true;
        }

        private bool InvalidParent()
        {
            // Acts only in the UpdateParent state; in any other state the reply is ignored and
            // true returned.
            if (_state == RequestState.UpdateParent)
            {
                LogEvent("Unable to update parent as its invalid");

                // The item is set to re-fetch its own details and is requeued, and then a
                // folder-create item for _oldparentid is transmitted.
                _message = new Message(MessageCode.GetFileDetails, new FileId(this._fileid, IsBackup));
                // Priority toggle: if the object is not already priority-queued it goes to the
                // priority queue, otherwise back to the normal queue. Several handlers below
                // repeat this pattern.
                if (!PriorityQueued)
                    ReQueuePriority();
                else
                    ReQueue();

                Transmit(new SyncItem(new DownSyncFolderCreateObject(_usersession, new FileId(_oldparentid, IsBackup))), true);
            }

            return true;
        }

        /// <summary>
        /// Handles the first details reply when force-undelete is on, taking msg.Data[0] as the
        /// server copy being checked. A live server item leads to a check of the local deleted
        /// state. A deleted one leads to clash checks on the same name in its parent, then an
        /// undelete on the server. Returning false after clearing _forceundelete and _message lets
        /// the next request be a plain details fetch.
        /// </summary>
        private bool ProcessCheckParent(Message msg)
        {
            File data = new File(msg.Data[0]);
            // A DeletedDate equal to DateTime.MinValue is the code's marker for an item that is
            // not deleted.
            if (data.DeletedDate == DateTime.MinValue)
            {
                //the parent was not deleted so go with the normal creation process
                LogEvent("Server item not deleted, creating as normal");

                // Only a local entry that exists and is marked deleted needs the row-version
                // comparison; any other case goes straight to the restart below.
                GardaliaFileData dbdata = _usersession.MetadataHandler.LoadFileData(data.Id);
                if (dbdata != null && dbdata.Deleted)
                {
                    LogEvent("The item is local but marked as deleted, checking row version");

                    //we have a parent folder that isnt deleted on the server but is deleted locally
                    //so check the rowversions, create if they match
                    if (GardaliaFileData.RowVersionsMatch(dbdata.RowVersion, data.RowVersion))
                    {
                        LogEvent("Row versions match, updating version on server");

                        //update the version on the server so we can push the data up as if the file is locally created
                        //or has been renamed
                        data.UpdateTime = DateTime.Now;
                        // UpdateTime is stamped with the current time before the ForceFileUpdate.
                        // No reply, or a reply other than FileDetailsUpdated, requeues with a
                        // nulled message.
                        Message msgReply = GetAdditionalData(new Message(MessageCode.ForceFileUpdate, data));
                        if (msgReply == null || msgReply.Code != MessageCode.FileDetailsUpdated)
                        {
                            LogEvent("Error updating server, requeuing");
                            _message = null;
                            //most likely a hard server error and so we should requeue and try again
                            ReQueue();
                            return true;
                        }

                        //the server would have repsonded with FileDetailsUpdated which would have caused the file to be returned to sync
                        //so do nothing here
                        LogEvent("Server row changed, DownSyncFileUpdate will undelete");
                    }
                    else
                    {
                        LogEvent("Row versions do not match, DownSyncFileUpdate will undelete");
                    }
                }

                // The row-version match and mismatch cases both arrive here, as does an item with
                // no deleted local entry. Force-undelete is turned off and the request restarted.
                _forceundelete = false;
                _message = null;
                return false;
            }
            else
            {
                //get all of the files with the same name in the parent
                Message msgResponse = GetAdditionalData(new Message(MessageCode.GetFileDetails, new FileId(data.ParentId, data.Name, data.Backup)));
                // The query is by parent id and name, so the reply lists every server item at that
                // location, deleted or not. Anything but FileDetails is treated as a server error.
                if (msgResponse == null || msgResponse.Code != MessageCode.FileDetails)
                {
                    LogEvent("Error get response from server");
                    _message = null;
                    //most likely a hard server error and so we should requeue and try again
                    ReQueue();
                    return true;
                }

                File[] files = new File[msgResponse.Data.Length];
                int index = 0;
                foreach (byte[] filedata in msgResponse.Data)
                    files[index++] = new File(filedata);

                // Picks a live item at the location whose id differs from this one. If several
                // qualify, the last one in reply order wins.
                File existingfile = null;
                foreach (File f in files)
                    if (f.DeletedDate == DateTime.MinValue && f.Id != data.Id)
                        existingfile = f;

                if (existingfile != null)
                {
                    //the parent has been undeleted and an item exists in the same name and location in the parent
                    //process that file first
                    LogEvent("An item is already live on the server at this location");

                    // The clash item's local metadata decides the next step: unknown locally,
                    // deleted locally, out of date, or in sync.
                    GardaliaFileData fd = _usersession.MetadataHandler.LoadFileData(existingfile.Id);
                    if (fd == null)
                    {
                        LogEvent("Clash item was null, queuing create");

                        //we previously wouldnt have known about this as it was deleted
                        if (existingfile.Type == FileType.File)
                            Transmit(new SyncItem(new DownSyncFileCreateObject(_usersession, new FileId(existingfile.Id, existingfile.Backup))));
                        else
                            Transmit(new SyncItem(new DownSyncFolderCreateObject(_usersession, new FileId(existingfile.Id, existingfile.Backup))));
                        
                        //we need to store this create up here in case it needs to go up first
                        if (PriorityQueued)
                            ReQueue();
                        else
                            ReQueuePriority();

                        return true;
                    }

                    if (fd.Deleted)
                    {
                        LogEvent("Clash item is deleted, waiting for delete to go up to server");

                        // Requeued with the current message kept, so the same check repeats once
                        // the local delete has been handled.
                        ReQueue();
                        return true;
                    }

                    // Out of date means local changes are pending or the row version differs from
                    // the server's. This branch transmits an update and, unlike the other
                    // branches, does not return, so the undelete below still runs.
                    if (fd.HasChanged || !GardaliaFileData.RowVersionsMatch(fd.RowVersion, existingfile.RowVersion))
                    {
                        LogEvent("Local item is not sync, updating first");

                        //if that item needs updating first then do so
                        if (existingfile.Type == FileType.File)
                            Transmit(new SyncItem(new DownSyncFileUpdateObject(_usersession, new FileId(existingfile.Id, existingfile.Backup))), true);
                        else
                            Transmit(new SyncItem(new DownSyncFolderUpdateObject(_usersession, new FileId(existingfile.Id, existingfile.Backup))), true);

                    }
                    else
                    {
                        LogEvent("queuing conflict");

                        // In-sync clash: the conflict pairs the local item with the server copy
                        // placed at the local item's path, and then the object requeues.
                        AddConflict(new ConflictFile(fd), new ConflictFile(data, fd.Path), ConflictType.DeleteLocationClash, fd.ChangeLog);
                        ReQueue();
                        return true;
                    }

                }

                //as both folders should exist if they are in the right state, we need to move the deleted folder to where it
                //should be
                data.DeletedDate = DateTime.MinValue;
                // Clearing DeletedDate and sending UpdateFileDetails asks the server to restore
                // the item.
                Message msgMove = GetAdditionalData(new Message(MessageCode.UpdateFileDetails, data));
                // After ParentNotFound handles a missing parent, execution skips the error branch
                // and continues to the final lines of the method.
                if (msgMove != null && msgMove.Code == MessageCode.ParentNotFound)
                {
                    ParentNotFound(data);
                }

                else if (msgMove == null || msgMove.Code != MessageCode.FileDetailsUpdated)
                {
                    LogEvent("Error undeleting parent");
                    _message = null;
                    //most likely a hard server error and so we should requeue and try again
                    ReQueue();
                    return true;
                }

                LogEvent("Folder undeleted");
                _forceundelete = false;
                _message = null;
                return false;
            }
        }

        /// <summary>
        /// Processes a FileDetails message from the webserver
        /// </summary>
        /// <param name="msg"></param>
        /// <returns></returns>
        private bool FileDetails(Message msg)
        {
            // The state check comes before the force-undelete checks, so a reply to an
            // existing-details request is never treated as a parent check.
            if (_state == RequestState.GetExistingDetails)
                return ProcessExistingDetails(msg);

            // If the current request was the force-undelete variant, the extra entries update
            // local row versions and the normal path then continues with Data[0]. Otherwise, with
            // force-undelete on, ProcessCheckParent takes the whole reply.
            if (_forceundelete && _message.Code == MessageCode.GetFileDetailsForceUndelete)
                ProcessForceUndelete(msg);

            else if (_forceundelete)
                return ProcessCheckParent(msg);

            LogEvent("Data count: {0}", msg.Data.Length);

            // Only the first entry is used as the item.
            _file = new File(msg.Data[0]);
            LogEvent("_file == null ? {0}", _file == null);

            // The display name and DetailsRetrieved are applied only for a root with some
            // permission; processing continues either way.
            _rootPermission = _usersession.MetadataHandler.GetPermissionForRootId(_file.RootId);
            if (_rootPermission != TeamFolderPermissions.None)
            {
                _displayname = _file.Name;
                DetailsRetrieved();
            }

            LogEvent("FileDetails(Code: {0}, Name: {1}, Id: {2})", msg.Code, _file.Name, _file.Id);
            // An item already deleted on the server becomes a delete object of the matching kind.
            if (_file.DeletedDate != DateTime.MinValue)
            {
                //the item has been deleted
                LogEvent("item has been deleted since we added to the list, deleted date: {0}", _file.DeletedDate.Ticks);

                SyncObject delObject;
                if (_file.Type == FileType.File)
                    delObject = new DownSyncFileDeleteObject(_usersession, new FileId(_file.Id, _file.Backup));
                else
                    delObject = new DownSyncFolderDeleteObject(_usersession, new FileId(_file.Id, _file.Backup));


                // Morph is tried first with the same reply; the new object is transmitted
                // separately only when Morph returns false.
                if (!Morph(delObject, msg))
                    Transmit(new SyncItem(delObject), true);

                return true;
            }


            // An item unknown locally by id has its parent and name location checked before
            // anything is created. An item known by id is turned into an update at the end of this
            // method.
            GardaliaFileData fileData = _usersession.MetadataHandler.LoadFileData(_file.Id);
            if (fileData == null)
            {
                LogEvent("File does not exist on client");

                GardaliaFileData fileDataParent = _usersession.MetadataHandler.LoadFileData(_file.ParentId);
                // A missing or locally deleted parent must be created first. This object is
                // requeued using the priority toggle, and a folder-create for the parent is
                // transmitted with its third argument true.
                if (fileDataParent == null || fileDataParent.Deleted)
                {
                    LogEvent(fileDataParent != null ? "Parent is deleted - {0}" : "Parent does not exist - {0}", _file.ParentId);

                    if (PriorityQueued)
                        ReQueue();
                    else
                        ReQueuePriority();

                    Transmit(new SyncItem(new DownSyncFolderCreateObject(_usersession, new FileId(_file.ParentId, _file.Backup), true)), true);
                    return true;

                }
                else if (_usersession.MetadataHandler.FileExistsUnderParentId(_file.ParentId, _file.Name))
                {
                    // Another entry already holds this name under the parent.
                    LogEvent("File exists in parent folder by name - {0}", _file.Id);

                    GardaliaFileData data = _usersession.MetadataHandler.GetMetadataByParentIdAndName(_file.ParentId, _file.Name);
                    // No live metadata entry for the name means the name check and the metadata
                    // lookup disagree. The user is prompted to run an integrity check, and false
                    // is returned with _message and _state left as they were.
                    if (data == null || data.Deleted)
                    {
                        LogEvent("Physical item exists but map entry is " + (data != null ? "deleted - " + data.Id : "null"));

                        if (_file.Type == FileType.Folder)
                        {
                            LogEvent("Existing item is a folder, creating map and metadata for it");

                            if (!_notified)
                            {
                                // A BrandID below 2 selects the "how to" text, and 2 or above the
                                // "run now" text; both attach IntegrityCheckDelegate.
                                if (_usersession.Config.BrandID < 2)
                                {
                                    _usersession.ShowNotification(_usersession.UIHandler.GetResourceString("Integrity_How", "We have detected a problem with some of your files and recommend you run an integrity check.\r\nTo find out how please click here."),
                                    ToolTipIcon.Error, _usersession.IntegrityCheckDelegate);
                                }
                                else
                                {
                                    _usersession.ShowNotification(_usersession.UIHandler.GetResourceString("Integrity_RunNow", "We have detected a problem with some of your files and recommend you run an integrity check.\r\nTo run an integrity check please click here."),
                                    ToolTipIcon.Error, _usersession.IntegrityCheckDelegate);
                                }
                                
                                _notified = true;
                            }

                            // The folder and file branches behave the same here despite their
                            // different log text.
                            return false;
                        }
                        else
                        {
                            LogEvent("Existing item is a file, cannot continue");
                            if (!_notified)
                            {
                                if (_usersession.Config.BrandID < 2)
                                {
                                    _usersession.ShowNotification(_usersession.UIHandler.GetResourceString("Integrity_How", "We have detected a problem with some of your files and recommend you run an integrity check.\r\nTo find out how please click here."),
                                    ToolTipIcon.Error, _usersession.IntegrityCheckDelegate);
                                }
                                else
                                {
                                    _usersession.ShowNotification(_usersession.UIHandler.GetResourceString("Integrity_RunNow", "We have detected a problem with some of your files and recommend you run an integrity check.\r\nTo run an integrity check please click here."),
                                    ToolTipIcon.Error, _usersession.IntegrityCheckDelegate);
                                }
                                _notified = true;
                            }
                            return false;
                        }
                    }

                    // A live local item holds the name. The state switches to GetExistingDetails
                    // and requests the server details of that item; ProcessExistingDetails handles
                    // the reply.
                    _state = RequestState.GetExistingDetails;
                    _message = new Message(MessageCode.GetFileDetails, new FileId(data.Id, data.Backup));
                    return false;

                }

                LogEvent("Creating file item {0}, {1} ({2})", _file.Name, _file.Id, _file.Type);

                // Creation needs the parent to be present physically. The bool tells
                // CreateNewFilesystemObject whether the item is a file.
                if (_usersession.MetadataHandler.PhysicalItemExists(fileDataParent))
                {
                    try
                    {
                        _usersession.MetadataHandler.CreateNewFilesystemObject(_file, (_file.Type == FileType.File));
                    }
                    catch (Exception e)
                    {
                        // A failed creation is logged and the object requeued with the same
                        // request.
                        LogEvent("Error creating file in DownSyncFileCreate:\r\n {0}", e.ToString());
                        ReQueue();
                        return true;
                    }

                    // A file gets a download queued only outside presync, and only when its
                    // freshly loaded metadata is live and ShouldTransfer allows it. Folders need
                    // nothing more.
                    if (_file.Type == FileType.File && !_usersession.IsPresyncing)
                    {
                        //force a download on it
                        GardaliaFileData update = _usersession.MetadataHandler.LoadFileData(_file.Id);
                        if (!update.Deleted && _usersession.MetadataHandler.ShouldTransfer(update))
                        {
                            QueueDownload(new FileDownloadObject(_usersession, update));
                        }
                    }

                    return true;
                }
                else
                {
                    LogEvent("Parent does not exist!!");
                    // The parent's metadata exists but its physical item does not, so that
                    // metadata is deleted (second argument true) and false returned.
                    _usersession.MetadataHandler.DeleteFileMetaData(fileDataParent.Id, true);
                    return false;
                }

            }

            LogEvent("Item exists by ID on the client {0}", _fileid);
            // An item known by id becomes a folder or file update object and is offered to Morph
            // with a FileDetails message rebuilt from _file. It is transmitted separately only if
            // Morph returns false.
            SyncObject syncObject = _file.Type != FileType.File ? (SyncObject)new DownSyncFolderUpdateObject(_usersession, new FileId(_fileid, IsBackup)) : new DownSyncFileUpdateObject(_usersession, new FileId(_fileid, IsBackup));
            if (!Morph(syncObject, new Message(MessageCode.FileDetails, _file)))
                Transmit(syncObject, true);

            return true;

        }

        /// <summary>
        /// Process the FileNotFound message
        /// </summary>
        /// <returns></returns>
        private bool FileNotFound()
        {
            // A not-found reply in Normal state just requeues. The lookup below uses _file, so it
            // only runs after a details reply has set it.
            if (_state == RequestState.Normal)
            {
                LogEvent("FileNotFound for RequestState.Normal, requeuing");
                ReQueue();
                return true;
            }

            LogEvent("FileNotFound(), looking up {0} in parent {1}", _file.Name, _file.ParentId);

            // Looks for the local item at the server item's parent and name.
            GardaliaFileData fileFoundData = _usersession.MetadataHandler.GetMetadataByParentIdAndName(_file.ParentId, _file.Name);
            if (fileFoundData == null)
            {
                LogEvent("Item not found");
                return true;
            }

            File fileFound = BuildFileItem(fileFoundData);
            // If the types match and the local entry is not a duplicate, the two are merged into a
            // composite, which is pushed with ForceFileUpdate, and false is returned. A null
            // composite is logged as a conflict and processing stops.
            if (fileFoundData.Type == _file.Type && !fileFoundData.Duplicate)
            {
                File composite = CreateCompositeFile(fileFound, _file, fileFoundData.ChangeLog);

                if (composite == null)
                {
                    LogEvent("We have a conflict for this file");
                    return true;
                }

                LogEvent("Composite created so update on server");
                _message = new Message(MessageCode.ForceFileUpdate, composite);
                return false;
            }

            LogEvent(!fileFoundData.Duplicate ? "Items are of different type so getting additional information" : "existing data is a duplicate");

            // Otherwise the server path of the item is fetched to label the conflict. With no
            // reply or no data, the conflict uses an empty path.
            Message addMsg = new Message(MessageCode.GetPathFromId, new FileId(_file.Id, _file.Backup));

            Message error = GetAdditionalData(addMsg);
            // The conflict type is DuplicateFile when the local entry is flagged duplicate;
            // otherwise, including the type-mismatch case, it is DuplicateFolder.
            ConflictType ct = fileFoundData.Duplicate ? ConflictType.DuplicateFile : ConflictType.DuplicateFolder;
            if (error == null || error.Data.Length == 0)
            {
                LogEvent("We have a type conflict");
                AddConflict(new ConflictFile(fileFoundData), new ConflictFile(_file, string.Empty), ct, fileFoundData.ChangeLog);
            }
            else
            {
                FilePath _path = new FilePath(error.Data[0]);
                LogEvent("We have a type conflict and a path from the server");
                AddConflict(new ConflictFile(fileFoundData), new ConflictFile(_file, _path.Path), ct, fileFoundData.ChangeLog);
            }



            return true;
        }

        /// <summary>
        /// Called for FileDetailsUpdated in the UpdateParent state: returns to Normal and requeues
        /// with a fresh details request using the priority toggle.
        /// </summary>
        private bool ProcessParentUpdated()
        {
            _state = RequestState.Normal;

            _message = new Message(MessageCode.GetFileDetails, new FileId(this._fileid, IsBackup));
            if (!PriorityQueued)
                ReQueuePriority();
            else
                ReQueue();

            return true;
        }

        /// <summary>
        /// Handles the server details of the local item that holds the incoming item's name, as
        /// requested in FileDetails. Here msg describes that local item and _file the incoming one.
        /// Once a folder has been sent more than five times, a check of its children replaces the
        /// ordinary checks.
        /// </summary>
        private bool ProcessExistingDetails(Message msg)
        {
            // Example: a SendCount of 6 with _file a folder takes the child loop. A SendCount of
            // 5, or any file, takes the ordinary checks below.
            if (SendCount > 5 && _file.Type == FileType.Folder)
            {
                GardaliaFileData folderData = _usersession.MetadataHandler.GetMetadataByParentIdAndName(_file.ParentId, _file.Name);
                File serverFolder = new File(msg.Data[0]);

                // If the folder no longer has live metadata at that location, the exchange
                // restarts from a plain details request.
                if (folderData == null || folderData.Deleted)
                {
                    _message = null;
                    _state = RequestState.Normal;
                    ReQueue();
                    return true;
                }

                //pull down the child items in the folder in case we've had a zip restore
                GardaliaFileData[] childItems = _usersession.MetadataHandler.GetChildItems(folderData);
                // Each local child is checked against its server details. A null reply stops the
                // loop with a requeue; an empty one skips the child.
                foreach (GardaliaFileData child in childItems)
                {
                    Message response = GetAdditionalData(new Message(MessageCode.GetFileDetails, new FileId(child.Id, child.Backup)));
                    if (response == null)
                    {
                        ReQueue();
                        return true;
                    }

                    if (response.Data.Length == 0)
                    {
                        //If this occurs it means we have something in our database that doesnt exist on the server,
                        //the check performed in FileDetailsUpdated should cover this so dont do much here
                        continue;
                    }

                    File childDetails = new File(response.Data[0]);

                    // Only children whose server parent differs from the local parent, and whose
                    // local change log records no move, are examined further.
                    if (!StringsMatch(childDetails.ParentId, child.ParentId) && !child.ChangeLogContains(ChangeType.Move))
                    {
                        GardaliaFileData parentData = _usersession.MetadataHandler.LoadFileData(childDetails.ParentId);
                        // When the server parent is missing or deleted locally, its server details
                        // decide whether it clashes with this folder.
                        if (parentData == null || parentData.Deleted)
                        {
                            //we need to get details of the parent to check that there isnt an existing item in the same location
                            response = GetAdditionalData(new Message(MessageCode.GetFileDetails, new FileId(childDetails.ParentId, childDetails.Backup)));
                            if (response == null || response.Data.Length == 0)
                            {
                                ReQueue();
                                return true;
                            }

                            File parentFileDetails = new File(response.Data[0]);
                            if (parentFileDetails.DeletedDate != DateTime.MinValue)
                            {
                                //if the parent folder is deleted on the server then we shouldnt move the item, again
                                //this is covered by other means
                                continue;
                            }
                            else if (!StringsMatch(parentFileDetails.ParentId, serverFolder.ParentId)
                                || !StringsMatch(parentFileDetails.Name, serverFolder.Name))
                            {
                                //only a parent at the same location as the item we're sending is checked for clashes
                                continue;
                            }

                            // A live server parent at the same parent and name as serverFolder,
                            // but with a different id, clashes with this folder.
                            if (parentFileDetails.Id != serverFolder.Id)
                            {
                                // The nested if has no braces. The update is queued only when the
                                // row versions differ and also the name or parent differs;
                                // otherwise control falls through to the checks below.
                                SyncObject object_file;
                                //folder not up to date so get it updated
                                if (!GardaliaFileData.RowVersionsMatch(serverFolder.RowVersion, folderData.RowVersion))
                                    //the folders names dont match so rename it first
                                    if (!(StringsMatch(serverFolder.Name, folderData.FileName) && StringsMatch(serverFolder.ParentId, folderData.ParentId)))
                                    {
                                        object_file = serverFolder.Type != FileType.File ? new SyncItem(new DownSyncFolderUpdateObject(_usersession, new FileId(serverFolder.Id, serverFolder.Backup))) : new SyncItem(new DownSyncFileUpdateObject(_usersession, new FileId(serverFolder.Id, serverFolder.Backup)));
                                        // Resetting the send count means later sends take the
                                        // ordinary path until the count passes five again.
                                        ResetSendCount();

                                        if (!PriorityQueued)
                                            ReQueuePriority();
                                        else
                                            ReQueue();

                                        Transmit(object_file, true);
                                        return true;
                                    }

                                //the server item is deleted but the local isnt so update it
                                if (serverFolder.DeletedDate != DateTime.MinValue && !folderData.HasChanged)
                                {
                                    // A server folder that is deleted while the local one is
                                    // unchanged is updated from the clashing parent's details
                                    // instead of raising a conflict.
                                    UpdateClientItem(folderData, parentFileDetails);
                                    return true;
                                }

                                //get the full path of this item
                                Message response1 = GetAdditionalData(new Message(MessageCode.GetPathFromId, new FileId(parentFileDetails.Id, parentFileDetails.Backup)));

                                // The clash is raised as a LocationClash, labelled with the server
                                // path when one comes back and with an empty path otherwise.
                                if (response1 == null || response1.Data.Length == 0)
                                {
                                    AddConflict(new ConflictFile(folderData), new ConflictFile(parentFileDetails, ""), ConflictType.LocationClash, folderData.ChangeLog);
                                }
                                else
                                {
                                    FilePath path = new FilePath(response1.Data[0]);
                                    AddConflict(new ConflictFile(folderData), new ConflictFile(parentFileDetails, path.Path), ConflictType.LocationClash, folderData.ChangeLog);
                                }
                                ReQueue();
                                return true;
                            }
                        }
                    }
                }

                // When no child needs action, the method returns true with no requeue.
                return true;
            }

            File fileDetailsServer = new File(msg.Data[0]);
            GardaliaFileData fileMetaData = _usersession.MetadataHandler.LoadFileData(fileDetailsServer.Id);
            // The clashing item is gone or deleted locally, so the name is free and the exchange
            // restarts with a plain details request.
            if (fileMetaData == null || fileMetaData.Deleted)
            {
                _message = null;
                _state = RequestState.Normal;
                ReQueue();
                return true;
            }
            else if (!fileMetaData.Deleted && fileMetaData.HasChanged && fileDetailsServer.DeletedDate != DateTime.MinValue)
            {
                //there is no point in checking the syncClassification refresh here as it has just been performed
                //create a conflict for this file
                fileMetaData.RowVersion = (byte[])fileDetailsServer.RowVersion.Clone();
                // Local changes exist on an item that is deleted on the server. The server row
                // version is copied onto the local record as a cloned array before the conflict is
                // raised, and the send count is reset.
                AddConflict(new ConflictFile(fileMetaData), new ConflictFile(_file, fileMetaData.Path), ConflictType.LocationClash, fileMetaData.ChangeLog);
                ResetSendCount();

                return true;
            }
            else if (!fileMetaData.Deleted && fileDetailsServer.DeletedDate != DateTime.MinValue)
            {
                //server item is deleted but we are not so delete it first
                if (fileMetaData.Type == FileType.File)
                {
                    // Unchanged locally but deleted on the server: a file is removed through a
                    // delete object, sent after this object is priority-requeued in Normal state.
                    _message = null;
                    _state = RequestState.Normal;
                    ReQueuePriority();
                    Transmit(new SyncItem(new DownSyncFileDeleteObject(_usersession, new FileId(fileDetailsServer.Id, fileDetailsServer.Backup))), true);
                    return true;
                }
                else
                {
                    // For a folder, the local record's id is rewritten to the incoming item's id
                    // and the object is priority-requeued, with no delete object.
                    _message = null;
                    _state = RequestState.Normal;
                    //update the oudtated id to point to the current valid id before we defer the item
                    _usersession.MetadataHandler.UpdateFileId(fileMetaData.Id, _file.Id);
                    ReQueuePriority();
                    return true;
                }
            }

            // Moved on the server to a parent that is missing or deleted locally: the same
            // row-version copy and LocationClash conflict as above.
            if (fileMetaData.ParentId != fileDetailsServer.ParentId)
            {
                GardaliaFileData parentData = _usersession.MetadataHandler.LoadFileData(fileDetailsServer.ParentId);
                if (parentData == null || parentData.Deleted)
                {
                    //create a conflict for this file
                    fileMetaData.RowVersion = (byte[])fileDetailsServer.RowVersion.Clone();
                    AddConflict(new ConflictFile(fileMetaData), new ConflictFile(_file, fileMetaData.Path), ConflictType.LocationClash, fileMetaData.ChangeLog);
                    ResetSendCount();
                    return true;
                }
            }
            // Example: if the incoming and clashing items are both under parent P with the name
            // "a.txt" but have ids X and Y, a SingleLocationClash conflict is raised and the
            // exchange restarts.
            if (_file.ParentId == fileDetailsServer.ParentId && _file.Name == fileDetailsServer.Name && _file.Id != fileDetailsServer.Id)
            {
                //killer clash, we're going to have to force a conflict
                LogEvent("Name clash between file {0} and {1}, forcing conflict on {1}", _file.Id, fileDetailsServer.Id);
                AddConflict(new ConflictFile(fileMetaData), new ConflictFile(fileDetailsServer, ""), ConflictType.SingleLocationClash, fileMetaData.ChangeLog);
                ResetSendCount();
                _state = RequestState.Normal;
                _message = null;
                ReQueue();
                return true;
            }

            //if the row version doesnt match, update the item you already have
            if (fileMetaData.Type == FileType.File)
                Transmit(new SyncItem(new DownSyncFileUpdateObject(_usersession, new FileId(fileMetaData.Id, fileMetaData.Backup))), false);
            else
                Transmit(new SyncItem(new DownSyncFolderUpdateObject(_usersession, new FileId(fileMetaData.Id, fileMetaData.Backup))), false);

            // Otherwise the clashing local item is first brought up to date through an update
            // object, and then this object requeues with a fresh details request for its own id.
            LogEvent("ProcessExistingDetails(), requeuing");
            _state = RequestState.Normal;
            _message = new Message(MessageCode.GetFileDetails, new FileId(_fileid, IsBackup));
            ReQueue();
            return true;
        }

        /// <summary>
        /// Processes the FileDetailsUpdated response from the server
        /// </summary>
        /// <param name="msg"></param>
        /// <returns></returns>
        private bool FileDetailsUpdated(Message msg)
        {
            // In the UpdateParent state the reply confirms a parent change and the details are
            // re-fetched. Otherwise Data[0] is applied to the live local item found at its parent
            // and name, if there is one.
            if (_state == RequestState.UpdateParent)
                return ProcessParentUpdated();

            File file = new File(msg.Data[0]);
            LogEvent("FileDetailsUpdated({0}) - {1}", file.Id, file.Name);

            GardaliaFileData data = _usersession.MetadataHandler.GetMetadataByParentIdAndName(file.ParentId, file.Name);
            if (data == null || data.Deleted)
            {
                LogEvent("fileData is null");
                return true;
            }

            // UpdateClientItem carries the server details onto that local item; a missing or
            // deleted entry is logged and skipped above.
            UpdateClientItem(data, file);

            return true;
        }
        /// <summary>
        /// Processes the FileChanged response
        /// </summary>
        /// <returns></returns>
        private bool FileChanged()
        {
            LogEvent("FileChanged(), starting again...");

            // The server reported a change, so the request is rebuilt in Normal state and false
            // returned.
            _message = new Message(MessageCode.GetFileDetails, new FileId(_fileid, IsBackup));
            _state = RequestState.Normal;
            return false;
        }

        /// <summary>
        /// Entries after the first are related items from a force-undelete reply. Each one that is
        /// live locally gets the server row version copied (cloned) onto its record, which is then
        /// saved. Entries with no local data or deleted local data are skipped, and the first entry
        /// is left for FileDetails.
        /// </summary>
        private void ProcessForceUndelete(Message msg)
        {
            if (msg.Data.Length > 1)
            {
                for (int i = 1; i < msg.Data.Length; i++)
                {
                    File file = new File(msg.Data[i]);

                    GardaliaFileData localData = _usersession.MetadataHandler.LoadFileData(file.Id);
                    if (localData == null || localData.Deleted)
                        continue;

                    localData.RowVersion = (byte[])file.RowVersion.Clone();
                    _usersession.MetadataHandler.SaveFileData(localData);
                }
            }
        }

        private bool IsValidTeamFolder()
        {
            return true;
        }
    }
}
