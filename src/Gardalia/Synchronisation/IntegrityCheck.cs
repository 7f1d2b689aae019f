/*
 * Runs the full integrity check against the server's file list. The constructor prepares a
 * GetServerTime request. The ServerTime reply resets the session's sync timestamps and switches
 * Message to a GetPreSyncList request. The reply to that request feeds every server FileId into
 * the integrity handler before PerformIntegrityCheck runs, and the handler calls back through
 * GetFileDetails and TransmitUpdate to read server records and queue sync items. Event is set
 * after any reply other than ServerTime has been handled, while Complete, WaitForFinish and Reset
 * work on a second wait object.
 */
using System;
using System.Collections.Generic;
using Gardalia.Communications;
using Gardalia.Exceptions;
using Gardalia.Interfaces;
using Gardalia.Objects;
using Gardalia.Objects.Threading;
using Gardalia.Synchronisation.DownSync;
using Gardalia.Synchronisation.LiveSync;

namespace Gardalia.Synchronisation
{
    public class IntegrityCheck : SyncObject, ICompletable
    {
        private const string LOGNAME = "IntegrityCheck";

        /// <summary>
        /// Set in the finally block of TransmissionComplete, so it fires even when handling the
        /// reply threw.
        /// </summary>
        private WaitObject _event;
        private Message _message;
        private WaitObject _waitEvent;
        /// <summary>
        /// Volatile because Abort may run on another thread while PopulateServerList loops over the
        /// server list.
        /// </summary>
        private volatile bool _aborted;
        private IIntegrityCheckHandler _integrityHandler;

        public event UpdateStatusDelegate OnUpdateStatus;
        public event UpdateProgressDelegate OnUpdateProgress;

        public override bool CanRequeue
        {
            get { return false; }
        }

        public WaitObject Event
        {
            get { return _event; }
        }

        public List<IntegrityFix> Fixes
        {
            get { return _integrityHandler.Fixes; }
        }

        public List<string> LostFiles
        {
            get { return _integrityHandler.LostFiles; }
        }

        /// <summary>
        /// True only once PerformIntegrityCheck has returned, whereas Success is already true as
        /// soon as the PreSyncList reply is taken.
        /// </summary>
        public bool IntegrityCheckSuccess
        {
            get { return _checksuccess; }
        }

        private bool _success = false;
        private bool _checksuccess = false;
        private bool _timedout = false;

        public IntegrityCheck(IUserSession session)
            : base(session)
        {
            _waitEvent = new WaitObject(false);
            _event = new WaitObject(false);
            // First request of the sequence; TransmissionComplete replaces it after the ServerTime
            // reply.
            _message = new Message(MessageCode.GetServerTime, new ITransmittable[] { new IntWrapper(4) });
            // BackupIntegrityCheck passes true here; this class passes false and builds every
            // FileId with false too.
            _integrityHandler = session.MetadataHandler.GetIntegrityHandler(false);
            _integrityHandler.OnUpdateProgress += new Action<int>(UpdateProgress);
            _integrityHandler.OnLogEvent += new Action<string>(LogEvent4);
            _integrityHandler.OnGetFileDetails += new GetFileDetailsDelegate(GetFileDetails);
            _integrityHandler.OnTransmitUpdate += new TransmitUpdateDelegate(TransmitUpdate);
            _integrityHandler.OnGetResourceString += new GetString<string>(GetResourceString);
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

        public bool Success
        {
            get { return _success; }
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
        /// Exceptions from either step are logged and swallowed, so this always returns true. Reply
        /// codes other than the two handled ones fall through without setting _success.
        /// </summary>
        public override bool TransmissionComplete(Message msg)
        {
            try
            {
                base.TransmissionComplete(msg);
                switch (msg.Code)
                {
                    case MessageCode.ServerTime:
                        TimeStamp serverTime = new TimeStamp(msg.Data[0]);
                        // The server time becomes both the integrity sync time and the sync start,
                        // and the stored last and pre-sync times are deleted.
                        _usersession.Config.IntegritySyncTime = serverTime.Index;
                        _usersession.Config.SyncStart = serverTime.Index;
                        _usersession.Config.DeleteLastSyncTime();
                        _usersession.Config.DeletePreSyncTime();
                        _success = true;
                        _message = new Message(MessageCode.GetPreSyncList, new ITransmittable[] { new TimeStamp(new byte[0], true) });
                        return true;
                    case MessageCode.PreSyncList:
                        _success = true;
                        return PopulateServerList(msg);
                }
            }
            catch (Exception e)
            {
                LogEvent("Unknown error performing IntegrityCheck\r\n{0}", e.ToString());
            }
            finally
            {
                // Skipped for ServerTime because the sequence is not finished until the pre-sync
                // list has been handled. Any other code, including unhandled ones, signals Event.
                if (msg.Code != MessageCode.ServerTime)
                    _event.Set();
            }
            return true;
        }

        /// <summary>
        /// Runs only the local pass and never touches _success; on failure it logs the error and
        /// shows the connection error.
        /// </summary>
        public void StartIntegrityCheck()
        {
            try
            {
                UpdateStatus(GetResourceString("IntegrityCheck_LocalData", "Checking Local data"));
                _integrityHandler.StartIntegrityCheck();
                UpdateStatus(GetResourceString("IntegrityCheck_ServerDetails", "Getting server details"));
            }
            catch (Exception ex)
            {
                _usersession.LogEvent(this, ex.ToString());
                _usersession.UIHandler.IntegrityCheck_ShowConnectionError();
            }
        }

        /// <summary>
        /// Adds each server FileId to the handler, then runs the comparison. With 3 ids and an
        /// abort after the first is added, the loop breaks before the second, and
        /// PerformIntegrityCheck still runs with that one id.
        /// </summary>
        private bool PopulateServerList(Message msg)
        {
            foreach (byte[] data in msg.Data)
            {
                if (_aborted)
                    break;
                FileId id = new FileId(data);
                _integrityHandler.AddFileId(id);
            }
            UpdateStatus(GetResourceString("IntegrityCheck_DisplayName", "Performing integrity check"));
            _integrityHandler.PerformIntegrityCheck();
            _checksuccess = true;
            return true;
        }

        private void UpdateProgress(int percent)
        {
            if (OnUpdateProgress != null)
                OnUpdateProgress(percent);
        }

        private void UpdateStatus(string status)
        {
            if (OnUpdateStatus != null)
                OnUpdateStatus(status);
        }

        /// <summary>
        /// Returns an empty string unless exactly a key and a default are given and a UI handler
        /// exists.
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
        /// Unlike the backup variant, forceUpdate plays no part in deletes; it only reaches the
        /// down-sync update objects.
        /// </summary>
        private void TransmitUpdate(string fileid, string path, ChangeType updateType, FileType fileType, bool downSync, bool forceUpdate)
        {
            switch (updateType)
            {
                case ChangeType.Create:
                    if (downSync && fileType == FileType.File)
                        Transmit(new SyncItem(new DownSyncFileCreateObject(_usersession, new FileId(fileid, false))));
                    else if (downSync)
                        Transmit(new SyncItem(new DownSyncFolderCreateObject(_usersession, new FileId(fileid, false))));
                    else if (fileType == FileType.File)
                        Transmit(new SyncItem(new FileCreateObject(_usersession, fileid)));
                    else
                        Transmit(new SyncItem(new FolderCreateObject(_usersession, fileid)));
                    break;
                case ChangeType.Delete:
                    if (downSync && fileType == FileType.File)
                        Transmit(new SyncItem(new DownSyncFileDeleteObject(_usersession, new FileId(fileid, false))));
                    else if (downSync)
                        Transmit(new SyncItem(new DownSyncFolderDeleteObject(_usersession, new FileId(fileid, false))));
                    else if (fileType == FileType.File)
                        Transmit(new SyncItem(new FileDeleteObject(_usersession, fileid)));
                    else
                        Transmit(new SyncItem(new FolderDeleteObject(_usersession, fileid)));
                    break;
                case ChangeType.Update:
                    if (downSync && fileType == FileType.File)
                        Transmit(new SyncItem(new DownSyncFileUpdateObject(_usersession, new FileId(fileid, false), forceUpdate)));
                    else if (downSync)
                        Transmit(new SyncItem(new DownSyncFolderUpdateObject(_usersession, new FileId(fileid, false), forceUpdate)));
                    else if (fileType == FileType.File)
                        Transmit(new SyncItem(new UpdateFileObject(_usersession, fileid)));
                    else
                        Transmit(new SyncItem(new UpdateFolderObject(_usersession, fileid)));
                    break;
                case ChangeType.Duplicate:
                    Transmit(new SyncItem(new FileDuplicateObject(_usersession, fileid, path)));
                    break;
                default:
                    throw new Exception(string.Format("ChangeType of {0} is not implemented", updateType));
            }
        }

        /// <summary>
        /// A null reply aborts the check with IntegrityCheckFailedException. FileNotFound or no
        /// data returns null, so the handler treats the file as missing on the server.
        /// </summary>
        private File GetFileDetails(string id)
        {
            Message response = GetAdditionalData(new Message(MessageCode.GetFileDetails, new ITransmittable[] { new FileId(id, false) }));
            if (response == null)
                throw new IntegrityCheckFailedException();
            if (response.Code == MessageCode.FileNotFound || response.Data.Length == 0)
                return null;
            return new File(response.Data[0]);
        }

        public void Complete()
        {
            _waitEvent.Set();
        }

        /// <summary>
        /// TimedOut changes only when waiting with a timeout; it becomes true if TIMEOUT passes
        /// before Complete signals.
        /// </summary>
        public void WaitForFinish(bool timeout)
        {
            if (timeout)
                _timedout = !_waitEvent.WaitOne(TIMEOUT, false);
            else
                _waitEvent.WaitOne();
        }

        /// <summary>
        /// Clears the completion signal and _success only; _checksuccess, _timedout, _aborted and
        /// Event keep their values.
        /// </summary>
        public void Reset()
        {
            _waitEvent.Reset();
            _success = false;
        }

        /// <summary>
        /// The flag stops the loop in PopulateServerList; the handler is aborted separately.
        /// </summary>
        public void Abort()
        {
            _aborted = true;
            _integrityHandler.Abort();
        }
    }
}
