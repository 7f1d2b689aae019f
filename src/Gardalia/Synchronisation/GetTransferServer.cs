/*
 * Asks the server which transfer server and port to use, and stores the answer in Server and Port.
 * TransmissionComplete reads a TransferServer reply into those fields and clears them on
 * Unavailable. For any other code it logs a retry message and returns false. TransmissionFail
 * raises OnFailed before passing the failure to the base class. No reply path in this class calls
 * Complete, so WaitForFinish returns only when some other caller invokes Complete or the timeout
 * passes.
 */
using Gardalia.Communications;
using Gardalia.Interfaces;
using Gardalia.Objects;
using Gardalia.Synchronisation;
using Gardalia.Objects.Threading;

namespace Gardalia.Synchronisation
{
    public delegate void GotTransferServerDelegate(object source);

    public class GetTransferServer : SyncObject, ICompletable
    {
        private const string LOGNAME = "GetTransferServer";

        public event GotTransferServerDelegate OnGotTransferServer;
        public event TransmissionFailedDelegate OnFailed;

        private Message _message;
        private int _port;
        private string _server;
        private bool _timedout = false;
        private WaitObject _waitEvent;

        public int Port
        {
            get { return _port; }
        }

        public string Server
        {
            get { return _server; }
        }

        public GetTransferServer(IUserSession session)
            : base(session)
        {
            
            _waitEvent = new WaitObject(false);
            _message = new Message(MessageCode.GetTransferServer);
        }

        public override SyncDirection Direction
        {
            get { return SyncDirection.Information; }
        }

        public override string DisplayName
        {
            get { return GetResourceString("GetTransferServer_DisplayName", "Getting transfer server"); }
        }

        public override Message Message
        {
            get { return _message; }
        }

        public bool TimedOut
        {
            get { return _timedout; }
        }

        public override string LogName
        {
            get { return LOGNAME; }
        }

        public override bool TransmissionComplete(Message msg)
        {
            base.TransmissionComplete(msg);

            switch (msg.Code)
            {
                case MessageCode.TransferServer:
                    GotTransferServer(msg);
                    break;
                case MessageCode.Unavailable:
                    // Unavailable counts as an answer rather than a failure: the caller sees
                    // Server as null and Port as 0, and true is returned.
                    _server = null;
                    _port = 0;
                    break;
                default:
                    LogEvent("Could not get transfer server, trying again");
                    // Any other code, Error included, lands here; the log text treats returning
                    // false as a cue to try again.
                    return false;
            }
            return true;
        }

        public override void TransmissionFail(FailureReason reason, string message)
        {
            // Subscribers run before the base failure handling, and the call is skipped when no
            // handler is attached.
            if (OnFailed != null)
                OnFailed();

            base.TransmissionFail(reason, message);
        }

        private void GotTransferServer(Message msg)
        {
            // Only Data[0] is read, and it carries both the host and the port.
            TransferServer info = new TransferServer(msg.Data[0]);

            _port = info.Port;
            _server = info.Server;
        }

        public void Complete() 
        {
            _waitEvent.Set();
        }

        public void WaitForFinish(bool timeout)
        {
            if (timeout)
                _timedout = !_waitEvent.WaitOne(TIMEOUT, false);
            else _waitEvent.WaitOne();
        }

        public void Abort() 
        {
        }
    } 
} 
