using System.Runtime.Remoting.Messaging;
using Gardalia.Communications;
using Gardalia.Interfaces;

using Gardalia.Objects;
using Gardalia.Objects.Threading;

namespace Gardalia.Synchronisation
{
    /// <summary>
    /// Class to handle making a server request for share details
    /// </summary>
    public class GetShareInfo : SyncObject, ICompletable
    {
        private const string LOGNAME = "GetShareInfo";

        #region variables

        //variables
        private SharedFile[] _shares;
        private ShareDetails[] _sharedetails;
        private WaitObject _waitEvent;
        private bool _success = false;
        private bool _timedout = false;

        #endregion

        #region Initialise
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="session">User session</param>
        /// <param name="shares">Shares to get details for</param>
        public GetShareInfo(IUserSession session, SharedFile[] shares)
            : base(session)
        {
            _waitEvent = new WaitObject(false);
            _shares = shares;
        }
        #endregion // initialse

        #region Public Properties
        public ShareDetails[] ShareInformation
        {
            get
            {
                return _sharedetails;
            }
        }

        public bool Success
        {
            get
            {
                return _success;
            }
        }
        #endregion

        #region syncobject implementations
        /// <summary>
        /// Direction object represents
        /// </summary>
        public override SyncDirection Direction { get { return SyncDirection.Up; } }
        /// <summary>
        /// Name to be displayed to the user
        /// </summary>
        public override string DisplayName { get { return GetResourceString("GetShareInfo_DisplayName", "Getting share info"); } }
        /// <summary>
        /// How to decorate transmission message
        /// </summary>
        public override Message Message { get { return new Message(MessageCode.GetShareDetails, _shares); } }

        public bool TimedOut
        {
            get { return _timedout; }
        }

        public override string LogName { get { return LOGNAME; } }
        public override bool TransmissionComplete(Message msg)
        {
            base.TransmissionComplete(msg);
            switch (msg.Code)
            {
                case MessageCode.ShareDetails:
                    return ShareDetails(msg);
                case MessageCode.Error:
                    return Error(msg);
            }
            // Codes other than ShareDetails and Error return without calling Complete, so an
            // untimed wait keeps blocking.
            return true;
        }

        /// <summary>
        /// The details array is filled in reply order and stored only once fully built. A parse
        /// failure therefore leaves the previous ShareInformation untouched.
        /// </summary>
        private bool ShareDetails(Message msg)
        {
            ShareDetails[] details = new ShareDetails[msg.Data.Length];
            int count = 0;
            foreach(var dat in msg.Data)
            {
                details[count++] = new ShareDetails(dat);
            }

            _sharedetails = details;
            _success = true;
            Complete();
            return true;
        }

        private bool Error(Message msg)
        {
            // On error ShareInformation is cleared to null, so callers must check Success before
            // reading it.
            _sharedetails = null;
            _success = false;
            Complete();
            return true;
        }
        /// <summary>
        /// Method to manually make this object complete. Success should be set prior to calling this method.
        /// </summary>
        public void Complete()
        {
            _waitEvent.Set();
        }
        /// <summary>
        /// Waits for the message to get a response
        /// </summary>
        /// <param name="timeout">Wait for a timeout?</param>
        public void WaitForFinish(bool timeout)
        {
            if (timeout)
                _timedout = !_waitEvent.WaitOne(TIMEOUT, false);
            else
                _waitEvent.WaitOne();
        }

        /// <summary>
        /// Called if this object is part of a batch that has been cancelled
        /// </summary>
        public void Abort()
        {
        }
        #endregion

    }
}
