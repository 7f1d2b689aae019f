/*
 * Runs one download pass as a chain of request and reply exchanges with the server. The first
 * request asks for the server time. Each reply is dispatched by TransmissionComplete, which either
 * puts the next request in _message and returns false, or returns true. Created, deleted and
 * changed file lists become per-item create, update or delete objects, split into files and
 * folders and queued in batches. _totalitems is summed across replies and decides, when the
 * changed list arrives, how the sync interval and the saved start time are updated. A caller
 * blocks in WaitForFinish until Complete sets the wait object.
 */
using System;
using Gardalia.Synchronisation.DataTransfer;
using Gardalia.Objects;
using Gardalia.Communications;
using Gardalia.Interfaces;
using Gardalia.Exceptions;

namespace Gardalia.Synchronisation.DownSync
{
    public class DownSync : SyncObject, ICompletable
    {
        private const string LOGNAME = "DownSync";
        /// <summary>
        /// Set only by WaitForFinish, and cleared there again once the server time reply has been
        /// received.
        /// </summary>
        private bool _timedout = false;
        /// <summary>
        /// Becomes true once a server time reply is handled; WaitForFinish uses it to turn a
        /// timed-out wait into an unlimited one.
        /// </summary>
        private bool _sent = false;
        /// <summary>
        /// Set by the public Abort and checked only in ServerTime, before any file list is
        /// requested.
        /// </summary>
        private bool _abort = false;
        private byte[] _since;
        private Message _message;
        private byte[] _servertime;
        /// <summary>
        /// Running count of items across the created, deleted and changed replies, so ChangedFiles
        /// sees the total for the whole pass.
        /// </summary>
        private Int32 _totalitems;
        private string _displayname;
        private Objects.Threading.WaitObject _waitEvent;
        /// <summary>
        /// Set through the explicit ICompletable.Abort and checked inside each item loop; it is
        /// volatile because it is read while a reply is being processed.
        /// </summary>
        private volatile bool _aborted = false;

        public DownSync(IUserSession session, Byte[] since) : base(session)
        {
            _waitEvent = new Objects.Threading.WaitObject(false);
            _since = since;
            _totalitems = 0;
            // An empty since array is logged as "0"; otherwise its bytes are logged as
            // hyphen-separated hex.
            _usersession.LogEvent(this, "Created downsync object with time " + (since.Length != 0 ? BitConverter.ToString(since, 0) : "0"));
            // The first request is always GetServerTime; later requests replace this field as
            // replies arrive.
            _message = new Message(MessageCode.GetServerTime, new ITransmittable[] { new IntWrapper(1) });
            _displayname = GetResourceString("DownSync_DisplayName", "Getting file list from server...");
        }

        public override Message Message
        {
            get { return _message; }
        }

        public override SyncDirection Direction
        {
            get { return SyncDirection.Sync; }
        }

        public override string DisplayName
        {
            get { return _displayname; }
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
        /// Any reply code not listed ends the exchange by returning true.
        /// </summary>
        public override bool TransmissionComplete(Message msg)
        {
            switch (msg.Code)
            {
                case MessageCode.ServerTime:
                    return ServerTime(msg);
                case MessageCode.CreatedFiles:
                    return CreatedFiles(msg);
                case MessageCode.DeletedFiles:
                    return DeletedFiles(msg);
                case MessageCode.ChangedFiles:
                    return ChangedFiles(msg);
                case MessageCode.TryAgainLater:
                    return TryAgainLater(msg);
                case MessageCode.Error:
                    return Error();
            }
            return true;
        }

        private bool CreatedFiles(Message msg)
        {
            DetailsRetrieved();
            // Counted before the abort check, so items skipped by an abort still count toward the
            // total.
            _totalitems += msg.Data.Length;
            FileId[] data = new FileId[msg.Data.Length];
            int i = 0;
            foreach(Byte[] fid in msg.Data)
            {
                data[i++] = new FileId(fid);
            }
            if (data.Length > 0)
                LogEvent("Receieved {0} created files", data.Length);

            System.Collections.ArrayList files = new System.Collections.ArrayList();
            System.Collections.ArrayList folders = new System.Collections.ArrayList();

            foreach (FileId fid in data)
            {
                // Stopping here still queues the items built so far, because the batch calls below
                // run after the loop.
                if (_aborted)
                {
                    break;
                }
                fid.Name = string.Empty;
                fid.ParentId = string.Empty;

                // Every type other than FileType.File is handled as a folder.
                if (fid.Type == FileType.File)
                {
                    DownSyncFileCreateObject obj = new DownSyncFileCreateObject(_usersession, fid);
                    obj.IsBackup = IsBackup;
                    files.Add(new SyncItem(obj));
                }
                else
                {
                    DownSyncFolderCreateObject obj = new DownSyncFolderCreateObject(_usersession, fid);
                    obj.IsBackup = IsBackup;
                    folders.Add(new SyncItem(obj));
                }
            }

            // For creations, folders are queued before files. The changed and deleted handlers
            // queue files first.
            SynchronisationHandler.QueueSyncItemBatch((SyncObject[])folders.ToArray(typeof(SyncObject)), IsBackup);
            SynchronisationHandler.QueueSyncItemBatch((SyncObject[])files.ToArray(typeof(SyncObject)), IsBackup);

            // Requests deletions since the same start time and returns false so the exchange
            // continues.
            _message = new Message(MessageCode.GetDeletedFiles, new ITransmittable[] { new TimeStamp(_since, true) });
            return false;
        }

        private bool ChangedFiles(Message msg)
        {
            DetailsRetrieved();
            _totalitems += msg.Data.Length;
            FileId[] data = new FileId[msg.Data.Length];
            int i = 0;
            foreach (Byte[] fid in msg.Data)
            {
                data[i++] = new FileId(fid);
            }

            if (data.Length > 0)
                LogEvent("Received {0} changed files", data.Length);

            System.Collections.ArrayList files = new System.Collections.ArrayList();
            System.Collections.ArrayList folders = new System.Collections.ArrayList();

            foreach (FileId fid in data)
            {
                if (_aborted)
                {
                    break;
                }
                fid.Name = string.Empty;
                fid.ParentId = string.Empty;

                if (fid.Type == FileType.File)
                {
                    DownSyncFileUpdateObject obj = new DownSyncFileUpdateObject(_usersession, fid);
                    obj.IsBackup = IsBackup;
                    files.Add(new SyncItem(obj));
                }
                else
                {
                    DownSyncFolderUpdateObject obj = new DownSyncFolderUpdateObject(_usersession, fid);
                    obj.IsBackup = IsBackup;
                    folders.Add(new SyncItem(obj));
                }
            }

            SynchronisationHandler.QueueSyncItemBatch((SyncObject[])files.ToArray(typeof(SyncObject)), IsBackup);
            SynchronisationHandler.QueueSyncItemBatch((SyncObject[])folders.ToArray(typeof(SyncObject)), IsBackup);
            
            // If the whole pass saw nothing, for example 0 created, 0 deleted and 0 changed, the
            // interval is decreased. With 3 created and 2 changed the total is 5, so the interval
            // is reset and the server time becomes the new start.
            if (_totalitems == 0)
                SynchronisationHandler.DecreaseSyncInterval();
            else
            {
                // The server time saved by ServerTime becomes Config.SyncStart only when items
                // were received.
                SynchronisationHandler.ResetSyncInterval();
                // RowVersion watermark.
                SynchronisationHandler.ShouldCommitSyncTime = true;
                // Timestamp
                _usersession.Config.SyncStart = _servertime;
            }
            // Reports to the handler whether this pass found anything to download.
            _usersession.SynchronisationHandler.ItemsToDownSync = _totalitems > 0;
            
            // The changed list is the last reply handled, so the exchange ends here.
            return true;
        }

        private bool DeletedFiles(Message msg)
        {
            DetailsRetrieved();
            _totalitems += msg.Data.Length;
            FileId[] data = new FileId[msg.Data.Length];
            int i = 0;
            foreach (Byte[] fid in msg.Data)
            {
                data[i++] = new FileId(fid);
            }

            if (data.Length > 0)
                LogEvent("Received {0} deleted files", data.Length);

            System.Collections.ArrayList files = new System.Collections.ArrayList();
            System.Collections.ArrayList folders = new System.Collections.ArrayList();

            foreach (FileId fid in data)
            {
                if (_aborted)
                {
                    break;
                }
                fid.Name = string.Empty;
                fid.ParentId = string.Empty;

                if (fid.Type == FileType.File)
                {
                    DownSyncFileDeleteObject obj = new DownSyncFileDeleteObject(_usersession, fid);
                    obj.IsBackup = IsBackup;
                    files.Add(new SyncItem(obj));
                }
                else
                {
                    DownSyncFolderDeleteObject obj = new DownSyncFolderDeleteObject(_usersession, fid);
                    obj.IsBackup = IsBackup;
                    folders.Add(new SyncItem(obj));
                }
            }

            SynchronisationHandler.QueueSyncItemBatch((SyncObject[])files.ToArray(typeof(SyncObject)), IsBackup);
            SynchronisationHandler.QueueSyncItemBatch((SyncObject[])folders.ToArray(typeof(SyncObject)), IsBackup);

            // This request carries only the since time, unlike the one sent after ServerTime,
            // which also carries the server time.
            _message = new Message(MessageCode.GetChangedFiles, new ITransmittable[] { new TimeStamp(_since, true) });
            return false;
        }

        private bool ServerTime(Message msg)
        {
            DetailsRetrieved();
            // A public Abort that arrives before the server time reply ends the pass before any
            // file list is requested.
            if (_abort)
                return true;

            
            // An optional second element holds an embedded message that is passed to the session's
            // update handling.
            if (msg.Data.Length > 1)
            {
                Message update = new Message(msg.Data[1]);
                _usersession.HandleUpdateMessage(update);
            }
            
            _sent = true;
            // The first element is parsed as a TimeStamp, and its Index is kept for the next
            // request and for a later SyncStart commit.
            _servertime = new TimeStamp(msg.Data[0]).Index;
            _message = new Message(MessageCode.GetChangedFiles, new ITransmittable[] { new TimeStamp(_since, true), new TimeStamp(_servertime, true) });
            return false;
        }

        private bool TryAgainLater(Message msg)
        {
            // Used when the reply has no payload or its first element is empty; otherwise the
            // server's value replaces it.
            long interval = 30000L;
            if (msg.Data.Length > 0 && msg.Data[0].Length > 0)
            {
                LongWrapper l = new LongWrapper(msg.Data[0]);
                interval = l.Value;
            }
            SynchronisationHandler.SetSyncInterval(interval);
            return true;
        }

        /// <summary>
        /// Always throws, so an Error reply never returns a result to TransmissionComplete.
        /// </summary>
        private static bool Error()
        {
            throw new DownSyncFailedException();
        }

        public void Abort()
        {
            _abort = true;
        }

        void ICompletable.Abort()
        {
            _aborted = true;
        }

        /// <summary>
        /// Releases any thread blocked in WaitForFinish.
        /// </summary>
        public void Complete()
        {
            _waitEvent.Set();
        }

        /// <summary>
        /// With timeout set, the first wait is limited to TIMEOUT. If it expires after the server
        /// time reply has already arrived, TimedOut is cleared and the wait continues with no
        /// limit. So TimedOut stays true only when the server never answered the first request.
        /// </summary>
        public void WaitForFinish(bool timeout)
        {
            if (timeout)
                _timedout = !_waitEvent.WaitOne(TIMEOUT, false);
            else
                _waitEvent.WaitOne();

            if (_timedout && _sent)
            {
                _timedout = false;
                _waitEvent.WaitOne();
            }
        }

    }
}
