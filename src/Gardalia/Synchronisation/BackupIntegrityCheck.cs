/*
 * Runs the integrity check for backup data. An integrity handler from the session's metadata
 * handler does the local checking and calls back into this object to fetch file details and child
 * lists from the server, to queue create, delete, update or duplicate sync items, and to report
 * status and progress. StartIntegrityCheck runs the local pass and builds the VerifyDataIds
 * request that Message returns. TransmissionComplete takes the reply and queues re-uploads for the
 * data ids the server lists. Complete, WaitForFinish and Reset let callers wait on the outcome,
 * and Abort stops the handler.
 */
using System;
using System.Collections.Generic;
using Gardalia.Communications;
using Gardalia.Exceptions;
using Gardalia.Interfaces;
using Gardalia.Objects;
using Gardalia.Objects.Threading;
using Gardalia.Synchronisation.DataTransfer;
using Gardalia.Synchronisation.DownSync;
using Gardalia.Synchronisation.LiveSync;

namespace Gardalia.Synchronisation
{
    public class BackupIntegrityCheck : SyncObject, ICompletable
    {
        private const string LOGNAME = "BackupIntegrityCheck";

        /// <summary>
        /// Set only by Complete and cleared by Reset; WaitForFinish blocks on it.
        /// </summary>
        private WaitObject _waitEvent;
        /// <summary>
        /// Stays null until StartIntegrityCheck assigns it, so Message returns null before that
        /// call.
        /// </summary>
        private Message _message;
        private IIntegrityCheckHandler _integrityHandler;

        public event UpdateStatusDelegate OnUpdateStatus;
        public event UpdateProgressDelegate OnUpdateProgress;
        public event Action<bool> OnSetUnknownProgress;

        /// <summary>
        /// Set by StartIntegrityCheck and TransmissionComplete; Success also requires that the
        /// handler has not been aborted.
        /// </summary>
        private bool _success = false;
        private bool _timedout = false;

        public BackupIntegrityCheck(IUserSession session)
            : base(session)
        {
            _waitEvent = new WaitObject(false);
            // IntegrityCheck passes false here, and this class also builds every FileId with true.
            // Every handler callback is wired below, so the handler reaches the server and the UI
            // only through this object.
            _integrityHandler = session.MetadataHandler.GetIntegrityHandler(true);
            _integrityHandler.OnUpdateProgress += new Action<int>(UpdateProgress);
            _integrityHandler.OnLogEvent += new Action<string>(LogEvent4);
            _integrityHandler.OnGetFileDetails += new GetFileDetailsDelegate(GetFileDetails);
            _integrityHandler.OnTransmitUpdate += new TransmitUpdateDelegate(TransmitUpdate);
            _integrityHandler.OnUpdateStatus += new Action<string>(UpdateStatus);
            _integrityHandler.OnGetChildItems += new GetChildItemsDelegate(_integrityHandler_OnGetChildItems);
            _integrityHandler.OnSetUnknownProgress += new Action<bool>(SetUnknownProgress);
            _integrityHandler.OnGetResourceString += new GetString<string>(GetResourceString);
        }

        public override bool CanRequeue
        {
            get { return false; }
        }

        public override Message Message
        {
            get { return _message; }
        }

        public override string DisplayName
        {
            get { return GetResourceString("IntegrityCheck_DisplayName", "Performing integrity check"); }
        }

        public override SyncDirection Direction
        {
            get { return SyncDirection.Down; }
        }

        public bool Aborted
        {
            get { return _integrityHandler.Aborted; }
        }

        public bool Success
        {
            // Aborting after a good reply turns Success back to false, because the handler's
            // Aborted state is read on every access.
            get { return _success && !Aborted; }
        }

        public bool TimedOut
        {
            get { return _timedout; }
        }

        public override string LogName
        {
            get { return LOGNAME; }
        }

        /// <summary>
        /// This is an iterator, so the GetChildItems request is sent only when enumeration starts,
        /// and the "unexpected response code" exception surfaces on the first MoveNext rather than
        /// at the call. Progress is reported after each item is handed out, using the count before
        /// the increment: with 4 items the values are 0, 25, 50 and 75, and 100 is never reported
        /// here.
        /// </summary>
        private IEnumerable<FileId> _integrityHandler_OnGetChildItems(string fileid)
        {
            Message request = new Message(MessageCode.GetChildItems, new ITransmittable[] { new FileId(fileid, true) });
            Message response = GetAdditionalData(request);
            // A null reply and any code other than ChildItems are treated alike.
            if (response == null || response.Code != MessageCode.ChildItems)
                throw new Exception("unexpected response code");

            int count = 0;
            byte[][] items = response.Data;
            foreach (byte[] item in items)
            {
                yield return new FileId(item);
                UpdateProgress((int)(count++ * 100.0 / items.Length));
            }
        }

        /// <summary>
        /// Must run before Message is read. It runs the local pass through the handler, then packs
        /// the handler's uploaded data ids into a VerifyDataIds request. Any exception is logged
        /// and shown to the user as a connection error, leaving _success false and _message
        /// unchanged.
        /// </summary>
        public void StartIntegrityCheck()
        {
            try
            {
                UpdateStatus(GetResourceString("IntegrityCheck_LocalData", "Checking Local data"));
                _integrityHandler.StartIntegrityCheck();
                List<long> dataIds = _integrityHandler.GetUploadedDataIds();
                if (dataIds != null && dataIds.Count > 0)
                {
                    LongWrapper[] ids = new LongWrapper[dataIds.Count];
                    int i = 0;
                    // The anonymous method captures i, so ids keeps the order of dataIds: [7, 9]
                    // gives ids[0] wrapping 7 and ids[1] wrapping 9.
                    dataIds.ForEach(delegate(long l) { ids[i++] = new LongWrapper(l); });
                    _message = new Message(MessageCode.VerifyDataIds, ids);
                }
                else
                    _message = new Message(MessageCode.VerifyDataIds);
                _success = true;
                UpdateStatus(GetResourceString("IntegrityCheck_ServerDetails", "Getting server details"));
            }
            catch (Exception ex)
            {
                _success = false;
                _usersession.LogEvent(this, ex.ToString());
                _usersession.UIHandler.IntegrityCheck_ShowConnectionError();
            }
        }

        /// <summary>
        /// Called by the handler to turn one detected difference into a transmitted sync item.
        /// downSync picks the down-sync object family and fileType picks the file or folder
        /// variant. Any ChangeType outside the four cases throws.
        /// </summary>
        private void TransmitUpdate(string fileid, string path, ChangeType updateType, FileType fileType, bool downSync, bool forceUpdate)
        {
            switch (updateType)
            {
                case ChangeType.Create:
                    if (downSync && fileType == FileType.File)
                        Transmit(new SyncItem(new DownSyncFileCreateObject(_usersession, new FileId(fileid, true))));
                    else if (downSync)
                        Transmit(new SyncItem(new DownSyncFolderCreateObject(_usersession, new FileId(fileid, true))));
                    else if (fileType == FileType.File)
                        Transmit(new SyncItem(new FileCreateObject(_usersession, fileid)));
                    else
                        Transmit(new SyncItem(new FolderCreateObject(_usersession, fileid)));
                    break;
                case ChangeType.Delete:
                    // For deletes, forceUpdate wins over downSync and fileType: every forced
                    // delete becomes a ForceDeleteObject, which checks the server and removes a
                    // folder's children before the folder itself.
                    if (forceUpdate)
                        Transmit(new SyncItem(new ForceDeleteObject(_usersession, fileid)));
                    else if (downSync && fileType == FileType.File)
                        Transmit(new SyncItem(new DownSyncFileDeleteObject(_usersession, new FileId(fileid, true))));
                    else if (downSync)
                        Transmit(new SyncItem(new DownSyncFolderDeleteObject(_usersession, new FileId(fileid, true))));
                    else if (fileType == FileType.File)
                        Transmit(new SyncItem(new FileDeleteObject(_usersession, fileid)));
                    else
                        Transmit(new SyncItem(new FolderDeleteObject(_usersession, fileid)));
                    break;
                case ChangeType.Update:
                    if (downSync && fileType == FileType.File)
                        Transmit(new SyncItem(new DownSyncFileUpdateObject(_usersession, new FileId(fileid, true), forceUpdate)));
                    else if (downSync)
                        Transmit(new SyncItem(new DownSyncFolderUpdateObject(_usersession, new FileId(fileid, true), forceUpdate)));
                    else if (fileType == FileType.File)
                        Transmit(new SyncItem(new UpdateFileObject(_usersession, fileid)));
                    else
                        Transmit(new SyncItem(new UpdateFolderObject(_usersession, fileid)));
                    break;
                case ChangeType.Duplicate:
                    // Duplicates ignore downSync, fileType and forceUpdate, and this is the only
                    // case that uses path.
                    Transmit(new SyncItem(new FileDuplicateObject(_usersession, fileid, path)));
                    break;
                default:
                    throw new Exception(string.Format("ChangeType of {0} is not implemented", updateType));
            }
        }

        /// <summary>
        /// Fetches one file's server record for the handler. A null reply aborts the check with
        /// IntegrityCheckFailedException. FileNotFound or an empty data list returns null, so the
        /// handler can treat the file as absent.
        /// </summary>
        private File GetFileDetails(string id)
        {
            Message response = GetAdditionalData(new Message(MessageCode.GetFileDetails, new ITransmittable[] { new FileId(id, true) }));
            if (response == null)
                throw new IntegrityCheckFailedException();
            if (response.Code == MessageCode.FileNotFound || response.Data.Length == 0)
                return null;
            return new File(response.Data[0]);
        }

        private void SetUnknownProgress(bool enable)
        {
            if (OnSetUnknownProgress != null)
                OnSetUnknownProgress(enable);
        }

        private void UpdateStatus(string status)
        {
            if (OnUpdateStatus != null)
                OnUpdateStatus(status);
        }

        private void UpdateProgress(int percent)
        {
            if (OnUpdateProgress != null)
                OnUpdateProgress(percent);
        }

        /// <summary>
        /// Returns the UI handler's localised string for a key and default pair. With any other
        /// argument count, or with no session or UI handler, it returns an empty string rather than
        /// the default.
        /// </summary>
        private string GetResourceString(params string[] args)
        {
            if (args.Length == 2)
            {
                string key = args[0];
                string defaultValue = args[1];
                if (_usersession != null && _usersession.UIHandler != null)
                    return _usersession.UIHandler.GetResourceString(key, defaultValue);
            }
            return string.Empty;
        }

        /// <summary>
        /// Only the three handled codes set _success; any other reply code throws after the base
        /// class has processed the message.
        /// </summary>
        public override bool TransmissionComplete(Message msg)
        {
            base.TransmissionComplete(msg);
            switch (msg.Code)
            {
                case MessageCode.SubItems:
                    bool result = SubItems(msg);
                    _success = true;
                    return result;
                case MessageCode.VerifyDataIds:
                    _success = true;
                    List<long> invalidIds = new List<long>();
                    // Each data block holds one invalid id reported by the server. The handler
                    // maps these ids to pairs of local file data and data id, and each pair is
                    // queued as a ReuploadDataObject transfer.
                    foreach (byte[] data in msg.Data)
                    {
                        LongWrapper wrapper = new LongWrapper(data);
                        invalidIds.Add(wrapper.Value);
                    }
                    List<KeyValuePair<GardaliaFileData, long>> reuploads = _integrityHandler.SetInvalidDataIds(invalidIds);
                    foreach (KeyValuePair<GardaliaFileData, long> pair in reuploads)
                    {
                        QueueTransfer(new ReuploadDataObject(_usersession, pair.Key, pair.Value));
                    }
                    return true;
                case MessageCode.InvalidRequest:
                    _success = true;
                    return true;
                default:
                    throw new Exception("Unexpected response code");
            }
        }

        private bool SubItems(Message msg)
        {
            return true;
        }

        public void Complete()
        {
            _waitEvent.Set();
        }

        /// <summary>
        /// With timeout true, the wait is bounded by the inherited TIMEOUT and TimedOut records
        /// whether Complete failed to signal in time. With false, it blocks until Complete and
        /// TimedOut keeps its previous value.
        /// </summary>
        public void WaitForFinish(bool timeout)
        {
            if (timeout)
                _timedout = !_waitEvent.WaitOne(TIMEOUT, false);
            else
                _waitEvent.WaitOne();
        }

        /// <summary>
        /// Clears the completion signal and both flags but not _message, so Message still returns
        /// the request from the last StartIntegrityCheck.
        /// </summary>
        public void Reset()
        {
            _waitEvent.Reset();
            _success = false;
            _timedout = false;
        }

        /// <summary>
        /// Only the handler is told; Aborted and Success read its state afterwards.
        /// </summary>
        public void Abort()
        {
            _integrityHandler.Abort();
        }
    }
}
