/*
 * Handles a file contents change going up by queuing the right transfer when Message is read; the
 * getter itself always returns null. After loading the record by id or path, it needs a Contents
 * change, an Upload change or an in-progress upload. A synced file with a hash and matching sizes
 * from both GetFileSize calls is uploaded, or only has its hash recorded if it is a backup item
 * that ShouldTransfer rejects. Any other synced file is queued for hashing. An unsynced file gets
 * a create item sent and this object requeued. A full pass sets _sent so that later reads do
 * nothing.
 */
namespace Gardalia.Synchronisation.LiveSync
{
    using System;

    using Gardalia.Interfaces;
    using Gardalia.Communications;
    using Gardalia.Objects;

    public class FileContentsChangeObject : SyncObject
    {
        const string LOGNAME = "FileContentsChangeObject";
        private string _fileid;
        private string _path;
        /// <summary>
        /// Stays false after the skip and requeue returns, so those cases are evaluated again on
        /// the next read.
        /// </summary>
        private bool _sent = false;

        public FileContentsChangeObject(IUserSession session, string fileid, string path)
            : base(session, fileid)
        {
            _fileid = fileid;
            _path = path;
        }

        public override SyncDirection Direction
        {
            get { return SyncDirection.Up; }
        }
        public override string DisplayName
        {
            get { return null; }
        }

        public override Message Message
        {
            get
            {
                try
                {
                    if (_sent)
                        return null;

                    DetailsRetrieved();
                    LogEvent("Reached top of stack");
                    LogEvent("Loading filedata by id");
                    GardaliaFileData data = _usersession.MetadataHandler.LoadFileData(_fileid);
                    // Falls back to the path only when the id lookup fails and a path exists.
                    if (data == null && _path != null)
                    {
                        LogEvent("Loading filedata by id was null, loading by path");
                        data = _usersession.MetadataHandler.GetFileDataByPath(_path);
                    }
                    if (data != null && !data.Deleted)
                    {
                        // An item that is already uploading goes ahead even when its log has no
                        // Contents change, and so does one whose Contents change was collapsed
                        // into an Upload change once the service accepted the item.
                        if (!data.ChangeLogContains(ChangeType.Contents) && !data.ChangeLogContains(ChangeType.Upload) && !data.Uploading)
                        {
                            LogEvent("Item does not contain a contents change, skipping");
                            return null;
                        }

                        if (data.IsSynced)
                        {
                            // Both a hash and equal results from the two GetFileSize calls are
                            // needed. A size mismatch sends even a hashed file back for hash
                            // calculation.
                            if (data.Hash != null && 
                                _usersession.MetadataHandler.GetFileSize(data, true) == _usersession.MetadataHandler.GetFileSize(data,false))
                            {
                                // Items that are not backups always transfer. Backup items
                                // transfer only when ShouldTransfer agrees; otherwise only a
                                // SetHashObject info item is queued and no data is uploaded.
                                if (!data.Backup || _usersession.MetadataHandler.ShouldTransfer(data))
                                {
                                // A contents change should always mean that the file has changed
                                if (data.ChangeLogContains(ChangeType.Upload))
                                {
                                    // An Upload change in the log selects DirectUploadObject; a
                                    // log with only a Contents change, or an item that is already
                                    // uploading, gets FileUploadObject. The Backup flag is passed
                                    // to the queue in both cases.
                                    SynchronisationHandler.QueueUploadSyncItem(new Gardalia.Synchronisation.DataTransfer.DirectUploadObject(_usersession, data), data.Backup);
                                }
                                else
                                {
                                    SynchronisationHandler.QueueUploadSyncItem(new Gardalia.Synchronisation.DataTransfer.FileUploadObject(_usersession, data), data.Backup);
                                }
                                }
                                else
                                    SynchronisationHandler.QueueInfoItem(new SetHashObject(_usersession, data), false, data.Backup);
                            }
                            else
                            {
                                // Queue the item for hash calcs
                                if (!data.Backup || _usersession.MetadataHandler.ShouldTransfer(data))
                                {
                                    // A backup item with no usable hash that ShouldTransfer
                                    // rejects gets nothing queued, yet _sent is still set below.
                                    LogEvent("Queuing item for hash ParentID: {0}, Name: {1}", data.ParentId, data.FileName);
                                    SynchronisationHandler.QueueForHash(data);
                                }
                            }
                        }
                        else
                        {
                            // Queue it for upload
                            LogEvent("Item not synced yet, requeuing");
                            // Sends a create item for the unsynced file, then requeues this object
                            // so the contents change is tried again later.
                            Transmit(new SyncItem(new FileCreateObject(_usersession, data.Id)));
                            _sent = false;
                            ReQueue();
                            return null;
                        }
                    }
                    else
                    {
                        // Reports whether the record was absent or marked deleted; this case still
                        // sets _sent.
                        LogEvent("Could not find \"{0}\" ({1}. filedate was {2})", _path, _fileid, data != null ? "deleted" : "null");
                    }
                    _sent = true;
                }
                catch (Exception ex)
                {
                    LogEvent("Error in FileContentsChangeObject - {0}", ex);
                    // The error is logged under this object's name and rethrown unchanged.
                    throw;
                }
                return null;
            }
        }

        public override string LogName
        {
            get { return LOGNAME; }
        }
    }
}
