using Gardalia.Communications;
using Gardalia.Interfaces;
using Gardalia.Objects.Threading;

namespace Gardalia.Synchronisation
{
    /// <summary>
    /// A request that a caller waits on: one message, and a reply of Success, or the code the
    /// subclass handles, completes it; Error or a failure completes it without success.
    /// </summary>
    public abstract class CompletableRequest : SyncObject, ICompletable
    {
        private readonly WaitObject _waitEvent = new WaitObject(false);
        private bool _success;
        private bool _timedout;

        protected CompletableRequest(IUserSession session)
            : base(session)
        {
        }

        public bool Success { get { return _success; } }
        public bool TimedOut { get { return _timedout; } }
        public int FailedCount { get; protected set; }

        public override bool CanRequeue
        {
            get { return false; }
        }

        /// <summary>
        /// Handles a reply other than Error; true when the request succeeded.
        /// </summary>
        protected virtual bool Handle(Message msg)
        {
            return msg.Code == MessageCode.Success;
        }

        public override bool TransmissionComplete(Message msg)
        {
            base.TransmissionComplete(msg);
            _success = msg.Code != MessageCode.Error && Handle(msg);
            Complete();
            return true;
        }

        public override void TransmissionFail(FailureReason reason, string message, bool ThrowException)
        {
            _success = false;
            Complete();
        }

        public void Complete()
        {
            _waitEvent.Set();
        }

        public void Abort()
        {
            Complete();
        }

        public void WaitForFinish()
        {
            WaitForFinish(true);
        }

        public void WaitForFinish(bool timeout)
        {
            if (timeout)
                _timedout = !_waitEvent.WaitOne(TIMEOUT, false);
            else
                _waitEvent.WaitOne();
        }
    }
}
