using System;
using System.Runtime.Remoting.Messaging;
using Gardalia.Communications;
using Gardalia.Interfaces;

using Gardalia.Objects;
using Gardalia.Objects.Threading;

namespace Gardalia.Synchronisation
{
    /// <summary>
    /// Class to handle making a server request to delete a share
    /// </summary>
    public class DeleteShare : SyncObject, ICompletable
    {
        private const string LOGNAME = "DeleteShare";

        #region variables

        //variables
        private SharedFile _share;
        private WaitObject _waitEvent;
        private bool _success = false;
        private bool _timedout = false;

        #endregion

        #region Initialise
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="session">User session</param>
        /// <param name="share">Share to delete</param>
        public DeleteShare(IUserSession session, SharedFile share)
            : base(session)
        {
            _success = false;
            _waitEvent = new WaitObject(false);
            _share = share;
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
        #endregion

        #region syncobject implementations
        /// <summary>
        /// Direction object represents
        /// </summary>
        public override SyncDirection Direction { get { return SyncDirection.Up; } }
        /// <summary>
        /// Name to be displayed to the user
        /// </summary>
        public override string DisplayName { get { return GetResourceString("DeleteShare_DisplayName", "Deleting share"); } }
        /// <summary>
        /// How to decorate transmission message
        /// </summary>
        public override Message Message { get { return new Message( MessageCode.DeleteShare, _share); } }

        public bool TimedOut
        {
            get { return _timedout; }
        }

        public override string LogName { get { return LOGNAME; } }
        /// <summary>
        /// Replies other than ShareDeleted are handled as an error, so Complete is always called and a
        /// caller that waits without a timeout is released.
        /// </summary>
        public override bool TransmissionComplete(Message msg)
        {
            base.TransmissionComplete(msg);
            switch (msg.Code)
            {
                case MessageCode.ShareDeleted:
                    return ShareDeleted(msg);
                case MessageCode.Error:
                    return Error(msg);
            }
            return Error(msg);
        }

        /// <summary>
        /// Each returned record is applied to the cached metadata of its file. Files with no cached
        /// metadata are skipped without error. An empty reply still marks the request as succeeded.
        /// </summary>
        private bool ShareDeleted(Message msg)
        {
            foreach (var itm in msg.Data)
            {
                var sharedfile = new SharedFile(itm);
                var newInfo = _usersession.MetadataHandler.LoadFileData(sharedfile.FileID);
                if (newInfo != null)
                {
                    // A DeletedDate of DateTime.MinValue means the share is still live, so its id
                    // and type are kept. Any other date clears the share from the file.
                    if (sharedfile.DeletedDate == DateTime.MinValue)
                    {
                        newInfo.ShareId = sharedfile.ShareID;
                        newInfo.ShareType = sharedfile.ShareType;
                    }
                    else
                    {
                        newInfo.ShareId = 0;
                        newInfo.ShareType = ShareType.None;
                    }
                    // The data is saved before the file is shown as changed, so anything reacting
                    // to the change reads the updated share fields.
                    _usersession.MetadataHandler.SaveFileData(newInfo);
                    _usersession.MetadataHandler.ShowFileAsChanged(newInfo);
                }
            }
            // Success is set before Complete so that a thread released from WaitForFinish reads
            // the final result.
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
            // With a timeout, TimedOut records whether the wait ran out. It does not change
            // Success, which stays false.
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
