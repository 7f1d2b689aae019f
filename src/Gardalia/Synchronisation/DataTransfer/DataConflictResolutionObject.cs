using System;
using System.IO;
using Gardalia.Interfaces;
using Gardalia.Objects;
using Gardalia.Communications;
using Gardalia.Synchronisation.DownSync;

namespace Gardalia.Synchronisation.DataTransfer
{
    /// <summary>
    /// Settles a content clash by taking the server's data, taking the client's, or keeping both
    /// under a new name. The work runs once, when Message is first read.
    /// </summary>
    public class DataConflictResolutionObject : SyncObject
    {
        private const string LOGNAME = "DataConflictResolutionObject";

        private Conflict _conflict;
        private bool _notified;
        private bool _sent = false;

        public DataConflictResolutionObject(IUserSession usersession, Conflict conflict) :
            base(usersession, conflict.Resolution.Id)
        { _conflict = conflict; }

        public override SyncDirection Direction
        {
            get { return SyncDirection.Up; }
        }

        public override string DisplayName
        {
            get
            {
                if (_conflict.Resolution != null)
                    return string.Format(GetResourceString("Conflict_ResolvingConflictFor", "Resolving conflict for '{0}'"), _conflict.Resolution.Name);
                else
                    return GetResourceString("Conflict_ResolvingConflict", "Resolving conflict");
            }
        }

        public override Message Message
        {
            get
            {
                // After one pass the work is not repeated, and Message always returns null because
                // nothing is sent from here.
                if (_sent)
                    return null;

                LogEvent("Resolving Data Conflict");

                // Resolve based on the type
                if (_conflict.ResolutionType == ConflictResolutionType.CreateDuplicate)
                    _sent = CreateDuplicate(_conflict);
                else if (_conflict.ResolutionType == ConflictResolutionType.TakeServer)
                    _sent = TakeServerContent(_conflict);
                else if (_conflict.ResolutionType == ConflictResolutionType.TakeClient)
                    _sent = TakeClientContent(_conflict);

                // Return 
                return null;
            }
        }

        public override string LogName
        {
            get
            {
                return LOGNAME;
            }
        }

        public override string ToString()
        {
            if (_conflict.Resolution != null)
                return string.Format(GetResourceString("Conflict_ResolvingConflictFor", "Resolving conflict for '{0}'"), _conflict.Resolution.Name);
            else
                return GetResourceString("Conflict_ResolvingConflict", "Resolving conflict");
        }

        private bool TakeClientContent(Conflict conflict)
        { 
            // Take the client content by updading the servers version / row versions so that it then overrides
            GardaliaFileData fd = _usersession.MetadataHandler.LoadFileData(conflict.ClientFile.Id);
            if (fd == null ||
                fd.Deleted)
            {
                _usersession.LogEvent(this, "Returning because filedata is null / deleted");
                return true;
            }

            // Update the filedata data id
            fd.DataId = conflict.ServerFile.DataId;
            _usersession.MetadataHandler.SaveFileData(fd);

            // Queue the upload to overwrite this version
            FileUploadObject fileUpload = new FileUploadObject(_usersession, fd);
            QueueUpload(fileUpload);
            return true;
        }

        private bool TakeServerContent(Conflict conflict)
        {
            // Take the server content by reseting the file, encase hashes are different
            GardaliaFileData fd = _usersession.MetadataHandler.LoadFileData(conflict.ClientFile.Id);
            if (fd == null ||
                fd.Deleted)
            {
                _usersession.LogEvent(this, "Returning because filedata is null / deleted");
                return true;
            }

            // Cancel current upload, we're taking the server files
            _usersession.SynchronisationHandler.AbortUpload(conflict.ClientFile.Id, false);

            // Clear the file, locate the client one for clearing
            try
            {
                // Clearing can fail while another program holds the file open. The user is told
                // once, and the object requeues until the file frees up.
                _usersession.MetadataHandler.ClearFile(fd);
            }
            catch (IOException)
            {
                // Don't show message twice
                if (!_notified)
                {
                    LogEvent("Error setting file length to 0 for path {0}", fd.Path);
                    _usersession.ShowNotification(string.Format(GetResourceString("Sync_CannotBeUpdated", "The file '{0}' is in use and cannot be updated\r\n\r\nWe will keep trying until the file becomes free"), fd.Path), ToolTipIcon.Info);
                    _notified = true;
                }

                // Re-transmit the message
                ResetSendCount();
                ReQueue();
                return false;
            }

            // Hash, data id and size are reset so the download is not skipped as already matching.
            // The content changes (and the Upload change they collapse into) are also dropped so
            // the old data is not uploaded.
            fd.Hash = null;
            fd.DataId = 0;
            fd.Size = 0;
            fd.Downloading = true;
            fd.Online = true;
            fd.DownloadPref = DownloadPreference.None;
            fd.RemoveAllChangeTypes(ChangeType.Contents);
            fd.RemoveAllChangeTypes(ChangeType.Upload);
            _usersession.MetadataHandler.SaveFileData(fd);

            // Queue the download
            FileDownloadObject fileDownload = new FileDownloadObject(_usersession, fd);
            QueueDownload(fileDownload);

            return true;
        }

        private bool CreateDuplicate(Conflict conflict)
        {
            // Create duplicate a rename, create new and reupload the current file alongside the new item
            GardaliaFileData parentFileData;
            GardaliaFileData fileData = _usersession.MetadataHandler.LoadFileData(conflict.ClientFile.Id);

            if (fileData == null ||
                fileData.Deleted)
            {
                _usersession.LogEvent(this, "Returning because filedata is null / deleted");
                return true;
            }

            string folder = Path.GetDirectoryName(fileData.Path);
            parentFileData = _usersession.MetadataHandler.GetFileDataByPath(folder);

            string destinationPath = Path.Combine(folder, conflict.Resolution.Name);
            GardaliaFileData intendedDestination = _usersession.MetadataHandler.GetFileDataByPath(destinationPath);
            // Another item already holds the new name, so the original upload is retried instead
            // of the move.
            if (intendedDestination != null &&
                !intendedDestination.Deleted)
            {
                // An item already exists at the new location, re-queue the original upload
                _usersession.LogEvent(this, "File found at new location, re-queuing original upload");
                FileUploadObject fileUpload = new FileUploadObject(_usersession, fileData);
                QueueUpload(fileUpload);
                return true;
            }

            // Cancel current upload, we're going to keep this file item
            _usersession.SynchronisationHandler.AbortUpload(conflict.ClientFile.Id, false);

            // Move the file
            try
            {
                _usersession.MetadataHandler.MoveFileItem(fileData, parentFileData, conflict.Resolution.Name);
            }
            catch (IOException)
            {
                // Don't show message twice
                if (!_notified)
                {
                    LogEvent("Error moving item from path {0}", fileData.Path);
                    _usersession.ShowNotification(string.Format(GetResourceString("Sync_CannotBeMoved", "The file '{0}' is in use and cannot be moved\r\n\r\nWe will keep trying until the file becomes free"), fileData.Path), ToolTipIcon.Info);
                    _notified = true;
                }

                // Re-transmit the message
                ResetSendCount();
                ReQueue();
                return false;
            }

            // Change file id
            string newId = Guid.NewGuid().ToString("N");
            _usersession.MetadataHandler.UpdateFileId(fileData, newId);
            fileData.Id = newId;

            // Some update actions use long running commands, by the time they have finished the update / create changes maybe be in place
            // If we queue an upload, by the time the upload returns and due to priorities the update occurs there will be a delay
            // In this time the file monitor may kick in and attempt to check for updates, this will return missing and cause an upload retry
            // To help prevent this happening we want to update the list with the changelog so we have updated information but don't queue
            fileData = _usersession.MetadataHandler.LoadFileData(newId);

            // Clear the change log so we are clean
            fileData.ClearChangeLog();
            // A data id of 0 makes the upload start a new item instead of a version of the
            // server's data.
            fileData.DataId = 0;
            _usersession.MetadataHandler.SaveFileData(fileData);

            // The original item has been moved out of the way so restore to the server
            Transmit(new SyncItem(new DownSyncFileCreateObject(_usersession, new FileId(conflict.ServerFile.Id, conflict.ServerFile.IsBackup))), true);

            // Log and attempt the upload / create on the new item
            _usersession.MetadataHandler.LogChange(fileData, ChangeType.Create);
            _usersession.MetadataHandler.LogChange(fileData, ChangeType.Contents);
            return true;
        }
    }
}
