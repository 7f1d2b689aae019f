/*
 * Handles one upward file change by choosing a follow-up action when its Message property is first
 * read, never by returning a message itself: every path returns null. The file record is loaded by
 * id, or by path if that fails. A synced, hashed file gets a direct upload queued. A synced file
 * without a hash is sent for hash calculation once its physical file is found. An unsynced file
 * gets a create item sent and this object requeued. The _sent flag latches after a full pass, so
 * later reads return null at once; exceptions are logged and rethrown.
 */
namespace Gardalia.Synchronisation
{
    #region ADDDIRECTORY;

    using System;
using System.Collections.Generic;

using Gardalia.Interfaces;
using Gardalia.Communications;
using Gardalia.Objects;
using Synchronisation.DataTransfer;
#endregion

public class DirectUploadChangeObject : SyncObject
{
    const string LOGNAME = "DirectUploadChangeObjeect";

    private string _fileid;
    private string _path;
    /// <summary>
    /// Set true only at the end of a full pass. Early returns (no Upload change, missing physical
    /// file, requeue) leave it false, so the next read of Message runs the whole check again.
    /// </summary>
    private bool _sent = false;

    public DirectUploadChangeObject(IUserSession session, string fileid, string path)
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
                // The path lookup runs only when the id lookup gives null and a path was supplied;
                // with a null path, an unknown id goes straight to the not-found branch.
                if (data == null && _path != null)
                {
                    LogEvent("Loading filedata by id was null, loading by path");
                    data = _usersession.MetadataHandler.GetFileDataByPath(_path);
                }
                if (data != null && !data.Deleted)
                {
                    // Only records whose change log holds an Upload change go on; this also makes
                    // sure that FindFirstChangeType below finds a change to read OldName from.
                    if (!data.ChangeLogContains(ChangeType.Upload))
                    {
                        LogEvent("Item does not contain a contents change, skipping");
                        return null;
                    }

                    if (data.IsSynced)
                    {
                        // A stored hash means the contents can be sent directly, so no hash
                        // calculation is queued.
                        if (data.Hash != null)
                        {
                        	QueueUpload(new Synchronisation.DataTransfer.DirectUploadObject(_usersession, data));
                        }
                        else
                        {
                            // Check the file exists locally before queueing it for hash calcs.
                            Change oldname = data.FindFirstChangeType(ChangeType.Upload);
                            // The existence check uses OldName from the first Upload change, not
                            // the current path.
                            System.IO.FileInfo info = new System.IO.FileInfo(oldname.OldName);
                            if (!info.Exists)
                            {
                                // Once SendCount passes 10 (for example at 11) it stops requeuing
                                // and simply returns, leaving the item unhandled.
                                if (SendCount > 10)
                                {
                                    LogEvent("Physical file {0} not found 10 times, exiting", info.FullName);
                                    return null;
                                }
                                LogEvent("Physical file not found, requeuing");
                                ReQueue();
                                return null;
                            }
                            // Queue the item for hash calcs
                            LogEvent("Queuing item for hash ParentID: {0}, Name: {1}", data.ParentId, data.FileName);
                            SynchronisationHandler.QueueForHash(data);
                        }
                    }
                    else
                    {
                        // Queue it for upload
                        LogEvent("Item not synced yet, requeuing");
                        // Sending a create item first gives the record a chance to become synced
                        // before this object runs again after ReQueue.
                        Transmit(new SyncItem(new Synchronisation.LiveSync.FileCreateObject(_usersession, data.Id)));
                        _sent = false;
                        ReQueue();
                        return null;
                    }
                }
                else
                {
                    // The last argument tells whether the record was missing entirely or only
                    // marked deleted.
                    LogEvent("Could not find \"{0}\" ({1}. filedate was {2})", _path, _fileid, data != null ? "deleted" : "null");
                }
                _sent = true;
            }
            catch (Exception ex)
            {
                LogEvent("Error in DirectUploadChangeObjeect - {0}", ex);
                // A bare throw keeps the original stack trace after the error is logged.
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
