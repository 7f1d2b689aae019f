using System.Runtime.Remoting.Messaging;
using Gardalia.Communications;
using Gardalia.Interfaces;

using Gardalia.Objects;
using Gardalia.Objects.Threading;

namespace Gardalia.Synchronisation
{
    /// <summary>
    /// Class to run a Sync step to get billing details.
    /// </summary>
    public class GetBillingDetails : SyncObject, ICompletable
    {
        private const string LOGNAME = "GetBillingDetails";
        private WaitObject _waitEvent;
        private bool _success = false;
        private bool _timedout = false;
        /// <summary>
        /// One message instance is created per object and returned on every read of Message.
        /// </summary>
        private Message _message = new Message(MessageCode.GetBillingDetails);
        private BillingDetailsWrapper wrapper;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="session">User session needed by default constructor</param>
        public GetBillingDetails(IUserSession session)
            : base(session)
        {
            _success = false;
            _waitEvent = new WaitObject(false);
        }

        #region clientcommand methods
        #region syncobject overrides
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
        public override string DisplayName { get { return string.Empty; } }

        /// <summary>
        /// How to decorate transmission message
        /// </summary>
        public override Message Message { get { return _message; } }

        /// <summary>
        /// Property indicating if this step timed out when waiting for a response
        /// </summary>
        public bool TimedOut
        {
            get { return _timedout; }
        }

        public override string LogName { get { return LOGNAME; } }

        /// <summary>
        /// Every reply completes the step. Only GetBillingDetails counts as success, and any other
        /// code sets Success to false.
        /// </summary>
        public override bool TransmissionComplete(Message msg)
        {
            base.TransmissionComplete(msg);
            switch (msg.Code)
            {
                case MessageCode.GetBillingDetails:
                    return BillingDetails(msg);
            }

            _success = false;
            Complete();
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
        #endregion

        private bool BillingDetails(Message msg)
        {
            // Success is set before parsing. If parsing Data[0] throws, Success is already true
            // while Wrapper stays null, and Complete is not reached.
            _success = true;
            Wrapper = new BillingDetailsWrapper(msg.Data[0]);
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

        public BillingDetailsWrapper Wrapper { get => wrapper; private set => wrapper = value; }
        public bool Success
        {
            get
            {
                return _success;
            }
        }
    }
}
