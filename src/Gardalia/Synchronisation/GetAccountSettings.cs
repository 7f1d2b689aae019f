using System.Runtime.Remoting.Messaging;
using Gardalia.Communications;
using Gardalia.Interfaces;

using Gardalia.Objects;
using Gardalia.Objects.Threading;

namespace Gardalia.Synchronisation
{
    /// <summary>
    /// Class to handle making a server request for account settings
    /// </summary>
    public class GetAccountSettings : SyncObject, ICompletable
    {
        private const string LOGNAME = "AccountSettings";

        #region variables

        //variables
        private int _failedcount;
        private WaitObject _waitEvent;
        private bool _success = false;
        private bool _timedout = false;
        private AccountSettings _accountSettings = null;
        private DeviceCount _deviceCount = null;

        #endregion

        #region Initialise
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="session">User session</param>
        public GetAccountSettings(IUserSession session)
            : base(session)
        {
            _success = false;
            _waitEvent = new WaitObject(false);
        }
        #endregion // initialse

        #region Public Properties

        public bool Success
        {
            get
            {
                return _success;
            }
        }

        public int FailedCount
        {
            get
            {
                return _failedcount;
            }
        }

        public AccountSettings AccountSettings
        {
            get { return _accountSettings; }
        }

        public DeviceCount DeviceCount
        {
            get { return _deviceCount; }
        }
        #endregion

        #region syncobject implementations
        /// <summary>
        /// Whether this object may be requeued
        /// </summary>
        public override bool CanRequeue { get { return false; } }

        /// <summary>
        /// Direction object represents
        /// </summary>
        public override SyncDirection Direction { get { return SyncDirection.Up; } }

        /// <summary>
        /// Name to be displayed to the user
        /// </summary>
        public override string DisplayName { get { return null; } }
        /// <summary>
        /// How to decorate transmission message
        /// </summary>
        public override Message Message { get { return new Message(MessageCode.GetAccountSettings); } }

        public bool TimedOut
        {
            get { return _timedout; }
        }

        public override string LogName { get { return LOGNAME; } }
        /// <summary>
        /// Success and AccountSettings are both parsed as settings. Any other code returns true
        /// without calling Complete.
        /// </summary>
        public override bool TransmissionComplete(Message msg)
        {
            base.TransmissionComplete(msg);
            switch (msg.Code)
            {
                case MessageCode.Success:
                case MessageCode.AccountSettings:
                    return RetrieveSettings(msg);
                case MessageCode.Error:
                    return Error(msg);
            }
            return true;
        }

        /// <summary>
        /// Called if a step fails to make it to the server, means it should have aborted or requeued itself by now
        /// </summary>
        public override void TransmissionFail(FailureReason reason, string message, bool ThrowException)
        {
            _success = false;
            Complete();
        }

        private bool RetrieveSettings(Message msg)
        {
            // The reply must carry at least three items: settings at index 0 and device count at
            // index 2. Index 1 is not read. A shorter reply throws before Complete, leaving
            // waiters blocked.
            _accountSettings = new AccountSettings(msg.Data[0]);
            _deviceCount = new DeviceCount(msg.Data[2]);

            // Success is set before Complete so the woken waiter sees the result.
            _success = true;
            Complete();
            return true;
        }

        private bool Error(Message msg)
        {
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
