namespace Gardalia.Synchronisation
{
    #region ADDDIRECTORY;

    using System;
using System.Collections.Generic;
#if (__MonoCS__)
using System.Threading;
#endif

using Gardalia.Interfaces;
using Gardalia.Communications;
using Gardalia.Objects;
using Gardalia.Exceptions;
using Gardalia.Objects.Threading;
#endregion

public class IntegrityCheckStream : SyncObject, ICompletable
{
    #region Private delegates 

    private UpdateStatusDelegate _updateStatus;
    private UpdateProgressDelegate _updateProgress;
    private Action<bool> _unknownProgress;

    private const string LOGNAME = "IntegrityCheck";

    private WaitObject _event;
    private Message _message;

    private WaitObject _waitEvent;
    private volatile bool _aborted;
    #endregion
    IIntegrityCheckHandler _integrityHandler = null;

    #region Events

    public event UpdateStatusDelegate OnUpdateStatus
    {
        add
        {
            UpdateStatusDelegate _localIntance, _newInstance;
            do
            {
                _localIntance = _updateStatus;
                _newInstance = (UpdateStatusDelegate)Delegate.Combine(_localIntance, value);
            } while (_localIntance != System.Threading.Interlocked.CompareExchange(ref _updateStatus, _newInstance, _localIntance));
        }

        remove
        {
            UpdateStatusDelegate _localIntance, _newInstance;
            do
            {
                _localIntance = _updateStatus;
                _newInstance = (UpdateStatusDelegate)Delegate.Remove(_localIntance, value);
            } while (_localIntance != System.Threading.Interlocked.CompareExchange(ref _updateStatus, _newInstance, _localIntance));
        }
    }

    public event UpdateProgressDelegate OnUpdateProgress
    {
        add
        {
            UpdateProgressDelegate _localIntance, _newInstance;
            do
            {
                _localIntance = _updateProgress;
                _newInstance = (UpdateProgressDelegate)Delegate.Combine(_localIntance, value);
            } while (_localIntance != System.Threading.Interlocked.CompareExchange(ref _updateProgress, _newInstance, _localIntance));
        }

        remove
        {
            UpdateProgressDelegate _localIntance, _newInstance;
            do
            {
                _localIntance = _updateProgress;
                _newInstance = (UpdateProgressDelegate)Delegate.Remove(_localIntance, value);
            } while (_localIntance != System.Threading.Interlocked.CompareExchange(ref _updateProgress, _newInstance, _localIntance));
        }
    }
    public event Action<bool> OnSetUnknownProgress
    {
        add
        {
            Action<bool> _localIntance, _newInstance;
            do
            {
                _localIntance = _unknownProgress;
                _newInstance = (Action<bool>)Delegate.Combine(_localIntance, value);
            } while (_localIntance != System.Threading.Interlocked.CompareExchange(ref _unknownProgress, _newInstance, _localIntance));
        }

        remove
        {
            Action<bool> _localIntance, _newInstance;
            do
            {
                _localIntance = _unknownProgress;
                _newInstance = (Action<bool>)Delegate.Remove(_localIntance, value);
            } while (_localIntance != System.Threading.Interlocked.CompareExchange(ref _unknownProgress, _newInstance, _localIntance));
        }
    }
    #endregion

    #region ctor / dctor

    public IntegrityCheckStream(IUserSession session)
        : base(session)
    {
        _waitEvent = new WaitObject(false);
        _event = new WaitObject(false);
        _message = new Message(MessageCode.GetServerTime, new IntWrapper(4));
        _integrityHandler = session.MetadataHandler.GetIntegrityHandler(false);
        _integrityHandler.OnUpdateProgress += new Action<int>(UpdateProgress);
        _integrityHandler.OnLogEvent += new Action<string>(LogEvent4);
        _integrityHandler.OnGetFileDetails += new GetFileDetailsDelegate(GetFileDetails);
        _integrityHandler.OnTransmitUpdate += new TransmitUpdateDelegate(TransmitUpdate);
        _integrityHandler.OnSetUnknownProgress += new Action<bool>(SetUnknownProgress);
        _integrityHandler.OnUpdateStatus += new Action<string>(UpdateStatus);
        _integrityHandler.OnGetResourceString += new GetString<string>(GetResourceString);
    }

    #endregion

    #region Properties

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
        get { return _success; }
    }
    public WaitObject Event
    {
        get { return _event; }
    }
    public bool TimedOut
    {
        get { return _timedout; }
    }
    public List<IntegrityFix> Fixes
    {
        get { return _integrityHandler.Fixes; }
    }
    public override string LogName
    {
        get { return LOGNAME; }
    }
    public List<string> LostFiles
    {
        get { return _integrityHandler.LostFiles; }
    }
    public bool IntegrityCheckSuccess
    {
        get { return _checksuccess && !Aborted; }
    }

    #endregion

    #region Interface methods

    public override bool CanRequeue
    {
        get { return false; }
    }

    #endregion

    #region Internal methods

    public override bool TransmissionComplete(Message msg)
    {
        try
        {
            base.TransmissionComplete(msg);
            switch (msg.Code)
            {
                case MessageCode.ServerTime:
                    return ServerTime(msg);

                case MessageCode.GetTeamFolderPermissions:
                    return TeamFolderPermissions(msg);

                case MessageCode.TransferServer:
                    return TransferServer(msg);

                case MessageCode.PreSyncCount:
                    return PreSyncCount(msg);

                case MessageCode.VerifyDataIds:
                    List<long> datids = new List<long>();
                    foreach (byte[] data in msg.Data)
                    {
                        LongWrapper id = new LongWrapper(data);
                        datids.Add(id.Value);
                    }
                    var forreupload = _integrityHandler.SetInvalidDataIds(datids);
                    foreach (var item in forreupload)
                    {
                        QueueTransfer(new Synchronisation.DataTransfer.ReuploadDataObject(_usersession, item.Key, item.Value));
                    }
                    return true;

                case MessageCode.InvalidRequest:
                    return true;
            }
            return true;
        }
        catch (Exception ex)
        {
            LogEvent("Unknown error performing IntegrityCheck\r\n{0}", ex.ToString());
            return true;
        }
        finally
        {
            if (msg.Code != MessageCode.ServerTime)
                _event.Set();
        }
    }

    private bool _success = false;

    public void StartIntegrityCheck()
    {
        try
        {

            UpdateStatus(GetResourceString("IntegrityCheck_LocalData", "Checking Local data"));
            _integrityHandler.StartIntegrityCheck();
            _checksuccess = !Aborted;
            UpdateStatus(GetResourceString("IntegrityCheck_ServerDetails", "Getting server details"));
        }
        catch (Exception ex)
        {
            _checksuccess = false;
            _usersession.LogEvent(this, ex.ToString());
            _usersession.UIHandler.IntegrityCheck_ShowConnectionError();
        }
    }

    private bool PreSyncCount(Message msg)
    {
        var bleh = new LongWrapper(msg.Data[0]);
        try
        {
            _integrityHandler.PrepareServerItems((int)bleh.Value);
            Gardalia.SocketClient.ThrottledStreamWrapper[] stream =
                SendAdditionalData(new Message(MessageCode.GetPreSyncStream), ReadMode.Read);
            byte[] lengthdata = new byte[2];
            while (!Aborted)
            {
                int readBytes = stream[0].Read(lengthdata, 0, 2);

                if (readBytes == 0)
                {
                    break;
                }
                else if (readBytes != 2)
                {
                    readBytes = stream[0].Read(lengthdata, 1, 1);
                    if (readBytes == 0)
                    {
                        break;
                    }
                }
                short len = Common.BitConverter.ToInt16(lengthdata, 0);
                byte[] data = new byte[len];
                readBytes = stream[0].Read(data, 0, data.Length);
                while (readBytes < data.Length)
                {
                    int cycle = stream[0].Read(data, readBytes, data.Length - readBytes);
                    if (cycle == 0)
                    {
                        break;
                    }
                    readBytes += cycle;
                }
                if (readBytes != data.Length)
                {
                    break;
                }
                File f = new File(data);
                _integrityHandler.AddFileId(new FileId() { Id = f.Id, Name = f.Name, ParentId = f.ParentId, Type = f.Type }, f.Uploaded, f.RootId);
            }
        }
        finally
        {
            UpdateConnectionDetails(_usersession.Config.ServerAddress, _usersession.Config.ServerPort);
        }
        _message = new Message(MessageCode.GetServerTime, new IntWrapper(4));
        return false;
    }

    private bool TransferServer(Message msg)
    {
        _message = new Message(MessageCode.GetPreSyncCount);
        var bleh = new TransferServer(msg.Data[0]);
        UpdateConnectionDetails(bleh.Server, bleh.Port);

        return false;
    }

    private bool ServerTime(Message msg)
    {
        _success = true;

        if (_integrityHandler.Initialised)
        {
        	_checksuccess = false;
            _integrityHandler.PerformIntegrityCheck();
            _checksuccess = !Aborted;

            if (_checksuccess)
            {
                List<long> datids = _integrityHandler.GetUploadedDataIds();
                if (datids != null && datids.Count > 0)
                {
                    LongWrapper[] ids = new LongWrapper[datids.Count];
                    int i = 0;
                    datids.ForEach(l => { ids[i] = new LongWrapper(l); i++; });
                    _message = new Message(MessageCode.VerifyDataIds, ids);
                }
                else
                    _message = new Message(MessageCode.VerifyDataIds);
                return false;
            }
            else
                return true;
        }
        else
        {
            TimeStamp ts = new TimeStamp(msg.Data[0]);
            _usersession.Config.IntegritySyncTime = ts.Index;
            _usersession.Config.SyncStart = ts.Index;
            _usersession.Config.DeleteLastSyncTime();
            _usersession.Config.DeletePreSyncTime();
            _message = new Message(MessageCode.GetTeamFolderPermissions);
            return false;
        }
    }

    private bool TeamFolderPermissions(Message msg)
    {
        List<TeamFolderMapping> items = new List<TeamFolderMapping>();
        foreach (var item in msg.Data)
        {
            items.Add(new TeamFolderMapping(item));
        }
        _message = new Message(MessageCode.GetTransferServer);
        _integrityHandler.SetTeamFolderPermissions(items);
        return true;
    }

    private void SetUnknownProgress(bool enable)
    {
        if (_unknownProgress != null)
            _unknownProgress(enable);
    }

    private void UpdateProgress(int percent)
    {
        if (_updateProgress != null)
            _updateProgress(percent);
    }

    private void UpdateStatus(string status)
    {
        if (_updateStatus != null)
            _updateStatus(status);
    }

    private string GetResourceString(params string[] args)
    {
        if (args.Length == 2)
        {
            string resname = args[0];
            string defaultvalue = args[1];
            if (_usersession != null && _usersession.UIHandler != null)
                return _usersession.UIHandler.GetResourceString(resname, defaultvalue);
        }
        return string.Empty;
    }

    private void TransmitUpdate(string fileid, string path, ChangeType updateType, FileType fileType, bool downSync, bool forceUpdate)
    {
        switch (updateType)
        {
            case ChangeType.Create:
                if (downSync && fileType == FileType.File)
                    Transmit(new SyncItem(new Synchronisation.DownSync.DownSyncFileCreateObject(_usersession, new FileId(fileid, false))));
                else if (downSync)
                    Transmit(new SyncItem(new Synchronisation.DownSync.DownSyncFolderCreateObject(_usersession, new FileId(fileid, false))));
                else if (fileType == FileType.File)
                    Transmit(new SyncItem(new Synchronisation.LiveSync.FileCreateObject(_usersession, fileid)));
                else
                    Transmit(new SyncItem(new Synchronisation.LiveSync.FolderCreateObject(_usersession, fileid)));
                break;
            case ChangeType.Delete:
                if (downSync && fileType == FileType.File)
                    Transmit(new SyncItem(new Synchronisation.DownSync.DownSyncFileDeleteObject(_usersession, new FileId(fileid, false))));
                else if (downSync)
                    Transmit(new SyncItem(new Synchronisation.DownSync.DownSyncFolderDeleteObject(_usersession, new FileId(fileid, false))));
                else if (fileType == FileType.File)
                    Transmit(new SyncItem(new Synchronisation.LiveSync.FileDeleteObject(_usersession, fileid)));
                else
                    Transmit(new SyncItem(new Synchronisation.LiveSync.FolderDeleteObject(_usersession, fileid)));
                break;
            case ChangeType.Update:
                if (downSync && fileType == FileType.File)
                    Transmit(new SyncItem(new Synchronisation.DownSync.DownSyncFileUpdateObject(_usersession, new FileId(fileid, false), forceUpdate)));
                else if (downSync)
                    Transmit(new SyncItem(new Synchronisation.DownSync.DownSyncFolderUpdateObject(_usersession, new FileId(fileid, false), forceUpdate)));
                else if (fileType == FileType.File)
                    Transmit(new SyncItem(new Synchronisation.LiveSync.UpdateFileObject(_usersession, fileid)));
                else
                    Transmit(new SyncItem(new Synchronisation.LiveSync.UpdateFolderObject(_usersession, fileid)));
                break;
            case ChangeType.Duplicate:
                Transmit(new SyncItem(new Synchronisation.LiveSync.FileDuplicateObject(_usersession, fileid, path)));
                break;
            case ChangeType.Contents:
                Transmit(new SyncItem(new Synchronisation.LiveSync.FileContentsChangeObject(_usersession, fileid, path)));
                break;
            default:
                throw new Exception(String.Format("ChangeType of {0} is not implemented",updateType));
        }
    }

    private Objects.File GetFileDetails(string id)
    {
        Message result = GetAdditionalData(new Message(MessageCode.GetFileDetails, new FileId(id, false)));
        if (result == null)
            throw new IntegrityCheckFailedException();

        if (result.Code == MessageCode.FileNotFound || result.Data.Length == 0)
            return null;
        return new Objects.File(result.Data[0]);
    }

    public void Complete()
    {
        _waitEvent.Set();
    }

    public void WaitForFinish(bool timeout)
    {
        if (timeout)
            _timedout = !_waitEvent.WaitOne(TIMEOUT, false);
        else
            _waitEvent.WaitOne();
    }

    public void Reset(bool connectionTest)
    {
        _waitEvent.Reset();
        _success = false;
        _checksuccess = false;
        _message = !connectionTest ? new Message(MessageCode.GetTransferServer) : new Message(MessageCode.GetServerTime, new IntWrapper(4));
    }
    public void Abort()
    {
        _integrityHandler.Abort();
    }
    #endregion

    private bool _timedout = false;
    private bool _checksuccess = false;
}
}
