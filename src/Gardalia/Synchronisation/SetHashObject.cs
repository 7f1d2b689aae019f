/*
 * Sends a file's hash and upload details to the server as a SetHash request, then queues the real
 * upload according to the reply. The Message getter builds the request lazily from freshly loaded
 * metadata and caches it. It returns null when no transfer is needed, or when a backup file on
 * disk no longer matches its stored size or modified time; in that case the hash is cleared and a
 * FileContentsChangeObject is transmitted instead. HashSet and DataChanged replies reload the
 * metadata and queue either a direct or a normal upload. Any other reply clears the cached request
 * and requeues this object.
 */
using System;
using System.Collections.Generic;
using Gardalia.Objects;
using Gardalia.Interfaces;
using Gardalia.Communications;
using Gardalia.Synchronisation.LiveSync;
using Gardalia.Synchronisation.DownSync;
using Gardalia.Synchronisation.DataTransfer;

namespace Gardalia.Synchronisation
{
    public class SetHashObject : SyncObject
    {
        private Message _message;

        /// <summary>
        /// Set from the constructor argument, then replaced by the metadata reloaded when a reply
        /// arrives.
        /// </summary>
        private GardaliaFileData _filedata;
        private Int64 _size;
        /// <summary>
        /// The id used to reload current metadata each time, rather than relying on the object
        /// passed in.
        /// </summary>
        private string _fileid;
        private string _displayname;
        private UploadDetails _uploaddetails;
        private const string LOGNAME = "SetHashObject";

        public string Path
        {
            get { return (_filedata != null ? _filedata.FileName : ""); }
        }

        public SetHashObject(IUserSession session, GardaliaFileData filedata)
            : base(session, filedata.Id)
        {
            _filedata = filedata;
            _fileid = filedata.Id;
            _displayname = string.Format(base.GetResourceString("SetHashObject_DisplayName", "Setting data for {0}"), filedata.FileName);
        }

        public override SyncDirection Direction
        {
            get { return SyncDirection.Information; }
        }

        public override string DisplayName
        {
            get { return _displayname; }
        }

        public override Message Message
        {
            get
            {
                // Built once and reused until the unexpected-reply branch clears it.
                if (_message == null)
                {
                    GardaliaFileData fdat = _usersession.MetadataHandler.LoadFileData(_fileid);
                    // Returns null when the file is missing, deleted, unhashed, a duplicate, has
                    // neither a Contents nor an Upload change, or ShouldTransfer rejects it.
                    if (fdat == null || fdat.Deleted || string.IsNullOrEmpty(fdat.Hash) || fdat.Duplicate || ((!fdat.ChangeLogContains(ChangeType.Contents) && !fdat.ChangeLogContains(ChangeType.Upload)) || !_usersession.MetadataHandler.ShouldTransfer(fdat)))
                    {
                        // Logs the first of those reasons that applies, checked in the same order.
                        if (fdat == null)
                            base.LogEvent("Returning null because filedata was null");
                        else if (fdat.Deleted)
                            base.LogEvent("Filedata was deleted");
                        else if (String.IsNullOrEmpty(fdat.Hash))
                            base.LogEvent("Filedata has no hash");
                        else if (fdat.Duplicate)
                            base.LogEvent("Filedata is marked as a duplicate");
                        else if (!fdat.ChangeLogContains(ChangeType.Contents) && !fdat.ChangeLogContains(ChangeType.Upload))
                            base.LogEvent("Filedata did not have a contents change");
                        else
                            base.LogEvent("Transfer not required");

                        return null;
                    }


                    if (fdat.Backup)
                    {
                        // While this file may not have changed at this point, and may still be uploaded,
                        // because it has changed between hashing and actually being uploaded, we need
                        // to requeue hashing now.
                        System.IO.FileInfo finfo = new System.IO.FileInfo(fdat.FullDataPath);
                        // A backup file that no longer exists on disk produces no request.
                        if (!finfo.Exists)
                            return null;
                        // The modified time is compared in its own kind: local times against
                        // LastWriteTime, UTC times against its UTC form. A time of unspecified
                        // kind is checked by size only. For example, a stored size of 100 against
                        // 120 on disk triggers a rehash.
                        if (fdat.Size != finfo.Length || (fdat.ModifiedDate.Kind == DateTimeKind.Local && fdat.ModifiedDate != finfo.LastWriteTime) || (fdat.ModifiedDate.Kind == DateTimeKind.Utc && fdat.ModifiedDate != finfo.LastWriteTime.ToUniversalTime()))
                        {
                            base.LogEvent("Backup item has changed. requeuing hash for ID {0}", fdat.Id);
                            // With the hash cleared, a later call to this getter fails the
                            // empty-hash test and returns null.
                            fdat.Hash = null;
                            _usersession.MetadataHandler.SaveFileData(fdat);
                            FileContentsChangeObject fcco = new FileContentsChangeObject(_usersession, fdat.Id, fdat.Path);
                            base.Transmit(new SyncItem(fcco));
                            return null;
                        }
                        // If not, continue syncing hash.
                    }
                    // The same size is passed for both size arguments of UploadDetails.
                    _size = _usersession.MetadataHandler.GetFileSize(fdat);
                    _uploaddetails = new UploadDetails(fdat.DataId, _size, _size, fdat.Hash, fdat.Id, fdat.FullChecksum, fdat.Backup);
                    _message = new Message(MessageCode.SetHash, new ITransmittable[] { _uploaddetails });
                }
                return _message;
            }
        }

        public override string LogName
        {
            get { return LOGNAME; }
        }

        public override bool TransmissionComplete(Message msg)
        {
            // The base handling runs before the reply code is examined.
            base.TransmissionComplete(msg);
            switch (msg.Code)
            {
                case MessageCode.DataChanged:
                    return DataChanged();
                case MessageCode.HashSet:
                    return HashSet(msg);
                default:
                    base.LogEvent("TransmissionComplete: Unexpected response \"{0}\"", msg.Code);
                    // Clearing the cache makes the requeued item rebuild its request from current
                    // metadata.
                    _message = null;
                    // If it fails here, we DO requeue, so it doesn't remove itself.
                    SynchronisationHandler.ReQueueInfoItem(this, this.IsBackup);
                    return true;
            }
        }

        private bool HashSet(Message msg)
        {
            DetailsRetrieved();
            // The first element carries the server's upload details; only their DataId is stored
            // locally.
            UploadDetails data = new UploadDetails(msg.Data[0]);
            // A second element, when present, supplies a RowVersion, which is cloned so the saved
            // metadata does not share the array.
            File file = (msg.Data.Length > 1) ? new File(msg.Data[1]) : null;
            _filedata = _usersession.MetadataHandler.LoadFileData(_fileid);
            // Nothing is saved or queued if the file was deleted or no longer needs transfer, but
            // the reply still returns true.
            if (_filedata != null && !_filedata.Deleted && _usersession.MetadataHandler.ShouldTransfer(_filedata))
            {
                _filedata.DataId = data.DataId;
                
                if (file != null)
                    _filedata.RowVersion = (Byte[])file.RowVersion.Clone();

                try
                {
                    _usersession.MetadataHandler.SaveFileData(_filedata);
                }
                catch (System.IO.FileNotFoundException)
                {
                    // Lost a race against the deletion handler, abort.
                    return false;
                }
                
                // An Upload change entry selects DirectUploadObject; otherwise FileUploadObject is
                // used.
                if (_filedata.ChangeLogContains(ChangeType.Upload))
                {
                    QueueUpload(new DirectUploadObject(_usersession, _filedata));
                }
                else
                {
                    QueueUpload(new FileUploadObject(_usersession, _filedata));
                }
            }
            return true;
        }


        private bool DataChanged()
        {
            // Fetch the metadata
            _filedata = _usersession.MetadataHandler.LoadFileData(_fileid);
            // Unlike HashSet, this path does not call ShouldTransfer and does not update DataId or
            // RowVersion before queuing the upload.
            if (_filedata != null && !_filedata.Deleted)
            {
                if (_filedata.ChangeLogContains(ChangeType.Upload))
                {
                    QueueUpload(new DirectUploadObject(_usersession, _filedata));
                }
                else
                {
                    QueueUpload(new FileUploadObject(_usersession, _filedata));
                }
            }
            return true;
        }
    }

}
