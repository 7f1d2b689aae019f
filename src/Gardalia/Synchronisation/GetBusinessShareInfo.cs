/*
 * Requests the share details and account list for one file from the server, and exposes the result
 * through Share, Accounts and Success. The constructor builds a GetShareInfo2 message from the
 * file's id and share id. TransmissionComplete hands the reply to ShareDetails or Error, and both
 * call Complete to set the wait object, which releases a caller blocked in WaitForFinish. If a
 * nonzero share id comes back as share 0, the request is rebuilt with share id 0, false is
 * returned and no completion is signalled.
 */
using System.Collections.Generic;
using Gardalia.Communications;
using Gardalia.Interfaces;
using Gardalia.Objects;
using Gardalia.Objects.Threading;

namespace Gardalia.Synchronisation
{
    public class GetBusinessShareInfo : SyncObject, ICompletable
    {
        private const string LOGNAME = "GetBusinessShareInfo";

        private GardaliaFileData _fileData;

        private bool _success = false;
        private bool _timedout = false;

        public ShareDetails Share { get; private set; }

        public List<Account> Accounts { get; private set; }

        public bool Success
        {
            get { return _success; }
        }

        private WaitObject _waitEvent;

        private Message _message;
        /// <summary>
        /// Starts as the file's share id and is only ever changed to 0, so the rebuild in
        /// ShareDetails can happen at most once.
        /// </summary>
        private long _shareid;

        public GetBusinessShareInfo(IUserSession session, GardaliaFileData fileData)
            : base(session)
        {
            _fileData = fileData;
            _shareid = _fileData.ShareId;

            _waitEvent = new WaitObject(false);

            _message = new Message(MessageCode.GetShareInfo2, new SharedFile { FileID = _fileData.Id, ShareID = _shareid });

        }

        public override SyncDirection Direction
        {
            get { return SyncDirection.Up; }
        }

        public override string DisplayName
        {
            get { return GetResourceString("GetShareInfo_DisplayName", "Getting share info"); }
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
                case MessageCode.ShareDetails: return ShareDetails(msg);
                case MessageCode.Error: return Error(msg);
            }

            // Codes other than ShareDetails and Error return true without calling Complete, so a
            // caller waiting without a timeout stays blocked.
            return true;
        }

        private bool ShareDetails(Message msg)
        {
            Share = new ShareDetails(msg.Data[0]);

            if (Share.ShareID == 0 && _shareid != 0)
            {
                _shareid = 0;

                // Message returns this new object from now on, so the next read of Message gives
                // the request with share id 0.
                _message = new Message(MessageCode.GetShareInfo2, new SharedFile { FileID = _fileData.Id, ShareID = _shareid });

                return false;
            }

            Accounts = new List<Account>();

            // Data[0] holds the share and each later entry is one account, so a reply with three
            // entries gives two accounts.
            for (int i = 1; i < msg.Data.Length; i++)
                Accounts.Add(new Account(msg.Data[i]));

            _success = true;

            Complete();

            return true;
        }

        private bool Error(Message msg)
        {
            Share = null;
            Accounts = null;

            _success = false;

            Complete();

            return true;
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

        public void Abort()
        {

        }
    }
}
