/*
 * Carries one conflict resolution up to the server. The constructor builds an UpdateFileDetails
 * message from the conflict's chosen resolution, and TransmissionComplete hands each server reply
 * code to its own handler. A handler either swaps in a new _message and returns false, or queues
 * follow-up create, update or delete sync items through Transmit and returns true. A reply that
 * confirms the update or reports the item missing goes on to HandleConflict, which applies the
 * chosen resolution type. Complete sets the shared wait event that WaitForFinish blocks on, and
 * within this class only HandleConflict calls Complete.
 */
using System;
using Gardalia.Communications;
using Gardalia.Objects;
using Gardalia.Objects.Threading;
using Gardalia.Interfaces;
using Gardalia.Synchronisation.LiveSync;
using Gardalia.Synchronisation.DownSync;
using Gardalia.Exceptions;

namespace Gardalia.Synchronisation
{
    /// <summary>
    /// Implements ICompletable so a caller can block in WaitForFinish until HandleConflict has
    /// carried out the resolution.
    /// </summary>
    public class ConflictResolutionObject : SyncObject, ICompletable
    {
        private const string LOGNAME = "ConflictResolutionObject";

        /// <summary>
        /// The request exposed through Message. It starts as UpdateFileDetails, a reply handler can
        /// replace it with ForceFileUpdate or a rebuilt UpdateFileDetails, and TransmissionFail
        /// sets it to null.
        /// </summary>
        private Message _message;
        private Conflict _conflict;
        /// <summary>
        /// Created unsignalled, so WaitForFinish keeps waiting until Complete sets it.
        /// </summary>
        private WaitObject _waitEvent;
        /// <summary>
        /// Written only by a timed WaitForFinish. It is true when TIMEOUT elapsed before Complete
        /// was called.
        /// </summary>
        private bool _timedout = false;

        /// <summary>
        /// Both conflict and conflict.Resolution must be non-null, because the base id and the
        /// first message are both read from Resolution.
        /// </summary>
        public ConflictResolutionObject(IUserSession session, Conflict conflict) :
            base(session, conflict.Resolution.Id)
        {
            _waitEvent = new WaitObject(false);
            _conflict = conflict;
            _message = new Message(MessageCode.UpdateFileDetails, conflict.Resolution.ToFile());
        }

        /// <summary>
        /// Always Up, because the object pushes the client's resolution to the server.
        /// </summary>
        public override SyncDirection Direction
        {
            get { return SyncDirection.Up; }
        }

        public override string DisplayName
        {
            get
            {
                // Both the conflict and its resolution are checked before the item name is used.
                // If either is missing, the generic text is shown instead.
                if (_conflict != null &&
                    _conflict.Resolution != null)
                    return string.Format(GetResourceString("Conflict_ResolvingConflictFor", "Resolving conflict for '{0}'"), _conflict.Resolution.Name);
                else
                    return GetResourceString("Conflict_ResolvingConflict", "Resolving conflict");
            }
        }

        public override Message Message
        {
            get { return _message; }
        }

        /// <summary>
        /// Holds a meaningful value only after WaitForFinish has been called with timeout set to
        /// true.
        /// </summary>
        public bool TimedOut
        {
            get { return _timedout; }
        }

        public override string LogName
        {
            get
            {
                return LOGNAME;
            }
        }

        #region Message Handling

        /// <summary>
        /// Returns the handler's result. False comes only from CannotUndeleteFile and FileChanged,
        /// and each of them installs a new _message first. Every other path returns true.
        /// </summary>
        public override bool TransmissionComplete(Message msg)
        {
            // The base bookkeeping runs for every reply before its code is looked at.
            base.TransmissionComplete(msg);

            switch (msg.Code)
            {
                case MessageCode.FileExists:
                    return FileExists(msg);
                case MessageCode.FileDetailsUpdated:
                    return FileDetailsUpdated(msg);
                case MessageCode.FileChanged:
                    return FileChanged();
                case MessageCode.FileNotFound:
                    return FileNotFound(msg);
                case MessageCode.CannotUndeleteFile:
                    return CannotUndeleteFile();
            }

            // Any reply code not listed above ends with true, with no follow-up work and no call
            // to Complete.
            return true;
        }

        public override void TransmissionFail(FailureReason reason, string message)
        {
            // Clearing _message before the base handles the failure means Message returns null
            // from then on.
            _message = null;
            base.TransmissionFail(reason, message);
        }

        #endregion Message Handling

        #region Message Responces

        /// <summary>
        /// The server reports an item already at the target, so this resolution attempt is
        /// abandoned. The client item is re-synced, and a separate server item named in the
        /// conflict is refreshed as well. Complete is not called on this path.
        /// </summary>
        private bool FileExists(Message msg)
        {
            // An item already exists at the target, refresh the local and remote items
            GardaliaFileData fileData = _usersession.MetadataHandler.LoadFileData(_conflict.ClientFile.Id);

            SyncItem uc;
            // The first else binds to the inner if. For a file, a pending Create in the change log
            // re-queues the create; otherwise the server copy is pulled down. Folders follow the
            // same choice using the folder objects.
            if (_conflict.ClientFile.Type == FileType.File)
                if (fileData.ChangeLogContains(ChangeType.Create))
                    // Check if we're queuing a create, if so queue the create
                    uc = new SyncItem(new FileCreateObject(_usersession, _conflict.ClientFile.Id));
                else
                    uc = new SyncItem(new DownSyncFileUpdateObject(_usersession, new FileId( _conflict.ClientFile. Id,  _conflict.ClientFile.IsBackup)));
            else if (fileData.ChangeLogContains(ChangeType.Create))
                uc = new SyncItem(new FolderCreateObject(_usersession, _conflict.ClientFile.Id));
            else
                uc = new SyncItem(new DownSyncFolderUpdateObject(_usersession, new FileId(_conflict.ClientFile.Id, _conflict.ClientFile.IsBackup)));

            Transmit(uc);

            // Skipped when the server-side item has the client item's id, so the same item is not
            // queued twice.
            if (_conflict.ServerFile != null &&
                _conflict.ServerFile.Id != _conflict.ClientFile.Id)
            {
                // Update the other file that was suggestion its new
                SyncItem us;
                if (_conflict.ServerFile.Type != FileType.File)
                    us = new SyncItem(new DownSyncFolderUpdateObject(_usersession, new FileId(_conflict.ServerFile.Id, _conflict.ServerFile.IsBackup)));
                else
                    us = new SyncItem(new DownSyncFileUpdateObject(_usersession, new FileId(_conflict.ServerFile.Id, _conflict.ServerFile.IsBackup)));
                Transmit(us);
            }

            // After these two things have happened our conflict resolution attempt has failed, wait for sync to handle this
            return true;
        }

        /// <summary>
        /// The server refused to undelete the resolution item. The local record decides whether to
        /// accept the deletion or to force the update.
        /// </summary>
        private bool CannotUndeleteFile()
        {
            GardaliaFileData fileData = _usersession.MetadataHandler.LoadFileData(_conflict.Resolution.Id);
            // If there is no local record, or the record is already deleted, there is nothing left
            // to resolve.
            if (fileData == null ||
                fileData.Deleted)
                return true;

            // With no pending Contents change, nothing local needs keeping, so the server's
            // deletion is accepted by queuing a down-sync delete of the file or folder.
            if (!fileData.ChangeLogContains(ChangeType.Contents))
            {
                if (_conflict.Resolution.Type == FileType.File)
                    Transmit(new SyncItem(new DownSyncFileDeleteObject(_usersession, new FileId(_conflict.Resolution.Id, _conflict.Resolution.IsBackup))));
                else
                    Transmit(new SyncItem(new DownSyncFolderDeleteObject(_usersession, new FileId(_conflict.Resolution.Id, _conflict.Resolution.IsBackup))));

                return true;
            }

            // Local content changes exist, so the request is repeated as a forced update. False is
            // returned only after this message swap.
            _message = new Message(MessageCode.ForceFileUpdate, _conflict.Resolution.ToFile());
            return false;
        }

        /// <summary>
        /// The server accepted the new details, and its reply carries the updated item in Data[0].
        /// A FileNotFoundException while applying it locally is ignored, and HandleConflict still
        /// runs.
        /// </summary>
        private bool FileDetailsUpdated(Message msg)
        {
            File file = new File(msg.Data[0]);

            try
            {
                // A missing or deleted parent record means the item now sits in a folder that the
                // client does not have.
                GardaliaFileData parentFoldaData = _usersession.MetadataHandler.LoadFileData(file.ParentId);
                if (parentFoldaData == null ||
                    parentFoldaData.Deleted)
                {
                    // Handle the file details being updated in a different folder, meaning we need to queue at the end
                    if (PriorityQueued)
                        ReQueue();
                    else
                        ReQueuePriority();
                    
                    // Queue folder creation
                    Transmit(new SyncItem(new DownSyncFolderCreateObject(_usersession, new FileId(file.ParentId, file.Backup), true)), true);
                    // This object has been re-queued: to the normal queue if it was
                    // priority-queued, otherwise to the priority queue. A down-sync create of the
                    // parent folder has also been transmitted. HandleConflict is not reached on
                    // this path.
                    return true;
                }

                // Update the local client item
                UpdateClientItem(file);
            }
            catch (FileNotFoundException)
            {
                // File has been deleted on the client, skip resolution
            }

            // Persist the conflict handleing
            return HandleConflict(msg);
        }

        /// <summary>
        /// The server says the item changed after the resolution was built. Fresh details decide
        /// whether to retry the update or give up and re-sync.
        /// </summary>
        private bool FileChanged()
        {
            // File has changed since the check, re-get the files details and see if they are a match
            Message get = GetAdditionalData(new Message(MessageCode.GetFileDetails, new FileId(_conflict.Resolution.Id, _conflict.Resolution.IsBackup)));

            // Only a FileDetails reply is compared. A null result or any other code falls through
            // to the re-sync below.
            if (get != null &&
                get.Code == MessageCode.FileDetails)
            {
                File file = new File(get.Data[0]);

                // Example: if the server copy differs only in row version, FilesMatch returns
                // true. The server's row version is then cloned into the resolution, so the
                // resolution holds its own copy of the array, and UpdateFileDetails is rebuilt and
                // returned with false.
                if (FilesMatch(_conflict.Resolution.ToFile(), file))
                {
                    // File details haven't changed, update the client's row version and retry
                    _conflict.Resolution.RowVersion = (byte[])file.RowVersion.Clone();
                    _message = new Message(MessageCode.UpdateFileDetails, _conflict.Resolution.ToFile());
                    return false;
                }
            }

            // Conflict couldn't be resolved, re-get the remote items
            GardaliaFileData fileData = _usersession.MetadataHandler.LoadFileData(_conflict.ClientFile.Id);

            // This is the same re-sync that FileExists performs. A pending client create is
            // re-queued or the client item is pulled down, then a separate server item is
            // refreshed.
            SyncItem uc;
            if (_conflict.ClientFile.Type == FileType.File)
                if (fileData.ChangeLogContains(ChangeType.Create))
                    // Check if we're queueing a create, if so queue the create
                    uc = new SyncItem(new FileCreateObject(_usersession, _conflict.ClientFile.Id));
                else
                    uc = new SyncItem(new DownSyncFileUpdateObject(_usersession, new FileId(_conflict.ClientFile.Id, _conflict.ClientFile.IsBackup)));
            else if (fileData.ChangeLogContains(ChangeType.Create))
                uc = new SyncItem(new FolderCreateObject(_usersession, _conflict.ClientFile.Id));
            else
            uc = new SyncItem(new DownSyncFolderUpdateObject(_usersession, new FileId(_conflict.ClientFile.Id, _conflict.ClientFile.IsBackup)));

            Transmit(uc);

            if (_conflict.ServerFile != null &&
                _conflict.ServerFile.Id != _conflict.ClientFile.Id)
            {
                // Update the other file that was suggestion its new
                SyncItem us;
                if (_conflict.ServerFile.Type != FileType.File)
                    us = new SyncItem(new DownSyncFolderUpdateObject(_usersession, new FileId(_conflict.ServerFile.Id, _conflict.ServerFile.IsBackup)));
                else
                    us = new SyncItem(new DownSyncFileUpdateObject(_usersession, new FileId(_conflict.ServerFile.Id, _conflict.ServerFile.IsBackup)));
                Transmit(us);
            }

            // After these two things have happened our conflict resolution attempt has failed, wait for sync to handle this
            return true;
        }

        /// <summary>
        /// The server has no item for the resolution id. The local record decides whether there is
        /// still anything to apply.
        /// </summary>
        private bool FileNotFound(Message msg)
        {
            // Check to see if the item still needs changes synced
            GardaliaFileData fileData = _usersession.MetadataHandler.LoadFileData(_conflict.Resolution.Id);
            // If the local item is gone as well, the object finishes with true and Complete is not
            // called.
            if (fileData == null ||
                fileData.Deleted)
            {
                // Item no longer exists, return true
                LogEvent("Local item no longer exists, no action required");
                return true;
            }

            // Update the local client item
            UpdateClientItem(_conflict.Resolution.ToFile());

            // Persist the conflict handleing
            return HandleConflict(msg);
        }

        /// <summary>
        /// Carries out the chosen resolution once the server has answered. Each resolution type
        /// calls Complete, so waiters are freed once it has been carried out.
        /// </summary>
        private bool HandleConflict(Message msg)
        {
            // The MoveClient and MoveServer results are returned after Complete, and both methods
            // always return true. Resolution types not listed here return true without calling
            // Complete.
            switch (_conflict.ResolutionType)
            {
                case ConflictResolutionType.MoveClient:
                    bool clientMoved = MoveClient(msg);
                    Complete();
                    return clientMoved;
                case ConflictResolutionType.MoveServer:
                    bool serverMoved = MoveServer(msg);
                    Complete();
                    return serverMoved;
                case ConflictResolutionType.TakeClient:
                case ConflictResolutionType.TakeServer:
                    // Update the item that is being moved off the name we are about to take
                    if (_conflict.ServerFile.Name != _conflict.NameSuggestionServer)
                    {
                        // TakeClient and TakeServer: when the server item is renamed to its
                        // suggested name, the local record that still holds its current name under
                        // the same parent is re-synced. A pending Create re-queues that create;
                        // otherwise the server copy is pulled down.
                        GardaliaFileData existingServerItem = _usersession.MetadataHandler.GetMetadataByParentIdAndName(_conflict.ServerFile.ParentId, _conflict.ServerFile.Name);
                        if (existingServerItem != null &&
                            !existingServerItem.Deleted)
                        {
                            SyncItem upd;
                            if (existingServerItem.ChangeLogContains(ChangeType.Create))
                            {
                                if (existingServerItem.Type != FileType.File)
                                    upd = new SyncItem(new FolderCreateObject(_usersession, existingServerItem.Id));
                                else
                                    upd = new SyncItem(new FileCreateObject(_usersession, existingServerItem.Id));
                            }
                            else
                            {
                                if (existingServerItem.Type != FileType.File)
                                    upd = new SyncItem(new DownSyncFolderUpdateObject(_usersession, new FileId(existingServerItem.Id, existingServerItem.Backup)));
                                else
                                    upd = new SyncItem(new DownSyncFileUpdateObject(_usersession, new FileId(existingServerItem.Id, existingServerItem.Backup)));
                            }
                            Transmit(upd);
                        }
                    }

                    // Update the item that is being moved off the name we are about to taken
                    if (_conflict.ClientFile.Name != _conflict.NameSuggestionClient)
                    {
                        // When the client item is renamed to its suggested name, the server is
                        // asked what currently sits at the client's parent id and current name.
                        Message placeholderConflict = GetAdditionalData(new Message(MessageCode.GetFileDetails, new FileId(_conflict.ClientFile.ParentId, _conflict.ClientFile.Name, _conflict.ClientFile.IsBackup)));
                        if (placeholderConflict != null &&
                            placeholderConflict.Code == MessageCode.FileDetails)
                        {
                            File conflict = null;
                            // The first entry with no deletion date is picked. If every entry is
                            // deleted, the last one is kept, and an empty Data leaves conflict
                            // null. Example: entries [deleted, live, live] select the second
                            // entry.
                            foreach(byte[] data in placeholderConflict.Data)
                            {
                                conflict = new File(data);
                                if (conflict.DeletedDate == DateTime.MinValue)
                                    break;
                            }

                            if (conflict != null)
                            {
                                GardaliaFileData fileData = _usersession.MetadataHandler.LoadFileData(conflict.Id);

                                SyncObject update;
                                // If there is no local record for that server item, it is created
                                // locally with a down-sync create; otherwise it is updated.
                                if (fileData == null)
                                {
                                    if (conflict.Type == FileType.File)
                                        update = new SyncItem(new DownSyncFileCreateObject(_usersession, new FileId(conflict.Id, conflict.Backup)));
                                    else
                                        update = new SyncItem(new DownSyncFolderCreateObject(_usersession, new FileId(conflict.Id, conflict.Backup)));
                                }
                                else
                                {
                                    if (conflict.Type == FileType.File)
                                        update = new SyncItem(new DownSyncFileUpdateObject(_usersession, new FileId(conflict.Id, conflict.Backup)));
                                    else
                                        update = new SyncItem(new DownSyncFolderUpdateObject(_usersession, new FileId(conflict.Id, conflict.Backup)));
                                }

                                Transmit(update);
                            }
                        }
                    }

                    // Complete runs for both Take types even when neither name differed from its
                    // suggestion.
                    Complete();
                    return true;
            }

            return true;
        }

        /// <summary>
        /// Reached from both FileDetailsUpdated and FileNotFound, and msg.Code tells which one. The
        /// client item's local record is used without a null check.
        /// </summary>
        private bool MoveClient(Message msg)
        {
            GardaliaFileData fileData = _usersession.MetadataHandler.LoadFileData(_conflict.ClientFile.Id);

            // If the suggestion was not found, the item needs creating as we are not moving
            if (msg.Code == MessageCode.FileNotFound)
            {
                // On FileNotFound, the client item is treated as new. A Create change is logged if
                // none is pending; otherwise the pending create is queued directly.
                if (!fileData.ChangeLogContains(ChangeType.Create))
                    _usersession.MetadataHandler.LogChange(fileData.Path, ChangeType.Create);
                else
                {
                    SyncItem cu;
                    if (fileData.Type == FileType.File)
                        cu = new SyncItem(new FileCreateObject(_usersession, fileData.Id));
                    else
                        cu = new SyncItem(new FolderCreateObject(_usersession, fileData.Id));
                    Transmit(cu);
                }
            }
            else
            {
                // The server accepted the new details, so the client item is pulled down to pick
                // up its new name or location.
                SyncObject cuu;
                if (_conflict.ClientFile.Type == FileType.File)
                    cuu = new SyncItem(new DownSyncFileUpdateObject(_usersession, new FileId(_conflict.ClientFile.Id, _conflict.ClientFile.IsBackup)));
                else
                    cuu = new SyncItem(new DownSyncFolderUpdateObject(_usersession, new FileId(_conflict.ClientFile.Id, _conflict.ClientFile.IsBackup)));
                Transmit(cuu);
            }

            // If the move location has the local file then update it so it moves to the next move location
            if (_conflict.ServerFile != null)
            {
                // Any server item in the conflict is refreshed here. Unlike FileExists, there is
                // no check that its id differs from the client item's id.
                SyncObject suu;
                if (_conflict.ServerFile.Type == FileType.File)
                    suu = new SyncItem(new DownSyncFileUpdateObject(_usersession, new FileId(_conflict.ServerFile.Id, _conflict.ServerFile.IsBackup)));
                else
                    suu = new SyncItem(new DownSyncFolderUpdateObject(_usersession, new FileId(_conflict.ServerFile.Id, _conflict.ServerFile.IsBackup)));
                Transmit(suu);
            }

            return true;
        }

        /// <summary>
        /// The server item is refreshed first, so ServerFile must be set when MoveServer is the
        /// chosen resolution.
        /// </summary>
        private bool MoveServer(Message msg)
        {
            SyncObject uc;
            if (_conflict.ServerFile.Type == FileType.File)
                uc = new SyncItem(new DownSyncFileUpdateObject(_usersession, new FileId(_conflict.ServerFile.Id, _conflict.ServerFile.IsBackup)));
            else
                uc = new SyncItem(new DownSyncFolderUpdateObject(_usersession, new FileId(_conflict.ServerFile.Id, _conflict.ServerFile.IsBackup)));
            Transmit(uc);

            GardaliaFileData fileData = _usersession.MetadataHandler.LoadFileData(_conflict.ClientFile.Id);

            // If the suggestion was not found or a create is pending, queue the create
            if (msg.Code == MessageCode.FileNotFound ||
                fileData.ChangeLogContains(ChangeType.Create))
            {
                // A FileNotFound reply or a pending Create queues the create for the client item.
                // Otherwise the client item is pulled down.
                SyncItem cu;
                if (fileData.Type == FileType.File)
                    cu = new SyncItem(new FileCreateObject(_usersession, fileData.Id));
                else
                    cu = new SyncItem(new FolderCreateObject(_usersession, fileData.Id));
                Transmit(cu);
            }
            else
            {
                SyncObject cuu;
                if (_conflict.ClientFile.Type == FileType.File)
                    cuu = new SyncItem(new DownSyncFileUpdateObject(_usersession, new FileId(_conflict.ClientFile.Id, _conflict.ClientFile.IsBackup)));
                else
                    cuu = new SyncItem(new DownSyncFolderUpdateObject(_usersession, new FileId(_conflict.ClientFile.Id, _conflict.ClientFile.IsBackup)));
                Transmit(cuu);
            }

            return true;
        }

        #endregion Message Responces

        /// <summary>
        /// Compares the stored resolution with fresh server details, ignoring row version, and ids
        /// must match. If the local copy is live but the server copy carries any deletion date, the
        /// method returns true before any other field is checked. Example: local DeletedDate
        /// MinValue, server deleted, names different, result true. Otherwise the deletion date,
        /// hidden, name, parent, read-only and type must all be equal.
        /// </summary>
        private bool FilesMatch(File local, File server)
        {
            // Is it the same file
            if (local.Id != server.Id)
                return false;

            // Deleted status
            if (local.DeletedDate == DateTime.MinValue &&
                server.DeletedDate != DateTime.MinValue)
                return true;

            if (local.DeletedDate != server.DeletedDate)
                return false;

            // Hidden status
            if (local.Hidden != server.Hidden)
                return false;

            // Name of the item
            if (local.Name != server.Name)
                return false;

            // Is the parent id the same
            if (local.ParentId != server.ParentId)
                return false;

            // Check read only flag
            if (local.ReadOnly != server.ReadOnly)
                return false;

            // Is the type the same
            if (local.Type != server.Type)
                return false;

            // Return true, allowing resolution retry
            return true;
        }

        /// <summary>
        /// Sets the wait event that WaitForFinish waits on. Within this class it is called only
        /// from HandleConflict.
        /// </summary>
        public void Complete()
        {
            _waitEvent.Set();
        }

        /// <summary>
        /// With timeout set to true, the wait lasts at most TIMEOUT and TimedOut records whether
        /// that limit ran out. With false, it blocks until Complete is called.
        /// </summary>
        public void WaitForFinish(bool timeout)
        {
            if (timeout)
                _timedout = !_waitEvent.WaitOne(TIMEOUT, false);
            else
                _waitEvent.WaitOne();
        }

        public void Abort()
        {
        }
    }
}
