using System.Runtime.Remoting.Messaging;
using Gardalia.Communications;
using Gardalia.Interfaces;

using Gardalia.Objects;
using Gardalia.Objects.Threading;

namespace Gardalia.Synchronisation
{
    /// <summary>
    /// Class to handle retrieval of account info for linked accounts and tracker info
    /// </summary>
    public class GetLinkedAccountsObject : SyncObject, ICompletable
    {
        private const string LOGNAME = "GetLinkedAccountsObject";

        #region variables

        //variables
        private LinkedAccount[] _accounts;
        private WaitObject _waitEvent = new WaitObject(false);
        private bool _success = false;
        private bool _timedout = false;

        #endregion

        #region variable mgmt
        public bool Success
        {
            get
            {
                return _success;
            }
        }

        public LinkedAccount[] Accounts
        {
            get
            {
                return this._accounts;
            }
        }
        #endregion

        #region Initialise
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="session">User session</param>
        public GetLinkedAccountsObject(IUserSession session)
            :base(session)
        {
        }
        #endregion // initialse

        #region syncobject implementations
        /// <summary>
        /// Direction object represents
        /// </summary>
        public override SyncDirection Direction { get { return SyncDirection.Information; } }
        /// <summary>
        /// Name to be displayed to the user
        /// </summary>
        public override string DisplayName { get { return GetResourceString("GetLinkedAccountsObject_DisplayName", "Getting linked account information"); } }        
        /// <summary>
        /// How to decorate transmission message
        /// </summary>
        public override Message Message { get { return new Message(MessageCode.GetLinkedAccounts); } }

        public bool TimedOut
        {
            get { return _timedout; }
        }

        public override string LogName { get { return LOGNAME; } }
        /// <summary>
        /// The finally block calls Complete even if parsing throws, so waiters are always released.
        /// Any code other than LinkedAccounts leaves Success false and Accounts null.
        /// </summary>
        public override bool TransmissionComplete(Message msg)
        {
            base.TransmissionComplete(msg);
            try
            {
                if (msg.Code == MessageCode.LinkedAccounts)
                {
                    // Accounts has one entry per reply item, in reply order. An empty reply gives
                    // a zero-length array with Success true.
                    _accounts = new LinkedAccount[msg.Data.Length];
                    for (int counter = 0; counter < msg.Data.Length; counter++)
                        _accounts[counter] = new LinkedAccount(msg.Data[counter]);
                    _success = true;
                }
            }
            finally
            {
                Complete();
            }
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
