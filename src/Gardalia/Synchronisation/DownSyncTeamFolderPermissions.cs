using System.Runtime.Remoting.Messaging;
using Gardalia.Communications;
using Gardalia.Interfaces;
using System.Collections.Generic;

using Gardalia.Objects;
using Gardalia.Objects.Threading;

namespace Gardalia.Synchronisation
{
    /// <summary>
    /// Class to handle retrieving team folder permissions from the server
    /// </summary>
    public class DownSyncTeamFolderPermissions : SyncObject, ICompletable
    {
        private const string LOGNAME = "DownSyncTeamFolderPermissions";

        #region variables

        private bool _timedout = false;
        private Message _message;
        private WaitObject _waitEvent;
        private bool _sent = false;
        private bool _abort = false;
        private volatile bool _aborted = false;
        private bool fromPresync;

        #endregion

        #region Initialise
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="session">User session</param>
        public DownSyncTeamFolderPermissions(IUserSession session)
            : base(session)
        {
            _waitEvent = new WaitObject(false);
            _message = new Message(MessageCode.GetTeamFolderPermissions);
        }
        #endregion // initialse

        #region Public Properties

        public bool FromPresync { get => fromPresync; set => fromPresync = value; }

        #endregion * Public Properties *

        #region syncobject implementations

        public override Message Message { get { return _message; } }

        public override SyncDirection Direction { get { return SyncDirection.Sync; } }

        public bool TimedOut {
            get { return _timedout; }
        }

        public override string LogName { get { return LOGNAME; } }

        /// <summary>
        /// Only the GetTeamFolderPermissions reply is handled. Nothing here calls Complete, so the
        /// wait event is set only when Complete is called from outside.
        /// </summary>
        public override bool TransmissionComplete(Message msg)
        {
            switch (msg.Code)
            {
                case MessageCode.GetTeamFolderPermissions:
                    return GetTeamFolderPermissions(msg);
            }
            return true;
        }

        private bool GetTeamFolderPermissions(Message msg)
        {
            var teamFolders = new List<TeamFolderMapping>();
            foreach (var itm in msg.Data)
                teamFolders.Add(new TeamFolderMapping(itm));

            // The whole list is handed over in one call, together with FromPresync. An empty reply
            // passes an empty list.
            _usersession.MetadataHandler.SetTeamFolderPermissions(teamFolders, FromPresync);
            return true;
        }

        /// <summary>
        /// The public Abort and the explicit ICompletable.Abort set different flags. Which one runs
        /// depends on whether the call goes through the class or through the interface.
        /// </summary>
        public void Abort()
        {
            this._abort = true;
        }

        void ICompletable.Abort()
        {
            this._aborted = true;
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

            // _sent is never set true in this class, so this branch runs only if it is set
            // elsewhere.
            if (_timedout && _sent)
            {
                _timedout = false;
                // Once the request has been sent, keep waiting for the answer without a timeout.
                _waitEvent.WaitOne();
            }
        }
        #endregion

    }
}
