using Gardalia.Communications;
using Gardalia.Interfaces;
using Gardalia.Objects;
using Gardalia.Objects.Threading;
using System.Collections.Generic;

namespace Gardalia.Synchronisation
{
    /// <summary>
    /// Class to run a Sync step to get backup exclusions.
    /// </summary>
    public class GetBackupExclusions : SyncObject, ICompletable
    {
        #region Class Elements

        private const string LOGNAME = "GetBackupExclusions";

        private bool _success = false;
        private bool _timedout = false;
        private List<BackupExclusion> exclusions;

        private WaitObject _waitEvent;

        #endregion

        #region Constructors

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="usersession">User session needed by default constructor</param>
        public GetBackupExclusions(IUserSession usersession)
            : base(usersession)
        {
            _success = false;
            _waitEvent = new WaitObject(false);
        }

        #endregion

        #region Class Properties

        /// <summary>
        /// Direction object represents
        /// </summary>
        public override SyncDirection Direction { get { return SyncDirection.Sync; } }

        /// <summary>
        /// How to decorate transmission message
        /// </summary>
        public override Message Message { get { return new Message(MessageCode.GetBackupExclusions); } }

        /// <summary>
        /// Property indicating if this step timed out when waiting for a response
        /// </summary>
        public bool TimedOut
        {
            get { return _timedout; }
        }

        public override string LogName { get { return LOGNAME; } }
        public bool Success
        {
            get
            {
                return _success;
            }
        }

        public List<BackupExclusion> Exclusions { get => exclusions; private set => exclusions = value; }

        #endregion

        #region Class Methods

        /// <summary>
        /// Any code other than GetBackupExclusions is treated as an error, so every reply completes
        /// the step.
        /// </summary>
        public override bool TransmissionComplete(Message msg)
        {
            base.TransmissionComplete(msg);
            switch (msg.Code)
            {
                case MessageCode.GetBackupExclusions:
                    return BackupExclusions(msg);
            }
            return Error(msg);
        }

        /// <summary>
        /// Called if a step fails to make it to the server, means it should have aborted or requeued itself by now
        /// </summary>
        public override void TransmissionFail(FailureReason reason, string message, bool ThrowException)
        {
            _success = false;
            Complete();
        }

        private bool BackupExclusions(Message msg)
        {
            // A new list is assigned on each reply. Exclusions stays null until a successful reply
            // arrives, and is empty when the reply has no items.
            Exclusions = new List<BackupExclusion>();

            foreach(var itm in msg.Data)
            {
                Exclusions.Add(new BackupExclusion(itm));
            }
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
